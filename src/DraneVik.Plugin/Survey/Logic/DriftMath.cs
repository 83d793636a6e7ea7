/*
 * Derives a drift's chainages, period advances and outline from its start point and its surveyed
 * faces, which are taken in list order as digging order. Every chainage comes from Chainages,
 * which rebuilds the running sum on each call, so the period, month, since-previous and tape
 * figures always follow the current face positions and heights. Axis turns the same points into a
 * polyline, which NearFaces and Border use. Fill and Date format report text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed record Drift
{
    public string Name { get; init; } = "";
    public string Seam { get; init; } = "";
    public string Level { get; init; } = "";
    public double Width { get; init; } = 4.5;
    public double SupportStep { get; init; } = .7;
    public double StartChainage { get; init; }
    public int StartVi { get; init; }
    public double StartN { get; init; }
    public double StartE { get; init; }
    public double? StartH { get; init; }
    public bool SlopeLength { get; init; } = true;
    public List<FaceSurvey> Faces { get; init; } = [];
    public string Note { get; init; } = "";
    public List<AxisVertex> DesignAxis { get; init; } = [];
    public bool InRock { get; init; }
    public bool Track { get; init; }
    public bool ShaftYard { get; init; }
    public List<DirectionRecord> Directions { get; init; } = [];

    /// <summary>
    /// Start is built from StartN and StartE, so it is left out of the JSON and never stored twice.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public NE Start => new(StartN, StartE);
}

public sealed record DriftPeriod(
    double StartChainage,
    double EndChainage,
    int StartVi,
    int EndVi,
    int FaceCount,
    DateTime? LastDate)
{
    /// <summary>
    /// When the period has no faces, EndChainage equals StartChainage, so Meters and Vi are both 0.
    /// </summary>
    public double Meters => EndChainage - StartChainage;
    public int Vi => EndVi - StartVi;
}

/// <summary>
/// Arithmetic that never depends on AutoCAD.  Chainages are recomputed from
/// the geometry on every use; border dumbbells are derived from the axis.
/// </summary>
public static class DriftMath
{
    public static double SegmentLength(NE a, double? ha, NE b, double? hb, bool slope)
    {
        double flat = SurveyMath.Distance(a, b);
        // The slope length is used only when slope is set and both heights are present; otherwise
        // the plan distance is returned. For example, a plan distance of 3 with a height change of
        // 4 gives 5.
        return slope && ha is { } va && hb is { } vb ? Math.Sqrt(flat * flat + (vb - va) * (vb - va)) : flat;
    }

    /// <summary>Chainage of every face: the start chainage plus the segment length.</summary>
    public static double[] Chainages(Drift d)
    {
        // Each face is measured from the previous face, or from the drift start for the first one,
        // and the lengths add up. A drift with no faces gives an empty array.
        double[] r = new double[d.Faces.Count];
        double chainage = d.StartChainage;
        NE from = d.Start;
        double? h = d.StartH;
        for (int i = 0; i < d.Faces.Count; i++)
        {
            chainage += SegmentLength(from, h, d.Faces[i].Pos, d.Faces[i].H, d.SlopeLength);
            r[i] = chainage;
            from = d.Faces[i].Pos;
            h = d.Faces[i].H;
        }
        return r;
    }

    public static double NextChainage(Drift d, NE p, double? h)
    {
        double[] c = Chainages(d);
        FaceSurvey? last = d.Faces.LastOrDefault();
        // Measures a candidate point from the last face, or from the start when there are no
        // faces, without adding it to the drift.
        return (c.Length == 0 ? d.StartChainage : c[^1]) +
            SegmentLength(last?.Pos ?? d.Start, last != null ? last.H : d.StartH, p, h, d.SlopeLength);
    }

    /// <summary>Suggested Vi for the next face from the support step and the drift length.</summary>
    public static int SuggestVi(int previousVi, double length, double step) =>
        step > 0 ? previousVi + (int)Math.Round(length / step, MidpointRounding.AwayFromZero) : previousVi;

    public static int LastVi(Drift d) => d.Faces.Count > 0 ? d.Faces[^1].Vi : d.StartVi;

    /// <summary>Meters and Vi of the faces dated between from and to inclusive.</summary>
    public static DriftPeriod Period(Drift d, DateTime from, DateTime to)
    {
        double[] c = Chainages(d);
        double start = d.StartChainage, end = d.StartChainage;
        int startVi = d.StartVi, endVi = d.StartVi;
        int count = 0;
        DateTime? last = null;
        // The baseline is the last face, in list order, dated before from. When there is none, the
        // drift start is the baseline.
        for (int i = 0; i < d.Faces.Count; i++)
            if (d.Faces[i].Date.Date < from.Date) { start = c[i]; startVi = d.Faces[i].Vi; }
        // End starts at the baseline, so a period with no faces in range reports zero advance.
        end = start;
        endVi = startVi;
        for (int i = 0; i < d.Faces.Count; i++)
        {
            DateTime t = d.Faces[i].Date.Date;
            if (t < from.Date || t > to.Date) continue;
            end = c[i];
            endVi = d.Faces[i].Vi;
            last = d.Faces[i].Date;
            count++;
        }
        return new DriftPeriod(start, end, startVi, endVi, count, last);
    }

    public static (double Meters, int Vi) MonthToDate(Drift d, int index)
    {
        DateTime m = d.Faces[index].Date;
        // Measures from the last face before the first of that face's month. With faces at 100 m
        // in the previous month and at 112 m and 125 m this month, index 2 gives 25 m.
        DriftPeriod p = Period(d, new DateTime(m.Year, m.Month, 1), m.Date);
        double[] c = Chainages(d);
        return (c[index] - p.StartChainage, d.Faces[index].Vi - p.StartVi);
    }

    public static (double Meters, int Vi) SincePrevious(Drift d, int index)
    {
        double[] c = Chainages(d);
        double previousC = index > 0 ? c[index - 1] : d.StartChainage;
        int previousVi = index > 0 ? d.Faces[index - 1].Vi : d.StartVi;
        return (c[index] - previousC, d.Faces[index].Vi - previousVi);
    }

    /// <summary>Tape diagonal verification: error and allowance (1/200).</summary>
    public static TapeCheck? Tape(Drift d, int index)
    {
        // Returns null when the face has no tape measurement.
        if (d.Faces[index].TapeMeters is not { } tape) return null;
        double survey = SincePrevious(d, index).Meters;
        return Tape(survey, tape);
    }

    public static TapeCheck Tape(double survey, double tape) =>
        new(survey, tape, survey - tape, Math.Max(survey, tape) / 200);

    /// <summary>
    /// Months are grouped in threes, so August gives Q3.
    /// </summary>
    public static string Quarter(DateTime d) => $"{d.Year}Q{((d.Month - 1) / 3) + 1}";

    /// <summary>Quarter → color of the face number: Q1 red.. Q4 magenta.</summary>
    public static short QuarterColor(DateTime d) => ((d.Month - 1) / 3) switch
    {
        0 => 1, 1 => 3, 2 => 2, _ => 6
    };

    public static (DateTime From, DateTime To) Month(int year, int month) =>
        (new DateTime(year, month, 1), new DateTime(year, month, DateTime.DaysInMonth(year, month)));

    public static (DateTime From, DateTime To) QuarterRange(int year, int quarter)
    {
        // Quarter 2 runs from April 1 to June 30. A quarter outside 1 to 4 makes the DateTime
        // constructor throw.
        DateTime from = new(year, (quarter - 1) * 3 + 1, 1);
        return (from, from.AddMonths(3).AddDays(-1));
    }

    /// <summary>The drift axis: start and every face in digging order, without a border.</summary>
    public static List<NE> Axis(Drift d)
    {
        // When there are no faces, the axis is only the start point, so NearFaces then measures
        // from the start.
        List<NE> r = [d.Start];
        r.AddRange(d.Faces.Select(f => f.Pos));
        return r;
    }

    /// <summary>The drifts whose last axis point lies close to the given point, the closest first.</summary>
    public static List<(Drift Drift, double Distance)> NearFaces(IEnumerable<Drift> drifts, NE p) =>
        drifts.Select(d => (d, (Axis(d)[^1] - p).Length))
            .Where(x => x.Length <= Math.Max(50, 10 * x.d.Width))
            .OrderBy(x => x.Length)
            .ToList();

    /// <summary>
    /// The four corners of one dumbbell segment: half the width to each side of
    /// the axis, the junction shared with the neighbouring segments (which gives
    /// a continuous outline instead of per-segment rectangles).
    /// </summary>
    public static (NE P1, NE P2, NE P3, NE P4) Border(IReadOnlyList<NE> axis, int seg, double width)
    {
        // seg must leave room for seg + 1 in axis. P1 and P2 lie on the normal side of the
        // segment, and P3 and P4 mirror them on the other side.
        double half = width / 2;
        NE a = axis[seg], b = axis[seg + 1];
        // Left-hand normal of the segment (y is north, x is east).
        NE normB = LeftNormal(a, b);
        // The dumbbell's front (end of the segment) is mitered against the next
        // segment, capped at 3× the half width.
        NE frontNormal = seg + 2 < axis.Count ? Miter(normB, LeftNormal(b, axis[seg + 2]), half) : normB * half;
        // The dumbbell's back is mitered against the previous segment.
        NE rearNormal = seg > 0 ? Miter(LeftNormal(axis[seg - 1], a), normB, half) : normB * half;
        // The ends of the axis have no neighbour, so they get a square end at exactly half the
        // width.
        return (a + rearNormal, b + frontNormal, a - rearNormal, b - frontNormal);
    }

    static NE LeftNormal(NE a, NE b)
    {
        NE d = b - a;
        double l = d.Length;
        // A zero-length segment gives a zero normal, so its corners fall on the axis point.
        return l < 1e-9 ? new NE(0, 0) : new NE(d.E / l, -d.N / l);
    }

    /// <summary>Miter of the two unit normals, scaled to the chord points.</summary>
    static NE Miter(NE n1, NE n2, double h)
    {
        NE sum = n1 + n2;
        double sumLength = sum.Length;
        // When the two normals are opposite, as on a full reversal, there is no bisector, so the
        // plain normal of the second segment is used.
        if (sumLength < 1e-9) return n2 * h;
        NE unit = sum * (1 / sumLength);
        double denom = unit.N * n2.N + unit.E * n2.E;
        // Dividing by the cosine between the bisector and n2 keeps the outline at half the width
        // from both segments. A right-angle turn gives a factor of about 1.414; sharper turns are
        // capped at 3 times the half width.
        double scale = denom > 1e-6 ? Math.Min(h / denom, 3 * h) : 3 * h;
        return unit * scale;
    }

    public static string Fill(string template, IReadOnlyDictionary<string, string> values) =>
        Field.Replace(template, m => values.TryGetValue(m.Groups[1].Value, out string? v) ? v : m.Value);

    /// <summary>
    /// The invariant culture keeps the dots as separators whatever the machine's locale.
    /// </summary>
    public static string Date(DateTime d) => d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    static readonly Regex Field = new(@"\{([A-Z]+)\}", RegexOptions.Compiled);
}
