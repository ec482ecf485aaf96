/*
 * Stand-in for Windows' Crypt32.dll (CryptoAPI certificate, store and chain functions) on Linux.
 *
 * Built as libCrypt32.so beside TorroVia.dll, so that Mono resolves DllImport("Crypt32.dll") to
 * it. Only the functions that Security/SecurityFunctions.cs declares and the library calls are
 * here, with the layouts and constants of the Windows documentation. OpenSSL does the real work:
 * parsing, names, signature and date checks. A system store is the folder that Mono's certmgr
 * writes for it, every .cer (DER) file in it one certificate.
 */
#define _DEFAULT_SOURCE
#include <dirent.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <openssl/x509.h>
#include <openssl/x509v3.h>

typedef uint32_t DWORD;
typedef int BOOL;
typedef uint16_t WCHAR;

typedef struct { DWORD cbData; unsigned char *pbData; } CRYPT_BLOB;
typedef struct { DWORD cbData; unsigned char *pbData; DWORD cUnusedBits; } CRYPT_BIT_BLOB;
typedef struct { char *pszObjId; CRYPT_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
typedef struct { DWORD dwLowDateTime; DWORD dwHighDateTime; } FILETIME;
typedef struct { CRYPT_ALGORITHM_IDENTIFIER Algorithm; CRYPT_BIT_BLOB PublicKey; } CERT_PUBLIC_KEY_INFO;

typedef struct
{
	DWORD dwVersion;
	CRYPT_BLOB SerialNumber;
	CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
	CRYPT_BLOB Issuer;
	FILETIME NotBefore;
	FILETIME NotAfter;
	CRYPT_BLOB Subject;
	CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
	CRYPT_BIT_BLOB IssuerUniqueId;
	CRYPT_BIT_BLOB SubjectUniqueId;
	DWORD cExtension;
	void *rgExtension;
} CERT_INFO;

typedef struct
{
	DWORD dwCertEncodingType;
	unsigned char *pbCertEncoded;
	DWORD cbCertEncoded;
	CERT_INFO *pCertInfo;
	void *hCertStore;
} CERT_CONTEXT;

typedef struct { DWORD cbSize; DWORD dwFlags; void *pvExtraPolicyPara; } CERT_CHAIN_POLICY_PARA;
typedef struct { DWORD cbSize; DWORD dwError; int32_t lChainIndex; int32_t lElementIndex; void *pvExtraPolicyStatus; } CERT_CHAIN_POLICY_STATUS;
typedef struct { DWORD cbSize; DWORD dwAuthType; DWORD fdwChecks; WCHAR *pwszServerName; } SSL_EXTRA_CERT_CHAIN_POLICY_PARA;

#define X509_ASN_ENCODING_PKCS 0x00010001
#define CERT_STORE_PROV_SYSTEM 10
#define CERT_SYSTEM_STORE_LOCATION_MASK 0x00FF0000
#define CERT_SYSTEM_STORE_CURRENT_USER 0x00010000
#define CERT_SYSTEM_STORE_LOCAL_MACHINE 0x00020000
#define CERT_NAME_EMAIL_TYPE 1
#define CERT_NAME_SIMPLE_DISPLAY_TYPE 4
#define CERT_NAME_ISSUER_FLAG 1
#define CERT_CHAIN_POLICY_SSL 4
#define CERT_CHAIN_POLICY_IGNORE_NOT_TIME_VALID_FLAG 0x1
#define CERT_CHAIN_POLICY_ALLOW_UNKNOWN_CA_FLAG 0x10
#define AUTHTYPE_SERVER 2
#define TRUST_E_CERT_SIGNATURE 0x80096004u
#define CERT_E_UNTRUSTEDROOT 0x800B0109u
#define CERT_E_EXPIRED 0x800B0101u
#define CERT_E_CN_NO_MATCH 0x800B010Fu
#define MAX_CHAIN 8

/* A context as handed out: the CERT_CONTEXT first, then what backs it. */
typedef struct
{
	CERT_CONTEXT pub;
	CERT_INFO info;
	X509 *x509;
	int refs;
	unsigned char *serial;
	unsigned char *issuer;
	unsigned char *subject;
} Context;

typedef struct { int count; Context **certs; } Store;

/* Certificates from the leaf up; trusted when the top is in a Root store. */
typedef struct { int count; Context *certs[MAX_CHAIN]; int trusted; } Chain;

static FILETIME filetime(const ASN1_TIME *t)
{
	FILETIME ft = { 0, 0 };
	struct tm tm;
	if (t && ASN1_TIME_to_tm(t, &tm))
	{
		/* 100-nanosecond intervals since 1601-01-01 UTC */
		uint64_t v = (uint64_t)((int64_t)timegm(&tm) + 11644473600LL) * 10000000ULL;
		ft.dwLowDateTime = (DWORD)v;
		ft.dwHighDateTime = (DWORD)(v >> 32);
	}
	return ft;
}

/* Takes x509; copies the encoded bytes. */
static Context *make_context(X509 *x509, const unsigned char *der, long len)
{
	Context *c = calloc(1, sizeof(Context));
	unsigned char *enc = NULL;
	const unsigned char *p;
	long clen = 0;
	int tag, cls, n, i;

	c->x509 = x509;
	c->refs = 1;
	c->pub.dwCertEncodingType = X509_ASN_ENCODING_PKCS;
	c->pub.pbCertEncoded = malloc(len);
	memcpy(c->pub.pbCertEncoded, der, len);
	c->pub.cbCertEncoded = (DWORD)len;
	c->pub.pCertInfo = &c->info;
	c->info.dwVersion = (DWORD)X509_get_version(x509);

	/* the serial's content octets, least significant first */
	n = i2d_ASN1_INTEGER(X509_get0_serialNumber(x509), &enc);
	p = enc;
	if (n > 0 && !(ASN1_get_object(&p, &clen, &tag, &cls, n) & 0x80))
	{
		c->serial = malloc(clen ? clen : 1);
		for (i = 0; i < clen; i++)
			c->serial[i] = p[clen - 1 - i];
		c->info.SerialNumber.cbData = (DWORD)clen;
		c->info.SerialNumber.pbData = c->serial;
	}
	OPENSSL_free(enc);

	n = i2d_X509_NAME(X509_get_issuer_name(x509), &c->issuer);
	c->info.Issuer.cbData = n > 0 ? (DWORD)n : 0;
	c->info.Issuer.pbData = c->issuer;
	n = i2d_X509_NAME(X509_get_subject_name(x509), &c->subject);
	c->info.Subject.cbData = n > 0 ? (DWORD)n : 0;
	c->info.Subject.pbData = c->subject;
	c->info.NotBefore = filetime(X509_get0_notBefore(x509));
	c->info.NotAfter = filetime(X509_get0_notAfter(x509));
	return c;
}

CERT_CONTEXT *CertCreateCertificateContext(DWORD dwCertEncodingType, const unsigned char *pbCertEncoded, DWORD cbCertEncoded)
{
	const unsigned char *p = pbCertEncoded;
	X509 *x509;

	if (!pbCertEncoded || !cbCertEncoded)
		return NULL;
	x509 = d2i_X509(NULL, &p, cbCertEncoded);
	if (!x509)
		return NULL;
	return &make_context(x509, pbCertEncoded, p - pbCertEncoded)->pub;
}

CERT_CONTEXT *CertDuplicateCertificateContext(CERT_CONTEXT *pCertContext)
{
	if (pCertContext)
		__atomic_add_fetch(&((Context *)pCertContext)->refs, 1, __ATOMIC_SEQ_CST);
	return pCertContext;
}

BOOL CertFreeCertificateContext(CERT_CONTEXT *pCertContext)
{
	Context *c = (Context *)pCertContext;

	if (c && __atomic_sub_fetch(&c->refs, 1, __ATOMIC_SEQ_CST) == 0)
	{
		X509_free(c->x509);
		free(c->pub.pbCertEncoded);
		free(c->serial);
		OPENSSL_free(c->issuer);
		OPENSSL_free(c->subject);
		free(c);
	}
	return 1;
}

static char *entry_utf8(X509_NAME *name, int index)
{
	unsigned char *s = NULL;
	X509_NAME_ENTRY *e = X509_NAME_get_entry(name, index);

	if (!e || ASN1_STRING_to_UTF8(&s, X509_NAME_ENTRY_get_data(e)) < 0)
		return NULL;
	return (char *)s;
}

/* The first alternative name of the given type, or NULL. */
static char *alt_name(X509 *x509, int nid, int type)
{
	GENERAL_NAMES *names = X509_get_ext_d2i(x509, nid, NULL, NULL);
	unsigned char *s = NULL;
	int i;

	for (i = 0; !s && i < sk_GENERAL_NAME_num(names); i++)
	{
		GENERAL_NAME *g = sk_GENERAL_NAME_value(names, i);
		if (g->type == type && ASN1_STRING_to_UTF8(&s, g->d.ia5) < 0)
			s = NULL;
	}
	GENERAL_NAMES_free(names);
	return (char *)s;
}

/* UTF-8 to UTF-16 into out (when not NULL); returns the count of UTF-16 units. */
static size_t to_utf16(const char *s, WCHAR *out)
{
	const unsigned char *p = (const unsigned char *)s;
	size_t n = 0;

	while (*p)
	{
		uint32_t cp = *p++;
		int more = cp >= 0xF0 ? 3 : cp >= 0xE0 ? 2 : cp >= 0xC0 ? 1 : 0;
		if (more)
			cp &= 0x3F >> more;
		for (; more && (*p & 0xC0) == 0x80; more--)
			cp = (cp << 6) | (*p++ & 0x3F);
		if (cp >= 0x10000)
		{
			if (out)
			{
				out[n] = (WCHAR)(0xD800 + ((cp - 0x10000) >> 10));
				out[n + 1] = (WCHAR)(0xDC00 + ((cp - 0x10000) & 0x3FF));
			}
			n += 2;
		}
		else
		{
			if (out)
				out[n] = (WCHAR)cp;
			n++;
		}
	}
	return n;
}

/* UTF-16 to a malloc'd UTF-8 string (characters of the basic plane). */
static char *from_utf16(const WCHAR *w)
{
	size_t n = 0, i = 0;
	char *s, *q;

	while (w[n])
		n++;
	q = s = malloc(n * 3 + 1);
	for (; i < n; i++)
	{
		if (w[i] < 0x80)
			*q++ = (char)w[i];
		else if (w[i] < 0x800)
		{
			*q++ = (char)(0xC0 | (w[i] >> 6));
			*q++ = (char)(0x80 | (w[i] & 0x3F));
		}
		else
		{
			*q++ = (char)(0xE0 | (w[i] >> 12));
			*q++ = (char)(0x80 | ((w[i] >> 6) & 0x3F));
			*q++ = (char)(0x80 | (w[i] & 0x3F));
		}
	}
	*q = 0;
	return s;
}

DWORD CertGetNameString(CERT_CONTEXT *pCertContext, DWORD dwType, DWORD dwFlags, void *pvTypePara, WCHAR *pszNameString, DWORD cchNameString)
{
	X509 *x509 = ((Context *)pCertContext)->x509;
	int issuer = (dwFlags & CERT_NAME_ISSUER_FLAG) != 0;
	X509_NAME *name = issuer ? X509_get_issuer_name(x509) : X509_get_subject_name(x509);
	char *s = NULL;
	int i;
	size_t n;
	WCHAR *w;

	if (dwType == CERT_NAME_SIMPLE_DISPLAY_TYPE)
	{
		/* the common name, else the first attribute */
		i = X509_NAME_get_index_by_NID(name, NID_commonName, -1);
		s = entry_utf8(name, i >= 0 ? i : 0);
	}
	else if (dwType == CERT_NAME_EMAIL_TYPE)
	{
		/* an rfc822 alternative name, else the emailAddress attribute */
		s = alt_name(x509, issuer ? NID_issuer_alt_name : NID_subject_alt_name, GEN_EMAIL);
		i = X509_NAME_get_index_by_NID(name, NID_pkcs9_emailAddress, -1);
		if (!s && i >= 0)
			s = entry_utf8(name, i);
	}
	n = s ? to_utf16(s, NULL) : 0;
	w = calloc(n + 1, sizeof(WCHAR));
	if (s)
		to_utf16(s, w);
	OPENSSL_free(s);
	if (pszNameString && cchNameString)
	{
		if (n > cchNameString - 1)
			n = cchNameString - 1;
		memcpy(pszNameString, w, n * sizeof(WCHAR));
		pszNameString[n] = 0;
	}
	free(w);
	return (DWORD)(n + 1);
}

BOOL CertGetIntendedKeyUsage(DWORD dwCertEncodingType, CERT_INFO *pCertInfo, unsigned char *pbKeyUsage, DWORD cbKeyUsage)
{
	Context *c = (Context *)((char *)pCertInfo - offsetof(Context, info));
	ASN1_BIT_STRING *usage = X509_get_ext_d2i(c->x509, NID_key_usage, NULL, NULL);
	DWORD i;

	memset(pbKeyUsage, 0, cbKeyUsage);
	if (!usage)
		return 0;
	for (i = 0; i < cbKeyUsage && (int)i < ASN1_STRING_length(usage); i++)
		pbKeyUsage[i] = ASN1_STRING_get0_data(usage)[i];
	ASN1_BIT_STRING_free(usage);
	return 1;
}

/* Adds the certificates of the system store `name` at `location` (a certmgr folder) to s. */
static void load_store(Store *s, DWORD location, const char *name)
{
	const char *home = getenv("HOME");
	char base[4096], path[4400];
	DIR *dir;
	struct dirent *e;

	/* certmgr keeps the Root store in the folder "Trust" */
	if (!strcasecmp(name, "Root"))
		name = "Trust";
	if (location == CERT_SYSTEM_STORE_CURRENT_USER)
		snprintf(base, sizeof(base), "%s/.config/.mono/certs", home ? home : "");
	else
		snprintf(base, sizeof(base), "/usr/share/.mono/certs");
	path[0] = 0;
	if ((dir = opendir(base)))
	{
		while ((e = readdir(dir)))
			if (!strcasecmp(e->d_name, name))
				snprintf(path, sizeof(path), "%s/%s", base, e->d_name);
		closedir(dir);
	}
	if (!path[0] || !(dir = opendir(path)))
		return;
	while ((e = readdir(dir)))
	{
		size_t len = strlen(e->d_name);
		char file[4700];
		unsigned char *der;
		const unsigned char *p;
		long size;
		FILE *f;
		X509 *x509;

		if (len < 5 || strcasecmp(e->d_name + len - 4, ".cer"))
			continue;
		snprintf(file, sizeof(file), "%s/%s", path, e->d_name);
		if (!(f = fopen(file, "rb")))
			continue;
		fseek(f, 0, SEEK_END);
		size = ftell(f);
		fseek(f, 0, SEEK_SET);
		der = malloc(size > 0 ? size : 1);
		if (size > 0 && fread(der, 1, size, f) == (size_t)size)
		{
			p = der;
			if ((x509 = d2i_X509(NULL, &p, size)))
			{
				s->certs = realloc(s->certs, (s->count + 1) * sizeof(Context *));
				s->certs[s->count++] = make_context(x509, der, p - der);
			}
		}
		free(der);
		fclose(f);
	}
	closedir(dir);
}

static void release_store(Store *s)
{
	int i;

	for (i = 0; i < s->count; i++)
	{
		s->certs[i]->pub.hCertStore = NULL;
		CertFreeCertificateContext(&s->certs[i]->pub);
	}
	free(s->certs);
}

void *CertOpenStore(void *lpszStoreProvider, DWORD dwEncodingType, void *hCryptProv, DWORD dwFlags, const WCHAR *pvPara)
{
	DWORD location = dwFlags & CERT_SYSTEM_STORE_LOCATION_MASK;
	Store *s;
	char *name;
	int i;

	if ((uintptr_t)lpszStoreProvider != CERT_STORE_PROV_SYSTEM || !pvPara
		|| (location != CERT_SYSTEM_STORE_CURRENT_USER && location != CERT_SYSTEM_STORE_LOCAL_MACHINE))
		return NULL;
	s = calloc(1, sizeof(Store));
	name = from_utf16(pvPara);
	load_store(s, location, name);
	free(name);
	for (i = 0; i < s->count; i++)
		s->certs[i]->pub.hCertStore = s;
	return s;
}

CERT_CONTEXT *CertEnumCertificatesInStore(Store *hCertStore, CERT_CONTEXT *pPrevCertContext)
{
	int i = 0;

	if (pPrevCertContext)
	{
		while (i < hCertStore->count && &hCertStore->certs[i]->pub != pPrevCertContext)
			i++;
		i++;
		CertFreeCertificateContext(pPrevCertContext);
	}
	if (i >= hCertStore->count)
		return NULL;
	return CertDuplicateCertificateContext(&hCertStore->certs[i]->pub);
}

BOOL CertCloseStore(Store *hCertStore, DWORD dwFlags)
{
	if (hCertStore)
	{
		release_store(hCertStore);
		free(hCertStore);
	}
	return 1;
}

static int self_issued(X509 *x509)
{
	return !X509_NAME_cmp(X509_get_subject_name(x509), X509_get_issuer_name(x509));
}

static int same(Context *a, Context *b)
{
	return a->pub.cbCertEncoded == b->pub.cbCertEncoded
		&& !memcmp(a->pub.pbCertEncoded, b->pub.pbCertEncoded, a->pub.cbCertEncoded);
}

BOOL CertGetCertificateChain(void *hChainEngine, CERT_CONTEXT *pCertContext, void *pTime, void *hAdditionalStore,
	void *pChainPara, DWORD dwFlags, void *pvReserved, Chain **ppChainContext)
{
	static const DWORD locations[] = { CERT_SYSTEM_STORE_CURRENT_USER, CERT_SYSTEM_STORE_LOCAL_MACHINE };
	Store pool = { 0, NULL };
	Chain *chain;
	Context *top;
	int roots, i, l;

	if (!pCertContext || !ppChainContext)
		return 0;
	/* Root stores first, then CA stores; the first `roots` are trusted */
	for (l = 0; l < 2; l++)
		load_store(&pool, locations[l], "Root");
	roots = pool.count;
	for (l = 0; l < 2; l++)
		load_store(&pool, locations[l], "CA");

	chain = calloc(1, sizeof(Chain));
	top = (Context *)CertDuplicateCertificateContext(pCertContext);
	chain->certs[chain->count++] = top;
	while (chain->count < MAX_CHAIN && !self_issued(top->x509))
	{
		/* an issuer by name, preferring one whose key verifies the signature */
		Context *up = NULL;
		for (i = 0; i < pool.count; i++)
		{
			Context *c = pool.certs[i];
			if (X509_NAME_cmp(X509_get_subject_name(c->x509), X509_get_issuer_name(top->x509)))
				continue;
			if (X509_verify(top->x509, X509_get0_pubkey(c->x509)) == 1)
			{
				up = c;
				break;
			}
			if (!up)
				up = c;
		}
		if (!up)
			break;
		top = (Context *)CertDuplicateCertificateContext(&up->pub);
		chain->certs[chain->count++] = top;
	}
	for (i = 0; i < roots; i++)
		if (same(pool.certs[i], top))
			chain->trusted = 1;
	release_store(&pool);
	*ppChainContext = chain;
	return 1;
}

void CertFreeCertificateChain(Chain *pChainContext)
{
	int i;

	if (!pChainContext)
		return;
	for (i = 0; i < pChainContext->count; i++)
		CertFreeCertificateContext(&pChainContext->certs[i]->pub);
	free(pChainContext);
}

/* The server name against the common names and DNS alternative names, ignoring case. */
static int name_matches(X509 *x509, const char *host)
{
	X509_NAME *name = X509_get_subject_name(x509);
	GENERAL_NAMES *names = X509_get_ext_d2i(x509, NID_subject_alt_name, NULL, NULL);
	int found = 0, i = -1;

	while (!found && (i = X509_NAME_get_index_by_NID(name, NID_commonName, i)) >= 0)
	{
		char *s = entry_utf8(name, i);
		found = s && !strcasecmp(s, host);
		OPENSSL_free(s);
	}
	for (i = 0; !found && i < sk_GENERAL_NAME_num(names); i++)
	{
		GENERAL_NAME *g = sk_GENERAL_NAME_value(names, i);
		unsigned char *s = NULL;
		if (g->type == GEN_DNS && ASN1_STRING_to_UTF8(&s, g->d.dNSName) >= 0)
			found = !strcasecmp((char *)s, host);
		OPENSSL_free(s);
	}
	GENERAL_NAMES_free(names);
	return found;
}

static BOOL policy_error(CERT_CHAIN_POLICY_STATUS *status, DWORD error, int element)
{
	status->dwError = error;
	status->lChainIndex = 0;
	status->lElementIndex = element;
	return 1;
}

BOOL CertVerifyCertificateChainPolicy(void *pszPolicyOID, Chain *pChainContext, CERT_CHAIN_POLICY_PARA *pPolicyPara,
	CERT_CHAIN_POLICY_STATUS *pPolicyStatus)
{
	DWORD flags = pPolicyPara ? pPolicyPara->dwFlags : 0;
	SSL_EXTRA_CERT_CHAIN_POLICY_PARA *ssl = pPolicyPara ? pPolicyPara->pvExtraPolicyPara : NULL;
	Chain *chain = pChainContext;
	int i, found;
	char *host;

	if ((uintptr_t)pszPolicyOID != CERT_CHAIN_POLICY_SSL || !chain || !pPolicyStatus)
		return 0;
	pPolicyStatus->dwError = 0;
	pPolicyStatus->lChainIndex = -1;
	pPolicyStatus->lElementIndex = -1;

	for (i = 0; i < chain->count; i++)
	{
		X509 *x509 = chain->certs[i]->x509;
		X509 *issuer = i + 1 < chain->count ? chain->certs[i + 1]->x509 : self_issued(x509) ? x509 : NULL;
		if (issuer && X509_verify(x509, X509_get0_pubkey(issuer)) != 1)
			return policy_error(pPolicyStatus, TRUST_E_CERT_SIGNATURE, i);
	}
	if (!(flags & CERT_CHAIN_POLICY_ALLOW_UNKNOWN_CA_FLAG) && !chain->trusted)
		return policy_error(pPolicyStatus, CERT_E_UNTRUSTEDROOT, chain->count - 1);
	if (!(flags & CERT_CHAIN_POLICY_IGNORE_NOT_TIME_VALID_FLAG))
		for (i = 0; i < chain->count; i++)
		{
			X509 *x509 = chain->certs[i]->x509;
			if (X509_cmp_current_time(X509_get0_notBefore(x509)) > 0 || X509_cmp_current_time(X509_get0_notAfter(x509)) < 0)
				return policy_error(pPolicyStatus, CERT_E_EXPIRED, i);
		}
	if (ssl && ssl->dwAuthType == AUTHTYPE_SERVER && ssl->pwszServerName && ssl->pwszServerName[0])
	{
		host = from_utf16(ssl->pwszServerName);
		found = name_matches(chain->certs[0]->x509, host);
		free(host);
		if (!found)
			return policy_error(pPolicyStatus, CERT_E_CN_NO_MATCH, 0);
	}
	return 1;
}
