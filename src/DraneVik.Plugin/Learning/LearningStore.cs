/*
 * Keeps lesson progress in the "hoc" settings entry, loaded once and then held in a static cache.
 * Files maps each demo drawing, keyed by its lowercased full path, to its LessonState, and Latest
 * maps a lesson key to the path of its newest demo file. Save writes both maps back, and Latest
 * reads them to resume a lesson.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Logic;

namespace DraneVik.Plugin.Features.Learning
{
    /// <summary>Tiến độ bài học thực hành, lưu trong kho cài đặt "hoc":
    /// theo từng TỆP demo (tệp bị xóa thì dọn khi ghi) + con trỏ "tệp mới nhất của mỗi bài" — lệnh
    /// ZALDELIA_HOC_TIEP nối lại đúng tệp đang dở.</summary>
    public static class LearningStore
    {
        private const string Name = "hoc";

        public sealed class Data
        {
            public Dictionary<string, LessonState> Files { get; set; } = new();   // key = đường dẫn đầy đủ (không phân biệt hoa thường)
            public Dictionary<string, string> Latest { get; set; } = new();        // mã bài → đường dẫn tệp gần nhất
        }

        private static Data? _cache;

        /// <summary>
        /// Loaded from SettingsStore on first use only; every later call shares and changes this
        /// same instance, which Save writes back whole.
        /// </summary>
        private static Data Load() => _cache ??= SettingsStore.Load<Data>(Name);

        /// <summary>Khóa theo tệp: đường dẫn đầy đủ viết thường, để nhiều cách ghi cùng một tệp
        /// (tên tương đối, khác hoa thường) vẫn trúng MỘT khóa.</summary>
        private static string KeyOf(string path) => Path.GetFullPath(path).ToLowerInvariant();

        /// <summary>Trạng thái bài của một tệp demo (tạo mới nếu chưa có hoặc mã bài đổi).</summary>
        public static LessonState For(string dwgPath, string lesson)
        {
            var data = Load();
            string key = KeyOf(dwgPath);
            // A stored state that belongs to another lesson is replaced by an empty one for the
            // requested lesson; it lives only in the cache until Save runs.
            if (!data.Files.TryGetValue(key, out var st) || st.Lesson != lesson) data.Files[key] = st = new LessonState { Lesson = lesson };
            return st;
        }

        /// <summary>Ghi trạng thái + cập nhật con trỏ "tệp mới nhất của bài", dọn tệp đã bị xóa khỏi đĩa.</summary>
        public static void Save(string dwgPath, LessonState state)
        {
            var data = Load();
            data.Files[KeyOf(dwgPath)] = state;
            // The path is kept as given, not as the lowercased key, because it is later opened and
            // shown.
            data.Latest[state.Lesson] = dwgPath;
            // Keys are full paths, so File.Exists can test them directly; ToList takes a snapshot
            // so entries can be removed during the loop.
            foreach (string k in data.Files.Keys.Where(k => !File.Exists(k)).ToList()) data.Files.Remove(k);
            UiGuard.Run("lưu tiến độ học thực hành", () => SettingsStore.Save(Name, data));
        }

        /// <summary>Tệp demo gần nhất của một bài + trạng thái đã lưu của tệp đó. <b>null</b> khi bài
        /// chưa từng có tệp hoặc con trỏ trỏ vào tệp đã bị xóa/đổi tên; nếu tệp tồn tại nhưng chưa có hồ sơ thì
        /// hồ sơ rỗng của bài ấy.</summary>
        public static (string Path, LessonState State)? Latest(string lesson)
        {
            var data = Load();
            if (!data.Latest.TryGetValue(lesson, out var path) || !File.Exists(path)) return null;
            // The stored state is found through KeyOf, so the pointer's spelling or case need not
            // match the key.
            return (path, data.Files.TryGetValue(KeyOf(path), out var st) ? st : new LessonState { Lesson = lesson });
        }
    }
}
