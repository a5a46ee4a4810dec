// No data source: nothing in the first commit or in S21DSet carries a stock's trades by broker (the live-trade feed has no broker).
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Net Broker" tab of Stock Detail, and screen 303 (Trades by Stock).
    /// With nothing to show, it names its stock and says there is no trade data by broker.
    /// </summary>
    public class StockTrxDetailLayout : UserControl
    {
        private string _stockID = "";

        public string StockID
        {
            get { return _stockID; }
            set
            {
                _stockID = value ?? "";
                Content = new TextBlock { Text = _stockID + ": no trade data by broker in this client", Margin = new Thickness(4) };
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
