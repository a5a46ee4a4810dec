/*
 * Lets a user place quick buy and sell orders for one stock and price passed in through SetData,
 * for a client picked from a list. Picking a client or calling SetData resets the limit and
 * balance to zero and requests both again. The answers come back as data-set events, which update
 * the display only when their client and stock match the current ones. The buy and sell handlers
 * check the order against permissions, the stock's suspend flags and the shown limit or balance,
 * then split the lot count into chunks and send each nonzero chunk. The shown limit and balance
 * are read back from their text blocks, so those texts are the state the order checks rely on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TALRANIA.Net.Data;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for QuickOrderMiniLayout.xaml
    /// </summary>
    public partial class QuickOrderMiniLayout : UserControl
    {
        /// <summary>
        /// Stock code and price from the last SetData call; every request, check and order uses
        /// these.
        /// </summary>
        private string lastCode = "";
        private string lastPrice = "";
        /// <summary>
        /// Taken from the selected client row in RequestAll; when true, the limit check for buys
        /// and the balance check for sells are skipped.
        /// </summary>
        private bool NoApprove;
        /// <summary>
        /// Client category from the same row; "MARGIN" limits buys to stocks that App.CekMargin
        /// accepts.
        /// </summary>
        private string ClientCategory = "";

        public QuickOrderMiniLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null)
                return;
            App.DSetTALRANIA.OnTradeLimitLastData -= new EventHandler<TradeLimitDataEventArgs>(DSetTALRANIA_OnTradeLimitLastData);
            App.DSetTALRANIA.OnStockBalanceLastData -= new EventHandler<StockBalanceDataEventArgs>(DSetTALRANIA_OnStockBalanceLastData);
            // Paired with the increment in UserControl_Loaded, so App.QOrderMini counts the loaded
            // mini order controls; both steps are skipped when the data set is null.
            App.QOrderMini--;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null)
                return;
            App.DSetTALRANIA.OnTradeLimitLastData += new EventHandler<TradeLimitDataEventArgs>(DSetTALRANIA_OnTradeLimitLastData);
            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;

            cboClient.ItemsSource = App.DSetTALRANIA.Client;
            if (App.DSetTALRANIA.Client.Count > 0)
                cboClient.SelectedIndex = 0;
            txtLot.Focus();

            App.QOrderMini++;
        }

        void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            if (e == null) return;
            // Balance updates for other clients or stocks are ignored; this match is
            // case-sensitive, unlike the one in the limit handler.
            if (e.ClientID != cboClient.Text)
                return;
            if (e.StockID != lastCode)
                return;

            double a = App.doubletryparse(e.Balance);
            double lot = App.DSetTALRANIA.getLotSize(lastCode);
            // The balance arrives in shares and is shown in whole lots: 2,550 shares with 100 per
            // lot gives Floor(25.5) = 25.
            tbBalance.Text = Math.Floor(a / lot).ToString("N0");
        }

        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TradeLimitDataEventArgs e)
        {
            // Case-insensitive match on client and stock, so only the answer for this control's
            // current pair is shown.
            if (e.ClientID.ToUpper() != cboClient.Text.ToUpper())
                return;
            if (e.StockId.ToUpper() != lastCode.ToUpper())
                return;
            tbLimit.Text = (App.doubletryparse(e.TradeLimit)).ToString("N0");
        }

        /// <summary>
        /// Sets the stock and price, and requests limit and balance again when a client is
        /// selected.
        /// </summary>
        public void SetData(string Code, string Price)
        {
			lastCode = Code;
            lastPrice = Price;
            tbTitle.Text = Code + " - " + Price;
            if (cboClient.SelectedIndex >= 0)
                RequestAll();
        }

        private void RequestAll()
        {
            // Indexes the client table by the combo's selected index, so the combo's order must
            // match the table's; both callers only get here with an index of zero or more.
            S21DSet.ClientRow client = App.DSetTALRANIA.Client[cboClient.SelectedIndex];
            if (client != null)
            {
                ClientCategory = client.ClientCategory;
                NoApprove = client.NoApprove == "1" ? true : false;
                // Zeroing first means that until the new answers arrive, any buy fails the limit
                // check and any sell fails the balance check, unless the client has NoApprove.
                tbLimit.Text = "0";
                tbBalance.Text = "0";

                App.RequestTradeLimit(client.ClientID, lastCode, "RG");
                App.RequestStockBalance(client.ClientID, lastCode, "RG");
            }
        }

        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0)
                return;

            RequestAll();
        }

        private void BuyClick(object sender, RoutedEventArgs e)
        {
            if (!((MainWindow)Application.Current.MainWindow).isEnableBuy)
            {
                App.Notif("Order Buy", "Your are not allow to buy, please contact customer service", false);
                return;
            }

            if (App.doubletryparse(txtLot.Text) == 0)
            {
                App.Notif("Order Buy", "Enty Not Valid!!!", false);
                return;
            }

            S21DSet.StockRow sr = App.DSetTALRANIA.Stock.FindByStockID(lastCode);
            if (sr != null)
            {
                if (App.CekSuspendStock(sr.SuspendBuy))
                {
                    App.Notif("Order Buy", "Stock Already Suspend!!!", false);
                    return;
                }
            }
            else
            {
                App.Notif("Order Buy", "Security Not Valid!!!", false);
                return;
            }

            if (ClientCategory == "MARGIN" && !App.CekMargin(sr.Margin))
            {
                App.Notif("Order Buy", "This account is for margin stocks only", false);
                return;
            }

            double limit = App.doubletryparse(tbLimit.Text);
            // Order value is lots times price times shares per lot; for example, 10 lots at 500
            // with 100 per lot is 500,000, which must not exceed the shown limit.
            double value = App.doubletryparse(txtLot.Text) * App.doubletryparse(lastPrice) * App.DSetTALRANIA.getLotSize(lastCode);
            if (!NoApprove && value > limit)
            {
                App.Notif("Order Buy", "Over Limit, Order Canceled!", false);
                return;
            }

            // The lot count is split into chunks by App.GetSplitMaxLot; the confirmation dialog
            // below covers the whole order, not each chunk.
            double[] splitlot = App.GetSplitMaxLot(App.doubletryparse(txtLot.Text));

            if (App.IsConfirmOrder)
            {
                ConfirmOrder f = new ConfirmOrder();
                f.SetMessage("B", lastCode, lastPrice, txtLot.Text, cboClient.Text);
                // A false result from the dialog cancels the whole order before anything is sent.
                if (!(bool)f.ShowDialog())
                    return;
            }

            string manual = "0";
            // Codes containing "-R" go out through App.SendOrderTN with manual flag "S"; all
            // others go through App.SendOrder with "0".
            if (lastCode.Contains("-R"))
                manual = "S";
            else
                manual = "0";

            for (int i = 0; i < splitlot.Length; i++)
            {
                // Zero-sized chunks are skipped, but the total chunk count, including any zero
                // chunks, is still passed with each order.
                if (splitlot[i] > 0)
                {
                    if (manual == "S")
                        App.SendOrderTN(cboClient.Text, "B", lastCode,
                            lastPrice, splitlot[i].ToString(), tbLimit.Text, "0", manual, "0", splitlot.Length.ToString(), 0);
                    else
                        App.SendOrder(cboClient.Text, "B", lastCode,
                            lastPrice, splitlot[i].ToString(), tbLimit.Text, "0", manual, "0", splitlot.Length.ToString(), 0);
                }
            }
			// Reached only when every check has passed and the dialog, if shown, was confirmed.
			App.FormName = "QuickOrderMini";
        }

        private void SellClick(object sender, RoutedEventArgs e)
        {
            if (!((MainWindow)Application.Current.MainWindow).isEnableSell)
            {
                App.Notif("Order Sell", "Your are not allow to sell, please contact customer service", false);
                return;
            }

            if (App.doubletryparse(txtLot.Text) == 0)
            {
                App.Notif("Order Sell", "Enty Not Valid!!!", false);
                return;
            }

            S21DSet.StockRow sr = App.DSetTALRANIA.Stock.FindByStockID(lastCode);
            if (sr != null)
            {
                if (App.CekSuspendStock(sr.SuspendSell))
                {
                    App.Notif("Order Sell", "Stock Already Suspend!!!", false);
                    return;
                }
            }
            else
            {
                App.Notif("Order Sell", "Security Not Valid!!!", false);
                return;
            }

            // Both sides are in lots, because tbBalance shows the balance divided by lot size: an
            // order of 30 lots against a balance of 25 is rejected.
            double balance = App.doubletryparse(tbBalance.Text);
            double value = App.doubletryparse(txtLot.Text);
            if (!NoApprove && value > balance)
            {
                App.Notif("Order Sell", "Short sell, Order Canceled!", false);
                return;
            }

            double[] splitlot = App.GetSplitMaxLot(App.doubletryparse(txtLot.Text));
            if (App.IsConfirmOrder)
            {
                ConfirmOrder f = new ConfirmOrder();
                f.SetMessage("S", lastCode, lastPrice, txtLot.Text, cboClient.Text);
                if (!(bool)f.ShowDialog())
                    return;
            }

            string manual = "0";
            if (lastCode.Contains("-R"))
                manual = "S";
            else
                manual = "0";

            for (int i = 0; i < splitlot.Length; i++)
            {
                if (splitlot[i] > 0)
                {
                    // Sell orders carry the shown balance text where buy orders carry the limit
                    // text, with "0" in the other slot.
                    if (manual == "S")
                        App.SendOrderTN(cboClient.Text, "S", lastCode,
                            lastPrice, splitlot[i].ToString(), "0", tbBalance.Text, manual, "0", splitlot.Length.ToString(), 0);
                    else
                        App.SendOrder(cboClient.Text, "S", lastCode,
                            lastPrice, splitlot[i].ToString(), "0", tbBalance.Text, manual, "0", splitlot.Length.ToString(), 0);
                }
            }
			App.FormName = "QuickOrderMini";
        }

        /// <summary>
        /// Fills the lot box with the most whole lots the limit covers, after dividing the limit by
        /// (1 + buy fee). Example: limit 1,000,000 with fee 0.0015 becomes about 998,502. At price 500
        /// and 100 shares per lot, Floor(998,502 / 50,000) = 19 lots.
        /// </summary>
        private void LimitClick(object sender, RoutedEventArgs e)
        {
            double limit = App.doubletryparse(tbLimit.Text);
            // A limit of zero or less leaves the lot box unchanged.
            if (limit <= 0)
                return;

            double price = App.doubletryparse(lastPrice);
            double lotsize = App.GetStockLotSize(lastCode);
            // Guards the division below; with no price or lot size, the lot box is left as it is.
            if (price > 0 && lotsize > 0)
            {
                double fee = App.GetCommission(cboClient.Text, "B");
                limit = limit / (1 + fee);
                double lot = Math.Floor(limit / (lotsize * price));
                txtLot.Text = lot.ToString("N0");
            }
        }

        private void BalanceClick(object sender, RoutedEventArgs e)
        {
            // Copies the balance, already in whole lots, as its N0-formatted text.
            txtLot.Text = tbBalance.Text;
        }
    }
}
