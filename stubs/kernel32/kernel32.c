/* Stand-in for the two kernel32.dll calls that ObviNex's Sys class makes (GlobalMemoryStatusEx and
 * GetSystemTimes), which Mono does not provide. Reads Linux's /proc/meminfo and /proc/stat and fills
 * in the Windows structures and units. stubs/with-stubs.sh builds it with gcc into libkernel32.so
 * and maps the two kernel32.dll entries to it through a copy of Mono's config (MONO_CONFIG). */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
             ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Reads a /proc file into buf behind a '\n', so that every line starts after one; 0 when it can't. */
static int slurp(const char *file, char *buf, size_t size)
{
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    buf[0] = '\n';
    buf[1 + fread(buf + 1, 1, size - 2, f)] = 0;
    fclose(f);
    return 1;
}

/* The value in kB of the line "Name:" in text that slurp read, in bytes; 0 when missing. */
static uint64_t field(const char *text, const char *name)
{
    char key[64];
    unsigned long long kb = 0;
    const char *p;
    snprintf(key, sizeof key, "\n%s:", name);
    if ((p = strstr(text, key))) sscanf(p + strlen(key), "%llu", &kb);
    return (uint64_t)kb * 1024;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *s)
{
    char mem[8192], self[8192];
    if (!s || s->dwLength != sizeof *s || !slurp("/proc/meminfo", mem, sizeof mem)) return 0;
    uint64_t total = field(mem, "MemTotal"), avail = field(mem, "MemAvailable");
    if (total == 0) return 0;
    s->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    s->ullTotalPhys = total;
    s->ullAvailPhys = avail;
    s->ullTotalPageFile = total + field(mem, "SwapTotal");     /* Windows' commit limit: memory plus page file */
    s->ullAvailPageFile = avail + field(mem, "SwapFree");
    s->ullTotalVirtual = (uint64_t)1 << 47;                     /* the user-mode address space of x64 */
    s->ullAvailVirtual = s->ullTotalVirtual - (slurp("/proc/self/status", self, sizeof self) ? field(self, "VmSize") : 0);
    s->ullAvailExtendedVirtual = 0;
    return 1;
}

/* Times since boot in 100 ns units; kernel time includes idle time, as on Windows. */
int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long us = 0, ni = 0, sy = 0, id = 0, io = 0, irq = 0, sirq = 0, st = 0;
    long hz = sysconf(_SC_CLK_TCK);
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq, &st);
    fclose(f);
    if (n < 4 || hz <= 0) return 0;
    int64_t unit = 10000000 / hz;
    if (idle) *idle = (int64_t)(id + io) * unit;
    if (kernel) *kernel = (int64_t)(sy + irq + sirq + st + id + io) * unit;
    if (user) *user = (int64_t)(us + ni) * unit;
    return 1;
}
