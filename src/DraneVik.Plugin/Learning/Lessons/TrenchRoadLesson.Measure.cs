/*
 * Measures the finished lesson from the drawing. It builds or reuses the terrain, trench and 3D
 * road TINs, samples the computed vertical alignment against the axis and surfaces, and runs three
 * TIN-to-TIN volumes. Measure returns null unless all four prerequisites exist. Verify turns the
 * record into pass/fail lines with fixed tolerances. Summary turns it into three text lines,
 * logging any failure and returning what it has rather than throwing.
 */
namespace DraneVik.Plugin.Features.Learning.Lessons;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

public sealed partial class TrenchRoadLesson
{
    /// <summary>
    /// Kết quả đo từ model: đường đỏ tại các đỉnh tim (lý trình, cos tim, cao độ đường đỏ), độ lệch bề mặt Đường 3D trên tim,
    /// độ lệch đáy hào, khối lượng đào tổng / đào hào / đào đường, đắp, tên bề mặt hiện trạng và Đường 3D.
    /// </summary>
    private sealed record Measured(List<(double Station, double AxisZ, double Z)> RedLine,
        double AxisErr, double FloorErr, double Total, double TrenchCut, double RoadCut, double Fill, string Terrain, string Final);

    /// <summary>Đo kết quả bài từ model; null nếu chưa đủ hiện trạng / hào / tuyến / Đường 3D.</summary>
    private static Measured? Measure(Document doc)
    {
        var db = doc.Database;
        var defs = SurfaceStore.List(db);
        var s = ScanModel(db);
        var terrain = Terrain(defs);
        var trench = TrenchSurface(defs, s);
        var road = RoadOf(db, s);
        var final = Road3dSurface(defs, road, trench);
        if (terrain is null || trench is null || road is null || final is null)
            return null;

        // Cao độ đường đỏ tại các đỉnh tim, kèm cos tim để kiểm.
        var res = MineRoad.RoadService.Compute(doc, road).Result;
        // RoadStations yields (station from axis start, axis elevation) pairs. The red line is
        // read at station plus StartStation because the vertical alignment uses absolute chainage.
        var red = TrenchRoadLessonDef.RoadStations().Select(p => (p.Item1, p.Item2, res.Vertical.Elevation(p.Item1 + road.StartStation))).ToList();
        var ground = SurfaceService.GetOrBuild(doc, terrain).Tin;
        var trenchTin = SurfaceService.GetOrBuild(doc, trench).Tin;
        var finalTin = SurfaceService.GetOrBuild(doc, defs.First(d => d.Name == final)).Tin;

        // Bề mặt Đường 3D trên tim phải trùng đường đỏ, quét mỗi 10 m (bỏ 10 m hai đầu).
        double axisErr = 0;
        // Samples every 10 from 10 to Length − 10; for example, a length of 95 gives stations 10
        // through 80. A point the surface cannot return counts as 99, which fails the check.
        for (double st = 10; st <= res.Alignment.Length - 10; st += 10)
        {
            var at = res.Alignment.At(st + res.Alignment.StartStation);
            axisErr = Math.Max(axisErr, finalTin.TryGetZ(at.X, at.Y, out var z) ? Math.Abs(z - res.Vertical.Elevation(st + res.Alignment.StartStation)) : 99);
        }

        // Đáy hào giữa lòng tại 30 / 50 / 70 % chiều dài phải bằng cos nội suy giữa hai đầu.
        double floorErr = 0;
        var pa = TrenchRoadLessonDef.Trench[0];
        var end = TrenchRoadLessonDef.Trench[^1];
        // Floor centres lie on the straight chord between the trench end vertices, offset half the
        // width toward the inside. For an end 30 east and 40 north of the start, len is 50 and u
        // is (0.6, 0.8).
        var len = Math.Sqrt((end.E - pa.E) * (end.E - pa.E) + (end.N - pa.N) * (end.N - pa.N));
        var (ux, uy) = ((end.E - pa.E) / len, (end.N - pa.N) / len);
        var inside = BenchEdge.SideOf([(pa.E, pa.N), (end.E, end.N)], false, TrenchRoadLessonDef.TrenchInside);
        // v is u turned 90 degrees, and the sign from SideOf chooses which perpendicular points
        // inside.
        var (vx, vy) = (-uy * inside, ux * inside);
        // Must equal the Width given to the trench in Help.
        const double width = 8;
        foreach (var k in new[] { 0.3, 0.5, 0.7 })
        {
            var cx = pa.E + (end.E - pa.E) * k + vx * width / 2;
            var cy = pa.N + (end.N - pa.N) * k + vy * width / 2;
            var err = trenchTin.TryGetZ(cx, cy, out var fz)
                ? Math.Abs(fz - (pa.Z + (end.Z - pa.Z) * k))
                : 99;
            floorErr = Math.Max(floorErr, err);
        }

        // All three volumes run with a null third argument. Verify expects TrenchCut plus RoadCut
        // to match Total.Cut.
        var total = TinTinVolume.Compute(ground, finalTin, null); // hiện trạng → Đường 3D: đào tổng + đắp
        var trenchCut = TinTinVolume.Compute(ground, trenchTin, null).Cut; // hiện trạng → hào: phần đào hào
        var roadCut = TinTinVolume.Compute(trenchTin, finalTin, null).Cut; // hào → Đường 3D: phần đào đường
        return new(red, axisErr, floorErr, total.Cut, trenchCut, roadCut, total.Fill, terrain.Name, final);
    }

    public List<(bool Pass, string Label)> Verify(Document doc)
    {
        var m = Measure(doc);
        if (m is null)
            return [(false, "chưa đủ hiện trạng / hào / tuyến / Đường 3D để kiểm đáp số")];
        string Inv(System.FormattableString l) => l.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The sum of the two parts, which the last check compares with the measured total cut.
        var total = m.TrenchCut + m.RoadCut;
        // The red line must be within 0.01 of the axis at each vertex, and the surface and floor
        // errors below 0.05. The volume line also needs trench cut over 1000 and road cut over
        // 100, so an empty trench or road fails even when the sum matches. For example, a total of
        // 5000 allows a difference of up to 50.
        return
        [
            .. m.RedLine.Select(p => ((Math.Abs(p.Z - p.AxisZ) < .01), Inv($"đường đỏ tại lý trình {p.Station:0.0} m: {p.Z:0.000} = cos tim {p.AxisZ:0.00}"))),
            ((m.AxisErr < .05), Inv($"bề mặt \"{m.Final}\" trên tim = đường đỏ (lệch lớn nhất {m.AxisErr * 100:0.0} cm)")),
            ((m.FloorErr < .05), Inv($"đáy hào giữa lòng = cos đáy nội suy 3,5 → 6,0 (lệch lớn nhất {m.FloorErr * 100:0.0} cm)")),
            // Đào tổng (hiện trạng → Đường 3D) = đào hào + đào đường, lệch ≤ 1 %.
            (m.TrenchCut > 1000 && m.RoadCut > 100 && Math.Abs(m.Total - total) <= .01 * m.Total,
                Inv($"đào tổng {m.Total:0} m³ = đào hào {m.TrenchCut:0} + đào đường {m.RoadCut:0} m³ (lệch ≤ 1 %)")),
        ];
    }

    /// <summary>Tóm tắt kết quả bài — 3 dòng; thiếu bề mặt/tuyến/Đường 3D thì trả danh sách rỗng.</summary>
    public List<string> Summary(Document doc)
    {
        var lines = new List<string>();
        // Any exception from measuring is logged, and the lines gathered so far are returned.
        try
        {
            var m = Measure(doc);
            if (m is null)
                return lines;

            // Stations are rounded to whole units and elevations to two decimals, under invariant
            // culture.
            lines.Add("Đường đỏ tại các đỉnh tim: " + string.Join(" · ", m.RedLine.Select(p => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0} m: {1:0.00}", p.Station, p.Z)))
                      + " — đúng cos tim 3DPOLY (lên tới 33,00 rồi xuống).");
            lines.Add($"Khối lượng \"{m.Terrain}\" → \"{m.Final}\" (TIN chồng TIN): đào {VolumeService.N(m.Total)} m³ = hào {VolumeService.N(m.TrenchCut)} + đường {VolumeService.N(m.RoadCut)} m³; đắp nền đường {VolumeService.N(m.Fill)} m³.");
            lines.Add("→ Một bề mặt kế hoạch chung (hào + đường) cho một lần tính khối lượng, một bộ mặt cắt; sửa tim / đường đỏ thì phần 3D tự vẽ lại (Cập nhật tuyến).");
        }
        catch (Exception ex)
        {
            Log.Error("Tổng kết bài TK5", ex);
        }

        return lines;
    }
}
