/*
 * Keeps named records as files in one folder next to the running assembly and hands out integer
 * descriptors for open read and write streams. Open takes each descriptor from a single counter
 * and files the stream under either readers or writers; Read, Write and Close look the descriptor
 * up in the matching table. A missing descriptor or file comes back as null, false or -1, or is
 * ignored, rather than raising an exception.
 */
#region

using System.Collections.Generic;
using System.IO;
using System.Reflection;

#endregion

namespace DrateMex {
    /// <summary>
    /// The MIDlet's records, a file each in one folder beside the program. One instance serves
    /// every connection, so all state is guarded by a lock on this instance.
    /// </summary>
    internal class RecordStore {
        readonly string directory;
        readonly Dictionary<int, FileStream> readers = new Dictionary<int, FileStream> ();
        readonly Dictionary<int, FileStream> writers = new Dictionary<int, FileStream> ();
        int nextDescriptor;

        public RecordStore (string directory) {
            // The folder is resolved against the assembly's own folder, not the working directory;
            // CreateDirectory does nothing if it already exists.
            this.directory = Path.Combine (Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location), directory);
            Directory.CreateDirectory (this.directory);
        }

        string GetPath (string name) {
            return Path.Combine (directory, name);
        }

        public bool Exists (string name) {
            lock (this)
                return File.Exists (GetPath (name));
        }

        public bool Delete (string name) {
            lock (this) {
                try {
                    File.Delete (GetPath (name));
                    // File.Delete does not throw for a missing file, so a record that never
                    // existed also reports true; false comes only from an exception.
                    return true;
                } catch {
                    return false;
                }
            }
        }

        public long Length (string name) {
            lock (this) {
                FileInfo file = new FileInfo (GetPath (name));
                return file.Exists ? file.Length : -1;
            }
        }

        public int OpenToRead (string name) {
            return Open (readers, name, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// The record starts empty.
        /// </summary>
        public int OpenToWrite (string name) {
            return Open (writers, name, FileMode.Create, FileAccess.Write);
        }

        int Open (Dictionary<int, FileStream> streams, string name, FileMode mode, FileAccess access) {
            lock (this) {
                try {
                    // One counter serves both tables, so a number is never in readers and writers
                    // at once. The counter advances only after the stream has opened, so a failed
                    // open does not use up a number. Sharing ReadWrite and Delete lets a record be
                    // read, rewritten or deleted while another descriptor holds it open.
                    streams.Add (nextDescriptor, new FileStream (GetPath (name), mode, access, FileShare.ReadWrite | FileShare.Delete));
                    return nextDescriptor++;
                } catch {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Up to length bytes; null at the end of the record or for a descriptor not open for
        /// reading.
        /// </summary>
        public byte[] Read (int descriptor, int length) {
            lock (this) {
                FileStream stream;
                if (!readers.TryGetValue (descriptor, out stream))
                    return null;
                byte[] buffer = new byte[length];
                int read = stream.Read (buffer, 0, length);
                // Zero bytes means the end of the record; a shorter read is trimmed so the array
                // length equals the bytes read.
                if (read <= 0)
                    return null;
                System.Array.Resize (ref buffer, read);
                return buffer;
            }
        }

        public void Write (int descriptor, byte[] buffer) {
            lock (this) {
                FileStream stream;
                if (writers.TryGetValue (descriptor, out stream))
                    stream.Write (buffer, 0, buffer.Length);
            }
        }

        public void CloseRead (int descriptor) {
            Close (readers, descriptor);
        }

        public void CloseWrite (int descriptor) {
            Close (writers, descriptor);
        }

        void Close (Dictionary<int, FileStream> streams, int descriptor) {
            lock (this) {
                FileStream stream;
                if (streams.TryGetValue (descriptor, out stream)) {
                    stream.Close ();
                    streams.Remove (descriptor);
                }
            }
        }

        public string[] List () {
            lock (this) {
                string[] files = Directory.GetFiles (directory);
                for (int i = 0; i < files.Length; ++i)
                    files[i] = Path.GetFileName (files[i]);
                return files;
            }
        }

        /// <summary>
        /// A descriptor is in at most one table, so closing it in both is harmless; each close
        /// takes the lock separately, so other calls may run between them.
        /// </summary>
        public void CloseAll (List<int> descriptors) {
            foreach (int descriptor in descriptors) {
                CloseRead (descriptor);
                CloseWrite (descriptor);
            }
        }
    }
}
