/*
 * Provides the form for entering an advertised buy order for one client and one stock. The client
 * and stock lists come from the shared App.DSetTALRANIA dataset. While the control is loaded, it
 * listens for dataset events that arrive after its own requests: market quotes, trade limits, and
 * portfolio/cash data. Two flags, GetPrice and ReqMaxCash, mark a request whose reply should
 * finish some work, and each flag is cleared when that reply is handled. Price, lot and amount are
 * kept in step by CountAmount, which adds the client's buy commission. Buy_Click validates the
 * entry and sends it through App.SendOrderAdv.
 */
using TALRANIA.Net.Data;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for OrderAdvBuyLayout.xaml
    /// </summary>
    public partial class OrderAdvBuyLayout : UserControl 
    {
        /// <summary>
        /// Rows from the Stock table whose StockID is not empty, filled on load. cboStock's
        /// SelectedIndex indexes straight into this array, so it must stay the combo's ItemsSource
        /// and keep the same order.
        /// </summary>
        TALRANIA.Net.Data.S21DSet.StockRow[] StockNonAccel;

        public OrderAdvBuyLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chooses whether Buy_Click closes the form after sending (true) or clears it for another
        /// entry (false).
        /// </summary>
        bool isClose = true;
        /// <summary>
        /// Detaches the three dataset handlers attached in UserControl_Loaded, so dataset events no
        /// longer reach the unloaded control.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        { 
            App.DSetTALRANIA.OnTradeLimitLastData -= DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnClientPositionPortfolioData -= DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null)
                return;

            cboClient.ItemsSource = App.DSetTALRANIA.Client;
            cboClient.DisplayMemberPath = "ClientID";

            // DataTable.Select returns DataRow[], which is cast to the typed row array. The filter
            // drops stocks with an empty StockID.
            StockNonAccel = (S21DSet.StockRow[])App.DSetTALRANIA.Stock.Select("StockID <> ''");
            cboStock.ItemsSource = StockNonAccel;
            cboStock.DisplayMemberPath = "StockID";
           
            // These subscriptions pair with the removals in UserControl_Unloaded; adding one here
            // without removing it there leaves a handler attached.
            App.DSetTALRANIA.OnTradeLimitLastData += DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnClientPositionPortfolioData += DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
         
            // Selecting the first client raises cboClient_SelectionChanged, which loads its
            // category and approval flag and requests its cash. Each focus call below wins over
            // the earlier ones, so focus lands on the first field still left to fill.
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.SelectedIndex = 0;
                cboClient.Focus();
            }

            if (App.StockID != "")
            {
                cboStock.Text = App.StockID;
                cboStock.Focus();
            }

            if (App.Price != "")
            {
                txtPrice.Text = App.Price;
                txtLot.Focus();
            }

            // Data is requested only when the matching table is still empty. Cash already on hand
            // is shown at once; otherwise ShowCash runs again from the portfolio data handler.
            if (App.DSetTALRANIA.Order.Count <= 0)
                App.RequestAllOrder(false);

            if (App.DSetTALRANIA.Client_Stock.Count <= 0)
                App.RequestClientPortfolioDetail(cboClient.Text, false);

            if (App.DSetTALRANIA.Client_Cash.Count <= 0)
                App.RequestClientCash(cboClient.Text);
            else
                ShowCash();
        }

        /// <summary>
        /// Set by ShowStockData when a stock is picked, and cleared by the first quote for that
        /// stock, so later quotes never overwrite the price.
        /// </summary>
        bool GetPrice = false;
        /// <summary>
        /// True when the client row's NoApprove is "1"; Buy_Click then skips the amount-versus-cash
        /// check.
        /// </summary>
        bool NoApprove = false;
        /// <summary>
        /// A value of "MARGIN" limits the client to stocks that pass App.CekMargin.
        /// </summary>
        string ClientCategory = "";

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the price, lot or amount box sends the order and keeps the form open. Every
            // other key goes to the main window's key handler.
            if (e.Key == Key.Return)
            { 
                if (txtPrice.IsFocused || txtLot.IsFocused || txtAmount.IsFocused)
                    BuyStay_Click(sender, new RoutedEventArgs());
            }
            else
                ((MainWindow)Application.Current.MainWindow).Window_KeyDown(sender, e);
        }

        private void DSetTALRANIA_OnQuoteDataChanged(object sender, QuoteDataEventArgs e)
        {
            if (GetPrice && e.CodeList.Contains(cboStock.Text))
            {
                // The market price is filled in only if the user has not typed a nonzero price. If
                // the box has focus, its text is selected again so the next keystroke replaces it.
                if (App.doubletryparse(txtPrice.Text) == 0)
                {
                    txtPrice.Text= App.DSetTALRANIA.GetMarketPrice(cboStock.Text).ToString("N0");

                    if (txtPrice.IsFocused)
                        txtPrice_GotFocus(txtPrice, null);
                }
                GetPrice = false;
            }
        }

        private void ShowCash()
        {
            // Available cash is AC + Deposit + Sell - Buy.
            var cashrow = App.DSetTALRANIA.Client_Cash.FindByClientID(cboClient.Text);
            if (cashrow != null)
            {
                // Available cash is AC + Deposit + Sell - Buy, e.g. 5,000,000 + 1,000,000 +
                // 500,000 - 2,000,000 = 4,500,000. A zero or negative result shows as "0".
                var rem = cashrow.AC + cashrow.Deposit + cashrow.Sell - cashrow.Buy;
                if (rem <= 0)
                {
                    txtCash.Text = "0";
                    return;
                }
                 
                txtCash.Text = rem.ToString("N0");
            }
        }

        /// <summary>
        /// Set by MaxCash_Click when no cash row exists yet, so the next portfolio/cash reply runs
        /// CalculateMaxCash.
        /// </summary>
        bool ReqMaxCash = false;
        private void DSetTALRANIA_OnClientPositionPortfolioData(object sender, ClientPositionPorfolioDataEventArgs e)
        {
            ShowCash();

            if (ReqMaxCash)
            {
                ReqMaxCash = false;
                CalculateMaxCash();
            }
        }

        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TradeLimitDataEventArgs e)
        {
            // Limit replies are matched case-insensitively against the current client and stock,
            // so replies for an earlier selection are ignored.
            if (e.ClientID.ToUpper() != cboClient.Text.ToUpper())
                return;

            if (e.StockId.ToUpper() != cboStock.Text.ToUpper())
                return;

            txtLimit.Text = App.doubletryparse(e.TradeLimit).ToString("N0");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {  
            FormsCollectionManager.CloseFormExiting(23);
        }

        private void BuyClose_Click(object sender, RoutedEventArgs e)
        {
            isClose = true;
            Buy_Click(sender, e);
        }

        private void BuyStay_Click(object sender, RoutedEventArgs e)
        {
            isClose = false;
            Buy_Click(sender, e);
        }

        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in this order: a nonzero lot and price, a known stock that is not
            // suspended for buying, not a right ("-R"), margin eligibility, cash cover, then the
            // optional confirm dialog. The first failure shows a notice and stops.
            if (App.doubletryparse(txtLot.Text) == 0 || App.doubletryparse(txtPrice.Text) == 0)
            {
                App.Notif("", "Entry Not Valid!!!", false);
                return;
            }

            S21DSet.StockRow drStock = App.DSetTALRANIA.Stock.FindByStockID(cboStock.Text);
            if (drStock != null)
            {
                if (App.CekSuspendStock(drStock.SuspendBuy))
                {
                    App.Notif("", "Stock Already Suspend!!!", false);
                    return;
                }
            }
            else
            {
                App.Notif("", "Security Not Valid!!!", false);
                return;
            }
            
            if (cboStock.Text.Contains("-R"))
            {
                App.Notif("", "Cannot Advertise Right", false);
                return;
            }
          
            if((ClientCategory == "MARGIN") && (!App.CekMargin(drStock.Margin)))
            {
                App.Notif("", "This account is for margin stocks only", false);
                return;
            }
             
            // Both values are parsed from the displayed text, so the check uses the shown cash
            // ("0" when none is known) and the amount including commission.
            double cash = App.doubletryparse(txtCash.Text);
            double amt = App.doubletryparse(txtAmount.Text);
            if (NoApprove == false && amt>cash)
            {
                App.Notif("", "Over Limit, Order Canceled!", false);
                return;
            }
              
            if (App.IsConfirmOrder)
            {
                ConfirmOrder win = new ConfirmOrder();
                win.SetMessage("ADVB",cboStock.Text, txtPrice.Text, txtLot.Text, cboClient.Text);
                if (win.ShowDialog() == false)
                    return;
            }

            // The side is "B"; the current trade limit text goes with the order.
            App.SendOrderAdv(cboClient.Text, "B", cboStock.Text, txtPrice.Text, txtLot.Text,txtLimit.Text,"0");

            if (isClose)
                Close_Click(sender, e);
            else
            {
                // When the form stays open, TRADER3 users have price and lot cleared and return to
                // the stock box. Other users keep the price and return to the lot. Calling the
                // client handler with a null argument resets limit and cash and requests them
                // again.
                if (App.StatusUser != UserStatus.TRADER3)
                {
                    txtLot.Text = "";
                    cboClient_SelectionChanged(sender, null);
                    txtLot.Focus();
                }
                else
                {
                    txtPrice.Text = "";
                    txtLot.Text = "";
                    cboClient_SelectionChanged(sender, null);
                    cboStock.Focus();
                }
            }
        }
  
        /// <summary>
        /// The TextChanged handlers can run while InitializeComponent is still setting the named
        /// fields, so each box is checked for null first.
        /// </summary>
        private void CountAmount()
        {
            if (txtPrice == null)
                return;

            if (txtLot == null)
                return;

            if (txtAmount == null)
                return;

            double prc = App.doubletryparse(txtPrice.Text);
            double lot = App.doubletryparse(txtLot.Text);
            // The focused box sets the direction. Editing price or lot only forces non-positive
            // values to "0". Editing the amount derives the lot, e.g. amount 1,000,000 at price
            // 3,000 gives lot floor(333.3) = 333.
            if (txtPrice.IsFocused)
            {
                if (prc <= 0)
                    txtPrice.Text = "0";
            }
            else if (txtLot.IsFocused)
            {
                if (lot <= 0)
                    txtLot.Text = "0";
            }
            else if (txtAmount.IsFocused)
            {
                if (prc <= 0)
                {
                    txtPrice.Text = "0";
                    return;
                }

                double amt = App.doubletryparse(txtAmount.Text);
                if (amt <= 0)
                {
                    txtLot.Text = "0";
                    return;
                }
                 
                double tlot = Math.Floor(amt / prc);
                txtLot.Text = tlot.ToString("N0");
            }

            prc = App.doubletryparse(txtPrice.Text);
            lot = App.doubletryparse(txtLot.Text);

            // The amount is price × lot × (1 + commission), e.g. 3,000 × 333 × 1.002 = 1,000,998.
            if (prc > 0 && lot > 0)
            {
                double comsse = App.GetCommission(cboClient.Text, "B");
                txtAmount.Text = ((prc * lot) * (1 + comsse)).ToString("N0");
            }
        }

        private void Price_Changed(object sender, TextChangedEventArgs e)
        {
            // The IsFocused guards stop CountAmount's own writes from re-entering it through the
            // unfocused boxes.
            if (txtPrice.IsFocused)
                CountAmount();
        }

        private void Lot_Changed(object sender, TextChangedEventArgs e)
        {
            if (txtLot.IsFocused)
                CountAmount();
        }
    
        private void txtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtAmount.IsFocused)
                CountAmount();
        }

        private void txtPrice_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = (TextBox)sender;
            // BeginInvoke defers SelectAll until the focus change has finished, so the whole text
            // ends up selected.
            tb.Dispatcher.BeginInvoke((Action)(() => tb.SelectAll()));
        }

        private void txtLot_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke((Action)(() => tb.SelectAll()));
        }
     
        private void txtLot_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                if (txtLot.IsFocused)
                    txtPrice.Focus();
                else if (txtPrice.IsFocused)
                    cboStock.Focus();
            }
            else if (e.Key == Key.Down)
            {
                if (txtPrice.IsFocused)
                    txtLot.Focus();
            }
            else if (Keyboard.IsKeyDown(Key.Prior))
            {
                if (txtPrice.IsFocused || txtLot.IsFocused)
                {
                    double prc = App.doubletryparse(txtPrice.Text);
                    prc += App.GetPriceFraksi(prc);
                    prc = App.FloorPriceFraksi(prc);
                    txtPrice.Text = prc.ToString("N0");
                }
            }
            else if (Keyboard.IsKeyDown(Key.Next))
            {
                if (txtPrice.IsFocused || txtLot.IsFocused)
                {
                    double prc = App.doubletryparse(txtPrice.Text);
                    if (prc > 0)
                        prc -= App.GetPriceFraksi(prc);

                    prc = App.FloorPriceFraksi(prc);
                    txtPrice.Text = prc.ToString("N0");
                }
            }
        }

        private void txtAmount_GotFocus(object sender, RoutedEventArgs e)
        {
            txtAmount.SelectAll();
        }

        private void cboClient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0)
                return;

            // The index works because cboClient's ItemsSource is the Client table itself.
            var clientrow = App.DSetTALRANIA.Client[this.cboClient.SelectedIndex];

            if (clientrow != null)
            {
                ClientCategory = clientrow.ClientCategory;
                NoApprove = clientrow.NoApprove == "1" ? true : false; 

                // Limit and cash show "0" until the replies to the requests below arrive. A trade
                // limit is requested only once a stock is chosen.
                txtLimit.Text = "0";
                txtCash.Text = "0";
                tbClientName.Text = clientrow.ClientName;
                App.RequestClientCash(clientrow.ClientID); 
                if (cboStock.Text != "")
                    App.RequestTradeLimit(clientrow.ClientID, cboStock.Text, cboBoard.Text);
            }
        }

        /// <summary>
        /// Sets the largest lot the client's cash covers, including commission. Example: cash
        /// 4,500,000 and commission 0.002 give 4,491,017.96; at price 1,000 the lot is 4,491.
        /// CountAmount then shows 1,000 × 4,491 × 1.002 = 4,499,982. It does nothing if cash or
        /// price is not positive.
        /// </summary>
        private void CalculateMaxCash()
        {
            var cashrow = App.DSetTALRANIA.Client_Cash.FindByClientID(cboClient.Text);
            if (cashrow != null)
            {
                var rem = cashrow.AC + cashrow.Deposit + cashrow.Sell - cashrow.Buy;
                if (rem <= 0)
                    return;

                double prc = App.doubletryparse(txtPrice.Text);
                if (prc > 0)
                {
                    double comsse = App.GetCommission(cboClient.Text, "B"); 
                    rem =  rem / (1 + comsse);
                    double lot = Math.Floor(rem / prc);
                    txtLot.Text = lot.ToString("N0");
                    CountAmount();
                }
            }
        }
        
        /// <summary>
        /// Without a cash row, the calculation is postponed: ReqMaxCash makes the portfolio data
        /// handler run it when the cash data arrives.
        /// </summary>
        private void MaxCash_Click(object sender, RoutedEventArgs e)
        {
            var cashrow = App.DSetTALRANIA.Client_Cash.FindByClientID(cboClient.Text);
            if (cashrow ==null)
            {
                ReqMaxCash = true;
                App.RequestClientCash(cboClient.Text); 
            }
            else
                CalculateMaxCash();
        }
         
        /// <summary>
        /// Works like CalculateMaxCash, but takes the trade limit shown in txtLimit in place of
        /// cash. A non-positive limit or price stops it with a notice.
        /// </summary>
        private void MaxLimit_Click(object sender, RoutedEventArgs e)
        {
            double limit = App.doubletryparse(txtLimit.Text);
            if (limit <= 0)
            {
                App.Notif("", "Limit must more than zero", false);
                return;
            }

            double prc = App.doubletryparse(txtPrice.Text);
            if (prc <= 0)
            {
                App.Notif("", "Please entry price", false);
                return;
            }

            if (prc > 0)
            { 
                double comsse = App.GetCommission(cboClient.Text, "B");
                limit = limit / (1 + comsse);
                double lot = Math.Floor(limit / prc);
                txtLot.Text = lot.ToString("N0");
                CountAmount();
            }
        }

        private void ShowStockData(S21DSet.StockRow drStock)
        {
            // The price is cleared and GetPrice set before the suspend check, so even a suspended
            // stock gets its market price from the next quote.
            txtPrice.Text = "";
            GetPrice = true;

            if (App.CekSuspendStock(drStock.SuspendBuy))
            {
                App.Notif("", "Stock Already Suspend!!!", false);
                return;
            }

            App.GetPapan(tbAccel, drStock.SectorID, drStock.Notifikasi, drStock.InstrCode);

            OB.GetData(drStock.StockID, cboBoard.Text);

            tbStockName.Text = drStock.StockName;
            txtLimit.Text = "0";

            tbNofitikasi.Text = "";
            if (!String.IsNullOrEmpty(drStock.Notifikasi))
                tbNofitikasi.Text = "Note: " + drStock.Notifikasi;

            // The detail text has '|' replaced by spaces for the tooltip.
            tbNofitikasi.ToolTip = drStock.NotifikasiDetail.Trim().Replace('|', ' ');

            App.RequestTradeLimit(cboClient.Text, drStock.StockID, cboBoard.Text);
  
        }

        private void cboStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0)
                return;

            // SelectedIndex indexes StockNonAccel, the combo's ItemsSource.
            S21DSet.StockRow drStock = StockNonAccel[this.cboStock.SelectedIndex];

            if (drStock == null)
                return;

            ShowStockData(drStock);
        }

        private void cboStock_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handled keeps the combo from also acting on Enter; the order is sent and the form
            // stays open.
            if (Keyboard.IsKeyDown(Key.Return))
            {
                e.Handled = true;
                BuyStay_Click(sender, new RoutedEventArgs());
            }
        }

        private void cboStock_GotFocus(object sender, RoutedEventArgs e)
        {
            // An editable ComboBox keeps its text in the template part PART_EditableTextBox, which
            // is found here to select all of its text.
            TextBox tb = cboStock.Template.FindName("PART_EditableTextBox", cboStock) as TextBox;
            tb.Dispatcher.BeginInvoke((Action)(() => tb.SelectAll()));
        }

        private void cboClient_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = cboClient.Template.FindName("PART_EditableTextBox", cboClient) as TextBox;
            tb.Dispatcher.BeginInvoke((Action)(() => tb.SelectAll()));
        }
    }
}
