/*
 * Code-behind for a WPF page that shows the weld lines table in the dgvLine grid and keeps it in
 * step with the rest of the application. eventsOn and eventsOff attach and detach handlers for
 * localization, project, configuration, line, keypad and component events while the page is
 * loaded. Most of those handlers funnel into reloadDataGrid, which rereads table.weldLines when
 * asked or when it is empty and rebinds the grid to its DefaultView. Selecting or editing a row
 * writes the row's gid into table.weldLines.CurrentLineIdGid, which the navigation, keypad and
 * delete handlers then read back. The keypad sets a line's pipe type, and context menu items open
 * bulk-change and move-to wizard pages for the current cell.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using DalsaVia;
using BelsaVia;
using FenmeRia;
using ZenbeRel;
using vList.Managers;
using vList.tabs;
using vListData;
using static vListData.BulkChange;
using vListReports.reports.common.data;
using vListWizard;

namespace vList.frames
{
	/// <summary>
	/// Interaction logic for frame weldlines.xaml
	/// </summary>
	public partial class frameWeldLines : Page
	{
		/// <summary>
		/// Signature of the static selection event; the page raises it with the weld lines table
		/// name and the sort member path of the current column, always passing null for the row.
		/// </summary>
		public delegate void lineChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);

		/// <summary>
		/// Row picked by the last selection change or keypad edit; reloadDataGrid and each
		/// selection change clear it, and the keypad handler falls back to a gid search when it is
		/// null.
		/// </summary>
		private DataRow currentRow = null;

		public frameWeldLines()
		{
			this.InitializeComponent();

			// These subscriptions to other frames' static events are made once per instance and
			// are not removed in eventsOff, so they stay active while the page is unloaded.
			this.DataContext = this;
			frame_Messages.showMeError += Frame_Messages_showMeError;
			frameLineNames.showMeListedLine += Frame_Messages_ShoeMeNew;
			frame_Fabrication.showMeError += Frame_Messages_showMeError;
			ReNumber.showMeError += Frame_Messages_showMeError;
		}

		static public event lineChangedEventDelegate lineChangedChangedEvent;

		private void eventsOn()
		{
			// Detaching first means repeated calls from Page_Loaded and project changes leave each
			// handler attached once instead of stacking duplicates.
			eventsOff();

			res.localizationEvent += localize;
			helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;

			dgvLine.CellEditEnding += DgvLine_CellEditEnding;
			dgvLine.BeginningEdit += DgvLine_BeginningEdit;
			dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
			configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
			vListData.Lines.LineChanged += WeldLines_selectedLineIdChangedEvent;
			vList.Managers.KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;
			vList.Managers.KeyPadManager.functionKeyEvent += KeyPadManager_functionKeyEvent;
			ComponentKeyPad.componentKeyPadChangedEvent += ComponentKeyPad_componentKeyPadChangedEvent;
			Components.componentChangedEvent += Components_componentChangedEvent;
			UtilityFunctions.events += UtilityFunctions_events;
			MechTee.events += UtilityFunctions_events;
		}

		private void eventsOff()
		{
			res.localizationEvent -= localize;
			helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;

			dgvLine.CellEditEnding -= DgvLine_CellEditEnding;
			dgvLine.BeginningEdit -= DgvLine_BeginningEdit;
			dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
			dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
			configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
			vListData.Lines.LineChanged -= WeldLines_selectedLineIdChangedEvent;
			vList.Managers.KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;
			vList.Managers.KeyPadManager.functionKeyEvent -= KeyPadManager_functionKeyEvent;
			ComponentKeyPad.componentKeyPadChangedEvent -= ComponentKeyPad_componentKeyPadChangedEvent;
			Components.componentChangedEvent -= Components_componentChangedEvent;
			UtilityFunctions.events -= UtilityFunctions_events;
			MechTee.events -= UtilityFunctions_events;
		}

		private void UtilityFunctions_events(string action)
		{
			// Only these bulk actions trigger a forced reread; it is done with bEvent false so the
			// reload does not announce itself again.
			if (action == "bulkdelete" || action == "bulkchange" || action == "typical" || action == "undo" || action == "redo" ||
				action == "MoveFittingsToLoose" || action == "autosplit" || action == "MechTee" || action == "MoveGG")
			{
				reloadDataGrid(true, false);
			}
		}

		private void KeyPadManager_functionKeyEvent(string actionName, ref bool keyHandled)
		{
			if (actionName == "shift+down")
			{
				// Passing null sender and args reuses the click handlers, which ignore both.
				BtnNextLine_MouseDown(null, null);
				keyHandled = true;
			}
			else if (actionName == "shift+up")
			{ 
				BtnPrevLine_MouseDown(null, null);
				keyHandled = true;
			}
			else if (actionName == "shift+left" || actionName == "shift+right")
			{
				BtnChangeInput_MouseDown(null, null);
				keyHandled = true;
			}
			else
				keyHandled = false;

		}

		private void BtnNextLine_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				DataView dv = (DataView)dgvLine.ItemsSource;
				DataRow prevRow = null;
				// Walks the view from the end toward the start, so prevRow ends as the row just
				// after the current one. Example with rows A,B,C,D and current B: D, then C are
				// stored, B breaks, and the grid moves to C. If D is current the loop breaks at
				// once and nothing moves.
				for (int i = dv.Count - 1; i != 0; i--)
				{
					DataRow row = dv[i].Row;
					if ((string)row["gid"] == table.weldLines.CurrentLineIdGid)
					{
						break;
					}
					prevRow = row;
				}
				if (prevRow == null)
					return;

				BelsaVia.DataGridViewUtils.PositionToActual2(ref dgvLine, (string)prevRow["gid"], "line_name");
			}
			catch (Exception ex)
			{
				log.warn(log.eApp.vListRevit, "frame weldLine.BtnNextLine_MouseDown() ex:" + ex.Message);
			}
		}

		private void BtnPrevLine_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				DataView dv = (DataView)dgvLine.ItemsSource;
				DataRow prevRow = null;
				// Walks forward, so prevRow is the row just before the current one; when the first
				// row is current it stays null and the method returns.
				foreach (DataRowView rowView in dv)
				{
					DataRow row = rowView.Row;
					if ((string)row["gid"] == table.weldLines.CurrentLineIdGid)
					{
						break;
					}
					prevRow = row;
				}
				if (prevRow == null)
					return;

				BelsaVia.DataGridViewUtils.PositionToActual2(ref dgvLine, (string)prevRow["gid"], "line_name");
			}
			catch (Exception ex)
			{
				log.warn(log.eApp.vListRevit, "frame weldLine.BtnPrevLine_MouseDown() ex:" + ex.Message);
			}
		}

		private void BtnChangeInput_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Toggles focus: with no current item in the lines grid the cursor goes to the current
			// line, otherwise it jumps to the current piece in the pieces grid.
			if (dgvLine.CurrentItem == null)
			{
				BelsaVia.DataGridViewUtils.PositionToActual2(ref dgvLine, table.weldLines.CurrentLineIdGid, "line_name");
			}
			else
			{
				BelsaVia.DataGridViewUtils.PositionToActual2(ref frameWeldPieces.DgvPieces, table.weldLines.CurrentPieceGid, "pipe_name");
			}
		}

		private void Frame_Messages_showMeError(string action, string tableName, string lineName, string gid)
		{
			// Only messages about the weld outlet table are handled: the main window switches to
			// the second tab and the outlet's gid becomes the current line.
			if (tableName == table.weldOutlet.TableName)
			{
				appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 1;
				table.weldLines.CurrentLineIdGid = gid;
			}
		}

		private void Frame_Messages_ShoeMeNew(string action, string tableName, string lineName, string gid)
		{
			if (tableName == table.weldLines.TableName)
			{
				// Selecting tab 0 before tab 1 makes the index really change, so the tab change is
				// raised even when tab 1 was already showing.
				appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 0;
				appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 1;
				BelsaVia.DataGridViewUtils.PositionToActual2(ref dgvLine, gid, "line_name");
			}
		}

		private void Components_componentChangedEvent(string actionName, string gid)
		{
			reloadDataGrid(true, false);
		}

		private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName,
			SubCategory.eSubCategoryType cType)
		{
			bindControls();
			if (actionName == "create")
			{
				reloadDataGrid(true, false);
			}
		}

		private void WeldLines_selectedLineIdChangedEvent(string action, string tableName, string gid)
		{
			if (action.Contains("insert"))
			{
				// Clearing ItemsSource before the reload makes the grid rebuild from the freshly
				// read view.
				dgvLine.ItemsSource = null;
				reloadDataGrid(true, true);
				string newGid = gid;
				// Positioning on the new gid waits for Loaded priority so the grid has generated
				// the rows of the new view before it is searched.
				dgvLine.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)delegate ()
				{
					BelsaVia.DataGridViewUtils.PositionToActual2(ref dgvLine, newGid, "line_name");
				});
			}
			else if (action.Contains("duplicate") || action.Contains("delete"))
			{
				dgvLine.ItemsSource = null;
				reloadDataGrid(true);
				BelsaVia.DataGridViewUtils.PositionToActual2(ref dgvLine, gid, "line_name");
			}
			else if (action.Contains("revitNameChange"))
			{
				reloadDataGrid(true);
			}
		}

		private void FileManager_projectChangedEvent(string action, bool bInitial)
		{
			// A closing project leaves the page as it is; any other action resets the grid and
			// reattaches handlers for the new project.
			if (action == "close")
				return;
			dgvLine.ItemsSource = null;
			localize("");
			bindControls();
			eventsOn();
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			res.waitCursor();
			localize("");
			bindControls();
			eventsOn();
			// The table is reread when it has no data or the grid is unbound; otherwise the
			// current line is announced again with a "read" action without a reload.
			if (table.weldLines.dtLine == null || table.weldLines.dtLine.Rows.Count == 0 || dgvLine.ItemsSource == null)
				reloadDataGrid(true);
			else
			{
				table.weldLines.weldLineChangedEx("read", table.weldLines.TableName, table.weldLines.CurrentLineIdGid);
			}

			// The cursor set by waitCursor is restored at Input priority, after the queued load
			// and layout work has run.
			dgvLine.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)delegate ()
			{
				deferredPosition();
			});
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}

		public void deferredPosition()
		{
			res.normalCursor(false);
		}

		private void reloadDataGrid(bool reset, bool bEvent = true)
		{
			// The selection handler is detached during the reload because rebinding ItemsSource
			// changes the selection; both exit paths attach it again.
			dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
			dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
			if (reset || table.weldLines.isEmpty)
			{
				table.weldLines.read(bEvent);
			}

			currentRow = null;
			if (table.weldLines.isEmpty)
			{
				// With no lines the whole page is hidden rather than showing an empty grid.
				this.Visibility = Visibility.Hidden;
				dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
				return;
			}
			this.Visibility = Visibility.Visible;
			dgvLine.ItemsSource = table.weldLines.dtLine.DefaultView;
			dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
		}

		public void localize(string name = "")
		{
			hdrLineName.Header = vListData.Lines.strSectionId;
			hdrQty.Header = vListData.Lines.strNumDupsHdr;

			// The id column is shown only when the configuration asks for all columns.
			hdrId.Visibility = configNameSpace.config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;
		}

		private void config_vList_configurationChangedEvent(string config)
		{
			localize();
		}

		public void bindControls()
		{
		}

		private void DgvLine_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
		{
			// Starting an edit makes the edited row's gid the current line before CellEditEnding
			// runs.
			DataRowView dr = (DataRowView)e.Row.Item;
			table.weldLines.CurrentLineIdGid = (string)dr["gid"];
		}

		private void DgvLine_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			try
			{
				DataRow row = ((DataRowView)e.Row.Item).Row;
				if (row == null)
					return;

				table.weldLines.CurrentLineIdGid = (string)row["gid"];
				// Only plain text columns are written back here; other column types end with the
				// current gid already set.
				if (e.Column.GetType().Name != "DataGridTextColumn")
					return;

				string colName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
				object newVal = ((TextBox)e.EditingElement).Text;
				object oldVal = ((DataRowView)e.Row.Item).Row[colName];
				string keyGid = (string)row["gid"];

				row.BeginEdit();
				object newSubValue;

				// Nothing is stored unless validation passes and the text differs from the old
				// value as a string; an old value 12 with "12" typed is skipped. A false result
				// from setLineFieldValue cancels the edit and leaves the row unchanged.
				if (ValidateCell.cellValidatePieces(row, colName, table.weldLines.TableName, (string)newVal, out newSubValue) && Convert.ToString(oldVal) != (string)newVal)
				{
					e.Cancel = !table.weldLines.setLineFieldValue(keyGid, colName, newVal);
					if (!e.Cancel)
						row[colName] = newVal;
				}
				row.EndEdit();
			}
			catch
			{
				// Any failure, such as a cast on an unexpected item or editor, cancels the edit.
				e.Cancel = true;
			}
		}

		private void DgvLine_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
		{
			currentRow = null;
			if (((DataGrid)sender).CurrentItem == null)
			{
				return;
			}
			if (((DataGrid)sender).CurrentColumn == null)
			{
				return;
			}
			// Detached here and attached again by reloadDataGrid(false) at the end, so raising the
			// change does not reenter this handler; that reload rereads the table only if it is
			// empty.
			dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
			dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
			DataRow dr = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
			currentRow = dr;

			string sortMemberPath = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();
			lineChangedChangedEvent?.Invoke(table.weldLines.TableName, sortMemberPath, null);

			table.weldLines.CurrentLineIdGid = (string)dr["gid"];
			table.weldLines.weldLineChangedEx("change", table.weldLines.TableName, table.weldLines.CurrentLineIdGid);

			reloadDataGrid(false);
		}

		private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// A real click duplicates the current line with its pieces and outlets; a call
				// with null sender, as from the AddLine keypad key, inserts a new line.
				if (sender != null)
				{
					table.weldLines.duplicateLinePieceOutlets();
				}
				else
				{
					table.weldLines.insertNewLinePiece();
				}
			}
			catch (Exception ex)
			{
				log.warn(log.eApp.vListRevit, "frame weldLine.BtnAdd_MouseDown() ex:" + ex.Message);
			}
		}

		private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Throws when no row is current; the catch only logs it.
				DataRow dr = ((DataRowView)dgvLine.CurrentItem).Row;
				string gid = (string)dr["gid"];
				table.weldLines.delete(gid);
			}
			catch (Exception ex)
			{
				log.warn(log.eApp.vListRevit, "frame weldLine.BtnDelete_MouseDown() ex:" + ex.Message);
			}
		}
		private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
		{
			helpers.Zoom.to(sender);
		}

		/// <summary>
		/// Called to change the pipe type of a line.
		/// </summary>
		/// <param name="keyPad"></param>
		private void KeyPadManager_keyPressEvent(
			string actionName,
			SubCategory.eSubCategoryType eType,
			ComponentKeyPad.KeyPad keyPad,
			ref bool autoNext,
			ref bool keyHandled,
			string key = "")
		{
			// A key already handled elsewhere or one without a keypad entry is left alone;
			// autoNext is cleared before any other check.
			if (keyHandled || keyPad == null)
				return;
			autoNext = false;

			if (eType == SubCategory.eSubCategoryType.FunctionKeys && keyPad.gid == "AddLine")
			{
				dgvLine.Focus();
				BtnAdd_MouseDown(null, null);
				keyHandled = true;
				return;
			}
			else if (eType != SubCategory.eSubCategoryType.WeldPipe && eType != SubCategory.eSubCategoryType.WeldPipe)
			{
				keyHandled = false;
				return;
			}
			
			string column = "pipe_type_gid";
			DataRow row = null;

			try
			{
				row = currentRow;
			}
			catch { }

			// When no row was selected since the last reload, the line is found in the underlying
			// table by CurrentLineIdGid.
			if (row == null)
				foreach (DataRow rowtmp in ((DataView)dgvLine.ItemsSource).Table.Rows)
					if ((string)rowtmp["gid"] == table.weldLines.CurrentLineIdGid)
					{
						row = rowtmp;
						break;
					}

			if (row != null)
			{
				row.BeginEdit();
				// The keypad entry's gid is the new pipe type and its description the displayed
				// pipe name; both are written only when the type really changes, yet the key
				// counts as handled and autoNext is set either way.
				string currentType = (string)row[column];
				string keyGid = (string)row["gid"];
				string newType = keyPad.gid;
				string newName = keyPad.desc;


				if (currentType != newType)
				{
					table.weldLines.setLineFieldValue(keyGid, column, newType);
					row["pipe_name"] = newName;
					row[column] = newType;
				}

				row.EndEdit();
				keyHandled = true;
				autoNext = true;
				currentRow = row;
			}
		}

		private void cmEdit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (this.dgvLine.CurrentColumn == null)
					return;

				string colName = this.dgvLine.CurrentColumn.SortMemberPath;
				DataRow row = ((DataRowView)this.dgvLine.CurrentCell.Item).Row;

				// The bulk change wizard receives the current row, the current column's sort
				// member path and the weld lines table name.
				vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChangeInfo(
					row,
					colName, "", vListData.table.weldLines.TableName));
			}
			catch (Exception ex)
			{
				log.fatal(log.eApp.vListRevit, "cmEdit_Click error:" + ex.Message, true);
			}
		}

		private void cmMove_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (this.dgvLine.CurrentColumn == null)
					return;

				DataRow row = ((DataRowView)this.dgvLine.CurrentCell.Item).Row;

				// Opens the move-to wizard for the current row with weld lines as the source table
				// and thread lines as the target.
				vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(
					row,
					vListData.table.weldLines.TableName,
					vListData.table.threadLines.TableName,
					""));
			}
			catch (Exception ex)
			{
				log.fatal(log.eApp.vListRevit, "cmMove_Click error:" + ex.Message, true);
			}
		}
	}
}
