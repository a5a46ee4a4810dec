/*
 * Displays one quote, either an index or a stock, as a small card that updates itself while
 * loaded. SetValue stores the mode letter and code. Loaded subscribes to
 * App.DSetTALRANIA.OnQuoteDataChanged and draws once, and Unloaded unsubscribes. The handler
 * redraws only when the changed codes include this card's code.
 */
namespace TALRANIA.Net.Wpf
{
    using Newtonsoft.Json;
    using TALRANIA.Net.Data;
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for StockCard.xaml
    /// </summary>
    public partial class StockCard : UserControl
    {
        /// <summary>
        /// Mode letter: "I" shows index fields and "S" shows stock fields; any other value leaves
        /// the last and change texts untouched.
        /// </summary>
        string IS = "";
        string lastCode = "";

        public StockCard()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Doesn't read quote data; name, last and change appear on the next GetData, from Loaded
        /// or a matching quote change. A non-empty notation goes to the tooltip and greys the code
        /// text.
        /// </summary>
        public void SetValue(string IndexStock, string code, string name, string isNotasi = "")
        {
            IS = IndexStock;
            lastCode = code;
            tbStock.Text = lastCode;
            if (!string.IsNullOrEmpty(isNotasi))
            {
                tbToolTip.Text = isNotasi.Trim();
                tbStock.Foreground = (SolidColorBrush)new BrushConverter().ConvertFromString("#444444");
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnQuoteDataChanged -= DSetTALRANIA_OnQuoteDataChanged;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            App.DSetTALRANIA.OnQuoteDataChanged += DSetTALRANIA_OnQuoteDataChanged;
            GetData();
        }

        private void DSetTALRANIA_OnQuoteDataChanged(object sender, QuoteDataEventArgs e)
        {
            if (!e.CodeList.Contains(lastCode)) return;
            GetData();
        }

        private void GetData()
        {
            // A code missing from the Quote table leaves every text as it was.
            TALRANIA.Net.Data.S21DSet.QuoteRow quote = App.DSetTALRANIA.Quote.FindByCode(lastCode);
            if (quote != null)
            {
                tbStockName.Text = quote.Name;
                double theChange = 0;
                if (IS == "I")
                {
                    tbLast.Text = quote.LastIndex.ToString("N2");
                    double iPrecentageChange = 0;

                    // The percentage is computed here only when the previous close is positive,
                    // otherwise it stays 0; e.g. a change of 25 on a close of 5000 gives 0.50%.
                    if (quote.CloseIndex > 0)
                        iPrecentageChange = (quote.IndexChange / quote.CloseIndex) * 100;

                    tbChg.Text = quote.IndexChange.ToString("N2") + " (" + iPrecentageChange.ToString("N2") + "%)";
                    theChange = quote.IndexChange;

                }
                else if (IS == "S")
                {
                    tbLast.Text = quote.LastTradedPrice.ToString("N0");
                    // Stock prices show with no decimals, and the percentage is taken from the row
                    // as it is, in default number format.
                    tbChg.Text = quote.PriceChange.ToString("N0") + " (" + quote.PercentageChange.ToString() + "%)";
                    theChange = quote.PriceChange;
                }

                // The sign of the change picks the arrow: positive shows the up path, negative the
                // down path, and zero or an unknown mode hides both.
                if (theChange > 0)
                {
                    tbChgColor.Text = "Up";
                    pathUp.Visibility = Visibility.Visible;
                    pathDown.Visibility = Visibility.Collapsed;
                }
                else if (theChange < 0)
                {
                    tbChgColor.Text = "Down";
                    pathUp.Visibility = Visibility.Collapsed;
                    pathDown.Visibility = Visibility.Visible;
                }
                else
                {
                    tbChgColor.Text = "Equal";
                    pathUp.Visibility = Visibility.Collapsed;
                    pathDown.Visibility = Visibility.Collapsed;
                }
            }
        }

    }
}
