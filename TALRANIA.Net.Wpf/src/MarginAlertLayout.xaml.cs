/*
 * Builds a per-client margin table when the control loads and flags each client whose current
 * ratio exceeds its margin ratio. The list is cleared when the control unloads. Rows are built
 * only if DSetTALRANIA exists and its Stock list is not empty. Any exception while building is
 * swallowed, and the grid is then left unbound.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Interaction logic for MarginAlertLayout.xaml
    /// </summary>
    public partial class MarginAlertLayout : UserControl
    {
        public MarginAlertLayout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The list is reused across loads, and the clear on unload keeps a reload from appending
        /// duplicate rows.
        /// </summary>
        private List<MarginAlerts> ListMargin = new List<MarginAlerts>();

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!(App.DSetTALRANIA is null))
            {
                InsertData();
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            ListMargin.Clear();
        }

        private void InsertData()
        {
            try
            {
                if (App.DSetTALRANIA.Stock.Count > 0)
                {
                    for (int i = 0; i < App.DSetTALRANIA.Client.Count; i++)
                    {
                        MarginAlerts listtmp = new MarginAlerts();
                        listtmp.ClientID = App.DSetTALRANIA.Client[i].ClientID;
                        // MarginRatio stays a string on the row and is parsed only for this
                        // comparison.
                        double doubleTry = App.doubletryparse(App.DSetTALRANIA.Client[i].MarginRatio);
                        listtmp.MarginRatio = App.DSetTALRANIA.Client[i].MarginRatio;
                        listtmp.CurrentRatio = App.DSetTALRANIA.Client[i].CurrentRatio;
                        bool b = false;
                        // The test is strictly greater, so a current ratio of 0.8 against a margin
                        // ratio of 0.8 raises no alert.
                        if (listtmp.CurrentRatio > doubleTry)
                        {
                            b = true;
                        }
                        listtmp.MarginAlert = b;
                        ListMargin.Add(listtmp);
                    }
                    theGrid.ItemsSource = ListMargin;
                }
            }
            catch { }
        }

        public class MarginAlerts
        {
            public string ClientID { get; set; }
            public string MarginRatio { get; set; }
            public double CurrentRatio { get; set; }
            public bool MarginAlert { get; set; }
        }
    }
}
