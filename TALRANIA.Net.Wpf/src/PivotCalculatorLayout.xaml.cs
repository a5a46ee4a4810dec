/*
 * Keeps a user-chosen list of stock codes and computes floor pivot levels for each code whenever
 * quote data for that code changes. Codes are added from the combo box or restored from
 * "Pivot.txt" when the control loads. Each added code is registered for quotes and a quote is
 * requested for it. Quote changes for tracked codes are turned into one LocalData row per code in
 * the grid. On unload, the list is saved as '|'-joined codes before every code is deregistered.
 */
using TALRANIA.Net.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for PivotCalculatorLayout.xaml
    /// </summary>
    public partial class PivotCalculatorLayout : UserControl
    {
        /// <summary>
        /// One grid row. The prices are kept as numbers, the pivot levels as text with no decimals,
        /// and Color/ColorOp hold color names.
        /// </summary>
        public class LocalData
        {
            public string Code { get; set; }
            public Double LastTradedPrice { get; set; }
            public Double PriceChange { get; set; }
            public Double AveragePrice { get; set; }
            public string SupportLevel3 { get; set; }
            public string SupportLevel2 { get; set; }
            public string SupportLevel1 { get; set; }
            public string PivotPoint { get; set; }
            public string ResistantLevel1 { get; set; }
            public string ResistantLevel2 { get; set; }
            public string ResistantLevel3 { get; set; }
            public string Color { get; set; }
            public string ColorOp { get; set; }
        }

        ObservableCollection<LocalData> ListPivot = new ObservableCollection<LocalData>();
        /// <summary>
        /// The tracked codes, with no duplicates; the quote handler only processes codes in this
        /// list.
        /// </summary>
        List<string> listStock = new List<string>();
        /// <summary>
        /// Code of the grid row last selected, used by the Delete key.
        /// </summary>
        string stockID = "";

        public PivotCalculatorLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            theGrid.ItemsSource = ListPivot;
            cboStocks.ItemsSource = App.DSetTALRANIA.Stock;
            cboStocks.DisplayMemberPath = "StockID";

            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;

            string ss = App.LoadData("Pivot.txt");
            // The saved text ends with '|', so the split yields a trailing empty item, which
            // InsertCode ignores.
            string[] split = ss.Split('|');
            foreach (string item in split)
            {
                InsertCode(item);
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
            string code = "";
            foreach (var item in listStock)
            {
                code = code + item + "|";
            }
            // Saving comes before DeinterestingAll because that call empties listStock.
            App.SaveData("Pivot.txt", code);
            DeinterestingAll();
        }

        private void DSetTALRANIA_OnQuoteDataChanged(object sender, QuoteDataEventArgs e)
        {
            if (e == null) return;
            for (int i = 0; i < e.CodeList.Count; i++)
            {
                if (listStock.Contains(e.CodeList[i]))
                {
                    Process(e.CodeList[i]);
                }
            }
        }

        private void Process(string Code)
        {
            S21DSet.QuoteRow rowS = App.DSetTALRANIA.Quote.FindByCode(Code);
            if (rowS == null) return;

            LocalData data = new LocalData();
            data.Code = rowS.Code;
            data.LastTradedPrice = rowS.LastTradedPrice;
            data.PriceChange = rowS.PriceChange;
            data.AveragePrice = rowS.AveragePrice;
            // Example with high 110, low 90 and close 100: PP = 100, R1 = 110, R2 = 120, R3 = 130,
            // S1 = 90, S2 = 80, S3 = 70.
            double PP = (rowS.HighTradedPrice + rowS.LowTradePrice + rowS.ClosePrice) / 3f;
            data.PivotPoint = PP.ToString("N0");
            data.ResistantLevel1 = ((2 * PP) - rowS.LowTradePrice).ToString("N0");
            data.ResistantLevel2 = (PP + (rowS.HighTradedPrice - rowS.LowTradePrice)).ToString("N0");
            data.ResistantLevel3 = (rowS.HighTradedPrice + (2 * (PP - rowS.LowTradePrice))).ToString("N0");
            data.SupportLevel1 = ((2 * PP) - rowS.HighTradedPrice).ToString("N0");
            data.SupportLevel2 = (PP - (rowS.HighTradedPrice - rowS.LowTradePrice)).ToString("N0");
            data.SupportLevel3 = (rowS.LowTradePrice - (2 * (rowS.HighTradedPrice - PP))).ToString("N0");
            // Color compares the last price with the close and ColorOp compares the average price
            // with the close: Lime if above, Red if below, Yellow if equal.
            data.Color = GetColor(rowS.LastTradedPrice, rowS.ClosePrice);
            data.ColorOp = GetColor(rowS.AveragePrice, rowS.ClosePrice);

            // listStock never holds a code twice, so there is at most one row per code. The row
            // raises no change notification, so an existing row is replaced by the new one for
            // the grid to show it.
            LocalData tmp = ListPivot.SingleOrDefault(x => x.Code == Code);
            if (tmp != null)
            {
                ListPivot[ListPivot.IndexOf(tmp)] = data;
            }
            else
                ListPivot.Add(data);
        }

        private string GetColor(double price, double close)
        {
            if (price > close) return "Lime";
            else if (price < close) return "Red";
            else return "Yellow";
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            InsertCode(cboStocks.Text);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            RemoveCode(cboStocks.Text);
        }

        private void InsertCode(string Code)
        {
            if (String.IsNullOrEmpty(Code)) return;
            if (listStock.Contains(Code)) return;
            listStock.Add(Code);
            App.IqpInfoComm.InterestingOnQuote(Code);
            App.RequestStockQuote(Code, "RG");
        }

        /// <summary>
        /// Removes the row, the list entry and the quote registration for a tracked code. stockID
        /// is reset even when the code is not tracked, so pressing Delete again does nothing.
        /// </summary>
        private void RemoveCode(string Code)
        {
            if (listStock.Contains(Code))
            {
                LocalData tmp = ListPivot.SingleOrDefault(x => x.Code == Code);
                if (tmp != null)
                {
                    ListPivot.Remove(tmp);
                }
                listStock.Remove(Code);
                App.IqpInfoComm.DeinterestingOnQuote(Code);
            }
            stockID = "";
        }

        private void DeinterestingAll()
        {
            // The loop runs over a copy because RemoveCode removes items from listStock.
            foreach (string item in listStock.ToList())
            {
                RemoveCode(item);
            }
            listStock.Clear();
        }

        private void theGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No row is selected, for example after rows are removed, so stockID keeps its last
            // value.
            if (theGrid.SelectedIndex < 0) return;
            LocalData dt = (LocalData)theGrid.SelectedItem;
            stockID = dt.Code;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            DeinterestingAll();
        }

        private void theGrid_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                RemoveCode(stockID);
            }
        }
    }
}
