/*
 * Supplies the guide's general topics as lazily produced sequences. Intro yields one
 * getting-started topic. More yields six topics: installation and updates, the reference panel,
 * everyday tips and troubleshooting, sending feedback, reading replies, and the unfinished
 * ventilation area. Each topic is built from a group label, a title, a one-line summary and an
 * array of values returned by calls on G, where step calls may add a named command and action
 * argument. Both methods are iterators, so each enumeration runs the body again, builds fresh
 * objects, and returns them in yield order. No state is kept between calls.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.UI
{
    /// <summary>
    /// Hướng dẫn cấp tổng quát: luồng chung của ZALDELIA CAD và hướng dẫn bản thân cửa sổ Hướng dẫn /
    /// Góp ý. Nội dung viết CHO NGƯỜI DÙNG CUỐI — không phải tài liệu kỹ thuật.
    /// </summary>
    public static class GeneralGuide
    {
        /// <summary>
        /// Iterator that yields exactly one topic, so a caller always receives a one-element
        /// sequence. Nothing is built until enumeration starts, and enumerating twice constructs
        /// two separate topic objects. Its group label matches the label of the first five topics
        /// in More, so any grouping by that first argument puts them together.
        /// </summary>
        public static IEnumerable<GuideTopic> Intro()
        {
            // The array order is the reading order: a paragraph, then a heading followed by its
            // steps, repeated for each section, with the two tips last. Step calls that pass
            // command: carry a typed command string for the add-in, here for activation, the
            // ribbon toggle, the guide window and the print panel. Step calls with only action:
            // carry a label and no command. Titles quoted inside the text, such as the
            // installation topic's title, are plain text copies of titles yielded in More, so
            // renaming a topic means editing these quotes by hand.
            yield return new GuideTopic("Chung", "Bắt đầu: làm quen ZALDELIA CAD",
                "Đọc bài này trước — 5 phút để biết mọi thứ nằm ở đâu.",
                new[]
                {
                    G.P("ZALDELIA CAD là bộ công cụ AutoCAD cho bản vẽ mỏ: lộ thiên (bề mặt 3D, mặt cắt, khối " +
                        "lượng, cung độ, thiết kế tầng), trắc địa (hệ toạ độ, mốc, sổ đo máy, bình sai theo " +
                        "TCVN 10673:2015, tiến độ lò, cho hướng, định hướng qua giếng, chuyền cao, đào lò đối " +
                        "hướng, cắm mốc, khoan nổ mìn, quan trắc dịch chuyển, đám mây điểm, mảnh bản đồ), địa " +
                        "chất (lỗ khoan, mặt cắt địa chất, tô nham thạch, vỉa và trữ lượng), hầm lò (tờ ngã ba, " +
                        "tiết diện lò, thép khung chống), in PDF hàng loạt, chuẩn hóa layer. Thông gió đang " +
                        "được xây dựng."),
                    G.H("Lần đầu dùng"),
                    G.Step("Cài bằng bộ cài ZALDELIA-Setup (xem bài \"Cài đặt, cập nhật và nhắc bản mới\"), mở " +
                           "AutoCAD → trên Ribbon có 5 tab công cụ ZALDELIA (Hầm lò, Bản đồ, Khối lượng, Địa " +
                           "chất, Tiện ích) và tab cuối ZALDELIA CAD (hướng dẫn, phiên bản, góp ý).",
                           action: "Làm ngay"),
                    G.Step("Máy mới cài được dùng thử 60 ngày, đủ mọi tính năng. Có mã kích hoạt thì nhập ở " +
                           "nút Kích hoạt (xem bài \"Kích hoạt plugin\").",
                           command: "ZALDELIA_KICHHOAT", action: "Mở cửa sổ Kích hoạt"),
                    G.Step("Mở một bản vẽ, chọn lĩnh vực cần làm rồi đọc bài \"Bắt đầu nhanh\" / \"Quy trình " +
                           "tổng thể\" của lĩnh vực đó trong cửa sổ này (thẻ Bản đồ, Trắc địa, Khối lượng, In ấn...).",
                           action: "Làm ngay"),
                    G.Step("Mở hộp thoại bất kỳ của Bản đồ, Trắc địa, Khối lượng hoặc Thiết kế mỏ: bảng " +
                           "\"Chỉ dẫn\" hiện sát bên phải hộp thoại — các bước làm, công thức, điều TCVN và số " +
                           "liệu bài đang tính. F1 ẩn / hiện tạm; không muốn bảng tự hiện thì tắt bằng nút " +
                           "Chỉ dẫn (tab ZALDELIA CAD → Hướng dẫn) hoặc nút \"Tắt chỉ dẫn\" ngay trên bảng.",
                           action: "Làm ngay"),
                    G.H("Các tab Ribbon"),
                    G.Step("ZALDELIA Hầm lò (Hầm lò · Thông gió), ZALDELIA Bản đồ (Bản đồ · Trắc địa), ZALDELIA Khối lượng " +
                           "(Khối lượng · Thiết kế mỏ), ZALDELIA Địa chất, ZALDELIA Tiện ích (In ấn · Công cụ) — Tiện ích " +
                           "là công cụ AutoCAD chung. Tab cuối ZALDELIA CAD gom mọi thứ phụ trợ. Tab không dùng " +
                           "thì tắt cho gọn (tab ZALDELIA CAD → Giao diện → \"Ẩn / hiện tab Ribbon\", lệnh ZALDELIA_RIBBON; " +
                           "tab ZALDELIA CAD luôn hiện).",
                           command: "ZALDELIA_RIBBON", action: "Ẩn / hiện tab"),
                    G.H("Mỗi tab"),
                    G.Step("Tab có 2 lĩnh vực (ZALDELIA Hầm lò, ZALDELIA Bản đồ, ZALDELIA Khối lượng, ZALDELIA Tiện ích) có ô " +
                           "\"Lĩnh vực\" đầu tiên bên trái (nền xanh, tên ô ghi lĩnh vực đang chọn): bấm " +
                           "lĩnh vực nào thì các nút phía sau đổi thành bộ nút của lĩnh vực đó. Mỗi tab nhớ " +
                           "lĩnh vực chọn lần trước. Bản đồ, Trắc địa, Khối lượng, Thiết kế mỏ, Địa chất nhiều " +
                           "công cụ nên chia ô \"Mục\" (nền xanh, tên ô ghi mục đang ở, vd \"Mục: Điểm đo\") — " +
                           "chọn mục nào hiện nút của mục đó.",
                           action: "Làm ngay"),
                    G.Step("Giữa: các panel của mục đang chọn, xếp theo thứ tự công việc (vd ZALDELIA Khối lượng " +
                           "→ Khối lượng → mục Mặt cắt song song: Mặt cắt → Kế hoạch trên MC → Khối lượng " +
                           "theo MC).",
                           action: "Làm ngay"),
                    G.Step("Tab cuối \"ZALDELIA CAD\": Hướng dẫn sử dụng · Học thực hành · Chỉ dẫn · Danh sách " +
                           "lệnh · Tính năng mới · Thông tin phiên bản · Kích hoạt · Kiểm tra cập nhật · Có gì " +
                           "mới · Điều khoản sử dụng · Góp ý báo lỗi · Liên hệ (QR Telegram) · Ẩn / hiện tab. " +
                           "Đang làm ở tab nào thì sang ZALDELIA CAD bấm Hướng dẫn / Học thực hành là mở đúng lĩnh " +
                           "vực đó. Có bản mới thì tên tab đổi \"ZALDELIA CAD ●\".",
                           command: "ZALDELIA_HUONGDAN", action: "Mở Hướng dẫn"),
                    G.H("Bảng ZALDELIA CAD bên trái màn hình"),
                    G.Step("Bấm nút lĩnh vực là bảng ZALDELIA CAD neo bên trái mở đúng nội dung: In ấn → danh sách " +
                           "tờ in; Bản đồ, Khối lượng, Thiết kế mỏ → danh sách bề mặt theo kỳ, lỗi số liệu; " +
                           "Trắc địa → danh mục mốc. Bảng đang mở mà bấm sang tab ZALDELIA khác thì bảng đổi theo " +
                           "lĩnh vực của tab đó. Bảng chỉ chứa thao tác chính; thiết lập chi tiết nằm trong " +
                           "hộp thoại mở từ Ribbon.",
                           command: "ZALDELIA_PLOT", action: "Mở bảng In ấn"),
                    G.Tip("Rê chuột lên nút bất kỳ trên Ribbon để xem giải thích ngắn. Mọi nút đều có lệnh gõ " +
                          "được (ZALDELIA_...) — xem thẻ \"Danh sách lệnh\"."),
                    G.Tip("Cửa sổ hướng dẫn không chặn AutoCAD: vừa đọc vừa làm. Nút \"▶ Làm ngay\" chạy " +
                          "luôn thao tác đó trên bản vẽ đang mở. Ô tìm kiếm tìm trên mọi thẻ."),
                });
        }

        /// <summary>
        /// Iterator that yields six topics in a fixed order. The first five share the same group
        /// label as Intro; the last uses a different one. Because the body runs lazily, a caller
        /// that stops after the first topic never builds the arrays of the later ones. Calling More
        /// again starts from the first topic with new objects.
        /// </summary>
        public static IEnumerable<GuideTopic> More()
        {
            // Installation and update topic. Its headings walk through first install, the
            // automatic reminder, installing a new release and tuning the reminder. Only two steps
            // pass a command, the update check and the what's-new window; every other step carries
            // just an action label. The figures in the text, once a day for the check, three days
            // after "remind later" and the SHA-256 check, are literal prose. Nothing in this
            // method reads or enforces them, so the wording has to follow any change in that
            // behaviour. Each doubled backslash in the paths shows as one backslash, for example
            // the settings folder under %AppData%.
            yield return new GuideTopic("Chung", "Cài đặt, cập nhật và nhắc bản mới",
                "Cài bằng bộ cài ZALDELIA-Setup; khi có bản mới plugin tự nhắc, cài bằng một nút bấm.",
                new[]
                {
                    G.H("Cài lần đầu"),
                    G.Step("Lấy file ZALDELIA-Setup-x.y.z.exe: trang cad-downloads.example/setup → Cài đặt (nút tải lấy đúng " +
                           "bản mới nhất trên github.com/cad-dev-team/cad-tools → Releases), hoặc người phụ trách gửi. " +
                           "LƯU bản vẽ và ĐÓNG AutoCAD.",
                           action: "Làm ngay"),
                    G.Step("Bấm đúp ZALDELIA-Setup. Bộ cài cài MỘT LẦN cho mọi tài khoản và mọi bản AutoCAD " +
                           "2022 – 2027 trên máy (C:\\Program Files\\Autodesk\\ApplicationPlugins — AutoCAD " +
                           "tin cậy sẵn, không hỏi \"Load / Do Not Load\").",
                           action: "Làm ngay"),
                    G.Step("Windows hiện hộp xanh \"User Account Control\" — \"Do you want to allow this app " +
                           "to make changes to your device?\" — ghi \"Unknown publisher\" (Nhà phát hành không " +
                           "xác định). Đó là bình thường: bộ cài chưa mua chứng chỉ ký số thương mại. Bấm " +
                           "Yes / Có nếu tệp là ZALDELIA-Setup tải từ cad-downloads.example/setup, github.com/cad-dev-team/cad-tools " +
                           "hoặc do tác giả gửi.",
                           action: "Làm ngay"),
                    G.Tip("Hộp UAC đòi mật khẩu (tài khoản không có quyền quản trị): nhờ người quản trị máy " +
                          "nhập — chỉ cần lúc cài / cập nhật, dùng hằng ngày không cần. Nếu tải từ mạng mà " +
                          "Windows hiện \"Windows protected your PC\" (SmartScreen): bấm \"More info\" → " +
                          "\"Run anyway\"."),
                    G.Step("Mở AutoCAD (2022 đến 2027) → 5 tab ZALDELIA (Hầm lò, Bản đồ, Khối lượng, Địa chất, " +
                           "Tiện ích). Gỡ cài đặt: Windows Settings → Apps → \"ZALDELIA CAD\".",
                           action: "Làm ngay"),
                    G.H("Khi có bản mới — plugin tự nhắc"),
                    G.P("Mỗi lần mở AutoCAD, plugin hỏi máy chủ cập nhật ở nền (tối đa 1 lần/ngày, không " +
                        "làm chậm AutoCAD). Nếu đã có bản mới:"),
                    G.Step("Cửa sổ \"Có bản mới\" tự bật: bản mới, bản đang dùng và những thay đổi. Ba nút: " +
                           "\"Tải và cài đặt\" · \"Nhắc lại sau\" · \"Bỏ qua bản này\".",
                           action: "Làm ngay"),
                    G.Step("Biểu tượng ZALDELIA hiện ở thanh trạng thái góc dưới phải AutoCAD, kèm bong bóng nhắc " +
                           "— bấm vào biểu tượng hoặc dòng chữ trong bong bóng để mở cửa sổ cập nhật.",
                           action: "Làm ngay"),
                    G.Step("Nút \"Kiểm tra cập nhật\" trên Ribbon đổi thành \"● Có bản x.y.z\" và dòng lệnh có " +
                           "một dòng nhắc.",
                           action: "Làm ngay"),
                    G.Tip("Plugin KHÔNG tự tải, không tự cài — chỉ khi người dùng bấm \"Tải và cài đặt\"."),
                    G.H("Cài bản mới"),
                    G.Step("Bấm \"Tải và cài đặt\" (trong cửa sổ tự bật, hoặc bấm \"Kiểm tra cập nhật\" bất cứ " +
                           "lúc nào): plugin tải bộ cài, kiểm tra mã SHA-256 rồi mở bộ cài.",
                           command: "ZALDELIA_CAPNHAT", action: "Kiểm tra cập nhật"),
                    G.Step("Đồng ý đóng AutoCAD (AutoCAD hỏi lưu bản vẽ) để bộ cài thay plugin, rồi mở lại AutoCAD.",
                           action: "Làm ngay"),
                    G.Step("Lần đầu mở AutoCAD sau khi cập nhật, cửa sổ \"Có gì mới\" tóm tắt các thay đổi. " +
                           "Xem lại bất cứ lúc nào bằng lệnh ZALDELIA_COGIMOI hoặc thẻ Thông tin.",
                           command: "ZALDELIA_COGIMOI", action: "Có gì mới"),
                    G.H("Tùy chỉnh việc nhắc"),
                    G.P("\"Nhắc lại sau\" (hoặc đóng cửa sổ): 3 ngày không bật cửa sổ nữa, chỉ còn biểu tượng " +
                        "+ bong bóng ở thanh trạng thái."),
                    G.P("\"Bỏ qua bản này\": không nhắc bằng cửa sổ / bong bóng cho đúng bản đó; có bản sau " +
                        "mới nhắc lại. Vẫn cài được bằng nút \"Kiểm tra cập nhật\"."),
                    G.P("Bỏ tick \"Báo khi có bản mới\" ở góc dưới cửa sổ cập nhật: tắt hẳn cửa sổ tự bật và " +
                        "bong bóng (vẫn còn nút \"● Có bản ...\" và dòng nhắc). Tick lại để bật."),
                    G.Tip("Máy không vào được Internet: lấy file ZALDELIA-Setup mới từ người phụ trách, cài đè " +
                          "như lần đầu (không cần gỡ)."),
                    G.Tip("Cấu hình riêng (hồ sơ in, danh mục layer, vật liệu, hệ số cung độ...) nằm ở " +
                          "%AppData%\\DraneVik — cập nhật không làm mất."),
                });

            // Reference panel topic. It has no headings, only five steps and one closing tip, and
            // only the first step passes a command, the panel on/off toggle. The summary is split
            // over two literals. The trailing space inside the first literal keeps the words apart
            // once the literals are joined; without it the last word of one literal and the first
            // word of the next would run together. The tip's colour and label conventions are
            // descriptive text only.
            yield return new GuideTopic("Chung", "Chỉ dẫn · Căn cứ kỹ thuật: các bước, công thức, viện dẫn khi đang làm",
                "Một bảng, một nút bật / tắt — các bước, công thức, điều khoản TCVN 10673:2015 / thông " +
                "lệ, số liệu bài đang tính.",
                new[]
                {
                    G.Step("Bấm \"Chỉ dẫn\" ở tab ZALDELIA CAD → Hướng dẫn (lệnh ZALDELIA_CHIDAN; hoặc nút trong thẻ " +
                           "Thông tin) để bật / tắt. Nút ghi rõ \"đang bật\" / \"đang tắt\" — lỡ tắt thì bấm " +
                           "lại là bật.",
                           command: "ZALDELIA_CHIDAN", action: "Bật / tắt"),
                    G.Step("Mở AutoCAD không hiện bảng nào. Khi bật: mở hộp thoại Bản đồ, Trắc địa, Khối " +
                           "lượng, Thiết kế mỏ nào (Bình sai, Sổ đo, Định hướng, Quan trắc… · Bề mặt, " +
                           "Mặt cắt, Kế hoạch, Khối lượng, Đối chiếu, Cung độ, Thiết kế tầng) thì bảng chỉ " +
                           "dẫn của tính năng đó nổi sát bên phải hộp thoại, đóng hộp thoại là đóng theo.",
                           action: "Làm ngay"),
                    G.Step("Trong hộp thoại: F1 hoặc nút \"Chỉ dẫn (F1)\" ẩn / hiện tạm; bỏ tick \"Chỉ dẫn " +
                           "bật\" dưới bảng = tắt hẳn (như bấm nút Ribbon). Ô chọn trên đầu bảng xem được " +
                           "bài khác.",
                           action: "Làm ngay"),
                    G.Step("Mỗi bài có: các bước; SỐ LIỆU BÀI ĐANG TÍNH (bấm Tính là cập nhật: trị thực, hạn " +
                           "sai, Đạt / Không đạt, căn cứ từng dòng); CĂN CỨ VÀ CÔNG THỨC (công thức, giải nghĩa " +
                           "ký hiệu, bảng trị số).",
                           action: "Làm ngay"),
                    G.Step("\"Chép nội dung\" chép cả bài (kèm số liệu) để dán vào thuyết minh, hồ sơ nghiệm thu.",
                           action: "Làm ngay"),
                    G.Tip("Viền XANH, nhãn TCVN = bắt buộc theo TCVN 10673:2015 (ghi số điều, số công thức). " +
                          "Viền VÀNG, nhãn THÔNG LỆ = tiêu chuẩn không quy định, lấy theo tài liệu quốc tế " +
                          "ghi kèm — tham khảo, không thay tiêu chuẩn."),
                });

            // Everyday tips and troubleshooting topic. Unlike the others, its summary sits on the
            // same line as the title. Most content is paragraphs under three headings, and the
            // only step comes last, passing the feedback command so the reader can jump straight
            // to reporting a problem. The ribbon-toggle and guide command names written inside the
            // paragraphs are plain text. They must be spelled the same as the command strings
            // passed in Intro, or the advice would name a command that differs from the one the
            // buttons use.
            yield return new GuideTopic("Chung", "Mẹo dùng chung và xử lý sự cố", "Hủy, hoàn tác, mẫu dùng chung, lệnh bị khóa, bấm nút không ăn, báo lỗi.",
                new[]
                {
                    G.H("Thao tác"),
                    G.P("Lệnh của plugin chạy như lệnh AutoCAD thường: đang chọn điểm / đối tượng mà muốn thôi " +
                        "thì bấm Esc. Vẽ xong không ưng thì gõ U (Ctrl+Z) để hoàn tác."),
                    G.P("Dữ liệu plugin (định nghĩa bề mặt, hệ tuyến, đường kế hoạch...) lưu ngay trong file " +
                        "DWG: gửi file DWG cho đồng nghiệp là họ dùng tiếp được."),
                    G.H("Mẫu dùng chung cho cả phòng"),
                    G.P("Hồ sơ in, danh mục layer chuẩn, bảng vật liệu, bảng hệ số cung độ đều xuất / nhập được " +
                        "hoặc có nút \"Lưu làm mẫu của phòng\" — một người soạn, cả phòng dùng."),
                    G.H("Sự cố thường gặp"),
                    G.P("Bấm nút / gõ lệnh mà hiện cửa sổ Kích hoạt: máy chưa kích hoạt, hết hạn dùng thử, hoặc " +
                        "quá 30 ngày không có mạng — xem bài \"Kích hoạt plugin\"."),
                    G.P("Bấm nút trên bảng ZALDELIA hay cửa sổ hướng dẫn mà chưa thấy gì: lần bấm đầu sau khi chuyển " +
                        "cửa sổ đôi khi chỉ kích hoạt cửa sổ — bấm lại một lần."),
                    G.P("Không thấy tab ZALDELIA (ZALDELIA Hầm lò, ZALDELIA Bản đồ, ZALDELIA Khối lượng, ZALDELIA Địa chất, ZALDELIA Tiện ích): " +
                        "gõ lệnh ZALDELIA_HUONGDAN; tab đã tắt thì bật lại bằng ZALDELIA_RIBBON. Báo \"Unknown command\" nghĩa " +
                        "là plugin chưa nạp — cài lại bằng ZALDELIA-Setup (bấm Yes khi Windows hỏi quyền quản trị)."),
                    G.H("Báo lỗi cho người phát triển"),
                    G.Step("Bấm \"Góp ý báo lỗi\" ở tab ZALDELIA CAD → Góp ý (hoặc thẻ Thông tin của Hướng dẫn) (lệnh " +
                           "ZALDELIA_GOPY) — xem bài \"Góp ý, báo lỗi, đề xuất ý tưởng\".",
                           command: "ZALDELIA_GOPY", action: "Mở Góp ý"),
                });

            // Sending-feedback topic. Only the first step passes the feedback command; the
            // remaining steps describe the dialog and carry only action labels. The order puts the
            // two tips before the single warning block, so the activation requirement is the last
            // thing shown. The limits in the text, at most three images and ten submissions per
            // day per machine, are wording only and are not checked here. The quoted title at the
            // end refers to the next topic yielded, so both strings must change together.
            yield return new GuideTopic("Chung", "Góp ý, báo lỗi, đề xuất ý tưởng",
                "Gửi thẳng cho người phát triển từ AutoCAD — có ảnh chụp, nhật ký lỗi; mất mạng thì tự gửi sau.",
                new[]
                {
                    G.P("Gặp lỗi, thấy chỗ chưa tiện hay có ý tưởng công cụ mới: gửi ngay trong AutoCAD, " +
                        "người phát triển nhận được tức thì kèm ảnh và thông tin cần thiết."),
                    G.H("Gửi góp ý"),
                    G.Step("Bấm \"Góp ý báo lỗi\" ở tab ZALDELIA CAD → Góp ý (hoặc thẻ Thông tin của Hướng dẫn) (hoặc gõ " +
                           "ZALDELIA_GOPY). Plugin tự chụp cửa sổ AutoCAD ngay lúc bấm.",
                           command: "ZALDELIA_GOPY", action: "Mở Góp ý"),
                    G.Step("Chọn loại: Báo lỗi · Góp ý · Ý tưởng mới. Ô \"Lệnh liên quan\" tự điền lệnh ZALDELIA vừa " +
                           "dùng — sửa nếu không đúng.",
                           action: "Làm ngay"),
                    G.Step("Ghi tiêu đề ngắn và nội dung: đang làm gì, bấm nút nào, thấy gì, mong muốn ra sao. " +
                           "Càng cụ thể càng dễ sửa.",
                           action: "Làm ngay"),
                    G.Step("Ảnh: xem ảnh chụp tự động, bấm × để bỏ nếu không muốn gửi. Thêm ảnh bằng " +
                           "\"Chụp lại AutoCAD\", Ctrl+V (sau khi chụp màn hình Win+Shift+S) hoặc \"Chọn file ảnh…\" " +
                           "— tối đa 3 ảnh.",
                           action: "Làm ngay"),
                    G.Step("Báo lỗi thì để tick \"Gửi kèm nhật ký\" — giúp tìm lỗi nhanh hơn nhiều. Ghi số điện " +
                           "thoại nếu muốn được gọi lại hỏi thêm.",
                           action: "Làm ngay"),
                    G.Step("Bấm Gửi. Thành công thì hiện số góp ý (#12...).",
                           action: "Làm ngay"),
                    G.H("Khi lệnh bị lỗi"),
                    G.P("Dòng lệnh báo \"Lỗi khi chạy ZALDELIA_...\" kèm gợi ý \"Gõ ZALDELIA_GOPY để báo lỗi này\". " +
                        "Mở Góp ý ngay sau đó thì loại Báo lỗi, lệnh, tiêu đề và chi tiết lỗi đã được điền sẵn — " +
                        "chỉ cần ghi thêm đang làm gì rồi bấm Gửi."),
                    G.H("Gửi được những gì"),
                    G.P("Nội dung anh/chị ghi, ảnh đính kèm, phiên bản ZALDELIA CAD và AutoCAD, tên máy, người dùng / " +
                        "đơn vị theo mã kích hoạt, tên bản vẽ đang mở. File bản vẽ chỉ gửi khi tick ô " +
                        "\"Gửi kèm bản vẽ\" — xem bài \"Góp ý của tôi: phản hồi, gửi kèm bản vẽ\"."),
                    G.Tip("Không có mạng: góp ý được lưu trên máy và tự gửi khi mở AutoCAD lần sau có mạng."),
                    G.Tip("Mỗi máy gửi được tối đa 10 góp ý mỗi ngày — có nhiều ý thì gộp vào một góp ý."),
                    G.Warn("Chỉ máy đã kích hoạt hoặc đang dùng thử mới gửi được góp ý."),
                });

            // Feedback-replies topic. It is split into reading replies and attaching the open
            // drawing. Two steps pass commands: the step for the personal feedback list and the
            // first step of the drawing section, which reuses the feedback command. The timings
            // and sizes in the text, a check every three hours, seven days of local retention,
            // thirty days on the server and a 90 MB cap after compression, are prose only. They
            // need updating by hand if the behaviour they describe changes.
            yield return new GuideTopic("Chung", "Góp ý của tôi: phản hồi, gửi kèm bản vẽ",
                "Xem trạng thái góp ý đã gửi, đọc và trả lời phản hồi của người phát triển; gửi kèm bản vẽ đang làm khi báo lỗi.",
                new[]
                {
                    G.P("Người phát triển đọc góp ý, trả lời và báo khi đã sửa ngay trong AutoCAD. Khi báo " +
                        "lỗi có thể gửi kèm bản vẽ đang làm để người phát triển mở ra xem đúng chỗ lỗi."),
                    G.H("Xem phản hồi"),
                    G.Step("Có phản hồi mới thì lúc mở AutoCAD (và cứ 3 giờ một lần) dòng lệnh báo \"Có 1 phản " +
                           "hồi mới cho góp ý #12 — gõ ZALDELIA_GOPY_CUATOI để xem\".",
                           action: "Làm ngay"),
                    G.Step("Gõ ZALDELIA_GOPY_CUATOI hoặc bấm mũi tên ▾ dưới nút Góp ý báo lỗi → \"Góp ý của tôi\".",
                           command: "ZALDELIA_GOPY_CUATOI", action: "Mở Góp ý của tôi"),
                    G.Step("Bên trái là các góp ý máy này đã gửi: trạng thái (Mới / Đã xem / Đang làm / " +
                           "Đã xong ở bản x.y...), dấu \"● mới\" khi có phản hồi chưa đọc.",
                           action: "Làm ngay"),
                    G.Step("Chọn một góp ý: bên phải là hội thoại. Muốn trả lời thì ghi vào ô dưới cùng → " +
                           "\"Gửi trả lời\" (hoặc Ctrl+Enter).",
                           action: "Làm ngay"),
                    G.Tip("Chỉ thấy góp ý gửi từ chính máy này. Không có mạng thì tin trả lời được lưu và tự " +
                          "gửi khi mở AutoCAD lần sau."),
                    G.H("Gửi kèm bản vẽ khi báo lỗi"),
                    G.Step("Trong hộp thoại Góp ý, ô \"Gửi kèm bản vẽ đang mở\" tự tick khi chọn Báo lỗi (bỏ " +
                           "tick nếu không muốn gửi). Ô ghi tên bản vẽ và dung lượng ước lượng.",
                           command: "ZALDELIA_GOPY", action: "Mở Góp ý"),
                    G.Step("Bản vẽ có thay đổi chưa lưu: plugin lưu một bản sao đúng hiện trạng vào thư mục tạm " +
                           "— KHÔNG lưu đè, không đổi tên bản vẽ đang mở.",
                           action: "Làm ngay"),
                    G.Step("Bấm Gửi: góp ý gửi trước, rồi bản vẽ (nén zip cùng nhật ký plugin) tải lên có thanh " +
                           "tiến trình. Đóng hộp thoại thì vẫn tải tiếp ở nền; \"Hủy tải bản vẽ\" để thôi gửi bản vẽ.",
                           action: "Làm ngay"),
                    G.Tip("Mất mạng giữa chừng: bản vẽ được lưu trên máy và tự tải lại khi mở AutoCAD lần sau " +
                          "(giữ tối đa 7 ngày)."),
                    G.Warn("Bản vẽ chỉ dùng để tìm lỗi và tự xóa khỏi máy chủ sau 30 ngày. Gói tối đa 90 MB " +
                           "sau nén; xref và ảnh đính kèm chỉ ghi tên, không gửi file."),
                });

            // Placeholder topic for the ventilation area, yielded last. Its group label differs
            // from all other topics here, so it lands in its own group wherever topics are grouped
            // by the first argument. It holds only paragraphs and a heading, with no step,
            // command, action, tip or warning. The Intro text also describes this area as still
            // under construction, so both places need editing when the area is finished.
            yield return new GuideTopic("Thông gió", "Thông gió — đang phát triển",
                "Các công cụ dự kiến cho lĩnh vực Thông gió.",
                new[]
                {
                    G.P("Lĩnh vực Thông gió đang được xây dựng; các nút dự kiến hiện mờ trên Ribbon (chọn lĩnh " +
                        "vực \"Thông gió\")."),
                    G.H("Dự kiến"),
                    G.P("Vẽ sơ đồ mạng gió, chiều gió, công trình thông gió; tính lưu lượng, hạ áp, phân phối gió."),
                });
        }
    }
}
