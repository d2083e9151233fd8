/*
 * Base for a TCP server on the loopback address that runs its accept loop on its own thread. Start
 * launches the thread, which binds and listens, then raises Error or Ready. Each accepted socket
 * goes to a fresh handler from the subclass's CreateHandler, which serves it on another thread.
 * Stop closes the listening socket so the blocked Accept throws and the loop ends. Shutdown is
 * then raised, and handlers use it to close their connections.
 */
#region

using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

#endregion

namespace DrateMex.Handlers {
    internal abstract class  LocalService {
        public delegate void LocalServiceEventHandler (object sender, LocalServiceEventArgs e);

        event LocalServiceEventHandler errorHandler;
        event EventHandler readyHandler;
        event EventHandler shutdownHandler;

        public event LocalServiceEventHandler Error {
            add {
                errorHandler += value;
            }
            remove {
                errorHandler -= value;   
            }
        }

        public event EventHandler Ready {
            add {
                readyHandler += value;
            }
            remove {
                readyHandler -= value;
            }
        }

        public event EventHandler Shutdown {
            add {
                shutdownHandler += value;
            }
            remove {
                shutdownHandler -= value;
            }
        }

        readonly EndPoint endPoint;
        readonly Socket serverSocket;
        Thread serverThread;

        protected abstract LocalServiceHandler CreateHandler();

        public LocalService (int port) {
            // Binding to the loopback address means only processes on the same machine can
            // connect.
            endPoint = new IPEndPoint (IPAddress.Loopback, port);
            serverSocket = new Socket (AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        }

        void Run () {
            try {
                serverSocket.Bind (endPoint);
                // Up to 10 connections may wait in the queue before Accept takes them.
                serverSocket.Listen (10);
            }
            catch {
                // A bind or listen failure, such as a port already in use, raises Error and ends
                // the thread without Ready or Shutdown.
                RaiseErrorEvent ();
                return;
            }

            RaiseReadyEvent ();

            try {
                // Runs until Accept throws; closing serverSocket in Stop is how the loop is meant
                // to end.
                while (true) {
                    LocalServiceHandler handler = CreateHandler ();
                    handler.Start (serverSocket.Accept (), this);
                }
            }
            catch {
            }

            // Runs on the server thread, so each handler's close and Join happens before Run
            // returns.
            RaiseShutdownEvent ();
        }

        public void Start () {
            serverThread = new Thread (Run);
            serverThread.Start ();
        }

        public void Stop () {
            try {
                serverSocket.Close ();
            } catch {
            }
            // Waits for Run to return, which includes the Shutdown handlers that close and join
            // each open connection.
            serverThread.Join ();
        }

        void RaiseErrorEvent () {
            errorHandler (this, new LocalServiceEventArgs (serverSocket));
        }

        void RaiseReadyEvent () {
            readyHandler (this, new EventArgs ());
        }

        void RaiseShutdownEvent () {
            shutdownHandler (this, new EventArgs ());
        }
    }
}
