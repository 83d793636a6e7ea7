/*
 * Shows the tips for placing nozzles and drawing the pipe network, and lets the user go back to
 * the nozzle page or go on to tracing the drawn pipe. The constructor fills the labels once. Each
 * Loaded localizes again, titles the shared wizard window and wires the localization and button
 * handlers, and Unloaded removes those handlers again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace xWizard
{
    /// <summary>
    /// Interaction logic for Page6_Pipe_Pick.xaml
    /// </summary>
    public partial class Page6_Pipe_Pick : Page
    {
        #region constructor...
        /// <summary>
        /// Fills the labels once at construction, before any Loaded event; bindControls has an
        /// empty body.
        /// </summary>
        public Page6_Pipe_Pick()
        {
            InitializeComponent();
            localize();
            bindControls();
        }
        #endregion constructor...

        #region events...
        /// <summary>
        /// Page loaded event.
        /// </summary>
        public void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Localizes again on every load so the text follows the language current at that time,
            // then titles the shared wizard window for this step.
            localize();
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = res.Str("Select pipe network");
            eventsOn();
            // Raises the test hook with this page's wizard identifier only after the page is
            // localized and titled.
            CAA2.Testing.Tests.fireEvent(this, "", xWizardFrame.eWizardPage.Page6_Trace);
        }

        /// <summary>
        /// Page unloaded event.
        /// </summary>
        public void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Turn on event callbacks.
        /// </summary>
        private void eventsOn()
        {
            // Removing the handlers first keeps each one subscribed once, even if Loaded fires
            // more than once before Unloaded.
            eventsOff();
            res.localizationEvent += localize;
            this.btnNext.Click += BtnNext_Click;
            this.btnPrev.Click += BtnPrev_Click;
        }

        /// <summary>
        /// Turn off event callbacks.
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            this.btnNext.Click -= BtnNext_Click;
            this.btnPrev.Click -= BtnPrev_Click;
        }
        #endregion events...

        #region localization...
        /// <summary>
        /// Localize page.
        /// </summary>
        /// <param name="name">Name of the locale string.</param>
        public void localize(string name = "")
        {
            // The name argument is ignored; every call rewrites all four labels through res.Str.
            lbl1.Text = res.Str("Here are some tips for placing your OXEO nozzle(s) and creating the piping network to connect them to your supply cylinder(s):");
            lbl2.Text = res.Str("1) The appropriate nozzle families have already been loaded. Place the nozzle(s) keeping in mind the spacing requirements outlined in the appropriate design manual. You may also use the “Sprinkler Estimator” tool to assist in nozzle placement.");
            lbl3.Text = res.Str("2) Draw pipe connecting nozzle(s) to the supply cylinder(s). It is recommended that you use the special Viking clean agent pipe family, which can be loaded using the “Pipe & Fittings” utility.");
            lbl4.Text = res.Str("Once your pipe and nozzles are drawn, click NEXT.");


        }
        #endregion localization...

        #region methods...

        #region control binding...
        private void bindControls()
        {
        }

        #endregion control binding...

        #endregion methods...

        #region controls...

        #region navigation buttons...
        private void BtnPrev_Click(object sender, EventArgs e)
        {
            // Resets the button's Selected state before navigating back to the nozzle page.
            this.btnPrev.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page5_Nozzle);
        }

        /// <summary>
        /// Next button clicked.
        /// </summary>
        /// <param name="sender">button.</param>
        /// <param name="e">ignored.</param>
        public void BtnNext_Click(object sender, EventArgs e)
        {
            this.btnNext.Selected = false;
            // Hides the wizard window rather than closing it, then starts pipe tracing; nothing
            // here shows the window again.
            DalsaVia.appInfo.CAAWizardWindow.Visibility = Visibility.Hidden;
            RevitCmdNameSpace.xRevitDM.tracePipe();
        }
        #endregion navigation buttons...
        #endregion controls...
    }
}
