/*
 * Shows a modal WPF window that edits a copy of the slope-arrow settings and returns the chosen
 * surface, the edited settings and a clear flag. The constructor builds the controls and fills
 * them through Load, and the defaults button reuses Load with fresh settings. Ok either skips all
 * checks when clearing, or parses every field, reports the first problem in the status line and
 * copies the values into a deep clone of the initial settings. The scaleOf callback gives each
 * surface's suggested map scale. SurfaceChanged and Ok compare against it, so an untouched
 * suggested scale is stored as 0 and keeps following the surface.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed class SlopeArrowDialog : Window
{
    private readonly ComboBox _surface = new();
    private readonly RadioButton _grid = new()
    {
        Content = "Lưới đều, bước (m)", GroupName = "pl", VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly RadioButton _centroid = new()
    {
        Content = "Trọng tâm từng tam giác", GroupName = "pl",
        Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly TextBox _step = new() { Width = 70, Margin = new Thickness(6, 0, 0, 0) };
    private readonly CheckBox _smooth = new()
    {
        Content = "Lấy độ dốc trung bình quanh điểm lưới (bán kính nửa bước) — bớt nhiễu",
        Margin = new Thickness(0, 4, 0, 0),
    };

    private readonly TextBox _scale = new() { Width = 80 };
    private readonly TextBox _arrowMm = new() { Width = 70 };
    private readonly TextBox _fullPct = new() { Width = 70 };
    private readonly TextBox _textMm = new() { Width = 70 };
    private readonly TextBox _flat = new() { Width = 70 };

    private readonly RadioButton _fixed = new()
    {
        Content = "Cố định", GroupName = "len", VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly RadioButton _bySlope = new()
    {
        Content = "Theo độ dốc: dài đủ khi dốc ≥ (%)",
        ToolTip = "Thoải hơn thì mũi tên ngắn lại theo tỷ lệ, ngắn nhất 30 % độ dài",
        GroupName = "len", Margin = new Thickness(16, 0, 6, 0),
        VerticalAlignment = VerticalAlignment.Center,
    };

    private readonly ComboBox _label = new()
    {
        Width = 160, ItemsSource = new[] { "Không ghi", "Độ dốc %", "Góc dốc (độ)" },
    };

    private readonly TextBox _breaks = new();
    private readonly TextBox _colors = new();

    private readonly CheckBox _byClass =
        new() { Content = "Tô màu mũi tên theo cấp dốc", Margin = new Thickness(0, 4, 0, 0) };

    private readonly CheckBox _legend =
        new() { Content = "Vẽ chú giải cấp dốc (bên phải vùng mũi tên)", Margin = new Thickness(0, 4, 0, 0) };

    private readonly CheckBox _boundary =
        new() { Content = "Chỉ vẽ trong ranh giới polyline kín (chọn trên bản vẽ sau khi bấm Vẽ)", Margin = new Thickness(0, 4, 0, 0) };

    private readonly TextBlock _status;
    /// <summary>
    /// Maps a surface name to its suggested map scale; comparing the scale field against it tells a
    /// suggested value from one typed by hand.
    /// </summary>
    private readonly Func<string, int> _scaleOf;
    /// <summary>
    /// Settings passed in; Ok clones them, so fields this dialog does not show keep their values
    /// and the caller's object is not modified.
    /// </summary>
    private readonly SlopeArrowSettings _initial;
    /// <summary>
    /// Set only by Ok just before DialogResult becomes true, so Show returns it only on Draw or
    /// Clear.
    /// </summary>
    private SlopeArrowChoice? _result;

    private SlopeArrowDialog(IReadOnlyList<string> surfaces, string? current, SlopeArrowSettings s,
        Func<string, int> scaleOf)
    {
        DialogKit.ApplyTheme(this, "Mũi tên hướng dốc", 640);
        _scaleOf = scaleOf;
        _initial = s;
        _surface.ItemsSource = surfaces;
        // The list must hold at least one name, because surfaces[0] is used whenever current is
        // not in it.
        _surface.SelectedItem = surfaces.Contains(current) ? current : surfaces[0];
        // Seeded before the SelectionChanged handler is attached, so the first change compares the
        // scale field against the initial surface's suggestion.
        _lastSurface = (string)_surface.SelectedItem;
        _surface.SelectionChanged += (_, _) => SurfaceChanged();

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Hint(
            "Mũi tên chỉ chiều XUỐNG dốc của bề mặt (TIN): mỗi tam giác là một mặt phẳng, "
            + "độ dốc = độ lớn gradient. Vẽ lại thì thay bộ mũi tên cũ của cùng bề mặt. "
            + "Độ dài và cao chữ tính theo mm trên giấy × tỷ lệ bản đồ."));
        panel.Children.Add(DialogKit.Form(190, ("Bề mặt", _surface), ("Tỷ lệ bản đồ 1 :", _scale)));
        panel.Children.Add(DialogKit.Section("Vị trí mũi tên"));
        panel.Children.Add(Row(_grid, _step, _centroid));
        panel.Children.Add(_smooth);
        panel.Children.Add(DialogKit.Section("Mũi tên và số ghi"));
        panel.Children.Add(DialogKit.Form(190,
            ("Độ dài mũi tên (mm giấy)", _arrowMm),
            ("Cách tính độ dài", Row(_fixed, _bySlope, _fullPct)),
            ("Ghi độ dốc", _label),
            ("Cao chữ (mm giấy)", _textMm),
            ("Bỏ qua chỗ dốc nhỏ hơn (%)", _flat)));
        panel.Children.Add(DialogKit.Section("Cấp dốc"));
        panel.Children.Add(DialogKit.Form(190, ("Ranh giới cấp (%)", _breaks), ("Màu từng cấp (số ACI)", _colors)));
        panel.Children.Add(DialogKit.Hint(
            "Ranh giới cách nhau bằng dấu ; — vd \"5; 15; 30\" cho 4 cấp 0–5, 5–15, 15–30, > 30 %. "
            + "Màu: số cấp = số ranh giới + 1 (1 đỏ, 2 vàng, 3 xanh lá, 4 xanh lơ, 5 xanh lam, 6 tím, 30 cam). "
            + "Ranh giới cấp chỉ là đề xuất ban đầu — chỉnh theo quy định của phòng."));
        panel.Children.Add(_byClass);
        panel.Children.Add(_legend);
        panel.Children.Add(_boundary);

        var (foot, bar, status) = SurveyDialogKit.Foot(this, "lt.huongdoc");
        _status = status;
        // Draw and Clear both go through Ok; passing true skips all parsing and validation.
        bar.Children.Add(SurveyDialogKit.Primary("Vẽ", () => Ok(false)));
        var clear = new Button
        {
            Content = "Xóa mũi tên của bề mặt", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0),
        };
        clear.Click += (_, _) => Ok(true);
        bar.Children.Add(clear);
        var defaults = new Button
        {
            Content = "Mặc định", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 8, 0),
        };
        // Reloads every control from a new settings object; if its MapScale is not positive, Load
        // falls back to the current surface's suggested scale.
        defaults.Click += (_, _) => Load(new SlopeArrowSettings());
        bar.Children.Add(defaults);
        // IsCancel closes the window with a false DialogResult, so Show returns null.
        bar.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        panel.Children.Add(foot);
        Content = panel;
        Load(s);
    }

    /// <summary>
    /// Previous surface, used by SurfaceChanged for the old suggestion and by Surface when the
    /// combo has no string selected.
    /// </summary>
    private string? _lastSurface;

    /// <summary>Dựng cửa sổ không modal để test điều hướng phím Enter (không mở MDI).</summary>
    internal static Window Build(IReadOnlyList<string> surfaces, string? current, SlopeArrowSettings s,
        Func<string, int> scaleOf)
        => new SlopeArrowDialog(surfaces, current, s, scaleOf);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static SlopeArrowChoice? Show(IReadOnlyList<string> surfaces, string? current, SlopeArrowSettings s,
        Func<string, int> scaleOf)
    {
        var dialog = new SlopeArrowDialog(surfaces, current, s, scaleOf);
        // ShowModalWindow returns a nullable bool; anything but true (closed, cancelled) yields
        // null.
        return AcApp.ShowModalWindow(dialog) == true ? dialog._result : null;
    }

    private static StackPanel Row(params UIElement[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var item in items)
        {
            panel.Children.Add(item);
        }

        return panel;
    }

    private string Surface => (_surface.SelectedItem as string) ?? _lastSurface!;

    // Đổi bề mặt: nếu trường tỷ lệ còn là tỷ lệ gợi ý của bề mặt trước thì gợi ý lại
    // cho bề mặt mới (không phá tỷ lệ đã nhập tay).
    private void SurfaceChanged()
    {
        // Example: the old surface suggests 1000 and the field still reads 1000, so it becomes the
        // new surface's suggestion, say 2000. A typed 500, or text that is not an integer, is left
        // alone.
        if (int.TryParse(_scale.Text.Trim(), NumberStyles.Integer, Inv, out var cur)
            && cur == _scaleOf(_lastSurface!))
        {
            _scale.Text = _scaleOf(Surface).ToString(Inv);
        }

        // Updated after the comparison, because the check above needs the old surface's
        // suggestion.
        _lastSurface = Surface;
    }

    private void Load(SlopeArrowSettings s)
    {
        // A MapScale of 0 or less means "use the surface's suggestion", matching how Ok stores an
        // unchanged suggestion.
        _scale.Text = (s.MapScale > 0 ? s.MapScale : _scaleOf(Surface)).ToString(Inv);
        _grid.IsChecked = s.Placement == SlopeArrowPlacement.Grid;
        _centroid.IsChecked = s.Placement == SlopeArrowPlacement.Centroid;
        // "0.###" with invariant culture gives at most three decimals and always a '.' separator,
        // e.g. 10 → "10", 12.5 → "12.5".
        _step.Text = s.Step.ToString("0.###", Inv);
        _smooth.IsChecked = s.Smooth;
        _arrowMm.Text = s.ArrowMm.ToString("0.###", Inv);
        _fixed.IsChecked = s.LengthMode == SlopeArrowLength.Fixed;
        _bySlope.IsChecked = s.LengthMode == SlopeArrowLength.BySlope;
        _fullPct.Text = s.FullPercent.ToString("0.###", Inv);
        // The enum value is used as the combo index, so the order of the label items must match
        // the SlopeLabelUnit order.
        _label.SelectedIndex = (int)s.Label;
        _textMm.Text = s.TextMm.ToString("0.###", Inv);
        _flat.Text = s.FlatPercent.ToString("0.###", Inv);
        _breaks.Text = SlopeArrows.FormatList(s.Breaks);
        // Joined with "; " so the text reads back through the same ParseList call that Ok uses.
        _colors.Text = string.Join("; ", s.Colors);
        _byClass.IsChecked = s.ColorByClass;
        _legend.IsChecked = s.Legend;
        _boundary.IsChecked = s.UseBoundary;
    }

    private void Ok(bool clear)
    {
        // The JSON round trip gives an independent deep copy of the initial settings; a null
        // result falls back to new settings.
        var result = JsonSerializer.Deserialize<SlopeArrowSettings>(
            JsonSerializer.Serialize(_initial)) ?? new SlopeArrowSettings();
        if (!clear)
        {
            // Only a positive whole number passes: "1000" is accepted, while "0", "-5" and
            // "1000.5" are rejected.
            if (!int.TryParse(_scale.Text.Trim(), NumberStyles.Integer, Inv, out var scaleVal) || scaleVal <= 0)
            {
                _status.Text = "Tỷ lệ bản đồ là số nguyên dương (vd 1000).";
                return;
            }

            // The checks stop at the first field that fails, and the message names all five fields
            // without saying which one failed.
            if (!DialogKit.Num(_step, out var stepVal) || !DialogKit.Num(_arrowMm, out var armVal)
                || !DialogKit.Num(_fullPct, out var fullVal) || !DialogKit.Num(_textMm, out var txtVal)
                || !DialogKit.Num(_flat, out var flatVal))
            {
                _status.Text = "Các ô bước lưới, độ dài, dốc đủ, cao chữ, ngưỡng phẳng phải là số.";
                return;
            }

            var breaks = SlopeArrows.ParseList(_breaks.Text);
            var colorsRaw = SlopeArrows.ParseList(_colors.Text);
            // A null from ParseList counts as bad input. Colors must also be whole numbers: 3
            // passes, 3.5 does not.
            if (breaks is null || colorsRaw is null || colorsRaw.Any(c => c != Math.Round(c)))
            {
                _status.Text = "Ranh giới cấp là các số, màu là số nguyên ACI, cách nhau bằng dấu ;";
                return;
            }

            // Example: the suggestion is 1000 and the user leaves 1000, so 0 is stored and a later
            // surface change keeps following the suggestion. A typed 500 is stored as 500.
            result.MapScale = scaleVal == _scaleOf(Surface) ? 0 : scaleVal;
            result.Placement = _centroid.IsChecked == true ? SlopeArrowPlacement.Centroid : SlopeArrowPlacement.Grid;
            result.Step = stepVal;
            result.Smooth = _smooth.IsChecked == true;
            result.ArrowMm = armVal;
            result.LengthMode = _bySlope.IsChecked == true ? SlopeArrowLength.BySlope : SlopeArrowLength.Fixed;
            result.FullPercent = fullVal;
            // Math.Max turns the -1 of an empty selection into the first label unit.
            result.Label = (SlopeLabelUnit)Math.Max(0, _label.SelectedIndex);
            result.TextMm = txtVal;
            result.FlatPercent = flatVal;
            result.Breaks = breaks;
            // The cast loses nothing, because the check above already required every color to be a
            // whole number.
            result.Colors = colorsRaw.Select(c => (int)c).ToList();
            result.ColorByClass = _byClass.IsChecked == true;
            result.Legend = _legend.IsChecked == true;
            result.UseBoundary = _boundary.IsChecked == true;
            // Validate returns an error message or null; on an error the dialog stays open and
            // shows the message.
            if (result.Validate() is { } error)
            {
                _status.Text = error;
                return;
            }
        }

        // When clearing, the settings are the unmodified clone of the initial ones, paired with
        // the selected surface.
        _result = new SlopeArrowChoice(Surface, result, clear);
        DialogResult = true;
    }
}
