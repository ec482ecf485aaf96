namespace TorroVia.Licensing
{
	/// <summary>
	/// The public key that licence signatures are verified against. This is a placeholder, not a
	/// working key: no signature verifies against it.
	/// </summary>
	internal class Key
	{
		internal const string PublicKey = "PublicKeyPlaceholder";
	}
}
