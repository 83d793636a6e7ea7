/*
 * Code-behind for a WPF page that shows the pieces of the current ISP drop line in a data grid and
 * lets the user edit them by typing, from keypad keys or from combo-box popups. Page_Loaded reads
 * the pieces table, binds its default view and then subscribes to data, configuration and keypad
 * events, and Page_Unloaded detaches them again. Keypad presses and combo selections share one
 * path (KeyPadManager_keyPressEvent), which writes through vListData.table.ispDropPieces.update
 * and mirrors the value into the grid row. Typed cell edits go through CellEditEnding, which
 * validates them and stores them with setLineFieldValue. After a change, the current line is
 * revalidated and the change is announced through static events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using vList.Managers;
using vList.helpers;
using BelsaVia;
using ZenbeRel;

namespace vList.frames
{
    public partial class frameISPDropPieces : Page
    {
		/// <summary>
		/// Signature of the static event raised when the selected piece or target cell changes: the
		/// table name, the column's SortMemberPath and, when known, the selected row.
		/// </summary>
		public delegate void pieceChangedEventDelegate(string table, string sortMemberPath, System.Data.DataRowView? dataRow = null);
		public static event pieceChangedEventDelegate? pieceChangedChangedEvent;
		private static System.Data.DataRowView? currentPieceOutletRow;
		/// <summary>
		/// Static handle to the grid, set in the constructor, so the value is the grid of the most
		/// recently constructed page.
		/// </summary>
		public static System.Windows.Controls.DataGrid DgvPieces;
		public static System.Data.DataRowView? CurrentPieceOutletRow { get => currentPieceOutletRow; set => currentPieceOutletRow = value; }
		/// <summary>
		/// The piece row the keypad acts on, set by selection changes, inserts and reloads; it is
		/// null when the grid has no current item.
		/// </summary>
		private System.Data.DataRow? currentRow;
		/// <summary>
		/// A single-character fraction from the Length keypad, waiting to be appended to the text
		/// when the length cell's edit ends and then cleared.
		/// </summary>
		public string fractionToAdd = "";

		public frameISPDropPieces()
		{
			this.InitializeComponent();
			DgvPieces = dgvPieces;
			// Setting null first drops any design-time context before the page makes itself the
			// binding source.
			DataContext = null; //clears the design mode data
			DataContext = this; //get data context from codebehind,
		}

		private void eventsOn()
		{
			// Detaching first means a second call doesn't subscribe each handler twice; delegate
			// removal matches on target and method, so new delegate instances still unhook the
			// ones added earlier.
			eventsOff();
			res.localizationEvent += new res.localizationEventDelegate(localize);
			dgvPieces.SelectedCellsChanged += new SelectedCellsChangedEventHandler(DgvPieces_SelectedCellsChanged);
			vListData.Lines.LineChanged += new vListData.Lines.weldLineChangedEventDelegate(Lines_LineChanged);
			vListData.Lines.updatePipePieceImage += new vListData.Lines.selectedPieceIdChangedEventDelegate(Weld_selectedPipeChangedEvent);
			configNameSpace.config_vList.configurationChangedEvent += new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
			KeyPadManager.keyPressEvent += new KeyPadManager.keyPressEventDelegate(KeyPadManager_keyPressEvent);
			vListData.ComponentKeyPad.componentKeyPadChangedEvent += new vListData.ComponentKeyPad.componentKeyPadChangedEventChangedEventDelegate(ComponentKeyPad_componentKeyPadChangedEvent);
			dgvPieces.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(DgvPieces_CellEditEnding);
			dgvPieces.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(DgvPieces_BeginningEdit);
			vListData.Update.propertyChangedEvent += new vListData.Update.propertyChangedDelegate(Update_propertyChangedEvent);
			vListData.UtilityFunctions.events += new vListData.UtilityFunctions.utilityFunctionsDelegate(UtilityFunctions_events);
		}

		private void eventsOff()
		{
			res.localizationEvent -= new res.localizationEventDelegate(localize);
			dgvPieces.SelectedCellsChanged -= new SelectedCellsChangedEventHandler(DgvPieces_SelectedCellsChanged);
			vListData.Lines.LineChanged -= new vListData.Lines.weldLineChangedEventDelegate(Lines_LineChanged);
			vListData.Lines.updatePipePieceImage -= new vListData.Lines.selectedPieceIdChangedEventDelegate(Weld_selectedPipeChangedEvent);
			configNameSpace.config_vList.configurationChangedEvent -= new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
			KeyPadManager.keyPressEvent -= new KeyPadManager.keyPressEventDelegate(KeyPadManager_keyPressEvent);
			vListData.ComponentKeyPad.componentKeyPadChangedEvent -= new vListData.ComponentKeyPad.componentKeyPadChangedEventChangedEventDelegate(ComponentKeyPad_componentKeyPadChangedEvent);
			dgvPieces.CellEditEnding -= new EventHandler<DataGridCellEditEndingEventArgs>(DgvPieces_CellEditEnding);
			dgvPieces.BeginningEdit -= new EventHandler<DataGridBeginningEditEventArgs>(DgvPieces_BeginningEdit);
			vListData.Update.propertyChangedEvent -= new vListData.Update.propertyChangedDelegate(Update_propertyChangedEvent);
			vListData.UtilityFunctions.events -= new vListData.UtilityFunctions.utilityFunctionsDelegate(UtilityFunctions_events);
		}

		private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
		{
			// Only a pipe type change on the lines table triggers revalidation; any other table or
			// column is ignored.
			if (tableName == vListData.table.ispDropLines.TableName && columnName == "pipe_type_gid") validateLine();
			
		}

		private void UtilityFunctions_events(string action)
		{
            // Bulk edits, undo and redo all change rows outside this page, so each one re-reads
            // the table and resets the selection to the first row.
            if (action == "bulkdelete" || action == "bulkchange")
            {
				// refresh the grid
				reloadDataGrid();
				return;
            }
            if (action == "undo" || action == "redo")
            {
				reloadDataGrid();
			}
        }

		private void config_vList_configurationChangedEvent(string config)
		{
			localize();
		}

		private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, vListData.SubCategory.eSubCategoryType cType)
		{
				bindControls();
		}

		private void Weld_selectedPipeChangedEvent(string pieceGid, string name)
		{
			// Only the name is shown; the piece gid is not used here.
			LineId.Text = name;
		}

		private void Lines_LineChanged(string action, string tableName, string gid)
		{
			reloadDataGrid();
		}

		private void DgvPieces_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
		{
            // Cleared first so that an empty grid leaves no stale row for the keypad to act on.
            currentRow = null;
			if (((System.Windows.Controls.DataGrid)sender).CurrentItem == null) return;
			// The handler detaches itself while it publishes the new selection, so selection
			// changes caused by the listeners don't re-enter it; it is reattached at the end.
			dgvPieces.SelectedCellsChanged -= new SelectedCellsChangedEventHandler(DgvPieces_SelectedCellsChanged);
			DataRow row = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
			currentRow = row;
			vListData.table.ispDropLines.CurrentPieceGid = (string)row["gid"];
			// Tells line listeners which line and piece are now selected, and updates the
			// CurrentPieceGid that the keypad falls back on.
			vListData.table.ispDropLines.fireEvent((string)row["line_gid"], (string)row["piece_name"]); // event
			// The current column's SortMemberPath is passed to listeners as the name of the field
			// being edited.
			var qq = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();
			pieceChangedChangedEvent?.Invoke(vListData.table.ispDropPieces.TableName, qq, (DataRowView)dgvPieces.CurrentItem);
			dgvPieces.SelectedCellsChanged += new System.Windows.Controls.SelectedCellsChangedEventHandler(DgvPieces_SelectedCellsChanged);
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			localize();
			bindControls();
			// Passing false reuses already loaded pieces and reads the table only when it is
			// empty.
			reloadDataGrid(false);
			eventsOn();
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
			// The pending edit is cancelled before the commit, so leaving the page does not store
			// a half-typed cell value.
			dgvPieces.CancelEdit();
			dgvPieces.CommitEdit();
		}

		private void reloadDataGrid(bool reset = true)
		{
			try
			{
				// With reset false the table is read only when it is empty; with reset true it is
				// always re-read.
				if (reset || vListData.table.ispDropPieces.isEmpty)
					vListData.table.ispDropPieces.read();
				if (vListData.table.ispDropPieces.isEmpty)
				{
					// A drop with no pieces hides the whole page instead of showing an empty grid.
					Visibility = Visibility.Collapsed;
					return;
				}
				Visibility = Visibility.Visible;
				dgvPieces.ItemsSource = vListData.table.ispDropPieces.dtPieces.DefaultView;
				if (reset)
				{
					// Rows[0] exists here because the empty case returned above; the first piece
					// becomes the current row and its name goes to the header.
					currentRow = vListData.table.ispDropPieces.dtPieces.Rows[0];
					Weld_selectedPipeChangedEvent((string)currentRow["gid"], (string)currentRow["piece_name"]);
					// A one-shot LayoutUpdated handler defers validation until the grid has laid
					// out the newly bound rows.
					dgvPieces.LayoutUpdated += new EventHandler(DgvPieces_LayoutUpdated);
				}
			}
			catch(Exception ex)
			{
				BelsaVia.log.warn(log.eApp.vList, "Frame thread pieces.reloadDataGrid " + ex.Message);
			}
		}

		private void DgvPieces_LayoutUpdated(object sender, EventArgs e)
		{
			// Detaching on first call makes validation run once per reload, not on every layout
			// pass.
			dgvPieces.LayoutUpdated -= new EventHandler(DgvPieces_LayoutUpdated);
			validateLine();
		}

		public void bindControls()
		{
		}

		/// <summary>
		/// The name argument is not used; every header is refreshed from the current language
		/// strings.
		/// </summary>
		public void localize(string name = "")
		{
			hdrRefNum.Header = vListData.Lines.strRefNum;
			hdrRunLength.Header = vListData.Lines.strLength;
			hdrFitting.Header = vListData.Lines.strFitting;
			hdrPipeName.Header = vListData.Lines.strPipeType;
			hdrFittingSizes.Header = vListData.Lines.strFitSizes;
			hdrDiameter.Header = vListData.Lines.strDiameter;
			hdrColorCode.Header = vListData.Lines.strColorCode;
			hdrEndPrep.Header = vListData.Lines.strEndPrep;
			hdrMakeOn.Header = vListData.Lines.strMakeOn;
			hdrNotes.Header = vListData.Lines.strNotesThread;
			// The name column is shown only when the configuration asks for all columns.
			hdrName.Visibility = configNameSpace.config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;
			hdrQty.Header = "Qty";
		}

		public void KeyPadManager_keyPressEvent(string actionName, vListData.SubCategory.eSubCategoryType eType, vListData.ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
		{
			// Keys do not auto-advance unless a case below sets autoNext to true.
			autoNext = false;
			// A key already handled by another subscriber, or a missing keypad, is left alone.
			if (keyHandled || keyPad == null) { autoNext = false; return; }

			// With no pieces in the grid the key is left unhandled for other subscribers.
			if (dgvPieces.Items.Count == 0)
			{
				keyHandled = false;
				return;
			}
			DataRow r1 = null;
			try
			{
				r1 = currentRow;
			}
			catch
			{
				//r1 may be null; that's okay
			}
			// When no row is cached, the table behind the grid is searched for the gid stored as
			// CurrentPieceGid; if nothing matches, r1 stays null and the row accesses below throw
			// into the catch.
			if (r1 == null)
			{
				//looking for current row here
				foreach(DataRow r3 in ((System.Data.DataView)dgvPieces.ItemsSource).Table.Rows)
				{
					if ((string)r3["gid"] == vListData.table.ispDropLines.CurrentPieceGid)
					{
						r1 = r3;
						break;
					}
				}
                
            }
			currentRow = r1;
			// Function keys never edit a cell; only AddPiece acts, inserting after r1, with
			// selection events suspended so the insert's own repositioning is not taken as a user
			// selection.
			if (eType == vListData.SubCategory.eSubCategoryType.FunctionKeys)
			{
				autoNext = false;
				dgvPieces.SelectedCellsChanged -= new System.Windows.Controls.SelectedCellsChangedEventHandler(DgvPieces_SelectedCellsChanged);
				if (keyPad.gid == "AddPiece")
				{
					dgvPieces.Focus();
					insertPiece(r1);
				}
				dgvPieces.SelectedCellsChanged += new System.Windows.Controls.SelectedCellsChangedEventHandler(DgvPieces_SelectedCellsChanged);
				keyHandled = true; autoNext = false;
				return;
			}

			string dbCol = "";
			string tableName = "";
			string gidWPH = "";
			// The key's description is the display value by default; cases that store an id write
			// keyPad.gid to the database and leave the description for the grid.
			string valueString = keyPad.desc;
			try
			{
				gidWPH = (string)r1["gid"];
				// Each data case writes the database first, then leaves dbCol and valueString set
				// so the shared code after the switch copies the value into the row; cases that
				// return skip that copy.
				switch (eType)
				{
					case vListData.SubCategory.eSubCategoryType.WeldPipe:
					case vListData.SubCategory.eSubCategoryType.ThreadPipe:
						throw new Exception("frame ispDropPieces KeyPadManager_keyPressEvent weld/thread pipe?");
					case vListData.SubCategory.eSubCategoryType.ISPDrop:
						dbCol = "pipe_type_gid";
						tableName = "ispDropPieces";
						// The pipe type id is stored, then dbCol is switched to pipe_name so that
						// the row shows the description.
						vListData.table.ispDropPieces.update(tableName, gidWPH, dbCol, keyPad.gid);
						dbCol = "pipe_name";
						keyHandled = true; autoNext = true;
						break;
					case vListData.SubCategory.eSubCategoryType.Color:
						dbCol = "color_name";
						tableName = "ispDropPieces";
						vListData.table.ispDropPieces.update(tableName, gidWPH, dbCol, valueString);
						keyHandled = true; autoNext = true;
						break;
					case vListData.SubCategory.eSubCategoryType.Qty:
						// Quantity keys return at once, leaving keyHandled unchanged.
						return;
					case vListData.SubCategory.eSubCategoryType.EndPrepThread:
						dbCol = "end_prep";
						tableName = "ispDropPieces";
						vListData.table.ispDropPieces.update(tableName, gidWPH, dbCol, valueString);
						keyHandled = true; autoNext = true;
						break;
					// The stored value is the key's gid (Y, N or B); the row shows its description.
					case vListData.SubCategory.eSubCategoryType.MakeOn:
						dbCol = "make_on";
						tableName = "ispDropPieces";
						vListData.table.ispDropPieces.update(tableName, gidWPH, dbCol, keyPad.gid);
						keyHandled = true; autoNext = true;
						break;
					case vListData.SubCategory.eSubCategoryType.ISPDropFitting:
						dbCol = "fitting";
						tableName = "ispDropPieces";
						// A new fitting stores its component gid and clears component_part_gid and
						// fitting_sizes, so sizes picked for the previous fitting don't carry
						// over.
						vListData.table.ispDropPieces.update(tableName, gidWPH, @"component_gid", keyPad.gid);
						r1["component_gid"] = keyPad.gid;
						vListData.table.ispDropPieces.update(tableName, gidWPH, @"component_part_gid", "");
						r1["component_part_gid"] = "";
						r1["fitting_sizes"] = "";
						keyHandled = true; autoNext = true; break;
					case vListData.SubCategory.eSubCategoryType.ThreadFittingSizes:
						dbCol = "fitting_sizes";
						tableName = "ispDropPieces";
						// Only the size part id is stored; the shared code after the switch puts
						// the key's description into fitting_sizes.
						vListData.table.ispDropPieces.update(tableName, gidWPH, @"component_part_gid", keyPad.gid);
						r1["component_part_gid"] = keyPad.gid;
						keyHandled = true; autoNext = true; break;
					case vListData.SubCategory.eSubCategoryType.ISPropDiameter:
						dbCol = "diameter_str";
						tableName = "ispDropPieces";
						// The keypad gid carries the hidden-diameter subcategory name and a dash
						// as a prefix; stripping it leaves the diameter id, which is stored as
						// both diameter_id and d1 before the fitting sizes are reset for it.
						string diaId = keyPad.gid.Replace(configNameSpace.config_vList.HiddenDiametersSubCat + "-", "");
						vListData.table.ispDropPieces.update(tableName, gidWPH, @"diameter_id", diaId);
						vListData.table.ispDropPieces.update(tableName, gidWPH, @"d1", diaId);
						vListData.table.ispDropPieces.resetFittingSizes(r1, diaId);
						r1["diameter_id"] = diaId;
						r1["d1"] = diaId;
						keyHandled = true; autoNext = true; break;
					case vListData.SubCategory.eSubCategoryType.Length:
						autoNext = false;
						valueString = keyPad.gid;
						// Only single-character fraction keys are acted on here; EndEdit on the
						// row ends that edit, and the fraction waits for CellEditEnding. Other
						// length keys return unhandled.
						if (vListData.ComponentKeyPad.oneCharFract.Contains(valueString))
						{
							//fraction keys are added to the length when the cell edit ends
                            fractionToAdd = valueString;
							r1.EndEdit();
							keyHandled = true; autoNext = true;
						}
						return;
					
					case vListData.SubCategory.eSubCategoryType.NotesThread:
						autoNext = false; keyHandled = true;
						dgvPieces.SelectedCellsChanged -= new System.Windows.Controls.SelectedCellsChangedEventHandler(DgvPieces_SelectedCellsChanged);
						// AddLine and AddPiece are the only handled keys in this category;
						// anything else is reported unhandled so that other subscribers can act on
						// it.
						if (keyPad.gid == "AddLine") { dgvPieces.Focus(); insertLine(); }
						else if (keyPad.gid == "AddPiece") { dgvPieces.Focus(); insertPiece( r1) ; }
						else keyHandled = false;
						dgvPieces.SelectedCellsChanged += new System.Windows.Controls.SelectedCellsChangedEventHandler(DgvPieces_SelectedCellsChanged);
						return;
				}
				// The value is also written to the bound row so the grid shows it at once, then
				// the whole line is validated.
				r1.BeginEdit();
				r1[dbCol] = valueString;
				r1.EndEdit();
				validateLine();
			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal( BelsaVia.log.eApp.vList, "frame thread KeyPadManager_keyPressEvent " + ex.Message);

			}
		}

		private void validateLine()
        {
			// Validation uses the current line id from the lines table, not the line of any
			// particular row.
			vListData.Validate.validateISPLine(vListData.table.ispDropLines.CurrentLineIdGid);
		}

		private void insertLine()
		{
			vListData.table.ispDropLines.insertNewLinePiece();
		}

		private void insertPiece(DataRow r1)
		{
			try
			{
				// A null row is logged, not inserted, since insert needs a row to position the new
				// piece after.
				if (r1 != null)
					insert(r1);
				else
					BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "thread pieces insertPiece r1 is null");
			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "thread pieces insertPiece ex:" + ex.Message);
			}
		}

		private void insert(DataRow r1)
		{
			// insert returns the new piece's gid; the reload that follows re-reads the table and
			// rebinds the grid, so the row is then found again by that gid.
			var gid = vListData.table.ispDropPieces.insert(r1);
			var desiredCell = "length_str";
			reloadDataGrid();
			int i = 0;
			DataView? v = (DataView)dgvPieces.ItemsSource;
			// The row's index in dtPieces.Rows is reused as its index in the bound view to set
			// CurrentItem.
			foreach (DataRow r in vListData.table.ispDropPieces.dtPieces.Rows)
			{
				if ((string) r["gid"] == gid)
				{
					currentRow = r;
					dgvPieces.CurrentItem = v[i];
					break;
				}
				i++;
			}
			// The grid is scrolled to the new piece's length cell, and listeners are told that
			// length_str is the cell to edit.
			DataGridViewUtils.PositionTo(dgvPieces, gid, desiredCell);
			pieceChangedChangedEvent?.Invoke(vListData.table.ispDropPieces.TableName, desiredCell);
        }

		internal DataRow? findRecordInDataView(string typ, string pieceGid)
		{
			DataRow? r1 = null;
			try
			{
				foreach (DataRow r2 in ((DataView)dgvPieces.ItemsSource).Table.Rows)
				{
					// There is no break, so when several rows match, the last one is returned.
					if ((string)r2["piece_type"] == typ && (string)r2["weld_piece_gid"] == pieceGid)
					{
						r1 = r2;
					}
				}
			}
			catch (Exception ex)
			{
				BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "findHeader read error:" + ex.Message);
				return null;
			}
			return r1;
		}

		private void DgvPieces_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
		{
			//need this so bulkchange window can correctly modify pieces because it
			//uses incresed LayoutRef (causes piece not to move; so this resets that)
			CurrentPieceOutletRow = (DataRowView)e.Row.Item;
			Weld_selectedPipeChangedEvent((string)CurrentPieceOutletRow["gid"], (string)CurrentPieceOutletRow["piece_name"]);
		}

		private void DgvPieces_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			try
			{
				DataRow r = ((DataRowView)e.Row.Item).Row;
				if (r == null) { return; }
				var editElem = e.EditingElement;
				// Only text columns are processed; template and combo columns return without any
				// change.
				if (e.Column.GetType().Name != "DataGridTextColumn") return;
				var cl = e.Column as DataGridTextColumn;
				var col = (cl.Binding as Binding).Path.Path;
                // Any pending fraction from the Length keypad is appended to the typed text and
                // then cleared, whether or not the edit is stored; for example text 10 with
                // fraction f gives 10f.
                var valueAfterEdit = ((TextBox)e.EditingElement).Text + fractionToAdd;
                fractionToAdd = "";
                // The row's value before the edit, used to skip writes when nothing changed.
                object valueToVerify = ((DataRowView)e.Row.Item).Row[col];
                r.BeginEdit();
				string gid = (string)r["gid"];

                // The cell validator turns the text into the typed value to store; if it rejects
                // the text, nothing is written but the row edit still ends.
                if (vListData.ValidateCell.cellValidatePieces(r, col, vListData.table.ispDropPieces.TableName, valueAfterEdit, out object newValue))
                {
                    // Length columns are written even when the text is unchanged; other columns
                    // only when it differs.
                    if (valueToVerify?.ToString() != valueAfterEdit || col.Contains("length"))
                    {
                        // The line is revalidated and listeners told only when setLineFieldValue
                        // reports that it stored the value.
                        if (vListData.table.ispDropPieces.setLineFieldValue(r, col, newValue))
						{ 
							validateLine();
							vListData.table.ispDropLines.fireEvent((string)r["line_gid"], (string)r["piece_name"]); // event
						}
                    }
                }
                r.EndEdit();
			}

			catch
			{
				// Any failure while processing the edit cancels it, so the cell goes back to its
				// previous value.
				e.Cancel = true;
			}
		}

		private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				System.Data.DataRow r1 = ((System.Data.DataRowView)this.dgvPieces.CurrentItem).Row;
				// The current row is duplicated; the grid is reloaded afterwards even if the
				// duplication failed.
				vListData.table.ispDropPieces.duplicate(r1);
			}
			catch (Exception ex)
			{

				log.warn(log.eApp.vList, "frame ispDropPieces.BtnAdd_MouseDown() ex:" + ex.Message);
			}
			reloadDataGrid();
		}

		private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				DataRow r1 = ((DataRowView)this.dgvPieces.CurrentItem).Row;
				// The current row is deleted, then the grid is reloaded, which selects the first
				// remaining piece or hides the page when none are left.
				vListData.table.ispDropPieces.delete(r1);
            }
			catch (Exception ex)
			{

				log.warn(log.eApp.vList, "frame ispDropPieces.BtnDelete_MouseDown() ex:" + ex.Message);
			}
			reloadDataGrid();
		}

		private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
		{
			helpers.Zoom.to(sender);
		}

		private void popupOpen(object sender, DataGrid dataGrid)
		{
			try
			{
				vListData.SubCategory.eSubCategoryType t;
				// The combo's Name is the column it edits, which picks the keypad subcategory
				// whose dropdown list fills the popup grid.
				switch (((ControlLib.GridComboBox)sender).Name)
				{
					case "diameter_str":
						t = vListData.SubCategory.eSubCategoryType.ISPropDiameter;
						break;
					case "end_prep":
						t = vListData.SubCategory.eSubCategoryType.EndPrepThread;
						break;
					case "color_name":
						t = vListData.SubCategory.eSubCategoryType.Color;
						break;
					case "fitting":
						t = vListData.SubCategory.eSubCategoryType.ISPDropFitting;
						break;
					case "fitting_sizes":
						t = vListData.SubCategory.eSubCategoryType.ThreadFittingSizes;
						break;
					case "make_on":
						t = vListData.SubCategory.eSubCategoryType.MakeOn;
						break;
					case "pipe_name":
						t = vListData.SubCategory.eSubCategoryType.ISPDrop;
						break;
					default:
						throw new Exception("thread pieces popup open ");
				}
				// If the subcategory has no keys or an empty dropdown list, the popup grid keeps
				// its current items.
				if (vListData.table.componentKeyPad.dAll[t].Count == 0) { return; }
				if (vListData.table.componentKeyPad.dAll[t]["dropdown"].dropDown.Count == 0) { return; }
				dataGrid.ItemsSource = vListData.table.componentKeyPad.dAll[t]["dropdown"].dropDown;
			}
			catch(Exception ex)
			{
				log.warn(log.eApp.vList, "frame thread pieces popupOpen() ex:" + ex.Message);
			}
		}

		private void popupValueChanged(object sender)
		{
			// Combo selections are ignored while no project is open.
			if (fileManager.projectIsOpen == false) return;
			ControlLib.GridComboBox? comboBox = (ControlLib.GridComboBox)sender;
            // The selection is a key/value pair whose key finds the keypad entry in the same
            // subcategory map that popupOpen uses.
            string key = ((KeyValuePair<string, string>)comboBox.selection).Key;
            vListData.SubCategory.eSubCategoryType t;
            switch (((ControlLib.GridComboBox)comboBox).Name)
            {
				case "diameter_str":
					t = vListData.SubCategory.eSubCategoryType.ISPropDiameter;
					break;
				case "end_prep":
					t = vListData.SubCategory.eSubCategoryType.EndPrepThread;
					break;
				case "color_name":
					t = vListData.SubCategory.eSubCategoryType.Color;
					break;
				case "fitting":
					t = vListData.SubCategory.eSubCategoryType.ISPDropFitting;
					break;
				case "fitting_sizes":
					t = vListData.SubCategory.eSubCategoryType.ThreadFittingSizes;
					break;
				case "make_on":
					t = vListData.SubCategory.eSubCategoryType.MakeOn;
					break;
				case "pipe_name":
					t = vListData.SubCategory.eSubCategoryType.ISPDrop;
					break;
				default:
					throw new Exception("ispDropPieces valueChanged");
            }
            var kp = vListData.table.componentKeyPad.dAll[t][key];
            bool ah = false; bool kh = false;
            // The chosen entry goes through the keypad path with fresh flags, so a combo choice is
            // stored exactly as the matching keypad key would be.
            KeyPadManager_keyPressEvent("combo", kp.scType, kp, ref ah, ref kh);
        }

		private void cmEdit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (dgvPieces.CurrentColumn == null) { return; }
				string col = dgvPieces.CurrentColumn.SortMemberPath;
				DataRow r1 = ((DataRowView)this.dgvPieces.CurrentCell.Item).Row;
				// The bulk-change page gets the current cell's row and column so it can apply that
				// column's value across pieces.
				vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo(r1, col, "", vListData.table.ispDropPieces.TableName));
			}
			catch (Exception ex)
			{
				log.fatal(log.eApp.vList, "cmEdit_Click error:" + ex.Message);
			}
		}
		private void cmMove_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (dgvPieces.CurrentColumn == null) { return; }
				DataRow r1 = ((DataRowView)this.dgvPieces.CurrentCell.Item).Row;
				// The move page gets the current piece row, its table and the thread lines table
				// name.
				vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(r1, vListData.table.ispDropPieces.TableName, 
					vListData.table.threadLines.TableName));
			}
			catch (Exception ex)
			{
				log.fatal(log.eApp.vList, "cmMove_Click error:" + ex.Message);
			}
		}
    }
}
