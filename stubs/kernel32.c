/* A Linux stand-in for the kernel32.dll calls that Native.cs makes (InstallDirectory): only those
   functions, doing their work on the Linux file system. kernel32.targets builds it into
   libkernel32.dll.so, which is loaded with LD_PRELOAD so that its close() sees SafeFileHandle close. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/syscall.h>
#include <unistd.h>

struct handle
{
    int fd;
    dev_t device;
    ino_t inode;
    uint32_t access, share;
    int pending;
    char *path;
    struct handle *next;
};

struct search
{
    DIR *directory;
    char path[];
};

#pragma pack(push, 4)
struct information
{
    uint32_t attributes;
    int64_t creation, access, write;
    uint32_t volume, size_high, size_low, links, index_high, index_low;
};
#pragma pack(pop)

struct find_data
{
    uint32_t attributes, times[6], size_high, size_low, reserved[2];
    uint16_t name[260], alternate_name[14];
};

static struct handle *handles;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int windows_error(int error)
{
    return error == ENOENT ? 2 : error == ENOTDIR ? 3 : error == EEXIST ? 183 : 5;
}

static int fail(int error)
{
    errno = error;
    return 0;
}

static intptr_t invalid(int error)
{
    errno = error;
    return -1;
}

static uint32_t attributes(const struct stat *status)
{
    if (S_ISLNK(status->st_mode))
        return 0x400;
    if (S_ISDIR(status->st_mode))
        return 0x10;
    return status->st_mode & 0222 ? 0x80 : 0x1;
}

static char *linux_path(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    char *result = malloc(length * 3 + 1), *out = result;
    if (length >= 4 && text[0] == '\\' && text[1] == '\\' && text[2] == '?' && text[3] == '\\')
        text += 4;
    for (; *text; text++)
    {
        uint32_t c = *text == '\\' ? '/' : *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80)
            *out++ = c;
        else
        {
            int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            *out++ = (0xFF00 >> (more + 1) & 0xFF) | c >> 6 * more;
            while (more--)
                *out++ = 0x80 | (c >> 6 * more & 0x3F);
        }
    }
    *out = 0;
    return result;
}

static size_t utf16(const unsigned char *text, uint16_t *out, size_t size)
{
    size_t count = 0;
    while (*text)
    {
        uint32_t c = *text++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? 0x3F >> more : 0x7F;
        while (more-- && *text)
            c = c << 6 | (*text++ & 0x3F);
        if (c >= 0x10000)
        {
            if (count < size)
                out[count] = 0xD800 + ((c - 0x10000) >> 10);
            count++;
            c = 0xDC00 + (c & 0x3FF);
        }
        if (count < size)
            out[count] = c;
        count++;
    }
    return count;
}

intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security,
    uint32_t creation, uint32_t flags, void *template)
{
    char *path = linux_path(name);
    int fd = open(path, O_PATH | O_CLOEXEC | (flags & 0x00200000 ? O_NOFOLLOW : 0));
    if (fd < 0)
    {
        int error = windows_error(errno);
        free(path);
        return invalid(error);
    }
    struct stat status;
    fstat(fd, &status);
    pthread_mutex_lock(&lock);
    for (struct handle *open = handles; open && (access & ~0x180U); open = open->next)
        if (open->device == status.st_dev && open->inode == status.st_ino
            && ((access & 0x10000 && !(open->share & 4)) || (open->access & 0x10000 && !(share & 4))))
        {
            pthread_mutex_unlock(&lock);
            syscall(SYS_close, fd);
            free(path);
            return invalid(32);
        }
    struct handle *record = malloc(sizeof *record);
    *record = (struct handle) { fd, status.st_dev, status.st_ino, access, share, 0, path, handles };
    handles = record;
    pthread_mutex_unlock(&lock);
    return fd;
}

int close(int fd)
{
    pthread_mutex_lock(&lock);
    struct handle **link = &handles;
    while (*link && (*link)->fd != fd)
        link = &(*link)->next;
    struct handle *closed = *link;
    if (closed)
    {
        *link = closed->next;
        if (closed->pending)
        {
            struct handle *other = handles;
            while (other && (other->device != closed->device || other->inode != closed->inode))
                other = other->next;
            if (!other)
                unlink(closed->path);
        }
        free(closed->path);
        free(closed);
    }
    pthread_mutex_unlock(&lock);
    return syscall(SYS_close, fd);
}

int GetFileInformationByHandle(intptr_t handle, struct information *information)
{
    struct stat status;
    if (fstat(handle, &status) < 0)
        return fail(windows_error(errno));
    *information = (struct information) {
        attributes(&status), 0, 0, 0, status.st_dev, (uint64_t)status.st_size >> 32, status.st_size,
        status.st_nlink, (uint64_t)status.st_ino >> 32, status.st_ino };
    return 1;
}

int SetFileInformationByHandle(intptr_t handle, int kind, const uint8_t *information, uint32_t size)
{
    struct stat status;
    if (fstat(handle, &status) < 0)
        return fail(windows_error(errno));
    if (kind == 0)
    {
        char path[32];
        uint32_t wanted;
        memcpy(&wanted, information + 32, sizeof wanted);
        snprintf(path, sizeof path, "/proc/self/fd/%d", (int)handle);
        mode_t mode = status.st_mode & 07777;
        if (chmod(path, wanted & 0x1 ? mode & ~0222 : mode | 0200) < 0)
            return fail(windows_error(errno));
        return 1;
    }
    if (*information && attributes(&status) & 0x1)
        return fail(5);
    pthread_mutex_lock(&lock);
    for (struct handle *open = handles; open; open = open->next)
        if (open->device == status.st_dev && open->inode == status.st_ino)
            open->pending = *information;
    pthread_mutex_unlock(&lock);
    return 1;
}

uint32_t GetFinalPathNameByHandle(intptr_t handle, uint16_t *buffer, uint32_t size, uint32_t flags)
{
    char link[32], path[PATH_MAX + 4] = "\\\\?\\";
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t length = readlink(link, path + 4, PATH_MAX - 1);
    if (length < 0)
        return fail(windows_error(errno));
    path[length + 4] = 0;
    size_t count = utf16((unsigned char *)path, buffer, size);
    if (count >= size)
        return count + 1;
    buffer[count] = 0;
    return count;
}

int CreateDirectory(const uint16_t *name, void *security)
{
    char *path = linux_path(name);
    int result = mkdir(path, 0777), error = errno;
    free(path);
    return result == 0 ? 1 : fail(windows_error(error));
}

int FindNextFile(intptr_t handle, struct find_data *data)
{
    struct search *search = (struct search *)handle;
    memset(data, 0, sizeof *data);
    errno = 0;
    struct dirent *entry = readdir(search->directory);
    if (!entry)
        return fail(errno ? windows_error(errno) : 18);
    char path[PATH_MAX];
    struct stat status;
    snprintf(path, sizeof path, "%s/%s", search->path, entry->d_name);
    if (lstat(path, &status) < 0)
        return fail(windows_error(errno));
    data->attributes = attributes(&status);
    size_t count = utf16((unsigned char *)entry->d_name, data->name, 259);
    data->name[count < 259 ? count : 259] = 0;
    return 1;
}

int FindClose(intptr_t handle)
{
    struct search *search = (struct search *)handle;
    if (search->directory)
        closedir(search->directory);
    free(search);
    return 1;
}

intptr_t FindFirstFile(const uint16_t *pattern, struct find_data *data)
{
    char *path = linux_path(pattern), *slash = strrchr(path, '/');
    if (slash)
        *slash = 0;
    struct search *search = malloc(sizeof *search + strlen(path) + 1);
    strcpy(search->path, path);
    free(path);
    search->directory = opendir(search->path);
    if (search->directory && FindNextFile((intptr_t)search, data))
        return (intptr_t)search;
    int error = search->directory ? errno : windows_error(errno);
    FindClose((intptr_t)search);
    return invalid(error);
}
