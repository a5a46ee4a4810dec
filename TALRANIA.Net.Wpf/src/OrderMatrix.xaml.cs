/*
 * Builds a price-range matrix order for one client and one stock and submits it as a buy or a
 * sell. Loading fills the client list and splits the stock table into two cached arrays, then
 * subscribes to trade-limit and stock-balance events that Unloaded removes again. Choosing a
 * client or stock clears the limit and balance boxes and requests fresh values, which the handlers
 * write back only when the reply matches the client and stock shown. Fill_Click derives amount,
 * total lots and average price, and Buy_Click checks these against limit or balance before sending
 * and closing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Data;
using System.Linq;
using TALRANIA.Net.Data;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for OrderMatrix.xaml
    /// </summary>
    public partial class OrderMatrix : UserControl
    {
        /// <summary>
        /// Category of the selected client; the value "MARGIN" makes Buy_Click refuse any stock
        /// that fails App.CekMargin.
        /// </summary>
        private string ClientCategory = "";
        /// <summary>
        /// When true, Buy_Click skips the over-limit and short-sell checks; it is true when the
        /// client row's NoApprove is "1".
        /// </summary>
        private bool NoApprove;
        /// <summary>
        /// Lot size of the stock last shown, set in ShowStockData. It turns a balance into lots and
        /// lots into an amount, and stays 0 until a stock is chosen.
        /// </summary>
        private double lotSize;
        /// <summary>
        /// StockID last chosen in the normal list, put back into cboStock when accelerator mode is
        /// turned off.
        /// </summary>
        private string lastNonAccel = "";
        /// <summary>
        /// Both caches keep the row order given to their combo, because the selection handlers
        /// index them by SelectedIndex.
        /// </summary>
        private S21DSet.StockRow[] StockNonAccel;  // Cache for non-accelerator stocks
        private S21DSet.StockRow[] StockAccel;     // Cache for accelerator stocks
        private bool AccelClick;                   // True = Accelerator Mode

        public OrderMatrix() { InitializeComponent(); }

        #region Window/init load functions

        /// <summary>
        /// Enter submits only while the lot or amount box has focus and is otherwise dropped; every
        /// other key goes to the main window's handler.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                if (txtLot.IsFocused || txtAmount.IsFocused)
                {
                    Buy_Click(sender, new RoutedEventArgs());
                }
            }
            else
            {
                ((MainWindow)Application.Current.MainWindow).Window_KeyDown(sender, e);
            }
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // unregister everything we subscribed in Loaded
            App.DSetTALRANIA.OnTradeLimitLastData -= DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Without the data set the combos stay empty and no events are subscribed.
            if (App.DSetTALRANIA == null)
                return;

            cboClient.ItemsSource = App.DSetTALRANIA.Client;
            cboClient.DisplayMemberPath = "ClientID";

            // DataTable.Select with a LIKE wildcard puts every SectorID containing ABX into the
            // accelerator array and all others here, so the arrays never overlap.
            StockNonAccel = ((DataTable)App.DSetTALRANIA.Stock).Select("SectorID Not Like '%ABX%'").Cast<S21DSet.StockRow>().ToArray();
            cboStock.ItemsSource = StockNonAccel;
            cboStock.DisplayMemberPath = "StockID";

            StockAccel = ((DataTable)App.DSetTALRANIA.Stock).Select("SectorID Like '%ABX%'").Cast<S21DSet.StockRow>().ToArray();
            cboStockAccel.ItemsSource = StockAccel;
            cboStockAccel.DisplayMemberPath = "StockID";

            App.DSetTALRANIA.OnTradeLimitLastData += DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;

            // Selecting the first client raises cboClient_SelectionChanged, which requests limit
            // and balance for it.
            if (App.DSetTALRANIA.Client.Count > 0) cboClient.SelectedIndex = 0;
            if (App.StockID != "") { cboStock.Text = App.StockID; cboStock.Focus(); }
            // The portfolio is requested only when Client_Stock holds no rows, for the client just
            // selected.
            if (App.DSetTALRANIA.Client_Stock.Count <= 0) App.RequestClientPortfolioDetail(cboClient.Text, false);
        }


        /// <summary>
        /// Handles the OnStockBalanceLastData event of the DSetTALRANIA control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TALRANIA.Net.Data.StockBalanceDataEventArgs" /> instance containing the event data.</param>
        private void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            // Replies for other clients or stocks are ignored, compared case-insensitively through
            // ToUpper.
            if (e.ClientID.ToUpper() != cboClient.Text.ToUpper()) return;
            if (e.StockID.ToUpper() != cboStock.Text.ToUpper()) return;
            // Balance is shown in whole lots: 2,550 with lotSize 100 gives 25.5, floored to 25.
            txtBalance.Text = Math.Floor(App.doubletryparse(e.Balance) / lotSize).ToString("N0");
        }


        /// <summary>
        /// Handles the OnTradeLimitLastData event of the DSetTALRANIA control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TALRANIA.Net.Data.TradeLimitDataEventArgs" /> instance containing the event data.</param>
        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TradeLimitDataEventArgs e)
        {
            if (e.ClientID.ToUpper() != cboClient.Text.ToUpper()) return;
            if (e.StockId.ToUpper() != cboStock.Text.ToUpper()) return;
            // The limit is shown rounded with group separators, so 1234567.6 becomes 1,234,568 in
            // a culture using commas.
            txtLimit.Text = App.doubletryparse(e.TradeLimit).ToString("N0");
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        /// <summary>
        /// The screen is hosted as catalogue form 25, so closing it closes that form.
        /// </summary>
        private void Close() { FormsCollectionManager.CloseFormExiting(25); }

        #endregion

        /// <summary>
        /// Checks run in order: both price bounds nonzero, stock found and not buy-suspended,
        /// margin rule, then the side's own check; any failure shows a message and leaves the
        /// screen open.
        /// </summary>
        private void Buy_Click(object sender, RoutedEventArgs e)
        {
            if (App.doubletryparse(txtPriceLow.Text) == 0 || App.doubletryparse(txtPriceUp.Text) == 0)
            {
                App.Message("", "Enty Not Valid!!!", false); return;
            }

            S21DSet.StockRow drStock = App.DSetTALRANIA.Stock.FindByStockID(cboStock.Text);
            if (drStock != null)
            {
                if (App.CekSuspendStock(drStock.SuspendBuy))
                {
                    App.Message("", "Stock Already Suspend!!!", false); return;
                }
            }
            else
            {
                App.Message("", "Security Not Valid!!!", false); return;
            }

            // drStock is non-null here, since a missing stock returned above.
            if (ClientCategory == "MARGIN" && !App.CekMargin(drStock.Margin))
            {
                App.Message("", "This account is for margin stocks only", false); return;
            }

            // Parsed values are truncated to int, so a price of 150.9 is sent as 150.
            int LFrom = (int)App.doubletryparse(txtPriceLow.Text), LTo = (int)App.doubletryparse(txtPriceUp.Text);
            int Split = (int)App.doubletryparse(txtSplit.Text), LotSize = (int)App.doubletryparse(txtLot.Text);

            if (cboBuySell.Text == "B")
            {
                // A buy needs a positive limit, and the amount must not exceed it unless NoApprove
                // is set; limit 10,000,000 against amount 12,000,000 is refused. The limit goes
                // into SendMatrix and the balance argument is 0.
                double lim = App.doubletryparse(txtLimit.Text), amt = App.doubletryparse(txtAmount.Text);
                if (lim <= 0) { App.Message("", "Client no limit", false); return; }
                if (!NoApprove && amt > lim) { App.Message("", "Over Limit, Order Canceled!", false); return; }
                ML.SendMatrix(cboClient.Text, cboStock.Text, LFrom, LTo, Split, LotSize, DateTime.Now, 0, "B", lim, 0);
            }
            else if (cboBuySell.Text == "S")
            {
                // The balance is already in lots, so 30 total lots against a balance of 25 is
                // refused unless NoApprove is set. The balance goes into SendMatrix and the limit
                // argument is 0.
                double bal = App.doubletryparse(txtBalance.Text), lot = App.doubletryparse(txtTotalLot.Text);
                if (bal <= 0) { App.Message("", "Client no balance", false); return; }
                if (!NoApprove && lot > bal) { App.Message("", "Short sell, Order Canceled!", false); return; }
                ML.SendMatrix(cboClient.Text, cboStock.Text, LFrom, LTo, Split, LotSize, DateTime.Now, 0, "S", 0, bal);
            }
            Close();
        }

        /// <summary>
        /// Writing "1" raises this handler again, but the new value passes the check, so it stops
        /// there.
        /// </summary>
        private void txtLot_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Force at least 1 if non-numeric
            if (App.doubletryparse(txtLot.Text) < 1) txtLot.Text = "1";
        }

        /// <summary>
        /// A value of 35 becomes 20, while 0 or anything parsing below 1 becomes 1; each write
        /// re-raises this handler, which then changes nothing.
        /// </summary>
        private void txtSplit_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Cap at 20 first, then floor at 1
            if (App.doubletryparse(txtSplit.Text) > 20) txtSplit.Text = "20";
            if (App.doubletryparse(txtSplit.Text) < 1) txtSplit.Text = "1";
        }

        #region Function textbox

        /// <summary>
        /// Selecting all on focus lets a typed value replace the old one instead of appending to
        /// it.
        /// </summary>
        private void txtLot_GotFocus(object sender, RoutedEventArgs e) { txtLot.SelectAll(); }

        private void txtPrice_GotFocus(object sender, RoutedEventArgs e) { txtPriceLow.SelectAll(); }

        private void txtPriceUp_GotFocus(object sender, RoutedEventArgs e) { txtPriceUp.SelectAll(); }

        private void txtSplit_GotFocus(object sender, RoutedEventArgs e) { txtSplit.SelectAll(); }

        #endregion

        #region function combo

        private void cboClient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0) return;

            // The client row is found by position, so this relies on cboClient listing
            // App.DSetTALRANIA.Client in the same order. cboBuySell shares this handler, so
            // switching B/S also resets and re-requests limit and balance.
            S21DSet.ClientRow drClient = App.DSetTALRANIA.Client[cboClient.SelectedIndex];
            if (drClient != null)
            {
                ClientCategory = drClient.ClientCategory;
                tbClientName.Text = drClient.ClientName;
                NoApprove = (drClient.NoApprove == "1");
                txtLimit.Text = "0";
                txtBalance.Text = "0";
                // Requests use the stock text currently shown, so the replies pass the filters in
                // the two event handlers.
                App.RequestTradeLimit(drClient.ClientID, cboStock.Text, "RG");
                App.RequestStockBalance(drClient.ClientID, cboStock.Text, "RG");
            }
        }

        /// <summary>
        /// Display data of stock information
        /// </summary>
        /// <param name="drStock"></param>
        private void ShowStockData(S21DSet.StockRow drStock)
        {
            // Prices are cleared before the suspension check, so a suspended stock leaves both
            // bounds at 0 while name, lotSize and limits from the previous stock remain.
            txtPriceLow.Text = "0"; txtPriceUp.Text = "0";
            if (App.CekSuspendStock(drStock.SuspendBuy))
            {
                App.Message("", "Stock Already Suspend!!!", false); return;
            }
            // lotSize is set before the requests, so balance replies are divided by this stock's
            // lot size.
            lotSize = App.GetStockLotSize(drStock.StockID);
            OB.GetData(drStock.StockID, "RG");
            tbStockName.Text = drStock.StockName;
            txtLimit.Text = "0";
            txtBalance.Text = "0";
            tbNofitikasi.Text = "";
            if (!String.IsNullOrEmpty(drStock.Notifikasi)) tbNofitikasi.Text = "Note: " + drStock.Notifikasi;
            // Pipe characters in the detail text show as spaces in the tooltip.
            tbNofitikasi.ToolTip = drStock.NotifikasiDetail.Trim().Replace('|', ' ');
            App.RequestTradeLimit(cboClient.Text, drStock.StockID, "RG");
            App.RequestStockBalance(cboClient.Text, drStock.StockID, "RG");
        }

        private void cboStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0) return;
            // Indexing by SelectedIndex relies on cboStock listing StockNonAccel unchanged.
            S21DSet.StockRow drStock = StockNonAccel[cboStock.SelectedIndex];
            if (drStock == null) return;
            ShowStockData(drStock);
            // Remembered so that leaving accelerator mode can put it back.
            lastNonAccel = drStock.StockID;
        }

        private void cboStock_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Tab)
            {
                txtPriceLow.Focus();
            }
        }

        #endregion
        
        #region Accelerator Toggle and Accelerator Combo data

        private void Accel_Click(object sender, RoutedEventArgs e)
        {
            // Each click flips the mode, so the two branches alternate.
            AccelClick = !AccelClick;
            if (AccelClick) // ACCELERATOR MODE (Turning ON)
            {
                // UI Visibility for ACCELERATOR MODE
                cboStock.Visibility = Visibility.Hidden;
                cboStockAccel.Visibility = Visibility.Visible;
                tbAccel.Visibility = Visibility.Visible;
                btnAccel.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("Gray");

                // The handler reads only the combo, so null arguments are enough; with no
                // accelerator stock selected it returns without changes.
                cboStockAccel_SelectionChanged(sender, null);
            }
            else // NON-ACCELERATOR MODE (Turning ON)
            {
                // UI Visibility for NON-ACCELERATOR MODE
                cboStock.Visibility = Visibility.Visible;
                cboStockAccel.Visibility = Visibility.Hidden;
                tbAccel.Visibility = Visibility.Hidden;
                btnAccel.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("Black");

                cboStock.Text = lastNonAccel;
            }
        }

        private void cboStockAccel_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboStockAccel.SelectedIndex < 0) return;
            S21DSet.StockRow drStock = StockAccel[cboStockAccel.SelectedIndex];
            if (drStock == null) return;

            ShowStockData(drStock);
            // The client handler, the event filters and Buy_Click all read cboStock.Text, so
            // copying the ID there makes them act on the accelerator stock.
            cboStock.Text = drStock.StockID;
        }

        private void cboStockAccel_KeyDown(object sender, KeyEventArgs e)
        {
            // Any key opens the drop-down; Enter or Tab also moves on to the lower price.
            cboStockAccel.IsDropDownOpen = true;
            if (e.Key == Key.Enter || e.Key == Key.Tab) txtPriceLow.Focus();
        }

        #endregion

        private void Fill_Click(object sender, RoutedEventArgs e)
        {
            // Same truncation to int as in Buy_Click.
            int LFrom = (int)App.doubletryparse(txtPriceLow.Text), LTo = (int)App.doubletryparse(txtPriceUp.Text);
            int Split = (int)App.doubletryparse(txtSplit.Text), LotSize = (int)App.doubletryparse(txtLot.Text);
            // The value from ML.SetMatrix times lotSize gives the amount, and divided by
            // ML.TotalLot gives the average: 1,500 with total lot 10 and lotSize 100 gives amount
            // 150,000 and average 150.00.
            double nilai = ML.SetMatrix(LFrom, LTo, Split, LotSize);
            txtAmount.Text = (lotSize * nilai).ToString("N0");
            txtTotalLot.Text = ML.TotalLot.ToString("N0");
            txtAvgPrice.Text = (nilai / App.doubletryparse(txtTotalLot.Text)).ToString("N2");
        }


    }
}
