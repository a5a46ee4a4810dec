using System.Collections.Generic;
using System.Linq;
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.ProtocolFraming.IqpFraming
{
    /// <summary>
    /// A top-20 ranking: its one-character type, then the stock codes in rank order.
    /// </summary>
    public class IqpTop20Data : RTData
    {
        public const string KindCode = "TOP20OK";

        public IqpTop20Data() : base(KindCode)
        {
        }

        public IqpTop20Data(RTData data) : base(data, KindCode)
        {
        }

        public string Top20Type { get => Get(0); set => Set(0, value); }

        public IEnumerable<string> StockCodes { get { return Fields.Skip(1); } }
    }

    /// <summary>
    /// Live trades, seven fields each: Code, Time, Price, Volume, Change, BuyerType, SellerType.
    /// </summary>
    public class IqpLiveTradeData : RTData
    {
        public const string KindCode = "TRADEOK";
        public const int TradeFields = 7;

        public IqpLiveTradeData() : base(KindCode)
        {
        }

        public IqpLiveTradeData(RTData data) : base(data, KindCode)
        {
        }

        public int TradeCount { get { return Fields.Count / TradeFields; } }

        /// <summary>
        /// Field <paramref name="field"/> (0 Code to 6 SellerType) of trade <paramref name="trade"/>.
        /// </summary>
        public string TradeField(int trade, int field)
        {
            return Get(trade * TradeFields + field);
        }
    }
}
