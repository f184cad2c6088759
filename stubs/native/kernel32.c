/* Stand-in for the kernel32.dll functions that the VelneLix Windows Forms program calls and Mono
 * lacks. Mono maps kernel32.dll to __Internal, so this library is loaded with LD_PRELOAD.
 * - GlobalMemoryStatusEx: the real figures of this machine (/proc/meminfo, /proc/self/status).
 * - CloseHandle: closes the token handles of the ntdll stand-in (NtClose), as on Windows.
 * - SetProcessInformation: ProcessPowerThrottling, kept for the process like Windows does. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
int NtClose(void *h);

typedef struct {
    uint32_t Length, MemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MEMORYSTATUSEX;

static long long field(const char *file, const char *key) /* kB, 0 when missing */
{
    char line[256]; long long v = 0; size_t n = strlen(key);
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, key, n) && line[n] == ':') { v = atoll(line + n + 1); break; }
    fclose(f);
    return v;
}

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    if (!m || m->Length != sizeof *m) { errno = ERROR_INVALID_PARAMETER; return 0; }
    uint64_t total = field("/proc/meminfo", "MemTotal") * 1024ull, avail = field("/proc/meminfo", "MemAvailable") * 1024ull;
    uint64_t swap = field("/proc/meminfo", "SwapTotal") * 1024ull, swapFree = field("/proc/meminfo", "SwapFree") * 1024ull;
    if (!total) { errno = ERROR_INVALID_PARAMETER; return 0; }
    m->MemoryLoad = (uint32_t)(100 - avail * 100 / total);
    m->TotalPhys = total; m->AvailPhys = avail;
    m->TotalPageFile = total + swap; m->AvailPageFile = avail + swapFree; /* commit limit and what is left */
    m->TotalVirtual = 0x7FFFFFFE0000ull;                                 /* 64-bit user address space */
    m->AvailVirtual = m->TotalVirtual - field("/proc/self/status", "VmSize") * 1024ull;
    m->AvailExtendedVirtual = 0;
    errno = 0;
    return 1;
}

int CloseHandle(void *h)
{
    if (NtClose(h) != 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    errno = 0;
    return 1;
}

/* PROCESS_POWER_THROTTLING_STATE: Version 1, ControlMask and StateMask of EXECUTION_SPEED (1) and
   IGNORE_TIMER_RESOLUTION (4). */
static uint32_t throttleControl, throttleState;

int SetProcessInformation(void *process, int infoClass, const uint32_t *info, uint32_t size)
{
    if (!process) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (infoClass != 4 || !info || size != 12 || info[0] != 1 || (info[1] & ~5u) || (info[2] & ~info[1]))
    { errno = ERROR_INVALID_PARAMETER; return 0; }
    throttleControl = (throttleControl & ~info[1]) | info[1];
    throttleState = (throttleState & ~info[1]) | info[2];
    errno = 0;
    return 1;
}
