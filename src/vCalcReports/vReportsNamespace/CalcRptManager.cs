using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BelsaVia;
using ZenbeRel;
using vCalcReports;
using System.Diagnostics;
using vCalcDataReports;

namespace vReportsNamespace
{
    /// <summary>
    /// Class for managing the calculation results reports - including shared methods and logic.
    /// </summary>
    internal sealed class CalcRptManager
    {
        /// <summary>
        /// path for project being reported
        /// </summary>
        private readonly string prjFileName;

        /// <summary>
        /// instance to set progress values
        /// </summary>
        private readonly MainWindow dlg;

        /// <summary>
        /// creates the calc reports manager
        /// </summary>
        /// <param name="projectFileName">path for project whose results are being reported</param>
        /// <param name="dialog">the main window for vCalcReports (to access setting the progress bar)</param>
        internal CalcRptManager(string projectFileName, MainWindow dialog)
        {
            prjFileName = projectFileName;
            dlg = dialog;
        }
        /// <summary>
        /// generate the report for the current file and file type
        /// </summary>
        internal void GenerateReport()
        {
            // open the database (does nothing if there is no database)
            table.open(prjFileName);

            // has to have same number of pipes in the results database for now....
            if (table.simplePipes.read() <= 0)      // OK even if table has no info about original pipes or no database
            {
                // Stops before any page is built or any file is saved, so an empty or missing
                // results table never produces a partial report.
                MsgBox.Show(res.Str("This project does not have the required results - please re-run the calculation (toggle Enable Calculation off and on in Project tab) or fix any errors."), icon: System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // create the document layout for the report pages
            CalcPdfDocumentLayout document = new CalcPdfDocumentLayout();

            // create Hydraulic Calculation Report
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 4; }, DispatcherPriority.ContextIdle);
            // Each report constructor adds its pages to the shared document, so the order of these
            // calls sets the page order in the PDF; the returned objects are discarded.
            _ = new HydraulicCalculationReport(document);    // pg. 1

            // create Flow Test Summary Report
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 5; }, DispatcherPriority.ContextIdle);
            _ = new FlowTestSummaryReport(document);         // pg 2

            // create Supply Analysis Report
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 6; }, DispatcherPriority.ContextIdle);
            _ = new SupplyAnalysisReport(document);          // pg 3

            // create Design Area Analysis Report
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 7; }, DispatcherPriority.ContextIdle);
            _ = new DesignAreaAnalysisReport(document);     // pg. 4

            // create Piping System Report
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 8; }, DispatcherPriority.ContextIdle);
            _ = new PipeSystemReport(document);

            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 9; }, DispatcherPriority.ContextIdle);
            _ = new SimplePipesReport(document);

            // create Pictures Report
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 11; }, DispatcherPriority.ContextIdle);
            _ = new PicturesReport(document);               // pg 6

            // create All Peak Results Report
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 12; }, DispatcherPriority.ContextIdle);
            _ = new AllPeakResultsReport(document);          // pg. 7

            // create Specific Peak Results Report
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 13; }, DispatcherPriority.ContextIdle);
            _ = new SpecificPeakResultsReport(document);       // pg. 8

            // create Details Report
            List<string> pnames = new List<string>();
            List<string> cnames = new List<string>();
            List<string> flnames = new List<string>();
            // One pass over the pipe table fills three name lists, one for each detail report
            // below; an empty list is passed on as it stands.
            table.pipes.getComponents(ref pnames, ref cnames, ref flnames);

            // create eql details pages
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 14; }, DispatcherPriority.ContextIdle);
            // The equivalent length, curve and flex detail pages all run under progress value 14,
            // since only this step updates the bar.
            _ = new EqlDetailsReport(document, pnames);       // a page per equivalency length pipe

            // create curve details pages
            _ = new CurveDetailsReport(document, cnames);
            // create flex Conn details pages
            _ = new FlexDetailsReport(document, flnames);

            // create Pipes Report last as questions can arise from data in previous tables showing first
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 10; }, DispatcherPriority.ContextIdle);
            // Built after the detail pages so the long pipe table ends the report; the progress
            // bar is set back to 10 here, so it does not rise steadily through the run.
            _ = new FullPipesReport(document);  // pg. last


            // save the file and open it
            string fullReportFile = Path.ChangeExtension(prjFileName, ".pdf");
            // The report sits next to the project file under the same name with a .pdf extension,
            // so any earlier report for this project is overwritten.
            document.Save(fullReportFile);

            // UseShellExecute lets Windows open the .pdf with its default viewer, and ErrorDialog
            // shows a system message if no program is registered for that file type.
            using Process p = new()
            {
                StartInfo =
                {
                    FileName = fullReportFile,
                    ErrorDialog = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    UseShellExecute = true
                }
            };
            // Start is called last, after Save has returned, so the viewer opens the finished
            // file.
            _ = p.Start();

            // mark progress as complete
            dlg.Dispatcher.Invoke(() => { dlg.progressReport.Value = 15; }, DispatcherPriority.ContextIdle);
        }
    }
}
