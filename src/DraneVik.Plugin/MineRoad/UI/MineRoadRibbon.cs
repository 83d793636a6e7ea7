/*
 * Builds the ribbon section for haul-road design, grouping the road commands into four panels. The
 * panels run from laying out the alignment, through long and cross sections, to tables, volumes,
 * checks and haul distance. Each button carries only a label, the command name it starts, a
 * tooltip text and an icon key, so pressing a button runs that named command and no design logic
 * lives here. Large buttons stand alone, while Small ones are gathered into stacks. The panel
 * built with PanelMore takes two separate button lists, and the second holds the update and
 * table-template commands.
 */
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.Windows;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.MineRoad.UI;

/// <summary>
/// Mục ribbon Đường &amp; vận chuyển: tuyến → 2 trắc → bảng → kiểm tra → cung độ.
/// </summary>
public static class MineRoadRibbon
{
    /// <summary>
    /// The section gets a title, a short key, a long description and a static lambda that returns
    /// the panel array. Because the lambda is static it captures no state, and the panels are
    /// created only when it is invoked, not when Section runs. A line break inside a large button's
    /// label splits the text over two lines. Several buttons share an icon key (three use "haul"),
    /// so the key only picks an image. Each command name string must match the name the command is
    /// registered under, or the button starts nothing.
    /// </summary>
    public static RibbonSection Section() => new(
        "Đường & vận chuyển", "haul",
        "Thiết kế đường vận tải mỏ: tuyến, đường cong, cọc, trắc dọc / ngang thiết kế, đào đắp, rãnh, bờ an toàn — QCVN 04:2009/BCT + TCVN 4054:2005; kiểm dốc đường, cung độ vận chuyển.",
        static () =>
        [
            RibbonBuilder.Panel("Tuyến",
                RibbonBuilder.Large("Tuyến\nđường", "ZALDELIA_DM_TUYEN",
                    "Chọn polyline tim → hộp thoại tuyến đường mỏ: mẫu đường, xe thiết kế, đường cong tại đỉnh, cọc, đường đỏ, mặt cắt ngang mẫu, kiểm tra theo QCVN 04:2009/BCT + TCVN 4054:2005; vẽ bình đồ, trắc dọc, trắc ngang, bảng, Excel.",
                    "haul"),
                RibbonBuilder.Large("Đường\n3D", "ZALDELIA_DM_3D",
                    "Đưa tuyến ra 3D: tim, mép đường, rãnh, bờ an toàn, đỉnh / chân taluy thành polyline 3D có cao độ + bề mặt mới = bề mặt nền (địa hình hoặc bề mặt kế hoạch) ghép mặt đường, dùng cho Khối lượng, Mặt cắt, Xuất 3D. Sửa tuyến thì phần 3D tự vẽ lại.",
                    "road3d"),
                RibbonBuilder.Stack(
                    RibbonBuilder.Small("Đường cong tại đỉnh", "ZALDELIA_DM_CONG",
                        "Bấm gần đỉnh tuyến, gõ bán kính R, chiều dài chuyển tiếp clôtôit L (tùy chọn, 0 = cong tròn) → T, K, P, lý trình NĐ / TĐ / TC / NC; siêu cao, đoạn nối, mở rộng tự tra; vẽ lại.",
                        "vertex"),
                    RibbonBuilder.Small("Cọc", "ZALDELIA_DM_COC",
                        "Đổi bước cọc chi tiết, thêm / bỏ cọc bổ sung bằng cách bấm trên tim; vẽ lại.",
                        "stakeout"))),
            RibbonBuilder.Panel("Trắc dọc – ngang",
                RibbonBuilder.Large("Trắc\ndọc", "ZALDELIA_DM_TRACDOC",
                    "Trắc dọc tự nhiên + đường đỏ + cong đứng, bảng cao độ / đào đắp / độ dốc / khoảng cách / cọc / lý trình / bình đồ; lấy đường đỏ từ polyline vẽ trên trắc dọc.",
                    "section"),
                RibbonBuilder.Large("Trắc\nngang", "ZALDELIA_DM_TRACNGANG",
                    "Trắc ngang thiết kế tại mọi cọc: mặt đường, siêu cao, mở rộng, rãnh, taluy chạm đất, bờ an toàn; diện tích đào / đắp.",
                    "section")),
            RibbonBuilder.PanelMore("Bảng & khối lượng",
                [
                    RibbonBuilder.Large("Đào\nđắp", "ZALDELIA_DM_DAODAP",
                        "Bảng khối lượng đào đắp nền đường theo cọc (đào nền, đắp nền, đào rãnh, đắp bờ an toàn) + căn cứ; xuất Excel cả hồ sơ.",
                        "volume"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Yếu tố cong + cắm cong", "ZALDELIA_DM_BANGCONG",
                            "Bảng yếu tố đường cong (α, R, T, K, P, D, siêu cao, mở rộng) + bảng cắm cong chi tiết (toạ độ vuông góc + VN-2000).",
                            "list"),
                        RibbonBuilder.Small("Toạ độ cọc", "ZALDELIA_DM_TOADOCOC",
                            "Bảng toạ độ cọc (X, Y, cao độ TN / TK); xuất tệp cho máy toàn đạc.",
                            "coord"),
                        RibbonBuilder.Small("Áo đường, bóc hữu cơ", "ZALDELIA_DM_AODUONG",
                            "Kết cấu áo đường (lớp: tên, dày, rộng / mở rộng, vật liệu) vẽ trên trắc ngang + khối lượng từng lớp; bóc hữu cơ / phong hoá trừ trước khi đào đắp, khối lượng bóc riêng.",
                            "volume")),
                ],
                [
                    RibbonBuilder.Small("Cập nhật tuyến", "ZALDELIA_DM_CAPNHAT",
                        "Tính lại và vẽ lại đúng chỗ các tuyến có tim / địa hình đã đổi.",
                        "refresh"),
                    RibbonBuilder.Small("Mẫu bảng trắc dọc / ngang", "ZALDELIA_DM_MAUBANG",
                        "Mẫu bảng dưới trắc dọc và chữ dưới trắc ngang: chọn / đổi nhãn / thứ tự hàng, cao chữ, cao hàng, màu; lưu, xuất / nhập. Mặc định ZALDELIA = như cũ.",
                        "list"),
                ]),
            RibbonBuilder.Panel("Kiểm tra & vận chuyển",
                RibbonBuilder.Large("Kiểm tra\ntuyến", "ZALDELIA_DM_KIEMTRA",
                    "Kiểm đủ tiêu chuẩn tuyến ZALDELIA: bề rộng lòng đường, bán kính, quay vòng, siêu cao, mở rộng, dốc dọc, chiều dài dốc, cong đứng, taluy, bờ an toàn — ghi văn bản + điều / bảng, Đạt / Không.",
                    "check"),
                RibbonBuilder.Large("Cung\nđộ", "ZALDELIA_LT_CUNGDO",
                    "Cung độ vận chuyển bình quân gia quyền theo khối lượng: mạng đường, điểm đổ, quy đổi độ dốc; bảng + Excel.",
                    "haul"),
                RibbonBuilder.Stack(
                    RibbonBuilder.Small("Dốc đường nhanh", "ZALDELIA_LT_DOCDUONG",
                        "Kiểm nhanh độ dốc dọc một polyline đường bất kỳ (không cần tạo tuyến), tô đỏ đoạn vượt giới hạn. Kiểm đủ chỉ tiêu: Kiểm tra tuyến.",
                        "haul"))),
        ]);
}
