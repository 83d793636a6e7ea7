/*
 * The record holds the caller's own list objects, so anything later added to or removed from them
 * changes Total.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Single record describing the cleaning operations to perform.</summary>
public sealed record CleanPlan(
    List<ObjectId> Duplicates,
    List<ObjectId> ZeroLength,
    List<(ObjectId Id, int Index)> VertexFix,
    double Tol)
{
    /// <summary>
    /// Recounted on every read, and each list entry counts as one fix: 2 duplicates, 1 zero-length
    /// and 3 vertex fixes give 6.
    /// </summary>
    public int Total => Duplicates.Count + ZeroLength.Count + VertexFix.Count;
}
