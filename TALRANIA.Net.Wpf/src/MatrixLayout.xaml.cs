using System;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// The price ladder of Order Matrix: split prices spread evenly from one price to another,
    /// each rounded down to its tick, with the same lot at each.
    /// </summary>
    public partial class MatrixLayout : UserControl
    {
        public class Level
        {
            public double Price { get; set; }
            public double Lot { get; set; }
        }

        private readonly ObservableCollection<Level> levels = new ObservableCollection<Level>();

        public MatrixLayout()
        {
            InitializeComponent();
            theGrid.ItemsSource = levels;
        }

        public double TotalLot { get; private set; }

        /// <summary>
        /// Builds and shows the ladder and returns the sum of price × lot over its levels. For
        /// example 1,000 to 1,100 in 3 splits of 2 lots gives 1,000, 1,050 and 1,100, and 6,300.
        /// </summary>
        public double SetMatrix(int priceFrom, int priceTo, int split, int lot)
        {
            levels.Clear();
            double value = 0;
            for (int i = 0; i < split; i++)
            {
                double price = App.FloorPriceFraksi(split == 1 ? priceFrom : priceFrom + (double)(priceTo - priceFrom) * i / (split - 1));
                levels.Add(new Level { Price = price, Lot = lot });
                value += price * lot;
            }
            TotalLot = (double)split * lot;
            return value;
        }

        /// <summary>
        /// Sends one order per level of the ladder. A buy carries the limit, a sell the balance;
        /// expire goes to each order. The orders carry no time of their own, so orderTime is not
        /// sent.
        /// </summary>
        public void SendMatrix(string clientId, string stockId, int priceFrom, int priceTo, int split, int lot, DateTime orderTime,
            int expire, string buySell, double limit, double balance)
        {
            SetMatrix(priceFrom, priceTo, split, lot);
            foreach (Level level in levels)
                App.SendOrder(clientId, buySell, stockId, level.Price.ToString(), level.Lot.ToString(), limit.ToString(), balance.ToString(),
                    "0", "0", levels.Count.ToString(), expire);
        }
    }
}
