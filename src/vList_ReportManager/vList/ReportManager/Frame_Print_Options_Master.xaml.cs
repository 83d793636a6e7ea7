/*
 * Hosts the shared print-options page in a frame and adds a button that opens the report options
 * dialog for the master stock list. Loaded runs localize, which does nothing, and then eventsOn,
 * which attaches the button handler; Unloaded detaches it. The handler opens the dialog modally
 * over the window that contains the page and reports a save or any exception in a message box.
 */
using ControlLib;
using static PDFCommon.ReportOptions;
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace vList.ReportManager;

public partial class Frame_Print_Options_Master : Page
{
    public Frame_Print_Options_Master()
    {
        InitializeComponent();
        DataContext = vListReports.reports.common.Options.opt;
        framePrintOptions.Source = new Uri("../frames/Frame Print Options.xaml", UriKind.Relative);
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        localize();
        eventsOn();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        eventsOff();
    }

    private void eventsOff()
    {
        if (btnOptions != null)
        {
            btnOptions.Click -= BtnOptions_Click;
        }
    }

    private void eventsOn()
    {
        // Detaching first keeps a single subscription when Loaded fires more than once.
        eventsOff();

        // Connect events for programmatically connected controls
        if (btnOptions != null)
        {
            btnOptions.Click += BtnOptions_Click;
        }
    }

    public void localize(string name = "")
    {
    }

    private void BtnWeldQuality_Click(object sender, System.EventArgs e)
    {
    }

    private void BtnCouponCert_Click(object sender, System.EventArgs e)
    {
    }

    private void BtnBundleLog_Click(object sender, System.EventArgs e)
    {
    }

    private void BtnHangers_Click(object sender, System.EventArgs e)
    {
    }

    private void BtnLoadSheet_Click(object sender, System.EventArgs e)
    {
    }

    private void BtnOptions_Click(object sender, System.EventArgs e)
    {
        // Clears the button's selected state before the dialog opens, so the button does not stay
        // shown as selected.
        btnOptions.Selected = false;
        
        try
        {
            var optionsDialog = new ReportOptionsDialog(eReportType.MasterStockList)
            {
                Owner = Window.GetWindow(this)
            };
            
            bool? result = optionsDialog.ShowDialog();
            
            // ShowDialog returns a nullable bool, and only true counts as saved, so a false or
            // null result closes without a message.
            if (result == true)
            {
                // Options were saved successfully
                MessageBox.Show("Report options saved successfully.", "Success", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Any exception from building or showing the dialog ends here and is shown to the user
            // instead of being rethrown.
            MessageBox.Show($"Error opening report options: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
