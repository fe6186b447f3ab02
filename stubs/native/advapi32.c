/* Stand-in for the TCG enabled CSP that advapi32.dll's CryptoAPI calls reach: named key containers
   on the TPM stand-in, each key with its TCG key parameters (RSA_KEY_PARAMS). Failures return
   FALSE with the NTE_ or TPM_E_ code in errno, which Marshal.GetLastWin32Error reads.

   Key store, beside the TPM state (tpm_state.h): <state file>.keys/
     machine/<container>/  a container of the machine store (CRYPT_MACHINE_KEYSET)
     user/<container>/     a container of the user store
     <container>/<n>       its key number n (1 exchange, 2 signature), made by CryptGenKey;
                           "name=value" lines: usage, flags (TPM key flags, 2 migratable), enc,
                           sig, length (bits), storage (1 user, 2 machine), uuid and parent (16
                           bytes in hex, in the UUID's written order; parent is the SRK, ...01,
                           unless the parameters name another), modulus (identity keys: the
                           public modulus in base64, as the RSA provider's key pair file has it)
     <container>/cert<n>   the certificate linked to key n (crypt32.c)
   The RSA key pair itself is kept by the RSA provider (RSACryptoServiceProvider) under the same
   container name, store and key number. */
#include <dirent.h>
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include "tpm_state.h"

#define CRYPT_NEWKEYSET			0x08
#define CRYPT_DELETEKEYSET		0x10
#define CRYPT_MACHINE_KEYSET	0x20
#define PP_CONTAINER			6
#define PP_TCG_KEYPARAM			257
#define KP_KEY_ID				0x102
#define ERROR_MORE_DATA			234
#define NTE_BAD_ALGID			0x80090008
#define NTE_BAD_FLAGS			0x80090009
#define NTE_BAD_TYPE			0x8009000A
#define NTE_NO_KEY				0x8009000D
#define NTE_EXISTS				0x8009000F
#define NTE_BAD_KEYSET			0x80090016
#define NTE_BAD_KEYSET_PARAM	0x8009001F
#define TPM_E_DEACTIVATED		0x80280006
#define TPM_E_DISABLED			0x80280007
#define TPM_E_NOSRK				0x80280012
#define TPM_MIGRATABLE			0x02

typedef struct { unsigned char rgbSecret[20]; int secretMode, ulSecretLength; } TCG_AUTH;
typedef struct {
	int ulVersion;
	void *pszParentKey;
	int keyUsage, keyFlags, encScheme, sigScheme, keyLength, storageType;
	unsigned char rgbParentKeyUuid[16], rgbKeyUuid[16], rgbDigestAtCreation[20], rgbDigestAtRelease[20];
	TCG_AUTH keyMigrationAuth, keyUsageAuth, parentKeyUsageAuth;
	int ulPcrCount, pPcrSelection, ulKeyParmsLen, rgbKeyParms;
} TCG_KEY_PARAMS;
typedef struct { int hKey, hParentKey; TCG_KEY_PARAMS keyParams; } RSA_KEY_PARAMS;

/* A context: its container's folder and the parameters set for the next CryptGenKey. */
typedef struct { char dir[4096]; int machine; RSA_KEY_PARAMS next; } PROV;
/* A key: its file. */
typedef struct { char file[4200]; } KEY;

static const struct { const char *name; size_t offset; } fields[] = {
	{ "usage", offsetof(TCG_KEY_PARAMS, keyUsage) }, { "flags", offsetof(TCG_KEY_PARAMS, keyFlags) },
	{ "enc", offsetof(TCG_KEY_PARAMS, encScheme) }, { "sig", offsetof(TCG_KEY_PARAMS, sigScheme) },
	{ "length", offsetof(TCG_KEY_PARAMS, keyLength) }, { "storage", offsetof(TCG_KEY_PARAMS, storageType) } };
#define FIELDS (sizeof fields / sizeof fields[0])

static int fail(unsigned int code)
{
	errno = (int)code;
	return 0;
}

static void key_file(char *buf, size_t size, const char *dir, unsigned int number)
{
	snprintf(buf, size, "%s/%u", dir, number);
}

static int read_key(const char *file, TCG_KEY_PARAMS *p)
{
	char line[512], *value;
	size_t i;
	FILE *f = fopen(file, "r");

	if (f == NULL)
		return 0;
	while (fgets(line, sizeof line, f) != NULL) {
		if ((value = strchr(line, '=')) == NULL)
			continue;
		*value++ = '\0';
		for (i = 0; i < FIELDS; i++)
			if (strcmp(line, fields[i].name) == 0)
				*(int *)((char *)p + fields[i].offset) = atoi(value);
		if (strcmp(line, "uuid") == 0 || strcmp(line, "parent") == 0)
			for (i = 0; i < 16; i++)
				sscanf(value + 2 * i, "%2hhx", (line[0] == 'u' ? p->rgbKeyUuid : p->rgbParentKeyUuid) + i);
	}
	fclose(f);
	return 1;
}

/* Writes a new key file; fails with EEXIST when there is one. */
static int write_key(const char *file, const TCG_KEY_PARAMS *p)
{
	size_t i;
	FILE *f = fopen(file, "wx");

	if (f == NULL)
		return 0;
	for (i = 0; i < FIELDS; i++)
		fprintf(f, "%s=%d\n", fields[i].name, *(const int *)((const char *)p + fields[i].offset));
	fputs("uuid=", f);
	for (i = 0; i < 16; i++)
		fprintf(f, "%02x", p->rgbKeyUuid[i]);
	fputs("\nparent=", f);
	for (i = 0; i < 16; i++)
		fprintf(f, "%02x", p->rgbParentKeyUuid[i]);
	fputs("\n", f);
	return fclose(f) == 0;
}

/* Makes the container's folder and the folders above it; fails with EEXIST when it exists. */
static int make_container(char *dir)
{
	char *slash;

	for (slash = strchr(dir + 1, '/'); slash != NULL; slash = strchr(slash + 1, '/')) {
		*slash = '\0';
		mkdir(dir, 0700);
		*slash = '/';
	}
	return mkdir(dir, 0700) == 0;
}

/* Removes the RSA provider's key pairs of a container: Mono keeps each pair as the file
   [type][guid][number].xml in its key pair folder of the machine or of the user, the guid made
   from the MD5 hash of the container name (the first three fields little-endian, as Guid reads
   bytes). */
static void forget_pairs(const char *container, int machine)
{
	unsigned char md5[16];
	char folder[4096], guid[48], pair[4400];
	const char *config = getenv("XDG_CONFIG_HOME");
	struct dirent *entry;
	DIR *d;

	EVP_Digest(container, strlen(container), md5, NULL, EVP_md5(), NULL);
	snprintf(guid, sizeof guid, "[%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x]",
		md5[3], md5[2], md5[1], md5[0], md5[5], md5[4], md5[7], md5[6],
		md5[8], md5[9], md5[10], md5[11], md5[12], md5[13], md5[14], md5[15]);
	if (machine)
		snprintf(folder, sizeof folder, "/usr/share/.mono/keypairs");
	else if (config != NULL && *config != '\0')
		snprintf(folder, sizeof folder, "%s/.mono/keypairs", config);
	else
		snprintf(folder, sizeof folder, "%s/.config/.mono/keypairs", getenv("HOME") ? getenv("HOME") : "");
	if ((d = opendir(folder)) == NULL)
		return;
	while ((entry = readdir(d)) != NULL)
		if (strstr(entry->d_name, guid) != NULL) {
			snprintf(pair, sizeof pair, "%s/%s", folder, entry->d_name);
			unlink(pair);
		}
	closedir(d);
}

static int delete_container(const char *dir, int machine)
{
	char file[4200];
	struct dirent *entry;
	DIR *d = opendir(dir);

	if (d == NULL)
		return 0;
	while ((entry = readdir(d)) != NULL)
		if (entry->d_name[0] != '.') {
			snprintf(file, sizeof file, "%s/%s", dir, entry->d_name);
			unlink(file);
		}
	closedir(d);
	forget_pairs(strrchr(dir, '/') + 1, machine);
	return rmdir(dir) == 0;
}

/* A random (version 4) UUID. */
static void new_uuid(unsigned char uuid[16])
{
	FILE *f = fopen("/dev/urandom", "r");

	if (f != NULL) {
		if (fread(uuid, 1, 16, f) != 16)
			memset(uuid, 0, 16);
		fclose(f);
	}
	uuid[6] = (uuid[6] & 0x0F) | 0x40;
	uuid[8] = (uuid[8] & 0x3F) | 0x80;
}

/* Opens, creates (CRYPT_NEWKEYSET) or deletes (CRYPT_DELETEKEYSET) a container; a NULL name is
   the user's default container. */
int CryptAcquireContextA(uintptr_t *phProv, const char *container, const char *provider, unsigned int type, unsigned int flags)
{
	char state[4096], dir[4096];
	PROV *prov;

	if (container == NULL)
		container = getenv("USER") != NULL ? getenv("USER") : "default";
	if (*container == '\0' || strchr(container, '/') != NULL || strcmp(container, ".") == 0 || strcmp(container, "..") == 0)
		return fail(NTE_BAD_KEYSET_PARAM);
	snprintf(dir, sizeof dir, "%s.keys/%s/%s", tpm_state_file(state, sizeof state),
		(flags & CRYPT_MACHINE_KEYSET) ? "machine" : "user", container);
	if (flags & CRYPT_DELETEKEYSET) {
		*phProv = 0;
		return delete_container(dir, (flags & CRYPT_MACHINE_KEYSET) != 0) ? 1 : fail(NTE_BAD_KEYSET);
	}
	if (flags & CRYPT_NEWKEYSET) {
		if (!make_container(dir))
			return fail(errno == EEXIST ? NTE_EXISTS : NTE_BAD_KEYSET);
	} else if (access(dir, F_OK) != 0)
		return fail(NTE_BAD_KEYSET);
	prov = calloc(1, sizeof *prov);
	strcpy(prov->dir, dir);
	prov->machine = (flags & CRYPT_MACHINE_KEYSET) != 0;
	*phProv = (uintptr_t)prov;
	return 1;
}

int CryptReleaseContext(uintptr_t hProv, unsigned int flags)
{
	free((PROV *)hProv);
	return 1;
}

/* PP_TCG_KEYPARAM: the parameters of the next key CryptGenKey makes. */
int CryptSetProvParam(uintptr_t hProv, unsigned int param, const unsigned char *data, unsigned int flags)
{
	if (param != PP_TCG_KEYPARAM)
		return fail(NTE_BAD_TYPE);
	memcpy(&((PROV *)hProv)->next, data, sizeof(RSA_KEY_PARAMS));
	return 1;
}

/* Hands out a parameter of size bytes: only its size for a NULL data. */
static int give(unsigned char *data, unsigned int *len, const void *value, unsigned int size)
{
	unsigned int room = *len;

	*len = size;
	if (data == NULL)
		return 1;
	if (room < size)
		return fail(ERROR_MORE_DATA);
	memcpy(data, value, size);
	return 1;
}

/* PP_CONTAINER: the container's name; PP_TCG_KEYPARAM: the parameters of key number flags; a NULL
   data asks for the size only. */
int CryptGetProvParam(uintptr_t hProv, unsigned int param, unsigned char *data, unsigned int *len, unsigned int flags)
{
	RSA_KEY_PARAMS rkp;
	char file[4200];
	const char *name = strrchr(((PROV *)hProv)->dir, '/') + 1;

	if (param == PP_CONTAINER)
		return give(data, len, name, strlen(name) + 1);
	if (param != PP_TCG_KEYPARAM)
		return fail(NTE_BAD_TYPE);
	memset(&rkp, 0, sizeof rkp);
	key_file(file, sizeof file, ((PROV *)hProv)->dir, flags);
	if (!read_key(file, &rkp.keyParams))
		return fail(NTE_NO_KEY);
	if (data != NULL && *len < sizeof rkp) {
		*len = sizeof rkp;
		return fail(ERROR_MORE_DATA);
	}
	*len = sizeof rkp;
	if (data != NULL)
		memcpy(data, &rkp, sizeof rkp);
	return 1;
}

/* Makes key algid (1 exchange, 2 signature) under the SRK of an owned TPM: the key length in bits
   is the high word of flags (512, 1024 or 2048), bit 0 makes it migratable. It takes the
   parameters set last and their UUID, or a new one. */
int CryptGenKey(uintptr_t hProv, unsigned int algid, unsigned int flags, uintptr_t *phKey)
{
	static const unsigned char none[16];
	PROV *prov = (PROV *)hProv;
	TCG_KEY_PARAMS p = prov->next.keyParams;
	unsigned int length = flags >> 16, code;
	KEY *key;

	if (algid != 1 && algid != 2)
		return fail(NTE_BAD_ALGID);
	if (length != 512 && length != 1024 && length != 2048)
		return fail(NTE_BAD_FLAGS);
	if (!tpm_state_int("enabled", 1))
		return fail(TPM_E_DISABLED);
	if (!tpm_state_int("activated", 1))
		return fail(TPM_E_DEACTIVATED);
	if (!tpm_state_int("owned", 0))
		return fail(TPM_E_NOSRK);
	p.keyLength = length;
	p.keyFlags = (flags & 1) ? TPM_MIGRATABLE : 0;
	p.storageType = prov->machine ? 2 : 1;
	if (memcmp(p.rgbKeyUuid, none, 16) == 0)
		new_uuid(p.rgbKeyUuid);
	if (memcmp(p.rgbParentKeyUuid, none, 16) == 0)
		p.rgbParentKeyUuid[15] = 1;
	key = malloc(sizeof *key);
	key_file(key->file, sizeof key->file, prov->dir, algid);
	if (!write_key(key->file, &p)) {
		code = errno == EEXIST ? NTE_EXISTS : NTE_BAD_KEYSET;
		free(key);
		return fail(code);
	}
	*phKey = (uintptr_t)key;
	return 1;
}

int CryptDestroyKey(uintptr_t hKey)
{
	free((KEY *)hKey);
	return 1;
}

/* Opens key keySpec (1 exchange, 2 signature) of the container. */
int CryptGetUserKey(uintptr_t hProv, unsigned int keySpec, uintptr_t *phKey)
{
	KEY *key = malloc(sizeof *key);

	key_file(key->file, sizeof key->file, ((PROV *)hProv)->dir, keySpec);
	if (access(key->file, F_OK) != 0) {
		free(key);
		return fail(NTE_NO_KEY);
	}
	*phKey = (uintptr_t)key;
	return 1;
}

/* KP_KEY_ID: the key's UUID, 16 bytes in its written order; a NULL data asks for the size only. */
int CryptGetKeyParam(uintptr_t hKey, unsigned int param, unsigned char *data, unsigned int *len, unsigned int flags)
{
	TCG_KEY_PARAMS p;

	if (param != KP_KEY_ID)
		return fail(NTE_BAD_TYPE);
	memset(&p, 0, sizeof p);
	if (!read_key(((KEY *)hKey)->file, &p))
		return fail(NTE_NO_KEY);
	return give(data, len, p.rgbKeyUuid, sizeof p.rgbKeyUuid);
}
