/*
 * Shows the hangers table in a DataGrid and lets the user change it in four ways: editing text
 * cells, ticking the fabricate box, pressing keypad keys for pipe types, and choosing a color from
 * a popup. Each change goes both to the bound DataRow and to table.hangers.setLineFieldValue. Page
 * load and project changes subscribe the handlers through eventsOn, and unload removes them.
 * table.hangers.CurrentLineIdGid is the shared cursor: selection and edit start set it, while grid
 * positioning, the keypad row lookup and error navigation read it. Every selection change is
 * passed on through the static lineChangedChangedEvent as the table name plus the column's sort
 * member path.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static vList.helpers.fileManager;
using static ZenbeRel.res;
using static vListData.ConfigData;
using static vListData.UtilityFunctions;
using static configNameSpace.config_vList;
using static vListWizard.vWizard;
using static vListData.Lines;
using BelsaVia;
using System.Media;
using System.Windows.Media;
using static vListData.table;
using static vListData.Hangers;
using vList.Managers;
using vListData;

namespace vList.frames
{
  /// <summary>
  /// Interaction logic for frameHangerLines.xaml
  /// </summary>
  public partial class frameHangerLines : Page
  {
    /// <summary>
    /// Row the keypad handler last wrote to, reused on the next key press; the selection handler
    /// clears it, so a new selection forces a fresh lookup by CurrentLineIdGid.
    /// </summary>
    DataRow currentRow = null;
    /// <summary>
    /// Row captured when the color popup opens; color_valueChanged writes to this row even if the
    /// grid selection has moved since.
    /// </summary>
    private DataRowView drPopUp = null;

    public frameHangerLines()
    {
      InitializeComponent();
      DataContext = this;
      // These error subscriptions are made once in the constructor, not in eventsOn, so they
      // survive unload; the handler ignores every table except hangers.
      tabs.frame_Messages.showMeError += Frame_Messages_showMeError;
      tabs.frame_Fabrication.showMeError += Frame_Messages_showMeError;
      vListData.ReNumber.showMeError += Frame_Messages_showMeError;
    }

    public delegate void lineChangedEventDelegate(string table, string sortMemberPath, DataRowView dataRow = null);
    /// <summary>
    /// Only the table name and sort member path are passed from this file, so subscribers get
    /// dataRow at its null default.
    /// </summary>
    public static event lineChangedEventDelegate lineChangedChangedEvent = null;

    private void eventsOn()
    {
      // Unsubscribing first lets eventsOn run on both load and project change without attaching a
      // handler twice; removing a handler that was never added does nothing in C#.
      eventsOff();
      localizationEvent += localize;
      projectChangedEvent += FileManager_projectChangedEvent;
      dgvLine.CellEditEnding += DgvLine_CellEditEnding;
      dgvLine.BeginningEdit += DgvLine_BeginningEdit;
      dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
      configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
      vListData.Hangers.LineChanged += Lines_LineChanged;
      KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;
      UtilityFunctions.events += UtilityFunctions_events; ; ;
    }

    private void eventsOff()
    {
      localizationEvent -= localize;
      projectChangedEvent -= FileManager_projectChangedEvent;
      dgvLine.CellEditEnding -= DgvLine_CellEditEnding;
      dgvLine.BeginningEdit -= DgvLine_BeginningEdit;
      dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
      configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
      vListData.Hangers.LineChanged -= Lines_LineChanged;
      KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;
      UtilityFunctions.events -= UtilityFunctions_events; ;
    }



    private void FileManager_projectChangedEvent(string action, bool bInitial)
    {
      // On a project close nothing is done; for any other action labels and subscriptions are
      // refreshed, but the grid is not reloaded here.
      if (action == "close") return;
      localize();
      bindControls();
      eventsOn();
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      bindControls();
      reloadDataGrid(true);
      // Invoking at ContextIdle waits until higher-priority dispatcher work such as layout has
      // run, so the grid's rows exist before it is positioned on the current hanger.
      dgvLine.Dispatcher.Invoke(() => { deferredPosition(); }, System.Windows.Threading.DispatcherPriority.ContextIdle);
      eventsOn();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      eventsOff();
    }

    private void deferredPosition()
    {
      BelsaVia.DataGridViewUtils.PositionToActual2(ref dgvLine, table.hangers.CurrentLineIdGid, "line_name");
    }

    /// <summary>
    /// The selection handler is detached while ItemsSource is replaced, because rebinding can raise
    /// selection changes that would overwrite CurrentLineIdGid and fire lineChangedChangedEvent.
    /// With reset false, only the page visibility is recomputed, and an empty hangers table
    /// collapses the page.
    /// </summary>
    private void reloadDataGrid(bool reset)
    {
      dgvLine.SelectedCellsChanged -= DgvLine_SelectedCellsChanged;
      if (reset)
        dgvLine.ItemsSource = table.hangers.read().DefaultView;

      Visibility = table.hangers.isEmpty ? Visibility.Collapsed : Visibility.Visible;
      dgvLine.SelectedCellsChanged += DgvLine_SelectedCellsChanged;
    }

    private void UtilityFunctions_events(string action)
    {
      // Bulk changes, typicals, undo and redo all trigger the same full reload, without
      // repositioning.
      if (action == "bulkdelete" || action == "bulkchange" || action == "typical")
      {
        reloadDataGrid(true);
      }
      else if (action == "undo" || action == "redo")
      {
        reloadDataGrid(true);
      }
    }

    private void Lines_LineChanged(string action)
    {

      // Insert and duplicate reload the grid and move to CurrentLineIdGid. Duplicate does this
      // with every subscription off, so selection and keypad handlers stay quiet meanwhile. "read"
      // and "qtychanged" are ignored, and any other action reloads without repositioning.
      if (action == "insert")
      {
        reloadDataGrid(true);
        BelsaVia.DataGridViewUtils.PositionTo(dgvLine, table.hangers.CurrentLineIdGid, "line_name");
      }
      else if (action == "duplicate")
      {
        eventsOff();
        reloadDataGrid(true);
        BelsaVia.DataGridViewUtils.PositionTo(dgvLine, table.hangers.CurrentLineIdGid, "line_name");
        eventsOn();
      }
      else if (action != "read" && action != "qtychanged")
      {
        reloadDataGrid(true);
      }
    }

    private void DgvPieces_LayoutUpdated(object sender, EventArgs e)
    {
      dgvLine.LayoutUpdated -= DgvPieces_LayoutUpdated;
      return;
    }

    public void localize(string name = "")
    {
      hdrLineName.Header = vListData.Lines.strSectionId;
      hdrHangerName.Header = Str("Hanger Name");
      hdrNotes.Header = Str("Notes");
      hdrColor.Header = Str("Color");
      hdrQty.Header = vListData.Lines.strNumDupsHdr;
      // The id column is visible only when showAllColumns is set.
      hdrId.Visibility = showAllColumns ? Visibility.Visible : Visibility.Collapsed;
      hdrfabit.Header = Str("Fab");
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
      var rowView = (DataRowView)e.Row.Item;
      // Starting an edit makes that row's gid the current hanger before CellEditEnding runs.
      table.hangers.CurrentLineIdGid = (string)rowView["gid"];
    }

    private void DgvLine_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {

      try
      {
        DataRow dr = ((DataRowView)e.Row.Item).Row;
        if (dr == null) return;

        var ddd = e.Column.GetType();
        // Only text columns go on; checkbox columns are written by cbxChecked instead, and any
        // other column type is skipped.
        if (ddd.Name != "DataGridTextColumn" && ddd.Name != "DataGridCheckBoxColumn") return;
        if (ddd.Name == "DataGridCheckBoxColumn") return;

        // The binding path is used as the DataRow column name, so a text column must bind directly
        // to a hangers column.
        string cell_name = ((System.Windows.Data.Binding)(((DataGridBoundColumn)e.Column).Binding)).Path.Path;
        object valueCurrent = dr[cell_name];
        object valueEdited = ((TextBox)e.EditingElement).Text;

        string gid = (string)dr["gid"];

        dr.BeginEdit();
        // Values are compared as strings. For example, a stored 5 and typed text "5" both give
        // "5", so nothing is written. Only when validation passes and the text differs is the raw
        // text stored in the table and the row.
        if (ValidateCell.cellValidatePieces(dr, cell_name, table.hangers.TableName,(string)valueEdited, out object value))
        {
          // Only a changed value is written.
          if (Convert.ToString(valueCurrent) != (string)valueEdited)
          {
            table.hangers.setLineFieldValue(gid, cell_name, valueEdited);
            dr[cell_name] = valueEdited;
          }
        }
        dr.EndEdit();

      }
      catch
      {
        // Any failure, such as a row item that is not a DataRowView or an editor that is not a
        // TextBox, cancels the edit so the cell stays in edit mode.
        e.Cancel = true;
      }
    }

    private void DgvLine_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
    {
      
      // There is no current item or column while the grid is being rebound or cleared, so nothing
      // is published then.
      if (((DataGrid)sender).CurrentItem == null) return;
      if (((DataGrid)sender).CurrentColumn == null) return;

      DataRow drView = ((DataRowView)((DataGrid)sender).CurrentItem).Row;
      table.hangers.CurrentLineIdGid = (string)drView["gid"];
      currentRow = null;

      string sortMemberPath = ((DataGrid)sender).CurrentColumn.SortMemberPath?.ToString();

      if (lineChangedChangedEvent != null)
        lineChangedChangedEvent(table.hangers.TableName, sortMemberPath);
    }

    private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        DataRow dr = ((DataRowView)dgvLine.CurrentItem).Row;
        // With no current row, reading .Row throws; that exception, like any thrown by
        // duplicateHanger, is only logged as a warning.
        table.hangers.duplicateHanger(dr);
      }
      catch (Exception ex)
      {
        BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame weldLine.BtnAdd_MouseDown() ex:" + ex.Message);
      }
    }

    private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        // Deletion is by gid of the current row; failures, including having no selection, are
        // logged and otherwise ignored.
        string gid = (string)((DataRowView)dgvLine.CurrentItem).Row["gid"];
        table.hangers.delete(gid);
      }
      catch (Exception ex)
      {
        BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame weldLine.BtnDelete_MouseDown() ex:" + ex.Message);
      }
    }


    private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
    {
      helpers.Zoom.to(sender);
    }

    private void Frame_Messages_showMeError(string action, string tableName, string lineName, string gid)
    {
      if (tableName == table.hangers.TableName)
      {
        // The incoming gid is mapped through getLineGid before it becomes current, and the main
        // window is switched to tab index 4.
        table.hangers.CurrentLineIdGid = table.hangers.getLineGid(gid);
        DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedIndex = 4;
      }
    }


    #region KeyPad/Color and Qty Number support

    private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
    {
      // autoNext stays false unless a pipe type is actually written below.
      autoNext = false;

      // A key an earlier listener already handled, or one with no keypad, is left alone.
      if (keyHandled || keyPad == null) return;

      if (eType == SubCategory.eSubCategoryType.FunctionKeys)
      {
        if (keyPad.gid == "AddLine")
        {
          dgvLine.Focus();
          // The "AddLine" function key duplicates the current row; the click handler reads only
          // the grid, so null arguments are fine.
          BtnAdd_MouseDown(null, null);
          keyHandled = true;
          return;
        }
      }

      switch (eType)
      {
        // Weld and thread pipe keys both set pipe_type_gid to the key's gid and pipe_name to its
        // description.
        case SubCategory.eSubCategoryType.WeldPipe:
        case SubCategory.eSubCategoryType.ThreadPipe:
          string fieldName = "pipe_type_gid";
          DataRow dr = null;
          try
          {
            dr = currentRow;
          }
          catch
          {
          }
          // With no remembered row, searches the grid for the current hanger gid.
          if (dr == null)
          {
            // The underlying DataTable rows are scanned rather than the view, so sorting or
            // filtering in the grid does not hide the target row.
            foreach (DataRow row in ((DataView)dgvLine.ItemsSource).Table.Rows)
            {
              if ((string)row["gid"] == table.hangers.CurrentLineIdGid)
              {
                dr = row;
                break;
              }
            }
          }
          if (dr != null)
          {
            dr.BeginEdit();
            string fieldValue = (string)dr[fieldName];

            string gid = (string)dr["gid"];
            string value = keyPad.gid;
            string valueDesc = keyPad.desc;

            // The table is written only when the gid differs, so pressing the same key twice
            // writes once; the row's pipe_name and pipe_type_gid are set either way.
            if (fieldValue != value)
              table.hangers.setLineFieldValue(gid, fieldName, value);
            dr["pipe_name"] = valueDesc;
            dr[fieldName] = value;

            dr.EndEdit();

            keyHandled = true;
            autoNext = true;
            // The row is remembered so repeated key presses skip the scan until the selection
            // changes.
            currentRow = dr;
          }
          break;

        default:
          // Other keypad categories are marked unhandled so other listeners can take them.
          keyHandled = false;
          break;
      }
    }

    private void color_popupOpen(object sender, DataGrid dataGrid)
    {
      drPopUp = (DataRowView)dgvLine.CurrentItem;
      // The popup lists the Color category's "dropdown" entries from the keypad component table.
      dataGrid.ItemsSource = table.componentKeyPad.dAll[SubCategory.eSubCategoryType.Color]["dropdown"].dropDown;
    }

    private void color_valueChanged(object sender)
    {
      // Selections made while no project is open are dropped.
      if (!vList.helpers.fileManager.projectIsOpen) return;
      // The selection's Value, not its Key, is what is stored in color_name.
      string gid = ((KeyValuePair<string, string>)(((ControlLib.GridComboBox)sender).selection)).Value;
      table.hangers.setLineFieldValue((string)drPopUp["gid"], "color_name", gid);
      drPopUp["color_name"] = gid;
    }


    #endregion


    #region ctl Events

    private void cbxChecked(object sender, RoutedEventArgs e)
    {
      // The checkbox may sit in a row that is not current, so the visual tree is walked up to its
      // DataGridRow; the current item is used only when no row is found.
      DependencyObject dep = (DependencyObject)sender;

      // iteratively traverse the visual tree
      while ((dep != null) && !(dep is DataGridRow))
      {
        dep = VisualTreeHelper.GetParent(dep);
      }

      DataRowView drView = dep != null ? (DataRowView)((DataGridRow)dep).Item : (DataRowView)dgvLine.CurrentItem;
      if (drView == null) return;

      object value = ((System.Windows.Controls.Primitives.ToggleButton)((ContentControl)sender).Content).IsChecked;
      // IsChecked is a nullable bool, so Convert.ToInt64 gives 1 for true and 0 for both false and
      // null (unset).
      table.hangers.setLineFieldValue((string)drView["gid"], "fabricate_hanger", Convert.ToInt64(value));
      drView["fabricate_hanger"] = Convert.ToInt64(value);
      
    }

    private void cmEdit_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        if (dgvLine.CurrentColumn == null) return;
        string sortMemberPath = dgvLine.CurrentColumn.SortMemberPath;
        DataRow dr = ((DataRowView)dgvLine.CurrentCell.Item).Row;
        // Opens the bulk change page for the current cell's row and column with an empty mode
        // string; the two handlers below differ only by passing "one" and "all".
        goToPage(eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo(dr, sortMemberPath, "", table.hangers.TableName));
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.vList, "cmEdit_Click error:" + ex.Message, true);
      }
    }

    private void cmChangeKit(object sender, RoutedEventArgs e)
    {
      try
      {
        if (dgvLine.CurrentColumn == null) return;
        string sortMemberPath = dgvLine.CurrentColumn.SortMemberPath;
        DataRow dr = ((DataRowView)dgvLine.CurrentCell.Item).Row;
        goToPage(eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo(dr, sortMemberPath, "one", table.hangers.TableName));
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.vList, "cmEdit_Click error:" + ex.Message, true);
      }
    }

    private void cmChangeAllKits(object sender, RoutedEventArgs e)
    {
      try
      {
        if (dgvLine.CurrentColumn == null) return;
        string sortMemberPath = dgvLine.CurrentColumn.SortMemberPath;
        DataRow dr = ((DataRowView)dgvLine.CurrentCell.Item).Row;
        goToPage(eWizardPage.p62_BulkChange, true, new vListData.BulkChange.BulkChangeInfo(dr, sortMemberPath, "all", table.hangers.TableName));
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.vList, "cmEdit_Click error:" + ex.Message, true);
      }
    }
    #endregion

  }
}
