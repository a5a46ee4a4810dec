/*
 * Typed request messages for the quote side. Each class passes its kind code to RTData and maps
 * named properties to fixed field positions through Get and Set. TOP20 asks for one ranking, QUOTE
 * and BOOK ask about one stock, and INTEREST turns pushes on or off. An unset field reads as "",
 * and a setter pads any lower positions with "".
 */
using TALRANIA.ProtocolFraming.RemoteTrading;

namespace TALRANIA.ProtocolFraming.IqpFraming
{
    public class IqpTop20Request : RTData
    {
        public const string KindCode = "TOP20";

        public IqpTop20Request() : base(KindCode)
        {
        }

        public IqpTop20Request(RTData data) : base(data, KindCode)
        {
        }

        /// <summary>
        /// Holds the one-character code of an EnumTop20Type value as a string; for
        /// Top_Gainers_goes_1 that is "+".
        /// </summary>
        public string Top20Type { get => Get(0); set => Set(0, value); }
    }

    public class IqpQuoteRequest : RTData
    {
        public const string KindCode = "QUOTE";

        public IqpQuoteRequest() : base(KindCode)
        {
        }

        public IqpQuoteRequest(RTData data) : base(data, KindCode)
        {
        }

        public string Code { get => Get(0); set => Set(0, value); }
        public string Board { get => Get(1); set => Set(1, value); }
    }

    public class IqpOrderBookRequest : RTData
    {
        public const string KindCode = "BOOK";

        public IqpOrderBookRequest() : base(KindCode)
        {
        }

        public IqpOrderBookRequest(RTData data) : base(data, KindCode)
        {
        }

        public string Code { get => Get(0); set => Set(0, value); }
    }

    /// <summary>
    /// Starts (Interest "1") or stops (Interest "0") the pushes of a Subject: quotes or the order
    /// book of Code, or the live trades.
    /// </summary>
    public class IqpInterestRequest : RTData
    {
        /// <summary>
        /// The values Subject takes; Code names the stock for QUOTE and BOOK.
        /// </summary>
        public const string SubjectQuote = "QUOTE", SubjectOrderBook = "BOOK", SubjectLiveTrade = "TRADE";

        public const string KindCode = "INTEREST";

        public IqpInterestRequest() : base(KindCode)
        {
        }

        public IqpInterestRequest(RTData data) : base(data, KindCode)
        {
        }

        public string Subject { get => Get(0); set => Set(0, value); }
        public string Code { get => Get(1); set => Set(1, value); }
        /// <summary>
        /// Interest sits last, at position 2; setting it on a new request first pads Subject and
        /// Code with "".
        /// </summary>
        public string Interest { get => Get(2); set => Set(2, value); }
    }
}
