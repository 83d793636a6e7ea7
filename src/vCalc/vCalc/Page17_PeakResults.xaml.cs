/*
 * Shows the final summary of the auto peak run and closes the wizard on Next. It lists which
 * design areas were peaked, or says that none were. The singular or plural wording is chosen by
 * checking whether the string from getPeaked contains a comma: "A1, A2" gives the plural message
 * and "A1" the singular one.
 */
using System;
using BelsaVia;
using System.Windows.Controls;

namespace vCalc
{
    public partial class Page17_PeakResults : Page
    {
        private readonly vWizard mainForm = (vWizard)vWizard.mainWindow;

        public Page17_PeakResults()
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

            mainForm.Width = 300;
            mainForm.Height = 150;
        }

        private void localize()
        {
            mainForm.wTitle.Text = ZenbeRel.res.Str("Auto peak calculation results");

            // The count from readPeaked decides between the peaked-areas message and the no-areas
            // message before getPeaked is called.
            if (vCalcData.table.designAreas.readPeaked() > 0)
            {
                string strPeaked = vCalcData.table.designAreas.getPeaked();
                // A comma in the list is taken to mean more than one area.
                if (strPeaked.Contains(","))
                {
                    lbl1.Text = string.Format(ZenbeRel.res.Str("The design areas {0} were peaked."), strPeaked) + Environment.NewLine +
                                ZenbeRel.res.Str("The sprinklers in the design areas have been changed.");
                }
                else
                {
                    lbl1.Text = string.Format(ZenbeRel.res.Str("The design area {0} was peaked."), strPeaked) + Environment.NewLine +
                                ZenbeRel.res.Str("The sprinklers in the design area have been changed.");
                }
            }
            else
            {
                lbl1.Text = ZenbeRel.res.Str("No design areas were peaked.");
            }
        }

        #region BUTTONS
        private void BtnNext_Click(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.Close();
        }
        #endregion
        #endregion
    }
}
