/*
 * A borderless WPF toolbar runs as an AutoCAD modeless window, and only one instance is kept, in
 * _bar. Toggle, StartupRestore and ShowBar open, close and restore it, while SettingsStore keeps
 * its open flag and last dragged position under one key. The button row is built from the fixed
 * layer commands plus the user's configured buttons, and each click sends a command string to
 * AutoCAD. A toggle button opens a popup listing the active drawing's layers from the _layers
 * snapshot, narrowed by typed text, with per-row visibility, freeze and lock buttons. LayerWatch
 * events are hooked once and refresh the label and list of whichever bar is current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Layers.Logic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.UI.FloatBar;

/// <summary>
/// Thanh nổi lệnh layer: một hàng nút và ô chọn layer.
/// Mở bằng nút “Thanh nổi” trên panel Layer, kéo để dời (vị trí được nhớ cho lần sau).
/// </summary>
public sealed class FloatBarWindow : Window
{
    private const string StoreName = "thanhnoi";

    // (lệnh, tên ngắn, chú thích, tên hình)
    private static readonly (string Command, string Label, string Tip, string Icon)[] LayerTools =
    {
        ("_LAYOFF", "Tắt layer đối tượng", "Chọn đối tượng → tắt layer của nó (LAYOFF).", "lay_off"),
        ("_LAYISO", "Chỉ hiện layer", "Chọn đối tượng → chỉ hiện layer của chúng, các layer khác tắt (LAYISO). Trả lại: Bỏ chỉ hiện.", "lay_iso"),
        ("_LAYUNISO", "Bỏ chỉ hiện", "Trả lại các layer trước lệnh Chỉ hiện layer (LAYUNISO).", "lay_uniso"),
        ("_LAYON", "Bật hết layer", "Bật mọi layer (LAYON).", "lay_on"),
        ("ZALDELIA_LAYER_TATHET", "Tắt hết layer", "Tắt mọi layer, giữ layer hiện hành.", "lay_alloff"),
        ("_LAYFRZ", "Đóng băng layer", "Chọn đối tượng → đóng băng layer của nó (LAYFRZ).", "lay_freeze"),
        ("_LAYTHW", "Tan băng hết", "Tan băng mọi layer (LAYTHW).", "lay_thaw"),
        ("_LAYLCK", "Khóa layer", "Chọn đối tượng → khóa layer của nó — vẫn thấy nhưng không sửa được (LAYLCK).", "lay_lock"),
        ("ZALDELIA_LAYER_MOKHOAHET", "Mở khóa hết", "Mở khóa mọi layer.", "lay_unlock"),
        ("_LAYMCUR", "Hiện hành theo đối tượng", "Chọn đối tượng → layer của nó thành hiện hành (LAYMCUR).", "lay_mcur"),
        ("_LAYERP", "Trạng thái layer trước", "Trả lại trạng thái layer trước lần đổi gần nhất (LAYERP).", "lay_prev"),
        ("ZALDELIA_LAYER_XOATHEO", "Xóa theo layer", "Xóa mọi đối tượng thuộc layer của đối tượng chọn — báo số lượng, hỏi lại, U để hoàn tác.", "lay_erase"),
        ("ZALDELIA_LAYER_THUTU", "Thứ tự vẽ theo layer", "Đưa cả layer của đối tượng chọn lên trên / xuống dưới.", "lay_order"),
    };

    /// <summary>
    /// The one live bar; null when none is open. The Closed handler clears it only if it still
    /// points at the closing instance, so a newer bar is never lost.
    /// </summary>
    private static FloatBarWindow? _bar;
    /// <summary>
    /// Set on the first StartupRestore call so repeated calls do not add a second Idle handler.
    /// </summary>
    private static bool _startupHooked;
    /// <summary>
    /// Static so that LayerWatch is subscribed and started once per session, however many times the
    /// bar is closed and reopened.
    /// </summary>
    private static bool _watchHooked;
    /// <summary>
    /// Set in Closing so that LayerWatch callbacks arriving during or after close do not touch a
    /// window that is going away.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Time of the last popup close, used by the layer button's click handler to ignore a click
    /// that lands within 300 ms of an automatic close.
    /// </summary>
    private DateTime _popupClosedAt;
    /// <summary>
    /// A single dictionary instance is merged both into the window and into the popup's border, so
    /// both resolve the same theme keys.
    /// </summary>
    private readonly ResourceDictionary _theme = new()
    {
        Source = new Uri(
            "/DraneVik.Plugin;component/UI/Theme.xaml",
            UriKind.Relative),
    };

    private readonly StackPanel _row = new()
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
    private readonly ToggleButton _layerButton = new();
    private readonly System.Windows.Shapes.Rectangle _layerSwatch = new()
    { Width = 11, Height = 11, Margin = new Thickness(0, 0, 6, 0), StrokeThickness = 1 };
    private readonly TextBlock _layerName = new()
    { MaxWidth = 150, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly Popup _popup = new()
    { StaysOpen = false, Placement = PlacementMode.Bottom, AllowsTransparency = false };
    private readonly TextBox _filter = new()
    { Margin = new Thickness(6), ToolTip = "Gõ để lọc tên layer (không cần dấu, nhiều từ cách nhau dấu cách)" };
    private readonly StackPanel _list = new();
    private readonly TextBlock _count = new() { Margin = new Thickness(8, 0, 8, 6), FontSize = 11 };
    /// <summary>
    /// Snapshot of the active drawing's layers. It is reread when the popup opens and on
    /// LayerWatch.Changed, and kept unchanged if a reread throws.
    /// </summary>
    private List<Features.Layers.Logic.QuickLayer> _layers = new();
    /// <summary>
    /// Screen point (in DIP) where a drag began; null means no drag is in progress, which both
    /// MouseMove and EndDrag test.
    /// </summary>
    private Point? _dragFrom;
    /// <summary>
    /// Window Left/Top at drag start; the new position is this plus the pointer's offset from
    /// _dragFrom.
    /// </summary>
    private Point _dragOrigin;

    private FloatBarWindow()
    {
        Title = "ZALDELIA CAD - Thanh nổi";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        // The bar does not take activation when shown, so OpenPopup calls Activate explicitly
        // before the filter box can receive typing.
        ShowActivated = false;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 12;
        Resources.MergedDictionaries.Add(_theme);
        SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
        SetResourceReference(ForegroundProperty, "Zaldelia.Text");
        // BuildLayerBox must run before Rebuild, because Rebuild adds the already configured
        // _layerButton into the row.
        BuildLayerBox();
        Rebuild();
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(2),
            Child = _row,
        };
        border.SetResourceReference(Border.BorderBrushProperty, "Zaldelia.Border");
        border.SetResourceReference(Border.BackgroundProperty, "Zaldelia.Surface");
        // Kéo ở chỗ trống trên thanh để dời (vị trí được nhớ giữa các lần mở).
        border.MouseLeftButtonDown += (_, e) =>
        {
            // Both points come from ScreenDip, in the same units as Left and Top. For example,
            // origin Left=100, pointer moving from X=500 to X=540 gives Left=140.
            _dragFrom = ScreenDip(e);
            _dragOrigin = new Point(Left, Top);
            // Capturing keeps MouseMove events flowing to the border even when the pointer leaves
            // the bar faster than the window follows.
            border.CaptureMouse();
            // Marking the event handled keeps the press from being treated further up the tree;
            // buttons inside the row handle their own clicks before it bubbles here.
            e.Handled = true;
        };
        border.MouseMove += (_, e) =>
        {
            // Ignores moves when no drag started here or when capture was already lost.
            if (_dragFrom is not { } from || !border.IsMouseCaptured)
            {
                return;
            }
            var now = ScreenDip(e);
            Left = _dragOrigin.X + now.X - from.X;
            Top = _dragOrigin.Y + now.Y - from.Y;
        };
        border.MouseLeftButtonUp += (_, _) => EndDrag(border);
        // Lost capture (for example, by switching windows mid-drag) ends the drag the same way as
        // releasing the button.
        border.LostMouseCapture += (_, _) => EndDrag(border);
        Content = border;
        // Rời chuột ra khỏi thanh: trả focus về cửa sổ AutoCAD, để
        // phím tắt và lệnh gõ bằng tay vận hành tiếp.
        MouseLeave += (_, _) =>
        {
            // Focus stays with the bar while the layer popup is open or a text box is being typed
            // into; otherwise moving out would pull keystrokes away from the filter.
            if (_popup.IsOpen || System.Windows.Input.Keyboard.FocusedElement is TextBox)
            {
                return;
            }
            FocusDrawing();
        };
        // The flag is raised in Closing rather than Closed so that callbacks are blocked for the
        // whole shutdown.
        Closing += (_, _) => _closing = true;
        Closed += (_, _) =>
        {
            if (_bar == this)
            {
                _bar = null;
            }
            // Returns focus to the drawing, since the closing window may have held it.
            FocusDrawing();
        };
    }

    private void EndDrag(UIElement border)
    {
        if (_dragFrom is null)
        {
            return;
        }
        // The flag is cleared before ReleaseMouseCapture, whose LostMouseCapture event calls
        // EndDrag again; that nested call then returns at the null check instead of saving twice.
        _dragFrom = null;
        if (border.IsMouseCaptured)
        {
            border.ReleaseMouseCapture();
        }
        // A press without real movement (within half a DIP) counts as a click, so the stored
        // position is not rewritten.
        if (Math.Abs(Left - _dragOrigin.X) > 0.5 || Math.Abs(Top - _dragOrigin.Y) > 0.5)
        {
            SavePosition();
        }
    }

    /// <summary>Tọa độ màn hình của con trỏ, đổi ra đơn vị DIP của WPF (sửa theo DPI).</summary>
    private Point ScreenDip(System.Windows.Input.MouseEventArgs e)
    {
        // PointToScreen yields device pixels, while Left/Top are in DIP. At 150% scaling, 300 px
        // maps to 200 DIP through TransformFromDevice.
        var pos = PointToScreen(e.GetPosition(this));
        var m = System.Windows.PresentationSource.FromVisual(this)?.CompositionTarget;
        // Without a presentation source (window not yet shown), the raw pixel point is returned
        // unchanged.
        return m is null ? pos : m.TransformFromDevice.Transform(pos);
    }

    /// <summary>
    /// Trả focus về vùng vẽ AutoCAD, gọi qua Dispatcher khi rảnh.
    /// </summary>
    private void FocusDrawing()
    {
        // ApplicationIdle priority lets pending input and layout finish first, so the focus change
        // is not undone by work still queued on the dispatcher.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            try
            {
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            }
            catch (Exception ex)
            {
                Log.Info("Thanh nổi: không trả được focus về AutoCAD: " + ex.Message);
            }
        }));
    }

    // ---------------- mở / đóng ----------------

    /// <summary>Bật / tắt thanh nổi; trả true nếu đang hiện.</summary>
    public static bool Toggle()
    {
        // The open flag is stored before closing or showing, so the choice survives the session
        // whichever branch runs.
        if (_bar is not null)
        {
            SettingsStore.Update<FloatBarState>(StoreName, s => s.Open = false);
            _bar.Close();
            return false;
        }
        SettingsStore.Update<FloatBarState>(StoreName, s => s.Open = true);
        ShowBar();
        return true;
    }

    /// <summary>
    /// Mở thanh nổi một lần, khi AutoCAD rảnh lần đầu và đã có bản vẽ đang mở.
    /// </summary>
    public static void StartupRestore()
    {
        if (_startupHooked)
        {
            return;
        }
        _startupHooked = true;
        // Showing waits for AutoCAD's Idle event, because at load time there may be no drawing or
        // main window ready.
        AcadApp.Idle += RestoreOnIdle;
    }

    private static void RestoreOnIdle(object? sender, EventArgs e)
    {
        // Keeps listening until a drawing is active; the handler unsubscribes itself only once it
        // can act, so it runs its work once.
        if (AcadApp.DocumentManager.MdiActiveDocument == null)
        {
            return;
        }
        AcadApp.Idle -= RestoreOnIdle;
        try
        {
            // Skips showing if the user already opened the bar before the first idle moment.
            if (_bar is null)
            {
                ShowBar();
            }
        }
        catch (Exception ex) { Log.Error("Không mở lại được thanh nổi", ex); }
    }

    /// <summary>Vẽ lại hàng nút của thanh đang hiện (sau khi đổi cấu hình nút).</summary>
    internal static void ReloadButtons()
    {
        _bar?.Rebuild();
    }

    /// <summary>Kiểm tra: thanh nổi hiện đủ nút và ô layer.</summary>
    internal static string TestSummary()
    {
        // Builds a bar that is never shown, only to count its built content.
        var bar = new FloatBarWindow();
        bar._layers = AcadApp.DocumentManager.MdiActiveDocument is { } doc
            ? LayerQuickService.Read(doc.Database) : new List<QuickLayer>();
        bar.FillList();
        // OfType<Button> excludes the layer ToggleButton and the Border handle and separator. The
        // count is therefore the fixed tools plus configured buttons plus the gear and close
        // buttons.
        var buttons = bar._row.Children.OfType<Button>().Count();
        var rows = bar._list.Children.Count;
        bar.Close();
        return $"thanh nổi: {buttons} nút, ô layer {rows} dòng";
    }

    private static void ShowBar()
    {
        // Theo dõi layer / đối tượng chọn thay đổi để ô layer luôn đúng.
        if (!_watchHooked)
        {
            _watchHooked = true;
            // The lambdas read _bar at call time, so events reach whichever bar is current and are
            // ignored while none is open.
            LayerWatch.Changed += () => _bar?.OnLayersChanged();
            LayerWatch.SelectionChanged += () => _bar?.ShowCurrent();
            LayerWatch.Start();
        }
        _bar = new FloatBarWindow();
        // PlaceSaved and OnLayersChanged run only after the window has been handed to AutoCAD.
        AcadApp.ShowModelessWindow(_bar);
        _bar.PlaceSaved();
        // Fills the layer label right away instead of waiting for the first LayerWatch event.
        _bar.OnLayersChanged();
    }

    private void PlaceSaved()
    {
        var state = SettingsStore.Load<FloatBarState>(StoreName);
        double x, y;
        if (state.Left is { } l && state.Top is { } t)
        {
            x = l;
            y = t;
        }
        else
        {
            // Fallback start point is 260/200 DIP from the screen work area, replaced by the same
            // offset from AutoCAD's main window when its location can be read.
            var main = SystemParameters.WorkArea; // mặc định: lệch từ góc trên trái cửa sổ AutoCAD
            x = main.Left + 260;
            y = main.Top + 200;
            try
            {
                var p = AcadApp.MainWindow.DeviceIndependentLocation;
                x = p.X + 260;
                y = p.Y + 200;
            }
            catch (Exception) { }
        }
        var left = SystemParameters.VirtualScreenLeft;
        var top = SystemParameters.VirtualScreenTop;
        // Clamps the position to the virtual desktop so at least 120 by 40 DIP of the bar stays
        // reachable. With VirtualScreenLeft=-1920 and width 3840, Left is kept between -1920 and
        // 1800.
        Left = Math.Max(left, Math.Min(x, left + SystemParameters.VirtualScreenWidth - 120));
        Top = Math.Max(top, Math.Min(y, top + SystemParameters.VirtualScreenHeight - 40));
    }

    private void SavePosition()
    {
        // Captured into locals so the update lambda stores the values at the moment the drag
        // ended.
        var left = Left;
        var top = Top;
        SettingsStore.Update<FloatBarState>(StoreName, s =>
        {
            s.Left = left;
            s.Top = top;
        });
    }

    // ---------------- hàng nút ----------------

    private void Rebuild()
    {
        // Clear also detaches _layerButton from the row, so it can be added again below; a WPF
        // element may have only one parent.
        _row.Children.Clear();
        // Tay nắm kéo thanh.
        var grip = new TextBlock { Text = "⋮⋮", FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        grip.SetResourceReference(ForegroundProperty, "Zaldelia.SubText");
        var handle = new Border
        {
            Child = grip,
            Width = 22,
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.SizeAll,
            ToolTip = "Kéo để dời thanh nổi ZALDELIA (vị trí được nhớ cho lần sau) — kéo ở chỗ trống bất kỳ trên thanh cũng được",
        };
        // A transparent rather than null background makes empty gaps in the row hit-testable, so a
        // drag can start from any blank spot.
        _row.Background = System.Windows.Media.Brushes.Transparent;
        _row.Children.Add(handle);
        _row.Children.Add(_layerButton);
        foreach (var (command, title, tip, icon) in LayerTools)
        {
            _row.Children.Add(IconButton(command, title, tip, icon, null));
        }
        _row.Children.Add(Separator());
        // Normalize is applied to the saved button list before any buttons are built from it.
        var buttons = FloatBarConfig.Normalize(SettingsStore
            .Load<FloatBarState>(StoreName).Buttons);
        foreach (var fb in buttons)
        {
            _row.Children.Add(IconButton(fb.Command, fb.Label, fb.Tip, fb.Icon, fb.Label));
        }
        var gear = TextButton("⚙", "Thêm / bớt nút hay dùng, đổi chữ, xuất / nhập cho cả phòng");
        gear.Click += (_, _) => FloatBarSetupDialog.Open();
        _row.Children.Add(gear);
        var close = TextButton(
            "✕", "Đóng thanh nổi đến lần mở AutoCAD sau (mở lại ngay: tab ZALDELIA Tiện ích → Công cụ → panel Layer → Thanh nổi, hoặc lệnh ZALDELIA_THANHNOI)");
        // Closing through Toggle also stores the closed state, unlike closing the window by other
        // means.
        close.Click += (_, _) => Toggle();
        _row.Children.Add(close);
    }

    private Border Separator()
    {
        var sep = new Border { Width = 1, Margin = new Thickness(4, 4, 4, 4) };
        sep.SetResourceReference(Border.BackgroundProperty, "Zaldelia.Border");
        return sep;
    }

    private Button TextButton(string text, string tip)
    {
        var b = new Button
        {
            Content = text,
            ToolTip = tip,
            FontSize = 13,
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(1, 0, 1, 0),
        };
        b.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        return b;
    }

    private Button IconButton(string command, string title, string tip,
        string icon, string? label)
    {
        // An explicit icon name wins; an empty one asks RibbonBuilder for the command's image. If
        // neither gives an image, a text label is shown with wider padding.
        var img = icon.Length > 0
            ? IconFactory.Get(icon)
            : RibbonBuilder.ImageFor(command);
        object content;
        if (img is null)
        {
            content = new TextBlock
            {
                Text = label ?? FloatBarConfig.ShortLabel(command),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        else
        {
            content = new Image { Source = img, Width = 20, Height = 20 };
        }
        var b = new Button
        {
            Content = content,
            Padding = img is null ? new Thickness(6, 3, 6, 3) : new Thickness(3),
            Margin = new Thickness(1, 0, 1, 0),
            ToolTip = new ToolTip
            {
                Content = $"{title}\n{tip}{(tip.Length > 0 ? "\n" : "")}Lệnh: {command.TrimStart('_', '.')}",
            },
        };
        b.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        // The string to send is computed once when the button is built, not on each click.
        var send = FloatBarConfig.ToSend(command);
        b.Click += (_, _) =>
        {
            try
            {
                // Send failures are logged, not thrown, so a bad configured command cannot break
                // the WPF event loop.
                AcadCommand.Send(send);
            }
            catch (Exception ex) { Log.Error($"Thanh nổi: không gửi được lệnh {send}", ex); }
        };
        return b;
    }

    // ---------------- ô chọn layer ----------------

    private void BuildLayerBox()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(_layerSwatch);
        content.Children.Add(_layerName);
        content.Children.Add(new TextBlock { Text = "  ▾", VerticalAlignment = VerticalAlignment.Center });
        _layerButton.Content = content;
        _layerButton.Padding = new Thickness(6, 3, 6, 3);
        _layerButton.Margin = new Thickness(0, 0, 4, 0);
        _layerButton.MinWidth = 140;
        _layerButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        _layerButton.ToolTip = "Layer hiện hành — đang chọn đối tượng thì hiện layer của đối tượng đó.\n"
            + "Bấm mở danh sách: bóng đèn bật / tắt, bông tuyết đóng băng, ổ khóa; bấm tên = đặt hiện hành (đang chọn đối tượng thì chuyển đối tượng sang layer đó)";
        _layerButton.SetResourceReference(ForegroundProperty, "Zaldelia.Text");
        _layerButton.SetResourceReference(BackgroundProperty, "Zaldelia.Surface2");
        _layerButton.SetResourceReference(BorderBrushProperty, "Zaldelia.Border");
        // The template replaces the default ToggleButton look. The IsChecked trigger is declared
        // after IsMouseOver, so when both apply, the checked background wins.
        _layerButton.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse(
            "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ToggleButton'>" +
            "<Border x:Name='Bd' Background='{TemplateBinding Background}' " +
            "BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='1' " +
            "CornerRadius='4' Padding='{TemplateBinding Padding}'>" +
            "<ContentPresenter VerticalAlignment='Center' " +
            "HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' />" +
            "</Border><ControlTemplate.Triggers>" +
            "<Trigger Property='IsMouseOver' Value='True'>" +
            "<Setter TargetName='Bd' Property='Background' Value='{DynamicResource Zaldelia.Hover}' />" +
            "</Trigger><Trigger Property='IsChecked' Value='True'>" +
            "<Setter TargetName='Bd' Property='Background' Value='{DynamicResource Zaldelia.AccentSoft}' />" +
            "</Trigger></ControlTemplate.Triggers></ControlTemplate>");
        _layerSwatch.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Zaldelia.SubText");

        var popupBorder = new Border { BorderThickness = new Thickness(1), Width = 340 };
        popupBorder.SetResourceReference(Border.BackgroundProperty, "Zaldelia.Surface");
        popupBorder.SetResourceReference(Border.BorderBrushProperty, "Zaldelia.Border");
        var hint = new TextBlock
        {
            Text = "💡 bật / tắt · ❄ đóng băng · 🔒 khóa · bấm tên = hiện hành", Margin = new Thickness(8, 0, 8, 4), FontSize = 11,
        };
        hint.SetResourceReference(ForegroundProperty, "Zaldelia.SubText");
        _count.SetResourceReference(ForegroundProperty, "Zaldelia.SubText");
        var dock = new DockPanel();
        var topPanel = new StackPanel();
        topPanel.Children.Add(_filter);
        topPanel.Children.Add(hint);
        DockPanel.SetDock(topPanel, Dock.Top);
        DockPanel.SetDock(_count, Dock.Bottom);
        dock.Children.Add(topPanel);
        dock.Children.Add(_count);
        // Only the list scrolls, capped at 420 DIP; the filter box stays docked on top and the
        // count on the bottom.
        dock.Children.Add(new ScrollViewer { Content = _list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        popupBorder.Child = dock;
        // Popup bật lên ngoài cây cửa sổ chính — resources phải đăng ký tại đây
        popupBorder.Resources.MergedDictionaries.Add(_theme);
        _popup.Child = popupBorder;
        _popup.PlacementTarget = _layerButton;
        // With StaysOpen false, a click on this button first closes the popup (Closed unchecks
        // it), and the click then checks it again. The 300 ms window turns that re-check into a
        // close. Example: closed at t, click at t+120 ms keeps it closed.
        _layerButton.Click += (_, _) =>
        {
            // Bấm lên nút ngay khi popup vừa tự đóng ⇒ giữ đóng, không mở lại.
            if (_layerButton.IsChecked != true
                || (DateTime.Now - _popupClosedAt).TotalMilliseconds < 300)
            {
                _popup.IsOpen = false;
                _layerButton.IsChecked = false;
            }
            else
            {
                OpenPopup();
            }
        };
        _popup.Closed += (_, _) =>
        {
            // Recorded for the layer button's 300 ms test against reopening.
            _popupClosedAt = DateTime.Now;
            _layerButton.IsChecked = false;
            // Popup đã đóng (không kẹp focus): trả vùng vẽ cho AutoCAD nếu chuột cũng đã rời thanh.
            if (!IsMouseOver)
            {
                FocusDrawing();
            }
        };
        // Every keystroke rebuilds the rows from _layers without rereading the drawing.
        _filter.TextChanged += (_, _) => FillList();
        _filter.KeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                _popup.IsOpen = false;
            }
            else if (e.Key == System.Windows.Input.Key.Return && _list.Children.Count == 1
                     && _list.Children[0] is FrameworkElement { Tag: string onlyOne })
            {
                SetCurrent(onlyOne);
            }
        };
    }

    private void OpenPopup()
    {
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            // Without a drawing, the checked state is undone so the button does not look open over
            // a popup that never opened.
            _layerButton.IsChecked = false;
            return;
        }
        try
        {
            _layers = LayerQuickService.Read(doc.Database);
        }
        catch (Exception ex)
        {
            Log.Info("Thanh nổi: không đọc được layer: " + ex.Message);
            _layerButton.IsChecked = false;
            return;
        }
        // Clearing the filter starts each opening with the full list.
        _filter.Text = "";
        FillList();
        _popup.IsOpen = true;
        // Needed because the bar is shown without activation; without it the filter box would not
        // receive keystrokes.
        Activate();               // để gõ được vào ô lọc
        _filter.Focus();
        System.Windows.Input.Keyboard.Focus(_filter);
    }

    private void OnLayersChanged()
    {
        if (_closing)
        {
            return;
        }
        var doc = AcadApp.DocumentManager.MdiActiveDocument;
        if (doc == null)
        {
            // With no drawing open, the bar is hidden rather than closed, and Show brings it back
            // on the next change that finds a drawing.
            _popup.IsOpen = false;
            if (IsVisible)
            {
                Hide();
            }
            return;
        }
        if (!IsVisible)
        {
            Show();
        }
        try
        {
            _layers = LayerQuickService.Read(doc.Database);
        }
        catch (Exception ex)
        {
            // On a failed read the previous snapshot stays, and the label and list are not
            // refreshed.
            Log.Info("Thanh nổi: không đọc được layer: " + ex.Message);
            return;
        }
        ShowCurrent();
        // The list is rebuilt only while visible; otherwise OpenPopup rereads and fills it on the
        // next open.
        if (_popup.IsOpen)
        {
            FillList();
        }
    }

    private void ShowCurrent()
    {
        if (_closing || AcadApp.DocumentManager.MdiActiveDocument is not { } doc)
        {
            return;
        }
        // An empty string means the selection spans several layers, null means nothing is
        // selected, and any other value is the one layer of the selection.
        var picked = LayerQuickService.SelectionLayer(doc);
        if (picked == "")
        {
            _layerName.Text = "(nhiều layer)";
            _layerSwatch.Fill = System.Windows.Media.Brushes.Transparent;
            return;
        }
        // đang chọn đối tượng ⇒ hiện layer của đối tượng; không thì layer hiện hành
        var l = picked == null
            ? _layers.FirstOrDefault(x => x.Current)
            : _layers.FirstOrDefault(x => string.Equals(x.Name, picked, StringComparison.OrdinalIgnoreCase));
        // If the selected layer is missing from the snapshot, its name is still shown, with a
        // transparent swatch.
        _layerName.Text = l?.Name ?? picked ?? "";
        _layerSwatch.Fill = l == null
            ? System.Windows.Media.Brushes.Transparent
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(l.R, l.G, l.B));
    }

    private void FillList()
    {
        _list.Children.Clear();
        var shown = LayerQuick.Filter(_layers, _filter.Text);
        foreach (var l in shown)
        {
            _list.Children.Add(Row(l));
        }
        // The count shows "80 layer" when unfiltered, and "12 / 80 layer" when the filter keeps 12
        // of 80.
        _count.Text = shown.Count == _layers.Count
            ? $"{_layers.Count} layer"
            : $"{shown.Count} / {_layers.Count} layer";
    }

    private FrameworkElement Row(QuickLayer l)
    {
        var row = new Grid
        {
            Tag = l.Name,
            Margin = new Thickness(4, 0, 4, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Fixed columns hold the three state buttons and the colour swatch; the star column gives
        // the name the remaining width, so long names are trimmed.
        foreach (var w in new double[] { 26, 26, 26, 20 })
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        }
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // One visibility value drives both the bulb icon and the name's dimmed colour.
        var visible = LayerQuick.Visible(l);
        // bật / tắt: bật dùng hình bóng sáng
        Add(row, 0, StateButton(
            visible ? "bulb_on" : "bulb_off", 1,
            visible ? "Đang bật — bấm để tắt" : "Đang tắt / đóng băng — bấm để bật lại",
            () => LayerQuickService.OnActive(doc =>
                LayerQuickService.ToggleVisible(doc, l.Name),
                "bật / tắt layer"), false));
        // đóng băng (layer hiện hành không đóng băng được — không cho bấm)
        Add(row, 1, StateButton(
            "lay_freeze", l.Frozen ? 1 : 0.25,
            l.Frozen ? "Đang đóng băng — bấm để tan băng" : "Bấm để đóng băng",
            () => LayerQuickService.OnActive(doc =>
                LayerQuickService.ToggleFreeze(doc, l.Name), "đóng băng layer"),
            l.Current && !l.Frozen));
        // khóa
        Add(row, 2, StateButton(
            "lay_lock", l.Locked ? 1 : 0.25,
            l.Locked ? "Đang khóa — bấm để mở khóa" : "Bấm để khóa",
            () => LayerQuickService.OnActive(doc =>
                LayerQuickService.ToggleLock(doc, l.Name), "khóa layer"), false));
        // ô màu
        var swatch = new System.Windows.Shapes.Rectangle
        {
            Width = 11, Height = 11,
            Fill = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(l.R, l.G, l.B)),
            StrokeThickness = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        swatch.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "Zaldelia.SubText");
        Add(row, 3, swatch);
        // tên — bấm đặt hiện hành
        var name = new TextBlock
        {
            Text = l.Name,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 0, 0, 0),
            FontWeight = l.Current ? FontWeights.Bold : FontWeights.Normal,
            ToolTip = l.Xref
                ? "Layer của bản vẽ tham chiếu (xref) — không đặt hiện hành được"
                : l.Current ? "Layer hiện hành" : "Bấm để đặt làm layer hiện hành",
        };
        name.SetResourceReference(ForegroundProperty, visible ? "Zaldelia.Text" : "Zaldelia.SubText");
        Add(row, 4, name);
        // Layers from referenced drawings get no click handler, matching their tooltip.
        if (!l.Xref)
        {
            name.MouseLeftButtonUp += (_, _) => SetCurrent(l.Name);
        }
        row.MouseEnter += (_, _) => row.SetResourceReference(BackgroundProperty, "Zaldelia.Hover");
        // The hover brush is a resource reference, but leaving sets a plain transparent brush to
        // keep the row hit-testable.
        row.MouseLeave += (_, _) => row.Background = System.Windows.Media.Brushes.Transparent;
        return row;
    }

    private void SetCurrent(string name)
    {
        // Đang chọn đối tượng thì chuyển những đối tượng đó sang layer;
        // không chọn thì đặt layer hiện hành.
        LayerQuickService.OnActive(
            doc => LayerQuickService.PickedIds(doc) is { Length: > 0 } ids
                ? LayerQuickService.MoveToLayer(doc, ids, name)
                : LayerQuickService.SetCurrent(doc, name),
            "đặt layer");
        // The popup closes after either outcome, whether or not the operation succeeded.
        _popup.IsOpen = false;
    }

    private Button StateButton(string icon, double opacity, string tip,
        Action click, bool disabled)
    {
        // Opacity sits on the image, not the button, so a disabled button's dimming comes from the
        // Flat style on top of the state dimming.
        var b = new Button
        {
            Content = new Image { Source = IconFactory.Get(icon), Width = 16, Height = 16, Opacity = opacity },
            Padding = new Thickness(2),
            Margin = new Thickness(1),
            ToolTip = tip,
            IsEnabled = !disabled,
        };
        b.SetResourceReference(StyleProperty, "Zaldelia.Flat");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Places an element in a grid column.
    /// </summary>
    private static void Add(Grid g, int col, UIElement e)
    {
        Grid.SetColumn(e, col);
        g.Children.Add(e);
    }
}
