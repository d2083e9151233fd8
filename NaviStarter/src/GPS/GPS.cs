using System;
using DrateMex.Properties;

namespace DrateMex.GPS
{
    /// <summary>
    /// Type of fix.
    /// </summary>
    public enum FixType
    {
        /// <summary>
        /// Fix type is not available.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// 2D fix.
        /// </summary>
        _2D = 1,
        /// <summary>
        /// 3D fix.
        /// </summary>
        _3D = 2
    }

    /// <summary>
    /// Fix selection.
    /// </summary>
    public enum FixSelection
    {
        /// <summary>
        /// Not available.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Automatic (auto-select 2D/3D).
        /// </summary>
        Auto = 1,
        /// <summary>
        /// Manual (forced 2D/3D).
        /// </summary>
        Manual = 2
    }

    /// <summary>
    /// Fix quality.
    /// </summary>
    public enum FixQuality
    {
        /// <summary>
        /// Not available.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// GPS fix.
        /// </summary>
        GPS = 1,
        /// <summary>
        /// DGPS fix (differential).
        /// </summary>
        DGPS = 2
    }
}
