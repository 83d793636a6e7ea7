/*
 * Counts placed blocks into bill-of-materials rows and renders them for export. Group buckets
 * items by block name and the value of one chosen attribute, sorts the rows with NaturalComparer,
 * then fills Display and Unit from an alias map. TableRows turns the rows the user kept into
 * numbered string arrays that line up with Header. Remember is the reverse step: after the user
 * edits rows, it writes only the edited names and units back into the same alias map, keyed by
 * AliasKey, so the next Group call shows them again. Tags supplies the list of attributes that can
 * be grouped by.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Utilities.Logic
{
    /// Bảng vật tư theo block — thuần logic (không AutoCAD) để test được.
    public static class BlockCount
    {
        /// Khóa bí danh: "Block|giá trị" khi có giá trị attribute key, ngược lại "Block".
        public static string AliasKey(string block, string key) => key.Length > 0
            ? $"{block}|{key}" : block;

        /// Tên hiển thị tự sinh khi block có giá trị key: "Lavabo - 200".
        public static string AutoDisplay(string block, string key) => key.Length > 0
            ? $"{block} - {key}" : block;

        /// <summary>
        /// Gom theo (tên block × giá trị attribute key), đếm số.
        /// keyTag rỗng → bỏ qua attribute, gom theo tên block thuần.
        /// aliases: keyed "Block|giá trị" cho từng loại hàng, "Block" cho cả block
        /// (khi hàng có giá trị thì thêm " - giá trị"). Hàng không có bí danh → tự sinh
        /// "Block - giá trị", Đơn vị mặc định defaultUnit.
        /// </summary>
        public static List<MaterialRow> Group(IEnumerable<BlockItem> items,
            string keyTag, IReadOnlyDictionary<string, MaterialAlias> aliases = null,
            string defaultUnit = "cái")
        {
            // An empty or null keyTag leaves keyU empty, so every item gets an empty key and rows
            // are grouped by block name only.
            string keyU = (keyTag ?? "").Trim().ToUpperInvariant();
            var agg = new Dictionary<(string blk, string key), MaterialRow>();

            foreach (BlockItem it in items)
            {
                // Items with a blank name are skipped and never counted.
                if (string.IsNullOrWhiteSpace(it.Name))
                    continue;
                string key = "";
                if (keyU.Length > 0)
                {
                    // The tag is matched case-insensitively and the first match wins. If the tag
                    // is absent, the key stays empty, so those items share a row with items
                    // grouped by name alone.
                    foreach (KeyValuePair<string, string> kv in it.Attributes)
                        if (string.Equals(kv.Key, keyU, StringComparison.OrdinalIgnoreCase))
                        {
                            key = (kv.Value ?? "").Trim();
                            break;
                        }
                }

                (string, string) k = (it.Name.ToUpperInvariant(), key.ToUpperInvariant());
                // The grouping key upper-cases both name and value, so "Lavabo" and "LAVABO" merge
                // into one row whose Block keeps the spelling of the first item seen. Example: two
                // Lavabo items with the tag set to 200 and one without it give rows (Lavabo, 200)
                // with Count 2 and (Lavabo, "") with Count 1.
                if (!agg.TryGetValue(k, out MaterialRow row))
                {
                    row = new MaterialRow { Block = it.Name, Key = key };
                    agg[k] = row;
                }
                row.Count++;
            }

            // Sorting by block name and then by key, both with the natural comparer, puts "Ø110"
            // before "Ø200" and "2" before "10".
            List<MaterialRow> rows = agg.Values
                .OrderBy(r => r.Block, NaturalComparer.Instance)
                .ThenBy(r => r.Key, NaturalComparer.Instance)
                .ToList();

            // The incoming aliases are copied into a case-insensitive map, so lookups by AliasKey
            // match however the block name or value was cased when remembered.
            var map = new Dictionary<string, MaterialAlias>(StringComparer.OrdinalIgnoreCase);
            if (aliases != null)
                foreach (KeyValuePair<string, MaterialAlias> kv in aliases)
                    map[kv.Key] = kv.Value;
            foreach (MaterialRow r in rows)
            {
                // The exact alias for block and value is preferred. The bare-block alias is only a
                // fallback when the row has a value, because for an empty key AliasKey already is
                // the bare block name.
                map.TryGetValue(AliasKey(r.Block, r.Key), out MaterialAlias hit);
                MaterialAlias fallback = null;
                if (r.Key.Length > 0)
                    map.TryGetValue(r.Block, out fallback);

                // Each field is resolved on its own, so an alias may supply only a name or only a
                // unit. Example: with only "Lavabo" → Display "Chậu rửa", row (Lavabo, 200) shows
                // "Chậu rửa - 200". With no alias at all it shows "Lavabo - 200".
                r.Display = hit is { Display.Length: > 0 } ? hit.Display
                    : fallback is { Display.Length: > 0 } ? fallback.Display + " - " + r.Key
                    : AutoDisplay(r.Block, r.Key);
                // Unit follows the same order of exact alias, then bare-block alias, ending at
                // defaultUnit.
                r.Unit = hit is { Unit.Length: > 0 } ? hit.Unit
                    : fallback is { Unit.Length: > 0 } ? fallback.Unit : defaultUnit;
            }
            return rows;
        }

        /// Danh sách tag duy nhất trên mọi block (cho combobox "Giá trị bằng").
        public static List<string> Tags(IEnumerable<BlockItem> items)
        {
            // Tags are upper-cased before removing duplicates, so differently cased tags collapse
            // into one entry, and the ordinal sort fixes the list order.
            return items.SelectMany(b => b.Attributes.Keys)
                .Select(t => t.ToUpperInvariant()).Distinct()
                .OrderBy(t => t, StringComparer.Ordinal).ToList();
        }

        /// Header bảng xuất (theo yêu cầu): STT | Tên vật tư | Đơn vị | Số lượng | Ghi chú
        public static readonly string[] Header =
            { "STT", "Tên vật tư / thiết bị", "Đơn vị", "Số lượng", "Ghi chú" };

        public static List<string[]> TableRows(IEnumerable<MaterialRow> rows)
        {
            var list = new List<string[]>();
            int stt = 1;
            // Numbering runs only over rows with Use set, so the STT column stays consecutive even
            // when rows in between are excluded.
            foreach (MaterialRow r in rows.Where(r => r.Use))
                list.Add(new[]
                {
                    (stt++).ToString(CultureInfo.InvariantCulture), r.Display, r.Unit,
                    r.Count.ToString(CultureInfo.InvariantCulture), r.Note,
                });
            return list;
        }

        /// Ghi nhớ: cặp (block, giá trị attribute key) nào bị sửa thì nhớ cả Tên hiển
        /// thị lẫn Đơn vị.
        public static void Remember(IEnumerable<MaterialRow> rows,
            IDictionary<string, MaterialAlias> aliases, string defaultUnit)
        {
            // The rows show the aliases as they were before this call, so the bare-block alias is
            // read from a copy that the loop below does not change.
            var shown = new Dictionary<string, MaterialAlias>(aliases, StringComparer.OrdinalIgnoreCase);
            foreach (MaterialRow r in rows)
            {
                // A row is remembered only when its trimmed name or unit differs from what Group
                // would show without it: the bare-block alias's when there is one, else the
                // generated name and defaultUnit. The unchanged part is stored empty, so Group falls
                // back for that field separately.
                string auto = AutoDisplay(r.Block, r.Key);
                string autoUnit = defaultUnit;
                if (r.Key.Length > 0 && shown.TryGetValue(r.Block, out MaterialAlias bare))
                {
                    if (bare is { Display.Length: > 0 })
                        auto = bare.Display + " - " + r.Key;
                    if (bare is { Unit.Length: > 0 })
                        autoUnit = bare.Unit;
                }
                bool display = r.Display.Trim().Length > 0 && r.Display.Trim() != auto;
                bool unit = r.Unit.Trim().Length > 0 && r.Unit.Trim() != autoUnit;
                string k = AliasKey(r.Block, r.Key);
                // Rows that match the defaults leave any existing entry for their key as it is;
                // nothing is removed here.
                if (display || unit)
                    aliases[k] = new MaterialAlias
                    {
                        Display = display ? r.Display.Trim() : "",
                        Unit = unit ? r.Unit.Trim() : "",
                    };
            }
        }
    }

    /// So sánh "tự nhiên": phần số so theo GIÁ TRỊ ("2" < "10", "Ø110DT" < "Ø200DT"),
    /// phần chữ so không phân biệt hoa thường.
    public sealed class NaturalComparer : System.Collections.Generic.IComparer<string>
    {
        public static readonly NaturalComparer Instance = new NaturalComparer();

        /// <summary>
        /// Runs of digits compare by numeric value, and every other character compares one at a
        /// time after upper-casing. Null is treated as the empty string.
        /// </summary>
        public int Compare(string a, string b)
        {
            a ??= "";
            b ??= "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i]))
                        i++;
                    while (j < b.Length && char.IsDigit(b[j]))
                        j++;
                    // Leading zeros are stripped so digit runs can be compared by length first and
                    // then ordinally, without parsing, so long runs cannot overflow a number type.
                    // Example: "Ø110DT" vs "Ø200DT" reach runs "110" and "200", which have equal
                    // length, and '1' < '2' decides.
                    string na = a.Substring(si, i - si).TrimStart('0');
                    string nb = b.Substring(sj, j - sj).TrimStart('0');
                    if (na.Length != nb.Length)          // giá trị lớn hơn khi số chữ số nhiều hơn
                        return na.Length.CompareTo(nb.Length);
                    int nc = string.CompareOrdinal(na, nb);
                    if (nc != 0)
                        return nc;
                    // Equal numbers such as "007" and "7" do not decide the order; scanning
                    // continues after both runs.
                    continue;
                }
                int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0)
                    return c;
                i++;
                j++;
            }
            // When one string is a prefix of the other, the one with fewer characters left sorts
            // first, so "A" comes before "A1".
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }
}
