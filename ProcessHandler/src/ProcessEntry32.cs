/*
 * Wraps the fixed 564-byte PROCESSENTRY32 buffer that Handle passes to the process enumeration
 * calls, and reads two fields from fixed offsets in machine byte order. The name is UTF-16 text of
 * at most 260 characters and ends at its first NUL.
 */
using System;
using System.Text;

namespace DrateMex
{
    /// <summary>
    /// Windows CE's PROCESSENTRY32 as the byte buffer that Process32First and Process32Next fill
    /// </summary>
    public class ProcessEntry32
    {
        private const int SIZE = 564;
        private const int PROCESS_ID_OFFSET = 8;
        private const int EXE_FILE_OFFSET = 36;
        private const int EXE_FILE_LENGTH = 260 * 2;

        private readonly byte[] data = new byte[SIZE];

        public ProcessEntry32()
        {
            // The first four bytes hold the structure size, which must be set before the buffer is
            // filled.
            BitConverter.GetBytes(SIZE).CopyTo(data, 0);
        }

        public byte[] Handle
        {
            get { return data; }
        }

        public int ProcessID
        {
            get { return BitConverter.ToInt32(data, PROCESS_ID_OFFSET); }
        }

        public string ExeFile
        {
            get
            {
                string name = Encoding.Unicode.GetString(data, EXE_FILE_OFFSET, EXE_FILE_LENGTH);
                int end = name.IndexOf('\0');
                return end < 0 ? name : name.Substring(0, end);
            }
        }
    }
}
