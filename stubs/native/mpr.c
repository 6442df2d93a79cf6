/*
 * mpr.c - stand-in for the SMB redirector calls of Windows' mpr.dll, built as mpr.dll.so so that
 * .NET's DllImport("mpr.dll") finds it on Linux. A real SMB client does the work: Debian's
 * libsmbclient.
 *
 * WNetAddConnection2W(\\server\share or \\server, password, user, flags) authenticates the user
 * ("DOMAIN\user", "user@realm" or "user") on the share (IPC$ for a bare server) and, when that
 * works, keeps the credential for the server until WNetCancelConnection2W(same name). Returns
 * the Win32 codes Windows does: 0; 1326 bad user name or password (the logon is tried once, on
 * the server's IPC$); 5 access denied (to the share); 53 server not found; 67 share not found;
 * 87 bad parameter.
 *
 * The kept credentials serve every later SMB call of the process: this file installs one
 * libsmbclient context as the library's process context (smbc_set_context), whose logon callback
 * answers from the kept credentials (anonymous for a server without one). kernel32.c lists UNC
 * paths through that context; its user data starts with the mutex that guards the context.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <uchar.h>
#include <samba-4.0/libsmbclient.h>
#include "utf16.h"

#define NO_ERROR 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_BAD_NETPATH 53
#define ERROR_BAD_NET_NAME 67
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_CONNECTED 2250
#define ERROR_LOGON_FAILURE 1326
#define ERROR_NOT_ENOUGH_MEMORY 8

typedef struct {
    uint32_t dwScope, dwType, dwDisplayType, dwUsage;
    char16_t *lpLocalName, *lpRemoteName, *lpComment, *lpProvider;
} NETRESOURCEW;

typedef struct connection {
    struct connection *next;
    char *remote;      /* "server/share" or "server", separators made '/' */
    char *server;
    char *domain, *user, *password;
} connection;

typedef struct {
    pthread_mutex_t lock;    /* first member: kernel32.c takes it around its calls */
    connection *connections; /* newest first */
} redirector;

static redirector state = { PTHREAD_MUTEX_INITIALIZER, NULL };
static SMBCCTX *context;

/* "\\server\share\" -> "server/share"; NULL when it names no server. */
static char *remote_key(const char16_t *name)
{
    char *s = utf16_to_utf8(name);
    if (!s) return NULL;
    if (strncmp(s, "\\\\", 2) || !s[2]) { free(s); return NULL; }
    memmove(s, s + 2, strlen(s + 2) + 1);
    for (char *p = s; *p; p++) if (*p == '\\') *p = '/';
    size_t n = strlen(s);
    while (n && s[n - 1] == '/') s[--n] = 0;
    return s;
}

static void copy(char *to, int cap, const char *from)
{
    if (cap <= 0) return;
    strncpy(to, from ? from : "", cap - 1);
    to[cap - 1] = 0;
}

/* libsmbclient's logon callback: the newest kept credential for the server, else anonymous. */
static void logon(SMBCCTX *c, const char *server, const char *share, char *workgroup, int wglen,
                  char *user, int userlen, char *password, int pwlen)
{
    (void)c; (void)share;
    for (connection *k = state.connections; k; k = k->next) {
        if (strcasecmp(k->server, server)) continue;
        if (k->domain) copy(workgroup, wglen, k->domain);
        copy(user, userlen, k->user);
        copy(password, pwlen, k->password);
        return;
    }
    copy(user, userlen, "");
    copy(password, pwlen, "");
}

static SMBCCTX *ensure_context(void)
{
    if (context) return context;
    SMBCCTX *c = smbc_new_context();
    if (!c) return NULL;
    smbc_setFunctionAuthDataWithContext(c, logon);
    smbc_setOptionUserData(c, &state);
    smbc_setOptionUseKerberos(c, 0);
    smbc_setOptionNoAutoAnonymousLogin(c, 1);
    if (!smbc_init_context(c)) { smbc_free_context(c, 1); return NULL; }
    smbc_set_context(c);
    return context = c;
}

static void free_connection(connection *k)
{
    free(k->remote); free(k->server); free(k->domain); free(k->user);
    if (k->password) { memset(k->password, 0, strlen(k->password)); free(k->password); }
    free(k);
}

/* Opens and closes smb://server/share/ (the share list when share is NULL). Returns 0 or the
 * Win32 error: refused is the code for EACCES/EPERM, missing the one for ENOENT/ENODEV. */
static int open_and_close(SMBCCTX *c, const char *server, const char *share, int refused, int missing)
{
    char url[1024];
    snprintf(url, sizeof url, "smb://%s/%s%s", server, share ? share : "", share ? "/" : "");
    SMBCFILE *dir = smbc_getFunctionOpendir(c)(c, url);
    if (dir) {
        smbc_getFunctionClosedir(c)(c, dir);
        return NO_ERROR;
    }
    switch (errno) {
    case EACCES: case EPERM: return refused;
    case ENOENT: case ENODEV: return missing;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    default: return ERROR_BAD_NETPATH;
    }
}

int WNetAddConnection2W(NETRESOURCEW *resource, const char16_t *password, const char16_t *user_name, uint32_t flags)
{
    (void)flags;
    if (!resource || !resource->lpRemoteName) return ERROR_INVALID_PARAMETER;
    connection *k = calloc(1, sizeof *k);
    if (!k) return ERROR_NOT_ENOUGH_MEMORY;
    k->remote = remote_key(resource->lpRemoteName);
    k->password = utf16_to_utf8(password);
    char *user = utf16_to_utf8(user_name);
    if (!k->remote || !k->password || !user) { free(user); free_connection(k); return ERROR_INVALID_PARAMETER; }
    char *slash = strchr(k->remote, '/');
    k->server = slash ? strndup(k->remote, slash - k->remote) : strdup(k->remote);
    char *backslash = strchr(user, '\\');
    if (backslash) { k->domain = strndup(user, backslash - user); k->user = strdup(backslash + 1); free(user); }
    else k->user = user;

    int rc;
    pthread_mutex_lock(&state.lock);
    SMBCCTX *c = ensure_context();
    if (!c) {
        rc = ERROR_NOT_ENOUGH_MEMORY;
    } else {
        /* Drop idle cached sessions so this logon is really checked, then try it. */
        smbc_getFunctionPurgeCachedServers(c)(c);
        k->next = state.connections;
        state.connections = k;
        /* The logon is tried once, on the server's IPC$ (listing its shares): a refusal there is a
         * bad user name or password. Then the share itself: a refusal there is access denied. */
        rc = open_and_close(c, k->server, NULL, ERROR_LOGON_FAILURE, ERROR_BAD_NETPATH);
        if (rc == NO_ERROR && slash)
            rc = open_and_close(c, k->server, slash + 1, ERROR_ACCESS_DENIED, ERROR_BAD_NET_NAME);
        if (rc != NO_ERROR)
            state.connections = k->next;
    }
    pthread_mutex_unlock(&state.lock);
    if (rc != NO_ERROR) free_connection(k);
    return rc;
}

int WNetCancelConnection2W(const char16_t *name, uint32_t flags, int force)
{
    (void)flags; (void)force;
    char *remote = remote_key(name);
    if (!remote) return ERROR_NOT_CONNECTED;
    int rc = ERROR_NOT_CONNECTED;
    pthread_mutex_lock(&state.lock);
    for (connection **p = &state.connections; *p; p = &(*p)->next) {
        if (strcasecmp((*p)->remote, remote)) continue;
        connection *k = *p;
        *p = k->next;
        free_connection(k);
        if (context) smbc_getFunctionPurgeCachedServers(context)(context);
        rc = NO_ERROR;
        break;
    }
    pthread_mutex_unlock(&state.lock);
    free(remote);
    return rc;
}
