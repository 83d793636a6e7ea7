/*
 * Shows a menu of copy actions in the shared wizard window, sized 250 by 275. Each button's
 * MouseUp handler picks one action. Most handlers close the window and then create the matching
 * copy object (CopyColor, CopyTab, CopyAdvanced or CopyNipples). The job-header button instead
 * sends the wizard to another page, and Cancel only closes the window. No click handlers are
 * attached in this code, so the MouseUp methods are the only actions shown.
 */
using System.Windows;
using System.Windows.Input;
using vListData;
using ZenbeRel;

namespace vListWizard
{
    public partial class Page64_CopyUtils
    {
        public Page64_CopyUtils()
        {
            DalsaVia.appInfo.wizardWindow.Width = 250;
            DalsaVia.appInfo.wizardWindow.Height = 275;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            localize();
            eventsOn();
        }

        private void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }
        private void eventsOn() { }

        private void eventsOff() { }

        private void localize()
        {
            btnCopyHeader.Text = res.Str("Copy job header");
            btnSplitColor.Text = res.Str("Copy job by color");
            btnSplitTab.Text = res.Str("Copy job by tab");
            btnSplitNipple.Text = res.Str("Copy nipples");
            btnSplitAdvanced.Text = res.Str("Advanced Copy");
            btnCancel.Text = res.Str("Cancel");
            DalsaVia.appInfo.wizardWindow.wTitle.Text = res.Str("Copy Utilities");
            lbl1.Text = res.Str("Copy job information to or from another project");
            btnCopyHeader.ToolTip = res.Str("Copy information from another project and create a new project with just the job information");
        }

        private void btnSplitColor_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The window is closed before CopyColor is created, so this menu is already gone when
            // that object's constructor runs. The tab, advanced and nipple handlers follow the
            // same order.
            DalsaVia.appInfo.wizardWindow.close();
            new CopyColor();
        }

        private void btnSplitTab_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
            new CopyTab();
        }

        private void btnSplitAdvanced_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
            new CopyAdvanced();
        }

        private void btnCancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
        }

        private void btnCopyHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Unlike the other buttons, this one leaves the wizard window open and switches it to
            // the p60_CopyJobInformation page.
            vWizard.goToPage(vWizard.eWizardPage.p60_CopyJobInformation, false, null);
        }

        private void btnSplitNipple_MouseUp(object sender, MouseButtonEventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
            new CopyNipples();
        }
    }
}
