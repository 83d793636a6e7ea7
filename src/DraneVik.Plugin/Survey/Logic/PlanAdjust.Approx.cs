/*
 * Builds approximate coordinates before the adjustment. Approx first propagates from the fixed
 * points. When that stalls, it takes a distance with exactly one known end and lays that line
 * along the north axis of a local frame. It propagates inside that frame and fits the frame onto
 * the known points with Helmert2D once two points are shared. Propagate places points polarly from
 * an angle or azimuth plus a measured distance, and otherwise by intersecting two distances.
 * Misfit picks the side; when the sides tie, the next mask bit decides, and amb counts those
 * mask-driven choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

public static partial class PlanAdjust
{
    // ----- toạ độ gần đúng: lan truyền từ điểm gốc; điểm chỉ giao hội được bằng cạnh thì thử
    // phía trái / phải theo bit của mask -----

    private static string Pair(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "\n" + b : b + "\n" + a;

    /// <summary>
    /// Returns null, with missing set to the first point left unplaced, when some point could not
    /// be positioned.
    /// </summary>
    private static Dictionary<string, NE> Approx(Dictionary<string, NE> fixedPts, List<Ob> obs, int mask, out int ambiguous, out string? missing)
    {
        // Repeated distances between the same two points are averaged whatever their direction,
        // since Pair gives an order-independent key.
        var dist = obs.Where(o => o.Kind == ObsKind.Distance).GroupBy(o => Pair(o.P1, o.P2)).ToDictionary(g => g.Key, g => g.Average(o => o.Value));
        var known = new Dictionary<string, NE>(fixedPts);
        int amb = 0;
        Propagate(known, obs, dist, ref amb, mask);
        var unknown = obs.SelectMany(o => new[] { o.P1, o.P2, o.P3 }).Where(n => n.Length > 0).Distinct().ToList();
        // Allows at most 20 local-frame attachments.
        int round = 0;
        while (round < 20 && unknown.Any(n => !known.ContainsKey(n))) { bool progressed = false;
        foreach (var (pair, h) in dist) { var ends = pair.Split('\n');
                // cạnh có đúng một đầu đã biết: dựng lưới cục bộ từ cạnh đó rồi ghép vào bằng Helmert
                if (known.ContainsKey(ends[0]) == known.ContainsKey(ends[1])) continue; string near = known.ContainsKey(ends[0]) ? ends[0] : ends[1], far = near == ends[0] ? ends[1] : ends[0];
                // Near sits at the origin and far lies h metres north. The local pass reads mask
                // bits after the amb already used globally.
                var local = new Dictionary<string, NE> { [near] = new(0, 0), [far] = new(h, 0) }; int used = 0;
                Propagate(local, obs.Where(o => o.Kind != ObsKind.Azimuth).ToList(), dist, ref used, mask >> amb);
                // Azimuths hold only in the grid frame, so they join the local pass only when it
                // cannot reach two known points without them.
                if (local.Count(kv => known.ContainsKey(kv.Key)) < 2) Propagate(local, obs, dist, ref used, mask >> amb);
                var shared = local.Where(kv => known.ContainsKey(kv.Key)).Select(kv => new CommonPoint(kv.Key, kv.Value, known[kv.Key], true)).ToList();
                // Helmert2D needs at least two points shared by both frames.
                if (shared.Count < 2) continue;
                var tr = Helmert2D.Fit(shared).Item1;
                // Only new points are copied, so shared points keep their global coordinates.
                foreach (var (n, p) in local) if (!known.ContainsKey(n)) known[n] = tr.Apply(p);
                // break restarts the scan, because the set of known points has changed.
                amb += used; progressed = true; break; }
        // If no frame could be attached, stop; the points still unknown are reported through
        // missing.
        if (!progressed) break;
        Propagate(known, obs, dist, ref amb, mask); round++; }
        ambiguous = amb; missing = unknown.FirstOrDefault(n => !known.ContainsKey(n));
        return missing is null ? known : null!; }

    /// <summary>Lan truyền toạ độ gần đúng: góc hoặc phương vị có cạnh đo tới điểm chưa biết ⇒
    /// tính thẳng; hết cách đó thì giao hội cạnh từ hai điểm đã biết, chọn phía (trái/phải) khớp
    /// trị đo hơn, nếu ngang nhau thì theo bit của mask (đếm vào amb).</summary>
    private static void Propagate(Dictionary<string, NE> known, List<Ob> obs, Dictionary<string, double> dist, ref int amb, int mask)
    {
        bool again = true;
        while (again)
        {
            again = false;
            foreach (var o in obs)
            {
                if (o.Kind == ObsKind.Angle)
                {
                    string B = o.P1, C = o.P2, P = o.P3;
                    if (known.TryGetValue(C, out var c))
                    {
                        // The fore azimuth is the station→back azimuth plus the angle, the same
                        // convention Linearize checks. The else branch recovers the back point by
                        // subtracting the angle instead.
                        if (known.TryGetValue(B, out var b) && !known.ContainsKey(P) && dist.TryGetValue(Pair(C, P), out var h))
                        {
                            known[P] = SurveyMath.Forward(c, SurveyMath.Azimuth(c, b) + o.Value, h); again = true;
                        }
                        else if (known.TryGetValue(P, out var dp) && !known.ContainsKey(B) && dist.TryGetValue(Pair(C, B), out var h2))
                        { known[B] = SurveyMath.Forward(c, SurveyMath.Azimuth(c, dp) - o.Value, h2); again = true; }
                    }
                }
                else
                {
                    // An azimuth places a point only together with a measured length. From the To
                    // end, the reverse azimuth (+180°) is used.
                    if (o.Kind == ObsKind.Azimuth && dist.TryGetValue(Pair(o.P1, o.P2), out var hz))
                    {
                        if (known.TryGetValue(o.P1, out var s) && !known.ContainsKey(o.P2))
                        { known[o.P2] = SurveyMath.Forward(s, o.Value, hz); again = true; }
                        else if (known.TryGetValue(o.P2, out var t) && !known.ContainsKey(o.P1))
                        { known[o.P1] = SurveyMath.Forward(t, o.Value + 180, hz); again = true; }
                    }
                }
            }
            // Every polar step is exhausted before any intersection, so ties are broken as rarely
            // as possible.
            if (again) continue;
            foreach (string n in dist.Keys.SelectMany(k => k.Split('\n')).Where(k => !known.ContainsKey(k)).Distinct().ToList())
            {
                var nb = dist.Where(kv => kv.Key.Split('\n').Contains(n)).Select(kv => (Other: kv.Key.Split('\n').First(x => x != n), H: kv.Value)).Where(x => known.ContainsKey(x.Other)).ToList();
                if (nb.Count < 2) continue;
                (NE Ka, double Ha, NE Kb, double Hb)? pair = null;
                for (int i = 0; i < nb.Count && pair is null; i++)
                    for (int j = i + 1; j < nb.Count; j++)
                    {
                        var ka = known[nb[i].Other]; var kb = known[nb[j].Other];
                        double g = SurveyMath.Distance(ka, kb);
                        // Skips a coincident base, circles that do not meet, and one circle inside
                        // the other. Example: base 100 m with distances 60 m and 30 m fails 90 <
                        // 100.00001.
                        if (g < 1E-6 || nb[i].H + nb[j].H < g * 1.0000001 || Math.Abs(nb[i].H - nb[j].H) > g) continue;
                        pair = (ka, nb[i].H, kb, nb[j].H); break;
                    }
                if (pair is null) continue;
                var right = SurveyMath.IntersectDistances(pair.Value.Ka, pair.Value.Kb, pair.Value.Ha, pair.Value.Hb, Side.Right);
                var left = SurveyMath.IntersectDistances(pair.Value.Ka, pair.Value.Kb, pair.Value.Ha, pair.Value.Hb, Side.Left);
                double eq = Misfit(right, n, known, obs, nb), el = Misfit(left, n, known, obs, nb);
                // A tie means the misfits differ by no more than 1e-3·(1 + smaller). Example:
                // 0.002 and 0.0025 tie. The mask bit then decides (1 = left), and amb advances.
                if (Math.Abs(eq - el) > (1 + Math.Min(eq, el)) * 1E-3) known[n] = eq <= el ? right : left; else { bool leftBit = ((mask >> amb) & 1) == 1; known[n] = leftBit ? left : right; amb++; }
                // Only one intersection is made per pass, so polar propagation gets first use of
                // the new point.
                again = true; break;
            }
        }
    }

    /// <summary>Độ lệch của vị trí thử so với các cạnh và các góc đo tới điểm đó (góc chỉ tính
    /// khi đủ ba điểm đã có toạ độ).</summary>
    private static double Misfit(NE trial, string p, Dictionary<string, NE> known, List<Ob> obs, List<(string Other, double H)> nb)
        => nb.Sum(x => Math.Abs(SurveyMath.Distance(trial, known[x.Other]) - x.H))
         + obs.Where(o => o.Kind == ObsKind.Angle && (o.P1 == p || o.P2 == p || o.P3 == p))
              .Sum(o => { NE? Q(string n) => n == p ? trial : known.TryGetValue(n, out var q) ? q : (NE?)null;
                          if (Q(o.P1) is not NE back || Q(o.P2) is not NE at || Q(o.P3) is not NE fore) return 0.0;
                          double got = SurveyMath.Azimuth(at, fore) - SurveyMath.Azimuth(at, back);
                          // Angle misfit is in radians ×100, so 0.01 rad weighs like 1 m of
                          // distance misfit.
                          return Math.Abs(Angle.ToRad(Angle.Norm180(o.Value - Angle.Norm360(got)))) * 100; });
}
