// Stand-in for AutoCAD's Autodesk.AutoCAD.ApplicationServices.Core.Application: the documents,
// system variables, idle and variable-change events, and the host's modal and modeless windows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }

        public string Name { get; }
        public bool Changed { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["COLORTHEME"] = (short)0, ["CMDACTIVE"] = (short)0, ["WSCURRENT"] = "Drafting & Annotation",
            ["OSMODE"] = (short)4133, ["PICKFIRST"] = (short)1, ["FILEDIA"] = (short)1, ["CMDECHO"] = (short)1,
            ["ANGBASE"] = 0.0, ["ANGDIR"] = (short)0, ["LUNITS"] = (short)2, ["LUPREC"] = (short)4, ["AUNITS"] = (short)0,
            ["DIMSCALE"] = 1.0, ["LWDISPLAY"] = (short)0, ["SELECTIONPREVIEW"] = (short)3, ["SNAPMODE"] = (short)0,
            ["ORTHOMODE"] = (short)0, ["HIGHLIGHT"] = (short)1, ["VIEWSIZE"] = 100.0, ["SCREENSIZE"] = new Geometry.Point2d(1600, 900),
            ["DWGTITLED"] = (short)0, ["PROXYNOTICE"] = (short)0, ["PROXYSHOW"] = (short)1, ["NOMUTT"] = (short)0,
            ["QAFLAGS"] = (short)0, ["UCSICON"] = (short)3, ["GRIDMODE"] = (short)0, ["PEDITACCEPT"] = (short)1,
            ["MIRRTEXT"] = (short)0, ["DELOBJ"] = (short)1, ["HPASSOC"] = (short)1, ["ATTREQ"] = (short)1, ["ATTDIA"] = (short)0,
            ["LOCALE"] = "ENU", ["PRODUCT"] = "AutoCAD", ["ACADVER"] = "24.3s (stand-in)", ["LOGINNAME"] = Environment.UserName,
            ["VIEWCTR"] = new Geometry.Point3d(0, 0, 0), ["BACKGROUNDPLOT"] = (short)2, ["PDFSHX"] = (short)1, ["TILEMODE"] = (short)1, ["LAYOUTCREATEVIEWPORT"] = (short)1, ["TRAYICONS"] = (short)1, ["STATUSBAR"] = (short)1, ["DIMBLK"] = ""
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        /// <summary>AutoCAD 2024 (R24.3) is the release the stand-in answers as.</summary>
        public static Version Version { get; } = new Version(24, 3);

        public static Windows.Window MainWindow { get; } = new Windows.Window();

        public static object Preferences { get; } = new AcadPreferences();

        public static event EventHandler Idle;
        public static event SystemVariableChangedEventHandler SystemVariableChanged;
        public static event EventHandler QuitWillStart;

        /// <summary>Set once the add-in has asked the host to quit.</summary>
        internal static bool QuitRequested { get; private set; }

        public static object GetSystemVariable(string name)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            switch (name.ToUpperInvariant())
            {
                case "CLAYER" when db != null: return ((LayerTableRecord)db.Clayer.GetObject(OpenMode.ForRead)).Name;
                case "TEXTSIZE" when db != null: return db.Textsize;
                case "LTSCALE" when db != null: return db.Ltscale;
                case "PDMODE" when db != null: return (short)db.Pdmode;
                case "PDSIZE" when db != null: return db.Pdsize;
                case "INSUNITS" when db != null: return (short)db.Insunits;
                case "EXTMIN" when db != null: return db.Extmin;
                case "EXTMAX" when db != null: return db.Extmax;
                case "DWGNAME": return System.IO.Path.GetFileName(DocumentManager.MdiActiveDocument?.Name ?? "Drawing1.dwg");
                case "DWGPREFIX": return (System.IO.Path.GetDirectoryName(DocumentManager.MdiActiveDocument?.Name ?? "") ?? "") + System.IO.Path.DirectorySeparatorChar;
                case "CTAB": return LayoutManager.Current.CurrentLayout;
                case "CMDACTIVE": return (short)(DocumentManager.MdiActiveDocument?.CommandInProgress.Length > 0 ? 1 : 0);
            }
            if (Variables.TryGetValue(name, out var v)) return v;
            throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown system variable " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            var db = DocumentManager.MdiActiveDocument?.Database;
            var key = name.ToUpperInvariant();
            switch (key)
            {
                case "CLAYER" when db != null:
                    db.Clayer = ((LayerTable)db.LayerTableId.GetObject(OpenMode.ForRead))[Convert.ToString(value, CultureInfo.InvariantCulture)];
                    break;
                case "TEXTSIZE" when db != null: db.Textsize = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                case "LTSCALE" when db != null: db.Ltscale = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                case "PDMODE" when db != null: db.Pdmode = Convert.ToInt32(value, CultureInfo.InvariantCulture); break;
                case "PDSIZE" when db != null: db.Pdsize = Convert.ToDouble(value, CultureInfo.InvariantCulture); break;
                case "CTAB": LayoutManager.Current.CurrentLayout = Convert.ToString(value, CultureInfo.InvariantCulture); break;
                case "DIMBLK":
                    var arrow = Convert.ToString(value, CultureInfo.InvariantCulture);
                    Variables[key] = arrow == "." ? "" : arrow;
                    // Naming the oblique tick makes the host add its block (a 1-unit diagonal) to the drawing.
                    if (db != null && string.Equals(arrow, "_OBLIQUE", StringComparison.OrdinalIgnoreCase))
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
                            if (!blocks.Has(arrow))
                            {
                                var tick = new BlockTableRecord { Name = arrow };
                                blocks.Add(tick);
                                tr.AddNewlyCreatedDBObject(tick, true);
                                var line = new Line(new Geometry.Point3d(-0.5, -0.5, 0), new Geometry.Point3d(0.5, 0.5, 0));
                                tick.AppendEntity(line);
                                tr.AddNewlyCreatedDBObject(line, true);
                            }
                            tr.Commit();
                        }
                    break;
                default:
                    if (!Variables.ContainsKey(key) && db == null) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown system variable " + name);
                    Variables[key] = value;
                    break;
            }
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(key, true));
        }

        /// <summary>The host has nothing to do: Idle handlers run (they may detach themselves).</summary>
        internal static void RaiseIdle()
        {
            var handlers = Idle?.GetInvocationList() ?? Array.Empty<Delegate>();
            foreach (EventHandler h in handlers) h(null, EventArgs.Empty);
        }

        internal static int IdleHandlerCount => Idle?.GetInvocationList().Length ?? 0;

        public static bool? ShowModalWindow(System.Windows.Window formToShow) => formToShow.ShowDialog();
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow) => formToShow.ShowDialog();
        public static bool? ShowModalWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => formToShow.ShowDialog();
        public static void ShowModelessWindow(System.Windows.Window formToShow) => formToShow.Show();
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow) => formToShow.Show();
        public static void ShowModelessWindow(IntPtr owner, System.Windows.Window formToShow, bool persistSizeAndPosition) => formToShow.Show();

        public static void ShowAlertDialog(string message) => CommandLine.Write("\n[alert] " + message + "\n");

        public static void UpdateScreen() { }

        public static void Quit()
        {
            QuitWillStart?.Invoke(null, EventArgs.Empty);
            QuitRequested = true;
        }
    }

    /// <summary>The host's options (Application.Preferences); the add-in reads and sets its file paths.</summary>
    public class AcadPreferences
    {
        public AcadPreferencesFiles Files { get; } = new AcadPreferencesFiles();
    }

    public class AcadPreferencesFiles
    {
        private static string Root => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "acad-stand-in");

        public string SupportPath { get; set; } = System.IO.Path.Combine(Root, "Support");
        public string PrinterConfigPath { get; set; } = System.IO.Path.Combine(Root, "Plotters");
        public string PrinterDescPath { get; set; } = System.IO.Path.Combine(Root, "Plotters", "PMP Files");
        public string PrinterStyleSheetPath { get; set; } = System.IO.Path.Combine(Root, "Plotters", "Plot Styles");
        public string TemplateDwgPath { get; set; } = System.IO.Path.Combine(Root, "Template");
    }
}
