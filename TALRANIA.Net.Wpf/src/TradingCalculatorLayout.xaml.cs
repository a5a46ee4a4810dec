/*
 * Works out the buy cost, sell proceeds and profit or loss for a lot count and two prices, for a
 * chosen client and stock. Picking both a client and a stock fills the lot count and buy price
 * from that client's holding row, if one exists, and shows the buy and sell fees. Calculate_Click
 * reads the text boxes again and applies the fees.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for TradingCalculatorLayout.xaml
    /// </summary>
    public partial class TradingCalculatorLayout : UserControl
    {
        private string _clientID = "";
        private string _stockID = "";
        public TradingCalculatorLayout()
        {
            InitializeComponent();

            // The stock list is bound in the constructor, so App.DSetTALRANIA must be set before
            // this control is created.
            cboStock.ItemsSource = App.DSetTALRANIA.Stock;
        }

        public string StockID
        {
            get
            {
                return _stockID;
            }
            set
            {
                // Null or empty values are ignored, keeping the previous stock.
                if (String.IsNullOrEmpty(value))
                    return;
                _stockID = value;
                cboStock.Text = value;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnAllClientLastData -= DSetTALRANIA_OnAllClientLastData;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null)
                return;

            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
            // Subscribed even when there are no clients yet, so the list gets bound when the
            // client data event fires later.
            App.DSetTALRANIA.OnAllClientLastData += DSetTALRANIA_OnAllClientLastData;
        }

        void DSetTALRANIA_OnAllClientLastData(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                // Clears the combo and binds it again, then selects the first client.
                cboClient.Clear();
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
        }        
        
        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboClient.SelectedIndex < 0)
                return;
        
            // The client code comes from the event, not from the combo's text.
            _clientID = e.Code;
            GetNetBalance();
        }

        private void cboStock_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            if (cboStock.SelectedIndex < 0)
                return;

            _stockID = e.Code;
            GetNetBalance();
        }

        private void GetNetBalance()
        {
            if (cboClient.SelectedIndex < 0)
                return;


            if (cboStock.SelectedIndex < 0)
                return;

            // Without a holding row for this pair, the lot and price boxes keep their previous
            // values; the fees are still updated.
            TALRANIA.Net.Data.S21DSet.Client_StockRow cst = App.DSetTALRANIA.Client_Stock.FindByClientIDStockID(_clientID, _stockID);
            if (cst != null)
            {
                txtLot.Text = cst.NetBalanceInLot.ToString("N0");
                txtPriceBuy.Text = cst.AvgPrice.ToString("N0");
            }

            double fee = App.GetCommission(_clientID, "B");
            txtFeeBuy.Text = fee.ToString();

            fee = App.GetCommission(_clientID, "S");
            txtFeeSell.Text = fee.ToString();
        }

        private void Lot_Changed(object sender, TextChangedEventArgs e)
        {
            // Negative entries are reset to zero; both price boxes follow the same rule.
            if (App.doubletryparse(txtLot.Text) < 0)
                txtLot.Text = "0";
        }

        private void txtLot_GotFocus(object sender, RoutedEventArgs e)
        {
            txtLot.SelectAll();
        }

        private void txtPriceBuy_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (App.doubletryparse(txtPriceBuy.Text) < 0)
                txtPriceBuy.Text = "0";
        }

        private void txtPriceBuy_GotFocus(object sender, RoutedEventArgs e)
        {
            txtPriceBuy.SelectAll();
        }

        private void txtPriceSell_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (App.doubletryparse(txtPriceSell.Text) < 0)
                txtPriceSell.Text = "0";
        }

        private void txtPriceSell_GotFocus(object sender, RoutedEventArgs e)
        {
            txtPriceSell.SelectAll();
        }

        private void Calculate_Click(object sender, RoutedEventArgs e)
        {
            // Lot size is looked up from the stock combo's text, not from the stored stock ID.
            double lotSize = App.GetStockLotSize(cboStock.Text);
            double lot = App.doubletryparse(txtLot.Text);
            double priceBuy = App.doubletryparse(txtPriceBuy.Text);
            double priceSell = App.doubletryparse(txtPriceSell.Text);

            double feeBuy = App.GetCommission(_clientID, "B");
            double feeSell = App.GetCommission(_clientID, "S");

            // Example: 10 lots of 100 shares bought at 500 with a fee of 0.0015 cost 500,750;
            // selling them at 550 with a fee of 0.0025 gives 548,625, so the profit is 47,875.
            priceBuy = lot * lotSize * priceBuy * (1 + feeBuy);
            priceSell = lot * lotSize * priceSell * (1 - feeSell);

            tbAmountBuy.Text = priceBuy.ToString("N0");
            tbAmountSell.Text = priceSell.ToString("N0");
            tbProfitLoss.Text = (priceSell - priceBuy).ToString("N0");

            // A result of exactly zero is colored as a loss.
            if (priceSell - priceBuy > 0)
            {
                tbProfitLoss.Foreground = ThemeManager.PriceUpColor;
            }
            else if (priceSell - priceBuy <= 0)
            {
                tbProfitLoss.Foreground = ThemeManager.PriceDownColor;
            }
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // The fee boxes and result texts are left unchanged.
            txtLot.Text = "0";
            txtPriceBuy.Text = "0";
            txtPriceSell.Text = "0";            
        }
    }
}
