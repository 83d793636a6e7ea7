/*
 * Records for a named drift and its referenced faces; Azimuth is nullable, so a face may carry
 * none.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Geology.Drift.UI
{
    // A referenced drift face (index, label, station, date, optional azimuth)
    // and a named drift holding its faces.
    public sealed record DriftFaceRef(int Index, string Label, double Station, string Date, double? Azimuth);
    public sealed record DriftRef(string Name, IReadOnlyList<DriftFaceRef> Faces);
}
