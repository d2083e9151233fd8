/*
 * Mirrors the native position record that the GPS driver fills: the class is laid out
 * sequentially, so its fields are marshalled in declaration order and must keep exactly this order
 * and these types. Callers check a field's bit with IsValid before reading the matching property,
 * because a value counts only when the driver has set its bit.
 */
using System;
using System.Runtime.InteropServices;

namespace DrateMex.GPS
{
    /// <summary>
    /// The GPS intermediate driver's GPS_POSITION, filled by GPSGetPosition.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class GPSPosition
    {
        /// <summary>
        /// Flags of the fields that hold valid data.
        /// </summary>
        [Flags]
        public enum Field
        {
            UTCtime = 0x00000001,
            Latitude = 0x00000002,
            Longitude = 0x00000004,
            Speed = 0x00000008,
            Heading = 0x00000010,
            AltitudeWRTSeaLevel = 0x00000040,
            SatelliteCount = 0x00000800
        }

        /// <summary>
        /// Both are preset before the record is handed over; size is the marshalled size of this
        /// whole class, so adding or removing any field below changes it.
        /// </summary>
        private int version = 1;
        private int size = Marshal.SizeOf(typeof(GPSPosition));
        private int validFields;
        private int flags;
        private SystemTime utcTime;
        private double latitude;
        private double longitude;
        private float speed;
        private float heading;
        private double magneticVariation;
        private float altitudeWRTSeaLevel;
        private float altitudeWRTEllipsoid;
        private FixQuality fixQuality;
        private FixType fixType;
        private FixSelection selectionType;
        private float positionDilutionOfPrecision;
        private float horizontalDilutionOfPrecision;
        private float verticalDilutionOfPrecision;
        private uint satelliteCount;
        private SatellitesArray satellitesUsedPRNs;
        private uint satellitesInViewCount;
        private SatellitesArray satellitesInViewPRNs;
        private SatellitesArray satellitesInViewElevation;
        private SatellitesArray satellitesInViewAzimuth;
        private SatellitesArray satellitesInViewSignalToNoiseRatio;

        /// <summary>
        /// Tests bits of validFields: with validFields 0x06, Latitude (0x02) and Longitude (0x04)
        /// give true and Speed (0x08) gives false. Flags or'd together give true if any one of them
        /// is set.
        /// </summary>
        public bool IsValid(Field field)
        {
            return (validFields & (int)field) != 0;
        }

        public DateTime UTCTime
        {
            get { return utcTime.GetDateTime(DateTimeKind.Utc); }
        }

        public double Latitude
        {
            get { return latitude; }
        }

        public double Longitude
        {
            get { return longitude; }
        }

        public float Speed
        {
            get { return speed; }
        }

        public float Heading
        {
            get { return heading; }
        }

        public float AltitudeWRTSeaLevel
        {
            get { return altitudeWRTSeaLevel; }
        }

        public uint SatelliteCount
        {
            get { return satelliteCount; }
        }
    }
}
