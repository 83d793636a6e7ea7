/*
 * Lists the stored screenshots in a grid bound to the vikingScreenshots table, lets the user
 * delete one after confirmation and toggle whether it is included, saving each toggle at once.
 * Page_Loaded localizes, binds and subscribes to localization changes, and Page_Unloaded
 * unsubscribes. A delete, or a failed save, rebinds, so the grid is rebuilt from a fresh read.
 */
using ControlLib;
using Microsoft.Win32;
using BelsaVia;
using ZenbeRel;
using vCalc.helpers;
using vCalcData;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace vCalc.frames
{
    /// <summary>
    /// Interaction logic for frame03_ScreenShots.xaml.
    /// </summary>
    public partial class frame03_ScreenShots : Page
    {
    public frame03_ScreenShots()
        {
            InitializeComponent();
        }
        #region Events
        private void eventsOff()
        {
            res.localizationEvent -= new res.localizationEventDelegate(localize);
        }

        private void eventsOn()
        {
            // Unsubscribing first keeps a single localization subscription across repeated loads.
            eventsOff();
            res.localizationEvent += new res.localizationEventDelegate(localize);
        }
        #endregion
        #region Page_Loaded
        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }
        #endregion
        public void localize(string name = "")
        {
            // The placeholder inserts a line break, so the header reads over two lines.
            hdrInclude.Header = string.Format(res.Str("Include in{0}Submittal"), Environment.NewLine);
            hdrName.Header = ZenbeRel.res.Str("Name");
            lblNoImages.Text=res.Str("No screenshots are available. Screenshots get deleted when a calculation occurs.");
        }
        private void bindControls()
        {
            // Starts from the empty state so that each early return below leaves the
            // no-screenshots text showing and the grid hidden.
            lblNoImages.Visibility = Visibility.Visible;
            dgvScreenShots.Visibility = Visibility.Hidden;
            if (vCalcData.table.vikingScreenshots == null) return;
            vCalcData.table.vikingScreenshots.read();
            if (vCalcData.table.vikingScreenshots.dt == null) return;
            dgvScreenShots.ItemsSource = vCalcData.table.vikingScreenshots.dt.DefaultView;
            // Exactly one of the two is visible: with 0 rows the text shows, with 3 rows the grid
            // does.
            lblNoImages.Visibility = vCalcData.table.vikingScreenshots.dt.Rows.Count == 0 ? Visibility.Visible : Visibility.Hidden;
            dgvScreenShots.Visibility = vCalcData.table.vikingScreenshots.dt.Rows.Count > 0 ? Visibility.Visible : Visibility.Hidden;

        }
        private void DesignAreas_designAreaChanged(string actionName)
        {
            localize();
            bindControls();
        }

        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Deletion needs a current cell with a column; the image name is taken from the name
            // column of the current row.
            if (!dgvScreenShots.CurrentCell.IsValid) return;
            if (dgvScreenShots.CurrentCell.Column == null) return;
            string name = (string)((DataRowView)dgvScreenShots.CurrentItem).Row["name"];
            if (MsgBox.Show(res.Str("Do you want to delete image ") + name, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
            {
                vCalcData.table.vikingScreenshots.deleteImage(name);
                bindControls();
            }
        }

        private void CheckBox_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Saves the row's selected value by its id straight into vikingScreenShots, then
                // ends the row edit; if the save or a cast fails, the error is shown and the grid
                // is reloaded from storage.
                DataRow row = ((DataRowView)dgvScreenShots.CurrentItem).Row;//To update the table
                vCalcData.utils.saveNow("vikingScreenShots", (long)row["id"], "selected", (long)row["selected"]);
                row.EndEdit();
            }
            catch (Exception ex)
            {
                MsgBox.Show(res.Str("The screenshot selection could not be saved. ") + ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                bindControls();
            }
        }
    }
}
