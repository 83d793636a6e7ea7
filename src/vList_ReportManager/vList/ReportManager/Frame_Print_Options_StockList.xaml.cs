/*
 * Hosts the shared print-options page in a frame and adds a button that opens the report options
 * dialog for the stock list. Loaded runs localize, which does nothing, and then InitializeButtons,
 * which attaches the button handler. The handler opens the dialog modally over the window that
 * contains the page and shows a message box on a save or on any exception.
 */
using ControlLib;
using static PDFCommon.ReportOptions;
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace vList.ReportManager;

public partial class Frame_Print_Options_StockList : Page
{
    public Frame_Print_Options_StockList()
    {
        InitializeComponent();
        DataContext = vListReports.reports.common.Options.opt;
        framePrintOptions.Source = new Uri("../frames/Frame Print Options.xaml", UriKind.Relative);
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        localize();
        InitializeButtons();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
    }

    public void localize()
    {
    }

    private void InitializeButtons()
    {
        if (btnOptions != null)
        {
            // This handler is added on every Loaded; any earlier registration is removed first so
            // only one stays attached if the page loads again.
            btnOptions.Click -= BtnOptions_Click;
            btnOptions.Click += BtnOptions_Click;
        }
    }

    private void BtnOptions_Click(object sender, EventArgs e)
    {
        // Clears the button's selected state before the dialog opens.
        btnOptions.Selected = false;
        
        try
        {
            var optionsDialog = new ReportOptionsDialog(eReportType.StockList)
            {
                Owner = Window.GetWindow(this)
            };
            
            bool? result = optionsDialog.ShowDialog();
            
            // A nullable result is returned; false or null means the dialog closed without saving
            // and produces no message.
            if (result == true)
            {
                // Options were saved successfully
                MessageBox.Show("Report options saved successfully.", "Success", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Errors from building or showing the dialog are caught and shown rather than
            // rethrown.
            MessageBox.Show($"Error opening report options: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
