using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Static catalogue of the terminal's screens, keyed by form number. The helpers open a screen
    /// as an inner child (MdiChild) or a separate window (FormChild), keep Singleton screens
    /// unique, number Generic copies and pass the stock code through a StockID property.
    /// </summary>
    public class FormsCollectionManager
    {
        /// <summary>
        /// Shared scratch buffer for GetFromCount. It is cleared on every call, so calls must not
        /// overlap.
        /// </summary>
        static List<int> _countList = new List<int>();

        /// <summary>
        /// One catalogue entry. It is a struct stored boxed in a Hashtable, so each cast reads a
        /// copy. Changing a field on that copy doesn't change the catalogue.
        /// </summary>
        struct StFormList
        {
            public int FormNumber;
            public string Name;
            public string Title;
            public S21FormCategories Category;
            public System.Windows.Size DefaultSize;
            public bool AddTabs;
            public bool IsLogin;

            public StFormList(int formNumber, string name, string title, S21FormCategories categories,System.Windows.Size size, bool addTabs, bool isLogin)
            {
                FormNumber = formNumber;
                Name = name;
                Title = title;
                Category = categories;
                DefaultSize = size;
                AddTabs = addTabs;
                IsLogin = isLogin;
            }
        }


        /// <summary>
        /// These values are compared as ints throughout. CloseFormOrder and GetSendPrice use the
        /// literal 3, so IsOrderType must keep that value.
        /// </summary>
        public enum S21FormCategories
        {
            None=0,
            Generic=1,
            Singleton=2,
            IsOrderType=3,
        };

        /// <summary>
        /// The catalogue is built when the class is first used. Entry 603 reads the main window's
        /// container size at that moment, so the first use must come after
        /// Application.Current.MainWindow is a MainWindow. Otherwise the type initializer throws
        /// and the class stays unusable. That size is captured once, and later resizing doesn't
        /// change it. Each key must equal its entry's FormNumber, and each Name must be a full type
        /// name that create_form can resolve.
        /// </summary>
        static Hashtable formList = new Hashtable
        {
            {(int)EnumS21FormType.Form006FastOrder,new StFormList((int)EnumS21FormType.Form006FastOrder,typeof(FastOrderLayout).ToString(),"Fast Order", 
                FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(500,600),true,true)},

            {(int)EnumS21FormType.Form007OrderEntry,new StFormList((int)EnumS21FormType.Form007OrderEntry,typeof(OrderEntryLayout).ToString(),"Order Entry", 
                FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,580),true,false)},
            
            {(int)EnumS21FormType.Form008QuickOrder,new StFormList((int)EnumS21FormType.Form008QuickOrder,typeof(QuickOrderLayout).ToString(),"Quick Order", 
                FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(350,410),true,true)},

            {(int)EnumS21FormType.Form009QuickOrderMini,new StFormList((int)EnumS21FormType.Form009QuickOrderMini,typeof(QuickOrderMiniLayout).ToString(),
                    "Speed Order", FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(350,150), true,true)},
            
            {(int)EnumS21FormType.Form010OrderAmend,new StFormList((int)EnumS21FormType.Form010OrderAmend,typeof(OrderAmendLayout).ToString(),
                    "Order Amend", FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,400), true,false)},
            {(int)EnumS21FormType.Form011OrderWithdraw,new StFormList((int)EnumS21FormType.Form011OrderWithdraw,typeof(OrderWithdrawLayout).ToString(),
                    "Order Withdraw", FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,400), true,false)},
            {(int)EnumS21FormType.Form020OrderEntryETF,new StFormList((int)EnumS21FormType.Form020OrderEntryETF,typeof(OrderEntryETF).ToString(),"Order ETF", 
                FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(500,450),true,true)},
            
            {(int)EnumS21FormType.Form021OrderMultiple,new StFormList((int)EnumS21FormType.Form021OrderMultiple,typeof(OrderMultipleLayout).ToString(),"Matrix Order", 
                FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(700,580),true,true)},
            
            {(int)EnumS21FormType.Form022OrderExercise,new StFormList((int)EnumS21FormType.Form022OrderExercise,typeof(OrderExerciseLayout).ToString(),"Order Exercise", 
                FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,550),true,true)},
            
            {(int)EnumS21FormType.Form023OrderAdvBuy,new StFormList((int)EnumS21FormType.Form023OrderAdvBuy,typeof(OrderAdvBuyLayout).ToString(),
                    "Advertisement Buy", FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,450), true,true)},
            
            {(int)EnumS21FormType.Form024OrderAdvSell,new StFormList((int)EnumS21FormType.Form024OrderAdvSell,typeof(OrderAdvSellLayout).ToString(),
                    "Advertisement Sell", FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,450), true,true)},
            
            {(int)EnumS21FormType.Form025OrderMatrixLayout,new StFormList((int)EnumS21FormType.Form025OrderMatrixLayout,typeof(OrderMatrix).ToString(),"Matrix Order", 
                FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(650,400),true,true)},
            
            {(int)EnumS21FormType.FormChangePassword,new StFormList((int)EnumS21FormType.FormChangePassword,typeof(ChangePasswordLayout).ToString(),"Change Password", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(350,200),true,true)},
            
            {(int)EnumS21FormType.FormChangePin,new StFormList((int)EnumS21FormType.FormChangePin,typeof(ChangePINLayout).ToString(),"Change PIN", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(350,200),true,true)},
            {(int)EnumS21FormType.Form033ForgetPin,new StFormList((int)EnumS21FormType.Form033ForgetPin,typeof(ForgotPINLayout).ToString(),"Forgot PIN", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(350,300),true,true)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {(int)EnumS21FormType.Form040SmartOrderlist,new StFormList((int)EnumS21FormType.Form040SmartOrderlist,typeof(SmartOrderListLayout).ToString(),"Smart Order List"
                , FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,500),true,false)},
            
#endif
            {(int)EnumS21FormType.Form041SmartBuy,new StFormList((int)EnumS21FormType.Form041SmartBuy,typeof(SmartOrderBuyLayout).ToString(),"Smart Buy"
                , FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,470),true,false)},
            
#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {(int)EnumS21FormType.Form042SmartSell,new StFormList((int)EnumS21FormType.Form042SmartSell,typeof(SmartOrderSellLayout).ToString(),"Smart Sell"
                , FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,500),true,false)},
            
#endif
            {(int)EnumS21FormType.Form043SmartOrderOCO,new StFormList((int)EnumS21FormType.Form043SmartOrderOCO,typeof(SmartOrderOCOLayout).ToString(),
                    "Smart One Cancel Other", 
                FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,500),true,false)},
            
            {(int)EnumS21FormType.Form044SmartPortfolio,new StFormList((int)EnumS21FormType.Form044SmartPortfolio,typeof(SmartOrderPortfolioLayout).ToString(),"Smart Portfolio"
                , FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,500),true,false)},
            
#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {(int)EnumS21FormType.Form045SmartTrailingSell,new StFormList((int)EnumS21FormType.Form045SmartTrailingSell,typeof(SmartOrderTrailingLayout).ToString(),
                    "Smart Trailing Sell", FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,500),true,false)},

#endif
            {(int)EnumS21FormType.Form101Portfolio,new StFormList((int)EnumS21FormType.Form101Portfolio,typeof(PortfolioLayout).ToString(),"Portfolio", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,550),true,false)},

            {(int)EnumS21FormType.Form102Acountinfo,new StFormList((int)EnumS21FormType.Form102Acountinfo,typeof(AccountInfoLayout).ToString(),
                    "Account Info", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(450,540),true,false)},

            {(int)EnumS21FormType.Form103WithdrawCash,new StFormList((int)EnumS21FormType.Form103WithdrawCash,typeof(WithdrawCashLayout).ToString(),
                    "Withdraw Cash", FormsCollectionManager.S21FormCategories.IsOrderType,new System.Windows.Size(800,550),true,true)},
            
            {104,new StFormList(104,typeof(MarginAlertLayout).ToString(),
                    "Margin Alert", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(700,400),true,true)},

            {(int)EnumS21FormType.Form200AllOrder,new StFormList((int)EnumS21FormType.Form200AllOrder,typeof(OrderListLayaout).ToString(),"Order List", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(850,500),true,false)},

            {(int)EnumS21FormType.Form204TradeList,new StFormList((int)EnumS21FormType.Form204TradeList,typeof(TradeListLayout).ToString(),"Trade List", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(850,500),true,false)},

            {300,new StFormList(300,typeof(Time_n_TradeLayout).ToString(),"Time Trade", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(734,714),true,false)},

            {301,new StFormList(301,typeof(TradeDoneLayout).ToString(),"Trade Done", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(734,714),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {302,new StFormList(302,typeof(BrokerTrxDetailLayout).ToString(),
                    "Trades by Broker", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(500,500),true,false)},

#endif
            {303,new StFormList(303,typeof(StockTrxDetailLayout).ToString(),
                    "Trades by Stock", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(550,450),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {304,new StFormList(304,typeof(StockBrokerSumLayout).ToString(),
                    "Stock Broker Summary", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(800,450),true,false)},

            {305,new StFormList(305,typeof(NetBuySellBrokerLayout).ToString(),
                "Net Buy Sell Broker", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},
            {306,new StFormList(306,typeof(NetBuySellBrokerDomesticLayout).ToString(),
                "Net Buy Sell Broker Domestic", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},
            {307,new StFormList(307,typeof(NetBuySellBrokerForeignLayout).ToString(),
                "Net Buy Sell Broker Foreign", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},
            {308,new StFormList(308,typeof(NetBuySellStockLayout).ToString(),
                "Net Buy Sell Stock", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},
            {309,
                new StFormList(309,typeof(NetBuySellStockDomesticLayout).ToString(),
                "Net Buy Sell Stock Domestic", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},
            {310,new StFormList(310,typeof(NetBuySellStockForeignLayout).ToString(),
                "Net Buy Sell Stock Foreign", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},

#endif
            {311,new StFormList(311,typeof(NetBuySellStockAllLayout).ToString(),
                "Net Buy Sell Stock", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {312,new StFormList(312,typeof(NetBuySellBrokerAllLayout).ToString(),
                "Net Buy Sell Broker", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},

            {313,new StFormList(313,typeof(NetBuySellForignAllLayout).ToString(),
                "Net Buy Sell Foreign", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(950,600),true,false)},

            {320,new StFormList(320,typeof(MarketSummaryLayout).ToString(),
                "Market Summary", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(480,600),true,false)},

#endif
            {(int)EnumS21FormType.Form330OrderTracking,new StFormList((int)EnumS21FormType.Form330OrderTracking,typeof(OrderTrackingLayout).ToString(),"Order Tracking",
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,450),true,false)},
            
            {340,new StFormList(340,typeof(ChartGridLayout).ToString(),"Historical Stock Table", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(800,450),true,false)},
            
#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {(int)EnumS21FormType.Form400WebReport,new StFormList((int)EnumS21FormType.Form400WebReport,typeof(WebReportLayout).ToString(),"Web Report", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,true)},

#endif
            {(int)EnumS21FormType.Form410ForgetPin,new StFormList((int)EnumS21FormType.Form410ForgetPin,typeof(ForgotPINLayout).ToString(),"Forget PIN", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(500,570),true,true)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {421,new StFormList(421,typeof(ChartLayout).ToString(),"Advanced Intraday Chart"
                , FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},

            {422,new StFormList(422,typeof(HistoricalChartLayout).ToString(),"Advanced Historical Chart", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},

            {423,new StFormList(423,typeof(ChartLiteLayout).ToString(),"Intraday Chart", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},

            {424,new StFormList(424,typeof(HistoricalChartLiteLayout).ToString(),"Historical Chart", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},
            

            {431,new StFormList(431,typeof(HeatMapLayout).ToString(),"Heat Map", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},

            {432,new StFormList(432,typeof(StockScreenerLayout).ToString(),
                    "Stock Screener", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},

#endif
            {451,new StFormList(451,typeof(CompanyProfileLayout).ToString(),
                    "Company Profile", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},

            {452,new StFormList(452,typeof(IncomeStatementLayout).ToString(),
                    "Income Statement", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {453,new StFormList(453,typeof(IncomeStatementCompareLayout).ToString(),
                    "Income Statement Compare", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(900,600),true,false)},

            {471,new StFormList(471,typeof(TradingResourcesLayout).ToString(),
                    "Trading Resources", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(900,600),true,false)},

#endif
            {(int)EnumS21FormType.Form500StockView,new StFormList((int)EnumS21FormType.Form500StockView,typeof(FavStocksLayout).ToString(),"Favorite Stock", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(900,400),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {510,new StFormList(510,typeof(StockValuationLayout).ToString(),"Stock Valuation", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,600),true,false)},

            {520,new StFormList(520,typeof(AllStocksLayout).ToString(),"All Stock", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,600),true,false)},

            {521,new StFormList(521,typeof(AllSectorLayout).ToString(),"All Indices", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,600),true,false)},

            {522,new StFormList(522,typeof(AllBrokerLayout).ToString(),"All Broker", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,600),true,false)},

            {523,new StFormList(523,typeof(AllStockLayout).ToString(),"All Stock", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,600),true,false)},

            {524,new StFormList(524,typeof(IDXSpecialNotationLayout).ToString(),"IDX Special Notation", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(600,450),true,false)},

            {525,new StFormList(525,typeof(IDXWatchlistLayout).ToString(),"IDX Watchlist", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(600,450),true,false)},

            {526,new StFormList(526,typeof(IDXSectorCardsLayout).ToString(),"IDX Sector Cards", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(750,450),true,false)},

            {(int)EnumS21FormType.Form527IDXStockCardsLayout,new StFormList((int)EnumS21FormType.Form527IDXStockCardsLayout,typeof(IDXStockCardsLayout).ToString(),"Indices Detail", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(850,750),true,false)},
            {528,new StFormList(528, typeof(IDXSubIndustryCardsLayout).ToString(), "IDX SubIndustry Cards",
                FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(850, 600), true, false)},
            
#endif
            {529,new StFormList(529,typeof(TradingCalculatorLayout).ToString(),
                "Trading Calculator", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(430,550),true,false)},

            {530,new StFormList(530,typeof(PivotCalculatorLayout).ToString(),
                "Pivot Calculator", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,450),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {531,new StFormList(531,typeof(HighLowPerfomanceLayout).ToString(),
                "HighLow Perfomance", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,450),true,false)},

            {532,new StFormList(532,typeof(StockETFLayout).ToString(),
                "Stock ETF", FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,450),true,false)},

#endif
            {561,new StFormList(561,typeof(Top20StocksLayout).ToString(),
                "Top 20 Stocks", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(900,600),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {562,new StFormList(562,typeof(Top20BrokersLayout).ToString(),
                "Top 20 Brokers", FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(700,600),true,false)},

#endif
            {(int)EnumS21FormType.Form600OrderBook,new StFormList((int)EnumS21FormType.Form600OrderBook,typeof(OrderBookLayout).ToString(),"Order Book"
                , FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(325,340),true,false)},

            {601,new StFormList(601,typeof(OrderBookRedis).ToString(),"Stock Book", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(600,450),true,false)},

            {602,new StFormList(602,typeof(OrderBookEtfLayout).ToString(),"Order Book ETF", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(500,450),true,false)},


            {603,new StFormList(603,typeof(StockDetailLayout).ToString(),"Stock Detail", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(((MainWindow)Application.Current.MainWindow).Container.ActualWidth,
                ((MainWindow)Application.Current.MainWindow).Container.ActualHeight),true,false)},

            {700,new StFormList(700,typeof(LivetradeLayout).ToString(),"Live Trade"
                , FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(550,680),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {701,new StFormList(701,typeof(LivetradeRedis).ToString(),"Live Trade Redis", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(550,680),true,false)},

            {800,new StFormList(800,typeof(NewsLayout).ToString(),"News", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(800,450),true,false)},

            {801,new StFormList(801,typeof(CurrencyLayout).ToString(),"Currency", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(800,450),true,false)},

#endif
            {802,new StFormList(802,typeof(NewsIqpLayout).ToString(),"News Iqp", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(800,450),true,false)},

#if INCLUDE_UNWRITTEN_SCREENS // not written: nothing in the first commit says what they show or where it comes from
            {803,new StFormList(803,typeof(RegionalIndexLayout).ToString(),"Regional Index", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(800,450),true,false)},

            {900,new StFormList(900,typeof(CorporateActionLayout).ToString(),"Corporate Action", 
                FormsCollectionManager.S21FormCategories.Generic,new System.Windows.Size(800,450),true,false)},

            {901,new StFormList(901,typeof(MI_CA_Bonus_Layout).ToString(),
                    "Corporate Action Bonus", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(800,450),true,false)},

            {902,new StFormList(902,typeof(MI_CA_Dividen_Layout).ToString(),
                    "Corporate Action Dividen", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(800,450),true,false)},

            {903,new StFormList(903,typeof(MI_CA_IPO_Layout).ToString(),
                    "Corporate Action IPO", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(1200,450),true,false)},

            {904,new StFormList(904,typeof(MI_CA_Konversi_Layout).ToString(),
                    "Corporate Action Konversi", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(800,450),true,false)},

            {905,new StFormList(905,typeof(MI_CA_PublicExpose_Layout).ToString(),
                    "Corporate Action Public Expose", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(800,450),true,false)},

            {906,new StFormList(906,typeof(MI_CA_Reverse_Layout).ToString(),
                    "Corporate Action Reverse", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(800,450),true,false)},

            {907,new StFormList(907,typeof(MI_CA_Right_Layout).ToString(),
                    "Corporate Action Right", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(900,450),true,false)},

            {908,new StFormList(908,typeof(MI_CA_RupsR_Layout).ToString(),
                    "Corporate Action Rups Result", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(1000,650),true,false)},

            {909,new StFormList(909,typeof(MI_CA_RupsS_Layout).ToString(),
                    "Corporate Action Rups Schedule", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(800,450),true,false)},

            {910,new StFormList(910,typeof(MI_CA_Split_Layout).ToString(),
                    "Corporate Action Split", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(800,450),true,false)},

            {911,new StFormList(911,typeof(MI_CA_Warrant_Layout).ToString(),
                    "Corporate Action Warrant", FormsCollectionManager.S21FormCategories.Singleton, new System.Windows.Size(800,500),true,false)},

            

#endif
            {998,new StFormList(998,typeof(ActivityLayout).ToString(),"Activity", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(600,500),true,false)},

            {(int)EnumS21FormType.Form999Setting,new StFormList((int)EnumS21FormType.Form999Setting,typeof(SettingLayout).ToString(),"Setting", 
                FormsCollectionManager.S21FormCategories.Singleton,new System.Windows.Size(350,400),true,false)}
            
        };

        /// <summary>
        /// The values are catalogue keys. GetContent compares Tag against the literals 600 and 200,
        /// so Form600OrderBook and Form200AllOrder must keep those values.
        /// </summary>
        public enum EnumS21FormType
        {
            Form006FastOrder = 6,
            Form007OrderEntry=7,
            Form008QuickOrder = 8,
            Form009QuickOrderMini = 9,
            Form010OrderAmend = 10,
            Form011OrderWithdraw=11,
            Form020OrderEntryETF = 20,
            Form021OrderMultiple = 21,
            Form022OrderExercise = 22,
            Form023OrderAdvBuy = 23,
            Form024OrderAdvSell = 24,
            Form025OrderMatrixLayout = 25,
            FormChangePassword = 31,
            FormChangePin = 32,
            Form033ForgetPin = 33,
            Form040SmartOrderlist = 40,
            Form041SmartBuy=41,
            Form042SmartSell=42,
            Form043SmartOrderOCO=43,
            Form044SmartPortfolio=44,
            Form045SmartTrailingSell=45,
            Form330OrderTracking=330,
            Form101Portfolio = 101,
            Form102Acountinfo = 102,
            Form103WithdrawCash = 103,
            Form200AllOrder = 200,
            Form204TradeList = 204,
            Form400WebReport = 400,
            Form410ForgetPin = 410,
            Form500StockView = 500,
            Form527IDXStockCardsLayout = 527,
            Form600OrderBook = 600,
            Form999Setting = 999,
            
        };

        public static void DisplayFormByName(string formName)
        {
            // Matches by substring: an entry is picked when its full type name occurs in the
            // prefixed name. No match gives 0, which isn't a key, so nothing opens.
            var frmName = "TALRANIA.Net.Wpf." + formName;

            var currentForm = formList.Keys.Cast<Int32>()
                             .FirstOrDefault(v => frmName.Contains(((StFormList)formList[v]).Name));

            DisplayForm(currentForm);
        }
        /// <summary>
        /// A saved item overrides formNumber and supplies the stock code. With the default -1 and
        /// no item, nothing opens, since -1 isn't a catalogue key. The child joins the container
        /// before GetContent runs, so the content is already in the visual tree when it receives
        /// its code.
        /// </summary>
        public static void DisplayForm(int formNumber = -1,MainWindow.Child item=null)
        {
            string code = "";
            if (item != null)
            {
                formNumber = item.FormNumber;
                code = item.Code;
            }
            TALRANIA.Layout.MdiChild child = GetForm(formNumber,"",item);
            if (child != null)
            {
                App.AppFrmMain.Container.Children.Add(child);
                GetContent(child.Content, formNumber,code);
            }
        }
        public static TALRANIA.Layout.MdiChild GetForm(int formNumber, string frmTitle = "",MainWindow.Child item = null)
        {
            if (formList.ContainsKey(formNumber))
            {
                // The class name, the full type name without its namespace, is the child's Name.
                // Generic screens then append their copy number, so copy 2 gets the suffix "2".
                string childName = ((StFormList)formList[formNumber]).Name.Split('.').Last();
                int duplicate = 1;

                var formCategories = (int)((StFormList)formList[formNumber]).Category;
                switch (formCategories)
                {
                    case (int)S21FormCategories.Generic:
                        // Generic screens may have several copies. The lowest free copy number
                        // becomes both FormCount and the Name suffix.
                        duplicate = GetFromCount(formNumber);
                        childName += duplicate.ToString();
                        break;
                    case (int)S21FormCategories.Singleton:
                        // Only a fresh open keeps the screen unique. Restoring a saved layout
                        // (item set) always builds a new child, even when one is open.
                        if (item == null)
                        {
                            //if object form exist , bring to focus
                            var gen = FormsExiting(formNumber);
                            if (gen.Item3)
                            {
                                if (gen.Item1 != null)
                                {
                                    gen.Item1.Focus();
                                    if (gen.Item1.WindowState == WindowState.Minimized)
                                    {
                                        gen.Item1.WindowState = WindowState.Normal;
                                    }
                                }
                                else if (gen.Item2 != null)
                                {
                                    gen.Item2.Focus();
                                }
                                return null;
                            }
                        }
                        break;
                    case (int)S21FormCategories.IsOrderType:
                        if (item == null)
                        {
                            // A fresh open of an order screen closes order screens of other
                            // numbers. If one with this number is already open, it gets focus and
                            // nothing new is built. Restoring a saved layout (item set) skips this
                            // check.
                            if (CloseFormOrder(formNumber))
                            {
                                return null;
                            }
                        }
                        break;
                    default:
                        break;
                }

                TALRANIA.Layout.MdiChild child = new TALRANIA.Layout.MdiChild();
                child.Name = childName;
                child.FormCount = duplicate;
                child.FormNumber = formNumber;
                child.Content = create_form(((StFormList)formList[formNumber]).Name);
                if (string.IsNullOrEmpty(frmTitle))
                {
                    child.Title = ((StFormList)formList[formNumber]).Title;
                }
                else
                {
                    child.Title = frmTitle;
                }


                double left, top;
                if (item != null)
                {
                    // -1 in the saved item means use the default: the catalogue size, or centring
                    // in the container.
                    child.Height = item.Height == -1 ? ((StFormList)formList[formNumber]).DefaultSize.Height : item.Height;
                    child.Width= item.Width == -1 ? ((StFormList)formList[formNumber]).DefaultSize.Width : item.Width;

                    left = item.Left == -1 ? (App.AppFrmMain.Container.ActualWidth - child.Width) / 2 : item.Left;
                    top = item.Top == -1 ? (App.AppFrmMain.Container.ActualHeight - child.Height) / 2 : item.Top;

                    child.Position = new System.Windows.Point(left, top);

                    if (!string.IsNullOrEmpty(item.FormTitle))
                    {
                        child.Title = item.FormTitle;
                    }
                    child.FormLink = item.FormLink;
                }
                else
                {
                    child.Height = ((StFormList)formList[formNumber]).DefaultSize.Height;
                    child.Width = ((StFormList)formList[formNumber]).DefaultSize.Width;
                    // Centred in the container and clamped at 0. A container 1000 wide with a
                    // child 800 wide gives left 100. A container 600 wide gives -100, which is
                    // clamped to 0.
                    left = (App.AppFrmMain.Container.ActualWidth - child.Width) / 2;
                    top = (App.AppFrmMain.Container.ActualHeight - child.Height) / 2;
                    if (left<0)
                    {
                        left = 0;
                    }
                    if (top < 0)
                    {
                        top = 0;
                    }

                    child.Position = new System.Windows.Point(left, top);
                }


                // The duplicate button is offered only for Generic screens, the one category whose
                // copies get distinct numbers.
                if (formCategories == (int)S21FormCategories.Generic)//can duplicate form
                {
                    child.DuplicateBox = true;
                }

                child.FormCategories = formCategories;
                child.ShowIcon = true;
                child.SetUid();

                // AddTab receives the child's final Name, including any copy suffix, so Name must
                // be set before this point.
                if (((StFormList)formList[formNumber]).AddTabs)
                {
                    App.AppFrmMain.AddTab(child.Name, child.Title, (int)MainWindow.Child.EnumMdiType.Mdi);
                }
                // Any state other than Maximized, including Minimized, is reset to Normal.
                if (child.WindowState != WindowState.Maximized)
                {
                    child.WindowState = WindowState.Normal;
                }

                return child;
            }
            return null;
        }

        public static void DisplayWindow(int formNumber = -1, MainWindow.Child item = null)
        {
            string code = "";
            if (item != null)
            {
                formNumber = item.FormNumber;
                code = item.Code;
            }
            // As in DisplayForm, the window is shown before GetContent passes the code.
            FormChild child = GetWindow(formNumber, "", item);
            if (child != null)
            {
                child.Show();
                GetContent(child.Content, formNumber,code);
            }
        }
        public static FormChild GetWindow(int formNumber, string frmTitle = "",MainWindow.Child item =null)
        {
            if (formList.ContainsKey(formNumber))
            {
                string childName = ((StFormList)formList[formNumber]).Name.Split('.').Last();
                int duplicate = 1;

                var formCategories = (int)((StFormList)formList[formNumber]).Category;
                switch (formCategories)
                {
                    case (int)S21FormCategories.Generic:
                        duplicate = GetFromCount(formNumber);
                        childName += duplicate.ToString();
                        break;
                    case (int)S21FormCategories.Singleton:
                        if (item == null)
                        {
                            //if object form exist , bring to focus
                            var gen = FormsExiting(formNumber);
                            if (gen.Item3)
                            {
                                if (gen.Item1 != null)
                                {
                                    gen.Item1.Focus();
                                    if (gen.Item1.WindowState == WindowState.Minimized)
                                    {
                                        gen.Item1.WindowState = WindowState.Normal;
                                    }
                                }
                                else if (gen.Item2 != null)
                                {
                                    gen.Item2.Focus();
                                }
                                return null;
                            }
                        }
                        break;
                    case (int)S21FormCategories.IsOrderType:
                        if (item == null)
                        {
                            if (CloseFormOrder(formNumber))
                            {
                                return null;
                            }
                        }
                        break;
                    default:
                        break;
                }


                FormChild child = new FormChild();
                child.Name = childName;
                child.FormCount = duplicate;
                child.FormNumber = formNumber;
                child.Content = create_form(((StFormList)formList[formNumber]).Name);
                if (string.IsNullOrEmpty(frmTitle))
                {
                    child.Title = ((StFormList)formList[formNumber]).Title;
                }
                else
                {
                    child.Title = frmTitle;
                }

                if (item != null)
                {
                    child.Height = item.Height;
                    child.Width = item.Width;
                    child.Left = item.Left ;
                    child.Top = item.Top ;

                    if (!string.IsNullOrEmpty(item.FormTitle))
                    {
                        child.Title = item.FormTitle;
                    }
                    child.FormLink = item.FormLink;
                }
                else
                {
                    child.Height = ((StFormList)formList[formNumber]).DefaultSize.Height;
                    child.Width = ((StFormList)formList[formNumber]).DefaultSize.Width;
                    // WPF centres the window on screen when it is first shown.
                    child.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                if (formCategories == (int)S21FormCategories.Generic)
                {
                    child.DuplicateBox = true;
                }
                child.ShowIcon = true;
                child.FormCategories = formCategories;
                child.SetUid();

                if (((StFormList)formList[formNumber]).AddTabs)
                {
                    App.AppFrmMain.AddTab(child.Name, child.Title, (int)MainWindow.Child.EnumMdiType.Win);
                }


                return child;
            }
            return null;
        }

        public static bool ExcludeMdi(TALRANIA.Layout.MdiChild Child)
        {
            // The child leaves the container and is closed before its Content is handed to the new
            // window, so the screen keeps its data.
            App.AppFrmMain.Container.Children.Remove(Child);

            Child.Close();


            FormChild NewChild = new FormChild();

            // Name and FormCount move with the screen, so the copy keeps its number in the other
            // mode.
            NewChild.Name = Child.Name;
            NewChild.FormCount = Child.FormCount;
            NewChild.FormNumber = Child.FormNumber;
            NewChild.FormCategories = Child.FormCategories;
            // Web-view screens get a freshly created control instead of the old content. Their
            // page starts over, and since GetContent isn't called here, their StockID isn't set
            // again.
            if (isWebView(NewChild.FormNumber))
            {
                NewChild.Content = create_form(((StFormList)formList[Child.FormNumber]).Name);
            }
            else
            {
                NewChild.Content = Child.Content;
            }
            NewChild.Title = Child.Title;
            NewChild.Height = Child.Height;
            NewChild.Width = Child.Width;
            NewChild.Left = Child.Position.X;
            // Separate windows sit 125 below the inner position, and ExcludeWindow subtracts the
            // same 125. A round trip therefore returns to the start: Y 100 becomes Top 225 and
            // then 100 again.
            NewChild.Top = Child.Position.Y+125;
                        
            NewChild.MinimizeBox = Child.MinimizeBox;
            NewChild.MaximizeBox = Child.MaximizeBox;
            NewChild.DuplicateBox = Child.DuplicateBox;
            NewChild.FormLink = Child.FormLink;
            NewChild.ShowIcon = Child.ShowIcon;
            NewChild.SetUid();
            NewChild.Show();
            NewChild.Focus();

            return true;
        }
        public static bool ExcludeWindow(FormChild Child)
        {
            // Mirror of ExcludeMdi. The window leaves App.Children and is closed, and the new
            // inner child is added to the container last, after all its properties are set.
            App.Children.Remove(Child);

            Child.Close();

            TALRANIA.Layout.MdiChild NewChild = new TALRANIA.Layout.MdiChild();

            NewChild.Name = Child.Name;
            NewChild.FormCount = Child.FormCount;
            NewChild.FormNumber = Child.FormNumber;
            NewChild.FormCategories = Child.FormCategories;
            if (isWebView(NewChild.FormNumber))
            {
                NewChild.Content = create_form(((StFormList)formList[Child.FormNumber]).Name);
            }
            else
            {
                NewChild.Content = Child.Content;
            }
            NewChild.Title = Child.Title;
            NewChild.Height = Child.Height;
            NewChild.Width = Child.Width;
            // Reverses the 125 offset of ExcludeMdi. A window with Top below 125 gives a negative
            // Y.
            NewChild.Position = new System.Windows.Point(Child.Left,Child.Top - 125);

            NewChild.MinimizeBox = Child.MinimizeBox;
            NewChild.MaximizeBox = Child.MaximizeBox;
            NewChild.DuplicateBox = Child.DuplicateBox;
            NewChild.FormLink = Child.FormLink;
            NewChild.ShowIcon = Child.ShowIcon;
            NewChild.SetUid();

            App.AppFrmMain.Container.Children.Add(NewChild);

            return true;
        }

        /// <summary>
        /// Form numbers treated as web views. Moving these between modes builds a new control
        /// instead of reusing the content.
        /// </summary>
        private static bool isWebView(int formNumber)
        {
            bool result = false;
            switch (formNumber)
            {
                case (int)EnumS21FormType.Form400WebReport:
                    result = true;
                    break;
                case (int)EnumS21FormType.Form410ForgetPin:
                    result = true;
                    break;
                case 421:
                    result = true;
                    break;
                case 422:
                    result = true;
                    break;
                case 423:
                    result = true;
                    break;
                case 424:
                    result = true;
                    break;
                case 431:
                    result = true;
                    break;
                case 432:
                    result = true;
                    break;
                case 471:
                    result = true;
                    break;
                case 481:
                    result = true;
                    break;
                case 482:
                    result = true;
                    break;
                case 603:
                    result = true;
                    break;
            };
            return result;
        }
        /// <summary>
        /// Opens a new inner copy with the next free number at the default size, centred and
        /// clamped at 0. The copy keeps the source title but not its size or link (FormLink 0). It
        /// gets no stock code, so GetContent falls back to App.StockDefault. Returns false when the
        /// number isn't in the catalogue.
        /// </summary>
        public static bool DuplicateMdi(TALRANIA.Layout.MdiChild Child)
        {
            bool result = false;

            int formNumber = Child.FormNumber;
            if (formList.ContainsKey(formNumber))
            {
                string childName = ((StFormList)formList[formNumber]).Name.Split('.').Last();
                int duplicate = GetFromCount(formNumber);
                childName += duplicate.ToString();

                TALRANIA.Layout.MdiChild child = new TALRANIA.Layout.MdiChild();
                child.Name = childName;
                child.FormCount = duplicate;
                child.FormNumber = formNumber;
                child.FormCategories = Child.FormCategories;
                child.Content = create_form(((StFormList)formList[formNumber]).Name);
                child.Title = Child.Title;
                child.Height = ((StFormList)formList[formNumber]).DefaultSize.Height;
                child.Width = ((StFormList)formList[formNumber]).DefaultSize.Width;
                var left = (App.AppFrmMain.Container.ActualWidth - child.Width) / 2;
                var top = (App.AppFrmMain.Container.ActualHeight - child.Height) / 2;
                if (left < 0)
                {
                    left = 0;
                }
                if (top < 0)
                {
                    top = 0;
                }
                child.Position = new System.Windows.Point(left, top);
                child.DuplicateBox = true;
                child.ShowIcon = Child.ShowIcon;
                child.FormLink = 0;
                child.SetUid();

                if (((StFormList)formList[formNumber]).AddTabs)
                {
                    App.AppFrmMain.AddTab(childName, Child.Title, (int)MainWindow.Child.EnumMdiType.Mdi);
                }
                App.AppFrmMain.Container.Children.Add(child);
                GetContent(child.Content,formNumber);
                result = true;

            }
            return result;
        }
        /// <summary>
        /// Window counterpart of DuplicateMdi. The copy is centred on screen, then shown and
        /// focused before GetContent sets the default stock code.
        /// </summary>
        public static bool DuplicateWindow(FormChild Child)
        {
            bool result = false;

            int formNumber = Child.FormNumber;
            if (formList.ContainsKey(formNumber))
            {
                string childName = ((StFormList)formList[formNumber]).Name.Split('.').Last();
                int duplicate = GetFromCount(formNumber);
                childName += duplicate.ToString();

                FormChild child = new FormChild();
                child.Name = childName;
                child.FormCount = duplicate;
                child.FormNumber = formNumber;
                child.FormCategories = Child.FormCategories;
                child.Content = create_form(((StFormList)formList[formNumber]).Name);
                child.Title = Child.Title;
                child.Height = ((StFormList)formList[formNumber]).DefaultSize.Height;
                child.Width = ((StFormList)formList[formNumber]).DefaultSize.Width;
                child.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                child.DuplicateBox = true;
                child.ShowIcon = Child.ShowIcon;
                child.FormLink = 0;
                child.SetUid();

                if (((StFormList)formList[formNumber]).AddTabs)
                {
                    App.AppFrmMain.AddTab(childName, Child.Title, (int)MainWindow.Child.EnumMdiType.Win);
                }

                child.Show();
                child.Focus();

                GetContent(child.Content, formNumber);
                result = true;

            }
            return result;
        }

        /// <summary>
        /// An empty code falls back to App.StockDefault. Tag is the form number. For 600, 601 and
        /// 200 the content must be OrderBookLayout, OrderBookRedis or OrderListLayaout respectively,
        /// or the cast throws InvalidCastException. SetCode runs afterwards for every tag, those
        /// three included.
        /// </summary>
        public static void GetContent(System.Windows.UIElement child,int Tag=0,string code="")
        {
            if(string.IsNullOrEmpty(code))
            {
                code = App.StockDefault;
            }
            if (Tag == 600)
            {
                ((OrderBookLayout)child).ShowComboBox();
            }
            else if (Tag == 601)
            {
                ((OrderBookRedis)child).GetData(code, "RG");
            }
            else if (Tag == 200)
            {
                ((OrderListLayaout)child).ShowHeader();
            }
            SetCode(child, Tag,code);
        }
        /// <summary>
        /// Reads a public StockID property by reflection and returns "" when the content has none.
        /// The value must not be null, since ToString is called on it directly.
        /// </summary>
        public static string GetCode(System.Windows.UIElement child, int Tag = -1)
        {
            string sendValue = "";
            PropertyInfo propInfo = child.GetType().GetProperty("StockID");
            if (propInfo != null)
            {
                sendValue = propInfo.GetValue(child).ToString();
            }
            return sendValue;
        }
        /// <summary>
        /// Writes code into a public StockID property by reflection and returns false when there is
        /// none. The property must be writable and accept a string, or SetValue throws
        /// ArgumentException.
        /// </summary>
        public static bool SetCode(System.Windows.UIElement child,int Tag = -1,string code="AALI")
        {
            bool sendValue = false;
            PropertyInfo propInfo = child.GetType().GetProperty("StockID");
            if (propInfo != null)
            {
                propInfo.SetValue(child, code, null);
                sendValue = true;
            }
            return sendValue;
        }
        public static bool CloseFormOrder(int formNumber)
        {
            bool result = false;
            // 3 is S21FormCategories.IsOrderType. Every open order-type screen with a different
            // number is closed, in both modes. One with the same number is restored from minimized
            // and focused, and the method then returns true so the caller creates no new one. The
            // arrays are snapshots, so closing a child during the loop doesn't disturb the
            // iteration.
            var Children = App.AppFrmMain.Container.Children.Cast<TALRANIA.Layout.MdiChild>().Where(i => i.FormCategories == 3).ToArray();
            if (Children != null)
            {
                    if (Children.Length > 0)
                    {

                        for (int i = Children.Length - 1; i >= 0; i--)
                        {
                            if (Children[i].FormNumber == formNumber)
                            {
                                if (Children[i].WindowState == WindowState.Minimized)
                                {
                                    Children[i].WindowState = WindowState.Normal;
                                }
                                Children[i].Focus();
                                result = true;
                            }
                            else
                            {
                                Children[i].Close();
                            }
                        }
                    }
                }

            var ChildWin = App.Children.Cast<FormChild>().Where(i => i.FormCategories == 3).ToArray();
            if (ChildWin != null)
            {
                    if (ChildWin.Length > 0)
                    {
                        for (int i = ChildWin.Length - 1; i >= 0; i--)
                        {
                            if (ChildWin[i].FormNumber == formNumber)
                            {
                                if (ChildWin[i].WindowState == WindowState.Minimized)
                                {
                                    ChildWin[i].WindowState = WindowState.Normal;
                                }
                            ChildWin[i].Focus();
                            result = true;
                            }
                            else
                            {
                                ChildWin[i].Close();
                            }
                        }
                    }
                }
            return result;
        }

        /// <summary>
        /// True only when the active inner screen is an order-type screen, matched by Name.
        /// Separate windows are never considered, and with no active inner screen the result is
        /// false.
        /// </summary>
        public static bool GetSendPrice()
        {
            bool result = false;
            if (App.AppFrmMain.Container.ActiveMdiChild == null) return result;
            var Children = App.AppFrmMain.Container.Children.Cast<TALRANIA.Layout.MdiChild>().Where(i => i.FormCategories == 3).ToArray();
            if (Children != null)
            {
                if (Children.Length > 0)
                {
                    for (int i = Children.Length - 1; i >= 0; i--)
                    {
                        if (App.AppFrmMain.Container.ActiveMdiChild.Name == Children[i].Name)
                        {
                            return true;
                        }
                    }
                }
            }

            return result;
        }
        public static int GetFromCount(int frmNumber)
        {
            int countResult = 1;

            _countList.Clear();

            // Cast throws InvalidCastException if the container holds any element that isn't an
            // MdiChild. The same holds for App.Children and FormChild below.
            var Children = App.AppFrmMain.Container.Children.Cast<TALRANIA.Layout.MdiChild>().Where(i => i.FormNumber == frmNumber).ToArray();
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    _countList.Add(child.FormCount);
                }
            }

            var ChildWin = App.Children.Cast<FormChild>().Where(i => i.FormNumber == frmNumber).ToArray();
            if (ChildWin != null)
            {
                foreach (var child in ChildWin)
                {
                    _countList.Add(child.FormCount);
                }
            }

            // Picks the lowest copy number from 1 to 20 that no open copy uses, in either mode.
            // With copies 1, 2 and 4 open it returns 3. When all twenty are taken, nothing matches
            // and 1 is returned, the same number as an existing copy.
            for (int count = 1; count <= 20; count++)
            {
                var newinstance = true;

                for (int i = 0; i < _countList.Count; i++)
                {
                    if (_countList[i] == count)
                    {
                        newinstance = false;
                        break;
                    }
                }

                if (newinstance)
                {
                    countResult = count;
                    break;
                }
            }

            return countResult;
        }
        public static Tuple<TALRANIA.Layout.MdiChild, FormChild, bool> FormsExiting(int formNumber)
        {
            bool result = false;
            FormChild FormChild = null;
            // SingleOrDefault throws InvalidOperationException when two open screens share the
            // number, so this only works for numbers that have one instance at a time. Inner
            // screens are checked first, and windows are searched only when no inner screen
            // matches, so Item1 and Item2 are never both set.
            TALRANIA.Layout.MdiChild MDIChild = App.AppFrmMain.Container.Children.Cast<TALRANIA.Layout.MdiChild>().SingleOrDefault(i => i.FormNumber.Equals(formNumber));
            if (MDIChild != null)
            {
                result = true;
            }
            else
            {
                FormChild = App.Children.Cast<FormChild>().SingleOrDefault(i => i.FormNumber.Equals(formNumber));
                if (FormChild != null)
                {
                    result = true;
                }
            }
            return Tuple.Create(MDIChild, FormChild, result);
        }
        /// <summary>
        /// Splits a Uid on '|' and needs at least six fields: frmName, frmtype, dock, val1, val2
        /// and val3. Extra fields are ignored. "Quote|300|1|10|20|0" gives ("Quote", 300, 1, 10,
        /// 20, 0, true). With fewer fields the defaults (-1 type, dock 1, zeros) come back with
        /// false. A non-numeric field throws FormatException.
        /// </summary>
        public static Tuple<string, int, int, int, int, int, bool> GetValueControl(string controlUid)
        {
            string[] controls = controlUid.Split('|');
            bool result = false;
            string frmName = "";
            int frmtype = -1;
            int dock = 1;
            int val1 = 0;
            int val2 = 0;
            int val3 = 0;
            if (controls.Length > 5)
            {
                frmName = controls[0];
                frmtype = int.Parse(controls[1]);
                dock = int.Parse(controls[2]);
                val1 = int.Parse(controls[3]);
                val2 = int.Parse(controls[4]);
                val3 = int.Parse(controls[5]);

                result = true;
            }
            return Tuple.Create(frmName, frmtype, dock, val1, val2, val3, result);
        }

        /// <summary>
        /// Searches inner screens only. Like FormsExiting, it throws when two inner screens share
        /// the number.
        /// </summary>
        public static TALRANIA.Layout.MdiChild FormExiting(int formNumber)
        {
            TALRANIA.Layout.MdiChild result = null;
            result= App.AppFrmMain.Container.Children.Cast<TALRANIA.Layout.MdiChild>().SingleOrDefault(i => i.FormNumber.Equals(formNumber));
            return result;
        }
        /// <summary>
        /// Closes the single open instance in whichever mode it is in. FormsExiting never returns
        /// both, so at most one Close runs.
        /// </summary>
        public static void CloseFormExiting(int formNumber)
        {
            var frm= FormsExiting(formNumber);
            if (frm.Item3)
            {
                if (frm.Item1 != null)
                {
                    frm.Item1.Close();
                }
                else if (frm.Item2 != null)
                {
                    frm.Item2.Close();
                }
            }
        }

        /// <summary>
        /// Type.GetType with a name that has no assembly part searches only the calling assembly
        /// and mscorlib. An unknown name, or a type without a public parameterless constructor,
        /// leaves null, and the next call throws NullReferenceException. A type not deriving from
        /// UserControl throws InvalidCastException.
        /// </summary>
        public static System.Windows.Controls.UserControl create_form(string formname)
        {
            System.Windows.Controls.UserControl opened_form;
            Type type_to_create = Type.GetType(formname);
            System.Reflection.ConstructorInfo constructor;

            constructor = type_to_create.GetConstructor(new Type[] { });


            opened_form = (System.Windows.Controls.UserControl)constructor.Invoke(new object[] { });

            return opened_form;
        }

    }
}
