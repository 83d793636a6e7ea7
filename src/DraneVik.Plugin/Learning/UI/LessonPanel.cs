/*
 * Shows a floating, non-modal lesson panel beside the drawing window and rebuilds its contents
 * from a lesson definition and a progress state that are supplied from outside. Bind must run
 * before ShowNear and Render, because the step buttons and the prepare list read the bound lesson.
 * Every Render clears and rebuilds the step list, and the step open for reading is kept in the
 * panel between renders. Buttons pass the learner's actions on to LessonTracker, which is expected
 * to call Render again. The window's position and collapsed state are saved under one settings key
 * and reused the next time it opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Learning.UI
{
    // Bảng bám bên cạnh tệp đang học: tiêu đề, từng bước, tiến độ, và các nút
    // "Chỉ chỗ bấm" / "Làm giúp". Mở không giữ focus (ShowActivated = false) để
    // không cướp bàn phím khi gõ lệnh.
    public sealed class LessonPanel : Window
    {
        /// <summary>
        /// Settings key that holds one Place record, which both Remember and SetCollapsed read and
        /// rewrite.
        /// </summary>
        private const string PlaceKey = "hoc-bang";
        private readonly TextBlock _title = new() { FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock _count = new() { FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0) };
        private readonly ProgressBar _bar = new() { Height = 5, Minimum = 0, Margin = new Thickness(0, 6, 0, 8) };
        private readonly StackPanel _steps = new();
        private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 6, 0, 0) };
        private readonly ComboBox _prepareTo = new() { Width = 120, Margin = new Thickness(6, 0, 6, 0) };
        private readonly Border _body;
        private readonly Button _collapse;
        private readonly StackPanel _foot = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        private LessonDef _lesson;
        /// <summary>
        /// Index of the step whose detail card is open; -1 means no card is open.
        /// </summary>
        private int _expanded = -1;
        /// <summary>
        /// Starts at -2 so the first render that has a current step always counts as a change and
        /// opens that step.
        /// </summary>
        private int _lastCurrent = -2;            // để đổi sang bước mới thì bước đó tự mở
        /// <summary>
        /// Set once the finished-lesson comparison has been filled in automatically, so it is not
        /// recomputed on every re-render; Bind resets it only when a different lesson is bound.
        /// </summary>
        private bool _summaryShown;
        private bool _everShown;                  // lần đầu mở bằng ShowModelessWindow; sau đó chỉ Show()

        public LessonPanel()
        {
            // The theme dictionary is merged before any SetResourceReference call so the brush and
            // style keys used below can resolve, and because the references are dynamic, later
            // theme changes still apply.
            Resources.MergedDictionaries.Add(new ResourceDictionary
            {
                Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative),
            });
            Title = "ZALDELIA CAD - Học thực hành";
            Width = 380;
            // Only the height follows the content, so the panel grows with the step list up to
            // MaxHeight while the width stays fixed at 380.
            SizeToContent = SizeToContent.Height;
            MaxHeight = 760;               // cao nhất ~ 70% màn hình 1080p; quá thì có cuộn (ở _steps)
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;         // mở mà không cướp focus cửa sổ AutoCAD
            Topmost = false;               // không nổi hẳn lên trên cửa sổ AutoCAD; cùng dải cửa sổ
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12.5;
            SetResourceReference(BackgroundProperty, "Zaldelia.Bg");
            _title.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");
            _count.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.SubText");
            _status.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Warn");

            _collapse = Flat("—", "Thu gọn / mở rộng bảng");
            _collapse.Click += (_, _) => SetCollapsed(_body.Visibility == Visibility.Visible);
            // Nút này mở cửa sổ chọn bài (ZALDELIA_HOC), không ẩn bảng hiện tại.
            var list = Flat("☰", "Danh sách bài (cửa sổ Hướng dẫn → Học thực hành)");
            list.Click += (_, _) => Core.AcadCommand.Send("ZALDELIA_HOC");

            var head = new DockPanel();
            var btns = new StackPanel { Orientation = Orientation.Horizontal };
            btns.Children.Add(list);
            btns.Children.Add(_collapse);
            DockPanel.SetDock(btns, Dock.Right);
            head.Children.Add(btns);
            head.Children.Add(_title);

            var recheck = Flat("Kiểm lại", "Kiểm lại các bước theo bản vẽ hiện tại");
            recheck.Click += (_, _) => LessonTracker.Recheck();
            var help = Flat("Dựng", "Làm giúp mọi bước trước bước đã chọn, để học thẳng bước đó");
            // Index 0 is the dash placeholder and does nothing. Any other index equals the
            // zero-based index of the chosen step, so picking "Bước 3" passes 2.
            help.Click += (_, _) => { if (_prepareTo.SelectedIndex > 0) LessonTracker.Prepare(_prepareTo.SelectedIndex); };

            _foot.Children.Add(Label("Dựng sẵn tới bước"));
            _foot.Children.Add(_prepareTo);
            _foot.Children.Add(help);
            _foot.Children.Add(recheck);

            var inner = new StackPanel();
            inner.Children.Add(_count);
            inner.Children.Add(_bar);
            inner.Children.Add(new ScrollViewer
            {
                Content = _steps,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MaxHeight = 560,                // ~70% của MaxHeight cả cửa sổ, giữ chỗ cho tiêu đề/thanh trên dưới
            });
            inner.Children.Add(_status);
            inner.Children.Add(_foot);
            _body = new Border { Child = inner };

            var root = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };
            root.Children.Add(head);
            root.Children.Add(_body);
            Content = root;

            // Đóng = chỉ ẩn, không hỏi: mở lại bảng sau đó vẫn dùng được, rồi trả
            // focus về vùng vẽ.
            Closing += (_, e) =>
            {
                // Cancelling the close keeps this window object alive, which is why ShowNear can
                // later call Show() on it again.
                e.Cancel = true;
                LessonTracker.UserClosed();
                Hide();
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            };

            // Every move is saved, but Remember skips moves made while the panel is hidden, such
            // as the placement set before it is first shown.
            LocationChanged += (_, _) => Remember();
            // Rời bảng học là bấm vào AutoCAD — trả con trỏ về vùng vẽ luôn, để
            // bấm là vẽ / bắt điểm ngay.
            ZaldeliaPalette.ReturnFocusOnLeave(this);
        }

        // Gắn bài rồi mới hiện: các nút "Chỉ chỗ bấm"/"Dựng" đều dùng Lesson.
        public void Bind(LessonDef lesson)
        {
            // On the first Bind _lesson is null, so the key comparison counts as a change and the
            // summary flag is reset.
            if (_lesson?.Key != lesson.Key)
            {
                _summaryShown = false;
            }
            _lesson = lesson;
            _title.Text = lesson.FullTitle;
            _prepareTo.Items.Clear();
            _prepareTo.Items.Add("—");
            // The loop starts at 1 because nothing comes before the first step. A 4-step lesson
            // gives the items "—", "Bước 2", "Bước 3" and "Bước 4".
            for (var i = 1; i < lesson.Steps.Count; i++)
            {
                _prepareTo.Items.Add($"Bước {i + 1}");
            }
            _prepareTo.SelectedIndex = 0;
            _status.Text = "";
        }

        // Đặt bảng ở chỗ người dùng đã kéo nếu còn trên màn hình. Lần đầu mở bằng
        // ShowModelessWindow gắn với cửa sổ chính AutoCAD; các lần sau (đóng chỉ là
        // ẩn) thì Show() lại.
        public void ShowNear()
        {
            // A Place whose Left is still NaN (the default of a new Place) counts as a spot that
            // was never saved.
            var saved = SettingsStore.Load<Place>(PlaceKey);
            // When the panel is already visible, its position is left alone and only the saved
            // collapsed state is applied again.
            if (!IsVisible)
            {
                if (!double.IsNaN(saved.Left) && OnScreen(saved.Left, saved.Top)) { Left = saved.Left; Top = saved.Top; }
                else
                {
                    // Chưa có vị trí đã lưu: tạm đặt phía trên bên phải vùng làm việc,
                    // khi nạp xong thì neo theo cửa sổ AutoCAD.
                    Loaded += PlaceTopRight;
                    // This temporary spot is used only until PlaceTopRight moves the panel once it
                    // has loaded.
                    Left = SystemParameters.WorkArea.Right - Width - 40;
                    Top = SystemParameters.WorkArea.Top + 170;
                }
                if (_everShown) Show();
                else { Application.ShowModelessWindow(Application.MainWindow.Handle, this, false); }
                _everShown = true;
            }
            // The value comes from the store, so SetCollapsed finds nothing changed and does not
            // write it back.
            SetCollapsed(saved.Collapsed);
        }

        private void PlaceTopRight(object sender, RoutedEventArgs e)
        {
            // The handler detaches itself first so the re-anchoring runs only on the first load.
            Loaded -= PlaceTopRight;
            // Neo bảng theo góc trên bên phải cửa sổ chính AutoCAD, đổi tọa độ qua
            // CompositionTarget để đúng DPI; không lấy được thì giữ vị trí tạm.
            try
            {
                // GetWindowRect gives screen coordinates in device pixels, and the width check
                // rejects an empty or failed rectangle.
                if (GetWindowRect(Application.MainWindow.Handle, out RECT wr)
                    && wr.Right > wr.Left)
                {
                    var src = PresentationSource.FromVisual(this);
                    if (src?.CompositionTarget is { } target)
                    {
                        // Converts device pixels to WPF units. At 150% scaling, a right edge at
                        // 1920 px becomes 1280, so Left = 1280 − 380 − 60 = 840. ActualWidth is
                        // valid here because the window has loaded.
                        var topRight = target.TransformFromDevice.Transform(new Point(wr.Right, wr.Top));
                        Left = topRight.X - ActualWidth - 60;
                        Top = topRight.Y + 200;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, so the panel stays at the temporary spot set in
                // ShowNear.
                Log.Info("Không đặt được bảng học thực hành góc phải: " + ex.Message);
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(nint hWnd, out RECT rect);

        /// <summary>
        /// Can be called from any thread. Dispatcher.Invoke marshals the text change to the UI
        /// thread and waits until it is applied.
        /// </summary>
        public void Status(string text)
        {
            Dispatcher.Invoke(() => _status.Text = text);
        }

        // Khoá bảng trong lúc làm nhiều việc liền, cho người dùng biết đang làm,
        // không tưởng bị treo.
        public void Busy(bool on)
        {
            Dispatcher.Invoke(() =>
            {
                // Disabling the body blocks every step and footer button at once, while the
                // header's collapse and list buttons stay usable.
                _body.IsEnabled = !on;
                Cursor = on ? Cursors.Wait : null;
                if (on) _status.Text = "Đang làm…";
            });
        }

        /// <summary>
        /// Rebuilds the whole panel from state. Nothing is shown until a lesson has been bound.
        /// </summary>
        public void Render(LessonState state, IReadOnlyDictionary<string, bool> check)
        {
            if (_lesson == null) return;
            var lesson = _lesson;
            var (done, total) = LessonProgress.Count(state, lesson);
            var cur = LessonProgress.Current(state, lesson);
            // A negative current index is treated as the whole lesson being finished, which
            // switches the panel to the summary view.
            _count.Text = cur < 0
                ? $"Đã xong cả bài · {done} / {total} bước"
                : $"{done} / {total} bước xong · đang ở bước {cur + 1}";
            _bar.Maximum = total;
            _bar.Value = done;

            _steps.Children.Clear();
            // The prepare and recheck footer is hidden once the lesson is finished.
            _foot.Visibility = cur < 0 ? Visibility.Collapsed : Visibility.Visible;

            // Xong bài thì trình bày tổng kết, không còn nút làm giúp.
            if (cur < 0)
            {
                RenderSummary(state);
                return;
            }

            // Khi sang bước mới thì tự mở bước đó, khỏi phải bấm.
            if (cur != _lastCurrent)
            {
                // The current step opens only when the current index changes, so a card the
                // learner opened or closed stays that way across re-renders of the same step.
                _expanded = cur;
                _lastCurrent = cur;
            }

            // Bước phía trước chưa xong là điều đáng cảnh báo.
            var behind = LessonProgress.MissingBefore(state, lesson, cur + 1)
                .Where(m => lesson.IndexOf(m.Key) != cur).ToList();

            for (var i = 0; i < lesson.Steps.Count; i++)
            {
                var s = lesson.Steps[i];
                var isDone = state.Done.TryGetValue(s.Key, out var by);
                // A key in the skipped set counts only for optional steps.
                var skipped = s.Optional && state.Skipped.Contains(s.Key);
                // Priority is done, then current, then skipped, then open. A step that is done
                // never shows the current marker.
                var mark = isDone ? "✓" : i == cur ? "▶" : skipped ? "–" : "○";
                // A step the learner did alone that is also optional still shows the "recommended"
                // tag, because only helped steps and skipped steps replace it.
                var tag = isDone && by == StepBy.Helped ? "  (làm giúp)" : skipped ? "  (bỏ qua)" : s.Optional ? "  (nên làm)" : "";

                var row = new TextBlock
                {
                    Text = $"{mark}  {i + 1}  {s.Title}{tag}",
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 3),
                    Cursor = Cursors.Hand,
                };
                row.SetResourceReference(TextBlock.ForegroundProperty,
                    isDone ? "Zaldelia.Ok" : i == cur ? "Zaldelia.Text" : "Zaldelia.SubText");
                if (i == cur) row.FontWeight = FontWeights.SemiBold;
                var idx = i;
                // The handler keeps the state and check from this render and re-renders with them.
                // Clicking the open row closes it, and clicking another row moves the single open
                // card there.
                row.MouseLeftButtonUp += (_, _) => UiGuard.Run("mở bước", () => { _expanded = _expanded == idx ? -1 : idx; Render(state, check); });
                _steps.Children.Add(row);

                if (i == _expanded) _steps.Children.Add(Detail(s, i == cur));
            }

            // The status line is overwritten only when something is behind; otherwise earlier
            // status text stays.
            if (behind.Count > 0)
            {
                _status.Text = "Còn bước phía trước chưa xong: " + string.Join(", ", behind.Select(s => $"{lesson.IndexOf(s.Key) + 1}. {s.Title}"));
            }
        }

        /// <summary>
        /// Builds the detail card for one step. The self-do / help / skip row is added only for the
        /// current step.
        /// </summary>
        private Border Detail(LessonStep s, bool current)
        {
            var box = new StackPanel { Margin = new Thickness(22, 2, 0, 8) };
            box.Children.Add(Text(s.Instruction, "Zaldelia.Text"));
            var path = LessonText.PathOf(s.Command);
            // The button path is shown only when LessonText has one for the step's command.
            if (path.Length > 0) box.Children.Add(Text("Bấm: " + path, "Zaldelia.Accent"));

            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            var point = Flat("Chỉ chỗ bấm", "Đưa đúng tab / mục lên và tô nổi nút cần bấm");
            point.Click += (_, _) => LessonTracker.PointTo(s);
            var run = Flat("Chạy lệnh", "Gõ hộ lệnh " + s.Command);
            run.Click += (_, _) => LessonTracker.Run(s);
            row.Children.Add(point);
            row.Children.Add(run);
            box.Children.Add(row);

            if (s.DialogHint.Length > 0) box.Children.Add(Text("Thao tác: " + s.DialogHint, "Zaldelia.SubText"));

            // "Vì sao" hiện thẳng; phần thêm nằm trong mục gập.
            var why = LessonText.Why(s);
            // The collapsible extra guidance is offered only when a reason exists, so text from
            // More with no Why is never shown.
            if (why.Length > 0)
            {
                var reason = Text("Vì sao: " + why, "Zaldelia.SubText");
                reason.FontStyle = System.Windows.FontStyles.Italic;
                box.Children.Add(reason);
                var more = LessonText.More(s);
                if (more.Length > 0)
                {
                    var expander = new Expander
                    {
                        Header = "Xem chỉ dẫn",
                        Content = Text(more, "Zaldelia.SubText"),
                        Margin = new Thickness(0, 2, 0, 0),
                    };
                    expander.SetResourceReference(Control.ForegroundProperty, "Zaldelia.SubText");
                    box.Children.Add(expander);
                }
            }

            if (current)
            {
                // Hai cách qua bước này: tự làm hoặc Làm giúp. Bước nên làm còn thêm
                // nút Bỏ qua (xem LessonTracker.Skip).
                var help = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
                var go = new System.Windows.Controls.Button
                {
                    Content = "Làm giúp bước này",
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 0, 6, 0),
                };
                go.SetResourceReference(StyleProperty, "Zaldelia.Primary");
                go.Click += (_, _) => LessonTracker.Help(s);
                help.Children.Add(go);
                // Only optional steps can be skipped. Required steps offer help alone.
                if (s.Optional)
                {
                    var skip = Flat("Bỏ qua bước này", "Bước nên làm — bỏ qua thì học tiếp bước sau");
                    skip.Click += (_, _) => LessonTracker.Skip(s);
                    help.Children.Add(skip);
                }
                box.Children.Add(help);
            }

            var card = new Border
            {
                Child = box,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 4),
            };
            card.SetResourceReference(Border.BackgroundProperty, "Zaldelia.Surface");
            return card;
        }

        // Xong bài: tổng kết từng bước, rồi so khối lượng với đáp số
        // (LessonTracker.Summary) — tự điền một lần khi rảnh, bấm nút để tính lại.
        private void RenderSummary(LessonState state)
        {
            var lesson = _lesson;
            _steps.Children.Add(Text("TỔNG KẾT", "Zaldelia.Accent"));
            // The counts cover every completed step, so self plus helped equals the number of done
            // steps.
            var self = state.Done.Values.Count(v => v == StepBy.Self);
            var helped = state.Done.Values.Count(v => v == StepBy.Helped);
            _steps.Children.Add(Text($"Anh/chị tự làm {self} bước, làm giúp {helped} bước"
                + (state.Finished.HasValue ? $", xong lúc {state.Finished:HH:mm dd/MM/yyyy}." : "."), "Zaldelia.Text"));

            for (var i = 0; i < lesson.Steps.Count; i++)
            {
                var s = lesson.Steps[i];
                // A step that is not done is labelled skipped if it is optional and unfinished if
                // it is required, whether or not it is in the skipped set.
                var by = state.Done.TryGetValue(s.Key, out var v)
                    ? (v == StepBy.Helped ? "làm giúp" : "tự làm")
                    : (s.Optional ? "bỏ qua" : "chưa");
                var path = LessonText.PathOf(s.Command);
                _steps.Children.Add(Text($"{i + 1}. {s.Title} — {by}\n    {s.Command}" + (path.Length > 0 ? " · " + path : ""), "Zaldelia.SubText"));
            }

            // Khung kết quả so khối lượng: lần đầu tự điền khi cửa sổ rảnh, bấm
            // nút thì tính lại trên tệp đang mở.
            var slot = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The slot is placed above the button, and both the button and the one automatic fill
            // write into it.
            _steps.Children.Add(slot);
            var prove = Flat("So khối lượng với đáp số", "Tính lại khối lượng theo lần tính gần nhất và so với đáp số của bộ số liệu demo");
            prove.Click += (_, _) => UiGuard.Run("tổng kết", () => FillSummary(slot));
            _steps.Children.Add(prove);

            // The automatic fill runs only once per bound lesson, so a later rebuild shows an
            // empty slot until the button is pressed.
            if (!_summaryShown)
            {
                _summaryShown = true;
                // Queued at ApplicationIdle so the summary lines draw before the possibly slow
                // comparison runs.
                Dispatcher.InvokeAsync(() => UiGuard.Run("tổng kết", () => FillSummary(slot)),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            var bar = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            var guide = Flat("Hướng dẫn " + lesson.Group, "Mở cửa sổ Hướng dẫn ở thẻ của lĩnh vực này");
            guide.Click += (_, _) => GuideWindow.OpenTab(lesson.Group);
            var again = Flat("Làm lại bài", "Tạo tệp demo mới, làm lại từ đầu");
            // Sends the restart command with this lesson's key appended after a space.
            again.Click += (_, _) => Core.AcadCommand.Send("ZALDELIA_HOC_BAI " + lesson.Key);
            var others = Flat("Bài khác", "Danh sách bài học thực hành");
            others.Click += (_, _) => Core.AcadCommand.Send("ZALDELIA_HOC");
            bar.Children.Add(guide);
            bar.Children.Add(again);
            bar.Children.Add(others);
            _steps.Children.Add(bar);
        }

        // Xoá khung rồi điền lại kết quả so khối lượng.
        private void FillSummary(StackPanel box)
        {
            box.Children.Clear();
            // Busy runs directly here because this is already the UI thread. The finally block
            // re-enables the panel and clears the "Đang làm…" text even if Summary throws.
            Busy(true);
            try
            {
                foreach (var line in LessonTracker.Summary()) box.Children.Add(Text(line, "Zaldelia.Text"));
            }
            finally
            {
                Busy(false);
                _status.Text = "";
            }
        }

        private void SetCollapsed(bool collapsed)
        {
            // The collapse button shows "—" while the panel is expanded and "▢" while it is
            // collapsed.
            _body.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            _collapse.Content = collapsed ? "▢" : "—";
            var place = SettingsStore.Load<Place>(PlaceKey);
            // The setting is saved only when it actually changes.
            if (place.Collapsed == collapsed) return;
            place.Collapsed = collapsed;
            SettingsStore.Save(PlaceKey, place);
        }

        private void Remember()
        {
            // Positions are not saved while the panel is hidden or before Left has a real value,
            // so the stored spot is always one the learner could see.
            if (!IsVisible || double.IsNaN(Left)) return;
            var place = SettingsStore.Load<Place>(PlaceKey);
            place.Left = Left;
            place.Top = Top;
            SettingsStore.Save(PlaceKey, place);
        }

        /// <summary>
        /// Allows a small overhang past the virtual screen. On a 1920×1080 screen at origin 0, Left
        /// may be −50…1840 and Top −10…1020, so the title bar stays reachable.
        /// </summary>
        private static bool OnScreen(double left, double top) =>
            left >= SystemParameters.VirtualScreenLeft - 50
            && left <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80
            && top >= SystemParameters.VirtualScreenTop - 10
            && top <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 60;

        /// <summary>
        /// Every button made here uses the shared flat style. The "Làm giúp bước này" button in
        /// Detail is built separately so it can use the primary style.
        /// </summary>
        private Button Flat(string text, string tip)
        {
            var button = new Button
            {
                Content = text,
                ToolTip = tip,
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 4, 0),
            };
            button.SetResourceReference(StyleProperty, "Zaldelia.Flat");
            return button;
        }

        private static TextBlock Label(string text)
        {
            var label = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.SubText");
            return label;
        }

        private static TextBlock Text(string text, string brush)
        {
            var block = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2),
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return block;
        }

        /// <summary>
        /// The saved record for panel placement. NaN coordinates mean the learner has never placed
        /// the panel.
        /// </summary>
        public sealed class Place
        {
            public double Left { get; set; } = double.NaN;
            public double Top { get; set; } = double.NaN;
            public bool Collapsed { get; set; }
        }

        /// <summary>
        /// Field order matches the Win32 RECT layout that GetWindowRect fills: left, top, right,
        /// bottom as 32-bit integers.
        /// </summary>
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
