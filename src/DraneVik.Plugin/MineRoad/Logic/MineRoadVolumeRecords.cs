/*
 * Defines immutable records: per-station areas as input, and output rows that add station distance
 * and volumes.
 */
using System;

namespace DraneVik.Plugin.Features.MineRoad.Logic
{
    public sealed record VolumeRow(
        string Stake,
        double Station,
        double Cut,
        double Fill,
        double Ditch,
        double Berm,
        double Distance,
        double VCut,
        double VFill,
        double VDitch,
        double VBerm)
    {
        public double Strip { get; init; }
        public double VStrip { get; init; }
        /// <summary>
        /// Defaults to empty rather than null; record equality compares these arrays by reference,
        /// not by content.
        /// </summary>
        public double[] Layers { get; init; } = Array.Empty<double>();
        public double[] VLayers { get; init; } = Array.Empty<double>();
    }

    /// <summary>
    /// Unlike VolumeRow, Layers defaults to null here.
    /// </summary>
    public sealed record VolumeInput(
        string Name,
        double Station,
        double Cut,
        double Fill,
        double Ditch,
        double Berm,
        double Strip = 0,
        double[] Layers = null);
}
