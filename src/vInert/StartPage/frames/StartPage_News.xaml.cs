/*
 * Builds a start-page panel with three news cards and a link to all news, filled from a news
 * service on a background thread. The constructor builds the controls in code. localize then hides
 * the cards, shows a loading text and starts the fetch, and only after that does eventsOn attach
 * the card click handlers. getNews sorts the result and hands it to gotNews on the UI thread,
 * which reveals one card per item, up to three. Clicking a card opens that item's url and records
 * a tracking entry; any failure falls back to the all-news link.
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Controls;
using Zenvizo;
using BelsaVia;
using ZenbeRel;
using BelsaVia.Network;
using System.Net.Http.Headers;
using Wpf = System.Windows.Controls;
using System.Linq;
using CleanAgentAssistant.helpers;
using CleanAgentAssistant;
using xDesignManagerData;
using System.Windows.Threading;
using System.Text.Json;
namespace StartPage.frames
{
    public partial class StartPage_News : Page
    {
        /// <summary>
        /// Written by getNews on the worker thread and read on the UI thread. It is null until the
        /// fetch finishes and an empty list after a failed fetch.
        /// </summary>
        List<NewsResponse> news;

        internal Grid grdNews1;
        internal TextBlock txtTitle1;
        internal TextBlock txtDate1;
        internal TextBlock txtSubject1;
        internal Grid grdNews2;
        internal TextBlock txtTitle2;
        internal TextBlock txtDate2;
        internal TextBlock txtSubject2;
        internal Grid grdNews3;
        internal TextBlock txtTitle3;
        internal TextBlock txtDate3;
        internal TextBlock txtSubject3;
        internal TextBlock txtAllNews;

        public StartPage_News()
        {
            InitializeComponent();
            localize();
            eventsOn();
        }

        private void InitializeComponent()
        {
            StackPanel pnlNews = new StackPanel();
            grdNews1 = newsGrid("grdNews1", out txtTitle1, out txtDate1, out txtSubject1);
            grdNews2 = newsGrid("grdNews2", out txtTitle2, out txtDate2, out txtSubject2);
            grdNews3 = newsGrid("grdNews3", out txtTitle3, out txtDate3, out txtSubject3);
            txtAllNews = new TextBlock { Name = "txtAllNews" };
            txtAllNews.MouseUp += hypNews_MouseUp;
            pnlNews.Children.Add(grdNews1);
            pnlNews.Children.Add(grdNews2);
            pnlNews.Children.Add(grdNews3);
            pnlNews.Children.Add(txtAllNews);
            Content = pnlNews;
        }

        /// <summary>
        /// Each card is a Grid holding a StackPanel with title, date and subject text blocks,
        /// handed back through the out parameters. Hover handlers are attached here; click handlers
        /// are attached later in eventsOn.
        /// </summary>
        private Grid newsGrid(string name, out TextBlock title, out TextBlock date, out TextBlock subject)
        {
            Grid grd = new Grid { Name = name };
            grd.MouseEnter += Grid_MouseEnter;
            grd.MouseLeave += Grid_MouseLeave;
            StackPanel pnl = new StackPanel();
            title = new TextBlock();
            date = new TextBlock();
            subject = new TextBlock();
            pnl.Children.Add(title);
            pnl.Children.Add(date);
            pnl.Children.Add(subject);
            grd.Children.Add(pnl);
            return grd;
        }

        /// <summary>
        /// Returns the parsed date reformatted in the current culture's default format, or an empty
        /// string when the text does not parse, so a bad date blanks the field instead of throwing.
        /// </summary>
        private string getDate(string dateString)
        {
            string d = "";
            try
            {
                d = DateTime.Parse(dateString).ToString();
            }
            catch { }
            return d;
        }
        private void gotNews()
        {
            // Each guard needs one more item than the one before. With two items, cards 1 and 2
            // show and card 3 stays collapsed, as localize left it.
            if (news.Count > 0)
            {
                txtTitle1.Text = news[0].title;
                txtDate1.Text = news[0].date;
                txtSubject1.Text = news[0].description;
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
            // Set in every case, including an empty list, so the loading text is always replaced.
            txtAllNews.Text = res.Str("To see more news click here");
        }
        private void localize()
        {
            // Cards stay hidden until gotNews has an item for them.
            grdNews1.Visibility = grdNews2.Visibility = grdNews3.Visibility = Visibility.Collapsed;
            txtAllNews.Text = res.Str("Loading");
            // The fetch runs on its own thread to keep the page responsive; a failure shows no
            // news.
            Thread t = new Thread(() =>
            {
                getNews();
            });
            t.Start();
        }
        private void getNews()
        {
            try
            {
                List<NewsResponse> apiNews = BelsaVia.Network.News.getNews();
                // Sorting compares the date strings as text, descending, and the first three
                // entries after sorting fill cards 1 to 3.
                news = apiNews.OrderByDescending(o => o.date).ToList();
                // Invoke blocks this worker thread until gotNews has run on the UI thread at
                // ContextIdle priority, since the controls may only be touched there.
                Dispatcher.Invoke(new Action(() => { gotNews(); }), DispatcherPriority.ContextIdle);
            }
            catch
            {
                // On any failure the list becomes empty, so gotNews shows no cards and only
                // replaces the loading text. BeginInvoke queues that without waiting.
                news = new List<NewsResponse>();
                Dispatcher.BeginInvoke(new Action(() => { gotNews(); }));
            }
        }

        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Cards are told apart by the Name given in newsGrid; the list index is the card
                // number minus one.
                string sName = ((Grid)sender).Name;
                if (sName == "grdNews1")
                {
                    BelsaVia.goToUrl.go(news[0].url);
                    new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News1", news[0].url, "", "no");
                }
                else if (sName == "grdNews2")
                {
                    BelsaVia.goToUrl.go(news[1].url);
                    new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News2", news[1].url, "", "no");
                }
                else if (sName == "grdNews3")
                {
                    BelsaVia.goToUrl.go(news[2].url);
                    new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "News3", news[2].url, "", "no");
                }
            }
            catch
            {
                // Any exception, such as an item missing from news, sends the user to the all-news
                // page instead.
                hypNews_MouseUp(null, null);
            }
        }

        private void Btn_Click (object sender, EventArgs e)
        {
            string path = (string)((Grid)sender).ToolTip;
            fileManager.openProject(true, path);
        }
        #region events

        private void eventsOn()
        {
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            grdNews1.MouseUp += GrdNews_MouseUp;
            grdNews2.MouseUp += GrdNews_MouseUp;
            grdNews3.MouseUp += GrdNews_MouseUp;
        }

        private static void BtnOpen_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.openProject(true, null);
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            Page_Loaded(null, null);
        }

        private static void BtnNew_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.newProject(false);
        }

        #endregion

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void hypNews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            BelsaVia.goToUrl.go("https://blog.example");
            new Tracking("StartPage", DalsaVia.appInfo.isDesktop ? "D" : "R", "NewsAll", "", "", "no");
        }

        /// <summary>
        /// The border rectangles of the hovered grid take the highlight brush, and the default
        /// border brush again when the mouse leaves.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e) => setBorder(sender, "VikingButtonBlueBrush");

        private void Grid_MouseLeave(object sender, MouseEventArgs e) => setBorder(sender, "VikingButtonDefaultBorderBrush");

        private void setBorder(object sender, string brushKey)
        {
            // Only direct Rectangle children of the panel are restroked. TryFindResource yields
            // null for a missing key, which leaves the stroke empty.
            foreach (System.Windows.Shapes.Rectangle rectangle in ((System.Windows.Controls.Panel)sender).Children.OfType<System.Windows.Shapes.Rectangle>())
            {
                rectangle.Stroke = (System.Windows.Media.Brush)TryFindResource(brushKey);
            }
        }
    }
}
