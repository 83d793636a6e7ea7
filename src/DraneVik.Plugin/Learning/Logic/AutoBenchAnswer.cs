/*
 * Record bundling a bench count, top height, cut, floor area and reached flag.
 */
namespace DraneVik.Plugin.Features.Learning.Logic;

public sealed record AutoBenchAnswer(int Benches, double TopZ, double Cut, double FloorArea,
    bool Reached);
