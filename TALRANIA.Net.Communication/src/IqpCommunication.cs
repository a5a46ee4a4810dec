/*
 * Sends IQP requests on the shared socket's IQP channel and turns the bytes it receives there into
 * frames for the data set. Initialize must run before anything else: it builds the framing state
 * machine and only then subscribes to the socket. Each request is built as RTData, framed and sent
 * through Send. Each received byte goes to the state machine, and every finished frame is pushed
 * to DataQueue, which must be set before data arrives.
 */
using System;

using TALRANIA.Net.Common;

using TALRANIA.SecureMultiSocket;
using TALRANIA.ProtocolFraming;
using TALRANIA.ProtocolFraming.IqpFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.Net.Communication
{
    /// <summary>
    /// The IQP counterpart of RTCommunication: quotes, order books, index, top 20 and live trade,
    /// over the socket's IQP channel, in the frames of the RT channel.
    /// </summary>
    public class IqpCommunication : IS21NetCommunication, IDisposable
    {
        private SecureClientSocket _socket;

        private RemoteTradingFraming _iqp_framing;

        public void Initialize(SecureClientSocket clientSocket)
        {
            _iqp_framing = new RemoteTradingFraming();
            _iqp_framing.OnNewFrame += new EventHandler<NewFrameEventArgs>(_iqp_framing_OnNewFrame);
            // Initialised and then reset, so the state machine starts with no partial frame.
            _iqp_framing.InitStateMachine();
            _iqp_framing.ResetStateMachine();

            _socket = clientSocket;
            // Subscribed only after the framing exists, so the first bytes received already have a
            // state machine to go to.
            _socket.OnReceiveDataIqp += new EventHandler<ReceiveEventArgs>(_socket_OnRxDataIqp);
        }

        public void Dispose()
        {
            // Only the framing is dropped; the socket subscription stays, and the receive handler
            // then ignores incoming bytes.
            _iqp_framing = null;
        }

        public IS21NetQueueData DataQueue { get; set; }

        public SecureClientSocket ClientSocket
        {
            get { return _socket; }
        }

        /// <summary>
        /// The heartbeat of the market-information connection.
        /// </summary>
        public void RequestCheckConnectStatus(string userId, string terminalId)
        {
            Send(new RTCheckConnectDataRequest { UserId = userId, TerminalId = terminalId });
        }

        public void RequestTop20Data(EnumTop20Type top20Type)
        {
            // The enum value is sent as the single character whose code it holds.
            Send(new IqpTop20Request { Top20Type = ((char)top20Type).ToString() });
        }

        /// <summary>
        /// The quote of a stock on a board, or of an index, once.
        /// </summary>
        public void RequestQuote(string code, string board)
        {
            Send(new IqpQuoteRequest { Code = code, Board = board });
        }

        /// <summary>
        /// The order book of a stock, once.
        /// </summary>
        public void RequestOrderbook(string code)
        {
            Send(new IqpOrderBookRequest { Code = code });
        }

        public void InterestingOnQuote(string code)
        {
            Interest(IqpInterestRequest.SubjectQuote, code, true);
        }

        public void DeinterestingOnQuote(string code)
        {
            Interest(IqpInterestRequest.SubjectQuote, code, false);
        }

        public void InterestingOnOrderbook(string code)
        {
            Interest(IqpInterestRequest.SubjectOrderBook, code, true);
        }

        public void DeinterestingOnOrderbook(string code)
        {
            Interest(IqpInterestRequest.SubjectOrderBook, code, false);
        }

        public void InterestingLivetrade()
        {
            Interest(IqpInterestRequest.SubjectLiveTrade, "", true);
        }

        public void DeinterestingLivetrade()
        {
            Interest(IqpInterestRequest.SubjectLiveTrade, "", false);
        }

        private void Interest(string subject, string code, bool interested)
        {
            // "1" starts updates for the subject and code and "0" stops them; live trade has no
            // code and sends "".
            Send(new IqpInterestRequest { Subject = subject, Code = code, Interest = interested ? "1" : "0" });
        }

        private void Send(RTData data)
        {
            // The same framing object that parses incoming bytes also builds outgoing frames.
            _socket.SendDataIqp(_iqp_framing.CreateFrame(data));
        }

        private void _socket_OnRxDataIqp(object sender, ReceiveEventArgs e)
        {
            // After Dispose bytes are dropped rather than parsed.
            if (_iqp_framing == null) return;

            for (int i = 0; i < e.ReceivedData.Count; i++)
                _iqp_framing.ProcessStream((char)e.ReceivedData[i]);
        }

        private void _iqp_framing_OnNewFrame(object sender, NewFrameEventArgs e)
        {
            // Pushed as a new RTData built from the frame's data; DataQueue decides on which
            // thread it is applied.
            DataQueue.PushCommand(new RTData((RTData)e.Data));
        }
    }
}
