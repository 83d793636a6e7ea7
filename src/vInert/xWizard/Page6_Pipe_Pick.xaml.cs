/*
 * Instruction page shown between nozzle placement and pipe tracing. It fills four labels with
 * localized tips. Prev returns to the nozzle page. Next hides the wizard window and starts the
 * Revit pipe trace. Unlike the nozzle page, the button handlers are attached on load and removed
 * on unload, together with the localization handler.
 */
using ControlLib;

using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using FenmeRia;
using xDesignManagerData;
using CAA2.Testing;


namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page6_Pipe_Pick.xaml
    /// </summary>
    public partial class Page6_Pipe_Pick : Page
    {
        public Page6_Pipe_Pick()
        {
            InitializeComponent();

            localize();
            bindControls();
        }

        public void Page_Loaded(object sender, RoutedEventArgs e) //Initial starting point of the Page/Window
        {
            // Runs again on load, not only in the constructor, so the text matches the current
            // language each time the page is shown.
            localize();

            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Select pipe network");

            eventsOn();
            // Reports this page under the Page6_Trace id, the same id the nozzle page navigates
            // to.
            Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page6_Trace);
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Clearing first prevents handlers from stacking when the page is loaded more than
            // once.
            eventsOff();

            res.localizationEvent += localize;
            btnNext.Click += BtnNext_Click;
            btnPrev.Click += BtnPrev_Click;
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            btnNext.Click -= BtnNext_Click;
            btnPrev.Click -= BtnPrev_Click;
        }

        public void localize(string name = "")
        {
            lbl1.Text = res.Str("Here are some tips for placing your OXEO nozzle(s) and creating the piping network to connect them to your supply cylinder(s):");
            lbl2.Text = res.Str("1) The appropriate nozzle families have already been loaded. Place the nozzle(s) keeping in mind the spacing requirements outlined in the appropriate design manual. You may also use the “Sprinkler Estimator” tool to assist in nozzle placement.");
            lbl3.Text = res.Str("2) Draw pipe connecting nozzle(s) to the supply cylinder(s). It is recommended that you use the special Zenvizo clean agent pipe family, which can be loaded using the “Pipe & Fittings” utility.");
            lbl4.Text = res.Str("Once your pipe and nozzles are drawn, click NEXT.");
        }

        private void bindControls()
        {
        }
        private void BtnPrev_Click(object sender, EventArgs e)
        {
            btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page5_Nozzle);
        }
        public void BtnNext_Click(object sender, EventArgs e)
        {
            btnNext.Selected = false;
            // The window is hidden rather than closed, so the wizard stays alive while tracePipe
            // runs.
            DalsaVia.appInfo.CAAWizardWindow.Visibility = Visibility.Hidden;
            RevitCmdNameSpace.xRevitDM.tracePipe();

        }
    }
}
