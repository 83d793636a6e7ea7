/*
 * Asks for a shift distance before an auto peak run. Each load resets the static processShift flag
 * to false. Pressing Calculate with valid project data raises the flag and closes the wizard
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using opts = configSETTINGS.appSettings;
using res = ZenbeRel.res;
using Vapp = DalsaVia.appInfo;
using ControlLib;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page14_PeakShift.xaml
    /// </summary>
    public partial class Page14_PeakShift : Page
    {
        vWizard mainForm = (vWizard)vWizard.mainWindow;

        /// <summary>
        /// The flag is static, so its value outlives both this page and the wizard window.
        /// </summary>
        static public bool processShift = false;

        #region Startup

        public Page14_PeakShift()
        {
            InitializeComponent();

            DataContext = vCalcData.table.projectInformation; 
            eventsOn();
        }

        private void eventsOn()
        {
            btnNext.Click += BtnNext_Click;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            // The flag is cleared on every load, so a value left from an earlier run does not
            // carry over if the page is closed without calculating.
            processShift = false;

            mainForm.Width = 300;
            mainForm.Height = 160;
        }

        private void localize()
        {
            mainForm.wTitle.Text = "Auto peak";

            lbl1.Text = res.Str("To run a auto peak calculation, enter the spacing along grid or ‘shift’ distance");
            lblShift.Text = res.Str("Shift distance");

            btnNext.Text = res.Str("Calculate");

            unitsShift.Text = BelsaVia.ConvertMetricImperial.strFeet;
        }
        #endregion Startup

        private void BtnNext_Click(object sender, EventArgs e)
        {
            // Any validation error on the bound project information stops here: the wizard stays
            // open and processShift stays false.
            if (vCalcData.table.projectInformation.validationErrors)
            {
                return;
            }

            processShift = true;
            Vapp.wizardWindow.Close();

        }

    }
}
