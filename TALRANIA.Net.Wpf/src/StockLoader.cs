using System.IO;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The stock list: read from Stock.xml, else paged from the server 300 at a time.
    /// </summary>
    public static class StockLoader
    {
        public static int versionStock;
        static bool _localList;

        /// <summary>
        /// Complete when Stock.xml gave the list, or when the server's last block has arrived.
        /// </summary>
        public static bool IsHasAllStock
        {
            get
            {
                var dset = App.DSetTALRANIA;
                return dset.Stock.Count > 0 && (_localList || (dset.TotalSendStock > 0 && dset.ProgressSendStock >= dset.TotalSendStock));
            }
        }

        public static void LoadStockLocal()
        {
            if (!File.Exists("Stock.xml"))
                return;
            App.DSetTALRANIA.Stock.ReadXml("Stock.xml");
            _localList = App.DSetTALRANIA.Stock.Count > 0;
        }

        public static void GetAllStocks(int startIndex, string count)
        {
            _localList = false;
            App.RTradeComm.RequestAllStock(versionStock, startIndex.ToString(), count);
        }
    }
}
