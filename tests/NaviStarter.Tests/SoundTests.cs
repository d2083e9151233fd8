/*
 * These tests cover sound storage on port 5002 and playback on port 5003, and check the WAV files
 * and log that playback writes into the device's sound folder. Store uploads clips, an index
 * mapper and a 16-byte format block, which the player later uses to build a WAV from clip indices
 * or to play a sample sent in full. The control-server test checks the volume and mute opcodes
 * through the sound log, and the last test calls SoundStorage directly.
 */
using System;
using System.IO;
using System.Text;
using DrateMex.Io;
using Xunit;

namespace DrateMex.Tests
{
    [Collection("Servers")]
    public class SoundTests
    {
        /// <summary>
        /// The format block is copied unchanged into the fmt chunk of each WAV that is built from
        /// the stored clips.
        /// </summary>
        private static readonly byte[] Fmt = { 1, 0, 1, 0, 0x40, 0x1F, 0, 0, 0x80, 0x3E, 0, 0, 2, 0, 16, 0 };
        /// <summary>
        /// The clips differ in length and content, so the order in which they are joined can be
        /// checked in the output.
        /// </summary>
        private static readonly byte[][] Clips = { new byte[] { 1, 1 }, new byte[] { 2, 2, 2, 2 }, new byte[] { 3, 3, 3, 3, 3, 3 } };
        private readonly Servers servers;

        public SoundTests(Servers servers)
        {
            this.servers = servers;
        }

        /// <summary>
        /// Opcode 1 uploads the clip count, each clip, the mapper and the format block, and the
        /// server confirms with true.
        /// </summary>
        internal static void Store(JavaStream s, byte[][] clips, byte[] mapper, byte[] fmt)
        {
            s.Write((sbyte)1);
            s.Write(clips.Length);
            foreach (byte[] clip in clips)
                s.Write(clip);
            s.Write(mapper);
            s.Write(fmt);
            Assert.True(s.ReadBool());
        }

        private string[] Played()
        {
            string sound = Path.Combine(servers.Device, "sound");
            // The files are sorted so that a new file can be found by its index past the earlier
            // count.
            string[] files = Directory.Exists(sound) ? Directory.GetFiles(sound, "*.wav") : new string[0];
            Array.Sort(files);
            return files;
        }

        private void Play(JavaStream s, byte[] request)
        {
            // The request is written raw so that the test controls every byte; the server
            // acknowledges it, the test answers true, and the server confirms again.
            s.BaseStream.Write(request, 0, request.Length);
            Assert.True(s.ReadBool());
            s.Write(true);
            Assert.True(s.ReadBool());
        }

        [Fact]
        public void PlayerPlaysStoredClipsAndSamples()
        {
            Store(Servers.Connect(5002), Clips, new byte[] { 0, 1, 2 }, Fmt);
            JavaStream s = Servers.Connect(5003);
            int played = Played().Length;

            // Opcode 1, a four-byte count of 2, then indices 2 and 0, which the mapper keeps as
            // clips 2 and 0: 6 bytes plus 2 bytes gives a data chunk of 8, and a RIFF size of 36 +
            // 8.
            Play(s, new byte[] { 1, 0, 0, 0, 2, 2, 0 });
            byte[] wav = File.ReadAllBytes(Played()[played]);
            MemoryStream expected = new MemoryStream();
            BinaryWriter w = new BinaryWriter(expected);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 8);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write(Fmt);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(8); w.Write(Clips[2]); w.Write(Clips[0]);
            Assert.Equal(expected.ToArray(), wav);

            // Index 7 is outside the mapper: the exchange still succeeds, but a file is still
            // added.
            Play(s, new byte[] { 1, 0, 0, 0, 1, 7 });
            Assert.Equal(played + 1, Played().Length);

            // Opcode 2 followed by a whole WAV plays that sample as it is, so the new file matches
            // the earlier one byte for byte.
            byte[] sample = new byte[wav.Length + 1];
            sample[0] = 2;
            wav.CopyTo(sample, 1);
            Play(s, sample);
            Assert.Equal(wav, File.ReadAllBytes(Played()[played + 1]));
            s.Write((sbyte)3);
            Assert.Throws<EndOfStreamException>(() => s.ReadByte());
        }

        [Fact]
        public void ControlSetsVolumeMutesAndStops()
        {
            JavaStream s = Servers.Connect(5001);
            s.Write((sbyte)6); s.Write(40);
            s.Write((sbyte)5);
            Assert.Equal(40, s.ReadInt32());
            s.Write((sbyte)7); s.Write(true);
            s.Write((sbyte)8);
            Assert.True(s.ReadBool());
            s.Write((sbyte)7); s.Write(false);
            s.Write((sbyte)8);
            Assert.False(s.ReadBool());
            s.Write((sbyte)5);
            Assert.Equal(40, s.ReadInt32());
            // The stop opcode sends no reply, so the volume read that follows makes sure it was
            // handled before the log is read.
            s.Write((sbyte)2);
            s.Write((sbyte)5);
            s.ReadInt32();
            string[] log = File.ReadAllLines(Path.Combine(servers.Device, "sound", "log.txt"));
            // Muting logs volume 0 and unmuting restores the level of 40 as 0x66666666, the same
            // 16-bit value in both halves; stop comes last.
            Assert.Equal(new string[] { "volume 0", "volume " + (0x6666u | 0x66660000u), "stop" },
                new string[] { log[log.Length - 3], log[log.Length - 2], log[log.Length - 1] });
        }

        [Fact]
        public void PrepareToPlayGivesNullForAMissingClip()
        {
            SoundStorage storage = new SoundStorage();
            // With no data, index 1 maps to clip 5, which does not exist, and index 2 is beyond
            // the mapper, so all give null; index 0 gives a 44-byte header plus 1 byte, which is
            // 45.
            Assert.Null(storage.PrepareToPlay(new byte[] { 0 }));
            storage.SetData(new byte[][] { new byte[] { 1 } }, new byte[] { 0, 5 }, Fmt);
            Assert.Null(storage.PrepareToPlay(new byte[] { 1 }));
            Assert.Null(storage.PrepareToPlay(new byte[] { 2 }));
            Assert.Equal(45, storage.PrepareToPlay(new byte[] { 0 }).Length);
        }
    }
}
