/*
 * Data for batch pairing of slope crest lines with toe lines: the input polylines, each crest-toe
 * pair with its average distance and flags, and the leftover lines.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    public sealed record TaluyBatchLine(string Id, string Layer,
        IReadOnlyList<(double X, double Y)> Xy, bool Closed, double? Z);

    public sealed record TaluyPair(string CrestId, string ToeId, double AvgDistance,
        bool SameLayerKey, bool Shared, bool Ambiguous, string AlternativeToeId);

    public sealed record TaluyBatchResult(List<TaluyPair> Pairs, List<string> UnpairedCrests,
        List<string> UnusedToes, List<string> Unknown, double MaxDistance, double TypicalRun);
}
