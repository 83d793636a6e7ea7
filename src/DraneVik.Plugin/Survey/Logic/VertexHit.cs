namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Kết quả bắt đỉnh: loại, chỉ số, tham số <c>T</c>, tọa độ, cao độ nội suy và khoảng cách.</summary>
public readonly record struct VertexHit(VertexHitKind Kind, int Index, double T, double X, double Y, double InterpolatedZ, double Distance);
