/*
 * Builds the help content for the general drafting tools as a fixed list of topics, one for each
 * tool. Each topic is one GuideTopic that receives a shared group label, a title, a one-line
 * summary and an ordered array of entries built through G. Nothing is read from the drawing or
 * from settings: every string is a literal, so the help changes only when this source changes. The
 * topics come out in the order they are written, and so do the entries within each topic.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>
/// Holds no state apart from one constant, so Topics can be called at any time and from any thread
/// without setup. Because it is a static class, it cannot be instantiated or subclassed.
/// </summary>
public static class UtilitiesGuide
{
    /// <summary>
    /// Passed as the first argument to every GuideTopic below, so all fifteen topics carry the same
    /// group value. Editing this one constant regroups every topic at once. A new topic for this
    /// group should reuse D instead of repeating the literal.
    /// </summary>
    private const string D = "Công cụ";

    /// <summary>
    /// Builds a new array and new GuideTopic objects on every call, with no caching, so each caller
    /// gets its own instances. The array is returned typed only as IEnumerable&lt;GuideTopic&gt;.
    /// Some entries pass two extra strings: an identifier of the form ZALDELIA_… and a short label
    /// that matches the button named in that step's text. In "Đổi kiểu đường", two entries pass the
    /// same identifier, ZALDELIA_CC_DOIDUONG, with the different labels "Đổi kiểu đường" and "Đường
    /// qua điểm". The figures written in the texts, such as 23 m at k = 5 giving five parts of 4,6
    /// m, are plain text and are not computed here. Nothing in this class keeps them in step with
    /// what the commands actually do.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() => new[]
    {
        new GuideTopic(D, "Đánh số tăng dần",
            "Đánh số cọc, lỗ khoan, điểm, vì chống… nhanh: bấm lần lượt hoặc quét chọn rồi tự sắp thứ tự.",
            new[]
            {
                G.Step("Trên Ribbon tab ZALDELIA Tiện ích chọn lĩnh vực \"Công cụ\", bấm \"Đánh số tăng dần\".", "ZALDELIA_CC_DANHSO", "Đánh số"),
                G.Step("Chọn nơi ghi số: CHỮ MỚI (đặt tại điểm bấm, TEXT hoặc MTEXT, cao chữ theo đơn vị bản vẽ) · SỬA CHỮ CÓ SẴN (thay toàn bộ, hoặc tick \"Chỉ thay cụm số cuối\" để \"LK05\" thành \"LK12\") · THUỘC TÍNH BLOCK (chọn / gõ tên tag)."),
                G.Step("Đặt định dạng: tiền tố (vd \"LK\"), hậu tố, số bắt đầu, bước (âm = đếm lùi), số chữ số (01, 001). Dòng \"Ví dụ\" hiện ngay 3 số đầu."),
                G.Step("Chọn thứ tự: THEO LẦN BẤM (bấm từng chỗ; gõ L để lùi một số; Enter / Esc để dừng) hoặc CHỌN HÀNG LOẠT rồi sắp trái → phải, trên → dưới, theo hàng, hay dọc một polyline (đánh từ đầu polyline)."),
                G.Step("Bấm \"Bắt đầu\" rồi làm theo dòng lệnh. Chữ mới nằm trên layer GC-CHU, kiểu chữ ZALDELIA_ARIAL."),
                G.Step("Đánh số xong, dòng lệnh hỏi \"Xuất bảng toạ độ các điểm vừa đánh số? [Co/Khong]\" (Enter theo lần trả lời trước, lần đầu là Không). Chọn Co rồi bấm điểm chèn: bảng STT · Tên điểm (số vừa đánh) · X · Y · H, layer GC-TOA_DO. Muốn ra đúng toạ độ khi bấm từng chỗ thì bắt điểm (Osnap) vào điểm cần đánh số."),
                G.Tip("Toạ độ trong bảng: chữ mới theo lần bấm = điểm bấm; chọn hàng loạt = điểm / block / tâm vòng tròn đã chọn (đối tượng khác: tâm khung bao); thuộc tính = điểm chèn block; sửa chữ có sẵn = POINT / block gần chữ nhất trong bán kính tìm nhãn của Hệ toạ độ (mặc định 5 m) — không có thì dòng lệnh báo số đó, không đưa vào bảng. Điểm cao độ 0 để trống ô H."),
                G.Tip("Tick \"Lần sau tự tiếp số\": lần chạy sau bắt đầu ngay sau số cuối đã đánh (vd lần trước đến LK12 thì lần này từ LK13)."),
                G.Tip("Chọn hàng loạt với chữ mới: số đặt cạnh từng đối tượng chọn (điểm, block, vòng tròn…), lệch lên trên – sang phải nửa cỡ chữ."),
                G.Tip("Hoàn tác cả lần đánh: gõ U."),
            }),

        new GuideTopic(D, "Nhãn đường đồng mức / đồng đẳng",
            "Ghi giá trị lên đường đồng mức, đẳng trị, đẳng dày… lấy từ cao độ hoặc thuộc tính của đường.",
            new[]
            {
                G.Step("Bấm \"Nhãn đồng mức\" (tab ZALDELIA Tiện ích → Công cụ).", "ZALDELIA_CC_NHANDUONG", "Nhãn đồng mức"),
                G.Step("Giá trị lấy từ: TỰ ĐỘNG (polyline 2D → Elevation, 3DPOLY / spline → Z các đỉnh; cao độ 0 mà đường có số trong XData thì lấy XData) · ELEVATION / Z · THUỘC TÍNH SỐ (XData, hoặc cụm số cuối trong tên layer, vd layer \"DANG_DAY_2.5\")."),
                G.Step("Khoảng cách nhãn (m): nhãn đầu ở nửa khoảng cách, sau đó cách đều; đường kín chia đều quanh vòng; đường ngắn chỉ một nhãn giữa. Gõ 0 để bấm từng chỗ đặt nhãn (bấm lên đường, Enter để dừng)."),
                G.Step("Cao chữ theo đơn vị bản vẽ (1:1000 chữ 2 mm → 2), số chữ số lẻ, tiền tố / hậu tố (vd hậu tố \" m\"). Tick \"Chỉ ghi đường cái\" + khoảng (vd 10) để chỉ ghi đường 150, 160…"),
                G.Step("Che nét dưới chữ: MTEXT có nền che (màu nền bản vẽ, in ra trắng) — đường không bị cắt, xóa nhãn là đường hiện lại. Chọn \"Không che\" để ghi TEXT thường."),
                G.Step("Bấm \"Chọn đường\" rồi quét các đường cần ghi, Enter."),
                G.Tip("Chữ xoay theo hướng đường và luôn đọc xuôi (không bao giờ lộn ngược); font số liệu theo ZALDELIA_FONTSO (isocp.shx mặc định)."),
                G.Tip("Tick \"Ghi lại\" (mặc định): chạy lại trên cùng các đường sẽ xóa nhãn ZALDELIA cũ của các đường đó trước — đổi cỡ chữ / khoảng cách thoải mái."),
                G.Warn("3DPOLY không cùng cao độ (tuyến dốc) vẫn được ghi trung vị Z — dòng lệnh báo số đường như vậy để kiểm lại."),
            }),

        new GuideTopic(D, "Thước tỷ lệ",
            "Thước kiểu bản đồ: ô đen trắng xen kẽ, số mét dưới vạch, dòng \"Tỷ lệ 1:…\".",
            new[]
            {
                G.Step("Bấm \"Thước tỷ lệ\".", "ZALDELIA_CC_THUOCTL", "Thước tỷ lệ"),
                G.Step("Chọn tỷ lệ 1:500 / 1:1000 / 1:2000 / 1:5000 hoặc gõ mẫu số khác; số đoạn; độ dài một đoạn (để trống = tự chọn số tròn ~2 cm trên giấy: 1:1000 → 20 m, 1:2000 → 50 m)."),
                G.Step("Cỡ chữ và cao thước tính theo mm trên giấy in: kích thước trong bản vẽ = mm × tỷ lệ / 1000 (2,5 mm ở 1:1000 = 2,5 m). Đơn vị bản vẽ là mét."),
                G.Step("Tick \"Chia nhỏ\" để thêm một đoạn bên trái số 0 chia 5 ô (đọc lẻ chính xác hơn). Dòng xem trước cho biết thước dài bao nhiêu cm trên giấy."),
                G.Step("Bấm \"Chọn điểm đặt\" rồi bấm vị trí vạch 0 (mép dưới thước)."),
                G.Tip("Thước là một block (ZALDELIA_THUOC_TL_…) trên layer KC-CHU_GIAI — dời, chép, xoay như một đối tượng."),
            }),

        new GuideTopic(D, "Thống kê vật tư từ block",
            "Đếm block theo tên (và theo thuộc tính) → bảng STT · Tên · Đơn vị · Số lượng · Ghi chú.",
            new[]
            {
                G.Step("Bấm \"Thống kê vật tư\", quét vùng cần đếm rồi Enter (Enter ngay = cả không gian đang mở).", "ZALDELIA_CC_VATTU", "Thống kê vật tư"),
                G.Step("Hộp thoại liệt kê từng loại block và số lượng. Muốn tách theo cỡ / mã: chọn thuộc tính làm khóa (vd \"CO\" → VAN - D100, VAN - D50)."),
                G.Step("Tick các dòng cần đưa vào bảng; sửa TÊN HIỂN THỊ (vd \"Van chặn DN100\"), ĐƠN VỊ, GHI CHÚ ngay trong bảng — tên / đơn vị được nhớ cho lần sau."),
                G.Step("Chọn đầu ra: chèn bảng vào bản vẽ (bấm góc trái trên, layer KC-KHUNG_TEN) và / hoặc xuất Excel (tên tệp gợi ý theo tên bản vẽ)."),
                G.Tip("Block động được đếm theo tên block gốc; block xref và block nặc danh không tính."),
            }),

        new GuideTopic(D, "Xuất bảng AutoCAD ra Excel",
            "Chọn một hoặc nhiều bảng AutoCAD → một tệp Excel, mỗi bảng một sheet.",
            new[]
            {
                G.Step("Bấm \"Bảng → Excel\", chọn các bảng (ACAD_TABLE) rồi Enter.", "ZALDELIA_CC_BANGEXCEL", "Bảng → Excel"),
                G.Step("Trong lúc chọn gõ M để bật / tắt \"Mở Excel sau khi xuất\", gõ D để bật / tắt \"Đổi chữ số thành số\" (lựa chọn được nhớ)."),
                G.Step("Chọn nơi lưu (mặc định thư mục bản vẽ, tên \"<tên bản vẽ> - bang.xlsx\")."),
                G.Tip("Ô gộp giữ nguyên; số ghi kiểu \"1 234,56\", \"1.234,56\" hay \"80.30\" thành số thật trong Excel (giữ số chữ số lẻ) để tính tiếp."),
                G.Warn("Tệp đang mở trong Excel không ghi đè được — đóng tệp rồi chạy lại."),
            }),

        new GuideTopic(D, "Đổi kiểu đường hàng loạt",
            "Spline → polyline theo sai số, cung → đoạn thẳng, 3DPOLY ↔ polyline 2D, đường trơn đi qua các điểm đo.",
            new[]
            {
                G.Step("Tab ZALDELIA Tiện ích → Công cụ → panel \"Đường & vùng\", bấm \"Đổi kiểu đường\" (có thể chọn sẵn đối tượng trước).", "ZALDELIA_CC_DOIDUONG", "Đổi kiểu đường"),
                G.Step("Chọn kiểu đổi: SPLINE → POLYLINE (gõ sai số, vd 0,05 m: đường gãy khúc lệch spline không quá giá trị này; spline nằm phẳng thành polyline 2D có Elevation, spline 3D thành 3DPOLY — tick \"Ép 2D\" nếu muốn polyline 2D) · CUNG → ĐOẠN (ARC, CIRCLE, đoạn cung của polyline; chia theo độ võng tối đa, dây cung tối đa hoặc số đoạn) · 3DPOLY → 2D (cao độ = trung bình / đỉnh đầu / cuối / thấp / cao nhất) · 2D → 3DPOLY (mọi đỉnh Z = Elevation)."),
                G.Step("Bấm \"Chọn đối tượng\", quét các đường rồi Enter. Đường mới giữ layer, màu, kiểu nét; tick \"Xóa đường gốc\" để thay hẳn."),
                G.H("Đường đi qua các điểm đo"),
                G.Step("Chọn kiểu \"Đường đi qua các điểm\", thứ tự: BẤM LẦN LƯỢT (gõ L để lùi một điểm) · QUÉT CHỌN → nối điểm gần nhất kế tiếp (bấm gần điểm đầu, Enter = tự chọn một đầu dãy) · QUÉT CHỌN → theo STT của điểm cos.", "ZALDELIA_CC_DOIDUONG", "Đường qua điểm"),
                G.Step("Loại đường: SPLINE (cong trơn đi qua đúng các điểm) · POLYLINE TRƠN (rải điểm giữa các điểm đo, đi qua điểm) · POLYLINE GÃY KHÚC. Điểm khác cao độ → đường 3D theo Z."),
                G.Tip("Dùng để \"nắn\" lại mép tầng, đường đồng mức theo đúng điểm đo; cả lần đổi hoàn tác bằng một lần U."),
            }),

        new GuideTopic(D, "Ghi kích thước theo polyline",
            "Ghi chiều dài từng đoạn (và phương vị, độ dốc) song song với đoạn, chữ luôn đọc xuôi.",
            new[]
            {
                G.Step("Bấm \"Ghi kích thước\" (panel \"Đường & vùng\").", "ZALDELIA_CC_KICHTHUOC", "Ghi kích thước"),
                G.Step("Chọn kiểu: CHỮ song song đoạn hoặc KÍCH THƯỚC AutoCAD (DIMALIGNED); phía trên / dưới đoạn."),
                G.Step("Nội dung: chiều dài (số lẻ, tiền tố / hậu tố, dấu phẩy thập phân), phương vị α (độ ° phút ' giây \", từ hướng Bắc theo chiều kim đồng hồ), độ dốc % (3DPOLY); \"Dài theo mặt nghiêng\" cho 3DPOLY; bỏ đoạn ngắn hơn giá trị cho trước."),
                G.Step("Cỡ chữ theo mm trên giấy + tỷ lệ (đơn vị bản vẽ là mét: 2 mm ở 1:1000 = 2 m), khoảng cách chữ tới đoạn, layer (mặc định GC-KICH_THUOC). Bấm \"Chọn đường\", quét, Enter."),
                G.Tip("Đoạn cung ghi chiều dài cung tại giữa cung. Tick \"Ghi lại\": chạy lại trên cùng đường sẽ thay nhãn cũ."),
            }),

        new GuideTopic(D, "Tạo vùng kín hàng loạt",
            "Bấm điểm bên trong hoặc chọn các đường cắt nhau → polyline biên kín + hatch, trừ đảo.",
            new[]
            {
                G.Step("Bấm \"Vùng kín hàng loạt\" (panel \"Đường & vùng\").", "ZALDELIA_CC_VUNGKIN", "Vùng kín"),
                G.Step("Cách tạo: BẤM ĐIỂM TRONG (như lệnh BOUNDARY — vùng phải hiện trên màn hình; bấm nhiều vùng liên tiếp, Enter để dừng) hoặc CHỌN ĐƯỜNG GIAO NHAU (ZALDELIA tự cắt các đường tại giao điểm, bỏ phần thò ra, tìm mọi vùng kín nhỏ nhất)."),
                G.Step("Kết quả: polyline biên (layer GC-VUNG_KIN) và / hoặc hatch (mẫu, tỷ lệ, góc, màu, layer GC-TO_MAU); tick \"Trừ đảo\" để vùng nằm trong được khoét ra."),
                G.Tip("Chế độ chọn đường: \"Gộp đầu mút cách ≤\" coi các đầu hở nhỏ là nối liền (bản đồ số hóa hay hở vài mm); \"Bỏ vùng nhỏ hơn\" loại vùng vụn."),
            }),

        new GuideTopic(D, "Xóa đối tượng trùng",
            "Copy / dán chồng nhiều lần làm một hình có nhiều bản nằm đè lên nhau — xóa các bản thừa, mỗi chỗ giữ lại 1.",
            new[]
            {
                G.Step("Tab ZALDELIA Tiện ích → Công cụ → panel \"Đường & vùng\", bấm \"Xóa trùng\". Có thể bôi đen vùng cần dọn trước rồi mới bấm.", "ZALDELIA_XOATRUNG", "Xóa trùng"),
                G.Step("Chưa bôi đen thì quét chọn vùng rồi Enter, hoặc Enter ngay = cả bản vẽ đang mở (Model hoặc layout đang đứng)."),
                G.Step("ZALDELIA xóa luôn và báo ra dòng lệnh, vd \"Đã xóa 37 đối tượng trùng (đường 20, chữ 12, block 5)\". Thấy chưa đúng thì gõ U để hoàn tác cả lần xóa."),
                G.P("Trùng = cùng loại đối tượng, cùng hình (lệch không quá dung sai 0,001), cùng layer, màu, kiểu đường, tỷ lệ nét, độ dày nét. Đường / polyline vẽ ngược chiều, polyline kín bắt đầu từ đỉnh khác vẫn là trùng. Chữ phải cùng nội dung, cỡ, góc, kiểu chữ; block phải cùng tên, điểm chèn, tỷ lệ, góc và cùng giá trị thuộc tính (cùng block khác số hiệu thì giữ cả hai)."),
                G.P("Kiểm được: đường thẳng, polyline (2D, 3D), cung, đường tròn, ellipse, spline, điểm, chữ, block, bảng, hatch, kích thước, leader, solid, 3D face, đường dựng. Loại khác (3D solid, region, ảnh, OLE, đối tượng proxy của phần mềm khác…) không đụng tới, dòng lệnh báo số lượng từng loại. Điểm cos của phần mềm cũ: chuyển sang điểm cos ZALDELIA trước (ZALDELIA_LT_CHUYENCOS) rồi mới xóa trùng."),
                G.Tip("Giữ bản vẽ trước nhất; bản nào có dữ liệu ZALDELIA gắn kèm (điểm cos, hệ tuyến…) thì giữ bản đó. Đối tượng trên layer khóa không bị xóa."),
                G.Tip("Lúc chọn gõ D để đổi dung sai 0,001 → 0,01 → 0,1 (đơn vị bản vẽ), ZALDELIA nhớ cho lần sau. Bản copy y hệt thì để mặc định."),
                G.Warn("ZALDELIA chỉ xóa bản trùng khít. Đoạn thẳng chồng một phần lên đoạn khác, đoạn nối tiếp cần gộp: dùng lệnh OVERKILL của AutoCAD."),
            }),

        new GuideTopic(D, "Thêm đỉnh polyline",
            "Đường polyline / line chỉ có ít đỉnh (vd 2 đỉnh) cần thêm nhiều đỉnh dọc đường — giữ nguyên hình, giữ mọi đỉnh cũ.",
            new[]
            {
                G.Step("Tab ZALDELIA Tiện ích → Công cụ → panel \"Đường & vùng\", bấm \"Thêm đỉnh\". Có thể bôi đen các đường trước rồi mới bấm.", "ZALDELIA_THEMDINH", "Thêm đỉnh"),
                G.Step("Chưa bôi đen thì quét chọn các đường (polyline, polyline 2D kiểu cũ, 3DPOLY, line) rồi Enter. Đối tượng loại khác tự bị lọc ra."),
                G.Step("Dòng lệnh hỏi KHOẢNG CÁCH giữa 2 đỉnh (mặc định 5, đơn vị bản vẽ — m): gõ số rồi Enter, hoặc Enter luôn để lấy giá trị trong ngoặc <>. Muốn chia theo SỐ ĐOẠN thì gõ S rồi Enter, sau đó gõ số đoạn (gõ K để quay lại khoảng cách)."),
                G.Step("ZALDELIA thêm đỉnh và báo ra dòng lệnh, vd \"Đã thêm 4 đỉnh vào 1 đường\". Thấy chưa đúng thì gõ U để hoàn tác cả lần chạy."),
                G.P("Cách chia: CHIA ĐỀU TỪNG ĐOẠN GIỮA 2 ĐỈNH CŨ, đỉnh cũ giữ nguyên. Theo khoảng cách k: mỗi đoạn chia thành ít phần nhất sao cho phần con không dài quá k — vd đoạn 23 m, k = 5 → 5 phần bằng nhau dài 4,6 m (không có mẩu thừa 3 m ở cuối); đoạn 20 m → 4 phần 5 m; đoạn ngắn hơn k giữ nguyên. Theo số đoạn N: mỗi đoạn giữa 2 đỉnh cũ chia N phần bằng nhau."),
                G.P("Đoạn cung của polyline được chia dọc theo cung (đỉnh mới nằm trên cung, hình không đổi). 3DPOLY: chiều dài tính theo không gian, cao độ Z đỉnh mới nội suy đều giữa 2 đỉnh cũ. Polyline giữ cao độ (Elevation), độ rộng nét; polyline kín chia cả đoạn khép."),
                G.Tip("LINE được đổi thành polyline (2 đầu cùng cao độ) hoặc 3DPOLY (2 đầu khác cao độ), giữ layer, màu, kiểu nét."),
                G.Tip("ZALDELIA nhớ cách chia và giá trị lần trước cho lần sau. Đường trên layer khóa không bị sửa (dòng lệnh báo số lượng)."),
                G.Warn("Polyline đã làm trơn (PEDIT → Fit / Spline) không thêm đỉnh được — dòng lệnh báo bỏ qua; dùng PEDIT → Decurve trước nếu cần."),
            }),

        new GuideTopic(D, "Thư viện mẫu tô và tô dải",
            "Tự tạo mẫu tô .pat từ hình vẽ, lưu thư viện dùng chung, tô dải dọc polyline (taluy, dải bảo vệ…).",
            new[]
            {
                G.Step("Bấm \"Mẫu tô & rải đường\" → \"Thư viện mẫu tô, tô dải\".", "ZALDELIA_CC_MAUTO", "Thư viện mẫu tô"),
                G.H("Tạo mẫu từ hình vẽ"),
                G.Step("Vẽ một ô mẫu chữ nhật (polyline kín, cạnh song song trục X / Y) và các nét trong ô (line, polyline, cung, tròn, POINT = chấm). Ô 10 × 10 thì mẫu lặp mỗi 10 đơn vị ở tỷ lệ 1."),
                G.Step("Trong thư viện bấm \"Tạo từ hình vẽ…\", chọn ô mẫu, quét các nét, gõ tên (chữ không dấu). ZALDELIA tính dòng .pat để mẫu lặp khít theo ô; nét nghiêng có tỉ số dốc lạ (không lặp khít ô) bị bỏ và báo lại."),
                G.Step("\"Lấy từ hatch…\": bấm vào hatch có sẵn (mẫu của bản vẽ cũ) → lưu vào thư viện (cách lấy như ZALDELIA_DC_LAYMAUTO)."),
                G.Step("Xem trước ngay trong hộp thoại; \"Xuất .pat…\" để gửi cho người khác, \"Nhập .pat…\" để nạp tệp mẫu (nhiều mẫu một tệp cũng được)."),
                G.H("Tô dải dọc polyline"),
                G.Step("Chọn mẫu, gõ rộng dải B, phía (bên trái / phải theo hướng vẽ đường, hoặc hai bên — mỗi bên B/2), tỷ lệ, góc, layer → \"Tô dải…\" → chọn các đường."),
                G.Tip("Thư viện ở %AppData%\\DraneVik\\mau-to, được thêm vào đường dẫn hỗ trợ AutoCAD nên lệnh HATCH thường cũng dùng được mẫu."),
                G.Warn("Đường gấp khúc góc quá gắt so với bề rộng dải có thể làm dải tự cắt — giảm bề rộng hoặc làm trơn đường trước."),
            }),

        new GuideTopic(D, "Thay block hàng loạt",
            "Đổi block cũ sang block mới (cùng bản vẽ hoặc nạp từ tệp .dwg), giữ vị trí, góc, tỷ lệ, layer, thuộc tính.",
            new[]
            {
                G.Step("Panel \"Đánh số & ghi chú\" → mũi tên ▾ → \"Thay block hàng loạt\" (hoặc chọn sẵn các block rồi gõ lệnh).", "ZALDELIA_CC_THAYBLOCK", "Thay block"),
                G.Step("Tick các block cần thay trong danh sách (số trong ngoặc là số lần chèn) hoặc gõ mẫu tên (vd VAN_*)."),
                G.Step("Chọn block mới trong danh sách hoặc \"Nạp từ tệp .dwg…\" (tên block = tên tệp)."),
                G.Step("Phạm vi: cả bản vẽ / không gian đang mở / chọn vùng. Tùy chọn giữ tỷ lệ, góc, layer; chép thuộc tính trùng tag (tag mới không có ở block cũ lấy giá trị mặc định)."),
                G.Tip("Block được đổi tại chỗ (giữ handle, XData, thứ tự vẽ). Dòng lệnh báo các tag cũ không có chỗ trong block mới. Hoàn tác: U."),
            }),

        new GuideTopic(D, "Bảng diện tích nhiều vùng",
            "Đo nhiều vùng một lần: STT · tên · diện tích · chu vi · layer + tổng → bảng AutoCAD, Excel, nhãn trong vùng.",
            new[]
            {
                G.Step("Panel \"Bảng biểu\" → \"Diện tích & công thức\" → \"Bảng diện tích nhiều vùng\"; quét chọn polyline kín, hatch, region, đường tròn.", "ZALDELIA_CC_DIENTICH", "Bảng diện tích"),
                G.Step("Lọc layer (vd DC-*;KH-*), tên vùng lấy từ chữ nằm trong vùng (chữ cao nhất), vùng không có chữ đặt \"Vùng 1, 2…\"; sắp theo vị trí / tên / diện tích."),
                G.Step("Đơn vị bản vẽ (m / mm), đơn vị diện tích (m² / ha), số lẻ, cột chu vi, cột layer."),
                G.Step("Đầu ra: chèn bảng (layer KC-KHUNG_TEN, cỡ chữ theo tỷ lệ), xuất Excel (ô tổng có công thức SUM, ghi căn cứ cách tính), ghi nhãn \"tên / S = … m²\" vào giữa vùng."),
                G.Tip("Dòng \"Tổng cộng\" của bảng có công thức — sửa số trong bảng rồi gõ ZALDELIA_CC_TINHBANG để tính lại."),
                G.Warn("Diện tích là hình chiếu bằng (2D). Region chỉ lấy được khung bao để dò tên — nên dùng polyline kín / hatch khi cần tên từ chữ."),
            }),

        new GuideTopic(D, "Lưới trục định vị",
            "Lưới trục chữ / số có bóng trục và kích thước, khoảng cách nhập nhanh kiểu \"6000x3; 4500\".",
            new[]
            {
                G.Step("Panel \"Đánh số & ghi chú\" → ▾ → \"Lưới trục định vị\".", "ZALDELIA_CC_TRUC", "Lưới trục"),
                G.Step("Gõ khoảng cách trục dọc (theo X) và trục ngang (theo Y): \"6000x3; 4500\" = ba nhịp 6000 rồi một nhịp 4500. Dòng xem trước hiện tên trục và chiều dài tổng."),
                G.Step("Tên trục: trục dọc đánh số từ 1, trục ngang đánh chữ từ A (đổi được, hoặc tick đảo vai trò); mặc định bỏ chữ I, O, Z cho khỏi nhầm."),
                G.Step("Đơn vị bản vẽ (mm / m), tỷ lệ in, bóng trục Ø, cao chữ, đoạn trục thò ra, khoảng kích thước — đều theo mm giấy (giá trị đề xuất ZALDELIA, sửa theo quy định của đơn vị)."),
                G.Step("Bấm \"Chọn điểm gốc\" (giao trục đầu) rồi góc xoay (Enter = theo UCS)."),
                G.Tip("Trục trên layer KC-TRUC_DINH_VI (nét CENTER), kích thước trên GC-KICH_THUOC."),
            }),

        new GuideTopic(D, "Rải nhiều đường song song",
            "Một lần rải nhiều đường song song từ một đường gốc theo bộ thông số đã lưu (mép đường, rãnh, ranh giới…).",
            new[]
            {
                G.Step("Panel \"Đường & vùng\" → \"Mẫu tô & rải đường\" → \"Rải nhiều đường song song\".", "ZALDELIA_CC_RAIDUONG", "Rải đường"),
                G.Step("Mỗi dòng: khoảng cách, phía (trái / phải / hai bên — theo hướng vẽ của đường gốc), layer, kiểu đường (ByLayer = theo layer), màu (256 = theo layer), ghi chú."),
                G.Step("Gõ tên rồi \"Lưu bộ\" để dùng lại (vd \"Đường mỏ 2 làn\"); chọn bộ trong danh sách để nạp."),
                G.Step("Bấm \"Chọn đường\", quét các đường gốc (line, polyline, cung, spline), Enter."),
                G.Tip("Bộ mẫu chỉ là ví dụ — nhập khoảng cách theo thiết kế được duyệt. 3DPOLY không rải được: đổi sang polyline 2D trước (ZALDELIA_CC_DOIDUONG)."),
            }),
    };
}
