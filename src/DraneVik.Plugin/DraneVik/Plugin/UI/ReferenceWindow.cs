/*
 * Shows a modeless side panel of reference steps, formulas and citations next to whichever dialog
 * registers it through Attach, and keeps it beside that dialog. Attach hooks the dialog's Loaded,
 * F1 and Closed events and returns a toggle; the returned toggle can be wired to a header button
 * made by Button. A show builds a fresh ReferenceWindow unless a hidden one is waiting, and Place
 * positions it from the owner's current bounds. A weak table maps each dialog to a getter for its
 * latest panel, so HideWhile can hide that panel and restore it when the returned object is
 * disposed.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Docs;

namespace DraneVik.Plugin.UI;

/// <summary>
/// Bảng "Chỉ dẫn · Căn cứ kỹ thuật" cạnh hộp thoại đang mở (Modeless, không
/// chắn AutoCAD), đi theo vị trí / kích thước hộp thoại này, F1 ẩn / hiện tạm.
/// Bật-tắt toàn cục (ReferenceGuide.On, nhắc "bỏ tick để tắt") nằm ở đáy bảng.
/// Hiện lên không lấy focus (ShowActivated = false).
/// </summary>
public sealed class ReferenceWindow : Window
{
    /// <summary>
    /// Fixed panel width in device-independent pixels; Place uses it both to fit the panel and to
    /// choose a side.
    /// </summary>
    private const double W = 430;
    private readonly Window _owner;

    // Chỉ dẫn của bài đã bật: từng hộp thoại gắn Attach bên dưới.
    private static readonly ConditionalWeakTable<Window, Func<ReferenceWindow>> Panels = new();

    /// <summary>
    /// Private: panels are only created by Attach's Ensure, which calls Place before Show.
    /// </summary>
    private ReferenceWindow(Window owner, string topicKey)
    {
        _owner = owner;
        Owner = owner;
        Title = "ZALDELIA CAD - Chỉ dẫn · Căn cứ kỹ thuật";
        Width = W;
        ShowInTaskbar = false;
        ShowActivated = false;
        WindowStyle = WindowStyle.ToolWindow;
        ResizeMode = ResizeMode.CanResizeWithGrip;

        var view = new ReferenceView(topicKey);
        var auto = new CheckBox
        {
            Content = "Chỉ dẫn bật (bỏ tick để tắt · F1 ẩn / hiện tạm)",
            Margin = new Thickness(12, 4, 12, 6),
            IsChecked = ReferenceGuide.On,
            ToolTip = "Bỏ tick = tắt chỉ dẫn: hộp thoại mở không kèm bảng này (F1 vẫn xem tạm được). Bật lại: tab ZALDELIA CAD → Chỉ dẫn, Hướng dẫn → thẻ Thông tin, hoặc gõ ZALDELIA_CHIDAN.",
            VerticalAlignment = VerticalAlignment.Center
        };
        auto.Foreground = Brushes.Gainsboro;
        // Writes the global on/off flag straight from the box; a null check state counts as off.
        auto.Click += (_, _) => ReferenceGuide.On = auto.IsChecked ?? false;

        var off = new Button
        {
            Content = "Tắt chỉ dẫn",
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(0, 4, 12, 6),
            FontSize = 11.5,
            ToolTip = "Tắt chỉ dẫn và đóng bảng này: lần sau mở hộp thoại không tự hiện (F1 vẫn xem tạm). Bật lại: tab ZALDELIA CAD → Chỉ dẫn, Hướng dẫn → thẻ Thông tin, hoặc gõ ZALDELIA_CHIDAN."
        };
        if (view.TryFindResource("Zaldelia.Button") is Style style) off.Style = style;
        // UiGuard.Run wraps the action under a label; turning the flag off before closing means
        // later dialogs no longer open the panel on Load.
        off.Click += (_, _) => UiGuard.Run("tắt chỉ dẫn", () =>
        {
            ReferenceGuide.On = false;
            Close();
        });

        var bar = new DockPanel();
        DockPanel.SetDock(off, Dock.Right);
        bar.Children.Add(off);
        bar.Children.Add(auto);

        var root = new DockPanel { Background = view.Background };
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(view);
        Content = root;

        // Closing fires on every close of this panel, whether by F1, the button or the title bar,
        // so the flag marks a panel that has already begun closing.
        Closing += (_, _) => _userClosed = true;
        // Each instance subscribes to the owner, so the panel keeps following the dialog as it
        // moves or resizes.
        EventHandler moved = (_, _) => Place();
        SizeChangedEventHandler sized = (_, _) => Place();
        owner.LocationChanged += moved;
        owner.SizeChanged += sized;
        Closed += (_, _) =>
        {
            owner.LocationChanged -= moved;
            owner.SizeChanged -= sized;
        };
    }

    /// <summary>
    /// Đưa bảng Chỉ dẫn cạnh hộp thoại <paramref name="dialog"/> khi mở (nếu
    /// chỉ dẫn đang bật); F1 ẩn / hiện tạm. Trả action ẩn / hiện bảng.
    /// </summary>
    public static Action Attach(Window dialog, string topicKey)
    {
        // Shared by the local functions and handlers below; it always holds the most recently
        // created panel, or null before the first show.
        ReferenceWindow? win = null;
        // A closed WPF window cannot be shown again, so a closed panel is replaced by a new
        // instance, while a hidden one is shown again.
        void Ensure()
        {
            if (win != null && win.IsVisible) return;
            if (win == null || win._userClosed) win = new ReferenceWindow(dialog, topicKey);
            win.Place();
            win.Show();
        }
        void Toggle()
        {
            if (win != null && win.IsVisible) win.Close(); else Ensure();
        }
        // Opens automatically only while the global flag is on; F1 works regardless of the flag.
        dialog.Loaded += (_, _) => { if (ReferenceGuide.On) Ensure(); };
        dialog.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.F1) return;
            // Marking the key handled in the preview pass keeps F1 from reaching controls inside
            // the dialog.
            e.Handled = true;
            Toggle();
        };
        // Đóng hộp thoại thì đóng luôn bảng cạnh nó — trừ bảng đã tự đóng trước đó.
        dialog.Closed += (_, _) => { if (win != null && !win._userClosed) win.Close(); };
        // Gắn lại thì thay đăng ký cũ.
        Panels.Remove(dialog);
        Panels.Add(dialog, () => win);
        return Toggle;
    }

    // Ẩn bảng đang hiện cạnh hộp thoại (vd. lúc chọn đối tượng trên bản vẽ);
    // Dispose đặt lại cạnh hộp thoại và hiện lại.
    public static IDisposable HideWhile(Window dialog)
    {
        // Returns a do-nothing Restore when the dialog was never attached or its panel is not
        // showing, so callers can always dispose the result.
        var win = Panels.TryGetValue(dialog, out var get) ? get() : null;
        if (win == null || !win.IsVisible) return new Restore(null);
        win.Hide();
        return new Restore(win);
    }

    private sealed class Restore(ReferenceWindow? win) : IDisposable
    {
        public void Dispose()
        {
            if (win == null) return;
            win.Place();
            win.Show();
        }
    }

    /// <summary>Nút bật-tắt bảng Chỉ dẫn cho header hộp thoại / panel.</summary>
    public static Button Button(Action toggle)
    {
        var b = new Button
        {
            Content = "Chỉ dẫn (F1)",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0),
            ToolTip = "Ẩn / hiện bảng Chỉ dẫn · Căn cứ kỹ thuật cạnh hộp thoại: các bước, công thức, viện dẫn TCVN / thông lệ, số liệu bài đang tính"
        };
        b.Click += (_, _) => toggle();
        return b;
    }

    /// <summary>Về cạnh hộp thoại (bên phải, hết chỗ thì bên trái), cùng chiều cao.</summary>
    private void Place()
    {
        // A minimized owner has no useful bounds, so the panel keeps its position until the owner
        // is restored.
        if (_owner.WindowState == WindowState.Minimized) return;
        var w = _owner.ActualWidth > 0 ? _owner.ActualWidth : _owner.Width;
        var h = _owner.ActualHeight > 0 ? _owner.ActualHeight : _owner.Height;
        var area = ThemeGuard.WorkAreaOf(_owner);   // DIPs
        // Example: owner Left 1400, width 500, work area 0 to 1920 gives 1902; 1902 + 430 exceeds
        // 1920, so the panel moves left to max(0, 1400 − 432) = 968.
        var left = _owner.Left + w + 2;
        if (left + W > area.Right) left = Math.Max(area.Left, _owner.Left - W - 2);
        if (left < area.Left) left = area.Right - W;   // không lọt ra ngoài vùng làm việc
        Left = left;
        Top = Math.Max(area.Top, _owner.Top);
        // Height matches the owner, or 700 if none is known, capped by the room below Top but
        // never below 420.
        Height = Math.Max(420, Math.Min(double.IsNaN(h) ? 700 : h, area.Bottom - Top));
    }

    private bool _userClosed;
}
