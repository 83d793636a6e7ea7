/*
 * Builds the ribbon panels for the passport tab by handing every button, stack and panel to
 * RibbonBuilder. Each working entry pairs a label with a command string, a tooltip and an icon
 * key, while Upcoming entries take no command string. BuildPanels re-runs all of these builder
 * calls each time it is invoked.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.Passport.Logic;
using DraneVik.Plugin.UI;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace DraneVik.Plugin.Features.Passport.UI;

/// <summary>Hộ chiếu đào chống — tab Ribbon «Hộ chiếu».</summary>
public static class PassportRibbon
{
    /// <summary>
    /// Forwards its arguments unchanged to RibbonBuilder.Large, keeping the panel list below short.
    /// </summary>
    static RibbonButton L(string text, string cmd, string tip, string icon) => RibbonBuilder.Large(text, cmd, tip, icon);
    /// <summary>
    /// Forwards to RibbonBuilder.Small; used only for the buttons grouped inside Stack calls.
    /// </summary>
    static RibbonButton S(string text, string cmd, string tip, string icon) => RibbonBuilder.Small(text, cmd, tip, icon);

    /// <summary>
    /// The first panel holds two large command buttons, two Upcoming entries and two stacks of
    /// three and one small buttons. The second panel holds a single Upcoming entry.
    /// </summary>
    public static IReadOnlyList<RibbonPanel> BuildPanels() => new[]
    {
        RibbonBuilder.Panel("Hộ chiếu",
            L("Ngã\nba", "ZALDELIA_HL_NGABA", "Vẽ tờ hộ chiếu ngã ba lò: chọn polyline tim (A → O trên tim lò cũ → hướng lò mới), nhập tiết diện, bước chống, góc dốc → chiếu bằng, mặt cắt ngang lò mới, mặt cắt dọc 2 lò theo mm thật (chữ / dim 1:75, khung A3 tùy chọn).", "ngaba"),
            L("Trình tự\ndựng vì", "ZALDELIA_HL_TRINHTU", "Vẽ các tờ trình tự đào chống, dựng vì theo bộ hộ chiếu mẫu: thay tên lò, mã hộ chiếu, số tờ, số mặt cắt nối tiếp tờ ngã ba.", "trinhtu"),
            RibbonBuilder.Upcoming("Khoan nổ\nmìn", "Hộ chiếu khoan nổ mìn: sơ đồ lỗ khoan trên gương, bảng lý lịch lỗ khoan, chỉ tiêu nổ.", "khoanno"),
            RibbonBuilder.Upcoming("Đào chống\nbằng máy", "Hộ chiếu đào chống lò bằng máy xúc / combai: sơ đồ máy, trình tự đào, chống.", "maydao"),
            RibbonBuilder.Stack(
                S("Tiết diện lò", "ZALDELIA_HL_TIETDIEN", "Danh mục tiết diện / vì chống (vòm, hình thang): kích thước, thép, biên đào — dùng chung cả phòng.", "tunnel"),
                S("Khung A3", "ZALDELIA_KHUNG_A3", "Chèn khung A3 chuẩn ZALDELIA theo tỷ lệ (1:50, 1:75…) có ô mã bộ / số tờ.", "frame"),
                S("Tạo chuẩn", "ZALDELIA_HL_CHUAN", "Đưa chuẩn ZALDELIA vào bản vẽ: kiểu chữ Times, kiểu dim gạch chéo và ghi chú theo tỷ lệ, layer HC, khung, block vì.", "layer")),
            RibbonBuilder.Stack(
                S("Thép khung chống", "ZALDELIA_HL_THEP", "Gạch mặt cắt thép khung chống SVP17 / 22 / 27 / 33 (dáng gần đúng) hoặc thép I (bảng / nhập h, b, s, t) tại điểm bấm — đơn vị mm / m, hệ số phóng chi tiết, xoay, tô ANSI31.", "section"))),
        RibbonBuilder.Panel("Hầm lò (đang phát triển)",
            RibbonBuilder.Upcoming("Khối\nlượng", "Tính khối lượng đào, vì chống, vật liệu.", "soon")),
    };
}
