/*
 * Local service that lets a client raise or drop a power requirement on the device named "BKL1:"
 * using one-byte commands. Each connection gets its own BacklightServiceHandler, which holds one
 * PowerManager for the whole connection. Every command is acknowledged by writing true, except
 * Close, which ends the connection without a reply.
 */
using System.IO;
using DrateMex.Io;

namespace DrateMex.Handlers
{
    class BacklightServer : LocalService
    {
        public BacklightServer(int port)
            : base(port)
        {
        }

        protected override LocalServiceHandler CreateHandler()
        {
            return new BacklightServiceHandler();
        }

        class BacklightServiceHandler : LocalServiceHandler
        {
            enum Command
            {
                Off = 0x00,
                On = 0x01,
                Close = 0x02
            }

            protected override void HandleRequests(Stream clientStream)
            {
                // The using block disposes the manager when the connection ends, however the loop
                // is left.
                JavaStream stream = new JavaStream(clientStream);
                using (PowerManager manager = new PowerManager("BKL1:"))
                {
                    try
                    {
                        while (true)
                        {
                            // Byte values that match no Command fall through the switch and are
                            // still acknowledged.
                            Command command = (Command)stream.ReadByte();
                            switch (command)
                            {
                                // Closes the client stream and returns without an acknowledgement.
                                case Command.Close:
                                    stream.BaseStream.Close();
                                    return;
                                case Command.On:
                                    // On asks for full power state D0; Off calls Release on the
                                    // same manager.
                                    manager.SetRequirement(PowerManager.DevicePowerState.D0);
                                    break;
                                case Command.Off:
                                    manager.Release();
                                    break;
                            }
                            stream.Write(true);
                            stream.BaseStream.Flush();
                        }
                    }
                    catch
                    {
                        // After any failure, one last acknowledgement is tried. Errors from that
                        // write are swallowed because the stream may already be broken.
                        try
                        {
                            stream.Write(true);
                            stream.BaseStream.Flush();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
