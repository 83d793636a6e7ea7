/*
 * Turns section profiles into the rows of the table printed beneath a cross-section, then arranges
 * each row's labels. Data decides which fields the set can offer. Rows resolves the column
 * template against those fields and fills each row with (position, text) pairs, read at the
 * stations from the surface, design and before/after profiles. Layout then fits one row's texts
 * into the section length. Vertices thins profile breakpoints for the vertex rows, and
 * DropStations picks where lines drop into the table; positions are compared with a 1e-6
 * tolerance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

public static class SectionBand {
    /// <summary>
    /// True for a non-empty string whose characters are all ASCII digits or '+', '-' or '.'.
    /// </summary>
    public static bool IsAsciiNumber(string s) => s.Length > 0 && s.All(c => char.IsDigit(c) && c < 128 || c is '+' or '-' or '.');

    /// <summary>Các trường bảng khả dụng theo bề mặt, thiết kế và profile đầu/cuối của bộ mặt cắt.</summary>
    public static FieldData Data(SectionSet set, IReadOnlyList<string> surfaces, bool hasDesign, (Profile Before, Profile After)? ba)
    {
        var fd = new FieldData();
        // Surface elevation, distance and gap fields are always offered; surface elevation expands
        // into one sub-column per surface, each labelled with that surface's name.
        fd.Has("CAO_BM","KHOANG_CACH","KC_LE");
        fd.Expand["CAO_BM"] = surfaces.ToList();
        foreach (var surface in surfaces) fd.Labels[FieldData.Key("CAO_BM", surface)] = "Cao độ " + surface;
        if (hasDesign) fd.Has("CAO_KH");
        // A full before/after pair offers both profiles' rows and their difference; with only a
        // named overlay, just the before-side fields are offered.
        if (ba.HasValue) fd.Has("CAO_DAU","CAO_CUOI","CHENH","DINH_DAU","DINH_CUOI","KC_DINH_DAU","KC_DINH_CUOI");
        else if (set.Before.Length > 0) fd.Has("CAO_DAU","DINH_DAU","KC_DINH_DAU");
        return fd;
    }

    /// <summary>Dựng các hàng bảng ghi dưới mặt cắt theo mẫu cột.</summary>
    public static List<Row> Rows(SectionSet set, IReadOnlyDictionary<string, Profile> profiles,
        IReadOnlyList<string> surfaces, IReadOnlyList<SZ> design, IReadOnlyList<double> stations, double h,
        (Profile Before, Profile After)? ba, FieldTemplate? fallback = null, double distanceOffset = 0) {
        bool hasDesign = design.Count >= 2;
        // Template precedence is the set's own template, then the caller's fallback, then the
        // catalog default.
        var cols = FieldTable.Columns(set.BandTemplate ?? fallback ?? FieldCatalogs.SectionBandTable.Default(), FieldCatalogs.SectionBandTable, Data(set, surfaces, hasDesign, ba));
        // Template sizes are paper millimetres, and f turns them into drawing units: scale 1000
        // gives 1 unit per mm and scale 500 gives 0.5.
        double f = set.Scale / 1000d;
        // Without an explicit pair, the before profile falls back to the overlay named by the set
        // and there is no after profile, so the after and difference rows stay empty.
        var before = ba?.Before ?? (set.Before.Length > 0 && profiles.TryGetValue(set.Before, out var overlay) ? overlay : null);
        var after = ba?.After;
        var rows = new List<Row>();
        foreach (var col in cols) {
        var it = col.Item;
        // Unset sizes scale with h: row 2.2h, value text 0.6h, title text 0.75h. A set text size
        // gives a title 1.25 times it; hv is passed as the title height and ht as the value
        // height.
        double hb = it.RowMm > 0 ? it.RowMm * f : h * 2.2, ht = it.TextMm > 0 ? it.TextMm * f : h * .6, hv = it.TextMm > 0? it.TextMm * f * 1.25 : h * .75;
        short? color = it.Color > 0 ? it.Color : null;
            int dec = it.Decimals >= 0 ? it.Decimals : col.Def.Decimals;
            string Z(double z) => z.ToString(dec > 0 ? "0." + new string('0', dec) : "0", Inv);
            // With no per-item decimals, distances use "0.#", so 12.0 prints "12" and 12.34 prints
            // "12.3".
            string S(double s) => it.Decimals < 0 ? s.ToString("0.#", Inv) : Z(s);
            // Distance labels carry distanceOffset, and results within 1e-9 of zero are snapped to
            // 0 so they do not print as "-0".
            string Dst(double s) => S(Math.Abs(s + distanceOffset) < 1e-9 ? 0 : s + distanceOffset);
            var vs = new List<(double X, string T)>();
            switch (col.Def.Code) {
                case "CAO_BM" when col.Sub != null && profiles.TryGetValue(col.Sub, out var P):
                    vs = AtStations(P, stations, Z); break;
                case "CAO_DAU" when before != null: vs = AtStations(before, stations, Z); break;
                case "CAO_CUOI" when after != null: vs = AtStations(after, stations, Z); break;
                // Design elevations are labelled at stations and design vertices inside the
                // design's span, in ascending order. A position is skipped unless it lies at least
                // 3h past the last labelled one, so with h = 2 the positions 0, 4 and 7 give
                // labels at 0 and 7.
                case "CAO_KH": { double minG = h * 3; double last = double.NegativeInfinity; var dp = new Profile { Length = stations.Count > 0 ? stations[^1] : 0 }; dp.Parts.Add(design.ToList()); foreach (double s in stations.Concat(design.Select(v => v.S)).Where(s => s >= design[0].S - 1e-6 && s <= design[^1].S + 1e-6).Distinct().OrderBy(s => s)) if (dp.TryZ(s, out double z) && s - last >= minG) { last = s; vs.Add((s, Z(z))); } break; }
                // Difference is before minus after, taken only at stations where both profiles
                // have a value, and is always signed: with two decimals, 105.3 and 102.1 give
                // "+3.20", and an exact zero prints "0".
                case "CHENH" when before != null && after != null: foreach (double s in stations) if (before.TryZ(s, out double zb) && after.TryZ(s, out double za)) vs.Add((s, (zb - za).ToString(dec > 0 ? "+0." + new string('0', dec) + ";-0." + new string('0', dec) + ";0" : "+0;-0;0", Inv))); break;
                case "KHOANG_CACH": vs = stations.Select(s => (s, Dst(s))).ToList(); break;
                // Each gap label sits at the midpoint of two consecutive stations: stations 0, 10
                // and 25 give (5, "10") and (17.5, "15").
                case "KC_LE": for (int i = 0; i + 1 < stations.Count; i++) vs.Add(((stations[i] + stations[i + 1]) / 2, S(stations[i + 1] - stations[i]))); break;
                case "DINH_DAU":
                case "KC_DINH_DAU":
                case "DINH_CUOI":
                case "KC_DINH_CUOI": {
                    // Codes ending in DAU read the before profile and the others the after
                    // profile; the KC_ prefix labels a vertex with its distance instead of its
                    // elevation.
                    var p = col.Def.Code.EndsWith("DAU", StringComparison.Ordinal) ? before : after;
                    bool dist = col.Def.Code.StartsWith("KC_", StringComparison.Ordinal);
                    if (p != null) foreach (var v in Vertices(p, h * 3)) vs.Add((v.S, dist ? Dst(v.S) : Z(v.Z)));
                    break; }
            }
            // A row is added even when its profile is missing, with no values, so the rows always
            // match the columns one to one.
            rows.Add(new Row(col.Def.Code, col.Header, hb, hv, ht, color, vs));
        }
        return rows;
    }

    /// <summary>
    /// Stations where the profile has no elevation are skipped, so the result may be shorter than
    /// stations.
    /// </summary>
    static List<(double X, string T)> AtStations(Profile p, IReadOnlyList<double> stations, Func<double, string> fmt) {
        var v = new List<(double X, string T)>();
        foreach (double s in stations) if (p.TryZ(s, out double z)) v.Add((s, fmt(z)));
        return v;
    }

    /// <summary>Chiều rộng ước tính của chuỗi: số ký tự × 0.6 × chiều cao chữ × hệ số rộng
    /// (tối thiểu 0.1).</summary>
    public static double TextWidth(string text, double height, double widthFactor)
        => text.Length * .6 * height * Math.Max(.1, widthFactor);

    /// <summary>Kiểu canh nhãn trong ô bảng.</summary>
    public enum Place { Center, Start, End, Upright }

    /// <summary>Vị trí dàn của một nhãn trong hàng: chỉ số giá trị, X, kiểu canh và chiều cao chữ.</summary>
    public readonly record struct Slot(int Index, double X, SectionBand.Place Place, double Height);

    /// <summary>Một hàng bảng: mã trường, tiêu đề, chiều cao hàng, cỡ chữ tiêu đề/giá trị,
    /// màu và các giá trị theo vị trí.</summary>
    public sealed record Row(string Code, string Title, double Height, double TitleHeight, double ValueHeight,
        short? Color, List<(double X, string T)> Values);

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Dàn nhãn một hàng để không chồng nhau: giữ mốc 0/nhãn cuối, dời nhãn giữa,
    /// thu cỡ chữ rồi mới bỏ bớt nhãn giữa.</summary>
    public static List<Slot> Layout(IReadOnlyList<(double X, string T)> values, double len, double height,
        double rowHeight, double widthFactor = 1) {
        if (values.Count == 0) return [];
        var keep = Enumerable.Range(0, values.Count).ToList();
        bool Start(int i) => Math.Abs(values[i].X) < 1e-6;
        bool End(int i) => Math.Abs(values[i].X - len) < 1e-6;
        bool Boundary(int i) => Start(i) || End(i);
        // Giữ số nhãn nhưng thu nhiều cỡ chữ trước; ưu tiên bỏ nhãn giữa, không bao giờ
        // bỏ mốc 0 hoặc cuối mặt cắt.
        while (true) {
            // Each pass tries full size, then 85% and 70%, before any label is given up.
            foreach (double factor in new[] { 1, .85, .7 }) {
                var slots = Try(keep, height * factor, false);
                if (slots != null) return slots;
            }
            var candidates = keep.Where(i => !Boundary(i)).ToList();
            // When only the 0 and end labels are left, they are placed at 70% even if they still
            // overlap.
            if (candidates.Count == 0) return Try(keep, height * 0.7, true)!;
            double Spacing(int i) { int pos = keep.IndexOf(i); return Math.Min(pos > 0 ? values[i].X - values[keep[pos - 1]].X : double.MaxValue, pos < keep.Count - 1 ? values[keep[pos + 1]].X - values[i].X : double.MaxValue); }
            // The interior label closest to a kept neighbour is dropped, the later one on ties.
            // For example, two 2-character labels at 5 and 5.5 with height 1 are 1.38 wide, so the
            // second would have to shift 1.68, beyond its own width; this fails at every size, and
            // the label at 5.5 is dropped.
            keep.Remove(candidates.OrderBy(Spacing).ThenByDescending(i => i).First());
        }

        List<Slot>? Try(List<int> idx, double hh, bool force = false) {
            // hb is the minimum clear gap between neighbouring labels, and edge is the margin kept
            // from both ends of the row.
            var hb = hh * .8;
            double edge = hh * .30;
            int n = idx.Count;
            if (n == 0) return [];
            // Widths are the TextWidth estimate padded by 15%.
            double[] w = idx.Select(i => TextWidth(values[i].T, hh, widthFactor) * 1.15).ToArray();
            // Ghi trực tiếp theo vị trí X; nhãn ghi theo tâm cần lùi một nửa chiều rộng.
            double Gap(int i, int k) => Start(i) ? edge : End(i) ? len - edge - w[k] : values[i].X - w[k] / 2;
            // e holds each label's working left edge, and t keeps its preferred left edge for the
            // checks below.
            var e = idx.Select((i, k) => Gap(i, k)).ToArray();
            var t = (double[])e.Clone();
            // Forward pass: push each label right until it clears the previous one by hb.
            for (int k = 1; k < n; k++) e[k] = Math.Max(e[k], e[k - 1] + w[k - 1] + hb);
            // Backward pass: pull labels left so the last one ends edge before len (or stays at
            // its target when it is the end label) and each clears the next one. A 0 label is
            // never pulled left of its target.
            for (int k = n - 1; k >= 0; k--) { double m = k == n - 1 ? (End(idx[k]) ? t[k] : len - edge - w[k]) : e[k + 1] - hb - w[k]; e[k] = Math.Min(e[k], m); if (Start(idx[k])) e[k] = Math.Max(e[k], t[k]); }
            // The layout holds only if every label lies inside 0..len, all gaps hold, and every
            // interior label moved no more than its own width from its preferred spot; boundary
            // labels are exempt from that last rule.
            bool ok = e[0] >= -1e-9 && e[n - 1] + w[n - 1] <= len + 1e-9;
            for (int k = 1; k < n && ok; k++) ok = e[k] + 1e-9 >= e[k - 1] + w[k - 1] + hb;
            for (int k = 0; k < n && ok; k++) ok = Boundary(idx[k]) || Math.Abs(e[k] - t[k]) <= w[k] + 1e-9;
            if (!ok && !force) return null;
            var slots = new List<Slot>(n);
            for (int k = 0; k < n; k++) {
                int i = idx[k];
                // An unmoved end label is right-aligned at len - edge and an unmoved interior
                // label is centred on its X. Anything moved, and any 0 label, is left-aligned at
                // its computed edge.
                bool end = End(i) && Math.Abs(e[k] - t[k]) < 1e-9;
                if (end) slots.Add(new Slot(i, len - edge, Place.End, hh));
                else if (!Start(i) && Math.Abs(e[k] - t[k]) < 1e-9) slots.Add(new Slot(i, values[i].X, Place.Center, hh));
                else slots.Add(new Slot(i, e[k], Place.Start, hh));
            }
            return slots;
        }
    }

    /// <summary>Vị trí kẻ nét xuống bảng: vị trí đầu/cuối và, tùy chế độ, các vị trí đo;
    /// bỏ mép 0/cuối, sắp xếp và gộp vị trí trùng.</summary>
    public static List<double> DropStations(SectionDropLines mode, IReadOnlyList<double> stations, double? first, double? last, double len)
    {
        var all = new List<double>();
        if (mode == SectionDropLines.None) return all;
        // First and last are kept only when they lie inside (0, len) by more than 1e-6; null
        // values are skipped.
        foreach (double? s in new[] { first, last }) if (s is double v && v > 1e-6 && v < len - 1e-6) all.Add(v);
        // In Stations mode every interior station also gets a line.
        if (mode == SectionDropLines.Stations) all.AddRange(stations.Where(s => s > 1e-6 && s < len - 1e-6));
        // After sorting, a position within 1e-6 of the previously kept one is merged into it:
        // first 3 with stations 3.0000001 and 8 yields 3 and 8.
        return all.OrderBy(s => s).Aggregate(new List<double>(), (l, s) => { if (l.Count == 0 || s - l[^1] > 1e-6) l.Add(s); return l; });
    }

    /// <summary>Đỉnh của profile theo từng nhánh có ít nhất hai điểm; bỏ đỉnh cách đỉnh trước
    /// dưới minGap, đỉnh cuối nhánh luôn được giữ.</summary>
    public static List<SZ> Vertices(Profile p, double minGap)
    {
        var vs = new List<SZ>();
        // Parts with fewer than two points are ignored, and spacing restarts in each part, so the
        // first vertex of every part is always kept.
        foreach (var part in p.Parts.Where(b => b.Count >= 2)) {
            double last = double.NegativeInfinity;
            for (int i = 0; i < part.Count; i++) {
                bool lastVertex = i == part.Count - 1;
                // With minGap 6 and vertices at 0, 4, 8 and 10: 4 is skipped and 8 is kept. The
                // final 10 lies only 2 past 8, so it replaces 8, giving 0 and 10.
                if (part[i].S - last < minGap && !lastVertex) continue;
                // Ghi đúng một nhãn. Nếu đỉnh cuối cách đỉnh trước quá gần, thay nhãn trước
                // bằng đỉnh cuối thay vì ghi hai nhãn chồng nhau.
                if (lastVertex && part[i].S - last < minGap && vs.Count > 0)
                    if (vs[^1].S == last) vs.RemoveAt(vs.Count - 1);
                vs.Add(part[i]); last = part[i].S;
            }
        }
        return vs;
    }
}
