/*
 * Supplies the open-pit user-guide content as a lazy sequence of seven topics under one domain
 * label. Each topic pairs a title and a one-line summary with an ordered array of blocks from G.P,
 * G.Step and G.Tip. Some steps pass a command name and a button caption, while others pass null
 * and a generic caption. Nothing is cached: every enumeration builds new topic objects, in the
 * order of the yield statements.
 */
namespace DraneVik.Plugin.Features.OpenPit
{
    using DraneVik.Plugin.UI;
    using System.Collections.Generic;

    /// <summary>"Hướng dẫn sử dụng": 7 chủ đề mảng Lộ thiên.</summary>
    public static class VolumeDesignGuide
    {
        /// <summary>
        /// Every topic yielded below carries this same domain string.
        /// </summary>
        const string Domain = "Lộ thiên";

        /// <summary>
        /// As an iterator, this builds no topic until it is enumerated and rebuilds all of them on
        /// each enumeration.
        /// </summary>
        public static IEnumerable<GuideTopic> Topics()
        {
            // Contrasts two section-volume rules. The frustum rule uses V = h/3·(S1 + S2 +
            // √(S1·S2)) on every interval. The ratio rule switches to the mean h/2·(S1 + S2) when
            // the smaller-to-larger area ratio exceeds 2/3. For example, S1 = 30, S2 = 40 and h =
            // 20 give a ratio of 0.75, so the mean gives 700 m³ where the frustum gives about
            // 697.6 m³. Net stripping is cut − fill / K: a cut of 1000, a fill of 240 and K = 1.2
            // give 800.
            yield return new GuideTopic(Domain, "2 cách tính khối lượng theo mặt cắt, 2 mẫu bảng",
                "Chóp cụt mọi khoảng hoặc Theo TT 34/2018; Bảng thông dụng hoặc Bảng TT 34.", new GuideBlock[] {
                G.P("\"Chóp cụt mọi khoảng\" (mặc định hệ tuyến mới): V = h/3·(S1 + S2 + √(S1·S2)) cho mọi khoảng giữa 2 mặt cắt, cả đào lẫn đắp (một mặt cắt bằng 0 → V = h/3·S), không tính khối ven rìa — cách tính thông dụng của các phần mềm mỏ. Thực bóc = V đào − V đắp / K."),
                G.P("\"Theo TT 34/2018\": S nhỏ / S lớn > 2/3 → trung bình cộng V = h/2·(S1 + S2), còn lại chóp cụt; có khối ven rìa hai đầu V = h'/3·S (Thông tư 34/2018/TT-BCT Điều 12.1c) — dùng cho hồ sơ nghiệm thu."),
                G.Step("Tab ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song → panel Mặt cắt → \"Mặt cắt\": chọn Cách tính, Mẫu bảng KL, hệ số K rồi \"Tính thử\" hoặc vẽ — bảng, nhãn trên mặt cắt, tổng trên dòng lệnh đổi theo.",
                    "ZALDELIA_LT_MATCAT", "Mặt cắt"),
                G.P("\"Bảng thông dụng\": Tên MC | Khoảng cách | Diện tích đào | Diện tích đắp | Khối lượng đào | Khối lượng đắp | Khối lượng thực bóc, xen kẽ dòng mặt cắt / dòng khoảng, 2 số lẻ, dòng Tổng, 1–2 dòng ghi chú dưới bảng. \"Bảng TT 34\": từng cặp mặt cắt theo mẫu bảng, ghi đủ căn cứ Thông tư dưới bảng."),
                G.Tip("So số với phần mềm khác: cùng cách tính chóp cụt mọi khoảng nhưng tuyến lệch góc / biên khác thì diện tích từng mặt cắt khác — dùng đúng trục, tuyến và biên của nó."),
                G.Tip("Hệ tuyến cũ dùng kiểu trung bình cộng, chênh lệch 40 % hay công thức tự nhập: mở bản vẽ là tự đổi sang kiểu gần nhất (dòng lệnh báo một dòng).") });

            // Templates are ordered column lists keyed by field codes, and the default template
            // repeats the existing columns, so tables change only after another template is
            // chosen. Field codes and button captions are quoted literally in this text. Only the
            // first and last steps pass a command name; the middle steps pass null.
            yield return new GuideTopic(Domain, "Mẫu bảng khối lượng (chọn cột theo mã trường)",
                "Mẫu = danh sách cột (nhãn · mã trường · rộng · số lẻ) cho bảng theo mặt cắt / theo mức; lưu, xuất / nhập.", new GuideBlock[] {
                G.P("Bảng theo mặt cắt (Mặt cắt, Khối lượng → đối chiếu mặt cắt, Từ MC vẽ sẵn, Cập nhật bảng) và bảng theo mức (Khối lượng, Theo mức mặt cắt, Từ MC vẽ sẵn) vẽ theo MẪU ĐANG DÙNG. Mẫu \"Mặc định ZALDELIA\" = đúng các cột hiện có — chưa chọn mẫu khác thì bảng không đổi."),
                G.Step("Tab ZALDELIA Khối lượng → Khối lượng → mục Hai bề mặt (lưới ô vuông) → panel Khối lượng 2 bề mặt → \"Mẫu bảng khối lượng\".",
                    "ZALDELIA_LT_MAUBANG", "Mẫu bảng"),
                G.Step("Chọn thẻ loại bảng (Khối lượng theo mặt cắt / theo mức / Bảng dưới mặt cắt). Bấm \"Nhân bản\" trên Mặc định ZALDELIA (hoặc \"Mới\"), đặt tên mẫu.", null, "Làm ngay"),
                G.Step("Mỗi dòng là một cột: chọn MÃ TRƯỜNG (TU_MC, KHOANG_CACH, S_DAO1, V_DAO, V_DAP, V_THUCBOC, S_THAN1, V_THAN, MUC, V_VL…), gõ NHÃN (trống = nhãn mặc định), RỘNG (× cao chữ, trống = tự động), SỐ LẺ (trống = như bảng cũ). Lên / Xuống đổi thứ tự, Xóa bỏ cột.", null, "Làm ngay"),
                G.Step("Tick \"Dùng mẫu này khi vẽ / chèn bảng\", bấm Lưu. Bảng đã có: \"Cập nhật bảng\" hoặc vẽ / chèn lại để theo mẫu mới.",
                    "ZALDELIA_LT_CAPNHATBANG", "Cập nhật bảng"),
                G.Step("Chia sẻ trong phòng: \"Xuất…\" ra tệp .json, người khác \"Nhập…\" (mẫu trùng tên được thay).", null, "Làm ngay"),
                G.Tip("Cột không có số liệu trong lần vẽ tự bỏ: V thực bóc khi chưa nhập hệ số K đắp; S / V than khi chưa khai vách / trụ vỉa; V lớp / Tấn lớp chỉ ở mặt cắt vẽ sẵn có hatch.") });

            // Level bands may not overlap. Volume in gaps or outside the list goes to a separate
            // row, so the rows still add up to the overall total. The text's example bands, 30–40,
            // 40–55 and 55–70, are 10, 15 and 15 high. The level file accepts "lower upper" pairs,
            // a numbered variant, dash-separated pairs, or one boundary level per line.
            yield return new GuideTopic(Domain, "Chia mức không đều, tệp mức",
                "Danh sách mức dưới – trên sửa tay, chia đều từ – đến – bước, mở / ghi tệp mức txt; dùng ở Khối lượng và Theo mức (mặt cắt).", new GuideBlock[] {
                G.Step("Hộp Khối lượng: dưới ô \"Chiều cao mức\" bấm \"Chia mức không đều...\". (Theo mức mặt cắt: nút \"Chia mức không đều…\" trong hộp.)",
                    "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
                G.Step("Chọn \"Chia theo danh sách mức\". Gõ từng dòng Mức dưới – Mức trên, hoặc nhập Từ mức / đến mức / bước rồi bấm \"Chia mức\" và sửa lại dải cần khác (vd 30–40, 40–55, 55–70).", null, "Làm ngay"),
                G.Step("\"Mở tệp mức…\": tệp txt mỗi dòng \"dưới trên\" (hoặc \"TT dưới trên\", \"100 - 110\"), hoặc mỗi dòng một mức ranh giới. \"Ghi tệp mức…\" lưu lại để dùng kỳ sau.", null, "Làm ngay"),
                G.Step("OK rồi tính như thường. Dải không được chồng nhau; khối lượng ở chỗ hở / ngoài danh sách ghi dòng \"Ngoài các mức đã chia\" — tổng các dòng vẫn bằng tổng chung.", null, "Làm ngay"),
                G.Step("Theo mức bằng mặt cắt: tính lại với danh sách mức (ô \"Hệ số K\" thêm cột Thực bóc = Đào − Đắp / K).",
                    "ZALDELIA_LT_KLMUCMC", "Theo mức (MC)"),
                G.Tip("Muốn quay lại bước đều: mở lại hộp chia mức, chọn \"Chia bước đều\".") });

            // Under-section table rows are listed top to bottom by code. CAO_BM expands to one row
            // per surface being drawn, and CHENH is the start-of-period height minus the
            // end-of-period height. Text and row heights are millimetres on the plot at the line
            // system's scale, colours are ACI numbers, and blank values fall back to the default
            // table.
            yield return new GuideTopic(Domain, "Bảng dưới mặt cắt tự định nghĩa",
                "Hàng: cao độ từng bề mặt / đầu kỳ / cuối kỳ / kế hoạch, chênh, khoảng cách, cao độ tại đỉnh; cao chữ, cao hàng, màu.", new GuideBlock[] {
                G.Step("Tab ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song → panel Mặt cắt → \"Mặt cắt\" → \"Tùy chọn thêm\" → thẻ \"Bảng dưới MC\".",
                    "ZALDELIA_LT_MATCAT", "Mặt cắt"),
                G.Step("Mỗi dòng một HÀNG (trên xuống dưới): mã CAO_BM (mỗi bề mặt đang vẽ một hàng), CAO_DAU / CAO_CUOI (đầu kỳ / cuối kỳ), CAO_KH (kế hoạch), CHENH (đầu − cuối kỳ), KHOANG_CACH, KC_LE (khoảng cách lẻ), DINH_DAU / DINH_CUOI và KC_DINH_… (tại các đỉnh của đường). Nhãn trống = nhãn mặc định.", null, "Làm ngay"),
                G.Step("Cao chữ, cao hàng (mm trên giấy in ở tỷ lệ hệ tuyến), màu (ACI); trống = như bảng mặc định. \"Đặt lại mặc định\" trả về bảng cũ.", null, "Làm ngay"),
                G.Step("\"Lưu thành mẫu dùng chung\" để dùng cho hệ tuyến khác (\"Nạp mẫu\"); quản lý / xuất / nhập trong \"Mẫu bảng khối lượng\". Bấm \"Chọn điểm đặt và vẽ\".", null, "Làm ngay"),
                G.Tip("Mẫu lưu theo hệ tuyến: vẽ lại / Cập nhật MC giữ nguyên. Vị trí ghi theo bước \"Ghi số mỗi (m)\" ở \"Tùy chọn thêm\" → thẻ \"Trình bày\".") });

            // The picked closed polyline sets the direction: the lowest toe draws upward, and the
            // top crest draws downward. Each bench group gives a count, a height H, an angle α and
            // a berm width; an empty group table means one group from the main fields. Berm and
            // ditch features wider in total than the bench face are skipped with a message.
            // Rerunning on the same polyline removes the old design.
            yield return new GuideTopic(Domain, "Thiết kế tầng nhiều nhóm, gờ chắn, rãnh cơ, giật cơ",
                "Nhóm tầng (số tầng, cao, góc, rộng mặt tầng), gờ chắn / rãnh cơ trái – phải – cả hai, giật cơ, vẽ lên / xuống.", new GuideBlock[] {
                G.P("Mọi số (cao tầng, góc sườn, rộng mặt tầng, kích thước gờ / rãnh / giật cơ) nhập theo hộ chiếu / thiết kế được duyệt — số trong hộp là đề xuất ZALDELIA."),
                G.Step("ZALDELIA Khối lượng → Thiết kế mỏ → mục Thiết kế → nút xổ \"Cách khác\" → \"Tầng tự động từ đáy moong\", chọn polyline kín: CHÂN tầng dưới cùng (vẽ lên) hoặc MÉP tầng trên cùng (vẽ xuống).",
                    "ZALDELIA_LT_TANG", "Thiết kế tầng"),
                G.Step("Chọn \"Hướng vẽ\". Bấm \"Nhóm tầng, gờ chắn, rãnh cơ, giật cơ...\": bảng nhóm tầng (mỗi dòng: số tầng, cao tầng H, góc α, rộng mặt tầng) — trống = một nhóm theo các ô chính.", null, "Làm ngay"),
                G.Step("Gờ chắn / rãnh cơ: chọn vị trí Trái (phía mép tầng, giáp moong) / Phải (phía chân tầng trên) / Cả hai; rộng, cao (sâu), hệ số mái m. Mặt tầng hẹp hơn tổng bề rộng thì bỏ qua và báo.", null, "Làm ngay"),
                G.Step("Giật cơ: chiều cao từ chân tầng (0 = không), độ rộng cơ, độ dốc mặt cơ (%). OK → Vẽ tầng.", null, "Làm ngay"),
                G.Tip("Gờ chắn vẽ layer TK-GO_CHAN-<kỳ>, rãnh cơ TK-RANH_CO-<kỳ> (đường có cao độ), đưa vào bề mặt thiết kế. Chạy lại trên cùng đường chọn sẽ xóa thiết kế cũ."),
                G.Tip("Có chọn bề mặt địa hình: bề mặt thiết kế ghép với địa hình (Đào), gờ / rãnh / mép / chân chỉ vẽ phần dưới địa hình, có biên khai thác TK-BIEN_KHAI_THAC-<kỳ> và khối lượng đào.") });

            // Boreholes whose trace lies within D of the section line are projected onto it, and D
            // = 0 turns this off. The suggested D is half the line spacing, so 50 m spacing gives
            // D = 25 m and each hole shows on its one or two nearest sections. The section command
            // only reads the .thgdc project.
            yield return new GuideTopic(Domain, "Lỗ khoan địa chất trên mặt cắt",
                "Chiếu lỗ khoan (dự án .thgdc) cách tuyến ≤ D lên mặt cắt lộ thiên: thân lỗ, vỉa gặp, tên lỗ.", new GuideBlock[] {
                G.Step("Có dự án lỗ khoan (tab ZALDELIA Địa chất → Lỗ khoan; tệp .thgdc cạnh bản vẽ). Lệnh Mặt cắt chỉ ĐỌC, không sửa dự án.",
                    "ZALDELIA_DC_LOKHOAN", "Lỗ khoan"),
                G.Step("Tab ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song → panel Mặt cắt → \"Mặt cắt\" → \"Tùy chọn thêm\" → thẻ \"Lỗ khoan\": nhập D (m) — lỗ khoan có thân lỗ cách tuyến ≤ D được chiếu; chọn tệp .thgdc nếu khác tệp bản vẽ đang nhớ.",
                    "ZALDELIA_LT_MATCAT", "Mặt cắt"),
                G.Step("Vẽ mặt cắt: thân lỗ (MC-LO_KHOAN), vỉa gặp nét đậm + tên vỉa, chiều dày (MC-VIA_LK), tên lỗ và khoảng lệch tuyến ở miệng lỗ; khung mở rộng tới trụ vỉa sâu nhất.", null, "Làm ngay"),
                G.Tip("D thường lấy bằng nửa khoảng cách tuyến để mỗi lỗ khoan hiện trên 1–2 mặt cắt gần nhất. Bỏ: đặt D = 0.") });

            // Lists the row codes for the haul-road longitudinal profile table and the text lines
            // under cross-sections. This final topic ends with an update command step and has no
            // tip.
            yield return new GuideTopic(Domain, "Đường mỏ: mẫu bảng trắc dọc / trắc ngang",
                "Chọn / đổi nhãn / thứ tự hàng bảng dưới trắc dọc và các dòng chữ dưới trắc ngang, cao chữ, cao hàng, màu.", new GuideBlock[] {
                G.Step("ZALDELIA Khối lượng → Thiết kế mỏ → mục Đường & vận chuyển → panel Bảng & khối lượng → phần mở rộng ▾ → \"Mẫu bảng trắc dọc / ngang\".",
                    "ZALDELIA_DM_MAUBANG", "Mẫu bảng đường mỏ"),
                G.Step("Thẻ \"Bảng trắc dọc đường mỏ\": Nhân bản Mặc định ZALDELIA, bỏ / thêm hàng (CAO_TK, CAO_TN, DAO_DAP, DOC, KC_LE, KC_CONGDON, TEN_COC, LY_TRINH, BINH_DO, F_DAO, F_DAP), đổi nhãn, thứ tự, cao chữ / cao hàng (mm).", null, "Làm ngay"),
                G.Step("Thẻ \"Chữ dưới trắc ngang\": các dòng (cọc + lý trình, cao độ TK / TN, diện tích, hoặc từng số riêng). Tick \"Dùng mẫu này\", Lưu.", null, "Làm ngay"),
                G.Step("Vẽ lại trắc dọc / trắc ngang hoặc \"Cập nhật tuyến\".",
                    "ZALDELIA_DM_CAPNHAT", "Cập nhật tuyến") });
        }
    }
}
