/*
 * Turns drawing symbols and closed planting outlines into placed 3D scene instances of trees,
 * poles and lights. Place first copies each tree, pole or light symbol, picks its group through
 * ResolveGroup against the table from GroupTable, and takes its height from the TIN. It then calls
 * Scatter to fill tree areas on a jittered grid, and finally turns the unknown-group and dropped
 * counts into warnings and stats. Every random choice (rotation, scale, grid phase, jitter) comes
 * from Unit, a hash of a per-object seed string plus a salt, so the same drawing yields the same
 * scene and the same ids on every run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>
    /// Đặt cây, cột điện, đèn từ các block ký hiệu và rải cây đều trong các vùng dải cây.
    /// Cao độ lấy theo mặt TIN; nhóm cây tra theo bảng gán.
    /// </summary>
    public static class TreePlacement
    {
        /// <summary>
        /// Upper limit on scattered trees across all areas together. When the estimate is higher,
        /// Scatter widens the spacing rather than stopping partway.
        /// </summary>
        public const int MaxScattered = 200000;

        // Nguồn của thể hiện
        public const string SourceSymbol = "ky_hieu";
        /// <summary>
        /// Written into each SceneInstance's source field: Place uses SourceSymbol for copied
        /// symbols and Scatter uses SourceScatter for trees in areas.
        /// </summary>
        public const string SourceScatter = "rai";

        /// <summary>
        /// Largest grid-node offset in each axis, as a fraction of spacing. With spacing 10 m a
        /// tree may move up to 3.5 m from its node, so two neighbours along an axis stay at least 3
        /// m apart.
        /// </summary>
        private const double ScatterJitter = 0.35;

        /// <summary>Đặt toàn bộ vật thể dạng ký hiệu + rải cây trong các vùng dải cây.</summary>
        public static List<SceneInstance> Place(
            IEnumerable<RawInstance> symbols, IEnumerable<RawLine> treeAreas,
            IReadOnlyList<IReadOnlyList<(double X, double Y)>> avoid,
            TinModel? tin, Scene3DOptions options, SceneOrigin origin,
            List<string> warnings,
            Dictionary<string, int> stats,
            IReadOnlyList<(double X, double Y)>? region = null)
        {
            // Built fresh on every call. It always contains cay_vua, so the fallback in
            // ResolveGroup and the groups[group] lookups cannot miss.
            var groups = GroupTable(options);
            // Counts how often each group name that is missing from the table was requested. It is
            // shared with Scatter and turned into warnings at the end.
            var unknown = new Dictionary<string, int>(StringComparer.Ordinal);

            var result = new List<SceneInstance>();
            int symbolsPlaced = 0, polesPlaced = 0, dropped = 0;

            // 1) Ký hiệu được lấy nguyên
            foreach (var sym in symbols)
            {
                // Shrubs and every other role are skipped here; only trees, poles and lights are
                // copied from symbols.
                if (sym.Role != SceneRole.Tree && sym.Role != SceneRole.Pole && sym.Role != SceneRole.Light) continue;

                string group = ResolveGroup(sym.Key, sym.Layer, sym.Role, options, groups, unknown);
                TreeGroupDef def = groups[group];

                // Cao độ: ưu tiên mặt TIN; ngoài TIN mới dùng cao độ file nếu khác 0 và nằm trong
                // khoảng cao độ TIN ±20 m.
                double z;
                if (tin != null && tin.TryGetZ(sym.X, sym.Y, out double tinZ))
                {
                    z = tinZ;
                }
                else if (sym.Z != 0d &&
                         (tin == null || (sym.Z >= tin.MinZ - 20d && sym.Z <= tin.MaxZ + 20d)))
                {
                    // Off-TIN example: with TIN heights 100..150, a drawn Z of 165 is kept and 175
                    // is dropped. A Z of exactly 0 counts as having no height.
                    z = sym.Z;
                }
                else
                {
                    // Objects without a usable height are counted and skipped, never placed at
                    // zero.
                    dropped++;
                    continue;
                }

                // Hạt giống của thể hiện: handle, không có thì ghép tên block + toạ độ.
                string su = string.IsNullOrEmpty(sym.Handle)
                    ? FormattableString.Invariant($"{sym.Key}|{sym.X:R}|{sym.Y:R}")
                    : sym.Handle;

                // The seed su is the handle, or the block name plus round-trip coordinates, so the
                // same symbol gets the same rotation, scale and uid on every run.
                double size = def.Canopy;
                double height = def.Height;
                double angle = sym.Rotation;

                // Poles keep their group's canopy, height and drawn rotation unchanged. Trees and
                // lights may take the drawn size and also get a seeded extra turn.
                if (sym.Role == SceneRole.Pole)
                {
                    polesPlaced++;
                }
                else
                {
                    symbolsPlaced++;

                    // Kích thước ghi trong file nếu hợp lý hãy lấy; ghi vô lý (0, hoặc vài trăm m) thì dùng
                    // chuẩn của nhóm, giữ nguyên tỉ lệ chiều cao/đường kính của nhóm.
                    if (sym.Size >= 0.5 * def.Canopy && sym.Size <= 3 * def.Canopy)
                        size = sym.Size;
                    // Height follows size with the ratio clamped. With canopy 6 and height 10, a
                    // drawn size 12 gives ratio 2, clamped to 1.6, so height is 16. A drawn size 2
                    // lies outside 3..18, so size stays 6 and height stays 10.
                    height = def.Height * Clamp(size / def.Canopy, 0.6, 1.6);

                    // Salt 1 gives each symbol a fixed extra turn in [0, 2π), added to its drawn
                    // rotation.
                    angle += 2 * Math.PI * Unit(su, 1);
                }

                // Poles are never scaled; all other symbols get a factor within 1 ±
                // TreeScaleJitter.
                double scale = sym.Role == SceneRole.Pole ? 1d : Jitter(su, options.TreeScaleJitter);
                // Only X and Y pass through origin.Local; the height z is used as found.
                var (lx, ly) = origin.Local(sym.X, sym.Y);
                result.Add(new SceneInstance(sym.Role, group, sym.Key, sym.Layer, lx, ly, z,
                                             NormalizeAngle(angle), scale, size, height, SourceSymbol,
                                             SceneUids.ForSymbol(sym.Role, su)));
            }

            // 2) Dải cây trồng: rải đều theo mật độ công bố
            int scattered = Scatter(treeAreas, avoid, tin, options, origin, warnings, groups, unknown,
                                    region, result, ref dropped);
            // Scattered trees are added into the trees stat too. So "trees" counts tree and light
            // symbols plus scattered trees, and "trees_scattered" is the part that came from
            // areas.
            symbolsPlaced += scattered;

            // 3) Tổng kết các nhóm không nhận ra
            foreach (var u in unknown.OrderByDescending(k => k.Value).ThenBy(k => k.Key, StringComparer.Ordinal))
                warnings.Add($"{u.Value} cây / vật thể gán nhóm \"{u.Key}\" không có trong bảng nhóm cây — gộp vào \"cay_vua\".");
            // dropped sums symbols and scattered points that found no height, because Scatter adds
            // to it by ref. The unknown-group warnings above are ordered by count descending, then
            // by name, so the output order is stable.
            if (dropped > 0)
                warnings.Add($"{dropped} cây / vật thể nằm ngoài bề mặt và không có cao độ — bỏ qua.");

            TerrainImprint.AddStat(stats, "trees", symbolsPlaced);
            TerrainImprint.AddStat(stats, "trees_scattered", scattered);
            TerrainImprint.AddStat(stats, "poles", polesPlaced);
            TerrainImprint.AddStat(stats, "dropped_no_z", dropped);
            return result;
        }

        /// <summary>
        /// Chọn nhóm cho một ký hiệu: theo tên block/lớp (bảng gán), rồi đoán theo tên, cuối cùng
        /// mới lấy nhóm mặc định ("cay_vua").
        /// </summary>
        public static string GroupFor(string key, string layer, SceneRole role, Scene3DOptions options)
            => ResolveGroup(key, layer, role, options, GroupTable(options), null);

        /// <summary>
        /// Lookup order is the key in TreeMap, then the layer in TreeMap, then a guess from role
        /// and name; blank map values are ignored. A name missing from the table is counted in
        /// unknown, when unknown is given, and replaced by cay_vua, or by the first key if cay_vua
        /// is absent. GroupFor passes null, so nothing is counted there.
        /// </summary>
        private static string ResolveGroup(string key, string layer, SceneRole role, Scene3DOptions options,
            Dictionary<string, TreeGroupDef> groups, Dictionary<string, int>? unknown)
        {
            string wanted;
            if (!string.IsNullOrEmpty(key) && options.TreeMap.TryGetValue(key, out string? byKey)
                && !string.IsNullOrWhiteSpace(byKey))
            {
                wanted = byKey.Trim();
            }
            else if (!string.IsNullOrEmpty(layer) && options.TreeMap.TryGetValue(layer, out string? byLayer)
                     && !string.IsNullOrWhiteSpace(byLayer))
            {
                wanted = byLayer.Trim();
            }
            else
            {
                // For poles, den is chosen when "den" appears anywhere in the folded key or layer.
                // This is a plain substring test, unlike the whole-word test in GuessByName. Trees
                // and lights go to GuessByName.
                wanted = role switch
                {
                    SceneRole.Shrub => "cay_bui",
                    SceneRole.Pole => LayerQuick.Fold(key ?? "").Contains("den") || LayerQuick.Fold(layer ?? "").Contains("den")
                        ? "den" : "cot_dien",
                    _ => GuessByName(key ?? ""),
                };
            }

            if (groups.ContainsKey(wanted)) return wanted;

            if (unknown != null)
                unknown[wanted] = unknown.TryGetValue(wanted, out int n) ? n + 1 : 1;
            return groups.ContainsKey("cay_vua") ? "cay_vua" : groups.Keys.First();
        }

        /// <summary>Đoán nhóm theo tên block tiếng Việt/không dấu.</summary>
        public static string GuessByName(string? block)
        {
            // Checks run in order and the first hit wins. For example, a name folding to "den cot
            // dien" contains "cot dien", so it returns cot_dien before the den test is reached.
            string s = LayerQuick.Fold(block);
            // Matches w as a whole word, bounded by the start, the end or any character outside
            // a–z. So "den" matches "den_duong" but not "hoaden".
            bool W(string w) => System.Text.RegularExpressions.Regex.IsMatch(s, "(^|[^a-z])" + w + "([^a-z]|$)");

            if (s.Contains("cotdien") || s.Contains("cot dien")) return "cot_dien";
            if (W("den") || s.Contains("chieu sang")) return "den";
            if (W("hoa") || s.Contains("bon hoa")) return "hoa";
            if (W("truc") || W("tre")) return "tre_truc";
            if (W("dua") || W("cau")) return "cau_dua";
            if (W("thong")) return "thong";
            return "cay_vua";
        }

        /// <summary>
        /// The first entry wins for a duplicate key. Entries with a blank key or a non-positive
        /// canopy or height are dropped, which keeps the canopy divisor in Place positive for
        /// groups that come from options. A default TreeGroupDef is added as cay_vua when none is
        /// given.
        /// </summary>
        private static Dictionary<string, TreeGroupDef> GroupTable(Scene3DOptions options)
        {
            var d = new Dictionary<string, TreeGroupDef>(StringComparer.Ordinal);
            foreach (var g in options.TreeGroups)
                if (!string.IsNullOrWhiteSpace(g.Key) && !d.ContainsKey(g.Key) && g.Canopy > 0 && g.Height > 0)
                    d[g.Key] = g;
            if (!d.ContainsKey("cay_vua")) d["cay_vua"] = new TreeGroupDef();
            return d;
        }

        // ---------------- trồng rải vùng ----------------

        private static int Scatter(IEnumerable<RawLine> areas, IReadOnlyList<IReadOnlyList<(double X, double Y)>> avoid,
            TinModel? tin, Scene3DOptions options, SceneOrigin origin, List<string> warnings,
            Dictionary<string, TreeGroupDef> groups, Dictionary<string, int> unknown,
            IReadOnlyList<(double X, double Y)>? region,
            List<SceneInstance> result, ref int dropped)
        {
            // A non-positive area per tree turns scattering off entirely.
            if (options.TreeAreaPerTree <= 0) return 0;

            var rings = new List<(RawLine Line, List<(double X, double Y)> Ring, double Area)>();
            foreach (var line in areas)
            {
                if (line.Role != SceneRole.Tree || !line.Closed) continue;
                // Only closed tree outlines that keep at least 3 points after cleaning and have
                // area above 1e-6 are filled.
                var ring = TerrainImprint.CleanRing(line.Points.Select(p => (p.X, p.Y)).ToList());
                double area = ring.Count >= 3 ? Polygon2D.Area(ring) : 0;
                if (area > 1e-6) rings.Add((line, ring, area));
            }
            if (rings.Count == 0) return 0;

            // Spacing is the side of the square each tree gets: 25 m² per tree gives 5 m. If the
            // areas ask for more than MaxScattered trees, spacing grows by the square root of the
            // excess. For example, 400000 wanted gives a factor of √2, which brings the count to
            // about 200000.
            double spacing = Math.Sqrt(options.TreeAreaPerTree);
            double wanted = rings.Sum(r => r.Area) / options.TreeAreaPerTree;
            if (wanted > MaxScattered)
            {
                spacing *= Math.Sqrt(wanted / MaxScattered);
                warnings.Add(
                    $"Vùng cây quá rộng (ước {wanted:0} cây) — giãn khoảng cách rải lên {spacing:0.#} m (tối đa {MaxScattered:N0} cây).");
            }

            // Each avoid polygon carries a bounding box, so most points are rejected without the
            // point-in-polygon test.
            var avoidIdx = avoid.Select(TerrainImprint.CleanRing).Where(r => r.Count >= 3)
                .Select(r => (
                    MinX: r.Min(p => p.X), MinY: r.Min(p => p.Y), MaxX: r.Max(p => p.X), MaxY: r.Max(p => p.Y),
                    Index: new PolygonIndex(r)))
                .ToList();
            // Có ranh cắt thì chỉ rải cây trong ranh; ranh dưới 3 đỉnh coi như không cắt.
            var innerIdx = region != null && region.Count >= 3
                ? new PolygonIndex(TerrainImprint.CleanRing(region)) : null;

            int placed = 0;
            foreach (var (line, ring, _) in rings)
            {
                // Areas resolve their group by layer only, with an empty key. Only a TreeMap entry
                // for the layer changes the group; otherwise GuessByName on an empty name gives
                // cay_vua.
                string group = ResolveGroup("", line.Layer, SceneRole.Tree, options, groups, unknown);
                TreeGroupDef def = groups[group];
                // The seed is the outline handle, or the layer plus the first ring point, so the
                // grid and every tree in it repeat across runs.
                string seedRaw = string.IsNullOrEmpty(line.Handle)
                    ? FormattableString.Invariant($"{line.Layer}|{ring[0].X:R}|{ring[0].Y:R}") : line.Handle;
                var index = new PolygonIndex(ring);

                double minX = ring.Min(p => p.X), minY = ring.Min(p => p.Y);
                double maxX = ring.Max(p => p.X), maxY = ring.Max(p => p.Y);
                // Salts 11 and 12 shift this area's grid origin by a seeded fraction of spacing,
                // giving each area its own grid phase.
                double x0 = minX + spacing * Unit(seedRaw, 11);
                double y0 = minY + spacing * Unit(seedRaw, 12);
                // Columns and rows reach from x0 to the far edge. The loops start at -1 so nodes
                // before x0, jittered toward the near edge, are also tried. For example, width 20,
                // spacing 5 and x0 = minX + 2 give cols = ceil(18/5) + 1 = 5, so i runs from -1 to
                // 4.
                int cols = (int)Math.Ceiling((maxX - x0) / spacing) + 1;
                int rows = (int)Math.Ceiling((maxY - y0) / spacing) + 1;

                for (int i = -1; i < cols; i++)
                    for (int j = -1; j < rows; j++)
                    {
                        // The per-node seed includes i and j, so each node gets its own jitter,
                        // rotation and scale. SceneUids.ForScatter receives the same indices.
                        string seed = FormattableString.Invariant($"{seedRaw}#{i},{j}");
                        double x = x0 + i * spacing + (2 * Unit(seed, 1) - 1) * ScatterJitter * spacing;
                        double y = y0 + j * spacing + (2 * Unit(seed, 2) - 1) * ScatterJitter * spacing;
                        // A cheap bounding-box reject runs before the point-in-polygon tests.
                        if (x < minX || x > maxX || y < minY || y > maxY) continue;
                        if (!index.Contains(x, y)) continue;
                        if (innerIdx != null && !innerIdx.Contains(x, y)) continue;

                        bool blocked = false;
                        foreach (var a in avoidIdx)
                            if (x >= a.MinX && x <= a.MaxX && y >= a.MinY && y <= a.MaxY && a.Index.Contains(x, y))
                            { blocked = true; break; }
                        if (blocked) continue;

                        double z;
                        // Scattered points need the TIN; unlike symbols, they have no fallback
                        // height.
                        if (tin != null && tin.TryGetZ(x, y, out double tz)) z = tz;
                        else { dropped++; continue; }

                        var (lx, ly) = origin.Local(x, y);
                        // Scattered trees always take the group's canopy and height, with a seeded
                        // rotation (salt 3) and scale (salt 4).
                        result.Add(new SceneInstance(
                            SceneRole.Tree, group, "", line.Layer, lx, ly, z,
                            NormalizeAngle(2 * Math.PI * Unit(seed, 3)),
                            Jitter(seed, options.TreeScaleJitter),
                            def.Canopy, def.Height, SourceScatter, SceneUids.ForScatter(seedRaw, i, j)));
                        placed++;
                    }
            }
            return placed;
        }

        // ---------------- phụ trợ ----------------

        private static double Jitter(string seed, double jitter)
            => 1.0 + Math.Max(0, jitter) * (2 * Unit(seed, 4) - 1);

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;

        /// <summary>
        /// Maps any angle into [0, 2π). C# % keeps the sign of the dividend, so a negative
        /// remainder is shifted up by 2π.
        /// </summary>
        private static double NormalizeAngle(double a)
        {
            double n = a % (2 * Math.PI);
            return n < 0 ? n + 2 * Math.PI : n;
        }

        /// <summary>FNV-1a 64-bit — ổn định giữa các lần chạy (khác string.GetHashCode()).</summary>
        public static ulong StableHash(string s)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                // Each UTF-16 char is fed in as two bytes, low then high, and the multiplications
                // wrap inside unchecked.
                foreach (char c in s)
                {
                    h ^= (byte)c; h *= 1099511628211UL;
                    h ^= (byte)(c >> 8); h *= 1099511628211UL;
                }
                return h;
            }
        }

        /// <summary>Số giả ngẫu nhiên ổn định trong [0, 1) theo (seed, salt).</summary>
        public static double Unit(string? seed, int salt)
        {
            // The salt is mixed into the hash before the bit mixing, so one seed gives separate
            // values per salt. Salts 1 and 2 are used for jitter or rotation, 3 for scattered
            // rotation, 4 for scale, and 11 and 12 for grid phase.
            ulong v = StableHash(seed) ^ (0x9E3779B97F4A7C15UL * (ulong)(salt + 1));
            v = (v ^ (v >> 30)) * 0xBF58476D1CE4E5B9UL;
            v = (v ^ (v >> 27)) * 0x94D049BB133111EBUL;
            v = v ^ (v >> 31);
            // The top 53 bits scaled by 2^-53 fill a double's mantissa exactly, so the result is
            // always below 1.
            return (v >> 11) * (1.0 / (1UL << 53));
        }
    }
}
