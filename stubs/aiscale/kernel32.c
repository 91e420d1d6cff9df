/*
 * Stand-in for kernel32.dll (Windows) as TalraNix.AiScale.Host calls it: LoadLibraryExW, GetProcAddress,
 * SetDllDirectoryW and SetCurrentDirectoryW, so that the host loads the scale SDK stand-ins under Mono on Linux.
 * Built as libkernel32.so; Mono finds it beside the host exe or on LD_LIBRARY_PATH.
 * Strings marked W arrive as UTF-16 (Mono marshals CharSet.Unicode so on Linux); errors are left in errno as the
 * Win32 error codes the host reads back with Marshal.GetLastWin32Error().
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_BAD_EXE_FORMAT 193

static char *g_dll_dir;

/* UTF-16 (host byte order) to a newly allocated UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    char *r;
    if (s == NULL) return NULL;
    while (s[n]) n++;
    r = malloc(n * 3 + 1);
    if (r == NULL) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) r[o++] = (char)c;
        else if (c < 0x800) { r[o++] = (char)(0xC0 | (c >> 6)); r[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            r[o++] = (char)(0xE0 | (c >> 12)); r[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            r[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            r[o++] = (char)(0xF0 | (c >> 18)); r[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            r[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); r[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    r[o] = 0;
    return r;
}

/* Loads the named library. A bare name is looked for in the SetDllDirectoryW folder first; flags are not used. */
void *LoadLibraryExW(const uint16_t *path, void *hFile, uint32_t flags)
{
    char *p = utf16_to_utf8(path);
    void *h = NULL;
    int err = ERROR_MOD_NOT_FOUND;
    (void)hFile; (void)flags;
    if (p != NULL && p[0] != 0) {
        if (strchr(p, '/') == NULL && g_dll_dir != NULL) {
            size_t len = strlen(g_dll_dir) + strlen(p) + 2;
            char *full = malloc(len);
            if (full != NULL) {
                strcpy(full, g_dll_dir); strcat(full, "/"); strcat(full, p);
                if (access(full, F_OK) == 0) { free(p); p = full; }
                else free(full);
            }
        }
        if (strchr(p, '/') != NULL && access(p, F_OK) != 0)
            err = ERROR_MOD_NOT_FOUND;
        else if ((h = dlopen(p, RTLD_NOW | RTLD_LOCAL)) == NULL)
            err = strchr(p, '/') != NULL ? ERROR_BAD_EXE_FORMAT : ERROR_MOD_NOT_FOUND;
    }
    free(p);
    if (h == NULL) errno = err;
    return h;
}

/* Resolves an export. Names that can't be ELF symbols (MSVC-mangled C++ names) are looked up with every character
   other than [A-Za-z0-9_] turned into '_'. */
void *GetProcAddress(void *h, const char *name)
{
    void *f;
    char *m;
    int changed = 0;
    if (h == NULL || name == NULL) { errno = ERROR_PROC_NOT_FOUND; return NULL; }
    f = dlsym(h, name);
    if (f != NULL) return f;
    m = strdup(name);
    if (m == NULL) { errno = ERROR_PROC_NOT_FOUND; return NULL; }
    for (char *c = m; *c; c++) {
        if (!((*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || (*c >= '0' && *c <= '9') || *c == '_')) {
            *c = '_';
            changed = 1;
        }
    }
    if (changed) f = dlsym(h, m);
    free(m);
    if (f == NULL) errno = ERROR_PROC_NOT_FOUND;
    return f;
}

/* Sets (or with NULL clears) the folder LoadLibraryExW searches for bare names. */
int SetDllDirectoryW(const uint16_t *path)
{
    free(g_dll_dir);
    g_dll_dir = path != NULL && path[0] != 0 ? utf16_to_utf8(path) : NULL;
    return 1;
}

int SetCurrentDirectoryW(const uint16_t *path)
{
    char *p = utf16_to_utf8(path);
    int ok = p != NULL && chdir(p) == 0;
    free(p);
    return ok;
}
