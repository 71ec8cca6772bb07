/* Stand-in for kernel32's GlobalMemoryStatusEx, read from /proc/meminfo, so that
   MemoryStatus's P/Invoke runs unchanged off Windows. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct {
    uint32_t dwLength;
    uint32_t dwMemoryLoad;
    uint64_t ullTotalPhys;
    uint64_t ullAvailPhys;
    uint64_t ullTotalPageFile;
    uint64_t ullAvailPageFile;
    uint64_t ullTotalVirtual;
    uint64_t ullAvailVirtual;
    uint64_t ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    FILE *file = fopen("/proc/meminfo", "r");
    char line[256], key[64];
    unsigned long long kilobytes, total = 0, available = 0;

    if (file == NULL || status == NULL)
        return 0;
    while (fgets(line, sizeof line, file) != NULL) {
        if (sscanf(line, "%63[^:]: %llu", key, &kilobytes) != 2)
            continue;
        if (strcmp(key, "MemTotal") == 0)
            total = kilobytes * 1024;
        else if (strcmp(key, "MemAvailable") == 0)
            available = kilobytes * 1024;
    }
    fclose(file);
    if (total == 0)
        return 0;

    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->dwMemoryLoad = (uint32_t)((total - available) * 100 / total);
    return 1;
}
