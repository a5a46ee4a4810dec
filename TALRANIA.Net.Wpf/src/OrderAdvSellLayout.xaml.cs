/*
 * Implements a WPF form for entering an advertised sell order, sent through App.SendOrderAdv with
 * side "S". While loaded, it takes clients and stocks from the shared App.DSetTALRANIA dataset and
 * listens for its quote and stock-balance events. Choosing a stock or client asks for a balance,
 * and the balance event later fills the balance box. After a stock is chosen, the GetPrice flag
 * lets the next quote for it fill an empty price once. SellClose_Click and SellStay_Click set
 * isClose before Sell_Click, which checks the entry, sends the order, then closes or resets.
 * CountAmount keeps price, lot and amount in step according to which box has focus.
 */
using TALRANIA.Net.Data;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for OrderAdvSellLayout.xaml
    /// </summary>
    public partial class OrderAdvSellLayout : UserControl
    {
        /// <summary>
        /// Holds the stock rows bound to cboStock; cboStock_SelectionChanged reads this array by
        /// the combo's SelectedIndex, so it must stay the combo's ItemsSource.
        /// </summary>
        private S21DSet.StockRow [] StockNonAccel;
        /// <summary>
        /// Set by SellClose_Click or SellStay_Click just before Sell_Click, and read after sending
        /// to choose between closing and resetting the form.
        /// </summary>
        private bool isClose = true;
        /// <summary>
        /// Set by ShowStockData and cleared by DSetTALRANIA_OnQuoteDataChanged once a quote for the
        /// current stock arrives, so only one quote can fill the price.
        /// </summary>
        private bool GetPrice = false;
        /// <summary>
        /// True when the selected client's NoApprove column is "1"; Sell_Click then skips the
        /// short-sell check.
        /// </summary>
        private bool NoApprove = false;
        private String ClientCategory = "";

        public OrderAdvSellLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Enter submits and keeps the form open, but only from the price, lot or amount box; every
        /// other key is handed to the main window's handler.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (txtPrice.IsFocused || txtLot.IsFocused || txtAmount.IsFocused)
                {
                    this.SellStay_Click(sender, new RoutedEventArgs());
                }
            }
            else
            {
                ((MainWindow)Application.Current.MainWindow).Window_KeyDown(sender, e);
            }
        }

        /// <summary>
        /// Removes the handlers added in UserControl_Loaded so the dataset stops updating this
        /// control after it leaves the tree.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
        }

        /// <summary>
        /// Returns at once when the dataset is missing, which leaves both combos empty and no
        /// events subscribed.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;

            this.cboClient.ItemsSource = App.DSetTALRANIA.Client;
            this.cboClient.DisplayMemberPath = "ClientID";

            // Only rows with a non-empty StockID are kept for the stock list.
            this.StockNonAccel = (S21DSet.StockRow[])App.DSetTALRANIA.Stock.Select("StockID <> ''");

            this.cboStock.ItemsSource = this.StockNonAccel;
            this.cboStock.DisplayMemberPath = "StockID";

            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;

            // Selecting the first client raises cboClient_SelectionChanged, which loads the
            // client's name and asks for a balance.
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                this.cboClient.SelectedIndex = 0;
                this.cboClient.Focus();
            }

            if (App.StockID != "")
            {
                this.cboStock.Text = App.StockID;
                this.cboStock.Focus();
            }

            // App.Price is cleared after use, so a price passed in fills only this one opening of
            // the form.
            if (App.Price != "")
            {
                this.txtPrice.Text = App.Price;
                this.txtLot.Focus();
                App.Price = "";
            }

            // The full order list and the portfolio are requested only when their tables are still
            // empty.
            if (App.DSetTALRANIA.Order.Count <= 0)
                App.RequestAllOrder(false);
            if (App.DSetTALRANIA.Client_Stock.Count <= 0)
                App.RequestClientPortfolioDetail(cboClient.Text, false);
        }

        /// <summary>
        /// While GetPrice is set and the update names the current stock, fills the market price
        /// only if the price box is empty or zero, so a price the user typed is kept; the flag is
        /// cleared either way.
        /// </summary>
        private void DSetTALRANIA_OnQuoteDataChanged(object sender, QuoteDataEventArgs e)
        {
            if (this.GetPrice)
            {
                if (e.CodeList.Contains(cboStock.Text))
                {
                    if (App.doubletryparse(txtPrice.Text) == 0)
                    {
                        txtPrice.Text = App.DSetTALRANIA.GetMarketPrice(cboStock.Text).ToString("N0");
                        // Reselects the new text when the box already has focus, since GotFocus
                        // will not fire again.
                        if (txtPrice.IsFocused)
                            txtPrice_GotFocus(txtPrice, null);
                    }
                    this.GetPrice = false;
                }
            }
        }

        /// <summary>
        /// Ignores balances for any other client or stock; the match ignores case, so "abc" matches
        /// "ABC".
        /// </summary>
        private void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            if (e.ClientID.ToUpper() != this.cboClient.Text.ToUpper())
                return;

            if (e.StockID.ToUpper() != this.cboStock.Text.ToUpper())
                return;

            this.txtBalance.Text = App.doubletryparse(e.Balance).ToString("N0");
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            FormsCollectionManager.CloseFormExiting(24);
        }

        private void SellClose_Click(object sender, RoutedEventArgs e)
        {
            this.isClose = true;
            this.Sell_Click(sender, e);
        }

        private void SellStay_Click(object sender, RoutedEventArgs e)
        {
            this.isClose = false;
            this.Sell_Click(sender, e);
        }

        /// <summary>
        /// Checks run in order and the first failure shows a message and returns without sending:
        /// zero lot or price, unknown stock, suspended stock, a code containing "-R", then short
        /// sell.
        /// </summary>
        private void Sell_Click(object sender, RoutedEventArgs e)
        {
            if ((App.doubletryparse(this.txtLot.Text) == 0) || (App.doubletryparse(this.txtPrice.Text) == 0))
            {
                App.Message("", "Entry Not Valid!!!", false);
                return;
            }
            var stockTALRANIA = App.DSetTALRANIA.Stock.FindByStockID(this.cboStock.Text);
            if (stockTALRANIA != null)
            {
                if (App.CekSuspendStock(stockTALRANIA.SuspendSell))
                {
                    App.Message("", "Stock Already Suspend!!!", false);
                    return;
                }
            }
            else
            {
                App.Message("", "Security Not Valid!!!", false);
                return;
            }
            if (this.cboStock.Text.Contains("-R"))
            {
                App.Message("", "Cannot Advertise Right", false);
                return;
            }
            // The balance is read from the box, which is "0" after a client or stock change until
            // the balance event arrives. For example, a lot of 10 against a balance of 0 is
            // rejected unless NoApprove is set.
            double balance = App.doubletryparse(txtBalance.Text);
            double lot = App.doubletryparse(txtLot.Text);
            if (!NoApprove && lot>balance)
            {
                App.Message("", "Short sell, Order Canceled!", false);
                return;
            }

            // When confirmation is on, a dialog result other than true cancels without sending.
            if (App.IsConfirmOrder)
            {
                var win = new ConfirmOrder();
                win.SetMessage("ADVS", this.cboStock.Text, this.txtPrice.Text, this.txtLot.Text, this.cboClient.Text);
                if (!(bool)win.ShowDialog())
                {
                    return;
                }
            }

            App.SendOrderAdv(this.cboClient.Text, "S", this.cboStock.Text,
                this.txtPrice.Text, this.txtLot.Text, "0", txtBalance.Text);

            // When staying open, cboClient_SelectionChanged is called again to reset the balance
            // and request it anew. TRADER3 users also lose the price and go back to the stock box;
            // other users keep stock and price and go back to the lot.
            if (this.isClose) this.Close_Click(sender, e);
            else
            {
                if (App.StatusUser != UserStatus.TRADER3)
                {
                    this.txtLot.Text = "";
                    this.cboClient_SelectionChanged(sender, null);
                    this.txtLot.Focus();
                }
                else
                {
                    this.txtPrice.Text = "";
                    this.txtLot.Text = "";
                    this.cboClient_SelectionChanged(sender, null);
                    this.cboStock.Focus();
                }
            }
        }

        /// <summary>
        /// The null checks guard calls made before all controls exist. Focus decides the direction.
        /// Editing price or lot corrects a non-positive value to "0". Editing the amount sets lot
        /// to floor(amount / price): 1,000,000 / 3,000 gives 333.
        /// </summary>
        private void CountAmount()
        {
            if (this.txtPrice == null) return;
            if (this.txtLot == null) return;
            if (this.txtAmount == null) return;

            double price = App.doubletryparse(this.txtPrice.Text);
            double lot = App.doubletryparse(this.txtLot.Text);

            if (this.txtPrice.IsFocused)
            {
                if (price <= 0) this.txtPrice.Text = "0";
            }
            else
            {
                if (this.txtLot.IsFocused)
                {
                    if (lot <= 0) this.txtLot.Text = "0";
                }
                else
                {
                    if (this.txtAmount.IsFocused)
                    {
                        if (price <= 0) { this.txtPrice.Text = "0"; return; }
                        double amount = App.doubletryparse(this.txtAmount.Text);
                        if (amount <= 0) { this.txtLot.Text = "0"; return; }
                        double LotBuy = Math.Floor(amount / price);
                        this.txtLot.Text = LotBuy.ToString("N0");
                    }
                }
            }

            // Rereads both values because the branches above may have rewritten them. The amount
            // is net of commission: price 1,000, lot 500 and commission 0.003 give 498,500. It is
            // left alone while the user is typing in it.
            price = App.doubletryparse(this.txtPrice.Text);
            lot = App.doubletryparse(this.txtLot.Text);
            if ((price > 0) && (lot > 0) && !this.txtAmount.IsFocused)
            {
                double commission = App.GetCommission(this.cboClient.Text, "S");
                this.txtAmount.Text = (price * lot * (1 - commission)).ToString("N0");
            }
        }

        /// <summary>
        /// Each box reacts only while it has focus, so text written by CountAmount into another box
        /// does not start another calculation.
        /// </summary>
        private void Price_Changed(object sender, TextChangedEventArgs e)
        {
            if (this.txtPrice.IsFocused) this.CountAmount();
        }

        private void Lot_Changed(object sender, TextChangedEventArgs e)
        {
            if (this.txtLot.IsFocused) this.CountAmount();
        }

        private void txtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.txtAmount.IsFocused) this.CountAmount();
        }

        /// <summary>
        /// SelectAll is queued on the dispatcher so the selection is applied after the focus change
        /// has finished.
        /// </summary>
        private void txtPrice_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()));
        }

        private void txtLot_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()));
        }

        /// <summary>
        /// Up moves from lot to price and from price to stock; Down moves from price to lot. PageUp
        /// and PageDown change the price by GetPriceFraksi of the current price and round it with
        /// FloorPriceFraksi, whether price or lot has focus.
        /// </summary>
        private void txtLot_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
            {
                if (this.txtLot.IsFocused)
                {
                    this.txtPrice.Focus();
                }
                else
                {
                    if (this.txtPrice.IsFocused)
                    {
                        this.cboStock.Focus();
                    }
                }
            }
            else
            {
                if (e.Key == Key.Down)
                {
                    if (this.txtPrice.IsFocused)
                    {
                        this.txtLot.Focus();
                    }
                }
                else
                {
                    if (Keyboard.IsKeyDown(Key.PageUp))
                    {
                        if (this.txtPrice.IsFocused || this.txtLot.IsFocused)
                        {
                            double pricestep = App.doubletryparse(this.txtPrice.Text);
                            pricestep = pricestep + App.GetPriceFraksi(pricestep);
                            pricestep = App.FloorPriceFraksi(pricestep);
                            this.txtPrice.Text = pricestep.ToString("N0");
                        }
                    }
                    else
                    {
                        if (Keyboard.IsKeyDown(Key.PageDown))
                        {
                            if (this.txtPrice.IsFocused || this.txtLot.IsFocused)
                            {
                                double pricestep = App.doubletryparse(this.txtPrice.Text);
                                // The step is subtracted only from a positive price.
                                if (pricestep > 0)
                                {
                                    pricestep = pricestep - App.GetPriceFraksi(pricestep);
                                }
                                pricestep = App.FloorPriceFraksi(pricestep);
                                this.txtPrice.Text = pricestep.ToString("N0");
                            }
                        }
                    }
                }
            }
        }

        private void txtAmount_GotFocus(object sender, RoutedEventArgs e)
        {
            this.txtAmount.SelectAll();
        }

        /// <summary>
        /// The client row is taken from the Client table at the combo's index, so the combo's order
        /// must match the table's order.
        /// </summary>
        private void cboClient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0)
                return;
            var client = App.DSetTALRANIA.Client[cboClient.SelectedIndex];
            if (client != null)
            {
                ClientCategory = client.ClientCategory;
                NoApprove = client.NoApprove == "1" ? true : false;
                txtBalance.Text = "0";
                tbClientName.Text = client.ClientName;
                App.RequestStockBalance(client.ClientID, this.cboStock.Text, this.cboBoard.Text);
            }
        }

        /// <summary>
        /// Copies the displayed balance into the lot and recalculates the amount.
        /// </summary>
        private void MaxLot_Click(object sender, RoutedEventArgs e)
        {
            this.txtLot.Text = this.txtBalance.Text;
            CountAmount();
        }

        /// <summary>
        /// The price is cleared and GetPrice is set before the suspension check. A suspended stock
        /// still waits for a quote, but it stops before the order book, the name and the balance
        /// request.
        /// </summary>
        private void ShowStockData(S21DSet.StockRow drStock)
        {
            this.txtPrice.Text = "";
            this.GetPrice = true;

            if (App.CekSuspendStock(drStock.SuspendSell))
            {
                App.Message("", "Stock Already Suspend!!!", false);
                return;
            }
            App.GetPapan(this.tbAccel, drStock.SectorID, drStock.Notifikasi, drStock.InstrCode);
            this.OB.GetData(drStock.StockID, this.cboBoard.Text);

            this.tbStockName.Text = drStock.StockName;
            this.txtBalance.Text = "0";
            this.tbNofitikasi.Text = "";
            if (!string.IsNullOrEmpty(drStock.Notifikasi))
            {
                this.tbNofitikasi.Text = "Note: " + drStock.Notifikasi;
            }
            // Pipe characters in the detail become spaces for the tooltip.
            this.tbNofitikasi.ToolTip = drStock.NotifikasiDetail.Trim().Replace('|', ' ');
            App.RequestStockBalance(this.cboClient.Text, drStock.StockID, this.cboBoard.Text);
        }

        private void cboStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cboStock.SelectedIndex < 0)
                return;
            var drStock = this.StockNonAccel[this.cboStock.SelectedIndex];
            if (drStock == null)
                return;
            this.ShowStockData(drStock);
        }

        private void cboStock_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the key handled stops the combo's own Enter handling, and the order is
            // submitted with the form kept open.
            if (Keyboard.IsKeyDown(Key.Enter))
            {
                e.Handled = true;
                this.SellStay_Click(sender, new RoutedEventArgs());
            }
        }

        private void cboStock_GotFocus(object sender, RoutedEventArgs e)
        {
            // An editable ComboBox shows its text in the template part PART_EditableTextBox, so
            // that inner box is found and its text selected once focus handling has finished.
            var tb = cboStock.Template.FindName("PART_EditableTextBox", cboStock) as TextBox;
            tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()));
        }

        private void cboClient_GotFocus(object sender, RoutedEventArgs e)
        {
            var tb = cboClient.Template.FindName("PART_EditableTextBox", cboClient) as TextBox;
            tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()));
        }

    }
}
