/*
 * Local control service through which a client closes the application, controls sound playback and
 * volume, sends SMS and polls for tagged incoming SMS. The single SMSListener built by
 * ControlServer is handed to every handler, so all connections share its state. Each request is a
 * command byte, sometimes followed by arguments. Only some commands write a reply, and the client
 * must read exactly those replies to stay in step. Ping both tells the target the client is alive
 * and returns any pending messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;
using DrateMex.Io;
using DrateMex.Properties;

namespace DrateMex.Handlers
{
    class ControlServer : LocalService
    {
        private readonly IControlTarget target;
        /// <summary>
        /// Created once per server and given to every handler, so every connection checks the same
        /// message store and the same stored delivery time.
        /// </summary>
        private readonly SMSListener smsListener;

        public ControlServer(int port, IControlTarget target)
            : base( port)
        {
            this.target = target;
            this.smsListener = new SMSListener();
        }

        protected override LocalServiceHandler CreateHandler()
        {
            return new ControlServiceHandler(this.target, this.smsListener);
        }

        class ControlServiceHandler : LocalServiceHandler
        {
            /// <summary>
            /// Byte values on the wire. CellID and any unlisted value match no case, so they are
            /// ignored and get no reply.
            /// </summary>
            enum Command
            {
                TerminateApplication = 0x01,
                StopPlayingSound = 0x02,

                SMSSend = 0x03,
                Ping = 0x04,

                GetSoundVolume = 0x05,
                SetSoundVolume = 0x06,
                SetMute = 0x07,
                IsMuted = 0x08,

                CellID = 0x09,

                DisableWatchdog = 0x0A
            }

            private readonly IControlTarget target;
            private readonly SMSListener smsListener;

            public ControlServiceHandler(IControlTarget target, SMSListener smsListener)
            {
                this.target = target;
                this.smsListener = smsListener;
            }

            protected override void HandleRequests(Stream clientStream)
            {
                JavaStream stream = new JavaStream(clientStream);
                // Any read or write failure, including the client disconnecting, ends the loop
                // silently through the empty catch.
                try
                {
                    while (true)
                    {
                        Command cmd = (Command)stream.ReadByte();
                        switch (cmd)
                        {
                            // Asks the target to close and ends the connection without closing the
                            // stream here.
                            case Command.TerminateApplication:
                                target.CloseForm();
                                return;
                            case Command.StopPlayingSound:
                                SoundPlayer.StopPlaying();
                                break;
                            // SmsSend reads its own arguments and always replies with one bool.
                            case Command.SMSSend:
                                SmsSend(stream);
                                break;
                            // Reply is an Int32 message count, followed by two strings for each
                            // message.
                            case Command.Ping:
                                target.NotifyAlive();
                                SmsReceive(stream,smsListener);
                                break;
                            // Replies with one Int32. SetSoundVolume below reads an Int32 and
                            // sends no reply.
                            case Command.GetSoundVolume:
                                int volume = SoundPlayer.GetSoundVolume();
                                stream.Write(volume);
                                stream.BaseStream.Flush();
                                break;
                            case Command.SetSoundVolume:
                                volume = stream.ReadInt32();
                                SoundPlayer.SetSoundVolume(volume);
                                break;
                            case Command.SetMute:
                                bool mute = stream.ReadBool();
                                SoundPlayer.Mute(mute);
                                break;
                            // Replies with one bool. SetMute above reads a bool and sends no
                            // reply.
                            case Command.IsMuted:
                                mute = SoundPlayer.IsMuted();
                                stream.Write(mute);
                                stream.BaseStream.Flush();
                                break;
                            // Disables the watchdog and then closes the connection.
                            case Command.DisableWatchdog:
                                target.DisableWatchdog();
                                stream.BaseStream.Close();
                                return;
                        } // case
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Writes 0 when CheckForNewSMS finds nothing. Otherwise it writes the count followed
            /// by the pairs that GetNewMessages collected, which also deletes them from the device.
            /// </summary>
            private void SmsReceive(JavaStream stream, SMSListener smsListener)
            {
                if (smsListener.CheckForNewSMS())
                {
                    List<string[]> messages = smsListener.GetNewMessages();
                    stream.Write(messages.Count);
                    foreach (string[] msg in messages)
                    {
                        // msg[0] is the subject text and msg[1] is the sender number, in the order
                        // SMSListener.GetNewMessages builds them.
                        stream.Write(msg[0]);
                        stream.Write(msg[1]);
                    }
                }
                else
                {
                    stream.Write(0);
                }
                stream.BaseStream.Flush();
            }

            /// <summary>
            /// Reads a phone string, a text string and a confirm flag. Replies true when the
            /// message is sent, and false when the user refuses, when input is empty, or when
            /// sending fails. The watchdog stays disabled for the whole call, which may wait on a
            /// modal dialog, and finally calls NotifyAlive whatever the outcome.
            /// </summary>
            private void SmsSend(JavaStream stream)
            {
                target.DisableWatchdog();
                try
                {
                    string strPhone = stream.ReadString();
                    string smsText = stream.ReadString();
                    bool needConfirm = stream.ReadBool();

                    // An empty phone or empty text gets false without showing any dialog.
                    if (strPhone.Length > 0 && smsText.Length > 0)
                    {
                        try
                        {
                            // Short-circuit: the Yes/No dialog appears only when needConfirm is
                            // true.
                            if (!needConfirm ||
                                    MessageBox.Show(
                                          Resources.SMS_SEND_MESSAGE + strPhone + "?"
                                        , Resources.SMS_SEND_CAPTION
                                        , MessageBoxButtons.YesNo
                                        , MessageBoxIcon.Question
                                        , MessageBoxDefaultButton.Button1
                                    ) == DialogResult.Yes) 
                            {
                                // "12345:16000" sends to "12345" with 16000 as DestinationPort,
                                // using port headers through SMSSending. With no colon, or a colon
                                // at index 0, a plain SmsMessage is sent. A non-numeric port makes
                                // Convert.ToInt32 throw, which lands in the catch.
                                int portSeparatorIndex = strPhone.IndexOf(':');
                                if (portSeparatorIndex > 0)
                                {
                                    // DestinationPort is static in SMSSending and keeps this value
                                    // for later sends. SourcePort is not touched here.
                                    SMSSending.DestinationPort =
                                      Convert.ToInt32(strPhone.Substring(portSeparatorIndex + 1, strPhone.Length - portSeparatorIndex - 1));
                                    SMSSending.SendMessage(strPhone.Substring(0, portSeparatorIndex), smsText);
                                }
                                else
                                {
                                    new SmsMessage(strPhone, smsText).Send(); 
                                }

                                stream.Write(true);
                            } 
                            else 
                            {
                                stream.Write(false);
                            }
                            
                            stream.BaseStream.Flush();
                        }
                        catch
                        {
                            // On any failure, the client gets false and the stream is flushed
                            // before the modal warning is shown.
                            stream.Write(false);
                            stream.BaseStream.Flush();
                            MessageBox.Show(
                                  Resources.SMS_ADVICE
                                , Resources.ATTENTION
                                , MessageBoxButtons.OK
                                , MessageBoxIcon.Exclamation
                                , MessageBoxDefaultButton.Button1);
                        }
                    }
                    else
                    {
                        stream.Write(false);
                        stream.BaseStream.Flush();
                    }
                }
                finally
                {
                    target.NotifyAlive();
                }
            }
        }
    }
}
