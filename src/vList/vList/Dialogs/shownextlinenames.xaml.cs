/*
 * Shows the line-names frame page in its own window and, when the window unloads, sets
 * ShowNextLine.w to null.
 */
using RevitCmdNameSpace;
using System;
using System.Windows;
using System.Windows.Controls;
using JALTATOR.Testing;

namespace vList.Dialogs
{
    // Interaction logic for showNextLineNames.xaml
    public partial class ShowNextLineNames : Window
    {
        public ShowNextLineNames()
        {
            this.InitializeComponent();
            this.Icon = ZenbeRel.res.imageSourceIcon("viking1");
            // The relative URI resolves against this window's XAML location, so moving either file
            // changes which page the frame finds.
            frameCreateLines.Source = new Uri(@"../../tabs/frames/frame lineNames.xaml", UriKind.Relative);
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clear reference to the window being shown.
            ShowNextLine.w = null;
        }
    }
}
