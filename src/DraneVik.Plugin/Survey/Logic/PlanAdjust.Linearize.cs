/*
 * Linearises each observation around the current coordinates for Solve and Fill. Linearize turns
 * every observation into a Row: sparse design coefficients keyed by unknown column, a misclosure
 * in arcseconds or millimetres, and a weight from SigmaOf. AzCoef supplies the azimuth partial
 * derivatives shared by angle, azimuth and direction rows. Fixed points map to index −1000, so
 * their columns would be negative, and Add discards them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

// Lập phương trình số hiệu chỉnh: ẩn là Bắc–Đông (mm) của từng điểm chưa biết và định hướng
// (giây) của từng nhóm hướng; số hạng tự do ở giây (góc, phương vị, hướng) hoặc mm (cạnh);
// trọng số theo sai số đo gồm cả sai số định tâm máy và gương.
// • Cạnh: hệ số ΔN/S, ΔE/S.  • Phương vị 𝒜 = atan2(ΔE, ΔN): ∂𝒜/∂N = −ΔE/S², ∂𝒜/∂E = ΔN/S² (điểm tới).
// • Góc = 𝒜(trạm→trước) − 𝒜(trạm→sau).  • Hướng = 𝒜 − định hướng nhóm.
public static partial class PlanAdjust
{
    /// <summary>
    /// Gives arcseconds per millimetre: ρ/S² scaled by 1/1000. Example: dN = 100 m, dE = 0 gives ae
    /// ≈ 2.06"/mm on the target and the opposite sign on the station.
    /// </summary>
    private static void AzCoef(Dictionary<int, double> row, NE pi, NE pj, int ii, int ij, double sign)
    {
        double dN = pj.N - pi.N, dE = pj.E - pi.E, ss = dN * dN + dE * dE;
        double ad = -dE / ss * 206264.80624709635 / 1000, ae = dN / ss * 206264.80624709635 / 1000;
        Add(row, ij * 2, sign * ad); Add(row, ij * 2 + 1, sign * ae);
        Add(row, ii * 2, -sign * ad); Add(row, ii * 2 + 1, -sign * ae); }

    /// <summary>
    /// Negative indexes (fixed points) are ignored. A column touched twice is summed, as for an
    /// angle's station, which appears in both azimuths.
    /// </summary>
    private static void Add(Dictionary<int, double> row, int idx, double v)
    { if (idx < 0) return; row[idx] = row.TryGetValue(idx, out double u) ? u + v : v; }

    private static double SigmaOf(Ob o, Dictionary<string, NE> c, Ctx x)
    {
        switch (o.Kind)
        {
            case ObsKind.Angle:
            {
                NE b = c[o.P1], a = c[o.P2], p = c[o.P3];
                // A 1 mm floor avoids division by zero when approximate points coincide.
                double ba = Math.Max(SurveyMath.Distance(a, b), 0.001), pa = Math.Max(SurveyMath.Distance(a, p), 0.001);
                double bp = SurveyMath.Distance(b, p), q = 206264.80624709635;
                // The target-centring term grows with both inverse sight lengths. The instrument
                // term depends on the back–fore chord.
                return Math.Sqrt(o.Sigma * o.Sigma + q * q * x.CenterT * x.CenterT * (1 / (ba * ba) + 1 / (pa * pa))
                    + q * q * x.CenterI * x.CenterI * bp * bp / (2 * ba * ba * pa * pa)); }
            case ObsKind.Distance:
            {
                double S = Math.Max(SurveyMath.Distance(c[o.P1], c[o.P2]), 0.001);
                // ppm × km gives mm, with a 0.1 mm floor. Example: DistA 2, DistPpm 2, S = 500 m
                // gives 3 mm. The 1E6 factor converts centring from m² to mm².
                double ds = Math.Max(x.DistA + x.DistPpm * S / 1000, 0.1);
                return Math.Sqrt(ds * ds + 1E6 * (x.CenterI * x.CenterI + x.CenterT * x.CenterT)); }
            default: // phương vị, hướng: o.Sigma đã giây
            {
                NE pi = c[o.P1], pj = c[o.P2];
                double S = Math.Max(SurveyMath.Distance(pi, pj), 0.001);
                double q = 206264.80624709635;
                return Math.Sqrt(o.Sigma * o.Sigma + q * q * (x.CenterI * x.CenterI + x.CenterT * x.CenterT) / (S * S)); }
        }
    }

    private static List<Row> Linearize(Dictionary<string, NE> c, double[] orient, Dictionary<string, int> idx, List<Ob> obs, Ctx x)
    {
        // Unknown names map to −1000, so Add drops every column they produce.
        int I(string n) => idx.TryGetValue(n, out var i) ? i : -1000;
        var rows = new List<Row>(obs.Count);
        foreach (var o in obs)
        {
            double L; var a = new Dictionary<int, double>();
            switch (o.Kind)
            {
                case ObsKind.Angle:
                {
                    NE bi = c[o.P1], pi = c[o.P2], pk = c[o.P3];
                    double got = Angle.Norm360(SurveyMath.Azimuth(pi, pk) - SurveyMath.Azimuth(pi, bi));
                    // Norm180 keeps the misclosure small across the 0/360 seam. Example: observed
                    // 359°59'59" against computed 0° gives −1".
                    L = Angle.Norm180(o.Value - got) * 3600;
                    AzCoef(a, pi, pk, I(o.P2), I(o.P3), 1); AzCoef(a, pi, bi, I(o.P2), I(o.P1), -1); break;
                }
                case ObsKind.Azimuth:
                {
                    NE pi = c[o.P1], pj = c[o.P2];
                    L = Angle.Norm180(o.Value - SurveyMath.Azimuth(pi, pj)) * 3600;
                    AzCoef(a, pi, pj, I(o.P1), I(o.P2), 1); break;
                }
                case ObsKind.Direction:
                {
                    NE pi = c[o.P1], pj = c[o.P2];
                    L = Angle.Norm180(o.Value - (SurveyMath.Azimuth(pi, pj) - orient[o.Group])) * 3600;
                    // Direction = azimuth − orientation, hence coefficient −1 on the set's
                    // orientation column.
                    AzCoef(a, pi, pj, I(o.P1), I(o.P2), 1); Add(a, x.CoordUnknowns + o.Group, -1); break;
                }
                default: // Distance
                {
                    NE pi = c[o.P1], pj = c[o.P2];
                    double dN = pj.N - pi.N, dE = pj.E - pi.E, S = Math.Sqrt(dN * dN + dE * dE);
                    // The misclosure is in mm, to match the mm coordinate unknowns.
                    L = (o.Value - S) * 1000;
                    int ii = I(o.P1), ij = I(o.P2); Add(a, ij * 2, dN / S); Add(a, ij * 2 + 1, dE / S); Add(a, ii * 2, -dN / S); Add(a, ii * 2 + 1, -dE / S); break;
                }
            }
            foreach (int k in a.Keys.Where(k => k < 0).ToList()) a.Remove(k);
            double ms = SigmaOf(o, c, x);
            // An observation whose σ equals Sigma0 gets weight 1.
            rows.Add(new Row(a, L, x.Sigma0 * x.Sigma0 / (ms * ms), ms));
        }
        return rows;
    }
}
