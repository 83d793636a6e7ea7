/*
 * Runs a WPF modal dialog that gathers the inputs for a cut/fill volume computation between two
 * surfaces, runs the supplied compute delegate, shows the returned report in grids, and closes
 * with an action for the caller to carry out. The static Show builds the dialog from a request, an
 * optional earlier report and the available surface, layer and section-set names, then returns the
 * chosen action with the latest report. Every button reads the form through ReadInto, which
 * validates everything before it writes anything into a clone of the request. Collect copies an
 * accepted clone back into the shared _req, while UseComputed only compares the clone with the
 * request behind the current Report. Show(VolumeReport) is the one place that sets Report, fills
 * the result grids, publishes reference figures and enables the output buttons.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;
using Microsoft.Win32;
using Polyfills;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public partial class VolumeDialog : Window
{
    /// <summary>
    /// Only Compute_Click calls this delegate, and anything it throws is turned into a message in
    /// ErrorText.
    /// </summary>
    private readonly Func<VolumeRequest, VolumeReport> _compute;
    private readonly ObservableCollection<RockMaterial> _materials;
    /// <summary>
    /// The request passed in by the caller; Collect, TableHeight and ClearBoundary_Click write into
    /// this same instance.
    /// </summary>
    private readonly VolumeRequest _req;
    /// <summary>
    /// The FillSwell value the form started from or last saved; Collect passes it with the new
    /// value to SwellMemory.Remember and then advances it.
    /// </summary>
    private double _swellLoaded;
    /// <summary>
    /// Level bands used when _levelCustom is set; ReadInto writes them to the request as arrays,
    /// and only Levels_Click replaces them.
    /// </summary>
    private List<LevelRange> _levelBands = [];

    /// <summary>
    /// Null until a computation finishes or an earlier report is passed in; every output button
    /// checks it through UseComputed.
    /// </summary>
    public VolumeReport Report { get; private set; }
    /// <summary>
    /// Set by the action buttons just before DialogResult closes the window.
    /// </summary>
    private VolumeDialogAction _action;

    private VolumeDialog(VolumeRequest req, VolumeReport last, IReadOnlyList<string> surfaces,
        IReadOnlyList<string> layers, IReadOnlyList<string> sectionSets, Func<VolumeRequest, VolumeReport> compute)
    {
        InitializeComponent();
        _req = req;
        TableHBox.Text = req.TableTextHeight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        _compute = compute;
        // The grid edits the Clone() results, so req.Materials is only replaced when Collect
        // writes the filtered list back.
        _materials = new ObservableCollection<RockMaterial>(req.Materials.Select(m => m.Clone()));
        MatGrid.ItemsSource = _materials;

        // Optional surfaces get a leading empty entry that means none; Before and After use the
        // plain list because both are required.
        var names = new List<string> { "" };
        names.AddRange(surfaces);
        BeforeBox.ItemsSource = surfaces;
        AfterBox.ItemsSource = surfaces;
        RoofBox.ItemsSource = names;
        FloorBox.ItemsSource = names;
        PlanBox.ItemsSource = names;
        DesignBox.ItemsSource = names;
        // Distinct keeps the first occurrence, so the empty entry stays first and the request's
        // own layer names come before the drawing's layers even when the drawing repeats them.
        var sorted = new[] { "", req.SlideLayer, req.TempDumpLayer, "KL-TRUOT_LO", "KL-DO_TAM" }
            .Concat(layers).Distinct().ToList();
        SlideLayerBox.ItemsSource = sorted;
        TempLayerBox.ItemsSource = sorted;
        ZoneLayerBox.ItemsSource = new[] { "" }.Concat(layers).ToList();
        SectionSetBox.ItemsSource = new[] { "" }.Concat(sectionSets).ToList();

        BeforeBox.SelectedItem = surfaces.Contains(req.Before) ? req.Before : surfaces.FirstOrDefault();
        // If req.After is missing or equals Before, After falls back to the first surface that
        // differs from Before, so the two boxes never start on the same name; with a single
        // surface it gets null.
        AfterBox.SelectedItem = surfaces.Contains(req.After) && req.After != (string)BeforeBox.SelectedItem
            ? req.After : surfaces.FirstOrDefault(n => n != (string)BeforeBox.SelectedItem);
        // Names that are no longer in the drawing fall back to the empty entry instead of leaving
        // a stale selection.
        RoofBox.SelectedItem = surfaces.Contains(req.SeamRoof) ? req.SeamRoof : "";
        FloorBox.SelectedItem = surfaces.Contains(req.SeamFloor) ? req.SeamFloor : "";
        ZoneLayerBox.SelectedItem = layers.Contains(req.ZoneLayer) ? req.ZoneLayer : "";
        SectionSetBox.SelectedItem = sectionSets.Contains(req.SectionSet) ? req.SectionSet : "";

        ClassifyBox.IsChecked = req.Classify;
        PlanBox.SelectedItem = surfaces.Contains(req.PlanSurface) ? req.PlanSurface : "";
        DesignBox.SelectedItem = surfaces.Contains(req.DesignSurface) ? req.DesignSurface : "";
        PlanToeBox.Text = F(req.PlanToe);
        PlanHeightBox.Text = F(req.PlanHeight);
        DesignToeBox.Text = F(req.DesignToe);
        SlideLayerBox.SelectedItem = req.SlideLayer;
        TempLayerBox.SelectedItem = req.TempDumpLayer;

        CellBox.Text = F(req.CellSize);
        LevelBaseBox.Text = F(req.LevelBase);
        LevelStepBox.Text = F(req.LevelStep);
        FillSwellBox.Text = F(req.FillSwell);
        _swellLoaded = req.FillSwell;
        _levelCustom = req.LevelCustom;
        // _levelCustom must be set before ShowLevelList, which reads it to choose the text and to
        // enable the base and step boxes.
        _levelBands = LevelList.FromArrays(req.LevelBands);
        ShowLevelList();

        // The material boxes need their item list before their SelectedIndex is set; the stored
        // indices are passed through Clamp with 0 and the last row as bounds.
        RefreshMaterialBoxes();
        DefaultMatBox.SelectedIndex = req.DefaultMaterial.Clamp(0, _materials.Count - 1);
        ZoneMatBox.SelectedIndex = req.ZoneMaterial.Clamp(0, _materials.Count - 1);
        SeamMatBox.SelectedIndex = req.SeamMaterial.Clamp(0, _materials.Count - 1);

        BoundaryText.Text = req.BoundaryHandle.Length > 0
            ? (req.BoundaryNote.Length > 0 ? req.BoundaryNote : "Ranh giới: polyline đã chọn.")
            : "Ranh giới: phần chung của 2 bề mặt — hệ tuyến có biên tính thì theo biên tính đó.";
        ReferenceWindow.Attach(this, "lt.khoiluong");
        // Signer names come from VolumeCheckService, not from the request, and CollectSigners
        // saves them back.
        var signers = VolumeCheckService.LoadSigners();
        CalcBox.Text = signers.Calculator;
        CheckerBox.Text = signers.Checker;
        ChiefBox.Text = signers.Chief;
        SignWarn.Text = signers.Warning();
        // Each expander opens only when it holds a non-default setting, for example a FillSwell
        // above 0 or a signer name that is already saved.
        MoreExpander.IsExpanded = req.FillSwell > 0 || req.LevelCustom;
        SeamExpander.IsExpanded = req.DefaultMaterial != 0 || req.ZoneLayer.Length > 0
                               || req.SeamRoof.Length > 0 || req.SeamFloor.Length > 0;
        ClassExpander.IsExpanded = req.Classify;
        SignExpander.IsExpanded = signers.Calculator.Length > 0 || signers.Checker.Length > 0 || signers.Chief.Length > 0;

        // Showing the earlier report enables the output buttons at once, so the user can insert or
        // export without computing again.
        if (last != null) Show(last);
    }

    public static (VolumeDialogAction Action, VolumeReport Report) Show(VolumeRequest req, VolumeReport last,
        IReadOnlyList<string> surfaces, IReadOnlyList<string> layers, IReadOnlyList<string> sectionSets,
        Func<VolumeRequest, VolumeReport> compute)
    {
        var dlg = new VolumeDialog(req, last, surfaces, layers, sectionSets, compute);
        // Blocks until the window closes. The action keeps its default value when the window is
        // closed without one of the action buttons, and Report may hold a new result either way.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
        return (dlg._action, dlg.Report);
    }

    // ------------------------------------- vật liệu (hộp chọn + mặc định)

    private void RefreshMaterialBoxes()
    {
        var names = _materials.Select(m => m.Name).ToList();
        foreach (var box in new[] { DefaultMatBox, ZoneMatBox, SeamMatBox })
        {
            // The previous index is kept across the item swap and limited to the new list; with an
            // empty list Math.Max makes the upper bound 0.
            var sel = box.SelectedIndex;
            box.ItemsSource = names;
            box.SelectedIndex = sel.Clamp(0, Math.Max(0, names.Count - 1));
        }
    }

    /// <summary>
    /// CellEditEnding fires before the edited value reaches the item, so the refresh is queued at
    /// Background priority and reads the names after the commit.
    /// </summary>
    private void Mat_Edited(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(RefreshMaterialBoxes), System.Windows.Threading.DispatcherPriority.Background);

    /// <summary>
    /// Returns null on success, or a message with the expander to open; every check runs before the
    /// first write, so a failing call leaves t unchanged.
    /// </summary>
    private (string Message, Expander Focus)? ReadInto(VolumeRequest t)
    {
        // CommitEdit fails while a cell holds text its binding cannot convert, so nothing is read
        // from a half-edited row.
        if (!MatGrid.CommitEdit())
            return ("Bảng vật liệu: có ô gõ không phải số (viền đỏ) — sửa lại (dùng dấu phẩy hoặc dấu chấm thập phân).", null);
        // Rows with a blank name are left out of the request and skip CheckMaterial.
        var mats = _materials.Where(m => !string.IsNullOrWhiteSpace(m.Name)).ToList();
        if (mats.Count == 0) return ("Nhập ít nhất một vật liệu.", null);
        foreach (var m in mats)
            if (InputChecks.CheckMaterial(m) is { } err) return ("Bảng vật liệu: " + err, null);
        if (!Num(CellBox.Text, out var cell) || cell < 0 || !Num(LevelBaseBox.Text, out var lb)
            || !Num(LevelStepBox.Text, out var step) || step < 0)
            return ("Ô lưới, mức gốc, chiều cao mức phải là số (≥ 0).", null);
        // ô trống = 0 (bỏ hệ số K); có giá trị thì khoảng 1..3 — trên 3 gần như chắc là gõ nhầm.
        var fillSwell = t.FillSwell;
        // The K field is validated only while it is visible; otherwise the request's own value
        // passes through. Example: empty or 0 means not applied, 1.2 is accepted, and 0.5 or 3.5
        // is rejected.
        if (FillSwellBox.Visibility == Visibility.Visible)
        {
            if (!Num(FillSwellBox.Text.Length == 0 ? "0" : FillSwellBox.Text, out fillSwell)
                || fillSwell < 0 || (fillSwell > 0 && (fillSwell < 1 || fillSwell > 3)))
                return ("Hệ số K đắp: 0 (không tính) hoặc từ 1 đến 3.", MoreExpander);
        }
        var roof = RoofBox.SelectedItem as string ?? "";
        var floor = FloorBox.SelectedItem as string ?? "";
        // The seam split needs both roof and floor, or neither; one alone is rejected.
        if ((roof.Length > 0) != (floor.Length > 0))
            return ("Tách theo vỉa cần cả bề mặt vách và trụ.", SeamExpander);
        // Tolerances are checked even when classification is off; the plan surface is required
        // only when it is on.
        if (!Num(PlanToeBox.Text, out var planToe) || planToe < 0 || !Num(PlanHeightBox.Text, out var planHeight)
            || planHeight < 0 || !Num(DesignToeBox.Text, out var designToe) || designToe < 0)
            return ("Dung sai phân loại (chân tầng, cao độ tầng, bờ cuối) phải là số ≥ 0.", ClassExpander);
        var classify = ClassifyBox.IsChecked == true;
        var planSurface = PlanBox.SelectedItem as string ?? "";
        if (classify && planSurface.Length == 0) return ("Phân loại: chọn bề mặt kế hoạch năm.", ClassExpander);
        t.Before = BeforeBox.SelectedItem as string ?? "";
        t.After = AfterBox.SelectedItem as string ?? "";
        t.SeamRoof = roof;
        t.SeamFloor = floor;
        t.ZoneLayer = ZoneLayerBox.SelectedItem as string ?? "";
        t.SectionSet = SectionSetBox.SelectedItem as string ?? "";
        t.CellSize = cell;
        t.LevelBase = lb;
        t.LevelStep = step;
        t.LevelCustom = _levelCustom;
        t.LevelBands = LevelList.ToArrays(_levelBands);
        t.FillSwell = fillSwell;
        t.Materials = mats;
        t.DefaultMaterial = Pick(DefaultMatBox);
        t.ZoneMaterial = Pick(ZoneMatBox);
        t.SeamMaterial = Pick(SeamMatBox);
        t.Classify = classify;
        t.PlanSurface = planSurface;
        t.DesignSurface = DesignBox.SelectedItem as string ?? "";
        t.PlanToe = planToe;
        t.PlanHeight = planHeight;
        t.DesignToe = designToe;
        t.SlideLayer = SlideLayerBox.SelectedItem as string ?? "";
        t.TempDumpLayer = TempLayerBox.SelectedItem as string ?? "";
        return null;

        // Maps a box index in the full table to the filtered list. Example: table [A, blank, C]
        // with C chosen (index 2) gives mats [A, C] and index 1; a chosen blank-named row is not
        // in mats, so IndexOf returns -1 and Math.Max turns it into 0.
        int Pick(ComboBox box)
            => box.SelectedIndex < 0 || box.SelectedIndex >= _materials.Count
                ? 0
                : Math.Max(0, mats.IndexOf(_materials[box.SelectedIndex]));
    }

    /// <summary>Ghi hộp chọn vào bản nháp; sai vẫn trả lỗi để hiển thị rồi người dùng tự sửa.</summary>
    private bool Collect()
    {
        ErrorText.Text = "";
        // Validation runs on a clone so that a rejected form never touches _req.
        var t = _req.Clone();
        if (ReadInto(t) is {} bad) { ErrorText.Text = bad.Message; if (bad.Focus != null) bad.Focus.IsExpanded = true; return false; }
        // Copies every readable, writable, non-indexed public property, which updates the existing
        // _req instance in place instead of replacing the reference.
        foreach (var p in typeof(VolumeRequest).GetProperties()) // nhét lại vào _req thật
            if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                p.SetValue(_req, p.GetValue(t));
        // chỉ khi món đã hiện: món ẩn luôn = _swellLoaded, ghi lại chỉ đẻ thêm một giá trị phía sau
        if (FillSwellBox.Visibility == Visibility.Visible)
        {
            // Remember gets the previous value first and the accepted value second.
            SwellMemory.Remember(_swellLoaded, _req.FillSwell);
            _swellLoaded = _req.FillSwell;
        }
        return true;
    }

    /// <summary>Bề mặt, ranh giới, cao độ đã tính, bảng vật liệu — các đại lượng tính phụ thuộc.</summary>
    private bool UseComputed(string what)
    {
        // Without a report there is nothing to output, so the action is refused without a message.
        if (Report == null) return false;
        // The form is read into a throwaway clone only to compare ComputeKey values; _req itself
        // is not updated here.
        var t = _req.Clone();
        if (ReadInto(t) is {} bad) { ErrorText.Text = bad.Message; if (bad.Focus != null) bad.Focus.IsExpanded = true; return false; }
        if (t.ComputeKey() == Report.Request.ComputeKey()) return true; // cùng khóa tính thì dùng luôn; lệch thì hỏi
        // MessageBoxResult.No is the default button, so pressing Enter keeps the user in the
        // dialog to recompute.
        if (MessageBox.Show(this,
                "Thông số trong hộp đã đổi sau lần tính.\n\n" + what + " sẽ ghi KẾT QUẢ LẦN TÍNH TRƯỚC ("
              + Report.Request.Before + " → " + Report.Request.After + ").\n\n"
              + "Có = vẫn dùng kết quả đó · Không = quay lại, bấm \"Tính khối lượng\" để tính theo thông số mới.",
                "ZALDELIA CAD - Khối lượng", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            == MessageBoxResult.Yes)
            return true;
        ErrorText.Text = "Thông số đã đổi — bấm \"Tính khối lượng\" để tính lại trước khi chèn bảng / xuất Excel.";
        return false;
    }

    private void Compute_Click(object sender, RoutedEventArgs e)
    {
        // Validation errors stop here with ErrorText already set; _compute always receives the
        // updated _req.
        if (!Collect()) return;
        // Show runs only when _compute returns, so a failed or cancelled run keeps the previous
        // Report and button state.
        try { Mouse(true); Show(_compute(_req)); }
        catch (UserException ex) { ErrorText.Text = ex.Message; }
        catch (OperationCanceledException) { ErrorText.Text = "Đã dừng tính (Esc)."; }
        catch (Exception ex) { Log.Error("Lỗi tính khối lượng", ex); ErrorText.Text = "Lỗi: " + ex.Message; }
        finally { Mouse(false); }
    }

    private void Show(VolumeReport rep)
    {
        Report = rep;
        var r = rep.Grid;
        // Area is in square metres and dividing by 10 000 gives hectares; for example, 25 000 m²
        // shows as 2.5 ha.
        SummaryText.Text = $"{rep.Request.Before} → {rep.Request.After}: diện tích {r.Area / 10_000:0.###} ha, ô lưới {r.CellSize} m ({VolumeService.N(r.Cells)} ô)"
                         + (rep.Zones > 0 ? $", {rep.Zones} vùng vật liệu" : "")
                         + $" · {rep.Seconds:0.0} s"
                         + string.Concat(r.Warnings.Select(w => "\n⚠ " + w));
        SummaryGrid.ItemsSource = ToTable(VolumeService.SummaryHeader,
            VolumeService.SummaryRows(r, rep.Request.FillSwell)).DefaultView;
        // The level and class grids are set to null when the report has no rows for them, so
        // tables from an earlier run do not remain.
        LevelGrid.ItemsSource = r.Levels.Count > 0
            ? ToTable(VolumeService.LevelHeader(r), VolumeService.LevelRows(r)).DefaultView : null;
        if (rep.Sections is { Count: > 0 } curves)
        {
            var cut = curves.Sum(x => x.Cut);
            var fill = curves.Sum(x => x.Fill);
            // Cut from curves flagged Edge is shown separately and subtracted before the
            // comparison with the TIN.
            var edge = curves.Where(x => x.Edge).Sum(x => x.Cut);
            CompareText.Text = $"Theo mặt cắt ({SectionService.SectionCount(curves)} tuyến"
                               + (edge > 0 ? " + ven rìa" : "")
                               + $"): đào {VolumeService.N(cut)} m³, đắp {VolumeService.N(fill)} m³"
                               + (edge > 0 ? $" (giữa các mặt cắt {VolumeService.N(cut - edge)}, ven rìa {VolumeService.N(edge)})" : "")
                               + " — " + SectionCompare(rep, cut - edge);
        }
        else CompareText.Text = "";
        // The exact-method note goes after the section text, on its own line when both are
        // present.
        if (VolumeService.ExactText(r) is { Length: > 0 } exactNote)
            CompareText.Text = (CompareText.Text.Length > 0 ? CompareText.Text + "\n" : "") + exactNote;
        var cls = r.ClassCut != null;
        ClassTitle.Visibility = ClassGrid.Visibility = cls ? Visibility.Visible : Visibility.Collapsed;
        ClassGrid.ItemsSource = cls ? ToTable(VolumeService.ClassHeader(r), VolumeService.ClassRows(r)).DefaultView : null;
        ClassButton.IsEnabled = cls;
        PublishReference(rep);
        // The output buttons are enabled only once a report is displayed; ClassButton also needs
        // class results.
        TableButton.IsEnabled = ExcelButton.IsEnabled = CheckButton.IsEnabled = true;
    }

    /// <summary>
    /// Picks the comparison base in this order: the band's TIN cut over a different scope, the band
    /// over the same scope, then the whole TIN cut. Example: 10 500 m³ by sections against a 10 000
    /// m³ band gives +5%, and the format always shows the sign.
    /// </summary>
    private static string SectionCompare(VolumeReport rep, double sectionCut)
    {
        if (rep.SectionBand is { Cut: > 0 } band && rep.SectionBandOtherScope)
            return $"chênh {(sectionCut - band.Cut) / band.Cut * 100:+0.##;-0.##}% so với TIN trong dải tuyến "
                   + $"({VolumeService.N(band.Cut)} m³) — khác phạm vi (mặt cắt đã cắt theo ranh giới) — tham khảo.";
        if (rep.SectionBand is { Cut: > 0 })
            return $"chênh {(sectionCut - rep.SectionBand.Cut) / rep.SectionBand.Cut * 100:+0.##;-0.##}% so với TIN trong cùng dải tuyến "
                   + $"({VolumeService.N(rep.SectionBand.Cut)} m³). Chênh lớn: tuyến thưa so với địa hình — thêm tuyến.";
        var cut = rep.Grid.Cut;
        return cut > 0
            ? $"chênh {(sectionCut - cut) / cut * 100:+0.##;-0.##}% so với TIN toàn phạm vi (khác phạm vi nên chỉ tham khảo)."
            : "TIN không có đào để so.";
    }

    /// <summary>Số / hạn sai / công thức đưa lên bảng tham chiếu — không tính lại.</summary>
    private static void PublishReference(VolumeReport rep)
    {
        var r = rep.Grid;
        // Same heading as the summary, followed by one line per material with cut and a fill line
        // when there is fill.
        var lines = new List<string> { $"{rep.Request.Before} → {rep.Request.After}: diện tích {r.Area / 10_000:0.###} ha, ô lưới {r.CellSize} m ({VolumeService.N(r.Cells)} ô)" };
        // Materials with UsesFormula9 list the inputs behind Tonnes(i); the others show the
        // density product.
        for (var i = 0; i < r.Materials.Count; i++)
            if (r.CutByMaterial[i] > 0)
                lines.Add($"{r.Materials[i].Name}: {VolumeService.N(r.CutByMaterial[i])} m³ nguyên khối · "
                          + $"×{r.Materials[i].Swell:0.##} = {VolumeService.N(r.Loose(i))} m³ rời · "
                          + (r.Materials[i].UsesFormula9
                              ? $"công thức (9): D₁ {r.Materials[i].DirtActual:0.##} %, D₂ {r.Materials[i].DirtAllowed:0.##} %, "
                                + $"γ {r.Materials[i].Density:0.##}, γ đá {r.Materials[i].DirtDensity:0.##}, "
                                + $"K {r.Materials[i].Recovery:0.###} → {VolumeService.N(r.Tonnes(i))} t"
                              : $"×{r.Materials[i].Density:0.##} = {VolumeService.N(r.Tonnes(i))} t"));
        if (r.Fill > 0) lines.Add("Đắp: " + VolumeService.N(r.Fill) + " m³");
        var refs = new List<RefLive>();
        // Tolerance entries are added per material with cut; the direct recheck entry also turns
        // its percentage into cubic metres, for example 2% of 50 000 m³ is 1 000 m³.
        for (var i = 0; i < r.Materials.Count; i++)
            if (!(r.CutByMaterial[i] <= 0))
            {
                var v = r.CutByMaterial[i];
                refs.Add(new RefLive($"Hạn sai khi kiểm tra lại khối lượng " + r.Materials[i].Name,
                    VolumeService.N(v) + " m³",
                    $"trực tiếp ±{VolumeAcceptance.RecheckPercent(v):0.#} % (±{VolumeService.N(v * VolumeAcceptance.RecheckPercent(v) / 100)} m³); "
                    + $"gián tiếp ±{VolumeAcceptance.IndirectPercent(v):0.#} %", tex: "TCVN 10673:2015 5.2.4.6, 5.2.4.7"));
                refs.Add(new RefLive($"Chênh cho phép so với số thống kê — " + r.Materials[i].Name, VolumeService.N(v) + " m³",
                    $"±{VolumeAcceptance.StatisticsPercent(r.Materials[i].IsCoal):0.0} %", tex: "TCVN 10673:2015 5.2.4.10"));
            }
        if (rep.Sections is { Count: > 0 } curves && r.Cut > 0)
        {
            // Only non-edge curves are summed, which matches the cut minus edge value that
            // SectionCompare receives in Show.
            var sectCut = curves.Where(x => !x.Edge).Sum(x => x.Cut);
            // Without a band, the whole grid cut is the reference, and the label says so.
            var refCut = rep.SectionBand?.Cut ?? r.Cut;
            refs.Add(new RefLive($"Đối chứng: tổng đào theo mặt cắt so với TIN "
                      + (rep.SectionBand == null ? "toàn phạm vi"
                         : rep.SectionBandOtherScope ? "trong dải các tuyến (khác phạm vi — tham khảo)"
                         : "trong dải các tuyến"),
                $"{VolumeService.N(sectCut)} / {VolumeService.N(refCut)} m³",
                SectionCompare(rep, sectCut), tex: "Thông lệ: hai phương pháp độc lập để kiểm tra"));
        }
        if (r.Exact is { } ex && r.Cut > 0)
        {
            // Math.Max(ex.Cut, 1) keeps the percentage finite when the exact cut is zero.
            refs.Add(new RefLive("Đối chứng: TIN chồng TIN (chính xác) so với lưới ô vuông — đào",
                $"{VolumeService.N(ex.Cut)} / {VolumeService.N(r.Cut)} m³",
                $"chênh {(r.Cut - ex.Cut) / Math.Max(ex.Cut, 1) * 100:+0.00;-0.00} %",
                tex: "Thông lệ: khối lượng TIN chồng TIN (composite TIN)"));
            // σ_V is listed only when SigmaV is a number; its percentage uses the exact cut plus
            // fill, with a floor of 1.
            if (!double.IsNaN(r.SigmaV))
                refs.Add(new RefLive("Sai số trung phương khối lượng ước lượng σ_V",
                    "±" + VolumeService.N(r.SigmaV) + " m³ (±" + (r.SigmaV / Math.Max(ex.Cut + ex.Fill, 1) * 100).ToString("0.00") + " %)",
                    $"σ_h = ±{r.SigmaH:0.0} m (5.2.2.2)", tex: "Thông lệ: σ_V = σ_h·A·√(1/N₁ + 1/N₂) — tham khảo"));
        }
        // Published under the same key that the constructor passes to ReferenceWindow.Attach.
        RefCatalog.Publish("lt.khoiluong", rep.Request.Before + " → " + rep.Request.After, refs, lines);
    }

    private static DataTable ToTable(string[] header, List<string[]> rows)
    {
        var dt = new DataTable();
        foreach (var h0 in header)
        {
            var h = h0.Replace(".", "·");
            while (dt.Columns.Contains(h)) h += " "; // nhãn loại trùng nhau → thêm dấu cách, vẫn hiện đủ
            dt.Columns.Add(h);
        }
        // Each row is cut to the header length, so extra trailing cells are dropped.
        foreach (var r in rows) dt.Rows.Add(r.Cast<object>().Take(header.Length).ToArray());
        return dt;
    }

    // ------------------------------------------------ mức

    private bool _levelCustom;

    private void Levels_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to a 10 m step when the box is empty, invalid or not positive, and to a 0–100
        // range when no bands exist yet.
        var step = Num(LevelStepBox.Text, out var s) && s > 0 ? s : 10;
        var lo = _levelBands.Count > 0 ? _levelBands.Min(b => b.Lo) : 0;
        var hi = _levelBands.Count > 0 ? _levelBands.Max(b => b.Hi) : 100;
        // Passes true when the list is already custom or has no bands yet.
        var r = LevelListDialog.Show(_levelCustom || _levelBands.Count == 0, _levelBands, lo, hi, step);
        // Null means the list dialog was cancelled, and nothing changes.
        if (r == null) return;
        _levelCustom = r.Custom;
        // An empty result in step mode keeps the earlier bands, so switching back to custom later
        // still finds them.
        if (r.Bands.Count > 0 || r.Custom) _levelBands = r.Bands;
        ShowLevelList();
    }

    private void ShowLevelList()
    {
        LevelListText.Text = _levelCustom
            ? LevelListDialog.Summary(true, _levelBands) + " (ô mức gốc / chiều cao mức không dùng)"
            : "Đang chia bước đều theo mức gốc + chiều cao mức.";
        // The base and step boxes are disabled while custom mode is on, matching the note in the
        // text.
        LevelBaseBox.IsEnabled = LevelStepBox.IsEnabled = !_levelCustom;
    }

    private void PickBoundary_Click(object sender, RoutedEventArgs e)
    {
        // Collect's result is not checked: with invalid input _req keeps its earlier values, and
        // the dialog still closes for the pick.
        Collect();
        _action = VolumeDialogAction.PickBoundary;
        DialogResult = true;
    }

    private void ClearBoundary_Click(object sender, RoutedEventArgs e)
    {
        // BoundaryNote is left as it is; the constructor shows it only when BoundaryHandle is
        // non-empty.
        _req.BoundaryHandle = "";
        BoundaryText.Text = "Ranh giới: phần chung của 2 bề mặt — hệ tuyến có biên tính thì theo biên tính đó.";
    }

    private void Table_Click(object sender, RoutedEventArgs e)
    {
        // TableHeight runs first and stores the height in _req even if UseComputed then refuses.
        if (!TableHeight() || !UseComputed("Bảng khối lượng")) return;
        CollectSigners();
        _action = VolumeDialogAction.InsertTable;
        DialogResult = true;
    }

    private void Classes_Click(object sender, RoutedEventArgs e)
    {
        // Drawing classes also needs a valid text height but, unlike the table and check actions,
        // does not save signers.
        if (!TableHeight() || !UseComputed("Tô phân loại")) return;
        _action = VolumeDialogAction.DrawClasses;
        DialogResult = true;
    }

    private bool TableHeight()
    {
        // Accepts 0 < h ≤ 100; for example, 0 or 150 is rejected.
        if (!Num(TableHBox.Text, out var h) || h <= 0 || h > 100)
        {
            ErrorText.Text = "Cao chữ bảng: số dương (m), vd 2.5 ở tỷ lệ 1:1000.";
            return false;
        }
        _req.TableTextHeight = h;
        return true;
    }

    private void Check_Click(object sender, RoutedEventArgs e)
    {
        if (!UseComputed("Đối chiếu")) return;
        CollectSigners();
        _action = VolumeDialogAction.Check;
        DialogResult = true;
    }

    private VolumeSigners CollectSigners()
    {
        // Names are trimmed and saved through VolumeCheckService on every call, and the warning
        // text is refreshed from them.
        var signers = new VolumeSigners
        {
            Calculator = CalcBox.Text.Trim(),
            Checker = CheckerBox.Text.Trim(),
            Chief = ChiefBox.Text.Trim(),
        };
        VolumeCheckService.SaveSigners(signers);
        SignWarn.Text = signers.Warning();
        return signers;
    }

    private void Excel_Click(object sender, RoutedEventArgs e)
    {
        if (Report == null || !UseComputed("Tệp Excel")) return;
        var dlg = new SaveFileDialog
        {
            Title = "Xuất bảng khối lượng",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = "Khối lượng " + Safe(Report.Request.Before) + " - " + Safe(Report.Request.After) + ".xlsx",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            Mouse(true);
            (SectionSet set, StrataReport strata)? strata = null;
            string stratWhy = null; // vì sao không có sheet theo mức mặt cắt — nói rõ, không lặng lẽ bỏ
            // The strata sheet is attempted only when the report has sections and an active
            // drawing exists; stratWhy carries the reason when it cannot be built.
            if (Report.Sections != null && Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument is { } doc)
                strata = VolumeExtraCommands.StrataForExcel(doc, Report.Request.SectionSet, out stratWhy);
            // CollectSigners here also saves the signer names before the file is written.
            ExcelExport.Write(dlg.FileName, Report, CollectSigners(), strata);
            ErrorText.Text = "Đã lưu " + dlg.FileName + (strata != null ? " (có sheet \"Theo mức (mặt cắt)\")"
                                                        : stratWhy != null ? " — chưa có sheet theo mức mặt cắt: " + stratWhy : "");
        }
        catch (Exception ex)
        {
            // Any failure is logged and shown, and the dialog stays open.
            Log.Error("Lỗi xuất Excel", ex);
            ErrorText.Text = "Không lưu được (file đang mở trong Excel?): " + ex.Message;
        }
        finally { Mouse(false); }
    }

    private void SaveMaterials_Click(object sender, RoutedEventArgs e)
    {
        // The table is validated and written into _req before it is saved, so blank-named rows are
        // not stored.
        if (!Collect()) return;
        VolumeService.SaveMaterials(_req.Materials);
        ErrorText.Text = "Đã lưu bảng vật liệu làm mặc định cho bản vẽ mới.";
    }

    /// <summary>
    /// Setting Cursor to null returns the window to its default cursor.
    /// </summary>
    private void Mouse(bool busy) => Cursor = busy ? Cursors.Wait : null;

    /// <summary>
    /// Each character that is invalid in a file name becomes an underscore; for example, "A/B"
    /// gives "A_B".
    /// </summary>
    private static string Safe(string s) => new(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
    /// <summary>
    /// Invariant culture with at most three decimals; for example, 2.5 gives "2.5" and 0.12345
    /// gives "0.123".
    /// </summary>
    private static string F(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    private static bool Num(string s, out double v) => Numbers.TryParse(s, out v);
}
