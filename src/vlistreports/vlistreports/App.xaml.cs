/*
 * Drives one report run. Process sets up logging and culture, loads Options from the given JSON
 * file, and in vFab mode overlays project values. It then calls process, which opens the project,
 * prepares report data, runs the optimizer and dispatches on Options.opt.reportType to build one
 * or more PDF reports. All state flows through static objects (Options.opt, vFabProjectInfo.inf,
 * optimizer.projOptimizer, PDFCommon.ReportOptions), so call order matters: options are read
 * before the project opens, and optimization runs before any report is created. vFab runs shut the
 * application down when done; other runs create and close a collapsed MainWindow around the work.
 */
using System.Windows;
using BelsaVia;
using ZenbeRel;
using vListReports.reports.common;
using vReportsNamespace;
using Shop = vReportsNamespace.Shop;
using StockList = vReportsNamespace.StockList;

namespace vListReports
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Entry point for a run. In vFab mode the same jsonFileName is passed to both Options.read
        /// and vFabProjectInfo.read.
        /// </summary>
        public static void Process(string jsonFileName)
        {

            // Logging is initialized before any other call in this class that logs.
            log.init("vList-Reports");
            res.setCulture(config_vList.language, false);

            Options.read(jsonFileName);

            if (Options.opt.isVFab)
            {
                // If the vFab info can't be read, a warning is logged and the run continues with
                // the optimization flag, project name and number as Options.read left them.
                if (vFabProjectInfo.read(jsonFileName) != (int) log.eRet.ok)
                    log.warn(log.eApp.vlist_reports, "vFab Project Information failed to load.");
                else
                {
                    // The boolean vFab flag becomes the integer form passed to optimizeProject:
                    // true gives 1 and false gives 0.
                    Options.opt.do_optimization = vFabProjectInfo.inf.vfab_do_optimization ? 1 : 0;
                    Options.opt.project_name = vFabProjectInfo.inf.vlist_job_name;
                    Options.opt.project_number = vFabProjectInfo.inf.vfab_fab_so;
                }

                // The application exits with the ok code once process returns, whether or not the
                // project opened or any report succeeded, because process reports failures only
                // through the log.
                process();
                Current.Shutdown((int) log.eRet.ok);
            }
            else
            {
                // The window is created before process and closed after it; its constructor
                // minimizes and collapses it, so nothing is shown during the run.
                MainWindow mainWindow = new MainWindow();
                process();
                mainWindow.Close();
            }
        }

        /// <summary>
        /// Opens the project at Options.opt.projectFullPath and, on success, builds the requested
        /// reports. On failure it only logs and returns, so no report data, optimization or report
        /// runs.
        /// </summary>
        public static void process()
        {
            if (fileManager.openProject(true, Options.opt.projectFullPath) == (int) log.eRet.ok)
            {
                // Company details are initialized right after the project opens and before report
                // data is built.
                Company_Info.init();
                
                // Every option is logged before any work starts, so the log records the settings a
                // run used even if a later step fails.
                log.info(log.eApp.vlist_reports, "vfm_project_gid= " + Options.opt.vfm_project_gid);
                log.info(log.eApp.vlist_reports, "vFab Project: " + Options.opt.vfm_project_gid);
                log.info(log.eApp.vlist_reports, "opt_reportType= " + Options.opt.reportType);
                log.info(log.eApp.vlist_reports, "opt_projectFullPath= " + Options.opt.projectFullPath);
                log.info(log.eApp.vlist_reports, "opt_outputPath= " + Options.opt.outputPathName);
                log.info(log.eApp.vlist_reports, "opt_showCompanyInfo= " + Options.opt.ShowCompanyInfo);
                log.info(log.eApp.vlist_reports, "opt_locationGid= " + Options.opt.LocationGid);
                log.info(log.eApp.vlist_reports, "opt_doWelded= " + Options.opt.doWelded);
                log.info(log.eApp.vlist_reports, "opt_doThreaded= " + Options.opt.doThreaded);
                log.info(log.eApp.vlist_reports, "opt_doHangers= " + Options.opt.doHangers);

                log.info(log.eApp.vlist_reports, "opt_doWeldedLabels= " + Options.opt.doWeldLabels);
                log.info(log.eApp.vlist_reports, "opt_doWeldRange= " + Options.opt.doWeldRange);
                log.info(log.eApp.vlist_reports, "opt_WeldFrom= " + Options.opt.wFrom);
                log.info(log.eApp.vlist_reports, "opt_WeldTo= " + Options.opt.wTo);
                log.info(log.eApp.vlist_reports, "opt_doSepWelded= " + Options.opt.doSepWelded);
                log.info(log.eApp.vlist_reports, "opt_doThreadedLabels= " + Options.opt.doThreadLabels);
                log.info(log.eApp.vlist_reports, "opt_doThreadRange= " + Options.opt.doThreadRange);
                log.info(log.eApp.vlist_reports, "opt_ThreadFrom= " + Options.opt.tFrom);
                log.info(log.eApp.vlist_reports, "opt_ThreadTo= " + Options.opt.tTo);
                log.info(log.eApp.vlist_reports, "opt_doNipples= " + Options.opt.doNipples);
                log.info(log.eApp.vlist_reports, "opt_doSepNipples= " + Options.opt.doSepNipples);

                log.info(log.eApp.vlist_reports, "opt_do_ms_cover_page= " + Options.opt.ms_cover_page);
                log.info(log.eApp.vlist_reports, "opt_do_ms_bundle_log= " + Options.opt.ms_bundle_log);
                log.info(log.eApp.vlist_reports, "opt_do_ms_hanger_prod= " + Options.opt.ms_hanger_prod);
                log.info(log.eApp.vlist_reports, "opt_do_ms_load_sheet= " + Options.opt.ms_load_sheet);
                log.info(log.eApp.vlist_reports, "opt_do_ms_weld_coupons= " + Options.opt.ms_weld_coupons);
                log.info(log.eApp.vlist_reports, "opt_do_ms_weld_quality= " + Options.opt.ms_weld_quality);

                // Report data is created once here, ahead of the optimizer and every report
                // builder in the switch below.
                PDFCommon.ReportData.create();

                // MechTee load processing runs for every report type except StockList, including
                // Labels, Quote and All.
                if (Options.opt.reportType != Options.eReportType.StockList)
                {
                    reports.common.data.MechTee.ProcessOnLoad();
                }

                // For every type except Labels, the weld and thread label flags on the shared
                // optimizer are cleared before optimizeProject runs. On a Labels run the flags
                // keep whatever values they already hold.
                if (Options.opt.reportType != Options.eReportType.Labels)
                {
                    optimizer.projOptimizer.doWeldLabels = 0;
                    optimizer.projOptimizer.doThreadLabels = 0;
                }

                // do_optimization is 1 or 0, taken either from the vFab overlay above or from the
                // options file. optResult is kept for the Master case below.
                int optResult = optimizer.projOptimizer.optimizeProject(Options.opt.do_optimization);
                if (optResult == (int)log.eRet.ok)
                {
                    log.info(log.eApp.vlist_reports, "Project Optimized");
                    // Plugs and caps are processed only after a successful optimization.
                    optimizer.projOptimizer.doPlugsAndCaps();
                }
                else
                {
                    // A failed optimization is logged at info level and the run goes on: the
                    // reports below are still built, and the Master case skips loading nipples.
                    log.info(log.eApp.vlist_reports, "Optimization Failed.");
                }

                // Each case follows the same pattern. In vFab mode it resets that report's
                // options, then loads the user options. A result above zero builds the report from
                // projectFullPath; zero or a negative result logs a fatal message.
                switch (Options.opt.reportType)
                {
                    case Options.eReportType.LooseOnly:
                        log.info(log.eApp.vlist_reports, ">> Loose Only Report Selected <<");
                        // Loose Only resets its report options on every run, not just in vFab mode
                        // as the other cases do.
                        PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.LooseOnly);
                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.LooseOnly) > 0)
                            Loose.create(Options.opt.projectFullPath,true);
                        else
                        {
                            // vFab runs pass false as an extra argument to log.fatal; other runs
                            // use the two-argument form.
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "Loose Parts Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "Loose Parts Report Options Failed to Load.");
                        }

                        break;

                    case Options.eReportType.StockList:
                        log.info(log.eApp.vlist_reports, ">> Stocklist Selected <<");
                        if (Options.opt.isVFab)
                            PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.StockList);
                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.StockList) > 0)
                            StockList.create(Options.opt.projectFullPath, true);
                        else
                        {
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "StockList Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "StockList Report Options Failed to Load.");
                        }

                        break;

                    case Options.eReportType.Shop:
                        log.info(log.eApp.vlist_reports, ">> Shop Report Selected <<");
                        if (Options.opt.isVFab)
                            PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.ShopReport);
                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.ShopReport) > 0)
                            Shop.create(Options.opt.projectFullPath, true);
                        else
                        {
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "Shop Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "Shop Report Options Failed to Load.");
                        }

                        break;

                    case Options.eReportType.Field:
                        log.info(log.eApp.vlist_reports, ">> Field Report Selected <<");
                        if (Options.opt.isVFab)
                            PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.Field);
                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.Field) > 0)
                            Field.create(Options.opt.projectFullPath, true);
                        else
                        {
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "Field Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "Field Report Options Failed to Load.");
                        }

                        break;

                    case Options.eReportType.Master:
                        log.info(log.eApp.vlist_reports, ">> Master Sheets Selected <<");
                        if (Options.opt.isVFab)
                            PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.MasterSheets);
                        // Nipples are loaded with the optimizer's optimization_type only when
                        // optimization succeeded. This happens before the Master options are
                        // loaded and the sheets are created.
                        if (optResult == (int)log.eRet.ok)
                            optimizer.Threaded.loadNipples(optimizer.projOptimizer.optimization_type);
                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.MasterSheets) > 0)
                            Master.create(Options.opt.projectFullPath,true);
                        else
                        {
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "Master Sheets Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "Master Sheets Report Options Failed to Load.");
                        }

                        break;

                    // Labels builds no PDF here; the only label-specific step is that the
                    // optimizer's label flags were left untouched above.
                    case Options.eReportType.Labels:
                        log.info(log.eApp.vlist_reports, ">> Labels Selected <<");

                        break;

                    // All builds Shop, Field, Master Sheets and StockList, in that order; Loose
                    // Only isn't included. Each report's options load on their own, and each
                    // failure gets its own log.fatal call before the next report's options are
                    // loaded.
                    case Options.eReportType.All:
                        log.info(log.eApp.vlist_reports, ">> ALL Reports Selected <<");
                        if (Options.opt.isVFab)
                        {
                            // All four option sets are reset up front in vFab mode, before any of
                            // them is loaded.
                            PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.ShopReport);
                            PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.StockList);
                            PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.Field);
                            PDFCommon.ReportOptions.initialize_report_options(PDFCommon.ReportOptions.eReportType.MasterSheets);
                        }

                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.ShopReport) > 0)
                            Shop.create(Options.opt.projectFullPath,true);
                        else
                        {
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "Shop Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "Shop Report Options Failed to Load.");
                        }
                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.Field) > 0)
                            Field.create(Options.opt.projectFullPath,true);
                        else
                        {
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "Field Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "Field Report Options Failed to Load.");
                        }
                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.MasterSheets) > 0)
                            Master.create(Options.opt.projectFullPath,true);
                        else
                        {
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "Master Sheets Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "Master Sheets Report Options Failed to Load.");
                        }

                        if (PDFCommon.ReportOptions.load_user_options(PDFCommon.ReportOptions.eReportType.StockList) > 0)
                            StockList.create(Options.opt.projectFullPath, true);
                        else
                        {
                            if (Options.opt.isVFab)
                                log.fatal(log.eApp.vlist_reports, "StockList Report Options Failed to Load.", false);
                            else
                                log.fatal(log.eApp.vlist_reports, "StockList Report Options Failed to Load.");
                        }

                        log.info(log.eApp.vlist_reports, "All Reports - Close Connection");
                        // Only the All case closes the table connection after its reports.
                        table.close();
                        break;

                    // Quote and any unlisted type do nothing further after optimization.
                    case Options.eReportType.Quote:
                    default:
                        break;
                }
            }
            else
                log.info(log.eApp.vlist_reports, "Failed to open project.");
        }
    }
}
