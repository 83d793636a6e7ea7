/*
 * Provides a WPF window for browsing and editing a three-level tree of categories, subcategories
 * and components, along with each component's sizes, curve points, pump curve, flex lengths and
 * mapping rows. All data goes through the shared static table objects. A handler first calls
 * setRow or read to make a row current on a table object and then reads or writes that object's
 * properties, so that order matters everywhere. Edits do not redraw the screen directly: the
 * window subscribes to static change events on those table objects and rebuilds the tree, grids
 * and plots in the handlers. setTable decides which tabs and fields are shown from the selected
 * row's table and component type, and setIconBar keeps the toolbar and both sets of context menu
 * items in step with that decision. Each outside event subscribed in eventsOn is detached again in
 * ComponentMgr_Closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using vCalcData;
using BelsaVia;
using ZenbeRel;
using vCalc;
using vCalc.helpers;
using vCalc.tabs;
using OxyPlot;
using OxyPlot.Series;
using System.Windows.Threading;
using System.IO;
using vCalcData.modal;
using System.Globalization;
using System.Windows.Data;
using vCalc.Dialogs;

namespace vCalc.Managers
{
    public partial class ComponentMgr : Window
    {

        /// <summary>
        /// The pipe-section or mappings row that Insert applies the selected component to. It is
        /// null when the window has no target, which blanks the title text and makes Insert do
        /// nothing.
        /// </summary>
        DataRow currPipeDr = null;
        /// <summary>
        /// The row of a curve grid whose cell most recently entered edit mode, set in
        /// DgvCurve_BeginningEdit.
        /// </summary>
        DataRow editingRow = null;


        /// <summary>
        /// The order of calls matters. localize sets texts and numeric ranges, refreshTree binds
        /// the tree data, and bind fills the fitting combo before its handler is attached. eventsOn
        /// runs last, so outside change events and control handlers are attached only after the
        /// controls hold their data.
        /// </summary>
        public ComponentMgr( DataRow currPipeDr=null)
        {
          
            InitializeComponent();
            this.currPipeDr = currPipeDr;


            localize("");
            refreshTree();
            bind();

            showSelectedTab02PipeRow();
            eventsOn();

        }
        /// <summary>
        /// Lets the pipe and mappings pages retarget an open window at another row. Only the title
        /// is refreshed here; Insert reads currPipeDr when it is clicked.
        /// </summary>
        public void SetCurrentDataRow(DataRow currentDataRow)
        {
            this.currPipeDr = currentDataRow;
            showSelectedTab02PipeRow();
        }
        private void ComponentMgr_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }


        /// <summary>
        /// Attaches the window to the static change events of the data tables, the pipe and
        /// mappings pages, localization, merging and the unit system, then wires the toolbar, the
        /// two sets of menu items and the grids. The cm and cmf menu items share the toolbar
        /// handlers. The plain and pump curve grids share most handlers and are told apart later by
        /// testing a name or header for 'pump'.
        /// </summary>
        private void eventsOn()
        {

            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Category.categoryChangedEvent += Category_categoryChangedEvent;
            CategoryMember.categoryMemberChangedEvent += CategoryMember_categoryMemberChangedEvent;
            Components.componentChangedEvent += Components_componentChangedEvent;
            Curves.curvesChangedEvent += Curves_curvesChangedEvent;
            Map.mapChangedEvent += Map_mapChangedEvent;
            tab02_Pipe.tab02CellChanged += Tab02_Pipe_tab02CellChanged;
            Page07_Mappings.Page07_MappingsCellChanged += Page07_Mappings_Page07_MappingsCellChanged;
            // A merge apply is treated like a category delete: the tree is rebuilt and the first
            // category selected.
            vMergeCommon.MergeTable.mergeApplyEvent += MergeApply_mergeApplyEvent;

            // set up tree
            tree.SelectedItemChanged += Tree_SelectedItemChanged;
            // Toolbar image buttons react on MouseUp. The matching menu items call these same
            // methods with a null event argument, which none of them read.
            btnRename.MouseUp += BtnRename_MouseUp;
            btnDuplicate.MouseUp += BtnDuplicate_MouseUp;
            btnAdd.MouseUp += BtnAdd_MouseUp;
            btnAdd2.MouseUp += BtnAdd2_MouseUp;
            btnDelete.MouseUp += BtnDelete_MouseUp;
            btnIns.MouseUp += BtnIns_MouseUp;
            txtFilter.TextChanged += TxtFilter_TextChanged;
            dgvFilter.CurrentCellChanged += DgvFilter_CurrentCellChanged;
            btnFilterReset.Click += BtnFilterReset_Click;
            ConvertMetricImperial.massSystemChangedEvent += ComponentMgr_massSystemChangedEvent;

            cmDup.Click += CmDup_Click;
            cmRen.Click += CmRen_Click;
            cmAdd.Click += CmAdd_Click;
            cmAdd2.Click += CmAdd2_Click;
            cmDel.Click += CmDel_Click;
            cmIns.Click += CmIns_Click;

            cmfDup.Click += CmDup_Click;
            cmfRen.Click += CmRen_Click;
            cmfAdd.Click += CmAdd_Click;
            cmfAdd2.Click += CmAdd2_Click;
            cmfDel.Click += CmDel_Click;
            cmfIns.Click += CmIns_Click;

            // The flex grid is wired to DgvEql_CellEditEnding, which saves through
            // table.eqlCurve.update. The EQL and pipe size grids both use DgvPipe_CellEditEnding,
            // which saves through insertOrUpdateEql.
            dgvFlex.CellEditEnding += DgvEql_CellEditEnding;

            dgvEql.CellEditEnding += DgvPipe_CellEditEnding;
            dgvPipe.CellEditEnding += DgvPipe_CellEditEnding;
            dgvCurveSize.SelectionChanged += DgvCurveSize_SelectionChanged;
            btnCheckValve.Click += BtnCheckValve_Click;
            // Both toggles start from whichever component row is current on table.components when
            // the window opens. Later selections refresh them in setCheckValveLabel.
            btnCheckValve.Selected = table.components.CheckValve == 1;
            btnDryPipe.Click += BtnDryPipe_Click;
            btnDryPipe.Selected = table.components.DryPipe==1;

            // curve editing
            btnCurvePointAdd.MouseUp += BtnCurvePointAdd_MouseUp;
            cmAddPoint.Click += CmAddPoint_Click;
            cmDelPoint.Click += CmDelPoint_Click;
            dgvCurve.CurrentCellChanged += DgvCurve_CurrentCellChanged;
            dgvCurve.MouseUp += DgvCurve_MouseUp;
            dgvCurve.LostFocus += DgvCurve_LostFocus;
            dgvCurve.CellEditEnding += DgvCurve_CellEditEnding;
            dgvCurve.BeginningEdit += DgvCurve_BeginningEdit;

            // The pump grid reuses the plain curve handlers except for CellEditEnding, where its
            // handler passes true to table.curves.update.
            btnCurvePointAddPump.MouseUp += BtnCurvePointAdd_MouseUp;
            cmAddPointPump.Click += CmAddPoint_Click;
            cmDelPointPump.Click += CmDelPoint_Click;
            dgvCurvePump.CurrentCellChanged += DgvCurve_CurrentCellChanged;
            dgvCurvePump.MouseUp += DgvCurve_MouseUp;
            dgvCurvePump.LostFocus += DgvCurve_LostFocus;
            dgvCurvePump.CellEditEnding += DgvPump_CellEditEnding;
            dgvCurvePump.BeginningEdit += DgvCurve_BeginningEdit;

            // The generate button writes a three-point curve built from the rated pressure, flow
            // and churn inputs.
            btnNFPACurve.Click +=BtnNFPACurve_Click;


            // map editing
            btnMapAdd.MouseUp += BtnMapAdd_MouseUp;
            dgvMap.MouseUp += DgvMap_MouseUp;
            dgvMap.CellEditEnding += DgvMap_CellEditEnding;

            // Closed detaches the outside events; Closing is attached to a handler with no body.
            Closed += ComponentMgr_Closed;
            Closing += ComponentMgr_Closing;

            btnMerge.Click += BtnMerge_Click;

        }

        /// <summary>
        /// Refreshes the shown values after the unit system changes. Both DataContexts are cleared
        /// before table.components.read and set again afterwards, so the bindings read every
        /// property anew. The grid for the current component type is then refilled from fresh
        /// queries.
        /// </summary>
        private void ComponentMgr_massSystemChangedEvent(long newMassSystem)
        {

            tabFlex.DataContext = null;
            tabDetails.DataContext = null;
            table.components.read();
            tabDetails.DataContext = table.components;
            tabFlex.DataContext = table.components;

            // Types 1 and 5 refill the EQL grid; 2 and 4 refill the size list and reload the
            // curve; 3 refills the pipe grid; 6 refills the flex grid. Any other value leaves the
            // grids as they are.
            switch (table.components.ComponentType)
            {

                case 1:
                case 5:
                    dgvEql.ItemsSource = null;
                    dgvEql.ItemsSource = table.sizes.readAllSizes(table.components.GID);
                    break;

                case 2:
                case 4:
                    dgvCurveSize.ItemsSource = table.sizes.readAllSizes(table.components.GID);
                    
                    // Only the Curve type maps to 'curveeql'. Type 4 gets 'pump', which makes
                    // Curves_curvesChangedEvent fill the pump grid and pump plot. The curve gid is
                    // whatever table.eqlCurve holds from the last selection.
                    string curveType = table.components.ComponentType == (long)Components.eComponentType.Curve ? "curveeql" : "pump";
                    Curves_curvesChangedEvent(curveType,  table.eqlCurve.currentGid);
                    break;

                case 3:
                    dgvPipe.ItemsSource = table.sizes.readAllSizes(table.components.GID);
                    break;

                // tabFlex was rebound above and is rebound once more after the flex rows are
                // loaded.
                case 6:     // Flex
                    dgvFlex.ItemsSource = table.eqlCurve.readDvFlex(table.components.GID);
                    dgvFlex.SelectedIndex = 0;
                    tabFlex.DataContext = null;
                    tabFlex.DataContext = table.components;


                    break;
            }
        }

        /// <summary>
        /// Any merge apply is handled as a category delete. actionName is passed as the gid, and
        /// the delete branch does not read it.
        /// </summary>
        private void MergeApply_mergeApplyEvent(string actionName)
        {
            Category_categoryChangedEvent("delete", actionName);
        }

        private void BtnMerge_Click(object sender, EventArgs e)
        {
        }
        #region Event Handling

        /// <summary>
        /// Hides the toolbar and tree context menu whenever the tree has no selection. The cast
        /// requires every tree item to be a DataRowView.
        /// </summary>
        private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {

            iconToolBar.Visibility = TreeContextMenu.Visibility = (DataRowView)tree.SelectedItem == null 
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Writes the chosen key straight to the current component. bind and setCheckValveLabel
        /// detach this handler while they set SelectedValue, so loading a row does not write its
        /// own id back.
        /// </summary>
        private void CbxFittingId_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            table.components.FitttingId = (long)cbxFittingId.SelectedValue;
        }

        /// <summary>
        /// Selected holds the toggle state after the click and is stored as 1 or 0 on whichever
        /// component row is current.
        /// </summary>
        private void BtnCheckValve_Click(object sender, System.EventArgs e)
        {
            table.components.CheckValve = btnCheckValve.Selected ? 1 : 0;
        }

        private void BtnDryPipe_Click(object sender, System.EventArgs e)
        {
            table.components.DryPipe = btnDryPipe.Selected ? 1 : 0;
        }

        /// <summary>
        /// The first two columns of the curve grids act as add and delete buttons. The action comes
        /// from the clicked column's lower-cased header text, and the pump flag from whether that
        /// header contains 'pump'. A header containing both 'delete' and 'pump' calls
        /// deletePoint(true). A column whose header contains neither word does nothing.
        /// </summary>
        private void DgvCurve_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (((DataGrid)(sender)).CurrentColumn is null)
            {
                return;
            }
            string hdr = ((DataGrid)(sender)).CurrentColumn.Header.ToString().ToLower();
            bool bPump = hdr.Contains("pump");
            if (hdr.Contains("delete"))
            {
                deletePoint(bPump);
            }

            else if (hdr.Contains("add"))
            {
                addPoint(bPump);
            }
        }

        /// <summary>
        /// Raised by the pipe page when its current cell changes. The object is cast to DataRow, so
        /// any other type throws here.
        /// </summary>
        public void Tab02_Pipe_tab02CellChanged(string actionName, object objCurrPipeDr)
        {
            this.SetCurrentDataRow((DataRow)objCurrPipeDr);
        }

        /// <summary>
        /// Same as the pipe page handler: the mappings page retargets the window at its current
        /// row.
        /// </summary>
        private void Page07_Mappings_Page07_MappingsCellChanged(string actionName, object currentDataRow)
        {
            this.SetCurrentDataRow((DataRow)currentDataRow);
        }

        /// <summary>
        /// Shows the first column of the target row, cast to long, in the title. The prefix depends
        /// on whether the row belongs to the mappings table. Any failure, such as a first column
        /// that is not a long, blanks the title and is only logged.
        /// </summary>
        private void showSelectedTab02PipeRow()
        {
            try
            {
                if (currPipeDr != null)
                {
                    if (currPipeDr.Table.TableName == table.mappings.TableName)
                    {
                        TitleAboveTreeFilterBox.Text = "Mappings Id " + ((long)(currPipeDr.ItemArray[0])).ToString();
                    }
                    else
                    {
                        TitleAboveTreeFilterBox.Text = "Pipe Section Id " + ((long)(currPipeDr.ItemArray[0])).ToString();

                    }
                }
                else
                {
                    TitleAboveTreeFilterBox.Text = "";
                }
            }
            catch (System.Exception ex)
            {
                TitleAboveTreeFilterBox.Text = "";
                log.info(log.eApp.vCalc, "Ignoring showSelectedTab02PipeRow" + ex.Message);
            }

        }

        /// <summary>
        /// Menu items reuse the toolbar handlers with a null MouseButtonEventArgs.
        /// </summary>
        private void CmIns_Click(object sender, RoutedEventArgs e)
        {
            BtnIns_MouseUp(sender, null);
        }

        /// <summary>
        /// Applies the selected tree component to currPipeDr and does nothing unless there is both
        /// a tree selection and a target row. For a mappings row, the component's gid and name are
        /// copied into that row, saved, and the component is recorded as last used. For any other
        /// table, TryApplyCurrentComponentToPipe does the work with a count of 1 and selects the
        /// row afterwards. Exceptions are logged and otherwise ignored.
        /// </summary>
        private void BtnIns_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if ((tree.SelectedItem != null) && (currPipeDr != null))
                {
                    DataRow dr = ((DataRowView)tree.SelectedItem).Row;
                    if (currPipeDr.Table.TableName == table.mappings.TableName)
                    {
                        // setRow must come first on both tables, because the properties read and
                        // written below act on whichever rows are current.
                        table.components.setRow(dr);
                        table.mappings.setRow(currPipeDr);
                        table.mappings.ComponentGid = table.components.GID;
                        table.mappings.ComponentName = table.components.Name;
                        table.mappings.save();
                        table.components.insertIntoLastUsed();
                    }
                    else
                    {
                        table.components.setRow(dr);
                        table.components.TryApplyCurrentComponentToPipe(currPipeDr, applyCount:1, bSelectRowAfterwards:true);
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.info(log.eApp.vCalc, "Ignoring insert in component mgr BtnIns_MouseUp " + ex.Message);
            }


        }

        private void CmDel_Click(object sender, RoutedEventArgs e)
        {
            BtnDelete_MouseUp(sender, null);
        }

        private void CmAdd2_Click(object sender, RoutedEventArgs e)
        {
            BtnAdd2_MouseUp(sender, null);
        }

        private void CmAdd_Click(object sender, RoutedEventArgs e)
        {
            BtnAdd_MouseUp(sender, null);
        }

        private void CmRen_Click(object sender, RoutedEventArgs e)
        {
            BtnRename_MouseUp(sender, null);
        }

        private void CmDup_Click(object sender, RoutedEventArgs e)
        {
            BtnDuplicate_MouseUp(sender, null);
        }


        /// <summary>
        /// Selecting a filter result loads it into the detail tabs and then selects the same
        /// component in the hidden tree. This matters because the toolbar actions read
        /// tree.SelectedItem, not the filter grid.
        /// </summary>
        private void DgvFilter_CurrentCellChanged(object sender, EventArgs e)
        {
            if (((DataGrid)sender).CurrentItem != null)
            {
                DataRow dr = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
                setTable(dr.Table.TableName, dr);
                ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
            }
        }

        /// <summary>
        /// Swaps the left pane from the tree to the result grid and puts the toolbar in component
        /// mode, because every filter result is a component. createList is called before filter
        /// runs for the first time.
        /// </summary>
        private void setUpFilter()
        {
            dgvFilter.DataContext = null;
            dgvFilter.Visibility = System.Windows.Visibility.Visible;
            tree.Visibility = System.Windows.Visibility.Hidden;
            lblNoItemsfound.Visibility = System.Windows.Visibility.Hidden;
            setIconBar(ActiveChoice.Component);
            table.components.createList();
        }
        /// <summary>
        /// Also called with null arguments from Components_componentChangedEvent to rerun the
        /// search, which is why e is null-checked. The first match becomes the current component
        /// and is selected in the tree. With no match, the grid is hidden and the no-items label
        /// shown.
        /// </summary>
        private void TxtFilter_TextChanged(object sender, TextChangedEventArgs e)
        {

            if (e != null)
            {
                e.Handled = true;
            }

            if (dgvFilter.Visibility != Visibility.Visible)
            {
                setUpFilter();
            }

            table.components.filter(txtFilter.Text);
            if (table.components.dtFilteredList.Rows.Count > 0)
            {
                // Only the first result is made current. Later results are loaded when clicked,
                // through DgvFilter_CurrentCellChanged.
                table.components.setRow(table.components.dtFilteredList.Rows[0]);
                ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
                dgvFilter.ItemsSource = table.components.dtFilteredList.DefaultView;
                dgvFilter.Visibility = Visibility.Visible;
                lblNoItemsfound.Visibility = Visibility.Hidden;
            }
            else
            {
                dgvFilter.Visibility = System.Windows.Visibility.Hidden;
                lblNoItemsfound.Visibility = System.Windows.Visibility.Visible;
            }
        }


        /// <summary>
        /// The TextChanged handler is detached while the text is cleared, so clearing does not
        /// reopen the filter grid. If the last search found nothing, the first category is
        /// selected. Otherwise the last current component stays selected and component mode is
        /// kept.
        /// </summary>
        private void BtnFilterReset_Click(object sender, RoutedEventArgs e)
        {

            txtFilter.TextChanged -= TxtFilter_TextChanged;
            if (lblNoItemsfound.Visibility == Visibility.Visible)
            {
                selectedFirstCategory();
            }
            else
            {
                setIconBar(ActiveChoice.Component);
            }

            dgvFilter.Visibility = Visibility.Hidden;
            tree.Visibility = System.Windows.Visibility.Visible;
            lblNoItemsfound.Visibility = Visibility.Hidden;

            txtFilter.Text = "";

            txtFilter.TextChanged += TxtFilter_TextChanged;



        }

        /// <summary>
        /// Clearing MainWindow.componentManagerWindow drops the main window's reference to this
        /// instance. Each static event attached in eventsOn is then detached, so its publisher no
        /// longer calls into the closed window.
        /// </summary>
        private void ComponentMgr_Closed(object sender, EventArgs e)
        {
            Hide();
            MainWindow.componentManagerWindow = null;

            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            Category.categoryChangedEvent -= Category_categoryChangedEvent;
            CategoryMember.categoryMemberChangedEvent -= CategoryMember_categoryMemberChangedEvent;
            Components.componentChangedEvent -= Components_componentChangedEvent;
            Curves.curvesChangedEvent -= Curves_curvesChangedEvent;
            Map.mapChangedEvent -= Map_mapChangedEvent;
            tab02_Pipe.tab02CellChanged -= Tab02_Pipe_tab02CellChanged;
            Page07_Mappings.Page07_MappingsCellChanged -= Page07_Mappings_Page07_MappingsCellChanged;
            vMergeCommon.MergeTable.mergeApplyEvent -= MergeApply_mergeApplyEvent;
            ConvertMetricImperial.massSystemChangedEvent -= ComponentMgr_massSystemChangedEvent;
        }

        /// <summary>
        /// Selects the first category and then forces category mode. When the category is found,
        /// ShowSelectedTableId has already set that mode through setTable.
        /// </summary>
        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            selectedFirstCategory();
            setIconBar(ActiveChoice.Category);
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }
        #endregion

        #region Local Control Events

        /// <summary>
        /// Rewrites every label, header, tooltip and icon in the current language and resets the
        /// three pump-curve inputs to their defaults. The signature matches the delegate of
        /// res.localizationEvent, so it can be subscribed directly.
        /// </summary>
        public void localize(string Name = "")
        {

            // Set image        
            Icon = res.imageSourceIcon("CM_Icon");

            // Set other text
            this.Title = res.Str("Component Manager");

            lblFilter.Text = res.Str("Search filter:");
            lblNoItemsfound.Text = res.Str("No items match your filter");
            lblNoItemsfound.Visibility = Visibility.Hidden;

            tabCRV.Header = res.Str("Curve Data");
            tabEQL.Header = res.Str("EQL Data");
            tabFlex.Header = res.Str("Flex Pipe");
            lblEqlValueTitle.Text = res.Str("EQL Values");

            tabPipe.Header = res.Str("Pipe Data");
            lblPipeTitle.Text = res.Str("Internal Diameters ");

            tabMap.Header = res.Str("Revit Family/Type");
  
            tabDetails.Header = res.Str("Details");
            hdrFamilyName.Header = res.Str("Family Name");
            hdrTypeName.Header = res.Str("Type Name");
            lblDetailName.Text = res.Str("Name");
            lblNotes.Text = res.Str("Notes");
            lblShortHand.Text = res.Str("Short Name");
            lblCFactor.Text = res.Str("CFactor");
            lblRough.Text = res.Str("Roughness");
            lblOwner.Text = res.Str("Owner");

            lblDryPipe.Text = res.Str("Dry pipe");

            tabPump.Header = "Pump";

            // Set Tool tips
            btnAdd.ToolTip = res.Str("Add Component");
            btnAdd.Source = ZenbeRel.res.imageSource("Add_Icon");
            btnAdd.Visibility = Visibility.Visible;


            btnDelete.ToolTip = res.Str("Delete Selected Component");
            btnDelete.Source = ZenbeRel.res.imageSource("Trash_Icon");
            btnDelete.Visibility = Visibility.Visible;

            btnRename.ToolTip = res.Str("Rename Component");
            btnRename.ImageSource = ZenbeRel.res.imageSource("RenameIcon");
            btnRename.ImageSourceHover = ZenbeRel.res.imageSource("RenameH");
            btnRename.Visibility = Visibility.Visible;



            btnDuplicate.ToolTip = res.Str("Duplicate Component");
            btnDuplicate.ImageSource = ZenbeRel.res.imageSource("Duplicate");
            btnDuplicate.ImageSourceHover = ZenbeRel.res.imageSource("DuplicateH");
            btnDuplicate.Visibility = Visibility.Visible;

            btnAdd2.ToolTip = res.Str("Add Something");
            btnAdd2.Source = ZenbeRel.res.imageSource("Add_Icon");
            btnAdd2.Visibility = Visibility.Visible;

            btnIns.ToolTip = res.Str("Insert into pipe table");
            btnIns.ImageSource = ZenbeRel.res.imageSource("Insert");
            btnIns.ImageSourceHover = ZenbeRel.res.imageSource("InsertH");

            btnCurvePointAdd.ToolTip = btnCurvePointAddPump.ToolTip = res.Str("Add Point");
            // Unit strings are read from ConvertMetricImperial when this runs, so the headers
            // follow the unit system active at that moment.
            hdrYpump.Header = res.Str("Pressure") + System.Environment.NewLine + " [ " + ConvertMetricImperial.strPsi + " ]";
            hdrXpump.Header = res.Str("Flow") + System.Environment.NewLine + "[ " + ConvertMetricImperial.strGpm + " ]";
            hdrY.Header = res.Str("Pressure") + System.Environment.NewLine + " [ " + ConvertMetricImperial.strPsi + " ]";
            hdrX.Header = res.Str("Flow") + System.Environment.NewLine + "[ " + ConvertMetricImperial.strGpm + " ]";
            hdrCSize.Header = res.Str("Diameter") + System.Environment.NewLine + "  [ " + ConvertMetricImperial.strInch + " ]";

            grpNFPAPump.Header = res.Str("NFPA calculated pump curve");
            txtPressure.Text = res.Str("Rated Pressure");
            txtFlow.Text = res.Str("Rated Flow");
            txtChurn.Text = res.Str("Churn");
            btnNFPACurve.Text = res.Str("Create Curve");

            // initialize possible values
            numPressure.MinValue = 0;
            // Ranges depend on the unit system: pressure up to 70 in metric or 1000 otherwise, and
            // flow up to 38000 or 10000. The defaults are 100 passed through psiToBar and 200
            // passed through gpmToLpm.
            numPressure.MaxValue = ConvertMetricImperial.isMetric ? 70 : 1000;
            numPressure.Value = ConvertMetricImperial.psiToBar(100);
            numPressure.Increment = 1;
            numPressure.DecimalPlaces = ConvertMetricImperial.pressureDecimalPlaces(1);
            numPressure.Units = ConvertMetricImperial.strPsi;
            numPressure.UnitsWidth  = 35;


            numFlow.MinValue = 0;
            numFlow.MaxValue = ConvertMetricImperial.isMetric ?  38000 : 10000;
            numFlow.Value = ConvertMetricImperial.gpmToLpm(200);
            numFlow.Increment = 1;
            numFlow.DecimalPlaces = 1;
            numFlow.Units = ConvertMetricImperial.strGpm;
            numFlow.UnitsWidth = 35;


            // Churn is a percentage of the rated pressure from 100 to 140, defaulting to 110.
            // BtnNFPACurve_Click multiplies the pressure by churn/100 to get the zero-flow point.
            numChurn.MinValue = 100;
            numChurn.MaxValue = 140;
            numChurn.Value = 110;
            numChurn.Increment = 1;
            numChurn.DecimalPlaces = 1;
            numChurn.Units = "%";
            numChurn.UnitsWidth = 35;

            btnMapAdd.ToolTip = res.Str("Add Revit Family/Type");
            lblMapValueTitle.Text = res.Str("Revit Family Name/Type associated with the current component");

            lblFittingId.Text = res.Str("Fitting Name");
            lblFlexDistance.Text = res.Str("Safety length");
            lblFlexDistanceUnits.Text = ConvertMetricImperial.strInch;
            lblRoughUnits.Text = ConvertMetricImperial.strInch;
            hdrSizeFlex.Header = string.Format(res.Str("Length [{0}]"), ConvertMetricImperial.strInch);
            hdrFlex.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strFeet);
            hdrPipeSize.Header = string.Format(res.Str("Diameter [{0}]"), ConvertMetricImperial.strInch);
            hdrDiameter.Header = string.Format(res.Str("Internal{0}Diameter [{1}]"), System.Environment.NewLine, ConvertMetricImperial.strInch);
            hdrEqlSize.Header  = string.Format(res.Str("Diameter [{0}]"), ConvertMetricImperial.strInch);

            // The EQL header shows inches for a pipe component and feet for anything else.
            // setTable rewrites it for each selection.
            hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), 
                table.components.isPipe(table.components.GID) ? ConvertMetricImperial.strInch : ConvertMetricImperial.strFeet);

        }

        /// <summary>
        /// Fills the fitting combo with key/value pairs, showing Value and storing Key. The
        /// selection handler is detached while SelectedValue is set from the current component, so
        /// binding does not write the id back.
        /// </summary>
        private void bind()
        {

            // Bind fitting name combo box
            cbxFittingId.SelectionChanged -= CbxFittingId_SelectionChanged;
            cbxFittingId.ItemsSource = Fittings.dSystemComponentToPick;
            cbxFittingId.DisplayMemberPath = "Value";
            cbxFittingId.SelectedValuePath = "Key";
            cbxFittingId.SelectedValue = table.components.FitttingId;
            cbxFittingId.SelectionChanged += CbxFittingId_SelectionChanged;

        }

        /// <summary>
        /// Refreshes the check-valve, dry-pipe and fitting controls from the component without
        /// setting FitttingId again: the selection handler is detached while SelectedValue changes.
        /// Editing controls are enabled only when ZenvizoCorporateCheck passes for this owner.
        /// </summary>
        private void setCheckValveLabel(string tableName, string owner)
        {
            cbxFittingId.SelectionChanged -= CbxFittingId_SelectionChanged;
            btnCheckValve.Selected = table.components.CheckValve==1;
            btnDryPipe.Selected = table.components.DryPipe==1;
            cbxFittingId.SelectedValue = table.components.FitttingId;

            lblCheckValve.Text = res.Str("Treat component as a check valve");
            cbxFittingId.SelectionChanged += CbxFittingId_SelectionChanged;


            // The corporate owner check is called here with true as the third argument; delete and
            // rename call it with false. Its result decides below which detail, curve and flex
            // controls can be edited.
            bool bZenvizoCorporate = table.ZenvizoCorporateCheck(tableName, owner, true);
            Visibility bVisible = bZenvizoCorporate ? Visibility.Visible : Visibility.Hidden;

            txtDetailName.IsEnabled = bZenvizoCorporate;
            txtCFactor.IsEnabled = bZenvizoCorporate;
            lblRough.IsEnabled = txtRough.IsEnabled = lblRoughUnits.IsEnabled = bZenvizoCorporate;
            lblDryPipe.IsEnabled = btnDryPipe.IsEnabled = bZenvizoCorporate;
            btnCheckValve.IsEnabled = bZenvizoCorporate;

            cbxFittingId.IsEnabled = bZenvizoCorporate;

            // When the check fails, both curve grids and the flex grid are disabled as a whole and
            // the pump-curve generator group is hidden.
            dgvCurvePump.IsEnabled = bZenvizoCorporate;
            dgvCurve.IsEnabled = bZenvizoCorporate;
            grpNFPAPump.Visibility = bVisible;
            dgvFlex.IsEnabled = bZenvizoCorporate;
            numFlexDistance.IsEnabled = bZenvizoCorporate;


            // Merge is offered only when exactly one component connection exists. Otherwise the
            // title above the filter box, showing the target pipe or mappings id, is shown
            // instead.
            btnMerge.Visibility = table.vCalcComponentSqlConnections.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
            TitleAboveTreeFilterBox.Visibility = table.vCalcComponentSqlConnections.Count == 1 ? Visibility.Collapsed : Visibility.Visible;

        }

        /// <summary>
        /// A 'close' action closes the window, which runs ComponentMgr_Closed. Any other project
        /// change re-localizes and rebinds the fitting combo without rebuilding the tree.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {


            if (action == "close")
            {
                this.Close();
                return;
            }

            localize();

            bind();
        }


        #endregion


        /// <summary>
        /// Lets other windows jump to a component by gid. It reads the row, shows it in the detail
        /// tabs, then searches the tree for it; when found, setTable runs a second time.
        /// </summary>
        public void goToComponent(string gid)
        {
            table.components.read(gid);
            setTable(table.components.TableName, table.components.row);
            ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
        }

        /// <summary>
        /// Selects the gid returned by table.category.getFirstId. If the tree holds no category
        /// with that gid, nothing is selected.
        /// </summary>
        private void selectedFirstCategory()
        {

            string catGid = table.category.getFirstId();
            ShowSelectedTableId(tree, table.category.TableName, catGid);

        }

        /// <summary>
        /// Depth-first search of the tree for a row whose table name and 'gid' column match. The
        /// first loop checks direct children that already have containers. The second loop expands
        /// each child that has children, forces layout and recurses, collapsing the child again on
        /// a miss. A hit is selected, expanded, scrolled into view and passed to setTable. The
        /// string parameter named table hides the data layer's table inside this method, so it is
        /// compared only as a name.
        /// </summary>
        private bool ShowSelectedTableId(ItemsControl parentContainer, string table, string gid)
        {

            foreach (DataRowView item in parentContainer.Items)
            {
                // ContainerFromItem returns null for items with no generated container yet, such
                // as children of a collapsed node. Those items are skipped in this pass.
                var tvItem = parentContainer.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (tvItem != null)
                {

                    DataRow itemRow = ((DataRowView)tvItem.DataContext).Row;
                    // Every tree row must have a string 'gid' column, or this cast throws.
                    string itemGid = (string)itemRow["gid"];

                    string itemTableName = itemRow.Table.TableName;
                    if (itemTableName == table && itemGid == gid)
                    {

                        tvItem.IsSelected = true;
                        tvItem.IsExpanded = true;
                        tvItem.BringIntoView();
                        setTable(itemTableName, itemRow);

                        return true;
                    }
                }
            }

            foreach (var item in parentContainer.Items)
            {
                var tvItem = parentContainer.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (tvItem != null && tvItem.Items.Count > 0)
                {
                    tvItem.IsExpanded = true;
                    // UpdateLayout makes WPF generate the child containers now, so the recursive
                    // call can reach them.
                    tvItem.UpdateLayout();
                    if (ShowSelectedTableId(tvItem, table, gid) == false)
                    {
                        tvItem.IsExpanded = false;
                    }
                    else
                    {
                        return true;
                    }

                }
            }

            return false;
        }

        /// <summary>
        /// DataContext is set to null before the new DataSet from DataSetCreator is bound, so the
        /// tree drops its old hierarchy. Selection and expansion are lost, which is why the change
        /// handlers reselect a row afterwards.
        /// </summary>
        private void refreshTree()
        {

            tree.DataContext = null;
            tree.DataContext = DataSetCreator.CreateDataSet();

        }

        #region OnTableEvents

        /// <summary>
        /// Rebuilds the tree after any category change, then selects the inserted or updated
        /// category by gid. After a delete, the first category is selected instead. An unknown
        /// action leaves nothing selected.
        /// </summary>
        private void Category_categoryChangedEvent(string actionName, string gid)
        {

            // Rebind

            tree.DataContext = null;
            tree.DataContext = DataSetCreator.CreateDataSet();

            switch (actionName)
            {
                case "insert":
                    // newly inseted
                    ShowSelectedTableId(tree, table.category.TableName, gid);
                    break;

                case "update":
                    // updated
                    ShowSelectedTableId(tree, table.category.TableName, gid);
                    break;

                case "delete":
                    // deleted
                    selectedFirstCategory();
                    break;

            }

        }

        /// <summary>
        /// After a subcategory insert or update, that subcategory is reselected. After a delete,
        /// the gid is searched among categories, so something is selected only if the publisher
        /// passes a category gid.
        /// </summary>
        private void CategoryMember_categoryMemberChangedEvent(string actionName, string gid)
        {

            // Rebind

            refreshTree();
            switch (actionName)
            {
                case "insert":
                    // newly inseted
                    ShowSelectedTableId(tree, table.categoryMember.TableName, gid);

                    break;

                case "update":
                    // updated
                    ShowSelectedTableId(tree, table.categoryMember.TableName, gid);
                    break;

                case "delete":
                    // deleted
                    ShowSelectedTableId(tree, table.category.TableName, gid);
                    break;

            }

        }

        /// <summary>
        /// Rebuilds the tree, recomputes the editable state and rebinds the detail tabs to the
        /// current component. If the filter grid is showing, the list is rebuilt and the search
        /// rerun so the results include the change. Insert, update and duplicate reselect the
        /// component by gid. Delete searches subcategories, so a selection happens only if the gid
        /// names one.
        /// </summary>
        private void Components_componentChangedEvent(string actionName, string gid)
        {

            // Rebind
            refreshTree();
            setCheckValveLabel(table.components.TableName, table.components.Owner);

            tabDetails.DataContext = table.components;
            tabFlex.DataContext = table.components;

            if (dgvFilter.Visibility == Visibility.Visible)
            {
                table.components.createList();
                TxtFilter_TextChanged(null, null);
            }
            switch (actionName)
            {
                case "insert":
                    // newly inseted
                    ShowSelectedTableId(tree, table.components.TableName, gid);

                    break;

                case "update":
                    // updated
                    ShowSelectedTableId(tree, table.components.TableName, gid);
                    break;

                case "delete":
                    // deleted
                    ShowSelectedTableId(tree, table.categoryMember.TableName, gid);
                    break;

                case "duplicate":
                    // duplicated
                    ShowSelectedTableId(tree, table.components.TableName, gid);
                    break;


            }

        }

        #endregion

        #region Control Events


        /// <summary>
        /// What Add creates depends on the mode last set by setIconBar: a category in category
        /// mode, a subcategory in subcategory mode, a component in component mode.
        /// </summary>
        private void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {

            switch (activeChoice)
            {
                case (ActiveChoice.Category):
                    addCategory();
                    break;

                case (ActiveChoice.CategoryMember):
                    addCategoryMember();
                    break;

                case (ActiveChoice.Component):
                    addComponent();
                    break;

            }
        }

        /// <summary>
        /// Add2 adds one level below or beside the selection: a subcategory from category mode, a
        /// component from subcategory mode. In component mode it is hidden and does nothing.
        /// </summary>
        private void BtnAdd2_MouseUp(object sender, MouseButtonEventArgs e)
        {

            switch (activeChoice)
            {
                case (ActiveChoice.Category):
                    addCategoryMember();
                    break;

                case (ActiveChoice.CategoryMember):
                    addComponent();
                    break;
            }
        }

        /// <summary>
        /// An empty name, which also covers a cancelled dialog, adds nothing. Any exception is
        /// logged as fatal and the window stays open.
        /// </summary>
        private void addCategory()
        {

            try
            {
                string newName = "";
                // PromptForName receives the starting name by ref. The entered name is read back
                // from dialog.NewName after ShowDialog returns.
                PromptForName dialog = new vCalc.Dialogs.PromptForName(ref newName);
                dialog.lblNew.Text  = res.Str("New Category Name");
                dialog.Title = res.Str("Add Category");
                dialog.ShowDialog();


                if (dialog.NewName.Length > 0)
                {
                    table.category.AddCategory(dialog.NewName);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "Unexpected error in addCategory() " + ex.Message);
            }
        }

        /// <summary>
        /// The parent gid comes from the selection. A selected category gives its own gid; a
        /// selected subcategory gives its CategoryGID, so the new subcategory becomes its sibling.
        /// Any other table is logged and nothing is added. With no selection, the null cast reaches
        /// .Row and throws, and the catch logs it.
        /// </summary>
        private void addCategoryMember()
        {

            try
            {
                string tableName = ((DataRowView)tree.SelectedValue).Row.Table.TableName;
                DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;

                string catGid = "none";

                if (tableName == table.category.TableName)
                {
                    table.category.setRow(dataRow);
                    catGid = table.category.GID;
                }
                else if (tableName == table.categoryMember.TableName)
                {
                    table.categoryMember.setRow(dataRow);
                    catGid = table.categoryMember.CategoryGID;
                }
                else
                {
                    log.fatal(log.eApp.vCalc, "addCategoryMember unknown table " + tableName);
                    return;
                }


                string newName = "";
                PromptForName dialog = new vCalc.Dialogs.PromptForName(ref newName);
                dialog.lblNew.Text = res.Str("New Subcategory Name");
                dialog.Title = res.Str("Add Subcategory ");
                dialog.ShowDialog();


                if (dialog.NewName.Length > 0)
                {
                    table.categoryMember.addCategoryMember(catGid, dialog.NewName);
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "Unexpected error in addCategoryMember() " + ex.Message);
            }
        }

        /// <summary>
        /// The subcategory gid comes either from the selected subcategory or from the selected
        /// component's MemberGID. That subcategory and its category are then read, so the category
        /// type can decide the component type.
        /// </summary>
        private void addComponent()
        {

            try
            {
                string tableName = ((DataRowView)tree.SelectedValue).Row.Table.TableName;
                DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;

                string memberGid = "none";

                if (tableName == table.categoryMember.TableName)
                {
                    table.categoryMember.setRow(dataRow);
                    memberGid = table.categoryMember.GID;
                }
                else if (tableName == table.components.TableName)
                {
                    table.components.setRow(dataRow);
                    memberGid = table.components.MemberGID;
                }
                else
                {
                    log.fatal(log.eApp.vCalc, "addComponent unknown table " + tableName);
                    return;
                }
                table.categoryMember.read(memberGid);
                table.category.read(table.categoryMember.CategoryGID);
                string catType = table.category.CategoryType.ToLower();


                // For these four category types the component type is fixed by the category. The
                // flag is passed to the dialog as bFilterBarsOut.
                bool bFilterBarsOut = catType == "pipe" || catType == "pump" || catType == "fittings" || catType == "flex";

                PromptForNewComponent dialog = new vCalc.Dialogs.PromptForNewComponent(table.categoryMember.Name, bFilterBarsOut);
                dialog.lblNew.Text = res.Str("New Component Name");
                dialog.Title = res.Str("Add Component");
                dialog.ShowDialog();




                if (dialog.NewName.Length > 0)
                {
                    Components.eComponentType componentType = Components.eComponentType.UnKnown ;
                    // The category type fixes the component type: pipe, pump, fittings and flex
                    // map directly. Any other type takes EQL when the dialog's EQL toggle is
                    // selected and Curve otherwise. For example, a category type 'Pump'
                    // lower-cases to 'pump' and adds a Pump component.
                    switch (catType)
                    {
                        case "pipe":
                            componentType = Components.eComponentType.Pipe;
                            break;
                        case "pump":
                            componentType = Components.eComponentType.Pump;
                            break;
                        case "fittings":
                            componentType = Components.eComponentType.Fitting;
                            break;
                        case "flex":
                            componentType = Components.eComponentType.FlexPipe;
                            break;
                        default:
                            if (dialog.btnEQL.Selected)
                            {
                                componentType = Components.eComponentType.EQL;
                            }
                            else
                            {
                                componentType = Components.eComponentType.Curve;
                            }
                            break;
                    }

                    // The enum value is passed to addComponent as an int, together with the
                    // subcategory gid and the entered name.
                    table.components.addComponent(memberGid, dialog.NewName, (int)componentType);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "Unexpected error in addComponent() " + ex.Message);
            }
        }

        /// <summary>
        /// Duplicate acts only on components. In category and subcategory modes the button is
        /// collapsed, and this switch does nothing for them.
        /// </summary>
        private void BtnDuplicate_MouseUp(object sender, MouseButtonEventArgs e)
        {

            switch (activeChoice)
            {
                case (ActiveChoice.Category):
                case (ActiveChoice.CategoryMember):
                    break;


                case (ActiveChoice.Component):
                    dupComponent();
                    break;


            }
        }

        /// <summary>
        /// The dialog opens showing the current name. It is shown again for as long as
        /// duplicateComponent returns a non-empty string, and an empty entered name ends the loop.
        /// Any exception ends the method with no message.
        /// </summary>
        private void dupComponent()
        {

            try
            {
                DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;

                table.components.setRow(dataRow);

                string oldName = table.components.Name;       // init to current name, which will be changed
                string gid = table.components.GID;
                string memberGid = table.components.MemberGID;

                PromptForName dialog = new vCalc.Dialogs.PromptForName(ref oldName);
                dialog.lblNew.Text = res.Str("New Name");
                dialog.lblOld.Text = res.Str("Current Name");
                dialog.Title = res.Str("Duplicate Component");

                string newGid = "none";
                while (newGid.Length > 0)
                {
                    dialog.ShowDialog();

                    if (dialog.NewName.Length > 0)
                    {
                        newGid = table.components.duplicateComponent(gid, memberGid, dialog.NewName);
                    }
                    else
                    {
                        newGid = "";     // break out of loop
                    }

                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Dispatches on the mode last set by setIconBar, so the selection must match that mode's
        /// table.
        /// </summary>
        private void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e)
        {

            switch (activeChoice)
            {
                case (ActiveChoice.Category):
                    delCategory();
                    break;


                case (ActiveChoice.CategoryMember):
                    delMember();
                    break;


                case (ActiveChoice.Component):
                    delComponent();
                    break;

            }
        }

        /// <summary>
        /// Works on the tree selection. Choosing a row in the filter grid also selects it in the
        /// tree, so this still applies. The confirmation shows the name read before the owner
        /// check, and delete removes the row made current by setRow. Failures are logged.
        /// </summary>
        private void delComponent()
        {
            DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;
            table.components.setRow(dataRow);
            string name = table.components.Name;

            // Only a row that passes ZenvizoCorporateCheck may be deleted. When it fails, the
            // method returns without a prompt.
            if (!table.ZenvizoCorporateCheck(table.components.TableName, table.components.Owner, false))
            {
                return;
            }

            if (MsgBox.Show("Are you sure you want to delete " + name + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
            {

                try
                {
                    table.components.delete();
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vCalc, "delComponent() unable to delete? " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Follows the same pattern as delComponent, except that delete receives the gid captured
        /// before the confirmation box rather than relying on the current row.
        /// </summary>
        private void delMember()
        {
            DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;
            table.categoryMember.setRow(dataRow);
            string name = table.categoryMember.Name;
            string gid = table.categoryMember.GID;

            if (!table.ZenvizoCorporateCheck(table.categoryMember.TableName, table.categoryMember.Owner, false))
            {
                return;
            }

            if (MsgBox.Show("Are you sure you want to delete " + name + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
            {


                try
                {
                    table.categoryMember.delete(gid);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vCalc, "delMember() unable to delete? " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as delMember, for a category, deleting by the gid captured
        /// after setRow.
        /// </summary>
        private void delCategory()
        {
            DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;
            table.category.setRow(dataRow);
            string name = table.category.Name;
            string gid = table.category.GID;
            if (!table.ZenvizoCorporateCheck(table.category.TableName, table.category.Owner, false))
            {
                return;
            }

            if (MsgBox.Show("Are you sure you want to delete " + name + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
            {


                try
                {
                    table.category.delete(gid);
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vCalc, "delCategory() unable to delete? " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Rename is the only action here that checks for an empty selection and tells the user.
        /// The helpers it calls cast tree.SelectedItem directly.
        /// </summary>
        private void BtnRename_MouseUp(object sender, MouseButtonEventArgs e)
        {

            if ((DataRowView)tree.SelectedItem == null)
            {
                MsgBox.Show("Please select an item", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            switch (activeChoice)
            {
                case (ActiveChoice.Category):
                    renCategory();
                    break;


                case (ActiveChoice.CategoryMember):
                    renCategoryMember();
                    break;


                case (ActiveChoice.Component):
                    renComponent();
                    break;

            }
        }

        /// <summary>
        /// Returns without a prompt when the owner check fails. The dialog reopens until
        /// RenameCategory returns non-empty text or an empty name is entered. Exceptions end the
        /// method silently.
        /// </summary>
        private void renCategory()
        {

            try
            {
                DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;
                table.category.setRow(dataRow);
                if (!table.ZenvizoCorporateCheck(table.category.TableName, table.category.Owner, false))
                {
                    return;
                }

                string oldName = table.category.Name;       
                string gid = table.category.GID;

                PromptForName dialog = new vCalc.Dialogs.PromptForName(ref oldName);

                dialog.lblOld.Text = res.Str("Current Name");
                dialog.lblNew.Text = res.Str("New Category Name");
                dialog.Title = res.Str("Rename Category");


                bool bSuccess = false;
                while (!bSuccess)
                {
                    dialog.ShowDialog();

                    if (dialog.NewName.Length > 0)
                    {
                        bSuccess = table.category.RenameCategory(gid, dialog.NewName) != "";
                    }
                    else
                    {
                        bSuccess = true;     // break out of loop in case they hit cancel
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Follows the same loop as renCategory, using RenameCategoryMember and the subcategory's
        /// gid.
        /// </summary>
        private void renCategoryMember()
        {

            try
            {
                DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;
                table.categoryMember.setRow(dataRow);
                if (!table.ZenvizoCorporateCheck(table.categoryMember.TableName,table.categoryMember.Owner, false))
                {
                    return;
                }

                string oldName = table.categoryMember.Name;       // init to current name, which will be changed
                string gid = table.categoryMember.GID;

                PromptForName dialog = new vCalc.Dialogs.PromptForName(ref oldName);

                dialog.lblOld.Text = res.Str("Current Name");
                dialog.lblNew.Text = res.Str("New Subcategory Name");
                dialog.Title = res.Str("Rename Category");

                bool bSuccess = false;
                while (!bSuccess)
                {
                    dialog.ShowDialog();

                    if (dialog.NewName.Length > 0)
                    {
                        bSuccess = table.categoryMember.RenameCategoryMember(gid, dialog.NewName) != "";
                    }
                    else
                    {
                        bSuccess = true;     // break out of loop in case they hit cancel
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// This loop's condition is the reverse of renCategory's. It repeats while renameComponent
        /// returns a non-empty string and ends when the result is empty or an empty name is
        /// entered.
        /// </summary>
        private void renComponent()
        {

            try
            {
                DataRow dataRow = ((DataRowView)tree.SelectedItem).Row;

                table.components.setRow(dataRow);
                if (!table.ZenvizoCorporateCheck(table.components.TableName,table.components.Owner, false))
                {
                    return;
                }


                string oldName = table.components.Name;       // init to current name, which will be changed
                string gid = table.components.GID;

                PromptForName dialog = new vCalc.Dialogs.PromptForName(ref oldName);
                dialog.lblOld.Text = res.Str("Current Name");
                dialog.lblNew.Text = res.Str("New Component Member Name");
                dialog.Title = res.Str("Rename Component");

                string renGid = "none";
                while (renGid.Length > 0)
                {
                    dialog.ShowDialog();

                    if (dialog.NewName.Length > 0)
                    {
                        renGid = table.components.renameComponent(gid, dialog.NewName);
                    }
                    else
                    {
                        renGid = "";     // break out of loop
                    }

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The mode shared by the toolbar and both sets of menu items. None hides the actions.
        /// </summary>
        enum ActiveChoice { None, Category, CategoryMember, Component };
        /// <summary>
        /// Starts in category mode, matching what Page_Loaded sets.
        /// </summary>
        ActiveChoice activeChoice = ActiveChoice.Category;
        /// <summary>
        /// Each action has three faces, kept in step by chained assignments: the toolbar button,
        /// the cm item and the cmf item. In component mode, a Pipe component hides Insert; any
        /// exception while reading the type shows it.
        /// </summary>
        private void setIconBar(ActiveChoice ac)
        {

            activeChoice = ac;

            switch (activeChoice)
            {
                case (ActiveChoice.Category):

                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Category");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Category");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Selected Category");

                    cmfAdd2.Header = cmAdd2.Header = btnAdd2.ToolTip = res.Str("Add Subcategory");

                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Visible;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;
                    cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Collapsed;

                    lblDetailName.Text  = res.Str("Category name");

                    break;


                case (ActiveChoice.CategoryMember):

                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Subcategory");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Subcategory");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Subcategory");
                    cmfAdd2.Header = cmAdd2.Header = btnAdd2.ToolTip = res.Str("Add Component");

                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Visible;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;
                    cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Collapsed;

                    lblDetailName.Text  = res.Str("Subcategory name");

                    break;
                case (ActiveChoice.Component):

                    cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = res.Str("Add Component");
                    cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Component");
                    cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Component");
                    cmfDup.Header = cmDup.Header = btnDuplicate.ToolTip = res.Str("Duplicate Component");
                    cmfIns.Header = cmIns.Header = btnIns.ToolTip = res.Str("Insert into pipe table");

                    cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
                    cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Visible;
                    cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
                    cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Collapsed;
                    cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;
                    try
                    {
                        if (table.components.ComponentType == (long)Components.eComponentType.Pipe)   // Pipe
                        {
                            cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Visible;
                        }
                    }
                    catch
                    {
                        cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Visible;
                    }

                    lblDetailName.Text  = res.Str("Component name");
                    break;

                // Mode None collapses the toolbar buttons and the cm items. Of the cmf items, only
                // Insert is collapsed here.
                default:
                    cmRen.Visibility = btnRename.Visibility = Visibility.Collapsed;
                    cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
                    cmAdd.Visibility = btnAdd.Visibility = Visibility.Collapsed;
                    cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Collapsed;
                    cmDel.Visibility = btnDelete.Visibility = Visibility.Collapsed;
                    cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Collapsed;

                    break;


            }


        }
        #endregion

        /// <summary>
        /// Loads the clicked tree row into the detail tabs. A null selection returns early, and
        /// clicking the current item again reloads it.
        /// </summary>
        private void tree_MouseUp(object sender, MouseButtonEventArgs e)
        {

            if (((TreeView)sender).SelectedValue is null)
            {
                return;
            }
            string tableName = ((DataRowView)((TreeView)sender).SelectedValue).Row.Table.TableName;
            DataRow dr = ((DataRowView)((TreeView)sender).SelectedValue).Row;

            setTable(tableName, dr);
        }

        /// <summary>
        /// Central view switch. It makes dr current on the table object named by tableName,
        /// recomputes the editable state, rebinds tabDetails, sets the toolbar mode and shows only
        /// the tabs and fields that fit the row. Categories and subcategories hide every data tab,
        /// components pick tabs by ComponentType, and rows of any other table set mode None. Both
        /// DataContexts are cleared first; tabFlex is rebound only for flex components.
        /// </summary>
        public void setTable(string tableName, DataRow dr)
        {

            tabDetails.DataContext = null;
            tabFlex.DataContext = null;

            if (tableName == table.category.TableName)
            {
                table.category.setRow(dr);

                setCheckValveLabel(table.category.TableName, table.category.Owner);
                
                lblCFactor.Visibility = txtCFactor.Visibility = 
                    lblRough.Visibility = txtRough.Visibility = lblRoughUnits.Visibility =
                    lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Hidden;
                
                                // Remove these fields not available in category
                lblShortHand.Visibility = txtShortHand.Visibility = 
                    btnCheckValve.Visibility = cbxFittingId.Visibility =   lblFittingId.Visibility = 
                    lblCheckValve.Visibility = Visibility.Hidden;




                tabDetails.DataContext = table.category;

                setIconBar(ActiveChoice.Category);


                tabFlex.Visibility = grdFlex.Visibility  = 
                    tabEQL.Visibility = grdEQL.Visibility =
                    tabCRV.Visibility = grdCRV.Visibility =
                    tabPipe.Visibility = grdPipe.Visibility =
                    tabPump.Visibility = grdPump.Visibility =
                    tabMap.Visibility = Visibility.Hidden;


            }
            else if (tableName == table.categoryMember.TableName)
            {
                table.categoryMember.setRow(dr);
                setCheckValveLabel(table.categoryMember.TableName, table.categoryMember.Owner);

                lblCFactor.Visibility = txtCFactor.Visibility =
                    lblRough.Visibility = txtRough.Visibility = lblRoughUnits.Visibility =
                    lblDryPipe.Visibility = btnDryPipe.Visibility =
                    // Remove these fields not available in category
                    lblShortHand.Visibility = txtShortHand.Visibility =
                    btnCheckValve.Visibility = cbxFittingId.Visibility = lblFittingId.Visibility =
                    lblCheckValve.Visibility = Visibility.Hidden;


                tabDetails.DataContext = table.categoryMember;

                setIconBar(ActiveChoice.CategoryMember);

                tabFlex.Visibility = grdFlex.Visibility = 
                    tabEQL.Visibility = grdEQL.Visibility =
                    tabCRV.Visibility = grdCRV.Visibility =
                    tabPipe.Visibility = grdPipe.Visibility =
                    tabPump.Visibility = grdPump.Visibility =
                    tabMap.Visibility = Visibility.Hidden;

                // Subcategories always return to the first tab, and categories keep whichever tab
                // index was selected.
                tabAll.SelectedIndex = 0;

            }

            else if (tableName == table.components.TableName)
            {
                table.components.setRow(dr);

                setCheckValveLabel(table.components.TableName, table.components.Owner);
                tabDetails.DataContext = table.components;
                setIconBar(ActiveChoice.Component);

                // Mapping rows are loaded for every component type, because tabMap is made visible
                // for all of them.
                dgvMap.ItemsSource = table.map.readDv((string)dr["gid"]);
              
                // A component keeps the open tab only if that tab belongs to its type; otherwise
                // tabAll returns to index 0. For example, a pipe (3) keeps index 4 or 6, and any
                // other index goes back to 0. Index 6 is kept for every type.
                switch (table.components.ComponentType)
                {
                    case 3:     // pipe data

                        dgvPipe.ItemsSource = table.sizes.readAllSizes((string)dr["gid"]);

                        tabFlex.Visibility = grdFlex.Visibility =
                            tabEQL.Visibility = grdEQL.Visibility =
                            tabCRV.Visibility = grdCRV.Visibility =
                            tabPump.Visibility = grdPump.Visibility = Visibility.Hidden;
                        tabPipe.Visibility = grdPipe.Visibility =  tabMap.Visibility = Visibility.Visible;

                        cbxFittingId.Visibility = lblFittingId.Visibility = 
                            lblCheckValve.Visibility = btnCheckValve.Visibility = Visibility.Hidden;
                        if (tabAll.SelectedIndex != 4 && tabAll.SelectedIndex != 6)
                        {
                            tabAll.SelectedIndex = 0;
                        }
                        lblCFactor.Visibility = txtCFactor.Visibility =
                            lblRough.Visibility = txtRough.Visibility =  lblRoughUnits.Visibility =
                            lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Visible;

                        lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Hidden;
                        hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strInch);
                        break;

                    case 2:     // curve data
                        // Setting SelectedIndex to 0 on the new source raises
                        // DgvCurveSize_SelectionChanged. That handler creates the size's curve row
                        // if needed and loads its points. With no sizes, nothing is selected.
                        dgvCurveSize.ItemsSource = table.sizes.readAllSizes((string)dr["gid"]);
                        dgvCurveSize.SelectedIndex = 0;

                        tabFlex.Visibility = grdFlex.Visibility =
                            tabEQL.Visibility = grdEQL.Visibility =
                            tabPipe.Visibility = grdPipe.Visibility =
                            tabPump.Visibility = grdPump.Visibility = Visibility.Hidden;
                        tabCRV.Visibility = grdCRV.Visibility = tabMap.Visibility = Visibility.Visible;



                        lblCheckValve.Visibility = btnCheckValve.Visibility = lblFittingId.Visibility = cbxFittingId.Visibility = Visibility.Visible;
                        if (tabAll.SelectedIndex != 3 && tabAll.SelectedIndex != 6)
                        {
                            tabAll.SelectedIndex = 0;
                        }
                        lblCFactor.Visibility = txtCFactor.Visibility =
                            lblRough.Visibility = txtRough.Visibility = lblRoughUnits.Visibility =
                            lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Hidden;
                        lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
                        break;


                    case 4:     // pump
                        // The curve row is read by component gid, and its points by that curve's
                        // gid. The change handler is then called with an action containing 'pump',
                        // so the pump grid and pump plot refresh.
                        table.eqlCurve.read  (table.components.GID);
                        table.curves.read(table.eqlCurve.GID);
                        dgvCurvePump.ItemsSource = table.curves.dt.DefaultView;

                        // These hide the first two columns of the plain curve grid, not the pump
                        // grid. The pump grid's columns are set in Curves_curvesChangedEvent.
                        dgvCurve.Columns[0].Visibility = Visibility.Hidden;
                        dgvCurve.Columns[1].Visibility = Visibility.Hidden;

                        Curves_curvesChangedEvent("insertpump", table.eqlCurve.GID);

                        tabFlex.Visibility = grdFlex.Visibility =
                            tabEQL.Visibility = grdEQL.Visibility =
                            tabCRV.Visibility = grdCRV.Visibility =
                            tabPipe.Visibility = grdPipe.Visibility = Visibility.Hidden;
                        tabPump.Visibility = grdPump.Visibility = tabMap.Visibility = Visibility.Visible;
                        lblCheckValve.Visibility = btnCheckValve.Visibility = lblFittingId.Visibility = cbxFittingId.Visibility = Visibility.Hidden;

                        if (tabAll.SelectedIndex != 6 && tabAll.SelectedIndex != 5)
                        {
                            tabAll.SelectedIndex = 0;
                        }
                        lblCFactor.Visibility = txtCFactor.Visibility =
                            lblRough.Visibility = txtRough.Visibility = lblRoughUnits.Visibility =
                            lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Hidden;
                        lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
                        hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strFeet);
                        break;

                    case 5:     // EQL data
                        dgvEql.ItemsSource = table.sizes.readAllSizes((string)dr["gid"]);
                        tabFlex.Visibility = grdFlex.Visibility = Visibility.Hidden;
                        tabEQL.Visibility = grdEQL.Visibility = Visibility.Visible;
                        tabCRV.Visibility = grdCRV.Visibility =
                            tabPipe.Visibility = grdPipe.Visibility =
                            tabPump.Visibility = grdPump.Visibility = Visibility.Hidden;
                        tabMap.Visibility = Visibility.Visible;

                        cbxFittingId.Visibility = lblFittingId.Visibility =
                            lblCheckValve.Visibility = btnCheckValve.Visibility = Visibility.Visible;

                        if (tabAll.SelectedIndex != 1 && tabAll.SelectedIndex != 6)
                        {
                            tabAll.SelectedIndex = 0;
                        }
                        lblCFactor.Visibility = txtCFactor.Visibility =
                            lblRough.Visibility = txtRough.Visibility = lblRoughUnits.Visibility =
                            lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Hidden;
                        lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
                        hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strFeet);
                        break;

                    case 6:   // Flex
                        // Flex rows come from table.eqlCurve.readDvFlex. tabFlex binds to the
                        // component for its safety length and other fields.
                        dgvFlex.ItemsSource = table.eqlCurve.readDvFlex((string)dr["gid"]);
                        dgvFlex.SelectedIndex = 0;
                        tabFlex.DataContext = table.components;

                        tabFlex.Visibility = grdFlex.Visibility = Visibility.Visible;
                        tabEQL.Visibility = grdEQL.Visibility =
                            tabCRV.Visibility = grdCRV.Visibility =
                            tabPipe.Visibility = grdPipe.Visibility =
                            tabPump.Visibility = grdPump.Visibility = Visibility.Hidden;
                        tabMap.Visibility = Visibility.Visible;

                        

                        cbxFittingId.Visibility = lblFittingId.Visibility = Visibility.Hidden;
                        btnCheckValve.Visibility = Visibility.Visible;
                        lblCheckValve.Visibility = Visibility.Visible;
                        if (tabAll.SelectedIndex != 2 && tabAll.SelectedIndex != 6)
                        {
                            tabAll.SelectedIndex = 0;
                        }
                        lblCFactor.Visibility = txtCFactor.Visibility =
                            lblRough.Visibility = txtRough.Visibility = lblRoughUnits.Visibility =
                            lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Hidden;
                        lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
                        hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strFeet);
                        break;

                    // Every component type without its own case is shown like EQL data, with the
                    // fitting combo hidden.
                    default:        // EQL
                        dgvEql.ItemsSource = table.sizes.readAllSizes((string)dr["gid"]);
                        tabFlex.Visibility = grdFlex.Visibility = Visibility.Hidden;
                        tabEQL.Visibility = grdEQL.Visibility = Visibility.Visible;
                        tabCRV.Visibility = grdCRV.Visibility =
                            tabPipe.Visibility = grdPipe.Visibility =
                            tabPump.Visibility = grdPump.Visibility = Visibility.Hidden;
                        tabMap.Visibility = Visibility.Visible;


                        cbxFittingId.Visibility = lblFittingId.Visibility = Visibility.Hidden;
                        lblCheckValve.Visibility = btnCheckValve.Visibility = Visibility.Visible;

                        if (tabAll.SelectedIndex != 1 && tabAll.SelectedIndex != 6)
                        {
                            tabAll.SelectedIndex = 0;
                        }
                        lblCFactor.Visibility = txtCFactor.Visibility =
                            lblRough.Visibility = txtRough.Visibility = lblRoughUnits.Visibility =
                            lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Hidden;
                        lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
                        hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strFeet);
                        break;
                }

            }

            else
            {   
                // Nothing available to select, like the pipes table
                setIconBar(ActiveChoice.None);

                // Rows from any other table set mode None, hide the EQL, curve and map tabs and
                // the component-only fields, and return to the first tab.
                tabEQL.Visibility = grdEQL.Visibility =
                    tabCRV.Visibility = grdCRV.Visibility =
                    tabMap.Visibility = Visibility.Hidden;

                lblCheckValve.Visibility = btnCheckValve.Visibility = cbxFittingId.Visibility =  lblFittingId.Visibility =
                    lblCFactor.Visibility = txtCFactor.Visibility =
                    lblRough.Visibility = lblRough.Visibility = txtRough.Visibility =
                    lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Hidden;



                tabAll.SelectedIndex = 0;        // show details which is all info blank

            }
        }

        /// <summary>
        /// Wired to the flex grid. The edited column's binding path names the DataRow column to
        /// write. Text that does not parse as a double in the current culture is dropped. A valid
        /// number is written after the row is made current on table.eqlCurve, so update saves that
        /// row.
        /// </summary>
        private void DgvEql_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            DataRow dr = ((DataRowView)e.Row.Item).Row;
            string path = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

            double flexLength;

            if (double.TryParse(((System.Windows.Controls.TextBox)e.EditingElement).Text, out flexLength))
            {
                table.eqlCurve.setRow(dr);
                dr[path] = flexLength;
                table.eqlCurve.update();
            }

        }

        /// <summary>
        /// Wired to the EQL and pipe size grids. The text is parsed with the invariant culture and
        /// Float style, so '2.5' is accepted and '2,5' is not. The edited column is not read; the
        /// number goes to insertOrUpdateEql along with the row's gid, component gid and id. A
        /// non-empty returned gid is written into the row, so the next edit passes that gid.
        /// </summary>
        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {

            DataRow dr = ((DataRowView)e.Row.Item).Row;

            double numeric;
            if (double.TryParse(((System.Windows.Controls.TextBox)e.EditingElement).Text,
                          System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out numeric))
            {
                string compGid = dr["component_gid"].ToString();
                string gid = dr["gid"].ToString();
                long id = (long)dr["id"];
                                 

                string newGid = table.eqlCurve.insertOrUpdateEql(gid, compGid, id, numeric);
                if (!String.IsNullOrEmpty(newGid))
                {
                    dr["gid"] = newGid;
                }
                
            }
        }

        /// <summary>
        /// Builds three points: (0, pressure×churn/100), (flow, pressure) and (1.5×flow,
        /// 0.65×pressure). With pressure 100, flow 200 and churn 110, the points are (0, 110),
        /// (200, 100) and (300, 65). They go to table.eqlCurve.GID, the curve of the last pump
        /// loaded.
        /// </summary>
        private void BtnNFPACurve_Click(object sender, EventArgs e)
        {

            btnNFPACurve.Selected = false;
            if (MsgBox.Show(res.Str("Click YES to replace existing points. Click No to add to existing points"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes) 
            {
                // The YES answer clears every point on the current curve before the three computed
                // points are written, so the result is exactly three points. On NO the three
                // points are added to the existing ones.
                table.curves.deleteChildrenOfEqlCurve(table.eqlCurve.GID);  // deletes all points first
            }

            double pressure = numPressure.Value;
            double flow = numFlow.Value;
            double churn = numChurn.Value;   // %

            // The fourth argument, true, stores these as pump points, like bPump in addPoint.
            table.curves.insert(table.eqlCurve.GID, 0, (pressure * (churn / 100)), true);
            table.curves.insert(table.eqlCurve.GID, (flow), pressure, true);
            table.curves.insert(table.eqlCurve.GID, (flow * 1.5), (pressure * .65), true);

        }

        /// <summary>
        /// Reloads the points of curve gid. When actionName contains 'pump' they go to the pump
        /// grid, otherwise to the plain curve grid, and then the matching plot is redrawn. For the
        /// plain curve, an empty gid or no points collapses the grid and plot and leaves only the
        /// add button. The pump grid stays visible and shows its add button and point panel only
        /// while it has no points.
        /// </summary>
        private void Curves_curvesChangedEvent(string actionName, string gid)
        {

            // Computed before the points are read, with true as the third argument, as in
            // setCheckValveLabel.
            Visibility bVisibleIfInZenvizo = table.ZenvizoCorporateCheck(table.components.TableName, table.components.Owner, true) ? Visibility.Visible : Visibility.Hidden;

            table.curves.read(gid);

            if (actionName.Contains("pump"))
            {

                dgvCurvePump.ItemsSource = null;
                dgvCurvePump.ItemsSource = table.curves.dt.DefaultView;

                // The add and delete columns (indexes 0 and 1) are shown only when
                // ZenvizoCorporateCheck allows editing this component.
                dgvCurvePump.Columns[0].Visibility = bVisibleIfInZenvizo ;
                dgvCurvePump.Columns[1].Visibility = bVisibleIfInZenvizo ;

                grdCurvePoint.Visibility = table.curves.dt.Rows.Count != 0 ? Visibility.Collapsed : bVisibleIfInZenvizo;
                btnCurvePointAddPump.Visibility = table.curves.dt.Rows.Count > 0 ? Visibility.Collapsed : bVisibleIfInZenvizo;


            }
            else
            {
                dgvCurve.ItemsSource = null;
                dgvCurve.ItemsSource = table.curves.dt.DefaultView;

                dgvCurve.Columns[0].Visibility = bVisibleIfInZenvizo ;
                dgvCurve.Columns[1].Visibility = bVisibleIfInZenvizo ;

                // Both the plot and the grid need a non-empty gid and at least one point. The add
                // button is the reverse: it follows the owner check only while they are collapsed.
                grdPlot.Visibility = dgvCurve.Visibility = gid != "" && table.curves.dt.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                btnCurvePointAdd.Visibility = gid != "" && table.curves.dt.Rows.Count > 0 ? Visibility.Collapsed : bVisibleIfInZenvizo;


            }
            plot(actionName);
        }

        /// <summary>
        /// Deletes the current row of the chosen grid, or does nothing if there is none. The row is
        /// made current on table.curves, so its GID is the one deleted, and bPump is passed on.
        /// </summary>
        private void deletePoint(bool bPump)
        {
            DataRow dr;
            if (bPump)
            {
                if (dgvCurvePump.CurrentItem == null)
                {
                    return;
                }
                dr = ((DataRowView)dgvCurvePump.CurrentItem).Row;
            }
            else
            {
                if (dgvCurve.CurrentItem == null)
                {
                    return;
                }
                dr = ((DataRowView)dgvCurve.CurrentItem).Row;

            }

            table.curves.setRow(dr);
            table.curves.delete(table.curves.GID, bPump);
        }

        /// <summary>
        /// The new point copies X and Y from the row current on table.curves, or uses (0, 0) when
        /// that row is not valid, and is added to table.eqlCurve.GID. After a plot, the current row
        /// is the last point drawn.
        /// </summary>
        private void addPoint(bool bPump)
        {
            double x = 0, y = 0;
            if (table.curves.IsValidRow)
            {
                x = table.curves.X;
                y = table.curves.Y;
            }

            table.curves.insert(gid: table.eqlCurve.GID, x: x, y: y, bPump: bPump);
        }

        /// <summary>
        /// The pump flag comes from the control's Name, so every pump variant's name must contain
        /// 'pump', in any case.
        /// </summary>
        private void BtnCurvePointAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {

            bool bPump = ((FrameworkElement)sender).Name.ToLower().Contains("pump");
            addPoint(bPump);

        }

        private void CmDelPoint_Click(object sender, RoutedEventArgs e)
        {
            bool bPump = ((FrameworkElement)sender).Name.ToLower().Contains("pump");
            deletePoint(bPump);
        }

        private void CmAddPoint_Click(object sender, RoutedEventArgs e)
        {
            BtnCurvePointAdd_MouseUp(sender, null);
        }


        private void DgvCurve_CurrentCellChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Records the row whose cell enters edit mode, if the grid has a current item.
        /// </summary>
        private void DgvCurve_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            if (((DataGrid)sender).CurrentItem != null)
            {
                editingRow = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
            }

        }

        /// <summary>
        /// Writes the raw text into the bound column and saves with update(true). A value the
        /// DataColumn cannot convert throws, and the exception is ignored along with any cast
        /// failure.
        /// </summary>
        private void DgvPump_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {

            try
            {

                DataRow dr = ((DataRowView)e.Row.Item).Row;
                string path = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

                string value = ((TextBox)e.EditingElement).Text;
                table.curves.setRow(dr);
                dr[path] = value;
                table.curves.update(true);
            }
            catch
            {
            }

        }

        /// <summary>
        /// Same as the pump handler, except that the save passes false to table.curves.update.
        /// </summary>
        private void DgvCurve_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {

            try
            {

                DataRow dr = ((DataRowView)e.Row.Item).Row;
                string path = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

                string value = ((TextBox)e.EditingElement).Text;
                table.curves.setRow(dr);
                dr[path] = value;
                table.curves.update(false);
            }
            catch
            {
            }

        }

        private void DgvCurve_LostFocus(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// Selecting a size makes sure it has a curve row, then shows that curve's points in the
        /// plain curve grid under the action 'selection'.
        /// </summary>
        private void DgvCurveSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // When a CurveSize row is selected
            if (((Selector)sender).SelectedItem is null)
            {
                return;
            }

            DataRow dr = ((DataRowView)((Selector)sender).SelectedItem).Row;

            string curveGid = insertEqlCurveSizeIfNeeded((string)dr["component_gid"], (long)dr["id"]);
            Curves_curvesChangedEvent("selection", curveGid);
        }

        /// <summary>
        /// Reads the curve row for the component and size. If there is none, it inserts one with
        /// length 0 and default values, then reads again, so the GID returned is that of the new
        /// row.
        /// </summary>
        private string insertEqlCurveSizeIfNeeded(string componentGid, long sizeId)
        {
            table.eqlCurve.read(componentGid, sizeId);
            if (table.eqlCurve.dt.Rows.Count < 1)
            {
                table.eqlCurve.insertSize(componentGid: componentGid, sizeId: sizeId, length: 0, bInsertDefaultValues: true);
                table.eqlCurve.read(componentGid, sizeId);
            }

            return table.eqlCurve.GID;
        }


        public PlotModel MyModel1 { get; private set; }
        /// <summary>
        /// Builds a new OxyPlot model from the points in table.curves and assigns it to the pump or
        /// plain plot, using the same 'pump' test. One line series is titled with the current
        /// component's name.
        /// </summary>
        private void plot(string actionName)
        {
            if (table.curves.dt == null)
            {
                return;
            }

            if (table.curves.dt.Rows == null)
            {
                return;
            }

            var lineSeries = new LineSeries();
            lineSeries.TrackerFormatString =
                "\n{1}: {2:0.##}" +
                "\n{3}: {4:0.##}";

            lineSeries.Title = table.components.Name;

            // The minimum and maximum start at 0 and only move outward, so each axis range always
            // includes 0.
            double minx = 0, miny = 0;
            double maxx = 0, maxy = 0;

            // setRow moves table.curves to each row in turn, so afterwards its current row is the
            // last point. addPoint copies from that row.
            foreach (DataRow dataRow in table.curves.dt.Rows)
            {
                table.curves.setRow(dataRow);

                lineSeries.Points.Add(new DataPoint(table.curves.X, table.curves.Y));
                if (table.curves.X > maxx)
                {
                    maxx = table.curves.X;
                }
                if (table.curves.Y > maxy)
                {
                    maxy = table.curves.Y;
                }

                if (table.curves.X < minx)
                {
                    minx = table.curves.X;
                }
                if (table.curves.Y < miny)
                {
                    miny = table.curves.Y;
                }

            }

            // With no points, or none above 0, the axes fall back to 2000 flow and psiToBar(150)
            // pressure.
            if (maxx <= 0)
            {
                maxx = 2000;
            }

            if (maxy <= 0)
            {
                maxy = ConvertMetricImperial.psiToBar(150);
            }

            // Y steps: up to 1 becomes 1 with step 0.1, up to 10 becomes 10 with step 1, up to 150
            // uses step 10, up to 500 uses 25, and anything higher uses a tenth of the maximum. X
            // steps: up to 500 uses 50, up to 1000 uses 100, and above that a tenth. For example,
            // maxy 110 keeps 110 with step 10, and the Y axis tops out at 121.
            double majorx, majory;

            // Y is pressure here
            if (maxy <= 1)
            {
                maxy = 1; majory = .1;
            }
            else if (maxy <= 10)
            {
                maxy = 10; majory = 1;
            }
            else if (maxy <= 150)
            {
                majory = 10;
            }
            else if (maxy <= 500)
            {
                majory = 25;
            }
            else
            {
                majory = (maxy / 10);
            }


            // X is flow
            if (maxx <= 500)
            {
                majorx = 50;
            }
            else if (maxx <= 1000)
            {
                majorx = 100;
            }
            else
            {
                majorx = (maxx / 10);
            }


            // OxyPlot gives series colours from DefaultColors in order, so the single line series
            // takes the first colour.
            var model1 = new PlotModel
            {
                DefaultColors = new List<OxyColor>
                {
                    OxyColor.FromArgb(255, 0, 124, 227),
                    OxyColors.Green,
                    OxyColors.Blue,
                    OxyColor.FromRgb(240, 248, 255)        // Blue = Alice blue

                }

            };


            // The unit is concatenated into the text before res.Str is called, so the translation
            // lookup key includes the unit string. Each axis ends 10 percent above its maximum.
            model1.Axes.Add(new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Bottom,
                Title = res.Str("Flow (" + ConvertMetricImperial.strGpm + ")"),
                Minimum = (minx > 10 ? (minx * .90) : 0),
                Maximum = maxx * 1.10,
                MajorStep = majorx,
                MinorTickSize = 0
            });

            model1.Axes.Add(new OxyPlot.Axes.LinearAxis
            {
                Position = OxyPlot.Axes.AxisPosition.Left,
                Title = res.Str("Pressure (" + ConvertMetricImperial.strPsi + ")"),
                Minimum = (miny > 10 ? (miny * .90) : 0),
                Maximum = maxy * 1.10,
                MajorStep = majory,
                MinorTickSize = 0
            });

            model1.Series.Add(lineSeries);

            if (actionName.Contains("pump"))
            {
                pltPump.Model = model1;
            }
            else
            {
                plt.Model = model1;
            }

        }

        /// <summary>
        /// Any action other than 'read' reloads the mapping grid for the current component. The add
        /// button is shown only while table.map.dt has no rows.
        /// </summary>
        private void Map_mapChangedEvent(string actionName, long id)
        {
            if (actionName != "read")
            {
                dgvMap.ItemsSource = table.map.readDv(table.components.GID);
            }

            btnMapAdd.Visibility = table.map.dt.Rows.Count > 0 ? Visibility.Hidden : Visibility.Visible;

        }

        /// <summary>
        /// The column at display index 0 adds a mapping and index 1 deletes the current one. Clicks
        /// on other columns only move the selection.
        /// </summary>
        private void DgvMap_MouseUp(object sender, MouseButtonEventArgs e)
        {

            if (((DataGrid)(sender)).CurrentColumn is null)
            {
                return;
            }

            int iCol  = ((DataGrid)(sender)).CurrentColumn.DisplayIndex;

            if (iCol  == 1)
            {
                deleteMap();
            }

            else if (iCol  == 0)
            {
                addMap();
            }

        }

        /// <summary>
        /// Makes the current grid row current on table.map and deletes it by Id. With no current
        /// item, nothing happens.
        /// </summary>
        private void deleteMap()
        {
            if (dgvMap.CurrentItem == null)
            {
                return;
            }

            DataRow dr = ((DataRowView)dgvMap.CurrentItem).Row;

            table.map.setRow(dr);

            table.map.delete(table.map.Id);

        }

        /// <summary>
        /// Inserts an empty mapping with id 0, linked to the current component's gid and name.
        /// </summary>
        private void addMap()
        {

            table.map.insert(RevitFamilyCategory: "", RevitFamilyName: "", RevitFamilyType: "", id: 0, gid: table.components.GID, memberName : table.components.Name);

        }

        private void BtnMapAdd_MouseUp(object sender, MouseButtonEventArgs e)
        {

            addMap();

        }

        /// <summary>
        /// Each edit is saved immediately. The DataRow column named by the binding path is set, and
        /// table.map.update writes that column, as text, for the row's Id.
        /// </summary>
        private void DgvMap_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {

            DataRow dr = ((DataRowView)e.Row.Item).Row;
            string path = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

            string value = ((TextBox)e.EditingElement).Text;
            table.map.setRow(dr);
            dr[path] = value;
            table.map.update(table.map.Id, path, value);

        }


    }
}
