/*
 * Supplies the built-in help content for the geology seam and reserve tools as three lazily
 * yielded sequences. Topics() gives step-by-step guide pages, Clauses() gives reference clauses
 * with formulas and symbol legends, and RefTopics() gives lookup entries that point back to those
 * clauses by key string and to the tool commands by name. Nothing is computed here: every value is
 * Vietnamese display text or an identifier. Clause keys and command names are plain strings, so a
 * renamed key or command is not caught at compile time and must be edited in every place it
 * appears.
 */
namespace DraneVik.Plugin.Features.Geology.Reserve;

using System.Collections.Generic;
using static DraneVik.Plugin.UI.G;
using DraneVik.Plugin.Core.Reference;

/// <summary>Hướng dẫn chức năng tính trữ lượng nhóm "Địa chất".</summary>
public static class ReserveGuide
{
    /// <summary>
    /// Every GuideTopic and RefTopic below takes its domain from this one constant ("Geology"), so
    /// editing it relabels all of them at once.
    /// </summary>
    private const string D = "Địa chất";

    /// <summary>Chủ đề hướng dẫn chức năng nhóm "Địa chất" — thêm vào cửa sổ Hướng dẫn.</summary>
    public static IEnumerable<Plugin.UI.GuideTopic> Topics()
    {
        // Guide page for seam thickness and ash at boreholes. The steps follow the tool's order:
        // import samples, read the data check, read the per-intersection table, save or export,
        // then plot points. Steps with a command name carry the button caption as the third
        // argument; steps without one pass null and the caption "Làm ngay". Worked thickness:
        // total 3.05 m with 0.20 m of partings gives a reserve thickness of 2.85 m, measured along
        // the hole. The closing warning states that the seam-splitting and thin-layer rules are
        // not applied yet.
        yield return new Plugin.UI.GuideTopic(D, "Chiều dày, độ tro vỉa tại lỗ khoan",
            "Nhập kết quả phân tích mẫu than, xem chiều dày tính trữ lượng và độ tro bình quân từng vỉa, xuất Excel có căn cứ.",
            [
                P("Cần có dự án lỗ khoan (.thgdc) của bản vẽ (ZALDELIA_DC_LOKHOAN). Mẫu phân tích lưu trong tệp dự án — bình đồ và mặt cắt dùng chung."),
                Step("Tab ZALDELIA Địa chất → mục \"Vỉa & trữ lượng\" → bấm \"Chiều dày / độ tro\".", "ZALDELIA_DC_CHIEUDAY", "Chiều dày / độ tro"),
                Step("Thẻ \"Mẫu phân tích\" → \"Tạo Excel mẫu…\" lấy tệp mẫu ZALDELIA, điền mỗi dòng một mẫu: lỗ khoan · vỉa (để trống thì ZALDELIA gán theo chiều sâu) · số hiệu mẫu · sâu từ · sâu đến (theo thân lỗ khoan, m) · Ak (%) · thể trọng d · ghi chú. Rồi \"Nhập Excel / txt…\". Gõ / sửa thẳng trong bảng cũng được.", null, "Làm ngay"),
                Step("Đọc KIỂM TRA SỐ LIỆU: lỗ khoan không có trong dự án, sâu đến ≤ sâu từ, Ak ngoài 0–100, mẫu ngoài vỉa, mẫu ghi vỉa khác với chiều sâu, mẫu vượt ra ngoài vỉa, mẫu chồng nhau — sửa rồi bấm \"Tính lại\".", null, "Làm ngay"),
                Step("Thẻ \"Chiều dày – độ tro vỉa\": mỗi dòng một lần lỗ khoan gặp vỉa — sâu / cao độ vách, trụ, dày chung, lớp kẹp, DÀY TÍNH TL (= dày chung − lớp kẹp, theo thân lỗ khoan), Ak TÍNH (bình quân gia quyền theo chiều dày mẫu), góc dốc đo. Có số tin cậy hơn (báo cáo thăm dò…) thì gõ vào ô NHẬP TAY — bình đồ dùng số nhập tay; xóa ô để dùng lại số tính.", null, "Làm ngay"),
                Step("\"Lưu\" ghi vào tệp dự án. \"Xuất Excel…\" (lọc theo vỉa nếu chọn): bảng + sheet mẫu + kiểm tra số liệu + dòng căn cứ (công thức, ký hiệu).", null, "Làm ngay"),
                Step("\"Vẽ điểm lên bình đồ…\": tại chỗ lỗ khoan gặp vỉa (giữa vỉa, theo quỹ đạo lỗ cong) ghi \"chiều dày / độ tro\"; vẽ lại thay đúng điểm cũ.", "ZALDELIA_DC_DIEMCD", "Điểm chiều dày"),
            Warn("Chưa áp quy định tách vỉa theo lớp kẹp dày, bỏ lớp than mỏng, chỉ tiêu tính trữ lượng — chờ văn bản căn cứ của phòng (làm cùng phần Tính trữ lượng)."),
            ]);

        // Guide page for isoline maps of roof, floor, thickness and ash for one seam. The default
        // contour intervals are 10 m, 1 m and 5 %, with an index line every fifth contour, so
        // index lines fall every 50 m at the 10 m interval. Without a chosen closed boundary, the
        // text says the convex hull of the boreholes limits drawing. Triangles that cross a fault
        // are dropped rather than interpolated. Redrawing the same seam and quantity replaces the
        // previous set.
        yield return new Plugin.UI.GuideTopic(D, "Bình đồ đẳng vách, đẳng trụ, đồng chiều dày, đồng độ tro",
            "Đường đẳng trị của một vỉa nội suy từ các lỗ khoan, nhãn mức chẵn, góc dốc đo tại lỗ khoan.",
            [
                Step("Tab ZALDELIA Địa chất → mục \"Vỉa & trữ lượng\" → bấm \"Bình đồ đẳng trị\".", "ZALDELIA_DC_DANGTRI", "Bình đồ đẳng trị"),
                Step("Chọn vỉa và đại lượng. Khoảng đều mặc định: đẳng vách / đẳng trụ 10 m (như bản đồ V6), đồng chiều dày 1 m, đồng độ tro 5 %. Đường cái mỗi 5 đường; bỏ tick \"Ghi nhãn cả đường con\" nếu chỉ ghi trên đường cái.", null, "Làm ngay"),
                Step("Tuỳ chọn: chọn polyline kín làm ranh giới (ngoài ranh không vẽ; không chọn thì lấy bao lồi các lỗ khoan), đứt gãy của dự án (ZALDELIA_DC_DUTGAY) dùng sẵn, tick \"Chọn thêm đường đứt gãy\" để chọn thêm đường trên bản vẽ — ZALDELIA không nội suy qua đứt gãy (tam giác cắt qua đứt gãy bị bỏ).", null, "Làm ngay"),
                P("Mỗi lỗ khoan một điểm: đẳng vách tại điểm gặp vách, đẳng trụ tại điểm gặp trụ (lỗ cong lấy theo quỹ đạo thật), chiều dày / độ tro tại giữa vỉa. Nội suy tuyến tính trên lưới tam giác Delaunay qua các điểm; đường làm trơn bằng SPLINE (tắt được). Đẳng vách / trụ: ghi góc dốc đo trên lõi khoan tại lỗ khoan."),
                P("Layer: DC-DANG_VACH, DC-DANG_TRU, DC-DONG_CHIEU_DAY, DC-DONG_DO_TRO (đường), DC-DANG_TRI_CHU (nhãn, giá trị, góc dốc, tiêu đề). Vẽ lại cùng vỉa + đại lượng thì thay đúng bộ cũ."),
            Warn("Đường đẳng trị là nội suy giữa các lỗ khoan — người làm địa chất kiểm và chỉnh tay (vát vỉa, đứt gãy, số liệu lò) như nối vỉa trên mặt cắt."),
            ]);

        // Guide page for seam structure columns. It covers building the layer list from the
        // project or by hand, quick entry by paste or by structure formula, and the summary table.
        // It also covers drawing scaled columns at 1:50, 1:100 or 1:200. Layer data is said to
        // persist in the drawing, and the warning notes that thicknesses run along the working and
        // are not corrected for dip.
        yield return new Plugin.UI.GuideTopic(D, "Cấu tạo vỉa than (cột cấu tạo, công thức cấu tạo)",
            "Lớp than + lớp kẹp của một vỉa tại lỗ khoan, giếng, hào, gương lò → công thức cấu tạo, chiều dày, hệ số chứa than, độ tro; cột cấu tạo vỉa theo tỷ lệ, nhiều công trình cạnh nhau; bảng tổng hợp, Excel có căn cứ.",
            [
                Step("Tab ZALDELIA Địa chất → mục \"Vỉa & trữ lượng\" → bấm \"Cấu tạo vỉa\".", "ZALDELIA_DC_CAUTAOVIA", "Cấu tạo vỉa"),
                Step("Chọn / gõ tên VỈA. Bản vẽ có dự án lỗ khoan (.thgdc): bấm \"Lấy từ dự án .thgdc\" — ZALDELIA lấy mọi lỗ khoan, giếng, hào gặp vỉa (lần gặp nông nhất), các lớp từ vách đến trụ (kể cả lớp kẹp), cao độ vách / trụ, Ak từng lớp từ mẫu phân tích và Ak vỉa / dày nhập tay của \"Chiều dày / độ tro\".", null, "Làm ngay"),
                Step("Thêm công trình bằng tay (gương lò, công trình khác): \"Thêm\", gõ tên, loại, ký hiệu nguồn (vd (K)), cao độ vách. Bảng bên phải là các lớp: \"+ Than\", \"+ Kẹp\" (mã kẹp mặc định chọn ở trên), sửa mã đá / dày / Ak. Thứ tự lớp trong bảng chọn ở \"Thứ tự lớp\" (mặc định từ trụ lên vách).", null, "Làm ngay"),
                Step("Nhập nhanh: dán bảng Excel (Ctrl+V vào bảng lớp hoặc nút \"Dán bảng\") cột Mã (hoặc tên đá, \"than\", \"kẹp\") · Dày · Ak · ghi chú; hoặc gõ công thức như 0,85(0,12)1,40(0,08)0,60 vào ô dưới bảng rồi bấm \"Đọc công thức\" (số trong ngoặc là lớp kẹp).", null, "Làm ngay"),
                Step("Xem bảng TỔNG HỢP: dày chung m_c, than m_t, kẹp m_k / số lớp kẹp, dày tính trữ lượng (= m_c − m_k, như \"Chiều dày / độ tro\"), hệ số chứa than K = m_t / m_c, Ak bình quân gia quyền, công thức cấu tạo; dòng bình quân cả vỉa. \"Xuất Excel…\" có sheet các lớp và dòng căn cứ / công thức.", null, "Làm ngay"),
                Step("Chọn tỷ lệ cột (1:50 / 1:100 / 1:200), đường chuẩn (trụ thẳng hàng, vách thẳng hàng hoặc cao độ thật), cao chữ, nối lớp kẹp, bảng tổng hợp → \"Vẽ cột cấu tạo…\" → bấm góc trên trái (Enter = chỗ cũ). Vẽ lại cùng vỉa thì thay đúng bộ cũ; số liệu lưu trong bản vẽ, mở lại hộp thoại vẫn còn.", null, "Làm ngay"),
                P("Trên cột: tên công trình, cao độ vách (trên) / trụ (dưới); than tô theo bảng mã, lớp kẹp tô theo mẫu đá; bên phải chiều dày lớp than + Ak, bên trái chiều dày lớp kẹp; dưới cột công thức cấu tạo và chỉ tiêu. Đường nối vách / trụ giữa hai cột liền nhau; lớp kẹp nối khi hai cột cùng số lớp kẹp. Layer: DC-CTV_KHUNG, DC-CTV_NHAM_THACH, DC-CTV_CHU, DC-CTV_NOI."),
            Warn("Chiều dày theo thân công trình (hào: theo trục hào) — chưa quy về chiều dày thật theo góc dốc; chưa áp quy định tách vỉa / bỏ lớp mỏng (chờ văn bản căn cứ)."),
            ]);

        // Guide page for block reserve estimation. Blocks are closed polylines on layer
        // DC-KHOI_TRU_LUONG or are picked by the user. Thickness m is the mean of borehole
        // thicknesses inside the block, or within D m of it when D is entered. Manual entries in
        // the NHẬP columns override computed m, α, d and Ak. The Excel export keeps live formulas,
        // including S/COS(RADIANS(α)) and SUMIFS totals by seam and category.
        yield return new Plugin.UI.GuideTopic(D, "Tính trữ lượng theo khối địa chất",
            "Khối = polyline kín trên bình đồ; S thật = S bằng / cos α, V = S thật · m, Q = V · d; tổng theo vỉa / cấp; nhãn, bảng, Excel có công thức.",
            [
                P("Cần: dự án lỗ khoan (.thgdc) có chiều dày tính trữ lượng tại lỗ khoan (ZALDELIA_DC_CHIEUDAY), nên có bề mặt vách / trụ vỉa (ZALDELIA_DC_BEMATVIA) để lấy góc dốc."),
                Step("Vẽ ranh giới từng khối trữ lượng bằng polyline KÍN trên layer DC-KHOI_TRU_LUONG (ZALDELIA tự nhận); khối vẽ ở layer khác thì chọn bằng nút \"Chọn thêm khối trên bản vẽ…\".", null, "Làm ngay"),
                Step("Tab ZALDELIA Địa chất → mục \"Vỉa & trữ lượng\" → bấm \"Tính trữ lượng\".", "ZALDELIA_DC_TRULUONG", "Tính trữ lượng"),
                Step("Bảng KHỐI: đặt tên, chọn VỈA và CẤP (danh sách theo TT 60/2017/TT-BTNMT — 111, 121, 122, 211…; sửa danh sách ở ô bên phải rồi \"Áp dụng danh sách cấp\"). ZALDELIA tính: S bằng (diện tích polyline), α (nguồn góc dốc đã chọn), m = bình quân chiều dày tại các lỗ khoan trong khối (và sát khối ≤ D m nếu nhập D), d, V, Q.", null, "Làm ngay"),
                Step("Có số đã duyệt (báo cáo thăm dò): gõ vào ô m NHẬP / α NHẬP / d NHẬP / Ak NHẬP — thay số tự tính; xóa ô để dùng lại số tính. Cột KIỂM TRA ghi khối thiếu số liệu và nguồn số.", null, "Làm ngay"),
                Step("Thiết lập: nguồn góc dốc (bề mặt trụ / vách vỉa, góc dốc đo trên lõi khoan, hoặc chỉ nhập tay), quy chiều dày theo lỗ về chiều dày thật (m_lỗ · cos α, mặc định bật), thể trọng mặc định (trống = tỷ trọng mã than trong bảng mã).", null, "Làm ngay"),
                Step("\"Xuất Excel…\": sheet Trữ lượng có CÔNG THỨC (S thật = S/COS(RADIANS(α)), V = S thật·m, Q = V·d), tổng theo vỉa / cấp bằng SUMIFS, sheet Lỗ khoan dùng, sheet Căn cứ. \"Ghi nhãn + chèn bảng…\": nhãn \"Tên-cấp / Q = … t\" giữa khối (layer DC-KHOI_TRU_LUONG_CHU), rồi bấm điểm đặt bảng (Enter = không chèn).", null, "Làm ngay"),
            Warn("Căn cứ ghi trên bảng / Excel: phương pháp khối địa chất; cấp trữ lượng theo TT 60/2017/TT-BTNMT; chỉ tiêu theo báo cáo thăm dò được duyệt. Số mặc định là đề xuất ZALDELIA — người làm kiểm và nhập theo báo cáo / thiết kế được duyệt."),
            ]);

        // Guide page for level plans. The seam roof or floor surface is cut at each level from
        // start to end in fixed steps; for example, −200 to 0 in steps of 10 gives 21 levels. If
        // no seam surface has been built, a temporary TIN from the boreholes is used. The warning
        // marks the resulting lines as a draft to be checked by hand.
        yield return new Plugin.UI.GuideTopic(D, "Bình đồ mức cao (đường vỉa trên các mức)",
            "Giao bề mặt vách / trụ vỉa với các mức từ – đến – bước → đường vỉa trên từng mức, nhãn, bảng chiều dài, Excel.",
            [
                Step("Nên dựng bề mặt vách / trụ vỉa trước (ZALDELIA_DC_BEMATVIA — có thể kèm điểm trên mặt cắt, ngắt đứt gãy). Chưa có thì ZALDELIA dựng tạm TIN từ lỗ khoan.", "ZALDELIA_DC_BEMATVIA", "Bề mặt vách / trụ"),
                Step("Mục \"Vỉa & trữ lượng\" → \"Bình đồ mức cao\": chọn vỉa, vách / trụ / cả hai, mức từ – đến – bước (vd −200 → 0 bước 10), cao chữ.", "ZALDELIA_DC_BINHDOMUC", "Bình đồ mức cao"),
                P("Mỗi đường là polyline mang cao độ đúng mức (layer DC-BINH_DO_MUC: vách xanh, trụ đỏ), nhãn \"V11 trụ −100\" giữa đường; vẽ lại cùng vỉa thì thay bộ cũ. Bảng / Excel: chiều dài đường vách, đường trụ và số đoạn trên từng mức."),
            Warn("Bề mặt vỉa là nội suy tuyến tính giữa các lỗ khoan — đường trên mức chỉ là bản nháp, kiểm và chỉnh tay (đứt gãy, vát vỉa, số liệu lò)."),
            ]);

        // Guide page for extra quality indices beyond ash. The default list is written as
        // code:name:unit pairs separated by semicolons. Each index is averaged over the seam by
        // thickness weighting, in the same way as Ak. Samples that lack an index leave that cell
        // empty.
        yield return new Plugin.UI.GuideTopic(D, "Chỉ tiêu chất lượng W, V, Q, S…",
            "Ngoài độ tro Ak: độ ẩm, chất bốc, nhiệt lượng, lưu huỳnh (danh sách sửa được) — bình quân gia quyền theo chiều dày như Ak.",
            [
                Step("\"Chiều dày / độ tro\" → thẻ \"Mẫu phân tích\" → ô \"Chỉ tiêu khác\": danh sách dạng mã:tên:đơn vị (mặc định W:Độ ẩm:%; V:Chất bốc:%; Q:Nhiệt lượng:kcal/kg; S:Lưu huỳnh:%) → \"Áp dụng chỉ tiêu\" (lưu trong dự án).", "ZALDELIA_DC_CHIEUDAY", "Chiều dày / độ tro"),
                Step("Bảng mẫu có thêm cột từng chỉ tiêu (gõ / dán / nhập Excel — cột nhận theo tên); \"Tạo Excel mẫu…\" có sẵn các cột đó. Mẫu không đo chỉ tiêu nào thì để trống ô.", null, "Làm ngay"),
                P("Kết quả: thẻ Chiều dày – độ tro vỉa có cột từng chỉ tiêu tại lỗ khoan = Σ x_i·m_i / Σ m_i (phần mẫu trong vỉa); cấu tạo vỉa (ZALDELIA_DC_CAUTAOVIA, lấy từ dự án) có cột \"Chỉ tiêu khác\" từng công trình + bình quân vỉa; Excel ghi đủ công thức. Tính trữ lượng ghi chỉ tiêu bình quân khối trong Excel."),
            ]);
    }

    /// <summary>Điều luật mã Địa chất — thêm vào cửa sổ Tra điều luật.</summary>
    public static IEnumerable<RefClause> Clauses()
    {
        // Reference clause keyed "dc.quality", which RefTopics links to by that key. Each formula
        // entry holds the formula text and (symbol, meaning) pairs. Worked example: roof at 120.40
        // m and floor at 123.45 m along the hole give m_c = 3.05. Partings of 0.20 then give m =
        // 2.85. For ash, samples of 10 % over 1 m and 20 % over 3 m average to (10·1 + 20·3) / 4 =
        // 17.5 %.
        yield return R.Practice("dc.quality", "Cách tính anh chốt 22/10/2026 (kế hoạch 27)", "Chiều dày, độ tro vỉa tại lỗ khoan",
            "Các lớp liền nhau cùng tên vỉa là một lần gặp vỉa. Mẫu phân tích gán vào vỉa theo cột Vỉa hoặc theo chiều sâu; phần mẫu nằm ngoài vỉa không tính.",
            [R.F("m_c = H_trụ − H_vách", "",
                    ("H_vách, H_trụ", "chiều sâu gặp vách, trụ vỉa theo thân lỗ khoan (m)")),
                R.F("m = m_c − m_k = Σ m_than", "",
                    ("m", "chiều dày tính trữ lượng theo thân lỗ khoan (m)"),
                    ("m_k", "tổng chiều dày lớp kẹp (lớp không phải than trong vỉa)")),
                R.F("Ak_tb = Σ (Ak_i · m_i) / Σ m_i", "",
                    ("Ak_i", "độ tro khô của mẫu i (%)"), ("m_i", "chiều dày phần mẫu i nằm trong vỉa (m)"))],
            notes: "Chưa quy về chiều dày thật theo góc dốc; chưa áp quy định tách vỉa / lớp than mỏng / chỉ tiêu trữ lượng (chờ văn bản căn cứ). Số nhập tay thay số tính.");

        // Clause "dc.isomap" gives the edge interpolation used for contours. With v_A = 100, v_B =
        // 120 and level L = 110, t = (110 − 100) / (120 − 100) = 0.5, so the contour crosses the
        // edge at its midpoint. A level lies on an edge only when t falls between 0 and 1.
        yield return R.Practice("dc.isomap", "Thông lệ nội suy bình đồ đẳng trị (kế hoạch 27, anh chốt 22/10/2026)", "Bình đồ đẳng vách / trụ, đồng chiều dày, đồng độ tro",
            "Điểm lỗ khoan dựng lưới tam giác Delaunay; trong mỗi tam giác giá trị biến đổi tuyến tính; đường đẳng trị mức L cắt các cạnh tam giác; tam giác có cạnh cắt qua đường đứt gãy bị bỏ (không nội suy qua đứt gãy).",
            [R.F("P = A + t · (B − A),   t = (L − v_A) / (v_B − v_A)", "",
                ("A, B", "hai đỉnh cạnh tam giác"), ("v_A, v_B", "giá trị tại hai đỉnh"), ("L", "mức đường đẳng trị (bội số khoảng đều)"))],
            notes: "Khoảng đều mặc định: vách / trụ 10 m, chiều dày 1 m, độ tro 5 %. Góc dốc ghi tại lỗ khoan là số đo trên lõi khoan gần giữa vỉa nhất.");

        // Clause "dc.structure". Its sample formula adds up as follows: coal 0.85 + 1.40 + 0.60 =
        // 2.85 m (m_t), partings 0.12 + 0.08 = 0.20 m (m_k), total 3.05 m (m_c). The coal-bearing
        // coefficient is K = 2.85 / 3.05 ≈ 0.934. Decimal commas follow the display text.
        yield return R.Practice("dc.structure", "Thông lệ thể hiện cấu tạo vỉa than (kế hoạch 32)", "Cấu tạo vỉa than tại công trình",
            "Cấu tạo vỉa ghi chiều dày các lớp theo thứ tự (than ghi số, lớp kẹp ghi trong ngoặc) và chiều dày chung; chiều dày tính trữ lượng, số lớp kẹp theo cùng quy tắc \"Chiều dày / độ tro\" (kế hoạch 27).",
            [R.F("0,85(0,12)1,40(0,08)0,60 = 3,05 m", "",
                ("số ngoài ngoặc", "chiều dày lớp than (m)"), ("số trong ngoặc", "chiều dày lớp kẹp (m)"), ("sau dấu =", "chiều dày chung m_c")),
                R.F("K = m_t / m_c", "", ("m_t", "tổng chiều dày lớp than (m)"), ("m_c", "chiều dày chung từ vách đến trụ (m)")),
                R.F("Ak = Σ (Ak_i · m_i) / Σ m_i", "", ("Ak_i", "độ tro khô của lớp i (%)"), ("m_i", "chiều dày lớp i có Ak (m)"))],
            notes: "Bình quân vỉa: chiều dày trung bình cộng, K = Σ m_t / Σ m_c, Ak gia quyền theo chiều dày tính trữ lượng. Chưa quy về chiều dày thật theo góc dốc.");

        // Clause "dc.reserve". Worked through: S_bằng = 10 000 m² and α = 30° give S_thật = 10 000
        // / 0.866 ≈ 11 547 m². With m = 2 m, V ≈ 23 094 m³, and with d = 1.5 t/m³, Q ≈ 34 641 t.
        // The dip formula works the same way: flat areas summing to 866 m² over sloped areas of
        // 1000 m² give arccos(0.866) = 30°.
        yield return R.Practice("dc.reserve", "Phương pháp khối địa chất; cấp trữ lượng theo TT 60/2017/TT-BTNMT; chỉ tiêu theo báo cáo thăm dò được duyệt (kế hoạch 33)", "Tính trữ lượng theo khối địa chất",
            "Khối là phần vỉa giới hạn bởi ranh giới vẽ trên bình đồ; trữ lượng khối = diện tích thật × chiều dày thật bình quân × thể trọng.",
            [R.F("S_thật = S_bằng / cos α", "", ("S_bằng", "diện tích hình chiếu bằng của khối (m²)"), ("α", "góc dốc vỉa trong khối (°)")),
                R.F("V = S_thật · m", "", ("m", "chiều dày thật tính trữ lượng bình quân của khối (m) — TB cộng các lỗ khoan trong / sát khối, m_lỗ · cos α")),
                R.F("Q = V · d", "", ("d", "thể trọng than (t/m³)"), ("Q", "trữ lượng (tấn)")),
                R.F("α = arccos(Σ S_bằng / Σ S_nghiêng)", "", ("Σ", "các tam giác bề mặt vách / trụ vỉa (TIN) có trọng tâm trong khối"))],
            notes: "Số nhập tay thay số tự tính. Cấp trữ lượng chọn trong danh sách sửa được (111, 121, 122, 211, 221, 222, 331, 332, 333, 334a, 334b).");

        // Clause "dc.levelplan" uses the same edge interpolation as "dc.isomap", with elevation z
        // as the value. Edge ends at z_A = −95 and z_B = −105 with level −100 give t = 0.5.
        yield return R.Practice("dc.levelplan", "Thông lệ bình đồ mức cao (kế hoạch 33)", "Bình đồ mức cao vỉa",
            "Đường vỉa trên mức là giao tuyến của bề mặt vách / trụ vỉa với mặt phẳng nằm ngang z = mức; bề mặt nội suy tuyến tính trên lưới tam giác qua các lỗ khoan.",
            [R.F("P = A + t · (B − A),   t = (L − z_A) / (z_B − z_A)", "",
                ("A, B", "hai đỉnh cạnh tam giác"), ("L", "mức cao (m)"))],
            notes: "");
    }

    /// <summary>Chủ đề tra cứu điều luật mã Địa chất — thêm vào cửa sổ Tra điều luật.</summary>
    public static IEnumerable<RefTopic> RefTopics()
    {
        // Lookup entry for thickness and ash. Its Clauses array holds clause keys; "dc.quality"
        // matches the clause yielded above. Its Commands array lists both the table tool and the
        // point-plotting tool named in the matching guide page.
        yield return new RefTopic
        {
            Key = "dc.chieuday", Domain = D, Title = "Chiều dày, độ tro vỉa tại lỗ khoan",
            Summary = "Chiều dày tính trữ lượng theo thân lỗ khoan và độ tro bình quân gia quyền theo chiều dày mẫu.",
            Steps =
            [
                "Lần gặp vỉa: các lớp liền nhau cùng tên vỉa (tên chuẩn của dự án), kể cả lớp kẹp.",
                "Chiều dày tính trữ lượng = chiều dày chung − lớp kẹp (theo thân lỗ khoan).",
                "Độ tro vỉa = Σ Ak_i · m_i / Σ m_i của các mẫu nằm trong vỉa; số nhập tay (nếu có) thay số tính.",
            ],
            Clauses = ["dc.quality", "dc.seamhit"],
            Commands = ["ZALDELIA_DC_CHIEUDAY", "ZALDELIA_DC_DIEMCD"],
        };
        // Lookup entry for isoline maps. The three steps restate the pipeline in order: one point
        // per borehole, then Delaunay triangles with fault-crossing ones removed, then contours at
        // multiples of the interval, smoothed and labelled.
        yield return new RefTopic
        {
            Key = "dc.dangtri", Domain = D, Title = "Bình đồ đẳng trị vỉa",
            Summary = "Đẳng vách, đẳng trụ, đồng chiều dày, đồng độ tro nội suy tuyến tính trên lưới tam giác qua các lỗ khoan.",
            Steps =
            [
                "Mỗi lỗ khoan một điểm (vách / trụ theo quỹ đạo thật, chiều dày / độ tro tại giữa vỉa).",
                "Lưới tam giác Delaunay; bỏ tam giác cắt qua đứt gãy; ngoài ranh giới / bao lồi không vẽ.",
                "Đường mức chẵn theo khoảng đều, làm trơn SPLINE; nhãn mức, giá trị và góc dốc đo tại lỗ khoan.",
            ],
            Clauses = ["dc.isomap", "dc.trajectory"],
            Commands = ["ZALDELIA_DC_DANGTRI"],
        };
        // Lookup entry for seam structure. The steps define m_k = m_c − m_t, so the reserve
        // thickness m_c − m_k equals m_t. In the 3.05 m example this gives 2.85 m, the same rule
        // as in the thickness and ash tool.
        yield return new RefTopic
        {
            Key = "dc.cautaovia", Domain = D, Title = "Cấu tạo vỉa than",
            Summary = "Công thức cấu tạo than(kẹp)than…, chiều dày chung / than / kẹp, hệ số chứa than, độ tro bình quân gia quyền tại từng công trình và bình quân vỉa.",
            Steps =
            [
                "Lớp của vỉa tại công trình từ vách đến trụ (lỗ khoan, giếng, hào lấy từ dự án; gương lò nhập tay).",
                "m_c = Σ mọi lớp, m_t = Σ lớp than, m_k = m_c − m_t; dày tính trữ lượng = m_c − m_k (như chiều dày – độ tro).",
                "K = m_t / m_c; Ak = Σ Ak·m / Σ m các lớp có Ak (hoặc Ak vỉa từ mẫu phân tích / nhập tay).",
            ],
            Clauses = ["dc.structure", "dc.quality"],
            Commands = ["ZALDELIA_DC_CAUTAOVIA"],
        };
        // Lookup entry for block reserves. Thickness is the borehole mean multiplied by cos α. For
        // example, holes of 2.0 m and 2.4 m average 2.2 m, and at α = 30° this becomes 2.2 · 0.866
        // ≈ 1.905 m true thickness before V and Q are formed.
        yield return new RefTopic
        {
            Key = "dc.truluong", Domain = D, Title = "Tính trữ lượng theo khối địa chất",
            Summary = "S thật = S bằng / cos α; V = S thật · m; Q = V · d — từng khối, tổng theo vỉa / cấp (TT 60/2017/TT-BTNMT).",
            Steps =
            [
                "Khối = polyline kín trên bình đồ (layer DC-KHOI_TRU_LUONG hoặc chọn); gán tên, vỉa, cấp.",
                "m = TB cộng chiều dày tính trữ lượng tại lỗ khoan trong / sát khối × cos α (chiều dày thật); α từ bề mặt vách / trụ vỉa hoặc lõi khoan; d theo báo cáo / bảng mã.",
                "Số nhập tay thay số tính; bảng + Excel có công thức và căn cứ.",
            ],
            Clauses = ["dc.reserve", "dc.quality"],
            Commands = ["ZALDELIA_DC_TRULUONG"],
        };
        // Lookup entry for level plans. It also links "dc.isomap", because both clauses rely on
        // the same linear edge interpolation over a triangle mesh.
        yield return new RefTopic
        {
            Key = "dc.binhdomuc", Domain = D, Title = "Bình đồ mức cao",
            Summary = "Đường vách / trụ vỉa trên các mức = giao bề mặt vỉa (TIN) với mặt phẳng mức.",
            Steps =
            [
                "Bề mặt vách / trụ vỉa (ZALDELIA_DC_BEMATVIA hoặc TIN tạm từ lỗ khoan).",
                "Cắt bề mặt ở từng mức từ – đến – bước; polyline mang cao độ mức, nhãn, bảng chiều dài.",
            ],
            Clauses = ["dc.levelplan", "dc.isomap"],
            Commands = ["ZALDELIA_DC_BINHDOMUC"],
        };
    }
}
