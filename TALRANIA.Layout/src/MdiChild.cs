/*
 * Builds an inner window entirely in code: a grey frame holding a title bar (link icon, title,
 * buttons) above the hosted screen, with a resize grip in the lower right corner. Dragging the
 * title bar rewrites Position in Canvas coordinates, the grip changes Width and Height, and
 * WindowState moves between Normal, Maximized and Minimized while keeping the Normal bounds so
 * they can be restored. The child reaches its owner only through Container, for activation, the
 * exclude and duplicate buttons, link changes, state layout and removal on Close. A FormLink
 * change rewrites the Uid of the hosted screen, so Content has to be set before FormLink changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TALRANIA.Layout
{
    /// <summary>
    /// An inner window of an MdiContainer: title bar with link menu and the exclude, duplicate,
    /// minimize, maximize and close buttons, the screen below it and a resize grip.
    /// </summary>
    public class MdiChild : UserControl
    {
        /// <summary>
        /// Title bar height; a minimized child is HeaderHeight + 2 = 30 high, and a resized child
        /// can't go below 2 × 28 = 56.
        /// </summary>
        private const double HeaderHeight = 28;
        /// <summary>
        /// Width of each minimized slot, and also the smallest width the resize grip allows.
        /// </summary>
        private const double MinimizedWidth = 220;

        /// <summary>
        /// Direct routing means only handlers attached to this child see Closing; Close reads
        /// Cancel from the args after the handlers run.
        /// </summary>
        public static readonly RoutedEvent ClosingEvent = EventManager.RegisterRoutedEvent("Closing", RoutingStrategy.Direct, typeof(RoutedEventHandler), typeof(MdiChild));

        /// <summary>
        /// Indexed by link group, so five entries cover groups 0 to 4; the menu items, the default
        /// icon and the FormLink setter all take their colour from here.
        /// </summary>
        private static readonly Brush[] LinkBrushes = { Brushes.Red, Brushes.Blue, Brushes.Green, Brushes.Yellow, Brushes.Orange };

        private readonly Border _header = new Border { Height = HeaderHeight };
        private readonly TextBlock _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        private readonly Image _icon = new Image { Width = 24, Height = 24, Margin = new Thickness(4, 0, 4, 0), Visibility = Visibility.Collapsed };
        /// <summary>
        /// One menu serves both buttons: the right button opens it through the icon's ContextMenu,
        /// and Icon_MouseDown opens it for the left button.
        /// </summary>
        private readonly ContextMenu _menuLink = new ContextMenu();
        private readonly ContentControl _presenter = new ContentControl();
        /// <summary>
        /// Placed in grid row 1 and aligned bottom right, so it sits over the corner of the screen
        /// rather than the title bar.
        /// </summary>
        private readonly Thumb _grip = new Thumb { Width = 10, Height = 10, Cursor = Cursors.SizeNWSE, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };
        /// <summary>
        /// Kept as fields because the Box properties toggle their visibility and the WindowState
        /// setter rewrites the maximize tooltip.
        /// </summary>
        private readonly Button _btnExclude, _btnDuplicate, _btnMinimize, _btnMaximize;

        private UIElement _content;
        /// <summary>
        /// Mirrors Canvas.Left and Canvas.Top, so reading Position doesn't have to query the
        /// attached properties.
        /// </summary>
        private Point _position;
        /// <summary>
        /// Position and size saved when the child leaves Normal, and applied again when it returns
        /// to Normal.
        /// </summary>
        private Rect _normalBounds;
        private WindowState _windowState = WindowState.Normal;
        /// <summary>
        /// Starts at 0, the "Remove Link" group.
        /// </summary>
        private int _formLink;
        /// <summary>
        /// Pointer position relative to the child's top-left corner at the moment a drag starts, in
        /// Container coordinates.
        /// </summary>
        private Point _dragOffset;

        public event RoutedEventHandler Closing
        {
            add { AddHandler(ClosingEvent, value); }
            remove { RemoveHandler(ClosingEvent, value); }
        }

        /// <summary>
        /// Null until the owner assigns it. Most members guard with ?. or a null check, but
        /// ApplyState assumes it is set.
        /// </summary>
        internal MdiContainer Container { get; set; }

        public MdiChild()
        {
            // Exclude and Duplicate only report the request; the container decides what happens to
            // this child.
            _btnExclude = NewButton("⇱", "Exclude", (s, e) => Container?.OnExclude(this));
            _btnDuplicate = NewButton("⧉", "Duplicate", (s, e) => Container?.OnDuplicate(this));
            // Hidden until DuplicateBox is set true; the other buttons start visible.
            _btnDuplicate.Visibility = Visibility.Collapsed;
            _btnMinimize = NewButton("_", "Minimize", (s, e) => WindowState = WindowState.Minimized);
            _btnMaximize = NewButton("□", "Maximize", (s, e) => ToggleMaximize());
            Button btnClose = NewButton("X", "Close", (s, e) => Close());

            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // StackPanel order sets the left-to-right order of the buttons.
            foreach (Button button in new[] { _btnExclude, _btnDuplicate, _btnMinimize, _btnMaximize, btnClose })
            {
                buttons.Children.Add(button);
            }
            var headerGrid = new DockPanel();
            DockPanel.SetDock(_icon, Dock.Left);
            DockPanel.SetDock(buttons, Dock.Right);
            headerGrid.Children.Add(_icon);
            headerGrid.Children.Add(buttons);
            // Added last so DockPanel's default LastChildFill gives the title the space left
            // between icon and buttons.
            headerGrid.Children.Add(_title);
            _header.Child = headerGrid;
            _header.MouseLeftButtonDown += Header_MouseLeftButtonDown;
            _header.MouseMove += Header_MouseMove;
            // Releasing capture ends a drag, because Header_MouseMove only moves the child while
            // the header holds capture.
            _header.MouseLeftButtonUp += (s, e) => _header.ReleaseMouseCapture();

            AddMenu();
            _icon.ContextMenu = _menuLink;
            _icon.MouseDown += Icon_MouseDown;

            _grip.DragDelta += Grip_DragDelta;

            var body = new Grid();
            body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            body.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(_presenter, 1);
            Grid.SetRow(_grip, 1);
            body.Children.Add(_header);
            body.Children.Add(_presenter);
            body.Children.Add(_grip);
            // base.Content carries the frame; the hiding Content property below only feeds
            // _presenter inside it.
            base.Content = new Border { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), Background = SystemColors.WindowBrush, Child = body };
            // Container is still null here, so the header starts with the inactive ControlBrush.
            UpdateHeader();
        }

        /// <summary>
        /// The screen shown below the title bar. It stays readable after Close, which takes it out
        /// of this child so another window can host it.
        /// </summary>
        public new UIElement Content
        {
            get { return _content; }
            set
            {
                // A screen coming from a closed window is still that window's logical child.
                if (value != null && LogicalTreeHelper.GetParent(value) is ContentControl owner)
                {
                    // WPF allows an element only one logical parent, so the old owner has to
                    // release it before _presenter can take it.
                    owner.Content = null;
                }
                // Stored apart from _presenter, so the getter still returns the screen after Close
                // empties the presenter.
                _content = value;
                _presenter.Content = value;
            }
        }

        public string Title
        {
            get { return _title.Text; }
            set { _title.Text = value; }
        }

        public Point Position
        {
            get { return _position; }
            // The attached properties take effect only while the parent panel is a Canvas.
            set
            {
                _position = value;
                Canvas.SetLeft(this, value.X);
                Canvas.SetTop(this, value.Y);
            }
        }

        /// <summary>
        /// Normal bounds are kept while maximized or minimized and come back on Normal.
        /// </summary>
        public WindowState WindowState
        {
            get { return _windowState; }
            set
            {
                // Returning early keeps a repeated set from overwriting _normalBounds with
                // maximized or minimized bounds.
                if (_windowState == value)
                {
                    return;
                }
                // Only leaving Normal saves bounds: Normal → Minimized → Maximized → Normal
                // restores the bounds from before minimizing.
                if (_windowState == WindowState.Normal)
                {
                    // Width and Height are the set values, not ActualWidth/ActualHeight; if they
                    // were never set they are NaN and restoring them keeps automatic sizing.
                    _normalBounds = new Rect(Position.X, Position.Y, Width, Height);
                }
                _windowState = value;
                // A minimized child shows only its title bar; the grip appears only in Normal.
                _presenter.Visibility = value == WindowState.Minimized ? Visibility.Collapsed : Visibility.Visible;
                _grip.Visibility = value == WindowState.Normal ? Visibility.Visible : Visibility.Collapsed;
                _btnMaximize.ToolTip = value == WindowState.Normal ? "Maximize" : "Normal";
                if (value == WindowState.Normal)
                {
                    // Only Normal places itself here; Maximized and Minimized bounds come from
                    // ApplyState.
                    SetBounds(_normalBounds.X, _normalBounds.Y, _normalBounds.Width, _normalBounds.Height);
                }
                Container?.LayoutStates();
            }
        }

        /// <summary>
        /// True while this is the container's active child; setting true activates it.
        /// </summary>
        public bool Focused
        {
            get { return Container != null && Container.ActiveMdiChild == this; }
            set
            {
                // Setting false does nothing; only another child's activation takes the active
                // role away.
                if (value && Container != null)
                {
                    Container.Activate(this);
                    // Leaves focus alone when it is already inside, so a control the user clicked
                    // keeps it.
                    if (!IsKeyboardFocusWithin)
                    {
                        MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                    }
                }
            }
        }

        /// <summary>
        /// -1 until a number is assigned.
        /// </summary>
        public int FormNumber { get; set; } = -1;
        public int FormCount { get; set; }
        public int FormCategories { get; set; }

        /// <summary>
        /// Link group 0 (none) to 4. A change recolours the icon, rewrites the Uid and raises
        /// the container's LinkChangeMdiChild.
        /// </summary>
        public int FormLink
        {
            get { return _formLink; }
            set
            {
                if (_formLink != value)
                {
                    _formLink = value;
                    // A value outside 0–4 is still stored, written into the Uid and reported, but
                    // leaves the icon unchanged.
                    if (value >= 0 && value < LinkBrushes.Length)
                    {
                        _icon.Source = ConvertPathToImage(LinkBrushes[value]);
                    }
                    // SetUid reads Content.Uid, so this throws when no screen has been set yet.
                    SetUid();
                    Container?.OnLinkChange(this);
                }
            }
        }

        public bool ShowIcon
        {
            get { return _icon.Visibility == Visibility.Visible; }
            set { _icon.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool DuplicateBox
        {
            get { return _btnDuplicate.Visibility == Visibility.Visible; }
            set { _btnDuplicate.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool MinimizeBox
        {
            get { return _btnMinimize.Visibility == Visibility.Visible; }
            set { _btnMinimize.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool MaximizeBox
        {
            get { return _btnMaximize.Visibility == Visibility.Visible; }
            set { _btnMaximize.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        /// <summary>
        /// Same fields as FormChild.SetUid, "Name|FormNumber|FormCount|FormCategories|FormLink|0";
        /// the last field is the kind, 0 inner (FormChild writes 1). Content must be set.
        /// </summary>
        public void SetUid()
        {
            // For Name "Quotes", FormNumber 2, FormCount 3, FormCategories 1 and FormLink 4 this
            // gives "Quotes|2|3|1|4|0".
            Content.Uid = this.Name + "|" + this.FormNumber + "|" + this.FormCount + "|" + this.FormCategories + "|" + this.FormLink + "|0";
        }

        /// <summary>
        /// Raises Closing; unless a handler cancels, leaves the container and lets go of Content.
        /// </summary>
        public void Close()
        {
            var args = new ClosingEventArgs(ClosingEvent);
            RaiseEvent(args);
            if (args.Cancel)
            {
                return;
            }
            // Removed from the container first; emptying the presenter then drops the logical
            // parent, so the screen can be placed in another host.
            Container?.Children.Remove(this);
            _presenter.Content = null;
        }

        public new void Focus()
        {
            Focused = true;
        }

        internal void UpdateHeader()
        {
            // Called from the constructor and internally; it only repaints and does not change
            // activation.
            _header.Background = Focused ? SystemColors.GradientActiveCaptionBrush : SystemColors.ControlBrush;
        }

        internal void ApplyState(int minimizedSlot)
        {
            // Normal isn't handled here; the WindowState setter restores it.
            if (_windowState == WindowState.Maximized)
            {
                // Fills the container from its top-left corner.
                SetBounds(0, 0, Container.ActualWidth, Container.ActualHeight);
            }
            else if (_windowState == WindowState.Minimized)
            {
                // Slots line up along the bottom edge: slot 2 in a 600-high container gives left
                // 440, top 570, size 220 × 30.
                SetBounds(minimizedSlot * MinimizedWidth, Container.ActualHeight - HeaderHeight - 2, MinimizedWidth, HeaderHeight + 2);
            }
        }

        private void SetBounds(double left, double top, double width, double height)
        {
            Position = new Point(left, top);
            Width = width;
            Height = height;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            // Preview events tunnel from the root, so the child activates even when an inner
            // control handles the click itself.
            base.OnPreviewMouseDown(e);
            Container?.Activate(this);
        }

        protected override void OnIsKeyboardFocusWithinChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnIsKeyboardFocusWithinChanged(e);
            // Reacts only to gaining focus; losing it leaves activation to whichever child gains
            // it.
            if ((bool)e.NewValue)
            {
                Container?.Activate(this);
            }
        }

        private void ToggleMaximize()
        {
            // Any state other than Normal, Minimized included, goes to Normal.
            WindowState = WindowState == WindowState.Normal ? WindowState.Maximized : WindowState.Normal;
        }

        /// <summary>
        /// A double click toggles Normal and Maximized (and restores a minimized child); a press
        /// on a Normal child starts moving it.
        /// </summary>
        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
            }
            else if (_windowState == WindowState.Normal && Container != null)
            {
                // Measured in Container coordinates, the same space Position uses, so the offset
                // stays valid while the child moves.
                Point p = e.GetPosition(Container);
                _dragOffset = new Point(p.X - Position.X, p.Y - Position.Y);
                // Capture keeps MouseMove arriving at the header even when the pointer runs ahead
                // of the child.
                _header.CaptureMouse();
            }
        }

        private void Header_MouseMove(object sender, MouseEventArgs e)
        {
            if (_header.IsMouseCaptured && Container != null)
            {
                Point p = e.GetPosition(Container);
                // Top is clamped at 0 so the title bar can't be dragged above the container; left
                // is not clamped.
                Position = new Point(p.X - _dragOffset.X, Math.Max(0, p.Y - _dragOffset.Y));
            }
        }

        private void Grip_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Grows from ActualWidth: 300 with a change of -100 gives 200, raised to the 220
            // minimum.
            Width = Math.Max(MinimizedWidth, ActualWidth + e.HorizontalChange);
            // Height never drops below 56, two title bars high.
            Height = Math.Max(HeaderHeight * 2, ActualHeight + e.VerticalChange);
        }

        private Button NewButton(string glyph, string tip, RoutedEventHandler click)
        {
            // Width 28 matches HeaderHeight, making the buttons square.
            var button = new Button { Width = 28, Content = glyph, ToolTip = tip };
            button.Click += click;
            return button;
        }

        private void AddMenu()
        {
            string[] headers = { "Remove Link", "Link 1", "Link 2", "Link 3", "Link 4" };
            for (int i = 0; i < headers.Length; i++)
            {
                // A copy for each pass; a lambda capturing the loop variable i would see 5 after
                // the loop, past the end of LinkBrushes.
                int link = i;
                var item = new MenuItem { Header = headers[i], Icon = new Image { Source = ConvertPathToImage(LinkBrushes[i]) } };
                item.Click += (s, e) => FormLink = link;
                _menuLink.Items.Add(item);
            }
            // Red for the default link 0, since the FormLink setter never runs for 0.
            _icon.Source = ConvertPathToImage(LinkBrushes[0]);
        }

        /// <summary>
        /// A left click opens the link menu and activates the child.
        /// </summary>
        private void Icon_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                _menuLink.PlacementTarget = _icon;
                _menuLink.IsOpen = true;
                // Marks the press handled so it goes no further along the bubbling route after
                // opening the menu.
                e.Handled = true;
                Container?.Activate(this);
            }
        }

        private static DrawingImage ConvertPathToImage(Brush brush)
        {
            // The same fixed geometry for every link; only fill and outline colour differ.
            Geometry geom = Geometry.Parse("M1,12h0c0-2.76,2.24-5,5-5h12c2.76,0,5,2.24,5,5h0c0,2.76-2.24,5-5,5H6c-2.76,0-5-2.24-5-5Z");
            return new DrawingImage { Drawing = new GeometryDrawing(brush, new Pen(brush, 1), geom) };
        }
    }
}
