/* Stand-in for the few Windows functions whose answer on Linux is known, so that the program's
 * own code can run under Mono. It is not Windows: every function not listed here stays missing,
 * and a call to it fails as it should. stubs/run builds it and maps kernel32.dll and user32.dll
 * to it.
 *
 * GetCurrentPackageFullName: this process has no package identity (APPMODEL_ERROR_NO_PACKAGE).
 * GlobalMemoryStatusEx: this machine's memory, from /proc/meminfo.
 * GetSystemTimes: this machine's CPU times, from /proc/stat, in 100 ns units; kernel time
 *   includes idle time, as on Windows.
 * EnumDisplayDevices(W): FALSE, no display adapter enumerated.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define APPMODEL_ERROR_NO_PACKAGE 15700

int32_t GetCurrentPackageFullName(uint32_t *length, uint16_t *name)
{
    (void)name;
    if (length) *length = 0;
    return APPMODEL_ERROR_NO_PACKAGE;
}

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
        ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Reads "Name: value kB" lines; returns bytes, or 0 when the name is absent. */
static uint64_t field_kb(FILE *file, const char *name)
{
    char line[256];
    unsigned long long value;
    size_t length = strlen(name);
    rewind(file);
    while (fgets(line, sizeof line, file))
        if (strncmp(line, name, length) == 0 && line[length] == ':' && sscanf(line + length + 1, "%llu", &value) == 1)
            return (uint64_t)value * 1024;
    return 0;
}

int32_t GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    if (!status || status->dwLength != sizeof *status) return 0;
    FILE *meminfo = fopen("/proc/meminfo", "r");
    if (!meminfo) return 0;
    uint64_t total = field_kb(meminfo, "MemTotal"), available = field_kb(meminfo, "MemAvailable");
    uint64_t limit = field_kb(meminfo, "CommitLimit"), committed = field_kb(meminfo, "Committed_AS");
    fclose(meminfo);
    FILE *self = fopen("/proc/self/status", "r");
    uint64_t used = self ? field_kb(self, "VmSize") : 0;
    if (self) fclose(self);
    if (total == 0) return 0;
    status->dwMemoryLoad = (uint32_t)(100 * (total - available) / total);
    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->ullTotalPageFile = limit;
    status->ullAvailPageFile = limit > committed ? limit - committed : 0;
    status->ullTotalVirtual = (uint64_t)1 << 47; /* the x86-64 user address space */
    status->ullAvailVirtual = status->ullTotalVirtual - used;
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

int32_t GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long u, n, s, i, w, q, sq, st;
    FILE *stat = fopen("/proc/stat", "r");
    if (!stat) return 0;
    int read = fscanf(stat, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &q, &sq, &st);
    fclose(stat);
    long hz = sysconf(_SC_CLK_TCK);
    if (read != 8 || hz <= 0) return 0;
    int64_t unit = 10000000 / hz;
    int64_t idle_time = (int64_t)(i + w) * unit;
    if (idle) *idle = idle_time;
    if (kernel) *kernel = (int64_t)(s + q + sq) * unit + idle_time;
    if (user) *user = (int64_t)(u + n) * unit;
    return 1;
}

int32_t EnumDisplayDevicesW(const uint16_t *device, uint32_t number, void *display, uint32_t flags)
{
    (void)device; (void)number; (void)display; (void)flags;
    return 0;
}

int32_t EnumDisplayDevices(const uint16_t *device, uint32_t number, void *display, uint32_t flags)
{
    return EnumDisplayDevicesW(device, number, display, flags);
}
