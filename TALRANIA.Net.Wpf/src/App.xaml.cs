/*
 * The WPF application class, holding program-wide state in static members that the windows share.
 * OnStartup wires everything in order: settings, the local folder and the saved order activity,
 * then the data set on the UI thread, one socket shared by the RT and IQP communication objects
 * that both push into the data set, the connection, a watch timer and the Login window. The timer
 * polls ProgramState and closes, stops the socket and exits or restarts once it turns to eStStop.
 * The static helpers build and send RT order requests and subscribe to IQP data. They also apply
 * price and lot rules from the Fraksi, Stock and Quote tables and read and write the settings and
 * files in the per-user folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json;
using TALRANIA.Net.Communication;
using TALRANIA.Net.Data;
using TALRANIA.ProtocolFraming.IqpFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;
using TALRANIA.SecureMultiSocket;
using Settings = TALRANIA.Net.Wpf.Properties.Settings;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Creates the data set and the connections, joins them, connects to the server chosen by
    /// Settings.ServerPos and shows Login. The program stops, or starts again, when ProgramState
    /// turns to eStStop.
    /// </summary>
    public partial class App : Application
    {
        public enum eLogonState { eStLogoff, eStLogin }
        public enum eProgramState { eStStart, eStRun, eStStop }

        /// <summary>
        /// Entries of the order and user activity lists; the order list is read back from JSON at
        /// startup.
        /// </summary>
        public class Activity
        {
            /// <summary>
            /// Used when Json.NET rebuilds the list from the saved file.
            /// </summary>
            public Activity()
            {
            }

            public Activity(string activity, string type)
            {
                // The time is fixed when the entry is made, as day-month-year text.
                Time = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                Description = activity;
                Type = type;
            }

            public string Time { get; set; }
            public string Description { get; set; }
            public string Type { get; set; }
        }

        public static class IdleTimeDetector
        {
            [StructLayout(LayoutKind.Sequential)]
            struct LASTINPUTINFO
            {
                public uint cbSize;
                public uint dwTime;
            }

            [DllImport("user32.dll")]
            static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

            public class IdleTimeInfo
            {
                public TimeSpan IdleTime { get; set; }
            }

            public static IdleTimeInfo GetIdleTimeInfo()
            {
                // GetLastInputInfo requires cbSize to hold the structure's size before the call.
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
                GetLastInputInfo(ref info);
                // Both counts are milliseconds since boot; the unchecked unsigned subtraction
                // still gives the right gap after TickCount wraps. Example: TickCount 5000 and
                // last input at 2000 give 3 seconds.
                return new IdleTimeInfo { IdleTime = TimeSpan.FromMilliseconds(unchecked((uint)Environment.TickCount - info.dwTime)) };
            }
        }

        /// <summary>
        /// These four are set once in OnStartup before the Login window opens.
        /// </summary>
        public static S21DSet DSetTALRANIA;
        public static SecureClientSocket AllComm;
        public static RTCommunication RTradeComm;
        public static IqpCommunication IqpInfoComm;

        public static string ServerStatus = "";
        public static string ServerUrl, ServerWebReporting, RedisIp;
        public static int RedisPort;
        /// <summary>
        /// The local clock, not a time the server sent.
        /// </summary>
        public static DateTime ServerDateTime => DateTime.Now;

        public static eProgramState ProgramState;
        /// <summary>
        /// forceShutDown is set just before the watch timer closes the windows; RestartRequest
        /// makes it start a new process first.
        /// </summary>
        public static bool RestartRequest, forceShutDown;
        public static eLogonState LogonState = eLogonState.eStLogoff;
        public static event EventHandler<EventArgs> OnLoginState;
        public static int StatusUser;
        public static bool isChangePass, isChangePIN;
        public static string NewPass;

        public static MainWindow AppFrmMain;
        public static ChangePassword FrmChgPassword;
        public static ObservableCollection<FormChild> Children = new ObservableCollection<FormChild>();
        public static event EventHandler OnFonChanged;

        public static ObservableCollection<Activity> ListOrderActivity = new ObservableCollection<Activity>();
        public static ObservableCollection<Activity> ListUserActivity = new ObservableCollection<Activity>();
        public static string FileOrderActivity = "OrderActivity.json";
        public static int OrderTrack, Porto, QOrder, QOrderMini;
        public static string FormName;

        public static string StockID = "", StockDefault = "", OrderId = "";
        public static int TrxID;
        /// <summary>
        /// Seconds since DateTime's zero, last eight digits, times 100. Example: 63,845,123,456
        /// seconds give 45,123,456 and a seed of 4,512,345,600. NewOrder takes one value per order,
        /// and a run started one second later begins 100 higher, so two runs overlap only after the
        /// first has sent 100 orders.
        /// </summary>
        public static long ClientOrderId = DateTime.Now.Ticks / TimeSpan.TicksPerSecond % 100000000 * 100;
        public static event EventHandler PriceChanged;
        static string _price = "";

        public static int IdleTime = 5;
        public static bool IsMessageOrder = true, IsSoundOrder = true, IsConfirmOrder = true, IsMenuType;
        public static int DefaultThemes = 1;
        public static string DefaultFont = "Microsoft Sans Serif";
        public static double DefaultFontSize = 12;
        /// <summary>
        /// GetSplitMaxLot splits larger lot counts into pieces of this size; 0 or less turns
        /// splitting off.
        /// </summary>
        public static int MaxLotPerOrder = 50000;
        public static TimeSpan IntervalTimerIntrday = TimeSpan.FromSeconds(30);
        public static bool isAutoRequestIntrday = true;
        /// <summary>
        /// Recomputed on every read from the Stock rows loaded at that moment, without empty sector
        /// IDs and repeats.
        /// </summary>
        public static IEnumerable<string> ListSector => DSetTALRANIA.Stock.Select(s => s.SectorID).Where(s => !string.IsNullOrEmpty(s)).Distinct();

        public static string DynamicFolder;
        public static List<string> ListFavStock = new List<string>();

        /// <summary>
        /// Polls ProgramState twice a second; started in OnStartup and stopped once it acts.
        /// </summary>
        static readonly DispatcherTimer programWatch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// True from Relogin until the logon is sent, so further Relogin calls do not queue another
        /// logon.
        /// </summary>
        static bool _reloginPending;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Loaded first so the static settings hold their saved values before any window reads
            // them.
            LoadSetting();
            // Ends with a separator, so LoadData and SaveData can append a file name directly.
            DynamicFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALRANIA") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(DynamicFolder);
            // Must follow the folder setup, since LoadData builds its path from DynamicFolder; a
            // missing file gives "" and the list stays empty.
            string activity = LoadData(FileOrderActivity);
            if (!string.IsNullOrEmpty(activity))
                ListOrderActivity = JsonConvert.DeserializeObject<ObservableCollection<Activity>>(activity) ?? ListOrderActivity;

            // Created here, on the UI thread, so the data set raises its events on it.
            DSetTALRANIA = new S21DSet();
            // One socket carries both the RT and the IQP channel; the two communication objects
            // below subscribe to its separate receive events.
            AllComm = new SecureClientSocket(1, false, false);
            AllComm.AddSocket();
            RTradeComm = new RTCommunication();
            RTradeComm.Initialize(AllComm);
            // Set before connecting, so frames arriving as soon as the socket opens already have
            // somewhere to go.
            RTradeComm.DataQueue = DSetTALRANIA;
            IqpInfoComm = new IqpCommunication();
            IqpInfoComm.Initialize(AllComm);
            IqpInfoComm.DataQueue = DSetTALRANIA;
            // The data set's heartbeat methods send through these.
            DSetTALRANIA.RTComm = RTradeComm;
            DSetTALRANIA.IqpComm = IqpInfoComm;

            // Connects only after everything is wired; the host depends on Settings.ServerPos.
            InitializingConnection();
            ProgramState = eProgramState.eStStart;
            programWatch.Tick += ProgramWatch_Tick;
            programWatch.Start();
            // Login is the first window; the main window is not open yet, so AppFrmMain stays null
            // until then.
            new Login().Show();
        }

        /// <summary>
        /// Closes every window once ProgramState is eStStop, then exits, or starts the program
        /// again when RestartRequest is set.
        /// </summary>
        static void ProgramWatch_Tick(object sender, EventArgs e)
        {
            if (ProgramState != eProgramState.eStStop)
                return;
            programWatch.Stop();
            forceShutDown = true;
            // ToList takes a copy, because closing a window removes it from Current.Windows during
            // the loop.
            foreach (Window window in Current.Windows.Cast<Window>().ToList())
                window.Close();
            AllComm.Disconnect();
            // Stops the socket's threads, which would keep the process alive.
            AllComm.Dispose();
            if (RestartRequest)
                Process.Start(ResourceAssembly.Location);
            Current.Shutdown();
        }

        public static void InitializingConnection()
        {
            Settings settings = Settings.Default;
            string host = settings.LiveHost;
            int port = settings.LivePort;
            ServerStatus = "Live";
            // "2" picks DRC, "3" Development, and any other value, empty included, the live host.
            if (settings.ServerPos == "2")
            {
                host = settings.DrcHost;
                port = settings.DrcPort;
                ServerStatus = "DRC";
            }
            else if (settings.ServerPos == "3")
            {
                host = settings.DevHost;
                port = settings.DevPort;
                ServerStatus = "Development";
            }
            AllComm.Connect(host, port);
        }

        /// <summary>
        /// Logs on again with the stored credentials, or the password changed since, once the
        /// socket, which reconnects on its own, is connected.
        /// </summary>
        public static void Relogin()
        {
            // Does nothing while a relogin is waiting or when no user has logged on yet.
            if (_reloginPending || string.IsNullOrEmpty(DSetTALRANIA.LoginData.UserId))
                return;
            _reloginPending = true;
            // Subscribes before checking Connected, so a connection completing between the two
            // still triggers the logon; when already connected the handler is called directly.
            AllComm.OnConnected += AllComm_OnReconnected;
            if (AllComm.Connected)
                AllComm_OnReconnected(AllComm, null);
        }

        static void AllComm_OnReconnected(object sender, ConnectedEventArgs e)
        {
            // Unsubscribes first so later reconnects do not log on again without a new Relogin
            // call.
            AllComm.OnConnected -= AllComm_OnReconnected;
            // When the direct call and the event both arrive, the second finds the flag cleared
            // and returns here.
            if (!_reloginPending)
                return;
            _reloginPending = false;
            RTLogOnData logon = new RTLogOnData();
            logon.UserId = DSetTALRANIA.LoginData.UserId;
            // After a password change during the session, NewPass is used instead of the stored
            // password.
            logon.Password = isChangePass ? NewPass : DSetTALRANIA.LoginData.Password;
            logon.TerminalId = DSetTALRANIA.LoginData.TerminalId + "^";
            logon.TradingChannel = "1";
            // The client's own assembly version is sent with the logon.
            logon.Version = ResourceAssembly.GetName().Version.ToString();
            SendRT(logon);
        }

        public static void ExitLoginState(eLogonState state)
        {
            LogonState = state;
            // Raised with no sender, since the state lives in static members.
            OnLoginState?.Invoke(null, EventArgs.Empty);
        }

        public static string Price
        {
            get { return _price; }
            set
            {
                _price = value;
                // Handlers read the price and set it back to "", which must not raise again.
                if (!string.IsNullOrEmpty(value))
                    PriceChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static void OnStockIDChangeInvoke(string stockID, string fromUid)
        {
            // Does nothing before the main window exists.
            AppFrmMain?.OnStockIDChangeInvoke(stockID, fromUid);
        }

        public static void InvokeChangeFont()
        {
            OnFonChanged?.Invoke(null, EventArgs.Empty);
        }

        public static void Notif(string title, string message, bool isSuccess = false)
        {
            // Before the main window exists a standalone Notifikasi window is shown instead.
            if (AppFrmMain != null)
                AppFrmMain.ShowNotif(title, message, isSuccess);
            else
                Message(title, message, isSuccess);
        }

        public static void Message(string title, string message, bool isWarning = false)
        {
            Notifikasi notifikasi = new Notifikasi();
            notifikasi.SetMessage(title, message, isWarning);
            notifikasi.Show();
        }

        #region Settings and local files

        static void LoadSetting()
        {
            Settings settings = Settings.Default;
            IdleTime = settings.IdleTime;
            IsMessageOrder = settings.IsMessageOrder;
            IsSoundOrder = settings.IsSoundOrder;
            IsConfirmOrder = settings.IsConfirmOrder;
            IsMenuType = settings.IsMenuType;
            DefaultThemes = settings.DefaultThemes;
            DefaultFont = settings.DefaultFont;
            DefaultFontSize = settings.DefaultFontSize;
            ServerUrl = settings.ServerUrl;
            ServerWebReporting = settings.ServerWebReporting;
            // Intraday's static addresses are also set here, before any window reads them.
            Intraday.Url = settings.IntradayUrl;
            Intraday.ServerIntraday = settings.ServerIntraday;
            Intraday.ServerWebConsole = settings.ServerWebConsole;
            RedisIp = settings.RedisIp;
            RedisPort = settings.RedisPort;
        }

        /// <summary>
        /// Writes back only the user's preferences; the server addresses stay as they were in the
        /// settings.
        /// </summary>
        public static void SaveSetting()
        {
            Settings settings = Settings.Default;
            settings.IdleTime = IdleTime;
            settings.IsMessageOrder = IsMessageOrder;
            settings.IsSoundOrder = IsSoundOrder;
            settings.IsConfirmOrder = IsConfirmOrder;
            settings.IsMenuType = IsMenuType;
            settings.DefaultThemes = DefaultThemes;
            settings.DefaultFont = DefaultFont;
            settings.DefaultFontSize = DefaultFontSize;
            settings.Save();
        }

        /// <summary>
        /// Theme 1 is dark, theme 2 light: swaps the brushes of the application's resources.
        /// </summary>
        public static void ChangeTheme(int theme)
        {
            // Any value other than 2 gives the dark theme.
            DefaultThemes = theme == 2 ? 2 : 1;
            var dictionaries = Current.Resources.MergedDictionaries;
            var brushes = new ResourceDictionary { Source = new Uri("/TALRANIA.Net.Wpf;component/src/Themes/" + (DefaultThemes == 2 ? "Light" : "Dark") + ".xaml", UriKind.Relative) };
            // Replaces whichever dictionary is last in the merged list and leaves the others in
            // place.
            dictionaries[dictionaries.Count - 1] = brushes;
        }

        public static string LoadData(string fileName)
        {
            string path = DynamicFolder + fileName;
            // "" when the file does not exist.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        public static void SaveData(string fileName, string text)
        {
            // Replaces the whole file each time.
            File.WriteAllText(DynamicFolder + fileName, text);
        }

        public static void LoadFavStockJson()
        {
            string json = LoadData("FavStock.json");
            // A missing or empty file, or one holding JSON null, gives an empty list.
            ListFavStock = string.IsNullOrEmpty(json) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
        }

        /// <summary>
        /// Keeps the broker list the server sent, for the next start.
        /// </summary>
        public static void SaveBrokerLokal()
        {
            // Written only when the server has sent brokers, so an empty table never overwrites
            // the saved file.
            if (DSetTALRANIA.Broker.Rows.Count > 0)
                DSetTALRANIA.Broker.WriteXml(DynamicFolder + "Broker.xml");
        }

        #endregion

        #region Orders

        static void SendRT(RTData data)
        {
            // A new framing object builds each frame, which goes out on the socket's RT channel.
            AllComm.SendDataRT(new RemoteTradingFraming().CreateFrame(data));
        }

        static RTOrderSaveDataRequest NewOrder(string clientId, string buySell, string stockId, string price, string lot, string board)
        {
            // Without a Client row every client-derived field below is sent as "".
            S21DSet.ClientRow client = DSetTALRANIA.Client.FindByClientID(clientId);
            RTLogOnData login = DSetTALRANIA.LoginData;
            // A limit order on the given board with neutral defaults that the callers then
            // override. ClientOrderId is post-incremented, so with the seed 4,512,345,600 this
            // order gets that value and the next one 4,512,345,601; OrderID "0" marks it as new,
            // and LotInShare and Liquidity come from the Stock row.
            return new RTOrderSaveDataRequest
            {
                OrderId = "0",
                ClientOrderId = (ClientOrderId++).ToString(),
                MarketOrderId = "0",
                OrderDate = DateTime.Now.ToString("MM/dd/yy", CultureInfo.InvariantCulture),
                MarketId = "BEJ",
                BoardId = board,
                BrokerId = "",
                BuySell = buySell,
                OrderType = "LO",
                OrderExpire = "0",
                ExpireTime = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " 16:15:00",
                StockId = stockId,
                StockType = board,
                StockOptionId = "",
                Scriptless = "1",
                LotInShare = GetStockLotSize(stockId).ToString(CultureInfo.InvariantCulture),
                Advertisement = "0",
                ClientId = clientId,
                InvestorType = client?.Nationality ?? "",
                CurrencyId = "IDR",
                CounterpartUserId = "",
                CounterpartInvestorType = client?.Nationality ?? "",
                OrderPrice = price,
                OrderLot = lot,
                BasketOrder = "0",
                BasketSendTime = "00:00:00",
                OrderStatus = "o",
                TradeLimit = "0",
                StockBalance = "0",
                OverLimit = "0",
                Short = "0",
                ClientOfficeId = client?.OfficeID ?? "",
                SalesId = client?.SalesPersonID ?? "",
                DealerId = client?.DealerID ?? "",
                ControllerId = client?.ControllerID ?? "",
                DoneVolume = "0",
                EntryTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                EntryBy = login.UserId,
                EntryTerminal = login.TerminalId,
                SaveStatus = "O",
                UserId = login.UserId,
                NewClientId = clientId,
                NewInvestorType = client?.Nationality ?? "",
                NewTradeLimit = "0",
                NewOverLimit = "0",
                Liquidity = GetLiquidity(stockId),
                CurrentRatio = "0",
                Counter = "0",
                TotalCounterSplit = "1",
                OldLot = lot,
                PrevOrderId = "0",
                ComplianceID = client?.ComplianceID ?? "",
                HandleInst = "0"
            };
        }

        /// <summary>
        /// Sends a new order and shows it in the Order table until the server's row takes it over.
        /// </summary>
        static void SendNewOrder(RTOrderSaveDataRequest order)
        {
            // Sent first, then shown as a placeholder with OrderID "0" that LoadRow later replaces
            // by matching the ClientOrderID.
            SendRT(order);
            DSetTALRANIA.AddDataOrder(order);
        }

        public static void SendOrder(string clientId, string buySell, string stockId, string price, string lot, string limit, string balance,
            string matching, string counter, string totalCounterSplit, int expire)
        {
            // The regular board, "RG".
            SendOrderOnBoard("RG", clientId, buySell, stockId, price, lot, limit, balance, matching, counter, totalCounterSplit, expire);
        }

        /// <summary>
        /// The same order on the cash (TN) board.
        /// </summary>
        public static void SendOrderTN(string clientId, string buySell, string stockId, string price, string lot, string limit, string balance,
            string matching, string counter, string totalCounterSplit, int expire)
        {
            SendOrderOnBoard("TN", clientId, buySell, stockId, price, lot, limit, balance, matching, counter, totalCounterSplit, expire);
        }

        static void SendOrderOnBoard(string board, string clientId, string buySell, string stockId, string price, string lot, string limit,
            string balance, string matching, string counter, string totalCounterSplit, int expire)
        {
            // Built with the defaults, then the caller's limit, balance, matching instruction,
            // split counters and expiry replace them.
            RTOrderSaveDataRequest order = NewOrder(clientId, buySell, stockId, price, lot, board);
            order.TradeLimit = limit;
            order.StockBalance = balance;
            order.HandleInst = matching;
            order.Counter = counter;
            order.TotalCounterSplit = totalCounterSplit;
            order.OrderExpire = expire.ToString();
            SendNewOrder(order);
        }

        /// <summary>
        /// An advertisement order: shown to the market, matched by negotiation.
        /// </summary>
        public static void SendOrderAdv(string clientId, string buySell, string stockId, string price, string lot, string limit, string balance)
        {
            // Sent on the "NG" board; the matching instruction, split counters and expiry keep
            // NewOrder's defaults.
            RTOrderSaveDataRequest order = NewOrder(clientId, buySell, stockId, price, lot, "NG");
            order.Advertisement = "1";
            order.TradeLimit = limit;
            order.StockBalance = balance;
            SendNewOrder(order);
        }

        /// <summary>
        /// Subscribes or redeems units of an ETF for an amount of money.
        /// </summary>
        public static void SendOrderEFF(string clientId, string type, string stockId, string amount)
        {
            // Sent without a placeholder row in the Order table.
            SendRT(new RTEtfOrderDataRequest
            {
                ClientId = clientId,
                Type = type,
                StockId = stockId,
                Amount = amount,
                UserId = DSetTALRANIA.LoginData.UserId
            });
        }

        /// <summary>
        /// Changes price and lot of an order: the same order sent again with SaveStatus "A".
        /// </summary>
        public static void SendAmendOrder(string orderId, string price, string lot, string limit, string balance, int expire, bool fromQuickOrder)
        {
            S21DSet.OrderRow row = DSetTALRANIA.Order.FirstOrDefault(o => o.OrderID == orderId);
            // Returns without sending when the order is not in the Order table.
            if (row == null)
                return;
            // Client, side, stock and board come from the existing row, so only price, lot, limit,
            // balance and expiry change; the request still takes a new ClientOrderId.
            RTOrderSaveDataRequest order = NewOrder(row.ClientID, row.BuySell, row.StockID, price, lot, row.BoardID);
            order.OrderId = orderId;
            order.MarketOrderId = row.MarketOrderID;
            order.PrevOrderId = orderId;
            // OldLot is the order's current lot, taken from the row before this change.
            order.OldLot = row.OrderLot.ToString(CultureInfo.InvariantCulture);
            order.TradeLimit = limit;
            order.StockBalance = balance;
            order.OrderExpire = expire.ToString();
            order.SaveStatus = "A";
            // No placeholder row is added; the server's row for the same OrderID updates the
            // existing one.
            SendRT(order);
        }

        public static void SendWithdrawOrder(string orderId)
        {
            S21DSet.OrderRow row = DSetTALRANIA.Order.FirstOrDefault(o => o.OrderID == orderId);
            RTOrderWithdrawData withdraw = new RTOrderWithdrawData();
            withdraw.OrderId = orderId;
            // The order's current status, or "o" when the order is not in the table.
            withdraw.Status = row?.OrderStatus ?? "o";
            withdraw.UserId = DSetTALRANIA.LoginData.UserId;
            withdraw.TerminalId = DSetTALRANIA.LoginData.TerminalId;
            SendRT(withdraw);
        }

        /// <summary>
        /// An order the server holds until its condition, such as "Q.ABCD.56&gt;=1500", is met.
        /// </summary>
        public static void sendSmartOrder(string condition, string clientId, string clientOrderId, string stockId, string qty, string price,
            bool isBuy, string note, string gtcDays)
        {
            SendRT(new RTSmartOrderDataRequest
            {
                Condition = condition,
                ClientId = clientId,
                ClientOrderId = clientOrderId,
                StockId = stockId,
                Quantity = qty,
                Price = price,
                BuySell = isBuy ? "B" : "S",
                Note = note,
                ExpireDate = Calculatedate(gtcDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                UserId = DSetTALRANIA.LoginData.UserId
            });
        }

        #endregion

        #region Requests

        public static void RequestAllOrder(bool flag = false)
        {
            // Sends the logged-on user together with the user's status.
            RTradeComm.RequestAllOrder(DSetTALRANIA.LoginData.UserId, StatusUser);
        }

        public static void RequestAllRTTradeData(string fromTradeId)
        {
            SendRT(new RTAllTradeDataRequest { UserId = DSetTALRANIA.LoginData.UserId, FromTradeId = fromTradeId });
        }

        public static void RequestClientCash(string clientId)
        {
            S21DSet.ClientRow client = DSetTALRANIA.Client.FindByClientID(clientId);
            // At most one of the sales, dealer and controller flags is "1", chosen by StatusUser;
            // the office ID comes from the Client row, or "" without one.
            RTradeComm.RequestClientPositionPortfolio(DateTime.Now.ToString("MM/dd/yy", CultureInfo.InvariantCulture), DSetTALRANIA.LoginData.UserId,
                StatusUser == UserStatus.SALES ? "1" : "0", StatusUser == UserStatus.DEALER ? "1" : "0", StatusUser == UserStatus.CONTROLLER ? "1" : "0", "1", "1", clientId, client?.OfficeID ?? "");
        }

        public static void RequestCurrentRatio(string clientId)
        {
            SendRT(new RTCurrentRatioDataRequest { ClientId = clientId });
        }

        public static void RequestPotentialRatio(string clientId, string price)
        {
            SendRT(new RTPotentialRatioDataRequest { ClientId = clientId, Price = price });
        }

        public static void RequestClientPortfolioDetail(string clientId, bool flag = false)
        {
            RTradeComm.RequestClientPortfolioDetail(DateTime.Now, clientId);
        }

        public static void RequestTradeLimit(string clientId, string stockId, string board)
        {
            // The stock's liquidity goes with the request, "1" only for margin stocks.
            RTradeComm.RequestTradeLimitClient(clientId, GetLiquidity(stockId), stockId, board);
        }

        public static void RequestStockBalance(string clientId, string stockId, string board)
        {
            RTradeComm.RequestStockBalanceClient(clientId, stockId, board);
        }

        public static void RequestIndexQuote(string code, string board)
        {
            // An index is requested like a stock: its quote, book and both subscriptions.
            RequestStockQuote(code, board);
        }

        /// <summary>
        /// The quote and the book of a stock together, since the screens read both. The quote
        /// comes first: the book's handlers read its close, and the quote's handlers the book.
        /// </summary>
        public static void RequestStockQuote(string code, string board)
        {
            IqpInfoComm.RequestQuote(code, board);
            IqpInfoComm.RequestOrderbook(code);
            // Also subscribes, so updates for the code keep arriving until
            // DeinterestingIndexStock.
            IqpInfoComm.InterestingOnQuote(code);
            IqpInfoComm.InterestingOnOrderbook(code);
        }

        public static void RequestOrderbook(string code)
        {
            // Always on the regular "RG" board.
            RequestStockQuote(code, "RG");
        }

        public static void DeinterestingIndexStock(string code)
        {
            // Ends both subscriptions that RequestStockQuote started.
            IqpInfoComm.DeinterestingOnQuote(code);
            IqpInfoComm.DeinterestingOnOrderbook(code);
        }

        public static void InterestingLivetrade()
        {
            IqpInfoComm.InterestingLivetrade();
        }

        public static void DeinterestingLivetrade()
        {
            IqpInfoComm.DeinterestingLivetrade();
        }

        #endregion

        #region Price and lot rules

        /// <summary>
        /// The tick size of a price, from the tick-size table the server sent at login.
        /// </summary>
        public static double GetPriceFraksi(double price)
        {
            // Starts at a tick of 1, which stays when the table is empty or no FromPrice is at or
            // below the price.
            double fraksi = 1;
            double from = double.MinValue;
            foreach (System.Data.DataRow row in DSetTALRANIA.Fraksi.Rows)
            {
                double rowFrom = doubletryparse(row["FromPrice"].ToString());
                // Keeps the row with the largest FromPrice not above the price, so row order does
                // not matter. Example: rows (0, 1), (200, 2) and (500, 5) give a tick of 2 for a
                // price of 350.
                if (rowFrom <= price && rowFrom > from)
                {
                    from = rowFrom;
                    fraksi = doubletryparse(row["Fraksi"].ToString());
                }
            }
            // A tick of 0 or one that does not parse becomes 1, so callers never divide by zero.
            return fraksi > 0 ? fraksi : 1;
        }

        public static double FloorPriceFraksi(double price)
        {
            double fraksi = GetPriceFraksi(price);
            // Example: 351 with a tick of 2 gives floor(175.5) × 2 = 350.
            return Math.Floor(price / fraksi) * fraksi;
        }

        public static string PriceUp(string price)
        {
            // Brought onto the grid first; the tick of the result is then added. Example: "351"
            // floors to 350 and gives "352"; "498" gives "500".
            double value = FloorPriceFraksi(doubletryparse(price));
            // N0 uses the current culture, the same one doubletryparse reads with, so the result
            // can be passed back in.
            return (value + GetPriceFraksi(value)).ToString("N0");
        }

        public static string PriceDown(string price)
        {
            double value = doubletryparse(price);
            double below = FloorPriceFraksi(value);
            // An off-grid price drops to the grid below; a price already on it goes down by the
            // tick just beneath it. Example: 500 becomes 500 − GetPriceFraksi(499) = 498 with the
            // rows above, while 351 becomes 350.
            if (below == value)
                below = value - GetPriceFraksi(value - 1);
            // Never below 0.
            return Math.Max(below, 0).ToString("N0");
        }

        public static string LoteUp(string lot)
        {
            // Fractions are dropped first: "12.7" gives "13".
            return (Math.Floor(doubletryparse(lot)) + 1).ToString("N0");
        }

        public static string LoteDown(string lot)
        {
            // "12.7" gives "11"; never below 0.
            return Math.Max(Math.Floor(doubletryparse(lot)) - 1, 0).ToString("N0");
        }

        public static double GetStockLotSize(string stockId)
        {
            return DSetTALRANIA.getLotSize(stockId);
        }

        /// <summary>
        /// Splits lots into pieces of at most MaxLotPerOrder: 1,200 with a maximum of 500 gives
        /// 500, 500 and 200.
        /// </summary>
        public static double[] GetSplitMaxLot(double lots)
        {
            // One piece when splitting is off or the lots fit; otherwise the count is rounded up.
            if (MaxLotPerOrder <= 0 || lots <= MaxLotPerOrder)
                return new double[] { lots };
            double[] pieces = new double[(int)Math.Ceiling(lots / MaxLotPerOrder)];
            for (int i = 0; i < pieces.Length; i++)
            {
                // Every piece is full except the last, which takes the remainder.
                pieces[i] = Math.Min(lots, MaxLotPerOrder);
                lots -= pieces[i];
            }
            return pieces;
        }

        /// <summary>
        /// The auto-reject limits around the close: 10% on the acceleration board, otherwise 35%
        /// up to 200, 25% up to 5,000 and 20% above, kept on the tick grid and at 50 or more.
        /// </summary>
        static double RejectPercent(double close, bool acceleration)
        {
            // The bounds are inclusive: a close of 200 gets 35% and one of 5,000 gets 25%.
            return acceleration ? 0.10 : close <= 200 ? 0.35 : close <= 5000 ? 0.25 : 0.20;
        }

        public static double GetPriceARA(double close, bool acceleration)
        {
            // Rounded down on the grid of the raised price, so it stays inside the band. Example
            // with the rows above: close 300 gets 25%, giving 375, which floors with a tick of 2
            // to 374.
            return FloorPriceFraksi(close * (1 + RejectPercent(close, acceleration)));
        }

        public static double GetPriceARB(double close, bool acceleration)
        {
            // Rounded up on the grid, so it stays inside the band. Example: close 300 gives 225,
            // ceil(112.5) × 2 = 226. Close 60 gives 39, which the floor of 50 raises to 50; on the
            // acceleration board the floor is 1.
            double price = close * (1 - RejectPercent(close, acceleration));
            double fraksi = GetPriceFraksi(price);
            return Math.Max(Math.Ceiling(price / fraksi) * fraksi, acceleration ? 1 : 50);
        }

        /// <summary>
        /// Shows the board of a stock: the acceleration board for sector "ABX", else its notation.
        /// </summary>
        public static void GetPapan(Button target, string sectorId, string notifikasi, string instrCode)
        {
            // "ABX" anywhere in the sector ID counts; a null sector counts as none.
            bool acceleration = (sectorId ?? "").Contains("ABX");
            target.Content = acceleration ? "ACCELERATION" : notifikasi;
            target.ToolTip = instrCode;
            // Hidden rather than collapsed, so the button keeps its space when there is neither
            // acceleration nor a notation.
            target.Visibility = acceleration || !string.IsNullOrEmpty(notifikasi) ? Visibility.Visible : Visibility.Hidden;
        }

        public static double GetClosePrice(string stockId)
        {
            return DSetTALRANIA.GetClosePrice(stockId);
        }

        public static string GetQuote(string stockId, string release)
        {
            // Written with the invariant culture, so without thousands separators; 0 when the
            // stock has no Quote row.
            return DSetTALRANIA.GetMarketPrice(stockId).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// "1" for a margin (liquid) stock, else "0".
        /// </summary>
        public static string GetLiquidity(string stockId)
        {
            S21DSet.StockRow stock = DSetTALRANIA.Stock.FindByStockID(stockId);
            // "0" too when the stock has no Stock row.
            return stock != null && CekMargin(stock.Margin) ? "1" : "0";
        }

        /// <summary>
        /// The fee fraction of a buy or a sell, from the settings.
        /// </summary>
        public static double GetCommission(string clientId, string buySell)
        {
            // Any side other than "S" gets the buy rate.
            return buySell == "S" ? Settings.Default.SellCommission : Settings.Default.BuyCommission;
        }

        /// <summary>
        /// The client's ratio of loan to the value of holdings, after a further buy of the given
        /// amount, in percent with the given number of decimals.
        /// </summary>
        public static double GetCurrentRatio(string clientId, int decimals, double amount)
        {
            S21DSet.Client_CashRow cash = DSetTALRANIA.Client_Cash.FindByClientID(clientId);
            // Holdings and loan both grow by the new amount. Example: holdings 10,000,000, loan
            // 4,000,000 and amount 1,000,000 give 5,000,000 / 11,000,000 × 100 = 45.45 with two
            // decimals.
            double stockValue = DSetTALRANIA.Client_Stock.Where(s => s.ClientID == clientId).Sum(s => s.MarketVal) + amount;
            // Without a Client_Cash row the loan is the amount alone.
            double loan = (cash == null ? 0 : cash.Loan) + amount;
            // 0 when there is nothing held, instead of dividing by zero.
            return stockValue <= 0 ? 0 : Math.Round(loan / stockValue * 100, decimals);
        }

        public static bool CekMargin(string margin)
        {
            // Only "1" counts; any other text, null included, is no margin.
            return margin == "1";
        }

        public static bool CekSuspendStock(string suspend)
        {
            return suspend == "1";
        }

        #endregion

        #region Formatting

        /// <summary>
        /// A number as the screens show it ("1,500", "12.5"); 0 when the text is none.
        /// </summary>
        public static double doubletryparse(string text)
        {
            double value;
            // Reads with the current culture, unlike S21DSet's Number, which always uses the
            // invariant one.
            return double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value) ? value : 0;
        }

        /// <summary>
        /// True when the entry is negative or not a number, so the caller resets it.
        /// </summary>
        public static bool absolute(string text)
        {
            double value;
            // False for 0 and for positive numbers.
            return !double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value) || value < 0;
        }

        /// <summary>
        /// A short form: 1.5 K, 2.3 M, 4.1 B, 1.2 T.
        /// </summary>
        public static string FormatNumber(double value)
        {
            string[] units = { "", " K", " M", " B", " T" };
            int unit = 0;
            // Divides by 1,000 up to T at most: 1,500 gives "1.50 K", and values of a thousand T
            // or more stay in T.
            while (Math.Abs(value) >= 1000 && unit < units.Length - 1)
            {
                value /= 1000;
                unit++;
            }
            // Below a thousand no unit is added and no decimals are shown.
            return value.ToString(unit == 0 ? "N0" : "N2") + units[unit];
        }

        /// <summary>
        /// The date a good-till-cancel order ends: the given number of weekdays from today.
        /// </summary>
        public static DateTime Calculatedate(string days)
        {
            DateTime date = DateTime.Today;
            // Counts only weekdays, with no holidays; "0" or an unreadable count gives today.
            // Example: Friday with "1" gives the next Monday.
            for (int left = (int)doubletryparse(days); left > 0;)
            {
                date = date.AddDays(1);
                if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
                    left--;
            }
            return date;
        }

        public static long ConvertToTimestamp()
        {
            // Whole seconds since the Unix epoch in UTC, with the fraction cut off.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        #endregion
    }
}
