/*
 * Shows live quotes for the user's favourite stock codes and lets the user add or remove codes.
 * Loading subscribes every favourite to quotes, and unloading unsubscribes them. Each add or
 * remove saves the list as JSON and rebuilds the filtered view.
 */
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Quotes of the favourite stocks (App.ListFavStock, kept in FavStock.json). The grid is a
    /// view of their Quote rows, so it follows each quote the server pushes while they are
    /// watched.
    /// </summary>
    public partial class FavStocksLayout : UserControl
    {
        public FavStocksLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without the data set nothing is subscribed or shown, and the grid stays empty.
            if (App.DSetTALRANIA == null) return;
            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
            foreach (string code in App.ListFavStock)
                App.RequestStockQuote(code, "RG");
            ShowFavStocks();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            foreach (string code in App.ListFavStock)
                App.IqpInfoComm.DeinterestingOnQuote(code);
        }

        private void ShowFavStocks()
        {
            // Builds an IN list with quotes doubled: ["AAA", "B'C"] gives Code IN ('AAA','B''C').
            // An empty list gives IN (''), which matches only an empty code.
            string codes = string.Join("','", App.ListFavStock.Select(code => code.Replace("'", "''")));
            theGrid.ItemsSource = new DataView(App.DSetTALRANIA.Quote, "Code IN ('" + codes + "')", "Code", DataViewRowState.CurrentRows);
        }

        private void SaveFavStocks()
        {
            App.SaveData("FavStock.json", JsonConvert.SerializeObject(App.ListFavStock));
            ShowFavStocks();
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            string code = cboStock.Text.Trim().ToUpper();
            // A code is added only if it exists in the Stock table and is not already a favourite.
            // Upper-casing lets a lower-case entry match.
            if (App.DSetTALRANIA.Stock.FindByStockID(code) == null || App.ListFavStock.Contains(code)) return;
            App.ListFavStock.Add(code);
            App.RequestStockQuote(code, "RG");
            SaveFavStocks();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            string code = cboStock.Text.Trim().ToUpper();
            // Remove returns false for a code that is not in the list, so that code is neither
            // unsubscribed nor saved.
            if (!App.ListFavStock.Remove(code)) return;
            App.IqpInfoComm.DeinterestingOnQuote(code);
            SaveFavStocks();
        }

        /// <summary>
        /// A picked row fills the stock box, ready for Remove.
        /// </summary>
        private void theGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView quote = theGrid.SelectedItem as DataRowView;
            if (quote != null)
                cboStock.Text = quote["Code"].ToString();
        }
    }
}
