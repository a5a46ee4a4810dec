/*
 * Lists the trades of one stock on one date, a page at a time, from the intraday server's
 * StockTradeList call. Picking a stock, setting StockID, changing the date or clicking request
 * leads to Request, which posts the stock, date, offset Start and page size Count. Result fills
 * the derived columns and the grid, then sets the paging buttons. A DispatcherTimer repeats the
 * request while the first page is shown, and the isRequest flag keeps a tick from sending while a
 * reply is outstanding.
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
    /// Interaction logic for Time_n_TradeLayout.xaml
    /// </summary>
    public partial class Time_n_TradeLayout : UserControl
    {
        public Time_n_TradeLayout()
        {
            InitializeComponent();

        }

        private string _stockID = "";
        /// <summary>
        /// Empty values are ignored. Unlike a combo selection, setting this keeps the current Start
        /// offset and doesn't raise App.OnStockIDChangeInvoke.
        /// </summary>
        public string StockID
        {
            get { return _stockID; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                _stockID = value;
                ClosePrice = App.DSetTALRANIA.GetClosePrice(_stockID);
                LotSize = App.DSetTALRANIA.getLotSize(_stockID);
                Request();
                cboStock.Text = value;
            }
        }

        System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();

        private void UserControl_Initialized(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA == null)
            {
                return;
            }
            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null)
            {
                return;
            }
            if (cboStock.Visibility == System.Windows.Visibility.Visible)
            {
                cboStock.Focus();
            }
            // Ticks fire at App.IntervalTimerIntrday, and the timer is enabled only when
            // App.isAutoRequestIntrday is on at load time; the handler is removed again on Unload.
            timer.Tick += Timer_Tick;
            timer.Interval = App.IntervalTimerIntrday;
            timer.IsEnabled = App.isAutoRequestIntrday;

            DataGridAPs dataGridAPs = new DataGridAPs
            {
                GridObject = theGrid,
                LayoutName = "TimeTrade"
            };
            dataGridAPs.InsertGridMenu();
        }


        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Tick -= Timer_Tick;
            timer.Stop();
        }

        bool isRequest;

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Polling is for the first page only: once paged forward, or with auto request off,
            // the timer stops until a Request with Start 0 restarts it.
            if (Start > 0 || !App.isAutoRequestIntrday)
            {
                timer.Stop();
                return;
            }

            // isRequest is false from send until Result, and also before the first reply, so ticks
            // skip rather than overlap requests.
            if (isRequest)
            {
                Request();
            }
        }

        double ClosePrice;

        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0) return;
            if (e.Code == _stockID) return;

            _stockID = e.Code;
            Start = 0;
            ClosePrice = App.DSetTALRANIA.GetClosePrice(_stockID);
            LotSize = App.DSetTALRANIA.getLotSize(_stockID);
            Request();
            App.OnStockIDChangeInvoke(_stockID, this.Uid);
        }

        private void dtpDate_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(cboStock.Text))
            {
                return;
            }
            Start = 0;
            Request();
        }

        double LotSize = 100;

        int Start;

        int Count = 20;

        private void Request()
        {
            if (dtpDate == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(_stockID))
            {
                App.Notif("", "Please select StockID", false);
                cboStock.Focus();
                return;
            }

            // Prev is enabled here, but Result disables it again when Start is 0.
            if (Start <= 0)
            {
                btnPrev.IsEnabled = true;
            }
            if (Start == 0)
            {
                timer.Start();
            }

            isRequest = false;

            Intraday.HttpWebRequestState<Intraday.TradeData[]> hws = new Intraday.HttpWebRequestState<Intraday.TradeData[]>();

            // Codes containing "-R" get "TN" appended before sending, and with no date picked
            // today is used. Offset and Limit page the list, e.g. Start 40 with Count 20 asks for
            // rows 41 to 60.
            string json = JsonConvert.SerializeObject
                (new Intraday.TradeDataRequest
                {
                    Stock = _stockID.Contains("-R") ? _stockID + "TN" : _stockID,
                    Date = (dtpDate.SelectedDate ?? DateTime.Now).ToString("yyyy-MM-dd"),
                    Offset = Start,
                    Limit = Count,
                    Version = 1,
                });

            Console.WriteLine(DateTime.Now.ToShortTimeString() + " " + json);

            hws.StartRequestJson(
                Intraday.ServerIntraday + "StockTradeList",
                new Intraday.HttpWebRequestState<Intraday.TradeData[]>.CallbackResult(Result),
                "POST",
                json,
                "application/json",
                "",
                "");
        }

        private void Result(Intraday.TradeData[] data)
        {
            // A null reply keeps the old rows and only lets the next tick ask again.
            if (data == null)
            {
                isRequest = true;
                return;
            }

            // Lot divides volume by the lot size, e.g. 2500 shares at 100 per lot gives 25, or 0
            // when the lot size isn't positive; Change is price minus the previous close.
            foreach (Intraday.TradeData a in data)
            {
                a.ClosePrice = ClosePrice;
                a.Lot = LotSize > 0 ? a.Volume / LotSize : 0;
                var iChg = a.Price - ClosePrice;
                a.Change = iChg;
            }

            theGrid.ItemsSource = data;
            // A short page means no more rows, so Next turns off; a full page leaves it on even if
            // nothing follows.
            if (data.Length < Count)
            {
                btnNext.IsEnabled = false;
            }
            else
            {
                btnNext.IsEnabled = true;
            }
            if (Start > 0)
            {
                btnPrev.IsEnabled = true;
            }
            else
            {
                btnPrev.IsEnabled = false;
            }
            isRequest = true;
        }


        public void HideComboBox()
        {
            BdHeader.Visibility = Visibility.Collapsed;
            cboStock.Visibility = Visibility.Collapsed;
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The page size follows the number of rows that fit the grid, so Next and Prev step by
            // what is visible.
            Count = ColoringGrid.CalculateRowCount(theGrid);
        }

        private void RequestClick(object sender, RoutedEventArgs e)
        {
            Count = ColoringGrid.CalculateRowCount(theGrid);
            Start = 0;
            Request();
        }

        private void PrevClick(object sender, RoutedEventArgs e)
        {
            // The buttons turn off until Result sets them again, so a double click can't move the
            // offset twice. Start is clamped at 0, e.g. 10 minus 20 gives 0.
            btnPrev.IsEnabled = false;
            Start -= Count;
            if (Start < 0)
            {
                Start = 0;
            }
            Request();
        }

        private void NextClick(object sender, RoutedEventArgs e)
        {
            btnNext.IsEnabled = false;
            Start += Count;
            Request();
        }
    }
}
