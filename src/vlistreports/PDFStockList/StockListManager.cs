/*
 * Builds the stock-list PDF by walking the stock-list sheet settings in their configured order.
 * For each sheet type it recognises, it constructs the matching page class num_copies times. Those
 * constructors draw straight into the one PdfDocumentLayout created here, so construction order is
 * page order in the output. Save then writes that layout to disk and, outside the all-reports
 * mode, closes the table connection. GenerateReport must run before Save, because documentLayout
 * is only assigned there.
 */
using Atalasoft.PdfDoc;
using PDFCommon;
using System;
using vListReports.reports.common;
using BelsaVia;

namespace PDFStockList
{
   
    public class StockListManager
    {
        /// <summary>
        /// Set by GenerateReport and read by Save; null until GenerateReport has run.
        /// </summary>
        PdfDocumentLayout documentLayout;

        public StockListManager()
        {
        }

        public void GenerateReport()
        {
            // Fixed at "None", so the FabricatedHangers and RawMaterialsStocklist titles built
            // here carry no colour suffix.
            string color_code = "None";

            Company_Info.read();

            // for now generate one report
            documentLayout = new PdfDocumentLayout();

            // With no selection entries no sheet is drawn and the layout stays empty, though Save
            // still writes it.
            if (ReportOptions.report_selection != null && ReportOptions.report_selection.Count > 0)
            {
                // A sheet type not matched by any branch below is skipped without a message.
                foreach (ReportOptions.Report_Setting report in ReportOptions.sheets_in_order(ReportOptions.eReportType.StockList))
                {
                    if (report.report_sheet_type == ReportOptions.eReportSheetType.CoverSheet_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("Cover Page");
                                new CoverPage(documentLayout, color_code);
                            }
                        }
                    }
                    else if (report.report_sheet_type == ReportOptions.eReportSheetType.RawMaterials_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("Fab Materials");
                                // Called before every copy, ahead of the constructor that reads
                                // the raw materials with colour "None".
                                ReportData.createRawMaterials("None");
                                // The object is discarded; RawMaterialsStocklist adds its pages to
                                // the layout inside its constructor.
                                new RawMaterialsStocklist(documentLayout, color_code);
                            }
                        }
                    }
                    else if (report.report_sheet_type == ReportOptions.eReportSheetType.ListingErrors_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("Messages");
                                new ListingErrors(documentLayout);
                            }
                        }
                    }
                    else if (report.report_sheet_type == ReportOptions.eReportSheetType.Fabricatedhangers_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("Hangers");
                                // FabricatedHangers adds nothing when there are no hanger rows, so
                                // a copy can produce no pages.
                                new FabricatedHangers(documentLayout, color_code);
                            }
                        }
                    }

                    else if (report.report_sheet_type == ReportOptions.eReportSheetType.ThreadedPipeLines_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("Thread lines");
                                new ThreadedPipeLines(documentLayout);
                            }
                        }
                    }

                    else if (report.report_sheet_type == ReportOptions.eReportSheetType.WeldedPipeLines_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("Weld lines");
                                new WeldedPipeLines(documentLayout);
                            }
                        }
                    }

                    else if (report.report_sheet_type == ReportOptions.eReportSheetType.PipeUsage_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("Pipe Usage");
                                new ALNENEX.PipeUsage(documentLayout);
                            }
                        }
                    }
                    else if (report.report_sheet_type == ReportOptions.eReportSheetType.ISPDrop_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("ISP Drop lines");
                                new ISPDrop(documentLayout);
                            }
                        }
                    }

                    else if (report.report_sheet_type == ReportOptions.eReportSheetType.MaterialList_Loose_StockList)
                    {
                        if (report.num_copies > 0)
                        {
                            for (int i = 0; i < report.num_copies; i++)
                            {
                                PdfUtils.progressHandler("Loose Material list");
                                // Each loose-material copy adds two lists in sequence:
                                // MaterialList with "L", then HangerMaterialList with true.
                                new MaterialList(documentLayout, "L");
                                new HangerMaterialList(documentLayout, true);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes the table connection unless the report type is All. A failure there is logged as
        /// fatal, and the finally block still saves.
        /// </summary>
        public void Save(string path, string whose_report)
        {
            try
            {
                if (Options.opt.reportType != Options.eReportType.All)
                {
                    log.info(log.eApp.vListReports, "Stocklist - Close Connection");
                    table.close();
                }
            }
            catch (Exception err)
            {
                log.fatal(log.eApp.vListReports, "AddCustomField  error:" + err.Message, true);
            }
            finally
            {
                // For vFab only the file name of path is kept, and it is appended to output_folder
                // by plain concatenation, so output_folder must end in a directory separator: a
                // path ending in list.pdf saves as output_folder followed by list.pdf.
                if (Options.opt.isVFab)
                {
                    string file_name = System.IO.Path.GetFileName(path);
                    string path2 = vListReports.optimizer.projOptimizer.output_folder + file_name;
                    documentLayout.Save(path2);
                } else
                    documentLayout.Save(path);
            }
        }
    }
}
