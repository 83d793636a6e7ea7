/*
 * Presents a list of feature items one at a time in a modeless window. Paging wraps around and
 * works with buttons or arrow keys; each item can offer a command to try it and has its own "do
 * not show again" tick. The static entry points choose which items to show: ShowPending takes the
 * items Spotlight still considers pending for the running version, and OpenAll takes every
 * unlocked item. Both go through Open, which keeps at most one window alive in a static field.
 * While the window is open, ticks live in an in-memory set. When it closes they are merged into
 * the persisted dismissed list, and the write is skipped if nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using WpfBorder = System.Windows.Controls.Border;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfControl = System.Windows.Controls.Control;
using WpfDock = System.Windows.Controls.Dock;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfFontWeights = System.Windows.FontWeights;
using WpfImage = System.Windows.Controls.Image;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfResourceDictionary = System.Windows.ResourceDictionary;
using WpfSizeToContent = System.Windows.SizeToContent;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextWrapping = System.Windows.TextWrapping;
using WpfUri = System.Uri;
using WpfUriKind = System.UriKind;
using WpfVerticalAlign = System.Windows.VerticalAlignment;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;
using WpfCorner = System.Windows.CornerRadius;

namespace DraneVik.Plugin.UI
{
    /// <summary>
    /// Bảng "Tính năng mới": giới thiệu vài tính năng mới đáng thử (nội dung trong
    /// SpotlightCatalog), từng mục một, chuyển bằng nút ‹ › hoặc phím mũi tên.
    /// Modeless, không đổi kích thước. Ba nút: "Xem mọi thay đổi" (mở "Có gì mới"),
    /// "Thử ngay" (chạy lệnh của mục đang xem rồi đóng; mục không có lệnh thì ẩn nút),
    /// "Đóng". Các tick "Không hiện lại" được lưu khi đóng bảng.
    /// </summary>
    public sealed class SpotlightWindow : WpfWindow
    {
        /// <summary>
        /// Holds the one open window. Open closes any previous window before replacing it, and the
        /// Closed handler resets this field to null.
        /// </summary>
        private static SpotlightWindow _open;

        private readonly IReadOnlyList<SpotlightItem> _items;
        /// <summary>
        /// Ids of the shown items that are currently ticked, compared case-insensitively. This set
        /// is the only record of ticks until the window closes.
        /// </summary>
        private readonly HashSet<string> _ticked;
        /// <summary>
        /// Position of the item on screen. ShowItem always wraps it into 0..Count-1.
        /// </summary>
        private int _index;
        /// <summary>
        /// These controls are created once and reused for every item; ShowItem rewrites their
        /// content instead of rebuilding the layout.
        /// </summary>
        private readonly WpfImage _icon = new WpfImage
        {
            Width = 64, Height = 64,
            VerticalAlignment = WpfVerticalAlign.Top,
            Margin = new System.Windows.Thickness(0, 4, 18, 0),
        };
        private readonly WpfTextBlock _title = new WpfTextBlock
        {
            FontSize = 20, FontWeight = WpfFontWeights.SemiBold,
            TextWrapping = WpfTextWrapping.Wrap,
        };
        private readonly WpfTextBlock _lead = new WpfTextBlock
        {
            FontSize = 13.5, TextWrapping = WpfTextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 4, 0, 10),
        };
        private readonly WpfStackPanel _points = new WpfStackPanel();
        private readonly WpfTextBlock _page = new WpfTextBlock
        {
            VerticalAlignment = WpfVerticalAlign.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
        };
        private readonly WpfButton _prev = new WpfButton
        {
            Content = "‹", Padding = new System.Windows.Thickness(10, 1, 10, 3),
            Margin = new System.Windows.Thickness(0, 0, 4, 0),
            ToolTip = "Mục trước (←)",
        };
        private readonly WpfButton _next = new WpfButton
        {
            Content = "›", Padding = new System.Windows.Thickness(10, 1, 10, 3),
            ToolTip = "Mục sau (→)",
        };
        private readonly WpfCheckBox _never = new WpfCheckBox
        {
            Content = "Không hiện lại", VerticalAlignment = WpfVerticalAlign.Center,
        };
        private readonly WpfButton _try = new WpfButton
        {
            Content = "▶  Thử ngay", Padding = new System.Windows.Thickness(14, 6, 14, 6),
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
        };

        private SpotlightWindow(IReadOnlyList<SpotlightItem> items, IEnumerable<string> dismissed)
        {
            _items = items;
            // Only previously dismissed ids that belong to the shown items seed the tick set. For
            // example, dismissed {a, x} with items {A, b} gives {a}, because matching ignores
            // case.
            var ids = new HashSet<string>(items.Select(i => i.Id), System.StringComparer.OrdinalIgnoreCase);
            _ticked = new HashSet<string>(dismissed.Where(ids.Contains), System.StringComparer.OrdinalIgnoreCase);

            Title = "ZALDELIA CAD — Tính năng mới";
            Width = 640;
            SizeToContent = WpfSizeToContent.Height;
            MinHeight = 260;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            FontFamily = new WpfFontFamily("Segoe UI");
            FontSize = 12.5;
            Resources.MergedDictionaries.Add(new WpfResourceDictionary
            {
                Source = new WpfUri("/DraneVik.Plugin;component/UI/Theme.xaml", WpfUriKind.Relative),
            });
            SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
            // Colours come from dynamic references into the theme dictionary merged just above.
            _title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.Accent");
            _lead.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.Text");
            _page.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.SubText");
            _never.SetResourceReference(WpfControl.ForegroundProperty, "Zaldelia.Text");
            _never.ToolTip = "Tick rồi đóng: mục này không tự hiện khi mở AutoCAD nữa (mục mới của bản sau vẫn hiện). "
                           + "Xem lại: ZALDELIA_NOIBAT.";

            var heading = new WpfTextBlock
            {
                Text = "TÍNH NĂNG MỚI", FontSize = 11, FontWeight = WpfFontWeights.SemiBold,
                VerticalAlignment = WpfVerticalAlign.Center,
            };
            heading.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.SubText");
            var nav = new WpfStackPanel
            {
                Orientation = WpfOrientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            nav.Children.Add(_page);
            nav.Children.Add(_prev);
            nav.Children.Add(_next);
            // With a single item the counter and arrows are hidden, matching the key handler,
            // which ignores arrow keys in that case.
            nav.Visibility = items.Count > 1 ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            // ShowItem wraps indexes past either end, so these handlers need no bounds check.
            _prev.Click += (_, _) => ShowItem(_index - 1);
            _next.Click += (_, _) => ShowItem(_index + 1);

            var header = new WpfDockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            // A DockPanel fills its remaining space with the last child it receives. Nav is
            // therefore docked right and added first, and the heading takes the rest; the same
            // pattern is used for content, footer and outer.
            WpfDockPanel.SetDock(nav, WpfDock.Right);
            header.Children.Add(nav);
            header.Children.Add(heading);

            var body = new WpfStackPanel();
            body.Children.Add(_title);
            body.Children.Add(_lead);
            body.Children.Add(_points);

            var content = new WpfDockPanel();
            WpfDockPanel.SetDock(_icon, WpfDock.Left);
            content.Children.Add(_icon);
            content.Children.Add(body);

            var tile = new WpfBorder
            {
                CornerRadius = new WpfCorner(8),
                Padding = new System.Windows.Thickness(20, 18, 20, 18),
                Child = content,
                MinHeight = 150,
            };
            tile.SetResourceReference(WpfBorder.BackgroundProperty, "Zaldelia.Surface");

            // Records the tick only for the item on screen. ShowItem sets IsChecked in code, which
            // does not raise Click, so paging never changes the set.
            _never.Click += (_, _) =>
            {
                var id = _items[_index].Id;
                if (_never.IsChecked == true) _ticked.Add(id); else _ticked.Remove(id);
            };

            var seeAll = new WpfButton
            {
                Content = "Xem mọi thay đổi", Padding = new System.Windows.Thickness(14, 6, 14, 6),
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                ToolTip = "Mở \"Có gì mới\": thay đổi của mọi phiên bản",
            };
            // Close runs the Closed handler, which saves ticks, before the changelog window opens.
            seeAll.Click += (_, _) => UiGuard.Run("mở Có gì mới", () =>
            {
                Close();
                WhatsNewWindow.Open();
            });
            // FindResource throws if the key is missing, unlike the dynamic references used
            // elsewhere, so this line depends on the theme dictionary merged above.
            _try.Style = (System.Windows.Style)FindResource("Zaldelia.Primary");
            _try.Click += (_, _) => UiGuard.Run("thử tính năng mới", () =>
            {
                // The command is read before closing. The window then closes and saves its ticks
                // before the command is sent. A blank command only closes the window.
                var command = _items[_index].TryCommand;
                Close();
                if (!string.IsNullOrWhiteSpace(command)) AcadCommand.Send(command);
            });
            var close = new WpfButton
            {
                Content = "Đóng", Padding = new System.Windows.Thickness(18, 6, 18, 6),
                IsCancel = true, IsDefault = true,
            };
            close.Click += (_, _) => Close();

            // Focus goes to the close button once the window is loaded, so Enter closes the window
            // rather than running an item's command.
            Loaded += (_, _) => close.Focus();
            var buttons = new WpfStackPanel
            {
                Orientation = WpfOrientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            };
            buttons.Children.Add(seeAll);
            buttons.Children.Add(_try);
            buttons.Children.Add(close);
            var footer = new WpfDockPanel { Margin = new System.Windows.Thickness(0, 14, 0, 0) };
            WpfDockPanel.SetDock(buttons, WpfDock.Right);
            footer.Children.Add(buttons);
            footer.Children.Add(_never);

            var outer = new WpfDockPanel { Margin = new System.Windows.Thickness(18, 14, 18, 16) };
            WpfDockPanel.SetDock(header, WpfDock.Top);
            WpfDockPanel.SetDock(footer, WpfDock.Bottom);
            outer.Children.Add(header);
            outer.Children.Add(footer);
            // The tile is added last, so it fills the space between the header docked at the top
            // and the footer docked at the bottom.
            outer.Children.Add(tile);
            Content = outer;

            // Fills the controls with the first item before the window is shown.
            ShowItem(0);
            // This tunnelling handler sees keys before the focused control. Marking the arrow keys
            // handled stops them from also moving focus. Escape closes the window wherever the
            // focus is.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape) { Close(); return; }
                if (e.Key == System.Windows.Input.Key.Left && _items.Count > 1)
                { ShowItem(_index - 1); e.Handled = true; return; }
                if (e.Key == System.Windows.Input.Key.Right && _items.Count > 1)
                { ShowItem(_index + 1); e.Handled = true; }
            };
            // The save runs on every way of closing: the close button, Escape, the two action
            // buttons and Open replacing this window.
            Closed += (_, _) =>
            {
                _open = null;
                SaveTicks();
            };
            ZaldeliaPalette.ReturnFocusOnLeave(this);
        }

        /// <summary>
        /// C# % keeps the dividend's sign, so a double modulo wraps any index into range. With 3
        /// items, -1 gives (-1 + 3) % 3 = 2, and 3 gives (0 + 3) % 3 = 0. An empty list returns
        /// early and leaves the window blank.
        /// </summary>
        private void ShowItem(int index)
        {
            if (_items.Count == 0) return;
            _index = ((index % _items.Count) + _items.Count) % _items.Count;
            var item = _items[_index];
            // The icon is requested at 64, the same size as the fixed 64×64 Image it fills.
            _icon.Source = IconFactory.Get(item.Icon, 64);
            _title.Text = item.Title.ToUpperInvariant();
            _lead.Text = item.Lead;
            // Bullet rows are rebuilt for every item. Each row is a DockPanel with the dot docked
            // left and the wrapping text filling the rest.
            _points.Children.Clear();
            foreach (var line in item.Points)
            {
                var row = new WpfDockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
                var dot = new WpfTextBlock
                {
                    Text = "•", Margin = new System.Windows.Thickness(0, 0, 8, 0),
                    FontWeight = WpfFontWeights.Bold,
                };
                dot.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.Accent");
                WpfDockPanel.SetDock(dot, WpfDock.Left);
                var text = new WpfTextBlock { Text = line, TextWrapping = WpfTextWrapping.Wrap };
                text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.Text");
                row.Children.Add(dot);
                row.Children.Add(text);
                _points.Children.Add(row);
            }
            // The counter is 1-based: index 1 of 5 items reads "2 / 5".
            _page.Text = $"{_index + 1} / {_items.Count}";
            _never.IsChecked = _ticked.Contains(item.Id);
            // A blank or missing command collapses the try button and clears its tooltip.
            _try.Visibility = string.IsNullOrWhiteSpace(item.TryCommand)
                ? WpfVisibility.Collapsed : WpfVisibility.Visible;
            _try.ToolTip = string.IsNullOrWhiteSpace(item.TryCommand) ? null : "Chạy " + item.TryCommand + " rồi đóng bảng này";
        }

        private void SaveTicks()
        {
            try
            {
                // The merge starts from freshly loaded state, not from the list read when the
                // window opened, and combines it with this window's ticks over the ids it showed.
                var state = Spotlight.Load();
                var merged = Spotlight.Merge(state.Dismissed, _items.Select(i => i.Id), _ticked);
                // This compares the lists as sets, ignoring case: stored {a, b} and merged {B, a}
                // have equal counts and every merged id is found, so nothing is written.
                if (merged.Count == state.Dismissed.Count && merged.All(id => System.Linq.Enumerable.Contains(state.Dismissed, id, System.StringComparer.OrdinalIgnoreCase)))
                    return;                        // không đổi gì - tránh ghi đĩa thừa
                state.Dismissed = merged;
                Spotlight.Save(state);
            }
            catch (System.Exception ex)
            {
                // This runs inside the Closed handler, so failures are only logged and never leave
                // it.
                Log.Error("Không lưu được lựa chọn \"Không hiện lại\" của bảng Tính năng mới", ex);
            }
        }

        /// <summary>Lệnh bị khoá theo FeatureGate.</summary>
        private static bool Locked(string command) => FeatureGate.CommandLocked(command);

        /// <summary>Mục của bản đang chạy chưa bị tắt bằng "Không hiện lại".</summary>
        public static IReadOnlyList<SpotlightItem> PendingNow()
        {
            // The catalog, the stored dismissed list, the running version and the Locked predicate
            // all go to Spotlight.Pending, which makes the selection.
            var state = Spotlight.Load();
            return Spotlight.Pending(SpotlightCatalog.Items, state.Dismissed,
                                     Updater.Current, Locked);
        }

        /// <summary>
        /// Mở bảng nếu có mục đang chờ giới thiệu. true nếu đã mở.
        /// </summary>
        public static bool ShowPending()
        {
            var items = PendingNow();
            // When nothing is pending, no window is opened and the caller gets false.
            if (items.Count == 0) return false;
            Log.Info("Tính năng mới: hiện " + string.Join(", ", items.Select(i => i.Id)));
            Open(items);
            return true;
        }

        /// <summary>
        /// Lệnh ZALDELIA_NOIBAT: hiện mọi mục đủ điều kiện, kể cả mục đã tick "Không hiện lại".
        /// Không còn mục nào thì mở "Có gì mới".
        /// </summary>
        public static void OpenAll()
        {
            // Selection here ignores the dismissed list and filters only by Locked. The window
            // still seeds ticks from that list, so items dismissed earlier appear ticked.
            var items = Spotlight.All(SpotlightCatalog.Items, Locked);
            if (items.Count == 0)
            {
                WhatsNewWindow.Open();
                return;
            }
            Open(items);
        }

        private static void Open(IReadOnlyList<SpotlightItem> items)
        {
            // Closing the previous window first runs its save, so the dismissed list read on the
            // next line already includes its ticks. The window is modeless, so AutoCAD stays
            // usable while it is open.
            _open?.Close();
            _open = new SpotlightWindow(items, Spotlight.Load().Dismissed);
            Application.ShowModelessWindow(_open);
        }
    }
}
