/*
 * A fault record exposes plain settable properties for System.Text.Json and leaves the computed
 * Points and Label out of serialisation. RulerFit is the immutable result that ExistingSection.Fit
 * builds.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Polyfills;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>Một đứt gãy/phay phá — ranh rãnh/phay vẽ bệ (CMD FAULT).</summary>
public sealed class GeoFault
{
    public string Name { get; set; } = "";
    public List<double[]> Trace { get; set; } = new();     // vertex [x,y] ưu tiên canh
    /// <summary>
    /// Uses the first two entries of each vertex as x and y, and skips vertices with fewer than two
    /// entries.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<(double x, double y)> Points =>
        Trace.Where(p => p.Length >= 2).Select(p => (p[0], p[1])).ToList();
    public double ZRef { get; set; }
    public double Dip { get; set; } = 70;
    public double DipAzimuth { get; set; }
    public string Kind { get; set; } = "";                 // Normal/Reverse/Strike-slip
    public double Throw { get; set; }
    public string Handle { get; set; } = "";               // nhận diện khi CẬP NHẬT
    public string Note { get; set; } = "";
    /// <summary>
    /// Name "F1", Dip 70, Kind "Normal" and Throw 12.34 give "F1 70° Normal A=12.3 m". A blank Kind
    /// and a Throw of zero or less are left out.
    /// </summary>
    [JsonIgnore]
    public string Label => $"{Name} {Dip:0.#}°" +
        (Kind.Trim().Length > 0 ? " " + Kind.Trim() : "") +
        (Throw > 0 ? $" A={Throw:0.#} m" : "");
}

/// <summary>Kết quả khớp vạch thước cao độ: độ dốc đã làm tròn về giá trị
/// chuẩn khi lệch không quá 3%, kèm độ dốc gốc.</summary>
/// <param name="A">Tung độ 0 của vạch thước tốt nhất (LMS), gốc để tính quãng.</param>
/// <param name="K">z* = A + K·x.</param>
/// <param name="Residual">RMS z* so với đường chỉ phương (chất lượng vạch).</param>
public sealed record RulerFit(
    double A, double K, int Count, double Residual,
    double MinZ, double MaxZ, string Layer)
{
    /// <summary>
    /// Defaults to K when it is not set.
    /// </summary>
    public double RawK { get; init; } = K;     // K trước làm tròn
}
