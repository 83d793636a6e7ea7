/*
 * Shows the pieces of the current ISP drop line in an editable WPF grid and keeps them in step
 * with the shared `table.ispDropPieces` data. On load the page fills the grid and then subscribes
 * to static application events. Those events reload the grid, re-localize the headers or show the
 * selected piece's name. Keypad presses and dropdown choices both go through
 * `KeyPadManager_keyPressEvent`, which writes the chosen value to the table and the row and then
 * re-validates the line. Typed cell edits are validated and saved in `DgvPieces_CellEditEnding`.
 * Selecting a cell publishes the piece through `table.ispDropLines.fireEvent` and
 * `pieceChangedChangedEvent`.
 */
using ControlLib;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using vList.helpers;
using vList.Managers;
using vListData;
using vListWizard;
using static vList.Managers.KeyPadManager;
using static vListData.ComponentKeyPad;
using static vList.frames.frameISPDropPieces;
using static vListData.Lines;
using static vListData.SubCategory;
using static vListData.Update;
using static vListData.UtilityFunctions;
using static vListWizard.vWizard;
using static vListData.BulkChange;
using static BelsaVia.DataGridViewUtils;
using static vListData.MoveTo;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace vList.frames {
    /// <summary>
    /// Interaction logic for frameISPDropPieces.xaml
    /// </summary>
    public partial class frameISPDropPieces : Page {
        #region var
        /// <summary>
        /// Signature of `pieceChangedChangedEvent`. `dataRow` is the selected row when raised from
        /// a selection change, and null when raised after an insert.
        /// </summary>
        public delegate void pieceChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);
        /// <summary>
        /// Static, so subscribers hear from any instance of the page; it carries the pieces table
        /// name and the sort member path of the column in focus.
        /// </summary>
        public static event pieceChangedEventDelegate pieceChangedChangedEvent;
        /// <summary>
        /// Row that keypad edits apply to. A selection change, a resetting reload, an insert or the
        /// keypad handler's gid lookup sets it.
        /// </summary>
        System.Data.DataRow currentRow;

        /// <summary>
        /// Set whenever a grid cell starts editing; static, so it holds the last edited row across
        /// instances.
        /// </summary>
        public static DataRowView CurrentPieceOutletRow {
            get; set;
        }
        #endregion

        /// <summary>
        /// One-character fraction chosen on the Length keypad, appended to the text of the next
        /// committed text cell and then cleared.
        /// </summary>
        public string fractionToAdd = "";
        public frameISPDropPieces() {
            InitializeComponent();
            DgvPieces = dgvPieces;
            DataContext = null;
            DataContext = this;
        }
        /// <summary>
        /// Static handle to the grid of the most recently constructed page.
        /// </summary>
        public static DataGrid DgvPieces;

        #region event
        /// <summary>
        /// Calls `eventsOff` first, so calling this twice never attaches a handler twice; the
        /// static event subscriptions hold the page until `eventsOff` runs.
        /// </summary>
        void eventsOn() {
            eventsOff();
            res.localizationEvent += localize;
            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
            Lines.LineChanged += Lines_LineChanged;
            Lines.updatePipePieceImage += Weld_selectedPipeChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;
            ComponentKeyPad.componentKeyPadChangedEvent += ComponentKeyPad_componentKeyPadChangedEvent;
            dgvPieces.CellEditEnding += DgvPieces_CellEditEnding;
            dgvPieces.BeginningEdit += DgvPieces_BeginningEdit;
            Update.propertyChangedEvent += Update_propertyChangedEvent;
            UtilityFunctions.events += UtilityFunctions_events;
        }

        /// <summary>
        /// Removing a handler that is not attached has no effect in C#, so this can run before any
        /// subscription exists.
        /// </summary>
        void eventsOff() {
            res.localizationEvent -= localize;
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
            Lines.LineChanged -= Lines_LineChanged;
            Lines.updatePipePieceImage -= Weld_selectedPipeChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;
            ComponentKeyPad.componentKeyPadChangedEvent -= ComponentKeyPad_componentKeyPadChangedEvent;
            dgvPieces.CellEditEnding -= DgvPieces_CellEditEnding;
            dgvPieces.BeginningEdit -= DgvPieces_BeginningEdit;
            Update.propertyChangedEvent -= Update_propertyChangedEvent;
            UtilityFunctions.events -= UtilityFunctions_events;
        }

        /// <summary>
        /// Only a change to `pipe_type_gid` on the drop lines table re-validates; all other
        /// property changes are ignored.
        /// </summary>
        private void Update_propertyChangedEvent(string tableName, string columnName, object newValue) {
            if (tableName == table.ispDropLines.TableName && columnName == "pipe_type_gid") {
                validateLine();
            }
        }

        /// <summary>
        /// All four actions lead to the same resetting reload, which re-reads the table and makes
        /// the first row current.
        /// </summary>
        void UtilityFunctions_events(string action) {
            if (action == "bulkdelete" || action == "bulkchange") {
                reloadDataGrid();
            } else if (action == "undo" || action == "redo") {
                reloadDataGrid();
            }
        }

        /// <summary>
        /// Re-localizing also re-applies `hdrName` visibility, which depends on the
        /// `showAllColumns` configuration.
        /// </summary>
        void config_vList_configurationChangedEvent(string config) {
            localize();
        }

        void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, eSubCategoryType cType) {
            bindControls();
        }

        /// <summary>
        /// Only the name is shown; the piece gid argument plays no part here.
        /// </summary>
        void Weld_selectedPipeChangedEvent(string pieceGid, string name) {
            LineId.Text = name;
        }
        /// <summary>
        /// Any line change, whatever the action, table or gid, re-reads the pieces and resets the
        /// current row.
        /// </summary>
        private void Lines_LineChanged(string action, string tableName, string gid) {
            reloadDataGrid();

        }

        /// <summary>
        /// `currentRow` is cleared first, so when nothing is current the keypad handler falls back
        /// to the gid lookup.
        /// </summary>
        void DgvPieces_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e) {
            currentRow = null;
            if (((DataGrid)sender).CurrentItem == null) {
                return;
            }
            // The handler detaches itself while it sets the shared piece gid and raises events, so
            // a selection change made by a subscriber does not re-enter it.
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
            var row = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
            currentRow = row;
            table.ispDropLines.CurrentPieceGid = row["gid"] + "";
            table.ispDropLines.fireEvent(row["line_gid"] + "", row["piece_name"] + "");
            string sortMemberPath = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();
            // Subscribers get the sort member path of the clicked column, so they can tell which
            // field the user is on.
            pieceChangedChangedEvent?.Invoke(table.ispDropPieces.TableName, sortMemberPath, (DataRowView)dgvPieces.CurrentItem);
            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
        }
        #endregion

        #region action
        /// <summary>
        /// Reloads without reset, so the table is read only if it is still empty and no row is made
        /// current. Events are attached last, so nothing during this first fill reaches the
        /// handlers.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
            bindControls();
            reloadDataGrid(false);
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            // Detaching first removes `DgvPieces_CellEditEnding`, so cancelling a pending edit
            // here saves nothing to the table.
            eventsOff();
            dgvPieces.CancelEdit();
            dgvPieces.CommitEdit();
        }

        /// <summary>
        /// With `reset` true the table is always re-read; with false it is read only when empty. If
        /// it is still empty the whole page collapses. Any exception is logged as a warning and the
        /// grid keeps its old state.
        /// </summary>
        private void reloadDataGrid(bool reset = true) {
            try {
                if (reset || table.ispDropPieces.isEmpty) {
                    table.ispDropPieces.read();
                }
                if (table.ispDropPieces.isEmpty) {
                    Visibility = Visibility.Collapsed;
                    return;
                }
                Visibility = Visibility.Visible;
                dgvPieces.ItemsSource = table.ispDropPieces.dtPieces.DefaultView;

                if (reset) {
                    // This is the first row of the DataTable, not of the sorted view the grid
                    // shows.
                    currentRow = table.ispDropPieces.dtPieces.Rows[0];
                    Weld_selectedPipeChangedEvent(currentRow["gid"] + "", currentRow["piece_name"] + "");
                    // Validation is put off to the grid's next layout pass, after the new items
                    // are shown.
                    dgvPieces.LayoutUpdated += DgvPieces_LayoutUpdated;
                }

            } catch (Exception ex) {
                log.warn(log.eApp.frame, "Frame thread pieces.reloadDataGrid " + ex.Message);
            }
        }

        private void DgvPieces_LayoutUpdated(object sender, EventArgs e) {
            // Detaches itself at once, so each resetting reload validates exactly one time.
            dgvPieces.LayoutUpdated -= DgvPieces_LayoutUpdated;
            validateLine();
        }

        public void bindControls() {
        }

        /// <summary>
        /// Headers come from the statically imported localized strings; `hdrQty` is a literal and
        /// does not change with localization.
        /// </summary>
        public void localize(string name = "") {
            hdrRefNum.Header = strRefNum;
            hdrRunLength.Header = strLength;
            hdrFitting.Header = strFitting;
            hdrPipeName.Header = strPipeType;
            hdrFittingSizes.Header = strFitSizes;
            hdrDiameter.Header = strDiameter;
            hdrColorCode.Header = strColorCode;
            hdrEndPrep.Header = strEndPrep;
            hdrMakeOn.Header = strMakeOn;
            hdrNotes.Header = strNotesThread;
            hdrName.Visibility = configNameSpace.config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;
            hdrQty.Header = "Qty";
        }

        /// <summary>
        /// Central handler for keypad keys and, through `popupValueChanged`, dropdown choices. It
        /// skips keys already handled or without a keypad, and leaves the key unhandled when the
        /// grid is empty. Function keys are dealt with before any row check. Each value case
        /// updates the table and sets `columnName`; the shared step after the switch then writes
        /// `translatedString` into that row column and re-validates. Exceptions are logged as
        /// fatal.
        /// </summary>
        public void KeyPadManager_keyPressEvent(string actionName, eSubCategoryType eType, KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "") {
            autoNext = false;
            if (keyHandled || keyPad == null) {
                return;
            }
            if (dgvPieces.Items.Count == 0) {
                keyHandled = false;
                return;
            }

            DataRow r1 = null;
            try {
                r1 = currentRow;

            } catch {

            }
            // Falls back to the row whose gid text equals the shared `CurrentPieceGid`; if none
            // matches, `r1` stays null.
            if (r1 == null) {
                foreach (DataRow r in ((DataView)dgvPieces.ItemsSource).Table.Rows) {
                    if (r["gid"] + "" == table.ispDropLines.CurrentPieceGid) {
                        r1 = r;
                        break;
                    }
                }
            }
            currentRow = r1;

            // The selection handler is detached while the new piece is inserted, so the grid
            // changes made by the insert do not republish a selection.
            if (eType == eSubCategoryType.FunctionKeys) {
                autoNext = false;
                dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
                if (keyPad.gid == "AddPiece") {
                    dgvPieces.Focus();
                    insertPiece(r1);
                }
                dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
                keyHandled = true;
                autoNext = false;
                return;
            }

            // Without a current row there is no piece to edit, so the key is left unhandled.
            if (r1 == null) {
                return;
            }
            // `translatedString` starts as the key's description, and that is what the shared step
            // writes unless a case replaces it.
            string columnName = "", tableName = "", targetGid = r1["gid"] + "", translatedString = keyPad.desc;
            try {
                switch (eType) {
                    case eSubCategoryType.WeldPipe:
                    case eSubCategoryType.ThreadPipe:
                        // Weld and thread pipe keys do not belong to this grid; the throw is
                        // caught below and logged as fatal.
                        throw new Exception("frame ispDropPieces KeyPadManager_keyPressEvent weld/thread pipe?");

                    // For a key with gid G and description D, the table stores G in
                    // `pipe_type_gid` and the row's `pipe_name` shows D. `translatedString` then
                    // becomes G, so the shared step writes G into the row's `pipe_type_gid`.
                    case eSubCategoryType.ISPDrop:
                        columnName = "pipe_type_gid";
                        tableName = "ispDropPieces";
                        table.ispDropPieces.update(tableName, targetGid, columnName, keyPad.gid);
                        r1["pipe_name"] = translatedString;
                        translatedString = keyPad.gid;
                        keyHandled = true;
                        autoNext = true;
                        break;

                    // Color stores the description text itself, both in the table and, through the
                    // shared step, in the row.
                    case eSubCategoryType.Color:
                        columnName = "color_name";
                        tableName = "ispDropPieces";
                        table.ispDropPieces.update(tableName, targetGid, columnName, translatedString);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case eSubCategoryType.Qty:
                        // Quantity keys change nothing and leave `keyHandled` false.
                        return;

                    // Like color, end prep stores the key's description rather than its gid.
                    case eSubCategoryType.EndPrepThread:
                        columnName = "end_prep";
                        tableName = "ispDropPieces";
                        table.ispDropPieces.update(tableName, targetGid, columnName, translatedString);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case eSubCategoryType.MakeOn:
                        columnName = "make_on";
                        tableName = "ispDropPieces";
                        // The stored value is the key's gid (Y, N or B); the row shows its
                        // description.
                        table.ispDropPieces.update(tableName, targetGid, columnName, keyPad.gid);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    // A new fitting clears the component part in the table and the row, and blanks
                    // the row's fitting sizes, so no size from the old fitting remains. The shared
                    // step then writes the description into `fitting`.
                    case eSubCategoryType.ISPDropFitting:
                        columnName = "fitting";
                        tableName = "ispDropPieces";
                        table.ispDropPieces.update(tableName, targetGid, "component_gid", keyPad.gid); //invisible
                        r1["component_gid"] = keyPad.gid;
                        table.ispDropPieces.update(tableName, targetGid, "component_part_gid", ""); //invisible
                        r1["component_part_gid"] = "";
                        r1["fitting_sizes"] = "";
                        keyHandled = true;
                        autoNext = true;
                        break;

                    // The size's gid goes to the hidden `component_part_gid`; the shared step puts
                    // its description into `fitting_sizes`.
                    case eSubCategoryType.ThreadFittingSizes:
                        columnName = "fitting_sizes";
                        tableName = "ispDropPieces";
                        table.ispDropPieces.update(tableName, targetGid, "component_part_gid", keyPad.gid); //invisible
                        r1["component_part_gid"] = keyPad.gid;
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case eSubCategoryType.ISPropDiameter:
                        columnName = "diameter_str";
                        tableName = "ispDropPieces";
                        // Strips the hidden-diameter subcategory prefix: if that setting were "S",
                        // a gid "S-12" gives id "12". The same id fills both `diameter_id` and
                        // `d1`, and fitting sizes are reset for it.
                        string id = keyPad.gid.Replace(configNameSpace.config_vList.HiddenDiametersSubCat + "-", "");
                        table.ispDropPieces.update(tableName, targetGid, "diameter_id", id); //invisible
                        table.ispDropPieces.update(tableName, targetGid, "d1", id); //invisible
                        table.ispDropPieces.resetFittingSizes(r1, id);
                        r1["diameter_id"] = id;
                        r1["d1"] = id;
                        keyHandled = true;
                        autoNext = true;
                        break;

                    // Length keys never write the cell; only a one-character fraction is
                    // remembered and later appended by `DgvPieces_CellEditEnding`. The return
                    // skips the shared write and validation.
                    case eSubCategoryType.Length:
                        autoNext = false;
                        translatedString = keyPad.gid;
                        if (ComponentKeyPad.oneCharFract.Contains(translatedString)) {
                            fractionToAdd = translatedString;
                            r1.EndEdit();
                            keyHandled = true;
                            autoNext = true;
                        }
                        return;

                    // Notes keys only act as AddLine or AddPiece; any other notes key is handed
                    // back unhandled.
                    case eSubCategoryType.NotesThread:
                        autoNext = false;
                        keyHandled = true;
                        dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
                        if (keyPad.gid == "AddLine") {
                            dgvPieces.Focus();
                            insertLine();

                        } else if (keyPad.gid == "AddPiece") {
                            dgvPieces.Focus();
                            insertPiece(r1);
                            
                        } else {
                            keyHandled = false;
                        }
                        dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
                        return;
                }
                // Shared step for the value cases above; they run it after their table updates,
                // and validation then reflects the new row values.
                r1.BeginEdit();
                r1[columnName] = translatedString;
                r1.EndEdit();
                validateLine();

            } catch (Exception ex) {
                log.fatal(log.eApp.frame, "frame thread KeyPadManager_keyPressEvent " + ex.Message, true);
            }
        }

        /// <summary>
        /// Validates the line that `table.ispDropLines` marks as current, which may differ from the
        /// edited piece's `line_gid`.
        /// </summary>
        private void validateLine() {
            Validate.validateISPLine(table.ispDropLines.CurrentLineIdGid, true);
        }

        void insertLine() {
            table.ispDropLines.insertNewLinePiece();

        }
        /// <summary>
        /// A piece is always inserted relative to an existing row; without one, the call is only
        /// logged.
        /// </summary>
        void insertPiece(DataRow r1) {
            try {

                if (r1 != null) {
                    insert(r1);
                } else {
                    log.fatal(log.eApp.frame, "thread pieces insertPiece r1 is null", true);
                }

            } catch (Exception ex) {
                log.fatal(log.eApp.frame, "thread pieces insertPiece ex:" + ex.Message, true);
            }
        }
        /// <summary>
        /// The table insert returns the new gid, and the resetting reload then re-reads the table.
        /// The new row's index in `dtPieces.Rows` is used as the index into the grid's DataView.
        /// Focus then moves to the new row's length column, and the change event is raised without
        /// a row.
        /// </summary>
        void insert(DataRow r1) {
            string gid = table.ispDropPieces.insert(r1);
            string focusCol = "length_str";
            reloadDataGrid();

            int i = 0;
            DataView currentView = (DataView)dgvPieces.ItemsSource;
            foreach (DataRow r in table.ispDropPieces.dtPieces.Rows) {
                if (r["gid"].ToString() == gid) {
                    currentRow = r;
                    dgvPieces.CurrentItem = currentView[i];
                    break;
                }
                i++;
            }
            DataGridViewUtils.PositionTo(dgvPieces, gid, focusCol);
            pieceChangedChangedEvent?.Invoke(table.ispDropPieces.TableName, focusCol);
        }

        /// <summary>
        /// Scans every row without stopping, so when several rows match the type and piece gid, the
        /// last one is returned; it returns null on no match or on error.
        /// </summary>
        internal DataRow findRecordInDataView(string typ, string pieceGid) {
            DataRow found = null;
            try {
                foreach (DataRow dr in ((DataView)dgvPieces.ItemsSource).Table.Rows) {
                    if (dr["piece_type"].ToString() == typ && dr["weld_piece_gid"].ToString() == pieceGid) {
                        found = dr;
                    }
                }

            } catch (Exception ex) {
                log.fatal(log.eApp.frame, "findHeader read error:" + ex.Message, true);
                return null;
            }
            return found;
        }


        /// <summary>
        /// Records the row being edited and shows its piece name.
        /// </summary>
        private void DgvPieces_BeginningEdit(object sender, DataGridBeginningEditEventArgs e) {
            CurrentPieceOutletRow = (DataRowView)e.Row.Item;
            Weld_selectedPipeChangedEvent(CurrentPieceOutletRow["gid"] + "", CurrentPieceOutletRow["piece_name"] + "");
        }

        /// <summary>
        /// Only text columns are handled, and the column's binding path names the field. The typed
        /// text plus any pending fraction is validated; if the value changed, or the field is a
        /// length, it is saved. A successful save re-validates the line and announces it. Any
        /// exception cancels the edit.
        /// </summary>
        private void DgvPieces_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
            try {
                DataRow r1 = ((DataRowView)e.Row.Item).Row;
                if (r1 == null) {
                    return;
                }

                object editingElement = e.EditingElement;
                if (e.Column.GetType().Name != "DataGridTextColumn") {
                    return;
                }
                string headerValue = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

                // If "12" is typed while `fractionToAdd` holds fraction F, the value checked is
                // "12F"; the fraction is then cleared, so it applies to one edit only.
                object value = ((TextBox)e.EditingElement).Text + fractionToAdd;
                var cellValue = ((DataRowView)e.Row.Item).Row[headerValue];
                fractionToAdd = "";
                r1.BeginEdit();

                string pieceGid = r1["gid"] + "";
                object newValue;
                // `cellValidatePieces` may rewrite the value into `newValue`; the test below
                // compares the raw typed text, but `newValue` is what gets saved.
                if (ValidateCell.cellValidatePieces(r1, headerValue, table.ispDropPieces.TableName, value + "", out newValue)) {
                    // Length fields are always saved, even when unchanged.
                    if (Convert.ToString(cellValue) != (string)value || headerValue.Contains("length")) {
                        if (table.ispDropPieces.setLineFieldValue(r1, headerValue, newValue)) {
                            validateLine();
                            table.ispDropLines.fireEvent(r1["line_gid"] + "", r1["piece_name"] + "");
                        }
                    }
                }
                r1.EndEdit();

            } catch {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Duplicates the current row; the grid reloads even when there is no current row and the
        /// duplicate fails.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                DataRow r1 = ((DataRowView)(dgvPieces.CurrentItem)).Row;
                table.ispDropPieces.duplicate(r1);
            } catch (Exception ex) {
                log.warn(log.eApp.frame, "frame ispDropPieces.BtnAdd_MouseDown() ex:" + ex.Message);
            }
            reloadDataGrid();
        }

        /// <summary>
        /// Deletes the current row; as with add, the reload runs whether or not the delete
        /// succeeded.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            try {
                DataRow r1 = ((DataRowView)(dgvPieces.CurrentItem)).Row;
                table.ispDropPieces.delete(r1);

            } catch (Exception ex) {
                log.warn(log.eApp.frame, "frame ispDropPieces.BtnDelete_MouseDown() ex:" + ex.Message);
            }
            reloadDataGrid();
        }

        private void BtnLoc_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            Zoom.to(sender);
        }



        /// <summary>
        /// Maps the combo's name to a keypad subcategory and fills the dropdown grid with that
        /// subcategory's "dropdown" list. An empty subcategory or list leaves the grid's source as
        /// it was. An unknown name throws and is logged as a warning.
        /// </summary>
        void popupOpen(object sender, DataGrid dataGrid) {
            try {

                eSubCategoryType eType;
                switch (((GridComboBox)sender).Name) {
                    case "diameter_str":
                        eType = eSubCategoryType.ISPropDiameter;
                        break;

                    case "end_prep":
                        eType = eSubCategoryType.EndPrepThread;
                        break;

                    case "color_name":
                        eType = eSubCategoryType.Color;
                        break;

                    case "fitting":
                        eType = eSubCategoryType.ISPDropFitting;
                        break;

                    case "fitting_sizes":
                        eType = eSubCategoryType.ThreadFittingSizes;
                        break;

                    case "make_on":
                        eType = eSubCategoryType.MakeOn;
                        break;

                    case "pipe_name":
                        eType = eSubCategoryType.ISPDrop;
                        break;

                    default:
                        throw new Exception("thread pieces popup open ");
                }

                if (table.componentKeyPad.dAll[eType].Count == 0) { return; }
                if (table.componentKeyPad.dAll[eType]["dropdown"].dropDown.Count == 0) { return; }
                dataGrid.ItemsSource = table.componentKeyPad.dAll[eType]["dropdown"].dropDown;

            } catch (Exception ex) {
                log.warn(log.eApp.frame, "frame thread pieces popupOpen() ex:" + ex.Message);

            }
        }
        /// <summary>
        /// Turns a dropdown choice into a keypad press: the selected key gid, looked up in the
        /// subcategory chosen by the combo name, gives the keypad passed to the handler. Nothing
        /// happens while no project is open.
        /// </summary>
        void popupValueChanged(object sender) {
            if (!fileManager.projectIsOpen) { return; }
            var gridCombo = (GridComboBox)sender;
            string keyGid = gridCombo.selection.Key + "";
            ComponentKeyPad.KeyPad keyPad;
            eSubCategoryType x;
            switch (gridCombo.Name) {
                case "diameter_str":
                    x = eSubCategoryType.ISPropDiameter;
                    break;

                case "end_prep":
                    x = eSubCategoryType.EndPrepThread;
                    break;

                case "color_name":
                    x = eSubCategoryType.Color;
                    break;

                case "fitting":
                    x = eSubCategoryType.ISPDropFitting;
                    break;

                case "fitting_sizes":
                    x = eSubCategoryType.ThreadFittingSizes;
                    break;

                case "make_on":
                    x = eSubCategoryType.MakeOn;
                    break;

                case "pipe_name":
                    x = eSubCategoryType.ISPDrop;
                    break;

                default:
                    throw new Exception("ispDropPieces valueChanged");
            }
            keyPad = table.componentKeyPad.dAll[x][keyGid];
            bool autoNext = false, keyHandled = false;
            // The type passed is the keypad's own `scType`; `x` only picks the dictionary to look
            // in. Fresh flags are used, so no earlier key state carries over.
            KeyPadManager_keyPressEvent("combo", keyPad.scType, keyPad, ref autoNext, ref keyHandled);
        }


        /// <summary>
        /// Opens the bulk change wizard page for the current cell's row and the current column's
        /// sort member path.
        /// </summary>
        private void cmEdit_Click(object sender, RoutedEventArgs e) {
            try {
                if (dgvPieces.CurrentColumn == null) { return; }
                string headerName = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r1 = ((DataRowView)(dgvPieces.CurrentCell.Item)).Row;
                goToPage(eWizardPage.p62_BulkChange, true, new BulkChangeInfo(r1, headerName, "", table.ispDropPieces.TableName));

            } catch (Exception ex) {
                log.fatal(log.eApp.frame, "cmEdit_Click error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Opens the move wizard page with the current row, naming the pieces table as source and
        /// the thread lines table as target.
        /// </summary>
        private void cmMove_Click(object sender, RoutedEventArgs e) {
            try {
                if (dgvPieces.CurrentColumn == null) { return; }
                DataRow r1 = ((DataRowView)(dgvPieces.CurrentCell.Item)).Row;
                goToPage(eWizardPage.p63_MoveTo, true, new MoveToInfo(r1, table.ispDropPieces.TableName, table.threadLines.TableName));

            } catch (Exception ex) {
                log.fatal(log.eApp.frame, "cmMove_Click error:" + ex.Message, true);
            }

        }
        #endregion
    }
}
