/*
 * Shows a modal window that edits one section-set draft and returns the button the user chose, so
 * the caller can run a drawing pick and then reopen the dialog. The constructor builds the layout
 * from the draft's Loose and Editing flags, then calls Fill to copy the set into the controls, and
 * only after that attaches change handlers. Every edit runs Refresh, which calls Collect in
 * non-strict mode to write the control values back into the shared draft and then redraws the
 * hints and line preview. Finish and the footer buttons run Collect in strict mode, which blocks
 * on errors. The preset buttons copy whole parameter sets in and out of the draft.
 */
using System.Linq;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;
using static DraneVik.Plugin.Features.Survey.UI.DialogKit;
using static DraneVik.Plugin.Features.Survey.UI.GridKit;
using static DraneVik.Plugin.Features.Survey.UI.SurveyDialogKit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed class SectionSetDialog : System.Windows.Window
{
    /// <summary>
    /// Button the dialog closed with; Show returns it, so it keeps its default value when the
    /// window is closed with Đóng or Escape.
    /// </summary>
    private SectionSetAction _action;
    /// <summary>
    /// Draft shared with the caller: Collect writes into it on every refresh, and it outlives the
    /// window across pick round trips.
    /// </summary>
    private readonly SectionSetDraft _d;
    /// <summary>
    /// Placeholder entry at the head of both surface lists; Pick turns it into an empty string,
    /// which Collect and Refresh read as no surface chosen.
    /// </summary>
    private const string NoSurface = "(không có)";

    private readonly System.Windows.Controls.TextBox _name = new();
    private readonly System.Windows.Controls.TextBox _spacing = new() { Width = 90 };
    private readonly System.Windows.Controls.TextBox _left = new() { Width = 70 };
    private readonly System.Windows.Controls.TextBox _right = new() { Width = 70 };
    private readonly System.Windows.Controls.TextBox _from = new() { Width = 90 };
    private readonly System.Windows.Controls.TextBox _to = new() { Width = 90 };
    private readonly System.Windows.Controls.TextBox _prefix = new() { Width = 70 };
    private readonly System.Windows.Controls.TextBox _start = new() { Width = 60 };
    private readonly System.Windows.Controls.TextBox _step = new() { Width = 50 };
    private readonly System.Windows.Controls.TextBox _mark = new() { Width = 40 };
    private readonly System.Windows.Controls.TextBox _presetName = new() { Width = 220 };
    private readonly System.Windows.Controls.ComboBox _scale = new()
    { Width = 90, IsEditable = true, ItemsSource = new[] { "500", "1000", "2000", "5000" } };
    private readonly System.Windows.Controls.ComboBox _look = new() { MinWidth = 200 };
    private readonly System.Windows.Controls.ComboBox _preset = new() { MinWidth = 300, DisplayMemberPath = "Name" };
    private readonly System.Windows.Controls.ComboBox _before = new() { MinWidth = 220 };
    private readonly System.Windows.Controls.ComboBox _after = new() { MinWidth = 220 };
    private readonly System.Windows.Controls.CheckBox _end = new() { Content = "Thêm tuyến ở cuối trục (khi đoạn cuối lệch bước)" };
    private readonly System.Windows.Controls.CheckBox _vertices = new() { Content = "Thêm tuyến tại mỗi đỉnh gãy của trục (vuông góc phân giác)" };
    private readonly System.Windows.Controls.CheckBox _byStation = new() { Content = "Đặt tên theo lý trình (Km0+020)" };
    private readonly System.Windows.Controls.CheckBox _reverse = new() { Content = "Đảo chiều trục (đánh số từ cuối polyline) — dùng khi trục vẽ ngược chiều tăng lý trình" };
    private readonly System.Windows.Controls.CheckBox _drawNow = new()
    { Content = "Vẽ mặt cắt ngay khi tạo hệ (bấm điểm đặt)", Margin = new System.Windows.Thickness(0, 6, 0, 0) };
    private readonly System.Windows.Controls.RadioButton _byAuto = new()
    { Content = "Tự động — mỗi tuyến phủ hết vùng đào / đắp giữa 2 bề mặt (+10 m), máy tự tính", GroupName = "lim" };
    private readonly System.Windows.Controls.RadioButton _byWidth = new() { Content = "Cố định trái / phải trục (m):", GroupName = "lim" };
    private readonly System.Windows.Controls.RadioButton _byBoundary = new()
    { Content = "Tới biên tính (polyline kín) — diện tích chỉ tính trong biên", GroupName = "lim" };
    private readonly System.Windows.Controls.TextBlock _boundaryInfo = Hint("");
    private readonly System.Windows.Controls.TextBlock _axisInfo = Hint("");
    private readonly System.Windows.Controls.TextBlock _preview = new() { TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
    private readonly System.Windows.Controls.TextBlock _warn = new() { TextWrapping = System.Windows.TextWrapping.Wrap };
    private readonly System.Windows.Controls.TextBlock _status;
    private readonly System.Windows.Controls.TextBlock _sample = Hint("");
    private readonly System.Windows.Controls.TextBlock _surfHint = Hint("");
    private readonly System.Windows.Controls.Button _repick;
    private bool _filling;

    private SectionSetDialog(SectionSetDraft d)
    {
        _d = d;
        // Editing holds the name of an existing set, or null when a new set is being made; it
        // changes the title, the main button text and several checks.
        var edit = d.Editing != null;
        _repick = Btn("Chọn lại cạnh đầu / cuối…", () => Finish(SectionSetAction.PickEdges));
        _repick.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _repick.Margin = new System.Windows.Thickness(0, 4, 0, 0);
        _repick.ToolTip = "Hệ chia theo biên: tuyến đầu / cuối là hai cạnh của biên. Máy nhận sai thì bấm gần hai cạnh khác trên bản vẽ.";
        ApplyTheme(this, edit ? "Thông số hệ tuyến \"" + d.Editing + "\"" : "Hệ tuyến & mặt cắt", 720);
        _preview.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.Ok");
        _warn.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Zaldelia.Warn");

        var body = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(14) };
        // Loose drafts have no axis, so the axis section, spacing, width modes and station range
        // are never built for them, and Collect skips their checks.
        if (!d.Loose)
        {
            body.Children.Add(Section("1. TRỤC (dọc khu cần cắt, theo chiều tăng lý trình)"));
            var pick = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            pick.Children.Add(Primary("Chọn trục trên bản vẽ…", () => Finish(SectionSetAction.PickAxis)));
            pick.Children.Add(Btn("Vẽ trục mới…", () => Finish(SectionSetAction.DrawAxis)));
            body.Children.Add(pick);
            body.Children.Add(_axisInfo);
        }
        body.Children.Add(Section("2. BỀ MẶT"));
        body.Children.Add(Form(170,
            ("Trước (vd nguyên thổ, đầu kỳ)", _before),
            ("Sau (vd hiện trạng, cuối kỳ)", _after)));
        body.Children.Add(_surfHint);
        if (!edit)
        {
            body.Children.Add(_drawNow);
        }

        if (!d.Loose)
        {
            body.Children.Add(Section("3. TUYẾN"));
            body.Children.Add(Form(170,
                ("Khoảng cách tuyến (m)", Wrap(_spacing, Label("   TT 34/2018: ≤ 20 m ở 1:1000, ≤ 10 m ở 1:500")))
            ));
            body.Children.Add(Label("Bề rộng tuyến:"));
            body.Children.Add(_byAuto);
            var lr = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
            };
            lr.Children.Add(_byWidth);
            lr.Children.Add(new System.Windows.Controls.TextBlock { Width = 8 });
            lr.Children.Add(_left);
            lr.Children.Add(Label("  /  "));
            lr.Children.Add(_right);
            lr.Children.Add(Label("   (cũng là bề rộng khi tự động không tìm được vùng đổi)"));
            body.Children.Add(lr);
            var boundaryRow = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
            };
            boundaryRow.Children.Add(_byBoundary);
            boundaryRow.Children.Add(new System.Windows.Controls.TextBlock { Width = 8 });
            // Marks boundary width as wanted before closing, so Collect's strict boundary check
            // applies when the dialog reopens after the pick.
            boundaryRow.Children.Add(Btn("Chọn biên…", () => { _d.ByBoundary = true; Finish(SectionSetAction.PickBoundary); }));
            boundaryRow.Children.Add(new System.Windows.Controls.TextBlock { Width = 8 });
            boundaryRow.Children.Add(_boundaryInfo);
            body.Children.Add(boundaryRow);
            // The re-pick button only makes sense when the set already has a boundary that is
            // split by its edges.
            _repick.Visibility = d.Set.EdgeSplit && d.Set.HasBoundary
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            body.Children.Add(_repick);
        }
        body.Children.Add(_preview);
        body.Children.Add(_warn);

        // Tùy chọn phụ — giấu sau mũi tên để form chính gọn; điền sẵn mặc định, Tạo hệ tuyến là xong.
        var optionsBody = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        optionsBody.Children.Add(Form(250, ("Tên hệ tuyến", _name)));
        var rangeParts = new System.Collections.Generic.List<(string Label, System.Windows.UIElement Control)>();
        if (!d.Loose)
        {
            rangeParts.Add(("Lý trình từ / đến (m)", Wrap(_from, Label("  →  "), _to, Label("   0 = tới cuối trục"))));
        }
        rangeParts.Add(("Tỷ lệ bản vẽ 1:", Wrap(_scale, Label("   cỡ chữ tên tuyến 2,5 mm giấy ở tỷ lệ này"))));
        rangeParts.Add(("Kiểu trình bày", Wrap(_look, Label("   đường bao, nét / tên tuyến; chỉnh từng mục ở hộp Vẽ mặt cắt"))));
        optionsBody.Children.Add(Form(250, rangeParts.ToArray()));
        if (!d.Loose)
        {
            optionsBody.Children.Add(_reverse);
            optionsBody.Children.Add(_end);
            optionsBody.Children.Add(_vertices);
        }
        optionsBody.Children.Add(Section("ĐẶT TÊN TUYẾN"));
        optionsBody.Children.Add(Form(250,
            ("Tiền tố / số đầu / bước", Wrap(_prefix, Label("  "), _start, Label("  bước  "), _step, Label("   vd MC1, MC2… hoặc T10, T15…"))),
            ("Dấu ghi ở đầu cuối tuyến", Wrap(_mark, Label("   1 … 1' (trống = hai đầu cùng tên)")))));
        if (!d.Loose)
        {
            optionsBody.Children.Add(_byStation);
        }
        optionsBody.Children.Add(_sample);
        optionsBody.Children.Add(Section("MẪU THÔNG SỐ"));
        var presetRow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        presetRow.Children.Add(_preset);
        presetRow.Children.Add(Btn("Nạp mẫu", LoadPreset));
        presetRow.Children.Add(Btn("Xóa mẫu", DeletePreset));
        optionsBody.Children.Add(presetRow);
        var saveRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
        };
        saveRow.Children.Add(Label("Lưu thông số đang nhập thành mẫu:  "));
        saveRow.Children.Add(_presetName);
        saveRow.Children.Add(new System.Windows.Controls.TextBlock { Width = 6 });
        saveRow.Children.Add(Btn("Lưu mẫu", SavePreset));
        optionsBody.Children.Add(saveRow);
        var options = new System.Windows.Controls.Expander
        {
            Header = "Tùy chọn khác — tên hệ, lý trình, đặt tên tuyến, tỷ lệ, kiểu trình bày, mẫu thông số",
            Content = optionsBody,
            Margin = new System.Windows.Thickness(0, 10, 0, 0),
        };
        options.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Zaldelia.SubText");
        body.Children.Add(options);
        if (edit && !d.Loose)
        {
            body.Children.Add(Hint("Đổi thông số rồi bấm \"Dựng lại tuyến\": tuyến mới cùng tên tuyến cũ giữ đường kế hoạch / hiệu chỉnh tay trên mặt cắt; tuyến lẻ gắn polyline của bạn giữ nguyên. Mặt cắt đã vẽ được vẽ lại tại chỗ cũ."));
        }
        if (d.Loose)
        {
            body.Children.Add(Hint("Nhóm tuyến lẻ: tên tuyến mới đặt theo quy tắc ở Tùy chọn khác; tuyến đã có giữ tên (đổi tên / đánh số lại trong cửa sổ quản lý)."));
        }

        // The status line starts with the draft's message, so results from a pick made between
        // openings show when the dialog reopens.
        var (foot, right, status) = Foot(this, "lt.matcat");
        _status = status;
        _status.Text = d.Status;
        if (!d.Loose)
        {
            right.Children.Add(Btn("Xem trên bản vẽ", () => { if (Collect(false)) Finish(SectionSetAction.Preview); }));
        }
        // Apply needs strict validation, including the axis; if that fails, the errors go to the
        // status line and the window stays open.
        right.Children.Add(Primary(edit ? (d.Loose ? "Lưu" : "Dựng lại tuyến") : "Tạo hệ tuyến",
            () => { if (Collect(true)) Finish(SectionSetAction.Apply); }));
        right.Children.Add(new System.Windows.Controls.Button
        { Content = "Đóng", IsCancel = true, Padding = new System.Windows.Thickness(16, 6, 16, 6) });
        body.Children.Add(foot);
        var scroll = new System.Windows.Controls.ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
        };
        var screen = System.Windows.SystemParameters.WorkArea;
        // Keeps the window on screen: the content is capped at the work-area height minus 60 and
        // scrolls past that.
        scroll.MaxHeight = screen.Height - 60;
        Content = scroll;
        // Fill runs before any handler is attached, so filling the controls does not fire a
        // Refresh for each field; the single Refresh at the end draws the first state.
        Fill(d.Set);
        LoadPresets();
        foreach (var box in new[] { _name, _spacing, _left, _right, _from, _to, _prefix, _start, _step, _mark })
        {
            box.TextChanged += (_, __) => Refresh();
        }
        // The editable scale combo has an inner text box, and its routed TextChanged event bubbles
        // up here, so typing a scale refreshes the preview.
        _scale.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler((_, __) => Refresh()));
        // When SelectionChanged fires, the editable combo's Text still holds the old value;
        // posting Refresh to the dispatcher lets Collect read the new scale.
        _scale.SelectionChanged += (_, __) => Dispatcher.BeginInvoke(new System.Action(Refresh));
        foreach (var combo in new[] { _before, _after })
        {
            combo.SelectionChanged += (_, __) => Dispatcher.BeginInvoke(new System.Action(Refresh));
        }
        foreach (var cb in new[] { _end, _vertices, _byStation, _reverse, _drawNow })
        {
            cb.Checked += (_, __) => Refresh();
            cb.Unchecked += (_, __) => Refresh();
        }
        foreach (var rb in new[] { _byAuto, _byBoundary, _byWidth })
        {
            rb.Checked += (_, __) => Refresh();
        }
        Refresh();
    }

    /// <summary>
    /// Blocks until the window closes, using the host's modal window call, then reports which
    /// action was chosen.
    /// </summary>
    public static SectionSetAction Show(SectionSetDraft d)
    {
        var window = new SectionSetDialog(d);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(window);
        return window._action;
    }

    /// <summary>Dựng nguyên gốc (thanh kiểm dựng UI, không vẽ).</summary>
    internal static System.Windows.Window Build(bool edit = false) =>
        new SectionSetDialog(new SectionSetDraft
        {
            Editing = edit ? "Hệ tuyến 1" : null,
            Set = new SectionSet { AxisHandle = edit ? "1" : "" },
        });

    /// <summary>
    /// Saves every entered value into the draft before closing, so a pick action such as axis or
    /// boundary returns with the user's input kept. DialogResult = true closes the modal window.
    /// </summary>
    private void Finish(SectionSetAction a)
    {
        _action = a;
        Collect(false);
        // Ready is set only for Preview or Apply on a new set, and only if strict validation
        // passes with the axis check left out.
        _d.Ready = a is SectionSetAction.Preview or SectionSetAction.Apply && _d.Editing == null && Collect(true, ignoreAxis: true);
        DialogResult = true;
    }

    /// <summary>
    /// Formats with at most three decimals in invariant culture, e.g. 20 gives "20", 12.5 gives
    /// "12.5" and 0.12345 gives "0.123".
    /// </summary>
    private static string S(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    private void Fill(SectionSet s)
    {
        _name.Text = s.Name;
        _spacing.Text = S(s.Spacing);
        _left.Text = S(s.LeftWidth);
        _right.Text = S(s.RightWidth);
        _from.Text = S(s.StationFrom);
        _to.Text = S(s.StationTo);
        _scale.Text = S(s.Scale);
        _end.IsChecked = s.IncludeEnd;
        _vertices.IsChecked = s.AtVertices;
        _reverse.IsChecked = s.AxisReversed;
        _prefix.Text = s.Naming.Prefix;
        _start.Text = s.Naming.Start.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _step.Text = s.Naming.Step.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _mark.Text = s.Naming.EndMark;
        _byStation.IsChecked = s.Naming.ByStation;
        var names = SectionPresets.AllStyles().Select(x => x.Name).ToList();
        // A set with no style shows the fixed label "Như bản trước 2.9" while editing and the
        // default style for a new set; Collect reads that label as "keep no style".
        var current = s.Style?.Name ?? (_d.Editing != null ? "Như bản trước 2.9" : SectionPresets.DefaultStyle().Name);
        // Puts the current style name at the top of the list when it is not among the known
        // styles, so SelectedItem can still match it.
        if (!names.Contains(current)) names.Insert(0, current);
        _look.ItemsSource = names;
        _look.SelectedItem = current;
        _byAuto.IsChecked = _d.Mode == SectionWidthMode.Auto;
        _byWidth.IsChecked = _d.Mode == SectionWidthMode.Width;
        _byBoundary.IsChecked = _d.Mode == SectionWidthMode.Boundary;
        _drawNow.IsChecked = _d.DrawNow;
        var surfaceChoices = new System.Collections.Generic.List<string> { NoSurface };
        surfaceChoices.AddRange(_d.Surfaces);
        _before.ItemsSource = surfaceChoices;
        _after.ItemsSource = surfaceChoices;
        // A saved surface name that is no longer in the draft's surface list falls back to the
        // no-surface entry instead of leaving the combo empty.
        _before.SelectedItem = _d.Surfaces.Contains(s.Before) ? s.Before : NoSurface;
        _after.SelectedItem = _d.Surfaces.Contains(s.After) ? s.After : NoSurface;
    }

    private static bool Num(System.Windows.Controls.TextBox t, out double v) => Core.Numbers.TryParse(t.Text, out v);

    private static string Pick(System.Windows.Controls.ComboBox c) => c.SelectedItem is string s && s != NoSurface ? s : "";

    /// <summary>
    /// Validates the form and writes it into the draft's set. Surfaces, spacing, mode, widths,
    /// range and flags are written as soon as each one parses, even when other fields fail; name,
    /// naming and style are only written when there are no errors at all. In non-strict mode it
    /// never blocks and always returns true; strict mode puts the errors in the status line and
    /// returns false.
    /// </summary>
    private bool Collect(bool strict, bool ignoreAxis = false)
    {
        var errors = new System.Collections.Generic.List<string>();
        var s = _d.Set;
        var name = _name.Text.Trim();
        if (name.Length == 0)
        {
            errors.Add("Nhập tên hệ tuyến (Tùy chọn khác).");
        }
        else if (name.IndexOf('|') >= 0)
        {
            errors.Add("Tên hệ không dùng ký tự |.");
        }
        else if (_d.OtherNames.Any(n => string.Equals(n, name, System.StringComparison.CurrentCultureIgnoreCase)))
        {
            errors.Add("Đã có hệ tuyến tên \"" + name + "\" (đổi ở Tùy chọn khác).");
        }
        s.Before = Pick(_before);
        s.After = Pick(_after);
        _d.DrawNow = _drawNow.IsChecked == true;
        // Drawing at once needs at least one surface, but only when a new set is being made.
        if (strict && _d.DrawNow && _d.Editing == null && s.Before.Length == 0 && s.After.Length == 0)
        {
            errors.Add("Chọn bề mặt để vẽ mặt cắt (hoặc bỏ tick \"Vẽ mặt cắt ngay\").");
        }
        // Both empty counts as no surfaces, not as a clash, which is why the length check comes
        // first.
        if (s.Before.Length > 0 && s.Before == s.After)
        {
            errors.Add("Bề mặt trước và sau trùng nhau.");
        }
        if (!_d.Loose)
        {
            if (!Num(_spacing, out var v) || v <= 0)
            {
                errors.Add("Khoảng cách tuyến phải > 0.");
            }
            else s.Spacing = v;
            _d.Mode = _byBoundary.IsChecked == true
                ? SectionWidthMode.Boundary
                : (_byWidth.IsChecked == true ? SectionWidthMode.Width : SectionWidthMode.Auto);
            s.AutoWidth = _d.Mode == SectionWidthMode.Auto;
            // Both widths must be zero or more and their sum positive, e.g. 15 / 0 is accepted but
            // 0 / 0 is not. In boundary mode a bad pair is skipped quietly and the old widths
            // stay.
            if (!Num(_left, out var l) || l < 0 || !Num(_right, out var r) || r < 0 || l + r <= 0)
            {
                // Tới biên: hộp trái/phải chỉ là dự phòng, không bắt lỗi.
                if (_d.Mode != SectionWidthMode.Boundary)
                {
                    errors.Add("Bề rộng trái / phải: số ≥ 0, tổng > 0.");
                }
            }
            else (s.LeftWidth, s.RightWidth) = (l, r);
            // Tests the ByBoundary flag set by the boundary button, not the radio-button mode.
            if (strict && _d.ByBoundary && !s.HasBoundary)
            {
                errors.Add("Chưa có biên tính — bấm \"Chọn biên…\" (polyline kín) hoặc chọn bề rộng Tự động.");
            }
            // "To" of 0 means up to the end of the axis; any other "to" must be greater than
            // "from". For example 100 → 0 is accepted, while 100 → 50 and 100 → 100 are rejected.
            if (!Num(_from, out var fr) || fr < 0 || !Num(_to, out var to) || to < 0 || to > 0 && to <= fr)
            {
                errors.Add("Lý trình: số ≥ 0, \"đến\" lớn hơn \"từ\" (0 = tới cuối trục).");
            }
            else (s.StationFrom, s.StationTo) = (fr, to);
            s.IncludeEnd = _end.IsChecked == true;
            s.AxisReversed = _reverse.IsChecked == true;
            s.AtVertices = _vertices.IsChecked == true;
        }
        // Scale is parsed in invariant culture and must lie between 50 and 100000, so "1000" is
        // accepted and "20" is not.
        if (!double.TryParse(_scale.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var scale) || scale < 50 || scale > 100000)
        {
            errors.Add("Tỷ lệ: 50 – 100 000.");
        }
        else s.Scale = scale;
        var naming = new SectionNaming
        {
            Prefix = _prefix.Text.Trim(),
            EndMark = _mark.Text.Trim(),
            // Tuyến lẻ không đặt theo lý trình.
            ByStation = !_d.Loose && _byStation.IsChecked == true,
        };
        if (!int.TryParse(_start.Text.Trim(), out var st) || !int.TryParse(_step.Text.Trim(), out var step))
        {
            errors.Add("Số đầu, bước đặt tên: số nguyên.");
        }
        else (naming.Start, naming.Step) = (st, step);
        // Errors from the naming rules are added even when start or step failed to parse, in which
        // case they are checked on their default values.
        errors.AddRange(naming.Validate());
        if (errors.Count == 0)
        {
            s.Name = name;
            s.Naming = naming;
            var look = _look.SelectedItem as string ?? "";
            // The fixed label clears the style unless the set's style carries that same name; any
            // other name replaces the style only when it differs, so a set style that already
            // matches keeps its own settings, and an unknown name leaves the style unchanged.
            if (look == "Như bản trước 2.9")
            {
                if (s.Style?.Name != look) s.Style = null;
            }
            else if (s.Style?.Name != look)
            {
                var style = SectionPresets.Style(look);
                if (style != null) s.Style = style;
            }
        }
        // The axis is checked last, and only on strict calls that do not ignore it, for drafts
        // that are not Loose.
        if (strict && !ignoreAxis && !_d.Loose && _d.Axis == null)
        {
            errors.Add("Chưa có trục — bấm \"Chọn trục trên bản vẽ\" hoặc \"Vẽ trục mới\".");
        }
        if (strict && errors.Count > 0)
        {
            _status.Text = string.Join("  ", errors);
            return false;
        }
        // Non-strict calls always return true, because Refresh only needs the values written back.
        return errors.Count == 0 || !strict;
    }

    private void Refresh()
    {
        if (_preview == null || _filling)
        {
            return;
        }
        // Writes the current input into the draft first, so every hint below reflects what is
        // typed now, with name and naming kept from the last error-free state.
        Collect(false);
        var s = _d.Set;
        _sample.Text = "Tên tuyến: " + s.Naming.Sample(s.Spacing);
        _surfHint.Text = _d.Surfaces.Count == 0
            ? "Bản vẽ chưa có bề mặt — tạo bề mặt trước (nút \"Tạo bề mặt\"), hoặc chỉ tạo tuyến (bỏ tick vẽ mặt cắt)."
            : s.Before.Length > 0 && s.After.Length > 0
                ? "Đào = trước cao hơn sau, đắp = thấp hơn; khối lượng theo TT 34/2018 (chỉnh công thức, trình bày, tờ in ở hộp Vẽ mặt cắt)."
                : "Một bề mặt: mặt cắt chỉ vẽ đường địa hình (không tính đào / đắp).";
        if (_d.Axis != null)
        {
            // The axis length is the sum of straight segment lengths, e.g. vertices (0,0), (3,4),
            // (3,10) give 5 + 6 = 11, shown as "11.0".
            double length = 0;
            for (var i = 1; i < _d.Axis.Count; i++)
            {
                var a = _d.Axis[i - 1];
                var b = _d.Axis[i];
                length += System.Math.Sqrt((b.Item1 - a.Item1) * (b.Item1 - a.Item1) + (b.Item2 - a.Item2) * (b.Item2 - a.Item2));
            }
            _axisInfo.Text = string.Format("Trục: {0} đỉnh, dài {1} m", _d.Axis.Count, length.ToString("#,##0.0", VolumeText.Num))
                + (_d.AxisHandle.Length > 0 ? " (polyline trên bản vẽ — kéo sửa trục rồi \"Dựng lại\" là tuyến theo)" : "");
            // Counts the lines on a copy without the boundary when boundary width is not chosen,
            // so a stored boundary does not clip the preview.
            var lines = SectionService.AxisLines(Effective(s), _d.Axis);
            var describe = _d.Mode switch
            {
                SectionWidthMode.Boundary => s.HasBoundary
                    ? (s.EdgeSplit ? "chia theo biên: tuyến đầu / cuối là cạnh biên, tuyến giữa song song" : "tuyến dài tới biên tính")
                    : "chưa chọn biên tính — đang xem theo bề rộng",
                SectionWidthMode.Auto when s.Before.Length > 0 && s.After.Length > 0 => "bề rộng tự động theo vùng đào / đắp",
                _ => "mỗi tuyến dài " + (s.LeftWidth + s.RightWidth).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m",
            };
            // The preview names the first and last line and their stations; when nothing is
            // placed, the message points at the boundary only if a chosen boundary exists.
            _preview.Text = lines.Count == 0
                ? (_d.ByBoundary && s.HasBoundary
                    ? "Không tuyến nào cắt biên tính — kiểm tra biên / trục / lý trình."
                    : "Không đặt được tuyến nào với thông số này.")
                : string.Format(
                    "Sẽ có {0} tuyến: {1} … {2}, lý trình {3} … ",
                    lines.Count, lines[0].Name, lines[lines.Count - 1].Name, lines[0].Station.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
                    + lines[lines.Count - 1].Station.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m, " + describe + ".";
        }
        else if (!_d.Loose)
        {
            _axisInfo.Text = _d.Editing == null && _drawNow.IsChecked == true
                ? "Chọn hoặc vẽ trục là xong: ZALDELIA tạo tuyến và vẽ mặt cắt ngay. Chọn BIÊN KÍN (moong / lô) thì chia hệ tuyến trong biên: hai cạnh đầu / cuối của biên là tuyến đầu / cuối, tuyến giữa song song."
                : "Chưa có trục. Trục là polyline / line chạy dọc khu cần cắt, vẽ theo chiều tăng lý trình (tuyến đánh số từ đầu trục).";
            _preview.Text = "";
        }
        if (!_d.Loose)
        {
            _boundaryInfo.Text = s.HasBoundary
                ? string.Format("Biên: polyline {0} đỉnh", s.Boundary.Count)
                    + (s.EdgeSplit ? ", chia theo biên (cạnh đầu / cuối là tuyến)" : "")
                    + (s.BoundaryHandle.Length > 0 ? " (kéo sửa biên rồi \"Dựng lại tuyến\")" : "")
                : "";
            // The left/right boxes are only fallback values in boundary mode, so they are disabled
            // there.
            _left.IsEnabled = _right.IsEnabled = _d.Mode != SectionWidthMode.Boundary;
        }
        // No warning appears when MaxSpacing gives NaN for the scale; otherwise spacing over the
        // limit warns, with a 1e-9 margin so a value equal to the limit does not trip the warning
        // through rounding. Creating the set is still allowed.
        var max = Tt34.MaxSpacing(s.Scale);
        _warn.Text = !_d.Loose && !double.IsNaN(max) && s.Spacing > max + 1e-9
            ? string.Format("⚠ TT 34/2018/TT-BCT Điều 12.1: mặt cắt nghiệm thu cách ≤ {0:0} m ở tỷ lệ 1:{1:0} — đang {2:0.#} m (vẫn tạo được).", max, s.Scale, s.Spacing)
            : "";
    }

    /// <summary>Khi chưa chọn bề rộng tới biên: xem trước theo bản sao của hệ không có biên.</summary>
    private SectionSet Effective(SectionSet s)
    {
        if (_d.ByBoundary || !s.HasBoundary)
        {
            return s;
        }
        // Deep copy made by a JSON round trip, so clearing the boundary below does not change the
        // draft's own set.
        var e = System.Text.Json.JsonSerializer.Deserialize<SectionSet>(System.Text.Json.JsonSerializer.Serialize(s))!;
        e.BoundaryHandle = "";
        e.Boundary = [];
        return e;
    }

    private void LoadPresets()
    {
        _preset.ItemsSource = SectionPresets.AllSets();
        // Selects the first preset so the load and delete buttons act on something right away.
        _preset.SelectedIndex = 0;
    }

    private void LoadPreset()
    {
        if (_preset.SelectedItem is not SectionSetPreset preset)
        {
            return;
        }
        // Keeps the typed set name, since applying a preset would otherwise overwrite it with the
        // preset's values.
        var name = _name.Text;
        preset.ApplyTo(_d.Set);
        _d.Set.Name = name;
        // Fill rewrites every control from the updated set; Refresh then rebuilds the hints and
        // preview from them.
        _filling = true;
        try { Fill(_d.Set); }
        finally { _filling = false; }
        Refresh();
        _status.Text = "Đã nạp mẫu \"" + preset.Name + "\".";
    }

    private void SavePreset()
    {
        var name = _presetName.Text.Trim();
        if (name.Length == 0) { _status.Text = "Đặt tên mẫu trước khi lưu."; return; }
        if (!Collect(false)) return;
        // Put may throw an ArgumentException, and its message is shown as the status text instead
        // of saving.
        try { SectionPresets.Put(SectionSetPreset.From(name, _d.Set)); }
        catch (System.ArgumentException e) { _status.Text = e.Message; return; }
        LoadPresets();
        // Reloads the list and selects the preset just saved, found by its name.
        _preset.SelectedItem = ((System.Collections.Generic.IEnumerable<SectionSetPreset>)_preset.ItemsSource).FirstOrDefault(x => x.Name == name);
        _status.Text = "Đã lưu mẫu \"" + name + "\" (%AppData%\\DraneVik\\mau-matcat.json).";
    }

    private void DeletePreset()
    {
        if (_preset.SelectedItem is not SectionSetPreset preset)
        {
            return;
        }
        // Remove returns false for presets that cannot be deleted, and the status says so; the
        // list is reloaded in both cases.
        _status.Text = SectionPresets.Remove(preset.Name) ? "Đã xóa mẫu \"" + preset.Name + "\"." : "Mẫu có sẵn không xóa được.";
        LoadPresets();
    }
}
