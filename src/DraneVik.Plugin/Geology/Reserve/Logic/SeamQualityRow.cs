/*
 * Immutable record for one seam intercept in a hole, holding measured depths, points, parting and
 * sampling figures, with manual thickness and ash overriding the calculated ones. Extra holds
 * further named numeric indicators and starts as an empty dictionary.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic
{
    /// <summary>
    /// Overrides apply per value: ThicknessManual 2.1 with ThicknessCalc 2.4 gives Thickness 2.1,
    /// and a null manual value gives 2.4. Ash is null only when AshManual and AshCalc are both
    /// null.
    /// </summary>
    public sealed record SeamQualityRow(
        string Hole,
        string Seam,
        double Roof,
        double Floor,
        BorePoint RoofPt,
        BorePoint FloorPt,
        BorePoint MidPt,
        double Total,
        double Parting,
        int PartingCount,
        double ThicknessCalc,
        double? AshCalc,
        int SampleCount,
        double SampledLength,
        double? Dip,
        double? DipDepth,
        double? ThicknessManual,
        double? AshManual,
        string Note)
    {
        /// <summary>Эффективная мощность для расчёта (ручная или расчётная).</summary>
        public double Thickness => ThicknessManual ?? ThicknessCalc;

        /// <summary>Результирующая зольность: ручная, если задана, иначе расчётная.</summary>
        public double? Ash => AshManual ?? AshCalc;

        /// <summary>
        /// Доп. скалярные поля для показателей алгоритма.
        /// </summary>
        public IReadOnlyDictionary<string, double> Extra { get; init; } = new Dictionary<string, double>();
    }
}
