/* Stand-in for ntdll.dll (the Windows NT native API) for the VelneLix Windows Forms program under
 * Mono on Linux. Mono loads it as libntdll.so from LD_LIBRARY_PATH (out/native).
 * - NtQuerySystemInformation / NtSetSystemInformation, class 80 (SystemMemoryListInformation): the
 *   memory lists come from /proc/meminfo (free = MemFree, standby = clean file cache, modified =
 *   dirty file pages); purging the standby list drops the clean page cache
 *   (/proc/sys/vm/drop_caches). Both need SeProfileSingleProcessPrivilege enabled on the token.
 * - NtSetTimerResolution / NtQueryTimerResolution: each process's request is kept as a file
 *   $VELNELIX_STATE/timer/<pid> while it is set; the current resolution is the finest request of
 *   the processes still alive, else the default 15.625 ms.
 * - The process token (NtOpenProcessToken, NtAdjustPrivilegesToken, NtClose), shared with the
 *   kernel32 (CloseHandle) and advapi32 stand-ins, which link to this library as on Windows.
 *   An administrator (root) token holds every privilege, a standard user's only the usual five. */
#include <errno.h>
#include <signal.h>
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <stdint.h>

#define STATUS_SUCCESS 0
#define STATUS_INVALID_INFO_CLASS ((int)0xC0000003)
#define STATUS_INFO_LENGTH_MISMATCH ((int)0xC0000004)
#define STATUS_INVALID_HANDLE ((int)0xC0000008)
#define STATUS_INVALID_PARAMETER ((int)0xC000000D)
#define STATUS_ACCESS_DENIED ((int)0xC0000022)
#define STATUS_PRIVILEGE_NOT_HELD ((int)0xC0000061)
#define STATUS_TIMER_RESOLUTION_NOT_SET ((int)0xC0000245)
#define STATUS_NOT_ALL_ASSIGNED 0x00000106

#define SystemMemoryListInformation 80
#define MemoryPurgeStandbyList 4
#define SE_PROFILE_SINGLE_PROCESS 13
#define SE_PRIVILEGE_ENABLED 2u
#define SE_PRIVILEGE_REMOVED 4u
#define TOKEN_ADJUST_PRIVILEGES 0x20u

/* ---- process token ---------------------------------------------------------------------- */
static uint64_t held, enabled = 1ull << 23; /* SeChangeNotifyPrivilege is on by default */
static uint32_t handles[64];                 /* access mask + 1 of each open token handle, 0 = free */

static void token_init(void)
{
    if (held) return;
    /* Standard user: SeShutdown 19, SeChangeNotify 23, SeUndock 25, SeIncreaseWorkingSet 33,
       SeTimeZone 34. An administrator holds all 2..36. */
    held = geteuid() == 0 ? ((1ull << 37) - 4) : (1ull << 19 | 1ull << 23 | 1ull << 25 | 1ull << 33 | 1ull << 34);
}

static uint32_t *token(void *h)
{
    uintptr_t i = ((uintptr_t)h - 0x100) / 4;
    if ((uintptr_t)h < 0x100 || ((uintptr_t)h & 3) || i >= 64 || !handles[i]) return NULL;
    return &handles[i];
}

int NtOpenProcessToken(void *process, uint32_t access, void **out)
{
    token_init();
    if (!process || !out) return STATUS_INVALID_HANDLE;
    for (int i = 0; i < 64; i++)
        if (!handles[i]) { handles[i] = access + 1; *out = (void *)(uintptr_t)(0x100 + 4 * i); return STATUS_SUCCESS; }
    return STATUS_ACCESS_DENIED; /* handle table full */
}

int NtClose(void *h)
{
    uint32_t *t = token(h);
    if (!t) return STATUS_INVALID_HANDLE;
    *t = 0;
    return STATUS_SUCCESS;
}

/* TOKEN_PRIVILEGES: count, then {LUID low, LUID high, attributes} per privilege. */
int NtAdjustPrivilegesToken(void *h, int disableAll, const uint32_t *state)
{
    uint32_t *t = token(h);
    token_init();
    if (!t) return STATUS_INVALID_HANDLE;
    if (!((*t - 1) & TOKEN_ADJUST_PRIVILEGES)) return STATUS_ACCESS_DENIED;
    if (disableAll) { enabled = 0; return STATUS_SUCCESS; }
    if (!state) return STATUS_INVALID_PARAMETER;
    int missing = 0;
    for (uint32_t i = 0; i < state[0]; i++)
    {
        uint32_t luid = state[1 + 3 * i], high = state[2 + 3 * i], attr = state[3 + 3 * i];
        uint64_t bit = high == 0 && luid < 64 ? 1ull << luid : 0;
        if (!(held & bit)) { missing = 1; continue; }
        if (attr & SE_PRIVILEGE_REMOVED) { held &= ~bit; enabled &= ~bit; }
        else if (attr & SE_PRIVILEGE_ENABLED) enabled |= bit;
        else enabled &= ~bit;
    }
    return missing ? STATUS_NOT_ALL_ASSIGNED : STATUS_SUCCESS;
}

/* ---- memory lists ----------------------------------------------------------------------- */
static long long meminfo(const char *key) /* kB, 0 when missing */
{
    char line[256]; long long v = 0; size_t n = strlen(key);
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, key, n) && line[n] == ':') { v = atoll(line + n + 1); break; }
    fclose(f);
    return v;
}

int NtQuerySystemInformation(int cls, void *info, uint32_t len, uint32_t *retLen)
{
    /* SYSTEM_MEMORY_LIST_INFORMATION: Zero, Free, Modified, ModifiedNoWrite, Bad page counts,
       PageCountByPriority[8] (standby), RepurposedPagesByPriority[8], ModifiedPageCountPageFile. */
    uintptr_t *m = info;
    uint32_t need = 22 * sizeof(uintptr_t);
    if (cls != SystemMemoryListInformation) return STATUS_INVALID_INFO_CLASS;
    token_init();
    if (!(enabled & (1ull << SE_PROFILE_SINGLE_PROCESS))) return STATUS_PRIVILEGE_NOT_HELD;
    if (retLen) *retLen = need;
    if (len < need || !info) return STATUS_INFO_LENGTH_MISMATCH;
    memset(m, 0, need);
    long long dirty = meminfo("Dirty") + meminfo("Writeback");
    long long inactive = meminfo("Inactive(file)") - dirty;
    m[1] = meminfo("MemFree") / 4;                     /* 4 KB pages */
    m[2] = dirty / 4;
    m[4] = meminfo("HardwareCorrupted") / 4;
    m[5 + 2] = (inactive > 0 ? inactive : 0) / 4;      /* inactive cache: low priority standby */
    m[5 + 5] = meminfo("Active(file)") / 4;            /* active cache: normal priority standby */
    return STATUS_SUCCESS;
}

int NtSetSystemInformation(int cls, const int *info, uint32_t len)
{
    if (cls != SystemMemoryListInformation) return STATUS_INVALID_INFO_CLASS;
    if (len != 4 || !info) return STATUS_INFO_LENGTH_MISMATCH;
    token_init();
    if (!(enabled & (1ull << SE_PROFILE_SINGLE_PROCESS))) return STATUS_PRIVILEGE_NOT_HELD;
    if (*info != MemoryPurgeStandbyList) return STATUS_INVALID_PARAMETER;
    FILE *f = fopen("/proc/sys/vm/drop_caches", "w");
    if (!f) return STATUS_ACCESS_DENIED;
    int ok = fputs("1", f) >= 0;
    return fclose(f) == 0 && ok ? STATUS_SUCCESS : STATUS_ACCESS_DENIED;
}

/* ---- timer resolution (100 ns units) ---------------------------------------------------- */
#define COARSEST 156250u /* 64 Hz clock tick */
#define FINEST 5000u     /* 0.5 ms */
static uint32_t own; /* this process's request, 0 = none */

static int timer_dir(char *buf, size_t n)
{
    const char *s = getenv("VELNELIX_STATE");
    if (!s || !*s) return 0;
    snprintf(buf, n, "%s/timer", s);
    mkdir(s, 0755);
    mkdir(buf, 0755);
    return 1;
}

static uint32_t current_resolution(void)
{
    char dir[4096], path[4400]; uint32_t cur = own ? own : COARSEST;
    DIR *d;
    struct dirent *e;
    if (!timer_dir(dir, sizeof dir) || !(d = opendir(dir))) return cur;
    while ((e = readdir(d)))
    {
        int pid = atoi(e->d_name);
        unsigned v = 0;
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (kill(pid, 0) != 0 && errno == ESRCH) { unlink(path); continue; } /* request ended with its process */
        FILE *f = fopen(path, "r");
        if (f) { if (fscanf(f, "%u", &v) == 1 && v && v < cur) cur = v; fclose(f); }
    }
    closedir(d);
    return cur;
}

int NtQueryTimerResolution(uint32_t *maximum, uint32_t *minimum, uint32_t *current)
{
    if (!maximum || !minimum || !current) return STATUS_ACCESS_DENIED;
    *maximum = COARSEST; *minimum = FINEST; *current = current_resolution();
    return STATUS_SUCCESS;
}

int NtSetTimerResolution(uint32_t desired, unsigned char set, uint32_t *current)
{
    char dir[4096], path[4400];
    int st = STATUS_SUCCESS, have = timer_dir(dir, sizeof dir);
    snprintf(path, sizeof path, "%s/%d", dir, (int)getpid());
    if (set)
    {
        own = desired < FINEST ? FINEST : desired > COARSEST ? COARSEST : desired;
        FILE *f = have ? fopen(path, "w") : NULL;
        if (f) { fprintf(f, "%u\n", own); fclose(f); }
    }
    else if (!own) st = STATUS_TIMER_RESOLUTION_NOT_SET;
    else { own = 0; if (have) unlink(path); }
    if (current) *current = current_resolution();
    return st;
}
