/*
 * Holds one computed traverse: its rows, angle count, closures and total length, all filled in by
 * the caller. FS, Sides and RelT are worked out on each read from FN/FE, Rows and SumS. While FN
 * is NaN, FS is NaN as well, and RelT returns PositiveInfinity because the NaN comparison fails.
 * An exact closure (FS ≤ 1e-12) also gives PositiveInfinity.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Kết quả tính một đường chuyền.
/// </summary>
public sealed class TraverseResult
{
    /// <summary>Dạng đường chuyền; phù hợp thiếu/có phương vị cuối là hai trường hợp khác nhau.</summary>
    public TraverseType Type { get; init; }
    /// <summary>
    /// Every type not listed, including any added later, falls to the last label.
    /// </summary>
    public string TypeName => Type switch
    {
        TraverseType.Connecting => "Đường chuyền phù hợp",
        TraverseType.Closed     => "Đường chuyền khép kín",
        TraverseType.ConnectingNoEndAzimuth => "Đường chuyền phù hợp (không có phương vị khép)",
        _                       => "Đường chuyền treo",
    };
    /// <summary>Tên điểm đầu.</summary>
    public string StartRef { get; init; } = "";
    /// <summary>Tên điểm cuối.</summary>
    public string EndRef { get; init; } = "";
    /// <summary>
    /// Get-only but mutable; the caller adds rows in station order, and PredictedClosure reads the
    /// last one as the end point.
    /// </summary>
    public List<TraverseRow> Rows { get; } = new();
    /// <summary>Số góc — dùng cho công thức khép góc.</summary>
    public int AngleCount { get; set; }
    /// <summary>f_β (giây) — NaN nếu lưới không đo góc.</summary>
    public double FBeta { get; set; } = double.NaN;
    /// <summary>f_N (m).</summary>
    public double FN { get; set; } = double.NaN;
    /// <summary>f_E (m).</summary>
    public double FE { get; set; } = double.NaN;
    /// <summary>f_S = √(f_N² + f_E²).</summary>
    public double FS => double.IsNaN(FN) ? double.NaN : Math.Sqrt(FN * FN + FE * FE);
    /// <summary>Số cạnh có chiều dài đo.</summary>
    public int Sides => Rows.Count(r => r.Dist != null);
    /// <summary>Tổng chiều dài [S].</summary>
    public double SumS { get; set; }
    /// <summary>1/(f_S/[S]) — độ khép toạ độ tương đối.</summary>
    public double RelT => FS > 1e-12 ? SumS / FS : double.PositiveInfinity;
}
