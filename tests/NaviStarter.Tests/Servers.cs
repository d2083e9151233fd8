/*
 * Starts all services once for the tests in the Servers collection, with DEVICE_DIR pointing at a
 * fresh temp folder, and lets tests connect to a port as a JavaStream. Target only counts the
 * control calls it receives, using Interlocked so counts stay exact across threads.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using DrateMex.Handlers;
using DrateMex.Io;
using Xunit;

namespace DrateMex.Tests
{
    public class Target : IControlTarget
    {
        public int Closed, Disabled, Alive;

        public void CloseForm() { Interlocked.Increment(ref Closed); }
        public void DisableWatchdog() { Interlocked.Increment(ref Disabled); }
        public void NotifyAlive() { Interlocked.Increment(ref Alive); }
    }

    /// <summary>
    /// The six services, started once as the form starts them, with the device in a new folder.
    /// </summary>
    public class Servers : IDisposable
    {
        public readonly Target Target = new Target();
        public readonly string Device = Path.Combine(Path.GetTempPath(), "dratemex-" + Guid.NewGuid());
        private readonly ProxyServer proxy = new ProxyServer();

        public Servers()
        {
            Directory.CreateDirectory(Device);
            // Set before the servers start, so anything that reads DEVICE_DIR, such as the MAPI
            // constructor, sees this folder.
            Environment.SetEnvironmentVariable("DEVICE_DIR", Device);
            Assert.True(proxy.StartServers(Target));
        }

        public void Dispose()
        {
            proxy.TerminateServers();
        }

        internal static JavaStream Connect(int port)
        {
            TcpClient client = new TcpClient("127.0.0.1", port);
            // A reply that never arrives fails the read after 10 seconds instead of hanging the
            // test.
            client.ReceiveTimeout = 10000;
            return new JavaStream(client.GetStream());
        }
    }

    [CollectionDefinition("Servers")]
    public class ServersCollection : ICollectionFixture<Servers>
    {
    }
}
