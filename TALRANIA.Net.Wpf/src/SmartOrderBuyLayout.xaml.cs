/*
 * Builds and sends a buy order for the chosen client and stock, optionally as a conditional smart
 * buy plus stop-loss and take-profit orders that watch the buy's completion. While the control is
 * loaded it listens to application events: quote updates refresh the cached last price,
 * trade-limit replies fill the limit box, and price hand-offs fill the price box. Client and stock
 * picks reset the form and request a fresh trade limit; typing in the price, lot, percent and
 * value boxes keeps the derived amount, trigger price and percentage in step. Sending runs
 * validation, the limit check and an optional confirmation panel, which calls the send handler
 * again once accepted.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TALRANIA.Net.Data;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for SmartOrderBuyLayout.xaml
    /// </summary>
    public partial class SmartOrderBuyLayout : UserControl
    {
        /// <summary>
        /// Current stock code; it filters quote updates and starts empty, so no quote matches until
        /// a stock is chosen or set.
        /// </summary>
        private string _stockID = "";
        /// <summary>
        /// Last traded price (or close price when there is none) for the current stock; it picks
        /// the smart-buy trigger direction and the same-price warning. Zero means no quote has
        /// arrived yet.
        /// </summary>
        private double lastPrice = 0;
        /// <summary>
        /// Shares per lot for the current stock, used to turn lots into an amount; it stays zero
        /// until a stock is picked.
        /// </summary>
        private double lotSize = 0;
        public string StockID
        {
            get {
                return _stockID;
            }
            // Null or empty values are ignored, so the current stock and combo text stay as they
            // were.
            set {
                if (String.IsNullOrEmpty(value))
                    return;
                _stockID = value;
                cboStock.Text = value;
            }
        }

        public SmartOrderBuyLayout()
        {
            this.InitializeComponent();
            // GTC day choices 1 to 30; the selection handler turns index + 1 into a day count, so
            // index 0 means one day.
            for (int i = 1; i <= 30; i++)
            {
                cboSmartBuyGTC.Items.Add(i.ToString());
            }
        }

        /// <summary>
        /// Binds both pickers to the shared data set and selects its first rows, then subscribes to
        /// the three application events that Unloaded removes again.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.cboClient.ItemsSource = App.DSetTALRANIA.Client;
            this.cboClient.SelectedIndex = 0;
            this.cboStock.ItemsSource = App.DSetTALRANIA.Stock;
            this.cboStock.SelectedIndex = 0;

            App.DSetTALRANIA.OnTradeLimitLastData += DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
            App.PriceChanged += App_PriceChanged;
            if (this.gridDisclaimer.ShowDisclaimer())
                this.gridDisclaimer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unsubscribes the handlers added on Loaded, so a removed control no longer receives
        /// quote, limit or price updates.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnTradeLimitLastData -= DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
            App.PriceChanged -= App_PriceChanged;
        }

        /// <summary>
        /// App.Price is a one-shot hand-off: it is copied into the price box and then cleared.
        /// Smart settings are reset because they were worked out for the old price.
        /// </summary>
        private void App_PriceChanged(object sender, EventArgs e)
        {
            this.txtPrice.Text = App.Price;
            this.ClearSmart();
            App.Price = "";
        }

        private void DSetTALRANIA_OnQuoteDataChanged(object sender, QuoteDataEventArgs e)
        {
            // Only updates for the current stock matter; other codes in the batch are ignored.
            if (e.CodeList.Contains(this._stockID))
            {
                S21DSet.QuoteRow r = App.DSetTALRANIA.Quote.FindByCode(this._stockID);
                if (r == null)
                    return;
                lastPrice = r.LastTradedPrice;
                // A zero or negative last traded price falls back to the close price, so the
                // trigger direction still has a reference. For example, last 0 and close 1450
                // gives 1450.
                if (lastPrice <= 0)
                    lastPrice = r.ClosePrice;
            }
        }

        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TradeLimitDataEventArgs e)
        {
            if (e == null)
                return;
            // Replies are matched without regard to case against what is now shown; the client
            // text is trimmed but the stock text is not. Replies for another pair are dropped.
            if (e.ClientID.ToUpper().Trim() != cboClient.Text.Trim().ToUpper())
                return;
            if (e.StockId.ToUpper() != cboStock.Text.ToUpper())
                return;
            double limit = App.doubletryparse(e.TradeLimit);
            // A zero, negative or unparsable limit shows "0", which makes any positive amount fail
            // the over-limit check in Send_Click.
            if (limit <= 0)
            {
                txtLimit.Text = "0";
                return;
            }
            txtLimit.Text = limit.ToString("N0");
        }

        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0)
                return;
            // The limit is reset to zero until the new client's reply arrives through
            // DSetTALRANIA_OnTradeLimitLastData.
            txtLimit.Text = "0";
            this.tbClientName.Text = e.Name;
            this.ClearSmart();
            App.RequestTradeLimit(e.Code, this.cboStock.Text, "RG");
        }

        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0)
                return;
            // Nothing changes when the picked code has no stock row.
            S21DSet.StockRow r = App.DSetTALRANIA.Stock.FindByStockID(e.Code);
            if (r == null)
                return;

            // Resets every value tied to the old stock: limit, last price and smart settings. The
            // last price stays zero until a quote update for the new code arrives.
            this._stockID = r.StockID;
            this.tbStockName.Text = r.StockName;
            this.tbLiquidity.Text = App.GetLiquidity(r.StockID);
            this.OB.StockID = r.StockID;
            this.txtLimit.Text = "0";
            this.lastPrice = 0;
            this.ClearSmart();

            // For a suspended stock a message is shown and the method returns before the lot size
            // is read, the limit is requested and the change is broadcast.
            if (App.CekSuspendStock(r.SuspendBuy))
            {
                ShowMessage("Stock Already Suspend!!!");
                return;
            }

            this.lotSize = App.GetStockLotSize(r.StockID);
            App.RequestTradeLimit(this.cboClient.Text, r.StockID, "RG");
            // Broadcasts the new stock with this control's Uid, so listeners can tell which
            // control sent it.
            App.OnStockIDChangeInvoke(_stockID, this.Uid);
        }

        /// <summary>
        /// Amount is lots times lot size times price. For example, 10 lots × 100 shares × 1500
        /// gives 1,500,000, written with group separators and no decimals (N0). Unparsable text
        /// counts as zero through App.doubletryparse.
        /// </summary>
        private void CalculateAmount()
        {
            double price = App.doubletryparse(this.txtPrice.Text);
            double amount = App.doubletryparse(this.txtLot.Text) * lotSize * price;
            this.txtAmount.Text = amount.ToString("N0");
        }

        /// <summary>
        /// Unchecking the three boxes runs their checked handlers, which reset and disable the
        /// related inputs.
        /// </summary>
        private void ClearSmart() 
        {
            this.chkSmartBuy.IsChecked = false;
            this.chkStopLoss.IsChecked = false;
            this.chkTakeProfit.IsChecked = false;
        }

        private void txtPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The focus check means only typing by the user recalculates; writes from code to an
            // unfocused box do not.
            if (txtPrice.IsFocused)
            {
                CalculateAmount();
                this.ClearSmart();
            }
        }

        private void txtLot_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtLot.IsFocused)
                CalculateAmount();
        }

        private void ShowMessage(string theMessage)
        {
            App.Notif("Smart Order", theMessage, false);
        }

        /// <summary>
        /// Sends the order set after validation, the limit check and an optional confirmation.
        /// Validation needs at least one smart type, so the plain SendOrder branch runs only when
        /// smart buy is off and a stop loss or take profit is on. The stop-loss and take-profit
        /// orders are tied to the buy's client order ID.
        /// </summary>
        private void Send_Click(object sender, RoutedEventArgs e)
        {
            //validasi 
            if (!this.validasiArms())
            {
                return;
            }

            // Compares the amount box, as last calculated, with the limit box; an unparsable limit
            // counts as zero.
            double theTradeLimit = App.doubletryparse(this.txtLimit.Text);
            if (App.doubletryparse(this.txtAmount.Text) > theTradeLimit)
            {
                App.Notif("Smart Order", "Over Limit, Order Canceled!", false);
                return;
            }

            string matchCode="";
            // This local lastPrice is a release-price string and hides the field of the same name
            // within this method.
            string qty = "", lastPrice = "";

            // The shared counter moves on before the confirmation gate, so a call that stops at
            // the panel still uses up an ID.
            string clientOrderID = App.ClientOrderId++.ToString();

            // With confirmation on, the first call only opens the panel; HideConfirm(true) sets
            // isConfirm and calls this method again, which then gets past this gate.
            if (App.IsConfirmOrder && !isConfirm)
            {
                ShowConfirm();
                return;
            }

            //send 
            if (this.chkSmartBuy.IsChecked.Value)
            {
                // The direction comes from the label set in SmartBuy_Checked. For stock XYZ at
                // 1500, "Above" gives "Q.XYZ.56>=1500" and "Below" gives
                // "Q.XYZ.56<=1500&&Q.XYZ.56>0". A label with neither word leaves matchCode empty.
                if (this.tbSmartBuyTrigger.Text.ToUpper().Contains("ABOVE"))
                {
                    matchCode = "Q." + this.cboStock.Text + ".56>=" + App.doubletryparse(this.txtPrice.Text).ToString();
                }
                else if (this.tbSmartBuyTrigger.Text.ToUpper().Contains("BELOW"))
                {
                    matchCode = "Q." + this.cboStock.Text + ".56<=" + App.doubletryparse(this.txtPrice.Text).ToString() + "&&Q." + this.cboStock.Text + ".56>0";
                }

                qty = App.doubletryparse(this.txtLot.Text).ToString();
                lastPrice = App.doubletryparse(txtPrice.Text).ToString();

                // "At Price" releases at the entered price; any other release choice is resolved
                // to a price string by App.GetQuote from the stock and the choice text.
                if (this.cboSmartBuyRelease.Text.Trim().ToUpper() != "AT PRICE")
                {
                    lastPrice = App.GetQuote(this.cboStock.Text, this.cboSmartBuyRelease.Text);
                }

                // The smart buy takes the GTC day text and a "SmartBuy@" tag holding its ID. The
                // thread then blocks about two milliseconds before any further request.
                App.sendSmartOrder(matchCode, this.cboClient.Text, clientOrderID, this.cboStock.Text, qty, lastPrice, true, "SmartBuy@" + clientOrderID, this.cboSmartBuyGTC.Text);
                System.Threading.Thread.Sleep(2);
            }
            else
            {
                App.SendOrder(cboClient.Text, "B", this.cboStock.Text, txtPrice.Text, txtLot.Text, txtLimit.Text, "0", "0", "0", "0", 0);
            }

            // The stop loss watches "CO.<client>.<buyID>.DONE" and fires when quote field 56 falls
            // to the stop value. For client C1, buy ID 7 and stop 950 the condition is
            // "Q.XYZ.56<=950&&CO.C1.7.DONE>0&&Q.XYZ.56>0". The watch key goes where the smart buy
            // passes the quantity.
            if (this.chkStopLoss.IsChecked.Value)
            {
                string stopLossID = App.ClientOrderId++.ToString();
                string stopLossWatch = "CO." + cboClient.Text + "." + clientOrderID + ".DONE";
                matchCode = "Q." + this.cboStock.Text + ".56<=" + App.doubletryparse(this.txtStopLossValue.Text).ToString() + "&&" + stopLossWatch + ">0" + "&&Q." + this.cboStock.Text + ".56>0";

                lastPrice = App.doubletryparse(this.txtStopLossValue.Text).ToString();
                if (this.cboStopLossRelease.Text.Trim().ToUpper() != "AT PRICE")
                {
                    lastPrice = App.GetQuote(this.cboStock.Text, this.cboStopLossRelease.Text);
                }

                App.sendSmartOrder ( matchCode, this.cboClient.Text, stopLossID, this.cboStock.Text, stopLossWatch, lastPrice, false, "StopLoss@"+stopLossID+"@"+clientOrderID, "1");
                System.Threading.Thread.Sleep(2);
            }

            // Take profit matches the stop-loss build but uses ">=" on the target value and has no
            // ">0" quote clause. Its tag holds both its own ID and the buy's ID.
            if (this.chkTakeProfit.IsChecked.Value)
            {
                string takeProfitID = App.ClientOrderId++.ToString();
                string takeProfitWatch = "CO." + cboClient.Text + "." + clientOrderID + ".DONE";
                matchCode = "Q." + this.cboStock.Text + ".56>=" + App.doubletryparse(this.txtTakeProfitValue.Text).ToString() + "&&" + takeProfitWatch + ">0";

                lastPrice = App.doubletryparse(this.txtTakeProfitValue.Text).ToString();
                if (this.cboTakeProfitRelease.Text.Trim().ToUpper() != "AT PRICE")
                {
                    lastPrice = App.GetQuote(this.cboStock.Text, this.cboTakeProfitRelease.Text);
                }

                App.sendSmartOrder(matchCode, this.cboClient.Text, takeProfitID, this.cboStock.Text, takeProfitWatch, lastPrice, false, "TakeProfit@"+takeProfitID+"@"+clientOrderID, "1");
            }

            this.ClearSmart();
        }

        /// <summary>
        /// The trigger direction compares the entered price with the cached last price. Price 1500
        /// against last 1450 gives "Equal or Above"; 1400 gives "Equal or Below". While no quote
        /// has come in (last price 0), any non-negative price reads as Above.
        /// </summary>
        private void SmartBuy_Checked(object sender, RoutedEventArgs e)
        {
            if (this.chkSmartBuy.IsChecked.Value)
            {
                if (App.doubletryparse(this.txtPrice.Text) >= lastPrice)
                {
                    this.tbSmartBuyTrigger.Text = Convert.ToString("Equal or Above");
                }
                else if (App.doubletryparse(this.txtPrice.Text) < lastPrice)
                {
                    this.tbSmartBuyTrigger.Text = Convert.ToString("Equal or Below");
                }
                // Called with a null args object only to refresh the expiry date label from the
                // current GTC selection.
                cboSmartBuyGTC_SelectionChanged(sender, null);
            }
            else
            {
                // Unchecking clears the trigger label, resets the release choice and unchecks GTC,
                // whose handler resets the day count.
                this.chkBoxGTC.IsChecked = false;
                this.tbSmartBuyTrigger.Text = "";
                this.cboSmartBuyRelease.SelectedIndex = 0;
                
            }
            this.chkBoxGTC.IsEnabled = this.chkSmartBuy.IsChecked.Value;
            this.cboSmartBuyRelease.IsEnabled = this.chkSmartBuy.IsChecked.Value;
        }

        private void StopLoss_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.chkStopLoss.IsChecked.Value)
            {
                this.txtStopLossPercent.Text = "0";
                this.txtStopLossValue.Text = "0";
                this.cboStopLossRelease.SelectedIndex = 0;
            }
            this.txtStopLossPercent.IsEnabled = this.chkStopLoss.IsChecked.Value;
            this.txtStopLossValue.IsEnabled = this.chkStopLoss.IsChecked.Value;
            this.cboStopLossRelease.IsEnabled = this.chkStopLoss.IsChecked.Value;
        }

        private void TakeProfit_Checked(object sender, RoutedEventArgs e)
        {
            if (!this.chkTakeProfit.IsChecked.Value)
            {
                this.txtTakeProfitPercent.Text = "0";
                this.txtTakeProfitValue.Text = "0";
                this.cboTakeProfitRelease.SelectedIndex = 0;
            }
            this.txtTakeProfitPercent.IsEnabled = this.chkTakeProfit.IsChecked.Value;
            this.txtTakeProfitValue.IsEnabled = this.chkTakeProfit.IsChecked.Value;
            this.cboTakeProfitRelease.IsEnabled = this.chkTakeProfit.IsChecked.Value;
        }

        /// <summary>
        /// When GTC is turned off, the day count goes back to "1" and the label shows today's date.
        /// </summary>
        private void chkBoxGTC_Checked(object sender, RoutedEventArgs e)
        {
            this.cboSmartBuyGTC.IsEnabled = this.chkBoxGTC.IsChecked.Value;
            if (!this.cboSmartBuyGTC.IsEnabled)
            {
                this.cboSmartBuyGTC.Text = "1";
                this.tbSmartBuyGTCDay.Text = DateTime.Now.ToString("dd-MMM-yyyy");
            }
        }

        private void cboSmartBuyGTC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection is forced to the first item, so the date below is always worked out
            // from a valid index.
            if (this.cboSmartBuyGTC.SelectedIndex < 0)
            {
                this.cboSmartBuyGTC.SelectedIndex = 0;
            }
            // Index + 1 is the day count passed to App.Calculatedate; index 4 means five days.
            this.tbSmartBuyGTCDay.Text = App.Calculatedate((this.cboSmartBuyGTC.SelectedIndex + 1).ToString()).ToString("dd-MMM-yyyy");
        }

        private void txtStopLossPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Percent to value: price 1000 and 5 percent give 1000 − 0.05 × 1000 = 950, passed
            // through App.FloorPriceFraksi and written with N0. A zero price leaves the value
            // untouched. Because of the focus check, this write does not fire the value handler
            // back.
            if (this.txtStopLossPercent.IsFocused)
            {
                if (App.absolute( this.txtStopLossPercent.Text ))
                { this.txtStopLossPercent.Text = "0.00"; }
                double price = App.doubletryparse(this.txtPrice.Text);
                if (price != 0)
                {
                    double percent = App.doubletryparse(this.txtStopLossPercent.Text);
                    double value = App.FloorPriceFraksi(price - (percent / 100) * price);

                    this.txtStopLossValue.Text = value.ToString("N0");
                }
            }
        }

        private void txtStopLossValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.txtStopLossValue.IsFocused)
            {
                // When App.absolute reports true for the text, the box is reset to "0" and no
                // percentage is worked out.
                if (App.absolute(this.txtStopLossValue.Text))
                {
                    this.txtStopLossValue.Text = "0";
                    return;
                }
                double value = App.doubletryparse(this.txtStopLossValue.Text);
                double price = App.doubletryparse(this.txtPrice.Text);
                if (price != 0)
                {
                    // Value to percent only below the price: price 1000 and value 950 give ((1000
                    // − 950) / 1000) × 100 = 5.00.
                    if (price > value)
                    {
                        string t = "";
                        string v = this.txtStopLossValue.Text.Replace(",", "");
                        t = this.txtPrice.Text.Replace(",", "");
                        // Rounding and rewriting wait until the typed digits, commas removed, are
                        // at least as many as the price's. So a partial entry such as "9" against
                        // "1000" is not reformatted mid-typing; after a rewrite the caret goes to
                        // the end.
                        if (v.Length >= t.Length)
                        {
                            value = App.FloorPriceFraksi(value);
                            this.txtStopLossValue.Text = value.ToString("N0");
                            this.txtStopLossValue.Select(this.txtStopLossValue.Text.Length, 0);
                        }
                        this.txtStopLossPercent.Text = (((price - value) / price) * 100).ToString("N2");
                    }
                }
            }
        }

        private void txtTakeProfitPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Percent to value upward: price 1000 and 10 percent give 1000 × 1.10 = 1100, passed
            // through App.FloorPriceFraksi. A zero price leaves the value unchanged.
            if (this.txtTakeProfitPercent.IsFocused)
            {
                if (App.absolute(this.txtTakeProfitPercent.Text))
                { this.txtTakeProfitPercent.Text = "0"; }
                double price = App.doubletryparse(this.txtPrice.Text);
                if (price != 0)
                {
                    double percent = App.doubletryparse(this.txtTakeProfitPercent.Text);
                    double value = App.FloorPriceFraksi(price * (1 + percent / 100));

                    this.txtTakeProfitValue.Text = value.ToString("N0");
                }
            }
        }

        private void txtTakeProfitValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.txtTakeProfitValue.IsFocused)
            {
                if (App.absolute(this.txtTakeProfitValue.Text))
                {
                    this.txtTakeProfitValue.Text = "0"; return;
                }
                double value = App.doubletryparse(this.txtTakeProfitValue.Text);
                double price = App.doubletryparse(this.txtPrice.Text);
                if (price != 0)
                {
                    // Works only for targets above the price: price 1000 and value 1100 give
                    // ((1100 − 1000) / 1000) × 100 = 10.00. The digit-count rule before rewriting
                    // is the same as for the stop-loss value.
                    if (value > price)
                    {
                        string t = "";
                        string v = this.txtTakeProfitValue.Text.Replace(",", "");
                        t = this.txtPrice.Text.Replace(",", "");
                        if (v.Length >= t.Length)
                        {
                            value = App.FloorPriceFraksi(value);
                            this.txtTakeProfitValue.Text = value.ToString("N0");
                            this.txtTakeProfitValue.Select(this.txtTakeProfitValue.Text.Length, 0);
                        }
                        this.txtTakeProfitPercent.Text = (((value - price) / price) * 100).ToString("N2");
                    }
                }
            }
        }

        /// <summary>
        /// Checks run in order and the first failure shows its message and returns false. The order
        /// is: at least one smart type, non-zero lot and price, the lot cap, the same-price
        /// warning, then stop-loss and take-profit bounds against the order price.
        /// </summary>
        private bool validasiArms()
        {
            if (!this.chkSmartBuy.IsChecked.Value && !this.chkStopLoss.IsChecked.Value && !this.chkTakeProfit.IsChecked.Value)
            {
                ShowMessage("Must select at least one Smart Order type");
                return false;
            }

            if (App.doubletryparse(this.txtLot.Text) == 0 || App.doubletryparse(txtPrice.Text)==0)
            {
                ShowMessage("Entry Not Valid!!!");
                return false;
            }

            if (App.doubletryparse(this.txtLot.Text) > App.MaxLotPerOrder)
            {
                ShowMessage("Max Lot " + App.MaxLotPerOrder.ToString() + "!!!");
                return false;
            }

            double price = App.doubletryparse(this.txtPrice.Text);
            // A smart buy priced at the last price would trigger at once, so a modal dialog asks
            // first. It is skipped once the panel has been confirmed (isConfirm true), so it is
            // not asked twice.
            if (this.chkSmartBuy.IsChecked.Value && lastPrice == price && !this.isConfirm)
            {
                Confirm c = new Confirm();
                c.SetMessage("Smart Buy", "Order will send to the market immediately because order price same as last done price (to cancel click Cancel) ? ");
                if (!c.ShowDialog().Value)
                    return false;
            }

            if (this.chkStopLoss.IsChecked.Value)
            {
                // Both the percentage and the value text must be non-zero; the stop must also sit
                // strictly below the order price.
                if (App.doubletryparse(this.txtStopLossPercent.Text) == 0 || this.txtStopLossValue.Text=="0")
                {
                    this.ShowMessage("Stop Loss Trigger Condition must not zero");
                    return false;
                }
                price = App.doubletryparse(this.txtPrice.Text);
                if (App.doubletryparse(this.txtStopLossValue.Text) >= price)
                {
                    this.ShowMessage("Stop Loss must smaller than order price");
                    return false;
                }
            }

            if (this.chkTakeProfit.IsChecked.Value)
            {
                // Take profit needs a non-zero percentage and value, and a value strictly above
                // the order price.
                if (App.doubletryparse(this.txtTakeProfitPercent.Text) == 0 || this.txtTakeProfitValue.Text=="0")
                {
                    this.ShowMessage("Take Profit Trigger Condition must not zero");
                    return false;
                }
                price = App.doubletryparse(this.txtPrice.Text);
                if (App.doubletryparse(this.txtTakeProfitValue.Text) <= price)
                {
                    this.ShowMessage("Take Profit must greater than order price");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// SelectAll is deferred through the dispatcher so it runs after the focus and mouse
        /// handling ends. Otherwise a click would place the caret and undo the selection.
        /// </summary>
        private void txtPrice_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke((Action)(() => { tb.SelectAll(); }));
        }

        private void txtLot_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            tb.Dispatcher.BeginInvoke((Action)(() => { tb.SelectAll(); }));
        }


        /// <summary>
        /// Shows the summary rows for each checked order type, disables the form behind the panel
        /// and focuses Close, so a stray Enter cancels rather than sends. isConfirm is reset so
        /// only OK can arm the next send.
        /// </summary>
        public void ShowConfirm()
        {
            if (this.chkSmartBuy.IsChecked.Value)
            {
                this.tbConfirmSmartBuy.Visibility = Visibility.Visible;
                this.tbConfirmSmartBuyExpired.Visibility = Visibility.Visible;
                this.tbConfirmSmartBuyPrice.Visibility = Visibility.Visible;
                this.tbConfirmSmartBuyRealese.Visibility = Visibility.Visible;
            }

            if (this.chkStopLoss.IsChecked.Value)
            {
                this.tbConfirmStopLoss.Visibility = Visibility.Visible;
                this.tbConfirmStopLossExpired.Visibility = Visibility.Visible;
                this.tbConfirmStopLossPrice.Visibility = Visibility.Visible;
                this.tbConfirmStopLossRealese.Visibility = Visibility.Visible;
            }

            if (this.chkTakeProfit.IsChecked.Value)
            {
                this.tbConfirmTakeProfit.Visibility = Visibility.Visible;
                this.tbConfirmTakeProfitExpired.Visibility = Visibility.Visible;
                this.tbConfirmTakeProfitPrice.Visibility = Visibility.Visible;
                this.tbConfirmTakeProfitRealese.Visibility = Visibility.Visible;
            }
            this.isConfirm = false;
            this.gridConfirm.Visibility = Visibility.Visible;
            this.gridBody.IsEnabled = false;
            this.btnConfirmClose.Focus();
        }

        /// <summary>
        /// True only while HideConfirm(true) re-enters Send_Click; it lets that call past the
        /// confirmation gate and skips the same-price dialog in validation.
        /// </summary>
        private bool isConfirm = false;
        /// <summary>
        /// Collapses the panel and every summary row whatever was shown. With true it re-runs
        /// Send_Click, which validates again, and then disarms the flag; with false focus goes back
        /// to the price box.
        /// </summary>
        private void HideConfirm(bool status) 
        {
            this.gridBody.IsEnabled = true;
            this.gridConfirm.Visibility = Visibility.Collapsed;
            this.tbConfirmSmartBuy.Visibility = Visibility.Collapsed;
            this.tbConfirmSmartBuyExpired.Visibility = Visibility.Collapsed;
            this.tbConfirmSmartBuyPrice.Visibility = Visibility.Collapsed;
            this.tbConfirmSmartBuyRealese.Visibility = Visibility.Collapsed;

            this.tbConfirmStopLoss.Visibility = Visibility.Collapsed;
            this.tbConfirmStopLossExpired.Visibility = Visibility.Collapsed;
            this.tbConfirmStopLossPrice.Visibility = Visibility.Collapsed;
            this.tbConfirmStopLossRealese.Visibility = Visibility.Collapsed;

            this.tbConfirmTakeProfit.Visibility = Visibility.Collapsed;
            this.tbConfirmTakeProfitExpired.Visibility = Visibility.Collapsed;
            this.tbConfirmTakeProfitPrice.Visibility = Visibility.Collapsed;
            this.tbConfirmTakeProfitRealese.Visibility = Visibility.Collapsed;

            this.isConfirm = status;
            if (status)
            {
                Send_Click(null, null);
                this.isConfirm = false;
            }
            else
            {
                this.txtPrice.Focus();
            }
        }

        private void bgBlur_MouseDown(object sender, MouseButtonEventArgs e)
        {
            HideConfirm(false);
        }

        private void btnConfirmClose_Click(object sender, RoutedEventArgs e)
        {
            HideConfirm(false);
        }

        private void btnConfirmOke_Click(object sender, RoutedEventArgs e)
        {
            HideConfirm(true);
        }

        private void btnConfirmClose_KeyDown(object sender, KeyEventArgs e)
        {
            // Tab moves focus between the two panel buttons. The move is deferred so it runs after
            // WPF's default Tab handling, keeping focus inside the panel.
            if (e.Key == Key.Tab)
            {
                Button tb = (Button)sender;
                tb.Dispatcher.BeginInvoke((Action)(() => { this.btnConfirmOke.Focus(); }));
            }
        }

        private void btnConfirmOke_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                Button tb = (Button)sender;
                tb.Dispatcher.BeginInvoke((Action)(() => { this.btnConfirmClose.Focus(); }));
            }
        }
    }
}
