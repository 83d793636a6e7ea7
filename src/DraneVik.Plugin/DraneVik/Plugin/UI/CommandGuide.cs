/*
 * Produces the topics for the plugin's command reference and info pages. All yields a fixed
 * catalogue of command topics and ends with one info topic. Topics materializes that catalogue
 * once and hands it to ByRibbon, which rebuilds the command part around the ribbon's own tabs and
 * groups. ByRibbon reuses the catalogue's descriptions and falls back to ribbon tooltips for
 * commands the catalogue lacks. One case-insensitive set of placed command names keeps each
 * command to a single appearance unless the ribbon marks it as shared. If any regrouping step
 * throws, the catalogue is used unchanged, and either result passes through GuideRegistry.Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.UI
{
    /// <summary>Dữ liệu thẻ "Danh sách lệnh" trong Cách sử dụng — MỌI lệnh hiện có của plugin, nhóm theo lĩnh vực
    /// (giống bản ZALDELIA CAD hiện hành: Hầm lò, Địa chất, Bản đồ — Bề mặt / Hiển thị / Điểm đo, Mặt cắt và khối lượng,
    /// Thiết kế mỏ, Trắc địa, In ấn, Công cụ).</summary>
    public static class CommandGuide
    {
        /// <summary>
        /// Domain value carried by every command topic; D is an alias for it. ByRibbon compares
        /// each topic's domain against this value to decide whether the topic is regrouped by
        /// ribbon or passed through untouched.
        /// </summary>
        public const string CommandsTab = "Danh sách lệnh";
        /// <summary>
        /// Domain of the info topic. Because it differs from CommandsTab, the info topic is never
        /// merged into ribbon tabs and is never cut down to leftover commands. It is appended in
        /// its original form at the end of the regrouped list.
        /// </summary>
        public const string InfoTab = "Thông tin";

        /// <summary>Thẻ duy nhất — mọi thẻ khác gộp theo lĩnh vực.</summary>
        private const string D = CommandsTab;

        /// <summary>Danh sách lệnh chia theo Ribbon; lỗi thì dùng danh sách viết tay (domain + heading).</summary>
        public static IEnumerable<GuideTopic> Topics()
        {
            // Materialized once, so the iterator in All runs a single time and the same topic
            // objects serve both the ribbon regrouping and the fallback. ByRibbon also picks the
            // common topic out of this same list, and the leftover pass compares topics against
            // it.
            var hand = All().ToList();
            // Tên lệnh + tiêu đề nhóm theo Ribbon ZALDELIA, mô tả lấy từ danh sách viết tay hoặc tooltip Ribbon.
            // Thêm lệnh chỉ cần đăng ký trên Ribbon — trang này cập nhật theo.
            List<GuideTopic> topics;
            // Any exception while regrouping abandons the partial result entirely. It may come
            // from RibbonBuilder, from the First lookup or from FirstSentence. As a result, topics
            // is either a complete ribbon-ordered list or the whole hand-written list, never a
            // mix.
            try { topics = ByRibbon(hand); }
            catch (System.Exception ex)
            {
                // The exception is logged, so the fallback is recorded in the error log even
                // though the user still sees a complete page.
                Log.Error("Không chia được danh sách lệnh theo Ribbon — dùng danh sách viết tay", ex);
                // The fallback keeps the hand-written order: the general topic, then the domain
                // topics in yield order, then the info topic last. Paragraphs and notes stay
                // intact, which ribbon mode drops.
                topics = hand;
            }
            // Both paths end here, so whatever GuideRegistry.Open does applies equally to the
            // ribbon-grouped list and the hand-written list.
            return GuideRegistry.Open(topics);
        }

        /// <summary>
        /// Rebuilds the command topics in ribbon order. The output holds the common topic
        /// unchanged, then one topic per ribbon tab with at least one command to show. Next come
        /// hand-written topics cut down to commands no ribbon group listed, then topics of other
        /// domains as they are. The placed set is mutated across all these passes, so their order
        /// decides where a command ends up when several places could claim it.
        /// </summary>
        private static List<GuideTopic> ByRibbon(List<GuideTopic> hand)
        {
            // Description lookup keyed by command name and ignoring case, so a ribbon name written
            // in different case still finds its text. TryAdd keeps the first text it meets. If a
            // name is listed in two hand topics, the text from the topic yielded earlier is the
            // one shown.
            var desc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Command keeps only real command blocks, meaning the Command kind with a non-null
            // name. That filter is what lets b.Command! be used without a further check. Headings,
            // paragraphs and tips never enter the lookup.
            foreach (var b in hand.SelectMany(t => t.Blocks).Where(Command))
                desc.TryAdd(b.Command!, b.Text);

            // Takes the first topic of domain D, which is the general topic because All yields it
            // first. Putting another D topic above it would change which topic is pinned at the
            // head and which names seed placed. First throws if no D topic exists, and Topics then
            // uses the fallback.
            var common = hand.First(t => t.Domain == D); // "Chung" dùng chung cho các tab
            // Seeded with the common topic's commands. A ribbon group that repeats one of them,
            // for example ZALDELIA_HELP, then skips it unless the ribbon lists that command as shared.
            // The comparison ignores case, like the description lookup.
            var placed = new HashSet<string>(common.Blocks.Where(Command).Select(b => b.Command!), StringComparer.OrdinalIgnoreCase);

            // The common topic always leads the list, keeping its own title, summary and blocks
            // exactly as written.
            var topics = new List<GuideTopic> { common };
            // Each pair is a ribbon tab name and its groups in ribbon order; each group is a
            // heading name with its command names. The tab order seen here is the order of the
            // resulting topics.
            foreach (var (ribbon, groups) in RibbonBuilder.CommandGroups())
            {
                // Collects the heading and command blocks for one ribbon tab across all its
                // groups; it is reset for every tab.
                var blocks = new List<GuideBlock>();
                foreach (var (g, cmds) in groups)
                {
                    // placed.Add returns true only the first time a name is seen, so a command
                    // stays in the first tab and group that lists it. Later listings keep it only
                    // if SharedCommands contains it. On first sight the shared check is skipped by
                    // short-circuiting. ToList matters because the query has side effects.
                    // Enumerating it twice, once for Count and again for Select, would make the
                    // second pass see every name as placed and drop every non-shared command.
                    var fresh = cmds.Where(c => placed.Add(c) || RibbonBuilder.SharedCommands.Contains(c)).ToList(); // lệnh trùng → chỉ giữ ở tab đầu
                    // A group whose commands were all placed earlier adds nothing. No heading ever
                    // appears without a command beneath it.
                    if (fresh.Count == 0) continue;
                    // The group's heading block takes its text directly from the ribbon group
                    // name.
                    blocks.Add(G.H(g));
                    // Hand-written text wins when it exists. A command known only to the ribbon
                    // gets the first sentence of its tooltip, so a command registered only on the
                    // ribbon still appears here with a description.
                    blocks.AddRange(fresh.Select(c => G.Cmd(c,
                        desc.TryGetValue(c, out var d) ? d : FirstSentence(RibbonBuilder.TooltipOf(c)))));
                }
                // A tab with no fresh commands is dropped. The summary lists the tab's group
                // headings in order: headings "Bề mặt" and "Hiển thị" give "Theo Ribbon: Bề mặt ·
                // Hiển thị." The topic's title is the ribbon tab name.
                if (blocks.Count > 0)
                    topics.Add(new GuideTopic(D, ribbon, "Theo Ribbon: "
                        + string.Join(" · ", blocks.Where(b => b.Kind == GuideKind.Heading).Select(b => b.Text)) + ".", blocks));
            }
            // Titles already used by the common topic and the ribbon tabs, compared with the
            // default case-sensitive comparer. It is filled once, before the leftover pass, and
            // that pass does not add to it.
            var taken = new HashSet<string>(topics.Select(t => t.Title));
            // The remaining hand-written command topics in yield order. The info topic is excluded
            // because its domain is InfoTab, and the common topic is excluded because it already
            // leads the list.
            foreach (var t in hand.Where(t => t.Domain == D && t != common))
            {
                // Keeps only command blocks whose name is not yet placed: commands no ribbon group
                // listed and no earlier hand topic kept. Headings, paragraphs and tips are
                // dropped, so Thông gió, which holds only a paragraph, vanishes in ribbon mode.
                // Adding each kept name to placed stops a name repeated across hand topics from
                // showing twice.
                var blocks = t.Blocks.Where(b => Command(b) && placed.Add(b.Command!)).ToList();
                // Copies the topic with only its remaining commands. The hand-written summary is
                // kept even though some commands it mentions have moved to ribbon tabs. If a
                // ribbon tab already carries the same title, the suffix " (lệnh khác)" tells the
                // two apart. A hand topic named like a tab becomes that name followed by " (lệnh
                // khác)".
                if (blocks.Count > 0) topics.Add(t with { Title = taken.Contains(t.Title) ? t.Title + " (lệnh khác)" : t.Title, Blocks = blocks });
            }
            // Topics of any other domain, which in All is only the info topic, are appended last
            // in their original form, paragraphs and steps included.
            topics.AddRange(hand.Where(t => t.Domain != D)); // thẻ Cách sử dụng giữ nguyên
            // The final order is the common topic, ribbon tabs, leftover hand topics, then other
            // domains.
            return topics;
        }

        /// <summary>
        /// Shortens a tooltip to its lead clause, cutting at the first '.' or ';' only when that
        /// mark sits past index 20. A very short lead is therefore never cut into a stub. Example:
        /// "Open the settings dialog; choose a layer" has ';' at index 24, giving "Open the
        /// settings dialog". "Zoom in. Then pick" has '.' at index 7, so the whole string is
        /// returned trimmed.
        /// </summary>
        private static string FirstSentence(string s)
        {
            // IndexOfAny returns -1 when neither mark occurs, which fails the > 20 test and keeps
            // the whole string. A null tooltip throws here, and inside ByRibbon that sends Topics
            // to the hand-written fallback.
            int i = s.IndexOfAny(new[] { '.', ';' });
            // s[..i] stops before the mark itself, so the result never ends in the period or
            // semicolon. Trim then removes any spaces at either end, including spaces from a
            // tooltip with no cut.
            return (i > 20 ? s[..i] : s).Trim();
        }

        /// <summary>
        /// The hand-written catalogue is yielded lazily in display order. Every command topic uses
        /// domain D. The general topic must come first because ByRibbon picks it with First, and
        /// the info topic comes last under its own domain. Each G.Cmd pairs a command name with
        /// text that ByRibbon reuses as the description wherever the ribbon lists that name. G.P
        /// notes appear only in the fallback list.
        /// </summary>
        private static IEnumerable<GuideTopic> All()
        {
            // This topic is pinned at the head of the ribbon list, and its command names seed the
            // placed set, so ribbon tabs repeat those commands only if they are shared. ZALDELIA_CANCU
            // has its own entry beside ZALDELIA_CHIDAN, so either name typed on the ribbon finds a
            // description.
            yield return new GuideTopic(D, "Chung",
                "Hướng dẫn, kích hoạt, thông tin, cập nhật, có gì mới.",
                [
                G.Cmd("ZALDELIA_HUONGDAN", "Mở cửa sổ hướng dẫn"),
                G.Cmd("ZALDELIA_HOC", "Học thực hành: danh sách bài theo hạng mục, làm thật từng bước trên bản vẽ demo"),
                G.Cmd("ZALDELIA_NOIBAT", "Tính năng mới nổi bật: xem lại bảng giới thiệu (kể cả mục đã tắt \"Không hiện lại\")"),
                G.Cmd("ZALDELIA_CHIDAN",
                    "Bật / tắt bảng Chỉ dẫn · Căn cứ kỹ thuật: các bước, công thức, viện dẫn TCVN / thông lệ, số liệu bài đang tính (nút \"Chỉ dẫn\" trên Ribbon; tên cũ ZALDELIA_CANCU)"),
                G.Cmd("ZALDELIA_CANCU", "Tên cũ của ZALDELIA_CHIDAN (bảng Chỉ dẫn · Căn cứ kỹ thuật)"),
                G.Cmd("ZALDELIA_KICHHOAT", "Kích hoạt plugin (nhập mã, xem trạng thái, hủy kích hoạt)"),
                G.Cmd("ZALDELIA_HELP", "Danh sách lệnh (thẻ này; đồng thời in ra dòng lệnh)"),
                G.Cmd("ZALDELIA_INFO", "Thông tin phiên bản"),
                G.Cmd("ZALDELIA_RIBBON", "Ẩn / hiện từng tab Ribbon: ZALDELIA Hầm lò, ZALDELIA Bản đồ, ZALDELIA Khối lượng, ZALDELIA Địa chất, ZALDELIA Tiện ích (tab ZALDELIA CAD luôn hiện)"),
                G.Cmd("ZALDELIA_CAPNHAT", "Kiểm tra cập nhật, tải và cài bản mới"),
                G.Cmd("ZALDELIA_COGIMOI", "Có gì mới: những thay đổi của các phiên bản"),
                G.Cmd("ZALDELIA_DIEUKHOAN", "Điều khoản sử dụng ZALDELIA CAD (quyền tác giả, giá trị pháp lý của số liệu, giới hạn trách nhiệm)"),
                G.Cmd("ZALDELIA_GOPY", "Góp ý / báo lỗi / ý tưởng mới gửi người phát triển (kèm ảnh chụp, nhật ký lỗi)"),
                G.Cmd("ZALDELIA_GOPY_CUATOI", "Góp ý của tôi: trạng thái góp ý đã gửi, phản hồi của người phát triển, trả lời lại"),
                G.Cmd("ZALDELIA_LIENHE", "Liên hệ tác giả: mã QR Telegram"),
                G.Cmd("ZALDELIA_TRANGWEB", "Mở trang web ZALDELIA CAD (thgcad.example/thgcad): giới thiệu, tải bộ cài, bản quyền, điều khoản, liên hệ")
                ]);

            // In ribbon mode, the closing paragraph about commonly used section names is dropped
            // with the other non-command blocks. Only the fallback list shows it, under this
            // topic's commands.
            yield return new GuideTopic(D, "Hầm lò — Hộ chiếu",
                "Ngã ba, danh mục tiết diện, khung A3, chuẩn trình bày ZALDELIA.",
                [
                G.Cmd("ZALDELIA_HL_TRINHTU", "Trình tự dựng vì (vì 11,2): chép nguyên 6 tờ mẫu, thay tên lò, mã, số tờ, số mặt cắt"),
                G.Cmd("ZALDELIA_HL_NGABA", "Tạo ngã ba từ polyline tim: chiếu bằng, vì theo bước chống, mặt cắt ngang 2 lò"),
                G.Cmd("ZALDELIA_HL_TIETDIEN", "Danh mục tiết diện lò / vì chống (vòm, hình thang)"),
                G.Cmd("ZALDELIA_KHUNG_A3", "Chèn khung A3 chuẩn ZALDELIA theo tỷ lệ"),
                G.Cmd("ZALDELIA_HL_CHUAN", "Đưa chuẩn ZALDELIA vào bản vẽ: kiểu chữ, dim, ghi chú, layer HC, khung, block vì"),
                G.Cmd("ZALDELIA_HL_THEP", "Gạch mặt cắt thép khung chống SVP17 / 22 / 27 / 33, thép I (bảng / nhập tay) tại điểm bấm, tỷ lệ chọn"),
                G.P("Danh mục tiết diện có nhóm \"Tên phòng quen dùng\" (ST, SV, SVP, GT — tên + Sđ gợi ý, kích thước ước lượng, cần đối chiếu hộ chiếu).")
                ]);

            // When the ribbon places one of these surface commands in a tab, its text is looked up
            // here ignoring case. Any command the ribbon does not list reappears under this title
            // after the ribbon tabs.
            yield return new GuideTopic(D, "Bản đồ — Bề mặt",
                "Kiểm tra số liệu, dựng / sửa bề mặt theo kỳ (nhập điểm máy đo, điểm cos: xem Bản đồ — Điểm đo).",
                [
                G.Cmd("ZALDELIA_LT_BANG", "Mở bảng ZALDELIA (danh sách bề mặt)"),
                G.Cmd("ZALDELIA_LT_KIEMTRA", "Kiểm tra số liệu điểm của bề mặt"),
                G.Cmd("ZALDELIA_LT_ZOOMLOI", "Zoom tới vị trí lỗi đang chọn"),
                G.Cmd("ZALDELIA_LT_TAO", "Tạo bề mặt"),
                G.Cmd("ZALDELIA_LT_SUA", "Sửa bề mặt đang chọn"),
                G.Cmd("ZALDELIA_LT_CAPNHAT", "Dựng lại bề mặt từ bản vẽ"),
                G.Cmd("ZALDELIA_LT_CAPNHATTATCA", "Dựng lại tất cả bề mặt"),
                G.Cmd("ZALDELIA_LT_RANHGIOI", "Đặt / bỏ ranh giới bề mặt"),
                G.Cmd("ZALDELIA_LT_XOA", "Xóa định nghĩa bề mặt"),
                G.Cmd("ZALDELIA_LT_TRACAO", "Tra cao độ, độ dốc, hướng dốc tại điểm trên 1 / nhiều bề mặt (ΔH đào / đắp); 2 điểm: dốc, dài, phương vị, khúc dốc nhất"),
                G.Cmd("ZALDELIA_LT_GANCAO", "Gán cao độ polyline / line theo bề mặt → polyline 3D"),
                G.Cmd("ZALDELIA_LT_KIEMBEMAT", "Kiểm độ chính xác bề mặt bằng điểm kiểm tra (RMSE, TCVN 5.2.2.2)"),
                G.Cmd("ZALDELIA_LT_THEMDT", "Thêm điểm / đường gãy / đồng mức / mặt 3D ở layer bất kỳ vào bề mặt đã có (Them / Bo / Xem)"),
                G.Cmd("ZALDELIA_LT_LOTIN", "Lỗ / vùng bỏ qua của bề mặt; bấm loại / khôi phục tam giác"),
                G.Cmd("ZALDELIA_LT_LOAITG", "Bấm loại / khôi phục từng tam giác TIN (lưu trong bề mặt)"),
                G.Cmd("ZALDELIA_LT_DUONGBAO", "Đường bao lõm tự động từ TIN (cạnh tối đa / alpha) → ranh giới bề mặt"),
                G.Cmd("ZALDELIA_LT_LATCANH", "Lật cạnh tam giác TIN bằng tay"),
                G.Cmd("ZALDELIA_LT_SINHDIEM", "Sinh lưới điểm có cao độ trên bề mặt")
                ]);

            // "-ZALDELIA_LT_XUAT3D" and "ZALDELIA_LT_XUAT3D" are separate keys in both the description
            // lookup and placed. Each form is matched, placed and described independently, and one
            // can appear without the other.
            yield return new GuideTopic(D, "Bản đồ — Hiển thị",
                "Mặt 3D, đồng mức, điểm cos, xem 3D, hướng dốc.",
                [
                G.Cmd("ZALDELIA_LT_MAT3D", "Vẽ mặt 3D tô màu theo cao độ"),
                G.Cmd("ZALDELIA_LT_DONGMUC", "Vẽ đường đồng mức cái / con + nhãn"),
                G.Cmd("ZALDELIA_LT_DMCOS", "Vẽ riêng đồng mức tại cos gõ vào (47.5 · 40,45,47.5 · dải 40:60:5), cả bề mặt hoặc trong polyline kín"),
                G.Cmd("ZALDELIA_LT_MAT3DVUNG", "Mặt 3D chỉ trong vùng chọn (tam giác hoặc lưới ô vuông bước d) cho file nhẹ"),
                G.Cmd("ZALDELIA_LT_DIEMCOS", "Vẽ điểm cos kiểu mỏ"),
                G.Cmd("ZALDELIA_LT_XEM3D", "Cửa sổ xem 3D, so sánh các kỳ"),
                G.Cmd("ZALDELIA_LT_XUAT3D", "Xuất phối cảnh 3D cho Blender (.zaldelia3d: scene.glb dựng sẵn + scene.json)"),
                G.Cmd("ZALDELIA_LT_LAYER3D", "Layer vẽ cho 3D: chọn loại (đường, ao hồ, moong nước, suối, nhà, cây, vùng vật liệu…) → tạo layer ZALDELIA3D_* làm hiện hành; chọn sẵn đối tượng thì chuyển sang"),
                G.Cmd("-ZALDELIA_LT_XUAT3D", "Xuất phối cảnh 3D bản dòng lệnh (không hộp thoại): hỏi Vùng / Bề mặt / Mẫu / Thư mục / Tên, Enter = giữ thiết lập đã lưu"),
                G.Cmd("ZALDELIA_LT_XOAHINH", "Xóa hình plugin đã vẽ cho bề mặt"),
                G.Cmd("ZALDELIA_LT_XOAMAT3D", "Chỉ xóa mặt 3D (file DWG nhẹ), giữ đồng mức"),
                G.Cmd("ZALDELIA_LT_DMIN", "Đồng mức để in (làm trơn, nhãn có chừa khoảng trống)"),
                G.Cmd("ZALDELIA_LT_TODAI", "Tô bình đồ theo dải cao độ + chú giải"),
                G.Cmd("ZALDELIA_LT_TODOC", "Tô bề mặt theo cấp độ dốc (gộp vùng, chú giải diện tích từng cấp)"),
                G.Cmd("ZALDELIA_LT_DMTUYEN", "Đồng mức chỉ trong dải ±B quanh polyline tuyến"),
                G.Cmd("ZALDELIA_LT_HUONGDOC", "Mũi tên hướng dốc trên bề mặt: lưới / trọng tâm tam giác, ghi % / độ, màu theo cấp dốc, chú giải")
                ]);

            // This is the longest domain list. Any name here that no ribbon group lists stays
            // under this title after the ribbon tabs, with the suffix added if a tab already uses
            // the same title.
            yield return new GuideTopic(D, "Khối lượng — Mặt cắt và khối lượng",
                "Hệ tuyến, mặt cắt, kế hoạch trên mặt cắt, khối lượng TIN / mặt cắt.",
                [
                G.Cmd("ZALDELIA_LT_QLTUYEN", "Cửa sổ Hệ tuyến & mặt cắt: quy trình 5 bước, danh sách hệ / tuyến, sửa, dựng lại, vẽ / cập nhật mặt cắt"),
                G.Cmd("ZALDELIA_LT_TUYEN", "Tạo hệ tuyến mặt cắt theo trục (cửa sổ: trục, khoảng cách, bề rộng, lý trình, đặt tên, xem trước)"),
                G.Cmd("ZALDELIA_LT_TUYENLE", "Thêm tuyến mặt cắt lẻ (cửa sổ: 2 điểm, polyline, toạ độ, vuông góc, song song)"),
                G.Cmd("ZALDELIA_LT_TUYENDL", "Tạo hệ tuyến theo trục — hỏi trên dòng lệnh (cho script)"),
                G.Cmd("ZALDELIA_LT_TUYENLEDL", "Thêm tuyến lẻ — hỏi trên dòng lệnh (cho script)"),
                G.Cmd("ZALDELIA_LT_MATCAT", "Vẽ mặt cắt nhiều bề mặt, mức tầng, tô đào / đắp"),
                G.Cmd("ZALDELIA_LT_CAPNHATMC", "Cập nhật mặt cắt chọn / mặt cắt đã cũ"),
                G.Cmd("ZALDELIA_LT_THAMSOMC", "Bảng tham số mặt cắt"),
                G.Cmd("ZALDELIA_LT_KIEUMC", "Áp kiểu trình bày hệ tuyến / mặt cắt — vẽ lại tại chỗ (đường bao, nét tuyến, tiêu đề, thẻ số liệu, cách tô, số cột)"),
                G.Cmd("ZALDELIA_LT_KHMC", "Kế hoạch trên mặt cắt: vẽ / gán đường kế hoạch"),
                G.Cmd("ZALDELIA_LT_SUAKH", "Sửa đỉnh kế hoạch (khoảng cách, cao độ)"),
                G.Cmd("ZALDELIA_LT_KHBINHDO", "Đưa kế hoạch từ mặt cắt lên bình đồ + bề mặt"),
                G.Cmd("ZALDELIA_LT_KHXUAT", "Xuất toạ độ kế hoạch (Excel / CSV / TXT)"),
                G.Cmd("ZALDELIA_LT_KHOILUONG", "Khối lượng giữa 2 bề mặt, theo mức, tách than, Excel"),
                G.Cmd("ZALDELIA_LT_DOICHIEU", "Đối chiếu, nghiệm thu khối lượng theo TCVN 10673:2015 5.2.4 (bảng + Excel + dòng ký)"),
                G.Cmd("ZALDELIA_LT_NGHIEMTHU", "Nghiệm thu đất đá bóc theo kỳ (TT 34/2018/TT-BCT): lũy kế, ngày đo lệch, chia thiết bị, biên bản"),
                G.Cmd("ZALDELIA_LT_KLMUCMC", "Khối lượng theo mức bằng mặt cắt, vỉa than trên mặt cắt"),
                G.Cmd("ZALDELIA_LT_KLMCVE", "Khối lượng từ mặt cắt vẽ sẵn (đường đầu / cuối kỳ, hatch theo lớp), theo mức, bảng, Excel"),
                G.Cmd("ZALDELIA_LT_DUNGVIA", "Dựng vách / trụ vỉa từ đường lộ vỉa"),
                G.Cmd("ZALDELIA_LT_CONGTRUC", "Cộng khối lượng nhiều hệ tuyến vào một bảng"),
                G.Cmd("ZALDELIA_LT_CAPNHATBANG", "Cập nhật bộ bảng khối lượng đã chèn"),
                G.Cmd("ZALDELIA_LT_MAUBANG", "Mẫu bảng khối lượng (cột theo mã trường), bảng dưới mặt cắt; lưu, xuất / nhập mẫu"),
                G.Cmd("ZALDELIA_LT_KYTINH", "Phép tính khối lượng theo kỳ: lưu, vẽ vùng, bảng tổng hợp"),
                G.Cmd("ZALDELIA_LT_DUKIEN", "Dự kiến khối lượng + khoảng sai lệch: so thực hiện với kế hoạch, lũy kế năm, bảng + Excel"),
                G.Cmd("ZALDELIA_LT_BIEUDO", "Biểu đồ khối lượng vào bản vẽ: theo mức, theo mặt cắt (+ V đào hoặc V đắp lũy kế), theo kỳ (dự kiến / thực hiện + lũy kế năm)"),
                G.Cmd("ZALDELIA_LT_SUADINHMC", "Sửa cao độ từng đỉnh đường trên mặt cắt (ZALDELIA / vẽ sẵn), dóng + điền cao độ"),
                G.Cmd("ZALDELIA_LT_NHANMC", "Cập nhật mặt cắt + bảng khối lượng theo đường địa hình đã kéo grip (Enter = cả bản vẽ; Bám = tự cho trùng chỗ lệch nhỏ)")
                ]);

            // The dash-prefixed pattern seen in the display topic recurs here: "-ZALDELIA_LT_HAO" and
            // "ZALDELIA_LT_HAO" are distinct entries with their own descriptions.
            yield return new GuideTopic(D, "Thiết kế mỏ — Vận chuyển và thiết kế",
                "Cung độ, tầng thiết kế, taluy, dốc đường.",
                [
                G.Cmd("ZALDELIA_LT_CUNGDO", "Cung độ vận chuyển bình quân"),
                G.Cmd("ZALDELIA_LT_TANG", "Thiết kế tầng tự động (có chọn địa hình: bề mặt ghép Đào, biên khai thác, cắt đường / taluy theo địa hình, khối lượng đào)"),
                G.Cmd("ZALDELIA_LT_RAITANG", "Rải N tầng liên tiếp từ một đường mép / chân (hở hoặc kín): H, góc sườn α, bề rộng mặt tầng B, lên / xuống → nối Bờ tầng KH"),
                G.Cmd("ZALDELIA_LT_BOTANG", "Vẽ bờ tầng kế hoạch từ mép / chân tầng trên bình đồ → bề mặt kế hoạch ghép địa hình gốc, biên khai thác, taluy, khối lượng kế hoạch"),
                G.Cmd("ZALDELIA_LT_TANGKH", "Thiết kế tầng: chọn 1 đường mép / tim mặt tầng (vd 3DPOLY 2 điểm có cos), nhập B, cos, H · α · đai phía đào và đắp → mặt tầng, sườn tới địa hình (biên trên / biên dưới), bề mặt \"KH tầng <kỳ>\", khối lượng đào, đắp"),
                G.Cmd("ZALDELIA_LT_CAPNHATKH", "Cập nhật KH: sửa đường mép / chân rồi dựng lại cả kỳ Bờ tầng KH không hỏi (bề mặt, biên khai thác, taluy, khối lượng)"),
                G.Cmd("ZALDELIA_LT_HAO", "Hào kế hoạch: một mép chân hào dốc (cos đầu + cuối / độ dốc / cos sẵn), rộng B, sườn α → giao tuyến địa hình, bề mặt kế hoạch, khối lượng đào"),
                G.Cmd("-ZALDELIA_LT_HAO", "Hào kế hoạch bản dòng lệnh (không hộp thoại): hỏi cách cos, cos đầu / cuối hoặc độ dốc, B, α, kỳ; Enter = giữ thiết lập đã lưu"),
                G.Cmd("ZALDELIA_LT_TALUY", "Ký hiệu taluy giữa mép và chân tầng (Thiết lập: vạch dài / ngắn, tỷ lệ, hướng, đảo chiều, cắt theo chân; D = một đoạn giữa 2 điểm; H = hàng loạt, tự ghép mép – chân)"),
                G.Cmd("ZALDELIA_LT_DOCDUONG", "Kiểm tra độ dốc dọc đường"),
                G.Cmd("ZALDELIA_LT_DUONGCAN", "Nổ mìn: đường cản W từng lỗ, khoảng cách tới mép tầng, vẽ W, bảng + Excel"),
                G.Cmd("ZALDELIA_LT_NOMIN3D", "Nổ mìn: xem 3D lỗ khoan, đường cản, mép / chân tầng")
                ]);

            // Placement of these ZALDELIA_DM commands in ribbon mode depends only on the ribbon groups,
            // not on the prefix or on this topic's title. This summary line shows only in the
            // fallback or when leftover commands keep the topic alive.
            yield return new GuideTopic(D, "Thiết kế mỏ — Đường vận tải mỏ",
                "Thiết kế đường mỏ theo QCVN 04:2009/BCT + TCVN 4054:2005: tuyến, cong, cọc, trắc dọc / ngang, đào đắp, kiểm tra.",
                [
                G.Cmd("ZALDELIA_DM_TUYEN", "Tuyến đường mỏ: hộp thoại 7 thẻ, vẽ bình đồ / trắc dọc / trắc ngang / bảng, Excel"),
                G.Cmd("ZALDELIA_DM_3D", "Đường 3D: polyline 3D có cao độ + bề mặt nền ghép mặt đường (đào + đắp), tự vẽ lại khi sửa tuyến"),
                G.Cmd("ZALDELIA_DM_CONG", "Gán bán kính đường cong tại đỉnh tuyến, chuyển tiếp clôtôit (tùy chọn)"),
                G.Cmd("ZALDELIA_DM_AODUONG", "Kết cấu áo đường + bóc hữu cơ: vẽ trên trắc ngang, khối lượng từng lớp"),
                G.Cmd("ZALDELIA_DM_COC", "Bước cọc, thêm / bỏ cọc bổ sung"),
                G.Cmd("ZALDELIA_DM_TRACDOC", "Trắc dọc tự nhiên + đường đỏ + cong đứng; lấy đường đỏ từ polyline"),
                G.Cmd("ZALDELIA_DM_TRACNGANG", "Trắc ngang thiết kế tại mọi cọc"),
                G.Cmd("ZALDELIA_DM_DAODAP", "Bảng khối lượng đào đắp nền đường, Excel"),
                G.Cmd("ZALDELIA_DM_BANGCONG", "Bảng yếu tố cong + cắm cong chi tiết"),
                G.Cmd("ZALDELIA_DM_TOADOCOC", "Bảng toạ độ cọc, tệp cho máy toàn đạc"),
                G.Cmd("ZALDELIA_DM_KIEMTRA", "Kiểm tra tuyến theo tiêu chuẩn (căn cứ từng chỉ tiêu)"),
                G.Cmd("ZALDELIA_DM_CAPNHAT", "Cập nhật tuyến khi tim / địa hình đổi"),
                G.Cmd("ZALDELIA_DM_MAUBANG", "Mẫu bảng trắc dọc / chữ dưới trắc ngang đường mỏ: chọn, đổi nhãn, thứ tự hàng, cao chữ, cao hàng")
                ]);

            // If a name here also appeared in an earlier hand topic, the lookup keeps only the
            // earlier text, because it keeps the first text added.
            yield return new GuideTopic(D, "Thiết kế mỏ — Nổ mìn",
                "Bãi nổ: lưới lỗ, danh sách lỗ, thiết kế – thực hiện, kíp vi sai, thuốc nổ, sơ đồ.",
                [
                G.Cmd("ZALDELIA_NM_LOKHOAN", "Nổ mìn: danh sách lỗ bãi nổ (lưới lỗ / điểm / Excel), thông số từng lỗ, sửa nhiều lỗ, vẽ nhãn"),
                G.Cmd("ZALDELIA_NM_BANG", "Nổ mìn: bảng thiết kế – thực hiện, lỗ thiếu / thừa, lỗ có nước; bảng + Excel"),
                G.Cmd("ZALDELIA_NM_VISAI", "Nổ mìn: kíp vi sai — đấu nối, thời điểm nổ, cảnh báo, mô phỏng, bảng thứ tự nổ"),
                G.Cmd("ZALDELIA_NM_THUOC", "Nổ mìn: lượng thuốc nổ từng lỗ, nạp / bua, tổng thuốc, tổng kíp; bảng + Excel"),
                G.Cmd("ZALDELIA_NM_SODO", "Nổ mìn: sơ đồ bãi nổ theo mẫu hộ chiếu (khung, dim a / b / W, chú giải)")
                ]);

            // This topic holds no command, so it adds nothing to the lookup or to placed. In
            // ribbon mode it is dropped, and it appears only in the fallback list.
            yield return new GuideTopic(D, "Thông gió",
                "Đang phát triển — chưa có lệnh.",
                [
                G.P("Lĩnh vực Thông gió đang được xây dựng; nút dự kiến hiện mờ trên Ribbon.")
                ]);

            // Marker catalogue commands. If some of them are missing from the ribbon, they survive
            // under this title with this summary unchanged.
            yield return new GuideTopic(D, "Trắc địa — Hệ toạ độ và mốc",
                "Hệ toạ độ bản vẽ, danh mục mốc lưu trong DWG, chuyển đổi toạ độ.",
                [
                G.Cmd("ZALDELIA_TD_HETOADO", "Hệ toạ độ bản vẽ (VN-2000, KTT, múi) + kiểu vẽ mốc"),
                G.Cmd("ZALDELIA_TD_CHUYENDOI", "Chuyển đổi toạ độ: VN-2000 ↔ WGS-84, đổi KTT, hệ giả định"),
                G.Cmd("ZALDELIA_TD_MOC", "Mở bảng ZALDELIA (danh mục mốc)"),
                G.Cmd("ZALDELIA_TD_THEMMOC", "Thêm mốc"),
                G.Cmd("ZALDELIA_TD_SUAMOC", "Sửa mốc đang chọn"),
                G.Cmd("ZALDELIA_TD_XOAMOC", "Xóa mốc đang chọn (cả hình đã vẽ)"),
                G.Cmd("ZALDELIA_TD_ZOOMMOC", "Phóng tới mốc đang chọn"),
                G.Cmd("ZALDELIA_TD_NHAPMOC", "Nhập danh mục mốc từ TXT / CSV"),
                G.Cmd("ZALDELIA_TD_XUATMOC", "Xuất danh mục mốc TXT / CSV / KML"),
                G.Cmd("ZALDELIA_TD_DOCMOC", "Đọc điểm đo có sẵn trên bản đồ thành danh mục"),
                G.Cmd("ZALDELIA_TD_VEMOC", "Vẽ (lại) các mốc trong bảng")
                ]);

            // Coordinate-labelling and calculation commands. Their descriptions feed the ribbon
            // tabs wherever the ribbon lists these names.
            yield return new GuideTopic(D, "Trắc địa — Ghi toạ độ và bài toán",
                "Ghi toạ độ, bảng toạ độ, nghịch, thuận, giao hội.",
                [
                G.Cmd("ZALDELIA_TD_GHITOADO", "Ghi toạ độ điểm có đường dẫn, đánh số thứ tự + bảng toạ độ"),
                G.Cmd("ZALDELIA_TD_BANGTOADO", "Chèn bảng toạ độ (danh mục / điểm chọn / số thứ tự đã đánh)"),
                G.Cmd("ZALDELIA_TD_NGHICH", "Bài toán nghịch: phương vị, cạnh, chênh cao"),
                G.Cmd("ZALDELIA_TD_THUAN", "Bài toán thuận: điểm mới từ phương vị + cạnh"),
                G.Cmd("ZALDELIA_TD_GIAOHOI", "Giao hội góc / cạnh / nghịch 3 điểm"),
                G.Cmd("ZALDELIA_TD_GIAOHOILOAT", "Giao hội góc thuận hàng loạt từ tệp → danh mục mốc + CSV")
                ]);

            // Field-book and adjustment commands. In ribbon mode, their order follows the ribbon
            // group rather than the order listed here.
            yield return new GuideTopic(D, "Trắc địa — Sổ đo và bình sai",
                "Đường chuyền, thủy chuẩn, bình sai chặt / gần đúng, hạn sai TCVN 10673:2015.",
                [
                G.Cmd("ZALDELIA_TD_SODO", "Sổ đo máy / sổ chữ: kiểm Bảng 7, điểm chi tiết, đưa sang bình sai"),
                G.Cmd("ZALDELIA_TD_BINHSAI", "Hồ sơ bình sai: nhập số liệu, tính (2D + độ cao hoặc 3D), đánh giá, báo cáo, sơ đồ, ghi danh mục"),
                G.Cmd("ZALDELIA_TD_DUONGCHUYEN", "Nhập đường chuyền đơn theo sổ (Điểm · Góc · Cạnh)"),
                G.Cmd("ZALDELIA_TD_THUYCHUAN", "Nhập chênh cao thủy chuẩn / lượng giác, bình sai độ cao"),
                G.Cmd("ZALDELIA_TD_NHAPBS", "Mở tệp bình sai dạng khối cũ / hồ sơ .thgbs / Excel mẫu"),
                G.Cmd("ZALDELIA_TD_VELUOI", "Vẽ (lại) sơ đồ lưới + elip sai số của một hồ sơ"),
                G.Cmd("ZALDELIA_TD_HANSAI", "Bảng hạn sai các cấp hạng (sửa, xuất / nhập)")
                ]);

            // This topic is yielded after the survey topics, so in the fallback it appears here
            // rather than beside the other map topics. It mixes ZALDELIA_LT, ZALDELIA_TD and ZALDELIA_GOIYZ
            // names, and in ribbon mode each goes wherever the ribbon lists it, whatever its
            // prefix.
            yield return new GuideTopic(D, "Bản đồ — Điểm đo và điểm cos",
                "Nhập điểm máy đo, điểm cos tự cập nhật cao độ, sửa điểm / chữ cao độ (ZALDELIA Bản đồ → Bản đồ → mục Điểm đo).",
                [
                G.Cmd("ZALDELIA_LT_NHAPDIEM", "Nhập điểm từ file máy đo (TXT/CSV) → điểm cos; tệp máy có trị đo (GSI, IDX, SDR…) → điểm cos lưu nguồn đo"),
                G.Cmd("ZALDELIA_LT_CAPNHATCOS", "Tính lại cao độ điểm cos theo 3DPOLY / 3DFACE / lưới mặt"),
                G.Cmd("ZALDELIA_LT_TUCOS", "Bật / tắt tự cập nhật cao độ điểm cos khi copy / di chuyển"),
                G.Cmd("ZALDELIA_LT_NHANCOS", "Bật / tắt số thứ tự và mã điểm trên điểm cos (cả bản vẽ)"),
                G.Cmd("ZALDELIA_LT_COCHUCOS", "Đổi cỡ chữ cao độ mọi điểm cos theo tỷ lệ bản đồ (1:1000 = 2, 1:2000 = 4) hoặc cỡ gõ tay"),
                G.Cmd("ZALDELIA_LT_THIETLAPCOS", "Thiết lập điểm cos (sai số bám tuyến, cỡ chữ, hiện STT / mã, layer lấy cao độ)"),
                G.Cmd("ZALDELIA_GOIYZ", "Bật / tắt gợi ý cao độ: trỏ / bắt điểm vào đỉnh 3D, POINT, điểm cos, điểm đo cũ → \"Z = …\" cạnh con trỏ; bắt điểm được điểm đo proxy phần mềm cũ"),
                G.Cmd("ZALDELIA_LT_CHUYENCOS", "Chuyển POINT + chữ cao độ / điểm đo proxy sang điểm cos ZALDELIA CAD (cao độ theo POINT hoặc theo chữ)"),
                G.Cmd("ZALDELIA_LT_COSCHU", "Cao độ điểm theo chữ: POINT / điểm cos mất cao độ nhận cao độ chữ gần nhất (ghép 1–1, báo điểm thiếu chữ / mơ hồ)"),
                G.Cmd("ZALDELIA_TD_NGUONDO", "Nguồn đo điểm cos: sổ lưu trong bản vẽ, sửa trạm / lần ngắm, xem trước, áp dụng, nhật ký, Excel"),
                G.Cmd("ZALDELIA_TD_TINHLAIDO", "Tính lại điểm cos có nguồn đo theo danh mục mốc hiện tại (sau khi sửa / bình sai lại trạm)"),
                G.Cmd("ZALDELIA_TD_GANNGUON", "Gắn nguồn đo cho điểm cos cũ: STT trùng tên + cách ≤ ngưỡng với sổ đã lưu"),
                G.Cmd("ZALDELIA_TD_DOICAO", "Cộng / trừ cao độ cả tập điểm"),
                G.Cmd("ZALDELIA_TD_XOADIEM", "Xóa điểm trong polyline kín"),
                G.Cmd("ZALDELIA_TD_XOANGOAI", "Xóa điểm nằm ngoài polyline kín (cắt gọn theo ranh giới khu đo)"),
                G.Cmd("ZALDELIA_TD_LOCDIEM", "Lọc điểm cos quá gần nhau theo khoảng cách, giữ đỉnh gãy nhưng không để chữ cao độ đè nhau (điểm lọc chuyển sang layer …_LOC đang tắt)"),
                G.Cmd("ZALDELIA_TD_LOCLUOI", "Lọc điểm theo ô lưới: mỗi ô giữ 1 điểm, giữ đỉnh gãy mép / chân tầng (điểm lọc sang layer …_LOC)"),
                G.Cmd("ZALDELIA_TD_LOCMA", "Che điểm cos theo mã: ẩn các mã đã chọn hoặc chỉ giữ các mã đó (layer …_LOC)"),
                G.Cmd("ZALDELIA_TD_HIENLOC", "Bật / tắt điểm đã lọc (các layer …_LOC) để xem lại"),
                G.Cmd("ZALDELIA_TD_TRADIEM", "Trả điểm đã lọc về layer gốc (vùng chọn hoặc cả bản vẽ)"),
                G.Cmd("ZALDELIA_TD_XUATDIEM", "Xuất điểm cao độ ra tệp Tên,X,Y,Z,Mã (giữ STT / mã điểm cos)"),
                G.Cmd("ZALDELIA_TD_DICHCHU", "Dịch chữ cao độ đè nhau")
                ]);

            // The closing paragraph carries option notes for the point-filter and
            // coordinate-system commands. Like every G.P, it survives only in the fallback list.
            yield return new GuideTopic(D, "Trắc địa — Nối điểm, trắc ngang, cọc lò (kế hoạch 33)",
                "Nối điểm theo tên, điểm cos ↔ 3DPOLY, trắc ngang lò, cọc tim lò, cấu tạo vỉa lên lò chợ, sửa đồng mức.",
                [
                G.Cmd("ZALDELIA_TD_NOIDIEM", "Nối điểm theo danh sách tên (1-5-7-12, dải 20:35, mỗi dòng một đường, khép kín) → polyline 3D / 2D, chọn layer"),
                G.Cmd("ZALDELIA_TD_DIEMDINH", "Điểm cos ZALDELIA tại đỉnh polyline 3D / polyline có cao độ (bỏ đỉnh trùng, đánh STT theo tiền tố)"),
                G.Cmd("ZALDELIA_TD_POLYDIEM", "Nối các điểm cos đã chọn thành polyline 3D (theo thứ tự bấm / theo STT)"),
                G.Cmd("ZALDELIA_TD_TRACNGANGLO", "Trắc ngang lò tại cọc trắc dọc ZALDELIA / bảng nhập: mặt cắt đo chồng tiết diện thiết kế, ray, rãnh, S đào thực / TK, lẹm / lấn, Excel"),
                G.Cmd("ZALDELIA_TD_COCLO", "Cọc + toạ độ cọc tim lò: bước cọc, cọc 100 m, cọc cong TĐ / P / TC, lý trình, bảng toạ độ cọc, Excel"),
                G.Cmd("ZALDELIA_TD_LOCHOCTV", "Chèn cột cấu tạo vỉa (ZALDELIA_DC_CAUTAOVIA) tại điểm đo của trắc dọc lò chợ + thông số vỉa"),
                G.Cmd("ZALDELIA_TD_SUADM", "Sửa / làm trơn một đường đồng mức giữa 2 điểm bấm, lược đỉnh dày, giữ cao độ / layer"),
                G.P("Lọc điểm (ZALDELIA_TD_LOCDIEM / LOCLUOI): gõ G = góc tối thiểu giữ đỉnh gãy (mặc định 15°), P = phạm vi (mọi điểm / chỉ trên đường 3D / chỉ điểm ngoài). Hệ toạ độ (ZALDELIA_TD_HETOADO): ký hiệu mốc theo cấp hạng (tam giác hạng I–IV, giải tích, đường chuyền cấp 1 / 2, đường sườn, thủy chuẩn).")
                ]);

            // This is the largest topic, and beyond its title it covers map sheets, grids, symbols
            // and contour tools. Any of its commands missing from the ribbon is kept in ribbon
            // mode under this title.
            yield return new GuideTopic(D, "Trắc địa — Tiến độ lò",
                "Đường lò, đo gương, mét lò tháng.",
                [
                G.Cmd("ZALDELIA_TD_LO", "Mở bảng ZALDELIA (danh mục mốc) — phần Đường lò"),
                G.Cmd("ZALDELIA_TD_LOMOI", "Khai báo đường lò mới"),
                G.Cmd("ZALDELIA_TD_GUONG", "Đo gương: cập nhật tiến độ, vẽ đoạn lò mới + nhãn"),
                G.Cmd("ZALDELIA_TD_SUAGUONG", "Sửa / xóa lần đo, sửa thông số lò"),
                G.Cmd("ZALDELIA_TD_VELO", "Vẽ lại một / tất cả lò"),
                G.Cmd("ZALDELIA_TD_ZOOMLO", "Phóng tới lò đang chọn"),
                G.Cmd("ZALDELIA_TD_XOALO", "Xóa lò đang chọn (cả hình đã vẽ)"),
                G.Cmd("ZALDELIA_TD_METLO", "Bảng mét lò theo tháng / quý / năm — chèn bảng, xuất Excel"),
                G.Cmd("ZALDELIA_TD_CHOHUONG", "Cho hướng đào lò theo trục thiết kế: góc đặt máy, điểm hướng, mốc dốc, kiểm gương, phiếu + sơ đồ"),
                G.Cmd("ZALDELIA_TD_DINHHUONG", "Định hướng qua giếng: tam giác liên hệ, dây dọi, 2 giếng, con quay, lò bằng / phân tầng, sổ định hướng"),
                G.Cmd("ZALDELIA_TD_DOIHUONG", "Đào lò đối hướng: dự báo sai số gặp nhau, theo dõi 2 gương 50 / 20 / 7 / 3 m, thông báo, sai số khi thông"),
                G.Cmd("ZALDELIA_TD_CAMMOC", "Cắm mốc: yếu tố bố trí (phương vị, góc, cạnh, Δh) từ trạm máy, tệp cho máy"),
                G.Cmd("ZALDELIA_TD_KHOANNO", "Mạng lỗ khoan nổ mìn: lưới lỗ, cos miệng từ bề mặt, chiều sâu, tệp GNSS, so lỗ thực tế"),
                G.Cmd("ZALDELIA_TD_QUANTRAC", "Quan trắc dịch chuyển bờ mỏ / bãi thải: chu kỳ đo, tốc độ, cảnh báo, véc tơ"),
                G.Cmd("ZALDELIA_TD_DAMMAY", "Đám mây điểm LAS / XYZ: lọc, thưa hóa, điểm + bề mặt"),
                G.Cmd("ZALDELIA_TD_MATCATSCAN", "Mặt cắt lò từ scan: diện tích, đào lẹm / thiếu, hội tụ lò"),
                G.Cmd("ZALDELIA_TD_MANHBANDO", "Chia mảnh bản đồ, khung, lưới km, sơ đồ ghép mảnh"),
                G.Cmd("ZALDELIA_TD_KYHIEU", "Chèn ký hiệu bản đồ mỏ"),
                G.Cmd("ZALDELIA_TD_VEMA", "Vẽ điểm chi tiết theo mã: ký hiệu, nối đường theo bảng mã"),
                G.Cmd("ZALDELIA_TD_KHUNGXIEN", "Khung bản đồ xiên theo lô + tạo Layout từng tờ"),
                G.Cmd("ZALDELIA_TD_LUOIKHUNG", "Lưới & khung (cửa sổ): vùng 2 góc / kích thước / vừa khổ / polyline / toạ độ, kiểu lưới, toạ độ viền, ghi chú, Layout, khung tên, quản lý khung, in PDF"),
                G.Cmd("ZALDELIA_TD_LUOIKM", "Lưới toạ độ (cửa sổ): dấu + / đường liền, ghi toạ độ, vùng tùy chọn, danh sách lưới"),
                G.Cmd("ZALDELIA_TD_LUOIKHUNGDL", "Lưới & khung — hỏi trên dòng lệnh (cho script)"),
                G.Cmd("ZALDELIA_TD_LUOIKMDL", "Lưới toạ độ — hỏi trên dòng lệnh (cho script)"),
                G.Cmd("ZALDELIA_TD_TRACDOCBANG", "Trắc dọc lò từ bảng cọc nhập / dán Excel (khoảng cách, độ dốc hoặc cao độ, phương vị, chiều cao lò)"),
                G.Cmd("ZALDELIA_TD_TIMLO", "Tim lò từ 2 đường thành lò (làm trục trắc dọc)"),
                G.Cmd("ZALDELIA_TD_KHUNGTIM", "Khung xiên nối tiếp dọc polyline tim (tuyến, lò) + Layout từng tờ"),
                G.Cmd("ZALDELIA_TD_KYHIEUTL", "Đổi cỡ ký hiệu đã chèn (điểm, đường, vùng, nhà) theo tỷ lệ bản đồ mới"),
                G.Cmd("ZALDELIA_TD_KYHIEUTK", "Thống kê địa vật: ký hiệu theo loại, nhà (diện tích xây dựng / sàn), vùng (diện tích), đường (chiều dài), chèn bảng"),
                G.Cmd("ZALDELIA_TD_KYHIEUDUONG", "Ký hiệu dạng đường lặp dọc polyline (hàng rào, tường, dây điện, ray, mương, đường đất, taluy nhỏ, ranh giới); vẽ lại / đổi kiểu"),
                G.Cmd("ZALDELIA_TD_KYHIEUVUNG", "Ký hiệu vùng (ruộng, ao, vườn, rừng, bãi đá, dân cư…): rải so le không vượt biên, né lỗ, hoặc tô nét mẫu ZALDELIA"),
                G.Cmd("ZALDELIA_TD_NHA", "Nhà theo loại (kiên cố / bán kiên cố / tạm): chữ loại + số tầng, tô theo loại; từ polyline kín hoặc bấm góc; thống kê nhà"),
                G.Cmd("ZALDELIA_TD_KYHIEUMOI", "Ký hiệu người dùng: lưu hình vẽ thành ký hiệu điểm / đường (thư viện %AppData%\\DraneVik\\ky-hieu), xuất / nhập gói"),
                G.Cmd("ZALDELIA_TD_SUALUOI", "Sửa lưới toạ độ / lưới khung theo vùng đã vẽ (vùng, bước, cách ghi, dấu +) → vẽ lại đúng chỗ"),
                G.Cmd("ZALDELIA_TD_NHAPMIF", "Nhập bản đồ MapInfo MIF / MID: layer theo lớp / cột, đổi kiểu đường / tô / màu theo bảng, thuộc tính, cảnh báo hệ toạ độ"),
                G.Cmd("ZALDELIA_TD_GANDM", "Gán cao độ đồng mức hàng loạt bằng đường cắt"),
                G.Cmd("ZALDELIA_TD_GANDMCHU", "Gán cao độ đồng mức theo chữ số ghi trên đường (chọn 1 chữ mẫu + vùng đồng mức)"),
                G.Cmd("ZALDELIA_TD_NOIDM", "Nối 2 đoạn đồng mức"),
                G.Cmd("ZALDELIA_TD_MCDUONG", "Mặt cắt địa hình từ đồng mức / polyline 3D / line (không cần bề mặt)"),
                G.Cmd("ZALDELIA_TD_LAMSACH", "Làm sạch bản đồ số hóa (trùng, độ dài 0, đỉnh trùng)"),
                G.Cmd("ZALDELIA_TD_NOI3D", "Nối polyline 3D / line chạm đầu"),
                G.Cmd("ZALDELIA_TD_OFFSET3D", "Offset polyline 3D giữ cao độ"),
                G.Cmd("ZALDELIA_TD_DINHCOS", "Đỉnh & cos: bấm liên tục lên đường thêm đỉnh (cos tự nội suy; Gocos = gõ cos), bấm sát đỉnh sửa cos, Chiadeu chia đều theo bước, Doiduong đổi đường; polyline 2D gõ cos khác tự đổi sang 3DPOLY"),
                G.Cmd("ZALDELIA_TD_COSDUONG", "Đổi cos một / nhiều đường (đồng mức, đường cùng cos): cos mới hoặc cộng thêm ±Δ"),
                G.Cmd("ZALDELIA_TD_DUONGDOC", "Vẽ polyline 3D theo độ dốc (‰, %, độ) / nội suy cao độ đường có sẵn"),
                G.Cmd("ZALDELIA_TD_TRICHVUNG", "Trích vùng bản đồ (polyline kín) ra bản vẽ mới, giữ toạ độ"),
                G.Cmd("ZALDELIA_TD_CHUYENCAO", "Chuyền độ cao xuống hầm lò: giếng đứng (thước / EDM), giếng nghiêng lượng giác, thủy chuẩn lò < 8°"),
                G.Cmd("ZALDELIA_TD_TRACDOC", "Trắc dọc đường lò từ tệp TXT / IDX: nền, nóc, độ dốc, độ rộng lò, thiết kế — vẽ trắc dọc + bảng"),
                G.Cmd("ZALDELIA_TD_SUATRACDOC", "Sửa / cập nhật trắc dọc đã vẽ"),
                G.Cmd("ZALDELIA_TD_TRACDOCEXCEL", "Xuất bảng trạm trắc dọc ra Excel"),
                G.Cmd("ZALDELIA_TD_DINHRAY", "Trắc dọc đỉnh ray – mặt cống theo cọc: độ dốc ‰, thiết kế, nâng / hạ ray, kiểm ray 3‰ – 5‰, cống dốc ngược (tô đỏ), Excel"),
                G.Cmd("ZALDELIA_TD_LOCHO", "Trắc dọc lò chợ (gương chợ) theo số liệu đo: chiều dài thực, góc dốc, chiều cao khấu TB, tô vỉa than, lò đầu / cuối, nhiều lần đo, Excel")
                ]);

            // Geology commands. ZALDELIA_DC_CAUTAOVIA is defined here, while an earlier survey entry
            // only mentions it in text, so this is its only description.
            yield return new GuideTopic(D, "Địa chất",
                "Lỗ khoan (tệp txt), bảng mã nham thạch, lỗ khoan trên bình đồ, mặt cắt địa chất, tô nham thạch, khối lượng vỉa, thành lò, gương lò, cột địa tầng.",
                [
                G.Cmd("ZALDELIA_DC_LOKHOAN", "Dự án lỗ khoan: nhập tệp txt (cả thư mục) / Excel mẫu ZALDELIA (Lỗ khoan, Lớp, Đo nghiêng), trạng thái (đã khoan / thi công / phương án), kiểm số liệu, sửa lớp / góc dốc, vỉa gặp, xuất txt / Excel"),
                G.Cmd("ZALDELIA_DC_VELK", "Vẽ (lại) lỗ khoan lên bình đồ: ký hiệu, tên, cao độ miệng / đáy, vết lỗ cong, vỉa gặp"),
                G.Cmd("ZALDELIA_DC_BANGMA", "Bảng mã nham thạch: mã, tên, mẫu tô, màu, tỷ trọng, than — nhập / xuất tệp"),
                G.Cmd("ZALDELIA_DC_THAMDO", "Hào, giếng thăm dò, điểm lộ vỉa: Excel mẫu ZALDELIA / dán bảng / txt giếng, kiểm số liệu, trục hào từ polyline, xuất Excel kèm căn cứ"),
                G.Cmd("ZALDELIA_DC_VETD", "Vẽ (lại) hào, giếng, điểm lộ vỉa + ký hiệu thế nằm lên bình đồ"),
                G.Cmd("ZALDELIA_DC_LK3D", "Vẽ (lại) lỗ khoan 3D theo quỹ đạo: lớp nham thạch màu theo bảng mã, than nét đậm, tùy chọn ống trụ, tên + cao độ miệng"),
                G.Cmd("ZALDELIA_DC_LAYMAUTO", "Lấy mẫu tô của một hatch có sẵn thành tệp .pat (mẫu đá của phòng)"),
                G.Cmd("ZALDELIA_DC_THANHLO", "Thành lò địa chất: ranh giới lớp thành trái / phải, điểm đo, phương vị, thế nằm, mặt cắt ngang, mô tả → tờ thành lò khai triển"),
                G.Cmd("ZALDELIA_DC_GUONG", "Gương lò địa chất: lớp đá / than từ nền lên, thế nằm → góc dốc biểu kiến, đứt gãy, gắn lần đo gương Trắc địa → tờ gương tô theo bảng mã"),
                G.Cmd("ZALDELIA_DC_COTDIATANG", "Cột địa tầng lò xuyên vỉa: ranh giới lớp theo lý trình (hoặc từ thành lò) → chiều dày thật, cột 1:200 / 1:500, bảng tính + căn cứ"),
                G.Cmd("ZALDELIA_DC_MATCAT", "Mặt cắt địa chất theo hệ tuyến: thiết đồ lỗ khoan (chiếu theo quỹ đạo), điểm vách / trụ, lò cắt qua, thước cao độ; tự nối vỉa (tùy chọn)"),
                G.Cmd("ZALDELIA_DC_NHANMC", "Nhận mặt cắt địa chất phòng vẽ sẵn: tên tuyến, khung, thước cao độ (phóng đứng), tuyến trên bình đồ → hệ tuyến, lý trình"),
                G.Cmd("ZALDELIA_DC_TONHAMTHACH", "Tô nham thạch vùng bấm trên mặt cắt địa chất (theo đường vách / trụ tự vẽ), mẫu theo bảng mã, diện tích để tính khối lượng"),
                G.Cmd("ZALDELIA_DC_DIEMUON", "Thêm điểm uốn vào đường vách / trụ vỉa trên mặt cắt địa chất"),
                G.Cmd("ZALDELIA_DC_CAPNHATMC", "Cập nhật mặt cắt địa chất sau khi sửa đường vách / trụ: dò lại vùng tô, tính lại diện tích"),
                G.Cmd("ZALDELIA_DC_KLVIA", "Khối lượng vỉa / nhóm nham thạch giữa các mặt cắt địa chất (chóp cụt / trung bình cộng), tấn, bảng + căn cứ"),
                G.Cmd("ZALDELIA_DC_BEMATVIA", "Bề mặt vách / trụ vỉa từ lỗ khoan (+ mặt cắt địa chất) → bề mặt ZALDELIA VIA_<vỉa>_VACH / _TRU dùng cho mặt cắt, khối lượng; lưới mặt 3D, đồng mức"),
                G.Cmd("ZALDELIA_DC_CHIEUDAY", "Chiều dày, độ tro vỉa tại lỗ khoan: mẫu phân tích (Excel / txt), dày tính trữ lượng, Ak bình quân, nhập tay, xuất Excel có căn cứ"),
                G.Cmd("ZALDELIA_DC_DIEMCD", "Vẽ điểm chiều dày / độ tro của một vỉa lên bình đồ"),
                G.Cmd("ZALDELIA_DC_CAUTAOVIA", "Cấu tạo vỉa than tại các công trình: công thức than(kẹp)than, chiều dày, hệ số chứa than, Ak; cột cấu tạo theo tỷ lệ, bảng, Excel"),
                G.Cmd("ZALDELIA_DC_DANGTRI", "Bình đồ đẳng vách / đẳng trụ / đồng chiều dày / đồng độ tro của một vỉa (TIN, đứt gãy, SPLINE, nhãn, góc dốc)"),
                G.Cmd("ZALDELIA_DC_TRULUONG", "Tính trữ lượng theo khối địa chất: khối = polyline kín, cấp (TT 60/2017/TT-BTNMT), S thật = S bằng / cos α, V = S thật · m, Q = V · d; nhãn, bảng, Excel có công thức"),
                G.Cmd("ZALDELIA_DC_BINHDOMUC", "Bình đồ mức cao: đường vách / trụ vỉa trên các mức (từ – đến – bước) từ bề mặt vỉa, nhãn mức, bảng, Excel"),
                G.Cmd("ZALDELIA_DC_DUTGAY", "Đứt gãy: vết trên bình đồ + hướng cắm / góc dốc → đường đứt gãy trên mặt cắt địa chất; vẽ đứt gãy trên mặt cắt; ký hiệu bình đồ"),
                G.Cmd("ZALDELIA_DC_CHEPNT", "Chép vùng tô nham thạch sang mặt cắt kề (dò lại theo đường vỉa hoặc chép nguyên hình)"),
                G.Cmd("ZALDELIA_DC_RABINHDO", "Chiếu ranh giới vỉa / nham thạch / điểm vách trụ từ mặt cắt địa chất ra bình đồ (theo mức, mặt đất, cả đường 3D)"),
                G.Cmd("ZALDELIA_DC_CHIEUTD", "Chiếu hào / giếng / điểm lộ vỉa + đứt gãy lên mặt cắt có sẵn (ZALDELIA_DC_NHANMC) sau khi gióng tuyến"),
                G.Cmd("ZALDELIA_DC_KLTHAMDO", "Khối lượng công trình thăm dò: mét khoan theo lỗ / trạng thái, m³ hào, m³ giếng — bảng + Excel có công thức")
                ]);

            // Commands for collecting sheets to print. They share placed with every other topic,
            // so a name here that the ribbon lists is shown once, in its ribbon tab.
            yield return new GuideTopic(D, "In ấn — Chọn tờ",
                "Lấy tờ in từ bản vẽ.",
                [
                G.Cmd("ZALDELIA_PLOT", "Mở bảng danh sách tờ in"),
                G.Cmd("ZALDELIA_IN_CHONVUNG", "Bôi đen → tự nhận khung ngoài"),
                G.Cmd("ZALDELIA_IN_KHUNGTONG", "Rectangle bao các bản vẽ → tự nhận khung bên trong (không bôi đen), thứ tự tự nhận"),
                G.Cmd("ZALDELIA_IN_QUET", "Quét cả bản vẽ theo quy tắc khung"),
                G.Cmd("ZALDELIA_IN_CHONKHUNG", "Chọn từng khung"),
                G.Cmd("ZALDELIA_IN_2GOC", "Chọn 2 góc một vùng in"),
                G.Cmd("ZALDELIA_IN_ZOOM", "Zoom tới tờ đang chọn"),
                G.Cmd("ZALDELIA_IN_XOA", "Xóa danh sách tờ")
                ]);

            // Frame-recognition rule commands. They are listed separately from sheet selection
            // only in the hand-written grouping.
            yield return new GuideTopic(D, "In ấn — Quy tắc nhận khung",
                "Dạy plugin nhận khung bản vẽ của phòng.",
                [
                G.Cmd("ZALDELIA_IN_KHUNGMAU", "Thêm quy tắc theo khung mẫu (kích thước)"),
                G.Cmd("ZALDELIA_IN_BLOCKMAU", "Thêm quy tắc theo block khung tên"),
                G.Cmd("ZALDELIA_IN_LAYERMAU", "Thêm quy tắc theo layer khung"),
                G.Cmd("ZALDELIA_IN_QUYTAC", "Xem / sửa các quy tắc")
                ]);

            // Printing and print-profile commands. In ribbon mode they keep these texts but take
            // the ribbon's grouping.
            yield return new GuideTopic(D, "In ấn — In và hồ sơ",
                "In PDF, máy in, hồ sơ in.",
                [
                G.Cmd("ZALDELIA_IN_PDF", "In PDF (ghép, mục lục)"),
                G.Cmd("ZALDELIA_IN_MAYIN", "In máy in giấy"),
                G.Cmd("ZALDELIA_IN_THIETLAP", "Thiết lập hồ sơ in"),
                G.Cmd("ZALDELIA_IN_THUMUC", "Mở thư mục PDF"),
                G.Cmd("ZALDELIA_IN_NHIEUFILE", "In nhiều bản vẽ (tệp / thư mục DWG) ra PDF, ghép 1 PDF chung"),
                G.Cmd("ZALDELIA_IN_GHEPPDF", "Ghép các tệp PDF bất kỳ theo thứ tự tự chọn")
                ]);

            // Layer-standard and text tools. ZALDELIA_FONTSO and ZALDELIA_CHU_* names sit beside ZALDELIA_LAYER_*
            // names, showing that the prefix does not decide the topic.
            yield return new GuideTopic(D, "Công cụ — Layer chuẩn và chữ",
                "Chuẩn hóa layer, danh mục layer chuẩn, font số liệu.",
                [
                G.Cmd("ZALDELIA_LAYER_CHUAN", "Chuẩn hóa layer (bảng ánh xạ có gợi ý)"),
                G.Cmd("ZALDELIA_LAYER_TAO", "Tạo layer chuẩn còn thiếu"),
                G.Cmd("ZALDELIA_LAYER_KIEMTRA", "Liệt kê layer chưa chuẩn"),
                G.Cmd("ZALDELIA_LAYER_DANHMUC", "Sửa danh mục layer chuẩn"),
                G.Cmd("ZALDELIA_LAYER_XUATDM", "Xuất danh mục"),
                G.Cmd("ZALDELIA_LAYER_NHAPDM", "Nhập danh mục"),
                G.Cmd("ZALDELIA_FONTSO", "Font số liệu (cos cao, đồng mức, mặt cắt): isocp.shx mặc định, hệ số rộng"),
                G.Cmd("ZALDELIA_CHU_UNICODE", "Đổi chữ TCVN3 / VNI → Unicode (hoặc ngược lại), đổi font kiểu chữ, sửa lỗi font"),
                G.Cmd("ZALDELIA_CHU_THAY", "Tìm & thay chữ hàng loạt (không phân biệt dấu, khớp cả từ), xem trước từng dòng")
                ]);

            // This title carries no domain prefix, unlike its neighbours. The title matters only
            // for the ribbon-title clash check and the fallback display.
            yield return new GuideTopic(D, "Layer nhanh và thanh nổi",
                "Panel Layer ở tab ZALDELIA Tiện ích; thanh nổi kéo đặt đâu cũng được, dùng ở tab nào cũng được.",
                [
                G.Cmd("ZALDELIA_THANHNOI", "Bật / tắt thanh nổi ZALDELIA: ô layer (bóng đèn bật / tắt, đóng băng, khóa, bấm tên = hiện hành), nút layer, nút hay dùng tự chọn"),
                G.Cmd("ZALDELIA_LAYER_TATHET", "Tắt mọi layer, giữ layer hiện hành"),
                G.Cmd("ZALDELIA_LAYER_MOKHOAHET", "Mở khóa mọi layer"),
                G.Cmd("ZALDELIA_LAYER_CHONCUNG", "Chọn mọi đối tượng cùng layer với đối tượng chọn (không gian đang vẽ)"),
                G.Cmd("ZALDELIA_LAYER_XOATHEO", "Xóa mọi đối tượng thuộc layer của đối tượng chọn (Model + Layout), hỏi lại, U hoàn tác"),
                G.Cmd("ZALDELIA_LAYER_THUTU", "Thứ tự vẽ theo layer: đưa cả layer lên trên / xuống dưới")
                ]);

            // Numbering, labelling and table commands. Their texts appear wherever the ribbon
            // groups these names.
            yield return new GuideTopic(D, "Công cụ — Đánh số, nhãn và bảng biểu",
                "Đánh số tăng dần, nhãn đường đồng mức, thước tỷ lệ, thống kê vật tư, bảng → Excel.",
                [
                G.Cmd("ZALDELIA_CC_DANHSO", "Đánh số tăng dần: chữ mới / sửa chữ / thuộc tính block, tiền tố, 01 / 001, theo lần bấm hoặc sắp X / Y / hàng / dọc polyline; xong hỏi xuất bảng toạ độ"),
                G.Cmd("ZALDELIA_CC_NHANDUONG", "Nhãn đường đồng mức / đồng đẳng: Elevation, Z hoặc thuộc tính số; chữ đọc xuôi, nền che nét, chỉ đường cái"),
                G.Cmd("ZALDELIA_CC_THUOCTL", "Thước tỷ lệ kiểu bản đồ (1:500 … 1:5000 hoặc tự nhập), cỡ theo mm giấy"),
                G.Cmd("ZALDELIA_CC_VATTU", "Thống kê block (theo tên + thuộc tính khóa) → bảng vật tư trong bản vẽ và / hoặc Excel"),
                G.Cmd("ZALDELIA_CC_BANGEXCEL", "Xuất bảng AutoCAD ra Excel (giữ ô gộp, đổi \"1 234,56\" thành số)")
                ]);

            // There are only two commands here. If both are on the ribbon, this topic disappears
            // in ribbon mode.
            yield return new GuideTopic(D, "Công cụ — Excel ↔ Bảng",
                "Bảng Excel thành bảng AutoCAD theo mẫu bảng, cập nhật khi Excel thay đổi.",
                [
                G.Cmd("ZALDELIA_CC_EXCELBANG", "Excel → bảng AutoCAD: dán clipboard hoặc đọc tệp .xlsx (sheet, vùng), giữ ô gộp, định dạng số; mẫu bảng lưu / xuất / nhập"),
                G.Cmd("ZALDELIA_CC_CAPNHATBANG", "Cập nhật bảng đã chèn theo tệp Excel nguồn (giữ vị trí, mẫu bảng)")
                ]);

            // ZALDELIA_XOATRUNG and ZALDELIA_THEMDINH lack the CC part that their neighbours have. Both are
            // still matched by exact name, ignoring case only.
            yield return new GuideTopic(D, "Công cụ — Đường, vùng, block, bảng tính",
                "Đổi kiểu đường, ghi kích thước, vùng kín, xóa trùng, thêm đỉnh, mẫu tô, thay block, nhóm layer, diện tích, công thức bảng, trục, rải đường.",
                [
                G.Cmd("ZALDELIA_CC_DOIDUONG", "Đổi kiểu đường hàng loạt: spline → polyline (sai số), cung → đoạn, 3DPOLY ↔ polyline 2D; đường trơn qua các điểm đo theo thứ tự"),
                G.Cmd("ZALDELIA_CC_KICHTHUOC", "Ghi chiều dài (phương vị, độ dốc) từng đoạn polyline: chữ song song đọc xuôi hoặc DIMALIGNED, cỡ theo mm giấy"),
                G.Cmd("ZALDELIA_CC_VUNGKIN", "Vùng kín hàng loạt: bấm điểm trong / chọn đường giao nhau → polyline biên + hatch (trừ đảo)"),
                G.Cmd("ZALDELIA_XOATRUNG", "Xóa đối tượng trùng (copy chồng nhiều lần), mỗi chỗ giữ 1: cùng loại, hình, layer, màu, nét; Enter = cả bản vẽ, U hoàn tác"),
                G.Cmd("ZALDELIA_THEMDINH", "Thêm đỉnh polyline / 3DPOLY / line: giữ đỉnh cũ, chia đều từng đoạn giữa 2 đỉnh cũ theo khoảng cách (mặc định 5) hoặc số đoạn; cung chia dọc cung"),
                G.Cmd("ZALDELIA_CC_MAUTO", "Thư viện mẫu tô: tạo .pat từ hình vẽ trong ô mẫu, lấy từ hatch, xem trước, xuất / nhập; tô dải dọc polyline"),
                G.Cmd("ZALDELIA_CC_THAYBLOCK", "Thay block hàng loạt (theo tên / mẫu tên / vùng), giữ vị trí, góc, tỷ lệ, layer, chép thuộc tính trùng tag"),
                G.Cmd("ZALDELIA_LAYER_NHOM", "Nhóm layer theo mẫu tên (năm, quý, mảnh…): bật / tắt / khóa / đóng băng / chỉ hiện cả nhóm, lưu theo bản vẽ"),
                G.Cmd("ZALDELIA_CC_DIENTICH", "Bảng diện tích nhiều vùng (lọc layer, tên từ chữ trong vùng, chu vi, tổng) → bảng + Excel, nhãn diện tích"),
                G.Cmd("ZALDELIA_CC_TINHBANG", "Công thức trong bảng AutoCAD (SUM, AVERAGE, ×, ÷…): tính lại, đặt, xem, bỏ; giữ công thức khi chèn Excel"),
                G.Cmd("ZALDELIA_CC_BANGMAU", "Mẫu bảng lấy từ khung kẻ sẵn (LINE / polyline + chữ tiêu đề) → lập bảng mới cùng khuôn"),
                G.Cmd("ZALDELIA_CC_TRUC", "Lưới trục định vị: trục số / chữ, khoảng cách \"6000x3; 4500\", bóng trục, kích thước"),
                G.Cmd("ZALDELIA_CC_RAIDUONG", "Rải nhiều đường song song theo bộ thông số (khoảng cách, phía, layer, kiểu đường, màu), lưu bộ")
                ]);
            // The info topic is yielded last under domain InfoTab, so ByRibbon's final pass
            // carries it over unchanged. It stays at the end in both modes.
            yield return InfoTopic();
        }

        /// <summary>
        /// Builds the info page fresh on every call. It has a version section, steps that each pair
        /// a short text with a command name and a button label, a ribbon section, and a storage
        /// section whose paths are read at call time.
        /// </summary>
        private static GuideTopic InfoTopic()
        {
            // Fixed text naming the targeted builds. It is shown next to the version actually
            // running, which is read separately just below.
            string autocad = "bản AutoCAD 2022 / 2023 / 2024 (.NET Framework 4.8)";
            string runtime;
            // Reading the running version is guarded. Any exception leaves "?" in its place, so
            // the page still builds.
            try { runtime = Autodesk.AutoCAD.ApplicationServices.Core.Application.Version.ToString(); }
            catch { runtime = "?"; }
            // The title and version text are literals in this method, so they change only when
            // this code changes. The storage paths come from the assembly's own location,
            // SettingsStore.Folder and Log.FilePath, so the page shows where this install actually
            // runs, stores settings and writes its log.
            return new GuideTopic(InfoTab, "ZALDELIA CAD 2.19.1",
                "Bộ công cụ AutoCAD cho bản vẽ mỏ.",
                [
                G.H("Phiên bản"),
                G.P($"ZALDELIA CAD 2.19.1 — {autocad}. AutoCAD đang chạy: {runtime}."),
                G.P("© 2026 Nguyễn Văn An. Bảo lưu mọi quyền. Phần mềm độc quyền: không sao chép, dịch ngược hay phân phối lại khi chưa được tác giả cho phép (xem Điều khoản sử dụng)."),
                G.Step("Đọc Điều khoản sử dụng: quyền tác giả, phạm vi sử dụng, giá trị pháp lý của số liệu, giới hạn trách nhiệm, dữ liệu người dùng.", "ZALDELIA_DIEUKHOAN", "Điều khoản sử dụng"),
                G.Step("Kích hoạt: xem trạng thái bản quyền máy này, nhập mã, hủy kích hoạt khi đổi máy.", "ZALDELIA_KICHHOAT", "Mở cửa sổ Kích hoạt"),
                G.P("Hỗ trợ AutoCAD 2022, 2023, 2024, 2025, 2026, 2027 (64-bit)."),
                G.Step("Kiểm tra bản mới, tải và cài. Khi mở AutoCAD, plugin tự nhắc nếu đã có bản mới (không tự cài).", "ZALDELIA_CAPNHAT", "Kiểm tra cập nhật"),
                G.Step("Xem những thay đổi của bản đang dùng và các bản trước.", "ZALDELIA_COGIMOI", "Có gì mới"),
                G.Step("Xem lại bảng giới thiệu tính năng mới nổi bật.", "ZALDELIA_NOIBAT", "Tính năng mới"),
                G.Step("Gửi góp ý, báo lỗi, đề xuất ý tưởng cho người phát triển (tự chụp màn hình, kèm nhật ký lỗi).", "ZALDELIA_GOPY", "Góp ý / báo lỗi"),
                G.Step("Liên hệ trực tiếp tác giả: quét mã QR bằng Telegram trên điện thoại.", "ZALDELIA_LIENHE", "Liên hệ"),
                G.Step("Trang web ZALDELIA CAD: thgcad.example/thgcad — giới thiệu, tải bộ cài, bản quyền, điều khoản. Mã kích hoạt đã gắn với email Google thì xem mã và các máy tại thgcad.example/tai-khoan.", "ZALDELIA_TRANGWEB", "Mở trang web"),
                G.P("Máy chủ kích hoạt / góp ý: https://thgcad.example/thgcad/active (dự phòng tạm thời: https://license.thgcad.example). Bản mới tải từ GitHub (thgcad-dev/zaldelia-cad)."),
                G.Step("Bật / tắt bảng Chỉ dẫn · Căn cứ kỹ thuật nổi cạnh hộp thoại Bản đồ, Trắc địa, Khối lượng, Thiết kế mỏ (dòng lệnh báo đang bật hay tắt).", "ZALDELIA_CHIDAN", "Bật / tắt Chỉ dẫn"),
                G.H("Tab Ribbon"),
                G.P("ZALDELIA CAD có 5 tab công cụ: ZALDELIA Hầm lò (Hầm lò · Thông gió), ZALDELIA Bản đồ (Bản đồ · Trắc địa), ZALDELIA Khối lượng (Khối lượng · Thiết kế mỏ), ZALDELIA Địa chất, ZALDELIA Tiện ích (In ấn · Công cụ). Tab cuối \"ZALDELIA CAD\" gom mọi thứ phụ trợ: Hướng dẫn, Học thực hành, Chỉ dẫn, Danh sách lệnh, phiên bản, Kích hoạt, cập nhật, Điều khoản, Góp ý, Liên hệ, Ẩn / hiện tab — luôn hiện."),
                G.Step("Tắt tab không dùng cho gọn (vd chỉ làm bản đồ thì tắt ZALDELIA Hầm lò, ZALDELIA Khối lượng) — có hiệu lực ngay, lần sau vẫn nhớ; lệnh gõ vẫn chạy.", "ZALDELIA_RIBBON", "Ẩn / hiện tab"),
                G.H("Nơi lưu"),
                G.P("Plugin: " + System.IO.Path.GetDirectoryName(typeof(CommandGuide).Assembly.Location)),
                G.P("Cấu hình (hồ sơ in, danh mục layer, vật liệu, hệ số cung độ...): " + SettingsStore.Folder),
                G.P("Nhật ký lỗi (gửi kèm khi báo lỗi): " + Log.FilePath),
                G.Tip("Báo lỗi: chụp màn hình + gửi file nhật ký ở trên cho người phụ trách plugin.")
                ]);
        }

        // Lệnh thật (không gồm dòng tiêu đề GuideKind.Command với Command = null).
        internal static bool Command(GuideBlock b) => b.Kind == GuideKind.Command && b.Command != null;

    }
}
