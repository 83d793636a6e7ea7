using ZenbeRel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DalsaVia;

namespace CleanAgentAssistant.frames
{
    public partial class StartPage : Page
    {

        #region Constructors
        /// <summary>
        /// The page itself is static; its child pages are loaded on Loaded.
        /// </summary>
        public StartPage()
        {
            InitializeComponent();
            localize();
            eventsOn();
        }
        #endregion

        #region Methods
        void localize()
        {
            // The two footer images are cleared, so they stay empty.
            imgUL.Source = null;
            imgFM.Source=null;
            banner.ImageSource = res.imageSource("caa_banner");
            imgLogo.Source = res.imageSource("Logo_VikingBlue");
            // The banner uses the same title that the recent-files key is built from.
            txtBanner.Text = configNameSpace.configCAA.titleCAA;
        }

        void eventsOn()
        {
        }

        /// <summary>
        /// Each frame gets a fresh page on every Loaded event, so the child pages load again
        /// whenever this page is loaded. The news and update pages build themselves in code, with
        /// no XAML to be found by a Uri.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            frameStartPageProject.Source = new Uri("StartPage Project.xaml", UriKind.Relative);
            frameStartPageNews.Content = new global::StartPage.frames.StartPage_News();
            frameStartPageResources.Source = new Uri("StartPage Resources.xaml", UriKind.Relative);
            frameStartPageUpdate.Content = new global::StartPage.frames.StartPage_Update();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }


        #endregion
    }
}
