/*
 * Drives the master sheet report. GenerateReport builds one shared document layout and runs
 * doReport once for each job color, or once with no color. doReport walks the selected master
 * sheets in their configured order and, for each requested copy, constructs the matching page
 * class and passes it the shared layout. Save then tidies database state and writes the layout to
 * disk, and it must run after GenerateReport because the layout is only created there.
 */
using System;
using System.IO;

using Atalasoft.PdfDoc.Generating;
using PDFCommon;
using BelsaVia;
using configNameSpace;
using System.Windows.Forms;
using static PDFCommon.ReportOptions;
using System.Windows;
using Application = System.Windows.Application;
using vListReports.optimizer;
using vListReports.reports.common;

namespace PDFMasterSheet
{
    public class MasterRptManager
    {
        /// <summary>
        /// Created in GenerateReport and shared by every sheet constructed in doReport, so all
        /// colors and sheets end up in one document.
        /// </summary>
        private PDFCommon.PdfDocumentLayout documentLayout;

        public MasterRptManager()
        {
        }
        public void GenerateReport() 
        {
            Company_Info.read();
            documentLayout = new PDFCommon.PdfDocumentLayout();
            // In color modes, a positive loadColors result produces one full set of sheets for
            // each job color, and nothing at all if jobColors is still empty; a result of zero or
            // less produces one set with no color.
            if (projOptimizer.optimization_type == projOptimizer.eOptimizationType.ByColor || projOptimizer.optimization_type == projOptimizer.eOptimizationType.ByColorById)
            {
                if (projOptimizer.loadColors() > 0)
                {
                    if (projOptimizer.jobColors.Count > 0)
                    {
                        foreach (string color_code in projOptimizer.jobColors)
                        {
                            doReport(color_code);
                        }
                    }
                }
                else
                {
                    doReport();
                    return;
                }
            }
            else { 
                doReport();
            }
        }
        /// <summary>
        /// The "None" default means no color, and the progress prefix then stays empty; for a color
        /// such as R each message starts with "[R] ". Without a non-empty report_selection nothing
        /// is drawn, and the method returns 0 on every path.
        /// </summary>
        public int doReport(string color_code = "None") {
            string color_label = "";
            if (color_code != "None") {
                color_label = "[" + color_code + "] ";
            }
            if (ReportOptions.report_selection != null && ReportOptions.report_selection.Count > 0)
            {
                var items = ReportOptions.sheets_in_order(ReportOptions.eReportType.MasterSheets);
                // Sheet types that match none of the branches below are skipped.
                foreach (ReportOptions.Report_Setting rs in items) {
                    if (rs.report_sheet_type == ReportOptions.eReportSheetType.CoverSheet_Master)
                    {
                        // In vFab mode the cover page is built once, whatever num_copies says.
                        if (Options.opt.isVFab) {
                            new vListReports.reports.common.vFabCoverPage(documentLayout, color_code);
                        }
                        else if (rs.num_copies > 0)
                        {
                            for (int i = 0; i < rs.num_copies; i++)
                            {
                                PdfUtils.progressHandler(color_label + "Cover Page Copy " + (i + 1));
                                new vListReports.reports.common.CoverPage(documentLayout ,color_code);
                            }
                        }
                    }
                    else if (rs.report_sheet_type == ReportOptions.eReportSheetType.LoadSheet_Master)
                    {
                        if (rs.num_copies > 0)
                        {
                            for (int i = 0; i < rs.num_copies; i++)
                            {
                                PdfUtils.progressHandler(color_label + "Load Sheet Copy " + (i + 1));
                                // The new object is not kept; its constructor receives the shared
                                // layout to draw into.
                                new PDFMasterRpt.LoadSheet(documentLayout, color_code);
                            }
                        }
                    }
                    else if (rs.report_sheet_type == ReportOptions.eReportSheetType.WeldQuality_Master)
                    {
                        if (rs.num_copies > 0)
                        {
                            for (int i = 0; i < rs.num_copies; i++)
                            {
                                PdfUtils.progressHandler(color_label + "Welder Job Quality Copy " + (i + 1));
                                new PDFMasterRpt.WeldJobQuality(documentLayout, color_code);
                            }
                        }
                    }
                    else if (rs.report_sheet_type == ReportOptions.eReportSheetType.Coupons_Master)
                    {
                        if (rs.num_copies > 0)
                        {
                            for (int i = 0; i < rs.num_copies; i++)
                            {
                                PdfUtils.progressHandler(color_label + "Coupon Certification Copy " + (i + 1));
                                new global::PDFMasterRpt.Coupons(documentLayout, color_code);
                            }
                        }
                    }
                    else if (rs.report_sheet_type == ReportOptions.eReportSheetType.BundleLog_Master)
                    {
                        if (rs.num_copies > 0)
                        {
                            for (int i = 0; i < rs.num_copies; i++)
                            {
                                PdfUtils.progressHandler(color_label + "Bundle Log Copy " + (i + 1));
                                new PDFMasterRpt.BundleLog(documentLayout, color_code);
                            }
                        }
                    }
                    else if (rs.report_sheet_type == ReportOptions.eReportSheetType.HangerProduction_Master)
                    {
                        if (rs.num_copies > 0)
                        {
                            for (int i = 0; i < rs.num_copies; i++)
                            {
                                PdfUtils.progressHandler(color_label + "Hanger Production Sheet Copy " + (i + 1));
                                new PDFMasterRpt.HangerProd(documentLayout, color_code);
                            }
                        }
                    }
                }
            }
            return 0;
        }
        public void Save(string path, string projectPath) {
            try {
                // Cleanup runs before saving. Any exception is logged as fatal instead of being
                // thrown on, and the finally block still saves the document.
                if (!configCommon.isScottMachine && !Options.opt.isVFab) {
                    projOptimizer.dropOptTables();
                }
                // The connection stays open when every report type is being produced.
                if (Options.opt.reportType != Options.eReportType.All) {
                    log.info(log.eApp.Master, "Master - Close Connection");
                    table.close();
                }
            }
            catch (Exception m)
            {
                log.fatal(log.eApp.Master, "AddCustomField  error:" + m.Message, true);
            }
            finally {
                if (Options.opt.isVFab) {
                    string filename = System.IO.Path.GetFileName(path);
                    // Only the file name of path is kept and is joined to output_folder by plain
                    // concatenation, so output_folder must end with a separator: a path ending in
                    // report.pdf is saved to output_folder + "report.pdf".
                    string newProjPath = projOptimizer.output_folder + filename;
                    documentLayout.Save(@newProjPath);
                }
                else {
                    documentLayout.Save(@path);
                }
            }
        }
    }
}
