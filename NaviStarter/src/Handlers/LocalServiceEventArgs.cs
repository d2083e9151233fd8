/*
 * Event data for a LocalService Error, carrying the listening socket that failed to bind or
 * listen.
 */
#region

using System;
using System.Net.Sockets;

#endregion

namespace DrateMex.Handlers {
    public class LocalServiceEventArgs : EventArgs {
        readonly Socket serverSocket;

        public LocalServiceEventArgs (Socket serverSocket) {
            this.serverSocket = serverSocket;
        }

        public Socket ServerSocket {
            get {
                return serverSocket;
            }
        }
    }
}
