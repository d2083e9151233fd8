/*
 * Base for one client connection of a LocalService. Start stores the accepted socket and runs
 * HandleRequests on a new thread over a NetworkStream that owns the socket. It also subscribes to
 * the service's Shutdown, so stopping the server closes this connection and waits for its thread.
 */
#region

using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

#endregion

namespace DrateMex.Handlers {
    internal abstract class LocalServiceHandler {
        Thread handlerThread;
        Socket clientSocket;
        LocalService parent;

        protected abstract void HandleRequests (Stream clientStream);

        public void Start (Socket clientSocket, LocalService parent) {
            this.clientSocket = clientSocket;
            this.parent = parent;
            handlerThread = new Thread (Run);
            handlerThread.Start ();
            parent.Shutdown += new EventHandler (parent_Closing);
        }

        void parent_Closing (Object sender, EventArgs e) {
            try {
                clientSocket.Close ();
            } catch {                
            }
            // Closing the socket unblocks any pending read in HandleRequests, which lets the Join
            // return.
            handlerThread.Join ();
        }

        void Run () {
            try {
                using (Stream clientStream = new NetworkStream (clientSocket, true)) {
                    HandleRequests (clientStream);
                }
            } catch {
            }
            // A finished connection no longer needs closing at Shutdown.
            parent.Shutdown -= new EventHandler (parent_Closing);
        }
    }
}
