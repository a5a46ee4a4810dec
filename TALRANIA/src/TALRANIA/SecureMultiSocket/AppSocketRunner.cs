/*
 * Drives a set of AppSocket connections from one background worker thread. While its state is
 * running, the worker wakes every 2 ms and calls Process, which snapshots the socket list and
 * processes each socket. Sockets that throw are dropped; disconnected ones are reconnected or
 * dropped, depending on AutoConnectSocket. AddSocket registers a socket and hooks its OnIdn event,
 * so the runner raises OnNewConnection for it. The constructor creates and starts the thread.
 * Dispose sets the stopped state, waits up to a second, then aborts the thread, so _ThreadState is
 * the field callers use to steer the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;

namespace TALRANIA.SecureMultiSocket {
    public class AppSocketRunner : IMultiSocket, ISocket, IDisposable {
        private Thread _ExecutionThread;
        private eThreadState _ThreadState;
        /// <summary>
        /// Stopped ends the worker loop, Suspended keeps it idling, and Running makes it call
        /// Process on each pass.
        /// </summary>
        enum eThreadState { ThreadStopped, ThreadSuspended, ThreadRunning };

        #region Thread handler stuff - DO NOT CHANGE!!
        /// <summary>
        /// The state is re-read on every pass. The 2 ms sleep also runs while suspended, so idling
        /// does not spin a core. Exceptions from Process are swallowed so that one failing pass
        /// does not end the thread.
        /// </summary>
        void execute_thread() {
            bool _flag = true;
            while (_flag) {
                switch (_ThreadState) {
                    case eThreadState.ThreadStopped:
                        _flag = false;
                        break;
                    case eThreadState.ThreadSuspended:
                        break;
                    case eThreadState.ThreadRunning:
                        try {
                            Process();
                        } catch (Exception) { }
                        break;
                }
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Does nothing if a thread already exists. The new thread is a background thread, so it
        /// does not keep the process alive, and it is recorded in the static ThreadList shared by
        /// all runners.
        /// </summary>
        void create_thread() {
            if (_ExecutionThread != null) return;
            // The state starts as Stopped so the guard in start_thread does not skip the first
            // Start.
            _ThreadState = eThreadState.ThreadStopped;
            _ExecutionThread = new Thread(new ThreadStart(execute_thread));
            _ExecutionThread.IsBackground = true;
            ThreadList.Add(_ExecutionThread);
        }

        void destroy_thread() {
            // The state is set first so the loop would end on its next pass even if Abort fails.
            _ThreadState = eThreadState.ThreadStopped;
            try {
                if (_ExecutionThread != null)
                    _ExecutionThread.Abort();
            } catch (SecurityException) { }
            catch (System.Threading.ThreadStateException) { }
            catch {
                throw;
            }
            // Clearing the field lets a later create_thread build a fresh thread.
            ThreadList.Remove(_ExecutionThread);
            _ExecutionThread = null;
        }

        void start_thread() {
            if (_ThreadState == eThreadState.ThreadRunning) return;
            try {
                // The state is set before Start so the worker's first read already sees Running. A
                // ThreadStateException from starting a thread that was already started is ignored.
                _ThreadState = eThreadState.ThreadRunning;
                _ExecutionThread.Start();
            } catch (ThreadStateException) { }
            catch {
                throw;
            }
        }

        void stop_thread() {
            if (_ExecutionThread == null) return;
            _ThreadState = eThreadState.ThreadStopped;
            try {
                // Gives the loop at most one second to notice Stopped and exit; Join's result is
                // not checked.
                _ExecutionThread.Join(1000);
            } catch (ArgumentOutOfRangeException) { }
            catch (ThreadStateException) { }
            catch {
                throw;
            }
        }

        public void StartThread() {
            if (_ExecutionThread.ThreadState != System.Threading.ThreadState.Running) {
                create_thread();
                start_thread();
            }
        }
        #endregion  // thread functions

        /// <summary>
        /// The worker starts at once; Process on the empty list simply does nothing until sockets
        /// are added.
        /// </summary>
        public AppSocketRunner() {
            create_thread();
            start_thread();
        }

        public void SetThreadName(string name) { _ExecutionThread.Name = name; }

        ~AppSocketRunner() { Dispose(false); }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        /// <summary>
        /// The disposing flag is not read, so the finalizer and Dispose both run the same
        /// stop-then-abort sequence.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            stop_thread();
            destroy_thread();
        }


        #region Runner specific methods

        // this is an accumulated list of all known SSL connections
        List<AppSocket> _allConnections = new List<AppSocket>();
        List<AppSocket> _illConnections = new List<AppSocket>();

        /// <summary>
        /// Read by Process to decide between reconnecting and removing a socket found disconnected.
        /// </summary>
        bool _auto_connect = false;
        public bool AutoConnectSocket {
            get { return _auto_connect; }
            set { _auto_connect = value; }
        }

        public event EventHandler<NewClientEventArgs> OnNewConnection;
        public event EventHandler<DisconnectedEventArgs> OnConnectionDropped;

        protected virtual void InvokeOnNewConnection(NewClientEventArgs arg) {
            if (this.OnNewConnection != null) this.OnNewConnection(this, arg);
        }
        protected virtual void InvokeOnConnectionDropped(DisconnectedEventArgs arg) {
            if (this.OnConnectionDropped != null) this.OnConnectionDropped(this, arg);
        }

        public static ISocket CreateSocket(Boolean useSsl) {
            return new AppSocket(useSsl);
        }
        public static ISocket CreateSocket(TcpClient client, Boolean useSsl) {
            return new AppSocket(client, useSsl);
        }

        /// <summary>
        /// Returns the list size after the add, e.g. 1 for the first socket. The OnIdn subscription
        /// is what later turns into OnNewConnection.
        /// </summary>
        public int AddSocket(ISocket socket) {
            AppSocket newSocket = socket as AppSocket;
            lock (_allConnections) _allConnections.Add(newSocket);
            newSocket.OnIdn += new EventHandler<IdnDataEventArgs>(theSocket_OnIdn);
            return _allConnections.Count;
        }

        void theSocket_OnIdn(object sender, IdnDataEventArgs e) {
            // Events from senders that are not AppSocket are ignored.
            if (!(sender is AppSocket)) return;
            AppSocket socket = sender as AppSocket;
            InvokeOnNewConnection(new NewClientEventArgs(socket));
        }

        /// <summary>
        /// Only removes the socket from the list; the socket's own connection and its OnIdn handler
        /// are left as they are.
        /// </summary>
        public void DropSocket(ISocket socket) {
            if (_allConnections.Count > 0) {
                lock (_allConnections) _allConnections.Remove(socket as AppSocket);
            }
        }

        public int ConnectionCount { get { return _allConnections.Count; } }

        public Collection<ISocket> Connections { get { return null; } }

        #endregion


        #region Socket interface methods
        public event EventHandler<ReceiveEventArgs> OnReceiveData;
        public event EventHandler<ConnectedEventArgs> OnConnected;
        public event EventHandler<DisconnectedEventArgs> OnDisconnected;

        protected virtual void InvokeOnReceiveData(ReceiveEventArgs arg) {
            if (this.OnReceiveData != null) this.OnReceiveData(this, arg);
        }
        protected virtual void InvokeOnConnected(ConnectedEventArgs arg) {
            if (this.OnConnected != null) this.OnConnected(this, arg);
        }
        protected virtual void InvokeOnDisconnected(DisconnectedEventArgs arg) {
            if (this.OnDisconnected != null) this.OnDisconnected(this, arg);
        }

        public IPAddress RemoteHost { get { return null; } set { ; } }
        public int RemotePort { get { return 0; } set { ; } }
        public string RemoteId { get { return ""; } }
        public IPAddress Localhost { get { return null; } set { ; } }
        public int LocalPort { get { return 0; } set { ; } }
        public string LocalId { get { return ""; } }
        public Object UserInterface { get { return null; } set { ; } }
        public Object LinkedObject { get { return null; } set { ; } } // not used
        public Boolean Connected { get { return false; } }
        public Boolean Sending { get { return false; } }
        public int XmtQueueCount { get { return 0; } }
        public int RcvQueueCount { get { return 0; } }
        /// <summary>
        /// Static, so it holds the worker threads of every runner in the process.
        /// </summary>
        private static ArrayList ThreadList = new ArrayList();
        bool debugReceivingStatus = true;


        public Boolean Connect(string host, int port) { return false; }

        public Boolean Connect() { return false; }

        public Boolean Disconnect() { return false; }

        public void SendData(byte[] transmitedData) { ; }

        // this is called in the main thread loop
        public void Process() {
            // process all connections too
            AppSocket[] SocketArray;
            // Iterating a copy lets AddSocket, DropSocket and the removals below change the list
            // while the loop runs.
            lock (_allConnections) SocketArray = _allConnections.ToArray();
            for (int x = 0; x < SocketArray.Length; x++) {
                AppSocket socket = SocketArray[x];
                if (socket == null)
                    continue;
                try {
                    if (socket != null) socket.Process();
                } catch (Exception) {
                    // A socket whose Process throws is disconnected, disposed and removed from the
                    // list.
                    socket.Disconnect();
                    socket.Dispose();
                    lock (_allConnections) _allConnections.Remove(socket);
                }
                if (socket.ConnectionState == EnumSocketState.StateDisconnected) {
                    socket.Disconnect();
                    // Reconnects to the same remote host and port; without auto-connect the socket
                    // is removed and no longer processed.
                    if (_auto_connect) socket.Connect(socket.RemoteHost.ToString(), socket.RemotePort);
                    else lock (_allConnections) _allConnections.Remove(socket);
                }
            }
        }

        public Boolean AuthenticateAsServer() { return false; }
        #endregion

    }
}
