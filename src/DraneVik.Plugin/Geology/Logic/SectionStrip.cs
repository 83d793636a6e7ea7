namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>Vị trí một điểm so với đường mặt cắt: S là lý trình dọc tuyến, Offset là độ lệch ngang.</summary>
public readonly record struct StationOffset(double S, double Offset);

/// <summary>Một điểm trên mặt cắt: độ sâu trong lỗ khoan, lý trình S, độ lệch Offset và cao độ Z.</summary>
public readonly record struct SectionPoint(double Depth, double S, double Offset, double Z);

/// <summary>Một lớp trên mặt cắt: khoảng lớp của lỗ khoan kèm điểm nóc và điểm đáy.</summary>
public sealed record SectionStrip(BoreInterval Interval, SectionPoint Top, SectionPoint Bottom);
