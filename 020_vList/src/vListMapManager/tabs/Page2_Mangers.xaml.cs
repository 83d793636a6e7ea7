/*
 * Shows the hanger kit mappings from table.mapHangers in a DataGrid, filtered by the cbxShowAll
 * choice. It adds a kit by running a wizard, writes text cell edits back one column at a time by
 * gid, and deletes rows only when VikingCorporateCheck allows it for the row's owner. The page
 * does not reload the grid after its own changes. It reloads on MapHangers.mapChangedEvent and
 * when the filter changes.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using ZenbeRel;

using BelsaVia;

namespace vListMapManager.tabs
{
  /// <summary>
  /// Interaction logic for Page2 Hangers.xaml
  /// </summary>
  public partial class Page2_Mangers : Page
  {
    /// <summary>
    /// Subscriptions are made here and again on Loaded;
    /// Page_Unloaded detaches them so the static event does not hold the page.
    /// </summary>
    public Page2_Mangers()
    {
      InitializeComponent();

      eventsOn();

    }

    /// <summary>
    /// Calling eventsOff first makes the double call, from the constructor and again from
    /// Page_Loaded, attach each handler only once.
    /// </summary>
    private void eventsOn()
    {
      eventsOff();

      vListData.MapHangers.mapChangedEvent += MapParts_mapChangedEvent;
      cbxShowAll.SelectionChanged += CbxShowAll_SelectionChanged;
      btnAdd.Click += BtnAdd_Click;

      dgvMappings.CellEditEnding  += DgvMappings_CellEditEnding;

    }

    private void eventsOff()
    {
      vListData.MapHangers.mapChangedEvent -= MapParts_mapChangedEvent;
      cbxShowAll.SelectionChanged -= CbxShowAll_SelectionChanged;
      btnAdd.Click -= BtnAdd_Click;

      dgvMappings.CellEditEnding  -= DgvMappings_CellEditEnding;
    }


    private void BtnAdd_Click(object sender, EventArgs e)
    {
      try
      {
        // The wizard window starts on the hanger kit picker page, and ShowDialog blocks until it
        // closes.
        vListWizard.vWizard v = new vListWizard.vWizard();
        v._mainFrame.Navigate(new vListWizard.Page80_PickAHangerKit(v));
        v.ShowDialog();

        // isCanceled is static and read after the dialog closes. The insert does not take the
        // chosen kit from the wizard; it uses table.config.HangerKitCom with two empty strings.
        if (!vListWizard.Page80_PickAHangerKit.isCanceled)
        { 
          vListData.table.mapHangers.insert(vListData.table.config.HangerKitCom, "", "");
        }
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.SPRVWR, "Unexpected error in addCategory() " + ex.Message, true);
      }
    }

    private void MapParts_mapChangedEvent(string actionName)
    {
      reloadDataGrid();
    }

    #region Events

    private void CbxShowAll_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      reloadDataGrid();
    }


    private void CbxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      reloadDataGrid();
    }


    #endregion

    #region Localization



    /// <summary>
    /// The handlers are attached before reloadDataGrid, so a filter change made during loading also
    /// triggers a reload.
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      eventsOn();
      localize();
      reloadDataGrid();

      bindControls();

    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      eventsOff();
    }

    public void localize()
    {
      hdrName.Header = ZenbeRel.res.Str("vList Hanger Kit Name");
      hdrHangerCode.Header = ZenbeRel.res.Str("Hanger Code");
      hdrHangerCodeTyl.Header = ZenbeRel.res.Str("Hanger Code TYL");

      btnAdd.Text = ZenbeRel.res.Str("Add");

      hdrId.Header = ZenbeRel.res.Str("Id");
      hdrOwner.Header = ZenbeRel.res.Str("Owner");
    }





    #endregion

    private void reloadDataGrid()
    {
      // Index 0 of the combo box asks for all hangers; every other index passes false.
      bool showAll = cbxShowAll.SelectedIndex == 0;

      dgvMappings.ItemsSource = null;
      dgvMappings.ItemsSource = vListData.table.mapHangers.readAllHangers(showAll).DefaultView;
    }

    private void bindControls()
    {
    }



    /// <summary>
    /// Only DataGridTextColumn edits are saved, and other column types return without writing. Any
    /// exception, from a cast or from update, sets e.Cancel, so the cell returns to its old value.
    /// </summary>
    private void DgvMappings_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
      try
      {
        DataRow row = ((DataRowView)e.Row.Item).Row;
        if (row == null) return;

        if (e.Column.GetType().Name != "DataGridTextColumn") return;

        DataGridBoundColumn buc=(DataGridBoundColumn)e.Column;
        string targetName=((Binding)buc.Binding).Path.Path; 

        var targetUpdate = ((TextBox)e.EditingElement).Text;
        var comboBoxText = ((DataRowView)e.Row.Item).Row[targetName];

        // If update throws, EndEdit is skipped and the catch cancels the grid edit instead.
        row.BeginEdit();
        string gid = (string)row["gid"];

        // The column name comes from the binding path, so each bound path must match a column name
        // that update accepts.
        vListData.table.mapHangers.update(gid, targetName, (string)targetUpdate);

        row.EndEdit();

      }
      catch
      {
        e.Cancel = true;
      }
    }

    private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
    {
      System.Data.DataRow drv = ((DataRowView)dgvMappings.CurrentItem).Row;

      // When the check returns false for this table and the row's owner, the method returns and
      // nothing is deleted.
      if (!vListData.table.VikingCorporateCheck(vListData.table.mapHangers.TableName, (string)drv["owner"], false)) return;

      vListData.table.mapHangers.delete((string)drv["gid"]);

    }

  }
}
