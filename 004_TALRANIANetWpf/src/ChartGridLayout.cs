// No data source: nothing in the first commit or in S21DSet carries a stock's daily price history.
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Stock History" tab of Stock Detail, and screen 340 (Historical Stock Table).
    /// With nothing to show, it names its stock and says there is no price history.
    /// </summary>
    public class ChartGridLayout : UserControl
    {
        private string _stockID = "";

        public string StockID
        {
            get { return _stockID; }
            set
            {
                _stockID = value ?? "";
                Content = new TextBlock { Text = _stockID + ": no price history in this client", Margin = new Thickness(4) };
            }
        }

        /// <summary>
        /// There is no stock picker to hide: the stock comes from the host or the form link.
        /// </summary>
        public void HideComboBox()
        {
        }
    }
}
