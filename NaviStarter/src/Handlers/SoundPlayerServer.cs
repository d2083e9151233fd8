/*
 * Serves a local sound-playback protocol. The server holds one SoundStorage and gives it to every
 * handler that CreateHandler builds. Each handler reads one-byte commands from a JavaStream
 * wrapper in a loop. Play looks up a sound already held in storage by a byte index, PlaySample
 * plays a buffer sent with the request, and Close ends the loop. Both play commands use the same
 * handshake: the server writes true, the client answers with a bool, the server plays, and then it
 * writes true again.
 */
namespace DrateMex.Handlers
{
    /// <summary>
    /// TCP server interface.
    /// Runs in different thread and handles incoming connections.
    /// </summary>
    /// <see cref="DrateMex.Handlers.SoundPlayerServer.SoundPlayerServiceHandler"/>
    internal class SoundPlayerServer : LocalService
    {
        #region Private nested classes

        /// <summary>
        /// Handles incoming communication.
        /// </summary>
        private class SoundPlayerServiceHandler : LocalServiceHandler
        {
            // Command codes
            private enum Command
            {
                /// <summary>
                /// These values are read as the first byte of each request; any other byte goes to
                /// the default branch and the loop reads the next one.
                /// </summary>
                Play = 1,
                PlaySample = 2,
                Close = 3
            }

            /// <summary>
            /// This is the server's own storage instance, shared by all handlers it creates.
            /// </summary>
            private readonly SoundStorage soundStorage;

            public SoundPlayerServiceHandler(SoundStorage soundStorage)
            {
                this.soundStorage = soundStorage;
            }

            protected override void HandleRequests(System.IO.Stream clientStream)
            {
                // All integer, bool and byte-array reads and writes below use the framing defined
                // by JavaStream, so the client must use the same encoding.
                var stream = new DrateMex.Io.JavaStream(clientStream);
                try
                {
                    bool running = true;
                    while (running)
                    {
                        // The loop ends only through Close or an exception; there is no timeout.
                        switch ((Command)stream.ReadByte())
                        {
                            case Command.Close:
                                //  Прерываем цикл проверки сообщений, другой способ корректного завершения соединения неизвестен
                                running = false;
                                break;
                            case Command.Play:
                                {
                                    // Play sound that has been previously stored in the storage
                                    int sz = stream.ReadInt32();
                                    // The index is sent with a length prefix: an Int32 count sz,
                                    // then exactly sz bytes.
                                    byte[] soundIndex = stream.ReadBytes(sz);
                                    // Notify client that request processing has begun
                                    stream.Write(true);
                                    stream.BaseStream.Flush();
                                    // The lookup runs after the first acknowledgement has been
                                    // flushed; a null result skips playback but still completes
                                    // the handshake.
                                    byte[] buf = soundStorage.PrepareToPlay(soundIndex);
                                    // Wait for client to confirm the playback
                                    stream.ReadBool();
                                    // The client's bool value is never inspected; only its arrival
                                    // matters before playback.
                                    if (buf != null)
                                    {
                                        SoundPlayer.Play(buf);
                                    }
                                    // Notify client that the processing is complete
                                    stream.Write(true);
                                    stream.BaseStream.Flush();
                                }
                                break;
                            case Command.PlaySample:
                                {
                                    // Play sound that was recieved within the call
                                    byte[] lenBuf = stream.ReadBytes(8);
                                    // The 8-byte header is read before the payload, and bytes 4..7
                                    // give the payload length in the machine's byte order; for
                                    // example, on a little-endian device header bytes 10 00 00 00
                                    // at offset 4 give dataLength 16.
                                    int dataLength = System.BitConverter.ToInt32(lenBuf, 4);
                                    byte[] dataBuf = stream.ReadBytes(dataLength);
                                    // The header is kept in front of the payload, so
                                    // SoundPlayer.Play gets the whole sample; for a 16-byte
                                    // payload, tot is 8 + 16 = 24 bytes.
                                    byte[] tot = new byte[lenBuf.Length + dataBuf.Length];
                                    System.Array.Copy(lenBuf, tot, lenBuf.Length);
                                    System.Array.Copy(dataBuf, 0, tot, lenBuf.Length, dataBuf.Length);
                                    // Notify client that request processing has begun
                                    stream.Write(true);
                                    stream.BaseStream.Flush();
                                    // Wait for client to confirm the playback
                                    stream.ReadBool();
                                    // No null check is needed here because tot is always freshly
                                    // allocated.
                                    SoundPlayer.Play(tot);
                                    // Notify client that the processing is complete
                                    stream.Write(true);
                                    stream.BaseStream.Flush();
                                }
                                break;
                            default:
                                // Unrecognized codes are ignored without a reply, so a client that
                                // sends one gets no acknowledgement.
                                break;
                        }
                    }
                    // The stream is closed only on the Close path; after an exception the catch
                    // block runs instead.
                    stream.BaseStream.Close();
                }
                catch
                {
                    // ЭТО ОШИБКИ СВЯЗИ КОТОРЫХ БЫТЬ НЕ ДОЛЖНО
                    // ЕСЛИ И ПРИ ЭТОМ ВОЗНИКНЕТ ОШИБКА - ИГНОРИРУЕМ
                    try
                    {
                        // After any failure, the handler tries to send one final true so that a
                        // client blocked on an acknowledgement gets a reply; if that write also
                        // fails, the error is swallowed.
                        stream.Write(true);
                        stream.BaseStream.Flush();
                    }
                    catch
                    {
                    }
                }
            }

            #endregion
        }

        #region Ctors and overrides

        /// <summary>
        /// This field is kept only so it can be passed to each new handler.
        /// </summary>
        private readonly SoundStorage soundStorage;

        public SoundPlayerServer(int port, SoundStorage soundStorage)
            : base(port)
        {
            this.soundStorage = soundStorage;
        }

        protected override LocalServiceHandler CreateHandler()
        {
            // Each call makes a new handler, but all handlers share the same SoundStorage.
            return new SoundPlayerServiceHandler(soundStorage);
        }

        #endregion
    }
}
