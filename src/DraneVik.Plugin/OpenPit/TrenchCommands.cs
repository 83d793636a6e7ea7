/*
 * The planned trench (hào): from one toe line drawn in plan, the other toe lies the floor width
 * away on the inside; the floor levels follow the start and end levels, a grade or the line's own
 * levels; from each toe a face rises at the face angle until it meets the terrain, which gives the
 * daylight line. The toes and daylight lines are drawn as 3D polylines, with slope ticks and level
 * labels, and a composite surface "KH hào <period>" is built on the terrain (or on the period's
 * bench surface) to report the cut volume.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit;

public class TrenchCommands
{
    public const string Command = "ZALDELIA_LT_HAO";
    private const string SettingsName = "hao";

    public static string ToeLayer(string period) => "KH-CHAN_HAO-" + period;
    private static string Tag(string period, string handle) => "KH_HAO|" + period + "|" + handle;

    [CommandMethod(Command)]
    public void Trench() => CommandGuard.Run(Command, (doc, ed) =>
    {
        if (PickToe(doc, ed) is not { } input) return;
        var o = SettingsStore.Load<TrenchOptions>(SettingsName);
        var surfaces = SurfaceStore.List(doc.Database).Select(d => d.Name).ToList();
        double length = TrenchDesign.Chainage(input.Pts.Select(p => (p.X, p.Y)).ToList()).Last();
        var r = TrenchDialog.Show(o, new TaluyOptions(), surfaces, length, input.Pts.Any(p => Math.Abs(p.Z) > 1e-9), _ => null);
        if (r == null) return;
        var (opts, taluy) = r.Value;
        Run(doc, ed, input, opts, taluy);
    });

    /// <summary>The command-line form (for scripts): the levels, B, α and the period are asked in turn; Enter keeps the saved value.</summary>
    [CommandMethod("-" + Command)]
    public void TrenchLine() => CommandGuard.Run("-" + Command, (doc, ed) =>
    {
        if (PickToe(doc, ed) is not { } input) return;
        var o = SettingsStore.Load<TrenchOptions>(SettingsName);
        var surfaces = SurfaceStore.List(doc.Database).Select(d => d.Name).ToList();
        if (!surfaces.Contains(o.Terrain)) o.Terrain = surfaces.FirstOrDefault() ?? "";
        var ko = new PromptKeywordOptions("\nCách lấy cos đáy hào [Haidau/Doc/Cossan]", "Haidau Doc Cossan");
        ko.Keywords.Default = o.CosMode == TrenchCosMode.Grade ? "Doc" : o.CosMode == TrenchCosMode.Existing ? "Cossan" : "Haidau";
        var k = ed.GetKeywords(ko);
        if (k.Status != PromptStatus.OK) return;
        o.CosMode = k.StringResult == "Doc" ? TrenchCosMode.Grade : k.StringResult == "Cossan" ? TrenchCosMode.Existing : TrenchCosMode.EndPoints;
        double? Ask(string message, double current, bool positive)
        {
            var r = ed.GetDouble(new PromptDoubleOptions(message) { DefaultValue = current, UseDefaultValue = true, AllowNegative = !positive, AllowZero = !positive });
            return r.Status == PromptStatus.OK ? r.Value : null;
        }
        if (o.CosMode != TrenchCosMode.Existing)
        {
            if (Ask("\nCos đầu hào (m)", o.StartZ, false) is not double z0) return;
            o.StartZ = z0;
            if (o.CosMode == TrenchCosMode.EndPoints) { if (Ask("\nCos cuối hào (m)", o.EndZ, false) is not double z1) return; o.EndZ = z1; }
            else { if (Ask("\nĐộ dốc đáy (‰, âm = đi xuống)", o.Grade, false) is not double g) return; o.Grade = g; }
        }
        if (Ask("\nChiều rộng lòng hào B (m)", o.Width, true) is not double b) return;
        if (Ask("\nGóc sườn hào α (°)", o.FaceAngle, true) is not double a) return;
        var pr = ed.GetString(new PromptStringOptions($"\nKỳ <{o.Period}>: ") { AllowSpaces = false });
        if (pr.Status != PromptStatus.OK) return;
        (o.Width, o.FaceAngle) = (b, a);
        if (pr.StringResult.Trim().Length > 0) o.Period = pr.StringResult.Trim();
        Run(doc, ed, input, o, new TaluyOptions());
    });

    /// <summary>The toe line, picked near the start of the trench, and the side of the floor; null when cancelled.</summary>
    private static TrenchInput? PickToe(Document doc, Editor ed)
    {
        var pe = new PromptEntityOptions("\nChọn đường chân hào (polyline hở), bấm gần ĐẦU hào: ");
        pe.SetRejectMessage("\nChỉ chọn polyline.");
        foreach (var t in new[] { typeof(Polyline), typeof(Polyline2d), typeof(Polyline3d) }) pe.AddAllowedClass(t, true);
        PromptEntityResult pr = ed.GetEntity(pe);
        if (pr.Status != PromptStatus.OK) return null;
        var (pts, closed) = ReadLine(doc.Database, pr.ObjectId);
        if (closed || pts.Count < 2) throw new UserException("Đường chân hào phải là polyline hở có ít nhất 2 đỉnh.");
        Point3d pick = pr.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
        if (TrenchDesign.StartsAtEnd(pts.Select(p => (p.X, p.Y)).ToList(), (pick.X, pick.Y))) pts.Reverse();
        PromptPointResult side = ed.GetPoint("\nBấm một điểm về phía lòng hào: ");
        if (side.Status != PromptStatus.OK) return null;
        Point3d s = side.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        pts = TrenchDesign.Densify(pts);
        int inside = BenchEdge.SideOf(pts.Select(p => (p.X, p.Y)).ToList(), false, (s.X, s.Y));
        return new TrenchInput(pr.ObjectId.Handle.ToString(), pts, inside);
    }

    private static void Run(Document doc, Editor ed, TrenchInput input, TrenchOptions opts, TaluyOptions taluy)
    {
        SettingsStore.Save(SettingsName, opts);
        TrenchReport rep = Execute(doc, input, opts, taluy);
        foreach (string w in rep.Warnings) ed.WriteMessage("\n[ZALDELIA] ⚠ " + w);
        ed.WriteMessage("\n[ZALDELIA] " + rep.Message + "\n");
        OpenPitController.Instance.Refresh(doc);
    }

    /// <summary>Các đỉnh (kèm cao độ) của một polyline 2D / 3D / thường và có kín không.</summary>
    internal static (List<P3> Pts, bool Closed) ReadLine(Database db, ObjectId id)
    {
        var pts = new List<P3>();
        bool closed = false;
        using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            switch (tr.GetObject(id, OpenMode.ForRead))
            {
                case Polyline pl:
                    for (int i = 0; i < pl.NumberOfVertices; i++) { Point3d p = pl.GetPoint3dAt(i); pts.Add(new P3(p.X, p.Y, pl.Elevation)); }
                    closed = pl.Closed;
                    break;
                case Polyline2d p2:
                    foreach (ObjectId v in p2) { Point3d p = p2.VertexPosition((Vertex2d)tr.GetObject(v, OpenMode.ForRead)); pts.Add(new P3(p.X, p.Y, p.Z)); }
                    closed = p2.Closed;
                    break;
                case Polyline3d p3:
                    foreach (ObjectId v in p3)
                        if (tr.GetObject(v, OpenMode.ForRead) is PolylineVertex3d pv && pv.VertexType != Vertex3dType.ControlVertex)
                            pts.Add(new P3(pv.Position.X, pv.Position.Y, pv.Position.Z));
                    closed = p3.Closed;
                    break;
            }
            tr.Commit();
        }
        return (pts, closed);
    }

    /// <summary>Dựng hào: hai chân, hai sườn tới địa hình, vạch taluy, nhãn, bề mặt kế hoạch và khối lượng đào.</summary>
    internal static TrenchReport Execute(Document doc, TrenchInput input, TrenchOptions o, TaluyOptions taluy)
    {
        if (o.Validate() is { } bad) throw new UserException(bad);
        Database db = doc.Database;
        var defs = SurfaceStore.List(db);
        SurfaceDefinition terrainDef = defs.FirstOrDefault(d => d.Name == o.Terrain)
            ?? throw new UserException($"Không có bề mặt \"{o.Terrain}\" — chọn bề mặt địa hình đầu kỳ.");
        TinModel terrain = SurfaceService.GetOrBuild(doc, terrainDef).Tin;
        double? TerrainZ(double x, double y) => terrain.TryGetZ(x, y, out double z) ? z : null;
        var warnings = new List<string>();

        List<(double X, double Y)> xyA = input.Pts.Select(p => (p.X, p.Y)).ToList();
        double[] chain = TrenchDesign.Chainage(xyA);
        double[] zA = TrenchDesign.Levels(chain, o.CosMode, o.StartZ, o.EndZ, o.Grade, input.Pts.Select(p => p.Z).ToList())
            ?? throw new UserException("Đường chân hào chưa có đỉnh nào có cos — chọn cách lấy cos khác.");
        var offset = BenchEdgeCommands.OffsetSide(xyA, false, o.Width, input.Side)
            .OrderByDescending(c => BenchEdge.Length(c.xy, c.closed)).FirstOrDefault();
        if (offset.xy == null) throw new UserException($"Không lùi được chân hào bên kia một đoạn {o.Width:0.##} m (đường tự cắt / quá cong).");
        List<(double X, double Y)> xyB = offset.xy.Select(p => (p.Item1, p.Item2)).ToList();
        List<P3> toeA = xyA.Select((p, i) => new P3(p.X, p.Y, zA[i])).ToList();
        List<P3> toeB = TrenchDesign.Lift(xyB, xyA, chain, zA, 0);

        // Each face rises outward (away from the floor) from its toe to the terrain.
        List<P3> dayA = Daylight(toeA, -LeftSide(xyA, xyB), o.FaceAngle, TerrainZ, out int missA);
        List<P3> dayB = Daylight(toeB, -LeftSide(xyB, xyA), o.FaceAngle, TerrainZ, out int missB);
        if (missA + missB > 0)
            warnings.Add($"{missA + missB} điểm sườn hào chưa gặp địa hình (ngoài bề mặt \"{terrainDef.Name}\") — biên đào thiếu ở đó.");

        string period = o.Period.Trim();
        string toeLayer = ToeLayer(period), dayLayer = BenchEdgeCommands.DaylightLayer(period);
        string tag = Tag(period, input.Handle);
        string handleA = "", handleB = "", handleDayA = "", handleDayB = "";
        using (doc.LockDocument())
        {
            DrawHelper.Clear(db, tag);
            using var d = new DrawHelper(db, tag);
            Polyline3d Poly3d(IEnumerable<P3> pts, string layer) =>
                d.Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), false), layer);
            handleA = Poly3d(toeA, toeLayer).Handle.ToString();
            handleB = Poly3d(toeB, toeLayer).Handle.ToString();
            if (dayA.Count >= 2) handleDayA = Poly3d(dayA, dayLayer).Handle.ToString();
            if (dayB.Count >= 2) handleDayB = Poly3d(dayB, dayLayer).Handle.ToString();
            if (o.Labels)
            {
                var inv = CultureInfo.InvariantCulture;
                d.Text("cos " + zA[0].ToString("0.00", inv), toeA[0].X, toeA[0].Y, o.TextHeight, toeLayer);
                d.Text("cos " + zA[^1].ToString("0.00", inv), toeA[^1].X, toeA[^1].Y, o.TextHeight, toeLayer);
                var mid = toeA[toeA.Count / 2];
                d.Text($"i = {TrenchDesign.GradeOf(zA[0], zA[^1], chain[^1]).ToString("0.#", inv)} ‰", mid.X, mid.Y, o.TextHeight, toeLayer);
            }
            d.Commit();
        }
        int ticks = 0;
        if (o.Taluy)
        {
            if (handleDayA.Length > 0) ticks += DesignCommands.DrawTaluy(doc, handleDayA, handleA, dayLayer, dayA.Select(p => (p.X, p.Y)).ToList(), xyA, taluy).Count;
            if (handleDayB.Length > 0) ticks += DesignCommands.DrawTaluy(doc, handleDayB, handleB, dayLayer, dayB.Select(p => (p.X, p.Y)).ToList(), xyB, taluy).Count;
        }

        // The planned surface: the period's bench surface when asked and present, else the terrain.
        SurfaceDefinition baseDef = (o.MergeBench ? defs.FirstOrDefault(x => x.BreaklineLayers.Contains(BenchEdgeCommands.DesignLayer(period))) : null) ?? terrainDef;
        string name = TrenchOptions.SurfaceName(period);
        var def = defs.FirstOrDefault(x => x.Name == name)?.Clone() ?? new SurfaceDefinition
        {
            Name = name, ContourInterval = terrainDef.ContourInterval, MajorEvery = terrainDef.MajorEvery,
            TextHeight = terrainDef.TextHeight, MapScale = terrainDef.MapScale,
        };
        def.PointLayers = new List<string>();
        def.BreaklineLayers = new List<string> { toeLayer, dayLayer };
        def.ComposeBase = baseDef.Name;
        def.ComposeMode = ComposeMode.Cut;
        def.Note = FormattableString.Invariant($"{Command}: B = {o.Width:0.##} m, α = {o.FaceAngle:0.#}°");
        def.Updated = DateTime.Now;
        using (doc.LockDocument()) SurfaceStore.Save(db, def);
        TinModel design = SurfaceService.Build(doc, def).Tin;
        var ring = dayA.Select(p => (p.X, p.Y)).Concat(dayB.Select(p => (p.X, p.Y)).Reverse()).ToList();
        double cut = ring.Count >= 3 ? TinTinVolume.Compute(terrain, design, ring).Cut : 0;
        double total = TinTinVolume.Compute(terrain, design).Cut;
        double grade = TrenchDesign.GradeOf(zA[0], zA[^1], chain[^1]);
        string message = FormattableString.Invariant(
            $"Hào dài {chain[^1]:0.0} m, cos đáy {zA[0]:0.00} → {zA[^1]:0.00} (i = {grade:0.#} ‰): bề mặt \"{name}\", khối lượng đào {cut:#,##0} m³ (cả bề mặt {total:#,##0} m³), {ticks} vạch taluy.");
        return new TrenchReport(name, input.Handle, dayA.Count + dayB.Count, ticks, 2, cut, total, chain[^1], zA[0], zA[^1], grade, warnings, message);
    }

    /// <summary>+1 when most points of <paramref name="other"/> lie left of <paramref name="line"/>'s direction, else -1.</summary>
    private static int LeftSide(IReadOnlyList<(double X, double Y)> line, IReadOnlyList<(double X, double Y)> other)
    {
        int votes = 0;
        foreach (var q in other)
        {
            int k = Enumerable.Range(0, line.Count - 1).OrderBy(j => Dist2(line[j], line[j + 1], q)).First();
            var (a, b) = (line[k], line[k + 1]);
            votes += Math.Sign((b.X - a.X) * (q.Y - a.Y) - (b.Y - a.Y) * (q.X - a.X));
        }
        return votes >= 0 ? 1 : -1;

        static double Dist2((double X, double Y) a, (double X, double Y) b, (double X, double Y) q)
        {
            double vx = b.X - a.X, vy = b.Y - a.Y, l2 = vx * vx + vy * vy;
            double t = l2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((q.X - a.X) * vx + (q.Y - a.Y) * vy) / l2));
            double dx = a.X + t * vx - q.X, dy = a.Y + t * vy - q.Y;
            return dx * dx + dy * dy;
        }
    }

    /// <summary>
    /// The daylight points of a face rising from the toe to the side <paramref name="side"/> (+1 =
    /// left of the toe's direction): for each toe point, the place where the face meets the
    /// terrain, searched outward in half-metre steps up to 500 m and refined by halving.
    /// </summary>
    private static List<P3> Daylight(IReadOnlyList<P3> toe, int side, double angle, Func<double, double, double?> terrain, out int missed)
    {
        var result = new List<P3>();
        missed = 0;
        double tan = Math.Tan(angle * Math.PI / 180);
        for (int i = 0; i < toe.Count; i++)
        {
            P3 a = toe[Math.Max(0, i - 1)], b = toe[Math.Min(toe.Count - 1, i + 1)];
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
            if (len < 1e-9) continue;
            double nx = -dy / len * side, ny = dx / len * side;
            P3 t = toe[i];
            double Gap(double dist) => terrain(t.X + nx * dist, t.Y + ny * dist) is double z ? t.Z + dist * tan - z : double.NaN;
            double lo = 0, hi = double.NaN;
            for (double dist = 0.5; dist <= 500; dist += 0.5)
            {
                double g = Gap(dist);
                if (double.IsNaN(g)) break;
                if (g >= 0) { hi = dist; break; }
                lo = dist;
            }
            if (double.IsNaN(hi)) { missed++; continue; }
            for (int k = 0; k < 30; k++) { double m = (lo + hi) / 2; if (Gap(m) >= 0) hi = m; else lo = m; }
            result.Add(new P3(t.X + nx * hi, t.Y + ny * hi, t.Z + hi * tan));
        }
        return result;
    }
}
