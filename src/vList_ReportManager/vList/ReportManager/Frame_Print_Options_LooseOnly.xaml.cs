/*
 * Hosts the minimal print options frame for loose-only reports and binds the page to the shared
 * Options.opt object. Its options button opens a ReportOptionsDialog of the LooseOnly report type,
 * owned by the surrounding window. A confirmed dialog, or any exception raised while opening it,
 * is reported in a message box.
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
  /// Interaction logic for Frame_Print_Options_LooseOnly.xaml
  /// </summary>
  public partial class Frame_Print_Options_LooseOnly : Page
  {
    public Frame_Print_Options_LooseOnly()
    {
      InitializeComponent();

      DataContext                   = Options.opt;
      // The path is relative, so it depends on where this page and the frame file sit in the
      // project.
      framePrintOptions.Source      = new Uri("../frames/Frame Print Options Minimal.xaml", UriKind.Relative);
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
    public void localize()
    {
    }
    //************************************************************************************
    private void InitializeButtons()
    {
      // The null check guards against the button being absent. Removing before adding keeps
      // repeated Loaded events from attaching the click handler more than once.
      if (btnOptions != null)
      {
        btnOptions.Click    -= BtnOptions_Click;
        btnOptions.Click    += BtnOptions_Click;
      }
    }
    //************************************************************************************
    private void BtnOptions_Click(object sender, EventArgs e)
    {
      // Clears the button's selected state at once, so it acts as a push button rather than
      // staying toggled.
      btnOptions.Selected     = false;
      try
      {
        // Get the Window from this Frame.
        Window parentWindow = Window.GetWindow(this);

        // GetWindow yields null when the page is not inside a window, and the dialog then opens
        // with no owner.
        var reportOptionsWindow = new ReportOptionsDialog(PDFCommon.ReportOptions.eReportType.LooseOnly)
        {
          Owner = parentWindow
        };
        // ShowDialog returns a nullable bool, so both false and null skip the success message.
        if (reportOptionsWindow.ShowDialog() == true)
        {
          // The user has selected the option.
          // Show a message to indicate a Report Option was selected.
          MessageBox.Show("Report options saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
        }
      }
      catch (Exception ex)
      {
        // Any exception thrown while building or showing the dialog ends up here, and only its
        // message is shown to the user.
        MessageBox.Show($"Error opening report options: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
      }
    }
  }
}
