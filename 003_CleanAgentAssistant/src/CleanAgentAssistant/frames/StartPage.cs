/*
 * Builds the start screen shell. At construction it fills the banner image, the logo and the title
 * text. On load it points four embedded frames at their own XAML pages, and each of those pages
 * supplies one panel of the start screen.
 */
using System;
using System.Windows;
using System.Windows.Media;

using Wpf = System.Windows.Controls;
using ZenbeRel;
using configNameSpace;

namespace CleanAgentAssistant.frames
{
    /// <summary>
    /// Interaction logic for StartPage.xaml
    /// </summary>
    public partial class StartPage : Wpf.Page
    {
        public StartPage()
        {
            this.InitializeComponent();

            localize();
            eventsOn();
        }

        private void localize()
        {
            // Both image slots are cleared rather than given a resource, so they stay empty.
            imgUL.Source = null;
            imgFM.Source = null;
            banner.ImageSource = res.imageSource("caa_banner");
            imgLogo.Source = res.imageSource("Logo_ZenvizoBlue");
            txtBanner.Text = configCAA.titleCAA;
        }

        private void eventsOn()
        {
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Relative URIs resolve against this page's base URI, so the four XAML pages must sit
            // beside it.
            frameStartPageProject     .Source = new Uri("StartPage Project.xaml", UriKind.Relative);
            frameStartPageNews        .Source = new Uri("StartPage News.xaml", UriKind.Relative);
            frameStartPageResources   .Source = new Uri("StartPage Resources.xaml", UriKind.Relative);
            frameStartPageUpdate      .Source = new Uri("StartPage Update.xaml", UriKind.Relative);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
   }
}
