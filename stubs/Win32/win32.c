/*
 * Stand-in for the Windows entry points WebAgent imports from user32, kernel32, advapi32,
 * wininet and Wintrust, built for Mono on Linux as libuser32.so, libkernel32.so,
 * libadvapi32.so, libwininet.so and libWintrust.so (one library, the same exports in each).
 *
 * - There is no window to find or to message: FindWindow returns NULL, SendMessage 0.
 * - SetForegroundWindow, RegisterApplicationRestart and InternetSetOption succeed.
 * - MoveFileEx with MOVEFILE_DELAY_UNTIL_REBOOT succeeds (nothing is scheduled here); the agent
 *   moves files with no other flags.
 * - WinVerifyTrust never trusts: TRUST_E_NOSIGNATURE.
 * - CredWriteW/CredReadW/CredDeleteW/CredFree keep one file per target under
 *   $XDG_DATA_HOME/WebAgent/credentials (default ~/.local/share/WebAgent/credentials), named by
 *   the target name (ASCII letters lowered, UTF-8, as hex).
 *
 * Strings of the W entry points are UTF-16 (16-bit units, as Mono marshals CharSet.Unicode);
 * wchar_t is 32-bit on Linux and is not used. Failures set errno to the Windows error code,
 * which Mono reports through Marshal.GetLastWin32Error when SetLastError is true.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR16;

#define TRUE 1
#define FALSE 0

#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_FLAGS 1004
#define ERROR_NOT_FOUND 1168
#define ERROR_NO_SUCH_LOGON_SESSION 1312

#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

#define CRED_PRESERVE_CREDENTIAL_BLOB 0x1
#define CRED_TYPE_MAXIMUM 7
#define CRED_PERSIST_ENTERPRISE 3

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

typedef struct
{
    DWORD dwLowDateTime;
    DWORD dwHighDateTime;
} FILETIME;

/* CREDENTIALW as laid out on 64-bit Windows and as .NET marshals it here. */
typedef struct
{
    DWORD Flags;
    DWORD Type;
    WCHAR16 *TargetName;
    WCHAR16 *Comment;
    FILETIME LastWritten;
    DWORD CredentialBlobSize;
    uint8_t *CredentialBlob;
    DWORD Persist;
    DWORD AttributeCount;
    void *Attributes;
    WCHAR16 *TargetAlias;
    WCHAR16 *UserName;
} CREDENTIALW;

_Static_assert(sizeof(void *) != 8 || (offsetof(CREDENTIALW, LastWritten) == 24
    && offsetof(CREDENTIALW, CredentialBlob) == 40 && offsetof(CREDENTIALW, UserName) == 72
    && sizeof(CREDENTIALW) == 80), "CREDENTIALW layout");

/* ---- user32 ---- */

EXPORT void *FindWindowW(const WCHAR16 *className, const WCHAR16 *windowName)
{
    (void)className;
    (void)windowName;
    errno = 0;
    return NULL;
}

EXPORT void *FindWindowA(const char *className, const char *windowName)
{
    return FindWindowW((const WCHAR16 *)className, (const WCHAR16 *)windowName);
}

EXPORT void *FindWindow(const char *className, const char *windowName)
{
    return FindWindowA(className, windowName);
}

EXPORT intptr_t SendMessageW(void *hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    (void)hWnd;
    (void)msg;
    (void)wParam;
    (void)lParam;
    return 0;
}

EXPORT intptr_t SendMessageA(void *hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    return SendMessageW(hWnd, msg, wParam, lParam);
}

EXPORT intptr_t SendMessage(void *hWnd, uint32_t msg, uintptr_t wParam, intptr_t lParam)
{
    return SendMessageW(hWnd, msg, wParam, lParam);
}

EXPORT BOOL SetForegroundWindow(void *hWnd)
{
    (void)hWnd;
    return TRUE;
}

/* ---- wininet ---- */

EXPORT BOOL InternetSetOptionW(void *hInternet, DWORD option, void *buffer, DWORD length)
{
    (void)hInternet;
    (void)option;
    (void)buffer;
    (void)length;
    return TRUE;
}

EXPORT BOOL InternetSetOptionA(void *hInternet, DWORD option, void *buffer, DWORD length)
{
    return InternetSetOptionW(hInternet, option, buffer, length);
}

EXPORT BOOL InternetSetOption(void *hInternet, DWORD option, void *buffer, DWORD length)
{
    return InternetSetOptionW(hInternet, option, buffer, length);
}

/* ---- Wintrust ---- */

EXPORT int32_t WinVerifyTrust(void *hWnd, void *actionId, void *data)
{
    (void)hWnd;
    (void)actionId;
    (void)data;
    return TRUST_E_NOSIGNATURE;
}

/* ---- UTF-16 helpers ---- */

static size_t Utf16Length(const WCHAR16 *s)
{
    size_t n = 0;
    while (s[n] != 0)
        n++;
    return n;
}

/* Returns a malloc'd UTF-8 copy of s, ASCII letters lowered when fold is set. */
static char *Utf16ToUtf8(const WCHAR16 *s, int fold)
{
    size_t length = Utf16Length(s);
    char *result = malloc(length * 3 + 1);
    char *p = result;
    size_t i;

    if (result == NULL)
        return NULL;
    for (i = 0; i < length; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (fold && c >= 'A' && c <= 'Z')
            c += 'a' - 'A';
        if (c < 0x80)
        {
            *p++ = (char)c;
        }
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return result;
}

/* ---- kernel32 ---- */

EXPORT int32_t RegisterApplicationRestart(const WCHAR16 *commandLine, DWORD flags)
{
    (void)commandLine;
    (void)flags;
    return 0; /* S_OK */
}

/* The agent only schedules deletions at reboot, and nothing restarts into them here. */
static BOOL MoveFileDelayed(DWORD flags)
{
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT)
        return TRUE;
    errno = ERROR_NOT_SUPPORTED;
    return FALSE;
}

EXPORT BOOL MoveFileExW(const WCHAR16 *existing, const WCHAR16 *newName, DWORD flags)
{
    (void)existing;
    (void)newName;
    return MoveFileDelayed(flags);
}

EXPORT BOOL MoveFileExA(const char *existing, const char *newName, DWORD flags)
{
    (void)existing;
    (void)newName;
    return MoveFileDelayed(flags);
}

EXPORT BOOL MoveFileEx(const char *existing, const char *newName, DWORD flags)
{
    (void)existing;
    (void)newName;
    return MoveFileDelayed(flags);
}

/* ---- advapi32 credential store ---- */

/*
 * File layout (native byte order): the 8-byte magic, then Flags, Type, Persist,
 * LastWritten low and high, the lengths in UTF-16 units of TargetName, Comment, TargetAlias
 * and UserName (NO_STRING for NULL), CredentialBlobSize; then the strings without
 * terminators and the blob.
 */
static const char Magic[8] = "WACRED1";
#define NO_STRING 0xFFFFFFFFu
#define HEADER_DWORDS 10
#define MAX_TARGET_UTF8 120

static char *CredentialDirectory(void)
{
    const char *base = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    char *path;

    if (base == NULL || base[0] != '/')
    {
        if (home == NULL || home[0] == 0)
        {
            struct passwd *pw = getpwuid(getuid());
            home = pw != NULL ? pw->pw_dir : NULL;
        }
        if (home == NULL)
            return NULL;
        if (asprintf(&path, "%s/.local/share/WebAgent/credentials", home) < 0)
            return NULL;
    }
    else if (asprintf(&path, "%s/WebAgent/credentials", base) < 0)
    {
        return NULL;
    }
    return path;
}

/* mkdir -p with mode 0700 for the parts it creates. */
static int MakeDirectories(char *path)
{
    char *p;

    for (p = path + 1; *p != 0; p++)
    {
        if (*p == '/')
        {
            *p = 0;
            if (mkdir(path, 0700) != 0 && errno != EEXIST)
                return -1;
            *p = '/';
        }
    }
    if (mkdir(path, 0700) != 0 && errno != EEXIST)
        return -1;
    return 0;
}

/* Returns the malloc'd path of the target's file, or NULL with errno set. */
static char *CredentialPath(const WCHAR16 *target, int create)
{
    char *directory;
    char *name;
    char *path;
    size_t length;
    size_t i;

    if (target == NULL || target[0] == 0)
    {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    name = Utf16ToUtf8(target, 1);
    if (name == NULL)
    {
        errno = ERROR_NO_SUCH_LOGON_SESSION;
        return NULL;
    }
    length = strlen(name);
    if (length > MAX_TARGET_UTF8)
    {
        free(name);
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    directory = CredentialDirectory();
    if (directory == NULL || (create && MakeDirectories(directory) != 0))
    {
        free(directory);
        free(name);
        errno = ERROR_NO_SUCH_LOGON_SESSION;
        return NULL;
    }
    path = malloc(strlen(directory) + 1 + length * 2 + 1);
    if (path != NULL)
    {
        char *p = path + sprintf(path, "%s/", directory);
        for (i = 0; i < length; i++)
            p += sprintf(p, "%02x", (unsigned char)name[i]);
    }
    else
    {
        errno = ERROR_NO_SUCH_LOGON_SESSION;
    }
    free(directory);
    free(name);
    return path;
}

/* Reads the whole file; returns a malloc'd buffer or NULL (errno ERROR_NOT_FOUND or other). */
static uint8_t *ReadWholeFile(const char *path, size_t *size)
{
    FILE *file = fopen(path, "rb");
    uint8_t *data;
    long length;

    if (file == NULL)
    {
        errno = errno == ENOENT ? ERROR_NOT_FOUND : ERROR_NO_SUCH_LOGON_SESSION;
        return NULL;
    }
    if (fseek(file, 0, SEEK_END) != 0 || (length = ftell(file)) < 0 || fseek(file, 0, SEEK_SET) != 0)
    {
        fclose(file);
        errno = ERROR_NO_SUCH_LOGON_SESSION;
        return NULL;
    }
    data = malloc(length > 0 ? (size_t)length : 1);
    if (data == NULL || fread(data, 1, (size_t)length, file) != (size_t)length)
    {
        free(data);
        fclose(file);
        errno = ERROR_NO_SUCH_LOGON_SESSION;
        return NULL;
    }
    fclose(file);
    *size = (size_t)length;
    return data;
}

/*
 * Parses a stored file into one malloc'd block: the CREDENTIALW, then the strings (each
 * terminated), then the blob. Returns NULL when the file is malformed.
 */
static CREDENTIALW *ParseCredential(const uint8_t *data, size_t size)
{
    DWORD header[HEADER_DWORDS];
    DWORD lengths[4];
    WCHAR16 **fields[4];
    size_t needed = sizeof(Magic) + sizeof(header);
    size_t total = sizeof(CREDENTIALW);
    const uint8_t *source;
    uint8_t *target;
    CREDENTIALW *credential;
    int i;

    if (size < needed || memcmp(data, Magic, sizeof(Magic)) != 0)
        return NULL;
    memcpy(header, data + sizeof(Magic), sizeof(header));
    for (i = 0; i < 4; i++)
    {
        lengths[i] = header[5 + i];
        if (lengths[i] != NO_STRING)
        {
            needed += (size_t)lengths[i] * 2;
            total += ((size_t)lengths[i] + 1) * 2;
        }
    }
    needed += header[9];
    total += header[9];
    if (needed != size)
        return NULL;

    credential = calloc(1, total);
    if (credential == NULL)
        return NULL;
    credential->Flags = header[0];
    credential->Type = header[1];
    credential->Persist = header[2];
    credential->LastWritten.dwLowDateTime = header[3];
    credential->LastWritten.dwHighDateTime = header[4];
    credential->CredentialBlobSize = header[9];
    fields[0] = &credential->TargetName;
    fields[1] = &credential->Comment;
    fields[2] = &credential->TargetAlias;
    fields[3] = &credential->UserName;

    source = data + sizeof(Magic) + sizeof(header);
    target = (uint8_t *)(credential + 1);
    for (i = 0; i < 4; i++)
    {
        if (lengths[i] == NO_STRING)
            continue;
        *fields[i] = (WCHAR16 *)target;
        memcpy(target, source, (size_t)lengths[i] * 2);
        source += (size_t)lengths[i] * 2;
        target += ((size_t)lengths[i] + 1) * 2; /* calloc left the terminator zero */
    }
    if (header[9] > 0)
    {
        credential->CredentialBlob = target;
        memcpy(target, source, header[9]);
    }
    return credential;
}

/* Loads the stored credential for target and type; NULL with errno set when there is none. */
static CREDENTIALW *LoadCredential(const char *path, DWORD type)
{
    size_t size = 0;
    uint8_t *data = ReadWholeFile(path, &size);
    CREDENTIALW *credential;

    if (data == NULL)
        return NULL;
    credential = ParseCredential(data, size);
    free(data);
    if (credential == NULL || credential->Type != type)
    {
        free(credential);
        errno = ERROR_NOT_FOUND;
        return NULL;
    }
    return credential;
}

static int WriteAll(int fd, const void *data, size_t size)
{
    const uint8_t *p = data;

    while (size > 0)
    {
        ssize_t written = write(fd, p, size);
        if (written < 0)
        {
            if (errno == EINTR)
                continue;
            return -1;
        }
        p += written;
        size -= (size_t)written;
    }
    return 0;
}

EXPORT BOOL CredWriteW(const CREDENTIALW *credential, DWORD flags)
{
    const WCHAR16 *strings[4];
    DWORD header[HEADER_DWORDS];
    const uint8_t *blob;
    DWORD blobSize;
    CREDENTIALW *previous = NULL;
    struct timespec now;
    uint64_t fileTime;
    char *path;
    char *temporary = NULL;
    int fd = -1;
    int ok;
    int i;

    if (flags & ~(DWORD)CRED_PRESERVE_CREDENTIAL_BLOB)
    {
        errno = ERROR_INVALID_FLAGS;
        return FALSE;
    }
    if (credential == NULL || credential->Type == 0 || credential->Type >= CRED_TYPE_MAXIMUM
        || credential->Persist == 0 || credential->Persist > CRED_PERSIST_ENTERPRISE
        || (credential->CredentialBlobSize > 0 && credential->CredentialBlob == NULL))
    {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    path = CredentialPath(credential->TargetName, 1);
    if (path == NULL)
        return FALSE;

    blob = credential->CredentialBlob;
    blobSize = credential->CredentialBlobSize;
    if (flags & CRED_PRESERVE_CREDENTIAL_BLOB)
    {
        previous = LoadCredential(path, credential->Type);
        blob = previous != NULL ? previous->CredentialBlob : NULL;
        blobSize = previous != NULL ? previous->CredentialBlobSize : 0;
    }

    clock_gettime(CLOCK_REALTIME, &now);
    fileTime = ((uint64_t)now.tv_sec + 11644473600ULL) * 10000000ULL + (uint64_t)now.tv_nsec / 100;
    strings[0] = credential->TargetName;
    strings[1] = credential->Comment;
    strings[2] = credential->TargetAlias;
    strings[3] = credential->UserName;
    header[0] = credential->Flags;
    header[1] = credential->Type;
    header[2] = credential->Persist;
    header[3] = (DWORD)fileTime;
    header[4] = (DWORD)(fileTime >> 32);
    for (i = 0; i < 4; i++)
        header[5 + i] = strings[i] != NULL ? (DWORD)Utf16Length(strings[i]) : NO_STRING;
    header[9] = blobSize;

    /* Written to a temporary file and renamed, so a reader never sees half a credential. */
    ok = asprintf(&temporary, "%s.%ld.tmp", path, (long)getpid()) >= 0;
    if (ok)
    {
        fd = open(temporary, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        ok = fd >= 0;
    }
    ok = ok && WriteAll(fd, Magic, sizeof(Magic)) == 0 && WriteAll(fd, header, sizeof(header)) == 0;
    for (i = 0; i < 4 && ok; i++)
    {
        if (strings[i] != NULL)
            ok = WriteAll(fd, strings[i], (size_t)header[5 + i] * 2) == 0;
    }
    ok = ok && (blobSize == 0 || WriteAll(fd, blob, blobSize) == 0);
    if (fd >= 0 && close(fd) != 0)
        ok = 0;
    ok = ok && rename(temporary, path) == 0;
    if (!ok && temporary != NULL)
        unlink(temporary);

    free(previous);
    free(temporary);
    free(path);
    errno = ok ? 0 : ERROR_NO_SUCH_LOGON_SESSION;
    return ok ? TRUE : FALSE;
}

EXPORT BOOL CredReadW(const WCHAR16 *target, DWORD type, DWORD flags, CREDENTIALW **credential)
{
    char *path;
    CREDENTIALW *result;

    if (credential == NULL)
    {
        errno = ERROR_INVALID_PARAMETER;
        return FALSE;
    }
    *credential = NULL;
    if (flags != 0)
    {
        errno = ERROR_INVALID_FLAGS;
        return FALSE;
    }
    path = CredentialPath(target, 0);
    if (path == NULL)
        return FALSE;
    result = LoadCredential(path, type);
    free(path);
    if (result == NULL)
        return FALSE;
    *credential = result;
    errno = 0;
    return TRUE;
}

EXPORT BOOL CredDeleteW(const WCHAR16 *target, DWORD type, DWORD flags)
{
    char *path;
    CREDENTIALW *existing;
    BOOL ok;

    if (flags != 0)
    {
        errno = ERROR_INVALID_FLAGS;
        return FALSE;
    }
    path = CredentialPath(target, 0);
    if (path == NULL)
        return FALSE;
    existing = LoadCredential(path, type);
    ok = existing != NULL && unlink(path) == 0;
    if (existing != NULL)
        errno = ok ? 0 : ERROR_NO_SUCH_LOGON_SESSION;
    free(existing);
    free(path);
    return ok;
}

EXPORT void CredFree(void *buffer)
{
    free(buffer);
}
