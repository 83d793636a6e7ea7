namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// One hole extracted from a KhoanLodNoc block. <c>CollarZ</c> is the surface
/// position Z of the hole; <c>Row</c> is the row number used to group holes;
/// <c>WManual</c> is set only when the burden is given manually.
/// </summary>
public sealed record BurdenHole(
    string Name,
    double X, double Y, double CollarZ,
    double? Depth = null,
    int Row = 0,
    double Inclination = 90.0,
    double? Azimuth = null,
    double? WManual = null);
