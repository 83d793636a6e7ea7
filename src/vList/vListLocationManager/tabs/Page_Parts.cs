/*
 * Shows part-number rows in an editable grid, filtered by name and part-number text and by a
 * category, subcategory and component cascade held in the shared vListData.table.config object.
 * The page becomes live only when LocationManager reports tabParts as the active tab. It then
 * resets the three Fit filters to All, rebuilds the category list, rebinds and attaches its
 * handlers. It detaches them when another tab is chosen, when the page unloads or when its window
 * closes. Grid edits go to partNumbers.setLineFieldValue, and change events from parts, part
 * numbers and configuration all end in a full grid reload.
 */
using configNameSpace;
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using vListData;
using vListWizard;

namespace vListLocationManager.tabs
{
	/// <summary>
	/// Interaction logic for Page_Parts.xaml
	/// </summary>
	public partial class Page_Parts : Page
	{
		/// <summary>
		/// Starts false, so the Gid columns stay collapsed until the first Shift+F12.
		/// </summary>
		bool bShowAll = false;

		//------------------------------------------------
		public Page_Parts()
		{
			InitializeComponent();
			frameLocation.Source = new Uri("../../../frames/frame location.xaml", UriKind.Relative);
			// Removed only in ownerWindow_Closed, so tab changes still reach the page while its
			// other handlers are detached.
			LocationManager.activeChoiceChangedEvent += LocationManager_activeChoiceChangedEvent;
		}

		private void LocationManager_activeChoiceChangedEvent(string tabName)
		{
			// When any other tab becomes active, the data handlers are detached so the hidden page
			// does not reload on change events.
			if (tabName != "tabParts")
			{ eventsOff(); return; }

			localize();
			eventsOff();
			// Resetting all three Fit filters before rebuilding the category list means every
			// activation starts with an unfiltered cascade.
			vListData.table.config.FitCat = "All";
			vListData.table.config.FitSub = "All";
			vListData.table.config.FitCom = "All";
			// Called directly rather than through the event; it detaches, reloads, reattaches and
			// rebinds itself, and the bindControls and eventsOn after it do not double any handler
			// because eventsOn removes existing ones first.
			ConfigData_configChangedEvent("Cat", "");
			bindControls();
			eventsOn();
		}

		//------------------------------------------------
		void eventsOn()
		{
			// Removing first keeps each handler subscribed at most once, however often this runs
			// from Page_Loaded, tab activation and every config change.
			eventsOff();
			KeyDown += Page_Parts_KeyDown;
			dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
			config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
			ComponentParts.changedEvent += ComponentParts_changedEvent;
			ConfigData.configChangedEvent += ConfigData_configChangedEvent;
			PartNumbers.partNumberChangedEvent += PartNumbers_partNumberChangedEvent;
		}
		//------------------------------------------------
		void eventsOff()
		{
			KeyDown -= Page_Parts_KeyDown;
			dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
			config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
			ComponentParts.changedEvent -= ComponentParts_changedEvent;
			ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
			PartNumbers.partNumberChangedEvent -= PartNumbers_partNumberChangedEvent;
		}
		//------------------------------------------------
		private void Page_Parts_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F12)
			{
				if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
				{
					// Toggled by Shift+F12; localize shows or hides the Gid columns to match.
					bShowAll = !bShowAll;
					localize();
				}
			}
		}


		//------------------------------------------------
		private void PartNumbers_partNumberChangedEvent(string actionName)
		{
			reloadDataGrid();
		}


		//------------------------------------------------
		private void BtnShowAll_Click(object sender, EventArgs e)
		{
			reloadDataGrid();
		}
		//------------------------------------------------
		private void ComponentParts_changedEvent(string actionName)
		{
			reloadDataGrid();
		}

		//------------------------------------------------
		// This is the event for the cell just coming out 
		// of edit mode.
		private void DgvMappings_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			try
			{
				// If the row item is not a DataRowView the cast throws and the catch below cancels
				// the edit.
				DataRow dRowView = ((DataRowView)e.Row.Item).Row;
				if (dRowView == null) return;      // this will cancel line deletion situations.
				//Set column header to stop sending non-textbox columns.
				if (e.Column.GetType().Name != "DataGridTextColumn") return;

				//Get info we need to do the update.
				string sColumnName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
				object newVal = ((TextBox)e.EditingElement).Text;
				object curVal = ((DataRowView)e.Row.Item).Row[sColumnName];

				// On a cancelled edit the row's own value is written back into the column and
				// nothing is sent to partNumbers.
				if (e.EditAction == DataGridEditAction.Cancel)
				{
					dRowView[sColumnName] = curVal;
					return;
				}

				// When setLineFieldValue returns false, the row's owner column is set to the
				// current owner from locations; on true nothing more is done here.
				if (!vListData.table.partNumbers.setLineFieldValue(dRowView, sColumnName, (string)newVal))
				{
					dRowView["owner"] = vListData.table.locations.getCurrentOwner();
					return;
				}
			}
			catch
			{
				// Any exception, such as a failed cast or an unknown column, sets Cancel, which
				// keeps the cell in edit mode in a WPF DataGrid.
				e.Cancel = true;
			}
		}
		//------------------------------------------------
		private void config_vList_configurationChangedEvent(string config)
		{
			reloadDataGrid();
		}

		//------------------------------------------------
		private void valTylDesc_KeyDown(object sender, KeyEventArgs e)
		{
			reloadDataGrid();
		}


		//------------------------------------------------
		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// Unlike the pipe page, handlers are attached on load as well as on tab activation.
			eventsOn();
			Window owner = Window.GetWindow(this);
			if (owner != null)
			{
				// Removing before adding leaves a single Closed handler when the page is loaded
				// more than once into the same window.
				owner.Closed -= ownerWindow_Closed;
				owner.Closed += ownerWindow_Closed;
			}
		}
		//------------------------------------------------
		private void ownerWindow_Closed(object sender, EventArgs e)
		{
			// This is the only place the tab subscription is removed; afterwards the page no
			// longer reacts to tab changes.
			LocationManager.activeChoiceChangedEvent -= LocationManager_activeChoiceChangedEvent;
			eventsOff();
		}
		//------------------------------------------------
		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}

		//------------------------------------------------
		//Reload the data grid from scratch.
		private void reloadDataGrid()
		{
			// The grid is detached from the old view before the new table is read. The final false
			// argument is where the pipe page passes true.
			dgvMappings.ItemsSource = null;
			DataTable dt = vListData.table.partNumbers.readAllParts(valvListName.Text, valPartNumber.Text, false);
			lblCount.Text = dt.Rows.Count.ToString();
			lblOwner.Text = vListData.table.locations.getCurrentOwner();
			dgvMappings.ItemsSource = dt.DefaultView;
		}

		//------------------------------------------------
		//Localize this page.
		public void localize()
		{
			hdrVListName.Header = ZenbeRel.res.Str("vList Name");
			hdrPartNumber.Header = ZenbeRel.res.Str("Part Number");

			lblvListName.Text = "vList part name filter";
			lblpartNumber.Text = "Part number filter";
			hdrComponentPartGid.Header = "Part Gid";
			hdrPartNumberGid.Header = "Part Number Gid";
			// Both Gid headers share one visibility, taken from bShowAll.
			hdrPartNumberGid.Visibility = hdrComponentPartGid.Visibility = bShowAll ? Visibility.Visible : Visibility.Collapsed;

			lblCat.Text = "Category";
			lblSub.Text = "Subcategory";
			lblCom.Text = "Component";
		}

		//------------------------------------------------
		private void ConfigData_configChangedEvent(string actionName, string id)
		{
			// Handlers stay detached while config properties are written, so the page does not
			// respond to its own writes.
			eventsOff();
			switch (actionName)
			{
				// Each case refills the list for the level below the one that changed and resets
				// deeper picks to All; for example FitCat loads subcategories for the chosen
				// category and resets FitSub and FitCom. Unmatched names only reload and rebind.
				case "Cat":
					vListData.table.config.CatFits = vListData.table.partNumbers.getPartCategories();
					vListData.table.config.FitSub = vListData.table.config.FitCom = "All";
					break;
				case "FitCat":
					vListData.table.config.SubFits = vListData.table.partNumbers.getPartSubCategories(vListData.table.config.FitCat);
					vListData.table.config.FitSub = vListData.table.config.FitCom = "All";
					break;
				case "FitSub":
					vListData.table.config.ComFits = vListData.table.partNumbers.getPartsForSubCategory(table.config.FitSub);
					vListData.table.config.FitCom = "All";
					break;
				case "FitCom":
					vListData.table.config.PartFits = vListData.table.partNumbers.getPartsForComponent(vListData.table.config.FitCom);
					break;
			}
			reloadDataGrid();
			eventsOn();
			bindControls();
		}

		//------------------------------------------------
		private void bindControls()
		{
			// Setting null first forces every binding to re-read config, since assigning the same
			// object again would not refresh them.
			DataContext = null;
			DataContext = vListData.table.config;
		}

		//------------------------------------------------
		private void valvListName_KeyDown(object sender, KeyEventArgs e)
		{
			reloadDataGrid();
		}
		//------------------------------------------------
		private void cmCopy_Click(object sender, RoutedEventArgs e)
		{
			if (dgvMappings.CurrentColumn == null) return;
			// The current column's SortMemberPath is used as the row column name, and the cell
			// value is copied as text.
			string sHeader = dgvMappings.CurrentColumn.SortMemberPath;
			Clipboard.SetText(((DataRowView)dgvMappings.CurrentCell.Item).Row[sHeader].ToString());
		}

		private void btnImportName_MouseUp(object sender, MouseButtonEventArgs e)
		{

		}

		private void valvPartNumber_KeyDown(object sender, KeyEventArgs e)
		{
			reloadDataGrid();
		}
	}
}
