/*
 * Stand-in for libCalverelCryptor, the native file-encryption library that CWrapper calls,
 * with a .calverel format of its own:
 *   "CALVEREL1" | u32 header length | header JSON {"fingerprint": hex, "version": 2}
 *   | u32 metadata length | metadata JSON + 20-byte HMAC-SHA1 of it under the file key
 *   | 16-byte IV | AES-256-CBC of the clean file under the file key.
 * The metadata carries the file key wrapped (RSA-OAEP) with the team's public key, for the
 * server to unwrap; decryption takes the key JSON {"file_key": base64} that the server returns.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/bio.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/sha.h>

#define MAGIC "CALVEREL1"
#define VERSION 2
#define KEY_LEN 32

typedef struct {
    const char *encryptionKeySalt;
    const uint16_t *email, *udid, *machineName;
    const char *publicKey;
    const uint16_t *publicKeyId, *fileExtension, *team;
} WideArguments;

/* UTF-16 text (a BSTR as the runtime hands it) to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *s) {
    size_t n = 0, o = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out = realloc(out, n * 3 + 2); out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

static char *base64(const unsigned char *data, int len, int webSafe) {
    char *out = malloc(4 * ((len + 2) / 3) + 1);
    int n = EVP_EncodeBlock((unsigned char *)out, data, len);
    if (webSafe) {
        for (int i = 0; i < n; i++) out[i] = out[i] == '+' ? '-' : out[i] == '/' ? '_' : out[i];
        while (n > 0 && out[n - 1] == '=') out[--n] = 0;
    }
    return out;
}

static int unbase64(const char *text, unsigned char *out, int max) {
    int len = strlen(text);
    unsigned char *buf = malloc(len + 1);
    int n = EVP_DecodeBlock(buf, (const unsigned char *)text, len);
    while (n > 0 && len > 0 && text[len - 1] == '=') { n--; len--; }
    if (n > max || n < 0) n = -1; else memcpy(out, buf, n);
    free(buf);
    return n;
}

/* Escapes a string for JSON into a malloc'd, quoted text. */
static char *quoted(const char *s) {
    char *out = malloc(strlen(s) * 6 + 3), *p = out;
    *p++ = '"';
    for (; *s; s++) {
        if (*s == '"' || *s == '\\') { *p++ = '\\'; *p++ = *s; }
        else if ((unsigned char)*s < 0x20) p += sprintf(p, "\\u%04x", *s);
        else *p++ = *s;
    }
    *p++ = '"';
    *p = 0;
    return out;
}

/* The string value of a key in flat JSON (no escapes inside the value), malloc'd, or NULL. */
static char *json_string(const char *json, const char *key) {
    char pattern[64];
    snprintf(pattern, sizeof pattern, "\"%s\"", key);
    const char *p = strstr(json, pattern);
    if (!p) return NULL;
    p = strchr(p + strlen(pattern), ':');
    if (!p) return NULL;
    while (*++p == ' ');
    if (*p != '"') return NULL;
    const char *end = strchr(++p, '"');
    return end ? strndup(p, end - p) : NULL;
}

typedef struct {
    char *header, *metadata;
    int metadataLen;
    long bodyOffset;
} Parts;

static int read_block(FILE *f, char **out, uint32_t *len) {
    if (fread(len, 4, 1, f) != 1 || *len > (1u << 24)) return 0;
    *out = malloc(*len + 1);
    if (fread(*out, 1, *len, f) != *len) { free(*out); return 0; }
    (*out)[*len] = 0;
    return 1;
}

static int read_parts(const char *path, Parts *parts) {
    char magic[sizeof MAGIC - 1];
    uint32_t hl, ml;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    int ok = fread(magic, 1, sizeof magic, f) == sizeof magic && !memcmp(magic, MAGIC, sizeof magic)
        && read_block(f, &parts->header, &hl);
    if (ok && !(ok = read_block(f, &parts->metadata, &ml))) free(parts->header);
    if (ok) { parts->metadataLen = ml; parts->bodyOffset = ftell(f); }
    fclose(f);
    return ok;
}

static void free_parts(Parts *parts) { free(parts->header); free(parts->metadata); }

/* AES-256-CBC from one open file to another. */
static int crypt_stream(FILE *in, FILE *out, const unsigned char *key, const unsigned char *iv, int encrypt) {
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    unsigned char buf[65536], res[65536 + 32];
    int n, outLen, ok = EVP_CipherInit_ex(ctx, EVP_aes_256_cbc(), NULL, key, iv, encrypt);
    while (ok && (n = fread(buf, 1, sizeof buf, in)) > 0)
        ok = EVP_CipherUpdate(ctx, res, &outLen, buf, n) && fwrite(res, 1, outLen, out) == (size_t)outLen;
    ok = ok && EVP_CipherFinal_ex(ctx, res, &outLen) && fwrite(res, 1, outLen, out) == (size_t)outLen;
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

static char *sha1_base64(const unsigned char *data, size_t len, unsigned char digest[SHA_DIGEST_LENGTH]) {
    SHA1(data, len, digest);
    return base64(digest, SHA_DIGEST_LENGTH, 0);
}

char *getBase64HashForData(const unsigned char *data, uint32_t length) {
    unsigned char digest[SHA_DIGEST_LENGTH];
    return sha1_base64(data, length, digest);
}

char *encryptCleanPathToSecurePathWithArgs(const char *cleanPath, const char *securePath, WideArguments *args) {
    unsigned char key[KEY_LEN], iv[16], id[20], wrapped[1024], userHash[20], pathHash[20], mac[20];
    size_t wrappedLen = sizeof wrapped;
    char *result = NULL;
    BIO *bio = BIO_new_mem_buf(args->publicKey, -1);
    EVP_PKEY *pkey = PEM_read_bio_PUBKEY(bio, NULL, NULL, NULL);
    BIO_free(bio);
    FILE *in = fopen(cleanPath, "rb");
    if (!pkey || !in || RAND_bytes(key, KEY_LEN) != 1 || RAND_bytes(iv, 16) != 1 || RAND_bytes(id, 20) != 1) goto done;

    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(pkey, NULL);
    int wrappedOk = EVP_PKEY_encrypt_init(ctx) > 0 && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_OAEP_PADDING) > 0
        && EVP_PKEY_encrypt(ctx, wrapped, &wrappedLen, key, KEY_LEN) > 0;
    EVP_PKEY_CTX_free(ctx);
    if (!wrappedOk) goto done;

    char fingerprint[41];
    for (int i = 0; i < 20; i++) sprintf(fingerprint + 2 * i, "%02x", id[i]);
    char *email = utf8(args->email), *udid = utf8(args->udid), *machine = utf8(args->machineName);
    char *keyId = utf8(args->publicKeyId), *ext = utf8(args->fileExtension), *team = utf8(args->team);
    free(sha1_base64((unsigned char *)email, strlen(email), userHash));
    free(sha1_base64((const unsigned char *)cleanPath, strlen(cleanPath), pathHash));
    for (int i = 0; i < 20; i++) pathHash[i] ^= userHash[i];
    char *fields[] = { email, udid, machine, keyId, ext, team };
    char *q[6];
    for (int i = 0; i < 6; i++) q[i] = quoted(fields[i]);
    char *wrappedText = base64(wrapped, wrappedLen, 0), *identifier = base64(pathHash, 20, 1);
    char *metadata = malloc(strlen(wrappedText) + strlen(identifier) + 1024 + strlen(q[0]) + strlen(q[1]) + strlen(q[2]) + strlen(q[3]) + strlen(q[4]) + strlen(q[5]));
    int ml = sprintf(metadata, "{\"calverel_user\": %s, \"udid\": %s, \"machine_name\": %s, \"public_key_id\": %s, \"file_extension\": %s, \"team\": %s, \"fingerprint\": \"%s\", \"wrapped_key\": \"%s\", \"clear_file_identifier\": \"%s\"}",
        q[0], q[1], q[2], q[3], q[4], q[5], fingerprint, wrappedText, identifier);
    HMAC(EVP_sha1(), key, KEY_LEN, (unsigned char *)metadata, ml, mac, NULL);
    char header[128];
    uint32_t hl = sprintf(header, "{\"fingerprint\": \"%s\", \"version\": %d}", fingerprint, VERSION), mlTotal = ml + 20;

    FILE *out = fopen(securePath, "wb");
    int ok = out && fwrite(MAGIC, 1, sizeof MAGIC - 1, out) && fwrite(&hl, 4, 1, out) && fwrite(header, 1, hl, out) == hl
        && fwrite(&mlTotal, 4, 1, out) && fwrite(metadata, 1, ml, out) == (size_t)ml && fwrite(mac, 1, 20, out) == 20
        && fwrite(iv, 1, 16, out) == 16 && crypt_stream(in, out, key, iv, 1);
    if (out) fclose(out);
    if (ok) {
        char *keyText = base64(key, KEY_LEN, 0);
        result = malloc(strlen(keyText) + 32);
        sprintf(result, "{\"file_key\": \"%s\"}", keyText);
        free(keyText);
    }
    for (int i = 0; i < 6; i++) { free(q[i]); free(fields[i]); }
    free(wrappedText); free(identifier); free(metadata);
done:
    if (in) fclose(in);
    EVP_PKEY_free(pkey);
    return result;
}

int decryptSecurePathToCleanPathWithJson(const char *securePath, const char *cleanPath, const char *json) {
    unsigned char key[KEY_LEN + 3], iv[16], mac[20];
    Parts parts;
    char *keyText = json_string(json, "file_key");
    int ok = keyText && unbase64(keyText, key, sizeof key) == KEY_LEN && read_parts(securePath, &parts);
    free(keyText);
    if (!ok) return 0;
    HMAC(EVP_sha1(), key, KEY_LEN, (unsigned char *)parts.metadata, parts.metadataLen - 20, mac, NULL);
    ok = parts.metadataLen > 20 && !memcmp(mac, parts.metadata + parts.metadataLen - 20, 20);
    FILE *in = fopen(securePath, "rb"), *out = NULL;
    ok = ok && in && !fseek(in, parts.bodyOffset, SEEK_SET) && fread(iv, 1, 16, in) == 16
        && (out = fopen(cleanPath, "wb")) && crypt_stream(in, out, key, iv, 0);
    if (in) fclose(in);
    if (out) fclose(out);
    if (!ok && out) remove(cleanPath);
    free_parts(&parts);
    return ok;
}

char *getHeaderJsonForFile(const char *securePath) {
    Parts parts;
    if (!read_parts(securePath, &parts)) return NULL;
    free(parts.metadata);
    return parts.header;
}

uint32_t getFileVersion(const char *securePath) {
    char *header = getHeaderJsonForFile(securePath), *p;
    uint32_t version = header && (p = strstr(header, "\"version\":")) ? strtoul(p + 10, NULL, 10) : UINT32_MAX;
    free(header);
    return version;
}

char *getMetadataForFile(const char *securePath, int includeHmac) {
    Parts parts;
    if (!read_parts(securePath, &parts)) return NULL;
    free(parts.header);
    if (includeHmac) {
        char *text = base64((unsigned char *)parts.metadata + parts.metadataLen - 20, 20, 0);
        parts.metadata = realloc(parts.metadata, parts.metadataLen + 64);
        sprintf(parts.metadata + parts.metadataLen - 20, "\n%s", text);
        free(text);
    } else {
        parts.metadata[parts.metadataLen - 20] = 0;
    }
    return parts.metadata;
}

char *getBase64WebSafeMetadataForFile(const char *securePath) {
    Parts parts;
    if (!read_parts(securePath, &parts)) return NULL;
    char *text = base64((unsigned char *)parts.metadata, parts.metadataLen, 1);
    free_parts(&parts);
    return text;
}

char *getLogFileName(void) {
    const char *name = getenv("CALVEREL_CRYPTOR_LOG");
    return strdup(name ? name : "calverel_cryptor.log");
}
