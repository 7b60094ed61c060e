/*
 * Stand-in for the case-insensitive key names of the Windows registry, loaded into Mono with
 * LD_PRELOAD. Mono keeps each registry key as a folder under $MONO_REGISTRY_PATH (default
 * /etc/mono/registry) and looks a key up by its name in lower case, so a key whose folder keeps
 * its Windows spelling (Configuration/ButtonC1) is listed by GetSubKeyNames but cannot be opened.
 * Here a path under that folder that does not exist as spelled is looked up one component at a
 * time, each missing component matched against the entries of its folder without regard to case,
 * as Windows matches key names. Every other path is passed on untouched.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define REAL(name) static __typeof__(name) *real_##name; if (!real_##name) real_##name = dlsym(RTLD_NEXT, #name)

static const char *resolve(const char *path, char *buffer, size_t size)
{
    REAL(lstat);
    REAL(opendir);
    struct stat st;
    const char *root = getenv("MONO_REGISTRY_PATH");
    if (!root || !*root) root = "/etc/mono/registry";
    size_t length = strlen(root);
    if (!path || strncmp(path, root, length) != 0 || (path[length] != '/' && path[length] != 0)
        || real_lstat(path, &st) == 0 || strlen(path) >= size)
        return path;

    memcpy(buffer, root, length + 1);
    const char *rest = path + length;
    while (*rest == '/') {
        while (*rest == '/') rest++;
        size_t part = strcspn(rest, "/");
        if (!part) break;
        size_t used = strlen(buffer);
        snprintf(buffer + used, size - used, "/%.*s", (int)part, rest);
        if (real_lstat(buffer, &st) != 0) {
            buffer[used] = 0;
            DIR *dir = real_opendir(buffer);
            struct dirent *entry;
            int found = 0;
            while (dir && !found && (entry = readdir(dir)))
                if (strlen(entry->d_name) == part && strncasecmp(entry->d_name, rest, part) == 0) {
                    snprintf(buffer + used, size - used, "/%s", entry->d_name);
                    found = 1;
                }
            if (dir) closedir(dir);
            if (!found) {
                snprintf(buffer + used, size - used, "%s", rest - 1); /* the rest as given */
                return buffer;
            }
        }
        rest += part;
    }
    return buffer;
}

#define PATH(p) char p##_buffer[4096]; const char *p##_resolved = resolve(p, p##_buffer, sizeof p##_buffer)

int stat(const char *path, struct stat *st) { REAL(stat); PATH(path); return real_stat(path_resolved, st); }
int lstat(const char *path, struct stat *st) { REAL(lstat); PATH(path); return real_lstat(path_resolved, st); }
int access(const char *path, int mode) { REAL(access); PATH(path); return real_access(path_resolved, mode); }
int mkdir(const char *path, mode_t mode) { REAL(mkdir); PATH(path); return real_mkdir(path_resolved, mode); }
int rmdir(const char *path) { REAL(rmdir); PATH(path); return real_rmdir(path_resolved); }
int unlink(const char *path) { REAL(unlink); PATH(path); return real_unlink(path_resolved); }
DIR *opendir(const char *path) { REAL(opendir); PATH(path); return real_opendir(path_resolved); }

int rename(const char *from, const char *to)
{
    REAL(rename);
    PATH(from);
    PATH(to);
    return real_rename(from_resolved, to_resolved);
}

#define NEEDS_MODE(flags) (((flags) & O_CREAT) || ((flags) & O_TMPFILE) == O_TMPFILE)

int open(const char *path, int flags, ...)
{
    REAL(open);
    va_list args;
    va_start(args, flags);
    mode_t mode = NEEDS_MODE(flags) ? va_arg(args, mode_t) : 0;
    va_end(args);
    PATH(path);
    return real_open(path_resolved, flags, mode);
}

/* The large-file names, which a Mono built with them calls instead. */
int open64(const char *path, int flags, ...)
{
    va_list args;
    va_start(args, flags);
    mode_t mode = NEEDS_MODE(flags) ? va_arg(args, mode_t) : 0;
    va_end(args);
    return open(path, flags | O_LARGEFILE, mode);
}
int stat64(const char *path, struct stat64 *st) { REAL(stat64); PATH(path); return real_stat64(path_resolved, st); }
int lstat64(const char *path, struct stat64 *st) { REAL(lstat64); PATH(path); return real_lstat64(path_resolved, st); }
