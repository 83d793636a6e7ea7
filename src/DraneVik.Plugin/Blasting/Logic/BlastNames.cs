/*
 * Normalises blast site names to trimmed upper-case keys, finds a clashing name while ignoring
 * case and the name being renamed, and maps entity tags built from an old key to a new key.
 * Conflict takes its key function from the caller, whereas TagsChange and RenameTag always use
 * Key.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Blasting.Logic
{
    /// <summary>
    /// Tên bãi nổ mìn: khóa tên, kiểm tra trùng và đổi tag khi đổi tên.<br/>
    /// Tên so sánh KHÔNG phân biệt hoa thường.
    /// </summary>
    public static class BlastNames
    {
        /// <summary>
        /// Các loại bảng có tag dạng "NM:BANG:&lt;loại&gt;:&lt;khóa&gt;".
        /// </summary>
        public static readonly string[] TableKinds = { "TKTH", "THUOC", "THUTU" };

        /// <summary>
        /// Các prefix tag dạng "&lt;prefix&gt;&lt;khóa&gt;".
        /// </summary>
        private static readonly string[] Prefixes = { "NM:LO:", "NM:KIP:", "NM:SODO:" };

        /// <summary>
        /// Throws on a null name; " bai 1 " becomes "BAI 1".
        /// </summary>
        public static string Key(string name) => name.Trim().ToUpperInvariant();

        /// <summary>
        /// Tìm tên đã có trùng với <paramref name="newName"/> (so khóa qua
        /// <paramref name="storeKey"/>, không phân biệt hoa thường), bỏ qua tên đang
        /// đổi <paramref name="oldName"/>. Trả về tên trùng, hoặc null.
        /// </summary>
        /// <param name="existing">các tên đã có</param>
        public static string Conflict(string newName, string oldName,
                                      IEnumerable<string> existing, Func<string, string> storeKey)
        {
            // Names are trimmed before storeKey, and the resulting keys are compared ordinally,
            // ignoring case.
            string keyNew = storeKey(newName.Trim());
            string keyOld = oldName == null ? null : storeKey(oldName.Trim());
            foreach (string t in existing)
            {
                string keyT = storeKey(t.Trim());
                // Skipping every entry that matches the old key lets a rename to the same name, or
                // to a different case of it, pass. A null oldName skips nothing.
                if (keyOld != null && string.Equals(keyT, keyOld, StringComparison.OrdinalIgnoreCase))
                    continue;   // ô đang đổi tên
                if (string.Equals(keyT, keyNew, StringComparison.OrdinalIgnoreCase))
                    return t;   // trả tên GỐC (không trim) cho dòng thông báo
            }
            return null;
        }

        /// <summary>
        /// Khóa cũ khác khóa mới thì tag thực thể phải đổi theo, xem <see cref="RenameTag"/>.
        /// </summary>
        public static bool TagsChange(string oldName, string newName)
            => !string.Equals(Key(oldName), Key(newName), StringComparison.Ordinal);

        /// <summary>
        /// Tag theo khóa cũ → tag theo khóa mới, null nếu <paramref name="tag"/> không
        /// theo quy ước tag của bãi <paramref name="name"/>.
        /// </summary>
        public static string RenameTag(string tag, string name, string newName)
        {
            // The whole tag must match exactly and case-sensitively. For a site named "bai 1",
            // "NM:KIP:BAI 1" becomes "NM:KIP:" plus the new key.
            string keyOld = Key(name), keyNew = Key(newName);
            foreach (string pfx in Prefixes)
                if (tag == pfx + keyOld) return pfx + keyNew;
            // Table tags carry the kind before the key, such as "NM:BANG:THUOC:BAI 1".
            foreach (string k in TableKinds)
                if (tag == "NM:BANG:" + k + ":" + keyOld)
                    return "NM:BANG:" + k + ":" + keyNew;
            // null marks a tag outside this site's naming scheme.
            return null;
        }
    }
}
