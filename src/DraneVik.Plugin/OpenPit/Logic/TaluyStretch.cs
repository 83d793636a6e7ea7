/*
 * Measures, samples and cuts a plan polyline by arc length s, counted from its first vertex, and
 * keeps slope ticks only along a chosen stretch s0..s1. On a closed line a stretch with s1 < s0
 * wraps past the end back to 0, and Normalize, StretchLength, InRange and SubLine all follow that
 * rule. Ticks either cuts the crest with SubLine before generating ticks, or, when reverse is set
 * and a toe has at least two points, generates ticks for the whole crest and keeps those whose
 * start projects into the stretch. Project, PointAt and Piece walk segments the same way, so their
 * s values agree.
 */
using System.Collections.Generic;
using System;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Lokal (kısmi) taluy uzatma matematiği — plan üstü. Açık ve kapalı
/// hat için; test edilebilir, AutoCAD bağımlılığı yok.
///
/// Bir taluy hattının (crest) belirli bir aralığı (s0..s1, hat başından mesafe)
/// seçilir; tick'ler yalnızca bu aralıkta üretilir. Kapalı hatta s1 &lt; s0 ise
/// aralık hattın sonundan başına sarar.
/// </summary>
public static class TaluyStretch
{
    /// <summary>Polilinenin toplam uzunluğu (nokta sayısı &lt; 2 ise 0).</summary>
    public static double Length(IReadOnlyList<(double, double)> line)
    {
        double L = 0;
        // Only consecutive listed vertices are summed, so no closing segment from the last point
        // back to the first is added.
        for (var i = 1; i < line.Count; i++) L += Dist(line[i - 1], line[i]);
        return L;
    }

    /// <summary>
    /// Noktayı polilinenin üzerindeki en yakın noktaya projeler.
    /// Dönüş: (s, projeksiyon noktası, noktaya uzaklık). s, projeksiyon
    /// noktasının hat boyunca başlangıçtan mesafesidir.
    /// </summary>
    public static (double s, (double, double) pt, double distMM) Project(
        IReadOnlyList<(double, double)> line, (double, double) p)
    {
        // best holds a squared distance, so the square root is taken once at the end. With fewer
        // than two points no segment is visited: s stays 0, the point is the first vertex (or p
        // itself if the line is empty), and the distance is huge.
        double best = double.MaxValue, s = 0, acc = 0;
        var bp = line.Count > 0 ? line[0] : p;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            var (ax, ay) = line[i]; var (bx, by) = line[i + 1];
            double dx = bx - ax, dy = by - ay, len2 = dx * dx + dy * dy, len = Math.Sqrt(len2);
            // t is the foot of the perpendicular, clamped to the segment, and a zero-length
            // segment uses t = 0. Example: segment (0,0)-(10,0) and p = (4,3) give t = 0.4, foot
            // (4,0), d2 = 9 and s = acc + 4.
            double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((p.Item1 - ax) * dx + (p.Item2 - ay) * dy) / len2));
            double fx = ax + t * dx, fy = ay + t * dy;
            double d2 = (fx - p.Item1) * (fx - p.Item1) + (fy - p.Item2) * (fy - p.Item2);
            // The 1e-12 margin keeps the earlier segment on a tie, such as p at a shared vertex,
            // so s comes from the first match.
            if (d2 < best - 1e-12)
            {
                best = d2;
                s = acc + t * len;
                bp = (fx, fy);
            }
            acc += len;
        }
        return (s, bp, Math.Sqrt(Math.Max(0, best)));
    }

    /// <summary>Polilinede başlangıçtan s mesafedeki noktayı döner; s toplam uzunluğu aşarsa son nokta.</summary>
    public static (double, double) PointAt(IReadOnlyList<(double, double)> line, double s)
    {
        double acc = 0;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            double d = Dist(line[i], line[i + 1]);
            // The first segment whose end reaches s is used, and zero-length segments are skipped.
            // When s ≤ 0, t is clamped to 0, which gives the first vertex.
            if (acc + d >= s && d > 1e-12)
            {
                double t = Math.Max(0, (s - acc) / d);
                return (line[i].Item1 + t * (line[i + 1].Item1 - line[i].Item1),
                    line[i].Item2 + t * (line[i + 1].Item2 - line[i].Item2));
            }
            acc += d;
        }
        return line[line.Count - 1];
    }

    /// <summary>sStart..sEnd aralığını polilineden alt-polili olarak çıkarır.
    /// Kapalı ve kuyruğa saran aralıkta (sEnd &lt; sStart) iki parçayı birleştirir.</summary>
    public static List<(double, double)> SubLine(IReadOnlyList<(double, double)> line,
        bool closed, double s0, double s1)
    {
        double total = Length(line);
        if (closed && s1 < s0)
        {
            // Example: total 100, s0 = 80, s1 = 20 gives the piece 80..100 followed by the piece
            // 0..20.
            var a = Piece(line, s0, total);
            var b = Piece(line, 0, s1);
            // The tail's last point and the head's first point coincide only when the line repeats
            // its first vertex at the end; in that case the duplicate is dropped.
            if (a.Count > 0 && b.Count > 0 && Dist(a[a.Count - 1], b[0]) < 1e-9) b.RemoveAt(0);
            a.AddRange(b);
            return a;
        }
        // Ends are ordered, so swapped ends give the same piece, still running in line direction.
        return Piece(line, Math.Min(s0, s1), Math.Max(s0, s1));
    }

    /// <summary>Aralık uçlarını düzenler. Açık hatta küçükten büyüğe sıralanır;
    /// kapalı hatta reverse ise uçlar yer değiştirir (aralık diğer yönden sarar).</summary>
    public static (double s0, double s1) Normalize(double sStart, double sEnd, bool closed, bool reverse)
    {
        if (!closed) return (Math.Min(sStart, sEnd), Math.Max(sStart, sEnd));
        // Example: closed line with total 100, ends 20 and 80 and reverse set gives (80, 20), a
        // wrapped stretch of length 40.
        return reverse ? (sEnd, sStart) : (sStart, sEnd);
    }

    /// <summary>Aralığın uzunluğu — kapalı hatta sarma durumunda 0↔total geçişi hesaba katılır.</summary>
    public static double StretchLength(double s0, double s1, bool closed, double total)
        => closed && s1 < s0 ? total - s0 + s1 : Math.Abs(s1 - s0);

    /// <summary>s değeri kapalı veya açık aralığa tol içinde giriyor mu?</summary>
    public static bool InRange(double s, double s0, double s1, bool closed, double tol = 1e-6)
    {
        // A wrapped stretch includes every s near either end of the line, and tol widens both
        // bounds.
        if (closed && s1 < s0) return s >= s0 - tol || s <= s1 + tol;
        return s >= Math.Min(s0, s1) - tol && s <= Math.Max(s0, s1) + tol;
    }

    /// <summary>Uzatma aralığı üzerindeki tick'ler. Reverse ve geçerli toe varsa
    /// tüm hat için üretilen tick'lerden başlangıcı aralıkta olanlar alınır;
    /// aksi halde yalnızca alt-hat için üretilir.</summary>
    public static List<((double, double) start, (double, double) end)> Ticks(
        IReadOnlyList<(double, double)> crest, bool crestClosed, IReadOnlyList<(double, double)>? toe,
        TaluyOptions o, double s0, double s1, double maxLength = double.MaxValue)
    {
        // Each tick start is projected back onto the full crest to get its s for the range test.
        if (o.Reverse && toe != null && toe.Count >= 2)
            return TaluyPattern.Ticks(crest, toe, o, maxLength)
                .Where(t => InRange(Project(crest, t.P1).Item1, s0, s1, crestClosed)).ToList();
        // Here s0..s1 serve only to cut the crest, and ticks are generated on the cut piece alone.
        return TaluyPattern.Ticks(SubLine(crest, crestClosed, s0, s1), toe, o, maxLength);
    }

    /// <summary>Tick başlangıcı aralıkta mı (uçlar tolerans içinde dahil)?</summary>
    public static bool TickInStretch(IReadOnlyList<(double, double)> crest, bool crestClosed,
        (double, double) tickStart, double s0, double s1)
    {
        return InRange(Project(crest, tickStart).Item1, s0, s1, crestClosed);
    }

    // SubLine çekirdeği — (from,to) aralığındaki parçayı uç noktaları ve
    // aradaki köşe noktalarıyla üretir.
    private static List<(double, double)> Piece(IReadOnlyList<(double, double)> line, double from, double to)
    {
        // Example: line (0,0),(10,0),(10,10) with from 5 and to 15 gives (5,0),(10,0),(10,5).
        // Interior vertices must lie strictly inside by 1e-9, so no vertex repeats an end point.
        var outp = new List<(double, double)>();
        if (line.Count < 2) return outp;
        outp.Add(PointAt(line, from));
        double acc = 0;
        for (var i = 0; i + 1 < line.Count; i++)
        {
            acc += Dist(line[i], line[i + 1]);
            if (acc > from + 1e-9 && acc < to - 1e-9) outp.Add(line[i + 1]);
        }
        var end = PointAt(line, to);
        if (Dist(outp[outp.Count - 1], end) > 1e-9) outp.Add(end);
        return outp;
    }

    private static double Dist((double, double) a, (double, double) b)
        => Math.Sqrt((b.Item1 - a.Item1) * (b.Item1 - a.Item1) + (b.Item2 - a.Item2) * (b.Item2 - a.Item2));
}
