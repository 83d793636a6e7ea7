/*
 * Classifies coordinate pairs by counting the rows that fall inside a latitude/longitude window
 * and the rows inside a projected-metre window. It reports a system only when at least 80 percent
 * of all rows agree.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

public enum CoordGuess { Unknown, Wgs84, Vn2000 }

/// <summary>
/// Detect whether a column pair holds WGS84 or VN2000 projected values from the
/// numbers alone.
/// </summary>
/// <remarks>
/// Magnitudes do not overlap: latitude and longitude stay in 8-24 and 102-110,
/// while VN2000 metres run to six or seven digits. Column names cannot be trusted -
/// many exports write "Long/Lat" while holding projected metres.
/// </remarks>
public static class CoordGuesser
{
    public static CoordGuess Guess(IReadOnlyList<(double A, double B)> rows)
    {
        if (rows.Count == 0) return CoordGuess.Unknown;
        int wgs = rows.Count(r => r.A is >= 8 and <= 24 && r.B is >= 102 and <= 110);
        int vn = rows.Count(r => r.A is >= 900_000 and <= 2_700_000 && r.B is >= 100_000 and <= 900_000);
        // With 10 rows, 8 rows in the window pass because 8 >= 8.0, but 7 give Unknown. Blank or
        // mixed rows count against both systems.
        if (wgs >= rows.Count * 0.8) return CoordGuess.Wgs84;
        if (vn >= rows.Count * 0.8) return CoordGuess.Vn2000;
        return CoordGuess.Unknown;
    }
}
