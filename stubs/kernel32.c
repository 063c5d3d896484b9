/*
 * Stand-in for the two functions of Windows' kernel32.dll that HostSystemInfo calls, computed from
 * this Linux machine's /proc/stat and /proc/meminfo. Times are in 100 ns ticks, and the kernel time
 * includes the idle time, as GetSystemTimes gives them on Windows. stubs/run.sh builds it with the
 * machine's compiler and maps the two names to it in a copy of Mono's config (MONO_CONFIG).
 */
#include <stdio.h>
#include <string.h>
#include <stdint.h>

typedef struct { uint32_t low, high; } FileTime;

typedef struct {
    uint32_t length, memory_load;
    uint64_t total_physical, available_physical, total_page_file, available_page_file;
    uint64_t total_virtual, available_virtual, available_extended_virtual;
} MemoryStatus;

static void set_time(FileTime *time, unsigned long long jiffies)
{
    /* One jiffy (USER_HZ = 100) is 10 ms, which is 100,000 ticks of 100 ns. */
    unsigned long long ticks = jiffies * 100000ULL;
    time->low = (uint32_t)ticks;
    time->high = (uint32_t)(ticks >> 32);
}

int GetSystemTimes(FileTime *idle, FileTime *kernel, FileTime *user)
{
    unsigned long long u = 0, n = 0, s = 0, i = 0, w = 0, q = 0, sq = 0, st = 0;
    FILE *stat = fopen("/proc/stat", "r");
    if (!stat) return 0;
    int read = fscanf(stat, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &u, &n, &s, &i, &w, &q, &sq, &st);
    fclose(stat);
    if (read < 4) return 0;
    if (idle) set_time(idle, i + w);
    if (kernel) set_time(kernel, s + q + sq + i + w);
    if (user) set_time(user, u + n + st);
    return 1;
}

int GlobalMemoryStatusEx(MemoryStatus *status)
{
    char name[64];
    unsigned long long value, total = 0, available = 0, swap_total = 0, swap_free = 0;
    FILE *info = fopen("/proc/meminfo", "r");
    if (!info || !status) return 0;
    while (fscanf(info, "%63s %llu kB\n", name, &value) == 2) {
        if (!strcmp(name, "MemTotal:")) total = value * 1024;
        else if (!strcmp(name, "MemAvailable:")) available = value * 1024;
        else if (!strcmp(name, "SwapTotal:")) swap_total = value * 1024;
        else if (!strcmp(name, "SwapFree:")) swap_free = value * 1024;
    }
    fclose(info);
    if (!total) return 0;
    status->memory_load = (uint32_t)((total - available) * 100 / total);
    status->total_physical = total;
    status->available_physical = available;
    status->total_page_file = total + swap_total;
    status->available_page_file = available + swap_free;
    /* The user address space of a 64-bit Windows process, as the API reports it. */
    status->total_virtual = 0x7FFFFFFE0000ULL;
    status->available_virtual = 0x7FFFFFFE0000ULL;
    status->available_extended_virtual = 0;
    return 1;
}
