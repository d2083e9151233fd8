/*
 * Starts a perl process whose argument list ends in /tmp/Lookup.exe, then checks that
 * GetProcessesByName finds its id under that name and finds nothing for an unknown name.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace DrateMex.Tests
{
    public class ProcessHandlerTests
    {
        [Fact]
        public void FindsAProcessByItsExeName()
        {
            using (Process process = Process.Start("perl", "-e \"sleep 30\" /tmp/Lookup.exe"))
            {
                try
                {
                    Thread.Sleep(500);
                    Assert.Contains(process.Id, ProcessHandler.GetProcessesByName("Lookup.exe"));
                    Assert.Empty(ProcessHandler.GetProcessesByName("NoSuchProcess.exe"));
                }
                finally
                {
                    // Killed in finally so that a failed assertion does not leave the process
                    // sleeping.
                    process.Kill();
                }
            }
        }
    }
}
