/*
 * Shows the weld pieces and outlets of the current line in a data grid and turns keypad presses,
 * button clicks, combo picks and typed cells into saved field changes on table.weldOutlet.
 * Page_Loaded sets the headers, fills the grid and then subscribes to line, configuration, keypad,
 * utility and component events, and Page_Unloaded unsubscribes them. Keypad keys, the add buttons
 * and combo picks all go through KeyPadManager_keyPressEvent, while typed text cells go through
 * DgvPieces_CellEditEnding. Both write the change, mirror it in the grid row and revalidate the
 * current weld line. The static currentRow and DgvPieces share the selected row and the grid with
 * other code, and SelectedCellsChanged is detached during inserts so programmatic row moves do not
 * publish selections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BelsaVia;
using vList.helpers;
using vListData;
using ZenbeRel;
using configNameSpace;
using vList.Managers;
using vListWizard;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame weldPieces.xaml
    /// </summary>
    public partial class frameWeldPieces : Page
    {
        /// <summary>
        /// Raised with a table name and a column sort path. Selection changes pass the current row;
        /// inserts pass no row, so handlers must accept a null row.
        /// </summary>
        public delegate void pieceChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);
        /// <summary>
        /// Static, so subscribers attach to the class rather than to one page instance.
        /// </summary>
        public static event pieceChangedEventDelegate pieceChangedChangedEvent;

        /// <summary>
        /// Raised with "changeframe" when Shift is held with Left or Right.
        /// </summary>
        public delegate void frameKeyEventDelegate(string action);
        public static event frameKeyEventDelegate frameKeyEvent;

        /// <summary>
        /// Row last selected or edited. It is reset to null at the start of each selection change
        /// and set to the table's first row on a full reload. Being static, it is shared by every
        /// instance of the page.
        /// </summary>
        public static DataRow currentRow;
        /// <summary>
        /// Static handle to the grid, set in the constructor; a later page instance replaces it.
        /// </summary>
        public static DataGrid DgvPieces;

        /// <summary>
        /// Row whose cell edit began most recently.
        /// </summary>
        public static DataRowView CurrentPieceOutletRow { get; set; }

        readonly List<string> fract = new List<string>() { " ¼", " ½", " ¾" };
        /// <summary>
        /// One-character fraction picked on the length keypad. DgvPieces_CellEditEnding appends it
        /// to the typed text and then clears it, so it applies to one edit only.
        /// </summary>
        public string fractionToAdd = "";

        public frameWeldPieces()
        {
            this.InitializeComponent();
            DgvPieces = dgvPieces;
            DataContext = null;
            // XAML bindings resolve against the page itself.
            this.DataContext = this;
        }

        private void eventsOn()
        {
            // Detaching first leaves each handler attached once, even if the page is loaded again
            // without being unloaded.
            eventsOff();

            res.localizationEvent += localize;
            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;

            Lines.LineChanged += Lines_LineChanged;
            Lines.updatePipePieceImage += Weld_selectedPipeChangedEvent;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;
            ComponentKeyPad.componentKeyPadChangedEvent += ComponentKeyPad_componentKeyPadChangedEvent;
            dgvPieces.CellEditEnding += DgvPieces_CellEditEnding;
            dgvPieces.BeginningEdit += DgvPieces_BeginningEdit;
            btnByCenter.Click += BtnByCenter_Click;
            Update.propertyChangedEvent += Update_propertyChangedEvent;
            // This handler removes itself on its first call, so validateLine runs once after the
            // next layout pass.
            dgvPieces.LayoutUpdated += DgvPieces_LayoutUpdated;
            Components.componentChangedEvent += Components_componentChangedEvent;

            // Utility and MechTee events share one handler, which reloads the grid for the actions
            // it recognises.
            UtilityFunctions.events += UtilityFunctions_events;
            vListReports.reports.common.data.MechTee.events += UtilityFunctions_events;

        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;

            Lines.LineChanged -= Lines_LineChanged;
            Lines.updatePipePieceImage -= Weld_selectedPipeChangedEvent;
            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;
            ComponentKeyPad.componentKeyPadChangedEvent -= ComponentKeyPad_componentKeyPadChangedEvent;
            dgvPieces.CellEditEnding -= DgvPieces_CellEditEnding;
            dgvPieces.BeginningEdit -= DgvPieces_BeginningEdit;
            btnByCenter.Click -= BtnByCenter_Click;
            Update.propertyChangedEvent -= Update_propertyChangedEvent;
            this.PreviewKeyDown -= DgvPieces_KeyDown;
            Components.componentChangedEvent -= Components_componentChangedEvent;

            UtilityFunctions.events -= UtilityFunctions_events;
            vListReports.reports.common.data.MechTee.events -= UtilityFunctions_events;
        }

        /// <summary>
        /// Shift with Right and Shift with Left raise the same "changeframe" request and mark the
        /// key handled so the grid does not move its cell. Arrows without Shift pass through to the
        /// grid.
        /// </summary>
        private void DgvPieces_KeyDown(object sender, KeyEventArgs e)
        {
            string key = e.Key.ToString();
            if (key=="Right")
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    frameKeyEvent?.Invoke("changeframe");
                    e.Handled = true;
                }
            }
            if(key == "Left")
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    frameKeyEvent?.Invoke("changeframe");
                    e.Handled = true;
                }
            }

        }

        /// <summary>
        /// Revalidates only when a weld line's pipe_type_gid changes; other property changes are
        /// ignored.
        /// </summary>
        private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
        {
            if (tableName == table.weldLines.TableName)
            {
                if (columnName == "pipe_type_gid")
                {
                    validateLine();
                }
            }
        }

        /// <summary>
        /// Routes the click through the keypad handler as a function key, so the button and the
        /// keypad key behave the same. The ref flags it returns are not used.
        /// </summary>
        private void BtnAddPiece_Click(object sender, EventArgs e)
        {
            bool autoNext = false;
            bool keyHandled = false;
            KeyPadManager_keyPressEvent("B", SubCategory.eSubCategoryType.FunctionKeys, new ComponentKeyPad.KeyPad("AddPiece"), ref autoNext, ref keyHandled);
        }

        private void BtnAddOutlet_Click(object sender, EventArgs e)
        {
            bool autoNext = false;
            bool keyHandled = false;
            KeyPadManager_keyPressEvent("B", SubCategory.eSubCategoryType.FunctionKeys, new ComponentKeyPad.KeyPad("AddOutlet"), ref autoNext, ref keyHandled);
        }

        /// <summary>
        /// Stores the toggle on the project as 1 or 0, then re-runs localize, which swaps which
        /// length columns are visible.
        /// </summary>
        private void BtnByCenter_Click(object sender, EventArgs e)
        {
            table.project.InputByCenter = btnByCenter.Selected ? 1 : 0;
            localize();
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        private void Components_componentChangedEvent(string actionName, string gid)
        {
            reloadDataGrid();
        }

        private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType)
        {
            bindControls();
        }

        /// <summary>
        /// The actions "bulkdelete", "bulkchange", "undo", "redo", "MoveFittingsToLoose",
        /// "autosplit", "MechTee" and "MoveGG" reload the grid with a fresh read. Any other action
        /// is ignored.
        /// </summary>
        private void UtilityFunctions_events(string action)
        {
            if ((action == "bulkdelete") || (action == "bulkchange"))
            {
                reloadDataGrid();
            }
            else if ((action == "undo") || (action == "redo") || (action == "MoveFittingsToLoose")
                || (action == "autosplit") || (action == "MechTee") || (action == "MoveGG"))
            {
                reloadDataGrid();
            }
        }

        /// <summary>
        /// Shows the line name above the grid; the piece gid is not used.
        /// </summary>
        private void Weld_selectedPipeChangedEvent(string pieceGid, string name)
        {
            LineId.Text = name;
        }

        private void Lines_LineChanged(string action, string tableName, string gid)
        {
            reloadDataGrid();
        }

        /// <summary>
        /// Publishes the newly selected row. It sets the current piece gid, fires the weld line
        /// event with the piece and line name, and raises pieceChangedChangedEvent with the
        /// column's sort path. If no item, column or sort path is current, it returns early and
        /// currentRow stays null.
        /// </summary>
        private void DgvPieces_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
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

            if (((DataGrid)sender).CurrentColumn.SortMemberPath == null)
            {
                return;
            }
            // Detached while handling, so anything the raised events do to the selection does not
            // re-enter this handler. It is reattached at the end.
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;

            // The grid's ItemsSource is a DataView, so each item is a DataRowView.
            DataRow r1 = ((DataRowView)((DataGrid)sender).CurrentItem).Row;

            currentRow = r1;

            table.weldLines.CurrentPieceGid = (string)r1["gid"];
            table.weldLines.fireEvent((string)r1["weld_piece_gid"], (string)r1["line_name"]);

            string col = ((DataGrid)sender).CurrentColumn.SortMemberPath.ToString();

            pieceChangedChangedEvent?.Invoke(table.weldOutlet.TableName, col, (DataRowView)dgvPieces.CurrentItem);

            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
        }

        /// <summary>
        /// Order matters. Headers are set first. The grid is then filled without a forced read,
        /// because false rereads only when the table is empty. Events are attached last, so reloads
        /// they trigger come after the first fill.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            reloadDataGrid(false);
            eventsOn();
        }

        /// <summary>
        /// eventsOff runs first, so DgvPieces_CellEditEnding is no longer attached while any open
        /// edit is closed here.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
            dgvPieces.CancelEdit();
            dgvPieces.CommitEdit();
        }

        /// <summary>
        /// With reset true (the default), it rereads the table, makes the first row current, shows
        /// its line name and schedules one validateLine for the next layout pass. With reset false,
        /// it reads only when the table is empty, so the first load reuses data already read.
        /// Exceptions are logged as warnings, and the grid is left as it was.
        /// </summary>
        private void reloadDataGrid(bool reset = true)
        {
            try
            {
                if (reset == true || table.weldOutlet.isEmpty)
                {
                    // An empty table is reread even when reset is false, so the page never shows
                    // stale emptiness on load.
                    table.weldOutlet.read();
                }
                if (table.weldOutlet.isEmpty)
                {
                    // With no pieces, the whole page is hidden instead of showing an empty grid.
                    Visibility = Visibility.Hidden;
                    return;
                }
                Visibility = Visibility.Visible;

                // The grid binds to the table's default view, so grid edits write straight into
                // the dtPieces rows.
                dgvPieces.ItemsSource = table.weldOutlet.dtPieces.DefaultView;

                if (reset == true)
                {
                    // Rows[0] is the table's first row, which may not be the first row shown when
                    // the view is sorted.
                    currentRow = table.weldOutlet.dtPieces.Rows[0];

                    Weld_selectedPipeChangedEvent((string)currentRow["gid"], (string)currentRow["line_name"]);
                    dgvPieces.LayoutUpdated += DgvPieces_LayoutUpdated;
                }

            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "Frame weld pieces.reloadDataGrid " + ex.Message);
            }
        }

        /// <summary>
        /// One-shot handler: it unhooks itself before validating, so validation does not run on
        /// every layout pass.
        /// </summary>
        private void DgvPieces_LayoutUpdated(object sender, EventArgs e)
        {
            dgvPieces.LayoutUpdated -= DgvPieces_LayoutUpdated;
            validateLine();
        }

        public void bindControls()
        {
        }

        /// <summary>
        /// Sets the column headers from the Lines strings and shows one column of each length pair
        /// based on the project's InputByCenter. It serves both the localization event and the
        /// configuration event.
        /// </summary>
        public void localize(string name = "")
        {
            hdrRefNum.Header = Lines.strRefNum;
            hdrRunLength.Header = Lines.strRunLength;
            hdrCenterLength.Header = Lines.strCenterLength;

            hdrRunLengthOneWay.Header = Lines.strRunLength;
            hdrCenterLengthOneWay.Header = Lines.strCenterLength;

            // The chained assignment gives both columns the same visibility. With InputByCenter 1,
            // hdrCenterLength and hdrRunLengthOneWay show while hdrRunLength and
            // hdrCenterLengthOneWay collapse. Any other value does the reverse.
            hdrCenterLength.Visibility = hdrRunLengthOneWay.Visibility
                = table.project.InputByCenter == 1 ? Visibility.Visible : Visibility.Collapsed;

            hdrRunLength.Visibility = hdrCenterLengthOneWay.Visibility
                = table.project.InputByCenter != 1 ? Visibility.Visible : Visibility.Collapsed;

            hdrPipeName.Header = Lines.strPipeType;
            hdrFitting.Header = Lines.strFitting;
            hdrFitPos.Header = Lines.strFitPos;
            hdrFittingSizes.Header = Lines.strFitSizes;

            hdrDiameter.Header = "Dim.";
            hdrColorCode.Header = Lines.strColorCode;
            hdrEndPrep.Header = Lines.strEndPrep;
            hdrMakeOn.Header = Lines.strMakeOn;
            hdrNotes.Header = Lines.strNotes;

            // The outlet id and outlet type columns appear only when showAllColumns is set.
            hdrOutletId.Visibility = hdrOutletType.Visibility = configNameSpace.config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;

            hdrPieceId.Header = "Id";

            lblByCenter.Text = "Center to Center";
            // Keeps the toggle in step with the project value, for example after a configuration
            // change.
            btnByCenter.Selected = table.project.InputByCenter == 1 ? true : false;
        }

        /// <summary>
        /// Handles every keypad key, add button and combo pick. It returns at once if another
        /// listener already took the key or there is no key, and it reports the key unhandled when
        /// the grid is empty. Function keys insert a piece or outlet. Other keys save one field of
        /// the current row under a new transaction id and set autoNext so the caller can advance.
        /// The shown grid column is then updated and the line revalidated. Errors are logged as
        /// fatal.
        /// </summary>
        private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
        {

            autoNext = false;
            // keyHandled is shared by every listener of keyPressEvent; true means another frame
            // already took the key.
            if (keyHandled || keyPad == null)
            {
                return;
            }

            if (dgvPieces.Items.Count == 0)
            {
                keyHandled = false;
                return;
            }

            // currentRow is null after a selection change that found no cell. In that case, the
            // row whose gid matches the current piece gid is looked up instead.
            DataRow r1 = null;
            try
            {
                r1 = currentRow;
            }
            catch
            {

            }

            if (r1 == null)
            {
                // Searches the underlying table rows rather than the view, so sorting or filtering
                // does not hide the match.
                foreach (DataRow r in ((DataView)dgvPieces.ItemsSource).Table.Rows)
                {
                    if ((string)r["gid"] == table.weldLines.CurrentPieceGid)
                    {
                        r1 = r;
                        break;
                    }
                }
            }

            if (eType == SubCategory.eSubCategoryType.FunctionKeys)
            {
                autoNext = false;
                // AddLine is left to another listener and reported unhandled.
                if (keyPad.gid == "AddLine")
                {
                    keyHandled = false;
                    return;
                }
                else
                {
                    // Selection events are paused so the focus change and row move made by the
                    // insert do not publish in-between selections. insert raises
                    // pieceChangedChangedEvent itself.
                    dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
                }
                if (keyPad.gid == "AddPiece")
                {
                    dgvPieces.Focus();
                    insertPiece(r1);
                }
                else if (keyPad.gid == "AddOutlet")
                {
                    dgvPieces.Focus();
                    insertOutlet(r1);
                }

                dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
                keyHandled = true;
                autoNext = false;
                return;
            }

            string field = "";
            string tableName = "";
            string recordGid = (string)r1["gid"];
            string newValue = keyPad.desc;
            // One id per key press groups every save the press makes, including the dependent
            // clears done in updateMultipleColumns.
            string transactionId = Guid.NewGuid().ToString();

            try
            {
                switch (eType)
                {
                    case SubCategory.eSubCategoryType.WeldPipe:
                    case SubCategory.eSubCategoryType.ThreadPipe:
                        field = "pipe_type_gid";
                        // The pipe type is stored by gid while the grid shows its name. pipe_name
                        // is therefore set directly, and newValue becomes the gid written into
                        // pipe_type_gid by the shared write below.
                        tableName = "weldPieces";

                        table.weldOutlet.update(tableName, recordGid, field, keyPad.gid, transactionId);
                        r1["pipe_name"] = keyPad.desc;
                        newValue = keyPad.gid;
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.Color:
                        // Color and end prep store the key's description text itself, so the saved
                        // value and the shown value are the same.
                        field = "color_name";
                        tableName = table.weldOutlet.TableName;
                        table.weldOutlet.update(tableName, recordGid, field, newValue, transactionId);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.EndPrep:
                        field = "end_prep";
                        tableName = table.weldOutlet.TableName;
                        table.weldOutlet.update(tableName, recordGid, field, newValue, transactionId);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.Fitting:
                    case SubCategory.eSubCategoryType.WeldOutlet:
                    case SubCategory.eSubCategoryType.WeldedFlanges:
                        field = "fitting";
                        tableName = table.weldOutlet.TableNameOutlets;
                        // Making the fitting the current value also clears the fitting size, and
                        // clears the position when the new fitting counts as no fitting. These are saved
                        // under the same transaction id, so the fitting and everything that
                        // depends on it change together.
                        transactionId = updateMultipleColumns(r1, tableName, "component_gid", recordGid, keyPad.gid, transactionId);
                        // The row takes the new component gid here; the fitting column itself gets
                        // keyPad.desc in the shared write after the switch.
                        r1["component_gid"] = keyPad.gid;
                        r1["piece_type"] = "O"; // update field in grid
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.WeldFitPosition:
                    case SubCategory.eSubCategoryType.WeldFitPositionAll:
                        field = "fitting_pos";
                        tableName = table.weldOutlet.TableNameOutlets;
                        // If the row's component is ODINoFitting, the position is saved as key "0"
                        // with an empty label, whatever key was pressed. Otherwise, the key gid is
                        // saved and its description is shown.
                        newValue = keyPad.desc;
                        string w = keyPad.gid;
                        string s = (string)r1["component_gid"];
                        if (s == config_vList.ODINoFitting)
                        {
                            w = "0";
                            newValue = "";
                        }
                        table.weldOutlet.update(tableName, recordGid, field, w, transactionId);
                        keyHandled = true;
                        autoNext = true;
                        // Raises the weld line event so its listeners pick up the changed
                        // position.
                        table.weldLines.fireEvent((string)r1["weld_piece_gid"], (string)r1["piece_name"]);
                        break;

                    case SubCategory.eSubCategoryType.WeldFittingSize:
                        field = "fitting_sizes";
                        tableName = table.weldOutlet.TableNameOutlets;
                        // This field matches neither make_on nor component_gid, so
                        // updateMultipleColumns only saves component_part_gid. d1d2d3d4 and the
                        // direct update then run with the part gid under the same transaction.
                        transactionId = updateMultipleColumns(r1, tableName, "component_part_gid", recordGid, keyPad.gid, transactionId);
                        table.weldOutlet.d1d2d3d4(tableName, recordGid, keyPad.gid, transactionId);
                        table.weldOutlet.update(tableName, recordGid, "component_part_gid", keyPad.gid, transactionId);
                        r1["component_part_gid"] = keyPad.gid;
                        r1["d2"] = keyPad.d2; // update d2 to make sure new fitting matches the pipe size
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.WeldDiameter:
                        field = "diameter_str";
                        tableName = "weldPieces";
                        // Diameter gids can carry the HiddenDiametersSubCat prefix plus a dash,
                        // and removing it gives the plain gid. For example, "<prefix>-X" becomes
                        // "X". The change is applied by resetFittingSizes rather than update, and
                        // diameter_str then shows the description.
                        string newDiameterGid = keyPad.gid.Replace(config_vList.HiddenDiametersSubCat + "-", "");
                        table.weldOutlet.resetFittingSizes(dgvPieces,recordGid, newDiameterGid);
                        r1["diameter_id"] = newDiameterGid;

                        keyHandled = true;
                        autoNext = true;
                        break;

                    // Length keys are not saved here. A one-character fraction is kept in
                    // fractionToAdd for the cell edit to append, and every length key returns
                    // before the shared write below.
                    case SubCategory.eSubCategoryType.CenterLength:
                    case SubCategory.eSubCategoryType.RunLength:
                        autoNext = false;
                        newValue = keyPad.gid;

                        // Example: typing 12 and then a key found in oneCharFract saves 12
                        // followed by that fraction when the cell edit ends. A key not found in
                        // oneCharFract is left unhandled.
                        if (ComponentKeyPad.oneCharFract.Contains(newValue))
                        {
                            fractionToAdd = newValue;
                            r1.EndEdit();
                            keyHandled = true;
                            autoNext = true;
                        }
                        return;

                    case SubCategory.eSubCategoryType.MakeOn:
                        field = "make_on";
                        tableName = table.weldOutlet.TableNameOutlets;
                        // A make_on change also clears component_gid, fitting, component_part_gid
                        // and fitting_sizes inside updateMultipleColumns. The returned id is the
                        // one passed in, so it is not kept.
                        updateMultipleColumns(r1, tableName, field, recordGid, keyPad.gid, transactionId);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.Qty:
                        // Quantity keys are ignored and left unhandled.
                        return;

                    case SubCategory.eSubCategoryType.Notes:
                        // Note keys double as insert commands. Any other note key is left
                        // unhandled, and nothing is written.
                        autoNext = false;
                        keyHandled = true;
                        dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
                        if (keyPad.gid == "AddLine")
                        {
                            dgvPieces.Focus();
                            insertLine();
                        }
                        else if (keyPad.gid == "AddPiece")
                        {
                            dgvPieces.Focus();
                            insertPiece(r1);
                        }
                        else if (keyPad.gid == "AddOutlet")
                        {
                            dgvPieces.Focus();
                            insertOutlet(r1);
                        }
                        else
                        {
                            keyHandled = false;
                        }
                        dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
                        return;

                    default:
                        // An unknown key type is logged as fatal, and nothing is written.
                        log.fatal(log.eApp.vList, "KeyPadManager_keyPressEvent", true);
                        return;
                }

                // Shared write for the cases that break out of the switch. The column named by
                // field gets newValue, which is the key description, except for pipe type, where
                // it is the gid, and for ODINoFitting positions, where it is empty.
                r1.BeginEdit();
                r1[field] = newValue;
                r1.EndEdit();
                currentRow = r1;

                // Revalidates after every saved key so line-level checks reflect the change.
                validateLine();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "frame weld KeyPadManager_keyPressEvent " + ex.Message, true);
            }
        }

        /// <summary>
        /// Validates the line whose gid is current in table.weldLines.
        /// </summary>
        private void validateLine()
        {
            Validate.validateWeldLine(table.weldLines.CurrentLineIdGid, true);
        }

        /// <summary>
        /// Saves field as newValue on the record with gid lineGid, then clears the columns that
        /// depend on it under the same transaction id and mirrors the clears in r1. For example,
        /// make_on clears component_gid and fitting, then falls into the component_gid branch,
        /// which also clears component_part_gid and fitting_sizes. The transaction id is returned
        /// unchanged.
        /// </summary>
        public string updateMultipleColumns(DataRow r1, string tableName, string field, string lineGid, string newValue, string transactionId)
        {
            // Single quotes in the gid are doubled so the value stays one SQL string literal.
            string whereClause = " where gid='" + lineGid?.Replace("'", "''") + "'";
            Update.saveNowProject(tableName, field, newValue, whereClause, transactionId);
            // Only a fitting change passes its gid into the no-fitting test below; every other
            // field tests an empty gid.
            string fittingGid = field == "component_gid" ? newValue : "";

            if (field == "make_on")
            {
                field = "component_gid";
                Update.saveNowProject(tableName, field, "", whereClause, transactionId);
                r1[field] = "";
                r1["fitting"] = "";
            }

            if (field == "component_gid")
            {
                field = "component_part_gid";
                Update.saveNowProject(tableName, field, "", whereClause, transactionId);
                r1[field] = "";
                r1["fitting_sizes"] = "";

                // This tests the fitting being selected, or the cleared fitting after a make_on
                // change.
                if (config_vList.isNoFitting(fittingGid))
                {
                    field = "fitting_pos";
                    Update.saveNowProject(tableName, field, "0", whereClause, transactionId);
                    r1[field] = "";
                    // The grid shows an empty position while the key column holds "0".
                    r1["fitting_pos_key"] = "0";
                }
            }
            return transactionId;
        }

        private void insertLine()
        {
            table.weldLines.insertNewLinePiece();
        }

        /// <summary>
        /// A piece is added from the header row ("H") of the current piece. From any other row
        /// type, the header with the same weld_piece_gid is looked up. If none is found, the
        /// failure is logged as fatal.
        /// </summary>
        private void insertPiece(DataRow r1)
        {
            DataRow r2;
            if ((string)r1["piece_type"] != "H")
            {
                r2 = findRecordInDataView("H", (string)r1["weld_piece_gid"]);
            }
            else
            {
                r2 = r1;
            }
            if (r2 != null)
            {
                insert(r2);
            }
            else
            {
                log.fatal(log.eApp.vList, "InsertPiece failed, row could not be determined.", true);
            }
        }

        /// <summary>
        /// An outlet is added from an outlet row ("O"). From a header row, the outlet of the same
        /// piece is looked up; any other row is used as it is. A header with no outlet gives null,
        /// which is logged as fatal.
        /// </summary>
        private void insertOutlet(DataRow r1)
        {
            DataRow r2;
            if ((string)r1["piece_type"] == "H")
            {
                r2 = findRecordInDataView("O", (string)r1["weld_piece_gid"]);
            }
            else
            {
                r2 = r1;
            }
            if (r2 != null)
            {
                insert(r2);
            }
            else
            {
                log.fatal(log.eApp.vList, "Insert Outlet failed, row could not be determined.", true);
            }
        }

        /// <summary>
        /// Inserts a row based on r1 and reloads so the new row gets all its computed columns. It
        /// then makes the new row current, moves the cursor to the first column to fill in, and
        /// announces the column to listeners.
        /// </summary>
        private void insert(DataRow r1)
        {
            string gid = table.weldOutlet.insert(r1);
            // Example: a header row goes to diameter_str. Other rows go to center_length_str when
            // InputByCenter is 1, otherwise to run_length_str.
            string col = (string)r1["piece_type"] == "H" ? "diameter_str" : (table.project.InputByCenter == 1 ? "center_length_str" : "run_length_str");
            // The reload also resets currentRow to the first table row, which the loop below
            // replaces with the new row.
            reloadDataGrid();  //need to reload to fill in all the attributes

            int i = 0;
            DataView dv = (DataView)dgvPieces.ItemsSource;
            // The index is the row's place in the view, whatever its sort or filter.
            foreach (DataRowView rv in dv)
            {
                DataRow r2 = rv.Row;
                if ((string)r2["gid"] == gid)
                {
                    currentRow = r2;
                    // The new row is located by gid, because its place in the view depends on the
                    // sort.
                    dgvPieces.CurrentItem = dv[i];
                    break;
                }
                i++;
            }
            // Scrolls to and selects the cell for the new gid and the chosen column.
            DataGridViewUtils.PositionTo(dgvPieces, gid, col);
            pieceChangedChangedEvent?.Invoke(table.weldOutlet.TableName, col);
        }

        /// <summary>
        /// Returns the last row in the table whose type and piece gid both match, or null if none
        /// match. A read error is logged as fatal and also returns null.
        /// </summary>
        internal DataRow findRecordInDataView(string typ, string pieceGid)
        {
            // loop through all records and find id type
            DataRow r1 = null;
            try
            {
                DataView dv = (DataView)dgvPieces.ItemsSource;

                foreach (DataRow r2 in dv.Table.Rows)
                {
                    if (((string)r2["piece_type"] == typ) && ((string)r2["weld_piece_gid"] == pieceGid))
                    {
                        r1 = r2;
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "findHeader read error:" + ex.Message, true);
                return null;
            }

            return r1;
        }

        /// <summary>
        /// Starting a cell edit makes that row the current piece and CurrentPieceOutletRow, and
        /// shows its line name, without going through the selection handler.
        /// </summary>
        private void DgvPieces_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            DataRowView r1 = (DataRowView)e.Row.Item;
            table.weldLines.CurrentPieceGid = (string)r1["gid"];
            CurrentPieceOutletRow = (DataRowView)e.Row.Item;
            Weld_selectedPipeChangedEvent((string)CurrentPieceOutletRow["gid"], (string)CurrentPieceOutletRow["line_name"]);
        }

        /// <summary>
        /// Saves a typed text-cell edit. The column comes from the binding path, and the text gets
        /// any pending keypad fraction appended once. ValidateCell checks and converts the value.
        /// If it passes and the value changed, or the column is a length, setLineFieldValue saves
        /// it. On success, the line is revalidated and the weld line event fires. Any exception
        /// sets e.Cancel, so the cell stays in edit mode.
        /// </summary>
        private void DgvPieces_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                DataRow r1 = ((DataRowView)e.Row.Item).Row;
                if (r1 == null)
                {
                    return;
                }
                // Only text columns are handled here; combo columns save through valueChanged.
                if (e.Column.GetType().Name != "DataGridTextColumn")
                {
                    return;
                }

                // The column name is the binding path, which is also the row's column name.
                string columnName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                string editedValue = ((TextBox)e.EditingElement).Text + fractionToAdd;
                object oldValue = ((DataRowView)e.Row.Item).Row[columnName];
                fractionToAdd = "";
                r1.BeginEdit();
                string recordGid = (string)r1["gid"];
                if (ValidateCell.cellValidatePieces(r1, columnName, table.weldOutlet.TableName, editedValue, out object newValue))
                {
                    // Length columns save even when unchanged. Other columns save only when the
                    // text differs from the stored value. object.Equals is used for the
                    // comparison, so a stored value that is not a string never matches the text.
                    if (!object.Equals(oldValue, editedValue) || (columnName.Contains("length")))
                    {
                        if (table.weldOutlet.setLineFieldValue(r1, columnName, newValue))
                        {
                            validateLine();
                            table.weldLines.fireEvent((string)r1["line_gid"], (string)r1["piece_name"]);
                        }
                    }
                }
                r1.EndEdit();
            }
            catch
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Duplicates the current row by its piece type, then reloads whether or not that worked. A
        /// missing current item is caught and logged as a warning.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow r1 = ((DataRowView)dgvPieces.CurrentItem).Row;
                table.weldOutlet.duplicate(r1, (string)r1["piece_type"]);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "frame weldPieces.BtnAdd_MouseDown() ex:" + ex.Message);
            }
            reloadDataGrid();
        }

        /// <summary>
        /// Deletes the current row, then reloads whether or not that worked; any exception is
        /// logged as a warning.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow r1 = ((DataRowView)dgvPieces.CurrentItem).Row;
                table.weldOutlet.delete(r1);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vList, "frame weldPieces.BtnDelete_MouseDown() ex:" + ex.Message);
            }
            reloadDataGrid();
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);
        }

        /// <summary>
        /// Selecting a cell starts editing it at once; selections raised by other elements are
        /// ignored.
        /// </summary>
        private void dgvPieces_Selected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource.GetType() == typeof(DataGridCell))
            {
                ((DataGrid)sender).BeginEdit(e);
            }
        }

        /// <summary>
        /// Fills a combo's dropdown with the keypad entries for its column. The fitting column
        /// lists Fitting entries unless the row's make_on is "No", in which case it lists
        /// WeldOutlet entries. The position column uses the all-positions list when ShowOutAt45 is
        /// "on". An unknown column name throws.
        /// </summary>
        private void popupOpen(object sender, DataGrid dataGrid)
        {
            ControlLib.GridComboBox cbx = (ControlLib.GridComboBox)sender;
            // The row is the grid's current item, else currentRow. If both are null, the value is
            // null, which differs from "No" and so counts as make-on.
            bool makeOn = ((string)(((DataRowView)dgvPieces.CurrentItem)?.Row ?? currentRow)?["make_on"] != "No");
            SubCategory.eSubCategoryType type;
            switch (cbx.Name)
            {
                case "diameter_str":
                    type = SubCategory.eSubCategoryType.WeldDiameter;
                    break;

                case "end_prep":
                    type = SubCategory.eSubCategoryType.EndPrep;
                    break;

                case "color_name":
                    type = SubCategory.eSubCategoryType.Color;
                    break;

                case "fitting":
                    if (makeOn)
                    {
                        type = SubCategory.eSubCategoryType.Fitting;
                    }
                    else
                    {
                        type = SubCategory.eSubCategoryType.WeldOutlet;
                    }
                    break;

                case "fitting_sizes":
                    type = SubCategory.eSubCategoryType.WeldFittingSize;
                    break;

                case "fitting_pos":
                    type = (config_vList.ShowOutAt45 == "on")
                        ? SubCategory.eSubCategoryType.WeldFitPositionAll
                        : SubCategory.eSubCategoryType.WeldFitPosition;
                    break;

                case "make_on":
                    type = SubCategory.eSubCategoryType.MakeOn;
                    break;

                default:
                    throw new Exception("weld pieces popup open ");
            }

            // The dropdown is set only when the key type has entries, otherwise the grid keeps its
            // previous items.
            if (table.componentKeyPad.dAll[type].Count > 0)
            {
                dataGrid.ItemsSource = table.componentKeyPad.dAll[type]["dropdown"].dropDown;
            }
        }

        /// <summary>
        /// Turns a combo pick into a keypad press. It maps the column to a key type with the same
        /// switch as popupOpen, looks up the key by the picked gid and passes it to
        /// KeyPadManager_keyPressEvent. Nothing happens when no project is open.
        /// </summary>
        private void valueChanged(object sender)
        {
            if (!fileManager.projectIsOpen)
            {
                return;
            }
            ControlLib.GridComboBox cbx = (ControlLib.GridComboBox)sender;

            string gid = ((KeyValuePair<string, string>)cbx.selection).Key;
            bool makeOn = ((string)(((DataRowView)dgvPieces.CurrentItem)?.Row ?? currentRow)?["make_on"] != "No");
            SubCategory.eSubCategoryType type;

            switch (cbx.Name)
            {
                case "diameter_str":
                    type = SubCategory.eSubCategoryType.WeldDiameter;
                    break;

                case "end_prep":
                    type = SubCategory.eSubCategoryType.EndPrep;
                    break;

                case "color_name":
                    type = SubCategory.eSubCategoryType.Color;
                    break;

                case "fitting":
                    if (makeOn)
                    {
                        type = SubCategory.eSubCategoryType.Fitting;
                    }
                    else
                    {
                        type = SubCategory.eSubCategoryType.WeldOutlet;
                    }
                    break;

                case "fitting_sizes":
                    type = SubCategory.eSubCategoryType.WeldFittingSize;
                    break;

                case "fitting_pos":
                    type = (config_vList.ShowOutAt45 == "on")
                        ? SubCategory.eSubCategoryType.WeldFitPositionAll
                        : SubCategory.eSubCategoryType.WeldFitPosition;
                    break;

                case "make_on":
                    type = SubCategory.eSubCategoryType.MakeOn;
                    break;

                default:
                    throw new Exception("thread pieces valueChanged");
            }
            // The key's own scType, not the mapped type, decides which branch of the key handler
            // runs.
            ComponentKeyPad.KeyPad keyPad = table.componentKeyPad.dAll[type][gid];
            bool autoNext = false;
            bool keyHandled = false;
            KeyPadManager_keyPressEvent("combo", keyPad.scType, keyPad, ref autoNext, ref keyHandled);
        }

        /// <summary>
        /// The pipe name combo supports only the "pipe_name" column, which lists WeldPipe entries;
        /// any other name throws.
        /// </summary>
        private void pipe_name_popupOpen(object sender, DataGrid dataGrid)
        {
            ControlLib.GridComboBox cbx = (ControlLib.GridComboBox)sender;

            SubCategory.eSubCategoryType type;

            switch (cbx.Name)
            {
                case "pipe_name":
                    type = SubCategory.eSubCategoryType.WeldPipe;
                    break;

                default:
                    throw new Exception("weld lines popupopen ");
            }
            dataGrid.ItemsSource = table.componentKeyPad.dAll[type]["dropdown"].dropDown;
        }

        /// <summary>
        /// Sends a pipe name pick through the key handler as a WeldPipe key, so it is saved as
        /// pipe_type_gid. Nothing happens when no project is open.
        /// </summary>
        private void pipe_name_valueChanged(object sender)
        {
            if (!fileManager.projectIsOpen)
            {
                return;
            }

            ControlLib.GridComboBox cbx = (ControlLib.GridComboBox)sender;
            string gid = ((KeyValuePair<string, string>)cbx.selection).Key;
            SubCategory.eSubCategoryType type;

            switch (cbx.Name)
            {
                case "pipe_name":
                    type = SubCategory.eSubCategoryType.WeldPipe;
                    break;
                default:
                    throw new Exception("weld lines valuechanged");
            }
            ComponentKeyPad.KeyPad keyPad = table.componentKeyPad.dAll[type][gid];
            bool autoNext = false;
            bool keyHandled = false;
            KeyPadManager_keyPressEvent("combo", keyPad.scType, keyPad, ref autoNext, ref keyHandled);
        }

        /// <summary>
        /// Opens the bulk change page for the current cell's column. It targets the piece table for
        /// header rows and the outlet table for any other row type.
        /// </summary>
        private void cmEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                string sortMemberPath = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r1 = ((DataRowView)dgvPieces.CurrentCell.Item).Row;

                string tableName = r1["piece_type"].ToString() == "H" ? table.weldOutlet.TableName : table.weldOutlet.TableNameOutlets;
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(r1, sortMemberPath, "", tableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmEdit_Click error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Opens bulk change for the current row on the piece table, with "diameter_str" as the
        /// third value.
        /// </summary>
        private void cmEditPipeSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                string sortMemberPath = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r1 = ((DataRowView)dgvPieces.CurrentCell.Item).Row;

                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(r1, sortMemberPath, "diameter_str", table.weldOutlet.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmEditPipeSize_Click error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// The row must have a component_part_gid. Without one, the user is asked to define a size
        /// and the page does not open.
        /// </summary>
        private void cmEditFittingSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                string sortMemberPath = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r1 = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                if(r1["component_part_gid"].ToString() == "")
                {
                    MsgBox.Show("Please define a size.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(r1, sortMemberPath, "fittingAndSize", table.weldOutlet.TableNameOutlets));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmEditPipeSize_Click error:" + ex.Message, true);
            }

        }

        /// <summary>
        /// Opens the move page with the current row, the weld outlet table name and the thread
        /// lines table name.
        /// </summary>
        private void cmMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                DataRow r1 = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new MoveTo.MoveToInfo(r1, table.weldOutlet.TableName, table.threadLines.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmMove_Click error:" + ex.Message, true);
            }

        }
    }
}
