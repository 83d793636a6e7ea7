/*
 * Keeps haul-road designs per drawing and turns each one into a computed road. Compute reads the
 * centreline's X/Y and bulges (ReadAxis), re-matches the stored PIs to it, and builds a ground
 * sampler from either a TIN surface or elevated lines (Ground). It then runs RoadEngine and writes
 * a signature made of the axis hash and the ground stamp back into the design. IsStale rebuilds
 * the same signature and compares it with the stored one. Pick finds a design from a clicked
 * entity, either by its axis handle or by the "DM|name|part" tag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.MineRoad.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.MineRoad;

/// <summary>
/// Cầu nối tuyến đường mỏ ↔ bản vẽ: đọc tim, đọc mặt đất (TIN bề mặt hay đường
/// đồng mức), ghép thiết kế↔tim, mẫu tiết diện, ký hiệu. Thiết kế lưu trong
/// <see cref="DwgJsonStore"/> (theo từng bản vẽ); mẫu/option lưu SettingsStore.
/// </summary>
public static class RoadService
{
    /// <summary>
    /// Dictionary key under which DwgJsonStore keeps every design of the drawing, one entry per
    /// design name.
    /// </summary>
    public const string Dict = "ZALDELIA_DUONGMO";
    public const string PresetFile = "duong-mo";

    public static List<RoadDesign> List(Database db) => DwgJsonStore.List<RoadDesign>(db, Dict);
    public static void Save(Database db, RoadDesign d, string? oldName = null) => DwgJsonStore.Save(db, Dict, d.Name, d, oldName);
    public static void Delete(Database db, string name) => DwgJsonStore.Delete(db, Dict, name);

    // "DM|<tên>|<phần>" — tag của hình vẽ để Pick tìm ngược lại tuyến đường.
    public static string Tag(RoadDesign d, string part) => "DM|" + d.Name + "|" + part;

    public static string? NameFromTag(string? tag)
    {
        // The middle field is the road name, e.g. "DM|Tuyến 1|3d" splits into three parts and
        // returns "Tuyến 1"; anything without the prefix or with fewer than three fields gives
        // null.
        if (tag is not null && tag.StartsWith("DM|", StringComparison.Ordinal)
            && tag.Split('|') is { Length: >= 3 } a) return a[1];
        return null;
    }

    /// <summary>Tên tuyến tiếp theo trống trong bản vẽ (Tuyến 1..n).</summary>
    public static string NextName(Database db)
    {
        // The comparison ignores case, so with "Tuyến 1" and "tuyến 2" present the loop stops at i
        // = 3 and returns "Tuyến 3".
        var used = List(db).Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        int i = 1;
        while (used.Contains("Tuyến " + i)) i++;
        return "Tuyến " + i;
    }

    public static List<RoadPreset> LoadPresets()
    {
        var st = SettingsStore.Load<RoadPresetStore>(PresetFile);
        // An empty store is seeded with the defaults and written back, so later calls read the
        // saved list instead of regenerating it.
        if (st.Presets.Count == 0)
        {
            st.Presets = RoadPreset.Defaults();
            SettingsStore.Save(PresetFile, st); // lần chạy đầu, mẫu mồi ghi sẵn
        }
        return st.Presets;
    }

    public static void SavePresets(List<RoadPreset> p) => SettingsStore.Save(PresetFile, new RoadPresetStore { Presets = p });

    /// <summary>Thiết kế mới, khởi điểm theo mẫu đầu tiên + bề mặt đầu tiên trong bản vẽ.</summary>
    public static RoadDesign New(Database db, string handle)
    {
        var d = new RoadDesign { Name = NextName(db), AxisHandle = handle };
        LoadPresets().FirstOrDefault()?.ApplyTo(d);
        // With no surface in the drawing this stays empty, and Ground then reports that no surface
        // is chosen.
        d.Surface = SurfaceStore.List(db).Select(x => x.Name).FirstOrDefault() ?? "";
        return d;
    }

    // ===== đọc tim (mặt bằng X/Y, không đọc cao độ) =====

    /// <summary>
    /// Đọc tim tuyến từ bản vẽ: đỉnh X/Y và bulge từng đoạn (0 = thẳng). LWPOLYLINE: bulge nhân dấu
    /// pháp tuyến (pháp tuyến âm → đảo dấu). Polyline2d/3d và Line không có cung → bulge rỗng.
    /// </summary>
    public static (List<(double X, double Y)> Verts, List<double> Bulges)? ReadAxis(Database db, string handle)
    {
        if (string.IsNullOrEmpty(handle)) return null;
        using var tr = db.TransactionManager.StartTransaction();
        try
        {
            // The stored handle is parsed as hex; only AutoCAD runtime exceptions are turned into
            // null below, so a non-hex string throws FormatException to the caller.
            var id = db.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(handle, 16)), 0);
            // A lost or erased axis yields null, which Compute turns into a "pick the axis again"
            // message and IsStale treats as stale.
            if (id.IsNull || id.IsErased) return null;
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            (List<(double, double)>, List<double>)? ret;
            // The bulge list has one entry per real vertex, while a closed polyline gets vertex 0
            // repeated at the end so the alignment returns to its start. A polyline whose normal
            // points to −Z has its arcs turning the other way in world XY, hence the sign flip.
            if (ent is Polyline p)
                ret = Alignment.FromPolyline(
                    Enumerable.Range(0, p.NumberOfVertices)
                        .Concat(p.Closed ? [0] : [])                 // kín: thêm điểm đóng
                        .Select(p.GetPoint3dAt)
                        .Select(pt => (pt.X, pt.Y))                   // tim tuyến là mặt bằng
                        .ToList(),
                    Enumerable.Range(0, p.NumberOfVertices)
                        .Select(i => (p.Normal.Z < 0 ? -1.0 : 1.0) * p.GetBulgeAt(i))  // pháp tuyến âm → đảo dấu bulge
                        .ToList());
            else if (ent is Polyline2d { Closed: true } or Polyline3d { Closed: true })
            {
                // Old-style closed polylines carry no bulges here, so only the repeated first
                // point closes them.
                var pts = DrawHelper.Xy(ent, tr);                    // kín: thêm điểm đóng trùng đỉnh đầu
                ret = pts is null ? null : Alignment.Clean([.. pts, pts[0]], []);
            }
            else if (ent is Polyline2d or Polyline3d or Line)
            {
                var pts = DrawHelper.Xy(ent, tr);
                ret = pts is null ? null : Alignment.Clean(pts, []);
            }
            else ret = null;
            tr.Commit();
            return ret;
        }
        catch (AcException) { return null; }
    }

    // ===== bề mặt nền =====

    /// <summary>
    /// Hàm lấy profile mặt đất dọc một đường: nguồn là TIN bề mặt HOẶC các đường có cao độ trên
    /// layer đã chọn. Trả kèm dấu nguồn (để nhận biết nguồn đổi) và lỗi/ghi chú.
    /// </summary>
    public static (Func<IReadOnlyList<(double X, double Y)>, Profile>? Sample, string Stamp, string Error) Ground(Document doc, RoadDesign d)
    {
        // In surface mode the stamp is "S:name:checksum", so rebuilding the TIN with different
        // triangles changes the stamp even if the name stays the same.
        if (d.Ground == GroundKind.Surface)
        {
            if (d.Surface.Length == 0) return (null, "", "Chưa chọn bề mặt địa hình.");
            var s = SurfaceStore.List(doc.Database).FirstOrDefault(x => x.Name == d.Surface);
            if (s is null) return (null, "", $"Không có bề mặt \"{d.Surface}\" trong bản vẽ (tạo bằng ZALDELIA_LT_TAO).");
            var tin = SurfaceService.GetOrBuild(doc, s).Tin;
            if (tin.TriangleCount == 0) return (null, "", $"Bề mặt \"{d.Surface}\" chưa có tam giác.");
            return (line => ProfileSampler.Sample(tin, line),
                    "S:" + d.Surface + ":" + SectionPlan.TinChecksum(tin), "");
        }
        // Layer names may be separated by ',' or ';' and match case-insensitively, e.g. "Road;
        // contour,ROAD" gives the set {Road, contour}.
        var set = d.GroundLayers.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (set.Count == 0) return (null, "", "Chưa nhập layer đồng mức / đường có cao độ.");
        var ids = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(doc.Database), OpenMode.ForRead))
            {
                // The DXF class name is checked before the object is opened, so only line-like
                // entities are loaded to test their layer.
                if (id.ObjectClass.DxfName is "LWPOLYLINE" or "POLYLINE" or "LINE"
                    && tr.GetObject(id, OpenMode.ForRead) is Entity ent && set.Contains(ent.Layer))
                    ids.Add(id);
            }
            tr.Commit();
        }
        if (ids.Count == 0) return (null, "", "Không có đường nào trên layer " + string.Join(", ", set) + ".");
        var (lines, skipped) = MapExtraCommands.ReadLines(doc.Database, [.. ids], [(0, 0), (1, 1)]);
        if (lines.Count == 0)
            return (null, "", $"Các đường trên layer đã chọn đều có cao độ 0 ({skipped} đường) — gán cao độ đồng mức trước (ZALDELIA_TD_GANDMCHU).");
        // The Z total stands in for the elevations in the stamp, so the line stamp changes only
        // when the layer set, the line count or this sum changes.
        double total = lines.Sum(l => l.Sum(p => p.Item3));
        return (line =>
                {
                    // Intersections come back in any order, so they are sorted by station before
                    // the profile is built.
                    var cut = LineSection.Cut(line, lines).OrderBy(p => p.S).ToList();
                    var prof = new Profile { Length = LineSection.Length(line) };
                    var part = new List<SZ>();
                    foreach (var p in cut)
                        if (part.Count == 0 || p.S - part[part.Count - 1].S > 1e-6)   // bỏ điểm trùng S
                            part.Add(new SZ(p.S, p.Z));
                    // With fewer than two distinct points the profile keeps its Length but has no
                    // parts.
                    if (part.Count >= 2) prof.Parts.Add(part);
                    return prof;
                },
                "L:" + string.Join(",", set) + ":" + lines.Count + ":" + total.ToString("0.###", Inv),
                skipped > 0 ? $"Bỏ {skipped} đường cao độ 0." : "");
    }

    /// <summary>
    /// Tính toàn bộ tuyến + đóng dấu dữ liệu đầu vào. Dấu = dấu tim (X/Y/bulge) + dấu nguồn mặt đất
    /// (TIN: checksum · đường: layer + số đường + tổng Z), ghi ngay sau khi tính.
    /// </summary>
    public static Computed Compute(Document doc, RoadDesign d)
    {
        var axisRead = ReadAxis(doc.Database, d.AxisHandle);
        if (axisRead is null)
            throw new UserException("Polyline tim của " + d.Name + " không còn trong bản vẽ — chọn lại tim (ZALDELIA_DM_TUYEN).");
        var (axV, axBDs) = axisRead.Value;
        if (axV.Count < 2) throw new UserException("Tim tuyến cần ít nhất 2 đỉnh khác nhau.");
        // Đỉnh PI lệch tim (khác số đỉnh hoặc tọa độ) → ghép lại theo tim.
        if (d.Pis.Count != axV.Count || d.Pis.Where((p, i) => Alignment.Dist((p.X, p.Y), axV[i]) > 1e-6).Any())
            d.Pis = RoadEngine.MatchPis(axV, axBDs, d.Pis);
        // The sampler may be null when the ground source fails; the error text is kept and placed
        // first in the result notes.
        var (sampler, stamp, gerr) = Ground(doc, d);
        RoadResult r;
        try { r = RoadEngine.Compute(d, axV, sampler); }
        catch (ArgumentException ex) { throw new UserException(d.Name + ": " + ex.Message); }
        if (gerr.Length > 0) r.Notes.Insert(0, gerr);
        // The same string is rebuilt by IsStale, so both places must keep the "axis|ground" layout
        // in step.
        d.Signature = AxisStamp(axV, axBDs) + "|" + stamp;             // ghi ngay sau tính
        return new Computed(r, d.Signature, gerr);
    }

    /// <summary>
    /// Hình đã vẽ có cũ không: tim mất, tim đổi (X/Y/bulge), nguồn mặt đất đổi, hoặc khối 3D đã đặt
    /// mà dấu nền đổi.
    /// </summary>
    public static bool IsStale(Document doc, RoadDesign d)
    {
        var axis = ReadAxis(doc.Database, d.AxisHandle);
        if (axis is null) return true;
        // A throwing ground source counts as an empty stamp; a design computed while Ground
        // already returned "" for its stamp therefore still matches.
        string gstamp; try { gstamp = Ground(doc, d).Stamp; } catch { gstamp = ""; }
        if (d.Signature != AxisStamp(axis.Value.Verts, axis.Value.Bulges) + "|" + gstamp) return true;
        // The base stamp is compared only when a 3D result exists and a "3d" part has been placed.
        return d.Three is { } t && d.Placed.ContainsKey("3d") && RoadCommands.BaseStamp(doc, d) != t.BaseStamp;
    }

    // ===== dấu tim =====

    /// <summary>Dấu tim: băm FNV-1a 64 bit của X/Y/bulge từng đỉnh (3 số lẻ) + số đỉnh.</summary>
    private static string AxisStamp(List<(double X, double Y)> v, List<double> r)
    {
        var sb = new StringBuilder();
        // Each value is rounded to three decimals with invariant formatting, e.g. 12.3456 becomes
        // "12.346", so differences below that rounding do not change the stamp.
        for (int i = 0; i < v.Count; i++) sb.Append(v[i].X.ToString("0.###", Inv)).Append(',').Append(v[i].Y.ToString("0.###", Inv)).Append(',').Append(r[i].ToString("0.###", Inv)).Append(';');
        ulong h = 0xcbf29ce484222325;
        // Each UTF-16 char is XORed in and then multiplied; the ulong product wraps on overflow in
        // an unchecked context.
        foreach (char c in sb.ToString()) h = (h ^ c) * 0x100000001b3;
        // The vertex count is appended as plain text after the 16-digit hex hash.
        return h.ToString("X16", Inv) + ":" + v.Count;
    }

    // ===== chọn tuyến ở bản vẽ =====

    /// <summary>Chọn tim HOẶC bất kỳ hình nào của tuyến (tag "DM|&lt;tên&gt;|…") — 1 tuyến = Enter trả luôn.</summary>
    public static RoadDesign? Pick(Document doc, Editor ed, string message = "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)")
    {
        var all = List(doc.Database);
        if (all.Count == 0) throw new UserException("Bản vẽ chưa có tuyến đường mỏ — bấm \"Tuyến đường\" (ZALDELIA_DM_TUYEN) và chọn polyline tim.");
        // With exactly one road, Enter is allowed and the prompt shows that road's name as the
        // default.
        var o = new PromptEntityOptions(message + (all.Count == 1 ? " <Enter = " + all[0].Name + ">: " : ": "))
        { AllowNone = all.Count == 1 };
        var res = ed.GetEntity(o);
        if (res.Status == PromptStatus.None && all.Count == 1) return all[0];
        if (res.Status != PromptStatus.OK) return null;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var ent = (Entity)tr.GetObject(res.ObjectId, OpenMode.ForRead);
        // The handle string is hex, matched case-insensitively against the stored AxisHandle.
        string handle = ent.Handle.ToString();
        string? name = NameFromTag(DrawHelper.TagOf(ent));
        tr.Commit();
        // A match on the axis handle wins; the tag name is tried only when the picked entity is
        // not an axis.
        var r = all.FirstOrDefault(x => x.AxisHandle.Equals(handle, StringComparison.OrdinalIgnoreCase))
            ?? (name is null ? null : all.FirstOrDefault(x => x.Name == name));
        if (r is null) throw new UserException("Đối tượng vừa chọn không phải tim hay hình của tuyến đường mỏ nào.");
        return r;
    }

    /// <summary>
    /// Invariant formatting keeps '.' as the decimal separator, so stamps written on one locale
    /// compare equal on another.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Kết quả tính + dấu dữ liệu đầu vào tại lần đọc tính.</summary>
    public sealed record Computed(RoadResult Result, string Stamp, string GroundError);
}
