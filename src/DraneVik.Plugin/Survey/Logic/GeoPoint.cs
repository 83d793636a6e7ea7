namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Tọa độ trắc địa: vĩ độ B (°), kinh độ L (°), độ cao H (m).</summary>
public readonly record struct GeoPoint(double B, double L, double H);

/// <summary>Tọa độ không gian vuông góc mét.</summary>
public readonly record struct Xyz(double X, double Y, double Z);
