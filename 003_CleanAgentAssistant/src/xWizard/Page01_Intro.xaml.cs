/*
 * First wizard page. It sets the wizard window width to 400, and on load it localizes the Start
 * button and hooks the Next click and the localization event. It unhooks both on unload, and Next
 * opens the agent selection page.
 */
namespace xWizard
{
    using System;
    using System.Security.Policy;
    using System.Windows;
    using System.Windows.Controls;

    using CAA2.Testing;
    using configNameSpace;

    public partial class Page01_Intro : Page
    {
        public Page01_Intro()
        {
            InitializeComponent();

            DalsaVia.appInfo.CAAWizardWindow.Width = 400;
        }


        public void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // localize
            localize();

            eventsOn();
        }
        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        private void eventsOn()
        {
            // Removing first means that repeated Loaded events leave only one subscription;
            // removing a handler that was never added does nothing.
            eventsOff();
            btnNext.Click        += this.BtnNext_Click;

            ZenbeRel.res.localizationEvent += localize;
        }
        private void eventsOff()
        {
            btnNext.Click -= this.BtnNext_Click;

            ZenbeRel.res.localizationEvent -= localize;

        }

        // events
        public void BtnNext_Click(object sender, EventArgs e)
        {
            // Clears the button's selected look before leaving the page.
            btnNext.Selected = false;
            xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page05_SelectAgent);
        }

        public void localize(string name="")
        {
            btnNext.Text   = ZenbeRel.res.Str("Start");
        }
    }
}
