namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Kind of a measured azimuth.</summary>
public enum AzimuthKind
{
    Grid,
    Gyro,
    /// <summary>A gyro azimuth on a line of known grid azimuth, which calibrates the gyro.</summary>
    GyroCalibration,
}
