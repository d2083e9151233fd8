#region

using System;
using System.Runtime.InteropServices;

#endregion

namespace DrateMex {
    /// <summary>
    /// Plays WAV data from memory and sets the device volume. The MIDlet's volume levels run from 0
    /// to 100, as a J2ME VolumeControl's do; waveOut's run from 0 to 0xFFFF on each channel.
    /// </summary>
    internal static class SoundPlayer {
        const int SND_SYNC = 0x0000;
        const int SND_NODEFAULT = 0x0002;
        const int SND_MEMORY = 0x0004;
        const int MAX_LEVEL = 100;
        const uint MAX_VOLUME = 0xFFFF;

        [DllImport ("coredll.dll")]
        static extern int PlaySound (byte[] data, IntPtr hmod, int flags);

        [DllImport ("coredll.dll")]
        static extern int waveOutGetVolume (IntPtr hwo, out uint volume);

        [DllImport ("coredll.dll")]
        static extern int waveOutSetVolume (IntPtr hwo, uint volume);

        static bool muted;
        /// <summary>
        /// The level that was set before muting, brought back by unmuting.
        /// </summary>
        static int mutedLevel;

        /// <summary>
        /// Returns when the sound has played.
        /// </summary>
        public static void Play (byte[] wav) {
            PlaySound (wav, IntPtr.Zero, SND_MEMORY | SND_NODEFAULT | SND_SYNC);
        }

        public static void StopPlaying () {
            PlaySound (null, IntPtr.Zero, 0);
        }

        public static int GetSoundVolume () {
            if (muted)
                return mutedLevel;
            uint volume;
            waveOutGetVolume (IntPtr.Zero, out volume);
            return (int) (((volume & MAX_VOLUME) * MAX_LEVEL + MAX_VOLUME / 2) / MAX_VOLUME);
        }

        /// <summary>
        /// While muted, the level is kept for unmuting.
        /// </summary>
        public static void SetSoundVolume (int level) {
            if (muted)
                mutedLevel = level;
            else
                SetDeviceVolume (level);
        }

        public static void Mute (bool mute) {
            if (mute == muted)
                return;
            if (mute)
                mutedLevel = GetSoundVolume ();
            SetDeviceVolume (mute ? 0 : mutedLevel);
            muted = mute;
        }

        public static bool IsMuted () {
            return muted;
        }

        static void SetDeviceVolume (int level) {
            uint volume = (uint) Math.Max (0, Math.Min (MAX_LEVEL, level)) * MAX_VOLUME / MAX_LEVEL;
            waveOutSetVolume (IntPtr.Zero, volume | (volume << 16));
        }
    }
}
