/*
 * Shows the resources panel of the start page, with images for help, tutorials and a supply
 * network link, and clickable grids that open web pages. Each link handler opens its address
 * through goToUrl and then creates a Tracking entry tagged "StartPage", with "D" or "R" chosen by
 * appInfo.isDesktop and a per-link action name. While loaded, the page also subscribes to the file
 * manager's project-changed event, and that handler calls Page_Loaded.
 */
using System.Windows.Controls;
using ZenbeRel;
using System;
using System.Windows;
using System.Windows.Input;
using DalsaVia;
using configNameSpace;
using BelsaVia.Network;
using BelsaVia;

namespace vListProgramConfiguration.frames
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
            // The constructor subscribes once and Loaded subscribes again. Because eventsOn
            // removes the handler before adding it, this still leaves a single handler.
            eventsOn();
            Loaded += (s, e) => eventsOn();
            Unloaded += (s, e) => vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        }
        private void localize()
        {
            imgSupplyNet.Source = res.imageSource("SupplyNet");
            imgStartpage_help.Source = res.imageSource("startpage_help");
            imgStartpage_tutorial.Source = res.imageSource("startpage_tutorial");
            // The Oxeo link grid starts collapsed every time the page is built.
            grdOxeo.Visibility = Visibility.Collapsed;
        }
        private void Btn_Click(object sender, EventArgs e)
        {
            // Casting to FrameworkElement lets any element that carries a path string in its
            // ToolTip use this handler. A ToolTip that is not a string yields a null path.
            string path = (((System.Windows.FrameworkElement)sender).ToolTip) as string;
            vList.helpers.fileManager.openProject(true, path);
        }
        private void eventsOn()
        {
            vList.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }
        /// <summary>
        /// Declared static because it touches no page state.
        /// </summary>
        private static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vList.helpers.fileManager.openProject(true, null);
        }
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            Page_Loaded(null, null);
        }
        private static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vList.helpers.fileManager.newProject();
        }


        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void grdContact_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The contact address comes from configCommon.ContactUs and depends on
            // config_vList.isEMEA.
            BelsaVia.goToUrl.go(configCommon.ContactUs(configNameSpace.config_vList.isEMEA));
            // The Tracking instance is not kept. Its arguments are the page tag, D when
            // appInfo.isDesktop is true and R otherwise, the action name, and three trailing
            // values fixed for this call.
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "contactus", "", "", "NO");
        }
        private void grdTutorials_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go(configCommon.TutorialsURL);
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "tutorials", "", "", "NO");
        }
        private void grdCYNOTOR_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://www.supply-distributor.example/");
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "supplynet", "", "", "NO");
        }
        private void grdOxeo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://www.sprinkler-maker.example/products/special-hazards/inert-gases/oxeo-extinguishing-systems");
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "oxeo", "", "", "NO");
        }
    }
}
