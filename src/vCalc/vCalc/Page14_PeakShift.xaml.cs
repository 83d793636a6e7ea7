/*
 * Collects a shift distance for an auto peak calculation and reports the user's choice through the
 * static processShift flag. The form binds to the shared project information. Loading resets the
 * flag to false and sizes the window. Calculate sets the flag and closes the wizard, but only when
 * the project information reports no validation errors. Within this page, the flag becomes true
 * only through a successful Calculate.
 */
using System;
using BelsaVia;
using System.Windows.Controls;

namespace vCalc
{
    public partial class Page14_PeakShift : Page
    {
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;
        /// <summary>
        /// Static so that code running after the wizard window has closed can still read the
        /// result.
        /// </summary>
        public static bool processShift;

        public Page14_PeakShift()
        {
            InitializeComponent();
            DataContext = vCalcData.table.projectInformation;
            eventsOn();
        }

        #region Events
        private void eventsOn()
        {
            btnNext.Click += BtnNext_Click;
        }

        // Form Load
        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();
            processShift = false;

            mainForm.Width = 300;
            mainForm.Height = 160;
        }

        private void localize()
        {
            mainForm.wTitle.Text = "Auto peak";

            lbl1.Text = ZenbeRel.res.Str("To run a auto peak calculation, enter the spacing along grid or ‘shift’ distance");
            lblShift.Text = ZenbeRel.res.Str("Shift distance");

            btnNext.Text = ZenbeRel.res.Str("Calculate");

            // The unit label always takes the feet string from ConvertMetricImperial, whatever
            // unit system is active.
            unitsShift.Text = ConvertMetricImperial.strFeet;
        }

        #region BUTTONS
        private void BtnNext_Click(object sender, EventArgs e)
        {
            // On validation errors the wizard stays open and processShift stays false.
            if (vCalcData.table.projectInformation.validationErrors) { return; }
            processShift = true;

            DalsaVia.appInfo.wizardWindow.Close();
        }
        #endregion

        #endregion
    }
}
