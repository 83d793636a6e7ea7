/*
 * Supplies the blasting help as a lazily yielded sequence of five topics under the one category in
 * D, in working order: hole list, design-versus-drilled check, delays, charge, then diagram. Each
 * topic gives a title, a one-line summary and an ordered array of entries. Several steps also
 * carry a command name and a label, which ties the text to the registered commands.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Blasting;

/// <summary>Chủ đề trợ giúp NỔ MÌN — từng nhánh lệnh thực tế, lệnh mở thẳng dialog tương ứng.
/// Nền bãi nổ trong bản vẽ; số liệu (q, bua, ngưỡng ms, chỉ tiêu theo loại đá) nhập theo hộ chiếu
/// nổ mìn được duyệt — giá trị sẵn là đề xuất của ZALDELIA.</summary>
public static class BlastingGuide
{
    /// <summary>
    /// Category string passed as the first argument of every topic, so editing it regroups all five
    /// at once.
    /// </summary>
    const string D = "Lộ thiên";

    /// <summary>
    /// Iterator method: each enumeration builds a new set of topic objects, and they arrive in the
    /// order of the yield statements below.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics()
    {
        // Command strings passed to steps must match the CommandMethod names exactly; for example,
        // ZALDELIA_NM_LOKHOAN is the name on BlastingCommands.Holes. The tip says table X is
        // northing and Y is easting, the reverse of the drawing axes: a hole at drawing x = 500, y
        // = 1200 reads X = 1200, Y = 500.
        yield return new GuideTopic(D, "Nổ mìn: lập bãi nổ — danh sách lỗ khoan",
            "Lấy lưới lỗ / điểm / Excel, thông số từng lỗ (d, H, W, a, b, f, cột nước), sửa nhiều lỗ một lúc, vẽ nhãn lỗ.",
            new[]
            {
                G.P("Bãi nổ lưu ngay trong bản vẽ theo tên (mở bản vẽ ở máy khác vẫn còn). Các lệnh Thiết kế – thực hiện, Kíp vi sai, Thuốc nổ, Sơ đồ đều dùng chung bãi nổ này. Mọi chỉ tiêu (q, bua tối thiểu, sai lệch chiều sâu, ngưỡng ms…) nhập theo hộ chiếu nổ mìn được duyệt — số có sẵn chỉ là đề xuất ZALDELIA để chạy được."),
                G.Step("(Nếu có) thiết kế lưới lỗ: tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → \"Lưới lỗ khoan\" (biên bãi, mép tầng, W, a, b, cos đáy tầng).", "ZALDELIA_TD_KHOANNO", "Lưới lỗ khoan"),
                G.Step("Tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → \"Danh sách lỗ\". Lần đầu tạo bãi nổ mới; có nhiều bãi thì gõ tên bãi cần mở (Moi = tạo mới).", "ZALDELIA_NM_LOKHOAN", "Danh sách lỗ"),
                G.Step("Lấy lỗ: chọn bãi nổ thiết kế rồi \"Lấy lưới lỗ\" (toạ độ, cos miệng, chiều sâu thiết kế, hàng, a, b, W, hướng mặt tự do); hoặc \"Lấy điểm trên bản vẽ…\" (POINT / CIRCLE / block, chọn kèm chữ tên lỗ); hoặc \"Dán từ Excel\" (Ctrl+C vùng bảng trong Excel trước)."),
                G.Step("Bảng dán có dòng tiêu đề thì nhận cột theo tên: Tên lỗ, X (Bắc), Y (Đông), Cao miệng, d, Sâu TK, Sâu TT, H, W, a, b, f, Nước, Kíp, Ghi chú; không có tiêu đề thì theo thứ tự cột của bảng. Lỗ trùng tên chỉ cập nhật các cột có trong bảng dán (vd chỉ Tên + Sâu TT để nhập chiều sâu thực)."),
                G.Step("Trị số chung d, H, W, a, b, f dùng cho lỗ để trống ô. Sửa nhiều lỗ: chọn các dòng (Ctrl / Shift), chọn cột, gõ giá trị, bấm \"Gán\" — vd gán cột nước cho các lỗ có nước."),
                G.Step("Hàng 1 là hàng sát mặt tự do (lỗ hàng ngoài, tính thuốc theo W). Lưới lỗ khoan đã có hàng; lỗ lấy từ điểm / Excel thì bấm \"Bấm hướng mặt tự do…\" rồi bấm một điểm phía mép tầng."),
                G.Step("\"Vẽ nhãn lỗ\": vòng tròn lỗ (tô xanh lơ = có nước bơm được, xanh lam = cần thuốc chịu nước), tên, chiều sâu TK/TT, cột nước — layer TK-NO_MIN_LO, TK-NO_MIN_NHAN; vẽ lại thay nhãn cũ."),
                G.Tip("X = Bắc, Y = Đông như bảng Lưới lỗ khoan (trên bản vẽ X Bắc là trục Y). Lỗ có ô \"Ngoài TK\" là lỗ khoan thêm ngoài thiết kế (lỗ thừa)."),
            });

        // Verdict rule from the text, traced: with a tolerance of ±0.3 m and a design depth of
        // 12.0 m, a drilled depth of 11.6 m differs by −0.4 m, which is beyond tolerance, so the
        // hole is Thiếu sâu; a drilled depth of 11.8 m is within tolerance, so it is Đạt. Water
        // rule: with a 1.5 m pump limit, a 1.0 m column is pumped dry, while a 2.0 m column calls
        // for water-resistant explosive.
        yield return new GuideTopic(D, "Nổ mìn: bảng thiết kế – thực hiện và lỗ có nước",
            "Chênh chiều sâu từng lỗ, lỗ thiếu / thừa, tổng mét khoan, lỗ có nước cần bơm / dùng thuốc chịu nước.",
            new[]
            {
                G.Step("Nhập chiều sâu thực đo sau khi khoan: ở bảng lỗ (cột Sâu TT), hoặc dán bảng Tên lỗ + Sâu TT (+ Nước) trong hộp thoại này.", "ZALDELIA_NM_LOKHOAN", "Danh sách lỗ"),
                G.Step("Tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → panel Bãi nổ → \"Thiết kế – thực hiện\". Nhập sai lệch cho phép ± (m) và giới hạn bơm nước (m) theo hộ chiếu, chọn thuốc chịu nước.", "ZALDELIA_NM_BANG", "Thiết kế – thực hiện"),
                G.Step("Bảng kết luận từng lỗ: Đạt / Thiếu sâu / Quá sâu / Chưa khoan (lỗ thiếu) / Lỗ thừa. Lỗ có nước: cột nước ≤ giới hạn → bơm khô rồi nạp; lớn hơn → dùng thuốc chịu nước."),
                G.Step("\"Chèn bảng\" (ACAD_TABLE layer TK-NO_MIN_BANG, chèn lại thay bảng cũ) hoặc \"Xuất Excel…\" (cột chênh / kết luận có công thức, ô sai lệch cho phép sửa được)."),
            });

        // Firing time as described is the earliest path of surface delays from the initiating hole
        // plus the hole's in-hole delay, so two 17 ms links and a 400 ms in-hole detonator give
        // 434 ms. With the suggested 8 m / 8 ms thresholds, holes 7 m apart firing at 434 and 440
        // ms are flagged, while holes 10 m apart are not.
        yield return new GuideTopic(D, "Nổ mìn: kíp vi sai — đấu nối, thời điểm nổ, mô phỏng",
            "Danh mục kíp, kíp trong lỗ, đấu nối theo hàng / đường chéo / bấm, thời điểm nổ, cảnh báo lỗ gần nổ sát.",
            new[]
            {
                G.Step("Tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → panel Tính toán nổ → \"Kíp vi sai\".", "ZALDELIA_NM_VISAI", "Kíp vi sai"),
                G.Step("Danh mục kíp: tên + độ trễ ms theo thông số nhà sản xuất (đề xuất sẵn 0 / 17 / 25 / 42 / 65 / 100 / 400 ms — sửa theo lô kíp đang dùng). Chọn kíp trong lỗ mặc định; lỗ dùng kíp khác: chọn dòng ở bảng thứ tự nổ, chọn kíp, \"Gán\"."),
                G.Step("Lỗ khởi nổ: gõ tên hoặc \"Bấm lỗ khởi nổ…\" (từ khóa Them để thêm lỗ khởi nổ thứ hai)."),
                G.Step("\"Tự đấu nối\": Theo hàng — trong hàng nối nối tiếp từ cột khởi nổ ra hai phía bằng kíp trong hàng, các hàng nối nhau ở cột khởi nổ bằng kíp giữa hàng; Theo đường chéo — mỗi lỗ hàng sau nối từ lỗ chéo phía trước. Hoặc \"Bấm đấu nối trên bản vẽ…\": bấm lỗ đầu rồi lần lượt các lỗ nhận (Kip đổi kíp nối, Xoa xóa đoạn, Enter hết chuỗi)."),
                G.Step("Thời điểm nổ = tín hiệu tới miệng lỗ theo đường dẫn sớm nhất từ lỗ khởi nổ (cộng các kíp nối) + kíp trong lỗ. Bảng hiện thứ tự nổ, lỗ chưa đấu nối, cảnh báo hai lỗ cách ≤ d m nổ cách nhau < ngưỡng ms (nhập; mặc định 8 m / 8 ms là đề xuất ZALDELIA)."),
                G.Step("\"Mô phỏng…\": kéo thanh thời gian hoặc bấm Chạy — lỗ đã nổ tô màu, lỗ vừa nổ có vòng vàng, cặp cảnh báo nối đỏ."),
                G.Step("\"Vẽ lên bản vẽ\" (đường nối + mũi tên + ms kíp nối, ms thời điểm nổ, tô màu theo thời điểm, lỗ khởi nổ, vòng đỏ cảnh báo — layer TK-NO_MIN_KIP), \"Chèn bảng thứ tự nổ\", \"Xuất Excel…\"."),
            });

        // Charge formula traced: q = 0.5 kg/m³, a = b = 4 m and H = 10 m give Q = 80 kg. With d =
        // 100 mm and Δ = 1.0, p = 0.7854·100²·1.0/1000 ≈ 7.85 kg/m, so the charge length is about
        // 10.2 m. With L = 11 m the stemming is 0.8 m, which fails a 3 m minimum, so the loadable
        // charge becomes 7.85·(11 − 3) ≈ 62.8 kg.
        yield return new GuideTopic(D, "Nổ mìn: lượng thuốc nổ, nạp / bua, tổng kíp",
            "Q lỗ = q·a·b·H (hàng ngoài dùng W), mật độ nạp theo loại thuốc + d, kiểm đủ chỗ với bua tối thiểu.",
            new[]
            {
                G.Step("Tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → panel Tính toán nổ → \"Lượng thuốc nổ\". Nhập q (kg/m³), bua tối thiểu, cách tính hàng ngoài, số kíp / lỗ theo hộ chiếu nổ mìn được duyệt.", "ZALDELIA_NM_THUOC", "Lượng thuốc nổ"),
                G.Step("Danh mục thuốc: tên, mật độ nạp Δ (g/cm³) hoặc kg/m của thỏi thuốc, chịu nước hay không (theo nhà sản xuất). Chọn thuốc cho lỗ khô và lỗ có nước."),
                G.Step("Từng lỗ: Q = q·a·b·H (hàng 1: q·a·W·H hoặc q·W·b·H — chọn), p = 0,7854·d²·Δ / 1000 kg/m, l nạp = Q / p, l bua = L − l nạp; l bua ≥ bua tối thiểu → Đủ chỗ, không thì Q nạp được = p·(L − bua tối thiểu). L theo chiều sâu thực khi đã đo (tùy chọn)."),
                G.Step("Tổng thuốc theo loại, khối đá nổ ước tính, chỉ tiêu thực tế, số kíp (trong lỗ + nối mặt). \"Chèn bảng\" / \"Xuất Excel…\" (công thức + căn cứ \"theo hộ chiếu nổ mìn được duyệt; QCVN 01:2019/BCT\")."),
                G.Warn("ZALDELIA không thay hộ chiếu nổ mìn: số q, bua, thuốc, kíp phải đúng hộ chiếu đã được duyệt; bảng chỉ để tính / kiểm và trình bày."),
            });

        // Comes last because the diagram text takes its connections from the delays topic and its
        // totals from the charge topic; the tip tells users to prepare both of those first.
        yield return new GuideTopic(D, "Nổ mìn: sơ đồ bãi nổ",
            "Sơ đồ theo mẫu hộ chiếu: khung, tiêu đề, lỗ theo hàng, dim a / b / W, hướng mặt tự do, đấu nối, chú giải, thông số.",
            new[]
            {
                G.Step("Tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → panel Sơ đồ & kiểm tra → \"Sơ đồ bãi nổ\". Chọn tỷ lệ, tiêu đề, căn cứ, nội dung (đấu nối + ms, chiều sâu, kích thước, chú giải, bảng thông số).", "ZALDELIA_NM_SODO", "Sơ đồ bãi nổ"),
                G.Step("\"Đặt sơ đồ…\" rồi bấm góc trên trái khung. Sơ đồ xoay cho hàng lỗ nằm ngang, mặt tự do ở dưới (bỏ tick để giữ hướng bình đồ). Vẽ lại thay sơ đồ cũ — layer TK-NO_MIN_SODO."),
                G.Tip("Đấu nối và thời điểm nổ lấy từ \"Kíp vi sai\"; tổng thuốc / kíp lấy từ \"Lượng thuốc nổ\" — lập trước rồi vẽ sơ đồ."),
            });
    }
}
