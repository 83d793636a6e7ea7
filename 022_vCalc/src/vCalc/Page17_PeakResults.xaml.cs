/*
 * Reports the outcome of an auto peak run. On load it reads which design areas were peaked and
 * shows a plural, singular or "none" message, then sizes the wizard. Next simply closes the
 * wizard.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using opts = configSETTINGS.appSettings;
using res = ZenbeRel.res;
using Vapp = DalsaVia.appInfo;
using ControlLib;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for Page17_PeakResults.xaml
    /// </summary>
    public partial class Page17_PeakResults : Page
    {
        vWizard mainForm = (vWizard)vWizard.mainWindow;

        #region Startup

        public Page17_PeakResults()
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
            mainForm.Width = 300;
            mainForm.Height = 150;
        }

        private void localize()
        {
            mainForm.wTitle.Text = res.Str("Auto peak calculation results");

            // readPeaked returns the number of peaked areas, and getPeaked is called only when
            // that number is positive.
            if (vCalcData.table.designAreas.readPeaked() > 0)
            {
                string areas = vCalcData.table.designAreas.getPeaked();
                // A comma in the names string selects the plural wording. For example, "A, B"
                // gives "The design areas A, B were peaked.", while "A" gives the singular
                // sentence.
                if (areas.Contains(","))
                {
                    lbl1.Text = string.Format(res.Str("The design areas {0} were peaked."),
                        areas ) + Environment.NewLine +
                        res.Str("The sprinklers in the design areas have been changed.");
                }
                else
                {
                    lbl1.Text = string.Format(res.Str("The design area {0} was peaked."), 
                        areas ) + Environment.NewLine +
                        res.Str("The sprinklers in the design area have been changed.");
                }
            }
            else
            {
                lbl1.Text = res.Str("No design areas were peaked.");
            }


        }
        #endregion Startup

        private void BtnNext_Click(object sender, EventArgs e)
        {
            Vapp.wizardWindow.Close();
        }



    }
}
