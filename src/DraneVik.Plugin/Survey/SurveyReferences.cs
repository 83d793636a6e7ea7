/*
 * Holds the surveying reference data as two stateless factories that build a fresh collection on
 * every call. Clauses() assembles the clause entries, and each entry opens with a key string such
 * as "tcvn.bang5" or "pr.lsq". Topics() assembles RefTopic objects. Each topic's Clauses array
 * cites those same key strings, and its Commands array names the commands for the task. The two
 * lists are tied together only by matching strings, so the order of calls does not matter. A key
 * edited in one list must be edited by hand in the other. Both methods share the source constants
 * and the domain label declared at the top of the class.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Core.Reference;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// The class is static and has only constants, so it holds no mutable state. Every call to either
/// method builds its own independent set of objects, whatever thread makes it.
/// </summary>
public static class SurveyReferences
{
    /// <summary>
    /// Domain label written into every RefTopic that Topics() builds, so all topics here fall in
    /// one domain. Changing this single value relabels all of them together. Because it is private,
    /// its value is used only inside this class.
    /// </summary>
    private const string D = "Trắc địa";
    /// <summary>
    /// Source string reused by eight practice entries: pr.helmert2d, pr.predict, pr.lsq, pr.chi2,
    /// pr.ellipse, pr.trigdh, pr.levelweight and pr.predict2. Sharing it keeps their citation text
    /// identical. Like the other public constants here, the value is copied into any assembly that
    /// references it at compile time, so an edited value reaches such callers only after they are
    /// rebuilt. The "Thông lệ:" prefix matches the inline source strings of the other practice
    /// entries, which keeps common-practice sources visibly apart from the clause references that
    /// the Tcvn entries pass.
    /// </summary>
    public const string Ghilani = "Thông lệ: Ghilani C.D., Adjustment Computations — Spatial Data Analysis (Wiley, 2017)";
    /// <summary>
    /// Used only by pr.baarda. That entry flags an observation when |w| exceeds 3,29. Worked
    /// example: v = 6 mm, m₀ = 2 mm and q_vv = 0,64 give w = 6 / (2·0,8) = 3,75, so it is flagged.
    /// With σ = 2 mm and r_i = 0,64, the same entry gives MDB = 2·4,13 / 0,8 ≈ 10,3 mm.
    /// </summary>
    public const string Baarda = "Thông lệ: Baarda W., A Testing Procedure for Use in Geodetic Networks (1968)";
    public const string Rd = "Thông lệ: Инструкция по производству маркшейдерских работ (РД 07-603-03)";

    /// <summary>
    /// Builds a new collection on each call, because the expression body is re-evaluated every time
    /// and nothing is cached. Tcvn entries pass a clause reference as their second argument, and
    /// Practice entries pass a source string there. An empty text or formula-number string marks an
    /// entry that relies on its table or formulas alone, as tcvn.bang4 does. Tables are passed as
    /// jagged string arrays whose first row holds the headers, and every later row must match its
    /// width. Worked example: tcvn.bang5's 10"·√n with n = 16 angles gives 40", and tcvn.4.2.2.6's
    /// ±50·√L with L = 4 km gives ±100 mm.
    /// </summary>
    public static IEnumerable<RefClause> Clauses() =>
    [
        R.Tcvn("tcvn.3.3", "điều 3.3, 3.4", "Hệ toạ độ dùng trên vùng mỏ",
            "Mọi công tác đo vẽ, thành lập bản đồ phục vụ thăm dò, xây dựng, khai thác dùng hệ toạ độ quốc gia VN-2000 " +
            "(trường hợp đặc biệt được dùng hệ độc lập nhưng phải có giải trình, được cấp trên chấp thuận). " +
            "Toạ độ điểm khống chế tính ở múi 3°; khu đo lệch quá 40 km khỏi kinh tuyến trục thì chọn kinh tuyến giữa khu đo hoặc kinh tuyến trục của tỉnh."),
        R.Tcvn("tcvn.6.2.2.2", "điều 6.2.2.2 – 6.2.2.4", "Mốc lưới khống chế hầm lò",
            "Mốc cố định (sân ga, lò xuyên vỉa, lò vận tải chính) bố trí thành cụm, cụm cách 300 – 500 m, mỗi cụm ≥ 3 điểm; mốc tạm giữa các cụm. " +
            "Mốc ở nóc lò (phần lớn) hoặc nền lò: lỗ khoan Φ 3 cm sâu 20 – 30 cm gắn mốc sắt bằng xi măng. " +
            "Đánh số thống nhất theo từng mức, tăng dần từ sân ga tới biên giới khai thác; biển kim loại tại mốc cố định."),
        R.Tcvn("tcvn.13.1", "điều 13.1, 13.2", "Hồ sơ tài liệu kỹ thuật trắc địa",
            "Số liệu đo ghi vào sổ / tệp gốc; nghiêm cấm sửa tệp số liệu gốc. " +
            "Tài liệu tính toán có chữ ký người làm, người kiểm tra và trắc địa trưởng; danh mục toạ độ, sơ đồ lưới, biên bản bàn giao mốc lưu trữ suốt quá trình hoạt động của mỏ."),
        R.Practice("pr.tm", "Thông lệ: phép chiếu Gauss – Krüger / UTM (chuỗi Krüger bậc 6)", "Toạ độ phẳng VN-2000, hệ số tỷ lệ",
            "VN-2000 dùng ellipsoid WGS-84 định vị cho Việt Nam; phép chiếu ngang Mercator, cộng 500 km về phía Đông.",
            [R.F("k₀ = 0,9999 (múi 3°);  0,9996 (múi 6°)"),
            R.F("k = k₀·(1 + y²/2R² + y⁴/24R⁴)", "", ("y", "khoảng cách tới kinh tuyến trục (m, đã chia k₀)"), ("R", "bán kính trái đất trung bình")),
            R.F("S_chiếu = S_ngang · k · R / (R + H_tb)", "", ("S_ngang", "cạnh nằm ngang đo được"), ("H_tb", "độ cao trung bình của cạnh"))]),
        R.Practice("pr.datum7", "Thông lệ: chuyển đổi 7 tham số Bursa – Wolf; bộ tham số theo QĐ 05/2007/QĐ-BTNMT (EPSG:6960)",
            "Chuyển đổi VN-2000 ↔ WGS-84", "",
            [R.F("X_WGS = T + (1 + m)·R(εx, εy, εz)·X_VN", "", ("T", "ΔX = −191,904 m, ΔY = −39,303 m, ΔZ = −111,450 m"),
                ("εx, εy, εz", "−0,00929\", +0,01975\", −0,00427\""), ("m", "+0,2529 ppm"), ("X", "toạ độ vuông góc không gian (ECEF)"))],
            note: "Quy ước dấu góc xoay (Position Vector / Coordinate Frame) chênh nhau cỡ 0,5 – 1 m — cần đối chiếu một điểm có toạ độ cả 2 hệ để chốt."),
        R.Practice("pr.helmert2d", Ghilani, "Chuyển hệ giả định của mỏ sang VN-2000 (Helmert 4 tham số)",
            "Tham số tính bằng bình phương nhỏ nhất từ ≥ 2 điểm trùng (≥ 3 điểm mới có sai số kiểm tra); xem số hiệu chỉnh từng điểm để loại điểm sai.",
            [R.F("X' = c + a·X − b·Y;   Y' = d + b·X + a·Y", "", ("θ = atan2(b, a)", "góc xoay"), ("m = √(a² + b²)", "tỷ lệ"))]),
        R.Practice("pr.forward", "Thông lệ: bài toán trắc địa cơ bản", "Bài toán thuận, bài toán nghịch",
            "",
            [R.F("X_B = X_A + S·cos α_AB;   Y_B = Y_A + S·sin α_AB",
                "", ("X, Y", "Bắc, Đông"), ("S", "cạnh nằm ngang (trên mặt chiếu)"), ("α_AB", "phương vị A → B")),
            R.F("α_AB = arctg(ΔY / ΔX)  (xét dấu ΔX, ΔY để ra góc phần tư 0 – 360°)"),
            R.F("S = √(ΔX² + ΔY²);   độ dốc i = ΔH / S")]),
        R.Practice("pr.polar", "Thông lệ: đo vẽ chi tiết bằng toạ độ cực (máy toàn đạc điện tử)", "Toạ độ cực điểm chi tiết từ trạm máy",
            "Trạm T đã biết toạ độ, định hướng về điểm ĐH đã biết toạ độ (hoặc đặt phương vị trên máy). Hz là trung bình thuận – đảo, Z đã trừ MO (pr.2c).",
            [R.F("ω = α(T → ĐH) − Hz(ĐH)", "", ("ω", "phương vị vạch 0 của bàn độ ngang"),
                ("α(T → ĐH)", "phương vị trạm → điểm định hướng: tính từ toạ độ, hoặc phương vị ghi trong tệp")),
            R.F("α = Hz + ω;   D = S·sin Z", "", ("Hz", "số đọc bàn độ ngang tới điểm"), ("S", "cạnh nghiêng"), ("Z", "góc thiên đỉnh")),
            R.F("X = X_T + D·cos α;   Y = Y_T + D·sin α", "", ("X, Y", "Bắc, Đông của điểm"), ("X_T, Y_T", "toạ độ trạm (danh mục mốc → toạ độ trong tệp)")),
            R.F("H = H_T + S·cos Z + i − v + (1 − k)·D² / 2R", "", ("i, v", "cao máy, cao gương"), ("k", "hệ số khúc xạ (0,13 hoặc theo tệp)"), ("R", "6 371 000 m"))],
            note: "Giữ phương vị (tệp ghi phương vị định hướng): sửa toạ độ trạm thì mọi điểm đo từ trạm dời đúng bằng độ dời trạm. Định hướng theo toạ độ điểm ĐH: sửa trạm / điểm ĐH làm ω đổi, các hướng xoay theo."),
        R.Practice("pr.intersect", "Thông lệ: giao hội góc, giao hội cạnh, giao hội nghịch (Tienstra)", "Giao hội điểm",
            "",
            [R.F("S_AP = S_AB · sin β / sin(α + β);   α_AP = α_AB ± α", "", ("α, β", "góc đo tại A, B"), ("±", "+ khi P bên phải hướng A → B, − khi bên trái")),
            R.F("cos A = (S_AB² + a² − b²) / (2·S_AB·a)", vars: ("a, b", "cạnh AP, BP đo được (giao hội cạnh)")),
            R.F("P = Σ k_i·X_i / Σ k_i;   k_i = 1 / (cotg Â_i − cotg φ_i)", "", ("Â_i", "góc tam giác ABC tại điểm gốc i"), ("φ_i", "góc đo tại P đối diện điểm i (giao hội nghịch)"))],
            note: "Giao hội nghịch: P gần vòng tròn qua A, B, C (vòng tròn nguy hiểm) thì nghiệm không ổn định — plugin báo chỉ số ổn định."),
        R.Tcvn("tcvn.5.1.2.2", "điều 5.1.2.2, 5.1.2.3", "Giao hội trong lưới khống chế đo vẽ mỏ lộ thiên",
            "Giao hội nghịch góc – cạnh phải đo đến 3 điểm khống chế cơ sở (khó khăn: 2 điểm); điểm đo vẽ cách điểm khống chế cơ sở ≤ 1,5 km (1:1000), ≤ 2,0 km (1:2000). " +
            "Toạ độ giao hội tính từ trung bình 2 đồ hình; sai lệch toạ độ giữa 2 đồ hình ≤ 0,6 mm trên bản đồ."),
        R.Tcvn("tcvn.bang4", "điều 4.2.1.2, Bảng 4", "Độ chính xác lưới khu vực sau bình sai", "",
            table: new[] { new[] { "Chỉ tiêu", "Không vượt quá" },
                new[] { "Sai số vị trí điểm", "5 cm" },
                new[] { "Sai số trung phương tương đối cạnh", "1 : 50 000" },
                new[] { "Sai số tuyệt đối cạnh dưới 400 m", "0,012 m" },
                new[] { "Sai số trung phương phương vị", "5\"" },
                new[] { "Sai số phương vị cạnh dưới 400 m", "10\"" } }),
        R.Tcvn("tcvn.bang5", "điều 4.2.1.8, Bảng 5", "Lưới khu vực dạng đường chuyền", "",
            table: new[] { new[] { "Yếu tố", "Chỉ tiêu" },
                new[] { "Đường chéo đường chuyền", "≤ 8 km" }, new[] { "Số cạnh", "≤ 15" },
                new[] { "Điểm khởi tính → điểm nút", "≤ 5 km" }, new[] { "Chu vi vòng khép", "≤ 20 km" },
                new[] { "Cạnh: lớn nhất / nhỏ nhất / trung bình", "1 400 / 200 / 600 m" },
                new[] { "SSTP đo góc", "≤ 5\"" }, new[] { "SSTP tương đối cạnh sau bình sai", "1 : 50 000 (cạnh < 400 m: 0,012 m)" },
                new[] { "Sai số khép góc giới hạn", "10\"·√n" }, new[] { "Sai số khép tương đối đường chuyền", "1 : 15 000" } },
            note: "Bản in ghi khép góc 10\" × n; phòng chốt dùng 10\"·√n (19/10/2026)."),
        R.Tcvn("tcvn.6.2.1.1", "điều 6.2.1.1", "Đường chuyền kinh vĩ hầm lò cấp I, cấp II",
            "Cấp I: lò chính, từ sân ga dưới giếng tới biên giới kỹ thuật ruộng mỏ. Cấp II: lò phân tầng, lò thượng…, làm cơ sở đo vẽ chi tiết và cho hướng.",
            [R.F("m_β ≤ ±15\"", "(10)", ("m_β", "sai số trung phương đo góc — cấp I")),
            R.F("m_l / l ≤ 1 / 5 000", "(11)", ("m_l / l", "sai số tương đối đo cạnh — cấp I")),
            R.F("m_β ≤ ±30\"", "(12)", ("m_β", "cấp II")),
            R.F("m_l / l ≤ 1 / 3 000", "(13)", ("m_l / l", "cấp II"))],
            note: "Tiêu chuẩn không quy định sai số khép của lưới cơ sở hầm lò — plugin dùng 2·m_β·√n và 2·M dự báo (thông lệ)."),
        R.Tcvn("tcvn.6.2.2.1", "điều 6.2.2.1", "Khoảng cách giữa hai điểm đường chuyền hầm lò",
            "Hai điểm kề nhau phải thông hướng; khoảng cách ≥ 45 m (cấp I), ≥ 30 m (cấp II)."),
        R.Tcvn("tcvn.6.2.4.3", "điều 6.2.4.3", "Bình sai lưới khống chế cơ sở hầm lò",
            "Phải bình sai chặt chẽ; góc lấy chẵn đến giây, toạ độ và độ cao đến milimét. " +
            "Sau bình sai đánh giá SSTP đo góc, phương vị, vị trí điểm, tương đối cạnh, trọng số đơn vị; vượt hạn sai phải xem xét lại số đo hoặc đo lại."),
        R.Tcvn("tcvn.bang9", "điều 6.4.3, Bảng 9; điều 6.4.11", "Lưới đo vẽ hầm lò loại 1, loại 2", "",
            table: new[] { new[] { "Loại", "Chiều dài tối đa", "SSTP đo góc", "Chênh 2 lần đo dài", "Khép kín", "Khép phù hợp" },
                new[] { "1", "2,0 km", "±45\"", "1 : 1 000", "1 / 1 500", "1 / 1 000" },
                new[] { "2", "0,5 km", "±3'", "1 : 200", "1 / 500", "1 / 300" } },
            note: "Sai số khép toạ độ phân bố tỷ lệ thuận chiều dài cạnh (6.4.11). Đường chuyền treo ≤ 0,5 km, hiệu góc trái / phải mỗi đỉnh ≤ 45\" (6.4.12)."),
        R.Tcvn("tcvn.4.3.7.6", "điều 4.3.7.6; 6.4.13", "Bình sai gần đúng",
            "Lưới khống chế đo vẽ và đường chuyền treo được phép bình sai gần đúng: sai số khép góc chia đều, sai số khép toạ độ phân bố tỷ lệ thuận chiều dài cạnh."),
        R.Tcvn("tcvn.5.1.2", "điều 5.1.2.5, 5.1.2.7, 5.1.2.9", "Đường chuyền kinh vĩ mỏ lộ thiên",
            "Cạnh 100–400 m; chiều dài đường chuyền ≤ 2 km (1:500), 4 km (1:1000), 6 km (1:2000). " +
            "Sai số vị trí điểm mốc lưới đo vẽ so với mốc gần nhất của lưới khống chế cơ sở ≤ ±0,2 m.",
            [R.F("f_β ≤ 45\"·√n", "5.1.2.7", ("n", "số góc đo"))],
            note: "Tiêu chuẩn không quy định sai số khép tương đối — plugin dùng 1/2000 (thông lệ)."),
        R.Practice("pr.fbeta", Rd, "Sai số khép góc giới hạn khi tiêu chuẩn chỉ cho m_β",
            "Sai số giới hạn lấy bằng 2 lần sai số trung phương (xác suất ≈ 95 %).",
            [R.F("f_β gh = 2·m_β·√n", "", ("m_β", "SSTP đo góc của cấp hạng (\")"), ("n", "số góc đo trong đường chuyền"))]),
        R.Practice("pr.predict", Ghilani, "Sai số khép toạ độ dự báo của đường chuyền",
            "Lan truyền sai số đo cạnh và đo góc tới điểm cuối; hạn sai lấy 2·M.",
            [R.F("M² = Σ m_l,i² + (m_β / ρ)²·Σ R_i²", "", ("m_l,i", "sai số đo cạnh i = l_i / T (T theo (11), (13))"),
                ("m_β", "SSTP đo góc (\")"), ("ρ", "206 265\""), ("R_i", "khoảng cách từ đỉnh đo góc i tới điểm cuối (khép kín: tới trọng tâm các đỉnh)")),
            R.F("f_S ≤ 2·M")]),
        R.Practice("pr.lsq", Ghilani, "Bình sai chặt chẽ theo bình phương nhỏ nhất",
            "Mỗi trị đo có trọng số theo sai số tiên nghiệm; nghiệm làm cực tiểu [pvv]. Sai số định tâm máy / gương cộng vào sai số góc, cạnh theo chiều dài cạnh.",
            [R.F("v = A·x − l;   x = (AᵀPA)⁻¹·AᵀPl", "", ("A", "ma trận hệ số"), ("P", "ma trận trọng số = σ₀² / σᵢ²"), ("l", "số hạng tự do")),
            R.F("m₀ = √([pvv] / r)", vars: ("r", "số trị đo thừa = số trị đo − số ẩn")),
            R.F("m_x = m₀·√Q_xx;   m_P = √(m_X² + m_Y²)", vars: ("Q_xx", "phần tử đường chéo (AᵀPA)⁻¹"))]),
        R.Practice("pr.chi2", Ghilani, "Kiểm định toàn cục χ²",
            "So m₀ sau bình sai với sai số tiên nghiệm σ₀; nằm ngoài khoảng → độ chính xác khai báo chưa đúng hoặc còn sai số thô.",
            [R.F("χ² = r·m₀² / σ₀²  ∈  [χ²(α/2; r), χ²(1 − α/2; r)]", vars: ("α", "mức ý nghĩa 5 %"))]),
        R.Practice("pr.baarda", Baarda, "Phát hiện sai số thô và độ tin cậy",
            "Trị đo có |w| > 3,29 (α = 0,1 %) nghi sai số thô. MDB = sai số thô nhỏ nhất phát hiện được (β = 80 %); độ tin cậy ngoài = điểm xê dịch tối đa nếu sai thô cỡ MDB lọt qua.",
            [R.F("w_i = v_i / (m₀·√q_vv,i)", vars: ("q_vv,i", "phần tử đường chéo của ma trận hiệp phương sai số hiệu chỉnh")),
            R.F("MDB_i = σ_i·4,13 / √r_i", vars: ("r_i", "số thừa riêng của trị đo i (0…1); r_i ≈ 0 → trị đo không có kiểm tra"))]),
        R.Practice("pr.ellipse", Ghilani, "Elip sai số",
            "Bán trục elip chuẩn từ ma trận hiệp phương sai của điểm; elip tin cậy 95 % = 2,448 × elip chuẩn.",
            [R.F("A, B = m₀·√(½·(Q_xx + Q_yy ± √((Q_xx − Q_yy)² + 4Q_xy²)))")]),
        R.Tcvn("tcvn.bang3", "điều 4.1.2.7, Bảng 3", "Sai số khép đường, khép vòng độ cao nhà nước (mm; L km)", "",
            table: new[] { new[] { "Vùng", "Hạng I", "Hạng II", "Hạng III", "Hạng IV" },
                new[] { "Bằng phẳng (< 15 trạm/km)", "±2√L", "±4√L", "±10√L", "±20√L" },
                new[] { "Dốc núi (> 15 trạm/km)", "±3√L", "±5√L", "±12√L", "±25√L" } }),
        R.Tcvn("tcvn.4.2.2.6", "điều 4.2.2.6", "Thủy chuẩn kỹ thuật mặt bằng mỏ",
            "Đường đơn ≤ 10 km; điểm gốc – điểm nút 8 km; nút – nút 6 km (4.2.2.2). Tia ngắm trung bình 120 m, dài nhất 200 m.",
            [R.F("f_h = ±50·√L mm", "(3)", ("L", "chiều dài đường độ cao (km) — vùng đồng bằng")),
            R.F("f_h = ±60·√L mm", "(4)", ("", "vùng rừng núi")),
            R.F("f_h = ±10·√n mm", "(5)", ("n", "số trạm — khi trên 1 km có quá 25 trạm"))]),
        R.Tcvn("tcvn.4.2.2.7", "điều 4.2.2.7", "Độ cao lượng giác theo đường chuyền mặt bằng mỏ",
            "Đo đi và đo về, chênh ≤ ±100√L mm (L cạnh, km); góc đứng đo 1 lần (3 chỉ) hoặc 3 lần (chỉ giữa), chênh giữa các lần < 15\".",
            [R.F("f_h = ±75·√S mm", "(6)", ("S", "chiều dài đường chuyền (km)"))]),
        R.Tcvn("tcvn.5.1.3.6", "điều 5.1.3.5, 5.1.3.6", "Thủy chuẩn hình học mỏ lộ thiên",
            "Tia ngắm ≤ 120 m, cách mặt đất ≥ 0,1 m; đường treo ≤ 0,5 km đo đi – về; chênh khoảng cách máy – mia trên trạm ≤ 5 m, cộng dồn ≤ 20 m; chênh mặt đen – đỏ ≤ 5 mm.",
            [R.F("f_Δh ≤ ±50·√L mm", "(7)", ("L", "km")),
            R.F("f_Δh ≤ ±10·√n mm", vars: ("n", "số trạm — khi trên 1 km có quá 25 trạm"))]),
        R.Tcvn("tcvn.5.1.3.8", "điều 5.1.3.8, 5.1.3.9", "Độ cao lượng giác mỏ lộ thiên",
            "Cạnh ≤ 1 500 m; trên một cạnh, chênh độ chênh cao đo thuận và nghịch ≤ 0,04·l cm (l m). Giao hội / toạ độ cực: ≤ 0,03·l cm (cạnh < 1 000 m), 0,02·l cm (cạnh > 1 000 m).",
            [R.F("f_Δh ≤ ±0,04·[l] / √n  cm", "(8)", ("[l]", "tổng chiều dài các cạnh (m)"), ("n", "số cạnh"))]),
        R.Tcvn("tcvn.6.3.1", "điều 6.3.1.6, 6.3.1.8", "Thủy chuẩn hình học hầm lò",
            "Mốc ở nền hoặc nóc lò; số đọc mia treo mang dấu âm. Kiểm trên trạm (đổi chiều cao máy / 2 mặt mia): hiệu số ≤ ±3 mm (cấp I), ±6 mm (cấp II).",
            [R.F("ΔH_AB = S − T", "(14)", ("S, T", "số đọc mia sau, mia trước — hai mia đứng")),
            R.F("ΔH_AB = T − S", "(15)", ("", "hai mia treo")),
            R.F("ΔH_AB = T + S", "(16)", ("", "mia đứng – mia treo")),
            R.F("ΔH_AB = −(T + S)", "(17)", ("", "mia treo – mia đứng")),
            R.F("Δh đi – về ≤ ±15·√L mm", "(18)", ("L", "km — tuyến cấp I")),
            R.F("Δh đi – về ≤ ±30·√L mm", "(19)", ("L", "km — tuyến cấp II"))]),
        R.Tcvn("tcvn.8.4.2", "điều 8.4.2, 8.4.4", "Đo vẽ cắt dọc lò vận tải",
            "Lò dốc < 8°: thủy chuẩn hình học, điểm phân khoảng cách 10 m. Lò > 8°: lượng giác, điểm cách 5, 10, 20 m, chiều dài đo 2 lần chênh ≤ 10 mm.",
            [R.F("f_h ≤ 30·√L mm", "8.4.2", ("L", "chiều dài đường đo tính theo đơn vị 100 m"))]),
        R.Practice("pr.trigdh", Ghilani, "Chênh cao lượng giác có cong trái đất và khúc xạ", "",
            [R.F("Δh = S·cos Z + i − v + (1 − k)·D² / 2R", "", ("S", "cạnh nghiêng"), ("Z", "góc thiên đỉnh"), ("i, v", "cao máy, cao gương (lò treo nóc: nhập âm)"),
                ("k", "hệ số khúc xạ (mặc định 0,13)"), ("D", "cạnh bằng = S·sin Z"), ("R", "6 371 000 m"))]),
        R.Practice("pr.levelweight", Ghilani, "Bình sai lưới độ cao", "Trọng số 1/L (theo km) hoặc 1/n (theo số trạm) — TCVN 4.2.2.11; độ cao lấy chẵn mm.",
            [R.F("μ = √([pvv] / r)  (mm/√km hoặc mm/√trạm)"),
            R.F("m_H = μ·√Q_HH")]),
        R.Tcvn("tcvn.bang6", "điều 4.2.1.9, Bảng 6", "Số lần đo góc ngang trong lưới đường chuyền", "",
            table: new[] { new[] { "Loại máy", "Số lần đo" }, new[] { "Độ chính xác đo góc 1\" – 2\"", "4" }, new[] { "Độ chính xác đo góc 3\" – 5\"", "6" } }),
        R.Tcvn("tcvn.4.2.1.11", "điều 4.2.1.10, 4.2.1.11", "Đo góc ba giá, đổi bàn độ",
            "Sai số định tâm máy và bảng ngắm ≤ 2 mm (cạnh ngắn hơn cạnh trung bình: ≤ 1 mm).",
            [R.F("ρ° = 180° / n", "(1)", ("n", "số lần đo"))]),
        R.Tcvn("tcvn.bang7", "điều 4.2.1.11, Bảng 7", "Hạn sai khi đo góc (máy 1\" – 5\")", "",
            table: new[] { new[] { "Yếu tố", "Hạn sai (\")" },
                new[] { "Chênh trị giá góc giữa các lần đo", "8" },
                new[] { "Chênh trị giá góc giữa các nửa lần đo", "8" },
                new[] { "Dao động 2C trong 1 lần đo (máy không tự cân bằng)", "12" },
                new[] { "Sai số khép về hướng mở đầu", "8" },
                new[] { "Chênh trị hướng các lần đo đã quy \"0\"", "8" } }),
        R.Tcvn("tcvn.4.2.1.12", "điều 4.2.1.12", "Đo lại khi vượt hạn sai",
            "Vượt Bảng 7 thì đo lại hướng đó. Số hướng đo lại vượt 1/3 tổng số hướng trên trạm → đo lại cả trạm. Trạm 3 hướng mà 1 hướng phải đo lại → đo lại cả trạm."),
        R.Tcvn("tcvn.4.2.1.14", "điều 4.2.1.14, 4.2.1.15", "Đo cạnh bằng máy toàn đạc điện tử",
            "Cạnh đo 3 lần, chênh giữa các lần ≤ 2a; nhiệt độ chính xác 1 °C, áp suất 1 mbar; cạnh > 600 m đo nhiệt độ, áp suất ở 2 đầu.",
            [R.F("m_S = ±(a + b·10⁻⁶·D)", "(2)", ("a (mm), b (ppm)", "hệ số độ chính xác của máy"), ("D", "khoảng cách (mm)"))]),
        R.Practice("pr.2c", "Thông lệ: ISO 17123-3 — kiểm nghiệm máy kinh vĩ", "Ghép mặt thuận – đảo",
            "",
            [R.F("2C = L − (R − 180°)", vars: ("L, R", "số đọc bàn độ ngang mặt trái, mặt phải")),
            R.F("Hướng = L − C"),
            R.F("MO = (Z_L + Z_R − 360°) / 2;   Z = Z_L − MO", vars: ("Z_L, Z_R", "số đọc bàn độ đứng 2 mặt (thiên đỉnh)")),
            R.F("m_β = √2·σ_ISO / √n", "", ("σ_ISO", "độ chính xác một hướng theo ISO 17123-3"), ("n", "số lần đo"))]),
        R.Tcvn("tcvn.8.2", "điều 8.2.1 – 8.2.3", "Đo vẽ cập nhật khối lượng đào lò",
            "Đường lò mới đào phải đo, cập nhật thường kỳ 10 ngày một lần (số mét lò, vị trí, độ dốc, độ cao, tiết diện thực tế, hiện trạng vỉa). " +
            "Số mét lò mới đào xác định 2 lần bằng thước thép hoặc máy đo dài laze từ các mốc đường chuyền; thống kê riêng mét lò than, đá, chống gỗ, chống sắt, bê tông.",
            [R.F("|L₁ − L₂| ≤ L / 200", "8.2.3", ("L₁", "mét lò theo toạ độ gương (lần đo 1)"), ("L₂", "mét lò đo thước / laze (lần đo 2)"))]),
        R.Tcvn("tcvn.7.2.9", "điều 7.2.9, 7.2.4", "Chu kỳ cho hướng và kiểm tra mốc cho hướng",
            "Chu kỳ cho hướng phụ thuộc tốc độ đào. Đoạn lò thẳng cứ 30 – 50 m cho hướng 1 lần nhưng không quá 5 ngày; lò có độ dốc ≥ 10°: 20 – 25 m một lần. Lò cong: mỗi đoạn dây cung theo sơ đồ cho hướng 1 lần. Mốc cố định cho hướng kiểm bằng đo góc bằng: lệch góc cũ – mới ≤ 1'."),
        R.Tcvn("tcvn.7.1.3", "điều 7.1.3, 7.2.2, 7.2.3", "Cơ sở và yếu tố cho hướng",
            "Cơ sở cho hướng là lưới khống chế cơ sở hầm lò; lò quan trọng (xuyên vỉa, vận tải chính) xuất phát từ mốc cố định của lưới. Cho hướng phù hợp hệ toạ độ; điểm đầu / cuối lò trên bản thiết kế ghi bằng toạ độ, độ cao; yếu tố cho hướng tính xong phải được trắc địa trưởng ký. Lò kiến thiết, sân ga, xuyên vỉa, dọc vỉa, thượng vận chuyển phải cho hướng bằng máy kinh vĩ, không dùng la bàn."),
        R.Tcvn("tcvn.7.2.5", "điều 7.2.5, 7.2.6", "Điểm hướng (quả dọi) và sơ đồ cho hướng",
            "Quả dọi treo từ nóc lò, cách nhau 3 – 5 m; quả cuối cách gương ≥ 3 m (lò than) và ≥ 6 m (lò đá); số quả dọi cố định ≥ 3; có thể dùng la-ze. Kết quả cho hướng thể hiện trên sơ đồ: vị trí các điểm hướng, trị số góc thực tế, chiều dài từ điểm hướng cuối tới gương, khoảng cách từ các điểm hướng tới 2 bên hông lò."),
        R.Tcvn("tcvn.7.2.10", "điều 7.2.10, 7.2.10.1", "Định góc cho hướng, máy chiếu la-ze",
            "Đặt máy tại trạm A của đường chuyền, ngắm điểm B, quay góc β_A để ra điểm L trên trục thiết kế; đặt máy tại L, quay góc β_L để ra hướng trục. Máy chiếu la-ze: khoảng cách từ điểm đặt máy tới gương — lò bằng 100 – 200 m cho hướng 1 lần; lò nghiêng (> 10°) 50 – 100 m.",
            [R.F("α_AL = α_BA + β_A − 180°", "(21)", ("α_BA", "phương vị B → A"), ("β_A", "góc bằng tại A (từ hướng AB quay phải tới AL)"), ("α_AL", "phương vị A → L")),
            R.F("β_L = α₀ − α_AL + 180°", "(22)", ("α₀", "phương vị trục lò thiết kế"), ("β_L", "góc bằng tại L (từ hướng LA quay phải tới trục)"))],
            note: "L lấy là chân đường vuông góc hạ từ A xuống trục (S_AL ngắn nhất). A nằm trên trục thì L ≡ A, ngắm thẳng B: β_L = α₀ − α_AB."),
        R.Tcvn("tcvn.7.3", "điều 7.3.1 – 7.3.4", "Cho độ dốc, sai lệch cho phép, sổ nhật ký",
            "Lò dốc < 8° cho độ dốc bằng thủy chuẩn hình học; > 8° dùng kinh vĩ hoặc toàn đạc điện tử. Mốc độ cao ở nóc / hông lò, đoạn lò dài đặt ≥ 2 cặp mốc, mỗi mốc cách nhau 2 – 5 m. Sai lệch trục đường lò so với thiết kế ≤ ±5 cm; độ dốc đặt đường goòng sai lệch ≤ 0,002, ở sân giếng ≤ 0,001. Mọi số liệu đo, tính cho hướng và cho độ dốc ghi đầy đủ vào sổ nhật ký cho hướng kèm sơ đồ.",
            note: "Plugin áp ±5 cm / 0,002 cho lò đánh dấu \"đặt đường goòng / băng tải\" (lò kiến thiết cơ bản)."),
        R.Practice("pr.locho", "Thông lệ: hình học trắc dọc gương lò chợ (tam giác vuông khoảng cách nghiêng – bằng – chênh cao, trung bình gia quyền theo chiều dài)", "Trắc dọc lò chợ: khoảng cách, góc dốc, chiều cao khấu trung bình",
            "Điểm đo dọc gương chợ từ lò đầu (vận tải, dưới) tới lò cuối (thông gió, trên). " +
            "Mỗi đoạn biết khoảng cách (nghiêng hoặc bằng) và cao độ nền 2 đầu hoặc góc dốc đoạn. Trắc dọc vẽ cùng tỷ lệ ngang = đứng (mặt cắt thật theo hướng dốc), nóc = nền + chiều cao khấu.",
            [R.F("l = √(L² − Δh²);   L = √(l² + Δh²);   Δh = l·tg α = L·sin α",
                "", ("L", "khoảng cách nghiêng đoạn (m)"), ("l", "khoảng cách bằng đoạn (m)"), ("Δh", "chênh cao nền 2 đầu đoạn (m)"), ("α", "góc dốc đoạn, + khi lên về phía cuối chợ")),
            R.F("α = arctg(Δh / l)"),
            R.F("L_chợ = Σ L_i;   ΔL = L_chợ − L_tk", "", ("L_chợ", "chiều dài chợ thực (nghiêng)"), ("L_tk", "chiều dài chợ thiết kế")),
            R.F("m_tb = Σ [(m_i−1 + m_i) / 2 · L_i] / Σ L_i;   α_tb = Σ α_i·L_i / Σ L_i",
                "", ("m_i", "chiều cao khấu / chiều dày vỉa đo tại điểm i (m)"), ("L_i", "chiều dài nghiêng đoạn có chiều cao ở 2 đầu")),
            R.F("H_nóc = H_nền + m / cos α̅", vars: ("α̅", "trung bình độ lớn góc dốc 2 đoạn kề điểm (chiều cao đo vuông góc vỉa); đo thẳng đứng thì H_nóc = H_nền + m"))],
            note: "Plugin nhắc khi chiều dài thực lệch thiết kế > 2 %, chiều cao lệch > 30 % trung bình, góc ghi lệch góc tính từ cao độ > 1°, đoạn giữa 2 điểm đo > 10 m (dốc ≤ 8°) / > 20 m (dốc > 8°) theo cách chia điểm của điều 8.4.2, 8.4.4."),
        R.Tcvn("tcvn.11.5.6", "điều 11.5.6, 11.5.7; Bảng 16", "Bản vẽ đường lò, cắt dọc",
            "Bản vẽ đường lò tỷ lệ 1/500 hoặc 1/1000, 10 m một điểm độ cao; bản đồ 1/1000 có mặt cắt ngang tại vị trí đặc biệt. Bảng 16 (hầm lò): cắt dọc đường ray 1:1000, cắt dọc giếng 1:200 / 1:500."),
        R.Tcvn("tcvn.7.5", "điều 7.5.1, 7.5.2", "Lò lệch hướng thiết kế",
            "Đo kiểm tra phát hiện lò lệch khỏi hướng thiết kế từ nửa thân lò về mặt bằng, 0,2 % về độ dốc → báo cáo giám đốc, dừng đào chờ phương án xử lý. " +
            "Lò thông gió, lò cắt, lò thăm dò: sai hướng trong giới hạn được phép thì dẫn hướng tiếp về điểm thiết kế.",
            [R.F("|e| < B / 2;   |i_tt − i_tk| < 0,002", "7.5.1", ("e", "lệch ngang gương so với trục"), ("B", "chiều rộng lò"), ("i", "độ dốc thực tế / thiết kế"))]),
        R.Tcvn("tcvn.12.2.3", "điều 12.2.2.2 – 12.2.3.4", "Quan trắc bờ mỏ, bãi thải — mốc, chu kỳ, độ chính xác",
            "Tuyến quan trắc 50 – 150 m; mốc công tác cách 5 – 50 m; mốc cố định cách vùng dịch chuyển > 20 m, ít nhất 2 mốc. " +
            "Sai số dự kiến nhỏ hơn 0,1 độ dịch chuyển; vị trí điểm ±10 mm (đến ±15 mm), mốc đầu ±10 mm; khép độ cao (dốc < 8°) ≤ ±2√n hay ±6√L mm.",
            table: new[] { new[] { "Tốc độ dịch chuyển", "Chu kỳ đo" }, new[] { "0,1 mm/ngày đêm", "1 lần / 2 năm" }, new[] { "1 mm/ngày đêm", "1 lần / 2 – 3 tháng" }, new[] { "10 mm/ngày đêm", "1 lần / 10 ngày" } },
            note: "Plugin nội suy chu kỳ theo log tốc độ giữa các mốc trên; nhanh hơn 10 mm/ngđ → ≤ 10 ngày, tăng dày theo tình hình. Ngưỡng cảnh báo / nguy hiểm do phòng chốt (mặc định 1 / 10 mm/ngđ)."),
        R.Tcvn("tcvn.12.2.4", "điều 12.2.4.2, 12.2.4.3", "Tính dịch chuyển mốc quan trắc", "",
            [R.F("ξ = √(ΔX² + ΔY²)", "(45)", ("ΔX, ΔY", "chênh toạ độ giữa 2 chu kỳ")),
            R.F("α = arctg(ΔY / ΔX)", "(46)", ("α", "hướng dịch chuyển (phương vị)")),
            R.F("η = H_(n+1) − H_n", "(40)"),
            R.F("b = √(ξ² + η²)", "(41)", ("b", "dịch chuyển toàn phần")),
            R.F("V = b / ΔT", "(44)", ("V", "tốc độ, mm/ngày đêm"), ("ΔT", "số ngày giữa 2 chu kỳ")),
            R.F("δ = arctg(η / ξ)", vars: ("δ", "góc nghiêng véc tơ dịch chuyển"))]),
        R.Tcvn("tcvn.12.1.1", "điều 12.1.1.5, 12.1.1.7, 12.1.1.11", "Biến dạng mặt đất — biên giới vùng ảnh hưởng, vùng nguy hiểm, thời gian dịch chuyển",
            "Biên giới vùng ảnh hưởng: độ nghiêng i = 0,5·10⁻³, độ giãn ε = 0,5·10⁻³ (mốc cách 15 – 20 m). Ranh giới vùng nguy hiểm: i = 4·10⁻³, độ cong K = 0,2·10⁻³ 1/m, ε = 2·10⁻³. " +
            "Quá trình dịch chuyển bắt đầu khi lún đạt 15 mm; kết thúc khi tổng lún trong 6 tháng không quá 10 % lún cực đại và không quá 30 mm.",
            [R.F("i = (η₂ − η₁) / l", "", ("η", "lún (độ cao) của 2 mốc kề nhau so chu kỳ đầu"), ("l", "khoảng cách 2 mốc")),
            R.F("ε = (u₂ − u₁) / l", vars: ("u", "dịch chuyển ngang chiếu lên hướng tuyến")),
            R.F("K = (i₂ − i₁) / ((l₁ + l₂) / 2)", vars: ("i₁, i₂", "độ nghiêng 2 đoạn liền nhau"))],
            note: "Plugin xếp mốc theo thứ tự đo ở chu kỳ đầu (bỏ mốc cố định); i, ε tính bằng 10⁻³ (mm/m), K bằng 10⁻³/m. Mức: ≥ ngưỡng ảnh hưởng → \"Ảnh hưởng\", ≥ ngưỡng nguy hiểm → \"NGUY HIỂM\"."),
        R.Practice("pr.blast", "Thông lệ: thiết kế mạng lỗ khoan theo hộ chiếu nổ mìn của mỏ", "Mạng lỗ khoan nổ mìn (phần trắc địa)",
            "Thông số W (đường cản), a (khoảng cách lỗ), b (khoảng cách hàng), khoan thêm lấy theo hộ chiếu nổ mìn được duyệt — plugin chỉ bố trí lỗ và tính chiều sâu, không tính thuốc nổ.",
            [R.F("L = H_miệng − H_đáy tầng + l_kt", vars: ("l_kt", "chiều sâu khoan thêm")),
            R.F("L_khoan = L / sin β", vars: ("β", "góc nghiêng lỗ so với mặt bằng"))]),
        R.Practice("pr.stake", "Thông lệ: bài toán nghịch trắc địa", "Yếu tố cắm mốc", "",
            [R.F("α = arctg(ΔY / ΔX);   β = α − α_định hướng;   S = √(ΔX² + ΔY²)"),
            R.F("Δh = H_điểm − H_trạm − i + v", vars: ("i, v", "cao máy, cao gương"))]),
        R.Practice("pr.las", "Thông lệ: ASPRS LAS Specification 1.4 (định dạng điểm 0 – 10)", "Đọc đám mây điểm, thưa hóa, lọc mặt đất",
            "Toạ độ = số nguyên × hệ số tỷ lệ + độ dời (đầu tệp). Thưa hóa: mỗi ô lưới giữ điểm thấp nhất (mặt đất) / trung bình / gần tâm ô. Lọc nhô: bỏ ô cao hơn trung vị các ô lân cận (5 × 5) quá ngưỡng — bỏ cây, thiết bị, nhiễu cao.",
            note: "LAZ (nén) và E57 chưa đọc — cần thư viện ngoài, chờ phòng quyết định."),
        R.Practice("pr.scansec", "Thông lệ: đo kiểm tiết diện lò bằng quét laser (so mặt cắt thiết kế)", "Mặt cắt lò từ đám mây điểm",
            "Lát dày t quanh mỗi lý trình, chiếu điểm lên mặt phẳng vuông góc trục (lệch ngang, cao). Đường bao theo 72 tia (5°) từ tâm mặt cắt thiết kế.",
            [R.F("ΔS_lẹm = Σ ½(r²_tt − r²_tk)·Δθ  (r_tt > r_tk)"),
            R.F("ΔS_thiếu = Σ ½(r²_tk − r²_tt)·Δθ  (r_tt < r_tk)"),
            R.F("Hội tụ = S₁ − S₂; rộng₁ − rộng₂; cao₁ − cao₂", vars: ("1, 2", "lần quét trước, sau"))]),
        R.Practice("pr.sheet", "Thông lệ: mảnh bản đồ tỷ lệ lớn 50 × 50 cm theo lưới ô vuông toạ độ", "Chia mảnh bản đồ mỏ",
            "1:500 = 250 × 250 m, 1:1000 = 500 × 500 m, 1:2000 = 1 × 1 km, 1:5000 = 2,5 × 2,5 km (sửa được). Lưới toạ độ mỗi 10 cm trên giấy. Tên mảnh = toạ độ km góc Tây Nam.",
            note: "Danh pháp mảnh theo Thông tư 68/2015/TT-BTNMT chưa làm — chờ phòng cho cách đánh số mảnh đang dùng."),
        R.Practice("pr.mapedit", "Thông lệ: biên tập bản đồ số (làm sạch topology, gán cao độ đồng mức số hóa)", "Sửa bản đồ số hóa",
            "Bản đồ số hóa từ bản giấy / bản cũ thường có đối tượng trùng, đường độ dài 0, đỉnh trùng, đồng mức chưa có cao độ, chữ đè nhau. Sửa trước khi dựng bề mặt hoặc in để số liệu đúng và bản đồ đọc được. Mọi thao tác xóa đều hỏi lại và hoàn tác được (U)."),
        R.Practice("pr.slope", "Thông lệ: độ dốc dọc i = Δh / L (‰, %, độ), L là chiều dài ngang", "Đường theo độ dốc",
            "Cao độ mỗi đỉnh = cao độ đỉnh trước + i × chiều dài ngang của đoạn; lên dốc i dương, xuống dốc i âm. Đường lò, rãnh nước thường ghi ‰, đường ô tô mỏ ghi %. Nội suy: cao độ đỉnh tỷ lệ với chiều dài ngang cộng dồn từ đầu đường.",
            [R.F("Hᵢ = Hᵢ₋₁ + i · Lᵢ;   i = (H_cuối − H_đầu) / ΣL", "", ("i", "độ dốc (5‰ = 0,005; 2% = 0,02; α độ → tg α)"), ("Lᵢ", "chiều dài ngang đoạn thứ i (m)"))]),
        R.Practice("pr.frame", "Thông lệ: tờ in theo khổ giấy và tỷ lệ — khung thực địa = (khổ giấy − 2 lề) × mẫu số tỷ lệ", "Khung bản đồ xiên, tờ in",
            "Khung xoay theo hướng lô / tuyến để vùng dài hẹp in ít tờ hơn; các tờ có thể chồng mép. Layout từng tờ có khung nhìn đúng tỷ lệ, xoay theo khung.",
            [R.F("W = (B − 2·l) · M / 1000;   H = (C − 2·l) · M / 1000", "", ("B × C", "khổ giấy ngang (mm)"), ("l", "lề (10 mm)"), ("M", "mẫu số tỷ lệ"))]),
        R.Practice("pr.code", "Thông lệ: mã hóa điểm chi tiết khi đo (feature code)", "Vẽ điểm chi tiết theo mã",
            "Mỗi điểm đo ghi mã: chữ = loại địa vật (bảng mã), số = số hiệu đường; .K khép kín, .M bắt đầu đường mới. Điểm cùng mã + số hiệu nối theo thứ tự đo; mã kiểu điểm vẽ ký hiệu.",
            note: "Bảng mã mặc định do ZALDELIA đặt — thay bằng bộ mã của phòng (Xuất / Nhập để cả phòng dùng chung)."),
        R.Practice("pr.dinhray", "Thông lệ: thủy chuẩn dọc lò theo cọc — độ dốc đỉnh ray, mặt cống", "Trắc dọc đỉnh ray – mặt cống",
            "Đỉnh ray lò vận tải đường ray giữ độ dốc đều trong khoảng cho phép (mặc định ZALDELIA đề xuất 3‰ – 5‰, người lập sửa theo hộ chiếu / thiết kế được duyệt); mặt cống (rãnh nước) phải dốc liên tục về phía nước thoát — đoạn bằng hoặc dốc ngược làm nước đọng.",
            [R.F("l = L_i − L_(i−1);   i = (H_i − H_(i−1)) / l × 1000 (‰)", "", ("L", "lý trình cọc (m)"), ("H", "cao độ đỉnh ray / mặt cống / nền (m)")),
            R.F("H_TK = H_TK,đầu + Σ i_TK · l / 1000;   Δ = (H_TK − H_ray) × 1000 (mm)", vars: ("Δ", "dương = nâng ray, âm = hạ ray")),
            R.F("i_min ≤ |i_ray| ≤ i_max;   i_cống theo chiều nước chảy > 0")],
            note: "Ngưỡng 3‰ – 5‰ là giá trị đề xuất mặc định của ZALDELIA (thiết lập được, ghi lên bảng vẽ và Excel) — không phải trích dẫn tiêu chuẩn."),
        R.Tcvn("tcvn.7.4.1", "điều 7.4.1, 7.4.2", "Đào lò đối hướng — phương án và dự báo",
            "a) Lập phương án: dự báo sai số gặp nhau theo các hướng trọng yếu; phương án đo, chu kỳ cho hướng, máy, dụng cụ. " +
            "b) Chuẩn bị cơ sở toạ độ, độ cao (đo kiểm tra, bổ sung lưới). c) Cho hướng theo chu kỳ, theo dõi. " +
            "d) Sau khi thông: đo, tính sai số thực tế, lập bảng thống kê so sánh với phương án. Dự báo tính theo từng hướng trọng yếu và từng nguồn sai số thành phần, rồi sai số tổng hợp; vượt sai số cho phép thì chọn lại biện pháp đo / thiết bị.",
            [R.F("Δ_dự kiến = 3·M", "7.4.2", ("M", "sai số trung phương tổng hợp theo hướng đang xét"))],
            note: "TCVN không ghi trị số sai số cho phép chập lò — Bảng hạn sai tạm để ±0,15 m (ngang, độ cao), đánh dấu TẠM, chờ phòng / thiết kế chốt."),
        R.Practice("pr.htforecast", Rd, "Dự báo sai số gặp nhau theo từng nguồn",
            "Đường chuyền treo từ cạnh định hướng tới điểm gặp nhau K, mỗi lò một nhánh; các nhánh độc lập cộng bình phương. x' vuông góc trục lò (trọng yếu), y' dọc trục, z độ cao.",
            [R.F("M²_x'β = (m_β / ρ)²·Σ R²_y'", vars: ("R_y'", "khoảng cách từ đỉnh đo góc tới K chiếu lên trục y'")),
            R.F("M²_x'l = Σ m²_l·cos²(α_i − α_x')", "", ("α_i", "phương vị cạnh i"), ("m_l", "sai số đo cạnh a + b·10⁻⁶·l")),
            R.F("M²_x'α₀ = (m_α₀ / ρ)²·R²_y'(P₀)", vars: ("m_α₀", "sai số phương vị cạnh khởi đầu; 2 nhánh chung một cạnh định hướng thì triệt tiêu")),
            R.F("M²_z = m²_h·L", "", ("m_h", "sai số trung phương độ cao trên 1 km"), ("L", "chiều dài nhánh (km)"))],
            note: "Đã đối chiếu mô phỏng Monte-Carlo trên đường chuyền thử (lệch < 10 %)."),
        R.Tcvn("tcvn.7.4.3", "điều 7.4.3 – 7.4.6", "Theo dõi, thông báo, khi thông lò",
            "Sai số thực tế lớn hơn dự kiến phải đo lại. Khi 2 gương cách nhau khoảng 50 m, mốc toạ độ cho hướng 2 phía phải xác định X, Y, Z. " +
            "Cách 20 m báo bằng văn bản (kèm bản đồ) cho quản đốc công trường và phó giám đốc kỹ thuật; cách 7 m báo lần 2; cách 3 m báo lần 3. " +
            "Sau khi thông: tính sai số khép thực tế (đo khép đường chuyền toạ độ, độ cao), bình sai, lập hồ sơ.",
            table: new[] { new[] { "2 gương cách nhau", "Việc phải làm" }, new[] { "≈ 50 m", "Mốc cho hướng 2 phía có X, Y, Z (7.4.4)" }, new[] { "20 m", "Báo bằng văn bản lần 1 (7.4.5)" }, new[] { "7 m", "Báo lần 2 (7.4.5)" }, new[] { "3 m", "Báo lần 3 (7.4.5)" } }),
        R.Tcvn("tcvn.6.1.3", "điều 6.1.2 – 6.1.5", "Mốc tiệm cận",
            "Toạ độ, độ cao hầm lò cùng hệ với mặt đất. Mốc tiệm cận cách miệng giếng / cửa lò ≤ 300 m, độ chính xác tương đương lưới khu vực cấp 1 (giếng nghiêng, lò bằng: cấp 1 trở lên); đường chuyền đa giác cấp 1 giữa các mốc nhà nước dài ≤ 10 km."),
        R.Tcvn("tcvn.9.1", "điều 9.1.2, 9.1.4", "Định hướng qua giếng đứng — yêu cầu chung",
            "Định hướng qua giếng đứng tiến hành 2 lần độc lập; vị trí dây dọi theo 2 lần chiếu độc lập lệch ≤ 5 cm, toạ độ chính thức = trung bình.",
            [R.F("|α₁ − α₂| ≤ 3'", "9.1.2", ("α₁, α₂", "phương vị cạnh khởi tính dưới hầm theo 2 lần định hướng")),
            R.F("|α₁ − α₂| ≤ 3' / √n", "9.1.2", ("n", "số mức khai thác định hướng nối tiếp"))],
            note: "Hạn sai nhiều mức ghi theo bản in (3'/√n)."),
        R.Tcvn("tcvn.9.2.2", "điều 9.2.2 – 9.2.8", "Một giếng đứng: dây dọi",
            "Chỉ áp dụng khi giếng sâu ≤ 500 m; khoảng cách 2 dây dọi càng lớn càng tốt. Dây thép Ø1,5 – 2,0 mm; quả nặng 30 – 50 kg (giếng < 100 m), 50 – 100 kg (> 100 m); thả quả thử 1 – 5 kg với tốc độ 1 – 2 m/s; kiểm dây không chạm thành giếng (vòng tròn nhỏ thả theo dây). Khoảng cách 2 dây dọi đo trên mặt đất và dưới hầm chênh ≤ 2 mm.",
            [R.F("G_i = ½·(t_i + p_i)", "(23)", ("t_i, p_i", "số đọc biên độ dao động trái, phải của dây dọi trên thang")),
            R.F("a = ΣG / n", "(24)", ("a", "vị trí đứng yên của dây dọi"), ("n", "số lần quan trắc"))]),
        R.Tcvn("tcvn.9.2.11", "điều 9.2.11.2 – 9.2.11.7", "Tam giác liên hệ",
            "Trạm đặt máy gần đường nối 2 dây dọi để góc γ (tại trạm) và góc α (tại dây xa) nhỏ nhất (2° – 3°), tỷ số a/c nhỏ nhất. " +
            "Cạnh đo trực tiếp bằng thước, đọc đến mm, ≥ 5 lần cùng lực căng, trị chính thức = trung bình.",
            [R.F("sin α = a·sin γ / c;   sin β = b·sin γ / c", "9.2.11.3", ("a", "trạm → dây gần (B)"), ("b", "trạm → dây xa (A)"), ("c", "khoảng cách 2 dây dọi")),
            R.F("α = γ·a / c;   β = 180° − γ·b / c", "(25)", ("α < 2°, β > 178°", "được dùng công thức gần đúng (bản in ghi β = γ·b/c — là phần bù 180° − β)")),
            R.F("m_α = ±(a / c)·m_γ", "(26)", ("m_γ", "sai số trung phương đo góc γ")),
            R.F("c² = a² + b² − 2ab·cos γ", "9.2.11.7", ("c tính − c đo", "≤ ±3 mm (mặt đất), ±5 mm (dưới hầm)"))],
            table: new[] { new[] { "Chỉ tiêu", "Giới hạn" }, new[] { "Giải α bằng định lý sin", "0 < α < 20°" }, new[] { "m_α", "≤ ±20\"" }, new[] { "m_γ đo tại trạm", "≤ ±7\"" }, new[] { "ε − δ − γ", "≤ ±20\"" }, new[] { "Chênh góc giữa các vòng đo", "≤ ±10\"" }, new[] { "Chênh giữa các lần đo một cạnh", "≤ ±50 mm (bản in)" } },
            note: "9.2.11.6 bản in ghi chênh các lần đo một cạnh ≤ ±50 mm — lớn bất thường so với đọc đến mm, nghi lỗi in; sửa trong Bảng hạn sai khi phòng chốt."),
        R.Tcvn("tcvn.9.2.10", "điều 9.2.10", "Sai số chuyền phương vị qua một giếng",
            "Sai số trung phương chuyền phương vị xuống cạnh khởi tính dưới hầm ≤ ±30\"."),
        R.Practice("pr.linkerr", Rd, "Lan truyền sai số định hướng qua một giếng",
            "TCVN cho hạn sai 30\" nhưng không cho công thức tính; plugin cộng các nguồn độc lập.",
            [R.F("M² = m²_δ + m²_∠A + m²_∠A' + m²_δ' + θ²", "", ("m_δ, m_δ'", "góc nối tại trạm mặt đất / dưới hầm (lấy bằng m_γ)"),
                ("m_∠A", "góc tại dây A trong tam giác: (a/c)·m_γ khi dây A xa trạm"), ("θ = ρ·√2·e / c", "sai số chiếu dây dọi e (nhập tay; 0 = không xét)"))]),
        R.Tcvn("tcvn.9.3", "điều 9.3.1 – 9.3.3", "Định hướng qua hai giếng đứng",
            "Treo, tháo, kiểm tra dây dọi như 9.2.5 – 9.2.10. Trước khi định hướng phải dự báo độ chính xác: SSTP phương vị đường nối 2 dây dọi (theo cạnh gần nhất của lưới khống chế cơ sở mặt đất) ≤ ±1'; SSTP cạnh định hướng của lưới khống chế cơ sở hầm lò M_αK ≤ ±20\". " +
            "Chiều dài đường chuyền đo nối hiệu chỉnh về ellipsoid và mặt chiếu Gauss. Định hướng 2 lần độc lập, trị chính thức = trung bình; sai số khép toạ độ phân bố tỷ lệ chiều dài cạnh."),
        R.Practice("pr.predict2", Ghilani, "Dự báo sai số định hướng qua hai giếng",
            "Đường chuyền dưới hầm tính trong hệ giả định, xoay theo phương vị đường nối 2 dây dọi, phân bố sai số khép theo chiều dài. " +
            "Sai số phương vị cạnh đầu dự báo bằng lan truyền tuyến tính (đạo hàm số) theo m_β, m_S và sai số vị trí 2 dây dọi trên mặt đất; đã đối chiếu mô phỏng Monte-Carlo.",
            [R.F("M²_αK = Σ (∂α_K/∂β_i)²·m²_β + Σ (∂α_K/∂S_i)²·m²_S + Σ (∂α_K/∂X_A,B)²·(m_A,B / √2)²"),
            R.F("m_αAB = ρ·√((m²_A + m²_B) / 2) / c", vars: ("c", "khoảng cách 2 dây dọi trên mặt đất"))]),
        R.Tcvn("tcvn.9.4", "điều 9.4", "Định hướng qua lò bằng, giếng nghiêng",
            "Bằng đường chuyền kinh vĩ nối từ điểm tiệm cận ngoài cửa lò; điểm tiệm cận độ chính xác tương đương lưới khu vực cấp 1. Giếng nghiêng dốc lớn phải chú ý hiệu chỉnh sai số đo góc, đo cạnh."),
        R.Tcvn("tcvn.9.5", "điều 9.5.1 – 9.5.4", "Định hướng bằng la bàn con quay",
            "Giếng nghiêng dốc > 70°: không định hướng bằng đường chuyền qua giếng, phải dùng phương pháp khác (con quay). Mỗi mức định hướng ≥ 2 cạnh cách nhau 300 – 500 m (đường chuyền ngắn được 1 cạnh, đo đi – về). Mỗi cạnh định hướng 2 lần độc lập, lệch ≤ 2'; trị chính thức = trung bình.",
            [R.F("α_lưới = A_con quay + Δ + γ", "", ("Δ", "hằng số máy (hiệu chuẩn trên cạnh gốc)"), ("γ", "độ hội tụ kinh tuyến tại điểm đặt máy"))]),
        R.Tcvn("tcvn.6.4.7", "điều 6.4.5 – 6.4.7", "Định hướng lưới đo vẽ phân tầng",
            "Qua 2 giếng mù, 1 giếng mù (dây dọi) hoặc qua lò thượng bằng đường chuyền; mốc khởi điểm là mốc lưới khống chế cơ sở hoặc lưới đo vẽ loại 1. 2 lần độc lập, lệch ≤ 14'.",
            [R.F("m = 14' / √n", "(20)", ("n", "số phân tầng định hướng nối tiếp"))]),
        R.Tcvn("tcvn.10.1", "điều 10.1.2 – 10.1.4", "Chuyền độ cao qua giếng",
            "Chuyền 2 lần độc lập. Chênh lệch hiệu số độ cao trong cùng trạm ≤ 3 mm; số đọc thước mỗi bên thường 10 lần.",
            [R.F("Δh ≤ (10 + 0,2·H) mm", "10.1.3", ("Δh", "chênh 2 lần chuyền qua giếng đứng"), ("H", "chiều sâu giếng (m)")),
            R.F("Δh ≤ 10·√(n₁ + n₂) mm", "10.1.3", ("n₁, n₂", "số cạnh lượng giác đo đi, đo về (giếng nghiêng)")),
            R.F("Δh_AB = a − l − b", "", ("a, b", "số đọc mia trên mốc mặt đất / dưới hầm"), ("l", "khoảng cách 2 tia ngắm trên thước (đã hiệu chỉnh)"))]),
        R.Practice("pr.tape", "Thông lệ: hiệu chỉnh thước thép dài (Инструкция по производству маркшейдерских работ)", "Hiệu chỉnh chiều dài thước treo trong giếng",
            "",
            [R.F("l = l_đo + l·k / 100 + l·α·(t_tb − t₀)", "", ("k", "số hiệu chỉnh kiểm định (mm / 100 m)"), ("α", "hệ số dãn nở nhiệt (thép 12·10⁻⁶ / °C)"), ("t_tb", "nhiệt độ trung bình trên / dưới"), ("t₀", "nhiệt độ kiểm định"))],
            note: "Chưa xét dãn dài do trọng lượng bản thân và quả nặng — chờ phòng cho biết thước / quả nặng dùng."),
        R.Tcvn("tcvn.10.2.1", "điều 10.2.1.1 – 10.2.1.4", "Chuyền độ cao lượng giác (lò > 8°)",
            "Máy đo góc đứng độ chính xác không thấp hơn 30\"; trị số MO trong 1 vòng đo dao động ≤ 2 lần độ chính xác đọc số; cạnh đo đi – về lệch ≤ 3 mm.",
            [R.F("h = S·sin V + i − v", "", ("S", "cạnh nghiêng"), ("V", "góc đứng"), ("i, v", "cao máy, cao gương")),
            R.F("|h_đi + h_về| ≤ 0,05·l cm", "10.2.1.4", ("l", "chiều dài trạm (m)"))]),
        R.Tcvn("tcvn.10.2.2", "điều 10.2.2.1 – 10.2.2.7", "Chuyền độ cao thủy chuẩn hình học (lò < 8°)",
            "Máy phóng đại ≥ 20×; máy đặt giữa 2 mia, khoảng cách máy – mia chênh ≤ 5 m; đọc 2 mặt mia hoặc đổi chiều cao máy ≥ 10 cm, hiệu số độ cao 2 lần chênh ≤ 5 mm. " +
            "Sai số khép phân bố tỷ lệ chiều dài cạnh; bình sai chặt chẽ hoặc gần đúng.",
            [R.F("f_h ≤ ±50·√L mm", "10.2.2.5", ("L", "chiều dài tuyến (km)")),
            R.F("ΔH = S − T", "(14) – (17)", ("S, T", "số đọc mia sau, trước — mia treo ghi số âm"))])
    ];

    public static IEnumerable<RefTopic> Topics() =>
    [
        new RefTopic
        {
            // Topic keys all use the "td." prefix, which keeps them apart from the "tcvn." and
            // "pr." keys that the topics cite in their Clauses arrays.
            Key = "td.moc",
            Domain = D,
            Title = "Mốc khống chế, danh mục toạ độ",
            Summary = "Danh mục mốc lưu trong DWG: nhập / đọc / thêm / sửa, vẽ ký hiệu, ghi toạ độ, bảng toạ độ, xuất file — VN-2000, mốc theo TCVN 10673:2015.",
            Steps =
            [
                "Đặt hệ toạ độ của bản vẽ (VN-2000, kinh tuyến trục, múi 3°) trước khi nhập số liệu.",
                "Nhập mốc từ file (tự nhận cột, tự đổi X / Y), đọc mốc có sẵn trong bản vẽ, hoặc thêm tay; mỗi mốc có loại, cấp hạng, X Bắc, Y Đông, H.",
                "Vẽ ký hiệu mốc, ghi toạ độ (đường dẫn + X, Y), chèn bảng toạ độ; xuất file để chuyển cho máy đo / đơn vị khác.",
                "Đánh số mốc hầm lò thống nhất theo mức, tăng dần từ sân ga (6.2.2.4); danh mục là tài liệu gốc — có người lập, người kiểm tra."
            ],
            Clauses = ["tcvn.3.3", "tcvn.6.2.2.2", "tcvn.13.1", "tcvn.bang13", "pr.tm"],
            Commands =
            [
                "ZALDELIA_TD_MOC", "ZALDELIA_TD_NHAPMOC", "ZALDELIA_TD_THEMMOC", "ZALDELIA_TD_SUAMOC",
                "ZALDELIA_TD_XOAMOC", "ZALDELIA_TD_DOCMOC", "ZALDELIA_TD_VEMOC", "ZALDELIA_TD_XUATMOC",
                "ZALDELIA_TD_BANGTOADO", "ZALDELIA_TD_GHITOADO", "ZALDELIA_TD_ZOOMMOC"
            ]
        },
        new RefTopic
        {
            Key = "td.baitoan",
            Domain = D,
            Title = "Bài toán thuận, nghịch, giao hội",
            Summary = "Tính toạ độ, phương vị, cạnh, độ dốc giữa 2 điểm; giao hội góc / cạnh / nghịch — trên mặt chiếu VN-2000.",
            Steps =
            [
                "Bài toán nghịch: chọn / nhập 2 điểm → phương vị, cạnh bằng, chênh cao, độ dốc, cạnh nghiêng.",
                "Bài toán thuận: từ điểm A, phương vị và cạnh bằng → toạ độ điểm B (cạnh đo phải đưa về mặt chiếu trước).",
                "Giao hội: góc (đo α tại A, β tại B), cạnh (đo AP, BP — chọn nghiệm bên trái / phải), nghịch (đo hướng từ P tới 3 điểm gốc).",
                "Thêm điểm vào danh mục + vẽ; với lưới đo vẽ lộ thiên kiểm sai lệch 2 đồ hình ≤ 0,6 mm trên bản đồ (5.1.2.3)."
            ],
            Clauses = ["pr.forward", "pr.intersect", "tcvn.5.1.2.2", "pr.tm"],
            Commands = ["ZALDELIA_TD_THUAN", "ZALDELIA_TD_NGHICH", "ZALDELIA_TD_GIAOHOI"]
        },
        new RefTopic
        {
            Key = "td.hetoado",
            Domain = D,
            Title = "Hệ toạ độ, chuyển đổi toạ độ",
            Summary = "VN-2000 (kinh tuyến trục, múi 3° / 6°), chuyển sang WGS-84 (7 tham số), đổi kinh tuyến trục / múi, chuyển hệ giả định của mỏ (Helmert 4 tham số).",
            Steps =
            [
                "Hệ toạ độ: chọn kinh tuyến trục (Quảng Ninh 107°45'), múi 3° (k₀ = 0,9999) — lưu trong bản vẽ, dùng cho bình sai (hội tụ kinh tuyến, hệ số tỷ lệ) và chuyển đổi.",
                "Chuyển đổi một điểm / theo file: VN-2000 ↔ WGS-84 (B, L, h), đổi kinh tuyến trục / múi.",
                "Hệ giả định của mỏ: nhập các điểm trùng (toạ độ 2 hệ), tính tham số Helmert, xem số hiệu chỉnh từng điểm, bỏ điểm sai, lưu vào bản vẽ."
            ],
            Clauses = ["tcvn.3.3", "pr.tm", "pr.datum7", "pr.helmert2d"],
            Commands = ["ZALDELIA_TD_HETOADO", "ZALDELIA_TD_CHUYENDOI"]
        },
        new RefTopic
        {
            Key = "td.binhsai",
            Domain = D,
            Title = "Bình sai lưới mặt bằng và độ cao",
            Summary = "Bình sai chặt chẽ (hoặc gần đúng cho đường chuyền đơn), đánh giá độ chính xác theo cấp hạng TCVN 10673:2015.",
            Steps =
            [
                "Chọn cấp hạng mặt bằng / độ cao ở thanh trên — hạn sai lấy theo Bảng hạn sai (TCVN + thông lệ ghi rõ nguồn).",
                "Nhập điểm gốc, góc / hướng, cạnh, phương vị, chênh cao (dán từ Excel được). Thẻ Thiết lập: m_β, m_S = a + b·D, định tâm, hệ số chiếu cạnh.",
                "Bấm Tính. Đọc thẻ Kết quả: sai số khép, m₀, χ², sai thô (|w| > 3,29), m_P, elip — mỗi dòng có Đạt / Không đạt và căn cứ.",
                "Không đạt: kiểm trị đo nghi sai thô, xem lại m_β khai báo (χ²), đo lại theo 4.2.1.12; đạt thì xuất Excel, vẽ sơ đồ, ghi danh mục mốc."
            ],
            Clauses = ["tcvn.6.2.1.1", "tcvn.6.2.2.1", "tcvn.6.2.4.3", "tcvn.bang9", "tcvn.bang4", "tcvn.bang5", "tcvn.5.1.2",
                "tcvn.4.3.7.6", "pr.fbeta", "pr.predict", "pr.lsq", "pr.chi2", "pr.baarda", "pr.ellipse",
                "tcvn.6.3.1", "tcvn.4.2.2.6", "tcvn.5.1.3.6", "tcvn.5.1.3.8", "tcvn.4.2.2.7", "tcvn.bang3", "tcvn.8.4.2", "pr.trigdh", "pr.levelweight"],
            Commands = ["ZALDELIA_TD_BINHSAI", "ZALDELIA_TD_DUONGCHUYEN", "ZALDELIA_TD_THUYCHUAN", "ZALDELIA_TD_NHAPBS", "ZALDELIA_TD_VELUOI"]
        },
        new RefTopic
        {
            Key = "td.sodo",
            Domain = D,
            Title = "Sổ đo máy toàn đạc",
            Summary = "Đọc tệp máy, ghép thuận – đảo, kiểm Bảng 6 – 7, đo đi – về, toạ độ điểm chi tiết, đưa sang bình sai.",
            Steps =
            [
                "Mở tệp sổ đo (GSI, IDX, SDR, Nikon, Topcon, sổ chữ); chọn độ chính xác máy để kiểm số lần đo (Bảng 6).",
                "Bấm Tính / kiểm tra: thẻ Kiểm tra liệt kê 2C, nửa lần đo, khép về hướng đầu, hướng quy \"0\", đo cạnh, đo đi – về.",
                "Hướng vượt Bảng 7: đo lại hướng đó; quá 1/3 số hướng trên trạm vượt → đo lại cả trạm (4.2.1.12).",
                "Đưa sang bình sai (2D + độ cao hoặc 3D); vẽ điểm chi tiết."
            ],
            Clauses = ["tcvn.bang6", "tcvn.4.2.1.11", "tcvn.bang7", "tcvn.4.2.1.12", "tcvn.4.2.1.14", "tcvn.5.1.3.8", "pr.2c", "pr.trigdh"],
            Commands = ["ZALDELIA_TD_SODO"]
        },
        new RefTopic
        {
            Key = "td.nguondo",
            Domain = D,
            Title = "Nguồn đo của điểm cos — tính lại khi sửa trạm",
            Summary = "Điểm cos nhớ sổ đo, lần đặt máy, tên điểm; sổ gốc (trạm, Hz, Z, S, i, v) lưu nén trong DWG. Sửa trạm / lần ngắm → tính lại đúng các điểm đo từ trạm đó.",
            Steps =
            [
                "Sổ gốc không sửa (TCVN 10673:2015 điều 13.1); mỗi lần sửa ghi riêng: lần đặt máy, điểm, trường, trước → sau, ngày, người — xem ở thẻ Nhật ký, xuất Excel.",
                "Toạ độ trạm lấy theo thứ tự: danh mục mốc của bản vẽ → toạ độ ghi trong tệp. Điểm chi tiết do chính sổ ghi vào danh mục không dùng để định hướng lại.",
                "Định hướng: Hz đã là phương vị / phương vị ghi trong tệp → giữ (đổi trạm chỉ tịnh tiến); chỉ có tên điểm định hướng → tính từ toạ độ; không có → trung bình các điểm đã biết toạ độ (loại điểm lệch > 60\").",
                "Tính lại = chạy lại đúng phép tính của Sổ đo (ghép thuận – đảo, toạ độ cực, cao độ lượng giác) với số mới; xem trước ΔXY, ΔZ trước khi dời điểm.",
                "Ngưỡng cảnh báo (mặc định ΔXY > 0,5 m, ΔZ > 0,2 m) là thông lệ của ZALDELIA để bắt nhầm trạm / điểm định hướng — không phải hạn sai TCVN; sửa được theo bản vẽ.",
                "Điểm có nguồn đo giữ cao độ đo (không nội suy theo bề mặt); bản sao thành điểm thường; dời tay → tô tím; thiếu i / v / H trạm → cos \"?\", layer TD-DIEM_COS_THIEUH."
            ],
            Clauses = ["tcvn.13.1", "pr.polar", "pr.trigdh", "pr.2c", "tcvn.bang7", "tcvn.4.2.1.12", "tcvn.4.2.1.14", "tcvn.5.1.3.8", "tcvn.5.2.2"],
            Commands = ["ZALDELIA_TD_NGUONDO", "ZALDELIA_TD_TINHLAIDO", "ZALDELIA_TD_GANNGUON"]
        },
        new RefTopic
        {
            Key = "td.metlo",
            Domain = D,
            Title = "Đo gương lò, mét lò tháng",
            Summary = "Cập nhật gương lò, tính mét lò theo kỳ; mét lò đo 2 lần (toạ độ và thước / laze) chênh ≤ 1/200.",
            Steps =
            [
                "Đo gương: chọn lò, bấm điểm gương mới, nhập ngày, cao độ, số vì; nhập mét lò đo thước / laze để kiểm 1:200.",
                "Xem trước: đoạn mới, lũy kế, mét lò từ đầu tháng; dòng \"Kiểm 1:200\" báo Đạt / Không đạt.",
                "Bảng các lần đo: sửa ngày / số vì / mét lò thước; cột KIỂM 1:200 cho từng lần đo.",
                "Mét lò tháng: chọn kỳ, chèn bảng hoặc xuất Excel."
            ],
            Clauses = ["tcvn.8.2", "tcvn.7.2.9", "tcvn.8.4.2"],
            Commands =
            [
                "ZALDELIA_TD_METLO", "ZALDELIA_TD_GUONG", "ZALDELIA_TD_SUAGUONG", "ZALDELIA_TD_LO",
                "ZALDELIA_TD_LOMOI", "ZALDELIA_TD_VELO", "ZALDELIA_TD_XOALO", "ZALDELIA_TD_ZOOMLO"
            ]
        },
        new RefTopic
        {
            Key = "td.chohuong",
            Domain = D,
            Title = "Cho hướng đào lò",
            Summary = "Từ trạm đường chuyền A, điểm định hướng B và trục thiết kế: góc đặt máy β_A, β_L theo (21), (22), điểm hướng, mốc độ dốc, chu kỳ cho hướng; kiểm gương lệch trục.",
            Steps =
            [
                "Trục thiết kế: chọn polyline trục trên bản vẽ, hoặc nhập điểm đầu + điểm cuối (phương vị + chiều dài) + độ dốc ‰.",
                "Cho hướng: chọn cách (dây dọi / la-ze), trạm A và điểm định hướng B từ danh mục mốc → Tính.",
                "Tại A ngắm B quay β_A, đo S_AL đặt điểm L; tại L ngắm A quay β_L → hướng trục; treo quả dọi K₁…Kₙ theo bảng.",
                "Thẻ Kiểm tra: khoảng cách quả dọi, số quả, quả cuối cách gương, tầm la-ze, mốc độ dốc — Đạt / Không đạt.",
                "Kiểm gương: mỗi lần Đo gương so với trục — lệch ≥ nửa thân lò hoặc dốc lệch ≥ 0,2 % → báo cáo, dừng đào (7.5.1).",
                "Ghi sổ nhật ký, chèn phiếu + sơ đồ vào bản vẽ hoặc xuất Excel (dòng ký người tính / kiểm tra / trắc địa trưởng)."
            ],
            Clauses = ["tcvn.7.1.3", "tcvn.7.2.10", "tcvn.7.2.5", "tcvn.7.2.9", "tcvn.7.3", "tcvn.7.5"],
            Commands = ["ZALDELIA_TD_CHOHUONG"]
        },
        new RefTopic
        {
            Key = "td.vema",
            Domain = D,
            Title = "Vẽ điểm chi tiết theo mã",
            Summary = "Điểm chi tiết có mã (sổ đo hoặc tệp) → ký hiệu, nối đường theo bảng mã dùng chung.",
            Steps =
            [
                "Mở từ hộp Sổ đo (nút Vẽ theo mã…) hoặc lệnh Vẽ theo mã → Mở tệp điểm (Tên X Y H Mã).",
                "Xem trước: mỗi điểm vẽ thành gì; mã lạ báo riêng.",
                "Thẻ Bảng mã: sửa mã, kiểu, layer, màu, ký hiệu; Xuất / Nhập dùng chung cả phòng.",
                "Vẽ vào bản vẽ (vẽ lại cùng nguồn không nhân đôi)."
            ],
            Clauses = ["pr.code"],
            Commands = ["ZALDELIA_TD_VEMA"]
        },
        new RefTopic
        {
            Key = "td.cammoc",
            Domain = D,
            Title = "Cắm mốc (bố trí điểm)",
            Summary = "Từ trạm máy và điểm định hướng: phương vị, góc từ hướng định hướng, cạnh bằng, Δh của các điểm cần cắm.",
            Steps =
            [
                "Chọn trạm máy, điểm định hướng (danh mục), cao máy / gương.",
                "Điểm cần cắm: bấm trên bản vẽ, dán Excel, mở tệp, hoặc gõ tên mốc.",
                "Tính → bảng yếu tố; xuất Excel / tệp toạ độ cho máy / chèn bảng."
            ],
            Clauses = ["pr.stake", "pr.forward"],
            Commands = ["ZALDELIA_TD_CAMMOC"]
        },
        new RefTopic
        {
            Key = "td.khoanno",
            Domain = D,
            Title = "Mạng lỗ khoan nổ mìn",
            Summary = "Biên bãi nổ + mép tầng → lưới lỗ theo W, a, b; cos miệng từ bề mặt; chiều sâu; so lỗ thực tế.",
            Steps =
            [
                "Chọn polyline biên bãi nổ và 2 điểm mép tầng.",
                "Nhập W, a, b, so le, cos đáy tầng, khoan thêm, góc nghiêng; chọn bề mặt lấy cos miệng.",
                "Tính → bảng lỗ; Vẽ lỗ khoan; tệp cho GNSS; Excel / chèn bảng.",
                "Sau khi khoan: mở tệp lỗ thực tế → lệch vị trí, lệch sâu."
            ],
            Clauses = ["pr.blast"],
            Commands = ["ZALDELIA_TD_KHOANNO"]
        },
        new RefTopic
        {
            Key = "td.quantrac",
            Domain = D,
            Title = "Quan trắc dịch chuyển bờ mỏ, bãi thải",
            Summary = "Các chu kỳ đo mốc → dịch chuyển ξ, η, b, hướng, tốc độ V; cảnh báo theo ngưỡng; biến dạng tuyến i, K, ε (vùng ảnh hưởng / nguy hiểm), bắt đầu – kết thúc dịch chuyển; chu kỳ đo đề xuất; véc tơ phóng đại.",
            Steps =
            [
                "Khai báo mốc cố định, ngưỡng tốc độ.",
                "Thêm chu kỳ (ngày) và toạ độ, độ cao các mốc — gõ, dán Excel, hoặc nhập tệp.",
                "Tính → bảng dịch chuyển theo chu kỳ, mức cảnh báo, chu kỳ đo kế tiếp.",
                "Vẽ véc tơ phóng đại; Excel / chèn bảng."
            ],
            Clauses = ["tcvn.12.2.4", "tcvn.12.2.3", "tcvn.12.1.1"],
            Commands = ["ZALDELIA_TD_QUANTRAC"]
        },
        new RefTopic
        {
            Key = "td.dammay",
            Domain = D,
            Title = "Đám mây điểm → bề mặt",
            Summary = "LAS / XYZ đọc theo khối → lọc, thưa hóa theo ô lưới, lọc nhô → điểm trên bản vẽ + bề mặt ZALDELIA.",
            Steps =
            [
                "Mở tệp LAS / XYZ (LAZ, E57: chuyển sang LAS trước).",
                "Chọn cỡ ô, cách lấy điểm, lọc Z, ranh giới, lọc nhô → Xử lý.",
                "Đưa vào bản vẽ + tạo bề mặt → có trong danh sách bề mặt của bảng ZALDELIA (dựng bề mặt, mặt cắt, khối lượng)."
            ],
            Clauses = ["pr.las"],
            Commands = ["ZALDELIA_TD_DAMMAY"]
        },
        new RefTopic
        {
            Key = "td.matcatscan",
            Domain = D,
            Title = "Mặt cắt lò từ scan",
            Summary = "Theo trục lò mỗi n mét một mặt cắt: diện tích, rộng, cao; so thiết kế (lẹm / thiếu); 2 lần quét → hội tụ.",
            Steps =
            [
                "Chọn đường lò có trục thiết kế hoặc polyline trục.",
                "Mở tệp quét (lần 2 nếu cần), bước, dày lát; dạng + kích thước mặt cắt thiết kế.",
                "Tính → bảng theo lý trình; Vẽ mặt cắt; Excel."
            ],
            Clauses = ["pr.scansec", "pr.las"],
            Commands = ["ZALDELIA_TD_MATCATSCAN"]
        },
        new RefTopic
        {
            Key = "td.manhbando",
            Domain = D,
            Title = "Mảnh bản đồ, ký hiệu",
            Summary = "Chia mảnh theo lưới toạ độ, khung trong / ngoài, lưới km, ghi chú toạ độ, sơ đồ ghép; chèn ký hiệu bản đồ mỏ.",
            Steps =
            [
                "Chọn tỷ lệ (cạnh mảnh tự điền, sửa được) và vùng (2 góc / phạm vi bản vẽ).",
                "Tick các mảnh cần vẽ → Vẽ khung.",
                "Ký hiệu: chọn trong danh sách (có hình xem trước), cỡ mm giấy, góc xoay → bấm điểm chèn nhiều lần."
            ],
            Clauses = ["pr.sheet", "tcvn.13.1"],
            Commands = ["ZALDELIA_TD_MANHBANDO", "ZALDELIA_TD_LUOIKM", "ZALDELIA_TD_LUOIKMDL", "ZALDELIA_TD_KYHIEU", "ZALDELIA_TD_KYHIEUTL", "ZALDELIA_TD_KYHIEUTK"]
        },
        new RefTopic
        {
            Key = "td.doihuong",
            Domain = D,
            Title = "Đào lò đối hướng",
            Summary = "Phương án + dự báo sai số gặp nhau (3·M so với cho phép), theo dõi 2 gương 50 / 20 / 7 / 3 m và thông báo bằng văn bản, sai số thực tế khi thông.",
            Steps =
            [
                "Chọn lò 1, lò 2 (đường lò đã khai báo), điểm gặp nhau K; phương vị trục tự lấy theo trục thiết kế lò 1.",
                "Mỗi nhánh: các điểm đường chuyền từ cạnh định hướng tới gần gương + m_α₀ → Tính: bảng từng nguồn sai số, M, 3·M so với cho phép.",
                "Theo dõi: sau mỗi lần Đo gương plugin tính khoảng cách 2 gương, nhắc khi tới 50 / 20 / 7 / 3 m; lập thông báo (Excel / bảng), ghi đã báo.",
                "Khi thông: toạ độ, độ cao điểm chung đo từ 2 phía → sai số ngang / dọc / cao, so với phương án; vượt dự kiến thì đo lại."
            ],
            Clauses = ["tcvn.7.4.1", "pr.htforecast", "tcvn.7.4.3"],
            Commands = ["ZALDELIA_TD_DOIHUONG"]
        },
        new RefTopic
        {
            Key = "td.dinhhuong",
            Domain = D,
            Title = "Định hướng qua giếng",
            Summary = "Chuyền phương vị và toạ độ từ lưới mặt đất xuống cạnh khởi tính dưới hầm: tam giác liên hệ qua 1 giếng đứng, 2 giếng đứng, lò bằng / giếng nghiêng, con quay, phân tầng.",
            Steps =
            [
                "Một giếng: chọn trạm C, điểm định hướng D trên mặt đất; nhập δ, ε, γ (các vòng), a, b, c (≥ 5 lần) mặt đất và dưới hầm, cho 2 lần độc lập → Tính.",
                "Xem góc nhỏ theo định lý sin và (25), m_α theo (26), c tính – c đo, SSTP chuyền phương vị; 2 lần lệch ≤ 3'.",
                "Dây dọi: số đọc dao động t, p → vị trí đứng yên (23), (24); toạ độ dây dọi 2 lần chiếu lệch ≤ 5 cm.",
                "Hai giếng: toạ độ 2 dây dọi + đường chuyền dưới hầm → xoay, phân bố sai số khép; dự báo 9.3.2 (≤ 1', ≤ 20\").",
                "Con quay: số đọc 2 lần mỗi cạnh + hằng số máy → phương vị lưới, kiểm 2' và khoảng cách cạnh 300 – 500 m.",
                "Ghi vào sổ định hướng, ghi toạ độ C', D' vào danh mục mốc, xuất Excel / chèn bảng có dòng ký."
            ],
            Clauses = ["tcvn.9.1", "tcvn.9.2.2", "tcvn.9.2.11", "tcvn.9.2.10", "pr.linkerr", "tcvn.9.3", "pr.predict2", "tcvn.9.4", "tcvn.6.1.3", "tcvn.9.5", "tcvn.6.4.7"],
            Commands = ["ZALDELIA_TD_DINHHUONG"]
        },
        new RefTopic
        {
            Key = "td.chuyencao",
            Domain = D,
            Title = "Chuyền độ cao xuống hầm lò",
            Summary = "Độ cao mốc gốc dưới hầm: qua giếng đứng bằng thước thép / EDM, qua giếng nghiêng bằng lượng giác đi – về, lò < 8° bằng thủy chuẩn; mỗi cách chuyền 2 lần độc lập.",
            Steps =
            [
                "Giếng đứng: số đọc mia a, b, các cặp số đọc thước trên / dưới (thường 10 lần), nhiệt độ; 2 lần ở 2 cột → Δh = a − l − b, 2 lần ≤ (10 + 0,2·H) mm.",
                "Giếng nghiêng / lò > 8°: mỗi cạnh S, V, i, v đo đi và về → chênh mỗi trạm ≤ 0,05·l cm, toàn tuyến ≤ 10·√(n₁ + n₂) mm.",
                "Lò < 8°: S, T hai lần, khoảng cách máy – mia → kiểm 5 mm, 5 m; khép ≤ 50√L mm, phân bố theo chiều dài.",
                "Ghi độ cao vào danh mục mốc (điểm đã có toạ độ), xuất Excel / chèn bảng có dòng ký."
            ],
            Clauses = ["tcvn.10.1", "pr.tape", "tcvn.10.2.1", "tcvn.10.2.2"],
            Commands = ["ZALDELIA_TD_CHUYENCAO"]
        },
        new RefTopic
        {
            Key = "td.tracdoc",
            Domain = D,
            Title = "Trắc dọc đường lò",
            Summary = "Điểm nền / nóc đo theo trạm → khoảng cách dọc trục, cao độ, độ dốc ‰, độ rộng lò giữa 2 biên, so thiết kế; vẽ trắc dọc 1:1 + bảng.",
            Steps =
            [
                "Chọn tệp TXT / IDX; kiểm tra vai trò điểm (nền, nóc, đặc biệt, bỏ) — sổ máy 1N / 1L ghép theo tên, tên tự do nhận nóc theo cao độ.",
                "Trục: tự nối điểm nền, polyline trên bản vẽ hoặc gióng thẳng; điểm ngoài hành lang bỏ. Khoảng cách trạm ≤ 10 m (lò < 8°) hoặc ≤ 20 m (lò > 8°).",
                "Độ dốc i = Δh_nền / khoảng cách lẻ × 1000 (‰); có thiết kế thì |i_tt − i_tk| ≤ 2 ‰ (0,2 %).",
                "Độ rộng lò: pháp tuyến với trục tại trạm cắt 2 biên lò; giá trị lệch > 30 % trung bình (ngã ba, hốc) cần xem lại."
            ],
            Clauses = ["tcvn.8.4.2", "tcvn.7.5", "tcvn.11.5.6"],
            Commands = ["ZALDELIA_TD_TRACDOC", "ZALDELIA_TD_SUATRACDOC", "ZALDELIA_TD_TRACDOCEXCEL", "ZALDELIA_TD_TRACDOCBANG", "ZALDELIA_TD_TIMLO"]
        },
        new RefTopic
        {
            Key = "td.dinhray",
            Domain = D,
            Title = "Trắc dọc đỉnh ray – mặt cống",
            Summary = "Thủy chuẩn dọc lò theo cọc → độ dốc ‰ đỉnh ray, mặt cống, nền; thiết kế + nâng / hạ ray; kiểm ngưỡng độ dốc ray và cống dốc ngược; vẽ trắc dọc + bảng, Excel có công thức.",
            Steps =
            [
                "Số liệu: tên cọc, lý trình (hoặc khoảng cách lẻ), cao độ đỉnh ray, mặt cống, nền (tuỳ chọn) — dán Excel, TXT / CSV hoặc Excel mẫu ZALDELIA.",
                "Độ dốc từng đoạn i = Δh / l × 1000 (‰); cọc thiếu số liệu thì đoạn nối qua cọc kế có số liệu.",
                "Thiết kế: cao độ đầu + độ dốc ‰ (một số hoặc theo đoạn lý trình) → nâng (+) / hạ (−) ray tại từng cọc.",
                "Kiểm: |i_ray| ngoài [i_min, i_max] (mặc định 3‰ – 5‰), cống bằng / dốc ngược so với chiều nước chảy → tô đỏ trên trắc dọc và Excel."
            ],
            Clauses = ["pr.dinhray", "tcvn.7.5", "tcvn.13.1"],
            Commands = ["ZALDELIA_TD_DINHRAY"]
        },
        new RefTopic
        {
            Key = "td.hansai",
            Domain = D,
            Title = "Bảng hạn sai",
            Summary = "Hạn sai các cấp hạng theo TCVN 10673:2015; chỉ tiêu tiêu chuẩn không quy định ghi \"Thông lệ\" kèm nguồn.",
            Steps =
            [
                "Mỗi dòng một cấp hạng; ô trống = không xét chỉ tiêu đó.",
                "K = 2m_β: f_β = 2·m_β·√n khi tiêu chuẩn chỉ cho m_β; f_S DỰ BÁO: hạn sai khép toạ độ = 2·M (lan truyền sai số).",
                "Xuất / Nhập để dùng chung cả phòng; Khôi phục mặc định = về giá trị theo bản in TCVN."
            ],
            Clauses = ["tcvn.bang4", "tcvn.bang5", "tcvn.6.2.1.1", "tcvn.bang9", "tcvn.5.1.2", "pr.fbeta", "pr.predict",
                "tcvn.bang3", "tcvn.4.2.2.6", "tcvn.5.1.3.6", "tcvn.5.1.3.8", "tcvn.4.2.2.7", "tcvn.6.3.1", "tcvn.8.4.2"],
            Commands = ["ZALDELIA_TD_HANSAI"]
        },
        new RefTopic
        {
            Key = "td.giaohoiloat",
            Domain = D,
            Title = "Giao hội hàng loạt từ tệp",
            Summary = "Giao hội góc thuận nhiều điểm từ 2 trạm (mỗi trạm 1 điểm định hướng): đọc tệp, tính, cảnh báo hình yếu, đưa vào danh mục mốc, CSV kết quả.",
            Steps =
            [
                "Tệp: dòng BEGIN, 4 dòng tên, X, Y, H (trạm A, định hướng A, trạm B, định hướng B), rồi mỗi dòng tên, góc A, góc B [, cột 4]; X = Bắc.",
                "Góc đo tại trạm, tính từ hướng định hướng thuận chiều kim đồng hồ (độ.phút.giây hoặc độ thập phân); cột 4 hiểu là cao độ hoặc bỏ qua.",
                "Phương vị tia = phương vị định hướng + góc đo; điểm = giao 2 tia. Góc giao hội tại điểm nên 30° – 150° (hình yếu thì cảnh báo).",
                "Kết quả: tệp _ketqua.csv cạnh tệp gốc, thêm vào danh mục mốc + vẽ."
            ],
            Clauses = ["pr.intersect", "pr.forward"],
            Commands = ["ZALDELIA_TD_GIAOHOILOAT"]
        },
        new RefTopic
        {
            Key = "td.locho",
            Domain = D,
            Title = "Trắc dọc lò chợ (gương chợ)",
            Summary = "Điểm đo dọc gương chợ (khoảng cách nghiêng / bằng, cao độ nền hoặc góc dốc, chiều cao khấu) → chiều dài chợ thực, góc dốc, chiều cao trung bình; vẽ trắc dọc + bảng.",
            Steps =
            [
                "Nhập điểm từ đầu chợ (lò vận tải) tới cuối chợ (lò thông gió): khoảng cách cộng dồn từ đầu chợ hoặc lẻ từ điểm trước, nghiêng hoặc bằng.",
                "Mỗi đoạn: có cao độ nền thì góc dốc α = arctg(Δh / l); chỉ có góc dốc thì Δh = l·tg α. Điểm đầu phải có cao độ nền.",
                "Chiều dài chợ thực = tổng khoảng cách nghiêng; so chiều dài thiết kế (nhắc khi lệch > 2 %).",
                "Chiều cao khấu trung bình gia quyền theo chiều dài nghiêng; nóc = nền + m / cos α (đo vuông góc vỉa) hoặc + m (đo thẳng đứng)."
            ],
            Clauses = ["pr.locho", "tcvn.8.4.2"],
            Commands = ["ZALDELIA_TD_LOCHO", "ZALDELIA_TD_LOCHOCTV"]
        },
        new RefTopic
        {
            Key = "td.kh33diem",
            Domain = D,
            Title = "Nối điểm theo tên, điểm cos ↔ 3DPOLY, sửa một đường đồng mức",
            Summary = "Nối điểm theo danh sách tên (1-5-7-12); điểm cos tại đỉnh polyline 3D; điểm cos → polyline 3D; làm trơn / lược đỉnh một đoạn đồng mức.",
            Steps =
            [
                "Nối điểm: mỗi dòng một đường, tên ngăn bằng \"-\" (hoặc dấu phẩy / dấu cách khi tên có \"-\"), \"a:b\" = dải tên liên tiếp, tên cuối = tên đầu là khép kín; tên thiếu được báo.",
                "Điểm cos tại đỉnh: bỏ đỉnh trùng ≤ 1 mm trên mặt bằng và chỗ đã có điểm cos; đường cao độ 0 bỏ qua.",
                "Sửa đồng mức: chỉ đoạn giữa 2 điểm bấm được làm trơn (Chaikin) và lược đỉnh (Douglas–Peucker, sai lệch mặc định 0,1 mm trên giấy); phần còn lại giữ nguyên, giữ cao độ."
            ],
            Clauses = ["pr.mapedit"],
            Commands = ["ZALDELIA_TD_NOIDIEM", "ZALDELIA_TD_DIEMDINH", "ZALDELIA_TD_POLYDIEM", "ZALDELIA_TD_SUADM"]
        },
        new RefTopic
        {
            Key = "td.tracngang",
            Domain = D,
            Title = "Trắc ngang lò",
            Summary = "Mặt cắt ngang đo tại cọc (nền, nóc, hai thành) chồng tiết diện thiết kế: diện tích đào thực / thiết kế, đào lẹm / lấn, ray, rãnh, Excel.",
            Steps =
            [
                "Diện tích đường bao: công thức Gauss S = ½·|Σ(dᵢ·zᵢ₊₁ − dᵢ₊₁·zᵢ)|.",
                "Chỉ có 4 số đo: đường bao lấy dáng tiết diện thiết kế, co giãn nửa trái / phải theo khoảng cách đo ở cao đo thành, chiều cao theo nóc − nền (ước lượng, ghi rõ trên bảng); đo thêm điểm bao (d, h) thì nối đúng các điểm đo.",
                "Lẹm / lấn theo 360 tia từ tâm: S_lẹm = Σ ½(r_đo² − r_tk²)·Δθ khi r_đo > r_tk, lấn ngược lại; lẹm / lấn lớn nhất = max |r_đo − r_tk|.",
                "Kích thước tiết diện, ray, rãnh, Sđ: theo hộ chiếu / thiết kế được duyệt."
            ],
            Clauses = ["tcvn.11.5.6"],
            Commands = ["ZALDELIA_TD_TRACNGANGLO"]
        },
        new RefTopic
        {
            Key = "td.coclo",
            Domain = D,
            Title = "Cọc và toạ độ cọc tim lò",
            Summary = "Polyline tim lò → cọc chi tiết, cọc 100 m, cọc đường cong TĐ / P / TC, lý trình, toạ độ cọc, bảng + Excel (dùng tuyến của Đường mỏ).",
            Steps =
            [
                "Đường cong tròn tại đỉnh: T = R·tg(α/2), K = R·α, P = R·(1/cos(α/2) − 1), D = 2T − K; cung trên polyline giữ đúng bán kính.",
                "Cọc trùng ≤ 1 cm gộp tên; cọc chi tiết sát cọc chính < 0,5 m bỏ. Tim 3D: cao độ cọc nội suy theo chiều dài.",
                "Cắm cong chi tiết: x = R·sin φ, y = R·(1 − cos φ), φ = l / R từ TĐ (nửa đầu) và TC (nửa sau)."
            ],
            Clauses = ["dm.stake", "dm.curve", "dm.stakeout"],
            Commands = ["ZALDELIA_TD_COCLO"]
        },
        new RefTopic
        {
            Key = "td.suabando",
            Domain = D,
            Title = "Sửa bản đồ số hóa",
            Summary = "Gán cao độ / nối đồng mức, đổi cao độ cả tập điểm, xóa điểm trong vùng, dịch chữ đè, làm sạch bản đồ, nối / offset polyline 3D.",
            Steps =
            [
                "Đồng mức số hóa chưa có cao độ: kéo một đường cắt ngang qua các đường → cao độ đường đầu + bước; nối 2 đoạn đồng mức bị đứt.",
                "Điểm: cộng / trừ cao độ cả tập (sai mốc độ cao), xóa điểm trong polyline kín, dịch chữ cao độ đè nhau ra quanh điểm.",
                "Làm sạch: đối tượng trùng, độ dài 0, đỉnh trùng liên tiếp — kiểm trước, hỏi rồi mới sửa.",
                "Polyline 3D: nối các đoạn chạm đầu (dung sai) thành đường dài; offset theo mặt bằng giữ cao độ từng đỉnh."
            ],
            Clauses = ["pr.mapedit", "tcvn.13.1"],
            Commands =
            [
                "ZALDELIA_TD_GANDM", "ZALDELIA_TD_GANDMCHU", "ZALDELIA_TD_NOIDM", "ZALDELIA_TD_MCDUONG",
                "ZALDELIA_TD_DOICAO", "ZALDELIA_TD_XOADIEM", "ZALDELIA_TD_XOANGOAI", "ZALDELIA_TD_LOCDIEM",
                "ZALDELIA_TD_LOCLUOI", "ZALDELIA_TD_LOCMA", "ZALDELIA_TD_HIENLOC", "ZALDELIA_TD_TRADIEM",
                "ZALDELIA_TD_XUATDIEM", "ZALDELIA_TD_DICHCHU", "ZALDELIA_TD_LAMSACH", "ZALDELIA_TD_NOI3D",
                "ZALDELIA_TD_OFFSET3D", "ZALDELIA_TD_DINHCOS", "ZALDELIA_TD_COSDUONG"
            ]
        },
        new RefTopic
        {
            Key = "td.khungxien",
            Domain = D,
            Title = "Khung bản đồ xiên, tờ in",
            Summary = "Khung xoay theo lô / tuyến phủ vùng theo tỷ lệ và khổ giấy, đánh số tờ, tạo Layout từng tờ (khung nhìn đúng tỷ lệ, xoay theo khung).",
            Steps =
            [
                "Chọn tỷ lệ (1:500 … 1:5000), khổ giấy ngang A3 … A0 (lề 10 mm), hướng khung (2 điểm theo lô / tuyến), vùng (polyline kín hoặc 2 góc), chồng mép.",
                "Khung vẽ trên layer TD-KHUNG_IN, ghi tên tờ hàng-cột, tỷ lệ, khổ.",
                "Tạo Layout: mỗi tờ một Layout, máy in DWG To PDF, khung nhìn khóa đúng tỷ lệ; in hàng loạt bằng lĩnh vực In ấn (tab ZALDELIA Tiện ích)."
            ],
            Clauses = ["pr.frame", "pr.sheet", "tcvn.13.1"],
            Commands = ["ZALDELIA_TD_KHUNGXIEN", "ZALDELIA_TD_KHUNGTIM", "ZALDELIA_TD_LUOIKHUNG", "ZALDELIA_TD_LUOIKHUNGDL"]
        },
        new RefTopic
        {
            Key = "td.duongdoc",
            Domain = D,
            Title = "Đường theo độ dốc",
            Summary = "Vẽ polyline 3D theo độ dốc (‰, %, độ) từ điểm có cao độ; nội suy cao độ đỉnh của đường có sẵn theo cao độ 2 đầu.",
            Steps =
            [
                "Điểm đầu: bắt điểm cos / đỉnh 3D để lấy cao độ, hoặc gõ cao độ; độ dốc gõ kèm đơn vị (5‰, 2%, 1.5d), Enter = giữ độ dốc lần trước.",
                "Mỗi điểm bấm tiếp: cao độ = đỉnh trước + i × chiều dài ngang; đổi độ dốc giữa chừng (Doc), bỏ đỉnh vừa bấm (Hoantac); nhãn \"i = +5‰\" giữa đoạn (tùy chọn).",
                "Nội suy: chọn đường, cao độ đầu, cao độ cuối (hoặc độ dốc) → polyline 3D mới cùng layer; báo độ dốc thực tế."
            ],
            Clauses = ["pr.slope"],
            Commands = ["ZALDELIA_TD_DUONGDOC"]
        },
        new RefTopic
        {
            Key = "td.trichvung",
            Domain = D,
            Title = "Trích vùng bản đồ",
            Summary = "Trích đối tượng trong một polyline kín ra bản vẽ mới, giữ nguyên toạ độ, layer, kiểu chữ, block; bản vẽ đang mở không đổi.",
            Steps =
            [
                "Chọn polyline kín; \"Trong\" = chỉ đối tượng nằm hẳn trong vùng, \"Catqua\" = thêm đối tượng cắt qua đường bao (lấy nguyên, không cắt).",
                "Chữ, điểm, block xét theo điểm chèn; đường xét theo các đỉnh; đối tượng khác theo khung bao.",
                "Lưu ra tệp .dwg mới (đường dẫn có dấu / khoảng trắng được); tệp đích đang mở thì báo và dừng."
            ],
            Clauses = ["pr.mapedit"],
            Commands = ["ZALDELIA_TD_TRICHVUNG"]
        }
    ];
}
