// No data source: nothing in the first commit or in S21DSet carries a stock's trades by broker (the live-trade feed has no broker).
namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Net Broker" tab of Stock Detail, and screen 303 (Trades by Stock).
    /// </summary>
    public class StockTrxDetailLayout : StockDetailTab
    {
        public StockTrxDetailLayout() : base("trade data by broker")
        {
        }
    }
}
