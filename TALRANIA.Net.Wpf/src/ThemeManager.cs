using System.Windows;
using System.Windows.Media;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The brushes of the current theme (Themes/Dark.xaml or Light.xaml) that code sets.
    /// </summary>
    public static class ThemeManager
    {
        public static Brush BuyColor => Find("BuyColor");
        public static Brush SellColor => Find("SellColor");
        public static Brush PriceUpColor => Find("PriceUpColor");
        public static Brush PriceDownColor => Find("PriceDownColor");
        public static Brush PriceEqualColor => Find("PriceEqualColor");
        public static Brush WithdrawCashColor => Find("WithdrawCashColor");

        static Brush Find(string key)
        {
            return Application.Current.TryFindResource(key) as Brush ?? Brushes.Gray;
        }

        /// <summary>
        /// Keeps the chosen theme for the next start.
        /// </summary>
        public static void SaveTheme()
        {
            Properties.Settings.Default.DefaultThemes = App.DefaultThemes;
            Properties.Settings.Default.Save();
        }
    }

    public static class UserStatus
    {
        public const int CONTROLLER = 1, DEALER = 2, SALES = 3, TRADER3 = 4;
    }

    public static class ColoringGrid
    {
        /// <summary>
        /// How many rows of the grid's row height fit in its visible height.
        /// </summary>
        public static int CalculateRowCount(System.Windows.Controls.DataGrid grid)
        {
            double rowHeight = double.IsNaN(grid.RowHeight) || grid.RowHeight <= 0 ? grid.FontSize + 8 : grid.RowHeight;
            double height = grid.ActualHeight - (double.IsNaN(grid.ColumnHeaderHeight) ? rowHeight : grid.ColumnHeaderHeight);
            return System.Math.Max(1, (int)(height / rowHeight));
        }
    }
}
