/*
 * Generates a deterministic simulated total-station traverse for lesson TD2, along with its answer
 * key. AllPoints merges the demo control marks with the true new points. Generate walks Route as a
 * closed loop, computes the true azimuth, zenith angle and slope distance from each station to its
 * two neighbours, and adds noise from a fixed-seed Rng. It writes GSI-16 blocks through Id, Ang
 * and Len and collects the same readings as GenShot records, plus each station's instrument
 * height. Every random draw comes from one Rng in a fixed order, so GsiText and Generate return
 * identical output on every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>
/// Sinh tệp GSI của máy toàn đạc cho bài Trắc địa kỳ 2. Dữ liệu là một đường chuyền khép kín
/// M1 → DC1 → DC2 → DC3 → M2, lấy toạ độ từ mốc của bộ số liệu demo và đáp số các điểm mới.
/// Tại mỗi trạm, máy ngắm trạm trước và trạm sau, đo hai lần, mỗi lần đủ hai mặt ống kính.
/// Sai số đo được mô phỏng bằng bộ sinh số có hạt cố định, nên tệp sinh ra luôn giống nhau.
/// </summary>
public static class SurveyLesson2Data
{
    /// <summary>Tệp mẫu = tên tệp demo + " So do DC.gsi" — cùng thư mục tệp demo.</summary>
    public const string GsiSuffix = " So do DC.gsi";

    /// <summary>Tên công trình của bộ số liệu.</summary>
    public const string ProjectName = "Đường chuyền DC";

    /// <summary>Mã cấp lưới mặt bằng của bộ số liệu.</summary>
    public const string PlanGrade = "kinhvi_lt";
    /// <summary>Mã cấp lưới độ cao của bộ số liệu.</summary>
    public const string HeightGrade = "lg_lothien";

    /// <summary>Chiều cao gương (m) ghi trong mọi bản ghi đo.</summary>
    public const double TargetHeight = 1.5;

    /// <summary>Hệ số khúc xạ dùng khi sinh góc thiên đỉnh.</summary>
    public const double RefractionK = 0.13;

    /// <summary>Hạt của bộ sinh số giả ngẫu nhiên.</summary>
    public const ulong Seed = 692026UL;

    /// <summary>Điểm đường chuyền mới cần xác định toạ độ.</summary>
    public static readonly string[] NewPoints = { "DC1", "DC2", "DC3" };

    /// <summary>Thứ tự trạm đo; trạm cuối nối về trạm đầu. Mỗi trạm ngắm trạm trước và trạm sau.</summary>
    public static readonly string[] Route = { "M1", "DC1", "DC2", "DC3", "M2" };

    /// <summary>
    /// One pointing. Set is 0 or 1, FaceTwo is true for the second face, Hz and V are in degrees,
    /// and SD (metres) is null on the M1–M2 leg.
    /// </summary>
    public sealed record GenShot(string Station, string Target, int Set, bool FaceTwo, double Hz, double V, double? SD);

    /// <summary>
    /// Tuples are ordered (E, N), the same order GroundZ expects.
    /// </summary>
    private static readonly (string Name, double E, double N)[] NewAt =
    {
        ("DC1", 432390, 2315110),
        ("DC2", 432675, 2315075),
        ("DC3", 432960, 2315120),
    };

    /// <summary>Mốc khống chế của moong demo, dùng làm mốc đã biết của bài.</summary>
    public static List<ControlPoint> KnownMarks(DemoData d) => d.Control.Select(c => new ControlPoint
    {
        Name = c.Name, N = c.North, E = c.East, H = c.Z,
        Kind = "Đường chuyền", Note = "Mốc khống chế moong demo",
    }).ToList();

    /// <summary>Đáp số các điểm mới; H = mặt đất tại điểm + 0.2, làm tròn mm.</summary>
    public static List<ControlPoint> Truth(DemoData d) => NewAt.Select(a => new ControlPoint
    {
        Name = a.Name, N = a.N, E = a.E,
        H = Math.Round(GroundZ(d, a.E, a.N) + 0.2, 3),
        Kind = "Đường chuyền", Note = "Đáp số bài TD2",
    }).ToList();

    /// <summary>Toàn bộ điểm cần tra toạ độ khi sinh GSI: mốc demo + các điểm mới (đáp số).</summary>
    public static Dictionary<string, ControlPoint> AllPoints(DemoData d)
    {
        // Lookups ignore case. Later entries overwrite earlier ones, so a Truth point with a
        // control mark's name would replace that mark.
        var m = new Dictionary<string, ControlPoint>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in KnownMarks(d).Concat(Truth(d))) m[c.Name] = c;
        return m;
    }

    /// <summary>Cao độ của điểm mẫu gần nhất (theo mặt bằng) trong bộ số liệu demo tại (đông, bắc).</summary>
    internal static double GroundZ(DemoData d, double e, double n)
    {
        // Nearest neighbour by squared plan distance; on a tie the first point wins. If Points1 is
        // empty the result is 0.
        double best = double.MaxValue, z = 0;
        foreach (var p in d.Points1)
        {
            double dist = (p.East - e) * (p.East - e) + (p.North - n) * (p.North - n);
            if (dist < best) { best = dist; z = p.Z; }
        }
        return z;
    }

    /// <summary>File GSI gửi cho sinh viên (nút Mẫu) — trùng bộ số liệu đối soát.</summary>
    public static string GsiText(DemoData d) => Generate(d).Gsi;

    /// <summary>Sinh tệp GSI, danh sách lần đo và chiều cao máy từng trạm. Mỗi trạm có một bản
    /// ghi chiều cao máy. Tiếp theo là hai lần đo; mỗi lần đo mặt trái rồi mặt phải, lần lượt
    /// ngắm trạm trước, trạm sau, trạm trước. Cạnh giữa M1 và M2 không đo cạnh nghiêng.</summary>
    public static (string Gsi, List<GenShot> Shots, Dictionary<string, double> Heights) Generate(DemoData d)
    {
        var demo = AllPoints(d);
        // A fresh Rng with the same seed on every call reproduces the same sequence. Adding,
        // removing or reordering any rng call shifts every later value and changes the whole GSI
        // file.
        var rng = new Rng(Seed);
        var sb = new StringBuilder();
        var shots = new List<GenShot>();
        var heights = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase) ;
        int blk = 0;
        // Bias is keyed by the unordered station pair, for example "DC1|M1". Both ends of a leg
        // therefore share one distance bias.
        var sideBias = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        double TargetBias(string a, string b)
        {
            var key = string.CompareOrdinal(a, b) < 0 ? a + "|" + b : b + "|" + a;
            if (!sideBias.TryGetValue(key, out var bias))
                sideBias[key] = bias = rng.Clamped(TargetHeight, 3.0) / 1000.0;
            return bias;
        }

        for (int idx = 0; idx < Route.Length; idx++)
        {
            // The wrap-around closes the loop: at M1 the back target is M2, and at M2 the forward
            // target is M1.
            string st = Route[idx], prev = idx == 0 ? Route[Route.Length - 1] : Route[idx - 1];
            string next = idx == Route.Length - 1 ? Route[0] : Route[idx + 1];
            var S = demo[st];
            // Instrument height falls in [1.40, 1.65) m, rounded to mm.
            double iH = Math.Round(1.40 + rng.Uniform() * 0.25, 3);
            heights[st] = iH;
            // d0 is a random circle orientation for the station. sep and sepV are per-station
            // angle offsets in degrees, within ±5" and ±6".
            double d0 = rng.Uniform() * 360.0;
            double sep = rng.Clamped(2.0, 5.0) * (1.0 / 3600.0);
            double sepV = rng.Clamped(3.0, 6.0) * (1.0 / 3600.0);

            sb.Append('*').Append(Id(++blk, st)).Append(' ').Append(Len(88,  iH)).Append(" \r\n");

            // Phương vị, góc thiên đỉnh và cạnh nghiêng tới hai trạm kề, kèm sai số mô phỏng.
            var dRef = new Dictionary<string, (double dY, double dZ, double? dS, double sEps, double sZeta)>(StringComparer.OrdinalIgnoreCase);
            foreach (var tgt in new[] { prev, next })
            {
                var T = demo[tgt];
                double dE = T.E - S.E, dN = T.N - S.N;
                double horiz = Math.Sqrt(dE * dE + dN * dN);
                var dY = Angle.Norm360(Angle.ToDeg(Math.Atan2(dE, dN)));
                // Height difference of target over instrument, minus a curvature and refraction
                // term (1-k)·D²/(2R) with R = 6371000 m. For a 300 m leg that is
                // 0.87·90000/12742000 ≈ 0.0061 m.
                double dh = (T.H.Value + TargetHeight) - (S.H.Value + iH)
                            - (1.0 - RefractionK) * horiz * horiz / (2.0 * 6371000.0);
                // atan2(horiz, dh) gives 90° for a level sight and less than 90° when the target
                // is higher.
                var dZ = Angle.ToDeg(Math.Atan2(horiz, dh));
                // Only the legs M1→M2 and M2→M1 match. For them the ternary below skips both
                // TargetBias and the rng draw, which keeps the later draw order fixed.
                bool stitch = st is "M1" or "M2" && tgt is "M1" or "M2";
                double sDY = rng.Clamped(15, 30) * (1.0 / 3600.0);
                double sZt = rng.Clamped(10, 20) * (1.0 / 3600.0);
                // The horizontal distance plus the shared leg bias and a ±2 mm per-direction error
                // is turned into a slope distance by dividing by sin of the perturbed zenith.
                double? dSd = stitch ? null : (horiz + TargetBias(st, tgt) + rng.Clamped(1.2, 2) / 1000.0) / Math.Sin(Angle.ToRad(dZ + sZt));
                dRef[tgt] = (dY, dZ, dSd, sDY, sZt);
            }
            // Two sets are measured, and the second is shifted 90° on the circle. Each face points
            // back, forward, then back again, closing on the first target.
            for (int rep = 0; rep < 2; rep++)
            {
                double rep0 = rep * 90.0;
                var stages = new[] { prev, next, prev };
                foreach (bool face in new[] { false, true })
                {
                    foreach (var stage in stages)
                    {
                        var rf = dRef[stage];
                        // Circle reading equals true azimuth minus the orientation, plus the set
                        // shift, plus a per-direction error within ±30".
                        double hzC = rf.dY - d0 + rep0 + rf.sEps;
                        // Face two adds 180° and subtracts sep, while face one adds sep. Reading
                        // noise within ±1.6" is added after Norm360, so the value can pass 360°;
                        // Ang normalises it again.
                        double hz = Angle.Norm360(face ? hzC + 180.0 - sep : hzC + sep) + rng.Clamped(0.8, 1.6) * (1.0 / 3600.0);
                        // Face two reads 360° minus the zenith. sepV has the same sign on both
                        // faces.
                        double v = (face ? 360.0 - (rf.dZ + rf.sZeta) : rf.dZ + rf.sZeta) + sepV + rng.Clamped(0.8, 1.6) * (1.0 / 3600.0);
                        // Each reading gets its own slope noise within ±0.5 mm on top of the
                        // direction's distance.
                        double? slope = rf.dS.HasValue ? rf.dS.Value + rng.Clamped(0.3, 0.5) / 1000.0 : (double?)null;
                        shots.Add(new GenShot(st, stage, rep, face, hz, v, slope));
                        sb.Append('*').Append(Id(++blk, stage)).Append(' ').Append(Ang(21, hz)).Append(' ').Append(Ang(22, v)).Append(' ');
                        if (slope.HasValue) sb.Append(Len(31, slope.Value)).Append(' ');
                        sb.Append(Len(87, TargetHeight)).Append(" \r\n");
                    }
                }
            }
        }
        // The text, the shots and the heights all come from the same draws, so they always agree.
        return (sb.ToString(), shots, heights);
    }

    // Từ GSI-16: 11 = số khối + tên điểm, 21/22 = góc bằng/góc đứng (độ-phút-giây, 0.1"),
    // 31 = cạnh nghiêng, 87 = cao gương, 88 = cao máy (đơn vị 0.1 mm).
    private static string Id(int block, string name) => "11" + block.ToString("0000", System.Globalization.CultureInfo.InvariantCulture) + "+" + name.PadLeft(16, '0');
    private static string Ang(int wi, double deg)
    {
        // Rounds to tenths of an arc second (36000 per degree). Rounding can give exactly 360°
        // (12960000), which is wrapped to 0.
        long v = (long)Math.Round(Angle.Norm360(deg) * 36000.0);
        if (v >= 12960000) v -= 12960000;
        // Packs the angle as DDDMMSSs. For example, 123.5° gives v = 4446000, dd = 123, mm = 30,
        // ss = 0 and val = 12330000, written as "21.324+0000000012330000".
        long dd = v / 36000, r = v % 36000, mm = r / 600, ss = r % 600;
        long val = dd * 100000 + mm * 1000 + ss;
        return wi.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + ".324+" + val.ToString("D16", System.Globalization.CultureInfo.InvariantCulture);
    }
    private static string Len(int wi, double m)
    {
        // Rounds to 0.1 mm with an explicit sign. For example, 1.5 m gives
        // "87..06+0000000000015000".
        long v = (long)Math.Round(m * 10000.0);
        return wi.ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "..06" + (v < 0 ? "-" : "+") + Math.Abs(v).ToString("D16", System.Globalization.CultureInfo.InvariantCulture);
    }

    // Bộ sinh số giả ngẫu nhiên SplitMix64 có hạt cố định, giữ bộ số liệu GSI ổn định.
    private sealed class Rng
    {
        private ulong _s;
        public Rng(ulong seed) => _s = seed;
        private ulong Next()
        {
            // Each call advances the state by a fixed increment and mixes it, so the output
            // depends only on the seed and on how many calls came before.
            _s += 0x9E3779B97F4A7C15UL;
            var z = (_s ^ (_s >> 30)) * 0xBF58476D1CE4E5B9UL;
            var q = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return q ^ (q >> 31);
        }
        /// <summary>
        /// Keeps the top 53 bits and scales them by 2^-53, giving a double in [0, 1).
        /// </summary>
        public double Uniform() => (Next() >> 11) * (1.0 / (1UL << 53));
        public double Clamped(double sigma, double limit)
        {
            // u1 is held away from 0 so that Log never returns negative infinity.
            double u1 = Math.Max(Uniform(), 1e-12), u2 = Uniform();
            // A Box–Muller normal draw scaled by sigma, then clipped to ±limit.
            double z = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2) * sigma;
            return Math.Max(-limit, Math.Min(limit, z));
        }
    }
}
