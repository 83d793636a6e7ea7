/*
 * Marks data grid cells that carry validation errors and clears those marks. Each DataRow stores
 * its own error state in its error_number and error_column_name columns. ShowErrors turns that
 * state into a pink border, a tooltip and a message. ClearErrors resets both the cells and those
 * columns. setOrClearMessageAndToolTip handles one cell directly: it sets or clears the red mark
 * and then logs or clears the matching entry in table.messages for the grid's current row. Only
 * rows whose containers have been generated are touched, because ContainerFromIndex returns null
 * for rows the grid has not realized.
 */
using System.Linq;
using BelsaVia;
using vListData;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Data;

namespace vList.frames
{
    public class DataGridCells
    {
        public static void ClearErrors(DataGrid dgv)
        {
            // The empty text with level -2 is sent once, before any row is visited.
            MessageEvent.Send("", -2);
            for (int i = 0; i < dgv.Items.Count; i++)
            {
                DataGridRow row = dgv.ItemContainerGenerator.ContainerFromIndex(i) as DataGridRow;
                if (row != null)
                {
                    // Rows without a generated container are skipped entirely, so their error
                    // columns keep their old values.
                    DataRow dr = ((DataRowView)row.Item).Row;

                // Every column is visited, including hidden ones, and the cell is looked up by the
                // column's DisplayIndex.
                foreach (DataGridColumn dc in dgv.Columns)
                {
                    DataGridCell cell = DataGridViewUtils.GetCell(dgv, row, dc.DisplayIndex);
                    if (cell != null)
                    {
                        cell.BorderBrush = new SolidColorBrush(Colors.Transparent);
                        cell.ToolTip = null;
                    }
                }
                // The stored error is reset only after the cell borders and tooltips are cleared.
                // ShowErrors treats a zero error number as no error.
                dr["error_number"] = 0;
                    dr["error_column_name"] = "";
                }
            }
        }

        public static void ShowErrors(DataGrid dgv)
        {
            for (int i = 0; i < dgv.Items.Count; i++)
            {
                DataRow dr;
                DataGridRow row = dgv.ItemContainerGenerator.ContainerFromIndex(i) as DataGridRow;
                if (row != null)
                {
                    dr = ((DataRowView)row.Item).Row;
                    // The stored value is unboxed as long before the int cast, so error_number
                    // must hold a boxed Int64. Any other boxed type throws InvalidCastException
                    // here.
                    Messages.eNumber err = (Messages.eNumber)(int)(long)dr["error_number"];
                    if (err > 0 && dr["error_column_name"] != null && (string)dr["error_column_name"] != "")
                    {
                        // The error column is matched by SortMemberPath against the stored column
                        // name. If the matching column is hidden or missing, dc is null and the
                        // row's error is not shown.
                        DataGridColumn dc = dgv.Columns.FirstOrDefault(c => c.SortMemberPath == (string)dr["error_column_name"] && c.Visibility == Visibility.Visible);
                        if (dc != null)
                        {
                            // Unlike ClearErrors, this passes the column's position in Columns
                            // rather than its DisplayIndex.
                            DataGridCell cell = DataGridViewUtils.GetCell(dgv, row, dgv.Columns.IndexOf(dc));
                            if (cell != null)
                            {
                                cell.BorderBrush = new SolidColorBrush(Colors.LightPink);
                                cell.ToolTip = Messages.MessageText[err].Msg;
                                // One message is sent for each marked cell, so two rows with the
                                // same error send the text twice.
                                MessageEvent.Send(Messages.MessageText[err].Msg, 2);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns check unchanged, so callers can chain validation results. When check is true the
        /// cell is marked red and err is logged. When it is false the cell is cleared, err is
        /// replaced by eNone, and the stored cell errors for gid and fieldName are cleared.
        /// </summary>
        public static bool setOrClearMessageAndToolTip(string tableName, DataGrid dg, DataGridCell c, string gid, string fieldName, string value, bool check, Messages.eNumber err)
        {
            if (check)
            {
                c.BorderBrush = new SolidColorBrush(Colors.Red);
                c.ToolTip = Messages.MessageText[err].Msg;
                BelsaVia.MessageEvent.Send(Messages.MessageText[err].Msg, 2);
            }
            else
            {
                c.BorderBrush = new SolidColorBrush(Colors.Transparent);
                // The old tooltip text is what identifies the message to remove, so this must run
                // before the tooltip is set to null.
                MessageEvent.Send((string)c.ToolTip, -1);   // remove previous
                c.ToolTip = null;
                err = Messages.eNumber.eNone;
            }

            // The log entry takes line_name and gid from the grid's CurrentItem, not from the gid
            // argument. The argument is only used when clearing.
            DataRowView dr = (DataRowView)dg.CurrentItem;
            if (err == Messages.eNumber.eNone)
            {
                table.messages.clearCellErrors(gid, fieldName);
            }
            else
            {
                table.messages.log(err, (string)dr["line_name"], Messages.MessageText[err].Msg, -1, (string)dr["gid"], fieldName, tableName);
            }
            return check;
        }


    }
}
