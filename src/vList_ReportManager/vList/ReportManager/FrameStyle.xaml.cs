/*
 * Shows a title and a cancel button inside a frame. The title comes from the frame's source URI,
 * and cancel is broadcast through a static event to whichever windows subscribe.
 */
namespace vList.ReportManager {

    using System.Windows;
    using System.Windows.Controls;
    using System;

    public partial class FrameStyle: Page {
        //---------------------------------------------------------------------------------------------
        public delegate void eventDeligate(string action);
        /// <summary>
        /// Static, so every subscriber hears a cancel from any FrameStyle page.
        /// </summary>
        public static event eventDeligate? frameEvent;
        //---------------------------------------------------------------------------------------------
        public FrameStyle() {
            InitializeComponent();
        }
        //---------------------------------------------------------------------------------------------
        void Page_Loaded(object sender, RoutedEventArgs e) {
            // Example: a source of '../frames/FrameStyle.xaml?Field%20Reports' becomes '...?Field
            // Reports' and splits into two parts, so the title is 'Field Reports'. With no '?',
            // the label keeps its markup text. NavigationService is assumed set, which requires
            // the page to be hosted in a frame.
            string[] sourceParts = this.NavigationService!.CurrentSource.ToString().Replace("%20", " ").Split(new char[] { '?' });
            if (sourceParts.Length > 1) { lblTitle.Text = sourceParts[1]; }
        }
        //---------------------------------------------------------------------------------------------
        private void btnCancel_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (frameEvent != null) { frameEvent("close"); }
        }
        //---------------------------------------------------------------------------------------------
    }
}
