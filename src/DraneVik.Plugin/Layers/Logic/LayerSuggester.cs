/*
 * Proposes a standard layer name, a confidence and a reason for one raw drawing layer name.
 * Suggest tries these steps in order, and the first one that answers wins: a saved mapping, the
 * old plugin-layer remap in PluginLayers, the generic-linework list, the ordered keyword rules,
 * and then the object-type shares. A survey period found by DetectPeriod, or a bare year, becomes
 * a suffix through Suggest and WithYear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>Gợi ý tên layer chuẩn cho một layer của bản vẽ gốc. Ánh xạ đã lưu thắng suy đoán.</summary>
public sealed record LayerSuggestion(string Target, Confidence Confidence, string Reason);

/// <summary>Số đối tượng theo loại trên một layer (điểm, chữ cao độ, chữ thường, polyline 3D,
/// polyline, hatch, block, kích thước).</summary>
public sealed record LayerContent(int Points, int ElevationTexts, int Texts, int Polylines3d,
                                  int Polylines, int Hatches, int Blocks, int Dimensions, int Total);

/// <summary>
/// Generic words stop the guess before any rule, so "DUONG TAM" never reaches the "DUONG" rule.
/// Rules run from top to bottom and the first matching key wins, which is why "KHUNG TEN" sits
/// above "KHUNG".
/// </summary>
public static class LayerSuggester
{
    // Nét vẽ chung: không đoán nhãn theo tên.
    private static readonly string[] Generic =
    {
        "KHUAT", "DUONG TAM", "TAM", "DUONG BAO", "DUONGBAO", "CENTER", "HIDDEN",
    };

    // Thứ tự ưu tiên: lớp CỤ THỂ trước lớp CHUNG. AddYear: gắn kỳ làm hậu tố khi nhóm là KH/TK.
    private static readonly (string[] Keys, string Token, bool AddYear)[] Rules =
    {
        (new[] { "TALUY", "TA LUY" }, "TALUY", true),
        (new[] { "MEP TANG", "MEPTANG", "MEP" }, "MEP_TANG", true),
        (new[] { "CHAN TANG", "CHANTANG", "CHAN" }, "CHAN_TANG", true),
        (new[] { "BIEN", "KHKT" }, "BIEN_KHAI_THAC", true),
        (new[] { "BAI THAI" }, "BAI_THAI", true),
        (new[] { "DO CAO", "DOCAO", "CAO DO", "CAODO", "DIEM COS", "COS", "DIEM DO" }, "DIEM_COS", true),
        (new[] { "DDONG", "DONG MUC", "DUONG DONG MUC" }, "TD-DONG_MUC_CON", false),
        (new[] { "LO VIA", "LOVIA" }, "DC-LO_VIA", false),
        (new[] { "TRU VIA" }, "DC-TRU_VIA", false),
        (new[] { "VACH VIA" }, "DC-VACH_VIA", false),
        (new[] { "LO KHOAN", "LK" }, "DC-LO_KHOAN", false),
        (new[] { "DUT GAY" }, "DC-DUT_GAY", false),
        (new[] { "MAT CAT", "MATCAT", "TRUC MC", "MC" }, "MC-TUYEN", false),
        (new[] { "KHUNG TEN" }, "KC-KHUNG_TEN", false),
        (new[] { "KHUNG" }, "KC-KHUNG", false),
        (new[] { "LUOI" }, "KC-LUOI_TOA_DO", false),
        (new[] { "GPKT", "GIAY PHEP", "GP" }, "RG-GIAY_PHEP", false),
        (new[] { "QUY HOACH", "QH", "RGQH" }, "RG-QUY_HOACH", false),
        (new[] { "THU HOI" }, "RG-THU_HOI_DAT", false),
        (new[] { "RANH GIOI", "RG" }, "RG-QUY_HOACH", false),
        (new[] { "KHO THAN" }, "CT-KHO_THAN", false),
        (new[] { "BANG TAI" }, "CT-BANG_TAI", false),
        (new[] { "SONG", "SUOI", "MUONG", "HO NUOC" }, "TD-SONG_SUOI", false),
        (new[] { "DUONG", "DUONGTK" }, "TD-DUONG", false),
        (new[] { "CAP 2", "KHONG CHE", "MOC", "TRAM" }, "TD-DIEM_KHONG_CHE", false),
        (new[] { "DIM", "KICH THUOC", "KICHTHUOC" }, "GC-KICH_THUOC", false),
        (new[] { "HATCH", "HACTH", "HATC" }, "GC-TO_MAU", false),
        (new[] { "TEXT", "GHI CHU", "CHU", "TIT", "TITLE" }, "GC-CHU", false),
    };

    /// <summary>Gợi ý cho MỘT layer. <paramref name="content"/> là tỉ lệ object nếu có;
    /// <paramref name="saved"/> là ánh xạ đã lưu (thắng mọi suy đoán). Không thấy mới trả None.</summary>
    public static LayerSuggestion Suggest(string layer, LayerContent content = null,
                                          IReadOnlyDictionary<string, string> saved = null)
    {
        // An exact key hit returns before any parsing; a null dictionary skips this step.
        if (saved != null && saved.TryGetValue(layer, out var hit))
            return new LayerSuggestion(hit, Confidence.Saved, "Ánh xạ đã lưu");

        // Layer của chính plugin khác prefix gốc (ZALDELIA_LT- → ZALDELIA-LT-): quy thẳng theo bảng.
        if (PluginLayers.FromLegacy(layer) is { } remapped)
            return new LayerSuggestion(remapped, Confidence.High, "Layer plugin ZALDELIA bản cũ");

        var norm = LayerStandard.Normalize(layer);
        // Each run of characters outside A-Z and 0-9 becomes one space and both ends get a space,
        // so a normalized "KH_TALUY" becomes " KH TALUY ". A later " KH " test then matches whole
        // words only, not "KHUNG".
        var spaced = " " + Regex.Replace(norm, @"[^A-Z0-9]+", " ").Trim() + " ";
        // Năm/kỳ: "2025", "Q2 2026", "N26", "_2025"…
        var period = DetectPeriod(spaced);
        // "2025Q2" dính liền: tách chữ số-chữ cho khớp biên.
        var spacedGlued = Regex.Replace(norm, @"(?<=[A-Z])(?=\d)|(?<=\d)(?=[A-Z])", " ");
        // This form also splits letters from digits, so "KH2025Q2" becomes " KH 2025 Q 2 ". The
        // Generic list, the rules and Group all test this form.
        spacedGlued = " " + Regex.Replace(spacedGlued, @"[^A-Z0-9]+", " ").Trim() + " ";
        // When DetectPeriod found nothing or only a quarter, a standalone 19xx or 20xx year is taken
        // from the split form and put before that quarter, so "KH2025Q2" yields "2025" with no quarter.
        if (period == null || period.StartsWith("Q", StringComparison.Ordinal))
            period = Regex.Match(spacedGlued, @" ((?:19|20)\d{2}) ") is { Success: true } m0
                ? m0.Groups[1].Value + (period ?? "") : period;

        // Returns None before any rule or content share is consulted.
        if (Generic.FirstOrDefault(k => spacedGlued.Contains(" " + k + " ")) is { } g)
            return new LayerSuggestion("", Confidence.None,
                $"Nét vẽ chung (\"{g}\") — chọn tay");          // bỏ qua, KHÔNG đoán nhãn

        foreach (var (keys, token, addYear) in Rules)
        {
            if (keys.FirstOrDefault(k => spacedGlued.Contains(" " + k + " ")) is not { } hit2)
                continue;
            // Tokens that contain a dash keep their own prefix; bare tokens get KH, TK or TD from
            // Group.
            var target = token.Contains('-') ? token : Group(spacedGlued, period) + "-" + token;
            // Năm là HẬU TỐ, chỉ gắn cho nhóm KH/TK.
            var yr = addYear && period != null;
            // The period is appended here only for AddYear rules whose prefix is KH or TK: "KH
            // TALUY 2025" gives period "2025" and target "KH-TALUY-2025".
            if (yr)
            {
                var prefix = target.Split('-')[0];
                yr = prefix == "KH" || prefix == "TK";
            }
            if (yr) target = target + "-" + period;
            // WithYear still runs for every rule, adding a period that LayerStandard.IsYearPeriod
            // accepts even to fixed-prefix tokens. Its EndsWith check keeps the suffix from being
            // added twice.
            return new LayerSuggestion(WithYear(target, period), Confidence.High, $"Tên chứa \"{hit2}\"");
        }

        // Khối tỉ lệ object: loại đối tượng chiếm trên 60% quyết định nhãn.
        if (content is { Total: > 0 } c)
        {
            // A type must exceed 60 percent of Total, and the types are checked in this order:
            // with Total 10, seven points or elevation texts win but six do not. A four-character
            // year period gives TD-DIEM_COS-<year>; any other period, such as "2026Q2", gives
            // KH-DIEM_COS-<period>.
            if (c.Points + c.ElevationTexts > c.Total * 0.6)
                return new LayerSuggestion(period == null
                        ? "TD-DIEM_COS"
                        : LayerStandard.IsYearPeriod(period) && period.Length == 4
                            ? $"TD-DIEM_COS-{period}"
                            : $"KH-DIEM_COS-{period}",
                    Confidence.Low, "Chủ yếu là điểm / chữ cao độ");
            if (c.Dimensions > c.Total * 0.6)
                return new LayerSuggestion(WithYear("GC-KICH_THUOC", period), Confidence.Low, "Chủ yếu là kích thước");
            if (c.Hatches > c.Total * 0.6)
                return new LayerSuggestion(WithYear("GC-TO_MAU", period), Confidence.Low, "Chủ yếu là hatch");
            if (c.Texts > c.Total * 0.6)
                return new LayerSuggestion(WithYear("GC-CHU", period), Confidence.Low, "Chủ yếu là chữ");
            if (c.Polylines3d > c.Total * 0.6)
                return new LayerSuggestion(period != null ? $"KH-MEP_TANG-{period}" : "TD-MEP_TANG",
                    Confidence.Low, "Chủ yếu là polyline 3D (mép / chân tầng?)");
        }

        // Reached when nothing matched, or when content is null or has a zero Total.
        return new LayerSuggestion("", Confidence.None, "Chưa đoán được — chọn tay");
    }

    /// <summary>Gắn kỳ làm hậu tố nếu kỳ là năm hợp lệ và nhãn chưa mang sẵn kỳ đó.</summary>
    private static string WithYear(string target, string period)
        => period != null && LayerStandard.IsYearPeriod(period)
           && !target.EndsWith("-" + period, StringComparison.Ordinal) ? target + "-" + period : target;

    /// <summary>
    /// KHKT gives KH, TK or THIET KE gives TK, then KH, KE HOACH or any period gives KH, and
    /// otherwise the result is TD. With a period the result is never TD.
    /// </summary>
    private static string Group(string n, string period)
         => n.Contains(" TK ") || n.Contains(" THIET KE ") || n.Contains(" KHKT ") ? (n.Contains(" KHKT ") ? "KH" : "TK")
            : n.Contains(" KH ") || n.Contains(" KE HOACH ") || period != null ? "KH" : "TD";

    /// <summary>Kỳ đo trong tên: "2026", "26"/"N26" (= 2026), kèm quý "Q2" → "2026Q2".
    /// Không thấy năm → null.</summary>
    internal static string DetectPeriod(string n)
    {
        string year = null;
        // The patterns are tried in order: a standalone 20xx year, then a standalone "26" or "N26"
        // (giving "2026"), then "N2x" at a word start with text after it, as in "N20ABC" giving
        // "2020". A 19xx year is not matched here.
        var y4 = Regex.Match(n, @" (20\d{2}) ");
        if (y4.Success) year = y4.Groups[1].Value;
        else
        {
            var y2 = Regex.Match(n, @" N?(2\d) ");           // 26 / N26
            if (y2.Success) year = "20" + y2.Groups[1].Value;
            else
            {
                var yn = Regex.Match(n, @" N(2\d)(?!\d)");   // PLAN-N20, PLAN-N26
                if (yn.Success) year = "20" + yn.Groups[1].Value;
            }
        }
        // A standalone Q1 to Q4 is joined after the year, so " Q2 2026 " gives "2026Q2"; with no
        // year the result is just "Q2".
        var q = Regex.Match(n, @" Q([1-4]) ");
        return q.Success ? year + "Q" + q.Groups[1].Value : year;
    }
}
