/*
 * The section set in plan and its life cycle: tags of the drawn items, the section lines drawn in
 * plan (DrawPlan), the lines and boundary read back from the drawing after hand edits (SyncLines,
 * SyncBoundary), adding a line, rebuilding the lines from the axis, drawing all sections afresh,
 * renaming and deleting a set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

public static partial class SectionService
{
    /// <summary>Tag of one line's drawn section: the sheet tag, then the line name.</summary>
    internal static string LineTag(SectionSet s, SectionLine line) => SheetTag(s) + "|" + line.Name;

    /// <summary>Tag of the design drawn on one line's section.</summary>
    internal static string DesignTag(SectionSet s, SectionLine line) => "MC_KH|" + s.Name + "|" + line.Name;

    /// <summary>The terrain an edge block is measured against: the two surfaces and the pad's boundary.</summary>
    internal record struct EdgeTerrain(TinModel tb, TinModel ta, IReadOnlyList<(double X, double Y)> boundary);

    static SectionVolumeRow EdgeRow(SectionResult edge, SectionResult inner, double manual, bool first,
        TinModel tb, TinModel ta, IReadOnlyList<(double X, double Y)> boundary)
    {
        var terrain = new EdgeTerrain(tb, ta, boundary);
        return EdgeRow(edge, inner, manual, first, ref terrain);
    }

    /// <summary>
    /// Vẽ các tuyến của hệ trên mặt bằng (layer MC-TUYEN, tên ở hai đầu). Tuyến là polyline do người
    /// dùng vẽ thì giữ nguyên đường của họ, chỉ ghi tên; đường cũ do ZALDELIA vẽ được thay.
    /// </summary>
    public static void DrawPlan(Document doc, SectionSet set)
    {
        using var _ = doc.LockDocument();
        Database db = doc.Database;
        string plan = PlanTag(set);
        var old = DrawHelper.Collect(db, t => t == plan);
        var oldHandles = new HashSet<string>(old.Select(id => id.Handle.ToString()), StringComparer.OrdinalIgnoreCase);
        using var d = new DrawHelper(db, plan);
        double th = set.TextHeight;
        foreach (SectionLine line in set.Lines)
        {
            var xy = line.Xy();
            if (xy.Count < 2) continue;
            bool users = line.Handle.Length > 0 && !oldHandles.Contains(line.Handle) && DrawHelper.XyByHandle(db, line.Handle) != null;
            if (!users) line.Handle = d.Poly(xy, LineLayer).Handle.ToString();
            d.Text(line.Name, xy[0].X, xy[0].Y, th, LineLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
            d.Text(line.Name + "'", xy[^1].X, xy[^1].Y, th, LineLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBottom);
        }
        foreach (ObjectId o in old) DrawHelper.Erase(d.Tr, o);
        d.Commit();
    }

    /// <summary>
    /// Đọc lại các tuyến từ bản vẽ (tuyến bị kéo/sửa tay): điểm theo đường của tuyến; tuyến đã đổi
    /// thì tính lại lý trình theo trục, rồi sắp lại thứ tự.
    /// </summary>
    public static void SyncLines(Database db, SectionSet set)
    {
        var axis = set.HasAxis ? AxisOf(db, set) : null;
        foreach (SectionLine line in set.Lines.Where(l => l.Handle.Length > 0))
        {
            var xy = DrawHelper.XyByHandle(db, line.Handle);
            if (xy == null || xy.Count < 2 || xy.SequenceEqual(line.Xy())) continue;
            line.Points = xy.Select(p => new[] { p.X, p.Y }).ToList();
            if (axis != null && axis.Count >= 2) line.Station = SectionLayout.LineChainage(axis, xy.Select(p => (p.X, p.Y)).ToList());
        }
        if (set.HasAxis) set.Lines = set.Lines.OrderBy(l => l.Station).ToList();
        else SectionLayout.OrderLoose(set.Lines);
    }

    /// <summary>Đọc lại biên của hệ từ polyline biên (nếu còn).</summary>
    public static void SyncBoundary(Database db, SectionSet set)
    {
        if (set.BoundaryHandle.Length == 0) return;
        var xy = DrawHelper.XyByHandle(db, set.BoundaryHandle);
        if (xy != null && xy.Count >= 3) set.Boundary = xy.Select(p => new[] { p.X, p.Y }).ToList();
    }

    /// <summary>
    /// Thêm một tuyến (<paramref name="handle"/> = polyline của người dùng, rỗng = ZALDELIA vẽ), đặt
    /// tên kế tiếp nếu không cho tên, vẽ lại mặt bằng và lưu hệ.
    /// </summary>
    public static SectionLine AddLine(Document doc, SectionSet set, IReadOnlyList<(double X, double Y)> pts, string handle, string name = null)
    {
        var names = new HashSet<string>(set.Lines.Select(l => l.Name));
        var line = new SectionLine
        {
            Name = SectionNaming.Unique(string.IsNullOrWhiteSpace(name) ? SectionLayout.NextName(set.Lines) : name.Trim(), names),
            Points = pts.Select(p => new[] { p.X, p.Y }).ToList(),
            Handle = handle ?? "",
        };
        set.Lines.Add(line);
        if (set.HasAxis)
        {
            line.Station = SectionLayout.LineChainage(AxisOf(doc.Database, set), pts.Select(p => (p.X, p.Y)).ToList());
            set.Lines = set.Lines.OrderBy(l => l.Station).ToList();
        }
        else SectionLayout.OrderLoose(set.Lines);
        DrawPlan(doc, set);
        Save(doc.Database, set);
        return line;
    }

    /// <summary>
    /// Dựng lại các tuyến theo trục và thông số hiện tại (tuyến do người dùng vẽ giữ nguyên), vẽ lại
    /// mặt bằng, lưu. Trả tên các tuyến có kế hoạch / sửa tay mà không còn.
    /// </summary>
    public static List<string> Rebuild(Document doc, SectionSet set)
    {
        Database db = doc.Database;
        string plan = PlanTag(set);
        var ours = new HashSet<string>(DrawHelper.Collect(db, t => t == plan).Select(id => id.Handle.ToString()), StringComparer.OrdinalIgnoreCase);
        var fresh = AxisLines(set, AxisOf(db, set), AutoTins(doc, set));
        // Lines on the user's own polylines stay; lines ZALDELIA drew (or without a curve) are regenerated.
        var (lines, lost) = SectionLayout.Rebuild(set.Lines, fresh,
            l => l.Handle.Length > 0 && !ours.Contains(l.Handle) && DrawHelper.XyByHandle(db, l.Handle) != null);
        set.Lines = lines;
        DrawPlan(doc, set);
        Save(db, set);
        return lost;
    }

    /// <summary>Tính và vẽ mới mọi mặt cắt của hệ (xóa bản vẽ mặt cắt cũ của hệ).</summary>
    public static List<SectionResult> Draw(Document doc, SectionSet set, IReadOnlyDictionary<string, TinModel> tins,
        (double W, double H)? level)
    {
        using var _ = doc.LockDocument();
        SyncDesigns(doc.Database, set, doc.Editor);
        var sums = Checksums(tins);
        var bores = SectionBores.Load(doc, set, doc.Editor);
        var results = Compute(set, tins);
        string sheet = SheetTag(set), design = "MC_KH|" + set.Name + "|";
        var old = DrawHelper.Collect(doc.Database, t => t == sheet || t.StartsWith(sheet + "|", StringComparison.Ordinal)
            || t.StartsWith(design, StringComparison.Ordinal));
        return DrawFresh(doc, set, results, sums, bores, level, old, sheet);
    }

    /// <summary>Đổi tên hệ: bản vẽ mặt cắt và bảng của tên cũ bỏ đi (vẽ lại sau), mặt bằng vẽ lại theo tên mới.</summary>
    public static void Rename(Document doc, SectionSet set, string newName)
    {
        Database db = doc.Database;
        string oldName = set.Name;
        using (doc.LockDocument())
        {
            ClearSheets(db, set);
            DrawHelper.Clear(db, PlanTag(set));
        }
        set.Name = newName.Trim();
        foreach (SectionLine line in set.Lines.Where(l => l.Handle.Length > 0 && DrawHelper.XyByHandle(db, l.Handle) == null)) line.Handle = "";
        DrawPlan(doc, set);
        Save(db, set, oldName);
    }

    /// <summary>Xóa hệ: mặt cắt, bảng, tuyến do ZALDELIA vẽ và bản ghi; polyline của người dùng giữ nguyên.</summary>
    public static void DeleteSet(Document doc, SectionSet set)
    {
        Database db = doc.Database;
        using (doc.LockDocument())
        {
            ClearSheets(db, set);
            DrawHelper.Clear(db, PlanTag(set));
            Delete(db, set.Name);
        }
    }
}
