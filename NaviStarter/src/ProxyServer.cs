/*
 * Creates the six local services on ports parsed from resources, starts them, and blocks until
 * each has reported Ready or Error. A counter guarded by lock(this) collects those reports. An
 * Error also sets a flag that makes StartServers return false. A Shutdown from any service forces
 * the counter up to the total and closes the target form. TerminateServers stops the services in
 * the reverse order from how they were added.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using DrateMex.Handlers;
using DrateMex.Properties;
using DrateMex.GPS;

namespace DrateMex
{
    public class ProxyServer
    {
        /// <summary>
        /// int.Parse throws FormatException when the ProxyServer is built if a port resource is not
        /// a number.
        /// </summary>
        private readonly int CONTROL_SERVER_PORT = int.Parse(Properties.Resources.CONTROL_SERVER_PORT);
        private readonly int SOUND_STORAGE_SERVER_PORT = int.Parse(Properties.Resources.SOUND_STORAGE_SERVER_PORT);
        private readonly int SOUND_SERVER_PORT = int.Parse(Properties.Resources.SOUND_SERVER_PORT);
        private readonly int GPS_SERVER_PORT = int.Parse(Properties.Resources.GPS_SERVER_PORT);
        private readonly int BACKLIGHT_SERVER_PORT = int.Parse(Properties.Resources.BACKLIGHT_SERVER_PORT);
        private readonly int RECORD_STORE_SERVER_PORT = int.Parse(Properties.Resources.RECORD_STORE_SERVER_PORT);

        private IControlTarget target;
        private List<LocalService> services = new List<LocalService>();
        /// <summary>
        /// Set from service event callbacks and read by StartServers once the wait ends.
        /// </summary>
        private volatile bool serviceError;

        private void NotifyThreadReady()
        {
            lock (this)
            {
                ++readyCount;
            }
        }

        private int readyCount;
        private int ReadyCounter
        {
            get { lock (this) return readyCount; }
            set { lock (this) readyCount = value; }
        }

        public bool StartServers(IControlTarget target)
        {
            this.target = target;
            // One SoundStorage instance is shared by the storage server and the player server, and
            // one RecordStore is passed to its server.
            SoundStorage soundStorage = new SoundStorage();
            RecordStore recordStore = new RecordStore(Resources.RECORD_STORE_DIR);

             services.Add(new ControlServer(  CONTROL_SERVER_PORT, target));
             services.Add(new SoundStorageServer(  SOUND_STORAGE_SERVER_PORT, soundStorage));
             services.Add(new SoundPlayerServer(  SOUND_SERVER_PORT, soundStorage));
             services.Add(new GpsServer(  GPS_SERVER_PORT));
             services.Add(new BacklightServer(  BACKLIGHT_SERVER_PORT));
             services.Add(new RecordStoreServer(  RECORD_STORE_SERVER_PORT, recordStore));

            foreach (LocalService s in services)
            {
                // Handlers are attached before Start, so events raised while the service starts
                // are not lost.
                s.Error += new LocalService.LocalServiceEventHandler(localService_Error);
                s.Ready += new EventHandler(localService_Ready);
                s.Shutdown += new EventHandler(localService_Shutdown);
                s.Start();
            }
            // Polls every 500 ms until the number of Ready or Error reports reaches the number of
            // services.
            while (ReadyCounter < services.Count)
            {
                Thread.Sleep(500);
            }

            return !serviceError;
        }

        private void localService_Shutdown(object sender, EventArgs e)
        {
            // Setting the counter to the total releases the wait in StartServers.
            ReadyCounter = services.Count;
            target.CloseForm();
        }

        private void localService_Ready(object sender, EventArgs e)
        {
            NotifyThreadReady();
        }

        private void localService_Error(object sender, LocalServiceEventArgs e)
        {
            serviceError = true;
            NotifyThreadReady();
        }

        public void TerminateServers()
        {
            // Reverses a copy, so services keeps its original order.
            List<LocalService> stoppingList = new List<LocalService>(services);
            stoppingList.Reverse();
            foreach (LocalService s in stoppingList)
            {
                s.Stop();
            }
        }
    }
}
