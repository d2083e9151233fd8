/* Stand-in for Windows CE's sms.dll: SmsSendMessage appends the message to
   DEVICE_DIR/sms/outbox.txt as "number<TAB>port<TAB>text", the port being the destination port
   of the application-port header (0 without one). */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

typedef struct {
    intptr_t dwMessageOptions;
    int psMessageClass;
    int psReplaceOption;
    intptr_t dwHeaderDataSize;
    unsigned char pbHeaderData[140];
    int fMessageContainsEMSHeaders;
    intptr_t dwProtocolID;
} TEXT_PROVIDER_SPECIFIC_DATA;

_Static_assert(offsetof(TEXT_PROVIDER_SPECIFIC_DATA, dwProtocolID) == 168, "dwProtocolID at 168");

#define ADDRESS_CHARS 256   /* SMS_ADDRESS.ptsAddress */

intptr_t SmsOpen(const char *protocol, intptr_t modes, intptr_t *handle, intptr_t event)
{
    if (handle)
        *handle = 1;
    return 0;
}

intptr_t SmsClose(intptr_t h)
{
    return 0;
}

/* Writes n UTF-16LE units from s as UTF-8, stopping at a NUL if stop_at_nul; lone surrogates
   become U+FFFD. */
static void put_utf16(FILE *f, const unsigned char *s, size_t n, int stop_at_nul)
{
    size_t i;
    for (i = 0; i < n; i++) {
        unsigned cp = s[2 * i] | s[2 * i + 1] << 8;
        if (cp == 0 && stop_at_nul)
            break;
        if (cp >= 0xD800 && cp <= 0xDBFF && i + 1 < n) {
            unsigned lo = s[2 * i + 2] | s[2 * i + 3] << 8;
            if (lo >= 0xDC00 && lo <= 0xDFFF) {
                cp = 0x10000 + ((cp - 0xD800) << 10) + (lo - 0xDC00);
                i++;
            }
        }
        if (cp >= 0xD800 && cp <= 0xDFFF)
            cp = 0xFFFD;
        if (cp < 0x80) {
            fputc(cp, f);
        } else if (cp < 0x800) {
            fputc(0xC0 | cp >> 6, f);
            fputc(0x80 | (cp & 0x3F), f);
        } else if (cp < 0x10000) {
            fputc(0xE0 | cp >> 12, f);
            fputc(0x80 | (cp >> 6 & 0x3F), f);
            fputc(0x80 | (cp & 0x3F), f);
        } else {
            fputc(0xF0 | cp >> 18, f);
            fputc(0x80 | (cp >> 12 & 0x3F), f);
            fputc(0x80 | (cp >> 6 & 0x3F), f);
            fputc(0x80 | (cp & 0x3F), f);
        }
    }
}

intptr_t SmsSendMessage(intptr_t h, intptr_t smsc, const unsigned char *destAddress,
                        intptr_t validity, const unsigned char *data, intptr_t dataSize,
                        const TEXT_PROVIDER_SPECIFIC_DATA *psd, intptr_t psdSize, int encoding,
                        intptr_t options, intptr_t msgId)
{
    const char *dir = getenv("DEVICE_DIR");
    char path[4096];
    unsigned port = 0;
    FILE *f;
    int bad;

    if (psd && psd->dwHeaderDataSize >= 4)
        port = (unsigned)psd->pbHeaderData[2] << 8 | psd->pbHeaderData[3];

    if (!dir || !*dir)
        dir = "device";
    mkdir(dir, 0777);   /* EEXIST and the like: the fopen that follows tells */
    snprintf(path, sizeof path, "%s/sms", dir);
    mkdir(path, 0777);
    snprintf(path, sizeof path, "%s/sms/outbox.txt", dir);
    if (!(f = fopen(path, "a")))
        return 1;
    put_utf16(f, destAddress + 4, ADDRESS_CHARS, 1);
    fprintf(f, "\t%u\t", port);
    if (data && dataSize > 0)
        put_utf16(f, data, (size_t)dataSize / 2, 0);
    fputc('\n', f);
    bad = ferror(f);
    bad |= fclose(f) != 0;
    return bad ? 1 : 0;
}
