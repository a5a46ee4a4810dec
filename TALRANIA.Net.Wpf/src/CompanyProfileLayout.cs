// No data source: nothing in the first commit or in S21DSet carries company profiles.
namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The "Company Profile" tab of Stock Detail, and screen 451.
    /// </summary>
    public class CompanyProfileLayout : StockDetailTab
    {
        public CompanyProfileLayout() : base("company profile source")
        {
        }
    }
}
