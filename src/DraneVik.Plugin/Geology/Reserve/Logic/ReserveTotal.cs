namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>
/// Қабат пен санат бойынша қор жиыны.
/// </summary>
public sealed record ReserveTotal(
    string Seam,
    string Category,
    int Blocks,
    double PlanArea,
    double TrueArea,
    double Volume,
    double Tonnes);
