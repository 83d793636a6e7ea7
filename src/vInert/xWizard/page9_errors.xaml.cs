/*
 * Shows the calculation's errors and warnings in a grid for one zone at a time. Loading the page
 * localizes the texts, fills the zone combo box from the zone list and selects the current zone.
 * It then reloads the grid and only after that hooks the localization and selection events.
 * Changing the zone stores the new zone id on the shared selneRix table and re-reads the error
 * list. Ok closes the wizard and brings the main window forward, and Prev reopens the wizard on
 * the calculation page.
 */
using System.Windows.Controls;
using ControlLib;
using BelsaVia;
using ZenbeRel;

namespace xWizard
{
    public partial class Page9_Errors : Page
    {
        public Page9_Errors()
        {
            this.InitializeComponent();

            this.btnNext.Click += BtnNext_Click;
            this.btnPrev.Click += BtnPrev_Click;
        }

        /// <summary>
        /// eventsOn runs last, so setting SelectedValue in bindControls does not fire
        /// CbxZones_SelectionChanged and reload the grid a second time.
        /// </summary>
        public void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();

            this.bindControls();
            this.reloadDataGrid();

            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Calculation errors and warnings");
            DalsaVia.appInfo.CAAWizardWindow.Width  = 600;
            DalsaVia.appInfo.CAAWizardWindow.Height = 400;

            this.eventsOn();
        }

        public void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            this.eventsOff();
        }

        private void eventsOn()
        {
            // Unhooking first keeps a repeated load from subscribing the handlers twice; removing
            // a handler that is not attached does nothing.
            this.eventsOff();

            res.localizationEvent       += this.localize;
            this.cbxZones.SelectionChanged += this.CbxZones_SelectionChanged;
        }

        private void eventsOff()
        {
            res.localizationEvent       -= this.localize;
            this.cbxZones.SelectionChanged -= this.CbxZones_SelectionChanged;
        }

        private void CbxZones_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            xDesignManagerData.table.selneRix.CurrentZoneId = (long)this.cbxZones.SelectedValue;
            this.reloadDataGrid();
        }

        /// <summary>
        /// Also decides whether the zone picker is shown: it is collapsed unless the project has
        /// several zones. reloadDataGrid may later overwrite lblMsg1 with the "No errors" text.
        /// </summary>
        public void localize(string name = "")
        {
            this.hdrErrId.Header           = res.Str("Id"            );
            this.hdrErrContextString.Header= res.Str("Context"       );
            this.hdrErrText.Header         = res.Str("Description"   );
            this.hdrErrNumber.Header       = res.Str("Error Number"  );
            this.hdrErrLevel.Header        = res.Str("Level"         );

            this.lblMsg1.Text = res.Str("The table below show the errors and warnings found during calculation.");
            this.lblzones.Text= res.Str("Select the zone to show");

            this.cbxZones.Visibility = this.lblzones.Visibility = xDesignManagerData.table.selneRix.isMultiZone ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            this.btnNext.Text  = res.Str("Ok");
            this.btnPrev.Text  = res.Str("Prev");
        }

        private void bindControls()
        {
            xDesignManagerData.table.selneRix.buildZoneLists(true);

            this.cbxZones.ItemsSource       = xDesignManagerData.table.selneRix.dAllZones;
            this.cbxZones.DisplayMemberPath = "Value";
            this.cbxZones.SelectedValuePath = "Key";
            this.cbxZones.SelectedValue     = xDesignManagerData.table.selneRix.CurrentZoneId;
        }

        private void reloadDataGrid()
        {
            // The zone name is taken from the selected item after any fallback below, so it
            // matches the zone id stored with it.
            if (this.cbxZones.SelectedValue == null)
            {
                // If the stored zone id matches no item, nothing is selected, so the first zone is
                // taken and its id becomes the current zone below.
                this.cbxZones.SelectedIndex = 0;
            }
            xDesignManagerData.table.selneRix.CurrentZoneId = (long)this.cbxZones.SelectedValue;
            xDesignManagerData.table.selneRix.CurrentZoneName = ((System.Collections.Generic.KeyValuePair<long, string>)this.cbxZones.SelectedItem).Value ?? "";

            // The zone id and name are stored before the error list is read.
            xDesignManagerData.table.errorList.read(true);

            // Clearing first means a list that comes back empty leaves no rows from the previous
            // zone bound to the hidden grid.
            this.dgErrors.ItemsSource = null;

            if (xDesignManagerData.table.errorList.dt.Rows.Count > 0)
            {
                this.dgErrors.ItemsSource = xDesignManagerData.table.errorList.dt.DefaultView;
                this.dgErrors.Visibility  = System.Windows.Visibility.Visible;
                this.lblMsg1.Text = res.Str("The table below show the errors and warnings found during calculation.");
            }
            else
            {
                this.dgErrors.Visibility = System.Windows.Visibility.Collapsed;
                this.lblMsg1.Text = res.Str("No errors");
            }
        }

        private void BtnPrev_Click(object sender, System.EventArgs e)
        {
            this.btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page8_Calc);
        }

        private void BtnNext_Click(object sender, System.EventArgs e)
        {
            // Closing the wizard fires its Closed handler, which clears the shared wizard
            // reference before the main window is shown.
            DalsaVia.appInfo.CAAWizardWindow.Close();

            if (DalsaVia.appInfo.CAAMainWindow == null)
                return;

            DalsaVia.appInfo.CAAMainWindow.Visibility = System.Windows.Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.Activate();
        }
   }
}
