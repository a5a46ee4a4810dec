/*
 * Runs the client's jobs end to end against the trading server that TradingServerLink starts.
 * These cover logon, password and PIN changes, the stock list, orders with their amend, withdraw
 * and matching, portfolio queries, quotes, books, live trades and the books written to Redis.
 * xunit builds a new instance for each test, so every test gets its own link and data set and
 * disposes them afterwards. Await, imported statically, subscribes a handler, runs a send and
 * returns the event args that arrive. Logon and Buy build the requests most tests repeat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TALRANIA.Net.Data;
using TALRANIA.Net.Wpf;
using TALRANIA.ProtocolFraming.RemoteTrading;
using Xunit;
using static TALRANIA.Tests.TradingServerLink;

namespace TALRANIA.Tests
{
    /// <summary>
    /// The client's jobs against the trading-server stand-in (data: stubs/TradingServer/TradingServer.xml).
    /// </summary>
    public class TradingServerJobTests : IDisposable
    {
        readonly TradingServerLink link = new TradingServerLink();

        S21DSet Data { get { return link.Data; } }

        public void Dispose()
        {
            link.Dispose();
        }

        static RTLogOnData Logon(string password)
        {
            return new RTLogOnData { UserId = "DEMO", Password = password, TerminalId = "127.0.0.1|TEST^", TradingChannel = "1", Version = "1.0.0.0" };
        }

        static RTOrderSaveDataRequest Buy(string orderId, string price, string lot)
        {
            // Order ID "0" makes a new order with SaveStatus O, and any other ID amends that order
            // with SaveStatus A. Price and lot are strings, so a caller may pass grouped numbers
            // such as 9,500.
            return new RTOrderSaveDataRequest { OrderId = orderId, ClientOrderId = "1", BoardId = "RG", BuySell = "B", StockId = "BBCA",
                ClientId = "C001", OrderPrice = price, OrderLot = lot, OrderStatus = "o", SaveStatus = orderId == "0" ? "O" : "A", UserId = "DEMO" };
        }

        [Fact]
        public void LoginIsAcceptedAndAWrongPasswordDeniedWithItsReason()
        {
            // A wrong password is denied, then the right one is accepted on the same connection.
            var denied = Await<RTLogOnDeniedEventArgs>(h => Data.OnLoginDenied += h, () => link.Send(Logon("guess")));
            Assert.Equal("Wrong password", denied.Data.Reason);
            var accepted = Await<RTLogOnEventArgs>(h => Data.OnLoginData += h, () => link.Send(Logon("demo123")));
            Assert.Equal("DEMO", accepted.Data.UserId);
        }

        [Fact]
        public void StockListLoadsInBlocksOf300UntilComplete()
        {
            // As the login window does: each block that arrives asks for the next one.
            int blocks = 0;
            var complete = new ManualResetEventSlim();
            // Each block asks for the next one, starting from ProgressSendStock, until progress
            // reaches the total.
            Data.OnAllStockBlock += (s, e) =>
            {
                blocks++;
                if (Data.ProgressSendStock < Data.TotalSendStock)
                    link.Rt.RequestAllStock(12, Data.ProgressSendStock.ToString(), "300");
                else
                    complete.Set();
            };
            // Asks for the first 300 stocks, starting at position 0.
            link.Rt.RequestAllStock(12, "0", "300");
            Assert.True(complete.Wait(10000), "stock list incomplete");
            // This is ceiling division: a total of 650 would need (650 + 299) / 300 = 3 blocks.
            Assert.Equal((Data.TotalSendStock + 299) / 300, blocks);
            // More than one block shows the paging actually ran.
            Assert.True(blocks > 1);
            Assert.Equal(Data.TotalSendStock, Data.Stock.Count);
            Assert.Equal("100", Data.Stock.FindByStockID("BBCA").Lot);
        }

        [Fact]
        public void BuyOrderSavedShowsInOrderAndRaisesTheOrderEvents()
        {
            var order = Buy("0", "9,500", "10");
            // The order is added locally first, so the server's reply must update that row instead
            // of adding a second one.
            Data.AddDataOrder(order);
            S21DSet.RTOrderChangedEventArgs changed = null;
            Data.OnRTOrderChangedData += (s, e) => changed = e;
            var saved = Await<RTOrderSaveEventArgs>(h => Data.OnOrderSaveData += h, () => link.Send(order));
            var row = Data.Order.Single();
            Assert.Equal(saved.OrderID, row.OrderID);
            Assert.Equal("O", row.OrderStatus);
            // The price 9,500 parses to 9500; times 10 lots times BBCA's 100 shares a lot gives
            // 9,500,000.
            Assert.Equal(9500 * 10 * 100, row.Amount);
            // OnRTOrderChangedData may arrive after the saved reply, so the test polls for it.
            Assert.True(SpinWait.SpinUntil(() => changed != null, 10000));
            Assert.Equal("O", changed.Status);
        }

        [Fact]
        public void AmendAndWithdrawChangeTheOrder()
        {
            // A new order's ID comes from its order-changed event and is reused to amend and then
            // withdraw it.
            string id = Await<S21DSet.RTOrderChangedEventArgs>(h => Data.OnRTOrderChangedData += h, () => link.Send(Buy("0", "9500", "10"))).OrderID;
            // Quick Order rebuilds its list on the order-saved reply, which amend and withdraw get too.
            var amended = Await<RTOrderSaveEventArgs>(h => Data.OnOrderSaveData += h, () => link.Send(Buy(id, "9450", "5")));
            Assert.Equal(id, amended.OrderID);
            Assert.Equal(9450, Data.Order.Single().OrderPrice);
            Assert.Equal(5, Data.Order.Single().OrderLot);
            var withdrawn = Await<S21DSet.RTOrderChangedEventArgs>(h => Data.OnRTOrderChangedData += h,
                () => link.Send(new RTOrderWithdrawData { OrderId = id, Status = "O", UserId = "DEMO", TerminalId = "T1" }));
            Assert.Equal("W", withdrawn.Status);
            Assert.Equal("W", Data.Order.Single().OrderStatus);
        }

        [Fact]
        public void BuyReachingTheBestOfferIsMatchedIntoTheTradeListHoldingAndCash()
        {
            // 9600 reaches the best offer of 9575, so the order matches in full at once.
            var matched = Await<S21DSet.RTOrderChangedEventArgs>(h => Data.OnRTOrderChangedData += h, () => link.Send(Buy("0", "9600", "10")));
            Assert.Equal("M", matched.Status);
            Assert.Equal(10, Data.Order.Single().DoneLot);
            Await<EventArgs>(h => Data.OnMIAllTradeList += h, () => link.Send(new RTAllTradeDataRequest { UserId = "DEMO", FromTradeId = "0" }));
            var trade = Data.Trade.Rows.Cast<System.Data.DataRow>().Single();
            // The trade is recorded at the offer price of 9575, not at the order's 9600.
            Assert.Equal(new object[] { matched.OrderID, "C001", "BBCA", "B", "9575", "10" }, new[] { "OrderID", "ClientID", "StockID", "BuySell", "Price", "Lot" }.Select(c => trade[c]));
            Await<ClientPositionPorfolioDataEventArgs>(h => Data.OnClientPositionPortfolioData += h,
                () => link.Rt.RequestClientPositionPortfolio("", "DEMO", "0", "0", "0", "1", "1", "C001", ""));
            // 10 lots of 100 shares at 9575 cost 9,575,000. Taken from the starting 50,000,000,
            // that leaves 40,425,000.
            Assert.Equal(50000000 - 9575 * 1000, Data.Client_Cash.FindByClientID("C001").AC);
            Await<ClientPorfolioDetailDataEventArgs>(h => Data.OnClientPortfolioDetailData += h, () => link.Rt.RequestClientPortfolioDetail(DateTime.Today, "C001"));
            // 6000 is the 5000 shares held before plus the 1000 just bought.
            Assert.Equal(6000, Data.Client_Stock.FindByClientIDStockID("C001", "BBCA").NetBalance);
            // A buy below the best offer stays open.
            Assert.Equal("O", Await<S21DSet.RTOrderChangedEventArgs>(h => Data.OnRTOrderChangedData += h, () => link.Send(Buy("0", "9550", "10"))).Status);
        }

        [Fact]
        public void OrderListArrivesForTheUserTheRequestNamesOnAConnectionNotLoggedOn()
        {
            Await<RTOrderSaveEventArgs>(h => Data.OnOrderSaveData += h, () => link.Send(Buy("0", "9500", "10")));
            // Opens a second link to the same server and sends no logon on it.
            using (var reconnected = new TradingServerLink(link.Server))
            {
                // The request itself names the user, so the order saved through the first link
                // comes back without a logon.
                Await<EventArgs>(h => reconnected.Data.OnAllOrderLastData += h, () => reconnected.Rt.RequestAllOrder("DEMO", 4));
                Assert.Equal("BBCA", reconnected.Data.Order.Single().StockID);
            }
        }

        [Fact]
        public void ExerciseAndAdvertisementOrdersCountShares()
        {
            // In these orders OrderLot holds shares, not lots.
            RTOrderSaveDataRequest Order(string buySell, string stock, string board, string price, string shares) => new RTOrderSaveDataRequest { OrderId = "0",
                ClientOrderId = "1", BoardId = board, BuySell = buySell, StockId = stock, ClientId = "C001", OrderPrice = price, OrderLot = shares, SaveStatus = "O" };
            // The buy/sell code 7 on BBRI-R opens with 2000 shares.
            Assert.Equal("O", Await<S21DSet.RTOrderChangedEventArgs>(h => Data.OnRTOrderChangedData += h, () => link.Send(Order("7", "BBRI-R", "RG", "3500", "2000"))).Status);
            Assert.Equal("O", Await<S21DSet.RTOrderChangedEventArgs>(h => Data.OnRTOrderChangedData += h, () => link.Send(Order("S", "BBCA", "NG", "9500", "5000"))).Status);
            // Selling all 5000 shares on NG opens, and the balance left is 0. One more share then
            // exceeds it and is refused with this note.
            Assert.Equal("Over stock balance", Await<S21DSet.RTOrderChangedEventArgs>(h => Data.OnRTOrderChangedData += h, () => link.Send(Order("S", "BBCA", "NG", "9500", "1"))).Note);
        }

        [Fact]
        public void AccountInfoShowsTheClientsSidAndSre()
        {
            var header = Await<RTClientPortfolioHeaderEventArgs>(h => Data.OnClientPortfolioHeaderData += h,
                () => link.Send(new RTClientPortfolioHeaderDataRequest { ClientId = "C001" }));
            Assert.Equal("IDD010100001", header.Data.ComplianceID);
            Assert.Equal("XA0010001", header.Data.KSEISubAccountNo);
        }

        [Fact]
        public void HeartbeatBringsTheMarketSession()
        {
            // The heartbeat reply updates Session and raises SessionChanged.
            Await<EventArgs>(h => Data.SessionChanged += h, () => link.Rt.RequestCheckConnectStatus("DEMO", "T1"));
            Assert.Equal("Session 1", Data.Session);
        }

        [Fact]
        public void LiveTradeTapeCarriesHhmmssTimeAndVolumeInShares()
        {
            // Subscribing to live trades brings a tape, and the BBCA entry is checked.
            var tape = Await<S21DSet.LiveTradeEventArgs>(h => Data.OnOneDataLiveTrade += h, () => link.Iqp.InterestingLivetrade());
            var bbca = tape.FrameData.Single(f => f.Code == "BBCA").TradeData;
            // Six digits as hhmmss; the pattern allows hours 00 to 29.
            Assert.Matches("^[0-2][0-9][0-5][0-9][0-5][0-9]$", bbca.Time);
            // 2800 is a count of shares, not lots.
            Assert.Equal("2800", bbca.Volume);
        }

        [Fact]
        public void TradeLimitStockBalanceCashAndPortfolioArriveForAClient()
        {
            // Uses client C002, unlike the other requests, which ask about C001.
            var limit = Await<TradeLimitDataEventArgs>(h => Data.OnTradeLimitLastData += h, () => link.Rt.RequestTradeLimitClient("C002", "1", "BBCA", "RG"));
            Assert.Equal("300000000", limit.TradeLimit);
            var balance = Await<StockBalanceDataEventArgs>(h => Data.OnStockBalanceLastData += h, () => link.Rt.RequestStockBalanceClient("C001", "BBCA", "RG"));
            Assert.Equal("5000", balance.Balance);
            var cash = Await<ClientPositionPorfolioDataEventArgs>(h => Data.OnClientPositionPortfolioData += h,
                () => link.Rt.RequestClientPositionPortfolio("", "DEMO", "0", "0", "0", "1", "1", "C001", ""));
            Assert.Equal("C001", cash.ClientID);
            // With no trade made in this test, the cash AC is the 50,000,000 starting figure.
            Assert.Equal(50000000, Data.Client_Cash.FindByClientID("C001").AC);
            Await<ClientPorfolioDetailDataEventArgs>(h => Data.OnClientPortfolioDetailData += h, () => link.Rt.RequestClientPortfolioDetail(DateTime.Today, "C001"));
            var bbca = Data.Client_Stock.FindByClientIDStockID("C001", "BBCA");
            // 5000 shares at 100 a lot make 50 lots.
            Assert.Equal(50, bbca.NetBalanceInLot);
            // 5000 shares times market 9550 less 9000 gives 5000 × 550 = 2,750,000.
            Assert.Equal(5000 * (9550 - 9000), bbca.Unrealized);
        }

        [Fact]
        public void ExpiredPasswordIsDeniedSoUntilChanged()
        {
            var logon = new RTLogOnData { UserId = "OLDPASS", Password = "old123", TerminalId = "T1", TradingChannel = "1", Version = "1.0.0.0" };
            // Lower-cased so the check does not depend on the reason's casing.
            string reason = Await<RTLogOnDeniedEventArgs>(h => Data.OnLoginDenied += h, () => link.Send(logon)).Data.Reason.ToLower();
            Assert.True(reason.Contains("expired") && reason.Contains("password"), reason);
            // Sent without waiting for a reply; the next logon follows it on the same connection.
            link.Send(new RTChangePasswordDataRequest(new RTData()) { UserId = "OLDPASS", OldPassword = "old123", NewPassword = "new456" });
            logon.Password = "new456";
            Await<RTLogOnEventArgs>(h => Data.OnLoginData += h, () => link.Send(logon));
        }

        [Fact]
        public void ChangedPasswordAndPinLogOn()
        {
            // Both changes are sent before logging on, and the PIN changes to 2468.
            link.Send(new RTChangePasswordDataRequest(new RTData()) { UserId = "DEMO", OldPassword = "demo123", NewPassword = "n3w" });
            link.Send(new RTChangePINDataRequest(new RTData()) { UserId = "DEMO", OldPIN = "123456", NewPIN = "2468" });
            Await<RTLogOnEventArgs>(h => Data.OnLoginData += h, () => link.Send(Logon("n3w")));
            // After the change the old PIN is denied and the new one is accepted.
            var denied = Await<RTLogOnPinDeniedEventArgs>(h => Data.OnLogPinDenied += h, () => link.Send(new RTLogOnPin { UserId = "DEMO", PIN = "123456" }));
            Assert.Equal("Wrong PIN", denied.Data.Reason);
            var accepted = Await<RTLogOnPinEventArgs>(h => Data.OnLogPinAccepted += h, () => link.Send(new RTLogOnPin { UserId = "DEMO", PIN = "2468" }));
            Assert.Equal("DEMO", accepted.Data.UserId);
        }

        [Fact]
        public void QuoteAndOrderBookArriveForAStock()
        {
            // A quote request raises one change, for BBCA. The market price 9550 is its last trade
            // and 9500 is its close.
            var quote = Await<QuoteDataEventArgs>(h => Data.OnQuoteDataChanged += h, () => link.Iqp.RequestQuote("BBCA", "RG"));
            Assert.Equal(new[] { "BBCA" }, quote.CodeList);
            Assert.Equal(9550, Data.GetMarketPrice("BBCA"));
            Assert.Equal(9500, Data.GetClosePrice("BBCA"));
            // The book gives a best bid of 9550 and a best offer of 9575, the levels the matching
            // test trades against.
            var book = Await<BestQuoteEventArgs>(h => Data.OnBestQuoteDataChanged += h, () => link.Iqp.RequestOrderbook("BBCA"));
            Assert.Equal("BBCA", book.Code);
            Assert.Equal(9550, Data.GetQuoteBestBid("BBCA"));
            Assert.Equal(9575, Data.GetQuoteBestOffer("BBCA"));
        }

        /// <summary>Needs redis-server on 127.0.0.1:6379 (.ci/run starts it).</summary>
        [Fact]
        public void BooksAreWrittenIntoRedisAsTheRedisScreensParseThemAndANewBidPricePublished()
        {
            // The server feeds Redis for the scope of this using block.
            using (link.Server.FeedRedis("127.0.0.1:6379"))
            using (var rd = new Redis("127.0.0.1", 6379))
            {
                bool ok = false;
                string err = "";
                // PRICE last|open|high|low|close, BID and OFFER price;lot;freq best first, MCAP last|value|volume
                // (orderbookredis.xaml.cs); ETFBID and ETFOFFER "0:iNAV" and "baskets:price" (OrderBookEtfLayout.xaml.cs).
                var expected = new Dictionary<string, string>
                {
                    ["PRICE|BBCA"] = "9550|9525|9600|9450|9500",
                    ["BID|BBCA"] = "9550;10;1|9525;20;2|9500;30;3|9475;40;4|9450;50;5",
                    ["OFFER|BBCA"] = "9575;10;1|9600;20;2|9625;30;3|9650;40;4|9675;50;5",
                    ["MCAP|BBCA"] = "9550|573000000000|60000000",
                    ["PRICE|TLKM"] = "3620|3610|3650|3580|3600",
                    ["BID|TLKM"] = "3620;10;1|3610;20;2|3600;30;3|3590;40;4|3580;50;5",
                    ["OFFER|TLKM"] = "3630;10;1|3640;20;2|3650;30;3|3660;40;4|3670;50;5",
                    ["MCAP|TLKM"] = "3620|325000000000|90000000",
                    ["BID|BBRI-RTN"] = "120;10;1|119;20;2|118;30;3|117;40;4|116;50;5",
                    ["ETFBID|XIIT"] = "0:521.37|1:520|2:515|3:515|4:510|5:510",
                    ["ETFOFFER|XIIT"] = "0:521.37|1:525|2:530|3:530|4:535|5:535",
                };
                // Each key's stored string must match exactly, including level order and
                // separators.
                foreach (KeyValuePair<string, string> key in expected)
                    Assert.Equal(key.Value, rd.Get(key.Key, ref ok, ref err));
                Assert.Contains("ETFBID|XIIT", rd.Keys("ETFBID|*", ref ok, ref err));

                var published = new BlockingCollection<string>();
                // Subscribes before the order is sent, so the publish that the order causes is not
                // missed.
                rd.Subscribe("BID|BBCA OFFER|BBCA", ref ok, ref err, (k, v) => published.Add(k + "=" + v));
                Assert.True(ok, err);
                // 9560 is above the best bid of 9550 but below the best offer of 9575, so it rests
                // as the new best bid.
                link.Send(Buy("0", "9560", "10"));
                Assert.True(published.TryTake(out string message, 10000), "nothing published");
                // The new level leads the BID string and the five earlier levels follow, six
                // levels in all.
                Assert.Equal("BID|BBCA=9560;10;1|9550;10;1|9525;20;2|9500;30;3|9475;40;4|9450;50;5", message);
            }
        }
    }
}
