/*
 * Lets the user add or edit one control point in a modal window. The constructor fills the XAML
 * controls from the given point, Ok_Click checks the entries and stores a Result, and the static
 * Show opens the window and hands that Result back. The Result stays null unless Ok_Click passes
 * every check, so closing the window any other way returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Hộp sửa/thêm một mốc: số hiệu, N/E/cao độ đúng 3 số lẻ, loại, hạng, ghi chú.</summary>
public partial class PointEditDialog : Window
{
    /// <summary>
    /// Names of the other points, compared case-insensitively against the typed name so that no two
    /// points end up with the same name.
    /// </summary>
    private readonly IReadOnlyList<string> _otherNames;
    private Result? _result;

    /// <param name="isNew">true = thêm mốc; false = sửa một mốc có sẵn (chặn lưu tên trùng với mốc khác).</param>
    private PointEditDialog(Logic.ControlPoint p, IReadOnlyList<string> otherNames, bool isNew)
    {
        InitializeComponent();
        _otherNames = otherNames;
        TitleText.Text = isNew ? "THÊM MỐC" : "SỬA MỐC";
        NameBox.Text = p.Name;
        // A zero coordinate is shown as an empty box rather than 0.000, while the elevation box is
        // blank only when H is null.
        NBox.Text = p.N == 0 ? "" : F(p.N);
        EBox.Text = p.E == 0 ? "" : F(p.E);
        HBox.Text = p.H is { } h ? F(h) : "";
        KindBox.ItemsSource = Logic.PointKinds.All;
        KindBox.SelectedItem = Logic.PointKinds.Normalize(p.Kind);
        GradeBox.ItemsSource = Logic.ControlMarks.GradeNames;        // hạng có gợi ý, vẫn tự gõ được
        GradeBox.Text = p.Grade;
        NoteBox.Text = p.Note;
        // Focuses the name box when it is empty, otherwise the northing box.
        Loaded += (_, _) => (NameBox.Text.Length == 0 ? NameBox : NBox).Focus();
    }

    /// <summary>Hiện hộp; trả về mốc đã sửa + có vẽ vào bản vẽ không, null nếu huỷ.</summary>
    public static Result? Show(Logic.ControlPoint p, IReadOnlyList<string> otherNames, bool isNew)
    {
        var dlg = new PointEditDialog(p, otherNames, isNew);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._result;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { ErrorText.Text = "Nhập tên mốc."; return; }
        // For example, with "M1" in the list, typing "m1" is rejected.
        if (_otherNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        { ErrorText.Text = $"Đã có mốc tên {name}."; return; }
        if (!CoordSystemDialog.Num(NBox.Text, out var n) || !CoordSystemDialog.Num(EBox.Text, out var east))
        { ErrorText.Text = "Nhập X (Bắc) và Y (Đông) dạng số, vd 2322900.123."; return; }
        double? h = null;
        if (HBox.Text.Trim().Length > 0)
        {
            // Trailing apostrophes are stripped before parsing, and an empty elevation box leaves
            // H null instead of failing.
            if (!CoordSystemDialog.Num(HBox.Text.TrimEnd('\''), out var hv)) { ErrorText.Text = "Cao độ không hợp lệ."; return; }
            h = hv;
        }

        var p = new Logic.ControlPoint
        {
            Name = name, N = n, E = east, H = h,
            Kind = KindBox.SelectedItem as string ?? "Đường chuyền",
            Grade = GradeBox.Text.Trim(), Note = NoteBox.Text.Trim(),
        };
        _result = new Result(p, DrawCheck.IsChecked == true);
        DialogResult = true;
    }

    /// <summary>Tọa độ hiển thị đúng 3 chữ số lẻ.</summary>
    private static string F(double v) => v.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Kết quả: mốc đã nhập + có vẽ vào bản vẽ không.</summary>
    public sealed record Result(Logic.ControlPoint Point, bool Draw);
}
