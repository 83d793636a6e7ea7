/*
 * Shows the hangers table in a DataGrid and writes each user change back through
 * vListData.table.hangers.setLineFieldValue, also setting the value on the bound row so the grid
 * shows it at once. Changes can come from text-cell edits, the fabricate checkbox, the color popup
 * and keypad presses. Static events (localization, project change, configuration,
 * Hangers.LineChanged, keypad, utility functions) are attached in eventsOn when the page loads or
 * a project opens, and detached on unload. Selecting a cell stores the row's gid in
 * hangers.CurrentLineIdGid and raises lineChangedChangedEvent, so other views can follow the
 * selected hanger. Context-menu items hand the current row and column to the bulk-change wizard
 * page.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;

using vList.tabs;
using vList.loadData;
using vList.helpers;
using vList.Managers;

using BelsaVia;
using ZenbeRel;

using ControlLib;

using vListData;

using vListWizard;
using vList.PopUp;
using vListData.Special;
using System.Windows.Data;
using System.IO;


namespace vList.frames
{
    public partial class frameHangerLines : Page
    {
        #region ----------  events  ---------------------------------
        /// <summary>
        /// Raised from DgvLine_SelectedCellsChanged with the hangers table name, the current
        /// column's SortMemberPath (null if the column has none) and, from this page, always a null
        /// row.
        /// </summary>
        public delegate void lineChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);
        public static event lineChangedEventDelegate lineChangedChangedEvent;
        #endregion

        #region ----------  variables  ------------------------------

        /// <summary>
        /// Row last changed by a keypad pipe selection. It is cleared on every selection change, so
        /// the next keypad press finds its row again by CurrentLineIdGid.
        /// </summary>
        private DataRow currentRow = null;
        /// <summary>
        /// Row captured when the color popup opens. color_valueChanged writes to this row, so a
        /// selection change while the popup is open does not redirect the write.
        /// </summary>
        private DataRowView drPopUp = null;
        #endregion


        public frameHangerLines()
        {
            InitializeComponent();

            DataContext = this;

            // These three handlers are attached in the constructor rather than in eventsOn, so
            // they stay attached after the page unloads.
            frame_Messages.showMeError += new frame_Messages.showMeErrorDelegate(Frame_Messages_showMeError);
            frame_Fabrication.showMeError += new frame_Fabrication.showMeErrorDelegate(Frame_Messages_showMeError);
            ReNumber.showMeError += new ReNumber.showMeErrorDelegate(Frame_Messages_showMeError);
        }


        #region ----------  Events ----------------------------------

        private void eventsOn()
        {
            // Detaching first makes eventsOn repeatable. It runs on every load and every project
            // change, and without this each call would add another copy of every handler. Removing
            // a delegate that was never added does nothing.
            eventsOff();

            res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);

            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChanged);

            dgvLine.CellEditEnding += DgvLine_CellEditEnding;
            dgvLine.BeginningEdit += DgvLine_BeginningEdit;
            dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;

            configNameSpace.config_vList.configurationChangedEvent += new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);

            Hangers.LineChanged += new Hangers.lineChangedEventDelegate(Lines_LineChanged);

            KeyPadManager.keyPressEvent += new KeyPadManager.keyPressEventDelegate(KeyPadManager_keyPressEvent);

            UtilityFunctions.events += new UtilityFunctions.utilityFunctionsDelegate(UtilityFunctions_events);
        }

        private void eventsOff()
        {
            res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);

            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChanged);

            dgvLine.CellEditEnding -= DgvLine_CellEditEnding;
            dgvLine.BeginningEdit -= DgvLine_BeginningEdit;
            dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;

            configNameSpace.config_vList.configurationChangedEvent -= new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);

            Hangers.LineChanged -= new Hangers.lineChangedEventDelegate(Lines_LineChanged);

            KeyPadManager.keyPressEvent -= new KeyPadManager.keyPressEventDelegate(KeyPadManager_keyPressEvent);


            UtilityFunctions.events -= new UtilityFunctions.utilityFunctionsDelegate(UtilityFunctions_events);
        }
        #endregion


        #region methods ***** frame instance ************************

        /// <summary>
        /// Any action other than "close" refreshes the headers and re-attaches the handlers. The
        /// grid itself is not reloaded here.
        /// </summary>
        private void FileManager_projectChanged(string action, bool bInitial)
        {
            if (action == "close")
                return;

            localize();

            bindControls();

            eventsOn();
        }
        #endregion

        #region methods ***** page instance *************************
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            bindControls();

            // Rebinds ItemsSource to a fresh read of the hangers table before the row positioning
            // below.
            reloadDataGrid(true);

            // Dispatcher.Invoke on the UI thread at ContextIdle priority waits until queued work
            // of higher priority, such as layout of the newly bound rows, has run. Only then is
            // the grid positioned on the current hanger.
            dgvLine.Dispatcher.Invoke(() =>
            {
                deferredPosition();
            },
            System.Windows.Threading.DispatcherPriority.ContextIdle);

            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Positions the grid on the row for CurrentLineIdGid, using "line_name" as the column.
        /// Errors are logged rather than thrown, so the page still finishes loading.
        /// </summary>
        private void deferredPosition()
        {
            try
            {
                DataGridViewUtils.PositionToActual2(ref dgvLine, vListData.table.hangers.CurrentLineIdGid, "line_name");
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist, "frameHangerLines deferredPosition() " + ex.Message);
            }
        }

        /// <summary>
        /// With reset false, only the page's visibility is updated. The selection handler is
        /// detached while ItemsSource is replaced, so the selection changes caused by rebinding
        /// neither overwrite CurrentLineIdGid nor raise lineChangedChangedEvent.
        /// </summary>
        private void reloadDataGrid(bool reset)
        {
            try
            {

                dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;

                if (reset == true)
                {
                    dgvLine.ItemsSource = vListData.table.hangers.read().DefaultView;
                }

                // Hidden, not Collapsed: an empty table hides the page but keeps its layout space.
                Visibility = vListData.table.hangers.isEmpty ? Visibility.Hidden : Visibility.Visible;

                dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist, "frameHangerLines reloadDataGrid() " + ex.Message);
            }
        }


        /// <summary>
        /// Bulk delete, bulk change, typical, undo and redo all reload the whole grid. Any other
        /// action is ignored.
        /// </summary>
        private void UtilityFunctions_events(string action)
        {
            switch (action)
            {
                case "bulkdelete":
                case "bulkchange":
                case "typical":
                    reloadDataGrid(true);
                    break;
                case "undo":
                case "redo":
                    reloadDataGrid(true);
                    break;
            }
        }

        /// <summary>
        /// "insert" and "duplicate" reload and then move to the table's CurrentLineIdGid.
        /// "duplicate" also detaches every page handler while it does so. "read" and "qtychanged"
        /// change nothing here. Any other action reloads without moving the selection.
        /// </summary>
        private void Lines_LineChanged(string action)
        {
            switch (action)
            {
                case "insert":
                    reloadDataGrid(true);
                    DataGridViewUtils.PositionTo(dgvLine, vListData.table.hangers.CurrentLineIdGid, "line_name");
                    break;
                case "duplicate":
                    eventsOff();
                    reloadDataGrid(true);
                    DataGridViewUtils.PositionTo(dgvLine, vListData.table.hangers.CurrentLineIdGid, "line_name");
                    eventsOn();
                    break;
                case "read":
                case "qtychanged":
                    break;
                default:
                    reloadDataGrid(true);
                    break;
            }
        }


        /// <summary>
        /// Removes itself on its first call, so it acts only once per attachment.
        /// </summary>
        private void DgvPieces_LayoutUpdated(object sender, EventArgs e)
        {
            dgvLine.LayoutUpdated -= DgvPieces_LayoutUpdated;
        }

        #endregion

        #region methods ***** page service **************************

        /// <summary>
        /// Column headers come from res.Str translations or from the Lines header strings. The Id
        /// column is shown only when showAllColumns is set in the configuration.
        /// </summary>
        public void localize(string name = "")
        {
            hdrLineName.Header = vListData.Lines.strSectionId;
            hdrHangerName.Header = res.Str("Hanger Name");
            hdrNotes.Header = res.Str("Notes");
            hdrColor.Header = res.Str("Color");          
           
            hdrQty.Header = vListData.Lines.strNumDupsHdr;
            hdrId.Visibility = configNameSpace.config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;

            hdrfabit.Header = res.Str("Fab");
        }

        private void config_vList_configurationChangedEvent(string config)  // Could affect the color and size comboboxes.
        {
            localize();
        }

        public void bindControls()
        {

        }
        #endregion


        #region methods ***** main layout functions *****************


        /// <summary>
        /// Records the gid of the row about to be edited, so the table's current line matches that
        /// row even if the selection handler has not run.
        /// </summary>
        private void DgvLine_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            vListData.table.hangers.CurrentLineIdGid = (string)((DataRowView)e.Row.Item)["gid"];
        }

        /// <summary>
        /// Handles text columns only. Checkbox cells are handled in cbxChecked, and template
        /// columns through their popups. An edit that passes ValidateCell.cellValidatePieces is
        /// stored through the table and then mirrored onto the row. If anything throws, including
        /// the cast when the row is not a DataRowView, the edit is cancelled and the editor stays
        /// open.
        /// </summary>
        private void DgvLine_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)e.Row.Item).Row;              
                if (dr == null)
                    return;

                          
                Type columnType = e.Column.GetType();

                if ((columnType.Name != "DataGridTextColumn") && (columnType.Name != "DataGridCheckBoxColumn"))
                    return;

                if (columnType.Name == "DataGridCheckBoxColumn")
                    return; 
                             
                // The column's binding path names both the DataRow column and the field passed to
                // setLineFieldValue, so the two must match.
                string memberPath = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;             
                object currentValue = dr[memberPath];
                
                object newValue = ((TextBox)e.EditingElement).Text;
                
                string gid = (string)dr["gid"];

                // BeginEdit and EndEdit wrap the validation and the write, so the bound view
                // receives the change as a single row update.
                dr.BeginEdit();

                object numberVar;
            
                if (ValidateCell.cellValidatePieces(dr, memberPath, vListData.table.hangers.TableName, (string)newValue, out numberVar))
                {
                    if (currentValue != newValue)
                    {                      
                            vListData.table.hangers.setLineFieldValue(gid, memberPath, (string)newValue);             
                            dr[memberPath] = newValue;                                           
                    }
                }             
                dr.EndEdit();                
            }
            catch
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Returns early when no item or column is current, which can happen while the grid is
        /// being cleared or rebound.
        /// </summary>
        private void DgvLine_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            if (((DataGrid)sender).CurrentItem == null)
                return;

            if (((DataGrid)sender).CurrentColumn == null)
                return;

            // ------------
            DataRow dr = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
            vListData.table.hangers.CurrentLineIdGid = (string)dr["gid"];
            // Clearing currentRow makes the next keypad pipe press look up the newly selected row.
            currentRow = null;

            string sortMemberPath = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();

            lineChangedChangedEvent?.Invoke(vListData.table.hangers.TableName, sortMemberPath, null);
        }

        /// <summary>
        /// Duplicates the current row through the table. With no current item, .Row throws on the
        /// null cast result, and only a warning is logged.
        /// </summary>
        private void BtnAdd_MouseDown(Object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)dgvLine.CurrentItem).Row;
                vListData.table.hangers.duplicateHanger(dr);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vlist, "frame weldLine.BtnAdd_MouseDown() ex:" + ex.Message);
            }         
        }

        /// <summary>
        /// Deletes the current hanger by gid. With no current item, the call fails and only a
        /// warning is logged.
        /// </summary>
        private void BtnDelete_MouseDown(Object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)dgvLine.CurrentItem).Row;

                string lineId = (string)dr["gid"];

                vListData.table.hangers.delete(lineId);
            }

            catch (Exception ex)
            {
                log.warn(log.eApp.vlist, "frame weldLine.BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {            
            Zoom.to(sender);
            
        }


        /// <summary>
        /// Shared by the error events of the messages, fabrication and renumber views, and reacts
        /// only to hangers errors. It maps the reported gid with getLineGid, makes it the current
        /// line and switches the main window to tab index 4. That index is fixed, so reordering the
        /// main tabs changes where this lands.
        /// </summary>
        private void Frame_Messages_showMeError(string action, string tableName, string lineName,string gid)
        {
            if (tableName == vListData.table.hangers.TableName)
            {
                vListData.table.hangers.CurrentLineIdGid = vListData.table.hangers.getLineGid(gid);                    
                DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 4;                               
            }
        }

       
        #endregion



        #region ---------- KeyPad ------------------------------------


        /// <param name="actionName">(noaction, keypad, itemadded, itemchanged)</param>
        /// <param name="eType">the type of the subcategory drop down</param>
        /// <param name="keyPad">the keyPad object that was selected, with gid, desc</param>
        /// <param name="key">the key that was pressed, if keypad was pressed</param>
        /// <param name="keyHandled">if the event was handled</param>
        /// <param name="autoNext">if page should do an autonext</param>
        private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, vListData.ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
        {
            // Reset first, so only the pipe branch below can request an auto-next.
            autoNext = false;

            // do not do any xaml update in this procedure
            if (keyHandled == true)        // already handled in previous keyPressEvent
                return;

            if (keyPad == null)
                return;

            // function keys
            if ((eType == SubCategory.eSubCategoryType.FunctionKeys) && (keyPad.gid == "AddLine"))
            {
                dgvLine.Focus();
                BtnAdd_MouseDown(null, null);

                keyHandled = true;
                return;

            }
            // drop downs..
            switch (eType)
            {
                // For weld or thread pipe keys, the target is the row last set by the keypad.
                // Failing that, it is the row whose gid equals CurrentLineIdGid.
                case SubCategory.eSubCategoryType.WeldPipe:
                case SubCategory.eSubCategoryType.ThreadPipe:
                    {
                        string fieldName = "pipe_type_gid";

                        DataRow dr = null;

                        try { dr = currentRow; }
                        catch { }

                        if (dr == null)
                        {

                                // Scans the underlying table rather than the view, so sorting or
                                // filtering in the grid does not affect which row is found.
                                foreach (DataRow drTemp in ((DataView)dgvLine.ItemsSource).Table.Rows)
                                {
                                    if ((string)drTemp["gid"] == vListData.table.hangers.CurrentLineIdGid)
                                    {
                                        dr = drTemp;
                                        break;
                                    }
                                }
                            
                        }

                        if (dr != null)
                        {
                            dr.BeginEdit();

                            string currentValue = (string)dr[fieldName];

                            string gid = (string)dr["gid"];
                            string newGid = keyPad.gid;
                            string newName = keyPad.desc;

                            // The store is called only when the gid differs. The row's pipe_name
                            // and pipe_type_gid are always set, so the displayed name is refreshed
                            // even when the gid is unchanged.
                            if (currentValue != newGid)
                            {
                               
                                    vListData.table.hangers.setLineFieldValue(gid, fieldName, newGid);
                                   
                            }

                            dr["pipe_name"] = newName;
                            dr[fieldName] = newGid;

                            dr.EndEdit();

                            keyHandled = true;
                            autoNext = true;
                            // Remembering the row lets repeated keypad presses keep targeting it
                            // until the grid selection changes.
                            currentRow = dr;
                        }
                    }
                    break;
                // Other keypad types are left unhandled, so another subscriber to keyPressEvent
                // can take them.
                default:
                    keyHandled = false;
                    break;
            }
 
        }
        #endregion


        /// <summary>
        /// Captures the current row for color_valueChanged, then fills the popup's grid with the
        /// "dropdown" entries of the Color keypad category.
        /// </summary>
        private void color_popupOpen(object sender, DataGrid dataGrid)
        {
            drPopUp = (DataRowView)dgvLine.CurrentItem;              

            dataGrid.ItemsSource = vListData.table.componentKeyPad.dAll[SubCategory.eSubCategoryType.Color]["dropdown"].dropDown;
        }

        /// <summary>
        /// Does nothing when no project is open. The popup selection is a KeyValuePair, and its
        /// Value is written as color_name both to the store and to the captured row.
        /// </summary>
        private void color_valueChanged(object sender)
        {
            if (fileManager.projectIsOpen == false)
                return;

            string newValue = ((KeyValuePair<string, string>)((GridComboBox)sender).selection).Value;

            vListData.table.hangers.setLineFieldValue((string)drPopUp["gid"], "color_name", newValue); 

            drPopUp["color_name"] = newValue;
        }      
        
        /// <summary>
        /// Walks up the visual tree to the clicked checkbox's DataGridRow, so the row that was
        /// clicked is updated even when it is not the current item. The current item is used only
        /// if no row ancestor is found.
        /// </summary>
        private void cbxChecked(object sender, RoutedEventArgs e)
        {
            DependencyObject parent = sender as DependencyObject;
            while (parent != null && !(parent is DataGridRow))
                parent = VisualTreeHelper.GetParent(parent);
            DataRowView dr = parent != null
                ? (DataRowView)((DataGridRow)parent).Item
                : (DataRowView)dgvLine.CurrentItem;
            
            if (dr == null)
                return;

            // The checked state is stored as a long: true becomes 1 and false becomes 0, both in
            // the table and on the bound row.
            object oval = ((ToggleButton)((ContentControl)sender).Content).IsChecked;

            vListData.table.hangers.setLineFieldValue((string)dr["gid"], "fabricate_hanger", ((bool)oval == true ? (long)1 : (long)0));               

            dr["fabricate_hanger"] = ((bool)oval == true ? (long)1 : (long)0);
        }

        /// <summary>
        /// Opens the bulk-change wizard page with the current row, the current column's
        /// SortMemberPath, an empty mode string and the hangers table name.
        /// </summary>
        private void cmEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvLine.CurrentColumn == null)
                    return;

                string sortMemberPath = dgvLine.CurrentColumn.SortMemberPath;
                DataRow dataRow = ((DataRowView)dgvLine.CurrentCell.Item).Row;

                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p62_BulkChange, fromWizard: true, additonalData: new BulkChange.BulkChangeInfo(dataRow, sortMemberPath, "",vListData.table.hangers.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist, "cmEdit_Click error:" + ex.Message, showMessageBox: true);
            }
        }
        /// <summary>
        /// Same as cmEdit_Click, but passes the mode string "one" to the bulk-change page.
        /// </summary>
        private void cmChangeKit(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvLine.CurrentColumn == null)
                    return;

                string sortMemberPath = dgvLine.CurrentColumn.SortMemberPath;
                DataRow dataRow = ((DataRowView)dgvLine.CurrentCell.Item).Row;

                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p62_BulkChange, fromWizard: true, additonalData: new BulkChange.BulkChangeInfo(dataRow, sortMemberPath, "one", vListData.table.hangers.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist, "cmEdit_Click error:" + ex.Message, showMessageBox: true);
            }
        }

        /// <summary>
        /// Same as cmEdit_Click, but passes the mode string "all" to the bulk-change page.
        /// </summary>
        private void cmChangeAllKits(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvLine.CurrentColumn == null)
                    return;

                string sortMemberPath = dgvLine.CurrentColumn.SortMemberPath;
                DataRow dataRow = ((DataRowView)dgvLine.CurrentCell.Item).Row;

                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p62_BulkChange, fromWizard: true, additonalData: new BulkChange.BulkChangeInfo(dataRow, sortMemberPath, "all", vListData.table.hangers.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vlist, "cmEdit_Click error:" + ex.Message, showMessageBox: true);
            }



        }


    }
}
