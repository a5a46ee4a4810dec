/*
 * Shows the orders marked Selected in the shared App dataset and sends a withdraw request for each
 * checked one. Orders with status A, W, R or M are left out, in any letter case. On load the grid
 * list is built from the dataset, and if nothing qualifies the user is told and the control closes
 * itself. Withdrawing can ask for confirmation first, then marks each row as "w", clears its
 * selection and sends one framed request per order. On unload every row's Selected flag is
 * cleared, so a selection never carries over to the next opening.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TALRANIA.ProtocolFraming.RemoteTrading;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TALRANIA.Net.Data;
using System;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for OrderWithdrawLayout.xaml
    /// </summary>
    public partial class OrderWithdrawLayout : UserControl
    {
        /// <summary>
        /// Bound to theGrid. DisplayOrderList fills it and BtnWithdraw_Click reads it.
        /// </summary>
        ObservableCollection<Order> ListOrder = new ObservableCollection<Order>();

        public OrderWithdrawLayout()
        {
            InitializeComponent();
        }

        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Reads the live keyboard state rather than e.Key. Alt+W withdraws, and every other
            // key goes to the main window's handler so its shortcuts keep working here.
            if ((Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt)) && Keyboard.IsKeyDown(Key.W))
                BtnWithdraw_Click(sender, new RoutedEventArgs());
            else
                ((MainWindow)Application.Current.MainWindow).Window_KeyDown(sender, e);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            App.TrxID = 0;
            for (int i = App.DSetTALRANIA.Order.Count, a = 0; a < i; a++)
                App.DSetTALRANIA.Order[a].Selected = false;
            // Commits the cleared Selected flags so the table keeps no pending edits.
            App.DSetTALRANIA.Order.AcceptChanges();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            DisplayOrderList();
        }

        public class Order
        {
            public Boolean Check { get; set; }
            public string Status { get; set; }
            public string EntryTime { get; set; }
            public string Date { get; set; }
            public string ID { get; set; }
            public string IDXOrderID { get; set; }
            public string BoardID { get; set; }
            public string StockID { get; set; }
            public string Price { get; set; }
            public string BuySell { get; set; }
            public string Lot { get; set; }
            public string Value { get; set; }
            public string DoneLot { get; set; }
            public string DoneValue { get; set; }
            public string OSLot { get; set; }
            public string OSValue { get; set; }

            public Order()
            {
            }
        }

        public void DisplayOrderList()
        {
            // With an empty table this returns without clearing ListOrder or closing the control.
            if (App.DSetTALRANIA.Order.Count == 0) return;
            ListOrder.Clear();
            for (int i = App.DSetTALRANIA.Order.Count, a = 0; a < i; a++)
            {
                Order o = new Order();
                var q = App.DSetTALRANIA.Order[a];

                // Example: a row with Selected true and status "O" is shown, while one with status
                // "w" is hidden because the check ignores case.
                if (q.Selected && !OrderNotShow(q.OrderStatus))
                {
                    o.Check = q.Selected;
                    o.Status = q.OrderStatus;
                    o.EntryTime = q.EntryTime;
                    // This is today's date, not a date taken from the order.
                    o.Date = DateTime.Now.ToString("dd-MM-yy");
                    o.ID = q.OrderID.ToString();
                    o.IDXOrderID = q.MarketOrderID;
                    o.BoardID = q.BoardID;
                    o.StockID = q.StockID;
                    o.Price = q.OrderPrice.ToString("N0");
                    o.BuySell = q.BuySell;
                    o.Lot = q.OrderLot.ToString("N0");
                    o.Value = q.Amount.ToString("N0");
                    o.DoneLot = q.DoneLot.ToString("N0");
                    // Example: DoneVolume 500 at OrderPrice 1,250 gives 625,000, formatted with
                    // group separators and no decimals.
                    o.DoneValue = (q.DoneVolume * q.OrderPrice).ToString("N0");
                    o.OSLot = q.OutstandingLot.ToString("N0");
                    o.OSValue = (q.OutstandingVolume * q.OrderPrice).ToString("N0");
                    ListOrder.Add(o);
                }
            }
            // If no row qualifies, the user is told and the control closes instead of showing an
            // empty grid.
            if (ListOrder.Count <= 0)
            {
                App.Notif("Withdraw", "No order selected, please check the order", false);
                this.CloseForm();
            }
            else
            {
                theGrid.ItemsSource = ListOrder;
                BtnWithdraw.Focus();
            }
        }

        private bool OrderNotShow(string value)
        {
            // ToUpper makes the lowercase "w" written by BtnWithdraw_Click match here, so
            // withdrawn orders are hidden when the list is rebuilt.
            switch (value.ToUpper())
            {
                case "A": return true;
                case "W": return true;
                case "R": return true;
                case "M": return true;
                default: return false;
            }
        }

        private void BtnWithdraw_Click(object sender, RoutedEventArgs e)
        {
            // Set when any checked row has ID "0". Such rows are not sent and cause a full order
            // refresh later.
            Boolean ordID = false;

            if (App.IsConfirmOrder)
            {
                Confirm vwDlg = new Confirm();
                vwDlg.SetMessage("Withdraw", "Are you sure to withdraw ?");
                // If the user declines, nothing is changed or sent.
                if (!vwDlg.ShowDialog().Value)
                {
                    return;
                }
            }

            List<RTData> withdraws = new List<RTData>();
            foreach (var o in ListOrder)
            {
                if (o.Check)
                {
                    if (o.ID == "0")
                        ordID = true;
                    else
                    {
                        var d = new RTOrderWithdrawData();
                        d.OrderId = o.ID;
                        d.Status = o.Status;
                        d.UserId = App.DSetTALRANIA.LoginData.UserId;
                        d.TerminalId = App.DSetTALRANIA.LoginData.TerminalId;
                        withdraws.Add(d);

                        // Finds the local row by OrderID. Its status becomes "w" and its selection
                        // is cleared before the request is sent.
                        var row = (S21DSet.OrderRow[])App.DSetTALRANIA.Order.Select("OrderID = '" + o.ID + "'");
                        if (row != null && row.Length > 0)
                        {
                            row[0].OrderStatus = "w";
                            row[0].Selected = false;
                            App.DSetTALRANIA.Order.AcceptChanges();
                        }
                    }
                }
            }

            RemoteTradingFraming fmw = new RemoteTradingFraming();
            // Each order goes out as its own frame, built with CreateFrame(..., 0) and sent
            // through App.AllComm.
            for (int i = 0; i < withdraws.Count; i++)
            {
                byte[] data = fmw.CreateFrame(withdraws[i], 0);
                App.AllComm.SendDataRT(data);
            }

            if (ordID)
            {
                App.Notif("Withdraw", "Data not Complete, please check your Order List ", false);
                // Reloads the whole order list so rows with ID "0" can get their real data.
                App.RTradeComm.RequestAllOrder(App.DSetTALRANIA.LoginData.UserId, App.StatusUser);
            }
            this.CloseForm();
        }

        private void CloseForm()
        {
            // Every exit path, whether nothing qualified or a withdraw finished, closes through
            // this call.
            FormsCollectionManager.CloseFormExiting(11);
        }
    }
}
