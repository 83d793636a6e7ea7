/*
 * Supplies the built-in help for the geology exploration tools as plain data: guide topics,
 * reference clauses and one reference topic, all for trenches, pits, outcrops, adits and survey
 * lines. Each public method is expression-bodied, so every call builds a fresh collection and the
 * class holds no state. The text is Vietnamese and is shown to users as written. The three lists
 * link only through matching strings: the shared domain label, clause keys such as "dc.thamdo",
 * and command names, which must stay identical to the ones registered elsewhere.
 */
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.UI;
using static DraneVik.Plugin.UI.G;

namespace DraneVik.Plugin.Features.Geology.Exploration;

/// <summary>Tài liệu hướng dẫn - Địa chất: Công trình thăm dò (hào, giếng, điểm lộ vỉa).</summary>
public static class ExplorationGuide
{
    /// <summary>
    /// Domain label shared by every guide topic and by the reference topic, so all of them group
    /// under the same geology heading; renaming it in one place only would split them into separate
    /// groups.
    /// </summary>
    private const string D = "Địa chất";

    /// <summary>
    /// Builds three guide topics, each from a domain, a title, a one-line summary and an ordered
    /// body. The body uses the P, Step, Tip and Warn helpers brought in by the static using of G,
    /// and the steps appear in the order listed. When a Step has a second and third argument, it
    /// pairs a command name with its display caption; those names must match the real commands for
    /// the link to work. The volume topic states the trench formula F = (b + m·h)·h, V = F·L. For
    /// example, bottom width b = 1, slope m = 0.5 and depth h = 2 give F = (1 + 1)·2 = 4 m², and a
    /// trench axis L = 10 m then gives V = 40 m³.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() =>
    [
        new(D, "Hào, giếng thăm dò, điểm lộ vỉa",
            "Nhập số liệu (Excel mẫu ZALDELIA / bảng / txt), kiểm lỗi, vẽ lên bình đồ, chiếu lên mặt cắt địa chất như lỗ khoan.",
            [
                P("Công trình thăm dò lưu chung TỆP DỰ ÁN địa chất (.thgdc cạnh bản vẽ) với lỗ khoan. Toạ độ X = Bắc, Y = Đông, Z = cao độ; thế nằm = phương vị hướng dốc + góc dốc."),
                Step("Tab ZALDELIA Địa chất → mục \"Lỗ khoan\" → panel \"Thăm dò khác\" → bấm \"Hào, giếng thăm dò\".", "ZALDELIA_DC_THAMDO", "Công trình thăm dò"),
                Step("Lần đầu bấm \"Excel mẫu trống…\" lấy tệp mẫu (sheet Hào, Trục hào, Lớp hào, Giếng, Lớp giếng, Thế nằm, Điểm lộ vỉa + Hướng dẫn), điền số liệu rồi \"Nhập Excel…\". Hoặc gõ / dán thẳng (Ctrl+V nhiều dòng từ Excel) vào các bảng. Giếng ghi như lỗ khoan thì \"Nhập txt (như lỗ khoan)…\"."),
                Step("Hào: điểm đầu / cuối (X, Y, Z mặt đất), chiều sâu hào; hào gấp khúc hoặc đã vẽ trên bình đồ thì chọn hào rồi \"Lấy trục từ polyline…\" và bấm polyline (vẽ từ đầu hào). Bảng ĐOẠN: từ – đến m dọc trục (ở đáy hào), mã nham thạch, tên vỉa (chỉ ghi ở đoạn thuộc vỉa, kể cả lớp kẹp)."),
                Step("Giếng: X, Y, Z miệng; bảng LỚP từ – đến m chiều sâu. Vỉa gặp, chiều dày chung / tính trữ lượng tính như lỗ khoan (cột SÂU / VỈA)."),
                Step("Đọc mục KIỂM TRA SỐ LIỆU: trùng tên (cả với lỗ khoan), thiếu toạ độ, đoạn chồng / hở, vượt chiều dài hào, mã không có trong bảng mã, góc dốc ngoài 0–90°, phương vị ngoài 0–360°. Sửa trong bảng → \"Kiểm tra\" → \"Lưu\"."),
                Step("\"Vẽ lên bình đồ…\" (hoặc nút \"Vẽ thăm dò lên bình đồ\"): hào (biên, đoạn gặp vỉa tô đặc, tên), giếng (ô vuông, tên, cao độ miệng / trụ vỉa hoặc đáy), điểm lộ vỉa (chấm, tên, vỉa), ký hiệu thế nằm. Cỡ chữ, vỉa ghi chiều dày dùng kiểu vẽ lỗ khoan. Vẽ lại thay đúng hình cũ.", "ZALDELIA_DC_VETD", "Vẽ lên bình đồ"),
                Step("Mặt cắt: ZALDELIA_DC_MATCAT để tick \"Chiếu hào, giếng thăm dò, điểm lộ vỉa\" (mặc định bật) — công trình cách tuyến ≤ khoảng cách lấy lỗ khoan được chiếu lên: giếng như thiết đồ lỗ khoan (đầu ô vuông), hào là dải tô theo đoạn (cắt ngang tuyến: một ô tô theo lớp ở chỗ cắt), điểm lộ vỉa và vách / trụ vỉa ở đáy hào có POINT để bắt điểm khi tự vẽ SPLINE vỉa; thế nằm vẽ vạch GÓC DỐC BIỂU KIẾN ghi \"α° (β°)\".", "ZALDELIA_DC_MATCAT", "Mặt cắt địa chất"),
                Step("\"Xuất Excel…\": các sheet số liệu + Vỉa gặp + Căn cứ (quy ước toạ độ, thế nằm, công thức góc dốc biểu kiến)."),
                Tip("Góc dốc biểu kiến β trên mặt cắt: tan β = tan α · |cos(A_dốc − A_tuyến)| — tuyến vuông góc đường phương thì β = α; tuyến song song đường phương thì vỉa nằm ngang trên mặt cắt."),
                P("Hào trên mặt cắt vẽ theo bảng chỉ dẫn của phòng (Ký hiệu.dwg): rãnh khoét vào mặt đất, nhãn \"H.VI-35°∠21°\" = tên hào – phương vị hướng dốc ∠ góc dốc. Bảng chỉ dẫn chưa có ký hiệu bình đồ: hào vẽ biên + đoạn gặp vỉa tô đặc + nhãn như mặt cắt, giếng ô vuông, điểm lộ chấm đặc, thế nằm đường phương + gạch hướng dốc."),
            ]),

        new(D, "Cửa lò, tuyến thăm dò; chiếu thăm dò lên mặt cắt có sẵn",
            "Cửa lò, tuyến thăm dò trong dự án .thgdc; chiếu hào / giếng / điểm lộ + đứt gãy lên mặt cắt phòng vẽ sẵn.",
            [
                Step("Hộp thoại Công trình thăm dò → thẻ \"Cửa lò\" (tên, X, Y, cao độ nền, phương vị lò, vỉa) và \"Tuyến thăm dò\" (đầu / cuối; tuyến gấp khúc nhập ở sheet Excel \"Tuyến thăm dò\"). \"Vẽ lên bình đồ\": cửa lò là vòm + đường hướng lò (layer DC-CUA_LO), tuyến là đường nét đứt + tên hai đầu (DC-TUYEN_THAM_DO).", "ZALDELIA_DC_THAMDO", "Công trình thăm dò"),
                Step("Mặt cắt phòng vẽ sẵn (đã nhận bằng ZALDELIA_DC_NHANMC): tab ZALDELIA Địa chất → mục \"Mặt cắt địa chất\" → nút xổ \"Đứt gãy, ra bình đồ\" → \"Chiếu thăm dò lên MC\" → bấm vào mặt cắt → dùng tuyến đã khớp khi nhận (hoặc chọn đường tuyến trên bình đồ) → chọn đầu TRÁI của mặt cắt ứng với đầu A hay B của tuyến (chữ A, B đỏ tạm hiện ở hai đầu tuyến) → bấm trên mặt cắt điểm ứng với đầu đó → khoảng cách lấy công trình.", "ZALDELIA_DC_CHIEUTD", "Chiếu thăm dò lên MC"),
                P("ZALDELIA vẽ giếng (cột tô theo bảng mã, ô vuông miệng), hào (rãnh + dải đá đáy), điểm lộ vỉa, vạch góc dốc biểu kiến và đường đứt gãy của dự án như mặt cắt ZALDELIA; vẽ lại thì thay đúng phần cũ. Gióng tuyến lưu trong khung — \"Ranh giới ra bình đồ\" dùng lại."),
            ]),

        new(D, "Khối lượng công trình thăm dò",
            "Mét khoan theo lỗ / theo trạng thái, m³ hào (hình thang), m³ giếng — bảng + Excel có công thức.",
            [
                Step("Mục \"Lỗ khoan\" → panel \"Thăm dò khác\" → \"Khối lượng thăm dò\".", "ZALDELIA_DC_KLTHAMDO", "Khối lượng thăm dò"),
                P("Mét khoan = chiều sâu đáy theo thân lỗ; cộng riêng đã khoan / đang thi công / phương án (tick \"Tính cả lỗ phương án\"). Hào: F = (b + m·h)·h, V = F·L (L chiều dài trục hào). Giếng: V = a·b·h. Kích thước riêng từng hào / giếng nhập ở hộp thoại Công trình thăm dò (cột RỘNG ĐÁY, MÁI m, a, b); trống thì dùng mặc định của bảng tính."),
                Step("Chèn bảng (bấm điểm) và / hoặc xuất Excel (sheet Mét khoan · Hào · Giếng có công thức SUM / SUMIF, sheet Căn cứ)."),
                Warn("Kích thước mặc định là đề xuất ZALDELIA — sửa theo thiết kế / hộ chiếu thi công được duyệt."),
            ]),
    ];

    /// <summary>
    /// Builds two practice clauses whose first argument is the key that reference topics cite;
    /// "dc.thamdo" and "dc.apparentdip" must keep these exact spellings. The first clause carries a
    /// sheet-to-columns table, where the first row is the header. The second clause holds the
    /// apparent-dip formula tan β = tan α·|cos(A_dip − A_line)|. For example, α = 30° with a 60°
    /// difference between dip azimuth and line azimuth gives tan β = 0.577·0.5 ≈ 0.289, so β ≈
    /// 16.1°. At a 0° difference, β equals α; at 90°, β is 0, meaning the seam lies flat on the
    /// section. The closing note says that with vertical exaggeration k the tick follows (cos β,
    /// −k·sin β), while the label keeps the unexaggerated angles.
    /// </summary>
    public static IEnumerable<RefClause> Clauses() =>
    [
        R.Practice("dc.thamdo", "Excel mẫu ZALDELIA công trình thăm dò (kế hoạch 28, anh chốt 22/10/2026)",
            "Số liệu hào, giếng, điểm lộ vỉa",
            "Toạ độ X = Bắc, Y = Đông, Z = cao độ (cùng hệ với bình đồ). Hào: trục 2 điểm hoặc nhiều đỉnh, chiều sâu hào, đoạn từ – đến m dọc trục ở đáy hào. Giếng: lớp từ – đến m chiều sâu. Thế nằm: phương vị hướng dốc (0–360°, từ Bắc theo chiều kim đồng hồ) + góc dốc (0–90°).",
            null,
            table: [
                ["Sheet", "Cột"],
                ["Hào", "Tên · X, Y, Z đầu · X, Y, Z cuối · chiều sâu hào · ghi chú"],
                ["Trục hào", "Tên hào · thứ tự · X · Y · Z (hào gấp khúc)"],
                ["Lớp hào", "Tên hào · từ (m) · đến (m) · mã · vỉa"],
                ["Giếng", "Tên · X · Y · Z miệng · ghi chú"],
                ["Lớp giếng", "Tên giếng · từ · đến · mã · vỉa"],
                ["Thế nằm", "Công trình · vị trí (m) · phương vị hướng dốc · góc dốc · vỉa"],
                ["Điểm lộ vỉa", "Tên · X · Y · Z · vỉa · phương vị hướng dốc · góc dốc · chiều dày · mô tả"],
            ],
            "Thể hiện theo bảng chỉ dẫn của phòng (Ký hiệu.dwg: hào thăm dò, số hiệu và các yếu tố thế nằm \"H.VI-35°∠21°\" = phương vị hướng dốc ∠ góc dốc, anh xác nhận 22/10/2026)."),

        R.Practice("dc.apparentdip", "Hình học thế nằm — góc dốc biểu kiến trên mặt cắt",
            "Vạch góc dốc trên mặt cắt địa chất",
            "Mặt phẳng vỉa có góc dốc thật α, hướng dốc A_dốc; mặt cắt theo tuyến phương vị A_tuyến cắt vỉa theo đường có góc dốc biểu kiến β. Vạch đổ về phía hình chiếu hướng dốc lên tuyến.",
            formulas: [R.F("tan β = tan α · |cos(A_dốc − A_tuyến)|",
                vars: [("α", "góc dốc thật (°)"), ("A_dốc", "phương vị hướng dốc (°)"), ("A_tuyến", "phương vị tuyến tại chỗ chiếu (°)"), ("β", "góc dốc biểu kiến trên mặt cắt (°)")])],
            null,
            "Mặt cắt phóng đứng k: vạch vẽ theo hướng (cos β, −k · sin β); số ghi vẫn là góc thật / biểu kiến chưa phóng."),
    ];

    /// <summary>
    /// Builds the single reference topic that ties the clauses above and the command names into one
    /// entry. Its Clauses array cites clause keys by string and its Commands array cites command
    /// names by string. Nothing here checks that those strings resolve, so each one must match an
    /// existing key or command exactly.
    /// </summary>
    public static IEnumerable<RefTopic> RefTopics() =>
    [
        new RefTopic
        {
            // The key reuses "dc.thamdo", the same string as the first practice clause, and Domain
            // reuses D. This keeps the topic and the clause under the same key and the same
            // domain.
            Key = "dc.thamdo", Domain = D, Title = "Hào, giếng thăm dò, điểm lộ vỉa",
            Summary = "Số liệu theo Excel mẫu ZALDELIA, vẽ lên bình đồ, chiếu lên mặt cắt địa chất (giếng như lỗ khoan, hào theo đoạn, góc dốc biểu kiến).",
            Steps =
            [
                "Kiểm số liệu: trùng tên, thiếu toạ độ, đoạn chồng / hở, vượt chiều dài trục hào, mã không có trong bảng mã, thế nằm ngoài khoảng.",
                "Vỉa gặp ở hào / giếng: lớp liền nhau cùng tên vỉa (tên chuẩn của dự án), chiều dày tính trữ lượng = tổng lớp mã than (như lỗ khoan).",
                "Chiếu lên tuyến: công trình cách tuyến ≤ D chiếu vuông góc (như lỗ khoan); thế nằm vẽ góc dốc biểu kiến.",
            ],
            Clauses = ["dc.thamdo", "dc.apparentdip", "dc.section", "dc.seamhit"],
            Commands = ["ZALDELIA_DC_THAMDO", "ZALDELIA_DC_VETD", "ZALDELIA_DC_MATCAT"],
        },
    ];
}
