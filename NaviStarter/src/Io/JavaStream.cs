/*
 * Gives a plain byte stream the wire format of Java's data streams, so the C# services and a Java
 * client agree on every value. All multi-byte numbers go most significant byte first, and every
 * read either gets all of its bytes or throws EndOfStreamException. Only the writers handle long,
 * float and double values; the readers stop at int, string and byte arrays.
 */
using System;
using System.IO;
using System.Text;

namespace DrateMex.Io
{
    /// <summary>
    /// Reads and writes a client stream as Java's DataInputStream and DataOutputStream do:
    /// big-endian numbers, strings as writeUTF (a 2-byte length, then modified UTF-8),
    /// byte arrays as an int length (-1 for null), then the bytes.
    /// </summary>
    internal class JavaStream
    {
        private readonly Stream baseStream;

        public JavaStream(Stream baseStream)
        {
            this.baseStream = baseStream;
        }

        public Stream BaseStream
        {
            get { return baseStream; }
        }

        /// <summary>
        /// Throws EndOfStreamException at the end of the stream, as Java's readByte does
        /// </summary>
        public byte ReadByte()
        {
            int value = baseStream.ReadByte();
            if (value < 0)
                throw new EndOfStreamException();
            return (byte)value;
        }

        public bool ReadBool()
        {
            return ReadByte() != 0;
        }

        public ushort ReadUInt16()
        {
            // C# evaluates operands left to right, so the first byte read is the high one: 0x01
            // then 0x02 gives 0x0102.
            return (ushort)((ReadByte() << 8) | ReadByte());
        }

        public int ReadInt32()
        {
            // The high half is shifted as an int, so its top bit becomes the sign: FF FF FF FE
            // reads as 0xFFFF << 16 | 0xFFFE = -2.
            return (ReadUInt16() << 16) | ReadUInt16();
        }

        public byte[] ReadBytes(int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                // Read may return fewer bytes than asked, so the loop continues until count bytes
                // are in; zero or less means the stream ended early.
                int read = baseStream.Read(buffer, offset, count - offset);
                if (read <= 0)
                    throw new EndOfStreamException();
                offset += read;
            }
            return buffer;
        }

        public byte[] ReadBytesArray()
        {
            int length = ReadInt32();
            return length < 0 ? null : ReadBytes(length);
        }

        public string ReadString()
        {
            byte[] data = ReadBytes(ReadUInt16());
            StringBuilder result = new StringBuilder(data.Length);
            for (int i = 0; i < data.Length; ++i)
            {
                int c = data[i];
                if (c >= 0xE0)
                {
                    // Three-byte form: E2 82 AC gives 0x2000 | 0x80 | 0x2C = 0x20AC, the euro
                    // sign.
                    c = ((c & 0x0F) << 12) | ((data[i + 1] & 0x3F) << 6) | (data[i + 2] & 0x3F);
                    i += 2;
                }
                else if (c >= 0xC0)
                {
                    // Two-byte form: C3 A9 gives 0xC0 | 0x29 = 0xE9 ('é'), and C0 80 gives 0,
                    // which is how Java encodes a NUL character.
                    c = ((c & 0x1F) << 6) | (data[i + 1] & 0x3F);
                    i += 1;
                }
                result.Append((char)c);
            }
            return result.ToString();
        }

        public void Write(bool value)
        {
            baseStream.WriteByte(value ? (byte)1 : (byte)0);
        }

        public void Write(sbyte value)
        {
            baseStream.WriteByte((byte)value);
        }

        public void Write(ushort value)
        {
            WriteBigEndian(value, 2);
        }

        public void Write(int value)
        {
            WriteBigEndian(value, 4);
        }

        public void Write(long value)
        {
            WriteBigEndian(value, 8);
        }

        public void Write(float value)
        {
            // Writes the float's IEEE bits, reinterpreted as an int, in big-endian order as Java's
            // writeFloat does.
            Write(BitConverter.ToInt32(BitConverter.GetBytes(value), 0));
        }

        public void Write(double value)
        {
            Write(BitConverter.DoubleToInt64Bits(value));
        }

        public void Write(string value)
        {
            MemoryStream data = new MemoryStream();
            foreach (char c in value)
            {
                // NUL is kept out of the one-byte case, so it falls to the two-byte case and
                // becomes C0 80.
                if (c >= 0x01 && c <= 0x7F)
                {
                    data.WriteByte((byte)c);
                }
                else if (c <= 0x7FF)
                {
                    data.WriteByte((byte)(0xC0 | (c >> 6)));
                    data.WriteByte((byte)(0x80 | (c & 0x3F)));
                }
                else
                {
                    data.WriteByte((byte)(0xE0 | (c >> 12)));
                    data.WriteByte((byte)(0x80 | ((c >> 6) & 0x3F)));
                    data.WriteByte((byte)(0x80 | (c & 0x3F)));
                }
            }
            // The length prefix counts encoded bytes, not characters: "Aé\0€" has 4 characters but
            // takes 8 bytes.
            Write((ushort)data.Length);
            data.WriteTo(baseStream);
        }

        public void Write(byte[] value)
        {
            if (value == null)
            {
                Write(-1);
                return;
            }
            Write(value.Length);
            baseStream.Write(value, 0, value.Length);
        }

        private void WriteBigEndian(long value, int count)
        {
            byte[] data = new byte[count];
            // Fills the buffer from its last byte backwards and shifts 8 bits each step: -2 with
            // count 4 gives FF FF FF FE.
            for (int i = count - 1; i >= 0; --i, value >>= 8)
                data[i] = (byte)value;
            baseStream.Write(data, 0, count);
        }
    }
}
