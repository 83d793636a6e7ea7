/*
 * Computes, for every dump, the volume-weighted mean actual and equivalent haul distance of the
 * block material sent to it, and records each material's trip as a leg. Compute attaches each dump
 * to the road network and builds that network's distance tree once. For each block it then asks
 * every dump how the block reaches it, and routes each material to its assigned dump or, with none
 * assigned, to the lowest equivalent distance. Overall folds the per-dump summaries into one
 * weighted pair, and Path walks a distance tree from a node down to the dump.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Haul distances from blocks to dumps through the road network. Each dump is attached to
/// the network and its distance tree is built. Each material of a block goes to its assigned dump,
/// or to the dump that is best for that block when none is assigned. The stretch between the dump
/// and its attach node is added to both the actual and the equivalent distance. The summaries are
/// volume-weighted per dump.</summary>
public static class HaulCalculator
{
    /// <summary>
    /// The lists nets, dFree and dTree share the dump index k, and dumpOfMaterial holds values of
    /// that same index. Each block's Dump, Access, Actual and Equivalent come from its largest
    /// material. Dumps that receive no volume are left out of the result, so result positions need
    /// not match dump indexes.
    /// </summary>
    public static List<HaulSummary> Compute(RoadNetwork net, IReadOnlyList<DumpPoint> dumps,
        IEnumerable<HaulBlock> blocks, IReadOnlyList<int> dumpOfMaterial,
        IReadOnlyList<GradeFactor> factors, bool slopeLength, out List<HaulLeg> legs)
    {
        legs = new List<HaulLeg>();
        var nets = new List<RoadNetwork>();
        var dFree = new List<double>();
        var dTree = new List<(double[], double[])>();
        foreach (var d in dumps)
        {
            // Node indexes in dTree[k] refer to nets[k], the attached network, so Reach is always
            // called on nets[k] rather than on net.
            var netWith = net.Attach(d.X, d.Y, out int node, out double free);
            nets.Add(netWith);
            dFree.Add(free);
            dTree.Add(netWith.ToTarget(node, factors, slopeLength));
        }

        var volume = new double[dumps.Count];
        var sumActual = new double[dumps.Count];
        var sumEquiv = new double[dumps.Count];
        var blockCount = new int[dumps.Count];
        foreach (var b in blocks)
        {
            // Blocks with no positive volume are skipped before any reach is computed, and their
            // Dump and distances are left untouched.
            if (b.Volume <= 0) continue;
            // Reach is computed for every dump even when every material is assigned, because both
            // the fallback choice and the access node read it.
            var reach = dTree.Select((_, k) => nets[k].Reach(b.X, b.Y, dTree[k].Item1, dTree[k].Item2, factors, slopeLength)).ToList();
            var dominant = 0.0;
            var counted = new HashSet<int>();
            for (int m = 0; m < b.ByMaterial.Length; m++)
            {
                var vol = b.ByMaterial[m];
                if (vol <= 0) continue;
                // the material's assigned dump; with no assignment, the layout's best for this block alone
                int d = m < dumpOfMaterial.Count ? dumpOfMaterial[m] : -1;
                // The fallback takes the lowest equivalent distance (Item1). Strict < sends ties
                // to the lower dump index, and d stays -1 when every dump is unreachable.
                if (d < 0)
                {
                    var best = double.PositiveInfinity;
                    for (int k = 0; k < dumps.Count; k++)
                        if (reach[k].Item1 < best) { best = reach[k].Item1; d = k; }
                }
                // A material is dropped from both the totals and the legs when its assignment is
                // out of range or its dump cannot be reached.
                if (d < 0 || d >= dumps.Count || double.IsInfinity(reach[d].Item1)) continue;
                double actual = reach[d].Item2 + dFree[d];
                double equiv = reach[d].Item1 + dFree[d];
                volume[d] += vol; sumActual[d] += vol * actual; sumEquiv[d] += vol * equiv; if (counted.Add(d)) blockCount[d]++;
                // The block's own fields follow its largest material. For example, 30 m³ to dump 0
                // and 70 m³ to dump 1 set Dump to 1, and on a tie the earlier material keeps it.
                if (vol > dominant) { dominant = vol; b.Dump = d; b.Access = reach[d].Item3; b.Actual = actual; b.Equivalent = equiv; }
                // this material's own trip, onto its dump
                legs.Add(new HaulLeg(b, m, d, vol, reach[d].Item3, actual, equiv));
            }
        }

        var result = new List<HaulSummary>();
        for (int k = 0; k < dumps.Count; k++)
            if (volume[k] > 0)
                result.Add(new HaulSummary(dumps[k].Name, volume[k], sumActual[k] / volume[k], sumEquiv[k] / volume[k], blockCount[k]));
        return result;
    }

    /// <summary>True when every vertex of the lines lies at one elevation, within the tolerance;
    /// false when there are no vertices.</summary>
    public static bool IsFlat(IEnumerable<IReadOnlyList<P3>> lines, double tol = 1e-6)
    {
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (var line in lines)
            foreach (var p in line) { lo = Math.Min(lo, p.Z); hi = Math.Max(hi, p.Z); }
        // lo <= hi fails only when no vertex was seen, because lo and hi then still hold their
        // infinite starting values.
        return lo <= hi && hi - lo < tol;
    }

    /// <summary>Volume-weighted overall (avgActual, avgEquiv); (0,0) if no volume.</summary>
    public static (double AvgActual, double AvgEquivalent) Overall(IReadOnlyList<HaulSummary> s)
    {
        double vol = s.Sum(x => x.Volume);
        // Reweighting each dump's average by its Volume gives the same result as averaging over
        // all routed material directly.
        return vol <= 0 ? (0, 0)
            : (s.Sum(x => x.Volume * x.AvgActual) / vol, s.Sum(x => x.Volume * x.AvgEquivalent) / vol);
    }

    /// <summary>The haul road a trip walks: node from, then each step onto the neighbour the nearest-dump
    /// tree descends by (ties to the lowest index, like Reach) — summed, this is eqToTarget[from].</summary>
    public static List<int> Path(RoadNetwork net, double[] eqToTarget, int from,
        IReadOnlyList<GradeFactor> factors, bool slopeLength)
    {
        var path = new List<int> { from };
        int cur = from;
        var seen = new HashSet<int> { from };
        // The walk ends at the dump, where the tree value is effectively zero. It also ends when a
        // node has no neighbour or when a node repeats, so a cycle cannot loop forever.
        while (eqToTarget[cur] > 1e-9)
        {
            int next = -1; double best = double.PositiveInfinity;
            foreach (int j in net.Adj[cur])
            {
                var a = net.Nodes[cur]; var b = net.Nodes[j];
                // Plan length is floored at 1e-9, so rise / plan never divides by zero for nodes
                // stacked vertically.
                double plan = Math.Max(Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), 1e-9);
                double rise = b.Z - a.Z;
                // Each step is priced the way the tree is: slope or plan length times the grade
                // factor, plus the neighbour's remaining distance. Strict < keeps the first tied
                // neighbour in Adj order.
                double cost = (slopeLength ? Math.Sqrt(plan * plan + rise * rise) : plan) * GradeFactor.For(factors, rise / plan) + eqToTarget[j];
                if (cost < best) { best = cost; next = j; }
            }
            if (next < 0 || !seen.Add(next)) break;
            path.Add(next); cur = next;
        }
        return path;
    }
}
