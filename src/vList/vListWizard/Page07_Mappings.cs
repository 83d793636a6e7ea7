/*
 * A wizard page that shows the table of Revit type names mapped to vList names in a grid. Clicking
 * a row opens a nested wizard on the pipe-choice page, then the choice is saved to that row and
 * the grid is reloaded. Next closes the hosting window only when no row has a blank vList name.
 * The page is hosted either in the shared running wizard window or in a vWizard passed in. Its
 * handlers are attached in the constructor and again on Loaded, and are detached on Unloaded.
 */
using System;
using System.Windows.Controls;
using System.Data;
using System.Windows;
using BelsaVia;

using ZenbeRel;
using vListUtils;
using vListData;

namespace vListWizard {
    /// <summary>
    /// This is the mappings page.
    /// </summary>
    public partial class Page07_Mappings : Page {
        private readonly vWizard parent;

        /// <summary>
        /// This is the mappings form.
        /// </summary>
        public Page07_Mappings(object obj = null) {
            // With no argument the page uses the shared wizard window. Otherwise the argument must
            // be a vWizard, or the cast throws.
            if (obj == null) // from running wizard
                parent = DalsaVia.appInfo.wizardWindow;
            else //as called from menu after wizard complete - new window with no parent
                parent = (vWizard)obj;

            // The host window is resized before the controls are built.
            parent.Width = 600;
            parent.Height = 400;

            InitializeComponent();
            reloadDataGrid();
            localize();
            eventsOn();
            // Detaching on Unloaded matters because localizationEvent is static: while this page
            // is subscribed, the event keeps a reference to it and would still call localize after
            // the page leaves.
            Unloaded += (s, e) => eventsOff();
        }

        /// <summary>
        /// Runs each time the page is loaded; eventsOn detaches first, so repeated loads do not
        /// double-subscribe.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            localize();
            bind();
            eventsOn();
        }

        #region general methods
        private void eventsOn() {
            // Removing a handler that is not attached does nothing, so detaching first leaves
            // exactly one subscription of each handler.
            eventsOff();
            res.localizationEvent += new res.localizationEventDelegate(localize);
            btnNext.Click += new System.EventHandler(BtnNext_Click);
            dgvMappings.MouseUp += new System.Windows.Input.MouseButtonEventHandler(DgvMappings_MouseUp);
            parent.Closing += new System.ComponentModel.CancelEventHandler(parent_Closing);
        }
        private void eventsOff() {
            res.localizationEvent -= new res.localizationEventDelegate(localize);
            btnNext.Click -= new System.EventHandler(BtnNext_Click);
            dgvMappings.MouseUp -= new System.Windows.Input.MouseButtonEventHandler(DgvMappings_MouseUp);
            parent.Closing -= new System.ComponentModel.CancelEventHandler(parent_Closing);
        }

        private void parent_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // We do not need this page to close anything up
        }
        /// <summary>
        /// A null, DBNull or whitespace-only component_name counts as blank. If the grid has no
        /// DataView source, this returns false and Next is allowed.
        /// </summary>
        private bool hasBlankComponentNames() {
            DataView data = dgvMappings.ItemsSource as DataView;
            if (data == null) {
                return false;
            }

            foreach (DataRowView row in data) {
                object val = row["component_name"];
                if (val == null || val == DBNull.Value || string.IsNullOrWhiteSpace(val.ToString())) {
                    return true;
                }
            }

            return false;
        }

        private void showBlankMappingsWarning() {
            MsgBox.Show(res.Str("All Revit types must be mapped to a vList name before continuing."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
        }
        #endregion

        private void DgvMappings_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            DataGrid dgv = sender as DataGrid;
            // MouseUp fires anywhere in the grid, so the row acted on is the grid's current item,
            // not necessarily the one under the pointer.
            DataRowView row = (DataRowView)dgv.CurrentItem;

            if (row == null) return;

            vWizard mapper = new vWizard();
            mapper._mainFrame.Navigate(new Page90_ChoosePipe(mapper));
            // ShowDialog blocks until the nested wizard closes, so the update below runs after the
            // user has made a choice.
            mapper.ShowDialog();

            // Points the shared wizard window back at this page's host after the nested dialog has
            // run, so later code that reads it addresses this window.
            DalsaVia.appInfo.wizardWindow = parent;
            // Saves the mapping for the clicked row using the pipe setting from config, then
            // reloads so the grid shows the stored value.
            vListData.table.map.update(row, vListData.table.config.PipeCom);
            reloadDataGrid();
        }

        private void localize(string name = "") {
            parent.wTitle.Text = "Revit to vList Pipe mappings";

            hdrTypeName.Header = res.Str("Revit Type Name");
            hdrComponentName.Header = res.Str("vList Name");
        }

        private void bind() {
        }

        private void BtnNext_Click(object sender, EventArgs e) {
            if (hasBlankComponentNames()) {
                showBlankMappingsWarning();
                return;
            }

            parent.close();
        }

        private void reloadDataGrid() {
            // Clearing the source first makes the grid rebind to a freshly read table instead of
            // keeping its old view.
            dgvMappings.ItemsSource = null;
            dgvMappings.ItemsSource = vListData.table.map.read().DefaultView;
        }
    }

}
