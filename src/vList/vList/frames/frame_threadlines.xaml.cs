/*
 * WPF page that shows the thread lines table in a data grid, lets the user edit, add, delete and
 * step through lines, and keeps the grid in step with the shared line data. Page_Loaded and
 * project changes subscribe the handlers through eventsOn, and Page_Unloaded removes them through
 * eventsOff. Grid selection writes the chosen row's gid into table.threadLines.CurrentLineIdGid
 * and raises change notices; data events coming back from the line store, utility actions and the
 * keypad reload the grid and reposition it by gid. Selection handling is held off during reloads
 * so that rebinding the grid does not report a user selection.
 */
#define RELEASE_V3
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using BelsaVia;
using ZenbeRel;
using configNameSpace;
using vList.helpers;
using vList.Managers;
using vList.tabs;
using vListData;
using vListWizard;

namespace vList.frames
{
    public partial class frameThreadLines : Page
    {
        /// <summary>
        /// Raised on every selection change with the table name and the sort member path of the
        /// current column; the row argument is left at its null default here.
        /// </summary>
        public delegate void lineChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);
        /// <summary>
        /// Static, so it is shared by every instance of the page and by all subscribers.
        /// </summary>
        public static event lineChangedEventDelegate lineChangedChangedEvent;

        #region constructors

        /// <summary>
        /// Set while the "typical" utility action rebinds the grid, so DgvLine_SelectedCellsChanged
        /// returns at once instead of writing the current gid back.
        /// </summary>
        private bool DgvLine_SelectedCellsChanged_Ignore = false;


        public frameThreadLines()
        {
            // DataContext is set to the page itself so the XAML bindings resolve against this
            // instance.
            InitializeComponent();
            DataContext = this;

            // These static events are subscribed here and not in eventsOn, so they stay attached
            // while the page is unloaded.
            frame_Messages.showMeError += Frame_Messages_showMeError;
            frame_Fabrication.showMeError += Frame_Messages_showMeError;
            frameLineNames.showMeListedLine += Frame_Messages_showMeNew;
            ReNumber.showMeError += Frame_Messages_showMeError;
        }
        #endregion


        #region events
        private void eventsOn()
        {
            // Removes everything first, so calling this again from Page_Loaded and from a project
            // change does not attach a handler twice.
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            dgvLine.CellEditEnding += DgvLine_CellEditEnding;
            dgvLine.BeginningEdit += DgvLine_BeginningEdit;
            dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            vListData.Lines.LineChanged += WeldLines_selectedLineIdChangedEvent;
            KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;
            KeyPadManager.functionKeyEvent += KeyPadManager_functionKeyEvent;
            ComponentKeyPad.componentKeyPadChangedEvent += ComponentKeyPad_componentKeyPadChangedEvent;
            UtilityFunctions.events += UtilityFunctions_events;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            dgvLine.CellEditEnding -= DgvLine_CellEditEnding;
            dgvLine.BeginningEdit -= DgvLine_BeginningEdit;
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            vListData.Lines.LineChanged -= WeldLines_selectedLineIdChangedEvent;
            KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;
            KeyPadManager.functionKeyEvent -= KeyPadManager_functionKeyEvent;
            ComponentKeyPad.componentKeyPadChangedEvent -= ComponentKeyPad_componentKeyPadChangedEvent;
            UtilityFunctions.events -= UtilityFunctions_events;
        }

        private void KeyPadManager_functionKeyEvent(string actionName, ref bool keyHandled)
        {
            // Keyboard shortcuts reuse the button handlers with a null sender, so they run the
            // same navigation code as a click.
            if (actionName == "shift+down")
            {
                BtnNextLine_MouseDown(null, null);
                keyHandled = true;
            }
            else if (actionName == "shift+up")
            {
                BtnPrevLine_MouseDown(null, null);
                keyHandled = true;
            }
            else if (actionName == "shift+left" || actionName == "shift+right")
            {
                BtnChangeInput_MouseDown(null, null);
                keyHandled = true;
            }
            else
            {
                keyHandled = false;
            }
        }

        private void Frame_Messages_showMeError(string action, string tableName, string lineName, string gid)
        {
            // Only reacts to messages about the thread pieces table; it selects tab index 2 and
            // makes the given gid the current line.
            if (tableName == table.threadPieces.TableName)
            {
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 2;
                table.threadLines.CurrentLineIdGid = gid;
            }
        }

        private void Frame_Messages_showMeNew(string action, string tableName, string lineName, string gid)
        {
            if (tableName == table.threadLines.TableName)
            {
                // Tab 0 is selected first so that setting tab 2 is a change of selection even when
                // tab 2 is already showing.
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 0;
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 2;
                DataGridViewUtils.PositionToActual2(ref dgvLine, gid, "line_name");
            }
        }


        private void DgvLine_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            DataRowView row = (DataRowView)e.Row.Item;
            // Makes the row being edited the current line before the edit commits, so later store
            // calls work on that gid.
            table.threadLines.CurrentLineIdGid = (string)row["gid"];
        }

        private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType)
        {
            bindControls();
            // Every keypad change rebinds the controls, but only a "create" re-reads the grid;
            // that re-read passes false so the read raises no event.
            if (actionName == "create")
            {
                reloadDataGrid(true, false);
            }
        }

        private void WeldLines_selectedLineIdChangedEvent(string action, string tableName, string gid)
        {
            // Matching uses ordinal, case-sensitive Contains, so "revitNameChange" is not caught
            // by the lowercase "change" branch and gets its own full reload.
            if (action.Contains("insert"))
            {
                // ItemsSource is cleared before the reload so the grid is rebound to the fresh
                // view.
                dgvLine.ItemsSource = null;
                reloadDataGrid(true, true);
                string newGid = gid;
                // Positioning is queued at Loaded priority so it runs after the grid has built
                // rows for the new data; the gid is copied into a local for the queued lambda.
                Dispatcher.BeginInvoke(new Action(() => DataGridViewUtils.PositionToActual2(ref dgvLine, newGid, "line_name")), DispatcherPriority.Loaded);
            }
            else if (action.Contains("duplicate") || action.Contains("delete"))
            {
                dgvLine.ItemsSource = null;
                reloadDataGrid(true, true);
                DataGridViewUtils.PositionToActual2(ref dgvLine, gid, "line_name");
            }
            else if (action.Contains("change")) { }
            else if (action.Contains("revitNameChange"))
            {
                reloadDataGrid(true, true);
            }
            else
            {
                // Any other action refreshes visibility only; with reset false the table is
                // neither re-read nor rebound.
                reloadDataGrid(false, true);
            }
        }

        private void UtilityFunctions_events(string action)
        {
            // A "typical" action clears the current line and rebinds directly, using the ignore
            // flag instead of detaching the selection handler.
            if (action == "typical")
            {
                DgvLine_SelectedCellsChanged_Ignore = true;
                table.threadLines.CurrentLineIdGid = "";
                table.threadLines.read(true);
                dgvLine.ItemsSource = table.threadLines.dtLine.DefaultView;
                DgvLine_SelectedCellsChanged_Ignore = false;
            }
            else if (action == "bulkdelete" || action == "bulkchange")
            {
                reloadDataGrid(true, true);
            }
            else if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose" || action == "autosplit" || action == "MoveGG")
            {
                // These actions re-read the data without letting the read raise its event.
                reloadDataGrid(true, false);
            }
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Nothing is rebuilt for a project close; other actions relocalize and resubscribe.
            if (action == "close") return;
            localize();
            bindControls();
            eventsOn();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
            reloadDataGrid(true, true);
            // Positioning waits until Input priority, after the grid has loaded, so the row for
            // the current gid exists when it is selected.
            dgvLine.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(deferredPosition));
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void deferredPosition()
        {
            // Selects the row whose gid is the stored current line, using the "line_name" column
            // for the cell.
            DataGridViewUtils.PositionToActual2(ref dgvLine, table.threadLines.CurrentLineIdGid, "line_name");
        }

        private void reloadDataGrid(bool reset, bool bEvent = true)
        {
            // The selection handler is detached so that rebinding ItemsSource does not fire it and
            // change the current line; it is reattached on both return paths.
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            if (reset) table.threadLines.read(bEvent);
            // An empty table collapses the whole page instead of showing an empty grid, and the
            // grid keeps its previous binding.
            if (table.threadLines.isEmpty)
            {
                Visibility = Visibility.Collapsed;
                dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
                return;
            }
            Visibility = Visibility.Visible;
            if (reset) dgvLine.ItemsSource = table.threadLines.dtLine.DefaultView;
            dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
        }

        public void localize(string name = "")
        {
            hdrLineName.Header = Lines.strSectionId;
            hdrQty.Header = Lines.strNumDupsHdr;
            // The id column is shown only when the configuration asks for all columns, so a
            // configuration change calls this method again.
            hdrId.Visibility = config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        public void bindControls()
        {

        }
        private void DgvLine_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                //if not done this way the editingElement and row strucutre does not get updated 
                DataRow row = ((DataRowView)e.Row.Item).Row;
                if (row == null) return;
                // The check is an exact type-name match, so only plain text columns are handled
                // and subclasses of DataGridTextColumn are skipped.
                if (e.Column.GetType().Name != "DataGridTextColumn") return;

                // The row field to update is taken from the column's binding path.
                string fieldName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                // This holds the text just typed into the editing TextBox, while currentValue
                // below holds the value still stored in the row.
                object orgingalValue = ((TextBox)e.EditingElement).Text;
                object currentValue = ((DataRowView)e.Row.Item).Row[fieldName];

                string gid = (string)row["gid"];

                // If validation fails, the edit is cancelled and the row is left as it was. EndEdit
                // still runs so the row leaves edit mode.
                row.BeginEdit();

                if (ValidateCell.cellValidatePieces(row, fieldName, table.threadLines.TableName, (string)orgingalValue, out _))
                {
                    // Unchanged text is not sent to the store, so re-committing the same value
                    // costs nothing.
                    if (Convert.ToString(currentValue) != (string)orgingalValue)
                    {
                        // The edit is cancelled when the store rejects the value. Otherwise the
                        // row is updated so the grid shows the new text.
                        e.Cancel = !table.threadLines.setLineFieldValue(gid, fieldName, orgingalValue);
                        if (!e.Cancel)
                            row[fieldName] = orgingalValue;
                    }
                }
                else
                    e.Cancel = true;

                row.EndEdit();
            }
            catch
            {
                // Any exception during the commit, such as a failed cast of the editing element,
                // cancels the edit instead of reaching the grid.
                e.Cancel = true;
            }
        }

        private void DgvLine_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Selection events with no current cell are ignored, and this also happens while the
            // grid is being cleared or rebound.
            if (((DataGrid)sender).CurrentItem == null) return;
            if (((DataGrid)sender).CurrentColumn == null) return;
            if (DgvLine_SelectedCellsChanged_Ignore) return;

            // The handler detaches itself while it raises events, so selection changes caused by
            // listeners do not run it again.
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
            DataRow row = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
            string sortMemberPath = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();
            lineChangedChangedEvent?.Invoke(table.threadLines.TableName, sortMemberPath);

            table.threadLines.CurrentLineIdGid = (string)row["gid"];
            // The new current gid is announced to the line store as a "change" action.
            table.threadLines.weldLineChangedEx("change", table.threadLines.TableName, table.threadLines.CurrentLineIdGid);
            dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
        }

        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A real click passes a sender and duplicates the current line's pieces and
                // outlets; keyboard and keypad calls pass null and insert a new line instead.
                if (sender != null)
                {
                    table.threadLines.duplicateLinePieceOutlets();
                }
                else                    //from keypad
                {
                    table.threadLines.insertNewLinePiece();
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList_Gui, $"frame weldLine.BtnAdd_MouseDown() ex:{ex.Message}");
            }
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // With no current row the cast yields null and reading Row throws; the exception
                // is logged and nothing is deleted.
                string gid = (string)((DataRowView)dgvLine.CurrentItem).Row["gid"];
                table.threadLines.delete(gid);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList_Gui, $"frame weldLine.BtnDelete_MouseDown() ex:{ex.Message}");
            }
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Zoom.to receives the clicked element itself.
            Zoom.to(sender);
        }


        private void BtnNextLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataView data = (DataView)dgvLine.ItemsSource;
                DataRow prevRow = null;
                // Walks the displayed rows from last to first, remembering the row seen before the match,
                // which is the row after the current one. With rows A, B, C and B current, it
                // moves to C. If the current line is last, nothing moves.
                for (int i = data.Count - 1; i != 0; --i)
                {
                    DataRow row = data[i].Row;
                    if ((string)row["gid"] == table.threadLines.CurrentLineIdGid) break;
                    prevRow = row;
                }
                if (prevRow == null) return;
                DataGridViewUtils.PositionToActual2(ref dgvLine, (string)prevRow["gid"], "line_name");
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList_Gui, $"frame weldLine.BtnNextLine_MouseDown() ex:{ex.Message}");
            }
        }

        private void BtnPrevLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataView data = (DataView)dgvLine.ItemsSource;
                DataRow prevRow = null;
                // Walks the rows from first to last, keeping the last row seen before the current
                // gid, which is the row above it. With rows A, B, C and C current, it moves to B;
                // if A is current, nothing moves. If the gid is not found at all, the walk ends on
                // the last row.
                foreach (DataRowView rowView in data)
                {
                    DataRow row = rowView.Row;
                    if ((string)row["gid"] == table.threadLines.CurrentLineIdGid) break;
                    prevRow = row;
                }
                if (prevRow == null) return;
                DataGridViewUtils.PositionToActual2(ref dgvLine, (string)prevRow["gid"], "line_name");
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList_Gui, $"frame weldLine.BtnPrevLine_MouseDown() ex:{ex.Message}");
            }
        }

        /// <summary>
        /// Toggles focus between grids: with no current line row it positions this grid on the
        /// current line, otherwise it jumps to the current piece in the pieces grid by "pipe_name".
        /// </summary>
        private void BtnChangeInput_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(dgvLine.CurrentItem == null)
            {
                DataGridViewUtils.PositionToActual2(ref dgvLine, table.threadLines.CurrentLineIdGid, "line_name");
                return;
            }

            DataGridViewUtils.PositionToActual2(ref frameThreadPieces.DgvPieces, table.threadLines.CurrentPieceGid, "pipe_name");
        }

        private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
        {
            // autoNext is always cleared, and a key already handled or arriving with no keypad is
            // left alone.
            autoNext = false;
            if (keyHandled || keyPad == null) return;

            switch (eType)
            {
                case SubCategory.eSubCategoryType.FunctionKeys:
                    // The AddLine function key focuses the grid and goes through BtnAdd_MouseDown
                    // with a null sender, so it inserts a new line instead of duplicating one.
                    if (keyPad.gid == "AddLine")
                    {
                        dgvLine.Focus();
                        BtnAdd_MouseDown(null, null);
                        keyHandled = true;
                        return;
                    }
                    break;

                // Pipe keypads fall through without setting keyHandled, which is already false
                // here because handled keys returned earlier.
                case SubCategory.eSubCategoryType.WeldPipe:
                    break;                  //ignore

                case SubCategory.eSubCategoryType.ThreadPipe:
                    break;
                default:
                    keyHandled = false;
                    break;
            }
        }

        private void cmEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvLine.CurrentColumn == null) return;
                // The column under the cursor is passed to the bulk change wizard as the field to
                // change.
                string columnName = dgvLine.CurrentColumn.SortMemberPath;

                DataRow row = ((DataRowView)dgvLine.CurrentCell.Item).Row;
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo(row, columnName, "", table.threadLines.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList_Gui, "cmEdit_Click error:" + ex.Message, true);
            }
        }

        private void cmMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvLine.CurrentColumn == null) return;
                DataRow row = ((DataRowView)dgvLine.CurrentCell.Item).Row;
                // Opens the move wizard for the current row with the weld lines table as the
                // target.
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(row, table.threadLines.TableName, table.weldLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList_Gui, "cmMove_Click error:" + ex.Message, true);
            }
        }

        private void cmMoveToIsp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvLine.CurrentColumn == null) return;
                DataRow row = ((DataRowView)dgvLine.CurrentCell.Item).Row;
                // Same move wizard as cmMove_Click, with the ISP drop lines table as the target.
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(row, table.threadLines.TableName, table.ispDropLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList_Gui, "cmMoveToIsp_Click error:" + ex.Message, true);
            }
        }


        #endregion
    }
}
