/*
 * Runs a cash-withdrawal screen: the user picks a client, reviews bank accounts and a computed net
 * cash figure, enters an amount and sends a withdrawal as an order frame with BuySell "8". Loaded
 * subscribes to events of the shared App.DSetTALRANIA dataset and Unloaded removes the same
 * handlers. Choosing a client requests its cash and portfolio header. The replies fill the labels
 * and net cash, which bound both typing and sending. An optional confirmation overlay makes
 * btnWithdraw_Click run twice: once to show the overlay, then again with isConfirm set once the
 * user confirms.
 */
using Newtonsoft.Json.Linq;
using TALRANIA.Net.Data;
using TALRANIA.ProtocolFraming.RemoteTrading;
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for WithdrawCashLayout.xaml
    /// </summary>
    public partial class WithdrawCashLayout : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// View over the shared Order table, filtered by Filter() so the grid shows only BuySell
        /// "8" rows, narrowed to the selected client when one is known.
        /// </summary>
        DataView DtOrder = new DataView();

        /// <summary>
        /// Set from OnPotentialRatio as the reported value times 100, and only for the current
        /// client.
        /// </summary>
        private double PotentialRatio = 0;
        /// <summary>
        /// Client chosen in the combo. Cash refreshes, potential-ratio requests and the order
        /// filter all key on this ID, and header replies for other clients are ignored.
        /// </summary>
        private string LastClientID = "";
        private string OfficeID = "";
        private string SalesPersonID = "";
        private string DealerID = "";
        private string ControllerID = "";
        /// <summary>
        /// Holds the client's Nationality and is sent as InvestorType and NewInvestorType in the
        /// withdrawal request.
        /// </summary>
        private string TradingAccount = "";
        private string ComplianceID = "";

        public WithdrawCashLayout()
        {
            InitializeComponent();

            
            // The saved value is a yyyyMMdd date written when the disclaimer box is ticked. If it
            // is today (difference 0 days) or later, the constructor returns early and the
            // disclaimer is not shown.
            string jsCashBalance = App.LoadData("DisclaimerWithdraw.Json");
            if (!string.IsNullOrEmpty(jsCashBalance))
            {
                DateTime date = DateTime.ParseExact(jsCashBalance, "yyyyMMdd", CultureInfo.InvariantCulture);
                if ((DateTime.Now.Date - date).TotalDays <= 0)
                    return;
            }

            // Otherwise the body and grid stay disabled until btnDisclaimer_Click re-enables them.
            gridOrderList.IsEnabled = false;
            gridBody.IsEnabled = false;
            gridDisclaimer.Visibility = System.Windows.Visibility.Visible;
            btnDisclaimer.Focus();
            return;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // With no dataset loaded, nothing is bound or subscribed. Unloaded still detaches the
            // handlers from App.DSetTALRANIA.
            if (App.DSetTALRANIA == null)
                return;

            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }

            // Each subscription here is matched by a removal in UserControl_Unloaded, so a control
            // loaded again does not receive every event twice.
            App.DSetTALRANIA.OnAllClientLastData += DSetTALRANIA_OnAllClientLastData;

            DtOrder.Table = App.DSetTALRANIA.Order;
            gridOrderList.ItemsSource = DtOrder;

            App.OnLoginState += App_OnExitLoginState;

            App.DSetTALRANIA.OnClientPositionPortfolioData += DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnClientPortfolioHeaderData += DSetTALRANIA_OnClientPortfolioHeaderData;
            App.DSetTALRANIA.OnAllOrderLastData += DSetTALRANIA_OnAllOrderLastData;
            App.DSetTALRANIA.OnOrderSaveData += DSetTALRANIA_OnOrderSaveData;
            App.DSetTALRANIA.OnRTOrderChangedData += DSetTALRANIA_OnRTOrderChangedData;
            App.DSetTALRANIA.OnPotentialRatio += DSetTALRANIA_OnPotentialRatio;

            if (cboClient.Items.Count > 0)
                cboClient.SelectedIndex = 0;

            // Orders are requested only when the table is empty. The reply raises
            // OnAllOrderLastData, which runs Filter again.
            if (App.DSetTALRANIA.Order.Count <= 0)
                App.RequestAllOrder(false);

            ValidatePIN();
            Filter();
        }

        /// <summary>
        /// Detaches from the shared dataset and App so that later events do not reach this control
        /// while it is unloaded.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.OnLoginState -= App_OnExitLoginState;

            App.DSetTALRANIA.OnAllClientLastData -= DSetTALRANIA_OnAllClientLastData;
            App.DSetTALRANIA.OnClientPositionPortfolioData -= DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnClientPortfolioHeaderData -= DSetTALRANIA_OnClientPortfolioHeaderData;
            App.DSetTALRANIA.OnAllOrderLastData -= DSetTALRANIA_OnAllOrderLastData;
            App.DSetTALRANIA.OnOrderSaveData -= DSetTALRANIA_OnOrderSaveData;
            App.DSetTALRANIA.OnRTOrderChangedData -= DSetTALRANIA_OnRTOrderChangedData;
            App.DSetTALRANIA.OnPotentialRatio -= DSetTALRANIA_OnPotentialRatio;
        }

        private void App_OnExitLoginState(object sender, EventArgs e)
        {
            ValidatePIN();
        }

        /// <summary>
        /// Shows or hides the account and cash figures and enables or disables input, depending on
        /// whether App.LogonState is eStLogin. It runs on load and on every login-state change.
        /// </summary>
        private void ValidatePIN()
        {
            System.Windows.Visibility visible = System.Windows.Visibility.Visible;
            bool activeTransaction = true;

            if (App.LogonState != App.eLogonState.eStLogin)
            {
                activeTransaction = false;
                visible = System.Windows.Visibility.Hidden;
            }

            tbRDNNo.Visibility = visible;
            tbRDNName.Visibility = visible;
            tbWdNo.Visibility = visible;
            tbWdName.Visibility = visible;
            tbDeposit.Visibility = visible;
            tbBuy.Visibility = visible;
            tbBid.Visibility = visible;
            tbInterest.Visibility = visible;
            tbNetCash.Visibility = visible;
            gridOrderList.Visibility = visible;

            cboClient.IsEnabled = activeTransaction;
            txtPrice.IsEnabled = activeTransaction;
            btnWithdraw.IsEnabled = activeTransaction;
            btnMax.IsEnabled = activeTransaction;
            bdNetCash.IsEnabled = activeTransaction;
            // The amount is reset to "0" whether or not the user is logged in, so a login change
            // always clears any pending entry.
            txtPrice.Text = "0";
        }


        /// <summary>
        /// Rebinds the client list after a full client refresh and selects the first entry, which
        /// raises the selection handler and reloads that client's data.
        /// </summary>
        private void DSetTALRANIA_OnAllClientLastData(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.Items.Clear();
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Only orders with BuySell "8" trigger a cash refresh for the current client, so the net
        /// cash reflects the new withdrawal.
        /// </summary>
        private void DSetTALRANIA_OnOrderSaveData(object sender, RTOrderSaveEventArgs e)
        {
            if (e.BuySell != "8")
                return;
            App.RequestClientCash(LastClientID);
        }
        private void DSetTALRANIA_OnRTOrderChangedData(object sender, S21DSet.RTOrderChangedEventArgs e)
        {
            if (e.BuySell != "8")
                return;
            App.RequestClientCash(LastClientID);
        }
        private void DSetTALRANIA_OnAllOrderLastData(object sender, EventArgs e)
        {
            Filter();
        }
        private  void Filter()
        {
            if (gridOrderList == null)
                return;
            // The base filter always limits rows to BuySell "8". The client clause is added only
            // when LastClientID matches a known client.
            var filter = "BuySell = '8'";
            if (!string.IsNullOrEmpty(LastClientID))
            {
                var client = App.DSetTALRANIA.Client.FindByClientID(LastClientID);
                if (client != null)
                {
                    // Single quotes are removed and the ID is upper-cased before being placed in
                    // the filter string. An ID such as "ab'c" becomes ClientID = 'ABC'.
                    filter = filter + " And ClientID = '" + client.ClientID.Replace("'", "").ToUpper() + "'";
                }
            }

            DtOrder.RowFilter = filter;
            Console.WriteLine("DtOrder " + filter + " | " + DtOrder.Count + " | " + App.DSetTALRANIA.Order.Count);

        }

        /// <summary>
        /// Replies for any client other than LastClientID are dropped. A reported "0.25" is stored
        /// as 25.
        /// </summary>
        private void DSetTALRANIA_OnPotentialRatio(object sender, PotentialRatioEventArgs e)
        {
            if (e.ClientID == LastClientID)
                PotentialRatio = App.doubletryparse(e.PotentialRatio) * 100;
        }

        private void DSetTALRANIA_OnClientPortfolioHeaderData(object sender, RTClientPortfolioHeaderEventArgs e)
        {
            // Header replies are matched to the current client, so a late reply for a previously
            // selected client does not overwrite the bank fields.
            if (LastClientID != e.Data.ClientId)
               return;
            tbRDNNo.Text = e.Data.BankAccountNo1;
            tbRDNName.Text = e.Data.BankID1;
            tbWdNo.Text = e.Data.BankAccountNo3;
            tbWdName.Text = e.Data.BankID3;
        }

        /// <summary>
        /// Fills the cash labels and derives net cash from the Client_Cash row whose ID equals the
        /// combo's current text.
        /// </summary>
        private void DSetTALRANIA_OnClientPositionPortfolioData(object sender, ClientPositionPorfolioDataEventArgs e)
        {
            // When no cash row exists for that ID, the labels keep their previous values.
            var cashbalance = App.DSetTALRANIA.Client_Cash.FindByClientID(cboClient.Text);


            if (cashbalance != null)
            {
                var bid = cashbalance.Bid;
                tbDeposit.Text = (cashbalance.Deposit+ cashbalance.AC).ToString("N0");
                tbBuy.Text = cashbalance.Buy.ToString("N0");
                tbBid.Text = bid.ToString("N0");
                tbInterest.Text = cashbalance.Interest.ToString("N0");

               

                // Pending amounts are totals minus their RT parts. Example: Buy 300,000 with BuyRT
                // 100,000 gives PendingBuy 200,000, and Sell 50,000 with SellRT 0 gives
                // PendingSale 50,000, so NetPending is 150,000.
                var PendingBuy = (cashbalance.Buy - cashbalance.BuyRT);
                var PendingSale = (cashbalance.Sell - cashbalance.SellRT);

                var NetPending = PendingBuy - PendingSale;
                // With BuyRT 100,000, SellRT 0 and Bid 20,000, Mod is 120,000.
                var Mod = (cashbalance.BuyRT - cashbalance.SellRT) + bid;
                double So = 0;
                if (NetPending > 0)
                {
                    So = NetPending;
                }
                // So and Div are clamped to zero or more. When NetPending is negative (say
                // -30,000), it reduces Div (120,000 becomes 90,000), and Div never goes below 0.
                double Div = 0;
                if (Mod > 0)
                {
                    Div = Mod;
                }
                if (Div > 0 && NetPending < 0)
                    Div = Div + NetPending;
                if (Div < 0)
                    Div = 0;

                // Continuing the example with Deposit 1,000,000, AC 0 and Interest 5,000:
                // 1,000,000 - 150,000 - 120,000 - 5,000 - 1 = 724,999, which is shown as
                // "724,999".
                var Cash = cashbalance.Deposit + cashbalance.AC - So - Div - cashbalance.Interest - 1;
                tbNetCash.Text = Cash.ToString("N0");
            }
        }

        /// <summary>
        /// Checks the amount in this order: non-zero, at least 100000, and no more than displayed
        /// net cash. It then either opens the confirmation or builds, sends and records the
        /// request.
        /// </summary>
        private void btnWithdraw_Click(object sender, RoutedEventArgs e)
        {
            double withdrawAmount = App.doubletryparse(txtPrice.Text);
            if (withdrawAmount == 0)
            {
                App.Notif("Withdraw Cash", "Withdraw amount not valid or zero, please input again", false);
                txtPrice.Text = "0";
                return;
            }

            // An amount of 50,000 fails here, while 150,000 passes on to the net cash check.
            if (withdrawAmount < 100000)
            {
                App.Notif("Withdraw Cash", "Withdraw amount not valid minimum RP 100.000, please input again", false);
                txtPrice.Text = "0";
                return;
            }


            // Net cash is read back from the label text, so it is the value from the last
            // portfolio update for the client.
            double netCash = App.doubletryparse(tbNetCash.Text);
            if (withdrawAmount > netCash)
            {
                App.Notif("Withdraw Cash", "Withdraw amount more than cash available, please input again", false);
                if (netCash > 0)
                {
                    txtPrice.Text = tbNetCash.Text;
                }
                return;
            }

            // On the first click with confirmation enabled, only the overlay is shown.
            // btnConfirmOke_Click sets isConfirm and calls this method again to reach the send
            // below.
            if (App.IsConfirmOrder && !isConfirm)
            {
                SetMessage(cboClient.Text, txtPrice.Text);
                return;
            }

            TALRANIA.ProtocolFraming.RemoteTrading.RemoteTradingFraming framing = new RemoteTradingFraming();

            TALRANIA.ProtocolFraming.RemoteTrading.RTOrderSaveDataRequest data = new TALRANIA.ProtocolFraming.RemoteTrading.RTOrderSaveDataRequest();
            data.OrderId = "0";
            // The post-increment gives each request its current counter value and advances
            // App.ClientOrderId for the next one.
            data.ClientOrderId = (App.ClientOrderId++).ToString();
            data.MarketOrderId = "0";
            data.OrderDate = DateTime.Now.ToString("MM/dd/yy");
            data.MarketId = "BEJ";
            data.BoardId = "RG";
            data.BrokerId = "";
            data.BuySell = "8";
            data.OrderType = "LO";
            data.OrderExpire = "6";
            data.ExpireTime = DateTime.Now.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " 16:15:00";
            data.StockId = "AALI";
            data.StockType = "RG";
            data.StockOptionId = "";
            data.Scriptless = "N";
            data.LotInShare = "1";
            data.Advertisement = "0";
            data.ClientId = cboClient.Text;
            data.InvestorType = TradingAccount;
            data.CurrencyId = "IDR";
            data.CounterpartUserId = "";
            data.CounterpartInvestorType = "";
            data.OrderPrice = "1";
            // The amount travels as OrderLot with OrderPrice "1", formatted with group separators
            // under the invariant culture. For example, 1500000 becomes "1,500,000".
            data.OrderLot = withdrawAmount.ToString("N0", CultureInfo.InvariantCulture);
            data.BasketOrder = "0";
            data.BasketSendTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            data.OrderStatus = "o";
            // TradeLimit carries the net cash label text as displayed.
            data.TradeLimit = tbNetCash.Text;
            data.StockBalance = "0";
            data.OverLimit = "0";
            data.Short = "0";
            data.ClientOfficeId = OfficeID;
            data.SalesId = SalesPersonID;
            data.DealerId = DealerID;
            data.ControllerId = ControllerID;
            data.DoneVolume = "0";
            data.EntryTime = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            data.EntryBy = App.DSetTALRANIA.LoginData.UserId;
            data.EntryTerminal = App.DSetTALRANIA.LoginData.TerminalId;
            data.SaveStatus = "O";
            data.UserId = App.DSetTALRANIA.LoginData.UserId;
            data.NewClientId = cboClient.Text;
            data.NewInvestorType = TradingAccount;
            data.NewTradeLimit = "0";
            data.NewOverLimit = "0";
            data.Liquidity = "1";
            data.CurrentRatio = "0";
            data.Counter = "1";
            data.TotalCounterSplit = "1";
            data.OldLot = "1";
            data.PrevOrderId = "0";
            data.ComplianceID = ComplianceID;
            data.HandleInst = "9";
            // The frame is sent first and then added to the local order table, so the grid can
            // show the request before any server echo arrives.
            App.AllComm.SendDataRT(framing.CreateFrame(data));
            App.DSetTALRANIA.AddDataOrder(data);

            // Clears isConfirm and the overlay fields, so the next click asks for confirmation
            // again.
            ResetConfirm();
        }

        /// <summary>
        /// Records the new client, requests its cash and portfolio header, clears the bank fields
        /// until the header reply arrives, and copies the client's office, sales, dealer,
        /// controller, nationality and compliance IDs for the next request.
        /// </summary>
        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {

            if (cboClient.SelectedIndex < 0)
                return;
            // The header request uses the client at SelectedIndex, while the other steps use the
            // client found by e.Code.
            string onSelectName = App.DSetTALRANIA.Client[cboClient.SelectedIndex].ClientID;
            var client = App.DSetTALRANIA.Client.FindByClientID(e.Code);
            if (client != null)
            {
                // LastClientID is set before the requests, so the replies pass the client checks
                // in the reply handlers.
                LastClientID = client.ClientID;
                App.RequestClientCash(client.ClientID);
                System.Threading.Thread.Sleep(10);

                TALRANIA.ProtocolFraming.RemoteTrading.RemoteTradingFraming framing = new RemoteTradingFraming();
                TALRANIA.ProtocolFraming.RemoteTrading.RTClientPortfolioHeaderDataRequest data = new TALRANIA.ProtocolFraming.RemoteTrading.RTClientPortfolioHeaderDataRequest();
                data.ClientId = onSelectName;
                App.RTradeComm.ClientSocket.SendDataRT(framing.CreateFrame(data));
                tbRDNNo.Text = "";
                tbRDNName.Text = "";
                tbWdNo.Text = "";
                tbWdName.Text = "";

                // These IDs go into the withdrawal request as ClientOfficeId, SalesId, DealerId,
                // ControllerId and ComplianceID.
                OfficeID = client.OfficeID;
                SalesPersonID = client.SalesPersonID;
                DealerID = client.DealerID;
                ControllerID = client.ControllerID;
                TradingAccount = client.Nationality;
                ComplianceID = client.ComplianceID;
                Filter();
            }
        }

       

        /// <summary>
        /// Negative input is reset to "0". Input above net cash is clamped to net cash, or to "0"
        /// when net cash is zero or negative. Each change then requests a potential ratio for the
        /// current client.
        /// </summary>
        private void txtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (App.doubletryparse(txtPrice.Text) < 0)
            {
                App.Notif("Withdraw Cash", "Withdraw amount must greater than zero, please input again", false);
                txtPrice.Text = "0";
                return;
            }

            double netCash = App.doubletryparse(tbNetCash.Text);
            // Assigning txtPrice.Text here raises this handler again. The new value equals the
            // limit, so the second pass does not clamp again.
            if (App.doubletryparse(txtPrice.Text) > netCash)
            {
                App.Notif("Withdraw Cash", "Withdraw amount more than cash available, please input again", false);
                if (netCash > 0)
                {
                    txtPrice.Text = tbNetCash.Text;
                }
                else
                {
                    txtPrice.Text = "0";
                }
            }
            // Sent for every text change that gets past the negative check, including the value
            // written back by clamping.
            App.RequestPotentialRatio(LastClientID, txtPrice.Text);

        }

        /// <summary>
        /// Copies the net cash label into the amount box, which then goes through
        /// txtAmount_TextChanged.
        /// </summary>
        private void Max_Click(object sender, RoutedEventArgs e)
        {
            txtPrice.Text = tbNetCash.Text;
        }

        /// <summary>
        /// Closes the disclaimer and enables the form. The acceptance is saved only when the box is
        /// ticked.
        /// </summary>
        private void btnDisclaimer_Click(object sender, RoutedEventArgs e)
        {
            // Saving today's date lets the constructor skip the disclaimer for the rest of the
            // day.
            if (chkDisclaimer.IsChecked.Value)
            {
                App.SaveData("DisclaimerWithdraw.Json", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            }

            gridOrderList.IsEnabled = true;
            gridBody.IsEnabled = true;
            gridDisclaimer.Visibility = System.Windows.Visibility.Collapsed;            
            txtPrice.Focus();
        }



        #region confirmation

        /// <summary>
        /// Fills the overlay with the client and amount as text and opens it, with focus on the
        /// close button.
        /// </summary>
        public void SetMessage(string _clientID, string _amount)
        {
            string method = "Withdraw Cash";
            tbOrderTypeConfirm.Foreground = ThemeManager.WithdrawCashColor;
            btnConfirmOke.Content = method;
            tbOrderTypeConfirm.Text = method;
            tbClientIDConfirm.Text = _clientID;
            tbAmountConfirm.Text = _amount;
            ShowConfirm(true);
            btnConfirmClose.Focus();
        }

        /// <summary>
        /// Besides toggling the overlay, this disables the body and order grid while the overlay is
        /// open. It always clears isConfirm, so opening or closing cancels any earlier
        /// confirmation.
        /// </summary>
        void ShowConfirm(bool state)
        {
            // btnConfirmOke_Click depends on this reset coming before it sets isConfirm.
            isConfirm = false;
            System.Windows.Visibility visibility = System.Windows.Visibility.Visible;
            if (!state) visibility = System.Windows.Visibility.Collapsed;
            gridConfirm.Visibility = visibility;
            gridBody.IsEnabled = !state;
            gridOrderList.IsEnabled = !state;
        }

        void ResetConfirm()
        {
            isConfirm = false;
            tbClientIDConfirm.Text = "-";
            tbOrderTypeConfirm.Text = "-";
            tbAmountConfirm.Text = "-";
            ShowConfirm(false);
        }
        /// <summary>
        /// Set only by btnConfirmOke_Click just before it calls btnWithdraw_Click again. It is true
        /// only during that one call.
        /// </summary>
        bool isConfirm = false;

        private void bgBlur_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowConfirm(false);
            txtPrice.Focus();
        }

        /// <summary>
        /// Confirms the pending withdrawal, but only when App.LogonState is eStLogin. Otherwise it
        /// shows a notice and nothing is sent.
        /// </summary>
        private void btnConfirmOke_Click(object sender, RoutedEventArgs e)
        {
            // The overlay closes first because ShowConfirm clears isConfirm. Setting the flag
            // afterwards keeps it true for the withdraw call.
            ShowConfirm(false);
            if (App.LogonState != App.eLogonState.eStLogin)
            {
                App.Notif("PIN Required", "Please login PIN to access", false);
                return;
            }
            // btnWithdraw_Click checks every amount rule again with current values before sending.
            isConfirm = true;
            btnWithdraw_Click(sender, e);
        }

        private void btnConfirmClose_Click(object sender, RoutedEventArgs e)
        {
            ShowConfirm(false);
            txtPrice.Focus();
        }

        /// <summary>
        /// The focus change is queued on the dispatcher, so it runs after WPF's own Tab handling.
        /// Tab then moves between the two confirm buttons.
        /// </summary>
        private void btnConfirmOke_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Tab)
                ((Button)sender).Dispatcher.BeginInvoke(new Action(() => { btnConfirmClose.Focus(); }));
        }

        private void btnConfirmClose_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Tab)
                ((Button)sender).Dispatcher.BeginInvoke(new Action(() => { btnConfirmOke.Focus(); }));
        }


        #endregion confirmation

        /// <summary>
        /// True while the narrow single-column layout is applied. It starts false, so a width above
        /// 500 changes nothing until a narrow layout has been set once.
        /// </summary>
        private bool LastResize = false;
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Layout changes only when the width crosses 500. At 600 after a narrow state, the
            // order grid moves to row 0, column 1 beside a 350-wide first column.
            if (e.NewSize.Width > 500)
            {
                if (!LastResize)
                    return;

                LastResize = false;
                W0.Width = new GridLength(350);
                W1.Width = new GridLength(1.0, GridUnitType.Star);
                H0.Height = new GridLength(1.0, GridUnitType.Star);
                H1.Height = GridLength.Auto;
                Grid.SetRow(gridOrder, 0);
                Grid.SetColumn(gridOrder, 1);
            }

            else
            {
                // At 500 or less, the order grid is stacked below the body in row 1, column 0.
                // Further narrow resizes return early.
                if (LastResize)
                    return;
                LastResize = true;
                W0.Width = new GridLength(1.0, GridUnitType.Star);
                W1.Width = GridLength.Auto;
                H0.Height = GridLength.Auto;
                H1.Height = new GridLength(1.0, GridUnitType.Star);
                Grid.SetRow(gridOrder, 1);
                Grid.SetColumn(gridOrder, 0);
            }
        }
    }
}
