/*
 * Builds the loose-only report on one PdfDocumentLayout. GenerateReport runs one doReport pass per
 * job color, or a single uncolored pass. Each pass adds a cover page and loose-only pages for the
 * LooseOnly sheets in configured order. It also records through abort_print whether any sheet was
 * included. Save then applies the same cleanup and output rules as the field report.
 */
using System;
using System.Windows;
using Atalasoft.PdfDoc.Generating.Shapes;
using configNameSpace;
using PDFCommon;
using vListReports.optimizer;
using vListReports.reports.common;
using BelsaVia;
using ZenbeRel;

namespace PDFLooseOnlyRpt
{
    public class LooseOnlyRptManager
    {
        private PdfDocumentLayout documentLayout;

        /// <summary>
        /// Each doReport call sets this to true when no sheet was included; with several colors it
        /// reflects only the last pass.
        /// </summary>
        public bool abort_print;

        public LooseOnlyRptManager()
        {
        }
        public void GenerateReport()
        {
            Company_Info.read();
            documentLayout = new PdfDocumentLayout();
            if (projOptimizer.optimization_type == projOptimizer.eOptimizationType.ByColor ||
                projOptimizer.optimization_type == projOptimizer.eOptimizationType.ByColorById)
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
                    else
                    {
                        // Unlike the field report, an empty jobColors list still gets one
                        // uncolored pass here.
                        doReport();
                    }
                }
                else
                {
                    doReport();
                }
            }
            else
            {
                doReport();
            }
        }
        public int doReport(string color_code = "None")
        {
            string scol = "";

            // Counts the selected pages.
            int num_auto_sel = 0;
            // hasPages is never reset inside the loop. Once an included sheet is seen, every later
            // sheet qualifies, so a sheet prints only if it or an earlier sheet is included. For
            // example, when the cover sheet comes first and is not included but the next sheet is,
            // no cover page is printed.
            bool hasPages = false;

            if (color_code != "None")
            {
                scol = "[" + color_code + "] ";
            }
            if (ReportOptions.report_selection != null && ReportOptions.report_selection.Count > 0)
            {
                var sheets = new System.Collections.Generic.List<ReportOptions.Report_Setting>();

                foreach (ReportOptions.Report_Setting sheet in ReportOptions.sheets_in_order(ReportOptions.eReportType.LooseOnly))
                {
                    if (sheet.is_included == 1)
                    {
                        hasPages = true;
                        num_auto_sel++;
                    }

                    if (sheet.report_sheet_type == ReportOptions.eReportSheetType.WeldByDiameter_Shop)
                    {
                        // In vFab mode the vFab cover page is added even when no sheet is
                        // included.
                        if (Options.opt.isVFab)
                        {
                            new vFabCoverPage(documentLayout, color_code);
                        }
                        else if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                for (int i = 0; i < sheet.num_copies; i++)
                                {
                                    PdfUtils.progressHandler(scol + "Cover Page");
                                    new CoverPage(documentLayout, color_code);
                                }
                            }
                        }
                    }
                    else if (sheet.report_sheet_type == ReportOptions.eReportSheetType.WeldPipeLines_Shop)
                    {
                        if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                for (int i = 0; i < sheet.num_copies; i++)
                                {
                                    PdfUtils.progressHandler("Listing Errors");
                                    // LooseOnly takes no color, so it is constructed again in each
                                    // color pass.
                                    new LooseOnly(documentLayout);
                                }
                            }
                        }
                    }
                }
            }

            // The abort state comes from the count of included sheets, not from whether pages were
            // built. GenerateReport ignores the return value, so callers read abort_print instead.
            abort_print = num_auto_sel == 0;

            if (num_auto_sel == 0)
            {
                log.info(log.eApp.DataProcessing, "No sheets selected to print for Loose Only Report.");
                return(-1); // abort
            }

            return(0);
        }
        /// <summary>
        /// The document is saved in the finally block even when dropping tables or closing the
        /// connection throws.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                // Optimizer tables are kept on the isFenmenixMachine machine and in vFab mode.
                if (!configCommon.isFenmenixMachine && !Options.opt.isVFab)
                {
                    vListReports.optimizer.projOptimizer.dropOptTables();

                }
                if (Options.opt.reportType != Options.eReportType.All)
                {
                    log.info(log.eApp.DataProcessing, "Shop - Close Connection");
                    table.close();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.DataProcessing, "AddCustomField  error:" + ex.Message, true);
            }
            finally
            {
                if( Options.opt.isVFab )
                {
                    // vFab output goes to output_folder joined by plain concatenation with the
                    // file name of path, so the folder string must end with a separator.
                    string fn = System.IO.Path.GetFileName(path);
                    string fullName = projOptimizer.output_folder + @fn;
                    documentLayout.Save(fullName);
                }
                else
                {
                    documentLayout.Save(path);
                } 
                
            }
        }
    }
}
