/*
 * Runs the resources panel of the start page. Clicking its tiles opens or creates projects through
 * the shared file manager, or opens an external page in the browser and sends a tracking record.
 * At construction the panel subscribes to the file manager's project-changed event. Its hover
 * handlers restyle the border rectangles of the panel under the mouse.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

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
            eventsOn();
        }
        void localize()
        {
            imgSupplyNet.Source = ZenbeRel.res.imageSource("SupplyNet");
            imgStartpage_help.Source = ZenbeRel.res.imageSource("startpage_help");
            imgStartpage_tutorial.Source = ZenbeRel.res.imageSource("startpage_tutorial");
            // Collapsed here, so the grdOxeo tile gets no mouse input and its MouseUp handler
            // cannot fire unless the tile is shown again.
            grdOxeo.Visibility = Visibility.Collapsed;
        }

        void Btn_Click(object sender, EventArgs e)
        {
            // The project path travels in the clicked element's ToolTip, which must hold a string,
            // or this cast throws.
            string path = (string)(((FrameworkElement)sender).ToolTip);

            vList.helpers.fileManager.openProject(true, path);
        }

        void eventsOn()
        {
            vList.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Same call as Btn_Click, but with a null path in place of a tooltip path.
            vList.helpers.fileManager.openProject(true, null);
        }

        void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Reuses the Loaded handler with null arguments, so Page_Loaded must not read sender
            // or e; it currently returns at once.
            Page_Loaded(null, null);
        }

        void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vList.helpers.fileManager.newProject();
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {

            return;
        }

        private void Grid_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only direct children of the hovered panel are checked, and only those whose runtime
            // type name is Rectangle get the highlight brush.
            foreach (UIElement child in ((Panel)sender).Children)
            {
                if (child.GetType().Name == "Rectangle")
                {
                    System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)child;
                    // TryFindResource returns null when the key is not found, so the stroke is
                    // cleared instead of an exception being thrown.
                    System.Windows.Media.Brush brush = (System.Windows.Media.Brush)TryFindResource("VikingButtonBlueBrush");
                    rect.Stroke = brush;
                }
            }
        }

        private void Grid_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            foreach (UIElement child in ((Panel)sender).Children)
            {
                if (child.GetType().Name == "Rectangle")
                {
                    System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)child;
                    // Restores the default border brush, undoing Grid_MouseEnter for the same
                    // children.
                    System.Windows.Media.Brush brush = (System.Windows.Media.Brush)TryFindResource("VikingButtonDefaultBorderBrush");
                    rect.Stroke = brush;
                }
            }
        }

        private void grdContact_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The contact address depends on the isEMEA flag, and the tracking object is created
            // after the browser call and not kept.
            BelsaVia.goToUrl.go(configNameSpace.configCommon.ContactUs(configNameSpace.config_vList.isEMEA));
            new BelsaVia.Network.Tracking("StartPage",
                DalsaVia.appInfo.isDesktop?"D":"R",
                "contactus",
                "",
                "",
                "NO");
        }

        private void grdTutorials_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go(configNameSpace.configCommon.TutorialsURL);
            // Tracking arguments match the other tiles except for the action name: page name, D or
            // R for desktop or not, action, two empty strings and NO.
            new BelsaVia.Network.Tracking("StartPage",
                DalsaVia.appInfo.isDesktop ? "D" : "R",
                "tutorials",
                "",
                "",
                "NO");
        }

        private void grdCYNOTOR_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://www.supply-portal.example/");
            new BelsaVia.Network.Tracking("StartPage",
                DalsaVia.appInfo.isDesktop ? "D" : "R",
                "supplynet",
                "",
                "",
                "NO"); ;
        }

        private void grdOxeo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://www.manufacturer.example/products/special-hazards/inert-gases/oxeo-extinguishing-systems");
            new BelsaVia.Network.Tracking("StartPage",
                DalsaVia.appInfo.isDesktop ? "D" : "R",
                "oxeo",
                "",
                "",
                "NO"); ;
        }
    }
}
