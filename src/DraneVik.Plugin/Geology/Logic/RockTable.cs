/*
 * Keeps the rock-code table. Each RockCode pairs an integer code with a name, hatch pattern,
 * scale, angle, colour and coal flag, and RockTable is the list serialized with System.Text.Json.
 * Default builds the starting table and MigrateScales rewrites known old scales in place. Find,
 * IsCoal and NameOf look codes up, while Check only reports problems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Geology.Logic;

public sealed class RockCode
{
    public int Code { get; set; }
    public string Name { get; set; } = "";
    public string Pattern { get; set; } = "ANSI31";
    public double Scale { get; set; } = 1.0;
    public double Angle { get; set; }        // ° (AutoCAD)
    public double Density { get; set; }      // thông tin
    public bool Coal { get; set; }           // mã này là than
    public short Color { get; set; } = 7;

    public double Factor { get; set; } = 1;   // hệ số nhân (≤ 0 → tính như 1)
    /// <summary>
    /// A Factor of 0 or less counts as 1, e.g. −2 gives Mult 1. JsonIgnore keeps this value out of
    /// saved JSON.
    /// </summary>
    [JsonIgnore] public double Mult => Factor > 0 ? Factor : 1;
}

// Bảng mã đất đá.
public sealed class RockTable
{
    public List<RockCode> Codes { get; set; } = new();

    /// <summary>
    /// Codes are not contiguous (no 9 or 11–14). Pattern names other than AR-CONC, SOLID and EARTH
    /// are keys of RockPatterns.Builtin.
    /// </summary>
    public static RockTable Default()
    {
        return new RockTable
        {
            Codes = new List<RockCode>
            {
                new() {Code = 1,  Name = "Dăm kết",  Pattern = "AR-CONC", Scale = 0.5},
                new() {Code = 2,  Name = "Cuội kết", Pattern = "SANKET",  Scale = 1.5},
                new() {Code = 3,  Name = "Sạn kết",  Pattern = "CUOI",    Scale = 1.0},
                new() {Code = 4,  Name = "Cát kết",  Pattern = "CAT_KET", Scale = 5},
                new() {Code = 5,  Name = "Bột kết",  Pattern = "BOT_KET", Scale = 10},
                new() {Code = 6,  Name = "Sét kết",  Pattern = "SET_KET", Scale = 3},
                new() {Code = 7,  Name = "Sét than", Pattern = "SET_THAN", Scale = 12, Color = 8},
                new() {Code = 8,  Name = "Than bẩn", Pattern = "THAN_BAN", Scale = 12, Color = 8},
                new() {Code = 10, Name = "Than",     Pattern = "SOLID",   Color = 250, Coal = true},
                new() {Code = 15, Name = "Đất phủ",  Pattern = "EARTH",   Scale = 2, Angle = 0},
                new() {Code = 16, Name = "Đổ thải",  Pattern = "AR-CONC", Scale = 2.5, Angle = 0},
            }
        };
    }

    /// <summary>
    /// Returns the first row with that code, so among duplicates the earlier row wins, and null
    /// when none matches.
    /// </summary>
    public RockCode? Find(int code) => Codes.FirstOrDefault(c => c.Code == code);

    // Tỷ lệ mẫu dựng sẵn trước đây quá mau — so khớp (pattern, tỷ lệ cũ) rồi gán tỷ lệ mới.
    public int MigrateScales()
    {
        // Per trimmed pattern name, only a row whose scale still equals the old value within 1e-9
        // is changed. E.g. CAT_KET at 13 becomes 5, while CAT_KET at 7 is left alone. No pattern's
        // new value equals its old one, so a second run changes nothing; the count of changed rows
        // is returned.
        var old = new Dictionary<string, (double From, double To)>(StringComparer.OrdinalIgnoreCase)
        {
            ["SANKET"] = (2.5, 1.5), ["CUOI"] = (3.75, 1), ["CAT_KET"] = (13, 5),
            ["BOT_KET"] = (35, 10), ["SET_KET"] = (5, 3), ["SET_THAN"] = (35, 12),
            ["THAN_BAN"] = (35, 12), ["EARTH"] = (1, 2),
        };
        int n = 0;
        foreach (var c in Codes)
            if (old.TryGetValue(c.Pattern.Trim(), out var o) && Math.Abs(c.Scale - o.From) < 1e-9)
            { c.Scale = o.To; n++; }
        return n;
    }
    public bool IsCoal(int code) => Find(code)?.Coal ?? false;
    /// <summary>
    /// Falls back to 'Mã' plus the number when the code is missing or its name is empty.
    /// </summary>
    public string NameOf(int code) => Find(code) is { Name.Length: > 0 } c ? c.Name : $"Mã {code}";

    /// <summary>
    /// Flags duplicate codes, blank names, negative density and non-positive factor; nothing is
    /// changed, and an empty list means no issue found.
    /// </summary>
    public List<string> Check()
    {
        var issues = new List<string>();
        foreach (var g in Codes.GroupBy(c => c.Code).Where(g => g.Count() > 1))
            issues.Add($"Mã {g.Key} trùng {g.Count()} dòng.");
        foreach (var c in Codes.Where(c => c.Name.Trim().Length == 0))
            issues.Add($"Mã {c.Code} chưa có tên.");
        foreach (var c in Codes.Where(c => c.Density < 0))
            issues.Add($"Mã {c.Code}: tỷ trọng âm.");
        foreach (var c in Codes.Where(c => c.Factor <= 0))
            issues.Add($"Mã {c.Code}: hệ số nhân ≤ 0 — tính như 1.");
        return issues;
    }

}
