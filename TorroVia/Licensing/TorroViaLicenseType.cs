namespace TorroVia.Licensing
{
	/// <summary>
	/// TorroViaLicenseType defines the type of dll license.
	/// Full means that the application can run permanently.
	/// Trial means that the application will expire after predefined number of days.
	/// Beta means the application will expire after a predefined date.
	/// </summary>
	public enum TorroViaLicenseType { Full = 1, Trial = 2, Beta = 3 };
}
