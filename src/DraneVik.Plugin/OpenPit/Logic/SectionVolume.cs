/*
 * Computes the earth volume between two consecutive parallel sections, and at the end sections,
 * for both cut and fill. It picks the frustum or the average-end-area formula according to the
 * selected method, and produces the text that explains the formulas used. Between is the core
 * calculation. OffRule re-runs Between against the Auto rule to count blocks whose volume differs,
 * and Basis turns that count, the method and the run's options into report lines. Custom methods
 * hand all arithmetic to CustomVolumeFormula, and a default instance is used when none is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    // Cong thuc the tich khoi dat giua hai mat cat lien tiep — dung chung cho dao va dap.
    public static class SectionVolume
    {
        // Thong tu so: 34/2018/TT-BCT ngay 11/10/2018 cua Bo Cong thuong (hieu luc tu 26/11/2018)
        // quy dinh viec nghiem thu, kiem tra khoi luong dat da boc trong khai thac than bang
        // phuong phap lo thien. Dieu 12.1: phuong phap mat cat thang dung song song; 12.1c: cong thuc tinh KL.
        public const double FrustumRatio = 2d / 3d;
        /// <summary>
        /// Auto40 threshold: the frustum is used only when the smaller area is strictly under 60 %
        /// of the larger. The Auto rule instead takes the frustum up to and including 2/3.
        /// </summary>
        public const double Ratio40 = 0.6;
        /// <summary>
        /// Full title of the circular, placed first in every Basis list.
        /// </summary>
        public const string Tt34Full = "Thông tư số 34/2018/TT-BCT ngày 11/10/2018 của Bộ Công Thương (hiệu lực từ 26/11/2018) quy định việc nghiệm thu, kiểm tra khối lượng đất đá bóc trong khai thác than bằng phương pháp lộ thiên";

        /// <summary>
        /// Cited only in the Auto40, levels and swell lines of Basis.
        /// </summary>
        private const string HartmanRef = "Hartman H.L., SME Mining Engineering Handbook (1992)";

        // V giua hai mat cat theo phuong phap da chon. Xem SectionVolumeMethod.
        public static double Between(double a1, double a2, double length, SectionVolumeMethod method) =>
            Between(a1, a2, length, method, null);

        /// <summary>
        /// A non-positive spacing returns zero before any formula runs, Custom included. Otherwise
        /// the ratio smaller/larger picks the formula; when both areas are zero the ratio is set to
        /// 1, so the average is chosen and also gives zero. Example: areas 40 and 100 over 20 m
        /// give ratio 0.4, so Auto takes the frustum 20/3·(140 + √4000) ≈ 1354.97 m³, where Average
        /// would give 1400 m³. Areas 80 and 100 give ratio 0.8, and Auto returns 1800 m³ by the
        /// average.
        /// </summary>
        public static double Between(double a1, double a2, double length, SectionVolumeMethod method,
            CustomVolumeFormula custom)
        {
            if (length <= 0) return 0;
            if (method == SectionVolumeMethod.Custom)
                return (custom ?? new CustomVolumeFormula()).Pair(a1, a2, length);
            var hi = Math.Max(a1, a2);
            var small = hi > 0 ? Math.Min(a1, a2) / hi : 1;
            // The 1e-12 tolerances keep a ratio computed as 2/3 on the frustum side for Auto, and
            // one computed as 0.6 on the average side for Auto40, despite rounding. With one area
            // zero the ratio is 0, and the frustum reduces to L/3 times the other area.
            var frustum = method == SectionVolumeMethod.Frustum ||
                (method == SectionVolumeMethod.Auto && hi > 0 && small <= FrustumRatio + 1e-12) ||
                (method == SectionVolumeMethod.Auto40 && hi > 0 && small < Ratio40 - 1e-12);
            return frustum
                ? length / 3d * (a1 + a2 + Math.Sqrt(a1 * a2))
                : (a1 + a2) / 2d * length;
        }

        // Mo ta cong thuc dang dung.
        public static string Describe(SectionVolumeMethod method, CustomVolumeFormula custom = null) => method == SectionVolumeMethod.Custom
            ? "công thức tự nhập: " + (custom ?? new CustomVolumeFormula()).Describe()
            : method == SectionVolumeMethod.Average
            ? "trung bình cộng V = (S1 + S2)/2 · L"
            : method == SectionVolumeMethod.Frustum
            ? "chóp cụt mọi khoảng V = (S1 + S2 + √(S1·S2))/3 · L, không khối ven rìa"
            : method == SectionVolumeMethod.Auto40
            ? "theo chênh lệch diện tích: chênh > 40 % → chóp cụt (S1 + S2 + √(S1·S2))/3 · L, ≤ 40 % → trung bình cộng (S1 + S2)/2 · L"
            : "tự động TT 34/2018/TT-BCT Điều 12.1c: S nhỏ / S lớn ≤ 2/3 → chóp cụt (S1 + S2 + √(S1·S2))/3 · L, > 2/3 → trung bình cộng (S1 + S2)/2 · L";

        // Khoi o mat cat dau cuoi: TT34 la chop co dinh co so noi V = h'/3 . S.
        public static double Edge(double area, double hPrime)
        {
            // A non-positive area or h' gives zero, so a missing h' adds no edge block. Example: S
            // = 50 m² and h' = 6 m give 100 m³.
            return area > 0 && hPrime > 0 ? hPrime / 3d * area : 0d;
        }

        /// <summary>
        /// Only Custom overrides the end-section pyramid; every other method uses h'/3 · S.
        /// </summary>
        public static double Edge(double area, double hPrime, SectionVolumeMethod method, CustomVolumeFormula custom) =>
            method == SectionVolumeMethod.Custom
                ? (custom ?? new CustomVolumeFormula()).EdgeVolume(area, hPrime)
                : Edge(area, hPrime);

        // So khoi ma cong thuc dang dung cho ket qua khac *Tu dong (TT 34)*.
        public static int OffRule(IEnumerable<(double, double, double)> pairs, SectionVolumeMethod method,
            CustomVolumeFormula custom = null)
        {
            // Each tuple is (S1, S2, spacing). Auto returns 0 without enumerating. Other methods
            // count the tuples with positive spacing whose volume differs from Auto by more than
            // 1e-6. Example: Average on (40, 100, 20) counts one, since it gives 1400 against
            // about 1354.97.
            return method == SectionVolumeMethod.Auto ? 0 : pairs.Count(p => p.Item3 > 0 &&
                Math.Abs(Between(p.Item1, p.Item2, p.Item3, method, custom) -
                         Between(p.Item1, p.Item2, p.Item3, SectionVolumeMethod.Auto)) > 1e-6);
        }

        // Co so phuong phap + can cu Thong tu, moi y mot dong.
        // fillSwell > 0: thuc boc tru them khoi dat dap / K.
        public static List<string> Basis(SectionVolumeMethod method, bool edge, double fillSwell = 0,
            int offRule = 0, bool levels = false, CustomVolumeFormula custom = null)
        {
            // Defaulted here because the Custom branch reads its Between, ZeroSide and EdgeText
            // directly.
            if (custom == null) custom = new CustomVolumeFormula();
            // The warning is appended only to the non-Auto method lines, since Auto never differs
            // from itself.
            var offText = offRule > 0
                ? $"; trong lần tính này có {offRule} khối (đếm cả đào và đắp) dùng công thức khác Thông tư — chọn \"Tự động TT 34\" để đúng Thông tư"
                : "";
            // Optional lines are built as null and removed by the final Where, so the number of
            // lines depends on method, edge, levels and fillSwell.
            return new List<string>
            {
                "Căn cứ: " + Tt34Full + ".",
                "Phương pháp mặt cắt thẳng đứng song song (TT 34/2018/TT-BCT Điều 12.1): mặt cắt có tỷ lệ ngang bằng tỷ lệ đứng; bản đồ 1/1000 → mặt cắt 1/1000, cách nhau tối đa 20 m; bản đồ 1/500 → mặt cắt 1/500, cách nhau tối đa 10 m; khu vực tầng uốn cong, địa hình tầng phức tạp phải lập thêm mặt cắt phụ.",
                method == SectionVolumeMethod.Frustum
                    ? "Khối giữa 2 mặt cắt liền kề: chóp cụt mọi khoảng V = h/3 · (S1 + S2 + √(S1·S2)) cho cả đào và đắp (một mặt cắt có diện tích 0 → V = h/3 · S), không tính khối ven rìa. TT 34/2018/TT-BCT Điều 12.1c chỉ dùng công thức này khi S nhỏ / S lớn ≤ 2/3, khi S nhỏ / S lớn > 2/3 dùng trung bình cộng V = h/2 · (S1 + S2)" + offText + "."
                    : method == SectionVolumeMethod.Average
                    ? "Khối giữa 2 mặt cắt liền kề: luôn dùng trung bình cộng V = h/2 · (S1 + S2). TT 34/2018/TT-BCT Điều 12.1c chỉ dùng công thức này khi S nhỏ / S lớn > 2/3, khi S nhỏ / S lớn ≤ 2/3 dùng chóp cụt V = h/3 · (S1 + S2 + √(S1·S2))" + offText + "."
                    : method == SectionVolumeMethod.Auto40
                    ? "Khối giữa 2 mặt cắt liền kề theo thông lệ chênh lệch diện tích 40 % (" + HartmanRef + "): S nhỏ / S lớn < 0,6 → chóp cụt V = h/3 · (S1 + S2 + √(S1·S2)), còn lại trung bình cộng V = h/2 · (S1 + S2). Ngưỡng này khác TT 34/2018/TT-BCT Điều 12.1c (ngưỡng 2/3)" + offText + "."
                    : method == SectionVolumeMethod.Custom
                    ? "Khối giữa 2 mặt cắt liền kề: công thức TỰ NHẬP của người tính V = " + VolumeExpression.Pretty(custom.Between) + "; khi một mặt cắt có diện tích 0: V = " + VolumeExpression.Pretty(custom.ZeroSide) + " (S1, S2 — diện tích hai mặt cắt, L — khoảng cách). TT 34/2018/TT-BCT Điều 12.1c dùng S nhỏ / S lớn ≤ 2/3 → chóp cụt V = h/3 · (S1 + S2 + √(S1·S2)), > 2/3 → trung bình cộng V = h/2 · (S1 + S2)" + offText + "."
                    : "Khối giữa 2 mặt cắt liền kề (TT 34/2018/TT-BCT Điều 12.1c): S nhỏ / S lớn ≤ 2/3 → chóp cụt V = h/3 · (S1 + S2 + √(S1·S2)); S nhỏ / S lớn > 2/3 → trung bình cộng V = h/2 · (S1 + S2).",
                "Trong đó: S1, S2 — diện tích đào (đắp) trên hai mặt cắt liền kề (m²); h — khoảng cách giữa hai mặt cắt (m).",
                method == SectionVolumeMethod.Frustum && !edge
                    ? "Khối ven rìa ngoài mặt cắt đầu / cuối: cách tính chóp cụt mọi khoảng không tính (TT 34/2018/TT-BCT Điều 12.1c tính V = h'/3 · S)."
                    : "Khối ven rìa dạng chóp, nêm ngoài mặt cắt biên (TT 34/2018/TT-BCT Điều 12.1c): V = h'/3 · S; h' — chiều dài nằm ngang trung bình của khối ven rìa (m), S — diện tích mặt cắt biên (m²)" + (edge ? "." : " — lần tính này chưa nhập h', chưa tính khối ven rìa."),
                method == SectionVolumeMethod.Custom && custom.Edge != EdgeFormulaKind.Pyramid
                    ? "Khối ở mặt cắt đầu / cuối lần tính này theo công thức người tính chọn V = " + VolumeExpression.Pretty(custom.EdgeText) + " (S — diện tích mặt cắt biên, L = h') — khác TT 34/2018/TT-BCT Điều 12.1c (V = h'/3 · S)."
                    : null,
                levels ? "Chia theo mức: diện tích đào (đắp) từng dải mức trên mỗi mặt cắt; khối lượng từng khoảng mặt cắt tính trên tổng diện tích rồi chia cho các mức theo tỷ lệ diện tích dải → tổng các mức bằng tổng theo mặt cắt (thông lệ, " + HartmanRef + ")." : null,
                fillSwell > 0 ? "Thực bóc = V đào − V đắp / K, K = " + fillSwell.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                    " — hệ số nở rời do người tính nhập theo số liệu địa chất khu vực (thông lệ, " + HartmanRef + ")." : null
            }.Where(s => s != null).ToList();
        }
    }
}
