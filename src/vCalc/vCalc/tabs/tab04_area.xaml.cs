/*
 * Shows a combo box of design areas and a grid of sprinkler rows for the selected area, both bound
 * to the shared vCalcData tables. When the page loads it rebuilds the combo and grid and then
 * subscribes its handlers to project, data-change, rename, localization, unit-system and button
 * events; unloading unsubscribes them. Grid edits go through the sprinklers table object: setRow
 * loads the row and setFieldValue applies the typed text, and the node name and id saved when
 * editing began are restored if the edit is rejected. Most data-change notifications rebuild the
 * combo or grid instead of patching single rows. Error messages about the sprinklers table switch
 * the main tab and move the grid to the affected record.
 */
using ControlLib;
using System;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using vCalc.Dialogs;
using BelsaVia;
using ZenbeRel;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab04 area.xaml
    /// </summary>
    public partial class tab04_Area : System.Windows.Controls.Page
    {
        /// <summary>
        /// Node id of the row being edited, captured in DgvArea_BeginningEdit and written back to
        /// the sprinklers table object when an edit is rejected.
        /// </summary>
        private long saveNodeId = 0L;

        /// <summary>
        /// Node name captured with saveNodeId, restored in the same case.
        /// </summary>
        private string saveNodeName;

        public tab04_Area()
        {
            InitializeComponent();
            // Both error sources are subscribed here rather than in eventsOn, so eventsOff never
            // removes them and they stay attached while the page is unloaded.
            frame_Messages.showMeError += new frame_Messages.showMeErrorDelegate(this.Frame_Messages_showMeError);
            vCalcData.Messages.showMeError += new vCalcData.Messages.showMeErrorDelegate(this.Frame_Messages_showMeError);
        }

        private void DgvArea_BeginningEdit(object sender, System.Windows.Controls.DataGridBeginningEditEventArgs e)
        {
            // Captured before any change so a rejected edit can restore them; the casts require
            // the item to be a DataRowView whose "nodeName" column holds a string and "node"
            // column a long.
            this.saveNodeName = (string)((DataRowView)e.Row.Item).Row["nodeName"];
            this.saveNodeId = (long)((DataRowView)e.Row.Item).Row["node"];
        }

        private void dgvArea_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit has nothing to commit, so the table object is left untouched.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            try
            {
                DataRow dataRow = ((DataRowView)e.Row.Item).Row;
                // Commits pending DataRow edits before setRow copies the row into the table
                // object.
                dataRow.EndEdit();
                // The column's binding path is the field name handed to setFieldValue, so only
                // bound columns with a Binding can be edited here.
                string path = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                // setRow must come first: it loads this row as the table object's current record,
                // and setFieldValue then acts on that record.
                vCalcData.table.sprinklers.setRow(dataRow);
                // setFieldValue's result is used directly as the cancel flag, so true rejects the
                // edit and the grid keeps the old value.
                e.Cancel = vCalcData.table.sprinklers.setFieldValue(path, ((System.Windows.Controls.TextBox)e.EditingElement).Text);
                bool flag = !e.Cancel;
                if (!flag)
                {
                    // Runs only when the edit was rejected; it puts back the node name and id
                    // captured when editing began.
                    vCalcData.table.sprinklers.NodeName = this.saveNodeName;
                    vCalcData.table.sprinklers.NodeId = this.saveNodeId;
                }
            }
            catch (Exception)
            {
                // Any exception, including a failed cast when the editing element isn't a TextBox,
                // rejects the edit rather than leaving it half applied.
                e.Cancel = true;
            }
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Every action except "close" rebuilds the page; on close the current combo and grid
            // are left as they are.
            bool flag = action == "close";
            if (!flag)
            {
                // Headers go first, then the combo (which reads the design areas table), then the
                // grid.
                this.localize("");
                this.reloadCombo();
                this.reloadDataGrid();
            }
        }

        private void eventsOn()
        {
            // Removing first means repeated Loaded events leave exactly one subscription per
            // handler, since removing an unsubscribed delegate does nothing in C#.
            this.eventsOff();
            vCalc.helpers.fileManager.projectChangedEvent += new vCalc.helpers.fileManager.projectChangedDelegate(this.FileManager_projectChangedEvent);
            vCalcData.DesignAreas.designAreaChanged += new vCalcData.DesignAreas.designAreaChangedEventDelegate(this.DesignAreas_designAreaChanged);
            vCalcData.Sprinklers.sprinklersChanged += new vCalcData.Sprinklers.sprinklersChangedEventDelegate(this.Sprinklers_sprinklersChanged);
            vCalcData.NodeNames.bulkRenameEvent += new vCalcData.NodeNames.bulkRenameEventDelagate(this.NodeNames_bulkRenameEvent);
            vCalcData.NodeNames.nodenameChanged += new vCalcData.NodeNames.nodenameChangedEventDelegate(this.NodeNames_nodenameChanged);
            res.localizationEvent += new res.localizationEventDelegate(this.localize);
            this.btnAddDA.MouseUp += new MouseButtonEventHandler(this.BtnAddDA_MouseUp);
            this.btnDeleteDA.MouseUp += new MouseButtonEventHandler(this.BtnDeleteDA_MouseUp);
            this.btnDupDA.MouseUp += new MouseButtonEventHandler(this.BtnDupDA_MouseUp);
            this.btnAddFirstDA.MouseUp += new MouseButtonEventHandler(this.BtnAddDA_MouseUp);
            this.btnAdd.MouseUp += new MouseButtonEventHandler(this.BtnAdd_MouseUp);
            this.btnGenerateNodes.MouseUp += new MouseButtonEventHandler(this.BtnGenerateNodes_MouseUp);
            this.dgvArea.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(this.DgvArea_BeginningEdit);
            this.dgvArea.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(this.dgvArea_CellEditEnding);
            ConvertMetricImperial.massSystemChangedEvent += new ConvertMetricImperial.massSystemChangedEventDelegate(this.Tab04_Area_massSystemChangedEvent);
            this.dgvArea.PreviewKeyDown += new KeyEventHandler(this.dgvArea_PreviewKeyDown);
            this.cbxDesignArea.SelectionChanged += new SelectionChangedEventHandler(this.CbxDesignArea_SelectionChanged);
        }

        /// <summary>
        /// The grid headers carry unit strings from ConvertMetricImperial, so a unit-system change
        /// re-localizes the headers and reloads the rows.
        /// </summary>
        private void Tab04_Area_massSystemChangedEvent(long newMassSystem)
        {
            localize("");
            reloadDataGrid();
        }
        private void eventsOff()
        {
            // Mirrors eventsOn handler for handler, so everything eventsOn attaches is detached on
            // unload.
            vCalc.helpers.fileManager.projectChangedEvent -= new vCalc.helpers.fileManager.projectChangedDelegate(this.FileManager_projectChangedEvent);
            vCalcData.DesignAreas.designAreaChanged -= new vCalcData.DesignAreas.designAreaChangedEventDelegate(this.DesignAreas_designAreaChanged);
            vCalcData.Sprinklers.sprinklersChanged -= new vCalcData.Sprinklers.sprinklersChangedEventDelegate(this.Sprinklers_sprinklersChanged);
            vCalcData.NodeNames.bulkRenameEvent -= new vCalcData.NodeNames.bulkRenameEventDelagate(this.NodeNames_bulkRenameEvent);
            vCalcData.NodeNames.nodenameChanged -= new vCalcData.NodeNames.nodenameChangedEventDelegate(this.NodeNames_nodenameChanged);
            res.localizationEvent -= new res.localizationEventDelegate(this.localize);
            this.btnAddDA.MouseUp -= new MouseButtonEventHandler(this.BtnAddDA_MouseUp);
            this.btnDeleteDA.MouseUp -= new MouseButtonEventHandler(this.BtnDeleteDA_MouseUp);
            this.btnDupDA.MouseUp -= new MouseButtonEventHandler(this.BtnDupDA_MouseUp);
            this.btnAddFirstDA.MouseUp -= new MouseButtonEventHandler(this.BtnAddDA_MouseUp);
            ConvertMetricImperial.massSystemChangedEvent -= new ConvertMetricImperial.massSystemChangedEventDelegate(this.Tab04_Area_massSystemChangedEvent);
            this.btnAdd.MouseUp -= new MouseButtonEventHandler(this.BtnAdd_MouseUp);
            this.btnGenerateNodes.MouseUp -= new MouseButtonEventHandler(this.BtnGenerateNodes_MouseUp);
            this.dgvArea.BeginningEdit -= new EventHandler<DataGridBeginningEditEventArgs>(this.DgvArea_BeginningEdit);
            this.dgvArea.CellEditEnding -= new EventHandler<DataGridCellEditEndingEventArgs>(this.dgvArea_CellEditEnding);
            this.dgvArea.PreviewKeyDown -= new KeyEventHandler(this.dgvArea_PreviewKeyDown);
            this.cbxDesignArea.SelectionChanged -= new SelectionChangedEventHandler(this.CbxDesignArea_SelectionChanged);
        }

        private void BtnGenerateNodes_MouseUp(object sender,
                                              System.Windows.Input.MouseButtonEventArgs e)
        {
            // Reuses the shared NodeGenerator window while it is still loaded; one that isn't
            // loaded is replaced by a new instance before being shown modally.
            if (vCalc.helpers.IconToolBar.wGenerateNodes == null ||
                !vCalc.helpers.IconToolBar.wGenerateNodes.IsLoaded)
                vCalc.helpers.IconToolBar.wGenerateNodes = 
                                    new vCalc.Managers.NodeGenerator();
            vCalc.helpers.IconToolBar.wGenerateNodes.ShowDialog();
        }
        private void NodeNames_bulkRenameEvent()
        {
              // Node names appear in the grid, so a bulk rename reloads it.
              reloadDataGrid();
        }
        private void NodeNames_nodenameChanged(string action, long id)
        {
              // A single node-name change also reloads the whole grid, whatever the action or id.
              reloadDataGrid();
        }

        // Loaded + Unloaded + EVENTS ON - OFF
        private void Tab04_Area_Loaded(object sender, RoutedEventArgs e)
        {
            // "reloadeverything" isn't "close", so this re-localizes and reloads the combo and
            // grid before any events are attached.
            FileManager_projectChangedEvent(false, false, "reloadeverything");

            // Cleared on every load, before eventsOn subscribes the handlers.
            vCalcData.table.sprinklers.ignoreAllRowUpdate = false;
            this.eventsOn();
        }

        private void Tab04_Area_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches everything eventsOn attached; the two showMeError subscriptions made in the
            // constructor stay.
            this.eventsOff();
        }

        // EVENTS
        private void Sprinklers_sprinklersChanged(string actionName)
        {
            // The wait cursor covers any reload below and is reset afterwards for every action
            // name.
            res.waitCursor();
            // insert, delete, reset and showResults reload the grid; "update" and unrecognised
            // names leave it unchanged.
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
            // Both handlers are detached while the combo is rebuilt, so setting ItemsSource and
            // SelectedValue in reloadCombo doesn't run CbxDesignArea_SelectionChanged and any
            // designAreaChanged raised meanwhile isn't handled again.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            // Checked on its own before the else-if chain; no action name matches more than one
            // branch, so at most one reload happens.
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
            // Runs for every action, including "update" and unknown names, so the empty-state
            // button tracks the design area count.
            setVisibility();
            // Reattached only after the rebuild finishes.
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
        }


        // Add Area
        private void BtnAddDA_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Both btnAddDA and btnAddFirstDA call this handler; clearing btnAddFirstDA's Selected
            // state happens whichever button was clicked.
            btnAddFirstDA.Selected = false;
            addDesignArea();
        }

        // Delete Area
        private void BtnDeleteDA_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            delDesignArea();
        }

        private void BtnDupDA_MouseUp(object sender, MouseButtonEventArgs e)
        {
            dupDesignArea();
        }

        // Add Sprinkler
        private void BtnAdd_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnAdd.Selected = false;
            // With a current row, the new sprinkler is seeded from that row's Id, K factor,
            // minimum pressure and minimum flow; without one it is inserted with all four values
            // zero.
            if (dgvArea.CurrentItem != null)
            {
                DataRow dr = ((DataRowView)dgvArea.CurrentItem).Row;
                // setRow loads the current row into the table object so its properties hold that
                // row's values for the insert call.
                vCalcData.table.sprinklers.setRow(dr);
                vCalcData.table.sprinklers.insert(vCalcData.table.sprinklers.Id, 
                    vCalcData.table.sprinklers.KFactor,
                    vCalcData.table.sprinklers.MinPressure, 
                    vCalcData.table.sprinklers.MinFlow);
            }
            else
            {
                vCalcData.table.sprinklers.insert(0L, 0D, 0D, 0D);
            }
        }

        private void BtnLoc_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DataRow dr = ((DataRowView)dgvArea.CurrentItem).Row;
            vCalcData.table.sprinklers.setRow(dr);
            // isValidRow returning 0 is the go-ahead; any other result skips locating the node.
            bool e2 = vCalcData.table.sprinklers.isValidRow(vCalcData.table.sprinklers.Id) != 0;
            if (!e2)
            {
                // Shows the row's node through HACommands, then raises the node zoom event for the
                // same node id.
                RevitCmdNameSpace.HACommands.showMe(vCalcData.table.sprinklers.NodeId, 2);
                vCalcData.table.nodeNames.CallNodeZoomEvent(vCalcData.table.sprinklers.NodeId);
            }
        }

        private void BtnDelete_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DataRow dr = ((DataRowView)dgvArea.CurrentItem).Row;
            vCalcData.table.sprinklers.setRow(dr);
            // Same go-ahead test as BtnLoc_MouseUp: only a 0 result from isValidRow leads to the
            // confirmation prompt.
            bool e2 = vCalcData.table.sprinklers.isValidRow(vCalcData.table.sprinklers.Id) != 0;
            if (!e2)
            {
                System.Windows.Forms.DialogResult dialogResult = MsgBox.Show("Are you sure you want to delete row #" + 
                    vCalcData.table.sprinklers.Id + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk);
                if (dialogResult == System.Windows.Forms.DialogResult.Yes)
                {
                    try
                    {
                        // Deletion only happens after a Yes answer; any exception is logged
                        // through log.fatal, not rethrown.
                        vCalcData.table.sprinklers.delete(vCalcData.table.sprinklers.Id);
                    }
                    catch (Exception e3)
                    {
                        log.fatal(log.eApp.vcalc, "delComponent() unable to delete? " + e3.Message, true);
                    }
                }
            }
        }

        /// <summary>
        /// LOCALIZATION + VISIBILITY
        /// </summary>
        public void localize(string name = "")
        {
            // Each header is a translated label; the Id header is padded with three spaces on each
            // side, and the value columns add their unit on a second line, e.g. Density over "[" +
            // strGpmFt2 + "]".
            this.hdrId.Header = "   " + res.Str("Id") + "   ";
            this.hdrNode.Header = res.Str("Node");
            this.hdrKfactor.Header = res.Str("K Factor");
            this.hdrDensity.Header = res.Str("Density") + Environment.NewLine +
                "[" + ConvertMetricImperial.strGpmFt2 + "]";
            this.hdrArea.Header = res.Str("Area")  + Environment.NewLine +
                "[" + ConvertMetricImperial.strFeet2 + "]";
            this.hdrMinPressure.Header = res.Str("Min. Pressure") + Environment.NewLine +
                "[" + ConvertMetricImperial.strPsi + "]";
            this.hdrMinFlow.Header = res.Str("Min. Flow") + Environment.NewLine +
                "[" + ConvertMetricImperial.strGpm + "]";
            this.hdrRealFlow.Header= res.Str("Real Flow ") + Environment.NewLine +
                "[" + ConvertMetricImperial.strGpm + "]";
            this.hdrPressure.Header= res.Str("Pressure") + Environment.NewLine +
                "[" + ConvertMetricImperial.strPsi + "]";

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

            // Finishes by updating the empty-state visibility, so every localization pass also
            // refreshes the first-design-area button text.
            setVisibility();
        }

        private void setVisibility()
        {
            // True when the design areas table is missing or empty; with 0 rows the combo group
            // collapses and only the "Add Design Area" button shows, with 1 or more rows it is the
            // other way round.
            bool y = vCalcData.table.designAreas == null || vCalcData.table.designAreas.dt.Rows.Count == 0;
            grpDesignArea.Visibility = (y ? Visibility.Collapsed : Visibility.Visible);
            btnAddFirstDA.Visibility = (y ? Visibility.Visible : Visibility.Collapsed);
            btnAddFirstDA.Text = res.Str("Add Design Area");
        }

        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null SelectedValue, as when ItemsSource is set to null, is ignored.
            if (((Selector)sender).SelectedValue == null) return;

            // SelectedValuePath is "id", so SelectedValue is the design area id; it is read only
            // when it differs from the current Id, so reselecting the current area doesn't read
            // again.
            long num = (long)((Selector)sender).SelectedValue;
            if (num != vCalcData.table.designAreas.Id)
            {
                vCalcData.table.designAreas.read(num, true);
            }
        }
        private void reloadCombo()
        {
            // read() returns the row count; with none the combo is unbound instead of showing an
            // empty list.
            if (vCalcData.table.designAreas.read() > 0)
            {
                cbxDesignArea.DisplayMemberPath = "name";
                cbxDesignArea.SelectedValuePath = "id";
                cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dt.DefaultView;
                // Set after ItemsSource so the combo selects the current design area's id.
                cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
            }
            else
            {
                cbxDesignArea.ItemsSource = null;
            }
        }

        private void reloadDataGrid()
        {
            // Without a valid design area the grid is emptied and hidden.
            if (vCalcData.DesignAreas.isValidDesignArea)
            {
                vCalcData.table.sprinklers.read();
                dgvArea.ItemsSource = vCalcData.table.sprinklers.dt.DefaultView;
                
                // btnAdd and the grid are mutually exclusive: with 0 rows the grid collapses and
                // btnAdd shows, with 3 rows btnAdd collapses and the grid shows.
                btnAdd.Visibility = (vCalcData.table.sprinklers.dt.Rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible);
                dgvArea.Visibility = (vCalcData.table.sprinklers.dt.Rows.Count == 0 ? Visibility.Collapsed : Visibility.Visible);
            }
            else
            {
                dgvArea.Visibility = Visibility.Collapsed;
                dgvArea.ItemsSource = null;
                // Hidden, unlike Collapsed, keeps the button's layout space while it is invisible.
                btnAdd.Visibility = Visibility.Hidden;
            }
        }

        private void dgvArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The type is compared by name, so only columns whose runtime type is exactly
            // DataGridTextColumn match; a null CurrentColumn makes the test false.
            if (((DataGrid)e.Source).CurrentColumn?.GetType().Name ==
                    "DataGridTextColumn" && e.Key == Key.Return)
            {
                // Marking Enter handled stops the grid's own Enter handling; a synthetic Tab
                // key-down is then sent through the input manager, so Enter moves to the next cell
                // as Tab would.
                e.Handled = true;
                KeyEventArgs keyEventArg = new KeyEventArgs(e.KeyboardDevice,
                                                             e.InputSource,
                                                             e.Timestamp,
                                                             Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager
                    .Current
                    .ProcessInput(keyEventArg);
            }
        }

        // ADD - DUPLICATE - DELETE
        private void addDesignArea()
        {
            try
            {
                // success is set true at each pass, so an empty name ends the loop without
                // inserting, and only a name failing validate sets it false and reopens the
                // dialog.
                bool success = false;
                while (!success)
                {
                    string NewName = "";
                    // The name is read back from pfn.NewName after ShowDialog, not from the local
                    // passed by ref.
                    vCalc.Dialogs.PromptForName pfn = new vCalc.Dialogs.PromptForName(ref NewName);
                    pfn.lblNew.Text = ZenbeRel.res.Str("New Design Area Name");
                    pfn.Title = ZenbeRel.res.Str("Add Design Area");
                    pfn.ShowDialog();
                    success = true;
                    if (pfn.NewName.Length > 0)
                    {
                        if (vCalcData.table.designAreas.validate(pfn.NewName))
                        {
                            // The new design area is inserted with 0 as its second argument.
                            vCalcData.table.designAreas.insert(pfn.NewName, 0L);
                        }
                        else
                        {
                            success = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures from the dialog or the data layer are logged and end the loop.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vcalc, 
                    "Unexpected error in addDesignArea() " + 
                    ex.Message, true);
            }
        }
        private void dupDesignArea()
        {
            try
            {
                // Same prompt loop as addDesignArea: empty input ends it, a name failing validate
                // reopens the dialog, a valid one is passed to duplicate.
                bool success = false;
                while (!success)
                {
                    string NewName = "";
                    vCalc.Dialogs.PromptForName pfn = new vCalc.Dialogs.PromptForName(ref NewName);
                    pfn.lblNew.Text = res.Str("Duplicate Design Area Name");
                    pfn.Title = res.Str("Duplicate Design Area");
                    pfn.ShowDialog();
                    success = true;
                    if (pfn.NewName.Length > 0)
                    {
                        if (vCalcData.table.designAreas.validate(pfn.NewName))
                        {
                            vCalcData.table.designAreas.duplicate(pfn.NewName);
                        }
                        else
                        {
                            success = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vcalc, 
                    "Unexpected error in addDesignArea() " + 
                    ex.Message, true);
            }
        }
        private void delDesignArea()
        {
            // The selected id is read into the table object first, so the Name shown in the prompt
            // and the Id deleted both refer to the combo's selection.
            long id = (long)cbxDesignArea.SelectedValue;
            vCalcData.table.designAreas.read(id, true);
            string verifyMsg = "Are you sure you want to delete design area '" + vCalcData.table.designAreas.Name + "' ?";
            System.Windows.Forms.DialogResult dialogResult = MsgBox.Show(verifyMsg, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk);
            if (dialogResult == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    // Deleting only after Yes; exceptions are logged through log.fatal, not
                    // rethrown.
                    vCalcData.table.designAreas.delete(vCalcData.table.designAreas.Id);
                }
                catch (Exception ex)
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vcalc, 
                        "delDesignArea() unable to delete? " + 
                        ex.Message, true);
                }
            }
        }
        private void Frame_Messages_showMeError(string action, string tableName, 
                                                long recId, string SortMemberPath)
        {
            // Messages for other tables are ignored; for the sprinklers table the main tab control
            // is switched to index 4 when a main window exists, and the grid is positioned on
            // recId using SortMemberPath.
            if (tableName == vCalcData.table.sprinklers.TableName)
            {
                if (DalsaVia.appInfo.mainWindow != null)
                {
                    DalsaVia.appInfo.mainWindow.mainTabControl.SelectedIndex = 4;
                }
                BelsaVia.DataGridViewUtils.PositionTovCalc(this.dgvArea, recId, SortMemberPath);
            }
        }
    }
}
