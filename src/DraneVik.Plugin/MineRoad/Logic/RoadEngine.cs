/*
 * Turns a drawn centreline and a design into a complete road result. MatchPis carries per-vertex
 * curve settings across edits of the route. Compute builds the alignment and fills automatic curve
 * values through AutoCurve. It then samples terrain along and across the centreline, places
 * stakes, builds and paves one cross section per stake, totals volumes and runs the checks.
 * Compute also writes back into the design: it may replace Pis and Pvis and overwrite curve values
 * on automatic vertices.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;
namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>
/// Động cơ thiết kế đường mỏ — một đường dẫn ngắn từ tim tới kết quả:
/// Design -> Alignment (hình học tuyến) + Terrain (trắc dọc) ->
/// AutoCurve -> Stationing -> CrossSection/Pavement -> Volume ->
/// RoadCheck -> RoadResult.
/// </summary>
public static class RoadEngine
{
    /// <summary>So khớp đỉnh tuyến (giữ lại bán kính/siêu cao/mở rộng/chuyển tiếp của đỉnh cũ gần nhất trong 1 m).</summary>
    public static List<RoadPi> MatchPis(IReadOnlyList<(double X, double Y)> v, IReadOnlyList<double> polyRadii,
        IReadOnlyList<RoadPi> old)
    {
        var pis = new List<RoadPi>();
        // With equal counts, vertices pair by index even if they moved. Otherwise each vertex
        // takes the nearest old vertex within 1 m, or null when there is none.
        bool byIndex = old.Count == v.Count;                       // cùng dàn đỉnh -> giữ nguyên tham số từng đỉnh
        for (int i = 0; i < v.Count; i++)
        {
            var prev = byIndex ? old[i] : old.Where(p => Alignment.Dist((p.X, p.Y), v[i]) <= 1.0).OrderBy(p => Alignment.Dist((p.X, p.Y), v[i])).FirstOrDefault();
            double r = i < polyRadii.Count ? polyRadii[i] : 0;      // bán kính vẽ sẵn trong Polyline
            var pi = prev != null
                   ? new RoadPi { Radius = prev.Radius, Auto = prev.Auto, Super = prev.Super, Runoff = prev.Runoff, Widening = prev.Widening, Spiral = prev.Spiral }
                   : new RoadPi { Radius = r };
            // A drawn polyline radius wins over the kept one when they differ by more than 1e-3.
            // Compute passes no radii, so there r is 0 and the kept radius stays.
            if (prev != null && r > 0 && Math.Abs(r - prev.Radius) > 1e-3) pi.Radius = r;
            pi.X = v[i].X; pi.Y = v[i].Y;
            // Ends are forced to zero even when the matched old vertex had a radius.
            if (i == 0 || i == v.Count - 1) pi.Radius = 0;          // đầu/cuối tuyến không bo tròn
            pis.Add(pi);
        }
        return pis;
    }

    /// <summary>Tự tính cho cung bán kính r -> (siêu cao, đoạn nối siêu cao, mở rộng m, trích dẫn).</summary>
    public static (double MaxSuper, double RunoffMax, double Widening, string Note) AutoCurve(RoadDesign d, double r)
    {
        var (maxSuper, runMax) = RoadStandard.Superelevation(r, d.Speed);
        double super = maxSuper.Value, runoff = runMax.Value;
        double widen = RoadStandard.Widening(r, d.WidenKind, d.Lanes)?.Value ?? 0;
        string note = maxSuper.Cite;

        if (d.Class == RoadClass.Mine)                              // bảng riêng mỏ
        {
            var mine = RoadStandard.MinePitCurve(d.Speed);
            if (mine != null)
            {
                // Only the second and fourth fields of the mine table are used here; the first
                // field's citation is read below.
                var (_, rmType2, smax, wid, _) = mine.Value;
                // Below the third value of MinRadius for the speed, superelevation is taken from
                // the mine table instead.
                if (r < RoadStandard.MinRadius(d.Speed).Item3.Value - 1e-9) super = rmType2.Value;
                runoff = Math.Max(runoff, smax.Value);
                if (r <= 250 + 1e-9) widen = Math.Max(widen, wid.Value);
                note = mine.Value.Item1.Cite + "; " + maxSuper.Cite;
            }
        }
        // Nonzero superelevation is never flatter than the normal cross slope; zero stays zero.
        if (super > 0 && super < d.Template.CrossSlope) super = d.Template.CrossSlope;
        // The note is added only when the widening table has no value and nothing else supplied a
        // positive widening.
        if (r <= 250 + 1e-9 && RoadStandard.Widening(r, d.WidenKind, d.Lanes) == null && widen <= 0)
            note += " (Bảng 12 không có trị số cho R này — nhập tay)";
        return (super, runoff, widen, note);
    }

    /// <summary>Tính toàn tuyến. groundAlong trả mặt cắt địa hình dọc theo một polyline.</summary>
    public static RoadResult Compute(RoadDesign d, IReadOnlyList<(double X, double Y)> vertices,
        Func<IReadOnlyList<(double X, double Y)>, Profile>? groundAlong)
    {
        var (clean, _) = Alignment.Clean(vertices, []);
        if (clean.Count != vertices.Count) vertices = clean;        // đỉnh trùng -> loại và so khớp lại
        // Pis are rematched when their count differs or any position moved by more than 1e-6.
        // Radius and spiral lists below must line up with vertices by index.
        if (d.Pis.Count != vertices.Count || d.Pis.Where((p, i) => Alignment.Dist((p.X, p.Y), vertices[i]) > 1e-6).Any())
            d.Pis = MatchPis(vertices, [], d.Pis);
        var al = Alignment.Build(vertices, d.Pis.Select(p => p.Radius).ToList(), d.StartStation,
                                 d.Pis.Select(p => p.Spiral).ToList());
        var curveParams = new List<(double, double, double)>();
        foreach (var c in al.Curves)
        {
            var p = d.Pis[c.Vertex];
            if (p.Auto)
            {
                var (sup, ro, wid, _) = AutoCurve(d, c.Radius);
                // Automatic vertices have their stored values overwritten on every run, so manual
                // edits to them are not kept.
                p.Super = sup; p.Runoff = ro; p.Widening = wid;
            }
            // This applies to manual vertices too.
            if (c.HasSpiral) p.Runoff = c.Spiral;               // có đường cong chuyển tiếp -> đoạn nối siêu cao = chiều dài chuyển tiếp
            // Order follows al.Curves, which is what CrossSection.StateAt expects later.
            curveParams.Add((p.Super, p.Runoff, p.Widening));
        }
        var groundLong = new Profile { Length = al.Length };
        if (groundAlong != null)                            // địa hình dọc theo tim tuyến, lấy mẫu ~0,5 m/đoạn
        {
            var ss = al.Samples(al.StartStation, al.EndStation, 0.5);
            var pts = ss.Select(s => { var sp = al.At(s); return (sp.X, sp.Y); }).ToList();
            // groundAlong measures S as distance along the straight segments between samples. On
            // curves this differs from station, so S is converted through Map.
            var g = groundAlong(pts);                       // trả theo S = chiều dài dọc polyline lấy mẫu
            // ánh xạ S dọc polyline -> lý trình tuyến
            var chord = new List<double> { 0 };
            for (int i = 1; i < pts.Count; i++) chord.Add(chord[^1] + Alignment.Dist(pts[i - 1], pts[i]));
            foreach (var part in g.Parts)
                groundLong.Parts.Add(part.Select(p => new SZ(Map(p.S, chord, ss), p.Z)).ToList());
        }
        // Terrain break stations are generated only when requested and terrain exists; otherwise
        // null is passed.
        var stations = d.TerrainStakes && groundAlong != null
            ? Stationing.TerrainBreaks(s => groundLong.TryZ(s, out double gz) ? gz : null,
                                       al.StartStation, al.EndStation, d.TerrainAngle, 5, 5)
            : null;
        var stakes = Stationing.Generate(al, d.StakeStep, d.StakeHundred, d.ExtraStakes, stations);
        var pvis = d.Pvis;
        bool defaultDatum = false;
        if (pvis.Count < 2)     // chưa có đường đỏ -> tự sinh từ cao độ tự nhiên hai đầu tuyến
        {
            double? zS = groundLong.TryZ(al.StartStation, out double gs) ? gs : null;
            double? zE = groundLong.TryZ(al.EndStation, out double ge) ? ge : null;
            // Missing end elevations fall back to 0. That grade line is used for this run but not
            // saved, and a note is added below.
            pvis = VerticalAlignment.Default(al.StartStation, al.EndStation, zS ?? 0, zE ?? 0);
            if (zS != null && zE != null) d.Pvis = pvis; else defaultDatum = true;  // thiếu cao độ đầu/cuối -> đường đỏ tạm, không lưu
        }
        var vert = new VerticalAlignment(pvis);
        var sections = new List<CrossResult>();
        // The half-width of the terrain strip is at least 5 m whatever the template says.
        double W = Math.Max(5, d.Template.GroundWidth);
        foreach (var k in stakes)
        {
            var ground = new Profile { Length = 2 * W };
            if (groundAlong != null)
            {
                // địa hình ngang: đoạn vuông góc tim từ -W tới +W, S đổi về khoảng cách so với tim
                var (lx, ly) = al.Offset(k.Station, -W);
                // The sampled line runs from the left offset to the right, so S starts at the left
                // edge. Subtracting W puts the centreline at 0, for example S = 3 with W = 5
                // becomes −2.
                foreach (var part in groundAlong(new[] { (lx, ly), al.Offset(k.Station, W) }).Parts)
                    ground.Parts.Add(part.Select(p => new SZ(p.S - W, p.Z)).ToList()); // tương đối -W -> [−W,+W]
            }
            var ms = CrossSection.StateAt(k.Station, al, curveParams);
            var cs = CrossSection.Compute(k.Station, vert.Elevation(k.Station), ground, d.Template, ms, d.Vehicle.Tire);
            Pavement.Apply(cs, d.Template);                                 // kết cấu áo đường
            sections.Add(cs);
        }
        // Out-of-range method values are clamped into 0..3.
        var method = (SectionVolumeMethod)Math.Max(0, Math.Min(3, d.Method));
        // sections was filled in stake order, so index i pairs each stake with its own section.
        var vol = RoadVolumeTable.Compute(stakes.Select((k, i) => new VolumeInput(k.Name, k.Station,
            sections[i].Cut, sections[i].Fill, sections[i].Ditch, sections[i].Berm, sections[i].Strip,
            sections[i].Layers)).ToList(), method, d.Template.Pavement.Select(l => l.Name).ToList(), d.Template.StripDepth > 0);
        var res = new RoadResult
        {
            Design = d, Alignment = al, Stakes = stakes, GroundLong = groundLong,
            Vertical = vert, Sections = sections, Volume = vol, CurveParams = curveParams,
        };
        res.Notes.AddRange(al.Issues);
        res.Notes.AddRange(vert.Issues);
        if (defaultDatum)
            res.Notes.Add("Đường đỏ tạm cao độ 0 (chưa có cao độ tự nhiên 2 đầu tuyến) — chọn địa hình hoặc nhập đường đỏ ở thẻ Đường đỏ.");
        if (groundAlong == null)
            res.Notes.Add("Chưa chọn địa hình (bề mặt / đồng mức) — chưa có trắc dọc, trắc ngang tự nhiên và khối lượng.");
        else if (groundLong.IsEmpty)
            res.Notes.Add("Tim tuyến nằm ngoài địa hình đã chọn.");
        // Trắc ngang có taluy chưa chạm đất trong dải W -> cảnh báo.
        int open = groundAlong == null ? 0 : sections.Count(x => !x.Left.Closed || !x.Right.Closed);
        if (open > 0)
            res.Notes.Add($"{open} trắc ngang có taluy chưa chạm đất trong dải {W:0} m mỗi bên — tăng \"Lấy địa hình mỗi bên\" hoặc mở rộng bề mặt.");
        // Checks run last because RoadCheck.Run reads the finished result, notes included.
        res.Checks.AddRange(RoadCheck.Run(res));                // nghiệm thu
        return res;
    }

    /// <summary>Đổi chiều dài dọc polyline lấy mẫu sang lý trình (nội suy tuyến tính từng đoạn).</summary>
    private static double Map(double c, List<double> chord, List<double> station)
    {
        // Binary search finds the chord segment holding c, then interpolates station linearly. For
        // example, with chord [0, 0.5, 1.0] and station [100, 100.5, 101], c = 0.7 gives lo = 1,
        // hi = 2, t = 0.4 and station 100.7.
        if (c <= 0) return station[0];
        int lo = 0, hi = chord.Count - 1;
        // Past the end, the excess is added as is, so c = 1.2 in the example gives 101.2.
        if (c >= chord[hi]) return station[hi] + (c - chord[hi]);   // ngoài polyline -> nối tiếp tuyến tính
        while (hi - lo > 1) { int m = (lo + hi) / 2; if (chord[m] <= c) lo = m; else hi = m; }
        // Zero-length segments from repeated samples give t = 0 instead of dividing by zero.
        double t = chord[hi] - chord[lo] < 1e-12 ? 0 : (c - chord[lo]) / (chord[hi] - chord[lo]);
        return station[lo] + t * (station[hi] - station[lo]);
    }
}
