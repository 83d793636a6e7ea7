/*
 * Builds a start page that shows a banner image, a logo and a title, then, once loaded, points
 * four frames at relative XAML pages for project, news, resources and update.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace CleanAgentAssistant.frames {
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage : Page {
        public StartPage() {
            // Must run before localize, since it creates the named elements such as banner and
            // imgLogo that localize writes to.
            InitializeComponent();
            localize();
            eventsOn();
        }
        private void localize() {
            banner.ImageSource = ZenbeRel.res.imageSource("ha_banner");
            imgLogo.Source = ZenbeRel.res.imageSource("Logo_VikingBlue");
            txtBanner.Text = configNameSpace.configHA.title;
        }
        private void eventsOn() {
        }
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            // Runs on every Loaded event, so the four frames are pointed at their pages again each
            // time this page is shown.
            frameStartPageProject.Source = new Uri("StartPage Project.xaml", UriKind.Relative);
            frameStartPageNews.Source = new Uri("StartPage News.xaml", UriKind.Relative);
            frameStartPageResources.Source = new Uri("StartPage Resources.xaml", UriKind.Relative);
            frameStartPageUpdate.Source = new Uri("StartPage Update.xaml", UriKind.Relative);
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
        }
    }
}
