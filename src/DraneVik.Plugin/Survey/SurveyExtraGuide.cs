/*
 * Builds the fixed list of in-app guide topics for the surveying and underground-mining sections
 * entirely from string literals held in code. One static method creates every topic on demand, and
 * each topic is tagged with one of two group labels kept in the constants below. Within a topic,
 * each entry pairs its text with its role in the guide, and some entries also carry a command name
 * and a short button label. The class holds no mutable state, so its method can be called at any
 * time, in any order and from any caller.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Survey {
    /// Hướng dẫn sử dụng — phần trắc địa.
    public static class SurveyExtraGuide {
        /// <summary>
        /// Group label passed as the first argument to every surveying topic; eight of the nine
        /// topics below use it. Because it is a const, its value is copied into each use when
        /// compiled, and changing the text here regroups all of those topics at once. Two topics
        /// that share this label end up in the same group only if their strings match exactly,
        /// including Vietnamese diacritics. So a topic that is meant to sit with the others must
        /// use this constant rather than a retyped literal.
        /// </summary>
        const string D = "Trắc địa";
        /// <summary>
        /// Group label for the underground-mining section; only the last topic, on steel support
        /// sections, uses it. It sits beside the surveying label so this class can place a topic in
        /// a second section without defining another class. Any other code that wants its topics to
        /// merge into the same section needs this exact string, because the grouping depends on the
        /// text alone. Editing the wording here therefore moves the steel support topic into
        /// whatever group the new text names.
        /// </summary>
        const string H = "Hầm lò";

        /// <summary>
        /// Returns a freshly built sequence on every call, because the array and all its topic
        /// objects are created inside the method rather than cached in a static field. Callers that
        /// enumerate it twice, or hold on to and change a topic, do not affect later calls. The
        /// cost is new allocations on each call, which stays small because the data is a fixed set
        /// of nine topics. Topics come back in the order they are written in the array below.
        /// Nothing here reads the drawing, settings or user input, so the same call always gives
        /// the same content.
        /// </summary>
        public static IEnumerable<GuideTopic> Topics() {
            // Each topic is built from a group label, a title, a one-line summary and an ordered
            // array of entries, and the entries show in the order written. Step entries that take
            // three strings name a command, such as ZALDELIA_TD_COCLO, followed by a short label.
            // Those names are plain string literals, so the compiler cannot check them against the
            // commands the plugin registers, and renaming a command means editing the literal here
            // too. Some step text also names commands in prose, such as ZALDELIA_TD_LOCHO in the
            // seam-column topic, and these mentions need the same update by hand when a command is
            // renamed.
            return new[] {
                new GuideTopic(D, "Nối điểm theo danh sách tên",
                    "Dán chuỗi tên điểm (1-5-7-12), mỗi dòng một đường → polyline 3D / 2D qua đúng các điểm đó.",
                    new[] {
                        G.P("Dùng khi sổ đo / hồ sơ ghi sẵn thứ tự điểm của mép tầng, chân tầng, mép đường, tường rào… Thay cho bấm từng điểm bằng tay."),
                        G.Step("Tab ZALDELIA Bản đồ → Bản đồ → mục Điểm đo → panel Điểm & chữ → nút xổ \"Nối điểm\" → \"Nối theo danh sách tên\".", "ZALDELIA_TD_NOIDIEM", "Nối điểm"),
                        G.Step("Dán / gõ danh sách: mỗi dòng một đường. 1-5-7-12 · 20:35 (dải 20 → 35) · P1:P9 · tên có dấu gạch thì ngăn bằng dấu phẩy: AT-1, AT-2. Tên cuối trùng tên đầu (3-4-9-3) là đường khép kín; hoặc tick \"Khép kín mọi đường\"."),
                        G.Step("Chọn Polyline 3D (theo cao độ điểm — dùng làm đường gãy cho bề mặt) hoặc 2D; chọn layer (mặc định TD-NOI_DIEM, có sẵn TD-MEP_TANG, TD-CHAN_TANG…)."),
                        G.Step("Nguồn điểm có tên: điểm cos ZALDELIA (STT), điểm đo phần mềm cũ, mốc trong danh mục, POINT có chữ tên ghi cạnh. Bấm \"Nối điểm\"."),
                        G.Tip("Tên không tìm thấy được liệt kê ở dòng lệnh, đường vẫn nối qua các điểm còn lại. Tên trùng ở 2 vị trí: lấy điểm đầu tiên và báo.")
                    }),
                new GuideTopic(D, "Điểm cos tại đỉnh 3DPOLY, điểm cos → 3DPOLY",
                    "Tạo điểm cos ở mọi đỉnh đường 3D; nối các điểm cos đã chọn thành polyline 3D.",
                    new[] {
                        G.Step("Điểm cos tại đỉnh: chọn polyline 3D / polyline có cao độ (mép tầng số hóa, tuyến đo) → gõ tiền tố STT (vd D → D1, D2…) hoặc Enter.", "ZALDELIA_TD_DIEMDINH", "Điểm cos tại đỉnh"),
                        G.P("Đỉnh trùng nhau (≤ 1 mm trên mặt bằng, kể cả đỉnh chung của 2 đường nối nhau) và chỗ đã có điểm cos bị bỏ. Đường cao độ 0 bỏ qua và báo — gán cao độ trước."),
                        G.Step("Điểm cos → 3DPOLY: chọn \"Lanluot\" rồi bấm từng điểm cos theo thứ tự (Bolai = bỏ điểm vừa chọn, Enter = xong), hoặc \"STT\" rồi khoanh vùng — nối theo STT tăng dần.", "ZALDELIA_TD_POLYDIEM", "Điểm cos → 3DPOLY"),
                        G.Tip("Polyline 3D nối qua điểm cos dùng ngay làm đường gãy khi dựng bề mặt; copy / dời điểm cos lên 3DPOLY thì cao độ tự nội suy.")
                    }),
                new GuideTopic(D, "Lọc điểm: góc giữ đỉnh gãy, phạm vi",
                    "Hai tùy chọn mới của Lọc điểm quá gần / Lọc theo ô lưới.",
                    new[] {
                        G.Step("Gọi Lọc điểm quá gần (hoặc Lọc theo ô lưới), chọn vùng điểm. Ở bước nhập khoảng cách gõ G hoặc P trước khi nhập số.", "ZALDELIA_TD_LOCDIEM", "Lọc điểm"),
                        G.Step("G (Goc): góc đổi hướng tối thiểu để một đỉnh polyline 3D (mép / chân tầng) là đỉnh gãy — điểm trùng đỉnh gãy luôn giữ (trừ khi chữ cao độ đè chữ điểm đã giữ: khi đó giữ đỉnh góc lớn hơn). Mặc định 15° như trước; 0 = không giữ."),
                        G.Step("P (Phamvi): Tatca = mọi điểm (như trước) · Tren3D = chỉ lọc điểm nằm trên đường 3D (thưa điểm dọc mép tầng, giữ góc gãy) · Ngoai3D = chỉ lọc điểm cos ngoài đường (điểm trên đường giữ nguyên).", "ZALDELIA_TD_LOCLUOI", "Lọc theo ô lưới"),
                        G.Tip("Thiết lập góc / phạm vi nhớ trong phiên làm việc và hiện ngay trong lời hỏi khoảng cách.")
                    }),
                new GuideTopic(D, "Ký hiệu mốc theo cấp / hạng",
                    "Tam giác hạng I–IV, giải tích 1 / 2, đường chuyền cấp 1 / 2, đường sườn, thủy chuẩn hạng / kỹ thuật.",
                    new[] {
                        G.Step("Hệ toạ độ → \"Ký hiệu mốc\": chọn \"Theo cấp hạng\" (mặc định). Tick \"Ghi cấp hạng ngắn sau tên mốc\" nếu muốn (AT1 (IV), M5 (TC.III)).", "ZALDELIA_TD_HETOADO", "Hệ toạ độ"),
                        G.Step("Sửa mốc (bảng ZALDELIA (danh mục mốc) → Sửa, hoặc Thêm mốc): ô \"Cấp hạng\" chọn trong danh sách hoặc gõ tự do — \"hạng IV\", \"giải tích 2\", \"cấp 1\", \"đường sườn\", \"thủy chuẩn hạng III\", \"thủy chuẩn kỹ thuật\". Tick \"Vẽ (lại)\".", "ZALDELIA_TD_THEMMOC", "Thêm mốc"),
                        G.P("Ký hiệu: tam giác (hạng I, II có viền kép, cỡ giảm dần tới hạng IV) · giải tích: tam giác nhỏ · đường chuyền: vòng tròn chấm tâm (cấp 1 viền kép) · đường sườn: ô vuông chấm tâm · thủy chuẩn: vòng tròn chữ thập (hạng I, II viền kép; kỹ thuật chỉ gạch ngang)."),
                        G.Warn("Ký hiệu ZALDELIA CAD tự vẽ theo quy ước bản đồ địa hình (TT 68/2015/TT-BTNMT) — kiểm lại bộ ký hiệu của phòng. Mốc chưa ghi cấp hạng vẫn vẽ ký hiệu theo loại như cũ.")
                    }),
                new GuideTopic(D, "Trắc ngang lò",
                    "Mặt cắt ngang đo tại các cọc của trắc dọc lò ZALDELIA (hoặc bảng nhập) chồng tiết diện thiết kế: diện tích đào thực / thiết kế, lẹm / lấn, Excel.",
                    new[] {
                        G.Step("Tab ZALDELIA Bản đồ → Trắc địa → mục Trắc địa lò → panel Trắc ngang, cọc, scan → \"Trắc ngang lò\". Bấm vào trắc dọc lò ZALDELIA đã vẽ để lấy cọc (tên, lý trình, cos nền / nóc, rộng trái / phải nếu đã đo biên, cos nền thiết kế) — hoặc Enter để nhập bảng mới; bấm vào trắc ngang đã vẽ để sửa.", "ZALDELIA_TD_TRACNGANGLO", "Trắc ngang lò"),
                        G.Step("Tiết diện thiết kế: dạng vòm (tường h + cung R, R = 0 là bán nguyệt) / hình thang / chữ nhật, rộng B, Sđ theo hộ chiếu; hoặc chọn \"Lấy theo tiết diện Hầm lò\" (biên đào gần đúng từ danh mục ZALDELIA_HL_TIETDIEN). Ray (khổ, cao đỉnh ray, lệch tim), rãnh nước (rộng × sâu, phía)."),
                        G.Step("Bảng cọc: cos nền / nóc tại tim, TRÁI / PHẢI = khoảng cách từ tim tới thành đo ở \"cao đo thành\". Đo nhiều điểm bao thì ghi cột ĐIỂM THÊM \"d,h; d,h…\" (trái âm) — đường bao nối đúng điểm đo; không có thì ước lượng theo dáng thiết kế (ghi rõ trên bảng). Dán từ Excel bằng Ctrl+V."),
                        G.Step("\"Tính thử\" xem tóm tắt; \"Vẽ\" → bấm góc trên trái → lưới mặt cắt (số mặt cắt / hàng, tỷ lệ 1:50…): đường bao đo (liền), thiết kế (đứt), tô lẹm đỏ / lấn xanh, ray, rãnh, kích thước trái / phải / cao, bảng S đào thực, S thiết kế, chênh %, lẹm / lấn. \"Xuất Excel…\": bảng có công thức + sheet Thiết kế, Đường bao, Căn cứ."),
                        G.Tip("Hồ sơ lưu trong bản vẽ: vẽ lại thay hình cũ, không nhân đôi. Layer MC-TRACNGANG_*."),
                        G.Warn("Kích thước, ray, rãnh, Sđ: theo hộ chiếu / thiết kế được duyệt — số mặc định trong hộ" + "p thoại chỉ là đề xuất ZALDELIA. Mặt cắt ngang tại vị trí đặc biệt: TCVN 10673:2015 điều 11.5.6 – 11.5.7.")
                    }),
                new GuideTopic(D, "Cọc và toạ độ cọc tim lò",
                    "Polyline tim lò → cọc chi tiết, cọc 100 m, cọc đường cong TĐ / P / TC, bảng toạ độ cọc, Excel.",
                    new[] {
                        G.Step("Tab ZALDELIA Bản đồ → Trắc địa → mục Trắc địa lò → panel Trắc ngang, cọc, scan → \"Cọc tim lò\". Chọn polyline tim (bấm gần đầu nào thì đầu đó là lý trình đầu).", "ZALDELIA_TD_COCLO", "Cọc tim lò"),
                        G.Step("Nhập bước cọc (m) hoặc gõ tùy chọn: Lytrinh (lý trình điểm đầu) · Bankinh (R gán cho đỉnh gãy không có cung — 0 = giữ gãy góc) · C100 (bật / tắt cọc 100 m) · Kieu (ghi Km0+120.00 / 120.00) · Camcong (bước cắm cong chi tiết) · Tyle (tỷ lệ bản đồ cho cỡ chữ)."),
                        G.Step("Cọc vẽ lên bình đồ (layer TD-COC_LO, nhãn TD-COC_LO_NHAN); bấm điểm chèn bảng toạ độ cọc (X Bắc, Y Đông, Z nếu tim 3D) hoặc Enter; chọn Co để xuất Excel (toạ độ cọc, yếu tố cong có công thức, cắm cong chi tiết, căn cứ)."),
                        G.Tip("Cung trên polyline tim là đường cong tròn; tim 3D thì cao độ cọc nội suy theo chiều dài. Chạy lại trên cùng polyline thì thay cọc / bảng cũ.")
                    }),
                new GuideTopic(D, "Cấu tạo vỉa trên trắc dọc lò chợ",
                    "Chèn cột cấu tạo vỉa (bộ đã nhập bằng Cấu tạo vỉa — Địa chất) tại điểm đo của trắc dọc lò chợ + thông số vỉa.",
                    new[] {
                        G.Step("Nhập cấu tạo vỉa trước: tab ZALDELIA Địa chất → mục Vỉa & trữ lượng → \"Cấu tạo vỉa\" (lớp than / kẹp tại công trình).", "ZALDELIA_DC_CAUTAOVIA", "Cấu tạo vỉa"),
                        G.Step("Trắc dọc lò chợ đã vẽ (ZALDELIA_TD_LOCHO). Gọi \"Cấu tạo vỉa lên lò chợ\" (hoặc trong ZALDELIA_TD_LOCHO gõ CTvia) → bấm vào trắc dọc lò chợ → gõ tên điểm đo → vỉa (mặc định cùng tên vỉa lò chợ) → công trình → hệ số phóng cột.", "ZALDELIA_TD_LOCHOCTV", "Chèn cấu tạo vỉa"),
                        G.P("Cột vẽ phía trên nóc tại điểm đo (đúng tỷ lệ đứng của trắc dọc × hệ số phóng), tô theo bảng mã nham thạch, ghi dày từng lớp; bên phải: công thức cấu tạo, m_c, m_t, m_k, K, Ak và so chiều cao khấu đo tại điểm. Cột lưu cùng lần đo — vẽ lại trắc dọc vẫn còn. Gõ X ở bước tên điểm để xóa cột."),
                        G.Tip("Số liệu cấu tạo vỉa chỉ được đọc (không sửa) — sửa ở ZALDELIA_DC_CAUTAOVIA rồi chèn lại.")
                    }),
                new GuideTopic(D, "Sửa / làm trơn một đường đồng mức",
                    "Làm trơn đoạn giữa 2 điểm bấm, lược đỉnh dày, giữ cao độ / layer.",
                    new[] {
                        G.Step("Tab ZALDELIA Bản đồ → Bản đồ → mục Ký hiệu & biên tập → panel Sửa bản đồ số → nút xổ Đồng mức → \"Sửa / làm trơn đồng mức\". Chọn một đường (polyline có Elevation / polyline 3D).", "ZALDELIA_TD_SUADM", "Sửa đồng mức"),
                        G.Step("Bấm 2 điểm trên đường giới hạn đoạn cần sửa (Enter = cả đường). Phần ngoài đoạn giữ nguyên từng đỉnh."),
                        G.Step("Mức làm trơn (số vòng Chaikin, 0 = chỉ lược đỉnh) và sai lệch lược đỉnh (mặc định 0,1 mm trên giấy theo tỷ lệ trong Hệ toạ độ)."),
                        G.Tip("Cao độ (Elevation / Z), layer, màu, handle giữ nguyên; U để hoàn tác.")
                    }),
                new GuideTopic(H, "Mặt cắt thép khung chống",
                    "Gạch mặt cắt thép SVP 17 / 22 / 27 / 33 và thép I tại điểm bấm, tỷ lệ chọn.",
                    new[] {
                        G.Step("Hầm lò → Hộ chiếu → \"Thép khung chống\". Chọn loại thép (SVP17…SVP33, I10…I22, Nhap = thép I nhập h, b, s, t).", "ZALDELIA_HL_THEP", "Thép khung chống"),
                        G.Step("Đơn vị bản vẽ (Mm / M) và hệ số phóng chi tiết (1 = kích thước thật; chi tiết 1:5 trên tờ 1:50 → 10). Bấm điểm đặt (tâm đáy máng / tâm chữ I), lặp đến khi Enter; Xoay = góc xoay, Ghichu = bật / tắt tên thép."),
                        G.Warn("SVP: dáng máng gần đúng — H × B theo bảng thép Hộ chiếu, bề dày chọn để diện tích = kg/m ÷ 7,85; thép I theo bảng GOST 8239 không bo góc. Kiểm lại theo catalogue nhà sản xuất / hộ chiếu được duyệt. Layer HC-VC_THEP_MC.")
                    })
            };
        }
    }
}
