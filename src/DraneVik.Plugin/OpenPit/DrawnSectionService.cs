/*
 * Turns cross sections already drawn in model space into cut, fill and hatch-layer volumes, then
 * publishes them as labels on the drawing, inserted tables and an Excel workbook. Compute drives
 * the work: Scan reads the selection into plain lists, Logic.DrawnSections pairs the before and
 * after lines, Finish turns each pair into a DrawnRow, Distances sets the spacing to the next
 * section, and step volumes and optional level bands are added last. Settings are stored as JSON
 * in a dictionary inside the drawing. Header, Rows, Fields and WriteExcel share one column order:
 * nine fixed columns, one per hatch layer, one per layer with a density, then the net column, so a
 * change to one must be made in all four.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Đường mặt cắt đã được vẽ sẵn (đường trắc dọc đầu / cuối kỳ, mặt cắt ngang): đọc trực tiếp, không tạo "cắt" thêm.</summary>
public static class DrawnSectionService
{
    /// <summary>
    /// Name of the drawing dictionary that holds the saved settings for this feature; Load and Save
    /// both go through it.
    /// </summary>
    public const string Dict = "ZALDELIA_LOTHIEN_MCVE";
    /// <summary>
    /// Tag prefix for the area labels; WriteLabels clears every tag that starts with it before
    /// writing, so labels from a previous run are replaced rather than stacked.
    /// </summary>
    public const string LabelTag = "MCVE|";
    public const string NoteLayer = "MC-GHI_CHU";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// True once any settings entry exists in the dictionary, even if Load would still have to map
    /// an old method on it.
    /// </summary>
    public static bool HasSaved(Database db) => DwgJsonStore.List<DrawnSettings>(db, Dict).Count > 0;

    public static DrawnSettings Load(Database db)
    {
        // When the dictionary holds several entries, only the first one listed is used; with none,
        // defaults from a new DrawnSettings are returned.
        var s = DwgJsonStore.List<DrawnSettings>(db, Dict)
            .FirstOrDefault() ?? new DrawnSettings();
        // Settings saved with an old method, or with the tail-closing flag, are moved to the
        // current Calc method and the flag is cleared, with a log line naming the old and new
        // labels.
        if (Logic.SectionVolumeMethods.IsLegacy(s.Method) || s.CloseTail)
        {
            Core.Log.Info($"Khối lượng mặt cắt vẽ sẵn: cách tính cũ \"{Logic.SectionVolumeMethods.LegacyLabel(s.Method)}\"" +
                          (s.CloseTail ? " + khép chóp cuối" : "") + $" đổi sang \"{Logic.SectionVolumeMethods.Label(s.Calc)}\".");
            s.Method = s.Calc; s.CloseTail = false;
        }

        return s;
    }

    /// <summary>
    /// Always written under the key "last", so each save replaces the one stored entry instead of
    /// adding another.
    /// </summary>
    public static void Save(Database db, DrawnSettings s) =>
        DwgJsonStore.Save(db, Dict, "last", s);


    /// <summary>Khoá so sánh thiết lập: bỏ cỡ chữ, bỏ khoảng cách nhập tay / hệ tuyến khi không dùng, sắp các khoá theo thứ tự;
    /// hai khoá bằng nhau là cùng kết quả tính.</summary>
    public static string ComputeKey(DrawnSettings s)
    {
        // A serialize and deserialize round trip gives a separate object, so the fields blanked
        // and reordered below never touch the caller's settings.
        var k = JsonSerializer.Deserialize<DrawnSettings>(
            JsonSerializer.Serialize(s))!;
        k.TextHeight = 0;
        // Distances only matter in Manual mode and SectionSet only in SectionSet mode; clearing
        // them otherwise keeps leftover values from changing the key.
        if (k.Mode != DrawnDistance.Manual) k.Distances = new();
        if (k.Mode != DrawnDistance.SectionSet) k.SectionSet = string.Empty;
        // Dictionaries and the layer list are sorted by ordinal key so that the same content
        // serializes to the same string whatever order it was entered in.
        k.Distances = k.Distances.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value);
        k.Density = k.Density.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value);
        k.Axes = k.Axes.OrderBy(kv => kv.Key, StringComparer.Ordinal).ToDictionary(kv => kv.Key, kv => kv.Value);
        k.HatchLayers = k.HatchLayers.OrderBy(x => x, StringComparer.Ordinal).ToList();
        return JsonSerializer.Serialize(k);
    }

    /// <summary>Lớp lọc được trong vùng chọn (null = cả bản vẽ): đường trắc dọc và lớp bắt điểm (hatch) — cho cửa sổ chọn lớp.</summary>
    public static (List<string> Elevation, List<string> Hatch) Layers(Database db, IReadOnlyList<ObjectId>? scope)
    {
        // Sorted, case-insensitive sets: a layer named "Dat" and "DAT" appears once, and the
        // dialog gets alphabetical lists.
        var e = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var h = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var id in Scope(db, tr, scope))
        {
            // Only the class name is checked before opening, so entities of other kinds are never
            // opened at all.
            switch (id.ObjectClass.DxfName)
            {
                case "LWPOLYLINE" or "POLYLINE":
                    e.Add(((Entity)tr.GetObject(id, OpenMode.ForRead)).Layer);
                    break;
                case "HATCH":
                    h.Add(((Entity)tr.GetObject(id, OpenMode.ForRead)).Layer);
                    break;
            }
        }

        tr.Commit();
        return (e.ToList(), h.ToList());
    }

    private static IEnumerable<ObjectId> Scope(Database db, Transaction tr, IReadOnlyList<ObjectId>? scope)
    {
        // Model space is read when no selection is given; the one-element array only carries its
        // id.
        var all = new[] { SymbolUtilityServices.GetBlockModelSpaceId(db) };
        // A given selection is returned as is, so ids in it are not limited to model space.
        return scope ?? ((BlockTableRecord)tr.GetObject(all[0], OpenMode.ForRead)).Cast<ObjectId>();
    }

    public static DrawnReport Compute(Database db, IReadOnlyList<ObjectId>? scope, DrawnSettings s)
    {
        var rep = new DrawnReport();
        // Warnings from scanning go straight into the report, so they appear before the ones
        // Finish adds.
        var scan = Scan(db, scope, s, rep.Warnings);
        // Lines counted as junk here use a 0.01 tolerance, the same one used later to pick the
        // real before lines that bound the proxy search.
        rep.Junk = scan.Before.Count(l => Logic.DrawnSections.IsJunk(l, 0.01)) + scan.After.Count(l => Logic.DrawnSections.IsJunk(l, 0.01));
        // Cell frames are passed only when some were found; null lets the pairing work without
        // frames.
        var pairs = Logic.DrawnSections.Pair(scan.Before, scan.After, scan.Names, scan.Frames.Count > 0 ? scan.Frames : null);
        // Zero-length lines that Pair still kept as a zero-area section are taken out of the junk
        // count so they are not reported twice.
        rep.Junk -= pairs.Count(p => p.Zero && !p.NoLine); // ô đã tính là mặt cắt 0, không đếm lần nữa
        // Rectangles on the before or after layers are only counted for a warning here; the count
        // does not change the pairs.
        int boxes = scan.Before.Count(Logic.DrawnSections.IsBox) + scan.After.Count(Logic.DrawnSections.IsBox);
        if (boxes > 0) rep.Warnings.Add($"Bỏ {boxes} khung chữ nhật trên lớp đầu / cuối kỳ (ô bảng / khung, không phải đường mặt cắt).");
        // No pairs means nothing to compute, so this stops with a message naming both layers
        // instead of returning an empty report.
        if (pairs.Count == 0) throw new UserException($"Không thấy mặt cắt nào: cần polyline lớp \"{s.BeforeLayer}\" (đầu kỳ) và \"{s.AfterLayer}\" (cuối kỳ) trong vùng chọn.");
        return Finish(db, rep, pairs, scan, s);
    }

    /// <summary>
    /// Plain data gathered by one pass over the drawing; later steps work from these lists and
    /// reopen no entity.
    /// </summary>
    internal sealed class DrawnScan
    {
        public List<Logic.DrawnLine> Before { get; } = [];

        public List<Logic.DrawnLine> After { get; } = [];

        /// <summary>
        /// Parallel to the lines: a DrawnLine built with number n came from Ids[n], which is how
        /// Finish finds the ObjectId of a paired line again.
        /// </summary>
        public List<ObjectId> Ids { get; } = [];

        public List<Logic.DrawnText> Names { get; } = [];

        /// <summary>
        /// Elevation labels as position and parsed value; Scan may later replace Y with the Y of
        /// the nearest ruler tick.
        /// </summary>
        public List<(double X, double Y, double Z)> Numbers { get; } = [];

        /// <summary>
        /// Hatch centre of its extents plus its area, kept per layer so Finish can sum it by the
        /// section cell that holds the centre.
        /// </summary>
        public List<(string Layer, double Cx, double Cy, double Area)> Hatches { get; } = [];

        public List<(double X1, double Y1, double X2, double Y2)> Frames { get; } = [];

        /// <summary>
        /// Number of foreign objects that were actually exploded and read; ones skipped by the box
        /// test or that threw are not counted.
        /// </summary>
        public int Proxies { get; set; }
    }

    /// <summary>Quét vùng chọn thành dữ liệu thuần: đường đầu / cuối kỳ, khung ô, tên mặt cắt, nhãn cao độ, hatch.</summary>
    internal static DrawnScan Scan(Database db, IReadOnlyList<ObjectId>? scope, DrawnSettings s, List<string> warnings)
    {
        var r = new DrawnScan();
        var before = r.Before;
        var after = r.After;
        var ids = r.Ids;
        var names = r.Names;
        var numbers = r.Numbers;
        var hatches = r.Hatches;
        var frames = r.Frames;
        // Texts matching this pattern become section names; every other text is tried as an
        // elevation label, so a name is never read as a number.
        var rx = Logic.DrawnSections.NamePattern(s.NamePattern);

        void AddText(string text, double x, double y)
        {
            if (rx.IsMatch(text)) names.Add(new(text, x, y));
            else if (Logic.ElevationText.TryParse(text, out var e)) numbers.Add((x, y, e));
        }

        // Case-insensitive, so a hatch on "dat" matches a chosen layer "DAT".
        var layers = new HashSet<string>(s.HatchLayers, StringComparer.OrdinalIgnoreCase);
        var proxies = new List<ObjectId>();
        // Horizontal lines found inside exploded objects, used below as ruler ticks for elevation
        // labels.
        var rules = new List<(double MinX, double MaxX, double Y)>();
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in Scope(db, tr, scope))
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                switch (e)
                {
                    case Polyline or Polyline2d or Polyline3d:
                        // When the before and after layer names are the same, every line goes to
                        // the before list because onBefore is tested first.
                        var onBefore = e.Layer.Equals(s.BeforeLayer, StringComparison.OrdinalIgnoreCase);
                        var onAfter = e.Layer.Equals(s.AfterLayer, StringComparison.OrdinalIgnoreCase);
                        // An empty frame layer name turns frame reading off; a line on the frame
                        // layer can also be a before or after line and is then used both ways.
                        var onFrame = s.FrameLayer.Length > 0 && e.Layer.Equals(s.FrameLayer, StringComparison.OrdinalIgnoreCase);
                        if (!onBefore && !onAfter && !onFrame) break;
                        // A polyline whose points come back null is kept with no points, so it
                        // still gets an id and may later count as junk.
                        var pr = DrawHelper.Xy(e, tr) ?? [];
                        // The frame is stored as its bounding box, minimum corner then maximum
                        // corner.
                        if (onFrame && pr.Count >= 2) // khung ô mặt cắt
                            frames.Add((pr.Min(p => p.X), pr.Min(p => p.Y), pr.Max(p => p.X), pr.Max(p => p.Y)));
                        if (!onBefore && !onAfter) break;
                        // The id given to the line is the current Ids count, and the ObjectId is
                        // added right after, keeping the two numbered together.
                        var poly = new Logic.DrawnLine(ids.Count, pr);
                        ids.Add(id);
                        (onBefore ? before : after).Add(poly);
                        break;
                    case DBText t:
                        var (tx, ty) = Anchor(t);
                        AddText(t.TextString, tx, ty);
                        break;
                    case MText m:
                        var (mx, my) = Center(m);
                        AddText(m.Text, mx, my); // numbering label may be an MText in some drawings
                        break;
                    // Only hatches on the chosen layers are read; hatches on other layers fall to
                    // the default branch and are ignored.
                    case Hatch h when layers.Contains(h.Layer):
                        try
                        {
                            var e2 = h.GeometricExtents;
                            // Area is read inside the try because some hatches throw on Area or
                            // GeometricExtents; such a hatch is dropped with a warning instead of
                            // stopping the scan.
                            hatches.Add((h.Layer, (e2.MinPoint.X + e2.MaxPoint.X) / 2, (e2.MinPoint.Y + e2.MaxPoint.Y) / 2, h.Area));
                        }
                        catch (Autodesk.AutoCAD.Runtime.Exception) { warnings.Add($"Bỏ 1 hatch lớp {h.Layer} không tính được diện tích."); }
                        break;
                    case ProxyEntity p:
                        // đối tượng proxy của phần mềm khác (trừ PointMeasureObj): nổ ra sau để đọc nhãn
                        if (p.OriginalClassName != "PointMeasureObj") proxies.Add(id);
                        break;
                    default:
                        // đối tượng không rõ lớp (Entity trần / ImpEntity khác PointMeasureObj): cũng nổ ra để đọc nhãn
                        if (e.GetType() == typeof(Entity) || (e.GetType().Name == "ImpEntity" && !id.ObjectClass.Name.Equals("PointMeasureObj", StringComparison.OrdinalIgnoreCase)))
                            proxies.Add(id);
                        break;
                }
            }

            // đối tượng nổ được gần các đường đầu kỳ, không quá lớn so với mặt cắt: đọc tên, nhãn cao độ và vạch ngang của thước
            var real = before.Where(l => !Logic.DrawnSections.IsJunk(l, 0.01)).ToList();
            if (real.Count > 0 && proxies.Count > 0)
            {
                // Size limits: the widest real line and the tallest one, at least 10 units; e.g.
                // width 80 and height 30 reject any object wider than 240 or taller than 90.
                var w = real.Max(l => l.Width);
                var h = Math.Max(real.Max(l => l.Box.My - l.Box.Y), 10);
                const double margin = 50;
                // A 50-unit margin on every side of the union of the real lines; objects whose
                // extents lie fully outside it are skipped.
                var minX = real.Min(l => l.Box.X) - margin; var minY = real.Min(l => l.Box.Y) - margin;
                var maxX = real.Max(l => l.Box.Mx) + margin; var maxY = real.Max(l => l.Box.My) + margin;
                foreach (var id in proxies)
                {
                    try
                    {
                        var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                        var ext = e.GeometricExtents;
                        if (ext.MaxPoint.X < minX || ext.MinPoint.X > maxX || ext.MaxPoint.Y < minY || ext.MinPoint.Y > maxY) continue;
                        if (ext.MaxPoint.X - ext.MinPoint.X > 3 * w || ext.MaxPoint.Y - ext.MinPoint.Y > 3 * h) continue;
                        var buf = new DBObjectCollection();
                        // Exploding only fills the collection, leaving the object in the drawing
                        // unchanged.
                        e.Explode(buf);
                        foreach (DBObject c in buf)
                        {
                            switch (c)
                            {
                                case DBText t:
                                    var (px, py) = Anchor(t);
                                    AddText(t.TextString, px, py);
                                    break;
                                case MText m:
                                    var (mx, my) = Center(m);
                                    AddText(m.Text, mx, my);
                                    break;
                                // A ruler tick is a line level within 1e-6 and longer than 1 unit;
                                // it is stored with its X span and Y.
                                case Line ln when Math.Abs(ln.StartPoint.Y - ln.EndPoint.Y) < 1e-6 && Math.Abs(ln.EndPoint.X - ln.StartPoint.X) > 1:
                                    rules.Add((Math.Min(ln.StartPoint.X, ln.EndPoint.X), Math.Max(ln.StartPoint.X, ln.EndPoint.X), ln.StartPoint.Y));
                                    break;
                            }

                            // The pieces from Explode are not added to the database, so each one
                            // is disposed here after it has been read.
                            c.Dispose();
                        }

                        r.Proxies++;
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                    catch (InvalidCastException) { }
                }
            }

            // The transaction is committed even though everything was opened for reading.
            tr.Commit();
        }

        // nhãn cao độ cạnh vạch ngang của thước: lấy Y của vạch gần nhất
        if (rules.Count > 0)
            for (var i = 0; i < numbers.Count; i++)
            {
                var (x, y, e) = numbers[i];
                // A label snaps to a tick within 2.5 in Y whose X span, widened by 15 each side,
                // holds the label; e.g. a label at y 102.1 with ticks at 100 and 105 only matches
                // 100 (2.1 ≤ 2.5, 2.9 > 2.5), so its Y becomes 100.
                var near = rules.Where(g => Math.Abs(g.Y - y) <= 2.5 && x >= g.MinX - 15 && x <= g.MaxX + 15)
                    .OrderBy(g => Math.Abs(g.Y - y)).ToList();
                // Only Y changes; X and the parsed value stay, so FitAxis later pairs the value
                // with the tick height.
                if (near.Count > 0) numbers[i] = (x, near[0].Y, e);
            }

        return r;
    }

    private static DrawnReport Finish(Database db, DrawnReport rep, List<Logic.DrawnPair> pairs, DrawnScan scan, DrawnSettings s)
    {
        var ids = scan.Ids;
        var numbers = scan.Numbers;
        var hatches = scan.Hatches;
        int proxies = scan.Proxies;
        int unnamed = 0;
        foreach (var p in pairs)
        {
            var r = new DrawnRow
            {
                Name = p.Name ?? $"? {++unnamed}", Number = p.Number, Key = Logic.DrawnSections.Key(p.Name),
                Named = p.Name != null,
                BeforeId = p.NoLine ? ObjectId.Null : ids[p.Before.Id], Box = p.Box,
            };
            if (p.Name == null) rep.Unnamed++;

            // An axis typed for this section name, exactly two numbers, wins over one fitted from
            // the ruler labels; AxisSource records which one was used and is shown in Excel.
            if (s.Axes.TryGetValue(r.Name, out var ax) && ax.Length == 2) { r.Axis = new(ax[0], ax[1]); r.AxisSource = "nhập"; }
            else if (Logic.DrawnSections.FitAxis(p.Box, numbers) is { } axis) { r.Axis = axis; r.AxisSource = "thước"; }

            var notes = new List<string>();
            // Zero-area cases are checked in this order, so a cell without lines never reaches the
            // missing-after test; those rows keep Cut and Fill at their defaults.
            if (p.NoLine) notes.Add("ô không có đường đầu / cuối kỳ (ngoài biên) — diện tích 0");
            else if (p.Zero) notes.Add("đường dài 0 — mặt cắt diện tích 0");
            else if (p.After == null) notes.Add("thiếu đường cuối kỳ");
            else
            {
                r.AfterId = ids[p.After.Id];
                // Both profiles are measured from the left edge of the cell, so the before and
                // after lines share one X origin.
                var x0 = p.Box.X; // gốc x = cận trái ô mặt cắt
                // The second value returned is a count of dropped vertices, summed below into the
                // note for the row.
                var (bef, db2) = Logic.DrawnSections.ToProfile(p.Before.Pts, x0, r.Axis);
                var (aft, da2) = Logic.DrawnSections.ToProfile(p.After.Pts, x0, r.Axis);
                r.Before = bef; r.After = aft;
                var cf = Logic.SectionMath.Compute(bef, aft);
                r.Cut = cf.CutArea; r.Fill = cf.FillArea;
                if (db2 + da2 > 0) notes.Add($"bỏ {db2 + da2} đỉnh đường quay đầu");
                // Width ratio of the two lines; e.g. widths 85 and 100 give 0.85 and a note of 85
                // %, while 90 and 100 give exactly 0.9 and no note.
                var rat = Math.Min(p.Before.Width, p.After.Width) / Math.Max(p.Before.Width, p.After.Width);
                if (rat < 0.9) notes.Add($"2 đường lệch bề ngang ({rat * 100:0} %) — chỉ tính phần chung");
            }

            // hatch nằm trong ô: cộng diện tích theo lớp, nhân hệ số A của trục cao độ
            var scale = r.Axis?.A ?? 1;
            // A hatch belongs to a cell when its centre is inside the cell in X exactly and in Y
            // with 1 unit to spare; a hatch whose centre falls in two cells is added to both.
            foreach (var hatch in hatches.Where(x => x.Cx >= p.Box.X && x.Cx <= p.Box.Mx && x.Cy >= p.Box.Y - 1 && x.Cy <= p.Box.My + 1))
                r.Layers[hatch.Layer] = (r.Layers.TryGetValue(hatch.Layer, out var sum) ? sum : 0) + hatch.Area * scale;

            r.Note = string.Join("; ", notes);
            rep.Rows.Add(r);
        }

        // Duplicate names are only warned about; the rows stay, and later lookups by name (manual
        // distances, typed axes) give each of them the same value.
        foreach (var g in rep.Rows.GroupBy(r => r.Name).Where(g => g.Count() > 1))
            rep.Warnings.Add($"Tên \"{g.Key}\" trùng {g.Count()} mặt cắt — kiểm mẫu tên / khung.");
        if (rep.Unnamed > 0)
            rep.Warnings.Add($"{rep.Unnamed} mặt cắt không tìm thấy tên theo mẫu \"{s.NamePattern}\" (đặt tên ? 1, ? 2…).");
        if (rep.Junk > 0) rep.Warnings.Add($"Bỏ {rep.Junk} polyline rác (dài 0) trên lớp đầu / cuối kỳ.");
        // The foreign-object warning is raised only when objects were read and no row got its axis
        // from the ruler.
        if (proxies > 0 && rep.Rows.All(r => r.AxisSource != "thước"))
            rep.Warnings.Add($"Đã đọc {proxies} khung mặt cắt của phần mềm khác nhưng không thấy nhãn cao độ — chia mức cần bấm điểm chuẩn.");
        // Distances runs before the unnamed check, so even a report returned early has distances
        // filled in.
        Distances(db, rep, s);

        var gap = Logic.DrawnSections.UnnamedBlock(pairs, s.NamePattern);
        // When names are missing from a run, the warning goes to the top and the report is
        // returned without Steps, so no volumes, edges or level bands are produced.
        if (gap != null) { rep.Warnings.Insert(0, gap); return rep; } // tên bị bỏ sót → không tin khối lượng

        var areas = rep.Rows.Select(r => new Logic.DrawnArea(r.Name, r.Cut, r.Fill, r.Distance, r.Layers)).ToList();
        // Step volumes come from the row areas and distances with the chosen Calc method and the
        // head and tail heights.
        rep.Steps = Logic.DrawnVolume.Steps(areas, s.Calc, s.HeadH, s.TailH, false);
        // Missing-edge messages only apply to the Auto method; other methods get an empty list.
        rep.EdgeMissing = s.Calc == Logic.SectionVolumeMethod.Auto ? Logic.DrawnVolume.MissingEdges(areas, s.EdgeHead, s.EdgeTail, false) : new();
        rep.Warnings.AddRange(rep.EdgeMissing);
        // TT 34/2018 Điều 12.1: khoảng cách giữa 2 mặt cắt tối đa 20 m (bản đồ 1/1000), 10 m (1/500)
        var wide = rep.Rows.Take(rep.Rows.Count - 1).Where(r => r.Distance > 20.000000001).Select(r => r.Name).ToList();
        if (wide is { Count: > 0 }) rep.Warnings.Add($"Khoảng cách giữa 2 mặt cắt > 20 m ở {wide.Count} khoảng ({string.Join(", ", wide.Take(6))}{(wide.Count > 6 ? "…" : "")}) — " +
             $"TT 34/2018/TT-BCT Điều 12.1: bản đồ 1/1000 tối đa 20 m, 1/500 tối đa 10 m.");
        // Level bands are only computed when asked for, and only after Steps exist, because
        // LevelSplit spreads band areas over the steps.
        if (s.Levels) LevelSplit(rep, s);
        return rep;
    }

    /// <summary>Điểm neo chữ: điểm căn lề (điểm chèn khi căn trái chân chữ), dời theo kiểu căn đứng về giữa chiều cao chữ.</summary>
    private static (double X, double Y) Anchor(DBText t)
    {
        // DBText keeps Position for left-baseline text and AlignmentPoint for every other
        // justification, so the point used has to follow the mode.
        var p = t.HorizontalMode != TextHorizontalMode.TextLeft || t.VerticalMode != TextVerticalMode.TextBase ? t.AlignmentPoint : t.Position;
        // The shift brings the point to mid-height; e.g. height 2.5 with TextTop gives y − 1.25,
        // and baseline or bottom gives y + 1.25.
        double dy = t.VerticalMode switch { TextVerticalMode.TextVerticalMid => 0, TextVerticalMode.TextTop => -t.Height / 2, _ => t.Height / 2 };
        // Align, Middle and Fit already place the point at mid-height, so no shift is added.
        if (t.HorizontalMode is TextHorizontalMode.TextAlign or TextHorizontalMode.TextMid or TextHorizontalMode.TextFit) dy = 0;
        return (p.X, p.Y + dy);
    }

    /// <summary>Điểm neo MText: điểm chèn dời về giữa dòng chữ theo kiểu căn trên / dưới.</summary>
    private static (double X, double Y) Center(MText m)
    {
        // TextHeight 0 falls back to the measured height, which for multi-line text is the whole
        // block.
        var h = m.TextHeight > 0 ? m.TextHeight : m.ActualHeight;
        // Top attachments move down and bottom attachments move up by half the height; middle ones
        // keep the location.
        double dy = m.Attachment switch
        {
            AttachmentPoint.TopLeft or AttachmentPoint.TopCenter or AttachmentPoint.TopRight => -h / 2,
            AttachmentPoint.BottomLeft or AttachmentPoint.BottomCenter or AttachmentPoint.BottomRight => h / 2,
            _ => 0,
        };
        return (m.Location.X, m.Location.Y + dy);
    }

    /// <summary>Khoảng cách tới mặt cắt sau: đều theo bước, theo hệ tuyến, hoặc tra tay.</summary>
    private static void Distances(Database db, DrawnReport rep, DrawnSettings s)
    {
        // Stays null unless a section set is used and found; null means every row uses the even
        // step or its manual value.
        Dictionary<string, double>? stations = null;
        if (s.Mode == DrawnDistance.SectionSet)
        {
            // The set is looked up by exact, case-sensitive name; if it is absent a warning is
            // added and the even step is used.
            var ss = SectionService.List(db).FirstOrDefault(x => x.Name == s.SectionSet);
            if (ss == null) rep.Warnings.Add($"Không có hệ tuyến \"{s.SectionSet}\" — dùng bước đều {s.Step:0.##} m.");
            else stations = ss.Lines.GroupBy(l => Logic.DrawnSections.Key(l.Name) ?? l.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Station, StringComparer.OrdinalIgnoreCase);
        }

        var missing = new List<string>();
        // Returns the station of a row, or null; a named row with no match is added once to
        // missing, which makes the method throw after the loop.
        double? Station(DrawnRow r)
        {
            if (stations == null || !r.Named) return null; // "? n" luôn rơi về bước đều, kể cả hệ tuyến có "?" riêng
            if (stations.TryGetValue(r.Key ?? r.Name.Trim(), out var v)) return v;
            if (!missing.Contains(r.Name)) missing.Add(r.Name);
            return null;
        }

        for (var i = 0; i < rep.Rows.Count; i++)
        {
            var r = rep.Rows[i];
            // The last row has nothing after it, so its distance is 0, but Station is still called
            // so a last section missing from the set is reported too.
            if (i == rep.Rows.Count - 1) { r.Distance = 0; Station(r); break; }
            var step = s.Step;
            // A manual value is looked up by the displayed name, so an unnamed row must be entered
            // as "? n".
            if (s.Mode == DrawnDistance.Manual && s.Distances.TryGetValue(r.Name, out var v)) step = v;
            else if (stations != null)
            {
                // Spacing is the absolute station difference, e.g. stations 140 and 120 give 20;
                // if either station is missing the even step stays.
                if (Station(r) is { } a && Station(rep.Rows[i + 1]) is { } b) step = Math.Abs(b - a);
            }
            r.Distance = step;
        }

        // All missing names are gathered before throwing, so one message lists up to ten of them.
        if (missing is { Count: > 0 })
            throw new UserException($"Hệ tuyến \"{s.SectionSet}\" không có tuyến trùng tên với {missing.Count} mặt cắt: " +
                                    $"{string.Join(", ", missing.Take(10))}{(missing.Count > 10 ? "…" : "")}. " +
                                    "Tên phải trùng cả số lẫn hậu tố (MC 12A ↔ tuyến 12A, 12' ↔ 12'). Thêm / đổi tên tuyến trong hệ tuyến, hoặc chọn khoảng cách \"Đều bước\" / \"Sửa tay từng mặt cắt\".");
    }

    /// <summary>Chia khối lượng theo mức cao độ: diện tích đào / đắp của từng mặt cắt trong mỗi dải mức, cộng dồn theo các khoảng.</summary>
    private static void LevelSplit(DrawnReport rep, DrawnSettings s)
    {
        // Only rows with an after line need an axis; one missing axis stops the whole split with a
        // warning and leaves no level data.
        var axisMissing = rep.Rows.Where(r => r.Axis == null && r.After != null).Select(r => r.Name).ToList();
        if (axisMissing.Count > 0)
        { rep.Warnings.Add($"Chưa chia mức: {axisMissing.Count} mặt cắt chưa có cao độ ({string.Join(", ", axisMissing.Take(6))}{(axisMissing.Count > 6 ? "…" : "")}) — bấm \"Cao độ chuẩn\"."); return; }
        // Only rows with both profiles and a non-empty before profile set the height range; a step
        // of zero or less stops the split silently.
        var rows = rep.Rows.Where(r => r.Before != null && r.After != null && !r.Before.IsEmpty).ToList();
        if (rows.Count == 0 || s.LevelStep <= 0) return;
        var lo = rows.Min(r => Math.Min(r.Before!.MinZ, r.After!.MinZ));
        var hi = rows.Max(r => Math.Max(r.Before!.MaxZ, r.After!.MaxZ));
        // Band edges cover the lowest to highest elevation of all such profiles, starting from
        // LevelBase in LevelStep increments; nb edges give nb − 1 bands.
        var edges = Logic.SectionStrata.Levels(s.LevelBase, s.LevelStep, lo, hi);
        rep.LevelEdges.AddRange(edges);
        var nb = edges.Count - 1;
        // One array per row in rep.Rows, zero-filled for rows without profiles, so row positions
        // still match the rows the steps were built from.
        double[] Bands(DrawnRow r, bool cut) => Enumerable.Range(0, nb).Select(k =>
            r.Before == null || r.After == null ? 0
            : cut ? Logic.SectionStrata.CutArea(r.Before, r.After, edges[k], edges[k + 1])
            : Logic.SectionStrata.FillArea(r.Before, r.After, edges[k], edges[k + 1])).ToArray();
        // The per-row band areas become per-band volumes through the same steps, so the level
        // totals follow the chosen method.
        var (cuts, fills) = Logic.DrawnVolume.Bands(rep.Steps, rep.Rows.Select(r => Bands(r, true)).ToList(), rep.Rows.Select(r => Bands(r, false)).ToList());
        rep.LevelCut = cuts;
        rep.LevelFill = fills;
    }

    /// <summary>Ghi nhãn diện tích ngay trên từng mặt cắt, cho kiểm tra trực quan: phải khớp Excel.</summary>
    public static int WriteLabels(Document doc, DrawnReport rep, double h)
    {
        int n = 0;
        // The document is locked because labels are written into it, which may run outside a
        // command context.
        using (doc.LockDocument())
        {
            // Every label from an earlier run is removed first, including labels for sections that
            // no longer exist.
            DrawHelper.Clear(doc.Database, tag => tag.StartsWith(LabelTag, StringComparison.Ordinal));
            foreach (var r in rep.Rows)
                using (var dh = new DrawHelper(doc.Database, LabelTag + r.Name))
                {
                    var text = $"{r.Name}: Đào {A(r.Cut)} m² · Đắp {A(r.Fill)} m²" +
                               string.Concat(r.Layers.Select(kv => $" · {kv.Key} {A(kv.Value)} m²"));
                    // Centred over the cell, 1.2 text heights above its top edge, on the note
                    // layer.
                    dh.Text(text, (r.Box.L + r.Box.R) / 2, r.Box.T + h * 1.2, h, NoteLayer, TextHorizontalMode.TextMid, TextVerticalMode.TextBase);
                    dh.Commit();
                    n++;
                }
            return n;
        }
    }

    /// <summary>
    /// Area and volume format with thousands separators and two decimals, using VolumeService's
    /// number format.
    /// </summary>
    private static string A(double v) => v.ToString("#,##0.00", VolumeService.Num);

    /// <summary>
    /// Layer order is the order layers first appear in the rows, and the matching is
    /// case-insensitive; every column builder calls this so their order stays the same.
    /// </summary>
    private static List<string> HatchLayers(DrawnReport rep) => rep.Rows.SelectMany(r => r.Layers.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// A step with no volume for a layer gives 0 rather than failing.
    /// </summary>
    private static double LayerVolume(Logic.DrawnStep st, string layer) => st.LayerVolumes.TryGetValue(layer, out var v) ? v : 0;

    private static string Dec(double v) => VolumeService.F(v);

    private static string Whole(double v) => VolumeService.N(v);

    /// <summary>Tiêu đề cột bảng khối lượng: thêm cột khối lượng theo lớp hatch và cột tấn của lớp có tỷ trọng.</summary>
    public static string[] Header(DrawnReport rep, DrawnSettings s)
    {
        var layers = HatchLayers(rep);
        // Only layers that have a density get a tonne column, one per such layer, after all volume
        // columns.
        var dens = Logic.DrawnVolume.DensityLayers(layers, s.Density);
        return [
            "Từ MC", "Đến MC", "Khoảng cách / h' (m)",
            "Diện tích đào MC đầu (m²)", "Diện tích đào MC cuối (m²)", "Khối lượng đào (m³)",
            "Diện tích đắp MC đầu (m²)", "Diện tích đắp MC cuối (m²)", "Khối lượng đắp (m³)",
            .. layers.Select(l => $"Khối lượng {l} (m³)"), .. dens.Select(d => $"Tấn {d.Layer} (t)"),
            "Khối lượng thực bóc (m³)",
        ];
    }

    /// <summary>Một dòng cho mỗi khoảng giữa 2 mặt cắt, giá trị đã làm tròn, cuối cùng là dòng tổng.</summary>
    public static List<string[]> Rows(DrawnReport rep, DrawnSettings s)
    {
        var layers = HatchLayers(rep);
        var dens = Logic.DrawnVolume.DensityLayers(layers, s.Density);
        // NetK is the divisor of the fill in the net column.
        var k = s.NetK;
        var rows = rep.Steps.Select(st =>
        {
            var cells = new List<string> { st.From, st.To, Dec(st.L), Dec(st.C1), Dec(st.C2), Whole(st.Cut), Dec(st.F1), Dec(st.F2), Whole(st.Fill) };
            cells.AddRange(layers.Select(l => Whole(LayerVolume(st, l))));
            cells.AddRange(dens.Select(d => Whole(LayerVolume(st, d.Layer) * d.Density)));
            // Net volume is cut minus fill divided by K; e.g. cut 1000, fill 240 and K 1.2 give
            // 800.
            cells.Add(Whole(st.Cut - st.Fill / k));
            return cells.ToArray();
        }).ToList();
        // The total distance leaves out edge steps, and the area columns stay blank because area
        // sums have no meaning.
        var tot = new List<string> { "Tổng", "", Dec(rep.Steps.Where(x => !x.Edge).Sum(x => x.L)), "", "", Whole(rep.Cut), "", "", Whole(rep.Fill) };
        // Layer and tonne totals are summed from unrounded step values, then formatted once.
        tot.AddRange(layers.Select(l => Whole(rep.Steps.Sum(st => LayerVolume(st, l)))));
        tot.AddRange(dens.Select(d => Whole(rep.Steps.Sum(st => LayerVolume(st, d.Layer)) * d.Density)));
        tot.Add(Whole(rep.Cut - rep.Fill / k));
        rows.Add(tot.ToArray());
        return rows;
    }

    /// <summary>Chú thích cách tính tấn theo tỷ trọng; null khi không lớp nào có tỷ trọng.</summary>
    private static string? TonneNote(DrawnReport rep, DrawnSettings s)
    {
        var dens = Logic.DrawnVolume.DensityLayers(HatchLayers(rep), s.Density);
        // Density is printed with up to three decimals in invariant culture, so a decimal point is
        // used whatever the system locale.
        return dens.Count == 0 ? null : "Tấn = V × tỷ trọng (người dùng nhập): " + string.Join("; ", dens.Select(d => $"{d.Layer} {d.Density.ToString("0.###", Inv)} t/m³")) + ".";
    }

    /// <summary>Dữ liệu trường cho bảng vẽ ("KL-BANG"): mỗi khoảng một dòng, cuối cùng là dòng tổng.</summary>
    public static Logic.FieldData Fields(DrawnReport rep, DrawnSettings s)
    {
        var layers = HatchLayers(rep);
        var dens = Logic.DrawnVolume.DensityLayers(layers, s.Density);
        var k = s.NetK;
        var f = new Logic.FieldData().Has("TU_MC", "DEN_MC", "TEN_MC", "KHOANG_CACH", "KC_CONGDON",
            "S_DAO1", "S_DAO2", "S_DAO_TB", "V_DAO", "V_DAO_LK", "S_DAP1", "S_DAP2", "V_DAP",
            "CONG_THUC", "V_THUCBOC");
        // Layer and tonne columns are declared only when there is something to expand; the empty
        // lists still go into Expand below.
        if (layers.Count > 0) f.Has("V_LOP");
        if (dens.Count > 0) f.Has("TAN_LOP");
        f.Expand["V_LOP"] = layers;
        f.Expand["TAN_LOP"] = dens.Select(d => d.Layer).ToList();
        foreach (var l in layers) f.Labels[Logic.FieldData.Key("V_LOP", l)] = $"Khối lượng {l} (m³)";
        foreach (var (n, _) in dens) f.Labels[Logic.FieldData.Key("TAN_LOP", n)] = $"Tấn {n} (t)";
        // Rows gives Steps.Count + 1 string rows in the same column order; v[0]..v[8] are the
        // fixed columns and ix then walks the layer, tonne and net columns.
        var vals = Rows(rep, s); // cùng chuỗi đã làm tròn như Rows
        double d0 = 0, luy = 0;
        for (var i = 0; i < rep.Steps.Count; i++)
        {
            var st = rep.Steps[i];
            var v = vals[i];
            var r = f.NewRow();
            r["TU_MC"] = Logic.FieldValue.Of(v[0]);
            r["DEN_MC"] = Logic.FieldValue.Of(v[1]);
            // The row caption joins the From name of the step and the To text shown in that row.
            r["TEN_MC"] = Logic.FieldValue.Of($"{st.From} → {v[1]}");
            r["KHOANG_CACH"] = Logic.FieldValue.Of(st.L, v[2]);
            // The running distance skips edge steps, the same rule as the total in Rows, so the
            // last running value equals the total distance.
            if (!st.Edge) d0 += st.L;
            r["KC_CONGDON"] = Logic.FieldValue.Of(d0, VolumeService.F(d0));
            r["S_DAO1"] = Logic.FieldValue.Of(st.C1, v[3]);
            r["S_DAO2"] = Logic.FieldValue.Of(st.C2, v[4]);
            r["S_DAO_TB"] = Logic.FieldValue.Of((st.C1 + st.C2) / 2, VolumeService.F((st.C1 + st.C2) / 2));
            r["V_DAO"] = Logic.FieldValue.Of(st.Cut, v[5]);
            // Running cut volume sums every step, edge steps included.
            luy += st.Cut;
            r["V_DAO_LK"] = Logic.FieldValue.Of(luy, VolumeService.N(luy));
            r["S_DAP1"] = Logic.FieldValue.Of(st.F1, v[6]);
            r["S_DAP2"] = Logic.FieldValue.Of(st.F2, v[7]);
            r["V_DAP"] = Logic.FieldValue.Of(st.Fill, v[8]);
            var ix = 9;
            foreach (var l in layers) r[Logic.FieldData.Key("V_LOP", l)] = Logic.FieldValue.Of(LayerVolume(st, l), v[ix++]);
            foreach (var (n, dgt) in dens) r[Logic.FieldData.Key("TAN_LOP", n)] = Logic.FieldValue.Of(LayerVolume(st, n) * dgt, v[ix++]);
            r["V_THUCBOC"] = Logic.FieldValue.Of(st.Cut - st.Fill / k, v[ix]);
            r["CONG_THUC"] = Logic.FieldValue.Of(StepFormula(st, s));
        }

        // The last string row from Rows is the total row; its fixed, layer and tonne cells line up
        // with the loop above.
        var t = vals[vals.Count - 1];
        var last = f.NewRow(); // dòng tổng
        last["TU_MC"] = Logic.FieldValue.Of(t[0]);
        last["TEN_MC"] = Logic.FieldValue.Of(t[0]);
        // The total distance is the running value d0, which matches the formatted total text t[2].
        last["KHOANG_CACH"] = Logic.FieldValue.Of(d0, t[2]);
        last["V_DAO"] = Logic.FieldValue.Of(rep.Cut, t[5]);
        last["V_DAP"] = Logic.FieldValue.Of(rep.Fill, t[8]);
        var j = 9;
        foreach (var l in layers) last[Logic.FieldData.Key("V_LOP", l)] = Logic.FieldValue.Of(rep.Steps.Sum(st => LayerVolume(st, l)), t[j++]);
        foreach (var (n, dgt) in dens) last[Logic.FieldData.Key("TAN_LOP", n)] = Logic.FieldValue.Of(rep.Steps.Sum(st => LayerVolume(st, n)) * dgt, t[j++]);
        last["V_THUCBOC"] = Logic.FieldValue.Of(rep.Cut - rep.Fill / k, t[j]);
        return f;
    }

    /// <summary>Biểu thức tính thể tích của một khoảng theo cách tính đã chọn.</summary>
    private static string StepFormula(Logic.DrawnStep st, DrawnSettings s) =>
        VolumeService.RowFormula(
            new SectionVolumeRow(st.From, st.To, st.L, st.C1, st.C2, st.F1, st.F2, st.Cut, st.Fill, st.Edge), s.Calc, s.Formula);

    /// <summary>Dữ liệu bảng theo mức cho bảng vẽ: dòng có khối lượng từ cao xuống thấp, cuối cùng là dòng tổng.</summary>
    public static Logic.FieldData LevelFields(DrawnReport rep, DrawnSettings s)
    {
        var f = new Logic.FieldData().Has("MUC", "MUC_DUOI", "MUC_TREN", "V_DAO", "V_DAP", "TY_LE", "V_THUCBOC");
        // LevelRows filters bands with the same 1e-6 test and in the same high-to-low order, so
        // vals[row] matches keep[row] and vals[keep.Count] is its total row.
        var vals = LevelRows(rep);
        var keep = new List<int>(); // chỉ số mức có khối lượng, từ cao xuống thấp
        // Bands are walked from the top edge down, keeping only those with some cut or fill
        // volume.
        for (var k = rep.LevelCut.Length - 1; k >= 0; k--)
            if (rep.LevelCut[k] > 1e-6 || rep.LevelFill[k] > 1e-6) keep.Add(k);
        // Percentages are shares of total cut across all bands; with no cut at all every share is
        // 0.
        var total = rep.LevelCut.Sum();
        var net = Logic.VolumeRounding.RoundNet(rep.LevelCut, rep.LevelFill, s.NetK);
        for (var row = 0; row <= keep.Count; row++)
        {
            var tot = row == keep.Count;
            var v = vals[row];
            var r = f.NewRow();
            r["MUC"] = Logic.FieldValue.Of(v[0]);
            // The total row uses the unrounded sums of all bands, including the bands left out of
            // keep.
            var cut = tot ? total : rep.LevelCut[keep[row]];
            var fill = tot ? rep.LevelFill.Sum() : rep.LevelFill[keep[row]];
            if (!tot)
            {
                // Lower and upper edges of band k are LevelEdges[k] and LevelEdges[k + 1].
                r["MUC_DUOI"] = Logic.FieldValue.Of(rep.LevelEdges[keep[row]], VolumeService.F(rep.LevelEdges[keep[row]]));
                r["MUC_TREN"] = Logic.FieldValue.Of(rep.LevelEdges[keep[row] + 1], VolumeService.F(rep.LevelEdges[keep[row] + 1]));
            }

            r["V_DAO"] = Logic.FieldValue.Of(cut, v[1]);
            r["V_DAP"] = Logic.FieldValue.Of(fill, v[2]);
            // dòng tổng: cộng các giá trị đã làm tròn, không làm tròn tổng thô
            r["V_THUCBOC"] = Logic.FieldValue.Of(cut - fill / s.NetK, VolumeService.N(tot ? net.Sum() : net[keep[row]]));
            var pct = total > 0 ? cut / total * 100 : 0;
            r["TY_LE"] = Logic.FieldValue.Of(pct, pct.ToString("0.0", VolumeService.Num));
        }

        return f;
    }

    /// <summary>Dòng từ cao xuống thấp: "mức dưới ÷ mức trên", đào, đắp; dòng cuối cùng là Tổng.</summary>
    public static List<string[]> LevelRows(DrawnReport rep)
    {
        // Band values are rounded with RoundToTotal, and the Total row is the sum of those rounded
        // values.
        var cutR = Logic.VolumeRounding.RoundToTotal(rep.LevelCut);
        var fillR = Logic.VolumeRounding.RoundToTotal(rep.LevelFill);
        var rows = new List<string[]>();
        for (var k = rep.LevelCut.Length - 1; k >= 0; k--)
            if (rep.LevelCut[k] > 1e-6 || rep.LevelFill[k] > 1e-6)
                rows.Add([$"{SectionService.FormatLevel(rep.LevelEdges[k])} ÷ {SectionService.FormatLevel(rep.LevelEdges[k + 1])}", VolumeService.N(cutR[k]), VolumeService.N(fillR[k])]);
        rows.Add(["Tổng", VolumeService.N(cutR.Sum()), VolumeService.N(fillR.Sum())]);
        return rows;
    }

    public static List<string> NoteLines(DrawnSettings s, DrawnReport rep)
    {
        // Each non-edge step gives two (area1, area2, distance) triples, cut then fill, for the
        // check in OffRule.
        var segs = rep.Steps.Where(x => !x.Edge).SelectMany(x => new[] { (x.C1, x.C2, x.L),(x.F1, x.F2, x.L) });
        var lines = new List<string>();
        // The spacing text follows the mode; any mode other than Manual and SectionSet is
        // described as the even step.
        lines.Add($"Mặt cắt vẽ sẵn (lớp đầu kỳ {s.BeforeLayer} / cuối kỳ {s.AfterLayer}), khoảng cách giữa các mặt cắt " + (s.Mode switch { DrawnDistance.Manual => "nhập tay", DrawnDistance.SectionSet => $"theo hệ tuyến {s.SectionSet}", _ => $"đều {VolumeService.F(s.Step)} m" }) + ".");
        // Basis gets whether any edge step exists and whether level bands exist, so the method
        // notes match what the table holds.
        lines.AddRange(Logic.SectionVolume.Basis(s.Calc, rep.Steps.Any(x => x.Edge), s.FillSwell, Logic.SectionVolume.OffRule(segs, s.Calc), rep.LevelCut.Length > 0));
        if (s.FillSwell <= 0) lines.Add("Thực bóc = V đào − V đắp / K, K = 1 (chưa nhập hệ số K đắp).");
        var tonNote = TonneNote(rep, s);
        if (tonNote != null) lines.Add(tonNote);

        // đối chiếu với cách tính theo TT 34
        if (s.Calc != Logic.SectionVolumeMethod.Auto)
        {
            var rows = rep.Rows.Select(r => new Logic.DrawnArea(r.Name, r.Cut, r.Fill, r.Distance, r.Layers)).ToList();
            // The comparison reruns the steps with Auto and the edge heights EdgeHead and
            // EdgeTail, and reports the difference from this table's totals.
            var steps = Logic.DrawnVolume.Steps(rows, Logic.SectionVolumeMethod.Auto, s.EdgeHead, s.EdgeTail, false);
            var autoCut = steps.Sum(x => x.Cut);
            var autoFil = steps.Sum(x => x.Fill);
            // Edges that could not be counted are named in the comparison line so the difference
            // is not read as the full gap.
            var ignored = Logic.DrawnVolume.UncountedEdges(rows, s.EdgeHead, s.EdgeTail);
            var gap = ignored.Count > 0 ? $", chưa gồm khối ven rìa {string.Join(" và ", ignored)} vì chưa nhập h'" : "";
            lines.Add($"Đối chiếu: tính đúng TT 34/2018/TT-BCT Điều 12.1c (cách tính Theo TT 34{gap}) được đào {A(autoCut)} m³, đắp {A(autoFil)} m³ — bảng này chênh {A(rep.Cut - autoCut)} m³ đào, {A(rep.Fill - autoFil)} m³ đắp.");
        }

        if (rep.EdgeMissing.Count > 0) lines.Add("Lưu ý: " + string.Join(" ", rep.EdgeMissing));

        return lines;
    }

    /// <summary>Chú thích ghi dưới bảng vẽ: các dòng của NoteLines nối bằng ngắt dòng MText.</summary>
    public static string Note(DrawnSettings s, DrawnReport rep) => string.Join("\\P  ", NoteLines(s, rep));

    /// <summary>Chèn bảng khối lượng (và bảng theo mức khi có chia mức) vào bản vẽ; bảng cũ cùng tiêu đề được xoá trước.</summary>
    public static void InsertTables(Document doc, DrawnReport rep, DrawnSettings s, Point3d at)
    {
        const string areaTitle = "KHỐI LƯỢNG TỪ MẶT CẮT VẼ SẴN", levelTitle = "KHỐI LƯỢNG THEO MỨC (MẶT CẮT VẼ SẴN)";
        // Old tables are found by tag "KL_BANG|" plus the title, so both tables from an earlier
        // run are removed before new ones are inserted.
        using (doc.LockDocument()) DrawHelper.Clear(doc.Database, t => t == "KL_BANG|" + areaTitle || t == "KL_BANG|" + levelTitle);
        var (hd, rs, wd) = VolumeService.SectionTable(Fields(rep, s), s.TextHeight);
        // The returned table height is used below to place the level table.
        var areaHeight = VolumeService.InsertTable(doc, at, areaTitle, hd, rs, s.TextHeight, "KL-BANG", Note(s, rep), null, wd, false);
        if (rep.LevelCut.Length > 0)
        {
            var (fields, values, widths) = VolumeService.LevelTable(LevelFields(rep, s), s.TextHeight);
            // The level table sits under the area table, 4 text heights lower, and its note keeps
            // only the lines starting with "Chia theo mức" or "Căn cứ".
            VolumeService.InsertTable(doc, new Point3d(at.X, at.Y - areaHeight - s.TextHeight * 4, 0), levelTitle, fields, values, s.TextHeight, "KL-BANG", string.Join("\\P  ", NoteLines(s, rep).Where(l => l.StartsWith("Chia theo mức", StringComparison.Ordinal) || l.StartsWith("Căn cứ", StringComparison.Ordinal))), null, widths, false);
        }
    }


    /// <summary>Xuất Excel: tab "Diện tích" theo mặt cắt, "Khối lượng" có CÔNG THỨC trong ô, "Theo mức" khi có chia mức.</summary>
    public static void WriteExcel(string path, DrawnReport rep, DrawnSettings s)
    {
        using var book = new XLWorkbook();
        var ws = book.AddWorksheet("Diện tích");
        string[] ha = ["Mặt cắt", "Diện tích đào (m²)", "Diện tích đắp (m²)", "Khoảng cách tới MC sau (m)", "Cao độ", "Ghi chú"];
        for (var i = 0; i < ha.Length; i++) ws.Cell(1, i + 1).Value = ha[i];
        var row = 2;
        foreach (var r in rep.Rows)
        {
            // Areas are rounded to 2 decimals and distances to 3; the elevation column shows where
            // the axis came from, not an elevation value.
            ws.Cell(row, 1).Value = r.Name; ws.Cell(row, 2).Value = Math.Round(r.Cut, 2);
            ws.Cell(row, 3).Value = Math.Round(r.Fill, 2); ws.Cell(row, 4).Value = Math.Round(r.Distance, 3);
            ws.Cell(row, 5).Value = r.AxisSource; ws.Cell(row, 6).Value = r.Note;
            row++;
        }

        ws.Row(1).Style.Font.Bold = true; ws.Columns().AdjustToContents();
        var wv = book.AddWorksheet("Khối lượng");
        var layers = HatchLayers(rep);
        var densL = Logic.DrawnVolume.DensityLayers(layers, s.Density);
        // Layer volume columns start at column 10, right after the nine fixed columns, so a tonne
        // formula can point at the volume cell of its layer.
        var colOf = layers.Select((l, i) => (l, i)).ToDictionary(x => x.l, x => 10 + x.i, StringComparer.OrdinalIgnoreCase);
        var hv = Header(rep, s);
        for (var i = 0; i < hv.Length; i++) wv.Cell(1, i + 1).Value = hv[i];
        row = 2;
        foreach (var st in rep.Steps)
        {
            wv.Cell(row, 1).Value = st.From; wv.Cell(row, 2).Value = st.To;
            double[] nums = [st.L, st.C1, st.C2, st.Cut, st.F1, st.F2, st.Fill];
            for (var i = 0; i < nums.Length; i++) wv.Cell(row, 3 + i).Value = Math.Round(nums[i], 2);
            // Edge steps use L/3 times the larger area; Frustum uses (S1 + S2 + √(S1·S2))/3 × L,
            // e.g. L 10, S1 50, S2 32 give (50 + 32 + 40)/3 × 10 ≈ 406.67; other methods keep the
            // rounded values.
            var f = st.Edge ? $"C{row}/3*MAX(D{row},E{row})"
                : s.Calc == Logic.SectionVolumeMethod.Frustum ? $"(D{row}+E{row}+SQRT(D{row}*E{row}))/3*C{row}" : null;
            if (f != null)
            {
                wv.Cell(row, 6).FormulaA1 = f;
                // The fill formula is the cut formula with the cut area cells D and E swapped for
                // the fill area cells G and H.
                wv.Cell(row, 9).FormulaA1 = f.Replace($"D{row}", $"G{row}").Replace($"E{row}", $"H{row}");
            }

            var col = 10;
            foreach (var l in layers) wv.Cell(row, col++).Value = Math.Round(LayerVolume(st, l), 2);
            // Tonnes are a live formula, layer volume cell times density, so editing a volume in
            // Excel updates the tonnes.
            foreach (var (n, dn) in densL) wv.Cell(row, col++).FormulaA1 = $"{Col(colOf[n])}{row}*{dn.ToString("0.######", Inv)}";
            // Net is cut cell minus fill cell divided by K, written with up to six decimals in
            // invariant culture.
            wv.Cell(row, col).FormulaA1 = $"F{row}-I{row}/{s.NetK.ToString("0.######", Inv)}";
            row++;
        }

        // The total row sums the rows above by formula, so Excel totals come from the rounded cell
        // values.
        wv.Cell(row, 1).Value = "Tổng"; wv.Cell(row, 6).FormulaA1 = $"SUM(F2:F{row - 1})"; wv.Cell(row, 9).FormulaA1 = $"SUM(I2:I{row - 1})";
        // Column 10 up to the last header column covers layer volumes, tonnes and the net column.
        for (var c = 10; c <= hv.Length; c++) wv.Cell(row, c).FormulaA1 = $"SUM({Col(c)}2:{Col(c)}{row - 1})";
        wv.Row(row).Style.Font.Bold = true;
        var r0 = row + 2;
        // Notes start two rows below the total row, one line per cell in column A.
        foreach (var l in NoteLines(s, rep)) wv.Cell(r0++, 1).Value = l;
        // Widths are fitted only to the header, step and total rows, so the long note lines below
        // do not widen column A.
        wv.Row(1).Style.Font.Bold = true; wv.Columns().AdjustToContents(1, row);
        if (rep.LevelCut.Length > 0)
        {
            var wl = book.AddWorksheet("Theo mức");
            wl.Cell(1, 1).Value = "Mức"; wl.Cell(1, 2).Value = "Khối lượng đào (m³)"; wl.Cell(1, 3).Value = "Khối lượng đắp (m³)";
            row = 2;
            // Unlike LevelRows, every band is written here, empty ones too, from top to bottom.
            for (var k = rep.LevelCut.Length - 1; k >= 0; k--)
            {
                wl.Cell(row, 1).Value = $"{SectionService.FormatLevel(rep.LevelEdges[k])} ÷ {SectionService.FormatLevel(rep.LevelEdges[k + 1])}";
                wl.Cell(row, 2).Value = Math.Round(rep.LevelCut[k], 2); wl.Cell(row, 3).Value = Math.Round(rep.LevelFill[k], 2);
                row++;
            }

            wl.Cell(row, 1).Value = "Tổng"; wl.Cell(row, 2).FormulaA1 = $"SUM(B2:B{row - 1})"; wl.Cell(row, 3).FormulaA1 = $"SUM(C2:C{row - 1})";
            wl.Row(1).Style.Font.Bold = true; wl.Columns().AdjustToContents();
        }

        // Only file access errors become a user message; any other failure is thrown as it is.
        try { XlKit.Save(book, path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new UserException($"Không ghi được \"{path}\" — tệp đang mở trong Excel hoặc thư mục không cho ghi."); }
        static string Col(int c) => XLHelper.GetColumnLetterFromNumber(c);
    }
}
