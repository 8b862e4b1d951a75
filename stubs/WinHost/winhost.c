/*
 * Stand-in for the Windows host's native functions (user32, kernel32, advapi32 and DWNetSet.dll)
 * on Linux under Mono. Built from this source by Launcher.csproj; not part of the product.
 *  - INI files: GetPrivateProfileStringW / WritePrivateProfileStringW on real files (UTF-8).
 *  - Registry reads from the store Mono's Microsoft.Win32.Registry writes
 *    (~/.mono/registry/CurrentUser, /etc/mono/registry/LocalMachine, lower-cased key names,
 *    values.xml), so one setting serves managed and native readers.
 *  - GetProxyInfo from the HKCU proxy key (UseFlag, Address, Port, User, Password).
 *  - Window functions: plain stand-ins (there are no Win32 windows here).
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar16;

/* ---------- UTF-16 <-> UTF-8 ---------- */

static char *to_utf8(const wchar16 *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* Copies UTF-8 text into a UTF-16 buffer of size chars (NUL included); returns chars written. */
static size_t from_utf8(const char *s, wchar16 *out, size_t size)
{
    size_t n = 0;
    if (!out || size == 0) return 0;
    while (*s && n + 1 < size) {
        uint32_t c = (unsigned char)*s++;
        if (c >= 0xF0) { c = (c & 0x07) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= (*s++ & 0x3F); }
        else if (c >= 0xE0) { c = (c & 0x0F) << 12; c |= (*s++ & 0x3F) << 6; c |= (*s++ & 0x3F); }
        else if (c >= 0xC0) { c = (c & 0x1F) << 6; c |= (*s++ & 0x3F); }
        if (c >= 0x10000) {
            if (n + 2 >= size) break;
            c -= 0x10000;
            out[n++] = 0xD800 + (c >> 10);
            out[n++] = 0xDC00 + (c & 0x3FF);
        } else {
            out[n++] = (wchar16)c;
        }
    }
    out[n] = 0;
    return n;
}

static size_t utf16_length(const char *s)
{
    size_t n = 0;
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if ((c & 0xC0) != 0x80) n += (c >= 0xF0) ? 2 : 1;
    }
    return n;
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long len = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *buf = malloc(len + 1);
    size_t got = fread(buf, 1, len, f);
    buf[got] = 0;
    fclose(f);
    return buf;
}

static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

/* ---------- kernel32: INI files ---------- */

/* Finds key in [section]; returns a malloc'd value or NULL. */
static char *ini_lookup(const char *text, const char *section, const char *key)
{
    char *copy = strdup(text), *save = NULL, *result = NULL;
    int in_section = 0;
    for (char *line = strtok_r(copy, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        char *t = trim(line);
        if (*t == '[') {
            char *end = strchr(t, ']');
            if (end) *end = 0;
            in_section = strcasecmp(t + 1, section) == 0;
        } else if (in_section) {
            char *eq = strchr(t, '=');
            if (!eq) continue;
            *eq = 0;
            if (strcasecmp(trim(t), key) == 0) { result = strdup(trim(eq + 1)); break; }
        }
    }
    free(copy);
    return result;
}

uint32_t GetPrivateProfileStringW(const wchar16 *app, const wchar16 *key, const wchar16 *def,
                                  wchar16 *out, uint32_t size, const wchar16 *file)
{
    char *a = to_utf8(app), *k = to_utf8(key), *d = to_utf8(def), *f = to_utf8(file);
    char *text = f ? read_file(f) : NULL, *value = NULL;
    if (text && a && k) value = ini_lookup(text, a, k);
    size_t n = from_utf8(value ? value : (d ? d : ""), out, size);
    free(a); free(k); free(d); free(f); free(text); free(value);
    return (uint32_t)n;
}

static void append_entry(char *out, const char *key, const char *value)
{
    strcat(out, key); strcat(out, "="); strcat(out, value); strcat(out, "\n");
}

/* Sets key=value in [section] (the callers never delete a key or a section). */
int WritePrivateProfileStringW(const wchar16 *app, const wchar16 *key, const wchar16 *value, const wchar16 *file)
{
    char *a = to_utf8(app), *k = to_utf8(key), *v = to_utf8(value), *f = to_utf8(file);
    if (!a || !k || !v || !f) { free(a); free(k); free(v); free(f); return 0; }
    char *text = read_file(f);
    if (!text) text = strdup("");
    char *out = malloc(strlen(text) + strlen(k) + strlen(v) + strlen(a) + 16), *save = NULL;
    out[0] = 0;
    int in_section = 0, found_section = 0, written = 0;
    for (char *line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        char *copy = strdup(line), *t = trim(copy);
        int replaced = 0;
        if (*t == '[') {
            if (in_section && !written) { append_entry(out, k, v); written = 1; }
            char *end = strchr(t, ']');
            if (end) *end = 0;
            in_section = strcasecmp(t + 1, a) == 0;
            found_section |= in_section;
        } else if (in_section) {
            char *eq = strchr(t, '=');
            if (eq) { *eq = 0; }
            if (eq && strcasecmp(trim(t), k) == 0) {
                if (!written) append_entry(out, k, v);
                written = replaced = 1;
            }
        }
        free(copy);
        if (!replaced) { strcat(out, line); strcat(out, "\n"); }
    }
    if (!written) {
        if (!found_section) { strcat(out, "["); strcat(out, a); strcat(out, "]\n"); }
        append_entry(out, k, v);
    }
    FILE *fp = fopen(f, "wb");
    int ok = fp != NULL;
    if (fp) { fputs(out, fp); fclose(fp); }
    free(a); free(k); free(v); free(f); free(text); free(out);
    return ok;
}

/* ---------- advapi32: registry reads from Mono's store ---------- */

#define HKEY_CURRENT_USER 0x80000001u
#define HKEY_LOCAL_MACHINE 0x80000002u
#define REG_SZ 1
#define REG_DWORD 4
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MORE_DATA 234

static char *root_dir(uintptr_t hkey)
{
    char buf[4096];
    if ((uint32_t)hkey == HKEY_CURRENT_USER) {
        const char *home = getenv("HOME");
        snprintf(buf, sizeof buf, "%s/.mono/registry/CurrentUser", home ? home : "");
    } else if ((uint32_t)hkey == HKEY_LOCAL_MACHINE) {
        snprintf(buf, sizeof buf, "/etc/mono/registry/LocalMachine");
    } else {
        /* an opened key: its handle is its folder */
        return strdup((const char *)hkey);
    }
    return strdup(buf);
}

static char *key_dir(uintptr_t hkey, const char *subkey)
{
    char *root = root_dir(hkey);
    size_t len = strlen(root) + (subkey ? strlen(subkey) : 0) + 2;
    char *dir = malloc(len);
    strcpy(dir, root);
    free(root);
    if (subkey && *subkey) {
        char *p = dir + strlen(dir);
        *p++ = '/';
        for (const char *s = subkey; *s; s++) *p++ = (*s == '\\') ? '/' : (char)tolower((unsigned char)*s);
        *p = 0;
    }
    return dir;
}

int RegOpenKeyExW(uintptr_t hkey, const wchar16 *subkey, int options, int sam, uintptr_t *result)
{
    (void)options; (void)sam;
    char *s = to_utf8(subkey), *dir = key_dir(hkey, s);
    struct stat st;
    free(s);
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) { free(dir); return ERROR_FILE_NOT_FOUND; }
    *result = (uintptr_t)dir;
    return ERROR_SUCCESS;
}

int RegCloseKey(uintptr_t hkey)
{
    if ((uint32_t)hkey != HKEY_CURRENT_USER && (uint32_t)hkey != HKEY_LOCAL_MACHINE) free((void *)hkey);
    return ERROR_SUCCESS;
}

static void xml_unescape(char *s)
{
    static const char *names[] = { "&amp;", "&lt;", "&gt;", "&quot;", "&apos;" };
    static const char chars[] = { '&', '<', '>', '"', '\'' };
    char *w = s;
    while (*s) {
        int done = 0;
        for (int i = 0; i < 5 && *s == '&'; i++) {
            size_t n = strlen(names[i]);
            if (strncmp(s, names[i], n) == 0) { *w++ = chars[i]; s += n; done = 1; break; }
        }
        if (!done) *w++ = *s++;
    }
    *w = 0;
}

/* Reads value name from <dir>/values.xml; sets type ("string", "int", ...) and returns the text. */
static char *read_value(const char *dir, const char *name, char *type, size_t typelen)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/values.xml", dir);
    char *text = read_file(path), *result = NULL;
    if (!text) return NULL;
    char pattern[1024];
    snprintf(pattern, sizeof pattern, "name=\"%s\"", name);
    for (char *p = strstr(text, "<value"); p; p = strstr(p + 1, "<value")) {
        char *close = strchr(p, '>');
        if (!close) break;
        *close = 0;
        char *hit = strcasestr(p, pattern);
        char *t = strstr(p, "type=\"");
        if (hit && t) {
            t += 6;
            size_t n = strcspn(t, "\"");
            if (n >= typelen) n = typelen - 1;
            memcpy(type, t, n);
            type[n] = 0;
            /* an empty value is written as <value ... /> */
            char *end = close[-1] == '/' ? close + 1 : strstr(close + 1, "</value>");
            if (end) *end = 0;
            result = strdup(close + 1);
            xml_unescape(result);
            break;
        }
        *close = '>';
    }
    free(text);
    return result;
}

/* One export serves both managed forms (StringBuilder or ref int): the data kind follows the type. */
int RegQueryValueExW(uintptr_t hkey, const wchar16 *name, void *reserved, int *type, void *data, int *size)
{
    (void)reserved;
    char *n = to_utf8(name), t[32] = "";
    char *value = read_value((const char *)hkey, n ? n : "", t, sizeof t);
    free(n);
    if (!value) return ERROR_FILE_NOT_FOUND;
    int rc = ERROR_SUCCESS;
    if (strcmp(t, "int") == 0) {
        if (type) *type = REG_DWORD;
        if (data) *(int *)data = atoi(value);
        if (size) *size = 4;
    } else {
        int needed = (int)(utf16_length(value) + 1) * 2;
        if (type) *type = REG_SZ;
        if (data && size && *size < needed) rc = ERROR_MORE_DATA;
        else if (data) from_utf8(value, (wchar16 *)data, needed / 2);
        if (size) *size = needed;
    }
    free(value);
    return rc;
}

/* ---------- DWNetSet.dll: proxy settings ---------- */

#define PROXY_KEY "software/dravonor/docuworks/settings/proxy"

int GetProxyInfo(int *use_flag, wchar16 *host, int *port, wchar16 *user, wchar16 *password)
{
    char *dir = key_dir(HKEY_CURRENT_USER, NULL), path[4096], t[32];
    snprintf(path, sizeof path, "%s/%s", dir, PROXY_KEY);
    free(dir);
    struct stat st;
    if (stat(path, &st) != 0) return 1;
    const char *names[] = { "UseFlag", "Address", "Port", "User", "Password" };
    char *v[5];
    for (int i = 0; i < 5; i++) v[i] = read_value(path, names[i], t, sizeof t);
    *use_flag = v[0] ? atoi(v[0]) != 0 : 0;
    from_utf8(v[1] ? v[1] : "", host, 2048);
    *port = v[2] ? atoi(v[2]) : 0;
    from_utf8(v[3] ? v[3] : "", user, 255);
    from_utf8(v[4] ? v[4] : "", password, 255);
    for (int i = 0; i < 5; i++) free(v[i]);
    return 0;
}

/* ---------- user32: plain stand-ins ---------- */

int SetWindowPos(void *hwnd, int after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

/* There are no Win32 windows to enumerate. */
int EnumWindows(void *callback, int lparam) { (void)callback; (void)lparam; return 1; }
void *GetParent(void *hwnd) { (void)hwnd; return NULL; }
int SetForegroundWindow(void *hwnd) { (void)hwnd; return 1; }
void *GetForegroundWindow(void) { return NULL; }
