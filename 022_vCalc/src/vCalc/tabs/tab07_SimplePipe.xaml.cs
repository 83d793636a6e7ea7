/*
 * Shows simple pipe results for the selected design area in a grid, with localized headers that
 * carry unit labels, and a combo box that switches the design area. Page_Loaded localizes, fills
 * the combo, subscribes to static project, calculation, localization, design-area and unit events,
 * and sets the column order for reverse input; Page_Unloaded detaches those events again. Only the
 * start and end node name cells can be edited: an edit is written through
 * vCalcData.table.simplePipes and the grid is reloaded afterwards on the dispatcher. A flag set
 * during that write stops calculation-state events from reloading the grid mid-edit. A button
 * syncs significant node names with the simple pipes, optionally resetting them first.
 */
using ControlLib;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab07_SimplePipe.xaml
    /// </summary>
    public partial class tab07_SimplePipe : Page
    {
        /// <summary>
        /// True only while a node name edit is being written to the data layer; checked by the
        /// calculation-state handler.
        /// </summary>
        private bool isCommittingNodeNameEdit = false;

        public tab07_SimplePipe() => InitializeComponent();

        private void DgvSimplePipe_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit writes nothing and schedules no reload.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;

            // Edits that are not a bound column with a TextBox editor on a DataRowView row are
            // rejected, and the grid reverts to the stored data.
            if (e.Column is not DataGridBoundColumn column ||
                e.EditingElement is not TextBox editor ||
                e.Row.Item is not DataRowView currentRowView)
            {
                e.Cancel = true;
                ScheduleGridReload(cancelEdit: true);
                return;
            }

            // The column name is the binding path, or empty when the column has no plain Binding;
            // only the two node name columns may change.
            string columnName = (column.Binding as System.Windows.Data.Binding)?.Path?.Path ?? string.Empty;
            if (columnName != "startNodeName" && columnName != "endNodeName")
            {
                e.Cancel = true;
                ScheduleGridReload(cancelEdit: true);
                return;
            }

            bool handled = false;
            try
            {
                isCommittingNodeNameEdit = true;
                // The data layer is positioned on the edited row before the field is set; a false
                // result rejects the edit.
                vCalcData.table.simplePipes.setRow(currentRowView.Row);
                handled = vCalcData.table.simplePipes.setFieldValue(columnName, editor.Text);
                if(!handled)
                {
                    e.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                e.Cancel = true;
                BelsaVia.log.warn(BelsaVia.log.eApp.Simple_Sections, "Simple Sections node name edit failed: " + ex.Message);  
            }
            finally
            {
                isCommittingNodeNameEdit = false; // Done with the edit.
                // The reload runs whether or not the write succeeded; the pending cell edit is
                // cancelled only when it was not handled, so rejected text is dropped.
                ScheduleGridReload(cancelEdit: !handled);
            }
        }
        private void ScheduleGridReload(bool cancelEdit)
        {
            // Deferred at Background priority so that it runs after the grid finishes ending the
            // edit, rather than replacing ItemsSource while the edit is still open.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (cancelEdit)
                    dgvSimplePipe.CancelEdit(DataGridEditingUnit.Cell);

                // Skipped if the page was unloaded before the queued work ran.
                if (IsLoaded)
                    reloadGrid();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            if (action == "close")
                return;

            // Two removals and then one add leave exactly one subscription, even if the handler
            // had been attached twice, since each removal drops one.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
            reloadGrid();
            setReverseInputColumnOrder();
        }

        private void eventsOff()
        {
            vCalcData.ProjectInformation.configChangedEvent -= ProjectInformation_configChangedEvent;
            vCalc.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vCalc.Calculations.hydraulicCalculation.urgentCalculationStateChangedEvent -= HydraulicCalculation_calculationStateChangedEvent;
            ZenbeRel.res.localizationEvent -= localize;
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent -= Tab07_SimplePipe_massSystemChangedEvent;

            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

            dgvSimplePipe.CellEditEnding -= DgvSimplePipe_CellEditEnding;
        }
        private void eventsOn()
        {
            // Detaching first makes repeated Loaded events harmless: each static event ends up
            // with a single handler from this page.
            eventsOff();
            reloadGrid();
            BelsaVia.ConvertMetricImperial.massSystemChangedEvent += Tab07_SimplePipe_massSystemChangedEvent;

            vCalcData.ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            vCalc.Calculations.hydraulicCalculation.urgentCalculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
            ZenbeRel.res.localizationEvent += localize;
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;

            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;

            dgvSimplePipe.CellEditEnding += DgvSimplePipe_CellEditEnding;
        }
        private void Tab07_SimplePipe_massSystemChangedEvent(long newMassSystem)
        {
                // Headers carry unit labels and the values depend on the unit system, so both are
                // refreshed.
                localize();
                reloadGrid();
        }

        private void HydraulicCalculation_calculationStateChangedEvent(vCalc.Calculations.eCalcStatus status)
        {
            if (this.isCommittingNodeNameEdit)
                return; // Avoids reloading the grid while a node name edit is being applied, which can cause issues.
            
            reloadGrid();
        }
        private void ProjectInformation_configChangedEvent(string configName)
        {
            // Nothing is done before project information exists, since setReverseInputColumnOrder
            // reads it.
            if (vCalcData.table.projectInformation == null)
                return;

            if (configName == "reverse_input")
                setReverseInputColumnOrder();

            localize();
            reloadGrid();
        }

        private void reloadGrid()
        {
            // read returns the row count; with no rows the grid is unbound and shows nothing.
            if (vCalcData.table.simplePipes.read() > 0)
                dgvSimplePipe.ItemsSource = vCalcData.table.simplePipes.dt.DefaultView;
            else
                dgvSimplePipe.ItemsSource = null;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Headers come first, then the combo, then events; eventsOn also reloads the grid
            // before subscribing.
            localize();
            reloadCombo();
            eventsOn();
            setReverseInputColumnOrder();
        }

        private void reloadCombo()
        {
            // Both handlers are detached while the combo is rebuilt, so setting ItemsSource and
            // SelectedValue does not call designAreas.read through the selection handler, and any
            // design area event raised by the read below is not handled here.
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

            vCalcData.table.designAreas.read();
            if(vCalcData.DesignAreas.isValidDesignArea)
            {
                cbxDesignArea.DisplayMemberPath = "name";
                cbxDesignArea.SelectedValuePath = "id";
                cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dt.DefaultView;
                // Selects the current design area by its id.
                cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
            }
            else
            {
                cbxDesignArea.ItemsSource = null; // No design areas, so clear the combo box.
            }

            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        private void DesignAreas_designAreaChanged(string actionName)
        {
            // Insert, delete and read refresh both the combo and the grid; update changes neither.
            switch (actionName)
            {
                case "insert":
                    reloadCombo();
                    reloadGrid();
                    break;
                case "delete":
                    reloadCombo();
                    reloadGrid();
                    break;
                case "update":
                    break;
                case "read":
                    reloadCombo();
                    reloadGrid();
                    break;
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Without this, the static events would keep calling this page after it leaves the
            // view.
            eventsOff();
        }

        public void localize(string name = "")
        {
            btnSetSignificant.Text = ZenbeRel.res.Str("Sync Significant Nodes"); 

            lblDesignArea.Text = ZenbeRel.res.Str("Results for design area");
            spId.Header = "   " + ZenbeRel.res.Str("Id") + "   ";
            // Unit labels come from ConvertMetricImperial, so the headers follow the active unit
            // system, e.g. the flow header ends in strGpm inside brackets.
            spFlow.Header = ZenbeRel.res.Str("Flow ") + "[" + BelsaVia.ConvertMetricImperial.strGpm + "]";
            spStart.Header = ZenbeRel.res.Str("Start");
            spEnd.Header = ZenbeRel.res.Str("End");
            spPipeSchedule.Header = ZenbeRel.res.Str("Pipe Schedule");
            spPipeLength.Header = ZenbeRel.res.Str("Pipe Length ") + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]";
            spEql.Header = ZenbeRel.res.Str("EQL ") + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]";
            spLength.Header = ZenbeRel.res.Str("Length ") + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]";
            spDia.Header = ZenbeRel.res.Str("Diameter ") + "[" + BelsaVia.ConvertMetricImperial.strInch + "]";
            spStartElevation.Header = ZenbeRel.res.Str("Start Elevation") + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]";
            spEndElevation.Header = ZenbeRel.res.Str("End  Elevation ") + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]";
            spPf.Header = ZenbeRel.res.Str("Pf ") + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]";
            spPE.Header = ZenbeRel.res.Str("Pe ") + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]";
            spSPre.Header = ZenbeRel.res.Str("Start Pressure ") + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]";
            spEPre.Header = ZenbeRel.res.Str("End Pressure ") + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]";
            spComponents.Header = ZenbeRel.res.Str("Components");
            spVel.Header = ZenbeRel.res.Str("Velocity ") + "[" + BelsaVia.ConvertMetricImperial.strFPS + "]";
            spPump.Header = ZenbeRel.res.Str("Pump Effect ") + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]";
            spCurve.Header = ZenbeRel.res.Str("Curve Effect ") + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]";
            spReynolds.Header = ZenbeRel.res.Str("Reynolds");
            spdwf.Header = ZenbeRel.res.Str("dw_f");
        }



        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection occurs when the combo's items are cleared, and is ignored.
            if (((ComboBox)sender).SelectedValue == null) return;
            // The id is unboxed directly to long, so the id column must hold Int64 values or this
            // cast throws.
            long id = (long)((ComboBox)sender).SelectedValue;
            vCalcData.table.designAreas.read(id, true);
        }

        private void setReverseInputColumnOrder()
        {
            foreach (var col in dgvSimplePipe.Columns)
            {
                // Template columns are skipped because they have no Binding to read.
                if (col.GetType().Name == "DataGridTemplateColumn") continue;

                // With ReverseInput equal to 1, each end column moves one place earlier:
                // endNodeName to 1 instead of 2, end_elevation to 9 instead of 10, end_pressure to
                // 14 instead of 15.
                if (((col as DataGridBoundColumn).Binding as System.Windows.Data.Binding).Path.Path == "endNodeName")
                    col.DisplayIndex = vCalcData.table.projectInformation.ReverseInput == 1 ? 1 : 2;

                if (((col as DataGridBoundColumn).Binding as System.Windows.Data.Binding).Path.Path == "end_elevation")
                    col.DisplayIndex = vCalcData.table.projectInformation.ReverseInput == 1 ? 9 : 10;

                if (((col as DataGridBoundColumn).Binding as System.Windows.Data.Binding).Path.Path == "end_pressure")
                    col.DisplayIndex = vCalcData.table.projectInformation.ReverseInput == 1 ? 14 : 15;
            }
        }

        private void btnSetSignificant_Click(object sender, EventArgs e)
        {
            btnSetSignificant.Selected = false;

            // Yes resets every significant node before syncing, No only syncs, and Cancel or any
            // other result does nothing.
            System.Windows.Forms.DialogResult dr = BelsaVia.MsgBox.Show("Would you like to clear existing significant nodes as well?", System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Information);
            switch (dr)
            {
                case System.Windows.Forms.DialogResult.Yes:
                    try
                    {
                        // The wait cursor is restored in finally even when the sync throws; errors
                        // are logged and not rethrown.
                        ZenbeRel.res.waitCursor();

                        vCalcData.table.nodeNames.ResetSignificant(resetAll: true);
                        vCalcData.table.nodeNames.SyncWithSimplePipes();
                    }
                    catch (Exception ex)
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.Simple_Sections, "SyncSignificant encountered an error: " + ex.Message, true);
                    }
                    finally
                    {
                        ZenbeRel.res.normalCursor(false);
                    }

                    break;
                case System.Windows.Forms.DialogResult.No:
                    try
                    {
                        ZenbeRel.res.waitCursor();

                        vCalcData.table.nodeNames.SyncWithSimplePipes();
                    }
                    catch (Exception ex)
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.Simple_Sections, "SyncSignificant encountered an error: " + ex.Message, true);
                    }
                    finally
                    {
                        ZenbeRel.res.normalCursor(false);
                    }
                    break;
                case System.Windows.Forms.DialogResult.Cancel:
                    return;
                default:
                    return;
            }
        }
    }
}
