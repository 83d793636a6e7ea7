/*
 * Defines a catalogue of map line symbols and the lookups over it. Each style has a main stroke,
 * optional parallel strokes offset from the centreline, and decorations repeated along the line.
 * Decorations are built from primitives in drawing millimetres, with Y measured across the line.
 * HalfWidthMm folds all of these into the widest reach from the centreline. Available and Find
 * combine the fixed list with the styles returned by UserSymbolLibrary.SafeLineStyles, and
 * built-in styles take precedence when keys match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic
{
    /// <summary>Một kiểu ký hiệu đường: nét chính, các nét song song và hoa văn lặp.</summary>
    public sealed record LineStyle(
        string Key,
        string Name,
        string Group,
        string Layer,
        short Color,
        MainStroke Main,
        double MainWidthMm,
        double[]? MainPattern,
        IReadOnlyList<ParallelStroke> Parallels,
        IReadOnlyList<LineDeco> Decos,
        bool User = false)
    {
        /// <summary>Khoảng cách từ tim đến mép ngoài cùng của ký hiệu (mm vẽ).</summary>
        public double HalfWidthMm
        {
            // Takes the largest of three reaches: half the main stroke, each parallel stroke's
            // offset plus half its width, and each decoration primitive. For duong_ray the main
            // stroke gives 0, the rails give 0.35 + 0.075 = 0.425, and the sleepers reach 0.7, so
            // the result is 0.7.
            get
            {
                double main = MainWidthMm / 2.0;
                double par = 0;
                // Abs makes strokes on either side count the same, so offsets of 0.35 and -0.35
                // both reach 0.425 with a 0.15 width.
                foreach (var p in Parallels) par = Math.Max(par, Math.Abs(p.OffsetMm) + p.WidthMm / 2.0);
                double deco = 0;
                // Flattens the primitives of every decoration. A style with no decorations leaves
                // this at 0.
                foreach (var p in Decos.SelectMany(d => d.Prims)) deco = Math.Max(deco, PrimReach(p));
                return Math.Max(main, Math.Max(par, deco));
            }
        }

        /// <summary>
        /// Only Y values are used, because reach is measured across the line and X runs along it.
        /// Text is sized by R the same way a circle is. Polylines and fills take the largest |Y| of
        /// their points, or 0 when Pts is null or empty; the vach_da triangle with Y values 0, 0
        /// and -1 reaches 1.
        /// </summary>
        internal static double PrimReach(SymPrim p) => p.Kind switch
        {
            SymPrimKind.Line   => Math.Max(Math.Abs(p.Y1), Math.Abs(p.Y2)),
            SymPrimKind.Circle => Math.Abs(p.Y1) + p.R,
            SymPrimKind.Text   => Math.Abs(p.Y1) + p.R,
            _                  => p.Pts is null ? 0 : p.Pts.Select(q => Math.Abs(q.Item2)).DefaultIfEmpty(0).Max()
        };
    }

    /// <summary>
    /// Thư viện ký hiệu ĐƯỜNG dùng khi phác thảo bản đồ.
    /// </summary>
    public static class LineSymbols
    {
        /// <summary>Nguồn công bố ký hiệu (thể hiện vào bản in "quy ước sử dụng").</summary>
        public const string Basis = "Ký hiệu ZALDELIA tự vẽ theo quy ước bản đồ địa hình tỷ lệ lớn "
                                  + "(theo TT 68/2015/TT-BTNMT — kiểm lại với bộ ký hiệu của phòng).";

        /// <summary>
        /// The layer is set per style and does not follow Group. For example, ong_dan and bang_tai
        /// sit in the pipes group but are drawn on WorksLayer.
        /// </summary>
        public const string FenceLayer   = "TD-KH_TUONG_RAO";
        public const string WireLayer    = "TD-KH_DUONG_DAY";
        public const string RailLayer    = "TD-KH_DUONG_RAY";
        public const string BorderLayer  = "TD-KH_RANH_GIOI";
        public const string VegBorderLayer = "TD-KH_RANH_VUNG";
        public const string RoadLayer    = "TD-DUONG";
        public const string WaterLayer   = "TD-SONG_SUOI";
        public const string SlopeLayer   = "TD-TALUY";
        public const string WorksLayer   = "TD-CONG_TRINH";

        /// <summary>
        /// These shorthand builders fill every field a primitive kind does not use with zero, null,
        /// false or an empty string. The call order is kind, X1, Y1, X2, Y2, R, fill, points,
        /// closed, text.
        /// </summary>
        static SymPrim L(double x1, double y1, double x2, double y2)            // line
            => new(SymPrimKind.Line, x1, y1, x2, y2, 0, false, null, false, "");
        static SymPrim C(double x, double y, double r, bool fill = false)       // circle
            => new(SymPrimKind.Circle, x, y, 0, 0, r, fill, null, false, "");
        static SymPrim P(bool closed, params (double, double)[] p)              // polyline
            => new(SymPrimKind.Poly, 0, 0, 0, 0, 0, false, p, closed, "");
        /// <summary>
        /// A filled polygon is always marked closed, whatever its points.
        /// </summary>
        static SymPrim F(params (double, double)[] p)                           // filled polygon
            => new(SymPrimKind.Fill, 0, 0, 0, 0, 0, false, p, true, "");

        /// <summary>
        /// Shared empty arrays let styles without parallels or decorations pass empty lists instead
        /// of null, so HalfWidthMm can loop over them without null checks.
        /// </summary>
        static readonly ParallelStroke[] NoPar = Array.Empty<ParallelStroke>();
        static readonly LineDeco[] NoDeco = Array.Empty<LineDeco>();

        /// <summary>
        /// The first argument is the spacing between repeats along the line. The other LineDeco
        /// fields are fixed for every built-in decoration.
        /// </summary>
        static LineDeco D(double step, params SymPrim[] prims)
            => new(step, prims, -1, false, 0);

        /// <summary>
        /// Danh mục ký hiệu đường — các nhóm tường/rào, đường dây/ống, giao thông, thủy hệ, địa hình, ranh giới.
        /// </summary>
        public static readonly IReadOnlyList<LineStyle> All = new[]
        {
            // ---------------------------------------------------------------- tường / rào
            new LineStyle("tuong_xay", "Tường xây, tường rào xây (vạch 1 phía)",
                "Tường, hàng rào", FenceLayer, 7, MainStroke.Solid, 0.30, null, NoPar,
                new[] { D(2, L(0, 0, 0, 0.8)) }),
            new LineStyle("rao_thep_gai", "Hàng rào dây thép gai",
                "Tường, hàng rào", FenceLayer, 7, MainStroke.Solid, 0.15, null, NoPar,
                new[] { D(4, L(-0.5, -0.5, 0.5, 0.5), L(-0.5, 0.5, 0.5, -0.5)) }),
            new LineStyle("rao_song_sat", "Hàng rào song sắt, lưới thép, tre gỗ",
                "Tường, hàng rào", FenceLayer, 7, MainStroke.Solid, 0.15, null, NoPar,
                new[] { D(3, L(0, -0.6, 0, 0.6)) }),
            new LineStyle("rao_cay", "Hàng rào cây xanh",
                "Tường, hàng rào", FenceLayer, 3, MainStroke.None, 0, null, NoPar,
                new[] { D(1.6, C(0, 0, 0.5)) }),

            // ---------------------------------------------------------------- đường dây / ống
            new LineStyle("dien_ha_the", "Đường dây điện hạ thế",
                "Đường dây, đường ống", WireLayer, 6, MainStroke.Solid, 0.15, null, NoPar,
                new[] { D(10, C(0, 0, 0.35, true)) }),
            new LineStyle("dien_cao_the", "Đường dây điện cao thế",
                "Đường dây, đường ống", WireLayer, 6, MainStroke.Solid, 0.20, null, NoPar,
                new[] { D(12, P(false, (-0.8, 0.6), (0, 0), (-0.8, -0.6)),
                                P(false, (0, 0.6), (0.8, 0), (0, -0.6))) }),
            new LineStyle("thong_tin", "Đường dây thông tin",
                "Đường dây, đường ống", WireLayer, 6, MainStroke.Solid, 0.13, null, NoPar,
                new[] { D(10, C(0, 0, 0.4)) }),
            new LineStyle("ong_dan", "Đường ống trên mặt đất (nước, khí, bùn)",
                "Đường dây, đường ống", WorksLayer, 6, MainStroke.Solid, 0.25, null, NoPar,
                new[] { D(15, C(0, 0, 0.6)) }),
            new LineStyle("bang_tai", "Băng tải",
                "Đường dây, đường ống", WorksLayer, 6, MainStroke.Solid, 0.30, null, NoPar,
                new[] { D(6, P(true, (-0.6, -0.4), (0.6, -0.4), (0.6, 0.4), (-0.6, 0.4))) }),

            // ---------------------------------------------------------------- đường ray / đường
            new LineStyle("duong_ray", "Đường ray (goòng, sắt khổ hẹp)",
                "Giao thông", RailLayer, 7, MainStroke.None, 0,
                null, new ParallelStroke[] { new(0.35, 0.15, null), new(-0.35, 0.15, null) },
                new[] { D(2.5, L(0, -0.7, 0, 0.7)) }),
            new LineStyle("duong_dat", "Đường đất (1 mép liền, 1 mép đứt)",
                "Giao thông", RoadLayer, 7, MainStroke.None, 0, null,
                new ParallelStroke[] { new(0.6, 0.18, null), new(-0.6, 0.18, new[] { 2.0, -1.0 }) }, NoDeco),
            new LineStyle("duong_mon", "Đường mòn",
                "Giao thông", RoadLayer, 7, MainStroke.Dashed, 0.15, new double[] { 2.5, -1.0 }, NoPar, NoDeco),

            // ---------------------------------------------------------------- thủy hệ
            new LineStyle("muong_xay", "Mương, rãnh xây (2 nét)",
                "Thủy hệ", WaterLayer, 5, MainStroke.None, 0, null,
                new ParallelStroke[] { new(0.5, 0.15, null), new(-0.5, 0.15, null) }, NoDeco),
            new LineStyle("muong_dat", "Mương, rãnh đất 1 nét + hướng chảy",
                "Thủy hệ", WaterLayer, 5, MainStroke.Solid, 0.25, null, NoPar,
                new[] { D(20, P(false, (-0.7, 0.45), (0, 0), (-0.7, -0.45))) }),

            // ---------------------------------------------------------------- taluy / địa hình
            new LineStyle("taluy_dap", "Taluy đắp nhỏ (vạch dài – ngắn phía chân)",
                "Địa hình", SlopeLayer, 1, MainStroke.Solid, 0.25, null, NoPar,
                new[] { D(3, L(0, 0, 0, -1.5), L(1.5, 0, 1.5, -0.7)) }),
            new LineStyle("taluy_dao", "Taluy đào nhỏ (vạch dài – ngắn phía trong)",
                "Địa hình", SlopeLayer, 1, MainStroke.Solid, 0.25, null, NoPar,
                new[] { D(3, L(0, 0, 0, 1.5), L(1.5, 0, 1.5, 0.7)) }),
            new LineStyle("vach_da", "Vách đá, bờ dốc đứng",
                "Địa hình", SlopeLayer, 1, MainStroke.Solid, 0.30, null, NoPar,
                new[] { D(2.5, F((-0.5, 0), (0.5, 0), (0, -1))) }),

            // ---------------------------------------------------------------- ranh giới
            new LineStyle("ranh_hanh_chinh", "Ranh giới hành chính, khu mỏ (gạch – chấm)",
                "Ranh giới", BorderLayer, 6, MainStroke.Dashed, 0.3, new double[] { 4, -1, 0, -1 }, NoPar, NoDeco),
            new LineStyle("ranh_thuc_vat", "Ranh giới thực vật, loại đất (chấm)",
                "Ranh giới", VegBorderLayer, 3, MainStroke.Dashed, 0.2, new double[] { 0, -1.2 }, NoPar, NoDeco),
        };

        /// <summary>Danh sách ký hiệu dùng được: bộ chuẩn + ký hiệu riêng.</summary>
        public static IReadOnlyList<LineStyle> Available()
        {
            // This is queried on every call, so symbols added at run time appear without
            // restarting.
            var user = UserSymbolLibrary.SafeLineStyles();
            // When there are no user symbols, the static list itself is returned and nothing is
            // allocated.
            if (user.Count == 0) return All;
            // Built-in styles come first, then user styles in the order the library gives them. A
            // user key that matches a built-in key therefore follows it in the list.
            var all = new LineStyle[All.Count + user.Count];
            int i = 0; foreach (var s in All) all[i++] = s;
            foreach (var s in user) all[i++] = s;
            return all;
        }

        /// <summary>
        /// Returns null when no style matches.
        /// </summary>
        public static LineStyle? Find(string key)
        {
            // Surrounding spaces are trimmed, so " Duong_Ray " matches "duong_ray" under the
            // case-insensitive comparison. A null key becomes empty.
            string k = key?.Trim() ?? "";
            var style = System.Linq.Enumerable.FirstOrDefault(All,
                s => string.Equals(s.Key, k, StringComparison.OrdinalIgnoreCase));
            // The user library is searched only when no built-in style matches and the key starts
            // with "u_". A user symbol with any other key can be listed by Available but is never
            // found here.
            if (style is null && k.StartsWith("u_", StringComparison.OrdinalIgnoreCase))
                style = System.Linq.Enumerable.FirstOrDefault(UserSymbolLibrary.SafeLineStyles(),
                    s => string.Equals(s.Key, k, StringComparison.OrdinalIgnoreCase));
            return style;
        }
    }
}
