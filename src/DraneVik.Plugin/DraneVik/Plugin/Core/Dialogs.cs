/*
 * Shows Windows Forms message boxes owned by AutoCAD's main window with a shared caption, and
 * returns the user's choice as bool or bool?. When Quiet is set no box appears: the message is
 * logged and the negative answer, false or null, is returned at once.
 */
using System;
using System.Windows.Forms;

namespace DraneVik.Plugin.Core
{
    /// <summary>All user-facing dialogs go through here so titles and buttons stay consistent.</summary>
    public static class Dialogs
    {
        /// <summary>
        /// A new Owner wraps the current main window handle on each call, so boxes are modal to
        /// AutoCAD.
        /// </summary>
        private static IWin32Window MainWindow =>
            new Owner(Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle);

        /// <summary>
        /// The internal setter lets only this assembly silence the dialogs.
        /// </summary>
        internal static bool Quiet { get; set; }

        public static void Info(string message)
        {
            if (Quiet) { Log.Info("(hộp thông báo) " + message); return; }
            // Info and Warn differ only in icon and log prefix.
            MessageBox.Show(MainWindow, message, "ZALDELIA CAD", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Warn(string message)
        {
            if (Quiet) { Log.Info("(hộp cảnh báo) " + message); return; }
            MessageBox.Show(MainWindow, message, "ZALDELIA CAD", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static bool Ask(string message) => Ask(message, "ZALDELIA CAD");

        /// <summary>Có / Không asked as its own modal dialog.</summary>
        public static bool Ask(string message, string title, bool warning = false, bool defaultNo = false)
        {
            if (Quiet) { Log.Info("(hộp hỏi → Không) " + message); return false; }
            // defaultNo makes Button2, No, the one Enter picks.
            return MessageBox.Show(MainWindow, message, title, MessageBoxButtons.YesNo,
                    warning ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                    defaultNo ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        }

        /// <summary>OK / Cancel asked as its own modal dialog.</summary>
        public static bool Confirm(string message, string title)
        {
            if (Quiet) { Log.Info("(hộp OK / Hủy → Hủy) " + message); return false; }
            return MessageBox.Show(MainWindow, message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
        }

        public static bool? AskYesNoCancel(string message, string title)
        {
            // This overload makes Yes the default button.
            return AskYesNoCancel(message, title, true);
        }

        /// <param name="defaultYes">true = Có mặc định (Enter chọn Có), false = Không mặc định.</param>
        public static bool? AskYesNoCancel(string message, string title, bool defaultYes)
        {
            if (Quiet) { Log.Info("(hộp hỏi → Hủy) " + message); return null; }
            var r = MessageBox.Show(MainWindow, message, title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question,
                    defaultYes ? MessageBoxDefaultButton.Button1 : MessageBoxDefaultButton.Button2);
            // Yes maps to true and No to false; any other result, such as Cancel, gives null.
            return r == DialogResult.Yes ? true : r == DialogResult.No ? false : (bool?)null;
        }

        /// <summary>An owner handle only.</summary>
        private sealed class Owner : IWin32Window
        {
            public Owner(IntPtr handle) => Handle = handle;
            public IntPtr Handle { get; }
        }
    }
}
