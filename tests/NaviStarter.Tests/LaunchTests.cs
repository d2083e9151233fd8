/*
 * Runs MIDletManager against real Unix paths under /Windows with a jblend.exe copied from the test
 * output. It then checks what launching leaves behind: the suite's raw file, the renamed jad and
 * jar copies, the VM's command line and the SuiteNumber registry value. xUnit builds a new
 * instance for each test, so the constructor resets the java folder, the VM, the jad, the jar and
 * the suite number before every test, and Dispose kills any VM the test left running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace DrateMex.Tests
{
    /// <summary>
    /// \Windows laid out as run.sh does it, with the JBlend stand-in and no suite installed.
    /// </summary>
    public class LaunchTests : IDisposable
    {
        private const string JAVA = "/Windows/java/";
        private const string JAD = "MIDlet-Name: DrateMex\nMIDlet-Version: 1.0\n";
        private static readonly string Bin = Path.GetDirectoryName(typeof(MIDletManager).Assembly.Location);
        // Left open: under Mono, closing it would close MIDletManager's too
        private readonly RegistryKey brand = Registry.LocalMachine.CreateSubKey("Software\\DrateMex");

        public LaunchTests()
        {
            Directory.CreateDirectory(JAVA);
            // Removes every file that an earlier test left in the java folder, since the suite
            // tests depend on exactly which numbered files exist.
            foreach (string raw in Directory.GetFiles(JAVA))
                File.Delete(raw);
            File.Copy(Path.Combine(Bin, "jblend", "jblend.exe"), "/Windows/jblend.exe", true);
            File.WriteAllText(Path.Combine(Bin, "DrateMex.jad"), JAD);
            File.WriteAllText(Path.Combine(Bin, "DrateMex.jar"), "jar");
            // -1 is the value that the install test treats as no suite installed.
            brand.SetValue("SuiteNumber", "-1");
        }

        public void Dispose()
        {
            foreach (int id in ProcessHandler.GetProcessesByName("jblend.exe"))
            {
                Process vm = Process.GetProcessById(id);
                vm.Kill();
                vm.WaitForExit();
            }
        }

        /// <summary>
        /// The command line of the VM that the manager finds once it has started
        /// </summary>
        private static string VmCommandLine(MIDletManager manager)
        {
            // Waits at most 50 × 100 ms = 5 s for the VM to appear; if FindJavaProcess still gives
            // null, the next line throws.
            for (int i = 0; i < 50 && manager.FindJavaProcess() == null; ++i)
                Thread.Sleep(100);
            // /proc cmdline separates arguments with NUL, so replacing them gives spaces and
            // leaves a trailing space, which the EndsWith checks include.
            return File.ReadAllText("/proc/" + manager.FindJavaProcess().Id + "/cmdline").Replace('\0', ' ');
        }

        [Fact]
        public void NoManagerWithoutTheVm()
        {
            File.Delete("/Windows/jblend.exe");
            Assert.Null(MIDletManager.newInstance());
        }

        [Fact]
        public void InstallsTheJadWhenNoSuiteIsInstalled()
        {
            MIDletManager manager = MIDletManager.newInstance();
            Assert.False(manager.JavaLaunched);
            Assert.True(manager.LaunchMIDlet());
            Assert.True(manager.JavaLaunched);
            Assert.StartsWith("JBlend suite 1\n" + JAD, File.ReadAllText(JAVA + "1.raw"));
            Assert.True(File.Exists(Path.Combine(Bin, "DrateMex._jad")));
            Assert.True(File.Exists(Path.Combine(Bin, "DrateMex._jar")));
            Assert.Contains("DrateMex.jad", VmCommandLine(manager));
            Assert.Equal("1", brand.GetValue("SuiteNumber"));
        }

        [Fact]
        public void RunsTheInstalledSuiteWithItsHeapSize()
        {
            File.WriteAllText(JAVA + "3.raw", JAD);
            brand.SetValue("SuiteNumber", "3");
            using (RegistryKey jblend = Registry.CurrentUser.CreateSubKey("Software\\JBlend"))
                jblend.DeleteValue("JavaHeapSize", false);
            MIDletManager manager = MIDletManager.newInstance();
            Assert.Null(manager.FindJavaProcess());
            Assert.True(manager.LaunchMIDlet());
            Assert.EndsWith("-R 3.jar ", VmCommandLine(manager));
            using (RegistryKey jblend = Registry.CurrentUser.OpenSubKey("Software\\JBlend"))
                Assert.Equal(10066329, jblend.GetValue("JavaHeapSize"));
        }

        [Fact]
        public void LooksForTheSuiteWhenTheKnownOneIsAnotherMidlet()
        {
            // Suite 1 names another MIDlet, so the manager has to move on to suite 2, whose file
            // holds this MIDlet's jad text.
            File.WriteAllText(JAVA + "1.raw", "suite\nMIDlet-Name: Other\n");
            File.WriteAllText(JAVA + "2.raw", "suite\n" + JAD);
            brand.SetValue("SuiteNumber", "1");
            MIDletManager manager = MIDletManager.newInstance();
            Assert.True(manager.LaunchMIDlet());
            Assert.EndsWith("-R 2.jar ", VmCommandLine(manager));
            Assert.Equal("2", brand.GetValue("SuiteNumber"));
        }
    }
}
