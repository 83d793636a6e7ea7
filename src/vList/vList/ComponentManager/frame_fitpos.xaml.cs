/*
 * Shows and edits the fit-position table for the active sub-category in a WPF data grid. On load
 * the page localizes, binds, then subscribes to localization, active-choice, data-update and
 * cell-edit events, and unload removes them. Binding reruns on any data property change and on
 * choice changes: a category member whose sub-category type is WeldFitPosition loads the table
 * view and shows the page, while category or component choices collapse it. Committed cell edits
 * write the typed text into the row and pass it to the table's update.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ZenbeRel;
using static vListData.SubCategory;

namespace vList.ComponentManager
{
    public partial class frame_fitpos : Page
    {
        #region constructors
        public frame_fitpos()
        {
            InitializeComponent();

        }

        void eventsOn()
        {
            // Unsubscribing first keeps handlers from being attached twice if Page_Loaded runs
            // again.
            eventsOff();
#pragma warning disable CS0618 // Type or member is obsolete
            res.localizationEvent += localize;
#pragma warning restore CS0618 // Type or member is obsolete
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            vListData.Update.propertyChangedEvent += Update_propertyChangedEvent;
            dgvFitPos.CellEditEnding += DgvMap_CellEditEnding;
        }

        void eventsOff()
        {
#pragma warning disable CS0618 // Type or member is obsolete
            res.localizationEvent -= localize;
#pragma warning restore CS0618 // Type or member is obsolete
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            vListData.Update.propertyChangedEvent -= Update_propertyChangedEvent;
            dgvFitPos.CellEditEnding -= DgvMap_CellEditEnding;
        }

        private void Update_propertyChangedEvent(string tableName, string columnName, dynamic newValue)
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
        #endregion

        #region Event handlers
        public void localize(string name = "")
        {

        }

        #endregion
        #region Subroutines

        void bindControls()
        {
            // Reuses the choice handler with the current choice, so a data change redraws just as
            // a choice change would.
            ComponentMgr_activeChoiceChangedEvent(ComponentMgr.activeChoice);
        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.None:
                    break;
                case ComponentMgr.ActiveChoice.CategoryMember:

                    // For a category member of any other sub-category type, neither the grid
                    // source nor the page visibility changes.
                    if (vListData.table.subCategory.TypeCode == vListData.SubCategory.eSubCategoryType.WeldFitPosition)
                    {
                        dgvFitPos.ItemsSource = vListData.table.componentsFitPos.readDv();
                        Visibility = Visibility.Visible;
                    }

                    break;
                case ComponentMgr.ActiveChoice.Category:
                case ComponentMgr.ActiveChoice.Component:
                    Visibility = Visibility.Collapsed;
                    break;
                default:
                    break;
            }
            return;
        }
        #endregion
        private void DgvMap_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits return early, so the row keeps its old value.
            if (e.EditAction != DataGridEditAction.Commit)
                return;
            DataRow row = ((DataRowView)e.Row.Item).Row;
            // The casts here and below expect a bound column whose path names the row's column and
            // whose editor is a TextBox.
            string columnName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

            string newValue = ((TextBox)e.EditingElement).Text;
            // The row is set before the update call so the grid's row already holds the typed
            // text.
            row[columnName] = newValue;

            vListData.table.componentsFitPos.update(row, columnName, newValue);
        }
    }
}
