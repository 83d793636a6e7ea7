/*
 * Fills the start page's banner, logo and title at construction. On each Loaded event it points
 * four hosted frames at their own XAML pages for project, news, resources and update, so this page
 * is a shell and its content lives in those child pages.
 */
using System;
using System.Windows;
using System.Windows.Controls;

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
        void localize()
        {
            banner.ImageSource = ZenbeRel.res.imageSource("jaltator_banner");
            imgLogo.Source = ZenbeRel.res.imageSource("Logo_VikingBlue");
            txtBanner.Text = configNameSpace.config_vList.title;
        }

        void eventsOn()
        {
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // These are relative names that contain spaces, and each must match its child page's
            // XAML resource name exactly.
            frameStartPageProject.Source = new System.Uri("StartPage Project.xaml", UriKind.Relative);
            frameStartPageNews.Source = new System.Uri("StartPage News.xaml", UriKind.Relative);
            frameStartPageResources.Source = new System.Uri("StartPage Resources.xaml", UriKind.Relative);
            frameStartPageUpdate.Source = new System.Uri("StartPage Update.xaml", UriKind.Relative);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

    }
}
