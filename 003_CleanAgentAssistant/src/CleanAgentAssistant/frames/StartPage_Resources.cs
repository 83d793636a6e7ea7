/*
 * Builds the start-screen resources panel: tiles that open help, tutorial, contact and product
 * links, plus new and open project actions. Each link tile's MouseUp handler passes a target to
 * goToUrl.go and then constructs a Tracking object. Tracking gets the page name, a D or R flag
 * taken from appInfo.isDesktop, and a per-tile label. Hovering a tile's grid swaps the stroke of
 * its Rectangle children between two theme brushes. Like its sibling panel, the page subscribes to
 * the file manager's project-changed event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Wpf = System.Windows.Controls;
using System.Windows.Media;
using BelsaVia;
using ZenbeRel;
using configNameSpace;
using CleanAgentAssistant.helpers;


namespace CleanAgentAssistant.frames
{
    /// <summary>
    /// Interaction logic for StartPage Resources.xaml
    /// </summary>
    public partial class StartPage_Resources : Wpf.Page
    {
        public StartPage_Resources()
        {
            this.InitializeComponent();

            localize();
            eventsOn();
        }

        private void localize()
        {
            imgSupplyNet.Source              = res.imageSource("SupplyNet");

            imgStartpage_help.Source         = res.imageSource("startpage_help");
            imgStartpage_tutorial.Source     = res.imageSource("startpage_tutorial");
            imgStartpage_oxeo.Source         = res.imageSource("startpage_oxeo");
            // Uses the same image resource as the tile above it.
            imgStartpage_ZenvizoResearch.Source= res.imageSource("startpage_oxeo");

            // Both video tiles share one icon resource.
            imgPR.Source = res.imageSource("Animation_Icon_128");
            imgCF.Source = res.imageSource("Animation_Icon_128");
        }

        private void Btn_Click(object sender, EventArgs e)
        {
            // Reads the file path from the sender's tooltip, so the sending control must carry a
            // string tooltip.
            string filePath = (string)((Wpf.Control)sender).ToolTip;

            fileManager.openProject(true, filePath);
        }

        private void eventsOn()
        {
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Calls the same file-manager actions as the project panel's open and new buttons.
            fileManager.openProject(true);
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            Page_Loaded(null, null);
        }

        private void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.newProject(false);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            // The sender must be a Panel. Only direct children whose runtime type name is exactly
            // Rectangle are restyled, so nested rectangles and subclasses of Rectangle are
            // skipped.
            foreach (UIElement uiElement in ((Wpf.Panel)sender).Children)
            {
                if (uiElement.GetType().Name == "Rectangle")
                {
                    Rectangle rectangle = (Rectangle)uiElement;
                    // TryFindResource returns null when the key is not found, which leaves the
                    // rectangle with no stroke.
                    Brush b = (Brush)TryFindResource("ZenvizoButtonBlueBrush");
                    rectangle.Stroke = b;
                }
            }
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            foreach (UIElement uiElement in ((Wpf.Panel)sender).Children)
            {
                if (uiElement.GetType().Name == "Rectangle")
                {
                    Rectangle rectangle = (Rectangle)uiElement;
                    // Restores the default border brush, undoing Grid_MouseEnter.
                    Brush b = (Brush)TryFindResource("ZenvizoButtonDefaultBorderBrush");
                    rectangle.Stroke = b;
                }
            }
        }

        private void grdContact_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go(configCommon.ContactUs(false));

            // Tracking is built after the link is opened. Its last three arguments are the same
            // for every tile, so only the label tells the tiles apart.
            new BelsaVia.Network.Tracking("StartPage", (DalsaVia.appInfo.isDesktop) ? "D" : "R", "contactus", "", "", "no");
        }

        private void grdTutorials_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go(configCommon.TutorialsURL);

            new BelsaVia.Network.Tracking("StartPage", (DalsaVia.appInfo.isDesktop) ? "D" : "R", "tutorials", "", "", "no");
        }

        private void grdCYNOTOR_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go("https://www.supply.example/");

            new BelsaVia.Network.Tracking("StartPage", (DalsaVia.appInfo.isDesktop) ? "D" : "R", "supplynet", "", "", "no");
        }

        private void grdOxeo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go("https://www.vendor.example/products/special-hazards/oxeo");

            new BelsaVia.Network.Tracking("StartPage", (DalsaVia.appInfo.isDesktop) ? "D" : "R", "oxeo", "", "", "no");
        }

        private void grdPR_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go("https://www.youtube.com/watch?v=Gnap6Yp5xzE");

            new BelsaVia.Network.Tracking("StartPage", (DalsaVia.appInfo.isDesktop) ? "D" : "R", "oxeoPRVideo", "", "", "no");
        }

        private void grdCF_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go("https://www.youtube.com/watch?v=l_RlFEFoK28");

            new BelsaVia.Network.Tracking("StartPage", (DalsaVia.appInfo.isDesktop) ? "D" : "R", "oxeoCFVideo", "", "", "no");
        }

        private void grdZenvizoResearch_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // The target comes from the configuration object rather than a literal.
            goToUrl.go(xDesignManagerData.Configuration.dmOxeoMore);

            new BelsaVia.Network.Tracking("StartPage", (DalsaVia.appInfo.isDesktop) ? "D" : "R", "oxeo zenvizo reasearch", "", "", "no");
        }
    }
}
