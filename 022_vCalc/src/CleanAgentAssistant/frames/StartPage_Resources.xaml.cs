/*
 * Start page panel with clickable tiles that open help, tutorial, contact and supply web pages in
 * the browser. Every click also sends a tracking record tagged "StartPage", with "D" or "R"
 * depending on whether the app runs as the desktop build. The constructor sets localized images,
 * hides the grdOxeo tile and subscribes to project changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ZenbeRel;

using BelsaVia;

namespace CleanAgentAssistant.frames
{
    /// <summary>
    /// Interaction logic for StartPage_Resources.xaml
    /// </summary>
    public partial class StartPage_Resources : Page
    {

        public StartPage_Resources()
        {
            InitializeComponent();

            localize();
            eventsOn();
        }

        private void localize()
        {
            imgSupplyNet.Source = res.imageSource("SupplyNet");
            imgStartpage_help.Source = res.imageSource("startpage_help");
            imgStartpage_tutorial.Source = res.imageSource("startpage_tutorial");

            // The grdOxeo tile is hidden here, so its click handler can run only if something
            // makes the tile visible again.
            grdOxeo.Visibility = Visibility.Hidden;

        }

        private void eventsOn()
        {
            vCalc.helpers.fileManager.projectChangedEvent += new vCalc.helpers.fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            Page_Loaded(null, null);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void grdContact_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The contact target depends on the configured region flag, so EMEA and other regions
            // can get different contact pages.
            goToUrl.go(configNameSpace.configCommon.ContactUs(configNameSpace.configHA.isEMEA));

            // Tracking args are page name, build flag ("D" desktop, "R" otherwise), the clicked
            // item and three fixed trailing values; the other handlers follow the same pattern.
            new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "contactus", "", "", "NO");
        }

        private void grdTutorials_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go(configNameSpace.configCommon.TutorialsURL);
            new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "tutorials", "", "", "NO");
        }

        private void grdCYNOTOR_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go("https://www.parts-portal.example/");
            new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "supplynet", "", "", "NO");
        }

        private void grdOxeo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go("https://www.maker.example/products/special-hazards/oxeo");
            new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "oxeo", "", "", "NO");
        }


    }


}
