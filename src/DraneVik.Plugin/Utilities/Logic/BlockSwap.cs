/*
 * Holds the options for replacing inserted blocks with another block, plus the pure steps of that
 * replacement. NameMatches decides which existing block names are targeted by a separated pattern
 * list. MapAttributes builds the attribute values for the new block from the old block's values,
 * in the order of the new block's definitions, and reports old values that found no place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Layers.Logic;   // LayerGroups.Like — `*`/?/#

namespace DraneVik.Plugin.Features.Utilities.Logic
{
    public sealed class BlockSwapSettings
    {
        /// <summary>
        /// NameMatches also accepts ',' as a separator.
        /// </summary>
        public string Targets { get; set; } = "";      // tên block cũ, ';' phân cách
        public string NewBlock { get; set; } = "";     // block thay vào (phải nằm trong bản vẽ)
        public BlockSwapScope Scope { get; set; } = BlockSwapScope.AllLayouts;
        public bool KeepScale { get; set; } = true;
        public bool KeepRotation { get; set; } = true;
        public bool KeepLayer { get; set; } = true;
        public bool CopyAttributes { get; set; } = true;   // copy theo tag trùng tên
        public string Layer { get; set; } = "";
    }

    /// Thay block bằng block khác — phần logic thuần (ghép thuộc tính, lọc tên).
    public static class BlockSwap
    {
        /// <summary>
        /// Ghép giá trị thuộc tính block cũ vào block mới theo tag trùng tên (không phân
        /// biệt hoa thường). Tag không có giá trị cũ (hoặc copy tắt) → giữ giá trị mặc
        /// định của block mới. Trả thêm danh sách tag chỉ có ở block CŨ và có giá trị,
        /// để không mất thông tin.
        /// oldValues: tag(OrdinalIgnoreCase) → giá trị block cũ (null = không có giá trị).
        /// </summary>
        public static (List<string> Values, int Mapped, List<string> TagCuLoai)
            MapAttributes(IReadOnlyList<(string Tag, string Default)> newDefs,
            IReadOnlyDictionary<string, string> oldValues, bool copy)
        {
            // values stays index-aligned with newDefs: exactly one entry is added per definition.
            var values = new List<string>();
            int mapped = 0;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach ((string tag, string def) in newDefs)
            {
                // The lookup is a linear case-insensitive scan. A missing tag yields the default
                // KeyValuePair, whose Value is null, so it falls to the new default just like a
                // stored null. With copy false, every tag gets its default.
                string v = copy ? oldValues.FirstOrDefault(kv => string.Equals(kv.Key, tag,
                    StringComparison.OrdinalIgnoreCase)).Value : null;
                if (v != null)
                {
                    values.Add(v);
                    mapped++;
                    // used is case-insensitive, so the orphan filter below recognises a copied tag
                    // even under the old block's casing.
                    used.Add(tag);
                }
                else
                    values.Add(def);       // tag hoàn toàn MỚI → dùng default
            }

            // Tag chỉ có ở block CŨ và có giá trị.
            List<string> orphan = oldValues.Keys
                .Where(k => !used.Contains(k)
                    && !string.IsNullOrEmpty(oldValues[k]))
                .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            // Orphans are old tags that were not copied and carry a non-empty value, sorted
            // case-insensitively; with copy off, this is every non-empty old tag. Example: new
            // tags NAME, SIZE and old NAME=A, CODE=X give values [A, SIZE default], Mapped 1 and
            // orphans [CODE].
            return (values, mapped, orphan);
        }

        /// Tên có khớp danh sách (';' hoặc ',' phân cách) hay không — dùng `*`/?/#
        /// như bộ lọc layer.
        public static bool NameMatches(string name, string targets) =>
            (targets ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => t.Length > 0)
                .Any(t => LayerGroups.Like(name, t));
    }
}
