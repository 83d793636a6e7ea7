/*
 * Shows the simple-pipe rows of the current project in a grid, together with a combo box for
 * choosing the design area whose results are listed. Page_Loaded subscribes to project,
 * configuration, calculation, unit, localization and design-area events through eventsOn, and
 * Page_Unloaded removes them through eventsOff. Most of these events end in reloadGrid, which
 * reads table.simplePipes again and rebinds the grid. Users may edit only the start and end node
 * name cells; each edit is written through table.simplePipes, and the grid is reloaded afterwards
 * on the dispatcher. A button syncs the significant nodes with the simple pipes, after optionally
 * resetting them first.
 */
using vCalcData;
using vCalc.Managers;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using BelsaVia;
using System.Windows.Forms;
using ZenbeRel;
using ControlLib;
using vCalc.helpers;
using vCalc.Calculations;

namespace vCalc.tabs
{
    using System.Diagnostics.Tracing;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Threading;

    public partial class tab07_SimplePipe : Page
    {
        /// <summary>
        /// True only while a node name edit is being written. During that time the
        /// calculation-state handler skips its reload.
        /// </summary>
        private bool isCommittingNodeNameEdit;

        public tab07_SimplePipe()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Accepts committed edits of the startNodeName and endNodeName columns only. Any other
        /// commit is cancelled and the grid reloads, so the cell shows the stored value again.
        /// </summary>
        private void DgvSimplePipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditAction != DataGridEditAction.Commit)
            {
                return;
            }

            DataGridBoundColumn column = e.Column as DataGridBoundColumn;
            System.Windows.Controls.TextBox editingTextBox = e.EditingElement as System.Windows.Controls.TextBox;
            DataRowView rowView = e.Row.Item as DataRowView;
            // The column's binding path names the field that setFieldValue writes.
            string bindingPath = (column?.Binding as Binding)?.Path?.Path;

            if (editingTextBox == null || rowView == null ||
                (bindingPath != "startNodeName" && bindingPath != "endNodeName"))
            {
                e.Cancel = true;
                ScheduleGridReload(true);
                return;
            }

            bool bCommitted = false;

            try
            {
                // Set before the value is written so that calculation-state events raised during
                // the write do not rebind the grid in the middle of the edit.
                isCommittingNodeNameEdit = true;
                table.simplePipes.setRow(rowView.Row);
                // When setFieldValue returns false the edit is cancelled, and the reload below
                // then reverts the cell.
                bCommitted = table.simplePipes.setFieldValue(bindingPath, editingTextBox.Text);
                if (!bCommitted)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                log.warn(log.eApp.uiElement, "Simple Sections node name edit failed: " + ex.Message);
            }
            finally
            {
                isCommittingNodeNameEdit = false;
                // A reload is always scheduled, and the cell edit is cancelled as well when
                // nothing was committed, including when an exception was thrown.
                ScheduleGridReload(!bCommitted);
            }
        }

        private void ScheduleGridReload(bool cancelEdit)
        {
            // Background priority runs the reload only after the grid has finished handling the
            // current edit-ending, rather than replacing ItemsSource from inside that handler.
            dgvSimplePipe.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (cancelEdit)
                {
                    dgvSimplePipe.CancelEdit(DataGridEditingUnit.Cell);
                }

                // The page may have been unloaded before the queued work runs, and then no reload
                // is done.
                if (IsLoaded)
                {
                    reloadGrid();
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// A "close" action is ignored. Any other project change reattaches the combo handler,
        /// reloads the grid and reapplies the column order.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            if (action == "close")
            {
                return;
            }

            // Removing before adding leaves exactly one subscription, however many were attached
            // before.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;

            reloadGrid();
            setReverseInputColumnOrder();
        }
        private void eventsOff()
        {
            ProjectInformation.configChangedEvent -= ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            hydraulicCalculation.urgentCalculationStateChangedEvent -= HydraulicCalculation_calculationStateChangedEvent;
            res.localizationEvent -= localize;
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            ConvertMetricImperial.massSystemChangedEvent -= Tab07_SimplePipe_massSystemChangedEvent;
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            dgvSimplePipe.CellEditEnding -= DgvSimplePipe_CellEditEnding;
        }

        /// <summary>
        /// Calling eventsOff first keeps a repeated Page_Loaded from subscribing the handlers
        /// twice.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();
            reloadGrid();
            ConvertMetricImperial.massSystemChangedEvent += Tab07_SimplePipe_massSystemChangedEvent;
            ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            hydraulicCalculation.urgentCalculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
            res.localizationEvent += localize;
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
            dgvSimplePipe.CellEditEnding += DgvSimplePipe_CellEditEnding;
        }

        private void Tab07_SimplePipe_massSystemChangedEvent(long newMassSystem)
        {
            localize();
            reloadGrid();
        }

        /// <summary>
        /// Calculation-state changes reload the grid unless a node name edit is being written.
        /// </summary>
        private void HydraulicCalculation_calculationStateChangedEvent(eCalcStatus status)
        {
            if (isCommittingNodeNameEdit)
            {
                return;
            }

            reloadGrid();
        }
        private void ProjectInformation_configChangedEvent(string configName)
        {
            // With no project information loaded, configuration changes are ignored.
            if (vCalcData.table.projectInformation == null)
            {
                return;
            }

            // Only the reverse_input setting changes the column order, but every configuration
            // change relocalizes and reloads.
            if (configName == "reverse_input")
            {
                setReverseInputColumnOrder();
            }
            localize();
            reloadGrid();
        }

        private void reloadGrid()
        {
            // A read that returns 0 or less leaves the grid with no source rather than an empty
            // view.
            if (vCalcData.table.simplePipes.read() > 0)
            {
                dgvSimplePipe.ItemsSource = vCalcData.table.simplePipes.dt.DefaultView;
            }
            else
            {
                dgvSimplePipe.ItemsSource = null;
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            reloadCombo();
            eventsOn();
            setReverseInputColumnOrder();
        }

        private void reloadCombo()
        {
            // Handlers are detached while the combo is filled, so setting SelectedValue does not
            // re-enter CbxDesignArea_SelectionChanged or this method through designAreaChanged;
            // they are attached again at the end.
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

            vCalcData.table.designAreas.read();
            // Without a valid design area the combo is emptied.
            if (vCalcData.DesignAreas.isValidDesignArea)
            {
                cbxDesignArea.DisplayMemberPath = "name";
                cbxDesignArea.SelectedValuePath = "id";
                cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dt.DefaultView;
                cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
            }
            else
            {
                cbxDesignArea.ItemsSource = null;
            }
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        /// <summary>
        /// An "insert", "delete" or "read" action reloads both the combo and the grid, while
        /// "update" and any other action name change nothing.
        /// </summary>
        private void DesignAreas_designAreaChanged(string actionName)
        {
            if (actionName == "insert")
            {
                reloadCombo();
                reloadGrid();
                return;
            }

            if (actionName == "delete")
            {
                reloadCombo();
                reloadGrid();
                return;
            }

            if (actionName == "update")
            {
                return;
            }

            if (actionName == "read")
            {
                reloadCombo();
                reloadGrid();
                return;
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            btnSetSignificant.Text = res.Str("Sync Significant Nodes");
            lblDesignArea.Text = res.Str("Results for design area");
            spId.Header = "   " + res.Str("Id") + "   ";
            spStart.Header = res.Str("Start");
            spEnd.Header = res.Str("End");
            spPipeSchedule.Header = res.Str("Pipe Schedule");
            // Unit suffixes come from ConvertMetricImperial, so a change of mass system calls
            // localize again to update these headers.
            spPipeLength.Header = res.Str("Pipe Length ") + "[" + ConvertMetricImperial.strFeet + "]";
            spEql.Header = res.Str("EQL ") + "[" + ConvertMetricImperial.strFeet + "]";
            spLength.Header = res.Str("Length ") + "[" + ConvertMetricImperial.strFeet + "]";
            spDia.Header = res.Str("Diameter ") + "[" + ConvertMetricImperial.strInch + "]";
            spStartElevation.Header = res.Str("Start Elevation") + "[" + ConvertMetricImperial.strFeet + "]";
            spEndElevation.Header = res.Str("End  Elevation ") + "[" + ConvertMetricImperial.strFeet + "]";
            spPf.Header = res.Str("Pf ") + "[" + ConvertMetricImperial.strPsi + "]";
            spPE.Header = res.Str("Pe ") + "[" + ConvertMetricImperial.strPsi + "]";
            spFlow.Header = res.Str("Flow ") + "[" + ConvertMetricImperial.strGpm + "]";
            spSPre.Header = res.Str("Start Pressure ") + "[" + ConvertMetricImperial.strPsi + "]";
            spEPre.Header = res.Str("End Pressure ") + "[" + ConvertMetricImperial.strPsi + "]";
            spComponents.Header = res.Str("Components");
            spVel.Header = res.Str("Velocity ") + "[" + ConvertMetricImperial.strFPS + "]";
            spPump.Header = res.Str("Pump Effect ") + "[" + ConvertMetricImperial.strPsi + "]";
            spCurve.Header = res.Str("Curve Effect ") + "[" + ConvertMetricImperial.strPsi + "]";
            spReynolds.Header = res.Str("Reynolds");
            spdwf.Header = res.Str("dw_f");
           
        }
        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection, such as when the combo is emptied, is ignored; otherwise the id
            // from SelectedValuePath "id" is read as a long and passed to table.designAreas.read.
            if (((Selector)sender).SelectedValue == null)
                return;
            long value = (long)((Selector)sender).SelectedValue;
            table.designAreas.read(value, true);
        }
        private void setReverseInputColumnOrder()
        {
            // Template columns have no Binding and are skipped. When ReverseInput is 1,
            // endNodeName, end_elevation and end_pressure move to display indexes 1, 9 and 14;
            // otherwise they go to 2, 10 and 15.
            foreach (DataGridColumn column in dgvSimplePipe.Columns)
            {
                if (column.GetType().Name != "DataGridTemplateColumn")
                {
                    if (((Binding)((DataGridBoundColumn)column).Binding).Path.Path == "endNodeName")
                        column.DisplayIndex = table.projectInformation.ReverseInput == 1 ? 1 : 2;
                    if (((Binding)((DataGridBoundColumn)column).Binding).Path.Path == "end_elevation")
                        column.DisplayIndex = table.projectInformation.ReverseInput == 1 ? 9 : 10;
                    if (((Binding)((DataGridBoundColumn)column).Binding).Path.Path == "end_pressure")
                        column.DisplayIndex = table.projectInformation.ReverseInput == 1 ? 14 : 15;
                }
            }
        }

        private void btnSetSignificant_Click(object sender, EventArgs e)
        {
            btnSetSignificant.Selected = false;
            // Yes resets the significant nodes and then syncs them, No only syncs them, and Cancel
            // or any other answer does nothing.
            DialogResult yno = MsgBox.Show("Would you like to clear existing significant nodes as well?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Asterisk);

            if (yno == System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    // The wait cursor is always restored in finally, and errors are logged instead
                    // of being passed to the caller.
                    res.waitCursor();
                    table.nodeNames.ResetSignificant();

                    table.nodeNames.SyncWithSimplePipes();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.uiElement, "SyncSignificant encountered an error: " + ex.Message, true);
                }
                finally
                {
                    res.normalCursor();
                }
            }
            else if (yno == System.Windows.Forms.DialogResult.Cancel)
            {
                return;
            }
            else if (yno == System.Windows.Forms.DialogResult.No)
            {
                try
                {
                    res.waitCursor();
                    table.nodeNames.SyncWithSimplePipes();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.uiElement, "SyncSignificant encountered an error: " + ex.Message, true);
                }
                finally
                {
                    res.normalCursor();
                }
            }
            else
            {
                return;
            }
            
        }
    }
}
