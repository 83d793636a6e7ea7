/*
 * Home-page panel of resource tiles. Each tile's MouseUp handler opens a web address through
 * goToUrl.go and records a Tracking entry for that tile. It also carries open and new-project
 * handlers that go to the shared file manager. Hovering over a tile recolours its border
 * rectangles through setBorder, using brushes looked up by resource key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using BelsaVia;
using DalsaVia;


namespace CleanAgentAssistant.frames
{
	public partial class StartPage_Resources : Page
	{
		#region Properties
		
		#endregion

		#region Constructors
			public StartPage_Resources() {
				InitializeComponent();
				localize();
				eventsOn();
		}
		

		
		#endregion

		#region Methods

		/// <summary>
		/// Loads every tile image by resource name; both animation tiles use the same icon.
		/// </summary>
		void localize()
		{
			imgSupplyNet.Source = res.imageSource("SupplyNet");
			imgStartpage_help.Source = res.imageSource("startpage_help");
			imgStartpage_tutorial.Source = res.imageSource("startpage_tutorial");
			imgStartpage_oxeo.Source = res.imageSource("startpage_oxeo");
			imgStartpage_VikingResearch.Source = res.imageSource("startpage_oxeo");
			imgPR.Source = res.imageSource("Animation_Icon_128");
			imgCF.Source = res.imageSource("Animation_Icon_128");
		}

		/// <summary>
		/// Reads the project path from the clicked element's ToolTip, so whatever sets that ToolTip
		/// must store a full path.
		/// </summary>
		private void Btn_Click(object sender, EventArgs e)
		{
			var b = sender as FrameworkElement;	
			var path = (string)b.ToolTip;
			helpers.fileManager.openProject(true, path);
		}
		void eventsOn()
		{
			helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
		}



		/// <summary>
		/// Static because it uses no page state and only calls the shared file manager.
		/// </summary>
		private static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
		{
			helpers.fileManager.openProject(true);
		}
		private void FileManager_projectChangedEvent(string action, bool bInitial)
		{
			Page_Loaded(null, null);
		}
		private static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
		{
			helpers.fileManager.newProject();
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// Each tile handler opens its address and then creates a Tracking object. It passes the
		/// page name, "D" or "R" depending on appInfo.isDesktop, and a label for the tile. The
		/// object is not kept, so the tracking happens in its constructor.
		/// </summary>
		private void grdContact_MouseUp(object sender, MouseButtonEventArgs e)
		{
            BelsaVia.goToUrl.go(configNameSpace.configCommon.ContactUs(false));
			new BelsaVia.Network.Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "contactus");

        }
        private void grdTutorials_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go(configNameSpace.configCommon.TutorialsURL);
            new BelsaVia.Network.Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "tutorials");

        }

        private void grdCYNOTOR_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://www.supply-portal.example/");
			new BelsaVia.Network.Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "supplynet");
        }

        private void grdOxeo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://www.product-vendor.example/products/special-hazards/oxeo");
			new BelsaVia.Network.Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "oxeo");
		}
        private void grdPR_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://www.youtube.com/watch?v=Gnap6Yp5xzE");
			new BelsaVia.Network.Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "oxeoPRVideo");
		}

        private void grdCF_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://www.youtube.com/watch?v=l_RlFEFoK28");
			new BelsaVia.Network.Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "oxeoCFVideo");
		}

        private void grdVikingResearch_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Unlike most tiles, this address comes from the data configuration instead of a
            // literal.
            BelsaVia.goToUrl.go(xDesignManagerData.Configuration.dmOxeoMore);
			new BelsaVia.Network.Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "oxeo viking reasearch");
        }

        /// <summary>
        /// The border rectangles of the hovered grid take the highlight brush, and the default
        /// border brush again when the mouse leaves.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e) => setBorder(sender, "VikingButtonBlueBrush");

        private void Grid_MouseLeave(object sender, MouseEventArgs e) => setBorder(sender, "VikingButtonDefaultBorderBrush");

        /// <summary>
        /// The sender must be a Panel, or the cast throws. Only direct Rectangle children are
        /// recoloured. If the key is not found, TryFindResource returns null and the stroke becomes
        /// null.
        /// </summary>
        private void setBorder(object sender, string brushKey)
        {
            foreach (System.Windows.Shapes.Rectangle rectangle in ((System.Windows.Controls.Panel)sender).Children.OfType<System.Windows.Shapes.Rectangle>())
            {
                rectangle.Stroke = (System.Windows.Media.Brush)TryFindResource(brushKey);
            }
        }
    }
		#endregion
}
