/*
 * Lists stored screenshots in a data grid. The user can delete one, or tick whether it is
 * included. A notice shows when there is nothing to list. On load the page localizes its text,
 * binds the grid to the screenshots table's DataTable view and subscribes to localization changes;
 * unload removes that subscription. Deleting an image, and a failed selection save, both rebind,
 * so the grid reflects the stored rows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using System.Data;
using Environment = System.Environment;

namespace vCalc.frames
{
    public partial class frame03_ScreenShots : Page
    {
        public frame03_ScreenShots()
        {
            InitializeComponent();
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
        }

        /// <summary>
        /// Removing the handler before adding it keeps localize attached only once when the page is
        /// loaded again, because removing a handler that is not attached has no effect.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();

            res.localizationEvent += localize;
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

        /// <summary>
        /// The name argument is not used here. The "{0}" placeholder becomes a newline, which puts
        /// the include header on two lines.
        /// </summary>
        public void localize(string name = "")
        {
            hdrInclude.Header = string.Format(res.Str("Include in{0}Submittal"), Environment.NewLine);
            hdrName.Header = res.Str("Name");
            lblNoImages.Text = res.Str("No screenshots are available. Screenshots get deleted when a calculation occurs.");
        }

        private void bindControls()
        {
            // These defaults are set before the early returns, so a missing table or a missing
            // DataTable leaves the notice showing and the grid hidden.
            lblNoImages.Visibility = Visibility.Visible;
            dgvScreenShots.Visibility = Visibility.Hidden;
            if (vCalcData.table.vikingScreenshots == null) return;
            vCalcData.table.vikingScreenshots.read();
            if (vCalcData.table.vikingScreenshots.dt == null) return;

            dgvScreenShots.ItemsSource = vCalcData.table.vikingScreenshots.dt.DefaultView;
            // With 0 rows the notice is visible and the grid collapsed; with 3 rows it is the
            // other way round.
            lblNoImages.Visibility = vCalcData.table.vikingScreenshots.dt.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            dgvScreenShots.Visibility = vCalcData.table.vikingScreenshots.dt.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void DesignAreas_designAreaChanged(string actionName)
        {
            localize();
            bindControls();
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A valid current cell with a column is required before CurrentItem is cast to
            // DataRowView and its "name" column read as a string.
            if (!dgvScreenShots.CurrentCell.IsValid) return;
            if (dgvScreenShots.CurrentCell.Column == null) return;
            string name = (string)((DataRowView)dgvScreenShots.CurrentItem).Row["name"];
            if (MsgBox.Show(res.Str("Do you want to delete image ") + name, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                vCalcData.table.vikingScreenshots.deleteImage(name);
                bindControls();
            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // save selection
                DataRow dr = ((DataRowView)dgvScreenShots.CurrentItem).Row;
                // The table name, the row id and the "selected" column value go to saveNow.
                // EndEdit runs only after saveNow returns, so the row's edit is committed only
                // when the save did not throw.
                vCalcData.utils.saveNow("vikingScreenShots", (long)dr["id"], "selected", (long)dr["selected"]);
                dr.EndEdit();
            }
            catch (Exception ex)
            {
                MsgBox.Show(ex.Message, MsgBox.msgButtons.OK, MsgBox.msgImage.Error);

                // Reload so the grid shows the stored selection rather than the unsaved one.
                bindControls();
            }
        }
    }
}
