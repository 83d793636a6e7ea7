/*
 * Solves the adjustment and reports it. Solve iterates Gauss–Newton: it relinearises, accumulates
 * the normal equations in a SymMatrix, factors them by Cholesky, and applies the mm and arcsecond
 * corrections. It stops once the largest step falls below 0.01 mm, then relinearises once more for
 * Qxx and [pvv]. Fill reuses that Solution with the same unknown order to produce m₀, the χ²
 * bounds, point error ellipses, residuals, redundancy numbers, standardised W, minimal detectable
 * errors with their largest point effect, side precisions and warnings. The column layout (two per
 * unknown point, then one per direction set) must match Linearize.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

public static partial class PlanAdjust
{
    // ===== vòng lặp Gauss-Newton =====
    private static Solution? Solve(Dictionary<string, NE> start, List<string> unknown,
        List<(string At, List<int> Rows)> groups, List<Ob> obs, Ctx x, Dictionary<string, string> names, double[]? orientStart = null)
    {
        var c = new Dictionary<string, NE>(start);
        var idx = unknown.Select((n, i) => (n, i)).ToDictionary(t => t.n, t => t.i);
        // Orientation starts as the circular mean of (azimuth − direction) over the set. Example:
        // 359.9° and 0.1° average to 0°, not 180°.
        var orient = orientStart is not null ? (double[])orientStart.Clone()
            : groups.Select(g => { double sx = 0, sy = 0;
                foreach (int k in g.Rows) { double d = Angle.ToRad(SurveyMath.Azimuth(c[obs[k].P1], c[obs[k].P2]) - obs[k].Value); sx += Math.Cos(d); sy += Math.Sin(d); }
                return Angle.ToDeg(Math.Atan2(sy, sx)); }).ToArray(); // giá trị ban đầu cho từng nhóm
        int u = unknown.Count * 2 + groups.Count;
        double[,]? inv = null; int it;
        for (it = 1; it <= 30; it++)
        {
            var rows = Linearize(c, orient, idx, obs, x);
            // With no unknowns there is nothing to solve; [pvv] comes straight from the
            // misclosures.
            if (u == 0) return new Solution { Coords = c, Orient = orient, Qxx = new double[0, 0], Vpv = rows.Sum(r => r.P * r.L * r.L), Iterations = 0 };
            var n = new SymMatrix(u); var t = new double[u];
            foreach (var row in rows)
            {
                // Adds P·aᵀa to the normal matrix.
                var entries = row.A.Select(kv => (P: kv.Key, Q: kv.Value)).ToList(); n.AddOuter(entries, row.P);
                foreach (var (Column, Value) in entries) t[Column] += row.P * Value * row.L;   // vế phải hệ phương trình chuẩn
            }
            double[,]? ch = n.Cholesky(out int bad);
            // bad is the failing pivot column: below 2·points it names a point, otherwise a
            // direction set.
            if (ch is null) throw new ArgumentException(bad < unknown.Count * 2
                ? $"Lưới thiếu điều kiện xác định điểm {names[unknown[bad / 2]]} (thiếu góc / cạnh hoặc thiếu định hướng) — không giải được."
                : $"Nhóm hướng tại {names[groups[bad - unknown.Count * 2].At]} không xác định được định hướng (các điểm ngắm chưa có toạ độ).");
            var sol = SymMatrix.Solve(ch, t);
            double mx = 0;
            for (int k = 0; k < unknown.Count; k++)
            {
                // Corrections are in mm, while coordinates are stored in metres.
                var v = c[unknown[k]]; c[unknown[k]] = new(v.N + sol[2 * k] / 1000, v.E + sol[2 * k + 1] / 1000);
                mx = Math.Max(mx, Math.Max(Math.Abs(sol[2 * k]), Math.Abs(sol[2 * k + 1]))); // mm
            }
            for (int k = 0; k < groups.Count; k++)
            { double dg = sol[unknown.Count * 2 + k]; orient[k] += dg / 3600; mx = Math.Max(mx, Math.Abs(dg) * 0.1); } // 0.1″ ≡ 1 mm
            // Divergence returns null; Run then tries the other masks or throws.
            if (!DoubleCompat.IsFinite(mx) || mx > 1E9) return null;
            if (mx < 0.01) break; // 0.01 mm
        }
        // it ends at 31 only when no break happened within 30 iterations.
        if (it > 30) return null;
        var rowsF = Linearize(c, orient, idx, obs, x);
        var nf = new SymMatrix(u);
        foreach (var row in rowsF) nf.AddOuter(row.A.Select(kv => (P: kv.Key, Q: kv.Value)).ToList(), row.P);
        // Qxx is rebuilt at the final coordinates, not taken from the last iteration's factor.
        inv = nf.Cholesky(out _);
        return inv is null ? null : new Solution { Coords = c, Orient = orient, Qxx = SymMatrix.Inverse(inv), Vpv = rowsF.Sum(r => r.P * r.L * r.L), Iterations = it };
    }

    // ===== điền kết quả =====

    private static void Fill(PlanResult res, Solution s, Dictionary<string, NE> fixedPts, List<string> unknown, List<Ob> obs, Ctx x, Dictionary<string, string> names)
    {
        var q = s.Qxx; int nu = q.GetLength(0);
        var idx = unknown.Select((n, i) => (n, i)).ToDictionary(t => t.n, t => t.i);
        double sig0 = x.Sigma0;
        var rows = Linearize(s.Coords, s.Orient, idx, obs, x);
        int r = res.Redundancy;
        double vpv = rows.Sum(t => t.P * t.L * t.L);
        res.Iterations = s.Iterations;
        // Weights scale vpv/r to an estimate of σ0². Example: σ0 = 5", vpv = 400, r = 10 gives M0
        // ≈ 6.32" and Chi2 = 16, compared against the 2.5% and 97.5% quantiles.
        if (r > 0) { res.M0 = Math.Sqrt(vpv / r); res.Chi2 = vpv / (sig0 * sig0); res.Chi2Low = AdjStats.ChiSquareQuantile(0.025, r); res.Chi2High = AdjStats.ChiSquareQuantile(0.975, r); }
        else if (r < 0) res.Warnings.Add("Số trị đo ít hơn số ẩn — kết quả không xác định.");
        else res.Warnings.Add("Không có trị đo thừa (đường chuyền treo / lưới vừa đủ) — toạ độ tính được nhưng không có kiểm tra, sai số lấy theo độ chính xác đo tiên nghiệm.");
        // The a-posteriori m₀ scales precisions only when redundancy exists.
        double sig = r > 0 ? res.M0 : sig0;

        // dạng toàn phương gᵀ·Qxx·g (chỉ các ẩn hợp lệ), không âm
        double Quad(Dictionary<int, double> g)
        {
            double sum = 0;
            foreach (var (i, vi) in g)
                if (i >= 0)
                    foreach (var (j, vj) in g)
                        if (j >= 0) sum += vi * q[i, j] * vj;
            return Math.Max(sum, 0);
        }

        foreach (var kv in fixedPts.OrderBy(kv => names[kv.Key], NaturalComparer.Instance))
            res.Points.Add(new(names[kv.Key], kv.Value, true, 0, 0, 0, 0, 0, 0));
        for (int k = 0; k < unknown.Count; k++)
        {
            double qN = q[2 * k, 2 * k], qE = q[2 * k + 1, 2 * k + 1], qNE = q[2 * k, 2 * k + 1];
            // Eigenvalues of the 2×2 cofactor block. Example: qN = 4, qE = 1, qNE = 0 gives major
            // 4, minor 1, and a bearing of 0°, pointing north.
            double avg = (qN + qE) / 2, dif = Math.Sqrt(Math.Pow((qN - qE) / 2, 2) + qNE * qNE);
            double major = avg + dif, minor = Math.Max(avg - dif, 0);
            double bearing = Angle.Norm360(Angle.ToDeg(0.5 * Math.Atan2(2 * qNE, qN - qE)));
            // Ellipse axes are undirected, so the bearing is folded into [0, 180).
            if (bearing >= 180) bearing -= 180;
            res.Points.Add(new(names[unknown[k]], s.Coords[unknown[k]], false,
                sig * Math.Sqrt(qN), sig * Math.Sqrt(qE), sig * Math.Sqrt(qN + qE), sig * Math.Sqrt(major), sig * Math.Sqrt(minor), bearing));
        }
        var t = new (double V, double W, bool Ok, double Redundancy, double MaxCorrection, double MaxEffect, string MaxEffectPoint)[obs.Count];
        for (int k = 0; k < obs.Count; k++)
        {
            // Corrections are about zero at convergence, so the residual is −L.
            var row = rows[k]; double v = -row.L;
            var qa = new double[nu]; foreach (var (Column, Value) in row.A) for (int i = 0; i < nu; i++) qa[i] += q[i, Column] * Value;
            // cz is the residual cofactor 1/P − aQaᵀ; red = cz·P is the redundancy number.
            double az = row.A.Sum(kv => kv.Value * qa[kv.Key]); double cz = 1 / row.P - az; double red = cz * row.P;
            bool ok = r > 0 && red > 1E-4;
            // Minimal detectable error. Example: σ = 5", red = 0.25 gives 4.13·5/0.5 = 41.3".
            double mc = ok ? Delta0 * row.Sigma / Math.Sqrt(red) : double.NaN;
            double mcNorm = double.NaN; string mcNormLabel = "";
            if (ok) { double corrP = row.P * mc;
                for (int i = 0; i < unknown.Count; i++)
                { double nrm = Math.Sqrt(Math.Pow(qa[i * 2] * corrP, 2) + Math.Pow(qa[i * 2 + 1] * corrP, 2));
                    // The effect on each point is Qxx·a·P·mc. The negated comparison lets the
                    // first value replace the NaN start.
                    if (!(nrm <= mcNorm)) { mcNorm = nrm; mcNormLabel = names[unknown[i]]; } } }
            // W uses the a-priori sigma0, not m₀.
            t[k] = (v, ok ? v / (sig0 * Math.Sqrt(cz)) : 0, ok, Math.Max(red, 0), mc, mcNorm, mcNormLabel);
        }
        var ws = t.Where(z => z.Ok).Select(z => Math.Abs(z.W)).OrderBy(t => t).ToList();
        if (res.GlobalTest == false && res.M0 > 2.5 * sig0 && ws.Count >= 3)
        {
            // A robust scale is 1.4826 × median |W|, never below 1. Example: a median of 2.0 gives
            // 2.97.
            double med = ws.Count % 2 == 1 ? ws[ws.Count / 2] : (ws[ws.Count / 2 - 1] + ws[ws.Count / 2]) / 2;
            res.WScale = Math.Max(1, 1.4826 * med);
            if (res.WScale > 1.0001) res.Warnings.Add($"Độ chính xác đo đặt trước ({sig0:0.0}\") nhỏ hơn thực tế (m₀ = {res.M0:0.0}\") — W đã chia thang đo bền vững ×{res.WScale:0.0} để chỉ ra trị đo lệch hẳn so với phần còn lại.");
        }
        for (int k = 0; k < obs.Count; k++)
        {
            var o = obs[k]; var (V, W, Ok, Redundancy, MaxCorrection, MaxEffect, MaxEffectPoint) = t[k];
            double wd = W / res.WScale;
            // Distances convert their mm residual to metres; angles convert arcseconds and wrap.
            double adjusted = o.Kind == ObsKind.Distance ? o.Value + V / 1000 : Angle.Norm360(o.Value + V / 3600);
            // Only observations with control can be flagged.
            bool suspect = Ok && Math.Abs(wd) > 3.29;
            res.Obs.Add(new AdjObsResult(o.Kind, o.Label, o.Value, adjusted, V, wd, suspect, Ok, Redundancy, rows[k].Sigma, MaxCorrection, MaxEffect, MaxEffectPoint));
        }
        foreach (var g in obs.Where(o => o.Kind == ObsKind.Distance).GroupBy(o => Pair(o.P1, o.P2)))
        {
            // One side per point pair, built from the first distance of the group.
            var o = g.First(); var p1 = s.Coords[o.P1]; var p2 = s.Coords[o.P2];
            double ds = p2.N - p1.N, de = p2.E - p1.E, S = Math.Sqrt(ds * ds + de * de);
            var grid = new Dictionary<int, double>(); var gyro = new Dictionary<int, double>();
            int i1 = idx.TryGetValue(o.P1, out var a1) ? a1 : -1000; int i2 = idx.TryGetValue(o.P2, out var a2) ? a2 : -1000;
            Add(grid, i2 * 2, ds / S); Add(grid, i2 * 2 + 1, de / S); Add(grid, i1 * 2, -ds / S); Add(grid, i1 * 2 + 1, -de / S);
            AzCoef(gyro, p1, p2, i1, i2, 1);
            // sGrid is in mm and sGyror in arcseconds, since AzCoef yields arcseconds per mm.
            double sGrid = sig * Math.Sqrt(Quad(grid)), sGyror = sig * Math.Sqrt(Quad(gyro));
            // The relative precision is length in mm over σ. Example: 500 m with σ 5 mm gives
            // 100000; a zero σ, as between two fixed points, gives infinity.
            res.Sides.Add(new SideResult(names[o.P1], names[o.P2], S,
                SurveyMath.Azimuth(p1, p2), sGrid, sGyror, sGrid > 1E-9 ? S * 1000 / sGrid : double.PositiveInfinity));
        }
        int sus = res.Obs.Count(o => o.Suspect);
        // The five largest |W| values are listed.
        if (sus > 0) res.Warnings.Add($"Có {sus} trị đo nghi sai số thô (|W| > 3,29): {string.Join("; ", res.Obs.Where(o => o.Suspect).OrderByDescending(o => Math.Abs(o.W)).Take(5).Select(o => o.Label))}.");
        if (res.GlobalTest == false) res.Warnings.Add($"Kiểm định χ²: m₀ = {res.M0:0.0}\" khác xa độ chính xác đo tiên nghiệm {sig0:0.0}\" — xem lại sai số đo đặt trước hoặc trị đo.");
        int blind = res.Obs.Count(o => !o.Controlled);
        if (r > 0 && blind > 0) res.Warnings.Add($"{blind} trị đo không có kiểm tra (số thừa riêng ≈ 0) — sai số thô ở đó không phát hiện được: {string.Join("; ", res.Obs.Where(o => !o.Controlled).Take(4).Select(o => o.Label))}.");
        // Repeat gyro azimuths differing by more than 120" (2') are flagged.
        foreach (var (pair, diff) in res.GyroRepeats.Where(t => Math.Abs(t.Item2) > 120))
            res.Warnings.Add($"Phương vị con quay cạnh {pair}: hai lần xác định chênh {Math.Abs(diff):0}\" > 2' (TCVN 10673:2015 điều 9.5.4).");
    }
}
