/*
 * Runs a report in a fixed order. Options are saved for the requested type, the report processor
 * is given the options JSON file, an optional usage record is made, and the resulting PDF is
 * opened with the program associated with its file type.
 */
namespace vList.ReportManager {

    using BelsaVia.Network;
    using vListReports.reports.common;
    using vListReports;
    using BelsaVia;
    using System.Diagnostics;
    using System;

    public static class Report {
        public static string TrackingId = "vListReport";
        public static void run(Options.eReportType reportType, bool tracking = true) {
            try {
                Options.save(reportType);
                App.Process(Options.opt.vListReportsJsonFileName);
                // A source of design maps to "D" and any other source maps to "R".
                if (tracking) { new Tracking(TrackingId, Options.opt.source == Options.eSource.design ? "D" : "R", Options.opt.reportType.ToString(), Options.opt.optimization_type.ToString(), Options.opt.trackingProjectPath); }
            }
            catch (Exception ex) {
                BelsaVia.log.fatal(log.eApp.reportManager, "runReport error=" + ex.ToString(), true);
            }
            // Called even when the steps above threw, so it opens whatever file opt.pdfName names.
            showReport();
        }
        public static int showReport() {
            try {

                // Returns -1 for rebar without opening anything, 0 after launching, and 1 after a
                // logged failure.
                if (Options.opt.reportType == Options.eReportType.rebar) {
                    return -1;
                }

                ProcessStartInfo pi = new ProcessStartInfo() {
                    FileName = Options.opt.pdfName,
                    ErrorDialog = true,
                    WindowStyle = ProcessWindowStyle.Normal,
                    UseShellExecute = true,
                };
                // UseShellExecute lets Windows choose the program for the file type, and
                // ErrorDialog shows the system error dialog if the file cannot be opened.
                using (Process p = new Process() { StartInfo = pi }) { p.Start(); }
                return 0;
            }
            catch (Exception ex) {
                BelsaVia.log.fatal(log.eApp.reportManager, "report manager showReport() " + ex.Message, true);
                return 1;
            }
        }
    }

}
