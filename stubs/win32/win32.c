/*
 * Stand-in for Windows, for running the programs under Mono on Linux. Not part of the product.
 *
 * 1. user32: a desktop with one top-level window that has no child controls, so window searches
 *    find no button and callers keep polling until the installer they started has exited.
 * 2. kernel32: GetPrivateProfileString / WritePrivateProfileString on real INI files.
 * 3. Windows paths (loaded with LD_PRELOAD): every path that reaches the file system calls below
 *    has '\' turned into '/'. A drive path "X:\..." (also after a prefix that Mono's GetFullPath
 *    put before it) is placed under $KD_DRIVES/x/, and so is "/Program Files...", which is what
 *    Mono's process start leaves of "C:\Program Files...". mkdir of such a path makes every
 *    missing folder, as Windows' CreateDirectory does for the .NET callers.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <sys/time.h>
#include <sys/types.h>
#include <unistd.h>
#include <utime.h>

/* ---------- Windows paths ---------- */

/* Returns path itself when it has no '\' (and is not a Windows folder that Mono's process start
 * left without its drive letter, "/Program Files..."), else a mapped copy in buf. */
static const char *map_path(const char *path, char *buf, size_t size)
{
    const char *drives = getenv("KD_DRIVES");
    if (path != NULL && drives && strncmp(path, "/Program Files", 14) == 0) {
        snprintf(buf, size, "%s/c%s", drives, path);
        path = buf;
    }
    if (path == NULL || strchr(path, '\\') == NULL)
        return path;
    char tmp[PATH_MAX];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp; *p; p++)
        if (*p == '\\')
            *p = '/';
    for (size_t i = 0; drives && tmp[i]; i++) {
        if ((i == 0 || tmp[i - 1] == '/') && isalpha((unsigned char)tmp[i]) && tmp[i + 1] == ':' && tmp[i + 2] == '/') {
            snprintf(buf, size, "%s/%c%s", drives, tolower((unsigned char)tmp[i]), tmp + i + 2);
            return buf;
        }
    }
    snprintf(buf, size, "%s", tmp);
    return buf;
}

#define REAL(ret, name, ...) \
    static ret (*real_##name)(__VA_ARGS__); \
    if (!real_##name) real_##name = (ret (*)(__VA_ARGS__))dlsym(RTLD_NEXT, #name)

#define MAPPED(var) char var##_buf[PATH_MAX]; var = map_path(var, var##_buf, sizeof var##_buf)

static int mkdir_all(const char *path, mode_t mode)
{
    REAL(int, mkdir, const char *, mode_t);
    char tmp[PATH_MAX];
    snprintf(tmp, sizeof tmp, "%s", path);
    for (char *p = tmp + 1; *p; p++) {
        if (*p == '/') {
            *p = '\0';
            if (real_mkdir(tmp, mode) != 0 && errno != EEXIST)
                return -1;
            *p = '/';
        }
    }
    return real_mkdir(tmp, mode);
}

int mkdir(const char *path, mode_t mode)
{
    REAL(int, mkdir, const char *, mode_t);
    if (strchr(path, '\\')) {
        MAPPED(path);
        return mkdir_all(path, mode);
    }
    return real_mkdir(path, mode);
}

int open(const char *path, int flags, ...)
{
    REAL(int, open, const char *, int, ...);
    mode_t mode = 0;
    if (flags & (O_CREAT | O_TMPFILE)) {
        va_list ap;
        va_start(ap, flags);
        mode = va_arg(ap, mode_t);
        va_end(ap);
    }
    MAPPED(path);
    return real_open(path, flags, mode);
}

/* Each of these maps its path arguments and calls the real function. */
#define WRAP1(ret, name, types, params, args) \
    ret name params { REAL(ret, name, UNPAREN types); MAPPED(path); return real_##name args; }
#define WRAP2(name) \
    int name(const char *from, const char *to) { REAL(int, name, const char *, const char *); MAPPED(from); MAPPED(to); return real_##name(from, to); }
#define UNPAREN(...) __VA_ARGS__

WRAP1(FILE *, fopen, (const char *, const char *), (const char *path, const char *how), (path, how))
WRAP1(int, stat, (const char *, struct stat *), (const char *path, struct stat *st), (path, st))
WRAP1(int, lstat, (const char *, struct stat *), (const char *path, struct stat *st), (path, st))
WRAP1(int, access, (const char *, int), (const char *path, int how), (path, how))
WRAP1(DIR *, opendir, (const char *), (const char *path), (path))
WRAP1(int, unlink, (const char *), (const char *path), (path))
WRAP1(int, rmdir, (const char *), (const char *path), (path))
WRAP1(int, chdir, (const char *), (const char *path), (path))
WRAP1(int, chmod, (const char *, mode_t), (const char *path, mode_t mode), (path, mode))
WRAP1(ssize_t, readlink, (const char *, char *, size_t), (const char *path, char *out, size_t size), (path, out, size))
WRAP1(char *, realpath, (const char *, char *), (const char *path, char *resolved), (path, resolved))
WRAP1(int, utime, (const char *, const struct utimbuf *), (const char *path, const struct utimbuf *times), (path, times))
WRAP1(int, utimes, (const char *, const struct timeval *), (const char *path, const struct timeval times[2]), (path, times))
WRAP1(int, statfs, (const char *, struct statfs *), (const char *path, struct statfs *buf), (path, buf))
WRAP1(int, statvfs, (const char *, struct statvfs *), (const char *path, struct statvfs *buf), (path, buf))
WRAP2(rename)
WRAP2(link)
WRAP2(symlink)

/* ---------- user32 ---------- */

#define DESKTOP_WINDOW ((void *)1)

int SetForegroundWindow(void *hwnd) { return hwnd != NULL; }
void *FindWindow(const void *cls, const void *title) { return NULL; }
void *FindWindowEx(void *parent, void *after, const void *cls, const void *title) { return NULL; }
int SendMessage(void *hwnd, int msg, void *wparam, const void *lparam) { return 0; }
void *GetTopWindow(void *hwnd) { return hwnd == NULL ? DESKTOP_WINDOW : NULL; }
void *GetWindow(void *hwnd, int cmd) { return NULL; }
void *GetForegroundWindow(void) { return DESKTOP_WINDOW; }

int GetWindowThreadProcessId(void *hwnd, int *pid)
{
    if (pid)
        *pid = hwnd == DESKTOP_WINDOW ? (int)getpid() : 0;
    return hwnd == DESKTOP_WINDOW;
}

/* ---------- kernel32 profile (INI) functions ---------- */

static int is_section(const char *line, const char *section)
{
    size_t n = strlen(section);
    while (*line == ' ' || *line == '\t')
        line++;
    return line[0] == '[' && strncasecmp(line + 1, section, n) == 0 && line[n + 1] == ']';
}

/* Key name of "key=value" into out; returns pointer to the value or NULL. */
static const char *key_of(const char *line, char *out, size_t size)
{
    const char *eq = strchr(line, '=');
    if (!eq || line[0] == '[')
        return NULL;
    size_t n = (size_t)(eq - line);
    while (n && (line[n - 1] == ' ' || line[n - 1] == '\t'))
        n--;
    snprintf(out, size, "%.*s", (int)n, line);
    return eq + 1;
}

static void chomp(char *s)
{
    size_t n = strlen(s);
    while (n && (s[n - 1] == '\n' || s[n - 1] == '\r'))
        s[--n] = '\0';
}

long GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    char buf[PATH_MAX], line[4096], name[1024];
    const char *found = NULL;
    FILE *f = fopen(map_path(file, buf, sizeof buf), "r");
    int in = 0;
    while (f && !found && fgets(line, sizeof line, f)) {
        chomp(line);
        if (line[0] == '[')
            in = is_section(line, section);
        else if (in && (found = key_of(line, name, sizeof name)) && strcasecmp(name, key) != 0)
            found = NULL;
    }
    if (f)
        fclose(f);
    if (size <= 0)
        return 0;
    snprintf(ret, (size_t)size, "%s", found ? found : def ? def : "");
    return (long)strlen(ret);
}

/* Sets key=val in the section, adding the key or the section where missing. */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *file)
{
    char buf[PATH_MAX], line[4096], name[1024];
    const char *path = map_path(file, buf, sizeof buf);
    char *text;
    size_t len;
    FILE *out = open_memstream(&text, &len);
    int in = 0, found_section = 0, done = 0;
    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        chomp(line);
        if (line[0] == '[') {
            if (in && !done) {
                fprintf(out, "%s=%s\r\n", key, val);
                done = 1;
            }
            in = is_section(line, section);
            found_section |= in;
        } else if (in && key_of(line, name, sizeof name) && strcasecmp(name, key) == 0) {
            if (!done)
                fprintf(out, "%s=%s\r\n", key, val);
            done = 1;
            continue;
        }
        fprintf(out, "%s\r\n", line);
    }
    if (f)
        fclose(f);
    if (!done) {
        if (!found_section)
            fprintf(out, "[%s]\r\n", section);
        fprintf(out, "%s=%s\r\n", key, val);
    }
    fclose(out);
    int written = (f = fopen(path, "w")) != NULL;
    if (written) {
        fputs(text, f);
        fclose(f);
    }
    free(text);
    return written;
}
