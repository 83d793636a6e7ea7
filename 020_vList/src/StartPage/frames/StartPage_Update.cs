/*
 * Shows an update banner on the start page once the asynchronous update check reports back. The
 * constructor starts the check with checkComplete as its callback, and that callback marshals onto
 * the page's dispatcher before gotUpdateVersion shows or collapses grdUpdate. Clicking the banner
 * records a tracking entry, opens the download URL and hides the banner.
 */
using System.Windows.Controls;
using System.Windows;
using BelsaVia;
using ZenbeRel;
using System.Windows.Input;
using configNameSpace;

namespace StartPage.frames {
    public partial class StartPage_Update : Page {
        public StartPage_Update() {
            InitializeComponent();
            // The check is started before eventsOn, so the banner's click handler is wired while
            // the check may still be running.
            CheckForUpdate.startCheck(checkComplete);
            eventsOn();
        }


        private void checkComplete() {

            // Dispatcher.Invoke runs gotUpdateVersion on the page's UI thread whatever thread
            // calls back, and ContextIdle lets higher-priority work such as layout and render
            // finish first.
            Dispatcher.Invoke(() => {
                gotUpdateVersion();
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);

        }


        private void gotUpdateVersion() {
            if (CheckForUpdate.isAvailable) {
                grdUpdate.Visibility = Visibility.Visible;
                // The Revit host gets a shorter caption and a narrower grid (190) with a negative
                // left margin; other hosts get the longer caption at 265 wide.
                if(DalsaVia.appInfo.isRevit) {
                    lblUpdateMsg.Text = ZenbeRel.res.Str("Update available, click here");
                    grdUpdate.Width = 190f;
                    grdUpdate.Margin = new Thickness(-8f,3f,0,0);
                } else {
                    lblUpdateMsg.Text = ZenbeRel.res.Str("Update available, click here to download");
                    grdUpdate.Width = 265.0f;
                    grdUpdate.Margin = new Thickness(5,0, 0, 0);
                }
            } else {
                grdUpdate.Visibility = Visibility.Collapsed;
            }
        }
        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e) {
            try {
                if (((FrameworkElement)sender).Name == "grdUpdate") {
                    var tracking = new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "GetUpdate", "", "", "no");
                    goToUrl.go(configCommon.downloadUrl);
                    return;
                }
            } finally {
                grdUpdate.Visibility = Visibility.Collapsed;
            }
        }


        private void eventsOn() {
            this.grdUpdate.MouseUp += GrdNews_MouseUp;
        }
    }
}
