/*
 * Works out the charge for each blast hole from the site settings. Compute first reassigns rows.
 * Then, for each hole, it picks the explosive, finds the block volume and Q = q·volume, and
 * derives the charge length, the stemming and the charge that still fits. It then counts
 * detonators. Compare grades drilled depth against designed depth, and WaterHoles gives a remedy
 * per wet hole. ChargeBasis and DepthBasis build the sheet text from the same settings, so
 * formulas changed in one place must be changed in the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>
/// Công thức nạp nổ, bua, so khớp lỗ khoan — thuần logic, không phụ thuộc WPF/CAD
/// (QCVN 01:2019/BCT:
/// q = chỉ tiêu thuốc nổ theo hộ chiếu; p = chỉ tiêu chiều dài nạp = π/4·d²·Δ;
/// l_n = Q/p; l_b = L − l_n ≥ l_b min ⇒ đủ chỗ).
/// </summary>
public static class BlastCharge
{
    /// <summary>
    /// Formats numbers with a fixed decimal point whatever the machine culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>p (kg/m). Ưu tiên kg/m của nhà sản xuất; không có thì tính từ đường kính ⌀ mm, mật độ nạp g/cm³.</summary>
    public static double LinearDensity(double dMm, ExplosiveItem e) =>
        (e.KgPerM is > 0) ? e.KgPerM!.Value : Math.PI / 4.0 * dMm * dMm * e.Density / 1000.0;

    /// <summary>Chiều sâu lỗ dùng để tính nạp: ưu tiên thực hiện khi nạp thực tế (tắt = thiết kế).</summary>
    public static double? Length(BlastSite s, BlastHoleRec h) =>
        (s.ChargeOnActual && h.DepthActual is > 0 ? h.DepthActual : null) ?? h.DepthDesign ?? h.DepthActual;

    #region 3.1 Tính nạp & kíp

    public static ChargeResult Compute(BlastSite s)
    {
        var r = new ChargeResult();

        // Quyền quyết định hàng 1 phải hiện rõ trên bảng tính, không giấu nơi khác.
        BlastLayout.AssignRows(s, onlyUnknown: true);
        var note = BlastLayout.GuessNote(s);
        if (!string.IsNullOrEmpty(note))
            r.Notes.Add(char.ToUpperInvariant(note[0]) + note[1..]
                + " (lỗ hàng 1 tính theo W) — bấm \"Bấm hướng mặt tự do…\" trong Danh sách lỗ (ZALDELIA_NM_LOKHOAN).");
        if (s.Q <= 0) r.Notes.Add("Chưa nhập chỉ tiêu thuốc nổ q.");

        var ch1 = s.FindExplosive(s.Explosive);
        var ch2 = s.FindExplosive(s.WaterExplosive);
        if (ch1 == null) r.Notes.Add($"Không có thuốc nổ \"{s.Explosive}\" trong danh mục.");
        // The water-resistant explosive is checked only when at least one hole needs it.
        if (s.Holes.Any(s.NeedsWaterExplosive))
        {
            if (ch2 == null) r.Notes.Add($"Không có thuốc nổ chịu nước \"{s.WaterExplosive}\" trong danh mục.");
            else if (!ch2.WaterResistant) r.Notes.Add($"Thuốc nổ \"{ch2.Name}\" dùng cho lỗ có nước nhưng danh mục ghi KHÔNG chịu nước.");
        }

        double totalVol = 0;
        foreach (var h in s.Holes)
        {
            bool front = h.Row == 1;
            double A = s.AOf(h), B = s.BOf(h), W = s.WOf(h), H = s.HOf(h), D = s.DOf(h);
            // A wet hole falls back to the main explosive when the water-resistant one is not in
            // the catalogue.
            var ch = s.NeedsWaterExplosive(h) ? ch2 ?? ch1 : ch1;
            // p stays 0 when there is no explosive or the diameter is not above zero. That leaves
            // ln and qMax null and gives the note about a missing explosive or diameter.
            double p = ch == null || D <= 0 ? 0 : LinearDensity(D, ch);

            // Thể tích hàng 1 theo chế độ: chế độ 0 thì W thay b, chế độ khác thì W thay a.
            double vol = front
                ? ((int)s.FrontMode == 0 ? A * W * H : W * B * H)
                : A * B * H;
            totalVol += vol;
            double Q = s.Q * vol;
            double? L = Length(s, h);

            // Example: q = 0.5, a = b = 4, H = 10 gives vol 160 and Q 80 kg. With p 7.63, ln ≈
            // 10.48 m. With L 12 and a minimum stemming of 3, the stemming is 1.52 (not enough
            // room), qMax ≈ 68.7 kg and the shortfall is 1.48 m.
            double? ln = p > 0 ? Q / p : null;
            double? bua = L - ln;
            double? qMax = p > 0 && L is { } Lv ? p * Math.Max(0, Lv - s.StemMin) : null;
            // The 1e-9 margin lets stemming exactly equal to the minimum pass despite rounding.
            bool? ok = bua is { } bv ? bv >= s.StemMin - 1e-9 : null;
            // A hole that does not fit gets only the capped charge, or 0 when no cap can be
            // computed.
            double use = ok == true ? Q : qMax ?? 0;
            // Missing depth is reported before a missing explosive or diameter. The last branch is
            // reached only with p > 0, so ln has a value there.
            string note2 = L is null ? "Thiếu chiều sâu lỗ"
                : p <= 0 ? "Thiếu loại thuốc / đường kính"
                : ok == true ? "Đủ chỗ"
                : $"Không đủ chỗ (thiếu {((ln!.Value) - (L.Value - s.StemMin)).ToString("0.0#", Inv)} m)";

            r.Holes.Add(new HoleCharge(h, front, A, B, W, H, D, L, ch?.Name ?? "", ch?.Density ?? 0,
                                       p, Q, ln, bua, qMax, use, ok, note2));
        }
        r.TotalVolume = totalVol;

        // Kíp: trong mỗi lỗ + kíp nối mặt cho mỗi đoạn nối.
        int total = r.Holes.Count;
        // Every hole adds at least one in-hole detonator, even when DetPerHole is 0 or negative.
        // Types are grouped ignoring case.
        foreach (var g in r.Holes.GroupBy(x => s.InHoleOf(x.Hole), StringComparer.OrdinalIgnoreCase))
            r.Detonators.Add((g.Key, "trong lỗ", g.Count() * Math.Max(1, s.DetPerHole)));
        // Each surface link counts one detonator, grouped by its trimmed delay ignoring case.
        foreach (var g in s.Links.GroupBy(l => l.Delay.Trim(), StringComparer.OrdinalIgnoreCase))
            r.Detonators.Add((g.Key, "nối mặt", g.Count()));

        if (total > 0 && r.NotFit > 0)
            r.Notes.Add($"{r.NotFit} lỗ không đủ chỗ nạp với bua tối thiểu {F(s.StemMin)} m.");

        return r;
    }

    #endregion

    #region 3.2 So khớp lỗ khoan

    public static List<DepthCheck> Compare(BlastSite s)
    {
        var rows = new List<DepthCheck>();
        foreach (var h in s.Holes)
        {
            double? d = h.DepthDesign, a = h.DepthActual;
            // Extra holes are flagged first, whatever their depths.
            if (h.Extra) { rows.Add(new DepthCheck(h, d, a, null, "Lỗ thừa (ngoài thiết kế)", 2)); continue; }
            if (d == null && a == null) { rows.Add(new DepthCheck(h, null, null, null, "Chưa có số liệu", 1)); continue; }
            if (d == null) { rows.Add(new DepthCheck(h, null, a, null, "Chưa có thiết kế", 1)); continue; }
            if (a == null) { rows.Add(new DepthCheck(h, d, null, null, "Chưa khoan / chưa đo (lỗ thiếu)", 2)); continue; }
            double diff = a.Value - d.Value;
            // Example: tolerance 0.3, design 12, actual 11.6 gives difference −0.4, which is
            // "Thiếu sâu".
            string st = Math.Abs(diff) <= s.DepthTolerance + 1e-9 ? "Đạt" : diff < 0 ? "Thiếu sâu" : "Quá sâu";
            // Severity: 0 passes, 1 lacks data or design, 2 is an extra, missing or
            // out-of-tolerance hole.
            rows.Add(new DepthCheck(h, d, a, diff, st, st == "Đạt" ? 0 : 2));
        }
        return rows;
    }

    /// <summary>Lỗ có nước & phương án xử lý.</summary>
    public static List<(BlastHoleRec Hole, double Water, string Remedy)> WaterHoles(BlastSite s) =>
        s.Holes.Where(h => h.Water is > 1e-9).Select(h => (h, h.Water!.Value,
            s.NeedsWaterExplosive(h) ? $"Dùng thuốc chịu nước ({s.WaterExplosive})" : "Bơm khô nước trước khi nạp")).ToList();

    #endregion

    #region Cơ sở hộ chiếu

    /// <summary>
    /// The wording follows FrontMode, ChargeOnActual and Math.Max(1, DetPerHole) exactly as Compute
    /// uses them. A blank permit reference produces a warning instead.
    /// </summary>
    public static List<string> ChargeBasis(BlastSite s) =>
    [
        "Theo hộ chiếu nổ mìn được duyệt; QCVN 01:2019/BCT (quy chuẩn an toàn vật liệu nổ công nghiệp). Chỉ tiêu thuốc nổ q, bua tối thiểu, loại thuốc, kíp lấy theo hộ chiếu."
            + (s.Basis.Trim().Length > 0 ? $" Hộ chiếu: {s.Basis.Trim()}." : " CHƯA GHI SỐ / NGÀY HỘ CHIẾU."),
        $"q = {F(s.Q)} kg/m³ — chỉ tiêu thuốc nổ (nhập theo hộ chiếu).",
        (int)s.FrontMode == 0
            ? "Q lỗ hàng trong = q·a·b·H; Q lỗ hàng ngoài (hàng 1) = q·a·W·H (W thay b)."
            : "Q lỗ hàng trong = q·a·b·H; Q lỗ hàng ngoài (hàng 1) = q·W·b·H (W thay a).",
        "a — khoảng cách lỗ trong hàng; b — khoảng cách hàng; W — đường cản chân tầng; H — chiều cao tầng (m).",
        "p = π/4·d²·Δ = 0,7854·d²·Δ / 1000 (kg/m; d mm, Δ g/cm³ mật độ nạp) hoặc kg/m theo nhà sản xuất (thuốc thỏi).",
        $"Chiều dài nạp l_n = Q / p; bua l_b = L − l_n (L chiều sâu lỗ {(s.ChargeOnActual ? "thực hiện khi đã đo, chưa đo thì thiết kế" : "thiết kế")}); đủ chỗ khi l_b ≥ l_b min = {F(s.StemMin)} m; không đủ thì Q nạp được = p·(L − l_b min).",
        $"Lỗ có nước: cột nước ≤ {F(s.PumpLimit)} m bơm khô rồi nạp {s.Explosive}; lớn hơn dùng {s.WaterExplosive} (chịu nước).",
        $"Số kíp: {Math.Max(1, s.DetPerHole)} kíp trong mỗi lỗ + 1 kíp nối mặt cho mỗi đoạn nối. Độ trễ kíp theo thông số nhà sản xuất.",
    ];

    /// <summary>
    /// Unlike ChargeBasis, a blank permit reference simply adds nothing here.
    /// </summary>
    public static List<string> DepthBasis(BlastSite s) =>
    [
        $"Chênh = chiều sâu thực hiện − thiết kế; Đạt khi |chênh| ≤ {F(s.DepthTolerance)} m (sai lệch cho phép nhập theo hộ chiếu khoan nổ mìn được duyệt).",
        "Lỗ thiếu: có trong thiết kế nhưng chưa khoan / chưa đo; lỗ thừa: khoan thêm ngoài thiết kế.",
        $"Lỗ có nước: cột nước ≤ {F(s.PumpLimit)} m — bơm khô trước khi nạp; lớn hơn — dùng thuốc chịu nước ({s.WaterExplosive}). Theo hộ chiếu nổ mìn được duyệt; QCVN 01:2019/BCT."
            + (s.Basis.Trim().Length > 0 ? $" Hộ chiếu: {s.Basis.Trim()}." : ""),
    ];

    /// <summary>Định dạng số theo InvariantCulture.</summary>
    public static string F(double v) => v.ToString("0.0##", Inv);

    #endregion
}
