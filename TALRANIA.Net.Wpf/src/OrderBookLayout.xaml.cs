using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The bid and offer levels of one stock. The grids are views of the OrderBook table, so they
    /// follow every book the server sends after GetData requests it. Double-clicking a level hands
    /// its price to the open order screen through App.Price.
    /// </summary>
    public partial class OrderBookLayout : UserControl
    {
        private string _stockID = "";

        public OrderBookLayout()
        {
            InitializeComponent();

            if (App.DSetTALRANIA == null) return;
            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
        }

        public string StockID
        {
            get { return _stockID; }
            set { GetData(value, "RG"); }
        }

        /// <summary>
        /// The stock picker is shown only when the book is a screen of its own.
        /// </summary>
        public void ShowComboBox()
        {
            cboStock.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The book request carries only the code, so the board is not sent.
        /// </summary>
        public void GetData(string stock, string board)
        {
            if (string.IsNullOrEmpty(stock) || App.DSetTALRANIA == null) return;

            // Set before the picker's text, so the selection change it causes finds the same stock.
            _stockID = stock;
            cboStock.Text = stock;
            string filter = "StockCode='" + stock.Replace("'", "''") + "' AND BuySell=";
            theBid.ItemsSource = new DataView(App.DSetTALRANIA.OrderBook, filter + "'B'", "", DataViewRowState.CurrentRows);
            theOffer.ItemsSource = new DataView(App.DSetTALRANIA.OrderBook, filter + "'S'", "", DataViewRowState.CurrentRows);
            App.RequestOrderbook(stock);
        }

        private void cboStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string stock = cboStock.SelectedValue as string;
            if (stock != null && stock != _stockID)
            {
                GetData(stock, "RG");
                App.OnStockIDChangeInvoke(stock, this.Uid);
            }
        }

        private void Level_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DataRowView level = ((DataGrid)sender).SelectedItem as DataRowView;
            if (level != null)
                App.Price = level["Price"].ToString();
        }
    }
}
