/*
 * Stand-in for Schannel through SSPI (Windows' secur32.dll), built as libsecur32.so so that
 * Mono resolves DllImport("secur32.dll") to it. It is NOT TLS and speaks to nothing but itself:
 * it lets the library's SSL path (ClientUtil, ServerUtil, Credential, SecBufferDesc, Tcp) run
 * between two peers that both use it. It exports only the entry points Security/Sspi.cs names,
 * with the Windows layouts (SecBuffer/SecBufferDesc with 32-bit counts, a handle of two
 * pointer-sized values) and status codes.
 *
 * Wire format (all of it this stand-in's own): every token and record is
 *   type (1 byte) | length (4 bytes, big-endian) | body
 * Handshake tokens (type 0x16) carry a message byte first:
 *   1 hello (client nonce), 2 server reply (client certificate request flag, server nonce,
 *   server certificate bytes), 3 client certificate bytes.
 * Records (type 0x17 data, 0x15 shutdown) carry the data turned by a keystream drawn from the
 * two nonces, the direction and a sequence number, then a 4-byte check value over the data.
 * A remote certificate context is made by the CryptoAPI stand-in (libCrypt32.so, beside this).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>

#define SEC_E_OK                      0
#define SEC_I_CONTINUE_NEEDED         0x00090312
#define SEC_I_CONTEXT_EXPIRED         0x00090317
#define SEC_I_INCOMPLETE_CREDENTIALS  0x00090320
#define SEC_E_INSUFFICIENT_MEMORY     ((int32_t)0x80090300)
#define SEC_E_INVALID_HANDLE          ((int32_t)0x80090301)
#define SEC_E_UNSUPPORTED_FUNCTION    ((int32_t)0x80090302)
#define SEC_E_INTERNAL_ERROR          ((int32_t)0x80090304)
#define SEC_E_INVALID_TOKEN           ((int32_t)0x80090308)
#define SEC_E_NO_CREDENTIALS          ((int32_t)0x8009030E)
#define SEC_E_MESSAGE_ALTERED         ((int32_t)0x8009030F)
#define SEC_E_INCOMPLETE_MESSAGE      ((int32_t)0x80090318)
#define SEC_E_BUFFER_TOO_SMALL        ((int32_t)0x80090321)

#define SECBUFFER_EMPTY          0
#define SECBUFFER_DATA           1
#define SECBUFFER_TOKEN          2
#define SECBUFFER_EXTRA          5
#define SECBUFFER_STREAM_TRAILER 6
#define SECBUFFER_STREAM_HEADER  7

#define SECPKG_CRED_INBOUND             1
#define ASC_REQ_MUTUAL_AUTH             0x2
#define SECPKG_ATTR_STREAM_SIZES        4
#define SECPKG_ATTR_REMOTE_CERT_CONTEXT 0x53
#define SCHANNEL_SHUTDOWN               1

#define T_HANDSHAKE 0x16
#define T_DATA      0x17
#define T_SHUTDOWN  0x15
#define HEADER      5
#define TRAILER     4
#define MAXMESSAGE  16384

typedef struct { uintptr_t dwLower, dwUpper; } SecHandle;
typedef struct { uint32_t cbBuffer, BufferType; void *pvBuffer; } SecBuffer;
typedef struct { uint32_t ulVersion, cBuffers; SecBuffer *pBuffers; } SecBufferDesc;
typedef struct { uint32_t cbHeader, cbTrailer, cbMaximumMessage, cBuffers, cbBlockSize; } SecPkgContext_StreamSizes;
typedef struct
{
	uint32_t dwCertEncodingType;
	uint8_t *pbCertEncoded;
	uint32_t cbCertEncoded;
	void *pCertInfo;
	void *hCertStore;
} CERT_CONTEXT;
typedef struct
{
	uint32_t dwVersion, cCreds;
	CERT_CONTEXT **paCred;
	void *hRootStore;
	uint32_t cMappers;
	void **aphMappers;
	uint32_t cSupportedAlgs;
	uint32_t *palgSupportedAlgs;
	uint32_t grbitEnabledProtocols, dwMinimumCipherStrength, dwMaximumCipherStrength;
	uint32_t dwSessionLifespan, dwFlags, dwCredFormat;
} SCHANNEL_CRED;

#define MAGIC_CRED 0x43524544u
#define MAGIC_CTXT 0x43545854u

typedef struct
{
	uint32_t magic;
	int inbound;
	uint8_t *cert;
	uint32_t certlen;
} Cred;

enum { WAIT_HELLO, WAIT_REPLY, WAIT_CLIENTCERT, DONE };

typedef struct
{
	uint32_t magic;
	int server;
	int stage;
	int shutdown;
	uint8_t nonce[16];
	uint64_t key;
	uint64_t sendseq, recvseq;
	uint8_t *remote;
	uint32_t remotelen;
} Ctxt;

/* Token memory handed out with ISC_REQ_ALLOCATE_MEMORY: FreeContextBuffer frees only these. */
typedef struct Block { struct Block *next; void *p; } Block;
static Block *_blocks = NULL;
static pthread_mutex_t _lock = PTHREAD_MUTEX_INITIALIZER;

static void *alloc_block(size_t n)
{
	Block *b = malloc(sizeof(Block));
	void *p = malloc(n ? n : 1);
	if (!b || !p)
	{
		free(b);
		free(p);
		return NULL;
	}
	b->p = p;
	pthread_mutex_lock(&_lock);
	b->next = _blocks;
	_blocks = b;
	pthread_mutex_unlock(&_lock);
	return p;
}

int32_t FreeContextBuffer(void *p)
{
	Block **pp, *b = NULL;
	pthread_mutex_lock(&_lock);
	for (pp = &_blocks; *pp; pp = &(*pp)->next)
	{
		if ((*pp)->p == p)
		{
			b = *pp;
			*pp = b->next;
			break;
		}
	}
	pthread_mutex_unlock(&_lock);
	if (b)
	{
		free(b->p);
		free(b);
	}
	return SEC_E_OK;
}

static uint32_t be32(const uint8_t *p)
{
	return ((uint32_t)p[0] << 24) | ((uint32_t)p[1] << 16) | ((uint32_t)p[2] << 8) | p[3];
}

static void put32(uint8_t *p, uint32_t v)
{
	p[0] = v >> 24;
	p[1] = v >> 16;
	p[2] = v >> 8;
	p[3] = v;
}

static uint64_t mix(uint64_t *state)
{
	uint64_t z = (*state += 0x9E3779B97F4A7C15ull);
	z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ull;
	z = (z ^ (z >> 27)) * 0x94D049BB133111EBull;
	return z ^ (z >> 31);
}

/* Turns data in place (the same call undoes it) and returns the check value of the plain data. */
static uint32_t transform(Ctxt *c, int fromserver, uint64_t seq, uint8_t type, uint8_t *data, uint32_t n, int decrypt)
{
	uint64_t state = c->key ^ ((uint64_t)fromserver << 63) ^ (seq * 0x100000001B3ull);
	uint64_t check = 0xCBF29CE484222325ull ^ mix(&state) ^ type;
	uint64_t ks = 0;
	uint32_t i;
	for (i = 0; i < n; i++)
	{
		if (i % 8 == 0)
		{
			ks = mix(&state);
		}
		if (!decrypt)
		{
			check = (check ^ data[i]) * 0x100000001B3ull;
		}
		data[i] ^= (uint8_t)(ks >> (8 * (i % 8)));
		if (decrypt)
		{
			check = (check ^ data[i]) * 0x100000001B3ull;
		}
	}
	return (uint32_t)(check ^ (check >> 32));
}

static void derive_key(Ctxt *c)
{
	uint64_t state = 0xCBF29CE484222325ull;
	int i;
	for (i = 0; i < 16; i++)
	{
		state = (state ^ c->nonce[i]) * 0x100000001B3ull;
	}
	c->key = mix(&state);
}

static Cred *get_cred(SecHandle *h)
{
	Cred *cr = h ? (Cred *)h->dwLower : NULL;
	return (cr && cr->magic == MAGIC_CRED) ? cr : NULL;
}

static Ctxt *get_ctxt(SecHandle *h)
{
	Ctxt *c = h ? (Ctxt *)h->dwLower : NULL;
	return (c && c->magic == MAGIC_CTXT) ? c : NULL;
}

static SecBuffer *find_buffer(SecBufferDesc *d, uint32_t type)
{
	uint32_t i;
	for (i = 0; d && i < d->cBuffers; i++)
	{
		if (d->pBuffers[i].BufferType == type)
		{
			return &d->pBuffers[i];
		}
	}
	return NULL;
}

/* Puts a token of the given type and body (body2 after body) into the output TOKEN buffer. */
static int32_t put_token(SecBufferDesc *out, uint8_t type, const uint8_t *body, uint32_t n, const uint8_t *body2, uint32_t n2)
{
	SecBuffer *b = find_buffer(out, SECBUFFER_TOKEN);
	uint8_t *p;
	if (!b)
	{
		return SEC_E_INVALID_TOKEN;
	}
	p = alloc_block(HEADER + n + n2);
	if (!p)
	{
		return SEC_E_INSUFFICIENT_MEMORY;
	}
	p[0] = type;
	put32(p + 1, n + n2);
	memcpy(p + HEADER, body, n);
	if (n2)
	{
		memcpy(p + HEADER + n, body2, n2);
	}
	b->pvBuffer = p;
	b->cbBuffer = HEADER + n + n2;
	return SEC_E_OK;
}

/* The shutdown record, made as a token by the first context call after ApplyControlToken. */
static int32_t put_shutdown(Ctxt *c, SecBufferDesc *out)
{
	uint8_t trailer[TRAILER];
	put32(trailer, transform(c, c->server, c->sendseq++, T_SHUTDOWN, NULL, 0, 0));
	c->shutdown = 0;
	c->stage = DONE;
	return put_token(out, T_SHUTDOWN, trailer, TRAILER, NULL, 0);
}

/*
 * Reads one handshake token of message type msg from the input TOKEN buffer: its body goes to
 * *body and *n. Bytes past the token are reported in the second input buffer as SECBUFFER_EXTRA.
 */
static int32_t take_token(SecBufferDesc *in, uint8_t msg, uint8_t **body, uint32_t *n)
{
	SecBuffer *t = find_buffer(in, SECBUFFER_TOKEN);
	uint8_t *p;
	uint32_t len;
	if (!t || t->cbBuffer < HEADER)
	{
		return SEC_E_INCOMPLETE_MESSAGE;
	}
	p = t->pvBuffer;
	len = be32(p + 1);
	if (p[0] != T_HANDSHAKE || len < 1 || len > MAXMESSAGE)
	{
		return SEC_E_INVALID_TOKEN;
	}
	if (t->cbBuffer < HEADER + len)
	{
		return SEC_E_INCOMPLETE_MESSAGE;
	}
	if (p[HEADER] != msg)
	{
		return SEC_E_INVALID_TOKEN;
	}
	if (t->cbBuffer > HEADER + len && in->cBuffers > 1 && t == &in->pBuffers[0])
	{
		in->pBuffers[1].BufferType = SECBUFFER_EXTRA;
		in->pBuffers[1].cbBuffer = t->cbBuffer - HEADER - len;
		in->pBuffers[1].pvBuffer = p + HEADER + len;
	}
	*body = p + HEADER + 1;
	*n = len - 1;
	return SEC_E_OK;
}

static int32_t set_remote(Ctxt *c, const uint8_t *cert, uint32_t n)
{
	if (n == 0)
	{
		return SEC_E_OK;
	}
	c->remote = malloc(n);
	if (!c->remote)
	{
		return SEC_E_INSUFFICIENT_MEMORY;
	}
	memcpy(c->remote, cert, n);
	c->remotelen = n;
	return SEC_E_OK;
}

/* The first call of either side makes the context and always hands it back in phNewContext. */
static Ctxt *new_ctxt(SecHandle *phNewContext, int server)
{
	Ctxt *c = calloc(1, sizeof(Ctxt));
	if (c)
	{
		c->magic = MAGIC_CTXT;
		c->server = server;
		c->stage = server ? WAIT_HELLO : WAIT_REPLY;
		if (getrandom(c->nonce + (server ? 8 : 0), 8, 0) != 8)
		{
			free(c);
			return NULL;
		}
		phNewContext->dwLower = (uintptr_t)c;
		phNewContext->dwUpper = MAGIC_CTXT;
	}
	return c;
}

int32_t AcquireCredentialsHandleA(const char *pszPrincipal, const char *pszPackage, uint32_t fCredentialUse, void *pvLogonID,
	SCHANNEL_CRED *pAuthData, void *pGetKeyFn, void *pvGetKeyArgument, SecHandle *phCredential, void *ptsExpiry)
{
	Cred *cr;
	if (!phCredential)
	{
		return SEC_E_INVALID_HANDLE;
	}
	cr = calloc(1, sizeof(Cred));
	if (!cr)
	{
		return SEC_E_INSUFFICIENT_MEMORY;
	}
	cr->magic = MAGIC_CRED;
	cr->inbound = (fCredentialUse & SECPKG_CRED_INBOUND) != 0;
	if (pAuthData && pAuthData->cCreds > 0 && pAuthData->paCred && pAuthData->paCred[0])
	{
		CERT_CONTEXT *cc = pAuthData->paCred[0];
		cr->cert = malloc(cc->cbCertEncoded ? cc->cbCertEncoded : 1);
		if (!cr->cert)
		{
			free(cr);
			return SEC_E_INSUFFICIENT_MEMORY;
		}
		memcpy(cr->cert, cc->pbCertEncoded, cc->cbCertEncoded);
		cr->certlen = cc->cbCertEncoded;
	}
	phCredential->dwLower = (uintptr_t)cr;
	phCredential->dwUpper = MAGIC_CRED;
	return SEC_E_OK;
}

int32_t FreeCredentialsHandle(SecHandle *phCredential)
{
	Cred *cr = get_cred(phCredential);
	if (!cr)
	{
		return SEC_E_INVALID_HANDLE;
	}
	cr->magic = 0;
	free(cr->cert);
	free(cr);
	return SEC_E_OK;
}

int32_t InitializeSecurityContextA(SecHandle *phCredential, SecHandle *phContext, const char *pszTargetName, uint32_t fContextReq,
	uint32_t Reserved1, uint32_t TargetDataRep, SecBufferDesc *pInput, uint32_t Reserved2, SecHandle *phNewContext,
	SecBufferDesc *pOutput, uint32_t *pfContextAttr, void *ptsExpiry)
{
	Cred *cr = get_cred(phCredential);
	Ctxt *c = get_ctxt(phContext);
	uint8_t *body, hello[9];
	uint32_t n;
	int32_t rc;
	if (pfContextAttr)
	{
		*pfContextAttr = fContextReq;
	}
	if (c && c->shutdown)
	{
		return put_shutdown(c, pOutput);
	}
	if (!cr || (!c && (phContext || !phNewContext)))
	{
		return SEC_E_INVALID_HANDLE;
	}
	if (!c)
	{
		c = new_ctxt(phNewContext, 0);
		if (!c)
		{
			return SEC_E_INSUFFICIENT_MEMORY;
		}
		hello[0] = 1;
		memcpy(hello + 1, c->nonce, 8);
		rc = put_token(pOutput, T_HANDSHAKE, hello, 9, NULL, 0);
		return rc == SEC_E_OK ? SEC_I_CONTINUE_NEEDED : rc;
	}
	if (c->stage != WAIT_REPLY)
	{
		return SEC_E_INVALID_TOKEN;
	}
	rc = take_token(pInput, 2, &body, &n);
	if (rc != SEC_E_OK)
	{
		return rc;
	}
	if (n < 9)
	{
		return SEC_E_INVALID_TOKEN;
	}
	if (body[0] && !cr->cert)
	{
		/* Asked for a certificate that the credential lacks: the caller may retry with one. */
		SecBuffer *extra = find_buffer(pInput, SECBUFFER_EXTRA);
		if (extra)
		{
			extra->BufferType = SECBUFFER_EMPTY;
			extra->cbBuffer = 0;
		}
		return SEC_I_INCOMPLETE_CREDENTIALS;
	}
	memcpy(c->nonce + 8, body + 1, 8);
	derive_key(c);
	rc = set_remote(c, body + 9, n - 9);
	if (rc == SEC_E_OK && body[0])
	{
		hello[0] = 3;
		rc = put_token(pOutput, T_HANDSHAKE, hello, 1, cr->cert, cr->certlen);
	}
	if (rc == SEC_E_OK)
	{
		c->stage = DONE;
	}
	return rc;
}

int32_t AcceptSecurityContext(SecHandle *phCredential, SecHandle *phContext, SecBufferDesc *pInput, uint32_t fContextReq,
	uint32_t TargetDataRep, SecHandle *phNewContext, SecBufferDesc *pOutput, uint32_t *pfContextAttr, void *ptsExpiry)
{
	Cred *cr = get_cred(phCredential);
	Ctxt *c = get_ctxt(phContext);
	uint8_t *body, reply[10];
	uint32_t n;
	int32_t rc;
	if (pfContextAttr)
	{
		*pfContextAttr = fContextReq;
	}
	if (c && c->shutdown)
	{
		return put_shutdown(c, pOutput);
	}
	if (!cr || (!c && (phContext || !phNewContext)))
	{
		return SEC_E_INVALID_HANDLE;
	}
	if (!c)
	{
		c = new_ctxt(phNewContext, 1);
		if (!c)
		{
			return SEC_E_INSUFFICIENT_MEMORY;
		}
	}
	if (c->stage == WAIT_HELLO)
	{
		rc = take_token(pInput, 1, &body, &n);
		if (rc != SEC_E_OK)
		{
			return rc;
		}
		if (n < 8)
		{
			return SEC_E_INVALID_TOKEN;
		}
		memcpy(c->nonce, body, 8);
		derive_key(c);
		reply[0] = 2;
		reply[1] = (fContextReq & ASC_REQ_MUTUAL_AUTH) ? 1 : 0;
		memcpy(reply + 2, c->nonce + 8, 8);
		rc = put_token(pOutput, T_HANDSHAKE, reply, 10, cr->cert, cr->certlen);
		if (rc != SEC_E_OK)
		{
			return rc;
		}
		c->stage = reply[1] ? WAIT_CLIENTCERT : DONE;
		return reply[1] ? SEC_I_CONTINUE_NEEDED : SEC_E_OK;
	}
	if (c->stage != WAIT_CLIENTCERT)
	{
		return SEC_E_INVALID_TOKEN;
	}
	rc = take_token(pInput, 3, &body, &n);
	if (rc == SEC_E_OK)
	{
		rc = set_remote(c, body, n);
	}
	if (rc == SEC_E_OK)
	{
		c->stage = DONE;
	}
	return rc;
}

int32_t DeleteSecurityContext(SecHandle *phContext)
{
	Ctxt *c = get_ctxt(phContext);
	if (!c)
	{
		return SEC_E_INVALID_HANDLE;
	}
	c->magic = 0;
	free(c->remote);
	free(c);
	return SEC_E_OK;
}

int32_t ApplyControlToken(SecHandle *phContext, SecBufferDesc *pInput)
{
	Ctxt *c = get_ctxt(phContext);
	SecBuffer *t = find_buffer(pInput, SECBUFFER_TOKEN);
	if (!c)
	{
		return SEC_E_INVALID_HANDLE;
	}
	if (!t || t->cbBuffer < 4 || *(uint32_t *)t->pvBuffer != SCHANNEL_SHUTDOWN)
	{
		return SEC_E_UNSUPPORTED_FUNCTION;
	}
	c->shutdown = 1;
	return SEC_E_OK;
}

typedef void *(*CreateContextFn)(uint32_t, const uint8_t *, uint32_t);

/* CertCreateCertificateContext of libCrypt32.so in this library's own folder. */
static CreateContextFn create_context(void)
{
	static CreateContextFn fn = NULL;
	Dl_info info;
	char path[4096];
	const char *slash;
	void *lib;
	if (!fn && dladdr((void *)create_context, &info) && info.dli_fname)
	{
		slash = strrchr(info.dli_fname, '/');
		if (slash && (size_t)(slash - info.dli_fname) + sizeof("/libCrypt32.so") <= sizeof(path))
		{
			memcpy(path, info.dli_fname, slash - info.dli_fname);
			strcpy(path + (slash - info.dli_fname), "/libCrypt32.so");
			lib = dlopen(path, RTLD_NOW);
			if (lib)
			{
				fn = (CreateContextFn)dlsym(lib, "CertCreateCertificateContext");
			}
		}
	}
	return fn;
}

int32_t QueryContextAttributesA(SecHandle *phContext, uint32_t ulAttribute, void *pBuffer)
{
	Ctxt *c = get_ctxt(phContext);
	if (!c)
	{
		return SEC_E_INVALID_HANDLE;
	}
	if (ulAttribute == SECPKG_ATTR_STREAM_SIZES)
	{
		SecPkgContext_StreamSizes *s = pBuffer;
		s->cbHeader = HEADER;
		s->cbTrailer = TRAILER;
		s->cbMaximumMessage = MAXMESSAGE;
		s->cBuffers = 4;
		s->cbBlockSize = 1;
		return SEC_E_OK;
	}
	if (ulAttribute == SECPKG_ATTR_REMOTE_CERT_CONTEXT)
	{
		CreateContextFn fn;
		void *cc;
		if (!c->remote)
		{
			return SEC_E_NO_CREDENTIALS;
		}
		fn = create_context();
		cc = fn ? fn(0x00010001, c->remote, c->remotelen) : NULL;
		if (!cc)
		{
			return SEC_E_INTERNAL_ERROR;
		}
		*(void **)pBuffer = cc;
		return SEC_E_OK;
	}
	return SEC_E_UNSUPPORTED_FUNCTION;
}

int32_t EncryptMessage(SecHandle *phContext, uint32_t fQOP, SecBufferDesc *pMessage, uint32_t MessageSeqNo)
{
	Ctxt *c = get_ctxt(phContext);
	SecBuffer *h = find_buffer(pMessage, SECBUFFER_STREAM_HEADER);
	SecBuffer *d = find_buffer(pMessage, SECBUFFER_DATA);
	SecBuffer *t = find_buffer(pMessage, SECBUFFER_STREAM_TRAILER);
	uint8_t *hp;
	if (!c || c->stage != DONE)
	{
		return SEC_E_INVALID_HANDLE;
	}
	if (!h || !d || !t || h->cbBuffer < HEADER || t->cbBuffer < TRAILER || d->cbBuffer > MAXMESSAGE)
	{
		return SEC_E_BUFFER_TOO_SMALL;
	}
	hp = h->pvBuffer;
	hp[0] = T_DATA;
	put32(hp + 1, d->cbBuffer + TRAILER);
	h->cbBuffer = HEADER;
	put32(t->pvBuffer, transform(c, c->server, c->sendseq++, T_DATA, d->cbBuffer ? d->pvBuffer : NULL, d->cbBuffer, 0));
	t->cbBuffer = TRAILER;
	return SEC_E_OK;
}

int32_t DecryptMessage(SecHandle *phContext, SecBufferDesc *pMessage, uint32_t MessageSeqNo, uint32_t *pfQOP)
{
	Ctxt *c = get_ctxt(phContext);
	SecBuffer *d = find_buffer(pMessage, SECBUFFER_DATA);
	SecBuffer *b;
	uint8_t *p;
	uint32_t n, len, datalen;
	if (!c || c->stage != DONE)
	{
		return SEC_E_INVALID_HANDLE;
	}
	if (!d || pMessage->cBuffers < 4)
	{
		return SEC_E_INVALID_TOKEN;
	}
	p = d->pvBuffer;
	n = d->cbBuffer;
	if (n < HEADER)
	{
		return SEC_E_INCOMPLETE_MESSAGE;
	}
	len = be32(p + 1);
	if ((p[0] != T_DATA && p[0] != T_SHUTDOWN) || len < TRAILER || len > MAXMESSAGE + TRAILER)
	{
		return SEC_E_MESSAGE_ALTERED;
	}
	if (n < HEADER + len)
	{
		return SEC_E_INCOMPLETE_MESSAGE;
	}
	datalen = len - TRAILER;
	if (transform(c, !c->server, c->recvseq, p[0], p + HEADER, datalen, 1) != be32(p + HEADER + datalen))
	{
		return SEC_E_MESSAGE_ALTERED;
	}
	c->recvseq++;
	b = pMessage->pBuffers;
	b[0].BufferType = SECBUFFER_STREAM_HEADER;
	b[0].cbBuffer = HEADER;
	b[0].pvBuffer = p;
	b[1].BufferType = SECBUFFER_DATA;
	b[1].cbBuffer = datalen;
	b[1].pvBuffer = p + HEADER;
	b[2].BufferType = SECBUFFER_STREAM_TRAILER;
	b[2].cbBuffer = TRAILER;
	b[2].pvBuffer = p + HEADER + datalen;
	b[3].BufferType = n > HEADER + len ? SECBUFFER_EXTRA : SECBUFFER_EMPTY;
	b[3].cbBuffer = n - HEADER - len;
	b[3].pvBuffer = n > HEADER + len ? p + HEADER + len : NULL;
	return p[0] == T_SHUTDOWN ? SEC_I_CONTEXT_EXPIRED : SEC_E_OK;
}
