/*
 * Shows a live order book and price summary for one stock on one board, with data read from Redis.
 * Choosing a stock or board calls GetData, which clears the display and starts GetRedisData.
 * GetRedisData reads four keys for the stock (price, bid levels, offer levels and the
 * average-price figures) on a background worker, then subscribes to the same keys, so later
 * updates go through the same parsers. The parsers split pipe-delimited strings and update the
 * controls through the Dispatcher. ClosePrice is shared state: each price update sets it, and the
 * book rows, the average and the summary colours are compared against it. Clicking a bid or offer
 * cell sends that row's price to the main window's order functions.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TALRANIA.Net.Wpf
{
    public partial class OrderBookRedis : UserControl
    {
        /// <summary>
        /// One price level of the book. Every value is a string already formatted with "N0" for
        /// display, and Color keeps Yellow unless the price differs from ClosePrice.
        /// </summary>
        public class DataRow
        {
            public String Freq { get; set; }
            public string Lot { get; set; }
            public String Price { get; set; }
            public String Color { get; set; } = "Yellow";
        }
        /// <summary>
        /// Previous close from the latest price message, starting at 0. Book rows and the average
        /// are coloured by comparing against it, so price data should arrive before book data.
        /// </summary>
        private double ClosePrice = 0;
        /// <summary>
        /// Redis connection created on the first GetRedisData call and reused for every later
        /// stock.
        /// </summary>
        private Redis rd;

        /// <summary>
        /// Collections bound to the bid and offer grids. ConsumeData replaces them with new
        /// collections instead of editing them in place.
        /// </summary>
        ObservableCollection<DataRow> dtBid = new ObservableCollection<DataRow>();
        ObservableCollection<DataRow> dtOffer = new ObservableCollection<DataRow>();
        /// <summary>
        /// Last stock and board requested; GetData uses them to skip repeat requests. For boards
        /// other than RG, lastStockId holds the stock ID with the board appended.
        /// </summary>
        string lastStockId = "";
        string lastBoard = "";
        /// <summary>
        /// True while the stock combo box has keyboard focus. It is set in GotFocus and cleared in
        /// LostFocus.
        /// </summary>
        private bool cboStockfocus = false;

        /// <summary>
        /// Mouse position and horizontal offset recorded when a drag-scroll of scrollViewer starts.
        /// </summary>
        Point scrollMousePoint = new Point();
        double hOff = 1;

        public OrderBookRedis()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A key press while the stock box is not focused moves focus to it, so typing a symbol
        /// needs no click first.
        /// </summary>
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            if (cboStockfocus && e.Key == Key.Return)
            {
                cboStock.Focus();
            }

            if (cboStockfocus)
                return;

            cboStock.Focus();
        }

        /// <summary>
        /// Compact mode: hides the stock and board selectors and the footer, and enlarges the stock
        /// ID and last price.
        /// </summary>
        public void HideComboBox()
        {
            GridCboStock.Visibility = Visibility.Collapsed;
            GridFooter.Visibility = Visibility.Collapsed;
            txtStockID.FontSize = 18;
            txtLastPrice.FontSize = 18;
        }

        /// <summary>
        /// Binds the selectors to the Board and Stock tables in App.DSetTALRANIA. If that data set
        /// is null, the combos stay unbound.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null)
                return;
            cboBoard.ItemsSource = App.DSetTALRANIA.Board;
            cboBoard.DisplayMemberPath = "BoardID";
            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
            cboStock.DisplayMemberPath = "StockID";
        }
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Parses "last|open|high|low|close". Any other field count is ignored. For example,
        /// "1000|990|1010|980|950" gives a change of 50 and 5.26%.
        /// </summary>
        void ConsumePriceData(string price)
        {
            String[] pxs = price.Split('|');
            if (pxs.Length == 5)
            {
                double LastTradedPrice = App.doubletryparse(pxs[0].ToString());
                double OpenPrice = App.doubletryparse(pxs[1].ToString());
                double HighTradedPrice = App.doubletryparse(pxs[2].ToString());
                double LowTradePrice = App.doubletryparse(pxs[3].ToString());
                ClosePrice = App.doubletryparse(pxs[4].ToString());
                double PercentChg = 0.0d;
                // The change is measured against the previous close. The percentage stays 0 when
                // close is 0, which avoids dividing by zero.
                double PriceChange = LastTradedPrice - ClosePrice;
                if (ClosePrice > 0)
                    PercentChg = (PriceChange / ClosePrice) * 100d;
                // Invoke runs the update on the control's thread, because this method is also
                // called from the BackgroundWorker's DoWork thread.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        txtChg.Text = PriceChange.ToString("N0") + "(" + PercentChg.ToString("N2") + "%)";
                        txtClose.Text = ClosePrice.ToString("N0");
                        txtHigh.Text = HighTradedPrice.ToString("N0");
                        txtLow.Text = LowTradePrice.ToString("N0");
                        txtOpen.Text = OpenPrice.ToString("N0");
                        txtLastPrice.Text = LastTradedPrice.ToString("N0");
                        // With no trade yet (last price 0 or below), the close is shown as the
                        // last price.
                        if (LastTradedPrice <= 0)
                        {
                            txtLastPrice.Text = ClosePrice.ToString("N0");
                        }
                        // Change and last price are coloured by the sign of the change. Open, high
                        // and low are coloured against the close.
                        TextBlockSetColor(txtChg, PriceChange, 0);
                        TextBlockSetColor(txtLastPrice, PriceChange, 0);
                        TextBlockSetColor(txtHigh, HighTradedPrice, ClosePrice);
                        TextBlockSetColor(txtLow, LowTradePrice, ClosePrice);
                        TextBlockSetColor(txtOpen, OpenPrice, ClosePrice);

                        // The stock's Remarks2 field is prefixed with ":" before the Remarks2
                        // helpers read index names and flags from it. The stock is looked up by
                        // the combo box text.
                        string rm2 = "";
                        TALRANIA.Net.Data.S21DSet.StockRow stockRow = App.DSetTALRANIA.Stock.FindByStockID(cboStock.Text);
                        if (stockRow != null)
                        {
                            rm2 = ":" + stockRow.Remarks2;
                        }
                        string theindex = TALRANIA.Net.Data.Remarks2.GetIndex(rm2);
                        string theMarginFlag = TALRANIA.Net.Data.Remarks2.GetMarginFlag(rm2);
                        if (theMarginFlag == "1")
                            theindex += "|Margin";
                        string thePreOpFlag = TALRANIA.Net.Data.Remarks2.GetPreOpFlag(rm2);
                        if (thePreOpFlag == "1")
                            theindex += "|Pre Open";
                        // Index names are split on "|". The tag panel is cleared and rebuilt on
                        // every price message, and empty segments produce no tag.
                        string[] listIndex = theindex.Split('|');
                        stPanel.Children.Clear();
                        foreach (String l in listIndex)
                        {
                            if (l.Length > 0)
                                AddStackPanelTextBlock(" " + l + " ");
                        }
                        // Special-notation remarks are added after the index tags, with a red
                        // background.
                        string theNotasiKhusus = TALRANIA.Net.Data.Remarks2.GetNotasiKhusus(rm2);

                        if (theNotasiKhusus.Length > 0)
                        {
                            theindex = TALRANIA.Net.Data.Remarks2.GetNotasiKhususRemark(theNotasiKhusus);
                            listIndex = theindex.Split('|');
                            foreach (String l in listIndex)
                            {
                                if (l.Length > 0)
                                    AddStackPanelTextBlock(" " + l.Trim() + " ", "Red");
                            }
                        }
                    }));
            }
        }
        /// <summary>
        /// Parses book levels as "price;lot;freq" entries separated by "|". BS "BID" fills the bid
        /// grid, and any other value fills the offer grid.
        /// </summary>
        void ConsumeData(string data, string BS = "BID")
        {
            String[] bids = data.Split('|');

            if (bids.Length > 0)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                delegate ()
                {
                    // A new collection is built on the UI thread and then swapped in as the grid's
                    // ItemsSource.
                    ObservableCollection<DataRow> dtbids = new ObservableCollection<DataRow>();
                    for (int idx = 0; idx < bids.Length; idx++)
                    {
                        string[] bid = bids[idx].Split(';');
                        // Entries with fewer than three fields are skipped, and any extra fields
                        // are ignored.
                        if (bid.Length >= 3)
                        {
                            DataRow row = new DataRow();
                            row.Price = App.doubletryparse(bid[0]).ToString("N0");
                            row.Lot = App.doubletryparse(bid[1]).ToString("N0");
                            row.Freq = App.doubletryparse(bid[2]).ToString("N0");
                            // Colours the row against ClosePrice: red below it, lime above it, and
                            // the default yellow when equal.
                            if (App.doubletryparse(row.Price) < ClosePrice)
                            {
                                row.Color = "Red";
                            }
                            else if (App.doubletryparse(row.Price) > ClosePrice)
                            {
                                row.Color = "Lime";
                            }
                            dtbids.Add(row);
                        }
                    }
                    // If no entry parsed, the previous rows stay. Totals are still recomputed
                    // below.
                    if (dtbids.Count > 0)
                    {
                        if (BS == "BID")
                        {
                            dtBid.Clear();
                            dtBid = dtbids;
                            theBid.ItemsSource = dtBid;
                        }
                        else
                        {
                            dtOffer.Clear();
                            dtOffer = dtbids;
                            theOffer.ItemsSource = dtOffer;
                        }
                    }

                    DisplayOrderbook();
                }));
            }
        }

        /// <summary>
        /// Parses "last|volume|quantity" and shows volume divided by quantity, or 0 when quantity
        /// is 0. For example, 5,000,000 / 5,000 gives 1,000.
        /// </summary>
        void DisplayAvg(string dt)
        {
            String[] pxs = dt.Split('|');
            if (pxs.Length == 3)
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(
                    delegate ()
                    {
                        double LastTradedPrice = App.doubletryparse(pxs[0].ToString());
                        double vol = App.doubletryparse(pxs[1].ToString());
                        double qt = App.doubletryparse(pxs[2].ToString());
                        double avg = 0.0d;
                        if (qt > 0)
                            avg = vol / qt;
                        txtAvg.Text = avg.ToString("N0");
                        TextBlockSetColor(txtAvg, avg, ClosePrice);

                    }));
            }
        }
        /// <summary>
        /// Loads the stock's current snapshot from Redis on a BackgroundWorker, then subscribes to
        /// updates once the worker completes.
        /// </summary>
        void GetRedisData(string stock)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, ev) =>
            {
                bool isError = false;
                string errorMsg = "";
                // The connection is created on the first call only. Later calls call Unsubscribe
                // on the existing connection before reading the new stock's keys.
                if (rd == null)
                {
                    rd = new Redis(App.RedisIp, App.RedisPort);
                    isError = false;
                    while (!isError)
                    {
                        rd.Ping("Form600 " + stock, ref isError, ref errorMsg);
                        Console.WriteLine("Ping ->");
                    }

                }
                else
                {
                    rd.Unsubscribe(ref isError, ref errorMsg);
                }
                // Reads the four keys with the same key prefixes that the subscription callback
                // below dispatches on.
                String price = rd.Get("PRICE|" + stock, ref isError, ref errorMsg);
                String bid = rd.Get("BID|" + stock, ref isError, ref errorMsg);
                String offer = rd.Get("OFFER|" + stock, ref isError, ref errorMsg);
                String mcap = rd.Get("MCAP|" + stock, ref isError, ref errorMsg);
                // Price is processed first, so ClosePrice is set before bid and offer rows are
                // coloured.
                ConsumePriceData(price);
                DisplayAvg(mcap);
                ConsumeData(bid, "BID");
                ConsumeData(offer, "OFF");
            };
            // The subscription is made in RunWorkerCompleted, so it follows the snapshot read. The
            // four keys are passed as one space-separated string.
            worker.RunWorkerCompleted += (s, ev) =>
            {
                bool isError = false;
                string errorMsg = "";

                rd.Subscribe("PRICE|" + stock + " BID|" + stock + " OFFER|" + stock + " MCAP|" + stock, ref isError, ref errorMsg, (key, data) =>
                {
                    Console.WriteLine("Subscribe data: " + key + " | data: " + data);

                    // Routes each update by its key prefix to the parser used for the snapshot.
                    // Keys with other prefixes are ignored.
                    if (key.StartsWith("PRICE|"))
                    {
                        ConsumePriceData(data);
                    }
                    else if (key.StartsWith("BID|"))
                    {
                        ConsumeData(data, "BID");
                    }
                    else if (key.StartsWith("OFFER|"))
                    {
                        ConsumeData(data, "OFF");
                    }
                    else if (key.StartsWith("MCAP|"))
                    {
                        DisplayAvg(data);
                    }
                });
            };
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Colours tb red when price is below close, lime when above, and #ffe445 when equal.
        /// </summary>
        void TextBlockSetColor(TextBlock tb, double price, double close)
        {
            string clr = "";
            if (price < close)
                clr = "Red";
            else if (price > close)
                clr = "Lime";
            else
                clr = "#ffe445";

            tb.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(clr);
        }

        /// <summary>
        /// Builds a vertical brush with a hard edge at ratio: color1 from the top down to ratio,
        /// and color2 below it. A ratio of 1 fills with color1 only.
        /// </summary>
        public Brush GenerateTwoColorBrush(Color color1, Color color2, double ratio)
        {
            LinearGradientBrush brush = new LinearGradientBrush(new GradientStopCollection {
                        new GradientStop(color1, 0.0),
                        new GradientStop(color1, ratio),
                        new GradientStop(color2, ratio),
                        new GradientStop(color2, 1.0) });

            brush.StartPoint = new Point(0.5, 0);
            brush.EndPoint = new Point(0.5, 1);

            return brush;
        }
        /// <summary>
        /// Switches the control to a stock and board. Empty IDs and repeats of the last stock and
        /// board pair are ignored.
        /// </summary>
        public void GetData(string StockID, string Board = "RG")
        {
            if (string.IsNullOrEmpty(StockID))
                return;
            if (lastStockId == StockID && lastBoard == Board)
                return;

            lastStockId = StockID;
            txtStockID.Text = lastStockId;
            lastBoard = Board;
            cboStock.Text = lastStockId;
            cboBoard.Text = lastBoard;
            ClearData();
            // For boards other than RG, the Redis keys use the stock ID with the board appended,
            // for example "ABC" with "TN" becomes "ABCTN".
            if (Board != "RG")
            {
                lastStockId = StockID + Board;
            }
            GetRedisData(lastStockId);


        }

        /// <summary>
        /// Resets the book and the summary to zeros. Ratio 1 leaves the volume bars completely
        /// black.
        /// </summary>
        void ClearData()
        {
            dtBid.Clear();
            dtOffer.Clear();
            totalBid.Text = "0";
            totalOffer.Text = "0";
            rectBuy.Fill = GenerateTwoColorBrush(Colors.Black, Colors.Red, 1);
            rectSell.Fill = GenerateTwoColorBrush(Colors.Black, (Color)ColorConverter.ConvertFromString("#1aff00"), 1);
            bidPercent.Text = "0%";
            offerPercent.Text = "0%";
            txtChg.Text = "0";
            txtAvg.Text = "0";
            txtClose.Text = "0";
            txtHigh.Text = "0";
            txtLastPrice.Text = "0";
            txtLow.Text = "0";
            txtOpen.Text = "0";
        }
        /// <summary>
        /// Sums the lots on each side and shows each side's share. For example, bids of 300 and
        /// offers of 100 give 75% and 25%.
        /// </summary>
        void DisplayOrderbook()
        {
            double tb = 0.0d;
            foreach (DataRow row in dtBid)
            {
                tb += App.doubletryparse(row.Lot.ToString());
            }
            double to = 0.0d;
            foreach (DataRow row in dtOffer)
            {
                to += App.doubletryparse(row.Lot.ToString());
            }
            double total = tb + to;
            double BidPercent = 0.0d;
            double OfferPercent = 0.0d;

            if (total > 0)
            {
                BidPercent = tb / total;
                OfferPercent = to / total;
            }

            totalBid.Text = tb.ToString("N0");
            totalOffer.Text = to.ToString("N0");
            // Passing 1 minus the share fills the bottom of each bar in proportion to it. A 75%
            // share gives ratio 0.25, so the bottom three quarters is coloured.
            rectBuy.Fill = GenerateTwoColorBrush(Colors.Black, Colors.Red, 1 - BidPercent);
            rectSell.Fill = GenerateTwoColorBrush(Colors.Black, (Color)ColorConverter.ConvertFromString("#1aff00"), 1 - OfferPercent);
            bidPercent.Text = (BidPercent * 100).ToString("N0") + "%";
            offerPercent.Text = (OfferPercent * 100).ToString("N0") + "%";
        }

        public String GetLastStock()
        {
            return lastStockId;
        }

        /// <summary>
        /// SelectedIndex is used directly as a row index into the Stock table, which relies on the
        /// combo listing that table in its own order.
        /// </summary>
        private void cboStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0)
                return;
            string stock = App.DSetTALRANIA.Stock[cboStock.SelectedIndex].StockID;
            // IDs containing "-R" are requested on the TN board, and all other IDs on RG.
            if (stock.Contains("-R"))
            {
                cboBoard.Text = "TN";
            }
            else
                cboBoard.Text = "RG";

            tbStockName.Text = App.DSetTALRANIA.Stock[cboStock.SelectedIndex].StockName;
            GetData(stock, cboBoard.Text);

        }

        /// <summary>
        /// On first focus, the editable text is selected through BeginInvoke, which defers the
        /// selection until the current focus handling finishes.
        /// </summary>
        private void cboStock_GotFocus(object sender, RoutedEventArgs e)
        {
            if (cboStockfocus == false)
            {
                cboStockfocus = true;
                TextBox tb = cboStock.Template.FindName("PART_EditableTextBox", cboStock) as TextBox;
                if (tb != null && tb.IsFocused)
                {
                    tb.Dispatcher.BeginInvoke(new Action(() => tb.SelectAll()));
                }
            }
        }
        private void cboStock_LostFocus(object sender, RoutedEventArgs e)
        {
            cboStockfocus = false;
        }
        /// <summary>
        /// Re-requests the stock currently typed in the stock box on the newly selected board.
        /// </summary>
        private void cboBoard_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboBoard.SelectedIndex < 0)
                return;
            string board = App.DSetTALRANIA.Board[cboBoard.SelectedIndex].BoardID;
            GetData(cboStock.Text, board);
        }

        /// <summary>
        /// Adds a tag with a rounded yellow border to stPanel, then a blank TextBlock as a spacer.
        /// Any Clr other than "None" gives the tag a red background.
        /// </summary>
        void AddStackPanelTextBlock(String text, string Clr = "None")
        {
            TextBlock t = new TextBlock();
            t.Text = text;
            t.Foreground = Brushes.White;
            Border b = new Border();
            b.BorderBrush = (SolidColorBrush)new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ffe545"));
            b.BorderThickness = new Thickness(0.5);
            b.CornerRadius = new CornerRadius(5);
            if (Clr != "None")
                b.Background = Brushes.Red;
            b.Child = t;

            stPanel.Children.Add(b);
            t = new TextBlock();
            t.Text = "  ";
            stPanel.Children.Add(t);
        }

        /// <summary>
        /// Starts drag-scrolling: records the start point and offset, and captures the mouse so
        /// moves are received even outside the viewer.
        /// </summary>
        private void scrollViewer_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            scrollMousePoint = e.GetPosition(scrollViewer);
            hOff = scrollViewer.HorizontalOffset;
            scrollViewer.CaptureMouse();
        }

        private void scrollViewer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            scrollViewer.ReleaseMouseCapture();

        }

        /// <summary>
        /// Handles bid cells. Column 1 opens order tracking with side "B" at the row's price.
        /// Column 2 opens a quick order if no "Order" form exists; otherwise it only sets
        /// App.Price.
        /// </summary>
        private void CellClick(object sender, MouseButtonEventArgs e)
        {
            if (theBid.SelectedItem == null)
                return;
            if (sender == null)
                return;
            // Returns without action unless the sender is a DataGridCell.
            DataGridCell cell = (DataGridCell)(sender as DataGridCell);

            if (cell == null)
                return;

            App.StockID = lastStockId;
            DataRow dr = (DataRow)theBid.SelectedItem;
            if (cell.Column.DisplayIndex == 1)
            {
                ((MainWindow)System.Windows.Application.Current.MainWindow).OrderTrack(lastStockId, "B", dr.Price, "");
            }
            else if (cell.Column.DisplayIndex == 2)
            {
                if (((MainWindow)System.Windows.Application.Current.MainWindow).isFormExist("Order") == false)
                {
                    ((MainWindow)System.Windows.Application.Current.MainWindow).OpenQuickOrderMini(lastStockId, dr.Price);
                    return;
                }
                App.Price = dr.Price;
            }
        }
        /// <summary>
        /// Same as CellClick for the offer grid, using side "S".
        /// </summary>
        private void OfferCellClick(object sender, MouseButtonEventArgs e)
        {
            if (theOffer.SelectedItem == null)
                return;
            if (sender == null)
                return;
            DataGridCell cell = (DataGridCell)(sender as DataGridCell);

            if (cell == null)
                return;

            App.StockID = lastStockId;
            DataRow dr = (DataRow)theOffer.SelectedItem;
            if (cell.Column.DisplayIndex == 1)
            {
                ((MainWindow)System.Windows.Application.Current.MainWindow).OrderTrack(lastStockId, "S", dr.Price, "");
            }
            else if (cell.Column.DisplayIndex == 2)
            {
                if (((MainWindow)System.Windows.Application.Current.MainWindow).isFormExist("Order") == false)
                {
                    ((MainWindow)System.Windows.Application.Current.MainWindow).OpenQuickOrderMini(lastStockId, dr.Price);
                    return;
                }
                App.Price = dr.Price;
            }
        }

        private void scrollViewer_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (scrollViewer.IsMouseCaptured)
            {
                // The offset moves opposite to the drag. For example, hOff 10, start X 200 and
                // current X 150 scroll to 60.
                scrollViewer.ScrollToHorizontalOffset(hOff + (scrollMousePoint.X - e.GetPosition(scrollViewer).X));
            }
        }

        /// <summary>
        /// F4 is marked handled and the drop-down is kept closed, so the key does not open the
        /// stock list.
        /// </summary>
        private void cboStock_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F4)
            {
                ((ComboBox)sender).IsDropDownOpen = false;
                e.Handled = true;
            }
        }
    }
}
