/*
 * Groups several AppSocket connections under one connection id and presents them as a single
 * socket. AddSocket puts each child into a plain list or an SSL list according to its IsUseSSL
 * flag. Incoming packets pass through ss_OnNewPacket, which drops sequence numbers it has already
 * accepted, raises the event that matches the channel number, and acknowledges on the socket that
 * delivered the packet. Outgoing data goes through the first socket of one list or the other,
 * chosen per channel, and every send takes the next value of a shared packet counter. On
 * construction each instance is bound to a pooled worker from the nested SecureServerSocketThread,
 * whose two threads call Process and ProcessRtMi with a 1 ms sleep between passes, and Dispose or
 * Disconnect hands the worker back to the idle pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.Remoting.Contexts;
using System.Globalization;

namespace TALRANIA.SecureMultiSocket
{
    [Synchronization]
    public class SecureServerSocket : IDisposable, IMultiSocket, ISocket, IS21Socket
    {

        #region Private fields

        /// <summary>
        /// Guards the cleanup part of Dispose(bool) so it runs once; the worker unregistering
        /// placed before this check runs on every call.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Non-SSL children. Process polls this list, and the connection-level properties
        /// (Connected, RemoteHost, queue counts and so on) read only from it.
        /// </summary>
        private List<ISocket> _allconnection = new List<ISocket>();

        /// <summary>
        /// SSL children, filled by AddSocket when IsUseSSL is true; the secured send path tries
        /// this list first.
        /// </summary>
        private List<ISocket> _allconnectionSecured = new List<ISocket>();

        private object _UserInterface;

        private object _LinkedObject;

        /// <summary>
        /// UnregisterRunned finds this instance's worker by comparing this value, so if two
        /// registered instances share an id, the first matching worker is the one released.
        /// </summary>
        private long _connection_id;

        /// <summary>
        /// RT and MI are polled and reconnected by ProcessRtMi; RT, MI, IQP and RTBO are disposed
        /// in Dispose, while the graph and admin handlers are only stored.
        /// </summary>
        private ISocket _SocketRT = null;

        private ISocket _SocketMI = null;

        private ISocket _SocketRTBO = null;

        private ISocket _SocketIQP = null;

        private ISocket _GraphServerHandler = null;

        private ISocket _AdminServerHandler = null;

        /// <summary>
        /// Taken from the static globalUdpPort at construction and moved on by ProcessUdp each time
        /// discovery fails; SendDataListenerUdpPort sends this value to the peer.
        /// </summary>
        private int usedUdpPort;

        /// <summary>
        /// One counter for all channels and both lists, post-incremented on every send; as a short
        /// it wraps from 32767 to -32768 in the default unchecked context.
        /// </summary>
        private short _packet_ctr = 0;

        private UdpServer _udp = new UdpServer();

        /// <summary>
        /// Becomes true once UdpServer.FindMe succeeds in ProcessUdp and is not set back to false
        /// anywhere in this class; until then SendDataUdp goes over TCP.
        /// </summary>
        private bool useUdp = false;

        /// <summary>
        /// Rows of 256 flags indexed by sequence / 256, added on demand, so at most 256 rows cover
        /// the 65536 possible numbers; a true flag means the number was already accepted. One table
        /// serves all channels and all children of this instance.
        /// </summary>
        private List<bool[]> checkSequence = new List<bool[]>();

        private bool _trace = false;

        /// <summary>
        /// Time of the last RT reconnect attempt; starting at MinValue means the first attempt
        /// after a disconnect is made at once.
        /// </summary>
        private DateTime lastRt = DateTime.MinValue;

        private DateTime lastMi = DateTime.MinValue;

        /// <summary>
        /// Minimum gap of 20 seconds between two reconnect attempts of the same side socket.
        /// </summary>
        private TimeSpan nextSpan = new TimeSpan(0, 0, 0, 20);

        /// <summary>
        /// Cleared by Disconnect so ProcessRtMi stops reconnecting RT and MI; nothing in this class
        /// sets it back to true.
        /// </summary>
        private bool reconnectRtMi = true;

        /// <summary>
        /// Has no body; the worker and its threads are created or reused in start_thread.
        /// </summary>
        private void create_thread()
        {
        }

        /// <summary>
        /// Calls stop_thread again after Dispose has already done so; the second UnregisterRunned
        /// finds no active worker for this id and changes nothing.
        /// </summary>
        private void destroy_thread()
        {
            stop_thread();
        }

        private void start_thread()
        {
            // From here on the worker's threads call Process and ProcessRtMi on this instance.
            SecureServerSocketThread.RegisterRunned(this);
        }

        private void stop_thread()
        {
            SecureServerSocketThread.UnregisterRunned(this);
        }

        #endregion

        #region private and public Methods

        /// <summary>
        /// The static port counter is advanced first, so the first instance created gets port
        /// 10001.
        /// </summary>
        public SecureServerSocket(long connectionId)
        {
            globalUdpPort++;
            usedUdpPort = globalUdpPort;
            create_thread();
            start_thread();
            _connection_id = connectionId;
            Trace.TraceInformation("SecureServerSocket created. Id = " + _connection_id.ToString(CultureInfo.InvariantCulture));
        }
		
	    /// <summary>
		/// Constructor to create a multisocket around the firstsocket.
		/// You use this one if you want to mange all incomming tcp connections at the same place
		/// Especially when the listener is created, that the firsts created connection is the key for the multisocket
		/// </summary>
        public SecureServerSocket(ISocket firstSocket)
        {
            // Any other ISocket type is refused before a port number is taken. The socket is not
            // added to either list here; callers such as RedirectSocket call AddSocket afterwards.
            if (firstSocket is AppSocket == false)
                throw new ArgumentException();
            globalUdpPort++;
            usedUdpPort = globalUdpPort;
            AppSocket socketChannelZero = firstSocket as AppSocket;
            create_thread();
            start_thread();
            // The instance takes the id last received on its first socket, which later keys the
            // worker lookup in UnregisterRunned.
            _connection_id = socketChannelZero.LastReceivedIdn;
            Trace.TraceInformation("SecureServerSocket created. Id = " + _connection_id.ToString(CultureInfo.InvariantCulture));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        /// <summary>
        /// The disposing argument is not read. The worker is released first so its threads stop
        /// calling Process before the lists are emptied; then every child is disconnected, both
        /// lists cleared, the UDP server and four side sockets disposed, and OnDisconnected raised
        /// with this instance as the socket. Any exception is written to the console and appended
        /// to SecureMultiSocket.err in the working directory, and is not rethrown.
        /// </summary>
        virtual protected void Dispose(bool disposing)
        {
            try
            {
                stop_thread();
                destroy_thread();
                if (disposed)
                    return;

                disposed = true;

                lock (_allconnection)
                {
                    // Disconnecting through a copy keeps the loop intact if a Disconnect call
                    // changes the list; every entry is an AppSocket, since AddSocket accepts
                    // nothing else.
                    List<AppSocket> templist = new List<AppSocket>();
                    for (int i = 0; i < _allconnection.Count; i++)
                        templist.Add((_allconnection[i] as AppSocket));

                    for (int i = 0; i < templist.Count; i++)
                    {
                        AppSocket socket = templist[i];
                        socket.Disconnect();
                    }
                    _allconnection.Clear();
                }

                lock (_allconnectionSecured)
                {
                    List<AppSocket> templist = new List<AppSocket>();
                    for (int i = 0; i < _allconnectionSecured.Count; i++)
                        templist.Add((_allconnectionSecured[i] as AppSocket));

                    for (int i = 0; i < templist.Count; i++)
                    {
                        AppSocket socketSec = templist[i];
                        socketSec.Disconnect();
                    }
                    _allconnectionSecured.Clear();
                }

                if (_udp != null) _udp.Dispose();

                if (_SocketMI != null) _SocketMI.Dispose();
                if (_SocketRT != null) _SocketRT.Dispose();
                if (_SocketIQP != null) _SocketIQP.Dispose();
                if (_SocketRTBO != null) _SocketRTBO.Dispose();

                // Raised here once for the whole group, independent of the per-child disconnect
                // events.
                if (OnDisconnected != null)
                    OnDisconnected(this, new DisconnectedEventArgs(this));
            }
            catch (Exception e)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("ERROR at SecureServerSocket Dispose : " + e.Message);
                Console.ResetColor();
                File.AppendAllText("SecureMultiSocket.err", "ERROR at SecureServerSocket Dispose : " + e.Message + "\r\n");
            }
        }

        #endregion

        #region SecuredServerSocket events

		/// <summary>
		/// Event handler for new connected sockets
		/// Wrap the event, so it's connection oriented over the handled channels
		/// </summary>
        private void ss_OnConnected(object sender, ConnectedEventArgs e)
        {
            // Re-raises a child's connected event with this instance as sender, so subscribers see
            // one connection whatever child connected.
            if (OnConnected != null)
                OnConnected(this, e);
        }

        /// <summary>
        /// Forwards the event only once no plain child reports Connected; SSL children are not
        /// checked, so a live SSL child does not hold the event back.
        /// </summary>
        private void ss_OnDisconnected(object sender, DisconnectedEventArgs e)
        {
            lock (_allconnection)
            {
                for (int i = 0; i < _allconnection.Count; i++)
                {
                    ISocket socket = _allconnection[i];
                    if (socket.Connected) 
                        return;
                }
            }
            if (OnDisconnected != null)
                OnDisconnected(this, e);
        }

        private void ss_OnReceiveData(object sender, ReceiveEventArgs e)
        {
            InvokeOnReceiveData(e);
        }

        public event EventHandler<ReceiveEventArgs> OnReceiveDataRT;
        public event EventHandler<ReceiveEventArgs> OnReceiveDataMI;
        public event EventHandler<ReceiveEventArgs> OnReceiveDataRtbo;
        public event EventHandler<ReceiveEventArgs> OnReceiveDataIqp;
        public event EventHandler<ReceiveEventArgs> OnReceiveDataAdmin;
        public event EventHandler<ReceiveEventArgs> OnReceiveDataGraph;
        public event EventHandler<ReceiveEventArgs> OnReceiveDataArm;
        public event EventHandler<ReceiveEventArgs> OnReceiveDataAlgo;

        /// <summary>
        /// Generic receive event (current channel)
        /// </summary>
        private void ss_OnNewPacket(object sender, AppDataEventArgs e)
        {
            //*********************************
            //Verify data sequencing at server level
            //Each channel is managed separately
            //*********************************

            if (e.Header.Count < 4)
                return;

            // Header bytes 0 and 1 form a little-endian sequence number: bytes 0x34, 0x12 give
            // 0x1234 = 4660, which is row 18, slot 52 of checkSequence.
            Int32 sequence = (int)((e.Header[0] << 0) & 0xff | (e.Header[1] << 8) & 0xff00);
            Int32 sequenceHi = sequence / 256;
            Int32 sequenceLo = sequence % 256;

            // Grows the table so the row index is valid; for 4660 the table grows to 19 rows.
            while (sequenceHi >= checkSequence.Count)
                checkSequence.Add(new bool[256]);

            // A sequence number is accepted once. A later packet with the same number is dropped
            // before any event is raised and is not acknowledged, until the number comes round
            // again: accepting a number forgets the one half the 16-bit range ahead.
            if (checkSequence[sequenceHi][sequenceLo])
                return;
            else
                checkSequence[sequenceHi][sequenceLo] = true;
            // For 4660 the slot ahead is (4660 + 32768) & 0xffff = 37428, row 146; it is cleared
            // only if that row already exists, since rows added later start all false anyway.
            Int32 ahead = (sequence + 32768) & 0xffff;
            if (ahead / 256 < checkSequence.Count)
                checkSequence[ahead / 256][ahead % 256] = false;

            //*********************************
            //Fire the event according the defined channel
            //*********************************

            Int32 channel = (int)((e.Header[2] << 0) & 0xff | (e.Header[3] << 8) & 0xff00);

            //Invoke event handler

            ReceiveEventArgs arg = new ReceiveEventArgs(e.Data);
            // Channels 1 to 4 and 9 to 12 have their own events; 255 carries the UDP port message
            // and raises nothing; 0 and any other value go to OnReceiveData. The packet is
            // acknowledged below in every one of these cases.
            switch (channel)
            {
                case 1:
                    InvokeOnReceiveDataRt(arg);
                    break;

                case 2:
                    InvokeOnReceiveDataRtbo(arg);
                    break;

                case 3:
                    InvokeOnReceiveDataIqp(arg);
                    break;

                case 4:
                    InvokeOnReceiveDataMi(arg);
                    break;

                case 9:
                    InvokeOnReceiveDataAdmin(arg);
                    break;

                case 10:
                    InvokeOnReceiveDataGraph(arg);
                    break;

                case 11:
                    InvokeOnReceiveDataArm(arg);
                    break;

                case 12:
                    InvokeOnReceiveDataAlgo(arg);
                    break;

                case 255:
                    break;

                default:
                    InvokeOnReceiveData(arg);
                    break;
            }

            //*********************************
            //Acknoledge the reception
            //We cannot reuse the header of the received buffer.
            //We must copy it before acknowledging
            //*********************************

            byte[] receivedHeader = new byte[e.Header.Count];
            // The acknowledgement carries the full received header, so the peer can match it by
            // its sequence and channel bytes.
            e.Header.CopyTo(receivedHeader, 0);

            // Sent back on the child that raised the event, not on the first socket of a list.
            AppSocket childSocket = sender as AppSocket;
            childSocket.SendAck(receivedHeader);
        }

        /// <summary>
        /// Acknowledgements and refusals from children are subscribed in AddSocket but not acted on
        /// here.
        /// </summary>
        private void ss_OnAck(object sender, AckDataEventArgs e)
        {
        }

        private void ss_OnNak(object sender, NakDataEventArgs e)
        {
        }

        #endregion

        #region Public interfaces

        /// <summary>
        /// Once set, MI and RT are polled and reconnected by ProcessRtMi; replacing a socket here
        /// does not dispose the old one.
        /// </summary>
        public ISocket SocketMI
        {
            get { return _SocketMI; }
            set { _SocketMI = value; }
        }

        public ISocket SocketRT
        {
            get { return _SocketRT; }
            set { _SocketRT = value; }
        }

        public ISocket SocketRtbo
        {
            get { return _SocketRTBO; }
            set { _SocketRTBO = value; }
        }

        public ISocket SocketIqp
        {
            get { return _SocketIQP; }
            set { _SocketIQP = value; }
        }

        public ISocket GraphServerHandler
        {
            get { return _GraphServerHandler; }
            set { _GraphServerHandler = value; }
        }

        public ISocket AdminServerHandler
        {
            get { return _AdminServerHandler; }
            set { _AdminServerHandler = value; }
        }


        /// <summary>
        /// Send via the first available connection
        /// </summary>
        private void send_via_idlest(byte[] transmitedData, Int16 channel)
        {
            // Uses only the plain list and always takes its first entry; no load is measured. With
            // an empty plain list the data is dropped without an error.
            AppSocket idlestSocket = null;

            //Quick win
            if (idlestSocket == null)
            {
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0)
                        idlestSocket = _allconnection[0] as AppSocket;
                }
            }

            //Quick win
            if (idlestSocket == null)
                return;

            //Send the provided data
            idlestSocket.SendData(transmitedData, _packet_ctr++, channel);
        }


        /// <summary>
        /// Prefers the plain list and falls back to the first SSL child; used by channels 3, 4, 9
        /// and 10.
        /// </summary>
        private void send_via_idlest_unsecured(byte[] transmitedData, Int16 channel)
        {
            AppSocket idlestSocket = null;

            //Quick win
            if (idlestSocket == null)
            {
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0)
                        idlestSocket = _allconnection[0] as AppSocket;
                }
            }
            //Quick win
            if (idlestSocket == null)
            {
                lock (_allconnectionSecured)
                {
                    if (_allconnectionSecured.Count > 0)
                        idlestSocket = _allconnectionSecured[0] as AppSocket;
                }
            }

            //Quick win
            if (idlestSocket == null)
                return;

            //Send the provided data
            idlestSocket.SendData(transmitedData, _packet_ctr++, channel);
        }


        /// <summary>
        /// Prefers the first SSL child and falls back to the plain list; used by channels 1, 2, 11
        /// and 12.
        /// </summary>
        private void send_via_idlest_secured(byte[] transmitedData, Int16 channel)
        {
            AppSocket idlestSocket = null;

            //Quick win
            if (idlestSocket == null)
            {
                lock (_allconnectionSecured)
                {
                    if (_allconnectionSecured.Count > 0)
                        idlestSocket = _allconnectionSecured[0] as AppSocket;
                }
            }
            //Quick win
            if (idlestSocket == null)
            {
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0)
                        idlestSocket = _allconnection[0] as AppSocket;
                }
            }

            //Quick win
            if (idlestSocket == null)
                return;

            //Send the provided data
            idlestSocket.SendData(transmitedData, _packet_ctr++, channel);
        }


        public void SendDataRT(byte[] transmitedData)
        {
            send_via_idlest_secured(transmitedData, 1);   
        }

        /// <summary>
        /// The unsecured argument is not read; every call of this overload sends channel 1 through
        /// the plain-first path.
        /// </summary>
        public void SendDataRT(byte[] transmitedData, bool unsecured)
        {
            send_via_idlest_unsecured(transmitedData, 1);
        }

        public void SendDataRtbo(byte[] transmitedData)
        {
            send_via_idlest_secured(transmitedData, 2);  
        }

        public void SendDataIqp(byte[] transmitedData)
        {
            send_via_idlest_unsecured(transmitedData, 3);
        }

        public void SendDataMI(byte[] transmitedData)
        {
            send_via_idlest_unsecured(transmitedData, 4);
        }

        public void SendDataAdmin(byte[] transmitedData)
        {
            send_via_idlest_unsecured(transmitedData, 9);
        }

        public void SendDataGraph(byte[] transmitedData)
        {
            send_via_idlest_unsecured(transmitedData, 10);
        }

        public void SendDataArm(byte[] transmitedData)
        {
            send_via_idlest_secured(transmitedData, 11);
        }

        public void SendDataAlgo(byte[] transmitedData)
        {
            send_via_idlest_secured(transmitedData, 12);
        }

        /// <summary>
        /// Until ProcessUdp has found the peer, the data goes as channel 3 over TCP. Afterwards the
        /// listed exceptions are swallowed, so a failed datagram is lost without notice, while any
        /// other exception is rethrown.
        /// </summary>
        public void SendDataUdp(byte[] transmitedData)
        {
            if (useUdp == false)
            {
                SendDataIqp(transmitedData);
            }
            else
            {
                try
                {
                    _udp.SendData(transmitedData);
                }
                catch (ArgumentException) { }
                catch (ObjectDisposedException) { }
                catch (SocketException) { }
                catch (InvalidOperationException) { }
                catch
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The argument is not read. usedUdpPort goes out as four little-endian bytes on channel
        /// 255 through the plain list only: port 10001 (0x2711) is sent as 0x11, 0x27, 0, 0. A
        /// receiving ss_OnNewPacket raises no event for channel 255.
        /// </summary>
        public void SendDataListenerUdpPort(byte[] transmitedData)
        {
            Int32 port = usedUdpPort;
            byte[] vs = { 0, 0, 0, 0 };
            vs[0] = (byte)((port & 0x000000ff) >> 0);
            vs[1] = (byte)((port & 0x0000ff00) >> 8);
            vs[2] = (byte)((port & 0x00ff0000) >> 16);
            vs[3] = (byte)((port & 0xff000000) >> 24);
            send_via_idlest(vs, 255);
        }

        #endregion

        #region Channel 0 Events

        /// <summary>
        /// Raised whenever a new connection is added.
        /// </summary>
        public event EventHandler<NewClientEventArgs> OnNewConnection;

        /// <summary>
        /// The socket has been dropped for some reason
        /// </summary>
        public event EventHandler<DisconnectedEventArgs> OnConnectionDropped;


        /// <summary>
        /// Generic receive event
        /// </summary>
        public event EventHandler<ReceiveEventArgs> OnReceiveData;

        /// <summary>
        /// Raised whenever a connection is successfully established.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> OnConnected;

        /// <summary>
        /// Raised whenever a connection is destroyed.
        /// </summary>
        public event EventHandler<DisconnectedEventArgs> OnDisconnected;

        #endregion

        #region Channel 0 private member functions

        private void InvokeOnReceiveDataRt(ReceiveEventArgs ea)
        {
            if (OnReceiveDataRT != null)
                OnReceiveDataRT(this, ea);
        }

        private void InvokeOnReceiveDataRtbo(ReceiveEventArgs ea)
        {
            if (OnReceiveDataRtbo != null)
                OnReceiveDataRtbo(this, ea);
        }

        private void InvokeOnReceiveDataIqp(ReceiveEventArgs ea)
        {
            if (OnReceiveDataIqp != null)
                OnReceiveDataIqp(this, ea);
        }

        private void InvokeOnReceiveDataMi(ReceiveEventArgs ea)
        {
            if (OnReceiveDataMI != null)
                OnReceiveDataMI(this, ea);
        }

        private void InvokeOnReceiveDataAdmin(ReceiveEventArgs ea)
        {
            if (OnReceiveDataAdmin != null)
                OnReceiveDataAdmin(this, ea);
        }

        private void InvokeOnReceiveDataGraph(ReceiveEventArgs ea)
        {
            if (OnReceiveDataGraph != null)
                OnReceiveDataGraph(this, ea);
        }

        private void InvokeOnReceiveDataArm(ReceiveEventArgs ea)
        {
            if (OnReceiveDataArm != null)
                OnReceiveDataArm(this, ea);
        }

        private void InvokeOnReceiveDataAlgo(ReceiveEventArgs ea)
        {
            if (OnReceiveDataAlgo != null)
                OnReceiveDataAlgo(this, ea);
        }

        private void InvokeOnReceiveData(ReceiveEventArgs ea)
        {
            if (OnReceiveData != null)
                OnReceiveData(this, ea);
        }

        private void InvokeOnConnectionDropped(DisconnectedEventArgs arg)
        {
            if (OnConnectionDropped != null)
                OnConnectionDropped(this, arg);
        }

        #endregion

        #region IMultiSocket Members

        /// <summary>
        /// Counts plain children only; SSL children are not included.
        /// </summary>
        public int ConnectionCount
        {
            get {
                lock (_allconnection)
                {
                    return _allconnection.Count; 
                }
            }
        }

        /// <summary>
        /// Collection&lt;T&gt; wraps the plain list rather than copying it, so later AddSocket and
        /// DropSocket changes show through the returned collection.
        /// </summary>
        public Collection<ISocket> Connections
        {
            get
            {
                lock (_allconnection)
                {
                    return new Collection<ISocket>(_allconnection);
                }
            }
        }

        #endregion

        #region ISocket Members
        /// <summary>
        /// Reports the first plain child's address, or Loopback when there is none; the setter
        /// discards the value, as do the setters of the other address and port properties.
        /// </summary>
        public System.Net.IPAddress RemoteHost
        {
            get {
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0)
                        return _allconnection[0].RemoteHost;
                    else
                        return System.Net.IPAddress.Loopback; 
                }
            }
            set { }
        }

        public int RemotePort
        {
            get {
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0)
                        return _allconnection[0].RemotePort;
                    else return 0; 
                }
            }
            set { }
        }

        public string RemoteId
        {
            get 
            {
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0) return _allconnection[0].RemoteId;
                    else return ""; 
                }
            }
        }

        public System.Net.IPAddress Localhost
        {
            get {
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0) return _allconnection[0].Localhost;
                    else return System.Net.IPAddress.Loopback;
                }
            }
            set { }
        }

        public int LocalPort
        {
            get { 
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0) return _allconnection[0].LocalPort;
                    else return 0;
                }
            }
            set { }
        }

        /// <summary>
        /// Returns this instance's ConnectionId as 16 lowercase hex digits, not the child's id: an
        /// id of 255 gives 00000000000000ff. With no plain child the result is empty.
        /// </summary>
        public string LocalId
        {
            get { 
                lock (_allconnection)
                {
                    if (_allconnection.Count > 0) 
                        return this.ConnectionId.ToString("x16");
                    else return ""; 
                }
            }
        }

        public object UserInterface
        {
            get { return _UserInterface; }
            set { _UserInterface = value; }
        }

        public object LinkedObject
        {
            get { return _LinkedObject; }
            set { _LinkedObject = value; }
        }

        /// <summary>
        /// True when any plain child is connected; SSL children do not count.
        /// </summary>
        public bool Connected
        {
            get {

                lock (_allconnection)
                {
                    for (int i = 0; i < _allconnection.Count; i++)
                    {
                        AppSocket socket = _allconnection[i] as AppSocket;
                        if (socket.Connected)
                            return true;
                    }
                }
                return false;
            }
        }

        public bool Sending
        {
            get {

                lock (_allconnection)
                {
                    for (int i = 0; i < _allconnection.Count; i++)
                    {
                        ISocket socket = _allconnection[i];
                        if (socket.Sending)
                            return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Sum of the transmit queue lengths of the plain children only.
        /// </summary>
        public int XmtQueueCount
        {
            get {
                int reply = 0;
                lock (_allconnection)
                {
                    for (int i = 0; i < _allconnection.Count; i++)
                    {
                        ISocket socket = _allconnection[i] as ISocket;
                        reply += socket.XmtQueueCount;
                    }
                }
                return reply;
            }
        }

        public int RcvQueueCount
        {
            get {
                int reply = 0;
                lock (_allconnection)
                {
                    for (int i = 0; i < _allconnection.Count; i++)
                    {
                        ISocket socket = _allconnection[i] as ISocket;
                        reply += socket.RcvQueueCount;
                    }
                }
                return reply;
            }
        }

        public long ConnectionId
        {
            get { return _connection_id; }
        }

        /// <summary>
        /// The value is pushed to the plain children present now; sockets added later by AddSocket
        /// do not receive it, and SSL children are not updated.
        /// </summary>
        public bool TraceStatus
        {
            get
            {
                return _trace;
            }
            set
            {
                _trace = value;
                lock (_allconnection)
                {
                    for (int i = 0; i < _allconnection.Count; i++)
                    {
                        AppSocket socket = _allconnection[i] as AppSocket;
                        socket.TraceStatus = _trace;
                    }
                }
            }
        }

        public static ISocket CreateSocket(bool useSsl)
        {
            return new AppSocket(useSsl);
        }

        public static ISocket CreateSocket(TcpClient client, bool useSsl)
        {
            return new AppSocket(client, useSsl);
        }

        public static SecureServerSocket RedirectSocket(TcpClient client, bool useSsl, IPAddress address, int port)
        {
            AppSocket socket = new AppSocket(client, useSsl);
            SecureServerSocket reply = new SecureServerSocket((ISocket)socket);
            reply.AddSocket(socket);
            Int16[] redirectAddr = { 
                                    address.GetAddressBytes()[0],
                                    address.GetAddressBytes()[1],
                                    address.GetAddressBytes()[2],
                                    address.GetAddressBytes()[3],
                                    (Int16)port
            };
            socket.SendRedirect(redirectAddr);
            return reply;
        }

        /// <summary>
        /// Handlers are attached before the socket is listed, so no event is missed once it is
        /// listed. A non-AppSocket argument gives null and fails at the first subscription. Adding
        /// the same socket twice subscribes its handlers twice and lists it twice. The result is
        /// the plain count, so adding an SSL socket returns an unchanged number.
        /// </summary>
        public int AddSocket(ISocket socket)
        {
            AppSocket appsocket = socket as AppSocket;
            appsocket.OnConnected += new EventHandler<ConnectedEventArgs>(ss_OnConnected);
            appsocket.OnDisconnected += new EventHandler<DisconnectedEventArgs>(ss_OnDisconnected);
            appsocket.OnReceiveData += new EventHandler<ReceiveEventArgs>(ss_OnReceiveData);
            appsocket.OnNewPacket += new EventHandler<AppDataEventArgs>(ss_OnNewPacket);
            appsocket.OnAck += new EventHandler<AckDataEventArgs>(ss_OnAck);
            appsocket.OnNak += new EventHandler<NakDataEventArgs>(ss_OnNak);

            if (appsocket.IsUseSSL)
            {
                lock (_allconnectionSecured)
                {
                    _allconnectionSecured.Add((ISocket)appsocket);
                }
            }
            else
            {
                lock (_allconnection)
                {
                    _allconnection.Add((ISocket)appsocket);
                }
            }

            if (OnNewConnection != null)
                OnNewConnection(this, new NewClientEventArgs(socket));

            return _allconnection.Count;
        }

        /// <summary>
        /// OnConnectionDropped is raised while the socket is still listed. It is then removed from
        /// both lists, a no-op where absent, and disposed; its event handlers are not detached.
        /// </summary>
        public void DropSocket(ISocket socket)
        {
            AppSocket appsocket = socket as AppSocket;
            InvokeOnConnectionDropped(new DisconnectedEventArgs(appsocket));
            lock (_allconnection)
            {
                _allconnection.Remove((ISocket)appsocket);
            }
            lock (_allconnectionSecured)
            {
                _allconnectionSecured.Remove((ISocket)appsocket);
            }
            appsocket.Dispose();
        }

        /// <summary>
        /// Checks the plain list first, then the SSL list.
        /// </summary>
        public bool HasAsChild(ISocket socket)
        {
            lock (_allconnection)
            {
                if (_allconnection.Contains(socket as AppSocket))
                    return true;
            }
            lock (_allconnectionSecured)
            {
                if (_allconnectionSecured.Contains(socket as AppSocket))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Makes no connection and returns true; children arrive through AddSocket.
        /// </summary>
        public bool Connect(string host, int port)
        {
            return true;
        }

        public bool Connect()
        {
            return true;
        }

        /// <summary>
        /// Disconnects every child but leaves both lists filled, stops RT and MI reconnection
        /// before disconnecting them, waits 10 ms and then releases the worker, so no further
        /// Process pass runs for this instance.
        /// </summary>
        public bool Disconnect()
        {
            lock (_allconnection)
            {
                List<AppSocket> templist = new List<AppSocket>();
                for (int i = 0; i < _allconnection.Count; i++)
                    templist.Add((_allconnection[i] as AppSocket));

                for (int i = 0; i < templist.Count; i++)
                {
                    templist[i].Disconnect();
                }
            }

            lock (_allconnectionSecured)
            {
                List<AppSocket> templist = new List<AppSocket>();
                for (int i = 0; i < _allconnectionSecured.Count; i++)
                    templist.Add((_allconnectionSecured[i] as AppSocket));

                for (int i = 0; i < templist.Count; i++)
                {
                    templist[i].Disconnect();
                }
            }

            reconnectRtMi = false;

            if (_SocketMI != null) _SocketMI.Disconnect();
            if (_SocketRT != null) _SocketRT.Disconnect();

            Thread.Sleep(10);

            stop_thread();

            return true;
        }

        /// <summary>
        /// Channel 0 through the first plain child only; on the receiving side it reaches
        /// OnReceiveData.
        /// </summary>
        public void SendData(byte[] transmitedData)
        {
            send_via_idlest(transmitedData, 0);
        }

        /// <summary>
		/// The basic connection needs call a process for reception and an other one for transmission
		/// </summary>
        public void Process()
        {
            // Works on a snapshot taken under the lock, so child Process calls run without holding
            // it; if copying throws ArgumentException, the pass runs on the empty array and does
            // nothing.
            ISocket[] contextList = new ISocket[0];

            try
            {
                lock (_allconnection)
                {
                    contextList = _allconnection.ToArray();
                }
            }
            catch (ArgumentException) { }

            for (int i = 0; i < contextList.Length; i++)
            {
                AppSocket client = contextList[i] as AppSocket;
                if (client == null)
                    continue;

                client.Process();
                // A disconnected child is removed, and OnDisconnected is raised with that child
                // when it was the last plain one.
                if (client.ConnectionState == EnumSocketState.StateDisconnected)
                {
                    lock (_allconnection)
                        _allconnection.Remove((ISocket)client);
                    if (_allconnection.Count == 0)
                    {
                        if (OnDisconnected != null)
                            OnDisconnected(this, new DisconnectedEventArgs(client));
                    }
                }
            }
        }

        /// <summary>
        /// MI is handled before RT. A disconnected one is retried only while reconnectRtMi is set
        /// and more than 20 s have passed since its last attempt. The first check after start sees
        /// MinValue and tries at once. The timestamp is set before Connect, so a failing attempt
        /// still waits the full gap.
        /// </summary>
        public void ProcessRtMi()
        {
            if (_SocketMI != null)
            {
                _SocketMI.Process();
                if (_SocketMI.Connected == false && reconnectRtMi == true)
                {
                    if ((DateTime.Now - lastMi).CompareTo(nextSpan) > 0)
                    {
                        lastMi = DateTime.Now;
                        _SocketMI.Connect();
                    }
                }
            }
            if (_SocketRT != null)
            {
                _SocketRT.Process();
                if (_SocketRT.Connected == false && reconnectRtMi == true)
                {
                    if ((DateTime.Now - lastRt).CompareTo(nextSpan) > 0)
                    {
                        lastRt = DateTime.Now;
                        _SocketRT.Connect();
                    }
                }
            }
        }

        /// <summary>
        /// Same pass as Process over the SSL list, but disconnected children are neither removed
        /// nor reported; the worker threads in this file call Process and ProcessRtMi.
        /// </summary>
        public void ProcessSecured()
        {
            ISocket[] contextList = new ISocket[0];

            try
            {
                lock (_allconnectionSecured)
                {
                    contextList = _allconnectionSecured.ToArray();
                }
            }
            catch (ArgumentException) { }

            for (int i = 0; i < contextList.Length; i++)
            {

                AppSocket client = contextList[i] as AppSocket;
                if (client == null)
                    continue;

                client.Process();
            }
        }

        /// <summary>
        /// While UDP is off, each failed FindMe moves the shared static counter on and takes its
        /// new value, so failing instances step through ports that other instances may also draw.
        /// Once found, FindMe keeps running on the same port and its result is ignored.
        /// </summary>
        public void ProcessUdp()
        {
            if (useUdp == false)
            {
                if (_udp.FindMe(99, usedUdpPort))
                    useUdp = true;
                else
                { 
                    globalUdpPort++;
                    usedUdpPort = globalUdpPort;
                }
            }
            else
            {
                _udp.FindMe(99, usedUdpPort);
            }
        }

        #endregion

        #region Other class members

        /// <summary>
        /// Shared by all instances and incremented by both constructors and by ProcessUdp.
        /// </summary>
        static int globalUdpPort = 10000;
        
        /// <summary>
        /// No handshake is run; the method reports false.
        /// </summary>
        public bool AuthenticateAsServer()
        {
            return false;
        }
        #endregion

        /// <summary>
        /// A reusable worker with two threads, kept in static active and idle lists. The threads
        /// are started once; reuse only swaps ChannelHandled, while a worker whose state becomes
        /// Stopped lets its loops end.
        /// </summary>
        private class SecureServerSocketThread
        {

            #region private members

            /// <summary>
            /// Internal enum used to determine thread states
            /// </summary>
            private enum eThreadState
            {
                ThreadStopped = 0,
                ThreadSuspended = 1,
                ThreadRunning = 2
            }

            private Thread _ExecutionThread = null;
            private Thread _ExecutionThreadSecured = null;
            private Thread _ExecutionThreadUdp = null;
            private eThreadState _ThreadState = eThreadState.ThreadStopped;
            private static List<SecureServerSocketThread> ActiveThreadList = new List<SecureServerSocketThread>();
            private static List<SecureServerSocketThread> PasiveThreadList = new List<SecureServerSocketThread>();

            /// <summary>
            /// The instance the loops poll; while it is null a running worker idles through 1 ms
            /// passes.
            /// </summary>
            public SecureServerSocket ChannelHandled = null;

            #endregion
            #region methods

			/// <summary>
			/// Runs until the state becomes Stopped. Exceptions from Process are swallowed inside
			/// the loop so one failing pass does not end the thread.
			/// </summary>
			private void execute_thread()
			{
				try
				{
					bool looping = true;
					while (looping)
					{
						switch (_ThreadState)
						{
							case eThreadState.ThreadStopped:
								looping = false;
								break;
							case eThreadState.ThreadSuspended:
								break;
							case eThreadState.ThreadRunning:						
								try
								{
									if (ChannelHandled != null)
										ChannelHandled.Process();
								}
								catch (Exception)
								{
								}
								break;
						}
                        // Runs on every pass, including Suspended, so an idle or suspended worker
                        // does not spin at full speed.
                        Thread.Sleep(1);
                    }
				}
				catch (ThreadAbortException)
				{
					// Aborted at unload: both threads would log at once and collide on the file.
				}
				catch (Exception e)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("ERROR at SecureServerSocketThread execute_thread : " + e.Message);
					Console.ResetColor();
					File.AppendAllText("SecureMultiSocket.err", "ERROR at SecureServerSocketThread execute_thread : " + e.Message + "\r\n");
				}
			}

			/// <summary>
			/// Same loop as execute_thread, driving ProcessRtMi so RT and MI keep being polled and
			/// reconnected on a separate thread.
			/// </summary>
			private void execute_thread_secured()
			{
				try
				{
					bool looping = true;
					while (looping)
					{
						switch (_ThreadState)
						{
							case eThreadState.ThreadStopped:
								looping = false;
								break;
							case eThreadState.ThreadSuspended:
								break;
							case eThreadState.ThreadRunning:
								try
								{
									if (ChannelHandled != null)
										ChannelHandled.ProcessRtMi();
								}
								catch (Exception)
								{
								}
								break;
						}
                        Thread.Sleep(1);
                    }
				}
				catch (ThreadAbortException)
				{
					// Aborted at unload: both threads would log at once and collide on the file.
				}
				catch (Exception e)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("ERROR at SecureServerSocketThread execute_thread_secured : " + e.Message);
					Console.ResetColor();
					File.AppendAllText("SecureMultiSocket.err", "ERROR at SecureServerSocketThread execute_thread_secured : " + e.Message + "\r\n");
				}
			}

			/// <summary>
			/// Create builds no thread for this method, so _ExecutionThreadUdp stays null and its
			/// Abort and Join calls are skipped.
			/// </summary>
			private void execute_thread_udp()
			{
			}

			/// <summary>
			/// Builds the two threads only when absent and leaves them unstarted; the Stopped state
			/// lets Start pass its guard.
			/// </summary>
			public void Create()
			{
				_ThreadState = eThreadState.ThreadStopped;
				if (_ExecutionThread == null)
				{
					_ExecutionThread = new Thread(execute_thread);
					_ExecutionThread.Name = "SecureServerSocket.ExecutionThread";
				}
				if (_ExecutionThreadSecured == null)
				{
					_ExecutionThreadSecured = new Thread(execute_thread_secured);
					_ExecutionThreadSecured.Name = "SecureServerSocket.ExecutionThreadSecured";
                }
			}

            /// <summary>
            /// Sets Stopped first so loops ending normally see it, then aborts each thread and
            /// drops the references; security and thread-state errors from Abort are ignored.
            /// </summary>
            public void Destroy()
			{
				try
				{
					_ThreadState = eThreadState.ThreadStopped;
					try
					{
						if (_ExecutionThread != null) _ExecutionThread.Abort();
						if (_ExecutionThreadSecured != null) _ExecutionThreadSecured.Abort();
						if (_ExecutionThreadUdp != null) _ExecutionThreadUdp.Abort();
					}
				    catch (System.Security.SecurityException){}
				    catch (ThreadStateException){}
				    catch{throw;}
					_ExecutionThread = null;
					_ExecutionThreadSecured = null;
					_ExecutionThreadUdp = null;
				}
				catch (Exception e)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("ERROR at SecureServerSocketThread Destroy : " + e.Message);
					Console.ResetColor();
					File.AppendAllText("SecureMultiSocket.err", "ERROR at SecureServerSocketThread Destroy : " + e.Message + "\r\n");
				}
 			}

			/// <summary>
			/// A worker already Running returns at once; this covers a pooled worker taken back
			/// from the idle list, whose threads never stopped. The state is set before the threads
			/// start so their first pass already sees Running. ThreadStateException from starting
			/// an already started thread is ignored.
			/// </summary>
			public void Start()
			{
				if (_ThreadState == eThreadState.ThreadRunning)
					return;
				try
				{
					_ThreadState = eThreadState.ThreadRunning;
					_ExecutionThread.Start();
					_ExecutionThreadSecured.Start();
				}
				catch (ThreadStateException){}
				catch {throw;}
			}

			/// <summary>
			/// Each thread gets up to 1000 ms to leave its loop; one that takes longer is left
			/// running.
			/// </summary>
			public void Stop()
			{
				_ThreadState = eThreadState.ThreadStopped;
				try
				{
					if (_ExecutionThread != null) _ExecutionThread.Join(1000);
					if (_ExecutionThreadSecured != null) _ExecutionThreadSecured.Join(1000);
					if (_ExecutionThreadUdp != null) _ExecutionThreadUdp.Join(1000);
				}
				catch (ArgumentOutOfRangeException) { }
				catch (ThreadStateException) { }
				catch (Exception e)
				{
					Console.ForegroundColor = ConsoleColor.Red;
					Console.WriteLine("ERROR at SecureServerSocketThread Stop : " + e.Message);
					Console.ResetColor();
					File.AppendAllText("SecureMultiSocket.err", "ERROR at SecureServerSocketThread Stop : " + e.Message + "\r\n");
				}
			}

            /// <summary>
            /// Reuses the first idle worker or creates a new one, moves it to the active list,
            /// binds the instance and starts it.
            /// </summary>
            public static void RegisterRunned(SecureServerSocket runned)
            {
                SecureServerSocketThread thread;
                lock (PasiveThreadList)
                {
                    if (PasiveThreadList.Count == 0)
                    {
                        thread = new SecureServerSocketThread();
                        thread.Create();
                    }
                    else
                    {
                        thread = PasiveThreadList[0];
                        PasiveThreadList.Remove(thread);
                    }
                }
                lock (ActiveThreadList)
                {
                    ActiveThreadList.Add(thread);
                }
                thread.ChannelHandled = runned;
                thread.Start();
                System.Console.WriteLine("R Active/Pasive " + ActiveThreadList.Count.ToString() + "/" + PasiveThreadList.Count.ToString());
            }

            /// <summary>
            /// Releases the first active worker bound to an instance with the same ConnectionId;
            /// with no match nothing changes, and any exception is swallowed.
            /// </summary>
            public static void UnregisterRunned(SecureServerSocket runned)
            {
                try
                {
                    //Identify the thread handling the client connection
                    SecureServerSocketThread thread = null;
                    SecureServerSocketThread[] allTasks = ActiveThreadList.ToArray();
                    for (int i = 0; i < allTasks.Length; i++)
                    {
                        if (allTasks[i].ChannelHandled.ConnectionId == runned.ConnectionId)
                        {
                            thread = allTasks[i];
                            break;
                        }
                    }

                    if (thread != null)
                    {
                        // Unbinding first makes the still running loops idle instead of polling an
                        // instance being torn down.
                        thread.ChannelHandled = null;
                        lock (ActiveThreadList)
                        {
                            ActiveThreadList.Remove(thread);
                        }
                        lock (PasiveThreadList)
                        {
                            // At most 50 idle workers are kept. Beyond that, the worker is removed
                            // from both lists and its loops end.
                            if (PasiveThreadList.Count < 50)
                                PasiveThreadList.Add(thread);
                            else
                                thread._ThreadState = eThreadState.ThreadStopped;
                        }
                        // Writes the active and idle pool sizes to the console after each release.
                        System.Console.WriteLine("U Active/Pasive " + ActiveThreadList.Count.ToString() + "/" + PasiveThreadList.Count.ToString());
                    }
                }
                catch { }
            }

            #endregion

        }
    }
}
