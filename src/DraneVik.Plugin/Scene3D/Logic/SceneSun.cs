namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>Sun of the scene: azimuth and elevation in degrees and the moment (ISO 8601 text).</summary>
public sealed record SceneSun(double Azimuth, double Elevation, string When);
