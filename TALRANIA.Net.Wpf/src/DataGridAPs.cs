/*
 * Attaches a layout menu and an order menu to a WPF DataGrid that is supplied through GridObject.
 * Callers set the option properties first and then call InsertGridMenu. That call restores a saved
 * column layout from a JSON file named after LayoutName and builds the settings context menu
 * (column chooser, save, reset, CSV export). When the order menu is enabled, it also hooks a
 * double-click that opens a Buy/Sell menu and captures the selected row's value from the column
 * named by StrColumnName. Buy and Sell clicks forward to the main window and hand that value over
 * through App.StockID, and unloading the grid undoes the setup through Dispose.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Newtonsoft.Json;
using Binding = System.Windows.Data.Binding;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGridRow = System.Windows.Controls.DataGridRow;
using DataObject = System.Windows.DataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using StackPanel = System.Windows.Controls.StackPanel;
using Visibility = System.Windows.Visibility;
using Window = System.Windows.Window;

namespace TALRANIA.Net.Wpf
{
    public class DataGridAPs
    {
        /// <summary>
        /// Serialized form of one column's layout: Header is the key used to match a column on
        /// load, and Index becomes its DisplayIndex.
        /// </summary>
        private class TemplateProperty
        {
            public TemplateProperty(string header, int index, Visibility status, DataGridLength width)
            {
                Header = header;
                Index = index;
                Status = status;
                Width = width;
            }

            public string Header { get; set; }
            public int Index { get; set; }
            public Visibility Status { get; set; }
            public DataGridLength Width { get; set; }
        }

        #region [CONTROL VAR]
        #region public variable
        private bool _enableMenuOrder;
        private bool _showAmendMenu;
        private bool _showWithdrawMenu;
        /// <summary>
        /// These option properties are write-only. Most are read only while InsertGridMenu runs, so
        /// they must be set before calling it. StrColumnName is the exception: it is read at each
        /// double-click.
        /// </summary>
        public bool EnableMenuOrder { set => _enableMenuOrder = value; }
        public bool ShowBuyMenu { set => _showBuyMenu = value; }
        public bool ShowSellMenu { set => _showSellMenu = value; }
        public bool ShowAmendMenu { set => _showAmendMenu = value; }
        public bool ShowWithdrawMenu { set => _showWithdrawMenu = value; }
        public string StrColumnName { set => _strColumnName = value; }
        public bool EnableMenuSetting { set => _enableMenuSetting = value; }
        public string LayoutName { set => _layoutName = value; }
        public DataGrid GridObject { get => ctlGrid; set => ctlGrid = value; }
        public bool showGridSetting { set => _showGridSetting = value; }
        public bool showExportGrid { set => _showExportGrid = value; }

        #endregion
        #region private variable
        private DataGrid ctlGrid;

        private ContextMenu menuOrder;
        /// <summary>
        /// By default Buy, Sell, the settings menu, the chooser and export are on, while the order
        /// menu stays off until EnableMenuOrder is set.
        /// </summary>
        private bool _showBuyMenu = true;
        private bool _showSellMenu = true;

        /// <summary>
        /// Holds the value captured by the last double-click. A Buy or Sell click consumes it and
        /// clears it, and any failure during capture sets it to empty.
        /// </summary>
        private string _StockID = string.Empty;

        private string _strColumnName = string.Empty;
        private bool _enableMenuSetting = true;
        private string _layoutName = string.Empty;
        private bool _showGridSetting = true;
        private bool _showExportGrid = true;
        #endregion

        #endregion

        /// <summary>
        /// The method returns early when there is no grid or the grid already has a context menu.
        /// Only a grid whose settings menu was built is therefore protected from a second setup.
        /// </summary>
        public virtual void InsertGridMenu()
        {
            if (ctlGrid == null)
                return;

            if (ctlGrid.ContextMenu != null)
                return;

            // This handler is hooked before any menu is built, so Dispose runs on unload whichever
            // options are enabled.
            ctlGrid.Unloaded += CtlGrid_Unloaded;

            #region grid menu
            if (_enableMenuSetting)
            {
                // For example, LayoutName "Portfolio" gives "LayoutPortfolio.json", and an empty
                // name gives "Layout.json".
                var fileLayout = $"Layout{_layoutName}.json";
                // The layout is restored before the chooser is built, so each item's check state
                // reflects the restored visibility. Columns restored as Collapsed are left out of
                // the chooser.
                LoadGrid(ctlGrid, fileLayout);
                var mnuSep = new ContextMenu();

                if (_showGridSetting)
                {
                    var mnuColumn = new MenuItem();
                    mnuColumn.Header = "Columns Chooser";
                    // ResetGrid finds this submenu by searching for the Tag "Visibilty", so the
                    // two strings must match exactly.
                    mnuColumn.Tag = "Visibilty";
                    mnuSep.Items.Add(mnuColumn);
                    foreach (var column in ctlGrid.Columns)
                    {
                        if (!CanAddColumns(column)) continue;
                        // CanAddColumns already rejects null headers and headers shorter than two
                        // characters, so GenerateItem's null return is never reached here.
                        mnuColumn.Items.Add(GenerateItem(column));
                    }
                    var mnuSaveLayout = new MenuItem();
                    mnuSaveLayout.Header = "Save Columns";
                    // The lambdas capture fileLayout, so save and reset act on the same file that
                    // was loaded.
                    mnuSaveLayout.Click += (e, i) => SaveGrid(ctlGrid, fileLayout);
                    mnuSep.Items.Add(mnuSaveLayout);

                    var mnuResetLayout = new MenuItem();
                    mnuResetLayout.Header = "Reset Columns";
                    mnuResetLayout.Click += (e, i) => ResetGrid(ctlGrid, fileLayout);
                    mnuSep.Items.Add(mnuResetLayout);
                }

                if (_showExportGrid)
                {
                    var mnuExport = new MenuItem();
                    mnuExport.Header = "Export CSV";
                    mnuExport.Click += (e, i) => ExportCSV(ctlGrid, _layoutName);
                    mnuSep.Items.Add(mnuExport);
                }

                ctlGrid.ContextMenu = mnuSep;
            }
            #endregion

            #region grid order menu
            if (_enableMenuOrder)
            {
                // The order menu is never assigned to ctlGrid.ContextMenu; it opens only from the
                // double-click handler.
                ctlGrid.PreviewMouseDoubleClick += CtlGrid_PreviewMouseDoubleClick;

                menuOrder = new ContextMenu();
                #region  context buy
                if (_showBuyMenu)
                {
                    var mnuBuy = new MenuItem();
                    mnuBuy.Header = "Buy";
                    mnuBuy.Click += MenuItemBuy_Click;
                    menuOrder.Items.Add(mnuBuy);
                }
                #endregion
                #region  context sell
                if (_showSellMenu)
                {
                    var mnuSell = new MenuItem();
                    mnuSell.Header = "Sell";
                    mnuSell.Click += MenuItemSell_Click;
                    menuOrder.Items.Add(mnuSell);
                }
                #endregion
            }
            #endregion
        }

        #region Grid Order

        private void CtlGrid_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ctlGrid.Items.Count <= 0) return;
            if (ctlGrid.SelectedIndex < 0) return;

            // The menu opens before the value is read, so it appears even when reading the value
            // fails.
            menuOrder.PlacementTarget = sender as DataGridRow;
            menuOrder.IsOpen = true;
            menuOrder.StaysOpen = true;

            try
            {
                // An empty column name returns before e.Handled is set. The double-click then
                // carries on to other handlers, and _StockID keeps its earlier value.
                if (_strColumnName == "") return;
                var row = ctlGrid.SelectedItem;
                if (row == null)
                    return;
                // A DataRowView is indexed by column name; any other item is read through a public
                // property of that exact name. A DBNull value becomes an empty string. A missing
                // column or property, or a null property value, throws and lands in the catch.
                var drv = row as DataRowView;
                if (drv != null)
                    _StockID = string.IsNullOrEmpty(drv[_strColumnName].ToString()) ? "" : drv[_strColumnName].ToString();
                else
                {
                    PropertyInfo propertyInfo = row.GetType().GetProperty(_strColumnName);
                    _StockID = propertyInfo.GetValue(row, null).ToString();
                }
            }
            catch
            {
                _StockID = "";
            }

            // Handling the preview event stops the matching bubbling double-click from reaching
            // later handlers.
            e.Handled = true;
        }

        private void MenuItemBuy_Click(object sender, RoutedEventArgs e)
        {
            // The direct cast requires the application's main window to be a MainWindow.
            // App.StockID is assigned only after mnuBuy_Click returns, so anything that handler
            // reads synchronously from App.StockID sees the earlier value.
            var myWindow = (MainWindow)Application.Current.MainWindow;
            myWindow.mnuBuy_Click(sender, e);
            App.StockID = _StockID;
            _StockID = "";
        }

        private void MenuItemSell_Click(object sender, RoutedEventArgs e)
        {
            // The same cast and ordering apply here: mnuSell_Click runs before App.StockID is
            // assigned.
            var myWindow = (MainWindow)Application.Current.MainWindow;
            myWindow.mnuSell_Click(sender, e);
            App.StockID = _StockID;
            _StockID = "";
        }
        #endregion

        #region Grid Function
        /// <summary>
        /// For example, "Qty" is accepted, while "X" (too short), "SelectCheckBox" (contains
        /// CheckBox) and any Collapsed column are rejected.
        /// </summary>
        private static bool CanAddColumns(DataGridColumn column)
        {
            bool ret = false;

            if (column == null) return ret;
            if (column.Visibility == Visibility.Collapsed) return ret;
            if (column.Header == null || column.Header.ToString().Contains("CheckBox")) return ret;
            if (column.Header.ToString().Length < 2) return ret;
            return true;
        }

        private static MenuItem GenerateItem(DataGridColumn column)
        {
            var mainItem = new MenuItem();
            mainItem.Tag = column;
            mainItem.Header = column.Header.ToString();
            if (string.IsNullOrEmpty(mainItem.Header as string)) return null;

            mainItem.ToolTip = string.Format("Toggle column '{0}' visibility.", mainItem.Header);
            mainItem.IsCheckable = true;
            // The initial check state is set before the Checked and Unchecked handlers are
            // attached, so building the item never changes the column.
            mainItem.IsChecked = column.Visibility == Visibility.Visible;
            mainItem.Checked += new RoutedEventHandler((e, i) => SetItemIsChecked(column, true));
            mainItem.Unchecked += new RoutedEventHandler((e, i) => SetItemIsChecked(column, false));
            return mainItem;
        }

        /// <summary>
        /// Unchecking sets the column to Hidden rather than Collapsed. After a save and reload,
        /// CanAddColumns still accepts it, so the column stays in the chooser.
        /// </summary>
        private static void SetItemIsChecked(DataGridColumn column, bool isChecked)
        {
            if (isChecked && column.Visibility != Visibility.Visible)
                column.Visibility = Visibility.Visible;
            else if (!isChecked)
                column.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Saved entries are matched to columns by header text. Each column with that header
        /// receives the saved index, visibility and width, while entries with no matching column
        /// are ignored. Columns missing from the file keep their current settings. Any failure
        /// during parsing or assignment, such as a DisplayIndex out of range, deletes the file so
        /// the next load starts from defaults. Columns changed before the failure keep their
        /// changes.
        /// </summary>
        private static void LoadGrid(DataGrid dataGrid, string fileLayout)
        {
            var jsonOut = App.LoadData(fileLayout);
            if (!string.IsNullOrEmpty(jsonOut))
            {
                try
                {
                    var json = new List<TemplateProperty>();
                    json = JsonConvert.DeserializeObject<List<TemplateProperty>>(jsonOut);
                    if (json.Count > 0)
                    {
                        foreach (var m in json)
                        {

                            foreach (var column in dataGrid.Columns)
                            {
                                if (column.Header.ToString() != m.Header) continue;
                                column.DisplayIndex = m.Index;
                                column.Visibility = m.Status;
                                column.Width = m.Width;
                            }
                        }
                    }
                    json.Clear();
                }
                catch
                {
                    var fixPath = App.DynamicFolder + fileLayout;
                    if (File.Exists(fixPath))
                        File.Delete(fixPath);
                }
            }
        }

        /// <summary>
        /// Every column is written, including Collapsed ones and those left out of the chooser,
        /// each keyed by its header text.
        /// </summary>
        private static void SaveGrid(DataGrid dataGrid, string fileLayout)
        {
            var json = new List<TemplateProperty>();
            foreach (DataGridColumn column in dataGrid.Columns)
            {
                json.Add(new TemplateProperty(column.Header.ToString(), column.DisplayIndex,
                                    column.Visibility, column.Width));
            }

            var jsonOut = JsonConvert.SerializeObject(json.ToArray());
            App.SaveData(fileLayout, jsonOut);
            json.Clear();
            App.Notif("Save", "Save Layouts Successfully", true);
        }

        /// <summary>
        /// Re-checking every chooser item raises Checked only on unchecked items, which makes those
        /// hidden columns Visible. Columns that were never in the chooser keep their visibility,
        /// and widths are not changed.
        /// </summary>
        private static void ResetGrid(DataGrid dataGrid, string fileLayout)
        {
            var mnuColumn = dataGrid.ContextMenu.Items.Cast<object>()
                .Where(i => i is MenuItem && ((MenuItem)i).Tag != null && ((MenuItem)i).Tag.ToString() == "Visibilty")
                .FirstOrDefault() as MenuItem;
            if (mnuColumn == null) return;

            foreach (MenuItem item in mnuColumn.Items)
            {
                item.IsChecked = true;
            }

            // Assigning indices 0..n-1 in collection order restores declaration order. Each
            // assignment may shift other columns, but each later step then sets its own column's
            // final index.
            for (int index = 0; index < dataGrid.Columns.Count; index++)
            {
                dataGrid.Columns[index].DisplayIndex = index;
            }
            // If deleting the file fails, the exception is swallowed and the success notification
            // is skipped.
            try
            {
                var fixPath = App.DynamicFolder + fileLayout;
                if (File.Exists(fixPath))
                    File.Delete(fixPath);
                App.Notif("Reset", "Reset Layouts Successfully", true);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Save Grid to CSV
        /// </summary>
        /// <param name="dataGrid"></param>
        private static void ExportCSV(DataGrid dataGrid, string fileName)
        {
            // The layout name is always passed, so SaveCsvGrid's "Output" default is not used from
            // here. The suggested file name is the layout name followed by today's date in
            // yyyyMMdd form.
            SaveCsvGrid(dataGrid, fileName);
        }

        private static void SaveCsvGrid(DataGrid dataGrid, string fileName = "Output")
        {

            var sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.InitialDirectory = App.DynamicFolder;
            sfd.Filter = "CSV (*.csv)|*.csv";
            sfd.FileName = fileName + DateTime.Now.ToString("yyyyMMdd") + ".csv";
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // The export goes through the clipboard: it selects all cells, copies them
                    // with headers and reads the CSV format back. This replaces the user's
                    // clipboard contents and leaves ClipboardCopyMode set to IncludeHeader
                    // afterwards. Clipboard or file errors are reported through App.Notif rather
                    // than thrown.
                    dataGrid.SelectAllCells();
                    dataGrid.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
                    ApplicationCommands.Copy.Execute(null, dataGrid);
                    dataGrid.UnselectAllCells();
                    String result = (string)System.Windows.Clipboard.GetData(DataFormats.CommaSeparatedValue);
                    File.WriteAllText(sfd.FileName, result, Encoding.UTF8);
                    App.Notif("Save CSV", "Data Exported Successfully", true);
                }
                catch (Exception ex)
                {
                    App.Notif("Save CSV", "Error :" + ex.Message, false);
                }
            }
        }

        #endregion
        /// <summary>
        /// Unloaded can also fire when the grid only leaves the visual tree for a while. After that
        /// the menus are gone until InsertGridMenu runs again.
        /// </summary>
        private void CtlGrid_Unloaded(object sender, RoutedEventArgs e)
        {
            Dispose();
        }

        /// <summary>
        /// Setting ContextMenu to null lets a later InsertGridMenu call pass its early-return check
        /// and rebuild the menus. A repeated call only repeats the removals and null assignments.
        /// </summary>
        public void Dispose()
        {
            if (ctlGrid != null)
            {
                ctlGrid.PreviewMouseDoubleClick -= CtlGrid_PreviewMouseDoubleClick;
                ctlGrid.Unloaded -= CtlGrid_Unloaded;
                ctlGrid.ContextMenu = null;
            }

            if (menuOrder != null)
            {
                menuOrder.Items.Clear();
                menuOrder = null;
            }
        }
    }
}
