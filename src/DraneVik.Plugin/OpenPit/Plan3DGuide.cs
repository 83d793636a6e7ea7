/*
 * Supplies the open-pit help content for drawing 3D plan surfaces as a lazily yielded sequence of
 * guide topics. Topics returns a single GuideTopic built from the shared category string D, a
 * title, a one-line summary and an ordered array of entries. The summary traces the chain: opening
 * terrain, 3D lines with vertex elevations, bench spreading, intersection with the terrain, then
 * contours and 3D faces by region. Each step entry pairs a Vietnamese instruction with a ZALDELIA_
 * command name and a short button label, and the tips at the end warn about rerunning commands.
 * The class holds no state.
 */
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Hướng dẫn: vẽ kế hoạch 3D — từ địa hình đầu kỳ tới bề mặt kế hoạch.</summary>
public static class Plan3DGuide
{
    /// <summary>
    /// Category text passed as the first argument of the topic below; it is kept as one constant so
    /// any further topic added to this class uses exactly the same spelling.
    /// </summary>
    const string D = "Lộ thiên";

    /// <summary>
    /// Because this is an iterator, nothing is built until the caller enumerates. Each enumeration
    /// creates a new GuideTopic and a new entry array, so a caller that needs one stable instance
    /// has to keep the result itself.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics()
    {
        // The entry array reads top to bottom as the workflow. It starts with surface setup and
        // TIN repair, then gives lines their elevations (assign from surface, constant slope, per
        // vertex, whole line). Next come bench spreading and the bench-wall intersection that
        // yields the plan surface and volumes, then display-only commands (contours at chosen
        // elevations, 3D faces by region, 3D view), and last the sloped-bench design. The command
        // names are plain string literals, so renaming a command elsewhere is not caught by the
        // compiler here.
        yield return new GuideTopic(D,
            "Vẽ kế hoạch 3D — từ địa hình đầu kỳ tới bề mặt kế hoạch",
            "Địa hình đầu kỳ → đường 3D, đỉnh và cos → rải tầng → giao tuyến với địa hình → đồng mức, mặt 3D theo vùng.",
            new[]
            {
                G.P("Thứ tự làm việc khi vẽ kế hoạch 3D lộ thiên (bờ tầng, hào, mặt tầng) trên bình đồ: mỗi bước một lệnh, bước nào đã có thì bỏ qua."),

                G.Step("Có bề mặt địa hình đầu kỳ: ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → Tạo bề mặt (đã có thì bỏ qua).",
                       "ZALDELIA_LT_TAO", "Tạo bề mặt"),
                G.Step("Tam giác nối sai (ngang qua mép tầng): nút xổ \"Sửa TIN\" → \"Lật cạnh tam giác\", bấm vào cạnh sai.",
                       "ZALDELIA_LT_LATCANH", "Lật cạnh"),
                G.Step("Đường vẽ 2D cần cao độ: \"Gán cao độ\" lấy cao độ theo bề mặt; đường có Elevation đổi sang 3DPOLY bằng \"Đổi kiểu đường\" (ZALDELIA Tiện ích).",
                       "ZALDELIA_LT_GANCAO", "Gán cao độ"),
                G.Step("Đường dốc đều (đáy hào, đường lên tầng): ZALDELIA Bản đồ → Bản đồ → mục Ký hiệu & biên tập → panel Sửa bản đồ số → \"Đường theo độ dốc\" — từ một điểm có cao độ, nhập độ dốc ‰ / % / độ.",
                       "ZALDELIA_TD_DUONGDOC", "Đường theo độ dốc"),
                G.Step("Thêm đỉnh và gõ cos từng đỉnh: cùng panel → \"Đỉnh & cos\". Chọn đường rồi bấm liên tục lên đường: mỗi lần bấm thêm một đỉnh, cos tự nội suy giữa 2 đỉnh kề — không phải Enter. Bấm sát đỉnh có sẵn thì ZALDELIA hỏi cos để sửa. G (Gocos) trước lần bấm = gõ cos cho đỉnh mới đó. C (Chiadeu) = gõ bước (vd 5 m) → Enter chia cả đường, hoặc bấm điểm đầu + điểm cuối để chia một khúc; đỉnh cũ giữ nguyên. D (Doiduong) = sang đường khác không thoát lệnh; H (Hoantac) lùi một lần bấm / một lần chia. Trong lệnh ZALDELIA tạm tắt bắt điểm (OSNAP) để chỗ bấm không bị kéo sang đối tượng khác — thoát lệnh tự bật lại. Polyline 2D gõ cos khác thì ZALDELIA tự đổi sang 3DPOLY.",
                       "ZALDELIA_TD_DINHCOS", "Đỉnh & cos"),
                G.Step("Đổi cos cả đường (đồng mức, đường cùng cos): nút xổ \"Đồng mức\" của panel Sửa bản đồ số → \"Đổi cos đường\". Gõ cos mới, hoặc C (Cộng thêm) ±Δ; cos mới bỏ qua đường dốc để không làm phẳng nhầm. Nối 2 đoạn đồng mức: \"Nối đồng mức\".",
                       "ZALDELIA_TD_COSDUONG", "Đổi cos đường"),

                G.Step("Rải nhiều tầng liên tiếp từ một đường (hở = một bờ công tác khi vỉa xoải, hoặc kín): ZALDELIA Khối lượng → Thiết kế mỏ → mục Thiết kế → nút xổ \"Cách khác\" → \"Rải N tầng (offset + gán cos)\". Đường gốc là 3DPOLY dốc thì mỗi tầng ra 3DPOLY dốc theo cos từng đỉnh ± H (không ép về một cos). Chọn đường mép / chân, bấm về phía rải tầng; T (Thông số) để đổi chiều cao H, góc sườn α, bề rộng mặt tầng B, số tầng, lên / xuống. Đường ra có cao độ trên layer TK-MEP_TANG / TK-CHAN_TANG-<kỳ>.",
                       "ZALDELIA_LT_RAITANG", "Rải tầng"),
                G.Step("Giao tuyến với địa hình đầu kỳ + bề mặt kế hoạch + khối lượng: \"Cách khác\" → \"Bờ tầng từ mép / chân vẽ sẵn\" (Rải tầng hỏi chạy luôn ở cuối lệnh). Chọn các đường mép (hoặc chân), chọn địa hình đầu kỳ, H và α — ZALDELIA kéo sườn tới địa hình, vẽ biên khai thác (giao tuyến) và tính khối lượng.",
                       "ZALDELIA_LT_BOTANG", "Bờ tầng KH"),

                G.Step("Vẽ riêng đường đồng mức tại cos cần xem: ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Hiển thị → nút xổ \"Đồng mức\" → \"Đồng mức theo cos\". Gõ 47.5 hoặc 40,45,47.5 hoặc dải 40:60:5; Enter = cả bề mặt, hoặc chọn polyline kín giới hạn.",
                       "ZALDELIA_LT_DMCOS", "Đồng mức theo cos"),
                G.Step("Mặt 3D chỉ vùng đang làm cho file nhẹ: panel Hiển thị → nút xổ \"Mặt 3D\" → \"Mặt 3D theo vùng\". Bấm một polyline kín là vẽ ngay; C (Cửa sổ) = 2 góc, N (Nhiều) = chọn nhiều polyline, K (Kiểu) = tam giác hay lưới ô vuông bước d. Chạy lại thay mặt vùng cũ; ranh giới bề mặt không đổi.",
                       "ZALDELIA_LT_MAT3DVUNG", "Mặt 3D theo vùng"),
                G.Step("Xoay xem mô hình, so các kỳ: \"Xem 3D\".",
                       "ZALDELIA_LT_XEM3D", "Xem 3D"),
                G.Step("Tầng có mặt dốc dọc (đường lên xuống tầng), tầng xẻ sườn núi: cùng mục Thiết kế → \"Thiết kế tầng\". Chọn một đường mép (hoặc tim) mặt tầng — vd 3DPOLY nối 2 điểm có cos — nhập bề rộng B, cos (cos sẵn / cố định / đầu + cuối / độ dốc ‰), H · α · đai phía đào và phía đắp — ZALDELIA đào tới địa hình (biên trên), đắp tới địa hình (biên dưới), dựng bề mặt \"KH tầng <kỳ>\" và báo khối lượng.",
                       "ZALDELIA_LT_TANGKH", "Thiết kế tầng"),

                G.Tip("Nối 2 đường rời thành một (mép tầng, chân hào): panel Sửa bản đồ số → \"Nối polyline 3D\" (ZALDELIA_TD_NOI3D). Offset đường 3D một khoảng rồi cộng cos: \"Dời song song 3D\" (ZALDELIA_TD_OFFSET3D)."),
                G.Tip("Đồng mức theo cos và mặt 3D theo vùng không tự vẽ lại khi Cập nhật bề mặt — bề mặt đổi thì chạy lại lệnh (cùng cos / cùng vùng là thay bộ cũ)."),
                G.Tip("Rải tầng chạy lại không xóa bộ cũ — muốn làm lại thì U (hoàn tác) hoặc xóa đường trên layer TK-…-<kỳ>."),
            });
    }
}
