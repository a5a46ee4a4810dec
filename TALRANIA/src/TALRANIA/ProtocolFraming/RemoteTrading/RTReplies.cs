/*
 * Typed views of reply frames, each fixing a kind code and naming positions in RTData.Fields. A
 * handler wraps an already decoded RTData with the view's RTData constructor, which copies the
 * fields and sets Kind to this class's code whatever the source's Kind was. The handler must pick
 * the class that matches the frame, or the names land on the wrong values. A field the frame did
 * not carry reads as "" instead of throwing, and every value stays a string for the caller to
 * parse.
 */
namespace TALRANIA.ProtocolFraming.RemoteTrading
{
    public class RTLogOnAcceptedData : RTData
    {
        public const string KindCode = "LOGONOK";

        public RTLogOnAcceptedData() : base(KindCode)
        {
        }

        /// <summary>
        /// Sets Kind to LOGONOK even if data arrived under another kind; check data.Kind before
        /// wrapping.
        /// </summary>
        public RTLogOnAcceptedData(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// Same layout as the PIN replies below: UserId at 0, Reason at 1.
    /// </summary>
    public class RTLogOnDeniedData : RTData
    {
        public const string KindCode = "LOGONNO";

        public RTLogOnDeniedData() : base(KindCode)
        {
        }

        public RTLogOnDeniedData(RTData data) : base(data, KindCode)
        {
        }

        /// <summary>
        /// A denial frame with only the user id reads Reason as "".
        /// </summary>
        public string UserId { get => Get(0); set => Set(0, value); }
        public string Reason { get => Get(1); set => Set(1, value); }
    }

    public class RTLogOnPinAcceptedData : RTData
    {
        public const string KindCode = "PINOK";

        public RTLogOnPinAcceptedData() : base(KindCode)
        {
        }

        public RTLogOnPinAcceptedData(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string Reason { get => Get(1); set => Set(1, value); }
    }

    public class RTLogOnPinDeniedData : RTData
    {
        public const string KindCode = "PINNO";

        public RTLogOnPinDeniedData() : base(KindCode)
        {
        }

        public RTLogOnPinDeniedData(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string Reason { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// Its two positions match the CHKCON request: UserId at 0, TerminalId at 1.
    /// </summary>
    public class RTCheckConnectStatusData : RTData
    {
        public const string KindCode = "CHKCONOK";

        public RTCheckConnectStatusData() : base(KindCode)
        {
        }

        public RTCheckConnectStatusData(RTData data) : base(data, KindCode)
        {
        }

        public string UserId { get => Get(0); set => Set(0, value); }
        public string TerminalId { get => Get(1); set => Set(1, value); }
    }

    public class RTInitBrokerInterfaceData : RTData
    {
        public const string KindCode = "BROKERIFOK";

        public RTInitBrokerInterfaceData() : base(KindCode)
        {
        }

        public RTInitBrokerInterfaceData(RTData data) : base(data, KindCode)
        {
        }

        /// <summary>
        /// A string as received; a frame without it gives "", which the caller must handle before
        /// any numeric parse.
        /// </summary>
        public string DefaultMaxOrderLot { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// Thirteen positions, 0 to 12. A shorter frame leaves the trailing names empty: a 10-field
    /// frame reads KSEISubAccountNo, SalesId and NoteSuspend as "".
    /// </summary>
    public class RTClientPortfolioHeaderData : RTData
    {
        public const string KindCode = "PFHEADEROK";

        public RTClientPortfolioHeaderData() : base(KindCode)
        {
        }

        public RTClientPortfolioHeaderData(RTData data) : base(data, KindCode)
        {
        }

        public string ClientId { get => Get(0); set => Set(0, value); }
        public string BankAccountNo1 { get => Get(1); set => Set(1, value); }
        public string BankID1 { get => Get(2); set => Set(2, value); }
        public string BankAccountNo3 { get => Get(3); set => Set(3, value); }
        public string BankID3 { get => Get(4); set => Set(4, value); }
        public string Phone { get => Get(5); set => Set(5, value); }
        public string Cellular { get => Get(6); set => Set(6, value); }
        public string ComplianceID { get => Get(7); set => Set(7, value); }
        public string Email { get => Get(8); set => Set(8, value); }
        public string Address { get => Get(9); set => Set(9, value); }
        public string KSEISubAccountNo { get => Get(10); set => Set(10, value); }
        public string SalesId { get => Get(11); set => Set(11, value); }
        public string NoteSuspend { get => Get(12); set => Set(12, value); }
    }

    /// <summary>
    /// ClientID and StockId sit at the same positions, 0 and 1, as in the TRADELIMIT request, so a
    /// reply can be matched to its request by those two.
    /// </summary>
    public class RTTradeLimitData : RTData
    {
        public const string KindCode = "TRADELIMITOK";

        public RTTradeLimitData() : base(KindCode)
        {
        }

        public RTTradeLimitData(RTData data) : base(data, KindCode)
        {
        }

        public string ClientID { get => Get(0); set => Set(0, value); }
        public string StockId { get => Get(1); set => Set(1, value); }
        public string TradeLimit { get => Get(2); set => Set(2, value); }
    }

    /// <summary>
    /// ClientID and StockID are at 0 and 1, as in the STOCKBAL request; Balance takes position 2,
    /// where that request carries BoardID.
    /// </summary>
    public class RTStockBalanceData : RTData
    {
        public const string KindCode = "STOCKBALOK";

        public RTStockBalanceData() : base(KindCode)
        {
        }

        public RTStockBalanceData(RTData data) : base(data, KindCode)
        {
        }

        public string ClientID { get => Get(0); set => Set(0, value); }
        public string StockID { get => Get(1); set => Set(1, value); }
        public string Balance { get => Get(2); set => Set(2, value); }
    }

    /// <summary>
    /// ClientID at 0, as in the CURRATIO request, then the ratio as a string at 1.
    /// </summary>
    public class RTCurrentRatioData : RTData
    {
        public const string KindCode = "CURRATIOOK";

        public RTCurrentRatioData() : base(KindCode)
        {
        }

        public RTCurrentRatioData(RTData data) : base(data, KindCode)
        {
        }

        public string ClientID { get => Get(0); set => Set(0, value); }
        public string ClientRatio { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// Same layout as RTCurrentRatioData, with PotentialRatio at position 1.
    /// </summary>
    public class RTPotentialRatioData : RTData
    {
        public const string KindCode = "POTRATIOOK";

        public RTPotentialRatioData() : base(KindCode)
        {
        }

        public RTPotentialRatioData(RTData data) : base(data, KindCode)
        {
        }

        public string ClientID { get => Get(0); set => Set(0, value); }
        public string PotentialRatio { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// Only the order id and side, at positions 0 and 1.
    /// </summary>
    public class RTOrderSaveData : RTData
    {
        public const string KindCode = "ORDEROK";

        public RTOrderSaveData() : base(KindCode)
        {
        }

        public RTOrderSaveData(RTData data) : base(data, KindCode)
        {
        }

        public string OrderID { get => Get(0); set => Set(0, value); }
        public string BuySell { get => Get(1); set => Set(1, value); }
    }

    /// <summary>
    /// Eight positions, 0 to 7; OrderID comes first as in ORDEROK, but BuySell is at 2 here and at
    /// 1 there, so the two views cannot share one index.
    /// </summary>
    public class RTOrderChangedData : RTData
    {
        public const string KindCode = "ORDERCHG";

        public RTOrderChangedData() : base(KindCode)
        {
        }

        public RTOrderChangedData(RTData data) : base(data, KindCode)
        {
        }

        public string OrderID { get => Get(0); set => Set(0, value); }
        public string ClientID { get => Get(1); set => Set(1, value); }
        public string BuySell { get => Get(2); set => Set(2, value); }
        public string Status { get => Get(3); set => Set(3, value); }
        public string Note { get => Get(4); set => Set(4, value); }
        public string Stock { get => Get(5); set => Set(5, value); }
        public string Price { get => Get(6); set => Set(6, value); }
        public string OrderLot { get => Get(7); set => Set(7, value); }
    }

    /// <summary>
    /// One field, the session value as a string.
    /// </summary>
    public class RTSessionData : RTData
    {
        public const string KindCode = "SESSION";

        public RTSessionData() : base(KindCode)
        {
        }

        public RTSessionData(RTData data) : base(data, KindCode)
        {
        }

        public string Session { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// The end of a list of table rows (frames whose kind is the table name and whose fields are its
    /// column values in column order): Table names the table, Info what the list was for.
    /// </summary>
    public class RTListEndData : RTData
    {
        /// <summary>
        /// Ends a run of row frames whose kinds are table names rather than one of the codes here.
        /// </summary>
        public const string KindCode = "END";

        public RTListEndData() : base(KindCode)
        {
        }

        public RTListEndData(RTData data) : base(data, KindCode)
        {
        }

        /// <summary>
        /// Table holds the same text as the kind of the row frames it closes, so a handler can tell
        /// which list is complete when several lists arrive one after another.
        /// </summary>
        public string Table { get => Get(0); set => Set(0, value); }
        public string Info { get => Get(1); set => Set(1, value); }
    }
}
