using System;
using System.IO;
using Microsoft.WindowsMobile.Multimedia;
using DrateMex.Io;

namespace DrateMex.Handlers
{
    class SoundPlayerServer : LocalService
    {
        private readonly SoundStorage soundStorage;

        public SoundPlayerServer(int port, SoundStorage soundStorage)
            : base(port)
        {
            this.soundStorage = soundStorage;
        }

        protected override LocalServiceHandler CreateHandler()
        {
            return new SoundPlayerServiceHandler(soundStorage);
        }

        class SoundPlayerServiceHandler : LocalServiceHandler
        {
            enum Command
            { 
                PlayFromFile = 0x01,
                PlayFromStream = 0x02
            }

            private readonly SoundStorage soundStorage;

            public SoundPlayerServiceHandler(SoundStorage soundStorage)
            {
                this.soundStorage = soundStorage;
            }

            protected override void HandleRequests(Stream clientStream)
            {
                JavaStream stream = new JavaStream(clientStream);
                int cmd = stream.ReadByte();
                switch ((Command)cmd)
                {
                    case Command.PlayFromFile:
                        PlayFromFile(stream);
                        break;
                    case Command.PlayFromStream:
                        break;
                }
                stream.BaseStream.Close();
            }

            private void PlayFromFile(JavaStream stream)
            {
                Stream fileStream;
                string fileName = stream.ReadString().ToLower();
                FileSource fileSource = FileSource.Remote;

                if (fileName.IndexOf(Uri.SchemeDelimiter) >= 0)
                {
                    Uri uri = new Uri(fileName);
                    if (uri.IsFile && File.Exists(uri.LocalPath))
                    {
                        fileStream = soundStorage.GetFile(fileName = uri.LocalPath);
                        fileSource = FileSource.Local;
                    }
                    else
                    {
                        {
                            byte[] playBack = soundStorage.GetFileIfExists(fileName);
                            if (playBack != null)
                            {
                                fileStream = new MemoryStream(playBack);
                                fileName = uri.LocalPath;
                                fileSource = FileSource.Local;
                            }
                            else
                            {
                                stream.Write(false);
                                return;
                            }
                        }
                    }
                }
                else
                {
                    fileStream = soundStorage.GetFile(fileName);
                    fileSource = FileSource.Local;
                }
                
                SoundPlayer.PlayFromFile(fileName, fileStream, fileSource);
                
                stream.Write(true);
            }
        }
    }
}
