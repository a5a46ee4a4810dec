// No data source: nothing in the first commit or in S21DSet carries financial statements.
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Income Statement" tab of Stock Detail, and screen 452.
    /// With nothing to show, it names its stock and says there is no income statement source.
    /// </summary>
    public class IncomeStatementLayout : UserControl
    {
        private string _stockID = "";

        public string StockID
        {
            get { return _stockID; }
            set
            {
                _stockID = value ?? "";
                Content = new TextBlock { Text = _stockID + ": no income statement source in this client", Margin = new Thickness(4) };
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
