/*
 * Solves the plan coordinates, heights and direction-set orientations of new points as one
 * weighted least-squares system, then reports precision and blunder statistics. Run calls the
 * separate plan and levelling adjustments only to get starting values and already-reduced
 * distances and azimuths. It turns every active measurement into an Ob record and numbers the
 * unknowns. Gauss–Newton passes then rebuild numeric Jacobian rows through JacRows, which perturbs
 * the shared State in place and reads it back through compute, ZCalc and robsSigma. After
 * convergence, the inverted normal matrix gives point ellipses, height errors, residual tests,
 * detectable biases and side accuracies, all in millimetres and arcseconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Bình sai 3D kết hợp cho lưới đường chuyền/đo vẽ: toạ độ mặt bằng (N, E) và độ cao của các điểm
/// mới được giải trong MỘT hệ bình sai chung. Cạnh nghiêng + góc thiên đỉnh (hiệu chỉnh độ cong trái đất
/// và khúc xạ) là trị đo 3D, cùng với góc, hướng, cạnh ngang, phương vị và chênh cao.
/// Toạ độ/độ cao gần đúng lấy từ kết quả bình sai độc lập (<see cref="PlanAdjust.Run"/>,
/// <see cref="LevelAdjust.Run"/>); nghiệm tìm bằng lặp Gauss–Newton với đạo hàm số.
/// </summary>
public static class Adjust3D
{
    /// <summary>
    /// Mean Earth radius in metres, used only in the curvature and refraction term of ZCalc.
    /// </summary>
    private const double R = 6_371_000.0;
    /// <summary>
    /// Arcseconds per radian; it turns a centring or height error in metres over a distance into
    /// arcseconds.
    /// </summary>
    private const double Rho = 206264.80624709636;

    /// <summary>
    /// Every dictionary key passes through here, so " a1" and "A1" are the same point; display
    /// spellings are kept separately in names.
    /// </summary>
    internal static string NormKey(string n) => n.Trim().ToUpperInvariant();

    /// <summary>
    /// These kinds have misclosures in arcseconds wrapped to ±180°; every other kind is a length in
    /// millimetres.
    /// </summary>
    internal static bool IsAngular(ObsKind kd) => kd is ObsKind.Angle or ObsKind.Azimuth
                                              or ObsKind.Direction or ObsKind.Zenith;

    /// <summary>
    /// One observation. P3 is empty except for angles, Group is the direction-set index (−1
    /// otherwise), and HI and HT are instrument and target heights. LenKm holds the line length for
    /// Height and the corrected slope distance for Zenith. Sigma is left 0 where robsSigma derives
    /// the precision itself.
    /// </summary>
    private sealed record Ob(ObsKind Kind, string P1, string P2, string P3, double Value, double Sigma,
                            string Label, int Group = -1, double HI = 0.0, double HT = 0.0, double LenKm = 0.0);

    /// <summary>
    /// Current estimate shared by all helpers; JacRows changes it briefly while differentiating,
    /// and Run changes it when applying corrections.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// The same dictionary instance as gPlan, so the starting values are overwritten in place.
        /// </summary>
        public required Dictionary<string, NE> Pos { get; init; }
        /// <summary>
        /// The same instance as gHeight; fixed heights are read but never changed, because they
        /// have no column.
        /// </summary>
        public required Dictionary<string, double> H { get; init; }
        /// <summary>
        /// Orientation of each direction set in degrees, indexed by Group.
        /// </summary>
        public required double[] Orient { get; init; }
    }

    /// <summary>
    /// Returns plan and height results taken from one common solution; throws ArgumentException
    /// when a point lacks a starting value, the normal matrix is singular or the iterations
    /// diverge.
    /// </summary>
    public static (PlanResult Plan, HeightResult Height) Run(AdjProject proj, CoordSystem? cs = null)
    {
        // Without a coordinate system, a default one is used for the line scale in scale().
        cs ??= new CoordSystem();
        var names = new Dictionary<string, string>();   // khoá (CHỮ HOA) → tên gốc để hiển thị
        // TryAdd ignores later duplicates, so the first spelling seen for a key is the one
        // displayed.
        void AddName(string n) => names.TryAdd(NormKey(n), n.Trim());

        // The reduced project only drives the two independent adjustments. Angles, directions,
        // slopes and height differences below are read from proj itself, with slopes kept as slope
        // distance plus zenith.
        var proj0 = proj.WithSlopesReduced();
        var plan = PlanAdjust.Run(proj0, cs);

        // Heights need a datum; without any point carrying H, no height unknown could be fixed.
        if (!proj0.Points.Any(x => x.H.HasValue))
            throw new ArgumentException("Bình sai 3D cần ít nhất 1 điểm gốc độ cao (điểm có H).");
        var height = LevelAdjust.Run(proj0);

        // ── Giá trị gần đúng: kết quả hai bài bình sai độc lập (mặt bằng + độ cao).
        var gPlan = plan.Points.ToDictionary(x => NormKey(x.Name), x => x.Pos);
        var gHeight = height.Points.ToDictionary(x => NormKey(x.Name), x => x.H);

        // Names come from both results, so every point used in an observation has a display name
        // for sorting and messages.
        foreach (var prf in plan.Points) AddName(prf.Name);
        foreach (var prh in height.Points) AddName(prh.Name);

        // The fixed sets come from the original project: points in fixNE get no N/E columns, and
        // points in fixH get no height column.
        var fixNE = proj.Points.Where(x => x.KnownPlan).Select(x => NormKey(x.Name)).ToHashSet();
        var fixH = proj.Points.Where(x => x.H.HasValue).Select(x => NormKey(x.Name)).ToHashSet();

        // ── Độ chính xác tiên nghiệm + trị đo.
        double sigma0 = proj.MBeta;
        // Zenith precision falls back to the angle precision. sigma0 is also the reference
        // standard deviation, since every weight is sigma0²/σ².
        double sigZ = proj.MZenith > 0 ? proj.MZenith : proj.MBeta;
        double k = proj.RefractionK;
        // Centring errors converted from mm to metres for robsSigma.
        double ci = proj.CenterInstrumentMm / 1000.0, ct = proj.CenterTargetMm / 1000.0;
        // Error of measuring instrument and target height, also in metres.
        double sh = proj.MHeightMm / 1000.0;

        var obs = new List<Ob>();
        // Angles enter with the a priori angle sigma; centring is added later in robsSigma.
        foreach (var a in proj.Angles.Where(a => !a.Off))
            obs.Add(new(ObsKind.Angle, NormKey(a.Back), NormKey(a.At), NormKey(a.Fore), proj.LeftAngle(a), sigma0,
                $"{a.Back.Trim()} – {a.At.Trim()} – {a.Fore.Trim()}"));

        // Without a direction precision, a direction counts as one of the two that difference into
        // an angle, hence MBeta/√2.
        double sigDir = proj.MDirection > 0 ? proj.MDirection : proj.MBeta / Math.Sqrt(2);
        int dirIdx = 0;
        // Each station-and-set pair becomes one group with its own orientation unknown; dirIdx
        // ends as the number of groups.
        foreach (var grp in proj.Directions.Where(d => !d.Off)
                 .GroupBy(d => (At: NormKey(d.At), Set: d.Set.Trim())))
        {
            foreach (var d in grp)
                obs.Add(new(ObsKind.Direction, grp.Key.At, NormKey(d.To), "", Angle.Norm360(d.Deg), sigDir,
                    $"{d.At.Trim()} → {d.To.Trim()} (nhóm {grp.Key.Set})", Group: dirIdx));
            dirIdx++;
        }

        // Only the first nDst entries of plan.ReducedDistances are taken, one per distance not
        // switched off, so horizontal distances enter already reduced as in the plan adjustment.
        int nDst = proj.Distances.Count(d => !d.Off);
        // Cạnh ngang đã quy chiếu lấy từ bài bình sai mặt bằng.
        foreach (var d in plan.ReducedDistances.Take(nDst))
            obs.Add(new(ObsKind.Distance, NormKey(d.From), NormKey(d.To), "", d.Dist, 0, $"{d.From.Trim()} – {d.To.Trim()}"));
        // Grid azimuths come from the plan adjustment and use the project azimuth sigma.
        foreach (var az in plan.GridAzimuths)
            obs.Add(new(ObsKind.Azimuth, NormKey(az.From), NormKey(az.To), "", az.Deg, proj.MAzimuth,
                $"{az.From.Trim()} → {az.To.Trim()}"));

        // Each slope measurement yields two observations with a shared label: the corrected slope
        // distance, and the zenith angle, which carries that distance in LenKm for its sigma.
        foreach (var s in proj.Slopes.Where(s => !s.Off))
        {
            double sdh = PlanAdjust.CorrectDistance(proj, s.SD);
            string lab = $"{s.From.Trim()} – {s.To.Trim()}";
            obs.Add(new(ObsKind.SlopeDistance, NormKey(s.From), NormKey(s.To), "", sdh, 0, lab, HI: s.HI, HT: s.HT));
            obs.Add(new(ObsKind.Zenith, NormKey(s.From), NormKey(s.To), "", s.Zenith, sigZ, lab, HI: s.HI, HT: s.HT, LenKm: sdh));
        }
        foreach (var h in proj.Heights.Where(h => !h.Off))   // Δh trong bình sai 3D cùng hệ gốc độ cao
            obs.Add(new(ObsKind.Height, NormKey(h.From), NormKey(h.To), "", h.Dh,
                0, $"{h.From.Trim()} → {h.To.Trim()}", LenKm: h.Length));

        // Điểm trong trị đo mặt bằng phải có toạ độ gần đúng; điểm trong trị đo độ cao phải có
        // độ cao gần đúng — kiểm tra sớm trước khi lập ma trận.
        foreach (var o in obs)
            foreach (var n in new[] { o.P1, o.P2, o.P3 }.Where(n => n.Length > 0))
            {
                // Every kind except Height needs plan coordinates, and Height, Zenith and
                // SlopeDistance also need heights, so slope pairs must pass both checks.
                bool plane = o.Kind is not ObsKind.Height;
                bool hgt = o.Kind is ObsKind.Height or ObsKind.Zenith or ObsKind.SlopeDistance;
                if (plane && !gPlan.ContainsKey(n))
                    throw new ArgumentException($"Điểm {names.GetValueOrDefault(n, n)} chưa có toạ độ gần đúng.");
                if (hgt && !gHeight.ContainsKey(n))
                    throw new ArgumentException($"Điểm {names.GetValueOrDefault(n, n)} không nối được tới điểm gốc độ cao.");
            }

        // ── Ánh xạ ẩn số (toạ độ mặt bằng (N, E) + độ cao + định hướng từng nhóm hướng).
        var planNames = obs.Where(o => o.Kind != ObsKind.Height)
                           .SelectMany(o => new[] { o.P1, o.P2, o.P3 }).Where(n => n.Length > 0).Distinct().ToList();
        // Only P1 and P2 are collected, because no height-bearing kind uses P3.
        var heightNames = obs.Where(o => o.Kind is ObsKind.Height or ObsKind.Zenith
                                              or ObsKind.SlopeDistance)
                             .SelectMany(o => new[] { o.P1, o.P2 }).Distinct().ToList();
        var iN = new Dictionary<string, int>();
        var iH = new Dictionary<string, int>();
        int nu = 0;
        // New plan points take two adjacent columns, N then E, in natural name order; new heights
        // follow, then one orientation column per set. Example: 3 new plan points, 2 new heights
        // and 2 sets give N/E columns 0–5, heights 6 and 7, oStart 8 and nu 10.
        foreach (var n in planNames.Where(n => !fixNE.Contains(n)).OrderBy(n => names[n], NaturalComparer.Instance))
        { iN[n] = nu; nu += 2; }
        foreach (var n in heightNames.Where(n => !fixH.Contains(n)).OrderBy(n => names[n], NaturalComparer.Instance))
            iH[n] = nu++;
        int oStart = nu;
        nu += dirIdx;

        // gPlan and gHeight are handed over without copying, so later updates change them too.
        var state = new State { Pos = gPlan, H = gHeight, Orient = new double[dirIdx] };
        // Định hướng ước lượng: trung bình vectơ (tránh vòng 0/360°) của các nhóm hướng.
        for (int g = 0; g < dirIdx; g++)
        {
            // Averaging unit vectors of (azimuth − reading) avoids the wrap: values of 359.9° and
            // 0.1° average to 0°, not 180°.
            double x = 0, y = 0;
            foreach (var d in obs.Where(o => o.Group == g))
            {
                double lhs = Angle.ToRad(SurveyMath.Azimuth(gPlan[d.P1], gPlan[d.P2]) - d.Value);
                x += Math.Cos(lhs); y += Math.Sin(lhs);
            }
            state.Orient[g] = Angle.ToDeg(Math.Atan2(y, x));
        }

        // ── Gauss–Newton
        int it = 1;
        // Each pass linearises at the current state, solves the normal equations for corrections
        // in mm and arcseconds, and applies them.
        for (; it <= 30; it++)
        {
            var rows = JacRows(state);
            var nn = new SymMatrix(nu);
            var atwl = new double[nu];
            // The normal matrix AᵀWA and right side AᵀWl accumulate only the nonzero entries of
            // each sparse row.
            foreach (var (a, l, w, _) in rows)
            {
                var ra = a.Select(kv => (kv.Key, kv.Value)).ToList();
                nn.AddOuter(ra, w);
                foreach (var (ix, val) in ra) atwl[ix] += w * val * l;
            }
            // With no unknowns there is nothing to solve, and the loop stops with it = 1.
            if (nu == 0) break;
            // A failed Cholesky reports the column where it stopped. The message maps that column
            // back to a point's N or E column, a height column, or otherwise a direction-set
            // orientation.
            var ch = nn.Cholesky(out int bad) ?? throw new ArgumentException(
                "Bình sai 3D: thiếu điều kiện xác định " +
                (iN.FirstOrDefault(x => x.Value == bad || x.Value + 1 == bad).Key is string pn
                    ? $"toạ độ điểm {names[pn]}"
                    : iH.FirstOrDefault(x => x.Value == bad).Key is string qn
                        ? $"độ cao điểm {names[qn]}"
                        : "định hướng một nhóm hướng") + ".");
            // delta is in mm for coordinates and heights and in arcseconds for orientations,
            // because the Jacobian was built per mm and per second.
            var delta = SymMatrix.Solve(ch, atwl);
            // mx tracks the largest correction, with orientation changes counting as 0.1 mm per
            // arcsecond; iteration stops once it falls below 0.01 mm.
            double mx = 0;
            foreach (var (n, ix) in iN)
            {
                var old = state.Pos[n];
                state.Pos[n] = new NE(old.N + delta[ix] / 1000, old.E + delta[ix + 1] / 1000);
                mx = Math.Max(mx, Math.Max(Math.Abs(delta[ix]), Math.Abs(delta[ix + 1])));
            }
            foreach (var (n, ix) in iH)
            { state.H[n] += delta[ix] / 1000; mx = Math.Max(mx, Math.Abs(delta[ix])); }
            for (int g = 0; g < dirIdx; g++)
            { state.Orient[g] += delta[oStart + g] / 3600; mx = Math.Max(mx, Math.Abs(delta[oStart + g]) * 0.1); }
            // A non-finite or huge correction aborts the run instead of iterating further.
            if (!DoubleCompat.IsFinite(mx) || mx > 1e9)
                throw new ArgumentException("Bình sai 3D không hội tụ — kiểm tra cao máy / cao gương, góc thiên đỉnh, đơn vị góc.");
            if (mx < 0.01) break;
        }
        // it exceeds 30 only when the loop ran out without a break.
        if (it > 30) throw new ArgumentException("Bình sai 3D không hội tụ sau 30 lần lặp.");

        // ── Ma trận hiệp phương sai, thống kê
        var rows2 = JacRows(state);
        var nn2 = new SymMatrix(nu);
        foreach (var (a, _, w, _) in rows2)
            nn2.AddOuter(a.Select(kv => (kv.Key, kv.Value)).ToList(), w);
        // N is the cofactor matrix; times m0² it gives variances in mm² or arcsec². With no
        // unknowns it is empty.
        var N = nu > 0
            ? SymMatrix.Inverse(nn2.Cholesky(out _) ?? throw new ArgumentException("Bình sai 3D: ma trận suy biến."))
            : new double[0, 0];

        // Gyro data, reduced distances and grid azimuths are passed on from the plan adjustment
        // unchanged.
        var res = new PlanResult { Sigma0 = sigma0, Unknowns = nu, ObservationCount = obs.Count, Iterations = it, DirectionSets = dirIdx, GyroConstant = plan.GyroConstant };
        res.Gyro.AddRange(plan.Gyro); res.GyroRepeats.AddRange(plan.GyroRepeats);
        res.ReducedDistances.AddRange(plan.ReducedDistances);
        res.GridAzimuths.AddRange(plan.GridAzimuths);
        int red = res.Redundancy;
        // The final misclosures are minus the residuals, so Σ w·l² is vᵀPv; because w =
        // sigma0²/σ², Chi2 reduces to Σ(v/σ)².
        double vtpvW = rows2.Sum(x => x.W * x.L * x.L);
        if (red > 0)
        {
            res.M0 = Math.Sqrt(vtpvW / red);
            res.Chi2 = vtpvW / (sigma0 * sigma0);
            // The 2.5% and 97.5% quantiles bound a two-sided test at 5%.
            res.Chi2Low = AdjStats.ChiSquareQuantile(0.025, red);
            res.Chi2High = AdjStats.ChiSquareQuantile(0.975, red);
        }
        else res.Warnings.Add("Không có trị đo thừa — toạ độ, độ cao tính được nhưng không có kiểm tra.");
        // Without redundancy, the a priori sigma0 scales all precisions.
        double m0 = red > 0 ? res.M0 : sigma0;
        res.Warnings.Add($"Bình sai 3D kết hợp: {iN.Count} điểm mới mặt bằng, {iH.Count} điểm mới độ cao, " +
            $"{obs.Count(o => o.Kind == ObsKind.SlopeDistance)} cạnh nghiêng + góc thiên đỉnh (k = {k:0.00}).");

        // Fixed points are listed first with zero errors, then new points in natural order.
        foreach (var n in planNames.OrderBy(n => fixNE.Contains(n) ? 0 : 1)
                                   .ThenBy(n => names[n], NaturalComparer.Instance))
        {
            if (!iN.TryGetValue(n, out int ix)) { res.Points.Add(new(names[n], state.Pos[n], true, 0, 0, 0, 0, 0, 0)); continue; }
            // The error ellipse comes from the 2×2 N/E cofactor block. Eigenvalues cm ± rr give
            // the semi-axes, and alpha is the bearing of the major axis folded into [0°, 180°).
            // Example: qnn = 4, qee = 1, qne = 0 gives cm 2.5, rr 1.5, semi-axes 2·m0 and 1·m0,
            // alpha 0°.
            double qnn = N[ix, ix], qee = N[ix + 1, ix + 1], qne = N[ix, ix + 1];
            double cm = (qnn + qee) / 2, rr = Math.Sqrt(Math.Pow((qnn - qee) / 2, 2) + qne * qne);
            double alpha = Angle.Norm360(Angle.ToDeg(0.5 * Math.Atan2(2 * qne, qnn - qee)));
            if (alpha >= 180) alpha -= 180;
            res.Points.Add(new(names[n], state.Pos[n], false,
                m0 * Math.Sqrt(qnn), m0 * Math.Sqrt(qee), m0 * Math.Sqrt(qnn + qee),
                m0 * Math.Sqrt(cm + rr), m0 * Math.Sqrt(Math.Max(cm - rr, 0)), alpha));
        }

        // Kết quả độ cao lấy từ cùng nghiệm 3D.
        var hres = new HeightResult
        {
            Unknowns = iH.Count,
            ObservationCount = obs.Count(o => o.Kind is ObsKind.Height or ObsKind.Zenith),
            Weight = proj.HeightWeight,
        };
        // Fixed heights come first with error 0; only new heights get m0·√Q.
        foreach (var n in heightNames.OrderBy(n => fixH.Contains(n) ? 0 : 1)
                                     .ThenBy(n => names[n], NaturalComparer.Instance))
            hres.Points.Add(new(names[n],
                state.H[n], !iH.ContainsKey(n),
                iH.TryGetValue(n, out int ih) ? m0 * Math.Sqrt(N[ih, ih]) : 0));

        // ── Số hiệu chỉnh, W chuẩn hoá, số dư thừa riêng, sai số thô nhỏ nhất phát hiện được
        // và ảnh hưởng lớn nhất của nó lên toạ độ/độ cao.
        var obsInfo = new (double v, double w, bool used, double redundancy, double mdb, double external, string externalPoint)[obs.Count];
        // For each observation xv = Q·aᵀ. From it follow the residual cofactor qll = 1/w − a·Q·aᵀ,
        // the redundancy number pl = qll·w, and the minimal detectable bias ru = 4.13·σ/√pl.
        // Observations with pl ≤ 1e-4 are not testable and get NaN.
        for (int i = 0; i < obs.Count; i++)
        {
            var (a, l, w, sig) = rows2[i];
            double[] xv = new double[nu];
            foreach (var (n, val) in a)
                for (int p = 0; p < nu; p++) xv[p] += N[p, n] * val;
            double qll = 1.0 / w - a.Sum(kv => kv.Value * xv[kv.Key]);
            double pl = qll * w, ru = red > 0 && pl > 1e-4 ? 4.13 * sig / Math.Sqrt(pl) : double.NaN;
            double mab = double.NaN; string eb = "";
            // For each point, the coordinate and height shifts caused by a bias of size ru,
            // xv·w·ru, are combined into one length; the largest value and its point name are
            // kept. The negated comparison also accepts the first value while mab is still NaN.
            if (red > 0 && pl > 1e-4)
                foreach (var p in planNames.Union(heightNames))
                {
                    double ws = iN.TryGetValue(p, out int px) ? xv[px] * w * ru : 0;
                    double we = iN.TryGetValue(p, out int py) ? xv[py + 1] * w * ru : 0;
                    double wh = iH.TryGetValue(p, out int hx) ? xv[hx] * w * ru : 0;
                    double ab = Math.Sqrt(ws * ws + we * we + wh * wh);
                    if (!(ab <= mab)) { mab = ab; eb = names[p]; }
                }
            // The tuple holds the residual v = −l and the normalised w statistic v/(sigma0·√qll).
            // It also holds the testable flag, the redundancy number clamped at 0 and the
            // detectable bias.
            obsInfo[i] = (-l, red > 0 && pl > 1e-4 ? -l / (sigma0 * Math.Sqrt(qll)) : 0, red > 0 && pl > 1e-4, Math.Max(pl, 0), ru, mab, eb);
        }
        // When the global test fails and m0 exceeds 2.5·sigma0, w values are divided by the robust
        // scale 1.4826·median|w|, never below 1. Example: |w| of 1, 2 and 4 gives median 2 and
        // scale 2.97, so w = 6 becomes 2.02 and is no longer above 3.29.
        var absW = obsInfo.Where(t => t.used).Select(t => Math.Abs(t.w)).OrderBy(t => t).ToList();
        if (res.GlobalTest == false && res.M0 > 2.5 * sigma0 && absW.Count >= 3)
            res.WScale = Math.Max(1.0, 1.4826 * (absW.Count % 2 == 1
                ? absW[absW.Count / 2] : (absW[absW.Count / 2 - 1] + absW[absW.Count / 2]) / 2));
        for (int i = 0; i < obs.Count; i++)
        {
            var o = obs[i];
            var (v, w, used, redundancy, mdb, external, externalPoint) = obsInfo[i];
            double ww = w / res.WScale;
            // The adjusted value is the observed one plus the residual converted back from
            // arcseconds or millimetres.
            double orig = IsAngular(o.Kind)
                ? Angle.Norm360(o.Value + v / 3600) : o.Value + v / 1000;
            // An observation is suspect only if it is testable and its scaled |w| exceeds 3.29.
            res.Obs.Add(new AdjObsResult(o.Kind, o.Label, o.Value, orig, v, ww,
                used && Math.Abs(ww) > 3.29, used, redundancy, rows2[i].Sig, mdb, external, externalPoint));
        }

        // ── Sai số trung phương cạnh theo toạ độ mặt bằng sau bình sai
        foreach (var g in obs.Where(o => o.Kind is ObsKind.Distance or ObsKind.SlopeDistance)
                            .GroupBy(o => string.CompareOrdinal(o.P1, o.P2) < 0 ? o.P1 + "|" + o.P2 : o.P2 + "|" + o.P1))
        {
            // Distance and slope observations are grouped by unordered point pair, so each side is
            // reported once, in the direction of its first observation.
            var d = g.First();
            var pa = state.Pos[d.P1]; var pb = state.Pos[d.P2];
            double dn = pb.N - pa.N, de = pb.E - pa.E, sl = Math.Sqrt(dn * dn + de * de);
            // gs is the gradient of the side length with respect to the N/E columns: +dn/s and
            // +de/s for the end point and the negatives for the start point. Fixed points
            // contribute nothing.
            var gs = new Dictionary<int, double>();
            void add(string n, double sgn)
            { if (iN.TryGetValue(n, out int ix)) { gs[ix] = gs.GetValueOrDefault(ix) + sgn * dn / sl; gs[ix + 1] = gs.GetValueOrDefault(ix + 1) + sgn * de / sl; } }
            add(d.P2, +1); add(d.P1, -1);
            double variance = 0;
            foreach (var (ia, va) in gs)
                foreach (var (ib, vb) in gs)
                    variance += va * N[ia, ib] * vb;
            // The variance gᵀQg scaled by m0 gives the side error vE in mm, and relative accuracy
            // is sl·1000/vE; for example, 500 m with 5 mm gives 100000. When both ends are fixed,
            // vE is 0 and the ratio is infinite.
            double vE = m0 * Math.Sqrt(Math.Max(variance, 0));
            res.Sides.Add(new SideResult(names[d.P1], names[d.P2], sl,
                SurveyMath.Azimuth(pa, pb), vE, double.NaN, vE > 1e-9 ? sl * 1000.0 / vE : double.PositiveInfinity));
        }

        // The warning names up to five suspects with the largest |W|.
        int sus = res.Obs.Count(o => o.Suspect);
        if (sus > 0) res.Warnings.Add($"Có {sus} trị đo nghi sai số thô (|W| > 3,29): " +
            string.Join("; ", res.Obs.Where(o => o.Suspect).OrderByDescending(o => Math.Abs(o.W)).Take(5).Select(o => o.Label)) + ".");
        if (res.GlobalTest == false) res.Warnings.Add(
            $"Kiểm định χ²: m₀ = {res.M0:0.0}\" khác xa độ chính xác đo tiên nghiệm {sigma0:0.0}\".");

        return (res, hres);

        // ── Hàm trợ giúp cục bộ ──────────────────────────────────────────────
        double scale(string a, string b, State s)
        {
            // In grid-plane mode one factor applies to all lines; otherwise the line scale uses
            // the mean of the two current heights, with MeanH for a point lacking one.
            if (proj.Reduce == ReduceMode.GridPlane) return proj.GridFactor;
            double mh = (s.H.GetValueOrDefault(a, proj.MeanH) + s.H.GetValueOrDefault(b, proj.MeanH)) / 2;
            return PlanAdjust.LineScale(cs, s.Pos[a], s.Pos[b], mh);
        }
        // The value each observation predicts from state s, in degrees for angular kinds and
        // metres for lengths.
        double compute(Ob o, State s) => o.Kind switch
        {
            ObsKind.Angle => Angle.Norm360(
                SurveyMath.Azimuth(s.Pos[o.P2], s.Pos[o.P3]) - SurveyMath.Azimuth(s.Pos[o.P2], s.Pos[o.P1])),
            ObsKind.Direction => Angle.Norm360(SurveyMath.Azimuth(s.Pos[o.P1], s.Pos[o.P2]) - s.Orient[o.Group]),
            ObsKind.Azimuth => SurveyMath.Azimuth(s.Pos[o.P1], s.Pos[o.P2]),
            ObsKind.Distance => SurveyMath.Distance(s.Pos[o.P1], s.Pos[o.P2]),
            ObsKind.Height => s.H[o.P2] - s.H[o.P1],
            // Cạnh nghiêng / góc thiên đỉnh: d = D/m, Δ = H₂ + v − H₁ − i − (1−k)d²/(2R)
            _ => ZCalc(o, s),
        };
        double ZCalc(Ob o, State s)
        {
            // The grid distance divided by the scale gives the horizontal distance. The height
            // difference along the sight subtracts the curvature and refraction term: for 1000 m
            // with k = 0.13 that term is 0.87·10⁶/(2·6371000) ≈ 0.068 m. A level sight gives a
            // zenith of 90°.
            double dhh = SurveyMath.Distance(s.Pos[o.P1], s.Pos[o.P2]) / scale(o.P1, o.P2, s);
            double dh = s.H[o.P2] + o.HT - s.H[o.P1] - o.HI - (1 - k) * dhh * dhh / (2 * R);
            return o.Kind == ObsKind.SlopeDistance ? Math.Sqrt(dhh * dhh + dh * dh) : Angle.ToDeg(Math.Atan2(dhh, dh));
        }
        double robsSigma(Ob o, State s)
        {
            // Distances are floored at 1 mm, so the centring terms never divide by zero.
            double dist(string a, string b) => Math.Max(SurveyMath.Distance(s.Pos[a], s.Pos[b]), 0.001);
            switch (o.Kind)
            {
                case ObsKind.Angle:
                {
                    // Target centring acts on both legs, while the instrument centring term grows
                    // with the distance a between the two targets.
                    double d1 = dist(o.P2, o.P1);
                    double d2 = dist(o.P2, o.P3);
                    double a = SurveyMath.Distance(s.Pos[o.P1], s.Pos[o.P3]);
                    // Ảnh hưởng sai số định tâm gương và định tâm máy
                    return Math.Sqrt(o.Sigma * o.Sigma
                        + Rho * Rho * ct * ct * (1 / (d1 * d1) + 1 / (d2 * d2))
                        + Rho * Rho * ci * ci * (a * a) / (2 * d1 * d1 * d2 * d2));
                }
                case ObsKind.Azimuth:
                case ObsKind.Direction:
                {
                    // A single sight: instrument and target centring both displace the line over
                    // distance d.
                    double d = dist(o.P1, o.P2);
                    return Math.Sqrt(o.Sigma * o.Sigma +
                                     Rho * Rho * (ci * ci + ct * ct) / Math.Pow(d, 2));
                }
                case ObsKind.Distance:
                case ObsKind.SlopeDistance:
                {
                    // Cạnh ngang: theo khoảng cách tính; cạnh nghiêng: theo trị đo.
                    double dm = o.Kind == ObsKind.Distance ? dist(o.P1, o.P2) : o.Value;
                    // DistA plus DistPpm per kilometre, in mm, floored at 0.1 mm; for example,
                    // DistA 2 and DistPpm 2 over 500 m give 3 mm. Centring in metres is squared
                    // and multiplied by 10⁶ to give mm².
                    double sd = Math.Max(proj.DistA + proj.DistPpm * dm / 1000.0, 0.1);
                    return Math.Sqrt(sd * sd + 1e6 * (ci * ci + ct * ct));
                }
                case ObsKind.Zenith:
                {
                    // Ảnh hưởng sai số đo cao máy / cao gương: ρ″·m_h·sin(z)/S.
                    double sz = Math.Sin(Angle.ToRad(o.Value));
                    // The term counts twice, once for instrument height and once for target
                    // height, each with error sh.
                    double st = Rho * sh * sz / Math.Max(o.LenKm, 0.001);
                    return Math.Sqrt(o.Sigma * o.Sigma + 2 * st * st);
                }
                // The line length is floored at 0.001 km; for example, 5 per km over 4 km gives
                // 10.
                default:
                    // Chênh cao: m_h = m_km · √L (mm)
                    return Math.Max(proj.MLevelPerKm * Math.Sqrt(Math.Max(o.LenKm, 0.001)), 0.1);
            }
        }

        // Hàng Jacobi tại trạng thái s → (hệ số theo ẩn, số hạng tự do, trọng số, sai số trung phương)
        List<(Dictionary<int, double> A, double L, double W, double Sig)> JacRows(State s)
        {
            // Rows follow the order of obs, which the statistics in Run rely on.
            var rows = new List<(Dictionary<int, double> A, double L, double W, double Sig)>(obs.Count);
            foreach (var o in obs)
            {
                double calc = compute(o, s);
                var a = new Dictionary<int, double>();

                // Central difference: the setter moves the state by +step, then −2·step, then
                // +step back, so s is restored before the next unknown is perturbed. d is the
                // change of misclosure units per mm or per arcsecond.
                void diff(int idx, Action<double> set, double step, double unitPerStep)
                {
                    set(step); double p1 = compute(o, s);
                    set(-2 * step); double p2 = compute(o, s);
                    set(step);                                   // khôi phục
                    double d = Difference(o, p1, p2) / (2 * unitPerStep);
                    // Only nonzero derivatives are stored, which keeps rows sparse; a repeated
                    // column index adds up.
                    if (Math.Abs(d) > 1e-15) a[idx] = a.TryGetValue(idx, out var old) ? old + d : d;
                }
                // Đạo hàm số (sai phân trung tâm): bước 1 mm cho toạ độ/độ cao, 1″ cho định hướng.
                foreach (var n in new[] { o.P1, o.P2, o.P3 }.Where(nn => nn.Length > 0).Distinct())
                {
                    // Coordinate columns are differentiated for every kind except Height, and
                    // height columns only for kinds that use heights.
                    if (o.Kind != ObsKind.Height && iN.TryGetValue(n, out int ix))
                    {
                        diff(ix, d => { var p = s.Pos[n]; s.Pos[n] = new NE(p.N + d, p.E); }, 1e-3, 1.0);
                        diff(ix + 1, d => { var p = s.Pos[n]; s.Pos[n] = new NE(p.N, p.E + d); }, 1e-3, 1.0);
                    }
                    if (o.Kind is ObsKind.Height or ObsKind.Zenith or ObsKind.SlopeDistance && iH.TryGetValue(n, out int hx))
                        diff(hx, d => s.H[n] += d, 1e-3, 1.0);
                }
                if (o.Kind == ObsKind.Direction)
                    diff(oStart + o.Group, d => s.Orient[o.Group] += d, 1.0 / 3600.0, 1.0);   // 1″
                // Sigma is recomputed from the current geometry on every call, so weights follow
                // the coordinates as they move.
                double sdv = robsSigma(o, s);
                // Trọng số p = σ₀² / σ².
                rows.Add((a, Misclosure(o, calc), sigma0 * sigma0 / (sdv * sdv), sdv));
            }
            return rows;
        }
    }

    // Hiệu số theo đơn vị nhỏ: giây cho góc (đưa về ±180°), mm cho chiều dài.
    private static double Misclosure(Ob o, double calc) => IsAngular(o.Kind) ? Angle.Norm180(o.Value - calc) * 3600
        : (o.Value - calc) * 1000;
    /// <summary>
    /// This wraps like Misclosure, so numeric derivatives that cross 0°/360° stay small: 359°59′59″
    /// minus 0°0′1″ gives −2″.
    /// </summary>
    private static double Difference(Ob o, double a, double b) => IsAngular(o.Kind) ? Angle.Norm180(a - b) * 3600
        : (a - b) * 1000;
}
