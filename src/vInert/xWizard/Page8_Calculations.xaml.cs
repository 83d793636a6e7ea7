/*
 * Runs the wizard's calculation page. localize checks the project's readiness in a fixed order:
 * agent quantity, manifold length, pipe network, pipe errors, nozzles and containers. The first
 * failed check sets the message, and Next routes the user to fix it. When all checks pass, Next
 * becomes Calculate and runCalc checks the license, saves the project, picks the zone and starts
 * the design manager. Progress returns through calculationProgressEvent, where step -1 means
 * finished. calcDone then either offers report and schedule buttons or moves to the errors page.
 * Leaving the page before progress reaches 100 requests cancellation. ExtensionMethods.Refresh
 * lets label changes appear while a run is in progress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using configNameSpace;
using CleanAgentAssistant.helpers;
using CAA2.Testing;
using ComboBox = System.Windows.Controls.ComboBox;


namespace xWizard
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// One shared no-op delegate serves every Refresh call.
        /// </summary>
        private static readonly Action EmptyDelegate = delegate { };

        public static void Refresh(this UIElement uiElement)
        {
            // Invoke blocks until the dispatcher runs the empty delegate at Render priority, so
            // render work queued ahead of it runs first and a changed label is drawn before the
            // caller continues.
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
    }
    /// <summary>
    /// Interaction logic for Page8_Calculations.xaml
    /// </summary>
    public partial class Page8_Calculations : Page
    {
        /// <summary>
        /// localize runs here, once before load; after that only the localization event calls it
        /// again. The report and schedule buttons stay hidden until calcDone, and Prev is hidden on
        /// desktop.
        /// </summary>
        public Page8_Calculations(object extraData)
        {
  
            InitializeComponent();
            localize();
            btnReport.Visibility = Visibility.Collapsed;
            btnSchedule.Visibility = Visibility.Collapsed;
            btnPrev.Visibility = DalsaVia.appInfo.isDesktop ? Visibility.Collapsed : Visibility.Visible;
            btnNext.Visibility = Visibility.Visible;

            // Min/Max of progress bar
            progressCalc.Minimum = 0.0;
            // Progress runs from 0 to 100; the handler assigns step values directly and sets 100
            // at completion.
            progressCalc.MinWidth = 100;

            // Initial value of progress bar
            progressCalc.Value = 0.0;
            progressCalc.Visibility = Visibility.Collapsed;
            
        }

        private void eventsOn()
        {
            // eventsOn detaches before attaching, so repeated loads do not double-subscribe
            // handlers, including the progress event.
            eventsoff();
            ZenbeRel.res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            btnPrev.Click += BtnPrev_Click;
            btnReport.Click += BtnReport_Click;
            btnSchedule.Click += BtnSchedule_Click;
            Calculations.designManager.calculationProgressEvent += DesignManager_calculationProgressEvent;
            cbxZones.SelectionChanged += CbxZones_SelectionChanged;
        }
        private void eventsoff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
            btnPrev.Click -= BtnPrev_Click;
            btnReport.Click -= BtnReport_Click;
            btnSchedule.Click -= BtnSchedule_Click;
            Calculations.designManager.calculationProgressEvent -= DesignManager_calculationProgressEvent;
            cbxZones.SelectionChanged -= CbxZones_SelectionChanged;
        }

        private void CbxZones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            eventsOn();
            // The cancel flag is cleared on each load, so a cancel from an earlier visit does not
            // stop a new run.
            Calculations.designManager.CancelCalculation = false;
            Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page8_Calc);
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Leaving before progress reaches 100 asks the running calculation to cancel.
            if (progressCalc.Value < 100.0)
            {
                Calculations.designManager.CancelCalculation = true;
            }
            eventsoff();
        }

        public void localize(string name = "")
        {
            btnNext.Visibility = Visibility.Visible;
            btnPrev.Text = ZenbeRel.res.Str("Prev");
            btnSchedule.Text = ZenbeRel.res.Str("Create Schedule");
            btnReport.Text = ZenbeRel.res.Str("Create Submittal");
            cbxZones.Visibility = Visibility.Collapsed;
            lbl2.Visibility = Visibility.Visible;
#pragma warning disable CS8602 // Dereference of a possibly null reference.
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = ZenbeRel.res.Str("Calculate System");
#pragma warning restore CS8602 // Dereference of a possibly null reference.
            // The first failing check wins and leaves Next labelled "Next"; only when every check
            // passes does it read "Calculate" and bind the zone list. An agent quantity below 5 is
            // treated as no volume defined.
            if (xDesignManagerData.table.room.TotalAgentQty < 5)
            {
                lbl1.Text = ZenbeRel.res.Str("You need to define a volume before you can run the system calculations.");
                lbl2.Text = ZenbeRel.res.Str("Click 'Next' to select a room to get the room volume.");
                btnNext.Text = ZenbeRel.res.Str("Next");
            }
            else if (!xDesignManagerData.table.pipe.validateManifoldLength(out string s, out long a, out long b))
            {
                lbl1.Text = ZenbeRel.res.Str("Your manifold length is zero. ");
                lbl2.Text = ZenbeRel.res.Str("Click 'Next' to open the storage layout generator.");
                btnNext.Text = ZenbeRel.res.Str("Next");
            }
            else if (xDesignManagerData.table.pipe.dt == null || xDesignManagerData.table.pipe.dt.Rows.Count < 2)
            {
                if (DalsaVia.appInfo.isRevit)
                    lbl1.Text = ZenbeRel.res.Str("You need to get the pipe network from Revit by clicking on the trace icon in the ribbon.");
                else
                    lbl1.Text = ZenbeRel.res.Str("You need to create a pipe network.");
                lbl2.Text = ZenbeRel.res.Str("Click 'Next' to get the pipe network.");
                btnNext.Text = ZenbeRel.res.Str("Next");
            }
            else if (xDesignManagerData.pipeValidate.validate())
            {

                lbl1.Text = ZenbeRel.res.Str("You have some errors in your pipe network. ");
                lbl2.Text = ZenbeRel.res.Str("Click 'Next' to see the errors in the pipe tab, then correct the errors. ");
                btnNext.Text = ZenbeRel.res.Str("Next");
            }
            else if (xDesignManagerData.table.nozzle.dt.Rows.Count == 0)
            {

                lbl1.Text = ZenbeRel.res.Str("You have no nozzles defined");
                lbl2.Text = ZenbeRel.res.Str("Click 'Next' and go to the nozzle tab and add a nozzle. ");
                btnNext.Text = ZenbeRel.res.Str("Next");
            }
            else if (xDesignManagerData.table.flask.dt.Rows.Count == 0)
            {
                lbl1.Text = ZenbeRel.res.Str("You need to select a valid container.");
                lbl2.Text = ZenbeRel.res.Str("Click 'Next' to go to the container or zone dialog and select a container.");
                btnNext.Text = ZenbeRel.res.Str("Next");
            }
            else if (xDesignManagerData.table.selneRix.isMultiZone)
            {
                // For multi-zone systems, the zone combo and its label replace lbl2.
                cbxZones.Visibility = lblzones.Visibility = Visibility.Visible;
                lbl2.Visibility = Visibility.Collapsed;
                lbl1.Text = ZenbeRel.res.Str("You are now ready to run the system calculations.");
                lblzones.Text = ZenbeRel.res.Str("Select the zone to calculate.");
                btnNext.Text = ZenbeRel.res.Str("Calculate");
                bind();
            }
            else
            {
                lbl1.Text = ZenbeRel.res.Str("You are now ready to run the system calculations.");
                lbl2.Text = ZenbeRel.res.Str("Click 'Calculate' to begin.");
                btnNext.Text = ZenbeRel.res.Str("Calculate");
                bind();
            }
        }

        private void bind()
        {
            // Zone lists are rebuilt, and ItemsSource is cleared before reassignment so the combo
            // reloads even if dAllZones is the same object.
            xDesignManagerData.table.selneRix.buildZoneLists();
            cbxZones.ItemsSource = null;
            cbxZones.ItemsSource = xDesignManagerData.table.selneRix.dAllZones;

            // Each zone entry shows its Value and selects by its Key, and the combo starts on
            // CurrentZoneId.
            cbxZones.DisplayMemberPath = "Value";
            cbxZones.SelectedValuePath = "Key";
            cbxZones.SelectedValue = xDesignManagerData.table.selneRix.CurrentZoneId;
        }

        /// <summary>
        /// Every progress event clears lbl1, hides the zone choice and refreshes lbl2 so the text
        /// shows during the run. Step -1 finishes the run, and any other step is the new progress
        /// value.
        /// </summary>
        private void DesignManager_calculationProgressEvent(int step)
        {
            InvalidateVisual();
            lbl1.Text = "";
            lbl2.Text = ZenbeRel.res.Str("Running hydraulic calculations. ");
            lbl2.Refresh();
            lblzones.Visibility = cbxZones.Visibility = Visibility.Collapsed;
            if (step == -1)
            {
                calcDone();
                // Setting 100 marks the run complete, so a later unload does not request a cancel.
                progressCalc.Value = 100.0;
            }
            else
            {
                progressCalc.Value = step;
            } 
        }

        private void BtnPrev_Click(object sender, EventArgs e)
        {
            btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page6_Trace);
        }

        public void BtnReport_Click(object sender, EventArgs e)
        {
            btnReport.Selected = false;
            // The report runs, then the cursor is restored and the wizard window closes.
            vReportsNamespace.Report.run();
            ZenbeRel.res.normalCursor();
            DalsaVia.appInfo.CAAWizardWindow.Close();
        }
        private void BtnSchedule_Click(object sender, EventArgs e)
        {
            btnSchedule.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page11_Schedule);
        }

        private void calcDone()
        {

            btnPrev.Visibility = DalsaVia.appInfo.isDesktop ? Visibility.Collapsed : Visibility.Visible;
            btnNext.Visibility = Visibility.Visible;
            // Only the noErrors state offers the report, and the schedule button only in Revit.
            // Any other state shows calculation errors and moves to the errors page.
            if (Calculations.designManager.calcState == Calculations.eCalcStatus.noErrors)
            {
                lbl1.Text = ZenbeRel.res.Str("There were no errors in the calculations.");
                lbl2.Text = ZenbeRel.res.Str("You can now create a submittal report or create Revit schedules for use in sheets.");
                lbl2.Refresh();
                btnNext.Visibility = Visibility.Collapsed;
                btnReport.Visibility = Visibility.Visible;
                btnSchedule.Visibility = DalsaVia.appInfo.isRevit ? Visibility.Visible : Visibility.Collapsed;
                Tests.fireEvent(this, "Success", xWizardFrame.eWizardPage.Page8_Calc);
            }
            else
            {
                CleanAgentAssistant.helpers.tabManager.showCalculationErrors();
                xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page9_CalcErrors);
                Tests.fireEvent(this, "Failure", xWizardFrame.eWizardPage.Page8_Calc);
            }
        }

        public void BtnNext_Click(object sender, EventArgs e)
        {
            //If the agent quantity is less than 5 go to the pipe tab, then to the volume page or close the Wizard
            if (xDesignManagerData.table.room.TotalAgentQty < 5)
            {
                // The main window's tab is switched only when that window exists.
                if (DalsaVia.appInfo.CAAMainWindow != null)
                    DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem = DalsaVia.appInfo.CAAMainWindow.tabPipe;

                if (DalsaVia.appInfo.isRevit)
                    xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page2_GetVolume);
                else
                    xWizardFrame.close();
            }
            
            //If we have no manifold length, pull up the manifold generator and close the Wizard
            else if (!xDesignManagerData.table.pipe.validateManifoldLength(out string s,out long x1, out long y1))
            {
                // The wizard closes before the supply layout generator opens.
                xWizardFrame.close();
                IconToolBar.BtnSupplyLayoutGenerator_MouseUp(null, null);
            }
            // if we dont have a pipe network, go to the trace page or close the wizard
            else if (xDesignManagerData.table.pipe.dt == null || xDesignManagerData.table.pipe.dt.Rows.Count < 2)
            {
                if (DalsaVia.appInfo.CAAMainWindow != null)
                    DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem = DalsaVia.appInfo.CAAMainWindow.tabPipe;

                if (DalsaVia.appInfo.isRevit)
                    xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page6_Trace);
                else
                    xWizardFrame.close();
            }
            //If we have no container (flask), close the wizard
            else if (xDesignManagerData.table.flask.dt.Rows.Count == 0)
            {
                xWizardFrame.close();
            }
            
            //if we have no nozzles defined
            else if (xDesignManagerData.table.nozzle.dt.Rows.Count == 0)
            {
                if (DalsaVia.appInfo.CAAMainWindow != null)
                    DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem = DalsaVia.appInfo.CAAMainWindow.tabNozzle;

                if (DalsaVia.appInfo.isRevit)
                    xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page6_Trace);
                else
                    xWizardFrame.close();
            }

            //If we have pipe errors, set the main tab to the pipe tab and close the wizard
            else if (xDesignManagerData.pipeValidate.hasErrors)
            {
                if (DalsaVia.appInfo.CAAMainWindow != null)
                    DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem = DalsaVia.appInfo.CAAMainWindow.tabPipe;
                xWizardFrame.close();
            }

            //try and run the calc
            else
                runCalc();
        }

#region Calculations

        public void runCalc()
        {
            // Authorization is refreshed before the validity check. Failure shows the message,
            // hides Next and sets calcState to notAuthorized, so no run starts.
            BelsaVia.Network.License.authorizeAll();
            if (!BelsaVia.Network.License.isCAAValid)
            {
                lbl1.Text = ZenbeRel.res.Str("Calculations are not authorized.");
                lbl2.Text = string.Format(ZenbeRel.res.Str("If you have been authorized, please make sure your internet connection is working, then restart {0}"),configCAA.titleCAA);
                lbl2.Refresh();
                btnNext.Visibility = Visibility.Collapsed;
                Calculations.designManager.calcState = Calculations.eCalcStatus.notAuthorized;
            }
            else
            {
                progressCalc.Visibility = Visibility.Visible;
                btnNext.Selected = false;
                btnPrev.Visibility = Visibility.Collapsed;
                btnNext.Visibility = Visibility.Collapsed;

                // The project is saved and tab messages cleared before the run starts.
                CleanAgentAssistant.helpers.fileManager.saveProject();
                CleanAgentAssistant.helpers.tabManager.clearTabMessage();

                if(xDesignManagerData.table.selneRix.isMultiZone)
                {
                    // The name is taken from the combo text after an empty selection is
                    // defaulted, so name and id are both those of index 0.
                    if (cbxZones.SelectedValue == null)
                        cbxZones.SelectedIndex = 0;
                    xDesignManagerData.table.selneRix.CurrentZoneName = cbxZones.Text;
                    // The Key of the selected zone entry is cast to long, so dAllZones keys must
                    // be long for this cast to succeed.
                    xDesignManagerData.table.selneRix.CurrentZoneId = (long)cbxZones.SelectedValue;
                    Calculations.designManager.run(new DesignManagerData.ZoneArgs(xDesignManagerData.table.selneRix.CurrentZoneId, xDesignManagerData.table.selneRix.CurrentZoneName));
                }
                else
                {
                    // A single-zone run passes id -1 and an empty name.
                    xDesignManagerData.table.selneRix.CurrentZoneName = "";
                    xDesignManagerData.table.selneRix.CurrentZoneId = -1;
                    Calculations.designManager.run(new DesignManagerData.ZoneArgs(xDesignManagerData.table.selneRix.CurrentZoneId, xDesignManagerData.table.selneRix.CurrentZoneName));
                }


            }
        }
#endregion
    }
}
