/*
 * Builds a paired smart order for one client and one stock: a sell-on-drop leg that fires when the
 * price is at or below a trigger, and a buy-on-up leg that fires when the price is at or above a
 * trigger. Loaded binds the client list, fills the stock picker and subscribes to three
 * App.DSetTALRANIA events, which later refresh the last price, the balance in lots and the stock
 * list. Paired percent and value boxes recompute each other, but only from the box the user has
 * focus in. The two legs' check boxes and GTC settings are kept in step with each other.
 * Send_Click validates the input, may route through a confirm overlay that calls Send_Click again,
 * and then sends one order per checked leg through App.sendSmartOrder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data;

namespace TALRANIA.Net.Wpf
{
    public partial class SmartOrderOCOLayout : UserControl
    {
        #region [CONSTRUCTOR]
        /// <summary>
        /// Code of the selected stock, written by the StockID setter and by stock selection; quote
        /// and balance events are ignored unless they match it.
        /// </summary>
        private string _stockID = "";
        /// <summary>
        /// Last traded price of the selected stock, falling back to the close price; reset to 0
        /// when the stock changes.
        /// </summary>
        private double lastPrice = 0;
        /// <summary>
        /// Client ID from the last successful client selection; filters both the stock list query
        /// and incoming balance events. It starts empty, so a stock list built before any client is
        /// chosen matches rows whose ClientID is ''.
        /// </summary>
        private string LastClientID = "";
        /// <summary>
        /// Lot size of the selected stock, used as the divisor that turns a raw balance into lots;
        /// it is only set when a stock that is not suspended is selected.
        /// </summary>
        private double lotSize = 0;
        /// <summary>
        /// True only while HideConfirm(true) re-runs Send_Click, so that one pass skips the confirm
        /// overlay.
        /// </summary>
        private bool isConfirm = false;

        public SmartOrderOCOLayout()
        {
            InitializeComponent();

            // Item i - 1 holds the text of i, so SelectedIndex + 1 is the day count that the GTC
            // handlers pass to App.Calculatedate.
            for (int i = 1; i <= 30; i++)
            {
                cboLossGTC.Items.Add(i.ToString());
                cboProfitGTC.Items.Add(i.ToString());
            }
        }

        public string StockID
        {
            get { return _stockID; }
            set
            {
                // Null, empty and codes not found among cboStock's items are ignored, leaving the
                // current stock unchanged.
                if (String.IsNullOrEmpty(value)) return;
                AutoCompleteTextBox.Data stock = (from x in (IEnumerable<AutoCompleteTextBox.Data>)cboStock.Items where x.Code == value select x).FirstOrDefault();
                if (stock != null)
                {
                    this._stockID = value;
                    cboStock.Text = value;
                }
            }
        }

        #endregion

        #region [EVENT CONTROL]

        /// <summary>
        /// Handlers are attached here and detached in Unloaded. App.DSetTALRANIA keeps a reference
        /// to each subscriber, so detaching stops it from calling this control after it leaves the
        /// tree.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Binds the clients and preselects the first one so that a client is chosen by
            // default.
            cboClient.ItemsSource = App.DSetTALRANIA.Client;
            cboClient.SelectedIndex = 0;
            // Builds the stock list from whatever LastClientID holds at this point.
            InsertDataStock();
            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.OnClientPortfolioDetailData += DSetTALRANIA_OnClientPortfolioDetailData;
            // The disclaimer grid becomes visible only when ShowDisclaimer returns true.
            if (gridDisclaimer.ShowDisclaimer())
            {
                gridDisclaimer.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.OnClientPortfolioDetailData -= DSetTALRANIA_OnClientPortfolioDetailData;
        }

        /// <summary>
        /// Raised after App.RequestClientPortfolioDetail is called in client selection; it rebuilds
        /// the stock list for LastClientID.
        /// </summary>
        void DSetTALRANIA_OnClientPortfolioDetailData(object sender, TALRANIA.Net.Data.ClientPorfolioDetailDataEventArgs e)
        {
            InsertDataStock();
        }

        private void InsertDataStock()
        {
            // Clearing first means no rows from the previous client remain, even when Client_Stock
            // is empty.
            cboStock.Clear();
            if (App.DSetTALRANIA.Client_Stock.Count > 0)
            {
                // DataTable.Select filter: rows of LastClientID with a positive NetBalance,
                // excluding stock IDs that contain "-R". Single quotes in the ID are doubled for
                // the filter syntax, so O'K becomes O''K.
                TALRANIA.Net.Data.S21DSet.Client_StockRow[] rows = (TALRANIA.Net.Data.S21DSet.Client_StockRow[])App.DSetTALRANIA.Client_Stock.Select("ClientID ='" + LastClientID.Replace("'", "''") + "'AND NetBalance > 0 AND StockID Not Like '%-R%'");
                cboStock.ItemsSource = rows;
            }
            if (cboStock.Items.Count > 0)
            {
                cboStock.SelectedIndex = 0;
            }
        }

        void DSetTALRANIA_OnQuoteDataChanged(object sender, TALRANIA.Net.Data.QuoteDataEventArgs e)
        {
            // Only updates that include the selected stock are handled.
            if (e.CodeList.Contains(_stockID))
            {
                var quote = App.DSetTALRANIA.Quote.FindByCode(_stockID);
                if (quote == null) return;
                lastPrice = quote.LastTradedPrice;
                // With no trade price (zero or below), the close price is shown. For example,
                // LastTradedPrice 0 and ClosePrice 1500 gives "1,500" under a culture that uses a
                // comma as the group separator.
                if (lastPrice <= 0) lastPrice = quote.ClosePrice;
                txtPrice.Text = lastPrice.ToString("N0");
            }
        }

        private void DSetTALRANIA_OnStockBalanceLastData(object sender, TALRANIA.Net.Data.StockBalanceDataEventArgs e)
        {
            // Client and stock are compared case-insensitively, so replies for another client or
            // stock are dropped.
            if (e.ClientID.ToUpper() != this.LastClientID.ToUpper()) return;
            if (e.StockID.ToUpper() != this._stockID.ToUpper()) return;
             
            // Converts the balance into whole lots. For example, a balance of 2550 with lotSize
            // 100 gives 25.5, which is floored to 25.
            txtBalance.Text = Math.Floor(App.doubletryparse(e.Balance)/lotSize).ToString("N0");
        }
        #endregion   
     
        #region [EVENT]
        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (this.cboClient.SelectedIndex < 0) return; 
            var client = App.DSetTALRANIA.Client.FindByClientID(e.Code);
            if (client != null)
            {
                // Resets the balance and both legs before switching client, so values from the
                // previous client do not carry over.
                txtBalance.Text = "0";
                this.tbClientName.Text = client.ClientName;
                ClearSmart();
                LastClientID = client.ClientID;
                InsertDataStock();
                // The reply to this request raises OnClientPortfolioDetailData, which refills the
                // stock list.
                App.RequestClientPortfolioDetail(this.LastClientID, false);

                // A balance is requested only once a stock is known; the request uses the picker's
                // text as the stock code.
                if (String.IsNullOrEmpty(this._stockID)) return;
                App.RequestStockBalance(client.ClientID, cboStock.Text, "RG");
            }
        }

        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0) return;
            var stock = App.DSetTALRANIA.Stock.FindByStockID(e.Code);
            if (stock == null) return;
            tbStockName.Text = stock.StockName;
            tbLiquidity.Text = App.GetLiquidity(stock.StockID);
            OB.StockID = stock.StockID;
            txtBalance.Text = "0";
            // The price and balance start again from zero for the new stock until the quote and
            // balance replies arrive.
            lastPrice = 0;
            this._stockID = stock.StockID; 
            ClearSmart();

            // For a suspended stock this returns before the lot size, the balance request and the
            // stock-change notification, so none of them run.
            if (App.CekSuspendStock(stock.SuspendSell))
            {
                ShowMessage("Stock Already Suspend!!!");
                return;
            }

            lotSize = App.GetStockLotSize(stock.StockID);
            // The client's text is sent as the client ID; the reply comes back through
            // DSetTALRANIA_OnStockBalanceLastData.
            App.RequestStockBalance(cboClient.Text , stock.StockID, "RG");
            // Notifies the rest of the app of the stock change, tagged with this control's Uid.
            App.OnStockIDChangeInvoke(this._stockID, this.Uid);
        }

        private void ClearSmart()
        {
            chkStopLoss.IsChecked = false;
            chkTakeProfit.IsChecked = false;
        }

        private void ShowMessage(string theMessage)
        {
            App.Notif("Smart Order", theMessage, false);
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            // Validation runs on every pass, including the re-run after confirmation.
            if (!validasiArms()) return;

            String volume = "";
            String price = "";
            String clientOrderIdStopLoss ;
            String clientOrderIdTakeProfit;
            // Two IDs are taken before the confirm gate: take-profit gets the first and stop-loss
            // the second. With ClientOrderId at 10, they become "10" and "11" and the counter ends
            // at 12. A pass that only shows the overlay still uses up both IDs.
            clientOrderIdTakeProfit = (App.ClientOrderId++).ToString();
            clientOrderIdStopLoss = (App.ClientOrderId++).ToString();

            // When the app requires confirmation, the first pass only shows the overlay;
            // HideConfirm(true) sets isConfirm and calls back here.
            if (App.IsConfirmOrder && !this.isConfirm)
            {
                ShowConfirm();
                return;
            }


            if (chkTakeProfit.IsChecked.Value) //buyonup
            {
                volume = App.doubletryparse(txtProfitQtyValue.Text).ToString();
                price = App.doubletryparse(txtProfitValue.Text).ToString();
                // The trigger expression uses the parsed trigger value. For example, stock X with
                // trigger 1550 gives "Q.X.56>=1550".
                string requestName = "Q." + cboStock.Text + ".56>=" + price;
                // Unless the release option is "AT PRICE" (trimmed and case-insensitive), the
                // order price comes from App.GetQuote for that option. The trigger expression has
                // already been built from the trigger value.
                if (cboProfitRelease.Text.Trim().ToUpper() != "AT PRICE")
                {
                    price = App.GetQuote(cboStock.Text, cboProfitRelease.Text);
                }
                App.sendSmartOrder(requestName, cboClient.Text, clientOrderIdTakeProfit, cboStock.Text, volume, price, true, "BuyOnUp@" + clientOrderIdTakeProfit, cboProfitGTC.Text);
                // Pauses 2 ms before the stop-loss leg is sent.
                System.Threading.Thread.Sleep(2);
            }

            if (chkStopLoss.IsChecked.Value) //selldown
            {
                volume = App.doubletryparse(txtLossQtyValue.Text).ToString();
                price = App.doubletryparse(txtLossValue.Text).ToString();
                // The stop-loss expression adds a second condition that the value is above zero.
                // For example, "Q.X.56<=1400&&Q.X.56>0".
                string requestName = "Q." + cboStock.Text + ".56<=" + price + "&&Q." + cboStock.Text + ".56>0";
                if (cboLossRelease.Text.Trim().ToUpper() != "AT PRICE")
                {
                    price = App.GetQuote(cboStock.Text, cboLossRelease.Text);
                }
                App.sendSmartOrder(requestName, cboClient.Text, clientOrderIdStopLoss, cboStock.Text, volume, price, false, "SellOnDrop@" + clientOrderIdTakeProfit, cboLossGTC.Text);
            }
            // Unchecking both legs runs their handlers, which reset every input field of each leg.
            ClearSmart();
        }


        #region [Event Sell On Drop]
        /// <summary>
        /// When unchecked, resets this leg's fields and GTC. The enabled state of the inputs
        /// follows the check box. The value is then copied to the buy-on-up check box, whose
        /// handler copies it back. Because that value is unchanged, WPF raises no further event, so
        /// the pair settles.
        /// </summary>
        private void chkStopLoss_Checked(object sender, RoutedEventArgs e)
        {
            if (chkStopLoss.IsChecked.Value == false)
            {
                cboLossGTC.SelectedIndex = 0;
                txtLossPercent.Text = "0";
                txtLossValue.Text = "0";
                txtLossQtyPercent.Text = "0";
                txtLossQtyValue.Text = "0";
                chkLossGTC.IsChecked = false;
                cboLossRelease.SelectedIndex = 0;
            }
            chkLossGTC.IsEnabled = chkStopLoss.IsChecked.Value;
            txtLossPercent.IsEnabled = chkStopLoss.IsChecked.Value;
            txtLossValue.IsEnabled = chkStopLoss.IsChecked.Value;
            txtLossQtyPercent.IsEnabled = chkStopLoss.IsChecked.Value;
            txtLossQtyValue.IsEnabled = chkStopLoss.IsChecked.Value;
            cboLossRelease.IsEnabled = chkStopLoss.IsChecked.Value;
            chkTakeProfit.IsChecked = chkStopLoss.IsChecked.Value;
        }

        /// <summary>
        /// The day picker is usable only while GTC is ticked; unticking resets it to one day. The
        /// state is mirrored onto the buy-on-up GTC check box.
        /// </summary>
        private void chkLossGTC_Checked(object sender, RoutedEventArgs e)
        {
            cboLossGTC.IsEnabled = chkLossGTC.IsChecked.Value;
            if (chkLossGTC.IsChecked.Value == false)
            {
                cboLossGTC.SelectedIndex = 0;
            }
            chkProfitGTC.IsChecked = chkLossGTC.IsChecked.Value;
        }

        private void cboLossGTC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A negative index is forced to 0, which raises this handler again with a valid index.
            if (cboLossGTC.SelectedIndex < 0)
            {
                cboLossGTC.SelectedIndex = 0;
            }
            // Shows the expiry date for SelectedIndex + 1 days; index 4 passes "5" to
            // App.Calculatedate. The index is then mirrored to the profit picker. Setting an equal
            // index raises nothing, so the two pickers settle.
            tbLossGTCDay.Text = App.Calculatedate((cboLossGTC.SelectedIndex + 1).ToString()).ToString("dd-MMM-yyyy");
            cboProfitGTC.SelectedIndex = cboLossGTC.SelectedIndex;
        }

        private void txtLossPercent_TextChanged(object sender, TextChangedEventArgs e)
        {       
            // Reacts only when the user types here; writes made by txtLossValue_TextChanged do not
            // loop back.
            if (txtLossPercent.IsFocused)
            {
                if (App.absolute(txtLossPercent.Text))
                {
                    txtLossPercent.Text = "0.00";
                }
                // Percent to trigger price below the last price. For example, price 1000 and 5%
                // gives 950 before App.FloorPriceFraksi is applied. A price of 0 leaves the value
                // untouched.
                double price = App.doubletryparse(txtPrice.Text);
                if (price != 0)
                {
                    double Percentage = App.doubletryparse(txtLossPercent.Text) / 100;
                    double value = App.FloorPriceFraksi(price - (Percentage * price));
                    txtLossValue.Text = value.ToString("N0");
                }
            }
        }

        private void txtLossValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Value to percent, handled only while focused and only when the value is under the
            // price.
            if (txtLossValue.IsFocused)
            {
                if (App.absolute(txtLossValue.Text))
                {
                    txtLossValue.Text = "0";
                    return;
                }
                double perc = App.doubletryparse(txtLossValue.Text);
                double price = App.doubletryparse(txtPrice.Text);
                if (price != 0 && price > perc)
                {
                    string textValue = "";
                    string priceValue = "";
                    textValue = txtLossValue.Text.Replace(",", "");
                    priceValue = txtPrice.Text.Replace(",", "");
                    // The value is adjusted and reformatted only once the typed digits (with
                    // commas removed) are as long as the price's digits; the caret is then put
                    // back at the end. With price "1,000", typing "950" is not reformatted yet,
                    // and the percent becomes 5.00.
                    if (textValue.Length >= priceValue.Length)
                    {
                        perc = App.FloorPriceFraksi(perc);
                        txtLossValue.Text = perc.ToString("N0");
                        txtLossValue.Select(txtLossValue.Text.Length, 0);
                    }
                    txtLossPercent.Text = (((price - perc) / price) * 100).ToString("N2");
                    
                }
            }
        }

        private void txtLossQtyPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            
            if (txtLossQtyPercent.IsFocused)
            {
                if (App.absolute(txtLossQtyPercent.Text))
                {
                    txtLossQtyPercent.Text = "0.00";
                }
                // The percent is capped at 100 so the quantity cannot exceed the balance.
                if (App.doubletryparse(txtLossQtyPercent.Text) > 100)
                {
                    txtLossQtyPercent.Text = "100";
                }
                double balance = App.doubletryparse(txtBalance.Text);
                if (balance != 0)
                {
                    double Percentage = App.doubletryparse(txtLossQtyPercent.Text) / 100;
                    // Quantity in lots is floored. For example, 50% of a balance of 25 gives 12.5,
                    // which becomes 12.
                    double value = Math.Floor((Percentage * balance));
                    txtLossQtyValue.Text = value.ToString("N0");
                }
            }
        }

        private void txtLossQtyValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtLossQtyValue.IsFocused)
            {
               
                if (App.absolute(txtLossQtyValue.Text))
                {
                    txtLossQtyPercent.Text = "0";
                    txtLossQtyValue.Text = "0";
                    return;
                }
                double lot = App.doubletryparse(txtBalance.Text);
                // A quantity above the balance is replaced by the balance text.
                if (App.doubletryparse(txtLossQtyValue.Text) > lot)
                {
                    txtLossQtyValue.Text = this.txtBalance.Text;
                }
                if (lot != 0)
                {
                    double perc = App.doubletryparse(txtLossQtyValue.Text) ;
                    // Percent of the balance. For example, 10 of 25 gives 40.00.
                    txtLossQtyPercent.Text = ((perc / lot) * 100).ToString("N2");
                }
            }
        }
        #endregion

        #region [Event Buy On Up]
        /// <summary>
        /// Buy-on-up counterpart of chkStopLoss_Checked. It resets, enables or disables this leg's
        /// inputs, and copies the value back to the stop-loss check box.
        /// </summary>
        private void chkTakeProfit_Checked(object sender, RoutedEventArgs e)
        {
            if (chkTakeProfit.IsChecked.Value == false)
            {
                cboProfitGTC.SelectedIndex = 0;
                txtProfitPercent.Text = "0";
                txtProfitValue.Text = "0";
                txtProfitQtyPercent.Text = "0";
                txtProfitQtyValue.Text = "0";
                chkProfitGTC.IsChecked = false;
                cboProfitRelease.SelectedIndex = 0;
            }
            chkProfitGTC.IsEnabled = chkTakeProfit.IsChecked.Value;
            txtProfitPercent.IsEnabled = chkTakeProfit.IsChecked.Value;
            txtProfitValue.IsEnabled = chkTakeProfit.IsChecked.Value;
            txtProfitQtyPercent.IsEnabled = chkTakeProfit.IsChecked.Value;
            txtProfitQtyValue.IsEnabled = chkTakeProfit.IsChecked.Value;
            cboProfitRelease.IsEnabled = chkTakeProfit.IsChecked.Value;
            chkStopLoss.IsChecked = chkTakeProfit.IsChecked.Value;
        }

        /// <summary>
        /// Mirrors the loss GTC handler and copies its state to chkLossGTC.
        /// </summary>
        private void chkProfitGTC_Checked(object sender, RoutedEventArgs e)
        {
            cboProfitGTC.IsEnabled = chkProfitGTC.IsChecked.Value;
            if (chkProfitGTC.IsChecked.Value == false)
            {
                cboProfitGTC.SelectedIndex = 0;
            }
            chkLossGTC.IsChecked = chkProfitGTC.IsChecked.Value;
        }

        /// <summary>
        /// Same day-count rule as cboLossGTC_SelectionChanged, mirrored back to the loss picker.
        /// </summary>
        private void cboProfitGTC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboProfitGTC.SelectedIndex < 0)
            {
                cboProfitGTC.SelectedIndex = 0;
            }
            tbProfitGTCDay.Text = App.Calculatedate((cboProfitGTC.SelectedIndex + 1).ToString()).ToString("dd-MMM-yyyy");
            cboLossGTC.SelectedIndex = cboProfitGTC.SelectedIndex;
        }

        private void txtProfitPercent_TextChanged(object sender, TextChangedEventArgs e)
        {

            // Percent to trigger price above the last price. For example, price 1000 and 5% gives
            // 1050 before App.FloorPriceFraksi is applied.
            if (txtProfitPercent.IsFocused)
            {
                if (App.absolute(txtProfitPercent.Text))
                {
                    txtProfitPercent.Text = "0.00";
                }
                double price =  App.doubletryparse(txtPrice.Text);
                if (price != 0)
                {
                    double Percentage = App.doubletryparse(txtProfitPercent.Text);
                    double value = App.FloorPriceFraksi(price + ((Percentage / 100) * price));
                    txtProfitValue.Text = value.ToString("N0");
                }
            }
        }

        private void txtProfitValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Value to percent, handled only when the value is above the price. It uses the same
            // length rule as the loss value before reformatting.
            if (txtProfitValue.IsFocused)
            {
                if (App.absolute(txtProfitValue.Text))
                {
                    txtProfitValue.Text = "0";
                    return;
                }
                double perc =App.doubletryparse (txtProfitValue.Text);
                double price = App.doubletryparse(txtPrice.Text);
                if (price != 0  && price < perc)
                {
                    string textValue = "";
                    string priceValue = "";
                    textValue = txtProfitValue.Text.Replace(",", "");
                    priceValue = txtPrice.Text.Replace(",", "");
                    if (textValue.Length >= priceValue.Length)
                    {
                        perc = App.FloorPriceFraksi(perc);
                        txtProfitValue.Text = perc.ToString("N0");
                        txtProfitValue.Select(txtProfitValue.Text.Length, 0);
                    }
                    // For example, price 1000 and value 1100 gives 10.00.
                    txtProfitPercent.Text = (((perc - price) / price) * 100).ToString("N2");
                    
                }
            }
        }

        private void txtProfitQtyPercent_TextChanged(object sender, TextChangedEventArgs e)
        {

            // Buy-on-up quantity percent, capped at 100 and floored against the balance in lots,
            // as on the loss side.
            if (txtProfitQtyPercent.IsFocused)
            {
                if (App.absolute(txtProfitQtyPercent.Text))
                {
                    txtProfitQtyPercent.Text = "0.00";
                }
                if ( App.doubletryparse(txtProfitQtyPercent.Text) > 100)
                {
                    txtProfitQtyPercent.Text = "100";
                }
                double balance = App.doubletryparse(txtBalance.Text);
                if (balance != 0)
                {
                    double Percentage = App.doubletryparse(txtProfitQtyPercent.Text);
                    double value = Math.Floor((Percentage / 100) * balance);
                    txtProfitQtyValue.Text = value.ToString("N0");
                }
            }
        }

        private void txtProfitQtyValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Buy-on-up quantity is capped to the balance and converted back to a percent of it.
            if (txtProfitQtyValue.IsFocused)
            {
                if (App.absolute(txtProfitQtyValue.Text))
                {
                    txtProfitQtyPercent.Text = "0";
                    txtProfitQtyValue.Text = "0";
                    return;
                }
                double lot = App.doubletryparse(txtBalance.Text);
                if (App.doubletryparse(txtProfitQtyValue.Text) > lot)
                {
                    txtProfitQtyValue.Text = this.txtBalance.Text;
                }
                if (lot != 0)
                {
                    double perc = App.doubletryparse(txtProfitQtyValue.Text);
                    txtProfitQtyPercent.Text = ((perc / lot) * 100).ToString("N2");
                }
            }
        }
        #endregion

        #endregion

        #region [FUNCTION]
        /// <summary>
        /// Returns false and shows a message at the first failed rule. At least one leg must be
        /// checked. Each checked leg needs a non-zero trigger percent and value and a non-zero
        /// quantity percent and value. Its trigger must also lie strictly on its side of the
        /// displayed price: below it for sell-on-drop, above it for buy-on-up.
        /// </summary>
        bool validasiArms()
        {
            if (chkStopLoss.IsChecked.Value == false && chkTakeProfit.IsChecked.Value == false)
            {
                ShowMessage("Must select at least one Smart Order type");
                return false;
            }

            double price =App.doubletryparse (txtPrice.Text);
            if (chkStopLoss.IsChecked.Value)
            {
                if (App.doubletryparse(txtLossPercent.Text) == 0 || App.doubletryparse(txtLossValue.Text) == 0)
                {
                    ShowMessage("Sell On Drop Trigger Condition must not zero");
                    return false;
                }
                if (App.doubletryparse(txtLossQtyPercent.Text) == 0 || App.doubletryparse(txtLossQtyValue.Text) == 0)
                {
                    ShowMessage("Sell On Drop Quantity must not zero");
                    return false;
                }
                price = App.doubletryparse(txtPrice.Text);
                if (App.doubletryparse(txtLossValue.Text) >= price)
                {
                    ShowMessage("Sell On Drop must lower than last price");
                    return false;
                }
            }

            if (chkTakeProfit.IsChecked.Value)
            {
                if (App.doubletryparse(txtProfitPercent.Text) == 0 || App.doubletryparse(txtProfitValue.Text) == 0)
                {
                    ShowMessage("Buy On Up Trigger Condition must not zero");
                    return false;
                }
                if (App.doubletryparse(txtProfitQtyPercent.Text) == 0 || App.doubletryparse(txtProfitQtyValue.Text) == 0)
                {
                    ShowMessage("Buy On Up Quantity must not zero");
                    return false;
                }
                price = App.doubletryparse(txtPrice.Text);
                if (App.doubletryparse(txtProfitValue.Text) <= price)
                {
                    ShowMessage("Buy On Up must higher than last price");
                    return false;
                }
            }

            return true;
        }

        #endregion

        #region [CONFIRM]

        /// <summary>
        /// Shows the summary rows only for the checked legs and disables the form body. It clears
        /// isConfirm so that only the OK path can bypass the gate, and gives the focus to the close
        /// button.
        /// </summary>
        public void ShowConfirm()
        {
            Visibility visibilityAll = System.Windows.Visibility.Visible;
            if (chkStopLoss.IsChecked.Value)
            {
                tbConfirmStopLoss.Visibility = visibilityAll;
                tbConfirmStopLossExpired.Visibility = visibilityAll;
                tbConfirmStopLossTriggerPrice.Visibility = visibilityAll;
                tbConfirmStopLossRealesePrice.Visibility = visibilityAll;
                tbConfirmStopLossRealeseLot.Visibility = visibilityAll;
            }
            if (chkTakeProfit.IsChecked.Value)
            {
                tbConfirmTakeProfit.Visibility = visibilityAll;
                tbConfirmTakeProfitExpired.Visibility = visibilityAll;
                tbConfirmTakeProfitTriggerPrice.Visibility = visibilityAll;
                tbConfirmTakeProfitRealesePrice.Visibility = visibilityAll;
                tbConfirmTakeProfitRealeseLot.Visibility = visibilityAll;
            }


            this.isConfirm = false;
            gridConfirm.Visibility = visibilityAll;
            gridBody.IsEnabled = false;

            btnConfirmClose.Focus();
        }

        /// <summary>
        /// Collapses the overlay and all summary rows and re-enables the body. With status true,
        /// Send_Click is re-run with the gate open, then isConfirm is cleared so the next send asks
        /// again. With status false, the focus returns to the price box.
        /// </summary>
        void HideConfirm(Boolean status)
        {
            gridBody.IsEnabled = true;
            Visibility visibilityAll = System.Windows.Visibility.Collapsed;
            gridConfirm.Visibility = visibilityAll;
            tbConfirmTakeProfit.Visibility = visibilityAll;
            tbConfirmTakeProfitExpired.Visibility = visibilityAll;
            tbConfirmTakeProfitTriggerPrice.Visibility = visibilityAll;
            tbConfirmTakeProfitRealesePrice.Visibility = visibilityAll;
            tbConfirmTakeProfitRealeseLot.Visibility = visibilityAll;

            tbConfirmStopLoss.Visibility = visibilityAll;
            tbConfirmStopLossExpired.Visibility = visibilityAll;
            tbConfirmStopLossTriggerPrice.Visibility = visibilityAll;
            tbConfirmStopLossRealesePrice.Visibility = visibilityAll;
            tbConfirmStopLossRealeseLot.Visibility = visibilityAll;

            this.isConfirm = status;

            if (status)
            {
                Send_Click(null, null);
                this.isConfirm = false;
            }
            else
            {
                txtPrice.Focus();
            }
        }

        /// <summary>
        /// Clicking the blurred background counts as cancel.
        /// </summary>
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

        /// <summary>
        /// Tab on the close button moves the focus to OK. The change is queued through the
        /// Dispatcher so it runs after the current key event, which keeps the focus cycling between
        /// the two buttons.
        /// </summary>
        private void btnConfirmClose_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                ((Button)sender).Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnConfirmOke.Focus();
                }));
            }
        }

        private void btnConfirmOke_KeyDown(object sender, KeyEventArgs e)
        {
            // Tab on OK returns the focus to the close button in the same deferred way.
            if (e.Key == Key.Tab)
            {
                ((Button)sender).Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnConfirmClose.Focus();
                }));
            }
        }


        #endregion      
    }
}
