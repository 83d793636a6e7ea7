/*
 * Section sets (named groups of section lines) are kept as JSON records in a drawing dictionary
 * and handled here. Reading runs ListRaw, then UpgradeMethod, then Prune, then List. Creating runs
 * CreateFromAxis, which calls SyncEdgeAxis, then AutoTins, then AxisLines, then DrawPlan and Save.
 * AxisLines either splits the boundary ring when the set follows its edge, or places
 * perpendiculars along the axis and optionally widens them from two terrain TINs. EdgeAxis and
 * Prune modify the set they are given, so callers must save it for those changes to last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Acap = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Tuyến mặt cắt theo trục hoặc theo ven rìa, lưu ngay trong bản vẽ.</summary>
public static partial class SectionService
{
    /// <summary>
    /// Dictionary key that DwgJsonStore uses for every save, list and delete of section sets, so
    /// all sets share one dictionary.
    /// </summary>
    public const string Dict = "ZALDELIA_LOTHIEN_MATCAT";
    public const string LineLayer = "MC-TUYEN";
    public const string GridLayer = "MC-LUOI";
    public const string NoteLayer = "MC-GHI_CHU";
    public const string CutLayer = "MC-TO_DAO";
    public const string FillLayer = "MC-TO_DAP";
    public const string FrameLayer = "MC-TUYEN_BAO";
    public const string DesignLayer = "MC-KE_HOACH";
    public const string LevelLayer = "MC-MUC";
    public const string PlanLimitLayer = "MC-GH_KH_NAM";
    public const string DesignLimitLayer = "MC-GH_THIET_KE";
    public const string SheetLayer = "MC-KHUNG_TO";
    public const string CoalLayer = "MC-TO_THAN";
    // Vách, trụ và lộ vỉa than.
    public const string RoofLayer = "MC-VACH_VIA";
    public const string FloorLayer = "MC-TRU_VIA";
    public const string OutcropMarkLayer = "MC-LO_VIA";
    public const string EdgeName = "Ven rìa";

    /// <summary>7 cho mặt trước, 1 cho mặt sau, các mặt còn lại lần lượt theo bảng màu.</summary>
    private static short ColorFor(SectionSet set, List<string> surfaces, int i)
    {
        if (surfaces[i] == set.Before) return 7;
        if (surfaces[i] == set.After) return 1;
        // Counts the earlier surfaces that are neither Before nor After, so only the extra
        // surfaces move through Palette. Example: for [A, Before, B, After, C] and i = 4, the
        // extras before C are A and B, so C gets Palette[2 % Palette.Length].
        int extra = surfaces.Take(i).Count(n => n != set.Before && n != set.After);
        return Palette[extra % Palette.Length];
    }

    /// <summary>Mọi mặt cắt trong bản vẽ, đã bỏ những tuyến có đường bị xóa và những mặt cắt không còn tuyến nào.
    /// Sắp xếp theo tên.</summary>
    public static List<SectionSet> List(Database db) =>
        ListRaw(db).Select(s => Prune(db, s)).Where(s => s.Lines.Count > 0).OrderBy(s => s.Name).ToList();

    /// <summary>Mọi mặt cắt trong bản vẽ, mỗi cái đổi cách tính khối lượng thì đổi luôn; chưa qua Prune.</summary>
    public static List<SectionSet> ListRaw(Database db) =>
        DwgJsonStore.List<SectionSet>(db, Dict).Select(s => UpgradeMethod(db, s)).ToList();

    private static SectionSet UpgradeMethod(Database db, SectionSet s)
    {
        // A null message means nothing needs reporting, and the set is returned unchanged.
        string msg = SectionVolumeMethods.Upgrade(s);
        if (msg is null) return s;

        // Nói một lần một bản vẽ, bằng không mỗi lần dựng lại nhãn là một dòng → thanh dòng lệnh đầy rác.
        string key = db.UnmanagedObject.ToInt64() + "|" + s.Name;
        lock (_upgradeSaid)
        {
            // HashSet.Add returns false when the key is already there, which skips the repeat
            // message; the lock guards the shared static set.
            if (!_upgradeSaid.Add(key))
            {
                return s;
            }
        }

        Log.Info(msg);
        // There may be no active document; any failure to write to the editor is logged instead of
        // being rethrown, except out-of-memory.
        try { Acap.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[ZALDELIA] " + msg + "\n"); }
        catch (Exception e) when (e is not OutOfMemoryException) { Log.Info("Không ghi được dòng lệnh: " + e.Message); }
        return s;
    }

    /// <summary>
    /// These three titles also form the "KL_BANG|" tags that ClearSheets matches, so a change here
    /// stops old tables from being cleared.
    /// </summary>
    public static string TableTitle(SectionSet s) => "KHỐI LƯỢNG THEO MẶT CẮT - " + s.Name.ToUpperInvariant();

    public static string SheetLevelTitle(SectionSet s) => "BẢNG KHỐI LƯỢNG THEO MỨC - " + s.Name.ToUpperInvariant();

    public static string ParamTitle(SectionSet s) => "BẢNG THAM SỐ MẶT CẮT - " + s.Name.ToUpperInvariant();

    /// <summary>Xóa bản vẽ mặt cắt và các bảng của riêng mặt cắt này.</summary>
    public static int ClearSheets(Database db, SectionSet s)
    {
        string sheet = SheetTag(s);
        string linePrefix = sheet + "|";
        string designPrefix = "MC_KH|" + s.Name + "|";
        string table = "KL_BANG|" + TableTitle(s);
        string param = "KL_BANG|" + ParamTitle(s);
        string level = "KL_BANG|" + SheetLevelTitle(s);
        // Exact tags match the sheet and the three tables; prefixes match the per-line sheet items
        // and the "MC_KH|" design items. PlanTag items are not matched, so the plan lines survive
        // a clear.
        return DrawHelper.Clear(db, t => t == sheet || t == table || t == param || t == level
            || t.StartsWith(linePrefix, StringComparison.Ordinal) || t.StartsWith(designPrefix, StringComparison.Ordinal));
    }

    /// <summary>Bỏ những tuyến mà đường vẽ đã bị xóa khỏi bản vẽ; mặt cắt không theo trục thì sắp lại thứ tự tuyến.</summary>
    public static SectionSet Prune(Database db, SectionSet set)
    {
        // Lines with an empty handle were never tied to an entity and are kept; only lines whose
        // handle no longer resolves are removed.
        set.Lines.RemoveAll(l => l.Handle.Length > 0 && DrawHelper.XyByHandle(db, l.Handle) is null);
        // Sets that have an axis keep station order; sets without one are reordered by
        // SectionLayout.OrderLoose.
        if (!set.HasAxis) SectionLayout.OrderLoose(set.Lines);
        return set;
    }

    /// <summary>Lưu mặt cắt vào dictionary của bản vẽ; <paramref name="oldName"/> khi đổi tên.</summary>
    public static void Save(Database db, SectionSet set, string oldName = null) => DwgJsonStore.Save(db, Dict, set.Name, set, oldName);

    public static void Delete(Database db, string name) => DwgJsonStore.Delete(db, Dict, name);

    /// <summary>
    /// Tag of the plan-view line entities; ClearSheets does not match it.
    /// </summary>
    internal static string PlanTag(SectionSet s) => "MC_TUYEN|" + s.Name;

    private static string SheetTag(SectionSet s) => "MC_VE|" + s.Name;

    /// <summary>Tạo mặt cắt mới từ trục với khoảng cách tuyến và bề rộng hai bên.</summary>
    public static SectionSet CreateFromAxis(Autodesk.AutoCAD.ApplicationServices.Document doc, string name,
        List<(double x, double y)> axis, string axisHandle, double spacing, double left, double right) =>
        CreateFromAxis(doc, new SectionSet { Name = name, Spacing = spacing, LeftWidth = left, RightWidth = right }, axis, axisHandle);

    /// <summary>Dùng nguyên bộ thông số người dùng vừa nhập. <paramref name="axis"/>
    /// là trục ĐÃ chọn trên bản vẽ; <paramref name="axisHandle"/> để bám sau.</summary>
    public static SectionSet CreateFromAxis(Autodesk.AutoCAD.ApplicationServices.Document doc, SectionSet set,
        List<(double x, double y)> axis, string axisHandle)
    {
        set.AxisHandle = axisHandle;
        // A default style is filled in only when none is set, so a style the caller chose is kept.
        set.Style ??= SectionPresets.DefaultStyle();
        set.Axis = axis.Select(p => new[] { p.x, p.y }).ToList();
        // This must run before AxisLines, because it replaces set.Axis with the edge axis and may
        // re-detect the split points that AxisLines reads.
        SyncEdgeAxis(doc, set);
        set.Lines = AxisLines(set, axis, AutoTins(doc, set));
        // The throw comes before drawing and saving, so a failed creation leaves nothing in the
        // drawing.
        if (set.Lines.Count == 0) throw new UserException("Trục quá ngắn hoặc khoảng lý trình rỗng — không đặt được tuyến nào.");

        DrawPlan(doc, set);
        Save(doc.Database, set);
        return set;
    }

    /// <summary>Các tuyến của mặt cắt: theo ven rìa khi có, không thì vuông góc với trục; bề rộng tự động nếu có hai mặt.</summary>
    public static List<SectionLine> AxisLines(SectionSet set, IReadOnlyList<(double x, double y)> axis,
        (TinModel before, TinModel after)? tins = null)
    {
        var lines = new List<SectionLine>();
        var used = new HashSet<string>();
        int index = 0;

        // EdgeAxis can return a non-null axis only when a boundary exists. This branch ignores the
        // axis argument and the TINs.
        var edge = EdgeAxis(set);
        var boundary = edge is null ? null : set.BoundaryXy();
        if (boundary is not null)
        {
            var ring = SectionEdgeSplit.Ring(boundary);
            // When the axis is reversed, head and tail are swapped so stations run in the chosen
            // direction.
            var (head, tail) = set.AxisReversed ? (set.SplitTail, set.SplitHead) : (set.SplitHead, set.SplitTail);
            foreach (var (station, pts) in SectionEdgeSplit.Lines(ring, Oriented(set, edge), head, tail, set.Spacing))
            {
                // The index advances for every line, and Unique checks against every name used so
                // far, so duplicate generated names are made distinct.
                string name = SectionNaming.Unique(set.Naming.NameAt(index++, station), used);
                used.Add(name);
                lines.Add(new SectionLine { Name = name, Points = pts.Select(p => new[] { p.Item1, p.Item2 }).ToList(), Station = station });
            }
            return lines;
        }

        axis = Oriented(set, axis);
        // A StationTo of zero or less is passed as NaN, not as an end station of zero.
        var perps = SectionLayout.Perpendiculars(axis, set.Spacing, set.LeftWidth, set.RightWidth, set.IncludeEnd,
            set.StationFrom, set.StationTo > 0 ? set.StationTo : double.NaN, set.AtVertices, set.BoundaryXy());

        // Điểm trên trục và hướng đơn vị sang trái của từng tuyến.
        var frames = perps.Select(p =>
        {
            // Item2 is end a and Item3 is end b, so u is the unit vector from b toward a. The
            // frame point is a moved back by LeftWidth. Example: a=(0,10), b=(0,-5), LeftWidth 10
            // gives len 15, u=(0,1) and point (0,0). A zero-length line gives u=(0,0).
            double len = Math.Sqrt((p.Item3.Item1 - p.Item2.Item1) * (p.Item3.Item1 - p.Item2.Item1)
                + (p.Item3.Item2 - p.Item2.Item2) * (p.Item3.Item2 - p.Item2.Item2));
            double ux = len > 1e-9 ? (p.Item2.Item1 - p.Item3.Item1) / len : 0;
            double uy = len > 1e-9 ? (p.Item2.Item2 - p.Item3.Item2) / len : 0;
            return (x: p.Item2.Item1 - ux * set.LeftWidth, y: p.Item2.Item2 - uy * set.LeftWidth, ux, uy);
        }).ToList();

        List<(double, double)?> extents = null;
        double left = set.LeftWidth, right = set.RightWidth;
        // Auto width needs TINs, AutoWidth turned on, no boundary, and a nonzero total fixed
        // width.
        if (tins is { } t && set.AutoWidth && !set.HasBoundary && set.LeftWidth + set.RightWidth > 1e-9)
        {
            var (tb, ta) = t;
            // Lines with a zero direction get no extent and fall back to the common width below.
            extents = frames.Select(f => f.ux != 0 || f.uy != 0
                ? SectionAutoWidth.Extents(f.x, f.y, f.ux, f.uy, tb.TryGetZ, ta.TryGetZ)
                : null).ToList();
            // When no line found an extent, extents is reset to null and every line keeps the
            // fixed widths.
            if (extents.Any(e => e.HasValue))
            {
                // Left and right widths are combined separately, each from the lines that returned
                // an extent.
                left = SectionAutoWidth.Common(extents.Where(e => e.HasValue).Select(e => e.Value.Item1).ToList());
                right = SectionAutoWidth.Common(extents.Where(e => e.HasValue).Select(e => e.Value.Item2).ToList());
            }
            else extents = null;
        }

        for (int i = 0; i < perps.Count; i++)
        {
            var (station, a, b) = perps[i];
            if (extents is not null)
            {
                var f = frames[i];
                // Each side takes the larger of the common width and the line's own extent, so no
                // line is narrower than the common width. Example: common left 40 and own 55 gives
                // 55; a missing extent gives 40.
                double wl = Math.Max(left, extents[i]?.Item1 ?? 0);
                double wr = Math.Max(right, extents[i]?.Item2 ?? 0);
                // Both ends are rebuilt around the frame point, with a on the +u side and b on the
                // −u side, the same as the original ends.
                a = (f.x + f.ux * wl, f.y + f.uy * wl);
                b = (f.x - f.ux * wr, f.y - f.uy * wr);
            }
            string name = SectionNaming.Unique(set.Naming.NameAt(index++, station), used);
            used.Add(name);
            lines.Add(new SectionLine
            {
                Name = name,
                Points = new List<double[]> { new[] { a.Item1, a.Item2 }, new[] { b.Item1, b.Item2 } },
                Station = station
            });
        }
        return lines;
    }

    /// <summary>Trục theo ven rìa; null khi mặt cắt không chia theo rìa hoặc không có biên. Dò lại hai đầu chia khi biên đổi.</summary>
    public static List<(double x, double y)> EdgeAxis(SectionSet set)
    {
        if (!set.EdgeSplit) return null;
        var boundary = set.BoundaryXy();
        if (boundary is null) return null;

        var ring = SectionEdgeSplit.Ring(boundary);
        if (ring.Count < 3) return null;

        // The split points are detected again when the ring's vertex count differs from the stored
        // count, or when a stored head or tail is invalid for the current ring. This writes to the
        // set, which then needs saving.
        bool redetect = set.EdgeRingCount != ring.Count
            || (set.SplitHead is not null && !SectionEdgeSplit.Valid(set.SplitHead, ring.Count))
            || (set.SplitTail is not null && !SectionEdgeSplit.Valid(set.SplitTail, ring.Count));
        if (redetect)
        {
            (set.SplitHead, set.SplitTail) = SectionEdgeSplit.Detect(ring);
            set.EdgeRingCount = ring.Count;
        }
        return SectionEdgeSplit.Axis(ring, set.SplitHead, set.SplitTail);
    }

    /// <summary>Mặt cắt ven rìa: ghi trục theo rìa vào mặt cắt và cập nhật polyline trục hai đỉnh.</summary>
    private static void SyncEdgeAxis(Autodesk.AutoCAD.ApplicationServices.Document doc, SectionSet set)
    {
        var axis = EdgeAxis(set);
        if (axis is null) return;

        set.Axis = axis.Select(p => new[] { p.x, p.y }).ToList();
        // Only the stored snapshot changes when there is no handle.
        if (set.AxisHandle.Length > 0)
        {
            try
            {
                var db = doc.Database;
                // The handle is parsed as hexadecimal; a bad string raises FormatException, which
                // the catch below absorbs, and set.Axis stays updated either way.
                var id = db.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(set.AxisHandle, 16)), 0);
                if (!id.IsNull && !id.IsErased)
                {
                    using var _l = doc.LockDocument();
                    using var tr = db.TransactionManager.StartTransaction();
                    // Only a two-vertex polyline is moved, and only the first two axis points are
                    // used. Any other entity is left as it is, though the transaction is still
                    // committed.
                    if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Polyline pl
                        && pl.NumberOfVertices == 2)
                    {
                        pl.UpgradeOpen();
                        pl.SetPointAt(0, new Autodesk.AutoCAD.Geometry.Point2d(axis[0].x, axis[0].y));
                        pl.SetPointAt(1, new Autodesk.AutoCAD.Geometry.Point2d(axis[1].x, axis[1].y));
                    }
                    tr.Commit();
                }
            }
            catch (Exception ex) when (ex is FormatException or Autodesk.AutoCAD.Runtime.Exception) { }
        }
    }

    /// <summary>Tin đã lọc nền cho bề rộng tự động; null nếu không dùng được (tắt, không mặt yêu cầu, tên trống/nhầm/trùng).</summary>
    public static (TinModel before, TinModel after)? AutoTins(Autodesk.AutoCAD.ApplicationServices.Document doc, SectionSet set)
    {
        // Each listed case returns null, so AxisLines keeps the fixed widths.
        if (!set.AutoWidth || set.HasBoundary || set.Before.Length == 0 || set.After.Length == 0 || set.Before == set.After) return null;
        var defs = SurfaceStore.List(doc.Database);
        var b = defs.FirstOrDefault(d => d.Name == set.Before); if (b is null) return null;
        var a = defs.FirstOrDefault(d => d.Name == set.After); if (a is null) return null;
        // GetOrBuild is called for each surface found by name; the first definition with a
        // matching name wins.
        return (SurfaceService.GetOrBuild(doc, b).Tin, SurfaceService.GetOrBuild(doc, a).Tin);
    }

    /// <summary>Trục theo hướng đã chọn: đảo thứ tự đỉnh khi trục bị đảo.</summary>
    public static IReadOnlyList<(double x, double y)> Oriented(SectionSet set, IReadOnlyList<(double x, double y)> raw) => set.AxisReversed ? raw.Reverse().ToList() : raw;

    /// <summary>Trục mặt cắt: theo handle trước, không được mới dùng bản chụp đã lưu.</summary>
    public static List<(double x, double y)> AxisOf(Database db, SectionSet set)
    {
        if (set.AxisHandle.Length > 0)
        {
            var live = DrawHelper.XyByHandle(db, set.AxisHandle);
            // A live entity must give at least two points; otherwise the saved snapshot is used,
            // and null is returned when that has fewer than two points.
            if (live is not null && live.Count >= 2) return live;
        }
        return set.Axis.Count >= 2 ? set.Axis.Select(p => (p[0], p[1])).ToList() : null;
    }
}
