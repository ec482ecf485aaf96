using System;
using System.Runtime.InteropServices;

namespace TorroVia.Security.Certificates
{
	/// <summary>
	/// SSLPolicy allows the caller to query certificates before 
	/// trusting the received certificate
	/// </summary>
	public class SSLPolicy
	{
		IntPtr			_chaincontext = IntPtr.Zero;
		string			_subject = "";
		uint			_authtype = 2;
		Certificate		_certificate = null;

		public SSLPolicy(Certificate certificate, uint authtype)
		{
			_certificate = certificate;
			_authtype = authtype;

			// The subject doubles as the expected name in the signature, root and time checks, so
			// those checks do not fail on a name mismatch.
			_subject = certificate.Subject;
			
			CERT_CHAIN_PARA cParam = new CERT_CHAIN_PARA();

			cParam.cbSize = (uint)Marshal.SizeOf(typeof(CERT_CHAIN_PARA));

			// An empty usage list means the chain is built without requiring any enhanced key
			// usage.
			cParam.RequestedUsage.dwType = 0;

			cParam.RequestedUsage.Usage.cUsageIdentifier = 0;
			cParam.RequestedUsage.Usage.rgpszUsageIdentifier = IntPtr.Zero;


			// The chain is built against the default chain engine; the resulting context is freed
			// in the finalizer.
			if(!SecurityFunctions.CertGetCertificateChain(
				IntPtr.Zero,
				certificate.Handle,
				IntPtr.Zero,
				IntPtr.Zero,
				ref cParam,
				0,
				IntPtr.Zero,
				ref _chaincontext))
			{
				throw new ApplicationException("Unable to obtain a handle to the certificate chain.");
			}
		}

		~SSLPolicy()
		{
			if(_chaincontext!=IntPtr.Zero)
			{
				SecurityFunctions.CertFreeCertificateChain(_chaincontext);
				_chaincontext = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Returns the certificate received from the remote host.
		/// </summary>
		public Certificate Certificate
		{
			get{return _certificate;}
		}

		/// <summary>
		/// Determines if the certificate signature is valid for the remote host.
		/// </summary>
		public bool IsSignatureValid
		{
			get
			{
				bool rc = false;

				// The flags tell the policy which checks to ignore, and this value leaves the
				// signature check active.
				uint error = Verify(_subject, 0xCFFF);

				// TRUST_E_CERT_SIGNATURE and any other chain error fail; a name mismatch is checked by MatchCommonName
				if(error==0 || error==0x800B010F)
					rc = true;

				return rc;
			}
		}

		/// <summary>
		/// Determines if the root certicate authority is trusted by the local host.
		/// </summary>
		public bool IsRootCertificateAuthorityKnown
		{
			get
			{
				bool rc = false;

				uint error = Verify(_subject, 0xCFEF);

				// CERT_E_UNTRUSTEDROOT and any other chain error fail; a name mismatch is checked by MatchCommonName
				if(error==0 || error==0x800B010F)
					rc = true;

				return rc;
			}
		}

		/// <summary>
		/// Determines if the certificate's valid date range encompasses the current time
		/// </summary>
		public bool IsTimeValid
		{
			get
			{
				bool rc = false;

				uint error = Verify(_subject, 0xCFF8);

				// CERT_E_EXPIRED and any other chain error fail; a name mismatch is checked by MatchCommonName
				if(error==0 || error==0x800B010F)
					rc = true;

				return rc;
			}
		}

		/// <summary>
		/// Determines if the certificate's subject matches a string
		/// </summary>
		public bool MatchCommonName(string commanname)
		{
			bool rc = false;

			// The name check is done by passing the caller's name as the server name under policy
			// evaluation.
			uint error = Verify(commanname, 0xCFFF);

			// 2148204815 E1 Binary - CERT_E_CN_NO_MATCH and any other chain error fail
			if(error==0)
				rc = true;

			return rc;
		}
	
		/// <summary>
		/// Internal evaluation of CertVerifyCertificateChainPolicy with the SSL policy
		/// </summary>
		/// <param name="hostname"></param>
		/// <param name="flags"></param>
		/// <returns></returns>
		internal uint Verify(string hostname, uint flags)
		{
			// E_FAIL unless the policy evaluation completes
			uint rc = 0x80004005;

			// Must stay allocated until the policy call returns, because the struct holds only its
			// pointer.
			IntPtr		pServerName = Marshal.StringToHGlobalUni(hostname);

			SSL_EXTRA_CERT_CHAIN_POLICY_PARA eParam = new SSL_EXTRA_CERT_CHAIN_POLICY_PARA();

			eParam.cbSize = (uint)Marshal.SizeOf(typeof(SSL_EXTRA_CERT_CHAIN_POLICY_PARA));
			eParam.dwAuthType = _authtype;
			eParam.pwszServerName = pServerName; 
						
			IntPtr p = IntPtr.Zero;

			p = Marshal.AllocHGlobal((int)eParam.cbSize);

			Marshal.StructureToPtr(eParam, p, false);
			
			CERT_CHAIN_POLICY_PARA pParam = new CERT_CHAIN_POLICY_PARA();
			
			pParam.cbSize = (uint)Marshal.SizeOf(pParam);
			pParam.dwFlags = flags;
			pParam.pvExtraPolicyPara = p;

			CERT_CHAIN_POLICY_STATUS status = new CERT_CHAIN_POLICY_STATUS();

			status.cbSize = (uint)Marshal.SizeOf(status);

			// The policy identifier is SSL, which makes the extra parameter apply; if the call
			// itself fails, E_FAIL is returned.
			if(SecurityFunctions.CertVerifyCertificateChainPolicy(new IntPtr(4), _chaincontext, ref pParam, ref status))
				rc = status.dwError;

			Marshal.FreeHGlobal(p);

			Marshal.FreeHGlobal(pServerName);

			return rc;
		}
	}
}
