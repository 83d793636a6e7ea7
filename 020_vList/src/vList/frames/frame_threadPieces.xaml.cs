/*
 * Drives a WPF page that lists the threaded pieces of the current line in a DataGrid and sends
 * edits back to vListData.table.threadPieces. Loading the page localizes headers, binds the grid
 * to dtPieces.DefaultView and subscribes to data, keypad, configuration and localization events;
 * unloading detaches them again. Edits arrive by direct cell editing, by keypad keys and by
 * combo-box dropdowns, and the dropdown path is fed into the keypad handler so both share one
 * update switch. Most writes go through threadPieces.update with a change id, are copied into the
 * bound DataRow for display, and are followed by validation of the current thread line. The field
 * currentRow and threadLines.CurrentPieceGid carry the working row between the selection,
 * context-menu, keypad and button handlers.
 */
using ControlLib;
using System;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BelsaVia;
using configNameSpace;
using vList.help;
using vList.helpers;
using vList.Managers;
using vList.VikingFILE;
using vListData;
using vListData.Conditions;
using vListQuote;
using vListWizard;
using vListWizard.Controls;
using ZenbeRel;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using res = ZenbeRel.res;
using TextBox = System.Windows.Controls.TextBox;

namespace vList.frames
{
   public partial class frameThreadPieces : Page
{
    /// <summary>
    /// Static handle to this page's grid, assigned in the constructor; when more than one page is
    /// constructed it refers to the most recently constructed page's grid.
    /// </summary>
    public static DataGrid DgvPieces;
    /// <summary>
    /// Working row for the fitting buttons, the keypad handler and the clear-fitting menu. It is
    /// set by selection changes, by the context menu opening, by insert and by a resetting reload
    /// (row 0), and cleared at the start of each selection change.
    /// </summary>
    private System.Data.DataRow currentRow = null;






    /// <summary>
    /// Holds a one-character fraction taken from the Length keypad. DgvPieces_CellEditEnding
    /// appends it to the edited text once and then empties it, so the fraction applies only to the
    /// edit in progress.
    /// </summary>
    public string fractionToAdd = "";
        public frameThreadPieces()
        {
            InitializeComponent();
            // Published before any event is attached, so the static handle is usable as soon as
            // the page exists.
            DgvPieces = dgvPieces;
            // force reset of binding
            this.DataContext = null;
            this.DataContext = this;
        }

    //events
    public delegate void pieceChangedEventDelegate(string table, string sortMemberPath, System.Data.DataRowView dataRow = null);
    /// <summary>
    /// Raised with the pieces table name and the current column's sort member path: with the row
    /// view on a selection change, and without one after a piece is inserted.
    /// </summary>
    public static  event pieceChangedEventDelegate? pieceChangedChangedEvent;

    /// <summary>
    /// Attaches every handler this page uses; called from Page_Loaded as the last step, after the
    /// grid is already filled.
    /// </summary>
    private void eventsOn()
        {
            // Detaching first keeps each handler attached only once when the page is loaded again
            // without an unload in between; removing a handler that is not attached does nothing.
            eventsOff();
            vListData.UtilityFunctions.events += UtilityFunctions_events;
            vListData.Update.propertyChangedEvent += Update_propertyChangedEvent;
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
            btnAddStartFitting.MouseUp += BtnAddStartFitting_MouseUp;
            btnAddSecondFitting.MouseUp += BtnAddSecondFitting_MouseUp;
            btnMoveGG.MouseUp += BtnMoveGG_MouseUp;
        }


        /// <summary>
        /// Mirror of eventsOn; each handler attached there is removed here, so keep the two lists
        /// in step when adding a subscription.
        /// </summary>
        private void eventsOff()
        {
            UtilityFunctions.events -= UtilityFunctions_events;
            vListData.Update.propertyChangedEvent -= Update_propertyChangedEvent;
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
            btnAddStartFitting.MouseUp -= BtnAddStartFitting_MouseUp;
            btnAddSecondFitting.MouseUp -= BtnAddSecondFitting_MouseUp;
            btnMoveGG.MouseUp -= BtnMoveGG_MouseUp;
        }
    /// <summary>
    /// Revalidates the current thread line when its pipe type changes elsewhere; changes to any
    /// other table or column are ignored here.
    /// </summary>
    private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
    {
        if (tableName == vListData.table.threadLines.TableName && columnName == "pipe_type_gid")
        {
            validateLine();
        }
    }

    /// <summary>
    /// Reacts to application-wide actions by name. "typical" re-reads and rebinds without resetting
    /// the selection; the bulk, undo/redo, move and split actions run a full resetting reload;
    /// every other action name is ignored.
    /// </summary>
    private void UtilityFunctions_events(string action)
        {
        if (action == "typical")
        {
            // Rebinding after the read points the grid at the current DefaultView of dtPieces
            // instead of whichever view was bound before.
            vListData.table.threadPieces.read();
            this.Visibility = Visibility.Visible;
            dgvPieces.ItemsSource = vListData.table.threadPieces.dtPieces.DefaultView;
        }
        else if (action == "bulkdelete" || action =="bulkchange" || action == "typical")
            {
                reloadDataGrid();
            }
            else if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose" || action == "autosplit" || action == "MoveGG")
            {
                reloadDataGrid();
            }
        }

        /// <summary>
        /// Re-running localize on a configuration change also re-evaluates the showAllColumns
        /// setting that controls the name column.
        /// </summary>
        private void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }


        private void ComponentKeyPad_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType)
        {
            bindControls();
        }


        /// <summary>
        /// Only the line label is updated; pieceGid is accepted to match the event signature and is
        /// not read.
        /// </summary>
        private void Weld_selectedPipeChangedEvent(string pieceGid, string name)
        {
            LineId.Text = name;
        }


        /// <summary>
        /// Any line change, whatever the action or table, triggers a resetting reload, which moves
        /// the working row back to the first piece.
        /// </summary>
        private void Lines_LineChanged(string action, string tableName, string gid)
        {
            reloadDataGrid();
        }




        /// <summary>
        /// Turns the grid's current item into the working row and announces it: stores its gid as
        /// threadLines.CurrentPieceGid, fires the thread-line event with the row's line gid and
        /// piece name, then raises pieceChangedChangedEvent with the current column's sort member
        /// path.
        /// </summary>
        private void DgvPieces_SelectedCellsChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e)
        {
            // Cleared first so an empty grid leaves no stale working row behind.
            currentRow = null;
            if (dgvPieces.CurrentItem == null)
            {
                return;
            }
            // The handler detaches itself while it runs, so selection changes caused by the events
            // it fires do not re-enter it; it attaches again at the end.
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
            System.Data.DataRow? dr = ((System.Data.DataRowView)dgvPieces.CurrentItem).Row as System.Data.DataRow;
            currentRow = dr;
            // Saved here so the keypad handler can find this row again by gid when currentRow is
            // null.
            vListData.table.threadLines.CurrentPieceGid = (string)dr["gid"];

            vListData.table.threadLines.fireEvent((string)dr["line_gid"], (string)dr["piece_name"]);

            // Null when no column is current; subscribers then receive a null sort member path.
            string spm = dgvPieces.CurrentColumn?.SortMemberPath?.ToString();
            pieceChangedChangedEvent?.Invoke(vListData.table.threadPieces.TableName, spm, dgvPieces.CurrentItem as DataRowView);

            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
    }







    /// <summary>
    /// Order matters: headers and bindings are set up first, the grid is filled without a reset so
    /// an already loaded table is not re-read, and the handlers are attached last so none of them
    /// fire during setup.
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        localize();
        bindControls();
        reloadDataGrid(false);
        eventsOn();
    }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Handlers are removed first so the edit calls below cannot trigger this page's edit
            // handlers.
            eventsOff();
            // CancelEdit runs before CommitEdit, so an unfinished cell edit is dropped when the
            // page is unloaded.
            dgvPieces.CancelEdit();
            dgvPieces.CommitEdit();
        }

        /// <summary>
        /// Refreshes the grid from threadPieces. With reset true the table is always re-read and
        /// the working row moves to the first piece; with reset false it is read only when empty,
        /// which is how Page_Loaded avoids a second read.
        /// </summary>
        private void reloadDataGrid(bool reset = true)
        {
            try
            {
                // reset
                if (reset || vListData.table.threadPieces.isEmpty)
                {
                    // On a non-resetting call that finds the table already loaded, this read is
                    // skipped.
                    vListData.table.threadPieces.read();
                }

                //if null display nothing
                if (vListData.table.threadPieces.isEmpty)
                {
                    // An empty table hides the whole page, and the header updates below are
                    // skipped for that call.
                    this.Visibility = Visibility.Collapsed;
                    return;
                }

                //bind
                this.Visibility = Visibility.Visible;
                dgvPieces.ItemsSource = vListData.table.threadPieces.dtPieces.DefaultView;

                // reselect the top
                if (reset)
                {
                    // reset the holding table
                    this.currentRow = vListData.table.threadPieces.dtPieces.Rows[0];
                    // Shows the first piece's name in the line label, matching the new working
                    // row.
                    this.Weld_selectedPipeChangedEvent((string)this.currentRow["gid"], (string)this.currentRow["piece_name"]);
                    // Validation waits for the next layout pass so it runs after the grid has
                    // rendered the new rows; DgvPieces_LayoutUpdated removes itself, so each reset
                    // validates once.
                    this.dgvPieces.LayoutUpdated += DgvPieces_LayoutUpdated;
                }




                // The start and second fitting columns are shown only when the table reports at
                // least one piece carrying such a fitting.
                hdrStartFitting.Visibility = vListData.table.threadPieces.hasComponentPartGidStart ? Visibility.Visible : Visibility.Collapsed;
                hdrSecondFitting.Visibility = vListData.table.threadPieces.hasComponentPartGidSecond ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (System.Exception e)
            {
                // Any failure during the reload is logged as a warning and the page keeps whatever
                // binding it had before.
                log.warn(log.eApp.frameWeldPieces, "Frame weld pieces.reloadDataGrid " + e.Message);
            }
        }


        private void DgvPieces_LayoutUpdated(object sender, EventArgs e)
        {
            // One-shot: unsubscribing first keeps LayoutUpdated, which fires often, from
            // validating on every later layout.
            dgvPieces.LayoutUpdated -= DgvPieces_LayoutUpdated;
            validateLine();
        }

    public void bindControls()
    {
    }
        /// <summary>
        /// Sets column headers from the Lines strings and sets button tooltips and images; the name
        /// argument is accepted so the method fits the localization event and is not read.
        /// </summary>
        public void localize(string name = "")
        {
            hdrRefNum.Header = Lines.strRefNum;
            hdrRunLength.Header = Lines.strLength;
            hdrFitting.Header = Lines.strFitting;
            hdrPipeName.Header = Lines.strPipeType;
            hdrFittingSizes.Header = Lines.strFitSizes;
            hdrDiameter.Header = Lines.strDiameter;
            hdrColorCode.Header = Lines.strColorCode;
            hdrEndPrep.Header = Lines.strEndPrep;
            hdrMakeOn.Header = Lines.strMakeOn;
            hdrNotes.Header = Lines.strNotesThread;
            // The name column is visible only when configuration asks to show all columns.
            hdrName.Visibility = config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;
            hdrQty.Header = "Qty";

            btnAddStartFitting.ToolTip = "Add Start Fitting";
            btnAddStartFitting.ImageSource = ZenbeRel.res.imageSource("Start_Fitting");
            btnAddStartFitting.ImageSourceHover = ZenbeRel.res.imageSource("Start_Fitting_H");

            btnAddSecondFitting.ToolTip = "Add Second End Fitting";
            btnAddSecondFitting.ImageSource = ZenbeRel.res.imageSource("Second_Fitting");
            btnAddSecondFitting.ImageSourceHover = ZenbeRel.res.imageSource("Second_Fitting_Hover");

            btnMoveGG.ToolTip = ZenbeRel.res.Str("Move Grooved to Weld");
            btnMoveGG.ImageSource = ZenbeRel.res.imageSource("moveGrooved");
            btnMoveGG.ImageSourceHover = ZenbeRel.res.imageSource("moveGrooved_H");

            hdrSecondFitting.Header = "Second Fitting\nName";
            hdrStartFitting.Header = "Start Fitting\nName";


    }





    /// <summary>
    /// Opens the fitting picker for the second end of the working row, then reads the result from
    /// Page80_PickAFitting.isCanceled and the config values FitCat, FitPart and FitCom right after
    /// the call.
    /// </summary>
    private void BtnAddSecondFitting_MouseUp(object sender, MouseButtonEventArgs e)
    {
        vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAFitting, true, new vListWizard.Page80_PickAFitting.Args("threadSecondFitting", currentRow));
        // A cancel, or a fitting category of "None", clears the second fitting instead of leaving
        // the old one in place.
        if (Page80_PickAFitting.isCanceled || vListData.table.config.FitCat=="None")
        {
            vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_second", "");
        }
        else
        {
            // A chosen part is stored directly; with no part chosen, a part gid is looked up from
            // the chosen component and the row's diameter.
            if (vListData.table.config.FitPart != "")
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_second", vListData.table.config.FitPart);
            }
            else
            {
                // The row's diameter_id is read as a long; the lookup pairs it with FitCom to get
                // a part gid of that size.
                long dia = (long)currentRow["diameter_id"];
                string partGid = vListData.table.componentParts.getPartGid(vListData.table.config.FitCom, dia);
                // An empty result means the component has no part in this diameter; the user is
                // told and the row is left unchanged.
                if (partGid =="")
                {
                    MsgBox.Show("A size was not found for the selected component", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_second", partGid);
                }
            }
        }
        // Every outcome ends in a resetting reload, so the working row returns to the first piece
        // afterwards.
        reloadDataGrid(true);
    }





    /// <summary>
    /// Only opens the move-grooved wizard page; the grid reloads later through the "MoveGG" action
    /// handled in UtilityFunctions_events.
    /// </summary>
    private void BtnMoveGG_MouseUp(object sender, MouseButtonEventArgs e)
    {


        vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p65_MoveGG);

    }

    /// <summary>
    /// Sets the start fitting of the working row from the picker. Unlike the second fitting there
    /// is no lookup by diameter: an empty FitPart counts the same as a cancel.
    /// </summary>
    private void BtnAddStartFitting_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Both updates below carry this one change id, tying the fitting and its make-on flag to
        // one change.
        string changeId = Guid.NewGuid().ToString();
        vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAFitting, true, new vListWizard.Page80_PickAFitting.Args("threadStartFitting", this.currentRow));
        if (Page80_PickAFitting.isCanceled || vListData.table.config.FitCat == "None" || vListData.table.config.FitPart == "")
        {
            // Clearing the start fitting also resets makeon_start to "N".
            vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_start", "", changeId);
            vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "makeon_start", "N", changeId);
        }
        else
        {
            vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_start", vListData.table.config.FitPart, changeId);
            // makeon_start becomes "B" when the picker reports a bull tee and "Y" for any other
            // chosen fitting.
            if (Page80_PickAFitting.isBullTee)
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "makeon_start", "B", changeId);
            }
            else
            {
                vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "makeon_start", "Y", changeId);
            }

        }
        reloadDataGrid(true);
    }


    /// <summary>
    /// Applies one keypad key, or a dropdown choice routed here from valueChanged, to the working
    /// row. Function keys insert pieces; subcategory keys write the value to the data layer and
    /// mirror it into the bound row; cases that break from the switch end in a common write of
    /// keyPad.desc into colName, then line validation. keyHandled tells other listeners the key was
    /// consumed, autoNext asks the caller to advance.
    /// </summary>
    public void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, vListData.ComponentKeyPad.KeyPad keyPad, ref Boolean autoNext, ref Boolean keyHandled, string key = "")
    {
        // Defaults to not advancing; only the cases that finish an update set autoNext to true.
        autoNext = false;
        // A key already handled by another listener, or no keypad, is left alone.
        if (keyHandled || keyPad == null)
        {
            return;
        }

        // With no rows there is nothing to edit, so the key is reported as unhandled.
        if (dgvPieces.Items.Count == 0)
        {
            keyHandled = false;
            return;
        }

        System.Data.DataRow? dr = null;
        try
        {
            dr = currentRow;
        }
        catch
        {
        }

        // When there is no working row, the row is recovered by matching CurrentPieceGid, as set
        // by the last selection or context menu, against the bound table.
        if (dr == null)
        {
            foreach (System.Data.DataRow drCurrent in ((DataView)dgvPieces.ItemsSource).Table.Rows)
            {
                if ((string)drCurrent["gid"] == vListData.table.threadLines.CurrentPieceGid)
                {
                    dr = drCurrent;
                    break;
                }
            }
        }

        currentRow = dr;

        // Function keys act only on "AddPiece"; any other function key is still reported as
        // handled, with no change.
        if (eType == SubCategory.eSubCategoryType.FunctionKeys)
        {
            autoNext = false;
            // Selection handling is suspended while inserting so the grid's repositioning does not
            // overwrite the working row through DgvPieces_SelectedCellsChanged.
            dgvPieces.SelectedCellsChanged -= DgvPieces_SelectedCellsChanged;
            if (keyPad.gid == "AddPiece")
            {
                dgvPieces.Focus();
                insertPiece(dr);
            }
            dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
            keyHandled = true;
            autoNext = false;
            return;
        }

        #region columns

        string colName = "";
        string table = "";
        string strNewValue = "";
        // With no working row there is nothing to update.
        if (dr == null) { return; }
        // dr is non-null from here.
        string gid = (string)dr["gid"];

        //new value from pad
        strNewValue = keyPad.desc;
        //new value change
        string change_gid = System.Guid.NewGuid().ToString();

        // update the sections
        try
        {
            // Each case sets colName to the display column that receives keyPad.desc after the
            // switch, while the update call stores the value the data layer keeps, often the key's
            // gid instead of its text.
            switch (eType)
            {
                case SubCategory.eSubCategoryType.WeldPipe:
                    // The weld pipe subcategory does not belong on this page; the exception is
                    // caught below and logged as fatal, and nothing is written.
                    throw new System.Exception("frame threadPieces weld pipe");

                case SubCategory.eSubCategoryType.ThreadPipe:
                    // change the display
                    colName = "pipe_name";
                    table = "threadPieces";
                    // The pipe type gid is what is stored; pipe_name only shows the key's text.
                    vListData.table.threadPieces.update(table, gid, "pipe_type_gid", keyPad.gid, change_gid);
                    dr[("pipe_name")] = strNewValue;
                    keyHandled = true;
                    autoNext = true;
                    break;

                case SubCategory.eSubCategoryType.Color:
                    colName = "color_name";
                    table = "threadPieces";
                    vListData.table.threadPieces.update(table, gid, colName, strNewValue, change_gid);
                    keyHandled = true;
                    autoNext = true;
                    break;

                case SubCategory.eSubCategoryType.Qty:
                    // Quantity keys are ignored: no write, and keyHandled stays false.
                    return;

                case SubCategory.eSubCategoryType.EndPrep:
                    colName = "end_prep";
                    table = "threadPieces";
                    vListData.table.threadPieces.update(table, gid, colName, strNewValue, change_gid);
                    keyHandled = true;
                    autoNext = true;
                    break;

                case SubCategory.eSubCategoryType.EndPrepThread:
                    colName = "end_prep";
                    table = "threadPieces";
                    vListData.table.threadPieces.update(table, gid, colName, strNewValue, change_gid);
                    keyHandled = true;
                    autoNext = true;
                    break;

                case SubCategory.eSubCategoryType.Fitting:
                // Choosing a fitting stores its component gid and clears the part and its sizes,
                // since a part chosen for the old fitting no longer applies.
                case SubCategory.eSubCategoryType.ISPDropFitting:
                    colName = "fitting";
                    table = "threadPieces";
                    vListData.table.threadPieces.update(table, gid, "component_gid", keyPad.gid, change_gid);
                    dr["component_gid"] = keyPad.gid;
                    vListData.table.threadPieces.update(table, gid, "component_part_gid", "", change_gid);
                    dr["component_part_gid"] = "";
                    dr["fitting_sizes"] = "";
                    keyHandled = true;
                    autoNext = true;
                    break;

                case SubCategory.eSubCategoryType.ThreadFittingSizes:
                    colName = "fitting_sizes";
                    table = "threadPieces";
                    // The chosen size sets the part gid; the data layer then refreshes the d1–d4
                    // values and recomputes the second fitting, whose name is shown in the row.
                    vListData.table.threadPieces.update(table, gid, "component_part_gid", keyPad.gid, change_gid);
                    vListData.table.threadPieces.d1d2d3d4(table, gid, keyPad.gid, change_gid);
                    var second = vListData.table.threadPieces.updateSecondFitting(table, gid, change_gid);
                    dr["second_fitting_name"] = second;
                    dr["component_part_gid"] = keyPad.gid;
                    keyHandled = true;
                    autoNext = true;
                    break;

                case SubCategory.eSubCategoryType.ThreadDiameter:
                    // change the display
                    colName = "diameter_str";
                    table = "threadPieces";
                    // The key's gid carries the hidden diameter subcategory name and a dash before
                    // the size id; stripping that prefix leaves the id. For example, if that name
                    // were "D", a gid "D-25" gives sizeId "25".
                    string sizeId = keyPad.gid.Replace(config_vList.HiddenDiametersSubCat + "-", "");
                    vListData.table.threadPieces.update(table, gid, "diameter_id", sizeId, change_gid);
                    // Fitting sizes are reset to the new diameter before diameter_id and d1 are
                    // changed in the bound row.
                    vListData.table.threadPieces.resetFittingSizes(dr, sizeId, change_gid);
                    dr["diameter_id"] = sizeId;
                    dr["d1"] = sizeId;
                    keyHandled = true;
                    autoNext = true;
                    break;

                case SubCategory.eSubCategoryType.Length:
                    // in progress, the user is using the functional keypad, 
                    // so save the value now before cell exits edit mode
                    autoNext = false;
                    // Here the key's gid is the value, not its text.
                    strNewValue = keyPad.gid;
                    // Only one-character fractions are captured: the fraction is kept for
                    // CellEditEnding to append to the typed length. Any other key returns without
                    // marking the key handled.
                    if (vListData.ComponentKeyPad.oneCharFract.Contains(strNewValue))
                    {
                        this.fractionToAdd = strNewValue;
                        dr.EndEdit();
                        keyHandled = true;
                        autoNext = true;
                    }
                    return;

                // Make-on stores the key's gid while the make_on cell shows the key's text;
                // changing it clears the fitting, its part and sizes, and the second fitting, in
                // both the bound row and the stored data, all under the same change id.
                case SubCategory.eSubCategoryType.MakeOn:
                    colName = "make_on";
                    table = "threadPieces";
                    vListData.table.threadPieces.update(table, gid, colName, keyPad.gid, change_gid);
                    dr["component_gid"] = "";
                    dr["fitting"] = "";
                    dr["component_part_gid"] = "";
                    dr["fitting_sizes"] = "";
                    vListData.table.threadPieces.update(table, gid, "component_gid", "", change_gid);
                    vListData.table.threadPieces.update(table, gid, "component_part_gid", "", change_gid);
                    dr["component_part_gid_second"] = "";
                    dr["second_fitting_name"] = "";
                    vListData.table.threadPieces.update(table, gid, "component_part_gid_second", "", change_gid);
                    keyHandled = true;
                    autoNext = true;
                    break;

                // On the notes column the keypad adds a line or a piece; any other key is returned
                // as unhandled so the text can be typed normally.
                case SubCategory.eSubCategoryType.NotesThread:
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
                        insertPiece(dr);
                    }
                    else
                    {
                        keyHandled = false;
                    }
                    dgvPieces.SelectedCellsChanged += DgvPieces_SelectedCellsChanged;
                    return;
            }
            // Common tail for every case that breaks: the display column receives keyPad.desc and
            // the line is validated once for the whole change.
            dr.BeginEdit();
            dr[colName] = strNewValue;
            dr.EndEdit();
            this.validateLine();
        }
        catch (System.Exception e)
        {
            // Any exception, including the deliberate weld pipe one, is logged and the key keeps
            // whatever handled state was set before the failure.
            log.fatal(log.eApp.frameWeldPieces, "frame thread KeyPadManager_keyPressEvent " + e.Message);
        }
        #endregion
    }

    /// <summary>
    /// Validates the line named by threadLines.CurrentLineIdGid, not necessarily the line of the
    /// working row.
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
    /// Guards insert against a missing working row; a null row or any insert failure is logged as
    /// fatal and nothing else happens.
    /// </summary>
    private void insertPiece(System.Data.DataRow r1)
    {
        try
        {
            if (r1 != null)
            {
                insert(r1);
            }
            else
            {
                log.fatal(log.eApp.frameWeldPieces, "thread pieces insertPiece r1 is null");
            }
        }
        catch (System.Exception e)
        {
            log.fatal(log.eApp.frameWeldPieces, "thread pieces insertPiece ex:" + e.Message);

        }
    }


    /// <summary>
    /// Inserts a piece based on r1, reloads with a reset, then moves the grid and the working row
    /// to the new piece by gid. The reset first points the working row at row 0; the loop below
    /// corrects it.
    /// </summary>
    private void insert(System.Data.DataRow r1)
    {
        string gid = vListData.table.threadPieces.insert(r1);
        string sortMemberPath = "length_str";
        reloadDataGrid(true);
        // rt counts rows in view order, so dv[rt] is the view row matching gid even when the view
        // is sorted.
        int rt = 0;
        DataView dv = (DataView)dgvPieces.ItemsSource;
        foreach (System.Data.DataRowView rv in dv)
        {
            System.Data.DataRow r = rv.Row;
            if ((string)r["gid"] == gid)
            {
                this.currentRow = r;
                dgvPieces.CurrentItem = dv[rt];
                break;
            }
            rt++;
        }

        // The length column is chosen so the new piece opens ready for its length to be entered.
        BelsaVia.DataGridViewUtils.PositionTo(dgvPieces, gid, sortMemberPath);
        pieceChangedChangedEvent?.Invoke(vListData.table.threadPieces.TableName, sortMemberPath);

    }

    /// <summary>
    /// Scans every row of the bound table for a piece type and weld piece gid. The loop does not
    /// stop on a match, so with duplicates the last matching row is returned; no match returns
    /// null, and a read failure is logged and returns null.
    /// </summary>
    internal System.Data.DataRow findRecordInDataView(string typ, string pieceGid)
    {
        System.Data.DataRow dr = null;
        try
        {
            foreach (System.Data.DataRow r in ((DataView)dgvPieces.ItemsSource).Table.Rows)
            {
                if ((string)r["piece_type"] == typ && (string)r["weld_piece_gid"] == pieceGid)
                {
                    dr = r;
                }
            }
        }
        catch (System.Exception e)
        {
            log.fatal(log.eApp.frameWeldPieces, "findHeader read error:" + e.Message);
            return null;
        }
        return dr;
    }

    /// <summary>
    /// Static, shared by every instance; holds the row view last touched by an edit or a context
    /// menu.
    /// </summary>
    public static DataRowView CurrentPieceOutletRow { get; set; }


    //  change
    //      rows by user selection 
    #region editing
    private void DgvPieces_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        // Starting an edit makes the edited row the current outlet row and shows its piece name,
        // even when it differs from the selected row.
        CurrentPieceOutletRow = (DataRowView)e.Row.Item;
        this.Weld_selectedPipeChangedEvent((string)CurrentPieceOutletRow["gid"],
        (string)CurrentPieceOutletRow["piece_name"]);
    }




    /// <summary>
    /// Commits a finished text-cell edit. The column name comes from the binding path, the text
    /// gets any pending keypad fraction appended, the value is validated and converted, then
    /// written through setLineFieldValue; success revalidates the line and fires the line event.
    /// </summary>
    private void DgvPieces_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {

        try
        {
            System.Data.DataRow dr = ((DataRowView)e.Row.Item).Row as System.Data.DataRow;
            if (dr == null) { return; }
            // Non-text columns such as combo-box columns are committed by their own valueChanged
            // paths, so they are skipped here.
            if (e.Column.GetType().Name.ToString() != "DataGridTextColumn")
            {
                return;
            }

            var column = e.Column as DataGridBoundColumn;
            string columnName = ((Binding)column.Binding).Path.Path;
            // For example, text "12" with a pending fraction f becomes "12" followed by f, and the
            // pending fraction is cleared before validation either way.
            string changedValue = ((TextBox)e.EditingElement).Text + fractionToAdd;
            var before_change = ((DataRowView)e.Row.Item).Row[columnName];
            this.fractionToAdd = "";

            dr.BeginEdit();
            string gid = (string)dr["gid"];


            object objValue;
            // objValue receives the value converted for storage; when validation fails the row is
            // ended below without a write.
            bool retValue = ValidateCell.cellValidatePieces(dr, columnName, vListData.table.threadPieces.TableName, changedValue, out objValue);
            {
                if (retValue)
                {

                    // Length columns are always written through, even when the text appears
                    // unchanged, so an appended fraction or a reformatted length still reaches the
                    // data layer.
                    if (before_change != changedValue || columnName.Contains("length"))
                    {
                        if (vListData.table.threadPieces.setLineFieldValue(dr, columnName, objValue))
                        {
                            validateLine();

                            vListData.table.threadLines.fireEvent((string)dr["line_gid"], (string)dr["piece_name"]);
                        }
                    }
                }
            }
            dr.EndEdit();


        }

        catch
        {
            // Any failure cancels the edit, so the cell returns to its earlier value.
            e.Cancel = true;
        }
    }

    #endregion


    //left controls
    #region buttons left

    private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Duplicates the grid's current row; with no current item the cast fails, the warning is
        // logged and the grid still reloads.
        try
        {
            System.Data.DataRow dr = ((DataRowView)dgvPieces.CurrentItem).Row as System.Data.DataRow;
            vListData.table.threadPieces.duplicate(dr);
        }
        catch (System.Exception ex)
        {
            log.warn(log.eApp.frameWeldPieces, "frame threadPieces.BtnAdd_MouseDown() ex:" + ex.Message);
        }
        // A resetting reload puts the working row back on the first piece after the copy.
        reloadDataGrid();
    }



    private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Deletes the grid's current row; failures are logged as warnings, and the grid
            // reloads either way.
            System.Data.DataRow dr = ((DataRowView)dgvPieces.CurrentItem).Row as System.Data.DataRow;
            vListData.table.threadPieces.delete(dr);
        }
        catch (System.Exception ex)
        {
            log.warn(log.eApp.frameWeldPieces, "frame threadPieces.BtnDelete_MouseDown() ex:" + ex.Message);
        }
        reloadDataGrid();
    }

    private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
    {
      vList.helpers.Zoom.to(sender);
    }

    #endregion



    private void dgvPieces_Selected(object sender, RoutedEventArgs e)
    {
        RoutedEventArgs args = e;

        // Only a selection that originates on a cell puts the grid into edit mode, giving
        // single-click editing.
        if (args.OriginalSource.GetType() == typeof(DataGridCell))
        {
            DataGrid dg = (DataGrid)sender;
            dg.BeginEdit(args);
        }
    }



    #region filtered Dropdowns
    /// <summary>
    /// Fills a combo dropdown grid from the keypad entries of the subcategory matching the combo's
    /// name. An unknown name throws and is logged as a warning; a subcategory with no entries, or
    /// an empty "dropdown" list, leaves the dropdown grid as it was.
    /// </summary>
    private void popupOpen(object sender, DataGrid dataGrid)
    {
        try
        {
            SubCategory.eSubCategoryType scType;
            switch (((ControlLib.GridComboBox)sender).Name)
            {
                case "diameter_str":
                    scType = SubCategory.eSubCategoryType.ThreadDiameter;
                    break;

                case "end_prep":
                    scType = SubCategory.eSubCategoryType.EndPrepThread;
                    break;

                case "color_name":
                    scType = SubCategory.eSubCategoryType.Color;
                    break;

                case "fitting":
                    scType = SubCategory.eSubCategoryType.Fitting;
                    break;

                case "fitting_sizes":
                    scType = SubCategory.eSubCategoryType.ThreadFittingSizes;
                    break;

                case "make_on":
                    scType = SubCategory.eSubCategoryType.MakeOn;
                    break;

                default:
                    throw new System.Exception("thread pieces popup open ");
            }
            if (vListData.table.componentKeyPad.dAll[scType].Count == 0) { return; }
            if (vListData.table.componentKeyPad.dAll[scType]["dropdown"].dropDown.Count == 0) { return; }
            dataGrid.ItemsSource = vListData.table.componentKeyPad.dAll[scType]["dropdown"].dropDown;
        }
        catch (System.Exception ex)
        {
            log.warn(log.eApp.frameWeldPieces, "frame thread pieces popupOpen() ex:" + ex.Message);
            return;
        }

    }

    /// <summary>
    /// Looks up the keypad entry for the selected key in the combo's subcategory and replays it
    /// through KeyPadManager_keyPressEvent as a "combo" action, so dropdowns and keys share one
    /// update path. Nothing happens when no project is open.
    /// </summary>
    private void valueChanged(object sender)
    {
        if (vList.helpers.fileManager.projectIsOpen == false) { return; }

        ControlLib.GridComboBox cbx = (ControlLib.GridComboBox)sender;
        String id = cbx.selection.Key;
        SubCategory.eSubCategoryType scType;
        switch (((ControlLib.GridComboBox)sender).Name)
        {
            case "diameter_str":
                scType = SubCategory.eSubCategoryType.ThreadDiameter;
                break;

            case "end_prep":
                scType = SubCategory.eSubCategoryType.EndPrepThread;
                break;

            case "color_name":
                scType = SubCategory.eSubCategoryType.Color;
                break;

            case "fitting":
                scType = SubCategory.eSubCategoryType.Fitting;
                break;

            case "fitting_sizes":
                scType = SubCategory.eSubCategoryType.ThreadFittingSizes;
                break;

            case "make_on":
                scType = SubCategory.eSubCategoryType.MakeOn;
                break;

            default:
                throw new System.Exception("thread pieces valueChanged");
        }
        // The selected key must exist in that subcategory's keypad entries; otherwise the
        // dictionary lookup throws out of this handler.
        vListData.ComponentKeyPad.KeyPad kpd = vListData.table.componentKeyPad.dAll[scType][id];
        Boolean autoNext = false;
        Boolean keyHandled = false;
        KeyPadManager_keyPressEvent("combo", kpd.scType, kpd, ref keyHandled, ref autoNext);

    }


    #region POPUP
    /// <summary>
    /// Pipe-name version of popupOpen; it has no empty checks and no exception handling, so a
    /// missing "dropdown" entry throws to the caller.
    /// </summary>
    private void pipe_name_popupOpen(object sender, DataGrid dataGrid)
    {
        SubCategory.eSubCategoryType scType;
        switch (((ControlLib.GridComboBox)sender).Name)
        {
            case "pipe_name":
                scType = SubCategory.eSubCategoryType.ThreadPipe;
                break;

            default:
                throw new System.Exception("thread lines popupOpen ");
        }
        dataGrid.ItemsSource = vListData.table.componentKeyPad.dAll[scType]["dropdown"].dropDown;
    }

    /// <summary>
    /// Pipe-name version of valueChanged, routing the selected pipe type through the same keypad
    /// handler as a ThreadPipe key.
    /// </summary>
    private void pipe_name_valueChanged(object sender)
    {
        if (vList.helpers.fileManager.projectIsOpen == false) { return; }
        ControlLib.GridComboBox cbx = (ControlLib.GridComboBox)sender;
        string id = cbx.selection.Key;
        SubCategory.eSubCategoryType scType;
        switch (((ControlLib.GridComboBox)sender).Name)
        {
            case "pipe_name":
                scType = SubCategory.eSubCategoryType.ThreadPipe;
                break;

            default:
                throw new System.Exception("thread lines valueChanged ");
        }
        vListData.ComponentKeyPad.KeyPad kpd = vListData.table.componentKeyPad.dAll[scType][id];
        Boolean autoNext = false;
        Boolean keyHandled = false;
        KeyPadManager_keyPressEvent("combo", kpd.scType, kpd, ref keyHandled, ref autoNext);
    }



    #endregion
    #endregion
    // right click menu
    #region rightClick

    private void cmEdit_Click(object sender, RoutedEventArgs e)
    {
       

        try
        {
            // Each menu handler needs a current column; with none the click does nothing.
            if (dgvPieces.CurrentColumn == null)
            { return; }
            string sortMemberPath = dgvPieces.CurrentColumn.SortMemberPath;
            DataRow dr = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
            // Opens bulk change for the clicked row's current column with no fixed target column.
            vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo(dr, sortMemberPath, "", vListData.table.threadPieces.TableName));
        }
        catch (Exception ex)
        {
            log.fatal(log.eApp.frameWeldPieces, "cmEdit_Click error:" + ex.Message);
            return;
        }
    }

    private void cmEditPipeSize_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (dgvPieces.CurrentColumn == null)
            { return; }
            string sortMemberPath = dgvPieces.CurrentColumn.SortMemberPath;
            DataRow dr = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
            // Same as cmEdit_Click, except bulk change is aimed at the diameter_str column.
            vWizard.goToPage(vWizard.eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo( dr, sortMemberPath, "diameter_str", vListData.table.threadPieces.TableName));

        }
        catch (Exception ex)
        {
        log.fatal(log.eApp.frameWeldPieces, "cmEditPipeSize_Click error:" + ex.Message);
            return;
        }
    }

    private void cmMove_Click(object sender, RoutedEventArgs e)
    {
        try
        {

            if (dgvPieces.CurrentColumn == null)
            { return; }
            DataRow dr = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
            // Moves the row to the weld lines table; the empty last argument means no particular
            // piece is given.
            vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(dr, vListData.table.threadPieces.TableName, vListData.table.weldLines.TableName, ""));
        }
        catch (System.Exception ex)
        {
            log.fatal(log.eApp.frameWeldPieces, "cmMove_Click error:" + ex.Message);
            return;
        }
    }

    private void cmMovePiece_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (dgvPieces.CurrentColumn == null)
            { return; }
            DataRow dr = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
            string pieceGid = "";

            MenuItem mi = sender as MenuItem;
            if (mi != null && mi.CommandParameter != null)
            {
                // The target piece gid, when present, comes from the menu item's CommandParameter;
                // otherwise it stays empty.
                pieceGid = mi.CommandParameter.ToString();
            }

            vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(dr, vListData.table.threadPieces.TableName, vListData.table.weldLines.TableName, pieceGid));

        }
        catch (Exception ex)
        {
            log.fatal(log.eApp.frameWeldPieces, "cmMovePiece_Click error:" + ex.Message);
            return;
        }
    }


    private void cmMoveToIsp_Click(object sender, RoutedEventArgs e)
    {
        try
        {

            if (dgvPieces.CurrentColumn == null)
            { return; }
            DataRow dr = ((DataRowView)dgvPieces.CurrentCell.Item).Row;
            // Same as cmMove_Click, but the destination is the ISP drop lines table.
            vWizard.goToPage(vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(dr, vListData.table.threadPieces.TableName, vListData.table.ispDropLines.TableName, ""));
        }
        catch (Exception ex)
        {
            log.fatal(log.eApp.frameWeldPieces, "cmMoveToIsp_Click error:" + ex.Message);
            return;
        }
    }

    private void cmSSFittingChange_Click(object sender, RoutedEventArgs e)
    {

        if (dgvPieces.CurrentColumn == null)
        { return; }
        string sortMemberPath = dgvPieces.CurrentColumn.SortMemberPath;
        // Reuses the fitting button handlers for the start or second fitting column; they do not
        // read their event arguments, so null is passed. Other columns do nothing.
        if (sortMemberPath == "start_fitting_name")
        {
            BtnAddStartFitting_MouseUp(sender, null);
        }
        else if (sortMemberPath == "second_fitting_name")
        {
            BtnAddSecondFitting_MouseUp(sender, null);
        }
    }

    /// <summary>
    /// Clears the fitting of the clicked column on the working row, which
    /// dgvPieces_ContextMenuOpening set just before the menu opened. These updates carry no change
    /// id.
    /// </summary>
    private void cmSSFittingClear_Click(object sender, RoutedEventArgs e)
    {
        if (dgvPieces.CurrentColumn == null)
        { return; }
        string sortMemberPath = dgvPieces.CurrentColumn.SortMemberPath;
        if (sortMemberPath == "start_fitting_name")
        {
            vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_start", "");
        }
        else if(sortMemberPath == "second_fitting_name")
        {
            vListData.table.threadPieces.update(vListData.table.threadPieces.TableName, (string)currentRow["gid"], "component_part_gid_second", "");
        }
        // A resetting reload shows the cleared fitting and re-evaluates whether the fitting
        // columns stay visible.
        reloadDataGrid();
    }
    #endregion
    /// <summary>
    /// While a length cell is being edited, a right click removes the editing TextBox's
    /// ContextMenu; cells that are not editing are left alone.
    /// </summary>
    private void ColumnLength_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var cell = sender as DataGridCell;

        if (cell != null && cell.IsEditing)
        {
            var textBox = FindVisualChild<TextBox>(cell);
            if (textBox != null)
            {
                textBox.ContextMenu = null;
            }
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree: each child is checked before its descendants, so the
    /// first match in that order is returned, or null when none exists.
    /// </summary>
    private T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child != null && child is T)
                return (T)child;

            var childOfChild = FindVisualChild<T>(child);
            if (childOfChild != null)
                return childOfChild;
        }
        return null;
    }

    /// <summary>
    /// Makes the row under the grid's current item the working row and the outlet row and records
    /// its gid before the menu opens, so each menu handler acts on that row.
    /// </summary>
    private void dgvPieces_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (dgvPieces.CurrentItem != null)
        {
            var dataRowView = dgvPieces.CurrentItem as DataRowView;
            if (dataRowView != null)
            {
                currentRow = dataRowView.Row;
                CurrentPieceOutletRow = dataRowView;
                string gid = (string)currentRow["gid"];
                string name = (string)currentRow["piece_name"];
                vListData.table.threadLines.CurrentPieceGid = gid;
                this.Weld_selectedPipeChangedEvent(gid, name);
            }
        }
    }
}
}
