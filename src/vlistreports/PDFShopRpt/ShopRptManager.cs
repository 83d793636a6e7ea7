/*
 * Builds a shop report as one PDF document layout and then saves it. GenerateReport reads company
 * information and creates a fresh layout. It then calls doReport either once per job color, when
 * optimization is by color and colors load, or once for the whole job. doReport walks the
 * shop-report sheet settings in print order and decides from the welded, threaded and hangers
 * flags whether each sheet belongs to the job. It then creates that sheet's object once per
 * requested copy, passing each one the shared layout and, for most sheets, the color code. Save
 * drops the optimizer tables and closes the table connection in some configurations, then writes
 * the layout in its finally block, so GenerateReport has to run before Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SQLite;
using System.Configuration;
using Atalasoft.PdfDoc;

using vListReports.reports.common;
using vListReports.optimizer;
using BelsaVia;

namespace PDFShopRpt
{
    /// <summary>
    /// Holds the layout between generation and saving, along with a flag telling the caller whether
    /// anything was selected to print.
    /// </summary>
    public class ShopRptManager
    {

        /// <summary>
        /// Created in GenerateReport and handed to every sheet constructor in doReport, so all
        /// sheets and all color passes share this one document. It stays null until GenerateReport
        /// runs, and Save would then throw in its finally block.
        /// </summary>
        PDFCommon.PdfDocumentLayout documentLayout;
        /// <summary>
        /// Written at the end of every doReport call: true when no sheet setting had is_included
        /// set, false otherwise. In a by-color run each color pass overwrites it, so after
        /// GenerateReport it reflects only the last pass.
        /// </summary>
        public bool abort_print = false;

        public ShopRptManager()
        { 
        }

        /// <summary>
        /// The return values of doReport are discarded here, so callers must read abort_print to
        /// learn whether anything was selected.
        /// </summary>
        public void GenerateReport()
        {
            // Company details are loaded before any sheet is built.
            vListReports.reports.common.Company_Info.read();

            // A new layout is made on every call, so calling GenerateReport twice drops the sheets
            // from the first call.
            documentLayout = new PDFCommon.PdfDocumentLayout();

            // Do by color. Setting in jobs table is not correct on older jobs.
            if (projOptimizer.optimization_type == projOptimizer.eOptimizationType.ByColor || projOptimizer.optimization_type == projOptimizer.eOptimizationType.ByColorById)
            {
                // Optimization by color
                // Loop thru all possible colors required and generate a report for each color
                if (projOptimizer.loadColors() > 0)
                {
                    // loadColors can report success while leaving jobColors empty, and that case
                    // falls back to one uncolored pass. With colors "R" and "B" the loop calls
                    // doReport("R") and then doReport("B"), and both passes add to the same layout
                    // in that order.
                    if (projOptimizer.jobColors.Count > 0)
                    {
                        foreach (string color_code in projOptimizer.jobColors)
                        {
                          doReport(color_code);
                        }
                    }
                    else
                    {
                        // The default argument "None" means no color prefix in progress messages,
                        // and "None" is passed as the color code to the sheets.
                        doReport();
                    }
                }
                else
                {
                    // A loadColors result of zero or less also falls back to a single pass over
                    // the whole job.
                    doReport();
                }
            }
            else
            {
                // not by color so generate the whole report in one pass
                doReport();
            }
        }

        /// <summary>
        /// Returns -1 when no setting is marked included, which also covers a null or empty
        /// report_selection because the counter then stays 0. It returns 0 otherwise. The count
        /// depends only on is_included, not on whether any sheet was actually built.
        /// </summary>
        public int doReport(string color_code = "None")
        {
            // Prefix for progress messages; it stays empty for an uncolored pass.
            string color_msg = "";
            int sheets_selected = 0;
            bool sheet_in_job = false;

            // For color "R" the prefix becomes "[R] ", so a progress line reads "[R] Cover Page".
            if (color_code != "None")
            {
                color_msg = "[" + color_code + "] ";
            }
            // Without any report selection the loop is skipped entirely and the method falls
            // through to the -1 result.
            if (((PDFCommon.ReportOptions.report_selection != null) && (PDFCommon.ReportOptions.report_selection.Count > 0)))
            {
                List<PDFCommon.ReportOptions.Report_Setting> report_settings = new List<PDFCommon.ReportOptions.Report_Setting>();

                // Get a list of sheets to print in pritning order
                report_settings = PDFCommon.ReportOptions.sheets_in_order(PDFCommon.ReportOptions.eReportType.ShopReport);

                // Settings arrive already in print order, so the if/else chain below adds sheets
                // to the layout in exactly that sequence.
                foreach (PDFCommon.ReportOptions.Report_Setting rs in report_settings)
                {
                    // Reset on each setting so a match on one sheet does not carry over to the
                    // next.
                    sheet_in_job = false;

                    // The number of sheets printed must be greater than 0 and the sheet must be selected to print
                    if ((projOptimizer.doWelded == 1) && (projOptimizer.doThreaded == 1) && (projOptimizer.doHangers == 1))
                    {
                        // If Fabrication product type is all, include the sheet because it will be in the job.
                        sheet_in_job = true;
                    }
                    else
                    {
                        // When the job has only some product types, a sheet is in the job if any
                        // one of its in_welded, in_threaded or in_hangers flags matches an active
                        // type. For example, with doWelded=1, doThreaded=0 and doHangers=0, a
                        // sheet with only in_threaded=1 stays false and is skipped, while a sheet
                        // with in_welded=1 is kept.
                        sheet_in_job = false;

                        // Only include sheets, if the Fabrication product type matches the sheets product types
                        if ((rs.in_welded == 1) && (projOptimizer.doWelded == 1))
                        {
                            sheet_in_job = true;
                        }
                        if ((rs.in_threaded == 1) && (projOptimizer.doThreaded == 1))
                        {
                            sheet_in_job = true;
                        }
                        if ((rs.in_hangers == 1) && (projOptimizer.doHangers == 1))
                        {
                            sheet_in_job = true;
                        }
                    }
                    // Counts selections for the return value independently of sheet_in_job and
                    // num_copies.
                    if (rs.is_included == 1)
                    {
                        sheets_selected = sheets_selected + 1;
                    }
                    // Each branch below matches exactly one shop sheet type. A setting whose type
                    // matches no branch is only counted and builds nothing.
                    if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.CoverSheet_Shop))
                    {
                        // In the vFab case the cover page is built once, without checking
                        // sheet_in_job or num_copies.
                        if (Options.opt.isVFab)
                        {
                            vListReports.reports.common.vFabCoverPage cp = new vListReports.reports.common.vFabCoverPage(documentLayout, color_code);
                        }
                        else
                        {
                            // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                            if (sheet_in_job && rs.num_copies > 0)
                            {
                                // Copies run from 1 to num_copies inclusive, so num_copies 3
                                // builds three cover pages into the layout.
                                for (int i = 1; (i <= rs.num_copies); i++)
                                {
                                    PdfUtils.progressHandler(color_msg + "Cover Page");
                                    vListReports.reports.common.CoverPage cp = new vListReports.reports.common.CoverPage(documentLayout, color_code);
                                }
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.ListingErrors_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                // This progress message has no color prefix and the constructor
                                // gets no color code, yet it still runs on every color pass of a
                                // by-color run.
                                PdfUtils.progressHandler("Listing Errors");
                                PDFShopRpt.ListingErrors le = new PDFShopRpt.ListingErrors(documentLayout);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.RawMaterials_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            // Clear destructive cut report raw materials data before updating
                            if (PDFCommon.ReportData.clearRawMaterials() == 0)
                            {
                                // The first clear happens before the loop and its result gates all
                                // copies; a non-zero result skips this sheet and logs instead.
                                for (int i = 1; (i <= rs.num_copies); i++)
                                {
                                    // From the second copy on, the data is cleared again before
                                    // rewriting so that the fifteen writes do not pile on top of
                                    // the previous copy's. With num_copies 2 the order is clear,
                                    // write, build, clear, write, build. The result of this later
                                    // clear is not checked.
                                    if (i > 1) PDFCommon.ReportData.clearRawMaterials();
                                    // Each write below passes the same color code and the three
                                    // product-type flags, so the stored data is restricted to this
                                    // pass's color and active product types.
                                    PdfUtils.progressHandler(color_msg + "Fab Materials");
                                    // update data
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.Pipe, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.WeldedFittings, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.WeldedOutlets, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.ThreadedFittings, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.Nipples, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.InstaDrop, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.InstaFittings, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.Hangers, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.AngleIron, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.Strut, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.TrapezePipe, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.Rod, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.Studs, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.Loose, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    PDFCommon.ReportData.writeRawMaterials(PDFCommon.ReportData.eMaterialType.LooseISP, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);

                                    // Created only after all fifteen material types have been
                                    // written for this copy.
                                    PDFShopRpt.RawMaterials rm = new PDFShopRpt.RawMaterials(documentLayout, color_code);
                                }
                            }
                            else
                            {
                                // Reached when the initial clear does not return 0. No raw
                                // materials copy is built, and the loop moves on to the next
                                // setting unless the fatal log call ends the run.
                                log.fatal(log.eApp.vListReports, "Error clearing raw materials data before writing new data for shop report.", true);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.MaterialChecklist_Welded_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Welded Material Check List");
                                // The integer argument selects the checklist variant: this branch
                                // passes 1, and the threaded, hangers and InstaSeal branches pass
                                // 2, 4 and 5.
                                PDFShopRpt.MaterialCheckList wmcl = new PDFShopRpt.MaterialCheckList(documentLayout, 1, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.PipeSummary_Welded_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Welded Pipe Summary");
                                // Passes 1 here; the threaded pipe summary branch passes 2.
                                PDFShopRpt.PipeSummary ps = new PDFShopRpt.PipeSummary(documentLayout, 1, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.WeldPipeLines_Shop))
                    {
                        // Follows the same rule as the other branches: the sheet must be in the
                        // job and have at least one copy.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Weld Report");
                                // The last argument is false here.
                                PDFShopRpt.WeldedPipeLines pl = new PDFShopRpt.WeldedPipeLines(documentLayout, color_code, false);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.NonWeldedPipes_Shop))
                    {
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Non Weld");
                                // Built once per copy with the pass's color code, like the other
                                // colored sheets.
                                PDFShopRpt.NonWeldedPipes wp = new PDFShopRpt.NonWeldedPipes(documentLayout, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.PipeSketchSummary2_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Pipe Piece Summary");
                                // Uses the same copy loop; only the progress text and sheet class
                                // differ.
                                PDFShopRpt.PipeSketchSummary2 pps = new PDFShopRpt.PipeSketchSummary2(documentLayout, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.WeldByDiameter_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Welded by Diameter");
                                // Uses the same copy loop; only the progress text and sheet class
                                // differ.
                                PDFShopRpt.WeldedByDiameter wbd = new PDFShopRpt.WeldedByDiameter(documentLayout, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.MaterialChecklist_Threaded_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Threaded Material Check List");
                                // Same class as the welded checklist, selected with 2.
                                PDFShopRpt.MaterialCheckList tmcl = new PDFShopRpt.MaterialCheckList(documentLayout, 2, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.PipeSummary_Threaded_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Threaded Pipe Summary");
                                // Same class as the welded pipe summary, selected with 2.
                                PDFShopRpt.PipeSummary tps = new PDFShopRpt.PipeSummary(documentLayout, 2, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.ThreadedMakeOnStockList_Shop))
                    {
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Threaded MakeOn Stock List");
                                // Uses the same copy loop; only the progress text and sheet class
                                // differ.
                                PDFShopRpt.ThreadedMakeOnStockList tn = new PDFShopRpt.ThreadedMakeOnStockList(documentLayout, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.NippleMakeOnStockList_Shop))
                    {
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Nipple MakeOn Stock List");
                                // Shares its class with the By Id branch below and differs only in
                                // the final false argument.
                                PDFShopRpt.NippleMakeOnStockList nn = new PDFShopRpt.NippleMakeOnStockList(documentLayout, color_code, false);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.NippleMakeOnStockListById_Shop))
                    {
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Nipple MakeOn Stock List By Id");
                                // Passes true where the plain nipple list passes false.
                                PDFShopRpt.NippleMakeOnStockList nn = new PDFShopRpt.NippleMakeOnStockList(documentLayout, color_code, true);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.MaterialChecklist_InstaSeal_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "InstaSeal Material Check List");
                                // Selects the checklist variant with 5.
                                PDFShopRpt.MaterialCheckList ismcl = new PDFShopRpt.MaterialCheckList(documentLayout, 5, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.ISPDrop_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                // No color prefix and no color code, so a by-color run repeats
                                // this sheet once per color.
                                PdfUtils.progressHandler("ISP Drop lines");
                                vListReports.reports.common.ISPDrop mcl = new vListReports.reports.common.ISPDrop(documentLayout);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.FabricatedHangers_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                // The progress text has no color prefix, although the constructor
                                // still receives the color code.
                                PdfUtils.progressHandler("Fabricated Hangers");
                                PDFShopRpt.FabricatedHangers tps = new PDFShopRpt.FabricatedHangers(documentLayout, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.Material_Checklist_Hangers_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Hangers Material Check List");
                                // Selects the checklist variant with 4.
                                PDFShopRpt.MaterialCheckList wmcl = new PDFShopRpt.MaterialCheckList(documentLayout, 4, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.AtrCuts_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Hanger Rod Cut list");
                                // Uses the same copy loop; only the progress text and sheet class
                                // differ.
                                PDFShopRpt.AtrCuts cuts = new PDFShopRpt.AtrCuts(documentLayout, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.AtrSummary_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Hanger Rod Cut Optimized Summary");
                                // Uses the same copy loop; only the progress text and sheet class
                                // differ.
                                PDFShopRpt.AtrSummary maHrsum = new PDFShopRpt.AtrSummary(documentLayout, color_code);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.MaterialList_Loose_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Loose Material list");
                                // Each copy builds two objects in order, the material list with
                                // "L" and then the hanger material list with true. Neither
                                // receives the color code.
                                PDFShopRpt.MaterialList ml = new PDFShopRpt.MaterialList(documentLayout, "L");
                                PDFShopRpt.HangerMaterialList hml = new PDFShopRpt.HangerMaterialList(documentLayout, true);
                            }
                        }
                    }
                    else if ((rs.report_type == PDFCommon.ReportOptions.eReportType.ShopReport) && (rs.report_sheet_type == PDFCommon.ReportOptions.eReportSheetType.FabricationReport_Shop))
                    {
                        // If the user selected the sheet to be printed, included in the job and number of copies > 0 create the sheet.
                        if (sheet_in_job && rs.num_copies > 0)
                        {
                            for (int i = 1; (i <= rs.num_copies); i++)
                            {
                                PdfUtils.progressHandler(color_msg + "Fabrication Report");
                                // Last branch of the chain; any sheet type not matched above is
                                // ignored.
                                PDFShopRpt.FabricationReport fr = new PDFShopRpt.FabricationReport(documentLayout, color_code);
                            }
                        }
                    }
                }
            }
            // The result depends only on the is_included count, so a pass can return 0 even though
            // every selected sheet was filtered out by sheet_in_job or had zero copies.
            if (sheets_selected == 0)
            {
                log.info(log.eApp.vListReports, "No sheets selected to print for Shop Report.");
                abort_print = true;
                return -1;
            }
            else
            {
                abort_print = false;
                return 0;
            }
        }

        /// <summary>
        /// Cleanup runs inside try, and the write sits in finally so that the document is still
        /// saved when dropping tables or closing the connection throws.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                // Optimizer tables are dropped only when neither configuration flag is set.
                if ((!configNameSpace.configCommon.isFenmenixMachine) && (!vListReports.reports.common.Options.opt.isVFab))
                {
                    projOptimizer.dropOptTables();
                }

                // When the report type is All, the table connection is left open here.
                if (vListReports.reports.common.Options.opt.reportType != Options.eReportType.All)
                {
                    log.info(log.eApp.vListReports, "Shop - Close Connection");
                    table.close();
                }

            }
            catch (Exception ex)
            {
                // Any exception from the drop or close is caught and logged as fatal with its
                // message rather than rethrown.
                log.fatal(log.eApp.vListReports, ("AddCustomField  error:" + ex.Message), true);
            }
            finally
            {
                if (Options.opt.isVFab)
                {
                    // Only the file name is kept and appended directly to output_folder, so that
                    // folder value must end with a path separator. For example, path
                    // "C:\tmp\shop.pdf" with output_folder "D:\out\" saves to "D:\out\shop.pdf".
                    var file = Path.GetFileName(path);
                    string output_path = vListReports.optimizer.projOptimizer.output_folder + file;
                    documentLayout.Save(output_path);
                }
                else
                {
                    // Outside vFab the layout is written to the path exactly as given.
                    documentLayout.Save(path);
                }
            }
        }

    }
}
