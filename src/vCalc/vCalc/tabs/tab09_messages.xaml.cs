/*
 * Hosts the "frame messages" page inside its frameMessages frame. The frame's relative source is
 * set right after InitializeComponent, since the frame exists only after that call. The Loaded and
 * Unloaded handlers do nothing.
 */
using Autodesk.Revit.DB.Electrical;
using System;
using System.Windows;
using System.Windows.Controls;

using FenmeRia;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab09 messages.xaml
    /// </summary>
    public partial class Tab09_Messages : Page
    {

        public Tab09_Messages()
        {
            InitializeComponent();
            frameMessages.Source = new Uri("./frames/frame messages.xaml", UriKind.Relative);
        }
        

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
