/*
 * Binds each ISspi method to the function of the same name in secur32.dll through P/Invoke,
 * passing the arguments through unchanged and returning the raw SSPI status code without checking
 * it. SspiProxy uses this class unless the platform is Win32NT with major version 4. Handles,
 * buffer descriptors and output pointers cross as IntPtr, so callers such as ServerUtil allocate
 * and free that memory themselves. InitializeSecurityContext, AcquireCredentialsHandle and
 * QueryContextAttributes are bound to their ANSI entry points, and CharSet.Ansi marshals their
 * string arguments as single-byte text.
 */
using System;
using System.Runtime.InteropServices;

namespace TorroVia.Security
{
	/// <summary>
	/// It has no fields, so the one instance SspiProxy holds can serve every caller.
	/// </summary>
	internal class Sspi : ISspi
	{
		internal Sspi()
		{
		}

		/// <summary>
		/// ServerUtil.Cleanup calls this first and then frees the handle's memory itself.
		/// </summary>
		public int DeleteSecurityContext(IntPtr phContext)
		{
			return _DeleteSecurityContext(phContext);
		}

		[DllImport("secur32.dll", EntryPoint = "DeleteSecurityContext", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _DeleteSecurityContext(IntPtr phContext);


		/// <summary>
		/// The client-side handshake step; pszTargetName is marshaled as an ANSI string.
		/// </summary>
		public int InitializeSecurityContext(IntPtr phCredential, IntPtr phContext, string pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry)
		{
			return _InitializeSecurityContext(phCredential, phContext, pszTargetName, fContextReq, Reserved1, TargetDataRep, pInput, Reserved2, phNewContext, pOutput, ref pfContextAttr, ptsExpiry);
		}

		[DllImport("secur32.dll", EntryPoint = "InitializeSecurityContextA", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _InitializeSecurityContext(IntPtr phCredential, IntPtr phContext, string pszTargetName, int fContextReq, int Reserved1, int TargetDataRep, IntPtr pInput, int Reserved2, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry);

		/// <summary>
		/// Releases buffers that SSPI allocated on the caller's behalf.
		/// </summary>
		public int FreeContextBuffer(IntPtr pvContextBuffer)
		{
			return _FreeContextBuffer(pvContextBuffer);
		}

		[DllImport("secur32.dll", EntryPoint = "FreeContextBuffer", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _FreeContextBuffer(IntPtr pvContextBuffer);

		/// <summary>
		/// On the first call phContext is zero and phNewContext receives the handle; pfContextAttr
		/// is written back through ref.
		/// </summary>
		public int AcceptSecurityContext(IntPtr phCredential, IntPtr phContext, IntPtr pInput, int fContextReq, int TargetDataRep, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry)
		{
			return _AcceptSecurityContext(phCredential, phContext, pInput, fContextReq, TargetDataRep, phNewContext, pOutput, ref pfContextAttr, ptsExpiry );
		}

		[DllImport("secur32.dll", EntryPoint = "AcceptSecurityContext", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _AcceptSecurityContext(IntPtr phCredential, IntPtr phContext, IntPtr pInput, int fContextReq, int TargetDataRep, IntPtr phNewContext, IntPtr pOutput, ref int pfContextAttr, IntPtr ptsExpiry );

		public int FreeCredentialsHandle(IntPtr phCredential)
		{
			return _FreeCredentialsHandle(phCredential);
		}

		[DllImport("secur32.dll", EntryPoint = "FreeCredentialsHandle", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _FreeCredentialsHandle(IntPtr phCredential);

		/// <summary>
		/// SCHANNEL_CRED goes by ref, so it is marshaled to native memory for the call;
		/// phCredential must point at memory the caller set aside for the handle.
		/// </summary>
		public int AcquireCredentialsHandle(string pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonID, ref SCHANNEL_CRED pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, IntPtr phCredential, IntPtr ptsExpiry)
		{
			return _AcquireCredentialsHandle( pszPrincipal, pszPackage, fCredentialUse, pvLogonID, ref pAuthData, pGetKeyFn, pvGetKeyArgument, phCredential, ptsExpiry);
		}

		[DllImport("secur32.dll", EntryPoint = "AcquireCredentialsHandleA", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _AcquireCredentialsHandle(string pszPrincipal, string pszPackage, int fCredentialUse, IntPtr pvLogonID, ref SCHANNEL_CRED pAuthData, IntPtr pGetKeyFn, IntPtr pvGetKeyArgument, IntPtr phCredential, IntPtr ptsExpiry);


		/// <summary>
		/// QueryContextAttributesA is imported twice with different last parameters; this one fills
		/// a stream-sizes struct, so the attribute code passed in must describe that struct's
		/// layout.
		/// </summary>
		public int QueryContextAttributesSize(IntPtr phContext, int ulAttribute, ref SecPkgContext_StreamSizes pBuffer)
		{
			return _QueryContextAttributesSize(phContext, ulAttribute, ref pBuffer);
		}

		[DllImport("secur32.dll", EntryPoint = "QueryContextAttributesA", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _QueryContextAttributesSize(IntPtr phContext, int ulAttribute, ref SecPkgContext_StreamSizes pBuffer);

		/// <summary>
		/// The second import fills a pointer, used by ServerUtil to fetch the remote certificate
		/// context.
		/// </summary>
		public int QueryContextAttributesCertificate(IntPtr phContext, int ulAttribute, ref IntPtr pBuffer)
		{
			return _QueryContextAttributesCertificate(phContext, ulAttribute, ref pBuffer);
		}

		[DllImport("secur32.dll", EntryPoint = "QueryContextAttributesA", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _QueryContextAttributesCertificate(IntPtr phContext, int ulAttribute, ref IntPtr pBuffer);

		/// <summary>
		/// Encrypts in place in the buffers that pMessage describes.
		/// </summary>
		public int EncryptMessage(IntPtr phContext, int fQOP, IntPtr pMessage, int MessageSeqNo)
		{
			return _EncryptMessage(phContext, fQOP, pMessage, MessageSeqNo);
		}

		[DllImport("secur32.dll", EntryPoint = "EncryptMessage", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _EncryptMessage(IntPtr phContext, int fQOP, IntPtr pMessage, int MessageSeqNo);

		/// <summary>
		/// ServerUtil passes IntPtr.Zero for pfQOP.
		/// </summary>
		public int DecryptMessage(IntPtr phContext, IntPtr pMessage, int MessageSeqNo, IntPtr pfQOP)
		{
			return _DecryptMessage(phContext, pMessage, MessageSeqNo, pfQOP);
		}

		[DllImport("secur32.dll", EntryPoint = "DecryptMessage", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _DecryptMessage(IntPtr phContext, IntPtr pMessage, int MessageSeqNo, IntPtr pfQOP);

		/// <summary>
		/// ServerUtil.Shutdown applies its shutdown token through this before its final handshake
		/// step.
		/// </summary>
		public int ApplyControlToken(IntPtr phContext, IntPtr pInput)
		{
			return _ApplyControlToken(phContext, pInput);
		}

		[DllImport("secur32.dll", EntryPoint = "ApplyControlToken", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		private static extern int _ApplyControlToken(IntPtr phContext, IntPtr pInput);
	}
}
