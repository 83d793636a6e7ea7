/*
 * Builds the start page shell. The constructor sets the banner image, the logo and the banner text
 * from the resource helper and from the title in config_vList. The Loaded handler then fills four
 * child frames by pointing each at a relative page URI, so the sub-pages are created only once
 * this page has loaded.
 */
using System;
using System.Windows;
using System.Windows.Media;
using BelsaVia;
using ZenbeRel;
using System.Windows.Controls;
using configNameSpace;

namespace vListProgramConfiguration.frames
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage : Page

    {
        public StartPage()
        {
            InitializeComponent();
            localize();
            eventsOn();
        }
        private void localize()
        {
            banner.ImageSource = res.imageSource("jaltator_banner");
            imgLogo.Source = res.imageSource("Logo_ZenvizoBlue");
            txtBanner.Text = config_vList.title;
        }
        private void eventsOn()
        {

        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting Source makes each frame navigate to that page by itself, and the relative
            // URIs resolve against this page's location.
            frameStartPageProject.Source = new Uri("StartPage Project.xaml", UriKind.Relative);

            frameStartPageNews.Source = new Uri("StartPage News.xaml", UriKind.Relative);
            frameStartPageResources.Source = new Uri("StartPage Resources.xaml", UriKind.Relative);
            frameStartPageUpdate.Source = new Uri("StartPage Update.xaml", UriKind.Relative);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
