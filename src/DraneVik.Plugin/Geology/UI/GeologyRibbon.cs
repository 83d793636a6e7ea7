/*
 * Declares the geology part of the ribbon as pure data, with no state kept between calls. Sections
 * returns four sections: boreholes, geological sections, seams and reserves, and tunnel geology.
 * Each section has a title, an icon key, a description and a method that builds its panels. Each
 * panel method returns panels built with the RibbonBuilder helpers. In those panels, large
 * buttons, small buttons in stacks and one drop-down menu each pair a label, a command-name string
 * and a tooltip text with an icon key. Every command string shares the same prefix, and the
 * tooltips are the only description of what each command does.
 */
using System.Collections.Generic;
using Autodesk.Windows;
using DraneVik.Plugin.UI;
using static DraneVik.Plugin.UI.RibbonBuilder;

namespace DraneVik.Plugin.Features.Geology.UI;

/// <summary>Các nhóm nút địa chất trên ribbon.</summary>
public static class GeologyRibbon
{
    /// <summary>
    /// The panel builders are passed as method groups, not called here. Their lists are created
    /// only when whoever holds a section invokes them, and each call builds new objects. The order
    /// of this list is the section order returned to the caller. The descriptions summarise the
    /// buttons in each group, so adding or removing a button usually means editing the matching
    /// description too.
    /// </summary>
    public static IReadOnlyList<RibbonSection> Sections() =>
    [
        new("Lỗ khoan", "strata",
            "Cơ sở dữ liệu lỗ khoan (tệp txt), bảng mã nham thạch, vẽ lỗ khoan lên bình đồ.",
            BoreholePanels),
        new("Mặt cắt địa chất", "section",
            "Mặt cắt địa chất theo tuyến: chiếu lỗ khoan, thiết đồ, đường vách / trụ vỉa tự vẽ, tô nham thạch, khối lượng vỉa; nhận mặt cắt phòng vẽ sẵn; đứt gãy, chép vùng tô sang mặt cắt kề, chiếu ranh giới ra bình đồ.",
            SectionPanels),
        new("Vỉa & trữ lượng", "volume",
            "Chiều dày, độ tro (và W, V, Q, S…) từng vỉa tại lỗ khoan, bình đồ đẳng trị, bình đồ mức cao, cấu tạo vỉa; tính trữ lượng theo khối địa chất.",
            ReservePanels),
        new("Địa chất đường lò", "tunnel",
            "Thành lò địa chất; gương lò địa chất (gắn lần đo gương Trắc địa); cột địa tầng lò xuyên vỉa (chiều dày thật).",
            DriftPanels)
    ];

    /// <summary>
    /// Two panels: the borehole project commands, and a panel for other exploration works
    /// (trenches, pits, outcrops). A "\n" in a label splits it across two lines, and each Stack
    /// groups small buttons. Several tooltips say that redrawing replaces the earlier figures of
    /// each item. That behaviour belongs to the commands themselves, so editing a tooltip here does
    /// not change it. The same command string must not be reused for two buttons, or both would
    /// start the same command.
    /// </summary>
    private static IReadOnlyList<RibbonPanel> BoreholePanels() =>
    [
        Panel("Lỗ khoan",
            Large("Lỗ\nkhoan", "ZALDELIA_DC_LOKHOAN", "Dự án lỗ khoan (tệp .thgdc cạnh bản vẽ): nhập tệp txt (cả thư mục) hoặc Excel mẫu ZALDELIA (Lỗ khoan, Lớp, Đo nghiêng), kiểm số liệu, sửa lớp / góc dốc, trạng thái (đã khoan / thi công / phương án), xem vỉa gặp, lỗ khoan cong, xuất txt / Excel.", "strata"),
            Large("Vẽ lên\nbình đồ", "ZALDELIA_DC_VELK", "Vẽ (lại) lỗ khoan lên bình đồ: ký hiệu, tên, cao độ miệng / đáy, vết lỗ cong, vỉa gặp — vẽ lại thay đúng hình cũ.", "toplan"),
            Large("Lỗ khoan\n3D", "ZALDELIA_DC_LK3D", "Vẽ (lại) lỗ khoan 3D theo quỹ đạo (lỗ cong theo độ lệch / phương vị đo): mỗi lớp nham thạch một polyline 3D màu theo bảng mã, lớp than nét đậm, tùy chọn ống trụ; tên + cao độ miệng — chọn tất cả hoặc từng lỗ, vẽ lại thay đúng hình cũ.", "cube"),
            Stack(
                Small("Bảng mã nham thạch", "ZALDELIA_DC_BANGMA", "Bảng mã nham thạch: mã, tên, mẫu tô, màu, tỷ trọng, than — nhập / xuất tệp dùng chung cả phòng.", "codes"),
                Small("Lấy mẫu tô", "ZALDELIA_DC_LAYMAUTO", "Bấm vào một hatch có sẵn (vd mẫu đá của phòng trên bản vẽ cũ) → lưu thành tệp .pat trong thư mục mẫu ZALDELIA, dùng ngay trong Bảng mã. ZALDELIA đã có sẵn mẫu đá theo bảng chỉ dẫn của phòng: CAT_KET, BOT_KET, SET_KET, CUOI, SANKET, SET_THAN, THAN_BAN.", "strata")
            )),
        Panel("Thăm dò khác",
            Large("Hào, giếng\nthăm dò", "ZALDELIA_DC_THAMDO", "Hào, giếng thăm dò, điểm lộ vỉa (cùng dự án .thgdc với lỗ khoan): Excel mẫu ZALDELIA / dán bảng / txt giếng, kiểm số liệu, lấy trục hào từ polyline, xuất Excel kèm căn cứ. Mặt cắt địa chất tự chiếu công trình (giếng như lỗ khoan, hào theo đoạn, góc dốc biểu kiến).", "strata"),
            Large("Vẽ thăm dò\nlên bình đồ", "ZALDELIA_DC_VETD", "Vẽ (lại) hào, giếng, điểm lộ vỉa + ký hiệu thế nằm lên bình đồ — vẽ lại thay đúng hình cũ.", "toplan"),
            Stack(
                Small("Khối lượng thăm dò", "ZALDELIA_DC_KLTHAMDO", "Khối lượng công trình thăm dò: mét khoan theo lỗ / tổng theo trạng thái (đã khoan, thi công, phương án), m³ hào (tiết diện hình thang theo bề rộng đáy, hệ số mái), m³ giếng (a × b × h) — bảng + Excel có công thức, căn cứ.", "volume")
            ))
    ];

    /// <summary>
    /// One panel holds section drawing, recognising pre-drawn sections, hatching, editing tools, a
    /// drop-down Menu and the volume command. Menu takes a label, a description, an icon key and a
    /// boolean flag before its small items. Some tooltips name other commands by their string, for
    /// example the projection item refers to the command for recognising pre-drawn sections.
    /// Renaming a command string therefore also means updating that tooltip text, which no compiler
    /// check will catch.
    /// </summary>
    private static IReadOnlyList<RibbonPanel> SectionPanels() =>
    [
        Panel("Mặt cắt địa chất",
            Large("Mặt cắt\nđịa chất", "ZALDELIA_DC_MATCAT", "Mặt cắt địa chất theo hệ tuyến ZALDELIA: lấy lỗ khoan cách tuyến ≤ D, chiếu theo quỹ đạo (lỗ cong), thiết đồ tô nham thạch, chiều sâu vách / trụ, chiều dày chung (tính trữ lượng), điểm vách / trụ để bắt điểm, đường mặt đất, lò cắt qua, thước cao độ hai bên.", "section"),
            Large("Nhận mặt\ncắt có sẵn", "ZALDELIA_DC_NHANMC", "Mặt cắt địa chất phòng vẽ sẵn (vd V11): ZALDELIA tự tìm tên tuyến, khung, thước cao độ (phóng đứng), tuyến cùng tên trên bình đồ → hệ tuyến, lý trình; anh sửa / chọn rồi lưu — sau đó Tô nham thạch, Khối lượng dùng được trên các mặt cắt đó. Không sửa hình của phòng.", "scansection"),
            Large("Tô nham\nthạch", "ZALDELIA_DC_TONHAMTHACH", "Tự vẽ SPLINE vách / trụ vỉa xong, chọn mã nham thạch (bảng mã) + tên vỉa / nhóm, bấm vào trong vùng → tô mẫu theo bảng mã, tính diện tích (đã bỏ phóng đứng) để tính khối lượng giữa các mặt cắt.", "strata"),
            Stack(
                Small("Thêm điểm uốn", "ZALDELIA_DC_DIEMUON", "Thêm điểm khống chế vào đường vách / trụ vỉa (rồi kéo grip để uốn) — tự tô lại, tính lại diện tích.", "vertex"),
                Small("Cập nhật mặt cắt", "ZALDELIA_DC_CAPNHATMC", "Sau khi sửa đường vách / trụ: dò lại các vùng đã tô theo đường mới, tính lại diện tích trên mặt cắt.", "refresh"),
                Small("Chép sang MC kề", "ZALDELIA_DC_CHEPNT", "Chép các vùng tô nham thạch sang mặt cắt kề (hoặc mặt cắt bấm chọn): dò lại theo đường vỉa của mặt cắt đích, không dò được thì chép nguyên hình — rồi chỉnh tay.", "merge")
            ),
            Menu("Đứt gãy,\nra bình đồ",
                "Đứt gãy trên bình đồ / mặt cắt; chiếu ranh giới vỉa / nham thạch từ mặt cắt ra bình đồ; chiếu thăm dò lên mặt cắt có sẵn.", "intersect", true,
                Small("Đứt gãy", "ZALDELIA_DC_DUTGAY", "Đứt gãy của dự án: lấy vết từ đường trên bình đồ + hướng cắm, góc dốc → mặt cắt địa chất tự vẽ đường đứt gãy cắt qua, không nối vỉa / tô tự động qua đứt gãy; vẽ đứt gãy trực tiếp trên mặt cắt; ký hiệu bình đồ.", "intersect"),
                Small("Ranh giới ra bình đồ", "ZALDELIA_DC_RABINHDO", "Chiếu ranh giới vỉa / nham thạch / điểm vách trụ từ các mặt cắt địa chất ra bình đồ theo tuyến: theo mức cao, theo mặt đất (lộ vỉa) hoặc cả đường (3D) — điểm + nối thành đường qua các mặt cắt.", "toplan"),
                Small("Chiếu thăm dò lên MC", "ZALDELIA_DC_CHIEUTD", "Chiếu hào / giếng / điểm lộ vỉa + đứt gãy lên mặt cắt phòng vẽ sẵn (nhận bằng ZALDELIA_DC_NHANMC): gióng đầu tuyến trên bình đồ với điểm trên mặt cắt rồi vẽ như mặt cắt ZALDELIA.", "scansection")
            ),
            Large("Khối lượng\nvỉa", "ZALDELIA_DC_KLVIA", "Khối lượng từng vỉa / nhóm nham thạch đã tô giữa các mặt cắt địa chất của hệ tuyến (chóp cụt / trung bình cộng theo tỷ số diện tích), tấn theo tỷ trọng trong bảng mã; bảng + căn cứ.", "volume"))
    ];

    /// <summary>
    /// One panel for seam thickness and ash, roof and floor surfaces, level plans, seam structure,
    /// isoline plans and reserve estimation. The formulas in the reserve tooltip are only display
    /// text and nothing is computed here. Under them, true area is horizontal area divided by the
    /// cosine of the dip, volume is true area times thickness, and tonnage is volume times density.
    /// For instance, 1000 m² at 60° gives 2000 m², and at 2.5 m thickness that is 5000 m³.
    /// </summary>
    private static IReadOnlyList<RibbonPanel> ReservePanels() =>
    [
        Panel("Vỉa & trữ lượng",
            Large("Chiều dày\nđộ tro", "ZALDELIA_DC_CHIEUDAY", "Mẫu phân tích than (Excel mẫu ZALDELIA / txt) → chiều dày tính trữ lượng (dày chung − lớp kẹp, theo thân lỗ) và độ tro bình quân gia quyền từng vỉa tại lỗ khoan; ô nhập tay thay số tính; kiểm số liệu; xuất Excel có căn cứ.", "sample"),
            Large("Bề mặt\nvách / trụ", "ZALDELIA_DC_BEMATVIA", "Bề mặt vách / trụ vỉa: điểm X, Y, Z vách / trụ tại lỗ khoan (+ điểm trên mặt cắt địa chất ZALDELIA) → TIN (ngắt đứt gãy) → bề mặt ZALDELIA \"VIA_V11_VACH\" / \"VIA_V11_TRU\": lưới mặt 3D, đồng mức; chọn làm vách / trụ vỉa khi tính khối lượng than.", "tin"),
            Stack(
                Small("Điểm chiều dày", "ZALDELIA_DC_DIEMCD", "Vẽ (lại) \"chiều dày / độ tro\" của một vỉa tại chỗ lỗ khoan gặp vỉa lên bình đồ.", "toplan"),
                Small("Bình đồ mức cao", "ZALDELIA_DC_BINHDOMUC", "Đường vỉa trên các mức cao (từ – đến – bước): giao bề mặt vách / trụ vỉa (ZALDELIA_DC_BEMATVIA) với mặt phẳng mức; nhãn mức, bảng chiều dài theo mức, Excel.", "level")
            ),
            Large("Cấu tạo\nvỉa", "ZALDELIA_DC_CAUTAOVIA", "Cấu tạo vỉa than tại lỗ khoan / giếng / hào / gương lò: lớp than + lớp kẹp (lấy từ dự án .thgdc hoặc nhập / dán bảng, công thức 0,85(0,12)1,40) → chiều dày chung, than, kẹp, hệ số chứa than, dày tính TL, Ak bình quân; cột cấu tạo 1:50 / 1:100 / 1:200 nhiều công trình cạnh nhau, nối vách / trụ; bảng tổng hợp, Excel có căn cứ.", "strata"),
            Large("Bình đồ\nđẳng trị", "ZALDELIA_DC_DANGTRI", "Bình đồ đẳng vách / đẳng trụ / đồng chiều dày / đồng độ tro của một vỉa: nội suy tuyến tính (TIN) qua lỗ khoan, ngắt qua đứt gãy, làm trơn SPLINE, nhãn mức chẵn, góc dốc đo tại lỗ khoan; vẽ lại thay bộ cũ.", "contour"),
            Large("Tính trữ\nlượng", "ZALDELIA_DC_TRULUONG", "Trữ lượng theo phương pháp khối địa chất: khối = polyline kín trên bình đồ; tên, vỉa, cấp (TT 60/2017/TT-BTNMT, danh sách sửa được); chiều dày bình quân lỗ khoan trong / sát khối, góc dốc từ bề mặt vách / trụ vỉa hoặc lõi khoan, thể trọng — S thật = S bằng / cos α, V = S thật · m, Q = V · d; nhãn khối, bảng tổng theo vỉa / cấp, Excel có công thức và căn cứ.", "volume"))
    ];

    /// <summary>
    /// A single panel with three large buttons and no stacked small buttons: drift wall geology,
    /// face geology and the cross-measure stratigraphic column. Their tooltips describe the
    /// expected inputs and the drawing scales offered.
    /// </summary>
    private static IReadOnlyList<RibbonPanel> DriftPanels() =>
    [
        Panel("Địa chất đường lò",
            Large("Thành lò\nđịa chất", "ZALDELIA_DC_THANHLO", "Số liệu thành lò trái / phải (ranh giới lớp theo lý trình ở nền và ở nóc, mã đá), điểm đo, phương vị, thế nằm, mặt cắt ngang, mô tả sơ lược → vẽ tờ thành lò khai triển như tờ của phòng (tỷ lệ 1:200, mm giấy), tô theo bảng mã.", "tunnel"),
            Large("Gương\nlò", "ZALDELIA_DC_GUONG", "Gương lò địa chất: các lớp đá / than từ nền lên (mã nham thạch – chiều dày), phương vị lò + thế nằm → góc dốc biểu kiến, đứt gãy; gắn lần đo gương của đường lò Trắc địa; tiết diện vòm / hình thang / chữ nhật / polyline → vẽ tờ gương tô theo bảng mã, bảng mô tả lớp.", "face"),
            Large("Cột địa\ntầng", "ZALDELIA_DC_COTDIATANG", "Cột địa tầng lò xuyên vỉa: ranh giới lớp theo lý trình (nhập hoặc lấy từ thành lò) + thế nằm, độ dốc lò → chiều dày thật từng lớp; vẽ cột 1:200 / 1:500 tô theo bảng mã, bảng tính + công thức căn cứ.", "strata"))
    ];
}
