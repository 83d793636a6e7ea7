/*
 * Hosts the stock-list docked page. When the page loads, its frame is pointed at the create-lines
 * view through a relative URI.
 */
using System;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace vListDockedPannels
{
    public partial class Panel_Stocklist : Page
    {
        public Panel_Stocklist(object pipeLine)        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            frameCreateLines.Source = new Uri("../../frames/frame createLines.xaml", UriKind.Relative);
        }
    }
}
