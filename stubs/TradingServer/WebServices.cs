// The trading-server stand-in's web services, in place of the broker's (which cannot be had): the
// intraday trade list and volume by price, the order queue, AR/AP, forgotten user ID, password and
// PIN, and the two chart pages, each answered from the stand-in's data and its trades, in the JSON
// shapes that the client's Intraday classes read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.Stubs
{
    public partial class TradingServer
    {
        HttpListener _web;

        /// <summary>
        /// The base address of the web services ("http://127.0.0.1:port/"), or null when they are not served.
        /// </summary>
        public string WebUrl { get; private set; }

        /// <summary>
        /// Answers the web services at http://127.0.0.1:<paramref name="port"/>/ on a thread of their own.
        /// </summary>
        void ServeWeb(int port)
        {
            WebUrl = "http://127.0.0.1:" + port + "/";
            _web = new HttpListener();
            _web.Prefixes.Add(WebUrl);
            _web.Start();
            new Thread(() =>
            {
                while (_web.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = _web.GetContext();
                    }
                    catch (Exception)
                    {
                        break;
                    }
                    Answer(context);
                }
            }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath, body = new StreamReader(context.Request.InputStream).ReadToEnd();
            JObject request = body.StartsWith("{") ? JObject.Parse(body) : new JObject();
            string Field(string name) => (string)request[name] ?? context.Request.QueryString[name] ?? "";
            object reply;
            lock (_orders)
            {
                string service = path.Substring(path.LastIndexOf('/') + 1);
                switch (service)
                {
                    case "StockTradeList":
                        reply = Trades(Field("Stock"), Field("Date"), Field("Date")).Reverse()
                            .Skip((int)request["Offset"]).Take((int)request["Limit"])
                            .Select(t => new { Time = t.At.ToString("HH:mm:ss"), t.Price, Volume = Shares(t.Order) });
                        break;
                    case "TradeVolumeByPrice":
                        reply = Trades(Field("StockId"), Field("DateFrom"), Field("DateTo")).GroupBy(t => t.Price).OrderByDescending(g => g.Key).Select(g => new
                        {
                            Price = g.Key,
                            BuyVolume = g.Where(t => t.Order.BuySell == "B").Sum(t => Shares(t.Order)),
                            BuyValue = g.Where(t => t.Order.BuySell == "B").Sum(t => Shares(t.Order) * t.Price),
                            BuyFrequency = g.Count(t => t.Order.BuySell == "B"),
                            SellVolume = g.Where(t => t.Order.BuySell == "S").Sum(t => Shares(t.Order)),
                            SellValue = g.Where(t => t.Order.BuySell == "S").Sum(t => Shares(t.Order) * t.Price),
                            SellFrequency = g.Count(t => t.Order.BuySell == "S"),
                        });
                        break;
                    case "OrderTrack":
                        reply = OrderTrack(Field("MarketOrderID"), Field("Stock"), Field("Side"), Num(Field("Price")));
                        break;
                    case "GetARAP":
                        reply = Arap(Field("ClientID"));
                        break;
                    case "ForgetUserID":
                        XElement user = Forgotten(Field("Email"), Field("IDCardType"), Field("NIK"), Field("BirthDate"), null);
                        reply = new { Success = user != null, Message = user == null ? "No user has that e-mail, ID card and birth date" : "User ID sent to " + A(user, "email") };
                        break;
                    case "ForgetPassword":
                    case "ForgotPIN":
                        user = Forgotten(Field("Email"), Field("IDCardType"), Field("IDCardNumber"), Field("BirthDate"), Field("UserID"));
                        reply = new { Success = user != null, Message = user == null ? "No user " + Field("UserID") + " has that e-mail, ID card and birth date"
                            : (service == "ForgotPIN" ? "PIN" : "Password") + " reset sent to " + A(user, "email") };
                        break;
                    case "historical.html":
                    case "intraday.html":
                        reply = Chart(Stock(Field("StockID")), service == "intraday.html");
                        break;
                    default:
                        reply = null;
                        break;
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply as string ?? JsonConvert.SerializeObject(reply));
            context.Response.StatusCode = reply == null ? 404 : 200;
            context.Response.ContentType = reply is string ? "text/html; charset=utf-8" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// The trades of a stock from one day to another (yyyy-MM-dd). A right's trade list is asked
        /// for with "TN" after its code.
        /// </summary>
        IEnumerable<Trade> Trades(string stock, string from, string to)
        {
            if (Stock(stock) == null && stock.EndsWith("TN"))
                stock = stock.Substring(0, stock.Length - 2);
            return _trades.Where(t => t.Order.StockId == stock && string.CompareOrdinal(t.At.ToString("yyyy-MM-dd"), from) >= 0
                && string.CompareOrdinal(t.At.ToString("yyyy-MM-dd"), to) <= 0);
        }

        /// <summary>
        /// The queue at a price of a stock's book, in time order: the market's orders of the level
        /// first (as one row), then the open orders. Asked for by an order, the queue at its price up
        /// to it: what stands ahead of it.
        /// </summary>
        object OrderTrack(string marketOrderId, string stock, string side, double price)
        {
            RTOrderSaveDataRequest order = marketOrderId == "" ? null : Order(marketOrderId);
            if (marketOrderId != "")
            {
                if (order?.OrderStatus != "O")
                    return new { price = 0, data = new object[0] };
                stock = order.StockId;
                side = order.BuySell;
                price = Num(order.OrderPrice);
            }
            var queue = _orders.Where(o => o.OrderStatus == "O" && o.StockId == stock && o.BuySell == side && InBook(o) && Num(o.OrderPrice) == price).ToList();
            double market = Levels(stock).Where(l => l.Item1 == side && l.Item2 == price).Sum(l => l.Item4) - queue.Sum(o => Num(o.OrderLot));
            if (order != null)
                queue = queue.Take(queue.IndexOf(order) + 1).ToList();
            var rows = queue.Select(o => new { orderID = o.OrderId, volume = Shares(o), outstanding = Shares(o), orderTime = o.EntryTime, investorType = "D" }).ToList();
            if (market > 0)
                rows.Insert(0, new { orderID = "", volume = market * N(Stock(stock), "lot"), outstanding = market * N(Stock(stock), "lot"), orderTime = "", investorType = "" });
            return new { price, data = rows };
        }

        /// <summary>
        /// A client's payables (its buys) and receivables (its sells) by settlement day, two working
        /// days after the trade: T1 today, T2 and T3 the next two working days.
        /// </summary>
        object Arap(string clientId)
        {
            var days = new List<DateTime> { DateTime.Today };
            while (days.Count < 3)
                days.Add(WorkingDays(days.Last(), 1));
            object Row(string arap, string buySell)
            {
                string[] due = days.Select(day => S(_trades.Where(t => t.Order.ClientId == clientId && t.Order.BuySell == buySell && WorkingDays(t.At.Date, 2) == day)
                    .Sum(t => Shares(t.Order) * t.Price))).ToArray();
                string[] dates = days.Select(day => day.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)).ToArray();
                return new { ClientID = clientId, ARAP = arap, T1 = due[0], T2 = due[1], T3 = due[2], T1_Date = dates[0], T2_Date = dates[1], T3_Date = dates[2] };
            }
            return new { result = Client(clientId) == null ? new object[0] : new[] { Row("AR", "S"), Row("AP", "B") } };
        }

        static DateTime WorkingDays(DateTime day, int count)
        {
            while (count > 0)
            {
                day = day.AddDays(1);
                if (day.DayOfWeek != DayOfWeek.Saturday && day.DayOfWeek != DayOfWeek.Sunday)
                    count--;
            }
            return day;
        }

        /// <summary>
        /// The user whose e-mail, ID card and birth date (and user ID, when one is given) these are.
        /// </summary>
        XElement Forgotten(string email, string idCardType, string idCard, string birthDate, string userId)
        {
            return _data.Elements("User").FirstOrDefault(u => email != "" && string.Equals(A(u, "email"), email, StringComparison.OrdinalIgnoreCase)
                && A(u, "idCardType") == idCardType && A(u, "idCard") == idCard && A(u, "birthDate") == birthDate
                && (userId == null || string.Equals(A(u, "id"), userId, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// A plain page naming the stock with its prices (the day's, or its trades of today).
        /// </summary>
        string Chart(XElement s, bool intraday)
        {
            if (s == null)
                return "<html><body><p>Unknown stock</p></body></html>";
            var lines = new List<string> { "Open " + S(Price(s, "open")), "High " + S(Price(s, "high")), "Low " + S(Price(s, "low")), "Close " + S(Price(s, "close")), "Last " + S(Price(s, "last")) };
            if (intraday)
                lines.AddRange(Trades(A(s, "id"), DateTime.Today.ToString("yyyy-MM-dd"), DateTime.Today.ToString("yyyy-MM-dd"))
                    .Select(t => t.At.ToString("HH:mm:ss") + " " + S(t.Price) + " x " + S(Shares(t.Order))));
            return "<html><body><h1>" + WebUtility.HtmlEncode(A(s, "id") + " " + A(s, "name")) + "</h1><p>"
                + string.Join("<br>", lines.Select(WebUtility.HtmlEncode)) + "</p></body></html>";
        }
    }
}
