/*
 * Holds three user-typed volume expressions: one between cross-sections, one for a pair where only
 * one area is zero, and one for the first and last section. Pair and EdgeVolume guard and clamp
 * the inputs, pick the expression, and fetch a parsed VolumeExpression from a per-expression cache
 * keyed on its text. They turn parse errors and non-numeric results into UserException. Validate
 * parses all three with the alias tables and runs them on fixed sample values. Excel and EdgeExcel
 * parse again and rewrite the chosen expression with cell references. The text properties are
 * settable at any time; the cache re-parses whenever its stored text differs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Công thức thể tích tự nhập. Ba biểu thức riêng:
/// giữa hai mặt cắt; khi một mặt cắt có diện tích bằng không; và mặt cắt đầu/cuối. Tên biến khác được quy về
/// S1 / S2 / L (hoặc S / L) qua bảng bí danh. Mỗi biểu thức là <see cref="VolumeExpression"/> đánh giá động.</summary>
public sealed class CustomVolumeFormula
{
    /// <summary>
    /// Between two sections with S1 = 100, S2 = 60, L = 10 this gives (160 + 77.46) / 3 × 10 ≈
    /// 791.53.
    /// </summary>
    public const string DefaultBetween = "(S1 + S2 + sqrt(S1*S2))/3*L";
    /// <summary>
    /// Same text as DefaultBetween. With S2 = 0 the root term vanishes, so S1 = 80, L = 10 gives 80
    /// / 3 × 10 ≈ 266.67.
    /// </summary>
    public const string DefaultZero = "(S1 + S2 + sqrt(S1*S2))/3*L";
    public const string DefaultEdge = "S/3*L";

    public string Between { get; set; } = DefaultBetween;
    public string ZeroSide { get; set; } = DefaultZero;

    /// <summary>
    /// Chooses the edge expression through EdgeText: Wedge and the fallback use fixed text, and
    /// only Custom reads EdgeExpr.
    /// </summary>
    public EdgeFormulaKind Edge { get; set; }
    public string EdgeExpr { get; set; } = DefaultEdge;

    /// <summary>Biến chuẩn của công thức giữa hai mặt cắt.</summary>
    public static readonly string[] PairVariables = { "S1", "S2", "L" };
    public static readonly string[] EdgeVariables = { "S", "L" };

    /// <summary>Giữa 2 mặt cắt: tên biến khác quy về S1 / S2 / L.</summary>
    public static readonly IReadOnlyDictionary<string, string> PairAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["S_DAO1"] = "S1", ["S_DAO2"] = "S2",
        ["S_BOI1"] = "S1", ["S_BOI2"] = "S2",
        ["S_DAP1"] = "S1", ["S_DAP2"] = "S2",
        ["F1"] = "S1", ["F2"] = "S2",
        ["H"] = "L",
    };

    /// <summary>Mặt cắt đầu/cuối: S1 / S_DAO1 / S_BOI1 / F quy về S, H quy về L.</summary>
    public static readonly IReadOnlyDictionary<string, string> EdgeAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["S1"] = "S", ["S_DAO1"] = "S", ["S_BOI1"] = "S", ["F"] = "S", ["H"] = "L",
    };

    // bộ đệm đã phân tích; [JsonIgnore] để bộ đệm không bị ghi ra / nạp lại
    [JsonIgnore] VolumeExpression? _between, _zero, _edge;
    /// <summary>
    /// Each cached expression is paired with the text it was parsed from; Get compares the two to
    /// notice edits.
    /// </summary>
    [JsonIgnore] string? _betweenText, _zeroText, _edgeText;

    /// <summary>
    /// Copies only the four settings; the clone starts with empty caches and parses on first use.
    /// </summary>
    public CustomVolumeFormula Clone() =>
        new()
        {
            Between = Between,
            ZeroSide = ZeroSide,
            Edge = Edge,
            EdgeExpr = EdgeExpr,
        };

    public void Reset()
    {
        Between = DefaultBetween;
        ZeroSide = DefaultZero;
        Edge = EdgeFormulaKind.Pyramid;
        EdgeExpr = DefaultEdge;
    }

    /// <summary>Các biểu thức đều là công thức mặc định. So sau khi chuẩn hoá bằng <c>VolumeExpression.Pretty</c>,
    /// không phân biệt HOA/thường.</summary>
    public bool IsDefault =>
        Same(Between, DefaultBetween)
        && Same(ZeroSide, DefaultZero)
        && Edge == EdgeFormulaKind.Pyramid;

    private static bool Same(string a, string b) =>
        string.Equals(VolumeExpression.Pretty(a), VolumeExpression.Pretty(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Biểu thức đầy đủ mặt cắt đầu/cuối (tính thể tích).</summary>
    public string EdgeText => Edge switch
    {
        EdgeFormulaKind.Wedge => "S/2*L",
        EdgeFormulaKind.Custom => EdgeExpr,
        _ => DefaultEdge,
    };

    /// <summary>Kiểm tra: mỗi biểu thức phải phân tích được và có L (khoảng cách), rồi thử với giá trị mẫu.
    /// Null nếu hợp lệ.</summary>
    public string? Validate()
    {
        // EdgeText is validated rather than EdgeExpr, so a stored custom text is checked only when
        // Edge is Custom.
        foreach (var (label, text, vars, aliases) in new[]
        {
            ("Công thức giữa 2 mặt cắt", Between, PairVariables, PairAliases),
            ("Công thức khi một mặt = 0", ZeroSide, PairVariables, PairAliases),
            ("Công thức mặt cắt đầu / cuối", EdgeText, EdgeVariables, EdgeAliases),
        })
        {
            // The first failing expression returns its label with the parser's message, and later
            // ones are not checked.
            if (!VolumeExpression.TryParse(text, vars, out var expr, out var err, aliases))
            {
                return label + ": " + err;
            }
            // The L check looks at the variable set of the parsed expression, which was built with
            // the alias table passed to the parser.
            if (!expr!.Variables.Contains("L"))
            {
                return label + ": biểu thức chưa có L (khoảng cách) — thể tích phải nhân với khoảng cách.";
            }
        }

        // thử với giá trị mẫu để báo sớm chia cho 0, căn số âm…
        double bSmp = PairRaw(100, 60, 10);
        // S2 = 0 makes PairRaw pick ZeroSide, so each of the three expressions runs once. PairRaw
        // and EdgeRaw are called directly, without the guards and exception wrapping of Pair and
        // EdgeVolume.
        double bZero = PairRaw(80, 0, 10);
        double bEdg = EdgeRaw(50, 10);
        // Only NaN or infinite results are reported; a zero or negative sample volume passes.
        if (!Finite(bSmp))
        {
            return "Công thức giữa 2 mặt cắt cho kết quả không phải số với S1 = 100, S2 = 60, L = 10 (chia cho 0 / căn số âm?).";
        }
        if (!Finite(bZero))
        {
            return "Công thức khi một mặt = 0 cho kết quả không phải số với S1 = 80, S2 = 0, L = 10 (chia cho 0 / căn số âm?).";
        }
        if (!Finite(bEdg))
        {
            return "Công thức mặt cắt đầu / cuối cho kết quả không phải số với S = 50, L = 10.";
        }
        return null;
    }

    private static bool Finite(double v) => !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// Re-parses when nothing is cached yet or the property text has changed since the last parse;
    /// otherwise it returns the stored expression.
    /// </summary>
    private VolumeExpression Get(ref VolumeExpression? cache, ref string? cacheText, string text, string[] vars,
        IReadOnlyDictionary<string, string>? aliases)
    {
        if (cache is null || cacheText != text)
        {
            cache = VolumeExpression.Parse(text, vars, aliases);
            cacheText = text;
        }
        return cache;
    }

    private double PairRaw(double s1, double s2, double l)
    {
        // Exactly one area ≤ 0 selects ZeroSide. Otherwise Between is used: both areas positive,
        // or both ≤ 0 when called directly. Any name other than S1 or S2 receives l.
        var e = (s1 <= 0) != (s2 <= 0)
            ? Get(ref _zero, ref _zeroText, ZeroSide, PairVariables, PairAliases)
            : Get(ref _between, ref _betweenText, Between, PairVariables, PairAliases);
        return e.Evaluate(n => n == "S1" ? s1 : n == "S2" ? s2 : l);
    }

    private double EdgeRaw(double s, double l) =>
        Get(ref _edge, ref _edgeText, EdgeText, EdgeVariables, EdgeAliases).Evaluate(n => n == "S" ? s : l);

    /// <summary>Thể tích GIỮA 2 mặt cắt. Bằng 0 khi L ≤ 0 hoặc cả hai diện tích ≤ 0; khi đúng một mặt ≤ 0 dùng
    /// <see cref="ZeroSide"/>, còn lại <see cref="Between"/>. Diện tích âm coi như 0.</summary>
    public double Pair(double s1, double s2, double l)
    {
        // No distance, or no area on either side, means no volume, before any expression runs.
        if (l <= 0 || (s1 <= 0 && s2 <= 0)) return 0;
        double v;
        // Negative areas are passed as 0. For example, S1 = −5, S2 = 40 runs ZeroSide with S1 = 0,
        // S2 = 40.
        try { v = PairRaw(Math.Max(0, s1), Math.Max(0, s2), l); }
        catch (ExpressionException ex) { throw new UserException("Công thức tự nhập: " + ex.Message); }
        // The message shows the caller's areas, not the clamped ones.
        if (!Finite(v)) throw new UserException(FormattableString.Invariant(
            $"Công thức tự nhập cho kết quả không phải số tại S1 = {s1:0.##}, S2 = {s2:0.##}, L = {l:0.##} (chia cho 0 / căn số âm?) — sửa công thức."));
        return v;
    }

    /// <summary>Thể tích của MỘT mặt cắt đầu/cuối (diện tích s, khoảng cách h từ mặt cắt gần nhất).</summary>
    public double EdgeVolume(double s, double h)
    {
        // Same guards as Pair: no area or no distance gives 0 without evaluating.
        if (s <= 0 || h <= 0) return 0;
        double v;
        try { v = EdgeRaw(s, h); }
        catch (ExpressionException ex) { throw new UserException("Công thức mặt cắt đầu / cuối: " + ex.Message); }
        if (!Finite(v)) throw new UserException(FormattableString.Invariant(
            $"Công thức mặt cắt đầu / cuối cho kết quả không phải số tại S = {s:0.##}, L = {h:0.##}."));
        return v;
    }

    /// <summary>Biểu thức đang áp cho cặp diện tích này (để ghi chú lên bảng Excel): đúng một mặt ≤ 0 thì
    /// <see cref="ZeroSide"/>, còn lại <see cref="Between"/>.</summary>
    public string ExpressionFor(double s1, double s2) => (s1 <= 0) != (s2 <= 0) ? ZeroSide : Between;

    /// <summary>
    /// Builds the Excel formula for a pair row by putting cell references c1, c2 and cl in place of
    /// S1, S2 and L. Both areas ≤ 0 give the literal 0, as Pair does. Text that does not parse
    /// gives null rather than an exception. The expression is chosen by ExpressionFor, the same
    /// test PairRaw uses.
    /// </summary>
    public string? Excel(double s1, double s2, string c1, string c2, string cl)
    {
        if (s1 <= 0 && s2 <= 0)
        {
            return "0";
        }
        return VolumeExpression.TryParse(ExpressionFor(s1, s2), PairVariables, out var expr, out _, PairAliases)
            ? expr!.ToExcel(n => n == "S1" ? c1 : n == "S2" ? c2 : cl)
            : null;
    }

    /// <summary>
    /// Edge counterpart: cs replaces S and cl replaces L in EdgeText; returns null when the text
    /// does not parse.
    /// </summary>
    public string? EdgeExcel(string cs, string cl) =>
        VolumeExpression.TryParse(EdgeText, EdgeVariables, out var expr, out _, EdgeAliases)
            ? expr!.ToExcel(n => n == "S" ? cs : cl)
            : null;

    public string Describe() =>
        "giữa 2 mặt cắt V = " + VolumeExpression.Pretty(Between)
        + "; một mặt = 0: V = " + VolumeExpression.Pretty(ZeroSide)
        + "; mặt cắt đầu / cuối V = " + VolumeExpression.Pretty(EdgeText);

    public override string ToString() => Describe();

    /// <summary>Chuỗi thử với giá trị mẫu; lỗi công thức trả về thông báo lỗi.</summary>
    public string Sample()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        try
        {
            // Goes through Pair and EdgeVolume, so the second sample exercises ZeroSide, and
            // failures arrive as UserException.
            return "Thử: S1 = 100, S2 = 60, L = 10 → " + Pair(100, 60, 10).ToString("0.###", inv)
                   + " m³ · S1 = 80, S2 = 0 → " + Pair(80, 0, 10).ToString("0.###", inv)
                   + " m³ · mặt cắt đầu S = 50, L = 10 → " + EdgeVolume(50, 10).ToString("0.###", inv) + " m³";
        }
        catch (UserException ex)
        {
            // The error text takes the place of the sample line.
            return ex.Message;
        }
    }
}
