/*
 * Connects a caller-supplied secure socket to a remote-trading framing state machine, turning
 * typed requests into outgoing frames and incoming bytes into queued RTData commands. Initialize
 * must run first: it builds the framing, subscribes to its new-frame event and only then hooks the
 * socket's receive event. Each Request method fills one request object, passes it to CreateFrame
 * and sends the result with SendDataRT. Received data goes character by character into
 * ProcessStream, and each finished frame is pushed onto the queue assigned through DataQueue.
 * Dispose only drops the framing, after which incoming data is ignored.
 */
using System;
using System.Globalization;

using TALRANIA.Net.Common;

using TALRANIA.SecureMultiSocket;
using TALRANIA.ProtocolFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.Net.Communication
{
    /// <summary>
    /// Class Communication for controller
    /// </summary>
    public class RTCommunication : IS21NetCommunication, IDisposable
    {
        #region "Attribut"
        /// <summary>
        /// Supplied by the caller through Initialize and used for every send; Dispose does not
        /// touch it.
        /// </summary>
        private SecureClientSocket _socket;

        /// <summary>
        /// Serves both directions: it builds outgoing frames and parses incoming characters. It is
        /// null before Initialize and after Dispose.
        /// </summary>
        private RemoteTradingFraming _rt_framing;

        /// <summary>
        /// Destination for parsed frames; it is only ever set from outside, through DataQueue.
        /// </summary>
        private IS21NetQueueData _rt_dataqueue;

        #endregion

        #region "Method"
        /// <summary>
        /// Initialize the communication
        /// </summary>
        public void Initialize(SecureClientSocket clientSocket)
        {
            //initialize framing
            _rt_framing = new RemoteTradingFraming();
            // The frame handler is attached before the socket handler, so the first frame that
            // parses has somewhere to go.
            _rt_framing.OnNewFrame += new EventHandler<NewFrameEventArgs>(_rt_framing_OnNewFrame);
            // Both steps finish before the socket handler is attached at the end of this method,
            // so ProcessStream never sees data before the state machine is set up.
            _rt_framing.InitStateMachine();
            _rt_framing.ResetStateMachine();

            // initialize the socket
            _socket = clientSocket;
            // The handler is this instance's method, so calling Initialize twice adds it twice and
            // each received chunk is fed twice into the current framing.
            _socket.OnReceiveDataRT += new EventHandler<ReceiveEventArgs>(_socket_OnRxDataRT);
        }

        /// <summary>
        /// dispose the class
        /// </summary>
        public void Dispose()
        {
            // Runs the shared cleanup, then skips finalization for this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The disposing flag is not read; the only cleanup is dropping the framing reference.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // After this, _socket_OnRxDataRT returns early, and any Request method would fail on
            // the null framing.
            _rt_framing = null;
        }

        #endregion

        #region "Property"
        /// <summary>
        /// return queue data
        /// </summary>
        public IS21NetQueueData DataQueue
        {
            // Must be assigned before the first frame completes, because _rt_framing_OnNewFrame
            // pushes onto it without a check.
            get { return _rt_dataqueue; }
            set { _rt_dataqueue = value; }
        }

        /// <summary>
        /// return socket
        /// </summary>
        public SecureClientSocket ClientSocket
        {
            get { return _socket; }
        }

        /// <summary>
        /// return framing
        /// </summary>
        public RemoteTradingFraming RTFraming
        {
            get { return _rt_framing; }
        }
        #endregion

        #region "Public Method RT"
        /// <summary>
        /// function to request check user connection
        /// </summary>
        public void RequestCheckConnectStatus(string userId, string terminalId)
        {
            // Every request method follows this pattern: fill a request object, frame it and send
            // it on the shared socket, so all of them require Initialize to have run.
            RTCheckConnectDataRequest rd = new RTCheckConnectDataRequest();
            rd.UserId = userId;
            rd.TerminalId = terminalId;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request all stock RT
        /// </summary>
        public void RequestAllStockRT(int versionRevision)
        {
            RTAllStockDataRequest rd = new RTAllStockDataRequest();
            // The invariant culture keeps the number free of locale formatting, so 12 is sent as
            // "12".
            rd.VersionRevision = versionRevision.ToString(CultureInfo.InvariantCulture);

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }


        /// <summary>
        /// function to request all stock
        /// </summary>
        public void RequestAllStock(int versionRevision, string startFromIndex = "0", string Count = "300")
        {

            RTAllStockDataRequest rd = new RTAllStockDataRequest();
            rd.VersionRevision = versionRevision.ToString(CultureInfo.InvariantCulture);
            // Paging values go into the same field, separated by semicolons; versionRevision 12
            // with the defaults gives "12;0;300".
            rd.VersionRevision = rd.VersionRevision + ";" + startFromIndex + ";" + Count;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request all board
        /// </summary>
        public void RequestAllBoard()
        {
            RTAllBoardDataRequest rd = new RTAllBoardDataRequest();
            rd.BoardType = ""; // NOTE: "Boardtype is still empty" so data received will be zero. field will be not used in protocol

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request all broker
        /// </summary>
        public void RequestAllBroker(int versionRevision)
        {

            RTAllBrokerDataRequest rd = new RTAllBrokerDataRequest();
            rd.VersionRevision = versionRevision.ToString(CultureInfo.InvariantCulture);

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request all client
        /// </summary>
        public void RequestAllClient(string userId)
        {

            RTAllClientDataRequest rd = new RTAllClientDataRequest();
            rd.UserId = userId;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request client ar ap
        /// </summary>
        public void RequestClientArAP(string userId)
        {

            RTClientARAPDataRequest rd = new RTClientARAPDataRequest();
            rd.UserId = userId;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request client portfolio detail
        /// </summary>
        public void RequestClientPortfolioDetail(DateTime date, string clientId)
        {
            // Unlike RequestClientPositionPortfolio, which takes its date as a ready string, this
            // method formats the date itself.
            RTClientPortfolioDetailDataRequest rd = new RTClientPortfolioDetailDataRequest();
            // The invariant culture keeps the '/' separator, so the date is sent as "03/05/24"
            // whatever the machine's locale.
            rd.Date = date.ToString(@"MM/dd/yy", CultureInfo.InvariantCulture);
            rd.ClientId = clientId;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request client portfolio position
        /// </summary>
        public void RequestClientPositionPortfolio(string date, string userId, string asSales, string asDealer, 
            string asController, string margin, string nonMargin, string clientId, string officeId )
        {
            // All nine values are copied as given, with no formatting or validation.
            RTClientPositionPortfolioDataRequest rd = new RTClientPositionPortfolioDataRequest();
            rd.Date = date;
            rd.UserId = userId;
            rd.AsSales = asSales;
            rd.AsDealer = asDealer;
            rd.AsController = asController;
            rd.Margin = margin;
            rd.NonMargin = nonMargin;
            rd.ClientId = clientId;
            rd.OfficeId = officeId;
            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request trade limit for client
        /// </summary>
        public void RequestTradeLimitClient(string clientId, string stockLiquidity, string stockId, string BoardID)
        {
            // The argument order differs from the field order: stockLiquidity goes into Liquidity
            // and stockId into StockID.
            RTTradeLimitDataRequest rd = new RTTradeLimitDataRequest();
            rd.ClientId = clientId;
            rd.StockID = stockId;
            rd.Liquidity = stockLiquidity;
            rd.BoardID = BoardID;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request stock balance for client
        /// </summary>
        public void RequestStockBalanceClient(string clientId, string stockId, string BoardID)
        {
            RTStockBalanceDataRequest rd = new RTStockBalanceDataRequest();
            rd.ClientId = clientId;
            rd.StockId = stockId;
            rd.BoardID = BoardID;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request user trade limit
        /// </summary>
        public void RequestUserTradeLimit(string UserID, string BuySell)
        {
            RTUserTradeLimitDataRequest rd = new RTUserTradeLimitDataRequest();
            rd.UserId = UserID;
            rd.BuySell = BuySell;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to get the init data for broker (broker mean, the one like investor etc)
        /// ***Fo BROKER***
        /// </summary>
        public void RequestInitBrokerInterface()
        {
            RTInitBrokerInterfaceDataRequest rd = new RTInitBrokerInterfaceDataRequest();

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        public void RequestPriceFraksiData()
        {
            RTPriceFraksiRequest rd = new RTPriceFraksiRequest();

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        public void RequestConfirmIPO(string orderID, string userid)
        {
            RTConfirmIPORequest rd = new RTConfirmIPORequest();
            rd.OrderID = orderID;
            rd.UserID = userid;

            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// function to request all order
        /// </summary>
        public void RequestAllOrder(string userId, int statusUser)
        {
            // Most fields are sent empty, and the rest hold fixed values; only the id field
            // selected by statusUser carries input.
            RTAllOrderDataRequest rd = new RTAllOrderDataRequest();

            //Matriks Setting Value
            rd.MarketId = "BEJ";
            rd.BoardId = "";
            // As in RequestAllOrderByOrderId, statusUser picks the id field that carries userId.
            rd.ControllerId = statusUser == 1 ? userId : "";
            rd.ClientId = statusUser == 4 ? userId : "";
            rd.DealerId = statusUser == 2 ? userId : "";
            rd.SalesId = statusUser == 3 ? userId : "";
            rd.BuySell = "";
            rd.StockId = "";
            rd.OrderPrice = "";
            rd.Custom = "5";
            rd.OrderExpire = "";
            rd.Advertising = "";
            rd.OrderId = "";
            rd.Session = "";
            rd.OrderLot = "";
            rd.ViewOrder = "1";
            rd.CheckRTOT = "0";
            rd.OfficeID = "";
            rd.Cyber = "0";
            rd.HendleInst = "";
            rd.ParentOrderID = "";
            rd.OnBehalf = "";
            rd.DeliveryTo = "";
            // The request id is fixed here, while RequestAllOrderByOrderId builds it from the user
            // id.
            rd.RequestID = "1";
            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        /// <summary>
        /// Looks up orders by id. status decides which of the four id fields receives userId, and
        /// custom is passed through unchanged.
        /// </summary>
        public void RequestAllOrderByOrderId(string custom, int orderId, string userId, int status)
        {
            RTAllOrderDataRequest rd = new RTAllOrderDataRequest();

            //Matriks Setting Value
            rd.MarketId = "BEJ";
            rd.BoardId = "";

            // Status 1 to 4 selects controller, dealer, sales or client. Any other value assigns
            // none of the four fields, so they keep whatever the new request object holds.
            if (status == 1)
            {
                rd.ControllerId = userId;
                rd.DealerId = "";
                rd.SalesId = "";
                rd.ClientId = "";
            }
            else if (status == 2)
            {
                rd.ControllerId = "";
                rd.DealerId = userId;
                rd.SalesId = "";
                rd.ClientId = "";
            }
            else if (status == 3)
            {
                rd.ControllerId = "";
                rd.DealerId = "";
                rd.SalesId = userId;
                rd.ClientId = "";
            }
            else if (status == 4)
            {
                rd.ControllerId = "";
                rd.DealerId = "";
                rd.SalesId = "";
                rd.ClientId = userId;
            }

            rd.BuySell = "";
            rd.StockId = "";
            rd.OrderPrice = "";
            rd.Custom = custom;
            rd.OrderExpire = "";
            rd.Advertising = "";
            // orderId is formatted with ToString() and no culture, unlike the invariant formatting
            // in the other requests.
            rd.OrderId = orderId.ToString();
            rd.Session = "";
            rd.OrderLot = "";
            rd.CheckRTOT = "4";
            rd.OfficeID = "";
            rd.HendleInst = "";
            rd.ParentOrderID = "";
            rd.OnBehalf = "";
            rd.DeliveryTo = "";
            // The user id is tagged with a fixed prefix, so userId "u1" gives "[.NET]u1".
            rd.RequestID = "[.NET]" + userId;
            rd.RowVersion = "0";
            // Writes the order id, client id and a millisecond timestamp to the console just
            // before the send.
            Console.WriteLine($"Request Communication 2 ==> {rd.OrderId} || {rd.ClientId} ||  {DateTime.Now:HH:mm:ss:fff}");
            this._socket.SendDataRT(_rt_framing.CreateFrame(rd));
        }

        #endregion

        #region Event"
        /// <summary>
        /// function to receive RT data
        /// </summary>
        private void _socket_OnRxDataRT(object sender, ReceiveEventArgs e)
        {
            // Data that arrives after Dispose is dropped here instead of reaching a null framing.
            if (_rt_framing == null) return;

            // Each received element is cast to char and passed on one at a time; the framing keeps
            // partial-frame state between calls, so a frame split across receive events still
            // assembles.
            for (int i = 0; i < e.ReceivedData.Count; i++)
            {
                _rt_framing.ProcessStream((char)e.ReceivedData[i]);
            }
        }

        /// <summary>
        /// event when new frame arrive
        /// </summary>
        private void _rt_framing_OnNewFrame(object sender, NewFrameEventArgs e)
        {
            // The frame's payload is cast to RTData, which throws InvalidCastException for any
            // other type, and a new RTData is built from it before queuing.
            RTData RTdata = new RTData((RTData)e.Data);
            _rt_dataqueue.PushCommand(RTdata);
        }
        #endregion

    }

}
