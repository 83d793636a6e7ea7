/*
 * Supplies the in-app help for the table tools as three GuideTopic entries: bringing spreadsheet
 * ranges into drawing tables and updating them, recalculating formulas in table cells, and
 * building tables from line-drawn templates. Each topic carries the shared group label D, a title,
 * a one-line summary and a GuideBlock array assembled from helpers imported statically from G.
 * Some Step blocks also carry a command name and a button label, which ties the help text to
 * commands the user can run. The text repeats keyword names and a library file name defined in
 * TableToolCommands, so it has to follow changes there.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;
using static DraneVik.Plugin.UI.G;

namespace DraneVik.Plugin.Features.Tables;

/// <summary>
/// Holds no state; everything it returns is built from constants at call time, so the topics are
/// identical on every call.
/// </summary>
public static class TablesGuide
{
    /// <summary>
    /// Group label passed as the first argument of all three topics, so changing it moves all of
    /// them together.
    /// </summary>
    private const string D = "Công cụ";

    /// <summary>
    /// Builds a fresh array on every call, so a caller that keeps or alters the result does not
    /// affect later calls. Command names come from two sources: the recalc and template steps use
    /// TableToolCommands.RecalcCommand and TemplateCommand, which follow a rename at compile time,
    /// while the import and update steps pass string literals that nothing links to a command
    /// declaration, so renaming those commands means editing these strings by hand. The Dat, Xem
    /// and Xoa words repeat the recalc prompt's keywords, and the file name in the last tip matches
    /// TemplateLibraryName.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() => new[]
    {
        new GuideTopic(D, "Excel → Bảng AutoCAD",
            "Đưa bảng khối lượng, bảng toạ độ, bảng thống kê từ Excel vào bản vẽ thành bảng AutoCAD đúng mẫu — sửa Excel thì cập nhật lại.",
            new GuideBlock[]
            {
                H("Cách nhanh: dán từ clipboard"),
                Step("Trong Excel bôi đen vùng bảng, bấm Ctrl+C."),
                Step("Trên tab ZALDELIA Tiện ích → Công cụ bấm \"Excel → Bảng\". Thẻ Nguồn chọn \"Dán từ clipboard\" — khung dưới hiện ngay bảng sẽ chèn.",
                    Cmd: "ZALDELIA_CC_EXCELBANG", CmdLabel: "Excel → Bảng"),
                Step("Bấm \"Chèn bảng\", bấm điểm chèn trên bản vẽ (góc trên trái của bảng)."),
                Tip("Số trong clipboard đúng như Excel đang hiển thị (đã làm tròn); lệnh đổi dấu thập phân theo thiết lập (1.234,56 hoặc 1,234.56), giữ nguyên số chữ số lẻ. Ô bắt đầu bằng số 0 (\"007\") được giữ là chữ."),
                Warn("Clipboard không mang ô gộp và độ rộng cột của Excel. Bảng có tiêu đề gộp ô → dùng cách đọc từ tệp."),

                H("Đọc từ tệp Excel (giữ ô gộp, cập nhật được)"),
                Step("Thẻ Nguồn chọn \"Tệp Excel (.xlsx)\", bấm \"Chọn tệp...\". Chọn sheet; ô Vùng để trống = vùng đã dùng của sheet, hoặc ghi vùng cụ thể (A1:F30).",
                    Cmd: "ZALDELIA_CC_EXCELBANG", CmdLabel: "Mở hộp thoại"),
                Step("Tick \"Nhớ nguồn trong bảng...\" (mặc định bật) để sau này cập nhật bảng theo Excel."),
                Step("Kiểm tra bảng xem trước rồi bấm \"Chèn bảng\" và bấm điểm chèn."),
                P("Lệnh giữ ô gộp, chữ đậm và căn lề đặt riêng trong Excel; ô không đặt căn lề thì chữ căn trái, số / ngày căn phải. Số ghi đúng định dạng ô Excel: số chữ số lẻ (0,00), phân nghìn (#.##0), phần trăm, số âm trong ngoặc, đơn vị trong ngoặc kép (0,00 \"m³\"), ngày dd/mm/yyyy."),
                Tip("Ô công thức lấy kết quả đã lưu trong tệp — lưu Excel (Ctrl+S) trước khi chèn / cập nhật. Tệp đang mở trong Excel vẫn đọc được."),

                H("Mẫu bảng"),
                P("Thẻ Mẫu bảng: kiểu chữ (Arial → kiểu chữ ZALDELIA_ARIAL), cao chữ theo mm giấy, tỷ lệ bản vẽ 1:… và đơn vị bản vẽ (mét cho bản đồ mỏ, milimét cho hộ chiếu), lề trong ô, cao hàng tối thiểu, độ rộng cột (tự động theo nội dung hoặc theo độ rộng cột Excel), số dòng tiêu đề (đậm, tô nền, căn giữa), layer bảng (mặc định KC-KHUNG_TEN), màu đường, màu chữ, dấu thập phân."),
                Step("Sửa các ô rồi bấm \"Lưu mẫu...\" đặt tên (vd \"Bảng KL 1:1000\"). Lần sau chọn mẫu trong danh sách là xong."),
                Step("\"Xuất mẫu...\" ra tệp .json gửi cả phòng; người khác bấm \"Nhập mẫu...\" để dùng chung (mẫu trùng tên lấy theo tệp)."),
                Tip("Bảng dùng kiểu bảng \"ZALDELIA\" (tự tạo nếu bản vẽ chưa có). Sửa sau bằng thuộc tính bảng của AutoCAD như bảng thường."),

                H("Cập nhật bảng khi Excel thay đổi"),
                Step("Sửa số liệu trong Excel và lưu tệp. Tab ZALDELIA Tiện ích → Công cụ → panel Bảng biểu → \"Cập nhật bảng từ Excel\", chọn bảng (Enter = mọi bảng có nguồn Excel trong bản vẽ).",
                    Cmd: "ZALDELIA_CC_CAPNHATBANG", CmdLabel: "Cập nhật bảng"),
                P("Bảng giữ nguyên vị trí, layer và mẫu bảng lúc chèn; số dòng / cột, ô gộp, nội dung lấy lại theo Excel (vùng để trống thì đọc lại vùng đã dùng — thêm dòng trong Excel là bảng dài thêm). Tệp Excel đã chuyển chỗ: lệnh tìm tệp cùng tên trong thư mục bản vẽ."),
                Warn("Cập nhật ghi đè nội dung và độ rộng cột — sửa tay trong bảng AutoCAD sẽ mất. Sửa số trong Excel rồi cập nhật. Không ưng: gõ U (Ctrl+Z)."),
                Warn("Bảng hơn 500 dòng: lệnh hỏi lại trước khi chèn — AutoCAD dựng và cuộn bảng lớn chậm, nên chia thành nhiều bảng theo vùng."),
            }),

        new GuideTopic(D, "Công thức trong bảng AutoCAD",
            "Ô tổng, trung bình, tích, chia… trong bảng AutoCAD tính lại được như Excel.",
            new GuideBlock[]
            {
                Step("Chèn bảng từ tệp Excel (Excel → Bảng): ô có công thức Excel được giữ — bảng hiện giá trị đã tính, công thức nhớ trong bảng (đổi địa chỉ theo vùng đọc)."),
                Step("Hoặc gõ công thức vào ô bảng AutoCAD có dấu nháy đơn đầu: '=SUM(C2:C8), '=C3*D3, '=AVERAGE(C2:C8), '=C9/C10 (dấu nháy để AutoCAD không tự đổi thành công thức riêng của nó)."),
                Step("Sửa số trong bảng xong, bấm \"Tính lại công thức bảng\" (Enter = mọi bảng có công thức).",
                    Cmd: TableToolCommands.RecalcCommand, CmdLabel: "Tính lại"),
                Step("Lệnh có thêm: Dat (đặt công thức cho ô, vd ô C9 = SUM(C2:C8), số lẻ), Xem (liệt kê công thức + công thức gốc Excel), Xoa (bỏ công thức, giữ giá trị)."),
                Tip("Địa chỉ ô: dòng 1 = dòng đầu bảng (kể cả dòng tiêu đề), cột A = cột đầu. Hàm: SUM, AVERAGE, PRODUCT, MIN, MAX, COUNT, ROUND, ROUNDUP, ROUNDDOWN, ABS, SQRT, POWER, IF."),
                Tip("Số trong ô đọc được kiểu \"1.234,56\", \"1 234,56\" hay \"1234.56\"; kết quả ghi theo dấu thập phân của bảng (mặc định kiểu Việt Nam), số lẻ theo định dạng Excel hoặc theo các ô được tham chiếu."),
                Warn("Công thức Excel tham chiếu sheet khác, ô ngoài vùng đọc hoặc hàm chưa hỗ trợ chỉ được giữ làm ghi chú (Xem) — giá trị lúc chèn vẫn đúng như Excel."),
            }),

        new GuideTopic(D, "Mẫu bảng từ hình vẽ",
            "Kẻ khung bảng bằng LINE / polyline + chữ tiêu đề như ý → lưu mẫu → lập bảng mới cùng khuôn bất cứ lúc nào.",
            new GuideBlock[]
            {
                Step("Kẻ khung bảng trên bản vẽ: các đường ngang, dọc (ô gộp = chỗ không kẻ đường), ghi chữ tiêu đề vào ô."),
                Step("Bấm \"Mẫu bảng từ hình vẽ\" → \"Lấy mẫu từ hình vẽ…\", quét cả khung và chữ, gõ tên mẫu.",
                    Cmd: TableToolCommands.TemplateCommand, CmdLabel: "Mẫu bảng"),
                Step("Chọn mẫu trong danh sách (xem số cột, độ rộng, chữ tiêu đề), gõ số dòng tiêu đề lấy từ mẫu, số dòng số liệu, hệ số kích thước, tick đánh STT cột đầu → \"Lập bảng\" → bấm điểm chèn."),
                Tip("Mẫu lưu ở %AppData%\\DraneVik\\mau-bang-ve.json; \"Xuất…\" / \"Nhập…\" để dùng chung cả phòng."),
            }),
    };
}
