namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Một đường đồng mức: cao độ, các điểm X/Y (đơn vị mét), có đóng kín hay không, có là đường cái hay không.
/// </summary>
public sealed record ContourLine(double Level, List<(double X, double Y)> Points, bool Closed, bool Major);
