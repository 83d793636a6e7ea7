/*
 * Shows a modal WPF window that edits the extra bench settings of a caller-owned BenchParams.
 * Bench groups are edited as text rows in a grid, and bund, ditch and step values sit in separate
 * boxes. OK parses every field and builds a trial BenchParams for BenchDesign.Validate. Only if
 * that passes are the values copied back into the caller's object, so a cancelled or rejected
 * dialog leaves it untouched. Summary turns the same settings into a one-line description.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>
/// Hộp thoại phụ "Thiết kế tầng — thêm": nhóm tầng, gờ chắn trên mặt tầng, rãnh
/// cơ thoát nước trên mặt tầng và giật cơ (cơ phụ sát chân tầng trên), mang sang hộp thoại
/// chính ở <see cref="BenchParams"/>.
/// </summary>
public sealed class BenchMoreDialog : Window
{
    /// <summary>
    /// Invariant culture writes '.' as the decimal point whatever the Windows locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly DataGrid _grid;
    private readonly TextBlock _status;
    /// <summary>
    /// The caller's object. Ok writes into it only after validation passes, and the caller reads
    /// the results from it.
    /// </summary>
    private readonly BenchParams _src;
    /// <summary>
    /// Set only on a successful OK. Show reads it after the modal window closes.
    /// </summary>
    private bool _ok;

    /// <summary>
    /// Rows hold raw strings, so Ok can report which row is not a number instead of the grid's
    /// binding rejecting the input.
    /// </summary>
    private readonly ObservableCollection<GroupRow> _groups = new();
    private readonly ComboBox _bundSide = Side();
    private readonly ComboBox _ditchSide = Side();
    private readonly TextBox _bw = Box(), _bh = Box(), _bm = Box();
    private readonly TextBox _dw = Box(), _dd = Box(), _dm = Box();
    private readonly TextBox _sh = Box(), _sw = Box(), _ss = Box();

    private static TextBox Box() => new() { Width = 90, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };

    private static ComboBox Side()
    {
        var c = new ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Each item's Tag carries its BermSide, and both Pick and Of depend on that.
        foreach (var (label, side) in new[]
        {
            ("Không", BermSide.None),
            ("Trái — phía mép tầng (giáp moong)", BermSide.Left),
            ("Phải — phía chân tầng trên", BermSide.Right),
            ("Cả hai bên", BermSide.Both),
        })
            c.Items.Add(new ComboBoxItem { Content = label, Tag = side });
        return c;
    }

    /// <summary>
    /// First throws if v is not one of the four listed sides.
    /// </summary>
    private static void Pick(ComboBox c, BermSide v)
        => c.SelectedItem = c.Items.Cast<ComboBoxItem>().First(i => (BermSide)i.Tag == v);

    /// <summary>
    /// With no selection, or a Tag that is not a BermSide, the result is None.
    /// </summary>
    private static BermSide Of(ComboBox c)
        => (c.SelectedItem as ComboBoxItem)?.Tag is BermSide s ? s : BermSide.None;

    private BenchMoreDialog(BenchParams p)
    {
        DialogKit.ApplyTheme(this, "Thiết kế tầng — nhóm tầng, gờ chắn, rãnh cơ, giật cơ", 720);
        _src = p;
        // Writes up to three decimals and drops trailing zeros, for example 12.5 gives "12.5" and
        // 15.0 gives "15".
        static string F(double v) => v.ToString("0.###", Inv);
        foreach (var g in p.Groups)
            _groups.Add(new GroupRow { Count = g.Count.ToString(Inv), Height = F(g.Height), Angle = F(g.FaceAngle), Berm = F(g.Berm) });

        // The second element of each column tuple must match a GroupRow property name for the cell
        // to bind.
        _grid = GridKit.Table(_groups, false,
            ("SỐ TẦNG", "Count", 90), ("CAO TẦNG H (m)", "Height", 130),
            ("GÓC DỐC SƯỜN α (°)", "Angle", 150), ("RỘNG MẶT TẦNG (m)", "Berm", 0));
        _grid.Height = 150;

        Pick(_bundSide, p.BundSide);
        Pick(_ditchSide, p.DitchSide);
        _bw.Text = F(p.BundWidth); _bh.Text = F(p.BundHeight); _bm.Text = F(p.BundSlope);
        _dw.Text = F(p.DitchWidth); _dd.Text = F(p.DitchDepth); _dm.Text = F(p.DitchSlope);
        _sh.Text = F(p.StepHeight); _sw.Text = F(p.StepWidth); _ss.Text = F(p.StepSlope);

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(DialogKit.Section("NHÓM TẦNG (trống = một nhóm theo thông số ở hộp thoại chính)"));
        root.Children.Add(_grid);
        root.Children.Add(DialogKit.Hint("Nhóm 1 là nhóm đầu theo hướng vẽ (vẽ lên: nhóm dưới cùng)."
            + " Rộng mặt tầng = bề rộng mặt tầng phía trên mỗi tầng của nhóm (vẽ xuống: phía dưới)."
            + " Thêm dòng ở dòng trống cuối bảng; xóa dòng: chọn rồi bấm Delete."));
        root.Children.Add(DialogKit.Section("GỜ CHẮN TRÊN MẶT TẦNG"));
        root.Children.Add(DialogKit.Form(250,
            ("Vị trí", _bundSide), ("Rộng đáy gờ (m)", _bw), ("Cao gờ (m)", _bh),
            ("Hệ số mái m (ngang / đứng)", _bm)));
        root.Children.Add(DialogKit.Section("RÃNH CƠ (RÃNH THOÁT NƯỚC TRÊN MẶT TẦNG)"));
        root.Children.Add(DialogKit.Form(250,
            ("Vị trí", _ditchSide), ("Rộng miệng rãnh (m)", _dw), ("Sâu rãnh (m)", _dd),
            ("Hệ số mái m (ngang / đứng)", _dm)));
        root.Children.Add(DialogKit.Hint("Trái = phía mép tầng dưới (giáp moong), phải = phía chân tầng"
            + " trên. Cùng một phía có cả gờ và rãnh thì rãnh nằm sát trong gờ. Mặt tầng hẹp hơn tổng"
            + " bề rộng gờ + rãnh thì bỏ qua và báo. Vẽ trên layer TK-GO_CHAN-<kỳ>, TK-RANH_CO-<kỳ>,"
            + " đưa vào bề mặt thiết kế."));
        root.Children.Add(DialogKit.Section("GIẬT CƠ (CƠ PHỤ TRÊN SƯỜN MỖI TẦNG)"));
        root.Children.Add(DialogKit.Form(250,
            ("Chiều cao giật cơ từ chân tầng (m; 0 = không)", _sh), ("Độ rộng cơ (m)", _sw),
            ("Độ dốc mặt cơ về phía sườn (%)", _ss)));
        root.Children.Add(DialogKit.Hint("Số mặc định là đề xuất ZALDELIA — nhập theo hộ chiếu / thiết kế"
            + " được duyệt; ZALDELIA không tự đặt quy chuẩn."));

        // The status text block returned here is where Ok reports every input and validation
        // error.
        var (foot, bar, status) = SurveyDialogKit.Foot(this, "lt.thietke");
        _status = status;
        bar.Children.Add(SurveyDialogKit.Primary("OK", Ok));
        // IsCancel closes the window on Esc or a click without touching _src, and _ok stays false.
        bar.Children.Add(new Button { Content = "Hủy", IsCancel = true, Padding = new Thickness(16, 6, 16, 6) });
        root.Children.Add(foot);
        Content = root;
    }

    private static bool N(string s, out double v) => Numbers.TryParse(s, out v);

    private void Ok()
    {
        // Commits a cell still being edited so the text just typed reaches its GroupRow before the
        // loop reads it.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        var groups = new List<BenchGroup>();
        int row = 0;
        foreach (var g in _groups)
        {
            row++;
            // A row counts as blank when both count and height are empty. Its angle and berm are
            // then ignored, even if they were filled.
            if (g.Count.Trim().Length == 0 && g.Height.Trim().Length == 0) continue; // dòng trống
            // The row number is the 1-based grid position, skipped blank rows included. A count
            // such as "2.5" fails int.TryParse and stops the whole OK.
            if (!int.TryParse(g.Count.Trim(), out int n) || !N(g.Height, out double h)
                || !N(g.Angle, out double a) || !N(g.Berm, out double b))
            { _status.Text = $"Nhóm {row}: nhập số (số tầng nguyên, H, α, rộng mặt tầng)."; return; }
            groups.Add(new BenchGroup { Count = n, Height = h, FaceAngle = a, Berm = b });
        }
        // d[i] lines up with nums[i]: bund 0–2, ditch 3–5, step 6–8.
        double[] d = new double[9];
        var nums = new[] { _bw, _bh, _bm, _dw, _dd, _dm, _sh, _sw, _ss };
        for (int i = 0; i < nums.Length; i++)
        {
            // Only a truly empty box becomes 0. Whitespace or other text goes to the parser and
            // can fail.
            if (!N(nums[i].Text.Length == 0 ? "0" : nums[i].Text, out d[i]))
            { _status.Text = "Kiểm tra các ô số (gờ chắn, rãnh cơ, giật cơ)."; return; }
        }
        // The trial copy takes the base height, angle, berm and bench limit from _src. Validation
        // then sees the full settings while _src stays unchanged on failure.
        var probe = new BenchParams
        {
            Height = _src.Height, FaceAngle = _src.FaceAngle, Berm = _src.Berm,
            MaxBenches = _src.MaxBenches, Groups = groups,
            BundSide = Of(_bundSide), BundWidth = d[0], BundHeight = d[1], BundSlope = d[2],
            DitchSide = Of(_ditchSide), DitchWidth = d[3], DitchDepth = d[4], DitchSlope = d[5],
            StepHeight = d[6], StepWidth = d[7], StepSlope = d[8],
        };
        string? err = BenchDesign.Validate(probe);
        if (err != null) { _status.Text = err; return; }

        // The group list is replaced as a whole. An empty list means no groups.
        _src.Groups = groups;
        _src.BundSide = Of(_bundSide); _src.BundWidth = d[0]; _src.BundHeight = d[1]; _src.BundSlope = d[2];
        _src.DitchSide = Of(_ditchSide); _src.DitchWidth = d[3]; _src.DitchDepth = d[4]; _src.DitchSlope = d[5];
        _src.StepHeight = d[6]; _src.StepWidth = d[7]; _src.StepSlope = d[8];
        _ok = true;
        // Setting DialogResult closes the modal window.
        DialogResult = true;
    }

    /// <summary>Dựng hộp thoại mà không mở.</summary>
    internal static Window Build(BenchParams p) => new BenchMoreDialog(p);

    /// <summary>Mở hộp thoại; trả true nếu bấm OK (tham số mang về nằm trong <paramref name="p"/>).</summary>
    public static bool Show(BenchParams p)
    {
        var dlg = new BenchMoreDialog(p);
        // Blocks until the window closes by OK, Cancel or the close button.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._ok;
    }

    /// <summary>Mô tả ngắn cho ô Tham số ở hộp thoại chính.</summary>
    public static string Summary(BenchParams p)
    {
        var parts = new List<string>();
        // With no groups, the summary has no group part at all.
        if (p.Groups.Count > 0)
            parts.Add($"{p.Groups.Count} nhóm, {p.TotalBenches} tầng: "
                + string.Join("; ", p.Groups.Select(g => FormattableString.Invariant($"{g.Count}×H{g.Height:0.##}/{g.FaceAngle:0.#}°/{g.Berm:0.##} m"))));
        if (p.BundSide != BermSide.None) parts.Add($"gờ chắn {SideName(p.BundSide)}");
        if (p.DitchSide != BermSide.None) parts.Add($"rãnh cơ {SideName(p.DitchSide)}");
        if (p.StepHeight > 0) parts.Add(FormattableString.Invariant($"giật cơ {p.StepHeight:0.##} m"));
        // Parts are joined with " · ". With no group and all three features off, a fixed "not
        // used" text is returned instead.
        return parts.Count > 0 ? string.Join(" · ", parts) : "Không dùng (một nhóm tầng, không gờ / rãnh / giật cơ).";
    }

    /// <summary>
    /// The default arm answers for Both. Callers reach this only after ruling out None.
    /// </summary>
    private static string SideName(BermSide s) => s switch
    {
        BermSide.Left => "trái",
        BermSide.Right => "phải",
        _ => "cả hai bên",
    };

    /// <summary>
    /// The defaults fill a row added from the grid's blank last line, so a new group starts as 1
    /// bench, H 15, 60°, berm 10.
    /// </summary>
    public sealed class GroupRow
    {
        public string Count { get; set; } = "1";
        public string Height { get; set; } = "15";
        public string Angle { get; set; } = "60";
        public string Berm { get; set; } = "10";
    }
}
