/*
 * Shows one client's cash figures, stock totals and a receivable/payable schedule in a WPF
 * control. Choosing a client or pressing refresh runs RequestData, which sets LastClientID, sends
 * the portfolio, trade-limit, cash and ratio requests, then calls Request to post a JSON query
 * whose reply is handled by Result. Replies arrive as App.DSetTALRANIA events that are attached in
 * UserControl_Loaded and detached in UserControl_Unloaded. Each handler checks the client against
 * LastClientID or cboClient.Text and writes formatted text, with CalculateTotal summing the
 * client's stock rows. Values stay hidden unless App.LogonState is eStLogin, and
 * UserControl_SizeChanged switches between a wide and a narrow layout.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for PortfolioLayout.xaml
    /// </summary>
    public partial class PortfolioLayout : UserControl
    {

        /// <summary>
        /// Row model for theGridArap; Request creates one per label (AP, AR, DUE, BALANCE) and
        /// Result finds rows by label and edits them in place.
        /// </summary>
        private class ArAPItems
        {
            public string ArAP { get; set; }
            public double T0 { get; set; }
            public double T1 { get; set; }
            public double T2 { get; set; }
            public string T0Color { get; set; }
            public string T1Color { get; set; }
            public string T2Color { get; set; }
        }

        /// <summary>
        /// Set two seconds in the past so the first order-change event already passes the throttle
        /// in DSetTALRANIA_OnRTOrderChangedData.
        /// </summary>
        System.DateTime LastRequest = System.DateTime.Now.AddSeconds(-2);

        /// <summary>
        /// True while the wide layout is applied; UserControl_SizeChanged uses it to skip
        /// re-applying the same layout on every size event.
        /// </summary>
        private bool isResize = false;
        /// <summary>
        /// Holds the four schedule rows; Request clears and refills it, and Result mutates the
        /// existing items instead of replacing them.
        /// </summary>
        private ObservableCollection<ArAPItems> ARAP = new ObservableCollection<ArAPItems>();

        /// <summary>
        /// Quote keys requested in DSetTALRANIA_OnClientPortfolioDetailData: ids containing "-R"
        /// are stored with "TN" appended, others as-is. Deinteresting releases and empties it.
        /// </summary>
        private List<string> ListStock = new List<string> { };

        public PortfolioLayout()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Releases quote keys and detaches every handler attached in UserControl_Loaded, so an
        /// unloaded control stops reacting to data-set events. Skips everything when the data set
        /// is null, matching Loaded, which attached nothing in that case.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;
            Deinteresting();

            App.OnLoginState -= App_OnExitLoginState;

            App.DSetTALRANIA.OnAllClientLastData -= DSetTALRANIA_OnAllClientLastData;
            App.DSetTALRANIA.OnCurrentRatio -= DSetTALRANIA_OnCurrentRatio;
            App.DSetTALRANIA.OnClientPortfolioDetailData -= DSetTALRANIA_OnClientPortfolioDetailData;
            App.DSetTALRANIA.OnClientPositionPortfolioData -= DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnTradeLimitLastData -= DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnUpdateClientStock -= DSetTALRANIA_OnUpdateClientStock;
            App.DSetTALRANIA.OnRTOrderChangedData -= DSetTALRANIA_OnRTOrderChangedData;
            // Paired with the increment in UserControl_Loaded.
            App.Porto--;
        }

        /// <summary>
        /// Binds the client list and selects the first entry when there is one, then attaches the
        /// data-set handlers and applies the logon-dependent visibility.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.DSetTALRANIA == null) return;


            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }

            App.OnLoginState += App_OnExitLoginState;

            App.DSetTALRANIA.OnAllClientLastData += DSetTALRANIA_OnAllClientLastData;
            App.DSetTALRANIA.OnCurrentRatio += DSetTALRANIA_OnCurrentRatio;
            App.DSetTALRANIA.OnClientPortfolioDetailData += DSetTALRANIA_OnClientPortfolioDetailData;
            App.DSetTALRANIA.OnClientPositionPortfolioData += DSetTALRANIA_OnClientPositionPortfolioData;
            App.DSetTALRANIA.OnTradeLimitLastData += DSetTALRANIA_OnTradeLimitLastData;
            App.DSetTALRANIA.OnUpdateClientStock += DSetTALRANIA_OnUpdateClientStock;
            App.DSetTALRANIA.OnRTOrderChangedData += DSetTALRANIA_OnRTOrderChangedData;
            App.Porto++;

            theGridClientStock.SetGridMenu("Portfolio", true);
            // Runs last so visibility matches the logon state at load time.
            ValidatePIN();
        }

        /// <summary>
        /// Re-applies visibility whenever the logon state changes.
        /// </summary>
        private void App_OnExitLoginState(object sender, EventArgs e)
        {
            ValidatePIN();
        }

        /// <summary>
        /// Any state other than eStLogin hides every value text block and both grids and disables
        /// client choice and refresh. Hidden, unlike Collapsed, keeps the elements' layout space.
        /// showRPPlus runs last because it sets tbRpPlus visibility itself and also controls its
        /// title and border.
        /// </summary>
        private void ValidatePIN()
        {
            Visibility Visib = Visibility.Visible;
            bool Enab = true;

            if (App.LogonState != App.eLogonState.eStLogin)
            {
                Enab = false;
                Visib = Visibility.Hidden;
            }


            tbCash.Visibility = Visib;
            tbCash_T2.Visibility = Visib;
            tbLqVal.Visibility = Visib;
            tbCRatio.Visibility = Visib;
            tbEquity.Visibility = Visib;

            tbOpenB.Visibility = Visib;
            tbOpenS.Visibility = Visib;
            tbStockVal.Visibility = Visib;
            tbUnrealized.Visibility = Visib;
            tbLimit.Visibility = Visib;

            tbMatchB.Visibility = Visib;
            tbMatchS.Visibility = Visib;
            tbMarketVal.Visibility = Visib;
            tbUnrealizedP.Visibility = Visib;
            tbCreditL.Visibility = Visib;
            tbRpPlus.Visibility = Visib;
            tbBlocked.Visibility = Visib;


            theGridClientStock.Visibility = Visib;

            theGridArap.Visibility = Visib;


            cboClient.IsEnabled = Enab;
            btnRefresh.IsEnabled = Enab;
            
            showRPPlus();
        }

        private void DSetTALRANIA_OnUpdateClientStock(object sender, EventArgs e)
        {
            CalculateTotal();
        }

        /// <summary>
        /// Only a trade limit for the current client and the single stock id that RequestData asks
        /// for updates tbLimit; other limits are ignored.
        /// </summary>
        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TALRANIA.Net.Data.TradeLimitDataEventArgs e)
        {
            if (LastClientID == e.ClientID)
            {
                if (e.StockId == "BBCA")
                {
                    tbLimit.Text = App.doubletryparse(e.TradeLimit).ToString("N0");
                }
            }
        }

        /// <summary>
        /// Drops order-change events within two seconds of the last accepted one; dropped events
        /// are not replayed. Example: accepted at t=0s, an event at t=1.5s is ignored, one at
        /// t=2.1s triggers RequestData.
        /// </summary>
        private void DSetTALRANIA_OnRTOrderChangedData(object sender, TALRANIA.Net.Data.S21DSet.RTOrderChangedEventArgs e)
        {
            if (System.DateTime.Now <= LastRequest.AddSeconds(2))
                return;

            LastRequest = System.DateTime.Now;
            RequestData();
        }

        private void DSetTALRANIA_OnClientPositionPortfolioData(object sender, TALRANIA.Net.Data.ClientPositionPorfolioDataEventArgs e)
        {
            // Matches on the combo text rather than LastClientID; with no cash row for that client
            // nothing is updated.
            if (cboClient.Text == e.ClientID)
            {
                TALRANIA.Net.Data.S21DSet.Client_CashRow rowCash = App.DSetTALRANIA.Client_Cash.FindByClientID(cboClient.Text);
                if (rowCash == null) return;


                double dcl = App.doubletryparse(rowCash.CreditLimit);
                tbCreditL.Text = dcl.ToString("N0", CultureInfo.InvariantCulture);
                tbOpenB.Text = rowCash.Bid.ToString("N0", CultureInfo.InvariantCulture);
                tbOpenS.Text = rowCash.Offer.ToString("N0", CultureInfo.InvariantCulture);
                tbMatchB.Text = rowCash.BuyRT.ToString("N0", CultureInfo.InvariantCulture);
                tbMatchS.Text = rowCash.SellRT.ToString("N0", CultureInfo.InvariantCulture);
                // Cash is AC + Deposit; the T2 figure also adds Sell, subtracts Buy and adds Loan.
                // Example: AC 1,000, Deposit 500, Sell 300, Buy 200, Loan 0 gives 1,500 and 1,600.
                tbCash.Text = (rowCash.AC + rowCash.Deposit).ToString("N0");
                tbCash_T2.Text = (rowCash.AC + rowCash.Deposit + rowCash.Sell - rowCash.Buy + rowCash.Loan).ToString("N0");
                tbBlocked.Text = rowCash.Blocked.ToString("N0");

                tbRpPlus.Text = rowCash.Loan.ToString("N0");
                // Must follow setting tbRpPlus.Text, because showRPPlus reads that text to decide
                // visibility.
                showRPPlus();

                // Runs after tbCash_T2 is written, since the equity total parses that text.
                CalculateTotal();
            }
        }
        /// <summary>
        /// The value follows the logon state, while its title and border are hidden whenever the
        /// parsed value is zero or less, so a zero loan hides the row.
        /// </summary>
        private void showRPPlus()
        {
            if (App.LogonState != App.eLogonState.eStLogin)
                tbRpPlus.Visibility = Visibility.Hidden;
            else
                tbRpPlus.Visibility = Visibility.Visible;

            if (App.doubletryparse(tbRpPlus.Text) <= 0)
            {
                tbRpPlusTitle.Visibility = Visibility.Hidden;
                bdRpPlus.Visibility = Visibility.Hidden;
            }
            else
            {
                tbRpPlusTitle.Visibility = Visibility.Visible;
                bdRpPlus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Sums rows whose ClientID equals LastClientID ignoring case and whose Filter is above
        /// zero. Equity is market value plus the T2 cash parsed back from tbCash_T2. Example:
        /// market value 2,000 and T2 cash 1,600 give 3,600; unrealized 150 on stock value 3,000
        /// gives 5.00 %. Zero stock value shows 0.00 % instead of dividing by zero.
        /// </summary>
        private void CalculateTotal()
        {
            double TotValMktVal = 0;
            double TotValStockVal = 0;
            double TotValUnrealize = 0;
            double TotValLqValue = 0;

            foreach (TALRANIA.Net.Data.S21DSet.Client_StockRow row in App.DSetTALRANIA.Client_Stock)
            {
                if (row.ClientID.ToUpper() != LastClientID.ToUpper()) continue;
                if (row.Filter <= 0) continue;

                TotValMktVal += row.MarketVal;
                TotValStockVal += row.StockVal;
                TotValUnrealize += row.Unrealized;
                TotValLqValue += row.LqValue;
            }
            // Relies on tbCash_T2 having been filled by
            // DSetTALRANIA_OnClientPositionPortfolioData; before that the equity uses whatever the
            // text holds.
            double TotEquity = TotValMktVal + App.doubletryparse(tbCash_T2.Text);
            tbEquity.Text = TotEquity.ToString("N0", CultureInfo.InvariantCulture);
            tbMarketVal.Text = TotValMktVal.ToString("N0", CultureInfo.InvariantCulture);
            tbStockVal.Text = TotValStockVal.ToString("N0", CultureInfo.InvariantCulture);
            tbUnrealized.Text = TotValUnrealize.ToString("N0", CultureInfo.InvariantCulture);
            tbLqVal.Text = TotValLqValue.ToString("N0", CultureInfo.InvariantCulture);
            if (TotValStockVal != 0)
            {
                double TotPer = TotValUnrealize / TotValStockVal * 100;
                tbUnrealizedP.Text = TotPer.ToString("N2", CultureInfo.InvariantCulture) + " %";
            }
            else
            {
                tbUnrealizedP.Text = "0.00 %";
            }
        }

        /// <summary>
        /// Recomputes totals, then requests a quote for each filtered stock row of the current
        /// client and records its key in ListStock so Deinteresting can release it later. Ids
        /// containing "-R" are requested with "TN" and stored with that suffix; all others use "RG"
        /// and the bare id.
        /// </summary>
        private void DSetTALRANIA_OnClientPortfolioDetailData(object sender, TALRANIA.Net.Data.ClientPorfolioDetailDataEventArgs e)
        {
            CalculateTotal();

            foreach (TALRANIA.Net.Data.S21DSet.Client_StockRow row in App.DSetTALRANIA.Client_Stock)
            {
                if (row.ClientID.ToUpper() != LastClientID.ToUpper()) continue;
                if (row.Filter <= 0) continue;

                if (row.StockID.Contains("-R"))
                {
                    App.RequestStockQuote(row.StockID, "TN");
                    ListStock.Add(row.StockID + "TN");
                }
                else
                {
                    App.RequestStockQuote(row.StockID, "RG");
                    ListStock.Add(row.StockID);
                }
            }
        }

        /// <summary>
        /// Releases each recorded key, then clears the list so a later call does not release the
        /// same keys again.
        /// </summary>
        private void Deinteresting()
        {
            foreach (string s in ListStock)
            {
                App.DeinterestingIndexStock(s);
            }
            ListStock.Clear();
        }

        /// <summary>
        /// Multiplies the parsed ratio by 100 for display, so 0.85 shows as 85.00 %.
        /// </summary>
        private void DSetTALRANIA_OnCurrentRatio(object sender, TALRANIA.Net.Data.CurrentRatioEventArgs e)
        {
            if (e.ClientID.ToUpper() == LastClientID.ToUpper())
            {
                double dv = App.doubletryparse(e.ClientRatio) * 100;
                tbCRatio.Text = dv.ToString("N2") + " %";
            }
        }

        /// <summary>
        /// On a fresh client list the box is cleared, rebound and reset to the first client,
        /// dropping any earlier choice.
        /// </summary>
        private void DSetTALRANIA_OnAllClientLastData(object sender, EventArgs e)
        {
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                cboClient.Clear();
                cboClient.ItemsSource = App.DSetTALRANIA.Client;
                cboClient.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Set only by RequestData; until the first request, handlers that compare against it
        /// ignore incoming data.
        /// </summary>
        string LastClientID = "";
        /// <summary>
        /// Needs a selection. Deinteresting runs first so the previous client's quote keys are
        /// released before the new detail reply adds more. The client is read by index from
        /// App.DSetTALRANIA.Client, so the combo's item order must match that table.
        /// </summary>
        private void RequestData()
        {
            if (cboClient.SelectedIndex < 0)
                return;

            Deinteresting();
            LastClientID = App.DSetTALRANIA.Client[cboClient.SelectedIndex].ClientID;

            tbClientName.Text = App.DSetTALRANIA.Client[cboClient.SelectedIndex].ClientName;
            App.RequestClientPortfolioDetail(LastClientID, false);
            App.RequestTradeLimit(LastClientID, "BBCA", "RG"); //Request BBCA U ClientLimit
            App.RequestClientCash(LastClientID);
            App.RequestCurrentRatio(LastClientID);

            // Tells the stock grid which client it is showing.
            theGridClientStock.ClientID = LastClientID;

            // Runs last and independently of the data-set requests; its reply comes back through
            // Result.
            Request();
        }

        private void cboClient_SelectedIndexChanged(object sender, AutoCompleteTextBox.SelectionIndexChangedEventArgs e)
        {
            RequestData();
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            RequestData();
        }

        /// <summary>
        /// Resets the schedule to four zero rows, so the grid shows zeros until the reply arrives;
        /// the add order AP, AR, DUE, BALANCE is the grid's row order. It then posts the combo text
        /// as ClientID to ServerUrl + "GetARAP", with Result as the callback.
        /// </summary>
        public void Request()
        {
            ARAP.Clear();
            ArAPItems item = new ArAPItems();
            item.ArAP = "AP";
            item.T0 = 0;
            item.T1 = 0;
            item.T2 = 0;
            ARAP.Add(item);

            item = new ArAPItems();
            item.ArAP = "AR";
            item.T0 = 0;
            item.T1 = 0;
            item.T2 = 0;
            ARAP.Add(item);

            item = new ArAPItems();
            item.ArAP = "DUE";
            item.T0 = 0;
            item.T1 = 0;
            item.T2 = 0;
            ARAP.Add(item);

            item = new ArAPItems();
            item.ArAP = "BALANCE";
            item.T0 = 0;
            item.T1 = 0;
            item.T2 = 0;
            ARAP.Add(item);

            theGridArap.ItemsSource = ARAP;


            string jsonDataString = "{\"ClientID\": \"" + cboClient.Text + "\"}";

            var request = new Intraday.HttpWebRequestState<Intraday.Arap>();
            request.StartRequestJson(App.ServerUrl + "GetARAP", Result, "POST", jsonDataString, "application/json", "", "");

        }

        /// <summary>
        /// A null reply changes nothing. The server's T1, T2 and T3 fields fill the T0, T1 and T2
        /// columns, and the headers take their dates from whichever AP or AR entry comes last. DUE
        /// is AR minus AP per column. BALANCE starts from Deposit + AC and adds DUE_T1, then
        /// DUE_T2: with 1,500, 200 and −300 it reads 1,500, 1,700, 1,400; DUE_T0 is not added.
        /// </summary>
        private void Result(Intraday.Arap data)
        {
            if (data != null)
            {
                double AR_T0 = 0;
                double AR_T1 = 0;
                double AR_T2 = 0;
                double AP_T0 = 0;
                double AP_T1 = 0;
                double AP_T2 = 0;
                double DUE_T0 = 0;
                double DUE_T1 = 0;
                double DUE_T2 = 0;
                double BAL_T0 = 0;
                double BAL_T1 = 0;
                double BAL_T2 = 0;

                string strHeader0 = "T0";
                string strHeader1 = "T1";
                string strHeader2 = "T2";

                if (data.result != null)
                {
                    if (data.result.Count > 0)
                    {
                        // A reply whose first entry belongs to another client than the one now
                        // shown is dropped entirely, leaving the zero rows and headers untouched.
                        if (data.result[0].ClientID != this.cboClient.Text) return;
                        foreach (Intraday.Result intraday in data.result)
                        {
                            if (intraday.ARAP.ToUpper() == "AP")
                            {
                                AP_T0 = App.doubletryparse(intraday.T1);
                                AP_T1 = App.doubletryparse(intraday.T2);
                                AP_T2 = App.doubletryparse(intraday.T3);

                                strHeader0 = "T0 (" + intraday.T1_Date + ")";
                                strHeader1 = "T1 (" + intraday.T2_Date + ")";
                                strHeader2 = "T2 (" + intraday.T3_Date + ")";

                                ArAPItems data2 = ARAP.FirstOrDefault(i => i.ArAP.ToUpper() == "AP");
                                if (data2 != null)
                                {
                                    data2.T0 = AP_T0;
                                    data2.T1 = AP_T1;
                                    data2.T2 = AP_T2;
                                }
                            }
                            else if (intraday.ARAP.ToUpper() == "AR")
                            {
                                AR_T0 = App.doubletryparse(intraday.T1);
                                AR_T1 = App.doubletryparse(intraday.T2);
                                AR_T2 = App.doubletryparse(intraday.T3);

                                strHeader0 = "T0 (" + intraday.T1_Date + ")";
                                strHeader1 = "T1 (" + intraday.T2_Date + ")";
                                strHeader2 = "T2 (" + intraday.T3_Date + ")";

                                ArAPItems data2 = ARAP.FirstOrDefault(i => i.ArAP.ToUpper() == "AR");
                                if (data2 != null)
                                {
                                    data2.T0 = AR_T0;
                                    data2.T1 = AR_T1;
                                    data2.T2 = AR_T2;
                                }
                            }
                        }
                        ArAPItems data1 = ARAP.FirstOrDefault(i => i.ArAP.ToUpper() == "DUE");
                        if (data1 != null)
                        {
                            DUE_T0 = AR_T0 - AP_T0;
                            DUE_T1 = AR_T1 - AP_T1;
                            DUE_T2 = AR_T2 - AP_T2;
                            data1.T0 = DUE_T0;
                            data1.T1 = DUE_T1;
                            data1.T2 = DUE_T2;
                        }
                        ArAPItems data3 = ARAP.FirstOrDefault(i => i.ArAP.ToUpper() == "BALANCE");
                        if (data3 != null)
                        {
                            TALRANIA.Net.Data.S21DSet.Client_CashRow rowCash = App.DSetTALRANIA.Client_Cash.FindByClientID(this.cboClient.Text);
                            if (rowCash != null)
                            {
                                BAL_T0 = rowCash.Deposit + rowCash.AC;
                                BAL_T1 = BAL_T0 + DUE_T1;
                                BAL_T2 = BAL_T1 + DUE_T2;

                                data3.T0 = BAL_T0;
                                data3.T1 = BAL_T1;
                                data3.T2 = BAL_T2;
                            }
                        }
                    }
                }
                // Columns 1 to 3 hold the day values; column 0 holds the label. Items.Refresh is
                // needed because ArAPItems raises no change notifications, so in-place edits would
                // not appear otherwise.
                this.theGridArap.ItemsSource = ARAP;
                theGridArap.Columns[1].Header = strHeader0;
                theGridArap.Columns[2].Header = strHeader1;
                theGridArap.Columns[3].Header = strHeader2;

                theGridArap.Items.Refresh();
            }
        }

        /// <summary>
        /// Width above 800 together with height above 500 selects the wide layout: the cash panel
        /// in a 280-pixel left column spanning two rows, stock and schedule stacked on the right,
        /// and cash fields in one column on rows 2 to 16. Any other size selects the narrow layout,
        /// stacking everything in one column and spreading cash fields over three title/value
        /// pairs. Example: 900×600 is wide, 900×400 is narrow. SetLocation puts the title in column
        /// coll and the value in coll + 1.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            void SetLocation(int row, int coll, TextBlock title, Border data)
            {
                Grid.SetRow(title, row);
                Grid.SetColumn(title, coll);

                Grid.SetRow(data, row);
                Grid.SetColumn(data, coll + 1);
            }

            if (e.NewSize.Width > 800)
            {
                if (e.NewSize.Height > 500)
                {
                    // Wide layout already applied; nothing to move.
                    if (isResize == true) return;
                    isResize = true;

                    // Grid layout
                    W0.Width = new GridLength(280);
                    W1.Width = new GridLength(1, GridUnitType.Star);
                    H0.Height = GridLength.Auto;
                    H1.Height = new GridLength(1, GridUnitType.Star);
                    H2.Height = GridLength.Auto;
                    H3.Height = GridLength.Auto;

                    // Header layout
                    Grid.SetColumnSpan(bdHeader, 2);

                    // Client cash layout
                    Grid.SetRowSpan(gridClientCash, 2);

                    // Client stock layout
                    Grid.SetRow(gridClientStock, 1);
                    Grid.SetColumn(gridClientStock, 1);

                    // Arap layout
                    Grid.SetRow(gridArap, 2);
                    Grid.SetColumn(gridArap, 1);


                    // Grid Portfolio cash
                    CW2.MinWidth = 0;
                    CW3.Width = GridLength.Auto;
                    CW4.MinWidth = 0;
                    CW5.Width = GridLength.Auto;

                    SetLocation(2, 0, tbOpenBTitle, bdOpenB);
                    SetLocation(3, 0, tbOpenSTitle, bdOpenS);
                    SetLocation(4, 0, tbMatchBTitle, bdMatchB);
                    SetLocation(5, 0, tbMatchSTitle, bdMatchS);
                    SetLocation(6, 0, tbEquityTitle, bdEquity);
                    SetLocation(7, 0, tbStockValTitle, bdStockVal);
                    SetLocation(8, 0, tbMarketValTitle, bdMarketVal);
                    SetLocation(9, 0, tbLqValTitle, bdLqVal);
                    SetLocation(10, 0, tbUnrealizedTitle, bdUnrealized);
                    SetLocation(11, 0, tbUnrealizedPTitle, bdUnrealizedP);
                    SetLocation(12, 0, tbCRatioTitle, bdCRatio);
                    SetLocation(13, 0, tbLimitTitle, bdLimit);
                    SetLocation(14, 0, tbCreditLTitle, bdCreditL);
                    SetLocation(15, 0, tbRpPlusTitle, bdRpPlus);
                    SetLocation(16, 0, tbBlockedTitle, bdBlocked);
                    return;
                }
            }

            // Else condition
            if (isResize == false) return;
            // Reached when either size limit is not met; the check above returns when the narrow
            // layout is already in place.
            isResize = false;

            // Grid layout
            W0.Width = new GridLength(1, GridUnitType.Star);
            W1.Width = GridLength.Auto;
            H0.Height = GridLength.Auto;
            H1.Height = GridLength.Auto;
            H2.Height = new GridLength(1, GridUnitType.Star);

            // Header layout
            Grid.SetColumnSpan(bdHeader, 1);

            // Client cash layout
            Grid.SetRowSpan(gridClientCash, 1);

            // Client stock layout
            Grid.SetRow(gridClientStock, 2);
            Grid.SetColumn(gridClientStock, 0);

            // Arap layout
            Grid.SetRow(gridArap, 3);
            Grid.SetColumn(gridArap, 0);


            // Grid Portfolio cash
            CW2.MinWidth = 80;
            CW3.Width = new GridLength(1, GridUnitType.Star);
            CW4.MinWidth = 80;
            CW5.Width = new GridLength(1, GridUnitType.Star);

            // First pair, column 0; the rows used here must not collide with other cash-grid
            // content in those cells.
            SetLocation(2, 0, tbEquityTitle, bdEquity);
            SetLocation(3, 0, tbLqValTitle, bdLqVal);
            SetLocation(4, 0, tbCRatioTitle, bdCRatio);
            SetLocation(5, 0, tbRpPlusTitle, bdRpPlus);

            SetLocation(0, 2, tbOpenBTitle, bdOpenB);
            SetLocation(1, 2, tbOpenSTitle, bdOpenS);
            SetLocation(2, 2, tbStockValTitle, bdStockVal);
            SetLocation(3, 2, tbUnrealizedTitle, bdUnrealized);
            SetLocation(4, 2, tbLimitTitle, bdLimit);
            SetLocation(5, 2, tbBlockedTitle, bdBlocked);


            SetLocation(0, 4, tbMatchBTitle, bdMatchB);
            SetLocation(1, 4, tbMatchSTitle, bdMatchS);
            SetLocation(2, 4, tbMarketValTitle, bdMarketVal);
            SetLocation(3, 4, tbUnrealizedPTitle, bdUnrealizedP);
            SetLocation(4, 4, tbCreditLTitle, bdCreditL);


        }
    }
}
