/*
 * Gates every ZALDELIA command by vetoing it in the document lock-change event while the add-in is
 * not activated, and the gate is active only after Register has run. The last vetoed command is
 * kept in _blocked, and the activation window is shown once on the next Idle rather than inside
 * the event. If activation succeeds there, that command is sent again. StartupCheck runs the
 * licence check in the background and then prints a status line on the first Idle that has an
 * active drawing.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Polyfills;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Core.Licensing;

/// <summary>
/// Cổng chặn cho TẤT CẢ lệnh ZALDELIA CAD: DocumentLockModeChanged là điểm trên cùng mà mọi lệnh
/// AutoCAD đi qua (C#, AutoLISP, script, ribbon — tất cả), nên không còn đường nào lọt.
/// </summary>
public static class LicenseGuard
{
    /// <summary>Lệnh ZALDELIA CAD luôn dùng được — kích hoạt, hướng dẫn, hỗ trợ.</summary>
    public static readonly HashSet<string> Free = new(StringComparer.OrdinalIgnoreCase)
    {
        "ZALDELIA_KICHHOAT", "ZALDELIA_HUONGDAN", "ZALDELIA_CHIDAN", "ZALDELIA_CANCU", "ZALDELIA_HELP", "ZALDELIA_INFO",
        "ZALDELIA_CAPNHAT", "ZALDELIA_COGIMOI", "ZALDELIA_GOPY", "ZALDELIA_GOPY_CUATOI",
        "ZALDELIA_RIBBON", "ZALDELIA_DIEUKHOAN", "ZALDELIA_LIENHE", "ZALDELIA_TRANGWEB",
        "ZALDELIA_HOC", "ZALDELIA_HOC_BAI", "ZALDELIA_HOC_TIEP", "ZALDELIA_NOIBAT"
    };

    /// <summary>Bỏ tiền tố -, _, . rồi xét: lệnh ZALDELIA không nằm trong danh sách tự do thì bị khóa.</summary>
    public static bool IsLocked(string command)
    {
        // Prefixes are stripped before both tests, so "_.ZALDELIA_X" becomes "ZALDELIA_X" and
        // "-ZALDELIA_KICHHOAT" stays free. Commands that do not start with ZALDELIA are never
        // locked.
        var c = command.TrimStart('-', '_', '.');
        return c.StartsWith("ZALDELIA", StringComparison.OrdinalIgnoreCase) && !Free.Contains(c);
    }

    public static void Register()
    {
        Application.DocumentManager.DocumentLockModeChanged += OnLockModeChanged;
    }

    /// <summary>
    /// Serves as both the pending command to rerun and the marker that ShowActivation is subscribed
    /// to Idle. Null means no subscription is pending.
    /// </summary>
    private static string? _blocked;

    private static void OnLockModeChanged(object? sender, DocumentLockModeChangedEventArgs e)
    {
        var global = e.GlobalCommandName ?? "";
        // Unnamed commands and generated names starting with '#' pass through unchecked.
        if (global.Length == 0 || global.StartsWith('#'))
        {
            return;  // macro và DEFUN tự nghĩ tên (#xxxx)
        }
        if (!IsLocked(global))
        {
            return;
        }
        bool activated;
        try
        {
            // If reading the state fails, the command is treated as not activated and is blocked.
            activated = LicenseManager.IsActivated;
        }
        catch (Exception ex)
        {
            Log.Error("Không đọc được trạng thái kích hoạt", ex);
            activated = false;  // lỗi: khóa an toàn
        }
        if (activated)
        {
            return;
        }
        e.Veto();
        Log.Info("Chặn lệnh " + global + ": chưa kích hoạt");
        // Hộp thoại chắn trong handler = AutoCAD đứng giữa chừng; đợi Idle rồi hiện một lần.
        if (_blocked == null)
        {
            // Several vetoes before the next Idle still produce one subscription. The assignment
            // below keeps only the latest command.
            Application.Idle += ShowActivation;
        }
        _blocked = global;
    }

    private static void ShowActivation(object? sender, EventArgs e)
    {
        // Unsubscribing and clearing _blocked before prompting lets a veto that happens while the
        // window is open subscribe again.
        Application.Idle -= ShowActivation;
        var cmd = _blocked ?? "";
        _blocked = null;
        // Kích hoạt xong ngay bên trong cửa sổ → tự chạy lại lệnh người dùng vừa gõ.
        if (Prompt(cmd) && cmd.Length > 0)
        {
            // The command is resent only if Prompt reports activation and a command name was
            // recorded.
            Log.Info("Đã kích hoạt — chạy lại lệnh " + cmd);
            AcadCommand.Send(cmd);
        }
    }

    /// <summary>Hiện cửa sổ kích hoạt, trả lại trạng thái sau đó (vẫn chưa = false).</summary>
    public static bool Prompt(string command)
    {
        // Errors while showing the message or window are logged. The return value still reflects
        // the current activation state.
        try
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            doc?.Editor.WriteMessage($"\n[ZALDELIA CAD] Lệnh {command} cần kích hoạt plugin. {LicenseManager.Describe()}"
                                     + " Gõ ZALDELIA_KICHHOAT để nhập mã.\n");
            ActivationWindow.Open($"Lệnh {command} cần kích hoạt plugin.");
        }
        catch (Exception ex)
        {
            Log.Error("Không mở được cửa sổ kích hoạt", ex);
        }
        return LicenseManager.IsActivated;
    }

    /// <summary>Khởi động: kiểm tra ở nền, không chặn gì; báo trạng thái khi AutoCAD rảnh và đã có bản vẽ.</summary>
    public static void StartupCheck()
    {
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // Fire-and-forget. Any failure, including from the check itself, is only logged.
                // When the check succeeds, the Idle subscription is posted through UiThread.
                await LicenseManager.CheckInBackgroundAsync();
                // Chỉ báo tin, không khóa gì; hiện trên dòng lệnh khi Idle, một lần.
                UiThread.Post(() => Application.Idle += ShowStartupNotice);
            }
            catch (Exception ex)
            {
                Log.Error("Kiểm tra kích hoạt nền lỗi", ex);
            }
        });
    }

    private static void ShowStartupNotice(object? sender, EventArgs e)
    {
        // With no active drawing the handler stays subscribed and tries again on the next Idle.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            return;  // chua co ban ve -> doi Idle tiep
        }
        Application.Idle -= ShowStartupNotice;
        try
        {
            // A trial message takes precedence. A licence that is activated and not a trial prints
            // nothing.
            if (LicenseManager.IsTrial)
            {
                doc.Editor.WriteMessage("\n[ZALDELIA CAD] " + LicenseManager.Describe()
                                        + " Gõ ZALDELIA_KICHHOAT (hoặc tab ZALDELIA CAD → Kích hoạt) để nhập mã.\n");
            }
            else if (!LicenseManager.IsActivated)
            {
                doc.Editor.WriteMessage("\n[ZALDELIA CAD] " + LicenseManager.Describe()
                                        + " Gõ ZALDELIA_KICHHOAT (hoặc tab ZALDELIA CAD → Kích hoạt) để nhập mã kích hoạt.\n");
            }
        }
        catch (Exception ex)
        {
            Log.Error("Không hiện được trạng thái kích hoạt", ex);
        }
    }

    /// <summary>Đã kích hoạt thì chạy tiếp; chưa thì hiện cửa sổ kích hoạt.</summary>
    public static bool Ensure(string what) =>
        LicenseManager.IsActivated || Prompt(what);
}
