namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Nhãn gắn ngoài đường cắt, xoay dọc theo đường.
/// </summary>
public readonly record struct PlanLabel(double X, double Y, double Rotation, double Nx, double Ny);

/// <summary>
/// Dấu cắt trên plan: nét cắt và mũi tên hướng nhìn.
/// </summary>
public sealed record PlanCutMark(
    (double X, double Y) StrokeFrom, (double X, double Y) StrokeTo,
    (double X, double Y) ArrowA, (double X, double Y) ArrowB, (double X, double Y) ArrowTip,
    double Ox, double Oy, double Clear);
