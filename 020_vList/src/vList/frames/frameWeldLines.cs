/*
 * Shows the weld lines table in a WPF DataGrid page and keeps it in step with the shared weldLines
 * data and with a set of static application events. While the page is loaded, eventsOn subscribes
 * handlers for project, configuration, line, component, keypad and utility events, and eventsOff
 * removes them on unload. Many of these handlers end in reloadDataGrid, which rereads weldLines
 * when asked and rebinds the grid to dtLine.DefaultView. Selecting a cell records the current line
 * gid in weldLines and raises a "change" notification. Cell edits and keypad pipe keys write
 * values through weldLines.setLineFieldValue, and navigation keys move the grid with
 * DataGridViewUtils.PositionToActual2, keyed by gid.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vListData;
using vListData.table;
using BelsaVia;
using ZenbeRel;
using static vList.Managers.KeyPadManager;
using vList.Managers;
using static vListData.Lines.items;

namespace vList.frames
{
    public partial class frameWeldLines : Page
    {
        /// <summary>
        /// Signature of the static notification raised when a cell is selected: the table name and
        /// the selected column's sort member path; the row argument defaults to null and is not
        /// passed by this page.
        /// </summary>
        public delegate void lineChangedEventDelegate(string table,string sortMemberPath,System.Data.DataRowView dataRow=null);
        public static event lineChangedEventDelegate lineChangedChangedEvent;
        /// <summary>
        /// Row picked in the grid and used by the keypad handler; every reload resets it to null,
        /// so the keypad handler falls back to searching by CurrentLineIdGid.
        /// </summary>
        private System.Data.DataRow currentRow = null;

        public frameWeldLines()
        {
            InitializeComponent();

            // Lets XAML bindings resolve against the page's own members.
            this.DataContext = this;
            // These four subscriptions are made once, here, rather than in eventsOn, so eventsOff
            // does not remove them and they stay active after the page unloads.
            tabs.frame_Messages.showMeError += new tabs.frame_Messages.showMeErrorDelegate(Frame_Messages_showMeError);
            frameLineNames.showMeListedLine += new frameLineNames.showMeListedLineDelegate(Frame_Messages_ShoeMeNew);
            tabs.frame_Fabrication.showMeError += new tabs.frame_Fabrication.showMeErrorDelegate(Frame_Messages_showMeError);
            vListData.ReNumber.showMeError += new vListData.ReNumber.showMeErrorDelegate(Frame_Messages_showMeError);
        }

        #region event handling
        private void eventsOn()
        {
            // Unsubscribing first means repeated calls (Page_Loaded and every project change)
            // never leave a handler attached twice.
            eventsOff();

            res.localizationEvent +=new res.localizationEventDelegate(localize);
            vList.helpers.fileManager.projectChangedEvent +=new vList.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            this.dgvLine.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(this.DgvLine_CellEditEnding);
            this.dgvLine.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(this.DgvLine_BeginningEdit);
            this.dgvLine.SelectedCellsChanged += new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged);
            configNameSpace.config_vList.configurationChangedEvent += new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
            Lines.LineChanged +=new Lines.weldLineChangedEventDelegate(WeldLines_selectedLineIdChangedEvent);
            vList.Managers.KeyPadManager.keyPressEvent +=new vList.Managers.KeyPadManager.keyPressEventDelegate(KeyPadManager_keyPressEvent);
            vList.Managers.KeyPadManager.functionKeyEvent +=new vList.Managers.KeyPadManager.functionKeyEventDelegate(KeyPadManager_functionKeyEvent);
            ComponentKeyPad.componentKeyPadChangedEvent +=new ComponentKeyPad.componentKeyPadChangedEventChangedEventDelegate(ComponentKeyPad_componentKeyPadChangedEvent);
            Components.componentChangedEvent +=new Components.componentChangedEventChangedEventDelegate(Components_componentChangedEvent);
            UtilityFunctions.events +=new UtilityFunctions.utilityFunctionsDelegate(UtilityFunctions_events);
            vListReports.reports.common.data.MechTee.events +=new vListReports.reports.common.data.MechTee.mechTeeDelegate(UtilityFunctions_events);
        }
        private void eventsOff()
        {
            // Removing with a new delegate instance works because delegate equality compares
            // target and method, so it matches the instance added in eventsOn.
            res.localizationEvent -= new res.localizationEventDelegate(localize);
            vList.helpers.fileManager.projectChangedEvent -= new vList.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            this.dgvLine.CellEditEnding -= new EventHandler<DataGridCellEditEndingEventArgs>(this.DgvLine_CellEditEnding);
            this.dgvLine.BeginningEdit -= new EventHandler<DataGridBeginningEditEventArgs>(this.DgvLine_BeginningEdit);
            this.dgvLine.SelectedCellsChanged -= new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged); this.dgvLine.SelectedCellsChanged -= new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged);
            configNameSpace.config_vList.configurationChangedEvent -= new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
            Lines.LineChanged -= new Lines.weldLineChangedEventDelegate(WeldLines_selectedLineIdChangedEvent);
            vList.Managers.KeyPadManager.keyPressEvent -= new vList.Managers.KeyPadManager.keyPressEventDelegate(KeyPadManager_keyPressEvent);
            vList.Managers.KeyPadManager.functionKeyEvent -= new vList.Managers.KeyPadManager.functionKeyEventDelegate(KeyPadManager_functionKeyEvent);
            ComponentKeyPad.componentKeyPadChangedEvent -= new ComponentKeyPad.componentKeyPadChangedEventChangedEventDelegate(ComponentKeyPad_componentKeyPadChangedEvent);
            Components.componentChangedEvent -= new Components.componentChangedEventChangedEventDelegate(Components_componentChangedEvent);
            UtilityFunctions.events -= new UtilityFunctions.utilityFunctionsDelegate(UtilityFunctions_events);
            vListReports.reports.common.data.MechTee.events -= new vListReports.reports.common.data.MechTee.mechTeeDelegate(UtilityFunctions_events);
        }

        private void UtilityFunctions_events(string action)
        {
            // Both branches do the same thing: reread the lines without raising the line event.
            // Any other action string is ignored.
            if (action == "bulkdelete" || action == "bulkchange"|| action=="typical")
            {
                reloadDataGrid(true,false);
                return;
            }
            else if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose" || action == "autosplit"|| action=="MechTee"|| action=="MoveGG")
            {
                reloadDataGrid(true,false);
                return ;
            }
        }

        private void KeyPadManager_functionKeyEvent(string actionName, ref bool keyHandled)
        {
            // Keys not listed are reported as unhandled so other listeners can act on them; the
            // button handlers are called with null arguments, which they do not use.
            switch (actionName)
            {
                case "shift+down":
                    BtnNextLine_MouseDown(null, null);
                    keyHandled = true;
                    break;
                case "shift+up":
                    BtnPrevLine_MouseDown(null, null);
                    keyHandled = true;
                    break;
                case "shift+left":
                case "shift+right":
                    BtnChangeInput_MouseDown(null, null);
                    keyHandled = true;
                    break;
                default:
                    keyHandled = false;
                    break;
            }
        }
        private void BtnNextLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The grid's source is the DefaultView set in reloadDataGrid, so the cast relies
                // on that binding.
                var dv = (System.Data.DataView)dgvLine.ItemsSource;
                System.Data.DataRow row0 = null;

                // Walks backward and remembers each row until it reaches the current line, so row0
                // ends on the row just after it. Example with rows A,B,C,D and B current: D, then
                // C are remembered, B breaks, and C is selected; with D current, nothing is
                // remembered and nothing moves.
                for (int i = dv.Count-1; i != 0; i--)
                {
                    var r = dv[i].Row;
                    if ((string)r["gid"] == weldLines.CurrentLineIdGid)
                        break;
                    row0 = r;
                }
                if (row0 == null)
                    return;
                DataGridViewUtils.PositionToActual2(ref dgvLine,(string)row0["gid"], "line_name");
            }
            catch(Exception ex)
            {
                log.warn(log.eApp.vListRevit, "frame weldLine.BtnNextLine_MouseDown() ex:" + ex.Message);
            }
    }

        private void BtnPrevLine_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var dv = (System.Data.DataView)dgvLine.ItemsSource;
                System.Data.DataRow row0 = null;
                // Walks forward and remembers each row until the current line is reached, so row0
                // is the row just before it; when the first row is current, row0 stays null and
                // the position is unchanged.
                foreach (System.Data.DataRow r in dv.Cast<System.Data.DataRowView>().Select(v => v.Row))
                {
                    if ((string)r["gid"] == weldLines.CurrentLineIdGid)
                        break;
                    row0 = r;
                }
                if (row0 == null)
                    return;
                DataGridViewUtils.PositionToActual2(ref dgvLine, (string)row0["gid"], "line_name");
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListRevit, "frame weldLine.BtnPrevLine_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnChangeInput_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // if current focus on the line, move to the 1st piece.
            if (dgvLine.CurrentItem == null)
            {
                // With no current item in the line grid, focus is put back on the current line
                // instead of switching grids.
                DataGridViewUtils.PositionToActual2(ref this.dgvLine,weldLines.CurrentLineIdGid, "line_name");
                return;
            }

            // Otherwise input moves to the shared pieces grid, positioned on the current piece gid
            // in its pipe_name column.
            DataGridViewUtils.PositionToActual2(ref frameWeldPieces.DgvPieces,weldLines.CurrentPieceGid, "pipe_name");
        }

        private void Frame_Messages_showMeError(string action, string tableName, string lineName, string gid)
        {
            // Only messages about the outlet table are handled here; they switch to the second
            // main tab and make the reported gid the current line.
            if(tableName==weldOutlet.TableName)
            {
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex=1;           
                weldLines.CurrentLineIdGid = gid;                
            }
        }

        private void Frame_Messages_ShoeMeNew(string action, string tableName, string lineName, string gid)
        {
            if(tableName==weldLines.TableName)
            {
                // Selecting tab 0 and then tab 1 makes the selection actually change, even when
                // tab 1 was already showing, before the grid is moved to the requested line.
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 0;
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 1;
                BelsaVia.DataGridViewUtils.PositionToActual2(ref dgvLine, gid, "line_name");
            }
        }

        private void Components_componentChangedEvent(string actionName, string gid)
        {
            reloadDataGrid(true,false);
        }
        private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType)
        {
            // Grid reload happens only for "create"; other keypad changes only rebind controls.
            bindControls();      
            if (actionName == "create")
                reloadDataGrid(true,false);
        }

        private void WeldLines_selectedLineIdChangedEvent(string action,string tableName, string gid)
        {
            // Checks are substring matches taken in order, so an action containing "insert" wins
            // over any later keyword.
            if (action.Contains("insert"))
            {
                // Clearing ItemsSource first forces the grid to rebuild its rows from the freshly
                // read table.
                dgvLine.ItemsSource = null;
                reloadDataGrid(true);
                string newGid = gid;
                // Positioning is queued at Loaded priority so it runs after the grid has generated
                // rows for the new source; positioning at once could miss the inserted row.
                dgvLine.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
                {
                    DataGridViewUtils.PositionToActual2(ref dgvLine,newGid,"line_name");                
                }));

            }
            else if (action.Contains("duplicate") || action.Contains("delete"))
            {
                // After a duplicate or delete the table is reread without raising the line event
                // again, then the grid moves to the gid that came with the event.
                dgvLine.ItemsSource = null;
                reloadDataGrid(true,false);
                DataGridViewUtils.PositionToActual2(ref dgvLine, gid, "line_name");
                return;
            }
            else if (action.Contains("change"))
            {
            }
            else if (action.Contains("revitNameChange"))
            {
                // Rereads and raises the line event, so listeners see the renamed data.
                reloadDataGrid(true);
            }
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A project close needs no work here; any other action clears the grid and
            // re-subscribes, and the grid is filled later by a reload or Page_Loaded.
            if (action == "close")
                return;
            this.dgvLine.ItemsSource = null;
            localize();
            bindControls();                        
            eventsOn();
        }
        #endregion


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The wait cursor set here is cleared in deferredPosition once queued work has run.
            res.waitCursor();
            localize();
            bindControls();
            eventsOn();            
            // Reloads when there is no data or the grid has no source; otherwise the existing data
            // is kept and a "read" notification for the current line tells listeners about it.
            if ( weldLines.dtLine==null || weldLines.dtLine.Rows.Count==0 || this.dgvLine.ItemsSource == null)
                reloadDataGrid(true);
            else
            {
                weldLines.weldLineChangedEx("read", weldLines.TableName, weldLines.CurrentLineIdGid);
            }
           // Input priority is below Loaded and Render, so the cursor is restored only after the
           // page's layout and rendering work has been processed.
           this.dgvLine.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
            {
                deferredPosition();
            }));

        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The static events would otherwise keep calling into this page after it leaves the
            // view.
            eventsOff();
        }

        public void deferredPosition()
        {
                res.normalCursor(false);
        }

        #region methods
        /// <summary>
        /// reset true forces weldLines.read; bEvent is passed to read and controls whether that
        /// read raises its own change notification.
        /// </summary>
        private void reloadDataGrid(bool reset,bool bEvent=true)
        {
            // The selection handler is detached while ItemsSource changes so the rebind cannot
            // re-enter DgvLine_SelectedCellsChanged, which itself calls this method; both exit
            // paths attach it again.
            dgvLine.SelectedCellsChanged -= new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged); dgvLine.SelectedCellsChanged -= new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged);
            if (reset || weldLines.isEmpty)
                weldLines.read(bEvent);
            currentRow = null;
            // An empty table collapses the whole page instead of showing an empty grid.
            if (weldLines.isEmpty)
            {
                Visibility = Visibility.Collapsed;
                dgvLine.SelectedCellsChanged += new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged);
                return;
            }
            Visibility = Visibility.Visible;            
            this.dgvLine.ItemsSource = weldLines.dtLine.DefaultView;
            dgvLine.SelectedCellsChanged += new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged);
        }

        public void localize(string name="")
        {
            hdrLineName.Header = Lines.strSectionId;
            hdrQty.Header = Lines.strNumDupsHdr;
            // The id column is shown only when the configuration asks for all columns; the name
            // argument is not used.
            hdrId.Visibility = configNameSpace.config_vList.showAllColumns == true ? Visibility.Visible : Visibility.Collapsed;
        }
        private void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        #endregion methods

        #region Form events       
        public void bindControls()
        { 
        }

        private void DgvLine_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {          
            // Editing a row makes it the current line before any value is committed.
            var dataRowView = (System.Data.DataRowView)e.Row.Item;
            weldLines.CurrentLineIdGid = (string)dataRowView["gid"];
        }
        private void DgvLine_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                var dr = ((System.Data.DataRowView)e.Row.Item).Row;
                if (dr == null)
                    return;
                weldLines.CurrentLineIdGid = (string)dr["gid"];
                // Only text columns are handled; their bound path names the data field and the
                // editing TextBox holds the new value.
                if (e.Column.GetType().Name != "DataGridTextColumn")
                    return;
                string fieldName = ((System.Windows.Data.Binding)((DataGridTextColumn)e.Column).Binding).Path.Path;
                Object NewValue = ((System.Windows.Controls.TextBox)e.EditingElement).Text;
                Object OldValue = ((System.Data.DataRowView)e.Row.Item).Row[fieldName];
                string gid = (string)dr["gid"];
                // The row edit brackets validation and write, so a change to the row is committed
                // together at EndEdit.
                dr.BeginEdit();
                // Validation runs first; when it passes and the value differs, it is stored
                // through weldLines, and a false result from the store cancels the grid edit so
                // the cell keeps its old value.
                if (ValidateCell.cellValidatePieces(dr,fieldName, weldLines.TableName, (string)NewValue, out _))
                    if (OldValue != NewValue)
                    {
                        e.Cancel = !weldLines.setLineFieldValue(gid, fieldName, NewValue);
                        if (!e.Cancel)
                            dr[fieldName] = NewValue;
                }
                dr.EndEdit();
            }
            catch
            {
                // Any failure while reading or storing the edit cancels it rather than leaving a
                // half-applied value.
                e.Cancel = true;
            }

        }

        private void DgvLine_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            currentRow = null;
            // Without both a current item and a current column there is no cell to report, and
            // currentRow stays null.
            if (((DataGrid)sender).CurrentItem == null)
                return;
            if (((DataGrid)sender).CurrentColumn == null)
                return;
            // Detached here because the reload at the end of this handler reattaches it; changing
            // ItemsSource while attached would fire this handler again.
            dgvLine.SelectedCellsChanged -= new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged); dgvLine.SelectedCellsChanged -= new SelectedCellsChangedEventHandler(this.DgvLine_SelectedCellsChanged);
            var dataRow = ((System.Data.DataRowView)((DataGrid)sender).CurrentItem).Row;
            currentRow = dataRow;
            string sortMemberPath = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();
            // Listeners get the table name and the selected column's sort member path.
            lineChangedChangedEvent?.Invoke(weldLines.TableName, sortMemberPath);
            weldLines.CurrentLineIdGid = (string)dataRow["gid"];
            weldLines.weldLineChangedEx("change", weldLines.TableName, weldLines.CurrentLineIdGid);
            // reset is false, so the table is reread only when empty, but the grid is rebound and
            // currentRow cleared.
            reloadDataGrid(false);
        }

        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The sender tells the two paths apart: a real button click duplicates the current
                // line with its pieces and outlets, while the keypad AddLine key calls with null
                // and inserts a new line.
                if (sender != null)
                    weldLines.duplicateLinePieceOutlets();
                else
                    weldLines.insertNewLinePiece();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListRevit, "frame weldLine.BtnAdd_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {                
                // With no current item the cast yields null and reading Row throws, so that case
                // ends in the warning log and nothing is deleted.
                var gid = (string)((System.Data.DataRowView)dgvLine.CurrentItem).Row["gid"];
                weldLines.delete(gid);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListRevit, "frame weldLine.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            helpers.Zoom.to(sender);
        }

 
        private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
        {
            // A key already handled by another listener, or one with no keypad, is left alone.
            if (keyHandled || keyPad==null)
                return;
            // autoNext stays false unless a pipe type is applied below.
            autoNext = false;
            // allow a "AddLine" key
            if (eType == SubCategory.eSubCategoryType.FunctionKeys && keyPad.gid == "AddLine")
            {
                this.dgvLine.Focus();
                BtnAdd_MouseDown(null, null);
                keyHandled = true;
                return;
            }

            // Only weld pipe keys change a line; anything else is reported as unhandled.
            if (eType != SubCategory.eSubCategoryType.WeldPipe && eType != SubCategory.eSubCategoryType.WeldPipe)
            {
                keyHandled = false;
                return;
            }

            var columnName = "pipe_type_gid";
            System.Data.DataRow dr = null;
            try 
            { 
                dr = currentRow; 
            } 
            catch 
            {
                System.Diagnostics.Debug.WriteLine("exception!");
            }
            // When no row was remembered, the row whose gid matches the current line is taken from
            // the underlying table.
            if (dr == null)
            {
                foreach (System.Data.DataRow r in ((System.Data.DataView)dgvLine.ItemsSource).Table.Rows)
                {
                    if ((string)r["gid"] == weldLines.CurrentLineIdGid)
                    {
                        dr = r;
                        break;
                    }
                }
            }


            if (dr != null)
            {
                // Both the display name and the type gid are written together inside one row edit,
                // so the grid shows the keypad's description alongside its gid.
                dr.BeginEdit();

                var OldValue = (string)dr[columnName];
                string gid = (string)dr["gid"];
                string newGid = keyPad.gid;
                string newTag = keyPad.desc;

                if (OldValue != newGid)
                {
                    weldLines.setLineFieldValue(gid, columnName, newGid);
                    dr["pipe_name"] = newTag;
                    dr[columnName] = newGid;
                }
                dr.EndEdit();
                // autoNext tells the keypad manager it may advance after a successful pipe type
                // assignment; when no row is found, keyHandled stays false.
                keyHandled = true;
                autoNext = true;
                currentRow = dr;
            }
        }
        #endregion Form events

        #region contextMenus
        private void cmEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvLine.CurrentColumn == null)
                    return;
                // The column's sort member path names the field to be changed in the bulk change
                // wizard page, which also gets the current row and the weld lines table name.
                var fieldName = dgvLine.CurrentColumn.SortMemberPath;
                System.Data.DataRow dr = ((System.Data.DataRowView)dgvLine.CurrentCell.Item).Row;
                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(dr, fieldName, "",weldLines.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListRevit, "cmEdit_Click error:" + ex.Message, true);
            }
        }
        private void cmMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvLine.CurrentColumn == null)
                    return;
                // The current row is passed to the move-to wizard page together with the weld
                // lines and thread lines table names.
                System.Data.DataRow dr = ((System.Data.DataRowView)dgvLine.CurrentCell.Item).Row;
                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p63_MoveTo, true, new MoveTo.MoveToInfo(dr, weldLines.TableName, threadLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListRevit, "cmMove_Click error:" + ex.Message, true);
            }
        }

        #endregion
    }
}
