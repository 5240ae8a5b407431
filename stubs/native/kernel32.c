/* Stands in for kernel32.dll: GlobalMemoryStatusEx from /proc/meminfo and the process's own
 * address space; OpenProcess, GetProcessIoCounters and CloseHandle from /proc/PID/io. */
#include "winstub.h"
#include <errno.h>
#include <stdio.h>
#include <string.h>
#include <sys/resource.h>
#include <unistd.h>

typedef struct {
    uint32_t length, load;
    uint64_t total_physical, available_physical, total_page, available_page, total_virtual, available_virtual, available_extended;
} MEMORYSTATUSEX;

/* Sums "Name: value kB" lines of a /proc file for the names given, in bytes. */
static void read_kb(const char *path, const char *const *names, uint64_t *values, int count)
{
    char line[256], name[64];
    unsigned long long kb;
    FILE *f = fopen(path, "r");
    if (!f) return;
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%63[^:]: %llu", name, &kb) == 2)
            for (int i = 0; i < count; i++) if (!strcmp(name, names[i])) values[i] = kb * 1024;
    fclose(f);
}

/* The page file is Windows' commit limit, RAM plus swap here. The virtual space is the 47-bit
 * user address space of x86-64 (as on 64-bit Windows) unless a limit is set, less what this
 * process has mapped. Load is the percentage of RAM in use. */
BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    static const char *const memory[] = { "MemTotal", "MemAvailable", "SwapTotal", "SwapFree" }, *const self[] = { "VmSize" };
    uint64_t v[4] = { 0 }, mapped = 0;
    struct rlimit limit;
    if (m->length != sizeof *m) return errno = ERROR_INVALID_PARAMETER, 0;
    read_kb("/proc/meminfo", memory, v, 4);
    read_kb("/proc/self/status", self, &mapped, 1);
    if (!v[0]) return errno = ERROR_GEN_FAILURE, 0;
    m->total_physical = v[0];
    m->available_physical = v[1];
    m->total_page = v[0] + v[2];
    m->available_page = v[1] + v[3];
    m->total_virtual = getrlimit(RLIMIT_AS, &limit) == 0 && limit.rlim_cur != RLIM_INFINITY ? limit.rlim_cur : 0x7FFFFFFFF000ull;
    m->available_virtual = m->total_virtual > mapped ? m->total_virtual - mapped : 0;
    m->available_extended = 0;
    m->load = (uint32_t)((v[0] - v[1]) * 100 / v[0]);
    return 1;
}

/* A process handle is the process id itself; it opens only while /proc has the process. */
intptr_t OpenProcess(uint32_t access_mask, BOOL inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    if (pid <= 0 || access(path, F_OK)) return errno = ERROR_INVALID_PARAMETER, 0;
    return pid;
}

BOOL CloseHandle(intptr_t handle) { return handle != 0; }

/* Windows' operation and byte counts are the read and write system calls and the bytes they moved
 * (read_kb scales by 1024, which /proc/PID/io does not use). */
BOOL GetProcessIoCounters(intptr_t process, uint64_t counters[6])
{
    static const char *const names[] = { "syscr", "syscw", "rchar", "wchar" };
    uint64_t v[4] = { 0 };
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/io", (int)process);
    if (access(path, R_OK)) return errno = ERROR_GEN_FAILURE, 0;
    read_kb(path, names, v, 4);
    for (int i = 0; i < 6; i++) counters[i] = i % 3 == 2 ? 0 : v[i / 3 * 2 + i % 3] / 1024;
    return 1;
}
