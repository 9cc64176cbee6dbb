/*
 * Stand-in for NVIDIA's nvapi64.dll, the driver's NvAPI: only nvapi_QueryInterface and the driver
 * settings (DRS) functions NvApiSession asks it for. Profiles, the executables bound to them and
 * their DWORD settings live in a text file, set with nvapi_stub_db(path) before the first session:
 *   profile <name>          the first profile is the base (global) profile
 *   app <executable>        binds an executable to the profile above
 *   setting <hex id> <value>
 *   fail <hex function id> <status>   that function returns <status> (failure injection)
 * A session is a snapshot: LoadSettings reads the file, SaveSettings writes it back. Handles are
 * stable (profile index). Build as a shared object whose soname is nvapi64.dll, so that once it is
 * loaded dlopen("nvapi64.dll") finds it.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t u16;
enum { OK = 0, ERR = -1, BAD_ARG = -5, END = -7, BAD_HANDLE = -8, BAD_VERSION = -9,
       SETTING_NOT_FOUND = -160, PROFILE_NOT_FOUND = -163, NAME_IN_USE = -164,
       EXE_NOT_FOUND = -166, EXE_IN_USE = -167, TYPE_MISMATCH = -168 };
enum { SETTING_V1 = 12320 | 1 << 16, PROFILE_V1 = 4116 | 1 << 16, APP_V4 = 20492 | 4 << 16 };
enum { MAXP = 64, MAXA = 8, MAXS = 16, MAXF = 8, TEXT = 1024 };

typedef struct { uint32_t id, value; } setting;
typedef struct { char name[TEXT]; int napps, nset; char apps[MAXA][TEXT]; setting set[MAXS]; } profile;
typedef struct { int n; profile p[MAXP]; } db;

static char db_path[4096];
static struct { uint32_t id; int status; } fails[MAXF];
static int nfails;

void nvapi_stub_db(const char *path) { snprintf(db_path, sizeof db_path, "%s", path); }

/* UTF-16 (the API) <-> UTF-8 (the file), one code unit at a time. */
static void to8(const u16 *w, char *out, size_t max)
{
    size_t n = 0;
    for (; *w && n + 4 < max; w++) {
        unsigned c = *w;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 63)); }
        else { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
    }
    out[n] = 0;
}

static void to16(const char *s, u16 *w, size_t max)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 1 < max) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 15) << 12 | (p[0] & 63u) << 6 | (p[1] & 63u); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 31) << 6 | (p[0] & 63u); p += 1; }
        w[n++] = (u16)c;
    }
    w[n] = 0;
}

static uint32_t u32at(const void *b, size_t at) { uint32_t v; memcpy(&v, (const char *)b + at, 4); return v; }
static void put32(void *b, size_t at, uint32_t v) { memcpy((char *)b + at, &v, 4); }

static int injected(uint32_t id)
{
    for (int i = 0; i < nfails; i++) if (fails[i].id == id) return fails[i].status;
    return OK;
}
#define FAIL(id) do { int injected_status = injected(id); if (injected_status) return injected_status; } while (0)

static void load(db *d)
{
    memset(d, 0, sizeof *d);
    nfails = 0;
    FILE *f = fopen(db_path, "r");
    char line[TEXT + 32];
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        profile *p = d->n ? &d->p[d->n - 1] : NULL;
        unsigned id; long value;
        if (!strncmp(line, "profile ", 8) && d->n < MAXP) snprintf(d->p[d->n++].name, TEXT, "%s", line + 8);
        else if (!strncmp(line, "app ", 4) && p && p->napps < MAXA) snprintf(p->apps[p->napps++], TEXT, "%s", line + 4);
        else if (sscanf(line, "setting %x %ld", &id, &value) == 2 && p && p->nset < MAXS) p->set[p->nset++] = (setting){ id, (uint32_t)value };
        else if (sscanf(line, "fail %x %ld", &id, &value) == 2 && nfails < MAXF) { fails[nfails].id = id; fails[nfails++].status = (int)value; }
    }
    if (f) fclose(f);
    if (!d->n) { d->n = 1; strcpy(d->p[0].name, "Base Profile"); }
}

static int save(const db *d)
{
    char temp[4200];
    snprintf(temp, sizeof temp, "%s.tmp", db_path);
    FILE *f = fopen(temp, "w");
    if (!f) return ERR;
    for (int i = 0; i < d->n; i++) {
        fprintf(f, "profile %s\n", d->p[i].name);
        for (int a = 0; a < d->p[i].napps; a++) fprintf(f, "app %s\n", d->p[i].apps[a]);
        for (int s = 0; s < d->p[i].nset; s++) fprintf(f, "setting %08x %u\n", d->p[i].set[s].id, d->p[i].set[s].value);
    }
    for (int i = 0; i < nfails; i++) fprintf(f, "fail %08x %d\n", fails[i].id, fails[i].status);
    return fclose(f) || rename(temp, db_path) ? ERR : OK;
}

#define HANDLE(i) ((void *)(uintptr_t)(0x1000 + (i)))
static profile *find(db *d, void *h)
{
    intptr_t i = (intptr_t)(uintptr_t)h - 0x1000;
    return d && i >= 0 && i < d->n ? &d->p[i] : NULL;
}

static setting *find_setting(profile *p, uint32_t id)
{
    for (int s = 0; s < p->nset; s++) if (p->set[s].id == id) return &p->set[s];
    return NULL;
}

static const char *base_name(const char *path)
{
    const char *b = path;
    for (const char *c = path; *c; c++) if (*c == '/' || *c == '\\') b = c + 1;
    return b;
}

/* A bound executable matches the same path, or a bare file name matches the path's file name. */
static int binds(const char *bound, const char *exe, int bare)
{
    if (!bare) return !strcasecmp(bound, exe);
    return base_name(bound) == bound && !strcasecmp(bound, base_name(exe));
}

static int Initialize(void) { db *d = malloc(sizeof *d); if (d) { load(d); free(d); } FAIL(0x0150E828); return d ? OK : ERR; }
static int Unload(void) { FAIL(0xD22BDD7E); return OK; }
static int CreateSession(db **out) { FAIL(0x0694D52E); *out = calloc(1, sizeof **out); return *out ? OK : ERR; }
static int DestroySession(db *d) { FAIL(0xDAD9CFF8); free(d); return OK; }
static int LoadSettings(db *d) { FAIL(0x375DBD6B); if (!d) return BAD_HANDLE; load(d); return OK; }
static int SaveSettings(db *d) { FAIL(0xFCBC7E14); return d ? save(d) : BAD_HANDLE; }
static int GetBaseProfile(db *d, void **out) { FAIL(0xDA8466A0); *out = HANDLE(0); return d ? OK : BAD_HANDLE; }

static int FindProfileByName(db *d, const u16 *name, void **out)
{
    FAIL(0x7E4A9A0B);
    char n[TEXT];
    to8(name, n, sizeof n);
    for (int i = 0; d && i < d->n; i++) if (!strcasecmp(d->p[i].name, n)) { *out = HANDLE(i); return OK; }
    return d ? PROFILE_NOT_FOUND : BAD_HANDLE;
}

static int CreateProfile(db *d, void *info, void **out)
{
    FAIL(0xCC176068);
    if (!d) return BAD_HANDLE;
    if (u32at(info, 0) != PROFILE_V1) return BAD_VERSION;
    char n[TEXT];
    to8((const u16 *)((char *)info + 4), n, sizeof n);
    if (!*n || d->n == MAXP) return BAD_ARG;
    void *existing;
    u16 w[TEXT];
    to16(n, w, TEXT);
    if (FindProfileByName(d, w, &existing) == OK) return NAME_IN_USE;
    memset(&d->p[d->n], 0, sizeof d->p[0]);
    snprintf(d->p[d->n].name, TEXT, "%s", n);
    *out = HANDLE(d->n++);
    return OK;
}

static int GetProfileInfo(db *d, void *h, void *info)
{
    FAIL(0x61CD6FD6);
    profile *p = find(d, h);
    if (!p) return BAD_HANDLE;
    if (u32at(info, 0) != PROFILE_V1) return BAD_VERSION;
    to16(p->name, (u16 *)((char *)info + 4), 2048);
    put32(info, 4108, (uint32_t)p->napps);
    put32(info, 4112, (uint32_t)p->nset);
    return OK;
}

static int EnumProfiles(db *d, uint32_t index, void **out)
{
    FAIL(0xBC371EE0);
    if (!d) return BAD_HANDLE;
    if (index >= (uint32_t)d->n) return END;
    *out = HANDLE(index);
    return OK;
}

static void fill_app(void *app, const char *exe)
{
    memset((char *)app + 4, 0, 20492 - 4);
    to16(exe, (u16 *)((char *)app + 8), 2048);
}

static int CreateApplication(db *d, void *h, void *app)
{
    FAIL(0x4347A9DE);
    profile *p = find(d, h);
    if (!p) return BAD_HANDLE;
    if (u32at(app, 0) != APP_V4) return BAD_VERSION;
    char exe[TEXT];
    to8((const u16 *)((char *)app + 8), exe, sizeof exe);
    if (!*exe || p == &d->p[0] || p->napps == MAXA) return BAD_ARG;
    for (int i = 0; i < d->n; i++)
        for (int a = 0; a < d->p[i].napps; a++) if (binds(d->p[i].apps[a], exe, 0)) return EXE_IN_USE;
    snprintf(p->apps[p->napps++], TEXT, "%s", exe);
    return OK;
}

static int FindApplicationByName(db *d, const u16 *name, void **out, void *app)
{
    FAIL(0xEEE566B2);
    if (!d) return BAD_HANDLE;
    if (u32at(app, 0) != APP_V4) return BAD_VERSION;
    char exe[TEXT];
    to8(name, exe, sizeof exe);
    for (int bare = 0; bare < 2; bare++)
        for (int i = 0; i < d->n; i++)
            for (int a = 0; a < d->p[i].napps; a++)
                if (binds(d->p[i].apps[a], exe, bare)) { *out = HANDLE(i); fill_app(app, d->p[i].apps[a]); return OK; }
    return EXE_NOT_FOUND;
}

static int EnumApplications(db *d, void *h, uint32_t start, uint32_t *count, void *apps)
{
    FAIL(0x7FA2173A);
    profile *p = find(d, h);
    if (!p) return BAD_HANDLE;
    if (u32at(apps, 0) != APP_V4) return BAD_VERSION;
    uint32_t filled = 0;
    for (uint32_t a = start; a < (uint32_t)p->napps && filled < *count; a++, filled++)
        fill_app((char *)apps + (size_t)filled * 20492, p->apps[a]);
    *count = filled;
    return filled ? OK : END;
}

static int GetSetting(db *d, void *h, uint32_t id, void *buffer, uint32_t *extra)
{
    FAIL(0xEA99498D);
    profile *p = find(d, h);
    if (!p) return BAD_HANDLE;
    if (u32at(buffer, 0) != SETTING_V1) return BAD_VERSION;
    setting *s = find_setting(p, id);
    if (!s) return SETTING_NOT_FOUND;
    put32(buffer, 4100, id);
    put32(buffer, 4104, 0);
    put32(buffer, 8220, s->value);
    if (extra) *extra = 0;
    return OK;
}

static int SetSetting(db *d, void *h, void *buffer, uint32_t unused1, uint32_t unused2)
{
    (void)unused1; (void)unused2;
    FAIL(0x8A2CF5F5);
    profile *p = find(d, h);
    if (!p) return BAD_HANDLE;
    if (u32at(buffer, 0) != SETTING_V1) return BAD_VERSION;
    if (u32at(buffer, 4104) != 0) return TYPE_MISMATCH;
    uint32_t id = u32at(buffer, 4100);
    setting *s = find_setting(p, id);
    if (!s && p->nset == MAXS) return BAD_ARG;
    if (!s) { s = &p->set[p->nset++]; s->id = id; }
    s->value = u32at(buffer, 8220);
    return OK;
}

static int DeleteProfileSetting(db *d, void *h, uint32_t id)
{
    FAIL(0xD20D29DF);
    profile *p = find(d, h);
    if (!p) return BAD_HANDLE;
    setting *s = find_setting(p, id);
    if (!s) return SETTING_NOT_FOUND;
    *s = p->set[--p->nset];
    return OK;
}

void *nvapi_QueryInterface(uint32_t id)
{
    switch (id) {
    case 0x0150E828: return (void *)Initialize;
    case 0xD22BDD7E: return (void *)Unload;
    case 0x0694D52E: return (void *)CreateSession;
    case 0xDAD9CFF8: return (void *)DestroySession;
    case 0x375DBD6B: return (void *)LoadSettings;
    case 0xFCBC7E14: return (void *)SaveSettings;
    case 0xDA8466A0: return (void *)GetBaseProfile;
    case 0x7E4A9A0B: return (void *)FindProfileByName;
    case 0xCC176068: return (void *)CreateProfile;
    case 0x61CD6FD6: return (void *)GetProfileInfo;
    case 0xBC371EE0: return (void *)EnumProfiles;
    case 0x4347A9DE: return (void *)CreateApplication;
    case 0xEEE566B2: return (void *)FindApplicationByName;
    case 0x7FA2173A: return (void *)EnumApplications;
    case 0xEA99498D: return (void *)GetSetting;
    case 0x8A2CF5F5: return (void *)SetSetting;
    case 0xD20D29DF: return (void *)DeleteProfileSetting;
    default: return NULL;
    }
}
