/*
 * Holds the built-in set of point map symbols, each built from a key, display name, group, layer
 * name, an integer and a list of drawing primitives placed around the origin. Small helper
 * factories fill the wide SymPrim constructor for each primitive kind, so the table in All stays
 * readable. Available and Find combine this table with point symbols from UserSymbolLibrary on
 * every call; nothing from the user library is stored here. Built-ins always come first, and on a
 * duplicate key the built-in wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Cartography.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>
    /// Thư viện ký hiệu điểm bản đồ: bộ ký hiệu dựng sẵn (<see cref="All"/>),
    /// ghép thêm ký hiệu người dùng từ UserSymbolLibrary khi có.
    /// </summary>
    public static class MapSymbols
    {
        // Hàm dựng nguyên tố hình học của ký hiệu.
        private static SymPrim L(double x1, double y1, double x2, double y2) =>
            new(SymPrimKind.Line, x1, y1, x2, y2, 0, false, null, false, "");
        /// <summary>
        /// A circle stores its radius in the sixth constructor slot; fill draws it solid, as in the
        /// centre dots of the control-mark symbols.
        /// </summary>
        private static SymPrim C(double x, double y, double r, bool fill = false) =>
            new(SymPrimKind.Circle, x, y, 0, 0, r, fill, null, false, "");
        private static SymPrim P(bool closed, params (double X, double Y)[] p) =>
            new(SymPrimKind.Poly, 0, 0, 0, 0, 0, false, p, closed, "");
        /// <summary>
        /// Fi always produces a closed shape, while P lets the caller choose; an open P draws the
        /// adit arch and the lightning stroke.
        /// </summary>
        private static SymPrim Fi(params (double X, double Y)[] p) =>
            new(SymPrimKind.Fill, 0, 0, 0, 0, 0, false, p, true, "");
        /// <summary>
        /// Text reuses the sixth slot for its height instead of a radius, so that field means size
        /// for both circles and text.
        /// </summary>
        private static SymPrim T(string s, double x, double y, double h) =>
            new(SymPrimKind.Text, x, y, 0, 0, h, false, null, false, s);

        /// <summary>Ký hiệu dựng sẵn, thêm ký hiệu người dùng (nếu có) ở sau.</summary>
        public static IReadOnlyList<MapSymbol> Available()
        {
            // With no user symbols, the shared All list itself is returned rather than a copy.
            var user = UserSymbolLibrary.SafePointSymbols();
            return user.Count == 0 ? All : All.Concat(user).ToArray();
        }

        /// <summary>Tìm ký hiệu theo khoá (không phân biệt hoa thường); khoá "u_" tra
        /// thêm trong thư viện người dùng.</summary>
        public static MapSymbol Find(string key)
        {
            // The key is trimmed and compared without regard to case, so " MOC_NN " finds moc_nn;
            // a null key matches no built-in.
            var sym = All.FirstOrDefault(s =>
                string.Equals(s.Key, key?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (sym is null)
            {
                // Only keys with the u_ prefix reach the user library, so a user symbol under any
                // other key appears in Available but is not found here; a null key also returns
                // here through the false fallback.
                if (!(key?.Trim().StartsWith("u_", StringComparison.OrdinalIgnoreCase) ?? false))
                    return null;
                sym = UserSymbolLibrary.SafePointSymbols().FirstOrDefault(s =>
                    string.Equals(s.Key, key.Trim(), StringComparison.OrdinalIgnoreCase));
            }
            return sym;
        }

        /// <summary>
        /// Returns an empty string, not null, when no symbol has the key.
        /// </summary>
        public static string NameOf(string key) => Find(key)?.Name ?? "";

        /// <summary>
        /// Static initializers run in source order, so Tri must stay above All, or the table would
        /// capture a null point array. Its vertices average to y = 0 ((-0.29 - 0.29 + 0.58) / 3),
        /// which centres the triangle on the point.
        /// </summary>
        private static readonly (double X, double Y)[] Tri =
            { (-0.5, -0.290), (0.5, -0.290), (0.0, 0.580) };

        /// <summary>Bộ ký hiệu điểm dựng sẵn.</summary>
        public static readonly IReadOnlyList<MapSymbol> All = new MapSymbol[]
        {
            new("moc_nn", "Mốc toạ độ nhà nước", "Mốc khống chế", "TD-KH_MOC", 1,
                new[]{ P(true, Tri), C(0, 0, 0.06, true) }),                  // tam giác + chấm
            new("moc_kv", "Mốc lưới khu vực / đường chuyền", "Mốc khống chế", "TD-KH_MOC", 1,
                new[]{ C(0, 0, 0.40), C(0, 0, 0.06, true) }),                 // tròn + chấm
            new("moc_dv", "Mốc lưới đo vẽ / trạm máy", "Mốc khống chế", "TD-KH_MOC", 1,
                new[]{ C(0, 0, 0.30), L(-0.45, 0, 0.45, 0), L(0, -0.45, 0, 0.45) }),
            new("moc_tc", "Mốc độ cao (thủy chuẩn)", "Mốc khống chế", "TD-KH_MOC", 5,
                new[]{ P(true, (-0.35,-0.35), (0.35,-0.35), (0.35,0.35), (-0.35,0.35)),
                       C(0, 0, 0.06, true) }),                                // vuông + chấm
            new("moc_hl", "Mốc đường chuyền trong lò", "Mốc khống chế", "TD-KH_MOC", 1,
                new[]{ P(true, (-0.30,-0.30), (0.30,-0.30), (0.30,0.30), (-0.30,0.30)),
                       L(-0.30,-0.30,0.30,0.30), L(-0.30,0.30,0.30,-0.30) }),
            new("moc_qt", "Mốc quan trắc dịch chuyển", "Mốc khống chế", "TD-KH_MOC", 6,
                new[]{ P(true, (-0.5,0.29), (0.5,0.29), (0,-0.58)), C(0, 0, 0.06, true) }),
            new("diem_cao", "Điểm độ cao (cos)", "Địa hình", "TD-KH_DIACHINH", 7,
                new[]{ C(0, 0, 0.10, true) }),                                 // tròn đặc
            new("chi_tiet", "Điểm chi tiết", "Địa hình", "TD-KH_DIACHINH", 7,
                new[]{ L(-0.25,-0.25,0.25,0.25), L(-0.25,0.25,0.25,-0.25) }),  // dấu nhân
            new("cay", "Cây độc lập", "Địa hình", "TD-KH_DIACHINH", 3,
                new[]{ C(0, 0.35, 0.30), L(0, 0.05, 0, -0.45), L(-0.20,-0.45,0.20,-0.45) }),
            new("cot_dien", "Cột điện", "Công trình", "TD-KH_CONGTRINH", 7,
                new[]{ C(0, 0, 0.20), L(-0.45, 0, -0.20, 0), L(0.20, 0, 0.45, 0) }),
            new("nha", "Nhà / công trình nhỏ (ký hiệu điểm)", "Công trình", "TD-KH_CONGTRINH", 7,
                new[]{ P(true, (-0.40,-0.30), (0.40,-0.30), (0.40,0.30), (-0.40,0.30)),
                       L(-0.40,-0.30,0.40,0.30) }),                            // hộp + chéo
            new("tram_bom", "Trạm bơm", "Công trình", "TD-KH_CONGTRINH", 5,
                new[]{ C(0, 0, 0.45), T("B", -0.17, -0.20, 0.40) }),           // vòng tròn + ký tự
            new("gieng_dung", "Giếng đứng", "Mỏ", "TD-KH_MO", 1,
                new[]{ C(0, 0, 0.50), C(0, 0, 0.30), L(-0.50, 0, 0.50, 0) }),  // hai vòng tròn + trục
            new("gieng_nghieng", "Giếng nghiêng (miệng)", "Mỏ", "TD-KH_MO", 1,
                new[]{ P(true, (-0.35,-0.50), (0.35,-0.50), (0.35,0.50), (-0.35,0.50)),
                       Fi((-0.20,-0.10), (0.20,-0.10), (0, 0.35)) }),          // chữ nhật dài + hướng nghiêng
            new("cua_lo", "Cửa lò bằng", "Mỏ", "TD-KH_MO", 1,
                new[]{ P(false, (-0.45,-0.40), (-0.45,0.15), (-0.30,0.38), (0,0.48),
                                (0.30,0.38), (0.45,0.15), (0.45,-0.40)),       // mở, vòm trên
                       L(-0.60,-0.40, 0.60,-0.40) }),
            new("lo_khoan", "Lỗ khoan thăm dò", "Mỏ", "TD-KH_MO", 4,
                new[]{ C(0, 0, 0.35), C(0, 0, 0.12, true) }),                  // lỗ nhỏ đặc + vòng
            new("lo_no", "Lỗ khoan nổ mìn", "Mỏ", "TD-KH_MO", 30,
                new[]{ C(0, 0, 0.25) }),                                       // vòng nhỏ
            new("tram_dien", "Trạm biến áp", "Công trình", "TD-KH_CONGTRINH", 1,
                new[]{ P(true, (-0.40,-0.40), (0.40,-0.40), (0.40,0.40), (-0.40,0.40)),
                       P(false, (0.05,0.30), (-0.12,0), (0.12,0), (-0.05,-0.30)) }), // hộp + tia sét
        };
    }
}
