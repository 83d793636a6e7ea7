namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>Một dòng cột địa chất của lỗ khoan: chiều sâu (m), độ lệch ngang (m), phương vị (°), mã lớp + lớp/than.</summary>
public sealed class BoreRow { public double Depth { get; set; } public double Deviation { get; set; } public double Azimuth { get; set; } public int Code { get; set; } public string Seam { get; set; } = ""; }

/// <summary>Một lần đo độ dốc: góc dốc (°) tại một chiều sâu.</summary>
public sealed class DipReading { public double Dip { get; set; } public double Depth { get; set; } }
