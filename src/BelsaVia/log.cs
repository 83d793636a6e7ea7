/*
 * Appends timestamped, leveled lines to one log file per process under the program-data logs
 * folder, naming the source program from the eApp enum. The file path is fixed on first use: init
 * builds it, and message calls init("Viking") itself if nothing else has, so logging works without
 * setup. init also logs the assembly version, registers the SQLite resolver with this log as its
 * sink, and prunes old log files on a background task. Write failures are shown in a message box
 * rather than thrown.
 */
using ZenbeRel;
using configNameSpace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelsaVia
{
    public static class log
    {
        /// <summary>
        /// Values 0 to 10 have explicit numbers and short labels in dApp. The members after
        /// vListImportPdf continue numbering from 11 and are logged under their own enum name.
        /// </summary>
        public enum eApp
        {
            unknown = -1,
            BelsaVia = 0,
            FenmeRia = 1,
            vDesign = 2,
            HA = 3,
            CAA1 = 4,
            CAA = 5,
            vList = 6,
            WEBV = 7,
            Ins = 8,
            vListQuote = 9,
            vListImportPdf =10,
            // the names the other programs log under
            AD3D, AddIn, adeskApi, agent, AllViking, alter, app, APP_EQUATION,
            APP_VCALC, ARGUS, ASVV, autoMEP, autoSPRK, avCli, blender, caa,
            Calc, calc, CalcData, CalcSummarySheet, CENTRAL, chkmar, clistmanager, COMMON,
            common, Compliance, component, Components, config, configData, Configuration, core,
            CPM, CSharp, CSR, CURRENT, currentApp, D6, Data, DataProcessing,
            DB, Design3d, DESIGN_MANAGER, designManager, desktop, dlls, drawing, elist,
            ElvoLix, Engine, eQuote, eVList, EXCEPTION_CONTINUE, ExportComponents, Extensibility, fab,
            file, fileManager, Form, forms, frame, frameWeldPieces, freeVersion, General,
            generic, HangerError, Hyprison, ignoreErr, IN, inert, Inertgas, LANVOZO,
            lib, Magellan, Main, MainApp, Master, mepConnector, MERGE, merge,
            none, NORLATRA, OPT, OPTIMIZER, oxeo, panel, Pipe, PipeSizing,
            plugin, PmRevit, Project, project, puller, rApp, raum, ReportManager,
            reportManager, reportmanager, REPORTS, REVIT, Revit, revit, RevitAddin, revitAdmin,
            revitAPI, revitAPIUI, RevitApp, revitPlugin, ROT, rp, rSrvRevit, server,
            Setup, setup, SIM, Simple_Sections, Socketnewsdlg, SPRVWR, sql, SQLData,
            Storz, SupplyLayoutGenerator, SymbolManager, system, TableDB, TCMA, trimble, UI,
            ui, uiElement, Undefined, Unknown, userinterface, UTILITIES, UtilitiesLibrary, vApp,
            vc, vCalc, vcalc, vCalc60, VCALCDATA, vCalcData, vCalcRevit, vDataRpt,
            VDesign, vGIS, VICADS, VIEWER, Vik2, ViKING, Viking, viking,
            VIKINGCALC, VikingCalcs, VikingDraw, VikingReportsGui, VIKINGREVIT, VikingRevit, VIKINGUTILSLIB, VIKINGVDC,
            VInert, Vinert, vInert, vInertRevit, VkRevit, VkRevitData, VL, VLIST,
            Vlist, vLIST, vlist, vList_Gui, vlist_reports, vList_revit, vlist_Revit, vListAll,
            vListBase, vListController, vListCS, VLISTDATA, vListData, vListDesign3d, VLISTEXPORT, vListImportExport,
            vListManager, vListReports, vListRevit, vListRevitFrameHangers, vlisttabs, vListWizard, VMERGE, vMerge,
            vMergeConsole, vpart, VR, VR6, VReports, vReports, vReportsNET35, weld,
            wizard, wizardRevit, x, xDesignManager, XUtilities, xUtilities, xWebView, ZenvizoCalc
        }

        public enum eRet { ok = 0 }

        // map app to messages
        private static readonly Dictionary<eApp, string> dApp = new Dictionary<eApp, string>
        {
            { eApp.unknown, "Unknown" },
            { eApp.BelsaVia, "Common " },
            { eApp.FenmeRia, "vRevit " },
            { eApp.vDesign, "vDesign" },
            { eApp.HA, "vCalc  " },
            { eApp.CAA1, "CAA1   " },
            { eApp.CAA, "vInert " },
            { eApp.vList, "vList  " },
            { eApp.WEBV, "WebView" },
            { eApp.Ins, "Install" },
            { eApp.vListQuote, "vQuote "},
            { eApp.vListImportPdf, "vListImportPdf "}
        };

        /// <summary>
        /// Null until init runs. Once set it is never replaced, so every later init call keeps
        /// writing to the same file.
        /// </summary>
        private static string? logPath = null;
        private static void message(eApp who, string msg, string lvl = "INFO")
        {
            if (logPath == null)
                init("Viking");

            // Produces "<yy-MM-dd HH:mm:ss> <level> <label> <text>" plus a newline. For eApp.Ins
            // at level F the label is "Install", while a member missing from dApp, such as
            // eApp.Revit, prints as "Revit".
            string formattedMsg = string.Format("{0} {1} {2} {3}{4}",
                DateTime.Now.ToString("yy-MM-dd HH:mm:ss"),
                lvl,
                dApp.TryGetValue(who, out string? name) ? name : who.ToString(),
                msg,
                Environment.NewLine);
            try
            {
                // Each message reopens the file in append mode and closes it again.
                // FileShare.ReadWrite lets other handles to the same file stay open meanwhile.
                using (FileStream fs = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    using (StreamWriter w = new StreamWriter(fs))
                    {
                        w.Write(formattedMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed write only shows a message box, and the line itself is lost.
                MsgBox.Show(string.Format(res.Str("Logging error: {0}"), ex.Message), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        public static void info(eApp who, string msg)
        {
            message(who, msg, "I");
        }
        public static void warn(eApp who, string msg)
        {
            message(who, msg, "W");
        }
        /// <summary>
        /// The message box call comes before the write. With showMessage false, only the log line
        /// is written.
        /// </summary>
        public static void fatal(eApp who, string msg, bool showMessage = true)
        {
            if (showMessage)
                MsgBox.Show(msg, MessageBoxButtons.OK, MessageBoxIcon.Error);
            message(who, msg, "F");
        }
        public static void removeOldLogs(string logPath)
        {
            try
            {
                var logFiles = Directory.EnumerateFiles(configCommon.vikingProgramData + @"\logs\", "*.log");
                foreach (var file in logFiles)
                {
                    try
                    {
                        // Installation logs are kept unless the current log is itself an
                        // Installation log, in which case they age out like the others.
                        if (file.Contains("Installation") && !logPath.Contains("Installation")) continue;
                        FileInfo info = new FileInfo(file);
                        // Whole days are truncated, so a file 14.9 days old stays. It is deleted
                        // only once 15 full days have passed since its last write.
                        if ((long)(DateTime.Now - info.LastWriteTime).TotalDays > 14)
                        {
                            File.Delete(file);
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Only a failure to list the folder reaches here. Per-file errors, such as a
                // locked file, are ignored inside the loop.
                info(eApp.BelsaVia, "removeOldLogs error:" + ex.Message);
            }
        }
        /// <summary>
        /// Returns 0 on every path. The v argument only affects the file name when no path exists
        /// yet.
        /// </summary>
        public static int init(string v)
        {
            if (logPath == null)
            {
                // Example: v = "Viking" gives a name of the form "Viking yyMMddHHmmss.log", so
                // each process start gets its own file.
                string ts = DateTime.Now.ToString("yyMMddHHmmss");
                logPath = configCommon.vikingProgramData + @"\logs\" + v + " " + ts + ".log";
            }
            try
            {
                FileInfo fi = new FileInfo(logPath);
                Directory.CreateDirectory(fi.DirectoryName);
            }
            catch (Exception ex) 
            {
                MsgBox.Show(string.Format(res.Str("Logging file init file={0} error: {1}"), logPath, ex.Message), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // By this point logPath is set, so the nested message call does not re-enter init.
            info(eApp.BelsaVia, "Version:" + Assembly.GetExecutingAssembly().GetName().Version);

            SqliteAssemblyResolver.Register(msg => info(eApp.BelsaVia, msg));

            // Pruning runs on a thread-pool task so startup does not wait on the directory scan.
            // The current file is fresh and falls under the age limit.
            Task.Run(() => removeOldLogs(logPath));

            return 0;
        }
    }
}
