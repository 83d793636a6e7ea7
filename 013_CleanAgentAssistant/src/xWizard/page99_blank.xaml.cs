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
            // This page has no content; it hides the wizard and brings the main window back.
            DalsaVia.appInfo.CAAWizardWindow.wTitle.Text = "";

            // This assumes the main window exists; unlike the other close paths it does not check
            // for null.
            DalsaVia.appInfo.CAAMainWindow.Visibility = System.Windows.Visibility.Visible;
            DalsaVia.appInfo.CAAWizardWindow.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
}
