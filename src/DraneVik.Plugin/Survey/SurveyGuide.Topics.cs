/*
 * Assembles the surveying help content as an ordered list of GuideTopic objects. Each is built
 * from the category constant D, a title string, a short summary string and an array of content
 * items. Topics creates a fresh list on every call and appends topics one by one in reading order.
 * It splices in two separately built groups: OpenPitGuide.PointTopics(D) after the
 * shaft-orientation topic, and FrameTopics after the oblique-sheet topic. FrameTopics takes its
 * first title from the FrameTopic constant in the other part of this partial class. No state is
 * kept between calls; all content is literal text.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.UI;
using static DraneVik.Plugin.UI.G;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Hướng dẫn từng bước cho lĩnh vực Trắc địa: khống chế, sổ đo, bình sai, trắc địa lò, trắc dọc,
/// sửa bản đồ số, khung và lưới bản đồ để in.
/// </summary>
public static partial class SurveyGuide
{
    /// <summary>
    /// Category label passed as the first argument of every GuideTopic built in this class and to
    /// OpenPitGuide.PointTopics, so the spliced-in point topics receive the same label. Editing
    /// this one string relabels every surveying topic at once. It is unrelated to the prompt
    /// keyword "D" that appears inside the coordinate-labelling text.
    /// </summary>
    private const string D = "Trắc địa";

    /// <summary>
    /// Returns a List typed as IEnumerable. The list is rebuilt on every call, so repeated calls
    /// yield equal but distinct GuideTopic objects. The order of the Add and AddRange calls below
    /// is the order of the returned sequence, so moving a block moves that topic in the output.
    /// Every Step item has a second argument that is either a ZALDELIA_TD_ or ZALDELIA_LT_ string
    /// or null. In every case where it is null, the third label is "Làm ngay"; keep that pairing
    /// when adding steps.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics()
    {
        // Local accumulator that is only returned at the end. Nothing is filtered or
        // de-duplicated, so two topics added with the same title would both appear.
        var t = new List<GuideTopic>();

        // Opening topic. Its first paragraph fixes the axis convention the later texts rely on: X
        // is North and Y is East, while the drawing's X axis is East. The adjustment,
        // batch-intersection and point-export topics repeat this convention, so a change here
        // should be mirrored there. The third step uses ZALDELIA_LT_NHAPDIEM, the same identifier
        // the measurement-source topic uses, because the text describes the two buttons as one
        // command.
        t.Add(new GuideTopic(D, "Trắc địa: bắt đầu nhanh",
            "Hệ toạ độ bản vẽ, danh mục mốc lưu trong DWG, ghi toạ độ, bài toán nghịch / thuận, giao hội.",
            new[]
            {
                P("Lĩnh vực Trắc địa là nền số liệu cho các lĩnh vực khác: mọi mốc, toạ độ, chuyển đổi hệ đều ở đây. "
                  + "Danh mục mốc lưu NGAY TRONG FILE DWG — gửi file cho người khác là có đủ danh mục. "
                  + "Quy ước: X = Bắc, Y = Đông (trong AutoCAD trục X bản vẽ là Đông)."),
                Step("Trên Ribbon chọn tab ZALDELIA Bản đồ → lĩnh vực Trắc địa → mục Khống chế & tính toán. Bấm \"Hệ toạ độ\": "
                     + "mặc định VN-2000, kinh tuyến trục 107°45' (Quảng Ninh), múi 3°. Đặt luôn tỉ lệ bản đồ và cỡ chữ "
                     + "để mốc, nhãn vẽ ra đúng cỡ khi in.",
                    "ZALDELIA_TD_HETOADO", "Hệ toạ độ"),
                Step("Có danh mục mốc dạng file (Tên X Y H ...): bấm \"Nhập file mốc\" — plugin tự nhận dấu phân cách, "
                     + "tự đổi nếu file ghi Y trước X.",
                    "ZALDELIA_TD_NHAPMOC", "Nhập file"),
                Step("Phun toạ độ điểm chi tiết XYZ (file TXT / CSV hoặc tệp máy GSI, IDX, SDR, Nikon, Topcon): bấm "
                     + "\"Phun điểm XYZ\" cạnh \"Nhập file mốc\" — điểm cos vẽ vào layer TD-DIEM_COS, dựng bề mặt luôn "
                     + "nếu muốn (cùng lệnh với \"Nhập điểm máy đo\" ở ZALDELIA Bản đồ → Điểm đo).",
                    "ZALDELIA_LT_NHAPDIEM", "Phun điểm XYZ"),
                Step("Bản đồ đã có sẵn điểm đo (POINT + tên A₂, AT1... + cao độ -123.756'): bấm \"Đọc từ bản vẽ\", "
                     + "quét vùng (Enter = cả bản vẽ) — các điểm thành danh mục, hình vẽ cũ giữ nguyên.",
                    "ZALDELIA_TD_DOCMOC", "Đọc từ bản vẽ"),
                Step("Bảng ZALDELIA (danh mục mốc) bên trái — mở bằng nút lĩnh vực Trắc địa: gõ để lọc, nháy đúp để phóng "
                     + "tới mốc; Sửa · Phóng tới · Vẽ lại · Xóa.",
                    "ZALDELIA_TD_MOC", "Mở bảng"),
                Tip("Gõ tên mốc thay cho bấm điểm ở mọi lệnh hỏi điểm (Ghi toạ độ, Nghịch, Thuận): ví dụ gõ AT1 rồi Enter."),
            }));

        // Text-only topic with no Step items, so it names no command identifier. It pairs each
        // control-point type with its symbol and lists the surface and underground layer pairs.
        // These layer names are plain literals, and nothing here ties them to the layers actually
        // used, so they must be edited by hand to stay accurate.
        t.Add(new GuideTopic(D, "Mốc: loại, ký hiệu, layer",
            "Cách plugin vẽ mốc theo kiểu bản đồ của phòng.",
            new[]
            {
                P("Mỗi mốc có loại quyết định ký hiệu: Nhà nước (tam giác), Đường chuyền (vòng tròn chấm tâm), "
                  + "Trạm máy (ô vuông), Thủy chuẩn (vòng tròn chữ thập), Trong lò (POINT + vòng nhỏ). "
                  + "Tên viết bên phải ký hiệu, cao độ ngay dưới."),
                P("Điểm trong lò vẽ đúng kiểu bản đồ hầm lò: tên có số viết nhỏ (A₂, AT₁), cao độ có dấu phẩy trên "
                  + "(-123.756'). Layer: TD-DIEM_KHONG_CHE / TD-NHAN_KHONG_CHE (mặt đất), TD-DIEM_LO / TD-NHAN_LO "
                  + "(trong lò). POINT đặt đúng cao độ (Z = H) để dùng dựng bề mặt."),
                Tip("Sửa toạ độ mốc trong bảng rồi tick \"Vẽ (lại)\": plugin xóa đúng hình cũ của mốc đó và vẽ lại — "
                    + "không động tới hình khác."),
                Warn("Hình vẽ cũ trên bản đồ (không do plugin vẽ) không bị sửa khi đổi danh mục. Dùng \"Vẽ lại\" nếu "
                     + "muốn có hình chuẩn cho các mốc đọc từ bản vẽ."),
            }));

        // Two steps share ZALDELIA_TD_GHITOADO because numbering is described as an option inside
        // the same labelling command. The default label offset is given in paper millimetres: 5 mm
        // at 1:1000 is 5 × 1000 = 5000 mm, that is 5 m in the model. The quoted prompt keywords
        // (D, Co, Nhan, Chiso, Chon, Danhso) are literal words the user types.
        t.Add(new GuideTopic(D, "Ghi toạ độ và bảng toạ độ",
            "Ghi X, Y, H có đường dẫn, đánh số thứ tự; chèn bảng toạ độ.",
            new[]
            {
                Step("Ghi toạ độ: bấm điểm (bắt điểm bằng Osnap, hoặc gõ tên mốc), bấm vị trí đặt chữ (Enter = tự đặt "
                     + "chéo lên phải 5 mm trên giấy). Lặp lại đến khi Enter. Layer GC-TOA_DO.",
                    "ZALDELIA_TD_GHITOADO", "Ghi toạ độ"),
                Step("Đánh số thứ tự: trong lệnh Ghi toạ độ gõ D (Danhso) → Co, tiền tố (vd M; - = không có), số bắt đầu "
                     + "(mặc định nối tiếp số lớn nhất đã đánh), kiểu ghi: Nhan = số + X / Y / H, Chiso = chỉ số khoanh "
                     + "tròn tại điểm. Bấm các điểm; Enter kết thúc → Co = chèn bảng toạ độ các điểm vừa đánh số.",
                    "ZALDELIA_TD_GHITOADO", "Ghi toạ độ"),
                Step("Bảng toạ độ: Enter = lấy các mốc đang hiện trong bảng ZALDELIA (danh mục mốc; lọc trước nếu cần); chọn "
                     + "\"Chon\" = quét POINT / block trên bản vẽ (tên lấy từ nhãn gần nhất); \"Danhso\" = lập lại bảng "
                     + "từ các số thứ tự đã đánh (vùng chọn hoặc Enter = cả bản vẽ) — sửa, xóa, thêm điểm xong lập lại bảng.",
                    "ZALDELIA_TD_BANGTOADO", "Bảng toạ độ"),
                Tip("Số lẻ và cỡ chữ đặt trong \"Hệ toạ độ\" → phần Kiểu vẽ."),
            }));

        // The forward-problem step shows two accepted spellings for the same azimuth, 45.30.15 and
        // 45°30'15". Both mean 45 + 30/60 + 15/3600 ≈ 45.504167 degrees. Later topics reuse the
        // dotted degree-minute-second form, so the examples should stay consistent. The warning
        // gives 30°–150° as the recommended intersection angle, the same range the
        // batch-intersection topic reports as weak geometry.
        t.Add(new GuideTopic(D, "Bài toán nghịch, thuận, giao hội",
            "Phương vị – cạnh, điểm mới theo phương vị, giao hội góc / cạnh / nghịch.",
            new[]
            {
                Step("Nghịch: chọn 2 điểm → phương vị (độ-phút-giây), cạnh bằng, chênh cao, độ dốc, cạnh nghiêng, "
                     + "phương vị ngược. Chọn \"Co\" để ghi lên bản vẽ.",
                    "ZALDELIA_TD_NGHICH", "Bài toán nghịch"),
                Step("Thuận: chọn điểm gốc, gõ phương vị (45.30.15 hoặc 45°30'15\"), cạnh, chênh cao → điểm mới; đặt tên "
                     + "là thêm vào danh mục. Lệnh nối tiếp từ điểm vừa tính như đường chuyền treo.",
                    "ZALDELIA_TD_THUAN", "Bài toán thuận"),
                Step("Giao hội: chọn kiểu (góc thuận, cạnh, nghịch 3 điểm), chọn điểm gốc từ danh mục (hoặc gõ toạ độ), "
                     + "nhập góc / cạnh, bấm Tính, rồi \"Thêm vào danh mục + vẽ\".",
                    "ZALDELIA_TD_GIAOHOI", "Giao hội"),
                Warn("Giao hội góc: góc tại điểm cần tìm nên 30°–150°. Giao hội nghịch: nếu điểm trạm gần vòng tròn đi "
                     + "qua 3 điểm gốc, plugin cảnh báo — chọn điểm gốc khác."),
            }));

        // Step and Warn calls interleave with other items here, and two steps pass null instead of
        // an identifier. The warning spells out the text-book height formula Δh = column 4 +
        // instrument height − target height. For column 4 = 1.250, instrument 1.500 and target
        // 1.700, this gives 1.050 m. The distance tolerance is written 0,04·l cm, using a comma
        // decimal like the rest of the prose. Dotted values such as 45.30.15 are reserved for
        // typed input examples.
        t.Add(new GuideTopic(D, "Sổ đo máy: đọc, kiểm tra, điểm chi tiết",
            "Leica GSI / IDX, Sokkia SDR, Nikon RAW, Topcon GTS, sổ chữ cũ, TXT tự khai cột.",
            new[]
            {
                Step("Bấm \"Sổ đo\", chọn một hoặc nhiều tệp trút từ máy. Plugin tự nhận định dạng và đơn vị góc "
                     + "(độ-phút-giây, gon...), chia theo trạm máy.",
                    "ZALDELIA_TD_SODO", "Sổ đo"),
                P("Bảng trái: trạm (tên, cao máy, toạ độ, điểm định hướng) — sửa được. Bảng phải: các lần ngắm của trạm "
                  + "(đích, loại Định hướng / Điểm trước / Chi tiết, Hz, góc thiên đỉnh, cạnh, cao gương, mã) — sửa, tick "
                  + "BỎ dòng đo hỏng. Tệp GSI không ghi trạm: chọn lần ngắm đầu của trạm mới → \"Tách trạm\"."),
                P("\"Tính / kiểm tra\": ghép thuận – đảo (2C, MO), kiểm theo TCVN 10673:2015 Bảng 7 (chênh góc các lần "
                  + "đo, nửa lần đo, dao động 2C, khép hướng mở đầu), cạnh đo nhiều lần ≤ 2a, cạnh và chênh cao đo đi – "
                  + "về (0,04·l cm)."),
                P("Định hướng trạm tự động: máy đã định hướng (Hz là phương vị) · phương vị ghi trong tệp · điểm định "
                  + "hướng đã biết toạ độ · hoặc trung bình các điểm đã biết (danh mục mốc / toạ độ trong tệp), tự loại "
                  + "điểm trùng tên lệch. Thẻ \"Điểm chi tiết\" có cột lệch so với toạ độ máy đã tính để đối chiếu."),
                Step("\"Vẽ điểm chi tiết\": POINT (Z = cao độ) + tên + cao độ, layer TD-DIEM_CHI_TIET; tick \"Ghi cả vào "
                     + "danh mục mốc\" nếu cần. \"Xuất CSV\" để dùng phần mềm khác.",
                    null, "Làm ngay"),
                Step("\"Đưa sang bình sai\": trạm, điểm định hướng, điểm trước (và điểm khai thêm) thành hồ sơ bình sai — "
                     + "nhóm hướng + cạnh nghiêng / góc thiên đỉnh (3D) hoặc cạnh bằng + chênh cao (2D + độ cao) — rồi mở "
                     + "hộp thoại Bình sai.",
                    null, "Làm ngay"),
                Warn("Sổ chữ kiểu DAIBANG: cột thứ 4 hiểu là chênh cao từ trục máy tới đích (Δh = cột 4 + cao máy − cao "
                     + "gương). Nếu sổ của phòng ghi khác, báo để chỉnh."),
            }));

        // Contains no Step item, so it names no command and points users to the adjustment dialog
        // covered by the next topic. It states that instrument and target height errors feed the
        // zenith-angle weights. It also says targets hung from the roof are entered as negative
        // heights. The closing tip describes the non-3D route, where slope distances become
        // horizontal distance plus trigonometric height difference.
        t.Add(new GuideTopic(D, "Bình sai 3D kết hợp",
            "X, Y, H cùng lúc từ hướng, cạnh nghiêng, góc thiên đỉnh, chênh cao — như STAR*NET 3D.",
            new[]
            {
                P("Thẻ \"Cạnh nghiêng – góc đứng\": Từ · Đến · cạnh nghiêng · góc thiên đỉnh · cao máy · cao gương "
                  + "(trong lò treo nóc thì nhập âm). Tick \"Bình sai 3D\" ở Thiết lập."),
                P("Plugin tính toạ độ gần đúng bằng bình sai 2D + độ cao, rồi bình sai chung X, Y, H: cạnh nghiêng giữa "
                  + "tâm máy và tâm gương, góc thiên đỉnh có cong Trái Đất + khúc xạ k. Sai số cao máy / cao gương được "
                  + "tính vào trọng số góc thiên đỉnh — ghi nhầm cao gương sẽ hiện thành trị đo nghi sai số thô."),
                Tip("Không tick 3D: cạnh nghiêng được đổi ra cạnh bằng + chênh cao lượng giác và bình sai mặt bằng, độ "
                    + "cao riêng (cách TCVN mô tả). Hai cách cho cùng kết quả khi số liệu tốt."),
            }));

        // Only the first step names ZALDELIA_TD_BINHSAI. The dialog-tab steps pass null, and the
        // single-traverse step names ZALDELIA_TD_DUONGCHUYEN. The tip quotes the gross-error flag
        // |W| > 3,29: a normalised residual of 3,5 is flagged and one of 3,0 is not. The accepted
        // angle spellings 114.32.21, 114°32'21" and 114 32 21 all mean 114 + 32/60 + 21/3600 ≈
        // 114.539167 degrees.
        t.Add(new GuideTopic(D, "Bình sai đường chuyền và lưới mặt bằng",
            "Nhập số liệu, bình sai chặt (bình phương nhỏ nhất) và gần đúng, đánh giá theo TCVN 10673:2015.",
            new[]
            {
                P("Mỗi lần tính là một \"hồ sơ\" lưu ngay trong bản vẽ (tự lưu khi bấm Tính và khi đóng hộp thoại). "
                  + "Hồ sơ gồm điểm gốc, góc, cạnh, phương vị, chênh cao và thiết lập."),
                Step("Mở hộp thoại Bình sai. Thẻ \"Điểm gốc\": nhập điểm đã biết toạ độ (X Bắc, Y Đông) — hoặc nhập trị "
                     + "đo trước rồi bấm \"Lấy điểm gốc từ danh mục mốc\".",
                    "ZALDELIA_TD_BINHSAI", "Bình sai"),
                Step("Thẻ \"Góc\": mỗi góc một dòng Sau – Đứng máy – Trước – Góc. Góc gõ 114.32.21, 114°32'21\", "
                     + "114 32 21 đều được. Thẻ \"Cạnh\": Từ – Đến – Cạnh bằng (m); đo đi / về thì nhập cả hai dòng.",
                    null, "Làm ngay"),
                Step("Đường chuyền đơn: dùng thẻ \"Đường chuyền theo sổ\" — mỗi dòng Điểm · Góc · Cạnh tới điểm kế, dòng "
                     + "đầu là điểm định hướng gốc, dòng cuối là điểm định hướng khép → \"Đưa vào bảng Góc và Cạnh\".",
                    "ZALDELIA_TD_DUONGCHUYEN", "Đường chuyền"),
                Step("Dán từ Excel: bôi đen các cột trong Excel, Ctrl+C, bấm vào bảng tương ứng, Ctrl+V. Dòng tiêu đề tự "
                     + "bỏ qua.",
                    null, "Làm ngay"),
                Step("Thẻ \"Thiết lập\": chọn cấp hạng (hầm lò cấp I / II, lưới đo vẽ, khu vực...), sai số đo góc, đo "
                     + "cạnh của máy, kiểu góc trái / phải. Cạnh chưa đưa về mặt chiếu: nhập H trung bình → \"Tính hệ số\".",
                    null, "Làm ngay"),
                Step("Bấm Tính → thẻ \"Kết quả\": bảng đánh giá Đạt / Không đạt từng chỉ tiêu, toạ độ và sai số điểm, "
                     + "elip sai số, số hiệu chỉnh từng trị đo, bảng tính đường chuyền (khi là tuyến đơn).",
                    null, "Làm ngay"),
                Step("Xuất báo cáo Excel (tổng hợp, số liệu gốc, trị đo, toạ độ, cạnh, bảng tính đường chuyền, độ cao) · "
                     + "Vẽ sơ đồ lưới · Ghi vào danh mục mốc.",
                    null, "Làm ngay"),
                Tip("Trị đo có |W| > 3,29 bị tô \"NGHI SAI SỐ THÔ\": kiểm tra sổ đo, tick BỎ dòng đó rồi tính lại để "
                    + "xem lưới có đạt không."),
                P("Trọng số như phần mềm quốc tế: sai số định tâm máy / gương (Thiết lập, mặc định 1 mm) được cộng vào "
                  + "sai số góc, hướng, cạnh theo chiều dài cạnh — cạnh trong lò ngắn nên ảnh hưởng lớn. m_β tính được "
                  + "từ độ chính xác máy theo ISO 17123-3 và số lần đo."),
                P("Trạm đo ≥ 3 hướng: nhập ở thẻ \"Hướng\" (Trạm · Nhóm · Điểm ngắm · Số đọc) thay cho góc — mỗi nhóm "
                  + "một ẩn định hướng, không tính trùng các góc chung hướng."),
                P("Kết quả có elip sai số 95 % và độ tin cậy: MDB = sai số thô nhỏ nhất phát hiện được của từng trị đo, "
                  + "và điểm bị xê dịch bao nhiêu nếu sai số cỡ đó lọt qua. Trị đo \"không có kiểm tra\" (số thừa riêng "
                  + "≈ 0) thì sai ở đó không phát hiện được — nên đo thêm."),
                Warn("TCVN 10673:2015 yêu cầu lưới khống chế cơ sở hầm lò và lưới khu vực bình sai CHẶT CHẼ; bình sai "
                     + "gần đúng chỉ dùng cho lưới đo vẽ. Một số hạn sai đang là giá trị tạm (ghi \"tạm\") — xem "
                     + "\"Bảng hạn sai\"."),
            }));

        // Gives the grid azimuth as α = reading + Δ + γ. For example, a reading of 45°10'00" with
        // Δ = +2'00" and γ = −30'00" gives 44°42'00". The calibration step reuses
        // ZALDELIA_TD_BINHSAI, because gyro readings are entered in a tab of the adjustment
        // dialog. The same 2' limit appears twice: for the spread of several calibration edges and
        // for two readings on one edge.
        t.Add(new GuideTopic(D, "Định hướng bằng la bàn con quay",
            "Số đọc con quay → phương vị lưới: hằng số máy + độ hội tụ kinh tuyến.",
            new[]
            {
                P("Con quay cho phương vị thiên văn. Plugin đổi sang phương vị lưới: α = số đọc + Δ (hằng số máy) + γ "
                  + "(độ hội tụ kinh tuyến tại điểm đặt máy, tính theo hệ toạ độ bản vẽ)."),
                Step("Hiệu chuẩn: đo con quay trên một cạnh mặt đất đã biết toạ độ hai đầu → thẻ \"Phương vị\", LOẠI = "
                     + "Hiệu chuẩn. Plugin tự tính Δ (nhiều cạnh thì lấy trung bình, báo nếu chênh > 2').",
                    "ZALDELIA_TD_BINHSAI", "Bình sai"),
                Step("Trong lò: thẻ \"Phương vị\", LOẠI = Con quay, số đọc trên cạnh định hướng. Đo 2 lần (đặt máy ở đầu "
                     + "kia cạnh hoặc định tâm lại) — plugin kiểm chênh ≤ 2' theo TCVN 10673:2015 điều 9.5.4.",
                    null, "Làm ngay"),
                P("Không có cạnh hiệu chuẩn trong hồ sơ: nhập hằng số máy ở thẻ Thiết lập. Sai số phương vị con quay "
                  + "đặt theo phiếu kiểm định máy."),
                Warn("Kiểm tra \"Hệ toạ độ\" của bản vẽ đúng VN-2000 / kinh tuyến trục trước khi dùng con quay — γ tính "
                     + "từ hệ này."),
            }));

        // States the weighting rule: segment weight comes from length in km or, when 1/n weighting
        // is chosen, from the station count. Hanging-staff readings carry a minus sign
        // underground. With a backsight of 1.320 and a hanging foresight read as −0.850, Δh =
        // 1.320 − (−0.850) = 2.170 m. The trigonometric-levelling step fixes the refraction
        // coefficient at k = 0,13 in the text.
        t.Add(new GuideTopic(D, "Thủy chuẩn và độ cao lượng giác",
            "Bình sai tuyến / lưới độ cao, sai số khép từng tuyến.",
            new[]
            {
                Step("Thẻ \"Chênh cao\": mỗi đoạn Từ – Đến – Δh (m) – L (km, hoặc số trạm nếu chọn trọng số 1/n ở Thiết "
                     + "lập). Điểm gốc độ cao: thẻ Điểm gốc, cột H.",
                    "ZALDELIA_TD_THUYCHUAN", "Thủy chuẩn"),
                P("Trong lò, Δh mỗi trạm tính theo quy ước TCVN 10673:2015 điều 6.3.1.7: Δh = số đọc mia sau − số đọc "
                  + "mia trước, số đọc mia treo mang dấu âm."),
                Step("Độ cao lượng giác: dán 6 cột Từ · Đến · S nghiêng · góc thiên đỉnh Z · cao máy i · cao gương v → "
                     + "plugin tính Δh (có cong Trái Đất, khúc xạ k = 0,13), L = cạnh bằng.",
                    null, "Làm ngay"),
                P("Plugin tự tách các tuyến giữa điểm gốc / điểm nút để tính sai số khép f_h và so với hạn sai; tệp cũ "
                  + "có khối TUYEN thì dùng đúng các tuyến đó."),
            }));

        // Three steps; the first names ZALDELIA_TD_NHAPBS and the other two pass null. The legacy
        // block keywords (DIEM, GOC, CANH, PHUONGVI, TUYEN) and the .thgbs and .txt save formats
        // exist only as text here. If those formats change, this wording has to be edited
        // separately.
        t.Add(new GuideTopic(D, "Nhập số liệu cũ và Excel mẫu",
            "Tệp bình sai dạng khối cũ, hồ sơ .thgbs, Excel theo mẫu.",
            new[]
            {
                Step("Tệp bình sai dạng khối cũ của phòng (DIEM / GOC / CANH / PHUONGVI, hoặc chênh cao + TUYEN): mở "
                     + "bằng \"Nhập tệp bình sai\" — chữ mã TCVN3 tự chuyển sang Unicode.",
                    "ZALDELIA_TD_NHAPBS", "Nhập tệp"),
                Step("Excel: trong hộp thoại Bình sai bấm \"Tải mẫu Excel…\", điền các sheet (Điểm gốc, Góc, Cạnh, "
                     + "Phương vị, Chênh cao hoặc Đường chuyền) rồi \"Mở tệp số liệu…\".",
                    null, "Làm ngay"),
                Step("Gửi hồ sơ cho người khác: \"Lưu ra tệp…\" → .thgbs (đủ số liệu và thiết lập) hoặc tệp dạng khối .txt.",
                    null, "Làm ngay"),
            }));

        // Lists the per-grade criteria, including the angular misclosure f_β = K·√n. With an
        // illustrative K = 20" and n = 9 stations, the allowance is 20" × 3 = 60". The step says
        // an empty cell means the criterion is not checked. The warning lists the provisional
        // formula numbers by their numbering in the cited standard.
        t.Add(new GuideTopic(D, "Bảng hạn sai (TCVN 10673:2015)",
            "Các cấp hạng, chỉ tiêu và căn cứ; sửa và chia sẻ.",
            new[]
            {
                P("Mỗi cấp hạng có các chỉ tiêu: m_β, f_β = K·√n, f_S/[S], cạnh ngắn / dài nhất, chiều dài tuyến, m_P "
                  + "sau bình sai, m_S/S, f_h theo √L hoặc √n, kèm số điều trong TCVN."),
                Step("Mở Bảng hạn sai để xem / sửa; ô trống = không xét. \"Xuất…\" ra tệp gửi cả phòng, người khác "
                     + "\"Nhập…\" là dùng chung.",
                    "ZALDELIA_TD_HANSAI", "Bảng hạn sai"),
                Warn("Các chỉ tiêu tick TẠM chưa đối chiếu được với bản gốc tiêu chuẩn (công thức (3)–(8), (11), (13), "
                     + "(18), (19)) — sửa theo bản TCVN của phòng rồi bỏ tick."),
            }));

        // The face-measurement step describes automatic tunnel matching within 50 m or 10 times
        // the tunnel width; for a 4,5 m wide tunnel the two bounds are 50 m and 45 m. Excavation
        // layers are named per year and quarter as TD-LO_DAO-<năm>Q<quý>, with one colour per
        // quarter, so a face measured in the third quarter lands on a Q3 layer.
        // ZALDELIA_TD_HETOADO reappears here because label templates are set in the
        // coordinate-system dialog.
        t.Add(new GuideTopic(D, "Tiến độ lò: đo gương và mét lò tháng",
            "Theo dõi từng đường lò đang đào: mỗi lần đo gương là vẽ ngay đoạn lò mới, nhãn gương, nhãn mét lò; cuối tháng ra bảng.",
            new[]
            {
                P("Mỗi đường lò lưu trong bản vẽ: tên, vỉa, mức, bề rộng, bước chống, điểm đầu và các lần đo gương "
                  + "(ngày, vị trí, cao độ, số vì). Chiều dài lũy kế tự cộng theo trục lò qua các gương; đoạn có cao độ "
                  + "2 đầu tính chiều dài nghiêng (thượng, lò nghiêng)."),
                Step("Đường lò mới: nhập tên (vd Lò DV mức -130 V12), vỉa, mức, bề rộng lò, bước chống, chiều dài và số "
                     + "vì đã có trước khi theo dõi; rồi bấm điểm đầu lò (thường là gương lần đo trước) hoặc gõ tên mốc.",
                    "ZALDELIA_TD_LOMOI", "Đường lò mới"),
                Step("Đo gương: bấm vị trí gương mới (bắt điểm Osnap hoặc gõ tên mốc) — plugin tự nhận lò có gương cuối "
                     + "gần nhất (trong 50 m hoặc 10 lần bề rộng lò); chỉ khi không lò nào gần / nhiều lò cùng gần mới hỏi "
                     + "tên lò (Enter = lò gần nhất, ? = danh sách). Hộp nhỏ hiện ngày hôm nay, cao độ, số vì gợi ý theo "
                     + "bước chống và xem trước mét lò — sửa nếu cần rồi \"Lưu và vẽ\".",
                    "ZALDELIA_TD_GUONG", "Đo gương"),
                P("Plugin vẽ đoạn lò mới: biên lò 2 bên + đường gương trên layer TD-LO_DAO-<năm>Q<quý> (Quý I đỏ, II "
                  + "xanh lá, III vàng, IV tím), POINT gương, nhãn gương \"cao độ' / ngày V số vì / IIK (ΠK) chiều dài "
                  + "lũy kế thật\" và nhãn tiến độ \"ngày: mét lò m số vì v\" (từ đầu tháng)."),
                Step("Sửa lần đo: bảng các lần đo — sửa ngày, cao độ, số vì, ghi chú; xóa lần đo cuối; sửa thông số lò. "
                     + "Lưu là vẽ lại cả lò.",
                    "ZALDELIA_TD_SUAGUONG", "Sửa lần đo"),
                Step("Mét lò tháng: chọn tháng / quý / năm / khoảng ngày → bảng mỗi lò: lũy kế đầu kỳ, mét lò, số vì, "
                     + "lũy kế cuối kỳ, ngày đo cuối, dòng tổng → chèn vào bản vẽ hoặc xuất Excel.",
                    "ZALDELIA_TD_METLO", "Mét lò tháng"),
                Step("Mẫu nhãn gương / nhãn tiến độ, cỡ chữ nhãn lò, kiểu tính mét lò (từ đầu tháng hay từ lần đo "
                     + "trước), vẽ trục lò: đặt trong hộp thoại Hệ toạ độ, phần \"Nhãn tiến độ lò\". Đổi xong bấm \"Vẽ "
                     + "lại tất cả\" ở thẻ Đường lò.",
                    "ZALDELIA_TD_HETOADO", "Hệ toạ độ"),
                Warn("Hình vẽ tay cũ trên bản đồ không bị sửa. Lò khai báo trong plugin chỉ quản lý phần plugin vẽ (đánh "
                     + "dấu riêng) — xóa lò thì chỉ xóa phần đó."),
            }));

        // Cites formula and clause numbers of the survey standard (21), (22), 7.2.9, 7.5.1 and
        // others. It gives an 8° slope as the switch between levelling and total-station grade
        // control. Plumb spacing is 3–5 m with at least 3 plumbs, and grade marks are 2–5 m apart.
        // The face-check step reuses ZALDELIA_TD_GUONG, the identifier from the tunnel-progress
        // topic, because axis deviation is described as shown during face measurement.
        t.Add(new GuideTopic(D, "Cho hướng đào lò (TCVN 10673:2015 chương 7)",
            "Góc đặt máy, điểm hướng, mốc độ dốc theo trục thiết kế; kiểm gương lệch trục; phiếu + sơ đồ cho hướng.",
            new[]
            {
                P("Lò cần có trong thẻ Đường lò của bảng ZALDELIA (Đường lò mới). Trục thiết kế, sổ nhật ký cho hướng lưu "
                  + "trong bản vẽ cùng lò; trạm A, điểm B lấy từ danh mục mốc."),
                Step("Mở Cho hướng, chọn lò. Thẻ Trục thiết kế: bấm \"Chọn polyline trục trên bản vẽ…\" (polyline 3D / "
                     + "có cao độ thì lấy luôn cao độ nền), hoặc gõ điểm đầu + điểm cuối (hoặc phương vị + chiều dài) + "
                     + "độ dốc ‰ rồi \"Lập trục 2 đỉnh\". Sửa từng đỉnh trong bảng nếu cần. Tick lò đá, lò đặt đường "
                     + "goòng / băng tải, sân giếng.",
                    "ZALDELIA_TD_CHOHUONG", "Cho hướng"),
                Step("Thẻ Cho hướng: chọn kinh vĩ + dây dọi hoặc máy chiếu la-ze; chọn trạm máy A và điểm định hướng B "
                     + "(tự điền X, Y); khoảng cách quả dọi 3 – 5 m, số quả ≥ 3, mốc độ dốc 2 – 5 m. Bấm Tính.",
                    null, "Làm ngay"),
                P("Kết quả: L = chân vuông góc từ A xuống trục; β_A (21) để đặt L từ A, β_L (22) để ra hướng trục tại L; "
                  + "bảng điểm hướng K (lý trình, X, Y, nền thiết kế, cao tia la-ze), mốc độ dốc M, chu kỳ cho hướng lại "
                  + "(7.2.9 / 7.2.10), cách cho dốc (thủy chuẩn < 8°, toàn đạc > 8°) và bảng kiểm tra Đạt / Không đạt."),
                Step("Thẻ Kiểm gương: mỗi lần đo gương được so với trục — lệch ngang, lệch cao, độ dốc thực tế. Khi Đo "
                     + "gương hộp nhỏ cũng hiện lệch trục và hỏi lại nếu vượt 7.5.1.",
                    "ZALDELIA_TD_GUONG", "Đo gương"),
                Step("Sổ nhật ký: \"Ghi lần cho hướng này vào sổ\" (7.3.4). \"Chèn phiếu + sơ đồ\": bấm điểm chèn → bảng "
                     + "số liệu, điểm hướng, kiểm tra, dòng ký; sơ đồ trên layer TD-CHO_HUONG / TD-TRUC_TK (vẽ lại không "
                     + "trùng). \"Xuất phiếu Excel…\" để in, ký.",
                    null, "Làm ngay"),
                Warn("Yếu tố cho hướng phải được trắc địa trưởng ký trước khi giao hiện trường (7.2.2). Bấm Chỉ dẫn (F1) "
                     + "để xem điều khoản và công thức."),
            }));

        // Only the first step names an identifier (ZALDELIA_TD_DINHHUONG); the tab steps pass
        // null. Quoted limits: two plumb-line projections within 5 cm, small angle within 2°–3°,
        // azimuth-transfer error within 30" and two runs within 3'. For the gyro tab, edges are
        // 300–500 m apart. The warning flags the ±50 mm distance-run value for review and points
        // to the tolerance-table group where it is changed.
        t.Add(new GuideTopic(D, "Định hướng qua giếng (TCVN 10673:2015 chương 9)",
            "Chuyền phương vị + toạ độ xuống cạnh khởi tính dưới hầm: một giếng, hai giếng, con quay, lò bằng, phân tầng.",
            new[]
            {
                P("Hồ sơ định hướng lưu trong bản vẽ theo tên giếng / khu vực (bản vẽ có nhiều hồ sơ thì lệnh hỏi tên, "
                  + "gõ Moi để tạo mới). Điểm mặt đất lấy từ danh mục mốc."),
                Step("Mở Định hướng. Thẻ Một giếng: chọn trạm C và điểm định hướng D; gõ tên trạm C', điểm D' dưới hầm, "
                     + "chiều sâu giếng. Bảng 2 cột Lần 1 / Lần 2: δ (D → dây A), ε (D → dây B), γ các vòng (ngăn ;), "
                     + "a = C → dây B, b = C → dây A, c = A → B các lần đo, cạnh C'D'. Bấm Tính.",
                    "ZALDELIA_TD_DINHHUONG", "Định hướng"),
                P("Kết quả: phương vị cạnh C' → D' (trung bình 2 lần), toạ độ C', D'; bảng kiểm γ, góc nhỏ ≤ 2° – 3°, "
                  + "định lý sin, m_α (26), m_γ, ε − δ − γ, số lần và chênh đo cạnh, c tính – c đo, chênh c mặt đất – "
                  + "dưới hầm, SSTP chuyền phương vị ≤ 30\", 2 lần ≤ 3'."),
                Step("Thẻ Dây dọi: số đọc dao động t, p → vị trí đứng yên (23), (24); toạ độ dây 2 lần chiếu lệch ≤ 5 cm.",
                    null, "Làm ngay"),
                Step("Thẻ Hai giếng: chọn 2 dây dọi trên mặt đất, nhập đường chuyền dưới hầm theo sổ (điểm · góc · cạnh "
                     + "tới điểm kế, dòng đầu dây A, dòng cuối dây B) → toạ độ sau xoay + phân bố sai số khép, dự báo 9.3.2.",
                    null, "Làm ngay"),
                Step("Thẻ Con quay: hằng số máy, mỗi cạnh 2 số đọc → phương vị lưới (cộng hội tụ kinh tuyến), kiểm 2', "
                     + "khoảng cách 2 cạnh 300 – 500 m. Thẻ Lò bằng · phân tầng: kiểm mốc tiệm cận ≤ 300 m, giếng nghiêng "
                     + "> 70°, phân tầng 14'/√n.",
                    null, "Làm ngay"),
                Step("\"Ghi vào sổ\" để lưu từng lần vào sổ định hướng; \"Ghi vào danh mục mốc\" lưu toạ độ C', D' (hoặc "
                     + "các điểm đường chuyền 2 giếng); \"Xuất Excel…\" / \"Chèn bảng vào bản vẽ\" in phiếu có dòng ký.",
                    null, "Làm ngay"),
                Warn("9.2.11.6: bản in ghi chênh các lần đo cạnh ≤ ±50 mm (nghi lỗi in) — sửa trong Bảng hạn sai, nhóm "
                     + "\"Định hướng & chuyền cao\", khi phòng chốt. SSTP chuyền phương vị chỉ gồm sai số chiếu dây dọi "
                     + "khi nhập."),
            }));

        // Inserts whatever topics OpenPitGuide.PointTopics returns for label D, placed after shaft
        // orientation and before the measurement-source topic. A null result would make AddRange
        // throw ArgumentNullException.
        t.AddRange(OpenPitGuide.PointTopics(D));

        // States the recomputation rules. Points moving more than 0,5 m in plan or 0,2 m in height
        // are highlighted. Attaching a source needs a matching name and a distance within 5 cm: a
        // same-named point 3 cm from its computed position attaches, while one 8 cm away is only
        // listed. Points lacking instrument, target or station height go to TD-DIEM_COS_THIEUH.
        // Five identifiers appear: SODO, LT_NHAPDIEM, TINHLAIDO, NGUONDO and GANNGUON.
        t.Add(new GuideTopic(D, "Nguồn đo của điểm cos — sửa trạm, tính lại điểm",
            "Điểm cos nhớ đo từ trạm nào (góc, cạnh, cao máy, cao gương); sửa trạm thì tính lại đúng các điểm đo từ trạm đó.",
            new[]
            {
                P("Điểm cos vẽ từ số đo (sổ đo, tệp máy) mang theo NGUỒN ĐO: sổ nào, lần đặt máy nào, tên điểm. Bản "
                  + "thân sổ đo (trạm, Hz, góc thiên đỉnh, cạnh, cao máy, cao gương, mã) lưu nén ngay trong file DWG — "
                  + "gửi file cho người khác vẫn tính lại được. Sổ gốc giữ nguyên (TCVN 10673:2015 điều 13.1: cấm sửa số "
                  + "liệu gốc); mọi sửa ghi riêng thành nhật ký (trước → sau, ngày, người)."),
                Step("Từ sổ đo: Sổ đo → mở tệp → Tính / kiểm tra → \"Vẽ điểm cos (lưu nguồn đo)\". Trạm có toạ độ trong "
                     + "sổ mà danh mục mốc chưa có thì tự thêm vào danh mục; khác danh mục thì hỏi lấy bên nào. Vẽ lại "
                     + "cùng sổ không nhân đôi điểm; hỏi xóa điểm chi tiết kiểu cũ (POINT + chữ) của sổ đó.",
                    "ZALDELIA_TD_SODO", "Sổ đo"),
                Step("Từ tệp máy: Nhập điểm máy đo → chọn thẳng tệp GSI / IDX / SDR / Nikon RAW / Topcon → tính như Sổ "
                     + "đo, báo kiểm Bảng 7, vẽ điểm cos có nguồn đo. Trạm chưa có toạ độ / chưa định hướng được thì mở "
                     + "Sổ đo để nhập. Tệp TXT / CSV toạ độ vẫn nhập như cũ (không có nguồn đo).",
                    "ZALDELIA_LT_NHAPDIEM", "Nhập điểm"),
                Step("Sửa trạm: sửa toạ độ mốc trạm trong danh mục (bảng ZALDELIA → Mốc → Sửa), hoặc bình sai lại rồi ghi "
                     + "danh mục. Hết lệnh plugin hỏi \"Xem trước và tính lại?\" — bảng ZALDELIA cũng hiện dòng nhắc + nút Tính "
                     + "lại. Hoặc gõ lệnh Tính lại theo nguồn đo (Enter = cả bản vẽ).",
                    "ZALDELIA_TD_TINHLAIDO", "Tính lại"),
                Step("Hộp Nguồn đo: chọn sổ → thẻ Trạm (toạ độ ghi vào danh mục mốc; cao máy, điểm định hướng, phương vị "
                     + "định hướng ghi thành lần sửa) → thẻ Lần ngắm (tên điểm, cao gương, mã, BỎ lần ngắm hỏng) → \"Tính "
                     + "lại / xem trước\" (X, Y, Z cũ → mới, ΔXY, ΔZ) → \"Áp dụng\". \"Trả số gốc\" bỏ sửa của dòng đang "
                     + "chọn. Chọn sẵn một điểm cos rồi mở hộp thì hộp nhảy tới đúng trạm / lần ngắm của điểm đó.",
                    "ZALDELIA_TD_NGUONDO", "Nguồn đo"),
                P("Định hướng khi đổi toạ độ: tệp ghi phương vị định hướng (máy đặt phương vị) → giữ phương vị, điểm chỉ "
                  + "tịnh tiến theo trạm; tệp chỉ ghi tên điểm định hướng → tính lại phương vị từ toạ độ (điểm xoay "
                  + "theo). Tick \"ĐH theo toạ độ\" ở thẻ Trạm khi phương vị nhập trên máy bị nhầm."),
                P("Điểm dời quá ngưỡng (mặc định ΔXY > 0,5 m hoặc ΔZ > 0,2 m — sửa được ở thẻ Xem trước) tô vàng, hỏi "
                  + "lại trước khi áp dụng: thường do nhầm trạm / nhầm điểm định hướng. \"Xuất Excel…\" ra bảng tính lại "
                  + "(cũ → mới, Δ, ghi chú), bảng trạm, nhật ký và căn cứ để lưu hồ sơ. Áp dụng xong, một lần U hoàn tác "
                  + "cả lượt dời điểm."),
                Warn("Điểm có nguồn đo giữ cao độ ĐO — không tự nội suy theo bề mặt như điểm cos thường. COPY / Ctrl+V "
                     + "điểm đó: bản sao thành điểm cos thường (tự nội suy). MOVE / kéo grip chính điểm đó: giữ cao độ, tô "
                     + "TÍM \"đã dời tay\"; lần tính lại mặc định giữ chỗ tay, tick \"trả về vị trí đo\" để đưa về."),
                Warn("Thiếu cao máy / cao gương / cao độ trạm: điểm vẫn vẽ đúng mặt bằng nhưng cos hiện \"?\", nằm ở "
                     + "layer TD-DIEM_COS_THIEUH (không lấy dựng bề mặt). Nhập số thiếu trong hộp Nguồn đo → Tính lại → "
                     + "điểm về layer TD-DIEM_COS."),
                Step("Điểm cos cũ nhập từ tệp toạ độ (không có số đo) để nguyên. Có tệp máy gốc của đợt đo đó: lưu sổ "
                     + "(bước 1, 2) rồi Gắn nguồn đo — chỉ gắn khi STT trùng tên điểm VÀ cách vị trí tính ≤ ngưỡng (mặc "
                     + "định 5 cm); trùng tên mà xa thì liệt kê, không gắn; sổ không có cao độ cho điểm đó cũng không gắn "
                     + "(giữ cao độ đang có).",
                    "ZALDELIA_TD_GANNGUON", "Gắn nguồn đo"),
            }));

        // Explains the point-code grammar. Letters pick the feature type from the code table, the
        // number picks the line, .K closes it and .M starts a new line with the same number. By
        // that rule, a run coded TT1, TT1, TT1.K forms one closed line, and TT2 points form a
        // separate line. Only the first step names an identifier (ZALDELIA_TD_VEMA); the rest pass
        // null.
        t.Add(new GuideTopic(D, "Vẽ điểm chi tiết theo mã",
            "Điểm đo có mã → ký hiệu, nối đường theo bảng mã dùng chung.",
            new[]
            {
                P("Khi đo ghi mã cho mỗi điểm: chữ = loại địa vật trong bảng mã, số = số hiệu đường (TT1, TT2 là 2 "
                  + "đường mép trên tầng khác nhau); thêm .K để khép kín, .M để bắt đầu đường mới cùng số hiệu."),
                Step("Từ hộp Sổ đo bấm \"Vẽ theo mã…\" (điểm chi tiết của sổ), hoặc mở lệnh Vẽ theo mã rồi \"Mở tệp "
                     + "điểm…\" (Tên X Y H Mã).",
                    "ZALDELIA_TD_VEMA", "Vẽ theo mã"),
                Step("Xem cột VẼ THÀNH: ký hiệu / đường / mã lạ. Thẻ Bảng mã: sửa mã, kiểu (điểm / đường / đường kín), "
                     + "layer, màu, ký hiệu, NHÃN; Lưu, Xuất / Nhập cho cả phòng.",
                    null, "Làm ngay"),
                Step("Bấm \"Vẽ vào bản vẽ\": ký hiệu theo cỡ bản đồ, đường 3D theo cao độ đo; vẽ lại cùng nguồn thì thay "
                     + "bản cũ, không nhân đôi.",
                    null, "Làm ngay"),
                Warn("Bảng mã mặc định do ZALDELIA đặt (mép trên tầng TT, chân tầng CT, đường DD…) — thay bằng bộ mã của phòng."),
            }));

        // Three tasks, each with its own identifier: ZALDELIA_TD_CAMMOC, TD_KHOANNO and
        // TD_QUANTRAC. The blasting step gives a Ribbon path on the quantity tab, not the survey
        // tab, and the warning points explosive quantities to a separate button. Default
        // movement-rate thresholds are quoted as 1 and 10 mm per day, so a point moving 4 mm/day
        // falls between the two levels.
        t.Add(new GuideTopic(D, "Cắm mốc, khoan nổ mìn, quan trắc",
            "Bố trí điểm từ trạm máy, mạng lỗ khoan, quan trắc dịch chuyển bờ mỏ / bãi thải.",
            new[]
            {
                Step("Cắm mốc: chọn trạm máy, điểm định hướng; thêm điểm cần cắm (bấm trên bản vẽ, dán Excel, tệp, tên "
                     + "mốc) → Tính → phương vị, góc từ hướng định hướng, cạnh, Δh; xuất Excel hoặc tệp toạ độ cho máy.",
                    "ZALDELIA_TD_CAMMOC", "Cắm mốc"),
                Step("Khoan nổ mìn (nút \"Lưới lỗ khoan\": tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Nổ mìn → panel Bãi "
                     + "nổ): chọn polyline biên bãi nổ và 2 điểm mép tầng; nhập W, a, b, so le, cos đáy tầng, khoan thêm, "
                     + "góc nghiêng; chọn bề mặt ZALDELIA để lấy cos miệng → Tính → Vẽ lỗ khoan, tệp cho GNSS. Sau khi khoan "
                     + "mở tệp lỗ thực tế để xem lệch vị trí / chiều sâu.",
                    "ZALDELIA_TD_KHOANNO", "Khoan nổ"),
                Step("Quan trắc: khai báo mốc cố định, ngưỡng tốc độ; mỗi lần đo \"Thêm chu kỳ\" (chép toạ độ lần trước "
                     + "rồi sửa) hoặc \"Nhập tệp…\" → Tính: ξ, η, b, hướng, tốc độ V (44), mức cảnh báo, chu kỳ đo đề "
                     + "xuất (12.2.3.2) → Vẽ véc tơ phóng đại, Excel.",
                    "ZALDELIA_TD_QUANTRAC", "Quan trắc"),
                Warn("Thông số nổ mìn lấy theo hộ chiếu nổ mìn được duyệt; \"Lưới lỗ khoan\" không tính thuốc nổ — tính "
                     + "ở nút \"Lượng thuốc nổ\" cùng mục Nổ mìn. Ngưỡng cảnh báo tốc độ dịch chuyển do phòng chốt (mặc "
                     + "định 1 / 10 mm/ngày đêm)."),
            }));

        // Ground extraction is described as keeping the lowest point per grid cell plus a 0,5 m
        // spike filter. With a 1 m cell, a 100 m × 50 m area keeps at most 100 × 50 = 5 000
        // points. The scan cross-section step uses its own identifier, ZALDELIA_TD_MATCATSCAN. The
        // warning lists the compressed and E57 formats as not read.
        t.Add(new GuideTopic(D, "Đám mây điểm, mặt cắt lò từ scan",
            "LAS / XYZ → điểm + bề mặt ZALDELIA; mặt cắt lò, đào lẹm / thiếu, hội tụ.",
            new[]
            {
                Step("Đám mây điểm: mở tệp LAS hoặc XYZ; chọn cỡ ô lưới (vd 1 m), lấy điểm thấp nhất + lọc nhô 0,5 m "
                     + "cho mặt đất; có thể cắt theo ranh giới / khoảng Z → Xử lý → \"Đưa vào bản vẽ + tạo bề mặt\".",
                    "ZALDELIA_TD_DAMMAY", "Đám mây điểm"),
                P("Bề mặt mới có trong danh sách bề mặt của bảng ZALDELIA (cùng tên) — dựng bề mặt rồi dùng mặt cắt, khối "
                  + "lượng như bình thường. Tệp hàng chục triệu điểm vẫn đọc được (đọc theo khối)."),
                Step("Mặt cắt từ scan: chọn đường lò có trục thiết kế (hoặc polyline trục), tệp quét lần 1 (và lần 2), "
                     + "bước, dày lát; dạng + kích thước mặt cắt thiết kế → Tính → bảng diện tích, đào lẹm / thiếu, rộng, "
                     + "cao, hội tụ → Vẽ mặt cắt, Excel.",
                    "ZALDELIA_TD_MATCATSCAN", "Mặt cắt scan"),
                Warn("LAZ (nén) và E57 chưa đọc được — chuyển sang LAS bằng phần mềm miễn phí (laszip, CloudCompare)."),
            }));

        // The sheet side defaults to 50 cm of paper, so at 1:2000 one sheet covers 50 × 2000 cm =
        // 1 000 m. The grid marks every 10 cm of paper fall every 200 m. Sheet names follow the
        // kilometre coordinates of the south-west corner. The three symbol steps carry their own
        // identifiers: KYHIEU, KYHIEUTL and KYHIEUTK.
        t.Add(new GuideTopic(D, "Bản đồ mỏ: mảnh bản đồ, ký hiệu",
            "Chia mảnh theo lưới toạ độ, khung + lưới km + sơ đồ ghép; chèn ký hiệu bản đồ.",
            new[]
            {
                Step("Mảnh bản đồ: chọn tỷ lệ (cạnh mảnh mặc định 50 cm giấy), chọn vùng bằng 2 góc hoặc theo phạm vi "
                     + "bản vẽ → tick các mảnh → \"Vẽ khung các mảnh đã chọn\".",
                    "ZALDELIA_TD_MANHBANDO", "Mảnh bản đồ"),
                P("Mỗi mảnh: khung trong (polyline kín, layer TD-KHUNG_MANH — In ấn chọn được), khung ngoài đậm, dấu + "
                  + "lưới mỗi 10 cm giấy, ghi chú toạ độ 4 cạnh, tên mảnh, tỷ lệ, sơ đồ ghép 9 mảnh."),
                Step("Ký hiệu: chọn ký hiệu trong danh sách (có hình xem trước), cỡ mm giấy, góc xoay, nhãn kèm → Chèn → "
                     + "bấm điểm nhiều lần, Enter để xong.",
                    "ZALDELIA_TD_KYHIEU", "Ký hiệu"),
                Step("Đổi tỷ lệ bản đồ: \"Đổi tỷ lệ ký hiệu\", chọn tỷ lệ mới → mọi ký hiệu đã chèn phóng / thu quanh "
                     + "điểm chèn, giữ cỡ mm trên giấy, layer, màu đã sửa.",
                    "ZALDELIA_TD_KYHIEUTL", "Đổi tỷ lệ"),
                Step("\"Thống kê địa vật\": chọn polyline vùng (Enter = cả bản vẽ) → số ký hiệu từng loại trên dòng lệnh, "
                     + "bấm điểm để chèn bảng.",
                    "ZALDELIA_TD_KYHIEUTK", "Thống kê"),
                Warn("Tên mảnh theo toạ độ km góc Tây Nam; danh pháp chuẩn Thông tư 68/2015 và bộ ký hiệu chuẩn của phòng "
                     + "sẽ thay khi phòng cung cấp."),
            }));

        // Face-distance reminders are listed at 50, 20, 7 and 3 m; at 25 m apart the 50 m reminder
        // has passed and 20 m is next. The forecast compares 3·M with the allowed error: M = 0,04
        // m gives 0,12 m, under the provisional ±0,15 m in the warning. The face step reuses
        // ZALDELIA_TD_GUONG, the third topic to do so.
        t.Add(new GuideTopic(D, "Đào lò đối hướng (TCVN 10673:2015 điều 7.4)",
            "Dự báo sai số gặp nhau, theo dõi 2 gương 50 / 20 / 7 / 3 m, thông báo, sai số khi thông lò.",
            new[]
            {
                P("Hai lò cần có trong thẻ Đường lò của bảng ZALDELIA. Hồ sơ đối hướng lưu trong bản vẽ; bảng ZALDELIA (thẻ Đường "
                  + "lò) hiện các cặp đang theo dõi và số mét còn lại."),
                Step("Mở Đối hướng, chọn lò 1, lò 2 và điểm gặp nhau K. Thẻ Phương án & dự báo: mỗi nhánh gõ các điểm "
                     + "đường chuyền từ cạnh định hướng tới gần gương (tên mốc có trong danh mục thì tự điền X, Y), m_α₀ "
                     + "của cạnh khởi đầu (chung cạnh định hướng thì 0); sai số đo góc, cạnh, độ cao. Bấm Tính.",
                    "ZALDELIA_TD_DOIHUONG", "Đối hướng"),
                P("Kết quả: bảng ảnh hưởng từng nguồn (góc, cạnh, định hướng, độ cao) theo hướng ngang x', dọc y', cao "
                  + "z; sai số tổng hợp M và dự kiến 3·M so với sai số cho phép (7.4.2). Vượt thì chọn lại biện pháp đo "
                  + "(thêm con quay, đo góc nhiều vòng hơn…)."),
                Step("Mỗi lần Đo gương một trong 2 lò, plugin tính khoảng cách 2 gương; tới 50 m nhắc mốc cho hướng 2 "
                     + "phía phải có X, Y, Z, tới 20 / 7 / 3 m nhắc báo bằng văn bản và hỏi mở hồ sơ.",
                    "ZALDELIA_TD_GUONG", "Đo gương"),
                Step("Thẻ Theo dõi & thông báo: bảng mốc, \"Xuất Excel…\" / \"Chèn bảng vào bản vẽ\" lập thông báo lần "
                     + "đang tới (gửi quản đốc công trường, PGĐ kỹ thuật, kèm bản đồ), rồi \"Ghi đã báo mốc hiện tại\".",
                    null, "Làm ngay"),
                Step("Thẻ Khi thông lò: toạ độ, độ cao điểm chung đo từ 2 phía → sai số ngang / dọc / cao, so với phương "
                     + "án; thực tế > dự kiến phải đo lại (7.4.3). Xuất bảng thống kê so sánh.",
                    null, "Làm ngay"),
                Warn("TCVN không ghi trị số sai số cho phép chập lò — Bảng hạn sai tạm để ±0,15 m (đánh dấu TẠM), sửa "
                     + "khi phòng / thiết kế chốt."),
            }));

        // Gives the shaft formula Δh = a − l − b. Readings a = 1,200 m and b = 0,800 m with a tape
        // length l = 250,000 m give −249,600 m. The inclined-shaft route limits the whole line to
        // 10·√(n₁ + n₂) mm; with 8 legs each way that is 10 × 4 = 40 mm. The flat-drift step
        // closes at ≤ 50√L mm and distributes the misclosure by length.
        t.Add(new GuideTopic(D, "Chuyền độ cao xuống hầm lò (TCVN 10673:2015 chương 10)",
            "Độ cao mốc gốc dưới hầm qua giếng đứng, giếng nghiêng hoặc thủy chuẩn trong lò.",
            new[]
            {
                Step("Mở Chuyền cao. Thẻ Giếng đứng: chọn thước thép hoặc EDM, mốc mặt đất (tự điền H), tên mốc dưới hầm, "
                     + "chiều sâu giếng; 2 cột Lần 1 / Lần 2: số đọc mia a, b, các số đọc thước tại tia trên / dưới (ngăn "
                     + ";), nhiệt độ trên / dưới. Bấm Tính.",
                    "ZALDELIA_TD_CHUYENCAO", "Chuyền cao"),
                P("Kết quả: chiều dài l mỗi lần (hiệu chỉnh kiểm định, nhiệt độ), Δh = a − l − b, chênh trong trạm ≤ 3 "
                  + "mm, 2 lần ≤ (10 + 0,2·H) mm, độ cao mốc dưới hầm = trung bình."),
                Step("Thẻ Giếng nghiêng · lò > 8°: mỗi cạnh nhập S, V, i, v đo đi và đo về (hoặc tick góc thiên đỉnh) → "
                     + "chênh mỗi trạm ≤ 0,05·l cm, toàn tuyến ≤ 10·√(n₁ + n₂) mm, độ cao từng điểm.",
                    null, "Làm ngay"),
                Step("Thẻ Lò < 8°: mỗi trạm S, T hai lần (mia treo ghi âm), khoảng cách máy – mia → kiểm 5 mm, 5 m; có "
                     + "độ cao điểm cuối thì khép ≤ 50√L mm và phân bố theo chiều dài.",
                    null, "Làm ngay"),
                Step("\"Ghi độ cao vào danh mục mốc\" cập nhật H các điểm đã có toạ độ; \"Xuất Excel…\" / \"Chèn bảng "
                     + "vào bản vẽ\" in phiếu có dòng ký.",
                    null, "Làm ngay"),
            }));

        // Floor and roof points pair by names such as 1N / 1L. Otherwise a roof point is
        // recognised by standing at least 1,5 m above the surrounding floor. Stations about 10 m
        // apart are stated for drifts under 8°. The profile is drawn 1:1 on MC-TRACDOC_* layers.
        // Slope input accepts 12‰, 1.5% or degrees; 12‰ over 50 m is a 0,6 m rise. Four
        // identifiers appear: TRACDOC, SUATRACDOC, TRACDOCBANG and TIMLO.
        t.Add(new GuideTopic(D, "Trắc dọc đường lò",
            "Từ tệp điểm đo nền / nóc (TXT, sổ máy IDX) → trắc dọc + bảng như mẫu phòng; độ rộng lò, thiết kế, kiểm TCVN.",
            new[]
            {
                P("Đo ở lò: mỗi trạm đo 1 điểm nền (mặt đường xe) và 1 điểm nóc, cách nhau ~10 m (lò < 8°) hoặc 5 – 20 "
                  + "m (lò dốc) — TCVN 10673:2015 điều 8.4.2, 8.4.4. Sổ máy đặt tên 1N / 1L, 2N / 2L… thì plugin ghép "
                  + "trạm theo tên; tệp TXT tên tự do thì plugin nhận nóc theo cao độ (cao hơn nền xung quanh ≥ 1,5 m)."),
                Step("Bấm Trắc dọc, chọn tệp (TXT toạ độ hoặc IDX — chọn được nhiều tệp). Thẻ Điểm đo: xem cột VAI TRÒ "
                     + "(Nền / Nóc / Đặc biệt / Bỏ), sửa điểm nhận sai; chọn nhiều dòng rồi bấm \"Đặt là nền / nóc\" "
                     + "hoặc \"Bỏ\". Điểm đặc biệt (BT mặt bê tông, R ray, I thanh I…) được ghi tên + cos lên trắc dọc.",
                    "ZALDELIA_TD_TRACDOC", "Trắc dọc"),
                Step("Thẻ Trạm & kiểm tra: mặc định trục tự nối các điểm nền. Lò cong, có nhánh hoặc điểm lộn xộn: "
                     + "\"Chọn polyline trục…\" (bấm gần đầu trạm 01) hoặc \"Gióng thẳng 2 điểm…\". Điểm xa trục quá "
                     + "hành lang (nhánh lò, hầm bơm) tự bỏ. Xem bảng trạm và danh sách cần xem lại (khoảng cách > 10 m, "
                     + "nóc thấp, rộng bất thường).",
                    null, "Làm ngay"),
                Step("Độ rộng lò (tuỳ chọn): \"Chọn biên lò…\" quét 2 đường biên lò trên bình đồ → tại mỗi trạm đo vuông "
                     + "góc trục ra 2 biên; hàng Độ rộng lò tự bật. Chỗ ngã ba, hốc lò số đo lớn bất thường được đánh dấu "
                     + "để xem lại.",
                    null, "Làm ngay"),
                Step("Thẻ Bảng & trình bày: chọn hàng bảng (mặc định 6 hàng như bản Tracdoc-160 của phòng), độ dốc có dấu "
                     + "/ độ hay ‰, tỉ lệ, cỡ chữ; \"Lưu làm mẫu mặc định\" / \"Xuất mẫu…\" để cả phòng dùng chung. Thẻ "
                     + "Thiết kế (tuỳ chọn): cos đầu + độ dốc ‰ theo đoạn → đường thiết kế, chênh, kiểm 7.5.1.",
                    null, "Làm ngay"),
                Step("Bấm \"Vẽ trắc dọc\" → bấm điểm chèn (góc dưới trái bảng). Trắc dọc vẽ 1:1 (ngang = đứng, không "
                     + "phóng đại) trên layer MC-TRACDOC_*; số hiệu trạm + khoảng cách trên bình đồ ở layer TD-TRAM_LO.",
                    null, "Làm ngay"),
                Step("Lần đo sau: Sửa / cập nhật → bấm vào trắc dọc → \"Nạp thêm tệp…\" hoặc sửa → Vẽ lại tại chỗ cũ "
                     + "(không nhân đôi). Bảng trạm → Excel để lưu hồ sơ.",
                    "ZALDELIA_TD_SUATRACDOC", "Sửa trắc dọc"),
                Step("Không có tệp đo (lập thiết kế, chép sổ cũ): \"Từ bảng cọc\" → bấm điểm đầu lò (Enter = nhập toạ "
                     + "độ), nhập phương vị, chiều cao lò; mỗi dòng một cọc: khoảng cách từ cọc trước (bằng, hoặc tick "
                     + "NGHIÊNG), độ dốc 12‰ / 1.5% / độ hoặc cao độ nền, phương vị khi đổi hướng — dán thẳng từ Excel "
                     + "bằng Ctrl+V. Tạo trắc dọc → hộp thoại Trắc dọc như khi đọc tệp.",
                    "ZALDELIA_TD_TRACDOCBANG", "Từ bảng cọc"),
                Step("Lò cong, chỉ có 2 đường thành lò trên bình đồ: \"Tim lò từ 2 thành\", chọn lần lượt 2 thành → "
                     + "polyline tim lò (layer TD-TIM_LO); dùng làm trục bằng \"Chọn polyline trục…\" trong hộp thoại "
                     + "Trắc dọc.",
                    "ZALDELIA_TD_TIMLO", "Tim lò"),
                Warn("Toạ độ, cao độ gốc trong tệp không sửa được trong hộp thoại (TCVN 13.1) — sai thì sửa vai trò / bỏ "
                     + "điểm, hoặc đo lại."),
            }));

        // Vertical exaggeration is shown by example: 1:1000 horizontal and 1:100 vertical is 1000
        // / 100 = 10 times. The default rail band is 3‰–5‰. A 40 m segment rising 0,16 m is 4‰ and
        // passes; one rising 0,24 m is 6‰ and is flagged. A positive adjustment means raise the
        // rail. Chainage may be written Km0+125.5, that is 125,5 m.
        t.Add(new GuideTopic(D, "Trắc dọc đỉnh ray – mặt cống",
            "Thủy chuẩn dọc lò theo cọc → trắc dọc đỉnh ray, mặt cống, nền; thiết kế, nâng / hạ ray; kiểm độ dốc ray và cống dốc ngược.",
            new[]
            {
                P("Dùng cho lò vận tải đường ray: mỗi cọc đo cao độ đỉnh ray, mặt cống (rãnh nước), nền (tuỳ chọn). "
                  + "Plugin tính khoảng cách cộng dồn, độ dốc ‰ từng đoạn, so với độ dốc ray cho phép và chiều nước chảy "
                  + "trong cống, vẽ trắc dọc có bảng — đoạn vi phạm tô đỏ."),
                Step("Bấm \"Đỉnh ray – mặt cống\" (panel Trắc dọc, mục Trắc địa lò). Bản vẽ đã có trắc dọc đỉnh ray thì "
                     + "bấm vào nó để sửa, Enter = tạo mới.",
                    "ZALDELIA_TD_DINHRAY", "Đỉnh ray"),
                Step("Thẻ Số liệu cọc: mỗi dòng một cọc theo chiều lý trình tăng — Tên cọc · Lý trình (hoặc KC lẻ tới cọc "
                     + "trước) · Đỉnh ray · Mặt cống · Nền · Ghi chú. Chép bảng trong Excel, bấm ô đầu rồi Ctrl+V; hoặc "
                     + "\"Mở tệp TXT / CSV…\"; hoặc \"Tạo Excel mẫu…\" → nhập vào trang \"Số liệu cọc\" → \"Lấy từ Excel…\".",
                    null, "Làm ngay"),
                Step("Thẻ Thiết kế & kiểm tra: (tuỳ chọn) cao độ đỉnh ray thiết kế tại cọc đầu + độ dốc thiết kế ‰ (một "
                     + "số, hoặc \"lý trình:‰; …\" nhiều đoạn), hoặc bấm \"Đề xuất từ số liệu đo\" → cột Nâng / hạ (mm): "
                     + "dương = phải nâng ray, âm = phải hạ.",
                    null, "Làm ngay"),
                Step("Đặt ngưỡng độ dốc ray (mặc định 3‰ – 5‰ — đề xuất cho lò vận tải đường ray, sửa theo hộ chiếu / "
                     + "thiết kế) và chiều nước chảy trong cống (tự động = về phía cống thấp). Xem bảng kết quả: đoạn ✗ là "
                     + "ray ngoài ngưỡng, cống dốc ngược hoặc bằng (nước không chảy).",
                    null, "Làm ngay"),
                Step("Thẻ Trình bày: tỉ lệ ngang / đứng (vd 1:1000 / 1:100 — cao độ phóng đại 10 lần), cỡ chữ, hàng bảng, "
                     + "mũi tên độ dốc; \"Lưu làm mẫu mặc định\" để cả phòng dùng chung.",
                    null, "Làm ngay"),
                Step("Bấm \"Vẽ trắc dọc\" → bấm điểm chèn (góc dưới trái bảng). Đỉnh ray nét đậm (MC-TRACDOC_RAY), mặt "
                     + "cống (MC-TRACDOC_CONG), nền, ray thiết kế nét đứt; đoạn vi phạm và ô độ dốc tương ứng tô đỏ "
                     + "(MC-TRACDOC_LOI). Dưới bảng ghi thiết lập kiểm tra. Vẽ lại tại chỗ cũ không nhân đôi.",
                    null, "Làm ngay"),
                Step("\"Xuất Excel…\": bảng tính có công thức (KC lẻ, cao thiết kế, nâng / hạ, độ dốc) + căn cứ tính và "
                     + "thiết lập kiểm tra; ô vi phạm tô đỏ.",
                    null, "Làm ngay"),
                Tip("Cọc thiếu một cao độ (vd không đo cống) thì đường đó nối thẳng qua cọc kế có số liệu. Lý trình viết "
                    + "được dạng Km0+125.5."),
            }));

        // The default scale is 1:200 on both axes, so slopes are drawn true. The average cut
        // height is weighted by length: 30 m at 2,0 m plus 10 m at 3,0 m gives (60 + 30) / 40 =
        // 2,25 m. Dip input accepts forms such as 25, 25.30.00 and 450‰. Notes starting with "đứt
        // gãy" or an F-number are drawn as fault lines on DC-DUT_GAY.
        t.Add(new GuideTopic(D, "Trắc dọc lò chợ (gương chợ)",
            "Số liệu đo dọc gương chợ → chiều dài chợ thực, góc dốc, chiều cao khấu trung bình; trắc dọc nền + nóc, tô vỉa than, nhiều lần đo.",
            new[]
            {
                P("Lò chợ chạy theo hướng dốc từ lò đầu chợ (lò dọc vỉa vận tải, phía dưới) lên lò cuối chợ (lò dọc vỉa "
                  + "thông gió, phía trên). Đo các điểm dọc gương chợ: khoảng cách từ đầu chợ (nghiêng hoặc bằng), cao độ "
                  + "nền hoặc góc dốc đoạn, chiều cao khấu / chiều dày vỉa, ghi chú (đứt gãy, lớp kẹp…)."),
                Step("Bấm \"Trắc dọc lò chợ\" (Ribbon ZALDELIA Bản đồ → Trắc địa → Trắc địa lò → nhóm Trắc dọc). Bản vẽ đã "
                     + "có lò chợ thì bấm vào hình đã vẽ để mở đúng lần đo, Enter = mở lần đo mới nhất.",
                    "ZALDELIA_TD_LOCHO", "Trắc dọc lò chợ"),
                Step("Thẻ Số liệu đo: tên lò chợ, vỉa, ngày đo, lò đầu / lò cuối, chiều dài thiết kế; chọn khoảng cách "
                     + "nghiêng / bằng, cộng dồn từ đầu chợ / lẻ từ điểm trước; chiều cao đo vuông góc vỉa (mặc định) "
                     + "hoặc thẳng đứng.",
                    null, "Làm ngay"),
                Step("Nhập bảng điểm: gõ, dán từ Excel (chọn ô đầu, Ctrl+V), \"Đọc tệp txt / csv…\" hoặc \"Đọc Excel…\" "
                     + "(lấy \"Excel mẫu trống…\" để có đúng cột). Điểm đầu phải có cao độ nền; điểm sau có cao độ nền thì "
                     + "dùng, không thì tính từ góc dốc (25, 25.30.00, 450‰…).",
                    null, "Làm ngay"),
                Step("Thẻ Kết quả & kiểm tra: khoảng cách lẻ / cộng dồn nghiêng và bằng, góc dốc từng đoạn, nóc; chiều "
                     + "dài chợ thực so thiết kế, chiều cao khấu trung bình (gia quyền theo chiều dài), góc dốc trung bình; "
                     + "danh sách cần xem lại (đoạn > 10 / 20 m, chiều cao lệch, góc ghi khác cao độ, lệch thiết kế > 2 %).",
                    null, "Làm ngay"),
                Step("Thẻ Trình bày: tỷ lệ mặc định 1:200 ngang = đứng (mặt nghiêng thật, không phóng đứng); muốn phóng "
                     + "đứng thì cho tỷ lệ đứng lớn hơn. Mẫu tô than (SOLID / ANSI31…), kích thước ký hiệu lò đầu / cuối, "
                     + "hàng bảng thêm (cao độ nóc, cộng dồn bằng).",
                    null, "Làm ngay"),
                Step("Bấm \"Vẽ trắc dọc\" → bấm điểm chèn (góc dưới trái bảng): nền + nóc, tô vỉa than, lò đầu / cuối, "
                     + "nét đứt gãy + ghi chú, bảng tên điểm, khoảng cách, cao độ, chiều cao, góc dốc. Vẽ lại cùng lần đo "
                     + "thì thay hình cũ tại chỗ.",
                    null, "Làm ngay"),
                Step("Lần đo sau: chọn \"(lần đo mới)\" ở ô Lần đo — mỗi lần đo (theo ngày) lưu trong bản vẽ và vẽ riêng. "
                     + "\"Xuất Excel…\" ra số liệu đo + kết quả + căn cứ (công thức, ký hiệu).",
                    null, "Làm ngay"),
                Tip("Ghi chú bắt đầu bằng \"đứt gãy\" hoặc \"F1\", \"F12\"… được vẽ nét đứt gãy (layer DC-DUT_GAY) cắt "
                    + "qua vỉa; ghi chú khác chỉ ghi chữ trên nóc."),
            }));

        // The mine's local system uses a 4-parameter Helmert fit. Each common point gives two
        // equations, so at least two points are needed, and more allow the per-point corrections
        // the step mentions. The warning says the two rotation-sign conventions differ by under 1
        // m and that geodetic height is kept unchanged. Only the single-point step names an
        // identifier.
        t.Add(new GuideTopic(D, "Chuyển đổi toạ độ",
            "VN-2000 ↔ WGS-84, đổi kinh tuyến trục, hệ giả định của mỏ.",
            new[]
            {
                Step("Một điểm: chọn hệ đầu vào, nhập toạ độ → xem đồng thời VN-2000 bản vẽ, WGS-84 (độ-phút-giây và độ "
                     + "thập phân), VN-2000 kinh tuyến trục khác, hệ giả định, hệ số tỉ lệ chiều dài.",
                    "ZALDELIA_TD_CHUYENDOI", "Chuyển đổi"),
                Step("Theo file: chọn file (Tên a b h mỗi dòng), hệ của file và hệ cần chuyển sang → file kết quả ghi cạnh "
                     + "file gốc.",
                    null, "Làm ngay"),
                Step("Hệ giả định của mỏ: nhập các điểm trùng (toạ độ cả 2 hệ) → Tính tham số (4 tham số Helmert) → xem "
                     + "số hiệu chỉnh từng điểm, bỏ tick điểm sai lớn rồi tính lại → Lưu vào bản vẽ.",
                    null, "Làm ngay"),
                Warn("7 tham số VN-2000 → WGS-84 theo QĐ 05/2007/QĐ-BTNMT. Hai quy ước dấu góc xoay cho kết quả lệch nhau "
                     + "cỡ dưới 1 m — kiểm bằng một điểm có toạ độ cả hai hệ, chọn quy ước đúng trong \"Hệ toạ độ\". Độ "
                     + "cao: giữ độ cao trắc địa, chưa tính dị thường độ cao."),
            }));

        // Describes the file layout line by line: BEGIN, four "name, X, Y, H" lines, one ignored
        // instrument-height line, then one line per point. Angles are read clockwise from the
        // orientation direction, in dotted form such as 263.04.08 = 263 + 4/60 + 8/3600 ≈
        // 263.068889 degrees. Results go to the input name plus _ketqua.csv. Angles outside
        // 30°–150° are reported as weak.
        t.Add(new GuideTopic(D, "Giao hội hàng loạt từ tệp",
            "Giao hội góc thuận nhiều điểm từ 2 trạm, đưa vào danh mục mốc.",
            new[]
            {
                P("Tệp (dạng phần mềm cũ, vd giaohoi2g.txt): dòng BEGIN; 4 dòng \"tên, X, Y, H\" lần lượt trạm A, điểm "
                  + "định hướng A, trạm B, điểm định hướng B (X = Bắc); 1 dòng chiều cao máy (bỏ qua); mỗi dòng sau: tên "
                  + "điểm, góc tại A, góc tại B, cột 4. Góc dạng 263.04.08 hoặc độ thập phân, tính từ hướng định hướng "
                  + "thuận chiều kim đồng hồ."),
                Step("Bấm \"Giao hội từ tệp\", chọn tệp; chọn cột 4 là cao độ điểm hay bỏ qua.",
                    "ZALDELIA_TD_GIAOHOILOAT", "Giao hội từ tệp"),
                P("Dòng lệnh báo điểm có góc giao hội < 30° hoặc > 150° (hình yếu) và điểm giao phía sau trạm (sai chiều "
                  + "góc / điểm định hướng). Kết quả ghi ra <tệp>_ketqua.csv."),
                Step("Đồng ý \"Thêm vào danh mục mốc\": các điểm vào danh mục (loại Trạm máy) và được vẽ lên bản vẽ.",
                    null, "Làm ngay"),
            }));

        // Largest topic: seventeen Step items, each with its own identifier, plus one tip. Contour
        // assignment takes a first height and a step, and a negative step goes downward: 120 with
        // step −5 gives 120, 115, 110. The thinning example suggests 15–20 m spacing at 1:1000.
        // Filtered points move to switched-off "<layer>_LOC" layers rather than being deleted.
        // Export offers 0–8 decimals, defaulting to 3.
        t.Add(new GuideTopic(D, "Sửa bản đồ số hóa",
            "Đồng mức chưa có cao độ, điểm sai cao độ, chữ đè, đối tượng trùng, polyline 3D đứt đoạn.",
            new[]
            {
                Step("Đồng mức số hóa chưa có cao độ: bấm \"Gán cao độ đồng mức\", kéo đường cắt từ đường có cao độ đầu "
                     + "tiên băng qua các đường, nhập cao độ đầu + bước (âm = đi xuống).",
                    "ZALDELIA_TD_GANDM", "Gán cao độ"),
                Step("Đồng mức có số ghi trên đường: \"Gán cao độ theo chữ số\", bấm 1 chữ số mẫu (lấy layer chữ), khoanh "
                     + "vùng đồng mức → mỗi đường nhận cao độ của chữ nằm trên nó. Đường không có chữ / chữ mâu thuẫn được "
                     + "chọn sẵn để gán tiếp bằng đường cắt. Kiểm tra số liệu (tab ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng "
                     + "mức) cũng báo đồng mức 2D còn cao độ 0.",
                    "ZALDELIA_TD_GANDMCHU", "Gán theo chữ"),
                Step("Xem nhanh địa hình bản đồ số hóa: \"Mặt cắt từ đường\", bấm 2 điểm tuyến (hoặc P chọn polyline), "
                     + "chọn đường (Enter = mọi đường cắt qua) → mặt cắt từ đồng mức / polyline 3D / line, không cần dựng "
                     + "bề mặt; đường cao độ 0 bị bỏ và được báo.",
                    "ZALDELIA_TD_MCDUONG", "Mặt cắt từ đường"),
                Step("Đồng mức bị đứt: \"Nối đồng mức\", chọn lần lượt 2 đoạn — nối theo 2 đầu gần nhau nhất (2 đầu trùng "
                     + "thì thành đường kín).",
                    "ZALDELIA_TD_NOIDM", "Nối đồng mức"),
                Step("Cả vùng sai mốc độ cao: \"Đổi cao độ điểm\" (panel Điểm & chữ, cạnh Xóa điểm, Dịch chữ đè), chọn "
                     + "điểm (POINT, chữ cao độ, block) và số cộng thêm.",
                    "ZALDELIA_TD_DOICAO", "Đổi cao độ"),
                Step("\"Xóa điểm trong vùng\": chọn polyline kín, layer (Enter = mọi layer) — đếm và hỏi trước khi xóa.",
                    "ZALDELIA_TD_XOADIEM", "Xóa điểm"),
                Step("\"Lọc điểm quá gần\": chọn vùng (Enter = cả bản vẽ), gõ khoảng cách tối thiểu (vd 1:1000 ≈ 15–20 "
                     + "m) → giữ điểm cách đều, ưu tiên điểm trên mép / chân tầng và điểm cao / thấp nhất; điểm bị lọc "
                     + "chuyển sang layer \"<layer>_LOC\" đang tắt (không xóa). Bề mặt vẫn lấy cả điểm ẩn khi Cập nhật; "
                     + "bật layer _LOC để xem lại, U để hoàn tác. Đỉnh gãy mép / chân tầng luôn giữ nhưng không để chữ cao "
                     + "độ đè nhau (tầng dốc, đỉnh mép sát đỉnh chân: giữ đỉnh gãy góc lớn hơn).",
                    "ZALDELIA_TD_LOCDIEM", "Lọc điểm"),
                Step("\"Lọc theo ô lưới\": chọn vùng, cạnh ô (vd 10 m) → mỗi ô giữ 1 điểm (đỉnh gãy mép / chân tầng luôn "
                     + "giữ, rồi điểm trên mép, điểm cao / thấp nhất ô, điểm gần tâm ô); điểm khác sang layer _LOC như Lọc "
                     + "điểm. Lọc điểm quá gần cũng giữ đỉnh gãy; cả hai không để chữ cao độ đè nhau.",
                    "ZALDELIA_TD_LOCLUOI", "Lọc ô lưới"),
                Step("\"Che điểm theo mã\": chọn vùng → xem danh sách mã đang có → gõ các mã (dấu phẩy) → An (ẩn các mã "
                     + "đó) hoặc Giu (chỉ giữ các mã đó). Điểm ẩn sang layer _LOC, trả lại bằng \"Trả điểm đã lọc\".",
                    "ZALDELIA_TD_LOCMA", "Che theo mã"),
                Step("\"Xóa điểm ngoài vùng\": chọn polyline kín ranh giới khu đo → xóa mọi điểm / chữ cao độ nằm ngoài "
                     + "(hỏi lại trước khi xóa, U để hoàn tác).",
                    "ZALDELIA_TD_XOANGOAI", "Xóa ngoài vùng"),
                Step("Xem lại điểm đã lọc: \"Hiện / ẩn điểm đã lọc\" bật các layer _LOC (gõ lại để ẩn).",
                    "ZALDELIA_TD_HIENLOC", "Hiện / ẩn"),
                Step("Bật lại hẳn: \"Trả điểm đã lọc\", khoanh vùng (điểm đã lọc tạm hiện để chọn; Enter = cả bản vẽ) → "
                     + "điểm và chữ cao độ về layer gốc, layer _LOC trống tự xóa.",
                    "ZALDELIA_TD_TRADIEM", "Trả điểm"),
                Step("\"Xuất điểm ra tệp\": chọn vùng (Enter = cả bản vẽ), chọn thứ tự cột (Bacdong: Tên,X=Bắc,Y=Đông,Z,Mã "
                     + "— phần mềm mỏ khác nhập thẳng, giữ STT / mã; Dongbac: như X, Y AutoCAD), số chữ số thập phân (0–8, "
                     + "mặc định 3 — chọn theo phần mềm sẽ nhập tệp), đặt tên tệp. Thứ tự cột và số lẻ được nhớ cho lần "
                     + "sau. Điểm không có STT đặt tên D1, D2…",
                    "ZALDELIA_TD_XUATDIEM", "Xuất điểm"),
                Step("\"Dịch chữ đè\": chọn vùng chữ cao độ — chữ đè nhau được dịch ra chỗ trống quanh điểm của nó.",
                    "ZALDELIA_TD_DICHCHU", "Dịch chữ"),
                Step("\"Làm sạch bản đồ\": chọn vùng (Enter = cả Model), dung sai — báo số đối tượng trùng, độ dài 0, đỉnh "
                     + "trùng rồi mới hỏi sửa.",
                    "ZALDELIA_TD_LAMSACH", "Làm sạch"),
                Step("Polyline 3D: panel Sửa bản đồ số → nút \"Nối polyline 3D\" nối các polyline 3D / line chạm đầu nhau "
                     + "thành một đường dài (mép tầng, đường gãy).",
                    "ZALDELIA_TD_NOI3D", "Nối 3D"),
                Step("Nút \"Dời song song 3D\" (offset 3D) cạnh đó: tạo đường song song theo mặt bằng, giữ cao độ từng "
                     + "đỉnh (+ chênh cao nếu nhập).",
                    "ZALDELIA_TD_OFFSET3D", "Dời song song 3D"),
                Tip("Mọi lệnh sửa đều hoàn tác được bằng U. Sửa xong bấm \"Cập nhật\" (mục Bề mặt & đồng mức → panel Bề "
                    + "mặt) để dựng lại bề mặt theo số liệu mới."),
            }));

        // ZALDELIA_LT_TALUY is named three times because segment, batch and settings modes are
        // described as keywords (D, C, H, T) inside one command. The tick-layer rule follows the
        // crest layer. KH- layers swap MEP_TANG for TALUY, TK- layers keep their prefix, and all
        // others use TD-TALUY. The last step uses ZALDELIA_TD_KYHIEUDUONG for slope symbols along
        // a single line.
        t.Add(new GuideTopic(D, "Vẽ taluy trên bản đồ hiện trạng",
            "Ký hiệu taluy răng lược giữa đường mép và đường chân (mép tầng, taluy đường, bờ mương, bãi thải) — một đoạn, cả đường hoặc hàng loạt.",
            new[]
            {
                P("Dùng khi bản đồ hiện trạng đã có đường mép và đường chân (vẽ tay, nối điểm đo, hoặc nối polyline 3D). "
                  + "Lệnh chỉ thêm vạch taluy, không sửa đường mép / chân."),
                Step("Tab ZALDELIA Bản đồ → Bản đồ → mục Ký hiệu & biên tập → panel Sửa bản đồ số → nút to \"Taluy\" (cùng "
                     + "lệnh với nút Taluy ở ZALDELIA Khối lượng → Thiết kế mỏ → Thiết kế). Chọn đường MÉP (phía cao), rồi "
                     + "đường CHÂN (phía thấp); Enter ở bước chọn chân = không có chân, vạch dài cố định vuông góc đường mép.",
                    "ZALDELIA_LT_TALUY", "Vẽ taluy"),
                Step("Nhập bước vạch (m, khoảng cách giữa 2 vạch dọc đường mép); Enter = giữ bước lần trước. Vạch vẽ xong "
                     + "cùng lúc, U để hoàn tác.",
                    null, "Làm ngay"),
                H("Chỉ một đoạn"),
                Step("Ở câu hỏi bước vạch gõ D (Đoạn) → bấm điểm đầu và điểm cuối trên đường mép (bấm gần đường là tự "
                     + "chiếu lên). Đường mép kín thì chọn đi theo chiều vẽ hay ngược lại. Vẽ lại một đoạn chỉ thay vạch "
                     + "của đoạn đó; gõ C (Cả đường) để quay về kẻ cả đường.",
                    "ZALDELIA_LT_TALUY", "Taluy một đoạn"),
                H("Hàng loạt"),
                Step("Ở câu hỏi chọn đường mép gõ H (Hàng loạt) → quét chọn một lần mọi đường mép và chân (layer có "
                     + "MEP_TANG / CHAN_TANG), nhập bước vạch. ZALDELIA tự ghép mỗi mép với chân của nó (chân thấp hơn, nằm "
                     + "một phía, gần nhất) rồi vẽ hết; dòng lệnh báo số cặp, mép không tìm được chân, chân thừa.",
                    "ZALDELIA_LT_TALUY", "Taluy hàng loạt"),
                Tip("Cặp nào ghép sai thì vẽ riêng cặp đó bằng cách chọn từng đường (không gõ H)."),
                H("Thiết lập"),
                Step("Ở câu hỏi bước vạch gõ T (Thiết lập): nhịp vạch dài / ngắn, tỷ lệ vạch ngắn, hướng vạch (tới điểm "
                     + "gần nhất trên chân hoặc vuông góc mép), vạch dài cố định + cắt tại đường chân, đảo chiều, khoảng "
                     + "cách ghép tối đa khi Hàng loạt. Thiết lập nhớ cho lần sau, nút \"Mặc định\" trả về như ban đầu.",
                    null, "Làm ngay"),
                P("Layer vạch taluy theo layer đường mép: KH-MEP_TANG-2027 → KH-TALUY-2027, TK-… → TK-TALUY-…, còn lại "
                  + "TD-TALUY. Vẽ lại cùng cặp mép / chân thì thay bộ vạch cũ, không chồng lên."),
                H("Taluy nhỏ dọc một đường"),
                Step("Chỉ cần ký hiệu taluy dọc MỘT đường, không có đường chân (taluy đường, bờ kè, taluy nhỏ): mục Ký "
                     + "hiệu & biên tập → panel Ký hiệu → nút xổ Ký hiệu → \"Ký hiệu đường\", chọn \"Taluy đắp nhỏ\" / "
                     + "\"Taluy đào nhỏ\" rồi chọn polyline — ký hiệu lặp dọc đường theo cỡ bản đồ, đổi tỷ lệ tự vẽ lại.",
                    "ZALDELIA_TD_KYHIEUDUONG", "Ký hiệu đường"),
            }));

        // States field frame = (paper − 2 × 10 mm) × scale denominator. An A3 landscape sheet of
        // 420 × 297 mm at 1:1000 gives (400 × 1000) × (277 × 1000) mm, that is 400 m × 277 m. Each
        // sheet gets a layout named "Tờ row-column". The centreline variant, ZALDELIA_TD_KHUNGTIM,
        // rotates each sheet to the segment it covers.
        t.Add(new GuideTopic(D, "Khung bản đồ xiên, tờ in",
            "Chia tờ in xoay theo lô / tuyến, tạo Layout từng tờ.",
            new[]
            {
                Step("Bấm \"Khung xiên\": chọn tỷ lệ, khổ giấy (ngang), bấm 2 điểm theo chiều dài lô "
                     + "(Enter = không xoay), chọn polyline vùng (Enter = 2 góc), chồng mép.",
                    "ZALDELIA_TD_KHUNGXIEN", "Khung xiên"),
                P("Khung thực địa = (khổ giấy − 2 × 10 mm) × mẫu số tỷ lệ; vẽ trên layer TD-KHUNG_IN, ghi "
                  + "\"Tờ hàng-cột · tỷ lệ · khổ\"."),
                Step("Đồng ý tạo Layout: mỗi tờ một Layout \"Tờ hàng-cột\" (DWG To PDF, khung nhìn khóa đúng "
                     + "tỷ lệ, xoay theo khung) — in hàng loạt bằng lĩnh vực In ấn (tab ZALDELIA Tiện ích).",
                    null, "Làm ngay"),
                Step("Tuyến dài (đường, lò, băng tải): \"Khung theo tim\", chọn tỷ lệ, khổ, polyline tim, "
                     + "chồng mép → các tờ nối tiếp dọc tim, mỗi tờ xoay theo đoạn nó phủ; đoạn cong ra "
                     + "ngoài khung được báo.",
                    "ZALDELIA_TD_KHUNGTIM", "Khung theo tim"),
            }));

        // Inserts the two topics returned by FrameTopics directly after the oblique-frame topic.
        t.AddRange(FrameTopics());

        // Each vertex height is the previous height + i × horizontal length. From 150,00 m at 5‰
        // over 120 m the next vertex is 150,60 m; at −3‰ it would be 149,64 m. Slopes accept ‰, %
        // or d for degrees, and a bare number reuses the last unit. The tip names
        // ZALDELIA_LT_DOCDUONG inside its text rather than as an identifier argument.
        t.Add(new GuideTopic(D, "Đường theo độ dốc",
            "Vẽ đường lò, rãnh nước, đường vận tải theo độ dốc thiết kế; gán cao độ cho đường có sẵn theo 2 đầu.",
            new[]
            {
                Step("Tab ZALDELIA Bản đồ → Bản đồ → mục Ký hiệu & biên tập → panel Sửa bản đồ số → nút \"Đường theo độ dốc\". Bấm điểm đầu: bắt vào điểm cos / đỉnh 3D thì lấy luôn cao độ (Enter ở câu hỏi cao độ), "
                     + "không thì gõ cao độ.",
                    "ZALDELIA_TD_DUONGDOC", "Đường theo độ dốc"),
                Step("Gõ độ dốc: 5‰ (hoặc 5 khi đơn vị lần trước là ‰), -3‰ xuống dốc, 2% (đường ô tô), "
                     + "1.5d (độ). Enter = giữ độ dốc lần trước.",
                    null, "Làm ngay"),
                Step("Bấm lần lượt các điểm tiếp theo — cao độ mỗi đỉnh = cao độ đỉnh trước + i × chiều dài "
                     + "ngang. \"Doc\" để đổi độ dốc cho các đoạn sau, \"Hoantac\" bỏ đỉnh vừa bấm, Enter là xong.",
                    null, "Làm ngay"),
                Step("Chọn có ghi nhãn \"i = +5‰\" giữa từng đoạn hay không (nhớ cho lần sau). Kết quả là "
                     + "polyline 3D trên layer hiện hành, dùng làm đường gãy cho bề mặt.",
                    null, "Làm ngay"),
                H("Nội suy đường có sẵn"),
                Step("Gõ \"Noisuy\" ở câu hỏi điểm đầu, chọn polyline / line (bấm gần đầu có cao độ đầu), "
                     + "gõ cao độ đầu, rồi cao độ cuối — hoặc \"Doc\" để cho độ dốc. Lệnh tạo polyline 3D "
                     + "mới cùng layer, cao độ đỉnh theo chiều dài ngang cộng dồn; báo độ dốc thực tế. Có thể xóa đường gốc.",
                    null, "Làm ngay"),
                Tip("Kiểm tra độ dốc tuyến đường vận tải đã vẽ: nút \"Dốc đường nhanh\" (tab ZALDELIA Khối lượng → Thiết kế mỏ → mục Đường & vận chuyển → panel Kiểm tra & vận chuyển; ZALDELIA_LT_DOCDUONG) tô đỏ đoạn vượt giới hạn."),
            }));

        // Two selection keywords are described: Trong keeps objects wholly inside the boundary,
        // and Catqua also keeps crossing objects whole. Membership is tested per entity kind:
        // insertion point for text, points and blocks; vertices for lines; bounding box for
        // others. By that rule, a polyline with one vertex outside is not taken under Trong.
        t.Add(new GuideTopic(D, "Trích vùng bản đồ ra bản vẽ mới",
            "Gửi một khu vực (một lô, một tầng) cho đơn vị khác mà không gửi cả bản đồ.",
            new[]
            {
                Step("Vẽ (hoặc chọn sẵn) một polyline kín bao khu vực. Tab ZALDELIA Bản đồ → Bản đồ → mục Ký hiệu & biên tập → panel Ký hiệu → \"Trích vùng\", chọn polyline đó.",
                    "ZALDELIA_TD_TRICHVUNG", "Trích vùng"),
                Step("Chọn \"Trong\" (chỉ đối tượng nằm hẳn trong vùng) hoặc \"Catqua\" (thêm đối tượng cắt qua đường bao — lấy nguyên đối tượng, không cắt).",
                    null, "Làm ngay"),
                Step("Chọn nơi lưu và tên tệp .dwg. Bản vẽ mới giữ nguyên toạ độ, layer, kiểu chữ, block; có cả đường bao. Bản vẽ đang mở không bị sửa gì.",
                    null, "Làm ngay"),
                Tip("Chữ, điểm, block xét theo điểm chèn; đường xét theo các đỉnh; đối tượng khác (hatch, kích thước…) xét theo khung bao."),
                Warn("Tệp đích đang mở ở AutoCAD / máy khác thì lệnh báo và dừng — đóng tệp đó rồi chạy lại."),
            }));

        // The list holds 31 topics added directly, plus the PointTopics results, plus the two from
        // FrameTopics, in that interleaved order.
        return t;
    }

    /// <summary>
    /// Builds a new two-element array on each call; it is private to SurveyGuide and consumed by
    /// Topics. The first topic's title is the FrameTopic constant, and its items follow the frame
    /// window's five numbered sections. Paper size is the smallest sheet from A4 to 4A0 that fits,
    /// with a custom size beyond 4A0. A grid step of 0 means 10 cm of paper, that is 100 m at
    /// 1:1000. The second topic covers the standalone grid, ZALDELIA_TD_LUOIKM.
    /// </summary>
    private static IEnumerable<GuideTopic> FrameTopics() => new[]
    {
        new GuideTopic(D, FrameTopic,
            "Cửa sổ Lưới & khung: vùng, lưới, khung & toạ độ, Layout & in, quản lý khung; xem trước, mẫu thông số.",
            new[]
            {
                P("Mọi thông số nhập trong cửa sổ, bên phải có hình xem trước đúng khung sẽ vẽ (khung "
                  + "trong / ngoài, lưới, toạ độ viền, ô góc, ghi chú ngoài khung). Dòng lệnh chỉ còn "
                  + "bấm góc / chọn polyline. Thông số nhớ cho lần sau; mẫu thông số lưu, xuất, nhập để "
                  + "dùng chung."),
                Step("Bấm \"Lưới & khung\" (tab ZALDELIA Bản đồ → Bản đồ → mục Khung & lưới). Chân cửa sổ: chọn "
                     + "mẫu (vd \"Bình đồ 1:1000 như mẫu T9\") → \"Nạp mẫu\".", "ZALDELIA_TD_LUOIKHUNG", "Mở cửa sổ"),
                H("1. Vùng & tỷ lệ"),
                P("Tỷ lệ 1:500 … 1:5000. Cách chọn vùng: bấm 2 góc · bấm góc dưới trái với kích thước "
                  + "nhập (m) · bấm góc dưới trái, vùng vừa khổ giấy chọn (ZALDELIA tự tính khung lớn nhất "
                  + "vừa khổ, trừ dải khung và ghi chú) · chọn polyline có sẵn · nhập toạ độ 2 góc "
                  + "(X Bắc, Y Đông)."),
                P("\"Làm tròn góc\": 4 góc khung nằm trên lưới, số trên viền chẵn bước (như mẫu T9); bấm "
                  + "góc sát nút lưới (trong 1 cm giấy) thì lấy đúng nút đó; dời / kéo khung thì góc tự về "
                  + "nút gần nhất. Tên tờ = tên Layout; trống thì Khung 1, Khung 2…"),
                P("Dấu + lưới trong khung là một block (chọn / tắt / dời cả lưới một lần); tâm mỗi dấu + "
                  + "có điểm — bắt Node ra đúng toạ độ chẵn (bắt đầu mút nhánh dấu + lệch nửa cạnh dấu)."),
                H("2. Lưới"),
                P("Bước lưới (m; 0 = 10 cm giấy). Kiểu lưới trong khung: dấu + (như mẫu T9) · đường liền · "
                  + "đường mảnh xám + dấu + · không lưới. Cạnh dấu + (mm giấy)."),
                H("3. Khung & toạ độ"),
                P("Dải khung trong – ngoài, nét khung ngoài (mm; 0 = theo layer), cách ghi toạ độ (hai "
                  + "dòng km / 3 số · như mẫu T9 · đủ số mét · không ghi), cỡ chữ, ô góc ghi km, ghi cả 4 "
                  + "cạnh hay chỉ trái + dưới, chữ cạnh đứng xoay dọc. Ghi thêm ngoài khung: tên tờ, mũi "
                  + "tên Bắc, dòng tỷ lệ, thước tỷ lệ, ghi chú (hệ toạ độ…)."),
                H("4. Layout & in"),
                P("Khổ giấy tự động (nhỏ nhất vừa khung, A4 → 4A0; khung lớn hơn 4A0 — vd bản đồ 1:1000 vùng vài km — "
                  + "thì khổ tùy ý đúng cỡ khung, máy in \"ZALDELIA PDF\" tự tạo) hoặc cố định A4 … 4A0 đứng / ngang; khung không vừa khổ "
                  + "thì máy báo tỷ lệ vừa và cho đổi luôn; kiểu in .ctb; khung tên tùy chọn: chọn block có trong "
                  + "bản vẽ hoặc tệp .dwg — chèn vào Layout, góc dưới phải trùng góc dưới phải khung trong. Trống = không chèn, dán tay như trước."),
                Step("Bấm \"Chọn vùng và tạo\" → bấm trên bản vẽ theo cách đã chọn → khung + Layout tạo "
                     + "xong, cửa sổ mở lại để tạo tờ tiếp.", null, "Làm ngay"),
                H("5. Khung trong bản vẽ"),
                P("Danh sách khung: tỷ lệ, vùng, khổ, lưới, có Layout. Phóng tới · Mở Layout · \"Nạp thông "
                  + "số của khung\" vào các ô · \"Áp thông số đang nhập cho khung\" (cùng tỷ lệ: vẽ lại "
                  + "tại chỗ, giữ khung tên đã dán; tick \"Tạo lại Layout\" khi đổi khổ / kiểu in / khung tên) · Đổi tên "
                  + "(cả Layout) · Xóa · In PDF (các tờ chọn ghép 1 tệp)."),
                Tip("Dời / kéo grip đường khung ở Model thì hết lệnh lưới, khung nhìn, toạ độ trên Layout "
                    + "tự cập nhật đúng kiểu đã chọn; U hoàn tác trả cả Layout."),
                Tip("Bấm vào lưới / khung đã vẽ bằng \"Sửa lưới\" là mở đúng cửa sổ, chọn sẵn khung / lưới đó."),
            }),
        new GuideTopic(D, "Lưới toạ độ cho vùng bất kỳ",
            "Dấu + / đường lưới toạ độ, ghi toạ độ, theo vùng 2 góc / bản vẽ / polyline / khung / toạ độ; danh sách lưới.",
            new[]
            {
                Step("Bấm \"Lưới toạ độ\": tỷ lệ, bước (0 = 10 cm giấy), kiểu (dấu + / đường liền / đường mảnh + dấu +), "
                     + "cạnh dấu +, ghi toạ độ (không / mép trái + dưới / cạnh mọi dấu +), cỡ chữ.",
                    "ZALDELIA_TD_LUOIKM", "Lưới toạ độ"),
                P("Vùng: bấm 2 góc · cả phạm vi bản vẽ · polyline · theo khung theo vùng đã có · nhập toạ độ; "
                  + "\"Làm tròn vùng\" để lưới chạy tới mép vùng chẵn bước. Bấm \"Vẽ lưới\"."),
                P("Danh sách lưới trong bản vẽ: phóng tới, nạp thông số, \"Vẽ lại với thông số đang nhập\" "
                  + "(giữ vùng), xóa. Chạy lại trên cùng vùng thì thay lưới cũ."),
            }),
    };
}
