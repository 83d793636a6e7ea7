/*
 * Lets the user map each Revit family, type and part row to a component, then build the pipe table
 * from those mappings. On load the page sizes the wizard window, fills the grid from the mappings
 * table and binds the fitting standard combo box; changing that standard throws away all mappings
 * and regenerates them. Grid combo boxes pick a component for the row that was current when their
 * popup opened, through the shared mappings table, which is positioned with setRow before its
 * properties are written or saved. A static event reports each current-cell change, and per-row
 * buttons clear a mapping or step through the row's Revit elements.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using ControlLib;
using vCalc.Dialogs;
using vCalc.Managers;
using System.Windows.Input;
using Newtonsoft.Json;

namespace vCalc
{
    public partial class Page07_Mappings : Page
    {
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;
        /// <summary>
        /// Unboxed from the constructor argument, which must then be a bool; when it is false the
        /// page skips its grid and goes straight to building the pipe table on load.
        /// </summary>
        private readonly bool show = true;
        public Page07_Mappings(object obj)
        {
            InitializeComponent();

            if (obj == null) show = true;
            else show = (bool)obj;

            localize();
            eventsOn();
        }

        public delegate void Page07_MappingsChangedEventDelegate(string actionName, object currentDataRow);

        /// <summary>
        /// Static, so subscribers hear current-cell changes from any instance of this page; it is
        /// raised with the action name and the current DataRow, or null when no row is current.
        /// </summary>
        public static event Page07_MappingsChangedEventDelegate Page07_MappingsCellChanged;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!show)
            {
                // With show false nothing is bound or localized; the page only runs the Next step
                // at once.
                BtnNext_Click(null, null);
                return;
            }

            // Page_Unloaded detaches localize, so it is attached again here each time the page
            // loads; detaching first keeps it from being attached twice.
            res.localizationEvent -= localize;
            res.localizationEvent += localize;
            localize();
            mainForm.Width = 1020;
            mainForm.Height = 400;

            reloadDataGrid();
            bind();
        }

        private void eventsOn()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            dgvMappings.CurrentCellChanged += DgvMappings_CurrentCellChanged;
            cbxFitting.SelectionChanged += CbxFitting_SelectionChanged;

            btnDiameters.Click += BtnDiameters_Click;

            Unloaded -= Page_Unloaded;
            Unloaded += Page_Unloaded;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            res.localizationEvent -= localize;
        }

        private void BtnDiameters_Click(object sender, EventArgs e)
        {
            if (DalsaVia.appInfo.wizardWindow == null)
                DalsaVia.appInfo.wizardWindow = new vWizard();

            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p08_NonStandardDiameter, true);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        private void CbxFitting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            vCalcData.table.projectInformation.FittingStandard = (string)cbxFitting.SelectedValue;
            // Changing the standard deletes every mapping row and has createMappings build them
            // again, so component choices made under the old standard are lost before the grid is
            // reloaded.
            vCalcData.table.mappings.delete();
            RevitCmdNameSpace.HACommands.createMappings();
            reloadDataGrid();
        }

        private void localize(string name = "")
        {
            mainForm.wTitle.Text = "Revit to Component mappings";
            btnNext.Text = res.Str("Build Pipe Table");

            lblFitting.Text = res.Str("Fitting ");

            hdrId.Header = "   " + res.Str("Id") + "   ";
            hdrFamilyName.Header = res.Str("Revit Family Name");
            hdrTypeName.Header = res.Str("Revit Type Name");
            hdrPartName.Header = res.Str("Revit Part Name");
            hdrComponentName.Header = res.Str("Component Name");
            hdrComponentGid.Header = res.Str("Component GID");
            hdrFittingStandardGid.Header = res.Str("Fitting Standard GID");

            Resources["locToolTip"] = res.Str("Show in Revit");
            Resources["delToolTip"] = res.Str("Clear mapping");
            // Both GID columns follow a single check: they are visible only when displayStyle is
            // ShowAllColumns.
            hdrFittingStandardGid.Visibility =
                hdrComponentGid.Visibility = configNameSpace.configHA.displayStyle == (int)configNameSpace.configHA.DisplayStyle.ShowAllColumns ?
                Visibility.Visible : Visibility.Hidden;
        }

        private void bind()
        {
            if (vCalcData.table.projectInformation != null)
            {
                // The handler is detached while ItemsSource and SelectedValue are set, because
                // those assignments can raise SelectionChanged, which would otherwise delete and
                // rebuild all mappings during binding.
                cbxFitting.SelectionChanged -= CbxFitting_SelectionChanged;
                cbxFitting.ItemsSource = vCalcData.CategoryMember.dFittingMember;
                cbxFitting.DisplayMemberPath = "Value";
                cbxFitting.SelectedValuePath = "Key";
                cbxFitting.SelectedValue = vCalcData.table.projectInformation.FittingStandard;
                cbxFitting.SelectionChanged += CbxFitting_SelectionChanged;
            }
        }

        private void BtnNext_Click(object sender, EventArgs e)
        {
            if (!vCalcData.table.mappings.validate()) return;

            RevitCmdNameSpace.HACommands.setComponentsCreatePipe();
        }

        private void reloadDataGrid()
        {
            dgvMappings.ItemsSource = null;
            dgvMappings.ItemsSource = vCalcData.table.mappings.readDv();
        }

        private void DgvMappings_CurrentCellChanged(object sender, EventArgs e)
        {
            DataRow currentDataRow = null;
            try
            {
                // If CurrentItem is not a DataRowView the cast throws; the exception is swallowed
                // and the event still fires with a null row.
                if ((DataRowView)dgvMappings.CurrentItem != null)
                    currentDataRow = ((DataRowView)dgvMappings.CurrentItem).Row;
            }
            catch { }
            Page07_MappingsCellChanged?.Invoke("CurrentCellChanged", currentDataRow);
        }
        private void BtnClearMapping_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DataRowView dataContext = (sender as FrameworkElement).DataContext as DataRowView;
            if (dataContext == null) return;
            // setRow positions the shared mappings table on the clicked row so that
            // clearComponentMapping acts on it; marking the event handled stops it from routing
            // further up the tree.
            vCalcData.table.mappings.setRow(dataContext.Row);
            vCalcData.table.mappings.clearComponentMapping();
            e.Handled = true;
        }

        private void GridComboBox_valueChanged(object sender)
        {
            GridComboBox gridComboBox = (GridComboBox)sender;
            if (gridComboBox.callingDataRow == null) return;
            // The row stored when the popup opened is used, not the grid's current row; setRow
            // runs first so the writes and save target that row. The selection must be a
            // KeyValuePair<string, string>, with the Key becoming ComponentGid and the Value
            // ComponentName.
            vCalcData.table.mappings.setRow(gridComboBox.callingDataRow.Row);
            if (gridComboBox.selectionType == "fitting")
            {
                vCalcData.table.mappings.ComponentGid = ((KeyValuePair<string, string>)gridComboBox.selection).Key;
                vCalcData.table.mappings.ComponentName = ((KeyValuePair<string, string>)gridComboBox.selection).Value;
                vCalcData.table.mappings.save();
            }
            else
            {
                vCalcData.table.mappings.ComponentGid = ((KeyValuePair<string, string>)gridComboBox.selection).Key;
                vCalcData.table.mappings.ComponentName = ((KeyValuePair<string, string>)gridComboBox.selection).Value;
                vCalcData.table.mappings.save();
            }
        }

        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            try
            {
                GridComboBox gridComboBox = (GridComboBox)sender;
                // Cleared first so a row stored by an earlier popup is never reused; when the
                // checks below return early, valueChanged sees null and ignores the pick.
                gridComboBox.callingDataRow = null;
                // The popup can open before a cell is current. In that case no row is set, and the
                // selection is ignored.
                if (!dgvMappings.CurrentCell.IsValid) return;
                if (dgvMappings.CurrentCell.Column == null) return;

                gridComboBox.callingDataRow = (DataRowView)dgvMappings.CurrentItem;
                DataRowView drv = (DataRowView)dgvMappings.CurrentItem;
                vCalcData.table.mappings.setRow(drv.Row);

                // Example: PartId 14 gets selectionType "fitting" and the fittings list, PartId 1
                // gets pipe schedules, PartId 13 keeps whatever list the popup already had, and an
                // unlisted id such as 30 gets the favorites list plus the button captions.
                switch (vCalcData.table.mappings.PartId) // Revit isolation element name (not categoryName)
                {
                    case 1: // PipeCurves
                        dataGrid.ItemsSource = vCalcData.table.components.LoadPipeSchedulesD();
                        break;
                    case 13:
                        break;
                    case 2: // PipeFitting
                    case 3: // PipeAccessory
                    case 4: // FlexPipeCurves
                    case 5:
                    case 11: // "Flex Connectors" None 
                    case 12: // "Fitting"          Curve DN
                    case 14: // "Pipe Caps"        Curve DN
                    case 15: // "Union"            Fitting DN
                    case 16:
                    case 21: // "Transitions"      Curve DN
                    case 22: // "FabricationParts" Standard
                        gridComboBox.selectionType = "fitting";
                        dataGrid.ItemsSource = vCalcData.table.components.LoadFittingsD();
                        break;
                    default:
                        dataGrid.ItemsSource = vCalcData.table.components.getCurrentFavoritesLastComponentD();
                        gridComboBox.btnComponentText = "Component" + Environment.NewLine + " Manager";
                        gridComboBox.btnHelpText = res.Str("Help");
                        break;
                }
            }
            catch
            {
                // Any exception while choosing the list, including a CurrentItem that is not a
                // DataRowView, leaves the popup with no items.
                dataGrid.ItemsSource = null;
            }
        }

        private void GridComboBox_buttonClick(object sender, object button)
        {
            try
            {
                GridComboBox gridComboBox = (GridComboBox)sender;
                var btnRef = ((FrameworkElement)button).Name;
                switch (btnRef)
                {
                    case "btnHelp":
                        HelpInsertComponent helpInsertComponent = new HelpInsertComponent();
                        helpInsertComponent.Show();
                        helpInsertComponent.Topmost = true;
                        break;
                    case "btnCMgr":
                        // The row is read before closePopup runs; a null callingDataRow throws
                        // here, and the outer catch silently ends the click.
                        DataRow dataRow = gridComboBox.callingDataRow.Row;
                        gridComboBox.closePopup();
                        // One component manager window is kept in a static field: it is created
                        // with the row the first time, and after that it is pointed at the new row
                        // and shown again.
                        if (MainWindow.componentManagerWindow == null)
                            MainWindow.componentManagerWindow = new ComponentMgr(dataRow);
                        else ((ComponentMgr)MainWindow.componentManagerWindow).SetCurrentDataRow(dataRow);
                        MainWindow.componentManagerWindow.Show();
                        MainWindow.componentManagerWindow.Visibility = Visibility.Hidden;
                        MainWindow.componentManagerWindow.Visibility = Visibility.Visible;
                        break;
                }
            }
            catch { }
        }


        /// <summary>
        /// The last row id clicked and the index of the element last shown for it, so repeated
        /// clicks on one row step through its elements; -1 means no row has been clicked yet.
        /// </summary>
        private long _lastShowMeId = -1;
        private int _lastShowMeIndex;
        private void BtnShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            DataRowView dataContext = (sender as FrameworkElement).DataContext as DataRowView;
            if (dataContext == null) return;
            DataRow dataRow = dataContext.Row;

            if (!dataRow.Table.Columns.Contains("element_ids") ||
    !dataRow.Table.Columns.Contains("id"))
                return;

            // element_ids holds a JSON array of numbers; a missing column, empty text, bad JSON or
            // an empty array each end the click without showing anything.
            string elementIdsJson = dataRow["element_ids"] as string;
            if (string.IsNullOrEmpty(elementIdsJson))
                return;

            List<long> elementIds;
            try
            {
                elementIds = JsonConvert.DeserializeObject<List<long>>(elementIdsJson);
            }
            catch
            {
                return;
            }

            if (elementIds == null || elementIds.Count == 0)
                return;
            // The id column must hold a boxed long; unboxing throws for any other type, DBNull
            // included.
            long currentId = (long)dataRow["id"];

            // Example: a row with id 7 and element_ids [101,102,103] shows 101, then 102, 103 and
            // 101 again on repeated clicks, and clicking another row restarts at index 0. The
            // modulo keeps the index below the count even if the list shrinks between clicks.
            if (currentId == _lastShowMeId)
            {
                _lastShowMeIndex = (_lastShowMeIndex + 1) % elementIds.Count;
            }
            else
            {
                _lastShowMeId = currentId;
                _lastShowMeIndex = 0;
            }

            var elementId = elementIds[_lastShowMeIndex];
            RevitCmdNameSpace.HACommands.showMe(elementId, 2);
        }


    }
}
