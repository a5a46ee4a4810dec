/*
 * Both public methods pass a title, a table and column names to PrintTable. PrintTable shows the
 * print dialog and stops if it is cancelled. Otherwise it builds a FlowDocument with the title and
 * a table: the first row holds the column names, and each later row holds those columns' values as
 * text.
 */
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;

namespace TALRANIA.Net.Wpf
{
    /// <summary>
    /// Prints the order list and the trade list of the data set as tables.
    /// </summary>
    public class Print
    {
        public void printAllOrder()
        {
            PrintTable("Order List", App.DSetTALRANIA.Order, "OrderID", "ClientID", "StockID", "BoardID", "BuySell", "OrderStatus", "OrderPrice", "OrderLot", "DoneLot", "EntryTime");
        }

        public void printTradeList()
        {
            // Takes every column of Trade, in the table's order.
            PrintTable("Trade List", App.DSetTALRANIA.Trade, App.DSetTALRANIA.Trade.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray());
        }

        static void PrintTable(string title, DataTable data, params string[] columns)
        {
            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
                return;
            Table table = new Table();
            TableRowGroup rows = new TableRowGroup();
            rows.Rows.Add(Row(columns));
            foreach (DataRow row in data.Rows)
                rows.Rows.Add(Row(columns.Select(c => row[c].ToString()).ToArray()));
            table.RowGroups.Add(rows);
            // Setting ColumnWidth to the printable width keeps the text in one column across the
            // page instead of the FlowDocument default of several.
            FlowDocument document = new FlowDocument(new Paragraph(new Run(title))) { FontSize = 10, ColumnWidth = dialog.PrintableAreaWidth };
            document.Blocks.Add(table);
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, title);
        }

        static TableRow Row(string[] cells)
        {
            TableRow row = new TableRow();
            foreach (string cell in cells)
                row.Cells.Add(new TableCell(new Paragraph(new Run(cell))));
            return row;
        }
    }
}
