/*
 * A modal WPF dialog collects a tunnel's start point, initial bearing, height and a slope-distance
 * flag, plus an editable grid of stake rows, and passes them to ProfileTable.Build to produce
 * profile points. The static Show method builds the window, runs it modally through AutoCAD and
 * returns the stored result. That result stays null unless Accept succeeds. Accept checks the
 * fields in a fixed order and stops at the first failure, writing a message to the error text. It
 * stores the result only when Build logs nothing and at least two floor points exist.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>
/// Static profile dialog: start fields + a spreadsheet of
/// stakes (Excel paste). Grade 12‰ / 1.5% / degrees; blanks inherit the row above.
/// </summary>
public sealed class ProfileTableDialog : Window
{
    private readonly TextBox _title = new();
    private readonly TextBox _start = new() { Text = "0" };
    private readonly TextBox _e = new(), _n = new(), _z = new();
    private readonly TextBox _az = new() { Text = "0" };
    private readonly TextBox _h = new() { Text = "0" };
    private readonly CheckBox _slope = new()
    {
        Content = "Khoảng cách trong bảng là khoảng cách NGHIÊNG (đo theo nền lò)",
        Margin = new Thickness(0, 6, 0, 0)
    };
    private readonly ObservableCollection<ProfileTableRow> _rows = new();
    private readonly TextBlock _error = DlgUtil.Error();
    /// <summary>
    /// Null until Accept passes every check, so closing or cancelling the window makes Show return
    /// null.
    /// </summary>
    private (string Title, ProfileTableStart Start, List<ProfilePoint> Points)? _result;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The optional e, n and z prefill the coordinate boxes in invariant culture with at most three
    /// decimals, so 1234.56789 shows as 1234.568.
    /// </summary>
    private ProfileTableDialog(double? e, double? n, double? z)
    {
        DialogKit.ApplyTheme(this, "Trắc dọc lò từ bảng cọc", 860);
        if (e != null) _e.Text = e.Value.ToString("0.###", Inv);
        if (n != null) _n.Text = n.Value.ToString("0.###", Inv);
        if (z != null) _z.Text = z.Value.ToString("0.###", Inv);

        var (ok, cancel, buttons) = DlgUtil.Buttons("Tạo trắc dọc");
        ok.Click += (_, _) => Accept();

        var root = new DockPanel { Margin = new Thickness(16) };
        var top = new StackPanel();
        top.Children.Add(DialogKit.Section("ĐIỂM ĐẦU TUYẾN"));
        top.Children.Add(DialogKit.Form(230,
            ("Tên đường lò (tiêu đề)", _title),
            ("Tên cọc đầu", _start),
            ("X (Đông) điểm đầu", _e), ("Y (Bắc) điểm đầu", _n),
            ("Cao độ nền điểm đầu (m)", _z),
            ("Phương vị đầu (độ, vd 45.30.00)", _az),
            ("Chiều cao lò (m, 0 = không vẽ nóc)", _h)));
        top.Children.Add(_slope);
        top.Children.Add(DialogKit.Section("BẢNG CỌC"));
        top.Children.Add(DialogKit.Hint(
            "Mỗi dòng một cọc, khoảng cách tính từ cọc trước. Độ dốc: 12‰, 1.5%, hoặc độ (3.5; 3.30.00); âm = đi xuống. " +
            "Ô cao độ nền có số thì dùng số đó (bỏ qua độ dốc). Ô phương vị / chiều cao trống = giữ như đoạn trước. " +
            "Dán từ Excel: chọn ô đầu rồi Ctrl+V."));
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        var bottom = new StackPanel();
        bottom.Children.Add(_error);
        bottom.Children.Add(buttons);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        // The grid binds directly to _rows, so typed and pasted rows reach Accept through
        // _rows.ToList().
        var grid = GridKit.Table(_rows, false,
            ("TÊN CỌC", nameof(ProfileTableRow.Name), 90),
            ("KHOẢNG CÁCH (m)", nameof(ProfileTableRow.Distance), 120),
            ("ĐỘ DỐC", nameof(ProfileTableRow.Grade), 100),
            ("CAO ĐỘ NỀN (m)", nameof(ProfileTableRow.Floor), 120),
            ("PHƯƠNG VỊ", nameof(ProfileTableRow.Azimuth), 110),
            ("CHIỀU CAO LÒ (m)", nameof(ProfileTableRow.Height), 0));
        grid.MinHeight = 260;
        root.Children.Add(grid);

        Content = root;
        Height = 760;
        Loaded += (_, _) => _title.Focus();
    }

    public static (string Title, ProfileTableStart Start, List<ProfilePoint> Points)? Show(
        double? e, double? n, double? z)
    {
        var dlg = new ProfileTableDialog(e, n, z);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._result;
    }

    private void Accept()
    {
        // Each check returns on failure, so only the first bad field is reported and nothing is
        // built.
        if (!DialogKit.Num(_e, out var e) || !DialogKit.Num(_n, out var n) || !DialogKit.Num(_z, out var z))
        { _error.Text = "Nhập toạ độ X, Y và cao độ nền điểm đầu (số)."; return; }
        if (!Angle.TryParse(_az.Text, out var az))
        { _error.Text = "Phương vị đầu không đọc được (vd 45.30.00 hoặc 45.5)."; return; }
        // A height of 0 is accepted and negative heights are rejected.
        if (!DialogKit.Num(_h, out var h) || h < 0)
        { _error.Text = "Chiều cao lò phải là số ≥ 0."; return; }

        var start = new ProfileTableStart(_start.Text.Trim(), e, n, z, az, h,
            _slope.IsChecked == true);
        var log = new List<string>();
        // Build reports problems by appending to log, not through its return value. Any log entry
        // blocks acceptance even if points were returned.
        var points = ProfileTable.Build(start, _rows.ToList(), log);
        if (log.Count > 0)
        {
            // Shows at most six messages. With 9 messages, the text ends with a note counting the
            // remaining 3.
            _error.Text = string.Join("\n", log.Take(6)) +
                (log.Count > 6 ? $"\n… và {log.Count - 6} lỗi khác." : "");
            return;
        }
        // Only Floor-role points are counted, since other roles may be present. The message
        // implies the start point supplies one floor point, so at least one stake is needed.
        if (points.Count(p => p.Role == PointRole.Floor) < 2)
        { _error.Text = "Cần ít nhất 1 cọc ngoài điểm đầu."; return; }

        _result = (_title.Text.Trim(), start, points);
        // Setting DialogResult closes the modal window, and control returns to Show, which reads
        // _result.
        DialogResult = true;
    }
}
