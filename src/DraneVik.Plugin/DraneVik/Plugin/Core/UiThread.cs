/*
 * Captures the main UI dispatcher once, installs a filter for its unhandled exceptions, and lets
 * Post run work on that thread. Capture must run on the AutoCAD main thread before Post is used
 * from other threads; otherwise Post falls back to Application.Current or to the caller's own
 * dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace DraneVik.Plugin.Core
{
    /// <summary>
    /// Cầu luồng giao diện ↔ luồng AutoCAD. Dùng khi cửa sổ mở từ PALETTE (luồng riêng)
    /// rồi phải chạm DrawingManager/Prefs — đừng tự lập cặp Capture/Post lần sau.
    /// </summary>
    public static class UiThread
    {
        /// <summary>Dispatcher của luồng giao diện chính — gọi MỘT LẦN lúc plugin nạp (luồng AutoCAD).</summary>
        public static void Capture()
        {
            // Repeated calls do nothing, so the handler is attached only once.
            if (_dispatcher is not null) return;
            _dispatcher = Dispatcher.CurrentDispatcher;
            _dispatcher.UnhandledException += OnUnhandled;
        }

        /// <summary>
        /// Chặn lỗi chưa bắt trên dispatcher khi stack đi qua mã plugin; lỗi của phần khác để nguyên.
        /// Lỗi tràn ra dispatcher làm AutoCAD "treat as inactive".
        /// </summary>
        private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Only exceptions whose stack trace passes through this plugin's namespace are taken;
            // all others go on to other handlers unchanged.
            if (e.Exception.StackTrace?.Contains("DraneVik.", StringComparison.Ordinal) != true) return;

            // Set before reporting, so the exception is swallowed even if the reporting below
            // fails.
            e.Handled = true;                                      // ĐỪNG để dispatcher đổ
            try
            {
                // Lỗi mang lời người dùng đọc được (UserException): là chuyện thường, không phải plugin vỡ —
                // không xin lỗi, không mời góp ý. Ghi Info, báo lời nhắn rồi thôi.
                if (e.Exception is UserException ue) { Log.Info($"Cửa sổ plugin: {ue.Message}"); Dialogs.Warn(ue.Message); return; }

                Log.Error("Lỗi trong cửa sổ plugin", e.Exception);
                // Counts the failure against the last recorded command, since a window error
                // carries no command of its own.
                Feedback.FeedbackTracker.CommandFailed(Feedback.FeedbackTracker.LastCommand, e.Exception);   // đếm cả lỗi chảy ra cửa sổ
                Dialogs.Warn($"Có lỗi khi thao tác: {e.Exception.Message}\n\nThao tác vừa rồi chưa thực hiện được; số liệu đang nhập vẫn giữ nguyên.\nChi tiết trong: {Log.FilePath}\nGõ ZALDELIA_GOPY để báo lỗi này cho người phát triển (đã điền sẵn chi tiết lỗi).");
            }
            catch (Exception log) { Log.Error("Lỗi khi báo lỗi cửa sổ plugin", log); }         // báo lỗi hỏng thì chỉ ghi log
        }

        /// <summary>Dispatcher của luồng giao diện chính, lấy trong <see cref="Capture"/>.</summary>
        private static Dispatcher? _dispatcher;

        public static void Post(Action action)
        {
            // Application.Current có thể là null khi không có ứng dụng WPF.
            var dispatcher = _dispatcher ?? System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            // On the dispatcher's own thread the action runs inline; from any other thread it is
            // queued, and the caller does not wait for it.
            if (dispatcher.CheckAccess()) { Apply(); return; }
            dispatcher.BeginInvoke((Action)Apply);

            void Apply()
            {
                // Exceptions from the action are only logged, in both the inline and the queued
                // path.
                try { action(); }
                catch (Exception e) { Log.Error("Lỗi việc đưa về luồng giao diện", e); }
            }
        }
    }
}
