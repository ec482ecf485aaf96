/*
 * Offers the same ISspi calls as Sspi but imports them from security.dll; SspiProxy picks this
 * class when the platform is Win32NT and the major version is 4. Every method passes its arguments
 * straight through and returns the native status unexamined. Context and credential handles,
 * buffer descriptors and result pointers stay IntPtr, so ownership of that memory stays with
 * callers. The string-taking functions use their A-suffixed exports with CharSet.Ansi, so strings
 * cross as single-byte text.
 */
using System;
using System.Runtime.InteropServices;

namespace TorroVia.Security
{
	/// <summary>
	/// It has no fields, so a single shared instance is enough.
	/// </summary>
	internal class SspiNT4 : ISspi
	{
		internal SspiNT4()
		{
		}

		/// <summary>
		/// Deletes the native context only; the memory holding the handle is freed by the caller.
		/// </summary>
		public int DeleteSecurityContext(IntPtr phContext)
		{
			return _DeleteSecurityContext(phContext);
		}

		[DllImport("security.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _DeleteSecurityContext(IntPtr phContext);


		/// <summary>
		/// Client handshake step, bound to InitializeSecurityContextA so the target name goes as
		/// ANSI text.
		/// </summary>
		public int InitializeSecurityContext(IntPtr phCredential, IntPtr phContext, string pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry)
		{
			return _InitializeSecurityContext(phCredential, phContext, pszTargetName, fContextReq, Reserved1, TargetDataRep, pInput, Reserved2, phNewContext, pOutput, ref pfContextAttr, ptsExpiry);
		}

		[DllImport("security.dll", EntryPoint = "InitializeSecurityContextA", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _InitializeSecurityContext(IntPtr phCredential, IntPtr phContext, string pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry);

		/// <summary>
		/// Frees memory the security package allocated for the caller.
		/// </summary>
		public int FreeContextBuffer(IntPtr pvContextBuffer)
		{
			return _FreeContextBuffer(pvContextBuffer);
		}

		[DllImport("security.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _FreeContextBuffer(IntPtr pvContextBuffer);

		/// <summary>
		/// Server handshake step: zero phContext on the first call, after which phNewContext
		/// receives the handle and pfContextAttr returns the granted flags.
		/// </summary>
		public int AcceptSecurityContext(IntPtr phCredential, IntPtr phContext, IntPtr pInput, int fContextReq, int TargetDataRep, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry)
		{
			return _AcceptSecurityContext(phCredential, phContext, pInput, fContextReq, TargetDataRep, phNewContext, pOutput, ref pfContextAttr, ptsExpiry );
		}

		[DllImport("security.dll", EntryPoint = "AcceptSecurityContext", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _AcceptSecurityContext(IntPtr phCredential, IntPtr phContext, IntPtr pInput, int fContextReq, int TargetDataRep, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry );

		/// <summary>
		/// Releases a credential handle acquired through AcquireCredentialsHandle.
		/// </summary>
		public int FreeCredentialsHandle(IntPtr phCredential)
		{
			return _FreeCredentialsHandle(phCredential);
		}

		[DllImport("security.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _FreeCredentialsHandle(IntPtr phCredential);

		/// <summary>
		/// The SCHANNEL_CRED struct is passed by ref and marshaled for the call; the handle is
		/// written into the memory phCredential points at.
		/// </summary>
		public int AcquireCredentialsHandle(string pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonID, ref SCHANNEL_CRED pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, IntPtr phCredential, IntPtr ptsExpiry)
		{
			return _AcquireCredentialsHandle( pszPrincipal, pszPackage, fCredentialUse, pvLogonID, ref pAuthData, pGetKeyFn, pvGetKeyArgument, phCredential, ptsExpiry);
		}

		[DllImport("security.dll", EntryPoint = "AcquireCredentialsHandleA", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _AcquireCredentialsHandle(string pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonID, ref SCHANNEL_CRED pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, IntPtr phCredential, IntPtr ptsExpiry);


		/// <summary>
		/// Bound to QueryContextAttributesA with a stream-sizes struct as the output, so only an
		/// attribute with that layout fits.
		/// </summary>
		public int QueryContextAttributesSize(IntPtr phContext, int ulAttribute, ref SecPkgContext_StreamSizes pBuffer)
		{
			return _QueryContextAttributesSize(phContext, ulAttribute, ref pBuffer);
		}

		[DllImport("security.dll", EntryPoint = "QueryContextAttributesA", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _QueryContextAttributesSize(IntPtr phContext, int ulAttribute, ref SecPkgContext_StreamSizes pBuffer);

		/// <summary>
		/// The same export again, this time returning a pointer through ref.
		/// </summary>
		public int QueryContextAttributesCertificate(IntPtr phContext, int ulAttribute, ref IntPtr pBuffer)
		{
			return _QueryContextAttributesCertificate(phContext, ulAttribute, ref pBuffer);
		}

		[DllImport("security.dll", EntryPoint = "QueryContextAttributesA", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _QueryContextAttributesCertificate(IntPtr phContext, int ulAttribute, ref IntPtr pBuffer);

		/// <summary>
		/// The message buffers are encrypted in place through pMessage.
		/// </summary>
		public int EncryptMessage(IntPtr phContext, int fQOP, IntPtr pMessage, int MessageSeqNo)
		{
			return _EncryptMessage(phContext, fQOP, pMessage, MessageSeqNo);
		}

		[DllImport("security.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _EncryptMessage(IntPtr phContext, int fQOP, IntPtr pMessage, int MessageSeqNo);

		/// <summary>
		/// Decrypts in place; the buffer types in pMessage are updated by the call.
		/// </summary>
		public int DecryptMessage(IntPtr phContext, IntPtr pMessage, int MessageSeqNo, IntPtr pfQOP)
		{
			return _DecryptMessage(phContext, pMessage, MessageSeqNo, pfQOP);
		}

		[DllImport("security.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _DecryptMessage(IntPtr phContext, IntPtr pMessage, int MessageSeqNo, IntPtr pfQOP);

		/// <summary>
		/// Hands a control token, such as the shutdown token, to an existing context.
		/// </summary>
		public int ApplyControlToken(IntPtr phContext, IntPtr pInput)
		{
			return _ApplyControlToken(phContext, pInput);
		}

		[DllImport("security.dll", EntryPoint = "ApplyControlToken", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _ApplyControlToken(IntPtr phContext, IntPtr pInput);
	}
}
