/*
 * Shows a live two-sided ETF order book for a code chosen from a combo box, read from Redis.
 * Loading the control lists the keys matching "ETFBID|*" to fill the combo box. Choosing a code
 * (or clicking the request button) clears everything, then a background worker reads the bid and
 * offer snapshots. When the worker finishes, the control subscribes for updates. Each snapshot or
 * update goes through ConsumeData, which rebuilds the Bid or Off list on the UI thread and merges
 * it into the shared book collection shown by the grid. The rd connection is shared by all these
 * paths and is disposed and set to null on unload.
 */
using TALRANIA.Net.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for OrderBookEtfLayout.xaml
    /// </summary>
    public partial class OrderBookEtfLayout : UserControl
    {
        /// <summary>
        /// Grid rows, each holding a basket plus its bid and offer columns; InsertBook creates the
        /// rows from whichever side first arrives into an empty book, and the other side only fills
        /// in rows that already exist.
        /// </summary>
        ObservableCollection<DataRow> book = new ObservableCollection<DataRow>();

        public OrderBookEtfLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Pings once, then lists the ETF keys to fill the combo box. If the control is loaded
        /// again with rd already set, the live subscription is dropped first.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            bool aResult = false;
            string ErrMsg = "";

            // A first load creates and pings the connection only once, unlike GetRedisData, which
            // pings until it succeeds; a reload drops the subscription from the previous code
            // before the key list is read again.
            if (rd == null)
            {
                rd = new Redis(App.RedisIp, App.RedisPort);
                aResult = false;
                rd.Ping("Form600_ETF List", ref aResult, ref ErrMsg);
                Console.WriteLine("Ping ->");
            }
            else
                rd.Unsubscribe(ref aResult, ref ErrMsg);

            List<string> ListStock = rd.Keys("ETFBID|*", ref aResult, ref ErrMsg);
            ConsumeETF_List(ListStock);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            rd.Dispose();
            rd = null;
        }

        Redis rd;

        /// <summary>
        /// Keys have the form "ETFBID|CODE"; the part after the first '|' is the code. Keys with no
        /// code part are skipped and repeated codes are added only once.
        /// </summary>
        private void ConsumeETF_List(List<string> data)
        {
            if (data == null) return;
            if (data.Count == 0) return;
            this.Dispatcher.Invoke(DispatcherPriority.Background, (Action)(() =>
            {
                cboStock.Items.Clear();
                foreach (var item in data)
                {
                    string[] split = item.Split('|');
                    if (split.Length >= 2)
                    {
                        if (!String.IsNullOrEmpty(split[1]))
                        {
                            if (!cboStock.Items.Contains(split[1]))
                            {
                                cboStock.Items.Add(split[1]);
                            }
                        }
                    }
                }

                // Setting the index raises SelectionChanged on the combo box, and its handler
                // loads that code's book.
                if (cboStock.Items.Count > 0)
                {
                    cboStock.SelectedIndex = 0;
                }
            }));
        }

        /// <summary>
        /// Gives the change from the iNAV as a percentage, e.g. value 102 and last 100 gives 0.02,
        /// shown with two decimals; a zero iNAV (none received yet) gives the fixed text "100%".
        /// </summary>
        private string GetPercent(Double value, Double last)
        {
            if (last == 0) return "100%";
            Double hasil = (value - last) / last;
            return hasil.ToString("P2");
        }

        /// <summary>
        /// Most recent iNAV, kept across messages so that later prices are measured against it.
        /// </summary>
        double LastNav = 0;
        /// <summary>
        /// A message holds '|'-separated "key:value" entries. Key "0" carries the iNAV; any other
        /// key is a basket size and its value is the price. Because the message holds the whole
        /// side, that side's list is cleared first. Dispatcher.Invoke moves the work onto the UI
        /// thread, so the worker and the subscription callback can both call this method.
        /// </summary>
        private void ConsumeData(string data, string BS = "BID")
        {
            if (String.IsNullOrEmpty(data)) return;
            this.Dispatcher.Invoke(DispatcherPriority.Normal, (Action)(() =>
            {
                // Each message carries the whole side, so it replaces that side's entries.
                if (BS == "BID")
                    Bid.Clear();
                else if (BS == "OFF")
                    Off.Clear();
                string[] split_data = data.Split('|');
                if (split_data.Length > 0)
                {
                    for (int i = 0; i < split_data.Length; i++)
                    {
                        string[] row_data = split_data[i].Split(':');

                        if (row_data.Length >= 2)
                        {
                            // The percent for each price uses LastNav as it is when the price is
                            // read. If the "0" entry comes after some prices in the same message,
                            // those prices are measured against the previous iNAV.
                            if (row_data[0] == "0")
                            {
                                LastNav = App.doubletryparse(row_data[1]);
                                tbNAV.Text = "iNAV = " + LastNav.ToString("N4");
                            }
                            else
                            {
                                Double price = App.doubletryparse(row_data[1]);

                                Side vv = new Side();
                                vv.Price = price.ToString("N4");
                                vv.Percent = GetPercent(price, LastNav);
                                vv.Basket = App.doubletryparse(row_data[0]).ToString("N0");
                                if (BS == "BID")
                                    Bid.Add(vv);
                                else if (BS == "OFF")
                                    Off.Add(vv);
                            }
                        }
                    }
                }

                if (BS == "BID")
                {
                    InsertBook(Bid, "BID");
                }
                else
                {
                    InsertBook(Off, "OFF");
                }
            }));
        }

        private void AddBid(Side dt)
        {
            DataRow row = new DataRow();
            row.Basket = dt.Basket;
            row.BidPercent = dt.Percent;
            row.BidPrice = dt.Price;
            book.Add(row);
        }

        private void AddOff(Side dt)
        {
            DataRow row = new DataRow();
            row.Basket = dt.Basket;
            row.OffPercent = dt.Percent;
            row.OffPrice = dt.Price;
            book.Add(row);
        }

        /// <summary>
        /// Writes only one side's columns into the row at pos and leaves the basket and the other
        /// side as they are.
        /// </summary>
        private void UpdateBook(Side dt, string BS = "BID", int pos = 0)
        {
            if (BS == "BID")
            {
                book[pos].BidPercent = dt.Percent;
                book[pos].BidPrice = dt.Price;
            }
            else
            {
                book[pos].OffPercent = dt.Percent;
                book[pos].OffPrice = dt.Price;
            }
        }

        /// <summary>
        /// An empty book is filled from par, one row per entry. Otherwise, rows are matched to par
        /// by position. A row is updated only when its basket text equals the entry at the same
        /// index, so entries beyond the book's length, or with a different basket at that index,
        /// are not shown.
        /// </summary>
        private void InsertBook(List<Side> par, string BS = "BID")
        {
            if (par == null) return;
            if (par.Count == 0) return;

            if (book.Count == 0)
            {
                if (BS == "BID")
                {
                    foreach (Side item in par)
                    {
                        AddBid(item);
                    }
                }
                else
                {
                    foreach (Side item in par)
                    {
                        AddOff(item);
                    }
                }
            }
            else
            {
                for (int i = 0; i < book.Count; i++)
                {
                    if (par.Count > i)
                    {
                        if (book[i].Basket == par[i].Basket)
                        {
                            UpdateBook(par[i], BS, i);
                        }
                    }
                }

            }

            // The source is set to null before it is set again so that the grid re-reads the rows,
            // whose property changes raise no notification.
            theGrid.ItemsSource = null;
            theGrid.ItemsSource = book;

        }

        /// <summary>
        /// One price level of one side, with every value already formatted as display text.
        /// </summary>
        public class Side
        {
            public string Percent { get; set; }
            public string Price { get; set; }
            public string Basket { get; set; }
            /// <summary>
            /// Basket times 1000, e.g. a basket of "5" shows as "5,000".
            /// </summary>
            public string BasketShare
            {
                get { return (App.doubletryparse(Basket) * 1000).ToString("N0"); }
            }
        }

        /// <summary>
        /// One grid row; the bid and offer columns for a basket are filled separately, by
        /// AddBid/AddOff or UpdateBook.
        /// </summary>
        public class DataRow
        {
            public string BidPercent { get; set; }
            public string BidPrice { get; set; }
            public string Basket { get; set; }
            public string BasketShare
            {
                get { return (App.doubletryparse(Basket) * 1000).ToString("N0"); }
            }
            public string OffPrice { get; set; }
            public string OffPercent { get; set; }
        }

        List<Side> Off = new List<Side>();
        List<Side> Bid = new List<Side>();
        /// <summary>
        /// Clears the book, both sides and the iNAV text on the UI thread before starting the
        /// worker. This stops rows from the previously chosen code from being mixed with the new
        /// one.
        /// </summary>
        private void GetRedisData()
        {
            if (cboStock.SelectedValue == null) return;
            theGrid.ItemsSource = null;
            book.Clear();
            Bid.Clear();
            Off.Clear();
            tbNAV.Text = "iNav = 0";

            string stock = cboStock.SelectedValue.ToString();
            BackgroundWorker thWorker = new BackgroundWorker();
            thWorker.DoWork += (s, ev) =>
            {
                bool aResult = false;
                string ErrMsg = "";

                // When no connection exists, this keeps pinging until the result is true and does
                // not stop otherwise. When a connection exists, the previous code's subscription
                // is dropped first.
                if (rd == null)
                {
                    rd = new Redis(App.RedisIp, App.RedisPort);
                    aResult = false;
                    while (!aResult)
                    {
                        rd.Ping("Form600_ETF " + stock, ref aResult, ref ErrMsg);
                        Console.WriteLine("Ping ->");
                    }
                }
                else
                    rd.Unsubscribe(ref aResult, ref ErrMsg);

                string bid = rd.Get("ETFBID|" + stock, ref aResult, ref ErrMsg);
                string off = rd.Get("ETFOFFER|" + stock, ref aResult, ref ErrMsg);

                ConsumeData(bid, "BID");
                ConsumeData(off, "OFF");

            };
            // The subscription is set up only after both snapshots have been consumed. It uses one
            // channel string naming both keys, and the callback sends each message to the matching
            // side by its key prefix.
            thWorker.RunWorkerCompleted += (s, ev) =>
            {

                bool aResult = false;
                string ErrMsg = "";
                rd.Subscribe("ETFBID|" + stock + " ETFOFFER|" + stock, ref aResult, ref ErrMsg, (k, v) =>
                {
                    Console.WriteLine("Subscribe data: " + k + " | data: " + v);
                    if (k.StartsWith("ETFBID|" + stock))
                        ConsumeData(v, "BID");
                    else if (k.StartsWith("ETFOFFER|" + stock))
                        ConsumeData(v, "OFF");

                });
            };

            thWorker.RunWorkerAsync();
        }

        private void btnRequest_Click(object sender, RoutedEventArgs e)
        {
            GetRedisData();
        }

        private delegate void OnETF_ListReceived(List<string> data);

        public string GetStock()
        {
            return cboStock.Text;
        }

        private void cboStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            GetRedisData();
        }
    }
}
