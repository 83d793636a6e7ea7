/*
 * Builds the single guide topic that compares the five ways of drawing planned benches, as an
 * ordered list of headings, paragraphs, command steps and tips. Each method section ends with an
 * optional hands-on lesson from Learn, which gives null when that lesson's feature gate is closed.
 * Those nulls are dropped before the topic is built, so a closed lesson simply vanishes and leaves
 * no gap. The topic is produced lazily, so the gates are checked each time the sequence is
 * enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>"Bờ tầng: chọn cách nào?" — chỉ hướng 5 cách vẽ bờ tầng kế hoạch. Mọi cách ra cùng một loại
/// kết quả.</summary>
public static class BenchChooseGuide
{
    /// <summary>
    /// Category label passed as the first GuideTopic argument, kept private while Title stays
    /// public.
    /// </summary>
    private const string D = "Lộ thiên";
    public const string Title = "Bờ tầng: chọn cách nào?";

    /// <summary>
    /// Returns null rather than a block so that a closed lesson can sit inline in the details list
    /// and be filtered out later.
    /// </summary>
    private static GuideBlock? Learn(string lessonKey, string title)
    {
        // The gate key is the lesson key with a "hoc-" prefix: lesson "TK3" checks "hoc-TK3", and
        // if it is closed, no lesson step appears under method 3.
        if (!Core.FeatureGate.FeatureOpen("hoc-" + lessonKey)) return null;
        // The command string is "ZALDELIA_HOC_BAI" followed by a space and the lesson key, for
        // example "ZALDELIA_HOC_BAI TK1", so the key reaches the command as its argument.
        return G.Step($"Học thực hành trên moong demo: {title}.", "ZALDELIA_HOC_BAI " + lessonKey, "Học thực hành");
    }

    /// <summary>
    /// An iterator, so none of this body runs, and no feature gate is checked, until a caller
    /// enumerates the result. Each new enumeration rebuilds the list and checks the gates again.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics()
    {
        // Typed with nullable blocks only to hold Learn's possible nulls. Entry order is display
        // order: five method sections, then the shared follow-up steps, then the tips.
        var details = new List<GuideBlock?>
        {
            G.P("ZALDELIA có 5 cách vẽ bờ tầng kế hoạch. Cách nào cũng ra cùng một loại kết quả — mép / chân tầng là polyline 3D giữ cos, vạch taluy, biên khai thác, bề mặt kế hoạch ghép địa hình — để sau đó làm mặt cắt, khối lượng, Xem 3D như nhau. Chọn theo cái anh/chị đang có trong tay:"),

            // ---- 1. 1 đường mặt tầng ----
            G.H("1. Có 1 đường mặt tầng (tầng mở vào sườn núi, tầng vận chuyển) → Thiết kế tầng"),
            G.P("Đầu vào: 1 polyline hở — thường là 3DPOLY nối 2 điểm có cos; nhập B, cos (bằng hoặc dốc), H, α, đai. Ra: đào phía núi tới biên trên, đắp phía trũng tới biên dưới, khối lượng đào / đắp. Hợp: mở tầng mới, nền đường, bãi tập kết."),
            G.Step("Thiết kế tầng.", "ZALDELIA_LT_TANGKH", "Thiết kế tầng"),
            Learn("TK1", "Thiết kế tầng từ một đường"),

            // ---- 2. 1 đường bờ công tác ----
            G.H("2. Có 1 đường bờ công tác (vỉa xoải, moong chỉ có 1 bờ) → Rải N tầng (offset + gán cos)"),
            G.P("Đầu vào: 1 đường HỞ hoặc kín — 3DPOLY dốc theo vỉa thì mỗi tầng rải ra dốc theo đúng cos từng đỉnh ± H (không ép về 1 cos). Nhập số tầng, H, bề rộng mặt tầng, góc taluy, hướng (lên / xuống). Ra: N đường mép / chân tầng; sau đó Bờ tầng KH dựng taluy + bề mặt; kéo grip sửa mép rồi Cập nhật KH."),
            G.Step("Rải N tầng (nút \"Cách khác ▾\").", "ZALDELIA_LT_RAITANG", "Rải tầng"),
            Learn("TK2", "Rải N tầng một bờ (vỉa xoải)"),

            // ---- 3. đã vẽ sẵn bờ ----
            G.H("3. Đã vẽ sẵn các mép / chân tầng (moong kín, nhiều tầng) → Bờ tầng từ mép / chân vẽ sẵn"),
            G.P("Đầu vào: các đường mép / chân tầng đã vẽ (LWPOLYLINE có Elevation hoặc 3DPOLY dốc), kín hoặc hở. Ra: taluy, biên khai thác, bề mặt kế hoạch ghép địa hình; sửa đường rồi Cập nhật KH là cả kỳ dựng lại, taluy tự vẽ lại."),
            G.Step("Bờ tầng KH (nút \"Cách khác ▾\" → Bờ tầng từ mép / chân vẽ sẵn).", "ZALDELIA_LT_BOTANG", "Bờ tầng KH"),
            G.Step("Sau khi sửa đường: Cập nhật KH.", "ZALDELIA_LT_CAPNHATKH", "Cập nhật KH"),
            Learn("TK3", "Bờ tầng từ mép vẽ sẵn (moong kín)"),

            // ---- 4. đáy moong ----
            G.H("4. Có đáy moong (thiết kế kết thúc) → Tầng tự động từ đáy moong"),
            G.P("Đầu vào: 1 polyline kín đáy moong (hoặc mép trên cùng đi xuống). Nhập nhóm tầng (cao, góc sườn, rộng mặt tầng), gờ chắn / rãnh cơ, giật cơ. Ra: các tầng lên tới địa hình, taluy, nhãn mức, bề mặt thiết kế ghép Đào, biên khai thác, khối lượng đào."),
            G.Step("Tầng tự động (nút \"Cách khác ▾\").", "ZALDELIA_LT_TANG", "Tầng tự động"),
            Learn("TK4", "Tầng tự động từ đáy moong"),

            // ---- 5. hào ----
            G.H("5. Cần hào dốc (hào mở vỉa, hào vận chuyển) → Hào KH"),
            G.P("Đầu vào: chân hào (polyline, cos đầu + dốc). Ra: đáy hào, taluy 2 bên lên tới giao tuyến với địa hình, bề mặt hào. Đường mỏ lên rồi xuống: vẽ tim 3DPOLY theo cos → tạo tuyến, đường đỏ tự lấy theo cos tim → Đường 3D."),
            G.Step("Hào KH (nút \"Cách khác ▾\").", "ZALDELIA_LT_HAO", "Hào KH"),
            G.Step("Đường mỏ ra 3D.", "ZALDELIA_DM_3D", "Đường 3D"),
            Learn("TK5", "Hào KH + đường mỏ 3D lên rồi xuống"),

            // ---- sau khi có bờ ----
            G.H("Sau khi có bờ tầng — làm như nhau cho mọi cách"),
            G.Step("Khối lượng: Trước = hiện trạng, Sau = bề mặt kế hoạch.", "ZALDELIA_LT_KHOILUONG", "Khối lượng"),
            G.Step("Mặt cắt: Bề mặt trước = hiện trạng, Bề mặt sau = kế hoạch.", "ZALDELIA_LT_MATCAT", "Mặt cắt"),
            G.Step("Xem 3D bề mặt kế hoạch.", "ZALDELIA_LT_XEM3D", "Xem 3D"),

            G.Tip("Cos dốc: đường 3DPOLY có cos khác nhau ở các đỉnh thì ZALDELIA giữ cos từng đỉnh (Rải tầng, Bờ tầng KH, Cập nhật KH, taluy tự vẽ lại). LWPOLYLINE chỉ có 1 cos (Elevation) — muốn dốc thì vẽ 3DPOLY hoặc dùng \"Đỉnh & cos\" (ZALDELIA_TD_DINHCOS)."),
            G.Tip("Một kỳ kế hoạch được ghép nhiều cách: vd Tầng tự động cho moong chính + Rải tầng cho bờ công tác + Hào KH — mỗi lần dựng lại chung cả kỳ.")
        };
        // OfType<GuideBlock>() drops the null entries from closed lessons, so the topic's block
        // list has no nulls. Exactly one topic is yielded.
        yield return new GuideTopic(D, Title, "So 5 cách: Thiết kế tầng · Rải N tầng · Bờ tầng từ mép vẽ sẵn · Tầng tự động · Hào KH", details.OfType<GuideBlock>().ToList());
    }
}
