// No data source: the IQP messages of the first commit and S21DSet carry no news.
namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "News" tab of Stock Detail, and screen 802 (News Iqp).
    /// </summary>
    public class NewsIqpLayout : StockDetailTab
    {
        public NewsIqpLayout() : base("news source")
        {
        }
    }
}
