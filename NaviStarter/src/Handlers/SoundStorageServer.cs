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
                                    byte[][] sounds = new byte[length][];
                                    for (int i = 0; i < length; i++)
                                        sounds[i] = stream.ReadBytesArray();

                                    byte[] nolostart = stream.ReadBytesArray();
                                    byte[] warningstart = stream.ReadBytesArray();

                                    soundStorage.SetData(sounds, nolostart, warningstart);

                                    stream.Write(true);
                                    stream.BaseStream.Flush();
                                }
                                break;

                            case Command.GetResources:
                                {
                                    // Send storage content for synchronization
                                    byte[][] sounds;
                                    byte[] nolostart;
                                    byte[] warningstart;
                                    soundStorage.GetData(out sounds, out nolostart, out warningstart);

                                    stream.Write(sounds.Length);
                                    foreach (var s in sounds)
                                        stream.Write(s);

                                    stream.Write(nolostart);
                                    stream.Write(warningstart);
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
            return new SoundStorageServiceHandler(soundStorage);
        }
        #endregion
    }
}
