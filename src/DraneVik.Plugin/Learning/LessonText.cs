/*
 * Builds the teaching text for a step from the ribbon lookup and the embedded reference catalog:
 * the ribbon path of a command, the explanation with its citation, and a reference section that
 * lists the topic's clauses.
 */
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Reference;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.Learning.UI;

namespace DraneVik.Plugin.Features.Learning
{
    // Lời dạy của các bước: đường tới nút Ribbon, câu giải thích "vì sao" và phần chỉ dẫn thêm.
    public static class LessonText
    {
        // Đường tới nút Ribbon của lệnh, để nói chỗ tìm khi không tô được nút.
        // Không tìm thấy thì rỗng.
        public static string PathOf(string command) => UiGuard.Run("tìm nút Ribbon",
            () => RibbonPointer.Find(command) is var at && at != null ? RibbonPointer.PathText(at) : "", "");

        // Câu giải thích của bước lấy từ chỉ dẫn nhúng trong phần mềm (RefCatalog),
        // kèm trích dẫn của bước.
        public static string Why(LessonStep s)
        {
            // A RefStep inside the topic's step list picks that step, and any other value, such as
            // -1 or an index past the end, falls back to the topic summary. Without a topic the
            // explanation is empty.
            var topic = s.RefTopic.Length > 0 ? RefCatalog.Topic(s.RefTopic) : null;
            string text = topic == null ? ""
                : s.RefStep >= 0 && s.RefStep < topic.Steps.Count ? topic.Steps[s.RefStep]
                : topic.Summary;

            if (s.Cite.Length == 0) return text;

            // Câu giải thích đã chứa số hiệu trích dẫn thì không lặp lại.
            string key = s.Cite.Split(new[] { ": " }, System.StringSplitOptions.None)[0].Trim();
            // Only the part of Cite before the first ": " is matched, ignoring case. For Cite "X1:
            // B", an explanation that already contains "x1" is returned unchanged.
            if (text.IndexOf(key, System.StringComparison.OrdinalIgnoreCase) >= 0) return text;

            return text.Length == 0 ? s.Cite : text + " (" + s.Cite + ")";
        }

        // Mục "Chỉ dẫn · ..." của sổ Tài liệu: chủ đề, tóm tắt và các khoản liên quan.
        public static string More(LessonStep s)
        {
            var topic = s.RefTopic.Length > 0 ? RefCatalog.Topic(s.RefTopic) : null;
            if (topic == null) return "";

            // OfType drops clause codes that the catalog does not resolve to a RefClause.
            IEnumerable<string> cites = topic.Clauses.Select(RefCatalog.Clause).OfType<RefClause>()
                .Select(c => "• " + c.Cite + " — " + c.Title);
            return "Chỉ dẫn · " + topic.Title + "\n" + topic.Summary + "\n" + string.Join("\n", cites);
        }
    }
}
