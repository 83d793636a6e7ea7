/*
 * Produces the text of AutoCAD .pat hatch pattern files and keeps ready-made pattern definitions
 * keyed by pattern name. FileText wraps a name, a description and pattern lines into one file,
 * optionally headed by Marker. FromHatchLines turns the line families of a hatch taken from a
 * drawing into pattern lines at zero angle and unit scale, ready to pass to FileText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Geology.Logic;

public static class RockPatterns
{
    /// <summary>
    /// FileText writes this as a line of its own when marker is true. It then uppercases the name,
    /// turns every '\n' in lines into CRLF, trims trailing whitespace and ends with one CRLF. E.g.
    /// name 'cat_ket', description 'x' and lines 'a\nb' give '*CAT_KET, x', 'a', 'b', each line
    /// ending in CRLF.
    /// </summary>
    public const string Marker = ";ZALDELIA mau to da";

    // File .pat: dòng chú thích ";…" ở đầu + "*TÊN, mô tả" + các dòng nét "g,d...".
    // Dấu ";" trong mô tả bị nuốt nên phải để chú thích riêng dòng; AutoCAD bỏ qua dòng ";".
    public static string FileText(string name, string description, string lines, bool marker)
        => (marker ? Marker + "\r\n" : "")
           + "*" + name.ToUpperInvariant() + ", " + description + "\r\n"
           + lines.Replace("\n", "\r\n").TrimEnd() + "\r\n";

    // Mẫu dựng sẵn: mã pattern → (tên, bản vẽ nguồn, các dòng nét).
    public static readonly IReadOnlyDictionary<string, (string Code, string Name, string Lines)> Builtin =
        new Dictionary<string, (string, string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Keys compare case-insensitively and match the Pattern values used by
            // RockTable.Default. Each entry's rows are joined with '\n', which FileText converts
            // to CRLF. Every row follows the pattern line layout: angle, base x, base y, two
            // offsets, then dash lengths.
            ["CAT_KET"] = ("Cát kết", "bảng chỉ dẫn Ký hiệu.dwg",
                "45,0,0,0,0.7071,0,-0.7071"),
            ["BOT_KET"] = ("Bột kết", "bảng chỉ dẫn Ký hiệu.dwg",
                "0,0,0,0.5,0.25,0.25,-0.25,0,-0.25"),
            ["SET_KET"] = ("Sét kết", "bảng chỉ dẫn Ký hiệu.dwg",
                "0,0,0,1,1,1,-1"),
            ["CUOI"] = ("Sạn kết", "bảng chỉ dẫn Ký hiệu.dwg",
                "45,0,0,0,2.5,2.5,-2.5\n135,0,0,0,2.5,2.5,-2.5\n37.5,0,0,2.246,3.134001,0,-3.04,0,-3.4,0,-3.25\n7.5,0,0,4.246,5.134,0,-1.64,0,-2.74,0,-1.05\n327.5,-2.46,0,5.2468,3.356,0,-1,0,-3.6,0,-4.7\n317.5,-2.46,0,3.2468,5.356,0,-0.5,0,-2.36,0,-2.7"),
            ["SANKET"] = ("Cuội kết", "bảng chỉ dẫn Ký hiệu.dwg",
                "60,0,0,0,4.330127,2.5,-5\n37.5,-2.5,0,2.246,3.134001,0,-3.04,0,-3.4,0,-3.25\n7.5,-2.5,0,4.246,5.134,0,-1.64,0,-2.74,0,-1.05\n327.5,-4.96,0,5.2468,3.356,0,-1,0,-3.6,0,-4.7\n317.5,-4.96,0,3.2468,5.356,0,-0.5,0,-2.36,0,-2.7\n0,-2.5,0,0,4.330127,2.5,-5\n120,-2.5,0,-0,4.330127,2.5,-5"),
            ["SET_THAN"] = ("Sét than", "bản vẽ V11 (hatch của phòng)",
                "90,0,0,0,0.5,1\n90,-0.005,0,0,0.5,1\n90,-0.01,0,0,0.5,1\n90,-0.015,0,0,0.5,1\n90,-0.02,0,0,0.5,1\n90,-0.025,0,0,0.5,1\n90,-0.03,0,0,0.5,1\n90,-0.035,0,0,0.5,1\n90,-0.04,0,0,0.5,1\n90,-0.045,0,0,0.5,1\n90,-0.05,0,0,0.5,1\n90,-0.055,0,0,0.5,1\n90,-0.05235,0,0,0.5,1\n90,-0.04735,0,0,0.5,1\n90,-0.04235,0,0,0.5,1\n90,-0.03735,0,0,0.5,1\n90,-0.03235,0,0,0.5,1\n90,-0.02735,0,0,0.5,1\n90,-0.02235,0,0,0.5,1\n90,-0.01735,0,0,0.5,1\n90,-0.01235,0,0,0.5,1\n90,-0.00735,0,0,0.5,1\n90,-0.00235,0,0,0.5,1\n90,0.00265,0,0,0.5,1\n90,-0.06185,0,0,0.5,1\n90,-0.06685,0,0,0.5,1\n90,-0.07185,0,0,0.5,1\n90,-0.07685,0,0,0.5,1\n90,-0.08185,0,0,0.5,1\n90,-0.08685,0,0,0.5,1\n90,-0.09185,0,0,0.5,1\n90,-0.09685,0,0,0.5,1\n90,-0.10185,0,0,0.5,1\n90,-0.10685,0,0,0.5,1\n90,-0.11185,0,0,0.5,1\n90,-0.11685,0,0,0.5,1\n90,-0.11415,0,0,0.5,1\n90,-0.10915,0,0,0.5,1\n90,-0.10415,0,0,0.5,1\n90,-0.09915,0,0,0.5,1\n90,-0.09415,0,0,0.5,1\n90,-0.08915,0,0,0.5,1\n90,-0.08415,0,0,0.5,1\n90,-0.07915,0,0,0.5,1\n90,-0.07415,0,0,0.5,1\n90,-0.06915,0,0,0.5,1\n90,-0.06415,0,0,0.5,1\n90,-0.05915,0,0,0.5,1\n90,0.1875,0,0,0.5,1\n90,0.1825,0,0,0.5,1\n90,0.1775,0,0,0.5,1\n90,0.1725,0,0,0.5,1\n90,0.1675,0,0,0.5,1\n90,0.1625,0,0,0.5,1\n90,0.1575,0,0,0.5,1\n90,0.1525,0,0,0.5,1\n90,0.1475,0,0,0.5,1\n90,0.1425,0,0,0.5,1\n90,0.1375,0,0,0.5,1\n90,0.1325,0,0,0.5,1\n90,0.1352,0,0,0.5,1\n90,0.1402,0,0,0.5,1\n90,0.1452,0,0,0.5,1\n90,0.1502,0,0,0.5,1\n90,0.1552,0,0,0.5,1\n90,0.1602,0,0,0.5,1\n90,0.1652,0,0,0.5,1\n90,0.1702,0,0,0.5,1\n90,0.1752,0,0,0.5,1\n90,0.1802,0,0,0.5,1\n90,0.1852,0,0,0.5,1\n90,0.1902,0,0,0.5,1\n90,-0.2469,0,0,0.5,1\n90,-0.2519,0,0,0.5,1\n90,-0.2569,0,0,0.5,1\n90,-0.2619,0,0,0.5,1\n90,-0.2669,0,0,0.5,1\n90,-0.2719,0,0,0.5,1\n90,-0.2769,0,0,0.5,1\n90,-0.2819,0,0,0.5,1\n90,-0.2869,0,0,0.5,1\n90,-0.2919,0,0,0.5,1\n90,-0.2969,0,0,0.5,1\n90,-0.3019,0,0,0.5,1\n90,-0.30455,0,0,0.5,1\n90,-0.29955,0,0,0.5,1\n90,-0.29455,0,0,0.5,1\n90,-0.28955,0,0,0.5,1\n90,-0.28455,0,0,0.5,1\n90,-0.27955,0,0,0.5,1\n90,-0.27455,0,0,0.5,1\n90,-0.26955,0,0,0.5,1\n90,-0.26455,0,0,0.5,1\n90,-0.25955,0,0,0.5,1\n90,-0.25455,0,0,0.5,1\n90,-0.24955,0,0,0.5,1\n90,-0.24455,0,0,0.5,1\n90,0.13045,0,0,0.5,1\n90,0.00545,0,0,0.5,1\n90,-0.11955,0,0,0.5,1\n90,-0.05705,0,0,0.5,1"),
            ["THAN_BAN"] = ("Than bẩn", "bản vẽ V11 (hatch của phòng)",
                "90,0,0,0,0.5,1\n90,-0.2503,0,0,0.5,1\n90,-0.0668,0,0,0.5,1\n90,-0.0718,0,0,0.5,1\n90,-0.0768,0,0,0.5,1\n90,-0.0818,0,0,0.5,1\n90,-0.0868,0,0,0.5,1\n90,-0.0918,0,0,0.5,1\n90,-0.0968,0,0,0.5,1\n90,-0.1018,0,0,0.5,1\n90,-0.1068,0,0,0.5,1\n90,-0.1118,0,0,0.5,1\n90,-0.1168,0,0,0.5,1\n90,-0.1218,0,0,0.5,1\n90,-0.11915,0,0,0.5,1\n90,-0.11415,0,0,0.5,1\n90,-0.10915,0,0,0.5,1\n90,-0.10415,0,0,0.5,1\n90,-0.09915,0,0,0.5,1\n90,-0.09415,0,0,0.5,1\n90,-0.08915,0,0,0.5,1\n90,-0.08415,0,0,0.5,1\n90,-0.07915,0,0,0.5,1\n90,-0.07415,0,0,0.5,1\n90,-0.06915,0,0,0.5,1\n90,-0.06415,0,0,0.5,1\n90,-0.12865,0,0,0.5,1\n90,-0.13365,0,0,0.5,1\n90,-0.13865,0,0,0.5,1\n90,-0.14365,0,0,0.5,1\n90,-0.14865,0,0,0.5,1\n90,-0.15365,0,0,0.5,1\n90,-0.15865,0,0,0.5,1\n90,-0.16365,0,0,0.5,1\n90,-0.16865,0,0,0.5,1\n90,-0.17365,0,0,0.5,1\n90,-0.17865,0,0,0.5,1\n90,-0.18365,0,0,0.5,1\n90,-0.18095,0,0,0.5,1\n90,-0.17595,0,0,0.5,1\n90,-0.17095,0,0,0.5,1\n90,-0.16595,0,0,0.5,1\n90,-0.16095,0,0,0.5,1\n90,-0.15595,0,0,0.5,1\n90,-0.15095,0,0,0.5,1\n90,-0.14595,0,0,0.5,1\n90,-0.14095,0,0,0.5,1\n90,-0.13595,0,0,0.5,1\n90,-0.13095,0,0,0.5,1\n90,-0.12595,0,0,0.5,1\n90,0.1207,0,0,0.5,1\n90,0.1157,0,0,0.5,1\n90,0.1107,0,0,0.5,1\n90,0.1057,0,0,0.5,1\n90,0.1007,0,0,0.5,1\n90,0.0957,0,0,0.5,1\n90,0.0907,0,0,0.5,1\n90,0.0857,0,0,0.5,1\n90,0.0807,0,0,0.5,1\n90,0.0757,0,0,0.5,1\n90,0.0707,0,0,0.5,1\n90,0.0657,0,0,0.5,1\n90,0.0684,0,0,0.5,1\n90,0.0734,0,0,0.5,1\n90,0.0784,0,0,0.5,1\n90,0.0834,0,0,0.5,1\n90,0.0884,0,0,0.5,1\n90,0.0934,0,0,0.5,1\n90,0.0984,0,0,0.5,1\n90,0.1034,0,0,0.5,1\n90,0.1084,0,0,0.5,1\n90,0.1134,0,0,0.5,1\n90,0.1184,0,0,0.5,1\n90,0.1234,0,0,0.5,1\n90,-0.3137,0,0,0.5,1\n90,-0.3187,0,0,0.5,1\n90,-0.3237,0,0,0.5,1\n90,-0.3287,0,0,0.5,1\n90,-0.3337,0,0,0.5,1\n90,-0.3387,0,0,0.5,1\n90,-0.3437,0,0,0.5,1\n90,-0.3487,0,0,0.5,1\n90,-0.3537,0,0,0.5,1\n90,-0.3587,0,0,0.5,1\n90,-0.3637,0,0,0.5,1\n90,-0.3687,0,0,0.5,1\n90,-0.37135,0,0,0.5,1\n90,-0.36635,0,0,0.5,1\n90,-0.36135,0,0,0.5,1\n90,-0.35635,0,0,0.5,1\n90,-0.35135,0,0,0.5,1\n90,-0.34635,0,0,0.5,1\n90,-0.34135,0,0,0.5,1\n90,-0.33635,0,0,0.5,1\n90,-0.33135,0,0,0.5,1\n90,-0.32635,0,0,0.5,1\n90,-0.32135,0,0,0.5,1\n90,-0.31635,0,0,0.5,1\n90,-0.31135,0,0,0.5,1\n90,0.06365,0,0,0.5,1\n90,-0.06135,0,0,0.5,1\n90,-0.18635,0,0,0.5,1\n90,-0.12385,0,0,0.5,1"),
        };

    // Các đường hatch → dòng pattern: xoay theo −góc hatch, chia tỷ lệ, gốc đặt tại đường đầu tiên.
    public static List<string> FromHatchLines(
        IReadOnlyList<(double Angle, double BaseX, double BaseY, double OffX, double OffY, double[] Dashes)> lines,
        double hatchAngle, double hatchScale)
    {
        var result = new List<string>();
        // No lines means no output, which also keeps lines[0] below from being read on an empty
        // list.
        if (lines.Count == 0) return result;
        // A scale of zero or less is treated as 1, so the division in R never divides by zero.
        double sc = hatchScale > 0 ? hatchScale : 1;
        // Angles are radians here. Rotating every point by minus the hatch angle and dividing by
        // the scale undoes how the hatch was placed, so the result describes the pattern at angle
        // 0 and scale 1.
        double cs = Math.Cos(-hatchAngle), sn = Math.Sin(-hatchAngle);
        (double X, double Y) R(double x, double y) => ((x * cs - y * sn) / sc, (x * sn + y * cs) / sc);
        var I = System.Globalization.CultureInfo.InvariantCulture;
        // Invariant culture keeps '.' as the decimal point, so the commas between fields stay
        // unambiguous. Values within 1e-9 of zero print as plain '0', and others are rounded to 6
        // decimals.
        string Num(double v) => Math.Abs(v) < 1e-9 ? "0" : Math.Round(v, 6).ToString(I);

        // Base points are written relative to the first line's rotated base, so the first line
        // always starts at 0,0.
        var origin = R(lines[0].BaseX, lines[0].BaseY);
        foreach (var l in lines)
        {
            // The line angle is taken relative to the hatch angle, matching the rotation applied
            // to the points.
            double angAC = l.Angle - hatchAngle;
            var b = R(l.BaseX, l.BaseY);
            var o = R(l.OffX, l.OffY);
            // A pattern line gives its offset in its own frame, so the rotated offset is projected
            // onto the line direction (offU) and its normal (offR). E.g. hatch angle π/2, scale 2,
            // line angle π/2, base (0,0), offset (0,4), dashes 2,−2: R gives (2,0) and angAC is 0.
            // That makes offU 2, offR 0 and deg 0, and the row reads '0,0,0,2,0,1,-1'.
            double offU = o.X * Math.Cos(angAC) + o.Y * Math.Sin(angAC);
            double offR = -o.X * Math.Sin(angAC) + o.Y * Math.Cos(angAC);
            // The % keeps the sign of the dividend, so negative angles are shifted into the 0 to
            // 360 range.
            double deg = (angAC * 180 / Math.PI) % 360;
            if (deg < 0) deg += 360;
            var parts = new List<double> { deg, b.X - origin.X, b.Y - origin.Y, offU, offR };
            // Dash lengths shrink by the same scale, keeping their signs, which mark dash or gap.
            parts.AddRange(l.Dashes.Select(v => v / sc));
            result.Add(string.Join(",", parts.Select(Num)));
        }
        return result;
    }
}
