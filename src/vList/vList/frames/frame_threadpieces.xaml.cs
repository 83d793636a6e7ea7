/*
 * Shows the thread pieces of the current line in a data grid, and turns keypad presses, combo
 * picks, cell edits, buttons and context-menu choices into updates on
 * vListData.table.threadPieces. Page_Loaded fills the headers and loads the grid before it
 * subscribes to the shared static events. Page_Unloaded removes them again, and eventsOn clears
 * them before adding, so each handler is attached at most once. The piece being worked on is kept
 * in currentRow and mirrored into threadLines.CurrentPieceGid and the static
 * CurrentPieceOutletRow, which other handlers fall back on. Most changes end in reloadDataGrid,
 * which re-reads and rebinds the table, and in validateLine, which rechecks the current thread
 * line.
 */
using ControlLib;
using configNameSpace;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using BelsaVia;
using ZenbeRel;
using vListWizard;
using vList.helpers;
using vList.Managers;
using vListData;
namespace vList.frames
{
    public partial class frameThreadPieces : Page, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Static, so one value is shared by every instance of the page. It is set by
        /// DgvPieces_BeginningEdit and by dgvPieces_ContextMenuOpening to the row being edited or
        /// right-clicked.
        /// </summary>
        public static DataRowView CurrentPieceOutletRow { get; set; }
        /// <summary>
        /// Row that the keypad, the fitting buttons and the context menu act on. It is cleared at
        /// the start of every selection change and set from the grid's current item, from row 0
        /// after a resetting reload, from a newly inserted piece, or when the context menu opens.
        /// While it is null, both fitting buttons return at once.
        /// </summary>
        private DataRow currentRow;
        /// <summary>
        /// Static handle to the grid of the most recently constructed page, assigned in the
        /// constructor.
        /// </summary>
        public static DataGrid DgvPieces;
        public frameThreadPieces()
        {
            InitializeComponent();
            DgvPieces = dgvPieces;
            // The context is set to null before this page, so the bindings see a change even if
            // the context already held this instance.
            DataContext = null;
            DataContext = this;
        }

        /// <summary>
        /// Raised with the table name, the current column's sort member path and, on a selection
        /// change, the selected row view. After an insert no row is passed, so listeners get the
        /// default null.
        /// </summary>
        public static event pieceChangedEventDelegate pieceChangedChangedEvent;
        public delegate void pieceChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);

        #region events

        /// <summary>
        /// eventsOff runs first, so a second Loaded without an Unloaded in between does not attach
        /// the handlers twice and run every update twice.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
            dgvPieces.ContextMenuOpening += dgvPieces_ContextMenuOpening;
            Lines.LineChanged += Lines_LineChanged;
            Lines.updatePipePieceImage += Weld_selectedPipeChangedEvent;
            config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;
            ComponentKeyPad.componentKeyPadChangedEvent += ComponentKeyPad_componentKeyPadChangedEvent;
            dgvPieces.CellEditEnding += DgvPieces_CellEditEnding;
            dgvPieces.BeginningEdit += DgvPieces_BeginningEdit;
            Update.propertyChangedEvent += Update_propertyChangedEvent;
            UtilityFunctions.events += UtilityFunctions_events;

            btnAddStartFitting.MouseUp += BtnAddStartFitting_MouseUp;
            btnAddSecondFitting.MouseUp += BtnAddSecondFitting_MouseUp;
            btnMoveGG.MouseUp += BtnMoveGG_MouseUp;
        }
        /// <summary>
        /// Removing a C# event handler that is not attached has no effect, so this can run before
        /// eventsOn ever has.
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
            dgvPieces.ContextMenuOpening -= dgvPieces_ContextMenuOpening;
            Lines.LineChanged -= Lines_LineChanged;
            Lines.updatePipePieceImage -= Weld_selectedPipeChangedEvent;
            config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;
            ComponentKeyPad.componentKeyPadChangedEvent -= ComponentKeyPad_componentKeyPadChangedEvent;
            dgvPieces.CellEditEnding -= DgvPieces_CellEditEnding;
            dgvPieces.BeginningEdit -= DgvPieces_BeginningEdit;
            Update.propertyChangedEvent -= Update_propertyChangedEvent;
            UtilityFunctions.events -= UtilityFunctions_events;

            btnAddStartFitting.MouseUp -= BtnAddStartFitting_MouseUp;
            btnAddSecondFitting.MouseUp -= BtnAddSecondFitting_MouseUp;
            btnMoveGG.MouseUp -= BtnMoveGG_MouseUp;
        }
        /// <summary>
        /// Only a change to a thread line's pipe_type_gid revalidates the line; updates to any
        /// other table or column are ignored.
        /// </summary>
        private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
        {
            if (tableName == table.threadLines.TableName && columnName == "pipe_type_gid")
            {
                validateLine();
            }
        }
        /// <summary>
        /// For "typical" the table is re-read and rebound here, and the page is made visible even
        /// if the table is empty, without resetting currentRow. The bulk, undo/redo, move and
        /// autosplit actions go through reloadDataGrid, which also moves currentRow to row 0. Any
        /// other action is ignored.
        /// </summary>
        private void UtilityFunctions_events(string action)
        {
            if (action == "typical")
            {
                vListData.table.threadPieces.read();
                this.Visibility = System.Windows.Visibility.Visible;
                dgvPieces.ItemsSource = vListData.table.threadPieces.dtPieces.DefaultView;
            }
            else if (action == "bulkdelete" || action == "bulkchange" || action == "typical")
            {
                reloadDataGrid();
            }
            else if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose" || action == "autosplit" || action == "MoveGG")
            {
                reloadDataGrid();
            }
        }
        /// <summary>
        /// Any configuration change re-localizes, because localize also reads
        /// config_vList.showAllColumns to show or hide the name column.
        /// </summary>
        void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }
        private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType)
        {
            bindControls();
        }
        /// <summary>
        /// Shows the given name in LineId. It runs for Lines.updatePipePieceImage and is also
        /// called directly by this page whenever another piece becomes current.
        /// </summary>
        void Weld_selectedPipeChangedEvent(string pieceGid, string name)
        {
            LineId.Text = name;
        }
        /// <summary>
        /// Any line change, whatever its action, re-reads the pieces and moves currentRow back to
        /// the first row.
        /// </summary>
        private void Lines_LineChanged(string action, string tableName, string gid)
        {
            reloadDataGrid();
        }
        /// <summary>
        /// Publishes the newly selected piece. It stores the row in currentRow and its gid in
        /// threadLines.CurrentPieceGid, has threadLines fire its line event with the piece's
        /// line_gid and piece_name, and then raises pieceChangedChangedEvent.
        /// </summary>
        private void DgvPieces_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Cleared first, so a selection with no current item leaves no stale row for the
            // keypad or the fitting buttons.
            currentRow = null;
            if (((DataGrid)sender).CurrentItem == null)
            {
                return;
            }

            // The handler is detached while the listeners run, so a selection change they cause in
            // this grid does not re-enter this method. It is attached again at the end.
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
            DataRow r = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
            currentRow = r;
            // The keypad handler looks this gid up again in the bound table when currentRow is
            // null.
            vListData.table.threadLines.CurrentPieceGid = (string)r["gid"];
            vListData.table.threadLines.fireEvent((string)r["line_gid"], (string)r["piece_name"]);

            // Null when no column is current; listeners then receive a null sort path.
            string sortMemberPath = ((DataGrid)sender).CurrentColumn?.SortMemberPath?.ToString();

            pieceChangedChangedEvent?.Invoke(vListData.table.threadPieces.TableName, sortMemberPath, (DataRowView)dgvPieces.CurrentItem);

            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
        }
        #endregion

        #region methods
        /// <summary>
        /// Headers and data come before eventsOn, so no shared event handler runs while the grid is
        /// still unbound. reloadDataGrid(false) reads the table only if it is empty and keeps the
        /// current selection.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            reloadDataGrid(false);
            eventsOn();
        }
        /// <summary>
        /// Detaches every handler, so the page stops reacting to shared events once it is unloaded.
        /// CancelEdit before CommitEdit drops any pending cell edit instead of saving it, and
        /// leaves the grid out of edit mode.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
            dgvPieces.CancelEdit();
            dgvPieces.CommitEdit();
        }
        /// <summary>
        /// Re-reads and rebinds the pieces. With reset true, the default, the table is always read,
        /// row 0 becomes currentRow, its name is shown, and validateLine waits for the next layout
        /// pass. With reset false the table is read only when it is empty. Errors are logged as
        /// warnings and not rethrown.
        /// </summary>
        void reloadDataGrid(bool reset = true)
        {
            try
            {
                // For example, Page_Loaded passes false, so rows that are already loaded are bound
                // as they are, while a button handler passes nothing and forces a fresh read.
                if (reset || table.threadPieces.isEmpty)
                {
                    vListData.table.threadPieces.read();
                }
                if (table.threadPieces.isEmpty)
                {
                    // With nothing to show, the page is hidden, and the grid's ItemsSource and the
                    // fitting headers stay as they were.
                    this.Visibility = System.Windows.Visibility.Hidden;
                    return;
                }
                this.Visibility = System.Windows.Visibility.Visible;
                dgvPieces.ItemsSource = vListData.table.threadPieces.dtPieces.DefaultView;
                if (reset)
                {
                    // Row 0 of the table, not of the sorted view, becomes the current row.
                    currentRow = table.threadPieces.dtPieces.Rows[0];
                    Weld_selectedPipeChangedEvent((string)currentRow["gid"], (string)currentRow["piece_name"]);
                    // Validation is deferred to LayoutUpdated so that it runs after the grid has
                    // laid out the new rows. The handler removes itself, so it runs once per
                    // reload.
                    dgvPieces.LayoutUpdated += DgvPieces_LayoutUpdated;
                }
                // Each fitting column is collapsed when threadPieces reports no start or no second
                // fitting part, and shown otherwise.
                this.hdrStartFitting.Visibility = table.threadPieces.hasComponentPartGidStart ? Visibility.Visible : Visibility.Collapsed;
                this.hdrSecondFitting.Visibility = table.threadPieces.hasComponentPartGidSecond ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vList, "Frame weld pieces.reloadDataGrid " + ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribing first matters because LayoutUpdated is raised on every layout pass, not
        /// just the one after the reload.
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
        /// Sets the column headers from the Lines strings and the button tooltips and images
        /// through res. The name argument is not read; the method is subscribed to
        /// res.localizationEvent and is also called with no argument.
        /// </summary>
        public void localize(string name = "")
        {
            this.hdrRefNum.Header = Lines.strRefNum;
            this.hdrRunLength.Header = Lines.strLength;
            this.hdrFitting.Header = Lines.strFitting;
            this.hdrPipeName.Header = Lines.strPipeType;
            this.hdrFittingSizes.Header = Lines.strFitSizes;
            this.hdrDiameter.Header = Lines.strDiameter;
            this.hdrColorCode.Header = Lines.strColorCode;
            this.hdrEndPrep.Header = Lines.strEndPrep;
            this.hdrMakeOn.Header = Lines.strMakeOn;
            this.hdrNotes.Header = Lines.strNotesThread;
            // Because this runs on every configuration change, toggling showAllColumns shows or
            // hides the name column at once.
            this.hdrName.Visibility = config_vList.showAllColumns ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            this.hdrQty.Header = "Qty";
            btnAddStartFitting.ToolTip = "Add Start Fitting";
            btnAddStartFitting.ImageSource = res.imageSource("Start_Fitting");
            btnAddStartFitting.ImageSourceHover = res.imageSource("Start_Fitting_H");
            btnAddSecondFitting.ToolTip = "Add Second End Fitting";
            btnAddSecondFitting.ImageSource = res.imageSource("Second_Fitting");
            btnAddSecondFitting.ImageSourceHover = res.imageSource("Second_Fitting_Hover");
            btnMoveGG.ToolTip = res.Str("Move Grooved to Weld");
            btnMoveGG.ImageSource = res.imageSource("moveGrooved");
            btnMoveGG.ImageSourceHover = res.imageSource("moveGrooved_H");
            // These two headers and the fitting-button tooltips are fixed text rather than res.Str
            // lookups; the \n splits each header over two lines.
            this.hdrSecondFitting.Header = "Second Fitting\nName";
            this.hdrStartFitting.Header = "Start Fitting\nName";
        }

        #region btn
        /// <summary>
        /// Opens the fitting picker for currentRow's second end and writes
        /// component_part_gid_second from the result left in config. It writes empty when the
        /// picker is cancelled or FitCat is "None", and FitPart when that is set. Otherwise it
        /// writes the FitCom part for the row's diameter_id. When no part is found, a message is
        /// shown and the field is left as it was.
        /// </summary>
        private void BtnAddSecondFitting_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (currentRow == null)
            {
                return;
            }
            // The lines below read Page80_PickAFitting.isCanceled and config.FitCat, FitPart and
            // FitCom straight after goToPage returns.
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAFitting, true, new Page80_PickAFitting.Args("threadSecondFitting", currentRow));
            if (Page80_PickAFitting.isCanceled || vListData.table.config.FitCat == "None")
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_second", "");
            }
            else if (vListData.table.config.FitPart != "")
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_second", vListData.table.config.FitPart);
            }
            else
            {
                // diameter_id is unboxed as long, so the column must hold a 64-bit integer; any
                // other stored type throws InvalidCastException here.
                long diameter_id = (long)currentRow["diameter_id"];
                string gid = vListData.table.componentParts.getPartGid(vListData.table.config.FitCom, diameter_id);
                if (gid == "")
                {
                    BelsaVia.MsgBox.Show("A size was not found for the selected component", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
                else
                {
                    vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_second", gid);
                }
            }
            reloadDataGrid();
        }
        /// <summary>
        /// Opens the move-grooved wizard page with no arguments. The grid is reloaded only if a
        /// "MoveGG" action then arrives through UtilityFunctions.events.
        /// </summary>
        private void BtnMoveGG_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vWizard.goToPage(vWizard.eWizardPage.p65_MoveGG, true, null);
        }
        /// <summary>
        /// Works like the second-fitting button, but for the start end, and it also sets
        /// makeon_start: "N" with no fitting, "B" for a bull tee, "Y" otherwise. There is no lookup
        /// by diameter here, so an empty FitPart clears the start fitting.
        /// </summary>
        private void BtnAddStartFitting_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (currentRow == null)
            {
                return;
            }
            // The same id goes to every update this click makes, so all of them carry the same
            // ssGidIsp value.
            string ssGidIsp = Guid.NewGuid().ToString();
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAFitting, true, new Page80_PickAFitting.Args("threadStartFitting", currentRow));
            if (Page80_PickAFitting.isCanceled || vListData.table.config.FitCat == "None" || vListData.table.config.FitPart == "")
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_start", "", ssGidIsp);
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "makeon_start", "N", ssGidIsp);
            }
            else
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_start", vListData.table.config.FitPart, ssGidIsp);
                if (Page80_PickAFitting.isBullTee)
                {
                    vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "makeon_start", "B", ssGidIsp);
                }
                else
                {
                    vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "makeon_start", "Y", ssGidIsp);
                }
            }
            reloadDataGrid();
        }
        #endregion

        #region keypress
        /// <summary>
        /// Applies one keypad key to a piece row. It finds the target row, then either runs a
        /// function key, or writes the key's value for its subcategory to threadPieces and to the
        /// row and revalidates the line. On return, keyHandled tells the caller whether the key was
        /// consumed, and autoNext whether to move on.
        /// </summary>
        public void KeyPadManager_keyPressEvent(
            string actionName,
            SubCategory.eSubCategoryType eType,
            ComponentKeyPad.KeyPad keyPad,
            ref bool autoNext,
            ref bool keyHandled,
            string key = "")
        {
            // Cleared first, so every early return leaves autoNext false.
            autoNext = false;
            if (keyHandled || keyPad == null)
            {
                return;
            }

            // With no rows there is nothing to act on, so the key is left unhandled.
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
            catch { }

            // If no row is current, the piece last picked anywhere is found by its gid through
            // threadLines.CurrentPieceGid. If neither gives a row, the key is left unhandled.
            if (r1 == null)
            {
                foreach (DataRow r in ((DataView)dgvPieces.ItemsSource).Table.Rows)
                {
                    if ((string)r["gid"] == table.threadLines.CurrentPieceGid)
                    {
                        r1 = r;
                        break;
                    }
                }
            }

            // Keeping the found row means later keys and button presses use it as well.
            currentRow = r1;

            // Function keys are handled even without a row; AddPiece with a null r1 is logged by
            // insertPiece instead of inserting. Any other function key is still marked handled.
            // The selection handler is detached so that repositioning after an insert does not
            // publish the selection again.
            if (eType == SubCategory.eSubCategoryType.FunctionKeys)
            {
                autoNext = false;
                dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
                if (keyPad.gid == "AddPiece")
                {
                    dgvPieces.Focus();
                    insertPiece(r1);
                }
                dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
                keyHandled = true;
                autoNext = false;
                return;
            }

            // Every other subcategory needs a row; without one the key stays unhandled.
            if (r1 == null)
            {
                return;
            }
            string sColumn = "";
            string sTable = "";
            string gid = (string)r1["gid"];
            string sValue = keyPad.desc;
            // A new id for each key press, passed to every update that this key makes.
            string ssGidIsp = Guid.NewGuid().ToString();

            try
            {
                switch (eType)
                {
                    case SubCategory.eSubCategoryType.WeldPipe:
                        // Weld pipe keys are not handled on this page. The throw is caught below
                        // and logged as fatal.
                        throw new Exception("frame threadPieces weld pipe");

                    case SubCategory.eSubCategoryType.ThreadPipe:
                        sColumn = "pipe_type_gid";
                        sTable = "threadPieces";
                        vListData.table.threadPieces.update(sTable, gid, sColumn, keyPad.gid, ssGidIsp);
                        // The row gets the display name now. sValue then becomes the gid, which
                        // the shared code after the switch writes into pipe_type_gid.
                        r1["pipe_name"] = sValue;
                        sValue = keyPad.gid;
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.Color:
                        sColumn = "color_name";
                        sTable = "threadPieces";
                        vListData.table.threadPieces.update(sTable, gid, sColumn, sValue, ssGidIsp);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.Qty:
                        // Qty keys are ignored and left unhandled.
                        return;

                    case SubCategory.eSubCategoryType.EndPrep:
                        sColumn = "end_prep";
                        sTable = "threadPieces";
                        vListData.table.threadPieces.update(sTable, gid, sColumn, sValue, ssGidIsp);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.EndPrepThread:
                        sColumn = "end_prep";
                        sTable = "threadPieces";
                        vListData.table.threadPieces.update(sTable, gid, sColumn, sValue, ssGidIsp);
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.Fitting:
                    // A new fitting clears its size: the part gid and the fitting_sizes text are
                    // blanked in storage and in the row, and the code after the switch writes the
                    // key description into the fitting column.
                    case SubCategory.eSubCategoryType.ISPDropFitting:
                        sColumn = "fitting";
                        sTable = "threadPieces";
                        vListData.table.threadPieces.update(sTable, gid, "component_gid", keyPad.gid, ssGidIsp);
                        r1["component_gid"] = keyPad.gid;

                        vListData.table.threadPieces.update(sTable, gid, "component_part_gid", "", ssGidIsp);
                        r1["component_part_gid"] = "";

                        r1["fitting_sizes"] = "";
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.ThreadFittingSizes:
                        sColumn = "fitting_sizes";
                        sTable = "threadPieces";
                        // Choosing a size stores the part gid and passes it to d1d2d3d4. The name
                        // that updateSecondFitting returns is shown as second_fitting_name, and
                        // fitting_sizes gets the key description after the switch.
                        vListData.table.threadPieces.update(sTable, gid, "component_part_gid", keyPad.gid, ssGidIsp);
                        vListData.table.threadPieces.d1d2d3d4(sTable, gid, keyPad.gid, ssGidIsp);

                        /*set second fitting*/
                        string n = vListData.table.threadPieces.updateSecondFitting(sTable, gid, ssGidIsp);
                        r1["second_fitting_name"] = n;

                        r1["component_part_gid"] = keyPad.gid;
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.ThreadDiameter:
                        sColumn = "diameter_str";
                        sTable = "threadPieces";

                        // Every occurrence of HiddenDiametersSubCat followed by a dash is removed
                        // from the key gid. For example, if that value were "H", "H-12" would
                        // become "12"; a gid without it passes through unchanged.
                        string diameterGid = keyPad.gid.Replace(config_vList.HiddenDiametersSubCat + "-", "");

                        vListData.table.threadPieces.update(sTable, gid, "diameter_id", diameterGid, ssGidIsp);

                        // resetFittingSizes receives r1 while the row still holds the old
                        // diameter_id, which is overwritten just after.
                        vListData.table.threadPieces.resetFittingSizes(r1, diameterGid, ssGidIsp);

                        r1["diameter_id"] = diameterGid;
                        r1["d1"] = diameterGid;
                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.Length:
                        // Length keys write no value here. A one-character fraction key is kept in
                        // fractionToAdd and appended to the typed text when the cell edit ends;
                        // r1.EndEdit closes any pending row edit first. Other length keys return
                        // unhandled.
                        autoNext = false;
                        sValue = keyPad.gid;
                        if (ComponentKeyPad.oneCharFract.Contains(sValue))
                        {
                            fractionToAdd = sValue;
                            r1.EndEdit();
                            keyHandled = true;
                            autoNext = true;
                        }
                        return;

                    case SubCategory.eSubCategoryType.MakeOn:
                        // A make-on change clears the fitting, its size and the second fitting,
                        // both in the row and in storage, so the row keeps no fitting chosen
                        // before the change.
                        sColumn = "make_on";
                        sTable = "threadPieces";
                        vListData.table.threadPieces.update(sTable, gid, sColumn, keyPad.gid, ssGidIsp);
                        r1["component_gid"] = "";
                        r1["fitting"] = "";
                        r1["component_part_gid"] = "";
                        r1["fitting_sizes"] = "";

                        vListData.table.threadPieces.update(sTable, gid, "component_gid", "", ssGidIsp);
                        vListData.table.threadPieces.update(sTable, gid, "component_part_gid", "", ssGidIsp);

                        r1["component_part_gid_second"] = "";
                        r1["second_fitting_name"] = "";
                        vListData.table.threadPieces.update(sTable, gid, "component_part_gid_second", "", ssGidIsp);

                        keyHandled = true;
                        autoNext = true;
                        break;

                    case SubCategory.eSubCategoryType.NotesThread:
                        // Notes keys also act as command keys: AddLine inserts a line and AddPiece
                        // a piece. Any other key is handed back as unhandled. The selection
                        // handler is detached for the same reason as with function keys.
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
                        else
                        {
                            keyHandled = false;
                        }
                        dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
                        return;
                }
                // Every case that reaches here has set sColumn. That column is then set to the
                // keypad description, or for the pipe type to the gid that update() above stored.
                r1.BeginEdit();
                r1[sColumn] = sValue;
                r1.EndEdit();
                // Runs after every value written through this shared path, so the line's validity
                // reflects the new value at once.
                validateLine();
            }
            catch (Exception ex)
            {
                // Every failure, including the weld-pipe throw, is logged as fatal; keyHandled
                // keeps whatever value it had when the exception was thrown.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "frame thread KeyPadManager_keyPressEvent " + ex.Message, true);
            }
        }
        /// <summary>
        /// Validates the line whose gid threadLines.CurrentLineIdGid holds, which is not taken from
        /// currentRow.
        /// </summary>
        private void validateLine()
        {
            vListData.Validate.validateThreadLine(vListData.table.threadLines.CurrentLineIdGid, true);
        }
        private void insertLine()
        {
            vListData.table.threadLines.insertNewLinePiece();
        }
        /// <summary>
        /// Inserts a piece based on r1. A null row or an exception is logged as fatal and does not
        /// reach the caller.
        /// </summary>
        private void insertPiece(DataRow r1)
        {
            try
            {
                if (r1 != null)
                {
                    insert(r1);
                }
                else
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "thread pieces insertPiece r1 is null", true);
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "thread pieces insertPiece ex:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Inserts a piece based on r1 and reloads, which moves currentRow to row 0. It then finds
        /// the new gid in the view, makes it current, positions the grid on its length cell, and
        /// raises pieceChangedChangedEvent for length_str with no row.
        /// </summary>
        private void insert(DataRow r1)
        {
            string gid = vListData.table.threadPieces.insert(r1);
            string columnName = "length_str";
            reloadDataGrid();
            // i counts rows in the view's current order, so dv[i] is the row view of the match.
            int i = 0;
            DataView dv = (DataView)dgvPieces.ItemsSource;
            foreach (DataRowView rv in dv)
            {
                DataRow r = rv.Row;
                if ((string)r["gid"] == gid)
                {
                    currentRow = r;
                    dgvPieces.CurrentItem = dv[i];
                    break;
                }
                i++;
            }

            BelsaVia.DataGridViewUtils.PositionTo(dgvPieces, gid, columnName);

            pieceChangedChangedEvent?.Invoke(vListData.table.threadPieces.TableName, columnName);
        }
        /// <summary>
        /// Scans every row of the bound table, not just those the view shows, for a matching
        /// piece_type and weld_piece_gid. When several rows match, the last one is returned; null
        /// is returned when none match or when the read fails.
        /// </summary>
        internal DataRow findRecordInDataView(string typ, string pieceGid)
        {
            DataRow r1 = null;
            try
            {
                DataView dv = (DataView)dgvPieces.ItemsSource;
                foreach (DataRow r in dv.Table.Rows)
                {
                    if ((string)r["piece_type"] == typ && (string)r["weld_piece_gid"] == pieceGid)
                    {
                        r1 = r;
                    }
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "findHeader read error:" + ex.Message, true);
                return null;
            }
            return r1;
        }
        #endregion
        #endregion

        private void DgvPieces_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // Before the edit begins, records the row being edited as CurrentPieceOutletRow and
            // shows its piece name.
            CurrentPieceOutletRow = (DataRowView)e.Row.Item;
            Weld_selectedPipeChangedEvent((string)CurrentPieceOutletRow["gid"], (string)CurrentPieceOutletRow["piece_name"]);
        }

        //gets called after enter is pressed in a data grid
        private void DgvPieces_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                DataRow r1 = ((DataRowView)e.Row.Item).Row;
                if (r1 == null)
                {
                    return;
                }
                // Only text columns are handled here; any other column type returns without
                // writing.
                if (e.Column.GetType().Name != "DataGridTextColumn")
                {
                    return;
                }
                // The binding path names the row column being edited, such as length_str.
                string sortMemberPath = ((System.Windows.Data.Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                // A fraction picked by a length key is appended to the typed text. fractionToAdd
                // is cleared straight after, so it applies to one edit only.
                string newValue = ((TextBox)e.EditingElement).Text + fractionToAdd;
                object oldValue = ((DataRowView)e.Row.Item).Row[sortMemberPath];
                fractionToAdd = "";
                r1.BeginEdit();
                string gid = (string)r1["gid"];
                object putInNewValue;
                // cellValidatePieces decides whether newValue is accepted and returns the value to
                // store in putInNewValue. When it rejects the value, nothing is written and the
                // row edit is just closed.
                if (ValidateCell.cellValidatePieces(r1, sortMemberPath, vListData.table.threadPieces.TableName, newValue, out putInNewValue))
                {
                    // Length fields are passed through even when unchanged, so a length is always
                    // handed to setLineFieldValue once it validates.
                    if (Convert.ToString(oldValue) != newValue || sortMemberPath.Contains("length"))
                    {
                        // The line is revalidated and the line event fired only when
                        // setLineFieldValue reports true.
                        if (table.threadPieces.setLineFieldValue(r1, sortMemberPath, putInNewValue))
                        {
                            validateLine();
                            vListData.table.threadLines.fireEvent((string)r1["line_gid"], (string)r1["piece_name"]);
                        }
                    }
                }
                r1.EndEdit();
            }
            catch
            {
                // Any exception, such as a cast failure on the item or the editing element,
                // cancels the cell edit.
                e.Cancel = true;
            }
        }
        #region btn actions
        /// <summary>
        /// Duplicates the current piece. With no current item the cast throws, the error is logged
        /// as a warning, and the grid is still reloaded.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow r = ((DataRowView)dgvPieces.CurrentItem).Row;
                vListData.table.threadPieces.duplicate(r);
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame threadPieces.BtnAdd_MouseDown() ex:" + ex.Message);
            }
            reloadDataGrid();
        }
        /// <summary>
        /// Deletes the current piece. As with BtnAdd_MouseDown, a failure is logged as a warning
        /// and the grid is reloaded anyway.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow r = ((DataRowView)dgvPieces.CurrentItem).Row;
                vListData.table.threadPieces.delete(r);
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame threadPieces.BtnDelete_MouseDown() ex:" + ex.Message);
            }
            reloadDataGrid();
        }
        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Zoom.to(sender);
        }
        #endregion
        #region dgvPieces events
        /// <summary>
        /// Selecting a cell puts the grid straight into edit mode; selection events that come from
        /// other elements are ignored.
        /// </summary>
        private void dgvPieces_Selected(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource.GetType() == typeof(DataGridCell))
            {
                ((DataGrid)sender).BeginEdit(e);
            }
        }
        /// <summary>
        /// Fills a combo's dropdown grid from the keypad entries of the subcategory that the
        /// combo's Name maps to. The list comes from the entry keyed "dropdown". When the
        /// subcategory has no entries, or that list is empty, ItemsSource is left as it was.
        /// Unknown names and missing keys are logged as warnings.
        /// </summary>
        void popupOpen(object sender, DataGrid dataGrid)
        {
            try
            {
                string name = ((GridComboBox)sender).Name;
                vListData.SubCategory.eSubCategoryType eType;
                switch (name)
                {
                    case "diameter_str":
                        eType = vListData.SubCategory.eSubCategoryType.ThreadDiameter;
                        break;
                    case "end_prep":
                        eType = vListData.SubCategory.eSubCategoryType.EndPrepThread;
                        break;
                    case "color_name":
                        eType = vListData.SubCategory.eSubCategoryType.Color;
                        break;
                    case "fitting":
                        eType = vListData.SubCategory.eSubCategoryType.Fitting;
                        break;
                    case "fitting_sizes":
                        eType = vListData.SubCategory.eSubCategoryType.ThreadFittingSizes;
                        break;
                    case "make_on":
                        eType = vListData.SubCategory.eSubCategoryType.MakeOn;
                        break;
                    default:
                        throw new Exception("thread pieces popup open ");
                }

                if (vListData.table.componentKeyPad.dAll[eType].Count == 0)
                {
                    return;
                }
                if (vListData.table.componentKeyPad.dAll[eType]["dropdown"].dropDown.Count == 0)
                {
                    return;
                }
                dataGrid.ItemsSource = vListData.table.componentKeyPad.dAll[eType]["dropdown"].dropDown;
            }
            catch (Exception ex)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame thread pieces popupOpen() ex:" + ex.Message);
            }
        }
        /// <summary>
        /// Turns a combo pick into a keypad press. The selection's key is the keypad gid, which is
        /// looked up in the combo's subcategory and passed to KeyPadManager_keyPressEvent with
        /// "combo" as the action name. Nothing happens while no project is open.
        /// </summary>
        void valueChanged(object sender)
        {
            if (!fileManager.projectIsOpen)
            {
                return;
            }
            GridComboBox cb = (GridComboBox)sender;
            // selection must be a KeyValuePair<string, string>; only its key is used.
            var selection = (KeyValuePair<string, string>)cb.selection;
            string gid = selection.Key;

            string name = ((GridComboBox)sender).Name;

            SubCategory.eSubCategoryType eType;
            switch (name)
            {
                case "diameter_str":
                    eType = SubCategory.eSubCategoryType.ThreadDiameter;
                    break;
                case "end_prep":
                    eType = SubCategory.eSubCategoryType.EndPrepThread;
                    break;
                case "color_name":
                    eType = SubCategory.eSubCategoryType.Color;
                    break;
                case "fitting":
                    eType = SubCategory.eSubCategoryType.Fitting;
                    break;
                case "fitting_sizes":
                    eType = SubCategory.eSubCategoryType.ThreadFittingSizes;
                    break;
                case "make_on":
                    eType = SubCategory.eSubCategoryType.MakeOn;
                    break;
                default:
                    throw new Exception("thread pieces valueChanged");
            }

            ComponentKeyPad.KeyPad keyPad = vListData.table.componentKeyPad.dAll[eType][gid];
            bool autoNext = false;
            bool keyHandled = false;
            KeyPadManager_keyPressEvent("combo", keyPad.scType, keyPad, ref keyHandled, ref autoNext);
        }

        /// <summary>
        /// Counterpart of popupOpen for the pipe_name combo, whose dropdown comes from the
        /// ThreadPipe keypad entries.
        /// </summary>
        void pipe_name_popupOpen(object sender, DataGrid dataGrid)
        {
            vListData.SubCategory.eSubCategoryType eType;
            string name = ((GridComboBox)sender).Name;
            switch (name)
            {
                case "pipe_name":
                    eType = SubCategory.eSubCategoryType.ThreadPipe;
                    break;
                default:
                    throw new Exception("thread lines popupOpen ");
            }
            dataGrid.ItemsSource = vListData.table.componentKeyPad.dAll[eType]["dropdown"].dropDown;
        }

        /// <summary>
        /// Pipe-name counterpart of valueChanged. The resulting ThreadPipe key stores the gid in
        /// pipe_type_gid and the name in pipe_name.
        /// </summary>
        void pipe_name_valueChanged(object sender)
        {
            if (!fileManager.projectIsOpen)
            {
                return;
            }

            GridComboBox cb = (GridComboBox)sender;
            var selection = (KeyValuePair<string, string>)cb.selection;
            string gid = selection.Key;

            SubCategory.eSubCategoryType eType;
            string name = ((GridComboBox)sender).Name;
            switch (name)
            {
                case "pipe_name":
                    eType = SubCategory.eSubCategoryType.ThreadPipe;
                    break;
                default:
                    throw new Exception("thread lines valueChanged ");
            }

            ComponentKeyPad.KeyPad keyPad = vListData.table.componentKeyPad.dAll[eType][gid];
            bool autoNext = false;
            bool keyHandled = false;
            KeyPadManager_keyPressEvent("combo", keyPad.scType, keyPad, ref keyHandled, ref autoNext);
        }

        #endregion

        /// <summary>
        /// Opens the bulk-change page for the current cell's row and column with an empty third
        /// argument, where cmEditPipeSize_Click passes "diameter_str".
        /// </summary>
        private void cmEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                var fieldName = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(r, fieldName, "", vListData.table.threadPieces.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmEdit_Click error:" + ex.Message, true);
            }
        }

        private void cmEditPipeSize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                var fieldName = dgvPieces.CurrentColumn.SortMemberPath;
                DataRow r = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new BulkChange.BulkChangeInfo(r, fieldName, "diameter_str", vListData.table.threadPieces.TableName));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmEditPipeSize_Click error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Opens the move page for the current piece, with threadPieces as the source and weldLines
        /// as the target and no move string.
        /// </summary>
        private void cmMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                DataRow r = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new MoveTo.MoveToInfo(r, vListData.table.threadPieces.TableName, vListData.table.weldLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmMove_Click error:" + ex.Message, true);
            }
        }

        private void cmMovePiece_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                DataRow r = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                string mvString = "";
                // A sender that is not a MenuItem, or a menu item without a CommandParameter,
                // leaves the move string empty.
                MenuItem contextMenuItem = sender as MenuItem;
                if ((contextMenuItem != null) && (contextMenuItem.CommandParameter != null))
                {
                    mvString = contextMenuItem.CommandParameter.ToString();
                }
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new MoveTo.MoveToInfo(r, vListData.table.threadPieces.TableName, vListData.table.weldLines.TableName, mvString));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmMovePiece_Click error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Same move page, with ispDropLines as the target table.
        /// </summary>
        private void cmMoveToIsp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvPieces.CurrentColumn == null)
                {
                    return;
                }
                DataRow r = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
                vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new MoveTo.MoveToInfo(r, vListData.table.threadPieces.TableName, vListData.table.ispDropLines.TableName, ""));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "cmMoveToIsp_Click error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Routes the menu choice to the start or second fitting button handler, depending on which
        /// fitting-name column is current; other columns do nothing. Those handlers act on
        /// currentRow, which dgvPieces_ContextMenuOpening has set.
        /// </summary>
        private void cmSSFittingChange_Click(object sender, RoutedEventArgs e)
        {
            if (dgvPieces.CurrentColumn == null)
            {
                return;
            }
            var fieldName = dgvPieces.CurrentColumn.SortMemberPath;
            if (fieldName == "start_fitting_name")
            {
                BtnAddStartFitting_MouseUp(sender, null);
                return;
            }
            if (fieldName == "second_fitting_name")
            {
                BtnAddSecondFitting_MouseUp(sender, null);
                return;
            }
        }
        /// <summary>
        /// Clears the fitting of the current column's end on currentRow; the grid is reloaded even
        /// when the column is neither fitting name. Unlike the start-fitting button, this leaves
        /// makeon_start unchanged.
        /// </summary>
        private void cmSSFittingClear_Click(object sender, RoutedEventArgs e)
        {
            if (dgvPieces.CurrentColumn == null)
            {
                return;
            }
            var fieldName = dgvPieces.CurrentColumn.SortMemberPath;
            if (fieldName == "start_fitting_name")
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_start", "");
            }
            else if (fieldName == "second_fitting_name")
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_second", "");
            }
            reloadDataGrid();
        }
        /// <summary>
        /// On a right-click in a cell that is being edited, clears the ContextMenu property of the
        /// TextBox inside it.
        /// </summary>
        private void ColumnLength_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var cell = sender as DataGridCell;
            if (cell != null)
            {
                if (cell.IsEditing)
                {
                    var textBox = this.FindVisualChild<TextBox>(cell);
                    if (textBox != null)
                    {
                        textBox.ContextMenu = null;
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first search of the visual tree under parent. Each child is tested before its own
        /// descendants, and the first match in that order is returned, or null if there is none.
        /// </summary>
        private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child != null && child is T)
                {
                    return (T)child;
                }

                var childOfChild = FindVisualChild<T>(child);

                if (childOfChild != null)
                {
                    return childOfChild;
                }
            }

            return null;
        }
        /// <summary>
        /// Before the menu opens, the current item becomes currentRow, CurrentPieceOutletRow and
        /// threadLines.CurrentPieceGid, and its name is shown, so the cm handlers act on that row.
        /// </summary>
        private void dgvPieces_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (dgvPieces.CurrentItem != null)
            {
                var o = dgvPieces.CurrentItem as DataRowView;
                if (o != null)
                {
                    DataRow r = o.Row;
                    currentRow = r;
                    CurrentPieceOutletRow = o;
                    string rGid = (string)currentRow["gid"];
                    string name = (string)currentRow["piece_name"];
                    vListData.table.threadLines.CurrentPieceGid = rGid;
                    Weld_selectedPipeChangedEvent(rGid, name);
                }
            }
        }
        /// <summary>
        /// Fraction picked by a length key, waiting to be appended when the next cell edit ends;
        /// empty when none is pending.
        /// </summary>
        public string fractionToAdd = "";
    }
}
