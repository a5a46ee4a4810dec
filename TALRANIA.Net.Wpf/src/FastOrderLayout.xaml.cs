/*
 * Shows a one-click trading panel: a price ladder for the chosen stock with the chosen client's
 * own orders marked on it, from which the user places, amends and withdraws orders.
 * UserControl_Loaded subscribes to the shared data set's events and UserControl_Unloaded detaches
 * the same handlers. The handlers refresh the quote, ladder, cash, limit, balance and ratio
 * fields, keyed on LastClientID, _stockID and LastStockIDQoute. Choosing a client or a stock
 * records those keys and issues requests through App. The ladder in dtOrderbook is rebuilt from
 * the order book, then InsertOrder rewrites its own-order cells from the Order table;
 * double-clicks send orders, drag and drop changes prices, and a confirmation panel picks one
 * order when several share a price. Lot presets and the confirmation flag are saved as JSON on
 * unload and restored on load.
 */
using Newtonsoft.Json;
using TALRANIA.Net.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TALRANIA.Net.Wpf
{
    public partial class FastOrderLayout : UserControl
    {
        /// <summary>
        /// Set in RequestAll when the client row's NoApprove is "1". When true, the buy limit
        /// check, the sell short-sell check and the amend buy limit check are skipped.
        /// </summary>
        bool NoApprove = false;
        /// <summary>
        /// Rows of the price ladder, highest price first after each rebuild. OnBestQuoteDataChanged
        /// replaces this instance, so code must read the field rather than keep a reference. Grid
        /// indexes map onto it because it is the grid's ItemsSource.
        /// </summary>
        ObservableCollection<DataOrderbook> dtOrderbook = new ObservableCollection<DataOrderbook>();
        /// <summary>
        /// Stock code used for order lookups and for limit and balance requests. It differs from
        /// LastStockIDQoute for "-R" codes, whose quote key gets a "TN" suffix.
        /// </summary>
        string _stockID = "";
        /// <summary>
        /// One ladder row. BidLot or OffLot comes from a single order-book row. Buy and Sell hold
        /// the client's own orders at this price as "totalLot|count", e.g. "15|2", and OrderID
        /// holds their IDs joined with "|". ColorPrice stays "Yellow" when the price equals the
        /// close, otherwise it is Red below the close and Lime above it.
        /// </summary>
        public class DataOrderbook
        {
            public double Price { get; set; }
            public string BidLot { get; set; }
            public string OffLot { get; set; }
            public string Buy { get; set; }
            public string Sell { get; set; }

            public string OrderID { get; set; }
            public string ColorPrice { get; set; } = "Yellow";
        }

        /// <summary>
        /// Persisted state: the nine preset lot boxes, the current lot and the confirmation
        /// checkbox. SaveVol writes it as JSON and LoadVol reads it back.
        /// </summary>
        public class DataSave
        {
            public string Vol1 { get; set; }
            public string Vol2 { get; set; }
            public string Vol3 { get; set; }
            public string Vol4 { get; set; }
            public string Vol5 { get; set; }
            public string Vol6 { get; set; }
            public string Vol7 { get; set; }
            public string Vol8 { get; set; }
            public string Vol9 { get; set; }

            public string LastVol { get; set; }

            public bool confirmation { get; set; }
        }

        /// <summary>
        /// Client chosen in cboClientID. While it is empty, RequestAll does nothing and order
        /// lookups match no client.
        /// </summary>
        string LastClientID = "";
        /// <summary>
        /// Key for quote and order-book events. GetData sets it and compares against it to skip
        /// reloading the same stock.
        /// </summary>
        string LastStockIDQoute = "";
        /// <summary>
        /// Shares per lot, 100 until a stock is chosen. It converts share balances into lots and
        /// lots into money in the limit, amend and max-lot calculations.
        /// </summary>
        double lotSize = 100;
        /// <summary>
        /// A value of "MARGIN" restricts buys to stocks that pass App.CekMargin.
        /// </summary>
        string ClientCategory = "";

        /// <summary>
        /// Row and display column where a drag started. A value of -1 means no drag is pending, and
        /// DataGridCell_Drop ignores drops until both are set.
        /// </summary>
        int LastCollIndex = -1;
        int LastRowIndex = -1;
        /// <summary>
        /// Matches the GetPosition methods of mouse and drag event args, so both the press handler
        /// and the drop handler can pass e.GetPosition to GetCurrentRowIndex.
        /// </summary>
        public delegate Point GetPosition(IInputElement element);

        public FastOrderLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Detaches exactly the handlers UserControl_Loaded attaches, so the long-lived data set
        /// stops calling into this unloaded control. It then saves the lot presets.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.OnBestQuoteDataChanged -= DSetTALRANIA_OnBestQuoteDataChanged;
            App.DSetTALRANIA.OnAllClientLastData -= DSetTALRANIA_OnAllClientLastData;
            App.DSetTALRANIA.OnTradeLimitLastData -= DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData -= DSetTALRANIA_OnStockBalanceLastData;
            App.DSetTALRANIA.OnClientPositionPortfolioData -= DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnCurrentRatio -= DSetTALRANIA_OnCurrentRatio;
            App.DSetTALRANIA.OnOrderSaveData -= DSetTALRANIA_OnOrderSaveData;
            App.DSetTALRANIA.OnAllOrderLastData -= DSetTALRANIA_OnAllOrderLastData;
            App.DSetTALRANIA.OnRTOrderChangedData -= DSetTALRANIA_OnRTOrderChangedData;
            theGridClientStock.theGrid.PreviewMouseDoubleClick -= TheGrid_PreviewMouseDoubleClick;
            App.OnLoginState -= App_OnExitLoginState;
            SaveVol();
        }

        /// <summary>
        /// Without a data set nothing is bound or subscribed. The client list is bound only when it
        /// is non-empty. LoadVol restores the presets after the subscriptions are made. An empty
        /// stock box falls back to App.StockDefault. ValidatePIN runs last to apply the current
        /// login state.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClientID.ItemsSource = App.DSetTALRANIA.Client;
                cboClientID.SelectedIndex = 0;
            }

            cboStockID.ItemsSource = App.DSetTALRANIA.Stock;
            App.DSetTALRANIA.OnAllClientLastData += DSetTALRANIA_OnAllClientLastData;
            App.DSetTALRANIA.OnBestQuoteDataChanged += DSetTALRANIA_OnBestQuoteDataChanged;
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.OnTradeLimitLastData += DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnStockBalanceLastData += DSetTALRANIA_OnStockBalanceLastData;
            App.DSetTALRANIA.OnClientPositionPortfolioData += DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnCurrentRatio += DSetTALRANIA_OnCurrentRatio;
            App.DSetTALRANIA.OnOrderSaveData += DSetTALRANIA_OnOrderSaveData;
            App.DSetTALRANIA.OnAllOrderLastData += DSetTALRANIA_OnAllOrderLastData;
            App.DSetTALRANIA.OnRTOrderChangedData += DSetTALRANIA_OnRTOrderChangedData;
            LoadVol();
            theGridClientStock.SetGridMenu("FastOrder", false);
            theGridClientStock.theGrid.PreviewMouseDoubleClick += TheGrid_PreviewMouseDoubleClick;
            if (string.IsNullOrEmpty(cboStockID.Text))
                cboStockID.Text = App.StockDefault;

            App.OnLoginState += App_OnExitLoginState;
            ValidatePIN();
        }
        /// <summary>
        /// Re-applies the login-dependent visibility on every login state change and, once logged
        /// in, requests fresh client figures.
        /// </summary>
        private void App_OnExitLoginState(object sender, EventArgs e)
        {
            ValidatePIN();
            if (App.LogonState == App.eLogonState.eStLogin)
            {
                RequestAll();
            }
        }
        /// <summary>
        /// Shows the grids and money fields and enables input only in the logged-in state. Hidden
        /// is used rather than Collapsed, so the layout keeps its place while the values are
        /// concealed.
        /// </summary>
        void ValidatePIN()
        {
            Visibility va = Visibility.Visible;
            bool boo = true;
            if (App.LogonState != App.eLogonState.eStLogin)
            {
                boo = false;
                va = Visibility.Hidden;
            }
            theGrid.Visibility = va;
            theGridClientStock.Visibility = va;
            cboClientID.IsEnabled = boo;
            gridBody.IsEnabled = boo;
            gridOrder.IsEnabled = boo;
            txtCash.Visibility = va;
            txtMaxCashs.Visibility = va;
            txtLimit.Visibility = va;
            txtMaxLimit.Visibility = va;
            txtBalance.Visibility = va;
            btnRefresh.IsEnabled = boo;
        }
        /// <summary>
        /// Rebinds a newly arrived client list and moves to its first client. An empty list leaves
        /// the current binding in place.
        /// </summary>
        private void DSetTALRANIA_OnAllClientLastData(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClientID.Clear();
                cboClientID.ItemsSource = App.DSetTALRANIA.Client;
                cboClientID.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Double-clicking a row of the client stock grid switches this panel to that row's stock.
        /// Only DataRowView rows are handled, and a row with an empty StockID keeps the current
        /// text.
        /// </summary>
        private void TheGrid_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (theGridClientStock.theGrid.Items.Count <= 0) return;
            if (theGridClientStock.theGrid.SelectedIndex < 0) return;
            object SelectedItem = theGridClientStock.theGrid.SelectedItem;
            if (SelectedItem == null) return;
            if (!(SelectedItem is System.Data.DataRowView)) return;
            System.Data.DataRowView rowSelect = (System.Data.DataRowView)SelectedItem;
            if (rowSelect == null) return;
            string Security = string.IsNullOrEmpty(rowSelect["StockID"].ToString()) ? cboStockID.Text : rowSelect["StockID"].ToString();
            cboStockID.Text = Security;
        }

        private void DSetTALRANIA_OnAllOrderLastData(object sender, EventArgs e)
        {
            InsertOrder("DSetTALRANIA_OnAllOrderLastData");
        }
        /// <summary>
        /// A "W" status for an order already in the local Order table triggers RequestAll, so
        /// limit, cash and balance are re-requested. Every change, whatever its status, then
        /// re-marks the own orders on the ladder.
        /// </summary>
        private void DSetTALRANIA_OnRTOrderChangedData(object sender, TALRANIA.Net.Data.S21DSet.RTOrderChangedEventArgs e)
        {
            if (e.Status == "W")
            {
                var found = (TALRANIA.Net.Data.S21DSet.OrderRow[])App.DSetTALRANIA.Order.Select("OrderID='" + e.OrderID + "'");
                if (found != null && found.Length > 0)
                {
                    RequestAll();
                }
            }
            InsertOrder("DSetTALRANIA_OnRTOrderChangedData");
        }
        /// <summary>
        /// Shows the limit only for the current client and stock, compared case-insensitively. The
        /// txtLimit TextChanged handler then recomputes the maximum buy lots.
        /// </summary>
        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TradeLimitDataEventArgs e)
        {
            if (e.ClientID.ToUpper() != LastClientID.ToUpper()) return;
            if (e.StockId.ToUpper() != _stockID.ToUpper()) return;
            
            txtLimit.Text = App.doubletryparse(e.TradeLimit).ToString("N0");
        }

        /// <summary>
        /// Balance arrives in shares and is shown in whole lots, rounded down: 2,350 shares with
        /// lotSize 100 gives floor(23.5) = 23. The client and stock matches here are
        /// case-sensitive, unlike in the limit handler.
        /// </summary>
        private void DSetTALRANIA_OnStockBalanceLastData(object sender, TALRANIA.Net.Data.StockBalanceDataEventArgs e)
        {
            if (e == null) return;
            if (e.ClientID != LastClientID) return;
            if (e.StockID != _stockID) return;
            double d = App.doubletryparse(e.Balance);
            txtBalance.Text = Math.Floor(d / lotSize).ToString("N0");
        }

        /// <summary>
        /// After an order is saved, the ladder marks are rebuilt and the client figures are
        /// requested again.
        /// </summary>
        private void DSetTALRANIA_OnOrderSaveData(object sender, RTOrderSaveEventArgs e)
        {
            InsertOrder("DSetTALRANIA_OnOrderSaveData");
            RequestAll();
        }
        /// <summary>
        /// A ClientRatio of 0.4567 is shown as "45.67%".
        /// </summary>
        private void DSetTALRANIA_OnCurrentRatio(object sender, CurrentRatioEventArgs e)
        {
            if (e.ClientID == LastClientID)
            {
                double r = App.doubletryparse(e.ClientRatio) * 100;
                txtRatio.Text = r.ToString("N2") + "%"; 
            }
        }
        /// <summary>
        /// Ignores the event's content and reads the current client's cash row. Shown cash is AC +
        /// Deposit + Sell − Buy, floored at zero: 1,000,000 + 0 + 200,000 − 1,500,000 = −300,000 is
        /// shown as 0.
        /// </summary>
        private void DSetTALRANIA_OnClientPositionPortfolioData(object sender, ClientPositionPorfolioDataEventArgs e)
        {
            var clientCash = App.DSetTALRANIA.Client_Cash.FindByClientID(LastClientID);
            if (clientCash != null)
            {
                double pp = (clientCash.AC + clientCash.Deposit + clientCash.Sell) - clientCash.Buy;
                if (pp <= 0) pp = 0;
                txtCash.Text = pp.ToString("N0");
            }
        }

        /// <summary>
        /// Handles only events whose code list contains the current quote key. Percent change is
        /// PriceChange divided by ClosePrice, and stays 0 when there is no close price: 50 / 1,000
        /// × 100 = 5.00%. The change fields are coloured against 0; high, low and open are coloured
        /// against the close.
        /// </summary>
        private void DSetTALRANIA_OnQuoteDataChanged(object sender, TALRANIA.Net.Data.QuoteDataEventArgs e)
        {
            if (!e.CodeList.Contains(LastStockIDQoute)) return;
            var qou = App.DSetTALRANIA.Quote.FindByCode(LastStockIDQoute);
            if (qou != null)
            {
                double val = 0;
                if (qou.ClosePrice > 0) val = (qou.PriceChange / qou.ClosePrice) * 100;

                txtChg.Text = qou.PriceChange.ToString("N0");
                txtChgPercent.Text = val.ToString("N2") +"%";
                txtHigh.Text = qou.HighTradedPrice.ToString("N0");
                txtLow.Text = qou.LowTradePrice.ToString("N0");
                txtOpen.Text = qou.OpenPrice.ToString("N0");
                TxtVol.Text = App.FormatNumber(qou.TradableVolume);
                TxtVol.ToolTip = qou.TradableVolume.ToString("N0");

                TextBlockSetColor(txtChg, qou.PriceChange, 0);
                TextBlockSetColor(txtChgPercent, qou.PriceChange, 0);
                TextBlockSetColor(txtHigh, qou.HighTradedPrice, qou.ClosePrice);
                TextBlockSetColor(txtLow, qou.LowTradePrice, qou.ClosePrice);
                TextBlockSetColor(txtOpen, qou.OpenPrice, qou.ClosePrice);

            }
        }
        /// <summary>
        /// Picks Red below the reference, Lime above it and a yellow hex value when equal,
        /// converting the colour string through BrushConverter on each call.
        /// </summary>
        void TextBlockSetColor(TextBlock tb, double price, double close)
        {
            string color = "";
            if (price < close)
            {
                color = "Red";
            }
            else if (price > close)
            {
                color = "Lime";
            }
            else
            {
                color = "#ffe445";
            }
            tb.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(color);
        }
        /// <summary>
        /// Rebuilds the ladder for the current quote key. Clearing first empties the collection the
        /// grid is bound to from the previous rebuild, so an early return leaves the grid empty.
        /// </summary>
        private void DSetTALRANIA_OnBestQuoteDataChanged(object sender, BestQuoteEventArgs e)
        {
            if (e.Code != LastStockIDQoute) return;
            dtOrderbook.Clear();

            if (App.DSetTALRANIA == null) return;
            var found = (TALRANIA.Net.Data.S21DSet.OrderBookRow[])App.DSetTALRANIA.OrderBook.Select("StockCode='" + LastStockIDQoute + "'");
            if (found == null || found.Length == 0) return;

            // The close used for colouring is looked up by _stockID, while the book rows are
            // filtered by the quote key.
            double priceClose = App.DSetTALRANIA.GetClosePrice(_stockID);

            double totbuy = 0;
            double totsell = 0;
            foreach (var row in found)
            {
                double lv = App.doubletryparse(row.Number);
                double vol = App.doubletryparse(row.Lot);
                double price = App.doubletryparse(row.Price);
                // Book rows with a zero number, lot or price are left out of both the ladder and
                // the totals.
                if (lv == 0 ||
                    vol == 0 ||
                    price == 0)
                    continue;

                DataOrderbook dt = new DataOrderbook();
                dt.Buy = "";
                dt.Sell = "";
                dt.OrderID = "";

                dt.Price = price;
                if (price < priceClose)
                {
                    dt.ColorPrice = "Red";
                }
                else if (price > priceClose)
                {
                    dt.ColorPrice = "Lime";
                }
                // Each book row fills only one side. A row whose BuySell is neither "B" nor "S"
                // still appears, but with no lot shown.
                if (row.BuySell == "B") { dt.BidLot = vol.ToString("N0"); totbuy += vol; }
                else if (row.BuySell == "S") { dt.OffLot = vol.ToString("N0"); totsell += vol; }

                dtOrderbook.Add(dt);
            }

            // Sorting builds a new collection, so it has to happen before InsertOrder marks rows
            // and before the grid is bound.
            dtOrderbook = new ObservableCollection<DataOrderbook>(dtOrderbook.OrderByDescending(i => i.Price));

            tbTotBid.Text = totbuy.ToString("N0");
            tbTotOffer.Text = totsell.ToString("N0");

            // Own orders are merged before binding, so the grid shows them as soon as the new rows
            // appear.
            InsertOrder("DSetTALRANIA_OnBestQuoteDataChanged");

            theGrid.ItemsSource = dtOrderbook;
        }
        /// <summary>
        /// Merges the current client's orders for _stockID into the ladder by exact price match and
        /// totals their lots per side; the argument only labels the console trace. Example: at
        /// price 500, buy orders 11 (10 lots) and 12 (5 lots) plus sell order 13 (3 lots) give Buy
        /// "15|2", Sell "3|1" and OrderID "11|12|13".
        /// </summary>
        void InsertOrder(string from)
        {
            Console.WriteLine("Start InserBy " + from);
            double totalOrderBuy = 0;
            double totalOrderSell = 0;
            var found = (TALRANIA.Net.Data.S21DSet.OrderRow[])App.DSetTALRANIA.Order.Select("ClientID = '" + LastClientID + "' and StockID = '" + _stockID + "'");
            // With no matching orders every row's own-order cells are cleared, and the totals are
            // written as 0.
            if (found != null)
            {
                int total = dtOrderbook.Count;
                for (int r = 0; r < total; r++)
                {
                    if (r < dtOrderbook.Count)
                    {
                        // Each row's marks are reset before recounting, so orders that vanished or
                        // moved to another price no longer show.
                        dtOrderbook[r].Buy = "";
                        dtOrderbook[r].Sell = "";
                        dtOrderbook[r].OrderID = "";
                        double vb = 0;
                        double vbc = 0;
                        double vs = 0;
                        double vsc = 0;
                        string IDs = "";
                        int totalrowbuy = found.Count();
                        for (int rowfound = 0; rowfound < totalrowbuy; rowfound++)
                        {
                            if (rowfound <= totalrowbuy)
                            {
                                // An order is skipped when its status string is contained in
                                // "WMRA", so the single statuses W, M, R and A never appear on the
                                // ladder.
                                if (!"WMRA".Contains(found[rowfound].OrderStatus))
                                {
                                    if (found[rowfound].OrderPrice == dtOrderbook[r].Price)
                                    {
                                        if (found[rowfound].BuySell == "B")
                                        {
                                            vb += found[rowfound].OrderLot;
                                            vbc++;
                                        }
                                        else if (found[rowfound].BuySell == "S")
                                        {
                                            vs += found[rowfound].OrderLot;
                                            vsc++;
                                        }
                                        // IDs are collected for both sides. A price holding one
                                        // buy and one sell therefore gets a joined ID, which
                                        // Withdraw_Click and the drop handler treat as several
                                        // orders.
                                        IDs += found[rowfound].OrderID.ToString() + "|";
                                    }
                                }
                            }
                        }
                        totalOrderBuy += vb;
                        totalOrderSell += vs;

                        if (vbc > 0) dtOrderbook[r].Buy = vb.ToString() + "|" + vbc.ToString();
                        if (vsc > 0) dtOrderbook[r].Sell = vs.ToString() + "|" + vsc.ToString();
                        // Removes the trailing "|" left by the loop.
                        if (!string.IsNullOrEmpty(IDs)) dtOrderbook[r].OrderID = IDs.Remove(IDs.Count() - 1);
                    }
                }
            }
            // The totals use default number formatting, not the N0 used elsewhere.
            tbTotOrderBuy.Text = totalOrderBuy.ToString();
            tbTotOrderSell.Text = totalOrderSell.ToString();
            // DataOrderbook raises no change notifications, so the cells redraw only through this
            // refresh.
            theGrid.Items.Refresh();
            Console.WriteLine("END InserBy " + from);
        }
        /// <summary>
        /// Setting an empty value is ignored. A non-empty value is stored and copied into the stock
        /// box text.
        /// </summary>
        public string StockID
        {
            get { return _stockID; }
            set
            {
                if (string.IsNullOrEmpty(value)) return;
                _stockID = value;
                cboStockID.Text = value;
            }
        }
        /// <summary>
        /// Records the client, requests its figures and closes any open same-price panel, because
        /// that list belongs to the previous client.
        /// </summary>
        private void CboClientID_SelectionChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboClientID.SelectedIndex < 0) return;
            LastClientID = e.Code;
            RequestAll();
            CloseSameOrderConfrim();
        }

        /// <summary>
        /// Returns without requests when no client is chosen or the client is not in the Client
        /// table. Limit and balance show "0" until new values arrive. For "-R" stocks the limit
        /// request uses "TN" instead of "RG", while the balance request always uses "RG". The limit
        /// is requested even with no stock chosen; the balance only when a stock is set.
        /// </summary>
        private void RequestAll()// show request balance clinet, collateral
        {
            if (string.IsNullOrEmpty(LastClientID)) return;
            var cusRow = App.DSetTALRANIA.Client.FindByClientID(LastClientID);
            if (cusRow != null)
            {
                ClientCategory = cusRow.ClientCategory;
                NoApprove = cusRow.NoApprove == "1" ? true : false;
                txtLimit.Text = "0";
                txtBalance.Text = "0";
                App.RequestCurrentRatio(cusRow.ClientID);
                App.RequestClientCash(LastClientID);
                string nego = _stockID.Contains("-R") ? "TN" : "RG";
                App.RequestTradeLimit(LastClientID, _stockID, nego);
                if (!string.IsNullOrEmpty(_stockID))
                    App.RequestStockBalance(LastClientID, _stockID, "RG");

                App.RequestClientPortfolioDetail(LastClientID, false);
                theGridClientStock.ClientID = LastClientID;
            }
        }

        /// <summary>
        /// Switching stock reloads the lot size, requests the book and client figures through
        /// GetData, and closes the confirmation panel. The ladder grid is disabled for "-R" codes,
        /// and App is notified with this control's Uid.
        /// </summary>
        private void CboStockID_SelectionChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStockID.SelectedIndex < 0) return;
            _stockID = e.Code;

            lotSize = App.GetStockLotSize(_stockID);

            GetData(_stockID);
            CloseSameOrderConfrim();

            if (_stockID.Contains("-R"))
            {
                theGrid.IsEnabled = false;
            }
            else
                theGrid.IsEnabled = true;

            App.OnStockIDChangeInvoke(_stockID, this.Uid);
        }

        /// <summary>
        /// Does nothing when the stored quote key equals the argument. For a "-R" code the stored
        /// key carries the "TN" suffix, so the comparison does not match and each call reloads.
        /// </summary>
        public void GetData(string StockID)
        {
            if (LastStockIDQoute != StockID) // kalok sama gak perlu reload lagi
            {
                dtOrderbook.Clear();
                // Drops interest in the previous key before switching. A code such as "ABCD-R"
                // becomes the quote key "ABCD-RTN".
                if (!string.IsNullOrEmpty(LastStockIDQoute)) App.DeinterestingIndexStock(LastStockIDQoute);
                LastStockIDQoute = StockID.Contains("-R") ? StockID + "TN" : StockID;
                App.RequestOrderbook(LastStockIDQoute);
                if (!string.IsNullOrEmpty(LastClientID))
                {
                    txtLimit.Text = "0";
                    txtBalance.Text = "0";
                    string nego = _stockID.Contains("-R") ? "TN" : "RG";
                    App.RequestTradeLimit(LastClientID, _stockID, nego);
                    App.RequestStockBalance(LastClientID, _stockID, "RG");
                }
            }
        }
        /// <summary>
        /// Routes validation messages to App.Notif, always passing false as its third argument.
        /// </summary>
        private void ShowMessage(string theHeader, string theMessage)
        {
            App.Notif(theHeader, theMessage, false);
        }

        ////////////////////// vol
        private void SaveVol()
        {
            // Captures the nine presets, the current lot and the confirmation flag, then stores
            // them under "FastOrder.txt" through App.SaveData.
            DataSave sv = new DataSave
            {
                Vol1 = txtVol1.Text,
                Vol2 = txtVol2.Text,
                Vol3 = txtVol3.Text,
                Vol4 = txtVol4.Text,
                Vol5 = txtVol5.Text,
                Vol6 = txtVol6.Text,
                Vol7 = txtVol7.Text,
                Vol8 = txtVol8.Text,
                Vol9 = txtVol9.Text,
                LastVol = txtLot.Text,
                confirmation = chkConfirm.IsChecked.Value ? true : false
            };
            string data = JsonConvert.SerializeObject(sv);
            App.SaveData("FastOrder.txt", data);
        }
        /// <summary>
        /// An empty store, or JSON that deserializes to null, leaves the boxes unchanged.
        /// </summary>
        private void LoadVol()
        {
            string datastring = App.LoadData("FastOrder.txt");
            if (string.IsNullOrEmpty(datastring)) return;
            DataSave sv = JsonConvert.DeserializeObject<DataSave>(datastring);
            if (sv == null) return;
            txtVol1.Text = sv.Vol1;
            txtVol2.Text = sv.Vol2;
            txtVol3.Text = sv.Vol3;
            txtVol4.Text = sv.Vol4;
            txtVol5.Text = sv.Vol5;
            txtVol6.Text = sv.Vol6;
            txtVol7.Text = sv.Vol7;
            txtVol8.Text = sv.Vol8;
            txtVol9.Text = sv.Vol9;
            txtLot.Text = sv.LastVol;
            chkConfirm.IsChecked = sv.confirmation;
        }
        /// <summary>
        /// A single press is deferred with BeginInvoke so it runs after the TextBox has handled the
        /// press; it then locks the box and copies its preset into txtLot. Double presses return
        /// early and are left to the double-click handler.
        /// </summary>
        private void TxtVol_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2) return;
            TextBox txt = (TextBox)sender;
            txt.Dispatcher.BeginInvoke(new Action(() =>
            {
                SetVolClick(txt);
            }));
        }
        private void SetVolClick(TextBox txt)
        {
            txt.IsReadOnly = true;
            txtLot.Text = txt.Text;
        }
        /// <summary>
        /// A double-click unlocks the preset box for editing; TxtVol_LostFocus locks it again.
        /// </summary>
        private void TxtVol_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            txt.Dispatcher.BeginInvoke(new Action(() =>
            {
                txt.IsReadOnly = false;
            }));
        }
        private void TxtVol_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            txt.Dispatcher.BeginInvoke(new Action(() =>
            {
                txt.IsReadOnly = true;
            }));
        }
        /// <summary>
        /// Reformatting is deferred so that Text is not changed from inside its own TextChanged
        /// event.
        /// </summary>
        private void TxtVol_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            txt.Dispatcher.BeginInvoke(new Action(() =>
            {
                SetVolChange(txt);
            }));
        }
        /// <summary>
        /// Only edits made while the box has focus are reformatted with N0 and copied to txtLot.
        /// Assignments from LoadVol pass through unchanged.
        /// </summary>
        private void SetVolChange(TextBox txt)
        {
            if (txt.IsFocused)
            {
                double val = App.doubletryparse(txt.Text);
                txt.Text = val.ToString("N0");
                txtLot.Text = val.ToString("N0");
            }
        }

        /// <summary>
        /// Re-requests the client figures and the full order list, and closes the same-price panel.
        /// </summary>
        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RequestAll();
            App.RequestAllOrder(true);
            CloseSameOrderConfrim();
        }
        /// <summary>
        /// Deferred so the maximum is computed from txtCash's final text.
        /// </summary>
        private void txtCash_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            txt.Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMaxCashs.Text = CalculateMax(txtCash.Text);
            }));

        }
        private void txtLimit_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox txt = (TextBox)sender;
            txt.Dispatcher.BeginInvoke(new Action(() =>
            {
                txtMaxLimit.Text = CalculateMax(txtLimit.Text);
            }));
        }
        /// <summary>
        /// Returns the maximum whole lots affordable, floor(amount / (lotSize × price)). Cash of
        /// 10,000,000 at price 500 with lotSize 100 gives floor(10,000,000 / 50,000) = 200. A
        /// non-positive amount or price yields "0".
        /// </summary>
        string CalculateMax(string data)
        {
            string Max = "0";
            double dtData = App.doubletryparse(data);
            if (dtData <= 0) return Max;
            double dtPrice = App.doubletryparse(txtPrice.Text);
            if (dtPrice <= 0) return Max;
            if (dtPrice > 0 && lotSize > 0)
            {
                Max = Math.Floor(dtData / (lotSize * dtPrice)).ToString("N0");
            }

            return Max;
        }

        /// <summary>
        /// A price change recomputes both maximums immediately, without deferral.
        /// </summary>
        private void txtPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            txtMaxCashs.Text = CalculateMax(txtCash.Text);
            txtMaxLimit.Text = CalculateMax(txtLimit.Text);
        }
        /// <summary>
        /// A double-click on the Buy column (display index 1) or the Sell column (display index 5)
        /// places an order of txtLot lots at the row price. Once CheckOrderBuySell has sent it, the
        /// cell gets a provisional "lot|count" from InsertDumyOrder until InsertOrder rewrites the
        /// row from the Order table.
        /// </summary>
        private void OrderMouseDouble_Click(object sender, MouseButtonEventArgs e)
        {
            Console.WriteLine(">>  OrderMouseDouble_Click");
            if (theGrid.Items.Count <= 0) return;
            if (theGrid.SelectedIndex < 0) return;
            if (theGrid.SelectedIndex > dtOrderbook.Count) return;
            double lotdata = App.doubletryparse(txtLot.Text);
            if (lotdata <= 0)
            {
                ShowMessage("", "Enty Not Valid!!!");
                return;
            }

            int NewRowindex = theGrid.SelectedIndex;
            var data = theGrid.Items[NewRowindex] as DataOrderbook;
            if (data == null) return;
            double priceData = data.Price;
            if (priceData <= 0) return;
            // The price is copied before the column check, so double-clicking any column still
            // fills txtPrice.
            txtPrice.Text = priceData.ToString("N0");

            var cell = sender as DataGridCell;
            if (cell == null) return;

            if (cell.Column.DisplayIndex == 1)
            {
                if (!CheckOrderBuySell(LastClientID, _stockID, priceData.ToString(), lotdata.ToString("N0"), 1)) return;
                string val = data.Buy;
                data.Buy = InsertDumyOrder(val, lotdata.ToString("N0"));
            }
            else if (cell.Column.DisplayIndex == 5)
            {
                if (!CheckOrderBuySell(LastClientID, _stockID, priceData.ToString(), lotdata.ToString("N0"), 2)) return;
                string val = data.Sell;
                data.Sell = InsertDumyOrder(val, lotdata.ToString("N0"));
            }
            theGrid.Items.Refresh();

            Console.WriteLine("<<  OrderMouseDouble_Click");
        }
        /// <summary>
        /// Validates and sends a buy (flag 1) or a sell (flag 2). It returns true only after the
        /// pieces are handed to App.SendOrder; each failure shows a message and returns false. Lot
        /// and price arrive as strings and are parsed again.
        /// </summary>
        bool CheckOrderBuySell(string clientID, string stockID, string price, string lot, int flagOrder)
        {
            bool result = false;
            string oh = "Buy";
            if (flagOrder == 2) oh = "Sell";

            double lotdata = App.doubletryparse(lot);
            double priceData = App.doubletryparse(price);
            if (lotdata == 0 || priceData == 0)
            {
                ShowMessage(oh, "Enty Not Valid!!!");
                return result;
            }

            var Security = App.DSetTALRANIA.Stock.FindByStockID(stockID);
            if (Security != null)
            {
                if (App.CekSuspendStock(Security.SuspendBuy))
                {
                    ShowMessage(oh, "Stock Already Suspend!!!");
                    return result;
                }
            }
            else
            {
                ShowMessage(oh, "Security Not Valid!!!");
                return result;
            }

            double limit = App.doubletryparse(txtLimit.Text);
            // Order value is lots × price × lotSize: 10 lots at 500 with lotSize 100 is 500,000.
            // Buys compare it with the shown limit unless NoApprove is set.
            double Curren = (lotdata * priceData) * lotSize;
            double balance = App.doubletryparse(txtBalance.Text);
            if (flagOrder == 1)
            {
                if (Security != null && App.CekSuspendStock(Security.SuspendBuy))
                {
                    ShowMessage(oh, "Stock Already Suspend!!!");
                    return result;
                }
                else if (ClientCategory == "MARGIN" && !App.CekMargin(Security.Margin))
                {
                    ShowMessage(oh, "This account is for margin stocks only");
                    return result;
                }
                else if (limit <= 0)
                {
                    ShowMessage(oh, "Client no limit");
                    return result;
                }
                else if (!NoApprove && Curren > limit)
                {
                    ShowMessage(oh, "Over Limit, Order Canceled!");
                    return result;
                }
            }
            if (flagOrder == 2)
            {
                if (Security != null && App.CekSuspendStock(Security.SuspendSell))
                {
                    ShowMessage(oh, "Stock Already Suspend!!!");
                    return result;
                }
                // Sells compare lots with the balance shown in lots. Selling above the balance is
                // allowed only with NoApprove, but a zero balance always blocks.
                if (balance <= 0)
                {
                    ShowMessage(oh, "Client no balance");
                    return result;
                }
                if (!NoApprove && lotdata > balance)
                {
                    ShowMessage(oh, "Short sell, Order Canceled!");
                    return result;
                }
            }

            // loop cek untuk maks lot per order
            int loopperis = 1;
            double[] OrderLot = new double[1] { lotdata };
            if (lotdata > App.MaxLotPerOrder)
            {
                // Orders above App.MaxLotPerOrder are split into full pieces plus a remainder.
                // With 2,500 lots and a maximum of 1,000, h = 2.5 rounds up to 3 pieces: 1,000,
                // 1,000 and 500. Exactly 2,000 lots gives two pieces of 1,000.
                double h = (lotdata / App.MaxLotPerOrder);
                loopperis = (int)Math.Floor(h);
                if (h > loopperis)
                    loopperis++;
                OrderLot = new double[loopperis];
                for (int i = 0; i < loopperis; i++)
                {
                    if (lotdata > App.MaxLotPerOrder)
                    {
                        OrderLot[i] = App.MaxLotPerOrder;
                        lotdata -= App.MaxLotPerOrder;
                    }
                    else
                    {
                        OrderLot[i] = lotdata;
                        lotdata = 0;
                    }
                }
            }

            // The dialog shows the total lot before splitting, and only a true result continues.
            if (chkConfirm.IsChecked.Value)
            {
                ConfirmOrder cord = new ConfirmOrder();
                if (flagOrder == 1)
                {
                    cord.SetMessage("B", stockID, price, lot, clientID);
                }
                else if (flagOrder == 2)
                {
                    cord.SetMessage("S", stockID, price, lot, clientID);
                }
                bool? hnd = cord.ShowDialog();
                if (!hnd.Value)
                {
                    return result;
                }
            }
            // Each piece is sent separately with the piece count. Buys carry the shown limit text
            // and sells the shown balance text.
            for (int i = 0; i < OrderLot.Length; i++)
            {
                if (OrderLot[i] > 0)
                {
                    if (flagOrder == 1)
                    {
                        App.SendOrder(clientID, "B", stockID, price, OrderLot[i].ToString(), txtLimit.Text, "0", "0", "0", loopperis.ToString(), 0);
                    }
                    else if (flagOrder == 2)
                    {
                        App.SendOrder(clientID, "S", stockID, price, OrderLot[i].ToString(), "0", txtBalance.Text, "0", "0", loopperis.ToString(), 0);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Adds one order to a "lot|count" cell value. An empty value with "200" gives "200|1";
        /// "300|2" plus "200" gives "500|3". A value without "|" returns "", which blanks the cell.
        /// </summary>
        string InsertDumyOrder(String data, string orderLot)
        {
            string result = "";
            if (string.IsNullOrEmpty(data))
            {
                result = orderLot + "|1";
            }
            else
            {
                string[] vals = data.Split('|');
                if (vals.Length < 2) return result;

                string olds = vals[0].ToUpper();
                string oldo = vals[1].ToUpper();
                string resolds = (App.doubletryparse(olds) + App.doubletryparse(orderLot)).ToString("N0");
                string resoldo = (App.doubletryparse(oldo) + 1).ToString("N0");
                result = resolds + "|" + resoldo;
            }
            return result;
        }


        //////////////////////////// draq n drop

        private void Withdraw_Click(object sender, RoutedEventArgs e)
        {
            // Withdraws from the selected ladder row. Rows without own orders are ignored.
            if (theGrid.Items.Count <= 0) return;
            if (theGrid.SelectedIndex < 0) return;
            if (theGrid.SelectedIndex > dtOrderbook.Count) return;

            var data = theGrid.Items[theGrid.SelectedIndex] as DataOrderbook;
            if (data == null) return;
            string IDData = data.OrderID;
            Console.WriteLine("OrderID " + IDData + theGrid.SelectedIndex.ToString());
            if (string.IsNullOrEmpty(IDData)) { Console.WriteLine("NULL OrderID " + IDData + theGrid.SelectedIndex.ToString()); return; }
            // Joined IDs mean several orders at this price. The panel lists them, and
            // BtnConfirm_Click withdraws the one the user picks.
            if (IDData.Contains("|"))
            {
                ShowSameOrderConfrim(data.Price, data.Price, fWithdraw);
            }
            else
            {
                SendWithdrawOrder(IDData);
            }
        }
        private void WithdrawAllBuy_Click(object sender, RoutedEventArgs e)
        {
            SendWithdrawAll("B");
        }
        private void WithdrawAllSell_Click(object sender, RoutedEventArgs e)
        {
            SendWithdrawAll("S");
        }
        /// <summary>
        /// Withdraws every order of the client and stock on one side with status O, P or B. When
        /// the checkbox is on, one confirmation lists their IDs joined with ", ".
        /// </summary>
        private void SendWithdrawAll(string _buySell)
        {
            var found = (TALRANIA.Net.Data.S21DSet.OrderRow[])App.DSetTALRANIA.Order.Select("ClientID = '" + LastClientID + "' and StockID = '" + _stockID + "' and BuySell = '" + _buySell + "' and OrderStatus in ('O','P','B')");
            if (found != null && found.Length > 0)
            {
                if (chkConfirm.IsChecked.Value)
                {
                    string ordds = "";
                    for (int i = 0; i < found.Count(); i++)
                    {
                        if (i == found.Count() - 1)
                        {
                            ordds += found[i].OrderID.ToString();
                        }
                        else
                            ordds += found[i].OrderID.ToString() + ", ";
                    }
                    ConfirmOrder cord = new ConfirmOrder();
                    cord.SetMessage("WD", ordds, "", "", "");
                    bool? hnd = cord.ShowDialog();
                    if (!hnd.Value)
                    {
                        return;
                    }
                }
                for (int i = 0; i < found.Count(); i++)
                {
                    App.SendWithdrawOrder(found[i].OrderID.ToString());
                }
                InsertOrder("WithdrawAll");
            }
        }
        /// <summary>
        /// The confirmation packs stock and ID as "stock#id". InsertOrder runs even when the ID is
        /// not found.
        /// </summary>
        private void SendWithdrawOrder(string OrderID)
        {
            var found = (TALRANIA.Net.Data.S21DSet.OrderRow[])App.DSetTALRANIA.Order.Select("OrderID = '" + OrderID + "'");
            if (found != null && found.Length > 0)
            {
                if (chkConfirm.IsChecked.Value)
                {
                    ConfirmOrder cord = new ConfirmOrder();
                    cord.SetMessage("WD", found[0].StockID + "#" + OrderID, found[0].OrderPrice.ToString(), found[0].OrderLot.ToString(), LastClientID);
                    bool? hnd = cord.ShowDialog();
                    if (!hnd.Value)
                    {
                        return;
                    }
                }
                App.SendWithdrawOrder(OrderID);
            }
            InsertOrder("Withdraw_Click");
        }
        /// <summary>
        /// Moves an order to a new price while keeping its lot, so the no-change check fires only
        /// for a drop at the order's own price. The order's current value is added back to the
        /// headroom before checking.
        /// </summary>
        private void SendOrderAmend(string OrderID, double _priceNew)
        {
            var found = (TALRANIA.Net.Data.S21DSet.OrderRow[])App.DSetTALRANIA.Order.Select("OrderID = '" + OrderID + "'");
            if (found != null && found.Length > 0)
            {
                double PriceOld = found[0].OrderPrice;
                double PriceNew = _priceNew;
                double LotOld = found[0].OrderLot;
                double LotNew = found[0].OrderLot;
                if (PriceNew == 0 || LotNew == 0)
                {
                    ShowMessage("Amend", "Enty Not Valid!!!");
                    return;
                }

                if (PriceOld == PriceNew && LotOld == LotNew)
                {
                    ShowMessage("Amend", "No changes in order price or quantity");
                    return;
                }
                double MaxLimit = 0;
                double MaxBalance = 0;
                if (found[0].BuySell == "B")
                {
                    // Example: an order of 10 lots at 500 with lotSize 100 frees 500,000, so a
                    // limit of 100,000 gives MaxLimit 600,000. A new price of 520 needs 520,000
                    // and passes.
                    double val = (PriceOld * LotOld) * lotSize;
                    double limit = App.doubletryparse(txtLimit.Text);
                    MaxLimit = limit + val;
                    if (MaxLimit <= 0)
                    {
                        ShowMessage("Amend", "Client no limit");
                        return;
                    }
                    if (!NoApprove && (PriceNew * LotNew) * lotSize > MaxLimit)
                    {
                        ShowMessage("Amend", "Over Limit, Order Canceled!");
                        return;
                    }
                }
                else if (found[0].BuySell == "S")
                {
                    // For sells, the order's own lots are added back to the balance. There is no
                    // NoApprove bypass on this side.
                    MaxBalance = App.doubletryparse(txtBalance.Text) + LotOld;
                    if (MaxBalance <= 0)
                    {
                        ShowMessage("Amend", "Client no balance");
                        return;
                    }
                    if (LotNew > MaxBalance)
                    {
                        ShowMessage("Amend", "Short sell, Order Canceled!");
                        return;
                    }
                }
                if (chkConfirm.IsChecked.Value)
                {
                    ConfirmOrder cord = new ConfirmOrder();
                    if (found[0].BuySell == "B")
                    {
                        cord.SetMessage("AB", found[0].StockID, PriceNew.ToString(), LotNew.ToString(), LastClientID);
                    }
                    else if (found[0].BuySell == "S")
                    {
                        cord.SetMessage("AS", found[0].StockID, PriceNew.ToString(), LotNew.ToString(), LastClientID);
                    }
                    bool? hnd = cord.ShowDialog();
                    if (!hnd.Value)
                    {
                        return;
                    }
                }
                // The side not used keeps its MaxLimit or MaxBalance at 0.
                App.SendAmendOrder(OrderID, PriceNew.ToString(), LotNew.ToString(), MaxLimit.ToString(), MaxBalance.ToString(), 0, false);
                InsertOrder("CheckOrderAmend");
            }
        }
        /// <summary>
        /// Selecting a ladder row copies its price into txtPrice, which recomputes the maximum
        /// lots.
        /// </summary>
        private void theGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (theGrid.Items.Count <= 0) return;
            if (theGrid.SelectedIndex < 0) return;
            if (theGrid.SelectedIndex > dtOrderbook.Count) return;

            var data = theGrid.Items[theGrid.SelectedIndex] as DataOrderbook;
            if (data == null) return;
            if (data.Price <= 0) return;
            txtPrice.Text = data.Price.ToString("N0");
        }
        /// <summary>
        /// Records the pressed row (found by pointer position) and display column before the
        /// double-click return, so both drag and drop use them. A single press on a row with own
        /// orders starts a move drag. DoDragDrop blocks until the drag ends, and DataGridCell_Drop
        /// runs within it.
        /// </summary>
        private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (theGrid.SelectedIndex < 0) return;
            LastRowIndex = GetCurrentRowIndex(e.GetPosition);
            if (LastRowIndex < 0) { Console.WriteLine(LastRowIndex.ToString() + " < 0"); return; }
            var cell = sender as DataGridCell;
            if (cell == null) { Console.WriteLine("cell == null"); return; }
            LastCollIndex = cell.Column.DisplayIndex;
            if (e.ClickCount == 2) return;

            var data = theGrid.Items[LastRowIndex] as DataOrderbook;
            if (data == null) return;
            if (string.IsNullOrEmpty(data.OrderID)) { Console.WriteLine("tidak ada yang di select"); return; }

            theGrid.SelectedIndex = LastRowIndex;
            DragDropEffects allowedEffects = DragDropEffects.Move;
            if (DragDrop.DoDragDrop(theGrid, data, allowedEffects) != DragDropEffects.None)
            {
                theGrid.SelectedItem = data;
            }
        }
        /// <summary>
        /// Amends only when the drop lands in the same column but on another row, and only in the
        /// Buy (1) or Sell (5) column; the new price is the target row's price. The target column
        /// is the cell's index in its cells panel, compared with the display index stored at the
        /// press. A single own order is amended directly; joined IDs open the confirmation panel.
        /// </summary>
        private void DataGridCell_Drop(object sender, DragEventArgs e)
        {
            Console.WriteLine("drop");
            if (LastRowIndex < 0) return;
            if (LastCollIndex < 0) return;
            if (theGrid.Items.Count <= 0) return;
            int NewRowindex = GetCurrentRowIndex(e.GetPosition);
            if (NewRowindex < 0) { Console.WriteLine(NewRowindex.ToString() + " < 0"); return; }
            if (NewRowindex > dtOrderbook.Count) { Console.WriteLine("NewRowindex > dtOrderbook.Count"); return; }

            var cell = sender as DataGridCell;
            var cellsPanel = FindVisualParent<DataGridCellsPanel>(cell);
            if (cell == null) { Console.WriteLine("cell == null"); return; }
            int collIndex = cellsPanel.Children.IndexOf(cell);
            if (collIndex == LastCollIndex && NewRowindex == LastRowIndex) { Console.WriteLine("tidak ada order berubah"); return; }

            if (collIndex == LastCollIndex && NewRowindex != LastRowIndex)
            {
                var oldData = theGrid.Items[LastRowIndex] as DataOrderbook;
                if (oldData == null) return;
                var newData = theGrid.Items[NewRowindex] as DataOrderbook;
                if (newData == null) return;
                string oldId = oldData.OrderID;
                double newPrice = newData.Price;
                if (collIndex == 1 || collIndex == 5)
                {
                    if (oldId.Contains('|'))
                    {
                        ShowSameOrderConfrim(oldData.Price, newPrice, fAmend);
                    }
                    else
                    {
                        SendOrderAmend(oldId, newPrice);
                    }
                }
            }
            theGrid.SelectedItem = NewRowindex;

            // Clearing the markers makes any later drop without a fresh press fail the guards at
            // the top.
            LastCollIndex = -1;
            LastRowIndex = -1;
        }
        //check whether the mouse is over the target row
        private bool GetMouseTargetRow(Visual theTarget, GetPosition position)
        {
            // Bounds and point are both in the row's own coordinates, so the test needs no
            // transform.
            Rect rect = VisualTreeHelper.GetDescendantBounds(theTarget);
            Point point = position((IInputElement)theTarget);
            return rect.Contains(point);
        }
        //get a row from the datagrid based on the its index
        private DataGridRow GetRowItem(int index)
        {
            // Returns null until the containers are generated. Rows that have not been realized
            // also yield null, and GetCurrentRowIndex skips them.
            if (theGrid.ItemContainerGenerator.Status != System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
                return null;
            return theGrid.ItemContainerGenerator.ContainerFromIndex(index) as DataGridRow;
        }

        /// <summary>
        /// Scans rows in order and returns the first whose bounds contain the pointer, or -1 when
        /// none does.
        /// </summary>
        int GetCurrentRowIndex(GetPosition pos)
        {
            int curIndex = -1;
            for (int i = 0; i < theGrid.Items.Count; i++)
            {
                DataGridRow itm = GetRowItem(i);
                if ((itm != null) && GetMouseTargetRow(itm, pos))
                {
                    curIndex = i;
                    break;
                }
            }
            return curIndex;
        }

        /// <summary>
        /// Walks up recursively and returns the nearest ancestor of type T, or null at the root.
        /// </summary>
        static T FindVisualParent<T>(DependencyObject dependencyObject) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(dependencyObject);
            if (parent == null) return null;

            var parentT = parent as T;
            if (parentT == null) parentT = FindVisualParent<T>(parent);

            return parentT;
        }

        /// <summary>
        /// Orders listed in the same-price panel. ShowSameOrderConfrim refills it and
        /// CloseSameOrderConfrim empties it.
        /// </summary>
        ObservableCollection<DataConfirm> ConfirmOrderDouble = new ObservableCollection<DataConfirm>();

        /// <summary>
        /// One candidate order, carrying the action flag (fAmend or fWithdraw) and target price the
        /// confirm button uses. Selected marks the single chosen row.
        /// </summary>
        public class DataConfirm
        {
            public bool Selected { get; set; }
            public double OrderPrice { get; set; }
            public string BuySell { get; set; }
            public string OrderID { get; set; }
            public double OrderLot { get; set; }
            public double FlagOrder { get; set; }
            public double OrderNewPrice { get; set; }
        }
        /// <summary>
        /// Lists the client's O, P and B orders for the stock at oldPrice on both sides, each
        /// tagged with the action and the new price. The price is matched through its string form
        /// in the filter. Withdraw passes the same price twice.
        /// </summary>
        void ShowSameOrderConfrim(double oldPrice, double newPrice, int FlagOrder)
        {
            pnlConfim.Visibility = System.Windows.Visibility.Visible;
            theGridConfirm.SelectedIndex = -1;
            tbCOnfim.Text = "No data select";
            ConfirmOrderDouble.Clear();
            var ord = (TALRANIA.Net.Data.S21DSet.OrderRow[])App.DSetTALRANIA.Order.Select("ClientID = '" + LastClientID + "' and StockID = '" + _stockID + "' and OrderPrice = '" + oldPrice.ToString() + "' and OrderStatus in ('O','P','B')");
            if (ord != null && ord.Length > 0)
            {
                for (int i = 0; i < ord.Count(); i++)
                {
                    DataConfirm dt = new DataConfirm();
                    dt.Selected = false;
                    dt.OrderID = ord[i].OrderID.ToString();
                    dt.OrderPrice = ord[i].OrderPrice;
                    dt.OrderLot = ord[i].OrderLot;
                    dt.BuySell = ord[i].BuySell;

                    dt.OrderNewPrice = newPrice;
                    dt.FlagOrder = FlagOrder;
                    ConfirmOrderDouble.Add(dt);
                }
            }
            theGridConfirm.ItemsSource = ConfirmOrderDouble;
        }
        void CloseSameOrderConfrim()
        {
            // Returns at once when the panel is already collapsed.
            if (pnlConfim.Visibility == System.Windows.Visibility.Collapsed) return;
            pnlConfim.Visibility = System.Windows.Visibility.Collapsed;
            ConfirmOrderDouble.Clear();
        }
        private void bgBlur_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseSameOrderConfrim();
        }
        /// <summary>
        /// Clears every Selected flag before setting one, keeping at most one marked so
        /// SingleOrDefault in BtnConfirm_Click never sees two.
        /// </summary>
        private void theGridConfirm_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (theGridConfirm.SelectedIndex < 0) return;
            foreach (var d in ConfirmOrderDouble) { d.Selected = false; };
            var data = theGridConfirm.Items[theGridConfirm.SelectedIndex] as DataConfirm;
            if (data == null) return;
            data.Selected = true;
            tbCOnfim.Text = "OrderID = " + data.OrderID;
            theGridConfirm.Items.Refresh();
        }
        /// <summary>
        /// Action codes stored in DataConfirm.FlagOrder and compared in BtnConfirm_Click.
        /// </summary>
        const int fAmend = 3;
        const int fWithdraw = 4;
        /// <summary>
        /// Runs the stored action for the one selected order and closes the panel. With nothing
        /// selected it returns and leaves the panel open.
        /// </summary>
        private void BtnConfirm_Click(object sender, RoutedEventArgs e)
        {
            var data = ConfirmOrderDouble.SingleOrDefault(x => x.Selected == true);
            if (data == null) return;
            if (data.FlagOrder == fAmend)
            {
                SendOrderAmend(data.OrderID, data.OrderNewPrice);
            }
            else if (data.FlagOrder == fWithdraw)
            {
                SendWithdrawOrder(data.OrderID);
            }
            CloseSameOrderConfrim();
        }
        /// <summary>
        /// Hides the stock picker and its label; the stock can still be set through StockID.
        /// </summary>
        public void HideComboBox()
        {
            cboStockID.Visibility = Visibility.Hidden;
            tbStock.Visibility = Visibility.Collapsed;
        }
    }
}
