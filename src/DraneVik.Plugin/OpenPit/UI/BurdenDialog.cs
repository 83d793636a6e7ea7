/*
 * Edits a burden check project in place: name, hole source (design blast or actual holes), the
 * measured surface, the allowed range, hand-measured burdens and the basis. Refresh reads the
 * project's input through the caller's callback, evaluates it with BlastBurden and shows one row
 * per hole. Buttons that need the drawing (picking lines or holes, drawing, inserting, the 3D
 * view) close the window with an action; Show returns that action and the project, or null when
 * the window was cancelled.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Blasting.UI;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Kiểm đường cản W (ZALDELIA_LT_DUONGCAN): hồ sơ, khoảng cho phép, bảng từng lỗ.</summary>
public sealed class BurdenDialog : Window
{
    private const string Actual = "(lỗ thực tế)";
    private readonly BurdenProject _p;
    private readonly Func<BurdenProject, BurdenInput> _read;
    private readonly IReadOnlyList<string> _names;
    private readonly string _oldName;
    private readonly ObservableCollection<string[]> _rows = new();
    private readonly TextBox _name = BlastUi.Box(170), _inc = BlastUi.Box(45), _band = BlastUi.Box(45);
    private readonly TextBox _wMin = BlastUi.Box(50), _wMax = BlastUi.Box(50), _cMin = BlastUi.Box(50), _stem = BlastUi.Box(50);
    private readonly TextBox _manual = BlastUi.Box(560), _basis = BlastUi.Box(560);
    private readonly ComboBox _blast = new() { Width = 200 }, _surface = new() { Width = 200 };
    private readonly TextBlock _info = BlastUi.Hint(""), _status = BlastUi.Status();
    private BurdenAction _action;

    private BurdenDialog(BurdenProject p, IReadOnlyList<string> blasts, IReadOnlyList<string> surfaces,
        Func<BurdenProject, BurdenInput> read, IReadOnlyList<string> names)
    {
        _p = p; _read = read; _names = names; _oldName = p.Name;
        BlastUi.Theme(this, "Kiểm đường cản W", 1240, 760);
        var grid = BlastUi.MakeGrid(_rows, true);
        for (int i = 0; i < BurdenService.Header.Length; i++)
            BlastUi.Col(grid, BurdenService.Header[i], $"[{i}]", i == BurdenService.Header.Length - 1 ? 0 : 78, true);

        _name.Text = p.Name;
        _blast.Items.Add(Actual);
        foreach (var b in blasts) _blast.Items.Add(b);
        _blast.SelectedItem = blasts.Contains(p.Blast) ? p.Blast : Actual;
        _surface.Items.Add("");
        foreach (var s in surfaces) _surface.Items.Add(s);
        _surface.SelectedItem = surfaces.Contains(p.Surface) ? p.Surface : "";
        _inc.Text = BlastUi.F(p.Inclination);
        _band.Text = BlastUi.F(p.FrontBand);
        _wMin.Text = p.WMin > 0 ? BlastUi.F(p.WMin) : "";
        _wMax.Text = p.WMax > 0 ? BlastUi.F(p.WMax) : "";
        _cMin.Text = p.CMin > 0 ? BlastUi.F(p.CMin) : "";
        _stem.Text = p.Stemming > 0 ? BlastUi.F(p.Stemming) : "";
        _manual.Text = string.Join("; ", p.Manual.Select(kv => kv.Key + " = " + BlastUi.F(kv.Value)));
        _manual.ToolTip = "W đo thực địa thay số tính, vd: L1 = 4.5; L7 = 5.2";
        _basis.Text = p.Basis;
        _basis.ToolTip = "Số, ngày hộ chiếu khoan nổ mìn được duyệt";

        var top = new StackPanel();
        top.Children.Add(BlastUi.Section("KIỂM ĐƯỜNG CẢN W LỖ HÀNG NGOÀI"));
        top.Children.Add(BlastUi.Hint("Khoảng cho phép lấy theo hộ chiếu khoan nổ mìn được duyệt; để trống = chỉ tính số, không kết luận."));
        top.Children.Add(BlastUi.Row(BlastUi.Lbl("Hồ sơ "), _name, BlastUi.Lbl("   lỗ khoan "), _blast,
            BlastUi.Lbl("   bề mặt đo "), _surface,
            BlastUi.Btn("Lấy lỗ thực tế…", () => Done(BurdenAction.PickHoles), "Tệp Tên X Y Z hoặc POINT có cao độ miệng lỗ"),
            BlastUi.Btn("Chọn mép tầng…", () => Done(BurdenAction.PickCrest)),
            BlastUi.Btn("Chọn chân tầng…", () => Done(BurdenAction.PickToe))));
        top.Children.Add(BlastUi.Row(BlastUi.Lbl("W ≥ "), _wMin, BlastUi.Lbl(" m   W_ct ≤ "), _wMax, BlastUi.Lbl(" m   c ≥ "), _cMin,
            BlastUi.Lbl(" m   bua l_b "), _stem, BlastUi.Lbl(" m   góc nghiêng lỗ thực tế "), _inc,
            BlastUi.Lbl("°   dải hàng ngoài "), _band, BlastUi.Lbl(" m"), BlastUi.Btn("Tính lại", Refresh)));
        top.Children.Add(BlastUi.Row(BlastUi.Lbl("W đo tay "), _manual));
        top.Children.Add(BlastUi.Row(BlastUi.Lbl("Căn cứ    "), _basis));
        top.Children.Add(_info);
        var bottom = new StackPanel();
        bottom.Children.Add(_status);
        bottom.Children.Add(BlastUi.Bar(
            BlastUi.Btn("Xem 3D", () => Done(BurdenAction.View3D)),
            BlastUi.Btn("Xuất Excel…", Excel),
            BlastUi.Btn("Chèn bảng", () => Done(BurdenAction.Insert)),
            BlastUi.Btn("Vẽ W lên bản vẽ", () => Done(BurdenAction.Draw), "Đoạn W + nhãn, xanh đạt / đỏ không đạt / vàng chưa nhập khoảng (layer TK-NO_MIN_W)"),
            BlastUi.Primary("Lưu và đóng", () => Done(BurdenAction.Save)), BlastUi.Cancel()));
        BlastUi.Layout(this, top, bottom, grid);
        Refresh();
    }

    /// <summary>Action + hồ sơ đã sửa; hồ sơ null khi huỷ.</summary>
    public static (BurdenAction, BurdenProject?) Show(BurdenProject p, IReadOnlyList<string> blasts, IReadOnlyList<string> surfaces,
        Func<BurdenProject, BurdenInput> read, IReadOnlyList<string> names)
    {
        var d = new BurdenDialog(p, blasts, surfaces, read, names);
        bool ok = Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(d) == true;
        return (d._action, ok ? d._p : null);
    }

    private bool Collect()
    {
        var errors = new List<string>();
        var name = _name.Text.Trim();
        if (name.Length == 0) errors.Add("Nhập tên hồ sơ");
        else if (name != _oldName && _names.Contains(name)) errors.Add($"Đã có hồ sơ \"{name}\" — đặt tên khác");
        else _p.Name = name;
        _p.Blast = _blast.SelectedItem is string b && b != Actual ? b : "";
        _p.Surface = _surface.SelectedItem as string ?? "";
        _p.WMin = Blank(_wMin) ? 0 : BlastUi.Num(_wMin, "W min", _p.WMin, errors);
        _p.WMax = Blank(_wMax) ? 0 : BlastUi.Num(_wMax, "W_ct max", _p.WMax, errors);
        _p.CMin = Blank(_cMin) ? 0 : BlastUi.Num(_cMin, "c min", _p.CMin, errors);
        _p.Stemming = Blank(_stem) ? 0 : BlastUi.Num(_stem, "Bua", _p.Stemming, errors);
        _p.Inclination = BlastUi.Num(_inc, "Góc nghiêng", _p.Inclination, errors);
        _p.FrontBand = BlastUi.Num(_band, "Dải hàng ngoài", _p.FrontBand, errors);
        var manual = new Dictionary<string, double>();
        foreach (var part in _manual.Text.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            var kv = part.Split('=');
            if (kv.Length == 2 && kv[0].Trim().Length > 0 && Numbers.TryParse(kv[1], out var w)) manual[kv[0].Trim()] = w;
            else errors.Add($"W đo tay \"{part}\" không đọc được (dạng L1 = 4.5)");
        }
        _p.Manual = manual;
        _p.Basis = _basis.Text.Trim();
        _status.Text = string.Join("; ", errors.Take(4));
        return errors.Count == 0;
    }

    private static bool Blank(TextBox t) => t.Text.Trim().Length == 0;

    /// <summary>Đọc + tính lại; null khi thông số sai hoặc không đọc được.</summary>
    private (BurdenInput, List<BurdenResult>)? Evaluate()
    {
        if (!Collect()) return null;
        try
        {
            var input = _read(_p);
            return (input, BlastBurden.Evaluate(input.Holes, input.Crest, input.Toe, _p.Limits, input.Surface));
        }
        catch (UserException e) { _status.Text = e.Message; return null; }
    }

    private void Refresh()
    {
        if (Evaluate() is not var (input, res)) return;
        _rows.Clear();
        foreach (var r in BurdenService.Rows(_p, res)) _rows.Add(r);
        _info.Text = $"{res.Count} lỗ · {res.Count(r => r.Front)} lỗ hàng ngoài · {res.Count(r => r.Pass == false)} lỗ không đạt · " +
            $"{input.Crest.Count} đường mép tầng · {input.Toe.Count} đường chân tầng" +
            (input.Notes.Count > 0 ? " · lưu ý: " + string.Join("; ", input.Notes) : "");
    }

    private void Excel()
    {
        if (Evaluate() is not var (input, res)) return;
        var path = SurveyDialogKit.SaveFile(this, "Xuất Excel kiểm đường cản", $"Kiem W {_p.Name}.xlsx", "Excel (*.xlsx)|*.xlsx");
        if (path == null) return;
        SheetWriter.WriteExcel(path, $"KIỂM ĐƯỜNG CẢN W · {_p.Name.ToUpperInvariant()} · NGÀY {DateTime.Today:dd.MM.yyyy}",
            _p.Basis, BurdenService.Sheet(_p, input, res), VolumeCheckService.LoadSigners());
        _status.Text = "Đã xuất " + path;
    }

    private void Done(BurdenAction a)
    {
        if (!Collect()) return;
        _action = a;
        DialogResult = true;
    }
}
