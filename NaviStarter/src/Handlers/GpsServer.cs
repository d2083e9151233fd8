/*
 * Local service that answers GPS position queries. Each connection opens its own GpsDevice and
 * reuses one GPSPosition for every query. A request is a command byte, an unsigned 16-bit payload
 * length and the payload. After reading the fields it understands, the loop skips whatever is left
 * of the declared payload, so framing holds for longer payloads and unknown commands. A query
 * reply is a length prefix plus a fixed block, with NaN or -1 for readings the device did not
 * give.
 */
using System;
using System.IO;
using DrateMex.GPS;
using DrateMex.Io;

namespace DrateMex.Handlers
{
    class GpsServer : LocalService
    {
        public GpsServer(int port)
            : base( port)
        {
        }

        protected override LocalServiceHandler CreateHandler()
        {
            return new GpsServiceHandler();
        }

        class GpsServiceHandler : LocalServiceHandler
        {
            enum Command
            {
                QueryGps = 0x01,
                CloseGps = 0x02
            }

            /// <summary>
            /// Tick count used as the zero point for timestamps sent to the client.
            /// </summary>
            private const long TIMESTAMP_BASE = 621355968000000000L;
            /// <summary>
            /// Matches the fields written after the prefix: 1 (sbyte) + 8 (long) + 8 + 8 (doubles)
            /// + 4 + 4 + 4 (floats) + 4 (int) = 41 bytes.
            /// </summary>
            private const int DATA_BLOCK_SIZE = 41;
        
            protected override void HandleRequests(Stream clientStream)
            {
                JavaStream stream = new JavaStream(clientStream);
                GPSPosition position = new GPSPosition();
                // The device is disposed when the connection ends, including when a read fails and
                // the catch swallows it.
                using (GpsDevice device = new GpsDevice())
                {
                    try
                    {
                        DataReadingLoop(device, position, stream);
                    }
                    catch
                    {
                    }
                }
            }

            private static void DataReadingLoop(GpsDevice device, GPSPosition position, JavaStream stream)
            {
                while (true)
                {
                    Command cmd = (Command)stream.ReadByte();
                    // Counts the payload bytes that follow this field.
                    ushort length = stream.ReadUInt16();
                    switch (cmd)
                    {
                        case Command.QueryGps:
                            int timeout = stream.ReadInt32();
                            // The 4-byte timeout has already been read, so it is taken off the
                            // remaining length. Math.Max stops a short declared length from
                            // wrapping: length 2 gives 0, where the ushort cast alone would give
                            // 65534 and the skip loop would swallow 65534 bytes.
                            length = (ushort)Math.Max(0, length - 4);
                            // Status: -1 means no reading within the timeout, 0 means a reading
                            // without both latitude and longitude, and 1 means a valid position.
                            sbyte und = -1;
                            long timestamp = -1;
                            double latitude = Double.NaN;
                            double longitude = Double.NaN;
                            float speed = Single.NaN;
                            float course = Single.NaN;
                            float altitude = Single.NaN;
                            int satellites = -1;

                            // The cast reinterprets a negative timeout, so -1 becomes 4294967295.
                            if (device.GetPosition(position, (uint)timeout))
                            {
                                und = 0;
                                // Time, speed, heading, altitude and satellite count are sent only
                                // when latitude and longitude are both valid; otherwise they keep
                                // their sentinels.
                                if (position.IsValid(GPSPosition.Field.Latitude) && position.IsValid(GPSPosition.Field.Longitude))
                                {
                                    latitude = position.Latitude;
                                    longitude = position.Longitude;
                                    und = 1;

                                    if (position.IsValid(GPSPosition.Field.UTCtime))
                                    {
                                        // Milliseconds since TIMESTAMP_BASE. For example, Ticks
                                        // equal to TIMESTAMP_BASE + 10,000,000 gives 1000.
                                        timestamp = (position.UTCTime.Ticks - TIMESTAMP_BASE) / TimeSpan.TicksPerMillisecond;
                                    }

                                    if (position.IsValid(GPSPosition.Field.Speed))
                                    {
                                        speed = position.Speed;
                                    }

                                    if (position.IsValid(GPSPosition.Field.Heading))
                                    {
                                        course = position.Heading;
                                    }

                                    if (position.IsValid(GPSPosition.Field.AltitudeWRTSeaLevel))
                                    {
                                        altitude = position.AltitudeWRTSeaLevel;
                                    }

                                    if (position.IsValid(GPSPosition.Field.SatelliteCount))
                                    {
                                        satellites = (int)position.SatelliteCount;
                                    }
                                }
                            }

                            stream.Write((ushort)DATA_BLOCK_SIZE);
                            stream.Write(und);
                            stream.Write(timestamp);
                            stream.Write(latitude);
                            stream.Write(longitude);
                            stream.Write(speed);
                            stream.Write(course);
                            stream.Write(altitude);
                            stream.Write(satellites);
                            stream.BaseStream.Flush();
                            break;
                        // Returns straight away, so no remaining payload is skipped.
                        case Command.CloseGps:
                            stream.BaseStream.Close();
                            return;
                    }

                    // Skips the payload bytes not yet read. For an unknown command, this is the
                    // whole payload.
                    while (length > 0)
                    {
                        stream.BaseStream.ReadByte();
                        length--;
                    }
                }
            }
        }
    }
}
