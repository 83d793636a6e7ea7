/*
 * Supplies the help content for the printing area as a fixed series of GuideTopic values, one per
 * subject, in the order they are written here. Every topic is built the same way: the area label
 * D, a title, a one-line summary, and an array of GuideBlock entries made through G. Some steps
 * also carry a command name such as ZALDELIA_IN_PDF and a button caption, while others carry only
 * text. The class keeps no state, so the same content comes back on every call.
 */
namespace DraneVik.Plugin.Features.Printing;

using DraneVik.Plugin.UI;

/// <summary>Nội dung cẩm nang lĩnh vực In ấn.</summary>
public static class PrintGuide
{
    /// <summary>
    /// Area label "In ấn" (Printing), passed as the first argument of all twelve topics, so they
    /// share one label that can be changed in one place.
    /// </summary>
    private const string D = "In ấn";

    /// <summary>
    /// Builds a fresh collection each call, so callers never share topic objects. The command names
    /// passed to steps, such as ZALDELIA_PLOT or ZALDELIA_IN_KHUNGTONG, are plain literals with no
    /// check here and must be renamed by hand alongside the commands. The first topic names "PDF
    /// đúng khung (A3)" as the default profile, the same string as the SelectedProfile initializer
    /// in PrintPanelSettings, so the two must change together.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() =>
    [
        new(D, "Bắt đầu nhanh: in PDF trong 3 bước", "Cách nhanh nhất để in một loạt bản vẽ ra PDF, không cần thiết lập gì trước.", new GuideBlock[]
        {
            G.Step("Trên Ribbon tab ZALDELIA Tiện ích, bấm lĩnh vực \"In ấn\". Bảng ZALDELIA bên trái hiện danh sách tờ in.", "ZALDELIA_PLOT", "Mở bảng danh sách tờ"),
            G.Step("Bấm \"Chọn vùng\" (Ribbon hoặc nút lớn trên bảng) rồi bôi đen các bản vẽ cần in: click góc thứ nhất, click góc đối diện (như chọn đối tượng bình thường), bôi đen tiếp nếu cần, xong bấm Enter. Plugin tự nhận khung ngoài của từng bản vẽ, đánh số xanh trên màn hình và liệt kê ở bảng bên trái.", "ZALDELIA_IN_CHONVUNG", "Làm ngay"),
            G.Step("Kiểm tra danh sách (bỏ tick tờ không cần in), rồi bấm \"In PDF\". Xong: mỗi tờ một file PDF và một file ghép có mục lục (\"Ghép 1 PDF\" bật sẵn ở hồ sơ PDF).", "ZALDELIA_IN_PDF", "In PDF"),
            G.Tip("PDF được lưu trong thư mục <tên bản vẽ>_PDF ngay cạnh file DWG. Bấm \"Mở thư mục PDF\" trên bảng hoặc Ribbon để xem. Đường dẫn file tối đa 400 ký tự (như OneDrive); tên quá dài được rút gọn, thư mục mặc định không ghi được thì tự rút tên thư mục."),
            G.Tip("Hồ sơ mặc định \"PDF đúng khung (A3)\": trang PDF đúng tỉ lệ khung, cao bằng khổ A3, không thừa lề — phù hợp để ký số."),
            G.Tip("PDF nhẹ, mở nhanh: ZALDELIA không ghi chữ SHX thành ghi chú PDF (biến PDFSHX) — bản đồ nhiều điểm cos không còn hàng chục nghìn ghi chú. Cần tìm chữ SHX trong PDF thì bật ở Thiết lập hồ sơ → Nâng cao. Muốn nhẹ hơn nữa: đổi font số liệu sang Arial (ZALDELIA_FONTSO). Chữ font .VnTime / TCVN3 dễ lỗi phông trong PDF — đổi sang Unicode bằng ZALDELIA_CHU_UNICODE. In bằng lệnh PLOT của AutoCAD thì tự đặt PDFSHX = 0."),
            G.H("Các panel của lĩnh vực In ấn (tab ZALDELIA Tiện ích)"),
            G.P("Theo thứ tự làm: Chọn tờ (Chọn vùng, Khung tổng, Quét cả bản vẽ, Chọn khung, Chọn 2 góc; nút xổ Nhận khung: Khung mẫu, Block mẫu, Layer mẫu, Quy tắc…) · Danh sách tờ (Số khung, Xóa danh sách; mũi tên ▾: In nhiều bản vẽ, Ghép PDF — bảng danh sách tờ: bấm nút lĩnh vực In ấn) · Hồ sơ & thiết lập (chọn hồ sơ, Thiết lập hồ sơ…, Máy in hồ sơ, Khổ, Màu, Hướng, Ghép 1 PDF, Chỉ giữ file gộp) · In (In PDF, In máy in giấy, Máy in giấy, Mở thư mục PDF)."),
        }),

        new(D, "In nhiều bản vẽ cùng lúc", "Chọn nhiều tệp DWG (hoặc cả thư mục) — plugin tự mở, nhận khung, in PDF từng bản vẽ và ghép 1 PDF chung.", new GuideBlock[]
        {
            G.Step("Tab ZALDELIA Tiện ích → In ấn → panel \"Danh sách tờ\" → bấm mũi tên ▾ dưới tên panel → \"In nhiều bản vẽ\". Hộp thoại In nhiều bản vẽ mở ra.", "ZALDELIA_IN_NHIEUFILE", "Mở In nhiều bản vẽ"),
            G.Step("Bấm \"Thêm tệp DWG...\" (giữ Ctrl / Shift để chọn nhiều) hoặc \"Thêm thư mục...\" (tích \"Gồm cả thư mục con\" để lấy cả thư mục con). Có thể kéo thả tệp / thư mục từ Explorer vào danh sách, hoặc bấm \"Bản vẽ đang mở\"."),
            G.Step("Sắp thứ tự: chọn dòng rồi bấm ▲ Lên / ▼ Xuống (giữ Ctrl để chọn nhiều dòng), hoặc \"Sắp theo tên\" (1, 2, 10 — không phải 1, 10, 2). Thứ tự trong danh sách là thứ tự trang trong PDF chung. \"Xóa khỏi danh sách\" chỉ bỏ dòng, không xóa tệp."),
            G.Step("Chọn cách nhận khung: \"Tự nhận khung ngoài\" (như Chọn vùng bôi đen cả Model; Model không có khung thì in theo từng Layout) hoặc \"Theo quy tắc nhận khung đã dạy\" (như Quét cả bản vẽ)."),
            G.Step("Chọn hồ sơ in PDF (cùng hồ sơ với nút In PDF — khổ, màu, tên tệp theo hồ sơ) và thư mục lưu PDF."),
            G.Step("Muốn 1 tệp chung: tích \"Ghép tất cả thành 1 tệp PDF chung\", đặt tên tệp. Bỏ \"Giữ cả PDF của từng bản vẽ\" nếu chỉ cần tệp chung."),
            G.Step("Bấm \"In PDF\". Plugin mở lần lượt từng bản vẽ ở chế độ chỉ đọc, in, đóng không lưu. Xong hiện bảng kết quả: bản vẽ nào đã in bao nhiêu tờ, bản vẽ nào bỏ qua và vì sao; nút mở tệp PDF chung / thư mục."),
            G.Tip("Muốn dừng: bấm \"Hủy in\" trên hộp tiến độ in, hoặc nhấn Esc giữa hai bản vẽ — bản vẽ đã in vẫn giữ, phần còn lại ghi \"Đã dừng\"."),
            G.Tip("Tờ của hai bản vẽ trùng tên tệp (vd mẫu tên {STT}) thì tự thêm tên bản vẽ vào trước, không ghi đè nhau."),
            G.Warn("Tệp bị chương trình khác khóa, tệp hỏng, bản vẽ không nhận ra khung: bỏ qua, ghi vào bảng kết quả, không dừng cả loạt. Bản vẽ đang mở sẵn trong AutoCAD thì in đúng bản đang mở (kể cả thay đổi chưa lưu) và không đóng nó."),
        }),

        new(D, "Ghép PDF bất kỳ", "Ghép các tệp PDF có sẵn thành 1 tệp theo thứ tự tự chọn, có mục lục.", new GuideBlock[]
        {
            G.Step("Tab ZALDELIA Tiện ích → In ấn → panel \"Danh sách tờ\" → mũi tên ▾ → \"Ghép PDF\".", "ZALDELIA_IN_GHEPPDF", "Mở Ghép PDF"),
            G.Step("Bấm \"Thêm tệp PDF...\" / \"Thêm thư mục...\" hoặc kéo thả tệp PDF vào danh sách."),
            G.Step("Sắp thứ tự bằng ▲ Lên / ▼ Xuống, hoặc \"Sắp theo tên\" (1, 2, 10). Bỏ tệp thừa bằng \"Xóa khỏi danh sách\"."),
            G.Step("Kiểm tra \"Tệp ghép ra\" (tự gợi ý trong thư mục tệp đầu tiên; bấm \"Chọn...\" để đổi), rồi bấm \"Ghép PDF\"."),
            G.Tip("Tích \"Mục lục theo tên từng tệp\" để có bookmark ở trang đầu mỗi tệp — mở PDF là nhảy nhanh tới từng bản vẽ."),
            G.Warn("Tệp có mật khẩu hoặc hỏng được bỏ qua và báo rõ tên ở bảng kết quả — mở khóa / xuất lại tệp đó rồi ghép lại. Tệp ghép ra không được trùng một tệp trong danh sách và không được đang mở trong trình đọc PDF."),
        }),

        new(D, "Khung tổng: in theo rectangle bao các bản vẽ", "Vẽ một rectangle bao hàng chục bản vẽ — plugin tự nhận từng khung bên trong, không phải bôi đen.", new GuideBlock[]
        {
            G.Step("Vẽ một rectangle (polyline chữ nhật) bao trọn các bản vẽ cần in. Bấm \"Khung tổng\", chọn rectangle đó (hoặc Enter rồi bấm 2 góc).", "ZALDELIA_IN_KHUNGTONG", "Khung tổng"),
            G.P("Plugin đọc thẳng các khung trong rectangle từ bản vẽ (không chọn đối tượng nên không lag), nhận khung ngoài của từng bản vẽ đúng như \"Chọn vùng\" (bỏ viền trong, ô bảng, chi tiết và chính rectangle bao)."),
            G.P("Thứ tự tờ tự nhận theo cách xếp bản vẽ: xếp 1 hàng → trái sang phải; 1 cột → trên xuống dưới; xếp lưới → đọc theo chiều nhiều tờ hơn (nhiều cột hơn hàng thì từng hàng trái → phải, nhiều hàng hơn cột thì từng cột trên → dưới). Dòng trạng thái báo thứ tự đã dùng."),
            G.Tip("Giữ rectangle trên một layer không in (vd Defpoints) để lần sau chọn lại nhanh. Bản vẽ nằm cắt ngang mép rectangle bị bỏ qua — rectangle phải bao trọn khung."),
        }),

        new(D, "Chọn tờ cần in", "4 cách chọn tờ: bôi đen, chọn từng khung, chọn 2 góc, quét cả bản vẽ.", new GuideBlock[]
        {
            G.H("Chọn vùng (bôi đen) — nhanh nhất"),
            G.P("Bôi đen cả loạt bản vẽ. Plugin tìm mọi hình chữ nhật (polyline, block khung tên) trong vùng chọn, giữ khung ngoài cùng của từng bản vẽ, tự bỏ viền trong, ô bảng, chi tiết, và hình chữ nhật bao nhiều bản vẽ."),
            G.Step("Bấm Chọn vùng, bôi đen, Enter.", "ZALDELIA_IN_CHONVUNG", "Làm ngay"),
            G.Tip("Nhanh hơn nữa: bôi đen các bản vẽ trước rồi bấm \"In PDF\" — plugin nhận khung và in luôn trong một lần bấm (khi đang bôi đen sẵn, danh sách đang trống hoặc danh sách thuộc bản vẽ khác)."),
            G.Warn("Nếu vùng bôi đen cắt ngang một bản vẽ (không bao trọn khung ngoài), bản vẽ đó sẽ bị bỏ qua. Bôi đen rộng hơn để bao trọn."),
            G.Tip("Tick \"Cộng thêm vào danh sách khi chọn tiếp\" trên bảng để bôi đen nhiều lần, cộng dồn các tờ."),

            G.H("Chọn khung — cho bản vẽ lộn xộn"),
            G.Step("Bấm Chọn khung rồi chọn từng khung (polyline chữ nhật hoặc block). Mỗi đối tượng chọn là một tờ.", "ZALDELIA_IN_CHONKHUNG", "Làm ngay"),

            G.H("Chọn 2 góc — vùng in bất kỳ"),
            G.Step("Bấm Chọn 2 góc, chọn 2 góc đối diện của vùng cần in.", "ZALDELIA_IN_2GOC", "Làm ngay"),

            G.H("Quét cả bản vẽ — theo quy tắc"),
            G.Step("Dùng khi đã có quy tắc nhận khung (xem chủ đề \"Nhận khung theo mẫu\"). Bấm \"Quét cả bản vẽ\" trên Ribbon (\"Quét tất cả\" trong nút ⋯ trên bảng): plugin tìm mọi khung trong Model và các Layout. Chưa có quy tắc nào thì tự nhận khung ngoài như bôi đen cả Model (Model không có khung thì theo từng Layout).", "ZALDELIA_IN_QUET", "Làm ngay"),

            G.H("Sắp xếp và kiểm tra danh sách"),
            G.P("Trên bảng ZALDELIA (danh sách tờ): ▲ ▼ đổi thứ tự tờ, bỏ tick tờ không in (Chọn in hết / Bỏ chọn hết trong nút ⋯ hoặc chuột phải danh sách), \"Xóa tờ\" bỏ các dòng đang bôi khỏi danh sách (bôi dòng — Ctrl / Shift chọn nhiều; chưa bôi dòng nào thì hỏi xóa cả danh sách), \"Zoom\" hoặc nháy đúp một dòng để zoom tới tờ đó. Số thứ tự trên màn hình chính là thứ tự trang trong file PDF ghép."),
            G.Tip("Bỏ tick \"Hiện số khung\" trên bảng (hoặc nút \"Số khung\" trên Ribbon) để ẩn khung xanh và số thứ tự — chỉ hiển thị, không ghi vào file."),
        }),

        new(D, "Hồ sơ in: mẫu sẵn và tự tạo", "Hồ sơ = bộ thiết lập máy in, khổ, màu nét, tên file. Chọn hồ sơ là in đúng kiểu.", new GuideBlock[]
        {
            G.P("Hồ sơ mẫu có sẵn: PDF đúng khung (A3 / A1), PDF A3 đen trắng, PDF tự nhận khổ, PDF màu / thang xám đúng khung, PDF theo thiết lập layout, Máy in A4 / A3, Plotter A1 / A0."),
            G.Step("Chọn hồ sơ ở ô \"Hồ sơ\" trên Ribbon hoặc trên bảng ZALDELIA (danh sách tờ)."),
            G.Step("Chỉnh nhanh máy in, khổ, màu, hướng ngay trên Ribbon (panel Hồ sơ & thiết lập)."),
            G.Step("Muốn chỉnh chi tiết: mở Thiết lập hồ sơ (5 thẻ: Máy in & khổ, Nét & màu, Tên file & nơi lưu, Nâng cao, Nhận khung).", "ZALDELIA_IN_THIETLAP", "Mở thiết lập"),
            G.Step("Sửa xong bấm \"Lưu thành...\" để tạo hồ sơ riêng (hồ sơ mẫu không sửa đè được)."),
            G.Tip("Chỉnh nhanh chưa lưu vẫn được nhớ riêng cho từng hồ sơ (đổi hồ sơ rồi quay lại, mở lại AutoCAD vẫn còn). \"Bỏ sửa\" trong Thiết lập hồ sơ để trở lại đúng như hồ sơ đã lưu."),
            G.H("Chia sẻ cho cả phòng"),
            G.P("Dùng \"Xuất...\" để lưu hồ sơ ra file .json gửi đồng nghiệp, họ bấm \"Nhập...\". Hoặc đặt \"Thư mục hồ sơ dùng chung\" (thẻ Nâng cao) trỏ tới ổ mạng của phòng: mọi file .json trong đó hiện thành hồ sơ mẫu trên mọi máy."),
        }),

        new(D, "Khổ giấy, hướng và tỉ lệ", "Ba chế độ khổ giấy và khi nào dùng.", new GuideBlock[]
        {
            G.H("Đúng khung (khuyên dùng cho PDF)"),
            G.P("Trang PDF có đúng tỉ lệ của khung: chiều cao trang = cạnh ngắn của khổ đã chọn (vd A3 = 297 mm), chiều dài theo khung. Không thừa lề trắng; khung dài tùy ý (khổ dài) vẫn ra đúng. Phù hợp nộp hồ sơ, ký số."),
            G.H("Tự nhận khổ chuẩn"),
            G.P("Plugin chọn khổ A4…A0 hoặc khổ dài (A3x3, A4x4…) theo kích thước khung. Tờ ghi \"?\" là chưa chắc chắn — chọn lại khổ ở cột KHỔ trên bảng."),
            G.H("Khổ cố định"),
            G.P("Mọi tờ in vừa vào 1 khổ chọn trước. Dùng cho máy in giấy."),
            G.Tip("Hướng giấy mặc định \"Tự động theo khung\": khung ngang in giấy ngang, khung dọc in giấy dọc. Có thể ép luôn ngang / luôn dọc."),
            G.Tip("Tỉ lệ mặc định Fit (vừa khổ). Cần in đúng tỉ lệ 1:500, 1:1000… thì chọn \"Tỉ lệ cố định\" trong Thiết lập hồ sơ và khai báo đơn vị bản vẽ (m hay mm)."),
        }),

        new(D, "Màu và nét in", "Chọn bảng nét (CTB), độ dày nét, độ trong suốt.", new GuideBlock[]
        {
            G.Step("Chọn ô \"Màu\" trên Ribbon: Đen trắng (monochrome.ctb), Màu (acad.ctb), Thang xám (Grayscale.ctb) hoặc bảng nét riêng của phòng."),
            G.Step("Trong Thiết lập hồ sơ → thẻ Nét & màu: bật/tắt in theo độ dày nét, phóng độ dày nét theo tỉ lệ, in độ trong suốt.", "ZALDELIA_IN_THIETLAP", "Mở thiết lập"),
            G.Tip("Bảng nét riêng của phòng: chép file .ctb vào thư mục Plot Styles của AutoCAD, nó sẽ hiện trong danh sách."),
        }),

        new(D, "Tên file, ghép PDF và ký số", "Đặt tên file theo mẫu, ghép 1 file có mục lục, PDF sẵn sàng ký số.", new GuideBlock[]
        {
            G.P("Mẫu tên file từng tờ (Thiết lập hồ sơ → Tên file & nơi lưu). Các biến: {DWG} tên bản vẽ, {STT} số tờ, {LAYOUT}, {KHO} khổ, {NGAY} ngày in, {ATT:TAG} giá trị attribute của block khung tên (vd {ATT:SO_HIEU})."),
            G.P("Ví dụ: {DWG}_{STT} → \"Hộ chiếu BM5.1_01.pdf\"."),
            G.Step("Bật \"Ghép 1 PDF\" trên Ribbon để có thêm 1 file ghép tất cả các tờ, có mục lục (bookmark) theo tên từng tờ."),
            G.Step("Chỉ cần file gộp, không cần PDF lẻ từng tờ: tích thêm \"Chỉ giữ file gộp\" ngay dưới \"Ghép 1 PDF\" (mặc định tắt = lưu cả file lẻ và file gộp)."),
            G.Tip("PDF do plugin tạo không mã hóa và có thông tin tác giả (mặc định: ZALDELIA CAD) — mở bằng phần mềm ký số là ký được ngay."),
            G.Warn("Nếu file PDF đích đang mở trong trình đọc PDF, plugin sẽ báo và không in — đóng file rồi in lại."),
        }),

        new(D, "Nhận khung theo mẫu (Quét cả bản vẽ)", "Khai báo quy tắc một lần, lần sau bấm Quét là ra đủ tờ.", new GuideBlock[]
        {
            G.Step("Khung mẫu: chọn 1 khung trên bản vẽ → plugin tìm mọi khung cùng kích thước, không phụ thuộc layer. Nếu các khung chỉ cùng chiều cao, chiều dài khác nhau thì trả lời \"Có\" khi được hỏi (khung dài tùy ý).", "ZALDELIA_IN_KHUNGMAU", "Chọn khung mẫu"),
            G.Step("Block mẫu: chọn 1 block khung tên → tìm mọi block cùng tên.", "ZALDELIA_IN_BLOCKMAU", "Chọn block mẫu"),
            G.Step("Layer mẫu: chọn 1 polyline khung → tìm mọi polyline chữ nhật cùng layer.", "ZALDELIA_IN_LAYERMAU", "Chọn layer mẫu"),
            G.Step("Xem / bật tắt / xóa quy tắc: Quy tắc... (thẻ Nhận khung trong Thiết lập hồ sơ).", "ZALDELIA_IN_QUYTAC", "Mở quy tắc"),
            G.Tip("Quy tắc được lưu lại, dùng cho mọi bản vẽ sau. Layout không có khung nào được liệt kê thành tờ \"cả layout\" (bỏ tick sẵn nếu bản vẽ đã có khung thật — tick lại nếu muốn in)."),
        }),

        new(D, "In ra máy in giấy", "In trực tiếp ra máy in / plotter của phòng.", new GuideBlock[]
        {
            G.Step("Chọn máy in ở ô \"Máy in giấy\" trên Ribbon (panel In)."),
            G.Step("Chọn hồ sơ khổ cố định phù hợp (vd \"Máy in A3\", \"Plotter A1\"), hoặc đặt Khổ trên Ribbon."),
            G.Step("Bấm \"In máy in giấy\". Mỗi tờ là một lệnh in riêng nên máy in tự đổi khổ giữa các tờ.", "ZALDELIA_IN_MAYIN", "In máy in giấy"),
            G.Tip("Số bản in đặt trong Thiết lập hồ sơ → Máy in & khổ giấy."),
        }),

        new(D, "Xử lý sự cố thường gặp", "Không nhận ra khung, bấm không ăn, máy in không có khổ...", new GuideBlock[]
        {
            G.H("Bôi đen mà không nhận ra khung"),
            G.P("Khung phải là polyline chữ nhật kín hoặc block. Bôi đen bao trọn khung ngoài. Khung vẽ bằng 4 đoạn LINE rời thì dùng \"Chọn 2 góc\"."),
            G.H("Bấm nút trên bảng mà chưa thấy gì"),
            G.P("Lần bấm đầu tiên sau khi chuyển sang cửa sổ khác đôi khi chỉ kích hoạt bảng — bấm lại một lần."),
            G.H("Máy in không có khổ phù hợp"),
            G.P("Plugin báo các tờ không in được và hỏi có in phần còn lại không. Đổi khổ / hồ sơ, hoặc dùng \"DWG To PDF.pc3\" (có đủ khổ)."),
            G.H("File PDF đang mở"),
            G.P("Đóng file PDF trong trình đọc PDF rồi in lại — plugin không ghi đè được file đang mở."),
            G.Tip("Lỗi khác: xem bài \"Mẹo dùng chung và xử lý sự cố\" (thẻ Chung) để gửi nhật ký lỗi cho người phát triển."),
        }),
    ];
}
