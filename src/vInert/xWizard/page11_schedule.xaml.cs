/*
 * Lets the user name a schedule. The constructor ties the name text box to
 * table.velriRix.ScheduleName. Next stores the trimmed name, closes the wizard window, creates the
 * schedule through xRevitDM and brings the main window back if there is one.
 */
using CleanAgentAssistant;
using System.Windows;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using xWizard;

namespace xWizard
{
    public partial class Page11_Schedule : System.Windows.Controls.Page
    {
        public Page11_Schedule()
        {
            this.InitializeComponent();

            this.btnNext.Click += BtnNext_Click;

            // The binding is made once, in the constructor, so it holds for as long as this page
            // instance lives.
            CleanAgentAssistant.helpers.bind.toControl(this.txtName, table.velriRix, nameof(table.velriRix.ScheduleName));
        }

        public void Page_Loaded(object sender, RoutedEventArgs e)
        {

            if (Calculations.designManager.calcState == Calculations.eCalcStatus.noErrors)
            {
                DalsaVia.appInfo.CAAWizardWindow.Visibility = Visibility.Hidden;
                BelsaVia.MsgBox.Show(Calculations.designManager.getCalcStateText, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                DalsaVia.appInfo.CAAWizardWindow.Close();
                return;
            }

            this.frameBOMOptions.Source = null;
            // The height is fixed at 175 because this page shows only a label and one text box.
            DalsaVia.appInfo.CAAWizardWindow.Height = 175;
            localize();

        }

        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        public void localize()
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Create schedules");

            lblOverview.Text = res.Str("Name your schedule");
            lblName.Text = res.Str("Schedule Name");

        }

        void BtnNext_Click(object sender, EventArgs e)
        {
            this.btnNext.Selected = false;

            //bind to the data.
            table.velriRix.ScheduleName = this.txtName.Text.Trim();

            // The wizard window is closed before createSchedule runs, so schedule creation happens
            // with this dialog already gone.
            DalsaVia.appInfo.CAAWizardWindow.Close();

            RevitCmdNameSpace.xRevitDM.createSchedule(true, true, true, true);


            // The main window may not exist, so it is only shown and activated when present.
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                DalsaVia.appInfo.CAAMainWindow.Visibility = Visibility.Visible;
                DalsaVia.appInfo.CAAMainWindow.Activate();
            }

        }
    }
}
