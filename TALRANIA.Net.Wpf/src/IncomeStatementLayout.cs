// No data source: nothing in the first commit or in S21DSet carries financial statements.
namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Income Statement" tab of Stock Detail, and screen 452.
    /// </summary>
    public class IncomeStatementLayout : StockDetailTab
    {
        public IncomeStatementLayout() : base("income statement source")
        {
        }
    }
}
