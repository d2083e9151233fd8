using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DrateMex.Properties;

namespace DrateMex
{
    /// <summary>
    /// Finds, installs and launches the navigation MIDlet
    /// on the Java virtual machine of the device
    /// </summary>
    internal abstract class MIDletManager
    {
        // The JBlend virtual machine and its folder on the device
        private const string JBLEND_NAME = "jblend.exe";
        private const string JBLEND_PATH = "\\Windows\\" + JBLEND_NAME;
        // Registry value that keeps the installed suite between starts
        private const string SUITE_NUMBER = "SuiteNumber";

        private readonly string vmName;
        // Left open: under Mono, closing a key closes every other one open on its path
        private readonly RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\" + Resources.BRAND_NAME);
        // Process id of the started virtual machine
        protected int javaId;

        protected MIDletManager(string vmName)
        {
            this.vmName = vmName;
        }

        /// <summary>
        /// The manager of the virtual machine found on the device, or null when there is none
        /// </summary>
        public static MIDletManager newInstance()
        {
            if (File.Exists(JBLEND_PATH))
                return new JBlendAMS(JBLEND_NAME, JBLEND_PATH);
            return null;
        }

        /// <summary>
        /// True once the virtual machine has been started
        /// </summary>
        public bool JavaLaunched
        {
            get { return javaId != 0; }
        }

        /// <summary>
        /// Number of the installed suite, "-1" while unknown
        /// </summary>
        protected string SuiteNumber
        {
            get { return (string)key.GetValue(SUITE_NUMBER, "-1"); }
            set { key.SetValue(SUITE_NUMBER, value); }
        }

        /// <summary>
        /// The running virtual machine, or null
        /// </summary>
        public Process FindJavaProcess()
        {
            int id = ProcessHandler.GetProcessByName(vmName);
            if (id == 0)
                return null;
            try
            {
                return Process.GetProcessById(id);
            }
            catch
            {
                return null;
            }
        }

        public bool LaunchMIDlet()
        {
            BeforeStart();
            return StartMIDlet();
        }

        /// <summary>
        /// Path of the MIDlet's JAD and JAR without extension
        /// </summary>
        protected string GetBaseName()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Resources.BRAND_NAME);
        }

        /// <summary>
        /// Starts the installation of the JAD by the virtual machine
        /// </summary>
        protected bool RunMIDletInstallation()
        {
            string jad = GetBaseName() + ".jad";
            if (!File.Exists(jad))
            {
                MessageBox.Show(Resources.NO_FILE, Resources.ERROR, MessageBoxButtons.OK,
                    MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                return false;
            }
            javaId = Process.Start(vmName, "\"" + jad + "\"").Id;
            return true;
        }

        protected abstract bool InstallMIDlet();

        protected abstract bool StartMIDlet();

        protected abstract void BeforeStart();
    }
}
