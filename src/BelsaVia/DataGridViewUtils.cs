/*
 * Helpers that select, colour and annotate individual cells of a WPF DataGrid, addressed by row
 * and column index. Index-based methods fetch the row container, scrolling the row into view when
 * virtualization has not created it yet. They then get the cell through GetCell, which relies on
 * FindFirstVisualChild to reach the row's cell presenter. The CellMessage and PositionTo families
 * locate a row by its "gid" or "id" value and a column by its SortMemberPath. The plain versions
 * queue the Actual versions on the grid's dispatcher at ContextIdle priority. Failures while
 * colouring or selecting are caught and logged as warnings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelsaVia
{
    public class DataGridViewUtils
    {
        /// <summary>
        /// The numeric values are the keys of dColors below, so each level maps to a border brush.
        /// </summary>
        public enum CellMessageLevel
        {
            Normal = 1,
            Warning = 2,
            Fatal = 3
        }

        /// <summary>
        /// Normal maps to a transparent border, which clears an earlier warning or fatal mark when
        /// reapplied. A level outside 1 to 3 has no entry, and the lookup in CellMessageActual
        /// throws; that exception is caught there and logged.
        /// </summary>
        private static Dictionary<int, SolidColorBrush> dColors = new Dictionary<int, SolidColorBrush>
        {
            { (int)CellMessageLevel.Normal, new SolidColorBrush(Colors.Transparent) },
            { (int)CellMessageLevel.Warning, new SolidColorBrush(Colors.YellowGreen) },
            { (int)CellMessageLevel.Fatal, new SolidColorBrush(Colors.Red) }
        };

        /// <summary>
        /// Requires the grid to use cell-level selection and in-range indices; for example, with 5
        /// items, valid rows are 0 to 4. The cell is added to the existing selection, which is not
        /// cleared, and it becomes CurrentCell.
        /// </summary>
        public static void SelectCellByIndex(ref DataGrid dataGrid, int rowIndex, int columnIndex, bool setFocus = false)
        {
            if (!dataGrid.SelectionUnit.Equals(DataGridSelectionUnit.Cell))
            {
                throw new ArgumentException("The SelectionUnit of the DataGrid must be set to Cell.");
            }

            if (rowIndex < 0 || rowIndex > dataGrid.Items.Count - 1)
            {
                throw new ArgumentException(string.Format("{0} is an invalid row index.", rowIndex));
            }

            if (columnIndex < 0 || columnIndex > dataGrid.Columns.Count - 1)
            {
                throw new ArgumentException(string.Format("{0} is an invalid column index.", columnIndex));
            }

            object item = dataGrid.Items[rowIndex];
            // ContainerFromIndex returns null for rows whose containers are not generated, such as
            // rows scrolled out of a virtualized view. The method scrolls to the item and asks
            // again. If the row or the cell is still null, the method returns without any change
            // or error.
            DataGridRow row = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;

            if (row == null)
            {
                dataGrid.ScrollIntoView(item);
                row = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
            }

            if (row != null)
            {
                DataGridCell cell = GetCell(dataGrid, row, columnIndex);

                if (cell != null)
                {
                    DataGridCellInfo dataGridCellInfo = new DataGridCellInfo(cell);

                    dataGrid.CurrentCell = dataGridCellInfo;

                    // The Contains check keeps the same cell from being added to SelectedCells
                    // twice.
                    if (!(dataGrid.SelectedCells.Contains(dataGridCellInfo)))
                        dataGrid.SelectedCells.Add(dataGridCellInfo);

                    if (setFocus)
                    {
                        System.Windows.Input.FocusManager.SetFocusedElement(dataGrid, cell);
                        System.Windows.Input.Keyboard.Focus(cell);

                        // When the cell is in edit mode, its TextBox has all of its text selected
                        // so that typing replaces the value.
                        var textbox = FindFirstVisualChild.Find<TextBox>(cell);
                        if (textbox != null)
                        {
                            textbox.SelectionStart = 0;
                            textbox.SelectionLength = textbox.Text.Length;
                            textbox.Focus();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Has the same preconditions as SelectCellByIndex. Any current cell selection is cleared
        /// first, and the brushes are then set directly on the cell container.
        /// </summary>
        public static void ColorCellByIndex(DataGrid dataGrid, int rowIndex, int columnIndex, SolidColorBrush foreGround, SolidColorBrush backGround)
        {
            if (!dataGrid.SelectionUnit.Equals(DataGridSelectionUnit.Cell))
            {
                throw new ArgumentException("The SelectionUnit of the DataGrid must be set to Cell.");
            }

            if (rowIndex < 0 || rowIndex > dataGrid.Items.Count - 1)
            {
                throw new ArgumentException(string.Format("{0} is an invalid row index.", rowIndex));
            }

            if (columnIndex < 0 || columnIndex > dataGrid.Columns.Count - 1)
            {
                throw new ArgumentException(string.Format("{0} is an invalid column index.", columnIndex));
            }

            dataGrid.SelectedCells.Clear();
            object item = dataGrid.Items[rowIndex];
            DataGridRow row = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;

            if (row == null)
            {
                dataGrid.ScrollIntoView(item);
                row = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
            }

            if (row != null)
            {
                DataGridCell cell = GetCell(dataGrid, row, columnIndex);

                if (cell != null)
                {
                    cell.Foreground = foreGround;
                    cell.Background = backGround;
                }
            }
        }

        /// <summary>
        /// Unlike the two methods above, this one does not require cell selection mode. It sets
        /// only the border brush and a tooltip holding the message text.
        /// </summary>
        public static void ColorCellByIndexTip(DataGrid dataGrid, int rowIndex, int columnIndex, SolidColorBrush borderBrush, string message)
        {
            if (rowIndex < 0 || rowIndex > dataGrid.Items.Count - 1)
            {
                throw new ArgumentException(string.Format("{0} is an invalid row index.", rowIndex));
            }

            if (columnIndex < 0 || columnIndex > dataGrid.Columns.Count - 1)
            {
                throw new ArgumentException(string.Format("{0} is an invalid column index.", columnIndex));
            }

            object item = dataGrid.Items[rowIndex];
            DataGridRow row = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;

            if (row == null)
            {
                dataGrid.ScrollIntoView(item);
                row = dataGrid.ItemContainerGenerator.ContainerFromIndex(rowIndex) as DataGridRow;
            }

            if (row != null)
            {
                DataGridCell cell = GetCell(dataGrid, row, columnIndex);

                if (cell != null)
                {
                    cell.BorderBrush = borderBrush;
                    cell.ToolTip = message;
                }
            }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the caller waits. ContextIdle priority means the
        /// work runs after queued layout and render work, by which time row containers are more
        /// likely to exist.
        /// </summary>
        public static void CellMessage(DataGrid dgv, string gid, string sortMemberPath, CellMessageLevel errorLevel, string message)
        {
            dgv.Dispatcher.Invoke(() =>
            {
                CellMessageActual(dgv, gid, sortMemberPath, errorLevel, message);
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Finds the row whose "gid" value equals gid and the first visible column whose
        /// SortMemberPath matches. It then borders and tooltips that cell with the brush for
        /// errorLevel. A missing row or column is logged as a warning, and nothing is drawn.
        /// </summary>
        public static void CellMessageActual(DataGrid dgv, string gid, string sortMemberPath, CellMessageLevel errorLevel, string message)
        {
            int rowIdx = 0;
            var found = false; ;
            // rowIdx counts only DataRowView entries, so if the match is the fourth such row,
            // rowIdx is 3 and is used as the grid index.
            foreach (DataRowView dr in dgv.Items.OfType<DataRowView>())
            {
                if ((string)dr["gid"] == gid)
                {
                    found = true;
                    break;
                }
                rowIdx += 1;
            }
            if (!found)
            {
                log.warn(log.eApp.BelsaVia, "Row with gid= '" + gid + "' was not found in '" + dgv.Name + "'");
                return;
            }

            // Hidden columns are skipped, so a column that exists but is collapsed counts as not
            // found.
            var dataGridColumn = dgv.Columns.FirstOrDefault(c => c.SortMemberPath == sortMemberPath && c.Visibility == System.Windows.Visibility.Visible);
            if (dataGridColumn == null)
            {
                log.warn(log.eApp.BelsaVia, "column '" + sortMemberPath + "' was not found in '" + dgv.Name + "'");
                return;
            }
            try
            {
                var dataGridColIdx = dgv.Columns.IndexOf(dataGridColumn);

                ColorCellByIndexTip(dgv, rowIdx, dataGridColIdx, dColors[(int)errorLevel], message);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.BelsaVia, ex.Message);
            }
        }

        public static void PositionTo(DataGrid dgv, string gid, string columnName)
        {
            dgv.Dispatcher.Invoke(() =>
            {
                PositionToActual(dgv, gid, columnName);
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Makes the matching row current, focuses the grid and begins an edit on the DataRowView.
        /// It then selects and focuses the cell in the named column.
        /// </summary>
        public static void PositionToActual(DataGrid dgv, string gid, string columnName)
        {
            int rowIdx = 0;
            // If no row matches, rowIdx ends equal to the item count. SelectCellByIndex then
            // throws an invalid row index error, which the catch below logs.
            foreach (DataRowView dr in dgv.Items)
            {
                if ((string)dr["gid"] == gid)
                {
                    dgv.CurrentItem = dr;
                    dgv.Focus();
                    dr.BeginEdit();
                    break;
                }
                rowIdx += 1;
            }

            var dataGridColumn = dgv.Columns.FirstOrDefault(c => c.SortMemberPath == columnName && c.Visibility == System.Windows.Visibility.Visible);
            if (dataGridColumn == null)
            {
                return;
            }
            try
            {
                var dataGridColIdx = dgv.Columns.IndexOf(dataGridColumn);
                // ref is needed only because SelectCellByIndex takes the grid by reference; the
                // grid variable is not reassigned.
                SelectCellByIndex(ref dgv, rowIdx, dataGridColIdx, true);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.BelsaVia, ex.Message);
            }
        }

        /// <summary>
        /// Same as PositionToActual, but an empty grid returns immediately, and an unmatched gid
        /// falls back to the first row, so some row always becomes current.
        /// </summary>
        public static void PositionToActual2(ref DataGrid dgv, string gid, string columnName)
        {
            if (dgv.Items.Count == 0)
            {
                return;
            }

            int rowIdx = 0;
            DataRowView row = null;
            foreach (DataRowView dr in dgv.Items)
            {
                if ((string)dr["gid"] == gid)
                {
                    row = dr;
                    break;
                }
                rowIdx += 1;
            }
            if (row == null)
            {
                rowIdx = 0;
                row = (DataRowView)dgv.Items[0];
            }

            dgv.Focus();
            dgv.CurrentItem = row;
            row.BeginEdit();

            var dataGridColumn = dgv.Columns.FirstOrDefault(c => c.SortMemberPath == columnName && c.Visibility == System.Windows.Visibility.Visible);
            if (dataGridColumn == null)
            {
                return;
            }
            try
            {
                var dataGridColIdx = dgv.Columns.IndexOf(dataGridColumn);
                SelectCellByIndex(ref dgv, rowIdx, dataGridColIdx, true);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.BelsaVia, ex.Message);
            }
        }

        /// <summary>
        /// Queues PositionToActualvCalcActual at ContextIdle priority and waits for it, in the same
        /// way as PositionTo.
        /// </summary>
        public static void PositionTovCalc(DataGrid dgv, long recId, string columnName)
        {
            dgv.Dispatcher.Invoke(() =>
            {
                PositionToActualvCalcActual(dgv, recId, columnName);
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Matches rows on the numeric "id" column instead of "gid". When nothing matches, it falls
        /// back to the first row, as PositionToActual2 does.
        /// </summary>
        public static void PositionToActualvCalcActual(DataGrid dgv, long recId, string columnName)
        {
            int rowIdx = 0;
            var found = false;
            if (dgv.Items.Count == 0)
            {
                return;
            }
            DataRowView row = null;
            foreach (DataRowView dr in dgv.Items)
            {
                // Unboxing with (long) requires the "id" value to be stored as a 64-bit integer; a
                // value boxed as int would make this cast throw.
                if ((long)dr["id"] == recId)
                {
                    row = dr;
                    found = true;
                    break;
                }
                rowIdx += 1;
            }
            if (!found)
            {
                rowIdx = 0;
                row = (DataRowView)dgv.Items[0];
            }
            dgv.Focus();
            dgv.CurrentItem = row;
            row.BeginEdit();

            var dataGridColumn = dgv.Columns.FirstOrDefault(c => c.SortMemberPath == columnName && c.Visibility == System.Windows.Visibility.Visible);
            if (dataGridColumn == null)
            {
                return;
            }
            try
            {
                var dataGridColIdx = dgv.Columns.IndexOf(dataGridColumn);
                SelectCellByIndex(ref dgv, rowIdx, dataGridColIdx, true);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.BelsaVia, ex.Message);
            }
        }


        /// <summary>
        /// Returns null when no row container is passed, when the row has no cell presenter even
        /// after its template is applied, or when the column container cannot be generated.
        /// </summary>
        public static DataGridCell GetCell(DataGrid dataGrid, DataGridRow rowContainer, int column)
        {
            if (rowContainer != null)
            {
                DataGridCellsPresenter presenter = FindFirstVisualChild.Find<DataGridCellsPresenter>(rowContainer);

                // A row whose template has not been applied yet has no presenter in its visual
                // tree, so ApplyTemplate builds it and the search runs again.
                if (presenter == null)
                {
                    rowContainer.ApplyTemplate();
                    presenter = FindFirstVisualChild.Find<DataGridCellsPresenter>(rowContainer);
                }

                if (presenter != null)
                {
                    DataGridCell cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                    // Columns can be virtualized too, so scrolling horizontally to the column lets
                    // its cell container be generated before the second lookup.
                    if (cell == null)
                    {
                        // bring the column into view
                        dataGrid.ScrollIntoView(null, dataGrid.Columns[column]);
                        cell = presenter.ItemContainerGenerator.ContainerFromIndex(column) as DataGridCell;
                    }
                    return cell;
                }
            }
            return null;
        }
    }
}
