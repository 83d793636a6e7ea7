/*
 * Builds a single lesson definition once, in a static field. It has eight ordered steps that take
 * a demo open pit from importing second-period survey points, through building one surface per
 * period and checking data, to laying out section lines, drawing sections, computing the volume
 * between periods and recording acceptance. Each step carries a key, a title, a command name, a
 * short goal, detailed dialog instructions, further positional values and a reference note.
 * LessonProgress matches step keys against project checks and stored progress, so the keys must
 * stay unique and unchanged.
 */
namespace DraneVik.Plugin.Features.Learning.Logic;

/// <summary>Bài 1 "Từ điểm đo đến nghiệm thu" (Khối lượng): toàn bộ quy trình trên moong demo.</summary>
public static class OpenPitLesson1Def
{
    /// <summary>
    /// The lesson record takes this key as its first field, so other code can name the lesson
    /// without reaching the instance.
    /// </summary>
    public const string Key = "LT1";

    /// <summary>
    /// Step order is meaningful. Current walks the steps in array order, and the instruction texts
    /// refer to steps by number: bemat1 and bemat2 are called steps 2–3, and the hetuyen text says
    /// placing sections right away completes step 6 (matcat). Reordering or inserting steps would
    /// make those references point at the wrong steps. Only kiemtra is optional, so IsComplete
    /// finishes the lesson without it, and Current passes it over once any later required step is
    /// done. Later steps assume the surfaces are named exactly as in bemat1 and bemat2. The volume
    /// step warns that an area above 100 ha means no boundary was picked.
    /// </summary>
    public static readonly LessonDef Lesson = new(
        Key, "Khối lượng", 1, "Từ điểm đo đến nghiệm thu",
        "Trên moong demo (dáng moong lộ thiên thật, số liệu đã ẩn danh) có sẵn đợt đo cuối tháng 8: nhập điểm đo cuối tháng 9, " +
        "dựng bề mặt 2 kỳ, kiểm số liệu, lập hệ tuyến và mặt cắt, tính khối lượng bóc giữa 2 kỳ rồi nghiệm thu theo TT 34/2018/TT-BCT. " +
        "Cuối bài so khối lượng anh/chị tính với đáp số của bộ số liệu.", 30,
        new LessonStep[]
        {
            new("nhapdiem",
                "Nhập điểm đo kỳ 2 (T9-2026) lên bản đồ",
                "ZALDELIA_LT_NHAPDIEM", "Nhập tệp điểm máy đo cuối tháng 9 nằm cạnh tệp demo.",
                "Chọn tệp .txt cùng tên với tệp demo, trong thư mục Documents\\ZALDELIA CAD Demo (hộp chọn tệp tự mở sẵn thư mục này) → hộp \"Nhập điểm máy đo\" báo số điểm, cột đã nhận → Không (chỉ vẽ điểm vào layer TD-DIEM_COS, không tạo bề mặt — bước 2–3 dựng riêng từng kỳ).",
                "lt.bemat", 0, Cite: "TCVN 10673:2015 mục 4.4"),
            new("bemat1",
                "Tạo bề mặt kỳ 1 \"T8-2026\"",
                "ZALDELIA_LT_TAO", "Dựng mô hình địa hình cuối tháng 8 từ điểm và đường mép / chân tầng kỳ 1 có sẵn.",
                "Tên: T8-2026. Bảng DỮ LIỆU: cột ĐIỂM chỉ tick DEMO-KY1-DIEM, cột ĐƯỜNG GÃY chỉ tick DEMO-KY1-MEP (bỏ tick DEMO-KY2-MEP và TD-DIEM_COS — đó là kỳ 2). Mẹo: tắt layer kỳ 2 trên bản vẽ trước khi mở hộp thì hộp chỉ tick layer đang bật. BỎ TICK \"Vẽ tam giác (mặt 3D tô màu)\" ở cuối hộp — mặt tam giác che kín bản đồ, các bước sau bấm chọn đường sẽ trúng mặt tam giác (cần xem thì Xem 3D). Mục \"Thông số — khoảng cao đều…\": Khoảng cao đều (m) = 5 → Lưu và dựng bề mặt.",
                "lt.bemat", 1, Cite: "TCVN 10673:2015 mục 4.4"),
            new("bemat2",
                "Tạo bề mặt kỳ 2 \"T9-2026\"",
                "ZALDELIA_LT_TAO", "Dựng mô hình cuối tháng 9 từ điểm vừa nhập và đường mép / chân tầng kỳ 2.",
                "Tên: T9-2026. Cột ĐIỂM chỉ tick TD-DIEM_COS, cột ĐƯỜNG GÃY chỉ tick DEMO-KY2-MEP; không tick layer kỳ 1 (DEMO-KY1-…). BỎ TICK \"Vẽ tam giác (mặt 3D tô màu)\" ở cuối hộp — mặt tam giác che kín bản đồ, các bước sau bấm chọn đường sẽ trúng mặt tam giác (cần xem thì Xem 3D). Mục \"Thông số — khoảng cao đều…\": Khoảng cao đều (m) = 5 → Lưu và dựng bề mặt.",
                "lt.bemat", 3, Cite: "Mỗi kỳ là một bề mặt riêng để so sánh, tính khối lượng"),
            new("kiemtra",
                "Kiểm tra số liệu kỳ 2, xử lý điểm sai rồi Cập nhật",
                "ZALDELIA_LT_KIEMTRA", "Tệp điểm kỳ 2 cố ý có điểm sai (cao độ 0, điểm vọt cao, điểm trùng). Kiểm tra, xóa (hoặc sửa cao độ) điểm sai trên bản vẽ, rồi Cập nhật bề mặt.",
                "Chọn bề mặt T9-2026 trong bảng ZALDELIA rồi bấm Kiểm tra số liệu trên bảng (bấm từ Ribbon thì dòng lệnh hỏi bề mặt: chọn số của T9-2026) (mật độ điểm tự kiểm theo tỷ lệ bình đồ). Danh sách lỗi hiện ở bảng ZALDELIA (nháy đúp để phóng tới): xóa điểm cao độ 0 và điểm đột biến → ZALDELIA Bản đồ › Bản đồ › Bề mặt & đồng mức › Cập nhật. Mục \"Mật độ / vùng thưa\" ở mép tờ, mặt nước là bình thường, bài này không cần xử lý.",
                "lt.kiemtra", -1, Optional: true, Cite: "TCVN 10673:2015 5.2.2: sai số độ cao điểm mia ≤ ±0,2 m"),
            new("hetuyen",
                "Tạo hệ tuyến theo trục có sẵn, cách 20 m",
                "ZALDELIA_LT_TUYEN", "Lập hệ tuyến mặt cắt vuông góc trục DEMO-TRUC dọc moong.",
                "Trong hộp Hệ tuyến & mặt cắt, đặt các ô TRƯỚC: 2. BỀ MẶT: Trước = T8-2026, Sau = T9-2026. 3. TUYẾN: Khoảng cách tuyến (m) = 20; Bề rộng tuyến: \"Tới biên tính…\" → \"Chọn biên…\" → bấm polyline kín đỏ dày DEMO-RANHGIOI — hộp báo \"Biên: polyline 5 đỉnh…\". Bấm \"Chọn trục trên bản vẽ…\" SAU CÙNG: chọn trục xong là máy tạo hệ luôn (không còn quay lại hộp). Bấm \"Chọn trục trên bản vẽ…\" → bấm đường tím dày DEMO-TRUC (chữ \"Trục tuyến\", bờ bắc moong; phóng to cho khỏi bấm nhầm đồng mức) → máy tạo hệ và hỏi điểm đặt mặt cắt: bấm ra chỗ trống bên phải khung Đề bài (bước 6 xong luôn), hoặc Esc để vẽ ở bước 6. Mẹo bấm chọn: phóng to chỗ đường cần chọn; lỡ dựng mặt tam giác che mất thì bảng ZALDELIA → Xóa hình (dữ liệu bề mặt không mất).",
                "lt.matcat", 0, Cite: "TT 34/2018/TT-BCT Điều 12.1: mặt cắt nghiệm thu cách ≤ 20 m với bản đồ 1:1000"),
            new("matcat",
                "Vẽ mặt cắt 2 kỳ, tô đào / đắp",
                "ZALDELIA_LT_MATCAT", "Vẽ mặt cắt của hệ tuyến vừa tạo với cả 2 bề mặt.",
                "Đã vẽ mặt cắt ở bước 5 thì bước này tự xong. Chưa thì: HỆ TUYẾN & BỀ MẶT: Hệ tuyến = hệ vừa tạo; Bề mặt trước = T8-2026, Bề mặt sau = T9-2026 (để tô đào đỏ / đắp xanh). Chỗ đặt: \"Bấm điểm trên bản vẽ\" → Vẽ mặt cắt → bấm ra chỗ trống bên phải khung Đề bài.",
                "lt.matcat", 1, Cite: "Diện tích đào / đắp từng mặt cắt là cơ sở tính khối lượng theo mặt cắt"),
            new("khoiluong",
                "Tính khối lượng giữa 2 kỳ trong ranh giới",
                "ZALDELIA_LT_KHOILUONG", "Tính khối lượng bóc giữa cuối tháng 8 và cuối tháng 9, trong ranh giới lô tính khối lượng.",
                "BỀ MẶT: Trước (hiện trạng) = T8-2026, Sau = T9-2026 (tự điền). PHẠM VI: \"Chọn ranh giới...\" → polyline kín đỏ DEMO-RANHGIOI (bấm vào cạnh đường) — hộp phải ghi \"Ranh giới: polyline kín 5 đỉnh, 7,67 ha (lớp DEMO-RANHGIOI)\" → Tính khối lượng (kết quả ghi diện tích ≈ 7,67 ha; hơn 100 ha là chưa có ranh giới) → chèn bảng nếu muốn.",
                "lt.khoiluong", 2, Cite: "TCVN 10673:2015 mục 5.2.4"),
            new("nghiemthu",
                "Nghiệm thu đất đá bóc tháng 9 theo TT 34",
                "ZALDELIA_LT_NGHIEMTHU", "Lập bảng nghiệm thu kỳ tháng 9/2026.",
                "Kỳ mới → Công trường: Demo. Năm 2026, kỳ tháng 9, ngày đo 30/09/2026. Bề mặt đầu năm = T8-2026 (bài demo lấy đợt đo cuối tháng 8 làm mốc), cuối kỳ = T9-2026 → Đo lũy kế → Lưu kỳ.",
                "lt.nghiemthu", 1, Cite: "TT 34/2018/TT-BCT Điều 11, 13")
        });
}
