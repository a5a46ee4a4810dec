/*
 * Runs the trading terminal's main window. It wires data-set events from App.DSetTALRANIA to the
 * index strip, order notices, PIN login state and permission flags. Every menu click, hotkey and
 * search pick goes through a handler that checks those flags and the logon state before asking
 * FormsCollectionManager to open a form. Open forms live either as MDI children of Container or as
 * free windows in App.Children, and ListTabitem mirrors both, keyed by name plus an EnumMdiType
 * tag. Workspaces save that set of forms to a JSON file per slot and rebuild it on a switch or at
 * start-up, while listLinkCode keeps one stock code per link group so linked forms follow each
 * other. A one-second timer drives heartbeats, portfolio polling, idle logout and the late-evening
 * shutdown flags.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using TALRANIA.Layout;
using TALRANIA.Net.Data;
using TALRANIA.ProtocolFraming.RemoteTrading;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace TALRANIA.Net.Wpf {
    public partial class MainWindow : Window {

        /// <summary>
        /// One-second timer started in Window_Loaded; each tick runs TmrTick_Tick, which counts
        /// heartbeats, polls the portfolio loader, applies idle logout and updates the clock.
        /// </summary>
        private DispatcherTimer tmrTick = new DispatcherTimer();
        private PortfolioLoader portfolio;
        /// <summary>
        /// Portfolio progress seen on the previous tick; when the loader's Progress has not moved
        /// since then, TmrTick_Tick asks it to query components again.
        /// </summary>
        private int lastPortfolioProgress = 0;
        /// <summary>
        /// Order permissions for the logged-in user. All start true and GetPermission only ever
        /// sets them to false; the order handlers refuse with a notice when the flag they need is
        /// false.
        /// </summary>
        public bool isEnableBuy = true,
            isEnableSell = true,
            isEnableAmend = true,
            isEnableWithdraw = true;
        /// <summary>
        /// Counts connected ticks. It resets and sends the heartbeat pair once it passes 4, so with
        /// a one-second tick a heartbeat goes out every fifth second.
        /// </summary>
        private int heartBeatCounter = 0;
        /// <summary>
        /// Set by the print menu handlers just before they request data. The matching data-set
        /// event prints once and clears the flag, so replies that arrive with no pending request
        /// print nothing.
        /// </summary>
        private bool PrintOrder = false, PrintTrade = false;
        /// <summary>
        /// Workspace slot now shown. LoadWorkspace compares against it to skip a reload and writes
        /// it last, and ConfirmClose stores it as the slot to open at start-up.
        /// </summary>
        private WorkspaceState currentWorkspace;
        /// <summary>
        /// Ticks of tmrNotif since the notice was shown; the fade starts after 100.
        /// </summary>
        private int CountNotif;
        /// <summary>
        /// Scratch list of form descriptors: SaveWorkspace fills it from the open forms and
        /// LoadWorkspace replaces it with the deserialized file.
        /// </summary>
        private List<Child> ListFomsWorkpace = new List<Child>();
        /// <summary>
        /// File name for the current slot, set by getWorkspaceFile before each save or load.
        /// </summary>
        public string workspaceFile = "workspace1.json";
        /// <summary>
        /// Name of the form whose tab was last selected. SetSelectedTab skips work when asked for
        /// this same name, and OnStockIDChangeInvoke only passes on stock changes that come from
        /// this form.
        /// </summary>
        public string LastActiveChild = "";

        /// <summary>
        /// Hooks Container's remove, duplicate, exclude, activate and link-change events before any
        /// child can be added, and binds the tab strip to the shared ListTabitem. It builds the
        /// search list from the menus as they stand after InitializeComponent. App.Children starts
        /// empty here; SaveWorkspace, CloseAll and the tab code all read it as the set of detached
        /// form windows.
        /// </summary>
        public MainWindow() {
            InitializeComponent();
            App.ChangeTheme(Properties.Settings.Default.DefaultThemes);
            TabForms.ItemsSource = ListTabitem;
            Container.RemoveMdiChild += Container_RemoveMdiChild;
            Container.DuplicateMdiChild += Container_DuplicateMdiChild;
            Container.ExcludeMdiChild += Container_ExcludeMdiChild;
            Container.ActivedMdiChild += Container_ActivedMdiChild;
            Container.LinkChangeMdiChild += Container_LinkChangeMdiChild;
            ApplyFont(App.DefaultFont, App.DefaultFontSize);

            App.Children = new System.Collections.ObjectModel.ObservableCollection<FormChild>();
            AddListmenu();
            ApplyMenuType();
        }

        /// <summary>
        /// Theme and local broker data are saved before the confirm prompt, so they are written
        /// even when the user cancels. With App.forceShutDown set, which the evening tick does, the
        /// prompt is skipped. Otherwise a declined ConfirmClose cancels the close, and an accepted
        /// one also sets App.RestartRequest.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            ThemeManager.SaveTheme();
            App.SaveBrokerLokal();
            if (!App.forceShutDown) {
                if (!ConfirmClose()) {
                    e.Cancel = true;
                    return;
                }
                App.RestartRequest = true;
            }
        }

        public void Window_KeyDown(object sender, KeyEventArgs e) {
            // While Alt is held, WPF reports Key.System in e.Key and the real key in e.SystemKey,
            // so the Alt shortcuts switch on SystemKey: Alt+A amend, Alt+W withdraw, Alt+1 order
            // list, Alt+7 trade list.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) {
                switch (e.SystemKey) {
                    case Key.A:
                        mnuAmend_Click(sender, new RoutedEventArgs());
                        break;
                    case Key.W:
                        mnuWithdraw_Click(sender, new RoutedEventArgs());
                        break;
                    case Key.D1:
                        OrderList_Click(sender, new RoutedEventArgs());
                        break;
                    case Key.D7:
                        TradeList_Click(sender, new RoutedEventArgs());
                        break;
                }
            } else {
                // Plain keys: F2 buy, F4 sell, F5 portfolio, and Escape closes the active popup
                // window or, if there is none, the active MDI child. Each key calls the menu
                // handler, so the same permission and PIN checks apply.
                switch (e.Key) {
                    case Key.F2:
                        mnuBuy_Click(sender, new RoutedEventArgs());
                        break;
                    case Key.F4:
                        mnuSell_Click(sender, new RoutedEventArgs());
                        break;
                    case Key.F5:
                        Portfolio_Click(sender, new RoutedEventArgs());
                        break;
                    case Key.Escape:
                        CloseLastActive();
                        break;
                }
            }
        }

        /// <summary>
        /// Start-up order once the window exists. The portfolio loader is created and started
        /// before tmrTick, so the first tick has a loader to poll. The window is then maximized and
        /// the last saved workspace rebuilt without saving over it. After that, permissions are
        /// read and the data-set events subscribed. The composite index quote is requested so
        /// DSetTALRANIA_OnQuoteDataChanged can fill the index strip. tmrNotif is only set up here;
        /// ShowNotif starts it.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            ApplyToogleThemes();
            App.DSetTALRANIA.OnCurrentRatio += DSetTALRANIA_OnCurrentRatio;

            //portfolio
            portfolio = new PortfolioLoader(App.DSetTALRANIA.LoginData.UserId, App.RTradeComm, App.DSetTALRANIA);
            portfolio.OnPortfolioLoaded += Portfolio_OnPortfolioLoaded;
            portfolio.StartGettingPortfolio();

            tmrTick.Interval = new TimeSpan(0, 0, 1);
            tmrTick.Tick += TmrTick_Tick;
            tmrTick.Start();

            WindowState = WindowState.Maximized;
            // LastWS holds the WorkspaceState number saved by ConfirmClose. Passing false skips
            // the same-slot shortcut and avoids saving the still-empty container over that slot's
            // file.
            LoadWorkspace((WorkspaceState)Properties.Settings.Default.LastWS, false);

            // Called here and again on OnRTInitUserData, so permissions apply whether the user
            // table is already filled at load or arrives later.
            GetPermission();

            //all order freq
            App.DSetTALRANIA.OnMIAllTradeList += DSetTALRANIA_OnMIAllTradeList;
            App.DSetTALRANIA.OnAllOrderLastData += DSetTALRANIA_OnAllOrderLastData;

            //login 
            App.DSetTALRANIA.OnLogPinAccepted += DSetTALRANIA_OnLogPinAccepted;
            App.DSetTALRANIA.OnLogPinDenied += DSetTALRANIA_OnLogPinDenied;

            //update status user
            App.DSetTALRANIA.OnRTInitBrokerInterface += DSetTALRANIA_OnRTInitBrokerInterface;
            App.DSetTALRANIA.OnRTInitUserData += DSetTALRANIA_OnRTInitUserData;

            //Notification
            App.DSetTALRANIA.OnOrderSaveData += DSetTALRANIA_OnOrderSaveData;
            App.DSetTALRANIA.OnRTOrderChangedData += DSetTALRANIA_OnRTOrderChangedData;

            //index
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.SessionChanged += DSetTALRANIA_OnSetMarketSession;
            App.RequestIndexQuote("COMPOSITE", "");

            //admin
            mnuAccontInfo.Header = App.DSetTALRANIA.LoginData.UserId;

            //focus pin
            txtPIN.Focus();

            // With a 1 ms interval the fade in tmrNotif_Tick advances as often as the dispatcher
            // fires the timer, so the banner's lifetime is set by counting ticks rather than by
            // this value.
            tmrNotif.Interval = TimeSpan.FromMilliseconds(1);
            tmrNotif.Tick += tmrNotif_Tick;

            // Appends the server status and the executing assembly's version to the title set in
            // XAML.
            Title = Title + " - " + App.ServerStatus + " V." + Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public void setMessage(string msg) {
        }

        /// <summary>
        /// Maps the one-letter order state to a label for notices and activity entries. Any other
        /// value, empty included, is returned unchanged. Example: "M" gives "Match", while "X"
        /// stays "X".
        /// </summary>
        private string GetOrderStatus(string state) {
            switch (state) {
                case "A":
                    return "Ammend";
                case "O":
                    return "Open";
                case "M":
                    return "Match";
                case "R":
                    return "Reject";
                case "W":
                    return "Withdraw";
                case "B":
                    return "Basked";
                case "P":
                    return "Partial";
                default:
                    return state;
            }
        }

        private void DSetTALRANIA_OnRTOrderChangedData(object sender, S21DSet.RTOrderChangedEventArgs e) {
            App.ListOrderActivity.Add(new App.Activity("#" + e.OrderID + (string.IsNullOrEmpty(e.Note) ? "" : " @" + e.Note), GetOrderStatus(e.Status)));
            if (App.IsMessageOrder) {
                if (App.IsSoundOrder) {
                    if (e.Status == "M") {
                        SoundPlayer player = new SoundPlayer(TALRANIA.Net.Wpf.Properties.Resources.match);
                        player.PlaySync();
                    }

                }
                // sts becomes the notice body and starts with a trailing space, while sts1 is the
                // bare side used as the title. Any value other than "S" counts as buy.
                var sts = "Buy ";
                var sts1 = "Buy";
                if (e.BuySell == "S") {
                    sts = "Sell ";
                    sts1 = "Sell";
                }
                sts += e.Stock + "@" + e.Price.ToString() + ", Qty@"
                    + e.OrderLot.ToString() + Environment.NewLine;
                sts += "# " + e.OrderID + " Client@" + e.ClientID + Environment.NewLine;
                sts += "Status " + GetOrderStatus(e.Status);
                ShowNotif(sts1, sts, true);
            }
        }

        private void DSetTALRANIA_OnRTInitUserData(object sender, EventArgs e) {
            GetPermission();
        }

        /// <summary>
        /// Finds the logged-in user's row in RTUser with a DataTable LIKE filter on the escaped
        /// user id, so wildcard characters in the id match only themselves. When no row is found
        /// nothing changes, which lets this run early and again on OnRTInitUserData. Only the first
        /// row counts.
        /// </summary>
        private void GetPermission() {
            var rows = (S21DSet.RTUserRow[])App.DSetTALRANIA.RTUser.Select("UserID Like '" + EscapeLikeValue(App.DSetTALRANIA.LoginData.UserId) + "'");
            if (rows.Length == 0) {
                return;
            }

            // Roles are checked in a fixed order, so a row flagged as both controller and dealer
            // becomes CONTROLLER. A row with no role flag set leaves App.StatusUser as it was.
            if (rows[0].AsController == "1") {
                App.StatusUser = UserStatus.CONTROLLER;
            } else if (rows[0].AsDealer == "1") {
                App.StatusUser = UserStatus.DEALER;
            } else if (rows[0].AsSales == "1") {
                App.StatusUser = UserStatus.SALES;
            } else if (rows[0].AsClient == "1") {
                App.StatusUser = UserStatus.TRADER3;
            }

            // Each permission field set to "0" switches its flag off, and any other value leaves
            // the flag alone, so a flag switched off here is not switched back on by a later call.
            // AmmendOrderBuy alone governs isEnableAmend.
            if (rows[0].OrderEntryBuy == "0") {
                isEnableBuy = false;
            }
            if (rows[0].OrderEntrySell == "0") {
                isEnableSell = false;
            }
            if (rows[0].AmmendOrderBuy == "0") {
                isEnableAmend = false;
            }
            if (rows[0].WithdrawOrder == "0") {
                isEnableWithdraw = false;
            }
        }

        /// <summary>
        /// Escapes a value for use inside a quoted LIKE pattern in a DataTable filter. A single
        /// quote is doubled so it stays inside the string literal. The characters *, %, [ and ] are
        /// wrapped in brackets so they match themselves instead of acting as wildcards or set
        /// delimiters. Null and empty input come back unchanged. Example: a*b'c becomes a[*]b''c.
        /// </summary>
        private static string EscapeLikeValue(string value) {
            if (string.IsNullOrEmpty(value)) {
                return value;
            }
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value) {
                switch (c) {
                    case '\'':
                        sb.Append("''");
                        break;
                    case '*':
                    case '%':
                    case '[':
                    case ']':
                        sb.Append('[').Append(c).Append(']');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets App.MaxLotPerOrder from the broker's default maximum lot when the interface data is
        /// present. The cast to int truncates toward zero, so 2500.7 becomes 2500.
        /// </summary>
        private void DSetTALRANIA_OnRTInitBrokerInterface(object sender, EventArgs e) {
            if (App.DSetTALRANIA.InitBrokerInterfaceData != null) {
                App.MaxLotPerOrder = (int)App.doubletryparse(App.DSetTALRANIA.InitBrokerInterfaceData.DefaultMaxOrderLot);
            }
        }

        /// <summary>
        /// Refreshes the index strip only when the changed codes include the composite index. On
        /// every quote event it also checks the link and calls App.Relogin whenever App.AllComm
        /// reports it is not connected.
        /// </summary>
        private void DSetTALRANIA_OnQuoteDataChanged(object sender, QuoteDataEventArgs e) {
            //index
            if (e.CodeList.Contains("COMPOSITE")) {
                var Index = App.DSetTALRANIA.Quote.FindByCode("COMPOSITE");
                if (Index != null) {
                    string last = Index.LastIndex.ToString("N2");
                    // A positive change gets an explicit plus. A negative change already carries
                    // its minus from ToString, and zero gets no sign.
                    last += " ( " + ((Index.IndexChange) > 0 ? "+" : "") + (Index.IndexChange).ToString("N2");

                    // Percent change is the change divided by the previous close, times 100, and
                    // stays 0 when the close is not positive. Example: last 7100, change 50 and
                    // close 7050 give 50 / 7050 * 100 = 0.709, shown as 0.71. Under a culture with
                    // comma group separators, tbLast then reads Last 7,100.00 ( +50.00 / 0.71% ).
                    double changeP = 0;
                    if (Index.CloseIndex > 0) {
                        changeP = (Index.IndexChange / Index.CloseIndex) * 100;
                        last += " / " + changeP.ToString("N2") + "% )";
                    } else {
                        last += " / 0.00% )";
                    }

                    tbLast.Text = "Last " + last;
                    tbOpen.Text = "Open " + Index.OpenIndex.ToString("N2");
                    tbHigh.Text = "High " + Index.HighIndex.ToString("N2");
                    tbLow.Text = "Low " + Index.LowIndex.ToString("N2");
                    tbClose.Text = "Close " + Index.CloseIndex.ToString("N2");
                    tbTVal.Text = "TVal " + Index.TradableValue.ToString("N0");
                    tbTVol.Text = "TVol " + Index.TradableVolume.ToString("N0");
                    tbTFreq.Text = "TFreq " + Index.TotalFrequency.ToString("N0");

                    tbIHSGLast.Text = Index.LastIndex.ToString("N2");
                    tbIHSGChange.Text = (Index.IndexChange > 0 ? "+" : "") + Index.IndexChange.ToString("N2") + " (" + changeP.ToString("N2") + "%)";

                    // Each figure is colored against the previous close; the close compared with
                    // itself always gets the equal color.
                    TextBlockSetColor(tbLast, Index.LastIndex, Index.CloseIndex);
                    TextBlockSetColor(tbOpen, Index.OpenIndex, Index.CloseIndex);
                    TextBlockSetColor(tbHigh, Index.HighIndex, Index.CloseIndex);
                    TextBlockSetColor(tbLow, Index.LowIndex, Index.CloseIndex);
                    TextBlockSetColor(tbClose, Index.CloseIndex, Index.CloseIndex);

                    TextBlockSetColor(tbIHSGLast, Index.LastIndex, Index.CloseIndex);
                    // The change text is colored by whether it contains a plus, so a zero change,
                    // which shows no plus, takes the down color.
                    tbIHSGChange.Foreground = tbIHSGChange.Text.Contains("+") ? ThemeManager.PriceUpColor : ThemeManager.PriceDownColor;

                }
            }
            if (!App.AllComm.Connected) {
                App.Relogin();
                Console.WriteLine("DSetTALRANIA_OnQuoteDataChanged RELOGIN");
            }
        }

        /// <summary>
        /// The update runs through Dispatcher.Invoke, so the App flag and tbSession are changed on
        /// this window's thread whichever thread raised the event. An empty session changes
        /// nothing.
        /// </summary>
        private void DSetTALRANIA_OnSetMarketSession(object sender, EventArgs e) {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(delegate ()
            {
                string sessin = App.DSetTALRANIA.Session;
                if (string.IsNullOrEmpty(sessin)) {
                    return;
                }
                // Auto intraday requests stop once the session text contains End or Clos. The hour
                // check that follows turns them back on at any time before 10:00 local, since Hour
                // is at most 9 then. Example: a Closed session at 08:30 still leaves
                // App.isAutoRequestIntrday true, while at 16:00 it is false.
                if (sessin.Contains("End") || sessin.Contains("Clos")) {
                    App.isAutoRequestIntrday = false;
                } else {
                    App.isAutoRequestIntrday = true;
                }
                if (DateTime.Now.Hour <= 9) {
                    App.isAutoRequestIntrday = true;
                }
                tbSession.Text = sessin.ToUpper();
            }));
        }

        /// <summary>
        /// Picks the up, down or equal theme brush by comparing the price with the close; equal
        /// values, both zero included, give the equal color.
        /// </summary>
        private void TextBlockSetColor(TextBlock tb, double price, double close) {
            if (price < close) {
                tb.Foreground = ThemeManager.PriceDownColor;
            } else if (price > close) {
                tb.Foreground = ThemeManager.PriceUpColor;
            } else {
                tb.Foreground = ThemeManager.PriceEqualColor;
            }
        }

        /// <summary>
        /// For every accepted order it logs "#id@side" with status o. When order messages are on it
        /// also shows a green notice, and any side other than S is reported as buy.
        /// </summary>
        private void DSetTALRANIA_OnOrderSaveData(object sender, RTOrderSaveEventArgs e) {
            App.ListOrderActivity.Add(new App.Activity("#" + e.OrderID + "@" + e.BuySell, "o"));
            if (App.IsMessageOrder) {
                var sts = "Order Buy";
                if (e.BuySell == "S") {
                    sts = "Order Sell";
                }
                ShowNotif("Order Accepted", sts + " #" + (e.OrderID) + " accepted", true);
            }
        }

        /// <summary>
        /// Prints only when PrintTradeList_Click has armed PrintTrade. The flag is cleared before
        /// printing, so one request prints once.
        /// </summary>
        private void DSetTALRANIA_OnMIAllTradeList(object sender, EventArgs e) {
            if (PrintTrade) {
                PrintTrade = false;
                Print pn = new Print();
                pn.printTradeList();
            }
        }

        private void DSetTALRANIA_OnAllOrderLastData(object sender, EventArgs e) {
            if (PrintOrder) {
                PrintOrder = false;
                Print pn = new Print();
                pn.printAllOrder();
            }
        }

        /// <summary>
        /// After the portfolio loads, each client whose category is MARGIN shows the margin button
        /// and gets its own current-ratio request. The replies arrive in
        /// DSetTALRANIA_OnCurrentRatio.
        /// </summary>
        private void Portfolio_OnPortfolioLoaded(object sender, EventArgs e) {
            if (App.DSetTALRANIA.Client.Count > 0) {
                foreach (S21DSet.ClientRow row in App.DSetTALRANIA.Client) {
                    if (row.ClientCategory == "MARGIN") {
                        btnMargin.Visibility = Visibility.Visible;
                        App.RequestCurrentRatio(row.ClientID);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the parsed current ratio on the matching client row and turns the margin button
        /// red when it exceeds that client's MarginRatio. Example: a MarginRatio of 50 and a
        /// ClientRatio of 65 turn it red, while 40 leaves the button as it was. An unknown client
        /// ID changes nothing.
        /// </summary>
        private void DSetTALRANIA_OnCurrentRatio(object sender, CurrentRatioEventArgs e) {
            //bind margin ratio
            var isMargin = false;
            var dataClient = App.DSetTALRANIA.Client.FindByClientID(e.ClientID);
            if (dataClient != null) {
                var dafaultRatio = App.doubletryparse(dataClient.MarginRatio);
                var CRatio = App.doubletryparse(e.ClientRatio);
                dataClient.CurrentRatio = CRatio;
                if (CRatio > dafaultRatio) {
                    isMargin = true;
                }
            }
            if (isMargin) {
                btnMargin.Visibility = Visibility.Visible;
                var bc = new BrushConverter();
                btnMargin.Background = (Brush)bc.ConvertFrom("#ff0000");
            }
        }

        /// <summary>
        /// Housekeeping run once a second. While connected it counts toward a heartbeat, nudges a
        /// stalled portfolio load and shows a green indicator; while disconnected the indicator is
        /// red. It then applies idle logout, updates the clock and, from 23:00, raises the shutdown
        /// flags.
        /// </summary>
        private void TmrTick_Tick(object sender, EventArgs e) {
            string more = "";
            if (App.AllComm.Connected) {
                heartBeatCounter++;
                if (heartBeatCounter > 4) {
                    heartBeatCounter = 0;
                    App.DSetTALRANIA.SendRTCheckConnectData();
                    App.DSetTALRANIA.SendMICheckConnect();
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss:fff") + " Send HB  ==> RT ");
                }

                // Progress is compared with the previous tick. Unchanged means nothing arrived for
                // a full second, so components are queried again; changed only records the new
                // value. Example: 40 then 40 triggers a query, while 40 then 55 waits.
                if (!portfolio.IsHasAllData) {
                    //load all new portfolio properties
                    if (lastPortfolioProgress == portfolio.Progress) {
                        portfolio.QueryPortfolioComponents();
                    } else {
                        lastPortfolioProgress = portfolio.Progress;
                    }
                }
                var bc = new BrushConverter();
                indicator.Fill = (Brush)bc.ConvertFrom("#14cb00");

            } else {
                var bc = new BrushConverter();
                indicator.Fill = (Brush)bc.ConvertFrom("#ff0000");
            }


            // Idle logout applies only while PIN-logged in and when App.IdleTime is above zero
            // minutes. Logout_Click drops back to the state without PIN, and the notice names the
            // limit.
            if (App.LogonState == App.eLogonState.eStLogin) {
                if (App.IdleTime > 0) {
                    var t = App.IdleTimeDetector.GetIdleTimeInfo();
                    if (t.IdleTime.TotalMinutes >= App.IdleTime) {
                        Logout_Click(sender, new RoutedEventArgs());
                        ShowNotif("PIN", "Log out PIN, idle for " + App.IdleTime.ToString() + " minutes");
                    }
                }
            }
            dtDateTime.Text = DateTime.Now.ToString("dd MMM yyyy - HH:mm:ss") + more;
            // From 23:00 on, every tick sets the restart, forced-shutdown and stop-state flags;
            // forceShutDown also lets Window_Closing skip its confirmation.
            if (DateTime.Now.Hour >= 23) {
                App.ListUserActivity.Add(new App.Activity("Maintence Server", "Exit App"));
                App.RestartRequest = true;
                App.forceShutDown = true;
                App.ProgramState = App.eProgramState.eStStop;
            }
        }

        /// <summary>
        /// Escape handling: every active window other than the main one is closed. Only when none
        /// was closed and the container has children is the active MDI child closed.
        /// </summary>
        private void CloseLastActive() {
            var isWindow = true;
            foreach (Window window in Application.Current.Windows) {
                if (window.IsActive && window != this) {
                    isWindow = false;
                    window.Close();
                }
            }

            if (Container.Children.Count > 0 & isWindow) {
                Container.ActiveMdiChild.Close();
            }
        }

        /// <summary>
        /// Names of the forms that need PIN login. Logout_Click closes any open MDI child with one
        /// of these names, and SaveWorkspace leaves them out of the saved workspace, so they never
        /// reopen on load without a PIN.
        /// </summary>
        public bool isLoginPIN(string FormName) {
            switch (FormName) {
                case "OrderAmendLayout":
                case "OrderWithdrawLayout":
                case "QuickOrderLayout":
                case "QuickOrderMiniLayout":
                case "ChangePasswordLayout":
                case "ChangePINLayout":
                case "ForgetPinLayout":
                case "LoginPINLayout":
                case "SmartOrderBuyLayout":
                case "SmartOrderSellLayout":
                case "SmartOrderPortfolioLayout":
                case "SmartOrderOCOLayout":
                case "SmartOrderTrailingLayout":
                case "SmartOrderListLayout":
                case "OrderAdvBuyLayout":
                case "OrderAdvSellLayout":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when any application window's Name contains FrmName as a substring; an empty
        /// FrmName always gives false. Example: "Login" matches a window named LoginPINLayout.
        /// </summary>
        public bool isFormExist(string FrmName = "") {
            if (FrmName != "") {
                for (int i = Application.Current.Windows.Count - 1; i >= 0; i--) {
                    if (Application.Current.Windows[i].Name.Contains(FrmName)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// With a name, closes every window whose Name contains it, walking backwards so that
        /// closing one does not shift the windows still to visit. With no name, it closes every
        /// window except this one.
        /// </summary>
        public void ChildCloseAll(string FrmName = "") {
            if (FrmName != "") {
                for (int i = Application.Current.Windows.Count - 1; i >= 0; i--) {
                    if (Application.Current.Windows[i].Name.Contains(FrmName)) {
                        Application.Current.Windows[i].Close();
                    }
                }
            } else {
                foreach (Window window in Application.Current.Windows) {
                    if (window != this) {
                        window.Close();
                    }
                }
            }
        }

        //LoginPiN
        private void EnableDisableMenu(bool state) {
            // When state is true, enables the PIN-only items in both the main and the side menus
            // and disables Forget PIN; false does the opposite. On entering the PIN-logged-in
            // state it also closes form 33, the form mnuForgetPIN_Click opens.
            mnuPrintOrd.IsEnabled = state;
            mnuPrintTrd.IsEnabled = state;
            mnuWebReport.IsEnabled = state;
            mnuSideWebReport.IsEnabled = state;
            mnuAdvBuy.IsEnabled = state;
            mnuAdvSell.IsEnabled = state;
            mnuSmartBuy.IsEnabled = state;
            mnuSmartSell.IsEnabled = state;
            mnuSmartPortfolio.IsEnabled = state;
            mnuSmartOCO.IsEnabled = state;
            mnuSmartOrderList.IsEnabled = state;
            mnuSmartTrailingsell.IsEnabled = state;
            mnuForgetPIN.IsEnabled = !state;

            mnuPrintOrd.IsEnabled = state;
            mnuPrintTrd.IsEnabled = state;
            mnuWebReport.IsEnabled = state;
            mnuSideAdvBuy.IsEnabled = state;
            mnuSideAdvSell.IsEnabled = state;
            mnuSideSmartBuy.IsEnabled = state;
            mnuSideSmartSell.IsEnabled = state;
            mnuSideSmartPortfolio.IsEnabled = state;
            mnuSideSmartOCO.IsEnabled = state;
            mnuSideSmartOrderList.IsEnabled = state;
            mnuSideSmartTrailingsell.IsEnabled = state;
            if (state) {
                FormsCollectionManager.CloseFormExiting(33);
            }
        }

        /// <summary>
        /// Asks for PIN login and focuses the header PIN box; handlers that refuse when not
        /// PIN-logged in call this.
        /// </summary>
        public void Login_Click(object sender, RoutedEventArgs e) {
            ShowNotif("PIN Required", "Please login PIN to access");
            txtPIN.Focus();
        }

        private void txtPINBody_KeyDown(object sender, KeyEventArgs e) {
            if (txtPINBody.IsFocused) {
                if (e.Key == Key.Return) {
                    btnOKBody_Click(sender, new RoutedEventArgs());
                }
            }
        }

        /// <summary>
        /// Shows the PIN panel in the body (grdPinLogin) with a prompt; HideLoginPiN collapses it
        /// and clears the typed PIN.
        /// </summary>
        public void ShowLoginPiN() {
            ShowNotif("PIN Required", "Please login PIN to access");
            grdPinLogin.Visibility = Visibility.Visible;
            txtPINBody.Focus();
        }

        /// <summary>
        /// Clicking the blurred backdrop dismisses the panel without sending the PIN.
        /// </summary>
        private void bgBlur_MouseDown(object sender, MouseButtonEventArgs e) {
            HideLoginPiN();
        }

        private void HideLoginPiN() {
            grdPinLogin.Visibility = Visibility.Collapsed;
            txtPINBody.Password = "";
        }

        private void TxtPIN_KeyDown(object sender, KeyEventArgs e) {
            if (e.Key == Key.Return) {
                btnPINOK_Click(sender, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Sends the PIN from the header box and hides the body panel at once. The result arrives
        /// later through OnLogPinAccepted or OnLogPinDenied.
        /// </summary>
        public void btnPINOK_Click(object sender, RoutedEventArgs e) {
            SendLoginPIN(txtPIN.Password);
            HideLoginPiN();
        }

        /// <summary>
        /// The body panel stays open after sending, until the accepted handler hides it, so a
        /// denied PIN can be typed again there.
        /// </summary>
        private void btnOKBody_Click(object sender, RoutedEventArgs e) {
            SendLoginPIN(txtPINBody.Password);
        }

        /// <summary>
        /// Enters the PIN-logged-in state locally, with no server request, and sets the same menus
        /// and panels as an accepted PIN.
        /// </summary>
        public void SkipLoginPIN() {
            txtPIN.Password = "";
            App.ExitLoginState(App.eLogonState.eStLogin);
            EnableDisableMenu(true);
            HideLoginPiN();
            grdPIN.Visibility = Visibility.Collapsed;
            grdLogOutPIN.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Refuses an empty PIN or a disconnected link with a notice. Otherwise it wraps the user
        /// id and PIN in an RTLogOnPin frame and sends it over the remote trading link.
        /// </summary>
        private void SendLoginPIN(string _PIN) {
            if (string.IsNullOrEmpty(_PIN)) {
                ShowNotif("Login PIN", "Pin cannot be Empty");
                return;
            }
            if (!App.AllComm.Connected) {
                ShowNotif("Login PIN", "You are disconnected from the server");
                return;
            }

            RTLogOnPin logonPIN = new RTLogOnPin();
            logonPIN.UserId = App.DSetTALRANIA.LoginData.UserId;
            logonPIN.PIN = _PIN;
            RemoteTradingFraming frame = new RemoteTradingFraming();
            App.AllComm.SendDataRT(frame.CreateFrame(logonPIN, 0));
        }

        /// <summary>
        /// Leaves the PIN-logged-in state. Menus are disabled, and open MDI children listed by
        /// isLoginPIN are closed from the end so the indexes stay valid. The header PIN entry comes
        /// back, and windows whose name contains Login are closed.
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e) {
            ShowNotif("PIN", "Log out PIN");
            EnableDisableMenu(false);

            for (int i = Container.Children.Count - 1; i >= 0; i--) {
                var frm = Container.Children[i].Name;
                if (isLoginPIN(frm)) {
                    Container.Children[i].Close();
                }
            }
            HideLoginPiN();
            grdPIN.Visibility = Visibility.Visible;
            grdLogOutPIN.Visibility = Visibility.Collapsed;
            App.ExitLoginState(App.eLogonState.eStLogoff);

            ChildCloseAll("Login");
        }

        /// <summary>
        /// Replies meant for other users are ignored. The user ids are compared upper-cased, so a
        /// difference in case still matches. A denial clears the header box and shows the server's
        /// reason.
        /// </summary>
        private void DSetTALRANIA_OnLogPinDenied(object sender, RTLogOnPinDeniedEventArgs e) {
            if (App.DSetTALRANIA.LoginData.UserId.ToUpper() == e.Data.UserId.ToUpper()) {
                txtPIN.Password = "";
                ShowNotif("PIN", e.Data.Reason);
                App.ListUserActivity.Add(new App.Activity(e.Data.Reason, "Login PIN"));
            }
        }

        /// <summary>
        /// An accepted PIN for this user moves App into the logged-in state. It then enables the
        /// PIN menus and swaps the header PIN entry for the log-out control.
        /// </summary>
        private void DSetTALRANIA_OnLogPinAccepted(object sender, RTLogOnPinEventArgs e) {
            if (App.DSetTALRANIA.LoginData.UserId.ToUpper() == e.Data.UserId.ToUpper()) {
                txtPIN.Password = "";
                ShowNotif("PIN", e.Data.Reason, true);
                App.ListUserActivity.Add(new App.Activity(e.Data.Reason, "Login PIN"));
                App.ExitLoginState(App.eLogonState.eStLogin);
                HideLoginPiN();
                EnableDisableMenu(true);
                grdPIN.Visibility = Visibility.Collapsed;
                grdLogOutPIN.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Changing the password needs PIN login first; without it the PIN panel is shown and
        /// nothing opens. Changing the PIN follows the same rule.
        /// </summary>
        private void ChangePass_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(31);
        }

        private void ChangePIN_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(32);
        }

        /// <summary>
        /// Forget PIN is offered only while not PIN-logged in; when logged in, the click does
        /// nothing.
        /// </summary>
        private void mnuForgetPIN_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState == App.eLogonState.eStLogin) {
                return;
            }
            FormsCollectionManager.DisplayForm(33);
        }

        //OrderData
        private void PrintOrderList_Click(object sender, RoutedEventArgs e) {
            // Arms the one-shot print flag before requesting the orders, so the reply event knows
            // to print; the trade list below works the same way.
            PrintOrder = true;
            App.RequestAllOrder();
        }

        private void PrintTradeList_Click(object sender, RoutedEventArgs e) {
            PrintTrade = true;
            App.RequestAllRTTradeData("0");
        }

        private void WithdrawCash_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            FormsCollectionManager.DisplayForm(103);
        }

        private void Exit_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        //border left
        public void mnuBuy_Click(object sender, RoutedEventArgs e) {
            //authorized menu
            var msg = "Order Buy";
            // Buy entry. It refuses when buying is not permitted, prompts for PIN when not logged
            // in and then carries on. It sets App.TrxID to 1 before the order entry form (number
            // 7) is created or switched, matching how LoadWorkspace picks 1 for titles with Buy.
            // When GetForm gives no new form, the open one is found: if its title is already Order
            // Buy nothing happens. Otherwise it is focused, switched through SetBuySell and
            // retitled, and its OrderEntryLayout tab header is renamed.
            if (!isEnableBuy) {
                ShowNotif(msg, "Your are not allow to buy, please contact customer service");
                return;
            }

            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            App.TrxID = 1;

            // The title is passed along so a newly created form opens already labelled for this
            // side.
            var form = FormsCollectionManager.GetForm(7, msg);
            if (form != null) {
                Container.Children.Add(form);
            } else {
                // change title
                var FormOrder = FormsCollectionManager.FormsExiting(7);
                // Item3 gates the switch; Item1 is tried before Item2, so only one of them is
                // switched.
                if (FormOrder.Item3) {
                    if (FormOrder.Item1 != null) {
                        if (FormOrder.Item1.Title == msg) {
                            return;
                        }
                        FormOrder.Item1.Focus();
                        ((OrderEntryLayout)FormOrder.Item1.Content).SetBuySell();
                        FormOrder.Item1.Title = msg;
                    } else if (FormOrder.Item2 != null) {
                        if (FormOrder.Item2.Title == msg) {
                            return;
                        }
                        FormOrder.Item2.Focus();
                        ((OrderEntryLayout)FormOrder.Item2.Content).SetBuySell();
                        FormOrder.Item2.Title = msg;
                    }
                    //change tab
                    var tab = ListTabitem.Cast<TabItem>().SingleOrDefault(i => i.Name.Equals("OrderEntryLayout"));
                    tab.Header = msg;
                }
            }
        }

        /// <summary>
        /// Mirror of mnuBuy_Click for the sell side, with App.TrxID 2 and the title Order Sell.
        /// </summary>
        public void mnuSell_Click(object sender, RoutedEventArgs e) {
            var msg = "Order Sell";
            if (!isEnableSell) {
                ShowNotif(msg, "Your are not allow to sell, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            App.TrxID = 2;
            var form = FormsCollectionManager.GetForm(7, msg);
            if (form != null) {
                Container.Children.Add(form);
            } else {
                // Change title
                var FormOrder = FormsCollectionManager.FormsExiting(7);
                if (FormOrder.Item3) {
                    if (FormOrder.Item1 != null) {
                        if (FormOrder.Item1.Title == msg) {
                            return;
                        }
                        FormOrder.Item1.Focus();
                        ((OrderEntryLayout)FormOrder.Item1.Content).SetBuySell();
                        FormOrder.Item1.Title = msg;
                    } else if (FormOrder.Item2 != null) {
                        if (FormOrder.Item2.Title == msg) {
                            return;
                        }
                        FormOrder.Item2.Focus();
                        ((OrderEntryLayout)FormOrder.Item2.Content).SetBuySell();
                        FormOrder.Item2.Title = msg;
                    }
                    //change tab
                    var tab = ListTabitem.Cast<TabItem>().SingleOrDefault(i => i.Name.Equals("OrderEntryLayout"));
                    tab.Header = msg;
                }
            }
        }

        /// <summary>
        /// Advanced buy needs the buy permission and returns after prompting when not PIN-logged
        /// in; advanced sell below does the same with the sell permission.
        /// </summary>
        private void mnuAdvBuy_Click(object sender, RoutedEventArgs e) {
            //authorized menu
            if (!isEnableBuy) {
                ShowNotif("Adv Buy", "Your are not allow to adv buy, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                Login_Click(sender, e);
                return;
            }

            FormsCollectionManager.DisplayForm(23);
        }

        private void mnuAdvSell_Click(object sender, RoutedEventArgs e) {
            //authorized menu
            if (!isEnableSell) {
                ShowNotif("Adv Sell", "Your are not allow to adv sell, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                Login_Click(sender, e);
                return;
            }
            FormsCollectionManager.DisplayForm(24);
        }

        /// <summary>
        /// Amend opens form 10. If one is already open, it filters that form again on App.OrderId
        /// instead of opening a second one.
        /// </summary>
        public void mnuAmend_Click(object sender, RoutedEventArgs e) {
            if (!isEnableAmend) {
                ShowNotif("Amend", "Your are not allow to amend, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                Login_Click(sender, e);
                return;
            }

            //connect mdicontainer
            var form = FormsCollectionManager.GetForm(10);
            if (form != null) {
                Container.Children.Add(form);
            } else {
                form = FormsCollectionManager.FormExiting(10);
                if (form != null) {
                    ((OrderAmendLayout)form.Content).SetFilterCondition(App.OrderId);
                }
            }
        }

        /// <summary>
        /// Withdraw reuses an open form 11 by reloading its order list instead of opening a second
        /// one.
        /// </summary>
        public void mnuWithdraw_Click(object sender, RoutedEventArgs e) {
            if (!isEnableWithdraw) {
                ShowNotif("Withdraw", "Your are not allow to withdraw, please contact customer service");
                return;
            }

            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            // connect mdicontainer
            var form = FormsCollectionManager.GetForm(11);
            if (form != null) {
                Container.Children.Add(form);
            } else {
                form = FormsCollectionManager.FormExiting(11);
                if (form != null) {
                    ((OrderWithdrawLayout)form.Content).DisplayOrderList();
                }
            }
        }

        /// <summary>
        /// Quick Order needs all four order permissions and PIN login. When GetForm gives no new
        /// form, nothing else happens.
        /// </summary>
        public void QuickOrder_Click(object sender, RoutedEventArgs e) {
            if (!isEnableBuy || !isEnableSell || !isEnableAmend || !isEnableWithdraw) {
                ShowNotif("Quick Order", "Your are not allow to access Quick Order, please contact customer service");
                return;
            }

            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            // connect mdicontainer
            var form = FormsCollectionManager.GetForm(8);
            if (form != null) {
                Container.Children.Add(form);
            }
        }

        /// <summary>
        /// Closes any open form 9 first, so each call gets a fresh Quick Order Mini filled with the
        /// given stock and price through SetData.
        /// </summary>
        public void OpenQuickOrderMini(string lastStockId, string price) {
            if (!isEnableBuy || !isEnableSell) {
                ShowNotif("Quick Order Mini", "Your are not allow to access Quick Order Mini, please contact customer service");
                return;
            }

            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.CloseFormExiting(9);
            var formm = FormsCollectionManager.GetForm(9);
            // connect mdicontainer
            if (formm != null) {
                Container.Children.Add(formm);
                ((QuickOrderMiniLayout)formm.Content).SetData(lastStockId, price);
            }
        }

        /// <summary>
        /// Exercise rights share the buy permission.
        /// </summary>
        private void ExerciseRight_Click(object sender, RoutedEventArgs e) {
            if (!isEnableBuy) {
                ShowNotif("Exercise Right", "Your are not allow to access Exercise Right, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }

            FormsCollectionManager.DisplayForm(22);
        }

        /// <summary>
        /// ETF orders also use the buy permission.
        /// </summary>
        private void mnuOrderETF_Click(object sender, RoutedEventArgs e) {
            if (!isEnableBuy) {
                ShowNotif("Order ETF", "Your are not allow to Order ETF, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            FormsCollectionManager.DisplayForm(20);
        }

        /// <summary>
        /// Order Multiple needs both the buy and the sell permission, as Quick Matrix below does.
        /// </summary>
        private void mnuOrderMultiple_Click(object sender, RoutedEventArgs e) {
            if (!isEnableBuy || !isEnableSell) {
                ShowNotif("Order Multiple", "Your are not allow to access Order Multiple, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            FormsCollectionManager.DisplayForm(21);
        }

        private void Matrix_Click(object sender, RoutedEventArgs e) {
            if (!isEnableBuy || !isEnableSell) {
                ShowNotif("Quick Matrix", "Your are not allow to access Quick Matrix, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }

            FormsCollectionManager.DisplayForm(25);
        }

        /// <summary>
        /// Fast Order needs all four order permissions, like Quick Order.
        /// </summary>
        private void mnuFastOrder_Click(object sender, RoutedEventArgs e) {
            if (!isEnableBuy || !isEnableSell || !isEnableAmend || !isEnableWithdraw) {
                ShowNotif("Fast Order", "Your are not allow to access Quick Order, please contact customer service");
                return;
            }

            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            FormsCollectionManager.DisplayForm(6);
        }

        /// <summary>
        /// Opens an external web page through the shell; any exception from starting the process is
        /// swallowed.
        /// </summary>
        private void EIPO_Click(object sender, RoutedEventArgs e) {
            try {
                System.Diagnostics.Process.Start("https://www.e-ipo.co.id/en");
            } catch {

            }
        }

        /// <summary>
        /// Same pattern as EIPO_Click, for a chat link.
        /// </summary>
        private void tbWhatsapp_MouseDown(object sender, MouseButtonEventArgs e) {
            try {
                System.Diagnostics.Process.Start("https://api.whatsapp.com/send/?phone=620000000000&text&type=phone_number&app_absent=0");
            } catch {

            }
        }

        /// <summary>
        /// Account info, portfolio, order list and trade list show the PIN prompt when needed and
        /// open their forms afterwards either way.
        /// </summary>
        private void mnuAccountInfo_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            FormsCollectionManager.DisplayForm(102);
        }

        private void Portfolio_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            FormsCollectionManager.DisplayForm(101);
        }

        private void OrderList_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            FormsCollectionManager.DisplayForm(200);
        }

        private void TradeList_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
            }
            FormsCollectionManager.DisplayForm(204);
        }

        //Track
        public void OrderTrack(string Stock = "", string Side = "", string Price = "",string MarketOrderID="") {
            // Opens or reuses form 330 and sends it a tracking request. A market order id wins and
            // is sent alone. Otherwise stock, side and price go as filters, with the price first
            // passed through App.doubletryparse and back to text.
            var form = FormsCollectionManager.GetForm(330);
            if (form != null) {
                Container.Children.Add(form);
            } else {
                form = FormsCollectionManager.FormExiting(330);
            }
            if (form != null) {
                Price = App.doubletryparse(Price).ToString();
                if (!string.IsNullOrEmpty(MarketOrderID)) {
                    ((OrderTrackingLayout)form.Content).Request(MarketOrderID, "", "", "");
                    return;
                }
                if (!string.IsNullOrEmpty(Stock) || !string.IsNullOrEmpty(Side) || !string.IsNullOrEmpty(Price)) {
                    ((OrderTrackingLayout)form.Content).Request("", Stock, Side, Price);
                }
            }
        }

        //Smart Order
        private void SmartBuy_Click(object sender, RoutedEventArgs e) {
            // Smart order handlers each check the permission for their side, then need PIN login
            // and return if it is missing, before opening their form. The portfolio, OCO and
            // trailing variants use the sell permission.
            if (!isEnableBuy) {
                ShowNotif("Smart Buy", "Your are not allow to access Smart Order Buy, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(41);
        }

        private void SmartSell_Click(object sender, RoutedEventArgs e) {
            if (!isEnableSell) {
                ShowNotif("Smart Order Sell", "Your are not allow to access Smart Order Sell, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(42);
        }

        private void SmartPortfolio_Click(object sender, RoutedEventArgs e) {
            if (!isEnableSell) {
                ShowNotif("Smart Order Portfolio", "Your are not allow to access Smart Order Portfolio, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(44);
        }

        private void SmartOCO_Click(object sender, RoutedEventArgs e) {
            if (!isEnableSell) {
                ShowNotif("Smart Order OCO", "Your are not allow to access Smart Order OCO, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(43);
        }

        private void mnuSmartTrailingsell_Click(object sender, RoutedEventArgs e) {
            if (!isEnableSell) {
                ShowNotif("Smart Order Trailing Sell", "Your are not allow to access Smart Order Trailing Sell, please contact customer service");
                return;
            }
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(45);
        }

        /// <summary>
        /// The smart order list checks only PIN login, as the web report below does.
        /// </summary>
        private void SmartOrderList_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(40);
        }

        private void WebReport_Click(object sender, RoutedEventArgs e) {
            if (App.LogonState != App.eLogonState.eStLogin) {
                ShowLoginPiN();
                return;
            }
            FormsCollectionManager.DisplayForm(400);
        }

        // SESION
        private bool ConfirmClose() {
            // Asks for confirmation. On yes it logs the exit, saves the current workspace to its
            // slot file, stores the slot as LastWS in user settings, writes the order activity
            // list as JSON and sets the stop state. It then returns true so Window_Closing lets
            // the close go ahead. On no it returns false and saves nothing.
            Confirm dg = new Confirm();
            dg.SetMessage("Exit", "Are you sure?");
            if (dg.ShowDialog().Value) {
                App.ListUserActivity.Add(new App.Activity("Close App", "Exit App"));

                SaveWorkspace();

                Properties.Settings.Default.LastWS = (int)currentWorkspace;
                Properties.Settings.Default.Save();
                string ttt = JsonConvert.SerializeObject(App.ListOrderActivity);
                App.SaveData(App.FileOrderActivity, ttt);

                App.ProgramState = App.eProgramState.eStStop;
                return true;
            }

            return false;
        }

        //WS
        private enum WorkspaceState {
            /// <summary>
            /// Slot numbers: the int value is what LastWS stores and what Window_Loaded casts back;
            /// None gets an empty file name in getWorkspaceFile.
            /// </summary>
            None,
            Workspace1,
            Workspace2,
            Workspace3,
            Workspace4,
            Workspace5,
            Workspace6
        }

        /// <summary>
        /// Each workspace button switches to its slot, then unchecks the other toggles;
        /// getWorkspaceFile inside LoadWorkspace has already checked the chosen one.
        /// </summary>
        private void WS01_Click(object sender, RoutedEventArgs e) {
            LoadWorkspace(WorkspaceState.Workspace1);
            isActiveWorkspace(BtnWS11);
        }

        private void WS02_Click(object sender, RoutedEventArgs e) {
            LoadWorkspace(WorkspaceState.Workspace2);
            isActiveWorkspace(BtnWS21);
        }

        private void WS03_Click(object sender, RoutedEventArgs e) {
            LoadWorkspace(WorkspaceState.Workspace3);
            isActiveWorkspace(BtnWS31);
        }

        private void WS04_Click(object sender, RoutedEventArgs e) {
            LoadWorkspace(WorkspaceState.Workspace4);
            isActiveWorkspace(BtnWS41);
        }

        private void WS05_Click(object sender, RoutedEventArgs e) {
            LoadWorkspace(WorkspaceState.Workspace5);
            isActiveWorkspace(BtnWS51);
        }

        private void WS06_Click(object sender, RoutedEventArgs e) {
            LoadWorkspace(WorkspaceState.Workspace6);
            isActiveWorkspace(BtnWS61);
        }

        /// <summary>
        /// Unchecks every toggle in gridWorkspace except the given one; every child of that grid is
        /// cast to ToggleButton.
        /// </summary>
        private void isActiveWorkspace(ToggleButton currentToggle) {
            foreach (ToggleButton togg in gridWorkspace.Children) {
                if (togg != currentToggle) {
                    togg.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Shared menu handler: the clicked item's Tag is the form number to display.
        /// </summary>
        private void MenuItemClick(object sender, RoutedEventArgs e) {
            FormsCollectionManager.DisplayForm(GetTag(sender));
        }

        /// <summary>
        /// Reads Tag through reflection, so any element type works. No Tag property gives 0;
        /// otherwise the Tag string is parsed as an invariant-culture integer, so "204" gives 204.
        /// </summary>
        public int GetTag(object owner) {
            var property = owner.GetType().GetProperty("Tag");
            if (property == null) {
                return 0;
            }
            return Convert.ToInt32((string)property.GetValue(owner, null), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Routes a search pick by its menu tag to the same handler a menu click would run, so the
        /// permission and PIN checks apply; 999 and unknown tags go straight to DisplayForm. Tag 7
        /// uses the picked name: one containing SELL in any case opens the sell entry, anything
        /// else the buy entry. Tags 901 to 906 select workspaces 1 to 6, and 921 and 922 print
        /// orders and trades.
        /// </summary>
        public void PubDisplayFormSerach(string name, int tag) {
            if (tag == 999) {
                FormsCollectionManager.DisplayForm(tag);
            } else if (tag == 921) {
                PrintOrderList_Click(null, null);
            } else if (tag == 922) {
                PrintTradeList_Click(null, null);
            } else if (tag == 1000) {
                Exit_Click(null, null);
            } else if (tag == 901) {
                WS01_Click(null, null);
            } else if (tag == 902) {
                WS02_Click(null, null);
            } else if (tag == 903) {
                WS03_Click(null, null);
            } else if (tag == 904) {
                WS04_Click(null, null);
            } else if (tag == 905) {
                WS05_Click(null, null);
            } else if (tag == 906) {
                WS06_Click(null, null);
            } else if (tag == 102) {
                mnuAccountInfo_Click(null, null);
            } else if (tag == 103) {
                WithdrawCash_Click(null, null);
            } else if (tag == 101) {
                Portfolio_Click(null, null);
            } else if (tag == 400) {
                WebReport_Click(null, null);
            } else if (tag == 31) {
                ChangePass_Click(null, null);
            } else if (tag == 32) {
                ChangePIN_Click(null, null);
            } else if (tag == 410) {
                mnuForgetPIN_Click(null, null);
            } else if (tag == 7) {
                if (name.ToUpper().Contains("SELL")) {
                    mnuSell_Click(null, null);
                } else {
                    mnuBuy_Click(null, null);
                }
            } else if (tag == 200) {
                OrderList_Click(null, null);
            } else if (tag == 204) {
                TradeList_Click(null, null);
            } else if (tag == 8) {
                QuickOrder_Click(null, null);
            } else if (tag == 20) {
                mnuOrderETF_Click(null, null);
            } else if (tag == 21) {
                mnuOrderMultiple_Click(null, null);
            } else if (tag == 22) {
                ExerciseRight_Click(null, null);
            } else if (tag == 6) {
                mnuFastOrder_Click(null, null);
            } else if (tag == 40) {
                SmartOrderList_Click(null, null);
            } else if (tag == 41) {
                SmartBuy_Click(null, null);
            } else if (tag == 42) {
                SmartSell_Click(null, null);
            } else if (tag == 43) {
                SmartOCO_Click(null, null);
            } else if (tag == 44) {
                SmartPortfolio_Click(null, null);
            } else if (tag == 45) {
                mnuSmartTrailingsell_Click(null, null);
            } else if (tag == 850) {
                EIPO_Click(null, null);
            } else {
                FormsCollectionManager.DisplayForm(tag);
            }
        }

        /// <summary>
        /// Fallback layouts for a slot with no usable file; Workspace6 and None share the first
        /// layout.
        /// </summary>
        private void LoadDefault(WorkspaceState state) {
            switch (state) {
                case WorkspaceState.Workspace1:
                    LoadDefaultWP1();
                    break;
                case WorkspaceState.Workspace2:
                    LoadDefaultWP2();
                    break;
                case WorkspaceState.Workspace3:
                    LoadDefaultWP3();
                    break;
                case WorkspaceState.Workspace4:
                    LoadDefaultWP4();
                    break;
                case WorkspaceState.Workspace5:
                    LoadDefaultWP5();
                    break;
                case WorkspaceState.Workspace6:
                    LoadDefaultWP1();
                    break;
                default:
                    LoadDefaultWP1();
                    break;
            }
        }

        /// <summary>
        /// Lays out six form-600 children in a grid of three columns by two rows, and one form 700
        /// down the right quarter, all sized from the container. Example: a 1600 by 810 container
        /// gives rows of (810 - 10) / 2 = 400 and columns of 1600 / 4 = 400. The grid forms then
        /// sit at x 0, 400 and 800 and at y 0 and 400, and form 700 sits at x 1200, 800 high. Each
        /// grid form gets i or i + 3 as its count, 0 to 5.
        /// </summary>
        private void LoadDefaultWP1() {
            double forRowHeight = (Container.ActualHeight - 10) / 2;
            double forRowWidth = Container.ActualWidth / 4;

            string[] code = { "AALI", "ASII","BBCA","TLKM","BBRI", "GGRM"};
            for (int i = 0; i <= 2; i++) {
                FormsCollectionManager.DisplayForm(-1, new Child(600, code[i], forRowWidth * i, 0, forRowHeight, forRowWidth, 0, "", i));
                FormsCollectionManager.DisplayForm(-1, new Child(600, code[i + 3], forRowWidth * i, forRowHeight, forRowHeight, forRowWidth, 0, "", i + 3));
            }

            //trade
            FormsCollectionManager.DisplayForm(-1, new Child(700, "", Container.ActualWidth - forRowWidth, 0, Container.ActualHeight - 10, forRowWidth));
        }

        /// <summary>
        /// Eight form-600 children in a grid of four columns by two rows that fills the full width,
        /// with code i on top and code i + 4 below it.
        /// </summary>
        private void LoadDefaultWP2() {
            double forRowHeight = (Container.ActualHeight - 10) / 2;
            double forRowWidth = Container.ActualWidth / 4;

            string[] code = { "AALI", "ASII", "BBCA", "TLKM", "BBRI", "GGRM", "BRIS","GOTO" };

            for (int i = 0; i <= 3; i++) {
                FormsCollectionManager.DisplayForm(-1, new Child(600, code[i], forRowWidth * i, 0, forRowHeight, forRowWidth, 0, "", i));
                FormsCollectionManager.DisplayForm(-1, new Child(600, code[i + 4], forRowWidth * i, forRowHeight, forRowHeight, forRowWidth, 0, "", i + 4));
            }
        }

        /// <summary>
        /// Three form-600 children across the top three quarters, form 500 spanning that same width
        /// below them, and form 700 down the right quarter.
        /// </summary>
        private void LoadDefaultWP3() {
            double forRowHeight = (Container.ActualHeight - 10) / 2;
            double forRowWidth = Container.ActualWidth / 4;

            string[] code = { "AALI", "ASII", "BBCA" };

            for (int i = 0; i <= 2; i++) {
                FormsCollectionManager.DisplayForm(-1, new Child(600, code[i], forRowWidth * i, 0, forRowHeight, forRowWidth, 0, "", i));
            }

            //market
            FormsCollectionManager.DisplayForm(-1, new Child(500, "", 0, forRowHeight, forRowHeight, forRowWidth * 3));

            //trade
            FormsCollectionManager.DisplayForm(-1, new Child(700, "", Container.ActualWidth - forRowWidth, 0, Container.ActualHeight - 10, forRowWidth));
        }

        /// <summary>
        /// Same as the third layout, with form 200 in the lower band instead of 500.
        /// </summary>
        private void LoadDefaultWP4() {
            double forRowHeight = (Container.ActualHeight - 10) / 2;
            double forRowWidth = Container.ActualWidth / 4;

            string[] code = { "AALI", "ASII", "BBCA" };

            for (int i = 0; i <= 2; i++) {
                FormsCollectionManager.DisplayForm(-1, new Child(600, code[i], forRowWidth * i, 0, forRowHeight, forRowWidth, 0, "", i));
            }

            //order book
            FormsCollectionManager.DisplayForm(-1, new Child(200, "", 0, forRowHeight, forRowHeight, forRowWidth * 3));

            //trade
            FormsCollectionManager.DisplayForm(-1, new Child(700, "", Container.ActualWidth - forRowWidth, 0, Container.ActualHeight - 10, forRowWidth));
        }


        /// <summary>
        /// Keeps 400 pixels on the right. The rest is split into two columns for a two-by-two grid,
        /// and form 700 sits at the width minus 400 with a width of 380. Example: a 1600-wide
        /// container gives columns of (1600 - 400) / 2 = 600.
        /// </summary>
        private void LoadDefaultWP5() {
            double forRowHeight = (Container.ActualHeight - 10) / 2;
            double forRowWidth = (Container.ActualWidth - 400) / 2;

            string[] code = { "AALI", "ASII", "BBCA", "TLKM" };

            for (int i = 0; i <= 1; i++) {
                FormsCollectionManager.DisplayForm(-1, new Child(600, code[i], forRowWidth * i, 0, forRowHeight, forRowWidth, 0, "", i));
                FormsCollectionManager.DisplayForm(-1, new Child(600, code[i + 2], forRowWidth * i, forRowHeight, forRowHeight, forRowWidth, 0, "", i + 2));
            }

            //trade
            FormsCollectionManager.DisplayForm(-1, new Child(700, "", Container.ActualWidth - 400, 0, Container.ActualHeight - 10, 380));
        }

        /// <summary>
        /// Sets workspaceFile to the slot's JSON name and checks its toggle; for None the name is
        /// empty and no toggle changes.
        /// </summary>
        private void getWorkspaceFile(WorkspaceState state, string Color = "white") {
            switch (state) {   
                case WorkspaceState.Workspace1:
                    workspaceFile = "workspace1.json";
                    BtnWS11.IsChecked = true;
                    break;
                case WorkspaceState.Workspace2:
                    workspaceFile = "workspace2.json";
                    BtnWS21.IsChecked = true;
                    break;
                case WorkspaceState.Workspace3:
                    workspaceFile = "workspace3.json";
                    BtnWS31.IsChecked = true;
                    break;
                case WorkspaceState.Workspace4:
                    workspaceFile = "workspace4.json";
                    BtnWS41.IsChecked = true;
                    break;
                case WorkspaceState.Workspace5:
                    workspaceFile = "workspace5.json";
                    BtnWS51.IsChecked = true;
                    break;
                case WorkspaceState.Workspace6:
                    workspaceFile = "workspace6.json";
                    BtnWS61.IsChecked = true;
                    break;
                default:
                    workspaceFile = "";
                    break;
            }
        }

        /// <summary>
        /// Saves the current slot. Every MDI child and every detached window, except PIN forms,
        /// becomes a Child record holding its form number, stock code, position, size, title, count
        /// and link. MDI children are stored as type 0 with their Position, windows as type 1 with
        /// Left and Top. Maximized or minimized forms are set back to Normal first so the normal
        /// size is stored, which also changes them on screen. The array is written as JSON to the
        /// slot file.
        /// </summary>
        private void SaveWorkspace() {
            getWorkspaceFile(currentWorkspace, "white");

            ListFomsWorkpace.Clear();
            foreach (MdiChild chidd in Container.Children) {
                if (isLoginPIN(chidd.Name)) {
                    continue;
                }

                if (chidd.WindowState != WindowState.Normal) {
                    chidd.WindowState = WindowState.Normal;
                }
                var formData = "";
                // OrderBookRedis forms report their stock through GetLastStock; every other form
                // goes through FormsCollectionManager.GetCode by form number.
                if (chidd.Name.Contains("OrderBookRedis")) {
                    formData = ((OrderBookRedis)chidd.Content).GetLastStock();
                } else {
                    formData = FormsCollectionManager.GetCode(chidd.Content, chidd.FormNumber);
                }

                var ch = new Child(chidd.FormNumber, formData, chidd.Position.X, chidd.Position.Y, chidd.Height, chidd.Width, 0, chidd.Title, chidd.FormCount, chidd.FormLink);
                ListFomsWorkpace.Add(ch);
            }
            foreach (FormChild chidd in App.Children) {
                if (isLoginPIN(chidd.Name)) {
                    continue;
                }

                if (chidd.WindowState != WindowState.Normal) {
                    chidd.WindowState = WindowState.Normal;
                }
                var formData = "";
                if (chidd.Name.Contains("OrderBookRedis")) {
                    formData = ((OrderBookRedis)chidd.Content).GetLastStock();
                } else {
                    formData = FormsCollectionManager.GetCode(chidd.Content, chidd.FormNumber);
                }
                
                var ch = new Child(chidd.FormNumber, formData, chidd.Left, chidd.Top, chidd.Height, chidd.Width, 1, chidd.Title, chidd.FormCount, chidd.FormLink);
                ListFomsWorkpace.Add(ch);
            }

            string json = JsonConvert.SerializeObject(ListFomsWorkpace.ToArray());
            App.SaveData(workspaceFile, json);
        }

        /// <summary>
        /// Switches to a slot. A repeat click on the current slot is ignored unless isAutoSave is
        /// false; otherwise the current layout is saved, everything is closed and the slot's file
        /// is read. Type 0 records reopen as MDI children and the others as windows. An empty file
        /// falls back to the slot's default layout. currentWorkspace is set only at the end, so the
        /// save above still writes to the previous slot's file.
        /// </summary>
        private void LoadWorkspace(WorkspaceState state, bool isAutoSave = true) {
            HideLoginPiN();
            if (currentWorkspace == state && isAutoSave) {
                return;
            }
            if (isAutoSave) {
                SaveWorkspace();
            }
            CloseAll();

            getWorkspaceFile(state, "Lime");

            ListFomsWorkpace.Clear();

            var json = App.LoadData(workspaceFile);
            if (!string.IsNullOrEmpty(json)) {
                try {
                    ListFomsWorkpace = JsonConvert.DeserializeObject<List<Child>>(json);
                    if (ListFomsWorkpace.Count > 0) {
                        foreach (Child frmWorkpace in ListFomsWorkpace) {
                            if (frmWorkpace.FormType == 0) {
                                // Form 7 is order entry. App.TrxID is set from its saved title
                                // before it opens, so it comes back on the same side: 1 for a
                                // title containing Buy and 2 otherwise.
                                if (frmWorkpace.FormNumber == 7) {
                                    if (frmWorkpace.FormTitle.Contains("Buy")) {
                                        App.TrxID = 1;
                                    } else {
                                        App.TrxID = 2;
                                    }
                                }
                                FormsCollectionManager.DisplayForm(-1, frmWorkpace);
                            } else {
                                FormsCollectionManager.DisplayWindow(-1, frmWorkpace);
                            }
                        }
                    }
                } catch {
                    // A failure to deserialize or display partway through falls back to the
                    // default layout; forms already opened from the file stay open.
                    LoadDefault(state);
                }
            } else {
                LoadDefault(state);
            }
            currentWorkspace = state;
        }

        /// <summary>
        /// Empties the tab strip and the MDI container, then closes detached windows from a
        /// snapshot array, last first, so the loop does not depend on App.Children while windows
        /// close.
        /// </summary>
        public void CloseAll() {
            TabForms.SelectedItem = null;
            ListTabitem.Clear();
            Container.Children.Clear();

            var frm = App.Children.ToArray();
            if (frm != null) {
                if (frm.Length > 0) {
                    for (int i = frm.Length - 1; i >= 0; i--) {
                        frm[i].Close();
                    }
                }
            }
        }

        //notif
        private static double opacityNotif = 1;
        /// <summary>
        /// Fade timer for the notice banner; ShowNotif starts it and HideNotif stops it.
        /// opacityNotif above holds the banner's current opacity.
        /// </summary>
        private DispatcherTimer tmrNotif = new DispatcherTimer();

        /// <summary>
        /// Sets the window font, which child elements inherit unless they set their own, then calls
        /// App.InvokeChangeFont.
        /// </summary>
        public void ApplyFont(string defaultFont = "Microsoft Sans Serif", double fontSize = 12) {
            this.FontFamily = new FontFamily(defaultFont);
            this.FontSize = fontSize;
            App.InvokeChangeFont();
        }

        /// <summary>
        /// The banner stays fully opaque for 100 ticks, then loses 0.01 opacity per tick and hides
        /// once it reaches 0.5, about 50 ticks later, so a notice lasts roughly 150 ticks. The
        /// &lt;= comparison stops the fade even if floating-point rounding skips exactly 0.5.
        /// </summary>
        private void tmrNotif_Tick(object sender, EventArgs e) {
            CountNotif++;
            if (CountNotif > 100) {
                opacityNotif -= 0.01;
                grdNotif.Opacity = opacityNotif;
                if (opacityNotif <= 0.5) {
                    HideNotif();
                }
            }
        }

        private void btnCloseNotif_Click(object sender, RoutedEventArgs e) {
            HideNotif();
        }

        /// <summary>
        /// Clears the banner text and resets the counter and opacity, so the next ShowNotif starts
        /// fresh.
        /// </summary>
        private void HideNotif() {
            tmrNotif.Stop();
            CountNotif = 0;
            grdNotif.Visibility = Visibility.Collapsed;
            tbTitleNotif.Text = "";
            tbBodyNotif.Text = "";
            opacityNotif = 1;
        }

        /// <summary>
        /// Shows or refreshes the banner, and the fade restarts from full opacity. isSucses sets
        /// the look: green with the success icon, otherwise orange-red with the warning icon. The
        /// title is replaced but the body is appended with a newline, so notices raised before the
        /// banner hides stack up under the latest title.
        /// </summary>
        public void ShowNotif(string titleMsg, string bodyMsg, bool isSucses = false) {
            tmrNotif.Stop();
            opacityNotif = 1;
            CountNotif = 0;
            grdNotif.Visibility = Visibility.Visible;
            grdNotif.Opacity = opacityNotif;
            if (isSucses) {
                bgNotif.Fill = new SolidColorBrush(Colors.ForestGreen);
                SuccessIcon.Visibility = Visibility.Visible;
                WarningIcon.Visibility = Visibility.Collapsed;
            } else {
                bgNotif.Fill = new SolidColorBrush(Colors.OrangeRed);
                SuccessIcon.Visibility = Visibility.Collapsed;
                WarningIcon.Visibility = Visibility.Visible;
            }
            tbTitleNotif.Text = titleMsg;
            bodyMsg += Environment.NewLine;
            tbBodyNotif.Text += bodyMsg;

            tmrNotif.Start();
        }

        //Tab
        public void AddTab(string tabName, string tabTitle, int typeForm) {
            //cek apakah sudah ada
            var cektab = ListTabitem.Cast<TabItem>().SingleOrDefault(x => x.Name == tabName && (int)x.Tag == typeForm);
            // Adds a tab, selected, only when none exists with the same name and type tag, so
            // later SingleOrDefault lookups on name and type find at most one. Tag holds the
            // EnumMdiType value as an int.
            if (cektab == null) {
                ListTabitem.Add(new TabItem() { Name = tabName, Header = tabTitle, IsSelected = true, Tag = typeForm });
            }
        }
        /// <summary>
        /// Closing a tab removes it first, then closes its form by name: from Container when tagged
        /// Mdi, from App.Children when tagged Win. A lone maximized MDI child is restored to Normal
        /// before it is closed.
        /// </summary>
        private void TabDelete_Click(object sender, RoutedEventArgs e) {
            string tabName = (sender as Button).CommandParameter.ToString();
            var tab = ListTabitem.Cast<TabItem>().SingleOrDefault(i => i.Name == tabName);
            if (tab == null) {
                return;
            }
            ListTabitem.Remove(tab);

            if ((int)tab.Tag == (int)MainWindow.Child.EnumMdiType.Mdi) {
                //find child
                MdiChild childTmp = Container.Children.Cast<MdiChild>().SingleOrDefault(i => i.Name == tabName);
                if (childTmp == null) {
                    return;
                }

                if (childTmp.WindowState == WindowState.Maximized && Container.Children.Count <= 1) {
                    childTmp.WindowState = WindowState.Normal;
                }
                childTmp.Close();
            } else if ((int)tab.Tag == (int)MainWindow.Child.EnumMdiType.Win) {
                //find window
                FormChild windowTmp = App.Children.Cast<FormChild>().SingleOrDefault(i => i.Name == tabName);
                if (windowTmp == null) {
                    return;
                }
                windowTmp.Close();
            }
        }

        /// <summary>
        /// Container reports MDI closes here; the tab is removed with type 0, the Mdi value.
        /// </summary>
        private void Container_RemoveMdiChild(object sender, MdiContainer.MdiChildDataEventArgs e) {
            RemoveTab(e.FormName, 0);
        }

        /// <summary>
        /// Removes the tab matching both name and type. When no form is open in either place,
        /// LastActiveChild is cleared so a new form with the same name can be selected again.
        /// </summary>
        public void RemoveTab(string tabName, int formType) {
            if (Container.Children.Count <= 0 && App.Children.Count <= 0) {
                LastActiveChild = "";
            }
            var tab = ListTabitem.Cast<TabItem>().SingleOrDefault(i => i.Name == tabName && (int)i.Tag == formType);
            if (tab != null) {
                ListTabitem.Remove(tab);
            }
        }

        /// <summary>
        /// Selects the tab of the newly active MDI child, after checking that the container and its
        /// active child are not null.
        /// </summary>
        private void Container_ActivedMdiChild(object sender, MdiContainer.MdiChildDataEventArgs e) {
            if (Container == null) {
                return;
            }
            if (Container.ActiveMdiChild == null) {
                return;
            }

            SetSelectedTab(Container.ActiveMdiChild.Name, 0, "Container_ActivedMdiChild");
        }

        /// <summary>
        /// Selects a tab and records it as LastActiveChild. It does nothing when the form is
        /// already the last active one or while an exclude move is running, so activation events
        /// raised by moving a form do not reselect tabs.
        /// </summary>
        public void SetSelectedTab(string formName, int formType, string by = "formActive") {
            if (LastActiveChild == formName) {
                return;
            }

            //while exclude
            if (isExclude) {
                return;
            }

            var tab = ListTabitem.Cast<TabItem>().SingleOrDefault(i => i.Name == formName && (int)i.Tag == formType);
            if (tab != null) {
                LastActiveChild = formName;
                tab.IsSelected = true;
            }
        }

        /// <summary>
        /// A left click on a tab header selects the tab and focuses its form, found by name in
        /// Container for Mdi tags or in App.Children for Win tags. e.Handled stops the click from
        /// bubbling further.
        /// </summary>
        private void TabFormClick_MouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton != MouseButton.Left) {
                return;
            }
            string tabFormName = (sender as Border).Tag.ToString();

            TabItem SelectedTab = ListTabitem.Cast<TabItem>().SingleOrDefault(i => i.Name == tabFormName);
            if (SelectedTab == null) {
                return;
            }
            SelectedTab.IsSelected = true;
            if ((int)SelectedTab.Tag == (int)MainWindow.Child.EnumMdiType.Mdi) {
                MdiChild findChild = Container.Children.Cast<MdiChild>().SingleOrDefault(i => i.Name == SelectedTab.Name);
                if (findChild != null) {
                    LastActiveChild = SelectedTab.Name;
                    findChild.Focused = true;
                }
            } else if ((int)SelectedTab.Tag == (int)MainWindow.Child.EnumMdiType.Win) {
                FormChild findChild = App.Children.Cast<FormChild>().SingleOrDefault(i => i.Name == SelectedTab.Name);
                if (findChild != null) {
                    LastActiveChild = SelectedTab.Name;
                    findChild.Focus();
                }
            }
            e.Handled = true;
        }

        private void Tab_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
        }

        //Exclude
        private bool isExclude = false;

        /// <summary>
        /// Moves an MDI child out into a window. The tab is retagged from Mdi to Win before
        /// FormsCollectionManager.ExcludeMdi runs, so lookups by type find it under its new type,
        /// and isExclude blocks SetSelectedTab for the duration. Events carrying form number -1 are
        /// ignored.
        /// </summary>
        private void Container_ExcludeMdiChild(object sender, MdiContainer.MdiChildDataEventArgs e) {
            if (e == null) {
                return;
            }
            if (e.FormNumber == -1) { //<-- ini dari workspace load
                return;
            }
            isExclude = true;
            TabItem findChild = ListTabitem.Cast<TabItem>().SingleOrDefault(i => i.Name == e.Child.Name && (int)i.Tag == (int)MainWindow.Child.EnumMdiType.Mdi);
            if (findChild != null) {
                findChild.Tag = (int)MainWindow.Child.EnumMdiType.Win;
                LastActiveChild = findChild.Name;
                findChild.IsSelected = true;
            }
            FormsCollectionManager.ExcludeMdi(e.Child);
            isExclude = false;
        }

        /// <summary>
        /// Reverse move from a window back into the container, retagging Win to Mdi under the same
        /// isExclude guard.
        /// </summary>
        public void WindowExcludeMdiChild(FormChild Child) {
            isExclude = true;
            TabItem findChild = ListTabitem.Cast<TabItem>().SingleOrDefault(i => i.Name == Child.Name && (int)i.Tag == (int)MainWindow.Child.EnumMdiType.Win);
            if (findChild != null) {
                findChild.Tag = (int)MainWindow.Child.EnumMdiType.Mdi;
                LastActiveChild = findChild.Name;
                findChild.IsSelected = true;
            }
            FormsCollectionManager.ExcludeWindow(Child);
            isExclude = false;
        }

        //Duplicate
        private void Container_DuplicateMdiChild(object sender, MdiContainer.MdiChildDataEventArgs e) {
            // Duplicates the sending MDI child through FormsCollectionManager, unless the event
            // carries form number -1.
            if (e == null) {
                return;
            }
            if (e.FormNumber == -1) {//<-- ini dari workspace load
                return;
            }
            FormsCollectionManager.DuplicateMdi(e.Child);
        }

        //LAST ACTIVE
        public void OnStockIDChangeInvoke(string stockID, string fromUid) {
            // Passes a stock change from one form to its link group. The source is looked up by
            // uid, and nothing happens unless the lookup's Item7 is true and its name, Item1, is
            // LastActiveChild; then App.StockDefault also takes the code. A link (Item5) of 0
            // stops there. Otherwise every other MDI child and window with that FormLink gets the
            // code through SetCode, and listLinkCode records it for the link. Example: active form
            // A on link 2 switches to code X, so forms B and C on link 2 get X, while a form on
            // link 3 keeps its code.
            if (string.IsNullOrEmpty(stockID)) {
                return;
            }
            var frm = FormsCollectionManager.GetValueControl(fromUid);
            if (!frm.Item7) {
                return;
            }
            if (frm.Item1 == LastActiveChild) {
                App.StockDefault = stockID;
            }

            if (frm.Item1 != LastActiveChild) {
                return;
            }
            if (frm.Item5 == 0) {
                return;
            }
            foreach (MdiChild chidd in Container.Children) {
                if (frm.Item1 == chidd.Name) {
                    continue;
                }
                if (frm.Item5 == chidd.FormLink) {
                    FormsCollectionManager.SetCode(chidd.Content, chidd.FormNumber, stockID);
                }
            }
            foreach (FormChild chidd in App.Children) {
                if (frm.Item1 == chidd.Name) {
                    continue;
                }
                if (frm.Item5 == chidd.FormLink) {
                    FormsCollectionManager.SetCode(chidd.Content, chidd.FormNumber, stockID);
                }
            }
            var lCode = listLinkCode.SingleOrDefault(i => i.Link == frm.Item5);
            if (lCode == null) {
                listLinkCode.Add(new LinkCode() { StockId = stockID, Link = frm.Item5 });
            } else {
                lCode.StockId = stockID;
            }
        }

        /// <summary>
        /// When an MDI child joins link group FormLink, it takes the group's recorded code if there
        /// is one; otherwise its own code, when not empty, seeds the group. Link 0 means unlinked
        /// and is skipped.
        /// </summary>
        private void Container_LinkChangeMdiChild(object sender, MdiContainer.MdiChildDataEventArgs e) {
            if (e.Child.FormLink == 0) {
                return;
            }

            var FindLink = listLinkCode.SingleOrDefault(i => i.Link == e.Child.FormLink);
            if (FindLink != null) {
                FormsCollectionManager.SetCode(e.Child.Content, e.Child.FormNumber, FindLink.StockId);
            } else {
                var code = FormsCollectionManager.GetCode(e.Child.Content, e.Child.FormNumber);
                if (!string.IsNullOrEmpty(code)) {
                    listLinkCode.Add(new LinkCode() { StockId = code, Link = e.Child.FormLink });
                }
            }
        }

        /// <summary>
        /// Same rule for a detached window joining a link group.
        /// </summary>
        public void SetLinkChange(FormChild Child) {
            if (Child.FormLink == 0) {
                return;
            }
            var FindLink = listLinkCode.SingleOrDefault(i => i.Link == Child.FormLink);
            if (FindLink != null) {
                FormsCollectionManager.SetCode(Child.Content, Child.FormNumber, FindLink.StockId);
            } else {
                var code = FormsCollectionManager.GetCode(Child.Content, Child.FormNumber);
                if (!string.IsNullOrEmpty(code)) {
                    listLinkCode.Add(new LinkCode() { StockId = code, Link = Child.FormLink });
                }
            }
        }

        /// <summary>
        /// One stock code per link number, static so it is shared by every instance of this window.
        /// The SingleOrDefault lookups rely on at most one entry per link, which the add-if-missing
        /// code above keeps.
        /// </summary>
        public static ObservableCollection<LinkCode> listLinkCode = new ObservableCollection<LinkCode>();
        /// <summary>
        /// Static tab list bound to TabForms in the constructor. Each TabItem's Name is the form
        /// name and its Tag the EnumMdiType int.
        /// </summary>
        private static ObservableCollection<TabItem> ListTabitem = new ObservableCollection<TabItem>();

        //SEARCH
        private void SearchBox_SelectedIndexChanged(object sender, SearchTextBox.SelectionIndexChangedEventArgs e) {
            // Search picks carry the menu header as Code and the menu Tag as text. A Tag that does
            // not parse becomes 0 and reaches DisplayForm(0) through the fallback branch. The box
            // is cleared after routing.
            if (SearchBox.SelectedIndex < 0) {
                return;
            }
            int ss = 0;
            int.TryParse(e.Tag, out ss);
            PubDisplayFormSerach(e.Code, ss);
            SearchBox.Clear();
        }

        /// <summary>
        /// Same handling for the side search box.
        /// </summary>
        private void SearchBoxSide_SelectedIndexChanged(object sender, SearchTextBox.SelectionIndexChangedEventArgs e) {
            if (SearchBoxSide.SelectedIndex < 0) {
                return;
            }
            int ss = 0;
            int.TryParse(e.Tag, out ss);
            PubDisplayFormSerach(e.Code, ss);
            SearchBoxSide.Clear();
        }
 
        /// <summary>
        /// Entries for both search boxes, built once by AddListmenu from the menu items visible at
        /// construction.
        /// </summary>
        List<SearchTextBox.Data> MenuList = new List<SearchTextBox.Data>();

        /// <summary>
        /// Collects every visible item of each top menu, plus the siblings of mnuOrderETF, into
        /// MenuList with its header text, a group label and its Tag string, then points both search
        /// boxes at that same list. Items hidden at this point are left out and are not added
        /// later; every item walked must be a MenuItem with a Tag.
        /// </summary>
        private void AddListmenu() {
            foreach (MenuItem mn in mnuAccounts.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Account", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in mnOrders.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Order", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in mnuSmartOrders.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Snart Order", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in ((MenuItem)mnuOrderETF.Parent).Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "ETF", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in mnuQuotes.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Qoute", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in mnuIntradays.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Intraday", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in mnuCharts.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Chart", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in mnuInformations.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Information", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in mnuWorkspaces.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Workspace", Tag = mn.Tag.ToString() });
                }
            }
            foreach (MenuItem mn in mnuAccontInfo.Items) {
                if (mn.Visibility == Visibility.Visible) {
                    MenuList.Add(new SearchTextBox.Data { Code = mn.Header.ToString(), Parent = "Setting", Tag = mn.Tag.ToString() });
                }
            }

            SearchBox.ItemsSource = MenuList;
            SearchBoxSide.ItemsSource = MenuList;
        }

        /// <summary>
        /// Returns while SearchBoxSide is not yet assigned. Only the expander tagged Right selects
        /// the side box's text.
        /// </summary>
        private void expanderSearch_Expanded(object sender, RoutedEventArgs e) {
            if (SearchBoxSide == null) {
                return;
            }
            var exp = (Expander)sender;
            if (exp.Tag as string == "Right") {
                // At Loaded priority, after the layout pass that first measures the box and so applies its template.
                exp.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => {
                    SearchBoxSide.SelectAll();
                }));
            }
        }

        /// <summary>
        /// Checked stacks the quick buttons: both columns get auto width, both rows share the
        /// height, the quick sell button moves to row 1, column 0, and the index panel hides.
        /// Unchecked restores the side-by-side layout and shows the panel again.
        /// </summary>
        private void btnExpand_Checked(object sender, RoutedEventArgs e) {
            //colum
            W0.Width = GridLength.Auto;
            W1.Width = GridLength.Auto;

            //row
            H0.Height = new GridLength(1, GridUnitType.Star);
            H1.Height = new GridLength(1, GridUnitType.Star);
            Grid.SetRow(btnQuickSellSide, 1);
            Grid.SetColumn(btnQuickSellSide, 0);
            gridIHSG.Visibility = Visibility.Collapsed;
        }

        private void btnExpand_Unchecked(object sender, RoutedEventArgs e) {
            //colum
            W0.Width = new GridLength(1, GridUnitType.Star);
            W1.Width = new GridLength(1, GridUnitType.Star);

            //row
            H0.Height = GridLength.Auto;
            H1.Height = GridLength.Auto;

            //colum
            Grid.SetRow(btnQuickSellSide, 0);
            Grid.SetColumn(btnQuickSellSide, 1);
            gridIHSG.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Accordion behavior: expanding one expander in MenuSide collapses every other one.
        /// </summary>
        private void MenuSlide_Expanded(object sender, RoutedEventArgs e) {
            var cc = (Expander)sender;
            foreach (Expander exp in MenuSide.Children) {
                if (exp != cc) {
                    exp.IsExpanded = false;
                }
            }
        }

        /// <summary>
        /// App.IsMenuType chooses between the main menu plus order toolbox and the slide-out side
        /// menu; exactly one of the two sets is visible.
        /// </summary>
        public void ApplyMenuType() {
            if (App.IsMenuType) {
                gridSlide.Visibility = Visibility.Collapsed;
                griMaindMenu.Visibility = Visibility.Visible;
                gridToolboxOrderMenu.Visibility = Visibility.Visible;
            } else {
                gridSlide.Visibility = Visibility.Visible;
                griMaindMenu.Visibility = Visibility.Collapsed;
                gridToolboxOrderMenu.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Theme 2 maps to a checked toggle. IsChecked is assigned only when it differs, and the
        /// Checked and Unchecked handlers below return early when App already has the target theme,
        /// so syncing the toggle does not apply the theme again.
        /// </summary>
        public void ApplyToogleThemes() {
            Boolean isActive = App.DefaultThemes == 2 ? true : false;
            if (isActive != toogleThems.IsChecked.Value) {
                toogleThems.IsChecked = isActive;
            }
        }

        private void toogleThems_Checked(object sender, RoutedEventArgs e) {
            if (App.DefaultThemes == 2) {
                return;
            }
            App.ChangeTheme(2);
        }

        private void toogleThems_Unchecked(object sender, RoutedEventArgs e) {
            if (App.DefaultThemes != 2) {
                return;
            }
            App.ChangeTheme(1);
        }

        /// <summary>
        /// Form descriptor serialized by SaveWorkspace and read by LoadWorkspace and the default
        /// layouts. The constructor takes left before top, and its -1 defaults mean no position or
        /// size was given. FormType holds 0 for an MDI child and 1 for a window, the same values as
        /// EnumMdiType.
        /// </summary>
        public class Child {
            public enum EnumMdiType { Mdi = 0, Win = 1 }
            public int FormNumber { get; set; }
            public string Code { get; set; }
            public double Top { get; set; }
            public double Left { get; set; }
            public double Height { get; set; }
            public double Width { get; set; }
            public int FormType { get; set; }
            public string FormTitle { get; set; }
            public int FormCategories { get; set; }
            public int FormCount { get; set; }
            public int Name { get; set; }

            public int FormLink { get; set; }

            public Child(int fomNumber, string code, double left = -1, double top = -1, double height = -1, double width = -1, int formType = 0, string formTitle = "", int formCount = 1,int formLink = 0) {
                this.FormNumber = fomNumber;
                this.Code = code;
                this.Top = top;
                this.Left = left;
                this.Height = height;
                this.Width = width;
                this.FormType = formType;
                this.FormTitle = formTitle;
                this.FormCount = formCount;
                this.FormLink = formLink;
            }
        }

        /// <summary>
        /// Entry of listLinkCode; this window sets only StockId and Link.
        /// </summary>
        public class LinkCode {
            public string StockId { get; set; }

            public string BrokerId { get; set; }

            public string ClintId { get; set; }

            public int Link { set; get; }

            public int LinkType { get; set; }
        }
    }
}
