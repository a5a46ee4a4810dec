/*
 * Places orders over the RT channel, then reads the resulting trades back through the client's
 * Intraday web-service calls against the test trading server. xUnit builds a new class instance
 * for each test and disposes it afterwards, so every test gets its own link and server. Orders go
 * through Order, which waits for the order-changed event. JSON posts go through Post, and plain
 * pages are fetched with Reply directly. The static Intraday base addresses are set inside each
 * test before the calls that read them.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using TALRANIA.Net.Wpf;
using TALRANIA.ProtocolFraming.RemoteTrading;
using Xunit;
using static TALRANIA.Tests.ShellTests;
using static TALRANIA.Tests.TradingServerLink;

namespace TALRANIA.Tests
{
    /// <summary>
    /// The client's web-service jobs, through its Intraday code, against the web services of the
    /// trading-server stand-in (data: stubs/TradingServer/TradingServer.xml).
    /// </summary>
    public class WebServiceJobTests : IDisposable
    {
        /// <summary>
        /// Created for each test instance, so each test starts with a fresh server and an empty
        /// trade history. The constructor returns only after the client has joined.
        /// </summary>
        readonly TradingServerLink link = new TradingServerLink();
        /// <summary>
        /// Fixed once in yyyy-MM-dd form. The trades placed here are dated today, so the date
        /// filters use this value to find them.
        /// </summary>
        static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");

        public void Dispose()
        {
            // Closes the socket and, because the link created its own server, that server too.
            link.Dispose();
        }

        /// <summary>
        /// An order of C001 for BBCA (best bid 9550, best offer 9575); returns its status.
        /// </summary>
        string Order(string buySell, string price, string lot)
        {
            // Subscribes before sending so the reply event cannot be missed. Every order goes on
            // board RG for client C001 and stock BBCA, and the test fails after ten seconds
            // without an event.
            return Await<TALRANIA.Net.Data.S21DSet.RTOrderChangedEventArgs>(h => link.Data.OnRTOrderChangedData += h, () => link.Send(new RTOrderSaveDataRequest { OrderId = "0",
                ClientOrderId = "1", BoardId = "RG", BuySell = buySell, StockId = "BBCA", ClientId = "C001", OrderPrice = price, OrderLot = lot, SaveStatus = "O",
                EntryTime = "09:00:00" })).Status;
        }

        T Post<T>(string url, object request)
        {
            // Serializes the request object to JSON and posts it with the S21Key header. Reply
            // waits for the answer and turns it into T.
            return Reply<T>((s, cb) => s.StartRequestJson(url, cb, "POST", JsonConvert.SerializeObject(request), "application/json", "S21Key", "YOUR_API_KEY"));
        }

        [Fact]
        public void TimeAndTradesListsTheStocksTradesNewestFirstByPage()
        {
            // A 10-lot buy at the best offer of 9575 trades at once (status M), giving 1000
            // shares. The 5-lot sell at the best bid of 9550 gives 500 shares.
            Assert.Equal("M", Order("B", "9575", "10"));
            Assert.Equal("M", Order("S", "9550", "5"));
            Intraday.ServerIntraday = link.Server.WebUrl;
            // Offset 0 with limit 1 returns only the newest trade, the 9550 sell. Offset 1 steps
            // back to the earlier 9575 buy.
            var first = Post<Intraday.TradeData[]>(Intraday.ServerIntraday + "StockTradeList", new Intraday.TradeDataRequest { Stock = "BBCA", Date = Today, Offset = 0, Limit = 1, Version = 1 });
            Assert.Equal((9550d, 500d), (first.Single().Price, first.Single().Volume));
            var second = Post<Intraday.TradeData[]>(Intraday.ServerIntraday + "StockTradeList", new Intraday.TradeDataRequest { Stock = "BBCA", Date = Today, Offset = 1, Limit = 1, Version = 1 });
            Assert.Equal((9575d, 1000d), (second.Single().Price, second.Single().Volume));
            // A stock with no trades today returns an empty array, not null.
            Assert.Empty(Post<Intraday.TradeData[]>(Intraday.ServerIntraday + "StockTradeList", new Intraday.TradeDataRequest { Stock = "TLKM", Date = Today, Offset = 0, Limit = 20, Version = 1 }));
        }

        [Fact]
        public void VolumeByPriceSumsTheTradesBySide()
        {
            Order("B", "9575", "10");
            // This 9600 buy meets the resting offer and trades at 9575. Price 9575 therefore
            // gathers two buys: 1000 + 200 = 1200 shares, value 1200 × 9575, frequency 2.
            Order("B", "9600", "2");
            Order("S", "9550", "5");
            var prices = Post<Intraday.TotalTradeAtPrice[]>(link.Server.WebUrl + "TradeVolumeByPrice", new Intraday.TotalTradeAtPriceRequest { StockId = "BBCA", DateFrom = Today, DateTo = Today, Version = 1 });
            Assert.Equal(new[] { 9575d, 9550d }, prices.Select(p => p.Price));
            Assert.Equal((1200d, 1200d * 9575, 2d, 0d), (prices[0].BuyVolume, prices[0].BuyValue, prices[0].BuyFrequency, prices[0].SellVolume));
            // The 5-lot sell is the only trade at 9550: 500 shares sold and none bought.
            Assert.Equal((0d, 500d, 1d), (prices[1].BuyVolume, prices[1].SellVolume, prices[1].SellFrequency));
            // A date range before any trade gives an empty list.
            Assert.Empty(Post<Intraday.TotalTradeAtPrice[]>(link.Server.WebUrl + "TradeVolumeByPrice", new Intraday.TotalTradeAtPriceRequest { StockId = "BBCA", DateFrom = "2000-01-01", DateTo = "2000-01-02", Version = 1 }));
        }

        [Fact]
        public void OrderTrackingShowsWhatStandsAheadAtThePrice()
        {
            // Bids at 9500 sit below the best offer, so they rest unmatched (status O).
            Assert.Equal("O", Order("B", "9500", "7"));
            Assert.Equal("O", Order("B", "9500", "2"));
            Intraday.ServerWebConsole = link.Server.WebUrl;
            // The book's own 30 lots at 9,500 stand first, then the two orders in time order.
            var queue = Intraday.WebConsole_GetOrderTrack("", "BBCA", "B", "9500");
            Assert.Equal(9500d, queue.price);
            // Outstanding is counted in shares, so 7 lots show as 700 and 2 lots as 200.
            Assert.Equal(new[] { ("", 3000d), ("1", 700d), ("2", 200d) }, queue.data.Select(d => (d.orderID, d.outstanding)));
            // Asked by order ID alone, the track lists the book's level and order 1 itself. Order
            // 2, placed later, is left out.
            Assert.Equal(new[] { "", "1" }, Intraday.WebConsole_GetOrderTrack("1", "", "", "").data.Select(d => d.orderID));
            // An unknown order ID gives an empty track.
            Assert.Empty(Intraday.WebConsole_GetOrderTrack("99", "", "", "").data);
        }

        [Fact]
        public void ArapGivesTheDoneTradesBySettlementDay()
        {
            Order("B", "9575", "10");
            Order("S", "9550", "5");
            // The 1-lot bid at 9500 stays open, so it adds nothing to the payable.
            Order("B", "9500", "1");
            var arap = Post<Intraday.Arap>(link.Server.WebUrl + "GetARAP", new { ClientID = "C001" }).result;
            // Buying 1000 at 9575 owes 9,575,000 (AP), and selling 500 at 9550 is owed 4,775,000
            // (AR). Both fall in T3, while T1 and T2 stay zero.
            Assert.Equal(new[] { ("AR", "0", "0", "4775000"), ("AP", "0", "0", "9575000") }, arap.Select(r => (r.ARAP, r.T1, r.T2, r.T3)));
            // T1_Date is today, written as dd/MM/yyyy in the invariant culture.
            Assert.Equal(DateTime.Today.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), arap[0].T1_Date);
            // A client with no trades gets an empty result.
            Assert.Empty(Post<Intraday.Arap>(link.Server.WebUrl + "GetARAP", new { ClientID = "C009" }).result);
        }

        [Fact]
        public void ForgottenUserIdPasswordAndPinAreSentOnlyForMatchingData()
        {
            string service = link.Server.WebUrl + "apihint/service/EFORMService.svc/";
            Assert.True(Post<Intraday.ReplyForgot>(service + "ForgetUserID", new { Email = "demo@example.com", NIK = "3171010101850001", IDCardType = "1", BirthDate = "1985-01-01" }).Success);
            // Changing only the e-mail makes the lookup fail, and the failure carries a message.
            var unknown = Post<Intraday.ReplyForgot>(service + "ForgetUserID", new { Email = "nobody@example.com", NIK = "3171010101850001", IDCardType = "1", BirthDate = "1985-01-01" });
            Assert.False(unknown.Success);
            Assert.NotEmpty(unknown.Message);
            Assert.True(Post<Intraday.ReplyForgot>(service + "ForgetPassword", new { Email = "sales01@example.com", UserID = "SALES01", IDCardType = "2", IDCardNumber = "B1234567", BirthDate = "1990-06-15" }).Success);
            // A birth date one day off is enough to refuse the password reset.
            Assert.False(Post<Intraday.ReplyForgot>(service + "ForgetPassword", new { Email = "sales01@example.com", UserID = "SALES01", IDCardType = "2", IDCardNumber = "B1234567", BirthDate = "1990-06-16" }).Success);
            Assert.True(Post<Intraday.ReplyForgot>(service + "ForgotPIN", new { Email = "demo@example.com", UserID = "DEMO", digest = "", epoch = "0", IDCardType = "1", IDCardNumber = "3171010101850001", BirthDate = "1985-01-01" }).Success);
            // The PIN reset is refused when the user ID does not match the e-mail and card given.
            Assert.False(Post<Intraday.ReplyForgot>(service + "ForgotPIN", new { Email = "demo@example.com", UserID = "SALES01", digest = "", epoch = "0", IDCardType = "1", IDCardNumber = "3171010101850001", BirthDate = "1985-01-01" }).Success);
        }

        [Fact]
        public void ChartPagesNameTheStockWithItsPrices()
        {
            Order("B", "9575", "10");
            // Trimmed because the page paths below begin with a slash.
            Intraday.Url = link.Server.WebUrl.TrimEnd('/');
            string historical = Reply<string>((s, cb) => s.StartRequestPlain(Intraday.Url + "/HTML_EMBED/All/historical.html?StockID=BBCA&UserID=DEMO", cb, "GET", "", "text/html"));
            Assert.Contains("BBCA Bank Central Asia", historical);
            Assert.Contains("Close 9500", historical);
            string intraday = Reply<string>((s, cb) => s.StartRequestPlain(Intraday.Url + "/HTML_EMBED/All/intraday.html?StockID=BBCA&UserID=DEMO", cb, "GET", "", "text/html"));
            // The intraday page shows the trade just made as price x shares.
            Assert.Contains("9575 x 1000", intraday);
        }
    }
}
