/*
 * Declares the Crypt32 certificate functions used through platform invoke: building a certificate
 * chain and checking it against a policy, creating, duplicating and freeing certificate contexts,
 * reading names and key usage, and working with certificate stores. Contexts, chains and stores
 * cross the boundary as raw IntPtr handles, so callers must release each one with the matching
 * free or close function.
 */
using System;
using System.Runtime.InteropServices;

namespace TorroVia.Security
{
	internal class SecurityFunctions
	{
		#region CryptoAPI

		/// <summary>
		/// The bool result only tells whether the check could run; the policy verdict itself comes
		/// back in pPolicyStatus.
		/// </summary>
		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern bool CertVerifyCertificateChainPolicy(
			IntPtr pszPolicyOID,
			IntPtr pChainContext,
			ref CERT_CHAIN_POLICY_PARA pPolicyPara,
			ref CERT_CHAIN_POLICY_STATUS pPolicyStatus
			);

		/// <summary>
		/// The duplicate adds a reference, and each duplicate must be released with
		/// CertFreeCertificateContext.
		/// </summary>
		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

		/// <summary>
		/// Returns the character count including the terminator; a null buffer with zero length
		/// gives the size needed.
		/// </summary>
		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern UInt32 CertGetNameString(IntPtr pCertContext, UInt32 dwType, UInt32 dwFlags, IntPtr pvTypePara, IntPtr pszNameString, UInt32 cchNameString);

		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern bool CertFreeCertificateContext(IntPtr pCertContext);

		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern bool CertGetIntendedKeyUsage(
			UInt32 dwCertEncodingType,
			IntPtr pCertInfo,
			IntPtr pbKeyUsage,
			UInt32 cbKeyUsage
			);

		/// <summary>
		/// The chain placed in ppChainContext must be released with CertFreeCertificateChain.
		/// </summary>
		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern bool CertGetCertificateChain(
			IntPtr hChainEngine,
			IntPtr pCertContext,
			IntPtr pTime, // LPFILETIME actually
			IntPtr hAdditionalStore,
			ref CERT_CHAIN_PARA pChainPara,
			UInt32 dwFlags,
			IntPtr pvReserved,
			ref IntPtr ppChainContext
			);

		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern void CertFreeCertificateChain(IntPtr pChainContext);

		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern IntPtr CertCreateCertificateContext(
			UInt32 dwCertEncodingType,
			IntPtr pbCertEncoded,
			UInt32 cbCertEncoded);

		/// <summary>
		/// Returns a store handle, or zero on failure; close it with CertCloseStore.
		/// </summary>
		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern IntPtr CertOpenStore(
			IntPtr lpszStoreProvider,
			UInt32 dwEncodingType,
			IntPtr hCryptProv,
			UInt32 dwFlags,
			IntPtr pvPara);

		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern bool CertCloseStore(
			IntPtr hCertStore,
			UInt32 dwFlags);

		/// <summary>
		/// Pass zero to get the first certificate and the previous context to get the next; the
		/// call frees the previous context it is given.
		/// </summary>
		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern IntPtr CertEnumCertificatesInStore(
			IntPtr hCertStore,
			IntPtr pPrevCertContext);

		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern bool CertAddCertificateContextToStore(
			IntPtr hCertStore,
			IntPtr pCertContext,
			UInt32 dwAddDisposition,
			IntPtr ppStoreContext);

		[DllImport("Crypt32.dll", CharSet=CharSet.Auto)]
		internal static extern bool CertDeleteCertificateFromStore(
			IntPtr pCertContext);

	#endregion CryptoAPI
	}
}
