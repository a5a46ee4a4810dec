using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The smart-order disclaimer, laid over the smart order screens until it is accepted. It is
    /// accepted once: the date of acceptance is kept in DisclaimerSmartOrder.Json.
    /// </summary>
    public partial class DisclaimerLayout : UserControl
    {
        private const string FileName = "DisclaimerSmartOrder.Json";

        public DisclaimerLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// True while the disclaimer has not been accepted; the host then shows it.
        /// </summary>
        public bool ShowDisclaimer()
        {
            return string.IsNullOrEmpty(App.LoadData(FileName));
        }

        private void btnAgree_Click(object sender, RoutedEventArgs e)
        {
            App.SaveData(FileName, DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            Visibility = Visibility.Collapsed;
        }
    }
}
