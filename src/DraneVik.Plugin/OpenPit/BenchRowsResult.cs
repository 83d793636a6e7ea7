/*
 * Immutable records for a bench-row drawing run: the base line it starts from and the report of
 * counts, drawn entities and warnings.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

internal sealed record BenchRowsBase(ObjectId Id, BenchLineInput Line, string Layer,
                                      double Z, bool Sloped, double MinZ, double MaxZ);

internal sealed record BenchRowsReport(int Requested, int Benches,
    List<(ObjectId Id, BenchRow Spec)> Drawn, int ToeSign,
    List<string> Warnings, string Message)
{
    /// <summary>
    /// Rebuilt from Drawn on each access; keeps the original order and drops toe entries.
    /// </summary>
    public List<ObjectId> Crests =>
        Drawn.Where(d => !d.Spec.IsToe).Select(d => d.Id).ToList();
}
