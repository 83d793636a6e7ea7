/*
 * A WPF page that lists the labor part-number rows for the current component in a grid, narrowed
 * by three cascading combo filters (subcategory, schedule, finish), with in-cell edits written
 * back through table.partsNumberLabor, popup pickers, add and delete buttons, and a completeness
 * check. Page_Loaded records the page in the static activeInstance, fills the grid and then
 * subscribes to events; Page_Unloaded clears it and unsubscribes. Project, configuration, map,
 * component-part and active-choice events all lead to reloadDataGrid, which rebinds the grid and
 * reapplies the filters. canLeave and the configuration-changing handler both call validateParts,
 * which returns false when a row in the view lacks a description, part number or D1.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using configNameSpace;
using ControlLib;
using vList.helpers;
using BelsaVia;
using vListData;
using ZenbeRel;
using static configNameSpace.config_vList;

namespace vList.ComponentManager
{
	public partial class frame_labor : Page
	{
		/// <summary>
		/// Sentinel placed first in each filter combo; selected() turns it into null, which means
		/// "no filter on this column".
		/// </summary>
		private const string AllItems = "(All)";
		/// <summary>
		/// Raised while refreshFilters rewrites the combos' ItemsSource and SelectedItem, so the
		/// SelectionChanged events this causes do not start a nested refresh.
		/// </summary>
		private bool bFilterUpdating = false;

		/// <summary>
		/// Static handle to the loaded page so the static canLeave can validate it; null while no
		/// page is loaded.
		/// </summary>
		static frame_labor activeInstance = null;

		public frame_labor()
		{
			this.InitializeComponent();
			frameLocation.Source = new System.Uri("../../../frames/frame location.xaml", System.UriKind.Relative);
		}

		private void FileManager_projectChangedEvent(string action, bool bInitial)
		{
			// A closing project leaves the grid as it is; any other action relocalizes and
			// reloads.
			if (action == "close") return;

			localize();
			reloadDataGrid();
		}

		private void eventsOn()
		{
			// Unsubscribing first means a repeated eventsOn does not attach every handler twice,
			// since removing a handler that is not attached does nothing.
			eventsOff();
			res.localizationEvent += localize;
			ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
			config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
			config_vList.configurationChangeing += config_vList_configurationChangeing;
			fileManager.projectChangedEvent += FileManager_projectChangedEvent;

			dgvParts.CellEditEnding += DgvPipe_CellEditEnding;
			btnAdd.Click += BtnAdd_Click;
			MapParts.mapChangedEvent += MapParts_mapChangedEvent;
			ComponentParts.changedEvent += ComponentParts_changedEvent;
		}
		private void eventsOff()
		{
			res.localizationEvent -= localize;
			ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
			config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
			config_vList.configurationChangeing -= config_vList_configurationChangeing;
			fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

			dgvParts.CellEditEnding -= DgvPipe_CellEditEnding;
			btnAdd.Click -= BtnAdd_Click;
			MapParts.mapChangedEvent -= MapParts_mapChangedEvent;
			ComponentParts.changedEvent -= ComponentParts_changedEvent;
		}

		private void ComponentParts_changedEvent(string actionName)
		{
			reloadDataGrid();
		}

		private void MapParts_mapChangedEvent(string actionName)
		{
			reloadDataGrid();
		}

		#region Parts Configuration

		private void config_vList_configurationChangedEvent(string config)
		{
			reloadDataGrid();
		}

		private bool config_vList_configurationChangeing(string config)
		{
			// Only a change of fabLocationGid can be vetoed; validateParts shows its message and
			// returns false to block it when a row is incomplete.
			if (config != "fabLocationGid") return true;

			return validateParts(true);
		}
		#endregion

		private void showSelectedTab02PipeRow(DataRow dr)
		{
			try
			{
				if (dr != null)
				{
					// Expects the first column to hold a long; any other type makes the cast
					// throw, and the catch clears the title.
					MappingTitle.Text = "Mappings Id " + ((long)dr.ItemArray[0]).ToString();
				}
				else
				{
					MappingTitle.Text = "";
				}
			}
			catch (System.Exception exp)
			{
				MappingTitle.Text = "";
				log.info(log.eApp.Vlist, "Ignoring showSelectedTab02PipeRow" + exp.Message);
			}

		}
		private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			// Cancelled edits and template columns are skipped, and a bound column without a
			// binding has no field name to write to.
			if (e.EditAction == DataGridEditAction.Cancel) return;
			DataRow dr = ((DataRowView)e.Row.Item).Row;

			if (e.Column.GetType() == typeof(DataGridTemplateColumn)) return;
			if (((DataGridBoundColumn)e.Column).Binding == null) return;

			// The field name comes from the column's binding path, and the text is read from the
			// editing TextBox, so only text-edited columns reach setLineFieldValue.
			string colName = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
			string value = ((TextBox)e.EditingElement).Text;
			if (dr != null) table.partsNumberLabor.setLineFieldValue(dr, colName, value);
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// The grid is filled before eventsOn, so the handlers start only after the first load.
			activeInstance = this;

			localize();
			reloadDataGrid();

			eventsOn();

			showSelectedTab02PipeRow(ComponentMgr.currPipeDr);
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			e.Handled = true;
			activeInstance = null;
			eventsOff();
		}

		public virtual void localize(string name = "")
		{
			btnAdd.Text = res.Str("Add Labor Charge");

			hdrDescription.Header = "Description";

			// The insert column is shown only while a pipe row is selected in ComponentMgr.
			hdrIns.Visibility = ComponentMgr.currPipeDr == null ? Visibility.Collapsed : Visibility.Visible;

			D1.Header = "D1";
			D2.Header = "D2";
			D3.Header = "D3";
			D4.Header = "D4";

			hdrLength.Header = "Length";
			hdrFullName.Header = "Full Description";
			hdrPartNumber.Header = "Part Number";
			hdrComponentGid.Visibility = ComponentMgr.bShowAll ? Visibility.Visible : Visibility.Collapsed;
		}

		private void reloadDataGrid()
		{
			hdrLength.Header = "Length";
			hdrLength2.Visibility = Visibility.Collapsed;
			hdrLength2.Header = "";

			// refreshFilters and validateParts both expect this source to be a DataView; any other
			// type makes them return early.
			dgvParts.ItemsSource = table.partsNumberLabor.readAll(table.components.Name);

			refreshFilters();

			// These columns are collapsed after every reload, whatever localize set.
			hdrDescription.Visibility = hdrLength.Visibility = hdrLength2.Visibility = D2.Visibility = D3.Visibility = D4.Visibility = Visibility.Collapsed;

			// The add button shows when the owner is "V", or in CSR mode when VikingLocation
			// differs from FabLocationGid, or when the locations table's current owner equals the
			// configured owner; otherwise it is hidden.
			if (config_vList.CurrentOwner == "V")
			{
				btnAdd.Visibility = Visibility.Visible;
			}
			else if (configNameSpace.config_vList.isCSRMode && configNameSpace.config_vList.VikingLocation != configNameSpace.config_vList.FabLocationGid)
			{
				btnAdd.Visibility = Visibility.Visible;
			}
			else
			{
				var currentOwner = table.locations.getCurrentOwner();
				if (currentOwner == config_vList.CurrentOwner)
				{
					btnAdd.Visibility = Visibility.Visible;
				}
				else
				{
					btnAdd.Visibility = Visibility.Collapsed;
				}
			}
		}


		private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (bFilterUpdating) return;
			refreshFilters();
		}

		private static string selected(ComboBox cb)
		{
			string s = cb.SelectedItem as string;
			return (s == null || s == AllItems) ? null : s;
		}

		private static string filterExpr(string column, string value)
		{
			// Quotes are doubled for the DataView expression syntax, e.g. value a'b on finish
			// gives [finish]='a''b'; a null value gives null, so andJoin drops that term.
			return (value == null) ? null : "[" + column + "]='" + value.Replace("'", "''") + "'";
		}

		private static string andJoin(params string[] parts)
		{
			// Null terms are skipped; when all are null the result is an empty string, which
			// Select and RowFilter treat as no filter.
			return string.Join(" AND ", parts.Where(p => p != null));
		}

		/// <summary>
		/// Repopulates one combo from the rows matching otherFilter, keeping the current selection
		/// when it's still valid.
		/// </summary>
		private void fillFilter(ComboBox cb, DataTable dt, string column, string otherFilter, string current)
		{
			var values = new List<string>();
			// Rows come sorted by the column itself, so the list is in sorted order; DBNull and
			// empty values are skipped and repeats are dropped.
			foreach (DataRow dr in dt.Select(otherFilter ?? "", column))
			{
				if (dr[column] == System.DBNull.Value) continue;
				string v = dr[column].ToString();
				if (v.Length > 0 && !values.Contains(v)) values.Add(v);
			}
			values.Insert(0, AllItems);

			cb.ItemsSource = values;
			// The previous choice is kept only if it still appears among the new values, otherwise
			// the combo falls back to (All).
			cb.SelectedItem = (current != null && values.Contains(current)) ? (object)current : AllItems;
		}

		/// <summary>
		/// Builds the Subcategory / Schedule / Finish dropdown values from the distinct values in the
		/// current rows, each cascaded by the other two (Excel-style), and filters the grid to them.
		/// </summary>
		private void refreshFilters()
		{
			var dv = dgvParts.ItemsSource as System.Data.DataView;
			if (dv == null) return;

			bFilterUpdating = true;
			try
			{
				// Options are built from the whole table, not from the rows that the current
				// RowFilter leaves visible.
				var dt = dv.Table;

				string curSub = selected(cbFilterSubcategory);
				string curSch = selected(cbFilterSchedule);
				string curFin = selected(cbFilterFinish);

				// Order matters: subcategory is rebuilt from the old schedule and finish, then
				// schedule reads the subcategory again and finish reads both, so a choice reset to
				// (All) widens the lists after it. For example, if subcategory A has no rows with
				// the chosen schedule, subcategory resets to (All) and the schedule list then
				// covers every subcategory.
				fillFilter(cbFilterSubcategory, dt, "subcategory",
					andJoin(filterExpr("schedule", curSch), filterExpr("finish", curFin)), curSub);
				fillFilter(cbFilterSchedule, dt, "schedule",
					andJoin(filterExpr("subcategory", selected(cbFilterSubcategory)), filterExpr("finish", curFin)), curSch);
				fillFilter(cbFilterFinish, dt, "finish",
					andJoin(filterExpr("subcategory", selected(cbFilterSubcategory)), filterExpr("schedule", selected(cbFilterSchedule))), curFin);

				// The grid is narrowed to the final selections, after every combo may have been
				// reset.
				dv.RowFilter = andJoin(
					filterExpr("subcategory", selected(cbFilterSubcategory)),
					filterExpr("schedule", selected(cbFilterSchedule)),
					filterExpr("finish", selected(cbFilterFinish))) ?? "";
			}
			catch (System.Exception exp)
			{
				log.warn(log.eApp.Vlist, "frame labor refreshFilters() ex:" + exp.Message);
			}
			finally
			{
				// Clears the guard even when building a filter throws, so later selection changes
				// still refresh.
				bFilterUpdating = false;
			}
		}

		private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
		{
			switch (activeChoice)
			{
				case ComponentMgr.ActiveChoice.Component:
					// Reloads only when the component choice changes while the category type is
					// Parts.
					if (table.category.ECategoryType == Category.eCategoryType.Parts) reloadDataGrid();
					break;
			}
		}

		void popupOpen(object sender, DataGrid dataGrid)
		{
			// The combo's Name picks the list for the popup grid; the current grid row is stored
			// in callingDataRow so valueChanged knows which row to update, and an unknown name
			// throws.
			GridComboBox gcbCur = ((GridComboBox)sender);

			switch (gcbCur.Name)
			{
				case "d1str":
				case "d2str":
				case "d3str":
				case "d4str":
					dataGrid.ItemsSource = table.sizes.readForPopup();
					gcbCur.callingDataRow = (DataRowView)dgvParts.CurrentItem;
					break;

				case "subcategory":
					dataGrid.ItemsSource = table.partsNumberLabor.getSubcategoryList();
					gcbCur.callingDataRow = (DataRowView)dgvParts.CurrentItem;
					break;
				case "schedule":
					dataGrid.ItemsSource = table.partsNumberLabor.getScheduleList();
					gcbCur.callingDataRow = (DataRowView)dgvParts.CurrentItem;
					break;
				case "finish":
					dataGrid.ItemsSource = table.partsNumberLabor.getFinishList();
					gcbCur.callingDataRow = (DataRowView)dgvParts.CurrentItem;
					break;

				default: throw new System.Exception("frame parts popup open ");
			}
		}
		void valueChanged(object sender)
		{
			GridComboBox gcb = ((GridComboBox)sender);
			DataRowView drv = gcb.callingDataRow;

			long gid = gcb.selection.Key;
			string value = gcb.selection.Value;

			// The picked text is stored in the column named after the combo; for subcategory,
			// schedule and finish it is also written to part_numbers_labor with an UPDATE keyed on
			// the row's gid, while d1str to d4str only change the row view here.
			drv[gcb.Name] = value;

			switch (gcb.Name)
			{
				case "subcategory":
				case "schedule":
				case "finish":
					vListData.SqlUtils.execute("UPDATE part_numbers_labor SET " + gcb.Name
						+ "='" + vListData.SqlUtils.fixText(value) + "' WHERE gid='" + vListData.SqlUtils.fixText(drv["gid"].ToString()) + "'");
					break;
			}
		}

		private void BtnAdd_Click(object sender, System.EventArgs e)
		{
			btnAdd.Selected = false;

			AddLaborChargeDialog dialog = new AddLaborChargeDialog(table.components.Name);
			dialog.Owner = Window.GetWindow(this);
			// The grid reloads only when the dialog returns true.
			if (dialog.ShowDialog() == true)
				reloadDataGrid();
		}

		private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				DataRow dr = ((DataRowView)dgvParts.CurrentItem).Row;
				// Rows without an add_image value do nothing.
				if (dr["add_image"] == System.DBNull.Value || dr["add_image"] == null) return;

				table.componentParts.insert();
			}
			catch (System.Exception exp)
			{
				log.warn(log.eApp.Vlist, "frame parts BtnAdd_MouseDown() ex:" + exp.Message);
			}
		}

		private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				DataRowView drv = dgvParts.CurrentItem as DataRowView;
				if (drv == null) return;
				DataRow dr = drv.Row;
				if (dr["del_image"] == System.DBNull.Value) return;

				// Deletes by the row's gid and reloads the grid so the removed row and the filter
				// options disappear.
				table.partsNumberLabor.delete(dr["gid"].ToString());
				reloadDataGrid();
			}
			catch (System.Exception exp)
			{
				log.warn(log.eApp.Vlist, "frame labor BtnDelete_MouseDown() ex:" + exp.Message);
			}
		}
		private void BtnInsert_MouseUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// When both a grid row and a pipe row are set, either branch throws, and the catch
				// logs the message at info level.
				if (dgvParts.CurrentItem != null && ComponentMgr.currPipeDr != null)
				{
					DataRow dr = ((DataRowView)dgvParts.CurrentItem).Row;
					if (((string)ComponentMgr.currPipeDr["table_type"]).Contains("export")) throw new System.Exception("frame parts export ?");
					else throw new System.Exception("frame parts import ?");
				}


			}
			catch (System.Exception exp)
			{
				log.info(log.eApp.Vlist, "Ignoring insert in component mgr BtnIns_MouseUp " + exp.Message);
			}
		}

		// Returns true if there is no labor instance alive or if validation passes.
		public static bool canLeave(bool bShowMessage = true)
		{
			if (activeInstance == null) return true;
			return activeInstance.validateParts(bShowMessage);
		}

		// Every part needs a description, a part number and a D1 size before the tab can be left.
		private bool validateParts(bool bShowMessage = true)
		{
			try
			{
				// Commit any in-flight cell/row edit so the bound row reflects what's on screen.
				dgvParts.CommitEdit(DataGridEditingUnit.Cell, true);
				dgvParts.CommitEdit(DataGridEditingUnit.Row, true);

				var dv = dgvParts.ItemsSource as System.Data.DataView;
				// With no DataView bound there is nothing to check, so leaving is allowed.
				if (dv == null) return true;

				// Row numbers in the message count rows in the view's order, and rows hidden by
				// the filter combos are not checked.
				int rowNo = 0;
				foreach (System.Data.DataRowView drv in dv)
				{
					rowNo++;
					DataRow dr = drv.Row;
					if (dr.RowState == DataRowState.Deleted || dr.RowState == DataRowState.Detached) continue;

					var missing = new List<string>();
					if (isBlank(dr, "name")) missing.Add("Description");
					if (isBlank(dr, "part_number")) missing.Add("Part Number");
					// D1 counts as set when either the text column d1str or the numeric column d1
					// has a value.
					if (isBlank(dr, "d1str") && isBlank(dr, "d1")) missing.Add("D1");

					if (missing.Count > 0)
					{
						if (bShowMessage)
						{
							MessageBox.Show("Row " + rowNo + " is missing: " + string.Join(", ", missing) +
								"\n\nPlease complete the row before leaving this tab.",
								"Incomplete part", MessageBoxButton.OK, MessageBoxImage.Warning);
						}
						// Stops at the first incomplete row, so only that row is reported.
						return false;
					}
				}
				return true;
			}
			catch (System.Exception exp)
			{
				log.warn(log.eApp.Vlist, "frame parts validateParts() ex:" + exp.Message);
				return true; // never trap the user behind a check we can't perform
			}
		}

		private static bool isBlank(DataRow dr, string column)
		{
			// A missing column never counts as blank; a present value is blank when it is null,
			// DBNull, whitespace or "0" after trimming, e.g. " 0 " becomes "0" and is blank.
			if (!dr.Table.Columns.Contains(column)) return false;
			object v = dr[column];
			if (v == null || v == System.DBNull.Value) return true;
			string s = v.ToString().Trim();
			return s.Length == 0 || s == "0";
		}
	}
}
