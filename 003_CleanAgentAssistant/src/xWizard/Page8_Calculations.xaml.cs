/*
 * Three WPF wizard pages that take a clean-agent design from a readiness check to a hydraulic
 * calculation and then to its results. Page8_Calculations checks the project data in a fixed order
 * and shows a message for the first missing item. Its Next button either sends the user to fix
 * that item or authorizes, saves the project and calls designManager.run for the chosen zone.
 * Progress comes back through designManager.calculationProgressEvent, where step -1 marks the end
 * and leads to the success buttons or to Page9_Errors. Page9_Errors lists the calculation errors
 * for a zone, and the current zone id and name are shared through
 * xDesignManagerData.table.selneRix. Page99_Blank hides the wizard window and shows the main
 * window again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using Calculations;
using DesignManagerData;
using ZenbeRel;
using VikingDataAccess;
using BelsaVia.Network;
using BelsaVia;
using BelsaVia.Controls;
using vReportsNamespace;
using FenmeRia;
using CleanAgentAssistant.helpers;
using Autodesk.Revit.DB;
using CAA2.Testing;

namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page8_Calculations.xaml
    /// </summary>
    public partial class Page8_Calculations : Page
    {
        /// <summary>
        /// Report and Schedule stay hidden until calcDone finds no errors. Prev is hidden in the
        /// desktop host and shown elsewhere. The progress bar stays collapsed at 0 until runCalc
        /// shows it.
        /// </summary>
        public Page8_Calculations(Object extraData)
        {
            InitializeComponent();
            localize();

            btnReport.Visibility = Visibility.Collapsed;
            btnSchedule.Visibility = Visibility.Collapsed;

            btnPrev.Visibility = (DalsaVia.appInfo.isDesktop ? Visibility.Collapsed : Visibility.Visible);
            btnNext.Visibility = Visibility.Visible;

            progressCalc.Minimum = 0;
            progressCalc.MinWidth = 100;
            progressCalc.Value = 0;
            progressCalc.Visibility = Visibility.Collapsed;
        }

        private void eventsOn()
        {
            // Removing the handlers first keeps a repeated Loaded event from adding a second copy
            // of each handler. In C#, removing a handler that was never added does nothing, so the
            // first call here is harmless.
            eventsoff();
            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            btnPrev.Click += BtnPrev_Click;
            btnReport.Click += BtnReport_Click;
            btnSchedule.Click += BtnSchedule_Click;
            designManager.calculationProgressEvent += DesignManager_calculationProgressEvent;
            cbxZones.SelectionChanged += CbxZones_SelectionChanged;
        }

        private void eventsoff()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
            btnPrev.Click -= BtnPrev_Click;
            btnReport.Click -= BtnReport_Click;
            btnSchedule.Click -= BtnSchedule_Click;
            designManager.calculationProgressEvent -= DesignManager_calculationProgressEvent;
            cbxZones.SelectionChanged -= CbxZones_SelectionChanged;
        }

        private void CbxZones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
        }

        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            // Clears any cancel request left by an earlier Page_Unloaded, so the next run is not
            // stopped at once.
            designManager.CancelCalculation = false;
            Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page8_Calc);
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Progress reaches 100 only after the -1 step has been handled, so leaving the page
            // during a run, or before any run, sets the cancel flag. Page_Loaded clears it again.
            if (progressCalc.Value < 100)
            {
                designManager.CancelCalculation = true;
            }

            eventsoff();
        }

        /// <summary>
        /// Serves as both the localization handler and the readiness check. The name argument is
        /// ignored. Each failing check sets lbl1 and lbl2, labels Next as "Next" and returns, so
        /// only the first failing check is shown. The order is room, manifold, pipe table, pipe
        /// validation, nozzles, then containers.
        /// </summary>
        public void localize(string name = "")
        {
            btnNext.Visibility = Visibility.Visible;
            btnPrev.Text = res.Str("Prev");
            btnSchedule.Text = res.Str("Create Schedule");
            btnReport.Text = res.Str("Create Submittal");
            cbxZones.Visibility = Visibility.Collapsed;
            lbl2.Visibility = Visibility.Visible;

            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Calculate System");

            // A TotalAgentQty below 5 counts as having no volume defined yet.
            if (xDesignManagerData.table.room.TotalAgentQty < 5)
            {
                lbl1.Text = res.Str("You need to define a volume before you can run the system calculations.");
                lbl2.Text = res.Str("Click 'Next' to select a room to get the room volume.");
                btnNext.Text = res.Str("Next");
                return;
            }

            // Only the success flag is used here; the three out values are discarded.
            if (!xDesignManagerData.table.pipe.validateManifoldLength(out string errorMsg, out long manNb, out long reserveAgentsQty))
            {
                lbl1.Text = res.Str("Your manifold length is zero. ");
                lbl2.Text = res.Str("Click 'Next' to open the storage layout generator.");
                btnNext.Text = res.Str("Next");
                return;
            }

            // A null pipe table and one with fewer than two rows are treated the same way.
            if (xDesignManagerData.table.pipe.dt == null || xDesignManagerData.table.pipe.dt.Rows.Count < 2)
            {
                if (DalsaVia.appInfo.isRevit)
                {
                    lbl1.Text = res.Str("You need to get the pipe network from Revit by clicking on the trace icon in the ribbon.");
                }
                else
                {
                    lbl1.Text = res.Str("You need to create a pipe network.");
                }
                lbl2.Text = res.Str("Click 'Next' to get the pipe network.");
                btnNext.Text = res.Str("Next");
                return;
            }

            // A true result from validate() is read as "errors present", not as "valid".
            if (xDesignManagerData.pipeValidate.validate())
            {
                lbl1.Text = res.Str("You have some errors in your pipe network. ");
                lbl2.Text = res.Str("Click 'Next' to see the errors in the pipe tab, then correct the errors. ");
                btnNext.Text = res.Str("Next");
                return;
            }

            if (xDesignManagerData.table.nozzle.dt.Rows.Count == 0)
            {
                lbl1.Text = res.Str("You have no nozzles defined");
                lbl2.Text = res.Str("Click 'Next' and go to the nozzle tab and add a nozzle. ");
                btnNext.Text = res.Str("Next");
                return;
            }

            if (xDesignManagerData.table.flask.dt.Rows.Count == 0)
            {
                lbl1.Text = res.Str("You need to select a valid container.");
                lbl2.Text = res.Str("Click 'Next' to go to the container or zone dialog and select a container.");
                btnNext.Text = res.Str("Next");
                return;
            }

            // Both branches label Next as "Calculate" and call bind. Only the multi-zone branch
            // shows the zone picker, and it hides lbl2 to make room for it.
            if (xDesignManagerData.table.selneRix.isMultiZone)
            {
                cbxZones.Visibility = lblzones.Visibility = Visibility.Visible;
                lbl2.Visibility = Visibility.Collapsed;

                lbl1.Text = res.Str("You are now ready to run the system calculations.");
                lblzones.Text = res.Str("Select the zone to calculate.");
                btnNext.Text = res.Str("Calculate");
                bind();
            }
            else
            {
                lbl1.Text = res.Str("You are now ready to run the system calculations.");
                lbl2.Text = res.Str("Click 'Calculate' to begin.");
                btnNext.Text = res.Str("Calculate");
                bind();
            }
        }

        /// <summary>
        /// buildZoneLists is called with false here and with true on Page9_Errors. If no key in
        /// dAllZones equals CurrentZoneId, SelectedValue stays null, and runCalc then falls back to
        /// index 0.
        /// </summary>
        private void bind()
        {
            xDesignManagerData.table.selneRix.buildZoneLists(false);
            // WPF does not refresh the items when ItemsSource is set to the same instance again,
            // so it is cleared first to force a rebind.
            cbxZones.ItemsSource = null;
            cbxZones.ItemsSource = xDesignManagerData.table.selneRix.dAllZones;
            cbxZones.DisplayMemberPath = "Value";
            cbxZones.SelectedValuePath = "Key";
            cbxZones.SelectedValue = xDesignManagerData.table.selneRix.CurrentZoneId;
        }

        /// <summary>
        /// Runs once per progress step of designManager. Each call clears lbl1, sets the running
        /// message and hides the zone picker, so the picker cannot be changed while the calculation
        /// runs.
        /// </summary>
        private void DesignManager_calculationProgressEvent(int step)
        {
            this.InvalidateVisual();
            lbl1.Text = "";
            lbl2.Text = res.Str("Running hydraulic calculations. ");
            lbl2.Refresh();
            cbxZones.Visibility = lblzones.Visibility = Visibility.Collapsed;

            // -1 is the completion signal, not a percentage. calcDone runs first, so
            // progressCalc.Value is still below 100 while calcDone navigates away on failure.
            if (step == -1)
            {
                calcDone();
                progressCalc.Value = 100;
            }
            else
            {
                // The step number is used directly as the bar value; for example, step 40 shows
                // 40.
                progressCalc.Value = step;
            }
        }

        private void BtnPrev_Click(object sender, EventArgs e)
        {
            // Clears the button's Selected state before leaving the page.
            btnPrev.Selected = false;
            // Goes back to the trace page without passing any data.
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page6_Trace, false, null);
        }

        /// <summary>
        /// Builds the report, restores the normal cursor and then closes the whole wizard window,
        /// not just this page.
        /// </summary>
        public void BtnReport_Click(object sender, EventArgs e)
        {
            btnReport.Selected = false;

            Report.run();
            res.normalCursor();
            DalsaVia.appInfo.CAAWizardWindow.Close();
        }

        private void BtnSchedule_Click(object sender, EventArgs e)
        {
            btnSchedule.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page11_Schedule, false, null);
        }

        /// <summary>
        /// Reached only from the -1 step. Success depends only on designManager.calcState being
        /// noErrors. The Schedule button appears only in the Revit host. Any other state shows the
        /// errors in tabManager and switches to Page9_Errors. The "Success" or "Failure" string
        /// goes to Tests.fireEvent.
        /// </summary>
        private void calcDone()
        {
            btnPrev.Visibility = (DalsaVia.appInfo.isDesktop ? Visibility.Collapsed : Visibility.Visible);
            btnNext.Visibility = Visibility.Visible;

            if (designManager.calcState == eCalcStatus.noErrors)
            {
                lbl1.Text = res.Str("There were no errors in the calculations.");
                lbl2.Text = res.Str("You can now create a submittal report or create Revit schedules for use in sheets.");
                lbl2.Refresh();
                btnNext.Visibility = Visibility.Collapsed;
                btnReport.Visibility = Visibility.Visible;
                btnSchedule.Visibility = (DalsaVia.appInfo.isRevit ? Visibility.Visible : Visibility.Collapsed);
                Tests.fireEvent(this, "Success", xWizardFrame.eWizardPage.Page8_Calc);
            }
            else
            {
                tabManager.showCalculationErrors();
                xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page9_CalcErrors, false, null);
                Tests.fireEvent(this, "Failure", xWizardFrame.eWizardPage.Page8_Calc);
            }
        }

        /// <summary>
        /// Repeats the readiness checks from localize but acts on them. In the Revit host it goes
        /// back to a capture page; otherwise it closes the wizard, after selecting the matching
        /// main-window tab when a main window exists. The order differs from localize: containers
        /// are checked before nozzles, and pipe errors come from hasErrors rather than validate().
        /// </summary>
        public void BtnNext_Click(object sender, EventArgs e)
        {
            // do the calculations
            if (xDesignManagerData.table.room.TotalAgentQty < 5)
            {
                if (DalsaVia.appInfo.CAAMainWindow != null)
                {
                    DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem = DalsaVia.appInfo.CAAMainWindow.tabPipe;
                }

                if (DalsaVia.appInfo.isRevit)
                {
                    xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page2_GetVolume, false, null);
                }
                else
                {
                    xWizardFrame.close();
                }

                return;
            }

            if (!xDesignManagerData.table.pipe.validateManifoldLength(out string errorMsg, out long manNb, out long reserveAgentsQty))
            {
                xWizardFrame.close();
                // The wizard is closed before the storage layout generator opens. The generator's
                // handler is called with null sender and arguments.
                IconToolBar.BtnSupplyLayoutGenerator_MouseUp(null, null);
                return;
            }

            if (xDesignManagerData.table.pipe.dt == null || xDesignManagerData.table.pipe.dt.Rows.Count < 2)
            {
                if (DalsaVia.appInfo.CAAMainWindow != null)
                {
                    DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem = DalsaVia.appInfo.CAAMainWindow.tabPipe;
                }

                if (DalsaVia.appInfo.isRevit)
                {
                    xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page6_Trace, false, null);
                }
                else
                {
                    xWizardFrame.close();
                }

                return;
            }

            // A missing container only closes the wizard; no tab is selected.
            if (xDesignManagerData.table.flask.dt.Rows.Count == 0)
            {
                xWizardFrame.close();
                return;
            }

            if (xDesignManagerData.table.nozzle.dt.Rows.Count == 0)
            {
                if (DalsaVia.appInfo.CAAMainWindow != null)
                {
                    DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem = DalsaVia.appInfo.CAAMainWindow.tabNozzle;
                }

                if (DalsaVia.appInfo.isRevit)
                {
                    xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page6_Trace, false, null);
                }
                else
                {
                    xWizardFrame.close();
                }

                return;
            }

            // Reached only when every earlier check has passed, so runCalc always runs with a
            // volume, a manifold, a pipe network, containers and nozzles in place.
            if (xDesignManagerData.pipeValidate.hasErrors)
            {
                if (DalsaVia.appInfo.CAAMainWindow != null)
                {
                    DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem = DalsaVia.appInfo.CAAMainWindow.tabPipe;
                }

                xWizardFrame.close();
                return;
            }

            else
            {
                // ok to calculate now
                runCalc();
            }
        }

        /// <summary>
        /// Authorization comes first; a failure records notAuthorized in calcState and leaves Next
        /// hidden, so that run cannot be retried from this page. After that it hides both
        /// navigation buttons, saves the project, clears tab messages and starts the run for either
        /// the chosen zone or no zone. Results arrive later through
        /// DesignManager_calculationProgressEvent.
        /// </summary>
        public void runCalc()
        {
            // *************************************
            // authorize
            License.authorizeAll(false);

            // Calls authorizeAll with false and then reads isCAAValid.
            if (!License.isCAAValid)
            {
                lbl1.Text = res.Str("Calculations are not authorized.");
                // The {0} placeholder is filled with the application title from configCAA.
                lbl2.Text = string.Format(res.Str("If you have been authorized, please make sure your internet connection is working, then restart {0}"), configNameSpace.configCAA.titleCAA);
                lbl2.Refresh();
                btnNext.Visibility = Visibility.Collapsed;
                designManager.calcState = eCalcStatus.notAuthorized;
                return;
            }
            // *************************************

            progressCalc.Visibility = Visibility.Visible;
            btnNext.Selected = false;

            btnPrev.Visibility = Visibility.Collapsed;
            btnNext.Visibility = Visibility.Collapsed;

            // The project is saved before designManager.run starts, so the saved file matches the
            // data being calculated.
            fileManager.saveProject();
            tabManager.clearTabMessage();

            if (xDesignManagerData.table.selneRix.isMultiZone)
            {
                // The zone name is taken from the combo text after the fallback to the first
                // entry. The cast to long needs the zone keys to be boxed longs, or it throws.
                if (cbxZones.SelectedValue == null)
                {
                    cbxZones.SelectedIndex = 0;
                }

                xDesignManagerData.table.selneRix.CurrentZoneName = cbxZones.Text;
                xDesignManagerData.table.selneRix.CurrentZoneId = (long)cbxZones.SelectedValue;
                designManager.run(new DesignManagerData.ZoneArgs(xDesignManagerData.table.selneRix.CurrentZoneId, xDesignManagerData.table.selneRix.CurrentZoneName));
            }
            else
            {
                // In a single-zone design the id is -1 and the name is empty, meaning no
                // particular zone.
                xDesignManagerData.table.selneRix.CurrentZoneName = "";
                xDesignManagerData.table.selneRix.CurrentZoneId = -1;
                designManager.run(new DesignManagerData.ZoneArgs(xDesignManagerData.table.selneRix.CurrentZoneId, xDesignManagerData.table.selneRix.CurrentZoneName));
            }
        }
    }

    /// <summary>
    /// Interaction logic for Page9_Errors.xaml
    /// </summary>
    public partial class Page9_Errors : Page
    {
        /// <summary>
        /// Next and Prev are attached once in the constructor. They stay attached across unloads,
        /// unlike the zone and localization handlers, which eventsOn and eventsOff manage.
        /// </summary>
        public Page9_Errors()
        {
            InitializeComponent();
            btnNext.Click += BtnNext_Click;
            btnPrev.Click += BtnPrev_Click;
        }

        /// <summary>
        /// The order matters: the combo is bound and the grid loaded before eventsOn adds the
        /// SelectionChanged handler. Setting SelectedValue or SelectedIndex during loading
        /// therefore does not start a second reload. The wizard window is resized to 600 by 400 for
        /// the grid.
        /// </summary>
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            reloadDataGrid();

            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Calculation errors and warnings");
            DalsaVia.appInfo.CAAWizardWindow.Width = 600;
            DalsaVia.appInfo.CAAWizardWindow.Height = 400;          

            eventsOn();
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            cbxZones.SelectionChanged += CbxZones_SelectionChanged;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            cbxZones.SelectionChanged -= CbxZones_SelectionChanged;
        }

        /// <summary>
        /// The cast expects a non-null boxed long key. reloadDataGrid then reads the zone id again
        /// from the combo and reloads the error table for it.
        /// </summary>
        private void CbxZones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            xDesignManagerData.table.selneRix.CurrentZoneId = (long)cbxZones.SelectedValue;
            reloadDataGrid();
        }

        public void localize(string name = "")
        {
            hdrErrId.Header = res.Str("Id");
            hdrErrContextString.Header = res.Str("Context");
            hdrErrText.Header = res.Str("Description");
            hdrErrNumber.Header = res.Str("Error Number");
            hdrErrLevel.Header = res.Str("Level");

            lblMsg1.Text = res.Str("The table below show the errors and warnings found during calculation.");
            lblzones.Text = res.Str("Select the zone to show");

            // The zone picker and its label are shown only for multi-zone designs.
            cbxZones.Visibility = lblzones.Visibility = xDesignManagerData.table.selneRix.isMultiZone ? Visibility.Visible : Visibility.Collapsed;

            btnNext.Text = res.Str("Ok");
            btnPrev.Text = res.Str("Prev");
        }

        /// <summary>
        /// Unlike bind on Page8_Calculations, ItemsSource is set here without clearing it first.
        /// </summary>
        private void bindControls()
        {
            // bind the zone combo
            xDesignManagerData.table.selneRix.buildZoneLists(true);
            cbxZones.ItemsSource = xDesignManagerData.table.selneRix.dAllZones;
            cbxZones.DisplayMemberPath = "Value";
            cbxZones.SelectedValuePath = "Key";
            cbxZones.SelectedValue = xDesignManagerData.table.selneRix.CurrentZoneId;
        }

        private void reloadDataGrid()
        {
            // The name is read before the fallback to index 0, so it holds the combo text as it
            // was when this method started.
            xDesignManagerData.table.selneRix.CurrentZoneName = cbxZones.Text;

            if(cbxZones.SelectedValue == null)
            {
                cbxZones.SelectedIndex = 0;
            }

            // CurrentZoneId is set before errorList.read(), which loads the error table into
            // errorList.dt.
            xDesignManagerData.table.selneRix.CurrentZoneId = (long)cbxZones.SelectedValue;
            xDesignManagerData.table.errorList.read();
            // Clearing the source first keeps rows from an earlier zone from staying in a grid
            // that is being hidden.
            dgErrors.ItemsSource = null;

            if (xDesignManagerData.table.errorList.dt.Rows.Count > 0)
            {
                dgErrors.ItemsSource = xDesignManagerData.table.errorList.dt.DefaultView;
                dgErrors.Visibility = Visibility.Visible;
            }
            else
            {
                dgErrors.Visibility = Visibility.Collapsed;
                // The explanatory message is replaced by "No errors" until localize runs again.
                lblMsg1.Text = res.Str("No errors");
            }
        }

        private void BtnPrev_Click(object sender, EventArgs e)
        {
            btnPrev.Selected = false;
            // Returns to the calculation page. Its Page_Loaded resets the cancel flag, and
            // localize runs again from its constructor.
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page8_Calc, false, null);
        }

        /// <summary>
        /// The wizard window is closed first. The main window is shown and activated only when one
        /// exists.
        /// </summary>
        private void BtnNext_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.CAAWizardWindow.Close();

            if (DalsaVia.appInfo.CAAMainWindow == null)
            { return; }

            DalsaVia.appInfo.CAAMainWindow.Visibility = System.Windows.Visibility.Visible;
            DalsaVia.appInfo.CAAMainWindow.Activate();
        }
    }
    /// <summary>
    /// Interaction logic for Page99_Blank.xaml
    /// </summary>
    public partial class Page99_Blank : Page
    {
        public Page99_Blank()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The wizard window is collapsed rather than closed, and its title is cleared. The main
        /// window is made visible again when one exists.
        /// </summary>
        public void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = "";
            if (DalsaVia.appInfo.CAAMainWindow != null)
                DalsaVia.appInfo.CAAMainWindow.Visibility = System.Windows.Visibility.Visible;
            DalsaVia.appInfo.CAAWizardWindow.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
