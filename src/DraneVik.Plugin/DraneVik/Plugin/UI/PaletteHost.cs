/*
 * Hosts one shared AutoCAD PaletteSet whose single ContentControl swaps between panels that
 * modules register by key. It also wires keyboard focus for panels and dialogs, and manages a
 * status-bar tray icon that announces an update. Modules call Register, and optionally Alias,
 * first. The first Show creates the palette and builds every registered panel once; later Show or
 * Follow calls only move a cached panel into the host. Focus handling turns the palette's
 * KeepFocus on while a TextBox has focus and hands focus back to the drawing view when the mouse
 * leaves. UpdateTray keeps at most one tray item, created by Show and cleared by Hide.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraneVik.Plugin.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows;

namespace DraneVik.Plugin.UI
{
    /// <summary>
    /// Một bảng chung cho mọi module (không bật một palette riêng mỗi lệnh). Có thể Dock bên trái/phải
    /// (kéo mép vào viền trái/phải màn hình) hoặc để nổi — kéo thanh tiêu đề.
    /// Mỗi module đăng ký một nhãn(tab); mở tab nào thì hiện nội dung đó.
    /// </summary>
    public static class ZaldeliaPalette
    {
        /// <summary>
        /// A fixed identifier lets AutoCAD match this palette with its saved dock position and size
        /// across sessions.
        /// </summary>
        static readonly Guid PaletteId = new Guid("6F1B7A52-3C4E-4C8B-9E1D-2B7E5A9C4D11");

        /// <summary>
        /// Registration order matters: the first entry is the content shown when the palette is
        /// first created.
        /// </summary>
        static readonly List<(string key, string title, Func<UIElement> factory)> Tabs = new();
        /// <summary>
        /// Filled once by EnsureCreated, so each factory runs at most once per session, and a
        /// factory that throws is replaced by an error TextBlock.
        /// </summary>
        static readonly Dictionary<string, UIElement> Built = new();
        /// <summary>
        /// Maps a module key to the key of the panel it shares. Resolve looks up one step only, so
        /// an alias that points to another alias is not followed further.
        /// </summary>
        static readonly Dictionary<string, string> Aliases = new();
        /// <summary>
        /// _set and _host stay null until the first Show; Follow and KeepFocus check for this and
        /// do nothing before then.
        /// </summary>
        static PaletteSet _set;
        static ContentControl _host;
        /// <summary>
        /// Makes the title and size correction run once per session, even when it fails.
        /// </summary>
        static bool _fixed;

        // Trạng thái đã lưu: bảng đã được mở lần đầu (ghim trái) cho những phiên bản AutoCAD nào
        public sealed class UiState
        {
            public bool Initialized { get; set; }
            /// <summary>
            /// Lists "R" plus the AutoCAD major version, such as R24, for each version that has
            /// already had the first-open layout; Initialized is the older single flag.
            /// </summary>
            public System.Collections.Generic.List<string> InitializedFor { get; set; } = new();
        }

        /// <summary>
        /// Win32 call used to give the palette's native window keyboard focus when the mouse
        /// enters.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr SetFocus(IntPtr hWnd);

        /// <summary>
        /// Must be called before the first Show, since tabs added after the palette exists are
        /// never built, and Show with their key then leaves the current panel in place. A duplicate
        /// key overwrites the earlier panel in Built.
        /// </summary>
        public static void Register(string key, string title, Func<UIElement> factory) => Tabs.Add((key, title, factory));

        /// <summary>Cho phép một module tên khóa (ví dụ ZALDELIA_GRID) dùng chung bảng đã đăng ký của một module khác (ZALDELIA_LT).
        /// Giúp gom các lệnh gần giống nhau vào MỘT bảng: thêm nút mới vào bảng thì mọi lệnh trỏ vào đều có luôn.</summary>
        public static void Alias(string domainKey, string paletteKey) => Aliases[domainKey] = paletteKey;
        /// <summary>
        /// For example, after Alias("GRID", "LT"), Resolve("GRID") gives "LT", while a key with no
        /// alias returns itself.
        /// </summary>
        static string Resolve(string key) => Aliases.TryGetValue(key, out var p) ? p : key;

        public static void Show(string key)
        {
            // When the license check fails, nothing is created or shown.
            if (!DraneVik.Plugin.Core.Licensing.LicenseGuard.Ensure("Bảng ZALDELIA CAD")) return;
            EnsureCreated();
            _set.Visible = true;
            FixTitleAndWidth();                                      // sửa tên trống / bề rộng quá hẹp của biểu tượng tab
            // An unknown key keeps the panel already shown rather than clearing the host.
            if (Built.TryGetValue(Resolve(key), out var ui)) _host.Content = ui;
        }

        /// <summary>
        /// Đổi bảng đang hiện sang nội dung của key mà KHÔNG tự bật bảng. Bỏ qua nếu bảng chưa tạo hoặc đang tắt.
        /// </summary>
        public static void Follow(string key)
        {
            // Swaps content only while the palette is open, so commands can keep it in step
            // without reopening a palette the user closed.
            if (_set == null || !_set.Visible || _host == null) return;
            if (Built.TryGetValue(Resolve(key), out var ui)) _host.Content = ui;
        }

        /// <summary>
        /// Bật/tắt PaletteSet.KeepFocus: bật khi đang gõ trong ô nhập của bảng, tắt khi rời ô để AutoCAD nhận lại phím tắt.
        /// </summary>
        public static void KeepFocus(bool value)
        {
            // Ignored before the palette exists, so a dialog using the keyboard fix outside the
            // palette changes nothing.
            if (_set != null) _set.KeepFocus = value;
        }

        /// <summary>
        /// Gắn vào một cây giao diện bất kỳ (bảng ZALDELIA CAD hoặc hộp thoại riêng): đang gõ trong ô nhập ⇒ KeepFocus=true;
        /// rời ô ⇒ KeepFocus=false; rê chuột vào ⇒ đưa focus vào bảng; rời bảng ⇒ trả focus về cửa sổ vẽ AutoCAD.
        /// </summary>
        public static void AttachKeyboardFix(FrameworkElement root)
        {
            // AddHandler on the root catches focus events bubbling up from any nested TextBox.
            // Only TextBox sources change the flag, so focus moving between other controls leaves
            // it as it is.
            root.AddHandler(UIElement.GotKeyboardFocusEvent, new RoutedEventHandler((_, e) =>
            {
                if (e.OriginalSource is System.Windows.Controls.TextBox) KeepFocus(true);
            }));
            root.AddHandler(UIElement.LostKeyboardFocusEvent, new RoutedEventHandler((_, e) =>
            {
                if (e.OriginalSource is System.Windows.Controls.TextBox) KeepFocus(false);
            }));
            ReturnFocusOnLeave(root);
            // Rê chuột vào bảng (không gõ ô nào) ⇒ đưa focus Win32 vào bảng.
            root.MouseEnter += (_, _) =>
            {
                if (root.IsKeyboardFocusWithin) return;                                    // đang gõ ô → đừng đụng
                try
                {
                    // SetFocus needs the native handle, which exists only once the root is shown
                    // inside an HwndSource; before that the cast fails and nothing happens.
                    if (PresentationSource.FromVisual(root) is System.Windows.Interop.HwndSource hs) SetFocus(hs.Handle);
                }
                catch (System.Exception ex) { Log.Info("Không đưa được focus vào bảng ZALDELIA: " + ex.Message); }
            };
        }

        /// <summary>
        /// Trả focus về cửa sổ vẽ AutoCAD (<see cref="Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView"/>) khi chuột rời
        /// bảng (trừ khi đang gõ trong một ô nhập) và khi hộp thoại đóng — để phím tắt lại là lệnh.
        /// </summary>
        public static void ReturnFocusOnLeave(FrameworkElement root)
        {
            // Hộp thoại (Window): trả focus sau khi đóng.
            if (root is System.Windows.Window w)
                w.Closed += (_, _) => w.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    // Queued at ApplicationIdle, so the focus change runs after the pending work
                    // of closing the dialog has been processed.
                    try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
                    catch (System.Exception ex) { Log.Info("Không trả được focus về AutoCAD: " + ex.Message); }
                }));
            // Rời bảng ⇒ nếu không còn đang gõ ô nào thì trả focus.
            root.MouseLeave += (_, _) =>
            {
                // A focused TextBox means typing is under way, so moving the mouse out does not
                // take focus away from it.
                if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); }
                catch (System.Exception ex) { Log.Info("Không trả được focus về AutoCAD: " + ex.Message); }
            };
        }

        static void EnsureCreated()
        {
            // Runs once; later calls reuse the same PaletteSet and the cached panels.
            if (_set != null) return;

            _set = new PaletteSet("ZALDELIA CAD", "ZALDELIA_PALETTE", PaletteId)
            {
                Style = PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowPropertiesMenu |
                        PaletteSetStyles.ShowCloseButton,
                MinimumSize = new System.Drawing.Size(430, 420),
                DockEnabled = DockSides.Left | DockSides.Right,    // ghim trái/phải
            };

            // Dựng nội dung của từng module
            foreach (var (key, title, factory) in Tabs)
            {
                try { Built[key] = factory(); }
                catch (System.Exception ex)
                {
                    // Một panel lỗi lúc dựng ⇒ báo NGAY (có dòng lỗi trong log) thay vì mở ra thành tab TRỐNG không lý do.
                    Log.Error($"Không dựng được bảng ZALDELIA \"{title}\"", ex);
                    Built[key] = new System.Windows.Controls.TextBlock
                    {
                        Text = "Không dựng được bảng " + title + ": " + ex.Message +
                               "\nXem nhật ký %AppData%\\DraneVik\\logs, hoặc gửi góp ý (ZALDELIA_GOPY).",
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Margin = new Thickness(12),
                    };
                }
            }
            // Stretch alignment lets each panel fill the palette; with no registered tabs the host
            // starts empty.
            _host = new System.Windows.Controls.ContentControl
            {
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
                Content = Tabs.Count > 0 ? Built[Tabs[0].key] : null,
            };
            _set.AddVisual("ZALDELIA CAD", _host);

            // Lần đầu mở trên một phiên bản AutoCAD: hiện bảng, ghim trái
            var st = SettingsStore.Load<UiState>("ui");
            // First-open state is kept per AutoCAD major version, so each installed release gets
            // the left-docked layout once.
            string cadKey = "R" + Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.Major.ToString();
            // Settings saved with only the old Initialized flag are credited to the current
            // version, so that version does not repeat the first-open layout.
            if (st.Initialized && st.InitializedFor.Count == 0) { st.InitializedFor.Add(cadKey); SettingsStore.Save("ui", st); }
            // On first open for this version the palette is shown docked left at 420 by 900 and
            // the version is recorded, so later sessions keep the user's own layout.
            if (!st.InitializedFor.Contains(cadKey)) { _set.Visible = true; _set.Dock = DockSides.Left; _set.Size = new System.Drawing.Size(420, 900); st.Initialized = true; st.InitializedFor.Add(cadKey); SettingsStore.Save("ui", st); }
        }

        // Đặt tên "ZALDELIA CAD" (tránh tab trống) và sửa kích thước quá nhỏ — chỉ một lần.
        static void FixTitleAndWidth()
        {
            if (_fixed || _set == null) return;
            // Set before the work starts, so a failed attempt is not retried.
            _fixed = true;
            try
            {
                // A width under 380 becomes 420, with the height kept at 600 or more. A floating
                // palette under 600 high grows to the primary work area height minus 120, held
                // between 600 and 900: a 1040 work area gives 900, a 680 one gives 600, and no
                // screen gives 880. A zero size is left alone.
                _set.Name = "ZALDELIA CAD";
                // Chỉ ép bề rộng khi bảng quá hẹp
                if (_set.Size.Width > 0 && _set.Size.Width < 380) _set.Size = new System.Drawing.Size(420, System.Math.Max(_set.Size.Height, 600));
                // Bảng nổi quá thấp: nâng chiều cao theo vùng làm việc của màn hình chính (600–900 px)
                if (_set.Dock == DockSides.None && _set.Size.Height > 0 && _set.Size.Height < 600) _set.Size = new System.Drawing.Size(System.Math.Max(_set.Size.Width, 430), System.Math.Min(900, System.Math.Max(600, (System.Windows.Forms.Screen.PrimaryScreen?.WorkingArea.Height ?? 1000) - 120)));
            }
            catch (System.Exception ex) { Log.Info("Không chỉnh được tên / bề rộng bảng: " + ex.Message); }
        }
    }

    /// <summary>
    /// Biểu tượng ZALDELIA CAD trên thanh trạng thái (góc dưới bên phải màn hình AutoCAD) khi đã có bản cập nhật mới.
    /// Thay vì một hộp thoại hiện ngay lúc mở — dễ bỏ lỡ và phiền nếu đang vẽ — app ghi chú ở đó; bấm vào để cài.
    /// </summary>
    public static class UpdateTray
    {
        /// <summary>
        /// The single tray item shared by Show and Hide; null means no icon is on the status bar.
        /// </summary>
        static TrayItem _item;

        // Vẽ biểu tượng tải (tròn xanh + mũi tên) 16x16 bằng WPF, rồi RenderTargetBitmap→PNG→System.Drawing.Bitmap→HICON.
        static System.Drawing.Icon MakeIcon()
        {
            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                var blue = new SolidColorBrush(Color.FromRgb(0x2F, 0x81, 0xF7));
                dc.DrawEllipse(blue, new Pen(Brushes.White, 1), new Point(8, 8), 7.3, 7.3);
                var arrow = new Pen(Brushes.White, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
                dc.DrawLine(arrow, new Point(8, 3.8), new Point(8, 11.0));           // cán
                var head = new System.Windows.Media.StreamGeometry();
                using (var c = head.Open()) { c.BeginFigure(new Point(4.8, 8.2), false, false); c.LineTo(new Point(8, 11.4), true, true); c.LineTo(new Point(11.2, 8.2), true, true); }
                dc.DrawGeometry(null, arrow, head);                                  // mũi tên chữ V
            }
            // At 96 DPI one WPF unit is one pixel, so the 16-unit drawing fills the 16x16 bitmap
            // exactly.
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(16, 16, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(dv);
            // The PNG round trip carries the drawing and its alpha channel into a stream that
            // System.Drawing can read.
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var ms = new System.IO.MemoryStream();
            encoder.Save(ms);
            // Rewinds the stream after writing so System.Drawing reads the PNG from its start.
            ms.Position = 0;
            using var sysBmp = new System.Drawing.Bitmap(ms);
            return System.Drawing.Icon.FromHandle(sysBmp.GetHicon());              // Bitmap tạm bị Dispose sau đó — GetHicon đã tạo HICON riêng
        }

        /// <summary>Thêm biểu tượng vào thanh trạng thái. bubble=true: hiện thêm bong bóng gợi ý (đúng lúc vừa phát hiện bản mới).</summary>
        public static void Show(Version v, bool bubble)
        {
            try
            {
                // The icon is created only once; later calls with another version keep the first
                // tooltip and can only add a bubble.
                if (_item == null)
                {
                    _item = new TrayItem
                    {
                        Icon = MakeIcon(),
                        ToolTipText = $"ZALDELIA CAD: đã có bản {v} (đang dùng {"2.19.1"}) — bấm để xem và cài",
                        Visible = true,
                    };
                    _item.MouseDown += (_, _) => OpenUpdate();                      // 1 bấm = mở cửa sổ cập nhật
                    Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.TrayItems.Add(_item);
                    Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.Update();   // vẽ lại thanh trạng thái để biểu tượng hiện ra
                }
                if (!bubble) return;
                var bubbleWin = new TrayItemBubbleWindow
                {
                    Title = "ZALDELIA CAD — có bản mới",
                    Text = $"Đã có ZALDELIA CAD {v} (đang dùng {"2.19.1"}).",
                    HyperText = "Xem thay đổi và cài đặt",
                    IconType = IconType.Info,
                };
                // Only the hyperlink opens the update window; closing the bubble any other way
                // just dismisses it.
                bubbleWin.Closed += (_, e) =>
                {
                    if (e.CloseReason == TrayItemBubbleWindowCloseReason.HyperlinkClicked) OpenUpdate();
                };
                _item.ShowBubbleWindow(bubbleWin);
            }
            catch (System.Exception ex) { Log.Error("Không hiện được biểu tượng cập nhật ở thanh trạng thái", ex); }
        }

        /// <summary>Gỡ biểu tượng khỏi thanh trạng thái.</summary>
        public static void Hide()
        {
            // Nothing to remove when no icon has been shown.
            if (_item == null) return;
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.TrayItems.Remove(_item);
                Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.Update();
            }
            catch (System.Exception ex) { Log.Error("Không gỡ được biểu tượng cập nhật", ex); }
            // Cleared even when removal failed, so the next Show builds a fresh item.
            _item = null;
        }

        static void OpenUpdate()
        {
            // A failure is logged rather than thrown, so a click on the icon or bubble link does
            // not raise an exception out of the status-bar event.
            try { UpdateWindow.Run(silent: false); }
            catch (System.Exception ex) { Log.Error("Không mở được cửa sổ cập nhật từ thanh trạng thái", ex); }
        }
    }
}
