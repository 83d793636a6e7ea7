/*
 * Shows the ISP drop lines in a WPF grid bound to the default view of
 * vListData.table.ispDropLines.dtLine, and keeps that table's CurrentLineIdGid in step with the
 * grid's selection and edits. On load the page localizes its headers and subscribes to project,
 * configuration, line, keypad and utility events; on unload it removes them. Line, bulk and
 * undo/redo notifications all go through reloadDataGrid, which rereads the table when asked and
 * hides the page while the table is empty. Validated cell edits are written back through
 * setLineFieldValue, and buttons or shift-arrow keys move between lines or jump to the pieces
 * grid.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZenbeRel;
using BelsaVia;
using vList.Managers;
using vList.tabs;
using vList.helpers;
using static vList.Managers.KeyPadManager;
using static vListData.ComponentKeyPad;
using vListWizard;
using vListData;
using configNameSpace;
using static vListData.SubCategory;
using static BelsaVia.log;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame_ISPDropLines.xaml
    /// </summary>
    public partial class frameISPDropLines : Page
    {
        #region Events
        /// <summary>
        /// Raised from the selection handler with the table name and the selected column's sort
        /// member path; this page never passes a dataRow.
        /// </summary>
        public delegate void lineChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);
        public static event lineChangedEventDelegate lineChangedChangedEvent;
        #endregion

        #region Constructor
        /// <summary>
        /// The three error subscriptions are made once here and are outside eventsOn/eventsOff, so
        /// they stay attached across unload and reload.
        /// </summary>
        public frameISPDropLines()
        {
            InitializeComponent();

            DataContext = this;
            frame_Messages.showMeError += new frame_Messages.showMeErrorDelegate(Frame_Messages_showMeError);
            frame_Fabrication.showMeError += new frame_Fabrication.showMeErrorDelegate(Frame_Messages_showMeError);
            
            ReNumber.showMeError += new ReNumber.showMeErrorDelegate(Frame_Messages_showMeError);
            
        }

       
        
        /// <summary>
        /// eventsOff runs first so that repeated calls (Page_Loaded and every projectChanged) never
        /// stack duplicate handlers; removing through a new delegate works because delegate
        /// equality compares target and method.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();

            res.localizationEvent += new res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            
            dgvLine.CellEditEnding += DgvLine_CellEditEnding;
            dgvLine.BeginningEdit += DgvLine_BeginningEdit;
            dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
            
            config_vList.configurationChangedEvent += new config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
            vListData.Lines.LineChanged += WeldLines_selectedLineIdChangedEvent;
            
            KeyPadManager.keyPressEvent +=KeyPadManager_keyPressEvent;
            KeyPadManager.functionKeyEvent +=KeyPadManager_functionKeyEvent;
            vListData.ComponentKeyPad.componentKeyPadChangedEvent +=ComponentKeyPad_componentKeyPadChangedEvent;
            vListData.UtilityFunctions.events += UtilityFunctions_events;
        }

        

        /// <summary>
        /// Removing a handler that was never added does nothing, so eventsOn can call this before
        /// any subscription exists.
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= new res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            
            dgvLine.CellEditEnding -= DgvLine_CellEditEnding;
            dgvLine.BeginningEdit -= DgvLine_BeginningEdit;
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            
            config_vList.configurationChangedEvent -= new config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
            vListData.Lines.LineChanged -= WeldLines_selectedLineIdChangedEvent;
            
            vList.Managers.KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;
            vList.Managers.KeyPadManager.functionKeyEvent -= KeyPadManager_functionKeyEvent;
            vListData.ComponentKeyPad.componentKeyPadChangedEvent -= ComponentKeyPad_componentKeyPadChangedEvent;
            
            vListData.UtilityFunctions.events -= UtilityFunctions_events;
        }
        /// <summary>
        /// Passes a null sender to the button handlers; shift+left/right toggles between this grid
        /// and the pieces grid. Any other action reports the key as not handled.
        /// </summary>
        private void KeyPadManager_functionKeyEvent(string actionName, ref bool keyHandled)
        {
            if (actionName == "shift+down")
            {
                BtnNextLine_MouseDown(null, null);
                keyHandled = true;
                return;
            }
            else if (actionName == "shift+up")
            {
                BtnPrevLine_MouseDown(null, null);
                keyHandled = true;
                return;
            }
            else if (actionName == "shift+left" || actionName == "shift+right")
            {
                BtnChangeInput_MouseDown(null, null);
                keyHandled = true;
                return;
            }
            keyHandled = false;
        }
        /// <summary>
        /// Reacts only to errors reported against the ispDropPieces table: it switches the main tab
        /// control to index 3 and makes the reported gid the current line.
        /// </summary>
        private void Frame_Messages_showMeError(string action, string tableName, string lineName, string gid)
        {

            if (tableName == vListData.table.ispDropPieces.TableName)
            {
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 3;
                vListData.table.ispDropLines.CurrentLineIdGid = gid; //set line Id
            }
        }

        /// <summary>
        /// On "create" the table is reread with bEvent false, so the reread raises no further line
        /// notifications.
        /// </summary>
        private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, eSubCategoryType cType)
        {
            bindControls();

            if (actionName == "create")
            {
                this.reloadDataGrid(true, false);
            }
        }

        /// <summary>
        /// Matching is by substring and case-sensitive: "insert", "duplicate" and "delete" reread
        /// and reselect the given gid; "revitNameChange" holds "Change", not "change", so it
        /// reaches the inner branch and rereads; every other action without "change" only refreshes
        /// visibility.
        /// </summary>
        private void WeldLines_selectedLineIdChangedEvent(string action, string tableName, string gid)
        {
            if (action.Contains("insert") || action.Contains("duplicate") || action.Contains("delete"))
            {
                this.reloadDataGrid(true, true);
                DataGridViewUtils.PositionToActual2(ref dgvLine, gid, "line_name");
            }
            else if (!action.Contains("change"))
            {
                if (action.Contains("revitNameChange"))
                    this.reloadDataGrid(true, true);
                else
                    this.reloadDataGrid(false, true);
            }
        }

        /// <summary>
        /// Bulk operations reread and raise events; undo and redo reread silently.
        /// </summary>
        private void UtilityFunctions_events(string action)
        {
            if (action == "bulkdelete" || action == "bulkchange")
                this.reloadDataGrid(true, true);
            else if (action == "undo" || action == "redo")
                this.reloadDataGrid(true, false);
        }

        /// <summary>
        /// Any action other than "close" re-applies headers and resubscribes, since eventsOn first
        /// clears the old handlers.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            if (action == "close")
                return;

            localize();
            bindControls();
            eventsOn();
        }
        #endregion

        #region Menu functions

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
            this.reloadDataGrid(true, true);
            // ContextIdle priority makes the positioning wait until the dispatcher has processed
            // higher-priority work such as layout, so the rows exist when the current line is
            // selected.
            dgvLine.Dispatcher.Invoke(() =>
            {
                deferredPosition();
            }, DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Only the eventsOn subscriptions are dropped; the constructor's error handlers remain.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void deferredPosition()
        {
            // Selects the row whose gid matches the table's current line, placing the cursor on
            // the "line_name" column.
            DataGridViewUtils.PositionToActual2(ref dgvLine, vListData.table.ispDropLines.CurrentLineIdGid, "line_name");
        }

        // refresh the grid
        void reloadDataGrid(bool reset, bool bEvent = true)
        {
            // The selection handler is detached while ItemsSource is rebuilt so rebinding cannot
            // overwrite CurrentLineIdGid or fire weldLineChangedEx; both exit paths reattach it.
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;

            // With reset false the data and ItemsSource are kept and only the empty check and
            // visibility are redone; bEvent is passed through to read.
            if (reset)
                vListData.table.ispDropLines.read(bEvent);

            if (vListData.table.ispDropLines.isEmpty)
            {
                // An empty table collapses the whole page rather than showing an empty grid.
                this.Visibility = Visibility.Collapsed;
                dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
                return;
            }

            this.Visibility = Visibility.Visible;

            if (reset)
                dgvLine.ItemsSource = vListData.table.ispDropLines.dtLine.DefaultView;

            dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
        }

        //=============================================================================
        public void localize(string name = "")
        {
            // Also runs on every configuration change, so the id column follows showAllColumns
            // without reloading the grid.
            hdrLineName.Header = vListData.Lines.strSectionId;
            hdrQty.Header = vListData.Lines.strNumDupsHdr;
            hdrfabit.Header = "Fab";

            hdrId.Visibility = (config_vList.showAllColumns) ? Visibility.Visible : Visibility.Collapsed;

        }

        private void config_vList_configurationChangedEvent(string config)
        {
            this.localize();
        }

        public void bindControls()
        {
            
        }
        #endregion
        #region Database Event Functions

        /// <summary>
        /// The row entering edit becomes the current line, so the write in CellEditEnding and other
        /// views refer to the same gid.
        /// </summary>
        private void DgvLine_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            DataRowView currentRow = (System.Data.DataRowView)e.Row.Item;

            vListData.table.ispDropLines.CurrentLineIdGid = (string)currentRow["gid"];
        }

        private void DgvLine_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                DataRow row = ((System.Data.DataRowView)e.Row.Item).Row;
                if (row == null)
                    return;

                // Compares the exact runtime type name, so checkbox, template and derived columns
                // are left to the grid's default handling.
                if (e.Column.GetType().Name != "DataGridTextColumn")
                    return;

                // The binding path names the DataRow column the cell is bound to and is used as
                // the field name when writing.
                string sortmember = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

                // Despite its name, oldValue holds the text typed into the editor, while rowValue
                // is what the row currently stores.
                object oldValue = ((System.Windows.Controls.TextBox)e.EditingElement).Text;
                object rowValue = ((System.Data.DataRowView)e.Row.Item).Row[sortmember]; ;
                string gid = (string)row["gid"];


                row.BeginEdit();

                object newValue;
                // Writes only when validation passes and the text differs: stored "3" and typed
                // "3" changes nothing; typed "4" calls setLineFieldValue(gid, column, "4"),
                // cancels the edit if that returns false, and copies "4" into the row.
                if (ValidateCell.cellValidatePieces(row, sortmember, vListData.table.ispDropLines.TableName, (string)oldValue, out newValue))
                {
                    if (Convert.ToString(rowValue) != (string)oldValue)
                    {
                        e.Cancel = !vListData.table.ispDropLines.setLineFieldValue(gid, sortmember, oldValue);
                        row[sortmember] = oldValue;
                    }
                }

                row.EndEdit();
            }
            catch
            {
                // Any exception, including a failed cast of the editor or row, cancels the edit
                // instead of propagating.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Ignores changes that leave no current row or column, such as clearing the selection.
        /// </summary>
        private void DgvLine_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (((DataGrid)sender).CurrentItem == null)
                return;
            if (((DataGrid)sender).CurrentColumn == null)
                return;

            // Detached while running so selection changes caused by the notifications below do not
            // re-enter this handler.
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;

            DataRow row = ((System.Data.DataRowView)((DataGrid)sender).CurrentItem).Row;

            string sortmember = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();
            // Listeners run before CurrentLineIdGid is updated, so they still see the previously
            // selected line; the sort member is null when the column has no path.
            lineChangedChangedEvent?.Invoke(vListData.table.ispDropLines.TableName, sortmember);

            vListData.table.ispDropLines.CurrentLineIdGid = (string)row["gid"];

            vListData.table.ispDropLines.weldLineChangedEx("change", vListData.table.ispDropLines.TableName, vListData.table.ispDropLines.CurrentLineIdGid);

            dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
        }

        #endregion
        #region Button events

        /// <summary>
        /// A real click (non-null sender) duplicates the current line's piece outlets, while the
        /// keypad path passes null and inserts a new line piece instead.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (sender != null)
                    vListData.table.ispDropLines.duplicateLinePieceOutlets();
                else
                    vListData.table.ispDropLines.insertNewLinePiece();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revit, "frame weldLine.BtnAdd_MouseDown() ex:" + ex.Message);
            }
        }

        /// <summary>
        /// With no current item the cast or row access throws, and only a warning is logged.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRowView rowView = (DataRowView)dgvLine.CurrentItem;
                string gid = (string)rowView.Row["gid"];

                vListData.table.ispDropLines.delete(gid);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revit, "frame weldLine.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Zoom.to receives the clicked element itself.
            helpers.Zoom.to(sender);
        }

        private void BtnNextLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataView dataView = (DataView)dgvLine.ItemsSource;

                DataRow nextRow = null;

                // Walks the table's own row order from the end, remembering the last row seen
                // before the current gid, which is the row after it. Rows A,B,C,D with current B:
                // D, then C, then break at B, giving C. If the current line is last, the loop
                // breaks at once and nothing moves.
                for (int i = dataView.Table.Rows.Count - 1; i != 0; i--)
                {
                    DataRow row = dataView.Table.Rows[i];

                    string gid = (string)row["gid"];

                    if (gid == vListData.table.ispDropLines.CurrentLineIdGid)
                        break;

                    nextRow = row;
                }

                if (nextRow == null)
                    return;

                DataGridViewUtils.PositionToActual2(ref dgvLine, (string)nextRow["gid"], "line_name");
            }
            catch (Exception ex) { log.warn(log.eApp.revit, "frame weldLine.BtnNextLine_MouseDown() ex:" + ex.Message); }
        }

        /// <summary>
        /// Walks forward and keeps the row just before the current gid; rows A,B,C with current C
        /// give B, and a current first row leaves prevRow null so nothing moves. Order is the
        /// table's, not the grid's sort.
        /// </summary>
        private void BtnPrevLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataView dataView = (DataView)dgvLine.ItemsSource;

                DataRow prevRow = null;

                foreach (DataRow row in dataView.Table.Rows)
                {
                    string gid = (string)row["gid"];

                    if (gid == vListData.table.ispDropLines.CurrentLineIdGid)
                        break;

                    prevRow = row;
                }

                if (prevRow == null)
                    return;

                DataGridViewUtils.PositionToActual2(ref dgvLine, (string)prevRow["gid"], "line_name");
            }
            catch (Exception ex) { log.warn(log.eApp.revit, "frame weldLine.BtnPrevLine_MouseDown() ex:" + ex.Message); }
        }

        /// <summary>
        /// With no current grid item, focus returns to the current line; otherwise it moves to the
        /// pieces grid at the table's CurrentPieceGid in the "ispdrop_name" column.
        /// </summary>
        private void BtnChangeInput_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (dgvLine.CurrentItem == null)
            {
                DataGridViewUtils.PositionToActual2(ref dgvLine, vListData.table.ispDropLines.CurrentLineIdGid, "line_name");
            }
            else
            {
                DataGridViewUtils.PositionToActual2(ref frameISPDropPieces.DgvPieces, vListData.table.ispDropLines.CurrentPieceGid, "ispdrop_name");
            }
        }
        #endregion

        #region keypadmanager

        /// <summary>
        /// autoNext is always forced off, and keys already handled or without a keypad are ignored.
        /// </summary>
        private void KeyPadManager_keyPressEvent(string actionName, eSubCategoryType eType, KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
        {
            autoNext = false; //########################### auto next off

            if (keyHandled == true)
                return;

            if (keyPad == null)
                return;

            // Calls BtnAdd with a null sender, which takes the insertNewLinePiece branch.
            if ((eType == eSubCategoryType.FunctionKeys) && (keyPad.gid == "AddLine"))
            {
                this.dgvLine.Focus(); //prevents the new component from being added above the last line
                this.BtnAdd_MouseDown(null, null);
                keyHandled = true;
                return;
            }


            // keyHandled is already false here, so pipe keys and all other keys end unhandled and
            // are left to other listeners.
            switch (eType)
            {
                case eSubCategoryType.WeldPipe:
                case eSubCategoryType.ThreadPipe:
                    return;
            }

            keyHandled = false;
        }


        #endregion

        private void cbxChecked(object sender, RoutedEventArgs e)
        {
            // Climbs the visual tree to the checkbox's own DataGridRow, so the row actually
            // clicked is updated even when the grid's current item is another row; the current
            // item is only a fallback.
            DependencyObject obj = sender as DependencyObject;

            while (obj != null && !(obj is DataGridRow))
                obj = VisualTreeHelper.GetParent(obj);

            DataRowView cRow = obj != null
                ? (DataRowView)((DataGridRow)obj).Item
                : (DataRowView)dgvLine.CurrentItem;

            if (cRow == null)
                return;

            // The fabricate field is stored as the strings "1" and "0".
            string fabValue = (bool)((System.Windows.Controls.Primitives.ToggleButton)(sender)).IsChecked ? "1" : "0";

            vListData.table.ispDropLines.setLineFieldValue((string)cRow["gid"], "fabricate", fabValue);
        }


        private void cmEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Without a current column there is no field to bulk-change, so nothing opens.
                if (dgvLine.CurrentColumn == null)
                    return;

                string sortMemberPath = dgvLine.CurrentColumn.SortMemberPath;

                DataRow row = ((DataRowView)dgvLine.CurrentCell.Item).Row;
                // Opens the bulk-change wizard page with the current cell's row, its column path
                // and this table's name.
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(row, sortMemberPath, "", vListData.table.ispDropLines.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.revit, "cmEdit_Click error:" + ex.Message, true);
            }
        }

        private void cmMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Requires a current column like cmEdit, although only the row is passed on.
                if (dgvLine.CurrentColumn == null)
                    return;

                DataRow row = ((DataRowView)dgvLine.CurrentCell.Item).Row;
                // Opens the move wizard with the row, ispDropLines as source table and threadLines
                // as target table.
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(row, vListData.table.ispDropLines.TableName, vListData.table.threadLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.revit, "cmMove_Click error:" + ex.Message, true);
            }
        }

    }
}
