/*
 * A borderless child window that draws its own title bar, buttons, resize edges and link icon, and
 * reports to the application's MainWindow. Loaded and Unloaded add the window to App.Children and
 * take it out again, and subscribe to and release the font-change event. Picking a link from the
 * icon's context menu sets FormLink. That redraws the icon, rebuilds the Uid of Content and calls
 * MainWindow.SetLinkChange. Resizing hands each edge press to Windows through SendMessage, using
 * the handle captured in SourceInitialized.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Lógica de interacción para FormChild.xaml
    /// </summary>
    public partial class FormChild : Window
    {
        /// <summary>
        /// Win32 SendMessage, used only by ResizeForm to send WM_NCLBUTTONDOWN to this window's own
        /// handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// Backing field for the Content property; its setter also pushes the value into the
        /// ContentControl.
        /// </summary>
        private UIElement _content;

        /// <summary>
        /// Link group from 0 to 4; 0 means no link and matches the red icon that AddMenu sets at
        /// start.
        /// </summary>
        private int _formLink;

        private bool _showIcon;

        private int _formCount;
        /// <summary>
        /// -1 until a caller assigns a number; it goes into the Uid as it stands.
        /// </summary>
        private int _formNumber = -1;
        private int _formCategories;

        /// <summary>
        /// Backing flags for the *Box properties; these defaults reach the buttons only when a
        /// property setter runs.
        /// </summary>
        private bool _excludeBox = true;
        private bool _duplicateBox;
        private bool _minimizeBox = true;
        private bool _maximizeBox = true;
        private bool _closeBox = true;

        public FormChild()
        {
            // Named elements such as MenuLink exist only after InitializeComponent, so AddMenu
            // must come after it.
            InitializeComponent();

            this.FontFamily = new FontFamily(App.DefaultFont);
            this.FontSize = App.DefaultFontSize;

            AddMenu();
        }

        private void formChild_Loaded(object sender, RoutedEventArgs e)
        {
            // Registration happens on Loaded, not in the constructor, so only windows that were
            // actually shown appear in App.Children.
            App.Children.Add(this);
            App.OnFonChanged += App_OnFonChanged;
        }
		private void formChild_Unloaded(object sender, RoutedEventArgs e)
		{
            ((MainWindow)Application.Current.MainWindow).RemoveTab(this.Name, 1);
            // Unsubscribing matters because App.OnFonChanged is static; without it the event would
            // keep this closed window alive and keep restyling it.
            App.Children.Remove(this);
            App.OnFonChanged -= App_OnFonChanged;
        }
        private void App_OnFonChanged(object? sender, EventArgs e)
        {
            // Re-reads the shared defaults, so every open child follows a font change made
            // anywhere in the app.
            this.FontFamily = new FontFamily(App.DefaultFont);
            this.FontSize = App.DefaultFontSize;
        }

        public void SetUid()
        {
            // Example: Name "frmA", FormNumber 3, FormCount 2, FormCategories 1 and FormLink 4
            // give "frmA|3|2|1|4|1", with a constant 1 as the last field.
            Content.Uid = this.Name + "|" + this.FormNumber + "|" + this.FormCount + "|" + this.FormCategories + "|" + this.FormLink + "|1";
        }

        #region Botones
        private void btnExclude_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current.MainWindow == null) return;
            ((MainWindow)Application.Current.MainWindow).WindowExcludeMdiChild(this);
        }

        private void btnDuplicate_Click(object sender, RoutedEventArgs e)
        {
            // Only windows of category 1 can be duplicated; for any other category the click does
            // nothing.
            if (this.FormCategories != 1) return;
            FormsCollectionManager.DuplicateWindow(this);
        }

        private void formChild_Activated(object? sender, EventArgs e)
        {
            if (Application.Current.MainWindow == null) return;

            ((MainWindow)Application.Current.MainWindow).SetSelectedTab(this.Name, 1, "formActive");
        }

        private void formChild_KeyDown(object sender, KeyEventArgs e)
        {
            ((MainWindow)Application.Current.MainWindow).Window_KeyDown(sender, e);
        }
		private void Grid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // On a double click the window switches between Normal and Maximized; a minimized
            // window is left alone. A single press starts a native drag through DragMove.
            if (e.ClickCount == 2)
            {
                switch (WindowState)
                {
                    case WindowState.Normal:
                        WindowState = WindowState.Maximized;
                        break;
                    case WindowState.Maximized:
                        WindowState = WindowState.Normal;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                this.DragMove();
            }
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
        private void btnMaximize_Click(object sender, RoutedEventArgs e)
        {
            // Switches between Normal and Maximized and sets the tooltip at the same moment; a
            // minimized window is left as it is.
            switch (WindowState)
            {
                case WindowState.Normal:
                    btnMaximize.ToolTip = "Maximize";
                    WindowState = WindowState.Maximized;
                    break;
                case WindowState.Maximized:
                    btnMaximize.ToolTip = "Normal";
                    WindowState = WindowState.Normal;
                    break;
                default:
                    break;
            }
        }
		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
            this.Close();
		}

        #endregion

        #region Link

        private void AddMenu()
        {
            // Crear los MenuItems
            MenuItem menuRemove = new MenuItem
            {
                Header = "Remove Link",
                Icon = new Image
                {
                    Source = ConvertPathToImage(Brushes.Red)
                }
            };
            menuRemove.Click += MenuItemLinkNone_Click;

            MenuItem menuItem1 = new MenuItem
            {
                Header = "Link 1",
                Icon = new Image
                {
                    Source = ConvertPathToImage(Brushes.Blue)
                }
            };
            menuItem1.Click += MenuItemLink1_Click;

            MenuItem menuItem2 = new MenuItem
            {
                Header = "Link 2",
                Icon = new Image
                {
                    Source = ConvertPathToImage(Brushes.Green)
                }
            };
            menuItem2.Click += MenuItemLink2_Click;

            MenuItem menuItem3 = new MenuItem
            {
                Header = "Link 3",
                Icon = new Image
                {
                    Source = ConvertPathToImage(Brushes.Yellow)
                }
            };
            menuItem3.Click += MenuItemLink3_Click;

            MenuItem menuItem4 = new MenuItem
            {
                Header = "Link 4",
                Icon = new Image
                {
                    Source = ConvertPathToImage(Brushes.Orange)
                }
            };
            menuItem4.Click += MenuItemLink4_Click;

            // Añadir los MenuItems al ContextMenu
            MenuLink.Items.Add(menuRemove);
            MenuLink.Items.Add(menuItem1);
            MenuLink.Items.Add(menuItem2);
            MenuLink.Items.Add(menuItem3);
            MenuLink.Items.Add(menuItem4);

            // Draws the starting icon as red, which matches the initial link value 0.
            this.Icon = ConvertPathToImage(Brushes.Red);
        }
        private void IconImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Only a left press on the Image opens MenuLink, placed at the icon. Marking the event
            // handled stops it from bubbling on, and Activate also fires Activated, which
            // reselects the main window's tab.
            if (e.ChangedButton == MouseButton.Left && sender is Image)
            {
                MenuLink.PlacementTarget = (Image)sender;
                MenuLink.IsOpen = true;
                e.Handled = true;
                this.Activate();
            }
        }

        private void MenuItemLinkNone_Click(object sender, EventArgs e)
        {
            // Each menu item writes one fixed value to FormLink; picking the link that is already
            // set does nothing, because the setter ignores equal values.
            this.FormLink = 0;
        }
        private void MenuItemLink1_Click(object sender, EventArgs e)
        {
            this.FormLink = 1;
        }
        private void MenuItemLink2_Click(object sender, EventArgs e)
        {
            this.FormLink = 2;
        }
        private void MenuItemLink3_Click(object sender, EventArgs e)
        {
            this.FormLink = 3;
        }
        private void MenuItemLink4_Click(object sender, EventArgs e)
        {
            this.FormLink = 4;
        }

        private void SetImageIcon(int value)
        {
            // Values outside 0 to 4 leave the icon unchanged, but the Uid is still rebuilt and the
            // main window is still notified.
            if (value == 0)
            {
                this.Icon = ConvertPathToImage(Brushes.Red);
            }
            else if (value == 1)
            {
                this.Icon = ConvertPathToImage(Brushes.Blue);
            }
            else if (value == 2)
            {
                this.Icon = ConvertPathToImage(Brushes.Green);
            }
            else if (value == 3)
            {
                this.Icon = ConvertPathToImage(Brushes.Yellow);
            }
            else if (value == 4)
            {
                this.Icon = ConvertPathToImage(Brushes.Orange);
            }

            // The Uid must be rebuilt before SetLinkChange so the main window reads the new link
            // number in it.
            this.SetUid();

            if (Application.Current.MainWindow != null)
            {
                ((MainWindow)Application.Current.MainWindow).SetLinkChange(this);
            }
            
        }

        private DrawingImage ConvertPathToImage(Brush brush)
        {
            // One fixed vector path serves every icon; only the brush changes between calls.
            var path = "M1,12h0c0-2.76,2.24-5,5-5h12c2.76,0,5,2.24,5,5h0c0,2.76-2.24,5-5,5H6c-2.76,0-5-2.24-5-5Z";

            Geometry geom = Geometry.Parse(path);

            // The same brush fills the shape and strokes its 1-unit outline, so it appears as one
            // solid colour; a new DrawingImage is built on every call.
            GeometryDrawing drawing = new GeometryDrawing(brush, new Pen(brush, 1), geom);

            DrawingImage image = new DrawingImage { Drawing = drawing };

            return image;
        }

        /// <summary>
        /// Declared without override, so it hides Window.Content. Code that goes through a
        /// FormChild reference sets the inner ContentControl, and SetUid reads from here.
        /// </summary>
        public UIElement Content
        {
            get { return _content; }
            set
            {
                _content = value;
                ContentControl.Content = value;
            }
        }

        public int FormLink
        {
            get { return _formLink; }
            set
            {
                // The equality check stops a repeated value from redrawing the icon, rebuilding
                // the Uid or notifying the main window again.
                if (_formLink != value)
                {
                    _formLink = value;
                    this.SetImageIcon(value);
                }                
            }
        }

        public bool ShowIcon
        {
            get { return _showIcon; }
            set
            {
                _showIcon = value;
                // Collapsed rather than Hidden, so the icon also gives up its space in the title
                // bar.
                IconImage.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// FormCount, FormNumber and FormCategories are plain values with no side effects; they
        /// only take effect through SetUid and the category check in btnDuplicate_Click.
        /// </summary>
        public int FormCount
        {
            get { return _formCount; }
            set { _formCount = value; }
        }
        public int FormNumber
        {
            get { return _formNumber; }
            set { _formNumber = value; }
        }
        public int FormCategories
        {
            get { return _formCategories; }
            set { _formCategories = value; }
        }

        public bool ExcludeBox
        {
            get { return _excludeBox; }
            set
            {
                _excludeBox = value;
                // Each *Box setter collapses or shows its button, so a hidden button takes up no
                // space.
                btnExclude.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public bool DuplicateBox
        {
            get { return _duplicateBox; }
            set
            {
                _duplicateBox = value;
                btnDuplicate.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public bool MinimizeBox
        {
            get { return _minimizeBox; }
            set
            {
                _minimizeBox = value;
                btnMinimize.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public bool MaximizeBox
        {
            get { return _maximizeBox; }
            set
            {
                _maximizeBox = value;
                btnMaximize.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        public bool CloseBox
        {
            get { return _closeBox; }
            set
            {
                _closeBox = value;
                btnClose.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        #endregion

        #region Métodos Resize
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with a hit-test code as wParam makes Windows start its own
        /// resize loop, just as if that edge of a normal frame had been pressed.
        /// </summary>
        private const int WM_NCLBUTTONDOWN = 0xA1;

        private const int HTBORDER = 18;
        private const int HTBOTTOM = 15;
        private const int HTBOTTOMLEFT = 16;
        private const int HTBOTTOMRIGHT = 17;
        public const int HT_CAPTION = 0x2;
        private const int HTCAPTION = 2;
        private const int HTLEFT = 10;
        private const int HTRIGHT = 11;
        private const int HTTOP = 12;
        private const int HTTOPLEFT = 13;
        private const int HTTOPRIGHT = 14;

        /// <summary>
        /// Null until SourceInitialized runs; ResizeForm uses it without checking.
        /// </summary>
        private HwndSource? _hwndSource;

        /// <summary>
        /// The app's own numbering of the edges; ResizeForm maps each one to the Win32 hit-test
        /// code above.
        /// </summary>
        public enum ResizeDirection
        {
            None = 0,
            Left = 1,
            TopLeft = 2,
            Top = 3,
            TopRight = 4,
            Right = 5,
            BottomRight = 6,
            Bottom = 7,
            BottomLeft = 8
        }

        private void ResizeForm(ResizeDirection direction)
        {
            // -1 marks "no edge", so ResizeDirection.None, or any unmapped value, sends nothing.
            int resizeDiretion = -1;

            switch (direction)
            {
                case ResizeDirection.Left:
                    resizeDiretion = HTLEFT;
                    break;

                case ResizeDirection.TopLeft:
                    resizeDiretion = HTTOPLEFT;
                    break;

                case ResizeDirection.Top:
                    resizeDiretion = HTTOP;
                    break;

                case ResizeDirection.TopRight:
                    resizeDiretion = HTTOPRIGHT;
                    break;

                case ResizeDirection.Right:
                    resizeDiretion = HTRIGHT;
                    break;

                case ResizeDirection.BottomRight:
                    resizeDiretion = HTBOTTOMRIGHT;
                    break;

                case ResizeDirection.Bottom:
                    resizeDiretion = HTBOTTOM;
                    break;

                case ResizeDirection.BottomLeft:
                    resizeDiretion = HTBOTTOMLEFT;
                    break;
            }

            if (resizeDiretion != -1)
                SendMessage(_hwndSource!.Handle, WM_NCLBUTTONDOWN, resizeDiretion, 0);
        }

        private void formChild_SourceInitialized(object sender, EventArgs e)
        {
            // The HWND exists only from SourceInitialized onward, so this is the earliest point at
            // which the handle can be captured.
            _hwndSource = PresentationSource.FromVisual(this) as HwndSource;
        }

        private void ResizeTop_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Each edge or corner element of the frame sends its matching direction on the preview
            // left press.
            ResizeForm(ResizeDirection.Top);
        }
        private void ResizeBottom_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeForm(ResizeDirection.Bottom);
        }

        private void ResizeLeft_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeForm(ResizeDirection.Left);
        }
        private void ResizeRight_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeForm(ResizeDirection.Right);
        }

        private void ResizeTopLeft_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeForm(ResizeDirection.TopLeft);
        }
        private void ResizeTopRight_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeForm(ResizeDirection.TopRight);
        }

        private void ResizeBottomLeft_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeForm(ResizeDirection.BottomLeft);
        }
        private void ResizeBottomRight_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ResizeForm(ResizeDirection.BottomRight);
        }
        #endregion
    }
}
