/*
 * Supplies the help topics for the mine-tunnel passport commands as a static list built on demand.
 * Topics returns four Plugin.UI.GuideTopic entries, each made from a shared category, a title, a one-line
 * summary and a list of Vietnamese content entries built with Plugin.UI.G helpers. The content covers the
 * junction sheet, the support-erection sequence sheets, the support profile catalogue with its
 * generated blocks, and the ZALDELIA text, dimension and frame standards. Some Step entries also
 * carry a command name, such as ZALDELIA_HL_NGABA or ZALDELIA_KHUNG_A3, followed by a caption that
 * matches the quoted button text in the same topic. No state is kept between calls.
 */
namespace DraneVik.Plugin.Features.Passport;

/// <summary>Hướng dẫn <b>Hầm lò — hộ chiếu</b>.</summary>
public static class PassportGuide
{
    /// <summary>
    /// Every topic passes D as its first argument, so all four topics share this one category
    /// string. Editing the value here moves them all together.
    /// </summary>
    const string D = "Hầm lò";

    /// <summary>
    /// A new array is built on every call, so a caller never receives a shared list it could change
    /// for other callers. Topics come out in the order they are written. When a command is renamed,
    /// the command-name argument of the matching Step must be edited by hand, because nothing here
    /// checks it against the registered commands. ZALDELIA_HL_THEP, the steel-section command in
    /// this feature, has no topic in this list.
    /// </summary>
    public static IEnumerable<Plugin.UI.GuideTopic> Topics() => new[]
    {
        new Plugin.UI.GuideTopic(D, "Tạo ngã ba", "Vẽ hộ chiếu chống giữ ngã ba (điểm mở / điểm nối thông) từ tim lò cũ và tim lò mới.",
        [
            Plugin.UI.G.P("Ngã ba dựng từ TIM LÒ. Cách thường dùng: vẽ 2 đường riêng — tim lò cũ (thẳng) và tim lò mới xuất phát từ một điểm trên tim lò cũ. Vẫn chọn được 1 polyline A → O → tim lò mới như trước. Plugin chỉ lấy điểm mở O và HƯỚNG CUỐI của tim lò mới; phần quay plugin tự dựng theo cách phòng vẽ: vì bắt mép là vì cân (song song tường lò cũ, sát chân vì lò cũ), các vì quay quanh phía trong — chân vì phía trong xếp sát nhau, chân phía ngoài cách đúng bước chống tối đa — rồi đi thẳng theo bước chống của lò."),
            Plugin.UI.G.Step("Vẽ tim lò cũ và tim lò mới (vẽ trên bình đồ theo mét hay vẽ riêng theo mm đều được — plugin tự nhận đơn vị). Đầu tim lò mới phải chạm tim lò cũ (lệch chút ít vẫn nhận)."),
            Plugin.UI.G.Step("Bấm \"Tạo ngã ba\", chọn 2 đường tim (hoặc bôi đen trước rồi bấm). Trong bảng: đặt tên lò cũ / lò mới, tích tiết diện vì của từng lò (VC-11.2, VC-9.4…), bước chống (0,5 hoặc 0,7 m/vì) và bước chống tối đa.", "ZALDELIA_HL_NGABA", "Tạo ngã ba"),
            Plugin.UI.G.Step("Bấm góc trái trên để đặt tờ (Enter = đặt bên phải tim). Tờ ngã ba vẽ theo mm thật; chữ / dim theo tỷ lệ chọn trong hộp thoại (mặc định 1:75). Cần khung thì tích \"Chèn khung\"."),
            Plugin.UI.G.Tip("Số vì quay = góc quay ÷ góc mỗi vì, góc mỗi vì = (bước tối đa − khoảng chân trong) ÷ bề rộng lò. Kết quả in ra dòng lệnh và ghi chú trên tờ."),
            Plugin.UI.G.Tip("Lò cũ trong khoảng mở: chân vì phía lò mới bị bỏ (cột tháo, xà treo lên dầm tăng cường)."),
        ]),

        new Plugin.UI.GuideTopic(D, "Trình tự dựng vì", "Các tờ trình tự thi công đào chống, dựng vì chống (vì 11,2) theo bộ hộ chiếu mẫu.",
        [
            Plugin.UI.G.P("Bộ hộ chiếu mẫu có 6 tờ trình tự cho vì Sđ 11,2 (thép CBII-22, bước 500): vì bắt mép (vì số 1), vì số 2, chu kỳ có dầm conson (2 tờ), gương lở rời khoan nổ mìn phần hông, gương lở rời căn cuốc thủ công. Plugin chép nguyên các tờ đó — hình, kích thước, ghi chú, câu chữ từng bước — chỉ thay tên lò, mã hộ chiếu, số tờ và số mặt cắt (đánh nối tiếp tờ ngã ba)."),
            Plugin.UI.G.Step("Bấm \"Trình tự dựng vì\": đặt tên lò mới / lò cũ (tự lấy từ lần vẽ ngã ba gần nhất), mã bộ, số tờ đầu, số mặt cắt đầu, tích các tờ cần vẽ.", "ZALDELIA_HL_TRINHTU", "Trình tự dựng vì"),
            Plugin.UI.G.Step("Bấm góc trái trên chỗ đặt — các tờ xếp liền nhau sang phải, mỗi tờ có khung, ô mã và số tờ như mẫu."),
            Plugin.UI.G.Tip("Số mặt cắt đánh liên tục qua các tờ được tích; bỏ bớt tờ thì số sau tự dồn lên."),
        ]),

        new Plugin.UI.GuideTopic(D, "Tiết diện lò và block vì", "Danh mục tiết diện / vì chống dùng chung; block vì tự sinh theo tiết diện.",
        [
            Plugin.UI.G.P("Mỗi tiết diện khai báo kích thước MẶT TRONG vì: rộng tại nền, cao tới nóc, bán kính nóc (xà) và vai (phần cong của cột) — R vai = R nóc là vòm bán nguyệt, khác nhau là vòm 3 tâm; hình thang khai báo rộng chân, rộng xà, cao. Kèm loại thép, chân cột sâu, mối nối xà – cột."),
            Plugin.UI.G.P("Biên đào để trống thì plugin tự tính khoảng cách để diện tích trong biên đào đúng bằng Sđ danh nghĩa (vd VC3-8.1: Sđ 11,2 m² → biên đào cách mặt trong vì ≈ 230 mm)."),
            Plugin.UI.G.Step("Mở danh mục, sửa / thêm dòng, bấm \"Tính lại\" để xem Sđ tính, Ssd; \"Xuất…\" để gửi cả phòng dùng chung.", "ZALDELIA_HL_TIETDIEN", "Tiết diện lò"),
            Plugin.UI.G.Tip("Block vì HC_VC_CD_<mã> (mặt cắt ngang), HC_VC_CN_<mã> (nhìn cạnh), HC_VC_CHAN_<thép> (chân vì trên chiếu bằng) được vẽ lại theo danh mục mỗi lần dùng — sửa tiết diện rồi chạy lại lệnh là mọi chỗ đã chèn đổi theo."),
            Plugin.UI.G.Warn("Danh mục mặc định lấy theo tập hộ chiếu mẫu chế tạo vì; vài loại bản vẽ ghi bề rộng lệch 2R — plugin lấy 2R. Đối chiếu rồi tick \"Đã đối chiếu\"."),
        ]),

        new Plugin.UI.GuideTopic(D, "Chuẩn trình bày ZALDELIA", "Kiểu chữ, dim, ghi chú, khung theo tỷ lệ tờ.",
        [
            Plugin.UI.G.P("Mọi chữ dùng Times New Roman (ZALDELIA_TIMES, ZALDELIA_TIMES_DAM). Cỡ chữ, dim quy định theo mm trên giấy: ghi chú / số dim 2,5 mm, tên hình 3,5 mm, tiêu đề tờ 5 mm — plugin nhân với tỷ lệ tờ. Dim dùng gạch chéo (ZALDELIA_D50, ZALDELIA_D75…), ghi chú dẫn dùng mũi tên (ZALDELIA_GC50…)."),
            Plugin.UI.G.Step("Đưa toàn bộ chuẩn vào bản vẽ đang mở.", "ZALDELIA_HL_CHUAN", "Tạo chuẩn"),
            Plugin.UI.G.Step("Chèn khung A3 theo tỷ lệ; ô mã ghi \"mã bộ.số tờ\" (nháy đúp khung để sửa).", "ZALDELIA_KHUNG_A3", "Khung A3"),
            Plugin.UI.G.Tip("Không gõ đè số dim: hình sai thì sửa hình. Hình chi tiết khác tỷ lệ dùng kiểu dim chi tiết (sẽ bổ sung)."),
        ]),
    };
}
