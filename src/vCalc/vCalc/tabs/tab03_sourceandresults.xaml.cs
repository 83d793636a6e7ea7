/*
 * Page that points two frames at fixed relative XAML paths, one for source and one for results.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab03 sourceandresults.xaml
    /// </summary>
    public partial class tab03_SourceAndResults : Page
    {
        /// <summary>
        /// Created once and shared by every instance; each new page reuses them.
        /// </summary>
        private static Uri frameSource_;
        private static Uri frameResults_;

        public tab03_SourceAndResults()
        {
            InitializeComponent();

            if (frameSource_ == null)
            { frameSource_ = new Uri("../frames/frame03 Source.xaml", UriKind.Relative); }
            frameSource.Source = frameSource_;

            if (frameResults_ == null)
            { frameResults_ = new Uri("../frames/frame09 Results.xaml", UriKind.Relative); }
            frameResults.Source = frameResults_;
        }
    }
}
