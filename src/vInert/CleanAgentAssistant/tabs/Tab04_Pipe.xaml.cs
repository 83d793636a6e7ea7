/*
 * Shows the pipe network of the open project in a WPF data grid bound to the DataView of
 * table.pipe's DataTable, with a zone picker and an alignment checkbox above it. eventsOn attaches
 * the handlers on Loaded and eventsOff removes them on Unloaded. Most model and config events end
 * in bindControls, which reads the pipe table again and rebinds the grid and the zone list. Edits
 * go the other way: a typed cell, a grid combo box or a row button first makes a row current in
 * table.pipe, then sets a field or runs insert, delete or locate on that row.
 */
using ConvertMetricImperialCAA;
using ControlLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using vCalc.CleanAgentAssistant2.managers.Design3d;

namespace CleanAgentAssistant.tabs
{
    public partial class Tab04_Pipe : Page
    {
        /// <summary>
        /// Holds column 0 of the row last picked by a grid combo box or row button, as a string;
        /// GridComboBox_valueChanged passes it to table.pipe.setRow.
        /// </summary>
        private string currIndex;

        //
        // Constructor
        //
        public Tab04_Pipe()
        {
            this.InitializeComponent();

            // Attached once here rather than in eventsOn, so eventsOff does not remove it;
            // localize itself returns early while no project is open.
            res.localizationEvent += this.localize;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A "close" action is ignored; any other action rebinds the grid and zone list, then
            // sets the headers again.
            if (action == "close") return;
            bindControls();
            localize();
        }

        private void eventsOn()
        {
            // Removing a handler that is not attached does nothing, so calling eventsOff first
            // keeps a second eventsOn from attaching every handler twice.
            eventsOff();
            bindControls();
            btnInitialize.Click += BtnInitialize_Click;
            // Nozzle changes from both the pipe and the nozzle table go to one handler, which
            // swaps the grid source without reading the table again.
            table.pipe.nozzleChangeEvent += Pipe_nozzleChangeEvent;
            table.nozzle.nozzleChangeEvent += Pipe_nozzleChangeEvent;
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            table.plant.horizontalConnectionChangedEvent += Plant_horizontalConnectionChangedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            table.pipe.pipeChangeEvent += Pipe_pipeChangeEvent;
            dgvPipe.CellEditEnding += DgvPipe_CellEditEnding;
            dgvPipe.PreviewKeyDown += DgvPipe_PreveiwKeyDown;
            cbxZones.SelectionChanged += CbxZones_SelectionChanged;
            ModelSelectionHandler.externalSelectObjectEvent += new vCalc.CleanAgentAssistant2.managers.Design3d.ModelSelectionHandler.externalSelectObjectDelegate(design3dObjectSelected);
            DesignManagerData.SelneRix.zoneChangedPipeEvent += new DesignManagerData.SelneRix.zoneChangedPipeDelegate(SelneRix_zoneChangedPipeEvent);
        }

        private void eventsOff()
        {
            btnInitialize.Click -= BtnInitialize_Click;
            table.pipe.nozzleChangeEvent -= Pipe_nozzleChangeEvent;
            table.nozzle.nozzleChangeEvent -= Pipe_nozzleChangeEvent;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            table.plant.horizontalConnectionChangedEvent -= Plant_horizontalConnectionChangedEvent;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            table.pipe.pipeChangeEvent -= Pipe_pipeChangeEvent;
            dgvPipe.CellEditEnding -= DgvPipe_CellEditEnding;
            dgvPipe.PreviewKeyDown -= DgvPipe_PreveiwKeyDown;
            cbxZones.SelectionChanged -= CbxZones_SelectionChanged;
            // A new delegate instance still removes the one added in eventsOn, because delegates
            // compare equal by target and method.
            ModelSelectionHandler.externalSelectObjectEvent -= new vCalc.CleanAgentAssistant2.managers.Design3d.ModelSelectionHandler.externalSelectObjectDelegate(design3dObjectSelected);
            DesignManagerData.SelneRix.zoneChangedPipeEvent -= new DesignManagerData.SelneRix.zoneChangedPipeDelegate(SelneRix_zoneChangedPipeEvent);
        }

        private void design3dObjectSelected(string action, string uniqueId)
        {
            // -1 means no row carries the selected unique id.
            int rowIndex = -1;
            try
            {
                // Rows are matched by the "UniqueId" column; rows that are not data rows or have no
                // unique id are skipped, a missing column is swallowed by the empty catch below, so
                // a model selection with no matching row leaves the grid selection as it was.
                for (int i = 0; i < dgvPipe.Items.Count; i++)
                {
                    DataRowView drv = dgvPipe.Items[i] as DataRowView;
                    if (drv != null && drv.Row["UniqueId"] as string == uniqueId)
                    {
                        rowIndex = i;
                        break;
                    }
                }

                // Then we'll select it if we found it
                if (rowIndex != -1) DataGridViewUtils.SelectCellByIndex(ref dgvPipe, rowIndex, 4);
            }
            catch { }
        }

        private void BtnInitialize_Click(object sender, EventArgs e)
        {
            // The grid is not rebound in this handler; only the button's Selected flag is reset
            // before the rows are built.
            btnInitialize.Selected = false;
            table.pipe.buildInitialrows();
        }

        private void Pipe_pipeChangeEvent(string action)
        {
            // Only these five actions rebind; any other action string is ignored.
            if (action == "insert" || action == "update" || action == "delete" || action == "create" || action == "resetResults") { bindControls(); return; }
        }

        private void SelneRix_zoneChangedPipeEvent(string action)
        {
            bindControls();
        }

        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            bindControls();
            localize();
        }

        private void Plant_horizontalConnectionChangedEvent()
        {
            // Only the alignment checkbox is rebound; the grid and zone list stay as they are.
            helpers.bind.toControl(cbxAusrichtung, table.plant, "bAusrichtung");
        }

        private void Pipe_nozzleChangeEvent()
        {
            // If the table has not been read yet, nothing changes; otherwise the grid is pointed
            // at the existing view, unlike bindControls, which reads again.
            if (table.pipe.dt == null) return;
            dgvPipe.ItemsSource = table.pipe.dt.DefaultView;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are attached last, and eventsOn binds again before it attaches
            // CbxZones_SelectionChanged, so setting the zone selection during setup does not start
            // a second table read.
            bindControls();
            localize();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // While the page is unloaded, table changes are not shown until Page_Loaded binds
            // again.
            eventsOff();
        }

        private void bindControls()
        {
            helpers.bind.toControl(cbxAusrichtung, table.plant, "bAusrichtung");

            // read reloads table.pipe.dt; assigning its DefaultView again makes the grid show the
            // reloaded rows.
            table.pipe.read();
            dgvPipe.ItemsSource = table.pipe.dt.DefaultView;

            table.selneRix.buildZoneLists(true);
            // The zone items are key/value pairs: Value is shown and Key, a zone id, is the
            // selected value.
            cbxZones.ItemsSource = table.selneRix.dAllZones;
            cbxZones.DisplayMemberPath = "Value";
            cbxZones.SelectedValuePath = "Key";
            // When bindControls runs with handlers attached, a change in the selected value raises
            // CbxZones_SelectionChanged, which reads the pipe table once more.
            cbxZones.SelectedValue = table.selneRix.CurrentZoneId;
        }

        private void CbxZones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection becomes -1. The Key must be a boxed long, or the cast throws.
            // CurrentZoneId is set before the table is read again.
            table.selneRix.CurrentZoneId = cbxZones.SelectedValue == null ? -1 : (long)cbxZones.SelectedValue;

            table.pipe.read();
            dgvPipe.ItemsSource = table.pipe.dt.DefaultView;
        }

        public void localize(string name = "")
        {
            // With no project open the headers keep their earlier text.
            if (helpers.fileManager.isNotOpened) return;

            cbxAusrichtung.Content = table.plant.AusrichtungStr;
            grpPipe.Header = res.Str("Pipe Network");
            hdrLineId.Header = table.pipe.LineIdStr;
            hdrRP_ein.Header = table.pipe.RP_einStr;
            hdrRP_aus.Header = table.pipe.RP_ausStr;
            // Headers with units have two lines: the field label, then the unit string in
            // brackets, for example label + newline + "[ " + strInch + " ]".
            hdrNennweite.Header = table.pipe.NennweiteStr + Environment.NewLine + "[ " + convertMetricImperialCAA.strInch + " ]";
            hdrLaenge.Header = table.pipe.LaengeStr + Environment.NewLine + "[ " + convertMetricImperialCAA.strFeet + " ]";
            hdrAusrichtung.Header = table.pipe.AusrichtungStr;
            hdrSystemPart.Header = table.pipe.SystemPartStr;
            hdrGeschraubt.Header = table.pipe.GeschraubtStr;
            hdrComponent.Header = table.pipe.ComponentStr;
            hdrDuesennr.Header = table.pipe.DuesennrStr;
            hdrPressure.Header = table.pipeFlow.p_ausStr +
                Environment.NewLine +
                " [ " + convertMetricImperialCAA.strPsi + " ] ";
            hdrPressureStart.Header = table.pipeFlow.p_ausStartStr +
                Environment.NewLine +
                " [ " + convertMetricImperialCAA.strPsi + " ] ";
            hdrError.Header = res.Str("Error");
            hdrMPRohr.Header = table.pipe.MPRohrStr;
            hdrPipeType.Header = table.pipe.PipeTypeStr;
            // Both columns are shown only when pipeDetails is exactly "on"; any other value
            // collapses them.
            hdrPipeType.Visibility = hdrMPRohr.Visibility = table.config.pipeDetails == "on" ? Visibility.Visible : Visibility.Collapsed;
            stkConnection.Visibility = table.systemConfig.isMX1230 ? Visibility.Visible : Visibility.Collapsed;
            lblzones.Text = table.selneRix.strZone;
            // The zone label and picker appear only for multi-zone projects.
            cbxZones.Visibility = lblzones.Visibility = table.selneRix.isMultiZone ? Visibility.Visible : Visibility.Collapsed;

        }

        // Tab is replaced by a Return key press
        void DgvPipe_PreveiwKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Tab is swallowed and a Return key-down is injected with the same device, source and
            // timestamp, so the grid's own Return handling runs in its place. RoutedEvent must be
            // set, or ProcessInput has no event to raise.
            if (e.Key == Key.Tab)
            {
                e.Handled = true;
                var invokeArgs = new System.Windows.Input.KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Return);
                invokeArgs.RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent;
                System.Windows.Input.InputManager.Current.ProcessInput(invokeArgs);
            }
        }

        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit leaves the table untouched.
            if (e.EditAction == DataGridEditAction.Cancel)
            {
                return;
            }
            try
            {
                var editingElement = e.EditingElement;
                // These casts need a bound column and a TextBox editor; any other column or editor
                // throws and ends in the catch below. rowIndex holds the edited DataRow itself.
                var bindingPath = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                var rowIndex = ((DataRowView)e.Row.Item).Row;
                // The raw text is passed on; setFieldValue receives the string with no conversion
                // here.
                var val = ((TextBox)e.EditingElement).Text;

                // Flush to the datatable
                if (dgvPipe.CurrentItem as DataRowView != null)
                    ((DataRowView)dgvPipe.CurrentItem).EndEdit();

                // The CellEditEnding event gives the new value in the event arguments, so there's no need for the user to call UpdateLayout, or use another step to get to the new value
                table.pipe.setRow(rowIndex);
                // The edited row is made table.pipe's current row before the field named by the
                // column's binding path is set from the text.
                table.pipe.setFieldValue(bindingPath, val);
            }
            catch
            {
                // Any failure is swallowed, and the grid keeps the edit even if the table write
                // did not happen.
                e.Cancel = false;
            }
        }

        private void GridComboBox_valueChanged(object sender)
        {
            // callingDataRow was stored when the popup opened, so the change applies to that row
            // even if the grid's current item moved since.
            GridComboBox cbx = (GridComboBox)sender;
            DataRowView dr = cbx.callingDataRow;
            currIndex = dr[0].ToString();
            table.pipe.setRow(currIndex);

            // The combo box name picks the field; an unknown name sets nothing and does not
            // rebind.
            switch (cbx.Name)
            {
                case "Nennweite":
                    // The selection is a KeyValuePair<int, string>, and only its Key is stored. A
                    // new Nennweite also updates the nozzle diameter at this row's RP_aus before
                    // the rebind.
                    table.pipe.NennweiteNow = ((KeyValuePair<int, string>)cbx.selection).Key;
                    table.nozzle.updateNozzleDiameter(table.pipe.RP_aus, table.pipe.Nennweite);
                    bindControls();
                    break;
                case "Ausrichtung":
                    table.pipe.AusrichtungNow = ((KeyValuePair<int, string>)cbx.selection).Key;
                    bindControls();
                    break;
                case "SystemPart":
                    table.pipe.SystemPartNow = ((KeyValuePair<int, string>)cbx.selection).Key;
                    bindControls();
                    break;
                case "Component":
                    table.pipe.ComponentNow = ((KeyValuePair<int, string>)cbx.selection).Key;
                    bindControls();
                    break;
                case "Geschraubt":
                    table.pipe.GeschraubtNow = ((KeyValuePair<int, string>)cbx.selection).Key;
                    bindControls();
                    break;
            }
        }

        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            GridComboBox dpc = (GridComboBox)sender;
            // Records the row for GridComboBox_valueChanged and opens an edit on it.
            dpc.callingDataRow = dgvPipe.CurrentItem as DataRowView;

            if (dgvPipe.CurrentItem as DataRowView != null) ((DataRowView)dgvPipe.CurrentItem).BeginEdit();

            switch (dpc.Name)
            {
                case "Nennweite":
                    // The diameter list follows the unit system that is active when the popup
                    // opens.
                    if (convertMetricImperialCAA.isMetric) dataGrid.ItemsSource = PipeData.MetricDiameters;
                    else dataGrid.ItemsSource = PipeData.ImperialDiameters;
                    break;
                case "Ausrichtung":
                    dataGrid.ItemsSource = PipeData.dAusrichtunStr;
                    break;
                case "SystemPart":
                    dataGrid.ItemsSource = PipeData.dSystemPart;
                    break;
                case "Component":
                    dataGrid.ItemsSource = PipeData.dComponentStr;
                    break;
                case "Geschraubt":
                    dataGrid.ItemsSource = PipeData.dGeschraubtStr;
                    break;
            }
        }

        /// <summary>
        /// Returns false when sender is not a FrameworkElement whose DataContext is a DataRowView;
        /// the row buttons then do nothing.
        /// </summary>
        public bool setCurrentDr(object sender)
        {
            try
            {
                FrameworkElement btn = (FrameworkElement)sender;
                DataRow dr = ((DataRowView)btn.DataContext).Row;
                currIndex = dr.ItemArray[0].ToString();
                table.pipe.setRow(dr);

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void btnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (setCurrentDr(sender) == false) return;

            // Insert works from the row made current above; the grid is then pointed at the
            // table's view again.
            table.pipe.insert();
            dgvPipe.ItemsSource = table.pipe.dt.DefaultView;
        }

        private void btnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (setCurrentDr(sender) == false) return;

            // The row is identified by its RP_ein and RP_aus values, cast to int.
            table.pipe.deleteRow((int)table.pipe.RP_ein, (int)table.pipe.RP_aus);
        }

        private void btnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (setCurrentDr(sender) == false) return;
            // The 3D zoom runs only while the 3D window exists; the element lookup below runs
            // either way.
            if (helpers.IconToolBar.wDesign3d != null)
            {
                table.pipe.ZoomToPipeInDesign3D(table.pipe.UniqueId);
            }

            Int64 id = table.pipeEx.getElementId(table.pipe.RP_ein, table.pipe.RP_aus);

            // An id of 0 means no element matches these RP_ein and RP_aus values, so a message is
            // sent in place of showMe.
            if (id != 0)
            {
                RevitCmdNameSpace.xRevitDM.showMe(id, 2);
            }
            else MessageEvent.Send(res.Str("Element was not found"));
        }
    }
}
