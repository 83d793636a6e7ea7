/*
 * Lists hanger kit mappings from vListData.table.mapHangers in a grid; the show-all combo chooses
 * which rows are read. Add runs the hanger kit picker wizard and inserts a row for the configured
 * HangerKitCom. Text-cell edits are written through update, keyed by the row's gid, and a delete
 * is allowed only when VikingCorporateCheck passes for the row owner. The map-changed event and
 * combo selection both call reloadDataGrid, and handlers are attached on construction and load and
 * detached on unload.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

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
        #region eventHandlers
        /// <summary>
        /// Each handler is removed before it is added, so calls from both the constructor and
        /// Page_Loaded leave a single subscription per event.
        /// </summary>
        private void eventsOn()
        {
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
        /// <summary>
        /// After a pick that was not canceled, insert is called with config.HangerKitCom and two
        /// empty strings. Any exception is logged through BelsaVia.log.fatal with the CPM tag
        /// rather than thrown out of the handler.
        /// </summary>
        private void BtnAdd_Click(object sender, EventArgs e)
        {
            try
            {
                vListWizard.vWizard wizard = new vListWizard.vWizard();

                wizard._mainFrame.Navigate(new vListWizard.Page80_PickAHangerKit(wizard));
                wizard.ShowDialog();
                if (vListWizard.Page80_PickAHangerKit.isCanceled) return;
                vListData.table.mapHangers.insert(vListData.table.config.HangerKitCom, "", "");
            }
            catch (Exception err)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.CPM, "Unexpected error in addCategory() " + err.Message, true);
            }
        }
        private void MapParts_mapChangedEvent(string actionName)
        {
            reloadDataGrid();
        }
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
            eventsOn();
            localize();
            reloadDataGrid();
            bindControls();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        #endregion

        public void localize()
        {
            hdrName.Header = ZenbeRel.res.Str("vList Hanger Kit Name");
            hdrHangerCode.Header = ZenbeRel.res.Str("Hanger Code");
            hdrHangerCodeTyl.Header = ZenbeRel.res.Str("Hanger Code TYL");
            btnAdd.Text = ZenbeRel.res.Str("Add");
            hdrId.Header = ZenbeRel.res.Str("Id");
            hdrOwner.Header = ZenbeRel.res.Str("Owner");
        }
        /// <summary>
        /// SelectedIndex 0 gives showOnlyMine true; any other index, including -1 when nothing is
        /// selected, gives false.
        /// </summary>
        private void reloadDataGrid()
        {
            bool showOnlyMine = cbxShowAll.SelectedIndex == 0;
            dgvMappings.ItemsSource = null;
            dgvMappings.ItemsSource = vListData.table.mapHangers.readAllHangers(showOnlyMine).DefaultView;
        }

        #region button_handlers
        void bindControls()
        {
        }
        #region samec
        /// <summary>
        /// Unlike the parts page, every text-column edit is saved: the binding path names the
        /// field, and gid, that field name and the typed text go to update. BeginEdit and EndEdit
        /// wrap the call on the row, and any exception sets e.Cancel.
        /// </summary>
        private void DgvMappings_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                if (e.EditAction == DataGridEditAction.Cancel) return;
                DataRow r = ((DataRowView)e.Row.Item).Row as DataRow;
                if (r == null) return;
                string editColumnValue;
                string name = e.Column.GetType().Name;
                if (name != "DataGridTextColumn")
                    return;
                string propertyName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
                editColumnValue = ((TextBox)e.EditingElement).Text;
                var curval = ((DataRowView)e.Row.Item).Row[propertyName];
                r.BeginEdit();
                string gid = (string)r["gid"];
                vListData.table.mapHangers.update(gid, propertyName, editColumnValue);
                r.EndEdit();
            }
            catch
            {
                e.Cancel = true;
            }
        }
        /// <summary>
        /// The row comes from the clicked element's DataContext, so a click on an element not bound
        /// to a DataRowView does nothing. The delete by gid runs right after the owner check, with
        /// no prompt.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DataRowView view = (sender as FrameworkElement)?.DataContext as DataRowView;
            if (view == null) return;
            DataRow dRow = view.Row;
            if (!vListData.table.VikingCorporateCheck(vListData.table.mapHangers.TableName, (string)dRow["owner"], false))
                return;
            vListData.table.mapHangers.delete((string)dRow["gid"]);
        }
        #endregion
        #endregion
    }
}
