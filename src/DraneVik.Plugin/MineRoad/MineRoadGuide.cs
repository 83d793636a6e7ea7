/*
 * Supplies the help content for mine haul-road design as four guide topics, produced lazily by a
 * single iterator method. Topics yields each GuideTopic in the order work is done: the full route
 * workflow, then curves and stakes, then profiles and earthwork, then standards checks. Every
 * topic passes the shared category constant, a title, a one-line summary and an array of items
 * built from G calls in reading order. Nothing is computed here: formulas, clause numbers and
 * command names are all literal text, so editing them changes only what the user reads.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.MineRoad;

/// <summary>Bài hướng dẫn Đường mỏ — ghi theo đúng thứ tự làm việc.</summary>
public static class MineRoadGuide
{
    /// <summary>
    /// Category label passed to all four topics. They appear together only because they share this
    /// value, so changing it moves the whole set at once. As a const it is compiled into this
    /// class.
    /// </summary>
    private const string D = "Lộ thiên";   // nhóm Danh mục

    /// <summary>
    /// Iterator method, so no topic is built until a caller enumerates the result. Each enumeration
    /// constructs fresh GuideTopic objects and item arrays. The yield order is the order the caller
    /// receives, and it follows the design workflow, so moving a yield statement reorders the
    /// guide. A caller that needs a count or indexed access must collect the sequence itself.
    /// </summary>
    public static IEnumerable<Plugin.UI.GuideTopic> Topics()
    {
        // First topic walks the whole route in working order. The items run from the basis
        // standards, preparing terrain and drawing the centreline polyline, to creating the route.
        // Then come the dialog tabs: route and standards, curves, stakes, red line, cross-section,
        // presentation and checks. The topic ends with drawing, updating, 3D output, two notes and
        // a closing warning. Step calls with two extra strings pair the text with a ZALDELIA_
        // command name and a short caption. Steps without them describe work done inside the route
        // dialog.
        yield return new Plugin.UI.GuideTopic(D, "Đường mỏ — thiết kế tuyến từ đầu đến cuối",
            "Từ polyline tim + bề mặt địa hình → bình đồ, trắc dọc, trắc ngang, bảng khối lượng, kiểm tra tiêu chuẩn.",
            new[]
            {
                G.P("Căn cứ: QCVN 04:2009/BCT (an toàn khai thác mỏ lộ thiên — bắt buộc) và TCVN 4054:2005 (đường ô tô — vận dụng, vì mục 1.1 xếp đường công nghiệp vào tiêu chuẩn ngành). Mọi trị số tra đều ghi điều / bảng trong thẻ Kiểm tra, Chỉ dẫn (ZALDELIA_CHIDAN) và Excel; chỗ bản điện tử đọc chưa chắc ghi \"chờ đối chiếu bản in\"."),
                G.Step("Chuẩn bị: bề mặt địa hình ZALDELIA của khu vực (ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → Tạo bề mặt) hoặc đồng mức / polyline 3D có cao độ. Vẽ polyline TIM tuyến: mỗi đỉnh polyline là một đỉnh tuyến (nơi đổi hướng); vẽ sẵn cung cũng được — ZALDELIA nhận cung làm đường cong.", "ZALDELIA_LT_TAO", "Tạo bề mặt"),
                G.Step("Tab ZALDELIA Khối lượng → Thiết kế mỏ → mục \"Đường & vận chuyển\" → bấm \"Tuyến đường\", chọn polyline tim. Tuyến mới lấy mẫu \"Đường trong khai trường\" và bề mặt đầu tiên.", "ZALDELIA_DM_TUYEN", "Tuyến đường"),
                G.Step("Thẻ \"Tuyến & tiêu chuẩn\": đặt tên tuyến, lý trình đầu; chọn mẫu đường (hoặc loại / cấp đường + \"Điền theo cấp đường\"); nhập XE THIẾT KẾ thực tế (bề rộng, đường kính lốp, bán kính quay — xe trong mẫu chỉ là số ví dụ); chọn địa hình (bề mặt hoặc layer đồng mức). Khung \"Giới hạn tra được\" cho biết R, dốc, bề rộng, bờ an toàn cần đạt."),
                G.Step("Thẻ \"Đường cong\": gõ R tại từng đỉnh (hoặc \"Điền R thông thường cho các đỉnh R = 0\"). Bấm Tính lại: T, K, P, lý trình TĐ / TC hiện ra; siêu cao, đoạn nối, mở rộng tự tra (bỏ tick \"Tự tra\" để nhập tay)."),
                G.Step("Thẻ \"Cọc & cắm cong\": bước cọc chi tiết (mặc định 20 m), cọc H / Km, cọc địa hình tại chỗ đổi dốc tự nhiên, cọc bổ sung theo lý trình; bước cắm cong theo R."),
                G.Step("Thẻ \"Đường đỏ\": mặc định nối thẳng cao độ tự nhiên 2 đầu. Thêm đỉnh đổi dốc (lý trình, cao độ), R cong đứng (\"R gợi ý\" lấy Bảng 19 thông thường). Hoặc vẽ trắc dọc trước, vẽ polyline đường đỏ lên trắc dọc rồi bấm \"Lấy từ polyline trên trắc dọc…\". Tim vẽ bằng 3DPOLY qua các điểm có cos thì tuyến mới tự lấy đường đỏ theo cos các đỉnh (đi lên rồi đi xuống được, đỉnh gần thẳng hàng tự gộp); tuyến đã có: thẻ Đường đỏ → \"Lấy từ cos tim 3D\"."),
                G.Step("Thẻ \"Mặt cắt ngang\": phần xe chạy mỗi bên (đường mỏ: theo bề rộng lòng đường QCVN Điều 45.3), dốc ngang, lề, rãnh, taluy đào / đắp (chọn loại đất để điền 1:m theo Bảng 24 / 25), bậc thềm, bờ an toàn phía đắp, dải địa hình lấy mỗi bên."),
                G.Step("Thẻ \"Trình bày & khối lượng\": tỷ lệ trắc dọc (ngang 1:1000, đứng 1:100), trắc ngang (1:200), cao chữ (mm), số trắc ngang mỗi hàng; công thức khối lượng (mặc định trung bình cộng)."),
                G.Step("Thẻ \"Kiểm tra\": từng chỗ không đạt với giới hạn và điều khoản. Sửa thông số → Tính lại tới khi đạt (hoặc ghi lý do khác tiêu chuẩn trong hồ sơ thiết kế)."),
                G.Step("Bấm \"Vẽ tất cả…\": bình đồ vẽ ngay; bấm điểm đặt trắc dọc, trắc ngang, các bảng (lần sau Enter = chỗ cũ). \"Xuất Excel…\" ra đủ 7 sheet có công thức và căn cứ."),
                G.Step("Sửa tim (kéo đỉnh, thêm đỉnh) hoặc dựng lại bề mặt xong bấm \"Cập nhật tuyến\" (panel Bảng & khối lượng → phần mở rộng ▾) — ZALDELIA tính lại và vẽ lại đúng chỗ, không nhân đôi. Bán kính đã gán giữ theo đỉnh gần nhất (≤ 1 m).", "ZALDELIA_DM_CAPNHAT", "Cập nhật"),
                G.Step("Đưa đường ra 3D: bấm \"Đường 3D\" (cạnh Tuyến đường), chọn tuyến → chọn bề mặt nền (địa hình, hoặc bề mặt kế hoạch tầng khi đường chạy trên mặt tầng), tên bề mặt kết quả, bước rải mặt cắt (5 m) → Vẽ 3D. Ra polyline 3D có cao độ: tim (đỏ), mép phần xe chạy, mép lề, rãnh, bờ an toàn, chân / đỉnh taluy chạm nền (tím) trên layer DM-3D-<tuyến>; và bề mặt mới = nền ghép mặt đường (trong dải đường lấy mặt đường, ngoài dải lấy nền). Hộp Khối lượng chọn sẵn Trước = nền, Sau = bề mặt mới.", "ZALDELIA_DM_3D", "Đường 3D"),
                G.P("Đường đi lên rồi đi xuống (nhiều nhịp dốc): làm bằng đường đỏ nhiều đỉnh đổi dốc — nhập ở thẻ Đường đỏ, hoặc vẽ tim bằng 3DPOLY có cos đỉnh để đường đỏ theo cos. Đường 3D đi theo đúng đường đỏ đó."),
                G.P("Sau đó sửa tim, đường đỏ, mặt cắt ngang mẫu… (hộp thoại tuyến, Cập nhật tuyến) thì đường 3D tự vẽ lại; bề mặt kết quả tự dựng lại lần dùng sau. Mặt cắt 3D + vòng biên (dữ liệu dựng bề mặt) nằm ở layer DM-3D_MC-<tuyến>, tắt sẵn. Taluy 3D chạm bề mặt nền đã chọn; trắc dọc / bảng đào đắp theo cọc vẫn theo địa hình của tuyến."),
                G.Warn("Số xe thiết kế mặc định là VÍ DỤ. Bề rộng lòng đường, chiều cao bờ an toàn, bán kính quay vòng tính theo xe — phải nhập xe thực tế của mỏ trước khi dùng kết quả."),
            });

        // Second topic covers horizontal curves and stakes, and its formula paragraph is plain
        // text. As a check when editing it, R = 100 m and α = 60° give T = 100·tan 30° ≈ 57.7 m
        // and K = π·100·60/180 ≈ 104.7 m. They also give P = 100(sec 30° − 1) ≈ 15.5 m and D = 2T
        // − K ≈ 10.8 m. The staking text maps R < 100 m to a 5 m step, 100–500 m to 10 m and above
        // 500 m to 20 m, so R = 300 m reads 10 m.
        yield return new Plugin.UI.GuideTopic(D, "Đường mỏ — đường cong, cọc, cắm cong",
            "Bán kính tại đỉnh, yếu tố cong, siêu cao / mở rộng, cọc và lý trình, bảng cắm cong cho trắc địa.",
            new[]
            {
                G.Step("Gán nhanh bán kính: bấm \"Đường cong tại đỉnh\", chọn tuyến (Enter nếu bản vẽ chỉ có 1 tuyến), bấm gần đỉnh, gõ R (0 = bỏ cong). Dòng lệnh báo α, T, K, P, TĐ, TC, siêu cao, mở rộng.", "ZALDELIA_DM_CONG", "Đường cong tại đỉnh"),
                G.P("Công thức: T = R·tg(α/2); K = πRα/180; P = R(sec(α/2) − 1); D = 2T − K. Lý trình đo theo tim thật (đi theo cung): TC = TĐ + K, lý trình đỉnh = TĐ + T. Hai tiếp tuyến chồng nhau (T đỉnh trước + T đỉnh sau dài hơn cạnh) thì ZALDELIA tạm giảm R để dựng tuyến và báo đỏ — giảm R hoặc dời đỉnh."),
                G.P("Siêu cao, đoạn nối, mở rộng (tự tra): đường cấp III–VI theo TCVN Bảng 14 (isc, L nối) và Bảng 12 (mở rộng xe tải / xe con / moóc tỳ); đường trong khai trường lấy dốc ngang 6 %, chuyển tiếp ≥ 20 / 25 / 30 m, nới rộng 3 / 3,5 / 4 m theo QCVN Bảng 2-02 (V = 20 / 25 / 30 km/h) khi R ≤ 250 m. Siêu cao quay quanh tim, chuyển dần trên đoạn nối: ½ trên đường thẳng, ½ trên đường cong (TCVN 5.5.5, 5.5.6). Có đường cong chuyển tiếp thì siêu cao / mở rộng thực hiện trên đoạn chuyển tiếp (xem bài \"Đường mỏ — đường cong chuyển tiếp clôtôit\")."),
                G.Step("Cọc: bấm \"Cọc\" → Buoc (đổi bước cọc chi tiết) / Them (bấm điểm trên tim thêm cọc bổ sung BS) / Xoa (bỏ cọc bổ sung). Tên cọc: Km, H1…H9, TĐ1 / P1 / TC1, C1, C2…, ĐH, BS; cọc trùng nhau ghép tên (H3/TĐ1).", "ZALDELIA_DM_COC", "Cọc"),
                G.Step("Bảng cho trắc địa: \"Yếu tố cong + cắm cong\" (bảng yếu tố + toạ độ vuông góc x, y từ TĐ / TC và toạ độ VN-2000 từng điểm cắm), \"Toạ độ cọc\" (X Bắc, Y Đông, cao độ TN / TK; từ khóa Tep ghi tệp CSV Tên, X, Y, Z để nạp vào máy toàn đạc).", "ZALDELIA_DM_BANGCONG", "Bảng cong"),
                G.Step("Bước cắm cong theo R: R < 100 m → 5 m, 100 – 500 m → 10 m, > 500 m → 20 m (sửa ở thẻ Cọc & cắm cong).", "ZALDELIA_DM_TOADOCOC", "Toạ độ cọc"),
            });

        // Third topic covers the longitudinal profile, cross-sections and earthwork, alternating
        // command steps with paragraphs that explain the method behind them. Worked against its
        // own text, a vertical curve with R = 2000 m between grades of +3 % and −1 % gives T =
        // 2000·0.04/2 = 40 m and P = 40²/(2·2000) = 0.4 m. End areas of 12 m² and 18 m² at stakes
        // 20 m apart give V = (12 + 18)/2·20 = 300 m³ by the averaging rule.
        yield return new Plugin.UI.GuideTopic(D, "Đường mỏ — trắc dọc, trắc ngang, đào đắp",
            "Đường đỏ + cong đứng, trắc ngang thiết kế tại mọi cọc, diện tích và bảng khối lượng.",
            new[]
            {
                G.Step("Trắc dọc: bấm \"Trắc dọc\", chọn tuyến, Enter (Ve), bấm điểm đặt (góc trên trái bảng). Vẽ lưới cao độ, đường tự nhiên, đường đỏ, cong đứng (R, T, P), bảng 9 hàng: cao độ TK / TN, đào đắp tại tim, độ dốc + chiều dài, khoảng cách lẻ / cộng dồn, tên cọc, lý trình, bình đồ duỗi thẳng.", "ZALDELIA_DM_TRACDOC", "Trắc dọc"),
                G.Step("Sửa đường đỏ bằng hình: vẽ polyline trên trắc dọc (bắt điểm vào lưới), bấm \"Trắc dọc\" → LayDuongDo → chọn polyline. Đỉnh mới R cong đứng = 0 — điền ở thẻ Đường đỏ."),
                G.P("Cong đứng parabol bậc 2: T = R·|i₂ − i₁|/2, P = T²/2R. Đổi dốc có hiệu > 2 % (V < 60 km/h) phải có cong đứng (TCVN 5.8.1); R ≥ Bảng 19; đổi dốc ≥ Bảng 17; chiều dài dốc ≤ Bảng 16; trong cong bán kính nhỏ dốc dọc chiết giảm Bảng 18; nền đào dốc ≥ 0,5 % để thoát nước rãnh."),
                G.Step("Trắc ngang: bấm \"Trắc ngang\", bấm điểm đặt. Mỗi cọc một trắc ngang (xếp theo hàng): đường tự nhiên, đường thiết kế, bờ an toàn, tô đào / đắp; dưới ghi tên cọc, lý trình, cao độ TK / TN, F đào, F đắp, F rãnh, F bờ.", "ZALDELIA_DM_TRACNGANG", "Trắc ngang"),
                G.P("Trắc ngang thiết kế: từ tim ra — phần xe chạy (dốc ngang, siêu cao, mở rộng theo vị trí trên đoạn nối), lề, bờ an toàn (phía đắp cao ≥ ngưỡng: cao 2/3 lốp, rộng đỉnh, mái), rãnh hình thang (phía đào), taluy 1:m có bậc thềm tới khi chạm đường tự nhiên. Taluy không chạm đất trong dải đã lấy thì báo — tăng \"Lấy địa hình mỗi bên\"."),
                G.Step("Khối lượng: bấm \"Đào đắp\" → Bang (bảng theo cọc: diện tích, khoảng cách, V đào nền / đắp nền / đào rãnh / đắp bờ, tổng, dòng căn cứ) hoặc Excel.", "ZALDELIA_DM_DAODAP", "Đào đắp"),
                G.P("V = (F₁ + F₂)/2 · L — trung bình cộng diện tích hai cọc liền kề (thông lệ thiết kế đường); chọn được chóp cụt / tự động TT 34 như khối lượng theo mặt cắt. Đào rãnh đã trừ khỏi đào nền. Kết cấu áo đường và bóc hữu cơ: xem bài \"Đường mỏ — kết cấu áo đường, bóc hữu cơ\"; đắp chưa nhân hệ số đầm nén."),
            });

        // Last topic lists the standards checks: one command step, two paragraphs citing clauses
        // of QCVN 04:2009/BCT and TCVN 4054:2005, and a warning. By the text's own rules, a
        // vehicle turning radius of 10 m requires a road radius of at least 17 m, and a 3 m tyre
        // requires a safety berm of at least 2 m. The same clause and table numbers are repeated
        // as literal text in the earlier topics, and nothing links the copies, so a change to one
        // must be made to the others by hand.
        yield return new Plugin.UI.GuideTopic(D, "Đường mỏ — kiểm tra theo tiêu chuẩn",
            "Mỗi chỉ tiêu ghi trị số thiết kế, giới hạn, văn bản và điều / bảng.",
            new[]
            {
                G.Step("Bấm \"Kiểm tra tuyến\", chọn tuyến: dòng lệnh liệt kê chỗ không đạt; hộp thoại mở ở thẻ Kiểm tra (bỏ tick \"Chỉ hiện chỗ không đạt\" để xem cả chỗ đạt).", "ZALDELIA_DM_KIEMTRA", "Kiểm tra tuyến"),
                G.P("QCVN 04:2009/BCT: bề rộng lòng đường = xe + 0,4 m giữa 2 xe + 0,6 m mỗi mép (+ 1,5 m khi không có lối người đi riêng) — Điều 45.3 (cách ghép công thức chờ phòng xác nhận); bờ an toàn ≥ 2/3 đường kính lốp — 45.4; bán kính quay vòng ≥ 1,7 × bán kính quay xe — 45.7; đường cong đường mỏ — Điều 8 Bảng 2-02; dốc hào mở vỉa — Bảng 2-01."),
                G.P("TCVN 4054:2005: bán kính Bảng 11, mở rộng Bảng 12, siêu cao 2 – 8 % và đoạn nối Bảng 14, đoạn chêm 5.2.2, dốc dọc Bảng 15 – 18, dốc nền đào 5.7.4, cong đứng Bảng 19, taluy cao > 12 m kiểm toán ổn định (7.7.2), nền đắp cao (7.8.5)."),
                G.Warn("Kiểm tra dựa trên số xe và thông số đang nhập; xe ví dụ, tốc độ, dốc dọc lớn nhất phải theo thiết kế mỏ được duyệt. ZALDELIA không thay thẩm định thiết kế."),
            });
    }
}
