/*
 * Turns per-section seam areas into one volume row per seam and neighbouring section pair. Rows
 * sorts sections by station, gathers every seam with a positive area, and walks adjacent pairs,
 * with Area supplying S1 and S2 and SectionVolume.Between in Auto mode supplying the volume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Geology.Logic;

// Tabaka hacmi — ardışık iki kesit arasındaki hacim, kesitlerdeki tabaka alanlarından hesaplanır.

// Ardışık iki kesit arasında bir tabakanın satırı + hacmi.
public sealed record SeamVolumeRow(
    string Seam, // tabaka kodu
    string From, // küçük istasyonlu kesitin hattı
    string To,   // büyük istasyonlu kesitin hattı
    double L,           // iki kesitin istasyonları arası uzaklık (m)
    double S1,          // ilk kesitteki tabaka alanı (m²)
    double S2,          // ikinci kesitteki tabaka alanı (m²)
    double Volume,      // bu çift arası hacim = SectionVolume.Between(Auto) (m³)
    bool Frustum);      // alanların oranı (min/max) ≤ 2/3 ise kesik piramit kuralı devrede mi

public static class SeamVolume
{
    // Kesitler istasyona göre sıralanır; her tabaka için ardışık iki kesit arasında bir satır üretilir.
    // Tabakanın iki kesitte de alanı yoksa ya da kesitler arası uzaklık sıfırsa satır açılmaz.
    public static List<SeamVolumeRow> Rows(IReadOnlyList<SeamSectionArea> sections)
    {
        var rows = new List<SeamVolumeRow>();
        // Sorting makes each pair neighbours, so the station gap is never negative; equal stations
        // give zero and are skipped below.
        var ordered = sections.OrderBy(s => s.Station).ToList();
        // Each seam is taken once, ignoring case. The outer loop runs over seams, so all rows of
        // one seam come before the next seam.
        foreach (var seam in ordered.SelectMany(s => s.Areas.Where(kv => kv.Value > 0).Select(kv => kv.Key))
                     .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, NaturalComparer.Instance))
        for (var i = 0; i + 1 < ordered.Count; i++)
        {
            var a = ordered[i];
            var b = ordered[i + 1];
            var s1 = Area(a, seam);
            var s2 = Area(b, seam);
            var l = b.Station - a.Station;
            if (s1 <= 0 && s2 <= 0) continue; // tabakaya hiç değmeyen kesit çifti için satır açılmaz
            if (l <= 0) continue;
            // The case where both areas are non-positive was already skipped, so the larger area
            // is positive here; S1 = 40 and S2 = 100 give a ratio of 0.4.
            var ratio = Math.Max(s1, s2) is var mx && mx > 0 ? Math.Min(s1, s2) / mx : 1.0;
            // The 1e-12 slack lets an exact 2/3 ratio, such as 60 and 90, set Frustum.
            rows.Add(new SeamVolumeRow(
                seam,
                From: a.Line,
                To: b.Line,
                L: l,
                S1: s1,
                S2: s2,
                Volume: SectionVolume.Between(s1, s2, l, SectionVolumeMethod.Auto),
                Frustum: ratio <= 2.0 / 3.0 + 1e-12));
        }
        return rows;
    }

    /// <summary>
    /// Sums every key that equals the seam ignoring case, so entries 'A' and 'a' add together; a
    /// missing seam gives 0.
    /// </summary>
    private static double Area(SeamSectionArea s, string seam) =>
        s.Areas.Where(kv => string.Equals(kv.Key, seam, StringComparison.OrdinalIgnoreCase)).Sum(kv => kv.Value);
}
