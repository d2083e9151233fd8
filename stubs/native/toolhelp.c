/* Stand-in for Windows CE's toolhelp.dll: a snapshot of the real processes in /proc, handed out
   as PROCESSENTRY32 records. A process's exe file is the name of its first argument ending in
   ".exe" (so "mono /x/NaviStarter.exe" is "NaviStarter.exe"), else the name of its program. */
#define _POSIX_C_SOURCE 200809L
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ENTRY_SIZE 564   /* sizeof(PROCESSENTRY32) on Windows CE */
#define PID_OFFSET 8
#define EXE_OFFSET 36
#define EXE_CHARS 260

struct proc { unsigned pid; char name[1024]; };
struct snapshot { struct proc *procs; size_t count, next; };

/* Reads /proc/PID/cmdline whole; returns its length (0 if empty or unreadable). */
static size_t read_cmdline(const char *pid, char **out)
{
    char path[300];
    size_t len = 0, cap = 4096, n;
    char *buf;
    FILE *f;

    *out = NULL;
    snprintf(path, sizeof path, "/proc/%s/cmdline", pid);
    if (!(f = fopen(path, "rb")))
        return 0;
    if (!(buf = malloc(cap + 1))) {
        fclose(f);
        return 0;
    }
    while ((n = fread(buf + len, 1, cap - len, f)) > 0) {
        len += n;
        if (len == cap) {
            char *bigger = realloc(buf, cap * 2 + 1);
            if (!bigger)
                break;
            buf = bigger;
            cap *= 2;
        }
    }
    fclose(f);
    buf[len] = '\0';
    *out = buf;
    return len;
}

static const char *base_name(const char *s)
{
    const char *slash = strrchr(s, '/');
    return slash ? slash + 1 : s;
}

/* The exe file name of a command line (NUL-separated arguments). */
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

static int by_pid(const void *a, const void *b)
{
    unsigned x = ((const struct proc *)a)->pid, y = ((const struct proc *)b)->pid;
    return x < y ? -1 : x > y;
}

void *CreateToolhelp32Snapshot(unsigned flags, unsigned pid)
{
    struct snapshot *s;
    struct dirent *e;
    size_t cap = 0;
    DIR *d;

    (void)flags;
    (void)pid;
    if (!(d = opendir("/proc")))
        return NULL;
    if (!(s = calloc(1, sizeof *s))) {
        closedir(d);
        return NULL;
    }
    while ((e = readdir(d)) != NULL) {
        char *cmd;
        size_t len;

        if (!isdigit((unsigned char)e->d_name[0]))
            continue;
        len = read_cmdline(e->d_name, &cmd);
        if (len > 0 && cmd[0] != '\0') {
            if (s->count == cap) {
                struct proc *more = realloc(s->procs, (cap ? cap * 2 : 64) * sizeof *more);
                if (!more) {
                    free(cmd);
                    break;
                }
                s->procs = more;
                cap = cap ? cap * 2 : 64;
            }
            s->procs[s->count].pid = (unsigned)strtoul(e->d_name, NULL, 10);
            snprintf(s->procs[s->count].name, sizeof s->procs[0].name, "%s", exe_name(cmd, len));
            s->count++;
        }
        free(cmd);
    }
    closedir(d);
    qsort(s->procs, s->count, sizeof *s->procs, by_pid);
    return s;
}

static void put16(unsigned char *p, unsigned v)
{
    p[0] = v & 0xFF;
    p[1] = (v >> 8) & 0xFF;
}

/* Fills pe with entry number s->next and moves on; 0 when there is none. */
static int write_entry(struct snapshot *s, unsigned char *pe)
{
    const unsigned char *c;
    unsigned char *out;
    uint32_t v;
    int used = 0;

    if (!s || !pe || s->next >= s->count)
        return 0;
    memset(pe, 0, ENTRY_SIZE);
    v = ENTRY_SIZE;
    memcpy(pe, &v, 4);
    v = s->procs[s->next].pid;
    memcpy(pe + PID_OFFSET, &v, 4);

    /* UTF-8 -> UTF-16LE, at most EXE_CHARS - 1 units, then NUL (already zeroed) */
    out = pe + EXE_OFFSET;
    c = (const unsigned char *)s->procs[s->next].name;
    while (*c) {
        unsigned cp = 0xFFFD;
        int extra = 0, i;

        if (*c < 0x80) cp = *c, extra = 0;
        else if ((*c & 0xE0) == 0xC0) cp = *c & 0x1F, extra = 1;
        else if ((*c & 0xF0) == 0xE0) cp = *c & 0x0F, extra = 2;
        else if ((*c & 0xF8) == 0xF0) cp = *c & 0x07, extra = 3;
        c++;
        for (i = 0; i < extra; i++) {
            if ((*c & 0xC0) != 0x80) {
                cp = 0xFFFD;
                break;
            }
            cp = (cp << 6) | (*c++ & 0x3F);
        }
        if (cp > 0x10FFFF || (cp >= 0xD800 && cp <= 0xDFFF))
            cp = 0xFFFD;
        if (cp >= 0x10000) {
            if (used + 2 > EXE_CHARS - 1)
                break;
            cp -= 0x10000;
            put16(out + 2 * used++, 0xD800 + (cp >> 10));
            put16(out + 2 * used++, 0xDC00 + (cp & 0x3FF));
        } else {
            if (used + 1 > EXE_CHARS - 1)
                break;
            put16(out + 2 * used++, cp);
        }
    }
    s->next++;
    return 1;
}

int Process32First(void *h, unsigned char *pe)
{
    if (!h)
        return 0;
    ((struct snapshot *)h)->next = 0;
    return write_entry(h, pe);
}

int Process32Next(void *h, unsigned char *pe)
{
    return write_entry(h, pe);
}

int CloseToolhelp32Snapshot(void *h)
{
    struct snapshot *s = h;
    if (!s)
        return 0;
    free(s->procs);
    free(s);
    return 1;
}
