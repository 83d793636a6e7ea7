/*
 * Shows a grid of weld fit positions, but only while a category member whose subcategory type is
 * WeldFitPosition is selected; for categories and components the page collapses. On load it
 * localizes, binds and then subscribes to localization, selection, data-change and cell-edit
 * events, and unloading removes them. Every binding goes through the selection handler, so
 * loading, selection changes and data changes share one set of visibility rules. A committed cell
 * edit writes the typed text into the underlying DataRow and passes it to the fit-position table's
 * update.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZenbeRel;
using vListData;

namespace vList.ComponentManager
{
    /// <summary>
    /// Interaction logic for frame_fitpos.xaml
    /// </summary>
    public partial class frame_fitpos : Page
    {
        #region Constructors and Load/Unload

        public frame_fitpos()
        {
            InitializeComponent();
        }

        #endregion
        #region Events

        void eventsOn()
        {
            // Detaching first means a repeated Loaded leaves one subscription per handler instead
            // of two.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            vListData.Update.propertyChangedEvent += Update_propertyChangedEvent;
            dgvFitPos.CellEditEnding += DgvMap_CellEditEnding;
        }
        void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            vListData.Update.propertyChangedEvent -= Update_propertyChangedEvent;
            dgvFitPos.CellEditEnding -= DgvMap_CellEditEnding;
        }

        /// <summary>
        /// Any change in any table or column triggers a full rebind; the arguments are ignored.
        /// </summary>
        private void Update_propertyChangedEvent(string tableName, string columnName, object newValue)
        {
            bindControls();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        public void localize(string name = "")
        {

        }
        #endregion
        #region Methods

        private void bindControls()
        {
            // Replays the current choice so that binding and visibility match what a live
            // selection change would produce.
            ComponentMgr_activeChoiceChangedEvent(ComponentMgr.activeChoice);
        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.CategoryMember:
                    // Other category member types hide this page.
                    if (table.subCategory.TypeCode == SubCategory.eSubCategoryType.WeldFitPosition)
                    {
                        dgvFitPos.ItemsSource = table.componentsFitPos.readDv();
                        Visibility = Visibility.Visible;
                    }
                    else
                    {
                        Visibility = Visibility.Collapsed;
                    }
                    break;
                case ComponentMgr.ActiveChoice.Category:
                case ComponentMgr.ActiveChoice.Component:
                    Visibility = Visibility.Collapsed;
                    break;
                // Other choices leave the visibility and the grid source as they are.
                default:
                    break;
            }
        }

        private void DgvMap_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // A cancelled edit changes neither the row nor the stored data.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            System.Data.DataRowView rowView = (System.Data.DataRowView)e.Row.Item;
            System.Data.DataRow row = rowView.Row;
            // The binding path serves as the DataRow column name, which holds when each grid
            // column binds directly to a row column.
            string name = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
            string value = ((TextBox)e.EditingElement).Text;
            row[name] = value;
            vListData.table.componentsFitPos.update(row, name, value);
        }
        #endregion
    }
}
