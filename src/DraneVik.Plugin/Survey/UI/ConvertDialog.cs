/*
 * Local coordinate system ⇄ drawing (ZALDELIA_TD_CHUYENDOI). The user lists common points with
 * their local and drawing coordinates; a four-parameter Helmert fit gives the parameters and the
 * residual of each point, and single points can be converted both ways. Save returns the fitted
 * system, which the command stores in the drawing; closing returns nothing.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Chuyển toạ độ hệ địa phương ⇄ bản vẽ (Helmert 4 tham số từ điểm trùng).</summary>
public sealed class ConvertDialog : Window
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly TextBox _name = new() { Width = 260 };
    private readonly ObservableCollection<CommonRow> _rows = new();
    private readonly DataGrid _grid;
    private readonly TextBlock _summary = GridKit.Summary();
    private readonly TextBlock _error = DlgUtil.Error();
    private readonly TextBox _x = new() { Width = 120 }, _y = new() { Width = 120 };
    private readonly TextBlock _out = DialogKit.Label("");
    private Helmert2D? _t;
    private double? _m0;
    private int _used;
    private LocalSystem? _result;

    private ConvertDialog(CoordSystem cs, LocalSystem? local)
    {
        DialogKit.ApplyTheme(this, "Chuyển toạ độ hệ địa phương ⇄ bản vẽ", 860);
        _name.Text = local?.Name ?? "Hệ giả định";
        if (local is not null) (_t, _m0, _used) = (local.Transform, local.M0, local.Points);
        _grid = GridKit.Table(_rows, false, ("ĐIỂM", nameof(CommonRow.Name), 90),
            ("X ĐỊA PHƯƠNG", nameof(CommonRow.Xs), 110), ("Y ĐỊA PHƯƠNG", nameof(CommonRow.Ys), 110),
            ("X BẢN VẼ", nameof(CommonRow.Xt), 110), ("Y BẢN VẼ", nameof(CommonRow.Yt), 110),
            ("vX (mm)", nameof(CommonRow.VN), 70), ("vY (mm)", nameof(CommonRow.VE), 70));
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "DÙNG", Binding = new System.Windows.Data.Binding(nameof(CommonRow.Use)), Width = 50 });
        _grid.Height = 240;

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(DialogKit.Hint("Hệ toạ độ bản vẽ: " + cs.Describe() + ". Nhập các điểm trùng (có toạ độ ở cả hai hệ, X = Bắc); "
            + "cần ít nhất 2 điểm, 3 điểm trở lên thì có kiểm tra. Bỏ tick DÙNG để loại điểm lệch. Dán được từ Excel (Ctrl+V)."));
        panel.Children.Add(DialogKit.Form(160, ("Tên hệ địa phương", _name)));
        panel.Children.Add(_grid);
        panel.Children.Add(GridKit.Wrap(GridKit.Btn("Tính tham số", Fit)));
        panel.Children.Add(_summary);
        panel.Children.Add(DialogKit.Section("ĐỔI MỘT ĐIỂM"));
        panel.Children.Add(GridKit.Wrap(DialogKit.Label("X "), _x, DialogKit.Label("  Y "), _y, GridKit.Gap(),
            GridKit.Btn("Địa phương → bản vẽ", () => Convert(false)), GridKit.Btn("Bản vẽ → địa phương", () => Convert(true))));
        panel.Children.Add(_out);
        panel.Children.Add(_error);
        var (ok, _, buttons) = DlgUtil.Buttons("Lưu vào bản vẽ");
        ok.Click += (_, _) => Save();
        panel.Children.Add(buttons);
        Content = panel;
        if (_t is not null) Describe();
    }

    public static LocalSystem? Show(CoordSystem cs, LocalSystem? local)
    {
        var w = new ConvertDialog(cs, local);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
        return w._result;
    }

    private void Fit()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var pts = new List<(CommonRow Row, CommonPoint P)>();
        foreach (var r in _rows.Where(r => (r.Xs + r.Ys + r.Xt + r.Yt).Trim().Length > 0))
        {
            if (!CoordSystemDialog.Num(r.Xs, out var xs) || !CoordSystemDialog.Num(r.Ys, out var ys)
                || !CoordSystemDialog.Num(r.Xt, out var xt) || !CoordSystemDialog.Num(r.Yt, out var yt))
            { _error.Text = $"Điểm {r.Name}: toạ độ phải là số."; return; }
            pts.Add((r, new CommonPoint(r.Name.Trim(), new NE(xs, ys), new NE(xt, yt), r.Use)));
        }
        try
        {
            var (t, res, rmse) = Helmert2D.Fit(pts.Select(p => p.P).ToList());
            for (int i = 0; i < pts.Count; i++)
            {
                pts[i].Row.VN = (res[i].DN * 1000).ToString("0.0", Inv);
                pts[i].Row.VE = (res[i].DE * 1000).ToString("0.0", Inv);
            }
            _grid.Items.Refresh();
            (_t, _m0, _used) = (t, double.IsNaN(rmse) ? null : (double?)rmse, pts.Count(p => p.P.Use));
            _error.Text = "";
            Describe();
        }
        catch (ArgumentException ex) { _error.Text = ex.Message; }
    }

    private void Describe() =>
        _summary.Text = $"Tỷ lệ {_t!.Scale:0.0000000} · góc xoay {Angle.ToDms(_t.RotationDeg, 1)} · dời X {_t.C:0.000} m, Y {_t.D:0.000} m"
            + $" · {_used} điểm trùng" + (_m0 is { } m ? $" · sai số trung phương {m * 1000:0.0} mm" : "") + ".";

    private void Convert(bool back)
    {
        if (_t is null) { _error.Text = "Chưa có tham số — nhập điểm trùng rồi bấm Tính tham số."; return; }
        if (!DialogKit.Num(_x, out var x) || !DialogKit.Num(_y, out var y)) { _error.Text = "X, Y phải là số."; return; }
        var p = back ? _t.ApplyInverse(new NE(x, y)) : _t.Apply(new NE(x, y));
        _error.Text = "";
        _out.Text = (back ? "Địa phương: " : "Bản vẽ: ") + $"X = {p.N.ToString("0.000", Inv)}   Y = {p.E.ToString("0.000", Inv)}";
    }

    private void Save()
    {
        if (_t is null) { _error.Text = "Chưa có tham số — nhập điểm trùng rồi bấm Tính tham số."; return; }
        if (_name.Text.Trim().Length == 0) { _error.Text = "Đặt tên hệ địa phương."; return; }
        _result = new LocalSystem { Name = _name.Text.Trim(), A = _t.A, B = _t.B, C = _t.C, D = _t.D, M0 = _m0, Points = _used };
        DialogResult = true;
    }
}
