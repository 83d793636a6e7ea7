/*
 * Builds a layer name from a prefix, a layer name and a hyphenated attribute value, cleaned in one
 * of two ways. In ascii mode each part goes through Token; otherwise only the characters matched
 * by Bad become underscores and accents stay. The result is never empty and never longer than 200
 * characters.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Cartography.Logic
{
    /// <summary>
    /// Tên lớp khi dựng .mif. Thuần chuỗi — không tham chiếu AutoCAD.
    /// Quy ước: tiền tố, xong đến tên lớp MapInfo, kèm giá trị thuộc tính sau
    /// gạch giữa; ký tự lạ (&lt;&gt;/\\":;?*|,=`) thay bằng gạch dưới.
    /// </summary>
    public static class MifLayerNamer
    {
        /// <summary>
        /// Tên lớp từ tiền tố, tên lớp MapInfo và giá trị thuộc tính.
        /// Ascii bật biến thể không dấu, chỉ gồm A-Z, 0-9, '-' và '_'.
        /// </summary>
        public static string Name(string prefix, string layer, string value, bool ascii)
        {
            string Part(string s) => ascii ? Token(s) : Bad.Replace(s.Trim(), "_");
            // A null value adds no suffix and a blank value adds "-TRONG", so the two cases stay
            // distinct.
            string val = value == null ? "" : (value.Trim().Length == 0 ? "-TRONG" : "-" + Part(value));
            // With ascii, "TD_", "Giao thông" and "Đường" give "TD" + "GIAO_THONG" + "-DUONG",
            // because Token trims the prefix's trailing underscore. Without ascii the same inputs
            // give "TD_Giao thông-Đường".
            string nm = (Part(prefix.Trim()) + Part(layer) + val).Trim();
            if (nm.Length == 0) nm = "MIF";
            return nm.Length <= 200 ? nm : nm[..200];
        }

        /// <summary>
        /// Token ASCII từ tên MapInfo: Đ/đ gấp thành D/d, NFD gỡ các dấu chồng,
        /// ký tự lạ — kể cả dấu chấm câu — thay _ rồi gom _ lặp, bỏ _ đầu cuối.
        /// </summary>
        public static string Token(string s)
        {
            // Đ and đ are replaced first because FormD does not split them into D plus a mark.
            string v = s.Replace('đ', 'd').Replace('Đ', 'D');
            var sb = new StringBuilder();
            foreach (char c in v.Normalize(NormalizationForm.FormD))
            {
                // After FormD, dropping nonspacing marks turns "ờ" into "o"; a letter with no
                // decomposition stays whole and becomes '_' below.
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                char u = char.ToUpperInvariant(c);
                sb.Append(u is >= 'A' and <= 'Z' or >= '0' and <= '9' || u is '-' ? u : '_');
            }
            // For example, "a, b" becomes "A__B" and then "A_B".
            return Regex.Replace(sb.ToString(), "_+", "_").Trim('_');
        }

        private static readonly Regex Bad = new(@"[<>/\\"":;?*|,=`]", RegexOptions.Compiled);
    }
}
