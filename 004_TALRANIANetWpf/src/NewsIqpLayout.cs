// No data source: the IQP messages of the first commit and S21DSet carry no news.
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "News" tab of Stock Detail, and screen 802 (News Iqp).
    /// With nothing to show, it names its stock and says there is no news source.
    /// </summary>
    public class NewsIqpLayout : UserControl
    {
        private string _stockID = "";

        public string StockID
        {
            get { return _stockID; }
            set
            {
                _stockID = value ?? "";
                Content = new TextBlock { Text = _stockID + ": no news source in this client", Margin = new Thickness(4) };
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
