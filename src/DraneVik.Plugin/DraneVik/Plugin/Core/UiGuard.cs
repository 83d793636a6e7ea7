/*
 * Runs command or window code and turns every exception into a command-line message, so nothing
 * escapes to AutoCAD. UserException is logged as Info and its message shown; cancellation prints a
 * short stopped note; anything else is logged as an error and shown with the log path.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace DraneVik.Plugin.Core
{
    /// <summary>
    /// Khung chuẩn cho lệnh có cửa sổ. Lỗi tràn ra ngoài dispatcher = AutoCAD "treat as inactive":
    /// mã ngừng chạy giữa chừng nhưng lệnh vẫn khóa → dòng lệnh hỏng, chỉ đóng mở lại bản vẽ
    /// mới khôi phục.
    /// </summary>
    public static class UiGuard
    {
        public static void Run(string what, Action action)
        {
            try
            {
                action();
            }
            catch (UserException e)
            {
                Log.Info($"{what}: {e.Message}");
                Write($"\n[ZALDELIA] {e.Message}\n");
            }
            catch (OperationCanceledException)
            {
                Write("\n[ZALDELIA] Đã dừng.\n");                  // người dùng chủ động — dừng là đúng ý họ
            }
            catch (Exception e)
            {
                Log.Error($"Lỗi {what}", e);
                Write($"\n[ZALDELIA] Lỗi khi {what}: {e.Message}\n      Chi tiết trong: {Log.FilePath}\n");
            }
        }

        /// <summary>
        /// Returns fallback when func throws, e.g. Run("x", () =&gt; int.Parse("a"), -1) prints the
        /// error and returns -1.
        /// </summary>
        public static T Run<T>(string what, Func<T> func, T fallback)
        {
            var result = fallback;
            Run(what, () => result = func());
            return result;
        }

        private static void Write(string message)
        {
            // Prints nothing when no document is active; a failed write is only logged, so the
            // catch blocks never throw.
            try { Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message); }
            catch (Exception x) { Log.Error("Không ghi được ra dòng lệnh", x); }
        }
    }
}
