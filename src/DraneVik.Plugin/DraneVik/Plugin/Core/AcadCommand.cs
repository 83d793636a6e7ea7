/*
 * Routes a command name either to an in-process window or to AutoCAD's command line. Send wraps
 * the work in UiGuard.Run. SendCore checks the Direct table first, then the licence lock. It then
 * needs an active drawing, moves focus to the drawing view and queues the text with
 * SendStringToExecute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Threading;
using DraneVik.Plugin.Core.Feedback;

namespace DraneVik.Plugin.Core
{
    public static class AcadCommand
    {
        /// <summary>
        /// These entries open windows directly: they need no open drawing and skip the licence
        /// check, with only the feature gate applied.
        /// </summary>
        private static readonly Dictionary<string, Action> Direct = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
        {
            ["ZALDELIA_HUONGDAN"] = () => UI.GuideWindow.Open(),
            ["ZALDELIA_HELP"] = () => UI.GuideWindow.OpenTab("Danh sách lệnh"),
            ["ZALDELIA_INFO"] = () => UI.GuideWindow.OpenTab("Thông tin"),
            ["ZALDELIA_KICHHOAT"] = () => Core.Licensing.ActivationWindow.Open(),
            ["ZALDELIA_COGIMOI"] = () => UI.WhatsNewWindow.Open(),
            ["ZALDELIA_GOPY"] = () => Core.Feedback.FeedbackWindow.Open(),
            ["ZALDELIA_GOPY_CUATOI"] = () => Core.Feedback.MyFeedbackWindow.Open(),
            ["ZALDELIA_CHIDAN"] = () => UI.ReferenceGuide.Toggle(),
            ["ZALDELIA_CANCU"] = () => UI.ReferenceGuide.Toggle(),
            ["ZALDELIA_HOC"] = () => UI.GuideWindow.OpenLearn(UI.RibbonBuilder.CurrentTitle),
            ["ZALDELIA_NOIBAT"] = () => UI.SpotlightWindow.OpenAll(),
            ["ZALDELIA_DIEUKHOAN"] = () => UI.TermsWindow.Open(),
            ["ZALDELIA_LIENHE"] = () => UI.ContactWindow.Open(),
            ["ZALDELIA_TRANGWEB"] = () => PluginCommands.OpenUrl("https://thgcad.example/"),
            ["ZALDELIA_RIBBON"] = () => UI.RibbonTabsDialog.Open(),
        };

        public static void SendAfterInput(string command)
        {
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // ApplicationIdle delays the send until the dispatcher's pending work is done, so it
            // runs after the current input is handled.
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Send(command)));
        }

        public static void Send(string command)
        {
            UiGuard.Run("chạy " + command.Trim(), () => SendCore(command));
        }

        private static void SendCore(string command)
        {
            var name = command.Trim();
            if (Direct.TryGetValue(name, out var run))
            {
                if (FeatureGate.CommandLocked(name)) { Dialogs.Info(FeatureGate.MessageFor(name)); return; }
                run();
                return;
            }
            // Ensure is asked only for locked commands, and a false answer stops here.
            if (Core.Licensing.LicenseGuard.IsLocked(name) && !Core.Licensing.LicenseGuard.Ensure(name)) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) { Dialogs.Warn("Chưa mở bản vẽ nào."); return; }
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            // The escape prefix is added only when CommandActive reports a running command.
            var escape = CommandActive() ? "\u0003\u0003" : "";
            // The trailing space submits the command; echo is off.
            doc.SendStringToExecute(escape + command + " ", true, false, false);
        }

        private static bool CommandActive()
        {
            // A failed read counts as active, so the escape prefix is still sent when unsure.
            try { return Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE"), CultureInfo.InvariantCulture) != 0; }
            catch (Exception) { return true; }
        }
    }
}
