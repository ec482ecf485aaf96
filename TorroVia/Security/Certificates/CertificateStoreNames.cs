/*
 * Fixed store names that can be passed as the store string to CertificateStore; Personal and My
 * return the same name.
 */
namespace TorroVia.Security.Certificates
{
	/// <summary>
	/// Summary description for CertificateStoreNames.
	/// </summary>
	public class CertificateStoreNames
	{
		/// <summary>
		/// Internal, so only this assembly can create instances; every name is static.
		/// </summary>
		internal CertificateStoreNames()
		{}

		public static string Personal
		{get{return "MY";}}

		public static string My
		{get{return "MY";}}

		public static string AddressBook
		{get{return "AddressBook";}}

		public static string Root
		{get{return "Root";}}

		public static string CertificateAuthorities
		{get{return "CA";}}
	}
}
