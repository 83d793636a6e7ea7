/*
 * Hosts the full print options frame for field reports and binds the page to the shared
 * Options.opt object. Pressing the options button opens a ReportOptionsDialog of the Field report
 * type over the owning window. A confirmed dialog shows a success message, and any exception from
 * opening it shows an error message.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ControlLib;
using vListReports.reports.common;
using ZenbeRel;

namespace vList.ReportManager
{
  /// <summary>
  /// Interaction logic for Frame_Print_Options_Field.xaml
  /// </summary>
  public partial class Frame_Print_Options_Field : Page
  {
    public Frame_Print_Options_Field()
    {
      InitializeComponent();

      DataContext       = Options.opt;
      // The relative path ties this frame to the location of both XAML files.
      framePrintOptions.Source  = new Uri("../frames/Frame Print Options.xaml", UriKind.Relative);

    }
    //************************************************************************************
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      InitializeButtons();
    }
    //************************************************************************************
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
    }
    //************************************************************************************
    public void localize(string name = "")
    {
    }
    //************************************************************************************
    private void InitializeButtons()
    {
      // Loaded can fire more than once, so the handler is removed before being added to keep a
      // single subscription.
      if (btnOptions != null)
      {
        btnOptions.Click    -= BtnOptions_Click;
        btnOptions.Click    += BtnOptions_Click;
      }
    }
    //************************************************************************************
    private void BtnOptions_Click(object sender, EventArgs e)
    {
      // The button is deselected straight away, so it never stays in a toggled state after a
      // click.
      btnOptions.Selected     = false;
      try
      {
        // Get the Window from this Frame.
        Window parentWindow = Window.GetWindow(this);

        // Owner comes from Window.GetWindow, which is null when the page has no hosting window. In
        // that case the dialog is simply unowned.
        var reportOptionsWindow = new ReportOptionsDialog(PDFCommon.ReportOptions.eReportType.Field)
        {
          Owner = parentWindow
        };
        // Only an explicit true counts as confirmed; false or null from ShowDialog shows nothing.
        if (reportOptionsWindow.ShowDialog() == true)
        {
          // The user has selected the option.
          // Show a message to indicate a Report Option was selected.
          MessageBox.Show("Report options saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }
      catch (Exception ex)
      {
        // Errors from constructing or showing the dialog are caught here and reported by message
        // only.
        MessageBox.Show($"Error opening report options: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
  }
}
