/*
 * Shows a modal dialog that collects contour-map options (seam, quantity, interval, labels,
 * smoothing, boundary, faults) and returns them as an IsoMapStyle. The constructor fills the
 * controls from the previous style; changing the seam or the quantity calls the injected count
 * function again to show how many boreholes can be used and which were skipped. Ok validates the
 * text fields and builds the result; Show opens the window through AutoCAD and returns that
 * result, which stays null if the dialog is closed without a successful Ok.
 */
using System.Windows;
using System.Windows.Controls;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using static DraneVik.Plugin.Features.Geology.Reserve.Logic.IsoMap;

namespace DraneVik.Plugin.Features.Geology.Reserve.UI;

/// <summary>Hộp thoại bình đồ đẳng trị — đẳng vách / trụ / chiều dày / tro (§8.8).</summary>
public sealed class IsoMapDialog : Window
{
    /// <summary>
    /// The order of this array is the order of the combo items; SelectedIndex is mapped back to a
    /// kind through it.
    /// </summary>
    static readonly IsoKind[] Kinds = { IsoKind.Floor, IsoKind.Roof, IsoKind.Thickness, IsoKind.Ash };
    static CheckBox Box(string text) => new() { Content = text, Margin = new Thickness(0, 4, 0, 4) };

    readonly ComboBox _seam = new(), _kind = new();
    readonly TextBox _interval = new(), _major = new(), _h = new(), _maxEdge = new();
    readonly CheckBox _labelMinor = Box("Ghi nhãn cả đường con (bỏ tick: chỉ đường cái)"),
        _smooth = Box("Làm trơn đường (SPLINE qua các điểm, như phòng vẽ)"),
        _values = Box("Ghi giá trị tại lỗ khoan"),
        _dips = Box("Ghi góc dốc đo trên lõi khoan tại lỗ khoan (đẳng vách / đẳng trụ)"),
        _boundary = Box("Chọn polyline kín làm ranh giới (không chọn: bao lồi các lỗ khoan)"),
        _faults = Box("Chọn thêm đường đứt gãy (đứt gãy của dự án — ZALDELIA_DC_DUTGAY — đã dùng sẵn; không nội suy qua đứt gãy)");
    readonly TextBlock _info = DialogKit.Hint("");
    readonly TextBlock _error = DlgUtil.Error();
    IsoMapStyle _result = null!;
    /// <summary>
    /// Supplied by the caller: for a seam and kind it returns the number of usable boreholes and
    /// notes on the ones left out.
    /// </summary>
    readonly Func<string, IsoKind, (int count, List<string> notes)> _count;

    IsoMapDialog(IsoMapStyle s, IReadOnlyList<string> seams,
        Func<string, IsoKind, (int count, List<string> notes)> count, string project)
    {
        DialogKit.ApplyTheme(this, "Bình đồ đẳng trị", 600);
        _count = count;
        _seam.ItemsSource = seams;
        // The saved seam is matched case-insensitively, otherwise the first seam is used; with an
        // empty list nothing is selected.
        _seam.SelectedItem = seams.FirstOrDefault(x => string.Equals(x, s.Seam, StringComparison.OrdinalIgnoreCase))
            ?? seams.FirstOrDefault();
        _kind.ItemsSource = Kinds.Select(k => "Bình đồ " + KindName(k)).ToList();
        // A kind missing from Kinds gives IndexOf −1, which Max turns into 0, so Floor is
        // preselected.
        _kind.SelectedIndex = Math.Max(0, Array.IndexOf(Kinds, s.Kind));
        _interval.Text = DialogKit.F(s.Interval, 2);
        _major.Text = s.MajorEvery.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _h.Text = DialogKit.F(s.TextHeight, 2);
        // A non-positive MaxEdge is shown as "0", meaning no edge triangles are removed.
        _maxEdge.Text = s.MaxEdge > 0 ? DialogKit.F(s.MaxEdge, 1) : "0";
        _labelMinor.IsChecked = s.LabelMinor;
        _smooth.IsChecked = s.Smooth;
        _values.IsChecked = s.ShowValues;
        _dips.IsChecked = s.ShowDips;
        _boundary.IsChecked = s.PickBoundary;
        _faults.IsChecked = s.PickFaults;

        // Đổi đại lượng → bước mặc định theo đại lượng.
        _kind.SelectionChanged += (_, _) =>
        {
            // Picking another quantity overwrites the interval the user typed with that quantity's
            // default.
            _interval.Text = DialogKit.F(DefaultInterval(Kind), 2);
            Refresh();
        };
        _seam.SelectionChanged += (_, _) => Refresh();

        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(DialogKit.Hint("Dự án " + project + ". Mỗi lỗ khoan gặp vỉa một điểm: đẳng vách tại điểm gặp vách, đẳng trụ tại điểm gặp trụ "
            + "(theo quỹ đạo lỗ cong), chiều dày / độ tro tại giữa vỉa (số ở hộp thoại Chiều dày – độ tro). "
            + "Nội suy tuyến tính trên lưới tam giác — đường chỉ là bản nháp, người làm địa chất chỉnh tay theo hiểu biết vỉa."));
        panel.Children.Add(DialogKit.Form(230,
            ("Vỉa", _seam), ("Đại lượng", _kind),
            ("Khoảng đều", _interval), ("Đường cái mỗi … đường", _major), ("Cao chữ nhãn (m bản vẽ)", _h),
            ("Bỏ tam giác mép có cạnh > (m, 0 = không)", _maxEdge)));
        panel.Children.Add(_info);
        foreach (var c in new[] { _labelMinor, _smooth, _values, _dips, _boundary, _faults }) panel.Children.Add(c);
        panel.Children.Add(DialogKit.Hint("Vẽ lại cùng vỉa + đại lượng thì thay đúng bộ đường cũ; đường anh tự vẽ trên layer khác giữ nguyên."));
        panel.Children.Add(_error);
        var (ok, _, buttons) = DlgUtil.Buttons("Vẽ");
        ok.Click += (_, _) => Ok();
        panel.Children.Add(buttons);
        Content = panel;
        // The first Refresh fills the info line before the window is shown.
        Refresh();
    }

    /// <summary>
    /// Falls back to the first kind while nothing is selected (SelectedIndex −1).
    /// </summary>
    IsoKind Kind => Kinds[Math.Max(0, _kind.SelectedIndex)];

    void Refresh()
    {
        // Runs when the project has no seams, so the count function is never called without a seam
        // name.
        if (_seam.SelectedItem is not string name) { _info.Text = "Dự án chưa có vỉa nào."; return; }
        var (n, notes) = _count(name, Kind);
        // With 6 notes the line reads "bỏ 6:" followed by the first 4 and "…"; fewer than 3
        // boreholes adds a warning, since triangulation needs at least 3 points.
        _info.Text = $"{n} lỗ khoan có số liệu vỉa {name}"
            + (notes.Count > 0 ? $" · bỏ {notes.Count}: {string.Join("; ", notes.Take(4))}{(notes.Count > 4 ? "…" : "")}" : "")
            + (n < 3 ? " — cần ít nhất 3 lỗ khoan." : "");
    }

    void Ok()
    {
        if (_seam.SelectedItem is not string name) { _error.Text = "Chọn vỉa."; return; }
        // The interval and text height must be positive, the edge limit zero or more, and the
        // major step a whole number of at least 1, so "2.5" is rejected.
        if (!DialogKit.Num(_interval, out var iv) || iv <= 0 || !int.TryParse(_major.Text.Trim(), out var major) || major < 1
            || !DialogKit.Num(_h, out var h) || h <= 0 || !DialogKit.Num(_maxEdge, out var me) || me < 0)
        { _error.Text = "Khoảng đều, cao chữ > 0; đường cái là số nguyên ≥ 1; cạnh tối đa ≥ 0."; return; }
        _result = new IsoMapStyle
        {
            Seam = name, Kind = Kind, Interval = iv, MajorEvery = major, TextHeight = h, MaxEdge = me,
            LabelMinor = _labelMinor.IsChecked == true, Smooth = _smooth.IsChecked == true,
            ShowValues = _values.IsChecked == true, ShowDips = _dips.IsChecked == true,
            PickBoundary = _boundary.IsChecked == true, PickFaults = _faults.IsChecked == true
        };
        // Setting DialogResult closes the modal window after _result has been filled.
        DialogResult = true;
    }

    public static IsoMapStyle Show(IsoMapStyle s, IReadOnlyList<string> seams,
        Func<string, IsoKind, (int count, List<string> notes)> count, string project)
    {
        var d = new IsoMapDialog(s, seams, count, project);
        AcadApp.ShowModalWindow(d);
        // Returns null when the window was closed without a successful Ok.
        return d._result;
    }
}
