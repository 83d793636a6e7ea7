/*
 * The result of composing a bench: the base line with its chain values, the two side edges, rings
 * drawn above and below, the slope bands, the up and down breaklines and any warnings.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Một vành vẽ quanh mặt tầng.</summary>
public sealed record BenchRing(List<P3> Pts, BenchRingRole Role, int Side, bool Up, int Level);

/// <summary>Cả một dải taluy — cùng loại, cùng chiều cao/độ dốc, giữa hai đường cắt ngang cao độ.</summary>
public sealed record BenchBand(List<P3> Top, List<P3> Bottom, double Run, bool Up);

public sealed class BenchShape
{
    public List<P3> Base { get; init; } = new();
    public double[] Chain { get; init; } = Array.Empty<double>();
    public List<P3> LeftEdge { get; init; } = new();
    public List<P3> RightEdge { get; init; } = new();
    /// <summary>
    /// The collection properties have getters only, so builders add to these lists rather than
    /// replace them.
    /// </summary>
    public List<BenchRing> UpRings { get; } = new();
    public List<BenchRing> DownRings { get; } = new();
    public List<BenchBand> Bands { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<Breakline> UpLines { get; } = new();
    public List<Breakline> DownLines { get; } = new();
}
