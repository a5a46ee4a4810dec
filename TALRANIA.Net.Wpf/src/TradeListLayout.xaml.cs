using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The user's trades of the day: the Trade table, which the trade list that
    /// App.RequestAllRTTradeData asks for fills.
    /// </summary>
    public partial class TradeListLayout : UserControl
    {
        public TradeListLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;
            theGrid.ItemsSource = App.DSetTALRANIA.Trade.DefaultView;
            App.RequestAllRTTradeData("0");
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            App.RequestAllRTTradeData("0");
        }
    }
}
