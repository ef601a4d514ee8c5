/*
 * Stand-in for the Windows process-memory calls of kernel32 that GameProcess imports, for Linux
 * test machines that have no Windows. Built by .ci/run as kernel32.dll.so, a name .NET probes for
 * "kernel32.dll". OpenProcess takes the game stand-in's memory image from the process itself: the
 * first argument of its command line (see fft_enhanced.c). The image is mapped at the process's
 * main-module base, the start of its executable's first mapping in /proc/<pid>/maps. Reads and
 * writes go to the image file; VirtualQueryEx reports the image as one committed read-write
 * private region and everything below it as free.
 */
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct { int pid; int fd; uint64_t base; uint64_t size; } Process;

typedef struct {
    uint64_t BaseAddress, AllocationBase;
    uint32_t AllocationProtect;
    uint16_t PartitionId;
    uint64_t RegionSize;
    uint32_t State, Protect, Type;
} MemoryInfo;

static int image_path(int pid, char *path, size_t size) {
    char name[64], line[8192];
    snprintf(name, sizeof name, "/proc/%d/cmdline", pid);
    FILE *file = fopen(name, "rb");
    if (!file) return -1;
    size_t length = fread(line, 1, sizeof line - 1, file);
    fclose(file);
    line[length] = 0;
    size_t first = strlen(line);
    if (first + 1 >= length) return -1;
    snprintf(path, size, "%s", line + first + 1);
    return 0;
}

static int module_base(int pid, uint64_t *base) {
    char name[64], exe[4096], line[8192];
    snprintf(name, sizeof name, "/proc/%d/exe", pid);
    ssize_t length = readlink(name, exe, sizeof exe - 1);
    if (length < 0) return -1;
    exe[length] = 0;
    snprintf(name, sizeof name, "/proc/%d/maps", pid);
    FILE *file = fopen(name, "r");
    if (!file) return -1;
    int found = -1;
    while (fgets(line, sizeof line, file)) {
        char *path = strchr(line, '/');
        if (!path) continue;
        path[strcspn(path, "\n")] = 0;
        if (strcmp(path, exe) == 0) { *base = strtoull(line, NULL, 16); found = 0; break; }
    }
    fclose(file);
    return found;
}

void *OpenProcess(uint32_t access, int inherit, int pid) {
    (void)access; (void)inherit;
    char path[4096];
    uint64_t base;
    struct stat info;
    if (image_path(pid, path, sizeof path) || module_base(pid, &base)) { errno = ESRCH; return NULL; }
    int fd = open(path, O_RDWR);
    if (fd < 0 || fstat(fd, &info)) return NULL;
    Process *process = malloc(sizeof *process);
    *process = (Process){ pid, fd, base, (uint64_t)info.st_size };
    return process;
}

static int inside(Process *process, uint64_t address, uint64_t size) {
    return address >= process->base && size <= process->size && address - process->base <= process->size - size;
}

int ReadProcessMemory(Process *process, uint64_t address, void *buffer, uint64_t size, uint64_t *read) {
    *read = 0;
    if (!inside(process, address, size)) { errno = EFAULT; return 0; }
    ssize_t count = pread(process->fd, buffer, size, (off_t)(address - process->base));
    if (count < 0) return 0;
    *read = (uint64_t)count;
    return (uint64_t)count == size;
}

int WriteProcessMemory(Process *process, uint64_t address, const void *buffer, uint64_t size, uint64_t *written) {
    *written = 0;
    if (!inside(process, address, size)) { errno = EFAULT; return 0; }
    ssize_t count = pwrite(process->fd, buffer, size, (off_t)(address - process->base));
    if (count < 0) return 0;
    *written = (uint64_t)count;
    return (uint64_t)count == size;
}

uint64_t VirtualQueryEx(Process *process, uint64_t address, MemoryInfo *info, uint64_t size) {
    if (size < sizeof *info || address >= process->base + process->size) return 0;
    memset(info, 0, sizeof *info);
    if (address < process->base) {
        info->RegionSize = process->base;
        info->State = 0x10000; /* MEM_FREE */
        info->Protect = 0x01;  /* PAGE_NOACCESS */
    } else {
        info->BaseAddress = info->AllocationBase = process->base;
        info->RegionSize = process->size;
        info->State = 0x1000;  /* MEM_COMMIT */
        info->Protect = info->AllocationProtect = 0x04; /* PAGE_READWRITE */
        info->Type = 0x20000;  /* MEM_PRIVATE */
    }
    return sizeof *info;
}

int VirtualProtectEx(Process *process, uint64_t address, uint64_t size, uint32_t protect, uint32_t *old) {
    (void)protect;
    *old = 0x04;
    return inside(process, address, size);
}

int FlushInstructionCache(Process *process, uint64_t address, uint64_t size) {
    (void)process; (void)address; (void)size;
    return 1;
}

/* A process handle is signalled once the process has ended: 0 is WAIT_OBJECT_0, 0x102 WAIT_TIMEOUT. */
uint32_t WaitForSingleObject(Process *process, uint32_t milliseconds) {
    (void)milliseconds;
    return kill(process->pid, 0) != 0 && errno == ESRCH ? 0 : 0x102;
}
