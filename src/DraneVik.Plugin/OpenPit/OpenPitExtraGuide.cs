/*
 * Builds the help pages for the open-pit section as four topics. They cover comparing period
 * volumes with plan, editing section vertices, updating volumes after dragging section lines, and
 * checking blast-hole burden with its 3D view. Topics assembles every page from constant text on
 * each call and keeps no state between calls. Each page pairs a title and a one-line summary with
 * an ordered list of paragraphs, steps and tips built through G. Several steps also carry a
 * command name string, such as ZALDELIA_LT_DUKIEN, that is identical to a CommandMethod name, so
 * renaming a command means editing both places.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Các bài hướng dẫn mục «Lộ thiên».</summary>
    public static class OpenPitExtraGuide
    {
        /// <summary>
        /// This shared category label is the first argument of every topic, so all four pages fall
        /// under one heading. Because it is const, its value is copied into each use at compile
        /// time, and changing it here moves all four pages together.
        /// </summary>
        private const string D = "Lộ thiên";

        /// <summary>
        /// Returns a fresh array rather than a lazy sequence, so every topic and string is built at
        /// once on each call. Pages appear in the order shown: forecast, vertex editing,
        /// dragged-line update, blasting, which is the same order as the commands in
        /// OpenPitExtraCommands. Numeric limits in the text are wording only, and nothing here
        /// checks them. For example, the dragged-line page says a sideways drag is refused when it
        /// exceeds both 5 m and 10 % of the line length. A 6 m drag on a 50 m line is refused,
        /// since 10 % is 5 m, but it is accepted on an 80 m line, where 10 % is 8 m.
        /// </summary>
        public static IEnumerable<GuideTopic> Topics()
        {
            // An implicitly typed array needs one best common type among its elements. Each inner
            // new[] therefore compiles only while G.P, G.Step and G.Tip return a shared type, and
            // adding an item built some other way can break that inference. Button and field names
            // inside the strings are wrapped in escaped quotes, and they must stay escaped or the
            // literal ends early. Steps within a page are listed in the order the user performs
            // them. The outer-row tip on the blasting page works as plain arithmetic: with a
            // smallest W_ct of 4.0 m and the default 2.5 m band, holes with W_ct up to 6.5 m count
            // as outer row.
            return new[]
            {
                new GuideTopic(D, "Dự kiến khối lượng và khoảng sai lệch",
                    "Nhập số dự kiến (kế hoạch) của kỳ + sai lệch cho phép → báo Trong khoảng / Vượt / Thiếu, lũy kế năm.",
                    new[]
                    {
                        G.P("Dùng để so khối lượng đo tính của kỳ với kế hoạch (quản lý sản xuất). Ngưỡng sai lệch do Công ty / phòng quy định — ZALDELIA không tự đặt: anh nhập tay và ghi số, ngày văn bản vào ô \"Căn cứ ngưỡng\"; để trống thì bảng / Excel ghi rõ \"chưa có căn cứ văn bản\"."),
                        G.Step("Tab ZALDELIA Khối lượng → Khối lượng → mục Nghiệm thu → panel Nghiệm thu → \"Dự kiến khối lượng\". Lần đầu tạo kỳ mới; có nhiều kỳ thì gõ tên kỳ cần mở (Moi = tạo mới).", "ZALDELIA_LT_DUKIEN", "Dự kiến khối lượng"),
                        G.Step("Đặt tên kỳ (vd Tháng 10/2026) và ngày cuối kỳ. Bảng có sẵn 4 hạng mục: Đất đá bóc, Than nguyên khai (m³ và tấn), Đất đắp; thêm dòng cho công trường / tầng nếu cần."),
                        G.Step("Số DỰ KIẾN: gõ tay theo kế hoạch, hoặc tính khối lượng từ bề mặt đầu kỳ tới bề mặt kế hoạch, lưu thành kỳ tính (Phép tính theo kỳ) rồi bấm \"→ Dự kiến\"."),
                        G.Step("Số THỰC HIỆN: chọn kỳ tính khối lượng đo (đầu kỳ → cuối kỳ) rồi bấm \"→ Thực hiện\", hoặc gõ tay. Sửa tay một số đã lấy thì nguồn số tự đổi thành \"gõ tay\"."),
                        G.Step("Chọn cách nhập ngưỡng cho từng dòng: ± % của dự kiến, ± theo đơn vị (m³ / tấn), hoặc cận dưới … cận trên. Cột KẾT LUẬN đổi ngay; KH năm (tùy chọn) để tính % hoàn thành lũy kế."),
                        G.Step("\"Chèn bảng vào bản vẽ\" (bảng + chú thích nguồn số, căn cứ, công thức + dòng ký) hoặc \"Xuất Excel…\" (có công thức để kiểm lại)."),
                        G.Tip("Lũy kế năm cộng số thực hiện cùng hạng mục (cùng tên + đơn vị) của các kỳ dự kiến cùng năm có ngày cuối kỳ trước kỳ đang mở."),
                        G.Tip("Đối chiếu số đo tính với số thống kê / số kiểm tra theo TCVN 10673:2015 mục 5.2.4 làm ở lệnh \"Đối chiếu khối lượng\" — hai bảng khác mục đích."),
                    }),
                new GuideTopic(D, "Sửa cao độ từng đỉnh trên mặt cắt",
                    "Bảng lý trình / cao độ của đường trên mặt cắt: sửa, chèn / xóa đỉnh, cộng trừ đều, sao chép đoạn, dóng + điền cao độ.",
                    new[]
                    {
                        G.Step("Tab ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song → panel Mặt cắt → \"Sửa cao độ đỉnh MC\", bấm vào đường địa hình trên mặt cắt (mặt cắt ZALDELIA) hoặc đường đầu / cuối kỳ của mặt cắt vẽ sẵn.", "ZALDELIA_LT_SUADINHMC", "Sửa cao độ đỉnh"),
                        G.Step("Hộp thoại hiện từng đỉnh: lý trình (tính từ đầu trái mặt cắt), cao độ, cao độ lúc mở, chênh, cao độ theo bề mặt đo. Sửa ô cao độ / lý trình; \"Chèn đỉnh sau dòng chọn\", \"Xóa đỉnh chọn\", \"Dán từ Excel\" (2 cột lý trình – cao độ)."),
                        G.Step("Sửa cả đoạn: nhập lý trình từ … đến …, rồi \"Áp ΔZ\" (cộng / trừ đều) hoặc \"Sao chép\" phần đó từ đường khác (vd lấy đường đầu kỳ cho phần chưa khai thác)."),
                        G.Step("\"Xem trên hình\": hộp thoại đóng tạm, đường mới hiện màu xanh lơ trên mặt cắt; Enter để quay lại. Tick \"Dóng + điền cao độ\" nếu cần ghi cao độ các đỉnh. Bấm \"Ghi\"."),
                        G.P("Mặt cắt ZALDELIA: đường sửa tay được lưu trong hệ tuyến — KHÔNG sửa bề mặt / điểm đo. Vẽ lại / cập nhật mặt cắt vẫn giữ; diện tích và khối lượng theo mặt cắt tính theo đường đã sửa; chú thích bảng khối lượng ghi \"hiệu chỉnh tay\". Dòng dưới tiêu đề mặt cắt chỉ ghi khi kiểu trình bày tick \"Ghi chú kế hoạch / hiệu chỉnh tay\" (có sẵn ở kiểu \"Đầy đủ để kiểm\"). Nút \"Bỏ hiệu chỉnh\" trả về đường theo bề mặt."),
                        G.P("Mặt cắt vẽ sẵn: sửa thẳng polyline (trục cao độ đọc từ thước như ZALDELIA_LT_KLMCVE; không đọc được thì bấm 1 điểm biết cao độ và gõ cao độ). Sửa xong chạy lại \"Từ MC vẽ sẵn\" → Tính lại."),
                        G.Tip("Đường kế hoạch trên mặt cắt sửa bằng \"Sửa đỉnh kế hoạch\" (ZALDELIA_LT_SUAKH) ở panel Kế hoạch trên MC."),
                    }),
                new GuideTopic(D, "Kéo đỉnh trên mặt cắt rồi cập nhật khối lượng",
                    "Kéo grip cho đầu kỳ / cuối kỳ trùng nhau ngay trên mặt cắt, một lệnh vẽ lại mặt cắt và bảng khối lượng; Bám tự cho trùng chỗ lệch nhỏ.",
                    new[]
                    {
                        G.P("Dùng khi xem mặt cắt thấy đường đầu kỳ và cuối kỳ lệch nhau chút ít ở phần chưa khai thác (do điểm đo hai kỳ khác nhau) làm khối lượng ảo."),
                        G.Step("Bấm vào đường địa hình trên mặt cắt (mặt cắt vẽ bằng ZALDELIA) để hiện grip, kéo các đỉnh cho trùng đường kia (bắt điểm Endpoint / Nearest). Sửa bao nhiêu mặt cắt cũng được. Đỉnh kéo vượt đỉnh bên cạnh thì ZALDELIA tự bỏ đỉnh bị vượt và báo số đỉnh đã bỏ; kéo ngang quá xa (hơn 5 m và hơn 10 % chiều dài đường) thì không nhận, phải kéo lại."),
                        G.Step("Tab ZALDELIA Khối lượng → Khối lượng → mục Mặt cắt song song → panel Mặt cắt → \"Cập nhật theo đường kéo\". Chọn các đường vừa kéo, hoặc Enter = ZALDELIA tự tìm mọi đường đã kéo trong bản vẽ. Chỉ cần chọn 1 đường của mặt cắt: các đường đã kéo khác trên cùng mặt cắt đó cũng được nhận.", "ZALDELIA_LT_NHANMC", "Cập nhật theo đường kéo"),
                        G.Step("ZALDELIA lưu đường đã kéo vào hệ tuyến (như Sửa cao độ đỉnh — không sửa bề mặt / điểm đo), vẽ lại các mặt cắt đó: diện tích đào / đắp, ô số liệu; bảng khối lượng theo mặt cắt trên bản vẽ tự cập nhật, chú thích bảng ghi \"hiệu chỉnh tay\", dòng lệnh báo tổng khối lượng mới."),
                        G.Step("Không muốn kéo tay: ở bước chọn gõ B (Bám) để bật, rồi chọn đường cần bám và nhập độ lệch tối đa (vd 0,1 m). Đoạn nào lệch đường kia không quá chừng đó thì lấy đúng theo đường kia (kể cả các đỉnh), đoạn lệch hơn (phần đã khai thác) giữ nguyên. Chọn cả đầu kỳ lẫn cuối kỳ thì cuối kỳ bám vào đầu kỳ. Bám được nhớ cho lần sau; muốn tắt: gõ B lần nữa, hoặc gõ T (Tat) ở câu hỏi độ lệch."),
                        G.Tip("Kéo xong muốn xem lại từng số: \"Sửa cao độ đỉnh MC\" mở bảng theo đúng hình đã kéo, cột \"lúc mở\" là đường đang lưu. Bỏ hết hiệu chỉnh: nút \"Bỏ hiệu chỉnh\" trong bảng đó."),
                        G.Tip("Hai đỉnh đã kéo vượt qua nhau (đường quay ngược) hoặc kéo ra ngoài khung mặt cắt thì đường đó bị bỏ qua, dòng lệnh báo mặt cắt nào để kéo lại."),
                    }),
                new GuideTopic(D, "Nổ mìn — đường cản W từng lỗ và xem 3D",
                    "W chân tầng, khoảng cách tới mép tầng, W nhỏ nhất dọc sườn; vẽ W, bảng, Excel, cửa sổ 3D.",
                    new[]
                    {
                        G.P("Kiểm tra hình học bãi nổ trước khi nạp: lỗ hàng ngoài cách chân tầng (W_ct) và mép tầng (c) bao nhiêu, sườn tầng có chỗ lồi làm đường cản nhỏ hơn không. Khoảng cho phép (W nhỏ nhất / lớn nhất, c nhỏ nhất, chiều dài bua) lấy theo hộ chiếu khoan nổ mìn được duyệt — nhập tay và ghi căn cứ; ZALDELIA không tự đặt số."),
                        G.Step("Chuẩn bị: bãi nổ thiết kế (tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → \"Lưới lỗ khoan\") hoặc tệp lỗ thực tế (Tên X Y Z cao độ miệng lỗ); đường mép tầng và chân tầng (polyline 3D, hoặc polyline 2D + bề mặt đo).", "ZALDELIA_TD_KHOANNO", "Lưới lỗ khoan"),
                        G.Step("ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → \"Đường cản W\". Chọn bãi nổ (hoặc \"Lấy lỗ thực tế…\"), bấm \"Chọn mép tầng…\", \"Chọn chân tầng…\", chọn bề mặt đo nếu có.", "ZALDELIA_LT_DUONGCAN", "Đường cản W"),
                        G.Step("Nhập khoảng cho phép (để trống = chỉ tính số, không kết luận) và căn cứ. Bảng hiện từng lỗ: c, W_ct, H, α, H·cotgα + c (để soát), W dọc sườn, kết luận. Gõ \"W đo tay\" cho lỗ đo thực địa để thay số tính."),
                        G.Step("\"Vẽ W lên bản vẽ\" (đoạn W + nhãn, xanh đạt / đỏ không đạt / vàng chưa nhập khoảng, layer TK-NO_MIN_W), \"Chèn bảng\", \"Xuất Excel…\"."),
                        G.Step("\"Xem 3D\": lỗ khoan thành ống từ miệng tới đáy theo góc nghiêng, màu theo kết luận; mép / chân tầng; bề mặt tầng mờ (kiểu Solid hoặc Tô màu như cửa sổ Xem 3D). Rê chuột lên lỗ để xem tên và W.", "ZALDELIA_LT_NOMIN3D", "Xem 3D bãi nổ"),
                        G.Tip("Không biết số hàng (lỗ thực tế): lỗ có W_ct ≤ W_ct nhỏ nhất + \"dải hàng ngoài\" (mặc định 2,5 m) được coi là hàng ngoài. Chỉ hàng ngoài được kiểm."),
                        G.Tip("W dọc sườn chỉ dùng để kết luận khi đã nhập chiều dài bua l_b (dò đoạn cột thuốc); không nhập thì sát miệng lỗ nó gần bằng c, chỉ để xem."),
                    }),
            };
        }
    }
}
