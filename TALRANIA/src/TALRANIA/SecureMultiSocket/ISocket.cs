/*
 * Declares the contract of the library's sockets. An ISocket connects to a remote host and port,
 * takes outgoing bytes through SendData, hands incoming bytes to OnReceiveData listeners, and
 * reports the counts of its transmit and receive queues. IMultiSocket and IS21Socket add no
 * members of their own. The two enums name connection states and signals, and the event-args
 * classes carry the socket that connected or disconnected.
 */
using System;
using System.Net;

namespace TALRANIA.SecureMultiSocket
{
    /// <summary>
    /// One TCP endpoint, or a group of them, driven by repeated Process() calls.
    /// </summary>
    public interface ISocket : IDisposable
    {
        event EventHandler<ReceiveEventArgs> OnReceiveData;

        IPAddress RemoteHost { get; set; }
        int RemotePort { get; set; }
        string RemoteId { get; }
        IPAddress Localhost { get; set; }
        int LocalPort { get; set; }
        object UserInterface { get; set; }
        bool Connected { get; }
        bool Sending { get; }
        int XmtQueueCount { get; }
        int RcvQueueCount { get; }

        bool Connect(string host, int port);
        bool Connect();
        bool Disconnect();
        void SendData(byte[] transmitedData);
        void Process();
    }

    /// <summary>
    /// An ISocket that holds child sockets.
    /// </summary>
    public interface IMultiSocket : ISocket
    {
    }

    public interface IS21Socket
    {
    }

    public enum EnumSocketState
    {
        /// <summary>
        /// Being 0, this is the value that an unassigned field of this enum type holds, so a new
        /// state variable starts out disconnected.
        /// </summary>
        StateDisconnected = 0,
        StateConnecting,
        StateAuthenticating,
        StateConnected,
        StateDisconnecting
    }

    public enum EnumSocketSignal
    {
        /// <summary>
        /// Being 0, this is the value that an unassigned signal field holds, so no signal is
        /// pending until one is set.
        /// </summary>
        SignalNone = 0,
        SignalConnect,
        SignalDisconnect
    }

    public class ConnectedEventArgs : EventArgs
    {
        public ConnectedEventArgs(ISocket socket)
        {
            Socket = socket;
        }

        public ISocket Socket { get; }
    }

    public class DisconnectedEventArgs : EventArgs
    {
        public DisconnectedEventArgs(ISocket socket)
        {
            Socket = socket;
        }

        public ISocket Socket { get; }
    }

    public delegate void InsertRcvDataCallback(byte[] data);
}
