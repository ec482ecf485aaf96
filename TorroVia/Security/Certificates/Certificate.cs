using System;
using System.Runtime.InteropServices;

namespace TorroVia.Security.Certificates
{
	/// <summary>
	/// Certificate represents an individuals certificate and methods for I/O and parsing
	/// </summary>
	public class Certificate 
	{
		DateTime						_issueddate;
		DateTime						_expirationdate;
		/// <summary>
		/// A duplicated context owned by this instance and freed by the finalizer unless OwnerFree
		/// is false.
		/// </summary>
		IntPtr							_certificatecontext = IntPtr.Zero;
		string							_subject			= "";
		string							_emailsubject		= "";
		string							_issuer				= "";
		string							_serialnumber		= "";
		uint							_version			= 0;
		KeyUsage						_keyusage			= KeyUsage.None;

		bool							_ownerfree			= true;

		/// <summary>
		/// Accepts a CertificateContext (Win32 real Certificate) and makes a copy for 
		/// managedc programming
		/// </summary>
		/// <param name="certificatecontext"></param>
		public Certificate(IntPtr certificatecontext)
		{
			// we duplicate the handle to be safe
			if(certificatecontext!=IntPtr.Zero)
			{
				// Duplicating gives this object its own reference, so the caller may free its
				// context; FromString relies on this.
				_certificatecontext = SecurityFunctions.CertDuplicateCertificateContext(certificatecontext);

				uint sz = 0;
				
				// The first call with a null buffer returns the required length in characters,
				// including the terminator.
				sz = SecurityFunctions.CertGetNameString(certificatecontext, 4, 0, IntPtr.Zero, IntPtr.Zero, 0);

				IntPtr buffer;

				if(sz>0)
				{
					// The length is in UTF-16 characters, so two bytes are allocated for each.
					buffer = Marshal.AllocHGlobal((int)sz*2);

					SecurityFunctions.CertGetNameString(certificatecontext, 4, 0, IntPtr.Zero, buffer, sz);

					_subject = Marshal.PtrToStringUni(buffer);

					Marshal.FreeHGlobal(buffer);
				}	

				sz = SecurityFunctions.CertGetNameString(certificatecontext, 1, 0, IntPtr.Zero, IntPtr.Zero, 0);

				if(sz>0)
				{
					buffer = Marshal.AllocHGlobal((int)sz*2);

					SecurityFunctions.CertGetNameString(certificatecontext, 1, 0, IntPtr.Zero, buffer, sz);

					_emailsubject = Marshal.PtrToStringUni(buffer);

					Marshal.FreeHGlobal(buffer);
				}	

				// Same name type as the subject, with the flag argument set to 1 so the issuer is
				// read.
				sz = SecurityFunctions.CertGetNameString(certificatecontext, 4, 1, IntPtr.Zero, IntPtr.Zero, 0);

				if(sz>0)
				{
					buffer = Marshal.AllocHGlobal((int)sz*2);

					SecurityFunctions.CertGetNameString(certificatecontext, 4, 1, IntPtr.Zero, buffer, sz);

					_issuer = Marshal.PtrToStringUni(buffer);

					Marshal.FreeHGlobal(buffer);
				}	

				CertificateContext context = (CertificateContext)Marshal.PtrToStructure(certificatecontext, typeof(CertificateContext));
	
				CertificateInformation info = (CertificateInformation)Marshal.PtrToStructure(context.pCertInfo, typeof(CertificateInformation));

				// get the serial number
				if(info.SerialNumber.cbData>0)
				{
					bool done = false; 

					uint    i = 0;

					byte[] serial = new byte[info.SerialNumber.cbData];

					Marshal.Copy(info.SerialNumber.pbData, serial, 0, (int)info.SerialNumber.cbData);

					// The serial is stored little-endian, so it is printed from the last byte
					// down; bytes 01 02 read as "0201".
					i = info.SerialNumber.cbData-1;

					while(!done)
					{
						// Stops after index 0 because i is unsigned and cannot go below zero.
						if(i==0) done = true;

						_serialnumber += serial[i--].ToString("X2");
					}

				}
				
				// Joins the two 32-bit FILETIME halves into one 64-bit tick count for
				// DateTime.FromFileTime.
				long lval = info.NotBefore.dwHighDateTime;

				lval <<= 32;

				lval += info.NotBefore.dwLowDateTime;
				
				_issueddate = DateTime.FromFileTime(lval);

				lval = info.NotAfter.dwHighDateTime;

				lval <<= 32;

				lval += info.NotAfter.dwLowDateTime;

				_expirationdate = DateTime.FromFileTime(lval);

				// add 1 to correct from 0-2
				_version = info.dwVersion + 1;

				// Only the first byte of key usage is read, so flags beyond the low eight bits are
				// not represented.
				IntPtr usageptr = Marshal.AllocHGlobal(1);

				if(SecurityFunctions.CertGetIntendedKeyUsage(0x00010001, context.pCertInfo, usageptr, 1))
				{
					byte [] usage = new byte[1];

					Marshal.Copy(usageptr, usage, 0, 1);

					_keyusage = (KeyUsage)usage[0];
				}

				Marshal.FreeHGlobal(usageptr);
			}
		}

		/// <summary>
		/// Freed only in the finalizer, so the native context lives until garbage collection.
		/// </summary>
		~Certificate()
		{
			// free up the handle
			if(_certificatecontext!=IntPtr.Zero && _ownerfree)
			{
				SecurityFunctions.CertFreeCertificateContext(_certificatecontext);
				_certificatecontext = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Accesses the subject of the certificate.
		/// </summary>
		public string Subject 
		{
			get{return _subject;}
		}

		/// <summary>
		/// Accesses the certificate issuer
		/// </summary>
		public string Issuer 
		{
			get{return _issuer;}
		}

		/// <summary>
		/// Accesses the e-mail address of the subject
		/// </summary>
		public string SubjectEmail 
		{
			get{return _emailsubject;}
		}

		/// <summary>
		/// Gets the serial number of the certificate.
		/// </summary>
		public string SerialNumber
		{
			get{return _serialnumber;}
		}

		/// <summary>
		/// Accesses the issued date of the certificate.
		/// </summary>
		public DateTime IssuedDate
		{
			get{return _issueddate;}
		}

		/// <summary>
		/// Accesses the expiration date of the certificate.
		/// </summary>
		public DateTime ExpirationDate
		{
			get{return _expirationdate;}
		}

		/// <summary>
		/// Returns the version of the certificate.
		/// </summary>
		public uint Version
		{
			get{return _version;}
		}
		
		/// <summary>
		/// The KeyUsage enum flags defining the key's utility
		/// </summary>
		public KeyUsage KeyUsage
		{
			get{return _keyusage;}
		}

		/// <summary>
		/// Accessor for the handle to the certificate.
		/// </summary>
		public IntPtr Handle
		{
			get{return _certificatecontext;}
		}

		/// <summary>
		/// Returns the ownership of the certificate.
		/// </summary>
		public bool OwnerFree
		{
			get{return _ownerfree;}
			set{_ownerfree = value;}
		}

		/// <summary>
		/// Returns a string representation of the certificate.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Throws when the handle is zero, because the constructor leaves it zero for a zero
			// context.
			CertificateContext cc = (CertificateContext)Marshal.PtrToStructure(_certificatecontext, typeof(CertificateContext));

			uint sz = cc.cbCertEncoded;

			byte[] b = new byte[sz];

			Marshal.Copy(cc.pbCertEncoded, b, 0, (int)sz);

			return Convert.ToBase64String(b);
		}

		/// <summary>
		/// Creates a certificate from a string representation.
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static Certificate FromString(string data)
		{
			Certificate rc = null;

			byte[] b = Convert.FromBase64String(data);

			IntPtr p = Marshal.AllocHGlobal(b.Length);

			Marshal.Copy(b, 0, p, b.Length);

			IntPtr certificatecontext = SecurityFunctions.CertCreateCertificateContext(0x00010001, p, (uint)(b.Length));

			if(certificatecontext!=IntPtr.Zero)
			{
				rc = new Certificate(certificatecontext);

				// The temporary context is freed right away; the new Certificate holds its own
				// duplicate.
				SecurityFunctions.CertFreeCertificateContext(certificatecontext);
			}

			Marshal.FreeHGlobal(p);

			return rc;
		}

		/// <summary>
		/// Deep copy the certificate.
		/// </summary>
		/// <returns></returns>
		public Certificate Clone()
		{
			// A new duplicate of the same native context; the certificate data is shared, not
			// copied.
			return new Certificate(Handle);
		}

	}
}
