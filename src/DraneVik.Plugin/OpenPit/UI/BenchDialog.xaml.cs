/*
 * Collects open-pit bench parameters from a modal dialog, shows a live overall-slope preview and
 * writes the accepted values back into the caller's BenchRequest. The constructor fills the form
 * from the request and makes a working copy, _more, that the extended shaping dialog edits in
 * place. When _more has groups, the four single-value boxes are disabled and both the preview and
 * the result come from the groups. Ok_Click checks the input in stages, rebuilds the request's
 * BenchParams from the form plus _more, and only then sets _ok, which Show returns.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Tham số tạo đường bờ tầng khai thác.</summary>
public sealed class BenchRequest
{
    /// <summary>
    /// Works both ways: the constructor reads these members to fill the form, and Ok_Click writes
    /// the accepted values into the same instance.
    /// </summary>
    public BenchParams Params { get; set; } = new();
    /// <summary>
    /// An empty string means no terrain surface; it matches the blank first combo entry and makes
    /// StopAtTerrain false.
    /// </summary>
    public string Terrain { get; set; } = "";
    public string Period { get; set; } = "TK";
    public bool Taluy { get; set; } = true;
    public double TaluyStep { get; set; } = 5;
    public bool MakeSurface { get; set; } = true;
}

public partial class BenchDialog : Window
{
    /// <summary>
    /// The caller's object, read on open and overwritten on OK.
    /// </summary>
    private readonly BenchRequest _req;
    /// <summary>
    /// Becomes true only after every check in Ok_Click passes, so closing or cancelling makes Show
    /// return false.
    /// </summary>
    private bool _ok;

    /// <summary>Cấu hình Bảng 11.1/11.2 (mở rộng), sửa qua &quot;Định hình bờ...&quot;.</summary>
    private readonly BenchParams _more;

    private BenchDialog(BenchRequest req, IReadOnlyList<string> surfaces)
    {
        InitializeComponent();
        ReferenceWindow.Attach(this, "lt.thietke");
        _req = req;

        BenchParams c = req.Params;
        BottomBox.Text = F(c.BottomZ);
        HeightBox.Text = F(c.Height);
        AngleBox.Text = F(c.FaceAngle);
        BermBox.Text = F(c.Berm);
        CountBox.Text = c.MaxBenches.ToString(CultureInfo.InvariantCulture);
        // A blank entry is added first so that "no terrain" can be chosen. A saved terrain name
        // that is missing from the current surfaces falls back to it.
        TerrainBox.ItemsSource = new[] { "" }.Concat(surfaces).ToList();
        TerrainBox.SelectedItem = surfaces.Contains(req.Terrain) ? req.Terrain : "";
        PeriodBox.Text = req.Period;
        TaluyBox.IsChecked = req.Taluy;
        TaluyStepBox.Text = F(req.TaluyStep);
        SurfaceBox.IsChecked = req.MakeSurface;

        // Groups are cloned so that edits in the extended dialog never reach req.Params before OK.
        // BottomZ and Direction are not copied because their boxes hold them.
        _more = new BenchParams
        {
            Height = c.Height, FaceAngle = c.FaceAngle, Berm = c.Berm, MaxBenches = c.MaxBenches,
            Groups = c.Groups.Select(g => g.Clone()).ToList(),
            BundSide = c.BundSide, BundWidth = c.BundWidth, BundHeight = c.BundHeight, BundSlope = c.BundSlope,
            DitchSide = c.DitchSide, DitchWidth = c.DitchWidth, DitchDepth = c.DitchDepth, DitchSlope = c.DitchSlope,
            StepHeight = c.StepHeight, StepWidth = c.StepWidth, StepSlope = c.StepSlope,
        };
        // Index 1 means downward and 0 upward; Direction_Changed and Ok_Click use the same
        // mapping.
        DirectionBox.SelectedIndex = c.Direction == BenchDirection.Down ? 1 : 0;
        ShowMore();

        // The handlers are attached after the boxes are filled and _more exists, so filling the
        // boxes fires no preview.
        foreach (TextBox t in new[] { HeightBox, AngleBox, BermBox, CountBox })
        {
            t.TextChanged += (_, _) => UpdateOverall();
        }
        UpdateOverall();
    }

    public static bool Show(BenchRequest req, IReadOnlyList<string> surfaces)
    {
        var dlg = new BenchDialog(req, surfaces);
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return dlg._ok;
    }

    private void Direction_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Returns early if the label field is not set yet when the handler runs.
        if (BottomLabel is null) return;
        BottomLabel.Text = DirectionBox.SelectedIndex == 1
            ? "Cao độ mép tầng trên cùng (m)"
            : "Cao độ đáy (chân tầng 1, m)";
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        // Lấy giá trị tạm trên form
        if (Num(HeightBox.Text, out double h)) _more.Height = h;
        if (Num(AngleBox.Text, out double al)) _more.FaceAngle = al;
        if (Num(BermBox.Text, out double bm)) _more.Berm = bm;
        if (int.TryParse(CountBox.Text, out int n)) _more.MaxBenches = n;

        // _more is edited in place; a true result refreshes the summary, the enabled boxes and the
        // preview.
        if (BenchMoreDialog.Show(_more))
        {
            ShowMore();
        }
    }

    private void ShowMore()
    {
        MoreText.Text = BenchMoreDialog.Summary(_more);
        bool inGroups = _more.Groups.Count > 0;
        // Khi có nhóm, các ô đơn nhất không dùng nữa.
        foreach (TextBox t in new[] { HeightBox, AngleBox, BermBox, CountBox })
        {
            // Disabled boxes keep their text; Ok_Click uses the original request values if that
            // text does not parse.
            t.IsEnabled = !inGroups;
        }
        UpdateOverall();
    }

    private void UpdateOverall()
    {
        // In group mode the single boxes are ignored and the preview uses only the groups and step
        // settings.
        if (_more is { Groups.Count: > 0 })
        {
            try
            {
                // Shares _more.Groups instead of cloning it.
                var preview = new BenchParams
                {
                    Groups = _more.Groups, StepHeight = _more.StepHeight,
                    StepWidth = _more.StepWidth, StepSlope = _more.StepSlope,
                };
                var lines = BenchDesign.Sequence(preview);
                // Total height is Count × Height summed over the groups, e.g. 2×10 m plus 3×15 m
                // gives 65 m.
                double total = preview.EffectiveGroups().Sum(g => g.Count * g.Height);
                OverallText.Text =
                    $"Góc dốc bờ tổng {preview.TotalBenches} tầng ({_more.Groups.Count} nhóm): " +
                    $"{BenchDesign.OverallAngle(lines, preview.TotalBenches):0.#}° · chiều cao {total:0.#} m";
            }
            catch (System.ArgumentException ex)
            {
                // Any ArgumentException raised while building the preview is shown in place of the
                // preview.
                OverallText.Text = ex.Message;
            }
            return;
        }
        // Incomplete or out-of-range input clears the preview; berm is not range-checked here,
        // unlike in Ok_Click.
        if (!Num(HeightBox.Text, out double h) || !Num(AngleBox.Text, out double a) ||
            !Num(BermBox.Text, out double b) || !int.TryParse(CountBox.Text, out int n) ||
            h <= 0 || a <= 0 || a >= 90 || n <= 0)
        {
            OverallText.Text = "";
            return;
        }
        var p = new BenchParams { Height = h, FaceAngle = a, Berm = b };
        double overall = BenchDesign.OverallAngle(p, n);
        // Horizontal set-back is n faces of h/tan α plus n−1 berms: n=3, h=10, α=60°, b=5 gives
        // 30/1.732 + 10 ≈ 27.3 m.
        double horiz = n * h / System.Math.Tan(a * System.Math.PI / 180.0) + (n - 1) * b;
        OverallText.Text = $"Góc dốc bờ tổng {n} tầng: {overall:0.#}° · chiều cao {n * h:0.#} m · lùi ngang {horiz:0.#} m";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Limits: H > 0, 0 < α < 90, berm ≥ 0, count from 1 to 60.
        if (!Num(BottomBox.Text, out double bot) || !Num(HeightBox.Text, out double hgt) || hgt <= 0 ||
            !Num(AngleBox.Text, out double angle) || angle <= 0 || angle >= 90 ||
            !Num(BermBox.Text, out double berm) || berm < 0 ||
            !int.TryParse(CountBox.Text, out int count) || count < 1 || count > 60)
        {
            // In group mode, invalid single boxes fall back to the original values, but the bottom
            // elevation must still parse.
            if (_more.Groups.Count == 0 || !Num(BottomBox.Text, out bot))
            {
                ErrorText.Text = "Kiểm tra thông số: H > 0, 0 < α < 90°, bề rộng ≥ 0, số tầng 1…60.";
                return;
            }
            // Có nhóm: các ô đơn không dùng — lấy giá trị ban đầu
            hgt = _req.Params.Height; angle = _req.Params.FaceAngle;
            berm = _req.Params.Berm; count = _req.Params.MaxBenches;
        }
        // The period is upper-cased before the check and stored that way, so "tk" becomes "TK".
        string period = PeriodBox.Text.Trim().ToUpperInvariant();
        if (!LayerStandard.IsPeriod(period))
        {
            ErrorText.Text = "Kỳ không hợp lệ (vd TK, 2027, 2026Q4).";
            return;
        }
        // Stays 5 when taluy is unchecked.
        double taluyStep = 5;
        if (TaluyBox.IsChecked == true)
        {
            if (!Num(TaluyStepBox.Text, out taluyStep) || taluyStep <= 0) { ErrorText.Text = "Bước taluy phải > 0."; return; }
        }

        // StopAtTerrain is true only when a non-blank surface is chosen. Groups are cloned again
        // so that the request and _more do not share lists.
        var p = new BenchParams
        {
            // các thông số đã ghi trên dialog
            BottomZ = bot, Height = hgt, FaceAngle = angle, Berm = berm,
            MaxBenches = count, StopAtTerrain = ((TerrainBox.SelectedItem as string) ?? "").Length > 0,
            Direction = DirectionBox.SelectedIndex == 1 ? BenchDirection.Down : BenchDirection.Up,
            // các cấu hình ở hộp thoại mở rộng (Bảng 11.2)
            Groups = _more.Groups.Select(g => g.Clone()).ToList(),
            BundSide = _more.BundSide, BundWidth = _more.BundWidth, BundHeight = _more.BundHeight, BundSlope = _more.BundSlope,
            DitchSide = _more.DitchSide, DitchWidth = _more.DitchWidth, DitchDepth = _more.DitchDepth, DitchSlope = _more.DitchSlope,
            StepHeight = _more.StepHeight, StepWidth = _more.StepWidth, StepSlope = _more.StepSlope,
        };
        // Returns a message on failure or null on success.
        string? err = BenchDesign.Validate(p);
        if (err is not null)
        {
            ErrorText.Text = err;
            return;
        }

        _req.Params = p;
        _req.Terrain = TerrainBox.SelectedItem as string ?? "";
        _req.Period = period;
        _req.Taluy = TaluyBox.IsChecked == true;
        _req.TaluyStep = taluyStep;
        _req.MakeSurface = SurfaceBox.IsChecked == true;
        _ok = true;
        // _ok is set before the window closes so that Show reports success.
        DialogResult = true;
    }

    /// <summary>
    /// Invariant culture, up to three decimals: 12.5 gives "12.5", 10 gives "10", 0.12345 gives
    /// "0.123".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    private static bool Num(string? s, out double v) => Core.Numbers.TryParse(s, out v);
}
