/*
 * Computes the reference answer for the automatic-bench lesson and holds the lesson's text and
 * steps. Expected caches one answer per berm flag. Compute builds the bench line sequence from
 * Params and walks it upward until a crest's offset copy of the elliptical floor ring has no
 * terrain above it. It then merges the kept lines with berm features into an
 * offset-versus-elevation profile and sums terrain above that design surface on a 2 m grid.
 * Bottom, Ring and Offset supply the geometry, and the terrain model is built once and shared by
 * both cached answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>TK4 — tầng tự động từ 1 polyline đáy + địa hình, cộng gờ chắn và rãnh cơ trên mặt tầng, bề mặt thiết kế
/// ghép địa hình và bảng khối lượng đào.</summary>
public static class AutoBenchLessonDef
{
    public const string Key = "TK4";
    public const string BottomLayer = "DEMO-TK4-DAY";

    // Polyline kín: ellipse tâm (E,N) 432 605 / 2 315 495, bán trục 60 (Đông) × 40 (Bắc) = moong 120 × 80 m,
    // 24 đỉnh, cao độ đáy −160
    public static readonly (double E, double N) Center = (432605, 2315495);
    /// <summary>
    /// Static initializers run in text order, so Center and these constants must stay above Bottom,
    /// and Bottom must stay above Ring, which copies it.
    /// </summary>
    public const double SemiE = 60, SemiN = 40;
    public const int Vertices = 24;
    public const double BottomZ = -160;

    // Thông số tầng
    public const double Height = 15, FaceAngle = 60, Berm = 10;
    public const int MaxBenches = 10;
    public const string Period = "TK";

    // Gờ chắn + rãnh cơ (ĐỀ):
    public const double BundWidth = 2, BundHeight = 1, BundSlope = 1;
    public const double DitchWidth = 1, DitchDepth = 0.5, DitchSlope = 1;

    // Tên bề mặt / layer thiết kế
    public const string TerrainName = "T8-2026";          // bề mặt địa hình
    public const string DesignBund = "TK-GO_CHAN-TK";     // gờ chắn − Thiết kế
    public const string DesignDitch = "TK-RANH_CO-TK";    // rãnh cơ − Thiết kế
    /// <summary>
    /// Each grid sample stands for a 2 × 2 = 4 m² cell, taken at the cell centre.
    /// </summary>
    private const double Cell = 2;                         // ô lưới tính khối lượng (m)

    /// <summary>
    /// With berms true, the bund goes on the Trai side and the ditch on the Phai side; with false,
    /// neither is built. StopAtTerrain and Direction Up match the stopping rule that Compute
    /// simulates.
    /// </summary>
    public static BenchParams Params(bool berms) => new()
    {
        BottomZ = BottomZ, Height = Height, FaceAngle = FaceAngle, Berm = Berm, MaxBenches = MaxBenches,
        StopAtTerrain = true, Direction = BenchDirection.Up,
        BundSide = berms ? BermSide.Trai : BermSide.None, BundWidth = BundWidth, BundHeight = BundHeight, BundSlope = BundSlope,
        DitchSide = berms ? BermSide.Phai : BermSide.None, DitchWidth = DitchWidth, DitchDepth = DitchDepth, DitchSlope = DitchSlope,
    };

    /// <summary>
    /// The key is the berm flag alone, so every later call returns the answer built from the first
    /// DemoData passed for that flag.
    /// </summary>
    static readonly Dictionary<bool, AutoBenchAnswer> Answers = new();

    public static AutoBenchAnswer Expected(DemoData d, bool berms = true)
    {
        // The lock serialises filling the cache and the shared _terrain that Compute sets.
        lock (Answers)
        {
            if (!Answers.TryGetValue(berms, out var a)) Answers[berms] = a = Compute(d, berms);
            return a;
        }
    }

    static AutoBenchAnswer Compute(DemoData d, bool berms)
    {
        var e = d.Extents;
        // The terrain is built once over the first data's extents and reused for both flag values.
        var terrain = _terrain ??= BenchPlanLessonDef.TerrainAround(d, e.MinE, e.MinN, e.MaxE, e.MaxN, out _);
        var p = Params(berms);
        var seq = BenchDesign.Sequence(p); // ĐÚNG hàm lệnh dựng
        var all = BenchDesign.BermFeatures(seq, p).Item1; // gờ/rãnh dựa trên DÁNG mặt tầng lý tưởng
        var faces = new List<BenchLine>();
        // last holds the bench number of the last line kept. crestAbove is set only when the loop
        // stops at terrain rather than running out of lines.
        int last = 0; bool crestAbove = false;
        foreach (var bl in seq) // mô phỏng dừng sớm: dừng ở mép tầng đầu tiên không còn điểm địa hình nào cao hơn
        {
            faces.Add(bl); last = bl.Bench;
            // The floor ring is offset by the crest's distance and terrain is sampled at each
            // vertex. Vertices off the surface count as not above, so a crest wholly outside the
            // terrain also stops the walk. The stopping crest itself is already in faces.
            if (bl.Kind == BenchLineKind.Crest
                && !Offset(Bottom, bl.Offset).Any(q => terrain.TryGetZ(q.E, q.N, out var tz) && tz > bl.Z))
            { crestAbove = true; break; }
        }
        // Only berm features on benches below the last kept bench are added. Sorting by offset
        // turns the lines into one cross-section: outward distance from the floor edge against
        // elevation.
        var items = faces.Concat(all.Where(l => l.Bench < last)).Select(l => (off: l.Offset, z: l.Z)).OrderBy(l => l.off).ToList();
        var profile = items;
        // The last profile point has the largest offset and marks the outer edge of the design
        // surface.
        double maxOff = profile[^1].off;

        double? ZOfTerrain(double east, double north) => terrain.TryGetZ(east, north, out var z) ? z : null;
        double? ZOfDesign(double east, double north)
        {
            // Anything inside the floor ring is flat at the floor elevation.
            if (Polygon2D.Contains(Ring, east, north)) return BottomZ;
            double dist = double.MaxValue;
            for (int i = 0; i < Ring.Count; i++)
            {
                // The modulo closes the ring, so the edge from the last vertex back to the first
                // is measured too.
                var (e1, n1) = Ring[i]; var (e2, n2) = Ring[(i + 1) % Ring.Count];
                dist = Math.Min(dist, Polygon2D.DistanceToSegment(east, north, e1, n1, e2, n2));
            }
            // Beyond the outermost line there is no design, so those cells add no volume.
            if (dist > maxOff) return null;
            for (int i = 1; i < profile.Count; i++)
                if (dist <= profile[i].off)
                {
                    var (o0, z0) = profile[i - 1]; var (o1, z1) = profile[i];
                    // Two points at the same offset form a vertical step, and the higher one is
                    // used. Otherwise it interpolates, e.g. between (10, −160) and (20, −145) at
                    // dist 14: −160 + 15·4/10 = −154.
                    return o1 - o0 < 1e-9 ? Math.Max(z0, z1) : z0 + (z1 - z0) * (dist - o0) / (o1 - o0);
                }
            // This return is reached when the profile holds a single point, because the loop then
            // does not run.
            return profile[^1].z;
        }

        // Khối lượng đào = Σ (địa hình − thiết kế)+ × diện tích ô lưới
        double sum = 0;
        // The search box is the floor's bounding box grown by maxOff on every side, so it covers
        // the whole design surface.
        double minE = Bottom.Min(q => q.E) - maxOff, maxE = Bottom.Max(q => q.E) + maxOff;
        double minN = Bottom.Min(q => q.N) - maxOff, maxN = Bottom.Max(q => q.N) + maxOff;
        // Samples fall at minE+1, minE+3, and so on, the centres of 2 m cells. A sample with
        // terrain −140 over design −155 adds 15 × 4 = 60 m³.
        for (double E = minE + 1; E < maxE; E += Cell)
            for (double N = minN + 1; N < maxN; N += Cell)
                if (ZOfTerrain(E, N) is double tz && ZOfDesign(E, N) is double dz && tz > dz)
                    sum += (tz - dz) * Cell * Cell;
        // One bund is counted for each crest kept.
        int bundFeatures = faces.Count(l => l.Kind == BenchLineKind.Crest);
        double highestCrest = faces.Where(l => l.Kind == BenchLineKind.Crest).Select(l => l.Z).DefaultIfEmpty(BottomZ).Max();
        // The area is that of the 24-vertex ring, not the true ellipse: 12·sin 15°·60·40 ≈ 7454
        // m², against π·60·40 ≈ 7540.
        return new(bundFeatures, highestCrest, Math.Round(sum), Math.Round(Polygon2D.Area(Ring), 1), crestAbove);
    }

    static TinModel? _terrain;

    public static IReadOnlyList<(double E, double N)> Bottom { get; } = Enumerable.Range(0, Vertices)
        .Select(k => 2 * Math.PI * k / Vertices)
        .Select(t => (E: Math.Round(Center.E + SemiE * Math.Cos(t), 3), N: Math.Round(Center.N + SemiN * Math.Sin(t), 3))).ToList();

    public static readonly LessonDef Lesson = new(
        Key: Key, Group: "Thiết kế mỏ", Number: 4,
        Title: "Tầng tự động từ đáy moong", Minutes: 20,
        Summary: "Đáy moong kế hoạch (polyline kín cao độ −160) đã vẽ sẵn ở đáy moong demo. Tầng tự động dựng các tầng cao "
            + "15 m, góc sườn 60°, mặt tầng rộng 10 m từ đáy đi lên, dừng ở tầng có mép đã nhô khỏi địa hình; ghép với địa "
            + "hình thành bề mặt thiết kế, vẽ biên khai thác. Thêm gờ chắn và rãnh cơ trên mặt tầng, rồi lập bảng khối lượng "
            + "đào thiết kế — cuối bài so với đáp số của bộ số liệu.",
        Given: new[] { $"Đáy moong kế hoạch: polyline kín cao độ −160, {Vertices} đỉnh (rộng 120 m × 80 m), ở đáy moong "
                         + $"quanh E 432 605, N 2 315 495 — layer {BottomLayer}",
                           "Thông số tầng: H 15 m, góc sườn 60°, mặt tầng 10 m; "
                           + "gờ chắn rộng 2 m cao 1 m, rãnh cơ rộng 1 m sâu 0,5 m (hệ số mái 1)" },
        Steps: new LessonStep[]
        {
            new(Key: "bemat", Title: $"Tạo bề mặt hiện trạng \"{TerrainName}\"", Command: "ZALDELIA_LT_TAO",
                Instruction: "Tầng tự động cần bề mặt địa hình để biết dừng ở tầng nào và để ghép bề mặt thiết kế: dựng bề mặt từ điểm đo và đường mép / chân tầng kỳ 1.",
                DialogHint: $"Tên bề mặt: {TerrainName}. Bảng layer — cột ĐIỂM: chỉ tick DEMO-KY1-DIEM; cột ĐƯỜNG GÃY: chỉ tick DEMO-KY1-MEP (không tick {BottomLayer} — đáy moong là thiết kế, không phải địa hình đo). BỎ TICK \"Vẽ tam giác (mặt 3D tô màu)\" ở cuối hộp — mặt tam giác che kín bản đồ, các bước sau bấm chọn đường sẽ trúng mặt tam giác (cần xem thì Xem 3D). Mục \"Thông số — khoảng cao đều…\": Khoảng cao đều (m) = 5 → Lưu và dựng bề mặt.",
                RefTopic: "lt.bemat", 1, Cite: "Địa hình đầu kỳ là nền để ghép bề mặt thiết kế và tính khối lượng"),
            new(Key: "tang", Title: "Tầng tự động từ đáy moong kế hoạch", Command: "ZALDELIA_LT_TANG",
                Instruction: $"Chọn polyline kín đáy moong kế hoạch ở đáy moong (layer {BottomLayer}, chữ \"Đáy moong KH −160\"). Các tầng lùi ra ngoài, cao dần; "
                           + $"có chọn bề mặt địa hình thì ZALDELIA dừng ở tầng có mép đã vượt địa hình, ghép thành bề mặt thiết kế và vẽ biên khai thác.",
                DialogHint: $"THÔNG SỐ TẦNG — Cao độ đáy: −160 (tự điền theo cao độ polyline); Chiều cao tầng H: 15; Góc dốc sườn tầng α: 60; Bề rộng mặt tầng: 10; Số tầng tối đa: 10; Hướng vẽ: Lên. ĐỊA HÌNH VÀ KẾT QUẢ — Dừng khi mép tầng vượt bề mặt: chọn {TerrainName} (để trống thì không có bề mặt ghép, biên khai thác); Kỳ: {Period}; tick Vẽ ký hiệu taluy và Tạo bề mặt thiết kế → Vẽ tầng.",
                RefTopic: "lt.thietke", 1,
                Cite: $"H, α, bề rộng mặt tầng theo thiết kế / hộ chiếu được duyệt — ZALDELIA không tự đặt"),
            new(Key: "gochan", Title: "Thêm gờ chắn và rãnh cơ trên mặt tầng",
                Command: "ZALDELIA_LT_TANG",
                Instruction: $"Chạy lại Tầng tự động, chọn đúng đường đáy cũ (thay thiết kế cũ, không vẽ chồng): mỗi mặt tầng có gờ chắn phía mép tầng (giáp moong) và rãnh thoát nước phía chân tầng trên.",
                DialogHint: $"Giữ các ô như bước trước → \"Nhóm tầng, gờ chắn, rãnh cơ, giật cơ...\": GỜ CHẮN — Vị trí: Trái — phía mép tầng (giáp moong), rộng đáy gờ 2, cao gờ 1, hệ số mái 1; RÃNH CƠ — Vị trí: Phải — phía chân tầng trên, rộng miệng rãnh 1, sâu rãnh 0,5, hệ số mái 1; giật cơ 0 → OK → Vẽ tầng. Gờ ở layer {DesignBund}, rãnh ở {DesignDitch}.",
                RefTopic: "lt.thietke", 0, Cite: ""),
            new(Key: "khoiluong", Title: "Bảng khối lượng đào thiết kế", Command: "ZALDELIA_LT_KHOILUONG",
                Instruction: "Lập bảng khối lượng giữa địa hình và bề mặt thiết kế tầng, chèn vào bản vẽ.",
                DialogHint: $"Trước (hiện trạng) = {TerrainName}, Sau (KH / thiết kế) = Thiết kế tầng {Period} (Tầng tự động đã chọn sẵn). Phạm vi: không cần ranh giới (Bỏ) → Tính khối lượng → Chèn bảng vào bản vẽ → bấm chỗ trống bên phải tờ bản đồ.",
                RefTopic: "lt.khoiluong", 2, Cite: "TCVN 10673:2015 mục 5.2.4"),
        });
    // Vòng đỉnh đáy
    static IReadOnlyList<(double E, double N)> Ring { get; } = Bottom.Select(q => (q.E, q.N)).ToList();

    /// <summary>
    /// This returns the right-hand unit normal of a→b. For example, heading east (1,0) gives
    /// (0,−1). Bottom runs counter-clockwise, so these normals point outward. Coincident points
    /// give m = 0.
    /// </summary>
    internal static (double E, double N) Unit((double E, double N) a, (double E, double N) b)
    {
        double dE = b.E - a.E, dN = b.N - a.N, m = Math.Sqrt(dE * dE + dN * dN);
        return (dN / m, -dE / m);
    }
    /// <summary>Tịnh tiến đa giác kín theo pháp tuyến miter tại đỉnh (không Clipper2).</summary>
    public static List<(double E, double N)> Offset(IReadOnlyList<(double E, double N)> poly, double dist)
    {
        // A zero distance returns a copy of the points unchanged.
        if (Math.Abs(dist) < 1e-9) return poly.ToList();
        var outer = new List<(double, double)>(poly.Count);
        for (int i = 0; i < poly.Count; i++)
        {
            var prev = poly[(i - 1 + poly.Count) % poly.Count]; var c = poly[i]; var next = poly[(i + 1) % poly.Count];
            var (nE1, nN1) = Unit(prev, c); var (nE2, nN2) = Unit(c, next);
            // Dividing by 1 + n1·n2 gives a miter. On a straight run n1 = n2 and the shift is
            // exactly dist. At the ring's 15° turns it is dist/cos 7.5° ≈ 1.0086·dist along the
            // bisector.
            double k = dist / (1 + nE1 * nE2 + nN1 * nN2);
            outer.Add((c.E + (nE1 + nE2) * k, c.N + (nN1 + nN2) * k));
        }
        return outer;
    }
}
