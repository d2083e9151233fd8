/* Stand-in for the JBlend Java VM (\Windows\jblend.exe); it runs no Java. A native program, so
   that the device starts it by name from its search path and it stays one process under its
   own name. "-R N.jar": runs as the VM of suite N until killed. A JAD's path: installs it as
   java/<next N>.raw beside itself (a header line, then the JAD's text), then runs as its VM. */
#define _DEFAULT_SOURCE
#include <dirent.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static void install(const char *jad)
{
    char self[PATH_MAX], dir[PATH_MAX], raw[PATH_MAX + 32], buf[4096];
    ssize_t len = readlink("/proc/self/exe", self, sizeof self - 1);
    int next = 1;
    size_t n;
    struct dirent *e;
    DIR *d;
    FILE *in, *out;

    if (len < 0)
        return;
    self[len] = 0;
    snprintf(dir, sizeof dir, "%s/java", dirname(self));
    mkdir(dir, 0755);
    if ((d = opendir(dir))) {
        while ((e = readdir(d)))
            if (strstr(e->d_name, ".raw") && atoi(e->d_name) >= next)
                next = atoi(e->d_name) + 1;
        closedir(d);
    }
    if (!(in = fopen(jad, "rb")))
        return;
    snprintf(raw, sizeof raw, "%s/%d.raw", dir, next);
    if ((out = fopen(raw, "wb"))) {
        fprintf(out, "JBlend suite %d\n", next);
        while ((n = fread(buf, 1, sizeof buf, in)) > 0)
            fwrite(buf, 1, n, out);
        fclose(out);
    }
    fclose(in);
}

int main(int argc, char **argv)
{
    if (argc > 1 && strcmp(argv[1], "-R") != 0)
        install(argv[1]);
    for (;;)
        pause();
}
