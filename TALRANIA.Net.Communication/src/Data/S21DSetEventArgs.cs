/*
 * Defines the event arguments raised by S21DSet. Most constructors take the raw RTData and parse
 * it into the typed reply: RTDataEventArgs keeps that reply in Data, while several classes derive
 * from the reply type itself so that handlers read its fields on the argument. The arguments
 * raised by ListEnded carry only what the list end supplies (a client ID, a list of quote codes, a
 * book's code) or nothing. The Top20 and live-trade arguments turn their replies into arrays of
 * small row objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TALRANIA.ProtocolFraming.IqpFraming;
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.Net.Data
{
    /// <summary>
    /// Carries the reply that raised the event. Where a handler reads the reply's fields on the
    /// argument itself, the argument is the reply (EventHandler&lt;T&gt; takes any T).
    /// </summary>
    public class RTDataEventArgs<T> : EventArgs where T : RTData
    {
        public RTDataEventArgs(T data)
        {
            // Set once; handlers share the one parsed reply.
            Data = data;
        }

        public T Data { get; }
    }

    /// <summary>
    /// Each of the following wrappers parses the raw frame into its typed reply before the base
    /// constructor stores it.
    /// </summary>
    public class RTLogOnEventArgs : RTDataEventArgs<RTLogOnAcceptedData>
    {
        public RTLogOnEventArgs(RTData data) : base(new RTLogOnAcceptedData(data)) { }
    }

    public class RTLogOnDeniedEventArgs : RTDataEventArgs<RTLogOnDeniedData>
    {
        public RTLogOnDeniedEventArgs(RTData data) : base(new RTLogOnDeniedData(data)) { }
    }

    public class RTLogOnPinEventArgs : RTDataEventArgs<RTLogOnPinAcceptedData>
    {
        public RTLogOnPinEventArgs(RTData data) : base(new RTLogOnPinAcceptedData(data)) { }
    }

    public class RTLogOnPinDeniedEventArgs : RTDataEventArgs<RTLogOnPinDeniedData>
    {
        public RTLogOnPinDeniedEventArgs(RTData data) : base(new RTLogOnPinDeniedData(data)) { }
    }

    public class RTCheckConnectStatusEventArgs : RTDataEventArgs<RTCheckConnectStatusData>
    {
        public RTCheckConnectStatusEventArgs(RTData data) : base(new RTCheckConnectStatusData(data)) { }
    }

    public class RTClientPortfolioHeaderEventArgs : RTDataEventArgs<RTClientPortfolioHeaderData>
    {
        public RTClientPortfolioHeaderEventArgs(RTData data) : base(new RTClientPortfolioHeaderData(data)) { }
    }

    /// <summary>
    /// From here to RTOrderSaveEventArgs the base is the reply itself, so the argument has no Data
    /// property and the base constructor parses the frame.
    /// </summary>
    public class TradeLimitDataEventArgs : RTTradeLimitData
    {
        public TradeLimitDataEventArgs(RTData data) : base(data) { }
    }

    public class StockBalanceDataEventArgs : RTStockBalanceData
    {
        public StockBalanceDataEventArgs(RTData data) : base(data) { }
    }

    public class CurrentRatioEventArgs : RTCurrentRatioData
    {
        public CurrentRatioEventArgs(RTData data) : base(data) { }
    }

    public class PotentialRatioEventArgs : RTPotentialRatioData
    {
        public PotentialRatioEventArgs(RTData data) : base(data) { }
    }

    public class RTOrderSaveEventArgs : RTOrderSaveData
    {
        public RTOrderSaveEventArgs(RTData data) : base(data) { }
    }

    /// <summary>
    /// The cash of a client has arrived in Client_Cash.
    /// </summary>
    public class ClientPositionPorfolioDataEventArgs : EventArgs
    {
        public ClientPositionPorfolioDataEventArgs(string clientID)
        {
            // The Info of the Client_Cash list end.
            ClientID = clientID;
        }

        public string ClientID { get; }
    }

    /// <summary>
    /// The holdings of a client have arrived in Client_Stock.
    /// </summary>
    public class ClientPorfolioDetailDataEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A block of the stock list has arrived in Stock.
    /// </summary>
    public class StockDataEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The Quote rows of these codes have changed.
    /// </summary>
    public class QuoteDataEventArgs : EventArgs
    {
        public QuoteDataEventArgs(List<string> codeList)
        {
            // ListEnded passes a copy made before it clears its own list, so this list does not
            // change afterwards; a code may appear more than once.
            CodeList = codeList;
        }

        public List<string> CodeList { get; }
    }

    /// <summary>
    /// The OrderBook rows of this code have been replaced.
    /// </summary>
    public class BestQuoteEventArgs : EventArgs
    {
        public BestQuoteEventArgs(string code)
        {
            // The code from the OrderBook list end's Info.
            Code = code;
        }

        public string Code { get; }
    }

    public class Top20DataRow
    {
        public string StockCode { get; set; }
    }

    public class Top20DataEventArgs : EventArgs
    {
        public Top20DataEventArgs(RTData data)
        {
            // One Top20DataRow per code, in the order the reply lists them.
            var reply = new IqpTop20Data(data);
            Top20Type = reply.Top20Type;
            Top20DataRows = reply.StockCodes.Select(code => new Top20DataRow { StockCode = code }).ToArray();
        }

        public string Top20Type { get; }
        public Top20DataRow[] Top20DataRows { get; }
    }

    public partial class S21DSet
    {
        /// <summary>
        /// Declared inside S21DSet, so code outside names it S21DSet.RTOrderChangedEventArgs, and
        /// the same goes for the live-trade types below.
        /// </summary>
        public class RTOrderChangedEventArgs : RTOrderChangedData
        {
            public RTOrderChangedEventArgs(RTData data) : base(data) { }
        }

        /// <summary>
        /// Every value stays the text the reply carried.
        /// </summary>
        public class LiveTrade
        {
            public string Volume { get; set; }
            public string Change { get; set; }
            public string Time { get; set; }
            public string Price { get; set; }
            public string BuyerType { get; set; }
            public string SellerType { get; set; }
        }

        public class LiveTradeFrame
        {
            public string Code { get; set; }
            public LiveTrade TradeData { get; set; }
        }

        public class LiveTradeEventArgs : EventArgs
        {
            public LiveTradeEventArgs(RTData data)
            {
                var reply = new IqpLiveTradeData(data);
                // FrameData has exactly FrameCount entries, one per trade in the reply.
                FrameCount = reply.TradeCount;
                FrameData = new LiveTradeFrame[FrameCount];
                for (int i = 0; i < FrameCount; i++)
                {
                    // Field positions within a trade: 0 code, 1 time, 2 price, 3 volume, 4 change,
                    // 5 buyer type, 6 seller type.
                    FrameData[i] = new LiveTradeFrame
                    {
                        Code = reply.TradeField(i, 0),
                        TradeData = new LiveTrade
                        {
                            Time = reply.TradeField(i, 1),
                            Price = reply.TradeField(i, 2),
                            Volume = reply.TradeField(i, 3),
                            Change = reply.TradeField(i, 4),
                            BuyerType = reply.TradeField(i, 5),
                            SellerType = reply.TradeField(i, 6)
                        }
                    };
                }
            }

            public int FrameCount { get; }
            public LiveTradeFrame[] FrameData { get; }
        }
    }
}
