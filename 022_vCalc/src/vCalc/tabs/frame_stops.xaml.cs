/*
 * Lists the stop elements from vCalcData.table.vikingStopElements in a grid and lets the user
 * enable, locate or delete each one. Data is reloaded and rebound on load and whenever fileManager
 * raises projectChangedEvent. The localization and project-change handlers are attached on load
 * and detached on unload, so a page that is not loaded stops reacting. Column headers come from
 * res.Str in localize, which runs at construction, on load and on every localization event.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vCalc.controlls;
using vCalc.tabs.pipeline;
using ZenbeRel;
using vCalc.helpers;
using vCalc.Calculations;

namespace vCalc.tabs
{
    public partial class frame_Stops : Page
    {
        public long TextWidth = 240;
        public frame_Stops()
        {
            InitializeComponent();
            localize();
        }

        #region EVENTS
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            bindControls();
        }
        /// <summary>
        /// Unsubscribes first so that a page loaded more than once holds only one subscription to
        /// each event.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        }
        #endregion EVENTS
        #region LOAD
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            bindControls();
            eventsOn();
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        public void localize(string name="")
        {
            hdrId.Header = res.Str("Element ID");
            hdrName.Header = res.Str("Element Name");
            hdrInclude.Header = res.Str("Enabled");
        }
        /// <summary>
        /// Clearing ItemsSource first makes the grid rebind even when dt is the same table object.
        /// A null dt leaves the grid empty.
        /// </summary>
        private void bindControls()
        {
            vCalcData.table.vikingStopElements.read();
            dgvStops.ItemsSource = null;
            dgvStops.ItemsSource = vCalcData.table.vikingStopElements.dt?.DefaultView;
        }

        #endregion
        #region ROW CONTROL
        /// <summary>
        /// Reads the row after the checkbox binding has updated it; enabled holds 0 or 1 as a long.
        /// On failure the error is shown and the grid is rebound from stored data.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataRowView row = (DataRowView)dgvStops.CurrentItem;
                long id = (long)row["element_id"];
                bool include = (long)row["enabled"] == 1;
                vCalcData.table.vikingStopElements.setEnabled(id, include);
                // Commits any pending edit on the row view once the stored value is updated.
                row.EndEdit();
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
                bindControls();
            }
        }
        /// <summary>
        /// Uses the row of the clicked icon, which need not be the grid's current row.
        /// </summary>
        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Zoom.to((long)((DataRowView)((FrameworkElement)sender).DataContext)["element_id"]);
        }
        /// <summary>
        /// Deletes by the element_id of the clicked icon's row, taken from its DataContext in the
        /// same way as BtnLoc_MouseDown.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            long elementId = (long)((DataRowView)((FrameworkElement)sender).DataContext)["element_id"];
            vCalcData.table.vikingStopElements.deleteElement(elementId);
        }
        private void BtnURL_MouseUp(object sender, MouseButtonEventArgs e)
        {

        }
        #endregion
    }
}
