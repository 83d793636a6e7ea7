/*
 * Configuration window with three tab pages loaded into frames from relative page URIs, plus a
 * fourth tab that is hidden. A static isClosed flag is false while an instance is open and becomes
 * true when it closes. localize sets the title and tab headers, then passes the call on to each
 * page whose content has already loaded.
 */
using ControlLib;
using vCalc;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using vCalc.Properties;
using ZenbeRel;

namespace vCalc.configuration
{
    /// <summary>
    /// Interaction logic for ProgramConfiguration.xaml
    /// </summary>
    public partial class ProgramConfiguration : Window
    {
       

        public ProgramConfiguration()
        {
            
            // Set before anything else, so the flag reads open from construction onward.
            isClosed = false;
            InitializeComponent();
            this.Icon = res.imageSourceIcon("vCalc_icon");
            localize();

  
            frameConfigProgram.Source = new Uri("tabs/Page1 Program.xaml", UriKind.Relative);
            framePreferences.Source = new Uri("tabs/Page0 Preferences.xaml", UriKind.Relative);
            frameNew.Source = new Uri("tabs/Page2 New.xaml", UriKind.Relative);
            this.Closed += ProgramConfiguration_Closed;

        }



        void ProgramConfiguration_Closed(object sender, EventArgs e)
        {
            isClosed = true;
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
            Title = res.Str("Program configuration");

            tabConfigProgram.Header = res.Str("Program");
            tabPreferences.Header = res.Str("Preferences");
            tabNew.Header = res.Str("New Project");
            // Hidden, not Collapsed, so the tab header keeps its layout space.
            tabConfigDecimal.Visibility = System.Windows.Visibility.Hidden;

            (frameConfigProgram.Content as Page1_Program)?.localize();
            (framePreferences.Content as Page0_Preferences)?.localize();
            (frameNew.Content as Page2_New)?.localize();

   

        }

        /// <summary>
        /// Starts true, so reads made before any instance is created report it as closed.
        /// </summary>
        public static bool isClosed = true;
    }
}
