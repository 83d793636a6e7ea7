/*
 * Supplies the open-pit help content for the planned bench-edge workflow as a single guide topic.
 * Topics builds one entry filed under the constant section name. It carries a title, a one-line
 * summary of the chain from base terrain to volumes, and an ordered body of paragraphs, steps and
 * tips. The steps follow the order the work must be done: base surface first, then the drawn edge
 * or toe polylines, the bench dialog, generation, volumes, sections, and finally recalculation
 * after edits.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Holds no state; every call to Topics builds the content from literals, so changing the guide
/// means editing the strings here.
/// </summary>
public static class BenchEdgeGuide
{
    /// <summary>
    /// Section name passed as the first argument of the topic, so the grouping value is written
    /// once rather than repeated inline.
    /// </summary>
    private const string D = "Lộ thiên";

    /// <summary>
    /// Each call returns a new collection holding one topic. Steps done by hand pass null as the
    /// second argument with the label "Làm ngay", while the others pass a ZALDELIA_LT_ name. The
    /// guide describes the other line as set back by H / tan α: a bench height of 10 m at a 60°
    /// slope puts it about 5.77 m away. The tips separate planned volume, which is compared against
    /// the base terrain, from acceptance volume, which is compared between surveyed surfaces.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() =>
    [
        new GuideTopic(D, "Khối lượng kế hoạch — vẽ bờ tầng kế hoạch",
            "Địa hình gốc → vẽ mép tầng kế hoạch → Bờ tầng KH → bề mặt kế hoạch → khối lượng / theo mức / mặt cắt.",
            [
                G.P("Khối lượng KẾ HOẠCH tính bằng cách thiết kế các tầng của kỳ trên bình đồ (mép tầng, chân tầng ở cao độ của chúng; đào tạo tầng ở moong, đắp ở bãi thải), ghép phần thiết kế với địa hình gốc ở chỗ không đụng tới thành BỀ MẶT KẾ HOẠCH, rồi so bề mặt kế hoạch với địa hình gốc. Giao tuyến giữa thiết kế và địa hình chính là biên khai thác kế hoạch."),
                G.Step("Có bề mặt địa hình gốc (đầu kỳ): ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → Tạo bề mặt từ điểm đo / đường mép, chân tầng hiện trạng.", "ZALDELIA_LT_TAO", "Tạo bề mặt"),
                G.Step("Vẽ trên bình đồ các đường MÉP tầng kế hoạch (hoặc CHÂN tầng) bằng polyline — hở hoặc kín, mỗi tầng một đường; đặt cao độ cho polyline (Elevation) hoặc để 0 rồi nhập cao độ trong hộp thoại. Nên vẽ ở layer riêng (vd TK-…), ZALDELIA vẽ kết quả sang layer KH-…-<kỳ>.", null, "Làm ngay"),
                G.Step("ZALDELIA Khối lượng → Thiết kế mỏ → mục Thiết kế → nút xổ \"Cách khác\" → \"Bờ tầng từ mép / chân vẽ sẵn\", chọn các đường (chọn đủ mọi đường của kỳ trong một lần).", "ZALDELIA_LT_BOTANG", "Bờ tầng KH"),
                G.Step("Hộp thoại: chọn bề mặt địa hình gốc; đường đã chọn là mép hay chân tầng; chiều cao tầng H và góc sườn α theo hộ chiếu / thiết kế được duyệt; phía của đường còn lại (Tự động: chân tầng về phía địa hình thấp hơn; hoặc Trái / Phải theo chiều vẽ); Đào (moong) / Đắp (bãi thải) / Cả hai; kỳ; tên bề mặt kế hoạch.", null, "Làm ngay"),
                G.Step("ZALDELIA lùi đường còn lại H / tan α, kéo sườn tầng trên cùng lên gặp địa hình (đắp: chân dưới cùng xuống), dựng BỀ MẶT KẾ HOẠCH = thiết kế ghép địa hình gốc (đào lấy mặt thấp hơn, đắp lấy mặt cao hơn) và vẽ: mép / chân tầng phần thực có (KH-MEP_TANG / KH-CHAN_TANG-<kỳ>), biên khai thác (KH-BIEN_KHAI_THAC-<kỳ>), vạch taluy cắt tại biên (KH-TALUY-<kỳ>), nhãn cao độ. Dòng lệnh báo khối lượng đào / đắp kế hoạch và diện tích.", null, "Làm ngay"),
                G.Step("Bảng khối lượng, khối lượng theo mức: Khối lượng — hộp đã chọn sẵn Trước = địa hình gốc, Sau = bề mặt kế hoạch.", "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
                G.Step("Theo mặt cắt: thêm bề mặt kế hoạch vào hệ tuyến (Mặt cắt), đường kế hoạch hiện trên từng mặt cắt cùng diện tích đào / đắp.", "ZALDELIA_LT_MATCAT", "Mặt cắt"),
                G.Step("Sửa kế hoạch: kéo đỉnh / sửa đường mép tầng đã chọn — hoặc sửa thẳng đường mép / chân ZALDELIA vẽ ra (KH-MEP_TANG / KH-CHAN_TANG-<kỳ>) — taluy của tầng đó vẽ lại ngay. Xong bấm \"Cập nhật KH\" (mục Thiết kế, cạnh nút Taluy): dựng lại cả kỳ không hỏi, theo thiết lập lần chạy trước — mép / chân, bề mặt kế hoạch, biên khai thác, taluy, khối lượng. Bản vẽ nhiều kỳ thì gõ kỳ cần cập nhật (T = tất cả).", "ZALDELIA_LT_CAPNHATKH", "Cập nhật KH"),
                G.Tip("Sửa tay đường mép ZALDELIA vẽ ra (khi đã chọn mép): hình sửa được chép vào đường đã chọn. Sửa tay đường chân ZALDELIA vẽ ra: chân đó giữ cố định, không lùi H / tan α nữa — muốn tính lùi lại thì xoá đường chân đó rồi Cập nhật KH. Đường bị cắt nhiều mảnh ở chỗ ngoài địa hình thì sửa chính đường đã chọn."),
                G.Tip("Đổi H, α, kỳ, bề mặt gốc…: chạy lại Bờ tầng KH, chọn lại các đường — hộp thoại mở ra để sửa. Địa hình gốc được Cập nhật thì bề mặt kế hoạch tự dựng lại ở lần dùng sau."),
                G.Tip("Bề mặt bất kỳ đều ghép được với bề mặt nền: Sửa bề mặt → \"Ghép với bề mặt nền\" + cách ghép (vd bề mặt thiết kế bãi thải ghép địa hình, kiểu Đắp)."),
                G.Tip("Khối lượng NGHIỆM THU khác khối lượng kế hoạch: so bề mặt đo cuối kỳ với bề mặt đo đầu kỳ (Nghiệm thu TT 34), không dùng bề mặt kế hoạch."),
                G.Tip("Đường hở: phần cuối đường thiết kế được lấp theo bao lồi các đường — kiểm tra biên khai thác ở hai đầu, cần thì vẽ đường dài thêm tới chỗ gặp địa hình.")
            ])
    ];
}
