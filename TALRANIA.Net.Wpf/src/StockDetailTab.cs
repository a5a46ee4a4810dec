using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// A tab of Stock Detail with no data in this client: it names its stock and says what is missing.
    /// </summary>
    public class StockDetailTab : UserControl
    {
        private readonly string _missing;
        private string _stockID = "";

        protected StockDetailTab(string missing)
        {
            _missing = missing;
        }

        public string StockID
        {
            get { return _stockID; }
            set
            {
                _stockID = value ?? "";
                Content = new TextBlock { Text = _stockID + ": no " + _missing + " in this client", Margin = new Thickness(4) };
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
