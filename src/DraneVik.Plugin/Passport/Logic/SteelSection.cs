namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>Một dòng của bảng tiết diện thép.</summary>
public sealed record SteelSection(
    string Code,
    string Kind,
    double H, double B,
    double Web,
    double Flange,
    double MassPerM,
    string Note);
