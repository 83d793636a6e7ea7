/*
 * Holds a snapshot of layer state for the quick picker and prepares it for display. Sort orders
 * names with NaturalComparer and puts external-reference layers last. Filter narrows the list by
 * search words compared through Fold, and Status and Display build the combo text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>Một layer trong panel nhanh (snapshot, thuần).</summary>
public sealed record QuickLayer(string Name, bool Off, bool Frozen, bool Locked, bool Current,
    byte R = 255, byte G = 255, byte B = 255, bool Xref = false);

/// <summary>Xử lý danh sách layer cho panel nhanh (thuần).</summary>
public static class LayerQuick
{
    /// <summary>So sánh tự nhiên: số nhóm theo giá trị (A2 &lt; A10), không phân biệt hoa/thường.</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every sort.
        /// </summary>
        public static readonly NaturalComparer Instance = new();

        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            // Null sorts before any string. The case where both are null is already caught by
            // ReferenceEquals.
            if (x == null) return -1;
            if (y == null) return 1;
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int i0 = i, j0 = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    // Leading zeros are stripped and a longer digit run counts as the larger
                    // number. So "A2" < "A10" because of length 1 against 2, with no parsing and
                    // no overflow on long runs.
                    string a = x.Substring(i0, i - i0).TrimStart('0');
                    string b = y.Substring(j0, j - j0).TrimStart('0');
                    if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
                    int dNum = string.CompareOrdinal(a, b);
                    if (dNum != 0) return dNum;
                    // Equal numbers, such as "007" and "7", let the scan continue after both digit
                    // runs.
                    continue;
                }
                int d = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (d != 0) return d;
                i++;
                j++;
            }
            int byLen = (x.Length - i).CompareTo(y.Length - j);
            // A shorter remainder sorts first. Then an ordinal tie-break gives names that differ
            // only in case or leading zeros a fixed order, so "A007" comes before "A7".
            return byLen != 0 ? byLen : string.CompareOrdinal(x, y);
        }
    }

    /// <summary>Dòng trạng thái rút gọn để hiển thị (rỗng nếu layer bật, không đóng băng, không khóa).</summary>
    public static string Status(QuickLayer l)
    {
        var parts = new List<string>(3);
        if (l.Off) parts.Add("tắt");
        if (l.Frozen) parts.Add("đóng băng");
        if (l.Locked) parts.Add("khóa");
        // For example, a layer that is off and locked shows "tắt · khóa".
        return string.Join(" · ", parts);
    }

    /// <summary>Chuỗi tên + trạng thái cho combo (layer không có trạng thái chỉ hiện tên).</summary>
    public static string Display(QuickLayer l)
    {
        string s = Status(l);
        return s.Length == 0 ? l.Name : l.Name + "  (" + s + ")";
    }

    /// <summary>Đang hiển thị trên bản vẽ? (không tắt, không đóng băng — khóa KHÔNG ẩn nét vẽ.)</summary>
    public static bool Visible(QuickLayer l) => !l.Off && !l.Frozen;

    /// <summary>Phím Tab: đang hiện thì đóng băng hẳn, đang ẩn thì hiện lại.</summary>
    public static (bool On, bool Frozen) ToggleVisible(QuickLayer l) => Visible(l) ? (true, l.Frozen) : (false, false);

    /// <summary>Sắp xếp: layer thường trước (theo A→Z tự nhiên), layer của tham chiếu ngoài xuống cuối
    /// (cũng theo A→Z tự nhiên).</summary>
    public static List<QuickLayer> Sort(IEnumerable<QuickLayer> layers) =>
        layers.OrderBy(l => l.Xref).ThenBy(l => l.Name, NaturalComparer.Instance).ToList();

    /// <summary>Lọc theo ô tìm: nhiều từ cách nhau khoảng trắng = tất cả phải chứa; không dấu/không hoa-thường.</summary>
    public static List<QuickLayer> Filter(IEnumerable<QuickLayer> layers, string? query)
    {
        string[] words = Fold(query ?? "").Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
        // An empty or all-space query returns every layer as a new list.
        if (words.Length == 0) return layers.ToList();                 // trả về bản SAO (đọc-rồi-ghi an toàn)
        // Words are split on spaces only. string.Contains is ordinal, which is why both sides are
        // folded first.
        return layers.Where(l => { string n = Fold(l.Name); return words.All(w => n.Contains(w)); }).ToList();
    }

    public static string Fold(string s)
    {
        // Decomposition separates letters from their accents so the marks can be dropped; "Tường"
        // becomes "tuong".
        string decomposed = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (char ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch == '\u0111' || ch == '\u0110' ? 'd' : char.ToLowerInvariant(ch));
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
