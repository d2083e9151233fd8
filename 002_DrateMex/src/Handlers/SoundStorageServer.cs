using System.IO;
using DrateMex.Io;

namespace DrateMex.Handlers
{
    class SoundStorageServer : LocalService
    {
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

        class SoundStorageServiceHandler : LocalServiceHandler
        {
            enum Command
            {
                LoadFile = 0x01
            }
            private readonly SoundStorage soundStorage;

            public SoundStorageServiceHandler(SoundStorage soundStorage)
            {
                this.soundStorage = soundStorage;
            }

            protected override void HandleRequests(Stream clientStream)
            {
                JavaStream stream = new JavaStream(clientStream);
                int cmd = stream.ReadByte();
                if (((Command)cmd) == Command.LoadFile)
                {
                    string fileName = stream.ReadString().ToLower();

                    byte[] buffer;
                    using (MemoryStream fileStream = new MemoryStream())
                    {
                        int b;
                        while ((b = stream.ReadByte()) >= 0)
                        {
                            fileStream.WriteByte((byte)b);
                        }
                        buffer = fileStream.ToArray();
                    }

                    soundStorage.AddFile(fileName, buffer);
                    stream.Write(true);
                }

                stream.BaseStream.Close();
            }
        }
    }
}
