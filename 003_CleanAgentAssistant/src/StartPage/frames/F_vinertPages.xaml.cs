/*
 * Shows up to three news items on the start page. The constructor collapses the three news slots,
 * shows a loading text, and starts a thread that fetches the news. The news is sorted and then
 * handed back to the UI thread, where each slot that has an item is filled and shown. If the fetch
 * fails, an empty list is used, so the page just drops the loading text. Clicking a slot opens its
 * link and records which slot was clicked. Any failure during the click falls back to the general
 * news page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using BelsaVia;
using BelsaVia.Network;
using BelsaVia.xMath.Unit;
using ZenbeRel;
using static BelsaVia.log;
using BelsaVia.xMath;
using System;

namespace StartPage.frames
{
    public partial class StartPage_News : Page
    {
        /// <summary>
        /// Stays null until getNews assigns it; it is written on the worker thread and read on the
        /// UI thread only after the dispatcher call.
        /// </summary>
        private List<NewsResponse> news;

        public StartPage_News()
        {
            InitializeComponent();
            localize();
            eventsOn();
        }
        /// <summary>
        /// Returns an empty string when parsing fails. Both parsing and formatting use the current
        /// culture, so "n/a" gives "" and a valid date is redisplayed in local format.
        /// </summary>
        private string getDate(string dateString)
        {
            string s = "";
            try
            {
                s = System.DateTime.Parse(dateString).ToString();
            }
            catch { }
            return s;
        }
        private void gotNews()
        {
            // Each slot needs that many items; with two items, slots one and two show and slot
            // three stays collapsed from localize.
            if (news.Count > 0)
            {
                txtTitle1.Text = news[0].title;
                txtDate1.Text = news[0].date;
                txtSubject1.Text = news[0].description;
                // This overwrites the raw date set just above with the parsed form, or with "" if
                // parsing fails.
                txtDate1.Text = getDate(news[0].date);
                grdNews1.Visibility = Visibility.Visible;
            }
            if (news.Count > 1)
            {
                txtTitle2.Text = news[1].title;
                txtDate2.Text = getDate(news[1].date);
                txtSubject2.Text = news[1].description;
                grdNews2.Visibility = Visibility.Visible;
            }
            if (news.Count > 2)
            {
                txtTitle3.Text = news[2].title;
                txtDate3.Text = getDate(news[2].date);
                txtSubject3.Text = news[2].description;
                grdNews3.Visibility = Visibility.Visible;
            }
            // Replaces the loading text whatever the count, including when the list is empty.
            txtAllNews.Text = ZenbeRel.res.Str("To see more news click here");
        }
        private void localize()
        {
            // Starts with every slot collapsed so that slots without an item never appear.
            grdNews1.Visibility = grdNews2.Visibility = grdNews3.Visibility = Visibility.Collapsed;
            txtAllNews.Text = ZenbeRel.res.Str("Loading");
            // Fetching on a separate thread keeps the network call off the UI thread.
            Thread th = new Thread(new ThreadStart(() =>
            {
                getNews();
            }));
            th.Start();
        }
        private void getNews()
        {
            try
            {
                List<NewsResponse> nl = BelsaVia.Network.News.getNews();
                // Sorts on the raw date string rather than a parsed date, so the order is textual.
                news = nl.OrderByDescending(o => o.date).ToList();
                // Because this action is going to run in a different thread.
                Dispatcher.Invoke(new System.Action(() =>
                {
                    gotNews();
                }),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch
            {
                // Any exception, including a null result from the fetch, leaves an empty list so
                // gotNews still runs and clears the loading text.
                news = new List<NewsResponse>();
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    gotNews();
                }));
            }
        }
        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The slot is chosen by element name, and the slot number picks the list index.
                string gridName = ((FrameworkElement)sender).Name;
                if (gridName == "grdNews1")
                {
                    BelsaVia.goToUrl.go(news[0].url);
                    new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News1", news[0].url);
                }
                else if (gridName == "grdNews2")
                {
                    BelsaVia.goToUrl.go(news[1].url);
                    new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News2", news[1].url);
                }
                else if (gridName == "grdNews3")
                {
                    BelsaVia.goToUrl.go(news[2].url);
                    new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News3", news[2].url);
                }
            }
            catch
            {
                // If news is still null or the index is missing, the general news page opens
                // instead.
                hypNews_MouseUp(null, null);
            }
        }
        private void Btn_Click(object sender, System.EventArgs e)
        {
            // The clicked element's tooltip text is passed to openProject along with a request to
            // pick.
            string s = (string)((FrameworkElement)sender).ToolTip;
            CleanAgentAssistant.helpers.fileManager.openProject(pick: true, s);
        }
        private void eventsOn()
        {
            // Any project change reruns Page_Loaded.
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            grdNews1.MouseUp += GrdNews_MouseUp;
            grdNews2.MouseUp += GrdNews_MouseUp;
            grdNews3.MouseUp += GrdNews_MouseUp;
        }
        private static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Passes null instead of a tooltip value, asking openProject to let the user pick.
            CleanAgentAssistant.helpers.fileManager.openProject(pick: true, null);
        }
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            Page_Loaded(null, null);
        }
        private static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Creates a new project without asking for a pick.
            CleanAgentAssistant.helpers.fileManager.newProject(pick: false);
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Same hover styling as the start page: rectangles directly inside the panel get the blue
        /// stroke.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            foreach (UIElement UIE in ((Panel)sender).Children)
            {
                if (UIE.GetType().Name == "Rectangle")
                {
                    Rectangle RN = (Rectangle)UIE;
                    Brush b = (Brush)TryFindResource("VikingButtonBlueBrush");
                    RN.Stroke = b;
                }
            }
        }
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            foreach (UIElement UIE in ((Panel)sender).Children)
            {
                if (UIE.GetType().Name == "Rectangle")
                {
                    Rectangle RN = (Rectangle)UIE;
                    Brush b = (Brush)TryFindResource("VikingButtonDefaultBorderBrush");
                    RN.Stroke = b;
                }
            }
        }
        /// <summary>
        /// Used both as a link handler and as the fallback for failed slot clicks, so it never
        /// reads its arguments.
        /// </summary>
        private void hypNews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://blog.example");
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "NewsAll");
        }
    }
}
