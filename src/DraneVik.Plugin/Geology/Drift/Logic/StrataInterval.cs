/*
 * Describes one interval of a stratigraphic column between a bottom and a top elevation, with its
 * rock code, seam label, note, and a dip and dip azimuth that may be left unset.
 */
namespace DraneVik.Plugin.Features.Geology.Drift.Logic;

/// <summary>Một đoạn địa tầng trên cột: khoảng cao độ [m], mã lớp và vỉa.</summary>
public sealed class StrataInterval
{
    public double From { get; set; }          // z đáy [m]
    public double To { get; set; }            // z nóc [m]
    public int Code { get; set; }             // mã nham thạch
    public string Seam { get; set; } = "";    // ký hiệu vỉa
    public string Note { get; set; } = "";    // ghi chú
    public double? Dip { get; set; }          // góc dốc [°]
    public double? DipAzimuth { get; set; }   // phương vị hướng dốc [°]
}
