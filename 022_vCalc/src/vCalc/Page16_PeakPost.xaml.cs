/*
 * Lets the user review and apply auto peak pipe lengths for each peaked design area. On load it
 * fills the combo with peaked areas, shows the first area's results in the grid and sizes the
 * wizard; changing the area reloads the grid. Apply writes the selected area's peaked lengths
 * through peakedResults.apply, rereads pipes and closes the wizard, while Cancel only closes it.
 * Localization is subscribed on load and unsubscribed on unload.
 */
using System;
using System.Windows.Controls;
using System.Windows;

using opts = configSETTINGS.appSettings;
using res = ZenbeRel.res;
using Vapp = DalsaVia.appInfo;
using vCalcData;
using ControlLib;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page16_PeakPost.xaml
    /// </summary>
    public partial class Page16_PeakPost : Page
    {

        vWizard mainForm = (vWizard)vWizard.mainWindow;

        #region Startup

        public Page16_PeakPost()
        {
            InitializeComponent();

            DataContext = vCalcData.table.projectInformation;
            eventsOn();
        }

        private void eventsOn()
        {
            btnApply.Click += BtnApply_Click;
            btnCancel.Click += BtnCancel_Click;
            // This pairs with the subscription added in Window_Loaded, so a page that has left the
            // tree no longer reacts to language changes.
            Unloaded += (s, e) => res.localizationEvent -= localize;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null while the combo is empty. Returning here keeps the (long) cast
            // in reloadDataGrid from receiving null.
            if (cbxDesignArea.SelectedValue == null) { return; }
                reloadDataGrid();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            // The combo is filled before the grid because reloadDataGrid reads the selected area
            // id.
            reloadCombo();
            reloadDataGrid();

            mainForm.Width = 450;
            mainForm.Height = 300;
            res.localizationEvent += localize;
        }

        private void localize(string name = "")
        {
            mainForm.wTitle.Text = res.Str("Auto peak calculation apply pipe lengths");
            btnCancel.Text = res.Str("Cancel");
            btnApply.Text = res.Str("Apply");

            hdrStart.Header = res.Str("Start");
            hdrEnd.Header = res.Str("End");
            hdrPipeId.Header = res.Str("Pipe Id");
            // Both length headers put the unit string from ConvertMetricImperial on a second line,
            // in brackets.
            hdrLength.Header = res.Str("Pipe Length") + Environment.NewLine +
                "[" + BelsaVia.ConvertMetricImperial.strFeet + "]";
            hdrPeakLength.Header = res.Str("Peaked Pipe Length") + Environment.NewLine +
                "[" + BelsaVia.ConvertMetricImperial.strFeet + "]";
        }

        private void reloadDataGrid()
        {
            // With no peaked areas there is no id to read, so the grid keeps its current source.
            if (cbxDesignArea.Items.Count == 0) { return; }
            vCalcData.table.peakedResults.read((long)cbxDesignArea.SelectedValue);
            dgvResults.ItemsSource = vCalcData.table.peakedResults.dt.DefaultView;
        }

        private void reloadCombo()
        {
            // The handler is detached while rebinding, so setting ItemsSource and SelectedIndex
            // does not fire reloadDataGrid mid-setup. Window_Loaded reloads the grid itself
            // afterwards.
            cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

            // readPeaked returns a count. Only a positive count binds dtPeaked; zero empties the
            // combo.
            if (vCalcData.table.designAreas.readPeaked() > 0)
            {
                cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dtPeaked.DefaultView;
            }
            else
            {
                cbxDesignArea.ItemsSource = null;
            }

            // Rows display their name column, and SelectedValue yields the id column, which the
            // other methods cast to long.
            cbxDesignArea.DisplayMemberPath = "name";
            cbxDesignArea.SelectedValuePath = "id";
            cbxDesignArea.SelectedIndex = 0;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        #endregion Startup

        

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            Vapp.wizardWindow.Close();
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            // The wizard closes even when no area is selected; in that case nothing is applied.
            if (cbxDesignArea.SelectedValue != null)
            {
                vCalcData.table.peakedResults.apply((long)cbxDesignArea.SelectedValue);
                // Pipes are reread after applying, so the pipe table reflects the new lengths.
                vCalcData.table.pipes.read();
            }
            Vapp.wizardWindow.Close();

        }
    }
}
