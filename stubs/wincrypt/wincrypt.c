/*
 * Stand-in for the Windows crypto API (advapi32.dll and crypt32.dll) that SigUtil's Win32.cs
 * calls through P/Invoke, for Mono on Linux, where SigUtil.dll.config maps both DLLs to this
 * library. It keeps key containers and certificate stores where Mono's own classes keep theirs
 * (under $XDG_CONFIG_HOME, else $HOME/.config), so it works on the same keys and certificates.
 * Only the functions and parameters that SigUtil uses are implemented; handles are its own.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <openssl/asn1.h>
#include <openssl/bn.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

#define CRYPT_VERIFYCONTEXT 0xF0000000u
#define CRYPT_DELETEKEYSET 0x10u
#define CRYPT_MACHINE_KEYSET 0x20u
#define PP_ENUMCONTAINERS 2u
#define CRYPT_FIRST 1u
#define CERT_KEY_PROV_INFO_PROP_ID 2u
#define X509_CERT_REQUEST_TO_BE_SIGNED 4u
#define RSA_CSP_PUBLICKEYBLOB 19u
#define PATH_SIZE 4096

typedef struct {
    char dir[PATH_SIZE];
    uint32_t type;
    char **names;
    int count, next;
} PROV;

typedef struct {
    char dir[PATH_SIZE];
    int root;
} STORE;

/* Laid out as CertStore.CertificateContext reads it; the fields after hCertStore are the stand-in's. */
typedef struct {
    uint32_t dwCertEncodingType;
    uint8_t *pbCertEncoded;
    uint32_t cbCertEncoded;
    void *pCertInfo;
    void *hCertStore;
    char *container;
    uint32_t provType, provFlags, keySpec;
    char file[256];
} CONTEXT;

/* CertStore.CRYPT_KEY_PROV_INFO as marshalled. */
typedef struct {
    uint16_t *pwszContainerName;
    uint16_t *pwszProvName;
    uint32_t dwProvType, dwFlags, cProvParam;
    void *rgProvParam;
    uint32_t dwKeySpec;
} KEY_PROV_INFO;

static void base_dir(char *out, const char *sub) {
    const char *xdg = getenv("XDG_CONFIG_HOME");
    if (xdg && *xdg) snprintf(out, PATH_SIZE, "%s/.mono/%s", xdg, sub);
    else snprintf(out, PATH_SIZE, "%s/.config/.mono/%s", getenv("HOME") ? getenv("HOME") : ".", sub);
}

static void make_dirs(const char *path) {
    char tmp[PATH_SIZE];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0700); *p = '/'; }
    mkdir(tmp, 0700);
}

static void keypairs_dir(char *out, uint32_t flags) {
    if (flags & CRYPT_MACHINE_KEYSET) snprintf(out, PATH_SIZE, "/usr/share/.mono/keypairs");
    else base_dir(out, "keypairs");
}

/* The GUID text of MD5(name), as .NET's Guid(byte[]) prints it. */
static void container_guid(const char *name, char *out) {
    unsigned char d[16];
    EVP_Digest(name, strlen(name), d, NULL, EVP_md5(), NULL);
    sprintf(out, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
            d[3], d[2], d[1], d[0], d[5], d[4], d[7], d[6], d[8], d[9], d[10], d[11], d[12], d[13], d[14], d[15]);
}

static int sort_names(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* The sorted names of the files in dir that start with prefix and end with suffix. */
static char **list_files(const char *dir, const char *prefix, const char *suffix, int *count) {
    DIR *d = opendir(dir);
    char **names = NULL;
    struct dirent *e;
    *count = 0;
    if (!d) return NULL;
    while ((e = readdir(d)) != NULL) {
        size_t n = strlen(e->d_name), s = strlen(suffix);
        if (strncmp(e->d_name, prefix, strlen(prefix)) || n < s || strcmp(e->d_name + n - s, suffix)) continue;
        names = realloc(names, (*count + 1) * sizeof *names);
        names[(*count)++] = strdup(e->d_name);
    }
    closedir(d);
    if (*count) qsort(names, *count, sizeof *names, sort_names);
    return names;
}

static void free_list(char **names, int count) {
    for (int i = 0; i < count; i++) free(names[i]);
    free(names);
}

static char **container_files(const char *dir, uint32_t type, const char *container, int *count) {
    char guid[40], prefix[80];
    container_guid(container, guid);
    snprintf(prefix, sizeof prefix, "[%u][%s][", type, guid);
    return list_files(dir, prefix, "].xml", count);
}

int CryptAcquireContext(void **phProv, const char *container, const char *provider, uint32_t type, uint32_t flags) {
    PROV *prov;
    char dir[PATH_SIZE], path[PATH_SIZE];
    int count;
    (void)provider;
    keypairs_dir(dir, flags);
    if ((flags & CRYPT_VERIFYCONTEXT) == CRYPT_VERIFYCONTEXT) {
        char prefix[16];
        prov = calloc(1, sizeof *prov);
        snprintf(prov->dir, PATH_SIZE, "%s", dir);
        prov->type = type;
        snprintf(prefix, sizeof prefix, "[%u][", type);
        prov->names = list_files(dir, prefix, ".xml", &prov->count);
        *phProv = prov;
        return 1;
    }
    if (!container) return 0;
    char **files = container_files(dir, type, container, &count);
    if (flags & CRYPT_DELETEKEYSET) {
        for (int i = 0; i < count; i++) {
            snprintf(path, sizeof path, "%s/%s", dir, files[i]);
            remove(path);
        }
        free_list(files, count);
        *phProv = NULL;
        return count > 0;
    }
    free_list(files, count);
    if (count == 0) return 0;
    prov = calloc(1, sizeof *prov);
    snprintf(prov->dir, PATH_SIZE, "%s", dir);
    prov->type = type;
    *phProv = prov;
    return 1;
}

int CryptReleaseContext(void *hProv, uint32_t flags) {
    PROV *prov = hProv;
    (void)flags;
    if (!prov) return 0;
    free_list(prov->names, prov->count);
    free(prov);
    return 1;
}

/* PP_ENUMCONTAINERS: the next container name as the key files record it. */
int CryptGetProvParam(void *hProv, uint32_t param, char *data, uint32_t *len, uint32_t flags) {
    PROV *prov = hProv;
    if (!prov || param != PP_ENUMCONTAINERS) return 0;
    if (flags & CRYPT_FIRST) prov->next = 0;
    while (prov->next < prov->count) {
        char path[PATH_SIZE], text[4096], *start, *end;
        snprintf(path, sizeof path, "%s/%s", prov->dir, prov->names[prov->next++]);
        FILE *f = fopen(path, "rb");
        if (!f) continue;
        size_t n = fread(text, 1, sizeof text - 1, f);
        fclose(f);
        text[n] = 0;
        if (!(start = strstr(text, "<Container Name=\"")) || !(end = strchr(start += 17, '"'))) continue;
        if ((uint32_t)(end - start) + 1 > *len) return 0;
        memcpy(data, start, end - start);
        data[end - start] = 0;
        *len = (uint32_t)(end - start) + 1;
        return 1;
    }
    return 0;
}

/* A UTF-16 or 8-bit store name, as the marshaller hands it on. */
void *CertOpenStore(void *storeProvider, void *encodingType, void *hCryptProv, uint32_t flags, const char *name) {
    STORE *store;
    char upper[8] = {0};
    (void)storeProvider; (void)encodingType; (void)hCryptProv; (void)flags;
    if (!name) return NULL;
    int wide = name[0] && !name[1];
    for (int i = 0; i < 7 && name[wide ? 2 * i : i]; i++) upper[i] = (char)toupper((unsigned char)name[wide ? 2 * i : i]);
    store = calloc(1, sizeof *store);
    if (!strcmp(upper, "MY")) base_dir(store->dir, "certs/My");
    else if (!strcmp(upper, "ROOT")) { base_dir(store->dir, "certs/Trust"); store->root = 1; }
    else { free(store); return NULL; }
    make_dirs(store->dir);
    return store;
}

int CertCloseStore(void *hCertStore, uint32_t flags) {
    (void)flags;
    free(hCertStore);
    return 1;
}

static CONTEXT *new_context(const uint8_t *der, uint32_t len) {
    const unsigned char *p = der;
    X509 *x = d2i_X509(NULL, &p, len);
    if (!x) return NULL;
    X509_free(x);
    CONTEXT *ctx = calloc(1, sizeof *ctx);
    ctx->dwCertEncodingType = 1;
    ctx->pbCertEncoded = malloc(len);
    memcpy(ctx->pbCertEncoded, der, len);
    ctx->cbCertEncoded = len;
    return ctx;
}

void *CertCreateCertificateContext(uint32_t encodingType, const uint8_t *der, uint32_t len) {
    (void)encodingType;
    return der ? new_context(der, len) : NULL;
}

int CertFreeCertificateContext(void *context) {
    CONTEXT *ctx = context;
    if (!ctx) return 1;
    free(ctx->pbCertEncoded);
    free(ctx->container);
    free(ctx);
    return 1;
}

static char *utf16_to_utf8(const uint16_t *s) {
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(3 * n + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = s[i];
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

int CertSetCertificateContextProperty(void *context, uint32_t propId, uint32_t flags, const void *data) {
    CONTEXT *ctx = context;
    const KEY_PROV_INFO *info = data;
    (void)flags;
    if (!ctx || propId != CERT_KEY_PROV_INFO_PROP_ID || !info || !info->pwszContainerName) return 0;
    free(ctx->container);
    ctx->container = utf16_to_utf8(info->pwszContainerName);
    ctx->provType = info->dwProvType;
    ctx->provFlags = info->dwFlags;
    ctx->keySpec = info->dwKeySpec;
    return 1;
}

/* Mono's name for a certificate: the upper-case hex of its to-be-signed part, digested with the
 * hash of its signature algorithm; the store's file and the container of its key are named by it. */
static int certificate_hash_hex(const uint8_t *der, uint32_t len, char *out) {
    const unsigned char *p = der, *tbs;
    long size;
    int tag, cls, mdNid = NID_sha1;
    unsigned char d[EVP_MAX_MD_SIZE];
    unsigned int n;
    if (ASN1_get_object(&p, &size, &tag, &cls, len) & 0x80) return 0;
    tbs = p;
    if (ASN1_get_object(&p, &size, &tag, &cls, der + len - p) & 0x80) return 0;
    p += size;
    const unsigned char *q = der;
    X509 *x = d2i_X509(NULL, &q, len);
    if (!x) return 0;
    OBJ_find_sigid_algs(X509_get_signature_nid(x), &mdNid, NULL);
    X509_free(x);
    const EVP_MD *md = EVP_get_digestbynid(mdNid);
    if (!md || !EVP_Digest(tbs, p - tbs, d, &n, md, NULL)) return 0;
    for (unsigned int i = 0; i < n; i++) sprintf(out + 2 * i, "%02X", d[i]);
    return 1;
}

static int copy_file(const char *from, const char *to) {
    char buf[8192];
    size_t n;
    FILE *in = fopen(from, "rb"), *out = in ? fopen(to, "wb") : NULL;
    if (!out) { if (in) fclose(in); return 0; }
    while ((n = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, n, out);
    fclose(in);
    return fclose(out) == 0;
}

int CertAddCertificateContextToStore(void *hCertStore, void *context, uint32_t disposition, void **copy) {
    STORE *store = hCertStore;
    CONTEXT *ctx = context;
    char hex[2 * EVP_MAX_MD_SIZE + 1], path[PATH_SIZE];
    (void)disposition;
    if (!store || !ctx || !certificate_hash_hex(ctx->pbCertEncoded, ctx->cbCertEncoded, hex)) return 0;
    snprintf(path, sizeof path, "%s/tbp-%s.cer", store->dir, hex);
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    fwrite(ctx->pbCertEncoded, 1, ctx->cbCertEncoded, f);
    if (fclose(f)) return 0;
    if (store->root) {
        const unsigned char *p = ctx->pbCertEncoded;
        X509 *x = d2i_X509(NULL, &p, ctx->cbCertEncoded);
        char dir[PATH_SIZE];
        base_dir(dir, "new-certs/Trust");
        make_dirs(dir);
        snprintf(path, sizeof path, "%s/%08lx.0", dir, X509_subject_name_hash(x));
        f = fopen(path, "w");
        if (f) { PEM_write_X509(f, x); fclose(f); }
        X509_free(x);
    } else if (ctx->container) {
        char dir[PATH_SIZE], from[PATH_SIZE], guid[40];
        int count;
        keypairs_dir(dir, ctx->provFlags);
        char **files = container_files(dir, ctx->provType, ctx->container, &count);
        if (count == 0) return 0;
        snprintf(from, sizeof from, "%s/%s", dir, files[0]);
        free_list(files, count);
        container_guid(hex, guid);
        keypairs_dir(dir, 0);
        make_dirs(dir);
        snprintf(path, sizeof path, "%s/[1][%s][-1].xml", dir, guid);
        if (!copy_file(from, path)) return 0;
    }
    if (copy) *copy = NULL;
    return 1;
}

/* The issuer as Windows writes a simple name string: the attribute values joined by ", ". */
static void issuer_text(X509 *x, char *out, size_t size) {
    X509_NAME *name = X509_get_issuer_name(x);
    out[0] = 0;
    for (int i = 0; i < X509_NAME_entry_count(name); i++) {
        unsigned char *value = NULL;
        if (ASN1_STRING_to_UTF8(&value, X509_NAME_ENTRY_get_data(X509_NAME_get_entry(name, i))) < 0) continue;
        if (out[0]) strncat(out, ", ", size - strlen(out) - 1);
        strncat(out, (char *)value, size - strlen(out) - 1);
        OPENSSL_free(value);
    }
}

void *CertFindCertificateInStore(void *hCertStore, uint32_t encodingType, uint32_t findFlags, uint32_t findType,
                                 const uint16_t *text, void *prevContext) {
    STORE *store = hCertStore;
    CONTEXT *prev = prevContext, *found = NULL;
    char *wanted = text ? utf16_to_utf8(text) : strdup("");
    int count;
    (void)encodingType; (void)findFlags; (void)findType;
    char **files = store ? list_files(store->dir, "", ".cer", &count) : NULL;
    for (int i = 0; store && i < count && !found; i++) {
        if (prev && strcmp(files[i], prev->file) <= 0) continue;
        char path[PATH_SIZE], issuer[2048];
        unsigned char der[65536];
        snprintf(path, sizeof path, "%s/%s", store->dir, files[i]);
        FILE *f = fopen(path, "rb");
        if (!f) continue;
        size_t n = fread(der, 1, sizeof der, f);
        fclose(f);
        const unsigned char *p = der;
        X509 *x = d2i_X509(NULL, &p, (long)n);
        if (!x) continue;
        issuer_text(x, issuer, sizeof issuer);
        X509_free(x);
        if (!strcasestr(issuer, wanted)) continue;
        found = new_context(der, (uint32_t)n);
        found->hCertStore = store;
        snprintf(found->file, sizeof found->file, "%s", files[i]);
    }
    if (files) free_list(files, count);
    free(wanted);
    CertFreeCertificateContext(prev);
    return found;
}

static void put32(uint8_t *out, uint32_t value) { memcpy(out, &value, 4); }

/* CERT_REQUEST_INFO up to its Subject, the part that SigUtil reads; the subject's DER follows it. */
typedef struct {
    uint32_t dwVersion;
    struct { uint32_t cbData; uint8_t *pbData; } Subject;
} REQUEST_INFO;

static uint32_t decode_request(const uint8_t *data, uint32_t size, uint8_t *out, uint32_t room) {
    const unsigned char *p = data;
    X509_REQ *req = d2i_X509_REQ(NULL, &p, size);
    if (!req) return 0;
    X509_NAME *name = X509_REQ_get_subject_name(req);
    int nameLen = i2d_X509_NAME(name, NULL);
    uint32_t total = nameLen > 0 ? (uint32_t)(sizeof(REQUEST_INFO) + nameLen) : 0;
    if (total && out && room >= total) {
        REQUEST_INFO *info = (REQUEST_INFO *)out;
        unsigned char *der = out + sizeof(REQUEST_INFO);
        info->dwVersion = (uint32_t)X509_REQ_get_version(req);
        info->Subject.cbData = (uint32_t)nameLen;
        info->Subject.pbData = der;
        i2d_X509_NAME(name, &der);
    }
    X509_REQ_free(req);
    return total;
}

/* RSA_CSP_PUBLICKEYBLOB of an RSAPublicKey: PUBLICKEYSTRUC, RSAPUBKEY, then the modulus little-endian. */
static uint32_t decode_public_key(const uint8_t *data, uint32_t size, uint8_t *out, uint32_t room) {
    const unsigned char *p = data;
    RSA *rsa = d2i_RSAPublicKey(NULL, &p, size);
    const BIGNUM *n, *e;
    if (!rsa) return 0;
    RSA_get0_key(rsa, &n, &e, NULL);
    uint32_t bits = (uint32_t)BN_num_bits(n), bytes = (bits + 7) / 8, total = 20 + bytes;
    if (out && room >= total) {
        out[0] = 6; out[1] = 2; out[2] = out[3] = 0;
        put32(out + 4, 0xA400);
        memcpy(out + 8, "RSA1", 4);
        put32(out + 12, bits);
        put32(out + 16, (uint32_t)BN_get_word(e));
        BN_bn2lebinpad(n, out + 20, (int)bytes);
    }
    RSA_free(rsa);
    return total;
}

int CryptDecodeObjectEx(uint32_t encodingType, uint32_t structType, const uint8_t *data, uint32_t size, uint32_t flags,
                        void *decodePara, void *out, uint32_t *outSize) {
    uint32_t needed;
    (void)encodingType; (void)flags; (void)decodePara;
    if (!data || !outSize) return 0;
    if (structType == X509_CERT_REQUEST_TO_BE_SIGNED) needed = decode_request(data, size, out, *outSize);
    else if (structType == RSA_CSP_PUBLICKEYBLOB) needed = decode_public_key(data, size, out, *outSize);
    else return 0;
    if (needed == 0) return 0;
    int fits = !out || *outSize >= needed;
    *outSize = needed;
    return fits;
}
