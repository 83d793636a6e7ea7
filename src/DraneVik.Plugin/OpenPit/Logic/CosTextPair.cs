/*
 * Finds elevation labels whose whole and fractional digits sit in separate unrotated text pieces
 * and joins them into one value. Every compatible whole/fraction pair gets a score, and the pairs
 * are accepted greedily from the lowest score, so each label is used at most once. A pair with a
 * close rival that shares one of its labels still uses up both labels but is only counted. Value
 * builds the number from the two texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Об'єднує дроблені коти, де ціле та дробова частина — окремі текстові мітки.
/// Пара — (a) горизонтальна мітка з цілим (до 5 цифр, можливо зі знаком),
/// (b) горизонтальна мітка з дробом (1-3 цифри), (c) близька висота, базова лінія
/// та горизонтальний проміжок ≤ MaxGap·H. Неоднозначні пари не повертаються, а рахуються.
/// </summary>
public static class CosTextPair
{
    /// <summary>Максимальна відстань від правого краю цілої частини до лівого краю
    /// дробової, у висотах тексту.</summary>
    public const double MaxGap = 2.5;

    private static readonly Regex IntPart = new(@"^\s*[-+]?\d{1,5}\s*$", RegexOptions.Compiled);
    private static readonly Regex DecPart = new(@"^\s*\d{1,3}\s*$", RegexOptions.Compiled);

    public static List<CosPair> Pair(IReadOnlyList<ElevLabel> labels, out int ambiguous)
    {
        ambiguous = 0;
        var whole = labels.Where(l => Flat(l) && IntPart.IsMatch(l.Text)).ToList();
        var frac = labels.Where(l => Flat(l) && DecPart.IsMatch(l.Text)).ToList();

        // Кандидати: (ціле, дріб), обидва мають одну висоту ±15%, близький Y ±30% Н (baseline),
        // X-проміжок у [-0.05·H; +2.5·H]; менший бал іде перший.
        var cand = new List<(ElevLabel W, ElevLabel F, double Score)>();
        foreach (var w in whole)
        {
            foreach (var f in frac)
            {
                // Digits such as "123" match both patterns, so the same label can sit in both
                // lists; this check stops a label from pairing with itself.
                if (f.Index == w.Index) continue;
                // Sets a floor on the height so that a zero height cannot cause division by zero
                // in the score.
                double h = Math.Max(w.Height, 1e-9);
                if (Math.Abs(f.Height - w.Height) > 0.15 * h) continue;
                double dy = Math.Abs(f.Baseline - w.Baseline);
                if (dy > 0.3 * h) continue;
                double gap = f.Left - w.Right;
                if (gap < -0.05 * h || gap > MaxGap * h) continue;
                // The score adds the gap and the baseline offset, both measured in text heights;
                // for example, with h=2, gap=1 and dy=0.2 the score is 0.5+0.1=0.6.
                cand.Add((w, f, gap / h + dy / h));
            }
        }
        cand.Sort((x, y) => x.Score.CompareTo(y.Score));

        var result = new List<CosPair>();
        var used = new HashSet<int>();
        foreach (var c in cand)
        {
            if (used.Contains(c.W.Index) || used.Contains(c.F.Index)) continue;
            // A pair is ambiguous when a still-free candidate that shares its whole or its
            // fraction scores less than 0.3 worse.
            bool amb = cand.Any(o => (o.W.Index != c.W.Index || o.F.Index != c.F.Index)
                                     && (o.W.Index == c.W.Index || o.F.Index == c.F.Index)
                                     && !used.Contains(o.W.Index) && !used.Contains(o.F.Index)
                                     && o.Score - c.Score < 0.3);
            // The labels are marked as used even when the pair is ambiguous, so the rival that
            // shares one of them is also skipped later.
            used.Add(c.W.Index);
            used.Add(c.F.Index);
            if (amb) { ambiguous++; continue; }
            result.Add(new CosPair(c.W.Index, c.F.Index,
                (c.W.Right + c.F.Left) / 2.0, c.W.Baseline, Value(c.W.Text, c.F.Text)));
        }
        return result;
    }

    private static bool Flat(ElevLabel l)
    {
        // Maps the rotation into [0, 2π), so -0.0005 becomes 2π-0.0005 and is still accepted as
        // flat.
        double r = l.Rotation % (2 * Math.PI);
        if (r < 0) r += 2 * Math.PI;
        return r < 0.001 || 2 * Math.PI - r < 0.001;
    }

    public static double Value(string intPart, string decPart)
    {
        string ip = intPart.Trim();
        string dp = decPart.Trim();
        bool neg = ip.StartsWith("-", StringComparison.Ordinal);
        // The sign is removed here and applied once at the end, so "-0" and "5" give -0.5.
        double whole = Math.Abs(double.Parse(ip, NumberStyles.Integer, CultureInfo.InvariantCulture));
        double frac = double.Parse(dp, NumberStyles.Integer, CultureInfo.InvariantCulture)
                      / Math.Pow(10.0, dp.Length);
        return (neg ? -1.0 : 1.0) * (whole + frac);
    }
}
