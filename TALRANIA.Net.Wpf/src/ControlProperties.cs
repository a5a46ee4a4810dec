/*
 * Attached properties that add behaviour to controls from XAML: digit-only text boxes, brushes
 * swapped on mouse enter and leave, a rounded button template, and header widths bound to DataGrid
 * columns. Each property's change callback subscribes static handlers to the element, and those
 * handlers read the attached values back when the event fires, so one set of handlers serves every
 * control. The callbacks remove a handler before adding it, so setting several properties, or
 * changing one again, leaves a single subscription. The header part instead uses a class handler
 * on every DataGridColumnHeader, which looks up actions stored on the header's column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// A TextBox that takes only digits (IsNumericOnly), or digits and one decimal point
    /// (IsDecimalOnly), typed or pasted.
    /// </summary>
    public static class NumericTextBoxProperties
    {
        /// <summary>
        /// Defaults to false, and any change, including one back to false, runs Hook. The handlers
        /// then stay attached but let all input through when both properties are false.
        /// </summary>
        public static readonly DependencyProperty IsNumericOnlyProperty =
            DependencyProperty.RegisterAttached("IsNumericOnly", typeof(bool), typeof(NumericTextBoxProperties), new PropertyMetadata(false, Hook));

        public static readonly DependencyProperty IsDecimalOnlyProperty =
            DependencyProperty.RegisterAttached("IsDecimalOnly", typeof(bool), typeof(NumericTextBoxProperties), new PropertyMetadata(false, Hook));

        public static bool GetIsNumericOnly(DependencyObject d) { return (bool)d.GetValue(IsNumericOnlyProperty); }
        public static void SetIsNumericOnly(DependencyObject d, bool value) { d.SetValue(IsNumericOnlyProperty, value); }
        public static bool GetIsDecimalOnly(DependencyObject d) { return (bool)d.GetValue(IsDecimalOnlyProperty); }
        public static void SetIsDecimalOnly(DependencyObject d, bool value) { d.SetValue(IsDecimalOnlyProperty, value); }

        /// <summary>
        /// Only TextBox targets work here, because the cast throws for any other element. Both
        /// properties share this callback, so it unhooks first to avoid a second copy of each
        /// handler.
        /// </summary>
        private static void Hook(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (TextBox)d;
            box.PreviewTextInput -= OnTextInput;
            box.PreviewTextInput += OnTextInput;
            box.PreviewKeyDown -= OnKeyDown;
            box.PreviewKeyDown += OnKeyDown;
            DataObject.RemovePastingHandler(box, OnPaste);
            DataObject.AddPastingHandler(box, OnPaste);
        }

        /// <summary>
        /// Checks input against the text that would remain, because typed or pasted text replaces
        /// the selection. Example in decimal mode: with text "12.5" and ".5" selected, the rest is
        /// "12", which has no point, so typing "." is accepted; with nothing selected it is
        /// refused. Every character must be a digit (char.IsDigit, so other Unicode decimal digits
        /// pass too), except a single point in decimal mode, so a minus sign or comma is refused.
        /// </summary>
        private static bool Accepts(TextBox box, string input)
        {
            bool dec = GetIsDecimalOnly(box);
            if (!dec && !GetIsNumericOnly(box))
                return true;
            bool point = box.Text.Remove(box.SelectionStart, box.SelectionLength).Contains(".");
            foreach (char c in input)
            {
                if (c == '.' && dec && !point)
                    point = true;
                else if (!char.IsDigit(c))
                    return false;
            }
            // Empty input has nothing to refuse and is accepted.
            return true;
        }

        private static void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !Accepts((TextBox)sender, e.Text);
        }

        // Space raises no text input, so it is stopped here.
        private static void OnKeyDown(object sender, KeyEventArgs e)
        {
            // A space is never a digit, so it is blocked in either mode and let through only when
            // both properties are false.
            if (e.Key == Key.Space)
                e.Handled = !Accepts((TextBox)sender, " ");
        }

        private static void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // A paste with no text form, or with any refused character, is cancelled as a whole
            // rather than filtered; "1,000" fails on its comma.
            if (!(e.DataObject.GetData(typeof(string)) is string text) || !Accepts((TextBox)sender, text))
                e.CancelCommand();
        }
    }

    /// <summary>
    /// Background that a Control takes while the mouse is over it, and after it leaves.
    /// </summary>
    public static class BackgroundColor
    {
        /// <summary>
        /// Null by default, meaning unset. A change to any of the four brush properties runs
        /// MouseBrushes.Hook, which subscribes the enter and leave handlers.
        /// </summary>
        public static readonly DependencyProperty MouseOverBackgroundProperty =
            DependencyProperty.RegisterAttached("MouseOverBackground", typeof(Brush), typeof(BackgroundColor), new PropertyMetadata(null, MouseBrushes.Hook));

        public static readonly DependencyProperty MouseLeaveBackgroundProperty =
            DependencyProperty.RegisterAttached("MouseLeaveBackground", typeof(Brush), typeof(BackgroundColor), new PropertyMetadata(null, MouseBrushes.Hook));

        public static Brush GetMouseOverBackground(DependencyObject d) { return (Brush)d.GetValue(MouseOverBackgroundProperty); }
        public static void SetMouseOverBackground(DependencyObject d, Brush value) { d.SetValue(MouseOverBackgroundProperty, value); }
        public static Brush GetMouseLeaveBackground(DependencyObject d) { return (Brush)d.GetValue(MouseLeaveBackgroundProperty); }
        public static void SetMouseLeaveBackground(DependencyObject d, Brush value) { d.SetValue(MouseLeaveBackgroundProperty, value); }
    }

    /// <summary>
    /// Foreground that a Control takes while the mouse is over it, and after it leaves.
    /// </summary>
    public static class ForegroundColor
    {
        public static readonly DependencyProperty MouseOverForegroundProperty =
            DependencyProperty.RegisterAttached("MouseOverForeground", typeof(Brush), typeof(ForegroundColor), new PropertyMetadata(null, MouseBrushes.Hook));

        public static readonly DependencyProperty MouseLeaveForegroundProperty =
            DependencyProperty.RegisterAttached("MouseLeaveForeground", typeof(Brush), typeof(ForegroundColor), new PropertyMetadata(null, MouseBrushes.Hook));

        public static Brush GetMouseOverForeground(DependencyObject d) { return (Brush)d.GetValue(MouseOverForegroundProperty); }
        public static void SetMouseOverForeground(DependencyObject d, Brush value) { d.SetValue(MouseOverForegroundProperty, value); }
        public static Brush GetMouseLeaveForeground(DependencyObject d) { return (Brush)d.GetValue(MouseLeaveForegroundProperty); }
        public static void SetMouseLeaveForeground(DependencyObject d, Brush value) { d.SetValue(MouseLeaveForegroundProperty, value); }
    }

    /// <summary>
    /// Applies the BackgroundColor and ForegroundColor brushes on mouse enter and leave, each
    /// pair only where one of its brushes is set.
    /// </summary>
    internal static class MouseBrushes
    {
        /// <summary>
        /// The target must be a Control. The four brush properties share this callback, so each
        /// handler is removed before it is added again.
        /// </summary>
        internal static void Hook(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (Control)d;
            c.MouseEnter -= Enter;
            c.MouseEnter += Enter;
            c.MouseLeave -= Leave;
            c.MouseLeave += Leave;
        }

        private static void Enter(object sender, MouseEventArgs e)
        {
            Apply((Control)sender, BackgroundColor.MouseOverBackgroundProperty, ForegroundColor.MouseOverForegroundProperty);
        }

        private static void Leave(object sender, MouseEventArgs e)
        {
            Apply((Control)sender, BackgroundColor.MouseLeaveBackgroundProperty, ForegroundColor.MouseLeaveForegroundProperty);
        }

        /// <summary>
        /// On enter the target property is bound to the over brush, and on leave to the leave
        /// brush; an unset brush of the pair is null. The binding replaces any Background or
        /// Foreground set locally, so after the first event the property follows the attached
        /// brush.
        /// </summary>
        private static void Apply(Control c, DependencyProperty background, DependencyProperty foreground)
        {
            if (BackgroundColor.GetMouseOverBackground(c) != null || BackgroundColor.GetMouseLeaveBackground(c) != null)
                ControlStyle.Bind(c, Control.BackgroundProperty, background);
            if (ForegroundColor.GetMouseOverForeground(c) != null || ForegroundColor.GetMouseLeaveForeground(c) != null)
                ControlStyle.Bind(c, Control.ForegroundProperty, foreground);
        }
    }

    /// <summary>
    /// RoundCorner gives a button a template of one Border with that corner radius, drawn in the
    /// button's own Background, BorderBrush and BorderThickness, around its content.
    /// </summary>
    public static class ControlStyle
    {
        /// <summary>
        /// Defaults to a zero radius. WPF runs OnRoundCorner only when the value changes, so
        /// setting zero on a fresh button leaves its template alone.
        /// </summary>
        public static readonly DependencyProperty RoundCornerProperty =
            DependencyProperty.RegisterAttached("RoundCorner", typeof(CornerRadius), typeof(ControlStyle), new PropertyMetadata(new CornerRadius(), OnRoundCorner));

        public static CornerRadius GetRoundCorner(DependencyObject d) { return (CornerRadius)d.GetValue(RoundCornerProperty); }
        public static void SetRoundCorner(DependencyObject d, CornerRadius value) { d.SetValue(RoundCornerProperty, value); }

        /// <summary>
        /// Builds a new ControlTemplate in code each time the radius changes and replaces any
        /// template set by a style. Its Border draws through template bindings, so later changes to
        /// the button's Background, BorderBrush or BorderThickness still show.
        /// </summary>
        private static void OnRoundCorner(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, e.NewValue);
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            ((Control)d).Template = new ControlTemplate(d.GetType()) { VisualTree = border };
        }

        /// <summary>
        /// Binds the target property to an attached brush, so a DynamicResource there still
        /// follows a theme change.
        /// </summary>
        internal static void Bind(Control c, DependencyProperty target, DependencyProperty source)
        {
            // The path "(0)" refers to the first path parameter, the attached property itself,
            // read from the control through RelativeSource.Self. Each call replaces any earlier
            // binding on the target.
            c.SetBinding(target, new Binding { Path = new PropertyPath("(0)", source), RelativeSource = RelativeSource.Self });
        }
    }

    /// <summary>
    /// Actions of a DataGrid column on its column headers.
    /// </summary>
    public static class NotifyDataGridHeaderTriggers
    {
        /// <summary>
        /// Set on a DataGridColumn, not on the header, because OnHeaderLoaded reads it from
        /// header.Column. It has no default, so columns without actions give null.
        /// </summary>
        public static readonly DependencyProperty ActionProperty =
            DependencyProperty.RegisterAttached("Action", typeof(DataGridHeaderBindingActionCollection), typeof(NotifyDataGridHeaderTriggers));

        static NotifyDataGridHeaderTriggers()
        {
            // Registers one class handler for Loaded on every DataGridColumnHeader. It runs once,
            // when this class is first used, for instance when XAML sets Action.
            EventManager.RegisterClassHandler(typeof(DataGridColumnHeader), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnHeaderLoaded));
        }

        public static DataGridHeaderBindingActionCollection GetAction(DependencyObject d) { return (DataGridHeaderBindingActionCollection)d.GetValue(ActionProperty); }
        public static void SetAction(DependencyObject d, DataGridHeaderBindingActionCollection value) { d.SetValue(ActionProperty, value); }

        /// <summary>
        /// The header of display index TargetHeader gets Binding on its Width, with the column as
        /// the source, so with {Binding Width} it is as wide as the column even when the header
        /// style centres it.
        /// </summary>
        private static void OnHeaderLoaded(object sender, RoutedEventArgs e)
        {
            // A header with no column is skipped. Loaded can run again when a header is reloaded,
            // and the width binding is then set anew.
            var header = (DataGridColumnHeader)sender;
            var actions = header.Column == null ? null : GetAction(header.Column);
            if (actions == null)
                return;
            // Only actions whose Binding is a plain Binding and whose TargetHeader equals this
            // header's display index apply. Only their Path and Mode are kept, and the source
            // becomes the column. If several actions match, each SetBinding replaces the one
            // before, so the last one wins.
            foreach (var action in actions.Where(a => a.TargetHeader == header.DisplayIndex && a.Binding is Binding))
            {
                var b = (Binding)action.Binding;
                header.SetBinding(FrameworkElement.WidthProperty, new Binding
                {
                    Path = b.Path,
                    Mode = b.Mode,
                    Source = header.Column,
                    Converter = new WidthConverter(),
                    NotifyOnTargetUpdated = action.NotifyOnTargetUpdated,
                });
            }
        }

        /// <summary>
        /// Turns the column's DataGridLength into the pixel width a header needs. DisplayValue is
        /// the laid-out size, so a star column drawn 120 wide gives 120; values of other types pass
        /// through.
        /// </summary>
        private class WidthConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                return value is DataGridLength length ? length.DisplayValue : value;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Used when the copied Mode writes back: a double becomes a pixel DataGridLength,
                // so 80 gives a fixed 80-pixel column.
                return targetType == typeof(DataGridLength) ? new DataGridLength((double)value) : value;
            }
        }
    }

    /// <summary>
    /// A non-generic list type, so XAML can create it as the value of Action.
    /// </summary>
    public class DataGridHeaderBindingActionCollection : List<DataGridHeaderBindingAction>
    {
    }

    public class DataGridHeaderBindingAction
    {
        /// <summary>
        /// Copied to the header's width binding; when true, TargetUpdated is raised on the header
        /// each time its width changes.
        /// </summary>
        public bool NotifyOnTargetUpdated { get; set; }
        public int TargetHeader { get; set; }
        /// <summary>
        /// Only a Binding is used, and only its Path and Mode; other BindingBase kinds are ignored.
        /// </summary>
        public BindingBase Binding { get; set; }
    }
}
