// A stand-in for the broker's trading server, which cannot be had here. It answers the client's RT
// and IQP requests from the data in TradingServer.xml and from the orders it has received, kept in
// memory. A new order that reaches the best opposite price of its stock's book is matched there;
// other orders stay open until amended or withdrawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;
using TALRANIA.ProtocolFraming.IqpFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;
using TALRANIA.SecureMultiSocket;

namespace TALRANIA.Stubs
{
    public partial class TradingServer : IDisposable
    {
        readonly XElement _data;
        readonly List<XElement> _stocks;
        readonly List<RTOrderSaveDataRequest> _orders = new List<RTOrderSaveDataRequest>();
        readonly List<Trade> _trades = new List<Trade>();

        /// <summary>
        /// Listens at <paramref name="port"/> (0: a free one) with the data of the file at <paramref name="dataPath"/>,
        /// and answers the web services at <paramref name="webPort"/> (0: none).
        /// </summary>
        public TradingServer(int port, string dataPath, int webPort = 0)
        {
            _data = XElement.Load(dataPath);
            _stocks = _data.Elements("Stock").ToList();
            foreach (XElement range in _data.Elements("Stocks"))
            {
                for (int i = 0; i < N(range, "count"); i++)
                {
                    var stock = new XElement(range) { Name = "Stock" };
                    stock.SetAttributeValue("id", A(range, "prefix") + i.ToString("000"));
                    _stocks.Add(stock);
                }
            }
            Listener = new SecureServer(IPAddress.Loopback, port);
            Listener.OnNewClient += OnNewClient;
            if (webPort > 0)
                ServeWeb(webPort);
        }

        /// <summary>
        /// Its OnNewClient is raised once the stand-in listens to the new client.
        /// </summary>
        public SecureServer Listener { get; }

        public void Dispose()
        {
            Listener.Dispose();
            _web?.Close();
        }

        /// <summary>
        /// TradingServer.exe [port, default 10000] [data file, default TradingServer.xml beside it] [web port, default 8080] [redis host:port, default 127.0.0.1:6379]
        /// </summary>
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 10000;
            string path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TradingServer.xml");
            using (var server = new TradingServer(port, path, args.Length > 2 ? int.Parse(args[2]) : 8080))
            using (server.FeedRedis(args.Length > 3 ? args[3] : "127.0.0.1:6379"))
            {
                Console.WriteLine("Trading-server stand-in listening at port " + server.Listener.Port + " with " + path + ", web services at " + server.WebUrl + "; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// A matched order and the price it was done at.
        /// </summary>
        class Trade
        {
            public string Id;
            public DateTime At;
            public RTOrderSaveDataRequest Order;
            public double Price;
        }

        /// <summary>
        /// The user logged on through one client connection.
        /// </summary>
        class Session
        {
            public string UserId = "";
        }

        void OnNewClient(object sender, NewClientEventArgs e)
        {
            var socket = (SecureServerSocket)e.Client;
            var session = new Session();
            RemoteTradingFraming rt = Framing(request => Send(socket.SendDataRT, AnswerRT(session, request)));
            RemoteTradingFraming iqp = Framing(request => Send(socket.SendDataIqp, AnswerIqp(request)));
            socket.OnReceiveDataRT += (s, r) => Feed(rt, r);
            socket.OnReceiveDataIqp += (s, r) => Feed(iqp, r);
        }

        static RemoteTradingFraming Framing(Action<RTData> onRequest)
        {
            var framing = new RemoteTradingFraming();
            framing.OnNewFrame += (s, e) => onRequest((RTData)e.Data);
            framing.InitStateMachine();
            framing.ResetStateMachine();
            return framing;
        }

        static void Feed(RemoteTradingFraming framing, ReceiveEventArgs e)
        {
            foreach (byte b in e.ReceivedData)
                framing.ProcessStream((char)b);
        }

        /// <summary>
        /// The frames of a reply go out together, in one packet.
        /// </summary>
        static void Send(Action<byte[]> send, List<RTData> replies)
        {
            var framing = new RemoteTradingFraming();
            if (replies.Count > 0)
                send(replies.SelectMany(reply => framing.CreateFrame(reply)).ToArray());
        }

        List<RTData> AnswerRT(Session session, RTData request)
        {
            lock (_orders)
            {
                var replies = new List<RTData>();
                switch (request.Kind)
                {
                    case RTLogOnData.KindCode:
                        var logon = new RTLogOnData(request);
                        XElement user = User(logon.UserId);
                        if (user == null || A(user, "password") != logon.Password || A(user, "expired") == "1")
                        {
                            replies.Add(new RTLogOnDeniedData { UserId = logon.UserId, Reason = user == null ? "Unknown user ID"
                                : A(user, "password") != logon.Password ? "Wrong password" : "Password expired; change it" });
                            break;
                        }
                        session.UserId = A(user, "id");
                        replies.Add(new RTLogOnAcceptedData { UserId = session.UserId });
                        replies.Add(new RTSessionData { Session = A(_data, "session") });
                        break;
                    case RTLogOnPin.KindCode:
                        var pin = new RTLogOnPin(request);
                        user = User(pin.UserId);
                        if (user != null && A(user, "pin") == pin.PIN)
                            replies.Add(new RTLogOnPinAcceptedData { UserId = pin.UserId, Reason = "PIN accepted" });
                        else
                            replies.Add(new RTLogOnPinDeniedData { UserId = pin.UserId, Reason = "Wrong PIN" });
                        break;
                    case RTChangePasswordDataRequest.KindCode:
                        var password = new RTChangePasswordDataRequest(request);
                        if (Change(password.UserId, "password", password.OldPassword, password.NewPassword))
                            User(password.UserId).SetAttributeValue("expired", null);
                        break;
                    case RTChangePINDataRequest.KindCode:
                        var newPin = new RTChangePINDataRequest(request);
                        Change(newPin.UserId, "pin", newPin.OldPIN, newPin.NewPIN);
                        break;
                    case RTCheckConnectDataRequest.KindCode:
                        // The session goes out with each heartbeat too, so that a main window opened after the logon shows it.
                        replies = AnswerIqp(request);
                        replies.Add(new RTSessionData { Session = A(_data, "session") });
                        break;
                    case RTAllStockDataRequest.KindCode:
                        // "version" for all stocks, or "version;start;count" for a block of them.
                        string[] block = new RTAllStockDataRequest(request).VersionRevision.Split(';');
                        int start = block.Length > 2 ? (int)Num(block[1]) : 0;
                        List<XElement> stocks = _stocks.Skip(start).Take(block.Length > 2 ? (int)Num(block[2]) : _stocks.Count).ToList();
                        replies.AddRange(stocks.Select(s => Row("Stock", A(s, "id"), A(s, "name"), "0", "0", A(s, "margin"), "", "", "",
                            A(s, "sector"), A(s, "board"), A(s, "lot"), A(s, "exercise"))));
                        replies.Add(End("Stock", block[0] + ";" + start + ";" + stocks.Count + ";" + _stocks.Count));
                        break;
                    case RTAllBoardDataRequest.KindCode:
                        replies.AddRange(_data.Elements("Board").Select(b => Row("Board", A(b, "id"))));
                        replies.Add(End("Board", ""));
                        break;
                    case RTAllBrokerDataRequest.KindCode:
                        replies.AddRange(_data.Elements("Broker").Select(b => Row("Broker", A(b, "id"), A(b, "name"))));
                        replies.Add(End("Broker", ""));
                        break;
                    case RTPriceFraksiRequest.KindCode:
                        replies.AddRange(_data.Elements("Fraksi").Select(f => Row("Fraksi", A(f, "from"), A(f, "tick"))));
                        replies.Add(End("Fraksi", ""));
                        break;
                    case RTAllClientDataRequest.KindCode:
                        replies.AddRange(Clients(new RTAllClientDataRequest(request).UserId).Select(c => Row("Client",
                            A(c, "id"), A(c, "name"), A(c, "category"), "0", "0", "0", A(c, "marginRatio"))));
                        replies.Add(End("Client", ""));
                        break;
                    case RTClientARAPDataRequest.KindCode:
                        foreach (XElement client in Clients(new RTClientARAPDataRequest(request).UserId))
                            replies.AddRange(Cash(client));
                        break;
                    case RTClientPositionPortfolioDataRequest.KindCode:
                        var position = new RTClientPositionPortfolioDataRequest(request);
                        foreach (XElement client in position.ClientId == "" ? Clients(position.UserId) : Clients(position.UserId).Where(c => A(c, "id") == position.ClientId))
                            replies.AddRange(Cash(client));
                        break;
                    case RTClientPortfolioDetailDataRequest.KindCode:
                        string clientId = new RTClientPortfolioDetailDataRequest(request).ClientId;
                        foreach (XElement holding in Client(clientId)?.Elements("Holding") ?? Enumerable.Empty<XElement>())
                        {
                            XElement stock = Stock(A(holding, "stock"));
                            double shares = N(holding, "shares"), cost = shares * N(holding, "price"), market = shares * Price(stock, "last");
                            replies.Add(Row("Client_Stock", clientId, A(stock, "id"), A(stock, "name"), N(holding, "price"), shares / N(stock, "lot"),
                                shares, shares, market, cost, market - cost, market));
                        }
                        replies.Add(End("Client_Stock", clientId));
                        break;
                    case RTClientPortfolioHeaderDataRequest.KindCode:
                        XElement header = Client(new RTClientPortfolioHeaderDataRequest(request).ClientId);
                        if (header != null)
                            replies.Add(new RTClientPortfolioHeaderData { ClientId = A(header, "id"), BankID1 = A(header, "bank"), BankAccountNo1 = A(header, "account"),
                                Phone = A(header, "phone"), Email = A(header, "email"), Address = A(header, "address"), ComplianceID = A(header, "sid"), KSEISubAccountNo = A(header, "sre"),
                                SalesId = A(header, "sales") });
                        break;
                    case RTTradeLimitDataRequest.KindCode:
                        var limit = new RTTradeLimitDataRequest(request);
                        replies.Add(new RTTradeLimitData { ClientID = limit.ClientId, StockId = limit.StockID, TradeLimit = S(TradeLimit(Client(limit.ClientId))) });
                        break;
                    case RTUserTradeLimitDataRequest.KindCode:
                        string userId = new RTUserTradeLimitDataRequest(request).UserId;
                        replies.Add(new RTTradeLimitData { ClientID = userId, StockId = "", TradeLimit = S(Clients(userId).Sum(TradeLimit)) });
                        break;
                    case RTStockBalanceDataRequest.KindCode:
                        var balance = new RTStockBalanceDataRequest(request);
                        replies.Add(new RTStockBalanceData { ClientID = balance.ClientId, StockID = balance.StockId, Balance = S(Balance(balance.ClientId, balance.StockId)) });
                        break;
                    case RTInitBrokerInterfaceDataRequest.KindCode:
                        user = User(session.UserId);
                        if (user != null)
                            replies.Add(Row("RTUser", new[] { session.UserId }.Concat(new[] { "AsController", "AsDealer", "AsSales", "AsClient",
                                "OrderEntryBuy", "OrderEntrySell", "AmmendOrderBuy", "WithdrawOrder" }.Select(r => A(user, "rights").Split(' ').Contains(r) ? "1" : "0")).ToArray()));
                        replies.Add(End("RTUser", ""));
                        replies.Add(new RTInitBrokerInterfaceData { DefaultMaxOrderLot = A(_data, "defaultMaxOrderLot") });
                        break;
                    case RTConfirmIPORequest.KindCode:
                        string orderId = new RTConfirmIPORequest(request).OrderID;
                        RTOrderSaveDataRequest ipo = Order(orderId);
                        replies.Add(ipo == null ? Changed(new RTOrderSaveDataRequest { OrderId = orderId }, "R", "Unknown order") : Changed(ipo, ipo.OrderStatus, "IPO confirmed"));
                        break;
                    case RTAllOrderDataRequest.KindCode:
                        // All orders of the user's clients, or the one of OrderId.
                        var all = new RTAllOrderDataRequest(request);
                        string owner = new[] { all.ControllerId, all.DealerId, all.SalesId, all.ClientId, session.UserId }.FirstOrDefault(id => id != "") ?? "";
                        var clients = new HashSet<string>(Clients(owner).Select(c => A(c, "id"))) { owner };
                        replies.AddRange(_orders.Where(o => clients.Contains(o.ClientId) && (all.OrderId == "" || all.OrderId == "0" || all.OrderId == o.OrderId)).Select(OrderRow));
                        replies.Add(End("Order", ""));
                        break;
                    case RTCurrentRatioDataRequest.KindCode:
                        string ratioClient = new RTCurrentRatioDataRequest(request).ClientId;
                        replies.Add(new RTCurrentRatioData { ClientID = ratioClient, ClientRatio = Ratio(Client(ratioClient), 0) });
                        break;
                    case RTPotentialRatioDataRequest.KindCode:
                        var potential = new RTPotentialRatioDataRequest(request);
                        replies.Add(new RTPotentialRatioData { ClientID = potential.ClientId, PotentialRatio = Ratio(Client(potential.ClientId), Num(potential.Price)) });
                        break;
                    case RTAllTradeDataRequest.KindCode:
                        // The trades of the user's clients after FromTradeId.
                        var trades = new RTAllTradeDataRequest(request);
                        var traders = new HashSet<string>(Clients(trades.UserId).Select(c => A(c, "id")));
                        replies.AddRange(_trades.Where(t => traders.Contains(t.Order.ClientId) && Num(t.Id) > Num(trades.FromTradeId)).Select(t => Row("Trade",
                            t.Id, t.At.ToString("HH:mm:ss"), t.Order.OrderId, t.Order.ClientId, t.Order.StockId, t.Order.BoardId, t.Order.BuySell, t.Price, Num(t.Order.OrderLot))));
                        replies.Add(End("Trade", ""));
                        break;
                    case RTEtfOrderDataRequest.KindCode:
                        // Subscriptions and redemptions, like smart orders, are taken without checks.
                        var etf = new RTEtfOrderDataRequest(request);
                        replies.Add(new RTOrderSaveData { OrderID = etf.Type + "-" + etf.StockId, BuySell = etf.Type == "Subscribe" ? "B" : "S" });
                        break;
                    case RTSmartOrderDataRequest.KindCode:
                        var smart = new RTSmartOrderDataRequest(request);
                        replies.Add(new RTOrderSaveData { OrderID = smart.ClientOrderId, BuySell = smart.BuySell });
                        break;
                    case RTOrderSaveDataRequest.KindCode:
                        SaveOrder(new RTOrderSaveDataRequest(request), replies);
                        break;
                    case RTOrderWithdrawData.KindCode:
                        SaveOrder(new RTOrderSaveDataRequest { OrderId = new RTOrderWithdrawData(request).OrderId, SaveStatus = "W" }, replies);
                        break;
                }
                return replies;
            }
        }

        List<RTData> AnswerIqp(RTData request)
        {
            lock (_orders)
            {
                var replies = new List<RTData>();
                switch (request.Kind)
                {
                    case RTCheckConnectDataRequest.KindCode:
                        var check = new RTCheckConnectDataRequest(request);
                        replies.Add(new RTCheckConnectStatusData { UserId = check.UserId, TerminalId = check.TerminalId });
                        break;
                    case IqpQuoteRequest.KindCode:
                        Quote(new IqpQuoteRequest(request).Code, replies);
                        break;
                    case IqpOrderBookRequest.KindCode:
                        Book(new IqpOrderBookRequest(request).Code, replies);
                        break;
                    case IqpInterestRequest.KindCode:
                        // Interest is answered once, with the current quote, book or trades.
                        var interest = new IqpInterestRequest(request);
                        if (interest.Interest != "1")
                            break;
                        if (interest.Subject == IqpInterestRequest.SubjectQuote)
                            Quote(interest.Code, replies);
                        else if (interest.Subject == IqpInterestRequest.SubjectOrderBook)
                            Book(interest.Code, replies);
                        else
                        {
                            // Each traded stock's last trade, of its average size in whole lots, in shares.
                            var trades = new IqpLiveTradeData();
                            foreach (XElement s in _stocks.Where(s => N(s, "freq") > 0))
                                trades.Fields.AddRange(new[] { A(s, "id"), DateTime.Now.ToString("HHmmss"), S(Price(s, "last")),
                                    S(Math.Round(N(s, "volume") / N(s, "freq") / N(s, "lot")) * N(s, "lot")), S(Price(s, "last") - Price(s, "close")), "D", "D" });
                            replies.Add(trades);
                        }
                        break;
                    case IqpTop20Request.KindCode:
                        string type = new IqpTop20Request(request).Top20Type;
                        Func<XElement, double> rank = type == "+" ? s => Change(s) : type == "-" ? s => -Change(s) : type == "O" ? s => N(s, "volume")
                            : type == "Q" || type == "A" ? s => N(s, "freq") : (Func<XElement, double>)(s => N(s, "value"));
                        var top = new IqpTop20Data { Top20Type = type };
                        top.Fields.AddRange(_stocks.OrderByDescending(rank).Take(20).Select(s => A(s, "id")));
                        replies.Add(top);
                        break;
                }
                return replies;
            }
        }

        /// <summary>
        /// A new order (OrderId "0") is rejected over its limit or balance, matched when it reaches the
        /// best opposite price of its book, or open. The id of an open order with SaveStatus "W"
        /// withdraws it; with another SaveStatus it amends its price and lot.
        /// </summary>
        void SaveOrder(RTOrderSaveDataRequest request, List<RTData> replies)
        {
            bool isNew = request.OrderId == "" || request.OrderId == "0";
            RTOrderSaveDataRequest order = isNew ? request : Order(request.OrderId);
            if (order == null)
                replies.Add(Changed(request, "R", "Unknown order"));
            else if (isNew)
            {
                order.OrderId = (_orders.Count + 1).ToString();
                XElement client = Client(order.ClientId), stock = Stock(order.StockId);
                string reason = client == null ? "Unknown client" : stock == null ? "Unknown stock"
                    : order.BuySell != "S" && Amount(order) > TradeLimit(client) ? "Over trade limit"
                    : (order.BuySell == "S" || order.BuySell == "7") && Shares(order) > Balance(order.ClientId, order.StockId) ? "Over stock balance" : null;
                double done = reason == null ? MatchPrice(order) : 0;
                order.OrderStatus = reason != null ? "R" : done > 0 ? "M" : "O";
                _orders.Add(order);
                if (done > 0)
                    Settle(order, done);
                replies.Add(OrderRow(order));
                if (reason == null)
                    replies.Add(new RTOrderSaveData { OrderID = order.OrderId, BuySell = order.BuySell });
                replies.Add(Changed(order, order.OrderStatus, reason ?? (done > 0 ? "Matched at " + S(done) : "Open")));
            }
            else if (order.OrderStatus != "O")
                replies.Add(Changed(order, "R", "Order is not open"));
            else if (request.SaveStatus == "W")
            {
                order.OrderStatus = "W";
                replies.Add(OrderRow(order));
                replies.Add(new RTOrderSaveData { OrderID = order.OrderId, BuySell = order.BuySell });
                replies.Add(Changed(order, "W", "Withdrawn"));
            }
            else
            {
                order.OrderPrice = request.OrderPrice;
                order.OrderLot = request.OrderLot;
                replies.Add(OrderRow(order));
                replies.Add(new RTOrderSaveData { OrderID = order.OrderId, BuySell = order.BuySell });
                replies.Add(Changed(order, "A", "Amended"));
            }
            Publish(order?.StockId);
        }

        /// <summary>
        /// The best opposite price of the order's book when a buy or sell of the regular market
        /// reaches it, else 0.
        /// </summary>
        double MatchPrice(RTOrderSaveDataRequest o)
        {
            if (!InBook(o))
                return 0;
            double best = Levels(o.StockId).Where(l => l.Item1 != o.BuySell).Select(l => l.Item2).FirstOrDefault(), price = Num(o.OrderPrice);
            return best > 0 && (o.BuySell == "B" ? price >= best : price <= best) ? best : 0;
        }

        /// <summary>
        /// Keeps the trade of a matched order; the client's holding and cash follow it.
        /// </summary>
        void Settle(RTOrderSaveDataRequest o, double price)
        {
            _trades.Add(new Trade { Id = (_trades.Count + 1).ToString(), At = DateTime.Now, Order = o, Price = price });
            XElement client = Client(o.ClientId), holding = client.Elements("Holding").FirstOrDefault(h => A(h, "stock") == o.StockId);
            if (holding == null)
                client.Add(holding = new XElement("Holding", new XAttribute("stock", o.StockId), new XAttribute("shares", 0), new XAttribute("price", 0)));
            double held = N(holding, "shares"), shares = Shares(o) * (o.BuySell == "B" ? 1 : -1);
            if (shares > 0)
                holding.SetAttributeValue("price", S((held * N(holding, "price") + shares * price) / (held + shares)));
            holding.SetAttributeValue("shares", S(held + shares));
            if (held + shares == 0)
                holding.Remove();
            client.SetAttributeValue("cash", S(N(client, "cash") - shares * price));
        }

        /// <summary>
        /// Buys and sells of the regular market stand in the book; exercises, cash withdrawals and
        /// the NG board's advertisements do not.
        /// </summary>
        static bool InBook(RTOrderSaveDataRequest o)
        {
            return (o.BuySell == "B" || o.BuySell == "S") && o.BoardId != "NG";
        }

        RTData OrderRow(RTOrderSaveDataRequest o)
        {
            double lot = Num(o.OrderLot), left = o.OrderStatus == "O" ? lot : 0, done = o.OrderStatus == "M" ? lot : 0;
            return Row("Order", o.OrderId, o.ClientId, o.StockId, o.BoardId, o.BuySell, o.OrderStatus, Num(o.OrderPrice), lot, Shares(o), done > 0 ? Shares(o) : 0, done,
                left, left > 0 ? Shares(o) : 0, Amount(o), o.EntryTime, o.OrderId, "", o.ClientOrderId);
        }

        static RTData Changed(RTOrderSaveDataRequest o, string status, string note)
        {
            return new RTOrderChangedData { OrderID = o.OrderId, ClientID = o.ClientId, BuySell = o.BuySell, Status = status, Note = note,
                Stock = o.StockId, Price = S(Num(o.OrderPrice)), OrderLot = S(Num(o.OrderLot)) };
        }

        /// <summary>
        /// The cash of a client: AC the cash, Bid and Offer its open buy and sell orders, Blocked its
        /// open cash withdrawals (BuySell "8"), CreditLimit its limit.
        /// </summary>
        IEnumerable<RTData> Cash(XElement client)
        {
            string id = A(client, "id");
            yield return Row("Client_Cash", id, N(client, "cash"), 0, 0, 0, 0, Open(id, "B", "7"), Open(id, "S"), 0, 0, Open(id, "8"), 0, A(client, "limit"));
            yield return End("Client_Cash", id);
        }

        /// <summary>
        /// Cash and limit less the open buys, exercises and cash withdrawals.
        /// </summary>
        double TradeLimit(XElement client)
        {
            string id = A(client, "id");
            return client == null ? 0 : N(client, "cash") + N(client, "limit") - Open(id, "B", "7", "8");
        }

        /// <summary>
        /// The credit a client uses (its open buys, exercises and cash withdrawals, and <paramref name="extra"/>,
        /// beyond its cash) over the market value of its holdings.
        /// </summary>
        string Ratio(XElement client, double extra)
        {
            double value = client?.Elements("Holding").Sum(h => N(h, "shares") * Price(Stock(A(h, "stock")), "last")) ?? 0;
            double loan = Math.Max(0, Open(A(client, "id"), "B", "7", "8") + extra - N(client, "cash"));
            return (value > 0 ? loan / value : 0).ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The shares held less those of the open sells and exercises.
        /// </summary>
        double Balance(string clientId, string stockId)
        {
            XElement holding = Client(clientId)?.Elements("Holding").FirstOrDefault(h => A(h, "stock") == stockId);
            return (holding == null ? 0 : N(holding, "shares"))
                - _orders.Where(o => o.OrderStatus == "O" && o.ClientId == clientId && o.StockId == stockId && (o.BuySell == "S" || o.BuySell == "7")).Sum(Shares);
        }

        double Open(string clientId, params string[] buySell)
        {
            return _orders.Where(o => o.OrderStatus == "O" && o.ClientId == clientId && buySell.Contains(o.BuySell)).Sum(Amount);
        }

        /// <summary>
        /// A cash withdrawal's lot is its amount, an exercise's (BuySell "7") and an advertisement's
        /// (board NG) are shares; other lots are of the stock's lot size.
        /// </summary>
        double Shares(RTOrderSaveDataRequest o)
        {
            return Num(o.OrderLot) * (o.BuySell == "8" || o.BuySell == "7" || o.BoardId == "NG" ? 1 : N(Stock(o.StockId), "lot"));
        }

        double Amount(RTOrderSaveDataRequest o)
        {
            return Num(o.OrderPrice) * Shares(o);
        }

        /// <summary>
        /// An index's quote from its data and the stocks' totals, or a stock's from its prices.
        /// </summary>
        void Quote(string code, List<RTData> replies)
        {
            XElement index = _data.Elements("Index").FirstOrDefault(i => A(i, "id") == code), s = Stock(code);
            if (index != null)
                replies.Add(Row("Quote", code, A(index, "name"), "", 0, 0, 0, 0, 0, 0, 0, 0, _stocks.Sum(t => N(t, "value")), _stocks.Sum(t => N(t, "volume")),
                    _stocks.Sum(t => N(t, "freq")), N(index, "last"), N(index, "open"), N(index, "high"), N(index, "low"), N(index, "close"), N(index, "last") - N(index, "close")));
            else if (s != null)
                replies.Add(Row("Quote", code, A(s, "name"), "", Price(s, "last"), Price(s, "close"), Price(s, "open"), Price(s, "high"), Price(s, "low"),
                    N(s, "volume") > 0 ? N(s, "value") / N(s, "volume") : Price(s, "last"), Price(s, "last") - Price(s, "close"), Change(s), N(s, "value"), N(s, "volume"), N(s, "freq")));
            replies.Add(End("Quote", code));
        }

        /// <summary>
        /// The book of a stock as levels (side "B" or "S", price, number of orders, lots), best first:
        /// five bid levels from the last price down and five offer levels above it, a tick apart, with
        /// the open orders of the regular market (not the NG board's advertisements) added at their prices.
        /// </summary>
        List<Tuple<string, double, double, double>> Levels(string code)
        {
            XElement s = Stock(code);
            var levels = new Dictionary<Tuple<string, double>, double[]>();
            void Add(string side, double price, double number, double lot)
            {
                double[] level;
                if (!levels.TryGetValue(Tuple.Create(side, price), out level))
                    levels.Add(Tuple.Create(side, price), level = new double[2]);
                level[0] += number;
                level[1] += lot;
            }
            if (s != null)
            {
                double last = Price(s, "last"), tick = Tick(last);
                for (int i = 0; i < 5; i++)
                {
                    if (last - i * tick > 0)
                        Add("B", last - i * tick, i + 1, 10 * (i + 1));
                    Add("S", last + (i + 1) * tick, i + 1, 10 * (i + 1));
                }
                foreach (RTOrderSaveDataRequest o in _orders.Where(o => o.OrderStatus == "O" && o.StockId == code && InBook(o)))
                    Add(o.BuySell, Num(o.OrderPrice), 1, Num(o.OrderLot));
            }
            return levels.OrderBy(l => l.Key.Item1).ThenBy(l => l.Key.Item1 == "B" ? -l.Key.Item2 : l.Key.Item2)
                .Select(l => Tuple.Create(l.Key.Item1, l.Key.Item2, l.Value[0], l.Value[1])).ToList();
        }

        void Book(string code, List<RTData> replies)
        {
            replies.AddRange(Levels(code).Select(l => Row("OrderBook", code, l.Item1, l.Item3, l.Item4, l.Item2)));
            replies.Add(End("OrderBook", code));
        }

        double Tick(double price)
        {
            return _data.Elements("Fraksi").Where(f => N(f, "from") <= price).Select(f => N(f, "tick")).LastOrDefault();
        }

        static double Change(XElement s)
        {
            return Price(s, "close") > 0 ? (Price(s, "last") - Price(s, "close")) / Price(s, "close") * 100 : 0;
        }

        /// <summary>
        /// A price of a stock; one it does not give is its close.
        /// </summary>
        static double Price(XElement s, string name)
        {
            return s.Attribute(name) == null ? N(s, "close") : N(s, name);
        }

        bool Change(string userId, string attribute, string oldValue, string newValue)
        {
            XElement user = User(userId);
            if (user == null || A(user, attribute) != oldValue)
                return false;
            user.SetAttributeValue(attribute, newValue);
            return true;
        }

        XElement User(string id)
        {
            return _data.Elements("User").FirstOrDefault(u => string.Equals(A(u, "id"), id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The clients of a user, or the client of that id.
        /// </summary>
        IEnumerable<XElement> Clients(string userId)
        {
            XElement user = User(userId);
            return user == null ? _data.Elements("Client").Where(c => A(c, "id") == userId) : A(user, "clients").Split(' ').Select(Client).Where(c => c != null);
        }

        XElement Client(string id)
        {
            return _data.Elements("Client").FirstOrDefault(c => A(c, "id") == id);
        }

        XElement Stock(string id)
        {
            return _stocks.FirstOrDefault(s => A(s, "id") == id);
        }

        RTOrderSaveDataRequest Order(string id)
        {
            return _orders.FirstOrDefault(o => o.OrderId == id);
        }

        /// <summary>
        /// A row of the client's table <paramref name="table"/>: its column values in column order.
        /// </summary>
        static RTData Row(string table, params object[] values)
        {
            var row = new RTData { Kind = table };
            row.Fields.AddRange(values.Select(v => v is double ? S((double)v) : v is int ? S((int)v) : (string)v));
            return row;
        }

        static RTData End(string table, string info)
        {
            return new RTListEndData { Table = table, Info = info };
        }

        static string A(XElement e, string name)
        {
            return (string)e?.Attribute(name) ?? "";
        }

        static double N(XElement e, string name)
        {
            return Num(A(e, name));
        }

        /// <summary>
        /// A number as the requests carry it, such as "1,500,000"; 0 when there is none.
        /// </summary>
        static double Num(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        static string S(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
