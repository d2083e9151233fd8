/*
 * Tests JavaStream against the bytes that Java's data streams produce. The same bytes must read
 * back as the values and be written again exactly, and null arrays and short streams must give
 * null and EndOfStreamException.
 */
using System.IO;
using DrateMex.Io;
using Xunit;

namespace DrateMex.Tests
{
    public class JavaStreamTests
    {
        // What Java's DataOutputStream writes for writeUTF("Aé\u0000€"), writeInt(-2),
        // writeLong(1797243630000L), writeDouble(55.75) and write(int[]{0, 0, 0, 2, 7, 8}) as an array
        private static readonly byte[] Java = {
            0, 8, 0x41, 0xC3, 0xA9, 0xC0, 0x80, 0xE2, 0x82, 0xAC,
            0xFF, 0xFF, 0xFF, 0xFE,
            0, 0, 1, 0xA2, 0x74, 0x11, 0x71, 0xB0,
            0x40, 0x4B, 0xE0, 0, 0, 0, 0, 0,
            0, 0, 0, 2, 7, 8 };

        [Fact]
        public void ReadsAndWritesWhatJavaDoes()
        {
            JavaStream read = new JavaStream(new MemoryStream(Java));
            Assert.Equal("Aé\0€", read.ReadString());
            Assert.Equal(-2, read.ReadInt32());
            // JavaStream has no reader for long or double, so these eight bytes are compared raw.
            Assert.Equal(new byte[] { 0, 0, 1, 0xA2, 0x74, 0x11, 0x71, 0xB0 }, read.ReadBytes(8));
            Assert.Equal(new byte[] { 0x40, 0x4B, 0xE0, 0, 0, 0, 0, 0 }, read.ReadBytes(8));
            Assert.Equal(new byte[] { 7, 8 }, read.ReadBytesArray());
            Assert.Throws<EndOfStreamException>(() => read.ReadByte());

            MemoryStream written = new MemoryStream();
            JavaStream write = new JavaStream(written);
            write.Write("Aé\0€");
            write.Write(-2);
            write.Write(1797243630000L);
            write.Write(55.75);
            write.Write(new byte[] { 7, 8 });
            Assert.Equal(Java, written.ToArray());
        }

        [Fact]
        public void NullArraysAndShortStreams()
        {
            MemoryStream written = new MemoryStream();
            // A null array is written as length -1 and reads back as null.
            new JavaStream(written).Write((byte[])null);
            Assert.Null(new JavaStream(new MemoryStream(written.ToArray())).ReadBytesArray());
            // The length says 3 but only one byte follows, so ReadBytes runs out and throws.
            Assert.Throws<EndOfStreamException>(() => new JavaStream(new MemoryStream(new byte[] { 0, 0, 0, 3, 1 })).ReadBytesArray());
        }
    }
}
