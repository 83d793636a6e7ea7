/*
 * Supplies fixed help content for the open-pit surface and mine-road tools as plain data. One
 * static method builds six GuideTopic objects. Each topic pairs the shared category constant with
 * a Vietnamese title, a one-line summary and an ordered array of GuideBlock entries made through
 * calls on G. Nothing is computed, cached or kept between calls: every title, command name, button
 * label, default value and formula is a string literal. Array order is the order in which topics
 * and blocks are handed to the caller, so moving an entry changes its position in the sequence a
 * user follows.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Hướng dẫn công cụ bề mặt lộ thiên: tô theo cấp độ dốc, đường bao tự động, loại / khôi phục tam giác,
    /// đồng mức theo dải tuyến và đường mỏ.
    /// </summary>
    public static class SurfaceStyleGuide
    {
        /// <summary>
        /// Category string passed as the first argument of every GuideTopic below, so all six
        /// topics share one category and editing this value relabels them together. A new topic
        /// that should sit with these must reuse D rather than repeat the literal; otherwise a
        /// small spelling difference would give it a separate category.
        /// </summary>
        private const string D = "Lộ thiên";

        /// <summary>
        /// The method is expression-bodied, so each call allocates a fresh array of six new
        /// GuideTopic objects; callers never share an instance and may change what they receive
        /// without affecting later calls. The result is an array exposed as IEnumerable, so
        /// enumerating it is not deferred and can be repeated. Step calls with null as their second
        /// argument all carry the label "Làm ngay", while those naming a command such as
        /// ZALDELIA_LT_TAO carry that command's button text; new steps should keep this pairing.
        /// Command names are plain strings, and nothing here checks them against command
        /// definitions.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Plugin.UI.GuideTopic> Topics() => new[]
        {
            new GuideTopic(D, "Tô bề mặt theo cấp độ dốc", "Gộp tam giác cùng cấp dốc thành vùng tô (hatch), chú giải diện tích từng cấp; vẽ lại thay bộ cũ.", new GuideBlock[] {
                G.P("Mỗi tam giác của bề mặt là một mặt phẳng — độ dốc của tam giác = độ lớn gradient (như mũi tên hướng dốc). Tam giác cùng cấp nằm liền nhau được gộp thành MỘT vùng tô, có lỗ khi bên trong có cấp khác — bản vẽ nhẹ, in đẹp. Dùng để khoanh sườn dốc, mặt bằng, chỗ cần gia cố / thoát nước."),
                G.Step("Tạo bề mặt trước (tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Bề mặt → \"Tạo bề mặt\") và chọn nó trong bảng ZALDELIA.", "ZALDELIA_LT_TAO", "Tạo bề mặt"),
                G.Step("Mục Bề mặt & đồng mức → panel Hiển thị → nút xổ \"Bản đồ để in\" → \"Tô theo cấp dốc\" (hoặc ở lệnh Tô dải cao độ gõ D = Docdoc).", "ZALDELIA_LT_TODOC", "Tô theo cấp dốc"),
                G.Step("Chọn bề mặt; đơn vị ranh giới: độ dốc % hoặc góc dốc (độ); ranh giới cấp cách nhau dấu ; (mặc định 5; 15; 30 → 4 cấp 0–5, 5–15, 15–30, > 30 %); màu ACI từng cấp (số màu = số ranh giới + 1); tô đặc hoặc gạch chéo; tick Chú giải.", null, "Làm ngay"),
                G.Step("Bấm Tô: vùng tô nằm trên layer ZALDELIA-LT-<bề mặt>-CAP_DOC, đã đưa xuống dưới cùng (không che nét bản đồ); chú giải bên phải bề mặt ghi diện tích bằng và % từng cấp.", null, "Làm ngay"),
                G.Tip("Chạy lại cho cùng bề mặt thì bộ tô cũ được thay; nút \"Xóa tô của bề mặt\" xóa hẳn. Sửa số liệu → Cập nhật bề mặt → chạy lại lệnh để tô theo bề mặt mới."),
                G.Warn("Ranh giới cấp mặc định là ĐỀ XUẤT ZALDELIA để chạy thử — nhập theo quy định / mục đích bản đồ của phòng. Bề mặt rất vụn (> 30 000 vùng) thì giảm số cấp.") }),
            new GuideTopic(D, "Đường bao bề mặt tự động", "Sinh polyline biên lõm từ TIN (cạnh mép tối đa hoặc alpha-shape) → tùy chọn đặt làm ranh giới bề mặt.", new GuideBlock[] {
                G.P("Bề mặt dựng từ điểm đo thường có tam giác dài bất thường ở mép (nối qua vùng không đo). Đường bao tự động lấy biên lõm của tập điểm: dựng lưới tam giác của mọi điểm rồi bóc dần tam giác mép quá dài, nối cạnh biên còn lại thành polyline kín."),
                G.Step("Tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Bề mặt → nút xổ \"Ranh giới\" → \"Đường bao tự động\". Chọn bề mặt.", "ZALDELIA_LT_DUONGBAO", "Đường bao"),
                G.Step("Chọn cách: C (Canh) — bóc tam giác mép có cạnh mép dài hơn L (gợi ý = cạnh tối đa bề mặt đang dùng); A (Alpha) — bóc tam giác mép có đường tròn ngoại tiếp bán kính lớn hơn α (gợi ý ≈ 4 × cạnh trung bình). Giá trị nhỏ → biên ôm sát, lõm sâu; lớn → gần bao lồi.", null, "Làm ngay"),
                G.Step("Polyline đường bao vẽ trên layer ZALDELIA-LT-<bề mặt>-DUONG_BAO (cụm điểm tách rời vẽ thêm vòng màu xám). Trả lời \"Có\" (Enter) để đặt vòng lớn nhất làm RANH GIỚI bề mặt — bề mặt dựng lại ngay.", null, "Làm ngay"),
                G.Tip("Chạy lại với giá trị khác thì bộ đường bao cũ được thay; đường đang làm ranh giới chỉ bị thay khi đặt ranh giới mới. Bỏ ranh giới: lệnh Ranh giới → Enter.") }),
            new GuideTopic(D, "Bấm loại / khôi phục tam giác", "Loại từng tam giác nối sai bằng cách bấm điểm trong tam giác; khôi phục một hoặc tất cả; lưu trong bề mặt.", new GuideBlock[] {
                G.Step("Bật \"Mặt 3D\" (hoặc lưới tam giác) để thấy tam giác. Tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Bề mặt → nút xổ \"Sửa TIN\" → \"Loại / khôi phục tam giác\", chọn bề mặt.", "ZALDELIA_LT_LOAITG", "Loại tam giác"),
                G.Step("Bấm điểm bên trong từng tam giác cần loại (qua hố, ngoài vùng đo, nối ngang mép tầng): viền đỏ tạm hiện ngay. H = hoàn tác tam giác vừa loại. Enter = xong → bề mặt dựng lại MỘT lần.", null, "Làm ngay"),
                G.Step("Khôi phục: gõ K trong lúc bấm (hoặc lệnh \"Lỗ / vùng bỏ qua\" → Khoiphuc): tam giác đã loại hiện viền tím — bấm trong tam giác để khôi phục; T = khôi phục tất cả (cũng có ở \"Lỗ / vùng bỏ qua\" → Tatca).", "ZALDELIA_LT_LOTIN", "Lỗ / vùng bỏ qua"),
                G.P("Tam giác loại lưu theo toạ độ 3 đỉnh trong định nghĩa bề mặt: Cập nhật / dựng lại bề mặt vẫn loại đúng tam giác đó. Số liệu đổi làm tam giác không còn khớp thì ZALDELIA bỏ qua và báo khi dựng."),
                G.Tip("Vùng lớn nên dùng polyline kín làm lỗ (Lỗ / vùng bỏ qua → Lo); bấm loại tam giác dùng cho chỗ lẻ.") }),
            new GuideTopic(D, "Đồng mức theo dải tuyến", "Chỉ vẽ đồng mức trong dải ±B quanh một polyline tuyến (đường, mương, tuyến mặt cắt).", new GuideBlock[] {
                G.Step("Vẽ polyline tuyến trên bình đồ. Tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Hiển thị → nút xổ \"Đồng mức\" → \"Đồng mức theo tuyến\". Chọn bề mặt, chọn polyline tuyến, gõ bề rộng B mỗi bên.", "ZALDELIA_LT_DMTUYEN", "Đồng mức theo tuyến"),
                G.P("ZALDELIA cắt đúng mép dải (khoảng cách tới tuyến = B), không lấy mẫu. Thiết lập lưu trong bề mặt: Đồng mức, Cập nhật bề mặt, Đồng mức để in đều giữ dải này; thông báo luôn ghi \"chỉ trong dải ±B m\"."),
                G.Step("Bỏ dải (vẽ lại cả bề mặt): chạy lại lệnh, ở bước chọn tuyến bấm Enter.", "ZALDELIA_LT_DMTUYEN", "Đồng mức theo tuyến"),
                G.Tip("Xóa polyline tuyến thì đồng mức tự vẽ cả bề mặt (thông báo nhắc đặt lại).") }),
            new GuideTopic(D, "Đường mỏ — kết cấu áo đường, bóc hữu cơ", "Các lớp áo đường vẽ trên trắc ngang + khối lượng từng lớp; bóc hữu cơ trừ trước khi đào đắp, khối lượng bóc riêng.", new GuideBlock[] {
                G.P("Số liệu lớp áo đường và chiều dày bóc lấy THEO HỒ SƠ THIẾT KẾ ĐƯỢC DUYỆT (TCVN 4054:2005 / 22TCN 211-06 nếu áp dụng) — ZALDELIA không đặt sẵn trị số."),
                G.Step("Mở \"Áo đường, bóc hữu cơ\" (tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Đường & vận chuyển → panel Bảng & khối lượng), chọn tuyến — hoặc trong hộp thoại Tuyến đường, thẻ Mặt cắt ngang → \"Kết cấu áo đường, bóc hữu cơ…\".", "ZALDELIA_DM_AODUONG", "Áo đường"),
                G.Step("Thêm lớp từ trên xuống: tên, chiều dày (m), bề rộng (0 = theo mép phần xe chạy, có mở rộng trong cong), mở rộng mỗi bên (m, âm = hẹp lại), vật liệu. Lên / Xuống để đổi thứ tự.", null, "Làm ngay"),
                G.Step("Tick \"Đào / đắp nền tính tới ĐÁY kết cấu\" (mặc định): đào nền thêm phần khuôn đường, đắp nền bớt phần kết cấu; bỏ tick nếu chỉ cần thống kê khối lượng lớp.", null, "Làm ngay"),
                G.Step("Bóc hữu cơ / phong hoá: chiều dày bóc, bóc rộng thêm ngoài điểm chạm taluy mỗi bên. Đào / đắp nền tính từ mặt đất sau bóc; khối lượng bóc ghi riêng.", null, "Làm ngay"),
                G.Step("Ghi → ZALDELIA tính lại, vẽ lại trắc ngang (lớp áo đường layer MC-DM_AODUONG, mặt đất sau bóc nét đứt MC-DM_BOC, dòng F bóc / F từng lớp) và bảng đào đắp (thêm cột F / V bóc, V từng lớp). Excel sheet Khối lượng có cột tương ứng + dòng căn cứ.", "ZALDELIA_DM_DAODAP", "Đào đắp"),
                G.P("F lớp = h · (B trái + B phải); F bóc = h_b · B chiếm đất; F đào = ∫ max(0, z_đất − h_b − z_khuôn) do; F đắp = ∫ max(0, z_khuôn − z_đất + h_b) do; V giữa 2 cọc cùng công thức với đào / đắp."),
                G.Warn("Điểm chạm taluy lấy theo mặt đất trước khi bóc (sai khác nhỏ khi bóc mỏng). Đắp chưa nhân hệ số đầm nén / tơi xốp.") }),
            new GuideTopic(D, "Đường mỏ — đường cong chuyển tiếp clôtôit", "Tùy chọn tại từng đỉnh: chiều dài chuyển tiếp L, cọc NĐ / TĐ / TC / NC, bảng yếu tố cong có thông số chuyển tiếp.", new GuideBlock[] {
                G.P("Mặc định đường cong tròn như trước (L = 0). TCVN 4054:2005 điều 5.2.1, 5.6.1: bắt buộc chuyển tiếp khi V ≥ 60 km/h; đường mỏ tốc độ thấp — tùy chọn. Có chuyển tiếp thì siêu cao, mở rộng thực hiện trên đoạn chuyển tiếp."),
                G.Step("Bấm \"Đường cong tại đỉnh\", bấm gần đỉnh, gõ R; ở bước L gõ chiều dài chuyển tiếp (m), G = lấy L gợi ý, Enter = giữ (0 = cong tròn).", "ZALDELIA_DM_CONG", "Đường cong tại đỉnh"),
                G.Step("Hoặc hộp thoại Tuyến đường → thẻ Đường cong → cột \"L CT (m)\".", "ZALDELIA_DM_TUYEN", "Tuyến đường"),
                G.P("L gợi ý = lớn nhất của (đoạn nối siêu cao tra TCVN Bảng 14 / QCVN Bảng 2-02, V³ / 23,5R), làm tròn lên 5 m, không quá R·α. Công thức: A² = R·L; τ = L/2R; p = y(L) − R(1 − cos τ); k = x(L) − R·sin τ; T = (R + p)·tg(α/2) + k; K = R(α − 2τ) + 2L; P = (R + p)·sec(α/2) − R."),
                G.Step("Bảng yếu tố cong thêm cột L ct, A, τ, p, k, K₀, NĐ, NC; TĐ / TC là đầu / cuối cung tròn. Cắm cong chi tiết từ NĐ / NC: trên clôtôit x = l − l⁵/40A⁴ + …, y = l³/6A² − …", "ZALDELIA_DM_BANGCONG", "Bảng cong"),
                G.Warn("Công thức L = V³ / 23,5R và ký hiệu NĐ / NC chờ đối chiếu bản in TCVN 4054:2005 mục 5.6 và giáo trình Thiết kế đường — kiểm tra tuyến ghi rõ \"chờ đối chiếu\".") }),
        };
    }
}
