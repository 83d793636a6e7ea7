/*
 * Immutable records hold a laid-out support's bars, gongs, ties and per-side heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Passport.Logic;

public sealed record SupportTie(TiePlace Place, TieKind Kind, V2 Center, V2 Normal);

public sealed record SupportAssemblyResult(SupportProfile Profile, AssemblyState State, AssemblyOptions Options,
    IReadOnlyList<SupportBar> Bars, IReadOnlyList<SupportGong> Gongs, IReadOnlyList<SupportTie> Ties,
    double Overlap, double JointArcLeft, double JointArcRight)
{
    /// <summary>
    /// Returns the first bar of kind k in list order, or null if none; later bars of that kind are
    /// ignored.
    /// </summary>
    public SupportBar? Bar(BarKind k) => Bars.FirstOrDefault(b => b.Kind == k);
}

public sealed record SupportSideHeights(double Bottom, double Top, double ColumnTop, double CrownBottom,
    IReadOnlyList<double> Gongs, IReadOnlyList<double> VangHeights, IReadOnlyList<double> GiangHeights)
{
    /// <summary>
    /// Defaults to an empty list, not null, when no initializer sets it.
    /// </summary>
    public IReadOnlyList<double> GiangSpans { get; init; } = Array.Empty<double>();
}
