/*
 * stubs/Win32 (libwin32.so): stand-in for the Windows API that the project's C# code and native
 * helpers call (advapi32, secur32, kernel32, netapi32). It replaces Windows' account lookups,
 * name translation, logon and tokens, the DC locator, the machine's domain membership and
 * registry reads with work on the directory data file (DIRECTORY_DATA_FILE), Mono's registry
 * store (MONO_REGISTRY_PATH) and the NTLM password file (NTLM_USER_FILE).
 * Wide strings are UTF-16 (built with -fshort-wchar). The last error goes to errno, where Mono
 * reads it for SetLastError=true. Server and system names are not used: the only machine is
 * this one, and the directory data holds its domain.
 */
#include <windows.h>
#include <lm.h>
#include <dsgetdc.h>
#include <sddl.h>
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <pwd.h>
#include <stdio.h>
#include <stdlib.h>
#include <strings.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sys/utsname.h>

enum { SidTypeUser = 1, SidTypeGroup, SidTypeDomain, SidTypeAlias, SidTypeWellKnownGroup,
       SidTypeComputer = 9 };
enum { NameUnknown = 0, NameFullyQualifiedDN = 1, NameSamCompatible = 2, NameDisplay = 3,
       NameCanonical = 7, NameUserPrincipal = 8 };

#define LOCAL "WinNT://localhost"
#define LOCAL_LEN (sizeof LOCAL - 1)

/* ---- kernel32 ---- */

DWORD WINAPI GetLastError(void) { return (DWORD)errno; }
void WINAPI SetLastError(DWORD e) { errno = (int)e; }
static BOOL fail(DWORD e) { errno = (int)e; return FALSE; }

HLOCAL WINAPI LocalFree(HLOCAL h) { free(h); return NULL; }
HANDLE WINAPI GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }

int WINAPI lstrlenW(LPCWSTR s)
{
    int n = 0;
    while (s && s[n])
        n++;
    return n;
}

BOOL WINAPI IsWow64Process(HANDLE process, PBOOL wow64)
{
    struct utsname u;
    *wow64 = sizeof(void *) == 4 && uname(&u) == 0 && strcmp(u.machine, "x86_64") == 0;
    return TRUE;
}

/* ---- UTF-16 and UTF-8 ---- */

static char *to_utf8(LPCWSTR w)
{
    int n = lstrlenW(w);
    char *s, *p;
    if (!w)
        return NULL;
    s = p = malloc(n * 3 + 1);
    for (int i = 0; i < n; i++) {
        unsigned c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return s;
}

/* Writes s as UTF-16 into w if it has room for it and the null (cap units); returns the length
   in units without the null. */
static int to_utf16(const char *s, LPWSTR w, int cap)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0, need = 0;
    for (const unsigned char *q = p; *q; q++)
        need += (*q & 0xC0) != 0x80 ? (*q >= 0xF0 ? 2 : 1) : 0;
    if (!w || need >= cap)
        return need;
    while (*p) {
        unsigned c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80)
            c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            w[n++] = 0xD800 + ((c - 0x10000) >> 10);
            w[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            w[n++] = c;
        }
    }
    w[n] = 0;
    return n;
}

static LPWSTR new_wstr(const char *s)
{
    int n = to_utf16(s, NULL, 0);
    LPWSTR w = malloc((n + 1) * sizeof(WCHAR));
    to_utf16(s, w, n + 1);
    return w;
}

/* ---- the directory data file ---- */

typedef struct { const char *name, *value; } Attr;
typedef struct { const char *dn; Attr *a; int n; } Entry;
typedef struct { char *buf; Entry *e; int n; } Dir;

static void load(Dir *d)
{
    const char *path = getenv("DIRECTORY_DATA_FILE");
    FILE *f = path ? fopen(path, "rb") : NULL;
    long size;
    int cur = -1;
    memset(d, 0, sizeof *d);
    if (!f)
        return;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    d->buf = malloc(size + 1);
    d->buf[fread(d->buf, 1, size, f)] = 0;
    fclose(f);
    for (char *line = d->buf, *next; line; line = next) {
        char *colon, *value;
        size_t len;
        if ((next = strchr(line, '\n')))
            *next++ = 0;
        len = strlen(line);
        if (len && line[len - 1] == '\r')
            line[--len] = 0;
        if (!len) {
            cur = -1;
            continue;
        }
        if (line[0] == '#' || !(colon = strchr(line, ':')))
            continue;
        *colon = 0;
        for (value = colon + 1; *value == ' '; value++)
            ;
        if (!strcasecmp(line, "dn")) {
            d->e = realloc(d->e, (d->n + 1) * sizeof(Entry));
            cur = d->n++;
            d->e[cur] = (Entry){ value, NULL, 0 };
        } else if (cur >= 0) {
            Entry *e = &d->e[cur];
            e->a = realloc(e->a, (e->n + 1) * sizeof(Attr));
            e->a[e->n++] = (Attr){ line, value };
        }
    }
}

static void unload(Dir *d)
{
    for (int i = 0; i < d->n; i++)
        free(d->e[i].a);
    free(d->e);
    free(d->buf);
}

static const char *get(const Entry *e, const char *name)
{
    for (int i = 0; i < e->n; i++)
        if (!strcasecmp(e->a[i].name, name))
            return e->a[i].value;
    return NULL;
}

static int has(const Entry *e, const char *name, const char *value)
{
    for (int i = 0; i < e->n; i++)
        if (!strcasecmp(e->a[i].name, name) && !strcasecmp(e->a[i].value, value))
            return 1;
    return 0;
}

static const Entry *find_dn(const Dir *d, const char *dn)
{
    for (int i = 0; i < d->n; i++)
        if (!strcasecmp(d->e[i].dn, dn))
            return &d->e[i];
    return NULL;
}

static int is_ldap(const Entry *e)
{
    return strncasecmp(e->dn, "WinNT:", 6) && strncasecmp(e->dn, "IIS:", 4);
}

/* dn is base or an object below it */
static int dn_under(const char *dn, const char *base)
{
    size_t n = strlen(dn), m = strlen(base);
    return n == m ? !strcasecmp(dn, base) : n > m && dn[n - m - 1] == ',' && !strcasecmp(dn + n - m, base);
}

/* The domain object holding dn. */
static const Entry *domain_of(const Dir *d, const char *dn)
{
    const Entry *best = NULL;
    for (int i = 0; i < d->n; i++) {
        const Entry *e = &d->e[i];
        if (get(e, "nETBIOSName") && get(e, "dnsRoot") && dn_under(dn, e->dn)
                && (!best || strlen(e->dn) > strlen(best->dn)))
            best = e;
    }
    return best;
}

/* The domain named by its flat or DNS name; NULL: the one this machine is joined to. */
static const Entry *find_domain(const Dir *d, const char *name)
{
    if (!name) {
        const Entry *m = find_dn(d, LOCAL);
        if (!m || !(name = get(m, "domain")))
            return NULL;
    }
    for (int i = 0; i < d->n; i++)
        if (get(&d->e[i], "dnsRoot") && (has(&d->e[i], "nETBIOSName", name) || has(&d->e[i], "dnsRoot", name)))
            return &d->e[i];
    return NULL;
}

static void machine_name(char *out, size_t n)
{
    gethostname(out, n);
    out[n - 1] = 0;
    out[strcspn(out, ".")] = 0;
    for (char *p = out; *p; p++)
        *p = toupper((unsigned char)*p);
}

/* ---- accounts ---- */

typedef struct { const char *sid; char name[256], domain[256]; int use; const Entry *e; } Account;

/* Entry e as an account: this machine and its local accounts, well-known accounts (e.g.
   WinNT://NT AUTHORITY/NETWORK SERVICE), a domain, or a domain object with a sAMAccountName. */
static int account(const Dir *d, const Entry *e, Account *a)
{
    const Entry *dom;
    const char *slash;
    char machine[256];
    memset(a, 0, sizeof *a);
    a->e = e;
    if (!(a->sid = get(e, "objectSid")))
        return 0;
    machine_name(machine, sizeof machine);
    if (!strcasecmp(e->dn, LOCAL)) {
        snprintf(a->name, sizeof a->name, "%s", machine);
        snprintf(a->domain, sizeof a->domain, "%s", machine);
        a->use = SidTypeDomain;
    } else if (!strncasecmp(e->dn, LOCAL "/", LOCAL_LEN + 1)) {
        snprintf(a->name, sizeof a->name, "%s", e->dn + LOCAL_LEN + 1);
        snprintf(a->domain, sizeof a->domain, "%s", strncmp(a->sid, "S-1-5-32-", 9) ? machine : "BUILTIN");
        a->use = has(e, "objectClass", "group") ? SidTypeAlias : SidTypeUser;
    } else if (!strncasecmp(e->dn, "WinNT://", 8) && (slash = strchr(e->dn + 8, '/'))) {
        snprintf(a->name, sizeof a->name, "%s", slash + 1);
        snprintf(a->domain, sizeof a->domain, "%.*s", (int)(slash - e->dn - 8), e->dn + 8);
        a->use = SidTypeWellKnownGroup;
    } else if (is_ldap(e) && (dom = domain_of(d, e->dn))) {
        const char *sam = get(e, "sAMAccountName"), *type = get(e, "groupType");
        snprintf(a->domain, sizeof a->domain, "%s", get(dom, "nETBIOSName"));
        if (dom == e) {
            snprintf(a->name, sizeof a->name, "%s", a->domain);
            a->use = SidTypeDomain;
            return 1;
        }
        if (!sam)
            return 0;
        snprintf(a->name, sizeof a->name, "%s", sam);
        if (has(e, "objectClass", "computer"))
            a->use = SidTypeComputer;
        else if (has(e, "objectClass", "group"))
            a->use = type && (atoi(type) & 4) ? SidTypeAlias : SidTypeGroup;
        else
            a->use = SidTypeUser;
    } else {
        return 0;
    }
    return 1;
}

static int find_sid(const Dir *d, const char *sid, Account *a)
{
    for (int i = 0; i < d->n; i++)
        if (account(d, &d->e[i], a) && !strcasecmp(a->sid, sid))
            return 1;
    return 0;
}

/* DOMAIN\name, user@dns.domain, or a bare name: this machine's accounts first, then its
   domain's. */
static int find_name(const Dir *d, const char *text, Account *a)
{
    const char *bs = strchr(text, '\\'), *name = bs ? bs + 1 : text;
    const Entry *joined = NULL;
    int bare = !bs && !strchr(text, '@'), later = -1;
    if (bare)
        joined = find_domain(d, NULL);
    for (int i = 0; i < d->n; i++) {
        if (!account(d, &d->e[i], a))
            continue;
        if (!bs && !bare) {
            if (has(a->e, "userPrincipalName", text))
                return 1;
        } else if (!strcasecmp(a->name, name)) {
            if (bs && (size_t)(bs - text) == strlen(a->domain) && !strncasecmp(text, a->domain, bs - text))
                return 1;
            if (bare && !is_ldap(a->e))
                return 1;
            if (bare && later < 0 && joined && dn_under(a->e->dn, joined->dn))
                later = i;
        }
    }
    return later >= 0 && account(d, &d->e[later], a);
}

/* ---- SIDs ---- */

static DWORD sid_from_text(const char *s, BYTE *out)
{
    char *end;
    unsigned long long auth;
    int n = 0;
    if ((s[0] != 'S' && s[0] != 's') || s[1] != '-' || strtoul(s + 2, &end, 10) != 1 || *end != '-')
        return 0;
    auth = strtoull(end + 1, &end, 0);
    out[0] = 1;
    for (int i = 0; i < 6; i++)
        out[2 + i] = auth >> (8 * (5 - i));
    while (*end == '-' && n < 15) {
        const char *q = end + 1;
        DWORD v = strtoul(q, &end, 10);
        if (end == q)
            return 0;
        memcpy(out + 8 + 4 * n++, &v, 4);
    }
    if (*end)
        return 0;
    out[1] = n;
    return 8 + 4 * n;
}

static void sid_to_text(const BYTE *sid, char *out)
{
    unsigned long long auth = 0;
    for (int i = 0; i < 6; i++)
        auth = auth << 8 | sid[2 + i];
    out += sprintf(out, auth >> 32 ? "S-1-0x%012llX" : "S-1-%llu", auth);
    for (int i = 0; i < sid[1]; i++) {
        DWORD v;
        memcpy(&v, sid + 8 + 4 * i, 4);
        out += sprintf(out, "-%u", v);
    }
}

BOOL WINAPI IsValidSid(PSID sid)
{
    return sid && ((BYTE *)sid)[0] == 1 && ((BYTE *)sid)[1] <= 15;
}

DWORD WINAPI GetLengthSid(PSID sid)
{
    return 8 + 4 * ((BYTE *)sid)[1];
}

BOOL WINAPI CopySid(DWORD size, PSID dest, PSID src)
{
    if (size < GetLengthSid(src))
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(dest, src, GetLengthSid(src));
    return TRUE;
}

BOOL WINAPI AllocateAndInitializeSid(PSID_IDENTIFIER_AUTHORITY auth, BYTE count, DWORD s0, DWORD s1,
    DWORD s2, DWORD s3, DWORD s4, DWORD s5, DWORD s6, DWORD s7, PSID *sid)
{
    DWORD sub[8] = { s0, s1, s2, s3, s4, s5, s6, s7 };
    BYTE *p;
    if (count > 8)
        return fail(ERROR_INVALID_PARAMETER);
    *sid = p = malloc(8 + 4 * count);
    p[0] = 1;
    p[1] = count;
    memcpy(p + 2, auth->Value, 6);
    memcpy(p + 8, sub, 4 * count);
    return TRUE;
}

PVOID WINAPI FreeSid(PSID sid)
{
    free(sid);
    return NULL;
}

BOOL WINAPI ConvertSidToStringSidW(PSID sid, LPWSTR *text)
{
    char s[200];
    if (!IsValidSid(sid))
        return fail(ERROR_INVALID_SID);
    sid_to_text(sid, s);
    *text = new_wstr(s);
    return TRUE;
}

BOOL WINAPI ConvertStringSidToSidW(LPCWSTR text, PSID *sid)
{
    BYTE bin[68];
    char *s = to_utf8(text);
    DWORD n = s ? sid_from_text(s, bin) : 0;
    free(s);
    if (!n)
        return fail(ERROR_INVALID_SID);
    *sid = malloc(n);
    memcpy(*sid, bin, n);
    return TRUE;
}

/* ---- advapi32: account lookups ---- */

BOOL WINAPI LookupAccountNameA(LPCSTR system, LPCSTR name, PSID sid, LPDWORD cbSid, LPSTR domain,
    LPDWORD cchDomain, int *use)
{
    BYTE bin[68];
    DWORD n = 0, m;
    Account a;
    Dir d;
    load(&d);
    if (name && find_name(&d, name, &a))
        n = sid_from_text(a.sid, bin);
    unload(&d);
    if (!n)
        return fail(ERROR_NONE_MAPPED);
    m = strlen(a.domain);
    if (!sid || !domain || *cbSid < n || *cchDomain <= m) {
        *cbSid = n;
        *cchDomain = m + 1;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    memcpy(sid, bin, n);
    memcpy(domain, a.domain, m + 1);
    *cbSid = n;
    *cchDomain = m;
    *use = a.use;
    return TRUE;
}

BOOL WINAPI LookupAccountSidW(LPCWSTR system, PSID sid, LPWSTR name, LPDWORD cchName, LPWSTR domain,
    LPDWORD cchDomain, int *use)
{
    char text[200];
    DWORD n, m;
    int found;
    Account a;
    Dir d;
    if (!IsValidSid(sid))
        return fail(ERROR_INVALID_SID);
    sid_to_text(sid, text);
    load(&d);
    found = find_sid(&d, text, &a);
    unload(&d);
    if (!found)
        return fail(ERROR_NONE_MAPPED);
    n = to_utf16(a.name, NULL, 0);
    m = to_utf16(a.domain, NULL, 0);
    if (!name || !domain || *cchName <= n || *cchDomain <= m) {
        *cchName = n + 1;
        *cchDomain = m + 1;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    to_utf16(a.name, name, n + 1);
    to_utf16(a.domain, domain, m + 1);
    *cchName = n;
    *cchDomain = m;
    *use = a.use;
    return TRUE;
}

/* ---- secur32: TranslateNameW ---- */

static void append(char **p, char *end, const char *s, size_t n)
{
    while (n-- && *p < end - 1)
        *(*p)++ = *s++;
    **p = 0;
}

/* corp.example.com/OU/Name: the RDN values above the domain, top down, unescaped. */
static int canonical(const char *dn, const Entry *dom, char *out, size_t size)
{
    const char *rdn[64], *root = get(dom, "dnsRoot");
    char *p = out, *end = out + size;
    size_t len = strlen(dn) - strlen(dom->dn);
    int k = 0, start = 1;
    append(&p, end, root, strlen(root));
    append(&p, end, "/", 1);
    for (size_t i = 0; i + 1 < len && k < 64; i++) {
        if (start)
            rdn[k++] = dn + i;
        start = dn[i] == ',';
        if (dn[i] == '\\')
            i++;
    }
    while (k--) {
        const char *v = strchr(rdn[k], '=');
        for (v = v ? v + 1 : rdn[k]; v < dn + len - 1 && *v != ','; v++) {
            if (*v == '\\')
                v++;
            if (*v == '/')
                append(&p, end, "\\", 1);
            append(&p, end, v, 1);
        }
        if (k)
            append(&p, end, "/", 1);
    }
    return 1;
}

static int format_name(const Dir *d, const Entry *e, int format, char *out, size_t size)
{
    const Entry *dom = is_ldap(e) ? domain_of(d, e->dn) : NULL;
    const char *v = NULL;
    if (!dom)
        return 0;
    switch (format) {
    case NameFullyQualifiedDN:
        v = e->dn;
        break;
    case NameSamCompatible:
        if (dom != e && !(v = get(e, "sAMAccountName")))
            return 0;
        snprintf(out, size, "%s\\%s", get(dom, "nETBIOSName"), dom == e ? "" : v);
        return 1;
    case NameDisplay:
        v = get(e, "displayName");
        break;
    case NameUserPrincipal:
        v = get(e, "userPrincipalName");
        break;
    case NameCanonical:
        return canonical(e->dn, dom, out, size);
    }
    if (!v)
        return 0;
    snprintf(out, size, "%s", v);
    return 1;
}

/* The one object with this name in this format; Unknown tries DN, UPN, SAM, canonical,
   display name. */
static const Entry *find_object(const Dir *d, const char *name, int format)
{
    static const int unknown[] = { NameFullyQualifiedDN, NameUserPrincipal, NameSamCompatible,
                                   NameCanonical, NameDisplay };
    const Entry *found = NULL;
    char buf[1024];
    if (format == NameUnknown) {
        for (int i = 0; i < 5; i++)
            if ((found = find_object(d, name, unknown[i])))
                return found;
        return NULL;
    }
    for (int i = 0; i < d->n; i++) {
        if (format_name(d, &d->e[i], format, buf, sizeof buf) && !strcasecmp(buf, name)) {
            if (found)
                return NULL;
            found = &d->e[i];
        }
    }
    return found;
}

BOOL WINAPI TranslateNameW(LPCWSTR name, int inFormat, int outFormat, LPWSTR out, ULONG *size)
{
    static const int formats[] = { NameFullyQualifiedDN, NameSamCompatible, NameDisplay,
                                   NameCanonical, NameUserPrincipal };
    char *in = to_utf8(name), result[1024];
    const Entry *e;
    int found = 0, supported = 0;
    ULONG n;
    Dir d;
    for (int i = 0; i < 5; i++)
        supported |= (inFormat == formats[i]) | (outFormat == formats[i]) << 1;
    if (!in || !(supported & 2) || (!(supported & 1) && inFormat != NameUnknown)) {
        free(in);
        return fail(ERROR_INVALID_PARAMETER);
    }
    load(&d);
    e = find_object(&d, in, inFormat);
    found = e && format_name(&d, e, outFormat, result, sizeof result);
    unload(&d);
    free(in);
    if (!found)
        return fail(ERROR_NONE_MAPPED);
    n = to_utf16(result, NULL, 0) + 1;
    if (!out || *size < n) {
        *size = n;
        return fail(ERROR_INSUFFICIENT_BUFFER);
    }
    to_utf16(result, out, n);
    *size = n;
    return TRUE;
}

/* ---- tokens ---- */

typedef struct Token { struct Token *next; char account[512]; } Token;
static Token *tokens;
static pthread_mutex_t token_lock = PTHREAD_MUTEX_INITIALIZER;

static HANDLE new_token(const char *account)
{
    Token *t = malloc(sizeof *t);
    snprintf(t->account, sizeof t->account, "%s", account);
    pthread_mutex_lock(&token_lock);
    t->next = tokens;
    tokens = t;
    pthread_mutex_unlock(&token_lock);
    return t;
}

/* The account a token stands for. A handle is a token from LogonUser or DuplicateToken, or else,
   as Mono's WindowsIdentity.Token is on Linux, a uid (the Linux account named like the Windows
   one, e.g. CORP\gmpsvc); NULL is this process's own. */
static int token_account(HANDLE h, char *out, size_t size)
{
    struct passwd pw, *found = NULL;
    char buf[4096];
    pthread_mutex_lock(&token_lock);
    for (Token *t = tokens; t; t = t->next) {
        if (t == h) {
            snprintf(out, size, "%s", t->account);
            pthread_mutex_unlock(&token_lock);
            return 1;
        }
    }
    pthread_mutex_unlock(&token_lock);
    if ((uintptr_t)h > 0xFFFFFFFFu)
        return 0;
    getpwuid_r(h ? (uid_t)(uintptr_t)h : geteuid(), &pw, buf, sizeof buf, &found);
    if (found)
        snprintf(out, size, "%s", found->pw_name);
    return found != NULL;
}

BOOL WINAPI CloseHandle(HANDLE h)
{
    pthread_mutex_lock(&token_lock);
    for (Token **t = &tokens; *t; t = &(*t)->next) {
        if (*t == h) {
            *t = (*t)->next;
            pthread_mutex_unlock(&token_lock);
            free(h);
            return TRUE;
        }
    }
    pthread_mutex_unlock(&token_lock);
    return fail(ERROR_INVALID_HANDLE);
}

BOOL WINAPI DuplicateToken(HANDLE h, SECURITY_IMPERSONATION_LEVEL level, PHANDLE dup)
{
    char account[512];
    if (!token_account(h, account, sizeof account))
        return fail(ERROR_INVALID_HANDLE);
    *dup = new_token(account);
    return TRUE;
}

static int in_list(const char **list, int n, const char *s)
{
    for (int i = 0; i < n; i++)
        if (!strcasecmp(list[i], s))
            return 1;
    return 0;
}

/* Whether sid is among the token's: its user's, Everyone, Authenticated Users, the user's
   primary group, the domain groups holding the user (nested, through member DNs) and the local
   groups holding any of these (through member SIDs). */
static int token_has(const Dir *d, const char *user, const char *sid)
{
    const char **sids = malloc((d->n + 4) * sizeof *sids), **dns = malloc((d->n + 2) * sizeof *dns);
    const char *primary;
    const Entry *dom;
    char *in = calloc(d->n + 1, 1), primarySid[200];
    int ns = 0, nd = 0, changed = 1, result;
    Account a;
    if (find_name(d, user, &a)) {
        sids[ns++] = a.sid;
        sids[ns++] = "S-1-1-0";
        sids[ns++] = "S-1-5-11";
        dns[nd++] = a.e->dn;
        if ((primary = get(a.e, "primaryGroupID")) && (dom = domain_of(d, a.e->dn)) && get(dom, "objectSid")) {
            snprintf(primarySid, sizeof primarySid, "%s-%s", get(dom, "objectSid"), primary);
            for (int i = 0; i < d->n; i++)
                if (has(&d->e[i], "objectSid", primarySid)) {
                    in[i] = 1;
                    dns[nd++] = d->e[i].dn;
                    break;
                }
            sids[ns++] = primarySid;
        }
    }
    while (ns && changed) {
        changed = 0;
        for (int i = 0; i < d->n; i++) {
            const Entry *g = &d->e[i];
            const char *gsid = get(g, "objectSid");
            int local = !strncasecmp(g->dn, LOCAL "/", LOCAL_LEN + 1);
            if (in[i] || !gsid || !has(g, "objectClass", "group"))
                continue;
            for (int j = 0; j < g->n && !in[i]; j++) {
                if (strcasecmp(g->a[j].name, "member")
                        || !(local ? in_list(sids, ns, g->a[j].value) : in_list(dns, nd, g->a[j].value)))
                    continue;
                in[i] = changed = 1;
                sids[ns++] = gsid;
                if (!local)
                    dns[nd++] = g->dn;
            }
        }
    }
    result = in_list(sids, ns, sid);
    free(sids);
    free(dns);
    free(in);
    return result;
}

BOOL WINAPI CheckTokenMembership(HANDLE h, PSID sid, PBOOL member)
{
    char account[512], text[200];
    Dir d;
    if (!token_account(h, account, sizeof account))
        return fail(ERROR_INVALID_HANDLE);
    if (!IsValidSid(sid))
        return fail(ERROR_INVALID_SID);
    sid_to_text(sid, text);
    load(&d);
    *member = token_has(&d, account, text);
    unload(&d);
    return TRUE;
}

/* ---- advapi32: LogonUser, against NTLM_USER_FILE (DOMAIN:user:password lines) ---- */

static BOOL logon(const char *user, const char *domain, const char *password, PHANDLE token)
{
    const char *path = getenv("NTLM_USER_FILE");
    FILE *f = path && user && domain && password ? fopen(path, "r") : NULL;
    char line[1024], account[512];
    int ok = 0;
    while (f && !ok && fgets(line, sizeof line, f)) {
        char *u = strchr(line, ':'), *p = u ? strchr(u + 1, ':') : NULL;
        if (!p)
            continue;
        line[strcspn(line, "\r\n")] = 0;
        *u++ = 0;
        *p++ = 0;
        ok = (!*line || !strcasecmp(line, domain)) && !strcasecmp(u, user) && !strcmp(p, password);
    }
    if (f)
        fclose(f);
    if (!ok)
        return fail(ERROR_LOGON_FAILURE);
    snprintf(account, sizeof account, "%s\\%s", domain, user);
    *token = new_token(account);
    return TRUE;
}

BOOL WINAPI LogonUserA(LPCSTR user, LPCSTR domain, LPCSTR password, DWORD type, DWORD provider, PHANDLE token)
{
    return logon(user, domain, password, token);
}

BOOL WINAPI LogonUserW(LPCWSTR user, LPCWSTR domain, LPCWSTR password, DWORD type, DWORD provider, PHANDLE token)
{
    char *u = to_utf8(user), *d = to_utf8(domain), *p = to_utf8(password);
    BOOL ok = logon(u, d, p, token);
    DWORD e = GetLastError();
    free(u);
    free(d);
    free(p);
    SetLastError(e);
    return ok;
}

/* ---- netapi32: domain membership and the DC locator ---- */

NET_API_STATUS WINAPI NetApiBufferFree(LPVOID buffer)
{
    free(buffer);
    return NERR_Success;
}

NET_API_STATUS WINAPI NetGetJoinInformation(LPCWSTR server, LPWSTR *name, PNETSETUP_JOIN_STATUS type)
{
    const Entry *m;
    const char *domain;
    Dir d;
    load(&d);
    m = find_dn(&d, LOCAL);
    domain = m ? get(m, "domain") : NULL;
    *type = domain ? NetSetupDomainName : NetSetupWorkgroupName;
    *name = new_wstr(domain ? domain : "WORKGROUP");
    unload(&d);
    return NERR_Success;
}

/* The domain's DC is the first computer object under OU=Domain Controllers with a dNSHostName. */
DWORD WINAPI DsGetDcNameW(LPCWSTR computer, LPCWSTR domain, GUID *guid, LPCWSTR site, ULONG flags,
    PDOMAIN_CONTROLLER_INFOW *info)
{
    char *name = to_utf8(domain), ou[1024], dc[300];
    const Entry *dom, *host = NULL;
    DWORD result = ERROR_NO_SUCH_DOMAIN;
    Dir d;
    load(&d);
    if ((dom = find_domain(&d, name))) {
        snprintf(ou, sizeof ou, "OU=Domain Controllers,%s", dom->dn);
        for (int i = 0; i < d.n && !host; i++)
            if (has(&d.e[i], "objectClass", "computer") && get(&d.e[i], "dNSHostName") && dn_under(d.e[i].dn, ou))
                host = &d.e[i];
    }
    if (host) {
        int flat = (flags & DS_RETURN_FLAT_NAME) != 0;
        const char *dname = get(dom, flat ? "nETBIOSName" : "dnsRoot"), *forest = get(dom, "dnsRoot");
        int n1, n2, n3;
        PDOMAIN_CONTROLLER_INFOW p;
        snprintf(dc, sizeof dc, "\\\\%s", get(host, "dNSHostName"));
        if (flat) {
            dc[strcspn(dc, ".")] = 0;
            for (char *c = dc; *c; c++)
                *c = toupper((unsigned char)*c);
        }
        n1 = to_utf16(dc, NULL, 0) + 1;
        n2 = to_utf16(dname, NULL, 0) + 1;
        n3 = to_utf16(forest, NULL, 0) + 1;
        p = calloc(1, sizeof *p + (n1 + n2 + n3) * sizeof(WCHAR));
        p->DomainControllerName = p->DomainControllerAddress = (LPWSTR)(p + 1);
        p->DomainControllerAddressType = DS_NETBIOS_ADDRESS;
        p->DomainName = p->DomainControllerName + n1;
        p->DnsForestName = p->DomainName + n2;
        to_utf16(dc, p->DomainControllerName, n1);
        to_utf16(dname, p->DomainName, n2);
        to_utf16(forest, p->DnsForestName, n3);
        *info = p;
        result = ERROR_SUCCESS;
    }
    unload(&d);
    free(name);
    return result;
}

/* ---- advapi32: registry reads from Mono's store ---- */
/* $MONO_REGISTRY_PATH/LocalMachine/<key path in lower case>/values.xml, as Mono writes it:
   <value name="N"\ntype="string">text</value>, XML-escaped. */

struct HKEY__ { char path[4096]; };
#define PREDEFINED(key) ((uintptr_t)(key) - 0x80000000u < 0x100u)

LSTATUS WINAPI RegOpenKeyExW(HKEY key, LPCWSTR subKey, DWORD options, REGSAM sam, PHKEY result)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char *sub = to_utf8(subKey);
    struct HKEY__ *k;
    struct stat st;
    size_t n;
    if (key == HKEY_LOCAL_MACHINE ? !root : PREDEFINED(key)) {
        free(sub);
        return ERROR_FILE_NOT_FOUND;
    }
    k = malloc(sizeof *k);
    if (key == HKEY_LOCAL_MACHINE)
        n = snprintf(k->path, sizeof k->path, "%s/LocalMachine", root);
    else
        n = snprintf(k->path, sizeof k->path, "%s", key->path);
    snprintf(k->path + n, sizeof k->path - n, "/%s", sub ? sub : "");
    for (char *p = k->path + n; *p; p++)
        *p = *p == '\\' ? '/' : tolower((unsigned char)*p);
    free(sub);
    if (stat(k->path, &st) || !S_ISDIR(st.st_mode)) {
        free(k);
        return ERROR_FILE_NOT_FOUND;
    }
    *result = k;
    return ERROR_SUCCESS;
}

LSTATUS WINAPI RegCloseKey(HKEY key)
{
    if (!PREDEFINED(key))
        free(key);
    return ERROR_SUCCESS;
}

static void xml_unescape(char *s)
{
    static const char *names[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" }, chars[] = "&<>\"'";
    char *out = s;
    while (*s) {
        int i = 0;
        while (i < 5 && strncmp(s, names[i], strlen(names[i])))
            i++;
        *out++ = i < 5 ? chars[i] : *s;
        s += i < 5 ? strlen(names[i]) : 1;
    }
    *out = 0;
}

/* Copies the unescaped value of attribute attr in the tag text to out; "" if absent. */
static char *xml_attr(const char *tag, const char *attr, char *out, size_t size)
{
    char pattern[64];
    const char *v, *end;
    snprintf(pattern, sizeof pattern, "%s=\"", attr);
    for (v = tag; (v = strstr(v, pattern)); v++)
        if (v == tag || isspace((unsigned char)v[-1]))
            break;
    *out = 0;
    if (v && (end = strchr(v += strlen(pattern), '"')))
        snprintf(out, size, "%.*s", (int)(end - v), v);
    xml_unescape(out);
    return out;
}

LSTATUS WINAPI RegQueryValueExW(HKEY key, LPCWSTR valueName, LPDWORD reserved, LPDWORD type, LPBYTE data,
    LPDWORD cbData)
{
    char path[4200], *buf, *want = to_utf8(valueName ? valueName : L"");
    LSTATUS result = ERROR_FILE_NOT_FOUND;
    FILE *f;
    long size;
    if (!PREDEFINED(key))
        snprintf(path, sizeof path, "%s/values.xml", key->path);
    if (PREDEFINED(key) || !(f = fopen(path, "rb"))) {
        free(want);
        return ERROR_FILE_NOT_FOUND;
    }
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    buf = malloc(size + 1);
    buf[fread(buf, 1, size, f)] = 0;
    fclose(f);
    for (char *p = buf, *end; (p = strstr(p, "<value")) && (end = strchr(p, '>')); p = end + 1) {
        int empty = end[-1] == '/';
        char *text = end + 1, *close, name[1024], kind[32];
        DWORD t, n;
        *end = 0;
        if (strcasecmp(xml_attr(p, "name", name, sizeof name), want))
            continue;
        xml_attr(p, "type", kind, sizeof kind);
        if (empty)
            text = end;
        else if ((close = strstr(text, "</value>")))
            *close = 0;
        t = !strcmp(kind, "string") ? REG_SZ : !strcmp(kind, "expand") ? REG_EXPAND_SZ : 0;
        if (!t) {
            result = ERROR_UNSUPPORTED_TYPE;
            break;
        }
        xml_unescape(text);
        n = (to_utf16(text, NULL, 0) + 1) * sizeof(WCHAR);
        if (type)
            *type = t;
        result = ERROR_SUCCESS;
        if (data && *cbData < n)
            result = ERROR_MORE_DATA;
        else if (data)
            to_utf16(text, (LPWSTR)data, n / sizeof(WCHAR));
        *cbData = n;
        break;
    }
    free(buf);
    free(want);
    return result;
}
