/*
 * Shows the sprinklers of the current design area in a data grid, with a combo box and buttons to
 * pick, add, duplicate and delete design areas. The shared vCalcData.table.sprinklers and
 * vCalcData.table.designAreas objects act as current-record cursors: setRow or read must load a
 * record before its Id, NodeId, Name or KFactor are read. Loading the page runs a full reload and
 * then subscribes to project, design-area, sprinkler, node-name, localization and unit-system
 * events, and unloading removes them again. Most of those events rebuild the combo and the grid
 * from the tables. A cell edit is saved between BeginningEdit and CellEditEnding so that a
 * rejected value can restore the row's node.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using ControlLib;
using vCalc.Dialogs;
using static vCalc.helpers.IconToolBar;
using RevitCmdNameSpace;
using vCalc.WPF_Win;
using System.Windows.Data;
using vCalc.Managers;
using vCalc.helpers;
using FenmeRia;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab04 area.xaml
    /// </summary>
    public partial class tab04_Area : Page
    {
        /// <summary>
        /// Node id and name of the row being edited, captured when editing begins and written back
        /// to the sprinklers cursor if the new value is rejected.
        /// </summary>
        long saveNodeId = 0L;
        string saveNodeName;

        /// <summary>
        /// The error-message handlers attached here are not removed by eventsOff, so they stay for
        /// the life of the page, unlike the handlers added in eventsOn.
        /// </summary>
        public tab04_Area()
        {
            InitializeComponent();
            frame_Messages.showMeError += new frame_Messages.showMeErrorDelegate(Frame_Messages_showMeError);
            vCalcData.Messages.showMeError += Frame_Messages_showMeError;
        }
        private void DgvArea_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // The direct casts expect the row item to be a DataRowView whose nodeName and node
            // columns hold a string and a long; a DBNull in either would throw here.
            saveNodeName = (string)((DataRowView)e.Row.Item).Row["nodeName"];
            saveNodeId = (long)((DataRowView)e.Row.Item).Row["node"];
        }
        private void dgvArea_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit changes nothing, so nothing is sent to the sprinklers table.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            try
            {
                FrameworkElement t = e.EditingElement;
                System.Data.DataRow r = ((System.Data.DataRowView)e.Row.Item).Row;

                // Commits the grid's pending values into the DataRow before setRow copies that row
                // into the sprinklers cursor.
                r.EndEdit();
                // The field name is taken from the column's binding path, so it matches the
                // DataTable column that setFieldValue updates.
                string fieldName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                // Only TextBox editors are expected; any other editing element throws here, and
                // the catch cancels the edit.
                string value = ((TextBox)t).Text;

                vCalcData.table.sprinklers.setRow(r);
                // setFieldValue returns true when it refuses the value, and that result becomes
                // e.Cancel, so the grid keeps the old cell content.
                e.Cancel = vCalcData.table.sprinklers.setFieldValue(fieldName, value);
                if (e.Cancel)
                {
                    // Restores the node captured at BeginningEdit, because a rejected edit may
                    // already have changed the cursor's NodeName or NodeId.
                    vCalcData.table.sprinklers.NodeName = saveNodeName;
                    vCalcData.table.sprinklers.NodeId = saveNodeId;
                }
            }
            catch
            {
                // Any exception during the save, including a bad cast, cancels the edit instead of
                // leaving the grid holding an unsaved value.
                e.Cancel = true;
            }
        }
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A closing project needs no refresh; every other action rebuilds the headers, the
            // design-area combo and the grid.
            if (action == "close")
                return;

            localize("");
            // The combo is reloaded before the grid, so the design areas are read before
            // reloadDataGrid checks whether a valid design area exists.
            reloadCombo();
            reloadDataGrid();
        }
        private void eventsOn()
        {
            // Removing first makes eventsOn safe to call on every Loaded event; without it a page
            // loaded twice would handle each event twice.
            eventsOff();

            helpers.fileManager.projectChangedEvent += new helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            vCalcData.DesignAreas.designAreaChanged += new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
            vCalcData.Sprinklers.sprinklersChanged += new vCalcData.Sprinklers.sprinklersChangedEventDelegate(Sprinklers_sprinklersChanged);
            vCalcData.NodeNames.bulkRenameEvent += NodeNames_bulkRenameEvent;
            vCalcData.NodeNames.nodenameChanged += NodeNames_nodenameChanged;
            res.localizationEvent += new res.localizationEventDelegate(localize);

            btnAddDA.MouseUp += BtnAddDA_MouseUp;
            btnDeleteDA.MouseUp += BtnDeleteDA_MouseUp;
            btnDupDA.MouseUp += BtnDupDA_MouseUp;

            // The first-design-area button shares the add handler, so both buttons open the same
            // prompt.
            btnAddFirstDA.MouseUp += BtnAddDA_MouseUp;

            btnAdd.MouseUp += BtnAdd_MouseUp;
            btnGenerateNodes.MouseUp += BtnGenerateNodes_MouseUp;

            this.dgvArea.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(this.DgvArea_BeginningEdit);
            this.dgvArea.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(this.dgvArea_CellEditEnding);

            ConvertMetricImperial.massSystemChangedEvent += Tab04_Area_massSystemChangedEvent;

            dgvArea.PreviewKeyDown += dgvArea_PreviewKeyDown;

            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }
        /// <summary>
        /// Column headers carry unit labels, so a unit-system change must rebuild them as well as
        /// the grid values.
        /// </summary>
        private void Tab04_Area_massSystemChangedEvent(long newMassSystem)
        {
            localize("");
            reloadDataGrid();
        }
        private void eventsOff()
        {
            // Each handler is removed with a new delegate of the same target and method, which
            // .NET treats as equal, so this matches the subscriptions made in eventsOn.
            helpers.fileManager.projectChangedEvent -= new helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            vCalcData.DesignAreas.designAreaChanged -= new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
            vCalcData.Sprinklers.sprinklersChanged -= new vCalcData.Sprinklers.sprinklersChangedEventDelegate(Sprinklers_sprinklersChanged);
            vCalcData.NodeNames.bulkRenameEvent -= NodeNames_bulkRenameEvent;
            vCalcData.NodeNames.nodenameChanged -= NodeNames_nodenameChanged;
            res.localizationEvent -= new res.localizationEventDelegate(localize);

            btnAddDA.MouseUp -= BtnAddDA_MouseUp;
            btnDeleteDA.MouseUp -= BtnDeleteDA_MouseUp;
            btnDupDA.MouseUp -= BtnDupDA_MouseUp;

            btnAddFirstDA.MouseUp -= BtnAddDA_MouseUp;

            ConvertMetricImperial.massSystemChangedEvent -= Tab04_Area_massSystemChangedEvent;

            btnAdd.MouseUp -= BtnAdd_MouseUp;
            btnGenerateNodes.MouseUp -= BtnGenerateNodes_MouseUp;

            this.dgvArea.BeginningEdit -= new EventHandler<DataGridBeginningEditEventArgs>(this.DgvArea_BeginningEdit);
            this.dgvArea.CellEditEnding -= new EventHandler<DataGridCellEditEndingEventArgs>(this.dgvArea_CellEditEnding);

            dgvArea.PreviewKeyDown -= dgvArea_PreviewKeyDown;
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
        }
 
        private void BtnGenerateNodes_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A closed WPF window cannot be shown again, so a new generator window is created when
            // none exists or the previous one is no longer loaded.
            if (wGenerateNodes == null || !wGenerateNodes.IsLoaded) { wGenerateNodes = new NodeGenerator(); };
            wGenerateNodes.ShowDialog();
        }
        

        /// <summary>
        /// A bulk rename can change the name of any row, so the whole grid is re-read.
        /// </summary>
        private void NodeNames_bulkRenameEvent()
        {
            reloadDataGrid();
        }

        /// <summary>
        /// The action and id are not used; any node-name change reloads the full grid.
        /// </summary>
        private void NodeNames_nodenameChanged(string action, long id)
        {
            reloadDataGrid();
        }

        private void Tab04_Area_Loaded(object sender, RoutedEventArgs e)
        {
            // Performs the same full refresh as a project change, using an action other than
            // close, before the event handlers are attached.
            FileManager_projectChangedEvent(false, false, "reloadeverything");
            vCalcData.table.sprinklers.ignoreAllRowUpdate = false;
            eventsOn();
        }

        private void Tab04_Area_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Insert, delete, reset and showResults reload the grid; update and any unknown action
        /// leave it unchanged. The wait cursor is shown for the duration in each case.
        /// </summary>
        private void Sprinklers_sprinklersChanged(string actionName)
        {
            res.waitCursor();
            if (actionName == "insert")
            {
                reloadDataGrid();
            }
            else if (actionName == "delete" || actionName == "reset")
            {
                reloadDataGrid();
            }
            else if (actionName == "update")
            {
            }
            else if (actionName == "showResults")
            {
                reloadDataGrid();
            }
            res.normalCursor(true);
        }

        private void DesignAreas_designAreaChanged(string actionName)
        {
            // Both handlers are detached while reloading, so setting the combo's ItemsSource and
            // SelectedValue does not run CbxDesignArea_SelectionChanged, and a designAreaChanged
            // raised meanwhile does not re-enter this method.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;

            // wizardLoaded is tested in its own if and is not part of the following else-if chain.
            if (actionName == "wizardLoaded")
            {
                reloadCombo();
                reloadDataGrid();
            }

            if (actionName == "insert")
            {
                reloadCombo();
                reloadDataGrid();
            }
            else if (actionName == "delete")
            {
                reloadCombo();
                reloadDataGrid();
            }
            else if (actionName == "update")
            {
            }
            else if (actionName == "read")
            {
                reloadCombo();
                reloadDataGrid();
            }

            // Runs for every action, so the group box and the first-area button follow the current
            // design-area count even after an update.
            setVisibility();

            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
        }

        #region -  Button Press  -
        /// <summary>
        /// Clears the selected state of the first-area button before prompting, because both
        /// buttons route here.
        /// </summary>
        private void BtnAddDA_MouseUp(object sender, MouseButtonEventArgs e) { btnAddFirstDA.Selected = false; addDesignArea(); }
        private void BtnDeleteDA_MouseUp(object sender, MouseButtonEventArgs e) { delDesignArea(); }
        private void BtnDupDA_MouseUp(object sender, MouseButtonEventArgs e) { dupDesignArea(); }

        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnAdd.Selected = false;
            // With a current row, the new sprinkler copies that row's K factor, minimum pressure
            // and minimum flow and is passed its Id; with no current row, all four arguments are
            // zero.
            if (dgvArea.CurrentItem != null)
            {
                System.Data.DataRow r = ((System.Data.DataRowView)dgvArea.CurrentItem).Row;
                vCalcData.table.sprinklers.setRow(r);
                vCalcData.table.sprinklers.insert(vCalcData.table.sprinklers.Id, vCalcData.table.sprinklers.KFactor, vCalcData.table.sprinklers.MinPressure, vCalcData.table.sprinklers.MinFlow);
            }
            else
            {
                vCalcData.table.sprinklers.insert(0, 0, 0, 0);
            }
        }

        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Requires a current grid item: a null CurrentItem casts to null and .Row then throws.
            System.Data.DataRow r = ((System.Data.DataRowView)dgvArea.CurrentItem).Row;
            vCalcData.table.sprinklers.setRow(r);
            // isValidRow returns 0 for a usable row; any other result stops before the model view
            // or zoom is touched.
            if (vCalcData.table.sprinklers.isValidRow(vCalcData.table.sprinklers.Id) != 0) { return; }

            HACommands.showMe(vCalcData.table.sprinklers.NodeId, 2);
            // After the model view call, a node zoom is raised for the same node id.
            vCalcData.table.nodeNames.CallNodeZoomEvent(vCalcData.table.sprinklers.NodeId);
        }

        private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            System.Data.DataRow r = ((System.Data.DataRowView)dgvArea.CurrentItem).Row;
            vCalcData.table.sprinklers.setRow(r);

            // As in BtnLoc_MouseUp, a row that fails isValidRow is not offered for deletion.
            if (vCalcData.table.sprinklers.isValidRow(vCalcData.table.sprinklers.Id) != 0) { return; }

            if (BelsaVia.MsgBox.Show("Are you sure you want to delete row #" + vCalcData.table.sprinklers.Id.ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    // A failed delete is logged through log.fatal, not rethrown.
                    vCalcData.table.sprinklers.delete(vCalcData.table.sprinklers.Id);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vCalc, "delComponent() unable to delete? " + ex.Message, true);
                }
            }
        }

        #endregion

        /// <summary>
        /// The name argument is not used; every header, tooltip and icon is reloaded in the current
        /// language.
        /// </summary>
        public void localize(string name = "")
        {
            hdrId.Header = "   " + res.Str("Id") + "   ";
            hdrNode.Header = res.Str("Node");
            hdrKfactor.Header = res.Str("K Factor");
            // Unit labels come from ConvertMetricImperial, so calling this again after a
            // unit-system change updates them.
            hdrDensity.Header = res.Str("Density") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strGpmFt2 + "]";
            hdrArea.Header = res.Str("Area") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFeet2 + "]";
            hdrMinPressure.Header = res.Str("Min. Pressure") + Environment.NewLine + "[" + ConvertMetricImperial.strPsi + "]";
            hdrMinFlow.Header = res.Str("Min. Flow") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strGpm + "]";
            hdrRealFlow.Header = res.Str("Real Flow ") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strGpm + "]";
            hdrPressure.Header = res.Str("Pressure") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]";

            grpDesignArea.Header = res.Str("Design Area Names");
            btnAddDA.ToolTip = res.Str("Add Design Area");
            btnAddDA.Source = res.imageSource("Add_Icon");
            btnDeleteDA.ToolTip = res.Str("Delete Design Area");
            btnDeleteDA.Source = res.imageSource("Trash_Icon");
            btnDupDA.ToolTip = res.Str("Duplicate Design Area");
            btnDupDA.Source = res.imageSource("Duplicate");
            btnGenerateNodes.ToolTip = res.Str("Regenerate node names based on results.");
            btnGenerateNodes.ImageSource = res.imageSource("N1_Rename_Node");
            btnGenerateNodes.ImageSourceHover = res.imageSource("N1_Rename_Node_Hover");

            // Runs last so the first-area button text is also set in the new language.
            setVisibility();
        }

        private void setVisibility()
        {
            // True when the design-area table is missing or empty. For example, with 0 rows the
            // group box is collapsed and only the add-first-design-area button shows; with 1 or
            // more it is the reverse.
            bool bNoDA = vCalcData.table.designAreas == null || vCalcData.table.designAreas.dt.Rows.Count == 0;
            grpDesignArea.Visibility = bNoDA ? Visibility.Collapsed : Visibility.Visible;

            btnAddFirstDA.Visibility = bNoDA ? Visibility.Visible : Visibility.Collapsed;
            btnAddFirstDA.Text = res.Str("Add Design Area");
        }

        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, for example after the combo's ItemsSource is cleared, is ignored.
            if ((long?)cbxDesignArea.SelectedValue == null) { return; }
            long id = (long)cbxDesignArea.SelectedValue;
            // Re-reading is skipped when the chosen id is already the current design area.
            if (id != vCalcData.table.designAreas.Id)
            {
                vCalcData.table.designAreas.read(id, true);
            }
        }
        #region -  Reload Methods  -

        private void reloadCombo()
        {
            // read() returns the row count; with none the combo is cleared so it shows no stale
            // names.
            if (vCalcData.table.designAreas.read() > 0)
            {
                cbxDesignArea.DisplayMemberPath = "name";
                cbxDesignArea.SelectedValuePath = "id";
                cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dt.DefaultView;
                // Selects the current design area so the combo matches the record the grid will
                // show.
                cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
            }
            else
            {
                cbxDesignArea.ItemsSource = null;
            }
        }

        private void reloadDataGrid()
        {
            // With a valid design area, the grid shows only when it has rows and the add button
            // only when it has none; for example, 0 rows shows just the add button.
            if (vCalcData.DesignAreas.isValidDesignArea)
            {
                vCalcData.table.sprinklers.read();
                this.dgvArea.ItemsSource = vCalcData.table.sprinklers.dt.DefaultView;

                btnAdd.Visibility = vCalcData.table.sprinklers.dt.Rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                dgvArea.Visibility = vCalcData.table.sprinklers.dt.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                dgvArea.Visibility = Visibility.Collapsed;
                this.dgvArea.ItemsSource = null;
                // Hidden, not Collapsed, keeps the add button's layout space while no valid design
                // area exists.
                btnAdd.Visibility = Visibility.Hidden;
            }
        }
        private void dgvArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var dataGridCellInfo = ((DataGrid)e.Source).CurrentColumn;

            //  Enter in a text column moves on to the next cell.
            if (dataGridCellInfo != null && dataGridCellInfo.GetType().Name == "DataGridTextColumn" && e.Key == Key.Enter)
            {
                e.Handled = true;
                // Feeds a synthetic Tab key-down through the input manager, so focus moves to the
                // next cell just as a Tab press would.
                var nextCellInfoKeyEventArgs = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab) { RoutedEvent = Keyboard.KeyDownEvent };
                InputManager.Current.ProcessInput(nextCellInfoKeyEventArgs);
            }
        }
        #endregion

        #region -  Design Area Functions  -
        private void addDesignArea()
        {
            try
            {
                bool bDone = false;
                // A name that validate rejects reopens the prompt; an empty NewName ends the loop
                // with nothing inserted.
                while (!bDone)
                {
                    string name = "";

                    PromptForName Dialog = new PromptForName(ref name);
                    Dialog.lblNew.Text = res.Str("New Design Area Name");
                    Dialog.Title = res.Str("Add Design Area");
                    Dialog.ShowDialog();

                    bDone = true;
                    if (Dialog.NewName.Length > 0)
                    {
                        
                        if (vCalcData.table.designAreas.validate(Dialog.NewName))
                        {
                            // Inserts the new design area with 0 as the second argument.
                            vCalcData.table.designAreas.insert(Dialog.NewName, 0);
                        }
                        else
                        {
                            bDone = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "Unexpected error in addDesignArea() " + ex.Message, true);
            }
        }

        private void dupDesignArea()
        {
            try
            {
                bool bDone = false;
                // Works like addDesignArea, but a validated name is passed to duplicate instead of
                // insert.
                while (!bDone)
                {
                    string name = "";

                    PromptForName Dialog = new PromptForName(ref name);
                    Dialog.lblNew.Text = res.Str("Duplicate Design Area Name");
                    Dialog.Title = res.Str("Duplicate Design Area");
                    Dialog.ShowDialog();

                    bDone = true;
                    if (Dialog.NewName.Length > 0)
                    {
                        if (vCalcData.table.designAreas.validate(Dialog.NewName))
                        {
                            vCalcData.table.designAreas.duplicate(Dialog.NewName);
                        }
                        else
                        {
                            bDone = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "Unexpected error in addDesignArea() " + ex.Message, true);
            }
        }

        private void delDesignArea()
        {
            // Requires a selected design area; a null SelectedValue throws on unboxing.
            long id = (long)cbxDesignArea.SelectedValue;
            // Makes the selected area the current record, so the confirmation shows its Name and
            // the delete uses its Id.
            vCalcData.table.designAreas.read(id, true);

            if (BelsaVia.MsgBox.Show("Are you sure you want to delete design area '" + vCalcData.table.designAreas.Name + "' ?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    vCalcData.table.designAreas.delete(vCalcData.table.designAreas.Id);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vCalc, "delDesignArea() unable to delete? " + ex.Message, true);
                }
            }
        }
        #endregion

        private void Frame_Messages_showMeError(string action, string tableName, long recId, string SortMemberPath)
        {
            // Only errors for the sprinklers table are handled here; errors for other tables are
            // ignored.
            if (tableName == vCalcData.table.sprinklers.TableName)
            {
                // Switches the main window to tab index 4 when a main window exists, then
                // positions the grid on the record recId, passing SortMemberPath.
                if (DalsaVia.appInfo.mainWindow != null) { ((TabControl)DalsaVia.appInfo.mainWindow.mainTabControl).SelectedIndex = 4; }
                DataGridViewUtils.PositionTovCalc(dgvArea, recId, SortMemberPath);
            }
        }
    }
}
