/*
 * Shows up to three news items as tiles on a start page, fetching them on a background thread and
 * filling the tiles on the UI thread through the dispatcher. localize hides the tiles and shows a
 * loading text before the worker starts. getNews stores the sorted list in the news field, and
 * gotNews and the click handler later read that field by tile position. Clicking a tile opens that
 * item's link and records a tracking entry, and falls back to the general news link when that
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia.Network;

namespace StartPage.frames {
    /// <summary>
    /// Interaction logic for StartPage_News.xaml
    /// </summary>
    public partial class StartPage_News : Page {
        /// <summary>
        /// Filled by the worker thread in getNews and read on the UI thread; it stays null until a
        /// fetch succeeds.
        /// </summary>
        List<NewsResponse> news = null;
        public StartPage_News() {
            InitializeComponent();
            localize();
            eventsOn();
        }

        private string getDate(string dateString) {
            string _ts = "";
            // Any text that DateTime.Parse rejects yields an empty string instead of an exception.
            try { _ts = DateTime.Parse(dateString).ToString(); } catch { }
            return _ts;

        }
        private void gotNews() {
            try {
                // Each tile is shown only when the list has an item at its index, so a list of two
                // items leaves the third tile hidden.
                if (news.Count > 0) {
                    txtTitle1.Text = news[0].title; txtDate1.Text = news[0].date; txtSubject1.Text = news[0].description;
                    txtDate1.Text = getDate(news[0].date);
                    grdNews1.Visibility = Visibility.Visible;
                }
                if (news.Count > 1) {
                    txtTitle2.Text = news[1].title; txtDate2.Text = getDate(news[1].date); txtSubject2.Text = news[1].description;
                    grdNews2.Visibility = Visibility.Visible;
                }
                if (news.Count > 2) {
                    txtTitle3.Text = news[2].title; txtDate3.Text = getDate(news[2].date); txtSubject3.Text = news[2].description;
                    grdNews3.Visibility = Visibility.Visible;
                }
            } finally { txtAllNews.Text = ZenbeRel.res.Str("To see more news click here"); }
        }
        private void localize() {
            grdNews2.Visibility = grdNews3.Visibility = grdNews1.Visibility = Visibility.Hidden;
            txtAllNews.Text = ZenbeRel.res.Str("Loading");

            // The fetch runs off the UI thread so the page stays responsive, and the thread starts
            // from the constructor by way of localize.
            Thread _th = new Thread(() => {
                getNews();
            });
            _th.Start();
        }
        private void getNews() {
            try {
                // Ordering uses the date field as given, so items sort by its text, largest first.
                news = News.getNews().OrderByDescending(o => o.date).ToList();
                // WPF controls may only be touched on their owning thread, so filling the tiles is
                // marshalled to the dispatcher, and the worker waits until it is done.
                this.Dispatcher.Invoke(() => {
                    gotNews();
                }, System.Windows.Threading.DispatcherPriority.Normal);
            } catch {
                // On any failure the loading text is still replaced, asynchronously, and every
                // tile stays hidden.
                this.Dispatcher.BeginInvoke(new Action(() => {
                    txtAllNews.Text = ZenbeRel.res.Str("To see more news click here");
                }));
            }
        }
        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e) {
            try {
                // The sender's Name picks the list index. An index past the end of the list throws
                // and drops into the catch, which opens the general news link instead.
                string _name = ((Grid)sender).Name;
                if (_name == "grdNews1") {
                    BelsaVia.goToUrl.go(news[0].url);
                    new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News1", news[0].url, "", "NO");
                } else if (_name == "grdNews2") {
                    BelsaVia.goToUrl.go(news[1].url);
                    new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News2", news[1].url, "", "NO");
                } else if (_name == "grdNews3") {
                    BelsaVia.goToUrl.go(news[2].url);
                    new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News3", news[2].url, "", "NO");
                }
            } catch { hypNews_MouseUp(null, null); }
        }
        private void Btn_Click(object sender, EventArgs e) {
            var b = (FrameworkElement)sender;
            // The element's tooltip text is passed as the second argument of openProject.
            vCalc.helpers.fileManager.openProject(true, (string)b.ToolTip);
        }
        private void eventsOn() {
            // Subscribes to an event on fileManager; each project change calls Page_Loaded with
            // null arguments.
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            grdNews1.MouseUp += GrdNews_MouseUp;
            grdNews2.MouseUp += GrdNews_MouseUp;
            grdNews3.MouseUp += GrdNews_MouseUp;
        }
        private static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e) {
            vCalc.helpers.fileManager.openProject(true, null);
        }
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            Page_Loaded(null, null);
        }


        private static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e) {
            vCalc.helpers.fileManager.newProject("");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {

        }



        private void hypNews_MouseUp(object sender, MouseButtonEventArgs e) {
            BelsaVia.goToUrl.go("https://blog.vendor.example");
            new BelsaVia.Network.Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "NewsAll", "", "");
        }

        /// <summary>
        /// The hovered tile's frame (its Rectangle children) turns blue, and back on leaving.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e) {
            setFrameStroke((Panel)sender, "VikingButtonBlueBrush");
        }

        private void Grid_MouseLeave(object sender, MouseEventArgs e) {
            setFrameStroke((Panel)sender, "VikingButtonDefaultBorderBrush");
        }

        private void setFrameStroke(Panel tile, string brushKey) {
            foreach (UIElement child in tile.Children) {
                if (child is System.Windows.Shapes.Rectangle frame) {
                    // TryFindResource returns null for a missing key, which leaves the frame with
                    // no stroke rather than throwing.
                    frame.Stroke = (System.Windows.Media.Brush)TryFindResource(brushKey);
                }
            }
        }
    }
}
