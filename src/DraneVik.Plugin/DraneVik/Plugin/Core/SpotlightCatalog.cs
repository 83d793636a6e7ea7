/*
 * A fixed, ordered list of "what's new" entries that Spotlight.Pending and Spotlight.All filter
 * without changing their order. Each entry's FromVersion is parsed with Version.TryParse and
 * compared numerically with the running version, so a malformed version string keeps that entry
 * out of the pending list but not out of All. Ids are matched against the dismissed list
 * case-insensitively, so ids must stay unique ignoring case, or two entries would share one
 * dismissal. The try-command drives locking: both learning entries use the same command, so
 * locking it hides both.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Core
{
    /// <summary>
    /// Danh sách Điều mới. Thêm một mục là thêm một dòng, không đụng tới cơ chế: <c>FromVersion</c> so với
    /// phiên bản assembly. <c>TryCommand</c> là lệnh để thử; lệnh bị khóa thì mục không hiện.
    /// </summary>
    public static class SpotlightCatalog
    {
        public static readonly IReadOnlyList<SpotlightItem> Items = new[]
        {
            new SpotlightItem(
                "hoc-thuc-hanh", "2.8.0",
                "Học thực hành",
                "Làm thật trên tệp demo — từng bước, có chỉ chỗ bấm, tự nhận bước xong, làm giúp khi kẹt.",
                new[]
                {
                    "Moong lộ thiên giả lập, 2 kỳ đo — không đụng bản vẽ thật",
                    "Bài 1: điểm đo → bề mặt → mặt cắt → khối lượng → nghiệm thu",
                    "Nút \"Học thực hành\" có ở mọi tab ZALDELIA",
                },
                "learn", "ZALDELIA_HOC", "Danh sách bài"),
            new SpotlightItem(
                "kieu-trinh-bay-mc", "2.9.0",
                "Kiểu trình bày hệ tuyến & mặt cắt",
                "Chọn cách thể hiện bình đồ và mặt cắt theo nhu cầu — in nộp, tự soát hay dán báo cáo — số liệu giữ nguyên.",
                new[]
                {
                    "Đường bao hệ tuyến, ký hiệu cắt, nét liền / đứt / gạch chấm",
                    "Thẻ số liệu diện tích, tô gạch / tô nhạt / không tô, chú giải chung",
                    "Số cột, xếp theo hàng / cột, ô sát — cả khi xếp tờ in; xem trước ngay trong hộp",
                },
                "section", "ZALDELIA_LT_MATCAT"),
            new SpotlightItem(
                "mat-cat-chon-truc", "2.10.0",
                "Mặt cắt: chọn trục là có",
                "Hệ tuyến gọn lại: chọn hoặc vẽ trục là ra mặt cắt ngay — bề mặt, khoảng cách, bề rộng đã chọn sẵn; mặt cắt đi đúng cos điểm đo.",
                new[]
                {
                    "Không phải vẽ biên trước — bề rộng Tự động theo vùng có đào / đắp",
                    "Chọn đường bao kín làm trục: tự lấy trục dọc chiều dài, tuyến cắt tới đường bao",
                    "Bề mặt chỉ lấy đường gãy cùng kỳ đo; cảnh báo khi bề mặt lẫn đường gãy kỳ khác",
                },
                "section", "ZALDELIA_LT_TUYEN"),
            new SpotlightItem(
                "xoa-trung", "2.10.2",
                "Xóa đối tượng trùng",
                "Bản vẽ copy chồng nhiều lần: một lệnh xóa hết bản trùng, mỗi chỗ giữ lại đúng một.",
                new[]
                {
                    "Đường, polyline, cung, tròn, spline, điểm, chữ, block, hatch, kích thước… — cùng hình, cùng layer / màu / nét mới coi là trùng",
                    "Giữ bản vẽ trước hoặc bản có số liệu ZALDELIA; bỏ qua layer khóa",
                    "Enter = cả bản vẽ; U để hoàn tác",
                },
                "dedupe", "ZALDELIA_XOATRUNG"),
            new SpotlightItem(
                "tab-zaldelia-cad", "2.11.0",
                "Tab ZALDELIA CAD: mọi thứ phụ trợ một chỗ",
                "Hướng dẫn, Học thực hành, phiên bản, bản quyền, góp ý, liên hệ gom về tab cuối ZALDELIA CAD — các tab công cụ chỉ còn công cụ.",
                new[]
                {
                    "Hướng dẫn mở đúng lĩnh vực vừa làm; có bản mới thì tên tab đổi \"ZALDELIA CAD ●\"",
                    "Ô Lĩnh vực / Mục có nền riêng, tên ô ghi chỗ đang ở (vd \"Mục: Bản đồ\")",
                    "Nút Liên hệ: quét mã QR Telegram để nhắn tác giả; Điều khoản sử dụng trình bày lại",
                },
                "help", "ZALDELIA_HUONGDAN"),
            new SpotlightItem(
                "xem-3d-directx", "2.12.0",
                "Xem 3D mượt, kiểu Solid dễ nhìn",
                "Cửa sổ Xem 3D vẽ bằng card đồ họa: xoay mượt cả bề mặt lớn, thêm kiểu Solid một màu đổ bóng bên cạnh kiểu tô màu theo cao độ.",
                new[]
                {
                    "Kiểu Solid: mép tầng sáng, chân tầng tối — nhìn rõ khối moong; 4 màu Đồng bóng, Xám đá, Vàng đất, Xanh thép",
                    "Mở chỉ hiện bề mặt đang chọn, tick tên mặt khác để so các kỳ; lựa chọn kiểu / màu được nhớ",
                    "Khối nhỏ góc phải: bấm mặt khối để nhìn thẳng từ trên / bên",
                },
                "cube", "ZALDELIA_LT_XEM3D"),
            new SpotlightItem(
                "he-tuyen-chia-bien", "2.13.0",
                "Hệ tuyến chia theo biên",
                "Vẽ biên trước, chọn biên là có hệ tuyến: hai cạnh đầu / cuối của biên chính là tuyến cắt, tuyến giữa song song — tính đủ cả vùng.",
                new[]
                {
                    "Biên đa giác bất kỳ: méo, lõm, đầu xiên, đầu bo cong — máy tự nhận cạnh đầu / cuối",
                    "Tuyến giữa song song, cách đúng khoảng cách tuyến; khoảng sát tuyến cuối lẻ",
                    "Nhận sai thì \"Chọn lại cạnh đầu / cuối\"; kéo sửa biên rồi Dựng lại tuyến là chia lại",
                },
                "section", "ZALDELIA_LT_TUYEN"),
            new SpotlightItem(
                "keo-dinh-mat-cat", "2.14.0",
                "Kéo đỉnh trên mặt cắt là có khối lượng mới",
                "Đầu kỳ / cuối kỳ lệch nhau chút ít ở phần chưa khai thác: kéo grip cho trùng ngay trên mặt cắt, một nút vẽ lại mặt cắt và bảng khối lượng.",
                new[]
                {
                    "Kéo bao nhiêu mặt cắt cũng được, Enter = ZALDELIA tự tìm mọi đường đã kéo",
                    "Bám: đoạn lệch ≤ 0,1 m (tùy chỉnh) tự lấy theo đường kia — khỏi kéo tay",
                    "Lưu trong hệ tuyến, không sửa bề mặt / điểm đo; chú thích bảng khối lượng ghi \"hiệu chỉnh tay\"",
                },
                "section", "ZALDELIA_LT_NHANMC"),
            new SpotlightItem(
                "ribbon-ban-do-khoi-luong", "2.14.4",
                "Ribbon mới: tab Bản đồ và tab Khối lượng",
                "Công cụ xếp theo việc cần làm: biên tập bản đồ một tab, tính khối lượng một tab — tìm thao tác nhanh hơn. Tên lệnh giữ nguyên.",
                new[]
                {
                    "ZALDELIA Bản đồ: lĩnh vực Bản đồ (Điểm đo · Bề mặt & đồng mức · Ký hiệu & biên tập · Khung & lưới) và Trắc địa",
                    "ZALDELIA Khối lượng: lĩnh vực Khối lượng (Mặt cắt song song · Hai bề mặt (lưới ô vuông) · Nghiệm thu) và Thiết kế mỏ",
                    "Không thấy nút cũ: Hướng dẫn → ô tìm, gõ tên lệnh là ra chỗ nút mới",
                },
                "volume", "ZALDELIA_LT_KHOILUONG"),
            new SpotlightItem(
                "xuat-phoi-canh-3d", "2.15.0",
                "Xuất phối cảnh 3D cho Blender",
                "Bản đồ có cos → mô hình 3D dựng sẵn: địa hình chia vùng đường / nước / nhà / đá, nhà đùn khối có tên, cây đặt sẵn, camera và hướng nắng — Blender chỉ việc mở.",
                new[]
                {
                    "Máy tự gợi ý vai trò từng layer, tự khép vùng nhà / đường từ nét hở, khử bản copy chồng",
                    "Nhà cao theo số tầng ghi trong nhà hoặc theo tên công trình; hồ, suối, rãnh, hàng rào, dây điện bám địa hình",
                    "Xem trước vùng nhận ra ngay trên bản vẽ; thiết lập nhớ theo bản vẽ, lưu được thành mẫu",
                },
                "cube", "ZALDELIA_LT_XUAT3D"),
            new SpotlightItem(
                "ve-ke-hoach-3d", "2.15.1",
                "Vẽ kế hoạch 3D nhanh hơn",
                "Từ một đường mép tầng rải ra cả bộ tầng kế hoạch rồi dựng luôn bề mặt; sửa cos từng đỉnh, đổi cos cả đường; đồng mức đúng cos cần xem.",
                new[]
                {
                    "Rải tầng: chọn đường gốc, bấm phía — N tầng theo H, góc sườn, mặt tầng; nối thẳng sang Bờ tầng KH",
                    "Đỉnh & cos: bấm lên đường thêm đỉnh có cos, bấm sát đỉnh sửa cos; Đổi cos đường: cos mới hoặc cộng ±Δ",
                    "Đồng mức theo cos (47.5 · 40,45 · 40:60:5) và Mặt 3D chỉ trong vùng chọn — file nhẹ hơn nhiều",
                },
                "bench", "ZALDELIA_LT_RAITANG"),
            new SpotlightItem(
                "hao-ke-hoach", "2.17.0",
                "Hào kế hoạch — chân hào dốc tới giao tuyến",
                "Vẽ một mép chân hào, gõ cos đầu – cuối (hoặc độ dốc), chiều rộng lòng hào và góc sườn: ZALDELIA ra chân bên kia, giao tuyến với địa hình, taluy và khối lượng.",
                new[]
                {
                    "Cos đáy hào: cos đầu + cos cuối, cos đầu + độ dốc ‰, hoặc lấy cos sẵn của đường",
                    "Hai sườn góc α kéo lên tới địa hình đầu kỳ → giao tuyến (biên đào hào), vạch taluy, nhãn cos và độ dốc",
                    "Ghép chung bề mặt Bờ tầng KH cùng kỳ — một bề mặt kế hoạch cho mặt cắt và bảng khối lượng",
                },
                "plan", "ZALDELIA_LT_HAO"),
            new SpotlightItem(
                "thiet-ke-tang", "2.18.0",
                "Thiết kế tầng từ một đường",
                "Chọn một đường mép (hoặc tim) mặt tầng, nhập bề rộng, cos, chiều cao, góc taluy, đai bảo vệ: ZALDELIA dựng mặt tầng, sườn đào lên / sườn đắp xuống tới địa hình, bề mặt và khối lượng.",
                new[]
                {
                    "Phía đào: biên trên (giao tuyến với địa hình); phía đắp: biên dưới — đổ đường hào, nền đắp không phải vẽ tay",
                    "Sửa mép / chân tầng: taluy tự vẽ lại; nút Cập nhật KH dựng lại cả kỳ không hỏi",
                    "Cos mặt tầng: theo đường, cố định, cos 2 đầu hoặc độ dốc",
                },
                "bench", "ZALDELIA_LT_TANGKH"),
            new SpotlightItem(
                "duong-3d", "2.18.0",
                "Đường mỏ ra 3D",
                "Tuyến đường mỏ (tim, đường đỏ, mặt cắt ngang mẫu) thành polyline 3D có cao độ và bề mặt mới = địa hình (hoặc bề mặt kế hoạch) ghép mặt đường.",
                new[]
                {
                    "Tim, mép đường, rãnh, bờ an toàn, đỉnh / chân taluy chạm đúng bề mặt nền",
                    "Khối lượng đào / đắp TIN chồng TIN, chọn sẵn cho Khối lượng và Mặt cắt",
                    "Sửa tuyến, đường đỏ hay mẫu mặt cắt thì phần 3D tự vẽ lại",
                },
                "road3d", "ZALDELIA_DM_3D"),
            new SpotlightItem(
                "hoc-bo-tang", "2.19.0",
                "Học thực hành: bờ tầng, trắc địa, nghiệm thu",
                "8 bài học mới trên tệp demo, mỗi bài có số liệu riêng: bảng các bước chỉ chỗ bấm, tự nhận bước đã xong, có Làm giúp và đáp số để so.",
                new[]
                {
                    "Bờ tầng các kiểu: Thiết kế tầng, Rải N tầng (vỉa xoải, 3DPOLY dốc), Bờ tầng từ mép, Tầng tự động, Hào KH + Đường 3D",
                    "Trắc địa: mốc, phun điểm, toạ độ; sổ đo GSI → bình sai → báo cáo Excel",
                    "Khối lượng: nghiệm thu so kế hoạch, dự kiến, đối chiếu số thống kê",
                },
                "bench", "ZALDELIA_HOC"),
        };
    }
}
