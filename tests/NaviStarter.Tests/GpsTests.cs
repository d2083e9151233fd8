/*
 * Tests the GPS query service on port 5004 by writing a position line to gps.txt in the device
 * folder, sending a query and decoding the 41-byte reply. The cases cover a full position, a
 * missing latitude, missing trailing fields and no file at all. The test ends with a command after
 * which the server closes the connection.
 */
using System.IO;
using DrateMex.Io;
using Xunit;

namespace DrateMex.Tests
{
    [Collection("Servers")]
    public class GpsTests
    {
        private readonly Servers servers;

        public GpsTests(Servers servers)
        {
            this.servers = servers;
        }

        private object[] Query(JavaStream s, string position)
        {
            string file = Path.Combine(servers.Device, "gps.txt");
            if (position == null)
                File.Delete(file);
            else
                File.WriteAllText(file, position);
            // Command byte 1, then a ushort 4 that equals the byte size of the int 1000 after it.
            s.Write((sbyte)1); s.Write((ushort)4); s.Write(1000);
            Assert.Equal(41, s.ReadUInt16());
            byte[] block = s.ReadBytes(41);
            // Reversing the whole block lets little-endian BitConverter read the big-endian
            // fields, with offsets counted from the end, so the first reply byte is block[40].
            System.Array.Reverse(block);
            // The block reversed: satellites, altitude, course, speed, longitude, latitude, timestamp, und
            return new object[] { (sbyte)block[40], System.BitConverter.ToInt64(block, 32), System.BitConverter.ToDouble(block, 24),
                System.BitConverter.ToDouble(block, 16), System.BitConverter.ToSingle(block, 12), System.BitConverter.ToSingle(block, 8),
                System.BitConverter.ToSingle(block, 4), System.BitConverter.ToInt32(block, 0) };
        }

        [Fact]
        public void QueryAnswersThePositionOrWhyThereIsNone()
        {
            JavaStream s = Servers.Connect(5004);
            Assert.Equal(new object[] { (sbyte)1, 1797243630000L, 55.7558, 37.6173, 12.5f, 270f, 150f, 7 },
                Query(s, "55.7558 37.6173 12.5 270 150 7 2026-12-14T10:20:30"));
            Assert.Equal(new object[] { (sbyte)0, -1L, double.NaN, double.NaN, float.NaN, float.NaN, float.NaN, -1 },
                Query(s, "- 37.6173 12.5 270 150 7 2026-12-14T10:20:30"));
            Assert.Equal(new object[] { (sbyte)1, -1L, 55.7558, 37.6173, float.NaN, float.NaN, float.NaN, -1 },
                Query(s, "55.7558 37.6173 - - - - -"));
            Assert.Equal(new object[] { (sbyte)-1, -1L, double.NaN, double.NaN, float.NaN, float.NaN, float.NaN, -1 },
                Query(s, null));
            s.Write((sbyte)2); s.Write((ushort)0);
            Assert.Throws<EndOfStreamException>(() => s.ReadByte());
        }
    }
}
