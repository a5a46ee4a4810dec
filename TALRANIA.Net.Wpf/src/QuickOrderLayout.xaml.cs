/*
 * A WPF control for entering stock orders for one selected client in four modes held in flagOrder:
 * 1 buy, 2 sell, 3 amend and 4 withdraw. Loaded subscribes to App.DSetTALRANIA data events and
 * fills the client and stock lists, and Unloaded detaches the same handlers. Selecting a client,
 * stock or existing order triggers requests whose pushed results update the limit, balance, cash,
 * ratio and price fields. Sending validates the fields and passes the order to App. New orders
 * above App.MaxLotPerOrder are split into several orders, and amend and withdraw act on
 * ListAmendWithdraw, which InsertOrder rebuilds in step with the cboOrder items.
 */
using Microsoft.Win32;
using TALRANIA.Net.Data;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    public partial class QuickOrderLayout : UserControl
    {
        /// <summary>
        /// Width given to the active mode button, taken as the control width minus 110 in
        /// UserControl_Loaded before the first mode is chosen.
        /// </summary>
        private int lengthHeader;

        /// <summary>
        /// Current mode: 1 buy, 2 sell, 3 amend, 4 withdraw. It starts at 0, so the first mode
        /// click from UserControl_Loaded always passes its "not already in this mode" guard.
        /// </summary>
        private int flagOrder;

        /// <summary>
        /// Category of the last requested client, set by RequestAll. The value "MARGIN" makes
        /// CheckOrder reject buys of stocks that App.CekMargin does not accept.
        /// </summary>
        private string ClientCategory = "";

        /// <summary>
        /// Amendable orders of LastClientID. Entry i matches cboOrder item i, so
        /// cboOrder.SelectedIndex indexes this list directly.
        /// </summary>
        private List<AmendWithdraw> ListAmendWithdraw = new List<AmendWithdraw>();

        /// <summary>
        /// Client set by RequestAll. InsertOrder keeps only orders of this client.
        /// </summary>
        private string LastClientID = "";

        /// <summary>
        /// True when the client row's NoApprove is "1". It lets new orders skip the over-limit and
        /// short-sell checks in CheckOrder, but amendments in btnSend_Click still apply both
        /// checks.
        /// </summary>
        private bool NoApprove;

        /// <summary>
        /// Shares per lot for the selected stock, from App.GetStockLotSize. It converts between
        /// lots and share amounts and stays 0 until a stock has been selected.
        /// </summary>
        private double lotSize;

        /// <summary>
        /// Stock whose quotes are currently requested. It is released through
        /// App.DeinterestingIndexStock when the stock changes or the control unloads.
        /// </summary>
        private string lastStockID = "";

        /// <summary>
        /// Setting DataContext to the control itself makes XAML bindings resolve against this
        /// control's own members.
        /// </summary>
        public QuickOrderLayout()
        {
            this.InitializeComponent();
            base.DataContext = this;
        }

        /// <summary>
        /// Binds Alt+A, Alt+O, Alt+I, Alt+M and Alt+X to btnSend_Click, so every one of these keys
        /// sends in whatever mode is active. Any exception while binding is swallowed.
        /// </summary>
        private void AddHotKeys()
        {
            try
            {
                RoutedCommand routedCommand = new RoutedCommand();
                routedCommand.InputGestures.Add(new KeyGesture(Key.A, ModifierKeys.Alt));
                this.CommandBindings.Add(new CommandBinding(routedCommand, delegate(object arg1, ExecutedRoutedEventArgs arg2)
                {
                    this.btnSend_Click(arg1, arg2);
                }));
                RoutedCommand routedCommand2 = new RoutedCommand();
                routedCommand2.InputGestures.Add(new KeyGesture(Key.O, ModifierKeys.Alt));
                this.CommandBindings.Add(new CommandBinding(routedCommand2, delegate(object arg1, ExecutedRoutedEventArgs arg2)
                {
                    this.btnSend_Click(arg1, arg2);
                }));
                RoutedCommand routedCommand3 = new RoutedCommand();
                routedCommand3.InputGestures.Add(new KeyGesture(Key.I, ModifierKeys.Alt));
                this.CommandBindings.Add(new CommandBinding(routedCommand3, delegate(object arg1, ExecutedRoutedEventArgs arg2)
                {
                    this.btnSend_Click(arg1, arg2);
                }));
                RoutedCommand routedCommand4 = new RoutedCommand();
                routedCommand4.InputGestures.Add(new KeyGesture(Key.M, ModifierKeys.Alt));
                this.CommandBindings.Add(new CommandBinding(routedCommand4, delegate(object arg1, ExecutedRoutedEventArgs arg2)
                {
                    this.btnSend_Click(arg1, arg2);
                }));
                RoutedCommand routedCommand5 = new RoutedCommand();
                routedCommand5.InputGestures.Add(new KeyGesture(Key.X, ModifierKeys.Alt));
                this.CommandBindings.Add(new CommandBinding(routedCommand5, delegate(object arg1, ExecutedRoutedEventArgs arg2)
                {
                    this.btnSend_Click(arg1, arg2);
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Undoes UserControl_Loaded: releases the quote interest, detaches the six handlers so the
        /// shared data set no longer calls into this control, and decrements the App.QOrder counter
        /// that Loaded increments.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.DeinterestingIndexStock(this.lastStockID);
            App.DSetTALRANIA.OnTradeLimitLastData -= new EventHandler<TradeLimitDataEventArgs>(this.DSetTALRANIA_OnTradeLimitLastData);
            App.DSetTALRANIA.OnStockBalanceLastData -= new EventHandler<StockBalanceDataEventArgs>(this.DSetTALRANIA_OnStockBalanceLastData);
            App.DSetTALRANIA.OnClientPositionPortfolioData -= new EventHandler<ClientPositionPorfolioDataEventArgs>(this.DSetTALRANIA_OnClientPositionPortfolioData);
            App.DSetTALRANIA.OnCurrentRatio -= new EventHandler<CurrentRatioEventArgs>(this.DSetTALRANIA_OnCurrentRatio);
            App.DSetTALRANIA.OnOrderSaveData -= new EventHandler<RTOrderSaveEventArgs>(this.DSetTALRANIA_OnOrderSaveData);
            App.DSetTALRANIA.OnQuoteDataChanged -= new EventHandler<QuoteDataEventArgs>(this.DSetTALRANIA_OnQuoteDataChanged);
            App.QOrder--;
        }

        /// <summary>
        /// The mode is chosen first because the mode click uses lengthHeader. App.TrxID 2 opens in
        /// sell mode and any other value opens in buy mode; TrxID is then reset to 0 so it affects
        /// only this opening.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.AddHotKeys();
            this.lengthHeader = (int)base.ActualWidth - 110;
            if (App.TrxID == 2)
            {
                this.btnSell_Click(sender, e);
            }
            else
            {
                this.btnBuy_Click(sender, e);
            }
            App.TrxID = 0;
            App.DSetTALRANIA.OnTradeLimitLastData += new EventHandler<TradeLimitDataEventArgs>(this.DSetTALRANIA_OnTradeLimitLastData);
            App.DSetTALRANIA.OnStockBalanceLastData += new EventHandler<StockBalanceDataEventArgs>(this.DSetTALRANIA_OnStockBalanceLastData);
            App.DSetTALRANIA.OnClientPositionPortfolioData += new EventHandler<ClientPositionPorfolioDataEventArgs>(this.DSetTALRANIA_OnClientPositionPortfolioData);
            App.DSetTALRANIA.OnCurrentRatio += new EventHandler<CurrentRatioEventArgs>(this.DSetTALRANIA_OnCurrentRatio);
            App.DSetTALRANIA.OnOrderSaveData += new EventHandler<RTOrderSaveEventArgs>(this.DSetTALRANIA_OnOrderSaveData);
            App.DSetTALRANIA.OnQuoteDataChanged += new EventHandler<QuoteDataEventArgs>(this.DSetTALRANIA_OnQuoteDataChanged);
            // The client and stock combos are filled in table order, which RequestAll and
            // cboStock_SelectionChanged rely on when they index the tables by SelectedIndex.
            this.cboClient.Items.Clear();
            this.cboStock.Items.Clear();
            if (App.DSetTALRANIA.Client.Count > 0)
            {
                for (int i = 0; i < App.DSetTALRANIA.Client.Count; i++)
                {
                    this.cboClient.Items.Add(App.DSetTALRANIA.Client[i].ClientID);
                }
                this.cboClient.Text = App.DSetTALRANIA.Client[0].ClientID;
            }
            if (App.DSetTALRANIA.Stock.Count > 0)
            {
                for (int j = 0; j < App.DSetTALRANIA.Stock.Count; j++)
                {
                    this.cboStock.Items.Add(App.DSetTALRANIA.Stock[j].StockID);
                    // Matches when App.StockID is non-empty and equals this row's StockID.
                    // Clearing App.StockID after the match makes the preselection a one-time
                    // hand-off from the caller.
                    if (!(App.StockID == "") && !(App.StockID != App.DSetTALRANIA.Stock[j].StockID))
                    {
                        this.cboStock.Text = App.DSetTALRANIA.Stock[j].StockID;
                        App.StockID = "";
                    }
                }
            }
            // A price passed through App.Price is filled in and focus moves to the lot box.
            // Otherwise focus starts on the stock box. App.Price is cleared so it is used once.
            if (App.Price != "")
            {
                this.txtPrice.Text = App.Price;
                this.txtLot.Focus();
                App.Price = "";
            }
            else
            {
                this.cboStock.Focus();
            }
            // Loads the order table when it is empty, because InsertOrder builds the amend and
            // withdraw list from it.
            if (App.DSetTALRANIA.Order.Count <= 0)
            {
                App.RequestAllOrder(false);
            }
            App.QOrder++;
        }

        /// <summary>
        /// Auto-fills the price only while it reads exactly "0" and the update includes
        /// lastStockID. A buy takes the best offer and a sell takes the best bid. Once the user
        /// types another price, updates stop overwriting it; choosing a stock or a successful send
        /// writes "0" and turns auto-fill back on.
        /// </summary>
        private void DSetTALRANIA_OnQuoteDataChanged(object sender, QuoteDataEventArgs e)
        {
            if (!(this.txtPrice.Text != "0") && e.CodeList.Contains(this.lastStockID))
            {
                if (this.flagOrder == 2)
                {
                    this.txtPrice.Text = App.DSetTALRANIA.GetQuoteBestBid(this.lastStockID).ToString("N0");
                    return;
                }
                if (this.flagOrder == 1)
                {
                    this.txtPrice.Text = App.DSetTALRANIA.GetQuoteBestOffer(this.lastStockID).ToString("N0");
                    return;
                }
            }
        }

        /// <summary>
        /// The event's arguments are not used. InsertOrder re-reads the whole
        /// App.DSetTALRANIA.Order table.
        /// </summary>
        private void DSetTALRANIA_OnOrderSaveData(object sender, RTOrderSaveEventArgs e)
        {
            // A saved order rebuilds the amend/withdraw list while that list is shown.
            if (this.flagOrder == 3 || this.flagOrder == 4)
            {
                this.InsertOrder();
            }
        }

        /// <summary>
        /// Shows the ratio only for the client in cboClient. The value is scaled by 100, so "0.253"
        /// is shown as 25.30%.
        /// </summary>
        private void DSetTALRANIA_OnCurrentRatio(object sender, CurrentRatioEventArgs e)
        {
            if (e.ClientID == this.cboClient.Text)
            {
                double ratio = App.doubletryparse(e.ClientRatio) * 100.0;
                this.txtRatio.Text = ratio.ToString("N2") + "%";
            }
        }

        /// <summary>
        /// Net cash is Deposit + AC + Sell − Buy for the client in cboClient, whatever client the
        /// event concerns. Example: 10,000,000 + 0 + 2,000,000 − 5,000,000 = 7,000,000.
        /// </summary>
        private void DSetTALRANIA_OnClientPositionPortfolioData(object sender, ClientPositionPorfolioDataEventArgs e)
        {
            S21DSet.Client_CashRow client_CashRow = App.DSetTALRANIA.Client_Cash.FindByClientID(this.cboClient.Text);
            if (client_CashRow != null)
            {
                this.txtNetCash.Text = (client_CashRow.Deposit + client_CashRow.AC + client_CashRow.Sell - client_CashRow.Buy).ToString("N0");
            }
        }

        /// <summary>
        /// Converts the pushed share balance into whole lots for the shown client and stock.
        /// Example: 1,250 shares with lotSize 100 gives 12 lots.
        /// </summary>
        private void DSetTALRANIA_OnStockBalanceLastData(object sender, StockBalanceDataEventArgs e)
        {
            if (e != null)
            {
                if (e.ClientID == this.cboClient.Text)
                {
                    if (e.StockID == this.cboStock.Text)
                    {
                        double balance = App.doubletryparse(e.Balance);
                        // In amend mode the selected order's own lots are added, so that order's
                        // lots count toward the balance. Example: 12 lots plus an order of 5 lots
                        // shows 17. The index bounds check keeps a stale selection from reading
                        // past the list.
                        if (this.flagOrder == 3 && this.cboOrder.SelectedIndex >= 0 && this.cboOrder.SelectedIndex < this.ListAmendWithdraw.Count)
                        {
                            this.txtBalance.Text = (Math.Floor(balance / this.lotSize) + this.ListAmendWithdraw[this.cboOrder.SelectedIndex].Lot).ToString("N0");
                            return;
                        }
                        this.txtBalance.Text = Math.Floor(balance / this.lotSize).ToString("N0");
                    }
                }
            }
        }

        /// <summary>
        /// Client and stock match without regard to case. In amend mode the selected order's Amount
        /// is added to the limit. Example: a limit of 50,000,000 plus an order worth 10,000,000
        /// shows 60,000,000.
        /// </summary>
        private void DSetTALRANIA_OnTradeLimitLastData(object sender, TradeLimitDataEventArgs e)
        {
            if (e.ClientID.ToUpper() == this.cboClient.Text.ToUpper())
            {
                if (e.StockId.ToUpper() == this.cboStock.Text.ToUpper())
                {
                    if (this.flagOrder == 3 && this.cboOrder.SelectedIndex >= 0 && this.cboOrder.SelectedIndex < this.ListAmendWithdraw.Count)
                    {
                        this.txtLimit.Text = (App.doubletryparse(e.TradeLimit) + this.ListAmendWithdraw[this.cboOrder.SelectedIndex].Amount).ToString("N0");
                        return;
                    }
                    this.txtLimit.Text = App.doubletryparse(e.TradeLimit).ToString("N0");
                }
            }
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Returns all four mode buttons to narrow one-letter labels and re-enables the entry
        /// boxes. Each mode click calls this before widening its own button, so only the active
        /// mode shows its full name.
        /// </summary>
        private void Reset()
        {
            this.btnBuy.Content = "B";
            this.btnBuy.Width = 30.0;
            this.btnSell.Content = "S";
            this.btnSell.Width = 30.0;
            this.btnAmend.Content = "A";
            this.btnAmend.Width = 30.0;
            this.btnWithdraw.Content = "W";
            this.btnWithdraw.Width = 30.0;
            this.txtPrice.IsEnabled = true;
            this.txtLot.IsEnabled = true;
            this.txtAmount.IsEnabled = true;
        }

        /// <summary>
        /// The guard stops a repeated click from resetting the mode. Buy and sell show the stock
        /// picker, while amend and withdraw show the order picker instead.
        /// </summary>
        private void btnBuy_Click(object sender, RoutedEventArgs e)
        {
            if (this.flagOrder != 1)
            {
                this.flagOrder = 1;
                this.Reset();
                this.tbStockOrder.Text = "Stock";
                this.cboStock.Visibility = Visibility.Visible;
                this.cboOrder.Visibility = Visibility.Hidden;
                this.btnBuy.Width = (double)this.lengthHeader;
                this.btnBuy.Content = "Buy";
                this.btnSend.Content = "Buy";
            }
        }

        private void btnSell_Click(object sender, RoutedEventArgs e)
        {
            if (this.flagOrder != 2)
            {
                this.flagOrder = 2;
                this.Reset();
                this.tbStockOrder.Text = "Stock";
                this.cboStock.Visibility = Visibility.Visible;
                this.cboOrder.Visibility = Visibility.Hidden;
                this.btnSell.Width = (double)this.lengthHeader;
                this.btnSell.Content = "Sell";
                this.btnSend.Content = "Sell";
            }
        }

        /// <summary>
        /// Amend mode fills the order picker right away through InsertOrder; the first order then
        /// loads into the fields through cboOrder_SelectionChanged.
        /// </summary>
        private void btnAmend_Click(object sender, RoutedEventArgs e)
        {
            if (this.flagOrder != 3)
            {
                this.flagOrder = 3;
                this.Reset();
                this.tbStockOrder.Text = "Order";
                this.cboStock.Visibility = Visibility.Hidden;
                this.cboOrder.Visibility = Visibility.Visible;
                this.btnAmend.Width = (double)this.lengthHeader;
                this.btnAmend.Content = "Amend";
                this.btnSend.Content = "Amend";
                this.InsertOrder();
            }
        }

        /// <summary>
        /// Withdraw disables price, lot and amount because a withdrawal sends only the order ID.
        /// </summary>
        private void btnWithdraw_Click(object sender, RoutedEventArgs e)
        {
            if (this.flagOrder != 4)
            {
                this.flagOrder = 4;
                this.Reset();
                this.tbStockOrder.Text = "Order";
                this.cboStock.Visibility = Visibility.Hidden;
                this.cboOrder.Visibility = Visibility.Visible;
                this.btnWithdraw.Width = (double)this.lengthHeader;
                this.btnWithdraw.Content = "Withdraw";
                this.btnSend.Content = "Withdraw";
                this.txtPrice.IsEnabled = false;
                this.txtLot.IsEnabled = false;
                this.txtAmount.IsEnabled = false;
                this.InsertOrder();
            }
        }

        /// <summary>
        /// Only the exact status codes o, O, P, b and B count as open to amend or withdraw; the
        /// match is case-sensitive and any other status is left out.
        /// </summary>
        private bool IsAmendOrder(string Status)
        {
            switch (Status)
            {
                case "o":
                case "O":
                case "P":
                case "b":
                case "B":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Rebuilds cboOrder and ListAmendWithdraw together so their indexes stay aligned. The
        /// rebuild happens only when the order table has rows; if it is empty, both are left as
        /// they are.
        /// </summary>
        private void InsertOrder()
        {
            if (App.DSetTALRANIA.Order.Count > 0)
            {
                this.cboOrder.Items.Clear();
                this.ListAmendWithdraw.Clear();
                for (int i = 0; i < App.DSetTALRANIA.Order.Count; i++)
                {
                    if (this.IsAmendOrder(App.DSetTALRANIA.Order[i].OrderStatus))
                    {
                        // Keeps orders of LastClientID whose BuySell is not "8".
                        if (!(App.DSetTALRANIA.Order[i].ClientID != this.LastClientID))
                        {
                            if (!(App.DSetTALRANIA.Order[i].BuySell == "8"))
                            {
                                string orderID = App.DSetTALRANIA.Order[i].OrderID.ToString();
                                // Only "B" is labelled Buy; any other BuySell code is labelled
                                // Sell in the text, while the raw code is kept in the entry.
                                string side = (App.DSetTALRANIA.Order[i].BuySell == "B") ? "Buy" : "Sell";
                                string boardID = App.DSetTALRANIA.Order[i].BoardID;
                                string stockID = App.DSetTALRANIA.Order[i].StockID;
                                string price = App.DSetTALRANIA.Order[i].OrderPrice.ToString("N0");
                                string lot = App.DSetTALRANIA.Order[i].OrderLot.ToString("N0");
                                // Amount is OrderVolume × OrderPrice. It is the value added back
                                // to the trade limit when this order is amended.
                                this.ListAmendWithdraw.Add(new AmendWithdraw
                                {
                                    OrderID = orderID,
                                    BuySell = App.DSetTALRANIA.Order[i].BuySell,
                                    Board = boardID,
                                    Stock = stockID,
                                    Price = App.DSetTALRANIA.Order[i].OrderPrice,
                                    Lot = App.DSetTALRANIA.Order[i].OrderLot,
                                    Amount = App.DSetTALRANIA.Order[i].OrderVolume * App.DSetTALRANIA.Order[i].OrderPrice
                                });
                                // Builds a label such as "Order#123 Buy RG:ABCD@1,500 Lot:10".
                                this.cboOrder.Items.Add("Order#" + orderID + " " + side + " " + boardID + ":" + stockID + "@" + price + " Lot:" + lot);
                            }
                        }
                    }
                }
                if (this.cboOrder.Items.Count > 0)
                {
                    // Selecting index 0 raises cboOrder_SelectionChanged, which copies that order
                    // into the fields.
                    this.cboOrder.SelectedIndex = 0;
                }
            }
            // With no amendable orders, the fields are cleared so no values remain from an order
            // that is no longer listed.
            if (this.ListAmendWithdraw.Count == 0)
            {
                this.txtPrice.Text = "";
                this.txtLot.Text = "";
                this.txtAmount.Text = "";
            }
        }

        /// <summary>
        /// Validates a new buy or sell, splits it into orders of at most App.MaxLotPerOrder lots,
        /// optionally confirms, and sends each piece. It returns true only when the orders were
        /// sent; each failed check shows a message and returns false.
        /// </summary>
        private bool CheckOrder()
        {
            bool result = false;
            string side = "Buy";
            if (this.flagOrder == 2)
            {
                side = "Sell";
            }
            // Lot and price must both parse to non-zero values. Text that parses to 0 fails the
            // check.
            if (App.doubletryparse(this.txtLot.Text) == 0.0 || App.doubletryparse(this.txtPrice.Text) == 0.0)
            {
                this.ShowMessage(side, "Enty Not Valid!!!");
                return result;
            }
            // The stock must exist in the stock table. Its SuspendBuy flag is checked here for
            // both sides, before the side-specific checks.
            S21DSet.StockRow stockRow = App.DSetTALRANIA.Stock.FindByStockID(this.cboStock.Text);
            if (stockRow != null)
            {
                if (App.CekSuspendStock(stockRow.SuspendBuy))
                {
                    this.ShowMessage(side, "Stock Already Suspend!!!");
                    return result;
                }
            }
            else
            {
                this.ShowMessage(side, "Security Not Valid!!!");
                return result;
            }
            double limit = App.doubletryparse(this.txtLimit.Text);
            double amount = App.doubletryparse(this.txtAmount.Text);
            double balance = App.doubletryparse(this.txtBalance.Text);
            double lot = App.doubletryparse(this.txtLot.Text);
            // Buy checks: margin accounts may buy only stocks accepted by App.CekMargin, the limit
            // must be positive, and the amount may not exceed the limit unless NoApprove is set.
            // stockRow is non-null here because a missing stock has already returned.
            if (this.flagOrder == 1)
            {
                if (stockRow != null && App.CekSuspendStock(stockRow.SuspendBuy))
                {
                    this.ShowMessage(side, "Stock Already Suspend!!!");
                    return result;
                }
                if (this.ClientCategory == "MARGIN" && !App.CekMargin(stockRow.Margin))
                {
                    this.ShowMessage(side, "This account is for margin stocks only");
                    return result;
                }
                if (limit <= 0.0)
                {
                    this.ShowMessage(side, "Client no limit");
                    return result;
                }
                if (!this.NoApprove && amount > limit)
                {
                    this.ShowMessage(side, "Over Limit, Order Canceled!");
                    return result;
                }
            }
            // Sell checks: SuspendSell, a positive balance, and a lot count no larger than the
            // balance unless NoApprove is set. The balance is in lots, so the comparison uses lots
            // on both sides.
            if (this.flagOrder == 2)
            {
                if (stockRow != null && App.CekSuspendStock(stockRow.SuspendSell))
                {
                    this.ShowMessage(side, "Stock Already Suspend!!!");
                    return result;
                }
                if (balance <= 0.0)
                {
                    this.ShowMessage(side, "Client no balance");
                    return result;
                }
                if (!this.NoApprove && lot > balance)
                {
                    this.ShowMessage(side, "Short sell, Order Canceled!");
                    return result;
                }
            }
            // Splits the lot count into pieces of at most App.MaxLotPerOrder lots. Example with a
            // maximum of 500: 1,200 lots gives 2.4, which rounds up to 3 pieces of 500, 500 and
            // 200. Exactly 1,000 lots gives 2 pieces of 500.
            int pieceCount = 1;
            double[] pieces = new double[1];
            double remainingLot = App.doubletryparse(this.txtLot.Text);
            pieces[0] = remainingLot;
            if (remainingLot > App.MaxLotPerOrder)
            {
                double exactPieces = remainingLot / App.MaxLotPerOrder;
                pieceCount = (int)Math.Floor(exactPieces);
                if (exactPieces > pieceCount)
                {
                    pieceCount++;
                }
                pieces = new double[pieceCount];
                for (int k = 0; k < pieceCount; k++)
                {
                    if (remainingLot > App.MaxLotPerOrder)
                    {
                        pieces[k] = App.MaxLotPerOrder;
                        remainingLot -= App.MaxLotPerOrder;
                    }
                    else
                    {
                        pieces[k] = remainingLot;
                        remainingLot = 0.0;
                    }
                }
            }
            // New orders use App.IsConfirmOrder for confirmation, while amend and withdraw read
            // Settings.Default.ConfirmOrder. Declining the dialog returns false before any piece
            // is sent.
            if (App.IsConfirmOrder)
            {
                ConfirmOrder confirmOrder = new ConfirmOrder();
                if (this.flagOrder == 1)
                {
                    confirmOrder.SetMessage("B", this.cboStock.Text, this.txtPrice.Text, this.txtLot.Text, this.cboClient.Text);
                }
                else if (this.flagOrder == 2)
                {
                    confirmOrder.SetMessage("S", this.cboStock.Text, this.txtPrice.Text, this.txtLot.Text, this.cboClient.Text);
                }
                if (!confirmOrder.ShowDialog().Value)
                {
                    return result;
                }
            }
            // Each positive piece is sent as its own order, and each one carries the total piece
            // count. A buy passes the limit text in the argument where a sell passes "0", and a
            // sell passes the balance text in the next argument.
            for (int l = 0; l < pieces.Length; l++)
            {
                if (pieces[l] > 0.0)
                {
                    if (this.flagOrder == 1)
                    {
                        App.SendOrder(this.cboClient.Text, "B", this.cboStock.Text, this.txtPrice.Text, pieces[l].ToString(), this.txtLimit.Text, "0", "0", "0", pieceCount.ToString(), 0);
                    }
                    else if (this.flagOrder == 2)
                    {
                        App.SendOrder(this.cboClient.Text, "S", this.cboStock.Text, this.txtPrice.Text, pieces[l].ToString(), "0", this.txtBalance.Text, "0", "0", pieceCount.ToString(), 0);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Dispatches on the mode. After a successful buy or sell, the fields return to "0", which
        /// also turns quote auto-fill back on, and RequestAll refreshes cash, limit, balance and
        /// portfolio.
        /// </summary>
        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            if (this.flagOrder == 1 || this.flagOrder == 2)
            {
                if (this.CheckOrder())
                {
                    this.txtPrice.Text = "0";
                    this.txtLot.Text = "0";
                    this.txtAmount.Text = "0";
                    this.RequestAll();
                }
            }
            else if (this.flagOrder == 3)
            {
                if (this.cboOrder.SelectedIndex >= 0)
                {
                    // SelectedIndex indexes ListAmendWithdraw directly because InsertOrder fills
                    // both in the same order.
                    AmendWithdraw amendWithdraw = this.ListAmendWithdraw[this.cboOrder.SelectedIndex];
                    double price = amendWithdraw.Price;
                    double newPrice = App.doubletryparse(this.txtPrice.Text);
                    double lot = amendWithdraw.Lot;
                    double newLot = App.doubletryparse(this.txtLot.Text);
                    // An amendment must change the price or the lot count; otherwise nothing is
                    // sent.
                    if (price == newPrice && lot == newLot)
                    {
                        this.ShowMessage("Amend", "No changes in order price or quantity");
                    }
                    else
                    {
                        // In amend mode txtLimit and txtBalance already include the selected
                        // order's own amount and lots, added by the data handlers. This lets an
                        // order be amended within what it already holds.
                        if (amendWithdraw.BuySell == "B")
                        {
                            double limit = App.doubletryparse(this.txtLimit.Text);
                            double amount = App.doubletryparse(this.txtAmount.Text);
                            if (limit <= 0.0)
                            {
                                this.ShowMessage("Amend", "Client no limit");
                                return;
                            }
                            if (amount > limit)
                            {
                                this.ShowMessage("Amend", "Over Limit, Order Canceled!");
                                return;
                            }
                        }
                        else if (amendWithdraw.BuySell == "S")
                        {
                            double balance = App.doubletryparse(this.txtBalance.Text);
                            if (balance <= 0.0)
                            {
                                this.ShowMessage("Amend", "Client no balance");
                                return;
                            }
                            if (newLot > balance)
                            {
                                this.ShowMessage("Amend", "Short sell, Order Canceled!");
                                return;
                            }
                        }
                        if (global::TALRANIA.Net.Wpf.Properties.Settings.Default.ConfirmOrder)
                        {
                            ConfirmOrder confirmOrder = new ConfirmOrder();
                            if (amendWithdraw.BuySell == "B")
                            {
                                confirmOrder.SetMessage("AB", amendWithdraw.Stock, this.txtPrice.Text, this.txtLot.Text, this.cboClient.Text);
                            }
                            else if (amendWithdraw.BuySell == "S")
                            {
                                confirmOrder.SetMessage("AS", amendWithdraw.Stock, this.txtPrice.Text, this.txtLot.Text, this.cboClient.Text);
                            }
                            if (!confirmOrder.ShowDialog().Value)
                            {
                                return;
                            }
                        }
                        // After the amendment is sent, the list is rebuilt from the current order
                        // table.
                        App.SendAmendOrder(amendWithdraw.OrderID, this.txtPrice.Text, this.txtLot.Text, this.txtLimit.Text, this.txtBalance.Text, 0, true);
                        this.InsertOrder();
                    }
                }
            }
            else if (this.flagOrder == 4 && this.cboOrder.SelectedIndex >= 0)
            {
                // A withdrawal needs only the selected order's ID. The confirmation shows the
                // current field values.
                AmendWithdraw amendWithdraw2 = this.ListAmendWithdraw[this.cboOrder.SelectedIndex];
                if (global::TALRANIA.Net.Wpf.Properties.Settings.Default.ConfirmOrder)
                {
                    ConfirmOrder confirmOrder2 = new ConfirmOrder();
                    confirmOrder2.SetMessage("WD", amendWithdraw2.Stock, this.txtPrice.Text, this.txtLot.Text, this.cboClient.Text);
                    if (!confirmOrder2.ShowDialog().Value)
                    {
                        return;
                    }
                }
                App.SendWithdrawOrder(this.ListAmendWithdraw[this.cboOrder.SelectedIndex].OrderID);
                this.InsertOrder();
            }
        }

        /// <summary>
        /// Sends every message from this control through App.Notif with the header text.
        /// </summary>
        private void ShowMessage(string theHeader, string theMessage)
        {
            App.Notif(theHeader, theMessage, false);
        }

        /// <summary>
        /// Shows the client ratio now and with the entered amount added. Example: "25.30 -&gt;
        /// 31.10" when they differ, or just the current value when they are equal.
        /// </summary>
        private void ShowRatio()
        {
            double amount = App.doubletryparse(this.txtAmount.Text);
            double currentRatio = App.GetCurrentRatio(this.cboClient.Text, 2, 0.0);
            double ratioWithAmount = App.GetCurrentRatio(this.cboClient.Text, 2, amount);
            if (currentRatio == ratioWithAmount)
            {
                this.txtRatio.Text = currentRatio.ToString("N2");
            }
            else
            {
                this.txtRatio.Text = currentRatio.ToString("N2") + " -> " + ratioWithAmount.ToString("N2");
            }
        }

        /// <summary>
        /// Keeps price, lot and amount consistent depending on which box has focus. The null checks
        /// cover TextChanged firing while XAML is still loading, before all three fields are
        /// assigned.
        /// </summary>
        private void CountAmount()
        {
            if (!(this.txtPrice == null))
            {
                if (!(this.txtLot == null))
                {
                    if (!(this.txtAmount == null))
                    {
                        double price = App.doubletryparse(this.txtPrice.Text);
                        double lot = App.doubletryparse(this.txtLot.Text);
                        if (this.txtPrice.IsFocused)
                        {
                            // A non-positive but non-empty price, such as "-5" or text that parses
                            // to 0, is forced to "0" and the amount to "0". Empty text is left
                            // alone so the user can clear the box.
                            if (price <= 0.0 && !string.IsNullOrEmpty(this.txtPrice.Text))
                            {
                                this.txtPrice.Text = "0";
                                this.txtAmount.Text = "0";
                                return;
                            }
                        }
                        else if (this.txtLot.IsFocused)
                        {
                            if (lot <= 0.0 && !string.IsNullOrEmpty(this.txtLot.Text))
                            {
                                this.txtLot.Text = "0";
                                this.txtAmount.Text = "0";
                                return;
                            }
                        }
                        else if (this.txtAmount.IsFocused)
                        {
                            // Typing an amount derives whole lots. Example: amount 1,000,000,
                            // price 1,500 and lotSize 100 gives 6.67, which rounds down to 6 lots.
                            if (price <= 0.0)
                            {
                                this.txtPrice.Text = "0";
                            }
                            double amount = App.doubletryparse(this.txtAmount.Text);
                            if (amount <= 0.0)
                            {
                                this.txtLot.Text = "0";
                            }
                            if (price > 0.0)
                            {
                                double wholeLots = Math.Floor(amount / price / this.lotSize);
                                this.txtLot.Text = wholeLots.ToString("N0");
                            }
                        }
                        // Both values are re-read because the branches above may have rewritten
                        // them. The amount is then price × lots × lotSize, for example 1,500 × 6 ×
                        // 100 = 900,000.
                        price = App.doubletryparse(this.txtPrice.Text);
                        lot = App.doubletryparse(this.txtLot.Text);
                        if (price > 0.0 && lot > 0.0)
                        {
                            this.txtAmount.Text = (price * lot * this.lotSize).ToString("N0");
                        }
                        this.ShowRatio();
                    }
                }
            }
        }

        /// <summary>
        /// Indexes the client table by the combo's SelectedIndex, relying on the items having been
        /// added in table order. Limit and balance are set to "0" until fresh values arrive.
        /// LastClientID is set before InsertOrder reads it, and the limit and balance requests use
        /// board "RG".
        /// </summary>
        private void RequestAll()
        {
            S21DSet.ClientRow clientRow = App.DSetTALRANIA.Client[this.cboClient.SelectedIndex];
            if (clientRow != null)
            {
                this.ClientCategory = clientRow.ClientCategory;
                this.NoApprove = (clientRow.NoApprove == "1");
                this.txtLimit.Text = "0";
                this.txtBalance.Text = "0";
                this.LastClientID = clientRow.ClientID;
                App.RequestClientCash(clientRow.ClientID);
                App.RequestTradeLimit(clientRow.ClientID, this.cboStock.Text, "RG");
                App.RequestStockBalance(clientRow.ClientID, this.cboStock.Text, "RG");
                App.RequestClientPortfolioDetail(clientRow.ClientID, false);
            }
        }

        /// <summary>
        /// RequestAll runs first so LastClientID names the new client before the amend and withdraw
        /// list is rebuilt.
        /// </summary>
        private void cboClient_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cboClient.SelectedIndex >= 0)
            {
                this.RequestAll();
                if (this.flagOrder == 3 || this.flagOrder == 4)
                {
                    this.InsertOrder();
                }
            }
        }

        /// <summary>
        /// Indexes the stock table by SelectedIndex, matching the order of the combo items. A stock
        /// suspended for buying only shows a message and leaves every field unchanged.
        /// </summary>
        private void cboStock_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cboStock.SelectedIndex >= 0)
            {
                S21DSet.StockRow stockRow = App.DSetTALRANIA.Stock[this.cboStock.SelectedIndex];
                if (stockRow != null)
                {
                    if (App.CekSuspendStock(stockRow.SuspendBuy))
                    {
                        this.ShowMessage("", "Stock Already Suspend!!!");
                    }
                    else
                    {
                        this.lotSize = App.GetStockLotSize(stockRow.StockID);
                        this.cboStock.Text = stockRow.StockID;
                        this.txtLiquidity.Text = App.GetLiquidity(stockRow.StockID);
                        // Price "0" turns quote auto-fill back on for the new stock. The lot count
                        // is cleared only in buy or sell mode, so values loaded from a selected
                        // order in amend or withdraw mode are kept.
                        this.txtPrice.Text = "0";
                        if (this.flagOrder <= 2)
                        {
                            this.txtLot.Text = "";
                        }
                        this.txtLimit.Text = "0";
                        this.txtBalance.Text = "0";
                        App.RequestTradeLimit(this.cboClient.Text, stockRow.StockID, "RG");
                        App.RequestStockBalance(this.cboClient.Text, stockRow.StockID, "RG");
                        // Releases quotes for the previous stock before recording and requesting
                        // the new one, so only one stock is requested at a time.
                        App.DeinterestingIndexStock(this.lastStockID);
                        this.lastStockID = stockRow.StockID;
                        App.RequestStockQuote(this.lastStockID, "RG");
                    }
                }
            }
        }

        /// <summary>
        /// SelectAll is deferred through the dispatcher so it runs after the focus change
        /// completes; a mouse click would otherwise place the caret and remove the selection.
        /// </summary>
        private void Order_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox theText = (TextBox)sender;
            if (!(theText == null))
            {
                theText.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    theText.SelectAll();
                }), new object[0]);
            }
        }

        /// <summary>
        /// The three TextChanged handlers recalculate only when their box has focus, so text
        /// written from code, such as quote prices or amounts set by CountAmount, does not start a
        /// recalculation.
        /// </summary>
        private void txtPrice_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.txtPrice.IsFocused)
            {
                this.CountAmount();
            }
        }

        private void txtLot_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.txtLot.IsFocused)
            {
                this.CountAmount();
            }
        }

        private void txtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.txtAmount.IsFocused)
            {
                this.CountAmount();
            }
        }

        /// <summary>
        /// Copies the selected order into the fields and calls RequestAll. The limit and balance
        /// handlers then add this order's amount and lots back.
        /// </summary>
        private void cboOrder_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.cboOrder.SelectedIndex >= 0)
            {
                if (this.ListAmendWithdraw.Count > 0)
                {
                    // The stock is set before price and lot; if that changes the stock selection,
                    // cboStock_SelectionChanged writes "0" to price, and the later lines overwrite
                    // it.
                    this.cboStock.Text = this.ListAmendWithdraw[this.cboOrder.SelectedIndex].Stock;
                    this.txtPrice.Text = this.ListAmendWithdraw[this.cboOrder.SelectedIndex].Price.ToString("N0");
                    this.txtLot.Text = this.ListAmendWithdraw[this.cboOrder.SelectedIndex].Lot.ToString("N0");
                    this.txtAmount.Text = this.ListAmendWithdraw[this.cboOrder.SelectedIndex].Amount.ToString("N0");
                    this.RequestAll();
                    this.txtPrice.Focus();
                }
            }
        }

        /// <summary>
        /// Adds a lot step to the current count; a data value of 0 resets the count to "0".
        /// Example: "10" with data 5 gives "15".
        /// </summary>
        public void AddLot(int data)
        {
            if (data == 0)
            {
                this.txtLot.Text = "0";
            }
            else
            {
                double lot = App.doubletryparse(this.txtLot.Text);
                lot += data;
                this.txtLot.Text = lot.ToString("N0");
            }
        }

        /// <summary>
        /// Fills the lot count from a percentage. For a buy it is a share of the limit: limit
        /// 10,000,000 at 50% with price 1,000 and lotSize 100 gives 5,000,000 / 100,000 = 50 lots.
        /// For a sell it is a share of the balance in lots: 17 at 50% gives 8. The other modes do
        /// nothing.
        /// </summary>
        public void Percent(int data)
        {
            if (this.flagOrder == 1)
            {
                double limit = App.doubletryparse(this.txtLimit.Text);
                if (limit <= 0.0)
                {
                    this.ShowMessage("", "Limit must more than zero");
                    return;
                }
                limit = limit * data / 100.0;
                double price = App.doubletryparse(this.txtPrice.Text);
                if (price <= 0.0)
                {
                    this.ShowMessage("", "Please entry price");
                    return;
                }
                if (price > 0.0 && this.lotSize > 0.0)
                {
                    double lots = limit / (this.lotSize * price);
                    this.txtLot.Text = Math.Floor(lots).ToString("N0");
                    this.txtAmount.Text = (price * App.doubletryparse(this.txtLot.Text) * this.lotSize).ToString("N0");
                }
            }
            else if (this.flagOrder == 2)
            {
                double balance = App.doubletryparse(this.txtBalance.Text);
                this.txtLot.Text = Math.Floor(balance * data / 100.0).ToString("N0");
            }
        }

        /// <summary>
        /// Fills the maximum lot count from a data code: 1 uses cash (AC + Deposit, without pending
        /// sells or buys), 2 uses the trade limit, and 3 copies the balance. If no cash row exists
        /// yet, it only requests one, and the user must try again once the data has arrived.
        /// </summary>
        public void Max(int data)
        {
            if (data == 1)
            {
                S21DSet.Client_CashRow client_CashRow = App.DSetTALRANIA.Client_Cash.FindByClientID(this.cboClient.Text);
                if (client_CashRow == null)
                {
                    App.RequestClientCash(this.cboClient.Text);
                    return;
                }
                double cash = client_CashRow.AC + client_CashRow.Deposit;
                if (cash <= 0.0)
                {
                    return;
                }
                double price = App.doubletryparse(this.txtPrice.Text);
                if (price <= 0.0)
                {
                    this.ShowMessage("", "Please entry price");
                    return;
                }
                if (price > 0.0 && this.lotSize > 0.0)
                {
                    // Example: cash 7,500,000, price 2,000 and lotSize 100 gives 37.5, which
                    // rounds down to 37 lots with an amount of 7,400,000.
                    double lots = cash / (this.lotSize * price);
                    this.txtLot.Text = Math.Floor(lots).ToString("N0");
                    this.txtAmount.Text = (price * App.doubletryparse(this.txtLot.Text) * this.lotSize).ToString("N0");
                }
            }
            else if (data == 2)
            {
                double limit = App.doubletryparse(this.txtLimit.Text);
                if (limit <= 0.0)
                {
                    this.ShowMessage("", "Limit must more than zero");
                    return;
                }
                double price = App.doubletryparse(this.txtPrice.Text);
                if (price <= 0.0)
                {
                    this.ShowMessage("", "Please entry price");
                    return;
                }
                if (price > 0.0 && this.lotSize > 0.0)
                {
                    double lots = limit / (this.lotSize * price);
                    this.txtLot.Text = Math.Floor(lots).ToString("N0");
                    this.txtAmount.Text = (price * App.doubletryparse(this.txtLot.Text) * this.lotSize).ToString("N0");
                }
            }
            else if (data == 3)
            {
                this.txtLot.Text = this.txtBalance.Text;
            }
        }

        /// <summary>
        /// One amendable order as captured by InsertOrder: BuySell holds the raw code, Price the
        /// order price, Lot the order lot count, and Amount OrderVolume × OrderPrice.
        /// </summary>
        private sealed class AmendWithdraw
        {
            public string OrderID
            {
                get;
                set;
            }

            public string BuySell
            {
                get;
                set;
            }

            public string Board
            {
                get;
                set;
            }

            public string Stock
            {
                get;
                set;
            }

            public double Price
            {
                get;
                set;
            }

            public double Lot
            {
                get;
                set;
            }

            public double Amount
            {
                get;
                set;
            }
        }
    }
}
