/*
 * Shows an update banner on the start page once a callback-based update check reports back, and
 * opens the download address when the banner is clicked. The constructor starts the check with
 * checkComplete as its callback. That callback moves onto the UI thread, where gotUpdateVersion
 * shows or collapses grdUpdate and sizes it for the host. Clicking the banner records a tracking
 * event, opens the URL and hides the banner. The mouse enter and leave handlers swap the stroke of
 * a panel's rectangle children between two named brushes.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using configNameSpace;
using BelsaVia;


namespace StartPage.frames
{
    /// <summary>
    /// Interaction logic for startpage_update.xaml
    /// </summary>
    public partial class StartPage_Update : Page
    {

        #region constructor

        public StartPage_Update()
        {
            InitializeComponent();
            BelsaVia.CheckForUpdate.startCheck(checkComplete);
            eventsOn(); 
        }

        private void checkComplete()
        {
            // Invoke blocks the calling thread until gotUpdateVersion has run on the page's
            // dispatcher at ContextIdle priority, so the controls are touched only on their own
            // thread, whichever thread raises the callback.
            this.Dispatcher.Invoke(() =>
            {
                gotUpdateVersion();
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        #endregion

        #region update

        private void gotUpdateVersion()
        {
            if (CheckForUpdate.isAvailable)
            {
                grdUpdate.Visibility = Visibility.Visible;
                // The two hosts get different text and geometry: 190 wide with a (-8, 3) offset
                // for Revit, and 265 wide with a 5 left margin otherwise.
                if (DalsaVia.appInfo.isRevit)
                {
                    lblUpdateMsg.Text = ZenbeRel.res.Str("Update available, click here");
                    grdUpdate.Width = 190;
                    grdUpdate.Margin = new Thickness(-8, 3, 0, 0);                    
                }
                else
                {
                    lblUpdateMsg.Text = ZenbeRel.res.Str("Update available, click here to download");
                    grdUpdate.Width = 265;
                    grdUpdate.Margin = new Thickness(5, 0, 0, 0);
                }
            }
            else
            {
                grdUpdate.Visibility = Visibility.Collapsed;
            }
        }      

        #endregion

        #region Events

        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e)
        {   
            try
            {
                // The name check limits tracking and the download to grdUpdate. The finally block
                // still hides the banner for any sender, even if tracking or opening the URL
                // throws.
                if (((Grid)sender).Name == "grdUpdate")
                {
                    new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R","GetUpdate", "", "", "no");
                    BelsaVia.goToUrl.go(configCommon.downloadUrl);
                }
                return;
            }
            finally
            {
                grdUpdate.Visibility = Visibility.Collapsed;
            }
        }
        #region Load/Unload

        private void eventsOn()
        {
            grdUpdate.MouseUp += GrdNews_MouseUp;
        }

        #endregion

        #endregion

        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            foreach (var child in ((Panel)sender).Children)
            {
                // Matching on the runtime type name picks up only children whose class is exactly
                // named Rectangle; other children keep their stroke.
                if (child.GetType().Name == "Rectangle")
                {
                    System.Windows.Shapes.Rectangle x = (System.Windows.Shapes.Rectangle)child;
                    // TryFindResource returns null when the key is not found, so a missing brush
                    // clears the stroke instead of throwing.
                    System.Windows.Media.Brush brush = (System.Windows.Media.Brush)TryFindResource("VikingButtonBlueBrush");
                    x.Stroke = brush;
                }
            }
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            foreach (var child in ((Panel)sender).Children)
            {
                if (child.GetType().Name == "Rectangle")
                {
                    System.Windows.Shapes.Rectangle x = (System.Windows.Shapes.Rectangle)child;
                    // Restores the default border brush in place of the one set on mouse enter,
                    // looked up the same way.
                    System.Windows.Media.Brush brush = (System.Windows.Media.Brush)TryFindResource("VikingButtonDefaultBorderBrush");
                    x.Stroke = brush;
                }
            }
        }
    }
}
