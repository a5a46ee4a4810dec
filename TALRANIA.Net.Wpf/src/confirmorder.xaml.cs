/*
 * Shows an order confirmation dialog. The caller passes an order-type code and the order's stock,
 * price, lot and client text to SetMessage, then reads DialogResult once OK or Cancel closes the
 * window. SetMessage sets the title text, its colour and which fields are visible for each code.
 * The Left and Right arrow keys move focus between the two buttons and bold the focused one. Any
 * other key is passed on to the main window's own key handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Markup;
using System.Windows.Media;

namespace TALRANIA.Net.Wpf
{
    public partial class ConfirmOrder : Window
    {
        public ConfirmOrder()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Codes not listed here, including "B", leave the title text and colour as the XAML
        /// defines them. The four value strings are written into their text boxes unchanged for
        /// every code.
        /// </summary>
        public void SetMessage(string BuySell, string Stock, string Price, string orderLot, string ClientID)
        {
            switch (BuySell)
            {
                case "B":
                    break;
                case "S":
                    theTittle.Text = "SELL";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#14cb00");
                    break;
                // "AB" changes only the text, so the title keeps the colour it already has.
                case "AB":
                    theTittle.Text = "AMEND";
                    break;
                case "AS":
                    theTittle.Text = "AMEND";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    break;
                case "WD":
                    theTittle.Text = "WITHDRAW";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    break;
                case "SB":
                    theTittle.Text = "SMART BUY";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#ff0000");
                    break;
                case "SS":
                    theTittle.Text = "SMART SELL";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#14cb00");
                    break;
                // For "SP" and "OCO", the price and lot labels, values and separators are hidden.
                // Hidden, unlike Collapsed, keeps their layout space. Price and lot are still
                // written into the text boxes below, but they cannot be seen.
                case "SP":
                    theTittle.Text = "SMART PORTFOLIO";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#14cb00");
                    tbPriceSparator.Visibility = Visibility.Hidden;
                    tbLotSparator.Visibility = Visibility.Hidden;
                    tbLot.Visibility = Visibility.Hidden;
                    txtLot.Visibility = Visibility.Hidden;
                    tbPrice.Visibility = Visibility.Hidden;
                    txtPrice.Visibility = Visibility.Hidden;
                    break;
                case "OCO":
                    theTittle.Text = "ONE CANCEL OTHER";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    tbPriceSparator.Visibility = Visibility.Hidden;
                    tbLotSparator.Visibility = Visibility.Hidden;
                    tbLot.Visibility = Visibility.Hidden;
                    txtLot.Visibility = Visibility.Hidden;
                    tbPrice.Visibility = Visibility.Hidden;
                    txtPrice.Visibility = Visibility.Hidden;
                    break;
                // "EX", "ADVB" and "ADVS" relabel the lot field as shares. The orderLot string is
                // shown as given, not converted.
                case "EX":
                    theTittle.Text = "EXERCISE";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                    tbLot.Text = "Share(s)";
                    break;
                case "ADVB":
                    theTittle.Text = "ADVERTISEMENT BUY";
                    tbLot.Text = "Share(s)";
                    break;
                case "ADVS":
                    theTittle.Text = "ADVERTISEMENT SELL";
                    theTittle.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#14cb00");
                    tbLot.Text = "Share(s)";
                    break;
                default:
                    break;
            }

            this.txtStock.Text = Stock;
            this.txtPrice.Text = Price;
            this.txtLot.Text = orderLot;
            this.txtClient.Text = ClientID;

            // Focus starts on Cancel, and it is bolded the same way the Left key would do it, so
            // Cancel is the marked choice when the dialog opens.
            this.btnCancel.Focus();
            this.btnCancel.FontWeight = FontWeights.Bold;
        }

        /// <summary>
        /// The window must be opened with ShowDialog. Assigning DialogResult closes a modal window
        /// by itself and throws InvalidOperationException for a window opened with Show.
        /// </summary>
        private void BtnOK_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Left marks Cancel and Right marks OK, bolding the focused button and un-bolding the
        /// other. Every other key is passed to the main window's handler, so its key handling still
        /// runs while this dialog is active. The cast throws InvalidCastException if
        /// Application.Current.MainWindow is not a MainWindow.
        /// </summary>
        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Left)
            {
                btnCancel.Focus();
                btnOK.FontWeight = FontWeights.Normal;
                btnCancel.FontWeight = FontWeights.Bold;
            }
            else if (e.Key == System.Windows.Input.Key.Right)
            {
                btnOK.Focus();
                btnOK.FontWeight = FontWeights.Bold;
                btnCancel.FontWeight = FontWeights.Normal;
            }
            else
            {
                MainWindow mn = (MainWindow)System.Windows.Application.Current.MainWindow;
                mn.Window_KeyDown(sender, e);
            }
        }

        /// <summary>
        /// DragMove throws unless the left button is down, so it is called only after this check.
        /// The window can then be moved by dragging any area that a child control does not handle.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }
    }
}
