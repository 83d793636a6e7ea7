/*
 * Edits a section's planned profile as (distance, elevation) rows in a grid and returns the parsed
 * points. Rows hold their values as text, so bad input stays editable until Save validates every
 * row. Save then passes the points through SectionPlan.Normalize and requires at least two. The
 * clear button returns an empty list, while closing without saving returns null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Một hàng của bảng kế hoạch: khoảng cách và cao độ thi công ở vị trí đó.</summary>
public sealed class DesignRow
{
    /// <summary>
    /// A 1-based display number that Renumber rewrites after every add or remove.
    /// </summary>
    public int Index { get; set; }
    public string S { get; set; } = "";
    public string Z { get; set; } = "";
    /// <summary>
    /// Filled from the ground callback and left empty where the callback returns null.
    /// </summary>
    public string Ground { get; set; } = "";
}

/// <summary>Bảng kế hoạch thi công của một mặt cắt ZALDELIA_LT_THIETKE.</summary>
public partial class DesignEditDialog : Window
{
    private readonly ObservableCollection<DesignRow> _rows = new();
    private readonly Func<double, double?> _ground;
    private List<SZ>? _result;

    private DesignEditDialog(string title, IReadOnlyList<SZ> design, Func<double, double?> ground)
    {
        InitializeComponent();
        ReferenceWindow.Attach(this, "lt.kehoach");
        _ground = ground;
        TitleText.Text = title;
        foreach (var p in design) _rows.Add(Row(p.S, p.Z));
        Renumber();
        RowsGrid.ItemsSource = _rows;
    }

    /// <summary>Trả null khi đóng mà không lưu.</summary>
    public static List<SZ>? Show(string title, IReadOnlyList<SZ> design, Func<double, double?> ground)
    {
        var dialog = new DesignEditDialog(title, design, ground);
        Application.ShowModalWindow(dialog);
        return dialog._result;
    }

    /// <summary>
    /// Ground is read from the callback once, when the row is built.
    /// </summary>
    private DesignRow Row(double s, double z) => new()
    {
        S = F(s), Z = F(z), Ground = _ground(s) is double g ? F(g) : "",
    };

    private void Renumber()
    {
        for (var i = 0; i < _rows.Count; i++) _rows[i].Index = i + 1;
        // DesignRow raises no change notifications, so the grid must refresh to show the new Index
        // values.
        RowsGrid.Items.Refresh();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        RowsGrid.CommitEdit();
        RowsGrid.CommitEdit();
        double s = 0, z = 0;
        // The new row goes 10 m past the last row at the same elevation, so 25/312.5 gives
        // 35/312.5. With no rows, or an unparsable last row, it starts at 0/0.
        if (_rows.Count > 0 && Num(_rows[_rows.Count - 1].S, out var ls) && Num(_rows[_rows.Count - 1].Z, out var lz))
        {
            s = ls + 10;
            z = lz;
        }

        _rows.Add(Row(s, z));
        Renumber();
        RowsGrid.ScrollIntoView(_rows[_rows.Count - 1]);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        RowsGrid.CommitEdit();
        RowsGrid.CommitEdit();
        // The selection is copied first because removing rows changes SelectedItems during the
        // loop.
        foreach (var r in RowsGrid.SelectedItems.Cast<DesignRow>().ToList()) _rows.Remove(r);
        Renumber();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _result = new List<SZ>();
        DialogResult = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The first call commits the cell being edited and the second commits the row, so typed
        // text reaches DesignRow before it is parsed.
        RowsGrid.CommitEdit();
        RowsGrid.CommitEdit();
        var pts = new List<SZ>();
        foreach (var r in _rows)
        {
            if (!Num(r.S, out var s) || !Num(r.Z, out var z))
            {
                ErrorText.Text = $"Đỉnh {r.Index}: khoảng cách và cao độ phải là số.";
                return;
            }

            if (s < 0)
            {
                ErrorText.Text = $"Đỉnh {r.Index}: khoảng cách không được âm.";
                return;
            }

            pts.Add(new SZ(s, z));
        }

        // The two-point minimum is checked on the list Normalize returns, not on the raw rows.
        pts = SectionPlan.Normalize(pts);
        if (pts.Count < 2)
        {
            ErrorText.Text = "Cần ít nhất 2 đỉnh (hoặc bấm \"Bỏ kế hoạch của mặt cắt\").";
            return;
        }

        _result = pts;
        DialogResult = true;
    }

    /// <summary>
    /// Writes up to three decimals in invariant culture, so 12.3456 becomes "12.346".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static bool Num(string s, out double v) => Core.Numbers.TryParse(s, out v);
}
