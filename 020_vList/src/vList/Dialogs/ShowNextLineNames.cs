/*
 * Hosts the line-names frame page in a window and clears JALTATOR.Testing.ShowNextLine.w when the
 * window unloads.
 */
#nullable disable
using System;
using System.Windows;


namespace vList.Dialogs {
    public partial class ShowNextLineNames : System.Windows.Window {

        public ShowNextLineNames() {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            // The frame loads its page by a URI relative to this window's location.
            this.frameCreateLines.Source = new Uri(@"../../tabs/frames/frame lineNames.xaml", UriKind.Relative);
        }
        private void Window_Unloaded(object sender, RoutedEventArgs e) {
            JALTATOR.Testing.ShowNextLine.w = null;
        }
    }
}
