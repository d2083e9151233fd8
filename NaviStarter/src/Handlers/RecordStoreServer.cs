/*
 * Serves a record store to local clients over a byte protocol, giving each connection its own
 * handler that reads one command byte and its arguments, calls the shared RecordStore and, for
 * most commands, writes the result back and flushes. A session runs until a Close command or until
 * any read, write or store call throws. Each handler remembers the descriptors its connection
 * opened, so an abrupt end can release them in the shared store. Arguments must be read in the
 * exact order the client writes them, or every later byte of the session is misread.
 */
#region

using System.Collections.Generic;
using System.IO;

using DrateMex.Io;

#endregion

namespace DrateMex.Handlers {
    /// <summary>
    /// The record store service. Each connection gets its own handler, and all handlers share one
    /// RecordStore.
    /// </summary>
    internal class RecordStoreServer : LocalService {
        /// <summary>
        /// Passed unchanged to every handler, so all connections read and write the same records.
        /// </summary>
        readonly RecordStore recordStore;

        public RecordStoreServer (int port, RecordStore recordStore)
            : base (port) {
            this.recordStore = recordStore;
        }

        protected override LocalServiceHandler CreateHandler () {
            // A new handler per call keeps each connection's descriptor list apart from the
            // others.
            return new RecordStoreServiceHandler (recordStore);
        }

        private class RecordStoreServiceHandler : LocalServiceHandler {
            /// <summary>
            /// The wire protocol sends the command as a single byte. The numeric order of these
            /// values must match the client, so entries must never be reordered.
            /// </summary>
            enum Command {
                /// <summary>
                /// Values count from zero in declaration order, so byte 0 is Close, 4 is OpenRead
                /// and 10 is List.
                /// </summary>
                Close,
                Exists,
                Delete,
                Length,
                OpenRead,
                OpenWrite,
                Read,
                Write,
                CloseRead,
                CloseWrite,
                List
            }

            readonly RecordStore recordStore;
            // The descriptors this connection opened
            readonly List<int> descriptors = new List<int> ();

            public RecordStoreServiceHandler (RecordStore recordStore) {
                this.recordStore = recordStore;
            }

            protected override void HandleRequests (Stream clientStream) {
                // Typed reads and writes go through this wrapper, while flushing and closing go to
                // the underlying client stream.
                JavaStream stream = new JavaStream (clientStream);

                try {
                    bool running = true;
                    while (running) {
                        // An unknown byte matches no case and is ignored. The loop then reads the
                        // next byte.
                        Command command = (Command) stream.ReadByte ();
                        switch (command) {
                            case Command.Close:
                                // Ends the loop without sending a reply, after which the stream is
                                // closed.
                                running = false;
                                break;
                            case Command.Exists: {
                                        string name = stream.ReadString ();
                                        bool result = recordStore.Exists (name);
                                        stream.Write (result);
                                        // Each reply is flushed at once because the client waits
                                        // for it before sending its next command.
                                        stream.BaseStream.Flush ();
                                        break;
                                    }
                            case Command.Delete: {
                                        string name = stream.ReadString ();
                                        bool result = recordStore.Delete (name);
                                        stream.Write (result);
                                        stream.BaseStream.Flush ();
                                        break;
                                    }
                            case Command.Length: {
                                        string name = stream.ReadString ();
                                        // The length comes back as a long, so the client must read
                                        // a long-sized value here, not an int.
                                        long result = recordStore.Length (name);
                                        stream.Write (result);
                                        stream.BaseStream.Flush ();
                                        break;
                                    }
                            case Command.OpenRead: {
                                        string name = stream.ReadString ();
                                        int result = recordStore.OpenToRead (name);
                                        // The returned descriptor is recorded before it is sent,
                                        // so a connection that drops after opening still has it
                                        // released by CloseAll.
                                        descriptors.Add (result);
                                        stream.Write (result);
                                        stream.BaseStream.Flush ();
                                        break;
                                    }
                            case Command.OpenWrite: {
                                        string name = stream.ReadString ();
                                        int result = recordStore.OpenToWrite (name);
                                        descriptors.Add (result);
                                        stream.Write (result);
                                        stream.BaseStream.Flush ();
                                        break;
                                    }
                            case Command.Read: {
                                        // The descriptor comes before the requested length;
                                        // swapping them on either side would read from the wrong
                                        // descriptor.
                                        int descriptor = stream.ReadInt32 ();
                                        int length = stream.ReadInt32 ();
                                        // The store receives the length as sent, and a null result
                                        // from it is what makes the reply -1.
                                        byte[] result = recordStore.Read (descriptor, length);
                                        // A failed read is sent as -1 where a length would
                                        // otherwise come. The client must tell the two apart.
                                        if (result != null) {
                                            stream.Write (result);
                                        } else {
                                            stream.Write (-1);
                                        }                                        
                                        stream.BaseStream.Flush ();
                                        break;
                                    }
                            case Command.Write: {
                                        int descriptor = stream.ReadInt32 ();
                                        // Only the descriptor is read separately; the bytes arrive
                                        // as one array.
                                        byte[] buffer = stream.ReadBytesArray ();
                                        // An empty or missing buffer skips the write. Write,
                                        // CloseRead and CloseWrite send no reply.
                                        if (buffer == null || buffer.Length <= 0) {
                                            // Inside a switch, continue jumps to the next loop
                                            // pass; since nothing follows the switch, this acts
                                            // like break but skips the store call.
                                            continue;
                                        }
                                        // No flush follows because Write sends nothing back.
                                        recordStore.Write (descriptor, buffer);
                                        break;
                                    }
                            case Command.CloseRead: {
                                        int descriptor = stream.ReadInt32 ();
                                        // The descriptor is closed in the store but stays in the
                                        // connection's list.
                                        recordStore.CloseRead (descriptor);
                                        break;
                                    }
                            case Command.CloseWrite: {
                                        int descriptor = stream.ReadInt32 ();
                                        recordStore.CloseWrite (descriptor);
                                        break;
                                    }
                            case Command.List: {
                                        // The reply is built from the names the store returns at
                                        // this moment.
                                        string[] entries = recordStore.List ();
                                        // The count is sent first, then each name, so the client
                                        // knows how many strings to read.
                                        stream.Write (entries.Length);
                                        foreach (string entry in entries) {
                                            stream.Write (entry);
                                        }
                                        stream.BaseStream.Flush ();
                                        break;
                                    }
                        }
                    }
                    // Reached only through Close. Any error or disconnect instead closes every
                    // descriptor this connection opened in the shared store.
                    stream.BaseStream.Close ();
                } catch {
                    // The exception is swallowed and the stream is left as it is. If the client
                    // opened descriptors 3 and 5 and then disconnected, the next failed read lands
                    // here and CloseAll receives both, 3 and 5.
                    recordStore.CloseAll (descriptors);
                }
            }
        }
    }
}
