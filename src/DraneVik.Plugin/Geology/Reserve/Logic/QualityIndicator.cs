using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>A coal quality indicator besides ash, averaged by thickness like Ak; samples and results
/// key its values by Code.</summary>
public sealed class QualityIndicator
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";

    /// <summary>Column header: the code with its unit, such as "W (%)".</summary>
    public string Header => Unit.Length > 0 ? $"{Code} ({Unit})" : Code;

    /// <summary>A new list of the usual indicators: moisture, volatile matter, calorific value and sulphur.</summary>
    public static List<QualityIndicator> Defaults() =>
    [
        new() { Code = "W", Name = "Độ ẩm", Unit = "%" },
        new() { Code = "V", Name = "Chất bốc", Unit = "%" },
        new() { Code = "Q", Name = "Nhiệt lượng", Unit = "cal/g" },
        new() { Code = "S", Name = "Lưu huỳnh", Unit = "%" },
    ];
}
