/*
 * Builds filled polygons between the layer columns of two cross-sections. Merge collapses adjacent
 * repeats within a column. Match pairs the layers of both columns in order by code and label.
 * Connect turns those pairs into one quadrilateral per matched pair, plus triangles for layers
 * found on one side only.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Geology.Logic;

// İki kesitin tabakaları arasında enterpolasyon: eşleşen tabakalar dörtgenlerle, eşleşmeyenler
// komşu sınırlara bağlanan üçgenlerle birleştirilir.

// Bir kesitin bir tabakası: kodu, etiketi, enine kesitteki üstü ve altı.
public sealed record InterpLayer(int Code, string Label, double TopS, double TopZ, double BotS, double BotZ);

// Eşleştirilmiş iki katman arasında gerilmiş çokgen.
public sealed record InterpPolygon(int Code, string Label, List<(double S, double Z)> Ring)
{
    public double Area => GeoSection.PolygonArea(Ring);
    /// <summary>
    /// This is the plain mean of the ring vertices, not the area centroid.
    /// </summary>
    public (double S, double Z) Center => (Ring.Average(p => p.S), Ring.Average(p => p.Z));
}

public static class SectionInterp
{
    // Ardışık, aynı kod ve etiketli tabakalar tek tabakada birleştirilir: ilkinin üstü, sonuncunun altı kalır.
    public static List<InterpLayer> Merge(IEnumerable<InterpLayer> layers)
    {
        var outList = new List<InterpLayer>();
        foreach (var l in layers)
        {
            // Only neighbours are joined, so X, X, Y, X becomes X, Y, X.
            if (outList.Count > 0 && outList[^1].Code == l.Code
                && string.Equals(outList[^1].Label, l.Label, StringComparison.OrdinalIgnoreCase))
                outList[^1] = outList[^1] with { BotS = l.BotS, BotZ = l.BotZ };
            else
                outList.Add(l);
        }
        return outList;
    }

    // LCS, en uzun ortak (kod,etiket) dizilimi — iki taraftaki tabakalar arasında sıra korunarak eşleme.
    public static List<(int A, int B)> Match(IReadOnlyList<InterpLayer> a, IReadOnlyList<InterpLayer> b)
    {
        bool Same(int i, int j) => a[i].Code == b[j].Code && string.Equals(a[i].Label, b[j].Label, StringComparison.OrdinalIgnoreCase);
        var n = a.Count;
        var m = b.Count;
        // dp[i, j] holds the length of the longest common run of a[i..] and b[j..]. The extra zero
        // row and column let the recurrence read one past the end.
        var dp = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
            for (var j = m - 1; j >= 0; j--)
                dp[i, j] = Same(i, j) ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);
        var pairs = new List<(int, int)>();
        int p = 0, q = 0;
        while (p < n && q < m)
        {
            // A match is taken only when it lies on an optimal path; on ties a layer of A is
            // skipped first. For a = X, Y, Z and b = X, Z this yields (0,0) and (2,1).
            if (Same(p, q) && dp[p, q] == dp[p + 1, q + 1] + 1) { pairs.Add((p, q)); p++; q++; }
            else if (dp[p + 1, q] >= dp[p, q + 1]) p++;
            else q++;
        }
        return pairs;
    }

    // Eşleşen her tabaka çifti A'nın ve B'nin üst/alt noktalarından oluşan dörtgenle bağlanır.
    // İki eşleşme arasında yalnız bir tarafta bulunan tabakalar, öbür taraftaki sınır noktasına
    // daralan üçgenlerle kapanır. Alanı ihmal edilebilir çokgenler atlanır.
    public static List<InterpPolygon> Connect(IReadOnlyList<InterpLayer> a, IReadOnlyList<InterpLayer> b)
    {
        var res = new List<InterpPolygon>();
        void Add(int code, string label, List<(double S, double Z)> ring)
        {
            var poly = new InterpPolygon(code, label, ring);
            // Only polygons whose Area exceeds 1e-6 are kept, which drops rings that collapse,
            // such as two zero-thickness layers.
            if (poly.Area > 1e-6) res.Add(poly);
        }

        var pairs = Match(a, b);
        for (var k = 0; k < pairs.Count; k++)
        {
            var (i, j) = pairs[k];
            var code = a[i].Code;
            var label = a[i].Label;
            // Ring order is A top, B top, B bottom, A bottom; the code and label come from A,
            // since matched layers share them.
            Add(code, label, new() { (a[i].TopS, a[i].TopZ), (b[j].TopS, b[j].TopZ), (b[j].BotS, b[j].BotZ), (a[i].BotS, a[i].BotZ) });

            // Unmatched layers are bridged only between two matches, so layers above the first
            // match or below the last get no polygon.
            if (k + 1 >= pairs.Count) continue;
            var (ni, nj) = pairs[k + 1];
            var bottomBridge = (b[j].BotS, b[j].BotZ);
            var topBridge = (a[ni].TopS, a[ni].TopZ);
            for (var t = i + 1; t < ni; t++) // yalnız A'da olan tabaka — B'deki önceki eşleşmenin altına daralır
                Add(a[t].Code, a[t].Label, new() { (a[t].TopS, a[t].TopZ), bottomBridge, (a[t].BotS, a[t].BotZ) });
            for (var t = j + 1; t < nj; t++) // yalnız B'de olan tabaka — A'daki sonraki eşleşmenin üstüne daralır
                Add(b[t].Code, b[t].Label, new() { (b[t].TopS, b[t].TopZ), (b[t].BotS, b[t].BotZ), topBridge });
        }

        return res;
    }
}
