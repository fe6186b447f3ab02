/* Stand-in for the certificate functions of crypt32.dll over the key store of the TCG CSP stand-in
   (advapi32.c, included here so that the handles are the CSP's):
     CryptFindCertificateKeyProvInfo links a certificate to the container of the key whose modulus
       it carries (its file <container>/cert<n>), CryptAcquireCertificatePrivateKey opens that
       container;
     CryptDecodeObject decodes a DER RSA public key into a CAPI PUBLICKEYBLOB.
   A certificate handle under Mono (X509Certificate.Handle) is Mono's BTLS X509: its DER comes from
   Mono's btls library, which Mono has loaded by then. */
#include <dlfcn.h>
#include "advapi32.c"

#define RSA_CSP_PUBLICKEYBLOB	19
#define E_INVALIDARG			0x80070057
#define CRYPT_E_NOT_FOUND		0x80092004
#define CRYPT_E_NO_KEY_PROPERTY	0x8009200B
#define CRYPT_E_ASN1_BADTAG		0x8009310B

/* A certificate: its DER, its RSA modulus in base64, and the container and key found for it. */
typedef struct { unsigned char *der; long len; char modulus[1024]; PROV *prov; unsigned int n; } CERT;

/* The DER element at *p (before end): returns its tag, or -1 when it does not fit, and leaves *p
   at its contents, *len their length. */
static int der(const unsigned char **p, const unsigned char *end, long *len)
{
	int tag, n;

	if (end - *p < 2)
		return -1;
	tag = *(*p)++;
	*len = *(*p)++;
	if (*len & 0x80) {
		n = *len & 0x7F;
		if (n > 3 || end - *p < n)
			return -1;
		for (*len = 0; n > 0; n--)
			*len = (*len << 8) | *(*p)++;
	}
	return *len <= end - *p ? tag : -1;
}

/* The modulus and exponent of a DER RSAPublicKey, without leading zeros. */
static int rsa_public_key(const unsigned char *p, const unsigned char *end, const unsigned char **mod, long *modlen, unsigned int *exp)
{
	long len, i;

	if (der(&p, end, &len) != 0x30 || der(&p, end, modlen) != 0x02)
		return 0;
	*mod = p;
	p += *modlen;
	if (der(&p, end, &len) != 0x02 || len > 5)
		return 0;
	for (*exp = 0, i = 0; i < len; i++)
		*exp = (*exp << 8) | p[i];
	for (; *modlen > 1 && **mod == 0; (*mod)++)
		(*modlen)--;
	return 1;
}

static void base64(const unsigned char *data, long len, char *out)
{
	static const char digits[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
	unsigned long v;
	long i;

	for (i = 0; i < len; i += 3) {
		v = (unsigned long)data[i] << 16 | (i + 1 < len ? data[i + 1] << 8 : 0) | (i + 2 < len ? data[i + 2] : 0);
		*out++ = digits[v >> 18];
		*out++ = digits[(v >> 12) & 63];
		*out++ = i + 1 < len ? digits[(v >> 6) & 63] : '=';
		*out++ = i + 2 < len ? digits[v & 63] : '=';
	}
	*out = '\0';
}

/* Reads the certificate behind a handle: its DER and the modulus of its subject public key. */
static int load_cert(CERT *c, uintptr_t handle)
{
	void *lib, *(*bio_new)(void);
	int (*raw_data)(uintptr_t, void *, int), (*bio_data)(void *, void **), (*bio_free)(void *);
	const unsigned char *p, *end, *mod;
	void *bio, *data;
	long len, modlen;
	unsigned int exp;
	int i;

	memset(c, 0, sizeof *c);
	if (handle == 0 || (lib = dlopen("libmono-btls-shared.so", RTLD_LAZY | RTLD_NOLOAD)) == NULL)
		return 0;
	bio_new = dlsym(lib, "mono_btls_bio_mem_new");
	raw_data = dlsym(lib, "mono_btls_x509_get_raw_data");
	bio_data = dlsym(lib, "mono_btls_bio_mem_get_data");
	bio_free = dlsym(lib, "mono_btls_bio_free");
	bio = bio_new();
	if (raw_data(handle, bio, 1) > 0 && (c->len = bio_data(bio, &data)) > 0) {
		c->der = malloc(c->len);
		memcpy(c->der, data, c->len);
	}
	bio_free(bio);
	dlclose(lib);
	if (c->der == NULL)
		return 0;

	/* Certificate { TBSCertificate { [0] version, serial, signature, issuer, validity, subject,
	   SubjectPublicKeyInfo { algorithm, BIT STRING { RSAPublicKey } }, ... } ... } */
	p = c->der;
	end = p + c->len;
	if (der(&p, end, &len) != 0x30 || der(&p, end, &len) != 0x30)
		return 0;
	end = p + len;
	for (i = p < end && *p == 0xA0 ? 0 : 1; i < 6; i++) {
		if (der(&p, end, &len) < 0)
			return 0;
		p += len;
	}
	if (der(&p, end, &len) != 0x30 || der(&p, end, &len) != 0x30)
		return 0;
	p += len;
	if (der(&p, end, &len) != 0x03 || len < 1 || !rsa_public_key(p + 1, p + len, &mod, &modlen, &exp) || modlen > 512)
		return 0;
	base64(mod, modlen, c->modulus);
	return 1;
}

/* Calls found for key number n (1, 2) of each container of the stores flags names
   (CRYPT_FIND_USER_KEYSET_FLAG 1, CRYPT_FIND_MACHINE_KEYSET_FLAG 2, 0 both) until it answers 1. */
static int each_key(unsigned int flags, int (*found)(CERT *, const char *, int, unsigned int), CERT *c)
{
	char state[4096], store[4200], dir[4500];
	struct dirent *entry;
	unsigned int n;
	int machine;
	DIR *d;

	for (machine = 1; machine >= 0; machine--) {
		snprintf(store, sizeof store, "%s.keys/%s", tpm_state_file(state, sizeof state), machine ? "machine" : "user");
		if ((flags != 0 && !(flags & (machine ? 2 : 1))) || (d = opendir(store)) == NULL)
			continue;
		while ((entry = readdir(d)) != NULL)
			for (n = 1; n <= 2 && entry->d_name[0] != '.'; n++) {
				snprintf(dir, sizeof dir, "%s/%s", store, entry->d_name);
				if (found(c, dir, machine, n)) {
					closedir(d);
					return 1;
				}
			}
		closedir(d);
	}
	return 0;
}

/* The modulus a key file records (identity keys). */
static int read_modulus(const char *file, char *modulus, size_t size)
{
	char line[1024];
	int found = 0;
	FILE *f = fopen(file, "r");

	if (f == NULL)
		return 0;
	while (!found && fgets(line, sizeof line, f) != NULL)
		if (strncmp(line, "modulus=", 8) == 0) {
			line[strcspn(line, "\n")] = '\0';
			snprintf(modulus, size, "%s", line + 8);
			found = 1;
		}
	fclose(f);
	return found;
}

/* Links the certificate to key n when the key has its modulus. */
static int link_key(CERT *c, const char *dir, int machine, unsigned int n)
{
	char file[4600], modulus[1024];
	FILE *f;

	key_file(file, sizeof file, dir, n);
	if (!read_modulus(file, modulus, sizeof modulus) || strcmp(modulus, c->modulus) != 0)
		return 0;
	snprintf(file, sizeof file, "%s/cert%u", dir, n);
	if ((f = fopen(file, "w")) == NULL)
		return 0;
	fwrite(c->der, 1, c->len, f);
	return fclose(f) == 0;
}

/* Opens the container when key n is linked to the certificate. */
static int linked_key(CERT *c, const char *dir, int machine, unsigned int n)
{
	char file[4600];
	unsigned char *linked = malloc(c->len + 1);
	long len = 0;
	FILE *f;

	snprintf(file, sizeof file, "%s/cert%u", dir, n);
	if ((f = fopen(file, "r")) != NULL) {
		len = fread(linked, 1, c->len + 1, f);
		fclose(f);
	}
	if (len == c->len && memcmp(linked, c->der, len) == 0) {
		c->prov = calloc(1, sizeof *c->prov);
		strcpy(c->prov->dir, dir);
		c->prov->machine = machine;
		c->n = n;
	}
	free(linked);
	return c->prov != NULL;
}

int CryptFindCertificateKeyProvInfo(uintptr_t pCert, unsigned int flags, void *reserved)
{
	CERT c;
	int found = load_cert(&c, pCert) && each_key(flags, link_key, &c);
	unsigned int code = c.der == NULL ? E_INVALIDARG : CRYPT_E_NOT_FOUND;

	free(c.der);
	return found ? 1 : fail(code);
}

/* The container linked to the certificate, its key number, and a handle the caller releases. */
int CryptAcquireCertificatePrivateKey(uintptr_t pCert, unsigned int flags, void *reserved, uintptr_t *phProv, unsigned int *keySpec, int *callerFree)
{
	CERT c;
	int found = load_cert(&c, pCert) && each_key(0, linked_key, &c);
	unsigned int code = c.der == NULL ? E_INVALIDARG : CRYPT_E_NO_KEY_PROPERTY;

	free(c.der);
	if (!found)
		return fail(code);
	*phProv = (uintptr_t)c.prov;
	*keySpec = c.n;
	*callerFree = 1;
	return 1;
}

/* RSA_CSP_PUBLICKEYBLOB: a DER RSAPublicKey as BLOBHEADER (PUBLICKEYBLOB, version 2,
   CALG_RSA_KEYX), RSAPUBKEY ("RSA1", bits, exponent) and the modulus, all little-endian. */
int CryptDecodeObject(unsigned int encoding, unsigned int type, const unsigned char *encoded, unsigned int size, unsigned int flags, unsigned char *out, unsigned int *outlen)
{
	unsigned char blob[20 + 512];
	const unsigned char *mod;
	unsigned int exp, i;
	long modlen;

	if (type != RSA_CSP_PUBLICKEYBLOB)
		return fail(E_INVALIDARG);
	if (!rsa_public_key(encoded, encoded + size, &mod, &modlen, &exp) || modlen > 512)
		return fail(CRYPT_E_ASN1_BADTAG);
	memcpy(blob, "\x06\x02\x00\x00\x00\xa4\x00\x00RSA1", 12);
	for (i = 0; i < 4; i++) {
		blob[12 + i] = (unsigned char)((modlen * 8) >> (8 * i));
		blob[16 + i] = (unsigned char)(exp >> (8 * i));
	}
	for (i = 0; i < modlen; i++)
		blob[20 + i] = mod[modlen - 1 - i];
	return give(out, outlen, blob, 20 + modlen);
}
