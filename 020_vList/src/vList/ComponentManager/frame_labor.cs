/*
 * Shows the labor part numbers of the current component in a WPF DataGrid, with three cascading
 * combo-box filters (subcategory, schedule, finish) applied through the DataView RowFilter.
 * Page_Loaded records the page as the active instance, localizes, loads the grid and subscribes to
 * app-wide events, and Page_Unloaded clears the instance and unsubscribes. Most outside changes
 * (project, configuration, map, component parts, active choice) lead to reloadDataGrid, which
 * rebinds the grid and reapplies the filters. Cell edits and popup picks are written back through
 * table.partsNumberLabor or a direct SQL UPDATE. validateParts checks rows for required fields and
 * can block leaving the page or changing fabLocationGid.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ControlLib;
using configNameSpace;
using BelsaVia;
using ZenbeRel;
using vList.ComponentManager.ObjectTypes;
using vList.helpers;
using vListData;
using static vList.ComponentManager.ComponentMgr;

namespace vList.ComponentManager
{
public partial class frame_labor : Page

{
	/// <summary>
	/// Set while refreshFilters rebuilds the combo boxes. Assigning their ItemsSource and
	/// SelectedItem raises SelectionChanged, and without this flag each of those events would start
	/// refreshFilters again.
	/// </summary>
	private bool bFilterUpdating;

	/// <summary>
	/// Static, so canLeave can reach the loaded page without holding a reference to it. It is set
	/// in Page_Loaded and cleared in Page_Unloaded, and only one page is tracked at a time.
	/// </summary>
	private static frame_labor activeInstance;

	public frame_labor()
	{
		InitializeComponent();
		frameLocation.Source = new Uri("../../../frames/frame location.xaml", UriKind.Relative);
	}

	private void FileManager_projectChangedEvent(string action, bool bInitial)
	{
		// A closing project leaves the grid as it is; any other action localizes and reloads.
		if (action == "close")
		{
			return;
		}
		localize();
		reloadDataGrid();
	}



	private void eventsOn()
	{
		// Unsubscribing first keeps a repeated Loaded from attaching every handler twice. Removing
		// a handler that was never added does nothing.
		eventsOff();
		res.localizationEvent += localize;
		activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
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
		activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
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

	private void config_vList_configurationChangedEvent(string config)
	{
		reloadDataGrid();
	}

	private bool config_vList_configurationChangeing(string config)
	{
		// Returning false vetoes the pending configuration change. Only fabLocationGid is guarded,
		// and it is blocked while any row is incomplete.
		if (config == "fabLocationGid" && !validateParts(bShowMessage: true))
		{
			return false;
		}
		return true;
	}

	private void showSelectedTab02PipeRow(DataRow dr)
	{
		try
		{
			if (dr != null)
			{
				// If the first column is not a boxed long, the cast throws, and the catch clears
				// the title and logs the error.
				MappingTitle.Text = "Mappings Id " + ((long)dr.ItemArray[0]).ToString();
			}
			else
			{
				MappingTitle.Text = "";
			}
		}
		catch (Exception ex)
		{
			MappingTitle.Text = "";
			log.info(log.eApp.vList, "Ignoring showSelectedTab02PipeRow" + ex.Message);
		}
	}

	private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
	{
		DataRow dr = ((DataRowView)e.Row.Item).Row;
		// Template columns and columns without a binding have no path to name a field, so their
		// edits are not saved here.
		if (e.Column.GetType() == typeof(DataGridTemplateColumn))
		{
			return;
		}
		if (((DataGridBoundColumn)e.Column).Binding == null)
		{
			return;
		}
		// The binding path is used as the field name, and the editing TextBox supplies the new
		// text.
		string path = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
		string text = ((TextBox)e.EditingElement).Text;
		if (dr != null)
		{
			table.partsNumberLabor.setLineFieldValue(dr, path, text);
		}
	}

	private void Page_Loaded(object sender, RoutedEventArgs e)
	{
		activeInstance = this;
		localize();
		reloadDataGrid();
		eventsOn();
		showSelectedTab02PipeRow(currPipeDr);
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
		// The insert column is shown only while a pipe row is selected.
		hdrIns.Visibility = ((currPipeDr == null) ? Visibility.Collapsed : Visibility.Visible);
		D1.Header = "D1";
		D2.Header = "D2";
		D3.Header = "D3";
		D4.Header = "D4";
		hdrLength.Header = "Length";
		hdrFullName.Header = "Full Description";
		hdrPartNumber.Header = "Part Number";
		hdrComponentGid.Visibility = (bShowAll ? Visibility.Visible : Visibility.Collapsed);
	}

	private void reloadDataGrid()
	{
		hdrLength.Header = "Length";
		hdrLength2.Header = "";
		hdrLength2.Visibility = Visibility.Collapsed;
		// Rebinding drops the old view, and with it any RowFilter, so refreshFilters has to run
		// again straight after.
		dgvParts.ItemsSource = table.partsNumberLabor.readAll(table.components.Name);
		refreshFilters();
		// This chained assignment collapses the description, both length columns and D2 to D4 on
		// every reload. D1 keeps its current visibility.
		hdrDescription.Visibility = (hdrLength.Visibility = (hdrLength2.Visibility = (D2.Visibility = (D3.Visibility = (D4.Visibility = Visibility.Collapsed)))));
		// The add button is shown when the owner is "V", or in CSR mode when VikingLocation
		// differs from FabLocationGid, or when the locations table owner matches the configured
		// owner. Otherwise it is hidden.
		if (config_vList.CurrentOwner == "V")
		{
			btnAdd.Visibility = Visibility.Visible;
		}
		else if (config_vList.isCSRMode && config_vList.VikingLocation != config_vList.FabLocationGid)
		{
			btnAdd.Visibility = Visibility.Visible;
		}
		else if (table.locations.getCurrentOwner() == config_vList.CurrentOwner)
		{
			btnAdd.Visibility = Visibility.Visible;
		}
		else
		{
			btnAdd.Visibility = Visibility.Collapsed;
		}
	}

	private void Filter_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (!bFilterUpdating)
		{
			refreshFilters();
		}
	}

	private static string selected(ComboBox cb)
	{
		// "(All)" and any non-string item both give null, which means no constraint on that
		// column.
		string obj = cb.SelectedItem as string;
		if (obj != null && obj != "(All)")
		{
			return obj;
		}
		return null;
	}

	private static string filterExpr(string column, string value)
	{
		if (value == null)
		{
			return null;
		}
		// Single quotes are doubled for the DataView expression syntax, so column finish with
		// value it's gives [finish]='it''s'. A null value gives null, which andJoin then drops.
		return "[" + column + "]='" + value.Replace("'", "''") + "'";
	}

	private static string andJoin(params string[] parts)
	{
		// Nulls are skipped, so ("a", null, "b") gives "a AND b" and all nulls give "".
		return string.Join(" AND ", System.Linq.Enumerable.Where(parts, (string p) => p != null));
	}

	private void fillFilter(ComboBox cb, DataTable dt, string column, string otherFilter, string current)
	{
		System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
		// Only rows that match the other two filters are read, sorted by this column. The list
		// therefore holds the distinct non-empty values in sorted order, with "(All)" put first.
		DataRow[] array = dt.Select(otherFilter ?? "", column);
		foreach (DataRow dataRow in array)
		{
			if (dataRow[column] == null || dataRow[column] == DBNull.Value)
			{
				continue;
			}
			string text = dataRow[column].ToString();
			if (text.Length > 0 && !list.Contains(text))
			{
				list.Add(text);
			}
		}
		list.Insert(0, "(All)");
		cb.ItemsSource = list;
		// The earlier choice is kept if it is still offered; otherwise the box falls back to
		// "(All)".
		cb.SelectedItem = ((current != null && list.Contains(current)) ? current : "(All)");
	}

	private void refreshFilters()
	{
		if (!(dgvParts.ItemsSource is DataView dataView))
		{
			return;
		}
		bFilterUpdating = true;
		try
		{
			DataTable table = dataView.Table;
			string current = selected(cbFilterSubcategory);
			string current2 = selected(cbFilterSchedule);
			string current3 = selected(cbFilterFinish);
			// Subcategory is refilled using the old schedule and finish. The next two boxes
			// re-read the subcategory selection, which may just have fallen back to "(All)", and
			// that widens their lists.
			fillFilter(cbFilterSubcategory, table, "subcategory", andJoin(filterExpr("schedule", current2), filterExpr("finish", current3)), current);
			fillFilter(cbFilterSchedule, table, "schedule", andJoin(filterExpr("subcategory", selected(cbFilterSubcategory)), filterExpr("finish", current3)), current2);
			fillFilter(cbFilterFinish, table, "finish", andJoin(filterExpr("subcategory", selected(cbFilterSubcategory)), filterExpr("schedule", selected(cbFilterSchedule))), current3);
			// The view is filtered by all three selections as they stand after the refills.
			dataView.RowFilter = andJoin(filterExpr("subcategory", selected(cbFilterSubcategory)), filterExpr("schedule", selected(cbFilterSchedule)), filterExpr("finish", selected(cbFilterFinish))) ?? "";
		}
		catch (Exception ex)
		{
			log.warn(log.eApp.vList, "frame labor refreshFilters() ex:" + ex.Message);
		}
		finally
		{
			// The flag is cleared in finally so that an exception cannot leave the filters stuck.
			bFilterUpdating = false;
		}
	}

	private void ComponentMgr_activeChoiceChangedEvent(ActiveChoice activeChoice)
	{
		switch (activeChoice)
		{
		case ActiveChoice.Component:
			// A reload happens only for the Component choice when the category type is Parts.
			if (table.category.ECategoryType == Category.eCategoryType.Parts)
			{
				reloadDataGrid();
			}
			break;
		}
	}

	private void popupOpen(object sender, DataGrid dataGrid)
	{
		GridComboBox gridComboBox = (GridComboBox)sender;
		// The combo's Name picks the popup's data. The current grid row is stored on the combo so
		// that valueChanged knows which row to update. An unknown name throws.
		switch (gridComboBox.Name)
		{
		case "d1str":
		case "d2str":
		case "d3str":
		case "d4str":
			dataGrid.ItemsSource = table.sizes.readForPopup();
			gridComboBox.callingDataRow = (DataRowView)dgvParts.CurrentItem;
			break;
		case "subcategory":
			dataGrid.ItemsSource = table.partsNumberLabor.getSubcategoryList();
			gridComboBox.callingDataRow = (DataRowView)dgvParts.CurrentItem;
			break;
		case "schedule":
			dataGrid.ItemsSource = table.partsNumberLabor.getScheduleList();
			gridComboBox.callingDataRow = (DataRowView)dgvParts.CurrentItem;
			break;
		case "finish":
			dataGrid.ItemsSource = table.partsNumberLabor.getFinishList();
			gridComboBox.callingDataRow = (DataRowView)dgvParts.CurrentItem;
			break;
		default:
			throw new Exception("frame parts popup open ");
		}
	}

	private void valueChanged(object sender)
	{
		GridComboBox gridComboBox = (GridComboBox)sender;
		DataRowView dataRowView = gridComboBox.callingDataRow;
		gridComboBox.selection.Key.ToString();
		string value = gridComboBox.selection.Value;
		// The chosen Value goes into the row column named like the combo. Only subcategory,
		// schedule and finish are also saved to the database, keyed by the row gid and escaped
		// through SqlUtils.fixText.
		dataRowView[gridComboBox.Name] = value;
		switch (gridComboBox.Name)
		{
		case "subcategory":
		case "schedule":
		case "finish":
			SqlUtils.execute(string.Concat($"UPDATE part_numbers_labor SET {gridComboBox.Name}='" + SqlUtils.fixText(value) + "'", " WHERE gid='" + SqlUtils.fixText(dataRowView["gid"].ToString()) + "'"));
			break;
		}
	}

	private void BtnAdd_Click(object sender, EventArgs e)
	{
		btnAdd.Selected = false;
		AddLaborChargeDialog addLaborChargeDialog = new AddLaborChargeDialog(table.components.Name);
		addLaborChargeDialog.Owner = Window.GetWindow(this);
		AddLaborChargeDialog addLaborChargeDialog2 = addLaborChargeDialog;
		// The grid reloads only when the dialog returns true; a cancelled dialog leaves the grid
		// untouched.
		if (addLaborChargeDialog2.ShowDialog() == true)
		{
			reloadDataGrid();
		}
	}

	private void BtnAdd_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		try
		{
			// With no current item the cast yields null, and the Row access throws; the catch only
			// logs it.
			DataRow row = ((DataRowView)dgvParts.CurrentItem).Row;
			if (row["add_image"] != DBNull.Value && row["add_image"] != null)
			{
				table.componentParts.insert();
			}
		}
		catch (Exception ex)
		{
			log.warn(log.eApp.vList, "frame parts BtnAdd_MouseDown() ex:" + ex.Message);
		}
	}

	private void BtnDelete_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		try
		{
			if (!(dgvParts.CurrentItem is DataRowView dataRowView))
			{
				return;
			}
			// Deletion goes by the gid text, and the grid is reloaded so the removed row
			// disappears.
			if (dataRowView.Row["del_image"] != DBNull.Value)
			{
				table.partsNumberLabor.delete(dataRowView.Row["gid"].ToString());
				reloadDataGrid();
			}
		}
		catch (Exception ex)
		{
			log.warn(log.eApp.vList, "frame labor BtnDelete_MouseDown() ex:" + ex.Message);
		}
	}

	private void BtnInsert_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
	{
		try
		{
			if (dgvParts.CurrentItem != null && currPipeDr != null)
			{
				if (((string)currPipeDr["table_type"]).Contains("export"))
				{
					throw new Exception("frame parts export ?");
				}
				throw new Exception("frame parts import ?");
			}
		}
		catch (Exception ex)
		{
			log.info(log.eApp.vList, "Ignoring insert in component mgr BtnIns_MouseUp " + ex.Message);
		}
	}

	/// <summary>
	/// Returns true when no labor page is loaded; otherwise the loaded page's rows decide.
	/// </summary>
	public static bool canLeave(bool bShowMessage = true)
	{
		if (activeInstance == null)
		{
			return true;
		}
		return activeInstance.validateParts(bShowMessage);
	}

	private bool validateParts(bool bShowMessage = true)
	{
		try
		{
			// Committing the cell edit and then the row edit moves typed but uncommitted values
			// into the DataRow before the checks run.
			dgvParts.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
			dgvParts.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
			if (!(dgvParts.ItemsSource is DataView dataView))
			{
				return true;
			}
			// This is a 1-based position in view order. It also counts rows that are skipped, and
			// only rows passing the current filter are visited. The check stops at the first
			// incomplete row.
			int num = 0;
			foreach (DataRowView item in dataView)
			{
				num++;
				DataRow row = item.Row;
				if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
				{
					continue;
				}
				System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
				if (isBlank(row, "name"))
				{
					list.Add("Description");
				}
				if (isBlank(row, "part_number"))
				{
					list.Add("Part Number");
				}
				// D1 counts as missing only when both d1str and d1 are blank.
				if (isBlank(row, "d1str") && isBlank(row, "d1"))
				{
					list.Add("D1");
				}
				if (list.Count > 0)
				{
					if (bShowMessage)
					{
						MessageBox.Show("Row " + num + " is missing: " + string.Join(", ", list) + "\n\nPlease complete the row before leaving this tab.", "Incomplete part", MessageBoxButton.OK, MessageBoxImage.Exclamation);
					}
					return false;
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			log.warn(log.eApp.vList, "frame parts validateParts() ex:" + ex.Message);
			// An exception counts as valid, so an error never blocks leaving; it is only logged.
			return true;
		}
	}

	private static bool isBlank(DataRow dr, string column)
	{
		// A column the table lacks is never blank, so that field cannot fail validation. Null,
		// DBNull, whitespace and a trimmed "0" are blank, so " 0 " is blank while "0.0" is not.
		if (!dr.Table.Columns.Contains(column))
		{
			return false;
		}
		object obj = dr[column];
		if (obj == null || obj == DBNull.Value)
		{
			return true;
		}
		string text = obj.ToString().Trim();
		if (text.Length != 0)
		{
			return text == "0";
		}
		return true;
	}
}
}
