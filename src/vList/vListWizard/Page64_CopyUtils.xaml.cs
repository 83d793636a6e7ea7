/*
 * A wizard menu page that offers several copy utilities. Loading sets the localized button texts,
 * the header tooltip and the window title. Each split button first closes the wizard window and
 * then constructs the matching copy object (CopyColor, CopyTab, CopyNipples or CopyAdvanced), so
 * that work runs after this page is gone. The job-header button instead moves the same wizard to
 * the copy-job-information page and keeps the window open, while Cancel only closes it.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;


//Viking
using ZenbeRel;

using vListData;

using vList;



namespace vListWizard
{
    /// <summary>
    ///     Interaction logic for Page64_CopyUtils.xaml
    /// </summary>
    public partial class Page64_CopyUtils : System.Windows.Controls.Page
    {
        public Page64_CopyUtils()
        {
            // Sets the shared wizard window size before the page's controls are built.
            DalsaVia.appInfo.wizardWindow.Width = 250;
            DalsaVia.appInfo.wizardWindow.Height = 275;
            this.InitializeComponent();
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            eventsOn();
        }

        void Window_UnLoaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Nothing is attached here, so the MouseUp handlers below are neither subscribed nor
        /// removed by eventsOn or eventsOff.
        /// </summary>
        void eventsOn()
        {

        }

        void eventsOff()
        {

        }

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

        void btnSplitColor_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The window is closed before CopyColor is constructed, so the copy starts with the
            // wizard already dismissed. The new object is not stored.
            DalsaVia.appInfo.wizardWindow.close();
            new CopyColor();
        }

        void btnSplitTab_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
            new CopyTab();
        }

        void btnSplitAdvanced_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
            new CopyAdvanced();
        }

        void btnCancel_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
        }

        void btnCopyHeader_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Unlike the other buttons, this one does not close the window but swaps this page for
            // the job-information page, passing false and null as the remaining arguments.
            vWizard.goToPage(vWizard.eWizardPage.p60_CopyJobInformation, false, null);
        }

        void btnSplitNipple_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DalsaVia.appInfo.wizardWindow.close();
            new CopyNipples();

        }
    }
}
