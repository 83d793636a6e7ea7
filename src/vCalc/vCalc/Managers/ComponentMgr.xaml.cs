/*
 * Runs a window for browsing and editing a three-level tree of categories, subcategories and
 * components, along with each component's sizes, EQL values, curve points, pump curve and mapping
 * rows. The row selected in the tree goes to setTable. setTable loads it into the matching shared
 * table object (table.category, table.categoryMember or table.components), sets the toolbar mode,
 * shows the tabs for that row and fills their grids. Edits go straight to those table objects,
 * which raise static change events that eventsOn subscribes to; the handlers rebuild the tree and
 * reselect the affected row through ShowSelectedTableId. Every handler works on the current rows
 * held in the static table objects, so each setRow call changes what later calls read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using vCalc.helpers;
using vCalcData;
using BelsaVia;
using ZenbeRel;

namespace vCalc.Managers {
	public partial class ComponentMgr : Window {
		/// <summary>
		/// Row the insert action targets; it may come from the pipe table or from the mappings
		/// table, and showSelectedTab02PipeRow and BtnIns_MouseUp tell them apart by comparing its
		/// table name with table.mappings.TableName. Null means there is no target, so insert does
		/// nothing.
		/// </summary>
		DataRow currPipeDr;
		/// <summary>
		/// Set by DgvCurve_BeginningEdit to the row of the grid's current item when a curve or pump
		/// cell edit begins.
		/// </summary>
		DataRow editingRow;

		/// <summary>
		/// Toolbar and context-menu mode; setIconBar stores it, and the add, second-add, duplicate,
		/// delete and rename handlers switch on it to decide which tree level they act on.
		/// </summary>
		enum ActiveChoice {
			None, Category, CategoryMember, Component
		}

		/// <summary>
		/// Starts in Category mode, so the add button creates a category until a selection calls
		/// setIconBar.
		/// </summary>
		ActiveChoice activeChoice = ActiveChoice.Category;

		/// <summary>
		/// The optional row becomes the insert target. Controls are created first, then labels,
		/// tree data, fitting combo and title are set, and the handlers in eventsOn are attached
		/// last, so none of the set-up assignments before it reach those handlers.
		/// </summary>
		public ComponentMgr(DataRow currPipeDr = null) {
			InitializeComponent();
			this.currPipeDr = currPipeDr;
			localize();
			refreshTree();
			bind();
			showSelectedTab02PipeRow();
			eventsOn();
		}
		
		/// <summary>
		/// Public entry used by the pipe-tab and mappings-page cell-change handlers; it replaces
		/// the insert target and refreshes the title above the filter box.
		/// </summary>
		public void SetCurrentDataRow(DataRow currentDataRow)
		{
			currPipeDr = currentDataRow;
			showSelectedTab02PipeRow();
		}
		
		private void ComponentMgr_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
		}

		#region Events & Event Handlers

		/// <summary>
		/// Static events from data classes and other pages are attached here and detached again in
		/// ComponentMgr_Closed; control events are only attached.
		/// </summary>
		void eventsOn() {
			res.localizationEvent += new res.localizationEventDelegate(localize);
			fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
			Category.categoryChangedEvent += new Category.categoryChangedEventChangedEventDelegate(Category_categoryChangedEvent);
			CategoryMember.categoryMemberChangedEvent += new CategoryMember.categoryMemberChangedEventChangedEventDelegate(CategoryMember_categoryMemberChangedEvent);
			Components.componentChangedEvent += new Components.componentChangedEventChangedEventDelegate(Components_componentChangedEvent);
			Curves.curvesChangedEvent += new Curves.curvesChangedEventChangedEventDelegate(Curves_curvesChangedEvent);
			Map.mapChangedEvent += new Map.mapChangedEventDelegate(Map_mapChangedEvent);
			tabs.tab02_Pipe.tab02CellChanged += new tabs.tab02_Pipe.tab02CellChangedEventDelegate(Tab02_Pipe_tab02CellChanged);
			Page07_Mappings.Page07_MappingsCellChanged += new Page07_Mappings.Page07_MappingsChangedEventDelegate(Page07_Mappings_Page07_MappingsCellChanged);
			vMergeCommon.MergeTable.mergeApplyEvent += new vMergeCommon.MergeTable.MergeApplyEventDelegate(MergeApply_mergeApplyEvent);

			tree.SelectedItemChanged += new RoutedPropertyChangedEventHandler<object>(Tree_SelectedItemChanged);
			btnRename.MouseUp += new MouseButtonEventHandler(BtnRename_MouseUp);
			btnDuplicate.MouseUp += new MouseButtonEventHandler(BtnDuplicate_MouseUp);
			btnAdd.MouseUp += new MouseButtonEventHandler(BtnAdd_MouseUp);
			btnAdd2.MouseUp += new MouseButtonEventHandler(BtnAdd2_MouseUp);
			btnDelete.MouseUp += new MouseButtonEventHandler(BtnDelete_MouseUp);
			btnIns.MouseUp += new MouseButtonEventHandler(BtnIns_MouseUp);
			txtFilter.TextChanged += new TextChangedEventHandler(TxtFilter_TextChanged);
			dgvFilter.CurrentCellChanged += new EventHandler<EventArgs>(DgvFilter_CurrentCellChanged);
			btnFilterReset.Click += new RoutedEventHandler(BtnFilterReset_Click);
			ConvertMetricImperial.massSystemChangedEvent += new ConvertMetricImperial.massSystemChangedEventDelegate(ComponentMgr_massSystemChangedEvent);

			// Both context menus (cm* and cmf*) route to the same Cm* handlers, which call the
			// toolbar handlers with a null event argument, so a change to one action covers the
			// buttons and both menus.
			cmDup.Click += new System.Windows.RoutedEventHandler(this.CmDup_Click);
			cmRen.Click += new System.Windows.RoutedEventHandler(this.CmRen_Click);
			cmAdd.Click += new System.Windows.RoutedEventHandler(this.CmAdd_Click);
			cmAdd2.Click += new System.Windows.RoutedEventHandler(this.CmAdd2_Click);
			cmDel.Click += new System.Windows.RoutedEventHandler(this.CmDel_Click);
			cmIns.Click += new System.Windows.RoutedEventHandler(this.CmIns_Click);
			cmfDup.Click += new System.Windows.RoutedEventHandler(this.CmDup_Click);
			cmfRen.Click += new System.Windows.RoutedEventHandler(this.CmRen_Click);
			cmfAdd.Click += new System.Windows.RoutedEventHandler(this.CmAdd_Click);
			cmfAdd2.Click += new System.Windows.RoutedEventHandler(this.CmAdd2_Click);
			cmfDel.Click += new System.Windows.RoutedEventHandler(this.CmDel_Click);
			cmfIns.Click += new System.Windows.RoutedEventHandler(this.CmIns_Click);

			dgvFlex.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(DgvEql_CellEditEnding);
			dgvEql.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(DgvPipe_CellEditEnding);
			dgvPipe.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(DgvPipe_CellEditEnding);
			dgvCurveSize.SelectionChanged += new SelectionChangedEventHandler(DgvCurveSize_SelectionChanged);

			// The toggle states start from the current component's CheckValve and DryPipe columns,
			// where 1 means selected.
			btnCheckValve.Click += new EventHandler(BtnCheckValve_Click);
			btnCheckValve.Selected = table.components.CheckValve == 1;
			btnDryPipe.Click += new EventHandler(BtnDryPipe_Click);
			btnDryPipe.Selected = table.components.DryPipe == 1;

			btnCurvePointAdd.MouseUp += new MouseButtonEventHandler(BtnCurvePointAdd_MouseUp);
			cmAddPoint.Click += new System.Windows.RoutedEventHandler(this.CmAddPoint_Click);
			cmDelPoint.Click += new System.Windows.RoutedEventHandler(this.CmDelPoint_Click);
			// The pump grid below reuses these curve-grid handlers except CellEditEnding, which
			// goes through DgvPump_CellEditEnding so curves.update receives true instead of false.
			dgvCurve.CurrentCellChanged += new EventHandler<EventArgs>(DgvCurve_CurrentCellChanged);
			dgvCurve.MouseUp += new MouseButtonEventHandler(DgvCurve_MouseUp);
			dgvCurve.LostFocus += new RoutedEventHandler(DgvCurve_LostFocus);
			dgvCurve.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(DgvCurve_CellEditEnding);
			dgvCurve.BeginningEdit += DgvCurve_BeginningEdit;

			btnCurvePointAddPump.MouseUp += new MouseButtonEventHandler(BtnCurvePointAdd_MouseUp);
			cmAddPointPump.Click += new System.Windows.RoutedEventHandler(this.CmAddPoint_Click);
			cmDelPointPump.Click += new System.Windows.RoutedEventHandler(this.CmDelPoint_Click);
			dgvCurvePump.CurrentCellChanged += new EventHandler<EventArgs>(DgvCurve_CurrentCellChanged);
			dgvCurvePump.MouseUp += new MouseButtonEventHandler(DgvCurve_MouseUp);
			dgvCurvePump.LostFocus += new RoutedEventHandler(DgvCurve_LostFocus);
			dgvCurvePump.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(DgvPump_CellEditEnding);
			dgvCurvePump.BeginningEdit += DgvCurve_BeginningEdit;
			btnNFPACurve.Click += BtnNFPACurve_Click;
			btnMapAdd.MouseUp += new MouseButtonEventHandler(BtnMapAdd_MouseUp);
			dgvMap.MouseUp += new MouseButtonEventHandler(DgvMap_MouseUp);
			dgvMap.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(DgvMap_CellEditEnding);

			Closed += new EventHandler(ComponentMgr_Closed);
			Closing += new System.ComponentModel.CancelEventHandler(ComponentMgr_Closing);
			btnMerge.Click += new EventHandler(BtnMerge_Click);
		}

		/// <summary>
		/// Runs when the unit system changes. The current component is re-read, and both data
		/// contexts are set to null before being reassigned so their bindings refresh with the
		/// converted values. The switch then reloads the grid that the component's type uses.
		/// </summary>
		private void ComponentMgr_massSystemChangedEvent(long newMassSystem)
		{
			tabFlex.DataContext = tabDetails.DataContext = null;
			table.components.read();
			tabDetails.DataContext = table.components;
			tabFlex.DataContext = table.components;

			switch(table.components.ComponentType)
			{
				case 2: //curve
				case 4:	//pump
					// Curves_curvesChangedEvent routes by whether the action name contains "pump",
					// so "curveeql" refreshes the curve grid and plot, and "pump" refreshes the
					// pump grid and plot.
					string strX = table.components.ComponentType == (long)Components.eComponentType.Curve ? "curveeql" : "pump";
					dgvCurveSize.ItemsSource = table.sizes.readAllSizes(table.components.GID);
					Curves_curvesChangedEvent(strX, table.eqlCurve.currentGid);
					break;
				case 3: //pipe
					dgvPipe.ItemsSource = table.sizes.readAllSizes(table.components.GID);
					break;
				case 6: //flex pipe
					// The flex tab's data context is cleared and set again after the grid is
					// refilled so the tab rebinds.
					dgvFlex.ItemsSource = table.eqlCurve.readDvFlex(table.components.GID);
					dgvFlex.SelectedIndex = 0;
					tabFlex.DataContext = null;
					tabFlex.DataContext = table.components;
					break;
				case 1:
				case 5:
					// ItemsSource is cleared before it is reassigned so the EQL grid rebinds to
					// the freshly read sizes.
					dgvEql.ItemsSource = null;
					dgvEql.ItemsSource = table.sizes.readAllSizes(table.components.GID);
					break;
			}
		}

		/// <summary>
		/// A merge is handled like a category deletion: the tree is rebuilt and the first category
		/// is selected.
		/// </summary>
		private void MergeApply_mergeApplyEvent(string actionName) {
			Category_categoryChangedEvent("delete", actionName);
		}

		private void BtnMerge_Click(object sender, EventArgs e) {
		}

		/// <summary>
		/// The toolbar and the tree context menu are collapsed while nothing is selected, so their
		/// actions are offered only when there is a selected row.
		/// </summary>
		private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
			iconToolBar.Visibility = TreeContextMenu.Visibility = (DataRowView)tree.SelectedItem == null ? Visibility.Collapsed : Visibility.Visible;
		}

		private void CbxFittingId_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// SelectedValuePath is "Key", so the chosen key of Fittings.dSystemComponentToPick is
			// written to FitttingId; bind and setCheckValveLabel detach this handler while they
			// set the value themselves.
			table.components.FitttingId = (long)cbxFittingId.SelectedValue;
		}

		private void BtnCheckValve_Click(object sender, EventArgs e) {
			// Selected maps to 1 and anything else to 0; BtnDryPipe_Click below does the same for
			// DryPipe.
			table.components.CheckValve = btnCheckValve.Selected == true ? 1 : 0;
		}

		private void BtnDryPipe_Click(object sender, EventArgs e) {
			table.components.DryPipe = btnDryPipe.Selected == true ? 1 : 0;
		}

		/// <summary>
		/// Curve and pump grids act on clicks by column header. The lowercased header text is
		/// searched for "delete" or "add", and "pump" in that text chooses the pump grid. With no
		/// current column the click is ignored.
		/// </summary>
		private void DgvCurve_MouseUp(object sender, MouseButtonEventArgs e) {
			if (((DataGrid)sender).CurrentColumn == null)
				return;

			string sHeader = ((DataGrid)sender).CurrentColumn.Header.ToString().ToLower();
			bool bPump = sHeader.Contains("pump");

			if (sHeader.Contains("delete")) {
				deletePoint(bPump);
			} else if (sHeader.Contains("add")) {
				addPoint(bPump);
			}
		}

		public void Tab02_Pipe_tab02CellChanged(string actionName, object objCurrPipeDr)
		{
			SetCurrentDataRow((DataRow)objCurrPipeDr);
		}

		private void Page07_Mappings_Page07_MappingsCellChanged(string actionName, object currentDataRow)
		{
			SetCurrentDataRow((DataRow)currentDataRow);
		}

		/// <summary>
		/// Writes "Mappings Id n" or "Pipe Section Id n" from the first column of the insert
		/// target, or clears the title when there is none. The first value is cast to long, so a
		/// row whose first value is not a boxed long throws; the catch then clears the title and
		/// logs.
		/// </summary>
		private void showSelectedTab02PipeRow(){
			try{
				if (currPipeDr != null) {
					if (currPipeDr.Table.TableName == table.mappings.TableName) {
						TitleAboveTreeFilterBox.Text = "Mappings Id " + (long)currPipeDr.ItemArray[0];
					} else {
						TitleAboveTreeFilterBox.Text = "Pipe Section Id " + (long)currPipeDr.ItemArray[0];
					}
				} else {
					TitleAboveTreeFilterBox.Text = "";
				}

			}catch(Exception ex){
				TitleAboveTreeFilterBox.Text = "";
				log.info(log.eApp.vCalc, "Ignoring showSelectedTab02PipeRow" + ex.Message);
			}
		}

		private void CmIns_Click(object sender, RoutedEventArgs e) {
			BtnIns_MouseUp(sender, null);
		}

		/// <summary>
		/// Needs both a tree selection and an insert target. For a mappings row, the selected
		/// component's gid and name are copied into the mapping, the mapping is saved and the
		/// component is added to the last-used list. Any other row is handed to
		/// TryApplyCurrentComponentToPipe. Failures are logged at info level and otherwise ignored.
		/// </summary>
		private void BtnIns_MouseUp(object sender, MouseButtonEventArgs e)
		{
			try {

				if (tree.SelectedItem!=null && currPipeDr != null) {

					DataRow dr = ((DataRowView)tree.SelectedItem).Row;
					if (currPipeDr.Table.TableName == table.mappings.TableName) {
						table.components.setRow(dr);
						table.mappings.setRow(currPipeDr);
						table.mappings.ComponentGid = table.components.GID;
						table.mappings.ComponentName = table.components.Name;
						table.mappings.save();
						table.components.insertIntoLastUsed();
					} else {
						table.components.setRow(dr);
						table.components.TryApplyCurrentComponentToPipe(currPipeDr, 1L, true);
					}
				}
			}catch(Exception ex){
				log.info(log.eApp.vCalc, "Ignoring insert in component mgr BtnIns_MouseUp " + ex.Message);
			}
		}

		private void CmDel_Click(object sender, RoutedEventArgs e) {
			BtnDelete_MouseUp(sender, null);
		}

		private void CmAdd2_Click(object sender, RoutedEventArgs e) {
			BtnAdd2_MouseUp(sender, null);
		}

		private void CmAdd_Click(object sender, RoutedEventArgs e) {
			BtnAdd_MouseUp(sender, null);
		}

		private void CmRen_Click(object sender, RoutedEventArgs e) {
			BtnRename_MouseUp(sender, null);
		}

		private void CmDup_Click(object sender, RoutedEventArgs e) {
			BtnDuplicate_MouseUp(sender, null);
		}

		/// <summary>
		/// Choosing a row in the filter results loads it through setTable and then selects the same
		/// component in the tree; when the tree search finds the row, setTable runs again from
		/// ShowSelectedTableId.
		/// </summary>
		private void DgvFilter_CurrentCellChanged(object sender, EventArgs e) {
			if (((DataGrid)sender).CurrentItem != null) {
				DataRow dr = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
				setTable(dr.Table.TableName, dr);
				ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
			}
		}

		/// <summary>
		/// Swaps the left pane from the tree to the filter grid, puts the toolbar in Component mode
		/// and rebuilds the component list that filter searches.
		/// </summary>
		void setUpFilter() {
			dgvFilter.DataContext = null;
			dgvFilter.Visibility = Visibility.Visible;
			tree.Visibility = Visibility.Collapsed;
			lblNoItemsfound.Visibility = Visibility.Collapsed;
			setIconBar(ActiveChoice.Component);
			table.components.createList();

		}

		/// <summary>
		/// Also called with null arguments from Components_componentChangedEvent to re-run the
		/// filter. The first match becomes the current component and is selected in the tree; no
		/// match hides the grid and shows the "no items" label instead.
		/// </summary>
		void TxtFilter_TextChanged(object sender, TextChangedEventArgs e) {
			if (e != null) {
				e.Handled = true;
			}
			if (dgvFilter.Visibility != Visibility.Visible) {
				setUpFilter();
			}

			table.components.filter(txtFilter.Text);

			if (table.components.dtFilteredList.Rows.Count > 0) {
				table.components.setRow(table.components.dtFilteredList.Rows[0]);
				ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
				dgvFilter.ItemsSource = table.components.dtFilteredList.DefaultView;
				dgvFilter.Visibility = Visibility.Visible;
				lblNoItemsfound.Visibility = Visibility.Collapsed;
			} else {
				dgvFilter.Visibility = Visibility.Collapsed;
				lblNoItemsfound.Visibility = Visibility.Visible;
			}
		}

		private void BtnFilterReset_Click(object sender, RoutedEventArgs e) {
			// The handler is detached so that clearing the text below does not re-run the filter
			// and bring the filter grid back; it is attached again at the end.
			txtFilter.TextChanged -= new TextChangedEventHandler(TxtFilter_TextChanged);

			// After an empty result the filter selected nothing, so the first category is
			// selected; otherwise the toolbar stays in Component mode for the match that is
			// already current.
			if (lblNoItemsfound.Visibility == Visibility.Visible) {
				selectedFirstCategory();
			} else {
				setIconBar(ActiveChoice.Component);
			}
			dgvFilter.Visibility = Visibility.Collapsed;
			tree.Visibility = Visibility.Visible;
			lblNoItemsfound.Visibility = Visibility.Collapsed;
			txtFilter.Text = "";
			txtFilter.TextChanged += new TextChangedEventHandler(TxtFilter_TextChanged);
		}

		/// <summary>
		/// Detaching with new delegate instances works because delegate removal compares the target
		/// and the method. Removing the static subscriptions stops those events from calling into
		/// the closed window and from keeping it reachable, and MainWindow.componentManagerWindow
		/// is cleared as well.
		/// </summary>
		private void ComponentMgr_Closed(object sender, EventArgs e) {
			this.Hide();
			MainWindow.componentManagerWindow = null;
			res.localizationEvent -= new res.localizationEventDelegate(localize);
			fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
			Category.categoryChangedEvent -= new Category.categoryChangedEventChangedEventDelegate(Category_categoryChangedEvent);
			CategoryMember.categoryMemberChangedEvent -= new CategoryMember.categoryMemberChangedEventChangedEventDelegate(CategoryMember_categoryMemberChangedEvent);
			Components.componentChangedEvent -= new Components.componentChangedEventChangedEventDelegate(Components_componentChangedEvent);
			Curves.curvesChangedEvent -= new Curves.curvesChangedEventChangedEventDelegate(Curves_curvesChangedEvent);
			Map.mapChangedEvent -= new Map.mapChangedEventDelegate(Map_mapChangedEvent);
			tabs.tab02_Pipe.tab02CellChanged -= new tabs.tab02_Pipe.tab02CellChangedEventDelegate(Tab02_Pipe_tab02CellChanged);
			Page07_Mappings.Page07_MappingsCellChanged -= new Page07_Mappings.Page07_MappingsChangedEventDelegate(Page07_Mappings_Page07_MappingsCellChanged);
			vMergeCommon.MergeTable.mergeApplyEvent -= new vMergeCommon.MergeTable.MergeApplyEventDelegate(MergeApply_mergeApplyEvent);
			ConvertMetricImperial.massSystemChangedEvent -= new ConvertMetricImperial.massSystemChangedEventDelegate(ComponentMgr_massSystemChangedEvent);
		}

		/// <summary>
		/// Selection waits for load because ShowSelectedTableId needs item containers, which the
		/// tree creates only once it is laid out.
		/// </summary>
		private void Page_Loaded(object sender, RoutedEventArgs e) {
			selectedFirstCategory();
			setIconBar(ActiveChoice.Category);
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e) {
		}
		#endregion Events & Event Handlers

		#region Private Methods

		/// <summary>
		/// The name argument only matches res.localizationEventDelegate and is ignored. Every text,
		/// icon and unit label is set from the current unit system, and each call also resets the
		/// three pump-curve inputs to their defaults.
		/// </summary>
		public void localize(string Name = "") {
			Icon = res.imageSourceIcon("CM_Icon");
			Title = res.Str("Component Manager");
			
			lblFilter.Text = res.Str("Search filter:");
			lblNoItemsfound.Text = res.Str("No items match your filter");
			lblNoItemsfound.Visibility = Visibility.Collapsed;

			//components tab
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

			btnAdd.ToolTip = res.Str("Add Component");
			btnAdd.Source = res.imageSource("Add_Icon");
			btnAdd.Visibility = Visibility.Visible;

			btnDelete.ToolTip = res.Str("Delete Selected Component");
			btnDelete.Source = res.imageSource("Trash_Icon");
			btnDelete.Visibility = Visibility.Visible;

			btnRename.ToolTip = res.Str("Rename Component");
			btnRename.ImageSource = res.imageSource("RenameIcon");
			btnRename.ImageSourceHover = res.imageSource("RenameH");
			btnRename.Visibility = Visibility.Visible;

			btnDuplicate.ToolTip = res.Str("Duplicate Component");
			btnDuplicate.ImageSource = res.imageSource("Duplicate");
			btnDuplicate.ImageSourceHover = res.imageSource("DuplicateH");
			btnDuplicate.Visibility = Visibility.Visible;

			btnAdd2.ToolTip = res.Str("Add Something");
			btnAdd2.Source = res.imageSource("Add_Icon");
			btnAdd2.Visibility = Visibility.Visible;

			btnIns.ToolTip = res.Str("Insert into pipe table");
			btnIns.ImageSource = res.imageSource("Insert");
			btnIns.ImageSourceHover = res.imageSource("InsertH");

			btnCurvePointAdd.ToolTip = btnCurvePointAddPump.ToolTip = res.Str("Add Point");
			// Unit strings come from ConvertMetricImperial, so these headers follow the unit
			// system each time localize runs.
			hdrYpump.Header = res.Str( "Pressure" ) + Environment.NewLine + " [ " + ConvertMetricImperial.strPsi + " ]";
			hdrXpump.Header = res.Str( "Flow" ) + Environment.NewLine + "[ " + ConvertMetricImperial.strGpm + " ]";
			hdrY.Header = res.Str( "Pressure" ) + Environment.NewLine + " [ " + ConvertMetricImperial.strPsi + " ]";
			hdrX.Header = res.Str( "Flow" ) + Environment.NewLine + "[ " + ConvertMetricImperial.strGpm + " ]";
			hdrCSize.Header = res.Str( "Diameter" ) + Environment.NewLine + "  [ " + ConvertMetricImperial.strInch + " ]";
			grpNFPAPump.Header = res.Str("NFPA calculated pump curve");

			txtPressure.Text = res.Str("Rated Pressure");
			txtFlow.Text = res.Str("Rated Flow");
			txtChurn.Text = res.Str("Churn");
			btnNFPACurve.Text = res.Str("Create Curve");

			numPressure.MinValue = 0;
			// Upper limits follow the unit system: 70 or 1000 for pressure, 38000 or 10000 for
			// flow.
			numPressure.MaxValue = ConvertMetricImperial.isMetric ? 70 : 1000;
			// The default is 100 passed through psiToBar, and flow below is 200 passed through
			// gpmToLpm, so the starting values follow the current units.
			numPressure.Value = ConvertMetricImperial.psiToBar( 100 );
			numPressure.Increment = 1;
			numPressure.DecimalPlaces = ConvertMetricImperial.pressureDecimalPlaces( 1 );
			numPressure.Units = ConvertMetricImperial.strPsi;
			numPressure.UnitsWidth = 35;

			numFlow.MinValue = 0;
			numFlow.MaxValue = ConvertMetricImperial.isMetric ? 38000 : 10000;
			numFlow.Value = ConvertMetricImperial.gpmToLpm( 200 , true);
			numFlow.Increment = 1;
			numFlow.DecimalPlaces = 1;
			numFlow.Units = ConvertMetricImperial.strGpm;
			numFlow.UnitsWidth = 35;

			// Churn is a percentage of rated pressure, limited to 100–140 and defaulting to 110;
			// the create-curve handler uses it for the zero-flow point.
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
			lblFlexDistance.Text= res.Str("Safety length");
			lblFlexDistanceUnits.Text= ConvertMetricImperial.strInch;
			lblRoughUnits.Text = ConvertMetricImperial.strInch;

			hdrSizeFlex.Header = string.Format(res.Str("Length [{0}]"), ConvertMetricImperial.strInch);
			hdrFlex.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strFeet);
			
			hdrPipeSize.Header = string.Format(res.Str("Diameter [{0}]"), ConvertMetricImperial.strInch);
			hdrDiameter.Header = string.Format(res.Str("Internal{0}Diameter [{1}]"), Environment.NewLine, ConvertMetricImperial.strInch);
			hdrEqlSize.Header = string.Format(res.Str("Diameter [{0}]"), ConvertMetricImperial.strInch);
			// The EQL header shows inches when the current component is a pipe and feet otherwise;
			// setTable sets it again for each component type.
			hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), table.components.isPipe(table.components.GID)? ConvertMetricImperial.strInch: ConvertMetricImperial.strFeet );


		}

		void bind() {
			// The handler is detached while ItemsSource and SelectedValue are set, so filling the
			// combo does not write FitttingId back to the component.
			cbxFittingId.SelectionChanged -= new SelectionChangedEventHandler(CbxFittingId_SelectionChanged);
			cbxFittingId.ItemsSource = Fittings.dSystemComponentToPick;
			cbxFittingId.DisplayMemberPath = "Value";
			cbxFittingId.SelectedValuePath = "Key";
			cbxFittingId.SelectedValue = table.components.FitttingId;
			cbxFittingId.SelectionChanged += new SelectionChangedEventHandler(CbxFittingId_SelectionChanged);
		}

		/// <summary>
		/// Syncs the toggles and fitting combo to the current component, then enables or hides the
		/// editors according to the table name/owner check, which is called with true here. The
		/// merge button is shown, and the title above the filter hidden, only when
		/// table.vCalcComponentSqlConnections has exactly one entry.
		/// </summary>
		void setCheckValveLabel(string tableName, string owner) {
			cbxFittingId.SelectionChanged -= new SelectionChangedEventHandler(CbxFittingId_SelectionChanged);
			btnCheckValve.Selected = (table.components.CheckValve == 1);
			btnDryPipe.Selected = (table.components.DryPipe==1);
			cbxFittingId.SelectedValue = table.components.FitttingId;
			lblCheckValve.Text = res.Str("Treat component as a check valve");
			cbxFittingId.SelectionChanged += new SelectionChangedEventHandler(CbxFittingId_SelectionChanged);

			bool bEnable = table.VikingCorporateCheck(tableName, owner, true);
			// Hidden rather than Collapsed keeps the space of the pump-curve group in the layout.
			Visibility vis = bEnable ? Visibility.Visible : Visibility.Hidden;

			txtDetailName.IsEnabled = bEnable;
			txtCFactor.IsEnabled = bEnable;
			lblRough.IsEnabled = lblRoughUnits.IsEnabled = txtRough.IsEnabled = bEnable;
			lblDryPipe.IsEnabled = btnDryPipe.IsEnabled = bEnable;
			btnCheckValve.IsEnabled = bEnable;
			cbxFittingId.IsEnabled = bEnable;
			dgvCurvePump.IsEnabled = bEnable;
			dgvCurve.IsEnabled = bEnable;
			grpNFPAPump.Visibility = vis; 
			dgvFlex.IsEnabled = bEnable;
			numFlexDistance.IsEnabled = bEnable;
			btnMerge.Visibility = table.vCalcComponentSqlConnections.Count == 1? Visibility.Visible: Visibility.Collapsed;
			TitleAboveTreeFilterBox.Visibility = table.vCalcComponentSqlConnections.Count == 1 ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// A "close" action closes this window; any other project change reloads the labels and the
		/// fitting list.
		/// </summary>
		void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
			if (action == "close") {
				Close();				
			} else {
				localize();
				bind();
			}
		}

		/// <summary>
		/// Public; reads the component by gid, loads it into the panels and selects it in the tree.
		/// </summary>
		public void goToComponent(string gid) {
			table.components.read(gid);
			setTable(table.components.TableName, table.components.row);
			ShowSelectedTableId(tree, table.components.TableName, table.components.GID);
		}

		void selectedFirstCategory() {
			string sCategoryId = table.category.getFirstId();
			ShowSelectedTableId(tree, table.category.TableName, sCategoryId);
		}

		/// <summary>
		/// Returns true when a row from the named table with the given gid is found and selected.
		/// Each level is checked first; then each child container is expanded and searched
		/// recursively, and collapsed again if nothing was found, so only the path to the match
		/// stays open. Items without a generated container are skipped, because ContainerFromItem
		/// returns null for them.
		/// </summary>
		bool ShowSelectedTableId(ItemsControl parentContainer, string table, string gid) {
			//Check the top level first!
			foreach (DataRowView o in parentContainer.Items) {
				TreeViewItem myTreeViewItem = (TreeViewItem)parentContainer.ItemContainerGenerator.ContainerFromItem(o);
				if (myTreeViewItem != null) {
					DataRow dr = ((DataRowView)myTreeViewItem.DataContext).Row;
					string thisGid = (string)dr["gid"];
					string sTable = dr.Table.TableName;
					if (sTable == table && thisGid == gid) {
						myTreeViewItem.IsSelected = true;
						myTreeViewItem.IsExpanded = true;
						myTreeViewItem.BringIntoView();
						// A match also loads the row into the panels, so selecting from code has
						// the same effect as a user click.
						setTable(sTable, dr);
						return true;
					}
				}
			}
			//Only expand the below levels if no match was found at this level!
			foreach (object o in parentContainer.Items) {
				TreeViewItem myTreeViewItem = (TreeViewItem)parentContainer.ItemContainerGenerator.ContainerFromItem(o);

				if (myTreeViewItem != null && myTreeViewItem.Items.Count > 0) {
					myTreeViewItem.IsExpanded = true;
					// UpdateLayout makes the just-expanded item create its child containers before
					// the recursive call looks them up.
					myTreeViewItem.UpdateLayout();
					if (!ShowSelectedTableId(myTreeViewItem, table, gid))
						myTreeViewItem.IsExpanded = false;
					else
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Setting the data context to null first forces every binding to rebuild from the new data
		/// set.
		/// </summary>
		void refreshTree() {
			tree.DataContext = null;
			tree.DataContext = DataSetCreator.CreateDataSet();
		}

		/// <summary>
		/// Each change rebuilds the tree and so loses the selection, which is restored here: insert
		/// and update select the changed category, and delete selects the first one.
		/// </summary>
		void Category_categoryChangedEvent(string actionName, string gid) {
			refreshTree();

			if (actionName == "insert") {
				ShowSelectedTableId(tree, table.category.TableName, gid);
			} else if (actionName == "update") {
				ShowSelectedTableId(tree, table.category.TableName, gid);
			} else if (actionName == "delete") {
				selectedFirstCategory();
			}
		}

		void CategoryMember_categoryMemberChangedEvent(string actionName, string gid) {
			refreshTree();

			if (actionName == "insert") {
				ShowSelectedTableId(tree, table.categoryMember.TableName, gid);
			} else if (actionName == "update") {
				ShowSelectedTableId(tree, table.categoryMember.TableName, gid);
			} else if (actionName == "delete") {
				// On delete, the gid is looked up among category rows, not subcategory rows.
				ShowSelectedTableId(tree, table.category.TableName, gid);
			}
		}

		/// <summary>
		/// After any component change the details and flex tabs rebind to table.components, and an
		/// open filter list is rebuilt and re-run so it shows the change.
		/// </summary>
		void Components_componentChangedEvent(string actionName, string gid) {
			refreshTree();
			setCheckValveLabel(table.components.TableName, table.components.Owner);
			tabDetails.DataContext = table.components;
			tabFlex.DataContext = table.components;

			if (dgvFilter.Visibility == Visibility.Visible) {
				table.components.createList();
				TxtFilter_TextChanged(null, null);
			}

			if (actionName == "insert") {
				ShowSelectedTableId(tree, table.components.TableName, gid);
			} else if (actionName == "update") {
				ShowSelectedTableId(tree, table.components.TableName, gid);
			} else if (actionName == "delete") {
				// On delete, the gid is looked up among subcategory rows.
				ShowSelectedTableId(tree, table.categoryMember.TableName, gid);
			} else if (actionName == "duplicate") {
				ShowSelectedTableId(tree, table.components.TableName, gid);
			}
		}

		/// <summary>
		/// The add button creates an item at the level held in activeChoice.
		/// </summary>
		void BtnAdd_MouseUp(object sender, MouseButtonEventArgs e) {
			switch (activeChoice) {
				case ActiveChoice.Category:
					addCategory();
					break;
				case ActiveChoice.CategoryMember:
					addCategoryMember();
					break;
				case ActiveChoice.Component:
					addComponent();
					break;
			}
		}

		/// <summary>
		/// The second add button creates an item one level below: a subcategory under a category,
		/// or a component under a subcategory. In Component mode it does nothing, and setIconBar
		/// collapses it there.
		/// </summary>
		void BtnAdd2_MouseUp(object sender, MouseButtonEventArgs e) {
			switch (activeChoice) {
				case ActiveChoice.Category:
					addCategoryMember();
					break;
				case ActiveChoice.CategoryMember:
					addComponent();
					break;
			}
		}
		
		void addCategory() {
			try {
				string strNew = "";
				// dlg.NewName is read after the dialog closes; an empty name means nothing is
				// added.
				Dialogs.PromptForName dlg = new Dialogs.PromptForName(ref strNew);

				dlg.lblNew.Text = res.Str("New Category Name");
				dlg.Title = res.Str("Add Category");
				dlg.ShowDialog();

				if (dlg.NewName.Length > 0) {
					table.category.AddCategory(dlg.NewName);
				}
			} catch (Exception ex) {
				log.fatal(log.eApp.vCalc, "Unexpected error in addCategory() " + ex.Message, true);
			}
		}

		/// <summary>
		/// The parent category comes from the selected row. A category row gives its own gid; a
		/// subcategory row gives its CategoryGID, so a sibling is added. Any other table is logged
		/// and ignored. Errors, including a missing selection, are logged as fatal.
		/// </summary>
		void addCategoryMember() {
			try {
				string sTableName = ((DataRowView)tree.SelectedValue).Row.Table.TableName;
				DataRow dr = ((DataRowView)tree.SelectedItem).Row;
				string sCategoryGid = "none";

				if (sTableName == table.category.TableName) {
					table.category.setRow(dr);
					sCategoryGid = table.category.GID;
				} else if (sTableName == table.categoryMember.TableName) {
					table.categoryMember.setRow(dr);
					sCategoryGid = table.categoryMember.CategoryGID;
				} else {
					log.fatal(log.eApp.vCalc, "addCategoryMember unknown table " + sTableName, true);	//should not happen!
					return;
				}

				string strNew = "";
				Dialogs.PromptForName dlg = new Dialogs.PromptForName(ref strNew);
				dlg.lblNew.Text = res.Str("New Subcategory Name");
				dlg.Title = res.Str("Add Subcategory ");
				dlg.ShowDialog();

				if (dlg.NewName.Length > 0) {
					table.categoryMember.addCategoryMember(sCategoryGid, dlg.NewName);
				}
			} catch (Exception ex) {
				log.fatal(log.eApp.vCalc, "Unexpected error in addCategoryMember() " + ex.Message, true);
			}

		}

		/// <summary>
		/// Works like addCategoryMember one level down: the target subcategory is the selected
		/// subcategory or the selected component's MemberGID. Its category's CategoryType,
		/// lowercased, sets the type. "pipe", "pump", "fittings" and "flex" map directly, and any
		/// other value gives EQL or Curve depending on the dialog's EQL button. For example, a
		/// category typed "Flex" gives FlexPipe.
		/// </summary>
		void addComponent() {
			try {
				string sTableName = ((DataRowView)tree.SelectedValue).Row.Table.TableName;
				DataRow dr = ((DataRowView)tree.SelectedItem).Row;
				string sMemberGid = "none";

				if (sTableName == table.categoryMember.TableName) {
					table.categoryMember.setRow(dr);
					sMemberGid = table.categoryMember.GID;
				} else if (sTableName == table.components.TableName) {
					table.components.setRow(dr);
					sMemberGid = table.components.MemberGID;
				} else {
					log.fatal(log.eApp.vCalc, "addComponent unknown table " + sTableName, true);	//should not happen!
					return;
				}
				table.categoryMember.read(sMemberGid);
				table.category.read(table.categoryMember.CategoryGID);
				string sCategoryType = table.category.CategoryType.ToLower();
				// bUsePipe is passed to the dialog for the four category types that fix the
				// component type.
				bool bUsePipe = (sCategoryType == "pipe" || sCategoryType == "pump" || sCategoryType == "fittings" || sCategoryType == "flex");

				Dialogs.PromptForNewComponent dlg = new Dialogs.PromptForNewComponent(table.categoryMember.Name, bUsePipe);
				dlg.lblNew.Text = res.Str("New Component Name");
				dlg.Title = res.Str("Add Component");
				dlg.ShowDialog();

				if (dlg.NewName.Length > 0) {
					Components.eComponentType tp = Components.eComponentType.UnKnown;

					if (sCategoryType == "pipe") {
						tp = Components.eComponentType.Pipe;
					} else if (sCategoryType == "pump") {
						tp = Components.eComponentType.Pump;
					} else if (sCategoryType == "fittings") {
						tp = Components.eComponentType.Fitting;
					} else if (sCategoryType == "flex") {
						tp = Components.eComponentType.FlexPipe;
					} else if (dlg.btnEQL.Selected) {
						tp = Components.eComponentType.EQL;
					} else {
						tp = Components.eComponentType.Curve;
					}

					table.components.addComponent(sMemberGid, dlg.NewName, (int)tp);
				}
			} catch (Exception ex) {
				log.fatal(log.eApp.vCalc, "Unexpected error in addComponent() " + ex.Message, true);
			}
		}

		/// <summary>
		/// Only components can be duplicated; the other modes fall through.
		/// </summary>
		void BtnDuplicate_MouseUp(object sender, MouseButtonEventArgs e) {
			//visibility of the toolbar is a function of the currently active choice
			switch (activeChoice) {
				case ActiveChoice.Component:
					dupComponent();
					break;
			}
		}

		/// <summary>
		/// The dialog opens with the current name and is shown again for as long as
		/// duplicateComponent returns a non-empty string. An empty new name sets dupId to "" and
		/// ends the loop. Exceptions are treated as cancel and swallowed.
		/// </summary>
		void dupComponent() {
			try {
				DataRow dr = ((DataRowView)tree.SelectedItem).Row;
				table.components.setRow(dr);

				string sName = table.components.Name;
				string gid = table.components.GID;
				string sMemberGid = table.components.MemberGID;
				Dialogs.PromptForName dlg = new Dialogs.PromptForName(ref sName);

				dlg.lblNew.Text = res.Str("New Name");
				dlg.lblOld.Text = res.Str("Current Name");
				dlg.Title = res.Str("Duplicate Component");

				string dupId = "none";
				while (dupId.Length > 0) {
					dlg.ShowDialog();

					if (dlg.NewName.Length > 0) {
						dupId = table.components.duplicateComponent(gid, sMemberGid, dlg.NewName);
					} else {
						dupId = "";
					}
				}
			} catch
			{
				/// do nothing;	//user cancelled
			}
		}

		void BtnDelete_MouseUp(object sender, MouseButtonEventArgs e) {
			//visibility of the toolbar is a function of the currently active choice
			switch (activeChoice) {
				case ActiveChoice.Category:
					delCategory();
					break;
				case ActiveChoice.CategoryMember:
					delMember();
					break;
				case ActiveChoice.Component:
					delComponent();
					break;
			}
		}

		/// <summary>
		/// When the table name/owner check (called with false) fails, nothing is deleted and no
		/// prompt appears. Otherwise the user confirms, and delete failures are logged as fatal.
		/// </summary>
		void delComponent() {
			DataRow dr = ((DataRowView)tree.SelectedItem).Row;
			table.components.setRow(dr);			
			string name = table.components.Name;	

			if (!table.VikingCorporateCheck(table.components.TableName, table.components.Owner, false))
				return;

			if (MsgBox.Show("Are you sure you want to delete " + name + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes) {
				try {
					table.components.delete();
				} catch (Exception ex) {
					log.fatal(log.eApp.vCalc, "delComponent() unable to delete? " + ex.Message, true);
				}
			}

		}

		/// <summary>
		/// Same pattern as delComponent for a subcategory, deleting by its gid.
		/// </summary>
		void delMember() {
			DataRow dr = ((DataRowView)tree.SelectedItem).Row;
			table.categoryMember.setRow(dr);

			string name = table.categoryMember.Name;
			string gid = table.categoryMember.GID;

			if (!table.VikingCorporateCheck(table.categoryMember.TableName, table.categoryMember.Owner, false))
				return;

			if (MsgBox.Show("Are you sure you want to delete " + name + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes) {
				try {
					table.categoryMember.delete(gid);
				} catch (Exception ex) {
					log.fatal(log.eApp.vCalc, "delMember() unable to delete? " + ex.Message, true);
				}
			}
		}

		/// <summary>
		/// Same pattern for a category, deleting by its gid.
		/// </summary>
		void delCategory() {
			DataRow dr = ((DataRowView)tree.SelectedItem).Row;
			table.category.setRow(dr);

			string name = table.category.Name;
			string gid = table.category.GID;

			if (!table.VikingCorporateCheck(table.category.TableName, table.category.Owner, false))
				return;

			if (MsgBox.Show("Are you sure you want to delete " + name + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes) {
				try {
					table.category.delete(gid);
				} catch (Exception ex) {
					log.fatal(log.eApp.vCalc, "delCategory() unable to delete? " + ex.Message, true);
				}
			}
		}

		/// <summary>
		/// Unlike the other actions, rename tells the user when nothing is selected instead of
		/// failing in a cast.
		/// </summary>
		void BtnRename_MouseUp(object sender, MouseButtonEventArgs e) {
			if ((DataRowView)tree.SelectedItem == null) {
				MsgBox.Show("Please select an item", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return;
			}

			//visibility of the toolbar is a function of the currently active choice
			switch (activeChoice) {
				case ActiveChoice.Category:
					renCategory();
					break;
				case ActiveChoice.CategoryMember:
					renCategoryMember();
					break;
				case ActiveChoice.Component:
					renComponent();
					break;
			}
		}

		/// <summary>
		/// The dialog keeps reappearing until RenameCategory returns a non-empty string; an empty
		/// name shows it again. Exceptions end the loop without a message.
		/// </summary>
		void renCategory() {
			try {
				DataRow dr = ((DataRowView)tree.SelectedItem).Row;
				table.category.setRow(dr);

				if (!table.VikingCorporateCheck(table.category.TableName, table.category.Owner, false))
					return;

				string sName = table.category.Name;
				string gid = table.category.GID;
				Dialogs.PromptForName dlg = new Dialogs.PromptForName(ref sName);
				dlg.lblOld.Text = res.Str("Current Name");
				dlg.lblNew.Text = res.Str("New Category Name");
				dlg.Title = res.Str("Rename Category");

				bool bSuccess = false;
				while (!bSuccess) {
					dlg.ShowDialog();
					if (dlg.NewName.Length > 0) {
						bSuccess = (table.category.RenameCategory(gid, dlg.NewName) != "");
					} else {
						bSuccess = false;
					}
				}
			}catch {
				/// do nothing;	//user cancelled
			}
		}

		/// <summary>
		/// Same loop as renCategory, using RenameCategoryMember.
		/// </summary>
		void renCategoryMember() {

			try{
				DataRow dr = ((DataRowView)tree.SelectedItem).Row;
				table.categoryMember.setRow(dr);


				if (!table.VikingCorporateCheck(table.categoryMember.TableName, table.categoryMember.Owner, false))
					return;

				string sName = table.categoryMember.Name;
				string gid = table.categoryMember.GID;
				Dialogs.PromptForName dlg = new Dialogs.PromptForName(ref sName);
				dlg.lblOld.Text = res.Str("Current Name");
				dlg.lblNew.Text = res.Str("New Subcategory Name");
				dlg.Title = res.Str("Rename Category");

				bool bSuccess = false;
				while (!bSuccess) {
					dlg.ShowDialog();

					if (dlg.NewName.Length > 0) {
						bSuccess = (table.categoryMember.RenameCategoryMember(gid, dlg.NewName) != "");
					} else {
						bSuccess = false;
					}
				}
			} catch {
				/// do nothing;	//user cancelled
			}
		}

		/// <summary>
		/// Same shape as dupComponent: the loop runs while renameComponent returns a non-empty
		/// string, and an empty name ends it.
		/// </summary>
		void renComponent() {
			try {
				DataRow dr = ((DataRowView)tree.SelectedItem).Row;
				table.components.setRow(dr);

				if (!table.VikingCorporateCheck(table.components.TableName, table.components.Owner, false))
					return;

				string name = table.components.Name;
				string gid = table.components.GID;
				Dialogs.PromptForName dlg = new Dialogs.PromptForName(ref name);
				dlg.lblOld.Text = res.Str("Current Name");
				dlg.lblNew.Text = res.Str("New Component Member Name");
				dlg.Title = res.Str("Rename Component");

				string Id = "none";
				while (Id.Length > 0) {
					dlg.ShowDialog();

					if (dlg.NewName.Length > 0) {
						Id = table.components.renameComponent(gid, dlg.NewName);
					} else {
						Id = "";
					}
				}
			}catch {
				/// do nothing;	//user cancelled
			}
		}

		/// <summary>
		/// Stores the mode and uses chained assignments to set headers, tooltips and visibility on
		/// the toolbar and both context menus together. Component mode also hides insert for pipe
		/// components; if reading ComponentType throws, insert stays visible.
		/// </summary>
		void setIconBar(ActiveChoice ac) {
			activeChoice = ac;
			string str;
			switch (activeChoice) {
				case ActiveChoice.Category:
					cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = str= res.Str("Add Category");
					cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Category");
					cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Selected Category");
					cmfAdd2.Header = cmAdd2.Header = btnAdd2.ToolTip = res.Str("Add Subcategory");
					cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
					cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
					cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
					cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Visible;
					cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;
					cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Collapsed;
					lblDetailName.Text = res.Str("Category name");
					break;

				case ActiveChoice.CategoryMember:
					cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = str = res.Str("Add Subcategory");
					cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Subcategory");
					cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Subcategory");
					cmfAdd2.Header = cmAdd2.Header = btnAdd2.ToolTip = res.Str("Add Component");
					cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
					cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
					cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
					cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Visible;
					cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;
					cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Collapsed;
					lblDetailName.Text = res.Str("Subcategory name");
					break;

				case ActiveChoice.Component:
					cmfAdd.Header = cmAdd.Header = btnAdd.ToolTip = str = res.Str("Add Component");
					cmfDel.Header = cmDel.Header = btnDelete.ToolTip = res.Str("Delete Selected Component");
					cmfRen.Header = cmRen.Header = btnRename.ToolTip = res.Str("Rename Component");
					cmfDup.Header = cmDup.Header = btnDuplicate.ToolTip = res.Str("Duplicate Component");
					cmfIns.Header = cmIns.Header = btnIns.ToolTip = res.Str("Insert into pipe table");
					cmfRen.Visibility = cmRen.Visibility = btnRename.Visibility = Visibility.Visible;
					cmfDup.Visibility = cmDup.Visibility = btnDuplicate.Visibility = Visibility.Visible;
					cmfAdd.Visibility = cmAdd.Visibility = btnAdd.Visibility = Visibility.Visible;
					cmfAdd2.Visibility = cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Collapsed;
					cmfDel.Visibility = cmDel.Visibility = btnDelete.Visibility = Visibility.Visible;
					try {
						if (table.components.ComponentType == (long)Components.eComponentType.Pipe) {
							cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Collapsed;
						} else {
							cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Visible;
						}
					} catch {
						cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Visible;
					}
					lblDetailName.Text = res.Str("Component name");
					break;

				// Mode None, which setTable uses for a row from an unknown table, collapses the
				// toolbar actions.
				default:
					cmRen.Visibility = btnRename.Visibility = Visibility.Collapsed;
					cmDup.Visibility = btnDuplicate.Visibility = Visibility.Collapsed;
					cmAdd.Visibility = btnAdd.Visibility = Visibility.Collapsed;
					cmDel.Visibility = btnDelete.Visibility = Visibility.Collapsed;
					cmAdd2.Visibility = btnAdd2.Visibility = Visibility.Collapsed;
					cmfIns.Visibility = cmIns.Visibility = btnIns.Visibility = Visibility.Collapsed;
					break;
			}
		}

		/// <summary>
		/// Loads the clicked row; the name of its DataTable chooses the branch in setTable.
		/// </summary>
		private void tree_MouseUp(object sender, MouseButtonEventArgs e) {
			if (((TreeView)sender).SelectedValue == null) {
				return;
			}
			string tableName = ((DataRowView)((TreeView)sender).SelectedValue).Row.Table.TableName;
			DataRow dr = ((DataRowView)((TreeView)sender).SelectedValue).Row;
			setTable(tableName, dr);
		}

		/// <summary>
		/// Public. Loads dr into the table object for its level, applies its edit permissions, sets
		/// the toolbar mode and shows only the tabs for that level; for components the tabs also
		/// depend on ComponentType. Both data contexts are cleared first so the previous row's
		/// values are not left bound.
		/// </summary>
		public void setTable(string tableName, DataRow dr) {

			tabDetails.DataContext = null;
			tabFlex.DataContext = null;

			if (tableName == table.category.TableName) {
				table.category.setRow(dr);
				setCheckValveLabel(table.category.TableName, table.category.Owner);

				//setup the details tab
				lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRoughUnits.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Collapsed;
				lblShortHand.Visibility = txtShortHand.Visibility = btnCheckValve.Visibility = cbxFittingId.Visibility = lblFittingId.Visibility = lblCheckValve.Visibility = Visibility.Collapsed;
				tabDetails.DataContext = table.category;
				setIconBar(ActiveChoice.Category);

				//Get all the tabs setup
				tabFlex.Visibility= grdFlex.Visibility = Visibility.Collapsed;
				tabEQL.Visibility = grdEQL.Visibility = Visibility.Collapsed;
				tabCRV.Visibility = grdCRV.Visibility = Visibility.Collapsed;
				tabPipe.Visibility = grdPipe.Visibility = Visibility.Collapsed;
				tabPump.Visibility = grdPump.Visibility = Visibility.Collapsed;
				tabMap.Visibility = Visibility.Collapsed;
				
			} else if (tableName == table.categoryMember.TableName) {
				table.categoryMember.setRow(dr);
				setCheckValveLabel(table.categoryMember.TableName, table.categoryMember.Owner);

				//setup the details tab
				lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRoughUnits.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = 
				lblCheckValve.Visibility = btnCheckValve.Visibility = cbxFittingId.Visibility = lblFittingId.Visibility = Visibility.Collapsed;
				lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Collapsed;
				tabDetails.DataContext = table.categoryMember;
				setIconBar(ActiveChoice.CategoryMember);

				//Get all the tabs setup
				tabFlex.Visibility = grdFlex.Visibility = Visibility.Collapsed;
				tabEQL.Visibility = grdEQL.Visibility = Visibility.Collapsed;
				tabCRV.Visibility = grdCRV.Visibility = Visibility.Collapsed;
				tabPipe.Visibility = grdPipe.Visibility = Visibility.Collapsed;
				tabPump.Visibility = grdPump.Visibility = Visibility.Collapsed;
				tabMap.Visibility = Visibility.Collapsed;
				tabAll.SelectedIndex = 0;

			} else if (tableName == table.components.TableName) {
				table.components.setRow(dr);
				setCheckValveLabel(table.components.TableName, table.components.Owner);

				tabDetails.DataContext = table.components;
				setIconBar(ActiveChoice.Component);

				//Setup the map datagrid
				dgvMap.ItemsSource = table.map.readDv((string)dr["gid"]);

				// In every component branch the selected tab is kept only at the type's own index
				// or at 6; any other index resets to 0. A pipe keeps 4, a curve 3, a pump 5, a
				// fitting 1, a flex pipe 2, and any other type 1.
				if (table.components.ComponentType == (long)Components.eComponentType.Pipe) {
					// Pipes
					dgvPipe.ItemsSource = table.sizes.readAllSizes((string)dr["gid"]);

					//Get all the tabs setup
					tabFlex.Visibility = grdFlex.Visibility = Visibility.Collapsed;
					tabEQL.Visibility = grdEQL.Visibility = Visibility.Collapsed;
					tabCRV.Visibility = grdCRV.Visibility = Visibility.Collapsed;
					tabPipe.Visibility = grdPipe.Visibility = Visibility.Visible;
					tabPump.Visibility = grdPump.Visibility = Visibility.Collapsed;
					lblFittingId.Visibility = cbxFittingId.Visibility = btnCheckValve.Visibility = lblCheckValve.Visibility = Visibility.Collapsed;
					tabMap.Visibility = Visibility.Visible;

					if (tabAll.SelectedIndex != 4 && tabAll.SelectedIndex != 6) { tabAll.SelectedIndex = 0; }
					lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRoughUnits.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Visible;
					lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Collapsed;
					// Pipe EQL values are headed in inches; every other component type uses feet.
					hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strInch );

				} else if (table.components.ComponentType == (long)Components.eComponentType.Curve) {
					// curves
					dgvCurveSize.ItemsSource = table.sizes.readAllSizes((string)dr["gid"]);
					// Selecting the first size lets DgvCurveSize_SelectionChanged create that
					// size's curve record if needed and load its points.
					dgvCurveSize.SelectedIndex = 0;

					//Get all the tabs setup
					tabFlex.Visibility = grdFlex.Visibility = Visibility.Collapsed;
					tabEQL.Visibility = grdEQL.Visibility = Visibility.Collapsed;
					tabCRV.Visibility = grdCRV.Visibility = Visibility.Visible;
					tabPipe.Visibility = grdPipe.Visibility = Visibility.Collapsed;
					tabPump.Visibility = grdPump.Visibility = Visibility.Collapsed;
					cbxFittingId.Visibility = lblFittingId.Visibility = Visibility.Visible;
					lblCheckValve.Visibility = btnCheckValve.Visibility = Visibility.Visible;
					tabMap.Visibility = Visibility.Visible;
					if (tabAll.SelectedIndex != 3 && tabAll.SelectedIndex != 6) { tabAll.SelectedIndex = 0; }
					lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRoughUnits.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Collapsed;
					lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;

				} else if (table.components.ComponentType == (long)Components.eComponentType.Pump) {
					//pump
					table.eqlCurve.read(table.components.GID);
					table.curves.read(table.eqlCurve.GID);
					dgvCurvePump.ItemsSource = table.curves.dt.DefaultView;
					dgvCurve.Columns[0].Visibility = dgvCurve.Columns[1].Visibility = Visibility.Collapsed;
					Curves_curvesChangedEvent("insertpump", table.eqlCurve.GID);

					//Get all the tabs setup
					tabFlex.Visibility = grdFlex.Visibility = Visibility.Collapsed;
					tabEQL.Visibility = grdEQL.Visibility = Visibility.Collapsed;
					tabCRV.Visibility = grdCRV.Visibility = Visibility.Collapsed;
					tabPipe.Visibility = grdPipe.Visibility = Visibility.Collapsed;
					tabPump.Visibility = grdPump.Visibility = Visibility.Visible;
					cbxFittingId.Visibility = lblFittingId.Visibility = Visibility.Collapsed;
					lblCheckValve.Visibility = btnCheckValve.Visibility = Visibility.Collapsed;
					tabMap.Visibility = Visibility.Visible;
					if (tabAll.SelectedIndex != 5 && tabAll.SelectedIndex != 6) { tabAll.SelectedIndex = 0; }
					lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRoughUnits.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Collapsed;
					lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
					hdrEQL.Header = string.Format( res.Str( "EQL [{0}]" ), ConvertMetricImperial.strFeet );

				} else if (table.components.ComponentType == (long)Components.eComponentType.Fitting) {
					//Fittings
					dgvEql.ItemsSource = table.sizes.readAllSizes((string)dr["gid"]);

					//Get all the tabs setup
					tabFlex.Visibility = grdFlex.Visibility = Visibility.Collapsed;
					tabEQL.Visibility = grdEQL.Visibility = Visibility.Visible;
					tabCRV.Visibility = grdCRV.Visibility = Visibility.Collapsed;
					tabPipe.Visibility = grdPipe.Visibility = Visibility.Collapsed;
					tabPump.Visibility = grdPump.Visibility = Visibility.Collapsed;
					tabMap.Visibility = Visibility.Visible;
					cbxFittingId.Visibility = lblFittingId.Visibility = Visibility.Visible;
					lblCheckValve.Visibility = btnCheckValve.Visibility = Visibility.Visible;
					if (tabAll.SelectedIndex != 1 && tabAll.SelectedIndex != 6) { tabAll.SelectedIndex = 0; }
					lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRoughUnits.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Collapsed;
					lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
					hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strFeet);
				} else if (table.components.ComponentType == (long)Components.eComponentType.FlexPipe) {
					//Flex pipe
					dgvFlex.ItemsSource = table.eqlCurve.readDvFlex((string)dr["gid"]);
					dgvFlex.SelectedIndex = 0;
					tabFlex.DataContext = table.components;

					//Get all the tabs setup
					tabFlex.Visibility = grdFlex.Visibility = Visibility.Visible;
					tabEQL.Visibility = grdEQL.Visibility = Visibility.Collapsed;
					tabCRV.Visibility = grdCRV.Visibility = Visibility.Collapsed;
					tabPipe.Visibility = grdPipe.Visibility = Visibility.Collapsed;
					tabPump.Visibility = grdPump.Visibility = Visibility.Collapsed;

					tabMap.Visibility = Visibility.Visible;
					lblFittingId.Visibility = cbxFittingId.Visibility = Visibility.Collapsed;
					lblCheckValve.Visibility = btnCheckValve.Visibility = Visibility.Visible;
					if (tabAll.SelectedIndex != 2 && tabAll.SelectedIndex != 6) { tabAll.SelectedIndex = 0; }
					lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRoughUnits.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Collapsed;
					lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
					hdrEQL.Header = string.Format( res.Str( "EQL [{0}]" ), ConvertMetricImperial.strFeet );
				} else {
					// other components
					dgvEql.ItemsSource = table.sizes.readAllSizes((string)dr["gid"]);

					//Get all the tabs setup
					tabFlex.Visibility = grdFlex.Visibility = Visibility.Collapsed;
					tabEQL.Visibility = grdEQL.Visibility = Visibility.Visible;
					tabCRV.Visibility = grdCRV.Visibility = Visibility.Collapsed;
					tabPipe.Visibility = grdPipe.Visibility = Visibility.Collapsed;
					tabPump.Visibility = grdPump.Visibility = Visibility.Collapsed;
					tabMap.Visibility = Visibility.Visible;
					cbxFittingId.Visibility = lblFittingId.Visibility = Visibility.Collapsed;
					lblCheckValve.Visibility = btnCheckValve.Visibility = Visibility.Visible;
					if (tabAll.SelectedIndex != 1 && tabAll.SelectedIndex != 6) { tabAll.SelectedIndex = 0; }
					lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRoughUnits.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Collapsed;
					lblShortHand.Visibility = txtShortHand.Visibility = Visibility.Visible;
					hdrEQL.Header = string.Format(res.Str("EQL [{0}]"), ConvertMetricImperial.strFeet);
				}

			} else {
				// A row from any other table leaves nothing editable and the toolbar empty.
				setIconBar(ActiveChoice.None);
				tabEQL.Visibility = grdEQL.Visibility = Visibility.Collapsed;
				tabCRV.Visibility = grdCRV.Visibility = Visibility.Collapsed;
				tabMap.Visibility = Visibility.Collapsed;
				btnCheckValve.Visibility = lblCheckValve.Visibility = cbxFittingId.Visibility = lblFittingId.Visibility = lblCFactor.Visibility = txtCFactor.Visibility = lblRough.Visibility = lblRough.Visibility = txtRough.Visibility = lblDryPipe.Visibility = btnDryPipe.Visibility = Visibility.Collapsed;
				tabAll.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Text that fails double.TryParse under the current culture is ignored; the column to set
		/// is the binding path of the edited column.
		/// </summary>
		private void DgvEql_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
			DataRow dr = ((DataRowView)e.Row.Item).Row;
			string dataColumnHeader = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
			double dblTemp;
			if (double.TryParse(((TextBox)e.EditingElement).Text, out dblTemp)) {
				table.eqlCurve.setRow(dr);
				dr[dataColumnHeader] = dblTemp;
				table.eqlCurve.update();
			}
		}

		/// <summary>
		/// Parses with the invariant culture, so "2.5" is accepted on any system while "2,5" fails
		/// and is not saved. insertOrUpdateEql receives the row's gid, component gid, id and value;
		/// a non-empty gid it returns is written into the row, so the next edit of that row uses
		/// it.
		/// </summary>
		private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
			DataRow dr = ((DataRowView)e.Row.Item).Row;

			double value;
			string editText = ((TextBox)e.EditingElement).Text;
			bool parsed = double.TryParse(editText, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

			if (!parsed) { return; }

			string compGid = dr["component_gid"].ToString();
			string GID = dr["gid"].ToString();
			long id = (long)dr["id"];

			string gid = table.eqlCurve.insertOrUpdateEql(GID, compGid, id, value);

			if (!string.IsNullOrEmpty(gid)) {
				dr["gid"] = gid;
			}
		}

		//*******************NFPA Calculated Curve***********************
		void BtnNFPACurve_Click(object sender, EventArgs e) {
			// Builds a three-point pump curve from rated pressure, rated flow and churn: churn
			// percent of pressure at zero flow, rated pressure at rated flow, and 65% of pressure
			// at 150% of flow. With 100, 200 and 110 the points are (0, 110), (200, 100) and (300,
			// 65). Yes replaces the existing points first; No appends to them.
			btnNFPACurve.Selected = false;

			if( MsgBox.Show(res.Str("Click YES to replace existing points. Click No to add to existing points"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes) {
				table.curves.deleteChildrenOfEqlCurve(table.eqlCurve.GID);
			}
			double rPressurePsi = numPressure.Value;
			double rFlowGpm = numFlow.Value;
			double churn = numChurn.Value;

			table.curves.insert(table.eqlCurve.GID, 0, rPressurePsi * (churn / 100.0), true);
			table.curves.insert(table.eqlCurve.GID, rFlowGpm, rPressurePsi, true);
			table.curves.insert(table.eqlCurve.GID, (rFlowGpm * 1.5), rPressurePsi * 0.65, true);
		}

		/// <summary>
		/// Reloads the points of the curve gid, refreshes the pump or the curve grid depending on
		/// whether actionName contains "pump", then redraws. The first two grid columns and the
		/// add-point controls are visible only when the table name/owner check passes, otherwise
		/// hidden.
		/// </summary>
		void Curves_curvesChangedEvent(string actionName, string gid) {
			Visibility vis = table.VikingCorporateCheck(table.components.TableName, table.components.Owner, true) ? Visibility.Visible : Visibility.Hidden;
			
			table.curves.read(gid);

			if (actionName.Contains("pump")) {
				dgvCurvePump.ItemsSource = null;
				dgvCurvePump.ItemsSource = table.curves.dt.DefaultView;
				dgvCurvePump.Columns[0].Visibility = dgvCurvePump.Columns[1].Visibility = vis;
				// The pump point-entry grid appears only while the curve has no points.
				grdCurvePoint.Visibility = table.curves.dt.Rows.Count == 0 ? vis : Visibility.Collapsed;
				btnCurvePointAddPump.Visibility = table.curves.dt.Rows.Count > 0 ? Visibility.Collapsed : vis;
			} else {
				dgvCurve.ItemsSource = null;
				dgvCurve.ItemsSource = table.curves.dt.DefaultView;
				dgvCurve.Columns[0].Visibility = dgvCurve.Columns[1].Visibility = vis;
				// With no gid or no points, the curve grid and plot are hidden and the add-point
				// button is shown in their place.
				grdPlot.Visibility = dgvCurve.Visibility = gid != "" && table.curves.dt.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
				btnCurvePointAdd.Visibility = gid != "" && table.curves.dt.Rows.Count > 0 ? Visibility.Collapsed : vis;
			}
			plot(actionName);
		}

		/// <summary>
		/// Deletes the current row of the chosen grid; when there is no current item nothing
		/// happens.
		/// </summary>
		void deletePoint(bool bPump) {
			DataRow dr;

			if( bPump) {
				if (dgvCurvePump.CurrentItem == null)
					return;
				dr = ((DataRowView)dgvCurvePump.CurrentItem).Row;
			} else {
				if (dgvCurve.CurrentItem == null)
					return;
				dr = ((DataRowView)dgvCurve.CurrentItem).Row;
			}

			table.curves.setRow(dr);
			table.curves.delete(table.curves.GID, bPump);
		}

		/// <summary>
		/// The new point, stored under table.eqlCurve.GID, copies X and Y from the current curves
		/// row when it is valid and otherwise starts at (0, 0). plot calls setRow on every point,
		/// so after a redraw the current row is the last one plotted and a new point repeats it
		/// until edited.
		/// </summary>
		void addPoint(bool bPump) {
			double x = 0;
			double y = 0;
			if (table.curves.IsValidRow)
			{
				x = table.curves.X;
				y = table.curves.Y;
			}
			table.curves.insert(table.eqlCurve.GID, x, y, bPump);
		}

		/// <summary>
		/// The sender's name chooses the grid: btnCurvePointAddPump and the pump context-menu items
		/// contain "pump".
		/// </summary>
		void BtnCurvePointAdd_MouseUp(object sender, MouseButtonEventArgs e) {
			string sName = ((FrameworkElement)sender).Name.ToLower();
			bool bPump = sName.Contains("pump");
			addPoint(bPump);
		}

		void CmDelPoint_Click(object sender, RoutedEventArgs e) {
			string sName = ((FrameworkElement)sender).Name.ToLower();
			bool bPump = sName.Contains("pump");
			deletePoint(bPump);
		}

		void CmAddPoint_Click(object sender, RoutedEventArgs e) {
			BtnCurvePointAdd_MouseUp(sender, null);
		}

		void DgvCurve_CurrentCellChanged(object sender, EventArgs e) {
		}

		private void DgvCurve_BeginningEdit(object sender, DataGridBeginningEditEventArgs e) {
			if (((DataGrid)sender).CurrentItem != null) {
				editingRow = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
			}
		}

		/// <summary>
		/// Writes the edited text into the bound column and saves with update(true); the curve
		/// grid's handler below differs only by passing false. Errors are swallowed.
		/// </summary>
		private void DgvPump_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
			try {
				DataRow dr = ((DataRowView)e.Row.Item).Row;
				string dataColumnHeader = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
				string val = ((TextBox)e.EditingElement).Text;

				table.curves.setRow(dr);
				dr[dataColumnHeader] = val;
				table.curves.update( true );

			} catch { } //record deleted before edit finished?
		}

		void DgvCurve_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
			try {
				DataRow dr = ((DataRowView)e.Row.Item).Row;
				string dataColumnHeader = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
				string val = ((TextBox)e.EditingElement).Text;

				table.curves.setRow(dr);
				dr[dataColumnHeader] = val;
				table.curves.update( false );

			} catch { } //record deleted before edit finished?
		}

		private void DgvCurve_LostFocus(object sender, RoutedEventArgs e) {

		}

		/// <summary>
		/// Each curve size has its own eqlCurve row; selecting a size makes sure that row exists
		/// and shows its points.
		/// </summary>
		private void DgvCurveSize_SelectionChanged(object sender, SelectionChangedEventArgs e) {

			if (((DataGrid)sender).SelectedItem == null) { return; }
			DataRow dr = ((DataRowView)((DataGrid)sender).SelectedItem).Row;
			//the next line will set defaults for eqlCurve.insert and column and row locks. It also returns the eql curve's gid
			string gid = insertEqlCurveSizeIfNeeded((string)dr["component_gid"], (long)dr["id"]);
			//now call the event
			Curves_curvesChangedEvent("selection", gid);
		}

		/// <summary>
		/// Reads the eqlCurve row for the component and size. When none exists, a row with EQL 0 is
		/// inserted and read back, so the returned GID is that of the new row.
		/// </summary>
		string insertEqlCurveSizeIfNeeded(string componentGid, long sizeId) {
			//The primary key can consist of gid and size. So it's possible that neither componentGid nor sizeId exist in table.eqlCurve
			table.eqlCurve.read(componentGid, sizeId);

			//No existing row in eqlCurve, so this combination of component and size does not exist!
			if (table.eqlCurve.dt.Rows.Count < 1) {	
				//Insert a new row. Just default, leave EQL at zero
				table.eqlCurve.insertSize(componentGid, sizeId, 0, true);
				//get that row and return its gid;
				table.eqlCurve.read(componentGid, sizeId);
			}

			return table.eqlCurve.GID;
		}


		public PlotModel MyModel1 { get; private set; }

		/// <summary>
		/// Builds a new OxyPlot model from the current points and puts it on the pump or the curve
		/// plot according to actionName. Minima and maxima start at 0, so both axes include 0 and
		/// extend below it only for negative values.
		/// </summary>
		void plot(string actionName) {
			if (table.curves.dt == null) {
				return;
			}

			if (table.curves.dt.Rows == null) {
				return;
			}

			// In this tracker format {1} and {3} are the axis titles, and {2} and {4} are the X
			// and Y values shown to two decimals.
			var lineSerie = new LineSeries {
				TrackerFormatString = "\n{1}: {2:0.##}\n{3}: {4:0.##}",
				Title = table.components.Name
			};

			double lowX = 0.0;
			double lowY = 0.0;
			double highX = 0.0;
			double highY = 0.0;

			foreach (DataRow dr in table.curves.dt.Rows) {
				table.curves.setRow(dr);
				lineSerie.Points.Add(new DataPoint(table.curves.X, table.curves.Y));

				if (table.curves.X > highX) { highX = table.curves.X; }
				if (table.curves.Y > highY) { highY = table.curves.Y; }
				if (table.curves.X < lowX) { lowX = table.curves.X; }
				if (table.curves.Y < lowY) { lowY = table.curves.Y; }
			}

			//We cannot rescale zero to something, so set to some defaults
			//The defaults are all metric! Have to convert the defaults from imperial to metric
			if (highX <= 0.0) {
				highX = 2000.0;
			}
			if (highY <= 0.0) {
				highY = ConvertMetricImperial.psiToBar(150.0);
			}

			//we need to have a minimum range, as autorange looks really bad
			double dYstep;
			// The Y range is snapped. Up to 1 it becomes 1 with step 0.1, and up to 10 it becomes
			// 10 with step 1. Up to 150 it keeps its value with step 10, up to 500 it uses step
			// 25, and above that a tenth of the maximum. A highest pressure of 75 gives step 10
			// and an axis ending at 82.5.
			if (highY <= 1.0) {
				highY = 1.0;
				dYstep = 0.1;
			} else if (highY <= 10.0) {
				highY = 10.0;
				dYstep = 1.0;
			} else if (highY <= 150.0) {
				dYstep = 10.0;
			} else if (highY <= 500.0) {
				dYstep = 25.0;
			} else {
				dYstep = highY / 10.0;
			}

			double dXstep;
			// The X step is 50 up to 500, 100 up to 1000, and a tenth of the maximum beyond that;
			// a highest flow of 1500 gives step 150 and an axis ending at 1650.
			if (highX <= 500.0) {
				dXstep = 50.0;
			} else if (highX <= 1000.0) {
				dXstep = 100.0;
			} else {
				dXstep = highX / 10;
			}

			// The single series takes the first default colour in this list.
			var myPlot = new PlotModel {

				DefaultColors = new List<OxyColor>() {
					OxyColor.FromArgb(255,0 , 124, 227),
					OxyColors.Green,
					OxyColors.Blue,
					OxyColor.FromRgb( 240,248,255),

				}

			};

			// On both axes a negative lowest value pushes the minimum 10% further down, otherwise
			// the axis starts at 0, and the maximum is 10% above the highest value.
			myPlot.Axes.Add(
				new LinearAxis {
					Position = AxisPosition.Bottom,
					Title = res.Str( "Flow (" + ConvertMetricImperial.strGpm + ")" ),
					Minimum = lowX < 0.0 ? lowX * 1.1 : 0.0,
					Maximum = highX * 1.1,
					MajorStep = dXstep,
					MinorTickSize = 0
				}
			);

			myPlot.Axes.Add(
				new LinearAxis {
					Position = AxisPosition.Left,
					Title = res.Str("Pressure (" + ConvertMetricImperial.strPsi + ")"),
					Minimum = lowY < 0.0 ? lowY * 1.1 : 0.0,
					Maximum = highY * 1.1,
					MajorStep = dYstep,
					MinorTickSize = 0
				}
			);

			myPlot.Series.Add(lineSerie);

			if (actionName.Contains("pump")) {
				pltPump.Model = myPlot;
			} else {
				plt.Model = myPlot;
			}
		}

		/// <summary>
		/// Any action other than "read" reloads the mapping rows of the current component; the add
		/// button is hidden once at least one row exists, and the grid's own add column takes over.
		/// </summary>
		void Map_mapChangedEvent(string actionName, long id) {
			if( actionName != "read")
				dgvMap.ItemsSource = table.map.readDv( table.components.GID );

			btnMapAdd.Visibility = table.map.dt.Rows.Count > 0 ? Visibility.Hidden : Visibility.Visible;
		}

		void DgvMap_MouseUp(object sender, MouseButtonEventArgs e) {
			if (((DataGrid)sender).CurrentColumn == null)
				return;

			// Clicks are decided by display position: column 1 deletes the current mapping and
			// column 0 adds a new one.
			int column = ((DataGrid)sender).CurrentColumn.DisplayIndex;

			if (column == 1) {
				deleteMap();
			}else if (column == 0) {
				addMap();
			}
		}

		void deleteMap() {
			if (dgvMap.CurrentItem == null)
				return;
			DataRow dr = ((DataRowView)dgvMap.CurrentItem).Row;
			table.map.setRow(dr);
			table.map.delete(table.map.Id);
		}

		void addMap() {
			// A new mapping starts with three empty strings and 0, tied to the current component's
			// gid and name.
			table.map.insert("", "", "", 0, table.components.GID, table.components.Name);
		}

		void BtnMapAdd_MouseUp(object sender, MouseButtonEventArgs e) {
			addMap();
		}
		/// <summary>
		/// The edited text is written unparsed to the bound column and saved through update by
		/// mapping id, column name and value.
		/// </summary>
		private void DgvMap_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
			DataRow dr = ((DataRowView)e.Row.Item).Row;
			string dataColumnHeader = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
			string val = ((TextBox)e.EditingElement).Text;
			table.map.setRow(dr);
			dr[dataColumnHeader] = val;
			table.map.update(table.map.Id, dataColumnHeader, val);
		}

		#endregion Private Methods
	}
}
