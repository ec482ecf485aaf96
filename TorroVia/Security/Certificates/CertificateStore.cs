using System;
using System.Runtime.InteropServices;
using System.Collections;

namespace TorroVia.Security.Certificates
{
	/// <summary>
	/// CertificateStore provides .NET Collection access for Certificate stores
	/// </summary>
	public class CertificateStore : ICollection
	{
		/// <summary>
		/// The numeric identifier of the system store provider, passed to CertOpenStore as a
		/// pointer value.
		/// </summary>
		IntPtr			CERT_STORE_PROV_SYSTEM = (IntPtr)10;
		string			_name = "";
		CertificateStoreLocation _location = CertificateStoreLocation.CurrentUser;
		/// <summary>
		/// A snapshot taken when the store is opened; later changes to the store are not seen.
		/// </summary>
		ArrayList		_certificates = new ArrayList();

		public CertificateStore(string store)
			: this(CertificateStoreLocation.CurrentUser, store)
		{
		}

		public CertificateStore(CertificateStoreLocation location, string store)
		{
			IntPtr certificatestore = OpenCertStore(location, store);

			if(certificatestore != IntPtr.Zero)
			{
				_name = store;

				_location = location;

				IntPtr certificate = IntPtr.Zero;

				certificate = SecurityFunctions.CertEnumCertificatesInStore(certificatestore, certificate);

				// CertEnumCertificatesInStore frees the previous context on each call, so
				// Certificate must duplicate it before the next call.
				while(certificate != IntPtr.Zero)
				{
					Certificate cert = new Certificate(certificate);

					_certificates.Add(cert);

					certificate = SecurityFunctions.CertEnumCertificatesInStore(certificatestore, certificate);
				}

				// Closing is safe once enumeration is done, because every Certificate holds its
				// own duplicated context.
				SecurityFunctions.CertCloseStore(certificatestore, 0);
			}
			else
				throw new Exception("Unable to open Certificate Store: " + store);
		}

		/// <summary>
		/// Encodes the name (My/root/etc) for relative access
		/// </summary>
		/// <param name="location"></param>
		/// <param name="store"></param>
		/// <returns></returns>
		private IntPtr OpenCertStore(CertificateStoreLocation location, string store)
		{
			// Defaults to the current user when the location matches neither case.
			uint		loc = 0x00010000;
			IntPtr		rc, bs;

			switch(location)
			{
				case CertificateStoreLocation.CurrentUser:
					loc = 0x00010000;
					break;
				case CertificateStoreLocation.LocalMachine:
					loc = 0x00020000;
					break;
			}

			// The store name is passed as a Unicode string that must stay allocated only during
			// the call.
			bs = Marshal.StringToBSTR(store);

			rc = SecurityFunctions.CertOpenStore(CERT_STORE_PROV_SYSTEM, 0, IntPtr.Zero, loc, bs);
	
			Marshal.FreeBSTR(bs);

			return rc;
		}

		/// <summary>
		/// Gets the location of the store
		/// </summary>
		public CertificateStoreLocation Location
		{
			get{return _location;}
		}

		/// <summary>
		/// Gets the name of the store
		/// </summary>
		public string Name
		{
			get{return _name;}
		}

		/// <summary>
		/// Accessor for the Certificate count
		/// </summary>
		public int Count
		{
			get{return _certificates.Count;}
		}

		/// <summary>
		/// Required per interface
		/// </summary>
		public bool IsSynchronized
		{
			get{return _certificates.IsSynchronized;}
		}

		/// <summary>
		/// Required per interface
		/// </summary>
		public object SyncRoot
		{
			get{return _certificates.SyncRoot;}
		}

		/// <summary>
		/// Required per interface
		/// </summary>
		/// <param name="array"></param>
		/// <param name="index"></param>
		public void CopyTo(Array array, int index)
		{
			_certificates.CopyTo(array, index);
		}

		/// <summary>
		/// Required per interface
		/// </summary>
		/// <returns></returns>
		public IEnumerator GetEnumerator()
		{
			return _certificates.GetEnumerator();
		}

		/// <summary>
		/// Accesses a cert by index
		/// </summary>
		public Certificate this[int index]
		{
			get
			{
				Certificate rc = null;

				// Negative and too-large indexes both throw IndexOutOfRangeException.
				if(index>-1 && index<_certificates.Count)
					rc = (Certificate)_certificates[index];
				else
					throw new IndexOutOfRangeException();

				return rc;
			}
		}

		/// <summary>
		/// Returns the first matching e-mail subject
		/// </summary>
		/// <param name="emailaddress"></param>
		/// <returns></returns>
		public Certificate FindEmailCertificate(string emailaddress)
		{
			Certificate cert = null;

			int i = 0;

			int sz = _certificates.Count;

			bool found = false;

			for(;!found && i<sz;i++)
			{
				// The match ignores case and throws when emailaddress is null.
				if(this[i].SubjectEmail.ToLower().Equals(emailaddress.ToLower()))
				{
					cert = this[i];
					found = true;
				}
			}

			if(!found)
				cert = null;

			return cert;
		}

		/// <summary>
		/// Returns the first matching certificate with issuer and serial number
		/// </summary>
		/// <param name="issuer"></param>
		/// <param name="serialnumber"></param>
		/// <returns></returns>
		public Certificate FindCertificate(string issuer, string serialnumber)
		{
			Certificate cert = null;

			int i = 0;

			int sz = _certificates.Count;

			bool found = false;

			for(;!found && i<sz;i++)
			{
				// Both fields must match, ignoring case; the serial is compared in the hex form
				// SerialNumber produces.
				if(this[i].Issuer.ToLower().Equals(issuer.ToLower()) && 
					this[i].SerialNumber.ToLower().Equals(serialnumber.ToLower()))
				{
					cert = this[i];
					found = true;
				}
			}

			if(!found)
				cert = null;

			return cert;
		}
	}
}
