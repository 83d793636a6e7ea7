/*
 * Sets up and launches pipe optimization. Two static properties expose the solver's minimum and
 * maximum safety-margin targets, held in hydraulicCalculation.solveData in psi. Their getters
 * convert with psiToBar and their setters with barToPsi, and each setter clamps its value so the
 * two targets stay at least 1 psi apart. The page binds to itself. Each run button shows a wait
 * cursor, unhooks both buttons, constructs a Tracking entry, runs hydraulicCalculation with the
 * matching optimization type, restores the cursor and closes the wizard.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using opts = configSETTINGS.appSettings;
using res = ZenbeRel.res;
using Vapp = DalsaVia.appInfo;
using FenmeRia;
using vPipe;
using vCalcRevit;
using editPipeNS;
using vCalcData;
using vView;
using BelsaVia;
using BelsaVia.Network;
using vHyd.hydClass;
using ControlLib;
using vCalc.Calculations;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page50_Optimize.xaml
    /// </summary>
    public partial class Page50_Optimize : Page
    {
        /// <summary>
        /// The target is static and stored in solveData, so it does not belong to any page
        /// instance.
        /// </summary>
        public static double OptimizeTargetMax
        {
            get { return ConvertMetricImperial.psiToBar(hydraulicCalculation.solveData.target_max); }
            set
            {
                // The maximum is clamped against the minimum. With target_min at 20 psi, any value
                // converting to 21 psi or less is stored as 21, so this setter never leaves the
                // maximum within 1 psi of the minimum.
                if (ConvertMetricImperial.barToPsi(value, true) <= hydraulicCalculation.solveData.target_min + 1)
                {
                    hydraulicCalculation.solveData.target_max = hydraulicCalculation.solveData.target_min + 1;
                }
                else
                {
                    hydraulicCalculation.solveData.target_max = ConvertMetricImperial.barToPsi(value, true);
                }
            }
        }

        public static double OptimizeTargetMin
        {
            get { return ConvertMetricImperial.psiToBar(hydraulicCalculation.solveData.target_min); }
            set
            {
                // This mirrors the maximum's clamp. With target_max at 60 psi, a value converting
                // to more than 59 is stored as 59, and exactly 59 passes through unchanged.
                if (ConvertMetricImperial.barToPsi(value, true) > hydraulicCalculation.solveData.target_max -1)
                {
                    hydraulicCalculation.solveData.target_min = hydraulicCalculation.solveData.target_max - 1;
                }
                else
                {
                    hydraulicCalculation.solveData.target_min = ConvertMetricImperial.barToPsi(value, true);
                }

            }
        }

        vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Page50_Optimize()
        {
            InitializeComponent();

            // The page is its own DataContext, so its XAML bindings resolve against this page's
            // members, such as the two target properties.
            DataContext = this;

            eventsOn();
        }

        #region Buttons and events

        private void eventsOn()
        {
            btnRunPressure.Click += BtnRunPressure_Click;
            btnRunVelocity.Click += BtnRunVelocity_Click;
        }

        private void eventsOff()
        {
            btnRunPressure.Click -= BtnRunPressure_Click;
            btnRunVelocity.Click -= BtnRunVelocity_Click;
        }

        private void BtnRunVelocity_Click(object sender, EventArgs e)
        {
            res.waitCursor();
            // Detaching both handlers before the run means further clicks do nothing while the
            // calculation runs and the window closes.
            eventsOff();
            // The second argument is "D" when Vapp.isDesktop is true and "R" otherwise. The
            // constructed object is not kept.
            new Tracking(configNameSpace.configHA.TID, Vapp.isDesktop ? "D" : "R", "Optimize Velocity",
                            "", Vapp.rt.getProjectPath() );
            hydraulicCalculation.run(eCalcType.OptimizationVelocity);
            // The wizard window is read after the run and closed only once the cursor is back to
            // normal.
            vWizard win = Vapp.wizardWindow;
            res.normalCursor(false);
            win.Close();

        }

        private void BtnRunPressure_Click(object sender, EventArgs e)
        {
            res.waitCursor();
            eventsOff();
            new Tracking(configNameSpace.configHA.TID, Vapp.isDesktop ? "D" : "R","Optimize Pressure", 
                            "", Vapp.rt.getProjectPath() );
            hydraulicCalculation.run(eCalcType.OptimizationPressure);
            vWizard win = Vapp.wizardWindow;
            res.normalCursor(false);
            win.Close();
        }
        #endregion

        #region Window Loading
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            mainForm.Width = 400;
            mainForm.Height = 210;
        }

        private void localize()
        {
            mainForm.wTitle.Text = "Pipe Optimization";
            lbl1.Text = res.Str("To run a pipe optimization calculation define a safety margin range to attempt to achieve.");

            lblMin.Text = res.Str("Minimum Safety Margin");
            // Both margin fields take their unit label from ConvertMetricImperial.strPsi.
            unitsMin.Text = ConvertMetricImperial.strPsi;
            lblMax.Text = res.Str("Maximum Safety Margin");
            unitsMax.Text = ConvertMetricImperial.strPsi;


            btnRunPressure.Text = res.Str("Optimize by Pressure");
            btnRunVelocity.Text = res.Str("Optimize by Velocity");
        }
        #endregion

    }
}
