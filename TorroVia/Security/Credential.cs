/*
 * Gets a native credentials handle from the Schannel security package, for outbound (client) or
 * inbound (server) use, with either one certificate or none. The handle lives in unmanaged memory
 * that the object owns. Handle is the value ClientUtil passes to InitializeSecurityContext.
 * Cleanup releases the handle and its memory, and the finalizer calls it too; ClientUtil calls
 * Cleanup before it replaces a credential with one that carries a newly supplied client
 * certificate.
 */
using System;
using System.Runtime.InteropServices;
using TorroVia.Security.Certificates;
using SSPI = TorroVia.Security.SspiProxy.SSPI;

namespace TorroVia.Security
{
	internal class Credential
	{
		internal Credential(SecureProtocol protocol, bool serveruse, Certificate certificate)
		{
			this.Acquire(protocol, serveruse, certificate);
		}
		~Credential()
		{
			this.Cleanup();
		}
		internal IntPtr Handle
		{
			get
			{
				return _handle;
			}
		}
		private void Acquire(SecureProtocol protocol, bool serveruse, Certificate certificate)
		{
			SCHANNEL_CRED cred = new SCHANNEL_CRED();
			cred.dwVersion = SecurityConstants.SCHANNEL_CRED_VERSION;
			IntPtr certptr = IntPtr.Zero;
			if( certificate != null )
			{
				// paCred must point to an array of certificate context pointers, so a one-slot
				// native array holds this certificate's handle; it is needed only for the call
				// below and is freed right after it.
				certptr = Marshal.AllocHGlobal(IntPtr.Size);
				Marshal.WriteIntPtr(certptr, certificate.Handle);
				cred.cCreds = 1;
				cred.paCred = certptr;
			}
			else
			{
				cred.cCreds = 0;
				cred.paCred = IntPtr.Zero;
			}

			int ucred = 0;
			if( !serveruse )
			{
				ucred = SSPI.SECPKG_CRED_OUTBOUND;
			}
			else
			{
				ucred = SSPI.SECPKG_CRED_INBOUND;
			}

			// No default creds stops the provider from choosing a client certificate itself, and
			// manual validation leaves server certificate checks to the caller, which is the
			// SSLPolicy check in ClientUtil.Negotiate.
			cred.dwFlags = cred.dwFlags | SecurityConstants.SCH_CRED_NO_DEFAULT_CREDS;
			cred.dwFlags = cred.dwFlags | SecurityConstants.SCH_CRED_MANUAL_CRED_VALIDATION;
			cred.cSupportedAlgs = 0;
			cred.palgSupportedAlgs = IntPtr.Zero;
			// The SecureProtocol value is cast straight into the enabled-protocols bit mask.
			cred.grbitEnabledProtocols = (int)protocol;
			// Two pointer-sized slots receive the handle that the provider fills in.
			_handle = Marshal.AllocHGlobal(IntPtr.Size * 2);

			int ret = SSPI.AcquireCredentialsHandle(null, "Microsoft Unified Security Protocol Provider", ucred, IntPtr.Zero, ref cred, IntPtr.Zero, IntPtr.Zero, _handle, IntPtr.Zero);
			if( certptr != IntPtr.Zero )
			{
				Marshal.FreeHGlobal(certptr);
			}

			if( ret != SSPI.SEC_E_OK )
			{
				throw new System.Exception("Could not create credentials(0x" + ret.ToString("X2") + ")");
			}
		}
		/// <summary>
		/// Zeroing the field after freeing makes repeat calls, such as an explicit call followed by
		/// the finalizer, do nothing.
		/// </summary>
		internal void Cleanup()
		{
			if( this._handle != IntPtr.Zero )
			{
				SSPI.FreeCredentialsHandle(this._handle);
				Marshal.FreeHGlobal(this._handle);
				this._handle = IntPtr.Zero;
			}
		}
		private IntPtr _handle = IntPtr.Zero;
	}
}
