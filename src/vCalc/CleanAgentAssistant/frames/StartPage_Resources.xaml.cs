/*
 * Start-page frame of help and resource tiles. Each tile grid highlights its rectangle border on
 * hover. On mouse-up, a tile opens a web page through goToUrl.go and records a Tracking event that
 * names the tile. The constructor also subscribes to fileManager.projectChangedEvent, whose
 * handler calls Page_Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BelsaVia;
using vCalcData;
using vCalc;
using configNameSpace;
using vCalc.helpers;
using System;
using BelsaVia.Network;

namespace CleanAgentAssistant.frames
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage_Resources : Page
    {
        public StartPage_Resources()
        {
            this.InitializeComponent();
            localize();
            eventsOn();
		}
        private void localize()
        {
            imgSupplyNet.Source = ZenbeRel.res.imageSource("SupplyNet");
            imgStartpage_help.Source = ZenbeRel.res.imageSource("startpage_help");
            imgStartpage_tutorial.Source = ZenbeRel.res.imageSource("startpage_tutorial");
			// Runs after InitializeComponent, so collapsing grdOxeo overrides whatever visibility
			// the markup sets.
			grdOxeo.Visibility = Visibility.Collapsed;
        }
        private void Btn_Click(object sender, EventArgs e)
        {
            fileManager.openProject(true, (string)((FrameworkElement)sender).ToolTip);
        }
        private void eventsOn() {
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }
        /// <summary>
        /// Static handler that opens a project with no preset path.
        /// </summary>
        private static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.openProject(true, null);
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            Page_Loaded(null, null);
        }

        private static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            int nf = fileManager.newProject("");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            
        }

        /// <summary>
        /// Matches by type name, so only direct Rectangle children of the hovered panel change; if
        /// the resource key is missing, TryFindResource gives null and the stroke is cleared.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e) {
            foreach (UIElement uie in ((Panel)sender).Children) {
                if (uie.GetType().Name == "Rectangle") {
                    Rectangle r = (Rectangle)uie;
                    Brush b = (Brush)TryFindResource("ZenvizoButtonBlueBrush");
                    r.Stroke = b;
                }
            }
        }

        /// <summary>
        /// Restores the default border brush on the same rectangles.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e) {
            foreach (UIElement uie in ((Panel)sender).Children) {
                if (uie.GetType().Name == "Rectangle") {
                    Rectangle r = (Rectangle)uie;
                    Brush b = (Brush)TryFindResource("ZenvizoButtonDefaultBorderBrush");
                    r.Stroke = b;
                }
            }
        }

        /// <summary>
        /// The contact page depends on the EMEA setting; Tracking receives D on desktop and R
        /// otherwise.
        /// </summary>
        private void grdContact_MouseUp(object sender, MouseButtonEventArgs e) {
            goToUrl.go(configCommon.ContactUs(configHA.isEMEA));
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "contactus", "", "", "NO");
        }

        private void grdTutorials_MouseUp(object sender, MouseButtonEventArgs e) {
            goToUrl.go(configCommon.TutorialsURL);
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "tutorials", "", "", "NO");
        }

        private void grdCYNOTOR_MouseUp(object sender, MouseButtonEventArgs e) {
            goToUrl.go("https://www.supplier.example/");
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "supplynet", "", "", "NO");
        }

        private void grdOxeo_MouseUp(object sender, MouseButtonEventArgs e) {
            goToUrl.go("https://www.maker.example/products/special-hazards/oxeo");
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "oxeo", "", "", "NO");
        }
    }
}
