/*
 * Shows the parts of the current hanger line in the dgvParts grid and keeps that grid in step with
 * vListData.table.hangers. Page_Loaded localizes, fills the grid and then subscribes to keypad,
 * configuration, line-change, utility and grid-edit events. Each of those events mostly ends in
 * reloadDataGrid, and Page_Unloaded unsubscribes again. Cell edits are checked and then written
 * back row by row, and the add buttons open wizard pages before inserting the chosen part. Two
 * state values are shared between handlers: fractionToAdd (keypad to edit ending) and the static
 * CurrentPieceOutletRow (edit start to dialog opening). The two converters at the end turn L code
 * and D code text into booleans for bindings.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ZenbeRel;
using BelsaVia;
using TextBox = System.Windows.Controls.TextBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Application = System.Windows.Application;
using Panel = System.Windows.Controls.Panel;
using Grid = System.Windows.Controls.Grid;
using vList.helpers;

namespace vList.frames {
  public partial class frameHangerParts : Page {
    /// <summary>
    /// Set by the keypad handler to a fraction suffix, then appended to the edited text and cleared
    /// in dgvPieces_CellEditEnding. For example, typing 5 and then Divide commits "5 ¼".
    /// </summary>
    public string fractionToAdd = "";

    /// <summary>
    /// Static, so it is shared by every instance of this page. It holds the row whose edit began
    /// last, so the add handlers can end that edit before a wizard page opens.
    /// </summary>
    public static DataRowView CurrentPieceOutletRow { get; set; }

    public frameHangerParts() {
      InitializeComponent();

      DataContext = null;
      // Bindings in the page's markup resolve against this page's own members.
      DataContext = this;
    }

    private void eventsOn() {
      // Detaching first keeps handlers from being attached twice if Loaded fires again for the
      // same page.
      eventsOff();

      res.localizationEvent += new res.localizationEventDelegate(localize);
      frameHangerLines.lineChangedChangedEvent += new frameHangerLines.lineChangedEventDelegate(frameHangerLines_lineChangedChangedEvent);
      configNameSpace.config_vList.configurationChangedEvent += new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
      dgvParts.CellEditEnding += new EventHandler<DataGridCellEditEndingEventArgs>(dgvPieces_CellEditEnding);
      dgvParts.BeginningEdit += new EventHandler<DataGridBeginningEditEventArgs>(dgvPieces_BeginningEdit);
      vListData.Hangers.LineChanged += new vListData.Hangers.lineChangedEventDelegate(Lines_LineChanged);

      // add
      btnAddPart.MouseUp += new MouseButtonEventHandler(btnAddPart_Click);
      btnAddFitting.MouseUp += new MouseButtonEventHandler(btnAddFitting_Click);
      btnAddPipe.MouseUp += new MouseButtonEventHandler(btnAddPipe_Click);

      Managers.KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;

      vListData.UtilityFunctions.events += UtilityFunctions_events;
    }
    private void eventsOff() {
      // A new delegate for the same target and method compares equal, so each -= removes the
      // matching subscription made in eventsOn.
      res.localizationEvent -= new res.localizationEventDelegate(localize);
      frameHangerLines.lineChangedChangedEvent -= new frameHangerLines.lineChangedEventDelegate(frameHangerLines_lineChangedChangedEvent);
      configNameSpace.config_vList.configurationChangedEvent -= new configNameSpace.config_vList.configurationChangedEventDelegate(config_vList_configurationChangedEvent);
      dgvParts.CellEditEnding -= new EventHandler<DataGridCellEditEndingEventArgs>(dgvPieces_CellEditEnding);
      dgvParts.BeginningEdit -= new EventHandler<DataGridBeginningEditEventArgs>(dgvPieces_BeginningEdit);
      vListData.Hangers.LineChanged -= new vListData.Hangers.lineChangedEventDelegate(Lines_LineChanged);

      btnAddPart.MouseUp -= new MouseButtonEventHandler(btnAddPart_Click);
      btnAddFitting.MouseUp -= new MouseButtonEventHandler(btnAddFitting_Click);
      btnAddPipe.MouseUp -= new MouseButtonEventHandler(btnAddPipe_Click);

      Managers.KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;

      vListData.UtilityFunctions.events -= UtilityFunctions_events;
    }

    private void KeyPadManager_keyPressEvent(string actionName, vListData.SubCategory.eSubCategoryType eType, vListData.ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "") {

      // autoNext is cleared first, so only the fraction keys in the length column ask to move on.
      autoNext = false;
      if (keyHandled || keyPad == null)
        return;

      // Every function key is reported as handled, but only the AddPiece key does anything.
      if (eType == vListData.SubCategory.eSubCategoryType.FunctionKeys) {

        if (keyPad.gid == "AddPiece") {
          btnAddPart_Click(null, null);
        }

        keyHandled = true;
        autoNext = false;
        return;
      }

      // other key pad types
      if (configNameSpace.config_vList.LengthKeyPadType == 1) {
        // Without a current column the key is left unhandled for other listeners.
        if (dgvParts.CurrentColumn == null)
          return;

        if (dgvParts.CurrentColumn.SortMemberPath == "length_str") {
          fractionToAdd = "";

          if (key == "Divide")
            fractionToAdd = " ¼";
          else if (key == "Multiply")
            fractionToAdd = " ½";
          else if (key == "Subtract")
            fractionToAdd = " ¾";

          // The fraction is only recorded here. It stays set until dgvPieces_CellEditEnding
          // appends and clears it.
          if (fractionToAdd != "") {
            ((DataRowView)dgvParts.CurrentItem).Row.EndEdit();
            keyHandled = true;
            autoNext = true;
          }
        }
      }
    }
    private void config_vList_configurationChangedEvent(string config) {
      localize();
    }

    private void UtilityFunctions_events(string action) {
      // Bulk changes, typicals, undo and redo all rewrite rows, so the grid is read again. Any
      // other action is ignored.
      if (action == "bulkdelete" || action == "bulkchange" || action == "typical") {
        reloadDataGrid();
        return;
      }

      if (action == "undo" || action == "redo") {
        reloadDataGrid();
      }
    }
    
    private void Lines_LineChanged(string action) {
      // Any other line action causes a reload.
      if (action == "qtychanged")
        // ignore this
        return;

      reloadDataGrid();
    }

    private void frameHangerLines_lineChangedChangedEvent(string table, string sortMemberPath, DataRowView dataRow = null) {
      reloadDataGrid();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e) {
      localize();
      bindControls();
      reloadDataGrid();
      eventsOn();
    }
    private void Page_Unloaded(object sender, RoutedEventArgs e) {
      // Detaching from the static events stops a page that is gone from reacting to later changes.
      eventsOff();
      // The pending cell edit is cancelled before the commit, so uncommitted editor text is
      // dropped rather than saved.
      dgvParts.CancelEdit();
      dgvParts.CommitEdit();
    }

    /// <summary>
    /// When reset is false, the rows are re-read only if there are no parts. The page collapses
    /// entirely while the line has no parts. Any failure is logged as a warning and not rethrown.
    /// </summary>
    private void reloadDataGrid(bool reset = true) {
      try {
        if (reset || vListData.table.hangers.isPartsEmpty) {
          dgvParts.ItemsSource = vListData.table.hangers.readParts();
          // This is a one-shot hook, so validateLine runs after the grid has laid out the new
          // rows.
          dgvParts.LayoutUpdated += new EventHandler(DgvPieces_LayoutUpdated);
        }
        Visibility = vListData.table.hangers.isPartsEmpty ? Visibility.Collapsed : Visibility.Visible;
        lblLineId.Text = vListData.table.hangers.LineId;
      } catch (Exception ex) {
        BelsaVia.log.warn(BelsaVia.log.eApp.vList, "Frame hanger parts.reloadDataGrid " + ex.Message);
      }
    }
    private void DgvPieces_LayoutUpdated(object sender, EventArgs e) {
      // Detaching first means validation runs once per reload rather than on every layout pass.
      dgvParts.LayoutUpdated -= new EventHandler(DgvPieces_LayoutUpdated);
      validateLine();
    }

    public void bindControls() {
    }

    public void localize(string name = "") {
      hdrLengthStr.Header = "Cut" + Environment.NewLine + vListData.Lines.strLength + Environment.NewLine + " In Feet/Inches";
      hdrDiameter.Header = vListData.Lines.strDiameter;
      hdrDCode.Header = "D Code";
      hdrLCode.Header = "L Code";
      hdrEquate.Header = "Equate";
      hdrNotes.Header = vListData.Lines.strNotesThread;

      // The D Code, L Code and Equate columns are shown only when the configuration asks for all
      // columns.
      hdrDCode.Visibility = hdrLCode.Visibility = hdrEquate.Visibility = configNameSpace.config_vList.showAllColumns ? Visibility.Visible : Visibility.Collapsed;

      // add
      btnAddPart.ToolTip = "Add Part";
      btnAddPart.ImageSource = res.imageSource("AddPart");
      btnAddPart.ImageSourceHover = res.imageSource("AddPart_H");

      btnAddFitting.ToolTip = "Add Fitting";
      btnAddFitting.ImageSource = res.imageSource("AddFitting");
      btnAddFitting.ImageSourceHover = res.imageSource("AddFitting_H");

      btnAddPipe.ToolTip = "Add Pipe";
      btnAddPipe.ImageSource = res.imageSource("AddPipe");
      btnAddPipe.ImageSourceHover = res.imageSource("AddPipe_H");
    }

    #region add part, fitting, or pipe
    private void btnAddPart_Click(object sender, EventArgs e) {

      // The row edit is ended before the wizard opens, so a value still being typed is kept.
      updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog();

      // The wizard page is opened, and its static isCanceled flag is then read to see whether a
      // part was picked. An empty PartPart inserts nothing.
      vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAPart, true, "hangerpart");
      if (!vListWizard.Page80_PickAPart.isCanceled) {
        if (vListData.table.config.PartPart != "")
          vListData.table.hangers.insertSelectedPart(vListData.table.config.PartPart, promptForLength: false, promptForDiameter: false);

        bindControls();
      }
    }
    private void btnAddFitting_Click(object sender, EventArgs e) {

      updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog();

      vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAFitting, true, new vListWizard.Page80_PickAFitting.Args("hangerfitting"));
      if (!vListWizard.Page80_PickAFitting.isCanceled) {
        if (vListData.table.config.FitPart != "")
          vListData.table.hangers.insertSelectedPart(vListData.table.config.FitPart, promptForLength: false, promptForDiameter: false);

        bindControls();
      }
    }

    private void btnAddPipe_Click(object sender, EventArgs e) {

      updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog();

      vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAPipe, true, "handerparts");
      if (!vListWizard.Page80_PickAPipe.isCanceled) {
        if (vListData.table.config.PipePart != "")
          vListData.table.hangers.insertSelectedPart(vListData.table.config.PipePart, promptForLength: true, promptForDiameter: false);
      }
      bindControls();
    }

    private void updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog() {
      // Ending the edit commits the row's pending value, such as a note, before a dialog takes
      // over.
      if (CurrentPieceOutletRow != null)
        CurrentPieceOutletRow.EndEdit();
    }
    #endregion

    private void dgvPieces_BeginningEdit(object sender, DataGridBeginningEditEventArgs e) {
      // Records the row being edited for
      // updateNotesBecauseLosingFocusDoesNotHappenWhenWeAreLoadingADialog.
      CurrentPieceOutletRow = (DataRowView)e.Row.Item;
    }

    private void dgvPieces_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) {
      try {
        DataRow row = ((DataRowView)e.Row.Item).Row;
        if (row == null)
          return;

        // Only plain text columns are saved here. Combo box columns go through popupOpen and
        // valueChanged.
        if (e.Column.GetType().Name != "DataGridTextColumn") return;

        var test = ((DataRowView)e.Row.Item) ?? ((DataRowView)dgvParts.CurrentItem);
        if (test == null) return;

        string id = (string)row["gid"];
        // The column name is the binding path, which is also the field name in the row.
        string columnName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
        object newValue = ((TextBox)e.EditingElement).Text + fractionToAdd;
        object oldValue = ((DataRowView)e.Row.Item).Row[columnName];
        // The fraction is cleared before validation, so a rejected edit does not carry it into the
        // next cell.
        fractionToAdd = "";

        object validateOuput;
        // cellValidatePieces decides whether the text is accepted and gives the value to store. On
        // rejection nothing is written.
        if (!vListData.ValidateCell.cellValidatePieces(row, columnName, vListData.table.hangers.TableNameParts, (string)newValue, out validateOuput))
          return;

        // return if its a bogus call
        if (Convert.ToString(oldValue) == (string)newValue && !columnName.Contains("length"))
          return;

        // Saves the value and then checks the whole line again.
        vListData.table.hangers.setLineFieldValueParts(row, id, columnName, validateOuput);

        validateLine();

      } catch {
        // Any exception in the steps above cancels the cell edit.
        e.Cancel = true;
      }
    }
    private void validateLine() {
      vListData.Validate.validateHangerLine(vListData.table.hangers.CurrentLineIdGid, true);
    }

    private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e) {
      try {
        // With no current item the cast throws. The error is logged and the grid reloads anyway.
        DataRow row = ((DataRowView)dgvParts.CurrentItem).Row;
        vListData.table.hangers.insert((string)row["gid"], "");
      } catch (Exception ex) {
        BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame hangerParts.BtnAdd_MouseDown() ex:" + ex.Message);
      }
      reloadDataGrid();
    }
    private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e) {
      try {
        DataRow row = ((DataRowView)dgvParts.CurrentItem).Row;

        // Deletes the part identified by the current row's gid. Failures are logged, and the grid
        // reloads either way.
        vListData.table.hangers.deletePart((string)row["gid"]);

      } catch (Exception ex) {
        BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame hangerParts.BtnDelete_MouseDown() ex:" + ex.Message);
      }
      reloadDataGrid();
    }
    private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e) {
      Zoom.to(sender);
    }
    private void dgvPieces_Selected(object sender, RoutedEventArgs e) {
      // A cell that is selected goes straight into edit mode. Other sources, such as the row
      // itself, are ignored.
      if (e.OriginalSource.GetType() == typeof(DataGridCell)) {
        ((DataGrid)sender).BeginEdit(e);
      }
    }

    #region dgv
    // popupOpen & valueChanged are the start and end of the gridComboBox sequence

    private void popupOpen(object sender, DataGrid dataGrid) {
      // This starts the combo box sequence. The current row is stored on the GridComboBox so
      // valueChanged later updates that row even if the grid moves. Only diameter_str is handled:
      // its list holds the diameters of the row's component_gid, and any other name throws.
      if (dgvParts.CurrentItem == null) return;

      GridComboBox gComboBox = ((GridComboBox)sender);

      // we need this for value changed
      gComboBox.callingDataRow = (DataRowView)dgvParts.CurrentItem;

      DataRow srcRow = ((DataRowView)dgvParts.CurrentItem).Row;

      if (gComboBox.Name == "diameter_str") {
        string gid = (string)srcRow["component_gid"];
        dataGrid.ItemsSource = vListData.table.componentParts.getDiametersForComponent(gid);
      } else {
        throw new Exception("frame hangerParts popup open ");
      }
      return;
    }

    private void valueChanged(object sender) {
      GridComboBox gComboBox = (GridComboBox)sender;

      DataRowView dataRowView = gComboBox.callingDataRow;

      DataRow newRow = gComboBox.callingDataRow.Row;

      // The selection is a KeyValuePair of diameter id and text, and only the id is used.
      long diameter_id = ((KeyValuePair<long, string>)(gComboBox.selection)).Key;

      if (gComboBox.Name == "diameter_str") {
        // The diameter is saved first, then the part gid for that component and diameter. Quotes
        // in gid are doubled to keep the SQL literal valid, so a'b becomes 'a''b'.
        vListData.Update.saveNowProject(vListData.table.hangers.TableNameParts, "diameter_id", diameter_id, " where gid='" + ((string)newRow["gid"]).Replace("'", "''") + "'");
        string part_gid = vListData.table.componentParts.getPartGid((string)newRow["component_gid"], diameter_id);
        vListData.Update.saveNowProject(vListData.table.hangers.TableNameParts, "part_gid", part_gid, " where gid='" + ((string)newRow["gid"]).Replace("'", "''") + "'");

        // continue with other automatics
        vListData.table.hangers.fixSubordinates(newRow, diameter_id);

        reloadDataGrid();
      } else {
        throw new Exception("frame hangerParts valueChanged");
      }
      return;
    }


    #endregion
    #region context menu

    private void cmEdit_Click(object sender, RoutedEventArgs e) {
      try {
        if (dgvParts.CurrentColumn == null) return;

        string sortMemberPath = dgvParts.CurrentColumn.SortMemberPath;

        DataRow dataRow = ((DataRowView)dgvParts.CurrentCell.Item).Row;

        // Opens the bulk change page for the current cell's row and column in the parts table.
        // Errors are logged as fatal.
        vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo(dataRow, sortMemberPath, "", vListData.table.hangers.TableNameParts));
      } catch (Exception ex) {
        BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "cmEdit_Click error:" + ex.Message);
      }
    }
    private void cmMove_Click(object sender, RoutedEventArgs e) {
      try {
        if (dgvParts.CurrentColumn == null) return;

        DataRow dataRow = ((DataRowView)dgvParts.CurrentCell.Item).Row;

        // Opens the move page to move the current row from the hanger parts table to the loose
        // parts table.
        vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p63_MoveTo, true, new vListData.MoveTo.MoveToInfo(dataRow, vListData.table.hangers.TableNameParts, vListData.table.looseParts.TableName));
      } catch (Exception ex) {
        BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "cmMove_Click error:" + ex.Message);
      }
    }
    #endregion
  }

  /// <summary>
  /// This returns true when the L code is empty, false for the listed letter codes, and otherwise
  /// true only if checkString returns eNone and the parsed number is above zero. For example "12" gives
  /// true, while "0" and "L1" give false.
  /// </summary>
  public class lCodeCheck : System.Windows.Data.IValueConverter {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      // A value that is not a string becomes null and so gives true. The letter codes are matched
      // case-sensitively, so "l1" goes on to checkString.
      string strValue = value as string;
      if (string.IsNullOrEmpty(strValue))
        return (true);

      switch (strValue) {
        case "L1": case "L2": case "L": case "LL": case "T": case "TR1": case "TR2":
          return (false);
      }

      double length;
      return (
        (vListUtils.convert.checkString(strValue, out length) == vListData.Messages.eNumber.eNone && length > 0.0));
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      // Only one-way conversion is supported.
      throw new NotSupportedException();
    }

    public string Cutoff { get; set; }
  }
  /// <summary>
  /// Gives true when the D code text starts with "=", so "=A" is true and "A=" is false. Null or
  /// non-string values give false.
  /// </summary>
  public class dCodeCheck : System.Windows.Data.IValueConverter {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      // its with a string be = 
      return ((value as string ?? "").StartsWith("="));
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
      throw new NotSupportedException();
    }

    public string Cutoff { get; set; }
  }

}
