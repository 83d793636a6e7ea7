/*
 * Produces an HTML submittal for a project by filling placeholders in the submittal.html template
 * under configHA.HAData, then opens the result with the system's default handler. It opens the
 * project tables and stops with a message when there are no simple pipe results or no template.
 * Each %NAME% placeholder is then replaced in turn with localized text or with HTML from the page
 * helper classes. Optional sections follow the Checked flags in projectInformation, where 1
 * includes a section and any other value empties its placeholders. Between steps it advances the
 * dialog's progress bar.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Threading;
using vCalcDataReports;

namespace vReportsNamespace
{
    static class xSubmittal
    {
        public static string name(string prjFileName)
        {
            // Drops the extension from the full path and appends .html, so "job.prj" becomes the
            // absolute path ending in "job.html"; a name without an extension just gets .html
            // added.
            var en = new FileInfo(prjFileName).FullName;

            var ext = new FileInfo(prjFileName).Extension;
            en = en.Substring(0, en.Length - ext.Length);

            return en + ".html";
        }

        public static void create(string prjFileName, vCalcReports.MainWindow dlg)
        {
            // Tables are opened here rather than assumed open, since every section below reads
            // from table.
            table.open(prjFileName);

            // A count of zero or less means there are no calculated results, so nothing is
            // written.
            if (table.simplePipes.read() <= 0)
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("This project does not have the required results - please re-run the calculation (toggle Enable Calculation off and on in Project tab) or fix any errors."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var reportTemplatePath = configNameSpace.configHA.HAData + "submittal.html";

            if (!File.Exists(reportTemplatePath))
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("The report template was not found:") + " " + reportTemplatePath, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            var text = File.ReadAllText(reportTemplatePath);

            // The template holds English headings, and each is swapped for its localized string
            // before any placeholder is filled.
            text = text.Replace("Zenvizo Hydraulic Calculation Report", ZenbeRel.res.Str("Zenvizo Hydraulic Calculation Report"));
            text = text.Replace("Hydraulic Calculation Summary Sheet", ZenbeRel.res.Str("Hydraulic Calculation Summary Sheet"));
            text = text.Replace("Design Area Analysis", ZenbeRel.res.Str("Design Area Analysis"));
            text = text.Replace("Results for design area", ZenbeRel.res.Str("Results for design area"));
            text = text.Replace("Pipe Information", ZenbeRel.res.Str("Pipe Information"));

            var file = configNameSpace.configHA.HAData + "ZenvizoLogo.svg";
            // Every logo placeholder is replaced by the path of ZenvizoLogo.svg in HAData.
            while (text.IndexOf("%PROGRAMDATAVIKING%") > 0)
            {
                text = text.Replace("%PROGRAMDATAVIKING%", file);
            }

            var warning = "";
            if (table.results.showWarning)
            {
                warning = ZenbeRel.res.Str("The provided water supply is not adequate for this demand scenario.");
            }
            // Progress updates go through the window's Dispatcher because the progress bar belongs
            // to the UI thread; Invoke waits for each update before the next step runs.
            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 1), DispatcherPriority.Background);

            text = text.Replace("%WARNING%", warning);

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 1), DispatcherPriority.Background);

            text = text.Replace("%DESIGNAREA%", table.designAreas.Name).Replace("%DESIGNAREA%", table.designAreas.Name);

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 3), DispatcherPriority.Background);

            text = text.Replace("%PIPESYSTEM%", pagePipeSystem.InsertPipeSystem());

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 4), DispatcherPriority.Background);

            text = text.Replace("%VERSION%", pageVersion.InsertVersion());

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 5), DispatcherPriority.Background);

            // With the supply analysis flag off, the header and body placeholders both become
            // empty, so the section leaves nothing behind.
            text = text.Replace("%SUPPLYANALYSISHEADER%", (table.projectInformation.CheckedSupplyAnalysis == 1) ? ZenbeRel.res.Str("Supply Analysis") : "");
            text = text.Replace("%SUPPLYANALYSIS%", (table.projectInformation.CheckedSupplyAnalysis == 1) ? pageSupplyAnalysis.InsertSupplyAnalysis() : "");

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 6), DispatcherPriority.Background);

            text = text.Replace("%DESIGNAREAANALYSIS%", pageDesignAreaAnalysis.InsertDesignAreaAnalysis());

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 7), DispatcherPriority.Background);

            text = text.Replace("%HYDRAULICCALCULATION%", pageHydraulicCalculation.InsertHydraulicCalculation());

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 8), DispatcherPriority.Background);


            text = text.Replace("%HEADERFLOWTEST%", (table.projectInformation.CheckedFlowTestSummary == 1) ? ZenbeRel.res.Str("Flow Test Summary Sheet N") + "<h2a> 1.85</h2a>" : "");
            text = text.Replace("%FLOWTESTNOTES%", (table.projectInformation.CheckedFlowTestSummary == 1) ? pageChartNotes.InsertChartNotes() : "");

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 9), DispatcherPriority.Background);

            string plotError = "";

            // The pump note is built only when pump inclusion is invalid and at least one distinct
            // pump flow exists. An Exclude_pump of 0 picks the wording for solving through the
            // pumps, and any other value picks the wording for excluded pumps.
            if (!table.results.validPumpInclusion && table.results.distinctPumpFlowCount > 0)
            {
                if (table.projectInformation.Exclude_pump == 0)
                {
                    plotError = ZenbeRel.res.Str("One or more pumps with differing flow amounts from the source are present within the calculation. Included graph represents solving through those pumps, but hose safety margin may not reflect the true hose safety margin on the combined curve.");
                }
                else
                {
                    plotError = ZenbeRel.res.Str("One or more pumps with differing flow amounts from the source present within the calculation and pumps were excluded from the calculation. Pumps are not reflected in the above graph / safety margins.");
                }
            }

            // The pump note and the plot both appear only when the flow test summary is enabled.
            text = text.Replace("%PLOTERROR%",(table.projectInformation.CheckedFlowTestSummary == 1) ? plotError : "");

            // The plot comes in as base64 text for the current design area's Id.
            text = text.Replace("%PLOT%",(table.projectInformation.CheckedFlowTestSummary == 1) ? table.designAreasInfo.GetPlotImageBase64(table.designAreas.Id): "");

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 10), DispatcherPriority.Background);

            double systemFill1 = 0;
            double dryFill1 = 0;

            // A page-break div comes before each pipe table only when that table is included.
            text = text.Replace("%SIMPLEPIPESBREAK%", (table.projectInformation.CheckedSimplePipeTable == 1) ? "<div style='break-after:page'></div>" : "");
            text = text.Replace("%SIMPLEPIPESHEADER%", (table.projectInformation.CheckedSimplePipeTable == 1) ? ZenbeRel.res.Str("Simplified Pipe Table") : "");
            text = text.Replace("%SIMPLEPIPES%", (table.projectInformation.CheckedSimplePipeTable == 1) ? Pipes.InsertSimplePipes() : "");

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 11), DispatcherPriority.Background);

            text = text.Replace("%PIPESBREAK%", (table.projectInformation.CheckedFullPipeTable == 1) ? "<div style='break-after:page'></div>" : "");
            text = text.Replace("%PIPESHEADER%", (table.projectInformation.CheckedFullPipeTable == 1) ? ZenbeRel.res.Str("Full Pipe Table") : "");
            // InsertPipes runs even when the full pipe table is hidden, because it fills
            // systemFill1 and dryFill1 through ref, and those totals feed the volume placeholders
            // below.
            var pipesText = Pipes.InsertPipes(ref systemFill1, ref dryFill1);
            text = text.Replace("%PIPES%", (table.projectInformation.CheckedFullPipeTable == 1) ? pipesText : "");

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 11), DispatcherPriority.Background);

            // The fill total times 7.48052 is passed to gallonToLiter and printed with two
            // decimals; a fill of 2 gives 14.96104 before conversion.
            text = text.Replace("%SYSTEMVOLUME%", BelsaVia.ConvertMetricImperial.gallonToLiter(systemFill1 * 7.48052).ToString("N2"));
            text = text.Replace("%DRYVOLUME%", BelsaVia.ConvertMetricImperial.gallonToLiter(dryFill1 * 7.48052).ToString("N2"));

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 12), DispatcherPriority.Background);

            text = text.Replace("%PICTURES%",Pictures.InsertPictures());

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 13), DispatcherPriority.Background);

            text = text.Replace("%ALL_PEAK_RESULTS%", PeakResults.InsertAllPeakResults());

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 14), DispatcherPriority.Background);

            text = text.Replace("%SPECIFIC_PEAK_RESULTS%", PeakResults.InsertSpecificPeakResults());

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 15), DispatcherPriority.Background);

            var eqlLines = new System.Collections.Generic.List<string>();
            var curveLines = new System.Collections.Generic.List<string>();
            var flexLines = new System.Collections.Generic.List<string>();
            // getComponents fills all three lists in one call, and each details section below
            // formats only its own list.
            table.pipes.getComponents(ref eqlLines, ref curveLines, ref flexLines);

            // One page break serves both the EQL and curve sections and is emitted when either one
            // is enabled.
            text = text.Replace("%EQLDETAILSBREAK%", ((table.projectInformation.CheckedEqlDetails == 1) || (table.projectInformation.CheckedCurveDetails==1)) ? "<div style='break-after:page'></div>" : "");

            text = text.Replace("%HEADEREQLDETAILS%", (table.projectInformation.CheckedEqlDetails == 1) ? ZenbeRel.res.Str("EQL Details") : "");
            text = text.Replace("%EQLDETAILS%", (table.projectInformation.CheckedEqlDetails == 1) ? ComponentDetails.InsertEqlDetails(eqlLines) : "");

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 16), DispatcherPriority.Background);

            text = text.Replace("%HEADERCURVEDETAILS%", (table.projectInformation.CheckedCurveDetails == 1) ? ZenbeRel.res.Str("Curve Details") : "");
            text = text.Replace("%CURVEDETAILS%", (table.projectInformation.CheckedCurveDetails == 1) ? ComponentDetails.InsertCurveDetails(curveLines) : "");

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 16), DispatcherPriority.Background);

            // Flex details follow the EQL flag rather than a flag of their own.
            text = text.Replace("%HEADERFLEXDETAILS%", (table.projectInformation.CheckedEqlDetails == 1) ? ZenbeRel.res.Str("Flex Details") : "");
            text = text.Replace("%FLEXDETAILS%", (table.projectInformation.CheckedEqlDetails == 1) ? ComponentDetails.InsertFlexDetails(flexLines) : "");

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 16), DispatcherPriority.Background);

            string outputFile = name(prjFileName);

            // The HTML is written next to the project file and replaces any earlier file of the
            // same name.
            File.WriteAllText(outputFile, text);
            // UseShellExecute opens the file with whatever the system associates with .html, and
            // ErrorDialog lets the shell show its own error if that fails.
            var procStartInfo = new ProcessStartInfo
            {
                FileName = outputFile,
                ErrorDialog = true,
                WindowStyle = ProcessWindowStyle.Normal,
                UseShellExecute = true
            };

            // Process.Start can return null when no new process is started, hence the null check;
            // the handle is disposed at once because the viewer is not waited on.
            Process.Start(procStartInfo)?.Dispose();

            dlg.Dispatcher.Invoke(new Action(() => dlg.progressReport.Value = 18), DispatcherPriority.Background);


        }
    }
}
