/*
 * Hosts the shared print-options page in a frame and adds a button that opens the report options
 * dialog for shop drawings. Loaded runs localize, which does nothing, and then InitializeButtons,
 * which attaches the button handler. The handler opens the dialog modally over the window that
 * contains the page and reports a save or any exception in a message box.
 */
using ControlLib;
using static PDFCommon.ReportOptions;
using System;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace vList.ReportManager;

public partial class Frame_Print_Options_Shop : Page
{
    public Frame_Print_Options_Shop()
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
            // Loaded runs again when the page is reloaded, so the handler is removed before
            // it is added to keep a single subscription.
            btnOptions.Click -= BtnOptions_Click;
            btnOptions.Click += BtnOptions_Click;
        }
    }

    private void BtnOptions_Click(object sender, System.EventArgs e)
    {
        // Resets the button's selected state before the dialog opens.
        btnOptions.Selected = false;
        
        try
        {
            var optionsDialog = new ReportOptionsDialog(eReportType.ShopDrawing)
            {
                Owner = Window.GetWindow(this)
            };
            
            bool? result = optionsDialog.ShowDialog();
            
            // Only a true result counts as saved; a false or null result from ShowDialog shows
            // nothing.
            if (result == true)
            {
                // Options were saved successfully
                MessageBox.Show("Report options saved successfully.", "Success", 
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from creating or showing the dialog are shown to the user instead of
            // propagating.
            MessageBox.Show("Error opening report options: " + ex.Message, "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
