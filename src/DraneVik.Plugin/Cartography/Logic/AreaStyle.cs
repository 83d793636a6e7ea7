/*
 * Describes map area fill styles as immutable records and keeps them in one fixed catalogue. Each
 * style carries a grid of small symbols built from line, circle and polyline primitives, plus an
 * optional hatch. A style's default fill prefers the symbols, then the hatch, then no fill. Its
 * reach is the distance from the symbol origin to its farthest point. Lookup trims the key and
 * compares it case-insensitively against the catalogue, and yields null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Cartography.Logic
{
    /// <summary>Hatch (gạch xiên) của một khoanh vùng.</summary>
    public sealed record AreaHatch(double SpacingMm, double AngleDeg, bool Cross = false);

    /// <summary>
    /// Định nghĩa một loại khoanh vùng: lớp, màu, lưới lặp ký hiệu nhỏ (<see cref="Prims"/>,
    /// bước <see cref="DxMm"/> × <see cref="DyMm"/>, có thể so le) và hatch (<see cref="Hatch"/>).
    /// </summary>
    public sealed record AreaStyle(
        string Key, string Name, string Group,
        string Layer, short Color, double DxMm, double DyMm, bool Stagger,
        IReadOnlyList<Survey.Logic.SymPrim> Prims, AreaHatch Hatch, string Border)
    {
        /// <summary>Kiểu tô mặc định: ký hiệu nếu có, không thì hatch, không thì không tô.</summary>
        public AreaFill DefaultFill => Prims.Count > 0 ? AreaFill.Symbols
            : Hatch is not null ? AreaFill.Hatch : AreaFill.None;

        /// <summary>Bán kính với tới (mm) của mẫu ký hiệu.</summary>
        public double ReachMm => Prims.Count == 0 ? 0 : Prims.Max(Reach);

        /// <summary>
        /// Each primitive's reach is measured from the symbol origin. For a line it is the farther
        /// endpoint, and for a circle it is the centre distance plus the radius. Text is treated as
        /// R mm per character, and polylines use their farthest point, with a null point list
        /// giving 0. In vuon_cay, the circle at (0, 0.25) with radius 0.55 reaches 0.8 and the stem
        /// end at (0, -0.9) reaches 0.9, so ReachMm is 0.9.
        /// </summary>
        private static double Reach(Survey.Logic.SymPrim p) => p.Kind switch
        {
            Survey.Logic.SymPrimKind.Line => Math.Max(Math.Sqrt(p.X1 * p.X1 + p.Y1 * p.Y1),
                                                      Math.Sqrt(p.X2 * p.X2 + p.Y2 * p.Y2)),
            Survey.Logic.SymPrimKind.Circle => Math.Sqrt(p.X1 * p.X1 + p.Y1 * p.Y1) + p.R,
            // Chữ cao `R` phác thảo ~1 ký tự mỗi `R` mm — đủ bao phủ chuỗi ngắn.
            Survey.Logic.SymPrimKind.Text => Math.Sqrt(p.X1 * p.X1 + p.Y1 * p.Y1) + p.R * Math.Max(1, p.Text.Length),
            _ => p.Pts?.DefaultIfEmpty().Max(q => Math.Sqrt(q.X * q.X + q.Y * q.Y)) ?? 0
        };
    }

    /// <summary>
    /// Thư viện loại khoanh vùng, ký hiệu mẫu dựng bằng <see cref="Survey.Logic.SymPrim"/> (đơn vị mm).
    /// </summary>
    public static class AreaSymbols
    {
        /// <summary>
        /// Layer for plant and cultivated-land styles. Water styles use the literal layer
        /// TD-SONG_SUOI instead of a shared constant.
        /// </summary>
        public const string PlantLayer = "TD-KH_THUC_VAT";
        /// <summary>
        /// Layer for the sand and rock styles.
        /// </summary>
        public const string GroundLayer = "TD-KH_DAT_DA";
        /// <summary>
        /// Layer for the settlement and paved-yard styles, which are hatch-only.
        /// </summary>
        public const string TownLayer = "TD-KH_DAN_CU";

        /// <summary>
        /// Builds a line primitive from (x1, y1) to (x2, y2). The radius, fill, points, closed and
        /// text slots are left empty, so Reach reads only the two endpoints.
        /// </summary>
        private static Survey.Logic.SymPrim L(double x1, double y1, double x2, double y2)
            => new(Survey.Logic.SymPrimKind.Line, x1, y1, x2, y2, 0, false, null, false, "");
        /// <summary>
        /// Builds a circle centred at (x, y) with the radius in the R slot. The fill flag is set
        /// only by bai_cat, whose dots are solid.
        /// </summary>
        private static Survey.Logic.SymPrim C(double x, double y, double r, bool fill = false)
            => new(Survey.Logic.SymPrimKind.Circle, x, y, 0, 0, r, fill, null, false, "");
        /// <summary>
        /// Builds a polyline whose coordinates live only in the point array while X1 to Y2 stay
        /// zero, so Reach measures it through Pts. Passing closed as true makes the polygon shapes
        /// used by rung and bai_da.
        /// </summary>
        private static Survey.Logic.SymPrim P(bool closed, params (double X, double Y)[] p)
            => new(Survey.Logic.SymPrimKind.Poly, 0, 0, 0, 0, 0, false, p, closed, "");

        /// <summary>Lấy loại khoanh vùng theo khoá (<c>ruong_lua</c>, <c>dam_lay</c>,
        /// <c>dan_cu</c>…), không phân biệt hoa thường.
        /// </summary>
        public static AreaStyle Find(string key)
            => All.FirstOrDefault(s => string.Equals(s.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Shared empty primitive list for the hatch-only styles, giving them a DefaultFill of
        /// Hatch and a ReachMm of 0. Static field initializers run in textual order, so this field
        /// must stay above All. If it came after All, those styles would receive null and
        /// Prims.Count would throw.
        /// </summary>
        private static readonly Survey.Logic.SymPrim[] None = Array.Empty<Survey.Logic.SymPrim>();

        /// <summary>Thư viện loại khoanh vùng.</summary>
        public static readonly IReadOnlyList<AreaStyle> All =
        [
            new AreaStyle("ruong_lua", "Ruộng lúa", "Thực vật, đất canh tác", PlantLayer, 3, 6, 5, true,
                [L(-0.5, 0, 0.5, 0), L(0, 0, 0, 0.9), L(0, 0, -0.45, 0.75), L(0, 0, 0.45, 0.75)],
                new AreaHatch(2, 0), "ranh_thuc_vat"),
            new AreaStyle("ruong_mau", "Ruộng màu, hoa màu ngắn ngày", "Thực vật, đất canh tác", PlantLayer, 3, 5, 5, true,
                [P(false, (-0.4, 0.5), (0, -0.2), (0.4, 0.5))],
                new AreaHatch(2, 90), "ranh_thuc_vat"),
            new AreaStyle("vuon_cay", "Vườn cây ăn quả, cây lâu năm", "Thực vật, đất canh tác", PlantLayer, 3, 7, 6, true,
                [C(0, 0.25, 0.55), L(0, -0.3, 0, -0.9)],
                new AreaHatch(3, 45), "ranh_thuc_vat"),
            new AreaStyle("rung", "Rừng cây", "Thực vật, đất canh tác", PlantLayer, 3, 6, 6, true,
                [P(true, (-0.6, -0.25), (0.6, -0.25), (0, 0.85)), L(0, -0.25, 0, -0.8)],
                new AreaHatch(3, 45, true), "ranh_thuc_vat"),
            new AreaStyle("cay_bui", "Cây bụi", "Thực vật, đất canh tác", PlantLayer, 3, 6, 5, true,
                [C(-0.35, 0, 0.25), C(0.35, 0, 0.25), C(0, 0.4, 0.25)],
                new AreaHatch(3, 135), "ranh_thuc_vat"),
            new AreaStyle("co", "Cỏ, bãi cỏ", "Thực vật, đất canh tác", PlantLayer, 3, 4, 4, true,
                [L(-0.2, 0, -0.3, 0.6), L(0.2, 0, 0.3, 0.6)],
                new AreaHatch(2, 135), "ranh_thuc_vat"),
            new AreaStyle("ao_ho", "Ao, hồ, mặt nước", "Thủy hệ", "TD-SONG_SUOI", 5, 0, 0, false,
                None,
                new AreaHatch(1, 0), ""),
            new AreaStyle("dam_lay", "Đầm lầy", "Thủy hệ", "TD-SONG_SUOI", 5, 4, 2.5, true,
                [L(-0.8, 0, 0.8, 0), L(-0.4, 0.4, 0.4, 0.4)],
                new AreaHatch(1.5, 0), "ranh_thuc_vat"),
            new AreaStyle("bai_cat", "Bãi cát", "Đất đá", GroundLayer, 33, 3, 3, true,
                [C(0, 0, 0.12, true), C(0.8, 0.5, 0.12, true), C(-0.7, 0.6, 0.12, true), C(0.4, -0.6, 0.12, true)],
                new AreaHatch(1.5, 45), "ranh_thuc_vat"),
            new AreaStyle("bai_da", "Bãi đá, đá xít, đất đá thải", "Đất đá", GroundLayer, 8, 5, 4, true,
                [P(true, (-0.5, -0.3), (0.1, -0.45), (0.5, 0), (0.15, 0.4), (-0.4, 0.3))],
                new AreaHatch(2, 45, true), "ranh_thuc_vat"),
            new AreaStyle("dan_cu", "Khu dân cư", "Dân cư, công trình", TownLayer, 7, 0, 0, false,
                None,
                new AreaHatch(1.5, 45), ""),
            new AreaStyle("san_bai", "Sân, bãi bê tông / nhựa", "Dân cư, công trình", TownLayer, 8, 0, 0, false,
                None,
                new AreaHatch(2.5, 45, true), "")
        ];
    }
}
