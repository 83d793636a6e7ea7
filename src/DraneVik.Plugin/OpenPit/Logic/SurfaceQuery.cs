/*
 * Turns surface samples into Vietnamese readouts and canvas labels: height and slope at one point,
 * cut or fill of several surfaces against the first one, the grade between two points, and grade
 * runs along a profile line. Delta and CutFill feed MultiLines and LabelLines, and Signed supplies
 * the sign convention every formatter shares. TwoPointLines and TwoPointLabel format a
 * TwoPointResult, with TextAngle deciding which way the label reads. Grades reduces a Profile to a
 * ProfileGrades that GradesLines prints. MText turns any of these line lists into one escaped
 * canvas string. Everything is static and stateless.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System.Globalization;
using DraneVik.Plugin.Features.Survey.Logic;

/// <summary>A run of the profile alignment whose grade stays on one side: <c>Grade > 0</c> climbs in S direction.</summary>
public sealed record GradeRun(double From, double To, double Grade)
{
    /// <summary>
    /// Positive for runs built by Grades, since it only creates runs whose end station lies beyond
    /// the start.
    /// </summary>
    public double Length => To - From;
}

/// <summary>Grading of a profile line along its alignment: how much of it sits on the surface,
/// the steepest climb and drop of that covered part, and the individual grade runs.</summary>
public sealed record ProfileGrades(double Length, double Covered, double GroundLength, double Climb, double Descent,
    GradeRun? MaxUp, GradeRun? MaxDown, List<GradeRun> Runs);

/// <summary>Surface interrogation: depth/grade at one point, or across several named surfaces.</summary>
public static class SurfaceQuery
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const double FlatTolerance = 0.005; // |ΔH| below this counts as a flat pad (trùng = same level)
    public const string Minus = "−";           // typographic minus for display

    /// <summary>"+1.25" / "−0.40" with a real minus sign; exact zero carries no sign.</summary>
    public static string Signed(double v, string format)
    {
        var mag = Math.Abs(v).ToString(format, Inv);
        // Parsing the formatted magnitude back catches values that round to zero at the chosen
        // precision. For example, −0.004 with "0.00" becomes "0.00", which parses to 0 and is
        // returned unsigned instead of as "−0.00".
        if (double.TryParse(mag, NumberStyles.Float, Inv, out var m) && m == 0) return mag;
        return (v < 0 ? Minus : "+") + mag;
    }

    /// <summary>
    /// Slope is a rise-over-run ratio, so the percent is slope × 100 and the angle is atan(slope);
    /// a slope of 0.1 gives "10.0 % (5.7°)". The downhill direction is appended only for a slope
    /// above 1e-9, because a flat point has no direction.
    /// </summary>
    public static string Format(double z, double slope, double az) =>
        FormattableString.Invariant($"H = {z:0.00} m · dốc {slope * 100:0.0} % ({Math.Atan(slope) * 180 / Math.PI:0.0}°)")
        + (slope > 1e-9 ? $" · hướng xuống dốc {az:0}°" : "");

    /// <summary>H at <paramref name="hit"/> minus H at the first surface (positive = fill, negative = cut).
    /// No meaningful number when either side is outside — returns null.</summary>
    public static double? Delta(SurfaceHit reference, SurfaceHit hit) =>
        reference.Inside && hit.Inside ? hit.Z - reference.Z : null;

    /// <summary>∓: verb + signed depth + reference. dh &lt; 0 (ground below the first surface) = cut, &gt; 0 = fill.</summary>
    public static string CutFill(double dh, string referenceName)
    {
        // Differences within ±0.005 m are reported as the same level rather than as a verb with a
        // near-zero depth; a dh of −0.40 gives "đào 0.40 m so với …".
        if (Math.Abs(dh) < FlatTolerance) return $"trùng {referenceName}";
        var v = Math.Abs(dh).ToString("0.00", Inv);
        return dh < 0 ? $"đào {v} m so với {referenceName}" : $"đắp {v} m so với {referenceName}";
    }

    /// <summary>Multi-surface listing lines: first surface gets H / slope / aspect; the rest get H followed by
    /// ΔH and the cut-or-fill verb, both relative to the first surface in the chain.</summary>
    public static List<string> MultiLines(IReadOnlyList<SurfaceHit> hits)
    {
        List<string> lines = [];
        if (hits.Count == 0) return lines;
        // The first hit is the reference even when it is outside; every later inside hit then gets
        // the "cannot compare" note instead of a ΔH.
        var reference = hits[0];
        for (var i = 0; i < hits.Count; i++)
        {
            var h = hits[i];
            // An outside hit gets a marker line and no comparison.
            if (!h.Inside) { lines.Add($"{h.Name}: ngoài bề mặt"); continue; }
            var s = $"{h.Name}: " + Format(h.Z, h.Slope, h.DownAzimuth);
            // Here h is known to be inside, so Delta is null only when the reference is outside. A
            // flat difference is written as plain 0.00 beside the "trùng" verb.
            if (i > 0) s += Delta(reference, h) is { } dh
                ? (Math.Abs(dh) < FlatTolerance ? $" (ΔH = 0.00 m → {CutFill(dh, reference.Name)})"
                    : $" (ΔH = {Signed(dh, "0.00")} m → {CutFill(dh, reference.Name)})")
                : $" (không so được: {reference.Name} ngoài bề mặt)";
            lines.Add(s);
        }
        return lines;
    }

    /// <summary>Compact per-surface lines for the canvas label: "name: H (ΔH against the first surface)".</summary>
    public static List<string> LabelLines(IReadOnlyList<SurfaceHit> hits)
    {
        List<string> lines = [];
        if (hits.Count == 0) return lines;
        var reference = hits[0];
        for (var i = 0; i < hits.Count; i++)
        {
            var h = hits[i];
            if (!h.Inside) { lines.Add($"{h.Name}: ngoài"); continue; }
            var s = $"{h.Name}: {h.Z.ToString("0.00", Inv)}";
            // Unlike MultiLines, an outside reference simply leaves the ΔH out of the label.
            if (i > 0 && Delta(reference, h) is { } dh)
                s += $" (ΔH {(Math.Abs(dh) < FlatTolerance ? "0.00" : Signed(dh, "0.00"))})";
            lines.Add(s);
        }
        return lines;
    }

    /// <summary>Parse "SA,SB,SC,SD" (tolerating a leading S) or a range "SA-SD" into 0-based surface indexes, kept
    /// in the order written; null when an entry is unreadable or out of range.</summary>
    public static List<int>? ParseIndexList(string? text, int count)
    {
        // Returns null for blank text or when there are no surfaces to pick from.
        if (string.IsNullOrWhiteSpace(text) || count <= 0) return null;
        var idx = new List<int>();
        foreach (var part in text.Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Every leading S or s is removed, so "S2" and "2" read the same.
            var t = part.Trim().TrimStart('S', 's');
            // The search starts at index 1 so that a minus sign on the first number is not taken
            // as a range dash. "S2-S4" gives t = "2-S4" and dash = 1, while "-3" finds no dash and
            // then fails the range check below.
            var dash = t.IndexOf('-', t.Length > 1 ? 1 : 0); // skip a leading '-' before a number
            if (dash > 0)
            {
                if (!int.TryParse(t[..dash], NumberStyles.Integer, Inv, out var a) ||
                    !int.TryParse(t[(dash + 1)..].TrimStart('S', 's'), NumberStyles.Integer, Inv, out var b))
                    return null;
                if (a < 1 || b < 1 || a > count || b > count) return null;
                // Ranges may run backwards: "4-2" yields the zero-based indexes 3, 2, 1 in that
                // order.
                var step = a <= b ? 1 : -1;
                for (var k = a; k != b + step; k += step)
                    if (!idx.Contains(k - 1)) idx.Add(k - 1);
            }
            else
            {
                if (!int.TryParse(t, NumberStyles.Integer, Inv, out var v) || v < 1 || v > count) return null;
                if (!idx.Contains(v - 1)) idx.Add(v - 1);
            }
        }
        // Input made only of separators collects nothing and returns null, as does a bad entry.
        return idx.Count > 0 ? idx : null;
    }

    /// <summary>Two edit-box corners (heights null when that point is outside the surface).</summary>
    public static TwoPointResult TwoPoint(double ax, double ay, double? ha, double bx, double by, double? hb) =>
        new(ax, ay, bx, by, ha, hb);

    /// <summary>Surveyor azimuth (clockwise from +Y) of A→B as the box will actually show it (rounded to seconds).</summary>
    public static string AzimuthText(double azimuth) =>
        Survey.Logic.Angle.ToDms(Survey.Logic.Angle.Norm360(Math.Round(azimuth * 3600.0) / 3600.0), 0);

    /// <summary>Chat/info lines for a two-point query: coordinates and heights of A and B, lengths, ΔH and the A→B grade.</summary>
    public static List<string> TwoPointLines(TwoPointResult r)
    {
        string H(double? h) => h is { } hv ? $"H = {hv.ToString("0.00", Inv)} m" : "ngoài bề mặt";
        // The printed X takes the drawing's Y coordinate and the printed Y takes the drawing's X.
        List<string> lines =
        [
            FormattableString.Invariant($"A: X = {r.Ay:0.000}  Y = {r.Ax:0.000}  {H(r.Ha)}"),
            FormattableString.Invariant($"B: X = {r.By:0.000}  Y = {r.Bx:0.000}  {H(r.Hb)}"),
        ];
        var az = "phương vị A→B = " + AzimuthText(r.Azimuth);
        if (r.HasHeights)
        {
            lines.Add(FormattableString.Invariant($"Dài bằng L = {r.Horizontal:0.00} m · dài nghiêng = {r.SlopeLength:0.00} m · ΔH = ") + Signed(r.DeltaH, "0.00") + " m");
            // The grade is shown three ways; a grade of 0.025 prints as "+2.5 % = +25 ‰".
            lines.Add("Độ dốc A→B: i = " + Signed(r.Grade * 100, "0.0") + " % = " + Signed(r.Grade * 1000, "0") + " ‰ ("
                + Signed(r.Degrees, "0.00") + "°) · " + az);
        }
        else
        {
            lines.Add(FormattableString.Invariant($"Dài bằng L = {r.Horizontal:0.00} m · {az}"));
            // In this branch at least one height is missing, so a present Ha means B is the point
            // off the surface, and vice versa.
            lines.Add("Không tính được độ dốc: "
                      + (r.Ha.HasValue ? "B" : r.Hb.HasValue ? "A" : "A và B") + " nằm ngoài bề mặt.");
        }
        return lines;
    }

    /// <summary>Readable text angle on the canvas for the A→B line, plus whether that angle runs against A→B
    /// so the text reads from B to A.</summary>
    public static double TextAngle(double ax, double ay, double bx, double by, out bool reversed)
    {
        // This is the drawing direction of A→B in radians, measured counterclockwise from +X.
        var raw = Math.Atan2(by - ay, bx - ax);
        var rot = SlopeArrows.ReadableAngle(raw);
        // IEEERemainder wraps the difference into [−π, π]. A gap over 90° means the readable angle
        // turned the text around, so it reads from B to A. For example, raw = 170° and rot = −10°
        // give a 180° gap, so reversed is true.
        reversed = Math.Abs(Math.IEEERemainder(raw - rot, 2 * Math.PI)) > Math.PI / 2;
        return rot;
    }

    /// <summary>Canvas label: A→B measurements (never the ΔH/cut-or-fill verbs); the grade's sign is flipped when the
    /// text reads reversed.</summary>
    public static string TwoPointLabel(TwoPointResult r, bool reversed)
    {
        var dist = "L = " + r.Horizontal.ToString("0.00", Inv) + " m";
        if (!r.HasHeights) return dist;
        // The signs are negated so the label matches its reading direction: a climb from A to B
        // reads as a drop when the text runs from B to A.
        var g = reversed ? -r.Grade : r.Grade;
        var deg = reversed ? -r.Degrees : r.Degrees;
        return "i = " + Signed(g * 100, "0.0") + " % (" + Signed(deg, "0.00") + "°) · " + dist +
               " · Lnghiêng = " + r.SlopeLength.ToString("0.00", Inv) + " m";
    }

    /// <summary>Grade the profile along its alignment over its covered parts; the part off the surface counts only
    /// in the line's total length.</summary>
    public static ProfileGrades Grades(Profile p, double minRun = 0.5)
    {
        List<GradeRun> runs = [];
        double covered = 0, ground = 0, climb = 0, descent = 0;
        // Each part is a separate stretch of the line on the surface. Because first resets per
        // part, runs never merge across a gap.
        foreach (var seg in p.Parts)
        {
            var first = true;
            for (var i = 0; i + 1 < seg.Count; i++)
            {
                double s0 = seg[i].S, z0 = seg[i].Z;
                double s1 = seg[i + 1].S, z1 = seg[i + 1].Z;
                var run = s1 - s0;
                var dz = z1 - z0;
                // Skipped steps add nothing to covered, ground, climb or the runs.
                if (run < 1e-9) continue; // same alignment station — zero-length step
                var grade = dz / run;
                // Covered sums horizontal station distance, and ground sums the sloped length
                // √(run² + dz²).
                covered += run;
                ground += Math.Sqrt(run * run + dz * dz);
                // Vertical totals from the raw pegs
                if (dz > 0) climb += dz; else descent -= dz;
                // Consecutive steps whose grades differ by less than 1e-4 are joined into one run.
                if (!first && runs.Count > 0 && Math.Abs(runs[^1].Grade - grade) < 1e-4)
                {
                    // Same grade as the previous step — one continuous run
                    var g = runs[^1];
                    var len = s1 - g.From;
                    // The merged grade is total rise over total length. A run from 0 to 10 at 0.05
                    // (rise 0.5), followed by a step from 10 to 12 rising 0.1, gives (0.5 + 0.1) /
                    // 12 = 0.05 over 0 to 12.
                    runs[^1] = new(g.From, s1, (g.Grade * g.Length + dz) / len);
                }
                else runs.Add(new(s0, s1, grade));
                first = false;
            }
        }
        // The steepest runs are picked among those at least minRun long (among all runs when none is).
        var merged = runs.Where(r => r.Length >= minRun - 1e-9).ToList();
        // The fallback keeps a line made only of short runs from reporting no steepest run at all.
        if (merged.Count == 0) merged = runs;
        // Runs with grades within ±1e-9 count as neither up nor down, so a flat line leaves MaxUp
        // and MaxDown null.
        var up = merged.Where(r => r.Grade > 1e-9).OrderByDescending(r => r.Grade).FirstOrDefault();
        var down = merged.Where(r => r.Grade < -1e-9).OrderBy(r => r.Grade).FirstOrDefault();
        // Runs keeps every run, including those shorter than minRun.
        return new(p.Length, covered, ground, climb, descent, up, down, runs);
    }

    /// <summary>Readout lines for a drawn profile line: totals, then the steepest climb and drop.</summary>
    public static List<string> GradesLines(ProfileGrades g, string surface)
    {
        // The angle is atan of the grade in degrees, printed with the station span the run covers.
        string Run(GradeRun r) => Signed(r.Grade * 100, "0.0") + " % (" + Signed(Math.Atan(r.Grade) * 180 / Math.PI, "0.0")
                                  + "°) tại S = " + r.From.ToString("0.00", Inv) + "…" + r.To.ToString("0.00", Inv) + " m";
        List<string> lines = [];
        // No runs means no step of positive length lay on the surface.
        if (g.Runs.Count == 0)
        {
            lines.Add($"Trắc dọc A→B trên \"{surface}\": tuyến nằm ngoài bề mặt.");
            return lines;
        }
        lines.Add(FormattableString.Invariant($"Trắc dọc A→B trên \"{surface}\": dài theo mặt đất {g.GroundLength:0.00} m · tổng lên {g.Climb:0.00} m · tổng xuống {g.Descent:0.00} m")
                  + (g.Length - g.Covered > 0.01 ? FormattableString.Invariant($" · ngoài bề mặt {g.Length - g.Covered:0.00} m") : ""));
        lines.Add("Dốc lên lớn nhất: " + (g.MaxUp is { } up ? Run(up) : "không có khúc lên dốc"));
        lines.Add("Dốc xuống lớn nhất: " + (g.MaxDown is { } down ? Run(down) : "không có khúc xuống dốc"));
        return lines;
    }

    /// <summary>Stacked info lines → one canvas MText. Per line: escape <c>\</c> <c>{</c> <c>}</c>, degree sign
    /// (<c>°</c> → <c>%%d</c>), minus → hyphen; every run of words holding non-ASCII characters is wrapped in its own
    /// font switch to <paramref name="font"/>.</summary>
    public static string MText(IEnumerable<string> lines, string font = "Arial") =>
        string.Join(@"\P", lines.Select(l => MTextLine(l, font)));

    static string MTextLine(string line, string font)
    {
        // Backslashes are doubled first so that the backslashes added for braces are not doubled
        // again.
        var text = line.Replace(@"\", @"\\").Replace("{", @"\{").Replace("}", @"\}")
            .Replace("−", "-").Replace("°", "%%d");
        var sb = new System.Text.StringBuilder();
        List<string> group = [];
        bool? wide = null; // current run's kind, so adjacent words of one kind stay one font switch
        void Flush()
        {
            if (group.Count == 0) return;
            if (sb.Length > 0) sb.Append(' '); // the space belongs between runs, never inside a font block
            var run = string.Join(" ", group);
            sb.Append(wide == true ? @"{\f" + font + @"|b0|i0|c0|p34;" + run + "}" : run);
            group.Clear();
        }
        // Splitting on single spaces turns a double space into an empty word, which counts as
        // ASCII.
        foreach (var word in text.Split(' '))
        {
            // A word is wide when any of its characters lies above 127.
            var w = word.Any(c => c > 127);
            // A change of kind closes the current group. "H = 1.00 m · dốc" leaves "H = 1.00 m"
            // bare and wraps "· dốc" in the font switch.
            if (wide is { } was && was != w) Flush();
            wide = w;
            group.Add(word);
        }
        // The last group is still pending after the loop and would be lost without this call.
        Flush();
        return sb.ToString();
    }
}
