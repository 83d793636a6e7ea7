/*
 * Immutable summary of one road build: inputs, counts, volumes, notes and message.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.MineRoad;

/// <summary>
/// Record equality compares Notes by list reference, not by contents.
/// </summary>
public sealed record Road3dReport(
    string Surface,
    string Base,
    int Lines,
    int Sections,
    int Triangles,
    double Cut,
    double Fill,
    IReadOnlyList<string> Notes,
    string Message);
