/*
 * Defines the typed tables and rows of S21DSet over ADO.NET DataTable and DataRow. Each table
 * names itself, declares columns as name/default pairs whose default's runtime type fixes the
 * column type, and may set a primary key that its FindBy methods use. Each table overrides
 * NewRowFromBuilder, so every row it creates is its own row class, and those classes read and
 * write columns through Get and Set, which take the column name from the calling property. A
 * property's type must be the exact type of its column's default, because Get unboxes with a plain
 * cast.
 */
using System;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TALRANIA.Net.Data
{
    public partial class S21DSet
    {
        /// <summary>
        /// A typed row: each property reads and writes the column of its own name.
        /// </summary>
        public abstract class S21Row : DataRow
        {
            /// <summary>
            /// Rows are built only by DataTable, which passes the builder from NewRowFromBuilder.
            /// </summary>
            protected S21Row(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// CallerMemberName fills column with the calling property's name: ClientName's getter
            /// reads column "ClientName".
            /// </summary>
            protected T Get<T>([CallerMemberName] string column = null)
            {
                // A plain unboxing cast: T must be the column's exact type (Get<int> on a double
                // column throws), and a column holding DBNull throws InvalidCastException.
                return (T)this[column];
            }

            protected void Set(object value, [CallerMemberName] string column = null)
            {
                // The DataRow indexer converts the value to the column's type and raises the row's
                // change events.
                this[column] = value;
            }
        }

        /// <summary>
        /// A typed table: its rows are TRow, also in the arrays that Select returns. Every column
        /// has a default, and values convert with the invariant culture.
        /// </summary>
        public abstract class S21Table<TRow> : TypedTableBase<TRow> where TRow : DataRow
        {
            protected S21Table(string name)
            {
                TableName = name;
                // Conversions follow this locale, so a string "1.5" stored in a double column
                // gives 1.5 whatever the machine's culture.
                Locale = CultureInfo.InvariantCulture;
            }

            /// <summary>
            /// The cast holds because NewRowFromBuilder creates every row of the table as TRow.
            /// </summary>
            public TRow this[int index] { get { return (TRow)Rows[index]; } }

            public int Count { get { return Rows.Count; } }

            /// <summary>
            /// Tells DataTable the concrete row type it works with.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }

            /// <summary>
            /// Arguments alternate name and default: ("Selected", false) adds a bool column
            /// defaulting to false, ("AC", 0.0) a double column.
            /// </summary>
            protected void AddColumns(params object[] nameDefaultPairs)
            {
                // An odd count runs past the array end on the last name, and a null default fails
                // at GetType.
                for (int i = 0; i < nameDefaultPairs.Length; i += 2)
                    Columns.Add(new DataColumn((string)nameDefaultPairs[i], nameDefaultPairs[i + 1].GetType()) { DefaultValue = nameDefaultPairs[i + 1] });
            }

            /// <summary>
            /// Names the key columns in order; DataTable then keeps them unique and non-null, and
            /// adding a duplicate key throws ConstraintException.
            /// </summary>
            protected void Key(params string[] columns)
            {
                PrimaryKey = Array.ConvertAll(columns, c => Columns[c]);
            }
        }

        /// <summary>
        /// Client rows keyed by ClientID; every column is a string except CurrentRatio, a double.
        /// </summary>
        public class ClientDataTable : S21Table<ClientRow>
        {
            public ClientDataTable() : base("Client")
            {
                AddColumns("ClientID", "", "ClientName", "", "ClientCategory", "", "NoApprove", "", "SuspendBuy", "", "SuspendSell", "", "MarginRatio", "", "CurrentRatio", 0.0, "Nationality", "", "OfficeID", "", "SalesPersonID", "", "DealerID", "", "ControllerID", "", "ComplianceID", "", "TaxFileNumber", "");
                Key("ClientID");
            }

            /// <summary>
            /// Returns null when no row has that ClientID.
            /// </summary>
            public ClientRow FindByClientID(string clientID)
            {
                return (ClientRow)Rows.Find(clientID);
            }

            /// <summary>
            /// DataTable calls this for NewRow, Rows.Add with values and loading, which makes every
            /// row a ClientRow.
            /// </summary>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new ClientRow(builder);
            }
        }

        public class ClientRow : S21Row
        {
            internal ClientRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string ClientID { get => Get<string>(); set => Set(value); }
            public string ClientName { get => Get<string>(); set => Set(value); }
            public string ClientCategory { get => Get<string>(); set => Set(value); }
            public string NoApprove { get => Get<string>(); set => Set(value); }
            public string SuspendBuy { get => Get<string>(); set => Set(value); }
            public string SuspendSell { get => Get<string>(); set => Set(value); }
            public string MarginRatio { get => Get<string>(); set => Set(value); }
            /// <summary>
            /// The only double property here; the others, MarginRatio included, are strings like
            /// their columns.
            /// </summary>
            public double CurrentRatio { get => Get<double>(); set => Set(value); }
            public string Nationality { get => Get<string>(); set => Set(value); }
            public string OfficeID { get => Get<string>(); set => Set(value); }
            public string SalesPersonID { get => Get<string>(); set => Set(value); }
            public string DealerID { get => Get<string>(); set => Set(value); }
            public string ControllerID { get => Get<string>(); set => Set(value); }
            public string ComplianceID { get => Get<string>(); set => Set(value); }
            public string TaxFileNumber { get => Get<string>(); set => Set(value); }
        }

        /// <summary>
        /// Cash figures per client keyed by ClientID; all columns are doubles except ClientID and
        /// CreditLimit.
        /// </summary>
        public class Client_CashDataTable : S21Table<Client_CashRow>
        {
            public Client_CashDataTable() : base("Client_Cash")
            {
                AddColumns("ClientID", "", "AC", 0.0, "Deposit", 0.0, "Sell", 0.0, "Buy", 0.0, "Loan", 0.0, "Bid", 0.0, "Offer", 0.0, "BuyRT", 0.0, "SellRT", 0.0, "Blocked", 0.0, "Interest", 0.0, "CreditLimit", "");
                Key("ClientID");
            }

            /// <summary>
            /// Null when the client has no cash row.
            /// </summary>
            public Client_CashRow FindByClientID(string clientID)
            {
                return (Client_CashRow)Rows.Find(clientID);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new Client_CashRow(builder);
            }
        }

        public class Client_CashRow : S21Row
        {
            internal Client_CashRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string ClientID { get => Get<string>(); set => Set(value); }
            public double AC { get => Get<double>(); set => Set(value); }
            public double Deposit { get => Get<double>(); set => Set(value); }
            public double Sell { get => Get<double>(); set => Set(value); }
            public double Buy { get => Get<double>(); set => Set(value); }
            public double Loan { get => Get<double>(); set => Set(value); }
            public double Bid { get => Get<double>(); set => Set(value); }
            public double Offer { get => Get<double>(); set => Set(value); }
            public double BuyRT { get => Get<double>(); set => Set(value); }
            public double SellRT { get => Get<double>(); set => Set(value); }
            public double Blocked { get => Get<double>(); set => Set(value); }
            public double Interest { get => Get<double>(); set => Set(value); }
            /// <summary>
            /// String, matching its "" default, unlike the numeric columns before it.
            /// </summary>
            public string CreditLimit { get => Get<string>(); set => Set(value); }
        }

        /// <summary>
        /// Stock holdings per client; the key pairs ClientID with StockID, so one client may hold
        /// many stocks and a stock appear under many clients.
        /// </summary>
        public class Client_StockDataTable : S21Table<Client_StockRow>
        {
            public Client_StockDataTable() : base("Client_Stock")
            {
                AddColumns("ClientID", "", "StockID", "", "StockName", "", "AvgPrice", 0.0, "NetBalanceInLot", 0.0, "NetBalance", 0.0, "Filter", 0.0, "MarketVal", 0.0, "StockVal", 0.0, "Unrealized", 0.0, "LqValue", 0.0);
                Key("ClientID", "StockID");
            }

            public Client_StockRow FindByClientIDStockID(string clientID, string stockID)
            {
                // Key values must follow the Key order, ClientID first: ("C1", "S1") and ("S1",
                // "C1") find different rows.
                return (Client_StockRow)Rows.Find(new object[] { clientID, stockID });
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new Client_StockRow(builder);
            }
        }

        /// <summary>
        /// Only the columns before LqValue hold strings; the amounts from AvgPrice on are doubles.
        /// </summary>
        public class Client_StockRow : S21Row
        {
            internal Client_StockRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string ClientID { get => Get<string>(); set => Set(value); }
            public string StockID { get => Get<string>(); set => Set(value); }
            public string StockName { get => Get<string>(); set => Set(value); }
            public double AvgPrice { get => Get<double>(); set => Set(value); }
            public double NetBalanceInLot { get => Get<double>(); set => Set(value); }
            public double NetBalance { get => Get<double>(); set => Set(value); }
            public double Filter { get => Get<double>(); set => Set(value); }
            public double MarketVal { get => Get<double>(); set => Set(value); }
            public double StockVal { get => Get<double>(); set => Set(value); }
            public double Unrealized { get => Get<double>(); set => Set(value); }
            public double LqValue { get => Get<double>(); set => Set(value); }
        }

        /// <summary>
        /// No primary key, so rows can repeat and Rows.Find can't be used on this table.
        /// </summary>
        public class OrderDataTable : S21Table<OrderRow>
        {
            public OrderDataTable() : base("Order")
            {
                // Selected is the only bool column; ClientName, ControlList and MsgHistory have no
                // property on OrderRow and are read through the row's column indexer.
                AddColumns("OrderID", "", "ClientID", "", "StockID", "", "BoardID", "", "BuySell", "", "OrderStatus", "", "OrderPrice", 0.0, "OrderLot", 0.0, "OrderVolume", 0.0, "DoneVolume", 0.0, "DoneLot", 0.0, "OutstandingLot", 0.0, "OutstandingVolume", 0.0, "Amount", 0.0, "EntryTime", "", "MarketOrderID", "", "OrderExpire_UI", "", "ClientOrderID", "", "Selected", false,
                    "ClientName", "", "ControlList", "", "MsgHistory", "");
                // The names the order grids bind, after the columns that the server's rows fill in order.
                Columns.Add("Time", typeof(string), "EntryTime");
                Columns.Add("Lot", typeof(double), "OrderLot");
                Columns.Add("Status", typeof(string), "OrderStatus");
                Columns.Add("Price", typeof(double), "OrderPrice");
                Columns.Add("Volume", typeof(double), "OrderVolume");
                Columns.Add("RemLot", typeof(double), "OutstandingLot");
                // Expression columns are read-only and recompute as their sources change:
                // DoneVolume 500 at OrderPrice 1200 gives Done_Amount 600000.
                Columns.Add("Done_Amount", typeof(double), "DoneVolume * OrderPrice");
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new OrderRow(builder);
            }
        }

        /// <summary>
        /// Covers the stored columns up to Selected; the columns Time to Done_Amount are read by
        /// name.
        /// </summary>
        public class OrderRow : S21Row
        {
            internal OrderRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string OrderID { get => Get<string>(); set => Set(value); }
            public string ClientID { get => Get<string>(); set => Set(value); }
            public string StockID { get => Get<string>(); set => Set(value); }
            public string BoardID { get => Get<string>(); set => Set(value); }
            public string BuySell { get => Get<string>(); set => Set(value); }
            public string OrderStatus { get => Get<string>(); set => Set(value); }
            public double OrderPrice { get => Get<double>(); set => Set(value); }
            public double OrderLot { get => Get<double>(); set => Set(value); }
            public double OrderVolume { get => Get<double>(); set => Set(value); }
            public double DoneVolume { get => Get<double>(); set => Set(value); }
            public double DoneLot { get => Get<double>(); set => Set(value); }
            public double OutstandingLot { get => Get<double>(); set => Set(value); }
            public double OutstandingVolume { get => Get<double>(); set => Set(value); }
            public double Amount { get => Get<double>(); set => Set(value); }
            public string EntryTime { get => Get<string>(); set => Set(value); }
            public string MarketOrderID { get => Get<string>(); set => Set(value); }
            public string OrderExpire_UI { get => Get<string>(); set => Set(value); }
            public string ClientOrderID { get => Get<string>(); set => Set(value); }
            /// <summary>
            /// A bool column, so Get&lt;bool&gt; matches its false default.
            /// </summary>
            public bool Selected { get => Get<bool>(); set => Set(value); }
        }

        /// <summary>
        /// Book entries with no primary key; every column, Lot and Price included, is a string.
        /// </summary>
        public class OrderBookDataTable : S21Table<OrderBookRow>
        {
            public OrderBookDataTable() : base("OrderBook")
            {
                AddColumns("StockCode", "", "BuySell", "", "Number", "", "Lot", "", "Price", "");
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new OrderBookRow(builder);
            }
        }

        /// <summary>
        /// All five properties are strings, so Lot and Price are text here.
        /// </summary>
        public class OrderBookRow : S21Row
        {
            internal OrderBookRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string StockCode { get => Get<string>(); set => Set(value); }
            public string BuySell { get => Get<string>(); set => Set(value); }
            public string Number { get => Get<string>(); set => Set(value); }
            public string Lot { get => Get<string>(); set => Set(value); }
            public string Price { get => Get<string>(); set => Set(value); }
        }

        /// <summary>
        /// Quotes keyed by Code; Code, Name and TOPTOV are strings and the prices and index values
        /// are doubles.
        /// </summary>
        public class QuoteDataTable : S21Table<QuoteRow>
        {
            public QuoteDataTable() : base("Quote")
            {
                AddColumns("Code", "", "Name", "", "TOPTOV", "", "LastTradedPrice", 0.0, "ClosePrice", 0.0, "OpenPrice", 0.0, "HighTradedPrice", 0.0, "LowTradePrice", 0.0, "AveragePrice", 0.0, "PriceChange", 0.0, "PercentageChange", 0.0, "TradableValue", 0.0, "TradableVolume", 0.0, "TotalFrequency", 0.0, "LastIndex", 0.0, "OpenIndex", 0.0, "HighIndex", 0.0, "LowIndex", 0.0, "CloseIndex", 0.0, "IndexChange", 0.0);
                Key("Code");
            }

            /// <summary>
            /// Null when no quote has that code.
            /// </summary>
            public QuoteRow FindByCode(string code)
            {
                return (QuoteRow)Rows.Find(code);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new QuoteRow(builder);
            }
        }

        public class QuoteRow : S21Row
        {
            internal QuoteRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string Code { get => Get<string>(); set => Set(value); }
            public string Name { get => Get<string>(); set => Set(value); }
            /// <summary>
            /// A string, unlike the numeric columns after it.
            /// </summary>
            public string TOPTOV { get => Get<string>(); set => Set(value); }
            public double LastTradedPrice { get => Get<double>(); set => Set(value); }
            public double ClosePrice { get => Get<double>(); set => Set(value); }
            public double OpenPrice { get => Get<double>(); set => Set(value); }
            public double HighTradedPrice { get => Get<double>(); set => Set(value); }
            public double LowTradePrice { get => Get<double>(); set => Set(value); }
            public double AveragePrice { get => Get<double>(); set => Set(value); }
            public double PriceChange { get => Get<double>(); set => Set(value); }
            public double PercentageChange { get => Get<double>(); set => Set(value); }
            public double TradableValue { get => Get<double>(); set => Set(value); }
            public double TradableVolume { get => Get<double>(); set => Set(value); }
            public double TotalFrequency { get => Get<double>(); set => Set(value); }
            public double LastIndex { get => Get<double>(); set => Set(value); }
            public double OpenIndex { get => Get<double>(); set => Set(value); }
            public double HighIndex { get => Get<double>(); set => Set(value); }
            public double LowIndex { get => Get<double>(); set => Set(value); }
            public double CloseIndex { get => Get<double>(); set => Set(value); }
            public double IndexChange { get => Get<double>(); set => Set(value); }
        }

        /// <summary>
        /// Rights per user keyed by UserID; every column is a string.
        /// </summary>
        public class RTUserDataTable : S21Table<RTUserRow>
        {
            public RTUserDataTable() : base("RTUser")
            {
                AddColumns("UserID", "", "AsController", "", "AsDealer", "", "AsSales", "", "AsClient", "", "OrderEntryBuy", "", "OrderEntrySell", "", "AmmendOrderBuy", "", "WithdrawOrder", "");
                Key("UserID");
            }

            /// <summary>
            /// Null when the user is not in the table.
            /// </summary>
            public RTUserRow FindByUserID(string userID)
            {
                return (RTUserRow)Rows.Find(userID);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new RTUserRow(builder);
            }
        }

        public class RTUserRow : S21Row
        {
            internal RTUserRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string UserID { get => Get<string>(); set => Set(value); }
            public string AsController { get => Get<string>(); set => Set(value); }
            public string AsDealer { get => Get<string>(); set => Set(value); }
            public string AsSales { get => Get<string>(); set => Set(value); }
            public string AsClient { get => Get<string>(); set => Set(value); }
            public string OrderEntryBuy { get => Get<string>(); set => Set(value); }
            public string OrderEntrySell { get => Get<string>(); set => Set(value); }
            public string AmmendOrderBuy { get => Get<string>(); set => Set(value); }
            public string WithdrawOrder { get => Get<string>(); set => Set(value); }
        }

        /// <summary>
        /// Stocks keyed by StockID; every column is a string except ExercisePrice, a double.
        /// </summary>
        public class StockDataTable : S21Table<StockRow>
        {
            public StockDataTable() : base("Stock")
            {
                AddColumns("StockID", "", "StockName", "", "SuspendBuy", "", "SuspendSell", "", "Margin", "", "Notifikasi", "", "NotifikasiDetail", "", "Remarks2", "", "SectorID", "", "InstrCode", "", "Lot", "", "ExercisePrice", 0.0);
                Key("StockID");
            }

            /// <summary>
            /// Null when the stock is unknown.
            /// </summary>
            public StockRow FindByStockID(string stockID)
            {
                return (StockRow)Rows.Find(stockID);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new StockRow(builder);
            }
        }

        public class StockRow : S21Row
        {
            internal StockRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string StockID { get => Get<string>(); set => Set(value); }
            public string StockName { get => Get<string>(); set => Set(value); }
            public string SuspendBuy { get => Get<string>(); set => Set(value); }
            public string SuspendSell { get => Get<string>(); set => Set(value); }
            public string Margin { get => Get<string>(); set => Set(value); }
            public string Notifikasi { get => Get<string>(); set => Set(value); }
            public string NotifikasiDetail { get => Get<string>(); set => Set(value); }
            public string Remarks2 { get => Get<string>(); set => Set(value); }
            public string SectorID { get => Get<string>(); set => Set(value); }
            public string InstrCode { get => Get<string>(); set => Set(value); }
            /// <summary>
            /// Text here, unlike the numeric lot columns of the order and holding tables.
            /// </summary>
            public string Lot { get => Get<string>(); set => Set(value); }
            public double ExercisePrice { get => Get<double>(); set => Set(value); }
        }

        /// <summary>
        /// A single-column table whose only column, BoardID, is also its key.
        /// </summary>
        public class BoardDataTable : S21Table<BoardRow>
        {
            public BoardDataTable() : base("Board")
            {
                AddColumns("BoardID", "");
                Key("BoardID");
            }

            /// <summary>
            /// Null when the board is not listed.
            /// </summary>
            public BoardRow FindByBoardID(string boardID)
            {
                return (BoardRow)Rows.Find(boardID);
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new BoardRow(builder);
            }
        }

        public class BoardRow : S21Row
        {
            internal BoardRow(DataRowBuilder builder) : base(builder)
            {
            }

            public string BoardID { get => Get<string>(); set => Set(value); }
        }

    }
}
