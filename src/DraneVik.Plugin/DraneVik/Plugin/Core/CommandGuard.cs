/*
 * Runs a plugin command body against the active drawing's editor. It skips the body when no
 * drawing is open or the feature gate locks the command, and turns exceptions into command-line
 * messages and log entries.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using DraneVik.Plugin.Core.Feedback;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Core
{
    public static class CommandGuard
    {
        public static void Run(string commandName, Action<Document, Editor> body)
        {
            // Passes the active document as read when the body is invoked.
            Run(commandName, ed => body(Application.DocumentManager.MdiActiveDocument, ed));
        }

        public static void Run(string commandName, Action<Editor> body)
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var ed = doc.Editor;
            if (FeatureGate.CommandLocked(commandName)) { ed.WriteMessage("\n[ZALDELIA] " + FeatureGate.MessageFor(commandName) + "\n"); return; }
            // Only unlocked commands reach this, so locked attempts are not tracked.
            FeedbackTracker.CommandStarted(commandName);
            // UserException and Esc cancels are expected outcomes, logged as info and not sent to
            // FeedbackTracker; only other exceptions count as failures.
            try { body(ed); }
            catch (UserException ue) { Log.Info(commandName + ": " + ue.Message); ed.WriteMessage("\n[ZALDELIA] " + ue.Message + "\n"); }
            catch (System.OperationCanceledException) { Log.Info(commandName + ": người dùng bấm Esc — dừng, không ghi dở."); ed.WriteMessage("\n[ZALDELIA] Đã dừng (Esc) — phần đang làm dở không được ghi vào bản vẽ.\n"); }
            catch (Exception ex)
            {
                Log.Error("Lỗi lệnh " + commandName, ex);
                FeedbackTracker.CommandFailed(commandName, ex);
                ed.WriteMessage("\n[ZALDELIA] Lỗi khi chạy " + commandName + ": " + ex.Message + "\n      Chi tiết trong: " + Log.FilePath + "\n      Gõ ZALDELIA_GOPY để báo lỗi này cho người phát triển (đã điền sẵn chi tiết lỗi).\n");
            }
        }
    }
}
