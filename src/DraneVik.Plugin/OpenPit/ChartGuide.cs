/*
 * Supplies one help topic, in the open-pit category, for the volume chart command. It opens with
 * an introduction and a step linked to the command name. The steps for each chart kind, frame
 * size, and placement pass null in that slot and share the same action label. Two tips follow: one
 * on yearly cumulative periods and one on frames that are too small.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Biểu đồ khối lượng (Q13) — cẩm nang cho chỉ huy (<see cref="GuideTopic"/>).</summary>
public static class ChartGuide
{
    /// <summary>
    /// The category text is passed as the first argument of every topic built here.
    /// </summary>
    private const string D = "Lộ thiên";

    /// <summary>
    /// Each call returns a new collection with the same fixed content. The defaults quoted in the
    /// text, a 120 × 80 m frame and 2.5 m text, are written as plain wording here and are not read
    /// from the dialog settings.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() =>
    [
        new GuideTopic(D, "Biểu đồ khối lượng", "Vẽ biểu đồ vào bản vẽ: đào / đắp theo mức, diện tích theo mặt cắt + V lũy kế, dự kiến / thực hiện theo kỳ.",
        [
            G.P("Biểu đồ vẽ thẳng vào Model space bằng đường, hatch đặc và chữ (layer KL-BIEU_DO) — in cùng bản vẽ kế hoạch / nghiệm thu, không cần Excel. Số trên biểu đồ lấy từ đúng phép tính của bảng khối lượng; trục chia bước 1 – 2 – 5, số ghi nghìn cách bằng dấu cách như bảng."),
            G.Step("Tab ZALDELIA Khối lượng → Khối lượng → mục Hai bề mặt (lưới ô vuông) → panel Khối lượng 2 bề mặt → \"Biểu đồ\".", "ZALDELIA_LT_BIEUDO", "Biểu đồ khối lượng"),
            G.Step("Chọn loại biểu đồ. KHỐI LƯỢNG THEO MỨC: chọn bề mặt trước / sau — ZALDELIA tính lại với thông số lần tính khối lượng gần nhất của bản vẽ (bước mức hoặc danh sách mức, ranh giới, vật liệu). Lần tính đó không chia mức thì mở Khối lượng, nhập bước mức, tính lại trước.", null, "Làm ngay"),
            G.Step("DIỆN TÍCH / KHỐI LƯỢNG THEO MẶT CẮT: chọn hệ tuyến (đã chọn bề mặt trước / sau trong hộp Vẽ mặt cắt). Cột đào / đắp đặt đúng lý trình từng mặt cắt; đường V lũy kế ở trục phải — V đào, hoặc V đắp khi đắp nhiều hơn đào (bãi thải); gồm khối ven rìa nếu hệ bật.", null, "Làm ngay"),
            G.Step("KHỐI LƯỢNG THEO KỲ: chọn nguồn — Dự kiến khối lượng (cột dự kiến / thực hiện của một hạng mục), Phép tính theo kỳ (đào / đắp), hoặc Nghiệm thu TT 34 (đất đá bóc / than). Bản vẽ chưa có kỳ nào thì hộp thoại báo, không vẽ biểu đồ trống.", null, "Làm ngay"),
            G.Step("Đặt rộng × cao khung, cao chữ (mặc định 120 × 80 m, chữ 2,5 m — hợp bản đồ 1:1000), tiêu đề (trống = tự đặt), màu ACI, bật / tắt số đầu cột, lưới, đường lũy kế. Bấm \"Vẽ\".", null, "Làm ngay"),
            G.Step("Bấm điểm đặt góc dưới trái khung. Vẽ lại cùng biểu đồ (cùng cặp bề mặt / hệ tuyến / nguồn kỳ) thì bản cũ được thay; biểu đồ khác nhau đặt cạnh nhau được.", null, "Làm ngay"),
            G.Tip("Lũy kế theo kỳ cộng lại từ đầu mỗi năm (lũy kế năm, như khối lượng tháng theo lũy kế TCVN 10673:2015 mục 5.2.1.3). Kỳ chưa có số thực hiện thì không vẽ cột."),
            G.Tip("Khung quá nhỏ so với cao chữ thì ZALDELIA báo, không vẽ hình méo: tăng rộng / cao hoặc giảm cao chữ. Thiết lập được nhớ cho lần sau."),
        ]),
    ];
}
