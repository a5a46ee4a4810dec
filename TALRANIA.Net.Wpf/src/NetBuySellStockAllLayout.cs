// No data source: nothing in the first commit or in S21DSet carries net buying and selling by broker.
namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Net Buy Sell" tab of Stock Detail, and screen 311 (Net Buy Sell Stock).
    /// </summary>
    public class NetBuySellStockAllLayout : StockDetailTab
    {
        public NetBuySellStockAllLayout() : base("net buy/sell data by broker")
        {
        }
    }
}
