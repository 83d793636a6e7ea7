using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>
/// The analysis-sample sheet: its rows written from samples, and samples read back from rows,
/// finding the columns by their header names (in any order, with or without diacritics) and
/// reporting every cell it cannot use.
/// </summary>
public static class AshSampleFile
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static readonly string[] Headers =
        ["Lỗ khoan", "Vỉa", "Số hiệu mẫu", "Sâu từ (m)", "Sâu đến (m)", "Ak (%)", "Thể trọng (t/m³)"];
    public const string NoteHeader = "Ghi chú";

    /// <summary>A number written with a decimal point or a decimal comma; spaces are ignored.</summary>
    public static bool Num(string? text, out double v)
    {
        var t = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "");
        t = t.Contains('.') ? t.Replace(",", "") : t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, Inv, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>Lower case without diacritics and with single spaces, for comparing names.</summary>
    public static string Plain(string? s) => BoreholeTable.Plain(s ?? "");

    public static string Fmt(double v) => v.ToString("0.###", Inv);

    /// <summary>The header row, then one row per sample.</summary>
    public static List<string[]> Rows(IEnumerable<AshSample> samples, IReadOnlyList<QualityIndicator>? indicators)
    {
        var ind = indicators ?? [];
        var rows = new List<string[]>();
        rows.Add([.. Headers, .. ind.Select(q => q.Header), NoteHeader]);
        foreach (var s in samples)
            rows.Add([s.Hole, s.Seam, s.Id, Fmt(s.From), Fmt(s.To), Fmt(s.Ash), s.Density is { } d ? Fmt(d) : "",
                .. ind.Select(q => s.Extra.TryGetValue(q.Code, out var x) ? Fmt(x) : ""), s.Note]);
        return rows;
    }

    /// <summary>
    /// Samples from rows whose first row is the header; <paramref name="firstLine"/> is the sheet
    /// line of that header, for the messages. A row missing the hole, a depth or Ak is an error
    /// and is left out; a bad density or indicator is a warning and only that value is dropped.
    /// </summary>
    public static (List<AshSample> Samples, List<SampleProblem> Problems) Parse(
        IReadOnlyList<IReadOnlyList<string>> rows, int firstLine, IReadOnlyList<QualityIndicator>? indicators)
    {
        var samples = new List<AshSample>();
        var problems = new List<SampleProblem>();
        if (rows.Count == 0) { problems.Add(new SampleProblem(0, "sheet trống.", true)); return (samples, problems); }
        var head = rows[0].Select(Plain).ToList();
        int Col(string name) => head.FindIndex(h => h.StartsWith(Plain(name), StringComparison.Ordinal));
        int hole = Col("Lỗ khoan"), seam = Col("Vỉa"), id = Col("Số hiệu"), from = Col("Sâu từ"), to = Col("Sâu đến"),
            ash = Col("Ak"), dens = Col("Thể trọng"), note = Col(NoteHeader);
        var missing = new[] { (hole, "Lỗ khoan"), (from, "Sâu từ"), (to, "Sâu đến"), (ash, "Ak") }.Where(c => c.Item1 < 0).Select(c => c.Item2).ToList();
        if (missing.Count > 0)
        {
            problems.Add(new SampleProblem(firstLine, "thiếu cột " + string.Join(", ", missing) + " ở dòng tiêu đề.", true));
            return (samples, problems);
        }
        var ind = (indicators ?? []).Select(q => (q.Code, Col: head.FindIndex(h =>
            h == Plain(q.Code) || h.StartsWith(Plain(q.Code) + " ", StringComparison.Ordinal) || h.StartsWith(Plain(q.Code) + "(", StringComparison.Ordinal)))).ToList();

        for (int i = 1; i < rows.Count; i++)
        {
            var r = rows[i];
            int line = firstLine + i;
            string Cell(int c) => c >= 0 && c < r.Count ? (r[c] ?? "").Trim() : "";
            if (r.All(c => string.IsNullOrWhiteSpace(c))) continue;
            var s = new AshSample { Hole = Cell(hole), Seam = Cell(seam), Id = Cell(id), Note = Cell(note) };
            var bad = new List<string>();
            if (s.Hole.Length == 0) bad.Add("thiếu tên lỗ khoan");
            if (Num(Cell(from), out var f)) s.From = f; else bad.Add($"sâu từ \"{Cell(from)}\" không phải số");
            if (Num(Cell(to), out var t)) s.To = t; else bad.Add($"sâu đến \"{Cell(to)}\" không phải số");
            if (Num(Cell(ash).TrimEnd('%'), out var a)) s.Ash = a; else bad.Add($"Ak \"{Cell(ash)}\" không phải số");
            if (bad.Count > 0) { problems.Add(new SampleProblem(line, string.Join("; ", bad) + " — bỏ mẫu.", true)); continue; }
            if (Cell(dens).Length > 0)
            {
                if (Num(Cell(dens), out var d)) s.Density = d;
                else problems.Add(new SampleProblem(line, $"thể trọng \"{Cell(dens)}\" không phải số — bỏ qua thể trọng.", false));
            }
            foreach (var (code, col) in ind)
            {
                var text = Cell(col);
                if (text.Length == 0) continue;
                if (Num(text, out var x)) s.Extra[code] = x;
                else problems.Add(new SampleProblem(line, $"{code} \"{text}\" không phải số — bỏ qua.", false));
            }
            samples.Add(s);
        }
        return (samples, problems);
    }
}
