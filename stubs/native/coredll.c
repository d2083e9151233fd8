/* Stand-in for Windows CE's coredll.dll: power requirements go to DEVICE_DIR/power.txt, sounds
   played from memory to DEVICE_DIR/sound/NNNN.wav with a line in sound/log.txt, the wave volume
   is kept in memory (and logged); the idle timer and key events do nothing. */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define SND_MEMORY 0x4

static unsigned wave_volume = 0xFFFFFFFFu;

/* Builds DEVICE_DIR/rel into path and creates the folders on the way; 0 on success. */
static int device_path(char *path, size_t size, const char *rel)
{
    const char *dir = getenv("DEVICE_DIR");
    char *q;

    if (!dir || !*dir)
        dir = "device";
    if (snprintf(path, size, "%s/%s", dir, rel) >= (int)size)
        return -1;
    for (q = path + 1; *q; q++)
        if (*q == '/') {
            *q = '\0';
            mkdir(path, 0777);   /* EEXIST and the like: the open that follows tells */
            *q = '/';
        }
    return 0;
}

/* Appends one formatted line to DEVICE_DIR/rel; 0 on success. */
static int append_line(const char *rel, const char *fmt, ...)
{
    char path[4096];
    va_list ap;
    FILE *f;
    int bad;

    if (device_path(path, sizeof path, rel) != 0 || !(f = fopen(path, "a")))
        return -1;
    va_start(ap, fmt);
    bad = vfprintf(f, fmt, ap) < 0;
    va_end(ap);
    bad |= fputc('\n', f) == EOF;
    bad |= fclose(f) != 0;
    return bad ? -1 : 0;
}

void *SetPowerRequirement(const char *device, int devicePowerState, unsigned deviceFlags,
                          void *systemState, unsigned stateFlags)
{
    char *handle;

    if (!device || !(handle = strdup(device)))
        return NULL;
    append_line("power.txt", "%s D%d", device, devicePowerState);
    return handle;
}

int ReleasePowerRequirement(void *handle)
{
    append_line("power.txt", "%s released", (const char *)handle);
    free(handle);
    return 0;
}

void SystemIdleTimerReset(void)
{
}

void keybd_event(unsigned char bVk, unsigned char bScan, int dwFlags, int dwExtraInfo)
{
}

/* data is a whole WAV file in memory: "RIFF", then its size less 8 as a little-endian uint32. */
int PlaySound(const unsigned char *data, void *hmod, int flags)
{
    char path[4096], rel[32];
    size_t size, done = 0;
    int fd = -1, n;

    if (!data)
        return append_line("sound/log.txt", "stop") == 0;
    if (memcmp(data, "RIFF", 4) != 0)
        return 0;
    size = 8 + ((size_t)data[4] | (size_t)data[5] << 8 | (size_t)data[6] << 16 | (size_t)data[7] << 24);

    for (n = 1; n <= 9999; n++) {
        snprintf(rel, sizeof rel, "sound/%04d.wav", n);
        if (device_path(path, sizeof path, rel) != 0)
            return 0;
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0666);
        if (fd >= 0 || errno != EEXIST)
            break;
    }
    if (fd < 0)
        return 0;
    while (done < size) {
        ssize_t w = write(fd, data + done, size - done);
        if (w < 0) {
            if (errno == EINTR)
                continue;
            close(fd);
            return 0;
        }
        done += (size_t)w;
    }
    if (close(fd) != 0)
        return 0;
    return append_line("sound/log.txt", "play %04d.wav", n) == 0;
}

int waveOutSetVolume(void *hwo, unsigned volume)
{
    wave_volume = volume;
    append_line("sound/log.txt", "volume %u", volume);
    return 0;
}

int waveOutGetVolume(void *hwo, unsigned *volume)
{
    *volume = wave_volume;
    return 0;
}
