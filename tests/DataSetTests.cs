/*
 * Feeds S21DSet hand-built frames through PushCommand and checks the typed tables, lookups and
 * events that result. It then joins a data set to a server socket, and to the trading server that
 * TradingServerLink starts. Frame builds a plain RTData of one kind and its fields, and End closes
 * a list. NewDataSet makes a data set whose events run on the pushing thread, so an assert can
 * follow a push at once. PumpContext gives one test a thread that runs posted work, which shows
 * events reach the context the data set was created on. DataSetLink is a single fixture shared by
 * DataSetConnectionTests, so its data set and handlers outlive each test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TALRANIA.Net.Communication;
using TALRANIA.Net.Data;
using TALRANIA.ProtocolFraming.IqpFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;
using Xunit;

namespace TALRANIA.Tests
{
    public class DataSetTests
    {
        /// <summary>
        /// Fields are appended in the order given, so a field's index in the frame is its position
        /// among the arguments. DataSetConnectionTests reuses this helper to build server replies.
        /// </summary>
        internal static RTData Frame(string kind, params string[] fields)
        {
            var data = new RTData { Kind = kind };
            data.Fields.AddRange(fields);
            return data;
        }

        /// <summary>
        /// A data set made on a thread with no SynchronizationContext, so it raises its events on
        /// the pushing thread (xunit gives its test threads a context of its own).
        /// </summary>
        internal static S21DSet NewDataSet()
        {
            // Saves the caller's context so it can be put back afterwards. The data set keeps
            // whatever context is current when it is built, as
            // EventsAreRaisedOnTheCreatingThreadsContext shows.
            var context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return new S21DSet();
            }
            finally
            {
                // Restored in finally, so the xunit thread gets its own context back even if the
                // constructor throws.
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }

        static RTData End(string table, string info = "")
        {
            // An RTListEndData closes a list of row frames for its table. Info carries what the
            // end reports, such as the progress fields of a Stock block or the code of an
            // OrderBook.
            return new RTListEndData { Table = table, Info = info };
        }

        [Fact]
        public void RowFramesFillTablesBeforeTheirEventIsRaised()
        {
            var ds = NewDataSet();
            string seen = null;
            // The handler reads the table inside the event, so the check proves the rows are
            // stored before OnAllClientLastData fires.
            ds.OnAllClientLastData += (s, e) => seen = ds.Client.FindByClientID("C001").ClientName + "/" + ds.Client.Count;
            ds.PushCommand(Frame("Client", "C001", "Old name", "MARGIN"));
            // A second C001 frame merges into the first row. Its name replaces the old one, its
            // empty third field leaves MARGIN in place, and its fifth field sets NoApprove.
            // CurrentRatio was never sent, so it stays 0.0.
            ds.PushCommand(Frame("Client", "C001", "Budi", "", "1"));
            ds.PushCommand(Frame("Client", "C002", "Sari"));
            // Row frames alone raise nothing; the event waits for the list end.
            Assert.Null(seen);
            ds.PushCommand(End("Client"));
            // The count is two, not three, because the repeated C001 updates its row instead of
            // adding one.
            Assert.Equal("Budi/2", seen);
            var budi = ds.Client.FindByClientID("C001");
            Assert.Equal("MARGIN", budi.ClientCategory);
            Assert.Equal("1", budi.NoApprove);
            Assert.Equal(0.0, budi.CurrentRatio);
            // Looking up an absent key gives null rather than throwing.
            Assert.Null(ds.Client.FindByClientID("C404"));

            string denied = null;
            ds.OnLoginDenied += (s, e) => denied = e.Data.Reason;
            // A frame that is not a row, such as a denied logon, raises its own event at once with
            // no list end.
            ds.PushCommand(new RTLogOnDeniedData { UserId = "U1", Reason = "Password expired" });
            Assert.Equal("Password expired", denied);
        }

        [Fact]
        public void StockListArrivesInBlocksAndSurvivesStockXml()
        {
            var ds = NewDataSet();
            int blocks = 0;
            ds.OnAllStockBlock += (s, e) => blocks++;
            // The lot size sits at index 10 and the exercise price at index 11, which are the
            // fields the later lookups on TLKM read.
            ds.PushCommand(Frame("Stock", "AALI", "Astra Agro", "0", "0", "1", "", "", "", "AGRI", "", "100", "0"));
            ds.PushCommand(Frame("Stock", "BBCA", "Bank Central Asia"));
            // Each Stock list end counts as one block and sets the progress and the total. After
            // this first end the test expects progress 2 of a total of 3.
            ds.PushCommand(End("Stock", "12;0;2;3"));
            Assert.Equal(2, ds.ProgressSendStock);
            Assert.Equal(3, ds.TotalSendStock);
            ds.PushCommand(Frame("Stock", "TLKM", "Telkom", "0", "0", "0", "", "", "", "INFRA", "", "500", "1500.5"));
            ds.PushCommand(End("Stock", "12;2;1;3"));
            Assert.Equal(2, blocks);
            // After the second end, progress reaches the total of 3. The stock loader in
            // TradingServerJobTests stops asking for blocks at this point.
            Assert.Equal(ds.TotalSendStock, ds.ProgressSendStock);

            // Writes the Stock table to an XML file and reads it into a fresh data set, then
            // checks that the typed values and the lot-size lookup survive.
            string file = Path.GetTempFileName();
            ds.Stock.WriteXml(file);
            var loaded = NewDataSet();
            loaded.Stock.ReadXml(file);
            File.Delete(file);
            Assert.Equal(3, loaded.Stock.Count);
            Assert.Equal(1500.5, loaded.Stock.FindByStockID("TLKM").ExercisePrice);
            Assert.Equal(500, loaded.getLotSize("TLKM"));
            // The BBCA frame had no lot-size field, so the lookup falls back to DefaultLotSize.
            Assert.Equal(S21DSet.DefaultLotSize, loaded.getLotSize("BBCA"));
        }

        [Fact]
        public void SelectResultsCastToTypedRows()
        {
            var ds = NewDataSet();
            ds.PushCommand(Frame("Order", "101", "C001", "BBCA", "RG", "B", "O", "9000", "2"));
            ds.PushCommand(Frame("Order", "102", "C001", "TLKM", "RG", "S", "M", "3000", "5"));
            ds.PushCommand(Frame("OrderBook", "BBCA", "B", "3", "10", "9000"));
            ds.PushCommand(Frame("Stock", "BBCA", "Bank Central Asia", "", "", "", "", "", "", "FIN"));

            // Select on a typed table returns typed rows, so the result can be cast straight to
            // OrderRow[]. Only order 101 matches, because order 102 fails both the status term and
            // the price term.
            var open = (S21DSet.OrderRow[])ds.Order.Select("ClientID = 'C001' and OrderStatus in ('O','P','B') and OrderPrice = '9000'");
            Assert.Equal("101", open.Single().OrderID);
            // The as cast gives null if the array is not of the typed row type, so NotNull shows
            // the cast holds for OrderBook as well.
            Assert.NotNull(ds.OrderBook.Select("StockCode='BBCA'") as S21DSet.OrderBookRow[]);
            // An empty match still comes back as a typed array, so this cast does not throw.
            Assert.Empty((S21DSet.StockRow[])ds.Stock.Select("SectorID LIKE '%MINING%'"));
            // Enumerating the typed table yields StockRow values directly.
            foreach (var stock in ds.Stock)
                Assert.Equal("Bank Central Asia", stock.StockName);
        }

        [Fact]
        public void AddDataOrderParsesGroupedNumbersUntilTheServerRowTakesOver()
        {
            var ds = NewDataSet();
            // The lot arrives as "1,500,000" with group separators and is parsed to 1500000.
            // Client order ID 17 is what later ties this row to the server's row.
            ds.AddDataOrder(new RTOrderSaveDataRequest { OrderId = "0", ClientOrderId = "17", ClientId = "C001", StockId = "AALI", BuySell = "8", OrderStatus = "o", OrderPrice = "1", OrderLot = "1,500,000" });
            var local = ds.Order[0];
            Assert.Equal(1500000, local.OrderLot);
            Assert.Equal("o", local.OrderStatus);

            // Builds a 19-field server Order row with only three fields set: order ID at index 0,
            // status at index 5 and client order ID 17 at index 17. The rest become empty strings.
            var row = new string[19];
            row[0] = "5501"; row[5] = "O"; row[17] = "17";
            ds.PushCommand(Frame("Order", row.Select(f => f ?? "").ToArray()));
            // Matched on client order ID 17, the server row updates the local row in place. The
            // count stays 1, and the same object now shows ID 5501 and status O.
            Assert.Equal(1, ds.Order.Count);
            Assert.Equal("5501", local.OrderID);
            Assert.Equal("O", local.OrderStatus);
            // The server row's empty lot field does not overwrite the parsed 1500000.
            Assert.Equal(1500000, local.OrderLot);
        }

        [Fact]
        public void OrderBookFramesReplaceTheBookOfTheirCode()
        {
            var ds = NewDataSet();
            var changed = new List<string>();
            ds.OnBestQuoteDataChanged += (s, e) => changed.Add(e.Code);
            // Runs two rounds, each an offer 25 above the bid followed by an OrderBook end for
            // BBCA. The first round is 9025/9000 and the second 8975/8950.
            foreach (var price in new[] { "9000", "8950" })
            {
                ds.PushCommand(Frame("OrderBook", "BBCA", "S", "1", "4", (double.Parse(price) + 25).ToString()));
                ds.PushCommand(Frame("OrderBook", "BBCA", "B", "2", "7", price));
                ds.PushCommand(End("OrderBook", "BBCA"));
            }
            // Each list end raises one change event, carrying the code.
            Assert.Equal(new[] { "BBCA", "BBCA" }, changed);
            // The book holds two rows, not four, because each end replaces BBCA's earlier book
            // instead of adding to it.
            Assert.Equal(2, ds.OrderBook.Count);
            Assert.Equal(8950, ds.GetQuoteBestBid("BBCA"));
            Assert.Equal(8975, ds.GetQuoteBestOffer("BBCA"));
            // A code with no book gives 0.
            Assert.Equal(0, ds.GetQuoteBestBid("TLKM"));
        }

        [Fact]
        public void MarketPriceIsTheLastTradeOrElseTheClose()
        {
            var ds = NewDataSet();
            // Quote fields run code, name, an empty field, last traded price, then close price.
            ds.PushCommand(Frame("Quote", "BBCA", "Bank Central Asia", "", "9050", "9000"));
            ds.PushCommand(Frame("Quote", "TLKM", "Telkom", "", "0", "3000"));
            Assert.Equal(9050, ds.GetMarketPrice("BBCA"));
            // TLKM's last trade is 0, so its market price falls back to its close of 3000.
            Assert.Equal(3000, ds.GetMarketPrice("TLKM"));
            Assert.Equal(9000, ds.GetClosePrice("BBCA"));
            // A code with no quote gives a close of 0.
            Assert.Equal(0, ds.GetClosePrice("ASII"));
        }

        [Fact]
        public void LiveTradesAndTop20ArriveAsTheirArguments()
        {
            var ds = NewDataSet();
            S21DSet.LiveTradeEventArgs trades = null;
            Top20DataEventArgs top20 = null;
            ds.OnOneDataLiveTrade += (s, e) => trades = e;
            ds.OnTop20DataChanged += (s, e) => top20 = e;
            // One frame holds two trades of seven fields each, with the code first, Change fifth
            // and SellerType last. So TLKM's Change is -10 and its SellerType is D.
            ds.PushCommand(Frame(IqpLiveTradeData.KindCode, "BBCA", "090001", "9000", "500", "25", "D", "F", "TLKM", "090002", "3000", "1000", "-10", "F", "D"));
            // The Top20 frame's first field is the list type as one character. The fields after it
            // are codes, including an empty one.
            ds.PushCommand(Frame(IqpTop20Data.KindCode, ((char)EnumTop20Type.Top_Gainers_goes_1).ToString(), "BBCA", "", "TLKM"));
            Assert.Equal(2, trades.FrameCount);
            Assert.Equal("TLKM", trades.FrameData[1].Code);
            Assert.Equal("-10", trades.FrameData[1].TradeData.Change);
            Assert.Equal("D", trades.FrameData[1].TradeData.SellerType);
            // Top_Gainers_goes_1 cast to a char is reported as the type "+".
            Assert.Equal("+", top20.Top20Type);
            Assert.Equal(new[] { "BBCA", "", "TLKM" }, top20.Top20DataRows.Select(r => r.StockCode));
        }

        [Fact]
        public void EventsAreRaisedOnTheCreatingThreadsContext()
        {
            using (var context = new PumpContext())
            {
                // The data set is built on the pump thread, so it captures PumpContext.
                S21DSet ds = context.Run(() => new S21DSet());
                var raisedOn = new BlockingCollection<int>();
                ds.OnOrderSaveData += (s, e) => raisedOn.Add(Thread.CurrentThread.ManagedThreadId);
                // The push comes from a separate thread, and the handler must not run on it.
                var pusher = new Thread(() => ds.PushCommand(new RTOrderSaveData { OrderID = "1", BuySell = "B" }));
                pusher.Start();
                pusher.Join();
                int thread;
                // The event is posted to the pump rather than raised in place, so the test waits
                // up to five seconds for it.
                Assert.True(raisedOn.TryTake(out thread, 5000));
                Assert.Equal(context.ThreadId, thread);
            }
        }

        /// <summary>
        /// A thread that runs what is posted to its SynchronizationContext, as a UI thread does.
        /// </summary>
        sealed class PumpContext : SynchronizationContext, IDisposable
        {
            /// <summary>
            /// Holds the posted work, which the pump thread runs in order.
            /// </summary>
            readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
            readonly Thread _thread;

            public PumpContext()
            {
                _thread = new Thread(() =>
                {
                    // Installs itself on the pump thread, so anything built there finds this
                    // context current.
                    SetSynchronizationContext(this);
                    // Blocks while the queue is empty, and ends once Dispose completes adding and
                    // the queue drains.
                    foreach (var action in _work.GetConsumingEnumerable())
                        action();
                });
                _thread.Start();
            }

            public int ThreadId { get { return _thread.ManagedThreadId; } }

            public override void Post(SendOrPostCallback d, object state)
            {
                // Post only queues the callback, so the caller returns before it runs on the pump
                // thread.
                _work.Add(() => d(state));
            }

            public T Run<T>(Func<T> func)
            {
                // Runs func on the pump thread and blocks the caller until the result comes back
                // through a one-item collection.
                var result = new BlockingCollection<T>();
                _work.Add(() => result.Add(func()));
                return result.Take();
            }

            public void Dispose()
            {
                // Completing adding lets the consuming loop finish after the queued work, and Join
                // waits for that.
                _work.CompleteAdding();
                _thread.Join();
            }
        }
    }

    /// <summary>
    /// The data set joined to a server through RTCommunication and IqpCommunication, as the program joins them.
    /// </summary>
    public sealed class DataSetLink : IDisposable
    {
        public readonly Link Link = new Link();
        public readonly S21DSet DSet = DataSetTests.NewDataSet();
        public readonly IqpCommunication Iqp = new IqpCommunication();

        public DataSetLink()
        {
            // Both channels get Link's client socket and push what they receive into the same data
            // set. The data set holds both so it can send requests and heartbeats on either one.
            var rt = new RTCommunication();
            rt.Initialize(Link.Client);
            rt.DataQueue = DSet;
            Iqp.Initialize(Link.Client);
            Iqp.DataQueue = DSet;
            DSet.RTComm = rt;
            DSet.IqpComm = Iqp;
        }

        public void Dispose()
        {
            Link.Dispose();
        }
    }

    public class DataSetConnectionTests : IClassFixture<DataSetLink>
    {
        readonly DataSetLink link;

        public DataSetConnectionTests(DataSetLink link)
        {
            this.link = link;
        }

        [Fact]
        public void IqpQuoteReplyUpdatesQuoteAndRaisesQuoteDataChanged()
        {
            var changed = new BlockingCollection<List<string>>();
            // The class fixture is shared, so this handler stays subscribed for the later tests in
            // the class.
            link.DSet.OnQuoteDataChanged += (s, e) => changed.Add(e.CodeList);
            link.Iqp.RequestQuote("BBCA", "RG");
            // The request leaves on the IQP channel. The chunk the server received there is
            // decoded into exactly one frame.
            var request = Frames.Decode(link.Link.ServerIqp.Take()).Single();
            Assert.Equal(IqpQuoteRequest.KindCode, request.Kind);
            Assert.Equal(new[] { "BBCA", "RG" }, request.Fields);

            var framing = new RemoteTradingFraming();
            // The server replies on the IQP channel with a Quote row in RemoteTradingFraming form,
            // then sends a Quote list end, which is what raises the event.
            link.Link.Server.SendDataIqp(framing.CreateFrame(DataSetTests.Frame("Quote", "BBCA", "Bank Central Asia", "", "9050", "9000")));
            link.Link.Server.SendDataIqp(framing.CreateFrame(new RTListEndData { Table = "Quote" }));
            List<string> codes;
            // The reply arrives asynchronously, so the wait allows up to 10 seconds.
            Assert.True(changed.TryTake(out codes, 10000));
            Assert.Equal(new[] { "BBCA" }, codes);
            Assert.Equal(9050, link.DSet.Quote.FindByCode("BBCA").LastTradedPrice);
        }

        [Fact]
        public void HeartbeatsGoOutOnBothChannelsAndTheirReplyIsRaised()
        {
            link.DSet.LoginData.UserId = "U1";
            link.DSet.LoginData.TerminalId = "T1";
            // Both heartbeats carry the UserId and TerminalId set just above, in that field order.
            link.DSet.SendRTCheckConnectData();
            link.DSet.SendMICheckConnect();
            // The same request kind arrives in both the RT inbox and the IQP inbox.
            foreach (var inbox in new[] { link.Link.ServerRt, link.Link.ServerIqp })
            {
                var request = Frames.Decode(inbox.Take()).Single();
                Assert.Equal(RTCheckConnectDataRequest.KindCode, request.Kind);
                Assert.Equal(new[] { "U1", "T1" }, request.Fields);
            }

            var beats = new BlockingCollection<string>();
            link.DSet.OnCheckConnectStatusData += (s, e) => beats.Add(e.Data.UserId);
            // A status reply on the RT channel raises OnCheckConnectStatusData with its UserId.
            link.Link.Server.SendDataRT(new RemoteTradingFraming().CreateFrame(new RTCheckConnectStatusData { UserId = "U1" }));
            string user;
            Assert.True(beats.TryTake(out user, 10000));
            Assert.Equal("U1", user);
        }
    }

    /// <summary>
    /// What the screens read from the data set, requested as App and Login request it, from the stand-in.
    /// </summary>
    public class DataSetJobTests : IDisposable
    {
        readonly TradingServerLink link = new TradingServerLink();

        public void Dispose()
        {
            link.Dispose();
        }

        [Fact]
        public void StockAskedForBringsTheQuoteTheBookReadsAndTheBookTheQuoteReads()
        {
            var closeAtBook = new ConcurrentQueue<double>();
            var bidAtQuote = new ConcurrentQueue<double>();
            // Reads the close each time a book arrives and the best bid each time a quote arrives.
            // This shows each screen finds the other table already filled.
            link.Data.OnBestQuoteDataChanged += (s, e) => closeAtBook.Enqueue(link.Data.GetClosePrice(e.Code));
            link.Data.OnQuoteDataChanged += (s, e) => bidAtQuote.Enqueue(link.Data.GetQuoteBestBid("BBCA"));
            // As App.RequestStockQuote, and so App.RequestOrderbook, sends them.
            link.Iqp.RequestQuote("BBCA", "RG");
            link.Iqp.RequestOrderbook("BBCA");
            link.Iqp.InterestingOnQuote("BBCA");
            link.Iqp.InterestingOnOrderbook("BBCA");
            // The four requests give two quote events and two book events, one from each request
            // and one from each subscription.
            Assert.True(SpinWait.SpinUntil(() => closeAtBook.Count == 2 && bidAtQuote.Count == 2, 10000));
            // Stock Detail and Fast Order read the close when a book comes, Quick Order the best bid when a quote comes.
            Assert.Equal(new[] { 9500d, 9500d }, closeAtBook.ToArray());
            // Only the second bid is asserted, because the first quote event may come before any
            // book has arrived.
            Assert.Equal(9550, bidAtQuote.ToArray()[1]);
        }

        [Fact]
        public void BoardListRequestedAtLogonFillsTheBoardPickers()
        {
            link.Rt.RequestAllBoard();
            // Waits on the table itself rather than an event, until three boards have come back.
            Assert.True(SpinWait.SpinUntil(() => link.Data.Board.Count == 3, 10000));
            Assert.NotNull(link.Data.Board.FindByBoardID("TN"));
        }

        [Fact]
        public void OrderRowsGiveTheColumnsTheWithdrawAndExerciseGridsBind()
        {
            var order = new RTOrderSaveDataRequest { OrderId = "0", ClientOrderId = "1", BoardId = "RG", BuySell = "B", StockId = "BBCA",
                ClientId = "C001", OrderPrice = "9500", OrderLot = "10", OrderStatus = "o", SaveStatus = "O", UserId = "DEMO" };
            // Sends a new order and waits for the saved reply before reading the grid row.
            TradingServerLink.Await<RTOrderSaveEventArgs>(h => link.Data.OnOrderSaveData += h, () => link.Send(order));
            var row = new System.Data.DataView(link.Data.Order)[0];
            // 10 lots give a Volume of 1000 at 100 shares a lot. RemLot is still 10 and
            // Done_Amount is 0, because nothing has matched.
            Assert.Equal(("O", 9500d, 10d, 1000d, 10d, 0d), (row["Status"], row["Price"], row["Lot"], row["Volume"], row["RemLot"], row["Done_Amount"]));
            Assert.Equal(row["EntryTime"], row["Time"]);
            // ClientName is an empty string, not DBNull, when no Client row is loaded.
            Assert.Equal("", row["ClientName"]);
        }
    }
}
