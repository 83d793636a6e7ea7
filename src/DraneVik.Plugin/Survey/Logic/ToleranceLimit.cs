/*
 * Holds one technical limit for checking grades or construction deviations: key, name, value,
 * unit, clause text, note, and a flag marking the band as provisional.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Hạn mức kỹ thuật dùng để kiểm độ dốc / sai lệch công trình.
/// Provisional = true: dải kiểm tạm thời.</summary>
public sealed record ToleranceLimit
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public double Value { get; init; }
    public string Unit { get; init; } = "";
    public string Clause { get; init; } = "";
    public bool Provisional { get; init; }
    public string Note { get; init; } = "";
}
