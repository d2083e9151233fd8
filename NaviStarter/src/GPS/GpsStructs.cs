/*
 * Value structs for GPS data: SystemTime keeps broken-down date fields in the same order as the
 * Win32 SYSTEMTIME structure and turns them into a DateTime. SatellitesArray exposes twelve 32-bit
 * slots through a read-only indexer. SatelliteInView pairs a bitmask of valid fields with one
 * satellite's readings, and callers check IsValid before trusting a reading.
 */
using System;

namespace DrateMex.GPS
{
    struct SystemTime
    {
        private UInt16 year;
        private UInt16 month;
        /// <summary>
        /// dayOfWeek is stored but GetDateTime does not use it, because DateTime works out the
        /// weekday from the date itself.
        /// </summary>
        private UInt16 dayOfWeek;
        private UInt16 day;
        private UInt16 hour;
        private UInt16 minute;
        private UInt16 second;
        private UInt16 milliseconds;

        /// <summary>
        /// The DateTime constructor throws ArgumentOutOfRangeException for any field out of range.
        /// For example, a default struct has month 0 and throws, and milliseconds must be 0 to 999.
        /// </summary>
        internal DateTime GetDateTime(DateTimeKind dtk)
        {
            return new DateTime(
                (Int32)year,
                (Int32)month,
                (Int32)day,
                (Int32)hour,
                (Int32)minute,
                (Int32)second,
                (Int32)milliseconds,
                dtk);
        }
    }

    struct SatellitesArray
    {
        /// <summary>
        /// Twelve separate fields instead of an array keep the struct a fixed inline size with no
        /// heap reference inside it.
        /// </summary>
        private UInt32 _0, _1, _2, _3, _4, _5, _6, _7, _8, _9, _10, _11;

        /// <summary>
        /// Maps index 0 to 11 onto the matching field, so this[3] returns _3. Any other index, such
        /// as 12 or -1, throws IndexOutOfRangeException.
        /// </summary>
        internal UInt32 this[Int32 index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return _0;
                    case 1:
                        return _1;
                    case 2:
                        return _2;
                    case 3:
                        return _3;
                    case 4:
                        return _4;
                    case 5:
                        return _5;
                    case 6:
                        return _6;
                    case 7:
                        return _7;
                    case 8:
                        return _8;
                    case 9:
                        return _9;
                    case 10:
                        return _10;
                    case 11:
                        return _11;
                    default:
                        throw new IndexOutOfRangeException("Not in range 0 - 11");
                }
            }
        }
    }

    public struct SatelliteInView
    {
        /// <summary>
        /// Bitmask tested against DataField values. A reading whose bit is clear holds no
        /// meaningful value.
        /// </summary>
        internal Int32 validFields;
        internal UInt32 identifier;
        internal UInt32 elevation;
        internal UInt32 azimuth;
        internal UInt32 signalToNoiseRatio;

        [Flags]
        public enum DataField
        {
            None = 0x00000000,
            SatellitesInViewPRNs = 0x00004000,
            SatellitesInViewElevation = 0x00008000,
            SatellitesInViewAzimuth = 0x00010000,
            SatellitesInViewSignalToNoiseRatio = 0x00020000
        }

        /// <summary>
        /// Returns true if any bit of field is also set in validFields. A combined flag therefore
        /// tests "any", not "all", and None always gives false.
        /// </summary>
        public bool IsValid(DataField field)
        {
            return (validFields & (Int32)field) != 0;
        }

        public UInt32 Identifier
        {
            get { return identifier; }
        }

        public UInt32 Elevation
        {
            get { return elevation; }
        }

        public UInt32 Azimuth
        {
            get { return azimuth; }
        }

        public UInt32 SignalToNoiseRatio
        {
            get { return signalToNoiseRatio; }
        }
    }
}
