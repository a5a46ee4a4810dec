/*
 * Provides a panel for entering exercise orders for one client, built over the shared
 * App.DSetTALRANIA dataset. Loading binds the client list, the stock list and the order grid, then
 * subscribes to dataset events that push back the stock balance, the cash limit and portfolio
 * detail. Choosing a client sends balance, cash and portfolio requests, and their replies refill
 * the stock list and fill the balance and limit fields. Exercise_Click checks the entries, can
 * show a confirmation overlay first, then sends the order frame and adds the order to the local
 * Order table. LastClientID and isConfirm are the state that these handlers share.
 */
using System;
using System.Data;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TALRANIA.Net.Data;
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.Net.Wpf
{
    public partial class OrderExerciseLayout : UserControl
    {
        private bool NoApprove;
        private double lotSize;
        /// <summary>
        /// Lets one run of Exercise_Click get past the confirmation step; ShowConfirm and
        /// ResetConfirm clear it.
        /// </summary>
        private bool isConfirm;
        /// <summary>
        /// View over the dataset's Order table that the grid shows; Filter sets its row filter.
        /// </summary>
        private DataView DtOrder = new DataView();
        /// <summary>
        /// Client whose data the panel shows; incoming events for any other client are ignored.
        /// </summary>
        private string LastClientID = "";
        private string strStockName = "";

        public OrderExerciseLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Without the dataset the method returns early, so no handlers are attached, which
        /// UserControl_Unloaded allows for.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null)
                return;

            DtOrder.Table = App.DSetTALRANIA.Order;
            gridOrderList.ItemsSource = DtOrder;
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
            App.DSetTALRANIA.OnAllClientLastData += DSetTALRANIA_OnAllClientLastData;
            // LastClientID is still empty here, so the stock list is refilled once a client's
            // portfolio detail arrives.
            InsertDataStock();
            App.OnLoginState += App_OnExitLoginState;
            App.DSetTALRANIA.OnClientPortfolioDetailData += DSetTALRANIA_OnClientPortfolioDetailData;
            App.DSetTALRANIA.OnClientPositionPortfolioData += DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;
            if (cboClient.Items.Count > 0)
                cboClient.SelectedIndex = 0;
            // Asks for all orders only when the local Order table is empty.
            if (App.DSetTALRANIA.Order.Count <= 0)
                App.RequestAllOrder(false);
            Filter();
            ValidatePIN();
        }

        /// <summary>
        /// Detaches the handlers attached on load so the dataset and App keep no reference to this
        /// control after it unloads.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.OnLoginState -= App_OnExitLoginState;
            if (App.DSetTALRANIA == null)
                return;
            App.DSetTALRANIA.OnAllClientLastData -= DSetTALRANIA_OnAllClientLastData;
            App.DSetTALRANIA.OnClientPortfolioDetailData -= DSetTALRANIA_OnClientPortfolioDetailData;
            App.DSetTALRANIA.OnClientPositionPortfolioData -= DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
        }

        private void App_OnExitLoginState(object sender, EventArgs e)
        {
            ValidatePIN();
        }

        /// <summary>
        /// When the logon state is anything but eStLogin, hides the value fields and the grid and
        /// disables the inputs. In every case it resets the lot to "0".
        /// </summary>
        private void ValidatePIN()
        {
            Visibility visibility = Visibility.Visible;
            bool enabled = true;
            if (App.LogonState != App.eLogonState.eStLogin)
            {
                enabled = false;
                visibility = Visibility.Hidden;
            }
            txtPrice.Visibility = visibility;
            txtAmount.Visibility = visibility;
            txtLimit.Visibility = visibility;
            txtBalance.Visibility = visibility;
            gridOrderList.Visibility = visibility;
            cboClient.IsEnabled = enabled;
            cboStock.IsEnabled = enabled;
            txtLot.IsEnabled = enabled;
            btnExercise.IsEnabled = enabled;
            btnMax.IsEnabled = enabled;
            txtLot.Text = "0";
        }

        private void DSetTALRANIA_OnAllClientLastData(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.Items.Clear();
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
        }

        private void DSetTALRANIA_OnClientPortfolioDetailData(object sender, ClientPorfolioDetailDataEventArgs e)
        {
            InsertDataStock();
        }

        /// <summary>
        /// Fills the stock list with the current client's Client_Stock rows that have NetBalance
        /// above zero and a StockID containing "-R". Quotes in the client ID are doubled so the
        /// filter expression stays valid.
        /// </summary>
        private void InsertDataStock()
        {
            cboStock.Clear();
            if (App.DSetTALRANIA.Client_Stock.Count > 0)
            {
                S21DSet.Client_StockRow[] rows = (S21DSet.Client_StockRow[])App.DSetTALRANIA.Client_Stock.Select(
                    "ClientID ='" + LastClientID.Replace("'", "''") + "'AND NetBalance > 0 AND StockID Like '%-R%'");
                cboStock.ItemsSource = rows;
            }
            if (cboStock.Items.Count > 0)
                cboStock.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns while the grid field is not yet set.
        /// </summary>
        private void Filter()
        {
            if (gridOrderList == null)
                return;

            // Shows only rows with BuySell '7', plus the current client when that ID is found in
            // the Client table. For a client "ab'c" the filter becomes "BuySell = '7' And ClientID
            // = 'ABC'".
            string filter = "BuySell = '7'";
            if (!string.IsNullOrEmpty(LastClientID))
            {
                S21DSet.ClientRow client = App.DSetTALRANIA.Client.FindByClientID(LastClientID);
                if (client != null)
                    filter = filter + " And ClientID = '" + client.ClientID.Replace("'", "").ToUpper() + "'";
            }
            DtOrder.RowFilter = filter;
            Console.WriteLine("DtOrder " + filter + " | " + DtOrder.Count.ToString() + " | " + App.DSetTALRANIA.Order.Count.ToString());
        }

        /// <summary>
        /// Updates the balance only for the current client and the stock shown, comparing both
        /// without case. The value is floored, so a balance of 1234.7 shows as 1,234.
        /// </summary>
        private void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            if (e.ClientID.ToUpper() != LastClientID.ToUpper())
                return;
            if (e.StockID.ToUpper() != cboStock.Text.ToUpper())
                return;
            txtBalance.Text = Math.Floor(App.doubletryparse(e.Balance)).ToString("N0");
        }

        /// <summary>
        /// Uses the event only as a signal for the current client and reads the limit from
        /// Client_Cash. For example, Deposit 10,000,000 plus AC 2,000,000 minus Interest 500,000
        /// gives 11,500,000. The limit is 0 when there is no cash row.
        /// </summary>
        private void DSetTALRANIA_OnClientPositionPortfolioData(object sender, ClientPositionPorfolioDataEventArgs e)
        {
            if (e.ClientID.ToUpper() != LastClientID.ToUpper())
                return;

            double limit = 0d;
            S21DSet.Client_CashRow cash = App.DSetTALRANIA.Client_Cash.FindByClientID(LastClientID);
            if (cash != null)
                limit = cash.Deposit + cash.AC - cash.Interest;
            txtLimit.Text = limit.ToString("N0");
        }

        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0)
                return;

            // Clears the balance before the new requests. The portfolio detail reply raises
            // OnClientPortfolioDetailData, and that refills the stock list for the new
            // LastClientID.
            S21DSet.ClientRow client = App.DSetTALRANIA.Client.FindByClientID(e.Code);
            if (client != null)
            {
                NoApprove = client.NoApprove == "1";
                txtBalance.Text = "0";
                LastClientID = client.ClientID;
                App.RequestStockBalance(client.ClientID, cboStock.Text, "RG");
                // Blocks the UI thread for 10 ms between the balance request and the cash request.
                Thread.Sleep(10);
                App.RequestClientCash(LastClientID);
                App.RequestClientPortfolioDetail(LastClientID, false);
                Filter();
            }
        }

        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0)
                return;

            // A suspended stock raises a notice and leaves the price at "0", so CountAmount gives
            // no amount.
            S21DSet.StockRow stock = App.DSetTALRANIA.Stock.FindByStockID(e.Code);
            if (stock != null)
            {
                txtPrice.Text = "0";
                if (App.CekSuspendStock(stock.SuspendBuy))
                {
                    App.Notif("Order Exercise", "Stock Already Suspend!!!", false);
                    return;
                }
                lotSize = App.GetStockLotSize(stock.StockID);
                txtPrice.Text = stock.ExercisePrice.ToString("N0");
                strStockName = stock.StockName;
                // The balance stays "0" until OnStockBalanceLastData answers for this client and
                // stock.
                txtBalance.Text = "0";
                App.RequestStockBalance(LastClientID, stock.StockID, "RG");
            }
        }

        /// <summary>
        /// Copies the balance text into the lot field, so Exercise_Click's lot check compares equal
        /// values.
        /// </summary>
        private void MaxLot_Click(object sender, RoutedEventArgs e)
        {
            txtLot.Text = txtBalance.Text;
            CountAmount();
        }

        /// <summary>
        /// Amount is price times lot, shown only when both are positive. A price read as 1250 and a
        /// lot of 4 show 5,000 where the culture groups digits with commas. A focused lot field
        /// holding zero or less is emptied so the user's typing replaces it.
        /// </summary>
        private void CountAmount()
        {
            double lot = App.doubletryparse(txtLot.Text);
            if (txtLot.IsFocused && lot <= 0d)
                txtLot.Text = "";
            txtAmount.Text = "0";
            double price = App.doubletryparse(txtPrice.Text);
            lot = App.doubletryparse(txtLot.Text);
            if (price > 0d && lot > 0d)
                txtAmount.Text = (price * lot).ToString("N0");
        }

        /// <summary>
        /// Checks run in this order: non-zero lot, known stock, not suspended, amount within limit,
        /// lot within balance, known client, then confirmation. Each failure shows a notice and
        /// sends nothing.
        /// </summary>
        private void Exercise_Click(object sender, RoutedEventArgs e)
        {
            if (App.doubletryparse(txtLot.Text) == 0d)
            {
                App.Notif("Order Exercise", "Enty Not Valid!!!", false);
                return;
            }

            S21DSet.StockRow stock = App.DSetTALRANIA.Stock.FindByStockID(cboStock.Text);
            if (stock == null)
            {
                App.Notif("Order Exercise", "Security Not Valid!!!", false);
                return;
            }
            if (App.CekSuspendStock(stock.SuspendBuy))
            {
                App.Notif("Order Exercise", "Stock Already Suspend!!!", false);
                return;
            }

            double limit = App.doubletryparse(txtLimit.Text);
            double amount = App.doubletryparse(txtAmount.Text);
            double balance = App.doubletryparse(txtBalance.Text);
            double lot = App.doubletryparse(txtLot.Text);
            if (amount > limit)
            {
                App.Notif("Order Exercise", "Exercise amount more than remain cash, Order Canceled!", false);
                return;
            }
            if (lot > balance)
            {
                App.Notif("Order Exercise", "Entry lot more than balance, Order Canceled!", false);
                return;
            }

            S21DSet.ClientRow client = App.DSetTALRANIA.Client.FindByClientID(cboClient.Text);
            if (client == null)
            {
                App.Notif("Order Exercise", "Client not Valid!!!", false);
                return;
            }

            // Shows the overlay and stops. btnConfirmOke_Click sets isConfirm and calls this
            // method again, so every check runs again on the current field values.
            if (App.IsConfirmOrder && !isConfirm)
            {
                SetMessage("Order Exercise", cboStock.Text, strStockName, cboClient.Text, txtPrice.Text, txtLot.Text, txtAmount.Text);
                return;
            }

            RemoteTradingFraming framing = new RemoteTradingFraming();
            // Fields come from the entry text as shown and from the client row. ClientOrderId
            // takes the current App.ClientOrderId and then increments it, so the next order gets
            // the next number.
            RTOrderSaveDataRequest request = new RTOrderSaveDataRequest
            {
                OrderId = "0",
                ClientOrderId = (App.ClientOrderId++).ToString(),
                MarketOrderId = "0",
                OrderDate = DateTime.Now.ToString("MM/dd/yy"),
                MarketId = "BEJ",
                BoardId = "RG",
                BrokerId = "",
                BuySell = "7",
                OrderType = "LO",
                OrderExpire = "0",
                ExpireTime = DateTime.Now.ToString("MM/dd/yyyy") + " 16:15:00",
                StockId = cboStock.Text,
                StockType = "RG",
                StockOptionId = "",
                Scriptless = "1",
                LotInShare = App.GetStockLotSize(cboStock.Text).ToString(),
                Advertisement = "0",
                ClientId = cboClient.Text,
                InvestorType = client.Nationality,
                CurrencyId = "IDR",
                CounterpartUserId = "",
                CounterpartInvestorType = client.Nationality,
                OrderPrice = txtPrice.Text,
                OrderLot = txtLot.Text,
                BasketOrder = "0",
                BasketSendTime = "00:00:00",
                OrderStatus = "o",
                TradeLimit = txtLimit.Text,
                StockBalance = "0",
                OverLimit = "0",
                Short = "0",
                ClientOfficeId = client.OfficeID,
                SalesId = client.SalesPersonID,
                DealerId = client.DealerID,
                ControllerId = client.ControllerID,
                DoneVolume = "0",
                EntryTime = DateTime.Now.ToString("HH:mm:ss"),
                EntryBy = App.DSetTALRANIA.LoginData.UserId,
                EntryTerminal = App.DSetTALRANIA.LoginData.TerminalId,
                SaveStatus = "O",
                UserId = App.DSetTALRANIA.LoginData.UserId,
                NewClientId = cboClient.Text,
                NewInvestorType = client.Nationality,
                NewTradeLimit = "0",
                NewOverLimit = "0",
                Liquidity = "0",
                CurrentRatio = "0",
                Counter = "0",
                TotalCounterSplit = "1",
                OldLot = txtLot.Text,
                PrevOrderId = "0",
                ComplianceID = client.ComplianceID,
                HandleInst = "11"
            };
            App.AllComm.SendDataRT(framing.CreateFrame(request, 0));
            // Adding the request to the local Order table makes it show in the filtered grid.
            App.DSetTALRANIA.AddDataOrder(request);
            // Clears isConfirm so the next order asks for confirmation again.
            ResetConfirm();
        }

        /// <summary>
        /// Recalculates only while the user is typing in the lot field.
        /// </summary>
        private void Lot_Changed(object sender, TextChangedEventArgs e)
        {
            if (txtLot.IsFocused)
                CountAmount();
        }

        private void txtLot_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Queued through the dispatcher, so the selection is made after the current focus
            // handling finishes.
            textBox.Dispatcher.BeginInvoke(new Action(() => textBox.SelectAll()));
        }

        private void txtLot_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                double lot = App.doubletryparse(txtLot.Text);
                // Returns only when no stock is selected and the lot is zero or less. Other
                // entries go to Exercise_Click, which validates them.
                if (cboStock.SelectedIndex < 0 && lot <= 0d)
                    return;
                Exercise_Click(sender, e);
            }
        }

        /// <summary>
        /// Only "B" and "S" set a side label and colour. With any other value the label and button
        /// text stay empty. Both buttons keep the value in Tag, and focus starts on the close
        /// button.
        /// </summary>
        public void SetMessage(string _buysell, string _stockID, string _stockName, string _clientID, string _price, string _lot, string _amount)
        {
            string side = "";
            if (_buysell == "B")
            {
                side = "Buy";
                tbOrderTypeConfirm.Foreground = (Brush)ThemeManager.BuyColor;
            }
            else if (_buysell == "S")
            {
                side = "Sell";
                tbOrderTypeConfirm.Foreground = (Brush)ThemeManager.SellColor;
            }
            btnConfirmOke.Content = side;
            tbOrderTypeConfirm.Text = side;
            tbStockIDConfirm.Text = _stockID;
            tbStockNameConfirm.Text = _stockName;
            tbClientIDConfirm.Text = _clientID;
            tbPriceConfirm.Text = _price;
            tbLotConfirm.Text = _lot;
            tbAmountConfirm.Text = _amount;
            btnConfirmClose.Tag = _buysell;
            btnConfirmOke.Tag = _buysell;
            ShowConfirm(true);
            btnConfirmClose.Focus();
        }

        /// <summary>
        /// Clears isConfirm on every show or hide. Callers that need the flag must set it after
        /// this call. The panels behind stay disabled while the overlay is visible.
        /// </summary>
        private void ShowConfirm(bool state)
        {
            isConfirm = false;
            Visibility visibility = Visibility.Visible;
            if (!state)
                visibility = Visibility.Collapsed;
            gridConfirm.Visibility = visibility;
            gridBody.IsEnabled = !state;
            gridOrder.IsEnabled = !state;
        }

        private void ResetConfirm()
        {
            isConfirm = false;
            tbStockIDConfirm.Text = "-";
            tbStockNameConfirm.Text = "-";
            tbClientIDConfirm.Text = "-";
            tbOrderTypeConfirm.Text = "-";
            tbPriceConfirm.Text = "-";
            tbLotConfirm.Text = "-";
            tbAmountConfirm.Text = "-";
            ShowConfirm(false);
        }

        /// <summary>
        /// Clicking the backdrop closes the overlay without sending.
        /// </summary>
        private void bgBlur_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowConfirm(false);
            txtPrice.Focus();
        }

        private void btnConfirmOke_Click(object sender, RoutedEventArgs e)
        {
            // Must come before isConfirm is set, because ShowConfirm clears the flag. Logon is
            // checked again because it can change while the overlay is open.
            ShowConfirm(false);
            if (App.LogonState != App.eLogonState.eStLogin)
            {
                App.Notif("PIN Required", "Please login PIN to access", false);
                return;
            }
            isConfirm = true;
            Exercise_Click(sender, e);
        }

        private void btnConfirmClose_Click(object sender, RoutedEventArgs e)
        {
            ShowConfirm(false);
            txtPrice.Focus();
        }

        /// <summary>
        /// Queued so it runs after the key's own focus change, keeping Tab cycling between the two
        /// confirmation buttons.
        /// </summary>
        private void btnConfirmOke_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
                ((Button)sender).Dispatcher.BeginInvoke(new Action(() => btnConfirmClose.Focus()));
        }

        private void btnConfirmClose_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
                ((Button)sender).Dispatcher.BeginInvoke(new Action(() => btnConfirmOke.Focus()));
        }
    }
}
