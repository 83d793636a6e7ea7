/*
 * When its load handler runs, this page clears the wizard title, shows the main window if one
 * exists and collapses the wizard window, handing control back to the main window.
 */
using System.Windows.Controls;

using BelsaVia;
using ZenbeRel;

namespace xWizard
{
    public partial class Page99_Blank : Page
    {
        public Page99_Blank()
        {
            this.InitializeComponent();
        }

        public void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = "";

            if (DalsaVia.appInfo.CAAMainWindow != null)
                DalsaVia.appInfo.CAAMainWindow.Visibility = System.Windows.Visibility.Visible;
            DalsaVia.appInfo.CAAWizardWindow.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
