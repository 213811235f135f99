/*
 * Stands in for Briderix.CalriTo.Aes64.dll, the maker's native WinZip-AES helper (a Windows DLL, absent),
 * that 005_Briderix/src/AesSupport/AesEncryptor.cs DllImports. The same G_* entry points hand on to
 * Debian's libcrypto (OpenSSL): PBKDF2-HMAC-SHA1 (1000 iterations), AES in WinZip's CTR mode
 * (little-endian counter from 1) and HMAC-SHA1 over the ciphertext, cut to a 10-byte auth code (AE-1/AE-2).
 * The state lives in the caller's managed buffer, which may move between calls, so it holds no pointers.
 */
#define OPENSSL_SUPPRESS_DEPRECATED
#include <string.h>
#include <openssl/aes.h>
#include <openssl/evp.h>
#include <openssl/sha.h>

typedef struct
{
    AES_KEY key;
    SHA_CTX inner, outer;      /* HMAC-SHA1: inner already holds key^ipad, outer key^opad */
    unsigned char counter[16];
    unsigned char stream[16];
    int pos;                   /* used bytes of stream, 16 = a new block is needed */
} state_t;

int G_DeriveKey(const unsigned char *pwd, int pwdLen, const unsigned char *salt, int saltLen, int iterations,
                unsigned char *out, int outLen)
{
    return PKCS5_PBKDF2_HMAC_SHA1((const char *)pwd, pwdLen, salt, saltLen, iterations, outLen, out);
}

int G_GetInternalStructSize(void)
{
    return sizeof(state_t);
}

/* mode 1/2/3 = AES 128/192/256; fills the 2-byte password verifier */
int G_Init(int mode, const unsigned char *pwd, int pwdLen, const unsigned char *salt, int saltLen,
           unsigned char *verifier, state_t *s)
{
    unsigned char keys[2 * 32 + 2], pad[SHA_CBLOCK];
    int keyLen = 8 + 8 * mode, i;
    if (mode < 1 || mode > 3 || !G_DeriveKey(pwd, pwdLen, salt, saltLen, 1000, keys, 2 * keyLen + 2))
        return 0;
    memset(s, 0, sizeof(state_t));
    AES_set_encrypt_key(keys, keyLen * 8, &s->key);
    for (i = 0; i < SHA_CBLOCK; i++)
        pad[i] = (i < keyLen ? keys[keyLen + i] : 0) ^ 0x36;
    SHA1_Init(&s->inner);
    SHA1_Update(&s->inner, pad, SHA_CBLOCK);
    for (i = 0; i < SHA_CBLOCK; i++)
        pad[i] ^= 0x36 ^ 0x5c;
    SHA1_Init(&s->outer);
    SHA1_Update(&s->outer, pad, SHA_CBLOCK);
    s->pos = 16;
    memcpy(verifier, keys + 2 * keyLen, 2);
    return 1;
}

static void ctr_crypt(unsigned char *p, int n, state_t *s)
{
    int i, j;
    for (i = 0; i < n; i++)
    {
        if (s->pos == 16)
        {
            for (j = 0; j < 16 && ++s->counter[j] == 0; j++)
                ;
            AES_encrypt(s->counter, s->stream, &s->key);
            s->pos = 0;
        }
        p[i] ^= s->stream[s->pos++];
    }
}

int G_EncryptBuffer(unsigned char *buffer, int offset, int count, state_t *s)
{
    ctr_crypt(buffer + offset, count, s);
    SHA1_Update(&s->inner, buffer + offset, count);
    return 1;
}

int G_DecryptBuffer(unsigned char *buffer, int offset, int count, state_t *s)
{
    SHA1_Update(&s->inner, buffer + offset, count);
    ctr_crypt(buffer + offset, count, s);
    return 1;
}

/* writes the 10-byte auth code; the state is left as it was, so a second call gives the same code */
int G_End(unsigned char *authCode, state_t *s)
{
    SHA_CTX c = s->inner;
    unsigned char h[SHA_DIGEST_LENGTH];
    SHA1_Final(h, &c);
    c = s->outer;
    SHA1_Update(&c, h, SHA_DIGEST_LENGTH);
    SHA1_Final(h, &c);
    memcpy(authCode, h, 10);
    return 1;
}
