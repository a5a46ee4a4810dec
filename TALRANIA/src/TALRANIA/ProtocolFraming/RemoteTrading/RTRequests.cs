/*
 * Typed request messages the client builds for the trading server. Each class passes a kind code
 * to RTData and gives names to fixed positions in Fields. A new request starts with no fields, and
 * each setter pads every lower position with "", so fields can be set in any order and still keep
 * their places. Most classes can also rewrap an existing RTData under their own kind.
 * RTAllBoardDataRequest, RTAllBrokerDataRequest, RTInitBrokerInterfaceDataRequest and
 * RTPriceFraksiRequest can only be built new. Several kinds have a reply kind in RTReplies with
 * "OK" appended, such as CHKCON and CHKCONOK.
 */
namespace TALRANIA.ProtocolFraming.RemoteTrading
{
    /// <summary>
    /// Five positions, 0 to 4, in this order; one left unset stays "" in its place.
    /// </summary>
    public class RTLogOnData : RTData
    {
        public const string KindCode = "LOGON";

        public RTLogOnData() : base(KindCode)
        {
        }

        /// <summary>
        /// Copies data's fields and sets Kind to LOGON whatever data.Kind was.
        /// </summary>
        public RTLogOnData(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string Password { get => Get(1); set => Set(1, value); }
        public string TerminalId { get => Get(2); set => Set(2, value); }
        public string TradingChannel { get => Get(3); set => Set(3, value); }
        public string Version { get => Get(4); set => Set(4, value); }
    }

    /// <summary>
    /// UserId at 0 and the PIN text at 1; the PINOK and PINNO replies carry UserId at 0 as well.
    /// </summary>
    public class RTLogOnPin : RTData
    {
        public const string KindCode = "PIN";

        public RTLogOnPin() : base(KindCode)
        {
        }

        public RTLogOnPin(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string PIN { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// UserId, then old, then new value, the same three-position layout as CPWD below.
    /// </summary>
    public class RTChangePINDataRequest : RTData
    {
        public const string KindCode = "CPIN";

        public RTChangePINDataRequest() : base(KindCode)
        {
        }

        public RTChangePINDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string OldPIN { get => Get(1); set => Set(1, value); }
        public string NewPIN { get => Get(2); set => Set(2, value); }
    }

    /// <summary>
    /// Same shape as CPIN; only the kind code tells the two apart.
    /// </summary>
    public class RTChangePasswordDataRequest : RTData
    {
        public const string KindCode = "CPWD";

        public RTChangePasswordDataRequest() : base(KindCode)
        {
        }

        public RTChangePasswordDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string OldPassword { get => Get(1); set => Set(1, value); }
        public string NewPassword { get => Get(2); set => Set(2, value); }
    }

    /// <summary>
    /// Four positions; OrderId first, then Status, then the user and terminal that asked.
    /// </summary>
    public class RTOrderWithdrawData : RTData
    {
        public const string KindCode = "WITHDRAW";

        public RTOrderWithdrawData() : base(KindCode)
        {
        }

        public RTOrderWithdrawData(RTData data) : base(data, KindCode)
        {
        }

        public string OrderId { get => Get(0); set => Set(0, value); }
        public string Status { get => Get(1); set => Set(1, value); }
        public string UserId { get => Get(2); set => Set(2, value); }
        public string TerminalId { get => Get(3); set => Set(3, value); }
    }

    /// <summary>
    /// The widest request, with positions 0 to 52. Setting only OrderPrice (22) and OrderLot (23)
    /// on a new request leaves Fields with 24 entries, 0 to 21 filled with "". Positions 24 to 52
    /// are absent until a later one is set, though Get reads them as "" either way.
    /// </summary>
    public class RTOrderSaveDataRequest : RTData
    {
        public const string KindCode = "ORDER";

        public RTOrderSaveDataRequest() : base(KindCode)
        {
        }

        public RTOrderSaveDataRequest(RTData data) : base(data, KindCode)
        {
        }

        /// <summary>
        /// OrderId, ClientOrderId and MarketOrderId are three separate positions, 0 to 2; setting
        /// one does not fill the others.
        /// </summary>
        public string OrderId { get => Get(0); set => Set(0, value); }
        public string ClientOrderId { get => Get(1); set => Set(1, value); }
        public string MarketOrderId { get => Get(2); set => Set(2, value); }
        public string OrderDate { get => Get(3); set => Set(3, value); }
        public string MarketId { get => Get(4); set => Set(4, value); }
        public string BoardId { get => Get(5); set => Set(5, value); }
        public string BrokerId { get => Get(6); set => Set(6, value); }
        public string BuySell { get => Get(7); set => Set(7, value); }
        public string OrderType { get => Get(8); set => Set(8, value); }
        public string OrderExpire { get => Get(9); set => Set(9, value); }
        public string ExpireTime { get => Get(10); set => Set(10, value); }
        public string StockId { get => Get(11); set => Set(11, value); }
        public string StockType { get => Get(12); set => Set(12, value); }
        public string StockOptionId { get => Get(13); set => Set(13, value); }
        public string Scriptless { get => Get(14); set => Set(14, value); }
        public string LotInShare { get => Get(15); set => Set(15, value); }
        public string Advertisement { get => Get(16); set => Set(16, value); }
        /// <summary>
        /// ClientId sits at 17 here, unlike most requests, where it comes first.
        /// </summary>
        public string ClientId { get => Get(17); set => Set(17, value); }
        public string InvestorType { get => Get(18); set => Set(18, value); }
        public string CurrencyId { get => Get(19); set => Set(19, value); }
        public string CounterpartUserId { get => Get(20); set => Set(20, value); }
        public string CounterpartInvestorType { get => Get(21); set => Set(21, value); }
        public string OrderPrice { get => Get(22); set => Set(22, value); }
        public string OrderLot { get => Get(23); set => Set(23, value); }
        public string BasketOrder { get => Get(24); set => Set(24, value); }
        public string BasketSendTime { get => Get(25); set => Set(25, value); }
        public string OrderStatus { get => Get(26); set => Set(26, value); }
        public string TradeLimit { get => Get(27); set => Set(27, value); }
        public string StockBalance { get => Get(28); set => Set(28, value); }
        public string OverLimit { get => Get(29); set => Set(29, value); }
        public string Short { get => Get(30); set => Set(30, value); }
        public string ClientOfficeId { get => Get(31); set => Set(31, value); }
        public string SalesId { get => Get(32); set => Set(32, value); }
        public string DealerId { get => Get(33); set => Set(33, value); }
        public string ControllerId { get => Get(34); set => Set(34, value); }
        public string DoneVolume { get => Get(35); set => Set(35, value); }
        public string EntryTime { get => Get(36); set => Set(36, value); }
        public string EntryBy { get => Get(37); set => Set(37, value); }
        public string EntryTerminal { get => Get(38); set => Set(38, value); }
        public string SaveStatus { get => Get(39); set => Set(39, value); }
        /// <summary>
        /// UserId is at 40 here, not near the front as in the other requests.
        /// </summary>
        public string UserId { get => Get(40); set => Set(40, value); }
        public string NewClientId { get => Get(41); set => Set(41, value); }
        public string NewInvestorType { get => Get(42); set => Set(42, value); }
        public string NewTradeLimit { get => Get(43); set => Set(43, value); }
        public string NewOverLimit { get => Get(44); set => Set(44, value); }
        public string Liquidity { get => Get(45); set => Set(45, value); }
        public string CurrentRatio { get => Get(46); set => Set(46, value); }
        public string Counter { get => Get(47); set => Set(47, value); }
        public string TotalCounterSplit { get => Get(48); set => Set(48, value); }
        public string OldLot { get => Get(49); set => Set(49, value); }
        public string PrevOrderId { get => Get(50); set => Set(50, value); }
        public string ComplianceID { get => Get(51); set => Set(51, value); }
        /// <summary>
        /// HandleInst is the last position, 52; setting it on a new request first pads all 52
        /// positions before it.
        /// </summary>
        public string HandleInst { get => Get(52); set => Set(52, value); }
    }

    /// <summary>
    /// One field, ClientId; the PFHEADEROK reply returns thirteen positions starting with ClientId.
    /// </summary>
    public class RTClientPortfolioHeaderDataRequest : RTData
    {
        public const string KindCode = "PFHEADER";

        public RTClientPortfolioHeaderDataRequest() : base(KindCode)
        {
        }

        public RTClientPortfolioHeaderDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string ClientId { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// Same two positions, UserId then TerminalId, as the CHKCONOK reply, so a reply can be checked
    /// against the request field by field.
    /// </summary>
    public class RTCheckConnectDataRequest : RTData
    {
        public const string KindCode = "CHKCON";

        public RTCheckConnectDataRequest() : base(KindCode)
        {
        }

        public RTCheckConnectDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string TerminalId { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// One field, VersionRevision, as a string.
    /// </summary>
    public class RTAllStockDataRequest : RTData
    {
        public const string KindCode = "STOCKS";

        public RTAllStockDataRequest() : base(KindCode)
        {
        }

        public RTAllStockDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string VersionRevision { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// No constructor takes an existing RTData, so this request is only built new; BoardType is its
    /// one field.
    /// </summary>
    public class RTAllBoardDataRequest : RTData
    {
        public const string KindCode = "BOARDS";

        public RTAllBoardDataRequest() : base(KindCode)
        {
        }

        public string BoardType { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// Built new only, like BOARDS; VersionRevision at position 0 as in STOCKS.
    /// </summary>
    public class RTAllBrokerDataRequest : RTData
    {
        public const string KindCode = "BROKERS";

        public RTAllBrokerDataRequest() : base(KindCode)
        {
        }

        public string VersionRevision { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// UserId is the only field.
    /// </summary>
    public class RTAllClientDataRequest : RTData
    {
        public const string KindCode = "CLIENTS";

        public RTAllClientDataRequest() : base(KindCode)
        {
        }

        public RTAllClientDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// UserId is the only field, at position 0.
    /// </summary>
    public class RTClientARAPDataRequest : RTData
    {
        public const string KindCode = "ARAP";

        public RTClientARAPDataRequest() : base(KindCode)
        {
        }

        public RTClientARAPDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// Date comes before ClientId; swapping the setters does not change positions, but values given
    /// in the wrong order land under the wrong name.
    /// </summary>
    public class RTClientPortfolioDetailDataRequest : RTData
    {
        public const string KindCode = "PFDETAIL";

        public RTClientPortfolioDetailDataRequest() : base(KindCode)
        {
        }

        public RTClientPortfolioDetailDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string Date { get => Get(0); set => Set(0, value); }
        public string ClientId { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// Nine positions. Date is at 0 as in PFDETAIL, but ClientId is at 7 here and at 1 there, so
    /// fields copied by position between the two do not line up.
    /// </summary>
    public class RTClientPositionPortfolioDataRequest : RTData
    {
        public const string KindCode = "PFPOSITION";

        public RTClientPositionPortfolioDataRequest() : base(KindCode)
        {
        }

        public RTClientPositionPortfolioDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string Date { get => Get(0); set => Set(0, value); }
        public string UserId { get => Get(1); set => Set(1, value); }
        /// <summary>
        /// AsSales, AsDealer, AsController, Margin and NonMargin are plain strings; whatever flag
        /// text the caller sets goes into positions 2 to 6 unchanged.
        /// </summary>
        public string AsSales { get => Get(2); set => Set(2, value); }
        public string AsDealer { get => Get(3); set => Set(3, value); }
        public string AsController { get => Get(4); set => Set(4, value); }
        public string Margin { get => Get(5); set => Set(5, value); }
        public string NonMargin { get => Get(6); set => Set(6, value); }
        public string ClientId { get => Get(7); set => Set(7, value); }
        public string OfficeId { get => Get(8); set => Set(8, value); }
    }

    /// <summary>
    /// Four positions. ClientId and StockID at 0 and 1 match the TRADELIMITOK reply; Liquidity and
    /// BoardID are request-only.
    /// </summary>
    public class RTTradeLimitDataRequest : RTData
    {
        public const string KindCode = "TRADELIMIT";

        public RTTradeLimitDataRequest() : base(KindCode)
        {
        }

        public RTTradeLimitDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string ClientId { get => Get(0); set => Set(0, value); }
        public string StockID { get => Get(1); set => Set(1, value); }
        public string Liquidity { get => Get(2); set => Set(2, value); }
        public string BoardID { get => Get(3); set => Set(3, value); }
    }

    /// <summary>
    /// ClientId, StockId, then BoardID at 2, where the STOCKBALOK reply has Balance instead.
    /// </summary>
    public class RTStockBalanceDataRequest : RTData
    {
        public const string KindCode = "STOCKBAL";

        public RTStockBalanceDataRequest() : base(KindCode)
        {
        }

        public RTStockBalanceDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string ClientId { get => Get(0); set => Set(0, value); }
        public string StockId { get => Get(1); set => Set(1, value); }
        public string BoardID { get => Get(2); set => Set(2, value); }
    }

    /// <summary>
    /// UserId then BuySell, two positions.
    /// </summary>
    public class RTUserTradeLimitDataRequest : RTData
    {
        public const string KindCode = "USERLIMIT";

        public RTUserTradeLimitDataRequest() : base(KindCode)
        {
        }

        public RTUserTradeLimitDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string BuySell { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// No named fields and no constructor from RTData: a new instance carries the kind code and an
    /// empty Fields list.
    /// </summary>
    public class RTInitBrokerInterfaceDataRequest : RTData
    {
        public const string KindCode = "BROKERIF";

        public RTInitBrokerInterfaceDataRequest() : base(KindCode)
        {
        }

    }

    /// <summary>
    /// Like BROKERIF, only the kind code and no fields.
    /// </summary>
    public class RTPriceFraksiRequest : RTData
    {
        public const string KindCode = "FRAKSI";

        public RTPriceFraksiRequest() : base(KindCode)
        {
        }

    }

    /// <summary>
    /// OrderID at 0, UserID at 1.
    /// </summary>
    public class RTConfirmIPORequest : RTData
    {
        public const string KindCode = "IPO";

        public RTConfirmIPORequest() : base(KindCode)
        {
        }

        public RTConfirmIPORequest(RTData data) : base(data, KindCode)
        {
        }

        public string OrderID { get => Get(0); set => Set(0, value); }
        public string UserID { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// Twenty-five filter positions, 0 to 24, whose order differs from the ORDER request. For
    /// example, StockId is at 7 here and at 11 in RTOrderSaveDataRequest, and OrderId is at 12 here
    /// and at 0 there, so wrapping one as the other through the RTData constructor puts the names
    /// on the wrong values.
    /// </summary>
    public class RTAllOrderDataRequest : RTData
    {
        public const string KindCode = "ORDERS";

        public RTAllOrderDataRequest() : base(KindCode)
        {
        }

        public RTAllOrderDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string MarketId { get => Get(0); set => Set(0, value); }
        public string BoardId { get => Get(1); set => Set(1, value); }
        public string ControllerId { get => Get(2); set => Set(2, value); }
        public string ClientId { get => Get(3); set => Set(3, value); }
        public string DealerId { get => Get(4); set => Set(4, value); }
        public string SalesId { get => Get(5); set => Set(5, value); }
        public string BuySell { get => Get(6); set => Set(6, value); }
        public string StockId { get => Get(7); set => Set(7, value); }
        public string OrderPrice { get => Get(8); set => Set(8, value); }
        public string Custom { get => Get(9); set => Set(9, value); }
        public string OrderExpire { get => Get(10); set => Set(10, value); }
        public string Advertising { get => Get(11); set => Set(11, value); }
        public string OrderId { get => Get(12); set => Set(12, value); }
        public string Session { get => Get(13); set => Set(13, value); }
        public string OrderLot { get => Get(14); set => Set(14, value); }
        public string ViewOrder { get => Get(15); set => Set(15, value); }
        public string CheckRTOT { get => Get(16); set => Set(16, value); }
        public string OfficeID { get => Get(17); set => Set(17, value); }
        public string Cyber { get => Get(18); set => Set(18, value); }
        /// <summary>
        /// HendleInst is at 19 here; in the ORDER request the similarly named HandleInst is at 52.
        /// </summary>
        public string HendleInst { get => Get(19); set => Set(19, value); }
        public string ParentOrderID { get => Get(20); set => Set(20, value); }
        public string OnBehalf { get => Get(21); set => Set(21, value); }
        public string DeliveryTo { get => Get(22); set => Set(22, value); }
        public string RequestID { get => Get(23); set => Set(23, value); }
        /// <summary>
        /// The last position, 24; setting RowVersion alone on a new request makes 25 fields, with 0
        /// to 23 set to "".
        /// </summary>
        public string RowVersion { get => Get(24); set => Set(24, value); }
    }

    /// <summary>
    /// Asks for a margin client's current ratio (reply RTCurrentRatioData).
    /// </summary>
    public class RTCurrentRatioDataRequest : RTData
    {
        /// <summary>
        /// Only ClientId; the CURRATIOOK reply returns ClientID and ClientRatio.
        /// </summary>
        public const string KindCode = "CURRATIO";

        public RTCurrentRatioDataRequest() : base(KindCode)
        {
        }

        public RTCurrentRatioDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string ClientId { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// Asks for the ratio a client would have at a price (reply RTPotentialRatioData).
    /// </summary>
    public class RTPotentialRatioDataRequest : RTData
    {
        /// <summary>
        /// ClientId at 0, as in CURRATIO, with Price added at 1.
        /// </summary>
        public const string KindCode = "POTRATIO";

        public RTPotentialRatioDataRequest() : base(KindCode)
        {
        }

        public RTPotentialRatioDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string ClientId { get => Get(0); set => Set(0, value); }
        /// <summary>
        /// Price is kept as the caller's string; no number format is applied here.
        /// </summary>
        public string Price { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// Asks for the user's trades of the day, as Trade rows ended by an RTListEndData.
    /// </summary>
    public class RTAllTradeDataRequest : RTData
    {
        /// <summary>
        /// Two positions, UserId then FromTradeId.
        /// </summary>
        public const string KindCode = "TRADES";

        public RTAllTradeDataRequest() : base(KindCode)
        {
        }

        public RTAllTradeDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string FromTradeId { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// Subscribes or redeems (Type) units of an ETF for an amount.
    /// </summary>
    public class RTEtfOrderDataRequest : RTData
    {
        /// <summary>
        /// Five positions; UserId is last, at 4.
        /// </summary>
        public const string KindCode = "ETF";

        public RTEtfOrderDataRequest() : base(KindCode)
        {
        }

        public RTEtfOrderDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string ClientId { get => Get(0); set => Set(0, value); }
        /// <summary>
        /// Type is the caller's string at position 1; this class does not restrict its values.
        /// </summary>
        public string Type { get => Get(1); set => Set(1, value); }
        public string StockId { get => Get(2); set => Set(2, value); }
        public string Amount { get => Get(3); set => Set(3, value); }
        public string UserId { get => Get(4); set => Set(4, value); }
    }

    /// <summary>
    /// An order the server holds until its condition is met.
    /// </summary>
    public class RTSmartOrderDataRequest : RTData
    {
        /// <summary>
        /// Ten positions. Condition comes first, at 0, ahead of ClientId at 1, while the ORDER
        /// request keeps ClientId at 17.
        /// </summary>
        public const string KindCode = "SMART";

        public RTSmartOrderDataRequest() : base(KindCode)
        {
        }

        public RTSmartOrderDataRequest(RTData data) : base(data, KindCode)
        {
        }

        public string Condition { get => Get(0); set => Set(0, value); }
        public string ClientId { get => Get(1); set => Set(1, value); }
        public string ClientOrderId { get => Get(2); set => Set(2, value); }
        public string StockId { get => Get(3); set => Set(3, value); }
        public string Quantity { get => Get(4); set => Set(4, value); }
        public string Price { get => Get(5); set => Set(5, value); }
        public string BuySell { get => Get(6); set => Set(6, value); }
        public string Note { get => Get(7); set => Set(7, value); }
        public string ExpireDate { get => Get(8); set => Set(8, value); }
        /// <summary>
        /// UserId is the last position, 9; setting it alone pads positions 0 to 8 with "".
        /// </summary>
        public string UserId { get => Get(9); set => Set(9, value); }
    }
}
