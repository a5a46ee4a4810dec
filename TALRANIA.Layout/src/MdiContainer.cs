/*
 * Keeps a Canvas of MdiChild windows in step with the Children collection: each collection change
 * diffs the two lists, detaching children no longer listed and attaching and activating new ones.
 * Stacking order comes from an ever-growing z-index counter. State layout reruns after every
 * collection change and every resize. Children report user actions through the internal On
 * methods, which raise the matching container events.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TALRANIA.Layout
{
    /// <summary>
    /// Hosts MdiChild inner windows on a Canvas. Adding to Children shows and activates a child;
    /// removing (or Clear) takes it off and raises RemoveMdiChild.
    /// </summary>
    public class MdiContainer : UserControl
    {
        public class MdiChildDataEventArgs : EventArgs
        {
            public string FormName { get; set; }
            public int FormNumber { get; set; }
            public MdiChild Child { get; set; }
        }

        /// <summary>
        /// A transparent background, unlike a null one, makes empty canvas areas hit-testable;
        /// ClipToBounds stops children moved past the edge from drawing outside the container.
        /// </summary>
        private readonly Canvas _canvas = new Canvas { ClipToBounds = true, Background = Brushes.Transparent };
        /// <summary>
        /// Only ever increases: each Activate takes the next value, so the most recently activated
        /// child has the highest z-index.
        /// </summary>
        private int _zIndex;

        public ObservableCollection<MdiChild> Children { get; } = new ObservableCollection<MdiChild>();

        public MdiChild ActiveMdiChild { get; private set; }

        public event EventHandler<MdiChildDataEventArgs> RemoveMdiChild;
        public event EventHandler<MdiChildDataEventArgs> DuplicateMdiChild;
        public event EventHandler<MdiChildDataEventArgs> ExcludeMdiChild;
        public event EventHandler<MdiChildDataEventArgs> ActivedMdiChild;
        public event EventHandler<MdiChildDataEventArgs> LinkChangeMdiChild;

        public MdiContainer()
        {
            Content = _canvas;
            Children.CollectionChanged += Children_CollectionChanged;
            SizeChanged += (s, e) => LayoutStates();
        }

        private void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Sync the canvas with the collection; this also covers Reset, which lists no old items.
            foreach (MdiChild child in _canvas.Children.OfType<MdiChild>().Where(c => !Children.Contains(c)).ToList())
            {
                _canvas.Children.Remove(child);
                child.Container = null;
                if (ActiveMdiChild == child)
                {
                    ActiveMdiChild = null;
                }
                RemoveMdiChild?.Invoke(this, Args(child));
            }
            // New children are activated in collection order, so when several arrive at once the
            // last one ends up on top and active.
            foreach (MdiChild child in Children.Where(c => !_canvas.Children.Contains(c)).ToList())
            {
                child.Container = this;
                _canvas.Children.Add(child);
                Activate(child);
            }
            // If the active child was removed, the topmost remaining child takes over; for
            // z-indexes 3, 5 and 4 the child at 5 is chosen.
            if (ActiveMdiChild == null && Children.Count > 0)
            {
                Activate(Children.OrderBy(Panel.GetZIndex).Last());
            }
            LayoutStates();
        }

        /// <summary>
        /// Brings the child to the front and, when it was not already active, raises ActivedMdiChild.
        /// </summary>
        internal void Activate(MdiChild child)
        {
            // The z-index is raised even for the already active child, so Activate always brings
            // it to the front.
            Panel.SetZIndex(child, ++_zIndex);
            if (ActiveMdiChild == child)
            {
                return;
            }
            MdiChild old = ActiveMdiChild;
            ActiveMdiChild = child;
            // Both headers are refreshed only after ActiveMdiChild is set, so each reads the new
            // active child.
            old?.UpdateHeader();
            child.UpdateHeader();
            ActivedMdiChild?.Invoke(this, Args(child));
        }

        /// <summary>
        /// Fits maximized children to the container and lines minimized ones up along the bottom.
        /// </summary>
        internal void LayoutStates()
        {
            int slot = 0;
            foreach (MdiChild child in Children)
            {
                // Only minimized children consume slots, in collection order; for Normal,
                // Minimized, Maximized, Minimized the arguments are 0, 0, 0, 1.
                child.ApplyState(child.WindowState == WindowState.Minimized ? slot++ : 0);
            }
        }

        internal void OnExclude(MdiChild child) => ExcludeMdiChild?.Invoke(this, Args(child));

        internal void OnDuplicate(MdiChild child) => DuplicateMdiChild?.Invoke(this, Args(child));

        internal void OnLinkChange(MdiChild child) => LinkChangeMdiChild?.Invoke(this, Args(child));

        private static MdiChildDataEventArgs Args(MdiChild child)
        {
            return new MdiChildDataEventArgs { FormName = child.Name, FormNumber = child.FormNumber, Child = child };
        }
    }
}
