/*
 * Opens the program settings window: it sets the icon, translates the title and tab headers
 * through res.Str, and loads a separate page into each of four frames by relative XAML path. When
 * the window closes, it clears DalsaVia.appInfo.programConfigurationWindow, so that shared
 * reference no longer points at a closed window.
 */
using System;
using System.Windows;
using ZenbeRel;

namespace vListProgramConfiguration
{
    /// <summary>
    /// Interaction logic for ProgramConfiguration.xaml
    /// </summary>
    public partial class ProgramConfiguration : Window
    {
        public ProgramConfiguration()
        {
            InitializeComponent();
            this.Icon = ZenbeRel.res.imageSourceIcon("viking1");
            localize();
            //defaults
            this.frameDefaults.Source = new Uri("tabs/Page0 Defaults.xaml", UriKind.Relative);
            // The page numbers do not follow the frame order: the Revit frame gets the Page3 file
            // and the New Project frame gets the Page2 file.
            this.frameConfigProgram.Source = new Uri("tabs/Page1 Program.xaml", UriKind.Relative);
            this.frameRevit.Source = new Uri("tabs/Page3 Revit.xaml", UriKind.Relative);
            this.frameNew.Source = new Uri("tabs/Page2 New.xaml", UriKind.Relative);
            Closed += ProgramConfiguration_Closed;
        }

        private void ProgramConfiguration_Closed(object sender, EventArgs e)
        {
            DalsaVia.appInfo.programConfigurationWindow = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
        public void localize()
        {
            this.Title = res.Str("Program configuration");
            this.tabDefaults.Header = res.Str("Defaults");
            this.tabConfigProgram.Header = res.Str("Program");
            this.tabRevit.Header = res.Str("Revit");
            this.tabNew.Header = res.Str("New Project");
        }
     }
}
