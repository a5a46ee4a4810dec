/*
 * Sets up one client-server pair over loopback for tests and collects what each side receives into
 * blocking inboxes. The constructor wires the server's handlers inside OnNewClient before the
 * client connects. It then blocks until the server side has joined and the client reports
 * Connected. Tests then send through Client or Server and Take from the matching Inbox.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using TALRANIA.SecureMultiSocket;

namespace TALRANIA.Tests
{
    /// <summary>
    /// A SecureClientSocket joined to a SecureServer on 127.0.0.1, with what each side receives.
    /// </summary>
    public sealed class Link : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which the client and Connect read back from
        /// Listener.Port.
        /// </summary>
        public readonly SecureServer Listener = new SecureServer(0);
        public readonly SecureClientSocket Client;
        public SecureServerSocket Server;
        public readonly Inbox ClientRt = new Inbox(), ClientIqp = new Inbox(), ServerRt = new Inbox(), ServerIqp = new Inbox(), ServerData = new Inbox();

        public Link(Action<SecureClientSocket> addSockets = null, bool useUdp = false)
        {
            var joined = new ManualResetEventSlim();
            Listener.OnNewClient += (s, e) =>
            {
                // Server stays null until this handler runs, and the constructor waits for that.
                Server = (SecureServerSocket)e.Client;
                Server.OnReceiveDataRT += (o, r) => ServerRt.Add(r);
                Server.OnReceiveDataIqp += (o, r) => ServerIqp.Add(r);
                Server.OnReceiveData += (o, r) => ServerData.Add(r);
                joined.Set();
            };
            Client = new SecureClientSocket(1, IPAddress.Loopback, Listener.Port, false, useUdp);
            Client.OnReceiveDataRT += (o, r) => ClientRt.Add(r);
            Client.OnReceiveDataIqp += (o, r) => ClientIqp.Add(r);
            (addSockets ?? (c => c.AddSocket()))(Client);
            Client.Connect("127.0.0.1", Listener.Port);
            // Each wait allows up to ten seconds, so a handshake that never completes throws
            // instead of hanging the test.
            if (!joined.Wait(10000) || !SpinWait.SpinUntil(() => Client.Connected, 10000))
                throw new TimeoutException("no handshake");
        }

        public void Dispose()
        {
            Client.Dispose();
            Listener.Dispose();
        }
    }

    public sealed class Inbox
    {
        readonly BlockingCollection<byte[]> _items = new BlockingCollection<byte[]>();

        public int Count { get { return _items.Count; } }

        public void Add(ReceiveEventArgs e)
        {
            // Copied into a plain array so tests can compare whole payloads with Assert.Equal.
            var bytes = new byte[e.ReceivedData.Count];
            e.ReceivedData.CopyTo(bytes, 0);
            _items.Add(bytes);
        }

        public byte[] Take(int timeoutMs = 10000)
        {
            byte[] item;
            if (!_items.TryTake(out item, timeoutMs))
                throw new TimeoutException("nothing received");
            return item;
        }
    }
}
