/*
 * Serves a shared sound store over a local connection. The server hands each connection a handler
 * bound to the same SoundStorage, and the handler reads one command byte at a time and answers it
 * on the same stream. Uploads replace the store's sounds, mapper and format data, downloads send
 * them back in the same layout, and clearing empties the store. The loop runs until a Close
 * command arrives or a read or write throws.
 */
namespace DrateMex.Handlers
{
    /// <summary>
    /// Server of sound resources.
    /// </summary>
    internal class SoundStorageServer : LocalService
    {
        #region Private nested classes

        /// <summary>
        /// Handles incoming connection and performs messaging.
        /// </summary>
        private class SoundStorageServiceHandler : LocalServiceHandler
        {
            // Command codes
            private enum Command
            {
                // Recieve sounds as a resourses
                SendResources = 1,
                /// <summary>
                /// Sends sounds from the storage
                /// </summary>
                GetResources = 2,
                /// <summary>
                /// Clear the storage
                /// </summary>
                RemoveResources = 3,
                // Close connection
                Close = 4
            }

            /// <summary>
            /// Shared with every other handler that the same server creates, so what one client
            /// uploads is what the next client downloads.
            /// </summary>
            private readonly SoundStorage soundStorage;

            public SoundStorageServiceHandler(SoundStorage soundStorage)
            {
                this.soundStorage = soundStorage;
            }

            // Loop through commands
            protected override void HandleRequests(System.IO.Stream clientStream)
            {
                var stream = new DrateMex.Io.JavaStream(clientStream);
                try
                {
                    bool running = true;
                    while (running)
                    {
                        // A byte outside the enum values falls to the default case and is ignored,
                        // so the loop just reads the next byte.
                        Command command = (Command)stream.ReadByte();
                        switch (command)
                        {
                            case Command.Close:
                                // Terminate communication
                                running = false;
                                break;
                            case Command.SendResources:
                                {
                                    // Send sound resources
                                    int length = stream.ReadInt32();
                                    // Upload layout: an int count, then that many length-prefixed
                                    // arrays, then the mapper and format arrays; a length of -1
                                    // yields a null entry. A negative count makes this allocation
                                    // throw, and the catch below turns that into a false reply.
                                    byte[][] sounds = new byte[length][];
                                    for (int i = 0; i < length; i++)
                                        sounds[i] = stream.ReadBytesArray();

                                    byte[] mapper = stream.ReadBytesArray();
                                    byte[] fmt = stream.ReadBytesArray();

                                    soundStorage.SetData(sounds, mapper, fmt);

                                    // The true byte is written only after SetData has returned,
                                    // and the flush sends it before the loop waits for the next
                                    // command.
                                    stream.Write(true);
                                    stream.BaseStream.Flush();
                                }
                                break;

                            case Command.GetResources:
                                {
                                    // Send storage content for synchronization
                                    byte[][] sounds;
                                    byte[] mapper;
                                    byte[] fmt;
                                    soundStorage.GetData(out sounds, out mapper, out fmt);

                                    // The download uses the upload's layout, so a client can send
                                    // it straight back; unlike the other commands, no
                                    // acknowledgement byte follows.
                                    stream.Write(sounds.Length);
                                    foreach (var s in sounds)
                                        stream.Write(s);

                                    stream.Write(mapper);
                                    stream.Write(fmt);
                                }
                                break;

                            case Command.RemoveResources:
                                {
                                    // Remove sounds stored in the storage
                                    soundStorage.Clean();

                                    stream.Write(true);
                                    stream.BaseStream.Flush();
                                }
                                break;

                            default:
                                break;
                        }
                    }
                    // Reached only after a Close command; the catch path writes false and does not
                    // close the stream.
                    stream.BaseStream.Close();
                }
                catch
                {
                    // Communication errors which should not happen
                    // The only way to notify client is to write a false
                    stream.Write(false);
                    stream.BaseStream.Flush();
                }
            }

            #endregion
        }

        #region Ctors and overrides

        private readonly SoundStorage soundStorage;

        public SoundStorageServer(int port, SoundStorage soundStorage)
            : base(port)
        {
            this.soundStorage = soundStorage;
        }

        protected override LocalServiceHandler CreateHandler()
        {
            // Called once per connection; each handler gets the server's storage rather than its
            // own, which is what makes the store shared.
            return new SoundStorageServiceHandler(soundStorage);
        }
        #endregion
    }
}
