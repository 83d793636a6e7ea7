/*
 * Stores a named local coordinate system as four persisted coefficients, an optional M0 and a
 * point count, and builds a Helmert2D from the coefficients on demand.
 */
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

// Hệ đo cục bộ đăng ký bằng nắn tương tự đồng dạng (Helmert 2D) từ các điểm gốc — không làm méo
// dữ liệu: tọa độ đo chỉ được đổi hệ để khớp bản đồ.
public sealed record LocalSystem
{
    public string Name { get; init; } = "Hệ giả định";
    public double A { get; init; } = 1;
    public double B { get; init; }
    public double C { get; init; }
    public double D { get; init; }
    public double? M0 { get; init; }
    public int Points { get; init; }

    /// <summary>
    /// JSON skips this, so only the coefficients are saved, and each read builds a new instance.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Helmert2D Transform => new(A, B, C, D);
}
