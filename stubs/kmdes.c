/* Stand-in for kmdes.dll, the maker's DES library (see README.md):
   encrypt and decrypt under a key with DES through OpenSSL's libcrypto, the cipher text as hex.
   NULL counts as empty; decrypt of empty or malformed text gives "". Returned strings are malloc'd. */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <openssl/des.h>
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static void schedule(const char *key, DES_key_schedule *ks)
{
	DES_cblock k = {0};
	if (key)
		strncpy((char *)k, key, sizeof k);
	DES_set_key_unchecked(&k, ks);
}

static void crypt_blocks(unsigned char *buf, size_t len, const char *key, int enc)
{
	DES_key_schedule ks;
	size_t i;
	schedule(key, &ks);
	for (i = 0; i < len; i += 8)
		DES_ecb_encrypt((const_DES_cblock *)(buf + i), (DES_cblock *)(buf + i), &ks, enc);
}

char *encrypt(const char *strcode, const char *strkey)
{
	size_t n = strcode ? strlen(strcode) : 0, len = n / 8 * 8 + 8, i;
	unsigned char *buf = malloc(len);
	char *hex = malloc(len * 2 + 1);
	if (n)
		memcpy(buf, strcode, n);
	memset(buf + n, (int)(len - n), len - n); /* PKCS#5 padding */
	crypt_blocks(buf, len, strkey, DES_ENCRYPT);
	for (i = 0; i < len; i++)
		sprintf(hex + i * 2, "%02X", buf[i]);
	free(buf);
	return hex;
}

char *decrypt(const char *strcode, const char *strkey)
{
	size_t n = strcode ? strlen(strcode) : 0, len = n / 2, i;
	unsigned char *buf = malloc(len + 1), pad;
	unsigned int byte;
	if (n == 0 || n % 16)
		goto bad;
	for (i = 0; i < len; i++) {
		if (!isxdigit((unsigned char)strcode[2 * i]) || !isxdigit((unsigned char)strcode[2 * i + 1]))
			goto bad;
		sscanf(strcode + 2 * i, "%2x", &byte);
		buf[i] = (unsigned char)byte;
	}
	crypt_blocks(buf, len, strkey, DES_DECRYPT);
	pad = buf[len - 1];
	if (pad < 1 || pad > 8)
		goto bad;
	for (i = len - pad; i < len; i++)
		if (buf[i] != pad)
			goto bad;
	buf[len - pad] = 0;
	return (char *)buf;
bad:
	buf[0] = 0;
	return (char *)buf;
}
