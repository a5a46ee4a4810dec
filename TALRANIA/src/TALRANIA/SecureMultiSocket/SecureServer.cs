using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Sockets;
using System.Net;
using System.Threading;


namespace TALRANIA.SecureMultiSocket {
    /// <summary>
    /// An abstraction of a .Net TcpServerSocket.
    /// </summary>
    /// <remarks>
    /// 1. To accept client connections.
    /// 2. To manage these connections.
    /// </remarks>
    public class SecureServer : IDisposable {
        TcpListener			_socklisten;
        int			_port;
        Collection<ISocket> _WrapperServerSockets = null;
        protected TcpListener SocketListeners {
            get {
                return _socklisten;
            }
        }


        protected Collection<ISocket> ServerSockets {
            get {
                if (_WrapperServerSockets == null)
                    _WrapperServerSockets =
                        new Collection<ISocket>(ownedServerSockets);
                return _WrapperServerSockets;
            }
        }
        protected List<ISocket> ownedServerSockets = new List<ISocket>();

        /// <summary>
        /// The constructor of the TcpServer class.
        /// </summary>
        /// <param name="listenerCount">Number of connections it will support. Now restricted to 1.</param>
        /// <param name="port">The port it listens to.</param>
        public SecureServer(int listenerCount, int port) {
            _socklisten = new TcpListener(IPAddress.Any, port);
            _port = port;
            Listen();
        }
        public SecureServer(int port) {
            _socklisten = new TcpListener(IPAddress.Any, port);
            _port = port;
            Listen();
        }
        public SecureServer(IPAddress address, int port) {
            _socklisten = new TcpListener(address, port);
            _port = port;
            Listen();
        }

        // Accepted sockets wait here, authenticating, until their IDN groups them into a client.
        AppSocketRunner _lobby = new AppSocketRunner();

        private void Listen() {
            _socklisten.Start();
            _port = ((IPEndPoint)_socklisten.LocalEndpoint).Port;
            _socklisten.BeginAcceptTcpClient(OnAccept, null);
        }

        private void OnAccept(IAsyncResult ar) {
            TcpClient client;
            try {
                client = _socklisten.EndAcceptTcpClient(ar);
                _socklisten.BeginAcceptTcpClient(OnAccept, null);
            } catch (ObjectDisposedException) {
                return;
            } catch (SocketException) {
                return;
            }
            AppSocket sock = new AppSocket(client, false);
            sock.OnIdn += new EventHandler<IdnDataEventArgs>(OnReceiveFromClientOnIdn);
            if (sock.AuthenticateAsServer())
                _lobby.AddSocket(sock);
            else
                sock.Dispose();
        }

        ~SecureServer() {
            Dispose(false);
        }
        // Just implement the Dispose() method to fulfill the IDisposable interface.
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) {
            _socklisten.Stop();
            _lobby.Dispose();
            for (int i = 0; i < ServerSockets.Count; i++) {
                SecureServerSocket s = (SecureServerSocket)ServerSockets[i];
                // Prepare for exiting.
                s.Dispose();
            }
        }

        public event EventHandler<NewClientEventArgs>				OnNewClient;
        public event EventHandler<DisconnectedEventArgs>			OnDisconnected;
        public Collection<ISocket>		Clients {
            get {
                return new Collection<ISocket>(ownedServerSockets);
            }
        }

        public int Port {
            get {
                return _port;
            }
            set {
                _port = value;
            }
        }

        //////////////////////////////////////////////////////////////////////
        //
        //      Event handlers
        //
        //////////////////////////////////////////////////////////////////////
        private void OnReceiveFromClientOnIdn(object sender, IdnDataEventArgs e) {
            SecureServerSocket ownedClient = GetClientOf(e.IdnData);
            ISocket wrappedServerSocket = sender as ISocket;
            // From here on the client's SecureServerSocket processes it.
            _lobby.DropSocket(wrappedServerSocket);
            if (ownedClient == null) {
                // Add to our owned Client Sockets.
                ownedClient = new SecureServerSocket(e.IdnData);
                ownedClient.OnReceiveData += new EventHandler<ReceiveEventArgs>
                                                (sss_OnReceiveData);
                ownedClient.OnConnected += new EventHandler<ConnectedEventArgs>
                                                (sss_OnConnected);
                ownedClient.OnDisconnected += new EventHandler<DisconnectedEventArgs>
                                                (sss_OnDisconnected);
                ownedClient.AddSocket(wrappedServerSocket);
                ServerSockets.Add(ownedClient);
                this.InvokeOnNewClient(this,
                        new NewClientEventArgs(ownedClient));
            } else {
                ownedClient.AddSocket(wrappedServerSocket);
            }
            // Talk back to the client our IDN so the client can know
            // where it is. 
            AppSocket sock = ((AppSocket)sender);
            sock.SendIdn(e.IdnData,null);
        }


        private void sss_OnReceiveData(object sender,
                                       ReceiveEventArgs e) {

        }

        private void sss_OnDisconnected(object sender, DisconnectedEventArgs e) {
            SecureServerSocket s = (SecureServerSocket)sender;
            InvokeOnDisconnected(this, new DisconnectedEventArgs(s));
            ServerSockets.Remove(s);
            s.Dispose();
        }

        private void sss_OnConnected(object sender, ConnectedEventArgs e) {
        }
        private void InvokeOnNewClient(object sender,
                                         NewClientEventArgs ea ) {
            if (OnNewClient != null)
                OnNewClient(sender, ea);
        }
        private void InvokeOnDisconnected(object sender,
                                            DisconnectedEventArgs ea) {
            if (OnDisconnected != null)
                OnDisconnected(sender, ea);
        }

        //////////////////////////////////////////////////////////////////////
        //
        //      Helper functions
        //
        //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// To find the SecureServerSocket object from theSocket.
        /// </summary>
        /// <param name="theSocket">AppSocket instance.</param>
        /// <returns>null, if it cannot find the SecureServerSocket owned.</returns>
        protected SecureServerSocket GetClientOf(ISocket theSocket) {
            if (!(theSocket is AppSocket)) {
                throw new ArgumentException();
            }
            SecureServerSocket theResult = null;
            AppSocket   asock = (AppSocket)theSocket;
            long remoteIdn = asock.LastReceivedIdn;
            lock (ownedServerSockets) {
                for (int i = 0; i < ownedServerSockets.Count; i++) {
                    SecureServerSocket tmp = (SecureServerSocket)ownedServerSockets[i];
                    if (tmp.ConnectionId == remoteIdn) {
                        theResult = tmp;
                        break;
                    }
                }
            }
            return theResult;
        }
        /// <summary>
        /// To find the SecureServerSocket object from theSocket.
        /// </summary>
        /// <param name="remoteIdn">The Connection ID of a recipient.</param>
        /// <returns>null, if it cannot find the SecureServerSocket owned.</returns>
        protected SecureServerSocket GetClientOf(long remoteIdn) {
            SecureServerSocket theResult = null;
            lock (ownedServerSockets) {
                for (int i = 0; i < ownedServerSockets.Count; i++) {
                    SecureServerSocket tmp = (SecureServerSocket)ownedServerSockets[i];
                    if (tmp.ConnectionId == remoteIdn) {
                        theResult = tmp;
                        break;
                    }
                }
            }
            return theResult;
        }

        //////////////////////////////////////////////////////////////////////
        //
        //      For external use
        //
        //      Use the below methods to manipulate _WrapperServerSockets
        //
        //////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Thread safe method to return a array of ISocket instances
        ///   every of which represents a client's representation.
        /// </summary>
        public ISocket[] GetAllServerSockets() {
            ISocket[] theResult = null;
            lock (ownedServerSockets) {
                theResult = ownedServerSockets.ToArray();
            }
            if (theResult == null)
                theResult = new ISocket[0];
            return theResult;
        }

        /// <summary>
        /// Thread safe method to add theSocket to the collection of
        ///     client servers.
        /// </summary>

        public void AddServerSocket(ISocket tobeAdd) {
            lock (ownedServerSockets) {
                ownedServerSockets.Add(tobeAdd);
            }
        }

        /// <summary>
        /// Thread safe method to remove theSocket from the collection of
        ///     client servers.
        /// </summary>
        /// <param name="tobeRemoved">The client to be removed.</param>

        public void RemoveServerSocket(ISocket tobeRemoved) {
            lock (ownedServerSockets) {
                ownedServerSockets.Remove(tobeRemoved);
            }
        }


        /// <summary>
        /// Clear the entire collection holder.
        /// </summary>
        public void ClearServerSockets() {
            lock (ownedServerSockets) {
                ownedServerSockets.Clear();
            }
        }
        /// <summary>
        /// Thread safe method to find out how many clients
        ///     we have at the moment.
        /// </summary>
        /// <returns>The #clients that are connected with us.</returns>
        public int CountServerSockets() {
            int theResult = 0;
            lock (ownedServerSockets) {
                theResult = ownedServerSockets.Count;
            }
            return theResult;
        }
    }
}
