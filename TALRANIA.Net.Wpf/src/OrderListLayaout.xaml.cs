using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The user's orders from the Order table (cash withdrawal requests, BuySell "8", are left to
    /// Withdraw Cash). Picking an order sets App.OrderId for Amend; the ticked orders are the
    /// Selected rows that Withdraw sends.
    /// </summary>
    public partial class OrderListLayaout : UserControl
    {
        public OrderListLayaout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;
            theGrid.ItemsSource = new DataView(App.DSetTALRANIA.Order, "BuySell <> '8'", "", DataViewRowState.CurrentRows);
            if (App.DSetTALRANIA.Order.Count <= 0)
                App.RequestAllOrder(false);
        }

        /// <summary>
        /// The Amend, Withdraw and Refresh bar is shown only when the list is a screen of its own.
        /// </summary>
        public void ShowHeader()
        {
            pnlHeader.Visibility = Visibility.Visible;
        }

        private void theGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataRowView order = theGrid.SelectedItem as DataRowView;
            if (order != null)
                App.OrderId = order["OrderID"].ToString();
        }

        private void Amend_Click(object sender, RoutedEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).mnuAmend_Click(sender, e);
        }

        private void Withdraw_Click(object sender, RoutedEventArgs e)
        {
            // The ticks are committed to the rows before the withdraw screen reads them.
            theGrid.CommitEdit(DataGridEditingUnit.Row, true);
            ((MainWindow)Application.Current.MainWindow).mnuWithdraw_Click(sender, e);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            App.RequestAllOrder(true);
        }
    }
}
