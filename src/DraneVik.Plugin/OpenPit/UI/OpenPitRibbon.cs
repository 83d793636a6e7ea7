/*
 * Declares the open-pit ribbon content as data. Each public method returns one or more
 * RibbonSection objects, and each section pairs a title, an icon key and a description with a
 * method that yields its panels. The panel methods nest RibbonBuilder calls: Panel or PanelMore
 * holding Large buttons, Stacks of Small buttons, Splits and Menus. Every button passes a label, a
 * command string, a tooltip and an icon key, in that order. Nothing is cached, so every call
 * allocates new arrays and new builder results, and callers get independent objects each time.
 * Sections also pulls in the mine-road and blasting sections from their own ribbon classes.
 */
using System.Collections.Generic;
using Autodesk.Windows;
using DraneVik.Plugin.Features.Blasting.UI;
using DraneVik.Plugin.Features.MineRoad.UI;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI
{
    /// <summary>
    /// Has no fields, so the four public methods can be called in any order and any number of
    /// times, and each call builds its result from scratch. Sections, VolumeSections and
    /// SurfaceSection are separate entry points. The caller chooses which of these groups to use
    /// and where to place them.
    /// </summary>
    public static class OpenPitRibbon
    {
        /// <summary>
        /// Returns three sections in array order: first the design section built here, then
        /// whatever MineRoadRibbon.Section and BlastingRibbon.Section return. Both of those are
        /// called again on every call. DesignPanels is passed as a method group and is not invoked
        /// here, so its panels are built only when the receiver calls that delegate. The same holds
        /// for every panel method passed in this file. DesignPanels yields one panel with three
        /// Large buttons (bench design, taluy, plan update) and a Menu that groups four other
        /// bench-drawing commands; the Menu's true argument is passed as it stands.
        /// </summary>
        public static IReadOnlyList<RibbonSection> Sections() => new[]
        {
            new RibbonSection("Thiết kế", "bench",
                "Bờ tầng kế hoạch, thiết kế tầng, taluy.", DesignPanels),
            MineRoadRibbon.Section(),
            BlastingRibbon.Section()
        };

        /// <summary>
        /// Groups the three volume-related sections: parallel cross-sections, volume between two
        /// surfaces on a square grid, and acceptance. SectionPanels gives three panels. Its first
        /// and last panels use PanelMore, which takes the main items as an explicit RibbonItem[]
        /// followed by one more Small: the section parameter table in the first, seam building in
        /// the last. GridVolumePanels is a single panel with two Large buttons and a stack of three
        /// Small ones. AcceptancePanels is a single panel of three Large buttons. The array's
        /// element type is inferred as RibbonSection because all three elements are RibbonSection
        /// instances.
        /// </summary>
        public static IReadOnlyList<RibbonSection> VolumeSections() => new[]
        {
            new RibbonSection("Mặt cắt song song", "section",
                "Hệ tuyến, mặt cắt, kế hoạch trên mặt cắt, khối lượng theo mặt cắt (vẽ bằng ZALDELIA hoặc vẽ sẵn), theo mức.", SectionPanels),
            new RibbonSection("Hai bề mặt (lưới ô vuông)", "volume",
                "Khối lượng giữa 2 bề mặt bằng lưới ô vuông: theo mức, tách than / đất đá, bảng, biểu đồ, phép tính theo kỳ.", GridVolumePanels),
            new RibbonSection("Nghiệm thu", "numbers",
                "Nghiệm thu TT 34/2018, dự kiến khối lượng, đối chiếu khối lượng (TCVN 10673:2015).", AcceptancePanels)
        };

        /// <summary>
        /// Unlike the two methods above, returns a single section rather than a list, so a caller
        /// that wants it in a list must wrap it. Its panels come from SurfacePanels, again passed
        /// as an unevaluated method group. A \n inside a label, as in several Large captions below,
        /// breaks the caption across two lines.
        /// </summary>
        public static RibbonSection SurfaceSection() => new RibbonSection("Bề mặt & đồng mức", "tin",
            "Bề mặt địa hình theo kỳ: dựng, sửa TIN, kiểm số liệu / độ chính xác, đồng mức, bản đồ để in.", SurfacePanels);

        /// <summary>
        /// Builds three panels. The surface panel places one Large build button beside two stacks.
        /// The first stack holds three Splits (update, boundary, TIN editing), and the second holds
        /// three plain Smalls for elevation lookup, draping and point generation. Each Split
        /// repeats its first child's icon key and, apart from TIN editing, its label. Each Split's
        /// tooltip describes the plain click and the ▾ part separately. The check panel has two
        /// Large buttons. The display panel holds the 3D viewer, a stack of three Splits (3D faces,
        /// contours, clearing) and the print-map Menu, so that Menu sits inside the display panel
        /// rather than forming a panel of its own.
        /// </summary>
        private static IReadOnlyList<RibbonPanel> SurfacePanels() => new[]
        {
            RibbonBuilder.Panel("Bề mặt",
                RibbonBuilder.Large("Tạo bề\nmặt", "ZALDELIA_LT_TAO", "Dựng mô hình địa hình (TIN) từ điểm cos + đường mép / chân tầng của một kỳ đo. Tắt layer không dùng trước thì hộp tự tick layer đang bật; \"Khoanh vùng…\" để chỉ dựng trong một polyline kín.", "tin"),
                RibbonBuilder.Stack(
                    RibbonBuilder.Split("Cập nhật", "Bấm: dựng lại bề mặt (nhiều bề mặt thì hỏi). ▾: cập nhật tất cả bề mặt một lần.", "scan",
                        RibbonBuilder.Small("Cập nhật", "ZALDELIA_LT_CAPNHAT", "Đọc lại dữ liệu bản vẽ, dựng lại bề mặt và vẽ lại hình đang có (đồng mức, nhãn điểm cos, tô dốc, đường bao). Nhiều bề mặt thì hỏi: S1, S2… / Dadoi (các mặt vừa đổi số liệu — Enter khi có từ 2 mặt đổi) / Tatca (mọi bề mặt).", "scan"),
                        RibbonBuilder.Small("Cập nhật tất cả bề mặt", "ZALDELIA_LT_CAPNHATTATCA", "Dựng lại mọi bề mặt trong bản vẽ (T9, T10…) và vẽ lại hình đang có của từng mặt — không hỏi, báo từng mặt ra dòng lệnh.", "scan")),
                    RibbonBuilder.Split("Ranh giới", "Bấm: chọn polyline kín làm ranh giới. ▾: tự sinh đường bao lõm từ TIN.", "boundary",
                        RibbonBuilder.Small("Ranh giới", "ZALDELIA_LT_RANHGIOI", "Chọn polyline kín giới hạn bề mặt.", "boundary"),
                        RibbonBuilder.Small("Đường bao tự động", "ZALDELIA_LT_DUONGBAO", "Tự sinh polyline biên lõm của bề mặt từ TIN (cạnh mép tối đa hoặc alpha-shape) → tùy chọn đặt làm ranh giới bề mặt.", "boundary")),
                    RibbonBuilder.Split("Sửa TIN", "Bấm: loại / khôi phục tam giác nối sai. ▾: thêm đối tượng vào bề mặt, lỗ / vùng bỏ qua, lật cạnh tam giác.", "tin",
                        RibbonBuilder.Small("Loại / khôi phục tam giác", "ZALDELIA_LT_LOAITG", "Bấm điểm trong tam giác nối sai để loại khỏi bề mặt (H hoàn tác); K: bấm khôi phục tam giác đã loại, T: khôi phục tất cả. Lưu trong bề mặt, dựng lại vẫn giữ.", "tin"),
                        RibbonBuilder.Small("Thêm đối tượng vào bề mặt", "ZALDELIA_LT_THEMDT", "Chọn điểm đo / chữ cos / block cos, đường gãy, đồng mức có cao độ, mặt 3D (3DFACE, PolyFaceMesh, Mesh) ở layer bất kỳ để thêm vào bề mặt đã có — đối tượng giữ nguyên layer, Cập nhật vẫn lấy. Bo: bỏ đối tượng đã thêm; Xem: bôi đen các đối tượng đang thêm.", "tin"),
                        RibbonBuilder.Small("Lỗ / vùng bỏ qua", "ZALDELIA_LT_LOTIN", "Chọn polyline kín làm lỗ của bề mặt (hồ, nhà xưởng, vùng không đo) — bỏ tam giác bên trong, dựng lại vẫn giữ.", "boundary"),
                        RibbonBuilder.Small("Lật cạnh tam giác", "ZALDELIA_LT_LATCANH", "Bấm vào cạnh tam giác để lật đường chéo (sửa tam giác nối sai qua mép tầng); lưu lại khi dựng lại bề mặt.", "tin"))),
                RibbonBuilder.Stack(
                    RibbonBuilder.Small("Tra cao độ", "ZALDELIA_LT_TRACAO", "Bấm điểm → cao độ, độ dốc, hướng xuống dốc trên 1 hoặc nhiều bề mặt (ΔH đào / đắp so với bề mặt gốc); Hai điểm → độ dốc, dài bằng / nghiêng, phương vị, khúc dốc nhất dọc trắc dọc; ghi nhãn tùy chọn.", "survey"),
                    RibbonBuilder.Small("Gán cao độ", "ZALDELIA_LT_GANCAO", "Đổi polyline / line thành polyline 3D có cao độ theo bề mặt (chèn thêm đỉnh mỗi d mét).", "toplan"),
                    RibbonBuilder.Small("Sinh điểm", "ZALDELIA_LT_SINHDIEM", "Sinh lưới điểm có cao độ trên bề mặt (trong polyline kín hoặc cả bề mặt).", "survey"))),
            RibbonBuilder.Panel("Kiểm tra",
                RibbonBuilder.Large("Kiểm tra\nsố liệu", "ZALDELIA_LT_KIEMTRA", "Kiểm số liệu điểm của bề mặt đang chọn: cao độ 0, trùng vị trí, đột biến, bất thường, vùng tách rời, mật độ điểm — khoanh đỏ trên bản vẽ.", "check"),
                RibbonBuilder.Large("Kiểm\nbề mặt", "ZALDELIA_LT_KIEMBEMAT", "Kiểm độ chính xác bề mặt bằng điểm kiểm tra: sai số trung bình, RMSE, lớn nhất; hạn sai TCVN 10673:2015 5.2.2.2 (±0,2 m).", "check")),
            RibbonBuilder.Panel("Hiển thị",
                RibbonBuilder.Large("Xem\n3D", "ZALDELIA_LT_XEM3D", "Cửa sổ xem 3D các bề mặt: Solid một màu đổ bóng hoặc tô màu theo cao độ; xoay, phóng đại chiều cao, so sánh các kỳ.", "cube"),
                RibbonBuilder.Stack(
                    RibbonBuilder.Split("Mặt 3D", "Bấm: vẽ mặt 3D cả bề mặt. ▾: chỉ trong vùng chọn (tam giác / lưới ô vuông) cho file nhẹ.", "tin",
                        RibbonBuilder.Small("Mặt 3D", "ZALDELIA_LT_MAT3D", "Vẽ mặt 3D tô màu theo cao độ vào bản vẽ.", "tin"),
                        RibbonBuilder.Small("Mặt 3D theo vùng", "ZALDELIA_LT_MAT3DVUNG", "Chỉ vẽ mặt 3D trong polyline kín / cửa sổ chọn: tam giác của bề mặt hoặc lưới ô vuông bước d; không đổi ranh giới bề mặt, file nhẹ hơn nhiều.", "tin")),
                    RibbonBuilder.Split("Đồng mức", "Bấm: vẽ đồng mức cái / con và nhãn. ▾: chỉ trong dải quanh một tuyến; tại cos gõ vào.", "contour",
                        RibbonBuilder.Small("Đồng mức", "ZALDELIA_LT_DONGMUC", "Vẽ đường đồng mức cái / con và nhãn cao độ.", "contour"),
                        RibbonBuilder.Small("Đồng mức theo tuyến", "ZALDELIA_LT_DMTUYEN", "Chỉ vẽ đồng mức trong dải ±B quanh một polyline tuyến (cắt đúng mép dải); lưu trong bề mặt — Enter để bỏ, vẽ lại cả bề mặt.", "contour"),
                        RibbonBuilder.Small("Đồng mức theo cos", "ZALDELIA_LT_DMCOS", "Vẽ riêng đường đồng mức tại cos gõ vào (47.5 · 40,45,47.5 · dải 40:60:5), cả bề mặt hoặc trong polyline kín; layer riêng, không đụng đồng mức thường.", "contour")),
                    RibbonBuilder.Split("Xóa hình", "Bấm: xóa hình plugin đã vẽ cho bề mặt đang chọn. ▾: chỉ xóa mặt 3D (điểm, đường gốc không bị động tới).", "clear",
                        RibbonBuilder.Small("Xóa hình", "ZALDELIA_LT_XOAHINH", "Xóa mặt 3D / đồng mức / điểm cos plugin đã vẽ cho bề mặt đang chọn.", "clear"),
                        RibbonBuilder.Small("Xóa mặt 3D", "ZALDELIA_LT_XOAMAT3D", "Chỉ xóa mặt 3D (phần làm file DWG nặng nhất) — đồng mức, điểm cos giữ nguyên; xoay xem mô hình bằng Xem 3D.", "clear"))),
            RibbonBuilder.Menu("Bản đồ\nđể in", "Trình bày bình đồ để in: điểm cos kiểu mỏ, đồng mức làm trơn có nhãn, tô màu theo dải cao độ.", "contour", true,
                RibbonBuilder.Small("Vẽ điểm cos", "ZALDELIA_LT_DIEMCOS", "Vẽ điểm cos kiểu mỏ: phần nguyên bên trái, phần thập phân bên phải.", "survey"),
                RibbonBuilder.Small("Đồng mức để in", "ZALDELIA_LT_DMIN", "Đồng mức làm trơn, nhãn đường cái có chừa khoảng trống — layer riêng để in.", "contour"),
                RibbonBuilder.Small("Tô dải cao độ", "ZALDELIA_LT_TODAI", "Tô màu bình đồ theo dải cao độ (xanh lam thấp → đỏ cao) + chú giải.", "tin"),
                RibbonBuilder.Small("Tô theo cấp dốc", "ZALDELIA_LT_TODOC", "Tô bề mặt theo cấp độ dốc (mặc định 0–5 / 5–15 / 15–30 / > 30 %, nhập được, % hoặc độ): gộp vùng cùng cấp thành hatch, chú giải diện tích từng cấp; vẽ lại thay bộ cũ.", "tin"),
                RibbonBuilder.Small("Mũi tên hướng dốc", "ZALDELIA_LT_HUONGDOC", "Mũi tên chỉ chiều xuống dốc trên bề mặt (lưới đều hoặc trọng tâm tam giác), ghi độ dốc % / độ, tô màu theo cấp dốc, chú giải; vẽ lại thay bộ cũ.", "contour")))
        };

        // Tab "Mặt cắt song song": luồng 5 bước — hệ tuyến & mặt cắt (quản lý), kế hoạch, khối lượng
        private static IReadOnlyList<RibbonPanel> SectionPanels() => new[]
        {
            RibbonBuilder.PanelMore("Mặt cắt",
                new RibbonItem[]
                {
                    RibbonBuilder.Large("Hệ tuyến &\nmặt cắt", "ZALDELIA_LT_QLTUYEN", "Cửa sổ quản lý mặt cắt: quy trình 5 bước (bề mặt → hệ tuyến → mặt cắt → kế hoạch → khối lượng), danh sách hệ tuyến, tuyến từng hệ (phóng tới, thêm, xóa, đổi tên, đánh số lại, đảo chiều), sửa thông số / dựng lại tuyến, vẽ / cập nhật mặt cắt, bảng tham số.", "list"),
                    RibbonBuilder.Large("Mặt\ncắt", "ZALDELIA_LT_MATCAT", "Vẽ mặt cắt nhiều bề mặt theo hệ tuyến: tô đào / đắp, dải số liệu, diện tích, khối lượng; xếp tờ in theo khổ giấy như mẫu T9 (khung, ô diện tích, bảng chi tiết, bảng theo mức, Layout từng tờ); mẫu thông số; Tính thử trước khi vẽ.", "section"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Hệ tuyến", "ZALDELIA_LT_TUYEN", "Cửa sổ tạo hệ tuyến theo trục: chọn / vẽ trục, khoảng cách, bề rộng, lý trình, cách đặt tên, xem trước trên bản vẽ, mẫu TT 34.", "section"),
                        RibbonBuilder.Small("Tuyến lẻ", "ZALDELIA_LT_TUYENLE", "Cửa sổ thêm tuyến lẻ: 2 điểm, polyline có sẵn, nhập toạ độ, vuông góc tại điểm bấm, song song; vào nhóm tuyến lẻ hoặc hệ theo trục.", "section"),
                        RibbonBuilder.Small("Cập nhật MC", "ZALDELIA_LT_CAPNHATMC", "Vẽ lại tại chỗ các mặt cắt được chọn; Enter = tự tìm mặt cắt đã cũ (tuyến, kế hoạch, bề mặt đã đổi).", "refresh")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Sửa cao độ đỉnh MC", "ZALDELIA_LT_SUADINHMC", "Bấm đường địa hình trên mặt cắt (ZALDELIA hoặc vẽ sẵn) → bảng lý trình / cao độ từng đỉnh: sửa, chèn / xóa, cộng trừ đều, sao chép đoạn, dóng + điền cao độ; khối lượng mặt cắt tính theo đường đã sửa (không sửa bề mặt).", "vertex"),
                        RibbonBuilder.Small("Cập nhật theo đường kéo", "ZALDELIA_LT_NHANMC", "Kéo grip đỉnh đường địa hình trên mặt cắt cho trùng nhau rồi bấm: vẽ lại mặt cắt + bảng khối lượng theo đường đã kéo; Bám = tự cho trùng chỗ lệch nhỏ.", "refresh"),
                        RibbonBuilder.Small("Kiểu trình bày", "ZALDELIA_LT_KIEUMC", "Đổi kiểu trình bày của hệ tuyến (Gọn để in · Đầy đủ để kiểm · Trình bày báo cáo · kiểu tự lưu): vẽ lại tại chỗ đường bao hệ tuyến, nét / tên tuyến, tiêu đề, thẻ số liệu, cách tô đào đắp, số cột — số liệu giữ nguyên.", "section"))
                },
                RibbonBuilder.Small("Bảng tham số MC", "ZALDELIA_LT_THAMSOMC", "Chèn bảng tham số mặt cắt: lý trình, toạ độ đầu / cuối, chiều dài, phương vị (tự cập nhật khi đổi tuyến).", "list")),
            RibbonBuilder.Panel("Kế hoạch trên MC",
                RibbonBuilder.Large("Kế hoạch\ntrên MC", "ZALDELIA_LT_KHMC", "Vẽ đường kế hoạch ngay trên mặt cắt (bấm điểm hoặc nhập khoảng cách, cao độ) hoặc chọn polyline đã vẽ; diện tích, khối lượng tính lại ngay.", "plan"),
                RibbonBuilder.Stack(
                    RibbonBuilder.Small("Sửa đỉnh kế hoạch", "ZALDELIA_LT_SUAKH", "Sửa số các đỉnh kế hoạch (khoảng cách, cao độ) trong bảng; bỏ kế hoạch của mặt cắt.", "vertex"),
                    RibbonBuilder.Small("Lên bình đồ", "ZALDELIA_LT_KHBINHDO", "Đưa đường kế hoạch các mặt cắt lên bình đồ (polyline 3D) và tạo bề mặt kế hoạch.", "toplan"),
                    RibbonBuilder.Small("Xuất toạ độ", "ZALDELIA_LT_KHXUAT", "Xuất toạ độ đỉnh kế hoạch (X Bắc, Y Đông, Z) ra Excel / CSV / TXT cho máy đo.", "export"))),
            RibbonBuilder.PanelMore("Khối lượng theo MC",
                new RibbonItem[]
                {
                    RibbonBuilder.Large("Từ MC\nvẽ sẵn", "ZALDELIA_LT_KLMCVE", "Khối lượng từ mặt cắt đã vẽ (đường đầu / cuối kỳ, hatch theo lớp — bản vẽ của phần mềm khác hoặc vẽ tay): tự nhận mặt cắt + tên, diện tích, khoảng cách, công thức, theo mức; ghi diện tích, bảng, Excel.", "section"),
                    RibbonBuilder.Large("Theo mức\n(mặt cắt)", "ZALDELIA_LT_KLMUCMC", "Khối lượng theo mức bằng phương pháp mặt cắt; vỉa than trên mặt cắt (vách / trụ, tô than, điểm lộ vỉa), tách than / đất đá.", "section"),
                    RibbonBuilder.Large("Cộng\nnhiều trục", "ZALDELIA_LT_CONGTRUC", "Cộng khối lượng theo mặt cắt của nhiều hệ tuyến (nhiều lô) vào một bảng tổng.", "list")
                },
                RibbonBuilder.Small("Dựng vỉa", "ZALDELIA_LT_DUNGVIA", "Dựng bề mặt vách / trụ vỉa từ đường lộ vỉa + hướng dốc + góc dốc + chiều dày thật.", "toplan"))
        };

        // Tab "Hai bề mặt (lưới ô vuông)": luồng 2 bề mặt chồng nhau — gồm cả mẫu bảng tham số khối lượng
        private static IReadOnlyList<RibbonPanel> GridVolumePanels() => new[]
        {
            RibbonBuilder.Panel("Khối lượng 2 bề mặt",
                RibbonBuilder.Large("Khối\nlượng", "ZALDELIA_LT_KHOILUONG", "Khối lượng giữa 2 bề mặt (TIN): theo mức, tách than / đất đá, nở rời, tỷ trọng; đối chiếu mặt cắt; bộ bảng + Excel; dòng ký người tính / kiểm tra.", "volume"),
                RibbonBuilder.Large("Biểu\nđồ", "ZALDELIA_LT_BIEUDO", "Vẽ biểu đồ khối lượng vào bản vẽ: đào / đắp theo mức (thanh ngang), diện tích theo mặt cắt + V lũy kế (cột theo lý trình), dự kiến / thực hiện theo kỳ + lũy kế năm; trục chia 1-2-5, chú giải, tổng; vẽ lại thay bản cũ.", "chart"),
                RibbonBuilder.Stack(
                    RibbonBuilder.Small("Cập nhật bảng", "ZALDELIA_LT_CAPNHATBANG", "Tính lại và vẽ lại đúng chỗ các bộ bảng khối lượng đã chèn (tổng, than, theo mức, theo mặt cắt).", "refresh"),
                    RibbonBuilder.Small("Phép tính theo kỳ", "ZALDELIA_LT_KYTINH", "Lưu kết quả tính thành kỳ (tên, màu), vẽ vùng tính các kỳ, bảng tổng hợp các kỳ, mở lại thông số.", "numbers"),
                    RibbonBuilder.Small("Mẫu bảng khối lượng", "ZALDELIA_LT_MAUBANG", "Mẫu bảng: chọn cột theo mã trường (tên MC, khoảng cách, S / V đào, đắp, thực bóc, than, mức…), đổi nhãn, rộng cột, số lẻ; bảng dưới mặt cắt; lưu, xuất / nhập mẫu. Mặc định ZALDELIA = bảng như cũ.", "list")))
        };

        // Tab "Nghiệm thu": số liệu đã tính → dự kiến → đối chiếu khối lượng
        private static IReadOnlyList<RibbonPanel> AcceptancePanels() => new[]
        {
            RibbonBuilder.Panel("Nghiệm thu",
                RibbonBuilder.Large("Nghiệm thu\nTT 34", "ZALDELIA_LT_NGHIEMTHU", "Nghiệm thu đất đá bóc theo kỳ (TT 34/2018/TT-BCT): lũy kế từ đầu năm − đã nghiệm thu ± ngày đo lệch, chia cho thiết bị, tấn.km; bảng tính + biên bản Excel.", "numbers"),
                RibbonBuilder.Large("Dự kiến\nkhối lượng", "ZALDELIA_LT_DUKIEN", "Số dự kiến (kế hoạch) từng hạng mục của kỳ + khoảng sai lệch cho phép → Trong khoảng / Vượt / Thiếu, lũy kế năm; số lấy từ kỳ tính hoặc gõ tay; bảng + Excel ghi căn cứ.", "numbers"),
                RibbonBuilder.Large("Đối chiếu\nkhối lượng", "ZALDELIA_LT_DOICHIEU", "Nghiệm thu khối lượng theo TCVN 10673:2015 5.2.4.6 – 5.2.4.10: so số đã tính với số kiểm tra / số thống kê, hạn sai theo bậc khối lượng, Đạt / Không đạt; bảng + Excel + dòng ký.", "check"))
        };

        // Tab "Thiết kế": Bờ tầng kế hoạch
        private static IReadOnlyList<RibbonPanel> DesignPanels() => new[]
        {
            RibbonBuilder.Panel("Thiết kế",
                RibbonBuilder.Large("Thiết kế\ntầng", "ZALDELIA_LT_TANGKH", "Chọn một đường mép (hoặc tim) mặt tầng — vd 3DPOLY nối 2 điểm có cos — nhập bề rộng B, cos mặt tầng (cố định / đầu + cuối / độ dốc / cos sẵn), chiều cao tầng H, góc taluy α, đai bảo vệ phía đào và phía đắp → ZALDELIA dựng mặt tầng, sườn đào lên tới địa hình (biên trên), sườn đắp xuống tới địa hình (biên dưới), bề mặt kế hoạch \"KH tầng <kỳ>\", mép / chân / taluy, khối lượng đào, đắp.", "bench"),
                RibbonBuilder.Large("Taluy", "ZALDELIA_LT_TALUY", "Vẽ ký hiệu taluy răng lược giữa đường mép và chân tầng có sẵn; Đoạn: chỉ giữa 2 điểm trên đường mép; Hàng loạt: chọn nhiều tầng, tự ghép mép – chân; Thiết lập: số vạch dài / ngắn, tỷ lệ, hướng vạch, đảo chiều, cắt theo đường chân.", "bench"),
                RibbonBuilder.Large("Cập nhật\nKH", "ZALDELIA_LT_CAPNHATKH", "Sau khi sửa đường mép / chân tầng (đường đã chọn cho Bờ tầng KH, hoặc chính đường mép / chân máy vẽ ra): dựng lại cả kỳ không hỏi — mép / chân, bề mặt kế hoạch, biên khai thác, taluy, khối lượng — theo thiết lập lần chạy Bờ tầng KH trước. Nhiều kỳ thì hỏi kỳ (T = tất cả).", "refresh"),
                RibbonBuilder.Menu("Cách\nkhác", "Các cách vẽ tầng khác: từ mép / chân tầng vẽ sẵn nhiều cos, rải N tầng từ một đường (offset + gán cos), hào kế hoạch, tầng tự động từ đáy moong.", "plan", true,
                    RibbonBuilder.Small("Bờ tầng từ mép / chân vẽ sẵn", "ZALDELIA_LT_BOTANG", "Vẽ bờ tầng kế hoạch từ các đường mép (hoặc chân) tầng đã vẽ trên bình đồ ở đúng cos (3DPOLY dốc: cos từng đỉnh) — hở hoặc kín: chân / mép lùi H / tan α, bề mặt kế hoạch = thiết kế ghép địa hình gốc, biên khai thác (giao tuyến), taluy, nhãn cao độ; khối lượng đào / đắp kế hoạch.", "plan"),
                    RibbonBuilder.Small("Rải N tầng (offset + gán cos)", "ZALDELIA_LT_RAITANG", "Từ một đường mép / chân tầng (hở = một bờ công tác, hoặc kín) offset N tầng liên tiếp và gán cos: chiều cao H, góc sườn α, bề rộng mặt tầng B, lên / xuống; đường gốc 3DPOLY dốc thì mỗi tầng là 3DPOLY dốc theo cos từng đỉnh ± H; mép / chân trên layer TK-…-<kỳ>; hỏi dựng luôn bề mặt kế hoạch bằng Bờ tầng KH.", "bench"),
                    RibbonBuilder.Small("Hào KH", "ZALDELIA_LT_HAO", "Hào kế hoạch: chọn một mép chân hào (bấm gần đầu hào), bấm về phía lòng hào → cos đáy theo cos đầu + cuối / độ dốc / cos sẵn, chân bên kia lùi B, sườn hai bên góc α kéo lên địa hình → giao tuyến, taluy, bề mặt kế hoạch (ghép trên Bờ tầng KH cùng kỳ), khối lượng đào.", "plan"),
                    RibbonBuilder.Small("Tầng tự động từ đáy moong", "ZALDELIA_LT_TANG", "Tầng tự động từ đáy moong (hoặc từ mép trên cùng đi xuống): nhóm tầng (cao, góc sườn, rộng mặt tầng), gờ chắn / rãnh cơ trái – phải, giật cơ; taluy, nhãn mức, bề mặt thiết kế (chọn địa hình: ghép Đào, biên khai thác, khối lượng đào).", "bench")))
        };
    }
}
