/*
 * Shows the project's stored screenshots in a grid, lets the user delete one or toggle whether it
 * goes into the submittal, and keeps the headings in the current language. Loading the page
 * localizes, binds the grid from table.zenvizoScreenshots and subscribes to res.localizationEvent,
 * and unloading unsubscribes. Delete and checkbox actions write through to the screenshot store
 * and rebind the grid so it shows what was stored.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using vCalcDataReports;
using BelsaVia;
using ZenbeRel;

namespace vCalc.frames
{
    public partial class frame03_ScreenShots : System.Windows.Controls.Page
    {
        public frame03_ScreenShots()
        {
            InitializeComponent();
        }

        private void eventsOff()
        {
            res.localizationEvent -= this.localize;
        }

        private void eventsOn()
        {
            // Removing before adding leaves exactly one subscription even if Loaded fires more
            // than once, so localize is not run twice for a single language change.
            eventsOff();
            res.localizationEvent += this.localize;
        }



        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

            RefreshScreenShots();

            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }



        public void RefreshScreenShots()
        {

            localize();
            bindControls();
  
        }

        public void localize(string name = "")
        {
            grpScreenShots.Header = res.Str("Screenshots");
            hdrDelete.Header = res.Str("Delete");
            // The format inserts a line break so this column header spans two lines.
            hdrInclude.Header = string.Format(res.Str("Include in{0}Submittal"), Environment.NewLine);
            hdrName.Header = res.Str("Name");
            lblNoImages.Text = res.Str("No screenshots are available. Screenshots get deleted when a calculation occurs.");

            this.Tag = res.Str("Remove Image");
        }

        /// <summary>
        /// Starts from the empty state, with the label shown and the grid hidden, so every early
        /// return below leaves the no-screenshots message visible; only a successful read with rows
        /// swaps them.
        /// </summary>
        void bindControls()
        {
            // No images at all, not inc invalid design areas
            lblNoImages.Visibility = Visibility.Visible;
            dgvScreenShots.Visibility = Visibility.Collapsed;

            if ((table.zenvizoScreenshots == null) ||
                (table.designAreas == null) ||
                (DesignAreas.isValidDesignArea == false))
                return;

            table.zenvizoScreenshots.read();

            if (table.zenvizoScreenshots.dt == null)
                return;

            // Binding the DataTable's DefaultView means grid edits, such as the include checkbox,
            // land in the same DataRows that CheckBox_Click reads back.
            dgvScreenShots.ItemsSource = table.zenvizoScreenshots.dt.DefaultView;

            // No images at all, not inc invalid design areas
            lblNoImages.Visibility = (table.zenvizoScreenshots.dt.Rows.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            dgvScreenShots.Visibility = (table.zenvizoScreenshots.dt.Rows.Count > 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Both checks guard the CurrentItem cast below: without a selected cell and column
            // there is no row to delete.
            if (!dgvScreenShots.CurrentCell.IsValid) return;
            if (dgvScreenShots.CurrentCell.Column == null) return;

            // Get the name of the pic
            DataRow dataRow = ((DataRowView)dgvScreenShots.CurrentItem).Row;

            // The image is identified by its name column, which is both shown in the prompt and
            // passed to deleteImage.
            var id = (string)dataRow["name"];

            if (MsgBox.Show(res.Str("Do you want to delete image ") + id,
                MsgBox.msgButtons.YesNo, MsgBox.msgImage.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                table.zenvizoScreenshots.deleteImage(id);

                // Rebinding rereads the table, so the deleted row disappears and the empty message
                // shows if it was the last one.
                bindControls();

            }
        }

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DataRow dataRow = ((DataRowView)dgvScreenShots.CurrentItem).Row;

                // Persists the row's selected value under its numeric id straight away, then
                // EndEdit commits the pending grid edit on the DataRow.
                utils.saveNow("vikingScreenShots", (long)dataRow["id"], "selected", (long)dataRow["selected"]);

                dataRow.EndEdit();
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
