/*
 * Collects a queue of buy and sell orders for a chosen client and stock, then sends the whole
 * queue together after the user confirms. Loading attaches handlers to App's trade-limit,
 * stock-balance, client-list, login-state and price events and binds the combo boxes and grid.
 * Unloading detaches them and empties the queue. Choosing a client or stock calls Request, which
 * zeroes the limit and balance boxes and asks App for fresh values. The two LastData handlers then
 * show those values minus what queued orders of the same client and stock already use. Buy and
 * sell checks read those shown values, and CountAmount keeps price, lot and amount consistent
 * through lotSize.
 */
using TALRANIA.Net.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for OrderMultipleLayout.xaml
    /// </summary>
    public partial class OrderMultipleLayout : UserControl
    {
        /// <summary>
        /// One queued order row shown in theGrid. Every value is kept as the text that was in the
        /// input boxes and is parsed back with App.doubletryparse where a number is needed.
        /// </summary>
        public class DataOrder
        {
            public bool IsSelect { get; set; }
            public string BuySell { get; set; }

            public string BoardID { get; set; }
            public string StockID { get; set; }
            public string OrderPrice { get; set; }
            public string OrderLot { get; set; }
            public string Amount { get; set; }
            public string ClientID { get; set; }
            public string Limit { get; set; }
            public string Balance { get; set; }

            /// <summary>
            /// Copies each argument into the matching property. AddOrder passes the limit and
            /// balance that were on screen when the order was queued.
            /// </summary>
            public DataOrder(bool _IsSelect, string _BuySell, string _BoardID, string _StockID, string _OrderPrice, string _OrderLot, string _Amount, string _ClientID, string _Limit, string _Balance)
            {
                IsSelect = _IsSelect;
                BuySell = _BuySell;
                BoardID = _BoardID;
                StockID = _StockID;
                OrderPrice = _OrderPrice;
                OrderLot = _OrderLot;
                Amount = _Amount;
                ClientID = _ClientID;
                Limit = _Limit;
                Balance = _Balance;
            }
        }
        /// <summary>
        /// Order queue bound to theGrid in UserControl_Loaded, so adds and removes show in the
        /// grid. The limit and balance handlers read it to subtract queued amounts. It is cleared
        /// on unload, when logged out, by Delete All and after sending.
        /// </summary>
        ObservableCollection<DataOrder> ListOrder = new ObservableCollection<DataOrder>();

        /// <summary>
        /// Set from the selected client, true when its NoApprove field is "1". When true, buying
        /// skips the limit check and selling skips the balance check.
        /// </summary>
        bool NoApprove = false;
        private string _stockID = "";
        /// <summary>
        /// Null or empty values are ignored, so they cannot wipe the current stock. Otherwise the
        /// value is stored and written into cboStock; UserControl_Loaded reapplies the stored value
        /// if cboStock is still empty.
        /// </summary>
        public string StockID
        {
            get { return _stockID; }
            set
            {
                if (String.IsNullOrEmpty(value)) return;
                _stockID = value;
                cboStock.Text = value;
            }
        }        
        /// <summary>
        /// Category of the selected client; the value "MARGIN" makes btnBuy_Click apply the
        /// margin-stock check.
        /// </summary>
        string ClientCategory = "";
        public OrderMultipleLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Detaches every handler that UserControl_Loaded attached, so App's events stop reaching
        /// this control once it leaves the view, and drops the queue.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnTradeLimitLastData -= DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
            App.OnLoginState -= App_OnExitLoginState;
            App.DSetTALRANIA.OnAllClientLastData -= DSetTALRANIA_OnAllClientLastData;
            App.PriceChanged -= App_PriceChanged;
            ListOrder.Clear();
        }

        /// <summary>
        /// The client combo is bound here only if clients are already loaded; otherwise
        /// DSetTALRANIA_OnAllClientLastData binds it when they arrive. ValidatePIN runs last so the
        /// controls reflect the current login state.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnTradeLimitLastData += DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;
            App.OnLoginState += App_OnExitLoginState;
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
            App.DSetTALRANIA.OnAllClientLastData += DSetTALRANIA_OnAllClientLastData;
            App.PriceChanged += App_PriceChanged;
            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
            // Applies a StockID that was set before loading, without overwriting text already
            // typed in the box.
            if (String.IsNullOrEmpty(cboStock.Text)) cboStock.Text = _stockID;
            cboBoard.ItemsSource = App.DSetTALRANIA.Board;
            cboBoard.DisplayMemberPath = "BoardID";
            if (cboBoard.Items.Count > 0) cboBoard.SelectedIndex = 0;
            theGrid.ItemsSource = ListOrder;
            ValidatePIN();
        }
        private void App_OnExitLoginState(object sender, EventArgs e)
        {
            ValidatePIN();
        }
        /// <summary>
        /// Anything other than eStLogin hides the limit, balance and grid, disables inputs and
        /// buttons, empties the queue and resets price, lot and amount to 0. Being logged in shows
        /// and enables them again. Runs on load and on every login state change.
        /// </summary>
        private void ValidatePIN()
        {
            Visibility eVisible = Visibility.Visible;
            bool eEnable = true;
            if (App.LogonState != App.eLogonState.eStLogin)
            {
                eEnable = false;
                // Hidden rather than Collapsed keeps the hidden controls' layout space, so the
                // form does not shift when logging out.
                eVisible = Visibility.Hidden;
                ListOrder.Clear();
                ClearData();
            }

            txtBalance.Visibility = eVisible;
            txtLimit.Visibility = eVisible;
            theGrid.Visibility = eVisible;
            cboClient.IsEnabled = eEnable;
            cboStock.IsEnabled = eEnable;
            cboStock.IsEnabled = eEnable;
            txtPrice.IsEnabled = eEnable;
            txtLot.IsEnabled = eEnable;
            txtAmount.IsEnabled = eEnable;
            btnBuy.IsEnabled = eEnable;
            btnSell.IsEnabled = eEnable;
            btnDelete.IsEnabled = eEnable;
            btnDeleteAll.IsEnabled = eEnable;
            btnOrder.IsEnabled = eEnable;
            gridBody.IsEnabled = eEnable;
        }
        /// <summary>
        /// Resets only the order inputs; the limit and balance boxes are left for Request and the
        /// LastData handlers to update.
        /// </summary>
        private void ClearData()
        {            
            txtPrice.Text = "0";
            txtLot.Text = "0";
            txtAmount.Text = "0";
        }
        /// <summary>
        /// Looks up the client by the selected code. If found, it records the category and
        /// NoApprove flag, then requests limit and balance for the stock currently typed. An
        /// unknown code leaves the previous category and flag in place.
        /// </summary>
        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0) return;
            var client = App.DSetTALRANIA.Client.FindByClientID(e.Code);
            if (client != null)
            {
                ClientCategory = client.ClientCategory;
                NoApprove = client.NoApprove == "1" ? true : false;
                Request(client.ClientID, cboStock.Text);
            }
        }
        /// <summary>
        /// Sets lotSize for the new stock and picks the board before calling Request, because
        /// Request reads cboBoard.Text. Stocks containing "-R" get board TN and others RG. It then
        /// resets the inputs, stores the code and reports the change to App with this control's
        /// Uid.
        /// </summary>
        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0) return;
            S21DSet.StockRow stock = App.DSetTALRANIA.Stock.FindByStockID(e.Code);
            if (stock != null)
            {
                lotSize = App.GetStockLotSize(stock.StockID);
                if (stock.StockID.Contains("-R"))//BOND
                {
                    cboBoard.Text = "TN";
                }
                else
                {
                    cboBoard.Text = "RG";
                }
                Request(cboClient.Text, stock.StockID);
                OB.StockID = stock.StockID;
                ClearData();
                this._stockID = e.Code;
                App.OnStockIDChangeInvoke(this._stockID, this.Uid);                
            }
        }
        /// <summary>
        /// Zeroing the boxes first means buy and sell checks see 0 rather than another stock's
        /// figures until the replies arrive through the two LastData handlers.
        /// </summary>
        private void Request(string _clientID, string _stockID)
        {
            txtBalance.Text = "0";
            txtLimit.Text = "0";
            App.RequestTradeLimit(_clientID, _stockID, cboBoard.Text);
            App.RequestStockBalance(_clientID, _stockID, cboBoard.Text);
        }
        /// <summary>
        /// Ignores replies for any client or stock other than the ones on screen; this comparison
        /// is case-sensitive. The share balance is converted to whole lots and queued sell lots are
        /// subtracted. Example: balance 1,250 with lot size 100 gives floor(12.5) = 12 lots; with
        /// one queued sell of 5 lots it shows 7.
        /// </summary>
        private void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            if (e == null) return;
            if (e.ClientID != cboClient.Text) return;
            if (e.StockID != cboStock.Text) return;
            double dBalance = App.doubletryparse(e.Balance);            
            double lotsize = App.DSetTALRANIA.getLotSize(cboStock.Text);
            double Lot = Math.Floor(dBalance / lotsize);
            DataOrder[] sOrders = ListOrder.Where(x => x.StockID == e.StockID && x.ClientID == e.ClientID && x.BuySell == "S")?.ToArray();
            if (sOrders != null)
            {
                foreach (var dat in sOrders)
                    Lot = Lot - App.doubletryparse(dat.OrderLot);
            }
            txtBalance.Text = Lot.ToString("N0");
        }

        /// <summary>
        /// Matches client and stock case-insensitively, then subtracts the Amount of each queued
        /// buy for the same client and stock. Example: limit 10,000,000 with queued buys of
        /// 3,000,000 and 2,000,000 shows 5,000,000.
        /// </summary>
        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TALRANIA.Net.Data.TradeLimitDataEventArgs e)
        {
            if (e.ClientID.ToUpper() != cboClient.Text.ToUpper()) return;
            if (e.StockId.ToUpper() != cboStock.Text.ToUpper()) return;
            double dBalance = App.doubletryparse(e.TradeLimit);
            DataOrder[] bOrders = ListOrder.Where(x => x.StockID == e.StockId && x.ClientID == e.ClientID && x.BuySell == "B")?.ToArray();
            if (bOrders != null)
            {
                foreach (var dat in bOrders)
                    dBalance = dBalance - App.doubletryparse(dat.Amount);                
            }
            txtLimit.Text = dBalance.ToString("N0");
        }

        #region FOR BUY SEll   
        /// <summary>
        /// Rebinds the client combo to the client table when the full list arrives and selects the
        /// first client. An empty table leaves the combo as it was.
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
        /// Checks run in this order, and the first failure shows a notification and stops:
        /// MainWindow buy permission, non-zero lot, known stock not suspended for buying, then the
        /// margin-only rule for MARGIN clients. The last check is amount within the shown limit,
        /// unless NoApprove is set. The shown limit already has queued buys subtracted.
        /// </summary>
        private void btnBuy_Click(object sender, RoutedEventArgs e)
        {            
            if (!((MainWindow)Application.Current.MainWindow).isEnableBuy)
            {
                App.Notif(txtTittle.Text, "Your are not allow to buy, please contact customer service", false);
                return;
            }
            if (App.doubletryparse(txtLot.Text) == 0)
            {
                App.Notif(txtTittle.Text, "Enty Not Valid!!!", false);
                return;
            }
            S21DSet.StockRow stock = App.DSetTALRANIA.Stock.FindByStockID(cboStock.Text);
            double dLimit = App.doubletryparse(txtLimit.Text);
            double dAmount = App.doubletryparse(txtAmount.Text);

            if (stock != null)
            {
                if (App.CekSuspendStock(stock.SuspendBuy))
                {
                    App.Notif(txtTittle.Text, "Stock Already Suspend!!!", false);
                    return;
                }
            }
            else
            {
                App.Notif(txtTittle.Text, "Security Not Valid!!!", false);
                return;
            }

            if (ClientCategory == "MARGIN")
            {
                if (!App.CekMargin(stock.Margin))
                {
                    App.Notif(txtTittle.Text, "This account is for margin stocks only", false);
                    return;
                }
            }

            if (!NoApprove && (dAmount > dLimit))
            {
                App.Notif(txtTittle.Text, "Over Limit, Order Canceled!", false);
                return;
            }
            AddOrder("B");
        }
        /// <summary>
        /// Same pattern as buying, using sell permission and SuspendSell. The lot count is compared
        /// with the shown balance, which is already in lots and net of queued sells; NoApprove
        /// skips that comparison.
        /// </summary>
        private void btnSell_Click(object sender, RoutedEventArgs e)
        {           
            if (!((MainWindow)Application.Current.MainWindow).isEnableSell)
            {
                App.Notif(txtTittle.Text, "Your are not allow to sell, please contact customer service", false);
                return;
            }
            if (App.doubletryparse(txtLot.Text) == 0)
            {
                App.Notif(txtTittle.Text, "Enty Not Valid!!!", false);
                return;
            }
            S21DSet.StockRow stock = App.DSetTALRANIA.Stock.FindByStockID(cboStock.Text);
            double dBalance = App.doubletryparse(txtBalance.Text);
            double dLot = App.doubletryparse(txtLot.Text);

            if (stock != null)
            {
                if (App.CekSuspendStock(stock.SuspendSell))
                {
                    App.Notif(txtTittle.Text, "Stock Already Suspend!!!", false);
                    return;
                }
            }
            else
            {
                App.Notif(txtTittle.Text, "Security Not Valid!!!", false);
                return;
            }

            if (!NoApprove && (dLot > dBalance))
            {
                App.Notif(txtTittle.Text, "Short sell, Order Canceled!", false);
                return;
            }
            AddOrder("S");
        }
        #endregion
        /// <summary>
        /// Queues a snapshot of the current inputs with IsSelect true. Request then makes the
        /// handlers redisplay limit and balance net of the new order, and ClearData resets the
        /// inputs.
        /// </summary>
        private void AddOrder(string BuySell)
        {
            var dat = new DataOrder(true, BuySell, cboBoard.Text, cboStock.Text, txtPrice.Text, txtLot.Text, txtAmount.Text, cboClient.Text, txtLimit.Text, txtBalance.Text);
            ListOrder.Add(dat);
            Request(cboClient.Text, cboStock.Text);
            ClearData();
        }

        /// <summary>
        /// Recalculates only while the box has focus, so text that CountAmount writes into the
        /// other boxes does not start another recalculation.
        /// </summary>
        private void txtPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtPrice.IsFocused) CountAmount();
        }

        private void txtLot_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtLot.IsFocused) CountAmount();
        }

        private void txtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtAmount.IsFocused) CountAmount();
        }
        /// <summary>
        /// The focused box decides the direction. A non-positive price or lot that is not empty is
        /// reset to 0 along with the amount; empty text is allowed so the user can clear and
        /// retype. With amount focused, lot = floor(amount / price / lotSize). Example: amount
        /// 1,000,000, price 520, lotSize 100 gives floor(19.23) = 19 lots. Finally, when price, lot
        /// and lotSize are all positive, the amount is rewritten as price × lot × lotSize, giving
        /// 988,000 here.
        /// </summary>
        private void CountAmount()
        {
            if (txtPrice == null) return;
            if (txtLot == null) return;
            if (txtAmount == null) return;
            double dprice = App.doubletryparse(txtPrice.Text);
            double dlot = App.doubletryparse(txtLot.Text);

            if (txtPrice.IsFocused)
            {
                if ((dprice <= 0) && (!string.IsNullOrEmpty(txtPrice.Text)))
                {
                    txtPrice.Text = "0";
                    txtAmount.Text = "0";
                    return;
                }
            }
            else if (txtLot.IsFocused)
            {
                if ((dlot <= 0) && (!string.IsNullOrEmpty(txtLot.Text)))
                {
                    txtLot.Text = "0";
                    txtAmount.Text = "0";
                    return;
                }
            }
            else if (txtAmount.IsFocused)
            {
                if (dprice <= 0)
                    txtPrice.Text = "0";
                double damount = App.doubletryparse(txtAmount.Text);                
                if (damount <= 0) txtLot.Text = "0";

                if ((dprice > 0) && (lotSize > 0))
                {
                    double dlotcount = Math.Floor((damount / dprice / lotSize));
                    txtLot.Text = dlotcount.ToString("N0");                    
                }
            }
            dprice = App.doubletryparse(txtPrice.Text);
            dlot = App.doubletryparse(txtLot.Text);
            if ((dprice > 0) && (dlot > 0) && (lotSize > 0))
            {
                // A fee factor of 1.0 leaves the product unchanged. The invariant culture makes
                // the thousands separator a comma whatever the user's locale.
                double fee = 1.0;
                txtAmount.Text = ((dprice * dlot * lotSize) * fee).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

            }
        }

        /// <summary>
        /// SelectAll is queued on the dispatcher so it runs after the focus event finishes;
        /// selecting immediately could be undone by the click that gave focus.
        /// </summary>
        private void txtPrice_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke(new Action(delegate { tb.SelectAll(); }));
        }

        private void txtLot_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke(new Action(delegate { tb.SelectAll(); }));
        }

        private void txtAmount_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke(new Action(delegate { tb.SelectAll(); }));
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckAll(true);
        }

        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            CheckAll(false);
        }
        /// <summary>
        /// DataOrder raises no change notifications, so the grid is redrawn with Items.Refresh
        /// after every IsSelect is set.
        /// </summary>
        private void CheckAll(bool state)
        {
            foreach (DataOrder dat in ListOrder)
            {
                dat.IsSelect = state;
            }
            theGrid.Items.Refresh();
        }

        /// <summary>
        /// Nothing is sent unless the dialog is confirmed. Each order's lot count is split by
        /// App.GetSplitMaxLot, and every positive part goes out as its own order along with the
        /// number of parts. "-R" stocks go through SendOrderTN with matching "S", and others
        /// through SendOrder with "0". The queue is then cleared.
        /// </summary>
        private void btnOrder_Click(object sender, RoutedEventArgs e)
        {
            Confirm confirm = new Confirm();
            confirm.SetMessage("Order Multiple", $"Are you sure Send List Order ?");
            if (!confirm.ShowDialog().Value) return;

            foreach (var dat in ListOrder)
            {
                var dOrderLot = App.GetSplitMaxLot(App.doubletryparse(dat.OrderLot));
                string strmatching = "0";
                if (dat.StockID.Contains("-R"))//BOND
                {
                    strmatching = "S";
                }
                for (int i = 0; i < dOrderLot.Length; i++)
                {
                    if (dOrderLot[i] > 0)
                    {
                        if (strmatching == "S")//ORDER TN
                        {
                            App.SendOrderTN(dat.ClientID, dat.BuySell, dat.StockID, dat.OrderPrice, dOrderLot[i].ToString(), dat.Limit, dat.Balance, strmatching, "0", dOrderLot.Length.ToString(), 0);
                        }
                        else
                        {
                            App.SendOrder(dat.ClientID, dat.BuySell, dat.StockID, dat.OrderPrice, dOrderLot[i].ToString(), dat.Limit, dat.Balance, strmatching, "0", dOrderLot.Length.ToString(), 0);
                        }
                    }
                }
            }
            ListOrder.Clear();
        }

        /// <summary>
        /// Selected rows are copied to an array first, because removing from ListOrder while
        /// enumerating the Where query over it would break the enumeration.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            DataOrder[] orders = ListOrder.Where(x => x.IsSelect==true)?.ToArray();
            if (orders != null)
            {
                foreach (var order in orders)
                    ListOrder.Remove(order);
            }
        }

        private void btnDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            ListOrder.Clear();
        }
        /// <summary>
        /// Consumes the shared App.Price once by clearing it after copying. CountAmount is called
        /// directly because txtPrice usually lacks focus, so its TextChanged handler would not
        /// recalculate.
        /// </summary>
        private void App_PriceChanged(object sender, EventArgs e)
        {
            txtPrice.Text = App.Price;
            App.Price = "";
            CountAmount();
        }
        /// <summary>
        /// Called explicitly because clicking the button leaves txtPrice unfocused, so TextChanged
        /// does not recalculate.
        /// </summary>
        private void btnUpPrice_Click(object sender, RoutedEventArgs e)
        {
            txtPrice.Text = App.PriceUp(txtPrice.Text);
            CountAmount();
        }

        /// <summary>
        /// At price "0" CountAmount would leave the old amount in place, so the amount is zeroed
        /// here instead.
        /// </summary>
        private void btnDownPrice_Click(object sender, RoutedEventArgs e)
        {
            txtPrice.Text = App.PriceDown(txtPrice.Text);
            if (txtPrice.Text == "0")
            {
                txtAmount.Text = "0";
                return;
            }
            CountAmount();
        }

        /// <summary>
        /// Same as the price buttons: the lot box is unfocused, so the amount is recalculated
        /// explicitly.
        /// </summary>
        private void btnUpLot_Click(object sender, RoutedEventArgs e)
        {
            txtLot.Text = App.LoteUp(txtLot.Text);
            CountAmount();
        }

        /// <summary>
        /// At lot "0" CountAmount would not overwrite the amount, so it is zeroed directly.
        /// </summary>
        private void btnDownLot_Click(object sender, RoutedEventArgs e)
        {
            txtLot.Text = App.LoteDown(txtLot.Text);
            if (txtLot.Text == "0")
            {
                txtAmount.Text = "0";
                return;
            }
            CountAmount();
        }
        /// <summary>
        /// Shares per lot for the selected stock, set in cboStock_SelectedIndexChanged. It stays 0
        /// until a stock is chosen, which makes every amount and lot calculation skip.
        /// </summary>
        private double lotSize = 0;
        /// <summary>
        /// Works only with a positive price. It steps the lot up and recomputes price × lot ×
        /// lotSize directly, writing 0 when the lot or lotSize is not positive.
        /// </summary>
        private void btnUpAmount_Click(object sender, RoutedEventArgs e)
        {
            double dprice = App.doubletryparse(txtPrice.Text);
            if (dprice <= 0) return;
            txtLot.Text = App.LoteUp(txtLot.Text);
            double dlot = App.doubletryparse(txtLot.Text);
            if ((dprice > 0) && (dlot > 0) && (lotSize > 0))
            {
                txtAmount.Text = ((dprice * dlot * lotSize)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                txtAmount.Text = "0";
            }
        }

        /// <summary>
        /// Mirror of btnUpAmount_Click, stepping the lot down; a result of 0 lots writes an amount
        /// of 0.
        /// </summary>
        private void btnDownAmount_Click(object sender, RoutedEventArgs e)
        {
            double dprice = App.doubletryparse(txtPrice.Text);
            if (dprice <= 0) return;
            txtLot.Text = App.LoteDown(txtLot.Text);
            double dlot = App.doubletryparse(txtLot.Text);
            if ((dprice > 0) && (dlot > 0) && (lotSize > 0))
            {
                txtAmount.Text = ((dprice * dlot * lotSize)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                txtAmount.Text = "0";
            }
        }

        /// <summary>
        /// Fills the largest whole lot count that fits the shown limit: floor(limit / (lotSize ×
        /// price)). Example: limit 5,000,000, price 1,200, lotSize 100 gives floor(41.67) = 41
        /// lots, and CountAmount then shows 4,920,000.
        /// </summary>
        private void MaxLimit_Click(object sender, RoutedEventArgs e)
        {
            double dLimit = App.doubletryparse(txtLimit.Text);
            if (dLimit <= 0)
            {
                App.Notif("Multiple Order", "Limit must more than zero", false);
                return;
            }
            double dprice = App.doubletryparse(txtPrice.Text);
            if (dprice <= 0)
            {
                App.Notif("Multiple Order", "Please entry price", false);
                return;
            }
            if ((dprice > 0) && (lotSize > 0))
            {
                double dlotcount = Math.Floor((dLimit / (lotSize * dprice)));
                txtLot.Text = dlotcount.ToString("N0");
                CountAmount();
            }
        }

        /// <summary>
        /// The shown balance is already in whole lots net of queued sells, so it is copied straight
        /// into the lot box. The lotSize check only stops this when no stock has been selected.
        /// </summary>
        private void MaxBalance_Click(object sender, RoutedEventArgs e)
        {
            double dbalance = App.doubletryparse(txtBalance.Text);
            if (dbalance <= 0)
            {
                App.Notif("Multiple Order", "Balance must more than zero", false);
                return;
            }
            double dprice = App.doubletryparse(txtPrice.Text);
            if (dprice <= 0)
            {
                App.Notif("Multiple Order", "Please entry price", false);
                return;
            }
            if ((dprice > 0) && (lotSize > 0))
            {
                txtLot.Text = dbalance.ToString("N0");
                CountAmount();
            }
        }
    }
}
