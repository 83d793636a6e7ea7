/*
 * Lets the user edit grouped bulk pipe rows read by table.bulkPipes, shown in dgvBulkPipe. Combo
 * cells work in two steps: popupOpen stores the current row on the GridComboBox and fills its
 * popup grid, and valueChanged then writes the choice through a table.bulkPipes setter. Text cells
 * are written in CellEditEnding. Project, pipe, rename, unit, calculation and configuration events
 * all reload the grid. Two toggles show or hide the direction and elevation columns and switch the
 * matching grouping. eventsOn wires every handler, including the toggle clicks, when the page
 * loads, and eventsOff removes them on unload.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using vCalc.Calculations;
using vCalc.helpers;
using vCalcData;

namespace vCalc.tabs
{
    public partial class tab08_BulkPipe : Page
    {
        public tab08_BulkPipe()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The combo's Name picks the column. The row comes from callingDataRow, which popupOpen
        /// stored, not from the grid's current item.
        /// </summary>
        private void GridComboBox_valueChanged(object sender)
        {
            GridComboBox gcb = (GridComboBox)sender;
            DataRowView currentDataRow = gcb.callingDataRow;
            switch (((GridComboBox)sender).Name)
            {
                case "schedule_name":
                    {
                        // For schedules the pair's Value is the gid and its Key is the display
                        // name.
                        string pipe_schedule_gid = ((KeyValuePair<string, string>)gcb.selection).Value;
                        string pipe_schedule_name = ((KeyValuePair<string, string>)gcb.selection).Key;
                        table.bulkPipes.setSchedule(pipe_schedule_gid, pipe_schedule_name, currentDataRow.Row);
                        break;
                    }
                case "diameter_name":
                    {
                        long size_id = ((KeyValuePair<long, string>)gcb.selection).Key;
                        // The name shown is read from the size_id just selected and is written
                        // back to the combo box.
                        string size_name = table.sizes.getName(size_id);
                        gcb.selectedValue = size_name;
                        table.bulkPipes.setDiameter(size_id, size_name, currentDataRow.Row);
                        break;
                    }
                case "direction":
                    {
                        // The Key selects the direction vector from Pipes.dDirection, and the
                        // Value is passed on as its text. This setter takes the row's "bulk" value
                        // rather than the row itself.
                        Pipes.XYZ newDirection = Pipes.dDirection[((KeyValuePair<string, string>)gcb.selection).Key];
                        string strDir = ((KeyValuePair<string, string>)gcb.selection).Value;
                        table.bulkPipes.setDirection(newDirection, strDir, (string)currentDataRow.Row["bulk"]);
                        break;
                    }
            }
        }
        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            GridComboBox gcb = (GridComboBox)sender;
            // Stored so valueChanged can still find the row after focus has moved into the popup.
            gcb.callingDataRow = (DataRowView)dgvBulkPipe.CurrentItem;

            DataRowView currentDataRow = (DataRowView)dgvBulkPipe.CurrentItem;
            if (currentDataRow != null)
            {
                // Puts the row into edit mode while the popup is open; CellEditEnding ends the
                // edit.
                currentDataRow.BeginEdit();
            }

            switch (((GridComboBox)sender).Name)
            {
                case "schedule_name":
                    {
                        dataGrid.ItemsSource = table.components.LoadPipeSchedulesD();

                        break;
                    }
                case "diameter_name":
                    {
                        if (dgvBulkPipe.CurrentItem != null)
                        {
                            string sGid = "";
                            try
                            {
                                // Sizes are offered for the row's own schedule. If reading
                                // schedule_gid throws, "none" is passed instead.
                                sGid = ((DataRowView)dgvBulkPipe.CurrentItem).Row["schedule_gid"].ToString();
                            }
                            catch
                            {
                                sGid = "none";
                            }
                            dataGrid.ItemsSource = table.sizes.readForPopupD(sGid);
                        }
                        break;
                    }
                case "direction":
                    {
                        dataGrid.ItemsSource = Pipes.kvpDirection;
                        break;
                    }
            }
        }
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Closing a project leaves the grid as it is; every other project action reloads it.
            if (action == "close")
            {
                return;
            }
            reloadGrid();
        }

        private void eventsOff()
        {
            ProjectInformation.configChangedEvent -= ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            Pipes.pipeChangedEvent -= Pipes_pipeChangedEvent;
            ConvertMetricImperial.massSystemChangedEvent -= Pipes_massSystemChangedEvent;
            hydraulicCalculation.calculationStateChangedEvent -= HydraulicCalculation_calculationStateChangedEvent;
            btnGroupElevations.Click -= BtnGroupElevations_Click;
            btnGroupDirection.Click -= BtnGroupDirection_Click;
            res.localizationEvent -= localize;
            dgvBulkPipe.CellEditEnding -= DgvBulkPipe_CellEditEnding;
            NodeNames.bulkRenameEvent -= NodeNames_bulkRenameEvent;
        }

        private void eventsOn()
        {
            // Clearing first stops duplicate subscriptions if the page loads more than once.
            eventsOff();

            reloadGrid();

            ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Pipes.pipeChangedEvent += Pipes_pipeChangedEvent;
            NodeNames.bulkRenameEvent += NodeNames_bulkRenameEvent;
            ConvertMetricImperial.massSystemChangedEvent += Pipes_massSystemChangedEvent;
            hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
            btnGroupElevations.Click += BtnGroupElevations_Click;
            btnGroupDirection.Click += BtnGroupDirection_Click;
            res.localizationEvent += localize;
            dgvBulkPipe.CellEditEnding += DgvBulkPipe_CellEditEnding;
        }

        private void NodeNames_bulkRenameEvent()
        {
            reloadGrid();
        }

        private void Pipes_pipeChangedEvent(string actionName, long id)
        {
            // A reorder does not change the bulk rows, so the grid is not reloaded.
            if (actionName == "reorder")
            {
                return;
            }
            reloadGrid();
        }
        private void Pipes_massSystemChangedEvent(long newMassSystem)
        {
            // update the display for any changes in units
            localize();
            reloadGrid();
        }
        private void DgvBulkPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits never reach the table.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            try
            {
                // Any failure here cancels the edit, including an editor that is not a TextBox (t
                // is then null), a column without a binding, or an exception from setValues.
                TextBox? t = e.EditingElement as TextBox;
                DataRow dr = ((DataRowView)e.Row.Item).Row;
                var binding = ((DataGridBoundColumn)e.Column).Binding as System.Windows.Data.Binding;
                // The binding path is the row column name that setValues receives.
                string path = binding.Path.Path;
                string newValueStr = (t).Text;

                DataRowView currentDataRow = (DataRowView)dgvBulkPipe.CurrentItem;
                if (currentDataRow != null)
                {
                    // Commits the row view before setValues writes the new text into the row.
                    currentDataRow.EndEdit();
                }

                table.bulkPipes.setValues(dr, path, newValueStr);
            }
            catch
            {
                e.Cancel = true;
            }
        }

        private void BtnGroupDirection_Click(object sender, EventArgs e)
        {
            // Selected is the toggle's new state. It drives both the columns' visibility and the
            // grouping in table.bulkPipes.
            bool selected = ((OnOff)sender).Selected;
            Visibility vis = Visibility.Visible;
            if (!selected)
            {
                vis = Visibility.Hidden;
            }
            bpDirection.Visibility = vis;
            table.bulkPipes.setGroupByDirection(selected);
        }
        private void BtnGroupElevations_Click(object sender, EventArgs e)
        {
            bool selected = ((OnOff)sender).Selected;
            Visibility vis = Visibility.Visible;
            if (!selected)
            {
                vis = Visibility.Hidden;
            }
            bpStartEl.Visibility = vis;
            bpEndEl.Visibility = vis;
            table.bulkPipes.setGroupByElevation(selected);
        }
        private void HydraulicCalculation_calculationStateChangedEvent(eCalcStatus status)
        {
            reloadGrid();
        }
        private void ProjectInformation_configChangedEvent(string configName)
        {
            // A configuration change that arrives before project information exists is ignored.
            if (table.projectInformation == null)
            {
                return;
            }

            reloadGrid();
        }

        private void reloadGrid()
        {
            try
            {
                // read returns the row count. With zero rows the grid is unbound. Errors are
                // logged as warnings and the previous binding stays.
                long n = table.bulkPipes.read();

                if (n > 0)
                {
                    dgvBulkPipe.ItemsSource = table.bulkPipes.dt.DefaultView;
                }
                else
                {
                    dgvBulkPipe.ItemsSource = null;
                }
            }
            catch (Exception e)
            {
                log.warn(log.eApp.vCalcRevit, "Error reloading bulk pipe table: " + e.Message);
            }
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            reloadGrid();
            eventsOn();
        }

        private void DesignAreas_designAreaChanged(string actionName, long id)
        {
            if (actionName == "insert")
            {
                reloadGrid();
            }
            else if (actionName == "delete")
            {
                reloadGrid();
            }
            else if (actionName == "update")
            {

            }
            else if (actionName == "read")
            {
                reloadGrid();
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        /// <summary>
        /// Called again on unit changes, so the foot and inch labels in the headers follow
        /// ConvertMetricImperial.
        /// </summary>
        public void localize(string name = "")
        {
            lblGroupElevations.Text = res.Str("Group By Elevations");
            lblGroupDirection.Text = res.Str("Group By Direction");
            bpCount.Header = "   " + res.Str("Count") + "   ";
            bpPipeSchedule.Header = res.Str("Pipe Schedule");
            bpPipeLength.Header = res.Str("Pipe Length ") + "[" + ConvertMetricImperial.strFeet + "]";
            bpEql.Header = res.Str("EQL ") + "[" + ConvertMetricImperial.strFeet + "]";
            bpLength.Header = res.Str("Length ") + "[" + ConvertMetricImperial.strFeet + "]";
            bpDia.Header = res.Str("Diameter ") + "[" + ConvertMetricImperial.strInch + "]";
            bpDirection.Header = res.Str("Direction");
            bpStartEl.Header = res.Str("Start Elevation") + "[" + ConvertMetricImperial.strFeet + "]";
            bpEndEl.Header = res.Str("End  Elevation ") + "[" + ConvertMetricImperial.strFeet + "]";
            bpComponents.Header = res.Str("Components");
        }
    }
}
