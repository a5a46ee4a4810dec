/*
 * Shows one stock in a WPF control: its quote, an order book grid built from bid and offer rows,
 * the ARB and ARA prices, tabbed detail panels and two embedded web charts. Picking a stock in the
 * autocomplete box drops interest in the previous one, clears the display, asks for the order
 * book, then fills the quote, the price limits, the active tab and both charts. The quote and
 * best-quote handlers are attached on Loaded and detached on Unloaded, and they ignore any code
 * other than _stockID. The best-quote handler rebuilds dtBid and dtOffer from OrderBook rows, then
 * pairs them by index into dtOrderbook, which is bound to the grid.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TALRANIA.Net.Data;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for StockDetailLayout.xaml
    /// </summary>
    public partial class StockDetailLayout : UserControl
    {
        /// <summary>
        /// Starts empty, so the first selection skips the deinteresting step, and Request does
        /// nothing until a stock is chosen.
        /// </summary>
        private string _stockID = "";
        public static string BidChange = "";
        public static string OffChange = "";

        /// <summary>
        /// dtBid and dtOffer hold the current snapshot's levels in OrderBook row order. dtOrderbook
        /// also acts as the previous snapshot for GetOldLot, because it is rebuilt only after the
        /// new levels have read their old lots.
        /// </summary>
        private ObservableCollection<DataBid> dtBid = new ObservableCollection<DataBid>();
        private ObservableCollection<DataOffer> dtOffer = new ObservableCollection<DataOffer>();
        private ObservableCollection<DataOrderbook> dtOrderbook = new ObservableCollection<DataOrderbook>();

        public StockDetailLayout()
        {
            InitializeComponent();
            // Disposes the two web views when the application's dispatcher shuts down.
            Dispatcher.ShutdownStarted += Dispatcher_ShutdownStarted;

            // Without the dataset, the combo gets no items and UserControl_Loaded returns early,
            // so the control stays empty.
            if (App.DSetTALRANIA == null) return;
            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;

            // Paired with the removals in UserControl_Unloaded, so each load adds exactly one
            // handler of each kind.
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.OnBestQuoteDataChanged += DSetTALRANIA_OnBestQuoteDataChanged;

            // Falls back to the default stock only when the box is empty, so a StockID set before
            // loading is kept.
            if (String.IsNullOrEmpty(cboStock.Text))
                cboStock.Text = App.StockDefault;

            cboStock.Focus();

            TradeDone.HideComboBox();
            TimeTrade.HideComboBox();
            StockHistory.HideComboBox();
            NetBroker.HideComboBox();
            News.HideComboBox();
            CompanyProfile.HideComboBox();
            IncomeStatement.HideComboBox();
            NetBuySell.HideComboBox();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA is null) return;
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
            App.DSetTALRANIA.OnBestQuoteDataChanged -= DSetTALRANIA_OnBestQuoteDataChanged;
        }

        private void Dispatcher_ShutdownStarted(object sender, EventArgs e)
        {
            // Disposes only a view whose CoreWebView2 was created.
            if (wbViewHistorical is not null && wbViewHistorical.CoreWebView2 is not null)
                wbViewHistorical.Dispose();


            if (wbViewIntrday is not null && wbViewIntrday.CoreWebView2 is not null)
                wbViewIntrday.Dispose();
        }

        public string StockID
        {
            get { return _stockID; }
            set
            {
                // Null or empty values are ignored, so this setter cannot clear the current stock.
                if (String.IsNullOrEmpty(value)) return;
                
                cboStock.Text = value;
                _stockID = value;
            }
        }

        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0) return;

            var stockID = e.Code;
            // Choosing the stock that is already shown sends no new requests.
            if (stockID == _stockID) return;

            // Deinteresting old stock
            if (!String.IsNullOrEmpty(_stockID))
            {
                App.DeinterestingIndexStock(_stockID);
                // Blocks the calling thread for 100 ms after dropping the old stock, before any
                // request for the new one is sent.
                System.Threading.Thread.Sleep(100);
            }

            // Request the new one
            _stockID = stockID;
            // Clearing first matters because DisplayQuote writes nothing when no quote row exists,
            // and old values would otherwise stay on screen.
            ClearData();
            DisplayQuote();

            // The order book arrives later through DSetTALRANIA_OnBestQuoteDataChanged, which
            // fills the grid.
            App.RequestOrderbook(_stockID);
            DisplayIndex();
            Request();

            RequestHistoroical();
            RequestIntraday();

            // Passes this control's Uid so listeners can tell which instance changed stock.
            App.OnStockIDChangeInvoke(_stockID, this.Uid);
        }

        /**
         * Used to clear the order book data and reset the textbox values.
         */
        private void ClearData()
        {
            dtBid.Clear();
            dtOffer.Clear();
            dtOrderbook.Clear();

            txtChgData.Text = "0(0.00 %)";
            txtClose.Text = "0";
            txtHigh.Text = "0";
            txtLastPrice.Text = "0";
            txtLow.Text = "0";
            txtOpen.Text = "0";
        }

        /// <summary>
        /// One bid level, with count, lot and price held as N0-formatted strings. BidLot_Old is the
        /// lot found at the same price in the previous grid.
        /// </summary>
        public class DataBid
        {
            public string BidFreq { get; set; } //Number
            public string BidLot { get; set; } //lot
            public string BidPrice { get; set; } //price

            public double BidLot_Old { get; set; }
        }

        public class DataOffer
        {
            public string OffPrice { get; set; } //price
            public string OffLot { get; set; } //lot
            public string OffFreq { get; set; } //Number

            public double OffLot_Old { get; set; }
        }

        /// <summary>
        /// One grid row pairing the i-th bid level with the i-th offer level. When one side has
        /// fewer levels, that side's strings stay null in the extra rows.
        /// </summary>
        public class DataOrderbook
        {
            public string BidFreq { get; set; } //Number
            public string BidLot { get; set; } //lot
            public string BidPrice { get; set; } //price

            public string OffPrice { get; set; }
            public string OffLot { get; set; }
            public string OffFreq { get; set; }

            public double BidLot_Old { get; set; }
            public double OffLot_Old { get; set; }

            /// <summary>
            /// Parses the formatted lot string back to a number for the change columns.
            /// </summary>
            public double BidLot_Int { get { return App.doubletryparse(BidLot); } }
            public double OffLot_Int { get { return App.doubletryparse(OffLot); } }

            /// <summary>
            /// Each bar is this level's share, in percent, of its side's total lot.
            /// </summary>
            public double BidLotBar { get; set; }
            public double OffLotBar { get; set; }

            /// <summary>
            /// Example: old lot 1,000 and lot now 1,500 gives "500"; lot now 800 gives "-200". An
            /// old lot of 0 means the price had no level before, and no change is shown.
            /// </summary>
            public string BidLotChg
            {
                get
                {
                    if (BidLot_Old == 0) return "";
                    double chg = BidLot_Int - BidLot_Old;
                    if (chg == 0) return "";
                    return chg.ToString("N0");
                }
            }

            public string OffLotChg
            {
                get
                {
                    if (OffLot_Old == 0) return "";
                    double chg = OffLot_Int - OffLot_Old;
                    if (chg == 0) return "";
                    return chg.ToString("N0");
                }
            }

            /// <summary>
            /// Stays yellow when the price equals the close price.
            /// </summary>
            public string BidColor { get; set; } = "Yellow";

            public string OffColor { get; set; } = "Yellow";
        }

        /// <summary>
        /// Scans the previous grid rows in order and returns the lot at the first row whose bid or
        /// offer price equals price, checking the bid side of each row first. Returns 0 when no row
        /// matches.
        /// </summary>
        private double GetOldLot(double price)
        {
            double nr = 0;
            foreach (var dt in dtOrderbook)
            {
                if (App.doubletryparse(dt.BidPrice) == price)
                    return dt.BidLot_Int;
                else if (App.doubletryparse(dt.OffPrice) == price)
                    return dt.OffLot_Int;
            }
            return nr;
        }

        private void DSetTALRANIA_OnBestQuoteDataChanged(object sender, TALRANIA.Net.Data.BestQuoteEventArgs e)
        {
            // Updates for other stocks are ignored.
            if (e.Code != _stockID) return;

            dtBid.Clear();
            dtOffer.Clear();

            if (App.DSetTALRANIA is null) return;

            // Single quotes in the code are doubled to escape them inside the filter's string
            // literal. If the returned array is not an OrderBookRow array, the as cast yields null
            // and the grid is cleared.
            var rows = App.DSetTALRANIA.OrderBook.Select("StockCode='" + (_stockID ?? "").Replace("'", "''") + "'") as TALRANIA.Net.Data.S21DSet.OrderBookRow[];
            if (rows is null || rows.Length == 0) { dtOrderbook.Clear(); return; }

            double BidLotTotal = 0;
            double OffLotTotal = 0;

            foreach (var row in rows)
            {
                var OrderNumber = App.doubletryparse(row.Number);
                var lot = App.doubletryparse(row.Lot);
                var price = App.doubletryparse(row.Price);

                // Rows with a zero count, lot or price are skipped and add nothing to the side
                // totals.
                if (OrderNumber == 0 || lot == 0 || price == 0) continue;

                // Rows with any BuySell value other than "B" or "S" are dropped.
                if (row.BuySell == "B")
                {
                    var data = new DataBid();
                    data.BidFreq = OrderNumber.ToString("N0");
                    data.BidLot = lot.ToString("N0");
                    data.BidPrice = price.ToString("N0");
                    // Must run before dtOrderbook is cleared below, because GetOldLot reads the
                    // previous snapshot from it.
                    data.BidLot_Old = GetOldLot(price);

                    dtBid.Add(data);
                    BidLotTotal += lot;
                }
                else if (row.BuySell == "S")
                {
                    var data = new DataOffer();
                    data.OffFreq = OrderNumber.ToString("N0");
                    data.OffLot = lot.ToString("N0");
                    data.OffPrice = price.ToString("N0");
                    data.OffLot_Old = GetOldLot(price);

                    dtOffer.Add(data);
                    OffLotTotal += lot;
                }

            }

            // Cleared only now, after every new level has read its old lot.
            dtOrderbook.Clear();

            double ClosePrice = App.DSetTALRANIA.GetClosePrice(_stockID);
            // The grid gets as many rows as the longer side. For example, 5 bids and 3 offers give
            // 5 rows, and the last two have no offer side.
            var ColumnCount = dtBid.Count > dtOffer.Count ? dtBid.Count : dtOffer.Count;
            for (int i = 0; i < ColumnCount; i++)
            {
                var dt = new DataOrderbook();
                if (i < dtBid.Count)
                {
                    dt.BidFreq = dtBid[i].BidFreq;
                    dt.BidLot = dtBid[i].BidLot;
                    dt.BidPrice = dtBid[i].BidPrice;
                    dt.BidLot_Old = dtBid[i].BidLot_Old;

                    if (BidLotTotal > 0)
                    {
                        // Example: a lot of 200 with a bid total of 1,000 gives a bar of 20.
                        var BidLot = App.doubletryparse(dtBid[i].BidLot) / BidLotTotal * 100;
                        Console.WriteLine(BidLot.ToString());
                        dt.BidLotBar = BidLot;
                    }

                    // Red below the close price, lime above it, and the default yellow when equal.
                    if (App.doubletryparse(dt.BidPrice) < ClosePrice)
                        dt.BidColor = "Red";
                    else if (App.doubletryparse(dt.BidPrice) > ClosePrice)
                        dt.BidColor = "Lime";
                }

                if (i < dtOffer.Count)
                {
                    dt.OffFreq = dtOffer[i].OffFreq;
                    dt.OffLot = dtOffer[i].OffLot;
                    dt.OffPrice = dtOffer[i].OffPrice;
                    dt.OffLot_Old = dtOffer[i].OffLot_Old;

                    if (OffLotTotal > 0)
                    {
                        var OffLot = App.doubletryparse(dtOffer[i].OffLot) / OffLotTotal * 100;
                        dt.OffLotBar = OffLot;
                    }

                    if (App.doubletryparse(dt.OffPrice) < ClosePrice)
                        dt.OffColor = "Red";
                    else if (App.doubletryparse(dt.OffPrice) > ClosePrice)
                        dt.OffColor = "Lime";
                }
                dtOrderbook.Add(dt);
            }
            // The same collection is assigned again on every update.
            theGrid.ItemsSource = dtOrderbook;
        }

        private void DSetTALRANIA_OnQuoteDataChanged(object sender, TALRANIA.Net.Data.QuoteDataEventArgs e)
        {
            // Refreshes only when the changed codes include the shown stock.
            if (!e.CodeList.Contains(_stockID)) return;
            DisplayQuote();
        }

        private void DisplayQuote()
        {
            var row = App.DSetTALRANIA.Quote.FindByCode(_stockID);

            if (row is not null)
            {
                if (!String.IsNullOrEmpty(row.TOPTOV))
                {
                    // The field is split on '-', with the first part read as the price and the
                    // second as the volume. Example: "1500-20000" shows 1,500 and a formatted
                    // 20,000. When both parse to 0, the earlier values are kept.
                    var topTov = row.TOPTOV.Split('-');
                    if (topTov.Length > 1)
                    {
                        var pri = App.doubletryparse(topTov[0]);
                        var vol = App.doubletryparse(topTov[1]);
                        if (pri + vol > 0)
                        {
                            txtIEP.Text = pri.ToString("N0");
                            txtIEV.Text = App.FormatNumber(vol);
                            txtIEV.ToolTip = vol.ToString("N0");
                        }
                    }
                }

                // Percent change relative to the close price. Example: a change of 50 on a close
                // of 1,000 gives 5.00. With no close price it stays 0.
                double PriceChc = 0;
                if (row.ClosePrice > 0)
                    PriceChc = (row.PriceChange / row.ClosePrice) * 100;

                txtChgData.Text = row.PriceChange.ToString("N0") + " (" + PriceChc.ToString("N2") + "%) ";
                txtChgData.ToolTip = "Change";

                txtClose.Text = row.ClosePrice.ToString("N0");
                txtHigh.Text = row.HighTradedPrice.ToString("N0");
                txtLow.Text = row.LowTradePrice.ToString("N0");
                txtOpen.Text = row.OpenPrice.ToString("N0");
                txtVal.Text = App.FormatNumber(row.TradableValue);
                txtVal.ToolTip = row.TradableValue.ToString("N0");
                txtVol.Text = App.FormatNumber(row.TradableVolume);
                txtVol.ToolTip = row.TradableVolume.ToString("N0");

                txtLastPrice.Text = row.LastTradedPrice.ToString("N0");
                // Shows the close price when there is no last traded price yet.
                if (row.LastTradedPrice <= 0)
                    txtLastPrice.Text = row.ClosePrice.ToString("N0");

                txtLastPrice.ToolTip = "Last";

                // The change and last price are coloured by the sign of the change, while the
                // high, low and open are coloured against the close.
                TextBlockSetColor(txtChgData, row.PriceChange, 0);
                TextBlockSetColor(txtLastPrice, row.PriceChange, 0);
                TextBlockSetColor(txtHigh, row.HighTradedPrice, row.ClosePrice);
                TextBlockSetColor(txtLow, row.LowTradePrice, row.ClosePrice);
                TextBlockSetColor(txtOpen, row.OpenPrice, row.ClosePrice);
            }
        }

        /// <summary>
        /// Shows the stock's note and fills the ARB and ARA boxes from the close price.
        /// </summary>
        private void DisplayIndex()
        {
            tbNofitikasi.Text = "";
            String remarks2 = "";

            var row = App.DSetTALRANIA.Stock.FindByStockID(_stockID);
            if (row is not null)
            {
                remarks2 = row.Remarks2;
                if (!String.IsNullOrEmpty(row.Notifikasi)) {
                    tbNofitikasi.Text = "Note: " + row.Notifikasi;
                }
                // Pipe characters in the detail text become spaces for the tooltip.
                tbNofitikasi.ToolTip = row.NotifikasiDetail.Trim().Replace('|', ' ');
            }

            var closePrice = App.DSetTALRANIA.GetClosePrice(_stockID);
            // The flag is set when the entries read from Remarks2 include "ABX". It changes how
            // App works out both limit prices.
            var isEXcp = Remarks2.GetIndex(remarks2).Contains("ABX");
            var priceARB = App.GetPriceARB(closePrice, isEXcp);
            var priceARA = App.GetPriceARA(closePrice, isEXcp);

            txtLowBidPrice.Text = priceARB.ToString("N0");
            txtHighOfferPrice.Text = priceARA.ToString("N0");

            TextBlockSetColor(txtLowBidPrice, priceARB, closePrice);
            TextBlockSetColor(txtHighOfferPrice, priceARA, closePrice);
        }

        /// <summary>
        /// Three-way colour: down below close, up above it, equal otherwise.
        /// </summary>
        private void TextBlockSetColor(TextBlock tb, double price, double close)
        {
            if (price < close)
            {
                tb.Foreground = ThemeManager.PriceDownColor;
            }
            else if (price > close)
            {
                tb.Foreground = ThemeManager.PriceUpColor;
            }
            else
            {
                tb.Foreground = ThemeManager.PriceEqualColor;
            }
        }

        #region EVENT

        /// <summary>
        /// The manual request button re-sends the stock to the panel of the active tab.
        /// </summary>
        private void RequestClick(object sender, RoutedEventArgs e)
        {
            Request();
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Request();
        }

        #endregion

        #region FUNCTION
        /// <summary>
        /// Only the panel of the selected tab receives the stock, so hidden panels load only when
        /// their tab is chosen. TabControl_SelectionChanged calls this again on every tab switch.
        /// </summary>
        private void Request()
        {
            if (String.IsNullOrEmpty(_stockID)) return;

            if (TabInfo.SelectedIndex < 0) return;

            // The case numbers must follow the order of the tabs in TabInfo.
            switch (TabInfo.SelectedIndex)
            {
                case 0: // Transactions
                    TradeDone.StockID = _stockID;
                    break;
                case 1: // Time&Trades
                    TimeTrade.StockID = _stockID;
                    break;
                case 2: // Stock History
                    StockHistory.StockID = _stockID;
                    break;
                case 3: // Net Broker
                    NetBroker.StockID = _stockID;
                    break;
                case 4: // News
                    News.StockID = _stockID;
                    break;
                case 5: // Company Porfile
                    CompanyProfile.StockID = _stockID;
                    break;
                case 6: // Income Statement
                    IncomeStatement.StockID = _stockID;
                    break;
                case 7: // Net Buy Sell - All Broker
                    NetBuySell.StockID = _stockID;
                    break;
            }
        }
        #endregion

        /// <summary>
        /// Loads the historical chart page for the current stock and user. On the first call the
        /// view is still initialising, so the Source set here drives navigation. Later calls, with
        /// CoreWebView2 present, also navigate directly.
        /// </summary>
        public void RequestHistoroical()
        {
            string url = Intraday.Url + "/HTML_EMBED/All/historical.html?StockID=" + _stockID + "&UserID=" + App.DSetTALRANIA.LoginData.UserId;
            if (String.IsNullOrEmpty(url)) return;

            wbViewHistorical.Source = new Uri(url);
            // Not awaited, so CoreWebView2 may still be null on the next line.
            wbViewHistorical.EnsureCoreWebView2Async();

            if (wbViewHistorical != null && wbViewHistorical.CoreWebView2 != null)
                try
                {
                    // Any exception from navigation is swallowed, and the chart keeps its last
                    // page.
                    wbViewHistorical.CoreWebView2.Navigate(url);
                }
                catch { }
        }
        /// <summary>
        /// Same steps as RequestHistoroical, for the intraday chart page in the second view.
        /// </summary>
        public void RequestIntraday()
        {
            string url = Intraday.Url + "/HTML_EMBED/All/intraday.html?StockID=" + _stockID + "&UserID=" + App.DSetTALRANIA.LoginData.UserId;
            if (String.IsNullOrEmpty(url)) return;
            wbViewIntrday.Source = new Uri(url);

            wbViewIntrday.EnsureCoreWebView2Async();

            if (wbViewIntrday != null && wbViewIntrday.CoreWebView2 != null)
                try
                {
                    wbViewIntrday.CoreWebView2.Navigate(url);
                }
                catch { }
        }

        private void CellClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
    }
}
