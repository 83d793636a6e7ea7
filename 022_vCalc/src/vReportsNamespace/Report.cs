/*
 * Builds a submittal report for the open project by handing it to an external vCalcReports
 * executable. It first checks that a design area is defined and that pipe results exist and are
 * valid, stopping with a message otherwise. For each design area it renders the plot as a 600x400
 * PNG and stores it, base64-encoded, in the database. It then starts the executable with the
 * project file path. The main window stays disabled until that process exits.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using OxyPlot.Wpf;

using vCalcData;
using vCalcUtils;

namespace vReportsNamespace
{
    public class Report
    {
        public static void run()
        {
            if (!vCalcData.DesignAreas.isValidDesignArea)
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Please define a design area."));
                return;
            }

            string csv_filename = vCalc.helpers.fileManager.prjFileName;
            // Pipe results are read before the checks below, which depend on them being loaded.
            table.pipes.readResults();

            // A count of zero or less from the simple pipe read means the calculation produced no
            // usable rows.
            if (table.simplePipes.read() <= 0)
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("This project does not have the required results. Rerun the calculation (toggle Enable calculations off and on in the Project tab) or fix any errors."));
                return;
            }

            if (!table.pipes.validResults())
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("This project has no results or invalid results. Rerun the calculation (toggle Enable calculations off and on in the Project tab) or fix any errors."));
                return;
            }

            foreach (DataRow row in table.designAreas.dt.Rows)
            {
                long da_id = (long)row["id"];

                // Each design area is read in turn so that createPlotModel builds the plot for
                // that area.
                table.designAreas.read(da_id, true);
                plot.createPlotModel();

                OxyPlot.Wpf.PngExporter png = new PngExporter { Width = 600, Height = 400 };
                using (var ms = new MemoryStream())
                {
                    png.Export(plot.plotModel, ms);
                    // The PNG bytes are stored as a base64 string so they fit a text field keyed
                    // by the design area id.
                    string plotBase64 = Convert.ToBase64String(ms.ToArray());
                    table.designAreasInfo.SavePlotImageToDatabase(da_id, plotBase64);
                }
            }
            string exePath = Path.Combine(configNameSpace.configCommon.vikingExePath, "vCalcReports.exe");
            if (!File.Exists(exePath))
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("Could not find vCalcReports.exe at: ") + exePath);
                return;
            }

            // Tracking sends the configured id, the build flag, the action name, the current
            // validation message and the project path.
            new BelsaVia.Network.Tracking(configNameSpace.configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "createSubmittal", table.messages.validationMessage, DalsaVia.appInfo.rt.getProjectPath());

            vCalc.MainWindow mw = DalsaVia.appInfo.mainWindow;
            try
            {
                if (mw != null)
                    mw.IsEnabled = false;

                ZenbeRel.res.waitCursor();
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = "\"" + csv_filename + "\" ",
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath)
                };
                // Process.Start may return null when the shell opens the file without starting a
                // new process, which is handled by the else branch.
                var process = Process.Start(startInfo);
                if (process != null)
                {
                    // Waits on a worker thread so the UI stays responsive; the window is
                    // re-enabled through its Dispatcher because WPF controls may only be changed
                    // on the UI thread.
                    Task.Run(() =>
                    {
                        using (process)
                            process.WaitForExit();

                        var dispatcher = mw?.Dispatcher;
                        dispatcher?.Invoke(() =>
                        {
                            if (mw != null)
                                mw.IsEnabled = true;
                        });
                    });

                    // The cursor is restored right after launch; only the window's disabled state
                    // lasts until the report program exits.
                    ZenbeRel.res.normalCursor(false);
                }
                else
                {
                    if (mw != null)
                        mw.IsEnabled = true;

                    ZenbeRel.res.normalCursor(false);
                }
            }
            catch (Exception ex)
            {
                if (mw != null)
                    mw.IsEnabled = true;

                ZenbeRel.res.normalCursor(false);
                // A failed launch is logged rather than shown, after the window and cursor are
                // restored.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "Failed to launch vCalcReports: " + ex.Message);
            }
            ZenbeRel.res.normalCursor(false);
        }

    }
}
