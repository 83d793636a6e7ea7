/*
 * Program configuration window hosting three tabbed pages loaded by relative URI. A static flag
 * tracks whether an instance is open. localize updates the window texts and then any page that has
 * already loaded.
 */
using System.Windows;
using BelsaVia;
using ZenbeRel;
using Window = System.Windows.Window;
using System;
using System.ComponentModel;
using System.Windows.Media.Effects;
using System.Windows.Controls;
namespace vCalc.configuration
{
    /// <summary>
    /// Interaction logic for ProgramConfiguration.xaml
    /// </summary>
    public partial class ProgramConfiguration : Window
    {
    /// <summary>
    /// Static, so it is shared by all instances. It is false from construction until Closed fires.
    /// </summary>
    public static bool isClosed = true;
      public ProgramConfiguration()
      {
        isClosed = false;
        InitializeComponent();
        Icon = res.imageSourceIcon("vCalc_icon");
        // localize runs before the frames get a source, so its page calls find no content yet.
        // Pages such as Page0_Preferences localize themselves when they load.
        localize();
        frameConfigProgram.Source = new Uri("tabs/Page1 Program.xaml", UriKind.Relative);
        framePreferences.Source =   new Uri("tabs/Page0 Preferences.xaml", UriKind.Relative);
        frameNew.Source =           new Uri("tabs/Page2 New.xaml", UriKind.Relative);
        Closed += ProgramConfiguration_Closed;
      }

    private void ProgramConfiguration_Closed(object sender, EventArgs e)
    {
      isClosed = true;
    }
#region Miscellaneous events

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

      // level1 - tabItems
      tabConfigProgram.Header = res.Str("Program");
      tabPreferences.Header = res.Str("Preferences");
      tabNew.Header = res.Str("New Project");
      // The decimal tab stays hidden whatever the language.
      tabConfigDecimal.Visibility = Visibility.Collapsed;

      // localize level 2 tab frames
      (frameConfigProgram.Content as Page1_Program)?.localize();
      (framePreferences.Content as Page0_Preferences)?.localize();
      (frameNew.Content as Page2_New)?.localize();
    }
  }
}
