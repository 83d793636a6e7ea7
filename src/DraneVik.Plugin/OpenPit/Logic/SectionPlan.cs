/*
 * Converts a planned line, drawn as XY points on a section frame, into ordered station/elevation
 * (SZ) points and splices them into an existing profile. It also derives elevation levels, XY
 * positions along a plan line, per-section plan parameters, and change-detection fingerprints.
 * ToDesign validates and cleans the drawn points, and its ascending, non-empty output is what
 * Merge expects, with Clip doing the cutting. ToPlan relies on PointAt, and Parameters relies on
 * Azimuth. Signature hashes drawing settings together with a caller-supplied map of surface
 * checksums. All members are static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Thiết kế trắc dọc theo kế hoạch (vẽ một đường ở khung trên) và cho
/// thông số từng mặt cắt tại chỗ, không mở hộp thoại.
/// </summary>
public static class SectionPlan
{
    // ------------------ Đường kế hoạch -------------------------------------

    /// <summary>
    /// Chuyển tọa độ XY của đường kế hoạch thành S trên trục mặt cắt.
    /// S là hàm của (x,y), không của độ cao.
    /// </summary>
    public static List<SZ>? ToDesign(
        IEnumerable<(double X, double Y)> pts, SectionFrame f, out string? error)
    {
        error = null;
        // Every point is mapped through the frame first, so the two-point minimum counts raw input
        // points, including duplicates.
        var design = pts.Select(p => f.ToSz(p.X, p.Y)).ToList();
        if (design.Count < 2)
        {
            error = "Đường kế hoạch cần ít nhất 2 điểm.";
            return null;
        }

        // Dung sai ngoài khung: 2% chiều dài mặt cắt, tối thiểu 1 m.
        double tol = Math.Max(1.0, f.Length * 0.02);
        // Example: a 200 m section gives tol = 4, so S from -4 to 204 passes; a 30 m section gets
        // the 1 m floor.
        if (design.Any(p => p.S < -tol || p.S > f.Length + tol))
        {
            error = "Đường kế hoạch nằm ngoài khung mặt cắt.";
            return null;
        }

        // Trục mặt cắt có đầu luôn là trái, nên cứ dựng ngược chiều là đảo lại.
        if (design[^1].S < design[0].S) design.Reverse();

        // Builds a strictly increasing copy of the points; firstUnskipped holds the furthest
        // clamped S reached so far.
        var clean = new List<SZ>();
        // NaN is never compared, because firstUnskipped is set when the first point is added and
        // only read once clean has entries.
        double firstUnskipped = double.NaN;
        foreach (var pt in design)
        {
            // Points inside the tolerance but past the frame edge are pulled onto 0 or Length.
            double s = Polyfills.Polyfill.Clamp(pt.S, 0.0, f.Length);
            double s2 = s;
            if (clean.Count > 0)
            {
                // A point may step back by at most VerticalStep.BackTol of its raw S; stepping
                // back further is rejected as a reversal.
                double last = clean[^1].S;
                // Không được quay ngược.
                if (s2 < firstUnskipped - VerticalStep.BackTol(pt.S))
                {
                    error = "Đường kế hoạch phải đi một chiều từ trái sang phải (không quay ngược).";
                    return null;
                }
                // Points less than 1e-3 apart count as the same station. Example: last S = 10.0,
                // next S = 10.0005 with a different Z becomes S = 10.001, which keeps a
                // near-vertical step and still increases S.
                if (s2 - last < 1e-3)
                {
                    // S gần trùng: cùng cao độ thì bỏ, khác cao độ thì nới
                    // S của điểm sau.
                    if (Math.Abs(pt.Z - clean[^1].Z) < 1e-6) continue;
                    s2 = last + 1e-3;
                    clean.Add(new SZ(s2, pt.Z));
                    // The clamped S is recorded, not the bumped s2, so small bumps do not
                    // accumulate into the reversal check.
                    firstUnskipped = Math.Max(firstUnskipped, s);
                    continue;
                }
            }
            clean.Add(new SZ(s2, pt.Z));
            firstUnskipped = s;
        }
        // Reached when, for example, every point shares the same S and Z and all but one were
        // dropped.
        if (clean.Count < 2)
        {
            error = "Đường kế hoạch cần ít nhất 2 điểm khác nhau.";
            return null;
        }
        return clean;
    }

    /// <summary>
    /// Sắp điểm theo S; hai điểm trùng S liền nhau thì giữ điểm sau.
    /// </summary>
    public static List<SZ> Normalize(IEnumerable<SZ> pts)
    {
        var output = new List<SZ>();
        // OrderBy is stable, so among equal S values the input order decides which point is
        // "later".
        foreach (var p in pts.OrderBy(p => p.S))
        {
            // Compares only against the last kept point, so a run of points within 1e-6 of each
            // other collapses into its final point.
            if (output.Count > 0 && p.S - output[^1].S < 1e-6)
            {
                output[^1] = p;
                continue;
            }
            output.Add(p);
        }
        return output;
    }

    /// <summary>
    /// Ghép đường design vào biên: phần biên bị đè trong [S₁,S₂] cắt đi, hai
    /// đầu nội suy theo cao độ, phần ngoài đầu/cuối được giữ nguyên.
    /// Không có biên thì chỉ còn đường design.
    /// </summary>
    public static Profile Merge(Profile? baseProfile, IReadOnlyList<SZ> design)
    {
        // Assumes design is non-empty and ascending in S, as ToDesign returns it.
        double s1 = design[0].S;
        double s2 = design[^1].S;
        // The merged length covers the base profile and also the end of the design line, if the
        // design runs further.
        double l = baseProfile?.Length ?? 0;
        var merged = new Profile
        {
            Length = Math.Max(l, s2)
        };

        if (baseProfile is not null)
        {
            foreach (var part in baseProfile.Parts)
            {
                // The 1e-6 margin keeps a base vertex lying exactly at s1 out of the kept part, so
                // the design's first point is not duplicated.
                var left = Clip(part, double.NegativeInfinity, s1 - 1e-6);
                if (left.Count >= 2) merged.Parts.Add(left);
            }
        }

        // The design is copied, so later edits to merged.Parts leave the caller's list untouched.
        merged.Parts.Add(design.ToList());

        // Right-hand leftovers are appended after the design; the final sort by first S restores
        // station order.
        if (baseProfile is not null)
        {
            foreach (var part in baseProfile.Parts)
            {
                var right = Clip(part, s2 + 1e-6, double.PositiveInfinity);
                if (right.Count >= 2) merged.Parts.Add(right);
            }
        }

        // Xếp mảnh theo S đầu.
        merged.Parts.Sort((a, b) => a[0].S.CompareTo(b[0].S));
        return merged;
    }

    /// <summary>Cắt mảnh đoạn thẳng vào dải [a,b]: nội suy đúng ở hai biên để
    /// đường cắt không bị kéo lệch, phần ngoài bỏ đi.</summary>
    public static List<SZ> Clip(IReadOnlyList<SZ> part, double a, double b)
    {
        var output = new List<SZ>();
        // Returns empty for parts with fewer than two points or lying wholly outside [a,b]; part
        // is assumed ascending in S.
        if (part.Count < 2 || part[^1].S < a || part[0].S > b) return output;

        for (int i = 0; i < part.Count; i++)
        {
            var v = part[i];
            if (i > 0)
            {
                var u = part[i - 1];
                // A cut point is added only where a segment strictly crosses a bound. Example: u =
                // (0,100), v = (10,110), cut = 4 gives (4,104).
                foreach (double cut in new[] { a, b })
                {
                    if (u.S < cut && v.S > cut)
                        output.Add(new SZ(cut, u.Z + ((cut - u.S) / (v.S - u.S)) * (v.Z - u.Z)));
                }
            }
            // Inclusive on both ends, so a vertex exactly on a bound is kept as is.
            if (v.S >= a && v.S <= b) output.Add(v);
        }
        return output;
    }

    /// <summary>Các mức cao độ bội của bước trong khoảng [from, to], tối đa
    /// 500 mức.</summary>
    public static List<double> Levels(double from, double to, double step)
    {
        var data = new List<double>();
        // A zero or negative step would never advance, so an empty list is returned.
        if (step <= 0) return data;
        double lo = Math.Min(from, to), hi = Math.Max(from, to);
        // Starts at the first multiple of step at or above lo. Example: from 103.2 to 98 with step
        // 5 gives [100], because 105 exceeds hi.
        for (double v = Math.Ceiling(lo / step - 1e-9) * step;
             v <= hi + 1e-9 && data.Count < 500; v += step)
            data.Add(Math.Round(v, 6));
        return data;
    }

    /// <summary>
    /// Returns the XY at distance s along the polyline by linear interpolation: s ≤ 0 gives the
    /// first vertex and s past the end gives the last. Segments of length ≤ 1e-12 are skipped.
    /// Example: (0,0),(3,4),(3,10) with s = 7 lands 2 m into the second segment, at (3,6).
    /// </summary>
    public static (double X, double Y) PointAt(
        IReadOnlyList<(double X, double Y)> line, double s)
    {
        if (line.Count == 1 || s <= 0) return line[0];

        double acc = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            (double x1, double y1) = line[i];
            (double x2, double y2) = line[i + 1];
            double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            if (len > 1e-12 && s <= acc + len)
            {
                double t = (s - acc) / len;
                return (x1 + t * (x2 - x1), y1 + t * (y2 - y1));
            }
            acc += len;
        }
        return line[^1];
    }

    /// <summary>S của từng điểm design được gắn ngược về đường kế hoạch.</summary>
    public static List<PlanPoint> ToPlan(SectionLine line)
    {
        var xy = line.Xy();
        // Each design station is used as a distance along the plan polyline, and points are
        // numbered from 1.
        return line.DesignPoints()
            .Select((p, i) =>
            {
                (double x, double y) = PointAt(xy, p.S);
                return new PlanPoint(line.Name, i + 1, p.S, x, y, p.Z);
            })
            .ToList();
    }

    // ------------------ Thông số mặt cắt -----------------------------------

    /// <summary>
    /// Góc phương vị (độ, 0–360) theo chênh Đông và chênh Bắc.
    /// </summary>
    public static double Azimuth(double dEast, double dNorth)
    {
        // Atan2(east, north) measures clockwise from north. Example: dE = -1, dN = 0 gives -90,
        // returned as 270.
        double az = Math.Atan2(dEast, dNorth) * 180.0 / Math.PI;
        return az < 0 ? az + 360.0 : az;
    }

    /// <summary>Phương vị dạng độ-phút-giây, làm tròn giây đến 0.1.</summary>
    public static string Dms(double deg)
    {
        // Converts to tenths of a second and rounds there, so the carry reaches minutes and
        // degrees. Example: 45.5 gives 45°30'00.0".
        double v = Math.Round(deg * 36000.0) / 10.0;
        int d = (int)(v / 3600.0);
        int m = (int)((v - d * 3600.0) / 60.0);
        double sec = v - d * 3600.0 - m * 60.0;
        return $"{d}°{m:00}'{sec.ToString("00.0", CultureInfo.InvariantCulture)}\"";
    }

    /// <summary>
    /// Độ dài lũy kế plan, phương vị dọc tuyến và khoảng cách mặt cắt.
    /// </summary>
    public static List<SectionParam> Parameters(SectionSet set)
    {
        var params_ = new List<SectionParam>();
        SectionLine? prev = null;
        // prev only advances on lines with at least two points, so spacing skips lines that have
        // no usable plan. The first usable line gets null spacing.
        foreach (var line in set.Lines.OrderBy(l => l.Station))
        {
            var xy = line.Xy();
            if (xy.Count < 2) continue;

            double lenPlan = 0;
            for (int i = 0; i + 1 < xy.Count; i++)
                lenPlan += Math.Sqrt(Sq(xy[i + 1].X - xy[i].X) + Sq(xy[i + 1].Y - xy[i].Y));
            // The constructor receives each end's Y before its X.
            var (ax, ay) = xy[0];
            var (bx, by) = xy[^1];
            params_.Add(new SectionParam(
                set.Title(line), line.Station, ay, ax, by, bx, lenPlan,
                Azimuth(bx - ax, by - ay),
                prev is null ? (double?)null : line.Station - prev.Station));
            prev = line;
        }
        return params_;
    }

    /// <summary>
    /// Checksum nội dung TIN: tổng tọa độ + tổng Z theo trọng số + số đỉnh
    /// và số tam giác.
    /// </summary>
    public static string TinChecksum(TinModel t)
    {
        double sx = 0, sy = 0, sz = 0;
        for (int i = 0; i < t.VertexCount; i++)
        {
            sx += t.X[i]; sy += t.Y[i];
            // Z weights cycle through 1 to 7 by index, so swapping Z between vertices usually
            // changes the sum.
            sz += t.Z[i] * (1 + i % 7);
        }
        // The offsets are added once per vertex, so the sums reflect offset-applied coordinates;
        // values are formatted to three decimals with the invariant culture.
        return FormattableString.Invariant($"{t.VertexCount}/{t.TriangleCount}/{sx + t.OffsetX * t.VertexCount:0.###}/{sy + t.OffsetY * t.VertexCount:0.###}/{sz:0.###}");
    }

    /// <summary>
    /// Dấu tham số vẽ mặt cắt: băm SHA-1 mọi thứ ảnh hưởng đến hình mặt cắt.
    /// </summary>
    public static string Signature(SectionSet set, SectionLine line, IReadOnlyDictionary<string, string> surfaceChecksums)
    {
        var builder = new StringBuilder();
        var ci = CultureInfo.InvariantCulture;
        // The field order and separators are part of the signature, so reordering them changes
        // every stored signature.
        builder.Append(string.Join(",", set.Surfaces)).Append('|').Append(set.Before).Append('|').Append(set.After).Append('|');
        builder.Append(string.Join(",", new[] { set.Scale, set.VerticalExaggeration, set.GridZ, set.BandStep, set.LevelFrom, set.LevelTo, set.LevelStep }.Select(v => v.ToString("0.###", ci))));
        builder.Append('|').Append(string.Join(";", line.Points.Select(p => p[0].ToString("0.###", ci) + "," + p[1].ToString("0.###", ci))));
        builder.Append('|').Append(string.Join(";", line.Design.Select(p => p[0].ToString("0.###", ci) + "," + p[1].ToString("0.###", ci))));
        // Ordinal key ordering keeps the text independent of the dictionary's enumeration order.
        foreach (var entry in line.Edited.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            // Entries with fewer than two coordinates are left out.
            builder.Append("|ED:").Append(entry.Key).Append('=')
                .Append(string.Join("/", entry.Value.Select(part => string.Join(";",
                    part.Where(p => p.Length >= 2).Select(p => p[0].ToString("0.###", ci) + "," + p[1].ToString("0.###", ci))))));
        }
        // Checksum của các mặt nguồn: đổi nội dung mặt mà giữ nguyên tên
        // thì dấu vẫn đổi.
        foreach (string name in set.Surfaces.Concat(new[] { set.Before, set.After }).Distinct().Where(n => n.Length > 0))
            builder.Append('|').Append(name).Append('=').Append(surfaceChecksums.TryGetValue(name, out string? cs) ? cs : "-");
        // A surface with no known checksum is written as "-", so the signature changes once a
        // checksum becomes available.
        foreach (string name in new[] { set.PlanSurface, set.DesignSurface }.Where(n => n.Length > 0))
            builder.Append("|GH:").Append(name).Append('=').Append(surfaceChecksums.TryGetValue(name, out string? cs) ? cs : "-");
        if (set.BandTemplate is { } t) builder.Append("|BT:").Append(t.Signature());
        if (set.BoreDistance > 0)
            builder.Append("|LK:").Append(set.BoreDistance.ToString("0.###", ci)).Append('|').Append(set.BoreProject);

        // The result is the SHA-1 of the UTF-8 text, written as hex.
        return Polyfills.Polyfill.ToHexString(Polyfills.SHA1Polyfill.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    /// <summary>Chấp nhận "x,y", "x;y" hoặc "x y" — Excel tiếng Việt dùng ';'.</summary>
    public static bool TryParseSz(string text, out SZ p)
    {
        p = default;
        string t = text.Trim();
        // Semicolon, space and tab are tried first, and comma only when that does not give exactly
        // two tokens. Example: "12,5;100" splits into "12,5" and "100", keeping the comma inside
        // the number token.
        string[] q = t.Split(new[] { ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (q.Length != 2) q = Polyfills.Polyfill.Split(t, ',', StringSplitOptions.RemoveEmptyEntries);
        if (q.Length != 2) return false;
        if (!TryParseNumber(q[0], out double s) || !TryParseNumber(q[1], out double z)) return false;
        p = new SZ(s, z);
        return true;
    }

    private static double Sq(double v) => v * v;
    
    internal static bool TryParseNumber(string s, out double v) => Numbers.TryParse(s, out v);
}
