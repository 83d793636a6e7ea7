/*
 * Shows the weld pieces of the current project in a grid, with piece header rows (piece_type "H")
 * and outlet rows ("O") drawn from table.weldOutlet.dtPieces. Page_Loaded fills the headers and
 * the grid, then subscribes to static events from the lines, keypad, configuration, undo and
 * bulk-change code; Page_Unloaded removes those subscriptions again. On-screen keypad presses and
 * grid combo picks both go through KeyPadManager_keyPressEvent, which saves the value with a
 * transaction id, mirrors it into the grid's DataRow and then validates the current line. Typed
 * cell edits go through DgvPieces_CellEditEnding instead. The static currentRow is shared by the
 * selection, keypad, insert and reload code to track which row a keypad press targets.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Collections.Generic;
using static BelsaVia.log;
using ZenbeRel;
using vListData;
using configNameSpace;
using vList.Managers;
using ControlLib;
using vList.helpers;
using BelsaVia;
using vListWizard;
using vListReports.reports.common.data;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frameWeldPieces.xaml
    /// </summary>
    public partial class frameWeldPieces : Page
    {
        public delegate void frameKeyEventDelegate(string action);
        public delegate void pieceChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);
        /// <summary>
        /// Raised on every grid selection change with the outlet table name, the column's sort path
        /// and the selected row, and after an insert with no row.
        /// </summary>
        public static event pieceChangedEventDelegate pieceChangedChangedEvent;
        /// <summary>
        /// Raised with "changeframe" when Shift is held with Left or Right.
        /// </summary>
        public static event frameKeyEventDelegate frameKeyEvent;
        /// <summary>
        /// Static row that keypad presses act on; cleared at the start of each selection change,
        /// set to the first row on a full reload and to the new row after an insert.
        /// </summary>
        public static DataRow currentRow = null;
        /// <summary>
        /// Static handle to the grid of the most recently constructed page, so other code can reach
        /// it without an instance.
        /// </summary>
        public static DataGrid DgvPieces;
        /// <summary>
        /// Captured when a cell starts editing, so the row is still known when an on-screen key
        /// arrives later.
        /// </summary>
        public static DataRowView CurrentPieceOutletRow { get; set; }
        private readonly List<string> fract = new List<string> { " \u00BC", " \u00BD"," \u00BE" };
        /// <summary>
        /// Fraction chosen on the keypad for a length cell; DgvPieces_CellEditEnding appends it to
        /// the typed text once and then resets it to empty.
        /// </summary>
        public string fractionToAdd = "";
        public frameWeldPieces()
        {
            InitializeComponent();
            DgvPieces = dgvPieces;
            // Bindings needed for updated xaml data changes
            DataContext = null;
            DataContext = this;// necessary.     
        }
        #region Form Events
        /// <summary>
        /// Calls eventsOff first because Loaded can fire more than once and removing a handler that
        /// was never added does nothing; without it each load would add another copy of every
        /// handler.
        /// </summary>
        private void eventsOn()
        {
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

            btnByCenter.Click += BtnByCenter_Click;
            Update.propertyChangedEvent += Update_propertyChangedEvent;
            // The layout handler detaches itself after its first run, so each subscription causes
            // exactly one line validation after the grid has laid out.
            dgvPieces.LayoutUpdated += DgvPieces_LayoutUpdated;
            Components.componentChangedEvent += Components_componentChangedEvent;
            UtilityFunctions.events += UtilityFunctions_events;
            // MechTee and UtilityFunctions share one handler, which filters by action name.
            MechTee.events += UtilityFunctions_events;
        }

        /// <summary>
        /// Run on unload so the static events stop calling into a page that is no longer shown;
        /// static events would otherwise also keep the page instance referenced.
        /// </summary>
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
            PreviewKeyDown -= DgvPieces_KeyDown;
            Components.componentChangedEvent -= Components_componentChangedEvent;
            UtilityFunctions.events -= UtilityFunctions_events;
            MechTee.events -= UtilityFunctions_events;
        }

        /// <summary>
        /// Shift+Right and Shift+Left both request the same frame change; marking the key handled
        /// keeps the grid from also moving its current cell.
        /// </summary>
        private void DgvPieces_KeyDown(object sender, KeyEventArgs e)
        {
            string key = e.Key.ToString();
            if (key == "Right")
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift) == true)
                {
                    frameKeyEvent?.Invoke("changeframe");
                    e.Handled = true;
                }
            }
            if (key == "Left")
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) == true || Keyboard.IsKeyDown(Key.RightShift) == true)
                {
                    frameKeyEvent?.Invoke("changeframe");
                    e.Handled = true;
                }
            }
        }
        /// <summary>
        /// Only a pipe type change on the weld lines table needs a revalidation here; all other
        /// property changes are ignored.
        /// </summary>
        private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
        {
            if (tableName == table.weldLines.TableName && columnName == "pipe_type_gid")
            {
                validateLine();
            }
        }
        /// <summary>
        /// Builds a keypad entry with gid "AddPiece" and sends it as a function key, so the button
        /// and the keypad share one insert path; the handler does not read the action name.
        /// </summary>
        private void BtnAddPiece_Click(object sender, EventArgs e)
        {
            bool autoNext = false;
            bool keyHandled = false;

            ComponentKeyPad.KeyPad cPad = new ComponentKeyPad.KeyPad("AddPiece");
            KeyPadManager_keyPressEvent("B", SubCategory.eSubCategoryType.FunctionKeys, cPad, ref keyHandled, ref autoNext);
        }
        private void BtnAddOutlet_Click(object sender, EventArgs e)
        {
            bool autoNext = false;
            bool keyHandled = false;

            ComponentKeyPad.KeyPad cPad = new ComponentKeyPad.KeyPad("AddOutlet");
            KeyPadManager_keyPressEvent("B", SubCategory.eSubCategoryType.FunctionKeys, cPad, ref keyHandled, ref autoNext);
        }

        /// <summary>
        /// Stores the toggle as 1 or 0 on the project, then localize swaps which length columns are
        /// visible.
        /// </summary>
        private void BtnByCenter_Click(object sender, EventArgs e)
        {
            table.project.InputByCenter = btnByCenter.Selected == true ? 1 : 0;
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
        private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType) // catches combos
        {
            bindControls();
        }
        /// <summary>
        /// Both branches do the same full reload; any action not listed leaves the grid as it is.
        /// </summary>
        private void UtilityFunctions_events(string action)
        {
            if (action == "bulkdelete" || action == "bulkchange")
            {
                reloadDataGrid();
            }
            else if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose"
                || action == "autosplit" || action == "MechTee" || action == "MoveGG")
            {
                reloadDataGrid();
            }
        }
        private void Weld_selectedPipeChangedEvent(string pieceGid, string name)
        {
            LineId.Text = name;
        }
        private void Lines_LineChanged(string action, string tableName, string gid)
        {
            reloadDataGrid();
        }
        #endregion
        #region DataGrid Events
        /// <summary>
        /// Early returns leave currentRow null, so a later keypad press falls back to looking the
        /// row up by CurrentPieceGid.
        /// </summary>
        private void DgvPieces_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            currentRow = null;
            if (((DataGrid)sender).CurrentItem == null)
            {
                // current item can be null if the dataview is empty and a keypad button is pressed.
                return;
            }
            if (((DataGrid)sender).CurrentColumn == null) { return; }
            if (((DataGrid)sender).CurrentColumn.SortMemberPath == null) { return; }

            // Detached while events are raised so that any selection change caused by the
            // listeners does not re-enter this handler.
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
            DataRow r1 = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
            currentRow = r1;

            // Records the selected piece and tells line listeners which weld piece and line name
            // are now active.
            table.weldLines.CurrentPieceGid = (string)r1["gid"];
            table.weldLines.fireEvent((string)r1["weld_piece_gid"], (string)r1["line_name"]);

            // this table is a dataview
            string sortMemberPath = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();
            pieceChangedChangedEvent?.Invoke(table.weldOutlet.TableName, sortMemberPath, (DataRowView)dgvPieces.CurrentItem);
            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
        }
        /// <summary>
        /// Headers are set and the grid is filled without rereading data that is already loaded;
        /// subscribing last means the one-shot layout handler added by eventsOn triggers the first
        /// validation.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            reloadDataGrid(false);
            eventsOn();
        }
        /// <summary>
        /// eventsOff runs first, so the cancel and commit of any open edit do not reach
        /// DgvPieces_CellEditEnding and nothing is saved through it here.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
            dgvPieces.CancelEdit();
            dgvPieces.CommitEdit();
        }
        /// <summary>
        /// With reset true the data is always reread, the first row becomes currentRow and one
        /// validation is queued after layout; with reset false the data is read only if empty and
        /// the selection is kept. An empty result hides the whole page. Errors are logged as
        /// warnings and leave the grid as it was.
        /// </summary>
        private void reloadDataGrid(bool reset = true)
        {
            try
            {
                if (reset || table.weldOutlet.isEmpty)
                {
                    // load the spcomp data
                    table.weldOutlet.read();
                }
                if (table.weldOutlet.isEmpty)
                {
                    Visibility = Visibility.Collapsed;
                    return;
                }
                Visibility = Visibility.Visible;
                // The grid binds to the table's default view, so rows written through DataRow
                // appear in the grid without another reload.
                dgvPieces.ItemsSource = table.weldOutlet.dtPieces.DefaultView;// and load the ui component

                if (reset)
                {
                    currentRow = table.weldOutlet.dtPieces.Rows[0];// default select the first one only when grid is reloaded.
                    Weld_selectedPipeChangedEvent((string)currentRow["gid"], (string)currentRow["line_name"]);
                    dgvPieces.LayoutUpdated += DgvPieces_LayoutUpdated;
                }            }
            catch (Exception ex)
            {
                log.warn(eApp.vList, "Frame weld pieces.reloadDataGrid " + ex.Message);
            }
        }
        private void DgvPieces_LayoutUpdated(object sender, EventArgs e)
        {
            dgvPieces.LayoutUpdated -= DgvPieces_LayoutUpdated;
            validateLine();
        }
        #endregion
        public void bindControls()
        {
        }
        /// <summary>
        /// With InputByCenter equal to 1 the center length and the one-way run length columns show
        /// and the other two hide; with 0 it is the reverse. The id and type columns show only when
        /// all columns are configured to show.
        /// </summary>
        public void localize(string name = "")
        {
            hdrRefNum.Header = Lines.strRefNum;
            hdrRunLength.Header = Lines.strRunLength;
            hdrCenterLength.Header = Lines.strCenterLength;
            hdrRunLengthOneWay.Header = Lines.strRunLength;
            hdrCenterLengthOneWay.Header = Lines.strCenterLength;
            hdrCenterLength.Visibility = hdrRunLengthOneWay.Visibility = table.project.InputByCenter == 1 ? Visibility.Visible : Visibility.Collapsed;
            hdrRunLength.Visibility = hdrCenterLengthOneWay.Visibility = table.project.InputByCenter == 1 ? Visibility.Collapsed : Visibility.Visible;

            hdrPipeName.Header = Lines.strPipeType;
            hdrFitting.Header = Lines.strFitting;
            hdrFitPos.Header = Lines.strFitPos;
            hdrFittingSizes.Header = Lines.strFitSizes;
            hdrDiameter.Header = "Dim.";
            hdrColorCode.Header = Lines.strColorCode;
            hdrEndPrep.Header = Lines.strEndPrep;
            hdrMakeOn.Header = Lines.strMakeOn;
            hdrNotes.Header = Lines.strNotes;

            hdrOutletId.Visibility = hdrOutletType.Visibility = config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;
            hdrPieceId.Header = "Id";

            lblByCenter.Text = "Center to Center";
            // Keeps the toggle in step with the project value after a configuration change or a
            // click.
            btnByCenter.Selected = table.project.InputByCenter == 1;
        }
        /// <summary>
        /// Main keypad method for this form
        /// </summary>
        /// <param name="actionName"></param>
        /// <param name="eType"></param>
        /// <param name="keyPad"></param>
        /// <param name="autoNext"></param>
        /// <param name="keyHandled"></param>
        /// <param name="key"></param>
        private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
        {

            // autoNext is reset to false here and set to true only by the cases that save a value
            // and want the keypad to move on.
            autoNext = false;
            // keyHandled set by an earlier listener means another form already consumed this
            // press.
            if (keyHandled) { return; } // another form handled it first.
            if (keyPad == null) { return; }
            if (dgvPieces.Items.Count == 0)
            {
                // Left false so another form can still take the key when this grid has no rows.
                keyHandled = false;
                return; // grid is empty - no where to put it.
            }

            DataRow r1 = null; //current row
            try
            {
                r1 = currentRow;
            }catch { }// null reference in certain situations.
            // Falls back to the row whose gid matches CurrentPieceGid, searching the underlying
            // table in table order rather than the view's sorted order.
            if(r1 == null)
            {
                foreach (DataRow rTemp in ((DataView)dgvPieces.ItemsSource).Table.Rows)
                {
                    if ((string)rTemp["gid"] == table.weldLines.CurrentPieceGid)
                    {
                        r1 = rTemp;
                        break;
                    }
                }
            }

            // handle f char differently. no need to be in a datagridcell
            #region function keys
            if (eType == SubCategory.eSubCategoryType.FunctionKeys)
            {
                autoNext = false;

                if (keyPad.gid == "AddLine")
                {
                    // Adding a line belongs to the lines form, so the key is passed on unhandled.
                    keyHandled = false; // handled by form weld Lines
                    return;// handled in the lines tab
                }
                // Detached because adding a row or positioning the cursor raises selection changes
                // that would overwrite currentRow mid-insert.
                dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged; // when a new row is added or the call to setCurrentCell, it also fires the cell changed event.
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
                // Every other function key is marked handled here, including gids that match
                // neither add action.
                keyHandled = true;
                autoNext = false;// add leaves desired cell editing for next keypress.
                return;
            }
            #endregion
            // piece and line identifiers
            string fieldName = "";
            string tableName = "";
            // The row's gid is the record that every save in this press targets.
            string weldGid = (string)r1["gid"];

            string newValue = keyPad.desc;
            // One id per press, so all the saves made for a single key share it.
            string transactionId = Guid.NewGuid().ToString();
            try
            {
            #region panel fields
            switch (eType)
            {
                // The pipe type gid is saved to the weldPieces table while the visible name is
                // written to pipe_name; newValue then becomes the gid so the shared tail stores it
                // in pipe_type_gid on the row.
                case SubCategory.eSubCategoryType.WeldPipe:
                case SubCategory.eSubCategoryType.ThreadPipe:
                    fieldName = "pipe_type_gid";// changes to unique of new datatype
                    tableName = "weldPieces";

                    table.weldOutlet.update(tableName, weldGid, fieldName, keyPad.gid, transactionId);
                    r1["pipe_name"] = newValue;
                    newValue = keyPad.gid;

                    keyHandled = true;
                    autoNext = true;// staying here on update is not desired.
                    break;
                // Colour and end prep save the keypad description text, not its gid.
                case SubCategory.eSubCategoryType.Color:

                    fieldName = "color_name";
                    tableName = table.weldOutlet.TableName;

                    table.weldOutlet.update(tableName, weldGid, fieldName, newValue, transactionId);

                    keyHandled = true;
                    autoNext = true;// staying here on update is not desired.
                    break;
                case SubCategory.eSubCategoryType.EndPrep:

                    fieldName = "end_prep";
                    tableName = table.weldOutlet.TableName;

                    table.weldOutlet.update(tableName, weldGid, fieldName, newValue, transactionId);

                    keyHandled = true;
                    autoNext = true;// staying here on update is not desired.
                    break;
                // Choosing a fitting also clears the saved part and sizes in
                // updateMultipleColumns; the row is marked as an outlet and the shared tail shows
                // the description in the fitting column.
                case SubCategory.eSubCategoryType.Fitting:
                case SubCategory.eSubCategoryType.WeldOutlet:
                case SubCategory.eSubCategoryType.WeldedFlanges:
                    fieldName = "fitting";
                    tableName = table.weldOutlet.TableNameOutlets;

                    updateMultipleColumns(r1, tableName, "component_gid", weldGid, keyPad.gid, transactionId);

                    r1["component_gid"] = keyPad.gid;
                    r1["piece_type"] = "O";

                    keyHandled = true;
                    autoNext = true;
                    break;
                // Positions apply only to a real fitting; when the row holds the no-fitting gid
                // the position is saved as "0" and shown empty.
                case SubCategory.eSubCategoryType.WeldFitPosition:
                case SubCategory.eSubCategoryType.WeldFitPositionAll:
                    fieldName = "fitting_pos";
                    tableName = table.weldOutlet.TableNameOutlets;
                    newValue = keyPad.desc;
                    string gid = keyPad.gid;
                    string test = (string)r1["component_gid"];
                    if (test == config_vList.ODINoFitting || test == config_vList.ODINoFitting)
                    {
                        gid = "0";
                        newValue = "";
                    }
                    table.weldOutlet.update(tableName, weldGid, fieldName, gid, transactionId);

                    keyHandled = true;
                    autoNext = true;
                    // Tells line listeners about the change, passing the piece name.
                    table.weldLines.fireEvent((string)r1["weld_piece_gid"], (string)r1["piece_name"]);
                    break;
                // Saves the part gid, then its dimension columns, then the part gid again, all
                // under the transaction id that updateMultipleColumns returns; d2 is copied to the
                // row for the size range calculation and the tail shows the size text.
                case SubCategory.eSubCategoryType.WeldFittingSize:

                    fieldName = "fitting_sizes";
                    tableName = table.weldOutlet.TableNameOutlets;
                    transactionId = updateMultipleColumns(r1, tableName, "component_part_gid", weldGid, keyPad.gid, transactionId);
                    table.weldOutlet.d1d2d3d4(tableName, weldGid, keyPad.gid, transactionId);
                    table.weldOutlet.update(tableName, weldGid, "component_part_gid", (string)keyPad.gid, transactionId);

                    r1["component_part_gid"] = keyPad.gid;
                    r1["d2"] = keyPad.d2;// needed to calc size range.

                    keyHandled = true;
                    autoNext = true;
                    break;
                // The diameter gid carries the hidden diameter subcategory and a dash in front of
                // the id; removing that prefix leaves the bare diameter id, which resets the
                // fitting sizes before the tail shows the diameter text.
                case SubCategory.eSubCategoryType.WeldDiameter:
                    fieldName = "diameter_str";
                    tableName = "weldPieces";

                    // clear sizes, when size changes
                    string diameterId = keyPad.gid.Replace(config_vList.HiddenDiametersSubCat + "-", "");
                    table.weldOutlet.resetFittingSizes(dgvPieces, weldGid, diameterId);

                    r1["diameter_id"] = diameterId;
                    keyHandled = true;
                    autoNext = true;
                    break;
                // Length digits are typed into the cell, so nothing is saved here; only a fraction
                // key is kept and pushed into the cell edit.
                case SubCategory.eSubCategoryType.CenterLength:
                case SubCategory.eSubCategoryType.RunLength:
                    autoNext = false;// staying here on update is not desired.
                    newValue = keyPad.gid;
                    if (ComponentKeyPad.oneCharFract.Contains(newValue))
                    {

                        fractionToAdd = newValue;
                        // add it right away
                        r1.EndEdit(); // causes datagrid cellend edit event to fire.
                        keyHandled = true;
                        autoNext = true;
                    }
                return; // datagrid cellend will update
                case SubCategory.eSubCategoryType.MakeOn:

                    fieldName = "make_on";
                    tableName = table.weldOutlet.TableNameOutlets;

                    updateMultipleColumns(r1, tableName, fieldName, weldGid, keyPad.gid, transactionId);

                    keyHandled = true;
                    autoNext = true;
                    break;
                // Quantity returns without setting keyHandled, so another form may still take it.
                case SubCategory.eSubCategoryType.Qty:
                    return; // don't support here.
                // Unlike the function-key path, Notes also accepts AddLine; any other notes key is
                // left unhandled.
                case SubCategory.eSubCategoryType.Notes:
                    autoNext = false;
                    keyHandled = true;
                    dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged; // when a new row is added or the call to setCurrentCell, it also fires the cell changed event.
                    
                    if (keyPad.gid == "AddLine")
                    {
                        dgvPieces.Focus();
                        insertLine();  // new piece or outlet
                    }
                    else if (keyPad.gid == "AddPiece")
                    {
                        dgvPieces.Focus();
                        insertPiece(r1);  // new piece or outlet
                    }
                    else if (keyPad.gid == "AddOutlet")
                    {
                        dgvPieces.Focus();
                        insertOutlet(r1);  // new piece or outlet
                    }
                    else
                    {
                        keyHandled = false; // not for notes.
                    }
                   dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged; // when a new row is added or the call to setCurrentCell, it also fires the cell changed event.

                    return;
                // An unknown category is logged and nothing is written.
                default:
                    log.fatal(eApp.vList, "KeyPadManager_keyPressEvent", true);
                    return;
            }
            #endregion
            // Shared tail for every case that breaks: the shown value is written inside one edit
            // so the grid refreshes once, then the line is validated.
            r1.BeginEdit();
            r1[fieldName] = newValue;
            r1.EndEdit();

            currentRow = r1;// it's convoluted.
            validateLine();
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vList, "frame weld KeyPadManager_keyPressEvent " + ex.Message, true);
            }
        }
        /// <summary>
        /// Validates the whole current line, taken from CurrentLineIdGid, not a single row.
        /// </summary>
        private void validateLine()
        {
            Validate.validateWeldLine(table.weldLines.CurrentLineIdGid, true);
        }
        /// <summary>
        /// Saves field for one record and then clears what depends on it: a make_on change clears
        /// component_gid and the fitting text; a component_gid change, whether direct or reached
        /// from make_on, clears the part gid and sizes; and if the chosen fitting is the no-fitting
        /// one, the position is saved as "0". For example, picking fitting F saves component_gid F
        /// and an empty component_part_gid. The transaction id comes back unchanged.
        /// </summary>
        public string updateMultipleColumns(DataRow r1, string tableName, string field, string lineGid, string newValue, string transactionId)
        {
            // Single quotes are doubled because the gid is placed inside the quoted where text
            // passed to saveNowProject.
            lineGid = lineGid?.Replace("'", "''");
            Update.saveNowProject(tableName, field, newValue, $" where gid='{lineGid}'", transactionId);
            // Taken before field is reassigned below, so it is the new fitting only when the
            // caller passed component_gid, and empty otherwise.
            string fittingGid = field == "component_gid" ? newValue : "";
            if (field == "make_on")
            {
                field = "component_gid";
                Update.saveNowProject(tableName, field, "", $" where gid='{lineGid}'", transactionId);
                r1[field] = "";// on the screen
                r1["fitting"] = "";
            }

            // handle all others updates especially if N/F
            if (field == "component_gid")
            {
                field = "component_part_gid";
                Update.saveNowProject(tableName, field, "", $" where gid='{lineGid}'", transactionId);
                r1[field] = "";//affects the dataGrid.
                r1["fitting_sizes"] = "";

                // This check reads the newly chosen fitting, or the fitting cleared by a make_on
                // change, not the part gid cleared just above.
                if (config_vList.isNoFitting(fittingGid))
                {

                    field = "fitting_pos";
                    Update.saveNowProject(tableName, field, "0", $" where gid='{lineGid}'", transactionId);
                    r1[field] = "";//affects the dataGrid.
                    r1["fitting_pos_key"] = "0";// the db data.
                }
            }
            return transactionId;
        }

        #region Button Events
        private void insertLine()
        {
            table.weldLines.insertNewLinePiece();
        }
        /// <summary>
        /// Throws if r1 is null, since piece_type is read first.
        /// </summary>
        private void insertPiece(DataRow r1)
        {
            // Need to identify which header to add the new piece to.  If you're currently in a "Piece" row, then it's easy..just add the new piece next to it.  If you are in an Outlet row then you
            // need to pick the piece that this outlet was added to...that's the header row...so find it in the datatable.
            DataRow hdrRow;
            if ((string)r1["piece_type"] != "H")
            {
                hdrRow = findRecordInDataView("H", (string)r1["weld_piece_gid"]);
            }
            else
            {
                hdrRow = r1;
            }
            if (hdrRow != null)
            {
                // The header row is the pattern table.weldOutlet.insert copies.
                insert(hdrRow);
            }
            else
            {
                log.fatal(eApp.vList, "InsertPiece failed, row could not be determined.", true);
            }
        }
        /// <summary>
        /// On a header row the pattern is that piece's last outlet, because findRecordInDataView
        /// keeps the last match; a piece with no outlets yields null and only a log entry.
        /// </summary>
        private void insertOutlet(DataRow r1)
        {
            DataRow outletRow;
            if ((string)r1["piece_type"] == "H")
            {
                // user is not on an outlet, so just add it to the end.
                outletRow = findRecordInDataView("O", (string)r1["weld_piece_gid"]);
            }
            else
            {
                outletRow = r1; // they are on an outlet.. use that as a pattern
            }
            if (outletRow != null)
            {
                insert(outletRow);
            }
            else
            {
                log.fatal(eApp.vList, "Insert Outlet failed, row could not be determined.", true);
            }
        }
        /// <summary>
        /// After the insert the edit column is the diameter for a new piece and the active length
        /// column for a new outlet. The full reload moves currentRow to the first row, so the view
        /// is searched by the new gid to put it back on the new row.
        /// </summary>
        private void insert(DataRow r1)
        {
            string newGid = table.weldOutlet.insert(r1);
            string sortMemberPath = (string)r1["piece_type"] == "H" ? "diameter_str" : table.project.InputByCenter == 1 ? "center_length_str" : "run_length_str";

            reloadDataGrid();

            // find the new Outlet;
            int i = 0;
            // The counter follows the view's order, so dv[i] is the same entry the loop matched.
            DataView dv = (DataView)dgvPieces.ItemsSource;
            // The position in the view is used as the index into the view.
            foreach (DataRowView rv in dv)
            {
                DataRow r = rv.Row;
                if ((string)r["gid"] == newGid)
                {
                    currentRow = r;
                    dgvPieces.CurrentItem = dv[i];
                    break;
                }
                i++;
            }
            // set the focus to the new row, and open it up for editing.
            DataGridViewUtils.PositionTo(dgvPieces, newGid, sortMemberPath);
            pieceChangedChangedEvent?.Invoke(table.weldOutlet.TableName, sortMemberPath);
        }

        /// <summary>
        /// Searches every row of the underlying table without stopping, so with several matches the
        /// last one in table order is returned; null means no match or a read error.
        /// </summary>
        internal DataRow findRecordInDataView(string typ, string pieceGid)
        {

            DataRow r1 = null;
            try
            {
                foreach (DataRow rx in ((DataView)dgvPieces.ItemsSource).Table.Rows)
                {
                    if ((string)rx["piece_type"] == typ && (string)rx["weld_piece_gid"] == pieceGid)
                    {
                        r1 = rx;
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vList, "findHeader read error:" + ex.Message, true);
                return null;
            }
            return r1;
        }
        /// <summary>
        /// Runs for every edit regardless of whether the selection event fired, keeping
        /// CurrentPieceGid and the shown line name in step with the edited row.
        /// </summary>
        private void DgvPieces_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // need this to be independent of the CellSelectChanged Event
            DataRowView rView = (DataRowView)e.Row.Item;
            table.weldLines.CurrentPieceGid = (string)rView["gid"];
            // need to grab it, so when the onscreen keyboard is pressed, it's found later.
            CurrentPieceOutletRow = (DataRowView)e.Row.Item;
            Weld_selectedPipeChangedEvent((string)CurrentPieceOutletRow["gid"], (string)CurrentPieceOutletRow["line_name"]);
        }
        /// <summary>
        /// Only text columns are saved here; combo columns save through valueChanged. The typed
        /// text plus any pending fraction is validated and converted, and setLineFieldValue
        /// returning true triggers a line validation and a line event. Length columns always go
        /// through so run and center lengths recalculate. On an exception the row edit and the grid
        /// edit are both cancelled.
        /// </summary>
        private void DgvPieces_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                DataRow r1 = ((DataRowView)e.Row.Item).Row;
                if (r1 == null) { return; } // on the new line.
                if (((DataGridColumn)e.Column).GetType().Name != "DataGridTextColumn") { return; } // only handle templates when using the onscreen keypad.
                // The binding path is the data column name the cell is bound to.
                string columnName = ((Binding)(((DataGridBoundColumn)e.Column).Binding)).Path.Path;

                object oldValue = ((TextBox)e.EditingElement).Text + fractionToAdd;// this code is here in case the cancel works and it gets messed up.
                object newValue2 = ((DataRowView)e.Row.Item).Row[columnName];
                // Cleared before validation so a fraction is never applied to a second edit.
                fractionToAdd = "";
                r1.BeginEdit();
                string lineGid = (string)r1["gid"];// handles glitches when editing a newly added row.
                object newValue;
                if (ValidateCell.cellValidatePieces(r1, columnName, table.weldOutlet.TableName, (string)oldValue, out newValue))
                {
                    if (newValue2 != oldValue || columnName.Contains("length"))
                    {
                        // nothing changed if these are null.
                        // need to be able to change centerlength to run to cause the recalc sizerange.
                        if (table.weldOutlet.setLineFieldValue(r1, columnName, newValue))
                        {
                            validateLine();
                            table.weldLines.fireEvent((string)r1["line_gid"], (string)r1["piece_name"]);
                        }
                    }
                }
                r1.EndEdit();
            }
            catch (Exception ex)
            {
                log.warn(eApp.vList, "frame weldPieces.DgvPieces_CellEditEnding ex:" + ex.Message);
                (e.Row.Item as DataRowView)?.Row.CancelEdit();
                e.Cancel = true;
            }
        }


        #endregion
        #region toolbars
        /// <summary>
        /// Duplicates the current row according to its piece type; the grid reloads even when the
        /// duplicate failed.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow r1 = ((DataRowView)dgvPieces.CurrentItem).Row;
                table.weldOutlet.duplicate(r1, (string)r1["piece_type"]);// if one, then both.

            }
            catch (Exception ex)
            {
                log.warn(eApp.vList, "frame weldPieces.BtnAdd_MouseDown() ex:" + ex.Message);// Null reference often.
            }
            reloadDataGrid();
        }
        /// <summary>
        /// Deletes the current row through the outlet table, then reloads whether or not the delete
        /// succeeded.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow r1 = ((DataRowView)dgvPieces.CurrentItem).Row;

                table.weldOutlet.delete(r1);// if one, then both.

            }
            catch (Exception ex)
            {
                log.warn(eApp.vList, "frame weldPieces.BtnDelete_MouseDown() ex:" + ex.Message);// Null reference often.
            }
            reloadDataGrid();
        }
        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            vList.helpers.Zoom.to(sender);
        }
        #endregion
        #region Combobox rendering:
        private void dgvPieces_Selected(object sender, RoutedEventArgs e)
        {
            //  Important to see it in edit mode. Otherwise the comboboxes must be double clicked.
            if (e.OriginalSource.GetType() == typeof(DataGridCell))
            {
                // Starting the edit on selection puts the cell straight into edit mode.
                DataGrid grd = (DataGrid)sender;
                grd.BeginEdit(e);
            }
        }
        /// <summary>
        /// Maps the combo's name to a keypad category and fills its dropdown. A fitting combo uses
        /// the outlet list only when make_on is exactly "No"; any other value, or no row at all,
        /// uses the general fitting list. The dropdown is set only when that category has entries.
        /// </summary>
        private void popupOpen(object sender, DataGrid dataGrid)
        {
            GridComboBox cboBox = (GridComboBox)sender;

            SubCategory.eSubCategoryType eType;

            DataRow r1 = ((DataRowView)dgvPieces.CurrentItem)?.Row ?? currentRow;
            bool transition = (string)r1?["make_on"] != "No";
            switch (cboBox.Name)
            {
                case "diameter_str":// diameterID
                    eType = SubCategory.eSubCategoryType.WeldDiameter;
                    break;
                case "end_prep":
                    eType = SubCategory.eSubCategoryType.EndPrep;
                    break;
                case "color_name":// design type key
                    eType = SubCategory.eSubCategoryType.Color;
                    break;
                case "fitting":
                    if (transition)
                    {
                        eType = SubCategory.eSubCategoryType.Fitting;
                    }
                    else
                    {
                        eType = SubCategory.eSubCategoryType.WeldOutlet;
                    }
                    break;
                case "fitting_sizes":
                    eType = SubCategory.eSubCategoryType.WeldFittingSize;
                    break;
                case "fitting_pos":// fitting position key
                    // With ShowOutAt45 "on" the restricted position list is used, otherwise the
                    // full one.
                    eType = configNameSpace.config_vList.ShowOutAt45 == "on" ? SubCategory.eSubCategoryType.WeldFitPosition : SubCategory.eSubCategoryType.WeldFitPositionAll;
                    break;
                case "make_on":
                    eType = SubCategory.eSubCategoryType.MakeOn;
                    break;
                default:
                    throw new Exception("weld pieces popup open ");
            }
            if(table.componentKeyPad.dAll[eType].Count > 0)
            {
                dataGrid.ItemsSource = table.componentKeyPad.dAll[eType]["dropdown"].dropDown;
            }
        }
        /// <summary>
        /// Turns a combo pick into a keypad press: the selected key finds the keypad entry in the
        /// category, which is then sent with the entry's own category, so picks and keypad presses
        /// save the same way.
        /// </summary>
        private void valueChanged(object sender)
        {
            //allows database load to fire it first
            if (!fileManager.projectIsOpen) { return; }
            GridComboBox cboBox = (GridComboBox)sender;
            KeyValuePair<string, string> nv = (KeyValuePair<string, string>)cboBox.selection;
            string code = nv.Key;
            DataRow r1 = ((DataRowView)dgvPieces.CurrentItem)?.Row ?? currentRow;
            bool transition = (string)r1?["make_on"] != "No";
            SubCategory.eSubCategoryType eType;
            switch (cboBox.Name)
            {
                case "diameter_str":// diameterID
                    eType = SubCategory.eSubCategoryType.WeldDiameter;
                    break;
                case "end_prep":
                    eType = SubCategory.eSubCategoryType.EndPrep;
                    break;
                case "color_name":// design type key
                    eType = SubCategory.eSubCategoryType.Color;
                    break;
                case "fitting":// same as outlet
                    if (transition)
                    {
                        eType = SubCategory.eSubCategoryType.Fitting;
                    }
                    else
                    {
                        eType = SubCategory.eSubCategoryType.WeldOutlet;
                    }
                    break;
                case "fitting_sizes":
                    eType = SubCategory.eSubCategoryType.WeldFittingSize;
                    break;
                case "fitting_pos":// fitting position key
                    eType = configNameSpace.config_vList.ShowOutAt45 == "on" ? SubCategory.eSubCategoryType.WeldFitPosition : SubCategory.eSubCategoryType.WeldFitPositionAll;
                    break;
                case "make_on":
                    eType = SubCategory.eSubCategoryType.MakeOn;
                    break;
                default:
                    throw new Exception("thread pieces valueChanged");
            }
            // Throws if the selected key is not in that category's dictionary.
            ComponentKeyPad.KeyPad keyPad = table.componentKeyPad.dAll[eType][code];
            bool undoTriggered = false;
            bool autoNext = false;
            KeyPadManager_keyPressEvent("combo", keyPad.scType, keyPad, ref autoNext, ref undoTriggered);
        }
        /// <summary>
        /// Only the pipe name combo is served here, always from the weld pipe list.
        /// </summary>
        private void pipe_name_popupOpen(object sender, DataGrid dataGrid)
        {
            SubCategory.eSubCategoryType eType = SubCategory.eSubCategoryType.Fitting;
            GridComboBox cboBox = (GridComboBox)sender;

            switch (cboBox.Name)
            {
                case "pipe_name":
                    eType = SubCategory.eSubCategoryType.WeldPipe;
                    break;
                default:
                    throw new Exception("weld lines popupopen ");
            }
            dataGrid.ItemsSource = table.componentKeyPad.dAll[eType]["dropdown"].dropDown;
        }
        /// <summary>
        /// Same path as valueChanged, fixed to the weld pipe category.
        /// </summary>
        private void pipe_name_valueChanged(object sender)
        {
            if (!fileManager.projectIsOpen) { return; }
            GridComboBox cboBox = (GridComboBox)sender;
            KeyValuePair<string, string> nv = (KeyValuePair<string, string>)cboBox.selection;
            string code = nv.Key;
            SubCategory.eSubCategoryType eType;
            switch (cboBox.Name)
            {
                case "pipe_name":
                    eType = SubCategory.eSubCategoryType.WeldPipe;
                    break;
                default:
                    throw new Exception("weld lines valuechanged");
            }
            ComponentKeyPad.KeyPad keyPad = table.componentKeyPad.dAll[eType][code];
            bool temp = false;
            bool autoNext = false;
            KeyPadManager_keyPressEvent("combo", keyPad.scType, keyPad, ref autoNext, ref temp);
        }
        #endregion 
        /// <summary>
        /// Opens the bulk change page for the current cell's column, against the piece table for a
        /// header row and the outlet table otherwise.
        /// </summary>
        private void cmEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null) { return; }
                string columnName = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r1 = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                string tableName = r1["piece_type"].ToString() == "H" ? table.weldOutlet.TableName : table.weldOutlet.TableNameOutlets;
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(r1, columnName, "", tableName));
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vList, "cmEdit_Click error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Always bulk changes the diameter on the piece table, whatever column is current.
        /// </summary>
        private void cmEditPipeSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null) { return; }
                string columnName = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r1 = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                // handle pipe size edit

                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(r1, columnName, "diameter_str",
                    table.weldOutlet.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vList, "cmEditPipeSize_Click error:" + ex.Message, true);
            }
        }
        private void cmEditFittingSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null) { return; }
                string columnName = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r1 = ((DataRowView)dgvPieces.CurrentCell.Item).Row;

                // Sizes can only be bulk changed once the row has a part selected.
                if (r1["component_part_gid"].ToString() == "")
                {
                    MsgBox.Show("Please define a size.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(r1, columnName, "fittingAndSize", table.weldOutlet.TableNameOutlets));
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vList, "cmEditPipeSize_Click error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Opens the move page for the current row, passing both the weld and thread table names.
        /// </summary>
        private void cmMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null) { return; }
                DataRow r1 = ((DataRowView)dgvPieces.CurrentCell.Item).Row;

                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new MoveTo.MoveToInfo(r1, table.weldOutlet.TableName, table.threadLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vList, "cmMove_Click error:" + ex.Message, true);
            }
        }
    }
}
