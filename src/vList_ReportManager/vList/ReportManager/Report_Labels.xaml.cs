/*
 * Window that frames the label print-options page and generates the label report. Loaded localizes
 * the texts and subscribes to the language-change event and the two buttons, and Unloaded removes
 * those subscriptions. Generate checks that welded or threaded labels are chosen, runs the label
 * report under a wait cursor, and then closes this window and shows the label preview modally.
 */
using System;
using System.Diagnostics;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vListReports.reports;
using common = vListReports.reports.common;
using BelsaVia;
using ZenbeRel;

namespace vList.ReportManager;

public partial class Report_Labels : Window
{
    #region constructors

    public Report_Labels()
    {
        InitializeComponent();
        lblTitle.Text = ZenbeRel.res.Str("Labels Print Options");
        framePrintOptions.Source = new Uri("./frames/Frame Print Options Labels.xaml", UriKind.Relative);
    }

    #endregion

    #region event handlers

    public void Page_Loaded(object sender, RoutedEventArgs e)
    {
        localize();
        eventsOn();
    }

    public void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        eventsOff();
    }

    private void eventsOn()
    {
        eventsOff();
        // With this subscription localize runs again whenever the language changes, so the texts
        // follow it while the window is loaded.
        res.localizationEvent += localize;
        btnNext.Click += BtnNext_Click;
        btnClose.Click += BtnClose_Click;
    }

    private void BtnClose_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private void eventsOff()
    {
        res.localizationEvent -= localize;
        btnNext.Click -= BtnNext_Click;
        btnClose.Click -= BtnClose_Click;
    }

    /// <summary>
    /// localize any labels, tooltips or text with the new chosen language.
    /// </summary>
    public void localize(string name = "")
    {
        txtPrintOptions.Text = res.Str("Print options");
        btnNext.Text = res.Str("Generate");
    }

    #endregion

    #region event functions

    private void BtnNext_Click(object? sender, EventArgs e)
    {
        btnNext.Selected = false;
        try
        {
            // Each flag is compared with 1. For example, doWelded 0 and doThreaded 1 runs the
            // report, while both 0 shows the warning.
            if (common.Options.opt.doWelded == 1 || common.Options.opt.doThreaded == 1)
            {
                res.waitCursor();
                
                // Run the report
                Report.run(common.Options.eReportType.Labels, true);
            }
            else
            {
                MsgBox.Show("Nothing selected?", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                // Returning here skips the close and the preview, so the window stays open for
                // another choice.
                return;
            }
        }
        catch (Exception ex)
        {
            // A failure is logged and not rethrown, so control still reaches the cursor reset, the
            // close and the preview below.
            log.fatal(log.eApp.ReportManager, "Page18 button click unexpected error:" + ex.Message, true);
        }

        res.normalCursor(false);
        Close();
        var prw = new labelsPreview();
        prw.ShowDialog();
    }

    /// <summary>
    /// Hands a fixed text file to the shell with the PRINT verb, so its associated application
    /// prints it; the shell uses a verb only when UseShellExecute is true.
    /// </summary>
    public void Print2()
    {
        // Create ProcessStartInfo object
        ProcessStartInfo startInfo = new()
        {
            FileName =
                @"C:\ProgramData\Viking\vList\work\LABEL_raw.txt", // Set the full file path here
            Verb = "PRINT",
            UseShellExecute = true
        };

        // Start the process
        Process.Start(startInfo);
    }

    private void btnCancel_MouseUp(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    #endregion
}
