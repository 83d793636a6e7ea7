/*
 * Shows a modal WPF window where the user picks a surface and edits slope-class settings, then
 * hands the result back to the caller. The constructor builds the controls and fills them through
 * Load from the given settings. The defaults button runs Load again with fresh settings. Ok copies
 * the initial settings, overwrites them from the controls unless clearing, validates them, stores
 * _result and closes with DialogResult true. Show returns _result only in that case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed class SlopeClassDialog : Window
{
    private readonly ComboBox _surface = new();
    private readonly RadioButton _pct = new() { Content = "Độ dốc (%)", GroupName = "unit", VerticalAlignment = VerticalAlignment.Center };
    private readonly RadioButton _deg = new() { Content = "Góc dốc (độ)", GroupName = "unit", Margin = new Thickness(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBox _breaks = new();
    private readonly TextBox _colors = new();
    private readonly CheckBox _solid = new() { Content = "Tô đặc (bỏ tick = tô gạch chéo cùng màu)", Margin = new Thickness(0, 4, 0, 0) };
    private readonly CheckBox _legend = new() { Content = "Vẽ chú giải cấp dốc + diện tích từng cấp (bên phải bề mặt)", Margin = new Thickness(0, 4, 0, 0) };
    private readonly TextBlock _status;
    /// <summary>
    /// Settings passed to the constructor. This class never writes into them; Ok copies them so
    /// that properties this dialog does not edit carry over.
    /// </summary>
    private readonly SlopeClassSettings _initial;
    /// <summary>
    /// Set only in Ok, just before DialogResult becomes true, so it stays null when the window is
    /// closed any other way.
    /// </summary>
    private SlopeClassChoice? _result;

    private SlopeClassDialog(IReadOnlyList<string> surfaces, string current, SlopeClassSettings s)
    {
        DialogKit.ApplyTheme(this, "Tô bề mặt theo cấp độ dốc", 600);
        _initial = s;
        _surface.ItemsSource = surfaces;
        // Falls back to the first surface when current is not listed, so an empty list throws
        // here.
        _surface.SelectedItem = surfaces.Contains(current) ? current : surfaces[0];
        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(DialogKit.Hint(
            "Mỗi tam giác của bề mặt (TIN) là một mặt phẳng: độ dốc = độ lớn gradient. Tam giác cùng cấp gộp " +
            "thành vùng tô (hatch) trên layer ZALDELIA-LT-<bề mặt>-CAP_DOC, nằm dưới nét bản đồ. Vẽ lại thì thay bộ tô cũ của cùng bề mặt."));
        root.Children.Add(DialogKit.Form(190,
            ("Bề mặt", _surface)));
        root.Children.Add(DialogKit.Section("Cấp dốc"));
        var unit = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        unit.Children.Add(_pct);
        unit.Children.Add(_deg);
        root.Children.Add(DialogKit.Form(190,
            ("Đơn vị ranh giới", unit),
            ("Ranh giới cấp", _breaks),
            ("Màu từng cấp (số ACI)", _colors)));
        root.Children.Add(DialogKit.Hint(
            "Ranh giới cách nhau bằng dấu ; — mặc định \"5; 15; 30\" (%) cho 4 cấp 0–5, 5–15, 15–30, > 30 %. " +
            "Số màu = số ranh giới + 1 (3 xanh lá, 2 vàng, 30 cam, 1 đỏ, 4 xanh lơ, 5 xanh lam, 6 tím). " +
            "Ranh giới mặc định là ĐỀ XUẤT ZALDELIA — nhập theo quy định / mục đích bản đồ của phòng."));
        root.Children.Add(_solid);
        root.Children.Add(_legend);
        // Foot returns the footer container, the button row and the status text; buttons appear in
        // the order they are added to the row.
        var (foot, row, status) = SurveyDialogKit.Foot(this, "lt.bematkh33");
        _status = status;
        row.Children.Add(SurveyDialogKit.Primary("Tô", () => Ok(clear: false)));
        var clear = new Button
        {
            Content = "Xóa tô của bề mặt",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        clear.Click += (_, _) => Ok(clear: true);
        row.Children.Add(clear);
        var defaults = new Button
        {
            Content = "Mặc định",
            Padding = new Thickness(12, 6, 12, 6),
            Margin = new Thickness(0, 0, 8, 0)
        };
        // Only resets the controls; nothing is returned until a button calls Ok.
        defaults.Click += (_, _) => Load(new SlopeClassSettings());
        row.Children.Add(defaults);
        // IsCancel lets Esc close the window with a non-true DialogResult, which makes Show return
        // null.
        row.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        root.Children.Add(foot);
        Content = root;
        Load(s);
    }

    /// <summary>
    /// Creates the window without showing it.
    /// </summary>
    internal static Window Build(IReadOnlyList<string> surfaces, string current, SlopeClassSettings s) =>
        new SlopeClassDialog(surfaces, current, s);

    public static SlopeClassChoice? Show(IReadOnlyList<string> surfaces, string current, SlopeClassSettings s)
    {
        var dialog = new SlopeClassDialog(surfaces, current, s);
        // ShowModalWindow returns a nullable bool; anything but true, including null, yields null.
        return Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dialog) != true ? null : dialog._result;
    }

    /// <summary>
    /// Copies every edited setting into the controls; used both at start and by the defaults
    /// button.
    /// </summary>
    private void Load(SlopeClassSettings s)
    {
        _pct.IsChecked = !s.Degrees;
        _deg.IsChecked = s.Degrees;
        _breaks.Text = SlopeArrows.FormatList(s.Breaks);
        _colors.Text = string.Join("; ", s.Colors);
        _solid.IsChecked = s.Solid;
        _legend.IsChecked = s.Legend;
    }

    private void Ok(bool clear)
    {
        // The JSON round-trip gives an independent copy, so edits never reach _initial and
        // unedited properties keep their values.
        var s = System.Text.Json.JsonSerializer.Deserialize<SlopeClassSettings>(
            System.Text.Json.JsonSerializer.Serialize(_initial)) ?? new SlopeClassSettings();
        if (!clear)
        {
            var breaks = SlopeArrows.ParseList(_breaks.Text);
            var colors = SlopeArrows.ParseList(_colors.Text);
            // A null list means the text did not parse, and colours must be whole ACI numbers: "3;
            // 2.5" is rejected because 2.5 differs from its rounding. The window stays open with a
            // message.
            if (breaks == null || colors == null || colors.Any(c => c != Math.Round(c)))
            {
                _status.Text = "Ranh giới cấp là các số, màu là số nguyên ACI, cách nhau bằng dấu ;";
                return;
            }
            s.Degrees = _deg.IsChecked == true;
            s.Breaks = breaks;
            // Safe after the whole-number check: 30.0 becomes 30.
            s.Colors = [.. colors.Select(c => (int)c)];
            s.Solid = _solid.IsChecked == true;
            s.Legend = _legend.IsChecked == true;
            var bad = s.Validate();
            // A non-null message from Validate is shown and the window stays open.
            if (bad != null) { _status.Text = bad; return; }
        }
        // When clearing, the settings are the untouched copy of _initial; with no surface selected
        // the name is empty.
        _result = new SlopeClassChoice(_surface.SelectedItem as string ?? "", s, clear);
        DialogResult = true;
    }
}
