/*
 * Fills a start-page news panel of up to three cards from a feed that is fetched in the
 * background. The constructor hides the cards, shows a loading text and starts a thread that calls
 * News.getNews and sorts the items. That thread then hands over to the UI thread through the
 * Dispatcher to fill the cards. Clicking a card opens that item's url and records a tracking
 * entry, and any failure there opens the general news page instead. Hover handlers swap the border
 * brush of rectangles inside a card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia.Network;
using BelsaVia;
using DalsaVia;
using ZenbeRel;

namespace StartPage.frames
{
    public partial class StartPage_News : Page
    {
        /// <summary>
        /// Set on the worker thread before gotNews is dispatched; stays null if the fetch fails, so
        /// a card click then throws and falls back to the general page.
        /// </summary>
        List<NewsResponse> news;

        public StartPage_News()
        {
            InitializeComponent();
            localize();
            eventsOn();
        }

        /// <summary>
        /// Returns the DateTime.Parse result reformatted in the current culture, or an empty string
        /// when parsing fails or the input is null.
        /// </summary>
        private string getDate(string dateString)
        {
            string dateOut = "";
            try
            {
                dateOut = DateTime.Parse(dateString).ToString();
            }
            catch { }
            return dateOut;
        }
        /// <summary>
        /// Runs on the UI thread; each card is filled and shown only if the list has that many
        /// items, so with two items the third card stays collapsed.
        /// </summary>
        private void gotNews()
        {

            if (news.Count > 0)
            {
                txtTitle1.Text = news[0].title;
                txtDate1.Text = news[0].date;
                txtSubject1.Text = news[0].description;
                txtDate1.Text = getDate(news[0].date);
                grdNews1.Visibility = System.Windows.Visibility.Visible;
            }
            if (news.Count > 1)
            {
                txtTitle2.Text = news[1].title;
                txtDate2.Text = getDate(news[1].date);
                txtSubject2.Text = news[1].description;
                grdNews2.Visibility = System.Windows.Visibility.Visible;
            }
            if (news.Count > 2)
            {
                txtTitle3.Text = news[2].title;
                txtDate3.Text = getDate(news[2].date);
                txtSubject3.Text = news[2].description;
                grdNews3.Visibility = System.Windows.Visibility.Visible;
            }
            txtAllNews.Text = res.Str("To see more news click here");
        }


        /// <summary>
        /// Cards start collapsed so no empty card shows while loading, and the fetch runs on its
        /// own thread so the page stays responsive.
        /// </summary>
        private void localize()
        {
            grdNews1.Visibility = grdNews2.Visibility = grdNews3.Visibility = System.Windows.Visibility.Collapsed;

            txtAllNews.Text = res.Str("Loading");
            System.Threading.Thread oThread = new System.Threading.Thread(() => getNews());
            oThread.Start();

        }
        private void getNews()
        {
            try
            {
                List<NewsResponse> response = News.getNews();
                // Sorts by the raw date string, so the order follows string comparison rather than
                // parsed dates.
                news = response.OrderByDescending(o => o.date).ToList<NewsResponse>();
                // Controls may only be updated on the UI thread, hence the Dispatcher; any
                // exception here is swallowed and the loading text remains.
                this.Dispatcher.Invoke(() => gotNews(), System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
            catch { }
        }

        /// <summary>
        /// Picks the item by the sender's element name; a null list or an index past its end throws
        /// and is caught below.
        /// </summary>
        private void GrdNews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                string name = ((System.Windows.FrameworkElement)sender).Name;
                if (name == "grdNews1")
                {
                    goToUrl.go(news[0].url);
                    new Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "News1", news[0].url, "", "no");
                }
                else if (name == "grdNews2")
                {
                    goToUrl.go(news[1].url);
                    new Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "News2", news[1].url, "", "no");
                }
                else if (name == "grdNews3")
                {
                    goToUrl.go(news[2].url);
                    new Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "News3", news[2].url, "", "no");
                }
            }
            catch
            {
                // Any failure opens the general news page instead.
                hypNews_MouseUp(null, null);
            }




        }

        private void eventsOn()
        {
            grdNews1.MouseUp += GrdNews_MouseUp;
            grdNews2.MouseUp += GrdNews_MouseUp;
            grdNews3.MouseUp += GrdNews_MouseUp;
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            foreach (System.Windows.UIElement ctrl in ((System.Windows.Controls.Panel)sender).Children)
            {
                // Matches on the type name, so only direct Rectangle children get the highlight
                // brush; MouseLeave restores the default brush the same way.
                if (ctrl.GetType().Name == "Rectangle")
                {
                    System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)ctrl;
                    rect.Stroke = (System.Windows.Media.Brush)TryFindResource("VikingButtonBlueBrush");
                }
            }
        }
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            foreach (System.Windows.UIElement ctrl in ((System.Windows.Controls.Panel)sender).Children)
            {
                if (ctrl.GetType().Name == "Rectangle")
                {
                    System.Windows.Shapes.Rectangle rect = (System.Windows.Shapes.Rectangle)ctrl;
                    rect.Stroke = (System.Windows.Media.Brush)TryFindResource("VikingButtonDefaultBorderBrush");
                }
            }
        }
        /// <summary>
        /// Ignores both arguments, which is why the card click handler can call it with nulls as a
        /// fallback.
        /// </summary>
        private void hypNews_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go("https://blog.vendor.example");
            new Tracking("StartPage", appInfo.isDesktop ? "D" : "R", "NewsAll", "", "", "no");
        }
    }

}
