using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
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
                // A copy is sent, so a send that changes its buffer cannot change the expected
                // value.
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
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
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
                Assert.Equal("SSL", Encoding.ASCII.GetString(prefix));
            }
            listener.Stop();
        }

        [Fact]
        public void OneArgumentSendDataArrivesIntactEveryTime()
        {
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
                // 65,536 + 100 packets take a 16-bit sequence number past its wrap by 100.
                const int total = 65536 + 100;
                for (int sent = 0; sent < total;)
                {
                    // Packets go in batches of at most 4,000. Each batch must fully arrive before
                    // the next is sent, so a loss shows up in the batch where it happened.
                    for (int end = Math.Min(total, sent + 4000); sent < end; sent++)
                        link.Client.SendDataRT(new byte[] { 0x41 });
                    // The count expected so far (4,000, 8,000, … 65,636).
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
            // Key pairs are drawn until the public value is not 128 bytes long. This is the short
            // key the test is named for.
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
                // Reflection puts this key pair into private fields before the link connects.
                // Renaming those fields breaks the test at run time, not at compile time.
                typeof(AppSocket).GetField("dfKeyExchange", flags).SetValue(socket, dh);
                typeof(AppSocket).GetField("keyExchanged", flags).SetValue(socket, key);
            }))
            {
                link.Client.SendDataRT(new byte[] { 0x42 });
                Assert.Equal(new byte[] { 0x42 }, link.ServerRt.Take());
            }
        }
    }
}
