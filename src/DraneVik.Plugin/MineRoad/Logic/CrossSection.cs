/*
 * Computes a road cross-section at one station by building each side outward from the centreline
 * and then measuring it against the ground profile. Compute calls Side once per direction (-1
 * left, +1 right). Side lays out the lane, the shoulder, an optional fill berm or cut ditch, and
 * then alternating slope and bench pieces. It stops where Intersect or Crossed find ground, or
 * where the terrain strip ends. Compute joins both sides into one ring through the centre point
 * and passes it to SectionMath for cut and fill areas. StateAt supplies the CurveState that
 * LaneSlope, Side and EdgeOffsets use for superelevation and widening.
 */
namespace DraneVik.Plugin.Features.MineRoad.Logic;

using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Điểm trên mặt cắt ngang: O = khoảng cách từ tim (trái âm, phải dương), Z = cao độ.</summary>
public readonly record struct OZ(double O, double Z);

/// <summary>
/// Filled only by Side. Points run from the lane edge outward, with signed offsets, so left-side
/// offsets are negative.
/// </summary>
public sealed class CrossSide
{
    public List<OZ> Points { get; } = [];          // đường thiết kế: mặt đường → vai → (bình đài / rãnh) → taluy tới điểm chạm đất
    public bool Closed { get; set; } = true;       // taluy chạm được đất tự nhiên
    public SideKind Kind { get; set; }             // nền đào / đắp / không có taluy
    public double LaneEdge { get; set; }            // mép mặt đường (tim = 0)
    public double ShoulderEdge { get; set; }        // mép vai
    public double? DitchIn { get; set; }            // mép rãnh phía đường (null nếu không có rãnh)
    public double? DitchOut { get; set; }           // mép rãnh phía taluy
    public double Catch { get; set; }               // điểm chạm đất tự nhiên (taluy dừng)
    public double SlopeStart { get; set; }          // nơi taluy chính bắt đầu (sau vai, bình đài hoặc rãnh)
    public double Height { get; set; }              // độ cao taluy đo từ mặt vai
    public double DitchArea { get; set; }           // diện tích rãnh (đào) — loại trừ khỏi diện tích đào
    public List<OZ> Berm { get; } = [];             // bình đài giữ chân taluy đắp
    public double BermArea { get; set; }            // diện tích bình đài (đắp)
    public double LaneSlope { get; set; }           // độ dốc ngang mặt đường (âm = dốc ra ngoài)
}

/// <summary>
/// StateAt produces this state. Fraction is clamped to at most 1, Turn is +1 when the curve's Left
/// flag is set and -1 otherwise (0 for the default state), and Super is a percent. Side scales
/// Widening by Fraction.
/// </summary>
public readonly record struct CurveState(double Fraction, int Turn, double Super, double Widening);

public sealed class CrossResult
{
    public double Station { get; init; }
    public double DesignZ { get; init; }
    public double? GroundZ { get; init; }
    public List<OZ> Design { get; } = [];           // trái (xa→gần) + tim + phải
    public Profile Ground { get; init; } = new();
    public CrossSide Left { get; init; } = new();
    public CrossSide Right { get; init; } = new();
    public double Cut { get; set; }                 // đào sau khi trừ rãnh
    public double Fill { get; set; }                // đắp
    public double Ditch { get; init; }              // diện tích rãnh
    public double Berm { get; init; }               // diện tích bình đài (đắp)
    public CurveState Curve { get; init; }          // trạng thái cong
    public double Strip { get; set; }               // bóc hữu cơ / lót đáy (gán ở lưới ngang)
    public double CutRaw { get; set; }              // đào trước khi bóc đất hữu cơ
    public double FillRaw { get; set; }             // đắp trước khi bù
    public List<List<SZ>> CutPolygons { get; init; } = [];  // các mảng đào
    public List<List<SZ>> FillPolygons { get; init; } = [];
    public List<string> Notes { get; } = [];        // cảnh báo hiển thị trên mặt cắt
    public double[] Layers { get; set; } = [];      // mặt đất theo lớp (gán ở lưới ngang)
    public List<List<OZ>> LayerPolygons { get; } = [];  // đào theo lớp
    public List<List<OZ>> StripLines { get; } = [];     // lớp bóc đất hữu cơ / lót đáy
}

public static class CrossSection
{
    /// <summary>
    /// Caps the loop in Side. Even iterations are slope pieces and odd ones are benches, so at most
    /// 30 of each are tried before the side is left open.
    /// </summary>
    const int MaxPieces = 60;

    /// <summary>Dựng mặt cắt hai phía tại một lý trình và tính diện tích đào/đắp so với mặt đất.</summary>
    public static CrossResult Compute(double station, double designZ, Profile ground, CrossTemplate t,
        CurveState curve, double tireDiameter)
    {
        // Both sides are built independently from the same design level, so each side's Points
        // start at its own lane edge.
        var left = Side(-1, designZ, ground, t, curve, tireDiameter);
        var right = Side(1, designZ, ground, t, curve, tireDiameter);

        double? ze = ground.TryZ(0, out var z) ? z : (double?)null;

        // ring: trái xa→gần, tim, phải
        var ring = new List<OZ>();
        // The left points are reversed so that the ring runs strictly from the far left to the far
        // right, passing through (0, designZ).
        for (int i = left.Points.Count - 1; i >= 0; i--) ring.Add(left.Points[i]);
        ring.Add(new OZ(0, designZ));
        ring.AddRange(right.Points);

        // Length spans the whole ring from its first offset to its last, because the ring is
        // stored as a single part.
        var section = new Profile { Length = ring[^1].O - ring[0].O };
        section.Parts.Add([.. ring.Select(p => new SZ(p.O, p.Z))]);
        var cf = SectionMath.Compute(ground, section);

        // diện tích rãnh trừ ra không vượt quá diện tích đào
        double ditch = Math.Min(cf.CutArea, left.DitchArea + right.DitchArea);
        var r = new CrossResult
        {
            Station = station,
            DesignZ = designZ,
            GroundZ = ze,
            Ground = ground,
            Left = left,
            Right = right,
            Cut = Math.Max(0, cf.CutArea - ditch),
            Fill = cf.FillArea,
            Ditch = ditch,
            Berm = left.BermArea + right.BermArea,
            Curve = curve,
            CutPolygons = cf.CutPolygons,
            FillPolygons = cf.FillPolygons,
        };
        r.Design.AddRange(ring);
        if (!left.Closed) r.Notes.Add("bên trái taluy không chạm đất trong dải địa hình đã lấy");
        if (!right.Closed) r.Notes.Add("bên phải taluy không chạm đất trong dải địa hình đã lấy");
        if (ze == null) r.Notes.Add("không có cao độ tự nhiên tại tim");
        return r;
    }

    /// <summary>Độ dốc ngang một phía (âm = dốc ra ngoài). Ngoài đường cong có siêu cao: mái
    /// hai chiều. Trong đoạn siêu cao: phía lòng cong giữ dốc ra ngoài, lớn dần tới siêu cao;
    /// phía lưng cong quay dần từ dốc ra ngoài sang dốc vào trong.</summary>
    public static double LaneSlope(int dir, double crossSlopePercent, CurveState c)
    {
        // Example with cross 2% and Super 6% (m = 0.06) at Fraction 0.5: the inside side gets
        // -max(0.02, 0.03) = -0.03, and the outside gets -0.02 + 0.5·0.08 = +0.02. At Fraction
        // 0.25 the outside is flat (0), and at Fraction 1 it is +0.06.
        double cross = crossSlopePercent / 100.0;
        if (c.Turn == 0 || c.Fraction <= 0 || c.Super <= 0)
            return -cross;

        // m is never below the normal crown, so on the inside the crossfall can only steepen as
        // the curve is entered.
        double m = Math.Max(c.Super / 100.0, cross);
        // Turn > 0 makes the left side (dir < 0) the inner side; this matches StateAt, which sets
        // Turn = 1 for a left curve.
        bool inside = c.Turn > 0 ? dir < 0 : dir > 0;    // phía lòng cong
        return inside
            ? -Math.Max(cross, c.Fraction * m)
            : -cross + c.Fraction * (m + cross);
    }

    static CrossSide Side(int dir, double zc, Profile ground, CrossTemplate t, CurveState c, double tire)
    {
        var side = new CrossSide();
        bool inside = c.Turn != 0 && (c.Turn > 0 ? dir < 0 : dir > 0);
        // Fraction is clamped here so that widening ramps from 0 to full over the transition. This
        // lane rule must stay identical to the one in EdgeOffsets.
        double widening = c.Widening * Math.Max(0, Math.Min(1, c.Fraction));

        // When Widen casts to 0, the widening is split evenly between the two sides. Otherwise the
        // inner side takes all of it and the outer side takes none.
        double lane = t.Lane + (c.Turn == 0 ? 0 : (int)t.Widen == 0 ? widening / 2
            : inside ? widening : 0);
        double slope = LaneSlope(dir, t.CrossSlope, c);
        side.LaneSlope = slope;
        // The slope is applied over the full widened lane width, so z drops by |slope|·lane when
        // the slope is negative.
        double x = dir * lane, z = zc + slope * lane;          // mép mặt đường (tim = 0)
        side.LaneEdge = x;
        side.Points.Add(new OZ(x, z));

        double shSlope = -t.ShoulderSlope / 100.0;             // vai dốc xuống
        // phía lòng cong: vai dốc ít nhất bằng mặt đường — tránh vai bẻ gãy
        if (inside && slope < shSlope) shSlope = slope;
        // With a zero shoulder no point is added, and ShoulderEdge equals the lane edge.
        if (t.Shoulder > 0)
        {
            x += dir * t.Shoulder;
            z += shSlope * t.Shoulder;
            side.Points.Add(new OZ(x, z));
        }
        side.ShoulderEdge = x;
        double zs = z;                                         // mặt vai

        // Without ground under the shoulder edge, no side slope can be decided. The side keeps
        // only its lane and shoulder points and is reported as not closed.
        if (!ground.TryZ(x, out var zg))
        {
            side.Kind = SideKind.None;
            side.Closed = false;
            side.Catch = side.SlopeStart = x;
            return side;
        }

        bool cutSide = zg > zs;
        side.Kind = cutSide ? SideKind.Cut : SideKind.Fill;

        // bình đài giữ chân taluy đắp: hình thang cao hb, mái ka, mặt trên rộng top,
        // đặt ngay sau mép vai khi chiều cao đắp đủ lớn
        if (!cutSide && (dir < 0 ? t.BermLeft : t.BermRight) && zs - zg >= t.BermMinFill - 1e-9)
        {
            // Example: hb = 1, ka = 1.5, top = 0.5 gives b = 3.5 and BermArea = 1·(0.5 + 3.5)/2 =
            // 2. The design line then continues flat at shoulder level under the berm, so the fill
            // slope starts 3.5 further out.
            double hb = t.BermHeight > 0 ? t.BermHeight : RoadStandard.BermHeight(tire).Value;
            double ka = Math.Max(0.01, t.BermSlope);
            double top = Math.Max(0, t.BermTop);
            double b = top + 2 * hb * ka;                      // bề rộng đáy bình đài
            side.Berm.Add(new OZ(x, zs));
            side.Berm.Add(new OZ(x + dir * hb * ka, zs + hb));
            side.Berm.Add(new OZ(x + dir * (hb * ka + top), zs + hb));
            side.Berm.Add(new OZ(x + dir * b, zs));
            side.BermArea = hb * (top + b) / 2;
            x += dir * b;
            side.Points.Add(new OZ(x, zs));
        }

        // rãnh ở nền đào: sâu d dưới mặt vai, mái trong hIn, mái ngoài hOut, đáy rộng bq
        if (cutSide && t.Ditch && t.DitchDepth > 0)
        {
            // Example: d = 0.5, both side slopes 1, bottom 0.4 gives a ditch 1.4 wide with area
            // 0.2 + 0.25·2/2 = 0.45. The ditch ends back at shoulder level, so Height is still
            // measured from zs.
            double d = t.DitchDepth;
            double hIn = Math.Max(0.01, t.DitchInner), hOut = Math.Max(0.01, t.DitchOuter);
            double bq = Math.Max(0, t.DitchBottom);
            side.DitchIn = x;
            x += dir * d * hIn;
            side.Points.Add(new OZ(x, zs - d));
            if (bq > 0) { x += dir * bq; side.Points.Add(new OZ(x, zs - d)); }
            x += dir * d * hOut;
            side.Points.Add(new OZ(x, zs));                    // chân taluy phía đỉnh đào, cao bằng mặt vai
            side.DitchOut = x;
            side.DitchArea = d * bq + d * d * (hIn + hOut) / 2;
        }

        side.SlopeStart = x;
        // mái taluy và bậc cơ theo nền đào / đắp
        double anSlope = Math.Max(0.01, cutSide ? t.Cut : t.Fill);
        double bench = cutSide ? t.CutBenchEvery : t.FillBenchEvery;   // 0 = vuốt mái không bậc
        double benchW = cutSide ? t.CutBenchWidth : t.FillBenchWidth;
        double benchT = cutSide ? t.CutBenchSlope / 100.0 : 0;         // dốc ngang bậc cơ (chỉ nền đào)
        int rip = cutSide ? 1 : -1;                            // đào đi lên, đắp đi xuống
        // reach is the farthest ground offset on this side. A slope point beyond it cannot be
        // tested against terrain.
        var stations = ground.Parts.SelectMany(p => p).Select(p => p.S).ToList();
        double reach = stations.Count == 0 ? 0
            : dir < 0 ? Math.Max(0, -stations.Min())
            : Math.Max(0, stations.Max());

        var cur = new OZ(x, zs);
        // If ground already lies at or beyond the slope line at its toe, the catch point is the
        // toe itself and no slope is drawn.
        if (Crossed(ground, cur, cutSide))                     // đất đã vượt taluy ngay từ chân
        {
            Finish(side, cur, zs);
            return side;
        }

        // On even iterations i a slope piece is built, and on odd iterations a bench. Without
        // benching the odd iterations are skipped, and a single 1000-high slope piece is normally
        // long enough to reach ground or the strip edge.
        for (int i = 0; i < MaxPieces; i++)
        {
            OZ p1;
            if (i % 2 == 0)
            {
                // đoạn mái taluy: cao một bậc (hoặc 1000 khi không có bậc)
                double ks = bench > 0 ? bench : 1000;
                p1 = new OZ(cur.O + dir * ks * anSlope, cur.Z + rip * ks);
            }
            else
            {
                // bậc cơ: rộng benchW, dốc benchT
                if (bench <= 0 || benchW <= 0) continue;       // không có bậc
                // Only cut benches take a cross slope (benchT). Fill benches are level because
                // benchT is 0 there.
                p1 = new OZ(cur.O + dir * benchW, cur.Z + benchW * benchT);
            }

            OZ? hit = Intersect(ground, cur, p1, cutSide);
            if (hit is { } h)
            {
                Finish(side, h, zs);
                return side;
            }
            // When the segment overshoots the strip, f is the share of the segment up to offset
            // dir·reach. For example, cur.O = 10, p1.O = 20 and reach 15 give f = 0.5, and the
            // edge is the segment's midpoint.
            if (Math.Abs(p1.O) > reach + 1e-6)
            {
                // taluy vượt ra ngoài dải địa hình đã lấy → dừng tại mép dải
                double f = (dir * reach - cur.O) / (p1.O - cur.O);
                var edge = new OZ(cur.O + f * (p1.O - cur.O), cur.Z + f * (p1.Z - cur.Z));
                side.Points.Add(edge);
                side.Catch = edge.O;
                side.Height = Math.Abs(edge.Z - zs);
                side.Closed = false;
                return side;
            }
            // No ground was hit, so the piece is kept whole and the next piece starts from its
            // end.
            side.Points.Add(p1);
            cur = p1;
        }

        // When all pieces are used up without a hit, Height is left unchanged.
        side.Closed = false;
        side.Catch = cur.O;
        return side;
    }

    // gán điểm chạm đất + chiều cao taluy
    static void Finish(CrossSide s, OZ hit, double ze)
    {
        // The hit is skipped when it lies at the same offset as the last point, as when Crossed
        // fires at the slope start, so no zero-length segment is added.
        if (s.Points.Count == 0 || Math.Abs(s.Points[^1].O - hit.O) > 1e-6) s.Points.Add(hit);
        s.Catch = hit.O;
        // ze is the shoulder surface level passed by Side, so Height is measured from the shoulder
        // and not from the ditch bottom or the berm top.
        s.Height = Math.Abs(hit.Z - ze);
    }

    static bool Crossed(Profile g, OZ p, bool cut) =>
        g.TryZ(p.O, out var gz) && (cut ? gz <= p.Z + 1e-9 : gz >= p.Z - 1e-9);

    // Giao đoạn taluy với mặt đất: điểm đầu tiên mà d(x) = (đất − taluy) theo chiều đào/đắp
    // chuyển từ dương sang ≤ 0, nội suy tuyến tính giữa hai mắt.
    static OZ? Intersect(Profile g, OZ a, OZ b, bool cut)
    {
        double lo = Math.Min(a.O, b.O), hi = Math.Max(a.O, b.O);
        // Testing at every ground break inside the segment, plus both ends, catches each place
        // where the ground changes grade.
        var xs = g.Breaks.Where(x => x > lo + 1e-9 && x < hi - 1e-9)
            .Concat([a.O, b.O]).Distinct().ToList();
        xs.Sort();
        // The points are ordered in walking direction, so the first sign change found is the one
        // nearest the slope start.
        if (b.O < a.O) xs.Reverse();

        double? prev = null, prevX = null;
        foreach (double x in xs)
        {
            // A gap in the ground resets the comparison, so no intersection is interpolated across
            // missing terrain.
            if (!g.TryZ(x, out var gz)) { prev = null; continue; }
            double zp = a.Z + (b.Z - a.Z) * (x - a.O) / (b.O - a.O);
            double d = cut ? gz - zp : zp - gz;                // >0 = chưa chạm đất
            if (prev is { } pd && prevX is { } px && pd > 0 && d <= 0)
            {
                // Example: pd = 0.4 and d = -0.6 give f = 0.4, so the hit lies 40% of the way from
                // the previous break to this one. Its Z is then taken on the slope line.
                double f = pd / (pd - d);                      // nội suy tuyến tính giữa hai mắt
                double x0 = px + f * (x - px);
                return new OZ(x0, a.Z + (b.Z - a.Z) * (x0 - a.O) / (b.O - a.O));
            }
            prev = d;
            prevX = x;
        }
        return null;
    }

    /// <summary>Khoảng cách từ tim tới mép mặt đường và mép vai ở mỗi phía (trái L1/L2, phải J1/J2),
    /// có tính mở rộng trên đường cong.</summary>
    public static (double L1, double L2, double J1, double J2) EdgeOffsets(CrossTemplate t, CurveState c)
    {
        double w = c.Widening * Math.Max(0, Math.Min(1, c.Fraction));
        double Lane(int dir)
        {
            bool inside = c.Turn != 0 && (c.Turn > 0 ? dir < 0 : dir > 0);
            return t.Lane + (c.Turn == 0 ? 0 : (int)t.Widen == 0 ? w / 2
                : inside ? w : 0);
        }

        double l1 = Lane(-1), j1 = Lane(1);
        // The values are unsigned distances, unlike Side's signed LaneEdge. The shoulder is added
        // unconditionally, which matches Side because a zero shoulder adds nothing there either.
        return (l1, l1 + t.Shoulder, j1, j1 + t.Shoulder);
    }

    /// <summary>Trạng thái cong tại lý trình s: tỉ lệ chuyển tiếp (0…1), chiều cong, siêu cao và
    /// mở rộng. Khi nhiều đường cong cùng tác động, lấy đường cong có tỉ lệ lớn nhất.</summary>
    public static CurveState StateAt(double s, Alignment al,
        IReadOnlyList<(double Super, double Runoff, double Widening)> curves)
    {
        var best = new CurveState();
        for (int i = 0; i < al.Curves.Count && i < curves.Count; i++)
        {
            var c = al.Curves[i];
            var (sup, run, wid) = curves[i];
            // Curves with neither superelevation nor widening never affect the state. Only indexes
            // present in both lists are read.
            if (sup <= 0 && wid <= 0) continue;
            // Example without a spiral: TD = 100, TC = 200 and runoff 40 give a range of 80 to
            // 220. At s = 90 the Fraction is 10/40 = 0.25, and at s = 150 it is capped at 1.
            double spi = Math.Max(c.HasSpiral ? c.Spiral : run, 1e-6);            // chiều dài đoạn chuyển tiếp

            // có đường cong chuyển tiếp: chuyển tiếp trong đoạn đó; không có: ±spi/2 quanh hai đầu cong
            double fStart = c.HasSpiral ? c.StationTd : c.StationTd - spi / 2;
            double fEnd = c.HasSpiral ? c.StationTc : c.StationTc + spi / 2;
            if (s <= fStart || s >= fEnd) continue;              // ngoài phạm vi đường cong
            double frC = Math.Min(1, Math.Min((s - fStart) / spi, (fEnd - s) / spi));
            // The comparison is strict, so on a tie the earlier curve is kept. Stations outside
            // every curve return the default state, where Turn 0 means a normal crown.
            if (frC <= best.Fraction) continue;
            best = new CurveState(frC, c.Left ? 1 : -1, sup, wid);
        }
        return best;
    }
}
