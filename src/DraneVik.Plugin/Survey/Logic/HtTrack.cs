/*
 * Tracks a heading's advance through alert marks, each flagged done or open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed record HtTrack(NE F1
                           , NE F2
                           , DateTime? Date1
                           , DateTime? Date2
                           , double Distance
                           , List<(double Mark, bool Done)> Marks)
{
    /// <summary>
    /// Uses list order, not mark value: marks 100 and 200 done with 300 open give Next 300 and
    /// Current 200. Each is null when no mark qualifies.
    /// </summary>
    public double? Next => Marks.Where(m => !m.Done).Select(m => (double?)m.Mark).FirstOrDefault();
    public double? Current => Marks.Where(m => m.Done).Select(m => (double?)m.Mark).LastOrDefault();
}
