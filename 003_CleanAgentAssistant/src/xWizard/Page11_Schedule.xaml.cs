/*
 * Shows a wizard step where the user names a schedule. Next stores the trimmed name in
 * table.velriRix.ScheduleName, closes the wizard and calls xRevitDM.createSchedule with all four
 * options set to true. On load, if the design manager is still in its init calculation state, the
 * page shows that state's text as a warning and closes the wizard instead of setting itself up.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Autodesk.Revit.Attributes;

using ZenbeRel;
using BelsaVia;
using RevitCmdNameSpace;
using xDesignManagerData;
using CleanAgentAssistant.helpers;

namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page11 Schedule.xaml
    /// </summary>
    public partial class Page11_Schedule : System.Windows.Controls.Page
    {
        public Page11_Schedule()
        {
            InitializeComponent();

            // Next is attached once here and the page has no step that detaches it; txtName is
            // also bound to ScheduleName only once.
            btnNext.Click += new EventHandler(BtnNext_Click);

            bind.toControl(txtName, table.velriRix, "ScheduleName");
        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // calc state not good
            if (Calculations.designManager.calcState == designManagerMain.eCalcStates.stateInit)
            {
                // close window
                DalsaVia.appInfo.CAAWizardWindow.Visibility = Visibility.Hidden;

                // The wizard stays hidden while the warning is shown and is closed afterwards; the
                // return skips clearing the frame, sizing and localization.
                MsgBox.Show(Calculations.designManager.getCalcStateText, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                DalsaVia.appInfo.CAAWizardWindow.Close();

                return;
            }

            // Clearing Source empties frameBOMOptions on each load that passes the calculation
            // state check.
            frameBOMOptions.Source = null;

            DalsaVia.appInfo.CAAWizardWindow.Height = 175;

            localize();

        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public void localize()
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Create schedules");
            lblOverview.Text = res.Str("Name your schedule");
            lblName.Text = res.Str("Schedule Name");
        }

        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;

            // The trimmed text is written straight to ScheduleName, so createSchedule sees the
            // name without surrounding spaces whatever the binding holds.
            table.velriRix.ScheduleName = txtName.Text.Trim();

            // The wizard is closed before schedule creation runs.
            DalsaVia.appInfo.CAAWizardWindow.Close();

            RevitCmdNameSpace.xRevitDM.createSchedule(passCreateEquipContainer: true,
                                                      passCreateFluidSupplyByZone: true,
                                                      passCreateModuleData: true,
                                                      passUserNotify: true);

            // bring window forward
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                // The main window is made visible and activated only when one exists, after
                // createSchedule returns.
                DalsaVia.appInfo.CAAMainWindow.Visibility = Visibility.Visible;
                DalsaVia.appInfo.CAAMainWindow.Activate();
            }
        }
    }
}
