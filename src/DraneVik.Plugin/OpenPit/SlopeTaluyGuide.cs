/*
 * Supplies the built-in help content for two open-pit drafting tools as plain data: downhill slope
 * arrows drawn over a terrain surface, and configurable bench slope hatching between crest and toe
 * lines. Topics() returns both entries. Each entry is built from a category value, a title, a
 * one-line summary and an ordered array of paragraphs, steps, tips and warnings created through
 * calls on G. Some steps also pass a command name and a RunLabel alongside their text. Nothing
 * here holds state or runs drawing code; the text is the whole content.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Hướng dẫn mũi tên hướng dốc và ký hiệu taluy nhiều tham số.</summary>
    public static class SlopeTaluyGuide
    {
        /// <summary>
        /// This is passed as the first argument of both topics, so the two pages share one category
        /// value. Editing it changes that argument for both pages at once, not for a single page.
        /// </summary>
        const string D = "Lộ thiên";

        /// <summary>
        /// A new array is built on every call, so each caller gets its own topic instances,
        /// returned in the order listed. The text states its rules with numbers. An arrow set to 6
        /// mm of paper at a 1:1000 scale is 6 m long; in proportional mode a gentler slope shortens
        /// it, but not below 30 %, so never under 1.8 m. The default class breaks 5; 15; 30 split
        /// slopes into four classes, so the default colour list 3; 2; 30; 1 holds one entry more
        /// than the break list.
        /// </summary>
        public static IEnumerable<GuideTopic> Topics() => new[]
        {
            new GuideTopic(D, "Mũi tên hướng dốc trên bề mặt", "Mũi tên chỉ chiều xuống dốc theo lưới đều hoặc trọng tâm tam giác, ghi độ dốc, tô màu theo cấp dốc.", new[]
            {
                G.P("Dùng để đọc nhanh hướng nước chảy / hướng dốc của bình đồ: sườn tầng, bãi thải, mặt bằng, rãnh thoát nước. Mỗi tam giác của bề mặt là một mặt phẳng — mũi tên chỉ chiều XUỐNG dốc, độ dốc = độ lớn gradient của mặt phẳng đó."),
                G.Step("Tạo bề mặt trước (tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Bề mặt → \"Tạo bề mặt\"). Chọn bề mặt trong bảng ZALDELIA để hộp thoại mở sẵn bề mặt đó.", "ZALDELIA_LT_TAO", RunLabel: "Tạo bề mặt"),
                G.Step("Tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → panel Hiển thị → nút xổ \"Bản đồ để in\" → \"Mũi tên hướng dốc\".", "ZALDELIA_LT_HUONGDOC", RunLabel: "Mũi tên hướng dốc"),
                G.Step("Chọn bề mặt, tỷ lệ bản đồ (mặc định theo bề mặt). Vị trí: \"Lưới đều\" với bước (m) — mũi tên ở tâm từng ô, vẽ lại không xê dịch; hoặc \"Trọng tâm từng tam giác\" (bề mặt ít tam giác). Tick \"Lấy độ dốc trung bình quanh điểm lưới\" để bớt nhiễu ở chỗ điểm đo dày."),
                G.Step("Độ dài mũi tên tính bằng mm trên giấy (6 mm ở 1:1000 = 6 m): \"Cố định\", hoặc \"Tỷ lệ theo độ dốc\" — dài đủ khi dốc ≥ giá trị nhập, thoải hơn thì ngắn lại (ngắn nhất 30 %)."),
                G.Step("Ghi độ dốc: Không ghi / % / góc dốc (độ), cao chữ mm giấy (font số liệu chung). \"Bỏ qua chỗ dốc nhỏ hơn (%)\" để không vẽ ở mặt bằng gần phẳng."),
                G.Step("Cấp dốc: ranh giới cách nhau bằng dấu ; (mặc định 5; 15; 30 → 4 cấp) và màu ACI từng cấp (mặc định 3; 2; 30; 1 = xanh lá, vàng, cam, đỏ). Tick \"Chú giải\" để vẽ bảng cấp dốc bên phải vùng mũi tên (có số mũi tên từng cấp)."),
                G.Step("Tick \"Chỉ vẽ trong ranh giới\" rồi bấm Vẽ → chọn polyline kín trên bản vẽ. Kết quả: layer ZALDELIA-LT-<bề mặt>-HUONG_DOC (mũi tên, chú giải) và -HUONG_DOC_NHAN (số độ dốc)."),
                G.Tip("Chạy lại lệnh cho cùng bề mặt thì bộ mũi tên cũ được thay. Nút \"Xóa mũi tên của bề mặt\" trong hộp thoại xóa hẳn bộ mũi tên."),
                G.Tip("Muốn xem độ dốc một điểm: \"Tra cao độ\" (ZALDELIA_LT_TRACAO) ở panel Bề mặt."),
                G.Warn("Ranh giới cấp dốc 5 / 15 / 30 % chỉ là đề xuất ban đầu để chạy — anh chỉnh theo quy định / mục đích bản đồ của phòng."),
            }),
            new GuideTopic(D, "Ký hiệu taluy nhiều tham số", "Nhịp vạch dài / ngắn, tỷ lệ, hướng vạch, chiều dài cố định + cắt theo chân, đảo chiều; chỉ một đoạn; hàng loạt nhiều tầng; lưu cho lần sau.", new[]
            {
                G.Step("ZALDELIA Khối lượng → Thiết kế mỏ → mục Thiết kế → \"Taluy\". Chọn đường MÉP tầng, rồi đường CHÂN tầng (Enter = không có chân: vạch dài cố định, vuông góc đường mép).", "ZALDELIA_LT_TALUY", RunLabel: "Vẽ taluy"),
                G.Step("Ở bước \"Bước vạch taluy\" gõ T (Thiết lập) để mở hộp thoại; Enter = giữ bước như lần trước (lần đầu 5 m)."),
                G.Step("Nhịp vạch: số vạch dài liên tiếp, số vạch ngắn xen giữa (0 = toàn vạch dài), tỷ lệ vạch ngắn / dài. Mặc định 1 dài – 1 ngắn, ngắn = 0,5 dài (như bản trước)."),
                G.Step("Hướng vạch: \"Tới điểm gần nhất trên đường chân\" (như cũ) hoặc \"Vuông góc với đường mép\" (vạch kéo tới chỗ chạm đường chân)."),
                G.Step("\"Vạch dài có chiều dài cố định\": mọi vạch dài bằng nhau; tick \"Cắt vạch tại đường chân\" để vạch không thò qua chân ở chỗ tầng hẹp."),
                G.Step("\"Đảo chiều\": vạch mọc từ đường chân về phía mép; khi không chọn chân thì vạch sang phía bên kia đường mép."),
                G.Step("Chỉ kẻ MỘT ĐOẠN: ở bước \"Bước vạch taluy\" gõ D (Đoạn) → bấm điểm ĐẦU rồi điểm CUỐI trên đường mép (bắt Nearest hoặc bấm gần đường — tự chiếu lên đường mép). Đường mép kín: chọn đi Thuận chiều vẽ hay Ngược (dòng lệnh ghi chiều dài hai cách). Gõ C (Cả đường) để bỏ đoạn, rồi nhập bước vạch.", "ZALDELIA_LT_TALUY", RunLabel: "Taluy một đoạn"),
                G.P("Nhiều đoạn trên cùng một đường mép cùng tồn tại; vẽ lại một đoạn thì chỉ các vạch cũ trong đoạn đó bị thay (đổi bước / kiểu cho riêng đoạn đó được). Vẽ cả đường thì thay hết các đoạn."),
                G.Step("HÀNG LOẠT: ở bước chọn đường mép gõ H (Hangloat) → quét chọn mọi đường mép và chân (layer có MEP_TANG / CHAN_TANG, vd TD-MEP_TANG, KH-CHAN_TANG-2027), nhập bước vạch. ZALDELIA tự ghép mỗi mép với chân của nó rồi vẽ hết.", "ZALDELIA_LT_TALUY", RunLabel: "Taluy hàng loạt"),
                G.P("Cách ghép: chân phải THẤP hơn mép (khi đường có cao độ), nằm về một phía mép, khoảng cách trung bình ≤ khoảng cách tối đa (Thiết lập; 0 = tự động 3 × bề rộng sườn điển hình); ưu tiên cùng bộ layer (cùng tiền tố TD- / KH- / TK-, cùng kỳ); ghép một – một nhiều cặp nhất nên đường không có cao độ cũng không ghép nhầm qua mặt tầng. Mép bị chia nhiều đoạn trên cùng một chân thì dùng chung chân."),
                G.Tip("Dòng lệnh báo số cặp, mép không tìm được chân (tick \"vẫn kẻ vạch dài cố định\" trong Thiết lập để vẫn vẽ), chân thừa, đường layer lạ, và cảnh báo khi có 2 chân gần như nhau. Cặp sai thì vẽ riêng cặp đó bằng cách chọn từng đường."),
                G.P("Layer taluy theo layer mép tầng (KH-MEP_TANG-2027 → KH-TALUY-2027, TK-… → TK-TALUY-…, còn lại TD-TALUY). Vẽ lại cùng cặp mép / chân thì thay bộ vạch cũ. Thiết lập lưu cho lần sau; nút \"Mặc định\" trả về như bản trước."),
                G.Tip("Taluy tự vẽ lại: kéo đỉnh, MOVE, STRETCH, PEDIT, thêm đỉnh… đường mép hoặc chân — xong lệnh là vạch của cặp đó kẻ lại theo đường mới, đúng thiết lập lúc vẽ (bước, nhịp, hướng, đoạn); đổi thiết lập chung không làm đổi các bộ đã vẽ. U một lần trả cả đường lẫn taluy. Xoá đường mép thì taluy mất theo; xoá đường chân thì vạch thành dài cố định."),
                G.Tip("Taluy do Tầng tự động từ đáy moong (ZALDELIA_LT_TANG) tự vẽ vẫn theo kiểu mặc định; thiết lập ở đây dùng cho lệnh \"Taluy\" và Bờ tầng kế hoạch (ZALDELIA_LT_BOTANG)."),
            }),
        };
    }
}
