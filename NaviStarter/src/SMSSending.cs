/*
 * Sends a text SMS through the sms.dll API with a user-data header that carries 16-bit destination
 * and source ports. The ports are static properties that callers set before calling SendMessage.
 * The header is built inside the fixed 140-byte buffer of TEXT_PROVIDER_SPECIFIC_DATA, and the
 * destination address is assembled by hand in a byte buffer. The SMS handle is opened for one send
 * and closed in finally. Every failure surfaces as an Exception with a generic message.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace DrateMex
{
    public class SMSSending
    {
        private const string SMS_MSGTYPE_TEXT = "Microsoft Text SMS Protocol";
        private const long SMS_MODE_SEND = 2;
        private const long SMS_OPTION_DELIVERY_NONE = 0x0000;
        private const long PS_MESSAGE_OPTION_DISCARD = 0x00;

        /// <summary>
        /// Static, so all callers share them. A send uses whatever values are set at that moment,
        /// and _srcPort is 0 unless SourcePort has been set.
        /// </summary>
        private static int _srcPort;
        private static int _dstPort;

        private enum PROVIDER_SPECIFIC_MESSAGE_CLASS
        {
            PS_MESSAGE_CLASS0 ,
            PS_MESSAGE_CLASS1 ,
            PS_MESSAGE_CLASS2 ,
            PS_MESSAGE_CLASS3
        }

        private enum PROVIDER_SPECIFIC_REPLACE_OPTION
        {
            PSRO_NONE,
            PSRO_REPLACE_TYPE1,
            PSRO_REPLACE_TYPE2,
            PSRO_REPLACE_TYPE3,
            PSRO_REPLACE_TYPE4,
            PSRO_REPLACE_TYPE5,
            PSRO_REPLACE_TYPE6,
            PSRO_REPLACE_TYPE7,
            PSRO_RETURN_CALL,
            PSRO_DEPERSONALIZATION
        }

        private enum SMS_DATA_ENCODING 
        {
            SMSDE_OPTIMAL,
            SMSDE_GSM,
            SMSDE_UCS2
        }
        
        
        /// <summary>
        /// Passed by ref, with its size from sizeof, so the field order and field sizes decide the
        /// memory the native call receives.
        /// </summary>
        private struct TEXT_PROVIDER_SPECIFIC_DATA
        {
            public nint dwMessageOptions;
            public PROVIDER_SPECIFIC_MESSAGE_CLASS psMessageClass;
            public PROVIDER_SPECIFIC_REPLACE_OPTION psReplaceOption;
            public nint dwHeaderDataSize;
          
            /// <summary>
            /// Size=140 reserves 140 bytes inline. Only the first byte has a name, so the others
            /// are reached by pointer offsets from it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential,Size=140)]
            public struct Dummy
            {
                public Byte FixedElementField;
            }

            public Dummy pbHeaderData;
            public bool fMessageContainsEMSHeaders;
            public nint dwProtocolID; 
        } 

        [DllImport("sms.dll")]
        private static extern nint SmsOpen(string ptsMessageProtocol, nint dwMessageModes,
            ref nint psmshHandle, nint phMessageAvailableEvent);

        [DllImport("sms.dll")]
        private static extern nint SmsSendMessage(nint smshHandle, nint psmsaSMSCAddress,
            nint psmsaDestinationAddress, nint pstValidityPeriod, byte[] pbData, nint dwDataSize,
            ref TEXT_PROVIDER_SPECIFIC_DATA pData, nint dwProviderSpecificDataSize,
            SMS_DATA_ENCODING smsdeDataEncoding, nint dwOptions, nint psmsmidMessageID);

        [DllImport("sms.dll")]
        private static extern nint SmsClose(nint smshHandle);

        public static int SourcePort
        {
            get { return _srcPort; }
            set { _srcPort = value; }
        }

        public static int DestinationPort
        {
            get { return _dstPort; }
            set { _dstPort = value; }
        }

        /// <summary>
        /// Returns only true. Every failure path throws instead.
        /// </summary>
        public static unsafe bool SendMessage(string sPhoneNumber, string sMessage)
        {
            // Pointer to SMS handling instance
            nint hSms = IntPtr.Zero;

            try
            {
                // Parameters
                TEXT_PROVIDER_SPECIFIC_DATA psd =new TEXT_PROVIDER_SPECIFIC_DATA();
                psd.dwMessageOptions = (IntPtr)(int)(PS_MESSAGE_OPTION_DISCARD);
                psd.psMessageClass = PROVIDER_SPECIFIC_MESSAGE_CLASS.PS_MESSAGE_CLASS1;
                psd.psReplaceOption = PROVIDER_SPECIFIC_REPLACE_OPTION.PSRO_NONE;
                psd.fMessageContainsEMSHeaders = false;
                // Matches the six header bytes written below.
                psd.dwHeaderDataSize = (IntPtr)6;

                unsafe
                {
                    // Writes two fixed bytes, 5 and 4, then each port high byte first.
                    // BitConverter is little-endian on the usual targets, so index 1 is the high
                    // byte: 16000 (0x3E80) is written as 0x3E, 0x80. Ports above 65535 lose their
                    // upper bytes.
                    psd.pbHeaderData.FixedElementField = Convert.ToByte(5);
                    (&psd.pbHeaderData.FixedElementField)[1] = Convert.ToByte(4);
                    Byte[] destinationPort = BitConverter.GetBytes(_dstPort);
                    (&psd.pbHeaderData.FixedElementField)[2] = destinationPort[1];
                    (&psd.pbHeaderData.FixedElementField)[3] = destinationPort[0];
                    Byte[] sourcePort = BitConverter.GetBytes(_srcPort);
                    (&psd.pbHeaderData.FixedElementField)[4] = sourcePort[1];
                    (&psd.pbHeaderData.FixedElementField)[5] = sourcePort[0];
                    
                    psd.dwProtocolID = (IntPtr)0;
                }
                // Open the connection
                nint hr = SmsOpen(SMS_MSGTYPE_TEXT, (IntPtr)SMS_MODE_SEND, ref hSms, IntPtr.Zero);
                // Any non-zero result from SmsOpen is treated as failure.
                if (hr != IntPtr.Zero)
                {
                    throw new Exception("Could not open SMS.");
                }

                // A zeroed 516-byte buffer: a 4-byte zero field, then the number as UTF-16. The
                // untouched zero bytes end the string, so "12345" fills offsets 4 to 13.
                var destinationAddress = new byte[516];
                fixed (byte* destinationPtr = destinationAddress)
                {
                    byte* pDestinationAddress = destinationPtr;
                    Marshal.WriteInt32((IntPtr)pDestinationAddress, 0);
                    pDestinationAddress += 4;
                    byte[] bPhoneNumber = Encoding.Unicode.GetBytes(sPhoneNumber);
                    foreach (byte b in bPhoneNumber)
                    {
                        Marshal.WriteByte((IntPtr)pDestinationAddress, b);
                        pDestinationAddress++;
                    }

                    // Send it off
                    
                    byte[] bMessage = Encoding.Unicode.GetBytes(sMessage);
                    int messageLength = bMessage.Length;
                    // The message body is UTF-16 bytes, and its length in bytes is passed, so "hi"
                    // is 4.
                    hr = SmsSendMessage(hSms,
                                        IntPtr.Zero,
                                        (IntPtr)destinationPtr,
                                        IntPtr.Zero,
                                        bMessage,
                                        (IntPtr)messageLength,
                                        ref psd,
                                        (IntPtr)sizeof(TEXT_PROVIDER_SPECIFIC_DATA),
                                        SMS_DATA_ENCODING.SMSDE_GSM,
                                        (IntPtr)SMS_OPTION_DELIVERY_NONE,
                                        IntPtr.Zero);
                    if (hr != IntPtr.Zero)
                    {
                        throw new Exception("SMS send failed.");
                    }
                    return true;
                }
            }
            catch
            {
                // Replaces every exception, including the open and send failures thrown above,
                // with a new one whose message is "SMS send failed.".
                throw new Exception("SMS send failed.");                
            }
            finally
            {
                // Close the connection
                if (hSms != IntPtr.Zero)
                {
                    // The handle is closed only if SmsOpen set it, whether the send succeeded or
                    // threw.
                    SmsClose(hSms);
                }
            }
        }
    }
}
