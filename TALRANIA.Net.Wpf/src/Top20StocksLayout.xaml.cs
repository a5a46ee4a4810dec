/*
 * Shows a ranked top-20 stock list for the category picked in a combo box, filled in with live
 * quote data. Choosing a category maps the combo index to a top-20 type and requests that list.
 * When a matching top-20 event arrives, the control drops its current quote subscriptions,
 * requests a quote for each listed code and adds a placeholder row for each code. Each later quote
 * event that touches any listed code rebuilds every row from the data set's quote table. ListStock
 * holds the ranked codes, and ListTop20 holds the rows bound to the grid.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using TALRANIA.ProtocolFraming.IqpFraming;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for Top20StocksLayout.xaml
    /// </summary>
    public partial class Top20StocksLayout : UserControl
    {
        /// <summary>
        /// One grid row; the color fields hold color names from GetColor for the open, high, low
        /// and last prices.
        /// </summary>
        public class LocalData
        {
            public int Lvl { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public double Volume { get; set; }
            public double Value { get; set; }
            public double Freq { get; set; }
            public double Open { get; set; }
            public double High { get; set; }
            public double Low { get; set; }
            public double Close { get; set; }
            public double Last { get; set; }
            public double Chg { get; set; }
            public double ChgPercent { get; set; }
            public string ColorOp { get; set; }
            public string ColorHi { get; set; }
            public string ColorLo { get; set; }
            public string Color { get; set; }
        }
        private ObservableCollection<LocalData> ListTop20 = new ObservableCollection<LocalData>();
        private List<string> ListStock = new List<string>();
        /// <summary>
        /// Top-20 type last requested; incoming top-20 events of any other type are ignored.
        /// </summary>
        private EnumTop20Type tipe;
        /// <summary>
        /// Index of the last request as passed to GetData, used there to avoid asking again for the
        /// same type.
        /// </summary>
        private int lastType = 0;
        
        /// <summary>
        /// Queue of matching top-20 events; ProcessTop20 reads only the first one and then clears
        /// the whole queue.
        /// </summary>
        List<TALRANIA.Net.Data.Top20DataEventArgs> top20List = new List<TALRANIA.Net.Data.Top20DataEventArgs>();
        
        public Top20StocksLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            StopInteresting();
            // Setting -1 makes the next load send its request even if it picks the same type as
            // before.
            lastType = -1;

            App.DSetTALRANIA.OnTop20DataChanged -= DSetTALRANIA_OnTop20DataChanged;
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnTop20DataChanged += DSetTALRANIA_OnTop20DataChanged;
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
            theGrid.ItemsSource = ListTop20;

            cboTopStocks.SelectedIndex = 0;
            // Called directly with a null event argument so the first category is requested on
            // load.
            cboTopStocks_SelectionChanged(cboTopStocks, null);
        }

        void DSetTALRANIA_OnQuoteDataChanged(object sender, TALRANIA.Net.Data.QuoteDataEventArgs e)
        {
            if (ListTop20.Count == 0)
                return;

            bool ada = false;
            foreach (string d in e.CodeList)
            {
                if (ListStock.Contains(d))
                {
                    ada = true;
                    break;
                }
            }
            if (!ada)
                return;

            // Rows are rebuilt in ListStock order, and Lvl keeps the rank from that order, so a
            // code with no quote row leaves a gap in the numbering.
            ListTop20.Clear();
            int i = 0;
            LocalData a;
            for (i = 0; i < ListStock.Count; i++)
            {
                a = new LocalData();
                TALRANIA.Net.Data.S21DSet.QuoteRow k = App.DSetTALRANIA.Quote.FindByCode(ListStock[i]);
                if (k != null)
                {
                    a.Lvl = (i + 1);
                    a.Code = k.Code;
                    a.Name = k.Name;
                    a.Volume = k.TradableVolume;
                    a.Value = k.TradableValue;
                    a.Freq = k.TotalFrequency;
                    a.Open = k.OpenPrice;
                    a.High = k.HighTradedPrice;
                    a.Low = k.LowTradePrice;
                    a.Close = k.ClosePrice;
                    a.Last = k.LastTradedPrice;
                    a.Chg = k.PriceChange;
                    a.ChgPercent = k.PercentageChange;
                    a.ColorOp = GetColor(k.OpenPrice, k.ClosePrice);
                    a.ColorHi = GetColor(k.HighTradedPrice, k.ClosePrice);
                    a.ColorLo = GetColor(k.LowTradePrice, k.ClosePrice);
                    a.Color = GetColor(k.LastTradedPrice, k.ClosePrice);
                    ListTop20.Add(a);
                }
            }
        }

        /// <summary>
        /// Compares a price with the previous close: above is "Lime", below is "Red", equal is
        /// "Yellow".
        /// </summary>
        private string GetColor(double price, double close)
        {
            if (price > close)
                return "Lime";
            else if (price < close)
                return "Red";
            else
                return "Yellow";
        }

        void DSetTALRANIA_OnTop20DataChanged(object sender, TALRANIA.Net.Data.Top20DataEventArgs e)
        {
            if (e == null || e.Top20DataRows == null || e.Top20DataRows.Length == 0) return;
            // The enum value, converted to a single character, must equal the event's type string.
            if (e.Top20Type != ((char)tipe).ToString())
                return;
            top20List.Add(e);
            ProcessTop20();
        }

        private void StopInteresting()
        {
            // Unsubscribes the quote feed for each code currently shown before both lists are
            // emptied.
            foreach (LocalData d in ListTop20)
                App.IqpInfoComm.DeinterestingOnQuote(d.Code);
            ListStock.Clear();
            ListTop20.Clear();
        }

        void ProcessTop20()
        {
            int i = 0;
            if (top20List[i].Top20DataRows == null) return;

            int rows = top20List[i].Top20DataRows.Length;
            if (rows > 0)
            {
                // Clearing first drops the previous list's subscriptions, so only the new codes
                // stay subscribed.
                StopInteresting();
                for (i = 0; i < rows; i++)
                {
                    string code = top20List[0].Top20DataRows[i].StockCode;
                    if (!String.IsNullOrEmpty(code))
                    {
                        ListStock.Add(code);
                        // Codes containing "-R" are requested on the "TN" board; all others are
                        // requested on "RG".
                        if (code.Contains("-R"))
                        {
                            App.RequestStockQuote(code, "TN");
                        }
                        else
                        {
                            App.RequestStockQuote(code,"RG");
                        }
                        // Pauses the calling thread for 5 ms between quote requests.
                        Thread.Sleep(5);
                        // Placeholder row with only rank and code; the quote handler fills in the
                        // prices when data arrives.
                        LocalData a = new LocalData();
                        a.Lvl = (i + 1);
                        a.Code = code;
                        ListTop20.Add(a);
                    }
                }
				top20List.Clear();
            }
        }

        private void GetData(int selectedIndex)
        {
            if (lastType == selectedIndex)
                return;

            lastType = selectedIndex;

            switch (selectedIndex)
            {
                case 0: tipe = EnumTop20Type.Financial_Banks; break;
                case 1: tipe = EnumTop20Type.General_Industry; break;
                case 2: tipe = EnumTop20Type.Real_State; break;
                case 3: tipe = EnumTop20Type.Top_Trading_Value_goes_1; break;
                case 4: tipe = EnumTop20Type.Top_Trading_Volume_goes_1; break;
                case 5: tipe = EnumTop20Type.Top_Trading_Frequency_goes_1; break;
                case 6: tipe = EnumTop20Type.Top_Gainers_goes_1; break;
                case 7: tipe = EnumTop20Type.Top_Loosers_goes_1; break;
                case 8: tipe = EnumTop20Type.Most_Active_goes_1; break;
                case 9: tipe = EnumTop20Type.NotaVerde; break;
                case 10: tipe = EnumTop20Type.NotaMerah; break;
                case 11: tipe = EnumTop20Type.Infrastructures_and_Utilities; break;
                case 12: tipe = EnumTop20Type.Mining; break;
                case 13: tipe = EnumTop20Type.MostBuy; break;
                case 14: tipe = EnumTop20Type.MostSell; break;
                case 15: tipe = EnumTop20Type.MostLB_Val; break;
                case 16: tipe = EnumTop20Type.MostLS_Val; break;
            }

            // An index outside 0 to 16 leaves tipe at its previous value; a request is sent only
            // when the type is not NONE.
            if (tipe != EnumTop20Type.NONE)
                App.IqpInfoComm.RequestTop20Data(tipe);
        }

        private void cboTopStocks_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Combo positions map to GetData indexes: positions 0 to 3 request trading value,
            // volume, frequency and gainers, positions 4 to 6 request the financial, industry and
            // real estate types, and any other position falls back to 0.
            switch (cboTopStocks.SelectedIndex)
            {
                case 0: GetData(3); break;
                case 1: GetData(4); break;
                case 2: GetData(5); break;
                case 3: GetData(6); break;
                case 4: GetData(0); break;
                case 5: GetData(1); break;
                case 6: GetData(2); break;
                default: GetData(0); break;
            }
        }

    }
}
