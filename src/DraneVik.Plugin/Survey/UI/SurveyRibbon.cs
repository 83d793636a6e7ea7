/*
 * Builds the lists of ribbon sections and panels that group the add-in's survey and mapping
 * commands on the AutoCAD ribbon, using static factory methods. Sections and MapSections are the
 * two public entry points. Each returns a new list of RibbonSection objects, and each section
 * pairs a title, an icon key and a description with a private method that builds its panels. Those
 * private methods build every panel through RibbonBuilder, nesting Large buttons, Stacks of Small
 * buttons and Split buttons. Each button ties a caption to a command string, a tooltip and an icon
 * key. No field or cache is kept, so every call builds fresh objects and the methods may run in
 * any order and as often as needed.
 */
using System.Collections.Generic;
using Autodesk.Windows;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey.UI {

    /// <summary>
    /// Ribbon khối trắc địa dùng chung: chèn vào tab ZALDELIA Lò thông và ZALDELIA Bản đồ.
    /// Ba khối:
    ///  1) Khống chế & tính toán — hệ toạ độ, danh mục mốc, ghi toạ độ, bài toán, giao hội, sổ đo, bình sai.
    ///  2) Trắc địa lò — tiến độ đào lò, cho hướng, trắc dọc, kiểm tra theo mốc.
    ///  3) Bố trí & quan trắc — cắm mốc, quan trắc dịch chuyển, đám mây điểm.
    /// </summary>
    public static class SurveyRibbon {

        /// <summary>
        /// Returns the three sections for the shared survey tab in a fixed order: control and
        /// computations, tunnel surveying, then stakeout and monitoring. The panel methods are
        /// passed as method groups, not called, so this method creates no RibbonPanel itself;
        /// panels are built only if and when each RibbonSection invokes its delegate. The return
        /// type is IReadOnlyList, so callers cannot add or drop sections through it, although the
        /// object underneath is a plain List. Each section takes four arguments in the same order:
        /// title, icon key, description text and the panel method.
        /// </summary>
        public static IReadOnlyList<DraneVik.Plugin.UI.RibbonSection> Sections() {
            // Each description string is plain text written by hand, and nothing ties it to the
            // buttons its panel method builds. When a button is added, renamed or removed in
            // ControlPanels, UndergroundPanels or StakePanels, the matching description here has
            // to be edited separately or it will list commands that are no longer there. The icon
            // key given to a section is independent of the icon keys its buttons use, although
            // here they are often the same string.
            return new List<DraneVik.Plugin.UI.RibbonSection> {
                new DraneVik.Plugin.UI.RibbonSection("Khống chế & tính toán", "theodolite",
                    "Hệ toạ độ, danh mục mốc, ghi toạ độ, bài toán, giao hội, sổ đo, bình sai.",
                    ControlPanels),
                new DraneVik.Plugin.UI.RibbonSection("Trắc địa lò", "tunnel",
                    "Tiến độ lò, cho hướng, định hướng qua giếng, chuyền cao, đối hướng, trắc dọc / ngang lò, mặt cắt lò từ scan.",
                    UndergroundPanels),
                new DraneVik.Plugin.UI.RibbonSection("Bố trí & quan trắc", "stakeout",
                    "Cắm mốc, quan trắc dịch chuyển bờ mỏ / bãi thải, đám mây điểm.",
                    StakePanels),
            };
        }

        /// <summary>Khối cho tab ZALDELIA Bản đồ (đo vẽ địa hình): điểm đo + ký hiệu / khung.</summary>
        public static IReadOnlyList<DraneVik.Plugin.UI.RibbonSection> MapSections() {
            // Builds five entries in order: points, the surface section, the 3D scene, symbols,
            // then frames and grids. Four entries are built with new and a method group, as in
            // Sections. The second entry instead comes from SurfaceSection of the open-pit ribbon,
            // which is called right away, so its work runs on every call to MapSections rather
            // than being deferred. PointPanels binds the same point-import command string as a
            // button in ControlPanels, so the two tabs reach one command through two separate
            // buttons, each carrying its own tooltip text.
            return new List<DraneVik.Plugin.UI.RibbonSection> {
                new DraneVik.Plugin.UI.RibbonSection("Điểm đo", "survey",
                    "Nhập điểm máy đo, điểm cos, sửa / lọc / xóa điểm, dịch chữ đè, nối điểm.",
                    PointPanels),
                DraneVik.Plugin.Features.OpenPit.UI.OpenPitRibbon.SurfaceSection(),
                new DraneVik.Plugin.UI.RibbonSection("Phối cảnh 3D", "cube",
                    "Xuất bản đồ ra ZALDELIA 3D (Blender), vẽ đường / nước / nhà / cây / vùng vật liệu trên layer ZALDELIA3D_* để 3D tự nhận, xem 3D.",
                    Scene3DPanels),
                new DraneVik.Plugin.UI.RibbonSection("Ký hiệu & biên tập", "symbol",
                    "Ký hiệu điểm / đường / vùng, vẽ theo mã, trích vùng, MapInfo, sửa đồng mức, taluy, polyline 3D, làm sạch bản đồ.",
                    SymbolPanels),
                new DraneVik.Plugin.UI.RibbonSection("Khung & lưới", "mapsheet",
                    "Mảnh bản đồ, khung xiên, lưới & khung in ra Layout, khung theo tim, lưới toạ độ.",
                    FramePanels),
            };
        }

        // Cảnh quan 3D ZALDELIA 3D (Blender): xuất bản đồ ra mô hình + vẽ đường/nước/nhà/cây/vùng + xem 3D.
        static IReadOnlyList<RibbonPanel> Scene3DPanels() {
            // Builds one panel of three Large buttons. The first and third share the icon key cube
            // while calling different commands, so icon keys are not unique and a button is
            // identified only by its command string, the second argument. The middle button's
            // tooltip and this section's description both name the layer prefix on which drawn
            // objects are expected to lie for the 3D scene. That prefix text and the commands
            // using it have to stay in step if either is changed, or the tooltip will point users
            // at the wrong layers.
            return new List<RibbonPanel> {
                RibbonBuilder.Panel("Phối cảnh 3D",
                    RibbonBuilder.Large("Xuất phối\ncảnh 3D", "ZALDELIA_LT_XUAT3D",
                        "Xuất bản đồ có cos ra mô hình 3D dựng sẵn cho ZALDELIA 3D (Blender): địa hình chia vùng vật liệu, đường, nước, nhà, cây, tên công trình.",
                        "cube"),
                    RibbonBuilder.Large("Layer vẽ\ncho 3D", "ZALDELIA_LT_LAYER3D",
                        "Chọn loại (đường, ao hồ, moong nước, suối, nhà, cây, vùng bãi thải / than…) → tạo layer ZALDELIA3D_* làm layer hiện hành; đã chọn sẵn đối tượng thì chuyển sang layer đó.",
                        "layer"),
                    RibbonBuilder.Large("Xem\n3D", "ZALDELIA_LT_XEM3D",
                        "Cửa sổ xem 3D các bề mặt: Solid một màu đổ bóng hoặc tô màu theo cao độ; xoay, phóng đại chiều cao, so sánh các kỳ.",
                        "cube")),
            };
        }

        // ---------------------------------------------------------------
        // KHỐI 1: KHỐNG CHẾ & TÍNH TOÁN
        // ---------------------------------------------------------------
        static IReadOnlyList<RibbonPanel> ControlPanels() {
            // Builds four panels. Large and Small both take, in order, the caption, the command
            // string, the tooltip and the icon key. The point-spraying button binds the
            // LT_NHAPDIEM command that PointPanels also binds, and its tooltip says so; changing
            // the string in only one place would send the two buttons to different commands. The
            // last panel goes through PanelMore, which takes two RibbonItem arrays instead of a
            // single item list. The first array holds two Large buttons and a stack of three; the
            // second holds two Small buttons.
            return new List<RibbonPanel> {
                RibbonBuilder.Panel("Hệ toạ độ",
                    RibbonBuilder.Large("Hệ toạ\nđộ", "ZALDELIA_TD_HETOADO",
                        "Hệ toạ độ bản vẽ (VN-2000, kinh tuyến trục, múi chiếu), kiểu vẽ mốc (tỉ lệ, cỡ chữ, số lẻ) và mẫu nhãn tiến độ lò.",
                        "theodolite"),
                    RibbonBuilder.Large("Chuyển\nđổi", "ZALDELIA_TD_CHUYENDOI",
                        "Chuyển đổi toạ độ VN-2000 ↔ WGS-84, kinh tuyến trục khác, hệ giả định của mỏ — một điểm hoặc cả file.",
                        "globe"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Danh mục mốc", "ZALDELIA_TD_MOC",
                            "Mở bảng ZALDELIA: danh mục mốc của bản vẽ — lọc, phóng tới, sửa, vẽ lại, xóa.",
                            "list"))),
                RibbonBuilder.Panel("Điểm khống chế",
                    RibbonBuilder.Large("Nhập file\nmốc", "ZALDELIA_TD_NHAPMOC",
                        "Nhập danh mục mốc từ TXT / CSV (Tên X Y H Loại Ghi chú — X = Bắc) và vẽ lên bản vẽ.",
                        "import"),
                    RibbonBuilder.Large("Phun điểm\nXYZ", "ZALDELIA_LT_NHAPDIEM",
                        "Phun toạ độ điểm XYZ: đọc file điểm TXT / CSV hoặc tệp máy (GSI, IDX, SDR, Nikon, Topcon) → điểm cos layer TD-DIEM_COS, dựng bề mặt luôn nếu muốn. Cùng lệnh với \"Nhập điểm máy đo\" (ZALDELIA Bản đồ → Điểm đo).",
                        "import"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Thêm mốc", "ZALDELIA_TD_THEMMOC",
                            "Thêm một mốc: nhập toạ độ hoặc bấm điểm trên bản vẽ.",
                            "mark"),
                        RibbonBuilder.Small("Đọc từ bản vẽ", "ZALDELIA_TD_DOCMOC",
                            "Gom điểm đo có sẵn trên bản đồ (POINT + tên A₂, AT1... + cao độ) thành danh mục, không phải nhập lại.",
                            "scan"),
                        RibbonBuilder.Small("Vẽ mốc", "ZALDELIA_TD_VEMOC",
                            "Vẽ (lại) ký hiệu, tên, cao độ các mốc đang hiện trong bảng.",
                            "mark")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Ghi toạ độ", "ZALDELIA_TD_GHITOADO",
                            "Bấm điểm hoặc gõ tên mốc → ghi X, Y, H có đường dẫn (Enter ở vị trí chữ = tự đặt; Danhso = đánh số + bảng toạ độ).",
                            "coord"),
                        RibbonBuilder.Small("Bảng toạ độ", "ZALDELIA_TD_BANGTOADO",
                            "Chèn bảng toạ độ: các mốc trong danh mục, các điểm chọn trên bản vẽ hoặc các số thứ tự đã đánh khi Ghi toạ độ.",
                            "tablexls"),
                        RibbonBuilder.Small("Xuất file mốc", "ZALDELIA_TD_XUATMOC",
                            "Xuất danh mục mốc ra TXT / CSV hoặc KML (xem trên Google Earth).",
                            "export"))),
                RibbonBuilder.Panel("Bài toán",
                    RibbonBuilder.Large("Bài toán\nnghịch", "ZALDELIA_TD_NGHICH",
                        "Hai điểm → phương vị, cạnh, chênh cao, độ dốc; ghi lên bản vẽ nếu muốn.",
                        "azimuth"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Bài toán thuận", "ZALDELIA_TD_THUAN",
                            "Từ điểm gốc + phương vị + cạnh → điểm mới (nối tiếp được như đường chuyền treo).",
                            "azimuth"),
                        RibbonBuilder.Small("Giao hội", "ZALDELIA_TD_GIAOHOI",
                            "Giao hội góc thuận, giao hội cạnh, giao hội nghịch 3 điểm — cảnh báo hình yếu.",
                            "intersect"),
                        RibbonBuilder.Small("Giao hội từ tệp", "ZALDELIA_TD_GIAOHOILOAT",
                            "Giao hội góc thuận hàng loạt từ tệp (tên, góc A, góc B) → danh mục mốc + CSV kết quả.",
                            "intersect"))),
                RibbonBuilder.PanelMore("Sổ đo & bình sai",
                    new RibbonItem[] {
                        RibbonBuilder.Large("Sổ\nđo", "ZALDELIA_TD_SODO",
                            "Mở sổ đo máy (GSI, IDX, SDR, Nikon, Topcon, sổ chữ, TXT) → kiểm Bảng 7 TCVN, toạ độ điểm chi tiết, đưa sang bình sai.",
                            "fieldbook"),
                        RibbonBuilder.Large("Bình\nsai", "ZALDELIA_TD_BINHSAI",
                            "Bình sai chặt + gần đúng lưới mặt bằng / độ cao (gõ, dán Excel, tệp cũ), đánh giá theo TCVN 10673:2015, báo cáo Excel.",
                            "network"),
                        RibbonBuilder.Stack(
                            RibbonBuilder.Small("Đường chuyền theo sổ", "ZALDELIA_TD_DUONGCHUYEN",
                                "Nhập đường chuyền đơn đúng như sổ: Điểm · Góc · Cạnh tới điểm kế — tự sinh góc / cạnh để bình sai.",
                                "traverse"),
                            RibbonBuilder.Small("Thủy chuẩn", "ZALDELIA_TD_THUYCHUAN",
                                "Chênh cao thủy chuẩn hình học / lượng giác (cả trong lò) → bình sai độ cao, sai số khép từng tuyến.",
                                "level"),
                            RibbonBuilder.Small("Bảng hạn sai", "ZALDELIA_TD_HANSAI",
                                "Bảng hạn sai các cấp hạng theo TCVN 10673:2015 — sửa được, xuất / nhập dùng chung cả phòng.",
                                "rules")),
                    },
                    new RibbonItem[] {
                        RibbonBuilder.Small("Nhập tệp bình sai", "ZALDELIA_TD_NHAPBS",
                            "Mở tệp bình sai dạng khối cũ (DIEM / GOC / CANH), hồ sơ .thgbs hoặc Excel theo mẫu.",
                            "import"),
                        RibbonBuilder.Small("Vẽ sơ đồ lưới", "ZALDELIA_TD_VELUOI",
                            "Vẽ (lại) sơ đồ lưới của một hồ sơ: cạnh đo, điểm gốc / điểm mới, elip sai số phóng đại.",
                            "refresh"),
                    }),
            };
        }

        // ---------------------------------------------------------------
        // KHỐI 2: TRẮC ĐỊA LÒ
        // ---------------------------------------------------------------
        static IReadOnlyList<RibbonPanel> UndergroundPanels() {
            // Builds four panels for tunnel work. The Trắc dọc panel holds one Large button
            // followed by three stacks of three, two and two Small buttons, and the other panels
            // hold one or two Large buttons plus a single stack. Large captions carry an embedded
            // line break that splits the caption into two lines; Small captions have none. Several
            // buttons here reuse icon keys such as section, scansection, refresh and vertex, so an
            // icon key says nothing about which command a button runs. The panels appear in the
            // returned list in the order written.
            return new List<RibbonPanel> {
                RibbonBuilder.Panel("Tiến độ lò",
                    RibbonBuilder.Large("Đo\ngương", "ZALDELIA_TD_GUONG",
                        "Bấm vị trí gương mới (tự nhận lò gần nhất) → ngày, cao độ, số vì → vẽ đoạn lò mới, nhãn gương, mét lò tháng.",
                        "face"),
                    RibbonBuilder.Large("Mét lò\ntháng", "ZALDELIA_TD_METLO",
                        "Bảng mét lò theo tháng / quý / năm / khoảng ngày (lũy kế, mét lò, số vì) — chèn bảng hoặc xuất Excel.",
                        "numbers"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Đường lò mới", "ZALDELIA_TD_LOMOI",
                            "Khai báo đường lò cần theo dõi: tên, vỉa, mức, bề rộng, bước chống, điểm đầu.",
                            "tunnel"),
                        RibbonBuilder.Small("Sửa lần đo", "ZALDELIA_TD_SUAGUONG",
                            "Bảng các lần đo của lò: sửa ngày, cao độ, số vì; xóa lần đo cuối; thông số lò.",
                            "vertex"),
                        RibbonBuilder.Small("Vẽ lại lò", "ZALDELIA_TD_VELO",
                            "Vẽ lại một / tất cả lò theo thông số và mẫu nhãn hiện tại.",
                            "refresh"))),
                RibbonBuilder.Panel("Hướng & liên hệ",
                    RibbonBuilder.Large("Cho\nhướng", "ZALDELIA_TD_CHOHUONG",
                        "Cho hướng đào lò theo trục thiết kế (TCVN 10673:2015 chương 7): góc β, điểm hướng, mốc độ dốc, phiếu + sơ đồ.",
                        "direction"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Đối hướng", "ZALDELIA_TD_DOIHUONG",
                            "Đào lò đối hướng (TCVN 10673:2015 điều 7.4): dự báo sai số gặp nhau, theo dõi 2 gương, sai số thực tế khi thông.",
                            "holethrough"),
                        RibbonBuilder.Small("Định hướng", "ZALDELIA_TD_DINHHUONG",
                            "Định hướng lưới hầm lò qua giếng đứng, con quay, lò bằng / giếng nghiêng (TCVN 10673:2015 chương 9) → sổ định hướng.",
                            "shaft"),
                        RibbonBuilder.Small("Chuyền cao", "ZALDELIA_TD_CHUYENCAO",
                            "Chuyền độ cao xuống hầm lò qua giếng đứng, giếng nghiêng, lò bằng (TCVN 10673:2015 chương 10) → độ cao mốc gốc dưới hầm.",
                            "heightdown"))),
                RibbonBuilder.Panel("Trắc dọc",
                    RibbonBuilder.Large("Trắc\ndọc", "ZALDELIA_TD_TRACDOC",
                        "Trắc dọc đường lò từ tệp TXT / sổ máy IDX: nền, nóc, độ dốc, độ rộng, thiết kế — vẽ trắc dọc + bảng như mẫu phòng.",
                        "section"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Sửa / cập nhật", "ZALDELIA_TD_SUATRACDOC",
                            "Bấm vào trắc dọc đã vẽ → mở lại hộp thoại: nạp thêm lần đo, sửa vai trò điểm, đổi hàng bảng → vẽ lại tại chỗ.",
                            "vertex"),
                        RibbonBuilder.Small("Bảng trạm → Excel", "ZALDELIA_TD_TRACDOCEXCEL",
                            "Xuất bảng trạm của trắc dọc ra Excel (cos nền, nóc, khoảng cách, độ dốc, rộng, thiết kế, ghi chú).",
                            "export"),
                        RibbonBuilder.Small("Đỉnh ray – mặt cống", "ZALDELIA_TD_DINHRAY",
                            "Trắc dọc đỉnh ray – mặt cống từ số liệu thủy chuẩn theo cọc: độ dốc ‰, nâng / hạ ray, tô đỏ đoạn vi phạm; Excel.",
                            "level")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Từ bảng cọc", "ZALDELIA_TD_TRACDOCBANG",
                            "Trắc dọc lò nhập bảng cọc (dán Excel): khoảng cách, độ dốc hoặc cao độ nền, phương vị → vẽ như trắc dọc đo.",
                            "section"),
                        RibbonBuilder.Small("Tim lò từ 2 thành", "ZALDELIA_TD_TIMLO",
                            "Chọn 2 đường thành lò → polyline tim lò (layer TD-TIM_LO) làm trục trắc dọc, kèm bề rộng lò nhỏ / lớn nhất.",
                            "traverse")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Trắc dọc lò chợ", "ZALDELIA_TD_LOCHO",
                            "Trắc dọc gương lò chợ theo số liệu đo (dán Excel, TXT / CSV): chiều dài, góc dốc, chiều cao khấu, so thiết kế; vẽ + Excel.",
                            "section"),
                        RibbonBuilder.Small("Cấu tạo vỉa lên lò chợ", "ZALDELIA_TD_LOCHOCTV",
                            "Chèn cột cấu tạo vỉa (bộ nhập ở Địa chất) tại một điểm đo của trắc dọc lò chợ, kèm thông số vỉa.",
                            "strata"))),
                RibbonBuilder.Panel("Trắc ngang, cọc, scan",
                    RibbonBuilder.Large("Trắc\nngang lò", "ZALDELIA_TD_TRACNGANGLO",
                        "Trắc ngang lò tại các cọc trắc dọc (hoặc bảng nhập): mặt cắt đo chồng tiết diện thiết kế, diện tích, lẹm / lấn; Excel.",
                        "scansection"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Cọc tim lò", "ZALDELIA_TD_COCLO",
                            "Polyline tim lò → cọc chi tiết, cọc 100 m, cọc đường cong, lý trình, toạ độ cọc — vẽ lên bình đồ, bảng, Excel.",
                            "stakeout"),
                        RibbonBuilder.Small("Mặt cắt lò từ scan", "ZALDELIA_TD_MATCATSCAN",
                            "Mặt cắt lò từ đám mây điểm theo trục lò: diện tích, rộng, cao, so thiết kế; 2 lần quét → hội tụ lò.",
                            "scansection"))),
            };
        }

        // ---------------------------------------------------------------
        // TAB ZALDELIA BAN DO: điểm đo, ký hiệu, khung
        // ---------------------------------------------------------------
        static IReadOnlyList<RibbonPanel> PointPanels() {
            // Builds two panels for survey points. Split takes a caption, a tooltip, an icon key
            // and a boolean before its items. The two Splits placed inside stacks pass false, and
            // the one whose caption has a line break passes true. In each Split, the first item is
            // the action its tooltip describes for a plain click, and the later items are the ones
            // listed after the arrow. Reordering the items or editing one without the other would
            // leave that tooltip describing the wrong command.
            return new List<RibbonPanel> {
                RibbonBuilder.Panel("Điểm đo",
                    RibbonBuilder.Large("Nhập điểm\nmáy đo", "ZALDELIA_LT_NHAPDIEM",
                        "Đọc file điểm TXT / CSV hoặc tệp máy (GSI, IDX, SDR, Nikon, Topcon) → điểm cos layer TD-DIEM_COS, dựng bề mặt luôn nếu muốn.",
                        "import"),
                    RibbonBuilder.Large("Cập nhật\ncos", "ZALDELIA_LT_CAPNHATCOS",
                        "Tính lại cao độ điểm cos (cả bản vẽ hoặc vùng chọn) theo 3DPOLY / LINE / 3DFACE / lưới mặt; điểm không có nguồn tô đỏ.",
                        "refresh"),
                    RibbonBuilder.Large("Chuyển\nđiểm cũ", "ZALDELIA_LT_CHUYENCOS",
                        "Đổi POINT + chữ cao độ và điểm đo proxy (giữ STT) sang điểm cos ZALDELIA CAD.",
                        "survey"),
                    RibbonBuilder.Large("Cao độ\ntheo chữ", "ZALDELIA_LT_COSCHU",
                        "POINT / điểm cos mất cao độ (Z = 0) nhận cao độ của chữ cao độ gần nhất — mỗi chữ một điểm; báo điểm thiếu chữ, chữ mơ hồ; không xóa gì.",
                        "text"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Tự cập nhật (bật / tắt)", "ZALDELIA_LT_TUCOS",
                            "Bật / tắt tự cập nhật cao độ khi copy / di chuyển điểm cos (lưu theo bản vẽ).",
                            "scan"),
                        RibbonBuilder.Small("Hiện STT / mã điểm", "ZALDELIA_LT_NHANCOS",
                            "Bật / tắt số thứ tự và mã điểm trên mọi điểm cos của bản vẽ (STT phía trên, mã ngay dưới điểm).",
                            "list"),
                        RibbonBuilder.Small("Cỡ chữ theo tỷ lệ", "ZALDELIA_LT_COCHUCOS",
                            "Đổi cỡ chữ cao độ mọi điểm cos theo tỷ lệ bản đồ (chữ 2 mm trên giấy: 1:1000 = 2, 1:2000 = 4) hoặc cỡ gõ tay.",
                            "text")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Thiết lập điểm cos", "ZALDELIA_LT_THIETLAPCOS",
                            "Sai số bám tuyến, tỷ lệ / cỡ chữ, số lẻ, hiện STT / mã, layer lấy cao độ.",
                            "list"),
                        RibbonBuilder.Small("Gợi ý cao độ (bật / tắt)", "ZALDELIA_GOIYZ",
                            "Trỏ / bắt điểm vào đỉnh đường 3D, POINT, điểm cos, điểm đo cũ → hiện \"Z = …\" cạnh con trỏ; điểm đo proxy của phần mềm cũ bắt điểm được với đúng cao độ (vẽ 3DPOLY qua điểm cos cũ). Mặc định bật.",
                            "zhint"),
                        RibbonBuilder.Split("Nguồn đo điểm",
                            "Bấm: sổ đo lưu trong bản vẽ (sửa trạm, lần ngắm). ▾: tính lại theo nguồn đo, gắn nguồn đo cho điểm cũ.",
                            "fieldbook", false,
                            RibbonBuilder.Small("Nguồn đo điểm", "ZALDELIA_TD_NGUONDO",
                                "Sổ đo lưu trong bản vẽ: xem / sửa trạm, lần ngắm của điểm cos → xem trước điểm dời → áp dụng.",
                                "fieldbook"),
                            RibbonBuilder.Small("Tính lại theo nguồn đo", "ZALDELIA_TD_TINHLAIDO",
                                "Tính lại toạ độ, cao độ điểm cos có nguồn đo theo danh mục mốc hiện tại (sau bình sai lại / sửa mốc trạm).",
                                "refresh"),
                            RibbonBuilder.Small("Gắn nguồn đo cho điểm cũ", "ZALDELIA_TD_GANNGUON",
                                "Gắn điểm cos nhập từ tệp toạ độ với sổ đo đã lưu khi trùng STT và gần vị trí tính (mặc định ≤ 5 cm).",
                                "survey")))),
                RibbonBuilder.Panel("Điểm & chữ",
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Đổi cao độ điểm", "ZALDELIA_TD_DOICAO",
                            "Cộng / trừ cao độ cả tập điểm: POINT, chữ cao độ, block cao độ.",
                            "survey"),
                        RibbonBuilder.Small("Dịch chữ đè", "ZALDELIA_TD_DICHCHU",
                            "Dịch chữ cao độ đè nhau ra chỗ trống quanh điểm.",
                            "vertex"),
                        RibbonBuilder.Small("Xuất điểm ra tệp", "ZALDELIA_TD_XUATDIEM",
                            "Xuất điểm cos, POINT, chữ cao độ trong vùng chọn ra tệp Tên,X,Y,Z,Mã (X = Bắc) cho phần mềm mỏ khác; chọn số chữ số thập phân.",
                            "export")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Xóa điểm trong vùng", "ZALDELIA_TD_XOADIEM",
                            "Xóa điểm / chữ cao độ nằm trong polyline kín (hỏi lại trước khi xóa).",
                            "clear"),
                        RibbonBuilder.Small("Xóa điểm ngoài vùng", "ZALDELIA_TD_XOANGOAI",
                            "Cắt gọn số liệu theo ranh giới khu đo: xóa điểm / chữ cao độ nằm NGOÀI polyline kín (hỏi lại trước khi xóa).",
                            "clear"),
                        RibbonBuilder.Small("Che điểm theo mã", "ZALDELIA_TD_LOCMA",
                            "Ẩn điểm cos có mã trong danh sách (cây, nhà…) hoặc chỉ giữ các mã đó — điểm ẩn sang layer …_LOC.",
                            "hide")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Lọc điểm quá gần", "ZALDELIA_TD_LOCDIEM",
                            "Giữ điểm cos cách nhau ≥ khoảng cho trước (ưu tiên mép / chân tầng, cao / thấp nhất); điểm lọc sang layer …_LOC.",
                            "hide"),
                        RibbonBuilder.Small("Lọc theo ô lưới", "ZALDELIA_TD_LOCLUOI",
                            "Chia ô vuông, mỗi ô giữ 1 điểm (ưu tiên đỉnh gãy, mép tầng, cao / thấp nhất); điểm còn lại sang layer …_LOC.",
                            "hide"),
                        RibbonBuilder.Split("Điểm đã lọc",
                            "Bấm: hiện / ẩn điểm đã lọc. ▾: trả điểm đã lọc về layer gốc.",
                            "unhide", false,
                            RibbonBuilder.Small("Hiện / ẩn điểm đã lọc", "ZALDELIA_TD_HIENLOC",
                                "Bật / tắt các layer …_LOC để xem lại điểm đã bị \"Lọc điểm quá gần\" che đi, rồi ẩn lại.",
                                "unhide"),
                            RibbonBuilder.Small("Trả điểm đã lọc", "ZALDELIA_TD_TRADIEM",
                                "Chọn vùng (Enter = cả bản vẽ): điểm đã lọc trở về layer gốc, hiện lại bình thường; layer …_LOC trống tự xóa.",
                                "refresh"))),
                    RibbonBuilder.Split("Nối\nđiểm",
                        "Bấm: nối điểm theo danh sách tên. ▾: điểm cos tại đỉnh polyline 3D; nối điểm cos thành polyline 3D bằng cách bấm / khoanh.",
                        "traverse", true,
                        RibbonBuilder.Small("Nối theo danh sách tên", "ZALDELIA_TD_NOIDIEM",
                            "Dán chuỗi tên điểm (1-5-7-12, dải 20:35) → polyline 3D / 2D qua điểm cos, mốc, POINT có tên.",
                            "traverse"),
                        RibbonBuilder.Small("Điểm cos tại đỉnh", "ZALDELIA_TD_DIEMDINH",
                            "Polyline 3D / có cao độ → điểm cos ZALDELIA tại mỗi đỉnh (bỏ đỉnh trùng, chỗ đã có), đánh STT theo tiền tố.",
                            "survey"),
                        RibbonBuilder.Small("Điểm cos → polyline 3D", "ZALDELIA_TD_POLYDIEM",
                            "Nối điểm cos thành polyline 3D bằng cách bấm lần lượt, hoặc khoanh vùng nối theo STT tăng dần.",
                            "traverse"))),
            };
        }

        /// <summary>
        /// Builds the smallest group: one panel of three Large buttons, with no stacks or splits.
        /// Every button takes the same four arguments as elsewhere: a caption with a line break,
        /// the command string, the tooltip and the icon key. All three command strings carry the TD
        /// prefix, like the other control and tunnel commands.
        /// </summary>
        static IReadOnlyList<RibbonPanel> StakePanels() {
            // A one-element list is still returned rather than the bare panel. Sections passes
            // StakePanels to RibbonSection in the same argument position as ControlPanels and
            // UndergroundPanels, so all three must have the same signature returning IReadOnlyList
            // of RibbonPanel.
            return new List<RibbonPanel> {
                RibbonBuilder.Panel("Bố trí, quan trắc, scan",
                    RibbonBuilder.Large("Cắm\nmốc", "ZALDELIA_TD_CAMMOC",
                        "Yếu tố cắm mốc từ trạm máy + điểm định hướng: phương vị, góc, cạnh, Δh; Excel, tệp cho máy.",
                        "stakeout"),
                    RibbonBuilder.Large("Quan\ntrắc", "ZALDELIA_TD_QUANTRAC",
                        "Quan trắc dịch chuyển bờ mỏ / bãi thải (TCVN 10673:2015 12.2): độ dịch, hướng, tốc độ qua các chu kỳ, cảnh báo.",
                        "monitor"),
                    RibbonBuilder.Large("Đám\nmây điểm", "ZALDELIA_TD_DAMMAY",
                        "Đọc LAS / XYZ, lọc, thưa hóa theo ô lưới → điểm trên bản vẽ + bề mặt.",
                        "cloud")),
            };
        }

        // Nhóm Ký hiệu, biên tập bản đồ gốc
        static IReadOnlyList<RibbonPanel> SymbolPanels() {
            // Builds two panels of map-editing commands. The first Split groups seven Small items
            // and the second groups six. Both have a caption with a line break and pass true. In
            // these calls the tooltip and icon key share one source line, which does not change
            // the argument order. The second panel mixes a Split, a Large button, and stacks of
            // three and two Small buttons. The Large button's command carries the LT prefix while
            // its neighbours carry TD, so the prefix does not mark which panel a command sits in.
            return new List<RibbonPanel> {
                RibbonBuilder.Panel("Ký hiệu",
                    RibbonBuilder.Split("Ký\nhiệu",
                        "Bấm: chèn ký hiệu điểm. ▾: ký hiệu đường, vùng, nhà, thư viện, đổi tỷ lệ, thống kê (theo TT 68/2015/TT-BTNMT).",
                        "symbol", true,
                        RibbonBuilder.Small("Ký hiệu điểm", "ZALDELIA_TD_KYHIEU",
                            "Chèn ký hiệu bản đồ mỏ (mốc, giếng, cửa lò, lỗ khoan, cột điện… + ký hiệu tự tạo) cỡ theo tỷ lệ.", "symbol"),
                        RibbonBuilder.Small("Ký hiệu đường", "ZALDELIA_TD_KYHIEUDUONG",
                            "Ký hiệu lặp dọc polyline: hàng rào, tường, dây điện, đường ray, mương, taluy…; đổi tỷ lệ tự vẽ lại.", "boundary"),
                        RibbonBuilder.Small("Ký hiệu vùng", "ZALDELIA_TD_KYHIEUVUNG",
                            "Rải ký hiệu vùng (ruộng, ao, vườn, rừng, bãi đá, dân cư…) so le trong biên, né lỗ, hoặc tô nét mẫu ZALDELIA.", "tin"),
                        RibbonBuilder.Small("Nhà theo loại", "ZALDELIA_TD_NHA",
                            "Nhà kiên cố / bán kiên cố / tạm từ polyline kín: chữ loại + số tầng, tô theo loại; thống kê diện tích.", "block"),
                        RibbonBuilder.Small("Ký hiệu mới (thư viện)", "ZALDELIA_TD_KYHIEUMOI",
                            "Lưu hình vẽ chọn thành ký hiệu điểm / đường của phòng; xuất / nhập gói dùng chung.", "save"),
                        RibbonBuilder.Small("Đổi tỷ lệ ký hiệu", "ZALDELIA_TD_KYHIEUTL",
                            "Đổi cỡ mọi ký hiệu đã chèn (điểm, đường, vùng, nhà) theo tỷ lệ bản đồ mới (giữ cỡ mm trên giấy).", "refresh"),
                        RibbonBuilder.Small("Thống kê địa vật", "ZALDELIA_TD_KYHIEUTK",
                            "Đếm ký hiệu, nhà, vùng (diện tích), đường (chiều dài) — cả bản vẽ hoặc trong polyline kín, chèn bảng.", "list")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Vẽ theo mã", "ZALDELIA_TD_VEMA",
                            "Điểm chi tiết có mã (sổ đo / tệp) → ký hiệu, nối đường theo bảng mã (TT1, CT2.K…).", "codes"),
                        RibbonBuilder.Small("Trích vùng", "ZALDELIA_TD_TRICHVUNG",
                            "Trích đối tượng trong polyline kín ra bản vẽ mới, giữ nguyên toạ độ, layer, kiểu chữ, block.", "export"),
                        RibbonBuilder.Small("Nhập MapInfo", "ZALDELIA_TD_NHAPMIF",
                            "Nhập bản đồ MapInfo MIF / MID (điểm, đường, vùng, chữ + thuộc tính), layer theo lớp / cột.", "import"))),
                RibbonBuilder.Panel("Sửa bản đồ số",
                    RibbonBuilder.Split("Đồng\nmức",
                        "Bấm: gán cao độ đồng mức hàng loạt. ▾: theo chữ số, nối đoạn đứt, làm trơn, mặt cắt từ đường.",
                        "contour", true,
                        RibbonBuilder.Small("Gán cao độ đồng mức", "ZALDELIA_TD_GANDM",
                            "Kéo đường cắt ngang qua các đồng mức → gán cao độ lần lượt (cao độ đầu + bước).", "contour"),
                        RibbonBuilder.Small("Gán cao độ theo chữ số", "ZALDELIA_TD_GANDMCHU",
                            "Gán cao độ đồng mức theo chữ số ghi trên đường; đường thiếu / mâu thuẫn được chọn sẵn.", "contour"),
                        RibbonBuilder.Small("Đổi cos đường", "ZALDELIA_TD_COSDUONG",
                            "Đổi cao độ một / nhiều đường (đồng mức, đường cùng cos): gõ cos mới, hoặc Congthem ±Δ (cả đường dốc). Cos mới bỏ qua đường dốc để không làm phẳng nhầm.", "contour"),
                        RibbonBuilder.Small("Nối đồng mức", "ZALDELIA_TD_NOIDM",
                            "Nối 2 đoạn đồng mức theo cặp đầu gần nhau nhất.", "contour"),
                        RibbonBuilder.Small("Sửa / làm trơn đồng mức", "ZALDELIA_TD_SUADM",
                            "Làm trơn + lược đỉnh một đoạn đồng mức (bấm 2 điểm, Enter = cả đường), giữ cao độ, layer, màu.", "contour"),
                        RibbonBuilder.Small("Mặt cắt từ đường", "ZALDELIA_TD_MCDUONG",
                            "Mặt cắt địa hình lấy thẳng từ đồng mức / polyline 3D / line, không cần dựng bề mặt.", "contour")),
                    RibbonBuilder.Large("Taluy", "ZALDELIA_LT_TALUY",
                        "Ký hiệu taluy giữa đường mép và chân (mép tầng, taluy đường, bờ mương); Đoạn / Hàng loạt / Thiết lập như bên Thiết kế mỏ.",
                        "bench"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Nối polyline 3D", "ZALDELIA_TD_NOI3D",
                            "Nối polyline 3D / line chạm đầu nhau thành đường dài (mép tầng, đường gãy).", "traverse"),
                        RibbonBuilder.Small("Dời song song 3D", "ZALDELIA_TD_OFFSET3D",
                            "Dời song song (offset) polyline 3D theo mặt bằng, giữ cao độ từng đỉnh (+ chênh cao).", "toplan"),
                        RibbonBuilder.Small("Đỉnh & cos", "ZALDELIA_TD_DINHCOS",
                            "Bấm liên tục lên đường để thêm đỉnh (cos tự nội suy, không phải Enter); bấm sát đỉnh có sẵn để sửa cos; Chiadeu chia đều theo bước. Trong lệnh tạm tắt bắt điểm. Polyline 2D gõ cos khác thì tự đổi sang 3DPOLY.",
                            "addvertex")),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Đường theo độ dốc", "ZALDELIA_TD_DUONGDOC",
                            "Vẽ polyline 3D theo độ dốc (‰, %, độ) từ một điểm có cao độ, hoặc nội suy cao độ đường có sẵn theo 2 đầu.", "traverse"),
                        RibbonBuilder.Small("Làm sạch bản đồ", "ZALDELIA_TD_LAMSACH",
                            "Tìm và xóa đối tượng trùng, độ dài 0, đỉnh trùng liên tiếp của bản đồ số hóa.", "check"))),
            };
        }

        /// <summary>
        /// Builds one panel of three Large buttons and a stack of three Small buttons, all for map
        /// sheets, frames and coordinate grids. Four of the six buttons share the mapsheet icon
        /// key, one uses frame and one uses vertex. As everywhere in this class, each button is
        /// identified only by its command string.
        /// </summary>
        static IReadOnlyList<RibbonPanel> FramePanels() {
            // By its tooltip, the Sửa lưới button works on a grid or frame that was already drawn.
            // It therefore acts on objects produced by the grid and frame commands in the same
            // panel, and sits in the same stack as the grid command.
            return new List<RibbonPanel> {
                // Mảnh / khung: chia mảnh theo lưới, khung trong/ngoài, lưới km, ghi chú toạ độ, ghép mảnh.
                RibbonBuilder.Panel("Khung & lưới",
                    RibbonBuilder.Large("Mảnh\nbản đồ", "ZALDELIA_TD_MANHBANDO",
                        "Chia mảnh theo lưới toạ độ (1:500 … 1:5000), vẽ khung trong / ngoài, lưới km, ghi chú toạ độ, sơ đồ ghép mảnh.", "mapsheet"),
                    RibbonBuilder.Large("Khung\nxiên", "ZALDELIA_TD_KHUNGXIEN",
                        "Khung bản đồ xoay theo lô / tuyến phủ vùng chọn theo tỷ lệ + khổ giấy; đánh số tờ, tạo Layout từng tờ để in.", "mapsheet"),
                    RibbonBuilder.Large("Lưới &\nkhung", "ZALDELIA_TD_LUOIKHUNG",
                        "Lưới & khung theo vùng chọn (xem trước, mẫu thông số) → Layout chỉ in vùng đó; dời khung thì toạ độ tự cập nhật.", "frame"),
                    RibbonBuilder.Stack(
                        RibbonBuilder.Small("Khung theo tim", "ZALDELIA_TD_KHUNGTIM",
                            "Khung xiên nối tiếp dọc polyline tim (tuyến đường, lò, băng tải), mỗi tờ xoay theo tim, tạo Layout từng tờ.", "mapsheet"),
                        RibbonBuilder.Small("Lưới toạ độ", "ZALDELIA_TD_LUOIKM",
                            "Lưới toạ độ (dấu + / đường liền), bước, ghi toạ độ, theo vùng / khung / polyline; danh sách lưới để sửa, xóa.", "mapsheet"),
                        RibbonBuilder.Small("Sửa lưới", "ZALDELIA_TD_SUALUOI",
                            "Bấm vào lưới toạ độ / khung đã vẽ → mở lại cửa sổ chọn sẵn lưới đó để sửa và vẽ lại đúng chỗ.", "vertex"))),
            };
        }
    }
}
