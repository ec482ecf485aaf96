/*
 * Declares managed mirrors of native certificate, certificate-chain policy, Schannel credential
 * and stream-size structures, plus an internal interface whose method names match Windows SSPI
 * functions. Every struct uses sequential layout, and several embed others by value. For example,
 * CertificateInformation holds CryptoBLOB, CryptoAlgorithmIdentifier, FILETIME and
 * CertificatePublicKeyInformation fields inline. The interface methods take handles and buffers as
 * IntPtr and return int status codes. A few structs are passed by reference instead.
 */
using System;
using System.Runtime.InteropServices;

namespace TorroVia.Security
{
	/// <summary>
	/// Sequential layout keeps fields in declared order for marshaling, so reordering, adding or
	/// removing a field changes the native layout every caller depends on.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CertificateContext    {
		public uint dwCertEncodingType;
		/// <summary>
		/// The pointer and the byte count in cbCertEncoded together describe one encoded buffer;
		/// the pointer alone carries no length.
		/// </summary>
		public IntPtr pbCertEncoded;
		public uint cbCertEncoded;
		public IntPtr pCertInfo;    // Pointer to CERT_INFO
		public IntPtr hCertStore;   // Handle of the store containing cert
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CertificatePublicKeyInformation
	{
		/// <summary>
		/// Both members are structs embedded by value, so this struct's size is the sum of theirs
		/// plus any padding.
		/// </summary>
		public CryptoAlgorithmIdentifier  Algorithm;
		public CryptoBitBLOB              PublicKey;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CertificateInformation
	{
		public uint                            dwVersion;
		public CryptoBLOB                      SerialNumber;
		public CryptoAlgorithmIdentifier       SignatureAlgorithm;
		public CryptoBLOB                      Issuer;
		/// <summary>
		/// Each FILETIME is one 64-bit value split into 32-bit halves, rebuilt as (high &lt;&lt;
		/// 32) | low; high 1 and low 0 give 4294967296.
		/// </summary>
		public FILETIME                        NotBefore;
		public FILETIME                        NotAfter;
		public CryptoBLOB                      Subject;
		public CertificatePublicKeyInformation SubjectPublicKeyInfo;
		public CryptoBitBLOB                   IssuerUniqueId;
		public CryptoBitBLOB                   SubjectUniqueId;
		/// <summary>
		/// cExtension counts the entries that rgExtension points to.
		/// </summary>
		public uint                            cExtension;
		public IntPtr                          rgExtension;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CryptoAlgorithmIdentifier
	{
		public IntPtr pszObjId;
		public CryptoBLOB Parameters;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CryptoBLOB
	{
		public uint cbData;
		public IntPtr pbData;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CryptoBitBLOB
	{
		public uint   cbData;
		public IntPtr pbData;
		/// <summary>
		/// In a bit blob, cUnusedBits counts the unused bits in the last byte; cbData 2 with
		/// cUnusedBits 3 describes 13 bits.
		/// </summary>
		public uint   cUnusedBits;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct FILETIME
	{
		public uint dwLowDateTime;
		public uint dwHighDateTime;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CTL_USAGE
	{
		public uint	cUsageIdentifier;
		public IntPtr rgpszUsageIdentifier;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CERT_USAGE_MATCH
	{
		public uint dwType;
		public CTL_USAGE Usage;
	}


	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CERT_CHAIN_PARA
	{
		/// <summary>
		/// cbSize is meant to hold this struct's own marshaled size, as Win32 size-prefixed
		/// structures expect.
		/// </summary>
		public uint cbSize;
		public CERT_USAGE_MATCH RequestedUsage;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CERT_CHAIN_POLICY_PARA
	{
		public uint cbSize;
		public uint dwFlags;
		public IntPtr pvExtraPolicyPara;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct CERT_CHAIN_POLICY_STATUS
	{
		public uint cbSize;
		public uint dwError;
		public int lChainIndex;
		public int lElementIndex;
		public IntPtr pvExtraPolicyStatus;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct SSL_EXTRA_CERT_CHAIN_POLICY_PARA
	{
		public uint cbSize;
		public uint dwAuthType;
		public uint fdwChecks;
		public IntPtr pwszServerName;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct SCHANNEL_CRED
	{
		/// <summary>
		/// Each count here pairs with the pointer after it: cCreds with paCred, cMappers with
		/// aphMappers, cSupportedAlgs with palgSupportedAlgs.
		/// </summary>
		public int dwVersion;
		public int cCreds;
		public IntPtr paCred;
		public IntPtr hRootStore;
		public int cMappers;
		public IntPtr aphMappers;
		public int cSupportedAlgs;
		public IntPtr palgSupportedAlgs;
		public int grbitEnabledProtocols;
		public int dwMinimumCipherStrength;
		public int dwMaximumCipherStrength;
		public int dwSessionLifespan;
		public int dwFlags;
		public int dwCredFormat;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct SecPkgContext_StreamSizes
	{
		/// <summary>
		/// An SSPI stream message is framed as header, data, trailer; cbHeader 5, cbTrailer 36 and
		/// 100 data bytes need a 141-byte buffer, with data capped at cbMaximumMessage.
		/// </summary>
		public int cbHeader;
		public int cbTrailer;
		public int cbMaximumMessage;
		public int cBuffers;
		public int cbBlockSize;
	}

	// Our interface to all Win32 calls.
	internal interface ISspi
	{
		int DeleteSecurityContext(IntPtr phContext);
		/// <summary>
		/// pfContextAttr is passed by ref so the call can report the attributes actually granted,
		/// which may differ from fContextReq.
		/// </summary>
		int InitializeSecurityContext( IntPtr phCredential,IntPtr phContext,
									   string pszTargetName,int fContextReq,int Reserved1,
									   int TargetDataRep,IntPtr pInput,int Reserved2,
									   IntPtr phNewContext,IntPtr pOutput,
									   ref int pfContextAttr,IntPtr ptsExpiry);
		int FreeContextBuffer(IntPtr pvContextBuffer);
		int AcceptSecurityContext(IntPtr phCredential,IntPtr phContext,
								 IntPtr pInput,int fContextReq,int TargetDataRep,
								 IntPtr phNewContext,IntPtr pOutput,
								 ref int pfContextAttr,IntPtr ptsExpiry);
		int FreeCredentialsHandle(IntPtr phCredential);
		/// <summary>
		/// The credential struct goes by ref so native code reads the caller's SCHANNEL_CRED in
		/// place rather than through an IntPtr.
		/// </summary>
		int AcquireCredentialsHandle(string pszPrincipal,string pszPackage,
									 int fCredentialUse,IntPtr pvLogonID,
									 ref SCHANNEL_CRED pAuthData,IntPtr pGetKeyFn,
									 IntPtr pvGetKeyArgument,IntPtr phCredential,
									 IntPtr ptsExpiry);
		/// <summary>
		/// QueryContextAttributes is split by result type: this overload fills a stream-sizes
		/// struct, and the next returns a pointer through pBuffer.
		/// </summary>
		int QueryContextAttributesSize(IntPtr phContext,int ulAttribute,ref SecPkgContext_StreamSizes pBuffer);
		int QueryContextAttributesCertificate(IntPtr phContext,int ulAttribute, ref IntPtr pBuffer);
		int EncryptMessage(IntPtr phContext,int fQOP,IntPtr pMessage,int MessageSeqNo);
		int DecryptMessage(IntPtr phContext,IntPtr pMessage,int MessageSeqNo,IntPtr pfQOP);
		int ApplyControlToken(IntPtr phContext,IntPtr pInput);
	}
}
