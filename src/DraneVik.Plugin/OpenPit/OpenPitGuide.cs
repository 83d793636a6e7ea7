/*
 * Supplies the built-in help topics of the open-pit surveying add-in as fixed data, with no state
 * and no calculation. Topics returns the main sequence, and the topics from SectionTopics are
 * spread into it between the 3D viewing topic and the topic on plans drawn on sections.
 * PointTopics builds the point import, elevation and snapping topics under whatever domain label
 * the caller passes. Each GuideTopic gets a domain label, a title, a one-line summary and an
 * ordered list of items. Some items name a command and give a button caption, and others are text
 * only.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Nội dung hướng dẫn hiển thị trong cửa sổ «Hướng dẫn».</summary>
public static class OpenPitGuide
{
    /// <summary>
    /// Domain label passed first to every GuideTopic that Topics and SectionTopics build, so all
    /// those topics share one domain. PointTopics does not use it and takes its label from its
    /// argument instead. Changing this value moves every open-pit topic to a different domain label
    /// at once.
    /// </summary>
    private const string D = "Lộ thiên";

    /// <summary>
    /// Builds a new sequence of new GuideTopic objects on every call, and nothing is cached or
    /// shared between calls. Entries come out in the order written here. The spread of
    /// SectionTopics puts the section topics, led by the one titled SectionTopic, right after the
    /// 3D viewing topic. One command name may appear in several topics or steps, each time with its
    /// own caption. For example, the elevation query command backs three steps captioned for one
    /// point, many surfaces and two points. Putting a topic or step in a different place changes
    /// only where it appears in the sequence.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() =>
    [
        new GuideTopic(D, "Quy trình tổng thể",
            "Từ số liệu đo đến bề mặt, mặt cắt, kế hoạch, khối lượng, cung độ — mỗi bước có nút trên tab ZALDELIA Bản đồ hoặc ZALDELIA Khối lượng.",
            [
                G.P("Công việc đi qua 2 tab Ribbon: tab ZALDELIA Bản đồ (lĩnh vực Bản đồ: điểm đo, bề mặt) rồi tab ZALDELIA Khối lượng (lĩnh vực Khối lượng: mặt cắt, khối lượng, nghiệm thu; lĩnh vực Thiết kế mỏ: thiết kế, đường & vận chuyển, nổ mìn). Bảng ZALDELIA bên trái (bấm nút lĩnh vực Bản đồ, Khối lượng hoặc Thiết kế mỏ để mở) giữ danh sách bề mặt theo kỳ và danh sách lỗi số liệu. Mỗi bước dưới đây có bài chi tiết trong cửa sổ Hướng dẫn."),
                G.Step("Số liệu đo (việc của Trắc địa): điểm cos có sẵn trong bản đồ, hoặc nhập điểm từ máy đo ở tab ZALDELIA Bản đồ → Bản đồ → mục Điểm đo. Bản đồ cũ thì chuẩn hóa layer ở tab ZALDELIA Tiện ích → Công cụ.", "ZALDELIA_LT_NHAPDIEM", "Nhập điểm"),
                G.Step("Bề mặt (tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Bề mặt, panel Kiểm tra): Tạo bề mặt cho từng kỳ — nguyên thổ, hiện trạng từng quý, kế hoạch năm, thiết kế; Kiểm tra số liệu, Kiểm bề mặt trước khi tính.", "ZALDELIA_LT_TAO", "Tạo bề mặt"),
                G.Step("Hiển thị (cùng mục, panel Hiển thị): Xem 3D để kiểm tra mô hình (không lưu vào file); vẽ Đồng mức, Vẽ điểm cos (nút xổ \"Bản đồ để in\") vào bản vẽ khi cần in — Mặt 3D chỉ vẽ khi thật cần vì làm file nặng.", "ZALDELIA_LT_XEM3D", "Xem 3D"),
                G.Step("Mặt cắt (tab ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song → panel Mặt cắt): tạo Hệ tuyến theo trục rồi vẽ Mặt cắt nhiều bề mặt, tô đào / đắp, dải số liệu, bảng khối lượng theo mặt cắt.", "ZALDELIA_LT_TUYEN", "Tạo hệ tuyến"),
                G.Step("Kế hoạch trên MC (cùng mục, panel Kế hoạch trên MC): vẽ đường kế hoạch ngay trên mặt cắt, Sửa đỉnh kế hoạch, đưa Lên bình đồ thành bề mặt kế hoạch, Xuất toạ độ.", "ZALDELIA_LT_KHMC", "Kế hoạch trên MC"),
                G.Step("Khối lượng (mục Hai bề mặt (lưới ô vuông) → panel Khối lượng 2 bề mặt): giữa 2 bề mặt (TIN), theo mức, tách than / đất đá, đối chiếu với mặt cắt, xuất Excel.", "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
                G.Step("Thiết kế & vận chuyển (tab ZALDELIA Khối lượng → Thiết kế mỏ): mục Thiết kế — Thiết kế tầng, Taluy, Cách khác ▾; mục Đường & vận chuyển — Cung độ vận chuyển bình quân, kiểm tra Dốc đường nhanh.", "ZALDELIA_LT_CUNGDO", "Cung độ"),
                G.Tip("Sửa số liệu ở bất kỳ bước nào (điểm, đường gãy, tuyến, kế hoạch) rồi bấm \"Cập nhật\" (bề mặt) hoặc \"Cập nhật MC\" (mặt cắt) — không phải làm lại từ đầu."),
            ]),
        new GuideTopic(D, "Bắt đầu nhanh — bề mặt 3D trong 3 bước",
            "Dựng mô hình địa hình từ bản đồ có sẵn điểm cos (kể cả điểm đo dạng proxy trong bản vẽ cũ).",
            [
                G.Step("Trên Ribbon chọn tab ZALDELIA Bản đồ, bấm nút lĩnh vực \"Bản đồ\" — bảng ZALDELIA CAD bên trái mở danh sách bề mặt. Mở bản đồ có điểm cos (điểm đo proxy, POINT có cao độ, chữ cao độ...) hoặc nhập điểm từ file máy đo (tab ZALDELIA Bản đồ → Bản đồ → mục Điểm đo → \"Nhập điểm máy đo\").", "ZALDELIA_LT_NHAPDIEM", "Nhập điểm"),
                G.Step("Mục Bề mặt & đồng mức → panel Bề mặt: bấm \"Tạo bề mặt\", đặt tên kỳ đo (vd Nguyên thổ, Hiện trạng Q4-2026), tick layer chứa ĐIỂM và layer chứa ĐƯỜNG GÃY (mép / chân tầng — polyline 3D). Bảng hiện sẵn mỗi layer có bao nhiêu điểm / đường; ZALDELIA tick sẵn: layer nhiều điểm đo nhất (bề mặt sau: kỳ đo chưa dùng) kèm polyline 3D của CHÍNH layer đó, không tick layer của kỳ đo khác (lẫn mép tầng kỳ sau vào kỳ trước làm mặt cắt tụt sai cos). Bấm \"Lưu và dựng bề mặt\".", "ZALDELIA_LT_TAO", "Tạo bề mặt"),
                G.Tip("Bản vẽ dày, nhiều kỳ đo: TẮT các layer không dùng trước khi bấm \"Tạo bề mặt\" — hộp tự tick đúng các layer đang bật (cột BẬT cho biết layer nào đang tắt). Chỉ cần một khu: bấm \"Khoanh vùng…\" ở đầu hộp, chọn polyline kín — bảng layer đếm lại trong vùng, bề mặt chỉ dựng trong vùng và cắt đúng theo đường đó (làm ranh giới luôn, dựng nhanh hơn hẳn). Sửa đường vùng rồi Cập nhật là bề mặt theo; \"Bỏ vùng\" để dựng cả bản vẽ. Tick 2 layer điểm cùng nhiều điểm đo, hộp nhắc có vẻ trộn 2 kỳ đo."),
                G.Tip("Trên layer điểm đo chỉ lấy polyline 3D làm đường gãy — đường 2D có cao độ ở đó thường là đồng mức kỳ trước, khung (cần thì tick \"Lấy cả đường 2D…\"). Đỉnh đường gãy trùng chỗ điểm đo lấy đúng cao độ điểm đo: mặt cắt qua đúng cos ghi trên bản đồ."),
                G.Step("Mặc định ZALDELIA vẽ lưới tam giác (mặt 3D tô màu) vào bản vẽ trên layer ZALDELIA-LT-<TÊN>-MAT3D; đường đồng mức là tùy chọn — tick \"Vẽ đường đồng mức\" khi tạo, hoặc bấm nút Đồng mức sau. Bấm \"Xem 3D\" để xoay xem mô hình trong cửa sổ riêng.", "ZALDELIA_LT_XEM3D", "Xem 3D"),
                G.Tip("Định nghĩa bề mặt được lưu ngay trong file DWG. Sửa điểm / đường gãy trên bản vẽ rồi bấm \"Cập nhật\" là bề mặt mới theo, không phải tạo lại."),
                G.Step("Xóa / sửa / thêm điểm cos hay đường địa hình (đường gãy, ranh giới, lỗ) của bề mặt đã dựng: dòng lệnh báo \"Bề mặt … có điểm / đường nguồn vừa thêm, sửa hoặc xóa\" → bấm \"Cập nhật\": dựng lại mô hình, vẽ lại mọi hình đang có của bề mặt (đồng mức, nhãn điểm cos, tô cấp dốc, đường bao; mặt 3D lớn thì hỏi).", "ZALDELIA_LT_CAPNHAT", "Cập nhật"),
                G.Tip("Bản vẽ có nhiều bề mặt (vd T9 và T10): bấm Cập nhật / Đồng mức / Kiểm tra... trên Ribbon hoặc gõ lệnh thì dòng lệnh hỏi bề mặt nào (S1 = T9  S2 = T10 — gõ S1 hoặc 1; Enter = bề mặt vừa báo đổi số liệu, không có thì bề mặt đang chọn). Bấm nút trên bảng ZALDELIA thì làm luôn trên dòng đang chọn. Bề mặt chọn lần cuối được nhớ trong bản vẽ, mở lại file vẫn chọn đúng."),
                G.Step("Cập nhật nhiều bề mặt một lần: ở lời hỏi của Cập nhật gõ Tatca (mọi bề mặt) hoặc Dadoi (các mặt vừa đổi số liệu — từ 2 mặt đổi trở lên thì Enter là Dadoi); hoặc bấm \"Cập nhật tất cả\" trên bảng ZALDELIA / \"Cập nhật tất cả bề mặt\" (nút xổ ▾ Cập nhật trên Ribbon) — dựng lại mọi bề mặt không hỏi, báo từng mặt ra dòng lệnh.", "ZALDELIA_LT_CAPNHATTATCA", "Cập nhật tất cả"),
                G.Tip("Mỗi kỳ đo là một bề mặt riêng (nguyên thổ, các quý, kế hoạch năm, thiết kế) — để sau này cắt mặt cắt và tính khối lượng giữa các kỳ."),
                G.H("Bảng ZALDELIA (bên trái)"),
                G.P("\"+ Tạo bề mặt\"; danh sách BỀ MẶT THEO KỲ (nháy đúp tên để sửa) với các nút Sửa · Cập nhật · Cập nhật tất cả · Ranh giới · Xóa; nhóm HIỂN THỊ: Xem 3D · Mặt 3D · Đồng mức · Điểm cos · Kiểm tra số liệu · Xóa hình; cuối bảng là danh sách lỗi số liệu (nháy đúp để zoom)."),
            ]),
        new GuideTopic(D, "Kiểm tra số liệu điểm cos",
            "Phát hiện số liệu sai trước khi tính khối lượng.",
            [
                G.Step("Chọn bề mặt, bấm \"Kiểm tra số liệu\".", "ZALDELIA_LT_KIEMTRA", "Kiểm tra"),
                G.P("Plugin tìm: cao độ = 0 (thiếu số liệu — cả điểm cos lẫn đỉnh đường 3D mép tầng / chân tầng, đường nằm hẳn ở cao độ 0); trùng vị trí nhưng khác cao độ; đột biến (cao hơn / thấp hơn TẤT CẢ điểm xung quanh quá 3 m — gai nhọn, hố lẻ); cao độ bất thường (ngoài khoảng hợp lý); vùng tách rời (cụm điểm cách xa phần chính — nên tách thành bề mặt riêng hoặc đặt ranh giới). Điểm ở mép tầng cạnh chân tầng thấp hơn không bị coi là lỗi. Đường gãy lệch: đỉnh đường gãy thấp / cao hơn mọi điểm đo trong 30 m quanh nó quá 10 m (polyline 2D có cao độ, khung, ký hiệu hay đỉnh 3D sai lẫn vào layer đường gãy) đã được bỏ khỏi bề mặt khi dựng — danh sách chỉ chỗ để sửa / xóa đường trên bản vẽ."),
                G.Step("MẬT ĐỘ ĐIỂM (TCVN 10673:2015 5.2.2.4) kiểm theo tỷ lệ bình đồ của bề mặt (Sửa bề mặt → Tỷ lệ; ≤ 1:1000 kiểm theo 1:1000, lớn hơn theo 1:2000) — không hỏi lại: 1:1000 — 2 điểm đo kề nhau cách ≤ 20 m (đoạn mép / chân tầng thẳng ≤ 30 m); 1:2000 — ≤ 30 m (≤ 40 m). Khoảng hở dài hơn quy định vẽ nét đỏ, gom thành \"Điểm thưa\", báo % diện tích đạt."),
                G.Step("Vị trí nghi vấn được khoanh / tô đỏ trên layer ZALDELIA-LT-KIEM_TRA và liệt kê ở bảng ZALDELIA — nháy đúp một dòng để zoom tới."),
                G.Tip("Sửa điểm sai trên bản vẽ (hoặc dùng \"Lọc cao độ\" trong thông số bề mặt), rồi bấm \"Cập nhật\"."),
            ]),
        new GuideTopic(D, "Tiện ích bề mặt: tra cao độ, gán cao độ, kiểm bề mặt",
            "Dùng nhanh bề mặt đã dựng.",
            [
                G.Step("Tra cao độ: chọn bề mặt (có nhiều bề mặt thì gõ S1, S2…; Enter = S1), bấm từng điểm → dòng lệnh báo cao độ, độ dốc % và góc, hướng xuống dốc. Gõ G để bật / tắt ghi nhãn (điểm + cao độ + độ dốc) lên layer ZALDELIA-LT-TRA_CAO. Enter để kết thúc.", "ZALDELIA_LT_TRACAO", "Tra cao độ"),
                G.Step("Tra nhiều bề mặt cùng lúc: ở câu hỏi bề mặt gõ Tatca (mọi bề mặt, gốc so sánh là S1) hoặc Chon rồi gõ số thứ tự, vd \"2,1\" hay \"1-3\" (bề mặt gõ đầu tiên làm gốc). Mỗi điểm bấm in mỗi bề mặt một dòng: H, độ dốc và ΔH so với bề mặt gốc kèm lời đào / đắp — vd \"Cuối kỳ: H = 96.42 m … (ΔH = −12.30 m → đào 12.30 m so với Đầu kỳ)\"; điểm nằm ngoài bề mặt nào thì dòng đó báo \"ngoài bề mặt\". Bật G thì ghi nhãn gọn nhiều dòng \"Tên: H (ΔH …)\".", "ZALDELIA_LT_TRACAO", "Tra nhiều bề mặt"),
                G.Step("Hai điểm: khi đang bấm điểm gõ H (Haidiem), bấm điểm đầu A rồi điểm cuối B → H A, H B, dài bằng, dài nghiêng, ΔH, độ dốc A→B (%, ‰, độ — âm là xuống dốc), phương vị A→B (từ hướng Bắc theo chiều kim đồng hồ). Trắc dọc (gõ T (Tracdoc) bật / tắt, mặc định bật) lấy trắc dọc thật trên bề mặt dọc A–B: dài theo mặt đất, tổng lên / tổng xuống, khúc dốc lên và dốc xuống lớn nhất (vị trí S tính từ A) — đúng hơn độ dốc dây cung khi tuyến qua hố, gờ. Bật G thì vẽ đoạn mảnh A–B và chữ \"i = … % (…°) · L = … m · Lnghiêng = … m\" dọc đoạn, đọc xuôi (dấu độ dốc theo chiều đọc chữ, trái → phải). Gõ M (Motdiem) để về tra từng điểm. Tra nhiều bề mặt thì hai điểm tính trên bề mặt gốc.", "ZALDELIA_LT_TRACAO", "Tra hai điểm"),
                G.Step("Gán cao độ: chọn polyline / line (đường mép, tuyến đường, ranh giới…), chọn bề mặt, nhập khoảng chèn đỉnh (0 = chỉ đỉnh có sẵn) → polyline 3D cùng layer nằm trên bề mặt. Hỏi có xóa đường gốc không (mặc định giữ).", "ZALDELIA_LT_GANCAO", "Gán cao độ"),
                G.Step("Kiểm bề mặt: đo một số điểm kiểm tra độc lập (không đưa vào dựng bề mặt), chọn POINT hoặc tệp điểm, nhập hạn sai (Enter = 0,2 m theo TCVN 10673:2015 5.2.2.2) → sai số trung bình (lệch hệ thống), RMSE, lớn nhất, ĐẠT / KHÔNG ĐẠT; nhãn dz (cm) cạnh từng điểm, đỏ là vượt 2 lần hạn sai.", "ZALDELIA_LT_KIEMBEMAT", "Kiểm bề mặt"),
                G.Tip("Kiểm bề mặt rất có ích với bề mặt từ bay UAV / quét laser: sai số trung bình lớn là lệch hệ thống (mốc, chiều cao ăng ten), cần sửa trước khi tính khối lượng."),
            ]),
        new GuideTopic(D, "Tạo / sửa bề mặt theo kỳ",
            "Chọn dữ liệu, ranh giới, thông số TIN và đồng mức.",
            [
                G.H("Dữ liệu"),
                G.P("Cột ĐIỂM: điểm đo dạng proxy trong bản vẽ cũ (đọc trực tiếp, không cần cài phần mềm khác), POINT có cao độ, chữ cao độ (dùng khi không có điểm đo ở cạnh), block có attribute cao độ."),
                G.P("Cột ĐƯỜNG GÃY: polyline 3D (mép tầng, chân tầng, mép đường...), polyline / line có cao độ (đường đồng mức cũ). Tam giác không được cắt ngang đường gãy → mép tầng sắc nét."),
                G.H("Thông số"),
                G.P("Khoảng cao đều & đường cái, làm trơn đồng mức: dùng khi vẽ đồng mức. Cạnh tam giác tối đa: tam giác ở mép ngoài dài hơn giá trị này bị cắt (0 = tự động ≈ 8 lần khoảng cách điểm). Lọc cao độ: bỏ điểm sai (vd cao độ hàng triệu mét do lỗi số liệu). \"Bỏ đỉnh đường gãy lệch điểm đo\" (mặc định bật, 10 m): layer đường gãy hay lẫn polyline 2D có cao độ hoặc đỉnh 3D sai làm mặt cắt cắm gai — các đỉnh thấp / cao hơn mọi điểm đo trong 30 m quá số mét này bị bỏ (mép / chân tầng nằm giữa cao độ điểm quanh nên giữ nguyên); chỗ không có điểm đo thì giữ đường gãy. Bỏ tick nếu cố ý dùng đường lệch."),
                G.Step("Đặt ranh giới: chọn bề mặt trong bảng rồi bấm \"Ranh giới\", chọn polyline kín (Enter để bỏ ranh giới).", "ZALDELIA_LT_RANHGIOI", "Chọn ranh giới"),
                G.Step("Sửa: nháy đúp tên bề mặt trong bảng ZALDELIA (hoặc nút Sửa).", "ZALDELIA_LT_SUA", "Sửa bề mặt"),
            ]),
        new GuideTopic(D, "Đường đồng mức, mặt 3D và điểm cos",
            "Vẽ kết quả bề mặt vào bản vẽ.",
            [
                G.Step("Mặt 3D: lưới tam giác tô màu theo cao độ (xanh lam = thấp → đỏ = cao), layer ZALDELIA-LT-<TÊN>-MAT3D. Xoay bằng Shift + chuột giữa (Orbit).", "ZALDELIA_LT_MAT3D", "Vẽ mặt 3D"),
                G.Step("Đồng mức: đường cái (đậm, có nhãn cao độ) và đường con, nằm đúng cao độ (Elevation). Mặc định làm trơn mức \"Vừa\" — chỗ cắt mép / chân tầng (đường gãy) vẫn giữ góc sắc; đổi Không / Vừa / Mạnh trong Sửa bề mặt → \"Làm trơn đồng mức\". Đỉnh thừa được lược (lệch không quá 0,1 mm trên giấy theo \"Tỷ lệ bản đồ\" trong Sửa bề mặt: 1:1000 = 10 cm) cho file nhẹ. Nhãn nằm chung layer đường cái (ZALDELIA-LT-<bề mặt>-DONG_MUC_CAI): Xóa theo layer đường cái là sạch cả nhãn.", "ZALDELIA_LT_DONGMUC", "Vẽ đồng mức"),
                G.Step("Điểm cos kiểu mỏ (nút xổ \"Bản đồ để in\" → \"Vẽ điểm cos\"): dấu chấm, phần nguyên bên trái, phần thập phân bên phải (vd 77 · 03).", "ZALDELIA_LT_DIEMCOS", "Vẽ điểm cos"),
                G.Tip("Cập nhật / lật cạnh khi bản vẽ có mặt 3D: mặt 3D tự vẽ lại theo bề mặt mới. Sửa bề mặt mà bỏ tick \"Vẽ tam giác\": plugin hỏi Xóa (mặc định) / Vẽ lại / Giữ. Không cần mặt 3D trong bản vẽ thì xóa bằng Xóa mặt 3D (ZALDELIA_LT_XOAMAT3D), bề mặt vẫn dựng lại được. Đường gãy quá dày đỉnh (đồng mức cũ số hóa dày) cũng làm bề mặt nhiều tam giác — chỉ tick layer mép / chân tầng thật."),
                G.Tip("Lưu nhanh (QSAVE) của AutoCAD có thể giữ lại đối tượng cũ đã xóa sau nhiều lần Cập nhật: thỉnh thoảng lưu đầy đủ bằng SAVEAS (ghi đè chính file) hoặc đặt ISAVEPERCENT = 0; PURGE bỏ layer / block thừa."),
                G.Step("Xóa hình: xóa mọi thứ plugin đã vẽ cho bề mặt đang chọn — điểm, đường gốc không bị động tới.", "ZALDELIA_LT_XOAHINH", "Xóa hình"),
                G.Step("Xóa mặt 3D (nút xổ Xóa hình): chỉ xóa mặt 3D — file DWG nhẹ đi nhiều nhất, đồng mức / điểm cos giữ nguyên.", "ZALDELIA_LT_XOAMAT3D", "Xóa mặt 3D"),
                G.Tip("Bật / tắt / đổi màu các layer ZALDELIA-LT-... như layer thường để in bản đồ theo ý muốn."),
            ]),
        new GuideTopic(D, "Xem 3D và so sánh các kỳ",
            "Cửa sổ xem 3D riêng, không làm nặng bản vẽ.",
            [
                G.Step("Bấm \"Xem 3D\": mở bề mặt đang chọn trong bảng (tick tên mặt khác để thêm). Chuột trái kéo = xoay, chuột phải kéo = dời, lăn chuột = phóng to / thu nhỏ; bấm mặt khối nhỏ góc phải để nhìn thẳng từ trên / bên. Vẽ bằng card đồ họa nên xoay mượt cả bề mặt lớn.", "ZALDELIA_LT_XEM3D", "Xem 3D"),
                G.Step("Kiểu xem (bảng bên phải): \"Solid\" = một màu kim loại đổ bóng kiểu studio (mép tầng sáng, chân tầng tối — nhìn rõ khối moong) — chọn 1 trong 4 màu: Đồng bóng, Xám đá, Vàng đất, Xanh thép; \"Tô màu\" = tô theo cao độ (xanh lam thấp → đỏ cao). Lựa chọn được nhớ cho lần mở sau.", "ZALDELIA_LT_XEM3D", "Xem 3D"),
                G.Step("Tick / bỏ tick tên bề mặt để so sánh các kỳ (vd nguyên thổ với kế hoạch). Kiểu Solid: mỗi bề mặt một màu, ô màu nằm cạnh tên."),
                G.Step("Kéo \"Phóng đại chiều cao\" (×1 … ×5) để nhìn rõ địa hình thoải; các nút góc nhìn: Tây nam, Đông bắc, Từ trên, Mặt cắt N-S."),
            ]),

        .. SectionTopics(),
        new GuideTopic(D, "Kế hoạch trên mặt cắt",
            "Vẽ đường kế hoạch ngay trên mặt cắt, sửa số đỉnh, đưa lên bình đồ, xuất toạ độ.",
            [
                G.Step("Vẽ mặt cắt trước (nút \"Mặt cắt\"), chọn bề mặt TRƯỚC là hiện trạng. Bề mặt SAU có thể để trống nếu kế hoạch chỉ vẽ trên mặt cắt.", "ZALDELIA_LT_MATCAT", "Vẽ mặt cắt"),
                G.Step("Bấm \"Kế hoạch trên MC\" rồi bấm vào mặt cắt cần vẽ (chỗ trống trong khung hay trúng đường địa hình đều được); bấm các đỉnh từ TRÁI sang PHẢI (bắt điểm vào địa hình, lưới như thường) hoặc gõ N để nhập số \"khoảng cách, cao độ\" (vd 35.5,82.3). Enter để xong mặt cắt đó; bấm tiếp mặt cắt khác để vẽ tiếp, Enter lần nữa (Xong) để kết thúc. Bảng khối lượng theo mặt cắt trên bản vẽ tự cập nhật.", "ZALDELIA_LT_KHMC", "Vẽ kế hoạch"),
                G.Step("Hoặc vẽ trước bằng lệnh PLINE trên mặt cắt rồi bấm \"Kế hoạch trên MC\" và chọn các polyline đó — plugin tự nhận polyline thuộc mặt cắt nào."),
                G.P("Đường kế hoạch nằm trên layer MC-KE_HOACH. Trong khoảng của nó, kế hoạch thay cho bề mặt sau; ngoài khoảng đó lấy bề mặt sau (không chọn bề mặt sau thì coi như không đào không đắp). Diện tích đào / đắp và tô vùng được tính lại ngay, dải số liệu có thêm hàng \"Cao độ kế hoạch\"."),
                G.Step("Sửa: kéo đỉnh đường kế hoạch bằng grip rồi bấm \"Cập nhật MC\"; hoặc bấm \"Sửa đỉnh kế hoạch\", chọn đường kế hoạch để sửa số trong bảng (có cột cao độ địa hình để đối chiếu, thêm / xóa đỉnh, bỏ kế hoạch).", "ZALDELIA_LT_SUAKH", "Sửa đỉnh"),
                G.Step("Bấm \"Lên bình đồ\", chọn một mặt cắt: đường kế hoạch các mặt cắt thành polyline 3D trên bình đồ (layer KH-TU_MAT_CAT-<hệ tuyến>) và tạo bề mặt \"KH từ mặt cắt\" để tính khối lượng TIN, cung độ, xem 3D.", "ZALDELIA_LT_KHBINHDO", "Lên bình đồ"),
                G.Step("Bấm \"Xuất toạ độ\": Excel / CSV (mặt cắt, đỉnh, khoảng cách, X Bắc, Y Đông, Z) hoặc TXT (tên, X, Y, Z) để nạp vào máy toàn đạc.", "ZALDELIA_LT_KHXUAT", "Xuất toạ độ"),
                G.Warn("Đường kế hoạch phải đi một chiều từ trái sang phải. Xóa đường kế hoạch trên bản vẽ rồi cập nhật = bỏ kế hoạch của mặt cắt đó."),
            ]),
        new GuideTopic(D, "Khối lượng giữa 2 bề mặt, theo mức, tách than",
            "Khối lượng đào / đắp, nở rời, tấn; bảng theo mức; đối chiếu mặt cắt; xuất Excel.",
            [
                G.Step("Bấm \"Khối lượng\". Chọn bề mặt TRƯỚC (hiện trạng) và SAU (kế hoạch / thiết kế).", "ZALDELIA_LT_KHOILUONG", "Tính khối lượng"),
                G.Step("Phạm vi: \"Chọn ranh giới...\" một polyline kín (hoặc để trống = phần chung của 2 bề mặt). Chiều cao mức: vd 15 m để ra bảng tổng khối theo mức."),
                G.Step("Bảng VẬT LIỆU nhập trực tiếp: tên, hệ số nở rời, tỷ trọng (t/m³), có phải than. \"Lưu làm mẫu của phòng\" để bản vẽ mới dùng luôn."),
                G.Step("Than nguyên khai (TCVN 10673:2015 công thức (9)): ở dòng tick THAN nhập D₁ % (đá kẹp thực tế), D₂ % (đá kẹp được phép lẫn), γ ĐÁ KẸP (t/m³), K THU HỒI. Tấn = V·[(100 − D₁)/100·γ + D₂/100·γ đá kẹp]·K. Để D₁ = D₂ = 0, K = 1 thì tấn = V·γ như cũ."),
                G.Step("Tách than: (1) vẽ polyline kín vùng than trên một layer rồi chọn layer đó, hoặc (2) chọn 2 bề mặt VÁCH và TRỤ vỉa — phần đào nằm giữa là than."),
                G.Step("Bấm \"Tính khối lượng\": hiện tổng khối (nguyên khối, nở rời, tấn), đắp, bảng theo mức. Chọn hệ tuyến ở \"Đối chiếu theo mặt cắt\" để so 2 phương pháp."),
                G.Step("\"Chèn bảng vào bản vẽ\" (layer KL-BANG) hoặc \"Xuất Excel...\" (3 sheet: Tổng hợp, Theo mức, Theo mặt cắt — có công thức để tính tiếp)."),
                G.Tip("Khối lượng TIN tính bằng lưới lăng trụ ô ≈ 1 m: sai số rất nhỏ, chia được theo mức và vật liệu. Mặt cắt thưa (50 m) thường lệch vài % so với TIN là bình thường."),
                G.Step("Mục NGƯỜI KÝ: ghi người tính, người kiểm tra, trắc địa trưởng — in ở cuối bảng trên bản vẽ và trong Excel (TCVN 10673:2015 5.2.4.1: 2 người khác nhau tính và kiểm tra)."),
                G.Step("PHÂN LOẠI THEO KẾ HOẠCH NĂM (TT 34/2018/TT-BCT Điều 4, 5): tick ô phân loại, chọn bề mặt KẾ HOẠCH NĂM và THIẾT KẾ MỎ, giữ dung sai ±5 m chân tầng, ±1,5 m cao độ tầng, ±2 m bờ cuối. Kết quả chia: trong KH (được nghiệm thu) · ngoài KH trong thiết kế (tính năm sau nếu KH cho phép) · ngoài thiết kế (phương án riêng); hệ số bóc chỉ tính phần được nghiệm thu."),
                G.Step("Vùng đất đá trượt lở bắt buộc bốc: vẽ polyline kín trên layer KL-TRUOT_LO (tính trong KH). Đất đá đổ tạm chuyển ra bãi thải: layer KL-DO_TAM (thống kê riêng). Bấm \"Tô phân loại\" để tô màu các vùng lên bình đồ kèm chú giải (layer KL-PHAN_LOAI)."),
                G.Warn("Hệ số nở rời, tỷ trọng ban đầu chỉ là giá trị ví dụ — nhập số liệu địa chất của khu mỏ trước khi dùng kết quả."),
            ]),
        new GuideTopic(D, "Đối chiếu, nghiệm thu khối lượng (TCVN 10673:2015 5.2.4)",
            "So số đã tính với số kiểm tra / số thống kê; hạn sai theo bậc khối lượng; Đạt / Không đạt; bảng + Excel có dòng ký.",
            [
                G.Step("Trong hộp thoại Khối lượng, tính xong bấm \"Đối chiếu...\" — số đã tính của từng vật liệu tự điền. Hoặc gõ lệnh ZALDELIA_LT_DOICHIEU để mở bộ đối chiếu đã lưu trong bản vẽ.", "ZALDELIA_LT_DOICHIEU", "Đối chiếu"),
                G.Step("Mỗi dòng: hạng mục, tick THAN (than / quặng nguyên khai), SỐ ĐÃ TÍNH, SỐ KIỂM TRA / THỐNG KÊ, CÁCH ĐỐI CHIẾU. Số gõ được kiểu 186.000 hoặc 186000."),
                G.Step("Cách đối chiếu: Trực tiếp = đo vẽ lại (5.2.4.6); Gián tiếp = vẽ lại theo số đo cập nhật cũ (5.2.4.7, hạn sai chia √2); Nhiều năm = kiểm tra tổng n năm (5.2.4.8, nhân √n, ghi SỐ NĂM); Số thống kê = so với xe / cân (5.2.4.10)."),
                G.Step("Cột CHÊNH %, CHO PHÉP %, KẾT LUẬN, CĂN CỨ tính ngay khi sửa; bảng Chỉ dẫn bên phải hiện cùng số liệu kèm điều khoản."),
                G.Step("Ghi người tính, người kiểm tra, trắc địa trưởng → \"Chèn bảng vào bản vẽ\" (bảng + dòng ký, layer KL-BANG) hoặc \"Xuất Excel...\"; \"Lưu và đóng\" lưu bộ đối chiếu trong DWG."),
                G.P("Hạn sai kiểm tra trực tiếp: < 20 000 m³: 12 %; 20 000 – 50 000: 8 %; 50 000 – 200 000: 4 %; 200 000 – 500 000: 3 %; 500 000 – 2 triệu: 2 %; > 2 triệu m³: 1 %. So với số thống kê: đất đá bóc ±3,0 %; than, quặng nguyên khai ±1,5 %. Chênh % tính trên số đã tính."),
                G.Tip("Tấn than nguyên khai theo công thức (9) TCVN 10673:2015: nhập D₁ %, D₂ %, γ đá kẹp, K thu hồi ở dòng vật liệu tick THAN trong bảng VẬT LIỆU của hộp thoại Khối lượng."),
            ]),
        new GuideTopic(D, "Nghiệm thu đất đá bóc theo kỳ (TT 34/2018/TT-BCT)",
            "Lũy kế từ đầu năm − đã nghiệm thu ± ngày đo lệch; chia cho thiết bị; tấn.km; bảng tính + biên bản nghiệm thu.",
            [
                G.Step("Tính Khối lượng một lần để đặt vật liệu, vỉa than và (nên) bật PHÂN LOẠI KẾ HOẠCH NĂM — nghiệm thu dùng lại các thông số đó.", "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
                G.Step("Bấm \"Nghiệm thu TT 34\": nhập công trường, năm, tháng (hoặc tick Theo quý khi khai trường ≤ 10 000 m³/tháng), ngày đo. Ngày đo lệch ngày cuối kỳ quá ±5 ngày thì báo đỏ (Điều 11.1).", "ZALDELIA_LT_NGHIEMTHU", "Nghiệm thu"),
                G.Step("Chọn bề mặt ĐẦU NĂM và CUỐI KỲ → \"Đo lũy kế\": ra khối lượng đất đá từ đầu năm theo từng loại (phần trong KH nếu đã phân loại), than; \"đã nghiệm thu các kỳ trước\" tự cộng từ các kỳ đã lưu cùng công trường (Điều 11.3)."),
                G.Step("Đo sớm / muộn: nhập khối lượng thống kê theo mô hình xe của các ngày lệch; tỷ lệ đo ÷ thống kê tháng trước tự lấy từ kỳ trước (hoặc gõ). Đo sớm cộng, đo muộn trừ (Điều 11.2)."),
                G.Step("Bảng THIẾT BỊ: tên, tầng / khu, tick KHU RIÊNG (khối lượng đo của khu — chọn dòng rồi \"Đo khu riêng...\" để đo trong polyline) hoặc làm chung (nhập V thống kê, chia tỷ lệ — Điều 13); nhập cung độ (km) để có tấn.km = V × DLgq × L (Phụ lục 3)."),
                G.Step("Ghi người tính, người kiểm tra, trưởng phòng Trắc địa (bảng tính, Điều 9.2) và thành phần biên bản (Điều 9.1) → \"Lưu kỳ\". \"Xuất Excel\" ra 2 sheet: Bảng tính (có công thức) và Biên bản nghiệm thu; \"Chèn bảng vào bản vẽ\" vẽ bảng tính + dòng ký."),
                G.Tip("Nghiệm thu xong tick \"Đã nghiệm thu (khóa số)\" rồi lưu — số liệu kỳ đã khóa không sửa được (Điều 8.4), kỳ sau tự trừ đi."),
                G.Warn("Mẫu bảng tính và biên bản do plugin tự lập theo Điều 9 — phòng sửa chữ trong Excel nếu cần theo mẫu công ty."),
            ]),
        new GuideTopic(D, "Cung độ vận chuyển bình quân",
            "Cung độ gia quyền theo khối lượng, đường ngắn nhất trên mạng đường, quy đổi độ dốc.",
            [
                G.Step("Vẽ mạng đường vận chuyển bằng polyline trên một layer riêng (chuẩn: VC-TUYEN_DUONG). Các tuyến chạm nhau (ngã ba, chữ T) tự được nối."),
                G.Step("Bấm \"Cung độ\". Chọn bề mặt trước / sau (khối lượng cần chở), cạnh khối (vd 50 m), ranh giới vùng khai thác.", "ZALDELIA_LT_CUNGDO", "Tính cung độ"),
                G.Step("Cao độ đường: lấy theo polyline 3D, hoặc chọn một bề mặt để \"phủ\" tuyến lên địa hình (tính độ dốc dọc)."),
                G.Step("\"+ Chọn điểm đổ trên bản vẽ...\": bãi thải, kho than, tuyển... Mỗi vật liệu chọn điểm đổ riêng (vd đất đá → bãi thải, than → kho) hoặc \"gần nhất\"."),
                G.Step("Nhập bảng HỆ SỐ QUY ĐỔI theo độ dốc (lên dốc / xuống dốc theo chiều chở nặng) đúng định mức đang áp dụng, \"Lưu làm mẫu của phòng\"."),
                G.Step("\"Tính cung độ\": cung độ bình quân từng điểm đổ (thực tế và quy đổi). \"Vẽ lên bình đồ + chèn bảng\" ghi cung độ từng khối; \"Xuất Excel...\" có bảng từng khối."),
                G.Warn("Bảng hệ số ban đầu chỉ là ví dụ để chạy thử — kết quả chỉ dùng được khi đã nhập định mức thật."),
            ]),
        new GuideTopic(D, "Thiết kế tầng, taluy, độ dốc đường",
            "Tầng tự động từ đáy moong, ký hiệu taluy, kiểm tra dốc dọc đường vận chuyển.",
            [
                G.Step("Vẽ polyline KÍN là chân tầng dưới cùng (biên đáy moong), đặt Elevation = cao độ đáy (hoặc nhập trong hộp thoại)."),
                G.Step("Bấm nút xổ \"Cách khác\" → \"Tầng tự động từ đáy moong\", chọn polyline đáy. Nhập chiều cao tầng H, góc dốc sườn α, bề rộng mặt tầng, số tầng tối đa; chọn bề mặt địa hình để tự dừng khi mép tầng đã nhô lên khỏi địa hình.", "ZALDELIA_LT_TANG", "Tầng từ đáy moong"),
                G.P("Plugin offset ra ngoài: sườn tầng lùi H / tan α, mặt tầng lùi thêm bề rộng; vẽ chân tầng (TK-CHAN_TANG-<kỳ>), mép tầng (TK-MEP_TANG-<kỳ>) đúng cao độ, nhãn mức, taluy (TK-TALUY-<kỳ>) và tạo bề mặt \"Thiết kế tầng <kỳ>\" — tính khối lượng / cắt mặt cắt với địa hình được ngay."),
                G.P("Có chọn bề mặt địa hình + tick \"Tạo bề mặt thiết kế\": bề mặt \"Thiết kế tầng <kỳ>\" là bề mặt GHÉP với địa hình (Đào — moong, như Bờ tầng kế hoạch): đường gãy 3D đủ nằm trên layer TK-BO_TANG_3D-<kỳ> (tắt sẵn, không in); mép / chân / gờ / rãnh chỉ vẽ phần nằm DƯỚI địa hình, vạch taluy cắt tại biên khai thác; biên khai thác (giao tuyến thiết kế – địa hình) vẽ layer TK-BIEN_KHAI_THAC-<kỳ>; dòng lệnh báo khối lượng đào thiết kế, hộp Khối lượng chọn sẵn Trước = địa hình, Sau = bề mặt thiết kế."),
                G.Tip("Không chọn bề mặt địa hình: như trước — vẽ đủ các đường, bề mặt thiết kế thường dựng từ layer chân / mép tầng."),
                G.Step("Taluy cho bản vẽ có sẵn: bấm \"Taluy\", chọn đường mép rồi đường chân tầng, nhập bước vạch. Gõ D (Đoạn) để chỉ kẻ giữa 2 điểm trên đường mép; gõ H (Hàng loạt) ở bước chọn đường mép để chọn nhiều tầng một lúc, ZALDELIA tự ghép mép – chân.", "ZALDELIA_LT_TALUY", "Vẽ taluy"),
                G.Step("Dốc đường: bấm \"Dốc đường nhanh\", chọn tim tuyến (polyline 3D, hoặc 2D thì chọn bề mặt để lấy cao độ), nhập độ dốc cho phép. Ghi độ dốc từng đoạn (≥ 20 m), tô đỏ đoạn vượt giới hạn.", "ZALDELIA_LT_DOCDUONG", "Kiểm tra dốc"),
                G.Warn("Chiều cao tầng, góc sườn, bề rộng mặt tầng, dốc đường cho phép phải theo thiết kế mỏ / quy chuẩn hiện hành — giá trị gợi ý ban đầu chỉ để chạy thử."),
            ]),
        new GuideTopic(D, "Sửa bề mặt: thêm đối tượng, lỗ, lật cạnh, sinh điểm",
            "Thêm số liệu ở layer khác vào bề mặt, bỏ vùng không đo, sửa tam giác nối sai, sinh lưới điểm trên bề mặt.",
            [
                G.Step("Thêm số liệu vào bề mặt đã có (không phải dựng lại từ đầu): tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Bề mặt → nút xổ \"Sửa TIN\" → \"Thêm đối tượng vào bề mặt\", chọn bề mặt, Enter (Them) rồi chọn đối tượng: điểm đo / chữ cos / block cos, polyline 3D, đồng mức có cao độ, mặt 3D (3DFACE, PolyFaceMesh, Mesh). Bôi đen trước rồi bấm nút cũng được. Bề mặt dựng lại ngay.", "ZALDELIA_LT_THEMDT", "Thêm đối tượng"),
                G.P("Đối tượng vẫn ở layer cũ — bề mặt nhớ từng đối tượng, sửa / dời rồi \"Cập nhật\" là bề mặt theo. Gõ B (Bo) để bỏ đối tượng ra (Enter = bỏ hết), X (Xem) để bôi đen các đối tượng đang thêm — bôi đen đối tượng đã thêm rồi bấm nút thì máy hỏi bỏ chúng ra. Số liệu thêm trộn chung với số liệu cũ, không bỏ điểm cũ trong vùng — vùng đo lại thì xóa điểm cũ ở đó trước."),
                G.Tip("Nhiều đối tượng cùng một layer thì Sửa bề mặt tick cả layer đó nhanh hơn. Ghép hẳn 2 bề mặt ZALDELIA (địa hình + thiết kế) thì dùng Bề mặt ghép."),
                G.Step("Vẽ polyline KÍN bao hồ nước, nhà xưởng, vùng không đo. Tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Bề mặt → nút xổ \"Sửa TIN\" → \"Lỗ / vùng bỏ qua\", chọn bề mặt rồi chọn các polyline — tam giác bên trong bị bỏ, bề mặt dựng lại ngay.", "ZALDELIA_LT_LOTIN", "Lỗ / vùng bỏ qua"),
                G.P("Enter khi chọn polyline = bỏ hết lỗ của bề mặt. Polyline lỗ là của anh, sửa đỉnh rồi bấm \"Cập nhật\" là bề mặt theo."),
                G.Step("Bật Mặt 3D để thấy tam giác. Cùng nút xổ → \"Lật cạnh tam giác\", bấm gần cạnh tam giác nối sai (vd nối ngang qua mép tầng) — đường chéo đổi sang 2 đỉnh còn lại. Gõ H để hoàn tác lần cuối.", "ZALDELIA_LT_LATCANH", "Lật cạnh"),
                G.Tip("Cạnh lật được lưu theo toạ độ trong định nghĩa bề mặt — dựng lại bề mặt vẫn giữ. Chỗ sai nhiều nên thêm đường gãy (mép / chân tầng) thay vì lật tay."),
                G.Step("\"Sinh điểm\": khoảng cách lưới, polyline giới hạn (Enter = cả bề mặt) → POINT có cao độ + nhãn trên layer ZALDELIA-LT-DIEM_SINH.", "ZALDELIA_LT_SINHDIEM", "Sinh điểm"),
            ]),
        new GuideTopic(D, "Đồng mức để in, tô dải cao độ",
            "Bản đồ địa hình in ra đẹp: đồng mức trơn, nhãn không bị đường chạy qua; tô màu theo cao độ.",
            [
                G.Step("Tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Hiển thị → nút xổ \"Bản đồ để in\" → \"Đồng mức để in\", chọn bề mặt, khoảng cao đều, cao chữ. Đồng mức được làm trơn, đường cái có nhãn và chừa khoảng trống quanh chữ.", "ZALDELIA_LT_DMIN", "Đồng mức để in"),
                G.P("Kết quả trên layer ZALDELIA-LT-<bề mặt>-DM_IN_CAI (đường cái + nhãn) / DM_IN_CON — tắt layer đồng mức thường khi in. Chạy lại thì thay bản cũ."),
                G.Step("Cùng nút xổ → \"Tô dải cao độ\", chọn bề mặt và bước dải (gợi ý ~10 dải): bình đồ tô xanh lam (thấp) → đỏ (cao), chú giải bên phải.", "ZALDELIA_LT_TODAI", "Tô dải"),
                G.Tip("Lớp tô có thể che nét bản đồ: dùng DRAWORDER đưa layer tô xuống dưới, hoặc in riêng."),
            ]),
        new GuideTopic(D, "Khối lượng theo mức bằng mặt cắt, vỉa than",
            "Chia khối lượng theo mức bằng phương pháp mặt cắt, tách than theo vỉa, vẽ vỉa trên mặt cắt.",
            [
                G.Step("Chuẩn bị: hệ tuyến đã vẽ mặt cắt với bề mặt TRƯỚC / SAU (hộp thoại Mặt cắt).", "ZALDELIA_LT_MATCAT", "Mặt cắt"),
                G.Step("Chưa có vách / trụ vỉa: tab ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song → panel Khối lượng theo MC → phần mở rộng ▾ → \"Dựng vỉa\", chọn đường lộ VÁCH vỉa (2D thì chọn bề mặt địa hình để lấy cao độ), tên vỉa, hướng dốc (2 điểm hoặc gõ phương vị), góc dốc, chiều dày thật, độ sâu.", "ZALDELIA_LT_DUNGVIA", "Dựng vỉa"),
                G.P("Plugin vẽ đường phương vách / trụ (DC-VACH_VIA-<vỉa>, DC-TRU_VIA-<vỉa>) và tạo 2 bề mặt \"Vách vỉa …\", \"Trụ vỉa …\". Có số liệu địa chất thật thì tạo bề mặt từ đường vách / trụ đó thay thế."),
                G.Step("Bấm \"Theo mức (mặt cắt)\": chọn hệ tuyến, mức gốc + bước; chọn bề mặt vách, trụ vỉa và layer đường lộ vỉa (DC-LO_VIA) nếu tách than.", "ZALDELIA_LT_KLMUCMC", "Theo mức (mặt cắt)"),
                G.P("Tick \"Vẽ lại các mặt cắt\": mặt cắt có đường vách / trụ (tím), than trong phần đào tô đậm, tam giác \"Lộ vỉa\" chỗ tuyến cắt đường lộ vỉa; dòng dưới tên mặt cắt ghi thêm diện tích than."),
                G.P("Bảng theo mức: đào, than, đất đá, đắp từng dải (mức cao ở trên) + tổng; bảng diện tích than / đất đá từng mặt cắt. Dòng lệnh so tổng các dải với khối lượng theo mặt cắt không chia mức."),
                G.P("Cột \"Thực bóc\" = Đào − Đắp / K: ô \"Hệ số K (thực bóc)\" trong hộp (hệ chưa có K thì gợi ý K nhập lần trước, chưa có thì 1; xóa trống / 0 = không có cột). K lưu theo hệ tuyến — cùng ô K ở trang chính hộp Mặt cắt; số từng mức làm tròn cộng đúng dòng Tổng, chú thích dưới bảng ghi công thức + K."),
                G.Step("Cần cộng / lọc tiếp trên Excel: tick \"Xuất Excel bảng theo mức\" rồi bấm Tính, chọn nơi lưu tệp .xlsx (mặc định thư mục bản vẽ, tên theo hệ tuyến). Các cột khối lượng là SỐ (không phải chữ), khớp bảng trên bản vẽ tới từng m³, dòng Tổng là công thức SUM, căn cứ TT 34/2018 ghi bên dưới; có vỉa thì thêm sheet diện tích than / đất đá từng mặt cắt. Hộp Khối lượng (\"Xuất Excel...\") có chọn hệ tuyến cũng kèm sheet này.", "ZALDELIA_LT_KLMUCMC", "Theo mức (mặt cắt)"),
                G.Tip("Tấn than nguyên khai (công thức (9)) tính trong hộp thoại Khối lượng: chọn bề mặt vách / trụ vỉa ở phần Vỉa than, vật liệu tick THAN."),
            ]),
        new GuideTopic(D, "Khối lượng từ mặt cắt vẽ sẵn",
            "Mặt cắt đã vẽ (đường đầu / cuối kỳ, hatch) — bản vẽ của phần mềm khác hoặc vẽ tay: diện tích, khối lượng, theo mức.",
            [
                G.Step("Bấm \"Từ MC vẽ sẵn\", khoanh vùng các mặt cắt (Enter = cả bản vẽ).", "ZALDELIA_LT_KLMCVE", "Mặt cắt vẽ sẵn"),
                G.Step("Thẻ Nhận mặt cắt: lớp đường ĐẦU KỲ / CUỐI KỲ (mặc định DauKy / CuoiKy), mẫu tên (\"Mặt cắt {N}; MC {N}\"), lớp khung nếu có, tick lớp hatch cần tính + tỷ trọng. Bấm Tính lại: bảng dưới hiện từng mặt cắt với diện tích đào / đắp, ghi chú (thiếu đường, polyline rác đã bỏ…). Mặt cắt xếp ô (tên ở đáy ô) tự nhận đúng ô dù đường cao hơn tên; khung chữ nhật trên lớp đầu / cuối kỳ được bỏ qua; ô có tên mà không có đường (ngoài biên) tính diện tích 0."),
                G.Step("Thẻ Khoảng cách & công thức: đều bước (vd 10 m), sửa tay ở cột Khoảng cách, hoặc theo lý trình hệ tuyến ZALDELIA trùng tên; cách tính \"Chóp cụt mọi khoảng\" (V = h/3·(S1 + S2 + √(S1·S2)) mọi khoảng, không ven rìa — như phần mềm mỏ thông dụng) hoặc \"Theo TT 34/2018\" (tỷ số 2/3, khối ven rìa h' hai đầu); hệ số K đắp (thực bóc). Mục CĂN CỨ ngay dưới hiện đúng nội dung sẽ ghi kèm bảng: Thông tư 34/2018/TT-BCT, điều khoản, công thức và ký hiệu; chọn chóp cụt mọi khoảng thì bảng ghi kèm số theo Thông tư để đối chiếu."),
                G.Step("Thẻ Theo mức: tick chia mức, mức gốc + chiều cao mức. Cao độ mặt cắt tự đọc từ thước (nhãn +80, +95… kể cả trong khung của phần mềm khác); mặt cắt chưa có (vd máy có cài phần mềm vẽ mặt cắt đó — khung của nó không đọc được) thì chọn dòng, bấm \"Cao độ chuẩn…\", bấm 1 điểm đã biết cao độ, Enter để áp cho cả hàng mặt cắt (cùng thước) — mỗi hàng một lần."),
                G.Step("\"Ghi diện tích lên mặt cắt\" (chữ phía trên từng mặt cắt, ghi lại thì thay), \"Chèn bảng…\" (theo mặt cắt + theo mức, chú thích căn cứ đầy đủ), \"Xuất Excel…\" (cột thể tích là công thức để kiểm lại). Thông số lưu trong bản vẽ cho lần sau."),
                G.P("Đào = đường đầu kỳ cao hơn đường cuối kỳ, đắp = ngược lại; mặt cắt phải vẽ cùng tỷ lệ ngang – đứng (có thước thì tự tính phóng đứng). Tổng theo mức = tổng theo mặt cắt (chia theo tỷ lệ diện tích dải)."),
            ]),
        new GuideTopic(D, "Bộ bảng khối lượng, cập nhật bảng, cộng nhiều trục, theo kỳ",
            "Bảng theo mẫu (tổng, than, theo mức, theo mặt cắt), cập nhật đúng chỗ, cộng nhiều lô, lưu từng kỳ.",
            [
                G.Step("Hộp thoại Khối lượng → Chèn bảng: bộ bảng gồm bảng tổng, BẢNG KHỐI LƯỢNG THAN (khi có vật liệu than), theo mức, theo mặt cắt cả hệ trục, dòng ký.", "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
                G.Step("Sửa số liệu xong bấm \"Cập nhật bảng\": chọn một bảng của bộ (Enter = mọi bộ) — tính lại theo đúng thông số lần chèn, vẽ lại đúng chỗ.", "ZALDELIA_LT_CAPNHATBANG", "Cập nhật bảng"),
                G.Step("Nhiều lô / nhiều trục: bấm \"Cộng nhiều trục\", chọn mặt cắt hoặc tuyến của các hệ (Enter = tất cả) → bảng đào / than / đắp từng hệ + tổng.", "ZALDELIA_LT_CONGTRUC", "Cộng nhiều trục"),
                G.Step("\"Phép tính theo kỳ\": tính khối lượng xong, đặt tên kỳ + ngày → \"Lưu lần tính gần nhất thành kỳ\". Tick kỳ để vẽ vùng tính theo màu kỳ, chèn bảng tổng hợp, hoặc mở lại thông số để tính lại.", "ZALDELIA_LT_KYTINH", "Theo kỳ"),
                G.Warn("Bảng \"ca trực\" của phòng chưa có — anh gửi mẫu bảng đang dùng, em làm theo đúng mẫu."),
            ]),
    ];

    /// <summary>Topic domain nào cũng cần (chọn / vẽ điểm).</summary>
    public static IEnumerable<GuideTopic> PointTopics(string domain) =>
    [
        new GuideTopic(domain, "Nhập điểm từ máy trắc địa",
            "Đọc file TXT / CSV / DAT xuất từ máy toàn đạc hoặc GNSS.",
            [
                G.Step("Tab ZALDELIA Bản đồ → Bản đồ → mục Điểm đo → panel Điểm đo: bấm \"Nhập điểm máy đo\", chọn file. Mỗi dòng: Tên, X, Y, Z (, Mã) — phân cách bằng dấu phẩy, chấm phẩy, tab hoặc khoảng trắng; có thể có dòng tiêu đề.", "ZALDELIA_LT_NHAPDIEM", "Nhập điểm"),
                G.Step("Plugin tự nhận cột và tự ĐỔI X/Y nếu file theo VN-2000 (X = Bắc ~2,3 triệu, Y = Đông) — trong AutoCAD X là Đông. Kiểm tra số điểm, khoảng cao độ trong thông báo rồi bấm Yes."),
                G.Step("Mỗi điểm là MỘT điểm cos (block ZALDELIA_DIEMCOS) trên layer TD-DIEM_COS: dấu điểm ở đúng cao độ, cos kiểu mỏ (phần nguyên bên trái, 2 số lẻ bên phải); STT (tên điểm), mã điểm, cao độ đầy đủ lưu trong thuộc tính ẩn. Đồng ý \"Tạo bề mặt\" để dựng mô hình luôn."),
                G.Warn("Dòng không đọc được sẽ bị bỏ qua và được báo số lượng — mở file kiểm tra nếu số dòng lỗi lớn."),
            ]),
        new GuideTopic(domain, "Điểm cos tự cập nhật cao độ",
            "Copy / di chuyển điểm cos lên 3DPOLY hoặc vào lưới tam giác — cao độ tự nội suy.",
            [
                G.P("Điểm cos ZALDELIA CAD là block chuẩn AutoCAD (mở, sửa, in được ở mọi máy). Trên máy có ZALDELIA CAD, mỗi khi COPY, MOVE, kéo grip, Ctrl+V, MIRROR, ROTATE… điểm cos, cao độ được tính lại tại vị trí mới theo thứ tự:"),
                G.Step("Nằm trên 3DPOLY / LINE có cao độ / đường đồng mức có cao độ (cách tuyến không quá sai số bám tuyến, mặc định 1 mm) → nội suy tuyến tính theo đoạn. Bật bắt điểm (OSNAP Nearest / Endpoint) khi đặt điểm lên tuyến."),
                G.Step("Nằm trong tam giác 3DFACE hoặc lưới mặt (gồm Mặt 3D bề mặt ZALDELIA CAD) → nội suy theo tam giác."),
                G.Step("Không có nguồn → giữ cos cũ, điểm tô ĐỎ. Nằm trên nhiều nguồn khác cao độ (vd bề mặt 2 kỳ chồng nhau) → lấy nguồn vẽ sau cùng, tô CAM — chọn layer lấy cao độ trong Thiết lập để tránh.", "ZALDELIA_LT_THIETLAPCOS", "Thiết lập"),
                G.Step("Bề mặt / 3DPOLY sửa sau khi đã đặt điểm: chạy Cập nhật cos (Enter = cả bản vẽ, hoặc chọn vùng).", "ZALDELIA_LT_CAPNHATCOS", "Cập nhật cos"),
                G.Step("Điểm cũ (POINT + chữ cao độ, điểm đo proxy của phần mềm cũ): Chuyển điểm cũ — giữ STT, giữ layer, xóa đối tượng cũ nếu đồng ý. POINT bị mất cao độ (chép / nhập ra Z = 0) mà chữ \"158.72\" vẫn còn cạnh điểm: chọn Cao độ lấy theo → Chu.", "ZALDELIA_LT_CHUYENCOS", "Chuyển điểm cũ"),
                G.Step("Chỉ sửa cao độ, chưa chuyển: Cao độ theo chữ → chọn vùng → Z0 (chỉ điểm cao độ 0) / Lech (mọi điểm lệch chữ) / Kiemtra (chỉ báo cáo). Mỗi chữ chỉ cho một điểm; tìm trong bán kính 3 lần cỡ chữ; đọc được chữ TCVN3, dấu phẩy, \"Cos 45.2\", \"H=45.2\". Điểm thiếu chữ / chữ mơ hồ khoanh đỏ, liệt kê trên bảng ZALDELIA — nháy đúp để zoom. Không xóa gì; U để hoàn tác.", "ZALDELIA_LT_COSCHU", "Cao độ theo chữ"),
                G.Step("Muốn giữ nguyên cos khi di chuyển (vd dời điểm cho dễ đọc): tắt tự cập nhật, xong bật lại.", "ZALDELIA_LT_TUCOS", "Bật / tắt"),
                G.Step("Chữ cao độ luôn quay lên hướng Bắc: sau ROTATE, MIRROR hay phá khối đã xoay, điểm tự về hướng Bắc, toạ độ và cao độ giữ nguyên."),
                G.Step("Điểm cos luôn hiện cao độ; số thứ tự (phía trên) và mã điểm (ngay dưới điểm) bật khi cần, tắt khi không cần — áp cho cả bản vẽ, điểm nhập / chuyển sau theo luôn. Cũng tick được trong Thiết lập điểm cos.", "ZALDELIA_LT_NHANCOS", "Hiện STT / mã"),
                G.Step("In bản đồ tỷ lệ khác: Cỡ chữ theo tỷ lệ → gõ tỷ lệ (vd 2000) → chữ cao độ mọi điểm cos đổi ngay, cao 2 mm trên giấy (1:500 = 1, 1:1000 = 2, 1:2000 = 4, 1:5000 = 10); gõ C để nhập cỡ tay. Điểm nhập / chuyển sau theo cỡ này.", "ZALDELIA_LT_COCHUCOS", "Cỡ chữ theo tỷ lệ"),
                G.Tip("Sửa tay số cos đang hiện (phần nguyên / số lẻ) hoặc thuộc tính CAODO (Properties / ATTEDIT / nháy đúp) → điểm tự dời đúng cao độ đó, CAODO và chữ cos khớp nhau. Sửa STT, mã điểm: ATTEDIT hoặc Properties."),
                G.Tip("U / UNDO hoàn tác cả lệnh lẫn phần cập nhật cao độ trong một bước."),
                G.Warn("Máy KHÔNG cài ZALDELIA CAD: điểm vẫn hiện, sửa, in bình thường nhưng KHÔNG tự cập nhật cao độ. Mở lại ở máy có ZALDELIA CAD, dòng lệnh báo số điểm đã bị di chuyển — chạy Cập nhật cos để tính lại. Không EXPLODE điểm cos (mất thuộc tính)."),
            ]),
        new GuideTopic(domain, "Gợi ý cao độ khi trỏ / bắt điểm",
            "Hiện \"Z = …\" cạnh con trỏ; bắt điểm được vào điểm đo của phần mềm cũ.",
            [
                G.P("AutoCAD không hiện cao độ khi bắt Endpoint, ô toạ độ dưới đáy màn hình là toạ độ con trỏ (Z luôn 0). ZALDELIA CAD bật sẵn gợi ý cao độ: một ô nhỏ \"Z = 3.403\" hiện cạnh con trỏ."),
                G.Step("Lúc không chạy lệnh: rê chuột vào đỉnh đường 3D (3DPOLY), polyline / LINE có cao độ, POINT, điểm cos, block cao độ, điểm đo của phần mềm cũ → hiện Z của đỉnh gần con trỏ nhất (trong ô bắt điểm APERTURE). Đỉnh 3DPOLY có Z = 0 vẫn hiện \"Z = 0.000\" — thường là đỉnh quên gán cao độ."),
                G.Step("Trong lệnh vẽ (3DPOLY, LINE, MOVE…): bật bắt điểm (F3) Endpoint / Node / Insertion, con trỏ bắt vào điểm nào thì hiện Z của điểm đó."),
                G.Step("Bản đồ biên tập ở phần mềm cũ: điểm đo (layer kiểu \"Do cao\") là đối tượng proxy, máy không cài phần mềm đó thì AutoCAD không bắt điểm được. Khi gợi ý cao độ bật, ZALDELIA CAD cho bắt Endpoint / Node / Insertion vào tâm điểm đo với đúng cao độ — vẽ 3DPOLY qua điểm cos cũ ra cao độ thật."),
                G.Step("Bật / tắt (nhớ cho lần mở AutoCAD sau); đang trong lệnh gõ 'ZALDELIA_GOIYZ.", "ZALDELIA_GOIYZ", "Bật / tắt"),
                G.Tip("Số lẻ theo Thiết lập điểm cos, ít nhất 3 số (mm) để không làm tròn mất cao độ mốc."),
                G.Step("Muốn có điểm cos ZALDELIA lâu dài (bắt điểm, dựng bề mặt, sửa được ở mọi máy, cả máy chưa cài ZALDELIA CAD): chuyển điểm cũ sang điểm cos ZALDELIA.", "ZALDELIA_LT_CHUYENCOS", "Chuyển điểm cũ"),
            ]),
    ];

    /// <summary>
    /// Title of the first topic that SectionTopics builds, kept as a public constant so this exact
    /// string is stored in one place. Any comparison by title must use this constant and not a copy
    /// of the text. Otherwise an edit to the wording would stop such a comparison from matching.
    /// </summary>
    public const string SectionTopic = "Mặt cắt & khối lượng đào / đắp: từ đầu đến cuối";

    /// <summary>
    /// Private helper whose only use is the spread inside Topics, so its topics appear only in that
    /// sequence, after the 3D viewing topic, and never in PointTopics. Every topic here uses the
    /// shared domain label D. The first topic uses SectionTopic as its title. Its headings number
    /// the five workflow steps from surfaces to volumes and tables. The last topic includes a step
    /// that passes null as its command with the caption "Làm ngay". All other steps either name a
    /// command or pass no command argument at all.
    /// </summary>
    private static IEnumerable<GuideTopic> SectionTopics() =>
    [
        new GuideTopic(D, SectionTopic,
            "Quy trình 5 bước trong cửa sổ \"Hệ tuyến & mặt cắt\": bề mặt → hệ tuyến → vẽ mặt cắt (tờ in như mẫu T9) → kế hoạch → khối lượng & bảng.",
            [
                G.P("Mọi thông số nhập trong cửa sổ — dòng lệnh chỉ còn bấm chọn trên bản vẽ (chọn trục, bấm điểm). Bấm xong, cửa sổ tự mở lại đúng chỗ đang làm. Thanh 5 bước trên cùng cửa sổ cho biết bản vẽ đã làm tới đâu: bước xong có dấu ✓ xanh, bấm vào bước nào là làm bước đó."),
                G.Step("Trên Ribbon (ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song) bấm nút to \"Hệ tuyến & mặt cắt\". Bên trái là các hệ tuyến của bản vẽ, bên phải là 3 thẻ của hệ đang chọn: Tuyến · Thông số hệ · Mặt cắt & khối lượng.", "ZALDELIA_LT_QLTUYEN", "Mở cửa sổ"),
                G.H("1. Bề mặt"),
                G.Step("Mỗi kỳ đo một bề mặt: hiện trạng đầu kỳ, cuối kỳ (hoặc kế hoạch, thiết kế). Chưa có thì bấm bước 1 hoặc \"Tạo bề mặt\".", "ZALDELIA_LT_TAO", "Tạo bề mặt"),
                G.H("2. Hệ tuyến"),
                G.Step("Bấm \"＋ Hệ theo trục…\" rồi chỉ cần \"Chọn trục trên bản vẽ\" (polyline / line dọc khu cần cắt, theo chiều tăng lý trình) hoặc \"Vẽ trục mới\" (bấm các điểm): ZALDELIA tạo tuyến và vẽ mặt cắt ngay — bề mặt trước / sau chọn sẵn (hệ vẽ gần nhất, rồi theo tên: Nguyên thổ / đầu kỳ / T4 là trước; Hiện trạng / cuối kỳ / T9 là sau), khoảng cách 20 m (TT 34/2018: ≤ 20 m ở 1:1000, ≤ 10 m ở 1:500), rồi bấm một điểm trên bản vẽ để đặt mặt cắt (Enter = tự đặt bên phải vùng bề mặt, dưới các hệ đã vẽ).", "ZALDELIA_LT_TUYEN", "Tạo hệ tuyến"),
                G.Step("Bề rộng tuyến: \"Tự động\" (mặc định) — máy dò vùng hai bề mặt chênh ≥ 1 m (đào / đắp) dọc từng tuyến, cả hệ dùng chung bề rộng đủ phủ vùng đó (+10 m), tuyến nào cần dài hơn vẫn kéo dài; không phải vẽ biên. \"Cố định trái / phải\" cho tuyến đường, mương. \"Tới biên tính\": chọn polyline KÍN — tuyến cắt tới biên, diện tích chỉ tính phần trong biên; máy tự thêm tuyến đầu / cuối sát mép biên nên khối lượng phủ đủ cả biên.", "ZALDELIA_LT_TUYEN", "Tạo hệ tuyến"),
                G.Step("CHIA THEO BIÊN (vẽ biên trước): vẽ biên khu cần tính (polyline KÍN, đa giác bất kỳ) rồi \"Chọn trục trên bản vẽ\" → bấm vào biên. Máy tự nhận hai cạnh ở hai đầu vùng làm tuyến đầu / tuyến cuối (đầu bo cong thì tuyến đi theo cung), trục nối trung điểm hai cạnh, tuyến giữa song song cách đúng khoảng cách tuyến (khoảng sát tuyến cuối lẻ), cắt tới biên — cả vùng trong biên đều nằm giữa các mặt cắt, không sót. Nhận rõ thì tạo luôn; biên khó (đầu nhọn, cạnh không rõ) thì vẽ tạm cạnh đỏ cho xem, Enter = đúng, \"Chonlai\" = bấm gần hai cạnh khác.", "ZALDELIA_LT_TUYEN", "Tạo hệ tuyến"),
                G.Tip("Máy nhận sai cạnh đầu / cuối: cửa sổ Hệ tuyến → chọn hệ → Thông số hệ → \"Chọn lại cạnh đầu / cuối…\" → bấm gần hai cạnh → \"Dựng lại tuyến\". Kéo sửa đỉnh biên rồi \"Dựng lại tuyến\" thì tuyến chia lại theo biên mới. Đổi chiều đánh số: \"Đảo chiều trục\" trong Tùy chọn khác."),
                G.Tip("Tên hệ, lý trình từ / đến, đặt tên tuyến, tỷ lệ, kiểu trình bày, mẫu thông số: mục \"Tùy chọn khác\" (gập sẵn). Bỏ tick \"Vẽ mặt cắt ngay\" nếu chỉ muốn tạo tuyến."),
                G.Step("Cần thêm tuyến ở chỗ đặc biệt (mép moong, chỗ gãy): \"＋ Tuyến lẻ…\" — vào nhóm tuyến lẻ hoặc thẳng vào hệ theo trục (xếp đúng thứ tự lý trình).", "ZALDELIA_LT_TUYENLE", "Thêm tuyến lẻ"),
                G.H("3. Vẽ mặt cắt"),
                G.Step("Thẻ \"Mặt cắt & khối lượng\" → \"Vẽ mặt cắt…\". Hộp thoại chỉ một trang gọn, đủ cho việc thường ngày: hệ tuyến · bề mặt TRƯỚC / SAU (đào tô đỏ, đắp tô xanh) · cách tính (\"Chóp cụt mọi khoảng\" hoặc \"Theo TT 34/2018\") · mẫu trình bày (Khung đều / Theo bề rộng tuyến) · tỷ lệ · số mặt cắt / hàng · tick \"Xếp vào tờ in\" + khổ giấy · mẫu bảng KL (Bảng thông dụng / Bảng TT 34) · hệ số K thực bóc.", "ZALDELIA_LT_MATCAT", "Vẽ mặt cắt"),
                G.Tip("Hệ số K đắp sửa một lần là nhớ: hệ tuyến mới, khối lượng, mặt cắt vẽ sẵn lần sau tự điền K đó; hệ tuyến cũ đã có K riêng giữ nguyên."),
                G.Step("Cần chỉnh thêm thì bấm \"Tùy chọn thêm\" (gập sẵn, lần sau nhớ mở / gập) — các thẻ con: Bề mặt & tuyến (tick kỳ cần vẽ, \"Chỉ vẽ tuyến\", giới hạn KH năm / thiết kế) · Khối lượng (khối ven rìa TT 34, bảng khi không xếp tờ) · Trình bày (phóng đứng, lưới cao độ, mức tầng) · Kiểu trình bày · Tờ in (lề, khung tên, Layout) · Bảng dưới MC · Lỗ khoan. Ô sai thì hộp tự mở đúng thẻ con có lỗi."),
                G.Step("Kiểu mặt cắt (trang chính hộp, hàng đầu phần Trình bày): ① Thẻ số liệu góc mặt cắt — ô màu đúng màu tô + \"Diện tích đào / Diện tích đắp\" ở góc phải; ② Bảng diện tích dưới mặt cắt — thước cao độ cả hai mép khung, dưới dải cao độ / khoảng cách có bảng \"Diện tích đào (m²) | số\", \"Diện tích đắp (m²) | số\" với ô màu đúng màu tô. Cả hai kiểu giữ tô đào / đắp; muốn thêm dòng khối lượng tới mặt cắt sau: Tùy chọn thêm → Kiểu trình bày.", "ZALDELIA_LT_MATCAT", "Vẽ mặt cắt"),
                G.Step("Mẫu trình bày \"Khung đều\" (mặc định): mọi mặt cắt của hệ cùng cỡ khung (theo tuyến dài nhất), đường địa hình đặt đúng vị trí dọc tuyến nên cùng một chỗ thẳng hàng giữa các mặt cắt; dải số liệu chạy suốt khung, hàng khoảng cách tính từ mép trái khung. Mặt cắt không có khối lượng (tuyến ngắn ở mũi biên) vẫn đủ khung, tiêu đề, ô diện tích 0,00 — không co thành vạch, chữ không đè nhau. \"Theo bề rộng tuyến\": khung dài bằng tuyến như trước, tuyến quá ngắn thì khung tự nới tới bề rộng tối thiểu."),
                G.Step("Bấm \"Tính thử\" để xem diện tích đào / đắp từng mặt cắt và khối lượng ngay trong hộp (chưa vẽ gì) — sai bề mặt, sai công thức thấy ngay."),
                G.Step("Bấm \"Vẽ mặt cắt\" rồi bấm một điểm trên bản vẽ làm góc trên trái (Enter = chỗ lần vẽ trước). \"Chỗ đặt\" trong hộp còn: đúng chỗ lần trước, bên phải vùng bề mặt."),
                G.P("Tick \"Xếp vào tờ in\" ở trang chính thì mặt cắt xếp lưới đều trong khung đôi đúng khổ giấy như mẫu T9.2026, mỗi mặt cắt có ô \"Diện tích đào / Diện tích đắp\", bảng chi tiết đặt dưới tờ, bảng theo mức đặt vào ô trống, mỗi tờ một Layout để in PDF. Không vẽ khung tên — chừa ô góc dưới phải để dán khung tên của đơn vị."),
                G.H("Kiểu trình bày (bình đồ + mặt cắt)"),
                G.Step("Hộp Vẽ mặt cắt → \"Tùy chọn thêm\" → thẻ \"Kiểu trình bày\": chọn kiểu có sẵn — Gọn để in (ít chữ, thẻ số liệu góc phải, tô nhạt), Đầy đủ để kiểm (tiêu đề, lý trình, tỷ lệ, gạch chéo, khối lượng tới mặt cắt sau), Trình bày báo cáo (nét dày, nền mờ, chữ to), Bảng dưới mặt cắt (kiểu ②: thước hai mép, bảng diện tích có ô màu) — rồi chỉnh từng mục.", "ZALDELIA_LT_MATCAT", "Vẽ mặt cắt"),
                G.Step("Trên bình đồ: đường bao hệ tuyến (theo đầu tuyến hoặc chữ nhật theo trục, nền mờ để nổi trên bản đồ dày đồng mức), nét tuyến liền / đứt / gạch chấm, ký hiệu cắt (vạch đậm + mũi tên hướng nhìn), tên hai đầu / một đầu / cách n tuyến, nhãn hệ tuyến (số tuyến, khoảng cách, bề mặt trước → sau)."),
                G.Step("Mỗi mặt cắt: kiểu và vị trí tiêu đề, dòng phụ (lý trình, tỷ lệ, than, ghi chú), diện tích bằng thẻ số liệu / bảng / dòng chữ (kèm khối lượng tới mặt cắt sau), tô đào đắp gạch chéo / tô đặc nhạt / chỉ viền / không tô. Xếp: theo hàng hoặc theo cột, lý trình giảm dần (số mặt cắt / hàng ở trang chính)."),
                G.Step("Đường dóng: \"Hai đầu mút đường địa hình\" (mặc định — đầu đường nằm giữa khung thì dóng thẳng xuống đáy khung; dải số liệu luôn kín 4 cạnh), \"Thêm ở mọi vị trí ghi số\" (dóng từ điểm cao nhất xuống ở mỗi lý trình) hoặc \"Không vẽ\". Trong dải số liệu đường dóng chỉ là vạch ngắn ở đầu mỗi hàng — không kẻ xuyên chữ số. Chữ số luôn nằm ngang: hai lý trình sát nhau (vd 80 và 87,3) thì chữ tự dịch sang cạnh, quá chật thì nhỏ lại, không chồng nhau."),
                G.Step("Lưu thành kiểu để dùng lại (xuất / nhập cùng Mẫu thông số). Đổi kiểu cho hệ đã vẽ: nút \"Kiểu trình bày\" — vẽ lại tại chỗ, số liệu giữ nguyên.", "ZALDELIA_LT_KIEUMC", "Kiểu trình bày"),
                G.Step("Khung & lưới: lưới cao độ đủ / chỉ vạch ở mép / không, thước cao độ trái / phải / hai bên, bật / tắt dải số liệu, màu + độ dày đường bề mặt trước / sau. Xếp: ô đều (thẳng hàng) hoặc ô sát theo cỡ từng mặt cắt (đỡ giấy), khoảng hở ngang / dọc riêng; \"Chú giải chung\" đặt một bảng ký hiệu mỗi tờ."),
                G.Step("Hình \"Xem trước\" ở đầu thẻ Kiểu trình bày vẽ một mặt cắt mẫu theo đúng lựa chọn đang nhập — chỉnh tới khi vừa ý rồi mới vẽ. \"Xuất kiểu…\" / \"Nhập kiểu…\" để gửi kiểu cho máy khác."),
                G.Tip("Hệ tuyến tạo trước bản 2.9 giữ nguyên cách vẽ cũ (kiểu \"Như bản trước 2.9\") cho tới khi chọn kiểu khác."),
                G.H("4. Kế hoạch trên mặt cắt (khi không có bề mặt kế hoạch)"),
                G.Step("Vẽ đường kế hoạch ngay trên mặt cắt (bấm điểm hoặc gõ khoảng cách, cao độ); diện tích, khối lượng, bảng tính lại ngay. Để trống bề mặt SAU ở trang chính hộp Vẽ mặt cắt.", "ZALDELIA_LT_KHMC", "Kế hoạch trên MC"),
                G.H("5. Khối lượng & bảng"),
                G.Step("Khối lượng giữa 2 bề mặt bằng TIN (theo mức, tách than / đất đá, đối chiếu với mặt cắt), bộ bảng + Excel + dòng ký. Ô \"Cao chữ bảng\" ngay trong hộp.", "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
                G.H("Sửa và cập nhật"),
                G.Step("Kéo sửa / xóa tuyến trên bình đồ, sửa bề mặt hoặc kế hoạch → \"Cập nhật MC đã cũ\" (cửa sổ) hoặc nút \"Cập nhật MC\": chỉ vẽ lại mặt cắt đã cũ tại chỗ cũ, bảng khối lượng cập nhật theo. Cột \"CŨ\" trong danh sách hệ cho biết còn bao nhiêu mặt cắt cũ.", "ZALDELIA_LT_CAPNHATMC", "Cập nhật MC"),
                G.Warn("\"Tuyến nằm ngoài các bề mặt\": tuyến không cắt qua vùng có bề mặt — kiểm tra bề rộng trái / phải, ranh giới bề mặt."),
                G.Warn("\"Mặt cắt lớn nhất … không vừa khổ\": tờ in quá nhỏ ở tỷ lệ đang chọn — chọn khổ lớn hơn, đổi hướng giấy, tỷ lệ nhỏ hơn hoặc giảm bề rộng tuyến."),
                G.Tip("Số tuyến đánh ngược chiều mong muốn: \"Sửa thông số\" → tick \"Đảo chiều trục\" → \"Dựng lại tuyến\" (kế hoạch trên mặt cắt của tuyến cùng tên được giữ)."),
                G.Tip("Cách tính: \"Chóp cụt mọi khoảng\" (mặc định hệ mới — V = h/3·(S1 + S2 + √(S1·S2)) mọi khoảng, cả đào lẫn đắp, không khối ven rìa; muốn so khớp số với phần mềm khác thì dùng đúng trục / tuyến và biên của nó) hoặc \"Theo TT 34/2018\" (S nhỏ / S lớn > 2/3 → trung bình cộng, còn lại chóp cụt, có khối ven rìa). Đổi cách tính rồi Tính thử / Vẽ: bảng khối lượng, nhãn trên mặt cắt và tổng trên dòng lệnh đổi theo. Hệ cũ dùng kiểu khác (trung bình cộng, 40 %, tự nhập) tự đổi sang kiểu gần nhất."),
                G.Tip("Mặt cắt đúng TT 34/2018: chọn cách tính \"Theo TT 34/2018\", rồi \"Tùy chọn thêm\" → Trình bày → nút \"Thông số TT 34\" (1:1000, phóng đứng ×1, lưới cao độ 20 m, có ven rìa) hoặc nạp mẫu \"Nghiệm thu TT 34\" (kèm Bảng TT 34)."),
            ]),
        new GuideTopic(D, "Hệ tuyến: tạo, sửa thông số, dựng lại, quản lý tuyến",
            "Cửa sổ hệ tuyến theo trục và thẻ Tuyến / Thông số hệ của cửa sổ quản lý.",
            [
                G.H("Tạo hệ theo trục"),
                G.Step("Mở cửa sổ \"Hệ tuyến & mặt cắt\" (nút Hệ tuyến, hoặc chọn sẵn polyline trục rồi bấm nút — đường đang chọn thành trục luôn). Phần chính chỉ có: trục · bề mặt trước / sau (chọn sẵn) · khoảng cách + bề rộng (mặc định Tự động). Chọn / vẽ xong trục là có tuyến và mặt cắt.", "ZALDELIA_LT_TUYEN", "Tạo hệ tuyến"),
                G.P("Mục \"Tùy chọn khác\" (bấm để mở) — Mẫu thông số: chọn mẫu có sẵn (Nghiệm thu TT 34 — 1:1000 cách 20 m; 1:500 cách 10 m; thăm dò 1:2000 cách 50 m) hoặc mẫu tự lưu → \"Nạp mẫu\". Nhập xong muốn dùng lại: gõ tên ở ô \"Lưu thông số đang nhập thành mẫu\" → \"Lưu mẫu\" (lưu ở %AppData%\\DraneVik\\mau-matcat.json)."),
                G.P("Trục: \"Chọn trục trên bản vẽ\" hoặc \"Vẽ trục mới\" (bấm các điểm, Enter để xong — trục lưu trên layer MC-TRUC, kéo sửa được). Tuyến đánh số từ đầu trục; trục vẽ ngược thì tick \"Đảo chiều trục\"."),
                G.P("Lý trình từ / đến: chỉ đặt tuyến trên một đoạn trục (0 = tới cuối trục). \"Thêm tuyến ở cuối trục\": khi đoạn cuối không tròn bước. \"Thêm tuyến tại mỗi đỉnh gãy\": tuyến tại đỉnh vuông góc với đường phân giác của hai đoạn trục."),
                G.P("Đặt tên: tiền tố + số đầu + bước (vd MC1, MC2… hoặc T10, T15…), dấu đầu cuối (1 … 1'), hoặc theo lý trình (Km0+020). Dòng \"Tên tuyến\" cho xem trước."),
                G.Step("\"Xem trên bản vẽ\": cửa sổ ẩn, tuyến hiện nét vàng tạm (chưa lưu), Enter để quay lại; ưng ý thì \"Tạo hệ tuyến\"."),
                G.H("Sửa hệ đã có"),
                G.Step("Cửa sổ quản lý → chọn hệ → thẻ \"Thông số hệ\" → \"Sửa thông số / dựng lại tuyến…\" (hoặc nháy đúp tên hệ). Đổi khoảng cách, bề rộng, lý trình, tên → \"Dựng lại tuyến\": tuyến mới cùng tên tuyến cũ giữ đường kế hoạch / hiệu chỉnh tay trên mặt cắt; mặt cắt đã vẽ được vẽ lại tại chỗ cũ.", "ZALDELIA_LT_QLTUYEN", "Mở cửa sổ"),
                G.P("Đổi tên hệ: tuyến trên bình đồ, mặt cắt, bảng, Layout tờ in đổi theo. Xóa hệ: xóa tuyến ZALDELIA vẽ, mặt cắt, bảng, Layout tờ in; polyline do bạn vẽ giữ nguyên (U để hoàn tác)."),
                G.H("Thẻ Tuyến"),
                G.P("Danh sách tuyến: tên, lý trình, chiều dài, phương vị, đã có mặt cắt, có kế hoạch, nguồn (ZALDELIA vẽ / polyline của bạn). Chọn một hoặc nhiều dòng (Ctrl / Shift):"),
                G.P("Phóng tới (hoặc nháy đúp) · Thêm tuyến lẻ · Xóa tuyến · Đổi tên tuyến · Đánh số lại (theo thứ tự lý trình và cách đặt tên của hệ) · Đảo chiều (trái ↔ phải; kế hoạch trên mặt cắt lật theo). Hệ đã có mặt cắt thì mặt cắt được vẽ lại tự động."),
                G.Tip("Màu tuyến: mỗi hệ một màu (ô màu đầu dòng) để tuyến cùng số của các hệ khác nhau không lẫn trên bình đồ."),
            ]),
        new GuideTopic(D, "Tuyến lẻ: 5 cách thêm tuyến",
            "Thêm tuyến mặt cắt đơn lẻ vào nhóm tuyến lẻ hoặc vào hệ theo trục.",
            [
                G.Step("Mở cửa sổ \"Thêm tuyến lẻ\" (nút Tuyến lẻ, hoặc \"＋ Tuyến lẻ…\" trong cửa sổ quản lý).", "ZALDELIA_LT_TUYENLE", "Thêm tuyến lẻ"),
                G.P("Thêm vào: nhóm tuyến lẻ có sẵn, \"＋ Nhóm tuyến lẻ mới\" (đặt tên nhóm), hoặc một hệ theo trục — lý trình tuyến mới = hình chiếu tâm tuyến lên trục, xếp đúng thứ tự."),
                G.P("Cách tạo: (1) bấm 2 điểm, đầu TRÁI trước (nhìn theo chiều tăng lý trình); (2) chọn polyline / line có sẵn — chọn nhiều đường một lần; (3) nhập toạ độ đầu – cuối (X = Bắc, Y = Đông); (4) vuông góc với một đường (trục, mép tầng…) tại điểm bấm, dài trái / phải tuỳ ý; (5) song song, cách một tuyến có sẵn d m (bấm tuyến gốc rồi bấm về phía đặt)."),
                G.P("Tên: trống = tự đánh số theo cách đặt tên của hệ. \"Thêm liên tục\": xong một tuyến bấm tiếp tuyến sau, Enter / Esc để về cửa sổ — cửa sổ báo các tuyến vừa thêm."),
                G.Tip("Hệ đã có mặt cắt: thêm tuyến xong bấm \"Vẽ mặt cắt\" (đúng chỗ lần trước) để có mặt cắt của tuyến mới và khối lượng tính lại."),
            ]),
        new GuideTopic(D, "Tờ mặt cắt để in (như mẫu T9.2026)",
            "Xếp các mặt cắt vào tờ có khung theo khổ giấy, ô diện tích, bảng chi tiết, bảng theo mức, Layout từng tờ.",
            [
                G.Step("Hộp Vẽ mặt cắt → trang chính: tick \"Xếp vào tờ in\", chọn khổ giấy, hướng. Lề, khoảng hở, chỗ chừa khung tên, bảng trên tờ, Layout: \"Tùy chọn thêm\" → thẻ Tờ in.", "ZALDELIA_LT_MATCAT", "Vẽ mặt cắt"),
                G.P("Khổ giấy A0 … A4, đứng / ngang; lề giấy → khung ngoài, khung ngoài → khung trong (mm); khoảng hở giữa các mặt cắt. Tỷ lệ lấy ở ô Tỷ lệ trang chính: dòng xám cho biết tờ to bao nhiêu mét trên bản vẽ. ZALDELIA đo mọi mặt cắt, lấy ô lưới bằng mặt cắt lớn nhất, tự tính số cột / hàng; nhiều mặt cắt thì sang tờ 2, 3… (xếp sang phải)."),
                G.P("Ô \"Số mặt cắt / hàng\" ở trang chính (0 = tự động): dòng xám dưới hàng Tờ in báo khổ đang chọn vừa tối đa bao nhiêu mặt cắt / hàng (ước theo tuyến dài nhất). Chọn nhiều hơn thì bớt số, đổi Ô xếp sang \"Ô sát\", giảm khoảng hở hoặc chọn khổ lớn hơn."),
                G.P("Ô \"Diện tích đào / Diện tích đắp\" dưới mỗi mặt cắt như mẫu T9 (2 số lẻ)."),
                G.P("Bảng chi tiết đặt ngay dưới tờ đầu (không xếp tờ thì đặt trên dãy mặt cắt), 2 mẫu: \"Bảng thông dụng\" — Tên MC | Khoảng cách | Diện tích đào | Diện tích đắp | Khối lượng đào | Khối lượng đắp | Khối lượng thực bóc, dòng mặt cắt ghi diện tích, dòng xen giữa ghi khoảng cách + thể tích, mọi số 2 số lẻ, dòng Tổng; Thực bóc = V đào − V đắp / K (K trống = 1); dưới bảng 1–2 dòng ghi cách tính + căn cứ. \"Bảng TT 34\" — từng cặp Từ MC / Đến MC (theo mẫu bảng ZALDELIA_LT_MAUBANG), dưới bảng ghi đủ căn cứ Thông tư, công thức."),
                G.P("Bảng theo mức (phương pháp mặt cắt) đặt vào ô trống của tờ cuối; không vừa thì đặt cạnh bảng chi tiết. Mức gốc / cao mỗi mức nhập ở thẻ con Tờ in."),
                G.P("Không vẽ khung tên: ô \"Chừa chỗ khung tên rộng × cao (mm)\" (mặc định 180 × 60) giữ trống góc dưới phải mỗi tờ để dán khung tên của đơn vị."),
                G.P("\"Tạo Layout cho từng tờ\": Layout \"MC <tên hệ> - Tờ 1\"… máy in DWG To PDF, khổ đã chọn, khung nhìn khóa đúng tỷ lệ. Dán khung tên vào Layout rồi in / ghép PDF bằng phần In ấn."),
                G.Tip("Vẽ lại cả hệ: tờ, bảng vẽ lại theo số liệu mới; Layout đã có (đã dán khung tên) chỉ được dời khung nhìn, không tạo lại. Đổi khổ giấy thì Layout tạo lại."),
                G.Tip("Sửa kế hoạch trên mặt cắt / cập nhật mặt cắt: bảng chi tiết và bảng theo mức trong tờ tự cập nhật đúng chỗ."),
            ]),
        new GuideTopic(D, "Mẫu thông số mặt cắt, Tính thử, chỉ vẽ một phần hệ",
            "Dùng lại thông số trình bày / tờ in, xem khối lượng trước khi vẽ.",
            [
                G.Step("Hộp Vẽ mặt cắt → dòng \"Mẫu thông số\" trên cùng: chọn mẫu → nút \"Mẫu ▾\" → \"Nạp mẫu đang chọn\" (điền tỷ lệ, lưới, cách tính, mức, tờ in — không đổi bề mặt). Cùng nút ▾: \"Lưu thông số đang nhập thành mẫu…\", \"Xuất… / Nhập…\" chia sẻ tệp mẫu cho máy khác, \"Xóa mẫu\".", "ZALDELIA_LT_MATCAT", "Vẽ mặt cắt"),
                G.P("Mẫu có sẵn: \"Nghiệm thu TT 34 — 1:1000, tờ A1 như mẫu T9\", \"Nghiệm thu TT 34 — 1:500, tờ A1\", \"Mặt cắt rời (không xếp tờ) — như bản trước\"."),
                G.Step("\"Tính thử\": bảng diện tích từng mặt cắt + khoảng cách + thể tích (kiểu T9), tổng đào / đắp, tuyến ngoài bề mặt, cảnh báo TT 34 — không vẽ gì vào bản vẽ."),
                G.Step("\"Chỉ vẽ tuyến\" (Tùy chọn thêm → Bề mặt & tuyến): vd 1-10, 15, 20-25 — chỉ vẽ và tính các tuyến này (khối lượng giữa các tuyến được vẽ). Trống = tất cả.", null, "Làm ngay"),
            ]),
    ];
}
