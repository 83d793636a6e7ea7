/*
 * Carries one block's reserve result: each dip, thickness and density used sits beside the source
 * it came from, along with the block's boreholes, problems and extra named values.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>
/// Блок бойынша қор есептеу қорытындысы.
///
/// Құрылымы:
///   • шаманың өзі + қайсы мәннен (DipFrom/ThicknessFrom/DensityFrom) алынған;
///   • Problems — есептеу кезінде табылған мәселелер тізімі;
///   • Extra — қосымша атаулы шамалар;
///   • Volume/Tonnes — ештеңе шықпай тұрса null.
/// </summary>
public sealed record ReserveRow(
    ReserveBlock Block,
    double PlanArea,
    double? DipUsed,
    string DipFrom,
    double? TrueArea,
    double? ThicknessUsed,
    string ThicknessFrom,
    double? Volume,
    double? DensityUsed,
    string DensityFrom,
    double? Tonnes,
    double? AshUsed,
    List<BlockHole> Holes,
    List<string> Problems,
    IReadOnlyDictionary<string, double> Extra)
{
    /// <summary>
    /// Success rests on tonnage alone, so a row with a volume but no tonnes still counts as failed.
    /// </summary>
    public bool Ok => Tonnes != null;
}
