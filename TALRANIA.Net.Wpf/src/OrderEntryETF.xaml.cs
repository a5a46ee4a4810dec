/*
 * Provides an order-entry panel that sends ETF subscribe or redeem orders for a chosen client.
 * Loading binds the client list to the shared dataset and subscribes to login-state and
 * client-data events, and unloading removes those handlers. Each login-state change re-runs the
 * enable check. Buy and Sell both send the combo text, the stock from OrderBook and the balance
 * text.
 */
using System;
using System.Windows;
using System.Windows.Controls;



namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for OrderEntryETF.xaml
    /// </summary>
    public partial class OrderEntryETF : UserControl
    {

        public OrderEntryETF()
        {
            InitializeComponent();
        }

        // Initialization

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            cboClient.ItemsSource = App.DSetTALRANIA.Client;
            if (cboClient.Items.Count > 0) { cboClient.SelectedIndex = 0; }
            App.OnLoginState += new EventHandler<EventArgs>(App_OnExitLoginState);
            App.DSetTALRANIA.OnAllClientLastData += new EventHandler<EventArgs>(DSetTALRANIA_OnAllClientLastData);
            ValidatePIN();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnAllClientLastData -= new EventHandler<EventArgs>(DSetTALRANIA_OnAllClientLastData);
            App.OnLoginState -= new EventHandler<EventArgs>(App_OnExitLoginState);
        }

        private void DSetTALRANIA_OnAllClientLastData(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                // Items.Clear throws while ItemsSource is set, so the binding is detached first.
                cboClient.ItemsSource = null;
                cboClient.Items.Clear();
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
        }

        private void App_OnExitLoginState(object sender, EventArgs e)
        {
            ValidatePIN();
        }

        private void ValidatePIN()
        {
            bool state = true;
            // Any state other than eStLogin, including mid-login states, disables input.
            if (App.LogonState != App.eLogonState.eStLogin) { state = false; }
            cboClient.IsEnabled  = state;
            txtBalance.IsEnabled = state;
            btnBuy.IsEnabled     = state;
            btnSell.IsEnabled    = state;
            // The balance resets to "0" on every check, so a login-state change discards typed
            // input.
            txtBalance.Text = "0";
        }

        private void BuySend_Click(object sender, RoutedEventArgs e)
        {
            // The entered balance text is passed through unparsed.
            App.SendOrderEFF(cboClient.Text, "Subscribe", OrderBook.GetStock(), txtBalance.Text);
        }

        private void SellSend_Click(object sender, RoutedEventArgs e)
        {
            App.SendOrderEFF(cboClient.Text, "Redeem", OrderBook.GetStock(), txtBalance.Text);
        }
    }
}
