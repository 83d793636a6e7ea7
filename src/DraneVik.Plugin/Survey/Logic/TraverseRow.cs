namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một hàng của bảng tính đường chuyền.</summary>
public sealed record TraverseRow(
    /// <summary>Tên điểm.</summary>
    string Name,
    /// <summary>Góc đo β — null = không đo.</summary>
    double? Beta,
    /// <summary>Số hiệu chỉnh góc.</summary>
    double VBeta,
    /// <summary>Góc sau hiệu chỉnh β + V.</summary>
    double? BetaAdj,
    /// <summary>Phương vị cạnh.</summary>
    double? Az,
    /// <summary>Chiều dài cạnh đã đo — null = không có cạnh.</summary>
    double? Dist,
    /// <summary>Số gia ΔN chưa hiệu chỉnh.</summary>
    double? DN,
    /// <summary>Số gia ΔE chưa hiệu chỉnh.</summary>
    double? DE,
    /// <summary>Số hiệu chỉnh ΔN.</summary>
    double VN,
    /// <summary>Số hiệu chỉnh ΔE.</summary>
    double VE,
    /// <summary>Vị trí sau hiệu chỉnh.</summary>
    NE Pos,
    /// <summary>True với điểm đã biết toạ độ.</summary>
    bool Known);
