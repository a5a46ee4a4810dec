/*
 * Shows the order queue for a single market order, or for a stock, side and price, in a WPF user
 * control. The mode combo picks which input panel is shown. The parameterless Request reads that
 * panel and passes the values to GetData. GetData calls Intraday.WebConsole_GetOrderTrack and
 * refills the shared dt collection bound to theGrid. Loading and unloading attach and detach a
 * client-list refresh handler and move the App.OrderTrack counter up and down.
 */
using TALRANIA.Net;
using TALRANIA.Net.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for OrderTrackingLayout.xaml
    /// </summary>
    public partial class OrderTrackingLayout : UserControl
    {
        public OrderTrackingLayout()
        {
            InitializeComponent();

        }

        /// <summary>
        /// The same collection instance is cleared and refilled on every fetch, so the grid keeps
        /// one binding source.
        /// </summary>
        ObservableCollection<ListOrder> dt = new ObservableCollection<ListOrder>();

        public class ListOrder
        {
            public int queue { get; set; }
            public string orderID { get; set; }
            public double volume { get; set; }
            public double done { get; set; }
            public double outstanding { get; set; }
            public double queueVolume { get; set; }
            public double queueValue { get; set; }
            public string orderTime { get; set; }
            public string investorType { get; set; }
            /// <summary>
            /// True for the row whose orderID equals the MarketOrderID passed to GetData.
            /// </summary>
            public bool LastorderID { get; set; }

        }

        /// <summary>
        /// Fills the inputs, then picks mode 4 when no order ID is given and mode 1 otherwise.
        /// Changing cboMode raises CboMode_SelectionChanged, which fetches using the control values
        /// just set. When the mode is already right, no event fires, so the fetch happens here
        /// instead. A Side other than "B" or "S" leaves cboSide as it was.
        /// </summary>
        public void Request(string MarketOrderID, string Stock, string Side, string Price)
        {
            cboStock.Text = Stock;
            txtPrice.Text = Price;
            cboMarketOrderID.Text = MarketOrderID;

            if (Side == "B") cboSide.SelectedIndex = 0;
            if (Side == "S") cboSide.SelectedIndex = 1;

            int mode = string.IsNullOrEmpty(MarketOrderID) ? 4 : 1;

            if (mode != cboMode.SelectedIndex)
                cboMode.SelectedIndex = mode;
            else
                GetData(MarketOrderID, Stock, Side, Price);
        }

        /// <summary>
        /// Fetches the queue and turns each returned item into a numbered ListOrder row with
        /// running queue totals.
        /// </summary>
        private void GetData(string MarketOrderID, string Stock, string Side, string Price)
        {
            Intraday.OrderTrack bds = new Intraday.OrderTrack();
            try
            {

                // A non-empty order ID takes precedence, and stock, side and price are sent only
                // when there is no ID.
                if (string.IsNullOrEmpty(MarketOrderID))
                    bds = Intraday.WebConsole_GetOrderTrack("", Stock, Side, Price);
                else
                    bds = Intraday.WebConsole_GetOrderTrack(MarketOrderID, "", "", "");

                dt.Clear();

                // When the result is null or has no items, the grid is left showing the cleared
                // collection.
                if (bds != null && bds.data.Count > 0)

                {
                    int queue = 1;
                    double volume = 0;
                    double value = 0;

                    foreach (var item in bds.data)
                    {
                        ListOrder o = new ListOrder();
                        o.queue = queue;
                        o.orderID = item.orderID;
                        o.volume = item.volume;
                        // For example, volume 500 with 200 outstanding gives 300 done.
                        o.done = item.volume - item.outstanding;
                        o.outstanding = item.outstanding;

                        // The first row is excluded from the running totals, so each row sums the
                        // outstanding of rows 2 up to itself. With outstanding 100, 200 and 50 and
                        // bds.price 10, the totals are 0/0, 200/2000 and 250/2500.
                        if (queue > 1)
                        {
                            volume += o.outstanding;
                            value += o.outstanding * bds.price;
                        }

                        o.queueVolume = volume;
                        o.queueValue = value;
                        o.orderTime = item.orderTime;
                        o.investorType = item.investorType;
                        o.LastorderID = item.orderID == MarketOrderID;

                        queue++;
                        dt.Add(o);
                    }

                }

                theGrid.ItemsSource = dt;

            }
            catch
            {

            }
        }

        /// <summary>
        /// Does nothing when App.DSetTALRANIA is null. Otherwise it fills the stock, client and
        /// order choices, and selects the first client if there is one.
        /// </summary>
        private void UserControl_Initialized(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA == null) return;

            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }

            // Only orders with OrderStatus 'O' are offered, and each is shown by its
            // MarketOrderID.
            cboMarketOrderID.ItemsSource = App.DSetTALRANIA.Order.Select("OrderStatus = 'O'");
            cboMarketOrderID.DisplayMemberPath = "MarketOrderID";

        }

        /// <summary>
        /// Reverses UserControl_Loaded, so the handler and the App.OrderTrack count stay balanced
        /// across load and unload.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;
            App.OrderTrack--;
            App.DSetTALRANIA.OnAllClientLastData -= DSetTALRANIA_OnAllClientLastData;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;
            App.DSetTALRANIA.OnAllClientLastData += DSetTALRANIA_OnAllClientLastData;
            App.OrderTrack++;

        }

        /// <summary>
        /// Rebinds the client list and selects the first client whenever the data set reports new
        /// client data and has at least one client.
        /// </summary>
        private void DSetTALRANIA_OnAllClientLastData(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.Clear();
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Fetches straight from the selected order row, without going through the mode logic in
        /// Request.
        /// </summary>
        private void cboOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboMarketOrderID.SelectedIndex < 0) return;
            string selectedID = (cboMarketOrderID.SelectedItem as S21DSet.OrderRow)?.MarketOrderID;
            if (string.IsNullOrEmpty(selectedID)) return;

            GetData(selectedID, "", "", "");
        }

        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            Request();
        }

        private void cboSide_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Request();
        }

        private void txtPrice_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
                Request();
        }

        /// <summary>
        /// Fetches with the typed text on every key press, whereas txtPrice waits for Return.
        /// </summary>
        private void cboOrder_KeyDown(object sender, KeyEventArgs e)
        {
            GetData(cboMarketOrderID.Text, "", "", "");
        }

        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            Request();
        }

        private void CboMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboMode.SelectedIndex < 0) return;
            Request();
        }

        /// <summary>
        /// Returns early until cboMode has a selection and all three panels exist.
        /// </summary>
        private void Request()
        {
            if (cboMode.SelectedIndex < 0) return;
            if (pnlOrder == null) return;
            if (pnlMarket == null) return;
            if (pnlStock == null) return;

            // All panels are hidden first so that only the one chosen by the switch ends up
            // visible.
            pnlOrder.Visibility = Visibility.Hidden;
            pnlMarket.Visibility = Visibility.Hidden;
            pnlStock.Visibility = Visibility.Hidden;

            string MarketOrderID = "";
            string Stock = "";
            string Side = "";
            string Price = "";

            // Modes 0 and 1 read cboMarketOrderID, modes 2 and 3 read txtMarketOrderID, and mode 4
            // reads stock, price and side. Missing input returns after its panel is shown, so no
            // fetch happens. Any other index fetches with all values empty.
            switch (cboMode.SelectedIndex)
            {
                case 0: //per order

                    pnlOrder.Visibility = Visibility.Visible;
                    if (string.IsNullOrEmpty(cboMarketOrderID.Text)) return;
                    MarketOrderID = cboMarketOrderID.Text;

                    break;

                case 1:

                    pnlOrder.Visibility = Visibility.Visible;
                    if (string.IsNullOrEmpty(cboMarketOrderID.Text)) return;
                    MarketOrderID = cboMarketOrderID.Text;

                    break;

                case 2: //per order

                    pnlMarket.Visibility = Visibility.Visible;
                    if (string.IsNullOrEmpty(txtMarketOrderID.Text)) return;
                    MarketOrderID = txtMarketOrderID.Text;

                    break;

                case 3:

                    pnlMarket.Visibility = Visibility.Visible;
                    if (string.IsNullOrEmpty(txtMarketOrderID.Text)) return;
                    MarketOrderID = txtMarketOrderID.Text;

                    break;


                case 4:  //per market saham

                    pnlStock.Visibility = Visibility.Visible;
                    if (cboStock.SelectedIndex < 0) return;
                    if (string.IsNullOrEmpty(txtPrice.Text)) return;
                    if (cboSide.SelectedIndex < 0) return;

                    Stock = cboStock.Text;
                    Price = txtPrice.Text;
                    // Index 1 maps to "S", and any other index maps to "B".
                    Side = cboSide.SelectedIndex == 1 ? "S" : "B";

                    break;

            }

            GetData(MarketOrderID, Stock, Side, Price);

        }

        private void RequestClick(object sender, RoutedEventArgs e)
        {
            Request();
        }
    }
}
