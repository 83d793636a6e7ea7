/*
 * Holds a drift's signed slope, entry side and entry offset, and sorts the slope into the
 * passport's drift kinds. DriftFurniture reads Steep, ChuteSide and Offset to place the entry
 * fittings.
 */
namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>
/// Engineered entry for drift works (mine passport): the chute-in, the loader access, the steps and the
/// handrail depend on which side the entry is cut and how far it sits from the wall.
/// <para>
/// Slope &gt; 15 degrees is the passport's "lo thuong", below -15 degrees the "lo ngam"; within
/// +/-0.05 degrees the road counts as level.
/// </para>
/// </summary>
public sealed class DriftSetup
{
    /// <summary>Passport threshold: steep means an absolute slope strictly greater than 15 degrees.</summary>
    public const double SteepLimit = 15;

    /// <summary>Signed: positive rises in the road direction, negative falls.</summary>
    public double Slope { get; set; }
    /// <summary>Side the entry is cut on.</summary>
    public Side ChuteSide { get; set; } = Side.Phai;

    /// <summary>
    /// Distance of the entry from the road centre line; clamped at drawing time.
    /// </summary>
    public double Offset { get; set; } = 200;

    /// <summary>
    /// The test is strict, so exactly 15 degrees is not steep, and KindName agrees.
    /// </summary>
    public bool Steep => Math.Abs(Slope) > SteepLimit;

    /// <summary>
    /// The arms are tested in order: steep classes first, then the level band, then the sign. For
    /// example, 15 gives "Lò dốc lên", 0.03 gives "Lò bằng" and -20 gives "Lò ngầm".
    /// </summary>
    public string KindName => Slope switch
    {
        > SteepLimit => "Lò thượng",
        < -SteepLimit => "Lò ngầm",
        _ when Math.Abs(Slope) < 0.05 => "Lò bằng",     // +/-0.05 deg counts level
        > 0 => "Lò dốc lên",
        _ => "Lò dốc xuống",
    };

    /// <summary>
    /// Each call builds a new instance, so specs that default to it never share a mutable setup.
    /// </summary>
    public static DriftSetup Flat() => new() { Slope = 0, ChuteSide = Side.Trai, Offset = 900 };
}
