/*
 * Supplies one help topic as stateless data. Topics() builds a new one-element array on every
 * call, passing a category, a title, a one-line summary and an ordered array of content blocks to
 * the GuideTopic constructor. The blocks come from G.P, G.Step and G.Tip. Steps carry a command
 * name, a button label, or both, and the array order is the order in which the walkthrough
 * presents them.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Cẩm nang lộ thiên: hào kế hoạch (chân hào dốc tới giao tuyến)</summary>
    public static class TrenchGuide
    {
        /// <summary>
        /// Category label passed as the first GuideTopic argument; keeping it in a constant means
        /// any further topic added to the array below uses the same string.
        /// </summary>
        private const string D = "Lộ thiên";

        /// <summary>
        /// Returns a fresh array each call, so no caller can alter a list another caller holds.
        /// Step order carries a dependency: the planned-bench command comes before the trench
        /// command because the trench is merged onto that period's bench surface. Two steps use
        /// only a button label and no command. The tips cover re-running with the same toe line,
        /// which replaces the earlier set, and the dash-prefixed command-line variant, which skips
        /// the dialog.
        /// </summary>
        public static IEnumerable<GuideTopic> Topics() => new[]
        {
            new GuideTopic(D, "Hào kế hoạch — chân hào dốc tới giao tuyến",
                "Một mép chân hào + cos đầu / cuối (hoặc độ dốc) + B + α → chân bên kia, giao tuyến, taluy, bề mặt kế hoạch, khối lượng.",
                new[]
                {
                    G.P("Hào (đường lên xuống tầng, hào mở vỉa) có đáy dốc: cos đáy đổi dọc tuyến. Chỉ cần vẽ MỘT mép chân hào trên bình đồ — ZALDELIA lùi ra chân bên kia theo chiều rộng lòng hào B, kéo hai sườn theo góc α lên tới địa hình đầu kỳ, giao tuyến chính là biên đào của hào."),
                    G.Step("Có bề mặt địa hình đầu kỳ (Tạo bề mặt). Nếu kỳ này có tầng kế hoạch thì chạy Bờ tầng KH trước — hào sẽ ghép chung vào bề mặt đó.",
                        command: "ZALDELIA_LT_BOTANG", button: "Bờ tầng KH"),
                    G.Step("Vẽ một mép chân hào bằng polyline hở (2D hoặc 3D) từ đầu tới cuối hào. Cần cos riêng ở vài chỗ thì thêm đỉnh và gõ cos bằng \"Đỉnh & cos\".",
                        command: "ZALDELIA_TD_DINHCOS", button: "Đỉnh & cos"),
                    G.Step("ZALDELIA Khối lượng → Thiết kế mỏ → mục Thiết kế → nút xổ \"Cách khác\" → \"Hào KH\" (hoặc gõ ZALDELIA_LT_HAO). Chọn đường chân hào, bấm GẦN ĐẦU HÀO (đầu lấy cos đầu); rồi bấm một điểm về phía lòng hào.",
                        command: "ZALDELIA_LT_HAO", button: "Hào KH"),
                    G.Step("Hộp thoại: bề mặt địa hình đầu kỳ; cách lấy cos — cos đầu + cos cuối (nội suy đều theo chiều dài), cos đầu + độ dốc i ‰ (dương = đi lên), hoặc theo cos sẵn của đường; chiều rộng lòng hào B; góc sườn α; kỳ. Dòng dưới ô cos báo luôn chiều dài, chênh cao, độ dốc / cos cuối.",
                        button: "Làm ngay"),
                    G.Step("ZALDELIA vẽ: 2 chân hào là polyline 3D giữ cos (KH-CHAN_HAO-<kỳ>), giao tuyến với mặt nền (KH-BIEN_KHAI_THAC-<kỳ>), vạch taluy, nhãn cos đầu / cuối và độ dốc; dựng bề mặt \"KH hào <kỳ>\" và báo khối lượng đào.",
                        button: "Làm ngay"),
                    G.Step("Mặt cắt dọc / ngang hào, bảng khối lượng: Khối lượng — hộp đã chọn sẵn Trước = địa hình đầu kỳ, Sau = \"KH hào <kỳ>\"; khoảng cách mặt cắt chọn khi tạo hệ tuyến.",
                        command: "ZALDELIA_LT_KHOILUONG", button: "Khối lượng"),
                    G.Tip("Một kỳ vẽ được nhiều hào: mỗi lần chạy với một đường chân, tất cả chung bề mặt \"KH hào <kỳ>\". Sửa đường chân rồi chạy lại cùng đường thì thay bộ cũ."),
                    G.Tip("Có bề mặt Bờ tầng KH cùng kỳ thì hào ghép trên đó (tick sẵn trong hộp thoại): bề mặt \"KH hào <kỳ>\" là bề mặt kế hoạch cuối cùng gồm cả tầng lẫn hào. Chạy lại Bờ tầng KH thì bề mặt hào tự dựng lại ở lần dùng sau."),
                    G.Tip("Đoạn đáy hào cao hơn mặt nền (hào ra khỏi núi, đi qua chỗ trũng) chỉ tính đào — ZALDELIA báo chiều dài đoạn đó, chưa đắp nền hào."),
                    G.Tip("Nối 2 đường rời thành một: \"Nối polyline 3D\" (ZALDELIA_TD_NOI3D). Offset đường 3D một khoảng rồi cộng cos: \"Dời song song 3D\" (ZALDELIA_TD_OFFSET3D)."),
                    G.Tip("Bản dòng lệnh -ZALDELIA_LT_HAO không mở hộp thoại: hỏi lần lượt cách lấy cos, cos đầu / cuối hoặc độ dốc, B, α, kỳ (Enter = giữ thiết lập đã lưu).")
                })
        };
    }
}
