/*
 * These tests drive the shared proxy servers from the "Servers" collection fixture over JavaStream
 * connections on fixed ports. Each test writes an sbyte opcode followed by its arguments and reads
 * back the typed reply the server sends, so writes and reads must stay in exactly this order. The
 * record-store tests cover handle lifetime, chunked reads and deletion. The others check the
 * control, sound storage and backlight services and the failure to start twice.
 */
using System.IO;
using System.Text;
using DrateMex.Io;
using Xunit;

namespace DrateMex.Tests
{
    [Collection("Servers")]
    public class ServiceTests
    {
        /// <summary>
        /// The fixture is shared across the collection, so its counters and device folder carry
        /// state left by earlier tests.
        /// </summary>
        private readonly Servers servers;

        public ServiceTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void RecordStoreWritesReadsListsAndDeletes()
        {
            // Opcode 5 opens a record store for writing and returns an int handle; 7 appends a
            // byte array through it; 9 closes it.
            JavaStream s = Servers.Connect(5006);
            s.Write((sbyte)5); s.Write("route");
            int writer = s.ReadInt32();
            s.Write((sbyte)7); s.Write(writer); s.Write(Encoding.ASCII.GetBytes("hello "));
            s.Write((sbyte)7); s.Write(writer); s.Write(Encoding.ASCII.GetBytes("world"));
            s.Write((sbyte)9); s.Write(writer);
            s.Write((sbyte)1); s.Write("route");
            Assert.True(s.ReadBool());
            s.Write((sbyte)3); s.Write("route");
            // Size after both writes: 6 bytes of "hello " plus 5 of "world" gives 11.
            Assert.Equal(11, ReadLong(s));
            // Opcode 10 lists the store names as a count followed by that many strings.
            s.Write((sbyte)10);
            string[] names = new string[s.ReadInt32()];
            for (int i = 0; i < names.Length; ++i)
                names[i] = s.ReadString();
            Assert.Contains("route", names);

            s.Write((sbyte)4); s.Write("route");
            int reader = s.ReadInt32();
            // Opcode 4 opens a reader, and opcode 6 reads at most the given count: asking for 6
            // gives "hello ", asking for 100 gives only the 5 remaining bytes, and a read at the
            // end gives -1.
            s.Write((sbyte)6); s.Write(reader); s.Write(6);
            Assert.Equal("hello ", Encoding.ASCII.GetString(s.ReadBytesArray()));
            s.Write((sbyte)6); s.Write(reader); s.Write(100);
            Assert.Equal("world", Encoding.ASCII.GetString(s.ReadBytesArray()));
            s.Write((sbyte)6); s.Write(reader); s.Write(100);
            Assert.Equal(-1, s.ReadInt32());
            s.Write((sbyte)8); s.Write(reader);

            // Opcode 2 deletes the store, after which opcode 1 reports false and the reader that
            // was still open also returns -1.
            s.Write((sbyte)2); s.Write("route");
            Assert.True(s.ReadBool());
            s.Write((sbyte)1); s.Write("route");
            Assert.False(s.ReadBool());
            s.Write((sbyte)6); s.Write(reader); s.Write(10);
            Assert.Equal(-1, s.ReadInt32());
            // Opcode 0 ends the session, so the server closes the socket and the next read hits
            // end of stream.
            s.Write((sbyte)0);
            Assert.Throws<EndOfStreamException>(() => s.ReadByte());
        }

        [Fact]
        public void RecordStoreClosesTheDescriptorsOfADroppedConnection()
        {
            JavaStream kept = Servers.Connect(5006);
            kept.Write((sbyte)5); kept.Write("kept");
            int keptWriter = kept.ReadInt32();
            JavaStream s = Servers.Connect(5006);
            s.Write((sbyte)5); s.Write("dropped");
            int writer = s.ReadInt32();
            // Closing only the socket, without opcode 0, simulates a dropped client; the pause
            // gives the server time to notice it.
            s.BaseStream.Close();
            System.Threading.Thread.Sleep(500);
            kept.Write((sbyte)7); kept.Write(keptWriter); kept.Write(new byte[] { 1, 2 });
            kept.Write((sbyte)9); kept.Write(keptWriter);
            kept.Write((sbyte)3); kept.Write("kept");
            // The kept connection's handle still works after the other client drops: its two bytes
            // give a size of 2.
            Assert.Equal(2, ReadLong(kept));

            s = Servers.Connect(5006);
            s.Write((sbyte)3); s.Write("dropped");
            // The dropped store exists but is empty, and writing through the dropped connection's
            // old handle leaves its size at 0, because that descriptor was closed with the
            // connection.
            Assert.Equal(0, ReadLong(s));
            s.Write((sbyte)7); s.Write(writer); s.Write(new byte[] { 1 });
            s.Write((sbyte)3); s.Write("dropped");
            Assert.Equal(0, ReadLong(s));
            s.Write((sbyte)3); s.Write("missing");
            // A store that was never created reports -1 instead of a size.
            Assert.Equal(-1, ReadLong(s));
        }

        [Fact]
        public void SoundStorageKeepsGivesAndRemovesResources()
        {
            byte[][] clips = { new byte[] { 1, 2 }, new byte[] { 3 }, new byte[0] };
            JavaStream s = Servers.Connect(5002);
            SoundTests.Store(s, clips, new byte[] { 0, 1, 2 }, new byte[16]);
            s.Write((sbyte)2);
            Assert.Equal(3, s.ReadInt32());
            foreach (byte[] clip in clips)
                Assert.Equal(clip, s.ReadBytesArray());
            Assert.Equal(new byte[] { 0, 1, 2 }, s.ReadBytesArray());
            Assert.Equal(new byte[16], s.ReadBytesArray());
            s.Write((sbyte)3);
            Assert.True(s.ReadBool());
            s.Write((sbyte)2);
            Assert.False(s.ReadBool());
        }

        [Fact]
        public void ControlPingsDisablesTheWatchdogAndTerminates()
        {
            JavaStream s = Servers.Connect(5001);
            // The counters are read first because the shared fixture accumulates them over all
            // tests; only the increments are checked.
            int alive = servers.Target.Alive, disabled = servers.Target.Disabled, closed = servers.Target.Closed;
            s.Write((sbyte)4);
            Assert.Equal(0, s.ReadInt32());
            Assert.Equal(alive + 1, servers.Target.Alive);
            s.Write((sbyte)0x0A);
            Assert.Throws<EndOfStreamException>(() => s.ReadByte());
            Assert.Equal(disabled + 1, servers.Target.Disabled);

            s = Servers.Connect(5001);
            s.Write((sbyte)1);
            Assert.Throws<EndOfStreamException>(() => s.ReadByte());
            Assert.Equal(closed + 1, servers.Target.Closed);
        }

        [Fact]
        public void BacklightHoldsAndReleasesThePower()
        {
            JavaStream s = Servers.Connect(5005);
            s.Write((sbyte)1);
            Assert.True(s.ReadBool());
            s.Write((sbyte)0);
            Assert.True(s.ReadBool());
            s.Write((sbyte)2);
            Assert.Throws<EndOfStreamException>(() => s.ReadByte());
            Assert.Equal(new string[] { "BKL1: D0", "BKL1: released" },
                File.ReadAllLines(Path.Combine(servers.Device, "power.txt")));
        }

        [Fact]
        public void StartFailsWhenAPortIsTaken()
        {
            ProxyServer second = new ProxyServer();
            // The fixture already holds the ports, so a second start fails; TerminateServers still
            // runs to release whatever this instance opened.
            Assert.False(second.StartServers(new Target()));
            second.TerminateServers();
        }

        private static long ReadLong(JavaStream s)
        {
            // Reads a long sent high word first; casting the low word to uint avoids sign
            // extension, so 0 and -1 give 0xFFFFFFFF rather than -1.
            return ((long)s.ReadInt32() << 32) | (uint)s.ReadInt32();
        }
    }
}
