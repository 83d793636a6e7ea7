/*
 * Immutable result of one bench-plan run: surface name, counts, cut and fill volumes, warnings,
 * and message.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit;

internal sealed record BenchPlanReport(
    string Surface,
    int Benches,
    int CutDaylight,
    int FillDaylight,
    int Edges,
    int Ticks,
    double Cut,
    double Fill,
    List<string> Warnings,
    string Message);
