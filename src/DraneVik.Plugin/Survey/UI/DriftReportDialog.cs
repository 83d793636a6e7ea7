/*
 * Monthly (or any period) drift-metre report: the user picks a period and a title, the rows are
 * worked out per drift with DriftMath.Period, and the window closes with the rows and the chosen
 * output, a table in the drawing or an Excel file.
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

/// <summary>Where the drift report goes.</summary>
public enum ReportOutput
{
    Drawing,
    Excel
}

/// <summary>Bảng mét lò theo kỳ (ZALDELIA_TD_METLO).</summary>
public sealed class DriftReportDialog : Window
{
    /// <summary>One drift in the period: chainage at its start and end, metres and supports.</summary>
    public sealed record Row(int No, string Name, string Seam, string Level, double StartC, double Meters, int Vi, double EndC, string LastDate);

    public sealed record Result(string Title, List<Row> Rows, ReportOutput Output);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly IReadOnlyList<Drift> _drifts;
    private readonly TextBox _from = new() { Width = 100 }, _to = new() { Width = 100 }, _title = new() { Width = 420 };
    private readonly CheckBox _all = new() { Content = "Cả lò không có gương trong kỳ", Margin = new Thickness(12, 0, 0, 0) };
    private readonly ObservableCollection<Row> _rows = new();
    private readonly TextBlock _error = DlgUtil.Error();
    private Result? _result;

    private DriftReportDialog(IReadOnlyList<Drift> drifts, DateTime today)
    {
        DialogKit.ApplyTheme(this, "Bảng mét lò", 900);
        _drifts = drifts;
        var (from, to) = DriftMath.Month(today.Year, today.Month);
        SetPeriod(from, to, $"BẢNG MÉT LÒ THÁNG {today:MM/yyyy}");
        foreach (var t in new[] { _from, _to }) t.TextChanged += (_, _) => Fill();
        _all.Checked += (_, _) => Fill();
        _all.Unchecked += (_, _) => Fill();

        var month = GridKit.Btn("Tháng này", () => { var (a, b) = DriftMath.Month(today.Year, today.Month); SetPeriod(a, b, $"BẢNG MÉT LÒ THÁNG {today:MM/yyyy}"); });
        var quarter = GridKit.Btn("Quý này", () =>
        {
            int q = (today.Month - 1) / 3 + 1;
            var (a, b) = DriftMath.QuarterRange(today.Year, q);
            SetPeriod(a, b, $"BẢNG MÉT LÒ QUÝ {q}/{today.Year}");
        });
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(GridKit.Wrap(DialogKit.Label("Từ ngày "), _from, DialogKit.Label("  đến ngày "), _to, GridKit.Gap(), month, quarter, _all));
        panel.Children.Add(DialogKit.Form(120, ("Tiêu đề bảng", _title)));
        var grid = GridKit.Table(_rows, true, ("STT", nameof(Row.No), 40), ("TÊN LÒ", nameof(Row.Name), 0), ("VỈA", nameof(Row.Seam), 70),
            ("MỨC", nameof(Row.Level), 70), ("ĐẦU KỲ (m)", nameof(Row.StartC), 90), ("TRONG KỲ (m)", nameof(Row.Meters), 90),
            ("SỐ VÌ", nameof(Row.Vi), 60), ("CUỐI KỲ (m)", nameof(Row.EndC), 90), ("NGÀY ĐO CUỐI", nameof(Row.LastDate), 100));
        grid.Height = 300;
        panel.Children.Add(grid);
        panel.Children.Add(_error);
        var (ok, _, buttons) = DlgUtil.Buttons("Chèn bảng vào bản vẽ");
        ok.Click += (_, _) => Done(ReportOutput.Drawing);
        buttons.Children.Insert(1, GridKit.Btn("Xuất Excel…", () => Done(ReportOutput.Excel)));
        panel.Children.Add(buttons);
        Content = panel;
        Fill();
    }

    public static Result? Show(IReadOnlyList<Drift> drifts, DateTime today)
    {
        var w = new DriftReportDialog(drifts, today);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(w);
        return w._result;
    }

    private void SetPeriod(DateTime from, DateTime to, string title)
    {
        _from.Text = DriftMath.Date(from);
        _to.Text = DriftMath.Date(to);
        _title.Text = title;
    }

    /// <summary>Rows of the period, one per drift (drifts without a face in it only when asked).</summary>
    private bool Fill()
    {
        _rows.Clear();
        if (!DlgUtil.TryDate(_from.Text, out var from) || !DlgUtil.TryDate(_to.Text, out var to) || to < from)
        { _error.Text = "Ngày không hợp lệ (dd.mm.yyyy, đến ngày ≥ từ ngày)."; return false; }
        _error.Text = "";
        int no = 0;
        foreach (var d in _drifts)
        {
            var p = DriftMath.Period(d, from, to);
            if (p.FaceCount == 0 && _all.IsChecked != true) continue;
            _rows.Add(new Row(++no, d.Name, d.Seam, d.Level, p.StartChainage, p.Meters, p.Vi, p.EndChainage,
                p.LastDate is { } l ? DriftMath.Date(l) : ""));
        }
        return true;
    }

    private void Done(ReportOutput output)
    {
        if (!Fill()) return;
        if (_rows.Count == 0) { _error.Text = "Không có lò nào có gương đo trong kỳ."; return; }
        _result = new Result(_title.Text.Trim(), _rows.ToList(), output);
        DialogResult = true;
    }
}
