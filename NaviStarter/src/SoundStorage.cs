/*
 * Holds raw sound clips, a mapper from sound numbers to clip indices, and the body of a WAV fmt
 * chunk. From these it builds one WAV file that plays several clips in a row. SetData replaces all
 * three together and Clean drops them. Every access takes lock(this), which is reentrant, so the
 * property locks nested inside the public methods don't block. PrepareToPlay writes a RIFF header
 * sized for the chosen clips and appends their bytes in order, returning null when no data is set
 * or any clip can't be found.
 */
#region

using System.IO;
using DrateMex.Io;

#endregion

namespace DrateMex {
    internal class SoundStorage {
        /// <summary>
        /// Four-byte chunk identifiers that GetHeader writes into every header.
        /// </summary>
        readonly byte[] WAV_HEADER_RIFF;
        readonly byte[] WAV_HEADER_WAVE;
        readonly byte[] WAV_HEADER_FMT_;
        readonly byte[] WAV_HEADER_DATA;

        /// <summary>
        /// resourcesData holds the clips, and mapper maps a sound number to a clip index.
        /// fmtChunkData is copied unchanged into the fmt chunk.
        /// </summary>
        byte[][] resourcesData;
        byte[] mapper;
        byte[] fmtChunkData;

        public SoundStorage () {
            this.WAV_HEADER_RIFF = new byte[] {0x52, 0x49, 0x46, 0x46};
            this.WAV_HEADER_WAVE = new byte[] {0x57, 0x41, 0x56, 0x45};
            this.WAV_HEADER_FMT_ = new byte[] {0x66, 0x6d, 0x74, 0x20};
            this.WAV_HEADER_DATA = new byte[] {0x64, 0x61, 0x74, 0x61};
        }

        byte[][] ResourcesData {
            get {
                lock (this)
                    return resourcesData;
            }
            set {
                lock (this)
                    this.resourcesData = value;
            }
        }

        byte[] Mapper {
            get {
                lock (this)
                    return mapper;
            }
            set {
                lock (this)
                    this.mapper = value;
            }
        }

        byte[] FmtChunkData {
            get {
                lock (this)
                    return fmtChunkData;
            }
            set {
                lock (this)
                    this.fmtChunkData = value;
            }
        }

        public void Clean () {
            // All three fields are cleared under one lock, so GetData never returns a mix of old
            // and cleared values.
            lock (this) {
                ResourcesData = null;
                Mapper = null;
                FmtChunkData = null;
            }
        }

        public void SetData (byte[][] data, byte[] mapper, byte[] fmt) {
            lock (this) {
                ResourcesData = data;
                Mapper = mapper;
                FmtChunkData = fmt;
            }
        }

        public void GetData (out byte[][] data, out byte[] mapper, out byte[] fmt) {
            lock (this) {
                data = ResourcesData;
                mapper = Mapper;
                fmt = FmtChunkData;
            }
        }

        public byte[] GetResource (int index) {
            lock (this) {
                if (Available ()) {
                    // index selects a mapper entry, a byte from 0 to 255, which picks the clip; an
                    // entry past the end of resourcesData gives null. An index outside the mapper
                    // throws.
                    int resourceIndex = Mapper[index];
                    if (resourceIndex >= 0 && resourceIndex < resourcesData.Length) {
                        return resourcesData[resourceIndex];
                    }
                }
            }
            return null;
        }

        public bool Available () {
            bool available;
            lock (this) {
                // Data counts as available once resourcesData is non-null.
                available = resourcesData != null;
            }
            return available;
        }

        byte[] GetHeader (int soundDataLength) {
            using (MemoryStream result = new MemoryStream ()) {
                // BinaryWriter writes the int sizes as 4-byte little-endian values, the byte order
                // WAV headers use.
                using (BinaryWriter stream = new BinaryWriter (result)) {
                    stream.Write (WAV_HEADER_RIFF);
                    // The RIFF size counts everything after this field: "WAVE", the fmt chunk with its
                    // 8-byte head and the data chunk's head. With the 16-byte fmt chunk usual for PCM
                    // and 1000 bytes of sound, this gives 20 + 16 + 1000 = 1036.
                    stream.Write (20 + FmtChunkData.Length + soundDataLength);
                    stream.Write (WAV_HEADER_WAVE);
                    stream.Write (WAV_HEADER_FMT_);
                    stream.Write (FmtChunkData.Length);
                    stream.Write (FmtChunkData);
                    stream.Write (WAV_HEADER_DATA);
                    // The data chunk's size is the total of the clip lengths, so the clip bytes
                    // written afterwards must add up to it.
                    stream.Write (soundDataLength);
                }
                return result.ToArray ();
            }
        }

        int GetRawSoundDataLength (byte[] soundsToPlay) {
            int rawSoundDataLength = 0;
            for (int i = 0; i < soundsToPlay.Length; ++i) {
                // A sound number with no clip makes GetResource return null, so reading Length
                // throws; PrepareToPlay catches this and returns null.
                rawSoundDataLength += GetResource (soundsToPlay[i]).Length;
            }
            return rawSoundDataLength;
        }

        public byte[] PrepareToPlay (byte[] soundsToPlay) {
            byte[] wavData;

            // Holding the lock across the length pass and the write pass keeps both on the same
            // data if SetData or Clean runs on another thread.
            lock (this) {
                if (!Available ()) {
                    wavData = null;
                }
                else {
                    try {
                        using (MemoryStream data = new MemoryStream ()) {
                            using (BinaryWriter stream = new BinaryWriter (data)) {
                                // For example, sounds {3, 3} with mapper[3] = 1 and a 500-byte
                                // clip 1 give a 1000-byte data chunk followed by clip 1 twice.
                                // Repeated sounds are allowed.
                                stream.Write (GetHeader (GetRawSoundDataLength (soundsToPlay)));
                                for (int i = 0; i < soundsToPlay.Length; ++i) {
                                    stream.Write (GetResource (soundsToPlay[i]));
                                }
                            }

                            wavData = data.ToArray ();
                        }
                    } catch {
                        wavData = null;
                    }
                }
            }

            return wavData;
        }
    }
}
