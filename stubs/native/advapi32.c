/* Stand-in for the advapi32.dll token functions that the VelneLix Windows Forms program calls
 * (Mem.EnablePrivilege), loaded by Mono as libadvapi32.so from LD_LIBRARY_PATH. The token lives
 * in the ntdll stand-in, as on Windows. Mono's SetLastError reads errno after the call, so errno
 * carries the Win32 last error: 0 on success, ERROR_NOT_ALL_ASSIGNED when a privilege is not held. */
#include <errno.h>
#include <stdint.h>
#include <string.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
int NtOpenProcessToken(void *process, uint32_t access, void **token);
int NtAdjustPrivilegesToken(void *token, int disableAll, const uint32_t *state);

static int win32(int status) /* NTSTATUS of the ntdll stand-in to the Win32 last error */
{
    switch (status)
    {
    case 0: return 0;
    case 0x106: return ERROR_NOT_ALL_ASSIGNED;
    case (int)0xC0000008: return ERROR_INVALID_HANDLE;
    case (int)0xC0000022: return ERROR_ACCESS_DENIED;
    default: return ERROR_INVALID_PARAMETER;
    }
}

int OpenProcessToken(void *process, uint32_t access, void **token)
{
    errno = win32(NtOpenProcessToken(process, access, token));
    return errno == 0;
}

/* Privilege names and their LUIDs on Windows (2..36). */
static const char *names[] = { "SeCreateTokenPrivilege", "SeAssignPrimaryTokenPrivilege", "SeLockMemoryPrivilege",
    "SeIncreaseQuotaPrivilege", "SeMachineAccountPrivilege", "SeTcbPrivilege", "SeSecurityPrivilege",
    "SeTakeOwnershipPrivilege", "SeLoadDriverPrivilege", "SeSystemProfilePrivilege", "SeSystemtimePrivilege",
    "SeProfileSingleProcessPrivilege", "SeIncreaseBasePriorityPrivilege", "SeCreatePagefilePrivilege",
    "SeCreatePermanentPrivilege", "SeBackupPrivilege", "SeRestorePrivilege", "SeShutdownPrivilege",
    "SeDebugPrivilege", "SeAuditPrivilege", "SeSystemEnvironmentPrivilege", "SeChangeNotifyPrivilege",
    "SeRemoteShutdownPrivilege", "SeUndockPrivilege", "SeSyncAgentPrivilege", "SeEnableDelegationPrivilege",
    "SeManageVolumePrivilege", "SeImpersonatePrivilege", "SeCreateGlobalPrivilege",
    "SeTrustedCredManAccessPrivilege", "SeRelabelPrivilege", "SeIncreaseWorkingSetPrivilege",
    "SeTimeZonePrivilege", "SeCreateSymbolicLinkPrivilege", "SeDelegateSessionUserImpersonatePrivilege" };

/* The name arrives as UTF-16 (CharSet.Unicode); privilege names are ASCII, compared ignoring case. */
int LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, uint32_t *luid)
{
    (void)system; /* only the local system is known */
    if (!name || !luid) { errno = ERROR_INVALID_PARAMETER; return 0; }
    for (unsigned i = 0; i < sizeof names / sizeof *names; i++)
    {
        const char *n = names[i]; const uint16_t *w = name;
        while (*n && *w && (*w | 32) == (uint16_t)(*n | 32)) { n++; w++; }
        if (!*n && !*w) { luid[0] = i + 2; luid[1] = 0; errno = 0; return 1; }
    }
    errno = ERROR_NO_SUCH_PRIVILEGE;
    return 0;
}
int LookupPrivilegeValue(const uint16_t *system, const uint16_t *name, uint32_t *luid)
{
    return LookupPrivilegeValueW(system, name, luid);
}

/* Returns true whenever the call itself worked; whether every privilege was granted is told by the
   last error only, as on Windows. PreviousState is not kept (the program asks for none). */
int AdjustTokenPrivileges(void *token, int disableAll, const uint32_t *state, uint32_t len, void *prev, uint32_t *ret)
{
    (void)len; (void)prev;
    if (ret) *ret = 0;
    int e = win32(NtAdjustPrivilegesToken(token, disableAll, state));
    errno = e;
    return e == 0 || e == ERROR_NOT_ALL_ASSIGNED;
}
