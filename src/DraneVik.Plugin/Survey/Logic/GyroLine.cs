namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// One gyro azimuth line: the station pair, the measured azimuth, the meridian convergence
/// at the station and the resulting grid azimuth.
/// </summary>
/// <param name="From">The from-station name.</param>
/// <param name="To">The to-station name.</param>
/// <param name="Kind">Whether <see cref="Reading"/> is a plain reading or a mean azimuth.</param>
/// <param name="Reading">The azimuth, in radians.</param>
/// <param name="Convergence">The meridian convergence at the station.</param>
/// <param name="GridAzimuth">The convergence-corrected grid azimuth, in radians.</param>
/// <param name="CalibrationResidualSec">Optional — the gyro calibration residual in arc-seconds;
/// <c>null</c> when this line was not corrected.
/// </param>
public sealed record GyroLine(string From, string To, AzimuthKind Kind, double Reading, double Convergence, double GridAzimuth, double? CalibrationResidualSec = null)
{
}
