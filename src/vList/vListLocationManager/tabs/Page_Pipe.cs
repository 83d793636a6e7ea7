/*
 * Pipe counterpart of Page_Parts: the same filtered, editable part-number grid and category
 * cascade over vListData.table.config, but activated by the tabPipes tab, with categories from
 * getPipeCategories and readAllParts called with true. Handlers are attached only on tab
 * activation and after each config change, and are detached when another tab is chosen or the
 * window closes, not on unload. Grid edits go to setLineFieldValue without acting on its result,
 * and no part-number change event is subscribed.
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
	/// Interaction logic for Page Pipe.xaml
	/// </summary>
	public partial class Page_Pipe : Page
	{
		/// <summary>
		/// Flipped by Shift+F12; only localize reads it, to show or collapse the two Gid columns.
		/// </summary>
		bool bShowAll = false;

		//------------------------------------------------
		public Page_Pipe()
		{
			InitializeComponent();

			frameLocation.Source = new Uri("../../../frames/frame location.xaml", UriKind.Relative);
			// Stays subscribed until ownerWindow_Closed, so activation still arrives while the
			// data handlers are off.
			LocationManager.activeChoiceChangedEvent += LocationManager_activeChoiceChangedEvent;
		}
		//------------------------------------------------
		void eventsOn()
		{
			// Removing first keeps each handler attached at most once, even though activation and
			// every config change call this.
			eventsOff();
			KeyDown += Page_Parts_KeyDown;
			dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
			config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
			ComponentParts.changedEvent += ComponentParts_changedEvent;
			ConfigData.configChangedEvent += ConfigData_configChangedEvent;
		}
		//------------------------------------------------
		void eventsOff()
		{
			KeyDown -= Page_Parts_KeyDown;
			dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
			config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
			ComponentParts.changedEvent -= ComponentParts_changedEvent;
			ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
		}
		//------------------------------------------------
		private void Page_Parts_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.F12)
			{
				if ((Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)))
				{
					bShowAll = !bShowAll;
					localize();
				}
			}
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
				DataRow dRowView = ((DataRowView)e.Row.Item).Row;
				if (dRowView == null) return;      // this will cancel line deletion situations.
				//Set column header to stop sending non-textbox columns.
				if (e.Column.GetType().Name != "DataGridTextColumn") return;
				// Unlike the parts page, a cancelled edit returns before any value is read,
				// leaving the row untouched.
				if (e.EditAction == DataGridEditAction.Cancel) return;

				//Get info we need to do the update.
				string sColumnName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
				object newVal = ((TextBox)e.EditingElement).Text;
				object curVal = ((DataRowView)e.Row.Item).Row[sColumnName];

				// The return value is not checked, and nothing else is written to the row.
				vListData.table.partNumbers.setLineFieldValue(dRowView, sColumnName, (string)newVal);

			}
			catch
			{
				// Any exception sets Cancel, keeping the cell in edit mode.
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

		private void LocationManager_activeChoiceChangedEvent(string tabName)
		{
			// Any other tab detaches the data handlers so the hidden page stops reloading.
			if (tabName != "tabPipes")
			{ eventsOff(); return; }

			localize();
			eventsOff();
			vListData.table.config.FitCat = "All";
			vListData.table.config.FitSub = "All";
			vListData.table.config.FitCom = "All";
			// Called directly; with all three filters at All it rebuilds the pipe category list
			// and reloads, after which bindControls and eventsOn run again without doubling
			// handlers.
			ConfigData_configChangedEvent("Cat", "");
			bindControls();
			eventsOn();
		}
		//------------------------------------------------
		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// do not do on load, now need to wait for the tab activation
			Window owner = Window.GetWindow(this);
			if (owner != null)
			{
				// Removed before adding so repeated loads into the same window leave one Closed
				// handler.
				owner.Closed -= ownerWindow_Closed;
				owner.Closed += ownerWindow_Closed;
			}
		}
		//------------------------------------------------
		private void ownerWindow_Closed(object sender, EventArgs e)
		{
			LocationManager.activeChoiceChangedEvent -= LocationManager_activeChoiceChangedEvent;
			eventsOff();
		}
		//------------------------------------------------
		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
		}

		//------------------------------------------------
		//Reload the data grid from scratch.
		private void reloadDataGrid()
		{
			dgvMappings.ItemsSource = null;
			// Passes true where the parts page passes false; the two filter texts go in as typed.
			DataTable dt = vListData.table.partNumbers.readAllParts(valvListName.Text, valPartNumber.Text, true);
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

			lblvListName.Text = "vList pipe name filter";
			lblpartNumber.Text = "Part number filter";
			hdrComponentPartGid.Header = "Part Gid";
			hdrPartNumberGid.Header = "Part Number Gid";
			// Both Gid headers take one visibility from bShowAll.
			hdrPartNumberGid.Visibility = hdrComponentPartGid.Visibility = bShowAll ? Visibility.Visible : Visibility.Collapsed;

			lblCat.Text = "Category";
			lblSub.Text = "Subcategory";
			lblCom.Text = "Component";
		}

		//------------------------------------------------
		private void ConfigData_configChangedEvent(string actionName, string id)
		{
			// Handlers stay off while config is written so the page ignores its own writes; unlike
			// the parts page, it rebinds before reattaching.
			eventsOff();
			switch (actionName)
			{
				// Only this first level uses a pipe-specific query; deeper levels use the same
				// part queries as the parts page, each refilling the next list down and resetting
				// deeper picks to All. Unmatched names only reload and rebind.
				case "Cat":
					vListData.table.config.CatFits = vListData.table.partNumbers.getPipeCategories();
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
			bindControls();
			eventsOn();
		}

		//------------------------------------------------
		private void bindControls()
		{
			// Null first forces the bindings to re-read config, because reassigning the same
			// object would not refresh them.
			DataContext = null;
			DataContext = vListData.table.config;
		}

		//------------------------------------------------
		private void valPartNumber_KeyDown(object sender, KeyEventArgs e)
		{
			reloadDataGrid();
		}

		private void valImport_KeyDown(object sender, KeyEventArgs e)
		{
			reloadDataGrid();
		}
		//------------------------------------------------
		private void valvListName_KeyDown(object sender, KeyEventArgs e)
		{
			reloadDataGrid();
		}
		private void cmCopy_Click(object sender, RoutedEventArgs e)
		{
			if (dgvMappings.CurrentColumn == null) return;
			// The current column's SortMemberPath names the row column whose value is copied as
			// text; with no current column nothing is copied.
			string sHeader = dgvMappings.CurrentColumn.SortMemberPath;
			Clipboard.SetText(((DataRowView)dgvMappings.CurrentCell.Item).Row[sHeader].ToString());
		}

		private void valvPartNumber_KeyDown(object sender, KeyEventArgs e)
		{
			reloadDataGrid();
		}
	}
}
