/*
 * Shows the pipe network of the open project as an editable DataGrid, together with a zone
 * selector and the plant's cbxAusrichtung setting. Page_Loaded binds, localizes and then
 * subscribes to the pipe, nozzle, plant, config, project, zone and 3D selection events, and
 * Page_Unloaded removes the subscriptions. Most of those events lead to bindControls, which
 * re-reads table.pipe and reassigns the grid's ItemsSource. Every edit from a cell, a grid combo
 * box or a row button first points table.pipe at a row with setRow, and only then writes a field,
 * inserts, deletes or locates, so that current row is state shared by all handlers.
 */
using ConvertMetricImperialCAA;
using ControlLib;
using DesignManagerData;
using RevitCmdNameSpace;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using BelsaVia;
using VikingModalWindowLib;
using ZenbeRel;
using vCalc.CleanAgentAssistant2.managers.Design3d;
using xDesignManagerData;
using CleanAgentAssistant.handlers;
using CleanAgentAssistant.helpers;

namespace CleanAgentAssistant.tabs
{
    /// <summary>
    /// Interaktionslogik für Tab04_Pipe.xaml
    /// </summary>
    public partial class Tab04_Pipe : Page
    {

        /// <summary>
        /// Holds the first-column value of the row last changed through a grid combo box, as a
        /// string; only GridComboBox_valueChanged writes it.
        /// </summary>
        string currIndex;
        public Tab04_Pipe()
        {
            InitializeComponent();
            // The localization subscription is made once here and is not part of
            // eventsOn/eventsOff, so it stays active while the page is unloaded.
            res.localizationEvent += localize;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A "close" action rebinds nothing; any other action re-reads the pipe table and
            // refreshes the texts.
            if (action == "close")
                return;
            bindControls();
            localize();
        }

        void eventsOn()
        {
            // Unsubscribing first keeps a repeated Loaded event from attaching each handler twice,
            // because removing a handler that was never added does nothing.
            eventsOff();
            bindControls();
            btnInitialize.Click += BtnInitialize_Click;
            table.pipe.nozzleChangeEvent += Pipe_nozzleChangeEvent;
            table.nozzle.nozzleChangeEvent += Pipe_nozzleChangeEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            table.plant.horizontalConnectionChangedEvent += Plant_horizontalConnectionChangedEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            table.pipe.pipeChangeEvent += Pipe_pipeChangeEvent;
            dgvPipe.CellEditEnding += DgvPipe_CellEditEnding;
            dgvPipe.PreviewKeyDown += DgvPipe_PreveiwKeyDown;
            cbxZones.SelectionChanged += CbxZones_SelectionChanged;
            ModelSelectionHandler.externalSelectObjectEvent += design3dObjectSelected;
            SelneRix.zoneChangedPipeEvent += SelneRix_zoneChangedPipeEvent;
        }
        void eventsOff()
        {
            btnInitialize.Click -= BtnInitialize_Click;
            table.pipe.nozzleChangeEvent -= Pipe_nozzleChangeEvent;
            table.nozzle.nozzleChangeEvent -= Pipe_nozzleChangeEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            table.plant.horizontalConnectionChangedEvent -= Plant_horizontalConnectionChangedEvent;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            table.pipe.pipeChangeEvent -= Pipe_pipeChangeEvent;
            dgvPipe.CellEditEnding -= DgvPipe_CellEditEnding;
            dgvPipe.PreviewKeyDown -= DgvPipe_PreveiwKeyDown;
            cbxZones.SelectionChanged -= CbxZones_SelectionChanged;
            ModelSelectionHandler.externalSelectObjectEvent -= design3dObjectSelected;
            SelneRix.zoneChangedPipeEvent -= SelneRix_zoneChangedPipeEvent;
        }
        private void design3dObjectSelected(string action, string uniqueId)
        {
            // Any exception is swallowed, for example a DBNull UniqueId, which cannot be cast to
            // string, so a failed lookup just leaves the selection unchanged.
            try
            {
                int indexRow = -1;
                // Linear scan over the visible rows; the first row whose UniqueId equals the
                // selected model object's id wins.
                for (int i = 0; i < dgvPipe.Items.Count; i++)
                {
                    string uID = (string)((DataRowView)dgvPipe.Items[i]).Row["UniqueId"];
                    if (uID == uniqueId)
                    {
                        indexRow = i;
                        break;
                    }
                }

                if (indexRow != -1)
                {
                    // The cell in column index 4 of the matching row is selected; with no match
                    // (index still -1) nothing happens.
                    DataGridViewUtils.SelectCellByIndex(ref dgvPipe, indexRow, 4);
                }
            }
            catch
            {

            }
        }

        private void BtnInitialize_Click(object sender, EventArgs e)
        {
            // Clears the button's Selected state so it does not stay highlighted after the click.
            btnInitialize.Selected = false;
            table.pipe.buildInitialrows();
            return;
        }

        private void Pipe_pipeChangeEvent(string action)
        {
            // Only these five actions rebind the grid and zone list; any other action string is
            // ignored.
            switch (action)
            {
                case "insert":
                case "update":
                case "delete":
                case "create":
                case "resetResults":
                    bindControls();
                    break;
                default:
                    break;
            }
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
            bind.toControl(cbxAusrichtung, table.plant, "bAusrichtung");
        }

        private void Pipe_nozzleChangeEvent()
        {
            // Reassigns the current DataTable's view without re-reading it; does nothing while the
            // table has not been read yet.
            if (table.pipe.dt == null)
                return;
            dgvPipe.ItemsSource = table.pipe.dt.DefaultView;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            bindControls();
            localize();
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        /// <summary>
        /// Re-reads the pipe rows, rebuilds the zone list and reselects the current zone. Once
        /// events are on, changing SelectedValue can raise CbxZones_SelectionChanged, which reads
        /// the pipe table once more.
        /// </summary>
        void bindControls()
        {
            bind.toControl(cbxAusrichtung, table.plant, "bAusrichtung");
            table.pipe.read();
            dgvPipe.ItemsSource = table.pipe.dt.DefaultView;


            table.selneRix.buildZoneLists(true);
            cbxZones.ItemsSource = table.selneRix.dAllZones;
            // Zone items are shown by their Value and selected by their Key, so CurrentZoneId must
            // match a Key to be preselected.
            cbxZones.DisplayMemberPath = "Value";
            cbxZones.SelectedValuePath = "Key";
            cbxZones.SelectedValue = table.selneRix.CurrentZoneId;
        }
        private void CbxZones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No selection maps to -1. The selected key must be a boxed long, because unboxing any
            // other numeric type throws.
            table.selneRix.CurrentZoneId = cbxZones.SelectedValue == null ? -1 : (long)cbxZones.SelectedValue;
            table.pipe.read();
            dgvPipe.ItemsSource = table.pipe.dt.DefaultView;
        }

        public void localize(string name = "")
        {
            // No labels are set while no project is open, since the texts come from the project's
            // tables.
            if (fileManager.isNotOpened)
            {
                return;
            }
            cbxAusrichtung.Content = table.plant.AusrichtungStr;
            grpPipe.Header = (res.Str("Pipe Network"));
            hdrLineId.Header = table.pipe.LineIdStr;
            hdrRP_ein.Header = table.pipe.RP_einStr;
            hdrRP_aus.Header = table.pipe.RP_ausStr;
            // Unit headers take two lines: the localized name, then the unit in brackets, e.g.
            // NennweiteStr, a line break, then "[ " + strInch + " ]".
            hdrNennweite.Header = table.pipe.NennweiteStr + Environment.NewLine + "[ " + convertMetricImperialCAA.strInch + " ]";
            hdrLaenge.Header = table.pipe.LaengeStr + Environment.NewLine + "[ " + convertMetricImperialCAA.strFeet + " ]";
            hdrAusrichtung.Header = table.pipe.AusrichtungStr;
            hdrSystemPart.Header = table.pipe.SystemPartStr;
            hdrGeschraubt.Header = table.pipe.GeschraubtStr;
            hdrComponent.Header = table.pipe.ComponentStr;
            hdrDuesennr.Header = table.pipe.DuesennrStr;
            hdrPressure.Header = table.pipeFlow.p_ausStr + Environment.NewLine + " [ " + convertMetricImperialCAA.strPsi + " ] ";
            hdrPressureStart.Header = table.pipeFlow.p_ausStartStr + Environment.NewLine + " [ " + convertMetricImperialCAA.strPsi + " ] ";
            hdrError.Header = res.Str("Error");
            hdrMPRohr.Header = table.pipe.MPRohrStr;
            hdrPipeType.Header = table.pipe.PipeTypeStr;

            // Both columns appear only when pipeDetails is exactly the string "on"; any other
            // value, including another casing, collapses them.
            hdrPipeType.Visibility = hdrMPRohr.Visibility = table.config.pipeDetails == "on" ? Visibility.Visible : Visibility.Collapsed;
            stkConnection.Visibility=table.systemConfig.isMX1230?Visibility.Visible: Visibility.Collapsed;

            //zone strings
            lblzones.Text=table.selneRix.strZone;
            // The zone label and selector appear only for multi-zone projects.
            cbxZones.Visibility = lblzones.Visibility = table.selneRix.isMultiZone ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DgvPipe_PreveiwKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is marked handled so the DataGrid's default of moving down a row does not run,
            // and a Tab key-down is injected in its place, so editing moves on to the next cell in
            // the same row.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                KeyEventArgs e1 = new KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, Key.Tab)
                {
                    RoutedEvent = Keyboard.KeyDownEvent
                };
                InputManager.Current.ProcessInput(e1);
            }
        }

        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                // Column name and text are taken from a bound column's binding path and its
                // TextBox editor; other column kinds fail a cast, and the catch lets the edit end
                // without writing anything.
                DataRow dr = ((DataRowView)(e.Row.Item)).Row;
                string columnName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                string newValue = ((TextBox)e.EditingElement).Text;
                ((DataRowView)dgvPipe.CurrentItem)?.EndEdit();
                table.pipe.setRow(dr);
                // setRow must run first because setFieldValue writes into whatever row table.pipe
                // currently points to.
                table.pipe.setFieldValue(columnName, newValue, true);
            }
            catch
            {
                // Leaves Cancel false, so a failed write never keeps the cell in edit mode.
                e.Cancel = false;
            }
        }

        /// <summary>
        /// Runs after a grid combo box selection. It uses the row remembered in
        /// GridComboBox_popupOpen, selects it in table.pipe by its first column, sets the matching
        /// *Now property from the selected KeyValuePair's int key and rebinds.
        /// </summary>
        private void GridComboBox_valueChanged(object sender)
        {
            GridComboBox gridComboBox = (GridComboBox)sender;
            DataRowView dr = gridComboBox.callingDataRow;
            currIndex = dr[0].ToString();
            table.pipe.setRow(currIndex);

            switch (gridComboBox.Name)
            {
                case "Nennweite":
                    table.pipe.NennweiteNow = ((KeyValuePair<int, string>)gridComboBox.selection).Key;
                    // A diameter change is also passed to the nozzle table, using the pipe's
                    // RP_aus together with the Nennweite that was just set.
                    table.nozzle.updateNozzleDiameter(table.pipe.RP_aus, table.pipe.Nennweite);
                    bindControls();
                    break;
                case "Ausrichtung":
                    table.pipe.AusrichtungNow = ((KeyValuePair<int, string>)gridComboBox.selection).Key;
                    bindControls();
                    break;
                case "SystemPart":
                    table.pipe.SystemPartNow = ((KeyValuePair<int, string>)gridComboBox.selection).Key;
                    bindControls();
                    break;
                case "Component":
                    table.pipe.ComponentNow = ((KeyValuePair<int, string>)gridComboBox.selection).Key;
                    bindControls();
                    break;
                case "Geschraubt":
                    table.pipe.GeschraubtNow = ((KeyValuePair<int, string>)gridComboBox.selection).Key;
                    bindControls();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Opening a combo box popup records the grid's current row and starts an edit on it, then
        /// fills the popup grid with the lookup list picked by the combo box's Name.
        /// </summary>
        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            GridComboBox cmb = (GridComboBox)sender;
            cmb.callingDataRow = (DataRowView)dgvPipe.CurrentItem; // row of current datagrid cell
            ((DataRowView)dgvPipe.CurrentItem)?.BeginEdit();
            switch (cmb.Name)
            {
                case "Nennweite":
                    // The diameter list follows the current unit system: metric diameters when
                    // isMetric is true, imperial ones otherwise.
                    dataGrid.ItemsSource = convertMetricImperialCAA.isMetric ? PipeData.MetricDiameters : PipeData.ImperialDiameters;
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
                default:
                    break;
            }
        }

        /// <summary>
        /// Points table.pipe at the row behind the clicked element's DataContext. Any failure, such
        /// as a DataContext that is not a DataRowView, returns false so the calling button handler
        /// does nothing.
        /// </summary>
        public bool setCurrentDr(object sender)
        {
            try
            {
                DataRow dr = ((DataRowView)(((FrameworkElement)sender).DataContext)).Row;
                var saa = dr.ItemArray[0];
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
            if (!setCurrentDr(sender))
                return;
            // Assigns the view directly after insert rather than calling bindControls, so the zone
            // list is not rebuilt.
            table.pipe.insert();
            dgvPipe.ItemsSource = table.pipe.dt.DefaultView;
            return;
        }
        private void btnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!setCurrentDr(sender))
                return;

            // Deletes by the current row's RP_ein and RP_aus values, cast to int.
            table.pipe.deleteRow((int)table.pipe.RP_ein, (int)table.pipe.RP_aus, true);

            return;
        }
        private void btnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!setCurrentDr(sender))
                return;

            // Zooms the 3D view only when its window exists; the element lookup below runs either
            // way.
            if (IconToolBar.wDesign3d != null)
                table.pipe.ZoomToPipeInDesign3D(table.pipe.UniqueId);

            long id = table.pipeEx.getElementId(table.pipe.RP_ein, table.pipe.RP_aus);
            // An element id of 0 means no element was found for the pipe's RP_ein/RP_aus pair, and
            // a message is sent instead of showing one.
            if (id != 0)
            {
                xRevitDM.showMe(id, 2);
            }
            else
            {
                MessageEvent.Send(res.Str("Element was not found"), 0);
            }
            return;
        }

    }
}
