/*
 * Starts local proxy servers and a Java MIDlet behind a splash image, then hides and watches both.
 * Load checks for a Java runtime, offers to kill a Java process already running, starts the
 * servers with this form as control target, and launches the MIDlet; any failure closes the form.
 * javaWatchdog closes the form once the Java process is gone and keeps resetting the idle timer.
 * watchdog closes it when NotifyAlive has not been called for over 30 seconds. Calls from other
 * threads are marshalled onto the UI thread.
 */
#region

using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using DrateMex.Properties;

#endregion

namespace DrateMex {
    public class ProxyServerForm : Form, Handlers.IControlTarget, IGUI {

        /// <summary>
        /// Bundles the MessageBox arguments so ShowMessage can pass them through Invoke as one
        /// object.
        /// </summary>
        private class ShowMessageEventArgs : EventArgs {
            string caption;
            string body;
            MessageBoxButtons buttons;
            MessageBoxIcon icon;
            MessageBoxDefaultButton defaultButton;

            public ShowMessageEventArgs (string caption, string body,
                MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) {
                this.caption = caption;
                this.body = body;
                this.buttons = buttons;
                this.icon = icon;
                this.defaultButton = defaultButton;
            }

            public string Caption {
                get {
                    return caption;
                }
            }

            public string Body {
                get {
                    return body;
                }
            }

            public MessageBoxButtons Buttons {
                get {
                    return buttons;
                }
            }

            public MessageBoxIcon Icon {
                get {
                    return icon;
                }
            }

            public MessageBoxDefaultButton DefaultButton {
                get {
                    return defaultButton;
                }
            }
        }

        /// <summary>
        /// Key code and flags for the synthetic keystroke that ResetSystemIdleTimer sends.
        /// </summary>
        const byte VK_NONAME = 252;
        const int KEYEVENTF_EXTENDEDKEY = 1;
        const int KEYEVENTF_SILENT = 4;

        [DllImport ("CoreDll.dll")]
        private static extern void SystemIdleTimerReset ();

        [DllImport ("CoreDll.dll", SetLastError = true)]
        private static extern void keybd_event (byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

        readonly ProxyServer proxyServer;
        MIDletManager manager;
        /// <summary>
        /// serverStarted tells the Closing handler whether TerminateServers is needed, started
        /// marks a launched MIDlet, and closing makes CloseForm act only once. CloseForm may run on
        /// another thread.
        /// </summary>
        volatile bool serverStarted;
        volatile bool started;
        volatile bool closing;
        /// <summary>
        /// Counts javaWatchdog ticks between Java process checks while the MIDlet launch is still
        /// pending.
        /// </summary>
        int counter;
        /// <summary>
        /// Time of the last NotifyAlive, read and written under lock(this) through LastPingTime
        /// because NotifyAlive can come from another thread.
        /// </summary>
        DateTime lastPingTime;

        IContainer components;
        PictureBox splashBox;
        Timer watchdog;
        Timer javaWatchdog;

        DateTime LastPingTime {
            get {
                DateTime result;
                lock (this) {
                    result = lastPingTime;
                }
                return result;
            }
            set {
                lock (this) {
                    lastPingTime = value;
                }
            }
        }

        /// <summary>
        /// Once the MIDlet has started, any attempt to show or focus the form hides and disables it
        /// again.
        /// </summary>
        void ProxyServerForm_Activated (object sender, EventArgs e) {
            if (started) {
                Hide ();
                Enabled = false;
                Visible = false;
            }
        }

        void ProxyServerForm_Load (object sender, EventArgs e) {
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            Size imageSize = splashBox.Image.Size;
            Size = imageSize;
            // Sizes the form to the splash image and centres it in the working area. A 240x240
            // image on a 240x320 area lands at (0, 40).
            Location = new Point ((screen.Width - imageSize.Width) / 2, (screen.Height - imageSize.Height) / 2);
            Show ();
            // Paints the splash now, before the blocking checks and dialogs below.
            Update ();

            manager = MIDletManager.newInstance ();
            if (manager == null) {
                MessageBox.Show (Resources.NO_JVM, Resources.ERROR, MessageBoxButtons.OK,
                    MessageBoxIcon.Stop, MessageBoxDefaultButton.Button1);
                Close ();
                return;
            }
            // A Java process that is already running must end before the launch. Declining closes
            // the form, and a failed Kill is ignored.
            Process process = manager.FindJavaProcess ();
            if (process != null) {
                if (MessageBox.Show (Resources.JAVA_QUESTION, Resources.JAVA_IS_RUNNING, MessageBoxButtons.YesNo,
                        MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1) == DialogResult.Yes) {
                    try {
                        process.Kill ();
                    } catch {
                    }
                }
                else {
                    Close ();
                    return;
                }
            }

            // Until started is set, ticks only count and check whether the Java process has
            // appeared.
            javaWatchdog.Enabled = true;

            bool result = proxyServer.StartServers (this);
            // Set even when StartServers fails, so closing the form still calls TerminateServers.
            serverStarted = true;
            if (!result) {
                MessageBox.Show (Resources.ERROR_PORT_OPEN, Resources.ERROR, MessageBoxButtons.OK, MessageBoxIcon.Stop,
                    MessageBoxDefaultButton.Button1);
                Close ();
                return;
            }

            Hide ();
            Enabled = false;
            Visible = false;

            try {
                // A false result or an exception from LaunchMIDlet falls through to Close.
                if (manager.LaunchMIDlet ()) {
                    started = true;
                    return;
                }
            } catch {
            }

            Close ();
        }

        public ProxyServerForm () {
            InitializeComponent ();

            proxyServer = new ProxyServer ();
        }

        void watchdog_Tick (object sender, EventArgs e) {
            // Ticks every 10 s. The timer is enabled only by NotifyAlive, which sets LastPingTime
            // first, so the 30 s limit is measured from a real ping.
            if ((DateTime.Now - LastPingTime).TotalSeconds > 30) {
                DisableAllWatchdogs ();
                CloseForm ();
            }
        }

        void javaWatchdog_Tick (object sender, EventArgs e) {
            // Runs every 3 s, so the idle timer is reset for as long as javaWatchdog runs.
            PreventFromSleeping ();

            // After the launch succeeds, a missing Java process closes the form on the next tick.
            if (started) {
                if (manager.FindJavaProcess () == null) {
                    DisableAllWatchdogs ();
                    CloseForm ();
                    return;
                }
            }
            else if (manager.JavaLaunched) {
                if (counter == 2) {
                    if (manager.FindJavaProcess () == null) {
                        DisableAllWatchdogs ();
                        CloseForm ();
                        return;                        
                    }
                    counter = 0;
                    return;
                }
                ++counter;
            }
        }

        delegate void PreventFromSleepingDelegate ();

        void PreventFromSleeping () {
            if (InvokeRequired) {
                Invoke (new PreventFromSleepingDelegate (ResetSystemIdleTimer));
                return;
            }
            ResetSystemIdleTimer ();
        }

        void ResetSystemIdleTimer () {
            SystemIdleTimerReset ();
            keybd_event (VK_NONAME, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_SILENT, 0);
        }

        private delegate DialogResult ShowMessageDelegate (object sender, ShowMessageEventArgs e);

        DialogResult OnShowMessage (object sender, ShowMessageEventArgs e) {
            return MessageBox.Show (e.Body, e.Caption, e.Buttons, e.Icon, e.DefaultButton);
        }

        void DisableTimer () {
            watchdog.Enabled = false;
        }

        void EnableTimer () {
            watchdog.Enabled = true;
        }

        #region WatchdogDelegate

        delegate void WatchdogDelegate ();

        /// <summary>
        /// These control-target methods may be called from other threads, so each one moves the
        /// timer change onto the UI thread with Invoke.
        /// </summary>
        public void DisableWatchdog () {
            if (InvokeRequired) {
                Invoke (new WatchdogDelegate (DisableTimer));
                return;
            }
            DisableTimer ();
        }

        public void NotifyAlive () {
            // The time is set before the timer is enabled, so the first tick never compares
            // against a stale ping.
            LastPingTime = DateTime.Now;
            if (InvokeRequired) {
                Invoke (new WatchdogDelegate (EnableTimer));
                return;
            }
            EnableTimer ();
        }

        delegate void CloseDelegate ();

        public void CloseForm () {
            // Repeated calls, for example from both watchdogs, close the form only once.
            // BeginInvoke queues the close without blocking the calling thread.
            if (!closing) {
                closing = true;
                if (this.InvokeRequired) {
                    this.BeginInvoke (new CloseDelegate (Close));
                } else {
                    Close ();
                }
            }
        }

        /// <summary>
        /// Enables the form first: Mono ignores a close request to a disabled form.
        /// </summary>
        new void Close () {
            Enabled = true;
            base.Close ();
        }

        #endregion

        public DialogResult ShowMessage (string body, string caption, MessageBoxButtons buttons, MessageBoxIcon icon,
                MessageBoxDefaultButton defaultButton) {
            ShowMessageEventArgs e = new ShowMessageEventArgs (caption, body, buttons, icon, defaultButton);
            if (InvokeRequired) {
                // Invoke blocks the calling thread until the user answers, then hands back the
                // DialogResult produced on the UI thread.
                return (DialogResult) Invoke (new ShowMessageDelegate (OnShowMessage), this, e);
            }
            return OnShowMessage (this, e);
        }

        void ProxyServerForm_Closing (object sender, CancelEventArgs e) {
            // Stops both timers so neither ticks during shutdown. The servers are terminated only
            // if StartServers was called.
            DisableAllWatchdogs ();
            if (serverStarted)
                proxyServer.TerminateServers ();
        }

        void DisableAllWatchdogs () {
            watchdog.Enabled = false;
            javaWatchdog.Enabled = false;

        }

        protected override void Dispose (bool disposing) {
            if (disposing && components != null) {
                components.Dispose ();
            }
            base.Dispose (disposing);
        }

        void InitializeComponent () {
            ComponentResourceManager resources = new ComponentResourceManager (typeof (ProxyServerForm));
            splashBox = new PictureBox ();
            watchdog = new Timer ();
            javaWatchdog = new Timer ();
            SuspendLayout ();

            splashBox.Dock = DockStyle.Fill;
            splashBox.Image = (Image) resources.GetObject ("splashBox.Image");
            splashBox.Location = new Point (0, 0);
            splashBox.Name = "splashBox";
            splashBox.Size = new Size (240, 240);

            // Windows Forms timers start disabled: watchdog waits for NotifyAlive, and
            // javaWatchdog is enabled in Load.
            watchdog.Interval = 10000;
            watchdog.Tick += new EventHandler (watchdog_Tick);

            javaWatchdog.Interval = 3000;
            javaWatchdog.Tick += new EventHandler (javaWatchdog_Tick);

            AutoScaleMode = AutoScaleMode.Inherit;
            ClientSize = new Size (240, 240);
            ControlBox = false;
            Controls.Add (splashBox);
            FormBorderStyle = FormBorderStyle.None;
            Icon = (Icon) resources.GetObject ("$this.Icon");
            MinimizeBox = false;
            Name = "ProxyServerForm";
            Text = "NaviStarter";
            Load += new EventHandler (ProxyServerForm_Load);
            Activated += new EventHandler (ProxyServerForm_Activated);
            // The same handler on Activated, GotFocus and Shown re-hides the form whenever it
            // resurfaces after the launch.
            GotFocus += new EventHandler (ProxyServerForm_Activated);
            Shown += new EventHandler (ProxyServerForm_Activated);
            Closing += new CancelEventHandler (ProxyServerForm_Closing);
            ResumeLayout (false);
        }
    }
}
