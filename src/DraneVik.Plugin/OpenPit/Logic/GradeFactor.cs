/*
 * Maps a road grade to a volume factor through a table of percent bands, each with separate
 * ascending and descending factors. Examples builds a fresh sample table on each call, and For
 * chooses the band and the sign-dependent factor.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// A grade threshold band: the smallest band whose MaxGrade is &gt;= |grade| (in %) supplies the
/// volume factor, applied by sign: non-negative grade → Up factor, negative grade → Down factor.
/// </summary>
public sealed class GradeFactor
{
    /// <summary>Inclusive band limit in percent (e.g. 2.0 means bands up to 2% grade).</summary>
    public double MaxGrade { get; set; }

    /// <summary>Factor applied when grade &gt;= 0 (ascending).</summary>
    public double Up { get; set; } = 1.0;

    /// <summary>Factor applied when grade &lt; 0 (descending).</summary>
    public double Down { get; set; } = 1.0;

    /// <summary>A sample band table.</summary>
    public static List<GradeFactor> Examples()
    {
        return new List<GradeFactor>
        {
            new() { MaxGrade = 2, Up = 1.0, Down = 1.0 },
            new() { MaxGrade = 4, Up = 1.1, Down = 1.0 },
            new() { MaxGrade = 6, Up = 1.2, Down = 1.0 },
            new() { MaxGrade = 8, Up = 1.35, Down = 1.05 },
            new() { MaxGrade = 10, Up = 1.5, Down = 1.1 },
            new() { MaxGrade = 100, Up = 1.7, Down = 1.2 },
        };
    }

    /// <summary>
    /// Resolves the volume factor for a grade (a slope value, not percent) against a band table:
    /// the smallest band with MaxGrade &gt;= |grade|*100; none covering → last band; empty → 1.0.
    /// Sign: grade &gt;= 0 → Up, otherwise → Down.
    /// </summary>
    public static double For(IReadOnlyList<GradeFactor> table, double grade)
    {
        // An empty table, like a default band, yields the neutral factor 1.0.
        if (table.Count == 0)
            return 1.0;
        var pct = Math.Abs(grade) * 100.0;
        // Sorting first makes table order irrelevant, and the 1e-9 slack keeps a value a hair over
        // a limit in that band. With Examples, grade 0.05 gives 5% → band 6 → Up 1.2, and −0.09
        // gives 9% → band 10 → Down 1.1. Grade 1.5 gives 150%, which no band covers, so the band
        // with the largest MaxGrade, 100, applies → Up 1.7.
        var band = table.OrderBy(t => t.MaxGrade).FirstOrDefault(t => pct <= t.MaxGrade + 1e-9)
                   ?? table.MaxBy(t => t.MaxGrade);
        return grade >= 0 ? band!.Up : band!.Down;
    }
}
