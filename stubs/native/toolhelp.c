/* Stand-in for Windows CE's toolhelp.dll: a snapshot of the real processes in /proc, handed out
   as PROCESSENTRY32 records. A process's exe file is the name of its first argument ending in
   ".exe" (so "mono /x/NaviStarter.exe" is "NaviStarter.exe"), else the name of its program. */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ENTRY_SIZE 564   /* sizeof(PROCESSENTRY32) on Windows CE */
#define PID_OFFSET 8
#define EXE_OFFSET 36
#define EXE_CHARS 260

struct proc { uint32_t pid; char name[EXE_CHARS]; };
struct snapshot { struct proc *procs; size_t count, next; };

static const char *base_name(const char *s)
{
    const char *slash = strrchr(s, '/');
    return slash ? slash + 1 : s;
}

/* The exe file name of a command line (NUL-separated arguments, len bytes). */
static const char *exe_name(const char *cmd, size_t len)
{
    const char *arg;
    for (arg = cmd; arg < cmd + len; arg += strlen(arg) + 1) {
        size_t n = strlen(arg);
        if (n >= 4 && strcmp(arg + n - 4, ".exe") == 0)
            return base_name(arg);
    }
    return base_name(cmd);
}

void *CreateToolhelp32Snapshot(unsigned flags, unsigned pid)
{
    struct snapshot *s = calloc(1, sizeof *s);
    DIR *d = opendir("/proc");
    struct dirent *e;
    char path[300], cmd[8192];

    while (d && (e = readdir(d))) {
        FILE *f;
        size_t len = 0;

        if (e->d_name[0] < '0' || e->d_name[0] > '9')
            continue;
        snprintf(path, sizeof path, "/proc/%s/cmdline", e->d_name);
        if ((f = fopen(path, "rb"))) {
            len = fread(cmd, 1, sizeof cmd - 1, f);
            fclose(f);
        }
        if (len == 0)   /* kernel threads, zombies and processes gone meanwhile */
            continue;
        cmd[len] = '\0';
        s->procs = realloc(s->procs, (s->count + 1) * sizeof *s->procs);
        s->procs[s->count].pid = (uint32_t)atoi(e->d_name);
        snprintf(s->procs[s->count].name, EXE_CHARS, "%s", exe_name(cmd, len));
        s->count++;
    }
    if (d)
        closedir(d);
    return s;
}

/* Fills pe with the next entry; 0 when there is none. The name is ASCII, widened to UTF-16. */
int Process32Next(void *h, unsigned char *pe)
{
    struct snapshot *s = h;
    uint32_t size = ENTRY_SIZE;
    const char *c;
    int i;

    if (s->next >= s->count)
        return 0;
    memset(pe, 0, ENTRY_SIZE);
    memcpy(pe, &size, 4);
    memcpy(pe + PID_OFFSET, &s->procs[s->next].pid, 4);
    for (c = s->procs[s->next].name, i = 0; *c; c++, i++)
        pe[EXE_OFFSET + 2 * i] = (unsigned char)*c;
    s->next++;
    return 1;
}

int Process32First(void *h, unsigned char *pe)
{
    ((struct snapshot *)h)->next = 0;
    return Process32Next(h, pe);
}

int CloseToolhelp32Snapshot(void *h)
{
    struct snapshot *s = h;
    free(s->procs);
    free(s);
    return 1;
}
