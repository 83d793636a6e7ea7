/*
 * Hosts the "frame stops" page inside a frame named frameMessages. The relative source is set
 * after InitializeComponent creates the frame. The Loaded and Unloaded handlers are empty, so the
 * page itself keeps no state.
 */
using Autodesk.Revit.DB.Electrical;
using System;
using System.Windows;
using System.Windows.Controls;

using FenmeRia;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab10 stop elements.xaml
    /// </summary>
    public partial class Tab10_Stop_Elements:Page
    {

        public Tab10_Stop_Elements()
        {
            InitializeComponent();
            frameMessages.Source = new Uri("./frames/frame stops.xaml", UriKind.Relative);
        }
        
        

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
