/*
 * Drives the field report. GenerateReport builds one PdfDocumentLayout and runs one doReport pass
 * per job color, or a single uncolored pass, and Save then writes that layout to a file. Each pass
 * walks the field sheets in configured order and decides for each one whether it fits the enabled
 * work categories (welded, threaded, hangers). It then constructs the matching page objects on the
 * shared layout, once per copy. All passes append to the same document, so GenerateReport must run
 * before Save. Save also drops optimizer tables and closes the connection, depending on machine,
 * vFab mode and report type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Atalasoft.PdfDoc.Generating.Shapes;
using configNameSpace;
using Newtonsoft.Json.Linq;
using PDFCommon;
using vListReports.optimizer;
using vListReports.reports.common;
using BelsaVia;
using ZenbeRel;

namespace PDFFieldRpt
{
    public class FieldRptManager
    {
        /// <summary>
        /// GenerateReport creates this and every pass shares it; it stays null until GenerateReport
        /// has run, and Save depends on it.
        /// </summary>
        private PdfDocumentLayout documentLayout;

        public FieldRptManager()
        {
        }

        /// <summary>
        /// Color passes run only in the ByColor and ByColorById modes; any other mode gets one pass
        /// with the default "None" color.
        /// </summary>
        public void GenerateReport()
        {
            Company_Info.read();
            documentLayout = new PdfDocumentLayout();
            if (projOptimizer.optimization_type == projOptimizer.eOptimizationType.ByColor ||
                projOptimizer.optimization_type == projOptimizer.eOptimizationType.ByColorById)
            {
                // A zero from loadColors gives one uncolored pass. A positive count with an empty
                // jobColors list runs no pass at all.
                if (projOptimizer.loadColors() > 0)
                {
                    if (projOptimizer.jobColors.Count > 0)
                    {
                        // Each color appends its pages to the same document, in jobColors order.
                        foreach (string color_code in projOptimizer.jobColors)
                        {
                            doReport(color_code);
                        }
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

        /// <summary>
        /// Returns 0 in every case; its output goes to documentLayout, and color_code is passed to
        /// the color-aware pages.
        /// </summary>
        public int doReport(string color_code = "None")
        {
            string scol = "";

            bool hasPages = false;
            if (color_code != "None")
            {
                // scol prefixes some progress messages, for example "[C1] Cover Page"; the
                // messages without it stay the same in every color pass.
                scol = "[" + color_code + "] ";
            }
            // Without any report selection the pass produces nothing, even though the sheets
            // themselves come from sheets_in_order.
            if (ReportOptions.report_selection != null && ReportOptions.report_selection.Count > 0)
            {
                List<ReportOptions.Report_Setting> sheets = new System.Collections.Generic.List<ReportOptions.Report_Setting>();
                foreach (ReportOptions.Report_Setting sheet in ReportOptions.sheets_in_order(ReportOptions.eReportType.Field))
                {
                    // hasPages is recomputed for each sheet. With all three categories enabled
                    // every sheet qualifies; otherwise a sheet qualifies only when one of its in_
                    // flags matches an enabled category. For example, doWelded 1, doThreaded 0 and
                    // doHangers 1 with a sheet whose only flag is in_threaded gives false, so that
                    // sheet is skipped.
                    if (projOptimizer.doWelded == 1 && projOptimizer.doThreaded == 1 && projOptimizer.doHangers == 1)
                    {
                        hasPages = true;
                    }
                    else
                    {
                        hasPages = false;
                        if (sheet.in_welded == 1 && projOptimizer.doWelded == 1)
                            hasPages = true;
                        if (sheet.in_threaded == 1 && projOptimizer.doThreaded == 1)
                            hasPages = true;
                        if (sheet.in_hangers == 1 && projOptimizer.doHangers == 1)
                            hasPages = true;
                    }

                    // In vFab mode the vFab cover page is added once per pass, regardless of
                    // hasPages and num_copies; otherwise a CoverPage is added per copy, only for a
                    // qualifying sheet.
                    if (sheet.report_sheet_type == ReportOptions.eReportSheetType.Material_Checklist_Hangers_Shop)
                    {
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
                    else if (sheet.report_sheet_type == ReportOptions.eReportSheetType.PipeSketchSummary2_Shop)
                    {
                        if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                for (int i = 0; i < sheet.num_copies; i++)
                                {
                                    // ListingErrors takes no color, so it is constructed again in
                                    // every color pass with the same progress text.
                                    PdfUtils.progressHandler("Listing Errors");
                                    new ListingErrors(documentLayout);
                                }
                            }
                        }
                    }
                    else if (sheet.report_sheet_type == ReportOptions.eReportSheetType.ThreadedMakeOnStockList_Shop)
                    {
                        if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                // Raw material rows are cleared before the copy loop and again
                                // before each later copy, so every copy writes the same twelve
                                // material types onto empty rows.
                                if (ReportData.clearRawMaterials() == 0)
                                {
                                    for (int i = 0; i < sheet.num_copies; i++)
                                    {
                                        if (i > 0) ReportData.clearRawMaterials();
                                        PdfUtils.progressHandler(scol + "Fab Materials");

                                        // The twelve material types are written in this fixed
                                        // order with the same color and category flags, and
                                        // RawMaterials is constructed only after all of them.
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.Pipe, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.WeldedFittings, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.WeldedOutlets, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.ThreadedFittings, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.Nipples, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.InstaDrop, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.InstaFittings, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.Hangers, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.Rod, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.Studs, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.Loose, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                        ReportData.writeRawMaterials(ReportData.eMaterialType.LooseISP, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);

                                        // RawMaterials receives the same color and category flags
                                        // that were used for writing.
                                        new RawMaterials(documentLayout, color_code, projOptimizer.doWelded, projOptimizer.doThreaded, projOptimizer.doHangers);
                                    }
                                }
                                else
                                {
                                    log.fatal(log.eApp.DataProcessing, "Error clearing raw materials data before writing field report data.", true);
                                }
                            }
                        }
                    }
                    else if (sheet.report_sheet_type == ReportOptions.eReportSheetType.PipeSummary_Threaded_Shop)
                    {
                        if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                for (int i = 0; i < sheet.num_copies; i++)
                                {
                                    PdfUtils.progressHandler(scol + "Threaded MakeOn Stock List");
                                    // The page objects built in these copy loops are not kept in
                                    // any variable.
                                    new ThreadedMakeOnStockList(documentLayout, color_code);
                                }
                            }
                        }
                    }
                    else if (sheet.report_sheet_type == ReportOptions.eReportSheetType.PipeSummary_Welded_Shop)
                    {
                        if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                for (int i = 0; i < sheet.num_copies; i++)
                                {
                                    PdfUtils.progressHandler(scol + "Weld Report");
                                    new WeldedPipeLines(documentLayout, color_code, false);
                                }
                            }
                        }
                    }
                    else if (sheet.report_sheet_type == ReportOptions.eReportSheetType.RawMaterials_Shop)
                    {

                        if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                for (int i = 0; i < sheet.num_copies; i++)
                                {
                                    PdfUtils.progressHandler(scol + "Non Weld");
                                    new NonWeldedPipes(documentLayout, color_code);
                                }
                            }
                        }
                    }
                    else if (sheet.report_sheet_type == ReportOptions.eReportSheetType.NonWeldedPipes_Shop)
                    {

                        if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                for (int i = 0; i < sheet.num_copies; i++)
                                {
                                    PdfUtils.progressHandler("ISP Drop lines");
                                    // ISPDrop takes no color either, so each color pass constructs
                                    // it again.
                                    new ISPDrop(documentLayout);
                                }
                            }
                        }
                    }
                    else if (sheet.report_sheet_type == ReportOptions.eReportSheetType.MaterialChecklist_InstaSeal_Shop)
                    {

                        if (hasPages)
                        {
                            if (sheet.num_copies > 0)
                            {
                                for (int i = 0; i < sheet.num_copies; i++)
                                {
                                    // Each copy appends this color's fabricated hanger pages and
                                    // then the loose hanger material list. That list is read
                                    // without a color, so every color pass repeats it. Either
                                    // constructor adds nothing when its query returns no rows.
                                    PdfUtils.progressHandler("Fabricated Hangers");
                                    new FabricatedHangers(documentLayout, color_code);
                                    new HangerMaterialList(documentLayout, true);
                                }
                            }
                        }
                    }
                }
            }
            return (0);
        }
        /// <summary>
        /// Cleanup errors are caught and logged, and the finally block saves the document whether
        /// or not the cleanup threw.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                // Cleanup and save rules match LooseOnlyRptManager.Save: tables are kept on
                // isFenmenixMachine and in vFab, and the connection stays open for report type
                // All.
                if (!configCommon.isFenmenixMachine && !Options.opt.isVFab)
                {
                    projOptimizer.dropOptTables();

                }
                // When the report type is not All, the shared table connection is closed here
                // before the document is saved.
                if (Options.opt.reportType != Options.eReportType.All)
                {
                    log.info(log.eApp.DataProcessing, "Field - Close Connection");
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
                    // In vFab mode only the file name of path is kept and appended to
                    // output_folder by plain string concatenation, so output_folder must end with
                    // a directory separator. Here @fn is just the identifier fn.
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
