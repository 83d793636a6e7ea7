/*
 * Pairs a handle string with bench-plan options, both starting non-null.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

public sealed class BenchPlanRecord
{
    public string Handle { get; set; } = "";

    public BenchPlanOptions Options { get; set; } = new BenchPlanOptions();
}
