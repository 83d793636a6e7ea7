/*
 * Builds the utility ribbon as three panels: numbering and notes, lines and areas, and tables.
 * Each button is made through RibbonBuilder helpers from a label, an identifier string, a tooltip
 * and an icon key. Nothing is cached or shared between calls. Each call builds new panel and
 * button objects, and the panels and buttons reach the caller in exactly the order written below.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;
using Autodesk.Windows;

namespace DraneVik.Plugin.Features.Utilities.UI
{
    /// <summary>Các panel ribbon tiện ích — đánh số, nhãn đồng mức, thước tỷ lệ, thống
    /// kê vật tư — gồm cả đường / vùng và bảng Excel.</summary>
    public static class UtilitiesRibbon
    {
        /// <summary>
        /// Returns a freshly built list every time it is called. A caller that adds the panels to a
        /// ribbon tab twice would therefore get two separate sets of buttons, not the same objects
        /// again.
        /// </summary>
        public static IReadOnlyList<RibbonPanel> BuildPanels()
        {
            // Large and Small take, in order, the label, an identifier string such as
            // ZALDELIA_CC_DANHSO, the tooltip text and an icon key. Large labels carry a \n where
            // the text should split across two lines. Menu takes its label, tooltip, icon key and
            // a true flag before its items. Stack wraps the export and update buttons together.
            // Only the first panel is made with PanelMore; the other two use Panel. The identifier
            // strings are passed exactly as written, and two of them, ZALDELIA_XOATRUNG and
            // ZALDELIA_THEMDINH, have no CC_ segment. Some icon keys, such as tablexls, strata and
            // volume, are used by more than one button.
            var panels = new List<RibbonPanel>
            {
                RibbonBuilder.PanelMore("Đánh số & ghi chú",
                    RibbonBuilder.Large("Đánh số\ntăng dần", "ZALDELIA_CC_DANHSO",
                        "Đánh số tăng dần: chữ mới tại điểm bấm, sửa chữ có sẵn hoặc thuộc tính block; tiền tố / hậu tố, 01 / 001, theo lần bấm hoặc chọn hàng loạt rồi sắp theo X / Y / hàng / dọc polyline.",
                        "autonum"),
                    RibbonBuilder.Large("Nhãn\nđồng mức", "ZALDELIA_CC_NHANDUONG",
                        "Ghi giá trị lên đường đồng mức / đồng đẳng (Elevation, Z, thuộc tính số): cách đều hoặc tại điểm bấm, chữ theo hướng đường luôn đọc xuôi, có nền che nét, chỉ ghi đường cái tùy chọn.",
                        "contourlabel"),
                    RibbonBuilder.Large("Thước\ntỷ lệ", "ZALDELIA_CC_THUOCTL",
                        "Vẽ thước tỷ lệ kiểu bản đồ (ô đen trắng, số mét, \"Tỷ lệ 1:…\") — cỡ theo mm giấy × tỷ lệ.", "scalebar"),
                    RibbonBuilder.Small("Lưới trục định vị", "ZALDELIA_CC_TRUC",
                        "Lưới trục A, B, C… / 1, 2, 3…: khoảng cách nhập \"6000x3; 4500\", bóng trục tròn, kích thước từng nhịp + tổng; cỡ theo mm giấy.", "frame"),
                    RibbonBuilder.Small("Thay block hàng loạt", "ZALDELIA_CC_THAYBLOCK",
                        "Đổi block (chọn theo tên / mẫu tên / vùng) sang block khác hoặc block nạp từ tệp .dwg: giữ vị trí, góc, tỷ lệ, layer, chép thuộc tính trùng tag.", "block")
                ),
                RibbonBuilder.Panel("Đường & vùng",
                    RibbonBuilder.Large("Đổi kiểu\nđường", "ZALDELIA_CC_DOIDUONG",
                        "Đổi đường hàng loạt: spline → polyline theo sai số, cung → đoạn (dây cung / độ võng / số đoạn), 3DPOLY ↔ polyline 2D; đường trơn / gãy khúc đi qua các điểm đo (POINT, điểm cos) theo thứ tự.", "traverse"),
                    RibbonBuilder.Large("Ghi kích\nthước", "ZALDELIA_CC_KICHTHUOC",
                        "Ghi chiều dài (và phương vị, độ dốc) từng đoạn polyline: chữ song song đoạn đọc xuôi hoặc kích thước DIMALIGNED, cỡ theo mm giấy.", "azimuth"),
                    RibbonBuilder.Large("Vùng kín\nhàng loạt", "ZALDELIA_CC_VUNGKIN",
                        "Bấm điểm trong từng vùng hoặc chọn các đường giao nhau → polyline biên + hatch (trừ đảo), layer chọn.", "boundary"),
                    RibbonBuilder.Large("Xóa\ntrùng", "ZALDELIA_XOATRUNG",
                        "Xóa đối tượng trùng nhau (copy chồng nhiều lần), mỗi chỗ giữ lại 1: bôi đen rồi bấm, hoặc bấm rồi Enter = cả bản vẽ. Trùng = cùng loại, cùng hình, cùng layer / màu / nét. Xóa xong báo số lượng, U để hoàn tác.", "dedupe"),
                    RibbonBuilder.Large("Thêm\nđỉnh", "ZALDELIA_THEMDINH",
                        "Thêm đỉnh vào polyline / 3DPOLY / line (vd đường chỉ có 2 đỉnh): giữ mọi đỉnh cũ, chia đều từng đoạn giữa 2 đỉnh cũ theo khoảng cách (đoạn con không dài quá k, mặc định 5 m) hoặc theo số đoạn; đoạn cung chia dọc cung. LINE đổi thành polyline. U để hoàn tác.", "addvertex"),
                    RibbonBuilder.Menu("Mẫu tô &\nrải đường", "Thư viện mẫu tô tự tạo (từ hình vẽ, nhập / xuất .pat), tô dải dọc polyline; rải nhiều đường song song theo bộ thông số.", "strata",
                        true,
                        RibbonBuilder.Small("Thư viện mẫu tô, tô dải", "ZALDELIA_CC_MAUTO", "Tạo mẫu .pat từ hình vẽ trong ô mẫu chữ nhật, lấy từ hatch có sẵn, xem trước, xuất / nhập; tô dải rộng B một bên / hai bên dọc polyline.", "strata"),
                        RibbonBuilder.Small("Rải nhiều đường song song", "ZALDELIA_CC_RAIDUONG", "Từ một đường rải nhiều đường song song theo bộ thông số (khoảng cách, phía, layer, kiểu đường, màu) — lưu nhiều bộ.", "contour"))
                ),
                RibbonBuilder.Panel("Bảng biểu",
                    RibbonBuilder.Large("Thống kê\nvật tư", "ZALDELIA_CC_VATTU",
                        "Đếm block theo tên (và theo thuộc tính chọn làm khóa) trong vùng chọn / cả bản vẽ → bảng vật tư STT · Tên · Đơn vị · Số lượng · Ghi chú: chèn vào bản vẽ và / hoặc xuất Excel.", "bom"),
                    RibbonBuilder.Large("Excel →\nBảng", "ZALDELIA_CC_EXCELBANG",
                        "Bảng Excel (dán clipboard hoặc đọc tệp .xlsx + sheet + vùng) thành bảng AutoCAD theo mẫu bảng: giữ ô gộp, số đúng số lẻ như Excel, dấu thập phân kiểu VN; nhớ nguồn để cập nhật.", "tablexls"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Bảng → Excel", "ZALDELIA_CC_BANGEXCEL", "Xuất bảng AutoCAD (chọn 1 hoặc nhiều) ra Excel: giữ ô gộp, chữ, số (\"1 234,56\" thành số).", "export"),
                        RibbonBuilder.Small("Cập nhật bảng từ Excel", "ZALDELIA_CC_CAPNHATBANG", "Đọc lại Excel cho bảng đã chèn (chọn bảng, Enter = mọi bảng có nguồn Excel): cập nhật nội dung, giữ vị trí và mẫu bảng.", "refresh")),
                    RibbonBuilder.Menu("Diện tích\n& công thức", "Bảng diện tích nhiều vùng; công thức trong bảng (SUM, AVERAGE, ×, ÷…) tính lại; lập bảng theo mẫu kẻ sẵn trên bản vẽ.", "volume",
                        true,
                        RibbonBuilder.Small("Bảng diện tích nhiều vùng", "ZALDELIA_CC_DIENTICH", "Polyline kín / hatch / region (lọc layer) → STT · tên (chữ trong vùng) · diện tích · chu vi · layer + tổng; nhãn diện tích; bảng + Excel.", "volume"),
                        RibbonBuilder.Small("Tính lại công thức bảng", "ZALDELIA_CC_TINHBANG", "Tính lại các ô công thức của bảng AutoCAD (=SUM(C2:C8), =C3*D3…; công thức giữ từ Excel hoặc gõ '=… trong ô); đặt / xem / bỏ công thức.", "list"),
                        RibbonBuilder.Small("Mẫu bảng từ hình vẽ", "ZALDELIA_CC_BANGMAU", "Chọn khung bảng kẻ bằng LINE / polyline + chữ tiêu đề → mẫu cột / dòng / ô gộp; lập bảng mới cùng khuôn.", "tablexls"))
                )
            };
            // Handed out as IReadOnlyList, so callers see the panels in declaration order and are
            // not offered Add or Remove through the returned type.
            return panels;
        }
    }
}
