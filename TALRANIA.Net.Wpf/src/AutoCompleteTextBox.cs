using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Text box with a drop-down of the rows of ItemsSource (a typed table or an array of its
    /// rows). Typing filters the list; Enter, Tab or a click picks a row. SelectedIndex is the
    /// row's position in ItemsSource, and Text its code (ColumnsMemberCode; by default the last
    /// primary-key column, e.g. ClientID or StockID).
    /// </summary>
    public class AutoCompleteTextBox : Control, INotifyPropertyChanged
    {
        public class Data
        {
            public int Index { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// The cells shown in the drop-down.
            /// </summary>
            public string[] Columns { get; set; }
            internal string Key;
        }

        public class SelectionIndexChangedEventArgs : EventArgs
        {
            public SelectionIndexChangedEventArgs(Data data)
            {
                Index = data.Index;
                Code = data.Code;
                Name = data.Name;
            }

            public int Index { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
        }

        static AutoCompleteTextBox()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoCompleteTextBox), new FrameworkPropertyMetadata(typeof(AutoCompleteTextBox)));
        }

        public readonly List<Data> Items = new List<Data>();

        private IEnumerable itemsSource;
        private int selectedIndex = -1;
        private string text = string.Empty;
        private string[] list;
        private bool updating;
        private TextBox box;
        private Popup popup;
        private DataGrid grid;
        private SelectionAdapter adapter;

        /// <summary>
        /// Raised with the new row when SelectedIndex changes to a row, in code or by a pick.
        /// </summary>
        public event EventHandler<SelectionIndexChangedEventArgs> SelectedIndexChanged;

        /// <summary>
        /// Raised together with SelectedIndexChanged.
        /// </summary>
        public event EventHandler<SelectionIndexChangedEventArgs> SelectionChanged;

        /// <summary>
        /// Raised when Enter leaves the row that was already selected (so no change event runs).
        /// </summary>
        public event EventHandler<SelectionIndexChangedEventArgs> KeyDownHandler;

        /// <summary>
        /// Raised for Text, so that bindings to it follow.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Comma-separated column names. List: the drop-down columns (default: the code column and
        /// the one after it, e.g. ClientName); History: the columns typing matches (default:
        /// List); SortPath: the order of the rows (default: the code column).
        /// </summary>
        public string ColumnsMemberCode { get; set; }
        public string ColumnsMemberList { get; set; }
        public string ColumnsMemberHistory { get; set; }
        public string ColumnsMemberSortPath { get; set; }

        /// <summary>
        /// "CodeName": one drop-down column per List member, ColumnsHeader giving their
        /// comma-separated headers; "NameCode": one column joining them, ColumnsHeader its header.
        /// </summary>
        public string ColumnsDisplayType { get; set; } = "CodeName";
        public string ColumnsHeader { get; set; }

        /// <summary>
        /// Width of the first drop-down column: a number of pixels, otherwise ("High") as wide
        /// as its longest cell.
        /// </summary>
        public string CodeColumnsWidth { get; set; }
        public Visibility ColumnHeaderVisibility { get; set; } = Visibility.Collapsed;

        /// <summary>
        /// Setting it reloads Items and keeps Text, selecting its row again without events.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                Fill();
            }
        }

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value != selectedIndex)
                    Select(value);
            }
        }

        /// <summary>
        /// The code of the selected row, or the text set in code. Text typed but not picked is
        /// not Text, and goes back to it when the focus leaves.
        /// </summary>
        public string Text
        {
            get { return text; }
            set
            {
                var data = Find(value);
                if (data == null)
                {
                    selectedIndex = -1;
                    Show(value ?? string.Empty);
                }
                else if (data.Index != selectedIndex)
                    Select(data.Index);
                else
                    Show(data.Code);
            }
        }

        /// <summary>
        /// Empties the list, the text and the selection.
        /// </summary>
        public void Clear()
        {
            Items.Clear();
            selectedIndex = -1;
            Show(string.Empty);
        }

        public new void Focus()
        {
            box?.Focus();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            box = GetTemplateChild("PART_TextBox") as TextBox;
            popup = GetTemplateChild("PART_Popup") as Popup;
            grid = GetTemplateChild("PART_DataGrid") as DataGrid;
            if (box == null || popup == null || grid == null)
                return;
            box.Text = text;
            box.TextChanged += (s, e) => { if (!updating) ShowList(box.Text); };
            box.PreviewKeyDown += OnBoxKeyDown;
            if (GetTemplateChild("PART_ClearButton") is Button clear)
                clear.Click += (s, e) => { box.Focus(); ShowList(string.Empty); };
            grid.PreviewMouseDown += OnGridMouseDown;
            adapter = new SelectionAdapter(grid);
            adapter.Commit += cause => Pick(grid.SelectedItem as Data ?? Find(box.Text), cause == SelectionAdapter.EventCause.EnterPressed);
            adapter.Cancel += cause => Pick(null, false);
            adapter.SelectionChanged += () => grid.ScrollIntoView(grid.SelectedItem);
            BuildColumns();
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            if (!(bool)e.NewValue && box != null)
                Pick(Find(box.Text), false);
        }

        private void Fill()
        {
            Items.Clear();
            var rows = itemsSource == null ? new List<DataRow>() : itemsSource.Cast<DataRow>().ToList();
            var table = itemsSource as DataTable ?? rows.FirstOrDefault()?.Table;
            if (table != null)
            {
                string code = ColumnsMemberCode ?? (table.PrimaryKey.Length > 0 ? table.PrimaryKey.Last() : table.Columns[0]).ColumnName;
                int next = table.Columns.IndexOf(code) + 1;
                list = Split(ColumnsMemberList) ?? (next < table.Columns.Count ? new[] { code, table.Columns[next].ColumnName } : new[] { code });
                string[] search = Split(ColumnsMemberHistory) ?? list;
                string[] sort = Split(ColumnsMemberSortPath) ?? new[] { code };
                string name = list.FirstOrDefault(c => c != code);
                var ordered = rows.Select((row, index) => new { row, index })
                    .OrderBy(x => string.Join("\u0001", sort.Select(c => x.row[c].ToString())), StringComparer.Ordinal);
                foreach (var x in ordered)
                {
                    string[] cells = list.Select(c => x.row[c].ToString()).ToArray();
                    Items.Add(new Data
                    {
                        Index = x.index,
                        Code = x.row[code].ToString(),
                        Name = name == null ? string.Empty : x.row[name].ToString(),
                        Columns = ColumnsDisplayType == "NameCode" ? new[] { string.Join(" / ", cells) } : cells,
                        Key = string.Join("\n", search.Select(c => x.row[c].ToString())).ToUpperInvariant(),
                    });
                }
            }
            selectedIndex = Find(text)?.Index ?? -1;
            if (popup != null)
                popup.IsOpen = false;
            BuildColumns();
        }

        private static string[] Split(string columns)
        {
            return string.IsNullOrEmpty(columns) ? null : columns.Split(',').Select(c => c.Trim()).ToArray();
        }

        private void BuildColumns()
        {
            if (grid == null || list == null)
                return;
            grid.Columns.Clear();
            grid.HeadersVisibility = ColumnHeaderVisibility == Visibility.Visible ? DataGridHeadersVisibility.Column : DataGridHeadersVisibility.None;
            bool joined = ColumnsDisplayType == "NameCode";
            string[] headers = joined ? new[] { ColumnsHeader ?? string.Join(" / ", list) } : Split(ColumnsHeader) ?? list;
            for (int i = 0; i < (joined ? 1 : list.Length); i++)
            {
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = i < headers.Length ? headers[i] : list[i],
                    Binding = new Binding("Columns[" + i + "]"),
                    Width = i == 0 && double.TryParse(CodeColumnsWidth, out double width) ? new DataGridLength(width) : DataGridLength.Auto,
                });
            }
        }

        private Data Find(string code)
        {
            return Items.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
        }

        private void Select(int index)
        {
            var data = Items.FirstOrDefault(x => x.Index == index);
            selectedIndex = data?.Index ?? -1;
            if (data == null)
                return;
            Show(data.Code);
            var args = new SelectionIndexChangedEventArgs(data);
            SelectedIndexChanged?.Invoke(this, args);
            SelectionChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Closes the list and makes data the selection; null puts Text back in the box.
        /// </summary>
        private void Pick(Data data, bool enter)
        {
            if (popup != null)
                popup.IsOpen = false;
            if (data == null)
                Show(text);
            else if (data.Index != selectedIndex)
                Select(data.Index);
            else
            {
                Show(data.Code);
                if (enter)
                    KeyDownHandler?.Invoke(this, new SelectionIndexChangedEventArgs(data));
            }
        }

        private void Show(string value)
        {
            text = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
            if (box == null)
                return;
            updating = true;
            box.Text = value;
            box.CaretIndex = value.Length;
            updating = false;
        }

        /// <summary>
        /// Opens the rows matching filter: codes starting with it first, then rows whose History
        /// columns contain it. The top row is highlighted for Enter or Tab.
        /// </summary>
        private void ShowList(string filter)
        {
            string key = filter.Trim().ToUpperInvariant();
            var shown = Items.Where(x => x.Code.StartsWith(key, StringComparison.OrdinalIgnoreCase)).ToList();
            shown.AddRange(Items.Where(x => !x.Code.StartsWith(key, StringComparison.OrdinalIgnoreCase) && x.Key.Contains(key)));
            grid.ItemsSource = shown;
            grid.SelectedIndex = shown.Count > 0 ? 0 : -1;
            popup.IsOpen = shown.Count > 0;
            if (shown.Count > 0)
                grid.ScrollIntoView(shown[0]);
        }

        private void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (popup.IsOpen)
                adapter.HandleKeyDown(e);
            else if (e.Key == Key.Down || e.Key == Key.Up)
                ShowList(box.Text == text ? string.Empty : box.Text);
            else if (e.Key == Key.Enter)
                Pick(Find(box.Text), true);
        }

        private void OnGridMouseDown(object sender, MouseButtonEventArgs e)
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is Data data)
            {
                Pick(data, false);
                e.Handled = true;
            }
        }
    }
}
