// No data source: nothing in the first commit or in S21DSet carries company profiles.
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Company Profile" tab of Stock Detail, and screen 451.
    /// With nothing to show, it names its stock and says there is no company profile source.
    /// </summary>
    public class CompanyProfileLayout : UserControl
    {
        private string _stockID = "";

        public string StockID
        {
            get { return _stockID; }
            set
            {
                _stockID = value ?? "";
                Content = new TextBlock { Text = _stockID + ": no company profile source in this client", Margin = new Thickness(4) };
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
