/*
 * Shows traded volume, value and frequency per price for one stock over a date range, from the
 * intraday server's TradeVolumeByPrice call. A stock choice, a date change, the request button or
 * the StockID setter calls Request, which posts the stock and dates. Result sums the buy and sell
 * sides into totals and fills the grid. A DispatcherTimer repeats the request while the range
 * covers only the server's current day, and isRequest keeps ticks from overlapping replies.
 */
namespace TALRANIA.Net.Wpf
{
    using Newtonsoft.Json;
    using TALRANIA.Net.Data;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for TradeDoneLayout.xaml
    /// </summary>
    public partial class TradeDoneLayout : UserControl
    {
        public TradeDoneLayout()
        {
            InitializeComponent();
        }

        private string _stockID = "";
        public string StockID
        {
            get { return _stockID; }
            // Empty values are ignored. A set value is requested at once but, unlike a combo
            // choice, doesn't start the timer or raise App.OnStockIDChangeInvoke.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                _stockID = value;
                Request();
                cboStock.Text = value;
            }
        }

        System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null)
            {
                return;
            }

            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
            if (cboStock.Visibility == System.Windows.Visibility.Visible)
            {
                cboStock.Focus();
            }

            // The timer runs from load only when App.isAutoRequestIntrday is on; otherwise a stock
            // choice starts it.
            timer.Tick += Timer_Tick;
            timer.Interval = App.IntervalTimerIntrday;
            timer.IsEnabled = App.isAutoRequestIntrday;
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Tick -= Timer_Tick;
            timer.Stop();
        }

        bool isRequest;

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Polling continues only while auto request is on and both start and end dates equal
            // the date of App.ServerDateTime; any other range stops the timer.
            if (!App.isAutoRequestIntrday || (App.ServerDateTime.ToString("yyyy-MM-dd") != dtpStart.SelectedDate.Value.ToString("yyyy-MM-dd") || App.ServerDateTime.ToString("yyyy-MM-dd") != dtpEnd.SelectedDate.Value.ToString("yyyy-MM-dd")))
            {
                timer.Stop();
                return;
            }
            if (isRequest)
            {
                Request();
            }
        }

        double ClosePrice;

        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0) return;
            if (string.IsNullOrEmpty(cboStock.Text)) return;

            var stockId = e.Code;

            // Choosing the stock already shown does nothing. A new one is requested, announced
            // with this control's Uid and starts the timer, which the next tick stops again if the
            // dates aren't the server's day.
            if (_stockID == stockId) return;
            _stockID = stockId;

            Request();
            App.OnStockIDChangeInvoke(_stockID, this.Uid);
            timer.Start();
        }

        private void dtpStart_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Date changes before any stock has been chosen in the combo are ignored.
            if (cboStock.SelectedIndex < 0) return;
            Request();
        }

        private void dtpEnd_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0) return;
            Request();
        }

        private void RequestClick(object sender, RoutedEventArgs e)
        {
            Request();
        }

        private void Request()
        {
            if (dtpStart == null)
            {
                return;
            }
            if (dtpEnd == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(_stockID))
            {
                App.Notif("", "Please select StockID", false);
                return;
            }

            isRequest = false;

            // The close price is read on each request, so every row of the reply carries the
            // latest value.
            ClosePrice = App.DSetTALRANIA.GetClosePrice(_stockID);
            Intraday.HttpWebRequestState<Intraday.TotalTradeAtPrice[]> hws = new Intraday.HttpWebRequestState<Intraday.TotalTradeAtPrice[]>();

            // Codes containing "-R" get "TN" appended. Both picker dates must hold a value here,
            // since .Value is read directly.
            string json = JsonConvert.SerializeObject
                (new Intraday.TotalTradeAtPriceRequest
                {
                    StockId = _stockID.Contains("-R") ? _stockID + "TN" : _stockID,
                    DateFrom = dtpStart.SelectedDate.Value.ToString("yyyy-MM-dd"),
                    DateTo = dtpEnd.SelectedDate.Value.ToString("yyyy-MM-dd"),
                    Version = 1,
                });

            hws.StartRequestJson(
                Intraday.ServerIntraday + "TradeVolumeByPrice",
                new Intraday.HttpWebRequestState<Intraday.TotalTradeAtPrice[]>.CallbackResult(Result),
                "POST",
                json,
                "application/json",
                "",
                "");
        }

        private void Result(Intraday.TotalTradeAtPrice[] data)
        {
            // A null result leaves the next timer tick to request again. An empty array leaves the
            // previous rows in the grid.
            if (data == null)
            {
                isRequest = true;
                return;
            }
            if (data.Length == 0)
            {
                isRequest = true;
                return;
            }

            foreach (Intraday.TotalTradeAtPrice a in data)
            {
                a.ClosePrice = ClosePrice;
                // Totals add the two sides, e.g. a buy volume of 300 and a sell volume of 200 give
                // 500; value and frequency are summed the same way.
                a.Volume = a.BuyVolume + a.SellVolume;
                a.Value = a.BuyValue + a.SellValue;
                a.Frequency = a.BuyFrequency + a.SellFrequency;
            }

            theGrid.ItemsSource = data;

            isRequest = true;
        }

        /// <summary>
        /// Besides the header and stock box, the buy and sell frequency and value items are set to
        /// Hidden.
        /// </summary>
        public void HideComboBox()
        {
            BdHeader.Visibility = Visibility.Collapsed;
            cboStock.Visibility = Visibility.Collapsed;
            FreqBuy.Visibility = Visibility.Hidden;
            FreqSell.Visibility = Visibility.Hidden;
            ValBuy.Visibility = Visibility.Hidden;
            ValSell.Visibility = Visibility.Hidden;
        }

    }
}
