using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TALRANIA.Net.Communication;
using TALRANIA.Net.Data;
using TALRANIA.ProtocolFraming.RemoteTrading;
using TALRANIA.SecureMultiSocket;
using TALRANIA.Stubs;
using Xunit;

namespace TALRANIA.Tests
{
    /// <summary>
    /// The program's socket, RTCommunication, IqpCommunication and S21DSet, joined as the program
    /// joins them, connected to the trading-server stand-in on 127.0.0.1.
    /// </summary>
    public sealed class TradingServerLink : IDisposable
    {
        public readonly TradingServer Server;
        public readonly SecureClientSocket Socket;
        public readonly RTCommunication Rt = new RTCommunication();
        public readonly IqpCommunication Iqp = new IqpCommunication();
        public readonly S21DSet Data = DataSetTests.NewDataSet();
        readonly bool _ownsServer;

        /// <summary>
        /// Connects to <paramref name="server"/>, or to a new stand-in of its own.
        /// </summary>
        public TradingServerLink(TradingServer server = null)
        {
            _ownsServer = server == null;
            Server = server ?? new TradingServer(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TradingServer.xml"), FreePort());
            // What the client sends before the stand-in listens to it is lost, so its joining is awaited.
            var joined = new ManualResetEventSlim();
            Server.Listener.OnNewClient += (s, e) => joined.Set();
            Socket = new SecureClientSocket(1, IPAddress.Loopback, Server.Listener.Port, false, false);
            Rt.Initialize(Socket);
            Rt.DataQueue = Data;
            Iqp.Initialize(Socket);
            Iqp.DataQueue = Data;
            Socket.AddSocket();
            Socket.Connect("127.0.0.1", Server.Listener.Port);
            if (!joined.Wait(10000) || !SpinWait.SpinUntil(() => Socket.Connected, 10000))
                throw new TimeoutException("no handshake");
        }

        internal static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Sends a request on the RT channel, as the screens do.
        /// </summary>
        public void Send(RTData request)
        {
            Socket.SendDataRT(new RemoteTradingFraming().CreateFrame(request));
        }

        /// <summary>
        /// The argument of the first event that <paramref name="subscribe"/> hears after <paramref name="request"/>.
        /// </summary>
        public static T Await<T>(Action<EventHandler<T>> subscribe, Action request)
        {
            var raised = new BlockingCollection<T>();
            subscribe((s, e) => raised.Add(e));
            request();
            T args;
            Assert.True(raised.TryTake(out args, 10000), "no " + typeof(T).Name);
            return args;
        }

        public void Dispose()
        {
            Socket.Dispose();
            if (_ownsServer)
                Server.Dispose();
        }
    }
}
