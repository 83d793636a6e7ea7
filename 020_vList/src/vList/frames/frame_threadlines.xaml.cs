/*
 * Shows the thread lines table in the dgvLine grid and keeps the grid, the current line in
 * threadLines.CurrentLineIdGid, and the rest of the app in step. Loading the page localizes the
 * headers, subscribes to static data, keypad and project events, reads the lines, then positions
 * on the current line once the dispatcher reaches input priority; unloading unsubscribes. Data,
 * utility and keypad events come back in as calls to reloadDataGrid, which rereads the table and
 * rebinds the grid, and to PositionToActual2, which selects a row by gid. Selecting a cell makes
 * that row's gid the current line and raises notifications, while cell edits are validated and
 * pushed to the data layer before the row is updated.
 */
using System;
using System.Data;
using System.Drawing.Printing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using BelsaVia;
using VikingControls;
using FenmeRia;
using vList.helpers;
using vList.Managers;
using vList.tabs;
using vListData;
using vListReports;
using vListWizard;
using static vListData.table;
using static BelsaVia.safeValue;
using DataGridViewUtils = BelsaVia.DataGridViewUtils;
using Point = System.Windows.Point;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame threadlines.xaml
    /// </summary>
    ///

    public partial class frameThreadLines : System.Windows.Controls.Page
    {
        /// <summary>
        /// These four subscriptions are made outside eventsOn/eventsOff, so they stay attached
        /// across Loaded and Unloaded.
        /// </summary>
        public frameThreadLines()
        {
            InitializeComponent();
            // Lets the XAML bind to the page's own members.
            this.DataContext = this;
            vList.tabs.frame_Messages.showMeError += Frame_Messages_showMeError;
            vList.tabs.frame_Fabrication.showMeError += Frame_Messages_showMeError;
            frameLineNames.showMeListedLine += Frame_Messages_showMeNew;
            vListData.ReNumber.showMeError += Frame_Messages_showMeError;
        }

        /// <summary>
        /// Calls eventsOff first, so repeated calls from Page_Loaded and from each project change
        /// leave one subscription per handler instead of stacking duplicates.
        /// </summary>
        private void eventsOn(){
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            this.dgvLine.CellEditEnding += DgvLine_CellEditEnding;
            this.dgvLine.BeginningEdit += DgvLine_BeginningEdit;
            this.dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
            configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;

            vListData.Lines.LineChanged += WeldLines_selectedLineIdChangedEvent;
            KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;
            KeyPadManager.functionKeyEvent += KeyPadManager_functionKeyEvent;
            ComponentKeyPad.componentKeyPadChangedEvent += ComponentKeyPad_componentKeyPadChangedEvent;
            UtilityFunctions.events += UtilityFunctions_events;
        }
        /// <summary>
        /// Removing a handler that is not attached does nothing, so this is also correct before any
        /// eventsOn.
        /// </summary>
        private void eventsOff(){
            ZenbeRel.res.localizationEvent -= localize;
            vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            this.dgvLine.CellEditEnding -= DgvLine_CellEditEnding;
            this.dgvLine.BeginningEdit -= DgvLine_BeginningEdit;
            this.dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            this.dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            vListData.Lines.LineChanged -= WeldLines_selectedLineIdChangedEvent;
            KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;
            KeyPadManager.functionKeyEvent -= KeyPadManager_functionKeyEvent;
            ComponentKeyPad.componentKeyPadChangedEvent -= ComponentKeyPad_componentKeyPadChangedEvent;
            UtilityFunctions.events -= UtilityFunctions_events;
        }

        /// <summary>
        /// Shift+down and shift+up step through lines, and shift+left or shift+right moves to the
        /// pieces grid. Other actions leave keyHandled false for other listeners. The button
        /// handlers get null sender and args, which they do not read.
        /// </summary>
        private void KeyPadManager_functionKeyEvent(string actionName, ref bool keyHandled)
        {
            if (actionName == "shift+down")
            {
                this.BtnNextLine_MouseDown(null, null);
                keyHandled = true;
            }
            else if (actionName == "shift+up")
            {
                this.BtnPrevLine_MouseDown(null, null);
                keyHandled = true;
            }
            else if (actionName == "shift+left" || actionName == "shift+right")
            {
                this.BtnChangeInput_MouseDown(null, null);
                keyHandled = true;
            }
            else
                keyHandled = false;
        }
        #region events

        /// <summary>
        /// Reacts only to messages about the threadPieces table: it switches the main tabs to index
        /// 2 and makes the message's gid the current line.
        /// </summary>
        private void Frame_Messages_showMeError(string action, string tableName, string lineName, string gid)
        {
            if (tableName == threadPieces.TableName)
            {
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 2;
                threadLines.CurrentLineIdGid = gid;
            }
        }

        /// <summary>
        /// Setting index 0 and then 2 makes a selection change happen even when tab 2 was already
        /// selected, before the named line is selected in the line_name column.
        /// </summary>
        private void Frame_Messages_showMeNew(string action, string tableName, string lineName, string gid)
        {
            if (tableName == threadLines.TableName)
            {
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 0;
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 2;
                DataGridViewUtils.PositionToActual2(ref this.dgvLine, gid, "line_name");
            }
        }

        /// <summary>
        /// Makes the row being edited the current line before CellEditEnding runs, even when
        /// editing starts without a selection change.
        /// </summary>
        private void DgvLine_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var rView = (System.Data.DataRowView)e.Row.Item;
            threadLines.CurrentLineIdGid = (string)rView["gid"];
        }

        /// <summary>
        /// A "create" rereads the lines with bEvent false, so the read itself does not raise its
        /// event.
        /// </summary>
        private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType)
        {
            this.bindControls();
            if (actionName == "create")
                reloadDataGrid(true, false);
        }

        /// <summary>
        /// Actions are matched by substring. For example "revitNameChange" holds "Change" but not
        /// lowercase "change", so it reaches the reload branch, while a plain "change", such as the
        /// one this page raises on selection, causes no reload.
        /// </summary>
        private void WeldLines_selectedLineIdChangedEvent(string action, string tableName, string gid)
        {
            if (action.Contains("insert"))
                {
                // Detaches the grid from the old view before the table is reread.
                this.dgvLine.ItemsSource = null;

                reloadDataGrid(true, true);
                var newGid = gid;

                // Queued at Loaded priority so that the grid has generated the rows for the new
                // line before it is selected.
                this.dgvLine.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    DataGridViewUtils.PositionToActual2(ref this.dgvLine, newGid, "line_name");
                }));
            }
            else if (action.Contains("duplicate") || action.Contains("delete"))
            {
                this.dgvLine.ItemsSource = null;
                reloadDataGrid(true, true);
                // Unlike insert, the row is positioned at once, without waiting for the
                // dispatcher.
                DataGridViewUtils.PositionToActual2(ref this.dgvLine, gid, "line_name");

            }
            else if (!action.Contains("change"))
                if (action.Contains("revitNameChange"))
                {
                    reloadDataGrid(true, true);
                }
                else
                    this.reloadDataGrid(false, true);
        }


        /// <summary>
        /// The "typical" action clears the current line before reading and sets the ignore flag
        /// around the rebind. That way any selection change caused by the new ItemsSource does not
        /// make a row current. Bulk actions reread and raise the read event; undo, redo and the
        /// move or split actions reread without it.
        /// </summary>
        private void UtilityFunctions_events(string action)
        {
            if (action == "typical")
            {
                DgvLine_SelectedCellsChanged_Ignore = true;
                threadLines.CurrentLineIdGid = "";
                threadLines.read(true);
                this.dgvLine.ItemsSource = threadLines.dtLine.DefaultView;
                DgvLine_SelectedCellsChanged_Ignore = false;
            }
            else if (action == "bulkdelete" || action == "bulkchange")
                this.reloadDataGrid(true, true);
            else if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose" || action == "autosplit" || action == "MoveGG")
                this.reloadDataGrid(true, false);
        }
        /// <summary>
        /// A "close" is ignored. Other project changes relocalize and resubscribe but do not reload
        /// the grid.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
                return;
            this.localize();
            this.bindControls();
            this.eventsOn();
        }

        #endregion

        /// <summary>
        /// Order matters: eventsOn must run before the reread so the selection handler is attached,
        /// and positioning waits until the dispatcher reaches Input priority. Input runs after
        /// Loaded and Render work, so by then the rows exist.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            this.localize();
            this.bindControls();
            this.eventsOn();
            this.reloadDataGrid(true, true);
            this.dgvLine.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => { deferredPosition(); }));
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Drops only the eventsOn subscriptions; the constructor's subscriptions remain.
            this.eventsOff();
        }
        private void deferredPosition()
        {
            // Selects the row whose gid is the current line, using the line_name column.
            DataGridViewUtils.PositionToActual2(ref this.dgvLine, threadLines.CurrentLineIdGid, "line_name");
        }

        /// <summary>
        /// Refreshes the datagrid. When reset is set, the lines are read again before the grid is rebound.
        /// </summary>
        /// <param name="reset"></param>
        private void reloadDataGrid(bool reset, bool bEvent = true)
        {
            // The selection handler is detached while the table is read and rebound, so selection
            // changes caused by rebinding neither overwrite CurrentLineIdGid nor raise
            // notifications.
            this.dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            if (reset)
                threadLines.read(bEvent);
            // With no lines the whole page is collapsed and the grid keeps its old ItemsSource.
            // The handler is still reattached, so both exits leave it attached.
            if (threadLines.isEmpty)
            {
                this.Visibility = Visibility.Collapsed;
                this.dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
                return;
            }
            this.Visibility = Visibility.Visible;
            // With reset false nothing is reread, so the existing view stays bound and only
            // visibility is updated.
            if (reset)
                this.dgvLine.ItemsSource = threadLines.dtLine.DefaultView;

            this.dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
        }
        #region localization ---------------------------------------------------------

        /// <summary>
        /// The name argument is not used. The hdrId column is visible only while showAllColumns is
        /// set.
        /// </summary>
        public void localize(string name = "")
        {

            this.hdrLineName.Header = vListData.Lines.strSectionId;
            this.hdrQty.Header = vListData.Lines.strNumDupsHdr;
            this.hdrId.Visibility = configNameSpace.config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Relocalizing here keeps hdrId's visibility in step with showAllColumns after a
        /// configuration change.
        /// </summary>
        private void config_vList_configurationChangedEvent(string config)
        {
            this.localize();
        }
        #endregion

        #region frame handling ---------------------------------------------------------------
        public void bindControls()
        {
        }
        /// <summary>
        /// Set only by UtilityFunctions_events during the "typical" rebind; while it is true,
        /// DgvLine_SelectedCellsChanged returns at once.
        /// </summary>
        private bool DgvLine_SelectedCellsChanged_Ignore = false;

        /// <summary>
        /// This page never passes dataRow, so subscribers receive null for it.
        /// </summary>
        public delegate void lineChangedEventDelegate(string table, string sortMemberPath, System.Data.DataRowView dataRow = null);
        public static event lineChangedEventDelegate lineChangedChangedEvent;

        /// <summary>
        /// Only a bound text column's edit is processed. Any exception cancels the edit, and the
        /// error is not logged.
        /// </summary>
        private void DgvLine_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Get the row, column name, and new value
            try
            {
                var bRow = ((System.Data.DataRowView)e.Row.Item).Row;
                if (bRow == null) return;
                // Compares the exact runtime type name, so only a plain DataGridTextColumn passes,
                // not a subclass. Other columns return with the edit not cancelled.
                if (e.Column.GetType().Name != "DataGridTextColumn") return;
                var dataGridTextColumn = (System.Windows.Controls.DataGridBoundColumn)e.Column;
                var colBinding = (System.Windows.Data.Binding)dataGridTextColumn.Binding;
                // The binding path serves both as the DataRow column and as the field name given
                // to validation and setLineFieldValue.
                var colName = (string)colBinding.Path.Path;

                object newValue = ((System.Windows.Controls.TextBox)e.EditingElement).Text;
                var oldValue = ((System.Data.DataRowView)e.Row.Item).Row[colName];
                var gid = (string)bRow["gid"];

                bRow.BeginEdit();
                object objNewValue;

                // Validation turns the edited text into objNewValue. For example, if the old value
                // is 5 and the user types "5", Convert.ToString gives "5", the texts match, and
                // nothing is written.
                if (vListData.ValidateCell.cellValidatePieces(bRow, colName, vListData.table.threadLines.TableName, (string)newValue, out objNewValue))
                {
                    // Compares the text of the value in the row with the text from the editor.
                    if (Convert.ToString(oldValue) != (string)newValue)
                    {
                        // The edit is cancelled when the data layer refuses the value, and the
                        // value is written to the row only when it is accepted.
                        e.Cancel = !threadLines.setLineFieldValue(gid, colName, objNewValue);
                        if (!e.Cancel)
                            bRow[colName] = objNewValue;
                    }
                }
                else
                    e.Cancel = true;
                bRow.EndEdit();
            }
            catch
            {
                e.Cancel = true;
                return;
            }
        }
        /// <summary>
        /// Returns when the grid has no current item or column, or while the ignore flag is set.
        /// </summary>
        private void DgvLine_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {

            if (((System.Windows.Controls.DataGrid)sender).CurrentItem == null) return;
            if (((System.Windows.Controls.DataGrid)sender).CurrentColumn == null) return;

            if (this.DgvLine_SelectedCellsChanged_Ignore) return;

            // Detached while notifying, so handlers that move the selection do not re-enter this
            // method.
            this.dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            var dRow = ((System.Data.DataRowView)((System.Windows.Controls.DataGrid)sender).CurrentItem).Row;

            string sortMemberPath = ((System.Windows.Controls.DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();

            // Subscribers run while CurrentLineIdGid still holds the previous line, since it is
            // updated just after.
            if (lineChangedChangedEvent != null) lineChangedChangedEvent(vListData.table.threadLines.TableName, sortMemberPath);

            threadLines.CurrentLineIdGid = (string)dRow["gid"];
            // Raises a "change" action; WeldLines_selectedLineIdChangedEvent does no reload for
            // actions containing "change".
            threadLines.weldLineChangedEx("change", vListData.table.threadLines.TableName, threadLines.CurrentLineIdGid);

            this.dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
        }


        #region buttons

        #region common buttons
        /// <summary>
        /// A real click (non-null sender) duplicates the current line's piece outlets. The keypad
        /// path passes null and inserts a new line piece. Neither branch touches the grid here;
        /// errors are logged as warnings.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (sender != null)
                {
                    threadLines.duplicateLinePieceOutlets();
                }
                else
                    threadLines.insertNewLinePiece();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vlist, "frame weldLine.BtnAdd_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnDelete_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Throws when no row is current; the exception is caught and logged, and nothing
                // is deleted.
                var rv = ((System.Data.DataRowView)dgvLine.CurrentItem).Row;
                var gid = (string)rv["gid"];
                threadLines.delete(gid);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vlist, "frame weldLine.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnLoc_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The clicked element is passed on unchanged.
            vList.helpers.Zoom.to(sender);
        }

        private void BtnNextLine_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {

                // ItemsSource is taken as a DataView, so rows follow the view's current order.
                // Example with 3 rows and the current line at index 2: i runs 0 to 1, finds no
                // match, and the selection stays.
                var dv = (System.Data.DataView)this.dgvLine.ItemsSource;
                DataRow foundRow = null;
                // Walks the rows in displayed order to the current line; the row just after the
                // current one is the next line.
                for (int i = 0; i < dv.Count - 1; i++)
                {
                    if ((string)dv[i]["gid"] == threadLines.CurrentLineIdGid)
                    {
                        foundRow = dv[i + 1].Row;
                        break;
                    }
                }
                // Null when the current line is the last row or is not found, so the selection
                // stays put.
                if (foundRow == null)
                    return;
                DataGridViewUtils.PositionToActual2(ref this.dgvLine, (string)foundRow["gid"], "line_name");
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vlist, "frame weldLine.BtnNextLine_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnPrevLine_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {

                // Example with 3 rows and the current line at index 2: i=2 matches, and the row at
                // index 1 is selected.
                var dv = (System.Data.DataView)this.dgvLine.ItemsSource;
                DataRow foundRow = null;
                // Scans in displayed order and keeps the row just before the current line; when
                // the current line is the first row or is not found the method returns.
                for (int i = 1; i < dv.Count; i++)
                {
                    if ((string)dv[i]["gid"] == threadLines.CurrentLineIdGid)
                    {
                        foundRow = dv[i - 1].Row;
                        break;
                    }
                }
                if (foundRow == null)
                    return;
                DataGridViewUtils.PositionToActual2(ref this.dgvLine, (string)foundRow["gid"], "line_name");

            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vlist, "frame weldLine.BtnPrevLine_MouseDown() ex:" + ex.Message);
            }
        }
        /// <summary>
        /// If the grid has no current item, the current line is selected again and focus stays
        /// here. Otherwise the pieces grid is positioned on CurrentPieceGid in its pipe_name
        /// column.
        /// </summary>
        private void BtnChangeInput_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.dgvLine.CurrentItem == null)
            {
                DataGridViewUtils.PositionToActual2(ref this.dgvLine, threadLines.CurrentLineIdGid, "line_name");
                return;
            }

            DataGridViewUtils.PositionToActual2(ref frameThreadPieces.DgvPieces, threadLines.CurrentPieceGid, "pipe_name");


        }


        #endregion
        #endregion


        #endregion

        #region keypad requests
        /// <summary>
        /// autoNext is always reset to false. Keys that are already handled, or have a null keyPad,
        /// are skipped. Only the "AddLine" function key sets keyHandled; every other path leaves it
        /// false.
        /// </summary>
        private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, ComponentKeyPad.KeyPad keyPad, ref bool autoNext,
           ref bool keyHandled, string key = "")
        {
            autoNext = false;
            if (keyHandled == true || keyPad == null)
                return;
            if (eType == SubCategory.eSubCategoryType.FunctionKeys)
            {
                if (keyPad.gid == "AddLine")
                {
                    // Focuses the grid, then calls BtnAdd_MouseDown with a null sender, which
                    // takes the insert-new-line branch.
                    this.dgvLine.Focus();
                    this.BtnAdd_MouseDown(null, null);
                    keyHandled = true;
                }
            }
            else if (eType == SubCategory.eSubCategoryType.WeldPipe || eType == SubCategory.eSubCategoryType.ThreadPipe)
            {
            }
            else
            {
                keyHandled = false;
                return;
            }
        }


        #endregion

        /// <summary>
        /// Opens the bulk change wizard with the current cell's row and the current column's sort
        /// path. Errors are logged as fatal.
        /// </summary>
        private void cmEdit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (this.dgvLine.CurrentColumn == null) return;
                string colName = this.dgvLine.CurrentColumn.SortMemberPath;
                var rv = ((System.Data.DataRowView)this.dgvLine.CurrentCell.Item).Row;
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(rv, colName, "", vListData.table.threadLines.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist, "cmEdit_Click error:" + ex.Message, true);
            }
        }

        private void cmMove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (this.dgvLine.CurrentColumn == null) return;
                var rv = ((System.Data.DataRowView)this.dgvLine.CurrentCell.Item).Row;

                // Opens the move wizard to move the current row from thread lines to weld lines.
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new MoveTo.MoveToInfo(rv, vListData.table.threadLines.TableName, vListData.table.weldLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist, "cmMove_Click error:" + ex.Message, true);
            }

        }

        private void cmMoveToIsp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (this.dgvLine.CurrentColumn == null) return;
                var rv = ((System.Data.DataRowView)this.dgvLine.CurrentCell.Item).Row;

                // Same as cmMove_Click, but the target table is ispDropLines.
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new MoveTo.MoveToInfo(rv, vListData.table.threadLines.TableName, vListData.table.ispDropLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist, "cmMoveToIsp_Click error:" + ex.Message, true);
            }
        }

    }
}
