/*
 * Supplies the help content for the layer tools as fixed Vietnamese text in six topics:
 * standardising old layers, the naming standard, shared catalogues and mapping tables, the font
 * for numeric data, the layer panel and floating bar, and layer groups. Topics builds each
 * GuideTopic from a category, a title, a one-line summary and an ordered array of entries made
 * with G's Step, Tip, Warn, P and H calls. The array order is the order in which entries are
 * enumerated. Nothing here reads the drawing or the commands it names, so each claim in the text
 * has to be edited by hand when the matching command changes.
 */
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Layers;

/// <summary>Hướng dẫn nghiệp vụ layer (nút ❓ trên ribbon).</summary>
public static class LayerGuide
{
    /// <summary>
    /// This is the category string for all six topics, and it means "Tools". The step texts also
    /// point users to a ribbon area by this same word, so renaming it here alone leaves the text
    /// and the category out of step.
    /// </summary>
    private const string D = "Công cụ";

    /// <summary>
    /// The method is expression-bodied, so each call builds a new array and new topic objects. Some
    /// Step calls pass two more strings: a command name and a short label. Names starting with an
    /// underscore, such as _LAYOFF, _LAYISO and _LAYON, are AutoCAD built-in commands under their
    /// English names, which work in any language version. The last topic's tip that the current
    /// layer can't be frozen agrees with LayerGroupService.Apply, which counts such a layer as
    /// skipped. Its pattern syntax (*, ?, #, ";" and a leading "!") is what users are told
    /// LayerGroups.Matches accepts.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() => new[]
    {
        new GuideTopic(D, "Chuẩn hóa layer bản vẽ cũ", "Gom các layer mỗi người đặt một kiểu về chuẩn chung của phòng — một lần bấm, hoàn tác được.", new[]
        {
            G.Step("Trên Ribbon tab ZALDELIA Tiện ích chọn lĩnh vực \"Công cụ\", bấm \"Chuẩn hóa layer\".", "ZALDELIA_LAYER_CHUAN", "Chuẩn hóa layer"),
            G.Step("Bảng hiện các layer chưa đúng chuẩn, số đối tượng và loại đối tượng trên mỗi layer. Cột LAYER CHUẨN đã được đoán sẵn theo tên (vd \"27 Bien\" → KH-BIEN_KHAI_THAC-2027, \"DO CAO\" → TD-DIEM_COS, \"Mat cat\" → MC-TUYEN) hoặc theo loại đối tượng khi tên không rõ."),
            G.Step("Kiểm tra từng dòng: chọn lại trong danh sách hoặc gõ tên. Tick cột GOM các dòng muốn áp dụng (dòng đoán chắc đã tick sẵn)."),
            G.Step("Bấm \"Áp dụng\": layer cũ được đổi tên (nếu layer chuẩn chưa có) hoặc chuyển hết đối tượng sang layer chuẩn — kể cả trong block, attribute, layer đang khóa — rồi xóa layer cũ đã rỗng. Màu, kiểu nét, độ dày đặt theo chuẩn."),
            G.Tip("Không ưng: gõ U (hoặc Ctrl+Z) một lần là bản vẽ trở lại như cũ."),
            G.Tip("Ô \"Kỳ mặc định\": dùng cho layer theo kỳ (KH-..., TK-...) khi tên layer cũ không ghi năm / quý."),
            G.Warn("Nên lưu bản vẽ trước khi chuẩn hóa bản vẽ quan trọng."),
        }),
        new GuideTopic(D, "Quy chuẩn đặt tên layer ZALDELIA", "Tên layer: NHÓM-ĐỐI_TƯỢNG[-KỲ], chữ in hoa không dấu, nối từ bằng gạch dưới.", new[]
        {
            G.P("Ví dụ: TD-MEP_TANG (mép tầng hiện trạng), KH-BIEN_KHAI_THAC-2027 (biên khai thác kế hoạch năm 2027), MC-TUYEN (tuyến mặt cắt)."),
            G.H("Nhóm"),
            G.P("KC khung, lưới toạ độ · TD trắc địa (hiện trạng đo) · DC địa chất · KH kế hoạch (theo kỳ) · TK thiết kế · MC mặt cắt · KL khối lượng · VC vận chuyển · RG ranh giới pháp lý · CT công trình · GC ghi chú, kích thước · ZALDELIA do plugin tự sinh (không vẽ tay vào)."),
            G.H("Kỳ"),
            G.P("2027 (năm), 2026Q4 (quý), 2027T03 (tháng), NT (nguyên thổ), TK (thiết kế). Chỉ nhóm KH, TK và vài layer mặt cắt có kỳ."),
            G.Step("Tạo sẵn toàn bộ layer chuẩn vào bản vẽ mới (hỏi kỳ cho layer kế hoạch).", "ZALDELIA_LAYER_TAO", "Tạo layer chuẩn"),
            G.Step("Liệt kê layer chưa chuẩn ra dòng lệnh.", "ZALDELIA_LAYER_KIEMTRA", "Kiểm tra layer"),
            G.Tip("Toàn văn quy chuẩn (bảng màu, nét, độ dày từng layer): docs/chuan/01-chuan-layer-zaldelia.md trong bộ cài plugin."),
        }),
        new GuideTopic(D, "Dùng chung danh mục và bảng ánh xạ cho cả phòng", "Một người soạn, cả phòng dùng — gợi ý ngày càng chính xác.", new[]
        {
            G.P("Danh mục layer chuẩn (tên, màu, nét, độ dày) là file JSON sửa được. Bảng ánh xạ ghi nhớ \"layer cũ → layer chuẩn\" mỗi lần anh áp dụng, lần sau tự gợi ý."),
            G.Step("Sửa danh mục: mở file bằng Notepad, thêm / sửa dòng rồi lưu.", "ZALDELIA_LAYER_DANHMUC", "Mở danh mục"),
            G.Step("Chia sẻ danh mục: xuất file rồi gửi cho đồng nghiệp; đồng nghiệp nhập vào.", "ZALDELIA_LAYER_XUATDM", "Xuất danh mục"),
            G.Step("Nhập danh mục của phòng (thay danh mục đang dùng).", "ZALDELIA_LAYER_NHAPDM", "Nhập danh mục"),
            G.Step("Bảng ánh xạ: nút \"Xuất ánh xạ...\" / \"Nhập ánh xạ...\" ngay trong hộp thoại Chuẩn hóa layer (nhập là gộp thêm, không mất dòng cũ)."),
        }),
        new GuideTopic(D, "Font số liệu (cos cao)", "Số cos, nhãn đồng mức, số trên mặt cắt ghi bằng font kỹ thuật cho dễ đọc khi in.", new[]
        {
            G.P("Mặc định isocp.shx — chữ kỹ thuật ISO 3098 (TCVN 7284), số 0 / 6 / 8 / 9 dễ phân biệt khi in nhỏ. Chữ tiếng Việt (tên hàng, tiêu đề, chỉ dẫn) vẫn dùng Arial."),
            G.Step("Đổi font: chọn Isocp / Romans / Simplex / Times hoặc gõ tên font khác, rồi hệ số rộng (1 = chuẩn, 0,8 = hẹp). Áp dụng cho số vẽ từ giờ; vẽ lại điểm cos / mặt cắt để đổi chữ cũ.", "ZALDELIA_FONTSO", "Font số liệu"),
            G.P("Trắc dọc lò có ô Font số liệu riêng trong thẻ Bảng & trình bày (lưu theo mẫu trắc dọc)."),
        }),
        new GuideTopic(D, "Bật / tắt layer ngay trên tab ZALDELIA và thanh nổi", "Không phải về tab Home: thanh nổi hiện sẵn khi mở AutoCAD, đặt cạnh chỗ đang vẽ (đang ở tab nào cũng dùng được); panel Layer ở tab ZALDELIA Tiện ích → Công cụ.", new[]
        {
            G.H("Panel Layer (tab ZALDELIA Tiện ích → lĩnh vực Công cụ, cuối tab)"),
            G.Step("Tắt layer của một đối tượng: bấm \"Tắt layer đối tượng\" rồi chọn đối tượng.", "_LAYOFF", "Làm thử"),
            G.Step("Chỉ hiện layer của đối tượng chọn (các layer khác tắt); trả lại bằng nút \"Bỏ chỉ hiện\".", "_LAYISO", "Làm thử"),
            G.Step("Bật lại mọi layer.", "_LAYON", "Bật hết"),
            G.Step("Ô danh sách: chọn layer để đặt làm hiện hành; đang chọn đối tượng thì ô hiện layer của đối tượng, chọn layer khác = chuyển đối tượng sang layer đó. Nút \"Bật / tắt\": bấm tên layer là bật ↔ tắt ngay (bóng đèn sáng = đang bật)."),
            G.Step("Dòng nút nhỏ: tắt hết (giữ hiện hành), đóng băng, tan băng hết, khóa, mở khóa hết, hiện hành theo đối tượng, trạng thái trước, bỏ chỉ hiện. Mũi tên ▾ dưới tên panel: Bảng layer, Nhóm layer, Chọn cùng layer, Xóa theo layer, Thứ tự vẽ theo layer."),
            G.H("Thanh nổi ZALDELIA"),
            G.Step("Thanh nổi hiện sẵn mỗi lần mở AutoCAD (đóng bằng ✕ thì mở lại: nút \"Thanh nổi\" ở panel Layer hoặc gõ ZALDELIA_THANHNOI). Đang làm ở tab ZALDELIA khác thì dùng thanh nổi — không phải đổi tab. Kéo ở chỗ ⋮⋮ để đặt thanh cạnh chỗ đang vẽ — vị trí được nhớ.", "ZALDELIA_THANHNOI", "Mở thanh nổi"),
            G.Step("Bấm ô layer ▾: mỗi dòng có bóng đèn (bật / tắt), bông tuyết (đóng băng), ổ khóa; bấm tên = đặt hiện hành. Bấm chọn đối tượng trên bản vẽ thì ô hiện layer của đối tượng đó; lúc đang chọn mà bấm tên layer = chuyển đối tượng sang layer đó (như ô Layer của AutoCAD). Gõ vài chữ để lọc tên (không cần dấu, \"mep 2027\" ra KH-MEP_TANG-2027)."),
            G.Step("Nút ⚙: thêm / bớt nút hay dùng (mọi lệnh ZALDELIA, lệnh AutoCAD hay dùng hoặc gõ tên lệnh), đổi chữ trên nút, sắp thứ tự; Xuất / Nhập để cả phòng dùng chung một bộ."),
            G.Tip("Mở AutoCAD là thanh nổi hiện lại đúng chỗ lần trước; ✕ chỉ đóng đến lần mở AutoCAD sau. Không mở bản vẽ nào thì thanh tự ẩn."),
            G.H("Lệnh layer thêm của ZALDELIA"),
            G.Step("Chọn mọi đối tượng cùng layer với đối tượng chọn, rồi gõ lệnh tiếp (ERASE, MOVE, CHPROP…).", "ZALDELIA_LAYER_CHONCUNG", "Chọn cùng layer"),
            G.Step("Xóa hết đối tượng của layer: chọn đối tượng mẫu → ZALDELIA báo số đối tượng sẽ xóa (Model + Layout) → gõ C để xóa. Layer đang khóa được bỏ qua.", "ZALDELIA_LAYER_XOATHEO", "Xóa theo layer"),
            G.Step("Thứ tự vẽ theo layer: chọn đối tượng mẫu → Tren / Duoi, vd đưa điểm cos, chữ lên trên hatch.", "ZALDELIA_LAYER_THUTU", "Thứ tự vẽ"),
            G.Tip("Mọi thao tác hoàn tác bằng U."),
        }),
        new GuideTopic(D, "Nhóm layer", "Gom layer theo mẫu tên (năm, quý, mảnh, nhóm chuẩn) để bật / tắt / khóa / đóng băng cả nhóm một lần.", new[]
        {
            G.Step("Tab ZALDELIA Tiện ích → Công cụ → panel \"Layer\" → phần mở rộng ▾ → \"Nhóm layer\".", "ZALDELIA_LAYER_NHOM", "Nhóm layer"),
            G.Step("Bấm \"Gợi ý nhóm\" để ZALDELIA tự lập nhóm theo năm (-2027), quý (-2026Q4), nhóm chuẩn (KH-, TD-…), mảnh (MANH_12); hoặc thêm dòng, gõ tên + mẫu tên layer."),
            G.Step("Mẫu tên: * = nhiều ký tự, ? = một ký tự, # = một chữ số; nhiều mẫu cách nhau \";\", mẫu bắt đầu bằng \"!\" là loại trừ (vd \"TD-*;!TD-DIEM_COS*\")."),
            G.Step("Chọn nhóm → khung phải liệt kê layer của nhóm và trạng thái. Bấm Bật / Tắt / Đóng băng / Tan băng / Khóa / Mở khóa / Chỉ hiện nhóm / Hiện tất cả — áp dụng ngay."),
            G.Step("Bấm \"Đóng (lưu nhóm)\": danh sách nhóm lưu trong bản vẽ — mở bản vẽ ở máy khác vẫn còn."),
            G.Tip("Layer hiện hành không đóng băng được (bỏ qua). Bật / tắt hoàn tác bằng U sau khi đóng hộp thoại."),
        }),
    };
}
