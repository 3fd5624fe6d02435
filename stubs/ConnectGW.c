/*
 * Stand-in for the native device gateway ConnectGW.dll and for kernel32's LoadLibrary, so that
 * Connect.Interop runs under Mono where neither can be had. It is not the gateway: the folder named
 * by CONNECTGW_HOME plays the attached targets (see README.md), and each target's file system is
 * the folder <home>/<targetId>/. src/Connect.Interop.csproj builds it into libConnectGW.so, and
 * stubs/Connect.Interop.dll.config maps both DLL names to it.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { CGW_OK, CGW_NOT_INITIALIZED, CGW_NOT_FOUND, CGW_BAD_HANDLE, CGW_EXISTS, CGW_BAD_ARGUMENT, CGW_DENIED, CGW_ABORTED, CGW_IO };
enum { STATE_ENABLED, STATE_NONE };

typedef struct { char *targetFriendlyName, *bridgeFriendlyName; uint32_t bridgeId; char *targetId; } TargetDescriptor;
typedef struct { int32_t state, reserved; int64_t currentTime, startTime, expireTime; } Status;
typedef int (*PrivilegeCallback)(void *user, void *remoteOpener);
typedef int (*ProgressCallback)(void *user, int percentDone, const char *message);

#define MAX_HANDLES 64
static char *home;
static char handleTarget[MAX_HANDLES][256]; /* target id of handle n in slot n-1, empty when free */
static uint32_t openerHandle[MAX_HANDLES];  /* handle of opener n in slot n-1, 0 when free */
static TargetDescriptor *list;
static int listCount;

void *LoadLibrary(const char *fileName)
{
    return dlopen(fileName, RTLD_NOW);
}

static void free_list(void)
{
    for (int i = 0; i < listCount; i++) {
        free(list[i].targetFriendlyName);
        free(list[i].bridgeFriendlyName);
        free(list[i].targetId);
    }
    free(list);
    list = NULL;
    listCount = 0;
}

int ConnectGW_Initialize(void)
{
    const char *dir = getenv("CONNECTGW_HOME");
    struct stat st;
    if (!dir || stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) return CGW_NOT_FOUND;
    free(home);
    home = strdup(dir);
    return CGW_OK;
}

int ConnectGW_Terminate(void)
{
    memset(handleTarget, 0, sizeof handleTarget);
    memset(openerHandle, 0, sizeof openerHandle);
    free_list();
    free(home);
    home = NULL;
    return CGW_OK;
}

/* Reads <home>/targets, one "bridgeId|bridgeName|targetId|targetName" a line, into the list. */
static int read_targets(void)
{
    char path[4096], line[1024];
    if (!home) return CGW_NOT_INITIALIZED;
    free_list();
    snprintf(path, sizeof path, "%s/targets", home);
    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *rest = line, *bridgeId = strsep(&rest, "|"), *bridgeName = strsep(&rest, "|");
        char *targetId = strsep(&rest, "|"), *targetName = strsep(&rest, "|");
        if (!targetName) continue;
        list = realloc(list, (listCount + 1) * sizeof *list);
        list[listCount++] = (TargetDescriptor){ strdup(targetName), strdup(bridgeName), (uint32_t)strtoul(bridgeId, NULL, 10), strdup(targetId) };
    }
    if (f) fclose(f);
    return CGW_OK;
}

/* The caller releases the descriptor array with ReleaseMemory; its strings stay valid until the next call or Terminate. */
int ConnectGW_ListAvailableTargets(TargetDescriptor **targetList, int *count)
{
    int hr = read_targets();
    if (hr != CGW_OK) return hr;
    *targetList = listCount ? memcpy(malloc(listCount * sizeof *list), list, listCount * sizeof *list) : NULL;
    *count = listCount;
    return CGW_OK;
}

static int is_attached(int byBridge, uint32_t bridgeId, const char *targetId)
{
    if (!targetId || read_targets() != CGW_OK) return 0;
    for (int i = 0; i < listCount; i++)
        if (strcmp(list[i].targetId, targetId) == 0 && (!byBridge || list[i].bridgeId == bridgeId)) return 1;
    return 0;
}

static const char *target_of_handle(uint32_t targetHandle)
{
    return targetHandle >= 1 && targetHandle <= MAX_HANDLES && handleTarget[targetHandle - 1][0] ? handleTarget[targetHandle - 1] : NULL;
}

static const char *target_of_opener(void *remoteOpener)
{
    intptr_t n = (intptr_t)remoteOpener;
    return n >= 1 && n <= MAX_HANDLES ? target_of_handle(openerHandle[n - 1]) : NULL;
}

static int open_handle(const char *targetId, uint32_t *targetHandle)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!handleTarget[i][0]) {
            snprintf(handleTarget[i], sizeof handleTarget[i], "%s", targetId);
            *targetHandle = i + 1;
            return CGW_OK;
        }
    }
    return CGW_IO;
}

int ConnectGW_GetRemoteOpener(uint32_t targetHandle, void **remoteOpener)
{
    if (!target_of_handle(targetHandle)) return CGW_BAD_HANDLE;
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!openerHandle[i]) {
            openerHandle[i] = targetHandle;
            *remoteOpener = (void *)(intptr_t)(i + 1);
            return CGW_OK;
        }
    }
    return CGW_IO;
}

int ConnectGW_ReleaseRemoteOpener(uint32_t targetHandle, void *remoteOpener)
{
    intptr_t n = (intptr_t)remoteOpener;
    if (!target_of_opener(remoteOpener) || openerHandle[n - 1] != targetHandle) return CGW_BAD_HANDLE;
    openerHandle[n - 1] = 0;
    return CGW_OK;
}

int ConnectGW_ReleaseTarget(uint32_t targetHandle)
{
    if (!target_of_handle(targetHandle)) return CGW_BAD_HANDLE;
    for (int i = 0; i < MAX_HANDLES; i++)
        if (openerHandle[i] == targetHandle) openerHandle[i] = 0;
    handleTarget[targetHandle - 1][0] = 0;
    return CGW_OK;
}

/* The privilege callback gets an opener for the new handle and must answer true. */
int ConnectGW_ConnectToTarget(uint32_t bridgeId, const char *targetId, uint32_t *targetHandle, PrivilegeCallback privilegeCallback, void *userData)
{
    void *opener = NULL;
    if (!is_attached(1, bridgeId, targetId)) return CGW_NOT_FOUND;
    int hr = open_handle(targetId, targetHandle);
    if (hr != CGW_OK || (hr = ConnectGW_GetRemoteOpener(*targetHandle, &opener)) != CGW_OK) return hr;
    int granted = privilegeCallback && privilegeCallback(userData, opener);
    ConnectGW_ReleaseRemoteOpener(*targetHandle, opener);
    if (granted) return CGW_OK;
    ConnectGW_ReleaseTarget(*targetHandle);
    *targetHandle = 0;
    return CGW_DENIED;
}

int ConnectGW_ConnectToTargetUnprivileged(int clsid, const char *targetName, uint32_t *targetHandle)
{
    return is_attached(0, 0, targetName) ? open_handle(targetName, targetHandle) : CGW_NOT_FOUND;
}

/* UTF-8 copy, to be freed, of a UTF-16 string as Mono marshals LPWStr. */
static char *utf8(const uint16_t *text)
{
    if (!text) return NULL;
    size_t length = 0;
    while (text[length]) length++;
    size_t inLeft = length * 2, outLeft = length * 3;
    char *in = (char *)text, *result = calloc(outLeft + 1, 1), *out = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    return result;
}

/* This machine's path of a path on the target, with its folders made. */
static void target_path(const char *targetId, const char *path, char *out, size_t size)
{
    snprintf(out, size, "%s/%s/%s", home, targetId, path);
    for (char *p = out + strlen(home) + 1; (p = strchr(p, '/')); *p++ = '/') {
        *p = 0;
        mkdir(out, 0777);
    }
}

static int copy_file(const char *from, const char *to, int overwrite)
{
    char buffer[65536];
    size_t n;
    int hr = CGW_OK;
    FILE *in = fopen(from, "rb"), *out;
    if (!in) return CGW_NOT_FOUND;
    if (!overwrite && access(to, F_OK) == 0) hr = CGW_EXISTS;
    else if (!(out = fopen(to, "wb"))) hr = CGW_IO;
    else {
        while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
            if (fwrite(buffer, 1, n, out) != n) hr = CGW_IO;
        if (fclose(out) != 0) hr = CGW_IO;
    }
    fclose(in);
    return hr;
}

/* The copies take each path on the target as UTF-8 and each local path as UTF-16, as their names say. */
static int copy_call(uint32_t targetHandle, const char *source, int sourceOnTarget, const char *destination, int destinationOnTarget, int overwrite)
{
    const char *id = target_of_handle(targetHandle);
    char from[4096], to[4096];
    if (!id) return CGW_BAD_HANDLE;
    if (!source || !destination) return CGW_BAD_ARGUMENT;
    if (sourceOnTarget) target_path(id, source, from, sizeof from);
    else snprintf(from, sizeof from, "%s", source);
    if (destinationOnTarget) target_path(id, destination, to, sizeof to);
    else snprintf(to, sizeof to, "%s", destination);
    return copy_file(from, to, overwrite);
}

int ConnectGW_CopyFileToTarget(uint32_t targetHandle, const uint16_t *localPath, const char *targetPath, int overwrite, void *pfn, void *user)
{
    char *local = utf8(localPath);
    int hr = copy_call(targetHandle, local, 0, targetPath, 1, overwrite);
    free(local);
    return hr;
}

int ConnectGW_CopyFileFromTarget(uint32_t targetHandle, const char *targetPath, const uint16_t *localPath, int overwrite, void *pfn, void *user)
{
    char *local = utf8(localPath);
    int hr = copy_call(targetHandle, targetPath, 1, local, 0, overwrite);
    free(local);
    return hr;
}

int ConnectGW_CopyFileWithinTarget(uint32_t targetHandle, const uint16_t *targetPath1, const char *targetPath2, int overwrite, void *pfn, void *user)
{
    char *path1 = utf8(targetPath1);
    int hr = copy_call(targetHandle, path1, 1, targetPath2, 1, overwrite);
    free(path1);
    return hr;
}

/* The package lands in <home>/<targetId>/volume<volumeId>/<collection>/. */
int ConnectGW_InstallPackage(uint32_t targetHandle, const uint16_t *packagePath, int volumeId, const char *collection, void *pfn, void *user)
{
    const char *id = target_of_handle(targetHandle);
    char relative[4096], to[4096];
    if (!id) return CGW_BAD_HANDLE;
    if (!packagePath || volumeId < 0 || volumeId > 2) return CGW_BAD_ARGUMENT;
    char *package = utf8(packagePath), *name = strrchr(package, '/');
    snprintf(relative, sizeof relative, "volume%d/%s/%s", volumeId, collection ? collection : "", name ? name + 1 : package);
    target_path(id, relative, to, sizeof to);
    int hr = copy_file(package, to, 1);
    free(package);
    return hr;
}

/* Each start is recorded as "class|args|flags" in <home>/<targetId>/applets.log. */
int ConnectGW_StartApplet(uint32_t targetHandle, const uint16_t *cls, const uint16_t *args, uint32_t flags)
{
    const char *id = target_of_handle(targetHandle);
    char path[4096];
    if (!id) return CGW_BAD_HANDLE;
    if (!cls || !cls[0]) return CGW_BAD_ARGUMENT;
    char *cls8 = utf8(cls), *args8 = utf8(args);
    target_path(id, "applets.log", path, sizeof path);
    FILE *f = fopen(path, "a");
    int hr = f ? CGW_OK : CGW_IO;
    if (f) {
        fprintf(f, "%s|%s|%u\n", cls8, args8 ? args8 : "", flags);
        fclose(f);
    }
    free(cls8);
    free(args8);
    return hr;
}

/* A mode held by a target is the file <home>/<targetId>/<mode> holding "start expire" seconds. */
static int read_mode(uint32_t targetHandle, const char *mode, Status *status)
{
    const char *id = target_of_handle(targetHandle);
    char path[4096];
    long long start = 0, expire = 0;
    if (!id) return CGW_BAD_HANDLE;
    target_path(id, mode, path, sizeof path);
    FILE *f = fopen(path, "r");
    int held = f && fscanf(f, "%lld %lld", &start, &expire) == 2;
    if (f) fclose(f);
    *status = (Status){ held ? STATE_ENABLED : STATE_NONE, 0, time(NULL), held ? start : 0, held ? expire : 0 };
    return CGW_OK;
}

static int write_mode(const char *targetId, const char *mode, long long start, long long expire)
{
    char path[4096];
    target_path(targetId, mode, path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f) return CGW_IO;
    fprintf(f, "%lld %lld\n", start, expire);
    return fclose(f) == 0 ? CGW_OK : CGW_IO;
}

static int remove_mode(void *remoteOpener, const char *mode)
{
    const char *id = target_of_opener(remoteOpener);
    char path[4096];
    if (!id) return CGW_BAD_HANDLE;
    target_path(id, mode, path, sizeof path);
    return remove(path) == 0 || errno == ENOENT ? CGW_OK : CGW_IO;
}

/* Seconds granted to the account in <home>/accounts ("user:password:seconds" a line), or -1. */
static long long account_seconds(const char *username, const char *password)
{
    char path[4096], line[1024];
    long long seconds = -1;
    snprintf(path, sizeof path, "%s/accounts", home);
    FILE *f = fopen(path, "r");
    while (f && username && password && seconds < 0 && fgets(line, sizeof line, f)) {
        char *rest = line, *name = strsep(&rest, ":"), *word = strsep(&rest, ":");
        if (rest && strcmp(name, username) == 0 && strcmp(word, password) == 0) seconds = atoll(rest);
    }
    if (f) fclose(f);
    return seconds;
}

static int tep_result(char **errorString, int hr, const char *text)
{
    *errorString = strdup(text);
    return hr;
}

int ConnectGW_TEPEnable2(void *remoteOpener, const char *username, const char *password, ProgressCallback progress, void *user, char **errorString)
{
    const char *id = target_of_opener(remoteOpener);
    if (!id) return tep_result(errorString, CGW_BAD_HANDLE, "Unknown remote opener");
    if (progress && progress(user, 10, "Checking account")) return tep_result(errorString, CGW_ABORTED, "Cancelled");
    long long seconds = account_seconds(username, password);
    if (seconds < 0) return tep_result(errorString, CGW_DENIED, "Wrong user name or password");
    if (progress && progress(user, 50, "Granting permit")) return tep_result(errorString, CGW_ABORTED, "Cancelled");
    time_t now = time(NULL);
    if (write_mode(id, "tep.permit", now, now + seconds) != CGW_OK) return tep_result(errorString, CGW_IO, "Could not keep the permit");
    if (progress) progress(user, 100, "Permit granted");
    return tep_result(errorString, CGW_OK, "Permit granted");
}

int ConnectGW_TEPDisable(void *remoteOpener)
{
    return remove_mode(remoteOpener, "tep.permit");
}

int ConnectGW_GetTEPStatusByHandle(uint32_t targetHandle, Status *tepStatus)
{
    return read_mode(targetHandle, "tep.permit", tepStatus);
}

/* The signature file's first line is its expiry in seconds since 1970. */
int ConnectGW_InstallGlobalTestSig(void *remoteOpener, const uint16_t *sigFilePath)
{
    const char *id = target_of_opener(remoteOpener);
    long long expire;
    if (!id) return CGW_BAD_HANDLE;
    char *path = utf8(sigFilePath);
    FILE *f = path ? fopen(path, "r") : NULL;
    free(path);
    if (!f) return CGW_NOT_FOUND;
    int readable = fscanf(f, "%lld", &expire) == 1;
    fclose(f);
    return readable ? write_mode(id, "gtes.sig", time(NULL), expire) : CGW_BAD_ARGUMENT;
}

int ConnectGW_UninstallGlobalTestSig(void *remoteOpener)
{
    return remove_mode(remoteOpener, "gtes.sig");
}

int ConnectGW_GetGlobalTestSigStatusByHandle(uint32_t targetHandle, Status *gtesStatus)
{
    return read_mode(targetHandle, "gtes.sig", gtesStatus);
}

int ConnectGW_ReleaseMemory(void *pointer)
{
    free(pointer);
    return CGW_OK;
}
