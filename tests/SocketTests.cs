/*
 * Exercises the secure socket library end to end over loopback: payloads both ways, a secured
 * socket, sequence wrap-around, an unusual key length, the IDN echo check, the UDP search and the
 * release of server workers. Most tests go through Link, while others use a raw TcpListener,
 * UdpClient or AppSocket as the peer to control or inspect the bytes. Several reach private fields
 * and nested types by reflection, so renaming those members breaks them.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mono.Security.Cryptography;
using TALRANIA.SecureMultiSocket;
using Xunit;

namespace TALRANIA.Tests
{
    public class SocketTests
    {
        [Fact]
        public void RtPayloadCrossesTheHandshakeBothWays()
        {
            using (var link = new Link())
            {
                byte[] up = { 0x02, 0x41, 0x10, 0x1F, 0x16, 0x03 };
                // Clones are sent so the original arrays stay intact for comparison, whatever the
                // send does to its argument.
                link.Client.SendDataRT((byte[])up.Clone());
                Assert.Equal(up, link.ServerRt.Take());

                byte[] down = { 0x02, 0x10, 0x10, 0xFF, 0x00, 0x03 };
                link.Server.SendDataRT((byte[])down.Clone());
                Assert.Equal(down, link.ClientRt.Take());
            }
        }

        [Fact]
        public void SecuredSocketIsProcessed()
        {
            // A bare TcpListener in place of a SecureServer lets the test read the first bytes the
            // secured socket writes.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var client = new SecureClientSocket(1, IPAddress.Loopback, port, false, false))
            {
                ISocket secured = SecureClientSocket.CreateSocket(true);
                client.AddSocket(secured);
                secured.Connect("127.0.0.1", port);
                var accepted = listener.AcceptTcpClientAsync();
                Assert.True(accepted.Wait(5000), "the secured socket never connected");
                var prefix = new byte[3];
                accepted.Result.GetStream().Read(prefix, 0, 3);
                // The secured socket must open its stream with the ASCII bytes S, S, L.
                Assert.Equal("SSL", Encoding.ASCII.GetString(prefix));
            }
            listener.Stop();
        }

        [Fact]
        public void OneArgumentSendDataArrivesIntactEveryTime()
        {
            // The socket is kept so the test can call its one-argument SendData directly, and each
            // line lands in the server's plain OnReceiveData inbox.
            ISocket plain = SecureClientSocket.CreateSocket(false);
            using (var link = new Link(c => c.AddSocket(plain)))
            {
                foreach (var text in new[] { "first line\r\n", "second line\r\n" })
                {
                    plain.SendData(Encoding.UTF8.GetBytes(text));
                    Assert.Equal(text, Encoding.UTF8.GetString(link.ServerData.Take()));
                }
            }
        }

        [Fact]
        public void PacketsStillArriveAfterTheSequenceNumberWraps()
        {
            using (var link = new Link())
            {
                // This is 65636 packets, 100 more than the 65536 values a 16-bit counter holds, so
                // sending goes on past the wrap.
                const int total = 65536 + 100;
                for (int sent = 0; sent < total;)
                {
                    for (int end = Math.Min(total, sent + 4000); sent < end; sent++)
                        link.Client.SendDataRT(new byte[] { 0x41 });
                    // After each batch of up to 4000, the server inbox must reach the running
                    // total within 20 seconds before more are sent. For example, the first wait
                    // expects 4000 and the last expects 65636.
                    int expected = sent;
                    Assert.True(System.Threading.SpinWait.SpinUntil(() => link.ServerRt.Count == expected, 20000),
                        "received " + link.ServerRt.Count + " of " + expected);
                }
            }
        }

        [Fact]
        public void ShortPublicKeyStillCompletesTheHandshake()
        {
            DiffieHellmanManaged dh;
            byte[] key;
            // New key pairs are made until the exchange value is not 128 bytes long.
            do
            {
                dh = new DiffieHellmanManaged();
                key = dh.CreateKeyExchange();
            } while (key.Length == 128);

            using (var link = new Link(c =>
            {
                c.AddSocket();
                var socket = (AppSocket)c.Connections[0];
                var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                // Reflection replaces the client socket's key exchange object and its public value
                // before Connect, so the handshake runs with this key.
                typeof(AppSocket).GetField("dfKeyExchange", flags).SetValue(socket, dh);
                typeof(AppSocket).GetField("keyExchanged", flags).SetValue(socket, key);
            }))
            {
                link.Client.SendDataRT(new byte[] { 0x42 });
                Assert.Equal(new byte[] { 0x42 }, link.ServerRt.Take());
            }
        }

        [Fact]
        public void ClientTrustsTheServerOnlyWhenItEchoesTheChallengedId()
        {
            // With shift 1 the peer answers with the challenged ID plus one, and OnConnected must
            // stay unraised for 3 seconds. With shift 0 the peer echoes the ID unchanged, and the
            // client must connect within 10 seconds.
            foreach (long shift in new long[] { 1, 0 })
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                using (var runner = new AppSocketRunner())
                using (var client = new SecureClientSocket(1, IPAddress.Loopback, port, false, false))
                {
                    var connected = new ManualResetEventSlim();
                    client.OnConnected += (o, e) => connected.Set();
                    client.AddSocket();
                    client.Connect("127.0.0.1", port);
                    var peer = new AppSocket(listener.AcceptTcpClient(), false);
                    peer.OnIdn += (o, e) => peer.SendIdn(e.IdnData + shift, null);
                    Assert.True(peer.AuthenticateAsServer());
                    runner.AddSocket(peer);
                    Assert.Equal(shift == 0, connected.Wait(shift == 0 ? 10000 : 3000));
                    peer.Dispose();
                }
                listener.Stop();
            }
        }

        [Fact]
        public void UdpDataReachesTheClientOnceItsSearchFindsTheLink()
        {
            using (var link = new Link(useUdp: true))
            {
                // ProcessUdp runs on a task and must return once the search completes; the 200 ms
                // sleep gives it time to start before SendDataListenerUdpPort.
                var found = Task.Run(() => link.Server.ProcessUdp());
                Thread.Sleep(200);
                link.Server.SendDataListenerUdpPort(null);
                Assert.True(found.Wait(20000), "the search never reached the link");
                Assert.Null(found.Exception);
                byte[] data = { 0x49, 0x51, 0x50 };
                // Data sent by UDP must arrive in the client's Iqp inbox within 15 seconds.
                link.Server.SendDataUdp(data);
                Assert.Equal(data, link.ClientIqp.Take(15000));
            }
        }

        [Fact]
        public void UdpSearchRefusesAServerOfAnotherService()
        {
            // The local UdpClient takes the place of any server: the searcher's multicast port is
            // set to its port, so every search step reaches it.
            using (var other = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var searcher = new UdpSearcher { multicastPort = ((IPEndPoint)other.Client.LocalEndPoint).Port })
            {
                // Answers both steps of the search, echoing each step as a server of service 7.
                Task.Run(() =>
                {
                    for (var from = new IPEndPoint(IPAddress.Any, 0); ;)
                    {
                        var request = new DataRequest(other.Receive(ref from));
                        var reply = new byte[100];
                        // The reply echoes the request's trial counter and total but reports
                        // service 7, so ServerFinder asked for service 99 must return false.
                        int length = new DataReply { serviceID = 7, trialCounter = request.trialCounter, trialTotal = request.trialTotal }.SerializeToPacket(reply);
                        other.Send(reply, length, from);
                    }
                });
                Assert.False(searcher.ServerFinder(IPAddress.Loopback, 99));
            }
        }

        [Fact]
        public void WorkersBeyondTheIdlePoolStopWhenTheirLinksClose()
        {
            var flags = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var worker = typeof(SecureServerSocket).GetNestedType("SecureServerSocketThread", flags);
            // Sixty server sockets are created, and the workers in ActiveThreadList whose
            // ChannelHandled is one of them are collected before disposal.
            var links = Enumerable.Range(0, 60).Select(i => new SecureServerSocket(7000L + i)).ToList();
            var ours = ((IList)worker.GetField("ActiveThreadList", flags).GetValue(null)).Cast<object>()
                .Where(w => links.Contains(worker.GetField("ChannelHandled", flags).GetValue(w))).ToList();
            links.ForEach(l => l.Dispose());
            var pool = (IList)worker.GetField("PasiveThreadList", flags).GetValue(null);
            // At least one worker must be left out of PasiveThreadList after disposal, and each
            // such worker's _ExecutionThread must end within 3 seconds.
            var dropped = ours.Where(w => !pool.Contains(w)).ToList();
            Assert.NotEmpty(dropped);
            foreach (var w in dropped)
                Assert.True(((Thread)worker.GetField("_ExecutionThread", flags).GetValue(w)).Join(3000), "a dropped worker still runs");
        }
    }
}
