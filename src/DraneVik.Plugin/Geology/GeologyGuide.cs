/*
 * Builds the fixed, ordered list of help topics for the geology tools, entirely from static data
 * with no state and no input. Each topic is a Plugin.UI.GuideTopic made from four parts: the shared
 * category string, a title, a one-line summary, and an array of content blocks. The blocks come
 * from the P, Step, Tip and Warn helpers, which are imported statically from Plugin.UI.G. Some Step calls
 * pass two extra strings, a command name and a short button label, after the instruction text.
 * Other Step calls give only the instruction text.
 */
namespace DraneVik.Plugin.Features.Geology;

using System.Collections.Generic;
using static DraneVik.Plugin.UI.G;

/// <summary>Các chủ đề hướng dẫn cho công cụ Địa chất.</summary>
public static class GeologyGuide
{
    /// <summary>
    /// Category string passed as the first argument to every topic below. Changing it here moves
    /// all thirteen topics to the new category together, and none of them can be given a different
    /// one.
    /// </summary>
    private const string D = "Địa chất";

    /// <summary>
    /// Returns the topics in the order they are written, and keeps each topic's blocks in their
    /// written order. The method is expression-bodied, so every call allocates a new array and new
    /// topic objects rather than reusing one cached list. Callers get that array typed as
    /// IEnumerable. Command names such as ZALDELIA_DC_TONHAMTHACH and ZALDELIA_DC_KLVIA are
    /// repeated as plain string literals across several topics. If a command is renamed, every
    /// occurrence here must be edited by hand, because nothing ties these strings to the command
    /// definitions.
    /// </summary>
    public static IEnumerable<Plugin.UI.GuideTopic> Topics() => new[]
    {
        new Plugin.UI.GuideTopic(D,
            "Lỗ khoan: nhập tệp txt, dự án địa chất",
            "Đưa số liệu lỗ khoan vào ZALDELIA, kiểm lỗi, sửa, xuất txt / Excel — dùng chung cho bình đồ và mặt cắt.",
            new Plugin.UI.GuideBlock[]
            {
                P("Số liệu lỗ khoan lưu trong một TỆP DỰ ÁN (.thgdc) đặt cạnh bản vẽ — bình đồ và các bản vẽ mặt cắt cùng mở một dự án. Bản vẽ nhớ đường dẫn tệp dự án; gửi bản vẽ cho người khác thì gửi kèm tệp .thgdc (cùng thư mục)."),
                Step("Tab ZALDELIA Địa chất → mục \"Lỗ khoan\" → bấm \"Lỗ khoan\".", "ZALDELIA_DC_LOKHOAN", "Lỗ khoan"),
                Step("Bấm \"Nhập thư mục…\" chọn thư mục các tệp LK*.txt (hoặc \"Nhập tệp txt…\" chọn từng tệp). Tệp ghi Y (Đông) trước X (Bắc) thì tick ô đổi trước khi nhập. Nhập lại lỗ khoan trùng tên thì thay bằng bản mới."),
                Step("Đọc mục KIỂM TRA SỐ LIỆU: dòng không đọc được, chiều sâu không tăng, thiếu mã, mã không có trong bảng mã, trùng tên — sửa ngay trong bảng lớp hoặc sửa tệp rồi nhập lại. Bấm \"Lưu\" (lần đầu chọn chỗ đặt tệp .thgdc — mặc định cạnh bản vẽ)."),
                Step("Chọn một lỗ khoan để xem: các lớp (dòng cuối là đáy), góc dốc đo, vỉa gặp (sâu / cao độ vách, trụ, chiều dày theo lỗ, chiều dày tính trữ lượng). Sửa trong bảng rồi bấm sang lỗ khác hoặc Lưu."),
                Step("Thẻ \"Tên vỉa\": tên vỉa trong tệp viết khác nhau (v1, via1, V.1) → bấm \"Gợi ý gộp tên\" hoặc gõ TÊN CHUẨN → Áp dụng. Vỉa gặp, bình đồ, Excel dùng tên chuẩn; tệp nguồn không bị sửa."),
                Step("\"Xuất txt…\": mỗi lỗ khoan một tệp cùng định dạng (để gửi / mở bằng phần mềm khác). \"Xuất Excel…\": 4 sheet Lỗ khoan · Lớp · Vỉa · Góc dốc."),
                Tip("Lỗ khoan cong: cột 2, 3 các dòng lớp là độ lệch và phương vị lệch (độ) — toạ độ thân lỗ tính theo phương pháp góc trung bình. Bỏ tick \"Tính lỗ khoan cong\" để coi thẳng đứng."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Định dạng tệp lỗ khoan txt",
            "Mỗi tệp một lỗ khoan, cột cách nhau tab hoặc dấu cách.",
            new Plugin.UI.GuideBlock[]
            {
                P("Dòng 1: tên lỗ khoan · X (Bắc) · Y (Đông) · cao độ miệng. Ví dụ: LK901  28790.12  433641.801  27.23"),
                P("Các dòng tiếp: chiều sâu nóc lớp (m) · độ lệch (°) · phương vị lệch (°) · mã nham thạch · tên vỉa (chỉ ghi ở các lớp thuộc vỉa, kể cả lớp kẹp). Dòng số liệu CUỐI là đáy lỗ khoan (mã ở dòng đáy không thành lớp)."),
                P("Dòng bắt đầu bằng # (vd \"#Độ dốc / chiều sâu đo\", chữ TCVN3 hay Unicode đều được), sau đó mỗi dòng: góc dốc (°) · chiều sâu đo (m)."),
                Tip("Số thập phân dùng dấu chấm hoặc dấu phẩy. Dòng thiếu mã (vd \"0 0 0\") vẫn đọc với mã 0 và được báo để sửa."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Bảng mã nham thạch",
            "Mã, tên, mẫu tô, màu, tỷ trọng, than — dùng chung cả phòng.",
            new Plugin.UI.GuideBlock[]
            {
                Step("Bấm \"Bảng mã nham thạch\" (hoặc nút \"Bảng mã…\" trong hộp thoại Lỗ khoan).", "ZALDELIA_DC_BANGMA", "Bảng mã"),
                P("Mặc định theo mã trong số liệu lỗ khoan mẫu: 1 dăm kết · 2 cuội kết · 3 sạn kết · 4 cát kết · 5 bột kết · 6 sét kết · 7 sét than · 8 than bẩn · 10 than. Thêm mã của phòng, nhập tỷ trọng (để tính tấn), tick THAN cho các mã tính vào chiều dày than của vỉa."),
                Step("\"Xuất tệp…\" ghi bảng mã ra tệp .json để gửi cả phòng; người nhận bấm \"Nhập tệp…\" rồi Lưu."),
                Step("Mẫu tô đá của phòng: ZALDELIA có sẵn CAT_KET, BOT_KET, SET_KET, CUOI, SANKET (theo bảng chỉ dẫn Ký hiệu.dwg), SET_THAN, THAN_BAN (theo V11) và tự cài vào AutoCAD. Tỷ lệ trong bảng mã ứng với mặt cắt 1:1000 (CAT_KET 5, BOT_KET 10… như V11). Mẫu khác: bấm \"Lấy mẫu tô\" rồi bấm vào hatch có sẵn trên bản vẽ cũ.", "ZALDELIA_DC_LAYMAUTO", "Lấy mẫu tô"),
                Warn("Tỷ trọng để trống tới khi phòng nhập — plugin không tự đặt số."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Mặt cắt địa chất theo tuyến",
            "Thiết đồ lỗ khoan chiếu lên tuyến, nối vách / trụ vỉa, tô vỉa, thước cao độ hai bên — bố cục như bản vẽ của phòng.",
            new Plugin.UI.GuideBlock[]
            {
                P("Tuyến lấy từ HỆ TUYẾN ZALDELIA: tạo bằng ZALDELIA_LT_TUYEN (theo trục, cách đều) hoặc ZALDELIA_LT_TUYENLE (vẽ tuyến lẻ). Lỗ khoan lấy từ dự án địa chất bản vẽ đang nhớ."),
                Step("Tab ZALDELIA Địa chất → mục \"Mặt cắt địa chất\" → bấm \"Mặt cắt địa chất\".", "ZALDELIA_DC_MATCAT", "Mặt cắt địa chất"),
                Step("Chọn hệ tuyến, tick các tuyến cần vẽ; chọn bề mặt địa hình (vẽ đường mặt đất), khoảng cách lấy lỗ khoan (mặc định 50 m), bước lưới cao độ (20 m như bản vẽ của phòng), phóng đứng (1 = tỷ lệ ngang bằng đứng) → Vẽ. Hộp thoại nhớ hệ tuyến + các tuyến đã tick; độ rộng cột thiết đồ (mặc định theo tỷ lệ: 4 m ở 1:1000), số mặt cắt mỗi hàng, chiều cao lò, tự nối / tự tô / dựng lại vỉa nằm trong \"Nâng cao\"."),
                Step("Tuyến đã có mặt cắt ZALDELIA (cùng phóng đứng) được vẽ lại đúng chỗ cũ, không hỏi điểm; có tuyến mới thì bấm góc trên trái chỗ đặt — Enter = đặt cạnh các mặt cắt đã có của hệ tuyến."),
                P("Lỗ khoan: tên gạch chân / cao độ miệng, tam giác miệng; cột tô nham thạch theo bảng mã dọc thân lỗ (lỗ cong vẽ nghiêng theo quỹ đạo thật); bên trái chiều sâu vách / trụ vỉa, bên phải chiều dày chung (chiều dày tính trữ lượng) và độ dốc đo; dưới cùng chiều sâu đáy; lỗ khoan không nằm trên tuyến ghi \"cách tuyến … m\"."),
                P("Trên trục lỗ khoan có ĐIỂM (POINT) tại vách / trụ từng vỉa để bắt điểm. Lò Trắc địa ZALDELIA (điểm đầu + các lần đo gương có cao độ) cắt qua tuyến được vẽ tiết diện vòm + tên + cao độ nền."),
                Step("Nối vỉa (nội suy địa chất — người làm quyết định): vẽ SPLINE vách, SPLINE trụ qua các điểm vách / trụ (bắt điểm Node), uốn theo hiểu biết vỉa (vát mỏng, mất vỉa, đứt gãy, lò hiện trạng…). Đường bao vùng phải khép: nối nhau hoặc chạm đường mặt đất / lò / khung mặt cắt."),
                Step("Bấm \"Tô nham thạch\": gõ mã nham thạch theo bảng mã (Enter = mã lần trước), tên vỉa / nhóm (vd V11 — để tính khối lượng riêng từng vỉa), rồi bấm vào trong từng vùng cần tô; Enter để xong. Lưới, cột lỗ khoan, chữ không cắt vùng tô.", "ZALDELIA_DC_TONHAMTHACH", "Tô nham thạch"),
                Step("Sửa đường vách / trụ (kéo grip, \"Thêm điểm uốn\") xong bấm \"Cập nhật mặt cắt\", bấm vào mặt cắt: các vùng đã tô được dò lại theo đường mới, tính lại diện tích. Vẽ lại mặt cắt giữ vùng tô.", "ZALDELIA_DC_CAPNHATMC", "Cập nhật mặt cắt"),
                Step("Khối lượng: bấm \"Khối lượng vỉa\", bấm vào một mặt cắt của hệ tuyến → bảng khối lượng từng vỉa / nhóm giữa các mặt cắt liền nhau, tấn theo tỷ trọng mã trong bảng mã, chú thích ghi đủ cách tính. ZALDELIA tự cập nhật (dò lại vùng tô theo đường vỉa hiện tại) trước khi tính; chèn bảng lần sau Enter = chỗ cũ (thay bảng cũ).", "ZALDELIA_DC_KLVIA", "Khối lượng vỉa"),
                Tip("Muốn có bản nháp: tick \"Tự nối vách / trụ vỉa giữa các lỗ khoan\" trong hộp thoại mặt cắt — ZALDELIA nối vỉa cùng tên bằng SPLINE qua điểm gặp vỉa (cho vỉa bao lò cắt qua), rồi người làm uốn lại. Mặc định tắt."),
                Warn("Mẫu tô đá của phòng (CAT_KET, BOT_KET…) cần tệp .pat trên máy; chưa có thì ZALDELIA dùng mẫu AutoCAD thay và báo trên dòng lệnh."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Thành lò địa chất",
            "Ghi đá – than dọc thành lò, vẽ tờ thành lò khai triển như tờ của phòng.",
            new Plugin.UI.GuideBlock[]
            {
                Step("Tab ZALDELIA Địa chất → mục \"Địa chất đường lò\" → bấm \"Thành lò địa chất\". Chọn lò đã có hoặc (lò mới); bấm \"Dữ liệu mẫu\" để xem cách điền.", "ZALDELIA_DC_THANHLO", "Thành lò"),
                Step("Thông số tờ: tên lò (tiêu đề), tỷ lệ (1:200 như tờ của phòng), chiều cao / rộng lò, lý trình đầu – cuối, bước ghi lý trình; tick \"lý trình tăng từ phải sang trái\" nếu tờ vẽ ngược."),
                Step("Thẻ Thành trái / Thành phải: mỗi dòng một ranh giới lớp — lý trình ở NỀN, lý trình ở NÓC (lớp xiên thì khác nhau), mã đá phía sau ranh giới. Ô \"Mã đá đầu\" là đá trước ranh giới đầu tiên."),
                Step("Điểm đo (tên, lý trình, cao độ) ghi phía trên dải; Phương vị lò, Thế nằm (vd 152°∠35°) ghi ở hàng riêng; Mặt cắt ngang vẽ vòm tô đá tại lý trình chọn; Mô tả sơ lược theo đoạn."),
                Step("Bấm \"Vẽ…\", chọn góc trên trái tờ (Enter = chỗ cũ). Tờ vẽ theo mm giấy (1 m = 1000 / tỷ lệ mm); sửa số liệu rồi vẽ lại sẽ thay đúng tờ cũ."),
                Tip("Mẫu tô đá theo bảng chỉ dẫn của phòng (CAT_KET, BOT_KET, SET_KET, CUOI, SANKET, SET_THAN, THAN_BAN) ZALDELIA tự cài. Mẫu khác của phòng: \"Lấy mẫu tô\" bấm vào hatch có sẵn."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Mặt cắt phòng vẽ sẵn: nhận, tô, khối lượng",
            "Dùng Tô nham thạch / Khối lượng trên các mặt cắt địa chất đã vẽ tay (vd V11) mà không vẽ lại.",
            new Plugin.UI.GuideBlock[]
            {
                P("ZALDELIA tìm chữ \"mặt cắt địa chất tuyến …\" (TCVN3 hay Unicode), khung kín chứa chữ, các số thước cao độ ở mép khung (bỏ số chiều sâu lỗ khoan, cao độ lò lẫn vào) → phóng đứng; tìm tuyến cùng tên trên bình đồ (chữ T.IX, TXA, C4… trên layer tuyến) → gom hệ tuyến theo họ tên + hướng, lý trình = khoảng cách vuông góc giữa các tuyến."),
                Step("Bấm \"Nhận mặt cắt có sẵn\". Đọc cột TÌNH TRẠNG: \"đủ\" đã tick; thiếu tuyến thì gõ HỆ TUYẾN + LÝ TRÌNH (m); thước ít số / phóng đứng lẻ thì kiểm lại; tên trùng chỉ tick một khung.", "ZALDELIA_DC_NHANMC", "Nhận mặt cắt có sẵn"),
                Step("Ô \"Layer làm biên\": các layer chứa đường bao vùng cần tô (mặc định VIA, Dia hinh, đứt gãy). Đường bao nằm layer khác (vd vùng khai thác \"A VUNG_KT\") thì thêm vào → Lưu."),
                Step("Bấm \"Tô nham thạch\", chọn mã + tên vỉa, bấm vào trong vùng trên mặt cắt. ZALDELIA chỉ dùng đường trên các layer làm biên (chép phẳng tạm thời — đường có cao độ vẫn dùng được), đường kín nằm trong vùng (vd tiết diện lò) được trừ ra; vùng tràn gần hết khung thì không tô và báo thiếu layer.", "ZALDELIA_DC_TONHAMTHACH", "Tô nham thạch"),
                Step("Vùng có sẵn đường bao kín (vd polyline vùng khai thác của phòng): trong lệnh Tô nham thạch gõ D chọn [Đường kín], bấm vào đường đó → tô thẳng theo nó, không dò biên (diện tích = diện tích đường kín). Dùng khi dò biên báo không được — vd đường bao vẽ bắt điểm lên đường vỉa nên cắt đi cắt lại đường vỉa. \"Cập nhật mặt cắt\" tô lại theo đường đó nếu anh sửa đường.", "ZALDELIA_DC_TONHAMTHACH", "Tô nham thạch"),
                Step("Khối lượng: \"Khối lượng vỉa\", bấm vào một mặt cắt của hệ → bảng theo lý trình đo trên bình đồ (mặt cắt chưa có lý trình không vào bảng).", "ZALDELIA_DC_KLVIA", "Khối lượng vỉa"),
                Warn("Hình của phòng không bị sửa; ZALDELIA chỉ thêm mảng tô (layer DC-MC_NHAM_THACH) và lưu thông tin khung trong bản vẽ."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Vẽ lỗ khoan lên bình đồ",
            "Ký hiệu, tên, cao độ miệng / đáy, vết lỗ cong, vỉa gặp.",
            new Plugin.UI.GuideBlock[]
            {
                Step("Bấm \"Vẽ lên bình đồ\" (hoặc nút cùng tên trong hộp thoại Lỗ khoan), đặt bán kính ký hiệu, cao chữ, chọn vỉa ghi chiều dày, ghi đáy / vết lỗ cong / vỉa gặp → Vẽ.", "ZALDELIA_DC_VELK", "Vẽ lên bình đồ"),
                P("Kiểu như bình đồ vỉa của phòng: tên bên trái vòng tròn; bên phải cao độ miệng trên gạch ngang, dưới gạch cao độ TRỤ của vỉa đang vẽ; chiều dày TÍNH TRỮ LƯỢNG (chiều dày chung − lớp kẹp) chữ nhỏ dưới tên. Không chọn vỉa: dưới gạch là cao độ đáy lỗ khoan (tuỳ chọn)."),
                P("Vòng tròn tại miệng lỗ + POINT ở đúng cao độ miệng (dùng dựng bề mặt được), chữ trên layer DC-NHAN_LO_KHOAN, ký hiệu trên DC-LO_KHOAN. Vẽ lại thì thay đúng hình cũ của từng lỗ khoan, không động tới hình khác."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Lỗ khoan 3D",
            "Xem lỗ khoan trong không gian: thân lỗ theo quỹ đạo thật, các lớp nham thạch tô màu theo bảng mã, vỉa than nét đậm.",
            new Plugin.UI.GuideBlock[]
            {
                Step("Tab ZALDELIA Địa chất → mục \"Lỗ khoan\" → panel \"Lỗ khoan\" → bấm \"Lỗ khoan 3D\".", "ZALDELIA_DC_LK3D", "Lỗ khoan 3D"),
                Step("Tick \"Vẽ tất cả lỗ khoan\" hoặc bỏ tick rồi tick từng lỗ trong danh sách (cột SÂU · VỈA GẶP để nhận lỗ). Bán kính ống trụ để 0 = chỉ vẽ đường (nhẹ); > 0 = thêm khối trụ Solid3d mỗi đoạn (than to gấp 1,5) cho đẹp khi xoay. Cao chữ, ghi tên vỉa → Vẽ."),
                P("Mỗi lớp nham thạch là một polyline 3D từ nóc tới đáy lớp, đi đúng quỹ đạo lỗ khoan (lỗ cong tính theo độ lệch / phương vị đo, phương pháp góc trung bình — như mặt cắt địa chất), màu theo cột MÀU của bảng mã nham thạch; lớp mã THAN nét 0,70 mm (bật LWDISPLAY để thấy). Ở miệng lỗ: vòng tròn, tên, cao độ miệng; tên vỉa ghi tại điểm gặp vách vỉa. Layer DC-LK_3D (đường), DC-LK_3D_ONG (ống trụ), DC-LK_3D_NHAN (chữ)."),
                Step("Xoay xem: gõ 3DORBIT hoặc chọn kiểu nhìn SE Isometric; về bình đồ gõ PLAN. Đổi màu lớp: sửa màu mã trong \"Bảng mã nham thạch\" rồi vẽ lại.", "ZALDELIA_DC_BANGMA", "Bảng mã"),
                Tip("Vẽ lại thay đúng hình 3D cũ của từng lỗ khoan; vẽ tất cả thì hình 3D của lỗ đã xóa khỏi dự án cũng được xóa. Hình bình đồ (Vẽ lên bình đồ) không bị động tới."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Bề mặt vách / trụ vỉa (dùng khi tính khối lượng)",
            "Dựng bề mặt vách / trụ một vỉa từ lỗ khoan → bề mặt ZALDELIA chọn được để tính khối lượng than.",
            new Plugin.UI.GuideBlock[]
            {
                Step("Tab ZALDELIA Địa chất → mục \"Vỉa & trữ lượng\" → bấm \"Bề mặt vách / trụ\".", "ZALDELIA_DC_BEMATVIA", "Bề mặt vách / trụ"),
                Step("Chọn VỈA và BỀ MẶT: vách, trụ hoặc cả hai. Dòng dưới báo số lỗ khoan gặp vỉa (mỗi lỗ một điểm X, Y, Z tại vách / trụ theo quỹ đạo thật của lỗ cong; lỗ gặp vỉa 2 lần lấy lần đầu). Ít hơn 3 lỗ khoan thì cảnh báo; dưới 3 điểm / các điểm thẳng hàng thì không dựng."),
                Step("Tùy chọn: tick \"Thêm điểm vách / trụ trên các mặt cắt địa chất ZALDELIA\" — ZALDELIA đọc các điểm khống chế đường vách / trụ vỉa (SPLINE trên mặt cắt ZALDELIA_DC_MATCAT, kể cả điểm uốn anh thêm), bỏ phóng đứng, đặt về đúng vị trí trên tuyến; điểm trùng chỗ lỗ khoan bỏ đi (lấy lỗ khoan). Mặt cắt phòng vẽ sẵn (Nhận mặt cắt) không dùng."),
                Step("Tùy chọn ranh giới (polyline kín), đường đứt gãy (không nội suy qua đứt gãy — như Bình đồ đẳng trị), bỏ tam giác mép dài; lưới mặt 3D (tô màu theo cao độ), đồng mức vách / trụ (khoảng cao đều mặc định 10 m) → Dựng."),
                P("Kết quả: bề mặt ZALDELIA tên VIA_<vỉa>_VACH / VIA_<vỉa>_TRU (vd VIA_V11_VACH) — có ngay trong danh sách bề mặt của bảng ZALDELIA. Điểm số liệu là POINT có cao độ trên layer DC-VIA_V11_VACH (bề mặt ZALDELIA đọc lại từ layer này); lưới 3D, đồng mức trên layer ZALDELIA-LT-VIA_V11_VACH-…. Chạy lại lệnh thì thay điểm, lưới, đồng mức cũ."),
                Step("Khối lượng than giữa vách và trụ: ZALDELIA Khối lượng → Khối lượng → mục Hai bề mặt → \"Khối lượng\", chọn bề mặt trước / sau (địa hình hiện trạng và bề mặt khai thác / thiết kế), ô \"Vách vỉa (bề mặt)\" = VIA_V11_VACH, \"Trụ vỉa (bề mặt)\" = VIA_V11_TRU → phần đào nằm giữa vách và trụ tính là than, phần còn lại là đất đá.", "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
                Step("Mặt cắt khối lượng (tab ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song): hộp thoại Mặt cắt chọn vách / trụ vỉa là hai bề mặt này để vẽ vỉa và tách than trên mặt cắt, khối lượng theo mức bằng mặt cắt.", "ZALDELIA_LT_MATCAT", "Mặt cắt"),
                Warn("Bề mặt là nội suy tuyến tính giữa các lỗ khoan — chỉ đúng tới đâu số liệu khoan tới đó; kiểm theo hiểu biết vỉa (vát vỉa, đứt gãy). Có đứt gãy: bấm \"Cập nhật\" bề mặt (tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức) sẽ dựng lại từ điểm mà không ngắt đứt gãy — sửa số liệu xong thì chạy lại Bề mặt vách / trụ."),
            }),

        new Plugin.UI.GuideTopic(D,
            "Lỗ khoan từ Excel mẫu ZALDELIA, trạng thái lỗ khoan",
            "Nhập lỗ khoan bằng Excel (Lỗ khoan · Lớp · Đo nghiêng · Góc dốc); lỗ đã khoan / đang thi công / phương án — ký hiệu riêng, lọc khi vẽ.",
            new Plugin.UI.GuideBlock[]
            {
                Step("Hộp thoại Lỗ khoan → \"Excel mẫu…\" lấy tệp mẫu (chọn từ 2 lỗ khoan trở lên trong danh sách thì ghi kèm số liệu các lỗ đó).", "ZALDELIA_DC_LOKHOAN", "Lỗ khoan"),
                P("Sheet Lỗ khoan: tên · X (Bắc) · Y (Đông) · Z miệng · chiều sâu đáy · trạng thái (đã khoan / thi công / phương án) · năm · ghi chú. Sheet Lớp: lỗ khoan · từ · đến · mã · vỉa. Sheet Đo nghiêng (lỗ cong): lỗ khoan · chiều sâu · độ lệch · phương vị — ZALDELIA nội suy cho từng lớp. Sheet Góc dốc: góc dốc đo trên lõi khoan. Cột nhận theo tên tiêu đề."),
                Step("\"Nhập Excel…\": lỗ khoan trùng tên được thay bản mới; KIỂM TRA SỐ LIỆU báo dòng hỏng, lớp chồng / hở (hở ghi lớp mã 0)."),
                Step("Trạng thái từng lỗ: chọn lỗ → ô \"Trạng thái\" + \"Năm\". Lỗ PHƯƠNG ÁN là dự kiến: không dùng tính chiều dày / độ tro / bình đồ đẳng trị / bề mặt vỉa / trữ lượng."),
                Step("Vẽ lên bình đồ: tick trạng thái cần vẽ — đã khoan (vòng tròn), thi công (vòng tròn + tam giác, ghi \"TC 2026\"), phương án (vòng tròn nét đứt + chữ thập, ghi \"PA\"). Mặt cắt địa chất vẽ lỗ phương án bằng thân lỗ nét đứt (không tô lớp), lỗ thi công ghi \"(TC …)\" cạnh tên.", "ZALDELIA_DC_VELK", "Vẽ lên bình đồ"),
            }),

        new Plugin.UI.GuideTopic(D,
            "Đứt gãy trên bình đồ và mặt cắt địa chất",
            "Vết đứt gãy trên bình đồ + hướng cắm, góc dốc → mặt cắt tự vẽ đường đứt gãy; vỉa / tô nham thạch bị cắt tại đứt gãy.",
            new Plugin.UI.GuideBlock[]
            {
                Step("Mục \"Mặt cắt địa chất\" → nút xổ \"Đứt gãy, ra bình đồ\" → \"Đứt gãy\".", "ZALDELIA_DC_DUTGAY", "Đứt gãy"),
                Step("\"Thêm / lấy lại vết từ đường trên bình đồ…\": chọn polyline vết đứt gãy → tên → cao độ vết (mặt đất / mức vẽ vết) → bấm một điểm về PHÍA CẮM → góc dốc (90 = thẳng đứng). Sửa thế nằm, loại, biên độ ngay trong bảng; \"Vẽ ký hiệu lên bình đồ\" ghi tên + góc dốc + vạch hướng cắm (layer DC-DUT_GAY)."),
                P("Mặt đứt gãy chứa vết ở cao độ vết và hạ dần theo hướng cắm: z = Z_vết − d · tan α. Vẽ lại mặt cắt địa chất (ZALDELIA_DC_MATCAT, ô \"Vẽ đường đứt gãy…\") thì đường đứt gãy cắt qua tuyến được vẽ (layer DC-MC_DUT_GAY), tự nối vỉa / tô tự động không nối qua đứt gãy, và đường đứt gãy làm biên khi tô nham thạch."),
                Step("\"Vẽ đứt gãy trên mặt cắt…\": bấm các điểm trong khung mặt cắt (Enter = xong) — đường giữ nguyên khi vẽ lại mặt cắt; ZALDELIA_DC_CAPNHATMC để dò lại vùng tô.", "ZALDELIA_DC_CAPNHATMC", "Cập nhật mặt cắt"),
            }),

        new Plugin.UI.GuideTopic(D,
            "Tô nham thạch tự động, chép vùng tô sang mặt cắt kề, hệ số nhân",
            "Bản nháp tô đá giữa lỗ khoan (mặc định tắt); chép vùng tô sang mặt cắt kề; khối lượng V·k theo hệ số mã.",
            new Plugin.UI.GuideBlock[]
            {
                P("Nối ranh giới lớp / nối vỉa là việc người làm địa chất (nội suy). Ô \"Tô nham thạch tự động giữa các lỗ khoan\" trong hộp thoại Mặt cắt địa chất MẶC ĐỊNH TẮT; bật thì ZALDELIA ghép lớp cùng mã + vỉa giữa hai lỗ khoan liền nhau (giữ thứ tự từ trên xuống), lớp chỉ có ở một lỗ vát nhọn về lỗ kia, không nối qua đứt gãy — chỉ là bản nháp để sửa."),
                Step("Chép vùng tô: \"Chép sang MC kề\" → bấm mặt cắt nguồn → bấm mặt cắt đích (hoặc gõ S / T = mặt cắt sau / trước trong hệ tuyến) → Có = dò lại theo đường vỉa mặt cắt đích (như bấm tay, cập nhật được); không dò được thì chép nguyên hình.", "ZALDELIA_DC_CHEPNT", "Chép sang MC kề"),
                Step("Hệ số nhân: Bảng mã nham thạch → cột \"HỆ SỐ NHÂN k\" (mặc định 1). Khối lượng vỉa (ZALDELIA_DC_KLVIA) ghi V, k, V·k và tấn = V·k·d.", "ZALDELIA_DC_BANGMA", "Bảng mã"),
            }),

        new Plugin.UI.GuideTopic(D,
            "Chiếu ranh giới mặt cắt ra bình đồ",
            "Ranh giới vỉa / nham thạch / điểm vách trụ trên các mặt cắt địa chất → điểm + đường trên bình đồ theo tuyến.",
            new Plugin.UI.GuideBlock[]
            {
                Step("Nút xổ \"Đứt gãy, ra bình đồ\" → \"Ranh giới ra bình đồ\".", "ZALDELIA_DC_RABINHDO", "Ranh giới ra bình đồ"),
                P("Ranh giới = đường vách / trụ ZALDELIA vẽ + các đường trên layer ranh giới (mặc định DC-MC_VIA — nơi người làm vẽ SPLINE vỉa) + biên vùng tô nham thạch; mặt cắt có sẵn dùng thêm các layer làm biên và tuyến đã gióng (ZALDELIA_DC_CHIEUTD)."),
                P("Theo MỨC CAO: chỗ ranh giới cắt mức z → điểm trên tuyến ở bình đồ, nối điểm cùng ranh giới + cùng thứ tự qua các mặt cắt liền nhau (polyline ở cao độ mức). Theo MẶT ĐẤT: chỗ vỉa cắt đường mặt đất (lộ vỉa). CẢ ĐƯỜNG: mọi điểm ranh giới thành đường 3D trên bình đồ. Layer DC-RA_BINH_DO; vẽ lại cùng chế độ / mức thì thay bộ cũ."),
                Warn("Nối điểm theo thứ tự giao điểm dọc tuyến — chỗ vỉa vát / đứt gãy phải kiểm và nối tay."),
            }),
    };
}
