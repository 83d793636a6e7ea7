/*
 * Shows a modal WPF dialog that edits a terrain surface definition, either a new one or an
 * existing one that is changed in place, and returns it with the draw-mesh and draw-contours
 * choices, or null on cancel. The constructor fills the controls from the definition. LoadLayers
 * builds the layer tick rows, and Reload rebuilds them when a boundary is picked or cleared
 * through the optional region host. Every tick change re-runs the mixed-survey-period warning. OK
 * validates the inputs in a fixed order, may ask whether to drop line-only layers that hold their
 * own measured points, and only then writes all values back into the definition.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using AutoCadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public partial class SurfaceDialog : Window
{
    /// <summary>
    /// The definition is the caller's object when editing, so OK writes straight into it; on cancel
    /// the only change it can carry is a picked or cleared BoundaryHandle.
    /// </summary>
    private readonly SurfaceDefinition _def;
    private readonly IReadOnlyCollection<string> _otherNames;
    private readonly bool _isNew;
    private readonly IEnumerable<string>? _usedPoints;
    private readonly Func<string, string, double>? _agree;
    private readonly SurfaceRegionHost? _region;
    /// <summary>
    /// Stays null until Ok_Click passes every check, so Show returns null on cancel or close.
    /// </summary>
    private SurfaceDialogResult? _result;
    /// <summary>
    /// Always item 0 of the base list, so index 0 means "no merge" and any index above 0 is a real
    /// surface name.
    /// </summary>
    private const string NoBase = "(không ghép — bề mặt thường)";
    /// <summary>
    /// A layer with at least this many measured points counts as its own survey period; the mix
    /// warning, LoadLayers and Ok_Click all use this threshold.
    /// </summary>
    private const int OtherPeriodPoints = 50;
    private List<LayerChoice> _layers = new();

    private SurfaceDialog(SurfaceDefinition? existing, IReadOnlyList<LayerDataSummary> layers,
        IReadOnlyCollection<string> otherNames, int mapScale, IEnumerable<string>? usedPoints,
        Func<string, string, double>? agree,
        SurfaceRegionHost? region)
    {
        InitializeComponent();
        DraneVik.Plugin.UI.ReferenceWindow.Attach(this, "lt.bemat");
        _otherNames = otherNames; _isNew = existing == null; _usedPoints = usedPoints;
        _agree = agree;
        _region = region;
        _def = existing ?? new SurfaceDefinition { Name = Suggest(otherNames) };

        LoadLayers(layers, existing);

        NameBox.Text = _def.Name;
        IntervalBox.Text = F(_def.ContourInterval);
        MajorBox.Text = _def.MajorEvery.ToString(CultureInfo.InvariantCulture);
        // Clamped to the three smoothing items, e.g. a stored 5 selects index 2 and -1 selects 0.
        SmoothBox.SelectedIndex = Math.Max(0, Math.Min(2, _def.ContourSmoothing));
        int si = Array.IndexOf(Scales, mapScale);
        // A scale missing from Scales, e.g. 2500, falls back to 1:1000 (index 1).
        ScaleBox.SelectedIndex = si >= 0 ? si : Array.IndexOf(Scales, 1000);
        TextHeightBox.Text = F(_def.TextHeight);
        MaxEdgeBox.Text = F(_def.MaxEdge);
        ZMinBox.Text = _def.ZMin.HasValue ? F(_def.ZMin.Value) : "";
        ZMaxBox.Text = _def.ZMax.HasValue ? F(_def.ZMax.Value) : "";
        CheckLinesBox.IsChecked = _def.CheckBreaklines;
        Lines2dBox.IsChecked = _def.Use2dLinesOnPointLayers;
        LineTolBox.Text = F(_def.BreaklineTolerance);

        var bases = new List<string> { NoBase };
        bases.AddRange(otherNames.OrderBy(n => n));
        ComposeBaseBox.ItemsSource = bases;
        // A stored base that is no longer among the other surfaces gives IndexOf -1, which clamps
        // to 0, the no-merge entry.
        ComposeBaseBox.SelectedIndex = Math.Max(0, bases.IndexOf(_def.ComposeBase.Trim()));
        ComposeModeBox.SelectedIndex = Math.Max(0, Math.Min(2, (int)_def.ComposeMode));
        // The merge mode only matters when a base is chosen, and the expander opens by itself only
        // when one is already set.
        ComposeModeBox.IsEnabled = ComposeBaseBox.SelectedIndex > 0;
        ParamsExpander.IsExpanded = ComposeBaseBox.SelectedIndex > 0;

        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void LoadLayers(IReadOnlyList<LayerDataSummary> layers, SurfaceDefinition? existing)
    {
        // Existing ticks are matched to layer names case-insensitively; a new surface starts with
        // nothing ticked until the block below runs.
        _layers = layers.Select(s => new LayerChoice(s)
        {
            UsePoints = existing != null && existing.PointLayers.Contains(s.Layer, StringComparer.OrdinalIgnoreCase),
            UseLines = existing != null && existing.BreaklineLayers.Contains(s.Layer, StringComparer.OrdinalIgnoreCase),
        }).ToList();
        if (existing == null)
        {
            // Auto-tick the visible layers; otherwise fall back to the suggested point layers.
            var pick = LayerAutoTick.Visible(layers.Select(Tick).ToList())
                       ?? PointCollector.Suggest(layers, _usedPoints, _agree);
            foreach (var l in _layers)
            {
                l.UsePoints = pick.Points.Contains(l.Layer);
                l.UseLines = pick.Lines.Contains(l.Layer);
            }
        }
        else if (!existing.KeepOtherPeriodLines)
        {
            // The stray-line cleanup runs only for a saved surface whose user did not choose to
            // keep other-period lines. It drops line-only layers that have 50 or more measured
            // points.
            var strayful = _layers.Where(l => l.UseLines && !l.UsePoints && l.Measured >= OtherPeriodPoints).ToList();
            if (strayful.Count > 0)
            {
                foreach (var l in strayful) l.UseLines = false;
                // Keep the other line-only layers only when they follow the survey topology.
                var host = _layers.FirstOrDefault(l => l.UsePoints)?.Layer;
                // After that cleanup, each remaining line-only layer is checked against the first
                // point layer. With an agreement of 0.4 for a layer with 10 measured points, that
                // layer is unticked, because the cut-off is 0.6.
                if (_agree != null && host != null)
                    foreach (var l in _layers.Where(l => l.UseLines && !l.UsePoints && l.Measured < OtherPeriodPoints).ToList())
                        if (_agree(host, l.Layer) < 0.6) l.UseLines = false;
            }
        }
        foreach (var l in _layers)
        {
            l.Sync = true;
            // Every tick change re-runs the mix warning. The rows are rebuilt on each reload, so
            // handlers only ever hang on the current list.
            l.PropertyChanged += (_, _) => UpdateMixWarning();
        }
        LayersGrid.ItemsSource = _layers;
        UpdateMixWarning();
        UpdateRegionText();
    }

    /// <summary>
    /// Proxy points and ordinary points are added together as one point count, e.g. 30 + 70 gives
    /// 100.
    /// </summary>
    private static LayerTickInfo Tick(LayerDataSummary s)
        => new(s.Layer, s.ProxyPoints + s.Points, s.PointLike, s.LineLike, s.Polylines3d, s.On);

    private void UpdateMixWarning()
    {
        // Only point-ticked layers are checked for mixed periods; line ticks never trigger this
        // warning.
        var picked = _layers.Where(l => l.UsePoints).Select(l => (l.Layer, l.Measured));
        var mixed = LayerAutoTick.MixedPeriods(picked, OtherPeriodPoints);
        MixText.Text = mixed.Count == 0 ? ""
            : $"Có vẻ trộn {mixed.Count} kỳ đo ({string.Join(", ", mixed)} — layer nào cũng nhiều điểm đo): "
              + "bỏ tick kỳ không dùng, nếu không mặt cắt có thể sai cos.";
        MixText.Visibility = mixed.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateRegionText()
    {
        var bounded = !string.IsNullOrEmpty(_def.BoundaryHandle);
        // These sums cover every listed layer, ticked or not. After a region pick, the summaries
        // come from that region.
        int pts = _layers.Sum(l => l.Summary.PointLike);
        int lines = _layers.Sum(l => l.Summary.LineLike);
        RegionText.Text = bounded
            ? "Vùng: polyline đã chọn (làm ranh giới) — trong vùng " + VolumeText.N(pts) + " điểm, "
              + VolumeText.N(lines) + " đường có cao độ."
            : "Vùng: cả bản vẽ — bấm \"Khoanh vùng…\" để chỉ dựng trong một polyline kín "
              + "(bản vẽ dày dựng nhanh hơn).";
        // Clearing is offered only when a boundary is set and a region host exists to re-summarize
        // the layers.
        ClearRegionButton.IsEnabled = bounded && _region != null;
        PickRegionButton.IsEnabled = _region != null;
    }

    private void PickRegion_Click(object sender, RoutedEventArgs e)
    {
        if (_region == null) return;
        ErrorText.Text = "";
        string? handle;
        try
        {
            // The dialog is hidden, and AutoCAD user interaction is started for it, for the length
            // of the pick, so the drawing can be clicked.
            using (DraneVik.Plugin.UI.ReferenceWindow.HideWhile(this))
            using (AutoCadApp.DocumentManager.MdiActiveDocument.Editor.StartUserInteraction(this))
                handle = _region.Pick();
        }
        catch (UserException ex) { ErrorText.Text = ex.Message; return; }
        if (handle == null) return; // cancelled — keep the current region
        _def.BoundaryHandle = handle;
        Reload();
    }

    private void ClearRegion_Click(object sender, RoutedEventArgs e)
    {
        // An empty handle means the whole drawing, the same test UpdateRegionText uses.
        _def.BoundaryHandle = "";
        Reload();
    }

    /// <summary>Re-summarize the layer lists for the current region. An existing surface
    /// keeps its current ticks, a new one gets them suggested again.</summary>
    private void Reload()
    {
        if (_region == null) return;
        // A saved surface carries its current ticks forward with KeepOtherPeriodLines set, so
        // LoadLayers does not strip its line layers again. A new surface passes null and gets
        // fresh suggestions for the new region.
        var prev = _isNew ? null : new SurfaceDefinition
        {
            PointLayers = _layers.Where(l => l.UsePoints).Select(l => l.Layer).ToList(),
            BreaklineLayers = _layers.Where(l => l.UseLines).Select(l => l.Layer).ToList(),
            KeepOtherPeriodLines = true,
        };
        LoadLayers(_region.Summarize(_def.BoundaryHandle), prev);
    }

    private void ComposeBase_Changed(object sender, SelectionChangedEventArgs e)
        => ComposeModeBox.IsEnabled = ComposeBaseBox.SelectedIndex > 0;

    /// <summary>
    /// Builds the dialog, shows it modally through AutoCAD and returns the result that Ok_Click
    /// set, or null.
    /// </summary>
    public static SurfaceDialogResult? Show(SurfaceDefinition? existing,
        IReadOnlyList<LayerDataSummary> layers, IReadOnlyCollection<string> otherNames,
        int mapScale, IEnumerable<string>? usedPoints = null,
        Func<string, string, double>? agree = null,
        SurfaceRegionHost? region = null)
    {
        var dlg = new SurfaceDialog(existing, layers, otherNames, mapScale, usedPoints, agree, region);
        AutoCadApp.ShowModalWindow(dlg);
        return dlg._result;
    }

    // Errors about the parameters open the expander that holds them.
    private void OkOuter_Click(object sender, RoutedEventArgs e)
    {
        // The message is cleared first, so a stale error is never read as coming from this
        // attempt.
        ErrorText.Text = "";
        Ok_Click(sender, e);
        // Errors about the name, a duplicate name or the layer ticks refer to controls outside the
        // expander. Any other failure opens the parameters.
        if (_result == null && ErrorText.Text.Length > 0
            && !ErrorText.Text.StartsWith("Nhập tên", StringComparison.Ordinal)
            && !ErrorText.Text.StartsWith("Đã có", StringComparison.Ordinal)
            && !ErrorText.Text.StartsWith("Tick", StringComparison.Ordinal))
            ParamsExpander.IsExpanded = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { ErrorText.Text = "Nhập tên bề mặt."; return; }
        // Names are compared case-insensitively, so "Thiết kế" and "THIẾT KẾ" clash.
        if (_otherNames.Contains(name, StringComparer.OrdinalIgnoreCase))
        { ErrorText.Text = $"Đã có bề mặt tên \"{name}\"."; return; }
        // Names that map to the same storage key would overwrite each other.
        var key = DwgJsonStore.SafeKey(name);
        var clash = _otherNames.FirstOrDefault(o =>
            DwgJsonStore.SafeKey(o) == key);
        if (clash != null)
        {
            ErrorText.Text = $"Đã có bề mặt \"{clash}\" trùng chỗ lưu với tên \"{name}\" "
                + "(ký tự < > / \\ \" : ; ? * | , = ` được đổi thành \"_\") — đặt tên khác.";
            return;
        }
        var pts = _layers.Where(l => l.UsePoints).Select(l => l.Layer).ToList();
        var lines = _layers.Where(l => l.UseLines).Select(l => l.Layer).ToList();
        if (pts.Count + lines.Count == 0) { ErrorText.Text = "Tick ít nhất một layer điểm hoặc đường gãy."; return; }
        if (!TryNum(IntervalBox.Text, out var interval) || interval <= 0)
        { ErrorText.Text = "Khoảng cao đều phải là số > 0."; return; }
        // The major-line count must be a whole number of at least 1, e.g. 5 labels every fifth
        // contour.
        if (!int.TryParse(MajorBox.Text, out var major) || major < 1) { ErrorText.Text = "\"Đường cái mỗi\" phải là số nguyên ≥ 1."; return; }
        if (!TryNum(TextHeightBox.Text, out var textH) || textH <= 0) { ErrorText.Text = "Cao chữ phải là số > 0."; return; }
        // Zero is accepted here, unlike the interval and the text height.
        if (!TryNum(MaxEdgeBox.Text, out var maxEdge) || maxEdge < 0) { ErrorText.Text = "Cạnh tối đa phải là số ≥ 0."; return; }
        double? zMin = OptNum(ZMinBox.Text, out var okLo), zMax = OptNum(ZMaxBox.Text, out var okHi);
        if (!okLo || !okHi) { ErrorText.Text = "Khoảng lọc cao độ phải là số (hoặc để trống)."; return; }
        // Equal bounds are rejected as well, e.g. 100 and 100, so any range given is non-empty.
        if (zMin != null && zMax != null && zMin >= zMax) { ErrorText.Text = "Cao độ \"từ\" phải nhỏ hơn \"đến\"."; return; }
        // The tolerance is parsed only when line checking is on. Otherwise the stored value is
        // kept, and a bad entry in the box is ignored.
        double tol = _def.BreaklineTolerance;
        if (CheckLinesBox.IsChecked == true && (!TryNum(LineTolBox.Text, out tol) || tol <= 0))
        { ErrorText.Text = "Mức lệch đường gãy phải là số > 0 (m)."; return; }

        var beat = _layers.Where(l => l.UseLines && !l.UsePoints && l.Measured >= OtherPeriodPoints).ToList();
        // Answering No keeps these layers and records that choice, so LoadLayers leaves them
        // ticked when the surface is reopened.
        bool keepOtherPeriod = beat.Count > 0;
        if (beat.Count > 0)
        {
            var names = string.Join(", ", beat.Select(l => $"\"{l.Layer}\" ({VolumeText.N(l.Measured)} điểm đo)"));
            var ask = System.Windows.MessageBox.Show(this,
                $"Layer {names} có điểm đo riêng — thường là KỲ ĐO KHÁC.\n\n"
                + "Lấy đường gãy của kỳ khác vào bề mặt này sẽ kéo mép / chân tầng của kỳ đó vào, mặt cắt tụt xuống sai cos.\n\n"
                + "Bỏ tick các layer đó (khuyên dùng)?",
                "ZALDELIA CAD - Bề mặt", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Exclamation);
            if (ask == System.Windows.MessageBoxResult.Yes)
            {
                foreach (var l in beat) l.UseLines = false;
                keepOtherPeriod = false;
                // The grid is refreshed so the removed ticks show. The line list is rebuilt, while
                // the point list needs no rebuild because only UseLines changed.
                LayersGrid.Items.Refresh();
                lines = _layers.Where(l => l.UseLines).Select(l => l.Layer).ToList();
                if (pts.Count + lines.Count == 0) { ErrorText.Text = "Tick ít nhất một layer điểm hoặc đường gãy."; return; }
            }
        }

        _def.Name = name;
        _def.PointLayers = pts;
        _def.BreaklineLayers = lines;
        _def.KeepOtherPeriodLines = keepOtherPeriod;
        _def.ContourInterval = interval;
        _def.MajorEvery = major;
        // SmoothBox.SelectedIndex is -1 when nothing is selected; the check maps that case to 0,
        // "no smoothing".
        _def.ContourSmoothing = SmoothBox.SelectedIndex > -1 ? Math.Max(0, SmoothBox.SelectedIndex) : 0;
        // With no scale selected, index -1 clamps to 0 and gives 1:500.
        _def.MapScale = Scales[Math.Max(0, ScaleBox.SelectedIndex)];
        _def.TextHeight = textH;
        _def.MaxEdge = maxEdge;
        _def.ZMin = zMin; _def.ZMax = zMax;
        _def.CheckBreaklines = CheckLinesBox.IsChecked == true;
        _def.BreaklineTolerance = tol;
        _def.Use2dLinesOnPointLayers = Lines2dBox.IsChecked == true;
        _def.ComposeBase = ComposeBaseBox.SelectedIndex > 0 ? (string)ComposeBaseBox.SelectedItem! : "";
        _def.ComposeMode = (ComposeMode)Math.Max(0, ComposeModeBox.SelectedIndex);
        // All checks have passed by this point, so _def is written only on success, apart from
        // ticks already dropped above.
        _result = new SurfaceDialogResult(_def, DrawMeshBox.IsChecked == true, DrawContoursBox.IsChecked == true);
        DialogResult = true;
    }

    /// <summary>
    /// Returns the first of the four standard names not already taken. When all four are used and
    /// there are 5 other surfaces, it returns "Bề mặt 6".
    /// </summary>
    private static string Suggest(IReadOnlyCollection<string> others)
    {
        foreach (var s in new[] { "Nguyên thổ", "Hiện trạng", "Kế hoạch", "Thiết kế" })
            if (!others.Contains(s, StringComparer.OrdinalIgnoreCase)) return s;
        return $"Bề mặt {others.Count + 1}";
    }

    /// <summary>
    /// The order must match the ScaleBox items, since selected indexes map straight into this
    /// array.
    /// </summary>
    private static readonly int[] Scales = { 500, 1000, 2000, 5000 };
    /// <summary>
    /// Shows at most three decimals in the invariant culture, e.g. 1.23456 becomes "1.235" and 0.5
    /// becomes "0.5".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    private static bool TryNum(string? s, out double v) => Numbers.TryParse(s, out v);
    /// <summary>Empty → null, valid → value, invalid → ok=false.</summary>
    private static double? OptNum(string? s, out bool ok)
    {
        ok = true;
        // Whitespace-only input counts as empty, so a blank bound means "no filter" and is not
        // treated as an error.
        if (string.IsNullOrWhiteSpace(s)) return null;
        ok = TryNum(s, out var v);
        return ok ? v : null;
    }
}
