/*
 * Saves and closes open drawings, then quits AutoCAD, once it is idle and no command is running.
 * SaveAllAndQuit only subscribes OnIdle. OnIdle unsubscribes and calls SaveAllAndQuitNow, which
 * works in application context and asks IsModified about each drawing.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;

namespace DraneVik.Plugin.Core
{
    public static class AcadExit
    {
        public static void SaveAllAndQuit()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        private static void SaveAllAndQuitNow()
        {
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            dm.ExecuteInApplicationContext(_ => UiGuard.Run("Lưu bản vẽ và thoát AutoCAD để cập nhật", delegate
            {
                int saved = 0;
                // ToList takes a snapshot because closing documents changes the collection.
                foreach (var d in dm.Cast<Autodesk.AutoCAD.ApplicationServices.Document>().ToList())
                {
                    try
                    {
                        // Only a definite false discards. When IsModified is true or unknown, a
                        // named writable drawing is saved to its own path, and any other drawing
                        // stays open for AutoCAD's prompt.
                        if (IsModified(d) == false) d.CloseAndDiscard();
                        else if (d.IsNamedDrawing && !d.IsReadOnly) { d.CloseAndSave(d.Name); saved++; }
                    }
                    catch (Exception ex)
                    {
                        Log.Info($"Cập nhật: không tự lưu / đóng được \"{d.Name}\" — để AutoCAD hỏi khi thoát: {ex.Message}");
                    }
                }
                Log.Info($"Cập nhật: đã tự lưu {saved} bản vẽ, còn {dm.Count} bản vẽ để AutoCAD hỏi khi thoát");
                // With drawings still open, _QUIT goes to the active one so AutoCAD asks about the
                // rest.
                if (dm.Count == 0) Autodesk.AutoCAD.ApplicationServices.Core.Application.Quit();
                else dm.MdiActiveDocument?.SendStringToExecute("_QUIT ", true, false, false);
            }), null);
        }

        /// <summary>Reads the COM document's Saved flag; null when it cannot be read.</summary>
        private static bool? IsModified(Autodesk.AutoCAD.ApplicationServices.Document d)
        {
            try
            {
                var acad = d.GetAcadDocument();
                var v = acad.GetType().InvokeMember("Saved", BindingFlags.GetProperty, null, acad, null);
                // Saved true means no pending changes, hence the negation; any non-bool value
                // gives null.
                return v is bool b ? !b : (bool?)null;
            }
            catch (Exception ex)
            {
                Log.Info($"Cập nhật: không đọc được trạng thái lưu của \"{d.Name}\": {ex.Message}");
                return null;
            }
        }

        internal static void OnIdle(object? sender, EventArgs e)
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Returns and waits for a later Idle while a command runs.
            if (doc != null && !string.IsNullOrEmpty(doc.CommandInProgress)) return;
            // Unsubscribing first makes the save run only once.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            SaveAllAndQuitNow();
        }
    }
}
