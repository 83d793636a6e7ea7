/*
 * Lists stop elements in an editable grid where each element can be enabled, located or deleted.
 * The grid is read from table.vikingStopElements when the page loads and again on every project
 * change. Header text comes from ZenbeRel.res.Str and is refreshed on localization events. Event
 * handlers are attached on load and removed on unload.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vCalc.helpers;
using vCalcData;
using BelsaVia;

namespace vCalc.tabs {
    /// <summary>
    /// List of the stop elements
    /// </summary>
    public partial class frame_Stops : Page {
        public long TextWidth = 240;

        public frame_Stops() {
            InitializeComponent();
            localize();
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            // Unlike on the messages page, every action here, close included, rebinds the grid.
            bindControls();
            return;
        }

        private void eventsOn() {
            // Detaching before attaching keeps repeated Loaded events from doubling the handlers.
            eventsOff();
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent += new vCalc.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
        }
        private void eventsOff() {
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            bindControls();
            eventsOn();
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            eventsOff();
        }

        public void localize(string name = "") {
            hdrId.Header = ZenbeRel.res.Str("Element ID");
            hdrName.Header = ZenbeRel.res.Str("Element Name");
            hdrInclude.Header = ZenbeRel.res.Str("Enabled");
        }

        private void bindControls() {
            table.vikingStopElements.read();

            dgvStops.ItemsSource = null;
            // When dt is null, the grid gets a null source and shows no rows.
            dgvStops.ItemsSource = table.vikingStopElements.dt?.DefaultView;
        }

        /// <summary>checkBox_Click </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e) {
            try {
                // The row is read from CurrentItem, the row the grid has selected. On failure
                // the error is shown and the grid is rebound from stored data.
                DataRowView drv = (DataRowView)dgvStops.CurrentItem;
                long elementId = (long)drv["element_id"];
                // enabled is stored as a long. Only 1 counts as enabled, so 0 or any other value
                // gives false.
                bool enabled = (long)drv["enabled"] == 1;
                table.vikingStopElements.setEnabled(elementId, enabled);
                // EndEdit commits the pending edit on the row view after the stored value has been
                // changed.
                drv.EndEdit();
            }
            catch (System.Exception ex) {
                MessageBox.Show(ex.Message);
                // Rebinding replaces the grid rows with what the table holds, which drops the
                // checkbox change.
                bindControls();
            }
        }

        private void BtnLoc_MouseDown(object sender, MouseButtonEventArgs e) {
            // The row comes from the button's DataContext, the row the button sits in, not from
            // the grid's selected row.
            DataRowView drv = (DataRowView)((FrameworkElement)sender).DataContext;
            long elementId = (long)drv["element_id"];
            Zoom.to(elementId);
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e) {
            DataRowView drv = (DataRowView)((FrameworkElement)sender).DataContext;
            long elementId = (long)drv["element_id"];
            table.vikingStopElements.deleteElement(elementId);
        }

        private void BtnURL_MouseUp(object sender, MouseButtonEventArgs e) {
        }
    }
}
