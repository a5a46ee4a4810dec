/*
 * Turns key presses on a drop-down DataGrid into selection moves and commit or cancel
 * notifications. The host passes each KeyDown to HandleKeyDown. Up and Down go through Move, which
 * changes the grid's SelectedIndex only within range and then raises SelectionChanged. Enter and
 * Escape raise Commit or Cancel and mark the key handled. Tab raises Commit but leaves the key
 * unhandled, and any other key passes through untouched.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Keys of a drop-down DataGrid: Up and Down move its selection, Enter and Tab commit it,
    /// Escape cancels.
    /// </summary>
    public class SelectionAdapter
    {
        /// <summary>
        /// The cause passed with Commit or Cancel; HandleKeyDown passes EnterPressed, TabPressed or
        /// EscapePressed.
        /// </summary>
        public enum EventCause
        {
            ItemClicked,
            EnterPressed,
            TabPressed,
            EscapePressed,
        }

        public class PreSelectionAdapterFinishArgs
        {
            public EventCause cause;
            public bool is_cancel;
            public bool handled;
        }

        private readonly DataGrid grid;

        public SelectionAdapter(DataGrid grid)
        {
            this.grid = grid;
        }

        public event Action<EventCause> Commit;

        public event Action<EventCause> Cancel;

        public event Action SelectionChanged;

        public void HandleKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    Move(1);
                    break;
                case Key.Up:
                    Move(-1);
                    break;
                case Key.Enter:
                    Commit?.Invoke(EventCause.EnterPressed);
                    break;
                case Key.Escape:
                    Cancel?.Invoke(EventCause.EscapePressed);
                    break;
                case Key.Tab:
                    // Left unhandled, so the focus still moves on.
                    Commit?.Invoke(EventCause.TabPressed);
                    return;
                default:
                    return;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Steps from SelectedIndex and drops any move that would leave the rows, without raising
        /// SelectionChanged, so the selection never wraps. With 5 rows at index 4, Down gives 5,
        /// which is not below Items.Count 5, so nothing changes. With nothing selected,
        /// SelectedIndex is -1: Down selects row 0, and Up gives -2, which is ignored.
        /// </summary>
        private void Move(int step)
        {
            int index = grid.SelectedIndex + step;
            if (index < 0 || index >= grid.Items.Count)
                return;
            grid.SelectedIndex = index;
            SelectionChanged?.Invoke();
        }
    }
}
