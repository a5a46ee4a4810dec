/*
 * Shows the app-wide order and user activity lists in two grids, which are bound to those shared
 * lists only once the control has loaded.
 */
using TALRANIA.Layout;
using System.Windows;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for ActivityLayout.xaml
    /// </summary>
    public partial class ActivityLayout : UserControl
    {
        public ActivityLayout()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            theGridOrder.ItemsSource = App.ListOrderActivity;
            theGridUser.ItemsSource = App.ListUserActivity;
        }
    }
}
