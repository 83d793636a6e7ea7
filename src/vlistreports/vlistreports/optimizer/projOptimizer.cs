/*
 * Runs the pipe and threaded-rod cutting optimization for a project and records its results in
 * SQLite. All state lives in static settings that load_options copies from Options.opt and the
 * project table. optimizeProject first rebuilds the opt_* tables and indexes when optimization is
 * on, loads options and sizes, then hands welded pipes, threaded pipes and ATR rods in turn to the
 * Welded, Threaded and Atr classes, stopping at the first failing stage. Progress text goes to
 * subscribers of Event through progressHandler, and status lines go through opt_log to both the
 * application log and the opt_log table. HTML fabrication and weld reports, plug-and-cap parts and
 * end prep labor are produced by separate public calls that read the lists the optimization leaves
 * in Welded and Threaded.
 */
using Atalasoft.PdfDoc.Generating.Rendering;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelsaVia;
using vListReports.reports.common;
using configNameSpace;

namespace vListReports.optimizer
{
    /// <summary>
    /// Every member is static, so the option values, jobColors and byColor are shared across the
    /// process, and each call sees what the last load_options or optimizeProject left behind.
    /// Methods mostly report through integer codes (0 for success, -1 for failure) or booleans
    /// rather than by throwing.
    /// </summary>
    public static class projOptimizer
    {
        /// <summary>
        /// Starts as ById and keeps that value until load_options overwrites it from Options.opt.
        /// </summary>
        public static eOptimizationType optimization_type { get; set; } = eOptimizationType.ById;
        /// <summary>
        /// Stays null until loadColors gets a reader; each such call replaces it with a fresh list
        /// rather than appending.
        /// </summary>
        public static List<string> jobColors = null;
        /// <summary>
        /// Filled by load_options from Options.opt.projectFullPath; the two file name properties
        /// below derive from it.
        /// </summary>
        public static string project_full_path { get; set; }

        /// <summary>
        /// Yields an empty string when the path is null or names no existing file, because
        /// File.Exists returns false in both cases and the name is read only inside that check.
        /// </summary>
        public static string project_file_name
        {
            get
            {
                string fileName = "";
                if (File.Exists(project_full_path))
                {
                    fileName = Path.GetFileName(project_full_path);
                }
                return fileName;
            }
        }

        /// <summary>
        /// Same rule as project_file_name: empty unless the file exists, otherwise the name with
        /// its extension removed.
        /// </summary>
        public static string project_file_name_no_ext
        {
            get
            {
                string fileName = "";
                if (File.Exists(project_full_path))
                {
                    fileName = Path.GetFileNameWithoutExtension(project_full_path);
                }
                return fileName;
            }
        }

        /// <summary>
        /// Both hold integer casts of Options.opt values taken in load_options.
        /// </summary>
        public static int source { get; set; }
        public static int report_type { get; set; }
        /// <summary>
        /// Set by load_options; doPlugsAndCaps uses it to choose whether the cap and plug setting
        /// comes from Options.opt or from the project table.
        /// </summary>
        public static bool is_vfab { get; set; }

        public static bool is_vlist { get; set; }
        public static string project_number { get; set; }
        public static string project_name { get; set; }
        public static Guid vfm_project_gid { get; set; }
        /// <summary>
        /// Integer switches whose defaults hold until load_options runs. In this file only
        /// doWeldLabels and doThreadLabels are compared, each against 1, to decide whether labels
        /// are generated.
        /// </summary>
        public static int doWelded { get; set; } = 1;
        public static int doThreaded { get; set; } = 1;
        public static int doHangers { get; set; } = 1;
        public static bool doStuds { get; set; } = true;
        public static int doLoose { get; set; } = 0;
        /// <summary>
        /// Set in optimizeProject after options are loaded: true only for ByColor and ByColorById.
        /// It is passed to every optimizer call.
        /// </summary>
        static bool byColor { get; set; } = false;
        public static int doWeldLabels { get; set; } = 0;
        public static int doSepWelded { get; set; } = 0;
        public static int doThreadLabels { get; set; } = 0;
        public static int doNipples { get; set; } = 0;
        public static int doSepNipples { get; set; } = 0;
        public static int doWeldRange { get; set; } = 0;
        public static int wFrom { get; set; } = 0;
        public static int wTo { get; set; } = 0;
        public static int doThreadRange { get; set; } = 0;
        public static int tFrom { get; set; } = 0;
        public static int tTo { get; set; } = 0;
        /// <summary>
        /// Switches taken from Options.opt by load_options; this file does not read them after
        /// that.
        /// </summary>
        public static bool ms_cover_page { get; set; } = true;
        public static bool ms_bundle_log { get; set; } = true;
        public static bool ms_weld_coupons { get; set; } = true;
        public static bool ms_load_sheet { get; set; } = true;
        public static bool ms_weld_quality { get; set; } = true;
        public static bool ms_hanger_prod { get; set; } = true;
        /// <summary>
        /// printFabricationHTML joins this folder and the project name with plain string
        /// concatenation, so the value must end with a path separator. load_options replaces it
        /// with Options.opt.outputPathName.
        /// </summary>
        public static string output_folder = @"C:\ProgramData\Viking\vList\work\";

        /// <summary>
        /// Collects every distinct color used by the project, stores them in jobColors and returns
        /// their count. It returns 0 when no reader is obtained and -1 when the query throws.
        /// </summary>
        public static int loadColors()
        {
            int rValue = 0;
            string sqlStr = "";
            // UNION merges the seven single-column selects and drops duplicate names across
            // tables, and the result column takes the name color_code from the first select, which
            // is why the reader looks up that name for every row. The `<> 'None'` tests also
            // exclude NULL colors, since a comparison with NULL is never true in SQL.
            sqlStr =  "select distinct color_code from opt_pipe_pieces where color_code <> 'None' UNION select distinct color from opt_atr where color <> 'None' UNION select distinct color_name from opt_atr_pieces where color_name <> 'None' UNION select distinct color_name from ThreadPieces where color_name <> 'None' UNION select distinct color_name from WeldPieces where color_name <> 'None' UNION select distinct color_name from HangerLines where color_name <> 'None' UNION select distinct color_name from ISPDropPieces where color_name <> 'None' order by color_code;";
            try
            {
                SQLiteDataReader reader = SqlUtils.reader(sqlStr);
                // The early return happens before jobColors is replaced, so a null reader leaves
                // the list from any earlier call in place.
                if (reader == null)
                {
                    return 0;  // return 0 colors.
                }
                jobColors = new List<string>();
                while (reader.Read())
                {
                    try
                    {
                        // ToString turns every row into text, so each value returned by the query
                        // adds one entry and raises rValue by one.
                        var color_code = reader["color_code"].ToString();
                        jobColors.Add(color_code);
                        rValue++;
                    }
                    catch (Exception ex)
                    {
                        reader.Close();
                        opt_log("Load Colors error - " + ex.ToString(), "ERR");
                    }
                }
                reader.Close();
                return rValue;
            }
            catch (Exception e)
            {
                opt_log("Load Colors error - " + e.ToString(), "ERR");
                // The -1 keeps a query failure apart from a project that simply has no colors,
                // which returns 0.
                return -1;
            }
        }

        /// <summary>
        /// Copies every report and optimization setting from Options.opt into the static fields and
        /// returns 0, or returns -1 after logging if any read throws. Fields assigned before the
        /// exception keep their new values.
        /// </summary>
        public static int load_options()
        {
            try
            {
                opt_log("Loading Report Options...", "MSG");

                // For vFab the project number and name come from the options, otherwise from the
                // loaded project record in table.project.
                if (Options.opt.isVFab == true)
                {
                    project_number = Options.opt.project_number;
                    project_name = Options.opt.project_name;
                }
                else
                {
                    project_name = table.project.ProjectName;
                    project_number = table.project.ProjectNumber;
                }

                output_folder = Options.opt.outputPathName;

                // The integer cast does not check the range, so a value other than 1 to 4 becomes
                // an unnamed enum value. byColor is then false and printFabricationHTML prints its
                // unknown label.
                optimization_type = (projOptimizer.eOptimizationType)Options.opt.optimization_type;
                doHangers = Options.opt.doHangers;
                doStuds = Options.opt.doStuds;
                doThreaded = Options.opt.doThreaded;
                doWelded = Options.opt.doWelded;

                doThreadLabels = Options.opt.doThreadLabels;
                doThreadRange = Options.opt.doThreadRange;
                tFrom = Options.opt.tFrom;
                tTo = Options.opt.tTo;

                doWeldLabels = Options.opt.doWeldLabels;
                doWeldRange = Options.opt.doWeldRange;
                wFrom = Options.opt.wFrom;
                wTo = Options.opt.wTo;

                doNipples = Options.opt.doNipples;
                doSepNipples = Options.opt.doSepNipples;
                doSepWelded = Options.opt.doSepWelded;

                ms_cover_page = Options.opt.ms_cover_page;
                ms_bundle_log = Options.opt.ms_bundle_log;
                ms_hanger_prod = Options.opt.ms_hanger_prod;
                ms_weld_coupons = Options.opt.ms_weld_coupons;
                ms_load_sheet = Options.opt.ms_load_sheet;
                ms_weld_quality = Options.opt.ms_weld_quality;

                // The path, source, report type and product flags are read last, so any earlier
                // failure leaves them at their previous values.
                project_full_path = Options.opt.projectFullPath;
                source = (int)Options.opt.source;
                report_type = (int)Options.opt.reportType;
                is_vfab = Options.opt.isVFab;
                is_vlist = Options.opt.isVList;
                vfm_project_gid = Options.opt.vfm_project_gid;

                return 0;
            }
            catch (Exception ex)
            {
                opt_log("ERROR Loading Report Options:" + ex.ToString(), "ERR");
                return -1;
            }
        }

        /// <summary>
        /// Runs one optimization pass and returns 0 on success or -1 on failure. When doOpt is 1
        /// the opt tables are rebuilt and welded, threaded and ATR material is optimized. With any
        /// other value only options and sizes are loaded and the skipped stages are logged.
        /// </summary>
        public static int optimizeProject(int doOpt)
        {
            Stopwatch stopWatch = Stopwatch.StartNew();
            try
            {
                // Initialization has to come first: it creates the opt tables the later stages
                // write to and loads the options that the byColor line below reads.
                if (!InitializeOptimization(doOpt)) return -1;
                if (!LoadCommonData()) return -1;

                // Computed here, after load_options has set optimization_type, so it never
                // reflects the previous run. For example, type 4 (ByColorById) gives true and type
                // 2 (ById) gives false.
                byColor = (optimization_type == eOptimizationType.ByColor || optimization_type == eOptimizationType.ByColorById);

                // The three stages run in this order and any false result returns -1 at once, so a
                // welded failure means threaded and ATR are not attempted. A stage with nothing to
                // do returns true and the next one still runs.
                if (doOpt == 1)
                {
                    if (!ProcessWeldedPipes()) return -1;
                    if (!ProcessThreadedPipes()) return -1;
                    if (!ProcessAtr()) return -1;
                }
                else
                {
                    LogSkippedOptimization();
                }

                return 0;
            }
            catch (Exception ex)
            {
                opt_log("Optimize Error - " + ex.ToString(), "ERR");
                return -1;
            }
            finally
            {
                // Runs on every exit path, including the early -1 returns and caught exceptions,
                // so the completion message and timing are logged even after a failure.
                FinalizeOptimization(stopWatch);
            }
        }

        /// <summary>
        /// Returns false if table creation, index creation or option loading fails. The opt tables
        /// are rebuilt only when doOpt is 1, but options are loaded in both cases.
        /// </summary>
        private static bool InitializeOptimization(int doOpt)
        {
            try
            {
                if (doOpt == 1)
                {
                    log.info(log.eApp.OPT, ">> OPTIMIZATION IS ON <<");
                    // getOptTables must run before generateViews, because generateViews creates
                    // indexes on opt_pipe_pieces, opt_stock_pipes and opt_pipe_outlets, which
                    // exist only after the drop and create.
                    if (getOptTables() != 0) return false;
                    if (generateViews() != 0) return false;
                }
                else
                {
                    log.info(log.eApp.OPT, ">> OPTIMIZATION IS OFF <<");
                }

                // This call happens after the opt_log table has been recreated, so its "Loading
                // Report Options" entry goes into the fresh table when optimization is on.
                if (load_options() != 0) return false;

                progressHandler("Optimizing Project");
                return true;
            }
            catch (Exception ex)
            {
                opt_log("Initialization Error - " + ex.ToString(), "ERR");
                return false;
            }
        }

        /// <summary>
        /// Loads the pipe size data through a new Sizes object. It runs whether optimization is on
        /// or off, and a nonzero result from loadSizes fails the pass.
        /// </summary>
        private static bool LoadCommonData()
        {
            try
            {
                Sizes sizes = new Sizes();
                if (sizes.loadSizes() != 0)
                {
                    opt_log("Failed to load sizes", "ERR");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                opt_log("Load Common Data Error - " + ex.ToString(), "ERR");
                return false;
            }
        }

        /// <summary>
        /// Runs the welded pipeline: reset, load job pipes, reset the fabrication list, build stock
        /// pipes, optimize, then save. An empty result at any step returns true so later stages
        /// still run, while a reset, optimize or save failure returns false.
        /// </summary>
        private static bool ProcessWeldedPipes()
        {
            try
            {
                // The reset comes before any loading so nothing from an earlier run in this
                // process is mixed into the new lists.
                if (Welded.resetAllWelded() != 0)
                {
                    opt_log("Failed to reset welded data", "ERR");
                    return false;
                }

                progressHandler("Loading Welded Pipes");
                opt_log("Loading Welded Pipes", "MSG");
                // Any result of zero or below, including a negative code, is taken as "no welded
                // pipes" and ends the stage with success.
                if (Welded.loadWeldedPipes(optimization_type) <= 0)
                {
                    opt_log("No Welded Pipes", "MSG");
                    return true;
                }

                opt_log("Reset Welded Data", "MSG");
                if (Welded.resetWeldedFabricationList() != 0)
                {
                    opt_log("Failed to reset welded fabrication list", "ERR");
                    return false;
                }

                opt_log("Generating Welded Stock Pipes", "MSG");
                // Stock pipes are built only after the fabrication list has been reset, and a
                // count of zero or below again ends the stage without error.
                if (Welded.loadWeldedStockPipes() <= 0)
                {
                    opt_log("No Welded Lines", "MSG");
                    return true;
                }

                progressHandler("Optimizing Welded Pipes");
                opt_log("Optimizing Welded", "MSG");
                if (Welded.optimizeWeldFabPipes(byColor) != 0)
                {
                    opt_log("Welded optimization failed", "ERR");
                    return false;
                }
                opt_log("Welded Optimized", "MSG");

                // Optimization can succeed and still leave the fabrication list empty; nothing is
                // saved in that case.
                if (Welded.weldedFabricationList.Count == 0)
                {
                    opt_log("No Outlets", "MSG");
                    return true;
                }

                return SaveWeldedData();
            }
            catch (Exception ex)
            {
                opt_log("Process Welded Pipes Error - " + ex.ToString(), "ERR");
                return false;
            }
        }

        /// <summary>
        /// Assigns gids and then writes the welded stock pipes, cut pieces and outlets, optionally
        /// followed by welded labels. Only a gid failure or a thrown exception returns false.
        /// </summary>
        private static bool SaveWeldedData()
        {
            try
            {
                opt_log("Saving Welded", "MSG");
                progressHandler("Saving Welded Pipes");

                // Gids come first because the written rows are linked through gid columns such as
                // opt_pipe_pieces.opt_stock_pipe_gid and opt_pipe_outlets.opt_pipe_piece_gid.
                if (Welded.assignGuids() != 0)
                {
                    opt_log("Error assigning Welded GUIDs", "ERR");
                    return false;
                }

                // The return values of the three write calls are not examined, so these calls do
                // not decide the result of this method.
                Welded.writeStockPipesAsync();
                Welded.writePipesPiecesAsync();
                Welded.writeOutletsAsync();

                // Labels are generated only when the weld label option is exactly 1, using a new
                // label object that is initialized before use.
                if (doWeldLabels == 1)
                {
                    opt_log("Generating Welded Labels", "MSG");
                    progressHandler("Generating Welded Labels");
                    Zebra_Labels_vlist Zebra_Labels = new Zebra_Labels_vlist();
                    Zebra_Labels.doInit();
                    Zebra_Labels.doWeldedLabels();
                }

                opt_log("Welded Saved", "MSG");
                return true;
            }
            catch (Exception ex)
            {
                opt_log("Save Welded Data Error - " + ex.ToString(), "ERR");
                return false;
            }
        }

        /// <summary>
        /// Mirrors ProcessWeldedPipes for threaded pipe: reset, load, reset the fabrication list,
        /// build stock pipes, optimize with byColor, then save. Empty results end the stage with
        /// true and failures return false.
        /// </summary>
        private static bool ProcessThreadedPipes()
        {
            try
            {
                if (Threaded.resetAllThreaded() != 0)
                {
                    opt_log("Failed to reset threaded data", "ERR");
                    return false;
                }

                progressHandler("Loading Threaded Pipes");
                opt_log("Loading Threaded pipes", "MSG");
                // As in the welded stage, zero or a negative count both mean there is nothing to
                // optimize.
                if (Threaded.loadThreadedPipes(optimization_type) <= 0)
                {
                    opt_log("No Threaded Pipes?", "MSG");
                    return true;
                }

                opt_log("Reset Optimization Data", "MSG");
                if (Threaded.resetThreadedFabricationList() != 0)
                {
                    opt_log("Failed to reset threaded fabrication list", "ERR");
                    return false;
                }

                opt_log("Generating Threaded Stock Pipes", "MSG");
                if (Threaded.loadThreadedStockPipes() <= 0)
                {
                    opt_log("No Thread Stock Pipes", "MSG");
                    return true;
                }

                progressHandler("Optimizing Threaded Pipes");
                opt_log("Optimizing Threaded", "MSG");
                if (Threaded.optimizeThreadFabPipes(byColor) != 0)
                {
                    opt_log("Threaded optimization failed", "ERR");
                    return false;
                }
                opt_log("Threaded Optimized", "MSG");

                if (Threaded.threadedFabricationList.Count == 0)
                {
                    opt_log("No Threaded Fab Pipes", "MSG");
                    return true;
                }

                return SaveThreadedData();
            }
            catch (Exception ex)
            {
                opt_log("Process Threaded Pipes Error - " + ex.ToString(), "ERR");
                return false;
            }
        }

        /// <summary>
        /// Assigns threaded gids before writing stock pipes and pieces, then makes threaded labels
        /// when doThreadLabels is 1. Unlike the welded save there is no outlet write.
        /// </summary>
        private static bool SaveThreadedData()
        {
            try
            {
                opt_log("Saving Threaded Pipes", "MSG");
                progressHandler("Saving Threaded Pipes");

                if (Threaded.assignGuids() != 0)
                {
                    opt_log("Error assigning Threaded GUIDs", "ERR");
                    return false;
                }

                Threaded.writeStockPipesAsync();
                Threaded.writePipesPiecesAsync();

                if (doThreadLabels == 1)
                {
                    opt_log("Generating Threaded Labels", "MSG");
                    progressHandler("Generating Threaded Labels");
                    Zebra_Labels_vlist Zebra_Labels = new Zebra_Labels_vlist();
                    Zebra_Labels.doInit();
                    Zebra_Labels.doThreadedLabels();
                }

                opt_log("Threaded Saved", "MSG");
                return true;
            }
            catch (Exception ex)
            {
                opt_log("Save Threaded Data Error - " + ex.ToString(), "ERR");
                return false;
            }
        }

        /// <summary>
        /// Optimizes all-thread rod: load job rods, load studs, load stock rods, optimize, then
        /// write pieces, rods, studs and couplings. Unlike the pipe stages, nothing is reset first.
        /// </summary>
        private static bool ProcessAtr()
        {
            try
            {
                if (Atr.loadJobRods() <= 0)
                {
                    opt_log("No ATR rods found", "MSG");
                    return true;
                }

                progressHandler("Processing ATR");
                // The stud load result only decides whether "Loaded Studs" is logged; a -1 there
                // does not stop the stage.
                if (Atr.loadStuds() != -1)
                {
                    opt_log("Loaded Studs", "MSG");
                }

                if (Atr.loadStockRods() <= 0)
                {
                    opt_log("No ATR stock rods found", "MSG");
                    return true;
                }

                progressHandler("Optimizing ATR");
                if (Atr.optimizeRods(byColor) != 0)
                {
                    opt_log("Optimize ATR Error", "ERR");
                    return false;
                }

                // The four write calls run in this order and their return values are not checked,
                // so the stage reports true once optimizeRods has returned 0.
                Atr.writeAtrPieces();
                Atr.writeAtr();
                Atr.writeAtrStuds();
                Atr.writeRodCouplings();

                return true;
            }
            catch (Exception ex)
            {
                opt_log("Process ATR Error - " + ex.ToString(), "ERR");
                return false;
            }
        }

        /// <summary>
        /// opt_log already forwards each message to log.info with an "opt- " prefix, so each skip
        /// notice ends up in the application log twice, once with the prefix and once without.
        /// </summary>
        private static void LogSkippedOptimization()
        {
            opt_log("Skipped Welded - Optimization Off", "MSG");
            opt_log("Skipped Threaded - Optimization Off", "MSG");
            opt_log("Skipped ATR - Optimization Off", "MSG");
            
            log.info(log.eApp.OPT, "Skipped Welded - Optimization Off");
            log.info(log.eApp.OPT, "Skipped Threaded - Optimization Off");
            log.info(log.eApp.OPT, "Skipped ATR - Optimization Off");
        }

        /// <summary>
        /// Reports completion, logs stock pipe and piece counts for both pipe types, and logs the
        /// elapsed time. Because it is called from a finally block, its own errors are caught and
        /// only logged, so they cannot replace the result being returned.
        /// </summary>
        private static void FinalizeOptimization(Stopwatch stopWatch)
        {
            try
            {
                progressHandler("Optimization Complete!");
                // The counts are read from the Welded and Threaded statics whatever stage was
                // reached, so after an early failure or with optimization off they hold whatever
                // those classes currently contain.
                opt_log($"Utilized {Welded.stock_pipe_count} pipes to fabricate {Welded.pipe_piece_count} welded pieces", "MSG");
                opt_log($"Utilized {Threaded.stock_pipe_count} pipes to fabricate {Threaded.pipe_piece_count} threaded pieces", "MSG");

                stopWatch.Stop();
                TimeSpan ts = stopWatch.Elapsed;
                // The Stopwatch was started before initialization, so the timing includes table
                // rebuilding, option loading and size loading. See ToReadableString for the output
                // format.
                opt_log("Optimization took " + ts.ToReadableString(), "MSG");
            }
            catch (Exception ex)
            {
                opt_log("Finalization Error - " + ex.ToString(), "ERR");
            }
        }

        //gets/creates Optimization Tables.
        public static int getOptTables()
        {
            // Drops the eight opt tables (opt_log among them) and recreates them, returning -1 if
            // any creation fails. Creation stops at the first failure, so the tables after that
            // one do not exist.
            try
            {
                // Dropping a table in SQLite also drops its indexes, which lets generateViews
                // create its indexes again without name clashes.
                SqlUtils.execute("drop table IF EXISTS opt_stock_pipes; " +
                                        "drop table IF EXISTS opt_pipe_pieces; " +
                                        "drop table IF EXISTS opt_pipe_outlets; " +
                                        "drop table IF EXISTS opt_raw_materials; " +
                                        "drop table IF EXISTS opt_atr; " +
                                        "drop table IF EXISTS opt_atr_pieces; " +
                                        "drop table IF EXISTS opt_atr_studs; " +
                                        "drop table IF EXISTS opt_log; ");
                // opt_log is created first so that log rows can be stored again; between the drop
                // and this call, opt_log inserts fail and are silently ignored.
                if (genOptLog() != 0) { return -1; }
                if (genOptStockPipes() != 0) { return -1; }
                if (genOptPipePieces() != 0) { return -1; }
                if (genOptPipeOutlets() != 0) { return -1; }
                if (genOptRawMaterials() != 0) { return -1; }
                if (genOptFabAtr() != 0) { return -1; }
                if (genOptFabAtrPieces() != 0) { return -1; }
                if (genOptFabAtrStuds() != 0) { return -1; }
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Drops the same data tables as getOptTables but keeps opt_log, so the log rows survive.
        /// It returns -1 only if the statement throws.
        /// </summary>
        public static int dropOptTables()
        {
            try
            {
                SqlUtils.execute("drop table IF EXISTS opt_stock_pipes; " +
                                        "drop table IF EXISTS opt_pipe_pieces; " +
                                        "drop table IF EXISTS opt_pipe_outlets; " +
                                        "drop table IF EXISTS opt_raw_materials; " +
                                        "drop table IF EXISTS opt_atr; " +
                                        "drop table IF EXISTS opt_atr_pieces; " +
                                        "drop table IF EXISTS opt_atr_studs; ");
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Creates the table that opt_log inserts into. There is no IF NOT EXISTS, so the call
        /// throws and returns -1 when the table is already present; getOptTables drops it first to
        /// avoid that.
        /// </summary>
        public static int genOptLog()
        {
            try
            {
                SqlUtils.executeNonQuery("CREATE TABLE 'opt_log'" +
                                        "(" +
                                        "  'id'  INTEGER," +
                                        "  'msg' TEXT," +
                                        "  'msg_type'  TEXT," +
                                        "  'created_at'  TEXT," +
                                        "  PRIMARY KEY('id' AUTOINCREMENT)" +
                                        "); ");
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Drops three report views and then indexes the gid and link columns of the pipe tables
        /// for the joins between stock pipes, pieces and outlets. It returns -1 on any error.
        /// </summary>
        public static int generateViews()
        {
            try
            {
                // CREATE INDEX here has no IF NOT EXISTS, so a second call without dropping the
                // tables fails on the first existing index and returns -1. Nothing in this method
                // recreates the dropped views.
                SqlUtils.executeNonQuery("drop view IF EXISTS rpt_field_makeOnStockList_t; " +
                                        "drop view IF EXISTS rpt_field_NonWeldPipe_w; " +
                                        "drop view IF EXISTS part_numbers_unique; " +

                                        "CREATE INDEX 'opt_pipe_pieces(gid)' ON 'opt_pipe_pieces'('gid');" +
                                        "CREATE INDEX 'opt_stock_pipes(gid)' ON 'opt_stock_pipes'('gid');" +
                                        "CREATE INDEX 'opt_pipe_pieces(opt_stock_pipe_gid)' ON 'opt_pipe_pieces'('opt_stock_pipe_gid');" +
                                        "CREATE INDEX 'opt_pipe_outlets(opt_pipe_piece_gid)' ON 'opt_pipe_outlets'('opt_pipe_piece_gid');" +
                                        "");
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Creates the stock pipe table that the welded and threaded saves write to, with gid
        /// linking it to opt_pipe_pieces.opt_stock_pipe_gid. Like all the gen methods it fails if
        /// the table already exists.
        /// </summary>
        public static int genOptStockPipes()
        {
            try
            {
                SqlUtils.executeNonQuery("CREATE TABLE 'opt_stock_pipes'( " +
                                        "'id'	INTEGER, " +
                                        "'gid'	TEXT, " +
                                        "'pipe_schedule'	TEXT, " +
                                        "'pipe_db_desc'	TEXT, " +
                                        "'pipe_type'	TEXT, " +
                                        "'pipe_type_gid'	TEXT, " +
                                        "'is_pre_grooved'    BOOLEAN, " +
                                        "'pipe_cat'	TEXT, " +
                                        "'pipe_sub_cat'	TEXT, " +
                                        "'diameter_dbl'	REAL, " +
                                        "'diameter_id'	INTEGER, " +
                                        "'diameter_str'	TEXT, " +
                                        "'pipe_stock_len'	REAL, " +
                                        "'pipe_stock_len_str'	TEXT, " +
                                        "'pipe_desc'	TEXT, " +
                                        "'part_no'	TEXT, " +
                                        "'color_code'	TEXT, " +
                                        "'cuts'	INTEGER, " +
                                        "'scrap'	REAL, " +
                                        "'scrap_str'	TEXT, " +
                                        "'used_len'	TEXT, " +
                                        "'used_len_str'	TEXT, " +
                                        "'created_at'	TEXT, " +
                                        "PRIMARY KEY('id' AUTOINCREMENT));");
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Creates the stock rod table for ATR; fab_rod_gid is the column shared with
        /// opt_atr_pieces.
        /// </summary>
        public static int genOptFabAtr()
        {
            try
            {
                SqlUtils.executeNonQuery("CREATE TABLE 'opt_atr'( " +
                                        "'id'	INTEGER, " +
                                        "'fab_rod_gid'	TEXT, " +
                                        "'component_name'	TEXT, " +
                                        "'common_name'	TEXT, " +
                                        "'component_type'	INTEGER  ," +
                                        "'diameter_str'	TEXT, " +
                                        "'part_number'	TEXT, " +
                                        "'diameter_id'	INTEGER, " +
                                        "'stock_length'	REAL, " +
                                        "'color'	TEXT, " +
                                        "'piece_count'	INTEGER, " +
                                        "'available_len'	REAL, " +
                                        "'cuts'	INTEGER, " +
                                        "'scrap'	REAL, " +
                                        "'scrap_str'	TEXT, " +
                                        "'used_len'	TEXT, " +
                                        "'used_len_str'	TEXT, " +
                                        "'created_at'	TEXT, " +
                                        "PRIMARY KEY('id' AUTOINCREMENT));");
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Creates the table for rod pieces cut from stock; each row points to its stock rod
        /// through fab_rod_gid.
        /// </summary>
        public static int genOptFabAtrPieces()
        {
            try
            {
                SqlUtils.executeNonQuery("CREATE TABLE 'opt_atr_pieces'( " +
                                        "'id'	INTEGER, " +
                                        "'fab_rod_gid'	TEXT, " +
                                        "'line_gid'	TEXT, " +
                                        "'line_name'	TEXT, " +
                                        "'part_number'	TEXT, " +
                                        "'part_name'	TEXT, " +
                                        "'diameter_id'	INTEGER, " +
                                        "'diameter_str'	TEXT, " +
                                        "'stock_len'	REAL, " +
                                        "'hanger_len'	REAL, " +
                                        "'hanger_len_str'	TEXT, " +
                                        "'component_type'	INTEGER  ," +
                                        "'common_name'	TEXT, " +
                                        "'color_name'	TEXT, " +
                                        "'created_at'	TEXT, " +
                                        "PRIMARY KEY('id' AUTOINCREMENT));");
                return 0;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Creates the stud table written by Atr.writeAtrStuds. Rows point to hanger lines by
        /// line_gid and line_name rather than to a stock rod.
        /// </summary>
        public static int genOptFabAtrStuds()
        {
            try
            {
                SqlUtils.executeNonQuery("CREATE TABLE 'opt_atr_studs'( " +
                                        "'id'	INTEGER, " +
                                        "'line_gid'	TEXT, " +
                                        "'line_name'	TEXT, " +
                                        "'part_number'	TEXT, " +
                                        "'comp_name'	TEXT, " +
                                        "'component_part_gid'	TEXT, " +
                                        "'stud_name'	TEXT, " +
                                        "'diameter_id'	INTEGER, " +
                                        "'d1'	INTEGER, " +
                                        "'color'	TEXT, " +
                                        "'length'	REAL, " +
                                        "'length_str'	TEXT, " +
                                        "'created_at'	TEXT, " +
                                        "PRIMARY KEY('id' AUTOINCREMENT));");
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Creates the cut piece table, which records up to three fittings (main, start and second)
        /// with their sizes and d1 to d4 values. Here id is a plain INTEGER PRIMARY KEY without
        /// AUTOINCREMENT, so SQLite still assigns ids automatically but may reuse the ids of
        /// deleted rows.
        /// </summary>
        public static int genOptPipePieces()
        {
            try
            {
                SqlUtils.executeNonQuery("CREATE TABLE 'opt_pipe_pieces'(" +
                                                "'id'	INTEGER," +
                                                "'gid'	TEXT," +
                                                "'opt_stock_pipe_gid'	TEXT," +
                                                "'piece_length'	REAL," +
                                                "'piece_length_str'	TEXT," +
                                                "'section_id'	TEXT," +
                                                "'line_name'	TEXT," +
                                                "'piece_name'	TEXT," +
                                                "'piece_id'	TEXT," +
                                                "'piece_type'	TEXT," +
                                                "'end_prep'	TEXT," +
                                                "'fabricated'	INTEGER," +
                                                "'color_code'	TEXT, " +

                                                "'weldlines_gid'	TEXT," +
                                                "'weldPieces_gid'	TEXT," +
                                                "'threadlines_gid'	TEXT," +
                                                "'threadPieces_gid'	TEXT," +
                                                "'fitting'	TEXT, " +

                                                "'fitting_part_number'	TEXT, " +
                                                "'fitting_sizes'	TEXT, " +
                                                "'fit_make_on'	TEXT, " +
                                                "'fit_d1'	INTEGER, " +
                                                "'fit_d2'	INTEGER, " +
                                                "'fit_d3'	INTEGER, " +
                                                "'fit_d4'	INTEGER, " +
                                                "'fit_name'	TEXT, " +

                                                "'fitting_start'	TEXT, " +
                                                "'fitting_start_part_number'	TEXT, " +
                                                "'fitting_start_sizes'	TEXT, " +
                                                "'fit_start_make_on'	TEXT, " +
                                                "'fit_start_d1'	INTEGER, " +
                                                "'fit_start_d2'	INTEGER, " +
                                                "'fit_start_d3'	INTEGER, " +
                                                "'fit_start_d4'	INTEGER, " +
                                                "'fit_start_name'	TEXT, " +

                                                "'fitting_second'	TEXT, " +
                                                "'fitting_second_part_number'	TEXT, " +
                                                "'fitting_second_sizes'	TEXT, " +
                                                "'fit_second_make_on'	TEXT, " +
                                                "'fit_second_d1'	INTEGER, " +
                                                "'fit_second_d2'	INTEGER, " +
                                                "'fit_second_d3'	INTEGER, " +
                                                "'fit_second_d4'	INTEGER, " +
                                                "'fit_second_name'	TEXT, " +

                                                "'component_gid'	TEXT, " +
                                                "'component_part_gid'	TEXT, " +
                                                "'component_part_gid_start'	TEXT, " +
                                                "'component_part_gid_second'	TEXT, " +

                                                "'outlet_count'	INTEGER, " +
                                                "'robot_pipe_code'	TEXT, " +
                                                "'input_center'	INTEGER, " +
                                                "'created_at'	TEXT, " +
                                                "PRIMARY KEY('id')" +
                                            ");");
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        //gets/creates Raw Material List
        public static int genOptRawMaterials()
        {
            // Creates the raw material table with category columns, quantity, four dimension ids,
            // length, color and component part gid. Like the others it fails if the table already
            // exists.
            try
            {
                SqlUtils.executeNonQuery("CREATE TABLE 'opt_raw_materials'(" +
                                                    "'id' INTEGER," +
                                                    "'org' TEXT," +
                                                    "'grp' TEXT," +
                                                    "'cat' TEXT," +
                                                    "'qty' INTEGER," +
                                                    "'descr' TEXT," +
                                                    "'part_no' TEXT," +
                                                    "'d1' INTEGER," +
                                                    "'d2' INTEGER," +
                                                    "'d3' INTEGER," +
                                                    "'d4' INTEGER," +
                                                    "'len' REAL," +
                                                    "'color_code' TEXT," +
                                                    "'component_part_gid' TEXT," +
                                                    "PRIMARY KEY('id' AUTOINCREMENT)" +
                                                ");");
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        //gets/creates Pipe Outlet List
        public static int genOptPipeOutlets()
        {
            // Creates the outlet table; each outlet row is tied to its cut piece through
            // opt_pipe_piece_gid, which generateViews indexes.
            try
            {
                SqlUtils.executeNonQuery("CREATE TABLE 'opt_pipe_outlets' (" +
                                            "  'id'	INTEGER,   " +                                            
                                            "  'opt_pipe_piece_gid'	TEXT,   " +                                            
                                            "  'weld_line_gid'	TEXT,  " +                                            
                                            "  'weld_piece_gid'	TEXT,  " +                                            
                                            "  'weld_outlet_gid'	TEXT,   " +                                            
                                            "  'component_gid'	TEXT,   " +                                            
                                            "  'rpt_fit_desc'	TEXT," +                                            
                                            "  'fitting'	TEXT, "+ 
                                            "  'component_part_gid'	TEXT, " +

                                            "  'fitting_sizes_str'	TEXT, " +                                            
                                            "  'fitting_pos'	INTEGER,   " +                                            
                                            "  'fitting_pos_str'	TEXT,   " +

                                            "  'outlet_id'	INTEGER,   " +                                            
                                            "  'center_length'	REAL,   " +                                            
                                            
                                            "  'run_length'		REAL,   " +                                            
                                            "  'center_length_str'	TEXT,   " +                                            
                                            "  'run_length_str'		TEXT,   " +

                                            "  'diameter_id'	INTEGER,   " +                                            
                                            "  'diameter_str'		TEXT,   " +                                            

                                            "  'd1'	INTEGER,   " +                                            
                                            "  'd2'	INTEGER,   " +                                            
                                            "  'd3'	INTEGER,   " +                                            
                                            "  'd4'	INTEGER,   " +                                            

                                            "  'd1_val'	REAL,   " +                                            
                                            "  'd2_val'	REAL,   " +                                            
                                            "  'd3_val'	REAL,   " +
                                            "  'd4_val'	REAL,   " +

                                            "  'make_on'	TEXT,   " +
                                            "  'part_number'	TEXT,   " +                                            

                                            "  'robot_bar_code'	TEXT,   " +                                                                                     
                                            "  'nap_bar_code'	TEXT,   " +
                                            "  'owner'	TEXT,   " +                                            

                                            "  PRIMARY KEY('id' AUTOINCREMENT));");

                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Writes an HTML cut list of the welded and then the threaded fabrication lists, grouped
        /// by schedule and diameter, with a total for each group, and returns 0. Lengths are stored
        /// in inches and divided by 12 to print feet. File errors are not caught here and reach the
        /// caller.
        /// </summary>
        public static int printFabricationHTML()
        {
            // For example, with a project name of P1 the file is P1_pipe_fabrication.html inside
            // output_folder.
            string file_name = output_folder + project_name + "_pipe_fabrication.html";

            double totalScrap = 0, totalStock = 0, totalUsed = 0;
            string prevSched = "";
            double prevDia = 0;
            double thisScrap = 0;
            // The piece counter starts at 1 and is shared by both sections, so threaded pieces
            // continue the welded numbering.
            int totalPieces = 1;

            // The old file is deleted first because every writer below opens in append mode;
            // without the delete, a new report would be added after the old one.
            if (File.Exists(file_name))
            {
                File.Delete(file_name);
            }

            using (StreamWriter w = new StreamWriter(file_name, true))
            {
                w.WriteLine("<meta charset=\"utf-8\" />");
                w.WriteLine("<title>Fabrication Report</title>");

                // Only the opening table tag is upper-cased; the table stays open until the end of
                // the method.
                w.WriteLine("<table border=\"0\" style=\"font-family:calibri, sans-serif; font-size:14px;\" width=\"50%\" cellspacing=\"0\">".ToUpper());
                // The label follows optimization_type as loaded by load_options, so a value cast
                // from outside 1 to 4 gets the unknown label.
                if (optimization_type == eOptimizationType.Standard) // standard
                {
                    w.WriteLine("<tr><td>Standard (Best Cut)</td></tr>");
                }
                else if (optimization_type == eOptimizationType.ById)  // by spec
                {
                    w.WriteLine("<tr><td>By Id</td></tr>");
                }
                else if (optimization_type == eOptimizationType.ByColor)   // by color
                {
                    w.WriteLine("<tr><td>By Color</td></tr>");
                }
                else if (optimization_type == eOptimizationType.ByColorById)   // by color by ID
                {
                    w.WriteLine("<tr><td>By Color by ID</td></tr>");
                }
                else
                {
                    w.WriteLine("<tr><td>Unknown?!?</td></tr>");
                }
                // The timestamp uses a 12-hour clock with an AM/PM marker.
                w.WriteLine("<tr><td>" + DateTime.Now.ToString("yyyy-MM-dd h:mm:ss tt") + "</td></tr>");
            }

            // The welded section is skipped when the list is null or empty, and its running totals
            // are reset before use.
            if (Welded.weldedFabricationList != null && Welded.weldedFabricationList.Count() > 0) // welded
            {
                totalScrap = 0;
                totalStock = 0;
                totalUsed = 0;
                prevSched = "";
                prevDia = 0;
                thisScrap = 0;

                // Sorting by schedule and then by diameter from largest to smallest puts all stock
                // pipes of one group next to each other, which is what the change check on
                // prevSched and prevDia depends on.
                foreach (Welded.WeldedFabOptimizedStockPipe stockPipes in Welded.weldedFabricationList.OrderBy(p => p.stock_pipe_sched).ThenByDescending(p => p.stock_diameter_dbl))
                {
                    // When the group changes, and this is not the first group (prevSched is still
                    // empty then), the previous group's totals are written and cleared before the
                    // new header.
                    if (prevSched != stockPipes.stock_pipe_sched || prevDia != stockPipes.stock_diameter_dbl)
                        if (prevSched != "") // did the schedule change
                        {
                            using (StreamWriter w = new StreamWriter(file_name, true)) // dump the totals for the schedule 
                            {
                                string report = "<tr><td colspan=\"10\"><BR><table width=\"100%\"><tr><td>TOTAL:</td><td>" + prevDia.ToString() + "\"  " + prevSched + "</td><td></td><td>REQ: " + totalStock.ToString("#.##") + " FT</td><td>USED: " + totalUsed.ToString("#.##") + " FT</td><td>SCRAP: " + totalScrap.ToString("#.##") + " FT</td></tr></table><BR></td></tr>";
                                w.WriteLine(report.ToUpper());
                                totalScrap = 0;
                                totalStock = 0;
                                totalUsed = 0;
                                prevSched = "";
                                prevDia = 0;
                            }
                        }

                    string strHTML = "";
                    string report2 = "";
                    if (prevSched != stockPipes.stock_pipe_sched || prevDia != stockPipes.stock_diameter_dbl)
                    {
                        using (StreamWriter w = new StreamWriter(file_name, true))
                        {
                            // For example, diameter 2, schedule 10 and a stock length of 252
                            // inches give the header values 2, 10 and 21, since 252 / 12 = 21 and
                            // the "#.##" format drops zeros after the decimal point.
                            strHTML = "<tr><td colspan=10 style=\"border-bottom:solid 1px black;\">PIPE:<b>  " + stockPipes.stock_diameter_dbl.ToString() + "\"  " + stockPipes.stock_pipe_sched + "   " + ((double)stockPipes.stock_length / 12).ToString("#.##") + "</td></tr>";
                            w.WriteLine(strHTML.ToUpper());
                        }
                    }

                    foreach (Welded.WRawPipe this_piece in stockPipes.fabPipePieces)
                    {
                        using (StreamWriter w = new StreamWriter(file_name, true))
                        {
                            // One row per cut piece, with its four-digit sequence number (1 prints
                            // as 0001), section id, length text, color and end prep.
                            report2 = "<tr><td align=\"right\" >" + string.Format("{0:D4}", totalPieces) + "</td><td align=\"center\" ></td><td >[" + this_piece.section_id.Trim() + "]</td><td align=\"center\" ></td><td >" + this_piece.pipe_length_str.ToString() + "</td><td >color:(" + this_piece.color_code.Trim() + ")</td><td align=\"center\" >" + this_piece.end_prep.ToString().ToUpper() + "</td></tr>";
                            w.WriteLine(report2);
                        }
                        // Used length is added in feet; for example, a 126-inch piece adds 10.5.
                        totalUsed += this_piece.pipe_length_dbl.Value / 12;
                        totalPieces++;

                    }   //end of ur_piece
                    // Totals for the group are updated only after all of the stock pipe's pieces
                    // have been written, and prevSched and prevDia are set at this point so the
                    // next stock pipe can be compared with this one.
                    totalScrap += (double)stockPipes.scrap / 12;
                    totalStock += (double)stockPipes.stock_length / 12;
                    prevSched = stockPipes.stock_pipe_sched;
                    prevDia = stockPipes.stock_diameter_dbl;
                    thisScrap = (double)stockPipes.scrap / 12;
                    using (StreamWriter w = new StreamWriter(file_name, true))
                    {
                        string report3 = "";
                        w.WriteLine("<tr><td colspan=\"12\" style=\"border-bottom: solid 1px silver;\"> </td></tr>");
                        // The explicit "0 FT" branch exists because the "#.##" format turns zero
                        // into an empty string.
                        if (thisScrap > 0)
                        {
                            report3 = "<tr><td align=\"center\">Scrap</td><td align=\"center\">" + thisScrap.ToString("#.##") + " FT</td></tr>";
                        }
                        else
                        {
                            report3 = "<tr><td align=\"center\">Scrap</td><td align=\"center\">0 FT</td></tr>";
                        }
                        w.WriteLine(report3);
                        w.WriteLine("<tr><td colspan=\"12\" style=\"border-top: solid 1px silver;\"> </td></tr>");
                    }
                }  //end of pipe
                // After the loop, the totals of the last group are written; inside the loop they
                // are written only when a group change is seen.
                using (StreamWriter w = new StreamWriter(file_name, true)) // dump the totals for the schedule 
                {
                    string report = "<tr><td colspan=\"10\"><BR><table width=\"100%\"><tr><td>TOTAL:</td><td>" + prevDia.ToString() + "\"  " + prevSched + "</td><td></td><td>REQ: " + totalStock.ToString("#.##") + " FT</td><td>USED: " + totalUsed.ToString("#.##") + " FT</td><td>SCRAP: " + totalScrap.ToString("#.##") + " FT</td></tr></table><BR></td></tr>";
                    w.WriteLine(report.ToUpper());
                }
            }  // end welded

            // The threaded section uses the same sorting and group totals but places each scrap
            // row differently, as described below.
            if (Threaded.threadedFabricationList != null && Threaded.threadedFabricationList.Count() > 0) // threaded
            {
                totalScrap = 0;
                totalStock = 0;
                totalUsed = 0;
                prevSched = "";
                prevDia = 0;
                thisScrap = 0;

                // Same ordering as the welded section, so each schedule and diameter group is
                // contiguous.
                foreach (Threaded.ThreadedFabOptimizedStockPipe stockPipes in Threaded.threadedFabricationList.OrderBy(p => p.stock_pipe_sched).ThenByDescending(p => p.stock_diameter_dbl))
                {
                    if (prevSched != stockPipes.stock_pipe_sched || prevDia != stockPipes.stock_diameter_dbl)
                        if (prevSched != "") // did the schedule change
                        {
                            using (StreamWriter w = new StreamWriter(file_name, true)) // dump the totals for the schedule 
                            {
                                string report = "<tr><td colspan=\"10\"><BR><table width=\"100%\"><tr><td>TOTAL:</td><td>" + prevDia.ToString() + "\"  " + prevSched + "</td><td></td><td>REQ: " + totalStock.ToString("#.##") + " FT</td><td>USED: " + totalUsed.ToString("#.##") + " FT</td><td>SCRAP: " + totalScrap.ToString("#.##") + " FT</td></tr></table><BR></td></tr>";
                                w.WriteLine(report.ToUpper());
                                totalScrap = 0;
                                totalStock = 0;
                                totalUsed = 0;
                                prevSched = "";
                                prevDia = 0;
                            }
                        }

                    string strHTML = "";
                    string report2 = "";
                    // The header is written for the first stock pipe and whenever the group
                    // changes; thisScrap is set to this pipe's scrap on that path.
                    if (prevSched != stockPipes.stock_pipe_sched || prevDia != stockPipes.stock_diameter_dbl) // new pipe!
                    {
                        thisScrap = (double)stockPipes.scrap / 12;
                        using (StreamWriter w = new StreamWriter(file_name, true))
                        {
                            strHTML = "<tr><td colspan=10 style=\"border-bottom:solid 1px black;\">PIPE:<b>  " + stockPipes.stock_diameter_dbl.ToString() + "\"   " + stockPipes.stock_pipe_sched + "   " + ((double)stockPipes.stock_length / 12).ToString("#.##") + "</td></tr>";
                            w.WriteLine(strHTML.ToUpper());
                        }
                    }
                    else
                    { 
                        // Within an unchanged group, the scrap row written here uses thisScrap,
                        // which the end of the previous iteration set from the previous stock
                        // pipe, so that pipe's scrap is printed just before the next pipe's
                        // pieces.
                        using (StreamWriter w = new StreamWriter(file_name, true)) // previous scrap
                        {
                            w.WriteLine("<tr><td colspan=\"12\" style=\"border-bottom: solid 1px silver;\"> </td></tr>");
                            if (thisScrap > 0)
                            {
                                strHTML = "<tr><td align=\"center\">Scrap</td><td align=\"center\">" + thisScrap.ToString("#.##") + " FT</td></tr>";
                            }
                            else
                            {
                                strHTML = "<tr><td align=\"center\">Scrap</td><td align=\"center\">0 FT</td></tr>";
                            }
                            w.WriteLine(strHTML);
                            w.WriteLine("<tr><td colspan=\"12\" style=\"border-top: solid 1px silver;\"> </td></tr>");
                        }
                    }
                    // Piece rows follow the welded layout. The length is cast to double here
                    // before being divided by 12.
                    foreach (Threaded.TRawPipe this_piece in stockPipes.fabPipePieces)
                    {
                        using (StreamWriter w = new StreamWriter(file_name, true))
                        {
                            report2 = "<tr><td align=\"right\" >" + string.Format("{0:D4}", totalPieces) + "</td><td ></td><td >[" + this_piece.section_id.ToString().Trim() + "]</td><td align=\"center\" ></td><td >" + this_piece.pipe_length_str.ToString() + "</td><td >color:(" + this_piece.color_code.Trim() + ")</td><td align=\"center\" >" + this_piece.end_prep.ToString().ToUpper() + "</td></tr>";
                            w.WriteLine(report2);
                        }
                        totalUsed += (double)this_piece.pipe_length_dbl / 12;
                        totalPieces++;

                    }   //end of ur_piece
                    totalScrap += (double)stockPipes.scrap / 12;
                    totalStock += (double)stockPipes.stock_length / 12;
                    prevSched = stockPipes.stock_pipe_sched;
                    prevDia = stockPipes.stock_diameter_dbl;
                    thisScrap = (double)stockPipes.scrap / 12;
                }  //end of pipe
                // After the loop, this writes the scrap row for the last stock pipe, which no
                // later iteration would have written.
                using (StreamWriter w = new StreamWriter(file_name, true)) // final previous scrap
                {
                    string report3 = "";
                    w.WriteLine("<tr><td colspan=\"12\" style=\"border-bottom: solid 1px silver;\"> </td></tr>");
                    if (thisScrap > 0)
                    {
                        report3 = "<tr><td align=\"center\">Scrap</td><td align=\"center\">" + thisScrap.ToString("#.##") + " FT</td></tr>";
                    }
                    else
                    {
                        report3 = "<tr><td align=\"center\">Scrap</td><td align=\"center\">0 FT</td></tr>";
                    }
                    w.WriteLine(report3);
                    w.WriteLine("<tr><td colspan=\"12\" style=\"border-top: solid 1px silver;\"> </td></tr>");
                }

                using (StreamWriter w = new StreamWriter(file_name, true)) // dump the totals for the schedule 
                {
                    string report = "<tr><td colspan=\"10\"><BR><table width=\"100%\"><tr><td>TOTAL:</td><td>" + prevDia.ToString() + "\"  " + prevSched + "</td><td></td><td>REQ: " + totalStock.ToString("#.##") + " FT</td><td>USED: " + totalUsed.ToString("#.##") + " FT</td><td>SCRAP: " + totalScrap.ToString("#.##") + " FT</td></tr></table><BR></td></tr>";
                    w.WriteLine(report.ToUpper());
                }
            }  // end  threaded

            // Every part opens its own appending writer and disposes it, so the file is complete
            // and closed after each block.
            using (StreamWriter w = new StreamWriter(file_name, true)) // close the table
            {
                w.WriteLine("</table>".ToUpper());
            }
            using (StreamWriter w = new StreamWriter(file_name, true)) // add refresh 
            {
                // The script reloads the page every 300000 milliseconds, which is 5 minutes, so a
                // browser showing the file picks up a newer version.
                w.WriteLine("<script>\r\n    window.setTimeout( function() {\r\n  window.location.reload();\r\n}, 300000);\r\n</script>");
            }
            return 0;
        }

        /// <summary>
        /// Writes an HTML list of welded pieces that have outlets, each followed by its outlets
        /// ordered by outlet id, and returns 0. Unlike printFabricationHTML it uses a fixed file
        /// path and does not depend on output_folder or project_name.
        /// </summary>
        public static int dumpWeldReportHTML()
        {
            string file_name = @"C:\ProgramData\Viking\vList\work\weld_report_standard.html";

            // opt_type is set to 1 here and never changed, so the header always takes the first
            // branch, not the optimization_type field.
            int opt_type = 1;
            int pieceCount = 1;

            if (File.Exists(file_name))
            {
                File.Delete(file_name);
            }
            using (StreamWriter w = new StreamWriter(file_name, true))
            {
                w.WriteLine("<meta charset=\"utf-8\" />");
                w.WriteLine("<title>Weld Report</title>");

                w.WriteLine("<table border=\"1\" style=\"font-family:calibri, sans-serif; font-size:14px;\" width=\"50%\" cellspacing=\"0\">".ToUpper());
                if (opt_type == 1) // standard
                {
                    w.WriteLine("<tr><td>Standard Optimization</td></tr>");
                }
                else if (opt_type == 2)  // by spec
                {
                    w.WriteLine("<tr><td>By Id</td></tr>");
                }
                else if (opt_type == 3)   // by color
                {
                    w.WriteLine("<tr><td>By Color</td></tr>");
                }
                else if (opt_type == 4)   // by color by ID
                {
                    w.WriteLine("<tr><td>By Color by ID</td></tr>");
                }
                else
                {
                    w.WriteLine("<tr><td>Unknown?!?</td></tr>");
                }
                w.WriteLine("<tr><td>" + DateTime.Now.ToString("yyyy-MM-dd h:mm:ss tt") + "</td></tr>");
            }

            if (Welded.weldedFabricationList != null && Welded.weldedFabricationList.Count() > 0) // welded
            {
                string lineHTML = "";
                foreach (Welded.WeldedFabOptimizedStockPipe stockPipes in Welded.weldedFabricationList.OrderBy(p => p.stock_pipe_sched).ThenByDescending(p => p.stock_diameter_dbl))
                {

                    // Stock pipes are sorted by schedule and then by diameter from largest to
                    // smallest, as in the fabrication report, but no group totals are written
                    // here.
                    if (stockPipes.fabPipePieces.Count() > 0)
                    {
                        foreach (Welded.WRawPipe this_piece in stockPipes.fabPipePieces)
                        {
                            // Pieces with no outlets are left out entirely and do not advance
                            // pieceCount, so the printed numbers count only listed pieces.
                            if (this_piece.outletCount > 0)
                            {
                                using (StreamWriter w = new StreamWriter(file_name, true))
                                {
                                    lineHTML = "<tr><td align=\"right\" >" + string.Format("{0:D4}", pieceCount) + "</td><td align=\"center\" ></td><td >[" + this_piece.section_id.ToString().Trim() + "]</td><td align=\"center\" ></td><td >" + this_piece.pipe_length_str.ToString() + "</td><td >color:(" + this_piece.color_code.Trim() + ")</td><td align=\"center\" >" + this_piece.end_prep.ToString().ToUpper() + "</td></tr>";
                                    w.WriteLine(lineHTML);
                                }
                                // Outlets are listed in ascending outlet_id order whatever their
                                // order in the piece's Outlets collection. Each outlet produces
                                // two rows: one with the center length and one with end prep, run
                                // length, fitting and fitting sizes.
                                IOrderedEnumerable<Welded.PipeOutlet> fabOutlets = from p in this_piece.Outlets orderby p.outlet_id ascending select p;
                                foreach (Welded.PipeOutlet outlet in fabOutlets)
                                {
                                    using (StreamWriter w = new StreamWriter(file_name, true))
                                    {
                                        lineHTML = "<tr><td> : </td><td></td><td>(" + outlet.center_length_str + ")</td><td></td></tr><tr><td>" + this_piece.end_prep + "</td><td>" + outlet.run_length_str + "</td><td>" + outlet.fitting + "</td><td>" + outlet.fitting_sizes_str + "</td></tr>";
                                        w.WriteLine(lineHTML);
                                    }
                                }
                                pieceCount++;
                            }
                        }   //end of ur_piece
                    }
                }  //end of pipe
            }  // end welded
            using (StreamWriter w = new StreamWriter(file_name, true)) // close the table
            {
                w.WriteLine("</table>".ToUpper());
            }
            using (StreamWriter w = new StreamWriter(file_name, true)) // add refresh 
            {
                w.WriteLine("<script>\r\n    window.setTimeout( function() {\r\n  window.location.reload();\r\n}, 300000);\r\n</script>");
            }
            return 0;
        }

        /// <summary>
        /// Sends a message to the application log and stores it, with its type and local time, in
        /// the opt_log table. Both steps swallow all exceptions and the method returns 0 in every
        /// case, so callers cannot detect a failed write.
        /// </summary>
        public static int opt_log(string msg, string msg_type)
        {
            try
            {
                // Kept in its own try so that a logging failure cannot stop the database insert
                // below.
                log.info(log.eApp.OPT, "opt- " + msg);
            }
            catch
            {
            }
            try
            {
                string sqlStr = "insert into opt_log(msg, msg_type, created_at) values(:msg, :msg_type, :created_at)";
                // The insert uses the first connection in table.vListComponentSqlConnections, so
                // opt_log must exist on that database; until getOptTables has created it in a
                // fresh database, inserts fail silently.
                using (SQLiteCommand command = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                {
                    command.CommandText = sqlStr;
                    command.Parameters.Add(":msg", DbType.String).Value = msg.ToString();
                    command.Parameters.Add(":msg_type", DbType.String).Value = msg_type.ToString();
                    // Named parameters keep quotes in the message from breaking the statement.
                    // created_at uses DateTime.Now.ToString(), so its format follows the current
                    // culture.
                    command.Parameters.Add(":created_at", DbType.String).Value = System.DateTime.Now.ToString();

                    command.ExecuteNonQuery();
                    return 0;
                }
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Formats a time span as readable text.
        /// </summary>
        /// <param name="span"></param>
        /// <returns></returns>
        public static string ToReadableString(this TimeSpan span)
        {
            // Each part appears only when its absolute value is above zero, with the plural
            // dropped for 1. The seconds part ends in a space instead of a comma. For example, 1
            // minute, 5 seconds and 250 ms give "1 minute, 5 seconds 250 milliseconds". Duration()
            // is used for the tests while the printed values keep their sign, so a negative span
            // prints negative numbers.
            string formatted = string.Format("{0}{1}{2}{3}{4}",
                span.Duration().Days > 0 ? string.Format("{0:0} day{1}, ", span.Days, span.Days == 1 ? string.Empty : "s") : string.Empty,
                span.Duration().Hours > 0 ? string.Format("{0:0} hour{1}, ", span.Hours, span.Hours == 1 ? string.Empty : "s") : string.Empty,
                span.Duration().Minutes > 0 ? string.Format("{0:0} minute{1}, ", span.Minutes, span.Minutes == 1 ? string.Empty : "s") : string.Empty,
                span.Duration().Seconds > 0 ? string.Format("{0:0} second{1} ", span.Seconds, span.Seconds == 1 ? string.Empty : "s") : string.Empty,
                span.Duration().Milliseconds > 0 ? string.Format("{0:0} millisecond{1}", span.Milliseconds, span.Milliseconds == 1 ? string.Empty : "s") : string.Empty);

            // Removes the trailing comma when the last part shown is days, hours or minutes; for
            // example, exactly 2 hours gives "2 hours, " and becomes "2 hours". A seconds part
            // keeps its trailing space.
            if (formatted.EndsWith(", ")) formatted = formatted.Substring(0, formatted.Length - 2);

            // A span shorter than one millisecond, including zero, leaves every part empty and is
            // shown as "0 seconds".
            if (string.IsNullOrEmpty(formatted)) formatted = "0 seconds";

            return formatted;
        }

        /// <summary>
        /// The numbers are fixed because load_options casts the integer
        /// Options.opt.optimization_type straight to this enum.
        /// </summary>
        public enum eOptimizationType : int
        {
            Standard = 1,
            ById = 2,
            ByColor = 3,
            ByColorById = 4,
        }

        /// <summary>
        /// Subscribers to Event receive an action name and a message; progressHandler always sends
        /// "progress" as the action.
        /// </summary>
        public delegate void reportDelegate(string action, string msg);
        public static event projOptimizer.reportDelegate Event;

        /// <summary>
        /// Raises Event with a progress message. Its signature matches an event handler for
        /// RenderProgressEventArgs, and it can also be called with just a string. Without
        /// subscribers it does nothing, and any exception, including one thrown by a subscriber, is
        /// swallowed.
        /// </summary>
        public static void progressHandler(object sender, RenderProgressEventArgs e = null)
        {
            try
            {
                // With no event args the sender must be the message string itself. With args, the
                // text becomes message, progress and total separated by spaces, for example
                // "Rendering 3 10".
                string msg = e == null ? (string)sender : e.Message + " " + e.Progress.ToString() + " " + e.Total.ToString();

                Event?.Invoke("progress", msg);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates loose plug and cap parts for welded, threaded, nipple and trapeze material when
        /// the project asks for them, and otherwise only runs the clear step. It returns 0, or -1
        /// on any exception, and reports completion in every case.
        /// </summary>
        public static int doPlugsAndCaps()
        {
            try
            {
                bool plugAndCap = false;
                PlugsAndCaps plugsAndCaps = new PlugsAndCaps();
                // Reads is_vfab, so load_options must have run before this; vFab projects use the
                // option value 1 and others use a project field equal to "Y".
                if (is_vfab)
                {
                    plugAndCap = Options.opt.include_caps_plugs == 1 ? true : false;
                }
                else
                {
                    plugAndCap = table.project.IncludeCapsPlugs == "Y" ? true : false;
                }

                if (plugAndCap == true)  // plugs and caps
                {
                    opt_log("Included Caps and Plugs", "MSG");
                    plugsAndCaps.loadPlugsAndCapParts();

                    // The shared loose list is replaced before any generator runs, so parts from
                    // an earlier call are not carried over.
                    PlugsAndCaps.plugs_and_caps_loose = new List<PlugsAndCaps.PNC_Part>();
                    // Welded and threaded parts are generated only when optimizeProject has left a
                    // non-empty fabrication list; with optimization off those lists may be null or
                    // empty and these steps are skipped.
                    if(Welded.weldedFabricationList != null && Welded.weldedFabricationList.Count > 0)
                    {
                        progressHandler("Generating Welded Plugs and Caps");
                        plugsAndCaps.doPlugsAndCaps_w();
                    }
                    if(Threaded.threadedFabricationList != null && Threaded.threadedFabricationList.Count > 0)
                    {
                        progressHandler("Generating Threaded Plugs and Caps");
                        plugsAndCaps.doPlugsAndCaps_t();
                    }
                    progressHandler("Generating Nipples Plugs and Caps");
                    // Nipples are loaded here with the current optimization type whether or not
                    // the pipe lists are empty, so the nipple and trapeze steps always run when
                    // caps and plugs are included.
                    Threaded.loadNipples(optimization_type);
                    plugsAndCaps.doPlugsAndCaps_nip();

                    plugsAndCaps.doPlugsAndCaps_Trapeze();

                    // clearLoose runs before the write on this path, and on the disabled path it
                    // is the only call, so both branches go through it.
                    plugsAndCaps.clearLoose();
                    if (PlugsAndCaps.plugs_and_caps_loose.Count > 0)
                    {
                        progressHandler("Saving Plugs and Caps");
                        plugsAndCaps.writeLoose();
                    }
                    // This branch only reports a progress message.
                    if (configCommon.isFenmenixMachine)
                    {
                        progressHandler("Writing Debug");
                    }
                }
                else
                {
                    progressHandler("Removing Plugs and Caps");
                    plugsAndCaps.clearLoose();   // make sure loose is empty
                }
                return 0;
            }
            catch
            {
                return -1;
            }
            finally
            {
                // Runs on every exit, so subscribers see the completion message even when -1 is
                // returned.
                progressHandler("Plugs and Caps Complete!");
            }
        }

        /// <summary>
        /// Runs end prep labor processing through a new Labor object and returns 0, or -1 when
        /// processEndPrepLabor returns nonzero or throws. The thrown case is logged but not
        /// reported as progress.
        /// </summary>
        public static int doEndPrepLabor()
        {
            try
            {
                opt_log("Processing EndPrep Labor", "MSG");
                Labor labor = new Labor();
                if (labor.processEndPrepLabor() != 0)
                {
                    opt_log("Error processing EndPrep Labor", "ERR");
                    progressHandler("Error processing end prep labor");
                    return -1;
                }
                return 0;
            }
            catch
            {
                opt_log("Error processing EndPrep Labor" , "ERR");
                return -1;
            }
            finally
            {
                // The finally block logs completion on every path, so a failure is followed by a
                // "Complete!" message in both logs.
                opt_log("Processing EndPrep Labor Complete!", "MSG");
                progressHandler("End Prep Labor Complete!");
            }
        }
    }
}
