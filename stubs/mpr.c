/*
 * mpr.c - a stand-in for the Windows network provider (mpr.dll) that lists the
 * hosts of the stand-in data file standin.xml.
 *
 * Mono maps DllImport("mpr.dll") to libmpr.so beside the assembly. Build:
 *     gcc -shared -fPIC -o libmpr.so mpr.c
 *
 * The data file is $OPC_STANDIN when set and non-empty, else standin.xml in the
 * folder of libmpr.so itself. It is read afresh on every WNetOpenEnum. Only
 * <Host ...> start tags count; a Host with Name="..." and Domain="..." is on the
 * network, one without a Domain is not. The tree is:
 *     "Stand-in Network"            (RESOURCEDISPLAYTYPE_NETWORK)
 *       DOMAIN                      (RESOURCEDISPLAYTYPE_DOMAIN, first-appearance order)
 *         \\NAME                    (RESOURCEDISPLAYTYPE_SERVER)
 * Strings are UTF-8 (Mono marshals LPTStr as UTF-8 on Linux).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define NO_ERROR                0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_NETPATH       53
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA         234
#define ERROR_NO_MORE_ITEMS     259
#define ERROR_NO_NETWORK        1222

#define RESOURCE_GLOBALNET          2
#define RESOURCEUSAGE_CONNECTABLE   1
#define RESOURCEUSAGE_CONTAINER     2
#define RESOURCEDISPLAYTYPE_DOMAIN  1
#define RESOURCEDISPLAYTYPE_SERVER  2
#define RESOURCEDISPLAYTYPE_NETWORK 6

static const char NETWORK_NAME[] = "Stand-in Network";

typedef struct {             /* must match WNetEnumWrapper.NetResource */
    int dwScope, dwType, dwDisplayType, dwUsage;
    char *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCE;

typedef struct { int displayType; char *remote; } Entry;
typedef struct { Entry *e; size_t n, cap, cursor; } Enum;

typedef struct { char *name, *domain; } Host;

int WNetOpenEnum(int dwScope, int dwType, int dwUsage, NETRESOURCE *lpNetResource, void **lphEnum);

/* ---- data file ---------------------------------------------------------- */

static char *read_file(void)
{
    const char *env = getenv("OPC_STANDIN");
    char *path;
    if (env && *env) {
        path = strdup(env);
    } else {
        Dl_info info;
        const char *self = "";
        if (dladdr((void *)WNetOpenEnum, &info) && info.dli_fname) self = info.dli_fname;
        const char *slash = strrchr(self, '/');
        size_t dirlen = slash ? (size_t)(slash - self + 1) : 0;
        path = malloc(dirlen + sizeof "standin.xml");
        if (path) { memcpy(path, self, dirlen); strcpy(path + dirlen, "standin.xml"); }
    }
    if (!path) return NULL;
    FILE *f = fopen(path, "rb");
    free(path);
    if (!f) return NULL;
    char *buf = NULL;
    size_t len = 0, cap = 0, got;
    do {
        if (cap - len < 4096) {
            char *nb = realloc(buf, cap = cap * 2 + 4096);
            if (!nb) { free(buf); fclose(f); return NULL; }
            buf = nb;
        }
        got = fread(buf + len, 1, cap - len - 1, f);
        len += got;
    } while (got > 0);
    int bad = ferror(f);
    fclose(f);
    if (bad) { free(buf); return NULL; }
    buf[len] = '\0';
    return buf;
}

/* Copy an attribute value, decoding the predefined XML entities. */
static char *xml_value(const char *s, size_t n)
{
    static const char *ent[][2] = { {"&amp;", "&"}, {"&lt;", "<"}, {"&gt;", ">"},
                                    {"&quot;", "\""}, {"&apos;", "'"} };
    char *out = malloc(n + 1), *o = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; ) {
        size_t k;
        for (k = 0; k < 5; k++) {
            size_t l = strlen(ent[k][0]);
            if (i + l <= n && !strncmp(s + i, ent[k][0], l)) { *o++ = ent[k][1][0]; i += l; break; }
        }
        if (k == 5) *o++ = s[i++];
    }
    *o = '\0';
    return out;
}

static int is_space(char c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n'; }

/* Parse the <Host> start tags of the text into hosts[]; returns the count. */
static size_t parse_hosts(const char *p, Host **out)
{
    Host *h = NULL;
    size_t n = 0, cap = 0;
    while ((p = strchr(p, '<')) != NULL) {
        if (!strncmp(p, "<!--", 4)) {                       /* skip comments */
            const char *end = strstr(p + 4, "-->");
            if (!end) break;
            p = end + 3;
            continue;
        }
        if (strncmp(p, "<Host", 5) || !is_space(p[5])) { p++; continue; }
        p += 5;
        char *name = NULL, *domain = NULL;
        for (;;) {                                          /* attributes up to > or /> */
            while (is_space(*p)) p++;
            if (!*p || *p == '>' || *p == '/') break;
            const char *an = p;
            while (*p && !is_space(*p) && *p != '=' && *p != '>' && *p != '/') p++;
            size_t al = (size_t)(p - an);
            while (is_space(*p)) p++;
            if (*p != '=') continue;
            p++;
            while (is_space(*p)) p++;
            if (*p != '"') continue;
            const char *v = ++p, *ve = strchr(v, '"');
            if (!ve) { p = v + strlen(v); break; }
            p = ve + 1;
            char **dst = (al == 4 && !strncmp(an, "Name", 4)) ? &name
                       : (al == 6 && !strncmp(an, "Domain", 6)) ? &domain : NULL;
            if (dst) { free(*dst); *dst = xml_value(v, (size_t)(ve - v)); }
        }
        if (name && *name && domain && *domain && n == cap) {
            Host *nh = realloc(h, (cap * 2 + 8) * sizeof *h);
            if (nh) { h = nh; cap = cap * 2 + 8; }
        }
        if (name && *name && domain && *domain && n < cap) {
            h[n].name = name; h[n].domain = domain; n++;
        } else {
            free(name); free(domain);
        }
    }
    *out = h;
    return n;
}

/* ---- enumeration handle --------------------------------------------------- */

static int add_entry(Enum *en, int displayType, const char *prefix, const char *name)
{
    for (size_t i = 0; i < en->n; i++)                      /* names are case-insensitive */
        if (!strcasecmp(en->e[i].remote + strlen(prefix), name)) return 1;
    if (en->n == en->cap) {
        Entry *ne = realloc(en->e, (en->cap = en->cap * 2 + 8) * sizeof *ne);
        if (!ne) return 0;
        en->e = ne;
    }
    char *r = malloc(strlen(prefix) + strlen(name) + 1);
    if (!r) return 0;
    strcpy(r, prefix); strcat(r, name);
    en->e[en->n].displayType = displayType;
    en->e[en->n].remote = r;
    en->n++;
    return 1;
}

int WNetCloseEnum(void *hEnum)
{
    Enum *en = hEnum;
    if (!en) return ERROR_INVALID_PARAMETER;
    for (size_t i = 0; i < en->n; i++) free(en->e[i].remote);
    free(en->e);
    free(en);
    return NO_ERROR;
}

int WNetOpenEnum(int dwScope, int dwType, int dwUsage, NETRESOURCE *lpNetResource, void **lphEnum)
{
    (void)dwScope; (void)dwType; (void)dwUsage;
    if (!lphEnum) return ERROR_INVALID_PARAMETER;
    *lphEnum = NULL;
    int level = 0;                                          /* 0: the top, above the network */
    const char *want = NULL;
    if (lpNetResource) {
        level = lpNetResource->dwDisplayType;
        want = lpNetResource->lpRemoteName ? lpNetResource->lpRemoteName : "";
        if (level != RESOURCEDISPLAYTYPE_NETWORK && level != RESOURCEDISPLAYTYPE_DOMAIN)
            return ERROR_INVALID_PARAMETER;
        if (level == RESOURCEDISPLAYTYPE_NETWORK && strcasecmp(want, NETWORK_NAME))
            return ERROR_BAD_NETPATH;
    }

    char *text = read_file();
    if (!text) return ERROR_NO_NETWORK;
    Host *h;
    size_t nh = parse_hosts(text, &h);
    free(text);

    Enum *en = calloc(1, sizeof *en);
    int ok = en != NULL, found = 0;
    if (ok && level == 0)                                   /* the top: just the network */
        ok = add_entry(en, RESOURCEDISPLAYTYPE_NETWORK, "", NETWORK_NAME);
    for (size_t i = 0; ok && level != 0 && i < nh; i++) {
        if (level == RESOURCEDISPLAYTYPE_NETWORK)
            ok = add_entry(en, RESOURCEDISPLAYTYPE_DOMAIN, "", h[i].domain);
        else if (!strcasecmp(h[i].domain, want))
            ok = found = add_entry(en, RESOURCEDISPLAYTYPE_SERVER, "\\\\", h[i].name);
    }
    for (size_t i = 0; i < nh; i++) { free(h[i].name); free(h[i].domain); }
    free(h);
    if (!ok) { if (en) WNetCloseEnum(en); return ERROR_NOT_ENOUGH_MEMORY; }
    if (level == RESOURCEDISPLAYTYPE_DOMAIN && !found) { WNetCloseEnum(en); return ERROR_BAD_NETPATH; }
    *lphEnum = en;
    return NO_ERROR;
}

int WNetEnumResource(void *hEnum, int *lpcCount, void *lpBuffer, int *lpBufferSize)
{
    Enum *en = hEnum;
    if (!en || !lpcCount || !lpBufferSize || *lpBufferSize < 0) return ERROR_INVALID_PARAMETER;
    size_t limit = *lpcCount < 0 ? (size_t)-1 : (size_t)*lpcCount;
    size_t avail = (size_t)*lpBufferSize, used = 0, k = 0;
    const size_t plen = sizeof NETWORK_NAME;
    if (en->cursor >= en->n) { *lpcCount = 0; return ERROR_NO_MORE_ITEMS; }

    /* each entry: its struct, then remote name, "" comment and provider after all structs */
    for (; k < limit && en->cursor + k < en->n; k++) {
        size_t need = sizeof(NETRESOURCE) + strlen(en->e[en->cursor + k].remote) + 1 + 1 + plen;
        if (used + need > avail) break;
        used += need;
    }
    if (k == 0) {
        if (limit == 0) return ERROR_INVALID_PARAMETER;
        *lpBufferSize = (int)(sizeof(NETRESOURCE) + strlen(en->e[en->cursor].remote) + 2 + plen);
        return ERROR_MORE_DATA;
    }
    if (!lpBuffer) return ERROR_INVALID_PARAMETER;

    NETRESOURCE *nr = lpBuffer;
    char *s = (char *)lpBuffer + k * sizeof(NETRESOURCE);
    for (size_t i = 0; i < k; i++) {
        const Entry *e = &en->e[en->cursor + i];
        size_t rl = strlen(e->remote) + 1;
        nr[i].dwScope = RESOURCE_GLOBALNET;
        nr[i].dwType = 0;
        nr[i].dwDisplayType = e->displayType;
        nr[i].dwUsage = e->displayType == RESOURCEDISPLAYTYPE_SERVER ? RESOURCEUSAGE_CONNECTABLE
                                                                     : RESOURCEUSAGE_CONTAINER;
        nr[i].lpLocalName = NULL;
        nr[i].lpRemoteName = memcpy(s, e->remote, rl); s += rl;
        nr[i].lpComment = s; *s++ = '\0';
        nr[i].lpProvider = memcpy(s, NETWORK_NAME, plen); s += plen;
    }
    en->cursor += k;
    *lpcCount = (int)k;
    return NO_ERROR;
}
