/*
 * Restarts the NaviStarter shell by asking each running instance to close its main window, waiting
 * for it to exit, and then launching a new copy. Any exception is swallowed, so a failed shutdown
 * still leads to the launch attempt.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace DrateMex
{
    internal static class Program
    {
        private const string NAVISTARTER_NAME = "NaviStarter.exe";

        [MTAThread]
        private static void Main()
        {
            //завершение работы старого экземпляра оболочки
            try
            {
                // A failure on one instance, such as one that has already exited, skips only that
                // instance.
                foreach (int nPID in ProcessHandler.GetProcessesByName(NAVISTARTER_NAME))
                {
                    try
                    {
                        Process naviStarter = Process.GetProcessById(nPID);
                        naviStarter.CloseMainWindow();
                        // Waits up to 30 seconds so the old instance can exit before the new one
                        // starts; after that the loop moves on regardless.
                        naviStarter.WaitForExit(30000);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            //запуск оболочки
            try
            {
                // NaviStarter.exe must sit in the same folder as this assembly.
                Process.Start(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                              Path.DirectorySeparatorChar + NAVISTARTER_NAME);
            }
            catch
            {
            }
        }
    }
}
