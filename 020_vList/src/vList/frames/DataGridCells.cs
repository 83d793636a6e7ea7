/*
 * Marks errors on WPF DataGrid cells bound to DataRowView items, using each row's error_number and
 * error_column_name columns as the shared record of which cell is wrong. ClearErrors blanks every
 * cell's border and tooltip and zeroes those columns, ShowErrors reads them back to paint a pink
 * border and message tooltip, and setOrClearMessageAndToolTip handles one cell during editing and
 * mirrors the result into table.messages.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelsaVia;
using vListData;

namespace vList.frames
{
    public class DataGridCells
    {
        public static void ClearErrors(DataGrid dgv)
        {
            MessageEvent.Send("", -2);
            // Only rows whose container has been generated are touched, because ContainerFromIndex
            // returns null for rows that are not realized, such as rows scrolled out of view under
            // virtualization; their error columns keep their values.
            for (int rowIndex = 0; rowIndex < dgv.Items.Count; rowIndex++)
            {
                if (dgv.ItemContainerGenerator.ContainerFromIndex(rowIndex) is DataGridRow row)
                {
                    System.Data.DataRow dr = ((System.Data.DataRowView)row.Item).Row;
                    foreach (var column in dgv.Columns)
                    {
                        var cell = BelsaVia.DataGridViewUtils.GetCell(dgv, row, column.DisplayIndex);
                        if(cell != null)
                        {
                            cell.BorderBrush = new SolidColorBrush(Colors.Transparent);
                            cell.ToolTip = null;
                        }
                    }
                    dr["error_number"] = 0;
                    dr["error_column_name"] = "";
                }
            }
        }

        public static void ShowErrors(DataGrid dgv)
        {
            for (int rowIndex = 0; rowIndex < dgv.Items.Count; rowIndex++)
            {
                if (dgv.ItemContainerGenerator.ContainerFromIndex(rowIndex) is DataGridRow row)
                {
                    System.Data.DataRow dr = ((System.Data.DataRowView)row.Item).Row;
                    // The unbox to long requires error_number to hold an Int64; a value of any
                    // other numeric type makes the cast throw.
                    vListData.Messages.eNumber eNo = (Messages.eNumber)(long)dr["error_number"];
                    if (eNo > Messages.eNumber.eNone && dr["error_column_name"] != null && (string)dr["error_column_name"] != "")
                    {
                        // The error column is matched by SortMemberPath and must be visible; if
                        // the named column is hidden or absent, nothing is painted for that row.
                        var column = dgv.Columns.FirstOrDefault(c => c.SortMemberPath == ((string)dr["error_column_name"])
                            && c.Visibility == Visibility.Visible);
                        if (column != null)
                        {
                            var cell = BelsaVia.DataGridViewUtils.GetCell(dgv, row, column.DisplayIndex);
                            if (cell != null)
                            {
                                cell.BorderBrush = new SolidColorBrush(Colors.LightPink);
                                cell.ToolTip = Messages.MessageText[eNo].Msg;
                                MessageEvent.Send(Messages.MessageText[eNo].Msg, 2);
                            }
                        }

                    }
                }
            }
        }

        public static bool setOrClearMessageAndToolTip(string tableName, DataGrid dg, DataGridCell c, string gid, string fieldName, string value, bool check, Messages.eNumber err)
        {
            if (check)
            {
                c.BorderBrush = new SolidColorBrush(Colors.Red);
                c.ToolTip = Messages.MessageText[err].Msg;
                MessageEvent.Send(Messages.MessageText[err].Msg, 2);
            }
            else
            {
                c.BorderBrush = new SolidColorBrush(Colors.Transparent);
                // The old tooltip text is sent before it is cleared, so the message withdrawn is
                // the one that was shown for this cell.
                MessageEvent.Send((string)c.ToolTip, -1);
                c.ToolTip = null;
                err = vListData.Messages.eNumber.eNone;
            }
            // The log entry takes line_name and gid from the grid's current row, not from the cell
            // passed in.
            System.Data.DataRowView drv = (System.Data.DataRowView)dg.CurrentItem;
            if (err == Messages.eNumber.eNone)
            {
                table.messages.clearCellErrors(gid, fieldName);
            }
            else
            {
                table.messages.log(err, (string)drv["line_name"], Messages.MessageText[err].Msg,

                    gid: (string)drv["gid"], optionalFieldName: fieldName,optionalTableName: tableName);
            }
            // Returns check unchanged, so a caller can use the call directly as its validation
            // result.
            return check;
        }
    }
}
