/*
 * Supplies a small push distance and a coordinate round-off tolerance that scales with the
 * coordinate's size, with 1e-6 as the floor.
 */
using System;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

internal static class VerticalStep
{
    public const double Push = 0.001;

    /// <summary>
    /// Near-zero tolerance for a coordinate: at least 1e-6, growing with the coordinate's
    /// magnitude so large projected coordinates are not judged below their own round-off.
    /// </summary>
    public static double BackTol(double coordinate) => Math.Max(1e-06, Math.Abs(coordinate) * 1e-11);
}
