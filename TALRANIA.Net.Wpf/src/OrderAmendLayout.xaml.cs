/*
 * Edits an existing order's price and lot count. On load it copies the order named by App.OrderId
 * into matching "old" and "new" fields, and it asks for the client's trade limit (buy) or stock
 * balance (sell). It then fills the limit box from whichever of those two events answers. As the
 * user edits, the amount is recomputed as price × lots × lot size, and Amend_Click checks the
 * change against the limit. Amend_Click may route through a confirmation overlay that calls back
 * into it with isConfirm set, then sends the amend and closes the form. Loaded subscribes the
 * event handlers and Unloaded removes them and clears every order row's selection.
 */
#pragma warning disable CS8618 // Non-nullable field must contain a non-null value when exiting constructor. Consider declaring as nullable.
#pragma warning disable IDE0060 // Remove unused parameter

using TALRANIA.Net.Data;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    public partial class OrderAmendLayout : UserControl
    {
        #region Private Properties

        /// <summary>
        /// Shares per lot, read from the stock row's Lot; it stays 0 when the stock is not found,
        /// and CountAmount then never rewrites the new amount.
        /// </summary>
        private double lotSize;
        /// <summary>
        /// Unfilled volume times the old price; the trade-limit handler adds it onto the reported
        /// limit, so the shown buy limit counts this order's open value as available.
        /// </summary>
        private double amountOpen;
        /// <summary>
        /// Set true only by the confirm button just before it re-enters Amend_Click, letting that
        /// pass skip the overlay; ShowConfirm resets it to false.
        /// </summary>
        private bool isConfirm;
        /// <summary>
        /// "B" or "S" from the order row; it picks the limit-or-balance check in Amend_Click and
        /// which SendAmendOrder argument carries txtLimit.
        /// </summary>
        private string BuySell = "";
        private string OrderID = "0";
        /// <summary>
        /// Caption for the amend button and title for every notification; SetFilterCondition sets
        /// it to match the order side.
        /// </summary>
        private string isTitlte = "Amend Buy";
        private string OrderExpire = "";
        private string StockName = "";
        #endregion

        #region Public Methods

        public OrderAmendLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Keyboard.IsKeyDown reads the live key state rather than e.Key, so Enter or Alt+A held
        /// down triggers the amend; every other key is passed on to the main window's handler.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.Enter))
            {
                Amend_Click(sender, new RoutedEventArgs());
                return;
            }
            else if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                if (Keyboard.IsKeyDown(Key.A))
                {
                    Amend_Click(sender, new RoutedEventArgs());
                    return;
                }
            }
            ((MainWindow)Application.Current.MainWindow).Window_KeyDown(sender, e);

        }

        /// <summary>
        /// Undoes Loaded: clears the transaction id, unselects every order row and removes the
        /// three handlers so later updates no longer write into this closed control.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.TrxID = 0;
            // i holds the row count and k walks the rows from 0.
            for (int i = App.DSetTALRANIA.Order.Count, k = 0; k < i; k++)
            {
                App.DSetTALRANIA.Order[k].Selected = false;
            }
            // AcceptChanges keeps the deselection from remaining as pending row modifications.
            App.DSetTALRANIA.Order.AcceptChanges();

            App.DSetTALRANIA.OnTradeLimitLastData -= DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
            App.PriceChanged -= App_PriceChanged;

        }

        /// <summary>
        /// The two data handlers are attached before SetFilterCondition sends its limit or balance
        /// request, so they are in place when the reply arrives.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnTradeLimitLastData += DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;
            SetFilterCondition(App.OrderId);
            App.PriceChanged += App_PriceChanged;
        }

        /// <summary>
        /// Consumes App.OrderId by clearing it, then uses the first matching row whose status
        /// OrderNotSettle accepts; if there is no id, no match or no open row, it notifies and
        /// closes the form.
        /// </summary>
        public void SetFilterCondition(string _OrderId)
        {
          
            App.OrderId = "";
            bool enable = false;
            if (!string.IsNullOrEmpty(_OrderId))
            {
                // Doubling single quotes keeps an id that contains a quote from breaking the
                // DataTable.Select filter expression.
                S21DSet.OrderRow[] o = (S21DSet.OrderRow[])App.DSetTALRANIA.Order.Select("OrderID = '" + _OrderId.Replace("'", "''") + "'");
                if (o != null && o.Length > 0)
                {
                    for (int i = 0; i < o.Length; i++)
                    {
                        if (OrderNotSettle(o[i].OrderStatus))
                        {
                            OrderID = o[i].OrderID.ToString();
                            txtPrice.Text = o[i].OrderPrice.ToString("N0");
                            txtPriceNew.Text = o[i].OrderPrice.ToString("N0");
                            txtLot.Text = o[i].OrderLot.ToString("N0");
                            txtLotNew.Text = o[i].OrderLot.ToString("N0");
                            txtClient.Text = o[i].ClientID;
                            // Example: volume 1,000, done 400, price 500 gives 600 × 500 =
                            // 300,000; the price is re-parsed from the N0 text, so any fraction is
                            // already rounded.
                            amountOpen = (o[i].OrderVolume - o[i].DoneVolume) * App.doubletryparse(txtPrice.Text);
                            txtStock.Text = o[i].StockID;
                            OrderExpire = o[i].OrderExpire_UI;
                            OB.GetData(txtStock.Text, o[i].BoardID);
                            S21DSet.StockRow st = App.DSetTALRANIA.Stock.FindByStockID(txtStock.Text);
                            if (st != null)
                            {
                                lotSize = App.doubletryparse(st.Lot);
                                // Example: price 500, lot size 100, 10 lots gives 500,000; old and
                                // new amounts start equal.
                                txtAmount.Text = (App.doubletryparse(txtPrice.Text) * lotSize * App.doubletryparse(txtLot.Text)).ToString("N0");
                                txtAmountNew.Text = txtAmount.Text;
                                StockName = st.StockName;
                            }
                            BuySell = o[i].BuySell;
                            // A sell shows its limit as a balance in lots and requests the stock
                            // balance; anything else is treated as a buy and requests the trade
                            // limit.
                            if (BuySell == "S")
                            {
                                isTitlte = "Amend Sell";
                                tbLimit.Text = "Balance";
                                btnAmend.Content = isTitlte;
                                App.RequestStockBalance(txtClient.Text, txtStock.Text, o[i].BoardID);
                            }
                            else
                            {
                                isTitlte = "Amend Buy";
                                tbLimit.Text = "Limit";
                                btnAmend.Content = isTitlte;
                                App.RequestTradeLimit(txtClient.Text, txtStock.Text, o[i].BoardID);
                            }
                            enable = true;
                            // The loop stops at the first open row and puts the caret in the new
                            // price box.
                            txtPriceNew.Focus();
                            break;
                            
                        }
                    }
                }
            }

            if(!enable)
            {
                App.Notif("Amend", "Can't Amend, please select again!!", false);
                CloseForm();
            }

        }

        private void CloseForm()
        {
            FormsCollectionManager.CloseFormExiting(10);
        }

        /// <summary>
        /// Returns false for the status codes A, W, R and M in any letter case, and true for every
        /// other code, including ones not listed.
        /// </summary>
        private bool OrderNotSettle(string value)
        {
            switch (value.ToUpper())
            {
                case "A":
                    return false;
                case "W":
                    return false;
                case "R":
                    return false;
                case "M":
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Ignores a null event and any balance for another client or stock; this match is
        /// case-sensitive, unlike the trade-limit handler's.
        /// </summary>
        private void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            else if (e.ClientID != txtClient.Text)
            {
                return;
            }
            else if (e.StockID != txtStock.Text)
            {
                return;
            }
            double bl = App.doubletryparse(e.Balance);

            // Limit in lots is the whole lots the balance covers plus the lots this order already
            // holds; example: balance 2,550, lot size 100, order 10 lots gives 25 + 10 = 35.
            txtLimit.Text = (System.Math.Floor(bl / lotSize) + App.doubletryparse(txtLot.Text)).ToString("N0");

        }

        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TradeLimitDataEventArgs e)
        {
            // Client and stock are compared case-insensitively; a reply for another pair is
            // ignored.
            if (e.ClientID.ToUpper() != txtClient.Text.ToUpper())
            {
                return;
            }
            else if (e.StockId.ToUpper() != txtStock.Text.ToUpper())
            {
                return;
            }

            // Example: reported limit 1,000,000 plus open amount 300,000 shows 1,300,000.
            txtLimit.Text = (App.doubletryparse(e.TradeLimit) + amountOpen).ToString("N0");

        }

        /// <summary>
        /// Runs all checks on every pass, including the second pass started by the confirm button,
        /// so a limit that changed in between is still checked.
        /// </summary>
        private void Amend_Click(object sender, RoutedEventArgs e)
        {
            double oldPrice = App.doubletryparse(txtPrice.Text);
            double newPrice = App.doubletryparse(txtPriceNew.Text);
            double oldLot = App.doubletryparse(txtLot.Text);
            double newLot = App.doubletryparse(txtLotNew.Text);

            // Example: old 500/10 and new 500/10 stops here, and 500/12 is caught by the next
            // check; 510/12 passes both, because a lot increase is allowed when the price also
            // changes.
            if (oldPrice == newPrice && oldLot == newLot)
            {
                App.Notif(isTitlte, "No changes in order price or quantity", false);
                return;
            }
            else
            if (oldPrice == newPrice && newLot > oldLot)
            {
                App.Notif(isTitlte, "Cannot increase qty only", false);
                return;
            }
            // A buy compares the new amount in money against the limit; a sell compares the new
            // lot count against the balance in lots.
            if (BuySell == "B")
            {
                double limit = App.doubletryparse(txtLimit.Text);
                double amount = App.doubletryparse(txtAmountNew.Text);
                if (limit <= 0)
                {
                    App.Notif(isTitlte, "Client no limit", false);
                    return;
                }
                else if (amount > limit)
                {
                    App.Notif(isTitlte, "Over Limit, Order Canceled!", false);
                    return;
                }
            }
            else if (BuySell == "S")
            {
                double limit = App.doubletryparse(txtLimit.Text);
                double qty = App.doubletryparse(txtLotNew.Text);
                if (limit <= 0)
                {
                    App.Notif(isTitlte, "Client no balance", false);
                    return;
                }
                else if (qty > limit)
                {
                    App.Notif(isTitlte, "Short sell, Order Canceled!", false);
                    return;
                }
            }
            // When confirmation is on, the first pass only fills and shows the overlay;
            // btnConfirmOke_Click sets isConfirm and calls back in to send.
            if (App.IsConfirmOrder && !isConfirm)
            {
                SetMessage(BuySell, txtStock.Text, StockName, txtClient.Text, OrderExpire, txtPriceNew.Text, txtLotNew.Text, txtAmountNew.Text);
                return;
            }
            if (BuySell == "B")
            {
                // A buy passes the limit as the fourth argument with "0" as the fifth; a sell
                // swaps them.
                App.SendAmendOrder(OrderID, txtPriceNew.Text, txtLotNew.Text, txtLimit.Text,"0",0, false);
            }
            else if (BuySell == "S")
            {
                App.SendAmendOrder(OrderID, txtPriceNew.Text, txtLotNew.Text, "0", txtLimit.Text,0, false);
            }
            CloseForm();
        }

        /// <summary>
        /// The null guards cover TextChanged firing while XAML loading is still assigning the named
        /// fields.
        /// </summary>
        private void CountAmount()
        {
            if (txtLotNew == null) return;
            if (txtPriceNew == null) return;
            if (txtPriceNew == null) return;

            double n2 = App.doubletryparse(txtLotNew.Text);
            // A non-empty value that parses to zero or less is reset to "0" after a notice; empty
            // text just leaves the amount as it was.
            if (n2 <= 0 && !string.IsNullOrEmpty(txtLotNew.Text))
            {
                App.Notif(isTitlte, "Lot must in numeric or greater than zero", false);
                txtLotNew.Text = "0";
                return;
            }

            double n3 = App.doubletryparse(txtPriceNew.Text);
            if (n3 <= 0 && !string.IsNullOrEmpty(txtPriceNew.Text))
            {
                App.Notif(isTitlte, "Price must in numeric or greater than zero", false);
                txtPriceNew.Text = "0";
                return;
            }

            if (n3 > 0 && n2 > 0 && lotSize > 0)
            {
                // Example: price 500 × 12 lots × 100 gives 600,000, formatted with the invariant
                // culture, unlike the other N0 fields.
                txtAmountNew.Text = (n3 * n2 * lotSize).ToString("N0", CultureInfo.InvariantCulture);
            }
        }

        private void txtPriceNew_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only typing in the focused box recalculates here; code that sets the text, such as
            // the step buttons and the price feed, calls CountAmount itself.
            if (txtPriceNew.IsFocused)
            {
                CountAmount();
            }
        }

        private void txtLotNew_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtLotNew.IsFocused)
            {
                CountAmount();
            }
        }

        private void txtPriceNew_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // Selecting through the dispatcher runs after the focus change finishes, so the mouse
            // click does not undo the selection.
            tb.Dispatcher.BeginInvoke((Action)(() => tb.SelectAll()));

        }

        private void txtLotNew_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke((Action)(() => tb.SelectAll()));
        }

        /// <summary>
        /// Takes the price pushed through App.Price and clears it, so each pushed price is used
        /// once.
        /// </summary>
        private void App_PriceChanged(object sender, EventArgs e)
        {
            txtPriceNew.Text = App.Price;
            App.Price = "";
            CountAmount();
        }

        private void txtPriceNew_KeyUp(object sender, KeyEventArgs e)
        {
            // The Down arrow moves from price to lot and the Up arrow moves back.
            if(e.Key == Key.Down)
            {
                if(txtPriceNew.IsFocused) txtLotNew.Focus();
            }
        }

        private void txtLotNew_KeyUp(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Up)
            {
                if(txtLotNew.IsFocused) txtPriceNew.Focus();
            }
        }

        private void btnUpPrice_Click(object sender, RoutedEventArgs e)
        {
            txtPriceNew.Text = App.PriceUp(txtPriceNew.Text);
            CountAmount();
        }

        private void btnDownPrice_Click(object sender, RoutedEventArgs e)
        {
            txtPriceNew.Text = App.PriceDown(txtPriceNew.Text);
            // At "0" the amount is zeroed here, because CountAmount would instead show the
            // must-be-greater-than-zero notice and keep the old amount.
            if (txtPriceNew.Text == "0")
            {
                txtAmountNew.Text = "0";
                return;
            }
            CountAmount();
        }

        private void btnUpLot_Click(object sender, RoutedEventArgs e)
        {
            txtLotNew.Text = App.LoteUp(txtLotNew.Text);
            CountAmount();
        }

        private void btnDownLot_Click(object sender, RoutedEventArgs e)
        {
            txtLotNew.Text = App.LoteDown(txtLotNew.Text);
            // Same zero handling as the price step-down.
            if (txtLotNew.Text == "0")
            {
                txtAmountNew.Text = "0";
                return;
            }
            CountAmount();
        }

        /// <summary>
        /// Fills the overlay from the values Amend_Click passes, colours the side, then starts
        /// focus on the close button.
        /// </summary>
        public void SetMessage(string _buysell, string _stockID, string _stockName, string _clientID, string _expired, string _price, string _lot, string _amount)
        {
            string _ordertype = "";
            if (_buysell == "B")
            {
                _ordertype = "Amend Buy";
                tbOrderTypeConfirm.Foreground = ThemeManager.BuyColor;
            }
            else if (_buysell == "S")
            {
                _ordertype = "Amend Sell";
                tbOrderTypeConfirm.Foreground = ThemeManager.SellColor;
            }

            btnConfirmOke.Content = _ordertype;
            tbOrderTypeConfirm.Text = _ordertype;
            tbStockIDConfirm.Text = _stockID;
            tbStockNameConfirm.Text = _stockName;
            tbClientIDConfirm.Text = _clientID;
            tbExpiredConfirm.Text = _expired;
            tbPriceConfirm.Text = _price;
            tbLotConfirm.Text = _lot;
            tbAmountConfirm.Text = _amount;
            ShowConfirm(true);
            btnConfirmClose.Focus();
        }

        /// <summary>
        /// Besides toggling the overlay it disables the body and OB while the overlay shows, and it
        /// clears isConfirm in both directions.
        /// </summary>
        private void ShowConfirm(bool state)
        {
            isConfirm = false;
            Visibility vis = Visibility.Visible;
            if (!state)
            {
                vis = Visibility.Collapsed;
            }
            gridConfirm.Visibility = vis;
            gridBody.IsEnabled = !state;
            OB.IsEnabled = !state;

        }

        /// <summary>
        /// Puts "-" in every confirmation field and hides the overlay.
        /// </summary>
        private void ResetConfirm()
        {
            isConfirm = false;
            tbStockIDConfirm.Text = "-";
            tbStockNameConfirm.Text = "-";
            tbClientIDConfirm.Text = "-";
            tbOrderTypeConfirm.Text = "-";
            tbExpiredConfirm.Text = "-";
            tbPriceConfirm.Text = "-";
            tbLotConfirm.Text = "-";
            tbAmountConfirm.Text = "-";
            ShowConfirm(false);

        }

        /// <summary>
        /// Clicking the background dismisses the overlay without amending and returns focus to the
        /// price.
        /// </summary>
        private void bgBlur_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowConfirm(false);
            txtPriceNew.Focus();

        }

        private void btnConfirmOke_Click(object sender, RoutedEventArgs e)
        {
            // Hiding the overlay first also clears isConfirm, so it is set true only after the PIN
            // login check passes.
            ShowConfirm(false);
            if (App.LogonState != App.eLogonState.eStLogin)
            {
                App.Notif("PIN Required", "Please login PIN to access", false);
                return;
            }


            isConfirm = true;
            Amend_Click(sender, e);
        }

        private void btnConfirmClose_Click(object sender, RoutedEventArgs e)
        {
            ShowConfirm(false);
            txtPriceNew.Focus();
        }

        /// <summary>
        /// Tab is redirected through the dispatcher so it runs after the default Tab move, keeping
        /// focus cycling between the two overlay buttons.
        /// </summary>
        private void btnConfirmOke_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                ((Button)sender).Dispatcher.BeginInvoke((Action)(() => btnConfirmClose.Focus()));
            }

        }

        /// <summary>
        /// Mirror of the OK button handler: Tab from Close returns focus to OK.
        /// </summary>
        private void btnConfirmClose_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                ((Button)sender).Dispatcher.BeginInvoke((Action)(() => btnConfirmOke.Focus()));
            }
        }
        #endregion

    }
}
