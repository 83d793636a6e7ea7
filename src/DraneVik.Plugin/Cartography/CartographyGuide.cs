/*
 * Holds the help content for the mapping features as a fixed set of four topics: line, area and
 * building symbols; the user-made symbol library; editing coordinate grids that are already drawn;
 * and importing MapInfo MIF/MID files. The text is Vietnamese and is stored as literals. The class
 * holds no state, and Topics() builds the whole set from these literals each time it is called.
 */
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Cartography;

/// <summary>Hướng dẫn dùng chức năng bản đồ ngay trong hộp thoại “Hướng dẫn sử dụng của ZALDELIA…”.</summary>
public static class CartographyGuide
{
    /// <summary>
    /// Category name shared by all four topics, so changing this one value moves every topic below
    /// together.
    /// </summary>
    private const string D = "Trắc địa";

    /// <summary>
    /// The expression body runs on every call, so each call builds a new collection instead of
    /// handing out a cached one. Each topic takes the shared category, a title, a one-line summary
    /// and a list of items. Steps that name a command pass it as cmd, for example
    /// ZALDELIA_TD_KYHIEUDUONG. Some commands appear in more than one step, such as
    /// ZALDELIA_TD_SUALUOI for both the coordinate grid and the zone frame grid. The dialog and
    /// ribbon labels quoted in the text are plain strings with no link to the controls they
    /// describe.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() =>
    [
        new(D, "Biên vẽ: ký hiệu đường, vùng, nhà",
            "Hàng rào, tường, dây điện, đường ray, mương, đường đất, taluy nhỏ, ranh giới; ruộng, ao, vườn, rừng, bãi đá; nhà theo loại + thống kê.",
            [
                G.P("Ký hiệu ZALDELIA tự vẽ theo quy ước bản đồ địa hình tỷ lệ lớn (theo TT 68/2015/TT-BTNMT — kiểm lại với bộ ký hiệu của phòng). Mọi kích thước tính theo mm giấy × tỷ lệ bản đồ, nên đổi tỷ lệ thì ký hiệu vẽ lại đúng cỡ. Kích thước, khoảng cách mặc định là đề xuất ZALDELIA — chỉnh bằng hệ số cỡ, hoặc tự tạo ký hiệu (mục dưới)."),

                G.H("Ký hiệu dạng đường"),
                G.Step("Vẽ polyline theo địa vật (hàng rào, mương, đường…). Trên Ribbon: ZALDELIA Bản đồ → Bản đồ → mục Ký hiệu & biên tập → panel Ký hiệu → nút xổ Ký hiệu → \"Ký hiệu đường\".", cmd: "ZALDELIA_TD_KYHIEUDUONG", cta: "Ký hiệu đường"),
                G.Step("Chọn kiểu trong danh sách (có hình xem trước), tỷ lệ 1:…, hệ số cỡ; tick \"Đổi phía\" nếu vạch / nét đứt cần sang bên kia đường → \"Vẽ lên đường chọn…\" → chọn các đường.", cta: "Làm ngay"),
                G.P("Kiểu có nét chính liền: chính polyline của anh thành nét chính (đổi layer, bề rộng). Kiểu không có nét chính (đường đất, mương 2 nét, ranh giới chấm…): polyline chuyển sang layer TD-KH_TRUC màu xám, KHÔNG in — vẫn bấm vào sửa được. Polyline 2D / 3D (số liệu bề mặt) luôn giữ nguyên, ký hiệu vẽ kèm. Đường đang thuộc chức năng ZALDELIA khác thì lệnh chép ra polyline mới làm đường gốc."),
                G.Step("Sửa đường (kéo đỉnh, thêm đỉnh) xong: mở lại hộp thoại → \"Vẽ lại ký hiệu đã có…\" → bấm vào nét bất kỳ của ký hiệu (Enter = mọi ký hiệu đường).", cmd: "ZALDELIA_TD_KYHIEUDUONG", cta: "Vẽ lại"),
                G.Tip("\"Đổi sang kiểu này…\" áp kiểu / tỷ lệ / cỡ đang chọn cho các ký hiệu đã vẽ. Tick \"Giữ nguyên đường gốc\" khi đường còn dùng việc khác (không đổi layer)."),

                G.H("Ký hiệu vùng"),
                G.Step("Vẽ biên vùng bằng polyline kín (cả các lỗ bên trong — ao giữa ruộng, nhà giữa vườn). Bấm \"Ký hiệu vùng\", chọn kiểu (ruộng lúa, ruộng màu, ao hồ, vườn cây, rừng, cây bụi, cỏ, đầm lầy, bãi cát, bãi đá / đá xít, khu dân cư, sân bãi) → \"Chọn vùng và vẽ…\" → quét chọn vùng ngoài + lỗ (nhiều vùng một lần).", cmd: "ZALDELIA_TD_KYHIEUVUNG", cta: "Ký hiệu vùng"),
                G.P("Ký hiệu rải theo lưới so le neo theo toạ độ (2 vùng kề nhau thẳng hàng), không vượt biên, né lỗ; vùng nhỏ vẫn có 1 ký hiệu nếu đủ chỗ. Cách tô: rải ký hiệu / tô nét song song (hatch mẫu ZALDELIA: cách mm giấy, góc, kép) / chỉ biên. Kiểu biên: nét liền (giữ đường biên) hoặc ký hiệu đường bất kỳ (mặc định ranh giới thực vật chấm)."),
                G.Tip("Sửa biên rồi \"Vẽ lại vùng đã có…\". Lỗ đã xóa thì lần vẽ lại tự bỏ qua."),

                G.H("Nhà theo loại"),
                G.Step("Bấm \"Nhà theo loại\": chọn loại (kiên cố / bán kiên cố / tạm), số tầng, cỡ chữ → \"Chọn polyline nhà…\" (nhiều nhà một lần) hoặc \"Bấm các góc…\" (Enter để khép nhà, Enter ở góc đầu để xong).", cmd: "ZALDELIA_TD_NHA", cta: "Nhà theo loại"),
                G.P("Trong nhà ghi chữ loại + số tầng (K3, B1, T), tô nét theo loại, biên đậm; nhà nhỏ chữ tự thu nhỏ cho vừa. Bảng thông số từng loại (chữ, ghi tầng, tô, nét biên, layer) là ĐỀ XUẤT ZALDELIA — sửa ngay trong hộp thoại, lưu cho lần sau."),
                G.Step("Thống kê: \"Thống kê địa vật\" đếm cả nhà (số nhà, diện tích xây dựng, diện tích sàn = diện tích × số tầng), ký hiệu vùng (tổng diện tích trừ lỗ), ký hiệu đường (tổng chiều dài) trong cả bản vẽ hoặc trong polyline vùng, chèn bảng.", cmd: "ZALDELIA_TD_KYHIEUTK", cta: "Thống kê"),
                G.Step("Đổi tỷ lệ bản đồ: \"Đổi tỷ lệ ký hiệu\" vẽ lại cả ký hiệu điểm, đường, vùng, nhà theo tỷ lệ mới.", cmd: "ZALDELIA_TD_KYHIEUTL", cta: "Đổi tỷ lệ"),
            ]),

        new(D, "Thư viện ký hiệu tự tạo",
            "Vẽ ký hiệu của phòng bằng nét AutoCAD rồi lưu thành ký hiệu điểm / đường dùng như ký hiệu dựng sẵn; xuất / nhập để cả phòng dùng chung.",
            [
                G.Step("Vẽ hình ký hiệu bằng line, polyline, circle, arc, hatch đặc, solid, chữ (vẽ to tùy ý). Bấm \"Ký hiệu mới\" → Enter (TaoMoi) → chọn hình → bấm điểm gốc (điểm chèn với ký hiệu điểm; điểm nằm trên đường với ký hiệu đường — Enter = tâm hình).", cmd: "ZALDELIA_TD_KYHIEUMOI", cta: "Ký hiệu mới"),
                G.Step("Đặt tên, nhóm, chọn loại: Ký hiệu điểm (cỡ khi chèn = cỡ mm giấy trong hộp \"Ký hiệu\") hoặc Ký hiệu đường (cỡ hình mm giấy, bước lặp mm, có / không nét chính, so le 2 bên). Xem trước ngay trong hộp thoại → \"Lưu vào thư viện\".", cta: "Làm ngay"),
                G.P("Ký hiệu lưu thành tệp JSON trong %AppData%\\DraneVik\\ky-hieu (mỗi ký hiệu một tệp). Ký hiệu điểm hiện ở nhóm \"Người dùng: …\" của hộp \"Ký hiệu\", ký hiệu đường ở hộp \"Ký hiệu đường\"."),
                G.Step("Chia sẻ: \"Ký hiệu mới\" → ThuVien → chọn ký hiệu → \"Xuất đã chọn…\" / \"Xuất tất cả…\" ra tệp gói *.thgkh.json; máy khác bấm \"Nhập…\" (ký hiệu trùng khóa được thay).", cmd: "ZALDELIA_TD_KYHIEUMOI", cta: "Thư viện"),
                G.Warn("Xóa ký hiệu khỏi thư viện thì ký hiệu đã vẽ vẫn còn trên bản vẽ nhưng không vẽ lại / đổi tỷ lệ được nữa."),
            ]),

        new(D, "Sửa lưới toạ độ đã vẽ",
            "Lưới dấu + (Lưới toạ độ) và lưới của khung theo vùng lưu thông số ngay trên lưới — chọn lưới, sửa, vẽ lại đúng chỗ.",
            [
                G.Step("Lưới toạ độ (ZALDELIA_TD_LUOIKM) hỏi thêm \"Ghi toạ độ\": Khong / Mep (X ở mép trái, Y ở mép dưới) / Nut (cạnh mọi dấu +). Vùng, bước, tỷ lệ, cạnh dấu, cách ghi lưu trên mọi nét của lưới.", cmd: "ZALDELIA_TD_LUOIKM", cta: "Lưới toạ độ"),
                G.Step("\"Sửa lưới\": bấm một dấu + hoặc chữ toạ độ của lưới → sửa vùng (X / Y 2 góc), bước, tỷ lệ, cạnh dấu, cách ghi, cỡ chữ → \"Vẽ lại lưới\": lưới cũ (cả chữ) thay bằng lưới mới.", cmd: "ZALDELIA_TD_SUALUOI", cta: "Sửa lưới"),
                G.Step("Khung theo vùng (Lưới & khung): bấm vào dấu + hoặc đường khung ở Model → sửa bước lưới, dải khung, cỡ chữ, dấu +, cách ghi → lưới ở Model và khung + toạ độ trên Layout vẽ lại, bảng tên đã dán giữ nguyên. Đổi tỷ lệ khung: vẽ lại bằng Lưới & khung.", cmd: "ZALDELIA_TD_SUALUOI", cta: "Sửa lưới khung"),
                G.Tip("Lưới vẽ bằng bản cũ chưa có thông số: chạy lại Lưới toạ độ trên cùng vùng (lưới cũ trong vùng tự được thay)."),
            ]),

        new(D, "Nhập bản đồ MapInfo (MIF / MID)",
            "Đọc tệp MapInfo Interchange: điểm, đường, vùng, chữ + thuộc tính; layer theo lớp / cột; đổi kiểu đường, mẫu tô, màu theo bảng sửa được.",
            [
                G.Step("Trong MapInfo xuất bảng ra MIF (File → Export → MapInfo Interchange) — được 2 tệp .MIF + .MID cùng tên. Bấm \"Nhập MapInfo\" → \"Chọn tệp…\".", cmd: "ZALDELIA_TD_NHAPMIF", cta: "Nhập MapInfo"),
                G.P("Hộp thoại hiện ngay: bảng mã đọc được (Charset WindowsVietnamese → Windows-1258, UTF-8; tệp chữ TCVN3 cũ tự nhận), số đối tượng từng loại, các cột thuộc tính, chữ mẫu và đánh giá hệ toạ độ. Chữ mẫu sai dấu thì chọn bảng mã khác trong ô \"Bảng mã chữ\"."),
                G.Warn("Toạ độ luôn giữ nguyên như tệp. Lệnh cảnh báo khi CoordSys không phải VN-2000 phẳng múi 3° (kinh / vĩ độ, UTM k = 0,9996, đơn vị không phải mét, datum khác) — khi đó chuyển đổi toạ độ (ZALDELIA_TD_CHUYENDOI) hoặc xuất lại từ MapInfo theo hệ VN-2000 trước khi dùng. Kiểm kinh tuyến trục trùng hệ bản vẽ."),
                G.Step("Layer: theo tên lớp (tên tệp) hoặc theo một cột thuộc tính (vd cột Loại → MIF-GIAO_THONG-DUONG_DAT); tiền tố, tên không dấu theo chuẩn ZALDELIA. Nhãn theo cột: ghi giá trị cột vào giữa vùng / đường / điểm.", cta: "Làm ngay"),
                G.Step("Bảng đổi kiểu (4 thẻ): mẫu nét MapInfo → kiểu đường AutoCAD, mẫu tô → tô đặc / nét (góc, cách mm giấy, kép), màu RGB → màu ACI (mặc định đen / trắng → màu 7), mã ký hiệu điểm → ký hiệu ZALDELIA. Sửa xong \"Lưu bảng\"; \"Xuất bảng…\" / \"Nhập bảng…\" để dùng chung cả phòng.", cta: "Làm ngay"),
                G.Step("\"Nhập vào bản vẽ\": thuộc tính MID ghi vào từng đối tượng (từ điển ZALDELIA_MIF); nhập lại cùng tệp với \"Thay lần nhập trước\" thì không nhân đôi.", cta: "Làm ngay"),
            ]),
    ];
}
