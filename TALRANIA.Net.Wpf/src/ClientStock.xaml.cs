using System.Data;
using System.Windows.Controls;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// A client's holdings: a view of the Client_Stock rows of ClientID, so it follows each
    /// portfolio reply. The hosts read the grid's rows as DataRowView.
    /// </summary>
    public partial class ClientStock : UserControl
    {
        private string _clientID = "";

        public ClientStock()
        {
            InitializeComponent();
        }

        public string ClientID
        {
            get { return _clientID; }
            set
            {
                _clientID = value ?? "";
                theGrid.ItemsSource = new DataView(App.DSetTALRANIA.Client_Stock, "ClientID='" + _clientID.Replace("'", "''") + "'", "StockID", DataViewRowState.CurrentRows);
            }
        }

        /// <summary>
        /// Adds the column chooser and CSV export, with the layout saved as Layout[form].json;
        /// orderMenu adds the Buy/Sell menu on a double-clicked holding.
        /// </summary>
        public void SetGridMenu(string form, bool orderMenu)
        {
            new DataGridAPs { GridObject = theGrid, LayoutName = form, EnableMenuOrder = orderMenu, StrColumnName = "StockID" }.InsertGridMenu();
        }
    }
}
