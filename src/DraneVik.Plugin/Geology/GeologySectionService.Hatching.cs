/*
 * Turns closed point rings into AutoCAD hatches coloured and angled from a rock code. Patterns are
 * tried in a fixed order: SOLID, then a built-in pattern with a preset or given scale, then a .pat
 * file on the search path, then a mapped substitute, and finally the raw name as a built-in
 * pattern. The ring overloads draw a temporary closed polyline as the boundary, fill it through
 * the loop-based Fill and erase the polyline afterwards. Every attempt goes through TryHatch,
 * which returns null instead of throwing, so each stage can fall through to the next. Substituted
 * or unfillable pattern names are added to the caller's set, and small helpers measure curve
 * extents and point distances.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;

namespace DraneVik.Plugin.Features.Geology
{
    public static partial class GeologySectionService
    {
        public static string LastError { get; private set; } = "";

        /// <summary>
        /// Returns false without drawing for fewer than three points; otherwise the temporary
        /// boundary is erased whether or not a hatch was made, and the result reports whether one
        /// was.
        /// </summary>
        public static bool HatchRing(DrawHelper d, List<(double, double)> ring, string layer, RockCode rc, double mapScale, ISet<string> substituted)
        {
            if (ring.Count < 3) return false;
            var biên = d.Poly(ring, layer, true);
            var h = Fill(d, new[] { new ObjectIdCollection { biên.ObjectId } }, layer, rc, mapScale, substituted);
            biên.Erase();
            return h != null;
        }

        /// <summary>Điền mẫu vào vòng kín trên lớp RockLayer rồi xóa đường
        /// bao tạm; bỏ qua nếu không có mã đá hoặc vòng dưới 3 điểm.</summary>
        private static void Fill(DrawHelper d, List<(double s, double z)> ring,
            RockCode rc, double mapScale, ISet<string> substituted)
        {
            // Unlike HatchRing, a null rock code is skipped here, the fill always goes on
            // RockLayer, and the resulting hatch is discarded.
            if (rc == null || ring.Count < 3) return;
            var biên = d.Poly(ring, RockLayer, true);
            Fill(d, new[] { new ObjectIdCollection { biên.ObjectId } },
                RockLayer, rc, mapScale, substituted);
            biên.Erase();
        }

        /// <summary>Hatch đã dựng trên lớp layer; null nếu không điền được.</summary>
        private static Hatch Fill(DrawHelper d, IReadOnlyList<ObjectIdCollection> loops,
            string layer, RockCode rc, double mapScale, ISet<string> substituted)
        {
            // Lookups ignore case anyway because both tables compare ignoring case, but the
            // trimmed upper-case name is what gets recorded in substituted.
            string pat = rc.Pattern.Trim().ToUpperInvariant();
            // mm giấy → đơn vị bản vẽ; bản vẽ hệ mét chia thêm 25.4
            double k = mapScale / 1000.0 / (d.Db.Measurement == MeasurementValue.Metric ? 25.4 : 1.0);
            double rad = rc.Angle * Math.PI / 180.0;
            // SOLID ignores the rock code's scale and angle; for a built-in name a positive rock
            // scale overrides the table default, e.g. ANSI31 with scale 0 at mapScale 1000
            // imperial gives 4 × 1 = 4.
            if (pat == "SOLID")
                return TryHatch(d, loops, layer, HatchPatternType.PreDefined, "SOLID",
                    1.0, rc.Color);
            // mẫu tích hợp AutoCAD: tỉ lệ mặc định lấy từ BuiltinScale
            if (BuiltinScale.TryGetValue(pat, out double builtin))
                return TryHatch(d, loops, layer, HatchPatternType.PreDefined, pat,
                    (rc.Scale > 0 ? rc.Scale : builtin) * k, rc.Color, rad);
            // Runs before the pattern-file lookup, while the SOLID and built-in paths return
            // before reaching it.
            RockPatternInstaller.Ensure();
            // mẫu có file .pat riêng
            if (HasPatternFile(d.Db, pat))
            {
                // This scale leaves out the metric divisor used in k, and a non-positive rock
                // scale is replaced with 1.0 inside TryHatch; a failure here falls through to the
                // substitutes.
                var fo = TryHatch(d, loops, layer, HatchPatternType.CustomDefined,
                    pat, rc.Scale * mapScale / 1000.0, rc.Color, rad);
                if (fo != null) return fo;
            }
            // mẫu thay thế: ghi nhận vào substituted
            if (Fallback.TryGetValue(pat, out var fb))
            {
                // The name is recorded before the substitute is tried, so it stays recorded even
                // if that hatch also fails; e.g. CUOI at k = 1 hatches GRAVEL at scale 0.6.
                substituted.Add(pat);
                return TryHatch(d, loops, layer, HatchPatternType.PreDefined,
                    fb.p, fb.cw * k, rc.Color, rad);
            }
            var h = TryHatch(d, loops, layer, HatchPatternType.PreDefined, pat,
                rc.Scale * k, rc.Color, rad);   // mẫu khác; lỗi ⇒ ghi nhận vào substituted
            // A successful direct attempt leaves the set unchanged.
            if (h == null) substituted.Add(pat);
            return h;
        }

        /// <summary>Một phép hatch: tạo, thêm loop, EvaluateHatch — null (và
        /// xóa hatch) nếu AutoCAD báo lỗi.</summary>
        private static Hatch TryHatch(DrawHelper d, IReadOnlyList<ObjectIdCollection> loops,
            string layer, HatchPatternType type, string pattern, double scale, short color,
            double angle = 0.0)
        {
            var h = new Hatch();
            // Because the hatch is already in the drawing while its pattern and loops are set, a
            // failure below erases it so no broken hatch is left behind.
            d.Add(h, layer, color);
            try
            {
                if (pattern != "SOLID")
                    h.PatternScale = scale > 0 ? scale : 1.0;
                h.SetHatchPattern(type, pattern);
                // Angles within 1e-12 radians of zero skip setting the angle and the second
                // SetHatchPattern call.
                if (pattern != "SOLID" && Math.Abs(angle) > 1e-12)
                {
                    h.PatternAngle = angle;
                    h.SetHatchPattern(type, pattern);   // tính lại theo góc
                }
                // The first loop is the outer boundary and every later one is a default loop, so
                // callers must pass the outer ring first.
                for (int l = 0; l < loops.Count; l++)
                    h.AppendLoop(l == 0 ? HatchLoopTypes.Outermost : HatchLoopTypes.Default, loops[l]);
                // Only AutoCAD runtime exceptions are caught; they lead to the erase and the null
                // result.
                h.EvaluateHatch(true);
                return h;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { h.Erase(); return null; }
        }

        private static bool HasPatternFile(Database db, string pattern)
        {
            // FindFile searches the support paths for the name plus .pat; a runtime exception,
            // such as file not found, counts as no file.
            try { return HostApplicationServices.Current.FindFile(pattern + ".pat", db, FindFileHint.Default).Length > 0; }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
        }

        /// <summary>Mẫu đá riêng => mẫu tích hợp AutoCAD thay thế và tỉ lệ
        /// của nó.</summary>
        private static readonly Dictionary<string, (string p, double cw)> Fallback =
            new Dictionary<string, (string, double)>(StringComparer.OrdinalIgnoreCase)
            {
                // Each value pairs a built-in pattern with a width that is multiplied by k to give
                // its scale.
                ["CAT_KET"] = ("AR-SAND", 1.3),
                ["BOT_KET"] = ("DOTS", 13),
                ["SET_KET"] = ("DASH", 4),
                ["SET_THAN"] = ("ANSI37", 4),
                ["THAN_BAN"] = ("ANSI31", 3),
                ["SANKET"] = ("GRAVEL", 0.9),
                ["CUOI"] = ("GRAVEL", 0.6),
            };

        /// <summary>Mẫu tích hợp AutoCAD => tỉ lệ mặc định (dùng khi mã đá
        /// không cho tỉ lệ).</summary>
        private static readonly Dictionary<string, double> BuiltinScale =
            new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
            {
                ["AR-SAND"] = 1.3, ["AR-CONC"] = 0.5, ["DOTS"] = 13,
                ["DASH"] = 4, ["ANSI31"] = 4, ["ANSI37"] = 4,
                ["GRAVEL"] = 0.7, ["EARTH"] = 2
            };

        /// <summary>Diện tích khung bao (XY) của các đường; 0 nếu rỗng.</summary>
        internal static double BoundsArea(IEnumerable<Curve> cs)
        {
            // Extents3d is a struct, so each union is built on a copy and stored back; null means
            // no curve has been seen yet.
            Extents3d? ext = null;
            foreach (var c in cs)
            {
                var e = c.GeometricExtents;
                if (ext.HasValue)
                {
                    var x = ext.Value;
                    x.AddExtents(e);
                    ext = x;
                }
                else ext = e;
            }
            if (!ext.HasValue) return 0.0;
            var b = ext.Value;
            // Example: extents (0,0)-(2,1) and (1,0)-(4,3) union to (0,0)-(4,3), area 12; an empty
            // sequence gives 0.
            return (b.MaxPoint.X - b.MinPoint.X) * (b.MaxPoint.Y - b.MinPoint.Y);
        }

        internal static double Dist((double, double) a, (double, double) b)
        {
            // Euclidean distance, e.g. (0,0) to (3,4) gives 5.
            return Math.Sqrt((a.Item1 - b.Item1) * (a.Item1 - b.Item1) + (a.Item2 - b.Item2) * (a.Item2 - b.Item2));
        }

        /// <summary>
        /// Mutable holder of a point and a key, with Key starting empty rather than null.
        /// </summary>
        public sealed class PlaceRec
        {
            public double X { get; set; }
            public double Y { get; set; }
            public string Key { get; set; } = "";
        }

        /// <summary>
        /// Being a record, two RegionFill values with equal fields compare equal; Source and Fixed
        /// default to empty and false.
        /// </summary>
        public sealed record RegionFill(ObjectId Id, int Code, string Label, double S, double Z,
            double Area, string Source = "", bool Fixed = false);
    }
}
