/*
 * Routed event arguments with a settable Cancel flag, false by default.
 */
using System.Windows;

namespace TALRANIA.Layout
{
	public class ClosingEventArgs : RoutedEventArgs
	{
		public bool Cancel { get; set; }

		public ClosingEventArgs(RoutedEvent routedEvent) : base(routedEvent) { }
	}
}
