/*
 * Lets a user place take-profit and stop-loss smart orders against a stock that the selected
 * client holds. Selecting a client stores LastClientID and requests that client's portfolio; the
 * portfolio event then rebuilds the stock list filtered by that ID. Selecting a stock requests its
 * balance, which stock-balance events write into txtBalance in lots, while quote events keep
 * txtPrice current. Each percent box and its value box recompute each other only while the box
 * being typed in has focus, so a handler's own writes do not feed back. Send_Click validates, may
 * open a confirmation overlay, and is re-entered from HideConfirm once the user accepts.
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
    /// Interaction logic for SmartOrderPortfolioLayout.xaml
    /// </summary>
    public partial class SmartOrderPortfolioLayout : UserControl
    {
        /// <summary>
        /// Current stock code. Only cboStock_SelectedIndexChanged and the StockID setter assign it,
        /// and the setter only accepts codes already in the stock list. Quote and balance events
        /// are matched against it.
        /// </summary>
        private string _stockID = string.Empty;
        /// <summary>
        /// Client whose holdings fill cboStock; InsertDataStock filters on it and balance events
        /// are accepted only for it.
        /// </summary>
        private string LastClientID = string.Empty;
        /// <summary>
        /// Set from quote events and reset to 0 on stock change; the calculations read txtPrice
        /// rather than this field.
        /// </summary>
        private double lastPrice = 0;
        /// <summary>
        /// Shares per lot, used to turn the share balance into lots; it is assigned only for stocks
        /// that are not suspended.
        /// </summary>
        private double lotSize = 0;
        /// <summary>
        /// When true, Send_Click skips the confirmation. ShowConfirm clears it, and HideConfirm sets
        /// it to the user's choice for the one send that follows.
        /// </summary>
        private bool isConfirm = false;

        /// <summary>
        /// Fills both expiry combos with the day counts "1" to "30"; index i always stands for i+1
        /// days.
        /// </summary>
        public SmartOrderPortfolioLayout()
        {
            InitializeComponent();

            for (int i = 1; i <= 30; i++)
            {
                cboLossGTC.Items.Add(i.ToString());
                cboProfitGTC.Items.Add(i.ToString());
            }
        }

        /// <summary>
        /// The setter ignores null or empty codes and codes that are not in cboStock's current
        /// items, leaving the selection unchanged in those cases.
        /// </summary>
        public string StockID
        {
            get
            {
                return _stockID;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                if (cboStock.Items.FirstOrDefault(x => x.Code == value) != null)
                {
                    _stockID = value;
                    cboStock.Text = value;
                }
            }
        }

        /// <summary>
        /// Binds clients and stocks, picks the first expiry day, and subscribes to the shared
        /// data-set events that UserControl_Unloaded removes again, so a removed control stops
        /// reacting to them.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            cboClient.ItemsSource = App.DSetTALRANIA.Client;
            cboClient.SelectedIndex = 0;
            InsertDataStock();

            cboLossGTC.SelectedIndex = 0;
            cboProfitGTC.SelectedIndex = 0;

            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.OnClientPortfolioDetailData += DSetTALRANIA_OnClientPortfolioDetailData;

            // The disclaimer overlay is shown only when gridDisclaimer.ShowDisclaimer returns
            // true.
            if (gridDisclaimer.ShowDisclaimer())
            {
                gridDisclaimer.Visibility = Visibility.Visible;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.OnClientPortfolioDetailData -= DSetTALRANIA_OnClientPortfolioDetailData;
        }

        /// <summary>
        /// Fires for any portfolio detail reply; the client filter is applied inside
        /// InsertDataStock through LastClientID, not here.
        /// </summary>
        private void DSetTALRANIA_OnClientPortfolioDetailData(object sender, ClientPorfolioDetailDataEventArgs e)
        {
            InsertDataStock();
        }

        /// <summary>
        /// Rebuilds cboStock from Client_Stock and selects the first entry, which in turn runs
        /// cboStock_SelectedIndexChanged for that stock.
        /// </summary>
        private void InsertDataStock()
        {
            cboStock.Clear();
            if (App.DSetTALRANIA.Client_Stock.Count > 0)
            {
                // Keeps rows of LastClientID with a positive NetBalance whose StockID does not
                // contain "-R". Single quotes in the ID are doubled so the value stays one literal
                // inside the filter expression; while LastClientID is still empty only rows with
                // an empty ClientID match.
                S21DSet.Client_StockRow[] vstock = (S21DSet.Client_StockRow[])App.DSetTALRANIA.Client_Stock.Select("ClientID ='" + LastClientID.Replace("'", "''") + "'" + "AND NetBalance > 0 AND StockID Not Like '%-R%'");
                cboStock.ItemsSource = vstock;
            }
            if (cboStock.Items.Count > 0)
            {
                cboStock.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Updates the price only when the changed codes include the current stock. A
        /// LastTradedPrice of 0 or less falls back to ClosePrice, so with no trade yet and a close
        /// of 1500 the box shows 1,500.
        /// </summary>
        private void DSetTALRANIA_OnQuoteDataChanged(object sender, QuoteDataEventArgs e)
        {
            if (e.CodeList.Contains(_stockID))
            {
                S21DSet.QuoteRow _q = App.DSetTALRANIA.Quote.FindByCode(_stockID);
                if (_q != null)
                {
                    lastPrice = _q.LastTradedPrice;
                    if (lastPrice <= 0)
                    {
                        lastPrice = _q.ClosePrice;
                    }
                    txtPrice.Text = lastPrice.ToString("N0");
                }
            }
        }

        /// <summary>
        /// Balance replies can belong to any client or stock, so both IDs are compared ignoring
        /// case and mismatches are dropped.
        /// </summary>
        private void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            if (e.ClientID.ToUpper() != LastClientID.ToUpper())
            {
                return;
            }
            if (e.StockID.ToUpper() != _stockID.ToUpper())
            {
                return;
            }

            // Converts shares to whole lots: a balance of 2550 with lotSize 100 gives floor(25.5)
            // = 25. The quantity handlers treat this figure as the upper limit.
            txtBalance.Text = Math.Floor(App.doubletryparse(e.Balance) / lotSize).ToString("N0");
        }

        /// <summary>
        /// Resets the balance, client name and both smart-order sections for the newly chosen
        /// client.
        /// </summary>
        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0)
            {
                return;
            }

            S21DSet.ClientRow dr = App.DSetTALRANIA.Client.FindByClientID(e.Code);
            if (dr != null)
            {
                txtBalance.Text = "0";
                tbClientName.Text = dr.ClientName;
                ClearSmart();

                // LastClientID must be set before the portfolio request, because the reply's
                // handler filters the stock list by it.
                LastClientID = dr.ClientID;
                App.RequestClientPortfolioDetail(LastClientID);

                // With no stock chosen yet there is nothing to ask a balance for.
                if (string.IsNullOrEmpty(_stockID))
                {
                    return;
                }

                App.RequestStockBalance(dr.ClientID, cboStock.Text, "RG");
            }
        }

        /// <summary>
        /// Loads the chosen stock's name, liquidity and order book, and clears the balance, price
        /// and smart-order sections before anything is requested.
        /// </summary>
        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0)
            {
                return;
            }
            S21DSet.StockRow dr = App.DSetTALRANIA.Stock.FindByStockID(e.Code);
            if (dr == null) return;

            _stockID = dr.StockID;
            tbStockName.Text = dr.StockName;
            tbLiquidity.Text = App.GetLiquidity(dr.StockID);
            OB.StockID = dr.StockID;

            txtBalance.Text = "0";

            lastPrice = 0;
            ClearSmart();

            // A suspended stock stops here, so lotSize keeps its previous value and no balance is
            // requested.
            if (App.CekSuspendStock(dr.SuspendSell))
            {
                ShowMessage("Stock Already Suspend!!!");
                return;
            }

            lotSize = App.GetStockLotSize(dr.StockID);

            // The request uses the client combo's text; the reply is accepted only if it matches
            // LastClientID.
            App.RequestStockBalance(cboClient.Text, dr.StockID, "RG");

            // smart order dan orderbook berkaitan saham, jadi kasih broadcast disini
            App.OnStockIDChangeInvoke(_stockID, Uid);
        }

        private void ClearSmart()
        {
            chkStopLoss.IsChecked = false;
            chkTakeProfit.IsChecked = false;
        }

        private void ShowMessage(string theMessage)
        {
            App.Notif("Smart Order", theMessage);
        }

        /// <summary>
        /// Validation runs before the confirmation check, so the overlay is shown only for input
        /// that would pass.
        /// </summary>
        private void Send_Click(object sender, RoutedEventArgs e)
        {
            if (!validasiArms())
            {
                return;
            }

            string qty = "";
            string price = "";
            // Both IDs are taken before the confirmation check, so a call that only opens the
            // overlay still advances App.ClientOrderId by two.
            string sTPId = (App.ClientOrderId++).ToString();
            string sSId = (App.ClientOrderId++).ToString();

            if (App.IsConfirmOrder && !isConfirm)
            {
                ShowConfirm();
                return;
            }

            if (chkTakeProfit.IsChecked.Value)
            {
                qty = App.doubletryparse(txtProfitQtyValue.Text).ToString();
                price = App.doubletryparse(txtProfitValue.Text).ToString();

                // The condition is built from the trigger price before price may be replaced
                // below, so the trigger stays the typed value while the order price can come from
                // a quote.
                string sCondition = "Q." + cboStock.Text + ".56" + ">=" + price;
                
                // Note kalo tidak at price harus ambil quotenya
                if (cboProfitRelease.Text.Trim().ToUpper() != "AT PRICE")
                {
					price = App.GetQuote(cboStock.Text, cboProfitRelease.Text);
				}
								

                App.sendSmartOrder(sCondition, cboClient.Text, sTPId, cboStock.Text, qty, price, false, "PortfolioTakeProfit@" + sTPId, cboProfitGTC.Text);
                System.Threading.Thread.Sleep(2);
            }

            // Runs independently of the take-profit block, so with both boxes checked two orders
            // are sent in one click.
            if (chkStopLoss.IsChecked.Value)
            {
                qty = App.doubletryparse(txtLossQtyValue.Text).ToString();
                price = App.doubletryparse(txtLossValue.Text).ToString();

                // Adds a second clause requiring the quote field to be above 0, so a zero value
                // there does not satisfy the stop-loss condition.
                string sCondition = "Q." + cboStock.Text + ".56" + "<=" + price + "&&Q." + cboStock.Text + ".56" + ">0";

                // Note kalo tidak at price harus ambil quotenya
                if (cboStopLossRelease.Text.Trim().ToUpper() != "AT PRICE")
                {
					price = App.GetQuote(cboStock.Text, cboStopLossRelease.Text);
				}
				
                App.sendSmartOrder(sCondition, cboClient.Text, sSId, cboStock.Text, qty, price, false, "PortfolioStopLoss@" + sTPId, cboLossGTC.Text);

            }

            // Unchecking both boxes runs their check handlers, which reset every smart-order input
            // to zero.
            ClearSmart();
        }

        /// <summary>
        /// Handles both checking and unchecking: when unchecked it zeroes all stop-loss inputs,
        /// then enables or disables them to match the box.
        /// </summary>
        private void chkStopLoss_Checked(object sender, RoutedEventArgs e)
        {
            if (!chkStopLoss.IsChecked.Value)
            {
                cboLossGTC.SelectedIndex = 0;
                txtLossPercent.Text = "0";
                txtLossValue.Text = "0";
                txtLossQtyPercent.Text = "0";
                txtLossQtyValue.Text = "0";
                chkLossGTC.IsChecked = false;
                cboStopLossRelease.SelectedIndex = 0;
            }

            chkLossGTC.IsEnabled = chkStopLoss.IsChecked.Value;
            txtLossPercent.IsEnabled = chkStopLoss.IsChecked.Value;
            txtLossValue.IsEnabled = chkStopLoss.IsChecked.Value;
            txtLossQtyPercent.IsEnabled = chkStopLoss.IsChecked.Value;
            txtLossQtyValue.IsEnabled = chkStopLoss.IsChecked.Value;
            cboStopLossRelease.IsEnabled = chkStopLoss.IsChecked.Value;
        }

        /// <summary>
        /// Without GTC the combo goes back to index 0, so a one-day expiry ("1") is still what
        /// Send_Click sends.
        /// </summary>
        private void chkLossGTC_Checked(object sender, RoutedEventArgs e)
        {
            cboLossGTC.IsEnabled = chkLossGTC.IsChecked.Value;
            if (!chkLossGTC.IsChecked.Value)
            {
                cboLossGTC.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// A cleared selection is forced back to index 0. The date shown is App.Calculatedate of
        /// index+1 days, so index 4 gives the date for "5".
        /// </summary>
        private void cboLossGTC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboLossGTC.SelectedIndex < 0)
            {
                cboLossGTC.SelectedIndex = 0;
            }
            tbLossGTCDay.Text = App.Calculatedate((cboLossGTC.SelectedIndex + 1).ToString()).ToString("dd-MMM-yyyy");
        }

        /// <summary>
        /// Only typing in this box recalculates; when other handlers write to it, it is not focused
        /// and this does nothing.
        /// </summary>
        private void txtLossPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtLossPercent.IsFocused)
            {
                // Text that App.absolute flags is replaced with "0.00" before use.
                if (App.absolute(txtLossPercent.Text))
                {
                    txtLossPercent.Text = "0.00";
                }
                double _lastPrice = App.doubletryparse(txtPrice.Text);
                // An empty or zero price leaves the trigger value untouched and avoids working
                // from a zero base.
                if (_lastPrice != 0)
                {
                    double percent = App.doubletryparse(txtLossPercent.Text) / 100;
                    // The trigger lies below the price: at 1,000 and 5%, 1000 - 50 = 950 before
                    // App.FloorPriceFraksi is applied.
                    double price = App.FloorPriceFraksi(_lastPrice - (percent * _lastPrice));
                    txtLossValue.Text = price.ToString("N0");
                }
            }
        }

        /// <summary>
        /// Recomputes the percent from a typed trigger price that is below the last price; values
        /// at or above it leave the percent alone and validasiArms rejects them.
        /// </summary>
        private void txtLossValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtLossValue.IsFocused)
            {
                if (App.absolute(txtLossValue.Text))
                {
                    txtLossValue.Text = "0";
                    return;
                }
                double price = App.doubletryparse(txtLossValue.Text);
                double _lastPrice = App.doubletryparse(txtPrice.Text);
                if (_lastPrice != 0)
                {
                    if (_lastPrice > price)
                    {
                        string value = txtLossValue.Text.Replace(",", "");
                        string last_price = txtPrice.Text.Replace(",", "");
                        // Snapping waits until the typed value has as many digits as the last
                        // price. Against 1,000 the entries "9" and "95" are kept as typed, so
                        // partial input is not rewritten mid-entry.
                        if (value.Length >= last_price.Length)
                        {
                            price = App.FloorPriceFraksi(price);
                            txtLossValue.Text = price.ToString("N0");
                            // Setting Text moves the caret, so it is put back at the end to let
                            // typing continue.
                            txtLossValue.Select(txtLossValue.Text.Length, 0);
                        }
                        // Percent below the last price: 950 against 1,000 gives
                        // (1000-950)/1000*100 = 5.00.
                        txtLossPercent.Text = (((_lastPrice - price) / _lastPrice) * 100).ToString("N2");
                    }
                }
            }
        }

        /// <summary>
        /// Percent is capped at 100. The quantity is floored in lots, so 33% of a 25-lot balance
        /// gives floor(8.25) = 8.
        /// </summary>
        private void txtLossQtyPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtLossQtyPercent.IsFocused)
            {
                if (App.absolute(txtLossQtyPercent.Text))
                {
                    txtLossQtyPercent.Text = "0.00";
                }
                if (App.doubletryparse(txtLossQtyPercent.Text) > 100)
                {
                    txtLossQtyPercent.Text = "100";
                }
                double stockBalance = App.doubletryparse(txtBalance.Text);
                if (stockBalance != 0)
                {
                    double qty = Math.Floor((App.doubletryparse(txtLossQtyPercent.Text) / 100) * stockBalance);
                    txtLossQtyValue.Text = qty.ToString("N0");
                }
            }
        }

        /// <summary>
        /// Caps the quantity at the balance by copying txtBalance's text, then shows its share: 8
        /// of 25 lots gives 32.00.
        /// </summary>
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
                double stockBalance = App.doubletryparse(txtBalance.Text);
                if (App.doubletryparse(txtLossQtyValue.Text) > stockBalance)
                {
                    txtLossQtyValue.Text = txtBalance.Text;
                }
                if (stockBalance != 0)
                {
                    double qtyPercent = App.doubletryparse(txtLossQtyValue.Text);
                    txtLossQtyPercent.Text = ((qtyPercent / stockBalance) * 100).ToString("N2");
                }
            }
        }

        /// <summary>
        /// Mirrors chkStopLoss_Checked for the take-profit inputs.
        /// </summary>
        private void chkTakeProfit_Checked(object sender, RoutedEventArgs e)
        {
            if (!chkTakeProfit.IsChecked.Value)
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
        }

        /// <summary>
        /// Mirrors chkLossGTC_Checked: without GTC the expiry falls back to index 0 ("1").
        /// </summary>
        private void chkProfitGTC_Checked(object sender, RoutedEventArgs e)
        {
            cboProfitGTC.IsEnabled = chkProfitGTC.IsChecked.Value;
            if (!chkProfitGTC.IsChecked.Value)
            {
                cboProfitGTC.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Same expiry display as the stop-loss side: index+1 days through App.Calculatedate.
        /// </summary>
        private void cboProfitGTC_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboProfitGTC.SelectedIndex < 0)
            {
                cboProfitGTC.SelectedIndex = 0;
            }
            tbProfitGTCDay.Text = App.Calculatedate((cboProfitGTC.SelectedIndex + 1).ToString()).ToString("dd-MMM-yyyy");
        }

        /// <summary>
        /// The trigger lies above the price: at 1,000 and 10%, 1000 + 100 = 1,100 before
        /// App.FloorPriceFraksi is applied.
        /// </summary>
        private void txtProfitPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtProfitPercent.IsFocused)
            {
                if (App.absolute(txtProfitPercent.Text))
                {
                    txtProfitPercent.Text = "0.00";
                }
                double _lastPrice = App.doubletryparse(txtPrice.Text);
                if (_lastPrice != 0)
                {
                    double percent = App.doubletryparse(txtProfitPercent.Text);
                    double price = App.FloorPriceFraksi(_lastPrice + ((percent / 100) * _lastPrice));
                    txtProfitValue.Text = price.ToString("N0");
                }
            }
        }

        /// <summary>
        /// Mirror of txtLossValue_TextChanged for prices above the last price; equal or lower
        /// values leave the percent alone.
        /// </summary>
        private void txtProfitValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtProfitValue.IsFocused)
            {
                if (App.absolute(txtProfitValue.Text))
                {
                    txtProfitValue.Text = "0";
                    return;
                }
                double price = App.doubletryparse(txtProfitValue.Text);
                double _lastPrice = App.doubletryparse(txtPrice.Text);

                if (_lastPrice != 0)
                {
                    if (_lastPrice < price)
                    {
                        string value = txtProfitValue.Text.Replace(",", "");
                        string last_price = txtPrice.Text.Replace(",", "");
                        if (value.Length >= last_price.Length)
                        {
                            price = App.FloorPriceFraksi(price);
                            txtProfitValue.Text = price.ToString("N0");
                            txtProfitValue.Select(txtProfitValue.Text.Length, 0);
                        }
                        // Percent above the last price: 1,100 against 1,000 gives 10.00.
                        txtProfitPercent.Text = (((price - _lastPrice) / _lastPrice) * 100).ToString("N2");
                    }
                }
            }
        }

        /// <summary>
        /// Same cap and floor as the stop-loss quantity percent, against the same lot balance.
        /// </summary>
        private void txtProfitQtyPercent_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtProfitQtyPercent.IsFocused)
            {
                if (App.absolute(txtProfitQtyPercent.Text))
                {
                    txtProfitQtyPercent.Text = "0.00";
                }
                if (App.doubletryparse(txtProfitQtyPercent.Text) > 100)
                {
                    txtProfitQtyPercent.Text = "100";
                }
                double stockBalance = App.doubletryparse(txtBalance.Text);
                if (stockBalance != 0)
                {
                    double qty = Math.Floor((App.doubletryparse(txtProfitQtyPercent.Text) / 100) * stockBalance);
                    txtProfitQtyValue.Text = qty.ToString("N0");
                }
            }
        }

        /// <summary>
        /// Same clamp to txtBalance and percent back-calculation as the stop-loss quantity.
        /// </summary>
        private void txtProfitQtyValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtProfitQtyValue.IsFocused)
            {
                if (App.absolute(txtProfitQtyValue.Text))
                {
                    txtProfitQtyPercent.Text = "0";
                    txtProfitQtyValue.Text = "0";
                    return;
                }
                double stockBalance = App.doubletryparse(txtBalance.Text);
                if (App.doubletryparse(txtProfitQtyValue.Text) > stockBalance)
                {
                    txtProfitQtyValue.Text = txtBalance.Text;
                }
                if (stockBalance != 0)
                {
                    double qtyPercent = App.doubletryparse(txtProfitQtyValue.Text);
                    txtProfitQtyPercent.Text = ((qtyPercent / stockBalance) * 100).ToString("N2");
                }
            }
        }

        /// <summary>
        /// Returns false at the first failure and shows that message. At least one type must be
        /// checked; each checked type needs a nonzero trigger percent and value and a nonzero
        /// quantity percent and value. Stop loss must be strictly below txtPrice and take profit
        /// strictly above it, so a value equal to the price fails both.
        /// </summary>
        private bool validasiArms()
        {
            if (chkStopLoss.IsChecked.Value == false && chkTakeProfit.IsChecked.Value == false)
            {
                ShowMessage("Must select at least one Smart Order type");
                return false;
            }
            double price = App.doubletryparse(txtPrice.Text);
            if (chkStopLoss.IsChecked.Value)
            {
                if (App.doubletryparse(txtLossPercent.Text) == 0 || App.doubletryparse(txtLossValue.Text) == 0)
                {
                    ShowMessage("Stop Loss Trigger Condition must not zero");
                    return false;
                }
                if (App.doubletryparse(txtLossQtyPercent.Text) == 0 || App.doubletryparse(txtLossQtyValue.Text) == 0)
                {
                    ShowMessage("Stop Loss Quantity must not zero");
                    return false;
                }
                price = App.doubletryparse(txtPrice.Text);
                if (App.doubletryparse(txtLossValue.Text) >= price)
                {
                    ShowMessage("Stop Loss must lower than last price");
                    return false;
                }
            }

            if (chkTakeProfit.IsChecked.Value)
            {
                if (App.doubletryparse(txtProfitPercent.Text) == 0 || App.doubletryparse(txtProfitValue.Text) == 0)
                {
                    ShowMessage("Take Profit Trigger Condition must not zero");
                    return false;
                }
                if (App.doubletryparse(txtProfitQtyPercent.Text) == 0 || App.doubletryparse(txtProfitQtyValue.Text) == 0)
                {
                    ShowMessage("Take Profit Quantity must not zero");
                    return false;
                }
                price = App.doubletryparse(txtPrice.Text);
                if (App.doubletryparse(txtProfitValue.Text) <= price)
                {
                    ShowMessage("Take Profit must higher than last price");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Shows only the confirmation rows of the checked order types and disables the form behind
        /// the overlay. isConfirm is cleared so a send cannot skip the overlay until the user
        /// answers.
        /// </summary>
        public void ShowConfirm()
        {
            Visibility vis = Visibility.Visible;
            if (chkStopLoss.IsChecked.Value)
            {
                tbConfirmStopLoss.Visibility = vis;
                tbConfirmStopLossExpired.Visibility = vis;
                tbConfirmStopLossTriggerPrice.Visibility = vis;
                tbConfirmStopLossRealesePrice.Visibility = vis;
                tbConfirmStopLossRealeseLot.Visibility = vis;
            }
            if (chkTakeProfit.IsChecked.Value)
            {
                tbConfirmTakeProfit.Visibility = vis;
                tbConfirmTakeProfitExpired.Visibility = vis;
                tbConfirmTakeProfitTriggerPrice.Visibility = vis;
                tbConfirmTakeProfitRealesePrice.Visibility = vis;
                tbConfirmTakeProfitRealeseLot.Visibility = vis;
            }
            isConfirm = false;
            gridConfirm.Visibility = vis;
            gridBody.IsEnabled = false;
            btnConfirmClose.Focus();
        }

        /// <summary>
        /// Collapses every confirmation row whatever was shown. On acceptance it re-runs Send_Click
        /// with isConfirm true, so validation runs again but the overlay is skipped. isConfirm is
        /// then cleared so the next send asks again. On cancel, focus returns to the price box.
        /// </summary>
        private void HideConfirm(bool status)
        {
            gridBody.IsEnabled = true;
            Visibility vis = Visibility.Collapsed;
            gridConfirm.Visibility = vis;
            tbConfirmStopLoss.Visibility = vis;
            tbConfirmStopLossExpired.Visibility = vis;
            tbConfirmStopLossTriggerPrice.Visibility = vis;
            tbConfirmStopLossRealesePrice.Visibility = vis;
            tbConfirmStopLossRealeseLot.Visibility = vis;
            tbConfirmTakeProfit.Visibility = vis;
            tbConfirmTakeProfitExpired.Visibility = vis;
            tbConfirmTakeProfitTriggerPrice.Visibility = vis;
            tbConfirmTakeProfitRealesePrice.Visibility = vis;
            tbConfirmTakeProfitRealeseLot.Visibility = vis;

            isConfirm = status;

            if (status)
            {
                // The sender and event arguments are not used by Send_Click, so null is passed for
                // both.
                Send_Click(null, null);
                isConfirm = false;
            }
            else
            {
                txtPrice.Focus();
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

        /// <summary>
        /// Focus is moved through the dispatcher so it happens after the Tab key has been
        /// processed. This overrides normal Tab navigation and keeps focus between the two overlay
        /// buttons.
        /// </summary>
        private void btnConfirmClose_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                (sender as Button).Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnConfirmOke.Focus();
                }));
            }
        }

        /// <summary>
        /// Counterpart of btnConfirmClose_KeyDown, sending Tab from OK back to Close.
        /// </summary>
        private void btnConfirmOke_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                (sender as Button).Dispatcher.BeginInvoke(new Action(() =>
                {
                    btnConfirmClose.Focus();
                }));
            }
        }
    }
}
