/*
 * Parses axis spacing strings into span lists and turns them into labelled axis positions for a
 * structural grid. Build parses both directions with ParseSpacing and places one more axis than
 * there are spans, at running offsets from zero. Label names each axis: it either continues a
 * numeric start or walks a spreadsheet-style letter sequence produced by Letters. Parse errors are
 * reported through an out string with a null result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Vẽ lưới trục tự động — tả theo CatCAD. Thuần; nhãn chữ có thể bỏ I,O,Z.</summary>
public sealed class AxisGridSettings
{
    public string SpacingX { get; set; } = "6000x3; 4500";
    public string SpacingY { get; set; } = "6000x2";
    public string FirstNumber { get; set; } = "1";
    public string FirstLetter { get; set; } = "A";
    public bool SkipConfusing { get; set; } = true;

    public bool Millimeter { get; set; } = true;
    public double Scale { get; set; } = 100;
    /// <summary>
    /// With Scale 100 this is 100 in millimetre drawings and 0.1 otherwise.
    /// </summary>
    public double UnitsPerMm => Millimeter ? Scale : Scale / 1000.0;

    public double BubbleMm { get; set; } = 8;
    public double TextMm { get; set; } = 3.5;
    public double OverhangMm { get; set; } = 10;
    public double DimOffsetMm { get; set; } = 8;

    public AxisBubbleEnds Bubbles { get; set; } = AxisBubbleEnds.Both;
    public bool Dimensions { get; set; } = true;

    /// <summary>Đổi nhãn: trục đứng đánh theo nhãn chữ, trục ngang đánh theo nhãn số.</summary>
    public bool Swap { get; set; }

    public string AxisLayer { get; set; } = "KC-TRUC_DINH_VI";
    public string DimLayer { get; set; } = "GC-KICH_THUOC";
}

/// <summary>Một trục thẳng: tên, vị trí (mm), chạy đứng hay ngang.</summary>
public sealed record AxisLine(string Label, double Offset, bool Vertical);

/// <summary>Bản kết quả thuần để test phần nhãn/khoảng cách/chiều dài.</summary>
public sealed record AxisGridLayout(List<AxisLine> Vertical, List<AxisLine> Horizontal, double Width, double Height);

public static class AxisGrid
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static List<double>? ParseSpacing(string? text, out string? error)
    {
        error = "";
        var list = new List<double>();
        string t = (text ?? "").Trim();
        // Blank input is a valid empty list; only a null result signals an error.
        if (t.Length == 0) return list;
        foreach (string raw in Regex.Split(t, @"[;\s]+"))
        {
            string tok = raw.Trim();
            if (tok.Length == 0) continue;
            // A token is a number with an optional comma or dot decimal, plus an optional repeat
            // count after x, *, × or X. For example, "6000x3" adds three spans of 6000 and "4,5"
            // adds one span of 4.5.
            Match m = Regex.Match(tok, @"^([0-9]+(?:[.,][0-9]+)?)(?:[x*×X]([0-9]+))?$");
            if (!m.Success) { error = "không hiểu \"" + tok + "\" — ghi kiểu 6000x3; 4500"; return null; }
            double v = double.Parse(m.Groups[1].Value.Replace(',', '.'), Inv);
            int repeat = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, Inv) : 1;
            if (v <= 0) { error = "khoảng cách \"" + tok + "\" phải dương"; return null; }
            if (repeat < 1 || repeat > 500) { error = "số lần lặp \"" + tok + "\" phải từ 1 đến 500"; return null; }
            for (int i = 0; i < repeat; i++) list.Add(v);
            // The total is checked after each token, so the limit of 1000 spans holds across all
            // tokens combined.
            if (list.Count > 1000) { error = "quá 1000 nhịp"; return null; }
        }
        return list;
    }

    /// <summary>Nhãn trục thứ index; không nhận ra nhãn đầu thì nối số thứ tự vào đuôi.</summary>
    public static string Label(string? first, int index, bool skipConfusing)
    {
        string f = (first ?? "").Trim();
        if (f.Length == 0) f = "1";
        Match digits = Regex.Match(f, @"^(\D*?)(\d+)(.*)$");
        // A start containing digits keeps the text around its first digit run and adds index to
        // that number: "C2" at index 3 gives "C5".
        if (digits.Success)                                   // ưu tiên SỐ: "2" -> 2,3,4,…
        {
            int n = int.Parse(digits.Groups[2].Value, Inv);
            return digits.Groups[1].Value + (n + index).ToString(Inv) + digits.Groups[3].Value;
        }
        Match letters = Regex.Match(f.ToUpperInvariant(), @"^([A-Z]+)(.*)$");
        // A start with neither digits nor leading letters gets index + 1 appended.
        if (!letters.Success) return f + (index + 1).ToString(Inv);
        // Chữ kiểu cột Excel, bắt đầu từ nhãn đầu; không gặp nhãn đầu thì rơi về số thứ tự.
        string pre = letters.Groups[1].Value;
        var toks = new List<string>();
        int serial = 0;
        bool started = false;
        string firstToken = pre;
        while (toks.Count <= index)
        {
            string letter = Letters(serial++);
            if (skipConfusing && letter.Any(c => c is 'I' or 'O' or 'Z')) continue;
            if (!started && letter != firstToken)
            {
                // When the start letters are never reached, for example a start containing a
                // skipped letter, the loop stops after 100000 candidates and returns the letters
                // plus index + 1.
                if (serial > 100000) return pre + (index + 1).ToString(Inv);
                continue;
            }
            started = true;
            toks.Add(letter);
        }
        // Text after the start letters is kept as a suffix on every label.
        return toks[index] + letters.Groups[2].Value;
    }

    /// <summary>Cột A,B,…,Z,AA,AB,…,AZ,BA — kiểu cột Excel.</summary>
    static string Letters(int n)
    {
        string s = ""; n += 1;
        // This is bijective base 26: 0 gives A, 25 gives Z, 26 gives AA and 27 gives AB.
        while (n > 0) { int rem = (n - 1) % 26; s = (char)('A' + rem) + s; n = (n - 1) / 26; }
        return s;
    }

    /// <summary>Nhịp trục -> vị trí của từng trục theo mm. Thuần.</summary>
    public static AxisGridLayout? Build(AxisGridSettings s, out string? error)
    {
        List<double>? sx = ParseSpacing(s.SpacingX, out error);
        if (sx == null) { error = "Trục theo X: " + error; return null; }
        List<double>? sy = ParseSpacing(s.SpacingY, out error);
        if (sy == null) { error = "Trục theo Y: " + error; return null; }
        if (sx.Count == 0 && sy.Count == 0) { error = "Chưa nhập khoảng cách trục."; return null; }
        // Swap only exchanges which start string feeds each direction. Vertical axes still take
        // the first string and horizontal axes the second.
        string numStart = s.Swap ? s.FirstLetter : s.FirstNumber;
        string letStart = s.Swap ? s.FirstNumber : s.FirstLetter;
        var vert = new List<AxisLine>();
        double x = 0;
        // N spans give N + 1 axes. For "6000x3; 4500" the offsets are 0, 6000, 12000, 18000 and
        // 22500, and the final running total becomes the grid width. An empty direction still
        // yields a single axis at 0.
        for (int i = 0; i <= sx.Count; i++)
        {
            vert.Add(new AxisLine(Label(numStart, i, s.SkipConfusing), x, true));
            if (i < sx.Count) x += sx[i];
        }
        var horiz = new List<AxisLine>();
        double y = 0;
        for (int j = 0; j <= sy.Count; j++)
        {
            horiz.Add(new AxisLine(Label(letStart, j, s.SkipConfusing), y, false));
            if (j < sy.Count) y += sy[j];
        }
        error = "";
        return new AxisGridLayout(vert, horiz, x, y);
    }
}
