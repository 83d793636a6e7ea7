/*
 * Assembles the ribbon panels for layer standards and text tools and returns them in order: the
 * "Layer chuẩn" panel, the "Chữ" panel, then every panel from UtilitiesRibbon. Each button only
 * names a command and a tooltip, and the named command does the work.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using DraneVik.Plugin.Features.Utilities.UI;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Layers.UI
{
    public static class LayerRibbon
    {
        public static IReadOnlyList<RibbonPanel> BuildPanels()
        {
            // One large button for the standardization command, beside a stack of small items. The
            // last item of the stack is a split button: clicking it edits the standard layer
            // catalogue, and its dropdown holds the export and import commands.
            var layerPanel = RibbonBuilder.Panel("Layer chuẩn",
                RibbonBuilder.Large("Chuẩn hóa\nlayer", "ZALDELIA_LAYER_CHUAN",
                    "Gom layer cũ (mỗi người đặt một kiểu) về layer chuẩn " +
                    "của phòng: gợi ý sẵn, áp dụng một lần, U để hoàn tác.", "layer"),
                RibbonBuilder.Stack(
                    RibbonBuilder.Small("Tạo layer chuẩn", "ZALDELIA_LAYER_TAO",
                        "Tạo các layer chuẩn còn thiếu vào bản vẽ (màu, nét, độ dày theo chuẩn).", "layer"),
                    RibbonBuilder.Small("Kiểm tra layer", "ZALDELIA_LAYER_KIEMTRA",
                        "Liệt kê layer chưa đúng chuẩn ra dòng lệnh.", "check"),
                    RibbonBuilder.Split("Danh mục layer", "Bấm: sửa danh mục layer chuẩn. ▾: xuất / nhập danh mục dùng chung cả phòng.", "rules", false,
                        RibbonBuilder.Small("Sửa danh mục", "ZALDELIA_LAYER_DANHMUC",
                            "Mở file danh mục layer chuẩn (JSON) để thêm / sửa.", "rules"),
                        RibbonBuilder.Small("Xuất danh mục", "ZALDELIA_LAYER_XUATDM",
                            "Xuất danh mục để chia sẻ cho cả phòng.", "export"),
                        RibbonBuilder.Small("Nhập danh mục", "ZALDELIA_LAYER_NHAPDM",
                            "Nhập danh mục chung của phòng.", "import")))
            );

            // Two large text commands, Unicode conversion and find/replace, followed by a stack
            // holding the numeric-label font setting.
            var textPanel = RibbonBuilder.Panel("Chữ",
                RibbonBuilder.Large("Đổi sang\nUnicode", "ZALDELIA_CHU_UNICODE",
                    "Đổi chữ TCVN3 (.VnTime…) / VNI sang Unicode cho cả bản vẽ hoặc đối tượng chọn, " +
                    "đổi kiểu chữ sang font quốc tế; sửa lỗi font máy không có. Xem trước, một lần U là hoàn tác.",
                    "unicode"),
                RibbonBuilder.Large("Tìm &\nthay chữ", "ZALDELIA_CHU_THAY",
                    "Tìm và thay chữ hàng loạt trong TEXT, MTEXT, thuộc tính, kích thước, bảng: " +
                    "không phân biệt dấu, khớp cả từ; tick từng dòng, bấm đúp để phóng tới.", "replace"),
                RibbonBuilder.Stack(
                RibbonBuilder.Small("Font số liệu", "ZALDELIA_FONTSO",
                    "Font ghi cos cao, nhãn đồng mức, số trên mặt cắt (mặc định isocp.shx — chữ kỹ thuật " +
                    "ISO 3098 / TCVN 7284), hệ số rộng.", "text"))
            );

            // The layer and text panels always come before the utilities panels, and ToList gives
            // the caller a fixed list rather than a lazy query.
            return new[] { layerPanel, textPanel }.Concat(UtilitiesRibbon.BuildPanels()).ToList();
        }
    }
}
