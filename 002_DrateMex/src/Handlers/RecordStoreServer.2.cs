using System;
using System.IO;
using DrateMex.Handlers;
using DrateMex.Io;
using DrateMex.Properties;

namespace DrateMex.Handlers
{
    class RecordStoreServer : LocalService
    {
        private readonly RecordStore recordStore;

        public RecordStoreServer(int port, RecordStore recordStore) : base(port)
        {
            this.recordStore = recordStore;
        }

        protected override LocalServiceHandler CreateHandler()
        {
            return new RecordStoreServiceHandler(recordStore);
        }

        class RecordStoreServiceHandler : LocalServiceHandler
        {
            private readonly RecordStore storage;
            enum Command
            {
                ListRecords = 0x01,
                GetRecord = 0x02,
                SetRecord = 0x03
            }
            
            public RecordStoreServiceHandler(RecordStore storage)
            {
                this.storage = storage;
            }
            protected override void HandleRequests(Stream clientStream)
            {
                JavaStream stream = new JavaStream(clientStream);

                while (true)
                {
                    Command command = (Command)stream.ReadByte();
                    switch (command)
                    {
                        case Command.ListRecords:
                            string[] fileNames = storage.GetRecordsList();
                            stream.Write((Int32)fileNames.Length);
                            foreach (string fileName in fileNames)
                            {
                                stream.Write((String)fileName);
                            }
                            break;
                        case Command.GetRecord:
                            {
                                string fileName = stream.ReadString();
                                using (FileStream fs = storage.GetRecordFileStream(fileName))
                                {
                                    if (fs != null)
                                    {
                                        stream.Write((Int32)fs.Length);
                                        int readByte;
                                        while ((readByte = fs.ReadByte()) >= 0)
                                        {
                                            stream.Write((byte)readByte);
                                        }
                                    }
                                    else
                                    {
                                        stream.Write((Int32)0);
                                    }
                                }
                                break;
                            }
                        case Command.SetRecord:
                            {
                                string fileName = stream.ReadString();
                                int length = stream.ReadInt32();
                                using (FileStream fs = storage.GetRecordFileStream(fileName))
                                {
                                    for (int offset = 0; offset < length; ++offset)
                                    {
                                        fs.WriteByte(stream.ReadByte());
                                    }
                                    fs.Flush();
                                }
                                stream.Write(true);
                                break;
                            }
                        default:
                            throw new FormatException(String.Format("Invalid command {0} received by {1}.",
                                command, this.GetType().Name));
                    }
                    stream.BaseStream.Flush();
                }
            }
        }
    }
}
