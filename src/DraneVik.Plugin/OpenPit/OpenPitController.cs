/*
 * The open-pit surfaces of the active drawing, shared by the side panel and the ZALDELIA_LT_*
 * commands. It lists the surface definitions and section sets for the panel, keeps the panel's
 * choice (a command sent from the panel acts on the surface picked there, otherwise the user is
 * asked), and carries out the surface commands: create and edit through the surface dialog,
 * rebuild, delete, set the boundary, draw and clear the mesh (or the mesh of chosen regions only),
 * contours and elevation points, view
 * in 3D, check the data and list the issues, zoom to an issue, remove duplicate lines, and import
 * points from a text file.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Bề mặt lộ thiên của bản vẽ đang mở: bảng ZALDELIA và các lệnh ZALDELIA_LT_*.</summary>
public sealed class OpenPitController : INotifyPropertyChanged
{
    /// <summary>Layer các vòng khoanh vị trí cần xem sau khi kiểm tra số liệu.</summary>
    public const string IssueLayer = "ZALDELIA-LT-KIEM_TRA";

    public static OpenPitController Instance { get; } = new();

    /// <summary>The next command acts on the panel's selected surface instead of asking.</summary>
    private static bool _fromPanel;

    private SurfaceRow? _selectedSurface;
    private SectionSetBrief? _selectedSectionSet;
    private IssueRow? _selectedIssue;
    private double _issueRadius = 1;

    public ObservableCollection<SurfaceRow> Surfaces { get; } = new();
    public ObservableCollection<SectionSetBrief> SectionSets { get; } = new();
    public ObservableCollection<IssueRow> Issues { get; } = new();

    public SurfaceRow? SelectedSurface
    {
        get => _selectedSurface;
        set { _selectedSurface = value; OnChanged(); }
    }

    public SectionSetBrief? SelectedSectionSet
    {
        get => _selectedSectionSet;
        set { _selectedSectionSet = value; OnChanged(); }
    }

    public IssueRow? SelectedIssue
    {
        get => _selectedIssue;
        set { _selectedIssue = value; OnChanged(); }
    }

    /// <summary>Lệnh gửi từ bảng: dùng bề mặt đang chọn trên bảng.</summary>
    public static void RequestFromPanel() => _fromPanel = true;

    /// <summary>Đọc lại danh sách bề mặt và hệ tuyến của bản vẽ (null = bản vẽ đang mở).</summary>
    public void Refresh(Document? doc)
    {
        doc ??= AcadApp.DocumentManager.MdiActiveDocument;
        string? keep = SelectedSurface?.Name;
        Surfaces.Clear();
        if (doc != null)
        {
            keep ??= SurfaceStore.LoadSelected(doc.Database);
            foreach (SurfaceDefinition def in SurfaceStore.List(doc.Database))
                Surfaces.Add(new SurfaceRow(def, SurfaceService.Get(doc, def.Name)));
        }
        SelectedSurface = Surfaces.FirstOrDefault(r => r.Name == keep) ?? Surfaces.FirstOrDefault();
        RefreshSections(doc);
    }

    public void RefreshSections(Document? doc)
    {
        doc ??= AcadApp.DocumentManager.MdiActiveDocument;
        string? keep = SelectedSectionSet?.Name;
        SectionSets.Clear();
        if (doc != null)
            foreach (SectionSet s in SectionService.List(doc.Database))
                SectionSets.Add(new SectionSetBrief(s.Name, s.Lines.Count, $"{s.Lines.Count(l => l.Frame != null)}/{s.Lines.Count}"));
        SelectedSectionSet = SectionSets.FirstOrDefault(s => s.Name == keep) ?? SectionSets.FirstOrDefault();
    }

    /// <summary>Vị trí của bề mặt đang chọn (hoặc chọn lần trước trong bản vẽ) trong <paramref name="names"/>; -1 khi không có.</summary>
    public int DefaultIndex(Document doc, IReadOnlyList<string> names)
    {
        string? name = SelectedSurface?.Name ?? SurfaceStore.LoadSelected(doc.Database);
        return name == null ? -1 : names.ToList().IndexOf(name);
    }

    /// <summary>Hỏi số thứ tự bề mặt trên dòng lệnh; null khi hủy.</summary>
    public static int? PromptSurface(Editor ed, string prompt, IReadOnlyList<string> names, string? staleName, int def) =>
        PromptSurface(ed, prompt, names, staleName, def, Array.Empty<(string, string)>(), "")?.index;

    /// <summary>
    /// Liệt kê các bề mặt rồi hỏi số thứ tự (Enter = <paramref name="def"/>) hoặc một từ khóa; null khi hủy.
    /// </summary>
    public static (int index, string? keyword)? PromptSurface(Editor ed, string prompt, IReadOnlyList<string> names,
        string? staleName, int def, (string Key, string Label)[] keywords, string hint)
    {
        for (int i = 0; i < names.Count; i++)
            ed.WriteMessage($"\n  {i + 1}. {names[i]}" + (names[i] == staleName ? "  (số liệu đã đổi — sẽ dựng lại)" : ""));
        if (hint.Length > 0) ed.WriteMessage("\n  " + hint);
        string keys = keywords.Length == 0 ? "" : " [" + string.Join("/", keywords.Select(k => k.Key)) + "]";
        var opt = new PromptIntegerOptions($"{prompt} (1-{names.Count}){keys} <{def + 1}>: ")
        {
            AllowNone = true, LowerLimit = 1, UpperLimit = Math.Max(1, names.Count),
        };
        foreach (var (key, label) in keywords) opt.Keywords.Add(key, key, label);
        PromptIntegerResult r = ed.GetInteger(opt);
        return r.Status switch
        {
            PromptStatus.OK => (r.Value - 1, null),
            PromptStatus.Keyword => (def, r.StringResult),
            PromptStatus.None => (def, null),
            _ => null,
        };
    }

    /// <summary>
    /// Bề mặt cho một việc: bề mặt chọn trên bảng nếu lệnh gửi từ bảng, bề mặt duy nhất, hoặc hỏi.
    /// Null khi hủy; báo lỗi khi bản vẽ chưa có bề mặt.
    /// </summary>
    public SurfaceDefinition? ResolveSurface(Document doc, string what)
    {
        bool fromPanel = _fromPanel;
        _fromPanel = false;
        List<SurfaceDefinition> defs = SurfaceStore.List(doc.Database);
        if (defs.Count == 0)
            throw new UserException("Bản vẽ chưa có bề mặt Lộ thiên. Tạo bề mặt trước (ZALDELIA_LT_TAO).");
        if (fromPanel && defs.FirstOrDefault(d => d.Name == SelectedSurface?.Name) is { } chosen) return chosen;
        if (defs.Count == 1) return defs[0];
        var names = defs.Select(d => d.Name).ToList();
        int? pick = PromptSurface(doc.Editor, "\nBề mặt để " + what, names, SurfaceService.LastStale(doc),
            Math.Max(0, DefaultIndex(doc, names)));
        if (pick == null) return null;
        using (doc.LockDocument()) SurfaceStore.SaveSelected(doc.Database, names[pick.Value]);
        return defs[pick.Value];
    }

    /// <summary>
    /// Dựng lại bề mặt theo định nghĩa; lưới, đường mức, đường bao và tô cấp dốc đã vẽ thì vẽ lại. Trả bề mặt mới và phần
    /// ghi chú nối vào thông báo.
    /// </summary>
    public (BuiltSurface Built, string Note) Rebuild(Document doc, SurfaceDefinition def)
    {
        BuiltSurface built = SurfaceService.Build(doc, def);
        var redrawn = new List<string>();
        using (doc.LockDocument())
        {
            Database db = doc.Database;
            if (HasEntities(db, SurfaceDrawer.MeshLayer(def)))
            {
                SurfaceDrawer.DrawMesh(db, def, built.Tin);
                redrawn.Add("lưới 3D");
            }
            if (HasEntities(db, SurfaceDrawer.MajorLayer(def)) || HasEntities(db, SurfaceDrawer.MinorLayer(def)))
            {
                SurfaceDrawer.DrawContours(db, def, built.Tin, built.Data.Breaklines);
                redrawn.Add("đường mức");
            }
        }
        string styled = SurfaceStyleCommands.RedrawOutline(doc, built) + SurfaceStyleCommands.RedrawSlope(doc, def, built.Tin);
        Refresh(doc);
        return (built, (redrawn.Count == 0 ? "" : ", đã vẽ lại " + string.Join(" và ", redrawn)) + styled);
    }

    /// <summary>Khoanh các vị trí cần xem (layer ZALDELIA-LT-KIEM_TRA) và liệt kê trên bảng.</summary>
    public void ShowIssues(Document doc, IReadOnlyList<DataIssue> issues, double radius)
    {
        _issueRadius = radius;
        using (doc.LockDocument())
        {
            Database db = doc.Database;
            SurfaceDrawer.Clear(db, IssueLayer);
            using Transaction tr = db.TransactionManager.StartTransaction();
            ObjectId layer = SurfaceDrawer.EnsureLayer(db, tr, IssueLayer, 1);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (DataIssue issue in issues)
            {
                var circle = new Circle(new Point3d(issue.Point.X, issue.Point.Y, issue.Point.Z), Vector3d.ZAxis, radius)
                { LayerId = layer, Color = Color.FromColorIndex(ColorMethod.ByAci, 1) };
                ms.AppendEntity(circle);
                tr.AddNewlyCreatedDBObject(circle, true);
            }
            tr.Commit();
        }
        Issues.Clear();
        foreach (DataIssue issue in issues) Issues.Add(new IssueRow(issue));
        SelectedIssue = Issues.FirstOrDefault();
        UiGuard.Run("mở bảng ZALDELIA", () => ZaldeliaPalette.Show("lothien"));
    }

    // ── Lệnh ──────────────────────────────────────────────────────────────────

    /// <summary>Tạo bề mặt mới qua hộp thoại; dựng và vẽ ngay phần đã chọn.</summary>
    public void Create(Document doc)
    {
        Database db = doc.Database;
        List<SurfaceDefinition> defs = SurfaceStore.List(db);
        SurfaceDialogResult? r = SurfaceDialog.Show(null, PointCollector.Summarize(db), defs.Select(d => d.Name).ToList(),
            CosAutoUpdater.SettingsOf(doc).MapScale, defs.SelectMany(d => d.PointLayers),
            (p, l) => PointCollector.Agreement(db, p, l), new SurfaceRegionHost(doc));
        if (r == null) return;
        using (doc.LockDocument())
        {
            SurfaceStore.Save(db, r.Definition);
            SurfaceStore.SaveSelected(db, r.Definition.Name);
        }
        Finish(doc, r, "Đã tạo");
    }

    /// <summary>Sửa định nghĩa bề mặt (đổi tên thì lưu theo tên mới) rồi dựng lại.</summary>
    public void Edit(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "sửa");
        if (def == null) return;
        Database db = doc.Database;
        string oldName = def.Name;
        var others = SurfaceStore.List(db).Where(d => d.Name != oldName).ToList();
        SurfaceDialogResult? r = SurfaceDialog.Show(def, PointCollector.Summarize(db, def.BoundaryHandle.Length > 0 ? def.BoundaryHandle : null),
            others.Select(d => d.Name).ToList(), def.MapScale, others.SelectMany(d => d.PointLayers),
            (p, l) => PointCollector.Agreement(db, p, l), new SurfaceRegionHost(doc));
        if (r == null) return;
        r.Definition.Updated = DateTime.Now;
        using (doc.LockDocument())
        {
            SurfaceStore.Save(db, r.Definition, oldName);
            SurfaceStore.SaveSelected(db, r.Definition.Name);
        }
        SurfaceService.Forget(doc, oldName);
        Finish(doc, r, "Đã sửa");
    }

    public void Rebuild(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "dựng lại");
        if (def == null) return;
        var (built, note) = Rebuild(doc, def);
        Say(doc, $"Bề mặt \"{def.Name}\": {VolumeText.N(built.Tin.TriangleCount)} tam giác{note}." + Warnings(built));
    }

    public void RebuildAll(Document doc)
    {
        List<SurfaceDefinition> defs = SurfaceStore.List(doc.Database);
        if (defs.Count == 0) throw new UserException("Bản vẽ chưa có bề mặt Lộ thiên. Tạo bề mặt trước (ZALDELIA_LT_TAO).");
        var failed = new List<string>();
        foreach (SurfaceDefinition def in defs)
        {
            try { Rebuild(doc, def); }
            catch (UserException ex) { failed.Add(def.Name + ": " + ex.Message); }
        }
        Say(doc, $"Đã dựng lại {defs.Count - failed.Count}/{defs.Count} bề mặt."
            + (failed.Count > 0 ? "\n      Lỗi: " + string.Join("\n      ", failed) : ""));
    }

    /// <summary>Xóa bề mặt và mọi hình đã vẽ của nó.</summary>
    public void Delete(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "xóa");
        if (def == null) return;
        if (!Dialogs.Ask($"Xóa bề mặt \"{def.Name}\" cùng lưới 3D, đường mức đã vẽ của nó?", "ZALDELIA CAD - Xóa bề mặt", true, true)) return;
        using (doc.LockDocument())
        {
            ClearAll(doc.Database, def);
            SurfaceStore.Delete(doc.Database, def.Name);
        }
        SurfaceService.Forget(doc, def.Name);
        Refresh(doc);
        Say(doc, $"Đã xóa bề mặt \"{def.Name}\".");
    }

    /// <summary>Chọn polyline kín làm ranh giới bề mặt rồi dựng lại.</summary>
    public void PickBoundary(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "đặt ranh giới");
        if (def == null) return;
        string? handle = new SurfaceRegionHost(doc).Pick();
        if (handle == null) return;
        def.BoundaryHandle = handle;
        using (doc.LockDocument()) SurfaceStore.Save(doc.Database, def);
        var (built, note) = Rebuild(doc, def);
        Say(doc, $"Đã đặt ranh giới. Bề mặt \"{def.Name}\": {VolumeText.N(built.Tin.TriangleCount)} tam giác{note}.");
    }

    public void DrawMesh(Document doc) => Draw(doc, "vẽ lưới 3D", (db, def, built) =>
        $"Lưới 3D \"{def.Name}\": {VolumeText.N(SurfaceDrawer.DrawMesh(db, def, built.Tin))} tam giác (layer {SurfaceDrawer.MeshLayer(def)}).");

    /// <summary>Bước lưới ô vuông của mặt 3D theo vùng; 0 = tam giác của bề mặt.</summary>
    public double RegionStep { get; set; }

    /// <summary>Mặt 3D chỉ trong polyline kín (C = cửa sổ 2 góc, N = nhiều polyline, K = kiểu tam giác / lưới bước d).</summary>
    public void DrawRegionMesh(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "vẽ mặt 3D theo vùng");
        if (def == null) return;
        Editor ed = doc.Editor;
        var regions = new List<IReadOnlyList<(double X, double Y)>>();
        while (regions.Count == 0)
        {
            var kind = RegionStep > 0 ? $"lưới ô {RegionStep.ToString("0.##", CultureInfo.InvariantCulture)} m" : "tam giác";
            var o = new PromptEntityOptions($"\nChọn polyline kín vùng vẽ mặt 3D ({kind}) [Cuaso/Nhieu/Kieu]: ", "Cuaso Nhieu Kieu");
            o.SetRejectMessage("\nChỉ chọn polyline.");
            foreach (var t in new[] { typeof(Polyline), typeof(Polyline2d), typeof(Polyline3d) }) o.AddAllowedClass(t, true);
            var r = ed.GetEntity(o);
            if (r.Status == PromptStatus.OK) regions.Add(ClosedCurve.Xy(doc.Database, r.ObjectId) ?? throw new UserException(ClosedCurve.NotClosedMessage));
            else if (r.Status != PromptStatus.Keyword) return;
            else if (r.StringResult == "Cuaso")
            {
                var a = ed.GetPoint("\nGóc thứ nhất: ");
                if (a.Status != PromptStatus.OK) return;
                var b = ed.GetCorner("\nGóc đối diện: ", a.Value);
                if (b.Status != PromptStatus.OK) return;
                Point3d p = a.Value.TransformBy(ed.CurrentUserCoordinateSystem), q = b.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                regions.Add(RegionMesh.Rectangle((p.X, p.Y), (q.X, q.Y)));
            }
            else if (r.StringResult == "Nhieu")
            {
                var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn các polyline kín: " },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE") }));
                if (sel.Status != PromptStatus.OK) return;
                var rings = sel.Value.GetObjectIds().Select(id => ClosedCurve.Xy(doc.Database, id)).ToList();
                regions.AddRange(rings.OfType<List<(double X, double Y)>>());
                if (rings.Count > regions.Count) ed.WriteMessage($"\n  Bỏ {rings.Count - regions.Count} polyline không kín.");
            }
            else
            {
                var ko = new PromptKeywordOptions("\nKiểu mặt [Tamgiac/Luoi]", "Tamgiac Luoi");
                ko.Keywords.Default = RegionStep > 0 ? "Luoi" : "Tamgiac";
                var k = ed.GetKeywords(ko);
                if (k.Status != PromptStatus.OK) return;
                if (k.StringResult == "Tamgiac") { RegionStep = 0; continue; }
                var d = ed.GetDouble(new PromptDoubleOptions("\nBước lưới d (m)") { DefaultValue = RegionStep > 0 ? RegionStep : 5, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
                if (d.Status == PromptStatus.OK) RegionStep = d.Value;
            }
        }
        BuiltSurface built = SurfaceService.GetOrBuild(doc, def);
        int n;
        using (doc.LockDocument()) n = SurfaceDrawer.DrawRegionMesh(doc.Database, def, built.Tin, regions, RegionStep);
        Say(doc, $"Mặt 3D theo vùng \"{def.Name}\": {VolumeText.N(n)} {(RegionStep > 0 ? "ô lưới" : "tam giác")} trong {regions.Count} vùng (layer {SurfaceDrawer.RegionMeshLayer(def)}; ranh giới bề mặt không đổi).");
    }

    public void DrawContours(Document doc) => Draw(doc, "vẽ đường mức", (db, def, built) =>
        $"Đường mức \"{def.Name}\" cách {def.ContourInterval:0.##} m: {VolumeText.N(SurfaceDrawer.DrawContours(db, def, built.Tin, built.Data.Breaklines))} nhãn cao độ.");

    /// <summary>Vẽ các điểm số liệu của bề mặt thành điểm cos (layer riêng của bề mặt).</summary>
    public void DrawPoints(Document doc) => Draw(doc, "vẽ điểm cao độ", (db, def, built) =>
    {
        string layerName = PluginLayers.Surface(def.Name, "DIEM_COS");
        SurfaceDrawer.Clear(db, layerName);
        CosSettings cos = CosAutoUpdater.SettingsOf(doc);
        using (CosAutoUpdater.Suspend(db))
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            ObjectId defId = CosPointBlock.Ensure(db, tr, cos.Decimals);
            CosAutoUpdater.KnownDefinition(db, defId);
            ObjectId layer = SurfaceDrawer.EnsureLayer(db, tr, layerName, 2);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            int i = 0;
            foreach (P3 p in built.Data.Points)
                CosPointBlock.Insert(db, tr, ms, defId, layer, p.X, p.Y, p.Z, (++i).ToString(CultureInfo.InvariantCulture), "",
                    cos.TextHeight, cos.Decimals, cos.ShowStt, cos.ShowCode);
            tr.Commit();
        }
        return $"Đã vẽ {VolumeText.N(built.Data.Points.Count)} điểm cao độ của \"{def.Name}\" (layer {layerName}).";
    });

    /// <summary>Xóa mọi hình đã vẽ của bề mặt (lưới, đường mức, nhãn, điểm).</summary>
    public void ClearGraphics(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "xóa hình");
        if (def == null) return;
        int n;
        using (doc.LockDocument()) n = ClearAll(doc.Database, def);
        Say(doc, $"Đã xóa {VolumeText.N(n)} đối tượng đã vẽ của \"{def.Name}\".");
    }

    public void ClearMesh(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "xóa lưới 3D");
        if (def == null) return;
        int n;
        using (doc.LockDocument()) n = SurfaceDrawer.Clear(doc.Database, SurfaceDrawer.MeshLayer(def));
        Say(doc, $"Đã xóa lưới 3D của \"{def.Name}\" ({VolumeText.N(n)} đối tượng).");
    }

    public void View3D(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "xem 3D");
        if (def == null) return;
        Viewer3DWindow.Open(new[] { SurfaceService.GetOrBuild(doc, def) });
    }

    /// <summary>Kiểm tra số liệu điểm của bề mặt (cao độ 0, trùng, đột biến, vùng tách rời).</summary>
    public void Check(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "kiểm tra số liệu");
        if (def == null) return;
        BuiltSurface built = SurfaceService.GetOrBuild(doc, def);
        var issues = DataChecker.Check(built.Data.Points);
        issues.AddRange(DataChecker.Islands(built.Data.Points));
        issues.AddRange(DataChecker.ZeroBreaklines(built.Data.Breaklines));
        Say(doc, issues.Count == 0
            ? $"Bề mặt \"{def.Name}\": số liệu không có gì bất thường ({VolumeText.N(built.Data.Points.Count)} điểm)."
            : $"Bề mặt \"{def.Name}\": {issues.Count} vị trí cần xem — đã khoanh đỏ (layer {IssueLayer}) và liệt kê trên bảng ZALDELIA.");
        if (issues.Count > 0) ShowIssues(doc, issues, Math.Max(2 * def.TextHeight, 1));
    }

    /// <summary>Phóng tới vị trí lỗi đang chọn trên bảng.</summary>
    public void ZoomIssue(Document doc)
    {
        IssueRow row = SelectedIssue ?? Issues.FirstOrDefault()
            ?? throw new UserException("Chưa có vị trí cần xem — chạy Kiểm tra (ZALDELIA_LT_KIEMTRA) trước.");
        P3 p = row.Issue.Point;
        double r = Math.Max(_issueRadius * 5, 5);
        ViewHelper.ZoomTo(doc.Editor, new Rect2(p.X - r, p.Y - r, p.X + r, p.Y + r));
        Say(doc, $"{row.Kind} tại ({p.X:0.###}, {p.Y:0.###}, {p.Z:0.###}): {row.Message}");
    }

    /// <summary>Xóa các đường gãy trùng nhau trên các layer của bề mặt (giữ lại một).</summary>
    public void FixDuplicates(Document doc)
    {
        SurfaceDefinition? def = ResolveSurface(doc, "sửa nét trùng");
        if (def == null) return;
        var layers = new HashSet<string>(def.BreaklineLayers.Concat(def.PointLayers), StringComparer.OrdinalIgnoreCase);
        var ids = new List<ObjectId>();
        using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Curve c && layers.Contains(c.Layer)) ids.Add(id);
            tr.Commit();
        }
        var found = Utilities.DuplicateService.Find(doc.Database, ids, 0.001);
        int erased = found.ToDelete.Count == 0 ? 0 : Utilities.DuplicateService.Erase(doc, found.ToDelete.Select(d => d.Item1));
        if (erased > 0) Rebuild(doc, def);
        Say(doc, erased == 0 ? $"Không có nét trùng trên các layer của \"{def.Name}\"."
            : $"Đã xóa {erased} nét trùng ({found.KindSummary()}) và dựng lại \"{def.Name}\". U để hoàn tác.");
    }

    /// <summary>
    /// Nhập điểm từ tệp TXT / CSV (Tên, X = Bắc, Y = Đông, Z[, Mã]) thành điểm cos trên layer
    /// TD-DIEM_COS.
    /// </summary>
    public void ImportPoints(Document doc)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "ZALDELIA CAD - Nhập điểm đo", Filter = "Tệp điểm (*.txt;*.csv)|*.txt;*.csv|Mọi tệp (*.*)|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        var points = ReadPoints(File.ReadAllLines(dlg.FileName));
        if (points.Count == 0) throw new UserException("Không đọc được điểm nào (mỗi dòng: Tên, X, Y, Z, Mã — X = Bắc).");
        Database db = doc.Database;
        CosSettings cos = CosAutoUpdater.SettingsOf(doc);
        using (doc.LockDocument())
        using (CosAutoUpdater.Suspend(db))
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            ObjectId defId = CosPointBlock.Ensure(db, tr, cos.Decimals);
            CosAutoUpdater.KnownDefinition(db, defId);
            ObjectId layer = SurfaceDrawer.EnsureLayer(db, tr, CosPointBlock.DefaultLayer, 2);
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (var (name, n, e, z, code) in points)
                CosPointBlock.Insert(db, tr, ms, defId, layer, e, n, z, name, code, cos.TextHeight, cos.Decimals, cos.ShowStt, cos.ShowCode);
            tr.Commit();
        }
        Say(doc, $"Đã nhập {VolumeText.N(points.Count)} điểm từ {Path.GetFileName(dlg.FileName)} (layer {CosPointBlock.DefaultLayer}).");
    }

    /// <summary>Lines "name, X(north), Y(east), Z[, code]" split by comma, semicolon, tab or blanks; other lines are skipped.</summary>
    internal static List<(string Name, double N, double E, double Z, string Code)> ReadPoints(IEnumerable<string> lines)
    {
        var result = new List<(string, double, double, double, string)>();
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            string[] f = line.Split(new[] { ',', ';', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 4) continue;
            if (!Numbers.TryParse(f[1], out double n) || !Numbers.TryParse(f[2], out double e) || !Numbers.TryParse(f[3], out double z)) continue;
            result.Add((f[0], n, e, z, f.Length > 4 ? f[4] : ""));
        }
        return result;
    }

    // ── helpers ───────────────────────────────────────────────────────────────

    private void Finish(Document doc, SurfaceDialogResult r, string verb)
    {
        SurfaceDefinition def = r.Definition;
        BuiltSurface built = SurfaceService.Build(doc, def);
        var drawn = new List<string>();
        using (doc.LockDocument())
        {
            if (r.DrawMesh) { SurfaceDrawer.DrawMesh(doc.Database, def, built.Tin); drawn.Add("lưới 3D"); }
            if (r.DrawContours) { SurfaceDrawer.DrawContours(doc.Database, def, built.Tin, built.Data.Breaklines); drawn.Add("đường mức"); }
        }
        Refresh(doc);
        SelectedSurface = Surfaces.FirstOrDefault(s => s.Name == def.Name) ?? SelectedSurface;
        Say(doc, $"{verb} bề mặt \"{def.Name}\": {VolumeText.N(built.Data.Points.Count)} điểm, {VolumeText.N(built.Tin.TriangleCount)} tam giác"
            + (drawn.Count > 0 ? ", đã vẽ " + string.Join(" và ", drawn) : "") + "." + Warnings(built));
    }

    private void Draw(Document doc, string what, Func<Database, SurfaceDefinition, BuiltSurface, string> draw)
    {
        SurfaceDefinition? def = ResolveSurface(doc, what);
        if (def == null) return;
        BuiltSurface built = SurfaceService.GetOrBuild(doc, def);
        string msg;
        using (doc.LockDocument()) msg = draw(doc.Database, def, built);
        Say(doc, msg);
    }

    private static int ClearAll(Database db, SurfaceDefinition def) =>
        new[] { SurfaceDrawer.MeshLayer(def), SurfaceDrawer.MajorLayer(def), SurfaceDrawer.MinorLayer(def), SurfaceDrawer.LabelLayer(def),
                SurfaceDrawer.LevelLayer(def), PluginLayers.Surface(def.Name, "DIEM_COS") }
            .Sum(l => SurfaceDrawer.Clear(db, l));

    private static bool HasEntities(Database db, string layer)
    {
        using Transaction tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        bool any = ms.Cast<ObjectId>().Any(id => tr.GetObject(id, OpenMode.ForRead) is Entity e
            && e.Layer.Equals(layer, StringComparison.OrdinalIgnoreCase));
        tr.Commit();
        return any;
    }

    private static string Warnings(BuiltSurface built) =>
        built.Result.Warnings.Count > 0 ? "\n      " + string.Join("\n      ", built.Result.Warnings) : "";

    private static void Say(Document doc, string msg)
    {
        doc.Editor.WriteMessage("\n[ZALDELIA] " + msg + "\n");
        Log.Info(msg);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
