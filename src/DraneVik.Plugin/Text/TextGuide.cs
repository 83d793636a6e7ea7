/*
 * Supplies the user-guide pages for the text tools as data. Topics returns two GuideTopic entries:
 * one converts legacy-encoded Vietnamese text to Unicode, the other does batch find and replace.
 * Each entry holds a title, a one-line summary and an ordered list of steps, headings, paragraphs,
 * tips and warnings. The text describes behaviour implemented elsewhere, such as the single undo
 * after a replace, the zoom-then-Enter return to the dialog and the new styles made for a
 * selection. It needs updating whenever those commands change.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Text
{
    // Hướng dẫn Đổi chữ TCVN3/VNI<->Unicode + Tìm & thay chữ.
    public static class TextGuide
    {
        /// <summary>
        /// Shared first argument of both GuideTopic entries, so changing it moves both together.
        /// </summary>
        const string D = "Công cụ";

        /// <summary>
        /// A new array is built on every call. Steps that start a command also pass a command name
        /// matching the CommandMethod names in TextCommands, plus a label; keep them in step if a
        /// command is renamed. The steps are listed in the order the user follows them.
        /// </summary>
        public static IEnumerable<GuideTopic> Topics() => new[]
        {
            new GuideTopic(D, "Đổi chữ TCVN3 / VNI sang Unicode",
                "Bản vẽ cũ gõ bằng .VnTime, .VnArial hoặc VNI-Times hiện thành \"MÆt c¾t\" ở máy khác — đổi một lần cho cả bản vẽ.",
                new List<GuideBlock>
                {
                    G.Step("Mở bản vẽ cũ. Muốn đổi một phần thì chọn chữ / block trước. Trên tab ZALDELIA Tiện ích → Công cụ bấm \"Đổi sang Unicode\".", "ZALDELIA_CHU_UNICODE", "Đổi sang Unicode"),
                    G.Step("Hộp thoại tự quét và hiện số chữ sẽ đổi. Thẻ \"Chữ sẽ đổi\" có cột TRƯỚC / SAU để kiểm tra; thẻ \"Kiểu chữ sẽ đổi font\" liệt kê kiểu chữ dùng font cũ (.VnTime → Times New Roman, .VnArial → Arial…)."),
                    G.Step("Phạm vi: Cả bản vẽ, hoặc Đối tượng chọn (bấm \"Chọn đối tượng...\" để chọn lại). Chỉ đổi đối tượng chọn thì lệnh tạo kiểu chữ mới \"<tên>-Unicode\" cho các chữ đó, chữ khác vẫn giữ kiểu cũ."),
                    G.Step("Bấm \"Đổi\". Không ưng: gõ U (hoặc Ctrl+Z) một lần là bản vẽ trở lại như cũ."),

                    G.H("Tùy chọn"),
                    G.P("Đổi cả chữ trong block: thuộc tính và chữ trong định nghĩa block (mọi block cùng tên đều đổi theo)."),
                    G.P("Tự nhận chữ TCVN3 / VNI cả khi kiểu chữ đã bị đổi sang Arial: lệnh nhận ra chữ mã cũ theo ký tự (\"Mét kh¸c\") và đổi luôn. Chữ đã là Unicode không bị đổi lại."),
                    G.P("Sửa lỗi font: kiểu chữ dùng font máy này không có (font .shx lạ, font TrueType chưa cài) được đổi sang font chọn trong ô bên cạnh (mặc định Arial)."),
                    G.P("Chiều Unicode → TCVN3: khi phải gửi bản vẽ cho máy chỉ có font .Vn. TCVN3 không có mã cho chữ hoa có dấu (Á, Ề…) — các chữ đó ghi bằng mã chữ thường."),
                    G.P("Bảng đổi font (thẻ thứ ba): sửa được từng dòng font cũ → font Unicode; \"Xuất bảng...\" / \"Nhập bảng...\" để dùng chung cả phòng."),

                    G.Tip("Chữ có trường (field) không bị đổi để khỏi mất trường — số lượng ghi ở cuối hộp thoại."),
                    G.Warn("Font nét .shx tiếng Việt (vnsimple.shx…) được đổi sang font TrueType (Arial / Times New Roman): bề rộng chữ có thể khác một chút, nên xem lại khung tên trước khi in."),
                    G.Warn("Chữ gõ Unicode nhưng lại đặt kiểu chữ font .Vn (\"Chèn thép\" kiểu .VnTime) không phân biệt được với chữ TCVN3 nếu chỉ có các dấu é, è, á… — xem cột TRƯỚC / SAU trong thẻ \"Chữ sẽ đổi\" trước khi bấm Đổi; chọn riêng phần chữ đúng mã để đổi nếu bản vẽ lẫn cả hai."),
                }),

            new GuideTopic(D, "Tìm & thay chữ hàng loạt",
                "Sửa một tên, một ký hiệu lặp lại trên cả bản vẽ — cả trong thuộc tính, bảng, kích thước.",
                new List<GuideBlock>
                {
                    G.Step("Trên tab ZALDELIA Tiện ích → Công cụ bấm \"Tìm & thay chữ\" (muốn tìm trong một vùng thì chọn vùng trước).", "ZALDELIA_CHU_THAY", "Tìm & thay chữ"),
                    G.Step("Gõ chữ cần tìm và chữ thay vào, bấm Tìm (hoặc Enter). Bảng hiện từng chữ tìm thấy với cột TRƯỚC / SAU."),
                    G.Step("Bỏ tick dòng không muốn thay. Bấm đúp một dòng để phóng tới chữ đó trên bản vẽ (Enter để quay lại hộp thoại)."),
                    G.Step("Bấm \"Thay các dòng đã tick\". Không ưng: gõ U (Ctrl+Z) một lần."),

                    G.P("Không phân biệt dấu (mặc định bật): gõ \"nga ba\" là thấy cả \"Ngã ba\", \"NGÃ BA\". Khớp cả từ: tìm \"lo\" thì không thấy chữ \"loại\", \"kilo\"."),
                    G.Tip("MTEXT chỉ thay phần chữ, giữ nguyên cỡ chữ, màu, xuống dòng. Chữ bị ngắt định dạng giữa chừng (một nửa đậm) có thể không tìm thấy."),
                    G.Tip("Chữ đang là mã TCVN3 / VNI: đổi sang Unicode (ZALDELIA_CHU_UNICODE) trước rồi mới tìm."),
                }),
        };
    }
}
