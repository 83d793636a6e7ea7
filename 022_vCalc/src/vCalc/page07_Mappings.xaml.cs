/*
 * Shows how Revit families, types and parts map to components in a data grid, lets the user pick a
 * fitting standard and a component for each row, and then starts the pipe table build. The page
 * reads and writes through the shared table.mappings object, which is placed on a row with setRow
 * before any property or call that works on that row. When a grid combo box popup opens, it fills
 * its list according to the current row's PartId and stores that row. Choosing a value writes the
 * chosen key and value back to that row and saves it. Changing the fitting standard deletes and
 * recreates the mappings and reloads the grid, and a show-me button steps through the element ids
 * stored with a row.
 */
using Autodesk.Revit.DB;
using ControlLib;
using ControlResources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RevitCmdNameSpace;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using vCalc;
using vCalc.Dialogs;
using vCalc.helpers;
using vCalc.Managers;
using vCalcCreatePipe;
using vCalcData;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for page07_Mappings.xaml
    /// </summary>
    public partial class Page07_Mappings : Page
    {
        #region Fields and Constructor
        /// <summary>
        /// The wizard window cast from vWizard.mainWindow; this page sets its title and size.
        /// </summary>
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;
        /// <summary>
        /// When false, the page skips its display on load and goes straight to the Next action.
        /// </summary>
        private readonly bool show = true;
        /// <summary>
        /// State for stepping the show-me button: the id of the mapping row shown last and the
        /// index in its element list; -1 means no row has been shown yet.
        /// </summary>
        private int _lastShowMeIndex = 0;
        private long _lastShowMeId = -1;


        /// <summary>
        /// Raised on every current-cell change with the action name "CurrentCellChanged" and the
        /// row under the cursor, or null when the current item is not a DataRowView; being static,
        /// its handlers stay attached across page instances.
        /// </summary>
        public delegate void Page07_MappingsChangedEventDelegate(string actionName, object currentDataRow);
        public static event Page07_MappingsChangedEventDelegate Page07_MappingsCellChanged;

        public Page07_Mappings(object obj)
        {
            InitializeComponent();

            // A null argument keeps the page visible; any other value must be a boxed bool or the
            // cast throws.
            if (obj == null)
                show = true;
            else
                show = (bool)obj;

            localize();
            eventsOn();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the Next action at once, without resizing the window or filling the grid; if
            // validation fails nothing further happens.
            if (show == false)
            {
                BtnNext_Click(null, null);
                return;
            }

            // Removing before adding keeps a single localize handler even though eventsOn already
            // attached one; Page_Unloaded removes it again.
            res.localizationEvent -= localize;
            res.localizationEvent += localize;
            localize();

            mainForm.Width = 1020;
            mainForm.Height = 400;

            reloadDataGrid();
            bind();
        }

        #endregion

        #region UI Events


        /// <summary>
        /// Attaches the page's handlers. The localization and Next handlers are removed before
        /// being added so repeat calls do not stack them; the grid, combo and diameters handlers
        /// are added without that guard.
        /// </summary>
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

        /// <summary>
        /// Opens the non-standard diameter page in the wizard window kept in DalsaVia.appInfo,
        /// creating that window first when none is stored.
        /// </summary>
        private void BtnDiameters_Click(object sender, EventArgs e)
        {
            if (DalsaVia.appInfo.wizardWindow == null)
            {
                DalsaVia.appInfo.wizardWindow = new vWizard();
            }
            DalsaVia.appInfo.wizardWindow.goToPage(vWizard.PageId.p08_NonStandardDiameter, true);
            DalsaVia.appInfo.wizardWindow.Show();
        }

        /// <summary>
        /// Stores the chosen key as the project's fitting standard, then deletes and recreates the
        /// mappings and rebinds the grid so it shows the new rows.
        /// </summary>
        private void CbxFitting_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.projectInformation.FittingStandard = (string)cbxFitting.SelectedValue;

            table.mappings.delete();
            HACommands.createMappings();
            reloadDataGrid();
        }

        #endregion

        #region Functions

        private void localize(string name = "")
        {
            mainForm.wTitle.Text = "Revit to Component mappings";

            btnNext.Text = ZenbeRel.res.Str("Build Pipe Table");

            lblFitting.Text = ZenbeRel.res.Str("Fitting ");

            hdrId.Header = "   " + ZenbeRel.res.Str("Id") + "   ";

            hdrFamilyName.Header = ZenbeRel.res.Str("Revit Family Name");

            hdrTypeName.Header = ZenbeRel.res.Str("Revit Type Name");

            hdrPartName.Header = ZenbeRel.res.Str("Revit Part Name");

            hdrComponentName.Header = ZenbeRel.res.Str("Component Name");

            hdrComponentGid.Header = ZenbeRel.res.Str("Component GID");

            hdrFittingStandardGid.Header = ZenbeRel.res.Str("Fitting Standard GID");

            this.Resources["locToolTip"] = ZenbeRel.res.Str("Show in Revit");

            this.Resources["delToolTip"] = ZenbeRel.res.Str("Clear mapping");

            // Any displayStyle other than 9 hides the two GID columns; 9 shows them.
            if (configNameSpace.configHA.displayStyle != 9)
            {
                hdrFittingStandardGid.Visibility = Visibility.Hidden;
                hdrComponentGid.Visibility = Visibility.Hidden;
            }
            else
            {
                hdrFittingStandardGid.Visibility = Visibility.Visible;
                hdrComponentGid.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Fills the fitting standard combo from CategoryMember.dFittingMember, showing each Value
        /// and selecting by Key. The SelectionChanged handler is off while SelectedValue is
        /// assigned, because otherwise showing the stored standard would delete and recreate the
        /// mappings. Nothing is bound when projectInformation is null.
        /// </summary>
        private void bind()
        {
            if (table.projectInformation != null)
            {
                cbxFitting.SelectionChanged -= CbxFitting_SelectionChanged;

                cbxFitting.ItemsSource = CategoryMember.dFittingMember;
                cbxFitting.DisplayMemberPath = "Value";
                cbxFitting.SelectedValuePath = "Key";
                cbxFitting.SelectedValue = table.projectInformation.FittingStandard;

                cbxFitting.SelectionChanged += CbxFitting_SelectionChanged;
            }
        }

        /// <summary>
        /// Stops when the mappings fail validation; otherwise hands off to
        /// HACommands.setComponentsCreatePipe.
        /// </summary>
        private void BtnNext_Click(object sender, EventArgs e)
        {
            if (table.mappings.validate() == false)
                return;

            HACommands.setComponentsCreatePipe();
        }
        private void reloadDataGrid()
        {
            // Clearing ItemsSource first makes the grid rebind even if readDv returns the same
            // view object.
            dgvMappings.ItemsSource = null;
            dgvMappings.ItemsSource = table.mappings.readDv();
        }

        private void DgvMappings_CurrentCellChanged(object sender, EventArgs e)
        {
            DataRow currentDataRow = null;
            try
            {
                if (dgvMappings.CurrentItem as DataRowView != null)
                    currentDataRow = (dgvMappings.CurrentItem as DataRowView).Row;
            }
            catch
            {
                // sometime the row is delete and error is thrown, this is hard to vereify. 
                // the error is probably only in debug and not applicable to release
                // skip the error, which will have no consequence except a tiny less performance
            }

            Page07_MappingsCellChanged?.Invoke("CurrentCellChanged", currentDataRow);
        }


        /// <summary>
        /// Places table.mappings on the clicked row, clears that row's component mapping, and marks
        /// the event handled so the mouse-up goes no further along its route.
        /// </summary>
        private void BtnClearMapping_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DataRowView selectedRow = (sender as FrameworkElement).DataContext as DataRowView;
            if (selectedRow == null)
                return;

            table.mappings.setRow(selectedRow.Row);
            table.mappings.clearComponentMapping();
            e.Handled = true;
        }

        /// <summary>
        /// Writes the combo box selection, a KeyValuePair of GID and name, to the row stored by
        /// GridComboBox_popupOpen and saves it. A null stored row, which is left when the popup
        /// opened without a valid current cell, means the change is ignored.
        /// </summary>
        private void GridComboBox_valueChanged(object sender)
        {
            GridComboBox gridComboBox = (GridComboBox)sender;
            if (gridComboBox.callingDataRow == null) return;
            table.mappings.setRow(gridComboBox.callingDataRow.Row);

            if (gridComboBox.selectionType == "fitting")
            {
                table.mappings.ComponentGid = ((KeyValuePair<string, string>)gridComboBox.selection).Key;
                table.mappings.ComponentName = ((KeyValuePair<string, string>)gridComboBox.selection).Value;

                table.mappings.save();
            }
            else
            {
                table.mappings.ComponentGid = ((KeyValuePair<string, string>)gridComboBox.selection).Key;
                table.mappings.ComponentName = ((KeyValuePair<string, string>)gridComboBox.selection).Value;

                table.mappings.save();
            }
        }

        /// <summary>
        /// Chooses the popup's list from the current row's PartId. The first group of ids loads
        /// fittings and sets the selection type to fitting, 1 loads pipe schedules, and 13 leaves
        /// the list as it was. Any other id loads the current favorites and sets the Component
        /// Manager and Help button captions.
        /// </summary>
        private void GridComboBox_popupOpen(object sender, DataGrid dataGrid)
        {
            try
            {
                GridComboBox gridComboBox = (GridComboBox)sender;
                // Reset first, so a selection made after an early return or an exception is not
                // written to the row stored last time.
                gridComboBox.callingDataRow = null;
                // When the popup opens before the grid has a current cell there is no row to map,
                // so the list is left unchanged and a selection is ignored.
                if (dgvMappings.CurrentCell.IsValid == false)
                    return;
                if (dgvMappings.CurrentCell.Column == null)
                    return;

                //we have these two lines of codes to make sure the data is ready for our selection
                gridComboBox.callingDataRow = (DataRowView)dgvMappings.CurrentItem;
                DataRowView rowView = (DataRowView)dgvMappings.CurrentItem;
                // Places table.mappings on the current row so the PartId read below belongs to it.
                table.mappings.setRow(rowView.Row);

                switch (table.mappings.PartId)
                {
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 11:
                    case 12:
                    case 14:
                    case 15:
                    case 16:
                    case 21:
                    case 22:
                        {
                            gridComboBox.selectionType = "fitting";
                            dataGrid.ItemsSource = table.components.LoadFittingsD();

                        }
                        break;
                    case 1:
                        {
                            dataGrid.ItemsSource = table.components.LoadPipeSchedulesD();
                        }
                        break;
                    case 13:
                        break;
                    default:
                        {
                            dataGrid.ItemsSource = table.components.getCurrentFavoritesLastComponentD();

                            gridComboBox.btnComponentText = "Component" + Environment.NewLine + " Manager";
                            gridComboBox.btnHelpText = ZenbeRel.res.Str("Help");
                        }

                        break;
                }
            }
            catch
            {
                // Any exception above, such as a current item that is not a DataRowView, leaves
                // the popup with no list.
                dataGrid.ItemsSource = null;
            }
        }

        /// <summary>
        /// Handles the popup's buttons by element name. Any other name does nothing and exceptions
        /// are swallowed, so a btnCMgr click with no stored row also does nothing.
        /// </summary>
        private void GridComboBox_buttonClick(object sender, object button)
        {
            try
            {
                GridComboBox gridComboBox = (GridComboBox)sender;
                string name = ((FrameworkElement)button).Name;
                switch (name)
                {
                    case "btnHelp":
                        {
                            // The dialog is modeless and is set topmost after Show so it stays
                            // above the wizard.
                            HelpInsertComponent dialog = new HelpInsertComponent();
                            dialog.Show();
                            dialog.Topmost = true;
                        }
                        break;
                    case "btnCMgr":
                        {
                            // The row is taken before the popup closes. One component manager
                            // window is shared through MainWindow.componentManagerWindow: the
                            // first click creates it with the row, and later clicks pass the row
                            // to the existing window.
                            DataRow rowView = gridComboBox.callingDataRow.Row;
                            gridComboBox.closePopup();
                            if (MainWindow.componentManagerWindow == null)
                                MainWindow.componentManagerWindow = new ComponentMgr(rowView);
                            else
                                ((ComponentMgr)MainWindow.componentManagerWindow).SetCurrentDataRow(rowView);
                            MainWindow.componentManagerWindow.Show();
                            // force focus on new window
                            MainWindow.componentManagerWindow.Visibility = Visibility.Hidden;
                            MainWindow.componentManagerWindow.Visibility = Visibility.Visible;

                        }
                        break;
                }
            }
            catch
            {
            }
        }

        #endregion

        /// <summary>
        /// Shows in the model the elements of the clicked mapping row, one per click. element_ids
        /// holds a JSON array of longs; a missing element_ids or id column, an empty or unparsable
        /// value, or an empty array ends the handler with no action.
        /// </summary>
        private void BtnShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Marked handled before any early return, so the click never reaches other handlers on
            // the route, even when nothing is shown.
            e.Handled = true;
            DataRowView selectedRow = (sender as FrameworkElement).DataContext as DataRowView;
            if (selectedRow == null) return;
            DataRow dr = selectedRow.Row;
            if (!(dr.Table.Columns.Contains("element_ids") && dr.Table.Columns.Contains("id"))) return;
            string elementIdsJson = dr["element_ids"] as string;
            if (string.IsNullOrEmpty(elementIdsJson)) return;
            List<long> ids;
            try
            {
                ids = Newtonsoft.Json.JsonConvert.DeserializeObject<List<long>>(elementIdsJson);
            }
            catch { return; }
            if (ids == null || ids.Count == 0) return;
            // The id column must hold a boxed long for this cast.
            long mappingId = (long)dr["id"];
            // Repeated clicks on the same row step forward and wrap around: with 3 ids the index
            // goes 0, 1, 2, 0. A click on another row starts again at 0.
            if (mappingId == _lastShowMeId)
            {
                _lastShowMeIndex = (_lastShowMeIndex + 1) % ids.Count;
            }
            else
            {
                _lastShowMeId = mappingId;
                _lastShowMeIndex = 0;
            }
            HACommands.showMe(ids[_lastShowMeIndex], 2);
        }
    }

}
