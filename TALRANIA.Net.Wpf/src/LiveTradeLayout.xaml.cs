/*
 * Shows a live stream of trades in a fixed-height grid that works as a ring buffer, and lets the
 * user narrow that stream with a filter that is saved to disk. On load the control subscribes to
 * the trade event, builds one table row per visible grid row, and then restores and applies the
 * saved filter. Each incoming trade frame gets its lot count and percent change worked out, is
 * checked by GetFilter, and is then written over the oldest row, with the newest row marked for
 * highlighting. The filter panel edits checkboxes and two pairs of available/selected list boxes.
 * SetFilter turns those controls into the fields GetFilter reads, and SaveFilter and LoadFilter
 * move the same state to and from JSON.
 */
using Newtonsoft.Json;
using TALRANIA.Net.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using System.Windows.Input;
using System.Windows.Markup;

namespace TALRANIA.Net.Wpf
{
	public partial class LivetradeLayout : UserControl
	{
		/// <summary>
		/// Ring-buffer write position: the next trade goes into this row, and it wraps to 0 once it
		/// reaches MaxRow.
		/// </summary>
		private int Count = 0;
		/// <summary>
		/// Row written most recently, which holds the "HL" highlight; the highlight is cleared here
		/// before the next trade is written.
		/// </summary>
		private int last = 0;
		/// <summary>
		/// Number of rows the grid can show, taken from the grid's height in Resize; the table
		/// holds one extra row past this that the ring never reaches.
		/// </summary>
		private int MaxRow = 0;
		private long LastTradeNumber = 0L;
		/// <summary>
		/// Master switch checked first by GetFilter; only SetFilter turns it on, and LoadFilter and
		/// ClearFilter turn it off, so trades pass unfiltered until SetFilter has run.
		/// </summary>
		private bool isFilter = false;
		private bool isFavStock = false;
		private bool isStockID = false;
		private bool isSector = false;
		private bool isLot = false;
		private bool isChange = false;
		/// <summary>
		/// Minimum lot count for a trade to be shown, used only while isLot is set.
		/// </summary>
		private double dblLot = 0.0;
		/// <summary>
		/// Percent-change bound, or the lower end of the range when IndexChg is 4.
		/// </summary>
		private double dblChg = 0.0;
		/// <summary>
		/// Upper end of the percent-change range, used only when IndexChg is 4.
		/// </summary>
		private double dblChgTo = 0.0;
		/// <summary>
		/// Selected index of the change-mode combo box; GetFilter reads 0 to 3 as single
		/// comparisons against dblChg and 4 as an inclusive range.
		/// </summary>
		private int IndexChg = 0;
		/// <summary>
		/// Shape of the JSON that SaveFilter writes and LoadFilter reads; each property mirrors one
		/// filter control.
		/// </summary>
		public class Filter
		{
			public bool IsFavStock { get; set; }
			public bool IsStockID { get; set; }
			public List<string> ListStock { get; set; }
			public bool IsSector { get; set; }
			public List<string> ListSector { get; set; }
			public bool IsLot { get; set; }
			public double Lot { get; set; }
			public bool IsChange { get; set; }
			public int ChangeIndex { get; set; }
			public double ChangeFrom { get; set; }
			public double ChangeTo { get; set; }
		}

		/// <summary>
		/// Backing table for the grid, with one row per ring slot; rows are indexed directly, so
		/// they must exist before any trade arrives.
		/// </summary>
		DataTable dt = new DataTable();
		/// <summary>
		/// Queued trade batches drained by processDataLiveTrade.
		/// </summary>
		List<TALRANIA.Net.Data.S21DSet.LiveTradeEventArgs> dataLive = new List<TALRANIA.Net.Data.S21DSet.LiveTradeEventArgs>();
		DispatcherTimer tmrTick = new DispatcherTimer();

		/// <summary>
		/// Name of the saved filter, passed to App.LoadData and App.SaveData, and joined to
		/// App.DynamicFolder when ClearFilter deletes the file.
		/// </summary>
		string strFilter = "FilterLiveTrade.Json";
		/// <summary>
		/// Union of favourite, chosen and sector stocks built by SetFilter; when it is not empty,
		/// GetFilter shows only trades for these codes.
		/// </summary>
		List<string> ListFilterAllStock = new List<string>();
		List<string> ListFilterStock = new List<string>();
		List<string> ListFilterSector = new List<string>();

		public LivetradeLayout()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// Formats an HHMMSS-style string by putting colons after the second and fourth characters,
		/// so "093015" becomes "09:30:15". A shorter string is returned unchanged, and characters
		/// past the sixth are dropped.
		/// </summary>
		string ParseTime(string source)
		{
			if (source.Length < (6))
			{
				return source;
			}

			StringBuilder sb = new StringBuilder();
			sb.Append(source.Substring(0, 2));
			sb.Append(':');
			sb.Append(source.Substring(2, 2));
			sb.Append(':');
			sb.Append(source.Substring(4, 2));
			return sb.ToString();
		}

		private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		/// <summary>
		/// Rebuilds the eleven columns and fills the table with MaxRow + 1 blank rows, then resets
		/// the ring to row 0. Each row gets nine empty strings, so the two color columns are left
		/// unset until a trade is written.
		/// </summary>
		void Resize()
		{
			if (TheGrids == null) { return; }

			MaxRow = ColoringGrid.CalculateRowCount(TheGrids);

			this.dt.Columns.Clear();
			dt.Columns.Add("Time", typeof(string));
			dt.Columns.Add("Stock", typeof(string));
			dt.Columns.Add("Price", typeof(string));
			dt.Columns.Add("Lot", typeof(string));
			dt.Columns.Add("BuySide", typeof(string));
			dt.Columns.Add("Buyer", typeof(string));
			dt.Columns.Add("Seller", typeof(string));
			dt.Columns.Add("SellSide", typeof(string));
			dt.Columns.Add("Change", typeof(string));
			dt.Columns.Add("PriceColor", typeof(string));
			dt.Columns.Add("RowColor", typeof(string));

			// Binds the grid to the table before the rows are added, so rows appear as they are
			// created.
			TheGrids.ItemsSource = dt.DefaultView;
			for (int i = 0; i < (MaxRow + 1); i++)
			{
				dt.Rows.Add(new object[] { "", "", "", "", "", "", "", "", "" });
			}
			dt.Rows[last]["RowColor"] = "";

			Count = 0;
			last = 0;
		}
		/// <summary>
		/// Order matters here: Resize creates the rows the trade handler writes into, and
		/// LoadFilter fills the controls that SetFilter then reads back into the filter fields.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			if (App.DSetTALRANIA != null){ App.DSetTALRANIA.OnOneDataLiveTrade += new EventHandler<TALRANIA.Net.Data.S21DSet.LiveTradeEventArgs>(DSetTALRANIA_OnOneDataLiveTrade); }

			App.InterestingLivetrade();

			Resize();
			LoadFilter();
			SetFilter();
		}
		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
			App.DeinterestingLivetrade();

			if (App.DSetTALRANIA != null)
			{
				// A new delegate instance still unsubscribes the earlier handler, because
				// delegates are compared by target and method.
				App.DSetTALRANIA.OnOneDataLiveTrade -= new EventHandler<TALRANIA.Net.Data.S21DSet.LiveTradeEventArgs>(DSetTALRANIA_OnOneDataLiveTrade);
			}
		}

		/// <summary>
		/// Returns 0 when the text does not parse, because TryParse sets its out value to 0 on
		/// failure.
		/// </summary>
		public static long longtryparse(string text)
		{
			long ret = 0;
			long.TryParse(text, out ret);
			return ret;
		}

		/// <summary>
		/// Writes each frame of an incoming trade batch into the ring, skipping frames that
		/// GetFilter rejects. Lot is volume divided by the stock's lot size. Percent change is
		/// change divided by the previous close, times 100: a change of 50 on a close of 1000 shows
		/// as "50 (5.00%)". It stays 0 when the close is not positive.
		/// </summary>
		void DSetTALRANIA_OnOneDataLiveTrade(object sender, TALRANIA.Net.Data.S21DSet.LiveTradeEventArgs e)
		{
			if (e == null){ return; }

			for (int i = 0; (i < e.FrameCount); i++)
			{
				double lotsize = App.GetStockLotSize(e.FrameData[i].Code);
				double lot = (App.doubletryparse(e.FrameData[i].TradeData.Volume) / lotsize);
				double closeprice = App.GetClosePrice(e.FrameData[i].Code);
				double change = App.doubletryparse(e.FrameData[i].TradeData.Change);
				double percentchg = 0.0;
				if (closeprice > 0.0)
				{
					percentchg = (change / closeprice * 100.0);
				}

				if (GetFilter(e.FrameData[i].Code, lot, percentchg) == true) { continue; }

				// Clears the previous highlight before writing, so only the newest row carries
				// "HL".
				dt.Rows[last]["RowColor"] = "";

				dt.Rows[Count]["Time"] = ParseTime(e.FrameData[i].TradeData.Time);
				dt.Rows[Count]["Stock"] = e.FrameData[i].Code;
				dt.Rows[Count]["Price"] = App.doubletryparse(e.FrameData[i].TradeData.Price).ToString("N0");
				dt.Rows[Count]["Lot"] = lot.ToString("N0");
				dt.Rows[Count]["BuySide"] = e.FrameData[i].TradeData.BuyerType;
				dt.Rows[Count]["SellSide"] = e.FrameData[i].TradeData.SellerType;

				// Price color follows the sign of the change: Lime for up, Red for down, Yellow
				// when the change is zero or failed to parse.
				string defaultcolor = "Yellow";
				if (change > 0) { defaultcolor = "Lime"; }
				else if (change < 0) { defaultcolor = "Red"; }
				dt.Rows[Count]["Change"] = change.ToString("N0")+" ("+ percentchg.ToString("N2")+ "%)";
				dt.Rows[Count]["PriceColor"] = defaultcolor;
				dt.Rows[Count]["RowColor"] = "HL";

                last = Count;
                Count++;
                // With MaxRow 3, trades fill rows 0, 1 and 2, and the fourth trade overwrites row
                // 0.
                if (Count >= MaxRow) { Count = 0; }
            }
		}
		private void TmrTick_Tick(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Same row-writing logic as the live handler, run over every queued batch at once. Any
		/// exception ends the loop silently.
		/// </summary>
		void processDataLiveTrade()
		{
			int qty = this.dataLive.Count;
			if (qty <= 0) { return; }

			try {
				for (int j = 0; j < qty; j++)
				{
					for (int i = 0; (i < dataLive[j].FrameCount); i++)
					{
						double lotsize = App.GetStockLotSize(dataLive[j].FrameData[i].Code);
						double lot = (App.doubletryparse(this.dataLive[j].FrameData[i].TradeData.Volume) / lotsize);
						double closeprice = App.GetClosePrice(dataLive[j].FrameData[i].Code);
						double change = App.doubletryparse(this.dataLive[j].FrameData[i].TradeData.Change);
						double percentchg = 0.0;
						if (closeprice > 0.0) 
						{
							percentchg = (change / closeprice * 100.0);
						}

						if (GetFilter(dataLive[j].FrameData[i].Code, lot, percentchg) == true) { continue; }

						dt.Rows[last]["RowColor"] = "";

						dt.Rows[Count]["Time"] = ParseTime(this.dataLive[j].FrameData[i].TradeData.Time);
						dt.Rows[Count]["Stock"] = this.dataLive[j].FrameData[i].Code;
						dt.Rows[Count]["Price"] = App.doubletryparse(this.dataLive[j].FrameData[i].TradeData.Price).ToString("N0");
						dt.Rows[Count]["Lot"] = lot.ToString("N0");
						dt.Rows[Count]["BuySide"] = this.dataLive[j].FrameData[i].TradeData.BuyerType;
						dt.Rows[Count]["SellSide"] = this.dataLive[j].FrameData[i].TradeData.SellerType;

						string defaultcolor = "Yellow";
						if (change > 0) { defaultcolor = "Lime"; }
						else if (change < 0) { defaultcolor = "Red"; }
						dt.Rows[Count]["Change"] = change.ToString("N0") + " (" + percentchg.ToString("N2") + "%)";
						dt.Rows[Count]["PriceColor"] = defaultcolor;
						dt.Rows[Count]["RowColor"] = "HL";
						last = Count;
						Count++;
						if (Count >= MaxRow) { Count = 0; }
					}
				}
			} catch { }

			// Removes only the batches counted at the start, so batches queued after that are kept
			// for the next pass.
			this.dataLive.RemoveRange(0, qty);
		}
		private void TheGrids_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			// Marking the wheel event handled keeps the grid from acting on the wheel.
			if (e.Handled == false)
			{
				e.Handled = true;
				MouseWheelEventArgs e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
				e2.RoutedEvent = UIElement.MouseWheelEvent;
				e2.Source = sender;
			}
		}

		/// <summary>
		/// Opening the panel reloads the saved filter into the controls. Closing it without Apply
		/// reloads and reapplies the saved filter, which throws away unsaved edits.
		/// </summary>
		private void btnShowFilter_Click(object sender, RoutedEventArgs e)
		{
			if (gridFilter.Visibility == System.Windows.Visibility.Collapsed)
			{
				gridFilter.Visibility = System.Windows.Visibility.Visible;
				btnApplyFilter.Visibility = System.Windows.Visibility.Visible;
				LoadFilter();
				btnShowFilter.Content = "Close";
			}
			else
			{
				gridFilter.Visibility = System.Windows.Visibility.Collapsed;
				btnApplyFilter.Visibility = System.Windows.Visibility.Collapsed;
				btnShowFilter.Content = "Show";
				LoadFilter();
				SetFilter();
			}
		}
		/// <summary>
		/// SetFilter must run before SaveFilter, because SaveFilter writes nothing unless SetFilter
		/// has turned isFilter on.
		/// </summary>
		private void btnApplyFilter_Click(object sender, RoutedEventArgs e)
		{
			SetFilter();
			SaveFilter();

			gridFilter.Visibility = System.Windows.Visibility.Collapsed;
			btnApplyFilter.Visibility = System.Windows.Visibility.Collapsed;
			btnShowFilter.Content = "Show";
			
		}
		private void btnClaerFilter_Click(object sender, RoutedEventArgs e)
		{
			ClearFilter();
		}

		/// <summary>
		/// Resets every filter control and flag, moves all stocks and sectors back to the available
		/// lists, and deletes the saved filter file. ListFilterAllStock is kept, but it has no
		/// effect because isFilter is false.
		/// </summary>
		void ClearFilter()
		{
			try {
				isFilter = false;
				listBoxStockAvail.Items.Clear(); 
				listBoxStockSelect.Items.Clear();
				ListFilterStock.Clear();
				AddStock();

				listBoxSectorAvail.Items.Clear(); 
				listBoxSectorSelect.Items.Clear();
				ListFilterSector.Clear();
				AddSector();

				txtLot.Text = "0";
				cboChange.SelectedIndex = IndexChg = 0;

				chkFavStock.IsChecked = isFavStock = false;
				chkStock.IsChecked = isStockID = false;
				chkSector.IsChecked = isSector = false;
				chkLot.IsChecked = isLot = false;
				chkChange.IsChecked = isChange = false;

				string strdynamicfolder = App.DynamicFolder + strFilter;
				if (File.Exists(strdynamicfolder))
				{
					File.Delete(strdynamicfolder);
				}

				tbFilter.Text = "Non Filter";
			}catch { }
		}


		/// <summary>
		/// Resets all filter state and then restores it from the saved JSON, if there is any, into
		/// both the fields and the controls. It leaves isFilter off, so SetFilter has to follow
		/// before the filter applies. Any exception falls back to ClearFilter, which also deletes
		/// the saved file.
		/// </summary>
		void LoadFilter()
		{
			try
			{
				isFilter = false;
				isFavStock = false;
				isStockID = false;
				isSector = false;
				isLot = false;
				isChange = false;
				dblLot = 0.0;
				dblChg = 0.0;
				dblChgTo = 0.0;
				IndexChg = 0;

				ListFilterAllStock.Clear();
				ListFilterStock.Clear();
				ListFilterSector.Clear();

				listBoxStockAvail.Items.Clear();
				listBoxStockSelect.Items.Clear();
				listBoxSectorAvail.Items.Clear();
				listBoxSectorSelect.Items.Clear();

				string strTemp = App.LoadData(strFilter);
				Filter Fil = null;
				if (string.IsNullOrEmpty(strTemp) == false)
				{
					Fil = JsonConvert.DeserializeObject<Filter>(strTemp);
					if (Fil != null)
					{
						isFavStock = Fil.IsFavStock;
						isStockID = Fil.IsStockID;
						ListFilterStock = Fil.ListStock;

						isSector = Fil.IsSector;
						ListFilterSector = Fil.ListSector;

						isLot = Fil.IsLot;
						dblLot = Fil.Lot;

						isChange = Fil.IsChange;
						IndexChg = Fil.ChangeIndex;
						dblChg = Fil.ChangeFrom;
						dblChgTo = Fil.ChangeTo;
					}
				}

				// A saved file can have null lists; AddStock and AddSector call Exists on these
				// lists, so they must not be null.
				if (ListFilterStock == null) { ListFilterStock = new List<string>(); }
				if (ListFilterSector == null) { ListFilterSector = new List<string>(); }

				chkFavStock.IsChecked = isFavStock;
				chkStock.IsChecked = isStockID;
				AddStock();
				// The checkbox handlers are called directly because setting IsChecked to the value
				// it already has raises no event; the handlers ignore their arguments, so nulls
				// are fine.
				chkStock_Checked(null, null);

				chkSector.IsChecked = isSector;
				AddSector();
				chkSector_Checked(null, null);

				chkLot.IsChecked = isLot;
				txtLot.Text = dblLot.ToString("N0");
				chkLot_Checked(null, null);

				chkChange.IsChecked = isChange;
				// Changing the selection runs cboChange_SelectionChanged, which empties both
				// change boxes, so the boxes are filled only after this line.
				cboChange.SelectedIndex = IndexChg;
				txtChange.Text = dblChg.ToString("N2");
				txtChangeTo.Text = dblChgTo.ToString("N2");
				chkChange_Checked(null, null);

			}
			catch{
				this.ClearFilter();
			}
		}
		/// <summary>
		/// Copies the selected list boxes into the stock and sector lists and saves every control's
		/// state as JSON. It does nothing while isFilter is off. Any exception clears the filter
		/// and deletes the saved file.
		/// </summary>
		void SaveFilter()
		{
			try
			{
				if (isFilter == false) { return; }

				ListFilterStock.Clear();
				foreach (string i in listBoxStockSelect.Items)
				{
					ListFilterStock.Add(i);
				}
				ListFilterSector.Clear();
				foreach (string i in listBoxSectorSelect.Items)
				{
					ListFilterSector.Add(i);
				}
				string strtemp = JsonConvert.SerializeObject(new Filter { 
					IsFavStock = chkFavStock.IsChecked.Value, 
					IsStockID = chkStock.IsChecked.Value,
					ListStock = ListFilterStock,
					IsSector = chkSector.IsChecked.Value,
					ListSector = ListFilterSector,
					IsLot = chkLot.IsChecked.Value,
					Lot = App.doubletryparse(txtLot.Text),
					IsChange = chkChange.IsChecked.Value,
					ChangeIndex = cboChange.SelectedIndex,
					ChangeFrom = App.doubletryparse(txtChange.Text),
					ChangeTo = App.doubletryparse(txtChangeTo.Text)});

				App.SaveData(strFilter, strtemp);
			}
			catch {
				this.ClearFilter();
			}
		}

		/// <summary>
		/// Reads the filter controls into the fields GetFilter uses and builds the summary text in
		/// tbFilter. The stock whitelist is cleared and rebuilt only when one of the three
		/// stock-related boxes is checked. Names are added without duplicates, compared
		/// case-insensitively.
		/// </summary>
		void SetFilter()
		{
			tbFilter.Text = "Filter :";
			if ((chkFavStock.IsChecked.Value == true) || (chkStock.IsChecked.Value == true) || (chkSector.IsChecked.Value == true)) { ListFilterAllStock.Clear(); }
			if(chkFavStock.IsChecked.Value == true) {
				tbFilter.Text += " Favstock " + App.ListFavStock.Count + " items, "; 
				isFavStock = true;
				foreach (string stock in App.ListFavStock)
				{
					if (ListFilterAllStock.Exists(items => items.ToUpper() == stock.ToUpper()) == false)
					{
						ListFilterAllStock.Add(stock);
					}
				}
			}
			if ((chkStock.IsChecked.Value == true) && (listBoxStockSelect.Items.Count > 0))
			{
				tbFilter.Text += " Stock " + listBoxStockSelect.Items.Count + " items, "; 
				isStockID = true;
				foreach (string stock in listBoxStockSelect.Items)
				{
					if (ListFilterAllStock.Exists(items => items.ToUpper() == stock.ToUpper()) == false)
					{
						ListFilterAllStock.Add(stock);
					}
				}
			}
			if ((chkSector.IsChecked.Value == true) && (listBoxSectorSelect.Items.Count > 0))
			{
				tbFilter.Text += " Sector " + listBoxSectorSelect.Items.Count + " items, "; 
				isSector = true;
				foreach (string items in listBoxSectorSelect.Items)
				{
					// Sector matching is by substring: a chosen sector matches every stock whose
					// SectorID contains it. Single quotes are doubled so the name stays a valid
					// string literal in the Select expression.
					TALRANIA.Net.Data.S21DSet.StockRow[] dr = (TALRANIA.Net.Data.S21DSet.StockRow[])App.DSetTALRANIA.Stock.Select("SectorID LIKE '%"+ items.Replace("'", "''") + "%'");
					if ((dr != null) && (dr.Length > 0))
					{
						foreach (var x in dr)
						{
							if (ListFilterAllStock.Exists(items2 => items2.ToUpper() == x.StockID.ToUpper()) == false)
							{
								ListFilterAllStock.Add(x.StockID);
							}
						}
					}
				}
			}

			isLot = this.chkLot.IsChecked.Value;
			if (isLot == true) {
				dblLot = App.doubletryparse(this.txtLot.Text);
				tbFilter.Text += " Lot >=  " + txtLot.Text + ", ";
			}

			isChange = this.chkChange.IsChecked.Value;
			if (isChange == true){
				IndexChg = cboChange.SelectedIndex;
				dblChg = App.doubletryparse(txtChange.Text);
				dblChgTo = App.doubletryparse(txtChangeTo.Text);
				// Indexes 0 to 3 compare against one bound; index 4 is a range, so its summary
				// also shows the upper bound.
				if (IndexChg < 4)
				{
					tbFilter.Text += " Chg % " + cboChange.Text + " " + txtChange.Text;
				}
				else
				{
					tbFilter.Text += " Chg % " + cboChange.Text + " " + txtChange.Text + " to " + txtChangeTo.Text;
				}
			}

			// If no filter added any text, the summary reads "Non Filter".
			if(tbFilter.Text == "Filter :") { tbFilter.Text = "Non Filter"; }

			if ((isFavStock == true) || (isStockID == true) || (isSector == true) || (isLot == true) || (isChange == true)) { isFilter = true; }
		}
		/// <summary>
		/// Returns true when a trade should be hidden. The stock whitelist is checked first
		/// (trimmed and case-insensitive), then the minimum lot, then the change mode. Each mode
		/// lists the cases it rejects: 0 keeps only changes above the bound, 1 keeps changes at or
		/// above it, 2 keeps only changes below it, 3 keeps changes at or below it, and 4 keeps
		/// changes inside an inclusive range. With mode 0 and a bound of 2, a change of 2.00% is
		/// hidden and 2.01% is shown. An index above 4 applies no change test.
		/// </summary>
		bool GetFilter(string code, double lot, double percentchg)
		{
			bool ret = false;

			if (isFilter == false) { return ret; }

			if (ListFilterAllStock.Count > 0)
			{
				if(ListFilterAllStock.Exists(items => items.Trim().ToUpper() == code.ToUpper()) == false)
				{
					return true;
				}
			}
			if ((isLot == true) && (lot < dblLot)) { return true; }
			if(isChange == true)
			{
				if (IndexChg == 0)
				{
					if (percentchg <= dblChg) { return true; }
				}
				else if(IndexChg == 1)
				{
					if (percentchg < dblChg) { return true; }
				}
				else if (IndexChg == 2)
				{
					if (percentchg >= dblChg) { return true; }
				}
				else if (IndexChg == 3)
				{
					if (percentchg > dblChg) { return true; }
				}
				else if (IndexChg == 4)
				{
					if ((percentchg < dblChg) || (percentchg > dblChgTo))  { return true; }
				}
			}

			return ret;
		}

		/// <summary>
		/// Keeps a list box sorted ascending by the items' own values; the empty property name
		/// sorts each string item by itself. Once a sort description exists, the existing one is
		/// reassigned instead of adding another.
		/// </summary>
		void ShortList(ListBox listBox)
		{
			if (listBox.Items.SortDescriptions.Count > 0)
			{
				listBox.Items.SortDescriptions[0] = listBox.Items.SortDescriptions[(listBox.Items.SortDescriptions.Count - 1)];
			}
			else
			{
				listBox.Items.SortDescriptions.Add(
					new System.ComponentModel.SortDescription("", System.ComponentModel.ListSortDirection.Ascending)
				);
			}
		}

		// Filter Lot
		private void chkLot_Checked(object sender, RoutedEventArgs e)
		{
			// A checked box opens the body to the header's height and squares off the header's
			// bottom edge so the two join; an unchecked box collapses the body to zero height and
			// disables it.
			if (chkLot.IsChecked.Value == true)
			{
				bdBodyFilterLot.Height = bdHeader.ActualHeight;
				bdBodyFilterLot.IsEnabled = true;
				bdHeaderFilterLot.BorderThickness = new Thickness(1d, 1d, 1d, 0d);
				bdHeaderFilterLot.CornerRadius = new CornerRadius(4d, 4d, 0d, 0d);
			}
			else
			{
				bdBodyFilterLot.Height = 0d;
				bdBodyFilterLot.IsEnabled = false;
				bdHeaderFilterLot.BorderThickness = new Thickness(1d);
				bdHeaderFilterLot.CornerRadius = new CornerRadius(4d);
			}
		}

		private void chkChange_Checked(object sender, RoutedEventArgs e)
		{
			if (chkChange.IsChecked.Value == true)
			{
				// The change body is 4 units taller than the header, to make room for its input
				// controls.
				bdBodyFilterChange.Height = bdHeader.ActualHeight + 4;
				bdBodyFilterChange.IsEnabled = true;
				bdHeaderFilterChange.BorderThickness = new Thickness(1d, 1d, 1d, 0d);
				bdHeaderFilterChange.CornerRadius = new CornerRadius(4d, 4d, 0d, 0d);
			}
			else
			{
				bdBodyFilterChange.Height = 0d;
				bdBodyFilterChange.IsEnabled = false;
				bdHeaderFilterChange.BorderThickness = new Thickness(1d);
				bdHeaderFilterChange.CornerRadius = new CornerRadius(4d);
			}
		}

		private void cboChange_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Index -1 (nothing selected) is ignored. Otherwise both bound boxes are emptied, so
			// every mode change starts with blank bounds.
			if (cboChange.SelectedIndex < 0) { return; }
			txtChange.Text = "";
			txtChangeTo.Text = "";

			txtChange.Visibility = Visibility.Collapsed;
			txtChangeTo.Visibility = Visibility.Collapsed;
			tbChangeTo.Visibility = Visibility.Collapsed;

			IndexChg = cboChange.SelectedIndex;
			// Modes 0 to 3 need one bound; mode 4 also shows the "to" label and the upper-bound
			// box.
			if (IndexChg <= 3)
			{
				txtChange.Visibility = Visibility.Visible;
			}
			else
			{
				txtChange.Visibility = Visibility.Visible;
				tbChangeTo.Visibility = Visibility.Visible;
				txtChangeTo.Visibility = Visibility.Visible;
			}
		}


		// Filter Stock ======================================================================================
		private void chkStock_Checked(object sender, RoutedEventArgs e)
		{
			if (chkStock.IsChecked.Value == true)
			{
				// The stock body opens to a fixed 150 units, leaving room for its list boxes.
				bdBodyFilterStock.Height = 150;
				bdBodyFilterStock.IsEnabled = true;
				bdHeaderFilterStock.BorderThickness = new Thickness(1d, 1d, 1d, 0d);
				bdHeaderFilterStock.CornerRadius = new CornerRadius(4d, 4d, 0d, 0d);
			}
			else
			{
				bdBodyFilterStock.Height = bdBodyFilterStock.Height = 0;
				bdBodyFilterStock.IsEnabled = false;
				bdHeaderFilterStock.BorderThickness = new Thickness(1d);
				bdHeaderFilterStock.CornerRadius = new CornerRadius(4d);
			}
		}
		/// <summary>
		/// Sorts every known stock into the available or selected list, using ListFilterStock with
		/// trimmed, case-insensitive matching. Callers clear both list boxes first, because this
		/// method only adds.
		/// </summary>
		void AddStock()
		{
			foreach (var x in App.DSetTALRANIA.Stock)
			{
				if (ListFilterStock.Exists(items => items.Trim().ToUpper() == x.StockID.ToUpper()) == false)
				{
					listBoxStockAvail.Items.Add(x.StockID);
				}
				else
				{
					listBoxStockSelect.Items.Add(x.StockID);
				}
			}
		}
		/// <summary>
		/// Moves the selected available stock to the selected list and re-sorts both lists; nothing
		/// happens when no stock is selected.
		/// </summary>
		private void btnAddStock_Click(object sender, RoutedEventArgs e)
		{
			if(listBoxStockAvail.SelectedItem == null) { return; }
			listBoxStockSelect.Items.Add(listBoxStockAvail.SelectedItem);
			listBoxStockAvail.Items.Remove(listBoxStockAvail.SelectedItem);

			ShortList(listBoxStockAvail);
			ShortList(listBoxStockSelect);
		}
		private void btnRemoveStock_Click(object sender, RoutedEventArgs e)
		{
			if (listBoxStockSelect.SelectedItem == null) { return; }
			listBoxStockAvail.Items.Add(listBoxStockSelect.SelectedItem);
			listBoxStockSelect.Items.Remove(listBoxStockSelect.SelectedItem);

			ShortList(listBoxStockAvail);
			ShortList(listBoxStockSelect);
		}

		/// <summary>
		/// Copies every available stock across as a string and then empties the available list, so
		/// the foreach finishes before that collection changes.
		/// </summary>
		private void btnAddAllStock_Click(object sender, RoutedEventArgs e)
		{
			if (listBoxStockAvail.Items.Count <= 0) { return; }
			foreach (var x in listBoxStockAvail.Items)
			{
				listBoxStockSelect.Items.Add(x.ToString());
			}
			listBoxStockAvail.Items.Clear();
			ShortList(listBoxStockSelect);
		}
		private void btnRemoveAllStock_Click(object sender, RoutedEventArgs e)
		{
			if (listBoxStockSelect.Items.Count <= 0) { return; }
			foreach (var x in listBoxStockSelect.Items)
			{
				listBoxStockAvail.Items.Add(x.ToString());
			}
			listBoxStockSelect.Items.Clear();
			ShortList(listBoxStockAvail);
		}
		// Filter Sector =========================================================================
		private void chkSector_Checked(object sender, RoutedEventArgs e)
		{
			if (chkSector.IsChecked.Value == true)
			{
				bdBodyFilterSector.Height = 150;
				bdBodyFilterSector.IsEnabled = true;
				bdHeaderFilterSector.BorderThickness = new Thickness(1d, 1d, 1d, 0d);
				bdHeaderFilterSector.CornerRadius = new CornerRadius(4d, 4d, 0d, 0d);
			}
			else
			{
				bdBodyFilterSector.Height = 0;
				bdBodyFilterSector.IsEnabled = false;
				bdHeaderFilterSector.BorderThickness = new Thickness(1d);
				bdHeaderFilterSector.CornerRadius = new CornerRadius(4d);
			}
		}
		/// <summary>
		/// Sorts every known sector into the available or selected list by case-insensitive match
		/// with ListFilterSector. Unlike AddStock, it does not trim the names, and it also relies
		/// on its callers to clear both list boxes first.
		/// </summary>
		void AddSector()
		{
			foreach (var x in App.ListSector)
			{
				if (ListFilterSector.Exists(items => items.ToUpper() == x.ToUpper()) == false)
				{
					listBoxSectorAvail.Items.Add(x);
				}
				else
				{
					listBoxSectorSelect.Items.Add(x);
				}
			}
		}
		/// <summary>
		/// Moves the selected available sector to the selected list and re-sorts both lists;
		/// nothing happens when no sector is selected.
		/// </summary>
		private void btnAddSector_Click(object sender, RoutedEventArgs e)
		{
			if (listBoxSectorAvail.SelectedItem == null) { return; }
			listBoxSectorSelect.Items.Add(listBoxSectorAvail.SelectedItem);
			listBoxSectorAvail.Items.Remove(listBoxSectorAvail.SelectedItem);

			ShortList(listBoxSectorAvail);
			ShortList(listBoxSectorSelect);
		}
		private void btnRemoveSector_Click(object sender, RoutedEventArgs e)
		{
			if (listBoxSectorSelect.SelectedItem == null) { return; }
			listBoxSectorAvail.Items.Add(listBoxSectorSelect.SelectedItem);
			listBoxSectorSelect.Items.Remove(listBoxSectorSelect.SelectedItem);

			ShortList(listBoxSectorAvail);
			ShortList(listBoxSectorSelect);
		}

		/// <summary>
		/// Copies every available sector as a string before clearing the source list, then sorts
		/// the selected list.
		/// </summary>
		private void btnAddAllSector_Click(object sender, RoutedEventArgs e)
		{
			if (listBoxSectorAvail.Items.Count <= 0) { return; }
			foreach (var x in listBoxSectorAvail.Items)
			{
				listBoxSectorSelect.Items.Add(x.ToString());
			}
			listBoxSectorAvail.Items.Clear();
			ShortList(listBoxSectorSelect);
		}
		/// <summary>
		/// Moves every selected sector back to the available list and re-sorts it; nothing happens
		/// when the selected list is empty.
		/// </summary>
		private void btnRemoveAllSector_Click(object sender, RoutedEventArgs e)
		{
			if (listBoxSectorSelect.Items.Count <= 0) { return; }
			foreach (var x in listBoxSectorSelect.Items)
			{
				listBoxSectorAvail.Items.Add(x.ToString());
			}
			listBoxSectorSelect.Items.Clear();
			ShortList(listBoxSectorAvail);
		}
	}
}
