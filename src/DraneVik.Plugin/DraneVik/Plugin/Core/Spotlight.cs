/*
 * Selects which catalog entries to show and keeps track of which ones were dismissed; it holds no
 * state of its own between calls. The usual cycle is Load, then Pending with State.Dismissed, then
 * display, then Merge with the ids shown and the ids ticked, then Save. Pending applies three
 * filters: not dismissed, inside the version window, and try-command not locked. All applies only
 * the lock filter, for browsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Core
{
    /// <summary>
    /// Phần thuần của Điều mới: chọn mục cần hiện (chưa đóng, đúng khoảng phiên bản, không bị khóa),
    /// danh sách tra cứu, gộp danh sách đã đóng, và ghi nhớ qua <see cref="SettingsStore"/>.
    /// UI chỉ việc hỏi <see cref="Pending"/> rồi vẽ.
    /// </summary>
    public static class Spotlight
    {
        /// <summary>Khóa lưu trạng thái trong <see cref="SettingsStore"/>.</summary>
        public const string StoreKey = "spotlight";

        /// <summary>
        /// Persisted shape under StoreKey; Dismissed is compared case-insensitively everywhere, so
        /// case-only duplicates are harmless.
        /// </summary>
        public sealed class State
        {
            /// <summary>Id các mục đã đóng.</summary>
            public List<string> Dismissed { get; set; } = new List<string>();
        }

        /// <summary>
        /// Các mục cần cho xem lần này: chưa đóng, phiên bản hiện tại từ <c>FromVersion</c> trở lên và không quá
        /// <c>UntilVersion</c> (nếu có, tính cả bản đó), và lệnh thử không bị khóa. Phiên bản được chuẩn hóa đủ 4 phần
        /// (phần thiếu tính là 0) trước khi so.
        /// </summary>
        /// <param name="isLocked">Cho biết một lệnh có đang bị khóa không; lệnh bị khóa thì mục không hiện.</param>
        public static IReadOnlyList<SpotlightItem> Pending(IEnumerable<SpotlightItem> items, IEnumerable<string> dismissedIds,
            Version currentVersion, Func<string, bool> isLocked)
        {
            // A null dismissed list counts as empty; "Xoa-Trung" and "xoa-trung" count as the same
            // id.
            var dismissed = new HashSet<string>(dismissedIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Normalized once, because an assembly version such as 2.10 has Build -1 and would
            // otherwise compare lower than 2.10.0.
            var cur = Norm(currentVersion);
            // Where keeps catalog order; because of short-circuiting, isLocked runs only for items
            // that are undismissed and in range.
            return items.Where(i => !dismissed.Contains(i.Id) && InRange(i, cur) && !Locked(i, isLocked)).ToList();
        }

        /// <summary>
        /// Toàn bộ Điều mới để tra cứu, kể cả mục đã đóng và không kể phiên bản; chỉ bỏ mục có lệnh thử bị khóa.
        /// </summary>
        public static IReadOnlyList<SpotlightItem> All(IEnumerable<SpotlightItem> items, Func<string, bool> isLocked) =>
            items.Where(i => !Locked(i, isLocked)).ToList();

        /// <summary>
        /// Gộp danh sách đã đóng: bỏ khỏi <paramref name="dismissedIds"/> mọi id trong <paramref name="shownIds"/>,
        /// rồi thêm lại các id <paramref name="ticked"/> có trong <paramref name="shownIds"/> (không trùng lặp).
        /// </summary>
        public static List<string> Merge(IEnumerable<string> dismissedIds, IEnumerable<string> shownIds, IEnumerable<string> ticked)
        {
            var shown = new HashSet<string>(shownIds, StringComparer.OrdinalIgnoreCase);
            // Shown ids leave the list and only ticked ones come back, e.g. dismissed [a,b], shown
            // [b,c], ticked [c] gives [a,c]; b was shown but not ticked, so it becomes pending
            // again.
            var kept = dismissedIds.Where(id => !shown.Contains(id)).ToList();
            // Ticked ids that were not shown are ignored; ids that were never shown keep their
            // earlier duplicates and order.
            foreach (var t in ticked)
                if (shown.Contains(t) && !kept.Contains(t, StringComparer.OrdinalIgnoreCase)) kept.Add(t);
            return kept;
        }

        public static State Load() => SettingsStore.Load<State>(StoreKey);

        public static void Save(State s) => SettingsStore.Save(StoreKey, s);

        /// <summary>Mục có lệnh thử thì khóa theo lệnh đó. Mục không có lệnh thử thì không bao giờ khóa.</summary>
        private static bool Locked(SpotlightItem i, Func<string, bool> isLocked) =>
            !string.IsNullOrWhiteSpace(i.TryCommand) && isLocked(i.TryCommand.Trim());

        /// <summary><see cref="SpotlightItem.FromVersion"/> lên tới bản <paramref name="cur"/>; không có hạn trần = vẫn thấy ở mọi bản sau.</summary>
        private static bool InRange(SpotlightItem i, Version cur)
        {
            if (!Version.TryParse(i.FromVersion, out var from) || cur < Norm(from)) return false;   // từ bản đó trở lên
            if (string.IsNullOrWhiteSpace(i.UntilVersion)) return true;                            // không có hạn trần = vẫn thấy ở mọi bản sau
            return Version.TryParse(i.UntilVersion, out var until) && cur <= Norm(until);          // tới = hết, inclusive
        }

        private static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
