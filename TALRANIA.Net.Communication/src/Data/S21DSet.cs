/*
 * Holds the client's tables and turns the reply frames pushed by the communication objects into
 * row changes and events. PushCommand queues a frame, then drains the queue at once on the pushing
 * thread or posts the drain to the context captured at construction. Process sends each frame by
 * its Kind to one of three places: an event for a reply, ListEnded for the end of a list, or
 * LoadRow for a row of the table named by the Kind. LoadRow and ListEnded share _changedQuotes and
 * _booksLoading, which the rows of a batch fill and the batch's list end empties. AddDataOrder
 * puts in a placeholder order that LoadRow later takes over, and the Get methods read prices and
 * lot sizes from the loaded Quote, Stock and OrderBook rows.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using TALRANIA.Net.Common;
using TALRANIA.Net.Communication;
using TALRANIA.ProtocolFraming.IqpFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.Net.Data
{
    /// <summary>
    /// The client's data: the tables that the screens read, filled from the RT and IQP replies that
    /// the communication objects push, and an event for each kind of reply. A pushed frame is
    /// queued; the tables change and then the events are raised on the thread that created the data
    /// set (through its SynchronizationContext; with none, on the pushing thread).
    /// </summary>
    public partial class S21DSet : DataSet, IS21NetQueueData
    {
        /// <summary>
        /// The shares in a lot where the Stock row gives none.
        /// </summary>
        public const double DefaultLotSize = 100;

        /// <summary>
        /// Read when the constructor runs, so it is null when the creating thread has no
        /// SynchronizationContext; PushCommand then drains on the pushing thread instead of
        /// posting.
        /// </summary>
        readonly SynchronizationContext _context = SynchronizationContext.Current;
        /// <summary>
        /// Filled by PushCommand from whatever thread pushes and emptied only by ProcessCommands,
        /// so frames are applied in the order they were pushed.
        /// </summary>
        readonly ConcurrentQueue<RTData> _commands = new ConcurrentQueue<RTData>();
        /// <summary>
        /// Codes of the Quote rows loaded since the last Quote list end, one entry per row frame,
        /// so a code sent twice appears twice; ListEnded hands a copy to the handlers and clears
        /// it.
        /// </summary>
        readonly List<string> _changedQuotes = new List<string>();
        /// <summary>
        /// Codes whose order book is being reloaded: the first OrderBook row of a code adds it and
        /// clears the old levels, and the OrderBook list end naming that code removes it, so the
        /// next batch starts a fresh book.
        /// </summary>
        readonly HashSet<string> _booksLoading = new HashSet<string>();

        public S21DSet()
        {
            // Process finds a table for a row frame by comparing TableName with the frame's Kind,
            // so only the tables added here can receive rows.
            DataSetName = "S21DSet";
            Locale = CultureInfo.InvariantCulture;
            // Each typed table is created and stored in its property inside the array, while
            // Fraksi, Broker and Trade already exist from their property initializers, which run
            // before this body.
            Tables.AddRange(new DataTable[] {
                Client = new ClientDataTable(), Client_Cash = new Client_CashDataTable(),
                Client_Stock = new Client_StockDataTable(), Order = new OrderDataTable(),
                OrderBook = new OrderBookDataTable(), Quote = new QuoteDataTable(), RTUser = new RTUserDataTable(),
                Stock = new StockDataTable(), Board = new BoardDataTable(), Fraksi, Broker, Trade });
        }

        /// <summary>
        /// A table of text columns whose first column is its key.
        /// </summary>
        static DataTable PlainTable(string name, params string[] columns)
        {
            DataTable table = new DataTable(name) { Locale = CultureInfo.InvariantCulture };
            foreach (string column in columns)
                table.Columns.Add(column).DefaultValue = "";
            // With the first column as key, LoadRow finds the existing row by the first field, so
            // a row sent again replaces its values instead of adding a duplicate.
            table.PrimaryKey = new[] { table.Columns[0] };
            return table;
        }

        /// <summary>
        /// The tick-size table: the tick of prices from FromPrice up to the next row's FromPrice.
        /// </summary>
        public DataTable Fraksi { get; } = PlainTable("Fraksi", "FromPrice", "Fraksi");
        public DataTable Broker { get; } = PlainTable("Broker", "BrokerID", "BrokerName");
        /// <summary>
        /// Keyed by TradeID, so a trade sent twice updates one row.
        /// </summary>
        public DataTable Trade { get; } = PlainTable("Trade", "TradeID", "TradeTime", "OrderID", "ClientID", "StockID", "BoardID", "BuySell", "Price", "Lot");

        public ClientDataTable Client { get; }
        public Client_CashDataTable Client_Cash { get; }
        public Client_StockDataTable Client_Stock { get; }
        public OrderDataTable Order { get; }
        public OrderBookDataTable OrderBook { get; }
        public QuoteDataTable Quote { get; }
        public RTUserDataTable RTUser { get; }
        public StockDataTable Stock { get; }
        public BoardDataTable Board { get; }

        /// <summary>
        /// The connections that the heartbeats go out on.
        /// </summary>
        public RTCommunication RTComm { get; set; }
        public IqpCommunication IqpComm { get; set; }

        /// <summary>
        /// The credentials of the user logged on.
        /// </summary>
        public RTLogOnData LoginData { get; } = new RTLogOnData();

        /// <summary>
        /// The size of the stock list, and how much of it has arrived; the next block starts there.
        /// </summary>
        public int TotalSendStock { get; private set; }
        /// <summary>
        /// Settable from outside too; ListEnded sets it to the end of each arriving block.
        /// </summary>
        public int ProgressSendStock { get; set; }

        /// <summary>
        /// Empty until a session frame arrives; SessionChanged is raised after it is updated.
        /// </summary>
        public string Session { get; private set; } = "";

        /// <summary>
        /// Null until the broker-interface reply arrives.
        /// </summary>
        public RTInitBrokerInterfaceData InitBrokerInterfaceData { get; private set; }

        /// <summary>
        /// Every event below is raised from Process or ListEnded, so with a captured context
        /// handlers run on the thread that created the data set.
        /// </summary>
        public event EventHandler<RTLogOnEventArgs> OnLoginData;
        public event EventHandler<RTLogOnDeniedEventArgs> OnLoginDenied;
        public event EventHandler<RTLogOnPinEventArgs> OnLogPinAccepted;
        public event EventHandler<RTLogOnPinDeniedEventArgs> OnLogPinDenied;
        public event EventHandler<RTCheckConnectStatusEventArgs> OnCheckConnectStatusData;
        public event EventHandler<StockDataEventArgs> OnAllStockBlock;
        public event EventHandler<EventArgs> OnRTInitBrokerInterface;
        public event EventHandler<EventArgs> OnRTInitUserData;
        public event EventHandler<EventArgs> SessionChanged;
        public event EventHandler<EventArgs> OnAllClientLastData;
        public event EventHandler<EventArgs> OnAllOrderLastData;
        public event EventHandler<RTOrderSaveEventArgs> OnOrderSaveData;
        public event EventHandler<RTOrderChangedEventArgs> OnRTOrderChangedData;
        public event EventHandler<StockBalanceDataEventArgs> OnStockBalanceLastData;
        public event EventHandler<TradeLimitDataEventArgs> OnTradeLimitLastData;
        public event EventHandler<ClientPositionPorfolioDataEventArgs> OnClientPositionPortfolioData;
        public event EventHandler<ClientPorfolioDetailDataEventArgs> OnClientPortfolioDetailData;
        public event EventHandler<RTClientPortfolioHeaderEventArgs> OnClientPortfolioHeaderData;
        public event EventHandler<CurrentRatioEventArgs> OnCurrentRatio;
        public event EventHandler<PotentialRatioEventArgs> OnPotentialRatio;
        public event EventHandler<EventArgs> OnUpdateClientStock;
        public event EventHandler<QuoteDataEventArgs> OnQuoteDataChanged;
        public event EventHandler<BestQuoteEventArgs> OnBestQuoteDataChanged;
        public event EventHandler<LiveTradeEventArgs> OnOneDataLiveTrade;
        public event EventHandler<Top20DataEventArgs> OnTop20DataChanged;
        public event EventHandler<EventArgs> OnMIAllTradeList;

        /// <summary>
        /// One drain per push; with a context, Post returns at once, and a posted drain may find
        /// the queue already emptied by an earlier one and do nothing.
        /// </summary>
        public void PushCommand(RTData data)
        {
            _commands.Enqueue(data);
            if (_context == null)
                ProcessCommands(null);
            else
                _context.Post(ProcessCommands, null);
        }

        void ProcessCommands(object state)
        {
            // The lock keeps two pushing threads from applying frames at once when there is no
            // context. Monitor locks are re-entrant, so a handler that pushes on the same thread
            // drains the rest of the queue from inside this loop.
            lock (_commands)
            {
                RTData data;
                // Runs until the queue is empty, so frames queued while earlier ones were applied
                // are handled in the same call.
                while (_commands.TryDequeue(out data))
                    Process(data);
            }
        }

        void Process(RTData data)
        {
            switch (data.Kind)
            {
                case RTLogOnAcceptedData.KindCode:
                    OnLoginData?.Invoke(this, new RTLogOnEventArgs(data));
                    break;
                case RTLogOnDeniedData.KindCode:
                    OnLoginDenied?.Invoke(this, new RTLogOnDeniedEventArgs(data));
                    break;
                case RTLogOnPinAcceptedData.KindCode:
                    OnLogPinAccepted?.Invoke(this, new RTLogOnPinEventArgs(data));
                    break;
                case RTLogOnPinDeniedData.KindCode:
                    OnLogPinDenied?.Invoke(this, new RTLogOnPinDeniedEventArgs(data));
                    break;
                case RTCheckConnectStatusData.KindCode:
                    OnCheckConnectStatusData?.Invoke(this, new RTCheckConnectStatusEventArgs(data));
                    break;
                case RTInitBrokerInterfaceData.KindCode:
                    // Stored before the event so handlers can read the reply from the property.
                    InitBrokerInterfaceData = new RTInitBrokerInterfaceData(data);
                    OnRTInitBrokerInterface?.Invoke(this, EventArgs.Empty);
                    break;
                case RTSessionData.KindCode:
                    // Set before SessionChanged so handlers see the new session.
                    Session = new RTSessionData(data).Session;
                    SessionChanged?.Invoke(this, EventArgs.Empty);
                    break;
                case RTClientPortfolioHeaderData.KindCode:
                    OnClientPortfolioHeaderData?.Invoke(this, new RTClientPortfolioHeaderEventArgs(data));
                    break;
                case RTTradeLimitData.KindCode:
                    OnTradeLimitLastData?.Invoke(this, new TradeLimitDataEventArgs(data));
                    break;
                case RTStockBalanceData.KindCode:
                    OnStockBalanceLastData?.Invoke(this, new StockBalanceDataEventArgs(data));
                    break;
                case RTCurrentRatioData.KindCode:
                    OnCurrentRatio?.Invoke(this, new CurrentRatioEventArgs(data));
                    break;
                case RTPotentialRatioData.KindCode:
                    OnPotentialRatio?.Invoke(this, new PotentialRatioEventArgs(data));
                    break;
                case RTOrderSaveData.KindCode:
                    OnOrderSaveData?.Invoke(this, new RTOrderSaveEventArgs(data));
                    break;
                case RTOrderChangedData.KindCode:
                    OnRTOrderChangedData?.Invoke(this, new RTOrderChangedEventArgs(data));
                    break;
                case IqpTop20Data.KindCode:
                    OnTop20DataChanged?.Invoke(this, new Top20DataEventArgs(data));
                    break;
                case IqpLiveTradeData.KindCode:
                    OnOneDataLiveTrade?.Invoke(this, new LiveTradeEventArgs(data));
                    break;
                case RTListEndData.KindCode:
                    // A list end raises the event for a whole batch of rows, after its rows have
                    // been loaded in queue order.
                    ListEnded(new RTListEndData(data));
                    break;
                default:
                    // Any other Kind names a table; a Kind with no table of that name is dropped
                    // without error.
                    DataTable table = Tables.Cast<DataTable>().FirstOrDefault(t => t.TableName == data.Kind);
                    if (table != null)
                        LoadRow(table, data.Fields);
                    break;
            }
        }

        /// <summary>
        /// A row frame updates the row of the same key, or is added. An Order row without a key
        /// takes over the row of its OrderID, or the row AddDataOrder made for its ClientOrderID.
        /// The first OrderBook row of a code replaces the book of that code.
        /// </summary>
        void LoadRow(DataTable table, List<string> fields)
        {
            // Missing trailing fields read as "", and since "" is never written, a short frame
            // leaves those columns unchanged.
            string Field(int index) => index < fields.Count ? fields[index] : "";
            DataRow row = null;
            // Key values are taken from the fields at the key columns' ordinals, so a frame's
            // fields follow the table's column order; Find returns null when no row has that key,
            // and the frame then adds a row.
            if (table.PrimaryKey.Length > 0)
                row = table.Rows.Find(Array.ConvertAll(table.PrimaryKey, column => (object)Field(column.Ordinal)));
            else if (table == Order)
            {
                // Without a key, Order rows are matched here: the first field is the OrderID, and
                // the ClientOrderID is read from its column's position.
                string orderId = Field(0), clientOrderId = Field(Order.Columns["ClientOrderID"].Ordinal);
                // First a row with the same OrderID; failing that, a placeholder from AddDataOrder
                // with OrderID "0" and the same ClientOrderID, which an empty ClientOrderID never
                // matches. Example: placeholder "0"/"4512345600" and a server row
                // "5001"/"4512345600" with no row "5001" yet, so the placeholder is found and
                // overwritten, its OrderID becoming "5001".
                row = Order.FirstOrDefault(o => o.OrderID == orderId)
                    ?? Order.FirstOrDefault(o => o.OrderID == "0" && clientOrderId != "" && o.ClientOrderID == clientOrderId);
            }
            else if (table == OrderBook && _booksLoading.Add(Field(0)))
            {
                // Only the first OrderBook row of a code in a batch gets here, because Add returns
                // false for the rest; ToList takes a copy so rows can be removed while walking it.
                // The rows of the batch are always added, since no OrderBook row is looked up.
                foreach (OrderBookRow level in OrderBook.Where(level => level.StockCode == Field(0)).ToList())
                    OrderBook.Rows.Remove(level);
            }
            // Recorded for the next Quote list end, whether the row is new or updated.
            if (table == Quote)
                _changedQuotes.Add(Field(0));

            // Added only after its fields are filled, so a new row enters the table already
            // holding its key values.
            bool added = row == null;
            if (added)
                row = table.NewRow();
            for (int i = 0; i < fields.Count && i < table.Columns.Count; i++)
            {
                // An empty field keeps the current value, so a frame cannot blank a column; fields
                // past the last column are ignored.
                if (fields[i] != "")
                    row[i] = fields[i];
            }
            if (added)
                table.Rows.Add(row);
        }

        void ListEnded(RTListEndData end)
        {
            switch (end.Table)
            {
                case "Stock":
                    // Info is "version;start;count;total" of the block.
                    int[] block = end.Info.Split(';').Select(int.Parse).ToArray();
                    // Example: Info "1;500;500;1200" is the block from 500 with 500 rows of 1200,
                    // giving ProgressSendStock 1000 and TotalSendStock 1200.
                    ProgressSendStock = block[1] + block[2];
                    TotalSendStock = block[3];
                    OnAllStockBlock?.Invoke(this, new StockDataEventArgs());
                    break;
                case "Client":
                    OnAllClientLastData?.Invoke(this, EventArgs.Empty);
                    break;
                case "Order":
                    OnAllOrderLastData?.Invoke(this, EventArgs.Empty);
                    break;
                case "Client_Cash":
                    // The Client_Cash list end carries the client ID in its Info.
                    OnClientPositionPortfolioData?.Invoke(this, new ClientPositionPorfolioDataEventArgs(end.Info));
                    break;
                case "Client_Stock":
                    // Both events are raised for the one list end, the detail event first.
                    OnClientPortfolioDetailData?.Invoke(this, new ClientPorfolioDetailDataEventArgs());
                    OnUpdateClientStock?.Invoke(this, EventArgs.Empty);
                    break;
                case "RTUser":
                    OnRTInitUserData?.Invoke(this, EventArgs.Empty);
                    break;
                case "Quote":
                    // Copied before clearing, so handlers get this batch's codes and the list is
                    // empty for the next batch.
                    var codes = new List<string>(_changedQuotes);
                    _changedQuotes.Clear();
                    OnQuoteDataChanged?.Invoke(this, new QuoteDataEventArgs(codes));
                    break;
                case "OrderBook":
                    // The OrderBook list end carries the stock code in its Info; removing it lets
                    // the code's next OrderBook row start a new book.
                    _booksLoading.Remove(end.Info);
                    OnBestQuoteDataChanged?.Invoke(this, new BestQuoteEventArgs(end.Info));
                    break;
                case "Trade":
                    OnMIAllTradeList?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }

        public double GetClosePrice(string stockId)
        {
            QuoteRow quote = Quote.FindByCode(stockId);
            // 0 when the code has no Quote row.
            return quote == null ? 0 : quote.ClosePrice;
        }

        /// <summary>
        /// The last price, or the close before any trade.
        /// </summary>
        public double GetMarketPrice(string stockId)
        {
            QuoteRow quote = Quote.FindByCode(stockId);
            // Example: a Quote row with LastTradedPrice 0 and ClosePrice 1500 gives 1500; no Quote
            // row gives 0.
            return quote == null ? 0 : quote.LastTradedPrice > 0 ? quote.LastTradedPrice : quote.ClosePrice;
        }

        public double getLotSize(string stockId)
        {
            StockRow stock = Stock.FindByStockID(stockId);
            // A missing Stock row, an unreadable lot or a lot of 0 all fall back to
            // DefaultLotSize.
            double lot = stock == null ? 0 : Number(stock.Lot);
            return lot > 0 ? lot : DefaultLotSize;
        }

        /// <summary>
        /// The price of the first bid level of the order book.
        /// </summary>
        public double GetQuoteBestBid(string stockId)
        {
            return BestPrice(stockId, "B");
        }

        /// <summary>
        /// The price of the first offer level of the order book.
        /// </summary>
        public double GetQuoteBestOffer(string stockId)
        {
            return BestPrice(stockId, "S");
        }

        double BestPrice(string stockId, string buySell)
        {
            // The first row in table order for the code and side, which after a book reload is the
            // first level the server sent for that side; 0 when there is none or its price does
            // not parse.
            OrderBookRow level = OrderBook.FirstOrDefault(row => row.StockCode == stockId && row.BuySell == buySell);
            return level == null ? 0 : Number(level.Price);
        }

        /// <summary>
        /// Shows a request just sent as an Order row (OrderID "0") until the server's row takes it over.
        /// </summary>
        public void AddDataOrder(RTOrderSaveDataRequest data)
        {
            // Filled from the request's text fields; the numeric columns go through Number, so
            // "1,500" becomes 1500 and an empty field 0.
            OrderRow row = (OrderRow)Order.NewRow();
            row.OrderID = data.OrderId;
            row.ClientOrderID = data.ClientOrderId;
            row.ClientID = data.ClientId;
            row.StockID = data.StockId;
            row.BoardID = data.BoardId;
            row.BuySell = data.BuySell;
            row.OrderStatus = data.OrderStatus;
            row.OrderPrice = Number(data.OrderPrice);
            row.OrderLot = Number(data.OrderLot);
            row.DoneVolume = Number(data.DoneVolume);
            row.EntryTime = data.EntryTime;
            // Added straight to the table rather than through LoadRow, so it stays until a server
            // row with its ClientOrderID takes it over.
            Order.Rows.Add(row);
        }

        /// <summary>
        /// Forgets the data of the user before another logs on; stocks, boards and quotes stay.
        /// </summary>
        public void ClearClientData()
        {
            // Fraksi, Broker and OrderBook are also kept, besides the tables the summary names.
            Client.Clear();
            Client_Cash.Clear();
            Client_Stock.Clear();
            Order.Clear();
            RTUser.Clear();
            Trade.Clear();
        }

        public void SendRTCheckConnectData()
        {
            // RTComm must be set first, as App does at startup, or this throws.
            RTComm.RequestCheckConnectStatus(LoginData.UserId, LoginData.TerminalId);
        }

        public void SendMICheckConnect()
        {
            // Uses IqpComm, which App also sets at startup.
            IqpComm.RequestCheckConnectStatus(LoginData.UserId, LoginData.TerminalId);
        }

        /// <summary>
        /// A number as the requests carry it, such as "1,500,000"; 0 when there is none.
        /// </summary>
        static double Number(string text)
        {
            double value;
            // NumberStyles.Any with the invariant culture accepts "," as the thousands separator
            // and "." as the decimal point; null, "" or any text that does not parse gives 0.
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }
}
