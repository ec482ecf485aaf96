/*
 * Picks one ISspi implementation in a static constructor and exposes SSPI status and flag
 * constants plus static forwarding calls through the nested SSPI class. The choice is made once,
 * before the class is first used: SspiNT4 for Win32NT with major version 4, Sspi for every other
 * version and platform. Because _sspi is private, callers such as ServerUtil reach the chosen
 * implementation only through SspiProxy.SSPI.
 */
using System;

namespace TorroVia.Security
{
	internal class SspiProxy
	{
		/// <summary>
		/// Set once by the static constructor and only read after that.
		/// </summary>
		private static ISspi _sspi;

		internal SspiProxy()
		{
		}

		static SspiProxy()
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
			{
				// Version 4 selects the security.dll bindings; every later NT version uses
				// secur32.dll.
				if (Environment.OSVersion.Version.Major == 4)
				{
					_sspi = new SspiNT4();
				}
				else
				{
					_sspi = new Sspi();
				}
			}
			else
			{
				_sspi = new Sspi();
			}
		}

		/// <summary>
		/// The SSPI constants, and the SSPI calls made on the ISspi picked above.
		/// </summary>
		internal class SSPI
		{
			internal const int SEC_E_OK = 0;
			/// <summary>
			/// The SEC_I codes are positive, and ServerUtil relies on the sign to tell them apart
			/// from errors.
			/// </summary>
			internal const int SEC_I_CONTINUE_NEEDED = 0x00090312;
			internal const int SEC_I_INCOMPLETE_CREDENTIALS = 0x00090320;
			internal const int SEC_I_CONTEXT_EXPIRED = 0x00090317;
			internal const int SEC_I_RENEGOTIATE = 0x00090321;
			/// <summary>
			/// Needs unchecked because 0x80090318 is above int.MaxValue; as an int it is negative,
			/// so ServerUtil's status &lt; 0 checks exclude it by name.
			/// </summary>
			internal const int SEC_E_INCOMPLETE_MESSAGE = unchecked((int)0x80090318);

			internal const int ISC_REQ_REPLAY_DETECT = 0x00000004;
			internal const int ISC_REQ_SEQUENCE_DETECT = 0x00000008;
			internal const int ISC_REQ_CONFIDENTIALITY = 0x00000010;
			internal const int ISC_REQ_ALLOCATE_MEMORY = 0x00000100;
			/// <summary>
			/// The same value as the 0x4000 mask that NegotiateLoop tests in the returned flags.
			/// </summary>
			internal const int ISC_RET_EXTENDED_ERROR = 0x00004000;
			internal const int ISC_REQ_STREAM = 0x00008000;

			/// <summary>
			/// Passed as TargetDataRep to AcceptSecurityContext.
			/// </summary>
			internal const int SECURITY_NATIVE_DREP = 0x10;
			/// <summary>
			/// ServerUtil.Shutdown sends this as a 4-byte token from BitConverter, in host byte
			/// order.
			/// </summary>
			internal const int SCHANNEL_SHUTDOWN = 1;
			internal const int SECPKG_CRED_INBOUND = 1;
			internal const int SECPKG_CRED_OUTBOUND = 2;

			/// <summary>
			/// Each call below forwards to the instance chosen by the static constructor with
			/// identical arguments.
			/// </summary>
			internal static int DeleteSecurityContext(IntPtr phContext)
			{
				return _sspi.DeleteSecurityContext(phContext);
			}
			internal static int InitializeSecurityContext(IntPtr phCredential, IntPtr phContext, string pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry)
			{
				return _sspi.InitializeSecurityContext(phCredential, phContext, pszTargetName, fContextReq, Reserved1, TargetDataRep, pInput, Reserved2, phNewContext, pOutput, ref pfContextAttr, ptsExpiry);
			}
			internal static int FreeContextBuffer(IntPtr pvContextBuffer)
			{
				return _sspi.FreeContextBuffer(pvContextBuffer);
			}
			internal static int AcceptSecurityContext(IntPtr phCredential, IntPtr phContext, IntPtr pInput, int fContextReq, int TargetDataRep, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry)
			{
				return _sspi.AcceptSecurityContext(phCredential, phContext, pInput, fContextReq, TargetDataRep, phNewContext, pOutput, ref pfContextAttr, ptsExpiry);
			}
			internal static int FreeCredentialsHandle(IntPtr phCredential)
			{
				return _sspi.FreeCredentialsHandle(phCredential);
			}
			internal static int AcquireCredentialsHandle(string pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonID, ref SCHANNEL_CRED pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, IntPtr phCredential, IntPtr ptsExpiry)
			{
				return _sspi.AcquireCredentialsHandle(pszPrincipal, pszPackage, fCredentialUse, pvLogonID, ref pAuthData, pGetKeyFn, pvGetKeyArgument, phCredential, ptsExpiry);
			}
			internal static int QueryContextAttributesSize(IntPtr phContext, int ulAttribute, ref SecPkgContext_StreamSizes pBuffer)
			{
				return _sspi.QueryContextAttributesSize(phContext, ulAttribute, ref pBuffer);
			}
			internal static int QueryContextAttributesCertificate(IntPtr phContext, int ulAttribute, ref IntPtr pBuffer)
			{
				return _sspi.QueryContextAttributesCertificate(phContext, ulAttribute, ref pBuffer);
			}
			internal static int EncryptMessage(IntPtr phContext, int fQOP, IntPtr pMessage, int MessageSeqNo)
			{
				return _sspi.EncryptMessage(phContext, fQOP, pMessage, MessageSeqNo);
			}
			internal static int DecryptMessage(IntPtr phContext, IntPtr pMessage, int MessageSeqNo, IntPtr pfQOP)
			{
				return _sspi.DecryptMessage(phContext, pMessage, MessageSeqNo, pfQOP);
			}
			internal static int ApplyControlToken(IntPtr phContext, IntPtr pInput)
			{
				return _sspi.ApplyControlToken(phContext, pInput);
			}
		}
	}
}
