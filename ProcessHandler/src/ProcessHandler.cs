using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DrateMex
{
    public class ProcessHandler
    {
        private const int TH32CS_SNAPNOHEAPS = 0x40000000; //Exclude the heaps of the process. 
        private const int TH32CS_SNAPPROCESS = 0x00000002; // Used to list all processes
        private const string toolHelpDll = "toolhelp.dll";

        /// <summary>
        /// Create snapshot of all running processes
        /// </summary>        
        [DllImport(toolHelpDll, EntryPoint = "CreateToolhelp32Snapshot")]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processid);

        /// <summary>
        /// Closes handle of snapshot of all processes
        /// </summary>
        [DllImport(toolHelpDll, EntryPoint = "CloseToolhelp32Snapshot")]
        private static extern int CloseToolhelp32Snapshot(IntPtr handle);

        /// <summary>
        /// Gets the first process in the snapshot list 
        /// </summary>        
        [DllImport(toolHelpDll, EntryPoint = "Process32First")]
        private static extern int Process32First(IntPtr handle, byte[] pe);

        /// <summary>
        /// Get the next process in the snapshot list
        /// </summary>
        [DllImport(toolHelpDll, EntryPoint = "Process32Next")]
        private static extern int Process32Next(IntPtr handle, byte[] pe);

        /// <summary>
        /// Gets the ID of the last process found by name,
        /// i.e: "File.exe"
        /// </summary>
        /// <param name="processName">Process name of interest</param>
        /// <returns>ID of the last matching process or 0 if process is not found</returns>
        public static int GetProcessByName(string processName)
        {
            // The last ID is the last match in snapshot order, which is the most recent process
            // only as far as that order holds.
            int[] processIDs = GetProcessesByName(processName);

            if (processIDs.Length > 0)
                return processIDs[processIDs.Length - 1];
            else
                return 0;
        }

        /// <summary>
        /// Gets all process IDs for process by name,
        /// i.e: "File.exe"
        /// </summary>
        /// <param name="processName">Process name of interest</param>
        /// <returns>IDs of all matching processes or empty array if process is not found</returns>
        public static int[] GetProcessesByName(string processName)
        {
            List<int> processIDs = new List<int>();
            
            // The heap flag keeps the snapshot to process entries; a zero or invalid (-1) handle
            // means no snapshot, and an empty array is returned.
            IntPtr handle = CreateToolhelp32Snapshot((uint)(TH32CS_SNAPPROCESS | TH32CS_SNAPNOHEAPS), 0);

            if (handle != IntPtr.Zero && handle != new IntPtr(-1))
            {
                try
                {
                    
                    ProcessEntry32 pe = new ProcessEntry32();

                    // Both native calls fill the same byte buffer, so pe's fields always reflect
                    // the entry most recently written; a result other than 1 means there is no
                    // further entry.
                    int nextResult = Process32First(handle, pe.Handle);
                    while (nextResult == 1)
                    {
                        // CompareTo is culture-sensitive and case-sensitive, so "file.exe" does
                        // not match "File.exe"; a null processName never matches and adds nothing.
                        if (pe.ExeFile.CompareTo(processName) == 0)
                        {
                            processIDs.Add(pe.ProcessID);
                        }

                        nextResult = Process32Next(handle, pe.Handle);
                    }
                }
                catch (Exception)
                {
                }

                // Runs after the catch, so the handle is released even when reading an entry
                // throws; IDs collected before the exception are still returned.
                CloseToolhelp32Snapshot(handle);
            }
            return processIDs.ToArray();
        }
    }
}
