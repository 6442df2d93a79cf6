/*
 * kernel32.c - stand-in for the directory enumeration of Windows' kernel32.dll, built as
 * kernel32.dll.so so that .NET's DllImport("kernel32.dll") finds it on Linux.
 *
 * Exports FindFirstFileExW / FindNextFileW / FindClose. Strings are UTF-16 (char16_t); the
 * Win32 error of a failed call is left in errno, which .NET reads as the last P/Invoke error.
 *
 * Paths are those PathUtils.EnsureLongPathPrefix makes, followed by "\<pattern>":
 *   \\?\/tmp/x\*                    a local directory, listed with opendir/readdir/fstatat;
 *   \\?\UNC\server\share\dir\*      an SMB share, listed through Debian's libsmbclient with the
 *                                   credential a WNetAddConnection2W (mpr.c) holds for the server.
 * Either separator may stand between the parts. WIN32_FIND_DATAW is filled as Windows fills it:
 * directory; hidden for dot-names; a symbolic link is a reparse point with the symlink tag in
 * dwReserved0; archive for files; size; FILETIME times. On SMB the server's own DOS attributes
 * are used. Errors: 3 path not found, 5 access denied, 2 no match, 18 no more files, 53/67 for
 * an unreachable server or share.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <uchar.h>
#include <samba-4.0/libsmbclient.h>
#include "utf16.h"

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NO_MORE_FILES 18
#define ERROR_GEN_FAILURE 31
#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87
#define ERROR_FILENAME_EXCED_RANGE 206

#define FILE_ATTRIBUTE_HIDDEN 0x2
#define FILE_ATTRIBUTE_DIRECTORY 0x10
#define FILE_ATTRIBUTE_ARCHIVE 0x20
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu

typedef struct {
    uint32_t dwFileAttributes;
    uint32_t ftCreationTime[2];
    uint32_t ftLastAccessTime[2];
    uint32_t ftLastWriteTime[2];
    uint32_t nFileSizeHigh;
    uint32_t nFileSizeLow;
    uint32_t dwReserved0;
    uint32_t dwReserved1;
    char16_t cFileName[260];
    char16_t cAlternateFileName[14];
} WIN32_FIND_DATAW;

/* One listed SMB entry, read whole when the search starts. */
typedef struct {
    char *name;
    uint32_t attributes;
    uint64_t size;
    struct timespec btime, atime, mtime;
} smb_entry;

typedef struct {
    char *pattern;
    DIR *dir;              /* local search */
    smb_entry *entries;    /* SMB search */
    size_t count, next;
} find_handle;

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

static int win32_error(int e)
{
    switch (e) {
    case ENOENT: case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EINVAL: return ERROR_INVALID_PARAMETER;
    case ECONNREFUSED: case EHOSTUNREACH: case ENETUNREACH: case ETIMEDOUT: return ERROR_BAD_NETPATH;
    case ENODEV: return ERROR_BAD_NET_NAME;
    default: return ERROR_GEN_FAILURE;
    }
}

/* UTF-8 into a fixed UTF-16 buffer; bytes that are not UTF-8 become U+FFFD. */
static void utf8_to_utf16(const char *s, char16_t *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p && o + 2 < cap) {
        uint32_t c = *p++;
        int more = c >= 0xF0 && c < 0xF8 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : c >= 0x80 ? -1 : 0;
        if (more < 0) { out[o++] = 0xFFFD; continue; }
        if (more) c &= 0x3F >> more;
        int ok = 1;
        for (int k = 0; k < more; k++) {
            if ((*p & 0xC0) != 0x80) { ok = 0; break; }
            c = (c << 6) | (*p++ & 0x3F);
        }
        if (!ok) { out[o++] = 0xFFFD; continue; }
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 + (c >> 10); out[o++] = 0xDC00 + (c & 0x3FF); }
        else out[o++] = (char16_t)c;
    }
    out[o] = 0;
}

static void filetime(const struct timespec *t, uint32_t ft[2])
{
    uint64_t v = ((uint64_t)t->tv_sec + 11644473600ull) * 10000000ull + (uint64_t)t->tv_nsec / 100;
    ft[0] = (uint32_t)v;
    ft[1] = (uint32_t)(v >> 32);
}

static void fill(WIN32_FIND_DATAW *d, const char *name, uint32_t attributes, uint32_t tag, uint64_t size,
                 const struct timespec *created, const struct timespec *accessed, const struct timespec *written)
{
    memset(d, 0, sizeof *d);
    d->dwFileAttributes = attributes;
    d->dwReserved0 = tag;
    d->nFileSizeHigh = (uint32_t)(size >> 32);
    d->nFileSizeLow = (uint32_t)size;
    filetime(created, d->ftCreationTime);
    filetime(accessed, d->ftLastAccessTime);
    filetime(written, d->ftLastWriteTime);
    utf8_to_utf16(name, d->cFileName, 260);
}

static int matches(const find_handle *h, const char *name)
{
    if (!strcmp(h->pattern, "*") || !strcmp(h->pattern, "*.*")) return 1;
    return fnmatch(h->pattern, name, FNM_CASEFOLD) == 0;
}

/* Next local entry matching the pattern, or 0 with errno set. */
static int next_local(find_handle *h, WIN32_FIND_DATAW *d)
{
    struct dirent *e;
    for (;;) {
        errno = 0;
        if (!(e = readdir(h->dir))) {
            errno = errno ? win32_error(errno) : ERROR_NO_MORE_FILES;
            return 0;
        }
        if (matches(h, e->d_name)) break;
    }
    struct stat st, target;
    uint32_t attributes = 0, tag = 0;
    if (fstatat(dirfd(h->dir), e->d_name, &st, AT_SYMLINK_NOFOLLOW) != 0)
        memset(&st, 0, sizeof st);
    if (S_ISLNK(st.st_mode)) {
        attributes |= FILE_ATTRIBUTE_REPARSE_POINT;
        tag = IO_REPARSE_TAG_SYMLINK;
        if (fstatat(dirfd(h->dir), e->d_name, &target, 0) == 0 && S_ISDIR(target.st_mode))
            attributes |= FILE_ATTRIBUTE_DIRECTORY;
        st.st_size = 0;
    } else if (S_ISDIR(st.st_mode)) {
        attributes |= FILE_ATTRIBUTE_DIRECTORY;
    }
    if (!(attributes & FILE_ATTRIBUTE_DIRECTORY)) attributes |= FILE_ATTRIBUTE_ARCHIVE;
    if (e->d_name[0] == '.' && strcmp(e->d_name, ".") && strcmp(e->d_name, ".."))
        attributes |= FILE_ATTRIBUTE_HIDDEN;
    fill(d, e->d_name, attributes, tag, S_ISDIR(st.st_mode) ? 0 : (uint64_t)st.st_size,
         &st.st_ctim, &st.st_atim, &st.st_mtim);
    return 1;
}

static int next_smb(find_handle *h, WIN32_FIND_DATAW *d)
{
    while (h->next < h->count) {
        smb_entry *e = &h->entries[h->next++];
        if (!matches(h, e->name)) continue;
        fill(d, e->name, e->attributes, 0, (e->attributes & FILE_ATTRIBUTE_DIRECTORY) ? 0 : e->size,
             &e->btime, &e->atime, &e->mtime);
        return 1;
    }
    errno = ERROR_NO_MORE_FILES;
    return 0;
}

/* Anonymous logon, used when no WNetAddConnection2W has set up the redirector's context. */
static void anonymous_auth(const char *server, const char *share, char *workgroup, int wglen,
                           char *user, int userlen, char *password, int pwlen)
{
    (void)server; (void)share; (void)workgroup; (void)wglen;
    if (userlen) user[0] = 0;
    if (pwlen) password[0] = 0;
}

static pthread_mutex_t anonymous_lock = PTHREAD_MUTEX_INITIALIZER;
static SMBCCTX *anonymous_context;

/* The context mpr.c's WNetAddConnection2W installed as libsmbclient's process context (its user
 * data starts with the mutex that guards it), else an anonymous one of this file. Returns locked. */
static SMBCCTX *lock_context(pthread_mutex_t **lock)
{
    SMBCCTX *ctx = smbc_set_context(NULL);
    if (ctx) {
        *lock = (pthread_mutex_t *)smbc_getOptionUserData(ctx);
        pthread_mutex_lock(*lock);
        return ctx;
    }
    *lock = &anonymous_lock;
    pthread_mutex_lock(*lock);
    if (!anonymous_context) {
        SMBCCTX *c = smbc_new_context();
        if (c) {
            smbc_setFunctionAuthData(c, anonymous_auth);
            smbc_setOptionUseKerberos(c, 0);
            if (!smbc_init_context(c)) { smbc_free_context(c, 1); c = NULL; }
        }
        anonymous_context = c;
    }
    if (!anonymous_context) pthread_mutex_unlock(*lock);
    return anonymous_context;
}

/* Lists smb://<unc> (UNC without the leading \\, separators '/' or '\') into h. Returns a Win32 error. */
static int list_smb(find_handle *h, const char *unc)
{
    size_t n = strlen(unc);
    char *url = malloc(n + 8);
    if (!url) return ERROR_NOT_ENOUGH_MEMORY;
    strcpy(url, "smb://");
    for (size_t i = 0; i <= n; i++) url[6 + i] = unc[i] == '\\' ? '/' : unc[i];

    pthread_mutex_t *lock;
    SMBCCTX *ctx = lock_context(&lock);
    if (!ctx) { free(url); return ERROR_BAD_NETPATH; }
    int err = 0;
    SMBCFILE *dir = smbc_getFunctionOpendir(ctx)(ctx, url);
    if (!dir) {
        char *share = strchr(url + 6, '/');
        err = errno != ENOENT ? win32_error(errno)
            : !share ? ERROR_BAD_NETPATH : !strchr(share + 1, '/') ? ERROR_BAD_NET_NAME : ERROR_PATH_NOT_FOUND;
    } else {
        const struct libsmb_file_info *info;
        struct stat st;
        size_t cap = 0;
        while ((info = smbc_getFunctionReaddirPlus2(ctx)(ctx, dir, &st)) != NULL) {
            if (h->count == cap) {
                smb_entry *grown = realloc(h->entries, (cap = cap ? cap * 2 : 64) * sizeof *grown);
                if (!grown) { err = ERROR_NOT_ENOUGH_MEMORY; break; }
                h->entries = grown;
            }
            smb_entry *e = &h->entries[h->count++];
            e->name = strdup(info->name);
            e->attributes = info->attrs ? info->attrs : FILE_ATTRIBUTE_ARCHIVE;
            e->size = info->size;
            e->btime = info->btime_ts;
            e->atime = info->atime_ts;
            e->mtime = info->mtime_ts;
        }
        smbc_getFunctionClosedir(ctx)(ctx, dir);
    }
    pthread_mutex_unlock(lock);
    free(url);
    return err;
}

static void free_handle(find_handle *h)
{
    if (h->dir) closedir(h->dir);
    for (size_t i = 0; i < h->count; i++) free(h->entries[i].name);
    free(h->entries);
    free(h->pattern);
    free(h);
}

void *FindFirstFileExW(const char16_t *file_name, int info_level, WIN32_FIND_DATAW *data,
                       int search_op, void *search_filter, int additional_flags)
{
    (void)info_level; (void)search_op; (void)search_filter; (void)additional_flags;
    if (!file_name || !data) { errno = ERROR_INVALID_PARAMETER; return INVALID_HANDLE_VALUE; }
    char *path = utf16_to_utf8(file_name);
    find_handle *h = calloc(1, sizeof *h);
    if (!path || !h) { free(path); free(h); errno = ERROR_NOT_ENOUGH_MEMORY; return INVALID_HANDLE_VALUE; }

    /* Split off the pattern after the last separator. */
    char *sep = strrchr(path, '\\'), *slash = strrchr(path, '/');
    if (!sep || (slash && slash > sep)) sep = slash;
    if (!sep) { free(path); free(h); errno = ERROR_PATH_NOT_FOUND; return INVALID_HANDLE_VALUE; }
    h->pattern = strdup(sep + 1);
    *sep = 0;

    int err = 0;
    const char *dir = path;
    if (!strncmp(dir, "\\\\?\\UNC\\", 8) || !strncmp(dir, "\\\\?\\UNC/", 8)) {
        err = list_smb(h, dir + 8);
    } else if (!strncmp(dir, "\\\\", 2) && dir[2] != '?' && dir[2] != '.') {
        err = list_smb(h, dir + 2);
    } else {
        if (!strncmp(dir, "\\\\?\\", 4)) dir += 4;
        if (!*dir) dir = "/";
        if (!(h->dir = opendir(dir))) err = win32_error(errno);
    }
    free(path);

    if (!err && !(h->dir ? next_local(h, data) : next_smb(h, data)))
        err = errno == ERROR_NO_MORE_FILES ? ERROR_FILE_NOT_FOUND : errno;
    if (err) {
        free_handle(h);
        errno = err;
        return INVALID_HANDLE_VALUE;
    }
    return h;
}

int FindNextFileW(void *handle, WIN32_FIND_DATAW *data)
{
    find_handle *h = handle;
    if (!h || handle == INVALID_HANDLE_VALUE || !data) { errno = ERROR_INVALID_PARAMETER; return 0; }
    return h->dir ? next_local(h, data) : next_smb(h, data);
}

int FindClose(void *handle)
{
    if (!handle || handle == INVALID_HANDLE_VALUE) { errno = ERROR_INVALID_PARAMETER; return 0; }
    free_handle(handle);
    return 1;
}
