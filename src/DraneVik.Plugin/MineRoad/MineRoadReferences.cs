/*
 * Holds the haul-road reference content as static data. Clauses builds the list of entries, each
 * with a key, a source label and a title, the body text, and optional tables, formulas and source
 * notes. Topics builds the help topics that group those entries. A topic points at entries only
 * through the key strings in its Clauses array, so the two lists must be kept in step by hand.
 * Neither method caches anything: both build new arrays on every call, and the only shared state
 * is the four constant strings used as domain and source labels.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Core.Reference;

namespace DraneVik.Plugin.Features.MineRoad;

/// <summary>
/// Static class with constants and two expression-bodied methods and no mutable state, so callers
/// can use Clauses and Topics in any order and as often as they like, with the same content each
/// time.
/// </summary>
public static class MineRoadReferences
{
    /// <summary>
    /// Domain label assigned to every topic built in Topics, so editing it changes the Domain of
    /// all five topics at once; the entries in Clauses do not use it.
    /// </summary>
    private const string D = "Lộ thiên";
    /// <summary>
    /// Source label passed as the second argument of every Std entry, which gives its article and
    /// table numbers separately in the third argument. Worked check of the vertical-curve formula
    /// in the entry for vertical curves: R = 2 500 m, grades +3 % then −2 % give T = 2 500·0,05/2 =
    /// 62,5 m and P = 62,5²/(2·2 500) ≈ 0,78 m.
    /// </summary>
    private const string T = "TCVN 4054:2005"; // thiết kế đường mỏ (trước hết)
    /// <summary>
    /// Never passed alone: each Law entry interpolates it into a longer source string that already
    /// names the article and clauses, so those calls take no separate clause-reference argument.
    /// Worked check of the lane-width formula in the first Law entry: a 3,5 m wide truck on two
    /// lanes gives 2·3,5 + 0,4 + 2·0,6 = 8,6 m, and 8,6 + 1,5 = 10,1 m where there is no separate
    /// walkway; on one lane it gives 3,5 + 1,2 = 4,7 m.
    /// </summary>
    private const string Q = "QCVN 04:2009/BCT"; // an toàn mỏ
    /// <summary>
    /// Shared source label for the six Practice entries: curve elements, stakes, stake-out,
    /// cross-section, transition spiral and volume. The pavement entry passes its own inline source
    /// string instead. Worked check of the curve-element formulas: R = 100 m and α = 60° give T =
    /// 100·tg 30° ≈ 57,74 m, K = π·100·60/180 ≈ 104,72 m and D = 2T − K ≈ 10,75 m. With the start
    /// of curve at stake 0, the middle point is at 52,36 m and the end at 104,72 m.
    /// </summary>
    private const string Road = "Thông lệ: thiết kế, khảo sát đường ô tô (giáo trình Thiết kế đường ô tô; 22TCN 263-2000 — chờ đối chiếu toàn văn)";

    /// <summary>
    /// Builds a new array on every call, in three groups. Road-standard entries go through Std with
    /// T, safety-regulation entries through Law with Q, and practice entries through Practice with
    /// Road; Practice takes its formulas as a positional argument rather than a named one. Table
    /// cells are display strings, not numbers. They use a decimal comma, a space for thousands and
    /// a dash for an empty cell. The first row of each table is its header, and every row is as
    /// wide as that header. Each formula pairs its expression text with symbol–meaning tuples. The
    /// radius note records that a speed with no column, such as 25 km/h, is read from the next
    /// higher column: 30 km/h, a limiting minimum of 30 m.
    /// </summary>
    public static IEnumerable<RefClause> Clauses() => new[]
    {
        // ===== TCVN 4054:2005 — trước hết (theo yêu cầu: thẩm quyền theo ngành) =====
        R.Std("dm.scope", T, "mục 1.1, 1.2", "Phạm vi áp dụng TCVN 4054:2005 cho đường mỏ",
            "TCVN 4054:2005 áp dụng cho đường ô tô; đường chuyên dụng (cao tốc, đô thị, ĐƯỜNG CÔNG NGHIỆP, lâm nghiệp…) thiết kế theo tiêu chuẩn ngành (1.1); trường hợp đặc biệt được dùng chỉ tiêu tiêu chuẩn khác khi có phân tích kinh tế – kỹ thuật (1.2). Đường trong khai trường là đường công nghiệp → ZALDELIA VẬN DỤNG TCVN 4054 cho hình học tuyến; QCVN 04:2009/BCT là quy chuẩn an toàn bắt buộc. Chỗ hai văn bản khác nhau, kiểm tra hiện cả hai.",
            sourceGap: "Tiêu chuẩn / quy định thiết kế mỏ của ngành (vd TCVN 5326:2008) — chờ bổ sung. Mọi trị số TCVN 4054 / QCVN 04 trong mục Đường & vận chuyển chép từ bản điện tử (atld.vn, moit.gov.vn) — CHỜ XÁC NHẬN với bản in chính thức."),
        R.Std("dm.speed", T, "điều 3.5.2, Bảng 4; điều 4.1.2, Bảng 6, Bảng 7", "Cấp đường, tốc độ thiết kế, mặt cắt ngang",
            "Địa hình núi khi độ dốc ngang sườn > 30 %.",
            tableRows: new[]
            {
                new[] { "Cấp", "V (km/h) đồng bằng / núi", "Làn × rộng (m) ĐB", "Làn × rộng (m) núi", "Lề (gia cố) ĐB", "Lề (gia cố) núi", "Nền ĐB / núi (m)" },
                new[] { "III", "80 / 60", "2 × 3,50", "2 × 3,00", "2,5 (2,0)", "1,5 (1,0)", "12,0 / 9,0" },
                new[] { "IV", "60 / 40", "2 × 3,50", "2 × 2,75", "1,0 (0,5)", "1,0 (0,5)", "9,0 / 7,5" },
                new[] { "V", "40 / 30", "2 × 2,75", "1 × 3,50", "1,0 (0,5)", "1,5 (1,0)", "7,5 / 6,5" },
                new[] { "VI", "30 / 20", "1 × 3,50", "1 × 3,50", "1,5", "1,25", "6,5 / 6,0" },
                }),
        R.Std("dm.crossslope", T, "điều 4.9, Bảng 9; điều 8.4", "Độ dốc ngang mặt đường, lề",
            "Dốc ngang áo đường không nhỏ hơn 1,5 % (8.4). Mặt đường 2 mái dốc ra hai bên; trong cong theo siêu cao.",
            tableRows: new[]
            {
                new[] { "Loại mặt", "Dốc ngang (%)" },
                new[] { "Bê tông xi măng, bê tông nhựa", "1,5 – 2,0" },
                new[] { "Mặt đường khác, lát đá tốt", "2,0 – 3,0" },
                new[] { "Lát đá chất lượng trung bình", "3,0 – 3,5" },
                new[] { "Đá dăm, cấp phối, mặt cấp thấp", "3,0 – 3,5" },
                new[] { "Lề không gia cố", "4,0 – 6,0" },
                }, sourceGap: "Mẫu ZALDELIA: mặt cấp phối / đá thải 3 %, lề 4 % (sửa được)."),
        R.Std("dm.radius", T, "điều 5.2.1, 5.3.1, Bảng 11", "Bán kính đường cong nằm tối thiểu",
            "Tuyến gồm đoạn thẳng nối bằng đường cong tròn; V ≥ 60 km/h phải có đường cong chuyển tiếp (5.2.1, 5.6.1). Chỉ khi khó khăn mới dùng bán kính tối thiểu giới hạn, khuyến khích từ tối thiểu thông thường trở lên.",
            tableRows: new[]
            {
                new[] { "V (km/h)", "20", "30", "40", "60", "80", "100", "120" },
                new[] { "Tối thiểu giới hạn (m)", "15", "30", "60", "125", "250", "400", "650" },
                new[] { "Tối thiểu thông thường (m)", "50", "60", "125", "250", "400", "700", "1 000" },
                new[] { "Không làm siêu cao (m)", "250", "350", "600", "1 500", "2 500", "4 000", "5 500" },
                },
            sourceGap: "Tốc độ không có cột (vd 25 km/h) → ZALDELIA lấy cột tốc độ lớn hơn kế tiếp (chặt hơn). Bản điện tử ghi 10 tốc độ cho 6 cấp, cột ghép theo Bảng 4; số điều 5.2.1, 5.6.1 (chuyển tiếp khi V ≥ 60 km/h) — chờ xác nhận với bản in."),
        R.Std("dm.widen", T, "điều 5.4.1 – 5.4.4, Bảng 12", "Mở rộng phần xe chạy trong đường cong",
            "Khi R ≤ 250 m phần xe chạy 2 làn mở rộng theo Bảng 12; trên 2 làn mỗi làn thêm ½ trị số (5.4.2). Mở rộng bố trí cả hai bên, phía lưng và bụng cong; khó khăn thì một bên (5.4.3). Mở rộng chuyển dần trên đoạn nối (5.5.6).",
            tableRows: new[]
            {
                new[] { "R (m)", "250–200", "<200–150", "<150–100", "<100–70", "<70–50", "<50–30", "<30–25", "<25–15" },
                new[] { "Xe con", "0,4", "0,6", "0,8", "1,0", "1,2", "1,4", "1,8", "2,2" },
                new[] { "Xe tải", "0,6", "0,7", "0,9", "1,2", "1,5", "2,0", "–", "–" },
                new[] { "Xe moóc tỳ", "0,8", "1,0", "1,5", "2,0", "2,5", "–", "–", "–" },
                },
            sourceGap: "Tiêu đề bảng bản điện tử ghi \"milimét\" nhưng trị số là mét — trị số từ bản điện tử, chờ đối chiếu bản in. Đường 1 làn: ZALDELIA lấy ½ trị số (chờ phòng xác nhận)."),
        R.Std("dm.super", T, "điều 5.5.1 – 5.5.6, 5.6.1 – 5.6.3, Bảng 13, Bảng 14", "Siêu cao, đoạn nối siêu cao",
            "Siêu cao là dốc một mái về phía bụng cong; isc lớn nhất 8 %, nhỏ nhất 2 % (5.5.1). Lề gia cố cùng dốc siêu cao, lề đất phía lưng dốc ra ngoài (5.5.2). Chiều dài đoạn nối không nhỏ hơn Bảng 14 (5.5.4). Siêu cao thực hiện bằng cách quay phần xe chạy phía lưng quanh tim tới cùng một dốc rồi tiếp tục quay quanh tim tới isc (5.5.5). Không có đường cong chuyển tiếp thì đoạn nối bố trí ½ trên đường thẳng, ½ trên đường cong (5.5.6).",
            tableRows: new[]
            {
                new[] { "V (km/h)", "R (m) → isc / L nối (m)" },
                new[] { "60", "125–150: 7 % / 70 · 150–175: 6 % / 60 · 175–200: 5 % / 55 · 200–250: 4 % / 50 · 250–300: 3 % / 50 · 300–1 500: 2 % / 50" },
                new[] { "40", "60–75: 6 – 5 % / 35 – 30 · 75–100: 4 – 3 % / 25 – 20 · 100–600: 2 % / 12" },
                new[] { "30", "30–50: 6 – 5 % / 33 – 27 · 50–75: 4 – 3 % / 22 – 17 · 75–350: 2 % / 11" },
                new[] { "20", "15–50: 6 – 5 % / 20 – 15 · 50–75: 4 % / 10 · 75–150: 3 % / 7 · 150–250: 2 %" },
                },
            sourceGap: "V ≤ 40 km/h bảng có ô gộp 2 trị số: ZALDELIA chia đôi khoảng bán kính (nửa nhỏ lấy trị số lớn); V = 20, isc 2 % không ghi L — ZALDELIA lấy như dòng 3 %. trị số từ bản điện tử, chờ đối chiếu bản in. Trong ZALDELIA siêu cao thay đổi tuyến tính trên đoạn nối (phía bụng giữ dốc ngang thường tới khi siêu cao lớn hơn)."),
        R.Std("dm.grade", T, "điều 5.7.1, 5.7.4 – 5.7.7, Bảng 15 – 18", "Độ dốc dọc",
            "Độ dốc dọc lớn nhất theo Bảng 15; khó khăn tăng 1 % nhưng ≤ 11 % (5.7.1). Nền đào dốc dọc ≥ 0,5 % (khó khăn 0,3 %, đoạn ≤ 50 m) (5.7.4). Dốc dài quá Bảng 16 phải chêm đoạn dốc ≤ 2,5 % đủ bố trí cong đứng (5.7.5). Chiều dài đổi dốc ≥ Bảng 17 (5.7.6). Trong đường cong bán kính nhỏ dốc dọc chiết giảm theo Bảng 18 (5.7.7).",
            tableRows: new[]
            {
                new[] { "Bảng", "Nội dung" },
                new[] { "15", "Cấp III 5 / 7 % · IV 6 / 8 % · V 7 / 10 % · VI 9 / 11 % (đồng bằng / núi)" },
                new[] { "16", "V = 20: 5 % ≤ 1 000 m, 6 % ≤ 800, 7 % ≤ 700, 8 % ≤ 600, 9 % ≤ 400, 10 – 11 % ≤ 300; V = 30: 5 % ≤ 900 … 9 % ≤ 400" },
                new[] { "17", "V = 20: 60 m · 30: 100 m · 40: 120 m · 60: 150 m (đường cải tạo 50 / 60 / 70 / 100)" },
                new[] { "18", "R 15–25: 2,5 % · 25–30: 2 % · 30–35: 1,5 % · 35–50: 1 %" },
                },
            sourceGap: "Dốc lẻ (vd 4,5 %) tra dòng trên (5 %) cho chặt hơn."),
        R.Std("dm.vcurve", T, "điều 5.8.1, 5.8.2, Bảng 19", "Đường cong đứng",
            "Chỗ đổi dốc có hiệu đại số > 1 % (V ≥ 60) hoặc > 2 % (V < 60) phải nối bằng đường cong đứng tròn hoặc parabol bậc 2.",
            formulas: new[] { R.F("T = R · |i₂ − i₁| / 2;   z = z_đầu cong + i₁·x + (i₂ − i₁)·x² / (4T);   P = T² / 2R",
                ("R", "bán kính cong đứng (m)"), ("i₁, i₂", "độ dốc trước / sau đỉnh (số thập phân)"),
                ("x", "khoảng cách từ đầu cong (m)"), ("T", "tiếp tuyến cong đứng (m)"), ("P", "phân cự tại đỉnh (m)")) },
            tableRows: new[]
            {
                new[] { "V (km/h)", "20", "30", "40", "60" },
                new[] { "Lồi giới hạn / thông thường (m)", "200 / 200", "400 / 600", "700 / 1 000", "2 500 / 4 000" },
                new[] { "Lõm giới hạn / thông thường (m)", "100 / 200", "250 / 400", "450 / 700", "1 000 / 1 500" },
                new[] { "Chiều dài tối thiểu (m)", "20", "25", "35", "50" },
                }),
        R.Std("dm.sight", T, "điều 5.1.1, Bảng 10", "Tầm nhìn",
            "Mắt người lái cao 1,00 m; chướng ngại vật cao 0,10 m; xe ngược chiều cao 1,20 m.",
            tableRows: new[]
            {
                new[] { "V (km/h)", "20", "30", "40", "60" },
                new[] { "S1 hãm xe (m)", "20", "30", "40", "75" },
                new[] { "S2 trước xe ngược chiều (m)", "40", "60", "80", "150" },
                }, sourceGap: "Kiểm tầm nhìn trên bình đồ / trắc dọc chưa làm trong đợt này (kế hoạch 24 đợt D)."),
        R.Std("dm.slope", T, "điều 7.7.2 – 7.7.3, 7.8.4 – 7.8.5, Bảng 24, Bảng 25", "Taluy nền đào, nền đắp",
            "Taluy đào cao > 12 m phải kiểm toán ổn định, K ≥ 1,25 (7.7.2); bậc thềm rộng 1 – 3 m dốc 5 – 10 % vào trong (7.7.3). Nền đắp cứ 8 – 10 m cao có bậc thềm 1 – 3 m (7.8.4); đắp đất không nên cao quá 16 m, đắp đá quá 20 m (7.8.5).",
            tableRows: new[]
            {
                new[] { "Nền đào (Bảng 24)", "H ≤ 12 m", "H > 12 m" },
                new[] { "Đất dính chặt vừa – chặt", "1:1,0", "1:1,25" },
                new[] { "Đất rời", "1:1,5", "1:1,75" },
                new[] { "Đá cứng phong hoá nhẹ", "1:0,3", "1:0,5" },
                new[] { "Đá cứng phong hoá nặng", "1:1,0", "1:1,25" },
                new[] { "Đá mềm phong hoá nhẹ", "1:0,75", "1:1,0" },
                new[] { "Đá mềm phong hoá nặng", "1:1,0", "1:1,25" },
                new[] { "Nền đắp (Bảng 25)", "H < 6 m", "H 6 – 12 m" },
                new[] { "Đá phong hoá nhẹ", "1:1 – 1:1,3", "1:1,3 – 1:1,5" },
                new[] { "Đá > 25 cm xếp khan", "1:0,75", "1:1,0" },
                new[] { "Đá dăm, sỏi sạn", "1:1,3", "1:1,3 – 1:1,5" },
                new[] { "Cát to, cát vừa, sét, cát pha", "1:1,5", "1:1,75" },
                new[] { "Đất bụi, cát nhỏ", "1:1,75 – 1:2", "1:1,75 – 1:2" },
                },
            sourceGap: "Mẫu ZALDELIA: đào 1:1, đắp 1:1,5; bậc thềm đào mỗi 12 m, đắp mỗi 10 m, rộng 2 m (sửa được; đường trên tầng có thể lấy theo góc sườn tầng thiết kế)."),
        R.Std("dm.ditch", T, "điều 9.3.2 – 9.3.4, 9.4.1 – 9.4.6", "Rãnh biên, rãnh đỉnh",
            "Rãnh biên hình thang đáy 0,40 m, sâu ≥ 0,30 m tính từ mặt đất (tính thủy lực thì sâu ≤ 0,80 m); mái phía nền đào theo taluy đào, phía nền đắp 1:1,5 – 1:3. Rãnh tam giác sâu 0,30 m, mái phía xe chạy 1:3. Dốc lòng rãnh ≥ 0,5 % (đặc biệt 0,3 %) (9.3.3). Rãnh hình thang ≤ 500 m, tam giác ≤ 250 m phải có cống cấu tạo Ø 0,75 m tháo nước (9.3.4). Taluy đào ≥ 12 m bắt buộc rãnh đỉnh: đáy ≥ 0,50 m, mái 1:1,5, sâu ≤ 1,50 m, dốc ≥ 3 – 5 ‰, cách mép taluy ≥ 5 m (9.4).",
            formulas: new[] { R.F("F_rãnh = d·b + d²·(m₁ + m₂) / 2",
                ("d", "chiều sâu rãnh (m)"), ("b", "bề rộng đáy (m)"), ("m₁, m₂", "mái rãnh phía đường / phía taluy 1:m")) },
            sourceGap: "Mẫu ZALDELIA: rãnh hình thang 0,4 × 0,3 m, mái 1:1, chỉ bên nền đào; vị trí cống chưa tự bố trí."),

        // ===== QCVN 04:2009/BCT — quy chuẩn an toàn bắt buộc =====
        R.Law("dm.q45", $"{Q}, Điều 45 khoản 1, 3, 4, 6, 7", "Vận tải bằng ô tô trong mỏ lộ thiên",
            "Đường ô tô cố định, bán cố định phải có thiết kế (khoản 1). Chiều rộng lòng đường bằng kích thước xe cộng khe hở an toàn giữa 2 xe chạy ngược chiều tối thiểu 0,4 m và cách mép đường ít nhất 0,6 m; chỗ không có lối người đi riêng tăng thêm 1,5 m (khoản 3). Đoạn nguy hiểm (quanh co, bên vực sâu) phải có đê / tường chắn phía nguy hiểm: tường kiên cố cao ≥ 0,70 m; bờ an toàn bằng đất đá cao không nhỏ hơn 2/3 đường kính lốp xe lớn nhất (khoản 4). Bạt taluy, phát quang bảo đảm tầm nhìn đường vòng (khoản 6). Bán kính đường quay vòng không nhỏ hơn 1,7 lần bán kính quay của xe lớn nhất; mặt đường vòng nghiêng vào trong (khoản 7).",
            sourceGap: "Nội dung khoản 3, 4, 7 đọc từ bản .doc trên cổng Bộ Công Thương — chờ xác nhận với bản in. Cách ghép khoản 3 thành công thức là cách ZALDELIA hiểu — chờ phòng xác nhận. Xe thiết kế trong mẫu là số ví dụ, phải nhập theo catalogue xe của mỏ.",
            formulas: new[] {
                R.F("B = 2·b + 0,4 + 2·0,6 (2 làn);   B = b + 2·0,6 (1 làn);   + 1,5 khi không có lối người đi riêng",
                    ("b", "bề rộng xe lớn nhất (m)"), ("B", "bề rộng lòng đường tối thiểu (m)")),
                R.F("h_bờ ≥ 2/3 · D_lốp;   R_cong ≥ 1,7 · R_quay xe",
                    ("D_lốp", "đường kính lốp xe lớn nhất (m)"), ("R_quay xe", "bán kính quay nhỏ nhất của xe lớn nhất (m)")) }),
        R.Law("dm.q8", $"{Q}, Điều 8 khoản 3.3, 3.4, Bảng 2-01, Bảng 2-02", "Độ dốc khống chế, thông số đường cong đường mỏ (tham khảo)",
            "Bảng 2-01 (độ dốc khống chế của hào mở vỉa): ô tô dốc lên 6,0 – 8,0 %, dốc xuống 8,0 – 12,0 %. Bảng 2-02 (thông số đoạn đường cong):",
            tableRows: new[]
            {
                new[] { "V (km/h)", "20", "25", "30" },
                new[] { "Bán kính nhỏ nhất (m)", "15", "20", "30" },
                new[] { "Dốc ngang (%)", "6", "6", "6" },
                new[] { "Đường cong chuyển tiếp nhỏ nhất (m)", "20", "25", "30" },
                new[] { "Nới rộng (m)", "3", "3,5", "4" },
                new[] { "Dốc dọc lớn nhất trong đường cong (%)", "4", "3,5", "4" },
                },
            sourceGap: "Bảng 2-01, 2-02 ghi \"tham khảo\", đọc từ bản điện tử — chờ xác nhận với bản in; dòng dốc dọc trong cong nghi lỗi in. Mẫu \"Đường trong khai trường\": siêu cao 6 % khi R nhỏ hơn bán kính không siêu cao (TCVN Bảng 11), đoạn nối = max(Bảng 14, chuyển tiếp Bảng 2-02), nới rộng = max(TCVN Bảng 12, Bảng 2-02) khi R ≤ 250 m; dốc dọc lớn nhất mặc định 8 %."),
        R.Law("dm.q9", $"{Q}, Điều 9 khoản 2.1; Điều 17 khoản 2; Điều 11 khoản 2b", "Mặt tầng, bờ an toàn bãi thải, đai bảo vệ",
            "Chiều rộng mặt tầng gồm nền đường xe tải (kể cả lề hai bên) và chiều rộng bờ an toàn ở mép tầng. Bãi thải: bờ an toàn cao ≥ ½ đường kính lốp, rộng TB ≥ đường kính lốp, dốc vào trong 3 – 5 %. Đai bảo vệ có mương thoát nước, nghiêng vào chân tầng 1 – 2 %."),
        R.Practice("dm.curve", Road, "Yếu tố đường cong tròn, cọc chủ yếu",
            "Đỉnh Đ là giao 2 cạnh tuyến; α góc chuyển hướng. Lý trình đo theo tim thật (đi theo cung).",
            new[] { R.F("T = R·tg(α/2);   K = π·R·α/180;   P = R·(sec(α/2) − 1);   D = 2T − K",
                     ("R", "bán kính cong (m)"), ("α", "góc chuyển hướng (độ)"), ("T", "tiếp tuyến (m)"),
                     ("K", "chiều dài cung (m)"), ("P", "phân cự (m)"), ("D", "độ rút ngắn (m)")),
                R.F("Lý trình TĐ = lý trình đầu cong;   P = TĐ + K/2;   TC = TĐ + K;   lý trình đỉnh = TĐ + T") },
            sourceGap: "Polyline tim vẽ sẵn cung (bulge) → ZALDELIA đổi thành đỉnh = giao 2 tiếp tuyến, R = bán kính cung. Hai tiếp tuyến chồng nhau thì tạm giảm R để dựng tuyến và báo đỏ."),
        R.Practice("dm.stake", Road, "Cọc, lý trình",
            "Cọc Km (1 000 m), cọc H (100 m — QCVN 41:2019/BGTVT định nghĩa cọc H = cọc 100 m), cọc chủ yếu TĐ / P / TC, cọc chi tiết C1, C2… cách đều, cọc địa hình ĐH tại chỗ đổi dốc tự nhiên (tuỳ chọn), cọc bổ sung BS. Cọc trùng nhau ghép tên (H3/TĐ1); cọc chi tiết sát cọc chính < 0,5 m bỏ.",
            new[] { R.F("Lý trình: Km k + m   (k = phần nghìn mét, m = phần lẻ)") },
            sourceGap: "Bước cọc chi tiết mặc định 20 m, sửa được — ZALDELIA chọn, chờ phòng xác nhận."),
        R.Practice("dm.stakeout", Road, "Cắm cong chi tiết bằng toạ độ vuông góc",
            "Từ TĐ (nửa đầu) và từ TC (nửa sau), mỗi điểm cách nhau theo cung l; trục x dọc tiếp tuyến, y vuông góc về phía bụng cong. Kèm toạ độ VN-2000 từng điểm cho máy toàn đạc.",
            new[] { R.F("φ = l / R;   x = R·sin φ;   y = R·(1 − cos φ)",
                     ("l", "chiều dài cung từ gốc (m)"), ("x, y", "toạ độ vuông góc từ gốc TĐ / TC (m)")) },
            sourceGap: "Bước cắm theo R (ZALDELIA chọn): R < 100 m → 5 m, 100 – 500 m → 10 m, > 500 m → 20 m."),
        R.Practice("dm.cross", Road, "Trắc ngang thiết kế, diện tích đào đắp",
            "Tại mỗi cọc: từ tim ra hai bên — phần xe chạy (dốc ngang / siêu cao, mở rộng), lề, [bờ an toàn phía đắp], [rãnh phía đào], taluy 1:m có bậc thềm tới khi chạm đường tự nhiên. Đường tự nhiên lấy trên bề mặt ZALDELIA (hoặc đồng mức / polyline 3D cắt qua) trong dải ± B mỗi bên.",
            new[] { R.F("F = Σ (Δz_i + Δz_i+1)/2 · (o_i+1 − o_i)",
                     ("Δz", "z tự nhiên − z thiết kế (dương = đào, âm = đắp)"), ("o", "khoảng cách tới tim (m)")),
                R.F("F_bờ = h·(a + B)/2,   B = a + 2·h·m",
                     ("h", "chiều cao bờ an toàn"), ("a", "rộng đỉnh"), ("m", "mái bờ 1:m")) },
            sourceGap: "Đào rãnh tách riêng (đã trừ khỏi đào nền). Kết cấu áo đường, bóc hữu cơ: xem mục \"Kết cấu áo đường, bóc hữu cơ\" (kế hoạch 33 R2)."),
        R.Practice("dm.spiral", Road, "Đường cong chuyển tiếp clôtôit (tuỳ chọn)",
            "Clôtôit – cung tròn – clôtôit đối xứng tại đỉnh: độ cong tăng đều từ 0 (NĐ) tới 1/R (TĐ), giữ 1/R trên cung tròn, giảm về 0 (TC → NC). Siêu cao và mở rộng thực hiện trên đoạn chuyển tiếp. TCVN 4054:2005 điều 5.2.1, 5.6.1: bắt buộc khi V ≥ 60 km/h; đường mỏ V thấp — tuỳ chọn (mặc định cong tròn).",
            new[] { R.F("A² = R·L;   τ = L/2R;   x = l − l⁵/40A⁴ + l⁹/3456A⁸;   y = l³/6A² − l⁷/336A⁶",
                     ("L", "chiều dài chuyển tiếp (m)"), ("l", "cung từ NĐ (m)")),
                R.F("p = y(L) − R(1 − cos τ);   k = x(L) − R·sin τ;   T = (R + p)·tg(α/2) + k;   K = R(α − 2τ) + 2L;   P = (R + p)·sec(α/2) − R",
                     ("p", "độ dịch cong (m)"), ("k", "hoành độ tâm cung đã dịch tính từ NĐ (m)")),
                R.F("L ≥ V³ / (23,5·R)", ("V", "tốc độ thiết kế (km/h)")) },
            sourceGap: "Công thức L = V³ / 23,5R và ký hiệu NĐ / NC chờ đối chiếu bản in TCVN 4054:2005 mục 5.6 và giáo trình Thiết kế đường ô tô. L gợi ý = max(đoạn nối tra Bảng 14 / Bảng 2-02, V³/23,5R), làm tròn 5 m."),
        R.Practice("dm.pavement", "Thông lệ: kết cấu áo đường, bóc hữu cơ theo hồ sơ thiết kế được duyệt (TCVN 4054:2005 / 22TCN 211-06 nếu áp dụng)", "Kết cấu áo đường, bóc hữu cơ",
            "Các lớp áo đường (tên, chiều dày, bề rộng / mở rộng mỗi bên, vật liệu) và chiều dày bóc lớp hữu cơ / đất phong hoá lấy theo hồ sơ thiết kế được duyệt — ZALDELIA không đặt sẵn trị số. Lớp song song mặt đường hoàn thiện; đào / đắp nền tính tới đáy kết cấu (khuôn đường) và từ mặt đất sau khi bóc.",
            new[] { R.F("F_lớp = h · (B_trái + B_phải);   F_bóc = h_b · B_chiếm đất",
                     ("h", "chiều dày lớp (m)"), ("B", "bề rộng lớp mỗi bên tim (m)"), ("h_b", "chiều dày bóc (m)")),
                R.F("F_đào = ∫ max(0, z_đất − h_b − z_khuôn) do;   F_đắp = ∫ max(0, z_khuôn − z_đất + h_b) do",
                     ("z_khuôn", "cao độ đáy kết cấu tại o")) },
            sourceGap: "Điểm chạm taluy lấy theo mặt đất trước khi bóc. Khối lượng lớp, khối lượng bóc giữa 2 cọc dùng cùng công thức với đào / đắp."),
        R.Practice("dm.volume", Road, "Khối lượng đào đắp nền đường theo cọc",
            "Khối lượng giữa 2 cọc liền kề tính từ diện tích tại 2 cọc và khoảng cách theo tim.",
            new[] { R.F("V = (F₁ + F₂)/2 · L", ("F₁, F₂", "diện tích đào (đắp) tại 2 cọc liền kề (m²)"), ("L", "khoảng cách 2 cọc theo tim (m)")) },
            sourceGap: "Mặc định trung bình cộng (thông lệ thiết kế đường); chọn được chóp cụt / tự động theo TT 34/2018/TT-BCT Điều 12.1c như khối lượng theo mặt cắt. Trong cong chưa hiệu chỉnh lệch tâm."),
    };

    /// <summary>
    /// Builds five topics, all in domain D. Each has a key, a title, a summary, step texts, the
    /// keys of the entries it draws on, and command name strings. The Clauses arrays are plain
    /// strings matched against the keys produced by Clauses. Renaming an entry key there means
    /// renaming it in every topic that lists it: for example, the mine-transport entry keyed dm.q45
    /// appears in four topics. Every call creates new RefTopic objects and arrays, so a caller may
    /// modify what it receives without affecting later calls.
    /// </summary>
    public static IEnumerable<RefTopic> Topics() => new[]
    {
        new RefTopic { Key = "dm.tuyen", Domain = D, Title = "Đường mỏ — tuyến, đường cong, cọc",
            Summary = "Tim tuyến polyline → đường cong tròn tại đỉnh, siêu cao / mở rộng tự tra, cọc + lý trình, bảng yếu tố cong, cắm cong, toạ độ cọc.",
            Steps = new[] { "Vẽ polyline tim (đỉnh = đỉnh tuyến; cung có sẵn được nhận làm đường cong). Mở \"Tuyến đường\", chọn mẫu đường, gán bán kính tại đỉnh.",
                "ZALDELIA tính T, K, P, D, lý trình TĐ / P / TC; siêu cao, đoạn nối, mở rộng tra theo TCVN Bảng 12, 14 (đường mỏ: QCVN Bảng 2-02).",
                "Phát sinh cọc Km, H, TĐ / P / TC, chi tiết; cắm cong chi tiết bằng toạ độ vuông góc + toạ độ VN-2000." },
            Clauses = new[] { "dm.scope", "dm.curve", "dm.spiral", "dm.radius", "dm.super", "dm.widen", "dm.q8", "dm.q45", "dm.stake", "dm.stakeout" },
            Commands = new[] { "ZALDELIA_DM_TUYEN", "ZALDELIA_DM_CONG", "ZALDELIA_DM_COC", "ZALDELIA_DM_BANGCONG", "ZALDELIA_DM_TOADOCOC" } },
        new RefTopic { Key = "dm.3d", Domain = D, Title = "Đường mỏ — đưa tuyến ra 3D, bề mặt ghép",
            Summary = "Trắc ngang thiết kế rải dày dọc tim → polyline 3D (tim, mép, rãnh, bờ an toàn, đỉnh / chân taluy) + bề mặt mới = bề mặt nền ghép mặt đường; khối lượng TIN chồng TIN.",
            Steps = new[] { "Chọn tuyến, chọn bề mặt nền (địa hình hoặc bề mặt kế hoạch), tên bề mặt kết quả, bước rải mặt cắt (mặc định 5 m; trong cong tự dày hơn).",
                "Mặt cắt ngang tính lại trên nền đã chọn: taluy chạm nền; các đường 3D nối điểm cùng loại qua các mặt cắt, đứt khi mặt cắt không có điểm đó.",
                "Bề mặt kết quả: trong vòng biên (đỉnh / chân taluy) lấy mặt đường, ngoài vòng biên giữ nền; nền không bị sửa.",
                "Khối lượng giữa nền và bề mặt kết quả tính trọn 3D (tới mặt đường hoàn thiện, chưa trừ áo đường / bóc hữu cơ); bảng theo cọc trung bình mặt cắt nên lệch vài %.",
                "Sửa tuyến, đường đỏ, mẫu mặt cắt hoặc nền đổi → Cập nhật tuyến vẽ lại phần 3D, bề mặt dựng lại khi dùng.",
                "Đường đi lên rồi đi xuống: đường đỏ nhiều đỉnh đổi dốc (thẻ Đường đỏ, hoặc tim 3DPOLY có cos đỉnh) — cos tim 3D theo đúng đường đỏ." },
            Clauses = new[] { "dm.cross", "dm.slope", "dm.ditch", "dm.q45", "dm.volume" },
            Commands = new[] { "ZALDELIA_DM_3D" } },
        new RefTopic { Key = "dm.tracdoc", Domain = D, Title = "Đường mỏ — trắc dọc, đường đỏ, cong đứng",
            Summary = "Trắc dọc tự nhiên dọc tim, đường đỏ (đỉnh đổi dốc + cong đứng parabol), cao độ thiết kế tại cọc, kiểm dốc dọc.",
            Steps = new[] { "Trắc dọc tự nhiên lấy trên bề mặt ZALDELIA (hoặc đồng mức / polyline 3D) dọc tim; điểm gãy đúng cạnh tam giác.",
                "Đường đỏ: bảng đỉnh (lý trình, cao độ, R cong đứng) hoặc vẽ polyline trên trắc dọc rồi \"Lấy đường đỏ từ polyline\".",
                "Tim vẽ bằng 3DPOLY qua các điểm có cos → đường đỏ tự theo cos đỉnh (lên rồi xuống được; đỉnh Z = 0 bỏ, đỉnh đổi dốc < 0,1 % gộp); tuyến đã có: thẻ Đường đỏ → \"Lấy từ cos tim 3D\".",
                "Kiểm dốc dọc lớn nhất, chiều dài dốc, đổi dốc, chiết giảm trong cong, cong đứng theo TCVN 5.7, 5.8.",
                "Mẫu bảng (ZALDELIA_DM_MAUBANG): chọn / đổi nhãn / thứ tự hàng bảng dưới trắc dọc và các dòng chữ dưới trắc ngang, cao chữ, cao hàng, màu; mẫu Mặc định ZALDELIA = bảng như trên." },
            Clauses = new[] { "dm.grade", "dm.vcurve", "dm.q8" },
            Commands = new[] { "ZALDELIA_DM_TRACDOC", "ZALDELIA_DM_MAUBANG" } },
        new RefTopic { Key = "dm.tracngang", Domain = D, Title = "Đường mỏ — trắc ngang, đào đắp, rãnh, bờ an toàn",
            Summary = "Mặt cắt ngang mẫu áp tại mọi cọc, taluy chạm đất, rãnh phía đào, bờ an toàn phía đắp; diện tích + bảng khối lượng đào đắp.",
            Steps = new[] { "Mẫu mặt cắt: phần xe chạy, dốc ngang, lề, rãnh, taluy đào / đắp + bậc thềm, bờ an toàn (cao ≥ 2/3 lốp).",
                "Tại mỗi cọc: siêu cao / mở rộng theo vị trí trên đoạn nối; taluy kéo tới khi chạm đường tự nhiên.",
                "Diện tích đào nền, đắp nền, đào rãnh, đắp bờ; khối lượng giữa các cọc (trung bình cộng mặc định)." },
            Clauses = new[] { "dm.crossslope", "dm.slope", "dm.ditch", "dm.q45", "dm.q9", "dm.cross", "dm.pavement", "dm.volume" },
            Commands = new[] { "ZALDELIA_DM_TRACNGANG", "ZALDELIA_DM_DAODAP", "ZALDELIA_DM_AODUONG" } },
        new RefTopic { Key = "dm.kiemtra", Domain = D, Title = "Đường mỏ — kiểm tra tiêu chuẩn",
            Summary = "Mỗi chỉ tiêu: vị trí, trị số thiết kế, giới hạn, văn bản + điều / bảng, Đạt / Không.",
            Steps = new[] { "Bề rộng lòng đường (QCVN 45.3), bán kính cong + quay vòng (TCVN Bảng 11, QCVN 45.7, Bảng 2-02), siêu cao, đoạn nối, mở rộng, đoạn chêm.",
                "Dốc dọc lớn nhất, chiều dài dốc, đổi dốc, chiết giảm trong cong, cong đứng, dốc nền đào cho rãnh.",
                "Taluy cao > 12 m, nền đắp cao, bờ an toàn phía đắp cao." },
            Clauses = new[] { "dm.scope", "dm.q45", "dm.q8", "dm.radius", "dm.super", "dm.widen", "dm.grade", "dm.vcurve", "dm.slope", "dm.ditch" },
            Commands = new[] { "ZALDELIA_DM_KIEMTRA", "ZALDELIA_DM_CAPNHAT" } },
    };
}
