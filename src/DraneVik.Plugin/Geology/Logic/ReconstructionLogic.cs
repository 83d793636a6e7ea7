/*
 * Records hold a drawn section: each hole keeps its collar, trace, strips and the seams it meets,
 * and each seam band keeps roof and floor lines as (X, depth) pairs plus the holes it crosses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DraneVik.Plugin.Features.Geology.Logic
{
    // ── A seam penetrating one hole, placed on the section.
    public sealed record SectionSeam(SeamHit Hit, SectionPoint Roof, SectionPoint Floor);

    // ── One hole as it appears on the section.
    public sealed record SectionHole(Borehole Hole, SectionPoint Collar,
        double MinOffset, List<SectionPoint> Trace, List<SectionStrip> Strips,
        List<SectionSeam> Seams)
    {
        /// <summary>
        /// The last trace point is the bottom; an empty trace falls back to the collar.
        /// </summary>
        public SectionPoint Bottom => Trace.Count > 0 ? Trace[Trace.Count - 1] : Collar;
    }

    // ── One seam traced end to end, with its roof and floor lines and the holes it passes.
    public sealed record SeamBand(string Seam,
        List<(double X, double DepthM)> Roof, List<(double X, double DepthM)> Floor,
        List<string> Holes)
    {
        /// <summary>
        /// The roof followed by the reversed floor forms one closed outline, so both lists must run
        /// in the same X order.
        /// </summary>
        public double Area => GeoSection.PolygonArea(Roof.Concat(Enumerable.Reverse(Floor)).ToList());
    }
}
