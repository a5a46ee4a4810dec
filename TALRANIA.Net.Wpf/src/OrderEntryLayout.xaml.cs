/*
 * Loading binds the client and stock pickers to the data set, hooks the limit, balance and price
 * events (unloading unhooks them), and calls SetBuySell to fix the side and request the matching
 * figure. Each change of client or stock resets txtLimit to 0 and sends a new request. An answer
 * fills txtLimit only when it matches the current side, client and stock. btnSend_Click reads
 * price, lot and that figure, runs its checks, may ask for confirmation, then sends one order per
 * piece of the lot.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TALRANIA.Net.Data;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Order Buy (F2) and Order Sell (F4): one screen whose side App.TrxID picks. A buy is checked
    /// against the client's trade limit, a sell against the stock balance in lots, and the order
    /// goes out through App.SendOrder, split by App.MaxLotPerOrder.
    /// </summary>
    public partial class OrderEntryLayout : UserControl
    {
        /// <summary>
        /// Set only by SetBuySell. It picks which request RequestLimit sends, which handler may
        /// write txtLimit, and which check btnSend_Click applies.
        /// </summary>
        private string buySell = "B";

        public OrderEntryLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Nothing picked gives "", so every guard below compares with "" instead of null.
        /// </summary>
        private string ClientId => cboClient.SelectedValue as string ?? "";

        private string StockId => cboStock.SelectedValue as string ?? "";

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;
            cboClient.ItemsSource = App.DSetTALRANIA.Client;
            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
            App.DSetTALRANIA.OnTradeLimitLastData += DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;
            // Each handler attached here is detached in UserControl_Unloaded, so the data set and
            // App stop calling into a screen that is gone.
            App.PriceChanged += App_PriceChanged;

            // Preselecting the first client means choosing a stock alone is enough for
            // RequestLimit to send a request.
            if (App.DSetTALRANIA.Client.Count > 0) cboClient.SelectedIndex = 0;
            // A stock handed over by another screen is used once.
            if (App.StockID != "")
            {
                cboStock.Text = App.StockID;
                App.StockID = "";
            }
            // Called last so that RequestLimit sees the client and stock chosen above.
            SetBuySell();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnTradeLimitLastData -= DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
            App.PriceChanged -= App_PriceChanged;
        }

        /// <summary>
        /// App.TrxID 2 is a sell and anything else a buy. It is reset afterwards, as Quick Order does.
        /// </summary>
        public void SetBuySell()
        {
            buySell = App.TrxID == 2 ? "S" : "B";
            // After the reset, a later screen opened without setting App.TrxID gets a buy.
            App.TrxID = 0;
            btnSend.Content = buySell == "B" ? "Buy" : "Sell";
            tbLimit.Text = buySell == "B" ? "Limit" : "Balance";
            RequestLimit();
        }

        private void RequestLimit()
        {
            // Cleared first so a figure for the previous client, stock or side cannot be used. If
            // no answer comes, btnSend_Click stops at its limit <= 0 check.
            txtLimit.Text = "0";
            if (ClientId == "" || StockId == "") return;
            if (buySell == "B")
                App.RequestTradeLimit(ClientId, StockId, "RG");
            else
                App.RequestStockBalance(ClientId, StockId, "RG");
        }

        private void cboClient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RequestLimit();
        }

        private void cboStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (StockId == "") return;
            // The old price belonged to the previous stock. The embedded book OB switches to the
            // new stock's levels.
            txtPrice.Text = "0";
            OB.GetData(StockId, "RG");
            RequestLimit();
        }

        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TradeLimitDataEventArgs e)
        {
            // The event may carry any client and stock, so only an answer for the current pair
            // while buying is shown.
            if (buySell == "B" && e.ClientID == ClientId && e.StockId == StockId)
                txtLimit.Text = App.doubletryparse(e.TradeLimit).ToString("N0");
        }

        private void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            // The balance arrives in shares and is shown in whole lots.
            if (buySell == "S" && e.ClientID == ClientId && e.StockID == StockId)
                txtLimit.Text = Math.Floor(App.doubletryparse(e.Balance) / App.GetStockLotSize(StockId)).ToString("N0");
        }

        private void App_PriceChanged(object sender, EventArgs e)
        {
            // The handed-over price is used once, because clearing App.Price leaves nothing for
            // the next screen.
            txtPrice.Text = App.Price;
            App.Price = "";
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (App.LogonState != App.eLogonState.eStLogin)
            {
                App.Message("", "Please login PIN first", false); return;
            }
            double price = App.doubletryparse(txtPrice.Text), lot = App.doubletryparse(txtLot.Text), limit = App.doubletryparse(txtLimit.Text);
            if (ClientId == "" || StockId == "" || price <= 0 || lot <= 0)
            {
                App.Message("", "Enty Not Valid!!!", false); return;
            }
            if (limit <= 0)
            {
                App.Message("", buySell == "B" ? "Client no limit" : "Client no balance", false); return;
            }
            // NoApprove clients skip only the over-limit and short-sell checks.
            S21DSet.ClientRow client = App.DSetTALRANIA.Client.FindByClientID(ClientId);
            // A buy compares money: 1,000 × 5 lots × 100 shares = 500,000, which is refused
            // against a limit of 400,000. A sell compares lots with the lots held in txtLimit. A
            // client missing from the table gets the checks too.
            if ((client == null || client.NoApprove != "1") && (buySell == "B" ? price * lot * App.GetStockLotSize(StockId) > limit : lot > limit))
            {
                App.Message("", buySell == "B" ? "Over Limit, Order Canceled!" : "Short sell, Order Canceled!", false); return;
            }
            if (App.IsConfirmOrder)
            {
                ConfirmOrder confirm = new ConfirmOrder();
                confirm.SetMessage(buySell, StockId, txtPrice.Text, txtLot.Text, ClientId);
                if (confirm.ShowDialog() != true) return;
            }
            // Every piece carries the same price and the piece count. A buy sends txtLimit as its
            // limit and a sell sends it as its balance, each as the displayed text.
            double[] pieces = App.GetSplitMaxLot(lot);
            foreach (double piece in pieces)
                App.SendOrder(ClientId, buySell, StockId, price.ToString(), piece.ToString(), buySell == "B" ? txtLimit.Text : "0",
                    buySell == "S" ? txtLimit.Text : "0", "0", "0", pieces.Length.ToString(), 0);
        }
    }
}
