/*
 * Collects a minimum and maximum safety margin for pipe optimization and then runs it. Two static
 * properties are bound through DataContext and store the values in hydraulicCalculation.solveData.
 * They convert with barToPsi on set and psiToBar on get, and each keeps the two targets at least 1
 * stored unit apart. Either button detaches both click handlers, records a Tracking entry, runs
 * the matching optimization type and closes the wizard window.
 */
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using BelsaVia;
using BelsaVia.Network;
using configNameSpace;
using vCalc.Calculations;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page50_Optimize.xaml
    /// </summary>
    public partial class Page50_Optimize : Page
    {
        /// <summary>
        /// The setter keeps target_max at least 1 above target_min in stored units. Example: with
        /// target_min 20, a value converting to 15 stores 21, and one converting to 30 stores 30.
        /// </summary>
        public static double OptimizeTargetMax
        {
            get { return ConvertMetricImperial.psiToBar(hydraulicCalculation.solveData.target_max); }
            set {
                if (ConvertMetricImperial.barToPsi(value) <= hydraulicCalculation.solveData.target_min + 1)
                {
                    hydraulicCalculation.solveData.target_max = hydraulicCalculation.solveData.target_min + 1;
                }
                else
                {
                    hydraulicCalculation.solveData.target_max = ConvertMetricImperial.barToPsi(value);
                }
            }
        }

        /// <summary>
        /// The setter keeps target_min at most target_max minus 1. Example: with target_max 50, a
        /// value converting to 55 stores 49, and one converting to 40 stores 40.
        /// </summary>
        public static double OptimizeTargetMin
        {
            get { return ConvertMetricImperial.psiToBar(hydraulicCalculation.solveData.target_min); }
            set {
                if (ConvertMetricImperial.barToPsi(value) > hydraulicCalculation.solveData.target_max - 1)
                {
                    hydraulicCalculation.solveData.target_min = hydraulicCalculation.solveData.target_max - 1;
                }
                else
                {
                    hydraulicCalculation.solveData.target_min = ConvertMetricImperial.barToPsi(value);
                }
            }
        }

        private vWizard mainForm = (vWizard)vWizard.mainWindow;
        public Page50_Optimize()
        {
            InitializeComponent();
            // XAML bindings resolve against this page, which exposes the two target properties.
            this.DataContext = this;
            eventsOn();
        }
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

        private void BtnRunVelocity_Click(object sender, System.EventArgs e)
        {
            res.waitCursor();

            // Both handlers are detached before the calculation, so further clicks during the run
            // start nothing. They are not reattached, because the window closes afterwards.
            eventsOff();

            // Only the Tracking constructor's effect is wanted. "D" or "R" marks whether the app
            // runs as desktop or not.
            _ = new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Optimize Velocity", "", DalsaVia.appInfo.rt.getProjectPath());

            hydraulicCalculation.run(eCalcType.OptimizationVelocity);

            // Closes DalsaVia.appInfo.wizardWindow, not the mainForm field taken from
            // vWizard.mainWindow.
            vWizard w = DalsaVia.appInfo.wizardWindow;

            res.normalCursor(false);
            w.Close();
        }

        private void BtnRunPressure_Click(object sender, System.EventArgs e)
        {
            res.waitCursor();

            eventsOff();

            _ = new Tracking(configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Optimize Pressure", "", DalsaVia.appInfo.rt.getProjectPath());

            hydraulicCalculation.run(eCalcType.OptimizationPressure);

            vWizard w = DalsaVia.appInfo.wizardWindow;

            res.normalCursor(false);
            w.Close();
        }

        private void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();

            mainForm.Width = 400;
            mainForm.Height = 210;
        }

        private void localize()
        {
            // The title is set directly. The other texts go through res.Str.
            mainForm.wTitle.Text = "Pipe Optimization";

            lbl1.Text = res.Str("To run a pipe optimization calculation define a safety margin range to attempt to achieve.");

            lblMin.Text = res.Str("Minimum Safety Margin");
            unitsMin.Text = ConvertMetricImperial.strPsi;

            lblMax.Text = res.Str("Maximum Safety Margin");
            unitsMax.Text = ConvertMetricImperial.strPsi;

            btnRunPressure.Text = res.Str("Optimize by Pressure");

            btnRunVelocity.Text = res.Str("Optimize by Velocity");
        }
    }
}
