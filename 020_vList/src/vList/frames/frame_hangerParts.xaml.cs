/*
 * Shows the parts of the current hanger line in the dgvParts grid and lets the user edit cells,
 * add parts, fittings or pipes through wizard pages, pick a diameter from a grid combo, and open
 * bulk change or move dialogs. Page_Loaded localizes the headers, loads the grid and then
 * subscribes handlers through eventsOn, and Page_Unloaded removes them again. Line, undo/redo,
 * bulk and configuration events from elsewhere drive reloads and header refreshes. A committed
 * cell goes through ValidateCell, then setLineFieldValueParts, then validateLine. The static
 * CurrentPieceOutletRow and the fractionToAdd field carry state between the grid's edit events,
 * the add buttons and the keypad handler.
 */
using ControlLib;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BelsaVia;
using vList.helpers;
using vList.Managers;
using vListData;
using vListData.BulkChange;
using vListReports;
using vListUtils;
using static vList.frames.frameHangerLines;
using SelectionEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace vList.frames
{
    public partial class frameHangerParts : System.Windows.Controls.Page
    {
        /// <summary>
        /// Static, so it is shared by every instance of this page. It is set each time a grid row
        /// enters edit, and the add buttons end its edit before opening a wizard page.
        /// </summary>
        public static DataRowView CurrentPieceOutletRow { get; set; }


        /// <summary>
        /// Suffix that the keypad handler sets and DgvPieces_CellEditEnding appends to the typed
        /// text. For example, typing "5" and then pressing the Multiply key gives "5 ½".
        /// </summary>
        public String fractionToAdd = "";

        public frameHangerParts()
        {
            InitializeComponent();
            // Clearing the context first means the next assignment is a real change, even if the
            // context was already this page.
            this.DataContext = null;
            this.DataContext = this;
        }

        private void eventsOn()
        {
            // Unsubscribing first keeps a second load of the page from attaching every handler
            // twice.
            eventsOff();
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            frameHangerLines.lineChangedChangedEvent += new frameHangerLines.lineChangedEventDelegate(FrameHangerLines_lineChangedChangedEvent);
            configNameSpace.config_vList.configurationChangedEvent += new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
            dgvParts.CellEditEnding += DgvPieces_CellEditEnding;
            dgvParts.BeginningEdit += DgvPieces_BeginningEdit;
            Hangers.LineChanged += new Hangers.lineChangedEventDelegate(Lines_LineChanged);

            btnAddPart.MouseUp += BtnAddPart_Click;
            btnAddFitting.MouseUp += BtnAddFitting_Click;
            btnAddPipe.MouseUp += BtnAddPipe_Click;

            KeyPadManager.keyPressEvent += new KeyPadManager.keyPressEventDelegate(KeyPadManager_keyPressEvent);
            UtilityFunctions.events += new UtilityFunctions.utilityFunctionsDelegate(UtilityFunctions_events);
        }
        private void eventsOff()
        {
            // Removing a newly built delegate works because delegates compare equal when their
            // target and method match.
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
            frameHangerLines.lineChangedChangedEvent -= new frameHangerLines.lineChangedEventDelegate(FrameHangerLines_lineChangedChangedEvent);
            configNameSpace.config_vList.configurationChangedEvent -= new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);

            dgvParts.CellEditEnding -= DgvPieces_CellEditEnding;
            dgvParts.BeginningEdit -= DgvPieces_BeginningEdit;
            Hangers.LineChanged -= new Hangers.lineChangedEventDelegate(Lines_LineChanged);

            btnAddPart.MouseUp -= BtnAddPart_Click;
            btnAddFitting.MouseUp -= BtnAddFitting_Click;
            btnAddPipe.MouseUp -= BtnAddPipe_Click;

            KeyPadManager.keyPressEvent -= new KeyPadManager.keyPressEventDelegate(KeyPadManager_keyPressEvent);
            UtilityFunctions.events -= new UtilityFunctions.utilityFunctionsDelegate(UtilityFunctions_events);
        }

        /// <summary>
        /// Handles keypad presses. A function key is always consumed, and only "AddPiece" acts.
        /// With keypad type 1 in the length column, Divide, Multiply and Subtract pick ¼, ½ and ¾,
        /// end the current row's edit and ask the keypad to advance.
        /// </summary>
        void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
		{
            autoNext = false;
			// autoNext has already been forced false, so a key consumed elsewhere or sent without
			// a keypad does not advance the cursor.
			if (keyHandled || keyPad == null)
				return;
			if (eType == SubCategory.eSubCategoryType.FunctionKeys)
			{
				if (keyPad.gid == "AddPiece")
				{
					BtnAddPart_Click(null, null);
				}
				keyHandled = true;
				autoNext = false;
				return;
			}
			if (configNameSpace.config_vList.LengthKeyPadType == 1)
			{
				// Without a current column there is no cell to receive a fraction.
				if (dgvParts.CurrentColumn == null)
					return;
				if (dgvParts.CurrentColumn.SortMemberPath == "length_str")
				{
					fractionToAdd = "";
					switch (key)
					{
						case "Divide": fractionToAdd = " ¼"; break;
						case "Multiply": fractionToAdd = " ½"; break;
						case "Subtract": fractionToAdd = " ¾"; break;
					}
					// Any other key leaves fractionToAdd empty and the key unhandled, so other
					// handlers still see it.
					if (fractionToAdd != "")
					{
						((DataRowView)dgvParts.CurrentItem).Row.EndEdit();
						keyHandled = true;
                        autoNext = true;
					}
				}
			}
		}

		void config_vList_configurationChangedEvent(string config)
        {
            localize();
        }

        void UtilityFunctions_events(string action)
        {
            // These actions rewrite part rows outside this grid, so the items source is rebuilt.
            if (action == "bulkdelete" || action == "bulkchange" || action == "typical")
            {
                reloadDataGrid(true);
                return;
            }
            if (action =="undo" || action =="redo")
                reloadDataGrid(true);
        }
        private void Lines_LineChanged(string action)
        {
            // A quantity change alone does not reload the grid. Any other action reloads it, and
            // because reset defaults to true that reload always re-reads the parts.
            if (action == "qtychanged")
                return;
            reloadDataGrid();
        }
        void FrameHangerLines_lineChangedChangedEvent(string table, string sortMemberPath, DataRowView dataRow = null)
        {
            reloadDataGrid(true);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();

            reloadDataGrid();

            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The handlers are detached first, so the cancel and commit below never reach
            // DgvPieces_CellEditEnding.
            eventsOff();
            dgvParts.CancelEdit();
            dgvParts.CommitEdit();

        }

        /// <summary>
        /// Re-reads the parts when reset is true or no parts are loaded. It hides the page when the
        /// line has no parts and shows the line id. Errors are only logged as warnings.
        /// </summary>
        void reloadDataGrid(bool reset = true)
        {
            try
            {
                if (reset || vListData.table.hangers.isPartsEmpty)
                {
                    dgvParts.ItemsSource = vListData.table.hangers.readParts();

                    // The handler removes itself on its first call, so validateLine runs once
                    // after the grid has laid out the new rows.
                    dgvParts.LayoutUpdated += DgvPieces_LayoutUpdated;
                }

                this.Visibility = vListData.table.hangers.isPartsEmpty ? Visibility.Collapsed : Visibility.Visible;
                lblLineId.Text = vListData.table.hangers.LineId;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListRevitFrameHangers, "Frame hanger parts.reloadDataGrid " + ex.Message);
            }
        }

        void DgvPieces_LayoutUpdated(object sender, EventArgs e)
        {
            dgvParts.LayoutUpdated -= DgvPieces_LayoutUpdated;
            validateLine();
        }

        public void bindControls()
        {
        }

        public void localize(string name = "")
        {
            // Header text is rebuilt on every localization or configuration event, so a change to
            // the length caption or to showAllColumns takes effect without reloading the page.
            hdrLengthStr.Header = "Cut" + System.Environment.NewLine + vListData.Lines.strLength + System.Environment.NewLine + " In Feet/Inches";
            hdrDiameter.Header = Lines.strDiameter;
            hdrDCode.Header = "D Code";
            hdrLCode.Header = "L Code";
            hdrEquate.Header = "Equate";
            hdrNotes.Header = Lines.strNotesThread;

            // The chained assignment shows or hides the D Code, L Code and Equate columns
            // together.
            Visibility v = hdrDCode.Visibility = hdrLCode.Visibility = hdrEquate.Visibility = (configNameSpace.config_vList.showAllColumns) ? Visibility.Visible : Visibility.Collapsed;

            btnAddPart.ToolTip = "Add Part";
            btnAddPart.ImageSource = ZenbeRel.res.imageSource("AddPart");
            btnAddPart.ImageSourceHover = ZenbeRel.res.imageSource("AddPart_H");

            btnAddFitting.ToolTip = "Add Fitting";
            btnAddFitting.ImageSource = ZenbeRel.res.imageSource("AddFitting");
            btnAddFitting.ImageSourceHover = ZenbeRel.res.imageSource("AddFitting_H");

            btnAddPipe.ToolTip = "Add Pipe";
            btnAddPipe.ImageSource = ZenbeRel.res.imageSource("AddPipe");
            btnAddPipe.ImageSourceHover = ZenbeRel.res.imageSource("AddPipe_H");

        }

        #region Events

        private void BtnAddPart_Click(object sender, EventArgs e)
        {

            // Commits the row being edited first, so its values are in the table before the wizard
            // page takes over.
            updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog();

            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAPart, true, "hangerpart");

            // isCanceled is read right after goToPage returns. An empty PartPart means no part was
            // picked, and nothing is inserted.
            if (!vListWizard.Page80_PickAPart.isCanceled)
            {

                if (vListData.table.config.PartPart != "")
                    vListData.table.hangers.insertSelectedPart(vListData.table.config.PartPart);

                bindControls();
            }
        }

        private void BtnAddFitting_Click(object sender, EventArgs e)
        {
            updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog();

            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAFitting, true, new vListWizard.Page80_PickAFitting.Args("hangerfitting"));

            if (!vListWizard.Page80_PickAFitting.isCanceled)
            {

                if (vListData.table.config.FitPart != "")
                    vListData.table.hangers.insertSelectedPart(vListData.table.config.FitPart);

                bindControls();
            }
        }

        private void BtnAddPipe_Click(object sender, EventArgs e)
        {
            updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog();

            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAPipe, true, "handerparts");

            if (!vListWizard.Page80_PickAPipe.isCanceled)
            {
                if (vListData.table.config.PipePart != "")
                    vListData.table.hangers.insertSelectedPart(vListData.table.config.PipePart, true);
            }

            // This call runs even when the pipe page is canceled, unlike the other two add
            // handlers.
            bindControls();
        }

        void updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog()
        {
            // Ends the pending edit on the last row that entered edit mode, so its values reach
            // the row.
            if (CurrentPieceOutletRow != null)
                CurrentPieceOutletRow.EndEdit();
        }


        void DgvPieces_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            CurrentPieceOutletRow = (DataRowView)e.Row.Item;
        }

        /// <summary>
        /// Only text columns are handled here. The typed text plus any keypad fraction is validated
        /// into newValue, written through setLineFieldValueParts, and the line is then revalidated.
        /// Any exception sets Cancel, which keeps the cell in edit mode.
        /// </summary>
        void DgvPieces_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // ignore changes for templates
            try
            {
                DataRow row = ((DataRowView)e.Row.Item).Row;
                if (row == null)
                    return;


                // Combo and template columns are written through valueChanged instead.
                if (e.Column.GetType().Name != "DataGridTextColumn")
                    return;

                if ((((DataRowView)e.Row.Item) ?? (DataRowView)dgvParts.CurrentItem) == null)
                    return;

                string gid = (string)row["gid"];

                // The binding path is the column name used both for the row lookup and for the
                // update.
                String path = ((Binding)((DataGridTextColumn)e.Column).Binding).Path.Path;
                string textBoxStringValue = ((TextBox)e.EditingElement).Text + fractionToAdd;

                object oldValue = ((DataRowView)e.Row.Item).Row[path];
                // Cleared right after use, so the fraction applies to this one edit even when
                // validation rejects the text.
                fractionToAdd = "";

                object newValue;
                // When validation fails, nothing is written and the edit still ends.
                if (ValidateCell.cellValidatePieces(row, path, vListData.table.hangers.TableNameParts, textBoxStringValue, out newValue))
                {

                    if (oldValue != textBoxStringValue || path.Contains("length"))
                    {
                        vListData.table.hangers.setLineFieldValueParts(row, gid, path, newValue);

                        //5774 in response to d codes and stuff.
                        validateLine();
                    }
                }


            }
            catch
            {
                e.Cancel = true;
            }
        }
        void validateLine()
        {
            // Revalidates the whole current line, found by CurrentLineIdGid. It runs after each
            // accepted edit and once after each reload's layout.
            vListData.Validate.validateHangerLine(vListData.table.hangers.CurrentLineIdGid, true);
        }

        #endregion

        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // add new hanger part to hanger line
            try
            {
                // With no current item the cast throws. The error is logged and the grid still
                // reloads.
                DataRow row = ((DataRowView)dgvParts.CurrentItem).Row;
                string gid = (string)row["gid"];

                // Inserts a new part using the current row's gid.
                vListData.table.hangers.insert(gid, "", false);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListRevitFrameHangers, "frame hangerParts.BtnAdd_MouseDown() ex:" + ex.Message);
            }

            reloadDataGrid(true);
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // delete from db
            try
            {
                DataRow row = ((DataRowView)dgvParts.CurrentItem).Row;
                string gid = (string)row["gid"];

                // Deletes the part whose gid is in the current row.
                vListData.table.hangers.deletePart(gid);

            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListRevitFrameHangers, "frame hangerParts.BtnDelete_MouseDown() ex:" + ex.Message);
            }

            reloadDataGrid(true);
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            vList.helpers.Zoom.to(sender);
        }

        private void dgvPieces_Selected(object sender, RoutedEventArgs e)
        {
            // Starts editing as soon as a cell is selected, so a single click opens the editor.
            if (e.OriginalSource.GetType() == typeof(DataGridCell)) ((DataGrid)sender).BeginEdit(e);
        }

        #region dgv events

        // grid popups
        void popupOpen(object sender, DataGrid dataGrid)
        {
            if (dgvParts.CurrentItem == null) return;

            GridComboBox gridComboBox = (GridComboBox)sender;
            // The calling row is stored on the combo, so valueChanged later updates the same row
            // even if the selection moves.
            gridComboBox.callingDataRow = (DataRowView)dgvParts.CurrentItem;
            DataRow row = ((DataRowView)dgvParts.CurrentItem).Row;
            
            // Only the diameter combo is supported. Any other combo name throws.
            if (gridComboBox.Name == "diameter_str")
            {
                var component_gid = (string)row["component_gid"];

                // The dropdown lists only the diameters available for this row's component.
                dataGrid.ItemsSource = vListData.table.componentParts.getDiametersForComponent(component_gid);

                return;
            }

            throw new Exception("frame hangerParts popup open ");

        }

        void valueChanged(object sender)
        {
            GridComboBox gridComboBox = (GridComboBox)sender;
            DataRowView dataRowView = gridComboBox.callingDataRow;
            DataRow dataRow = gridComboBox.callingDataRow.Row;

            // The combo selection is a KeyValuePair whose Key is the diameter id.
            var selectedId = ((KeyValuePair<long, string>)gridComboBox.selection).Key;
            if (gridComboBox.Name == "diameter_str")
            {
                // Doubling single quotes keeps the gid intact inside the quoted literal of the
                // where clause.
                string rowGid = ((string)dataRow["gid"]).Replace("'", "''");
                Update.saveNowProject(vListData.table.hangers.TableNameParts, "diameter_id", selectedId, " where gid='" + rowGid + "'");

                // find new part
                string gid = vListData.table.componentParts.getPartGid((string)dataRow["component_gid"], selectedId);

                Update.saveNowProject(vListData.table.hangers.TableNameParts, "part_gid", gid, " where gid='" + rowGid + "'");
                vListData.table.hangers.fixSubordinates(dataRow, selectedId);
                reloadDataGrid(true);
                return;
            }
            throw new Exception("frame hangerParts valueChanged");

        }

        #endregion

        #region Context Menu Events

        private void cmEdit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvParts.CurrentColumn == null)
                    return;

                String sortMemberPath = dgvParts.CurrentColumn.SortMemberPath;
                DataRow dataRow = ((DataRowView)dgvParts.CurrentCell.Item).Row;

                // Opens the bulk change page for the current row and column of the parts table.
                // Errors are logged as fatal.
                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo(dataRow, sortMemberPath, "",vListData.table.hangers.TableNameParts));

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListRevitFrameHangers, "cmEdit_Click error:" + ex.Message, true);
            }


        }

        private void cmMove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (dgvParts.CurrentColumn == null)
                    return;

                DataRow dataRow = ((DataRowView)dgvParts.CurrentCell.Item).Row;

                // Opens the move page for this row, from the hanger parts table to the loose parts
                // table.
                vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(dataRow, vListData.table.hangers.TableNameParts, vListData.table.looseParts.TableName));

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListRevitFrameHangers, "cmMove_Click error:" + ex.Message, true);
            }

        }

        #endregion

    }
}
