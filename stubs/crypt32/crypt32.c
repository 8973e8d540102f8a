/*
 * Stands in for Windows DPAPI off Windows: CryptProtectData and CryptUnprotectData of crypt32.dll
 * and LocalFree of kernel32.dll, as JalleLin's Dpapi calls them (no entropy, no prompt, flags 0).
 * Mono loads it for those DLL names through jallelin.exe.config; JalleLin.csproj builds it with gcc.
 * Like DPAPI it ties a blob to the current user: it encrypts with AES-256-GCM (the system's
 * libcrypto) under a random 32-byte key kept in ~/.crypt32-dpapi.key (mode 0600, made on first
 * use). A blob is "JLDP1" + 12-byte nonce + ciphertext + 16-byte tag; CryptUnprotectData refuses
 * (returns FALSE) any blob whose header or tag does not match that key, so blobs it did not make.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef struct { uint32_t cbData; unsigned char *pbData; } DATA_BLOB;

#define KEY_SIZE 32
#define NONCE_SIZE 12
#define TAG_SIZE 16
static const unsigned char Magic[5] = { 'J', 'L', 'D', 'P', '1' };
#define HEADER_SIZE (sizeof Magic + NONCE_SIZE)

static int read_key(const char *path, unsigned char *key)
{
    int fd = open(path, O_RDONLY | O_NOFOLLOW);
    if (fd < 0) return 0;
    struct stat st;
    /* A key that others may read, or that another user owns, is not this user's secret. */
    int ok = fstat(fd, &st) == 0 && st.st_uid == getuid() && (st.st_mode & 077) == 0 &&
             st.st_size == KEY_SIZE && read(fd, key, KEY_SIZE) == KEY_SIZE;
    close(fd);
    if (!ok) errno = EACCES;
    return ok;
}

/* Loads the user's key, making it first if there is none; a new key is written to a private
 * temporary file and linked into place, so two first uses at once end with one key. */
static int load_key(unsigned char *key)
{
    const char *home = getenv("HOME");
    char path[4096], temp[4200];
    if (!home || !*home || snprintf(path, sizeof path, "%s/.crypt32-dpapi.key", home) >= (int)sizeof path)
        return 0;
    if (read_key(path, key)) return 1;
    if (errno != ENOENT) return 0;
    snprintf(temp, sizeof temp, "%s.%d.tmp", path, (int)getpid());
    unsigned char fresh[KEY_SIZE];
    int fd = open(temp, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd < 0) return 0;
    int written = RAND_bytes(fresh, KEY_SIZE) == 1 && write(fd, fresh, KEY_SIZE) == KEY_SIZE && fsync(fd) == 0;
    close(fd);
    if (written) link(temp, path);
    unlink(temp);
    return read_key(path, key);
}

static int gcm(int encrypt, const unsigned char *key, const unsigned char *nonce, const unsigned char *in,
               int length, unsigned char *out, unsigned char *tag)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n = 0, last = 0;
    int ok = ctx && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1 &&
             EVP_CipherUpdate(ctx, NULL, &n, Magic, sizeof Magic) == 1 &&
             (length == 0 || EVP_CipherUpdate(ctx, out, &n, in, length) == 1) &&
             (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_SIZE, tag) == 1) &&
             EVP_CipherFinal_ex(ctx, out + n, &last) == 1 &&
             (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_SIZE, tag) == 1);
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

int CryptProtectData(DATA_BLOB *in, const void *description, DATA_BLOB *entropy, void *reserved,
                     void *prompt, int flags, DATA_BLOB *out)
{
    unsigned char key[KEY_SIZE];
    (void)description; (void)reserved; (void)flags;
    if (!in || !out || entropy || prompt || in->cbData > 0x7fffff00u || !load_key(key)) { errno = EINVAL; return 0; }
    unsigned char *blob = malloc(HEADER_SIZE + in->cbData + TAG_SIZE);
    if (!blob) return 0;
    memcpy(blob, Magic, sizeof Magic);
    if (RAND_bytes(blob + sizeof Magic, NONCE_SIZE) != 1 ||
        !gcm(1, key, blob + sizeof Magic, in->pbData, (int)in->cbData, blob + HEADER_SIZE,
               blob + HEADER_SIZE + in->cbData)) {
        free(blob);
        errno = EIO;
        return 0;
    }
    out->cbData = HEADER_SIZE + in->cbData + TAG_SIZE;
    out->pbData = blob;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void **description, DATA_BLOB *entropy, void *reserved,
                       void *prompt, int flags, DATA_BLOB *out)
{
    unsigned char key[KEY_SIZE];
    (void)reserved; (void)flags;
    if (description) *description = NULL;
    if (!in || !out || entropy || prompt || in->cbData < HEADER_SIZE + TAG_SIZE ||
        memcmp(in->pbData, Magic, sizeof Magic) != 0 || !load_key(key)) { errno = EINVAL; return 0; }
    int length = (int)(in->cbData - HEADER_SIZE - TAG_SIZE);
    unsigned char *plain = malloc(length ? length : 1);
    if (!plain) return 0;
    if (!gcm(0, key, in->pbData + sizeof Magic, in->pbData + HEADER_SIZE, length, plain,
             in->pbData + HEADER_SIZE + length)) {
        free(plain);
        errno = EINVAL;
        return 0;
    }
    out->cbData = (uint32_t)length;
    out->pbData = plain;
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
