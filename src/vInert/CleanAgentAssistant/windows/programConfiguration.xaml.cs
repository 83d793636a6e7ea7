/*
 * Window that hosts the three configuration tabs. It sets its icon, localized title and tab
 * headers, then loads each tab page into its frame by relative URI. On close it clears
 * MenuBar.programConfigurationWindow, so the menu creates a fresh window next time.
 */
using CleanAgentAssistant.helpers;
using System;
using System.Windows;

namespace CleanAgentAssistant.windows
{
    /// <summary>
    /// Interaction logic for ProgramConfiguration.xaml
    /// </summary>
    public partial class ProgramConfiguration : Window
    {
        public ProgramConfiguration()
        {
            InitializeComponent();

            // Window Icon
            this.Icon = ZenbeRel.res.imageSourceIcon("vInert_icon");

            localize();

            //// Tabs
            this.frameConfigProgram.Source = new Uri("tabs/Page1 Program.xaml", UriKind.Relative);
            this.frameConfigNew.Source = new Uri("tabs/Page2 New Projects.xaml", UriKind.Relative);
            this.frameConfigDecimal.Source = new Uri("tabs/Page3 DecimalPoint.xaml", UriKind.Relative);

            //// UI Events
            Closed += ProgramConfiguration_Closed;
        }
        private void ProgramConfiguration_Closed(object sender, EventArgs e)
        {
            // Without this reset, MenuBar would keep restoring and focusing a closed window
            // instead of opening a new one.
            MenuBar.programConfigurationWindow = null;
        }



        #region Events

        //// Window Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        #endregion

        public void localize()
        {
            // The title and tab headers are looked up in the resources by their English text.
            Title = ZenbeRel.res.Str("Program configuration");
            tabConfigProgram.Header = ZenbeRel.res.Str("Program");
            tabConfigNew.Header = ZenbeRel.res.Str("New Projects");
            tabConfigDecimal.Header = ZenbeRel.res.Str("Decimal point resoultion");
        }
    }
}
