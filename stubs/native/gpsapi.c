/* Stand-in for Windows CE's gpsapi.dll (the GPS intermediate driver): GPSGetPosition reports
   the position written in DEVICE_DIR/gps.txt, one line
   "latitude longitude speed heading altitude satellites utc" (utc as yyyy-MM-ddTHH:mm:ss),
   a field written "-" left invalid. No file, or one that can't be parsed: the call fails. */
#define _POSIX_C_SOURCE 200809L
#include <locale.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define GPS_VALID_UTC_TIME              0x00000001
#define GPS_VALID_LATITUDE              0x00000002
#define GPS_VALID_LONGITUDE             0x00000004
#define GPS_VALID_SPEED                 0x00000008
#define GPS_VALID_HEADING               0x00000010
#define GPS_VALID_ALTITUDE_WRT_SEA_LEVEL 0x00000040
#define GPS_VALID_SATELLITE_COUNT       0x00000800

typedef struct {
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

typedef struct {
    uint32_t dwVersion;
    uint32_t dwSize;
    uint32_t dwValidFields;
    uint32_t dwFlags;
    SYSTEMTIME stUTCTime;
    double dblLatitude;
    double dblLongitude;
    float flSpeed;
    float flHeading;
    double dblMagneticVariation;
    float flAltitudeWRTSeaLevel;
    float flAltitudeWRTEllipsoid;
    int32_t FixQuality;
    int32_t FixType;
    int32_t SelectionType;
    float flPositionDilutionOfPrecision;
    float flHorizontalDilutionOfPrecision;
    float flVerticalDilutionOfPrecision;
    uint32_t dwSatelliteCount;
    uint32_t rgdwSatellitesUsedPRNs[12];
    uint32_t dwSatellitesInView;
    uint32_t rgdwSatellitesInViewPRNs[12];
    uint32_t rgdwSatellitesInViewElevation[12];
    uint32_t rgdwSatellitesInViewAzimuth[12];
    uint32_t rgdwSatellitesInViewSignalToNoiseRatio[12];
} GPS_POSITION;

_Static_assert(sizeof(GPS_POSITION) == 344, "GPS_POSITION must be 344 bytes");
_Static_assert(offsetof(GPS_POSITION, dblLatitude) == 32, "dblLatitude at 32");
_Static_assert(offsetof(GPS_POSITION, dwSatelliteCount) == 96, "dwSatelliteCount at 96");

static int device_handle;

void *GPSOpenDevice(void *newLocationData, void *deviceStateChange, const char *deviceName,
                    unsigned flags)
{
    (void)newLocationData;
    (void)deviceStateChange;
    (void)deviceName;
    (void)flags;
    return &device_handle;
}

unsigned GPSCloseDevice(void *h)
{
    (void)h;
    return 0;
}

/* A number field: 1 and *out set if valid, 0 if "-", -1 if it can't be parsed. */
static int number(const char *tok, double *out)
{
    char *end;
    if (strcmp(tok, "-") == 0)
        return 0;
    *out = strtod(tok, &end);
    return end != tok && *end == '\0' ? 1 : -1;
}

/* Day of the week, 0 = Sunday (Sakamoto's method). */
static int day_of_week(int y, int m, int d)
{
    static const int t[] = { 0, 3, 2, 5, 0, 3, 5, 1, 4, 6, 2, 4 };
    if (m < 3)
        y--;
    return (y + y / 4 - y / 100 + y / 400 + t[m - 1] + d) % 7;
}

static int days_in_month(int y, int m)
{
    static const int days[] = { 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
    return days[m - 1] + (m == 2 && y % 4 == 0 && (y % 100 != 0 || y % 400 == 0));
}

/* Parses the gps.txt line into p (from dwValidFields on); 0 on success. */
static int parse(char *line, GPS_POSITION *p)
{
    char *tok[7], *save = NULL;
    double v[5];
    int valid[5], i, n, Y = 0, M = 0, D = 0, h = 0, m = 0, s = 0;
    unsigned long sats = 0;
    uint32_t fields = 0;

    for (i = 0; i < 7; i++)
        if (!(tok[i] = strtok_r(i ? NULL : line, " \t\r\n", &save)))
            return -1;
    for (i = 0; i < 5; i++)
        if ((valid[i] = number(tok[i], &v[i])) < 0)
            return -1;
    if (strcmp(tok[5], "-") != 0) {
        char *end;
        if (tok[5][0] < '0' || tok[5][0] > '9')
            return -1;
        sats = strtoul(tok[5], &end, 10);
        if (*end != '\0' || sats > 0xFFFFFFFFul)
            return -1;
        fields |= GPS_VALID_SATELLITE_COUNT;
    }
    if (strcmp(tok[6], "-") != 0) {
        n = 0;
        if (sscanf(tok[6], "%4d-%2d-%2dT%2d:%2d:%2d%n", &Y, &M, &D, &h, &m, &s, &n) != 6
            || tok[6][n] != '\0' || Y < 1601 || M < 1 || M > 12 || D < 1
            || h < 0 || h > 23 || m < 0 || m > 59 || s < 0 || s > 59 || D > days_in_month(Y, M))
            return -1;
        fields |= GPS_VALID_UTC_TIME;
    }

    memset((char *)p + offsetof(GPS_POSITION, dwValidFields), 0,
           sizeof *p - offsetof(GPS_POSITION, dwValidFields));
    if (fields & GPS_VALID_UTC_TIME) {
        p->stUTCTime.wYear = (uint16_t)Y;
        p->stUTCTime.wMonth = (uint16_t)M;
        p->stUTCTime.wDayOfWeek = (uint16_t)day_of_week(Y, M, D);
        p->stUTCTime.wDay = (uint16_t)D;
        p->stUTCTime.wHour = (uint16_t)h;
        p->stUTCTime.wMinute = (uint16_t)m;
        p->stUTCTime.wSecond = (uint16_t)s;
    }
    if (valid[0]) { p->dblLatitude = v[0]; fields |= GPS_VALID_LATITUDE; }
    if (valid[1]) { p->dblLongitude = v[1]; fields |= GPS_VALID_LONGITUDE; }
    if (valid[2]) { p->flSpeed = (float)v[2]; fields |= GPS_VALID_SPEED; }
    if (valid[3]) { p->flHeading = (float)v[3]; fields |= GPS_VALID_HEADING; }
    if (valid[4]) { p->flAltitudeWRTSeaLevel = (float)v[4]; fields |= GPS_VALID_ALTITUDE_WRT_SEA_LEVEL; }
    p->dwSatelliteCount = (uint32_t)sats;
    p->dwValidFields = fields;
    return 0;
}

unsigned GPSGetPosition(void *h, GPS_POSITION *p, unsigned maximumAge, unsigned flags)
{
    const char *dir = getenv("DEVICE_DIR");
    char path[4096], line[512];
    locale_t c_locale, old;
    FILE *f;
    int ok;

    (void)h;
    (void)maximumAge;
    (void)flags;
    if (!p)
        return 87;   /* ERROR_INVALID_PARAMETER */
    if (!dir || !*dir)
        dir = "device";
    snprintf(path, sizeof path, "%s/gps.txt", dir);
    if (!(f = fopen(path, "r")))
        return 1;
    ok = fgets(line, sizeof line, f) != NULL;
    fclose(f);
    if (!ok)
        return 1;

    /* strtod reads '.' whatever locale the host process has set */
    if (!(c_locale = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0)))
        return 1;
    old = uselocale(c_locale);
    ok = parse(line, p) == 0;
    uselocale(old);
    freelocale(c_locale);
    return ok ? 0 : 1;
}
