namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// One 3D point from a LiDAR ASCII cloud with its classification (0 = unknown).
/// </summary>
public readonly record struct CloudPoint(double X, double Y, double Z, byte Class);
