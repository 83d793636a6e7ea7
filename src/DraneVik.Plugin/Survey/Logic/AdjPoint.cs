/*
 * Immutable records describe survey points and the field observations between them. Observations
 * refer to points only by name strings, so each From, To, At, Back or Fore value links to a point
 * only through matching an AdjPoint.Name. Every observation has an Off flag that marks it as
 * switched off while keeping it in the data. String members default to empty rather than null.
 */
namespace DraneVik.Plugin.Features.Survey.Logic
{
    public sealed record AdjPoint
    {
        public string Name { get; init; } = "";
        public double? N { get; init; }
        public double? E { get; init; }
        public double? H { get; init; }

        /// <summary>
        /// Derived from N and E, so it is left out of JSON; a point with only H, or with just one
        /// plan coordinate, gives false.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool KnownPlan => N.HasValue && E.HasValue;
    }

    public sealed record AngleObs
    {
        public string Back { get; init; } = "";
        public string At { get; init; } = "";
        public string Fore { get; init; } = "";
        public double Deg { get; init; }
        public bool Off { get; init; }
    }

    public sealed record DistObs
    {
        public string From { get; init; } = "";
        public string To { get; init; } = "";
        public double Dist { get; init; }
        public bool Off { get; init; }
    }

    public sealed record AzimuthObs
    {
        public string From { get; init; } = "";
        public string To { get; init; } = "";
        public double Deg { get; init; }
        public AzimuthKind Kind { get; init; }
        public bool Off { get; init; }
    }

    /// <summary>One reading of a round (<c>D</c>): the bearing of station
    /// <see cref="To"/> as read from occupied <see cref="At"/>
    /// (orientation removed), observed in <see cref="Set"/>.</summary>
    public sealed record DirectionObs
    {
        public string At { get; init; } = "";
        /// <summary>
        /// Defaults to "1", so readings created without a set label all share one set.
        /// </summary>
        public string Set { get; init; } = "1";
        public string To { get; init; } = "";
        public double Deg { get; init; }
        public bool Off { get; init; }
    }

    /// <summary>Native slope reading (<c>S</c>).</summary>
    public sealed record SlopeObs
    {
        public string From { get; init; } = "";
        public string To { get; init; } = "";
        public double SD { get; init; }
        public double Zenith { get; init; }
        public double HI { get; init; }
        public double HT { get; init; }
        public bool Off { get; init; }
    }
}
