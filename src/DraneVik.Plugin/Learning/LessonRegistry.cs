/*
 * Builds the guide's practice-lesson section from a fixed list of lessons, filtered by a feature
 * gate per lesson. RefreshGuide replaces the whole domain with one list page and one summary page
 * per visible lesson. It reads LearningStore to show each lesson's status and the Start, Redo or
 * Resume buttons, which send a lesson command followed by a key. On its first run it also installs
 * a one-time transform that adds a lesson link to every other guide page whose commands appear in
 * some lesson step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Lessons;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.UI;
using static DraneVik.Plugin.UI.G;

namespace DraneVik.Plugin.Features.Learning
{
    /// <summary>Đăng ký các bài học lên Hướng dẫn: trang danh sách bài (nút Bắt đầu/Làm lại/Tiếp tục), mỗi bài
    /// một trang tóm tắt, và cuối trang của mỗi lệnh có trong các bước thì nối thêm dòng học thực hành.</summary>
    public static class LessonRegistry
    {
        public const string Domain = "Học thực hành";
        public const string ListTitle = "Danh sách bài";
        public const string OpenCommand = "ZALDELIA_HOC";
        public const string StartCommand = "ZALDELIA_HOC_BAI";
        public const string ResumeCommand = "ZALDELIA_HOC_TIEP";

        /// <summary>Khóa cổng theo bài — mỗi bài mở/khóa độc lập với nhau.</summary>
        public static string GateKey(string lessonKey) => "hoc-" + lessonKey;
        // thứ tự trong danh sách = thứ tự hiển thị
        private static readonly List<ILessonRuntime> All = new()
        {
            new OpenPitLesson1(), new AcceptanceLesson(), new BenchPlanLesson(), new BenchRowsLesson(),
            new BenchEdgeLesson(), new AutoBenchLesson(), new TrenchRoadLesson(), new SurveyLesson1(),
            new SurveyLesson2()
        };
        /// <summary>
        /// Filtered again on every read, so a gate that changes shows up the next time the guide is
        /// rebuilt or a key is looked up.
        /// </summary>
        public static IReadOnlyList<ILessonRuntime> Lessons => All.Where(l => FeatureGate.FeatureOpen(GateKey(l.Lesson.Key))).ToList();   // bài khóa ẩn khỏi Hướng dẫn
        /// <summary>
        /// Lessons always returns a new List, so this cast holds and each use gets its own filtered
        /// copy.
        /// </summary>
        private static List<ILessonRuntime> List => (List<ILessonRuntime>)Lessons;
        private static bool _linked;

        /// <summary>Tra bài theo mã (so khớp không phân biệt hoa thường). Mặc định chỉ trả bài chưa khóa;
        /// <paramref name="includeLocked"/> tra cả bài đang khóa.</summary>
        public static ILessonRuntime? Get(string key, bool includeLocked = false) =>
            (includeLocked ? All : Lessons).FirstOrDefault(l => l.Lesson.Key.Equals(key.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>Dựng lại phần Học thực hành (sau cập nhật nội dung/tiến độ): bài nào còn tệp demo đang dở thì có dòng Tiếp tục.</summary>
        public static void RefreshGuide() => UiGuard.Run("dựng danh sách bài học thực hành", () =>
        {
            // When the guide's lesson command is locked, the section is neither rebuilt nor
            // cross-linked.
            if (FeatureGate.CommandLocked(OpenCommand)) return;
            GuideRegistry.ReplaceDomain(Domain, Topics());
            // The transform is installed only once per session; later refreshes replace only the
            // lesson domain.
            if (_linked) return;
            _linked = true;
            GuideRegistry.Transform(CrossLink);
        });

        /// <summary>Phần Học thực hành trong Hướng dẫn: <b>1 bảng liệt kê + mỗi bài 1 trang riêng</b> — mỗi bài
        /// trong bảng có trạng thái, nút Bắt đầu/Làm lại và (khi đang dở) nút Tiếp tục.</summary>
        private static IEnumerable<GuideTopic> Topics()
        {
            var list = new List<GuideBlock> {
                P("Làm thật trên một tệp demo (moong lộ thiên giả lập, 2 kỳ đo) — bản vẽ đang mở không bị động tới. "
                    + "Bảng các bước nổi góc phải: chỉ đúng nút cần bấm, tự nhận bước đã xong, có \"Làm giúp\" khi kẹt và trang tổng kết cuối bài.")
            };
            foreach (string group in LessonGroups.All)
            {
                list.Add(H(group));
                var inGroup = List.Where(l => l.Lesson.Group == group).OrderBy(l => l.Lesson.Number).ToList();
                // A group with no visible lesson gets a placeholder paragraph instead of lesson
                // entries.
                if (inGroup.Count == 0) { list.Add(P(LessonGroups.Upcoming(group))); continue; }
                foreach (var n in inGroup)
                {
                    var latest = LearningStore.Latest(n.Lesson.Key);
                    list.Add(P($"Bài {n.Lesson.Number} · {n.Lesson.Title} — {n.Lesson.Steps.Count} bước, khoảng {n.Lesson.Minutes} phút. "
                        + $"{LessonProgress.StatusText(latest?.State, n.Lesson)}."));
                    // Tiếp tục appears only while the latest file's state has no Finished value; a
                    // finished lesson, or one without a file, gets just the Start/Redo button.
                    if (latest != null && latest.Value.State.Finished == null)
                        list.Add(Step($"Học tiếp trên tệp demo gần nhất ({System.IO.Path.GetFileName(latest.Value.Path)}).",
                            ResumeCommand + " " + n.Lesson.Key, "Tiếp tục"));
                    // Starting and restarting send the same command; only the label changes, Bắt
                    // đầu when no file exists and Làm lại otherwise.
                    list.Add(Step(latest == null ? "Tạo tệp demo mới và bắt đầu." : "Tạo tệp demo mới, làm lại từ đầu.",
                        StartCommand + " " + n.Lesson.Key, latest == null ? "Bắt đầu" : "Làm lại"));
                }
            }
            yield return new GuideTopic(Domain, ListTitle, "Các bài học thực hành theo hạng mục", list);

            foreach (var rt in List) yield return Preview(rt.Lesson);
        }

        /// <summary>Trang tóm tắt của một bài: mô tả, nút Bắt đầu, các bước đánh số (kèm đường bấm) và lý do
        /// của từng bước.</summary>
        private static GuideTopic Preview(LessonDef l)
        {
            var b = new List<GuideBlock> {
                P(l.Summary),
                Step("Tạo tệp demo mới và mở bảng các bước.", StartCommand + " " + l.Key, "Bắt đầu"),
                H("Các bước")
            };
            for (int i = 0; i < l.Steps.Count; i++)
            {
                var s = l.Steps[i];
                string path = LessonText.PathOf(s.Command);
                b.Add(P($"Bước {i + 1} — {s.Title}{(s.Optional ? " (nên làm)" : "")}. {s.Instruction}"
                    + (path.Length > 0 ? "\nBấm: " + path : "")));
                string why = LessonText.Why(s);
                if (why.Length > 0) b.Add(Tip("Vì sao: " + why));
            }
            return new GuideTopic(Domain, l.FullTitle, $"{l.Steps.Count} bước, khoảng {l.Minutes} phút", b);
        }

        /// <summary>Dòng trỏ tới bài học ở trang của một lệnh (quét mọi bài mọi bước) nếu lệnh đó xuất hiện
        /// trong các bước; bấm vào sẽ bắt đầu bài đầu tiên tìm thấy.</summary>
        private static GuideTopic CrossLink(GuideTopic t)
        {
            // The lesson section itself and the command-list and info domains pass through
            // unchanged.
            if (t.Domain == Domain || t.Domain == "Danh sách lệnh" || t.Domain == "Thông tin") return t;
            // Only the first word of each block command counts, so a button that sends a command
            // plus an argument still matches its command; case is ignored.
            var cmds = new HashSet<string>(t.Blocks.Where(b => b.Command != null).Select(b => b.Command!.Trim().Split(' ')[0]), StringComparer.OrdinalIgnoreCase);
            // Each hit keeps its step index for the 1-based step number; hits follow lesson
            // display order, then step order.
            var hits = List.SelectMany(rt => rt.Lesson.Steps.Select((s, i) => (rt.Lesson, s, i)))
                .Where(x => cmds.Contains(x.Item2.Command)).ToList();
            if (hits.Count == 0) return t;
            var first = hits[0];
            string text = $"Học thực hành: {first.Lesson.FullTitle}, bước {first.i + 1} — {first.s.Title}."
                + (hits.Count > 1 ? $" (Lệnh này còn ở {hits.Count - 1} bước khác.)" : "");
            // Returns a copy of the topic with the link appended; clicking the link starts the
            // first matching lesson.
            return t with { Blocks = [..t.Blocks, Step(text, StartCommand + " " + first.Lesson.Key, Domain)] };
        }
    }
}
