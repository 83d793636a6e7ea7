/*
 * Lists the rows of table.locations in a DataGrid, lets the user rename a location by editing a
 * cell, and adds, duplicates or deletes locations through dialogs and message boxes. The page
 * never reloads the grid after its own changes. It reloads only in Page_Loaded and when the static
 * Locations.locationsChangedEvent fires. Handlers are attached in Page_Loaded and removed in
 * Page_Unloaded, so the static event does not keep an unloaded page alive.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using vList.Dialogs;
using ZenbeRel;
using BelsaVia;
using vListData;

namespace vListLocationManager.tabs
{
  /// <summary>
  /// Interaction logic for Page_Locations.xaml
  /// </summary>
  public partial class Page_Locations : Page
  {
    public Page_Locations()
    {
      InitializeComponent();

      // The page is its own DataContext, so XAML bindings resolve against the page's own
      // properties.
      DataContext = this;

    }

    /// <summary>
    /// Calling eventsOff first makes repeated Loaded events harmless, because removing a handler
    /// that was never added does nothing. Without it, each reload of the page would add another
    /// subscription.
    /// </summary>
    private void eventsOn()
    {
      eventsOff();
      Locations.locationsChangedEvent += Locations_locationsChangedEvent;
      dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;
      btnAdd.Click += BtnAdd_Click;
    }

    private void eventsOff()
    {
      Locations.locationsChangedEvent -= Locations_locationsChangedEvent;
      dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
      btnAdd.Click -= BtnAdd_Click;
    }



    private void Locations_locationsChangedEvent(string actionName)
    {
      reloadDataGrid();
    }

    /// <summary>
    /// The casts assume each edited column is bound through a Binding to a DataRowView row. The
    /// edit is skipped when it is cancelled or when the trimmed text is empty. Only the gid and the
    /// new text are passed to table.locations.update; the column name is used only for the local
    /// row.
    /// </summary>
    private void DgvMappings_CellEditEnding(object sender, System.Windows.Controls.DataGridCellEditEndingEventArgs e)
    {
      DataRow row = ((DataRowView)e.Row.Item).Row;
      DataGridBoundColumn buc = (DataGridBoundColumn)e.Column;
      string targetName = ((Binding)buc.Binding).Path.Path;

      if (e.EditAction == DataGridEditAction.Cancel) return;

      var targetUpdate = ((TextBox)e.EditingElement).Text.Trim();

      if (targetUpdate == "") return;
      // The local row is written first, so the grid shows the new value no matter what happens in
      // the table call.
      row[targetName] = targetUpdate;

      table.locations.update(row["gid"].ToString(), targetUpdate.ToString());
    }


    /// <summary>
    /// The grid is filled and localized before the handlers are attached, so the first load does
    /// not trigger an extra reload through the change event.
    /// </summary>
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      reloadDataGrid();
      localize();
      eventsOn();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      eventsOff();
    }

    public void localize()
    {
      lblMsg.Text = ZenbeRel.res.Str("Locations define part numbers used on stock lists and shop reports. Locations can be thought of as a fabrication shop.  The default location 'Viking' part numbers will be used if a part number for the location is not defined.");

      hdrLocationName.Header = ZenbeRel.res.Str("Name");
      hdrOwner.Header = ZenbeRel.res.Str("Owner");

      btnAdd.Text="Add Location";
      btnAdd.ToolTip="Add a location with no part numbers.";

    }

    /// <summary>
    /// Setting ItemsSource to null first makes the grid drop the old view and bind to the fresh
    /// DataView from read().
    /// </summary>
    private void reloadDataGrid()
    {
      dgvMappings.ItemsSource = null;
      dgvMappings.ItemsSource = table.locations.read().DefaultView;
     
    }

    #region Events

    /// <summary>
    /// PromptForName is modal, and its result is read from w.NewName once it closes. A name that is
    /// only whitespace trims to length 0 and inserts nothing.
    /// </summary>
    private void BtnAdd_Click(object sender, EventArgs e)
    {
      string tmp = "";
      PromptForName w = new PromptForName(ref tmp);
      w.lblNew.Text = ZenbeRel.res.Str("Location Name");
      w.Title = ZenbeRel.res.Str("Add");
      w.ShowDialog();

      w.NewName = w.NewName.Trim();
      if (w.NewName.Length>0) table.locations.insert(w.NewName);


    }

    #endregion

    /// <summary>
    /// Copies the current row into a new location through duplicate(gid, newName). With no current
    /// item, the cast gives null and reading .Row throws; the catch logs that through log.fatal.
    /// </summary>
    private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        DataRow drv = ((DataRowView)dgvMappings.CurrentItem).Row;
        if (MsgBox.Show("Do you want to create a new fabrication location based on " + drv["name"].ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
        {
          string tmp = "";
          PromptForName w = new PromptForName(ref tmp);
          w.lblNew.Text = ZenbeRel.res.Str("Location Name");
          w.Title = ZenbeRel.res.Str("Add");
          w.ShowDialog();

          w.NewName = w.NewName.Trim();
          if (w.NewName.Length>0) table.locations.duplicate(drv["gid"].ToString(), w.NewName);
        }

      }
      catch (Exception ex)
      {

        log.fatal(log.eApp.SPRVWR, "Unexpected error in addCategory() " + ex.Message, true);
      }

    }

    /// <summary>
    /// The body is the same as BtnAdd_MouseDown: confirm, prompt for a name, then duplicate from
    /// the current row's gid.
    /// </summary>
    private void BtnDup_MouseDown(object sender, MouseButtonEventArgs e)
    {
      try
      {
        DataRow drv = ((DataRowView)dgvMappings.CurrentItem).Row;
        if (MsgBox.Show("Do you want to create a new fabrication location based on " + drv["name"].ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
        {
          string tmp = "";
          PromptForName w = new PromptForName(ref tmp);
          w.lblNew.Text = ZenbeRel.res.Str("Location Name");
          w.Title = ZenbeRel.res.Str("Add");
          w.ShowDialog();

          w.NewName = w.NewName.Trim();
          if (w.NewName.Length>0) table.locations.duplicate(drv["gid"].ToString(), w.NewName);
        }

      }
      catch (Exception ex)
      {

        log.fatal(log.eApp.SPRVWR, "Unexpected error in addCategory() " + ex.Message, true);
      }

    }

    /// <summary>
    /// The whole DataRow is passed to table.locations.delete, not just its gid.
    /// </summary>
    private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
    {
      // Unlike the copy handler, only the delete call is inside the try; with no current row
      // nothing is done.
      if (!(dgvMappings.CurrentItem is DataRowView)) return;
      System.Data.DataRow drv = ((DataRowView)dgvMappings.CurrentItem).Row;

      if (MsgBox.Show("Are you sure you want to delete " + drv["name"].ToString() + "?", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
      {
        try
        {
          table.locations.delete(drv);
        }
        catch (Exception ex)
        {
          // A failed delete is only logged as a warning, and the grid keeps showing the row.
          log.warn(log.eApp.SPRVWR, "Page locations BtnDelete_MouseDown() ex:" + ex.Message);
        }
      }

    }

  }
}
