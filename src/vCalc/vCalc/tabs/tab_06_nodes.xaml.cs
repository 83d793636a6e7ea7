/*
 * Shows and edits a grid of node names held in vCalcData.table.nodeNames, and keeps it in step
 * with that data through static events. Handlers are attached in the constructor and again on
 * Loaded, and removed on Unloaded. Without that, the static events would keep the page alive and
 * reacting after it leaves the screen. Loading, project changes, node-name changes and most
 * sprinkler actions all end in reloadDataGrid, which re-reads the table. Every edit or button
 * handler first makes a grid row the table object's current row with setRow, and then acts through
 * that shared table object.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using ControlLib;
using OxyPlot;
using RevitCmdNameSpace;
using BelsaVia;
using ZenbeRel;
using static vCalc.helpers.fileManager;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab06 nodes.xaml
    /// </summary>
    public partial class tab06_Nodes : System.Windows.Controls.Page
    {
        public tab06_Nodes()
        {
            InitializeComponent();
            eventsOn();
            this.Unloaded += Tab06_Nodes_Unloaded;
            this.Loaded += Tab06_Nodes_Loaded;
            localize();
        }

        private void DgvArea_BeginningEdit(object? sender, DataGridBeginningEditEventArgs e)
        {
        }

        private void dgvArea_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // do something after editing, i.e. set new data values
            try
            {
                if (e.EditAction == DataGridEditAction.Cancel)
                { return; }
                // find row and exit edit
                System.Data.DataRow dr = ((DataRowView)e.Row.Item).Row;
                // The column's binding path is used as the field name, so a column bound to
                // is_sprinkler gives "is_sprinkler" for setFieldValue.
                string name = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                // The row's pending edit is committed before setRow, and setRow always runs before
                // setFieldValue, which itself takes only a field name and a value.
                dr.EndEdit();
                vCalcData.table.nodeNames.setRow(dr);

                // is these are toggle buttons and not textboxes
                if (name == "is_sprinkler")
                {
                    // Checkbox columns edit through a ToggleButton, so their value is the nullable
                    // IsChecked, not text. The TextBox cast further down would throw for them,
                    // which is why they return early.
                    vCalcData.table.nodeNames.setFieldValue(name, ((ToggleButton)e.EditingElement).IsChecked);
                    return;
                }
                if (name == "is_significant")
                {
                    vCalcData.table.nodeNames.setFieldValue(name, ((ToggleButton)e.EditingElement).IsChecked);
                    return;
                }
                // When setFieldValue reports no change, the editor text is set back to the row's
                // stored value, so a rejected entry does not stay on screen.
                bool valueChanged = vCalcData.table.nodeNames.setFieldValue(name, ((TextBox)e.EditingElement).Text);
                if (valueChanged == false)
                {
                    ((TextBox)e.EditingElement).Text = Convert.ToString(dr[name]);
                }


            }
            catch
            {
                // if something bad happens show nothing was changed
                e.Cancel = true;
            }
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A "close" action changes nothing, and the grid keeps whatever source it already had.
            if (action == "close")
            { return; }

            localize();
            bindControls();
            reloadDataGrid();


        }

        private void eventsOn()
        {
            // Detaching first means eventsOn can run from both the constructor and Loaded without
            // attaching any handler twice. Without it, each event would fire its handler twice.
            eventsOff();

            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vCalcData.Sprinklers.sprinklersChanged += Sprinklers_sprinklersChanged;
            vCalcData.NodeNames.nodenameChanged += NodeNames_nodenameChanged;


            res.localizationEvent += localize;
            this.btnAdd.MouseUp += BtnAdd_MouseUp;

            this.dgvNodeNames.BeginningEdit += DgvArea_BeginningEdit;
            this.dgvNodeNames.CellEditEnding += dgvArea_CellEditEnding;
            this.dgvNodeNames.PreviewKeyDown += dgvArea_PreviewKeyDown;


        }

        /// <summary>
        /// Any action on any id reloads the whole grid; neither argument is used.
        /// </summary>
        private void NodeNames_nodenameChanged(string action, long id)
        {
            reloadDataGrid();
        }

        private void eventsOff()
        {
            vCalc.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vCalcData.Sprinklers.sprinklersChanged -= Sprinklers_sprinklersChanged;
            vCalcData.NodeNames.nodenameChanged -= NodeNames_nodenameChanged;
            res.localizationEvent -= localize;
            this.btnAdd.MouseUp -= BtnAdd_MouseUp;


            this.dgvNodeNames.BeginningEdit -= DgvArea_BeginningEdit;
            this.dgvNodeNames.CellEditEnding -= dgvArea_CellEditEnding;
            this.dgvNodeNames.PreviewKeyDown -= dgvArea_PreviewKeyDown;


        }

        private void Tab06_Nodes_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded reuses the project-change path with an action other than "close", so headers
            // are re-localized and the grid is reloaded every time the page is shown.
            FileManager_projectChangedEvent(false, false, "reloadeverything");
            // This re-attaches the handlers that Unloaded removed, so a page that is unloaded and
            // loaded again still reacts to data changes.
            eventsOn();
        }

        private void Tab06_Nodes_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void Sprinklers_sprinklersChanged(string actionName)
        {

            // The normal cursor is restored in finally, so it returns even if a reload throws.
            res.waitCursor();
            try
            {

                if (actionName == "insert")
                {
                    reloadDataGrid();
                    return;
                }

                if (actionName == "delete" || actionName == "reset")
                {
                    reloadDataGrid();
                    return;
                }

                // "update" leaves the grid as it is. Insert, delete, reset and showResults reload
                // it, and any other action name does nothing.
                if (actionName == "update")
                { return; }

                if (actionName == "showResults")
                {
                    reloadDataGrid();
                    return;
                }




                return;




            }
            finally
            {
                res.normalCursor();
            }



        }

        #region YOUR METHODS

        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnAdd.Selected = false;

            // With a current row, the new row copies that row's kind. A sprinkler row (Sprinkler
            // == 1) gets the next free sprinkler name and 1L; any other row gets the next free
            // node name and 0L. The button is visible only while the grid is empty, and then
            // CurrentItem is null, so the last insert, a plain node, runs.
            if (dgvNodeNames.CurrentItem != null)
            {
                DataRow curRow = ((DataRowView)dgvNodeNames.CurrentItem).Row;
                vCalcData.table.nodeNames.setRow(curRow);

                if (vCalcData.table.nodeNames.Sprinkler == 1)
                {
                    vCalcData.table.nodeNames.insert(vCalcData.table.nodeNames.nextFreeId(), vCalcData.table.nodeNames.findNextFreeSprinklerName(), 1L, 0d);
                    return;
                }
                vCalcData.table.nodeNames.insert(vCalcData.table.nodeNames.nextFreeId(), vCalcData.table.nodeNames.findNextFreeNodeName(), 0L, 0d);
                return;

            }


            vCalcData.table.nodeNames.insert(vCalcData.table.nodeNames.nextFreeId(), vCalcData.table.nodeNames.findNextFreeNodeName(), 0L, 0d);

        }

        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Relies on the grid having a current row, because CurrentItem is cast without a
            // check.
            DataRow curRow = ((DataRowView)dgvNodeNames.CurrentItem).Row;
            vCalcData.table.nodeNames.setRow(curRow);
            // The selected row's Node is passed to HACommands.showMe and then raised through
            // CallNodeZoomEvent for any listeners.
            HACommands.showMe(vCalcData.table.nodeNames.Node, 2);
            vCalcData.table.nodeNames.CallNodeZoomEvent(vCalcData.table.nodeNames.Node);
        }

        private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DataRow curRow = ((DataRowView)dgvNodeNames.CurrentItem).Row;
            vCalcData.table.nodeNames.setRow(curRow);

            // The row is deleted only on Yes. The prompt shows the row's Id, while delete is keyed
            // by Node.
            if (MsgBox.Show("Are you sure you want to delete row #" + vCalcData.table.nodeNames.Id + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    vCalcData.table.nodeNames.delete(vCalcData.table.nodeNames.Node);
                }
                catch (Exception ex)
                {
                    // A failed delete is logged through log.fatal rather than rethrown, so the
                    // handler returns normally.
                    log.fatal(log.eApp.vCalc, "delComponent() unable to delete? " + ex.Message, true);

                }
            }
        }



        public void localize(string name = "")
        {
            hdrId.Header = "   " + res.Str("Id") + "   ";
            hdrNode.Header = res.Str("Node ID");
            hdrNodeName.Header = res.Str("Node name");
            hdrSprinkler.Header = res.Str("Sprinkler ?");
            // The elevation header carries its unit on a second line, taken from
            // ConvertMetricImperial.strFeet.
            hdrElevation.Header = res.Str("Elevation") + Environment.NewLine + "[" + ConvertMetricImperial.strFeet + "]";
            hdrSignificant.Header = res.Str("Force Significant ?");
            this.btnResetSignificant.Text = res.Str("Reset Significant Nodes");
            btnAdd.Text = res.Str("Add sprinkler");

            // Column 2 is made visible whatever the display style. hdrNode is shown only when
            // displayStyle is ShowAllColumns, and collapsed otherwise.
            this.dgvNodeNames.Columns[2].Visibility = System.Windows.Visibility.Visible;
            this.hdrNode.Visibility = configNameSpace.configHA.displayStyle == (int)configNameSpace.configHA.DisplayStyle.ShowAllColumns ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;


        }

        private void bindControls()
        {
        }

        /// <summary>
        /// Shows the grid only when the node table exists and holds rows; otherwise the grid is
        /// hidden with no source and the add button is shown, so the first node can be added.
        /// </summary>
        private void reloadDataGrid()
        {
            if (vCalcData.table.nodeNames.dt != null && vCalcData.table.nodeNames.dt.Rows.Count > 0)
            {
                // The row-count test above uses the table as it stood before read() is called.
                vCalcData.table.nodeNames.read();
                try
                {
                    dgvNodeNames.ItemsSource = vCalcData.table.nodeNames.dt.DefaultView;
                }
                catch
                {

                }
                // Inside this branch the count is always above zero, so the add button always ends
                // up hidden and the grid visible here; rows are added with the row's plus.
                this.btnAdd.Visibility = vCalcData.table.nodeNames.dt.Rows.Count > 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;
                this.dgvNodeNames.Visibility = vCalcData.table.nodeNames.dt.Rows.Count == 0 ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible;

                return;
            }
            // With a null table or no rows, the source is cleared so no old rows remain, and
            // btnAdd becomes the only way to add the first node.
            this.dgvNodeNames.Visibility = System.Windows.Visibility.Hidden;
            dgvNodeNames.ItemsSource = null;
            this.btnAdd.Visibility = System.Windows.Visibility.Visible;




        }

        private void dgvArea_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // enter moves on to the next cell like tab
            if (e.Key == Key.Enter)
            {
                e.Handled = true;

                // A Tab key event is built from the Enter press's device, input source and
                // timestamp and pushed through InputManager, so the grid moves on as if Tab were
                // pressed. Marking Enter handled stops the DataGrid's own move to the next row.
                var tb = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(tb);
            }


        }
        #endregion



        private void btnResetSignificant_Click(object sender, EventArgs e)
        {
            res.waitCursor();
            this.btnResetSignificant.Selected = false;

            // Only the table is asked to reset here; this handler does not reload the grid itself.
            vCalcData.table.nodeNames.ResetSignificant(true);


            res.normalCursor();

        }
    }
}
