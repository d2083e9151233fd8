/* Stand-in for Windows CE's gpsapi.dll (the GPS intermediate driver): GPSGetPosition reports
   the position written in DEVICE_DIR/gps.txt, one line
   "latitude longitude speed heading altitude satellites utc" (utc as yyyy-MM-ddTHH:mm:ss),
   a field written "-" left invalid. No file, or one with fewer fields: the call fails. */
#define _POSIX_C_SOURCE 200809L
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define GPS_VALID_UTC_TIME 0x00000001

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    uint32_t dwVersion, dwSize, dwValidFields, dwFlags;
    SYSTEMTIME stUTCTime;
    double dblLatitude, dblLongitude;
    float flSpeed, flHeading;
    double dblMagneticVariation;
    float flAltitudeWRTSeaLevel, flAltitudeWRTEllipsoid;
    int32_t FixQuality, FixType, SelectionType;
    float flPositionDilutionOfPrecision, flHorizontalDilutionOfPrecision, flVerticalDilutionOfPrecision;
    uint32_t dwSatelliteCount, rgdwSatellitesUsedPRNs[12], dwSatellitesInView;
    uint32_t rgdwSatellitesInViewPRNs[12], rgdwSatellitesInViewElevation[12];
    uint32_t rgdwSatellitesInViewAzimuth[12], rgdwSatellitesInViewSignalToNoiseRatio[12];
} GPS_POSITION;

_Static_assert(sizeof(GPS_POSITION) == 344, "GPS_POSITION is 344 bytes");

static int device_handle;

void *GPSOpenDevice(void *newLocationData, void *deviceStateChange, const char *deviceName, unsigned flags)
{
    return &device_handle;
}

unsigned GPSCloseDevice(void *h)
{
    return 0;
}

unsigned GPSGetPosition(void *h, GPS_POSITION *p, unsigned maximumAge, unsigned flags)
{
    /* The valid-field flag of each number in gps.txt */
    static const uint32_t valid[6] = { 0x2, 0x4, 0x8, 0x10, 0x40, 0x800 };
    const char *dir = getenv("DEVICE_DIR");
    char path[4096], field[7][64];
    double value[6] = { 0 };
    locale_t c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0), old;
    SYSTEMTIME *t = &p->stUTCTime;
    FILE *f;
    int i, n = 0;

    snprintf(path, sizeof path, "%s/gps.txt", dir && *dir ? dir : "device");
    if ((f = fopen(path, "r"))) {
        n = fscanf(f, "%63s %63s %63s %63s %63s %63s %63s", field[0], field[1], field[2], field[3],
                   field[4], field[5], field[6]);
        fclose(f);
    }
    if (n != 7)
        return 1;
    p->dwValidFields = 0;
    old = uselocale(c);   /* numbers are written with '.' whatever the host's locale */
    for (i = 0; i < 6; i++)
        if (strcmp(field[i], "-") != 0) {
            value[i] = strtod(field[i], NULL);
            p->dwValidFields |= valid[i];
        }
    uselocale(old);
    freelocale(c);
    p->dblLatitude = value[0];
    p->dblLongitude = value[1];
    p->flSpeed = (float)value[2];
    p->flHeading = (float)value[3];
    p->flAltitudeWRTSeaLevel = (float)value[4];
    p->dwSatelliteCount = (uint32_t)value[5];
    memset(t, 0, sizeof *t);
    if (sscanf(field[6], "%hu-%hu-%huT%hu:%hu:%hu", &t->wYear, &t->wMonth, &t->wDay, &t->wHour,
               &t->wMinute, &t->wSecond) == 6)
        p->dwValidFields |= GPS_VALID_UTC_TIME;
    return 0;
}
