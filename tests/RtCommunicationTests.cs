/*
 * Checks RTCommunication over a client socket joined to a server. Its requests are decoded at the
 * server end, and the replies the server frames must reach DataQueue. RtLink acts as the DataQueue
 * itself: it queues each pushed RTData for Pushed to take, and the class shares one instance as
 * its fixture. Frames.Decode runs bytes through a fresh RemoteTradingFraming state machine to
 * recover frames. The framing test also uses it to round-trip a logon.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using TALRANIA.Net.Common;
using TALRANIA.Net.Communication;
using TALRANIA.ProtocolFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;
using Xunit;

namespace TALRANIA.Tests
{
    /// <summary>
    /// RTCommunication on a client socket joined to a server, with what reaches DataQueue.
    /// </summary>
    public sealed class RtLink : IDisposable, IS21NetQueueData
    {
        public readonly Link Link = new Link();
        public readonly RTCommunication Comm = new RTCommunication();
        readonly BlockingCollection<RTData> _pushed = new BlockingCollection<RTData>();

        public RtLink()
        {
            Comm.Initialize(Link.Client);
            Comm.DataQueue = this;
        }

        public void PushCommand(RTData data)
        {
            // Collects each frame RTCommunication hands over, so the test can take it from the
            // queue.
            _pushed.Add(data);
        }

        public RTData Pushed()
        {
            RTData data;
            // Fails after 10 seconds instead of blocking forever when nothing arrives.
            Assert.True(_pushed.TryTake(out data, 10000), "nothing pushed");
            return data;
        }

        /// <summary>
        /// The next RT frame the server received, decoded.
        /// </summary>
        public RTData ServerFrame()
        {
            // Take blocks until the server has a chunk, and Single fails if that chunk held no
            // frame or more than one.
            return Frames.Decode(Link.ServerRt.Take()).Single();
        }

        public void Dispose()
        {
            Link.Dispose();
        }
    }

    static class Frames
    {
        public static RTData[] Decode(params byte[][] chunks)
        {
            var framing = new RemoteTradingFraming();
            var frames = new System.Collections.Generic.List<RTData>();
            // A frame completes inside ProcessStream, so frames are collected through the event.
            framing.OnNewFrame += (s, e) => frames.Add((RTData)e.Data);
            framing.InitStateMachine();
            framing.ResetStateMachine();
            foreach (var chunk in chunks)
                foreach (var b in chunk)
                    framing.ProcessStream((char)b);
            return frames.ToArray();
        }
    }

    public class RtCommunicationTests : IClassFixture<RtLink>
    {
        readonly RtLink rt;

        public RtCommunicationTests(RtLink rt)
        {
            this.rt = rt;
        }

        [Fact]
        public void RequestReachesTheServerAndTheReplyReachesDataQueue()
        {
            rt.Comm.RequestTradeLimitClient("C001", "1", "BBCA", "RG");
            var request = rt.ServerFrame();
            Assert.Equal(RTTradeLimitDataRequest.KindCode, request.Kind);
            // The server sees client, stock, the "1", then board, which is not the order of the
            // call's arguments.
            Assert.Equal(new[] { "C001", "BBCA", "1", "RG" }, request.Fields);

            var reply = new RTTradeLimitData { ClientID = "C001", StockId = "BBCA", TradeLimit = "25000000" };
            rt.Link.Server.SendDataRT(new RemoteTradingFraming().CreateFrame(reply));
            var pushed = rt.Pushed();
            Assert.Equal(RTTradeLimitData.KindCode, pushed.Kind);
            Assert.Equal("25000000", new RTTradeLimitData(pushed).TradeLimit);
            // Every field survives the round trip, not just TradeLimit.
            Assert.Equal(reply.Fields, pushed.Fields);
        }

        [Fact]
        public void FrameSplitOverTwoReceiveEventsIsCompleted()
        {
            var frame = new RemoteTradingFraming().CreateFrame(new RTLogOnDeniedData { UserId = "U1", Reason = "Wrong password" });
            // Splits at the middle byte; a 41-byte frame, for example, becomes 20 bytes and 21
            // bytes.
            int half = frame.Length / 2;
            rt.Link.Server.SendDataRT(frame.Take(half).ToArray());
            // The pause makes the halves arrive as separate receive events, so the receiver must
            // hold the first half until the rest comes.
            Thread.Sleep(200);
            rt.Link.Server.SendDataRT(frame.Skip(half).ToArray());
            var pushed = new RTLogOnDeniedData(rt.Pushed());
            Assert.Equal("Wrong password", pushed.Reason);
        }

        [Fact]
        public void AllOrderByOrderIdSendsItsCustomCode()
        {
            rt.Comm.RequestAllOrderByOrderId("7", 1234, "U1", 4);
            var request = rt.ServerFrame();
            // The custom code "7" lands at field 9 and the user at field 3.
            Assert.Equal("7", request.Fields[9]);
            Assert.Equal("U1", request.Fields[3]);
        }

        [Fact]
        public void PortfolioDetailDateIsInvariantOnAGermanMachine()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes dates with dots, so a date formatted with the current culture would not
            // match.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                rt.Comm.RequestClientPortfolioDetail(new DateTime(2024, 3, 5), "C001");
            }
            finally
            {
                // The culture is put back before the assert, so a failure leaves it unchanged.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // The date must come out as month, day and two-digit year, separated by slashes,
            // whatever the culture.
            Assert.Equal(new[] { "03/05/24", "C001" }, rt.ServerFrame().Fields);
        }
    }

    public class FramingTests
    {
        [Fact]
        public void ValuesWithPrintableSeparatorsRoundTrip()
        {
            var logon = new RTLogOnData
            {
                UserId = "U1",
                Password = "p|a^s;s,w@o[r]d",
                TerminalId = "10.0.0.1|PC^|V1.2|14-Dec-2026 10:00:00^",
                TradingChannel = "",
                Version = "1.0.0.0"
            };
            // A two-byte chunk precedes the frame. Only the one logon frame must come out, with
            // every field intact despite the punctuation the fields hold.
            var frames = Frames.Decode(new byte[] { 0x41, 0x03 }, new RemoteTradingFraming().CreateFrame(logon));
            Assert.Equal(RTLogOnData.KindCode, frames.Single().Kind);
            Assert.Equal(logon.Fields, frames.Single().Fields);
        }
    }
}
