/*
 * Defines the blasting section of the ribbon: three panels grouping the commands for the drill
 * pattern, hole list and design-versus-actual table, the charge and delay calculations, and the
 * layout drawing and checks. Each button pairs a label with a command name, a tooltip and an icon
 * key. Panels is handed over as a method group, so the array is built only when it is invoked.
 */
using System.Collections.Generic;
using Autodesk.Windows;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Blasting.UI
{
    /// <summary>
    /// Stateless; every call to Section returns a new section object.
    /// </summary>
    public static class BlastingRibbon
    {
        /// <summary>
        /// Arguments are the tab title, the key "blast", the section tooltip and the panel factory;
        /// changing the key changes how the section is identified.
        /// </summary>
        public static RibbonSection Section() => new("Nổ mìn", "blast",
            "Bãi nổ lộ thiên: danh sách lỗ, thiết kế – thực hiện, lỗ có nước, kíp vi sai (đấu nối, thời điểm nổ, mô phỏng), lượng thuốc nổ, sơ đồ — chỉ tiêu nhập theo hộ chiếu nổ mìn được duyệt; QCVN 01:2019/BCT.",
            Panels);

        /// <summary>
        /// Labels use "\n" to split into two lines on large buttons. The last panel stacks two
        /// small buttons, and icon keys such as "blast" are reused across buttons.
        /// </summary>
        static IReadOnlyList<RibbonPanel> Panels() => new[]
        {
            RibbonBuilder.Panel("Bãi nổ",
                RibbonBuilder.Large("Lưới lỗ\nkhoan", "ZALDELIA_TD_KHOANNO",
                    "Mạng lỗ khoan nổ mìn thiết kế: biên bãi nổ + mép tầng → lưới lỗ theo W, a, b "
                    + "(so le / ô vuông), cos miệng từ bề mặt, chiều sâu; vẽ, bảng, tệp GNSS cho trắc địa cắm lỗ, so lỗ thực tế.", "blast"),
                RibbonBuilder.Large("Danh sách\nlỗ", "ZALDELIA_NM_LOKHOAN",
                    "Danh sách lỗ của bãi nổ: lấy từ Lưới lỗ khoan, điểm trên bản vẽ hoặc dán Excel; tên, X, Y, cao miệng, d, "
                    + "sâu TK / TT, H, W, a, b, f, cột nước, ghi chú; sửa nhiều lỗ một lúc; vẽ nhãn lỗ.", "list"),
                RibbonBuilder.Large("Thiết kế –\nthực hiện", "ZALDELIA_NM_BANG",
                    "Bảng chiều sâu lỗ thiết kế – thực hiện: chênh sâu, lỗ thiếu / thừa, tổng mét khoan; danh sách lỗ có nước cần bơm / dùng thuốc chịu nước; bảng trong bản vẽ + Excel.", "numbers")),
            RibbonBuilder.Panel("Tính toán nổ",
                RibbonBuilder.Large("Lượng\nthuốc nổ", "ZALDELIA_NM_THUOC",
                    "Q lỗ = q·a·b·H (hàng ngoài dùng W), mật độ nạp theo loại thuốc + d, chiều dài nạp / bua, "
                    + "kiểm đủ chỗ, tổng thuốc, tổng kíp; bảng + Excel có công thức. q, bua tối thiểu nhập theo hộ chiếu.", "volume"),
                RibbonBuilder.Large("Kíp vi\nsai", "ZALDELIA_NM_VISAI",
                    "Danh mục kíp (ms theo nhà sản xuất), kíp trong lỗ, đấu nối tự động theo hàng / đường chéo "
                    + "hoặc bấm trên bản vẽ; thời điểm nổ từng lỗ, tô màu, cảnh báo lỗ gần nổ sát, "
                    + "mô phỏng, bảng thứ tự nổ.", "autonum")),
            RibbonBuilder.Panel("Sơ đồ & kiểm tra",
                RibbonBuilder.Large("Sơ đồ\nbãi nổ", "ZALDELIA_NM_SODO",
                    "Sơ đồ bãi nổ theo mẫu hộ chiếu: khung, tiêu đề, lỗ theo hàng, dim a / b / W, hướng mặt tự do, "
                    + "đấu nối + ms, chú giải, thông số; tỷ lệ chọn.", "plan"),
                RibbonBuilder.Stack(
                    RibbonBuilder.Small("Đường cản W", "ZALDELIA_LT_DUONGCAN",
                        "Đường cản W từng lỗ khoan (bãi nổ thiết kế hoặc lỗ thực tế): W chân tầng, khoảng cách tới mép tầng, W nhỏ nhất dọc sườn trên bề mặt đo; khoảng cho phép nhập tay; vẽ W, bảng, Excel.", "blast"),
                    RibbonBuilder.Small("Xem 3D bãi nổ", "ZALDELIA_LT_NOMIN3D",
                        "Cửa sổ 3D: lỗ khoan (màu theo kết luận W), đường cản, mép / chân tầng, bề mặt tầng; rê chuột xem tên lỗ.", "cube"))),
        };
    }
}
