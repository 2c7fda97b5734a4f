/* Stand-in for the Windows kernel (kernel32.dll) and its removable drives, for running ImageCopy
 * under Mono. Each drive is a file in the folder $IMAGECOPY_DRIVES named by its letter ("E"); its
 * bytes are the whole disk, in 512-byte sectors. Only the calls that the program makes are here.
 * Built by stubs/run; zlib1.dll resolves to this library too, whose -lz brings the real zlib. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define FD(h) ((int)(intptr_t)(h))

static char driveOf[4096]; /* the drive letter an open handle belongs to, or 0 for a plain file */

/* the drive letter of an open handle, or 0 */
static char driveLetter(void *handle)
{
    return FD(handle) >= 0 && FD(handle) < (int)sizeof driveOf ? driveOf[FD(handle)] : 0;
}

static void drivePath(char letter, char *path, size_t size)
{
    const char *dir = getenv("IMAGECOPY_DRIVES");
    snprintf(path, size, "%s/%c", dir ? dir : ".", letter);
}

uint32_t GetLogicalDrives(void)
{
    uint32_t mask = 0;
    const char *dir = getenv("IMAGECOPY_DRIVES");
    DIR *d = opendir(dir ? dir : ".");
    struct dirent *e;
    while (d && (e = readdir(d)) != NULL)
        if (e->d_name[0] >= 'A' && e->d_name[0] <= 'Z' && e->d_name[1] == 0)
            mask |= 1u << (e->d_name[0] - 'A');
    if (d)
        closedir(d);
    return mask;
}

uint32_t GetDriveTypeA(const char *root)
{
    char path[4096];
    struct stat st;
    drivePath(root[0], path, sizeof path);
    return root[0] >= 'A' && root[0] <= 'Z' && stat(path, &st) == 0 ? 2 /* DRIVE_REMOVABLE */ : 1 /* DRIVE_NO_ROOT_DIR */;
}

void *CreateFileA(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition,
                  uint32_t flags, void *templateFile)
{
    char path[4096];
    char letter = 0;
    int mode = (access & 0x80000000u) && (access & 0x40000000u) ? O_RDWR : (access & 0x40000000u) ? O_WRONLY : O_RDONLY;
    if (strncmp(name, "\\\\.\\", 4) == 0) {
        if (strncmp(name + 4, "PhysicalDrive", 13) == 0)
            letter = 'A' + atoi(name + 17);
        else if (name[5] == ':')
            letter = name[4];
        if (letter < 'A' || letter > 'Z') {
            errno = ENOENT;
            return INVALID_HANDLE;
        }
        drivePath(letter, path, sizeof path);
        name = path;
    } else if (disposition == 2 /* CREATE_ALWAYS */)
        mode |= O_CREAT | O_TRUNC;
    int fd = open(name, mode, 0644);
    if (fd < 0)
        return INVALID_HANDLE;
    if (fd < (int)sizeof driveOf)
        driveOf[fd] = letter;
    return (void *)(intptr_t)fd;
}

int CloseHandle(void *handle)
{
    if (FD(handle) >= 0 && FD(handle) < (int)sizeof driveOf)
        driveOf[FD(handle)] = 0;
    return close(FD(handle)) == 0;
}

int ReadFile(void *handle, void *buffer, uint32_t size, uint32_t *bytesRead, void *overlapped)
{
    ssize_t n = read(FD(handle), buffer, size);
    *bytesRead = n > 0 ? (uint32_t)n : 0;
    return n >= 0;
}

int WriteFile(void *handle, const void *buffer, uint32_t size, uint32_t *written, void *overlapped)
{
    struct stat st;
    *written = 0;
    /* a disk does not grow: writing past its last sector fails */
    if (driveLetter(handle) && fstat(FD(handle), &st) == 0
        && lseek(FD(handle), 0, SEEK_CUR) + size > st.st_size) {
        errno = ENOSPC;
        return 0;
    }
    ssize_t n = write(FD(handle), buffer, size);
    if (n > 0)
        *written = (uint32_t)n;
    return n == (ssize_t)size;
}

int GetFileSizeEx(void *handle, int64_t *size)
{
    struct stat st;
    if (fstat(FD(handle), &st) != 0)
        return 0;
    *size = st.st_size;
    return 1;
}

int DeviceIoControl(void *handle, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize,
                    uint32_t *returned, void *overlapped)
{
    struct stat st;
    char letter = driveLetter(handle);
    *returned = 0;
    if (!letter || fstat(FD(handle), &st) != 0) {
        errno = ENOTBLK;
        return 0;
    }
    switch (code) {
    case 0x90018: /* FSCTL_LOCK_VOLUME */
    case 0x9001C: /* FSCTL_UNLOCK_VOLUME */
    case 0x90020: /* FSCTL_DISMOUNT_VOLUME */
        return 1;
    case 0x2D1080: { /* IOCTL_STORAGE_GET_DEVICE_NUMBER: device type, device number, partition */
        uint32_t number[3] = { 7 /* FILE_DEVICE_DISK */, (uint32_t)(letter - 'A'), 1 };
        if (outSize < sizeof number)
            break;
        memcpy(out, number, sizeof number);
        *returned = sizeof number;
        return 1;
    }
    case 0x70000: { /* IOCTL_DISK_GET_DRIVE_GEOMETRY: cylinders, media type, tracks, sectors, bytes */
        struct { int64_t cylinders; uint32_t mediaType, tracks, sectors, bytes; } geometry =
            { st.st_size / 512, 11 /* RemovableMedia */, 1, 1, 512 };
        if (outSize < sizeof geometry)
            break;
        memcpy(out, &geometry, sizeof geometry);
        *returned = sizeof geometry;
        return 1;
    }
    }
    errno = EINVAL;
    return 0;
}

uint32_t GetLastError(void)
{
    return (uint32_t)errno;
}

uint32_t FormatMessageA(uint32_t flags, const void *source, uint32_t id, uint32_t language, char *buffer,
                        uint32_t size, char **arguments)
{
    snprintf(buffer, size, "%s", strerror((int)id));
    return (uint32_t)strlen(buffer);
}

uint32_t GetTickCount(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
}
