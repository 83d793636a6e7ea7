/*
 * Hosts the program configuration window: it sets the icon and localized title and tab headers,
 * and loads three tab pages into their frames by relative URI. When the window closes, it clears
 * MenuBar.programConfigurationWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using ZenbeRel;
using BelsaVia;

using CleanAgentAssistant.configNameSpace;
using CleanAgentAssistant.helpers;
using SystemConfiguration;

using static CleanAgentAssistant.windows.OrderTab;
using xDesignManagerData;
using static CleanAgentAssistant.windows.MainWindow;

using ConvertMetricImperialCAA;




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
            this.Icon = res.imageSourceIcon("vInert_icon");
            // Only the window title and tab headers are localized here. Each page loaded into a
            // frame sets its own texts in its Loaded handler.
            localize();
            frameConfigProgram.Source = new Uri("tabs/Page1 Program.xaml", UriKind.Relative);
            frameConfigNew.Source = new Uri("tabs/Page2 New Projects.xaml", UriKind.Relative);
            frameConfigDecimal.Source = new Uri("tabs/Page3 DecimalPoint.xaml", UriKind.Relative);

            this.Closed += ProgramConfiguration_Closed;
        }

        private void ProgramConfiguration_Closed(object sender, EventArgs e)
        {
            // Resets the static reference so that MenuBar no longer points at this closed window.
            MenuBar.programConfigurationWindow = null;
        }

        #region Event handlers

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {


        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {

        }

        #endregion

        public void localize()
        {
            Title = res.Str("Program configuration");
            tabConfigProgram.Header = res.Str("Program");
            tabConfigNew.Header = res.Str("New Projects");
            tabConfigDecimal.Header = res.Str("Decimal point resoultion");

        }
    }
}
