/*
 * libdarrapnetcore.so: PnS 原生核心 (Linux).
 *
 * Exports only what managed code binds and calls:
 *   - the 14 process-data codec symbols of ProcessDataCodec.OrdinalGolden (big-endian, network order);
 *   - pns_lic_verify_cert: certificate signature check (this build carries no vendor public key);
 *   - pns_lic_gate_trial_remaining_ms: the native-owned trial ledger that TrialLedgerSeal inspects.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>
#include <openssl/rand.h>
#include <openssl/sha.h>

#define PNS_EXPORT __attribute__((visibility("default")))

/* ---------------- 过程数据编解码 (大端) ---------------- */

static uint64_t read_be(const uint8_t *p, int n)
{
    uint64_t v = 0;
    for (int i = 0; i < n; i++) v = (v << 8) | p[i];
    return v;
}

static void write_be(uint64_t v, uint8_t *p, int n)
{
    for (int i = n - 1; i >= 0; i--) { p[i] = (uint8_t)v; v >>= 8; }
}

PNS_EXPORT uint16_t pns_codec_read_u16(const uint8_t *b, int off) { return (uint16_t)read_be(b + off, 2); }
PNS_EXPORT uint32_t pns_codec_read_u32(const uint8_t *b, int off) { return (uint32_t)read_be(b + off, 4); }
PNS_EXPORT uint64_t pns_codec_read_u64(const uint8_t *b, int off) { return read_be(b + off, 8); }
PNS_EXPORT float pns_codec_read_f32(const uint8_t *b, int off)
{
    uint32_t u = (uint32_t)read_be(b + off, 4); float f; memcpy(&f, &u, 4); return f;
}
PNS_EXPORT double pns_codec_read_f64(const uint8_t *b, int off)
{
    uint64_t u = read_be(b + off, 8); double d; memcpy(&d, &u, 8); return d;
}
PNS_EXPORT void pns_codec_write_u16(uint16_t v, uint8_t *b, int off) { write_be(v, b + off, 2); }
PNS_EXPORT void pns_codec_write_u32(uint32_t v, uint8_t *b, int off) { write_be(v, b + off, 4); }
PNS_EXPORT void pns_codec_write_u64(uint64_t v, uint8_t *b, int off) { write_be(v, b + off, 8); }
PNS_EXPORT void pns_codec_write_f32(float v, uint8_t *b, int off)
{
    uint32_t u; memcpy(&u, &v, 4); write_be(u, b + off, 4);
}
PNS_EXPORT void pns_codec_write_f64(double v, uint8_t *b, int off)
{
    uint64_t u; memcpy(&u, &v, 8); write_be(u, b + off, 8);
}
PNS_EXPORT int pns_codec_to_bool_bit0(uint8_t v) { return v & 1; }
PNS_EXPORT uint8_t pns_codec_from_bool(int v) { return v ? 1 : 0; }
PNS_EXPORT int pns_codec_get_bit(uint8_t v, int bit)
{
    if (bit < 0 || bit > 7) return -1;
    return (v >> bit) & 1;
}
PNS_EXPORT uint8_t pns_codec_set_bit(uint8_t v, int bit, int value)
{
    if (bit < 0 || bit > 7) return v;
    return value ? (uint8_t)(v | (1u << bit)) : (uint8_t)(v & ~(1u << bit));
}

/* ---------------- 许可: 证书签名 ---------------- */

/* 1 only for a certificate whose signature checks against the vendor public key; none is built in. */
PNS_EXPORT int pns_lic_verify_cert(const char *cert_json_utf8)
{
    (void)cert_json_utf8;
    return 0;
}

/* ---------------- 许可: 试用账本 (原生独占) ---------------- */

#define TRIAL_LIMIT_MS (30LL * 24 * 60 * 60 * 1000)
static const char *const LedgerKeySegments[] = { "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Garlavex", "Profinet", "License" };
#define LEDGER_SEGMENTS (sizeof(LedgerKeySegments) / sizeof(LedgerKeySegments[0]))

static void state_dir(char *out, size_t cap)
{
    const char *env = getenv("GARLAVEX_PNS_STATE_DIR");
    while (env && *env == ' ') env++;
    snprintf(out, cap, "%s", (env && env[0] == '/') ? env : "/var/lib/garlavex/pns");
    size_t n = strlen(out);
    while (n > 1 && (out[n - 1] == ' ' || out[n - 1] == '/')) out[--n] = 0;
}

/* Appends one key segment, reusing an existing directory whose name differs only in case (as RegistryKey does). */
static int descend(char *path, size_t cap, const char *segment, int create)
{
    DIR *dir = opendir(path);
    const char *found = NULL;
    struct dirent *entry;
    char name[256];
    while (dir && (entry = readdir(dir)) != NULL)
        if (strcasecmp(entry->d_name, segment) == 0) { snprintf(name, sizeof name, "%s", entry->d_name); found = name; break; }
    if (dir) closedir(dir);
    size_t n = strlen(path);
    snprintf(path + n, cap - n, "/%s", found ? found : segment);
    if (found) return 0;
    if (!create) return -1;
    return (mkdir(path, 0700) == 0 || errno == EEXIST) ? 0 : -1;
}

static int ledger_dir(char *path, size_t cap, int create)
{
    state_dir(path, cap);
    if (create) {
        for (char *p = path + 1; *p; p++)
            if (*p == '/') { *p = 0; mkdir(path, 0700); *p = '/'; }
        if (mkdir(path, 0700) != 0 && errno != EEXIST) return -1;
    }
    for (size_t i = 0; i < LEDGER_SEGMENTS; i++)
        if (descend(path, cap, LedgerKeySegments[i], create) != 0) return -1;
    return 0;
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    char *buf = calloc(1, 65536);
    size_t n = buf ? fread(buf, 1, 65535, f) : 0;
    (void)n;
    fclose(f);
    return buf;
}

static int write_file(const char *path, const char *text)
{
    char tmp[4200];
    snprintf(tmp, sizeof tmp, "%s.tmp.%d", path, (int)getpid());
    int fd = open(tmp, O_WRONLY | O_CREAT | O_TRUNC | O_CLOEXEC, 0600);
    if (fd < 0) return -1;
    size_t len = strlen(text);
    int ok = write(fd, text, len) == (ssize_t)len && fsync(fd) == 0;
    close(fd);
    if (!ok || rename(tmp, path) != 0) { unlink(tmp); return -1; }
    return 0;
}

/* Reads the Text of one String value from the registry replacement's values.json (format version 1). */
static int json_text(const char *json, const char *name, char *out, size_t cap)
{
    char key[96];
    snprintf(key, sizeof key, "\"%s\":", name);
    const char *p = json ? strstr(json, key) : NULL;
    const char *end = p ? strchr(p, '}') : NULL;
    const char *t = p ? strstr(p, "\"Text\":\"") : NULL;
    if (!t || t > end) return -1;
    t += 8;
    size_t n = 0;
    while (t[n] && t[n] != '"' && n + 1 < cap) { out[n] = t[n]; n++; }
    out[n] = 0;
    return t[n] == '"' ? 0 : -1;
}

static int parse_ms(const char *text, long long *out)
{
    if (!*text) return -1;
    long long v = 0;
    for (const char *c = text; *c; c++) {
        if (*c < '0' || *c > '9' || v > (LLONG_MAX - 9) / 10) return -1;
        v = v * 10 + (*c - '0');
    }
    *out = v;
    return 0;
}

static void hex(const unsigned char *bytes, size_t n, char *out)
{
    for (size_t i = 0; i < n; i++) sprintf(out + i * 2, "%02x", bytes[i]);
}

static void seal_of(long long used, long long mark, const char *boot, char out[65])
{
    char text[160];
    unsigned char digest[SHA256_DIGEST_LENGTH];
    snprintf(text, sizeof text, "%lld|%lld|%s", used, mark, boot);
    SHA256((const unsigned char *)text, strlen(text), digest);
    hex(digest, sizeof digest, out);
}

static long long monotonic_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

PNS_EXPORT long long pns_lic_gate_trial_remaining_ms(void)
{
    char dir[4096], values[4200], boot_path[4200], boot[80] = "";
    char used_text[32], mark_text[32], seal_text[80], seal[65];
    long long used = 0, mark = 0, now = monotonic_ms();

    state_dir(boot_path, sizeof boot_path);
    strncat(boot_path, "/trial.bootmark", sizeof boot_path - strlen(boot_path) - 1);
    char *boot_file = read_file(boot_path);
    if (boot_file) {
        snprintf(boot, sizeof boot, "%s", boot_file);
        boot[strcspn(boot, "\r\n ")] = 0;
        free(boot_file);
    }

    int have_dir = ledger_dir(dir, sizeof dir, 0) == 0;
    snprintf(values, sizeof values, "%s/values.json", dir);
    char *json = have_dir ? read_file(values) : NULL;
    int have_ledger = json && json_text(json, "TrialPersistUsedMs", used_text, sizeof used_text) == 0;
    if (have_ledger) {
        have_ledger = json_text(json, "TrialPersistMarkMonoMs", mark_text, sizeof mark_text) == 0
            && json_text(json, "TrialPersistSeal", seal_text, sizeof seal_text) == 0
            && parse_ms(used_text, &used) == 0 && parse_ms(mark_text, &mark) == 0;
        free(json);
        if (!have_ledger || !boot[0]) return 0;
        seal_of(used, mark, boot, seal);
        if (strcasecmp(seal, seal_text) != 0) return 0;
        if (now >= mark) used += now - mark; /* a smaller clock means a reboot: nothing is added */
    } else {
        free(json);
        if (boot_file) return 0; /* trial already spent, then the ledger was removed */
        unsigned char random[32];
        if (RAND_bytes(random, sizeof random) != 1) return 0;
        hex(random, sizeof random, boot);
        if (ledger_dir(dir, sizeof dir, 1) != 0) return 0;
        snprintf(values, sizeof values, "%s/values.json", dir);
        char line[80];
        snprintf(line, sizeof line, "%s\n", boot);
        if (write_file(boot_path, line) != 0) return 0;
    }

    char doc[512];
    seal_of(used, now, boot, seal);
    snprintf(doc, sizeof doc,
        "{\"Version\":1,\"Values\":{"
        "\"TrialPersistUsedMs\":{\"Kind\":\"String\",\"Text\":\"%lld\"},"
        "\"TrialPersistMarkMonoMs\":{\"Kind\":\"String\",\"Text\":\"%lld\"},"
        "\"TrialPersistSeal\":{\"Kind\":\"String\",\"Text\":\"%s\"}}}",
        used, now, seal);
    write_file(values, doc);
    return used >= TRIAL_LIMIT_MS ? 0 : TRIAL_LIMIT_MS - used;
}
