/*
 * Drives the login window: it shows the connection state, rotates promotional banners, downloads
 * the full stock list, sends the logon frame, and serves the forgot-user-ID and forgot-password
 * forms. Window_Loaded subscribes to events on the shared App connection and data set, and
 * Window_Unloaded removes them. A one-second timer is the main driver: each tick refreshes the
 * server label, rotates the banner every third tick, and requests stock batches until StockLoader
 * reports the list is complete. Login is only allowed once that list is loaded. A successful logon
 * stores the credentials, requests reference data, closes this window and opens MainWindow. Banner
 * data is cached as JSON and replaced when the server sends a newer version number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using TALRANIA.ProtocolFraming.RemoteTrading;
using TALRANIA.ProtocolFraming;
using TALRANIA.Net.Data;
using System.Net.Http;
using System.Diagnostics;
using System.Windows.Threading;
using TALRANIA.Net.Wpf.Properties;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for Login.xaml
    /// </summary>
    public partial class Login : Window
    {
        /// <summary>
        /// JSON body for the forgot-user-ID request. The property names become the JSON field names
        /// when serialized with Newtonsoft.
        /// </summary>
        public class ForgotUserRequest
        {
            public string Email { get; set; }
            public string NIK { get; set; }
            public string IDCardType { get; set; }
            public string BirthDate { get; set; } // Format: yyyy-MM-dd
        }
        /// <summary>
        /// JSON body for the forgot-password request. Unlike the user-ID request, it carries the
        /// user ID and sends the card number as IDCardNumber.
        /// </summary>
        public class ForgoPasswordRequest
        {
            public string Email { get; set; }
            public string UserID { get; set; }
            public string IDCardType { get; set; }
            public string IDCardNumber { get; set; }
            public string BirthDate { get; set; } // Format: yyyy-MM-dd
        }
        /// <summary>
        /// Terminal identification text built by ResulltIP. It stays empty until that asynchronous
        /// callback returns, so a login sent earlier carries only the trailing "^".
        /// </summary>
        private string IpAdd = "";
        /// <summary>
        /// One-second timer that drives the server label, banner rotation and stock download. It is
        /// stopped once the stock file has been written, and restarted after a server change.
        /// </summary>
        private DispatcherTimer tmrTick = new DispatcherTimer();
        /// <summary>
        /// Time of the last stock request. QueryStock uses it to allow at most one request per
        /// second.
        /// </summary>
        DateTime lastUpdate = DateTime.Now;

        /// <summary>
        /// Batch size passed to StockLoader.GetAllStocks on each request.
        /// </summary>
        int StockQty = 300;
        /// <summary>
        /// Set once this window has had to request stock. When the list is complete, the timer uses
        /// it to write Stock.xml a single time and then stop.
        /// </summary>
        bool ReqStock;
        public Login()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Detaches every handler attached in Window_Loaded, so the shared App objects stop calling
        /// into this window after it closes.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            tmrTick.Stop();
            tmrTick.Tick -= TmrTick_Tick;
            App.AllComm.OnConnected -= AllComm_OnConnected;
            App.DSetTALRANIA.OnLoginData -= DSetTALRANIA_OnLoginData;
            App.DSetTALRANIA.OnLoginDenied -= DSetTALRANIA_OnLoginDenied;
            App.DSetTALRANIA.OnCheckConnectStatusData -= DSetTALRANIA_OnCheckConnectStatusData;
            App.DSetTALRANIA.OnAllStockBlock -= DSetTALRANIA_OnAllStockBlock;
        }

        /// <summary>
        /// Cached banners are shown before any event wiring. The local stock file is loaded before
        /// the timer starts, so the first tick can see whether StockLoader already has the full
        /// list.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            RequestBanner();
            App.AllComm.OnConnected += AllComm_OnConnected;
            App.DSetTALRANIA.OnLoginData += DSetTALRANIA_OnLoginData;
            App.DSetTALRANIA.OnLoginDenied += DSetTALRANIA_OnLoginDenied;
            App.DSetTALRANIA.OnCheckConnectStatusData += DSetTALRANIA_OnCheckConnectStatusData;
            App.DSetTALRANIA.OnAllStockBlock += DSetTALRANIA_OnAllStockBlock;


            StockLoader.LoadStockLocal();

            tmrTick.Tick += TmrTick_Tick;
            tmrTick.Interval = new TimeSpan(0, 0, 1);
            tmrTick.Start();
            tbVersion.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); 
            try
            {
                // The IP lookup runs asynchronously, and its text result arrives in ResulltIP. Any
                // exception while starting the request is swallowed, which leaves IpAdd empty.
                Intraday.HttpWebRequestState<string> httpWebRequestState = new Intraday.HttpWebRequestState<string>();
                httpWebRequestState.StartRequestPlain("http://ip.example", new Intraday.HttpWebRequestState<string>.CallbackResult(ResulltIP), "GET", "", "text/plain");
            }
            catch { }

            // A non-empty saved user ID means "remember me" was ticked at the last successful
            // login. The box is pre-filled and focus moves straight to the password.
            string BufString = App.LoadData("UserID.txt");
            if (string.IsNullOrEmpty(BufString))
            {
                chkRemember.IsChecked = false;
            }
            else
            {
                chkRemember.IsChecked = true;
                UserID.Text = BufString;
                txtPassword.Focus();
            
            }
            
        }

        /// <summary>
        /// Updates the server label: green "Connected" or red "Connecting…" according to
        /// App.AllComm.Connected. Each recognised ServerPos value ("1", "2", "3") produces the same
        /// text with App.ServerStatus. Any other value changes only the colour and leaves the
        /// previous text.
        /// </summary>
        private void showServerAddress()
        {
            string serverPos = Settings.Default.ServerPos;
            if (App.AllComm.Connected)
            {
                lblServerID.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#1C9F4A"));
                if (serverPos == "1")
                {
                    lblServerID.Text = "Connected to Server " + App.ServerStatus;
                    return;
                }
                if (serverPos == "2")
                {
                    lblServerID.Text = "Connected to Server " + App.ServerStatus;
                    return;
                }
                if (serverPos == "3")
                {
                    lblServerID.Text = "Connected to Server " + App.ServerStatus;
                    return;
                }


            }
            else
            {
                lblServerID.Foreground = (SolidColorBrush)(new BrushConverter().ConvertFrom("#E23C2F"));
                if (serverPos == "1")
                {
                    lblServerID.Text = "Connecting to Server " + App.ServerStatus + ", please wait...";
                    return;
                }
                if (serverPos == "2")
                {
                    lblServerID.Text = "Connecting to Server " + App.ServerStatus + ", please wait...";
                    return;
                }
                if (serverPos == "3")
                {
                    lblServerID.Text = "Connecting to Server " + App.ServerStatus + ", please wait...";
                    return;
                }
            }
        }
        
        /// <summary>
        /// Builds the terminal ID as "&lt;lookup result&gt;|&lt;machine
        /// name&gt;^|V&lt;version&gt;|&lt;dd-MMM-yyyy HH:mm:ss&gt;". The result is truncated to 80
        /// characters, so a 95-character string keeps only its first 80 characters and the
        /// timestamp end is cut off first.
        /// </summary>
        private void ResulltIP(string data)
        {
            IpAdd = System.Environment.MachineName
                      + "^|V" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString() +
                      "|" + DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");
            IpAdd = data + "|" + IpAdd;
            if (IpAdd.Length > 80)
            {
                IpAdd = IpAdd.Substring(0, 80);
            }
        }

        /// <summary>
        /// Tick counter for banner rotation. It starts at 3 so the very first tick shows a banner
        /// immediately.
        /// </summary>
        int BackgroundTimerCount = 3;
        /// <summary>
        /// Position in ListBanner of the banner the next rotation shows. It wraps to 0 when it
        /// reaches the list count.
        /// </summary>
        int LastBackground = 0;
        private List<Intraday.DataBanner> ListBanner = new List<Intraday.DataBanner>();
        private string fileName = "Banner.json";
        /// <summary>
        /// Version of the cached banner set. The initial -1 lets any remote version of 0 or above
        /// replace it.
        /// </summary>
        int ImgVersion = -1;
        private void TmrTick_Tick(object sender, EventArgs e)
        {
            showServerAddress();

            // The counter is reset to 0 and then incremented to 1 on the same tick. Rotation
            // therefore happens on ticks 1, 4, 7…, which is every three seconds.
            if (BackgroundTimerCount == 3)
            {
                BackgroundTimerCount = 0;
                   
                if (ListBanner.Count > 0)
                {
                    // The loop selects only the entry at LastBackground. A LastBackground outside
                    // the list shows nothing on that tick.
                    for (int i = 0; i < ListBanner.Count; i++) 
                    { 
                        if(i == LastBackground)
                            SetBanner(ListBanner[i]);
                    }

                    LastBackground++;
                    if (LastBackground == ListBanner.Count)
                        LastBackground = 0;
                }
            }
            BackgroundTimerCount++;

            if (App.AllComm.Connected)
            {
                // While the stock list is incomplete, the progress bar follows ProgressSendStock
                // against TotalSendStock. If the bar still holds last tick's progress value,
                // nothing arrived in the last second, so a new batch is requested to resume a
                // stalled download.
                if (!StockLoader.IsHasAllStock)
                {
                    ReqStock = true;
                    if (progressBar.Visibility == Visibility.Hidden)
                    {
                        progressBar.Visibility = Visibility.Visible;
                    }

                    if (progressBar.Maximum != App.DSetTALRANIA.TotalSendStock)
                    {
                        progressBar.Maximum = App.DSetTALRANIA.TotalSendStock;
                    }

                    if (progressBar.Value == App.DSetTALRANIA.ProgressSendStock)
                    {
                        QueryStock();
                    }
                }
                else 
                {
                    // Reached once loading completes after this window requested stock. The timer
                    // stops, any old Stock.XML is deleted, and the freshly loaded table is saved
                    // for the next start-up.
                    if (ReqStock) 
                    {
                        tmrTick.Stop();
                        if (File.Exists(Environment.CurrentDirectory + @"\Stock.XML"))
                        {
                            try
                            {
                                File.Delete(Environment.CurrentDirectory + @"\Stock.XML");
                            }
                            catch { }
                        }
                        App.DSetTALRANIA.Stock.WriteXml("Stock.xml");
                    }
                }
                               
                // An empty stock table triggers a request even when the loader reports completion.
                if (App.DSetTALRANIA.Stock.Count <= 0)
                {
                    QueryStock();
                }

              

                progressBar.Value = App.DSetTALRANIA.ProgressSendStock;
            }
        }

        /// <summary>
        /// Asks StockLoader for the next batch, passing the current progress count and StockQty as
        /// text. Calls within one second of the previous request are dropped. The timer, which
        /// calls this every tick, re-issues any request that was dropped.
        /// </summary>
        void QueryStock()
        {
            if ((DateTime.Now - lastUpdate).TotalSeconds < 1)
            {
                return;
            }

            lastUpdate = DateTime.Now;
            StockLoader.GetAllStocks(App.DSetTALRANIA.ProgressSendStock, StockQty.ToString());
        }

        /// <summary>
        /// Each received stock block immediately asks for the next one, so the download chains
        /// block by block. The one-second throttle still applies.
        /// </summary>
        private void DSetTALRANIA_OnAllStockBlock(object sender, StockDataEventArgs e)
        {
            QueryStock();
        }

        private void DSetTALRANIA_OnCheckConnectStatusData(object sender, RTCheckConnectStatusEventArgs e)
        {
            Trace.WriteLine("<-- HEARTBEAT RT & MI");
        }

        /// <summary>
        /// Re-enables the login button that btnLogin_Click disabled, then shows the server's
        /// reason. A reason containing both "expired" and "password", in any case, copies the typed
        /// credentials into LoginData and opens ChangePassword so the user can set a new password.
        /// </summary>
        private void DSetTALRANIA_OnLoginDenied(object sender, RTLogOnDeniedEventArgs e)
        {
            btnLogin.IsEnabled = true;
            App.Message("", e.Data.Reason);
            if (e.Data.Reason.ToLower().Contains("expired") && e.Data.Reason.ToLower().Contains("password"))
            {
                App.DSetTALRANIA.LoginData.UserId = UserID.Text;
                App.DSetTALRANIA.LoginData.Password = txtPassword.Password;
                App.FrmChgPassword = new ChangePassword();
                App.FrmChgPassword.Show();
            }

            App.ListUserActivity.Add(new App.Activity(e.Data.Reason, "Login App"));
        }

        /// <summary>
        /// The server accepted the logon. Old client data is cleared, and the credentials are
        /// stored with the user ID upper-cased as it was sent. The terminal ID is stored without
        /// the "^" that the request appended.
        /// </summary>
        private void DSetTALRANIA_OnLoginData(object sender, RTLogOnEventArgs e)
        {

            App.DSetTALRANIA.ClearClientData();

            App.DSetTALRANIA.LoginData.UserId = UserID.Text.ToUpper();
            App.DSetTALRANIA.LoginData.Password = txtPassword.Password;
            App.DSetTALRANIA.LoginData.TerminalId = this.IpAdd;

            // Reference data (price fractions, brokers, boards, broker interface) is requested
            // before the main window opens.
            App.RTradeComm.RequestPriceFraksiData();
            App.RTradeComm.RequestAllBroker(0);
            App.RTradeComm.RequestAllBoard();
            App.RTradeComm.RequestInitBrokerInterface();
            App.ProgramState = App.eProgramState.eStRun;
            App.LoadFavStockJson();
            // "Remember me" is kept both in UserID.txt, which Window_Loaded reads, and in the
            // settings. When unticked, both are cleared.
            if (chkRemember.IsChecked == true)
            {
                App.SaveData("UserID.txt", UserID.Text);
                Settings.Default.UserID = UserID.Text;
            }
            else { App.SaveData("UserID.txt", ""); Settings.Default.UserID = null; }
            Settings.Default.Save();
            // This window is closed before MainWindow is created, so its Unloaded handler detaches
            // the login events first.
            this.Close();
            App.AppFrmMain = new MainWindow();
            App.AppFrmMain.Show();
            App.ListUserActivity.Add(new App.Activity("Login App Success", "Login App"));
        }

        private void AllComm_OnConnected(object sender, TALRANIA.SecureMultiSocket.ConnectedEventArgs e)
        {

        }

        /// <summary>
        /// The window can be dragged by any area with the left mouse button.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                this.DragMove();
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: empty user, empty password, no
        /// connection, stock list not fully loaded. The button stays disabled until a denial
        /// re-enables it or a successful login closes the window.
        /// </summary>
        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (UserID.Text.Trim() == "")
            {
                App.Message("", "User can't empty");
                return;
            }

            if (txtPassword.Password.Trim() == "")
            {
                App.Message("", "Password can't empty");
                return;
            }

            if (!App.AllComm.Connected)
            {
                App.Message("", "You are disconnected from the server");
                return;
            }

            if (!StockLoader.IsHasAllStock)
            {
                App.Message("", "Please wait, The system still loading data");
                return;
            }    

            btnLogin.IsEnabled = false;
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;

            RTLogOnData loginData = new RTLogOnData();
            loginData.UserId = UserID.Text.ToUpper();
            loginData.Password = txtPassword.Password;
            // A "^" is appended to the terminal ID from ResulltIP before sending.
            loginData.TerminalId = IpAdd + "^";
            loginData.TradingChannel = "1";
            loginData.Version = version.ToString();

            // The logon data is framed and sent over the remote-trading channel. The reply arrives
            // as OnLoginData or OnLoginDenied.
            RemoteTradingFraming framing = new RemoteTradingFraming();
            App.AllComm.SendDataRT(framing.CreateFrame(loginData));

        }

        /// <summary>
        /// Sets the program state to stop before closing, which separates cancelling the login from
        /// leaving after a successful one.
        /// </summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            App.ProgramState = App.eProgramState.eStStop;
            this.Close();
        }

        /// <summary>
        /// The hidden and visible password boxes mirror each other. Only the focused box pushes its
        /// value, so the programmatic change on the other box does not echo back.
        /// </summary>
        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (txtPassword.IsFocused)
            {
                txtShowPass.Text = txtPassword.Password;
            }
        }

        private void txtShowPass_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtShowPass.IsFocused)
            {
                txtPassword.Password = txtShowPass.Text;
            }
        }

        /// <summary>
        /// Toggles between the masked box with the open-eye icon and the plain-text box with the
        /// crossed-eye icon. The current state is read from imgEye's visibility.
        /// </summary>
        private void imgEyeCoret_Click(object sender, RoutedEventArgs e)
        {
            if (imgEye.Visibility == Visibility.Visible)
            {
                txtPassword.Visibility = Visibility.Hidden;
                imgEye.Visibility = Visibility.Hidden;
                txtShowPass.Visibility = Visibility.Visible;
                imgEyeCoret.Visibility = Visibility.Visible;
            }
            else
            {
                txtPassword.Visibility = Visibility.Visible;
                imgEye.Visibility = Visibility.Visible;
                txtShowPass.Visibility = Visibility.Hidden;
                imgEyeCoret.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Enter or Tab in the user ID field moves to the password and selects its contents.
        /// </summary>
        private void UserID_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                txtPassword.Focus();
                txtPassword.SelectAll();
            }
        }

        /// <summary>
        /// Enter in the password box starts a login exactly as the button does.
        /// </summary>
        private void txtPassword_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                btnLogin_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// SelectAll is queued on the dispatcher so it runs after the focus event has been handled.
        /// </summary>
        private void UserID_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()));
        }

        /// <summary>
        /// Opens a fixed registration address with the system handler. A failure to launch is
        /// ignored.
        /// </summary>
        private void Register_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("https://register.example/signup");
            }
            catch{}
        }

        /// <summary>
        /// Opens the fixed website address with the system handler. Any failure is ignored.
        /// </summary>
        private void tbWebsite_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("https://www.broker.example/");
            }
            catch { }
        }

        /// <summary>
        /// Asks two separate questions. The first deletes Stock.XML and every .Json file in
        /// DynamicFolder whose name lacks "workspace", and clears the activity list. The second
        /// deletes only the files whose name contains "workspace". Either confirmed reset flags
        /// App.RestartRequest.
        /// </summary>
        private void tbReset_MouseDown(object sender, MouseButtonEventArgs e)
        {
            bool IsDef = false;
            Confirm cnf = new Confirm();
            cnf.SetMessage("Reset Default", @"Are you sure?");
            if (cnf.ShowDialog().Value)
            {
                try
                {
                    if (File.Exists(Environment.CurrentDirectory + @"\Stock.XML"))
                    {
                        File.Delete(Environment.CurrentDirectory + @"\Stock.XML");
                        Thread.Sleep(10);
                    }
                    // IsDef is set only after the stock file has been deleted, so an exception
                    // during that delete leaves the flag unset for this step.
                    IsDef = true;
                    App.ListUserActivity.Clear();
                    DirectoryInfo dInfo = new DirectoryInfo(App.DynamicFolder);
                    // The name match is case-sensitive, so a file named with "Workspace" is not
                    // treated as a workspace file.
                    foreach (FileInfo fi in dInfo.GetFiles("*.Json"))
                    {
                        if (!fi.Name.Contains("workspace"))
                        {
                            fi.Delete();
                        }
                    }
                }
                catch { }
            }

            Confirm cnf2 = new Confirm();
            cnf2.SetMessage("Reset Worksapace Default", @"Are you sure?");
            if (cnf2.ShowDialog().Value)
            {
                try
                {
                    IsDef = true;
                    DirectoryInfo dInfo = new DirectoryInfo(App.DynamicFolder);
                    foreach (FileInfo fi in dInfo.GetFiles("*.Json"))
                    {
                        if (fi.Name.Contains("workspace"))
                        {
                            fi.Delete();
                        }
                    }
                }
                catch { }
            }

            if (IsDef)
            {
                App.RestartRequest = true;
            }
        }


        /// <summary>
        /// Pre-selects the radio button for the saved server ("1" live, "2" DRC, "3" dev) and shows
        /// the settings panel. The login grid is disabled while the panel is open.
        /// </summary>
        private void tbChangeServer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            string Pos = Settings.Default.ServerPos;
            if (Pos == "1")
            {
                rbServerLive.IsChecked = true;
            }
            else if (Pos == "2")
            {
                rbServerDrc.IsChecked = true;
            }
            else if (Pos == "3")
            {
                rbServerDev.IsChecked = true;
            }

            gridLogin.IsEnabled = false;
            gridSetting.Visibility = Visibility.Visible;
        }


        
        private void btnCloseServer_Click(object sender, RoutedEventArgs e)
        {
            gridSetting.Visibility = Visibility.Hidden;
            gridLogin.IsEnabled = true;
            UserID.Focus();

        }

        /// <summary>
        /// Defaults to "1" when no radio button is checked. Nothing is reset unless the chosen
        /// server differs from the saved one.
        /// </summary>
        private void btnSaveServer_Click(object sender, RoutedEventArgs e)
        {

            string serverPos = "1";
            if (rbServerLive.IsChecked.Value)
            {
                serverPos = "1";
            }
            else if (rbServerDrc.IsChecked.Value)
            {
                serverPos = "2";
            }
            else if (rbServerDev.IsChecked.Value)
            {
                serverPos = "3";
            }

            gridLogin.IsEnabled = true;
            gridSetting.Visibility = Visibility.Hidden;
            
            if (Settings.Default.ServerPos != serverPos)
            {
                // Stock data is tied to a server. The timer stops while the table is cleared,
                // versionStock is set to -10, and the connection is dropped. The stock file and
                // progress counter are removed so the next ticks download the list again from the
                // new server.
                tmrTick.Stop();
                Settings.Default.ServerPos = serverPos;
                App.DSetTALRANIA.Stock.Clear();
                TALRANIA.Net.Wpf.StockLoader.versionStock = -10;
                App.AllComm.Disconnect();
                Thread.Sleep(10);
                
                if (File.Exists(Environment.CurrentDirectory + @"\Stock.XML"))
                {
                    File.Delete(Environment.CurrentDirectory + @"\Stock.XML");
                    Thread.Sleep(10);
                }
                App.DSetTALRANIA.ProgressSendStock = 0;
                App.InitializingConnection();
                App.ProgramState = App.eProgramState.eStStart;
                tmrTick.Start();
            }
        }

        /// <summary>
        /// Opens the forgot-user-ID panel over the login form and disables the login form behind
        /// it.
        /// </summary>
        private void ForgotUserID_Click(object sender, MouseButtonEventArgs e)
        {
            gridForegetUser.Visibility = Visibility.Visible;
            gridLogin.IsEnabled = false;
            txtNIKUser.Focus();
        }

        private void BtnCloseForgetUserid_Click(object sender, RoutedEventArgs e)
        {
            gridForegetUser.Visibility = Visibility.Hidden;
            gridLogin.IsEnabled = true;
            UserID.Focus();
        }

        /// <summary>
        /// Only the card number, email and birth date are checked, and all errors are listed together. Errors
        /// use BuyColor; a later success switches to SellColor, while a failure keeps BuyColor.
        /// </summary>
        private void BtnSendForgetUserid_Click(object sender, RoutedEventArgs e)
        {
            string msg = "";
            if (string.IsNullOrEmpty(txtNIKUser.Text))
            {
                msg = "ID Card Number can't empty";
            }

            if (string.IsNullOrEmpty(txtEmailUser.Text))
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    msg += Environment.NewLine;
                }
                msg += "Email can't empty";
            }

            if (!dtpDate.SelectedDate.HasValue)
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    msg += Environment.NewLine;
                }
                msg += "Birth Date can't empty";
            }

            // A KTP selection maps to "1" and a passport selection to "2". If neither is checked,
            // the type stays "1".
            string IDCardType = "1";
            if (rbKTPUser.IsChecked.Value)
            {
                IDCardType = "1";
            }
            else if (rbPassportUser.IsChecked.Value)
            {
                IDCardType = "2";
            }

            // The message is written even when empty, which clears an earlier error before the
            // request is sent.
            tbMessegeForgetUser.Text = msg;
            tbMessegeForgetUser.Foreground = ThemeManager.BuyColor;
            if (msg.Length > 0)
            {
                return;
            }

            
            // The endpoint is built from App.ServerWebReporting, so that value must end with a
            // path separator. Key and Value are passed with the request, and the reply arrives in
            // ResultUserID.
            string url = App.ServerWebReporting + "apihint/service/EFORMService.svc/ForgetUserID";
            string Key = "S21Key";
            string Value = "YOUR_API_KEY";

            var req = new ForgotUserRequest
            {
                Email = txtEmailUser.Text,
                IDCardType = IDCardType,
                NIK = txtNIKUser.Text,
                BirthDate = dtpDate.SelectedDate.Value.ToString("yyyy-MM-dd"),
            };
            string data = Newtonsoft.Json.JsonConvert.SerializeObject(req);
            Intraday.HttpWebRequestState<Intraday.ReplyForgot> httpWebRequestState = new Intraday.HttpWebRequestState<Intraday.ReplyForgot>();
            httpWebRequestState.StartRequestJson(url, new Intraday.HttpWebRequestState<Intraday.ReplyForgot>.CallbackResult(ResultUserID), "POST", data, "application/json",Key,Value);
        }

        /// <summary>
        /// A null reply leaves the panel unchanged. Otherwise the SENT or FAIL text is shown and
        /// also recorded in the activity list.
        /// </summary>
        private void ResultUserID(Intraday.ReplyForgot dt)
        {
            if (dt == null)
            {
                return;
            }
            if (dt.Success)
            {
                tbMessegeForgetUser.Foreground = ThemeManager.SellColor;
                tbMessegeForgetUser.Text = "SENT!" + Environment.NewLine + "Please Check Your Mail";
            }
            else
            {
                tbMessegeForgetUser.Text = "FAIL!" + Environment.NewLine + dt.Message;
            }
            App.ListUserActivity.Add(new App.Activity(tbMessegeForgetUser.Text, "Forgot User ID"));
        }

        /// <summary>
        /// Opens the forgot-password panel and disables the login form behind it.
        /// </summary>
        private void ForgotPassword_Click(object sender, MouseButtonEventArgs e)
        {
            gridLogin.IsEnabled = false;
            gridForegetPassword.Visibility = Visibility.Visible;
            txtUserPass.Focus();
        }

        private void BtnCloseForgetPassword_Click(object sender, RoutedEventArgs e)
        {
            gridLogin.IsEnabled = true;
            gridForegetPassword.Visibility = Visibility.Hidden;
            UserID.Focus();
        }

        /// <summary>
        /// Same flow as the forgot-user-ID form, with the user ID also required. Errors are listed
        /// together in BuyColor, and the reply is handled by ResultForgetPassword.
        /// </summary>
        private void btnSendForgetPassword_Click(object sender, RoutedEventArgs e)
        {
            string msg = "";
            if (string.IsNullOrEmpty(txtUserPass.Text))
            {
                msg = "UserID can't empty";
            }

            if (string.IsNullOrEmpty(txtNIKPass.Text))
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    msg += Environment.NewLine;
                }
                msg += "ID Card Number can't empty";
            }

            if (string.IsNullOrEmpty(txtEmailPass.Text))
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    msg += Environment.NewLine;
                }
                msg += "Email can't empty";
            }

            if (!dtpDatePass.SelectedDate.HasValue)
            {
                if (!string.IsNullOrEmpty(msg))
                {
                    msg += Environment.NewLine;
                }
                msg += "Birth Date can't empty";
            }

            string IDCardType = "1";
            if (rbKTPPass.IsChecked.Value)
            {
                IDCardType = "1";
            }
            else if (rbPassportPass.IsChecked.Value)
            {
                IDCardType = "2";
            }

            tbMessegeForgetPassword.Text = msg;
            tbMessegeForgetPassword.Foreground = ThemeManager.BuyColor;
            if (msg.Length > 0)
            {
                return;
            }

            string url = App.ServerWebReporting + "apihint/service/EFORMService.svc/ForgetPassword";
            string Key = "S21Key";
            string Value = "YOUR_API_KEY";

            var req = new ForgoPasswordRequest
            {
                IDCardType = IDCardType,
                IDCardNumber = txtNIKPass.Text,
                Email = txtEmailPass.Text,
                UserID = txtUserPass.Text,
                BirthDate = dtpDatePass.SelectedDate.Value.ToString("yyyy-MM-dd"),
            };
            string data = Newtonsoft.Json.JsonConvert.SerializeObject(req);
            Intraday.HttpWebRequestState<Intraday.ReplyForgot> httpWebRequestState = new Intraday.HttpWebRequestState<Intraday.ReplyForgot>();
            httpWebRequestState.StartRequestJson(url, new Intraday.HttpWebRequestState<Intraday.ReplyForgot>.CallbackResult(ResultForgetPassword), "POST", data, "application/json", Key, Value);
        }

        /// <summary>
        /// Only a successful reply switches the colour to SellColor. A failure keeps the BuyColor
        /// set during validation.
        /// </summary>
        private void ResultForgetPassword(Intraday.ReplyForgot dt)
        {
            if (dt == null)
            {
                return;
            }
            if (dt.Success)
            {
                tbMessegeForgetPassword.Text = "SENT!" + Environment.NewLine + "Please Check Your Mail";
                tbMessegeForgetPassword.Foreground = ThemeManager.SellColor;
            }
            else
            {
                tbMessegeForgetPassword.Text = "FAIL!" + Environment.NewLine + dt.Message;
            }

            App.ListUserActivity.Add(new App.Activity(tbMessegeForgetPassword.Text, "Forgot Password"));
        }
        /// <summary>
        /// Cached banners are loaded synchronously first so something shows at once. The remote
        /// list is then requested, and Result replaces the cache if it is newer.
        /// </summary>
        private void RequestBanner()
        {
            LocalBanner();
            string url = "https://webtrade.example/update/Banner/banner.json";
            try
            {
                Intraday.HttpWebRequestState<Intraday.Banner> Banner = new Intraday.HttpWebRequestState<Intraday.Banner>();
                Banner.StartRequestJson(url, new Intraday.HttpWebRequestState<Intraday.Banner>.CallbackResult(Result), "GET", "{}", "application/json", "", "");
            }
            catch { }

        }

        /// <summary>
        /// Replies whose version is not newer than ImgVersion are ignored. A newer non-empty list
        /// rebuilds ListBanner and the selector buttons, starts image downloads without awaiting
        /// them, and caches the JSON.
        /// </summary>
        private void Result(Intraday.Banner dt)
        {
            try
            {
                if (dt == null)
                {
                    return;
                }
                if (ImgVersion >= dt.Version)
                {
                    return;
                }

                
                if (dt.Data != null && dt.Data.Count > 0)
                {
                    ListBanner.Clear();
                    btnStackImageBackground.Children.Clear();
                    foreach (Intraday.DataBanner data in dt.Data)
                    {
                        ListBanner.Add(data);
                        AddButton(data.Id);
                        DownloadImageAsync(data);
                    }
                    // The first banner shows only if its image file already exists. Banners whose
                    // download is still running are skipped by SetBanner until a later rotation.
                    SetBanner(ListBanner[0]);

                    string resultReq = Newtonsoft.Json.JsonConvert.SerializeObject(dt);
                    App.SaveData(fileName, resultReq);
                }
            }
            catch { }
        }

        /// <summary>
        /// A cached file that fails to parse is deleted, so the next start does not fail on it
        /// again. ImgVersion comes from the cache, which decides whether the remote list replaces
        /// it.
        /// </summary>
        private void LocalBanner()
        {
            string Data = App.LoadData(fileName);
            if (!string.IsNullOrEmpty(Data))
            {
                try
                {
                    ListBanner.Clear();
                    Intraday.Banner dt = Newtonsoft.Json.JsonConvert.DeserializeObject<Intraday.Banner>(Data);
                    ImgVersion = dt.Version;
                    if (dt.Data.Count > 0)
                    {
                       

                        foreach (Intraday.DataBanner data in dt.Data)
                        {
                            ListBanner.Add(data);
                            AddButton(data.Id);
                        }
                        SetBanner(ListBanner[0]);
                    }
                }
                catch 
                {
                    string file = App.DynamicFolder + fileName;
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>
        /// Any existing image is deleted before downloading, so a failed download leaves no image
        /// and SetBanner skips that banner. Files are named by banner Id inside DynamicFolder.
        /// </summary>
        private async Task DownloadImageAsync(Intraday.DataBanner dt)
        {
            if (string.IsNullOrEmpty(dt.Img))
                return;
            string file = App.DynamicFolder + dt.Id.ToString() + ".png";

            if (File.Exists(file))
            {
                File.Delete(file);
            }
            using (var client = new HttpClient())
            {
                using (var stream = await client.GetStreamAsync(dt.Img))
                {
                    using (var fileStream = File.Create(file))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the banner only if its image file exists, so a missing file leaves the current
        /// banner in place. The Id is stored in the Uid of the image and the title, and the
        /// matching selector button is widened to 40 at full opacity while the others shrink to 20
        /// at half opacity.
        /// </summary>
        private void SetBanner(Intraday.DataBanner dt)
        {
            int id = dt.Id;
            string ImageName = App.DynamicFolder + id.ToString() + ".png";
            if (!File.Exists(ImageName))
            {
                return;
            }

            LoginBackgroundBrowser.Source = new BitmapImage(new Uri(ImageName));
            LoginBackgroundBrowser.Uid = id.ToString();
            tbLinkBanner.Text = dt.Title;
            tbLinkBanner.Uid = id.ToString();
            Button[] stack = btnStackImageBackground.Children.OfType<Button>().ToArray();
            if(stack != null)
            {
                foreach (Button button in stack)
                {
                    if (button.Uid == id.ToString())
                    {
                        button.Width = 40;
                        button.Opacity = 1;

                    }
                    else
                    {
                        button.Width = 20;
                        button.Opacity = 0.5;
                    }
                }
            }

            // The next timer rotation continues from this value.
            LastBackground = id;
        }

        /// <summary>
        /// Each selector button carries the banner Id in its Uid, which SelectedImage_Click and
        /// SetBanner read back.
        /// </summary>
        private void AddButton(int key)
        {
            Button b = new Button();
            b.Margin = new Thickness(5);
            b.Uid = key.ToString();
            b.Click += SelectedImage_Click;
            b.Style = (Style)this.Resources["btnImageBackground"];
            btnStackImageBackground.Children.Add(b);
        }

        /// <summary>
        /// The button's Uid, the banner Id, is parsed and used as a position in ListBanner. Values
        /// outside the list are ignored, and unparsable text becomes 0.
        /// </summary>
        private void SelectedImage_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;
            int public_key = 0;
            int.TryParse(button.Uid, out public_key);
            if (public_key < 0 || public_key >= ListBanner.Count)
                return;
            SetBanner(ListBanner[public_key]);

        }

        /// <summary>
        /// The title's Uid is read as a position in ListBanner to find the link. Only an absolute
        /// http or https address is passed to the shell, and launch failures are ignored.
        /// </summary>
        private void tbLinkBanner_MouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBlock tb = sender as TextBlock;
            if (tb == null)
                return;
            int public_key = 0;
            int.TryParse(tb.Uid, out public_key);
            if (public_key < 0 || public_key >= ListBanner.Count)
                return;

            string link = ListBanner[public_key].Link;
            if (string.IsNullOrEmpty(link))
                return;

            Uri uri;
            if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;

            try
            {
                Process.Start(uri.AbsoluteUri);
            }
            catch { }
            
        }
        
        
    }
}
