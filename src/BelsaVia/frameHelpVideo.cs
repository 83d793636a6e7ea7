/*
 * A page showing one help video entry. Initialize sets the play image, looks up a video by project
 * key and message id, puts its title in the label and tooltips and stores its link, or collapses
 * the page when no video is found. Clicking the grid opens the stored link through goToUrl.
 */
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;

namespace BelsaVia
{
    public partial class frameHelpVideo : Page
    {
        public string url { get; set; } = "";
        public frameHelpVideo()
        {
            InitializeComponent();
        }
        public void Initialize(KeyValuePair<string, long> m)
        {
            localize();
            var video = HelpVideos.getVideo(m.Key, m.Value);
            if (video == null)
            {
                Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                lblMessage.Text = video.title;
                lblMessage.ToolTip = video.title;
                imgShowURL.ToolTip = video.title;
                url = video.video;
            }
            eventsOn();
            return;
        }

        private void eventsOn()
        {
            // Removing before adding keeps a single subscription however often Initialize runs;
            // removing a handler that is not attached does nothing.
            eventsOff();
            res.localizationEvent += localize;
        }
        private void eventsOff()
        {
            res.localizationEvent -= localize;
        }
        public void localize(string name = "")
        {
            imgShowURL.Source = res.imageSource("play_video");
        }
        private void Grd_MouseUp(object sender, MouseButtonEventArgs e)
        {
            goToUrl.go(url);
        }
    }
}
