/*
 * Holds at most one power requirement for a named device through coredll.dll. SetRequirement
 * releases any earlier requirement before requesting the given device power state, and Release or
 * Dispose hands the held one back.
 */
#region

using System;
using System.Runtime.InteropServices;

#endregion

namespace DrateMex {
    internal class PowerManager : IDisposable {
        /// <summary>
        /// D0 is full power, and higher values are lower Windows CE device power states.
        /// </summary>
        public enum DevicePowerState : int {
            D0 = 0,
            D1,
            D2,
            D3,
            D4       
        }

        [DllImport("coredll.dll", SetLastError = true)]
        static extern IntPtr SetPowerRequirement(string device, DevicePowerState ceDevicePowerState, DevicePowerFlags deviceFlags, IntPtr systemState, uint stateFlags);

        [DllImport("coredll.dll")]
        static extern int ReleasePowerRequirement(IntPtr handle);

        [Flags]
        enum DevicePowerFlags : uint {
            PowerName = 0x00000001,
            PowerForce = 0x00001000
        }

        readonly string deviceName;

        public PowerManager (string deviceName) {
            this.deviceName = deviceName;
        }

        IntPtr _handle = IntPtr.Zero;

        public void SetRequirement (DevicePowerState powerState) {
            Release ();
            // PowerName marks deviceName as a device name. A zero handle means the request failed,
            // and Release then has nothing to release.
            _handle = SetPowerRequirement (deviceName, powerState, DevicePowerFlags.PowerName, IntPtr.Zero, 0);
        }

        public void Release () {
            if (_handle != IntPtr.Zero) {
                ReleasePowerRequirement (_handle);
                _handle = IntPtr.Zero;
            }
        }

        public void Dispose () {
            Release ();
        }
    }
}
