/*
 * Supplies the help topic on designing a working bench from one drawn line. Topics lazily yields
 * one GuideTopic built from a category label, a title, a one-line summary and an ordered array of
 * blocks. The block order is the order a user works in: create the terrain surface, draw the line,
 * run the bench command, fill in the dialog, build the bench, then review volumes, followed by
 * tips on multiple benches, line direction and other methods.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;
using static DraneVik.Plugin.UI.G;

namespace DraneVik.Plugin.Features.OpenPit;

public static class BenchPlanGuide
{
    /// <summary>
    /// Category label passed first to every topic here, kept as one constant so each topic gets the
    /// identical string.
    /// </summary>
    private const string D = "Lộ thiên";

    /// <summary>
    /// As an iterator this builds nothing until it is enumerated, and every enumeration constructs
    /// a fresh GuideTopic and block array.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics()
    {
        // Steps that name a command pass its command string with a button label; the dialog and
        // build steps pass null for the command and reuse the label of the action inside the
        // dialog.
        yield return new GuideTopic(
            D, "Thiết kế tầng — từ một đường mặt tầng tới biên trên, biên dưới",
            "Vẽ 1 đường (vd 3DPOLY nối 2 điểm có cos), nhập B, cos, H, α, đai → ZALDELIA đào / đắp tới địa hình.",
            new GuideBlock[]
            {
                P("Tầng là mặt bằng rộng B xẻ vào sườn núi để đi lại / khai thác: phía núi đào, sườn taluy đi LÊN tới địa hình (giao tuyến trên = biên trên); phía trũng đắp, sườn đi XUỐNG tới địa hình (giao tuyến dưới = biên dưới). Mặt tầng có thể bằng hoặc dốc dọc tuyến."),
                Step("Có bề mặt địa hình đầu kỳ (Tạo bề mặt).", "ZALDELIA_LT_TAO", "Tạo bề mặt"),
                Step("Vẽ đường mặt tầng bằng polyline hở — thường là 3DPOLY nối 2 điểm có cos (mép tầng đầu và cuối). Thêm đỉnh / gõ cos ở giữa bằng \"Đỉnh & cos\".", "ZALDELIA_TD_DINHCOS", "Đỉnh & cos"),
                Step("ZALDELIA Khối lượng → Thiết kế mỏ → mục Thiết kế → \"Thiết kế tầng\". Chọn đường.", "ZALDELIA_LT_TANGKH", "Thiết kế tầng"),
                Step("Hộp thoại — Mặt tầng: bề mặt địa hình đầu kỳ; đường đã chọn là MÉP mặt tầng (B lùi về phía núi, ZALDELIA tự nhận phía núi theo địa hình) hay TIM mặt tầng (B/2 mỗi bên); bề rộng B; cos mặt tầng — theo cos sẵn của đường (3DPOLY), cos cố định, cos đầu + cos cuối, hoặc cos đầu + độ dốc i ‰. Dòng dưới báo chiều dài, chênh cao, độ dốc.", null, "Làm ngay"),
                Step("Đào / đắp: Kiểu \"Đào + đắp\" (ZALDELIA tự đào chỗ núi cao hơn mặt tầng, đắp chỗ trũng), \"Chỉ đào\" hoặc \"Chỉ đắp\"; phía đào và phía đắp mỗi bên có chiều cao tầng H, góc taluy α, đai bảo vệ (đai = 0: một mặt taluy liền tới địa hình).", null, "Làm ngay"),
                Step("Bấm \"Dựng tầng\". ZALDELIA vẽ mép / chân tầng (KH-MEP_TANG / KH-CHAN_TANG-<kỳ>, polyline 3D giữ cos), vạch taluy, biên trên (KH-BIEN_KHAI_THAC-<kỳ>), biên dưới (KH-BIEN_DAP-<kỳ>), nhãn cos đầu / cuối và độ dốc; dựng bề mặt kế hoạch \"KH tầng <kỳ>\" và báo khối lượng đào, đắp.", null, "Làm ngay"),
                Step("Mặt cắt, bảng khối lượng: Khối lượng — đã chọn sẵn Trước = địa hình đầu kỳ, Sau = \"KH tầng <kỳ>\".", "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
                Tip("Một kỳ thiết kế được nhiều tầng: mỗi lần chạy với một đường, ZALDELIA dựng lại chung cả kỳ (chỗ hai tầng chồng nhau lấy chỗ đào sâu hơn / đắp cao hơn). Sửa đường rồi chạy lại cùng đường thì hộp thoại mở đúng số liệu cũ của tầng đó và thay bộ cũ; xóa đường thì lần chạy sau bỏ tầng đó."),
                Tip("Cos lấy ở đầu tuyến = đỉnh vẽ đầu tiên của đường; tick \"Đảo đầu / cuối tuyến\" nếu đường vẽ ngược."),
                Tip("Các cách vẽ tầng khác (từ mép / chân vẽ sẵn nhiều cos, rải N tầng — offset + gán cos, hào kế hoạch, tầng từ đáy moong) ở nút \"Cách khác ▾\" — so các cách ở bài \"Bờ tầng: chọn cách nào?\"."),
            });
    }
}
