namespace TorroVia.Storage
{
	/// <summary>
	/// Hands out scratch storage units.
	/// </summary>
	public interface IStorageProvider
	{
		StorageUnit GetStorageUnit(object state);
	}
}
