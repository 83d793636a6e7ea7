/*
 * A WPF page that shows the bulk pipe table in a DataGrid bound to table.bulkPipes.dt.DefaultView
 * and sends user edits back to table.bulkPipes. Bound text cells reach setValues through
 * CellEditEnding, while popup combo columns store the current row when opened and later pass the
 * chosen schedule, diameter or direction to the matching setter. On load the page localizes its
 * headers, binds the grid and subscribes to project, pipe, rename, unit, calculation and language
 * events, most of which call reloadGrid. Unloading removes those subscriptions again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using ControlLib;
using vCalc.Calculations;
using BelsaVia;
using vCalc.helpers;
using vCalc;
using ZenbeRel;
using vCalcData;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab08_bulkPipe.xaml
    /// </summary>
    public partial class tab08_BulkPipe : Page
    {
        public tab08_BulkPipe()
        {
 
            InitializeComponent();
        }
        #region Grid Combo Functions
        /// <summary>
        /// Picks the setter by the combo's Name and reads the popup choice as a KeyValuePair; the
        /// target row is the one popupOpen stored in callingDataRow, so this expects popupOpen to
        /// have run first.
        /// </summary>
        private void GridComboBox_valueChanged(object sender)
        {
            GridComboBox obj = (GridComboBox)sender;
            DataRowView rowView = obj.callingDataRow;
            switch (obj.Name)
            {
                case "schedule_name":

                    // Schedule and direction selections are KeyValuePair<string, string>, diameter
                    // is KeyValuePair<long, string>; a selection of another type makes the cast
                    // throw.
                    string sSchedule = ((KeyValuePair<string, string>)obj.selection).Value;
                    string sScheduleId = ((KeyValuePair<string, string>)obj.selection).Key;
                    table.bulkPipes.setSchedule(sSchedule , sScheduleId, rowView.Row);
                    break;
                case "diameter_name":
                    long lId = ((KeyValuePair<long, string>)obj.selection).Key;
                    // The selected diameter id comes from the popup, and its name is written back
                    // to the cell before the bulk update.
                    string sDiameter = table.sizes.getName(lId);
                    obj.selectedValue = sDiameter;
                    table.bulkPipes.setDiameter(lId, sDiameter, rowView.Row);
                    break;
                case "direction":
                    // The selection key picks the XYZ vector from Pipes.dDirection, and the value
                    // is the display text.
                    Pipes.XYZ dir = Pipes.dDirection[((KeyValuePair<string, string>)obj.selection).Key];
                    string sDir = ((KeyValuePair<string, string>)obj.selection).Value;
                    // Direction is applied using the row's "bulk" column string rather than the
                    // DataRow itself.
                    table.bulkPipes.setDirection(dir,sDir, (string)rowView.Row["bulk"]);
                    break;
            }

        }

        /// <summary>
        /// Populate the drop down for the data grid column
        /// </summary>
        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            // The current grid row is saved on the combo so valueChanged can find it after the
            // popup closes.
            GridComboBox obj = (GridComboBox)sender;
            obj.callingDataRow = (DataRowView)dgvBulkPipe.CurrentItem;

            DataRowView rowView = (DataRowView)dgvBulkPipe.CurrentItem;
            if (rowView != null)
                rowView.BeginEdit();
            string currentPipeSchedule;

            switch (obj.Name) {
                case "schedule_name":
                    dataGrid.ItemsSource = table.components.LoadPipeSchedulesD();
                    break;
                case "diameter_name":
                    // With no current row the diameter list is not replaced.
                    if(dgvBulkPipe.CurrentItem==null) break;
                    try
                    {
                        // Diameters are filtered by the row's schedule_gid; if reading it throws,
                        // "none" is passed instead, while a DBNull value becomes an empty string
                        // without throwing.
                        currentPipeSchedule = ((DataRowView)dgvBulkPipe.CurrentItem).Row["schedule_gid"].ToString();
                    }
                    catch
                    {
                        currentPipeSchedule = "none";
                    }
                    dataGrid.ItemsSource = table.sizes.readForPopupD(currentPipeSchedule);
                    break;
                case "direction":
                    dataGrid.ItemsSource = Pipes.kvpDirection;
                    break;
            }
        }
        #endregion

        #region event handlers
        /// <summary>
        /// File manager event
        /// </summary>
        /// <param name="bInitial">If true, the project was initialized from a file. Otherwise, false.</param>
        /// <param name="bNewProject"> If true, the project was initialized for a new project. Otherwise, false</param>
        /// <param name="action">"close" for close file</param>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A closing project needs no reload.
            if (action == "close")
                return;
            reloadGrid();
        }
        /// <summary>
        /// Remove all the pipe change events
        /// </summary>
        private void eventsOff() 
        {
            // Removing a handler that is not attached has no effect, so this can run before
            // eventsOn and again on unload.
            ProjectInformation.configChangedEvent -= ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            Pipes.pipeChangedEvent -= Pipes_pipeChangedEvent;
            ConvertMetricImperial.massSystemChangedEvent -= Pipes_massSystemChangedEvent;
            hydraulicCalculation.calculationStateChangedEvent -= HydraulicCalculation_calculationStateChangedEvent; ;

            btnGroupElevations.Click -= BtnGroupElevations_Click;
            btnGroupDirection.Click -= BtnGroupDirection_Click;

            ZenbeRel.res.localizationEvent -= localize;
            dgvBulkPipe.CellEditEnding -= DgvBulkPipe_CellEditEnding;

            NodeNames.bulkRenameEvent -= NodeNames_bulkRenameEvent;
        }

        /// <summary>
        /// turn on all the events fored pipes
        /// </summary>
        private void eventsOn()
        {
            // Remove all the events at the  beginning just in case
            eventsOff(); 

            reloadGrid();
            // These are static events, so while subscribed they keep this page reachable;
            // Page_Unloaded's eventsOff is what detaches it.
            ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Pipes.pipeChangedEvent += Pipes_pipeChangedEvent;
            NodeNames.bulkRenameEvent += NodeNames_bulkRenameEvent;
            ConvertMetricImperial.massSystemChangedEvent += Pipes_massSystemChangedEvent;
            hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;

            btnGroupElevations.Click += BtnGroupElevations_Click;
            btnGroupDirection.Click += BtnGroupDirection_Click;

            ZenbeRel.res.localizationEvent += localize;
            dgvBulkPipe.CellEditEnding += DgvBulkPipe_CellEditEnding;
        } 

        private void NodeNames_bulkRenameEvent()
        {
            reloadGrid();
        }

        private void Pipes_pipeChangedEvent(string actionName, long id)
        {
            // A reorder only changes pipe order, so the grid is not reread for it.
            if (actionName == "reorder")
                return;
            reloadGrid();
        }

        private void Pipes_massSystemChangedEvent(long newMassSystem)
        {
            // Headers are relocalized first so their unit suffixes match the new mass system
            // before the values are reloaded.
            localize();
            reloadGrid();
        }

        /// <summary>
        /// cell edits can happen in data grid bound columns, this function processes these events
        /// </summary>
        private void DgvBulkPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit writes nothing to the table.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            try
            {
                // retrieve the current edited row, bound to each cell
                var row = ((DataRowView)e.Row.Item).Row;

                // retrieve the identity of the column that was edited
                var columnEdited = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

                // retrieve the new value of the current cell
                var newValue = ((TextBox)e.EditingElement).Text;
                // Commits the row edit begun in GridComboBox_popupOpen.
                DataRowView rowView = (DataRowView)dgvBulkPipe.CurrentItem;
                if (rowView != null)
                    rowView.EndEdit();

                // The binding path names the edited column, and the raw text is passed as the new
                // value.
                table.bulkPipes.setValues(row, columnEdited, newValue);
            }
            catch
            {
                // Any failed cast (a column that is not a bound column or an editor that is not a
                // TextBox) or an exception from setValues cancels the edit so the cell keeps its
                // old value.
                e.Cancel = true;
            }

        }
        /// <summary>
        /// Group By Direction Click
        /// </summary>
        private void BtnGroupDirection_Click(object sender, EventArgs e)
        {
            // The OnOff toggle state both shows or hides the direction column and switches
            // direction grouping in the table.
            bool sel = ((OnOff)sender).Selected;

            if (sel == true)
            {
                bpDirection.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                bpDirection.Visibility = System.Windows.Visibility.Collapsed;
            }
            table.bulkPipes.setGroupByDirection(sel);
        }

        /// <summary>
        /// Group By Elevations Click
        /// </summary>
        private void BtnGroupElevations_Click(object sender, EventArgs e)
        {
            // Start and end elevation columns are shown only while grouping by elevation is on,
            // matching the grouping sent to the table.
            bool sel = ((OnOff)sender).Selected;

            if (sel == true)
            {
                bpStartEl.Visibility = System.Windows.Visibility.Visible;
                bpEndEl.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                bpStartEl.Visibility = System.Windows.Visibility.Collapsed;
                bpEndEl.Visibility = System.Windows.Visibility.Collapsed;
            }
            table.bulkPipes.setGroupByElevation(sel);
        }
        
        /// <summary>
        /// Event for calculation 
        /// </summary>
        private void HydraulicCalculation_calculationStateChangedEvent(eCalcStatus status)
        {
            // Every calculation status change rereads the grid, whatever the status.
            reloadGrid();
        }

        private void ProjectInformation_configChangedEvent(string configName)
        {
            // Without project information there is nothing to reload.
            if (table.projectInformation == null) return;
            reloadGrid();
        }
        #endregion
        #region misc functions

        /// <summary>
        /// Rereads the bulk pipe table and rebinds the grid to its DefaultView; this is the common
        /// refresh used by nearly every event handler here.
        /// </summary>
        private void reloadGrid()
        {
            try
            {
                // read() returns a row count; with fewer than one row the grid is unbound so no
                // stale rows remain.
                if (table.bulkPipes.read() < 1)
                {
                    dgvBulkPipe.ItemsSource = null;
                    return;
                }
                dgvBulkPipe.ItemsSource = table.bulkPipes.dt.DefaultView;
            }
            catch (Exception ex)
            {
                // On failure the error is only logged, and the grid keeps whatever source it had
                // before.
                log.warn(log.eApp.vCalc, "Error reloading bulk pipe table: " + ex.Message);
            }
        }
        #endregion

        #region load and unload

        /// <summary>
        /// page load event
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Headers are set before binding; eventsOn below also calls reloadGrid, so the grid is
            // read twice on load.
            this.localize();
            reloadGrid();
            eventsOn();
        }

        private void DesignAreas_designAreaChanged(string actionName, long id)
        {
            // Insert, delete and read reload the grid; update returns without reloading, and any
            // other action name is ignored.
            if (actionName == "insert")
            {
                reloadGrid();
                return;
            }
            if (actionName == "delete")
            {
                reloadGrid();
                return;
            }
            if (actionName == "update")
                return;
            if (actionName == "read")
            {
                reloadGrid();
            }
        }

        /// <summary>
        /// page unload event
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaches the static subscriptions made in eventsOn.
            eventsOff();
        }
        #endregion

        /// <summary>
        /// All the strings in this area that are displayable need to be localized for other languages.   
        /// </summary>
        /// <param name="name">When raised by a localization event, this is the name of the language that changed"</param>
        public void localize(string name="")
        {
            // Each header text comes from res.Str, and unit headers append the current symbol from
            // ConvertMetricImperial in brackets.
            lblGroupElevations.Text = res.Str("Group By Elevations");
            lblGroupDirection.Text = res.Str("Group By Direction");
            // The Count header is padded with three spaces on each side.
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
