namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>One cross-section cutting line: its name, station, end points, length, azimuth and distance from the previous one.</summary>
public sealed record SectionParam(string Name, double Station, double X1, double Y1, double X2, double Y2, double Length, double Azimuth, double? FromPrev);
