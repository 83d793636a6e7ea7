/*
 * Holds the layer standard for mine drawings as a table of LayerSpec rows and decides whether a
 * given layer name belongs to it. Defaults builds a fresh 201-row list on every call. Find,
 * IsStandard and IsWellFormed take such a list, or any sequence of specs, plus a name, and test it
 * against spec names, period suffixes and the group table. Find is the core: IsStandard adds the
 * system-name and ZALDELIA- prefix checks in front of it, and the two period checks are shared
 * with it. Normalize and ToToken are separate helpers that strip diacritics and reduce free text
 * to an uppercase A–Z/0–9 token. The static Groups dictionary, NameRule regex and NamedBases array
 * are the only shared state, and none of these methods writes to them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Layers.Logic
{
    // Chuẩn layer. Layer theo kỳ = tên chuẩn + "-<kỳ>" (vd KH-BIEN_KHAI_THAC-2026T03).
    public static class LayerStandard
    {
        // Khớp theo thứ tự ưu tiên: đúng y khóa → "<khóa>-<kỳ>" (Periodic)
        // → "<khóa>-<năm>" (không Periodic) → gốc có tiền tố "-" trong NamedBases (cuối cùng).
        public static LayerSpec Find(IEnumerable<LayerSpec> specs, string name, out string period)
        {
            // Cleared first so that every null return leaves period null. Only the periodic and
            // year branches set it; a NamedBases match also returns with it still null.
            period = null;
            // The specs are walked up to four times below, so a lazy sequence is materialised
            // once. A List<LayerSpec>, such as the one Defaults returns, already is an
            // IReadOnlyList and is used without copying.
            var list = specs as IReadOnlyList<LayerSpec> ?? specs.ToList();
            // An exact, case-sensitive ordinal match wins over every suffix rule. If a name
            // repeats in specs, the earliest entry is returned.
            var exact = list.FirstOrDefault(s => s.Name.Equals(name, StringComparison.Ordinal));
            if (exact != null) return exact;
            // Only the last dash splits base from suffix, so the suffix itself can hold no dash.
            // For KH-BIEN_KHAI_THAC-2026T03 the base is KH-BIEN_KHAI_THAC and the suffix is
            // 2026T03.
            int dash = name.LastIndexOf('-');
            // dash > 0 also skips names with no dash, or with a dash only in first position; such
            // names can match nothing but an exact spec name.
            if (dash > 0)
            {
                // Periodic specs accept the wider IsPeriod set. Traced: for KH-MEP_TANG-Q3 the
                // base KH-MEP_TANG is Periodic and IsPeriod("Q3") holds, so the spec is returned
                // with period = "Q3".
                var periodic = list.FirstOrDefault(s => s.Periodic && s.Name.Equals(name.Substring(0, dash), StringComparison.Ordinal));
                // A periodic base with a suffix that is not a period, such as KH-MEP_TANG-ABC,
                // does not end the search; it falls through to the year and NamedBases checks.
                if (periodic != null && IsPeriod(name.Substring(dash + 1)))
                { period = name.Substring(dash + 1); return periodic; }
                // Non-periodic specs accept only IsYearPeriod suffixes. RG-MO-2025Q1 returns RG-MO
                // with period 2025Q1, while RG-MO-Q3 and RG-MO-NT fall through because they carry
                // no year.
                var ylt = list.FirstOrDefault(s => !s.Periodic && s.Name.Equals(name.Substring(0, dash), StringComparison.Ordinal));
                if (ylt != null && IsYearPeriod(name.Substring(dash + 1)))
                { period = name.Substring(dash + 1); return ylt; }
                // Last resort: a base listed in NamedBases takes any suffix that keeps the whole
                // name within NameRule, even one with further dashes, e.g. KH-TU_MAT_CAT-MC_5 or
                // KH-TU_MAT_CAT-A-B. The year branch runs first, so KH-TU_MAT_CAT-2026 still
                // returns period 2026, whereas KH-TU_MAT_CAT-MC_5 returns period null. A lowercase
                // suffix fails NameRule.
                foreach (var b in NamedBases)
                    if (name.StartsWith(b + "-", StringComparison.Ordinal) && NameRule.IsMatch(name))
                    {
                        // The base must also be present in the specs passed in. If it is absent,
                        // the loop moves on and the name stays unmatched.
                        var s = list.FirstOrDefault(x => x.Name.Equals(b, StringComparison.Ordinal));
                        if (s != null) return s;
                    }
            }
            // Null means the name is not part of the standard as described by specs.
            return null;
        }

        /// <summary>
        /// A name counts as standard if it is a system layer, any name under the ZALDELIA- prefix
        /// whatever follows it, or a name Find resolves; the period Find reports is discarded. The
        /// first two checks need no specs and short-circuit before the list is scanned.
        /// </summary>
        public static bool IsStandard(IEnumerable<LayerSpec> specs, string name)
            => IsSystem(name) || name.StartsWith("ZALDELIA-", StringComparison.Ordinal)
               || Find(specs, name, out _) != null;
        /// <summary>
        /// "0" is matched exactly, while Defpoints matches in any letter case, e.g. DEFPOINTS or
        /// defpoints.
        /// </summary>
        public static bool IsSystem(string name) =>
            name == "0" || name.Equals("Defpoints", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Checks form only, not membership: the name must fit NameRule, and the text before its
        /// first dash must be a Groups key. So TD-ANY_NEW_LAYER passes though no spec has it, and
        /// XX-ABC fails. NameRule allows only two or three letters before the first dash, so
        /// ZALDELIA-… names never pass here even though ZALDELIA is a Groups key; IsStandard admits
        /// them by prefix instead.
        /// </summary>
        public static bool IsWellFormed(string name) =>
            NameRule.IsMatch(name) && Groups.ContainsKey(name.Split('-')[0]);

        /// <summary>
        /// Accepted forms are a bare four-digit year (any digits, 0000 included), a year plus Q1–Q4
        /// or T01–T12, a bare quarter Q1–Q4, or the literal NT or TK. For example, 2026T12 passes,
        /// but 2026T13 and T03 do not. The anchors make partial matches such as 2026Q3X fail.
        /// </summary>
        public static bool IsPeriod(string s) => Regex.IsMatch(s, @"^(\d{4}(Q[1-4]|T(0[1-9]|1[0-2]))?|Q[1-4]|NT|TK)$");
        // Năm bắt buộc bắt đầu bằng 19 hoặc 20.
        public static bool IsYearPeriod(string s) => Regex.IsMatch(s, @"^(19|20)\d{2}(Q[1-4]|T(0[1-9]|1[0-2]))?$");
        /// <summary>
        /// Strips diacritics and uppercases. "Biên đắp" becomes "Bien dap" after mark removal, then
        /// "BIEN DAP"; spaces and punctuation survive unchanged.
        /// </summary>
        public static string Normalize(string s)
        {
            // đ and Đ are swapped by hand because they have no canonical decomposition, so FormD
            // alone would leave them intact. FormD then splits every other accented letter into
            // its base letter plus combining marks.
            var d = s.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
            // A capacity of d.Length is always enough, since characters are only ever dropped.
            var sb = new StringBuilder(d.Length);
            // Only NonSpacingMark characters are removed. So ô decomposes to o plus a circumflex
            // and keeps the o, and ă, ơ and ư lose their breve or horn the same way.
            foreach (var c in d)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            // The text is recomposed to FormC before uppercasing. ToUpperInvariant makes the
            // result independent of the current culture.
            return sb.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
        }
        // Token: bỏ dấu, thay mọi chuỗi ký tự ngoài A-Z0-9 bằng "_", tối đa 30 ký tự.
        public static string ToToken(string s)
        {
            // Runs of any other characters, spaces and punctuation included, collapse to a single
            // underscore, and underscores at the ends are trimmed. Example: "Mặt cắt 1-1" becomes
            // MAT CAT 1-1, then MAT_CAT_1_1.
            string t = Regex.Replace(Normalize(s), @"[^A-Z0-9]+", "_").Trim('_');
            // Input with no letters or digits, such as " - ", trims to empty and becomes X, so a
            // token is never empty. Longer results are cut to their first 30 characters after the
            // trim.
            return t.Length == 0 ? "X" : (t.Length <= 30 ? t : t.Substring(0, 30));
        }

        /// <summary>
        /// Shorthand for one table row. Unless passed, the linetype is Continuous, the lineweight
        /// -1, the layer is not periodic and it prints. Calls below pass these arguments by
        /// position in this parameter order.
        /// </summary>
        static LayerSpec S(string name, string desc, short color, string lt = "Continuous", double w = -1, bool periodic = false, bool plot = true)
            => new LayerSpec { Name = name, Description = desc, Color = color, Linetype = lt, Lineweight = w,
                               Periodic = periodic, Plot = plot };

        // Màu: bảng màu AutoCAD (ACI).
        public static List<LayerSpec> Defaults()
        {
            // 201 must equal the number of rows below. SetCount sizes the list so that the span
            // covers indices 0–200, and each index is assigned exactly once. A skipped index would
            // stay null, and Find would throw when reading its Name.
            var d = new List<LayerSpec>(201);
            CollectionsMarshal.SetCount(d, 201);
            // The span writes straight into the list's backing array, so it must not be used after
            // the list grows. Adding a row means raising 201 in both places above and writing the
            // next index.
            var s = CollectionsMarshal.AsSpan(d);
            // --- KC Khung, khung tên, lưới toạ độ, chú giải ---
            s[0] = S("KC-KHUNG", "Khung bản vẽ", 7, "Continuous", 0.50);
            s[1] = S("KC-KHUNG_TEN", "Khung tên, bảng", 7, "Continuous", 0.25);
            s[2] = S("KC-LUOI_TOA_DO", "Lưới toạ độ + số", 8, "Continuous", 0.13);
            s[3] = S("KC-CHU_GIAI", "Chú giải, ký hiệu", 7, "Continuous", 0.18);
            // --- TD Trắc địa — hiện trạng đo đạc ---
            s[4] = S("TD-DIEM_COS", "Điểm cos đo (POINT có cao độ / điểm đo)", 2);
            s[5] = S("TD-NHAN_COS", "Nhãn cao độ điểm cos", 7);
            s[6] = S("TD-DIEM_KHONG_CHE", "Điểm khống chế, mốc, trạm máy", 1);
            s[7] = S("TD-NHAN_KHONG_CHE", "Tên, cao độ điểm khống chế", 7);
            // TD-DIEM_LO and TD-NHAN_LO are the only periodic TD rows. TD-DIEM_LO-Q1 therefore
            // resolves by period, while the other TD names accept only year suffixes.
            s[8] = S("TD-DIEM_LO", "Điểm đường chuyền / điểm đo trong lò", 7, periodic:true);
            s[9] = S("TD-NHAN_LO", "Tên, cao độ điểm đo trong lò", 7, periodic:true);
            s[10] = S("TD-MEP_TANG", "Mép tầng (polyline 3D)", 3, "Continuous", 0.25);
            s[11] = S("TD-CHAN_TANG", "Chân tầng (polyline 3D)", 4, "Continuous", 0.25);
            s[12] = S("TD-TALUY", "Ký hiệu taluy (răng lược)", 1, "Continuous", 0.13);
            s[13] = S("TD-DONG_MUC_CAI", "Đường đồng mức cái", 30, "Continuous", 0.30);
            s[14] = S("TD-DONG_MUC_CON", "Đường đồng mức con", 32, "Continuous", 0.13);
            s[15] = S("TD-DUONG", "Mép đường, đường hiện trạng", 7, "Continuous", 0.18);
            s[16] = S("TD-SONG_SUOI", "Sông, suối, mương, hồ", 5, "Continuous", 0.18);
            s[17] = S("TD-CONG_TRINH", "Công trình hiện trạng", 6, "Continuous", 0.18);
            // --- DC Địa chất ---
            s[18] = S("DC-LO_VIA", "Đường lộ vỉa", 1, "DASHED", 0.30);
            s[19] = S("DC-TRU_VIA", "Trụ vỉa", 1, "Continuous", 0.25);
            s[20] = S("DC-VACH_VIA", "Vách vỉa", 1, "Continuous", 0.25);
            s[21] = S("DC-LO_KHOAN", "Lỗ khoan + ký hiệu", 1);
            s[22] = S("DC-NHAN_LO_KHOAN", "Tên, cao độ lỗ khoan", 7);
            s[23] = S("DC-MC_LO_KHOAN", "Thiết đồ lỗ khoan trên mặt cắt địa chất", 7);
            s[24] = S("DC-MC_NHAM_THACH", "Tô nham thạch trên mặt cắt địa chất", 8);
            s[25] = S("DC-MC_VIA", "Vách, trụ, tô vỉa trên mặt cắt địa chất", 7, "Continuous", 0.25);
            s[26] = S("DC-MC_GHI_CHU", "Ghi chú mặt cắt địa chất", 7);
            s[27] = S("DC-MC_DIA_HINH", "Đường mặt đất trên mặt cắt địa chất", 3, "Continuous", 0.25);
            s[28] = S("DC-MC_CONG_TRINH_LO", "Công trình lò cắt qua mặt cắt địa chất", 5, "Continuous", 0.25);
            // --- DC thành lò địa chất ---
            s[29] = S("DC-TL_KHUNG", "Thành lò địa chất: khung, dải thành lò, vạch lý trình", 7);
            s[30] = S("DC-TL_NHAM_THACH", "Thành lò địa chất: tô nham thạch", 8);
            s[31] = S("DC-TL_RANH_GIOI", "Thành lò địa chất: ranh giới lớp", 7);
            s[32] = S("DC-TL_CHU", "Thành lò địa chất: chữ, tiêu đề, mô tả", 7);
            s[33] = S("DC-TL_DIEM", "Thành lò địa chất: điểm đo, cao độ", 5);
            // --- DC bình đồ đẳng trị ---
            s[34] = S("DC-DANG_VACH", "Bình đồ đẳng vách vỉa", 3, "Continuous", 0.25);
            s[35] = S("DC-DANG_TRU", "Bình đồ đẳng trụ vỉa", 1, "Continuous", 0.25);
            s[36] = S("DC-DONG_CHIEU_DAY", "Bình đồ đồng chiều dày vỉa", 5, "Continuous", 0.25);
            s[37] = S("DC-DONG_DO_TRO", "Bình đồ đồng độ tro vỉa", 6, "Continuous", 0.25);
            s[38] = S("DC-DANG_TRI_CHU", "Bình đồ đẳng trị: nhãn mức, giá trị, góc dốc tại lỗ khoan", 7);
            s[39] = S("DC-DIEM_CHIEU_DAY", "Điểm chiều dày / độ tro vỉa tại lỗ khoan", 4);
            // --- DC cột cấu tạo vỉa ---
            s[40] = S("DC-CTV_KHUNG", "Cột cấu tạo vỉa: khung cột, ranh giới lớp, bảng tổng hợp", 7);
            s[41] = S("DC-CTV_NHAM_THACH", "Cột cấu tạo vỉa: tô than, lớp kẹp theo bảng mã", 8);
            s[42] = S("DC-CTV_CHU", "Cột cấu tạo vỉa: tên công trình, cao độ, chiều dày, độ tro, công thức cấu tạo", 7);
            s[43] = S("DC-CTV_NOI", "Cột cấu tạo vỉa: đường nối vách / trụ / lớp kẹp giữa các cột, đường chuẩn", 1);
            // --- DC thăm dò, đứt gãy, trữ lượng, mức cao ---
            s[44] = S("DC-HAO_THAM_DO", "Hào thăm dò: trục, biên, đoạn gặp vỉa", 1, "Continuous", 0.25);
            s[45] = S("DC-GIENG_THAM_DO", "Giếng thăm dò + ký hiệu", 1);
            s[46] = S("DC-DIEM_LO_VIA", "Điểm lộ vỉa", 1);
            s[47] = S("DC-THE_NAM", "Ký hiệu thế nằm: đường phương, hướng dốc, góc dốc", 1);
            s[48] = S("DC-NHAN_THAM_DO", "Tên, cao độ công trình thăm dò", 7);
            s[49] = S("DC-MC_THAM_DO", "Hào, giếng, điểm lộ vỉa, thế nằm trên mặt cắt địa chất", 7);
            s[50] = S("DC-DUT_GAY", "Đứt gãy", 1, "DASHDOT", 0.35);
            s[51] = S("DC-TUYEN_THAM_DO", "Tuyến thăm dò", 8, "DASHED", 0.18);
            s[52] = S("DC-KHOI_TRU_LUONG", "Khối trữ lượng: ranh giới khối (polyline kín)", 6, "Continuous", 0.25);
            s[53] = S("DC-KHOI_TRU_LUONG_CHU", "Khối trữ lượng: nhãn tên – cấp, trữ lượng Q, bảng trữ lượng", 6);
            s[54] = S("DC-BINH_DO_MUC", "Bình đồ mức cao: đường vách / trụ vỉa trên các mức", 1, "Continuous", 0.25);
            s[55] = S("DC-BINH_DO_MUC_CHU", "Bình đồ mức cao: nhãn mức, bảng theo mức", 7);
            s[56] = S("DC-MC_DUT_GAY", "Đứt gãy trên mặt cắt địa chất", 1, "DASHDOT", 0.35);
            s[57] = S("DC-RA_BINH_DO", "Ranh giới vỉa / nham thạch chiếu từ mặt cắt địa chất ra bình đồ", 4);
            s[58] = S("DC-LO_KHOAN_THI_CONG", "Lỗ khoan đang thi công", 3);
            s[59] = S("DC-LO_KHOAN_PHUONG_AN", "Lỗ khoan phương án (dự kiến)", 5, "DASHED");
            s[60] = S("DC-CUA_LO", "Cửa lò (dự án địa chất)", 5);
            // --- KH Kế hoạch khai thác (theo kỳ) ---
            s[61] = S("KH-BIEN_KHAI_THAC", "Biên khai thác kỳ kế hoạch", 1, "Continuous", 0.40, true);
            s[62] = S("KH-MEP_TANG", "Mép tầng kế hoạch", 3, "Continuous", 0.25, true);
            s[63] = S("KH-CHAN_TANG", "Chân tầng kế hoạch", 4, "Continuous", 0.25, true);
            s[64] = S("KH-DIEM_COS", "Điểm cos kế hoạch", 2, periodic:true);
            s[65] = S("KH-TALUY", "Taluy kế hoạch", 1, "Continuous", 0.13, true);
            s[66] = S("KH-BAI_THAI", "Bãi thải kế hoạch", 33, "Continuous", 0.25, true);
            // Not periodic, yet listed in NamedBases, so besides year suffixes it takes free
            // suffixes through Find's last branch.
            s[67] = S("KH-TU_MAT_CAT", "Kế hoạch đưa từ mặt cắt lên bình đồ (polyline 3D)", 30, "Continuous", 0.25);
            // A non-printing periodic row: weight -1, periodic true and plot false.
            // KH-BO_TANG_3D-2026T05 still resolves to it.
            s[68] = S("KH-BO_TANG_3D", "Bờ tầng kế hoạch: đường gãy thiết kế 3D dựng bề mặt kế hoạch (ZALDELIA_LT_BOTANG, kế hoạch 38) — không in", 8, "Continuous", -1, true, false);
            s[69] = S("KH-BIEN_DAP", "Biên đắp kỳ kế hoạch: giao tuyến sườn đắp với địa hình (biên dưới — Thiết kế tầng, kế hoạch 65)", 1, "Continuous", 0.40, true);
            s[70] = S("KH-TANG_DAO_3D", "Thiết kế tầng: đường gãy 3D sườn đào dựng bề mặt \"KH tầng <kỳ>\" (ZALDELIA_LT_TANGKH, kế hoạch 65) — không in", 8, "Continuous", -1, true, false);
            s[71] = S("KH-TANG_DAP_3D", "Thiết kế tầng: đường gãy 3D sườn đắp dựng bề mặt \"KH tầng <kỳ>\" (ZALDELIA_LT_TANGKH, kế hoạch 65) — không in", 8, "Continuous", -1, true, false);
            s[72] = S("KH-CHAN_HAO", "Chân hào kế hoạch (polyline 3D giữ cos đáy)", 4, "Continuous", 0.25, true);
            s[73] = S("KH-HAO_3D", "Hào kế hoạch: đường gãy thiết kế 3D dựng bề mặt \"KH hào <kỳ>\" (ZALDELIA_LT_HAO, kế hoạch 57) — không in", 8, "Continuous", -1, true, false);
            // --- TK Thiết kế ---
            s[74] = S("TK-MEP_TANG", "Mép tầng thiết kế", 3, "Continuous", 0.25, true);
            s[75] = S("TK-CHAN_TANG", "Chân tầng thiết kế", 4, "Continuous", 0.25, true);
            s[76] = S("TK-BIEN", "Biên thiết kế", 1, "Continuous", 0.40, true);
            s[77] = S("TK-BIEN_KHAI_THAC", "Biên khai thác thiết kế: giao tuyến thiết kế tầng – địa hình (ZALDELIA_LT_TANG có chọn địa hình)", 1, "Continuous", 0.40, true);
            s[78] = S("TK-BO_TANG_3D", "Thiết kế tầng: đường gãy thiết kế 3D dựng bề mặt ghép với địa hình (ZALDELIA_LT_TANG) — không in", 8, "Continuous", -1, true, false);
            s[79] = S("TK-TALUY", "Taluy thiết kế", 1, "Continuous", 0.13, true);
            s[80] = S("TK-GO_CHAN", "Gờ chắn trên mặt tầng thiết kế (kế hoạch 33)", 30, "Continuous", 0.18, true);
            s[81] = S("TK-RANH_CO", "Rãnh cơ (rãnh thoát nước mặt tầng) thiết kế (kế hoạch 33)", 5, "DASHED", 0.18, true);
            // The TK surface rows above are periodic, but the blasting rows from here on are not,
            // so they accept only year suffixes.
            s[82] = S("TK-NO_MIN_W", "Nổ mìn lộ thiên: đường cản W từng lỗ, nhãn W / c, kết luận kiểm (kế hoạch 29)", 6, "Continuous", 0.18);
            s[83] = S("TK-NO_MIN_LO", "Nổ mìn: ký hiệu lỗ khoan bãi nổ, điểm cao độ miệng lỗ (kế hoạch 33)", 30);
            s[84] = S("TK-NO_MIN_NHAN", "Nổ mìn: tên lỗ, chiều sâu TK / TT, cột nước", 7);
            s[85] = S("TK-NO_MIN_KIP", "Nổ mìn: đường đấu nối kíp vi sai, thời điểm nổ, lỗ khởi nổ, cảnh báo", 1, "Continuous", 0.18);
            s[86] = S("TK-NO_MIN_SODO", "Nổ mìn: sơ đồ bãi nổ (khung, tiêu đề, dim a / b / W, chú giải)", 7, "Continuous", 0.18);
            s[87] = S("TK-NO_MIN_BANG", "Nổ mìn: bảng thiết kế – thực hiện, thứ tự nổ, lượng thuốc nổ", 7);
            // --- MC Mặt cắt ---
            s[88] = S("MC-TUYEN", "Tuyến mặt cắt trên bình đồ", 6, "DASHDOT", 0.25);
            // The only periodic MC row, so section terrain lines may carry a period suffix such as
            // MC-DIA_HINH-2026Q2.
            s[89] = S("MC-DIA_HINH", "Đường địa hình trên mặt cắt", 7, "Continuous", 0.25, true);
            s[90] = S("MC-LUOI", "Lưới, thước cao độ mặt cắt", 8, "Continuous", 0.13);
            s[91] = S("MC-KE_HOACH", "Đường kế hoạch vẽ trên mặt cắt", 30, "Continuous", 0.35);
            s[92] = S("MC-MUC", "Đường mức tầng trên mặt cắt", 5, "DASHED", 0.18);
            s[93] = S("MC-GH_KH_NAM", "Giới hạn kế hoạch năm trên mặt cắt (TT 34/2018 Điều 10.4)", 2, "DASHED", 0.30);
            s[94] = S("MC-GH_THIET_KE", "Giới hạn thiết kế mỏ trên mặt cắt (TT 34/2018 Điều 10.4)", 1, "DASHDOT", 0.35);
            s[95] = S("MC-TO_DAO", "Tô vùng đào", 1);
            s[96] = S("MC-TO_DAP", "Tô vùng đắp", 3);
            s[97] = S("MC-GHI_CHU", "Ghi chú mặt cắt", 7);
            s[98] = S("MC-KHUNG_TO", "Khung tờ mặt cắt để in: khung ngoài / trong, tiêu đề, số tờ (kế hoạch 34)", 7, "Continuous", 0.35);
            s[99] = S("MC-TRUC", "Trục hệ tuyến mặt cắt vẽ trong cửa sổ Hệ tuyến (kế hoạch 34)", 6, "CENTER", 0.18);
            s[100] = S("MC-LO_KHOAN", "Lỗ khoan địa chất chiếu lên mặt cắt lộ thiên: thân lỗ, tên (kế hoạch 33)", 4, "Continuous", 0.18);
            s[101] = S("MC-VIA_LK", "Vỉa gặp trong lỗ khoan trên mặt cắt lộ thiên (kế hoạch 33)", 250, "Continuous", 0.35);
            // --- MC trắc dọc lò ---
            s[102] = S("MC-TRACDOC_LUOI", "Trắc dọc lò: lưới cao độ, khung bảng, đường gióng trạm", 8, "Continuous", 0.13);
            s[103] = S("MC-TRACDOC_NEN", "Trắc dọc lò: đường nền (mặt đường xe)", 3, "Continuous", 0.30);
            s[104] = S("MC-TRACDOC_NOC", "Trắc dọc lò: đường nóc lò", 6, "Continuous", 0.30);
            s[105] = S("MC-TRACDOC_TK", "Trắc dọc lò: đường thiết kế", 1, "DASHED", 0.25);
            s[106] = S("MC-TRACDOC_CHU", "Trắc dọc lò: chữ trong bảng, nhãn lưới, tiêu đề", 7);
            s[107] = S("MC-TRACDOC_RAY", "Trắc dọc đỉnh ray: đường đỉnh ray", 5, "Continuous", 0.40);
            s[108] = S("MC-TRACDOC_CONG", "Trắc dọc đỉnh ray: đường mặt cống (rãnh nước)", 4, "Continuous", 0.30);
            s[109] = S("MC-TRACDOC_LOI", "Trắc dọc đỉnh ray: đoạn vi phạm độ dốc (tô đỏ)", 1, "Continuous", 0.50);
            s[110] = S("MC-LOCHO_THAN", "Trắc dọc lò chợ: tô vỉa than giữa nền và nóc (kế hoạch 32 J)", 250);
            s[111] = S("MC-LOCHO_LO", "Trắc dọc lò chợ: ký hiệu lò đầu / cuối chợ, ghi chú (kế hoạch 32 J)", 5, "Continuous", 0.25);
            // --- MC trắc ngang lò ---
            s[112] = S("MC-TRACNGANG_LUOI", "Trắc ngang lò: khung ô, nền, tim (kế hoạch 33 L1)", 8, "Continuous", 0.13);
            s[113] = S("MC-TRACNGANG_DO", "Trắc ngang lò: đường bao đo được", 6, "Continuous", 0.35);
            s[114] = S("MC-TRACNGANG_TK", "Trắc ngang lò: tiết diện thiết kế", 1, "DASHED", 0.25);
            s[115] = S("MC-TRACNGANG_RAY", "Trắc ngang lò: ray, tà vẹt, rãnh nước (theo thiết kế)", 5, "Continuous", 0.18);
            s[116] = S("MC-TRACNGANG_CHU", "Trắc ngang lò: chữ, kích thước, bảng số", 7);
            s[117] = S("MC-TRACNGANG_LEM", "Trắc ngang lò: tô phần đào lẹm (vượt thiết kế)", 1);
            s[118] = S("MC-TRACNGANG_LAN", "Trắc ngang lò: tô phần lấn (thiếu so thiết kế)", 5);
            // --- TD cọc tim lò, nối điểm ---
            s[119] = S("TD-COC_LO", "Cọc tim lò: vạch cọc, tim cong (kế hoạch 33 R4)", 2);
            s[120] = S("TD-COC_LO_NHAN", "Cọc tim lò: tên cọc, lý trình, bảng toạ độ cọc", 7);
            s[121] = S("TD-NOI_DIEM", "Đường nối điểm theo danh sách tên / qua điểm cos (kế hoạch 33 N1, N2)", 3);
            // --- HC mặt cắt thép khung chống ---
            s[122] = S("HC-VC_THEP_MC", "Mặt cắt thép khung chống (SVP, I) gạch ANSI31 (kế hoạch 33 L4)", 1, "Continuous", 0.25);
            // --- TD trạm, tim lò, ký hiệu địa hình, nhà ---
            s[123] = S("TD-TRAM_LO", "Số hiệu trạm trắc dọc, khoảng cách giữa trạm trên bình đồ", 2);
            s[124] = S("TD-TIM_LO", "Tim lò (từ 2 thành lò / hướng lò) — trục trắc dọc", 6);
            s[125] = S("TD-DIEM_COS_THIEUH", "Điểm cos nguồn đo thiếu cao độ (cos \"?\")", 1);
            // Non-periodic and non-printing. periodic:false has to be written out in order to
            // reach the plot argument by position.
            s[126] = S("TD-KH_TRUC", "Trục ký hiệu đường / biên vùng không nét liền (không in)", 8, "Continuous", -1, false, false);
            s[127] = S("TD-KH_TUONG_RAO", "Tường, hàng rào", 7);
            s[128] = S("TD-KH_DUONG_DAY", "Đường dây điện, thông tin", 6);
            s[129] = S("TD-KH_DUONG_RAY", "Đường ray", 7);
            s[130] = S("TD-KH_RANH_GIOI", "Ranh giới hành chính, khu mỏ", 6);
            s[131] = S("TD-KH_RANH_VUNG", "Ranh giới thực vật, loại đất", 3);
            s[132] = S("TD-KH_THUC_VAT", "Ký hiệu thực vật, đất canh tác", 3);
            s[133] = S("TD-KH_DAT_DA", "Ký hiệu bãi cát, bãi đá, đá xít", 33);
            s[134] = S("TD-KH_DAN_CU", "Khu dân cư, sân bãi", 7);
            s[135] = S("TD-KH_NGUOI_DUNG", "Ký hiệu tự tạo (thư viện người dùng)", 7);
            s[136] = S("TD-NHA_KIEN_CO", "Nhà kiên cố + chữ loại, số tầng", 7);
            s[137] = S("TD-NHA_BAN_KIEN_CO", "Nhà bán kiên cố + chữ loại, số tầng", 7);
            s[138] = S("TD-NHA_TAM", "Nhà tạm, lán trại", 8);
            // --- KL Khối lượng ---
            s[139] = S("KL-RANH_TINH", "Ranh giới tính khối lượng", 1, "DASHED", 0.30);
            s[140] = S("KL-BANG", "Bảng khối lượng", 7, "Continuous", 0.18);
            s[141] = S("KL-PHAN_LOAI", "Tô phân loại đất đá trong / ngoài kế hoạch năm (TT 34/2018 Điều 4)", 3);
            s[142] = S("KL-TRUOT_LO", "Vùng đất đá trượt lở bắt buộc bốc (TT 34/2018 Điều 4.1b)", 6, "DASHED", 0.25);
            s[143] = S("KL-DO_TAM", "Vùng đất đá đổ tạm chuyển ra bãi thải (TT 34/2018 Điều 4.3)", 40, "DASHED", 0.25);
            // --- VC Vận chuyển ---
            s[144] = S("VC-TUYEN_DUONG", "Tuyến vận chuyển (tính cung độ)", 5, "Continuous", 0.30);
            s[145] = S("VC-DIEM_DO", "Điểm đổ (bãi thải, kho, tuyển)", 5);
            // --- VC đường mỏ ---
            s[146] = S("VC-DM_TIM", "Đường mỏ: tim tuyến thiết kế (thẳng + cong)", 1, "DASHDOT", 0.30);
            s[147] = S("VC-DM_COC", "Đường mỏ: cọc, tên cọc, lý trình, đỉnh tuyến", 2, "Continuous", 0.18);
            s[148] = S("VC-DM_MEP", "Đường mỏ: mép phần xe chạy, mép lề / nền", 4, "Continuous", 0.25);
            s[149] = S("VC-DM_TALUY", "Đường mỏ: chân / đỉnh taluy + ký hiệu răng lược", 3, "Continuous", 0.18);
            s[150] = S("VC-DM_RANH", "Đường mỏ: rãnh biên, rãnh đỉnh", 5, "DASHED", 0.18);
            s[151] = S("VC-DM_BOAT", "Đường mỏ: bờ an toàn, tường chắn (QCVN 04:2009/BCT Điều 45.4)", 30, "Continuous", 0.25);
            // --- MC, KL trắc dọc / ngang đường mỏ ---
            s[152] = S("MC-DM_TN", "Đường mỏ: đường tự nhiên trên trắc dọc / trắc ngang", 7, "Continuous", 0.25);
            s[153] = S("MC-DM_TK", "Đường mỏ: đường thiết kế (đường đỏ) trên trắc dọc / trắc ngang", 1, "Continuous", 0.35);
            s[154] = S("MC-DM_LUOI", "Đường mỏ: lưới, khung bảng trắc dọc / trắc ngang", 8, "Continuous", 0.13);
            s[155] = S("MC-DM_CHU", "Đường mỏ: chữ, số trong bảng, nhãn", 7);
            s[156] = S("KL-DM_BANG", "Đường mỏ: bảng yếu tố cong, cắm cong, toạ độ cọc, khối lượng đào đắp", 7, "Continuous", 0.18);
            s[157] = S("MC-DM_AODUONG", "Đường mỏ: lớp kết cấu áo đường trên trắc ngang (kế hoạch 33)", 5, "Continuous", 0.18);
            s[158] = S("MC-DM_BOC", "Đường mỏ: mặt đất sau bóc hữu cơ / phong hoá trên trắc ngang (kế hoạch 33)", 32, "DASHED", 0.18);
            // --- RG Ranh giới pháp lý ---
            s[159] = S("RG-GIAY_PHEP", "Ranh giấy phép khai thác", 1, "Continuous", 0.50);
            s[160] = S("RG-QUY_HOACH", "Ranh quy hoạch", 6, "DASHED", 0.35);
            s[161] = S("RG-THU_HOI_DAT", "Ranh thu hồi đất", 1, "DASHED", 0.35);
            s[162] = S("RG-MO", "Ranh giới mỏ", 1, "DASHDOT", 0.50);
            // --- CT Công trình mặt bằng ---
            s[163] = S("CT-BANG_TAI", "Băng tải", 6, "Continuous", 0.25);
            s[164] = S("CT-KHO_THAN", "Kho than", 6, "Continuous", 0.25);
            s[165] = S("CT-NHA_XUONG", "Nhà xưởng, công trình", 6, "Continuous", 0.25);
            // --- GC Ghi chú, kích thước, toạ độ, tô màu ---
            s[166] = S("GC-CHU", "Ghi chú", 7);
            s[167] = S("GC-KICH_THUOC", "Kích thước", 7);
            s[168] = S("GC-DAN_DONG", "Dẫn dòng", 7);
            s[169] = S("GC-TOA_DO", "Ghi toạ độ điểm, bảng toạ độ", 7);
            s[170] = S("GC-TO_MAU", "Tô màu, hatch trang trí", 8);
            // --- GC vùng kín, diện tích; KC trục định vị, mép giấy ---
            s[171] = S("GC-VUNG_KIN", "Polyline biên vùng kín tạo hàng loạt (ZALDELIA_CC_VUNGKIN)", 3);
            s[172] = S("GC-DIEN_TICH", "Nhãn diện tích vùng (ZALDELIA_CC_DIENTICH)", 7);
            s[173] = S("KC-TRUC_DINH_VI", "Lưới trục định vị: trục, bóng trục (ZALDELIA_CC_TRUC)", 1, "CENTER", 0.18);
            s[174] = S("KC-MEP_GIAY", "Mép giấy khổ in (không in)", 8, "Continuous", -1, false, false);
            // --- HC Hộ chiếu lò, vì chống ---
            s[175] = S("HC-LO_TIM", "Tim đường lò", 1, "CENTER", 0.13);
            s[176] = S("HC-LO_TIM_MANG", "Tim máng cào / tim đường xe", 3, "CENTER", 0.13);
            s[177] = S("HC-LO_BIEN_DAO", "Biên đào", 7, "Continuous", 0.25);
            s[178] = S("HC-LO_NEN", "Nền lò", 7, "Continuous", 0.25);
            s[179] = S("HC-VC_VI", "Vì chống (mặt cắt, nhìn cạnh)", 1, "Continuous", 0.50);
            s[180] = S("HC-VC_VI_MB", "Vì chống trên chiếu bằng: mặt trong vì, chân vì", 1, "Continuous", 0.35);
            s[181] = S("HC-VC_XA_MB", "Xà vì trên chiếu bằng", 1, "DASHDOT", 0.13);
            s[182] = S("HC-VC_CHEN", "Chèn (thép Ø6, gỗ)", 32, "DASHED", 0.25);
            s[183] = S("HC-VC_GONG", "Gông, khóa, thanh giằng", 6, "Continuous", 0.18);
            s[184] = S("HC-VC_DAM_TANG_CUONG", "Dầm tăng cường, dầm conson", 4, "Continuous", 0.35);
            s[185] = S("HC-VC_COT_DOI", "Cột đội, vì đặc biệt điểm mở", 5, "Continuous", 0.35);
            s[186] = S("HC-TB_MANG_CAO", "Máng cào, máng trượt", 3, "Continuous", 0.18);
            s[187] = S("HC-GC_KICH_THUOC", "Kích thước hộ chiếu", 7);
            s[188] = S("HC-GC_GHI_CHU", "Ghi chú, tên lò", 7);
            s[189] = S("HC-GC_VET_CAT", "Vết cắt 1-1, 2-2…", 7, "Continuous", 0.50);
            s[190] = S("HC-GC_TEN_HINH", "Tên hình, tiêu đề tờ", 7);
            s[191] = S("HC-BG_CHI_TIEU", "Bảng chỉ tiêu kinh tế kỹ thuật", 7, "Continuous", 0.18);
            s[192] = S("HC-VC_CHEN_MB", "Chèn trên chiếu bằng (đường bao ngoài vì)", 32, "Continuous", 0.18);
            s[193] = S("HC-VC_BICH", "Bích sắt, bích tăng cường", 5, "Continuous", 0.35);
            s[194] = S("HC-VC_BE", "Be phân luồng (lưới B40, ván)", 8, "Continuous", 0.18);
            s[195] = S("HC-TB_MANG_TRUOT", "Máng trượt", 3, "Continuous", 0.25);
            s[196] = S("HC-TB_BAC", "Bậc đi lại, tay vịn", 6, "Continuous", 0.18);
            s[197] = S("HC-LO_RANH", "Rãnh nước", 5, "Continuous", 0.18);
            s[198] = S("HC-VC_CUOC", "Mặt cược, cược chắn than đất đá", 30, "Continuous", 0.25);
            s[199] = S("HC-TB_SAN", "Sàn đi lại, sàn qua luồng máng", 6, "Continuous", 0.13);
            s[200] = S("HC-VC_VANG", "Văng gỗ đánh giữa các vì", 3, "Continuous", 0.18);
            // Every call returns a new list, so a caller may edit or extend it without affecting
            // the defaults returned by later calls.
            return d;
        }

        // Nhóm (phần trước "-") → mục đích.
        public static readonly IReadOnlyDictionary<string, string> Groups = new Dictionary<string, string> {
            ["KC"] = "Khung, khung tên, lưới toạ độ, chú giải",
            ["TD"] = "Trắc địa — hiện trạng đo đạc",
            ["DC"] = "Địa chất",
            ["KH"] = "Kế hoạch khai thác (theo kỳ)",
            ["TK"] = "Thiết kế",
            ["MC"] = "Mặt cắt",
            ["KL"] = "Khối lượng",
            ["VC"] = "Vận chuyển",
            ["RG"] = "Ranh giới pháp lý",
            ["CT"] = "Công trình",
            ["GC"] = "Ghi chú, kích thước",
            ["HC"] = "Hộ chiếu hầm lò: đường lò, vì chống, khoan nổ mìn, ghi chú hộ chiếu",
            ["ZALDELIA"] = "Do plugin ZALDELIA tự sinh"
        };

        /// <summary>
        /// Two or three uppercase letters, a dash, then one or more dash-separated segments of
        /// uppercase letters, digits and underscores. KH-BIEN_KHAI_THAC-2026T03 matches, but
        /// kh-khung, KC- and KC--X do not. It is compiled once and shared by IsWellFormed and Find.
        /// </summary>
        static readonly Regex NameRule = new Regex(
            @"^[A-Z]{2,3}-[A-Z0-9_]+(-[A-Z0-9_]+)*$", RegexOptions.Compiled);
        /// <summary>
        /// Bases that Find accepts with any NameRule-valid suffix; each must also exist as a spec
        /// name to be returned. Bases are tried in array order, and the first one present in specs
        /// wins.
        /// </summary>
        static readonly string[] NamedBases = { "KH-TU_MAT_CAT" };
    }
}
