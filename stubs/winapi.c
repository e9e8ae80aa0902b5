/*
 * Stand-in for the Windows system DLLs that Mono on Linux lacks (kernel32, ntdll, user32, dwmapi),
 * for the calls ObnoLin.exe makes. ObnoLin.exe.config maps each DLL name to this library
 * (libobnowin.so). Strings arrive as UTF-16, as the callers marshal them (CharSet.Unicode).
 *   kernel32: GetVolumePathNameW and GetDiskFreeSpaceExW read the real mount point and free space.
 *   ntdll:    RtlGetVersion reports the running kernel's version numbers.
 *   user32, dwmapi: window dragging and the frame colour are the desktop's job here; these calls
 *   do nothing and report success.
 */
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/utsname.h>
#include <stdio.h>

/* UTF-16 path (backslashes allowed, as MONO_IOMAP=all allows them) to a UTF-8 Unix path. */
int to_unix_path(const uint16_t *in, char *out, size_t size) {
    size_t n = 0;
    for (; in && *in; in++) {
        uint32_t c = *in == '\\' ? '/' : *in;
        if (n + 4 >= size) return 0;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
    return n > 0 && out[0] == '/';
}

/* The nearest folder of the path that exists: a missing target is measured on its parent. */
static int existing_ancestor(char *path, struct stat *st) {
    while (stat(path, st) != 0) {
        char *slash = strrchr(path, '/');
        if (!slash) return 0;
        if (slash == path) { path[1] = 0; return stat(path, st) == 0; }
        *slash = 0;
    }
    return 1;
}

int GetVolumePathNameW(const uint16_t *path, uint16_t *volume, int length) {
    char unix_path[4096], parent[4096];
    struct stat st, up;
    if (!to_unix_path(path, unix_path, sizeof unix_path) || !existing_ancestor(unix_path, &st)) return 0;
    /* Walk up while the parent lies on the same device: the last folder is the mount point. */
    for (;;) {
        char *slash;
        if (strcmp(unix_path, "/") == 0) break;
        strcpy(parent, unix_path);
        slash = strrchr(parent, '/');
        if (slash == parent) parent[1] = 0; else *slash = 0;
        if (stat(parent, &up) != 0 || up.st_dev != st.st_dev) break;
        strcpy(unix_path, parent);
    }
    size_t n = strlen(unix_path), i;
    if (unix_path[n - 1] != '/') unix_path[n++] = '/';
    if ((int)n + 1 > length) return 0;
    for (i = 0; i < n; i++) volume[i] = (unsigned char)unix_path[i];
    volume[n] = 0;
    return 1;
}

int GetDiskFreeSpaceExW(const uint16_t *path, uint64_t *free_to_caller, uint64_t *total, uint64_t *total_free) {
    char unix_path[4096];
    struct stat st;
    struct statvfs vfs;
    if (!to_unix_path(path, unix_path, sizeof unix_path) || !existing_ancestor(unix_path, &st) || statvfs(unix_path, &vfs) != 0) return 0;
    if (free_to_caller) *free_to_caller = (uint64_t)vfs.f_bavail * vfs.f_frsize;
    if (total) *total = (uint64_t)vfs.f_blocks * vfs.f_frsize;
    if (total_free) *total_free = (uint64_t)vfs.f_bfree * vfs.f_frsize;
    return 1;
}

typedef struct { uint32_t size, major, minor, build, platform; char service_pack[128]; } os_version_info;

int RtlGetVersion(os_version_info *info) {
    struct utsname name;
    unsigned major = 0, minor = 0, build = 0;
    if (!info || uname(&name) != 0 || sscanf(name.release, "%u.%u.%u", &major, &minor, &build) < 2) return (int)0xC0000001;
    info->major = major; info->minor = minor; info->build = build; info->platform = 2;
    info->service_pack[0] = 0;
    return 0;
}

int ReleaseCapture(void) { return 1; }
void *SendMessage(void *window, int message, void *wparam, void *lparam) { return 0; }
int DwmSetWindowAttribute(void *window, int attribute, int *value, int size) { return 0; }
int DwmExtendFrameIntoClientArea(void *window, void *margins) { return 0; }
