/* Stands in for user32.dll (Windows): the foreground-window functions that the full-screen game
 * detection of Live (VelneLix/src/Live.cs) calls. Built by gcc to out/native/libuser32.so and
 * found by Mono through LD_LIBRARY_PATH.
 *
 * The "foreground window" is described by the file $VELNELIX_STATE/foreground, one line:
 *     <pid> <left> <top> <right> <bottom>
 * Its handle is the pid. There is no foreground window when the file is missing or malformed, or
 * when that process no longer runs. Nothing else of user32 is here: Program.cs's
 * SystemParametersInfo / SendMessageTimeout calls are caught when missing. */
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/types.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

/* Reads the state file; returns 1 when it names a running process. */
static int read_fg(long *pid, RECT *r)
{
    const char *dir = getenv("VELNELIX_STATE");
    char path[4096];
    RECT tmp;
    FILE *f;
    int n;
    if (!dir) return 0;
    snprintf(path, sizeof path, "%s/foreground", dir);
    if (!(f = fopen(path, "r"))) return 0;
    if (!r) r = &tmp;
    n = fscanf(f, "%ld %d %d %d %d", pid, &r->left, &r->top, &r->right, &r->bottom);
    fclose(f);
    if (n != 5 || *pid <= 0) return 0;
    return kill((pid_t)*pid, 0) == 0 || errno == EPERM;
}

void *GetForegroundWindow(void)
{
    long pid;
    return read_fg(&pid, NULL) ? (void *)(intptr_t)pid : NULL;
}

/* Returns the window's thread id (the pid here) and writes its process id; 0 for an unknown window. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    long p;
    if (!read_fg(&p, NULL) || (intptr_t)hwnd != p) return 0;
    if (pid) *pid = (uint32_t)p;
    return (uint32_t)p;
}

int GetWindowRect(void *hwnd, RECT *r)
{
    long p;
    RECT cur;
    if (!r || !read_fg(&p, &cur) || (intptr_t)hwnd != p) return 0;
    *r = cur;
    return 1;
}
