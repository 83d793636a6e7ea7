/*
 * A WPF page that shows hanger kit mappings from vListData.table.mapHangers in a data grid and
 * lets the user add, edit and delete them. The grid is rebuilt whenever MapHangers.mapChangedEvent
 * fires or the show-all combo box changes. Handlers are attached in the constructor and again on
 * load, and detached on unload. Text cell edits are written to the table by the row's gid before
 * the row accepts them.
 */
using System;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;

using ZenbeRel;
using BelsaVia;

using vList;
using vListData;

namespace vListMapManager.tabs
{
    /// <summary>
    /// Interaction logic for page2 hangers.xaml
    /// </summary>
    public partial class Page2_Mangers : Page
    {


        public Page2_Mangers()
        {
            InitializeComponent();
            eventsOn();
        }

        private void eventsOn()
        {
            // Removing the handlers first keeps the constructor and Page_Loaded from attaching
            // each one twice, because removing a handler that is not attached does nothing.
            eventsOff();
            vListData.MapHangers.mapChangedEvent += MapParts_mapChangedEvent;
            cbxShowAll.SelectionChanged += CbxShowAll_SelectionChanged;
            btnAdd.Click += BtnAdd_Click;
            dgvMappings.CellEditEnding += DgvMappings_CellEditEnding;

        }

        private void eventsOff()
        {
            vListData.MapHangers.mapChangedEvent -= MapParts_mapChangedEvent;
            cbxShowAll.SelectionChanged -= CbxShowAll_SelectionChanged;
            btnAdd.Click -= BtnAdd_Click;
            dgvMappings.CellEditEnding -= DgvMappings_CellEditEnding;
        }


        private void BtnAdd_Click(object sender, EventArgs e)
        {
            try
            {
                vListWizard.vWizard dialog = new vListWizard.vWizard();
                dialog._mainFrame.Navigate(new vListWizard.Page80_PickAHangerKit(dialog));
                dialog.ShowDialog();
                // The wizard page reports cancellation through a static flag that is read after
                // the modal dialog closes, and nothing is inserted when it is true.
                if (vListWizard.Page80_PickAHangerKit.isCanceled == true)
                    return;

                // The new mapping takes the configured HangerKitCom value with two empty strings,
                // and this method does not reload the grid itself.
                vListData.table.mapHangers.insert(vListData.table.config.HangerKitCom, "", "");

            }
            catch (Exception ex)
            {
                // Any exception from the wizard or the insert is logged as fatal with its message.
                log.fatal(log.eApp.freeVersion, "Unexpected error in addCategory() " + ex.Message, true);
            }
        }



        /// <summary>
        /// called when a part number mapping has changed.  we have few actions but we are going to refresh 
        /// </summary>
        /// <param name="actionName"></param>
        private void MapParts_mapChangedEvent(string actionName)
        {
            reloadDataGrid();
        }


        // all our event handlers redirect here for the same action
        private void CbxShowAll_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            reloadDataGrid();
        }
        private void CbxType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            reloadDataGrid();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Unloading detaches the events, so loading the page again after navigation has to
            // attach them again.
            eventsOn();
            localize();
            reloadDataGrid();
            bindControls();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        // localize assign language resource thast can be localized
        public void localize()
        {
            hdrName.Header = ZenbeRel.res.Str("vList Hanger Kit Name");
            hdrHangerCode.Header = ZenbeRel.res.Str("Hanger Code");
            hdrHangerCodeTyl.Header = ZenbeRel.res.Str("Hanger Code TYL");
            btnAdd.Text = ZenbeRel.res.Str("Add");


            hdrId.Header = ZenbeRel.res.Str("Id");
            hdrOwner.Header = ZenbeRel.res.Str("Owner");

        }


        private void reloadDataGrid()
        {
            // Index 0 means show all. Any other index, including -1 when nothing is selected,
            // passes false.
            bool showAll = cbxShowAll.SelectedIndex == 0 ? true : false;

            // Clearing ItemsSource first makes the grid drop the old view before it binds the
            // DefaultView of the freshly read table.
            dgvMappings.ItemsSource = null;
            dgvMappings.ItemsSource = vListData.table.mapHangers.readAllHangers(showAll).DefaultView;
        }


        private void bindControls()
        {
        }


        /// <summary>
        /// called when we are ending a datagrid edit, we are going to use it to save mapping changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DgvMappings_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                DataRow item = ((DataRowView)e.Row.Item).Row;
                if (item == null) return;
                // Cancelled edits leave the table unchanged.
                if (e.EditAction == DataGridEditAction.Cancel) return;

                // only text columns are saved
                if (e.Column.GetType().Name != "DataGridTextColumn") return;

                // The binding path is used as the column name for both the row lookup and the
                // update, so it has to match the DataTable column.
                string fieldName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                object newValue = ((TextBox)e.EditingElement).Text;
                var oldvalue = ((DataRowView)e.Row.Item).Row[fieldName];
                item.BeginEdit();

                // save the edit for db update
                string gid = (string)item["gid"];
                // The table update happens before EndEdit. If it throws, the catch cancels the
                // grid edit.
                vListData.table.mapHangers.update(gid, fieldName, (string)newValue);


                item.EndEdit();  // accept changes into datatable


            }
            catch
            {
                // Any failure cancels the cell edit, including a row item that is not a
                // DataRowView or an editor that is not a TextBox.
                e.Cancel = true;
            }

        }



  

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The row comes from the grid's CurrentItem, not from the sender of the mouse event.
            DataRow item = ((DataRowView)dgvMappings.CurrentItem).Row;
            // if we are not where this is owned return
            if (vListData.table.VikingCorporateCheck(vListData.table.mapHangers.TableName, (string)item["owner"], false) == false) return;

            // The row is deleted by its gid, and this method does not reload the grid itself.
            vListData.table.mapHangers.delete((string)item["gid"]);
      
        }

 


    }
}
