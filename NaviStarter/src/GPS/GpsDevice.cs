/*
 * Opens a GPS device handle through gpsapi.dll and, when the registry names the GPS device, holds
 * a full-power (D0) requirement on it through PowerManager. Positions are read through the open
 * handle, and Dispose closes the handle and drops the power requirement.
 */
#region

using System;
using Microsoft.Win32;
using System.Runtime.InteropServices;

#endregion

namespace DrateMex.GPS {
    public class GpsDevice : IDisposable {
        [DllImport ("gpsapi.dll")]
        static extern IntPtr GPSOpenDevice (IntPtr newLocationData, IntPtr deviceStateChange, string deviceName, uint flags);

        [DllImport ("gpsapi.dll")]
        static extern uint GPSCloseDevice (IntPtr hGPSDevice);

        [DllImport ("gpsapi.dll")]
        static extern uint GPSGetPosition (IntPtr hGPSDevice, GPSPosition result, uint maximumAge, uint flags);

        readonly IntPtr _handle;
        readonly PowerManager powerManager;

        public GpsDevice () {
            // No event handles, no device name and no flags are passed. A zero handle means the
            // open failed, and construction is aborted.
            _handle = GPSOpenDevice (IntPtr.Zero, IntPtr.Zero, null, 0);
            if (_handle == IntPtr.Zero)
                throw new Exception ("Error intializing GPS subsystem");

            RegistryKey key  = Registry.LocalMachine.OpenSubKey (@"DRIVERS\Builtin\GPSID");
            if (key != null) {
                try {
                    // The power device name is the key's Prefix value, then its Index value, then
                    // a colon. If building it or the PowerManager throws, powerManager stays null
                    // and no power requirement is set.
                    string deviceName = string.Format ("{0}{1}:", key.GetValue ("Prefix"), key.GetValue ("Index"));
                    powerManager = new PowerManager (deviceName);

                } catch {
                    powerManager = null;
                }
                key.Close ();
            }

            if (powerManager != null)
                powerManager.SetRequirement (PowerManager.DevicePowerState.D0);
        }

        public void Dispose () {
            GPSCloseDevice (_handle);

            if (powerManager != null)
                powerManager.Dispose ();
        }

        public bool GetPosition (GPSPosition buffer, uint maximumAge) {
            // GPSGetPosition returns zero on success and fills buffer in place. maximumAge is
            // passed through unchanged.
            return GPSGetPosition (_handle, buffer, maximumAge, 0) == 0;
        }
    }
}
