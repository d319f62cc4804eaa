/*
 * Copies history strings into a one-table DataSet with two read-only string columns: the history
 * text and its 1-based index. Rows are in reverse order, so entries a, b, c become the rows (c,
 * "3"), (b, "2"), (a, "1").
 */
using System;
using System.Collections.ObjectModel;
using System.Data;

namespace TalkMouseUiCore
{
    internal class HistoryDataContext
    {
        private const string HISTORY_COL = "history";
        private const string INDEX = "index";
        public DataSet dataSet { get; private set; }
        public HistoryDataContext(ObservableCollection<string> historyEntries)
        {
            DataTable table = new DataTable();

            DataColumn column;
            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.ColumnName = HISTORY_COL;
            column.ReadOnly = true;
            table.Columns.Add(column);

            column = new DataColumn();
            column.DataType = System.Type.GetType("System.String");
            column.ColumnName = INDEX;
            column.ReadOnly = true;
            table.Columns.Add(column);

            dataSet = new DataSet();
            dataSet.Tables.Add(table);

            for (int i = historyEntries.Count - 1; i >= 0; i--)
            {
                table.Rows.Add(historyEntries[i], (i + 1).ToString());
            }
        }
        /// <summary>
        /// index counts table rows, which are reversed, so 0 removes the row for the last history
        /// entry.
        /// </summary>
        public void RemoveAt(int index)
        {
            dataSet.Tables[0].Rows.RemoveAt(index);
        }
    }
}
