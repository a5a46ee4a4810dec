/*
 * A WPF lookup control that combines a text box, a popup and a data grid so the user can pick one
 * entry from a list by typing. ItemsSource is copied by reflection into Items as Data records that
 * hold Code, Parent, Tag and a running Index. Typing sets Filter and rebuilds DataGridCollection
 * from the matching records. A grid commit through SelectionAdapter or a mouse click, Return on an
 * exact code, or a Text or SelectedItem write that matches a Data record each ends by setting
 * SelectedIndex. SelectedIndex's callback then writes the display text and raises
 * SelectedIndexChanged. The _isUpdatingText flag is raised around the control's own writes, so
 * those writes are not handled as user input.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using CharacterCasing = System.Windows.Controls.CharacterCasing;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using TextBox = System.Windows.Controls.TextBox;
using System;

namespace TALRANIA.Net.Wpf
{
	public class SearchTextBox : Control
	{
		public enum DataTypes
		{
			None = 0,
			Stock = 1,
			Client = 2,
			ClientStock = 3,
			Broker = 4,
		}

		/// <summary>
		/// Flattened copy of one ItemsSource element. Index is its zero-based position in the
		/// source and is the key that SelectedIndex looks up.
		/// </summary>
		public class Data
		{
			public int Index { get; set; }
			public string Code { get; set; }
			public string Parent { get; set; }
			public string Tag { get; set; }
		}

		/// <summary>
		/// View over the current suggestions. The constructor starts it on Items, and
		/// GetSuggestions replaces it with a new view over each match set instead of filtering in
		/// place.
		/// </summary>
		public static readonly DependencyProperty DataGridCollectionProperty =
			DependencyProperty.Register(
				"DataGridCollection", typeof(ICollectionView),
				typeof(SearchTextBox));

		/// <summary>
		/// Setting this rebuilds Items. A null value, or one that is not an
		/// IEnumerable&lt;object&gt;, leaves Items as it was.
		/// </summary>
		public static readonly DependencyProperty ItemsSourceProperty =
			DependencyProperty.Register(
				"ItemsSource", typeof(IEnumerable<object>),
				typeof(SearchTextBox),
				new UIPropertyMetadata(null, OnItemsSourceChanged));

		/// <summary>
		/// Name of the property that GetDisplayText reads by reflection to fill the text box. The
		/// default, Code, is a property of Data.
		/// </summary>
		public static readonly DependencyProperty DisplayMemberProperty =
			DependencyProperty.Register(
				"DisplayMember", typeof(string),
				typeof(SearchTextBox),
				new FrameworkPropertyMetadata("Code"));

		public static readonly DependencyProperty SelectedItemProperty =
			DependencyProperty.Register(
				"SelectedItem", typeof(object),
				typeof(SearchTextBox),
				new FrameworkPropertyMetadata(null, OnSelectedItemChanged));

		/// <summary>
		/// -1 means nothing is selected. The change callback ignores negative values, so setting -1
		/// does not clear the text or SelectedItem.
		/// </summary>
		public static readonly DependencyProperty SelectedIndexProperty =
			DependencyProperty.Register(
				"SelectedIndex", typeof(int),
				typeof(SearchTextBox),
				new UIPropertyMetadata(-1, OnSelectedIndexChanged));

		/// <summary>
		/// Setting this to a code found in Items selects that item, and setting it empty clears the
		/// selection.
		/// </summary>
		public static readonly DependencyProperty TextProperty =
			DependencyProperty.Register(
				"Text", typeof(string), typeof(SearchTextBox),
				new FrameworkPropertyMetadata(string.Empty, OnTextChanged));

		public static readonly DependencyProperty CharacterCasingProperty =
			DependencyProperty.Register(
				"CharacterCasing", typeof(CharacterCasing), typeof(SearchTextBox),
				new FrameworkPropertyMetadata(CharacterCasing.Upper));

		public static readonly DependencyProperty IsDropDownOpenProperty =
			DependencyProperty.Register(
				"IsDropDownOpen", typeof(bool), typeof(SearchTextBox),
				new FrameworkPropertyMetadata(false));

		public static readonly DependencyProperty DropDownHeightProperty =
			DependencyProperty.Register(
				"DropDownHeight", typeof(int), typeof(SearchTextBox),
				new FrameworkPropertyMetadata(350));

		public static readonly DependencyProperty DropDownWidthProperty =
			DependencyProperty.Register(
				"DropDownWidth", typeof(int), typeof(SearchTextBox),
				new FrameworkPropertyMetadata(200));

		public static readonly DependencyProperty IsEmptyProperty =
			DependencyProperty.Register(
				"IsEmpty", typeof(bool), typeof(SearchTextBox),
				new PropertyMetadata(false));

		private string Filter = string.Empty;


		/// <summary>
		/// Raised while the control writes to the box or the selection itself.
		/// OnTxtSearchTextChanged then stops before searching, and OnSelectedItemChanged skips its
		/// text write, so the two do not trigger each other.
		/// </summary>
		private bool _isUpdatingText;

		public readonly List<Data> Items;

		static SearchTextBox()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchTextBox), new FrameworkPropertyMetadata(typeof(SearchTextBox)));
		}

		public SearchTextBox()
		{
			Items = new List<Data>();
			// Starts the view on the empty Items list so the property is not null before the first
			// search.
			DataGridCollection = CollectionViewSource.GetDefaultView(Items);
		}

		private TextBox txtSearch { get; set; }

		private Popup Popup { get; set; }

		public DataGrid ItemsSelector { get; set; }

		private Button Toogle { get; set; }

		public event EventHandler<SelectionIndexChangedEventArgs> SelectedIndexChanged;

		public event EventHandler<SelectionAdapter.PreSelectionAdapterFinishArgs> PreSelectionAdapterFinish;

        private SelectionAdapter SelectionAdapter { get; set; }

        public ICollectionView DataGridCollection
		{
			get { return (ICollectionView)GetValue(DataGridCollectionProperty); }
			set { SetValue(DataGridCollectionProperty, value); }
		}

		public CharacterCasing CharacterCasing
		{
			get { return (CharacterCasing)GetValue(CharacterCasingProperty); }
			set { SetValue(CharacterCasingProperty, value); }
		}

		public bool IsDropDownOpen
		{
			get { return (bool)GetValue(IsDropDownOpenProperty); }
			set { SetValue(IsDropDownOpenProperty, value); }
		}

		public string DisplayMember
		{
			get { return (string)GetValue(DisplayMemberProperty); }
			set { SetValue(DisplayMemberProperty, value); }
		}

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set
			{
				SetValue(TextProperty, value);
			}
		}

		public IEnumerable<object> ItemsSource
		{
			get { return (IEnumerable<object>)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public int SelectedIndex
		{
			get { return (int)GetValue(SelectedIndexProperty); }
			set { SetValue(SelectedIndexProperty, value); }
		}

		public object SelectedItem
		{
			get { return GetValue(SelectedItemProperty); }
			set { SetValue(SelectedItemProperty, value); }
		}

		public int DropDownHeigh
		{
			get { return (int)GetValue(DropDownHeightProperty); }
			set { SetValue(DropDownHeightProperty, value); }
		}

		public int DropDownWitdh
		{
			get { return (int)GetValue(DropDownWidthProperty); }
			set { SetValue(DropDownWidthProperty, value); }
		}
		public bool IsEmpty
		{
			get => (bool)GetValue(IsEmptyProperty);
			private set
			{
				SetValue(IsEmptyProperty, value);
			}
		}

		private static void OnTextChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// The strings are compared as objects, so equal text held in a different string
			// instance still goes through the lookup below.
			if (e.NewValue == e.OldValue)
				return;

			string txt = (string)e.NewValue;
			var act = sender as SearchTextBox;

			if (act != null)
			{
				if (string.IsNullOrEmpty(txt))
				{
					// SetSelectedItem raises the flag so that OnSelectedItemChanged does not write
					// back into the box.
					act.SetSelectedItem(null);
					act.SelectedIndex = -1;
				}
				else
				{
					// Exact, case-sensitive match on Code. Text with no match leaves the current
					// selection unchanged.
					var data = act.Items.FirstOrDefault(x => x.Code == txt);
					if (data != null)
					{
						act.SetSelectedItem(data);
						act.SelectedIndex = data.Index;
					}
				}
			}
		}

		private static void OnItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var value = e.NewValue as IEnumerable<object>;
			var sT = sender as SearchTextBox;
			if (sT != null && value != null)
			{
				// Items is cleared and refilled in place, so a view still built on Items sees the
				// new contents after a refresh.
				sT.Items.Clear();
				var index = 0;
				foreach (var act in value)
				{
					var data = new Data();
					data.Index = index++;
					// Each source element needs readable Code, Parent and Tag properties with
					// non-null values, because GetProperty and ToString are called on them
					// directly. The lookup runs per element, so elements of different types work
					// if each has these properties.
					data.Code = act.GetType().GetProperty("Code").GetValue(act).ToString();
					data.Parent = act.GetType().GetProperty("Parent").GetValue(act).ToString();
					data.Tag = act.GetType().GetProperty("Tag").GetValue(act).ToString();

					sT.Items.Add(data);
				}
			}
		}

		public static void OnSelectedIndexChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var index = (int)e.NewValue;
			// Negative indexes, including -1 for none, stop here. Clearing is done by Clear and by
			// OnTextChanged instead.
			if (index < 0)
				return;

			var act = sender as SearchTextBox;
			if (act != null)
			{
				var data = act.Items.FirstOrDefault(x => x.Index == index);
				if (data != null)
				{
					// The flag makes OnSelectedItemChanged return early for the write below and
					// stops OnTxtSearchTextChanged before GetSuggestions.
					act._isUpdatingText = true;
					// Before the template is applied, SelectedIndex keeps the new value but no
					// text is written and no event is raised.
					if (act.txtSearch != null)
					{
						act.SelectedItem = data;
						act.txtSearch.Text = act.GetDisplayText(data);
						// Copies the shown text into Text. With the default DisplayMember,
						// OnTextChanged finds the same record by code, and setting the same
						// SelectedIndex again does not run this callback a second time.
						act.Text = act.txtSearch.Text;
						act.txtSearch.SelectAll();

						if (act.SelectedIndexChanged != null)
						{
							act.SelectedIndexChanged(act, new SelectionIndexChangedEventArgs(data.Index, data.Code, data.Tag));
						}
					}
					act._isUpdatingText = false;
				}
			}
		}

		public static void OnSelectedItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			if (e.NewValue == e.OldValue)
				return;

			var d = e.NewValue as Data;

			// Only Data records are handled here, so null or any other object leaves the text and
			// the index alone.
			if (d == null)
				return;

			var act = sender as SearchTextBox;
			if (act != null && act.txtSearch != null && !act._isUpdatingText)
			{
				act._isUpdatingText = true;
				act.txtSearch.Text = act.GetDisplayText(e.NewValue);
				// SelectAll is queued on the dispatcher, so it runs after the current text update
				// has finished.
				act.txtSearch.Dispatcher.BeginInvoke((new Action(() => { act.txtSearch.SelectAll(); })));
				// SelectedIndex's callback rewrites the text, raises SelectedIndexChanged and
				// resets the flag to false itself.
				act.SelectedIndex = d.Index;
				act._isUpdatingText = false;
			}
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();

			// UpdateIsEmpty at the end of this method reads txtSearch directly, so the template
			// must supply PART_TextBox. The other parts are optional here.
			txtSearch = Template.FindName("PART_TextBox", this) as TextBox;
			if (txtSearch != null)
			{
				txtSearch.TextChanged += OnTxtSearchTextChanged;
				txtSearch.PreviewKeyDown += OnTxtSearchPreviewKeyDown;
				txtSearch.PreviewKeyUp += TxtSearch_PreviewKeyUp;
				txtSearch.LostFocus += OnTxtSearchLostFocus;
			}

			Toogle = Template.FindName("PART_ClearButton", this) as Button;
			if (Toogle!=null)
			{
				Toogle.Click += Toogle_Click;
			}

			GotFocus += SearchTextBox_GotFocus;
			Unloaded += SearchTextBox_Unloaded;

			Popup = Template.FindName("PART_Popup", this) as Popup;

			if (Popup != null)
			{
				// With StaysOpen false, a click outside closes the popup, and OnPopupClosed then
				// resets IsDropDownOpen.
				Popup.StaysOpen = false;
				Popup.Opened += OnPopupOpened;
				Popup.Closed += OnPopupClosed;
			}

			ItemsSelector = Template.FindName("PART_DataGrid", this) as DataGrid;
			if (ItemsSelector != null)
			{
                // SelectionAdapter wraps the grid and reports keyboard commit, cancel and
                // highlight moves back through these three handlers.
                SelectionAdapter = new SelectionAdapter(ItemsSelector);
                SelectionAdapter.Commit += OnSelectionAdapterCommit;
                SelectionAdapter.Cancel += OnSelectionAdapterCancel;
                SelectionAdapter.SelectionChanged += OnSelectionAdapterSelectionChanged;
                ItemsSelector.PreviewMouseDown += ItemsSelector_PreviewMouseDown;
            }
			UpdateIsEmpty();
		}

        private void SearchTextBox_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Detaches handlers that OnApplyTemplate attached. SelectionAdapter is created together
        /// with ItemsSelector, so it is present whenever the grid is.
        /// </summary>
        public void Dispose()
		{
			if (txtSearch != null)
			{
				txtSearch.TextChanged -= OnTxtSearchTextChanged;
				txtSearch.PreviewKeyDown -= OnTxtSearchPreviewKeyDown;
				txtSearch.LostFocus -= OnTxtSearchLostFocus;
			}
			if (Popup != null)
			{
				Popup.Opened -= OnPopupOpened;
				Popup.Closed -= OnPopupClosed;
			}

			if (Toogle != null)
			{
				Toogle.Click -= Toogle_Click;
			}

			GotFocus -= SearchTextBox_GotFocus;
			Unloaded -= SearchTextBox_Unloaded;

			if (ItemsSelector != null)
			{
                SelectionAdapter.Commit -= OnSelectionAdapterCommit;
                SelectionAdapter.Cancel -= OnSelectionAdapterCancel;
                SelectionAdapter.SelectionChanged -= OnSelectionAdapterSelectionChanged;
                ItemsSelector.PreviewMouseDown -= ItemsSelector_PreviewMouseDown;
            }
		}

		private void Toogle_Click(object sender, RoutedEventArgs e)
		{
			// Clearing goes through OnTxtSearchTextChanged like typing does, which updates IsEmpty
			// and shows the full list again.
			txtSearch.Text = "";
		}

		private void UpdateIsEmpty()
		{
			IsEmpty = string.IsNullOrEmpty(txtSearch.Text);
		}

		public void SelectAll()
		{
			txtSearch.Focus();
			txtSearch.Dispatcher.BeginInvoke((new Action(() => { txtSearch.SelectAll(); })));
		}

		/// <summary>
		/// A click whose source has one of the grid's rows as its DataContext selects and commits
		/// that row at once. Clicks on anything else fall through to the grid.
		/// </summary>
		private void ItemsSelector_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if ((e.OriginalSource as FrameworkElement)?.DataContext == null)
			{
				return;
			}
			if (!ItemsSelector.Items.Contains((e.OriginalSource as FrameworkElement)?.DataContext))
			{
				return;
			}
			ItemsSelector.SelectedItem = (e.OriginalSource as FrameworkElement)?.DataContext;
			OnSelectionAdapterCommit(SelectionAdapter.EventCause.ItemClicked);
			// Marking the event handled keeps the grid from processing the same press after the
			// commit.
			e.Handled = true;
		}

		/// <summary>
		/// Lets PreSelectionAdapterFinish subscribers take over. It returns true only when a
		/// subscriber set handled, and the caller then does nothing more.
		/// </summary>
		private bool PreSelectionEventSomeoneHandled(SelectionAdapter.EventCause cause, bool is_cancel)
		{
			if (PreSelectionAdapterFinish == null) return false;
			var arguments = new SelectionAdapter.PreSelectionAdapterFinishArgs { cause = cause, is_cancel = is_cancel };
			PreSelectionAdapterFinish?.Invoke(this, arguments);
			return arguments.handled;
		}

		/// <summary>
		/// Restores the text of the committed selection, or empty when there is none, puts the
		/// caret at the end and closes the dropdown.
		/// </summary>
		private void OnSelectionAdapterCancel(SelectionAdapter.EventCause cause)
		{
			if (PreSelectionEventSomeoneHandled(cause, true)) return;
			_isUpdatingText = true;
			txtSearch.Text = SelectedItem == null ? string.Empty : GetDisplayText(SelectedItem);
			txtSearch.SelectionStart = txtSearch.Text.Length;
			txtSearch.SelectionLength = 0;
			_isUpdatingText = false;
			IsDropDownOpen = false;
		}

		private void OnSelectionAdapterCommit(SelectionAdapter.EventCause cause)
		{
			if (PreSelectionEventSomeoneHandled(cause, false)) return;
			if (ItemsSelector.SelectedItem != null)
			{
				// SelectedItem is assigned before the flag is raised, so OnSelectedItemChanged
				// runs and, for a Data row, sets SelectedIndex and raises SelectedIndexChanged.
				SelectedItem = ItemsSelector.SelectedItem;
				_isUpdatingText = true;
				txtSearch.Text = GetDisplayText(ItemsSelector.SelectedItem);
				SetSelectedItem(ItemsSelector.SelectedItem);
				_isUpdatingText = false;
				IsDropDownOpen = false;
			}
			else if (cause == SelectionAdapter.EventCause.TabPressed && ItemsSelector.SelectedItem == null)
			{
				OnSelectionAdapterCancel(SelectionAdapter.EventCause.TabPressed);
			}
		}
		
		/// <summary>
		/// The highlight moved in the grid: keeps the caret at the end of the typed text and brings
		/// the row into view.
		/// </summary>
		private void OnSelectionAdapterSelectionChanged()
		{
			_isUpdatingText = true;
			txtSearch.SelectionStart = txtSearch.Text.Length;
			txtSearch.SelectionLength = 0;
			ScrollToSelectedItem();
			_isUpdatingText = false;
		}

		/// <summary>
		/// The property is looked up on dataItem's type but read from SelectedItem. Each caller
		/// passes SelectedItem or the item just assigned to it, so both are the same object.
		/// </summary>
		private string GetDisplayText(object dataItem)
		{
			var result = string.Empty;

			if (dataItem == null) return result;
			if (SelectedItem == null) return result;
			if (!string.IsNullOrEmpty(DisplayMember))
			{
				return dataItem.GetType().GetProperty(DisplayMember).GetValue(SelectedItem).ToString();
			}
			return result;
		}

		/// <summary>
		/// Assigns SelectedItem with the flag raised, so OnSelectedItemChanged skips its text write
		/// and its index update.
		/// </summary>
		private void SetSelectedItem(object item)
		{
			_isUpdatingText = true;
			SelectedItem = item;
			_isUpdatingText = false;
		}

		private void ScrollToSelectedItem()
		{
			var grid = ItemsSelector;
			if (grid != null && grid.SelectedItem != null)
			{
				grid.ScrollIntoView(grid.SelectedItem);
			}
		}

		/// <summary>
		/// Prefix matches on Code come first and ignore case. Then come Code substrings and Tag
		/// prefixes, each sorted by Code; Union drops duplicates. Example with Filter "AB" and
		/// codes ABC, ZAB and QQ, where QQ has Tag "ABS": ABC, ZAB, QQ. The substring and tag tests
		/// upper-case the item values but not Filter, so they match only an upper-case Filter.
		/// </summary>
		protected virtual void GetSuggestions()
		{
			_isUpdatingText = true;
			IEnumerable<object> result = new List<Data>();

			if (string.IsNullOrEmpty(Filter))
			{
				result = Items;
			}
			else
			{
				var start = Items.Where(x => x.Code.StartsWith(Filter, System.StringComparison.CurrentCultureIgnoreCase)).OrderBy(x => x.Code);
				var contain = Items.Where(x => x.Code.ToUpper().Contains(Filter)).OrderBy(x => x.Code);
				var tag = Items.Where(x => x.Tag.ToUpper().StartsWith(Filter)).OrderBy(x => x.Code);				

				result = start;
				if (contain.Count() > 0)
				{
					result = result.Union(contain);
				}
				if (tag.Count() > 0)
				{
					result = result.Union(tag);
				}
			}
			_isUpdatingText = false;
			// The queries are deferred, so they are evaluated when the new view enumerates them.
			DataGridCollection = CollectionViewSource.GetDefaultView(result);
			FilterCollection();
		}

		/// <summary>
		/// Refreshes the view, then highlights the first row, so a commit without arrow keys picks
		/// the top suggestion.
		/// </summary>
		private void FilterCollection()
		{
			if (DataGridCollection != null)
			{
				DataGridCollection.Refresh();
				if (ItemsSelector == null)
					return;
				if (ItemsSelector.Items.Count > 0)
				{
					ItemsSelector.SelectedIndex = 0;
				}
			}
		}

		private void SearchTextBox_GotFocus(object sender, RoutedEventArgs e)
		{
			SelectAll();
		}

		public void Focus()
		{
			// Does nothing before the template is applied.
			txtSearch?.Focus();
		}

		/// <summary>
		/// The SelectedIndex and SelectedItem callbacks ignore -1 and null. The box write is what
		/// changes the display, and it refreshes suggestions through OnTxtSearchTextChanged.
		/// </summary>
		public void Clear()
		{
			SelectedIndex = -1;
			txtSearch.Text = string.Empty;
			SelectedItem = null;
		}

		private void OnPopupClosed(object sender, EventArgs e)
		{
			IsDropDownOpen = false;
		}

		private void OnPopupOpened(object sender, EventArgs e)
		{

			// After a committed selection, or with a blank box, opening the popup shows the full
			// list instead of the last matches. Then the highlight is cleared.
			if (SelectedItem != null || string.IsNullOrWhiteSpace(txtSearch.Text))
			{
				Filter = string.Empty;
				GetSuggestions();
			}

			ItemsSelector.SelectedItem = null;
			ScrollToSelectedItem();
		}

		private void OnTxtSearchTextChanged(object sender, TextChangedEventArgs e)
		{
			UpdateIsEmpty();

			// Filter is updated even for the control's own writes, so the next search uses
			// whatever the box shows.
			Filter = txtSearch.Text;

			if (_isUpdatingText)
				return;
			// Text equal to the committed Text means the box shows the current selection, so no
			// search starts.
			if (Text == Filter && !string.IsNullOrEmpty(Text))
				return;

			if (!string.IsNullOrEmpty(Filter) && !IsDropDownOpen)
			{
				IsDropDownOpen = true;
			}

			GetSuggestions();
		}

		private void OnTxtSearchPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (SelectionAdapter != null)
			{
				if (IsDropDownOpen)
				{
					SelectionAdapter.HandleKeyDown(e);
				}
				else
				{
					// While the dropdown is closed, only Down or Up opens it. While it is open,
					// keys go to SelectionAdapter.
					IsDropDownOpen = e.Key == Key.Down || e.Key == Key.Up;
				}
			}
		}

		private void TxtSearch_PreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
			{
				if (!txtSearch.IsKeyboardFocused)
					return;

				// Return tries an exact, case-sensitive code match. On a miss, SelectedIndex
				// becomes -1, which its callback ignores, so the earlier SelectedItem and Text
				// stay.
				var itemFound = Items.FirstOrDefault(x => x.Code == txtSearch.Text);
				if (itemFound != null)
				{
					txtSearch.SelectAll();
					SelectedIndex = itemFound.Index;
				}
				else
				{
					txtSearch.SelectAll();
					SelectedIndex = -1;
				}
			}
		}

		private void OnTxtSearchLostFocus(object sender, RoutedEventArgs e)
		{
			if (!IsKeyboardFocusWithin)
			{
				// close only when the focus is lost from textbox and dropdown
				IsDropDownOpen = false;					
			}
		}

		/// <summary>
		/// Carries the selected row's Index, Code and Tag to SelectedIndexChanged handlers.
		/// </summary>
		public class SelectionIndexChangedEventArgs : EventArgs
		{
			public SelectionIndexChangedEventArgs(int index, string code, string tag)
			{
				Index = index;
				Code = code;
				Tag = tag;
			}

			public int Index { get; set; }
			public string Code { get; set; }

			public string Tag { get; set; }
		}
	}
}
