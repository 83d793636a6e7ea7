/*
 * Collects the base surface, the result surface name and the 3D sampling step for one road, and
 * returns them as Road3dSettings, or null when the dialog is closed. The result name follows the
 * base surface automatically as "<base> + <road>" until the user types a different name. Ok stores
 * that automatic name as an empty string, so it is regenerated later.
 */
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.MineRoad.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.MineRoad.UI;

/// <summary>Chọn bề mặt nền + tên + bước rải cho lệnh Đường 3D; Show trả null khi Đóng.</summary>
public sealed class Road3dDialog : Window
{
    private readonly TextBox _name = new();
    private readonly TextBox _step = new();
    private readonly ComboBox _base = new() { IsEditable = false };
    private readonly TextBlock _status;
    private readonly string _road;
    /// <summary>
    /// Holds the last generated name; comparing it with the text box tells whether the user has
    /// replaced it.
    /// </summary>
    private string _autoName;
    private Road3dSettings? _result;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private Road3dDialog(string road, Road3dSettings s, IReadOnlyList<string> surfaces)
    {
        DialogKit.ApplyTheme(this, "Đường 3D — " + road, width: 560);
        _road = road;
        foreach (string n in surfaces) _base.Items.Add(n);
        // A stored base that is no longer among the surfaces falls back to the first one; with no
        // surfaces nothing is selected and Ok refuses.
        _base.SelectedItem = surfaces.Contains(s.Base) ? s.Base : surfaces.FirstOrDefault();
        _autoName = AutoName();
        // An empty stored name shows the automatic name instead.
        _name.Text = s.SurfaceName.Trim().Length > 0 ? s.SurfaceName : _autoName;
        _step.Text = s.Step.ToString("0.###", Inv);
        // Example: with road T1 and the base switched from TN to KH, a box still reading "TN + T1"
        // becomes "KH + T1", while a typed name is kept.
        _base.SelectionChanged += (_, _) =>
        {
            string was = _autoName;
            _autoName = AutoName();
            if (_name.Text.Trim() == was) _name.Text = _autoName; // tên còn là tên tự sinh → theo bề mặt nền mới
        };

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Hint("Vẽ tim, mép phần xe chạy, mép lề, rãnh, bờ an toàn, đỉnh / chân taluy thành polyline 3D có cao độ (layer DM-3D-<tuyến>), rồi dựng bề mặt mới = bề mặt nền ghép với mặt đường: trong dải đường lấy mặt đường, ngoài dải lấy nền. Bề mặt nền giữ nguyên."));
        panel.Children.Add(DialogKit.Section("BỀ MẶT"));
        panel.Children.Add(DialogKit.Form(230,
            ("Bề mặt nền", _base),
            ("Tên bề mặt kết quả", _name),
            ("Bước rải mặt cắt 3D (m)", _step)));
        panel.Children.Add(DialogKit.Hint("Taluy 3D tính chạm bề mặt nền đã chọn (vd đường chạy trên mặt tầng kế hoạch: taluy chạm mặt tầng). Trắc dọc, trắc ngang và bảng đào đắp theo cọc vẫn tính theo địa hình của tuyến (thẻ Địa hình). Sửa tuyến sau này thì phần 3D tự vẽ lại."));

        var (root, bottom, status) = SurveyDialogKit.Foot(this, "dm.3d");
        _status = status;
        bottom.Children.Add(SurveyDialogKit.Primary("Vẽ 3D", Ok));
        bottom.Children.Add(new Button { Content = "Đóng", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        panel.Children.Add(root);
        Content = panel;
    }

    private string AutoName() => _base.SelectedItem is string b ? $"{b} + {_road}" : "";

    private void Ok()
    {
        if (_base.SelectedItem is not string b) { _status.Text = "Chọn bề mặt nền (tạo bề mặt bằng ZALDELIA_LT_TAO nếu bản vẽ chưa có)."; return; }
        string name = _name.Text.Trim();
        if (name.Length == 0) { _status.Text = "Nhập tên bề mặt kết quả."; return; }
        // The result name must differ from the base surface's name.
        if (name == b) { _status.Text = "Tên bề mặt kết quả trùng bề mặt nền — đặt tên khác."; return; }
        // Step must lie between 0.5 and 50 m inclusive; NaN is rejected explicitly, and an
        // infinite value fails the upper bound.
        if (!Numbers.TryParse(_step.Text, out double step) || double.IsNaN(step) || step < 0.5 || step > 50) { _status.Text = "Bước rải là số từ 0,5 đến 50 m."; return; }
        // A name equal to the automatic one is saved as empty, so on the next opening it is
        // rebuilt from whatever base is then selected.
        _result = new Road3dSettings { Base = b, SurfaceName = name == b + " + " + _road ? "" : name, Step = step };
        DialogResult = true;
    }

    /// <summary>Dựng chưa trình diễn (smoke).</summary>
    internal static Window Build(string road, Road3dSettings s, IReadOnlyList<string> surfaces) => new Road3dDialog(road, s, surfaces);

    /// <summary>
    /// Always shown through AutoCAD's ShowModalWindow, unlike PavementDialog.Show, which can take a
    /// WPF owner.
    /// </summary>
    public static Road3dSettings? Show(string road, Road3dSettings s, IReadOnlyList<string> surfaces)
    {
        var window = new Road3dDialog(road, s, surfaces);
        return AcApp.ShowModalWindow(window) == true ? window._result : null;
    }
}
