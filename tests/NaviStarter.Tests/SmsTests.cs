/*
 * These tests check SMS handling on the device folder. Messages are sent through opcode 3 of the
 * control server on port 5001, and incoming messages are polled through opcode 4 or directly with
 * SMSListener. The constructor empties the inbox and sets the "LastSmsTime" registry value, so
 * that only messages dated after it count as new and every test starts from the same state.
 */
using System;
using System.IO;
using DrateMex.Io;
using Microsoft.Win32;
using Xunit;

namespace DrateMex.Tests
{
    [Collection("Servers")]
    public class SmsTests
    {
        private readonly Servers servers;
        private readonly string inbox;

        public SmsTests(Servers servers)
        {
            this.servers = servers;
            // Each incoming message is one file in this folder, and handled messages are removed
            // from it.
            inbox = Path.Combine(servers.Device, "sms", "inbox");
            if (Directory.Exists(inbox))
                Directory.Delete(inbox, true);
            Directory.CreateDirectory(inbox);
            // The key stays open: under Mono, closing it would close SMSListener's too
            Registry.LocalMachine.CreateSubKey("Software\\DrateMex").SetValue("LastSmsTime", new DateTime(2030, 1, 1).ToString());
        }

        private void Receive(string file, string sender, string time, string text)
        {
            // The inbox file format is three lines: sender, timestamp, then text.
            File.WriteAllText(Path.Combine(inbox, file), sender + "\n" + time + "\n" + text + "\n");
        }

        [Fact]
        public void SendsPlainAndPortSms()
        {
            string outbox = Path.Combine(servers.Device, "sms", "outbox.txt");
            File.Delete(outbox);
            JavaStream s = Servers.Connect(5001);
            // Opcode 3 takes a number, the text and a bool, and answers whether the message was
            // sent.
            s.Write((sbyte)3); s.Write("+79161234567"); s.Write("hello"); s.Write(false);
            Assert.True(s.ReadBool());
            s.Write((sbyte)3); s.Write("+79161234567:16001"); s.Write("hi"); s.Write(false);
            Assert.True(s.ReadBool());
            s.Write((sbyte)3); s.Write(""); s.Write("nothing"); s.Write(false);
            Assert.False(s.ReadBool());
            // Each sent message is one tab-separated line of number, port and text; a ":port"
            // suffix on the number fills the port, the port is 0 when there is none, and the empty
            // number adds no line.
            Assert.Equal(new string[] { "+79161234567\t0\thello", "+79161234567\t16001\thi" }, File.ReadAllLines(outbox));
        }

        [Fact]
        public void PingAnswersTheNewTaggedMessages()
        {
            Receive("a", "Ivan <+79161234567>", "2030-01-02T10:00:00", "go ?m=1");
            Receive("b", "+79160000001", "2030-01-02T11:00:00", "?m=2");
            Receive("c", "Shop <+79160000002>", "2030-01-02T12:00:00", "advert");
            Receive("d", "MTS <900>", "2030-01-02T13:00:00", "?m=3");
            JavaStream s = Servers.Connect(5001);
            s.Write((sbyte)4);
            // Three messages carry the "?m=" tag, and file "c" does not; each answer is a text
            // followed by its number, newest first, with a bracketed sender reduced to the number
            // inside the brackets.
            Assert.Equal(3, s.ReadInt32());
            Assert.Equal(new string[] { "?m=3", "900", "?m=2", "+79160000001", "go ?m=1", "+79161234567" },
                new string[] { s.ReadString(), s.ReadString(), s.ReadString(), s.ReadString(), s.ReadString(), s.ReadString() });
            // Answered messages are deleted and the untagged one is left in place, so a second
            // ping finds nothing new.
            Assert.Equal(new string[] { "c" }, Array.ConvertAll(Directory.GetFiles(inbox), Path.GetFileName));
            s.Write((sbyte)4);
            Assert.Equal(0, s.ReadInt32());
        }

        [Fact]
        public void ListenerSkipsUntaggedAndOldMessages()
        {
            Receive("old", "+79160000001", "2029-12-31T10:00:00", "?m=old");
            Receive("untagged", "+79160000002", "2030-01-03T10:00:00", "hello");
            SMSListener listener = new SMSListener();
            // The message dated before the stored time and the untagged one are both ignored, and
            // neither file is removed.
            Assert.False(listener.CheckForNewSMS());
            Assert.Null(listener.GetNewMessages());
            Assert.Equal(2, Directory.GetFiles(inbox).Length);
        }
    }
}
