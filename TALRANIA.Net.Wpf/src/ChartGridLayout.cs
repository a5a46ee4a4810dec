// No data source: nothing in the first commit or in S21DSet carries a stock's daily price history.
namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Stock History" tab of Stock Detail, and screen 340 (Historical Stock Table).
    /// </summary>
    public class ChartGridLayout : StockDetailTab
    {
        public ChartGridLayout() : base("price history")
        {
        }
    }
}
