/*
 * Collects the settings for adding loose section lines through a modal window, and writes them
 * back into the same LooseLineRequest object that the caller passed in. The constructor builds the
 * controls and fills them from the request. It then checks the radio button that matches r.Mode,
 * and ShowTarget and ShowMode set the hint text and which option panels are visible. Show returns
 * true only when the add button's Collect call passes every check. The caller then reads the
 * results from its own request object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Thêm tuyến lẻ: bấm 2 điểm / chọn polyline có sẵn / toạ độ đầu-cuối.</summary>
public sealed class LooseLineDialog : Window
{
    /// <summary>
    /// The request is read once in the constructor and written by Collect, so it is both the input
    /// and the output of the dialog.
    /// </summary>
    private readonly LooseLineRequest _r;
    private readonly TextBlock _status;
    private readonly IReadOnlyList<SectionSet> _sets;
    /// <summary>
    /// Set only after Collect succeeds, so closing with the close button or the window frame makes
    /// Show return false.
    /// </summary>
    private bool _ok;

    /// <summary>
    /// Marker entry appended after the real set names; choosing it means "create a new loose
    /// group", and Collect then stores an empty Target.
    /// </summary>
    private const string NewItem = "＋ Nhóm tuyến lẻ mới";
    private readonly ComboBox _target = new() { MinWidth = 260 };
    private readonly TextBox _group = new() { Width = 200 }, _name = new() { Width = 140 };
    private readonly TextBox _x1 = new() { Width = 110 }, _y1 = new() { Width = 110 }, _x2 = new() { Width = 110 }, _y2 = new() { Width = 110 };
    private readonly TextBox _left = new() { Width = 80 }, _right = new() { Width = 80 };
    private readonly TextBox _off = new() { Width = 80 };
    /// <summary>
    /// The order must match the LooseMode numbers: the constructor indexes this array with
    /// (int)r.Mode, and Collect casts the checked index back to LooseMode. Indexes 2, 3 and 4 are
    /// coordinates, perpendicular and parallel, as ShowMode assumes.
    /// </summary>
    private readonly RadioButton[] _modes =
    {
        new() { Content = "Bấm 2 điểm trên bản vẽ (đầu TRÁI → đầu PHẢI, nhìn theo chiều tăng lý trình)", GroupName = "m" },
        new() { Content = "Chọn polyline / line có sẵn (chọn được nhiều đường một lần)", GroupName = "m" },
        new() { Content = "Nhập toạ độ đầu – cuối", GroupName = "m" },
        new() { Content = "Vuông góc với một đường (trục, mép tầng…) tại điểm bấm", GroupName = "m" },
        new() { Content = "Song song, cách một tuyến có sẵn", GroupName = "m" },
    };
    private readonly CheckBox _repeat = new() { Content = "Thêm liên tục — xong một tuyến bấm tiếp tuyến sau; Enter / Esc để về cửa sổ" };
    private readonly StackPanel _coord = new(), _perp = new(), _par = new();
    private readonly TextBlock _targetInfo = DialogKit.Hint("");

    private LooseLineDialog(LooseLineRequest r, IReadOnlyList<SectionSet> sets)
    {
        _r = r; _sets = sets;
        DialogKit.ApplyTheme(this, "Thêm tuyến lẻ", 720);
        var p = new StackPanel { Margin = new Thickness(14) };

        p.Children.Add(DialogKit.Section("THÊM VÀO"));
        var items = sets.Select(s => s.Name).ToList(); items.Add(NewItem);
        _target.ItemsSource = items;
        // Keeps r.Target if it is still in the list, else picks the first set without an axis,
        // else the new-group item. Example: sets A (axis) and B (no axis) with Target "" → B is
        // selected.
        _target.SelectedItem = items.Contains(r.Target) ? r.Target : sets.FirstOrDefault(s => !s.HasAxis)?.Name ?? NewItem;
        _target.SelectionChanged += (_, _) => ShowTarget();
        p.Children.Add(DialogKit.Form(200,
            ("Hệ / nhóm tuyến", _target),
            ("Tên nhóm mới", _group)));
        p.Children.Add(_targetInfo);

        p.Children.Add(DialogKit.Section("CÁCH TẠO TUYẾN"));
        foreach (var m in _modes)
        {
            m.Margin = new Thickness(0, 3, 0, 3);
            m.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
            m.Checked += (_, _) => ShowMode();
            p.Children.Add(m);
        }
        _coord.Children.Add(DialogKit.Form(200,
            ("Đầu TRÁI  X (Bắc) / Y (Đông)", GridKit.Wrap(_x1, DialogKit.Label("  "), _y1)),
            ("Đầu PHẢI  X (Bắc) / Y (Đông)", GridKit.Wrap(_x2, DialogKit.Label("  "), _y2))));
        _coord.Children.Add(DialogKit.Hint("Toạ độ theo quy ước trắc địa: X = Bắc (trục đứng bản vẽ), Y = Đông (trục ngang)."));
        _perp.Children.Add(DialogKit.Form(200, ("Dài bên TRÁI / PHẢI (m)", GridKit.Wrap(_left, DialogKit.Label("  /  "), _right))));
        _perp.Children.Add(DialogKit.Hint("Bấm chọn đường (polyline / line / cung), rồi bấm điểm trên đường: tuyến vuông góc với đường tại đó, trái / phải nhìn theo chiều vẽ của đường."));
        _par.Children.Add(DialogKit.Form(200, ("Cách tuyến gốc (m)", _off)));
        _par.Children.Add(DialogKit.Hint("Bấm chọn tuyến gốc trên bình đồ, rồi bấm một điểm về phía cần đặt tuyến mới."));
        // All three option panels are added and indented the same way; ShowMode shows at most one
        // of them.
        foreach (var b in new[] { _coord, _perp, _par }) { b.Margin = new Thickness(24, 4, 0, 4); p.Children.Add(b); }

        p.Children.Add(DialogKit.Section("TÊN TUYẾN"));
        p.Children.Add(DialogKit.Form(200, ("Tên (trống = tự đánh số)", GridKit.Wrap(_name, DialogKit.Label("   theo cách đặt tên của hệ"))) ));
        p.Children.Add(_repeat);

        var (foot, right, status) = SurveyDialogKit.Foot(this, "lt.matcat");
        _status = status; _status.Text = r.Status;
        // Setting DialogResult closes the modal window; when Collect fails the window stays open
        // and the errors appear in the status line.
        right.Children.Add(SurveyDialogKit.Primary("Thêm tuyến", () => { if (Collect()) { _ok = true; DialogResult = true; } }));
        right.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        p.Children.Add(foot);
        Content = p;

        _group.Text = r.NewGroup; _name.Text = r.Name;
        // F uses invariant culture with at most three decimals, so 12.34567 shows as "12.346" and
        // 5 shows as "5".
        _x1.Text = F(r.X1); _y1.Text = F(r.Y1); _x2.Text = F(r.X2); _y2.Text = F(r.Y2);
        _left.Text = F(r.Left); _right.Text = F(r.Right); _off.Text = F(r.Offset);
        _repeat.IsChecked = r.Repeat;
        // Checking this button fires its Checked handler, so r.Mode must be between 0 and 4 to
        // index the array.
        _modes[(int)r.Mode].IsChecked = true;
        ShowTarget();
        ShowMode();
    }

    public static bool Show(LooseLineRequest r, IReadOnlyList<SectionSet> sets)
    {
        var w = new LooseLineDialog(r, sets);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
        return w._ok;
    }

    /// <summary>Dựng cửa sổ mẫu không hiện.</summary>
    internal static Window Build() => new LooseLineDialog(new LooseLineRequest(), Array.Empty<SectionSet>());

    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private void ShowTarget()
    {
        // The new-group name box is editable only while the marker item is selected.
        bool isNew = _target.SelectedItem as string == NewItem;
        _group.IsEnabled = isNew;
        // s is null for the marker item or when nothing is selected, which leaves the info text
        // empty.
        var s = _sets.FirstOrDefault(x => x.Name == _target.SelectedItem as string);
        _targetInfo.Text = isNew
            ? "Tạo nhóm tuyến lẻ mới: lý trình suy từ vị trí các tuyến (tuyến thêm sau nằm giữa hai tuyến cũ vẫn đứng giữa)."
            : s == null ? "" : s.HasAxis
                ? $"Hệ theo trục, {s.Lines.Count} tuyến: lý trình tuyến mới = hình chiếu tâm tuyến lên trục; xếp đúng thứ tự giữa các tuyến cũ."
                : $"Nhóm tuyến lẻ, {s.Lines.Count} tuyến.";
    }

    private void ShowMode()
    {
        int idx = Array.FindIndex(_modes, x => x.IsChecked == true);
        _coord.Visibility = idx == 2 ? Visibility.Visible : Visibility.Collapsed;
        _perp.Visibility = idx == 3 ? Visibility.Visible : Visibility.Collapsed;
        _par.Visibility = idx == 4 ? Visibility.Visible : Visibility.Collapsed;
        _repeat.IsEnabled = idx != 1 && idx != 2;   // chọn nhiều đường / toạ độ ngược: một lần là đủ
    }

    private static bool Num(TextBox t, out double v) => Numbers.TryParse(t.Text, out v);

    private bool Collect()
    {
        var bad = new List<string>();
        // Math.Max turns "no button checked" (-1) into the first mode.
        _r.Mode = (LooseMode)Math.Max(0, Array.FindIndex(_modes, x => x.IsChecked == true));
        bool isNew = _target.SelectedItem as string == NewItem;
        _r.Target = isNew ? "" : _target.SelectedItem as string ?? "";
        _r.NewGroup = _group.Text.Trim();
        // A new group name must be non-empty, must not contain '|', and must not equal an existing
        // set name when compared under current culture ignoring case.
        if (isNew && _r.NewGroup.Length == 0) bad.Add("Nhập tên nhóm tuyến lẻ mới.");
        if (isNew && _r.NewGroup.IndexOf('|') >= 0) bad.Add("Tên nhóm không dùng ký tự |.");
        if (isNew && _sets.Any(s => string.Equals(s.Name, _r.NewGroup, StringComparison.CurrentCultureIgnoreCase)))
            bad.Add($"Đã có hệ / nhóm \"{_r.NewGroup}\" — chọn nó trong danh sách.");
        _r.Name = _name.Text.Trim();
        // The duplicate line-name check is exact and case-sensitive, and runs only against the set
        // selected by name.
        var existing = _sets.FirstOrDefault(s => s.Name == _r.Target);
        if (_r.Name.Length > 0 && existing != null && existing.Lines.Any(l => l.Name == _r.Name))
            bad.Add($"\"{_r.Target}\" đã có tuyến \"{_r.Name}\".");

        if (_r.Mode == LooseMode.Coordinates)
        {
            // Because || short-circuits, the else branches run only after all four numbers have
            // parsed.
            if (!Num(_x1, out double x1) || !Num(_y1, out double y1) || !Num(_x2, out double x2) || !Num(_y2, out double y2))
                bad.Add("Toạ độ: nhập đủ 4 số.");
            else if (Math.Abs(x1 - x2) + Math.Abs(y1 - y2) < 0.01)
                bad.Add("Hai đầu tuyến trùng nhau.");
            else { _r.X1 = x1; _r.Y1 = y1; _r.X2 = x2; _r.Y2 = y2; }
        }
        if (_r.Mode == LooseMode.Perpendicular)
        {
            // Each side must be at least 0 and the total must be positive, so 0 / 25 is accepted
            // and 0 / 0 is rejected.
            if (!Num(_left, out double lf) || lf < 0 || !Num(_right, out double rt) || rt < 0 || lf + rt <= 0) bad.Add("Dài trái / phải: số ≥ 0, tổng > 0.");
            else { _r.Left = lf; _r.Right = rt; }
        }
        if (_r.Mode == LooseMode.Parallel)
        {
            // The offset must be strictly positive; a sign is not used to choose the side.
            if (!Num(_off, out double o) || o <= 0) bad.Add("Khoảng cách tới tuyến gốc phải > 0.");
            else _r.Offset = o;
        }
        _r.Repeat = _repeat.IsChecked == true;
        // All messages are joined with two spaces. Values already copied into _r stay there even
        // when false is returned.
        if (bad.Count > 0) { _status.Text = string.Join("  ", bad); return false; }
        return true;
    }
}
