/*
 * Maps MapInfo pen, brush, colour and symbol codes to AutoCAD linetypes, fill rules, ACI indices
 * and symbol names through ordered rule lists. Each lookup scans its list from the start and
 * returns the first rule whose inclusive range or key matches, so list order decides any overlap.
 * Default builds the fallback table in code, and Validate checks a table read elsewhere before it
 * replaces that default. TryRgb is shared by colour lookup and validation, so both accept exactly
 * the same colour text forms.
 */
using System.Globalization;

namespace DraneVik.Plugin.Features.Cartography.Logic
{
    /// <summary>
    /// Bảng đổi kiểu đối tượng MapInfo → kiểu AutoCAD. Dữ liệu thuần, không
    /// phụ thuộc AutoCAD; bảng dựng sẵn lấy từ <see cref="Default"/>.
    /// </summary>
    public sealed class MifStyleMap
    {
        /// <summary>Phiên bản lược đồ của chính tệp bảng.</summary>
        public int Version { get; set; } = 1;

        /// <summary>Quy tắc nét theo khoảng mã.</summary>
        public List<PenRule> Pens { get; set; } = new();

        /// <summary>Quy tắc tô theo khoảng mã.</summary>
        public List<BrushRule> Brushes { get; set; } = new();

        /// <summary>Quy tắc màu — tra theo RGB 0x00RRGGBB.</summary>
        public List<ColorRule> Colors { get; set; } = new();

        /// <summary>Quy tắc ký hiệu điểm theo shape.</summary>
        public List<SymbolRule> Symbols { get; set; } = new();

        /// <summary>Dùng màu RGB thật (TrueColor); mặc định bật.</summary>
        public bool TrueColor { get; set; } = true;

        /// <summary>Bảng dựng sẵn khi không đọc được tệp.</summary>
        public static MifStyleMap Default()
        {
            // The nine pen ranges cover codes 1…999 with no gaps or overlaps; code 0 and anything
            // above 999 fall through to the Continuous default in LinetypeFor.
            int pensN = 9;
            var defaultMap = new MifStyleMap();
            var pens = new List<PenRule>(pensN);
            // SetCount grows Count to nine null slots so that AsSpan exposes them; without it the
            // span is empty and every index below throws. The span writes straight into the list's
            // backing array, so filling the span fills the list.
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(pens, pensN);
            Span<PenRule> pen = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(pens);
            // The empty linetype reaches callers as is: LinetypeFor(1) returns "" rather than
            // "Continuous", because ?? only replaces null.
            pen[0] = new PenRule { From = 1, To = 1, Linetype = "" }; // Nothing/Blank → vô hình
            pen[1] = new PenRule { From = 2, To = 2, Linetype = "Continuous" };
            pen[2] = new PenRule { From = 3, To = 4, Linetype = "DOT" };
            pen[3] = new PenRule { From = 5, To = 9, Linetype = "HIDDEN" };
            pen[4] = new PenRule { From = 10, To = 13, Linetype = "DASHED" };
            pen[5] = new PenRule { From = 14, To = 19, Linetype = "DASHDOT" };
            pen[6] = new PenRule { From = 20, To = 25, Linetype = "DIVIDE" };
            pen[7] = new PenRule { From = 26, To = 31, Linetype = "CENTER" };
            pen[8] = new PenRule { From = 32, To = 999, Linetype = "Continuous" };
            defaultMap.Pens = pens;
            // Code 1 gets no fill, code 2 solid, codes 3…8 single or crossed hatches at 2 mm, and
            // codes 9…71 all share one 45° hatch at 3 mm; codes outside 1…71 get null from
            // BrushFor.
            int brushesN = 9;
            var brushes = new List<BrushRule>(brushesN);
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(brushes, brushesN);
            Span<BrushRule> br = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(brushes);
            br[0] = new BrushRule { From = 1, To = 1, Fill = "none" };
            br[1] = new BrushRule { From = 2, To = 2, Fill = "solid" };
            br[2] = new BrushRule { From = 3, To = 3, Fill = "lines", AngleDeg = 0, SpacingMm = 2.0 };
            br[3] = new BrushRule { From = 4, To = 4, Fill = "lines", AngleDeg = 90, SpacingMm = 2.0 };
            br[4] = new BrushRule { From = 5, To = 5, Fill = "lines", AngleDeg = 135, SpacingMm = 2.0 };
            br[5] = new BrushRule { From = 6, To = 6, Fill = "lines", AngleDeg = 45, SpacingMm = 2.0 };
            br[6] = new BrushRule { From = 7, To = 7, Fill = "lines", AngleDeg = 0, SpacingMm = 2.0, Cross = true };
            br[7] = new BrushRule { From = 8, To = 8, Fill = "lines", AngleDeg = 45, SpacingMm = 2.0, Cross = true };
            br[8] = new BrushRule { From = 9, To = 71, Fill = "lines", AngleDeg = 45, SpacingMm = 3.0 };
            defaultMap.Brushes = brushes;
            // Only black and white get rules, both ACI 7, so every other colour yields null from
            // AciFor. Symbols is never filled here, so SymbolFor returns null for every shape.
            int colorsN = 2;
            var colors = new List<ColorRule>(colorsN);
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(colors, colorsN);
            Span<ColorRule> col = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(colors);
            col[0] = new ColorRule { Rgb = "#000000", Aci = 7 };
            col[1] = new ColorRule { Rgb = "#FFFFFF", Aci = 7 };
            defaultMap.Colors = colors;
            return defaultMap;
        }

        /// <summary>Kiểu nét cho mã nét, hoặc "Continuous" khi không khớp quy tắc nào.</summary>
        public string LinetypeFor(int pattern) =>
            Pens.FirstOrDefault(r => pattern >= r.From && pattern <= r.To)?.Linetype ?? "Continuous";

        /// <summary>Quy tắc tô cho mã tô, hoặc null khi không khớp (coi như không tô).</summary>
        public BrushRule? BrushFor(int pattern) =>
            Brushes.FirstOrDefault(r => pattern >= r.From && pattern <= r.To);

        /// <summary>
        /// ACI cho màu theo RGB, hoặc null khi không có quy tắc màu nào khớp;
        /// chỉ so 24 bit màu.
        /// </summary>
        public short? AciFor(int rgb) =>
            Colors.FirstOrDefault(r => TryRgb(r.Rgb, out int v) && v == (rgb & 0xFFFFFF) && r.Aci is >= 1 and <= 255)?.Aci;

        /// <summary>Ký hiệu cho shape điểm, hoặc null khi shape này không có quy tắc.</summary>
        public string? SymbolFor(int shape)
            => Symbols.FirstOrDefault(s => s.Shape == shape && s.Symbol.Length > 0)?.Symbol;

        /// <summary>Diễn giải text quy tắc màu thành RGB, chấp nhận "#RRGGBB" hoặc thập phân 0…16777215.</summary>
        public static bool TryRgb(string s, out int v)
        {
            v = 0;
            // Null, empty and blank text are rejected before Trim runs, so Trim never sees null.
            if (string.IsNullOrWhiteSpace(s)) return false;
            var t = s.Trim();
            // Hex branch: "#FF8000" parses "FF8000" to 16744448. Six hex digits cannot exceed
            // 0xFFFFFF, so no range test is needed, but "#FFF" and "#FFFFFFF" parse and then fail
            // the length test.
            if (t.StartsWith("#", StringComparison.Ordinal))
            {
                // chỉ nhận đúng 7 ký tự "#RRGGBB"
                return int.TryParse(t[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v) && t.Length == 7;
            }
            // Decimal branch: "16744448" passes, while "-1" and "16777216" parse but fall outside
            // 0…0xFFFFFF and return false; "0xFF8000" does not parse as Integer at all.
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return v is >= 0 and <= 0xFFFFFF;
            return false;
        }

        /// <summary>Mã hóa RGB thành chuỗi hiển thị "#RRGGBB".</summary>
        public static string Hex(int rgb) => "#" + (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture);

        /// <summary>Kiểm tra nhanh bảng đọc được có hợp lý để dùng thay bảng dựng sẵn.</summary>
        public List<string> Validate()
        {
            // One message is added per problem instead of stopping at the first, and an empty list
            // means the table passed. Overlapping ranges are not reported; the lookups then use
            // the earliest matching rule.
            var issues = new List<string>();
            // A range such as 5…3 or 0…4 is flagged, while a single code uses From equal to To.
            foreach (var p in Pens)
                if (p.From > p.To || p.From < 1) issues.Add($"Quy tắc nét {p.From}…{p.To} sai khoảng mã.");
            foreach (var b in Brushes)
            {
                if (b.From > b.To || b.From < 1) issues.Add($"Quy tắc tô {b.From}…{b.To} sai khoảng mã.");
                // Fill is compared case-sensitively, so "Solid" is reported even though it differs
                // from "solid" only in case.
                if (b.Fill is not ("none" or "solid" or "lines")) issues.Add($"Quy tắc tô {b.From}…{b.To}: cách tô \"{b.Fill}\" (cần none / solid / lines).");
                // Spacing is checked only for line hatches, because none and solid ignore it.
                if (b.Fill == "lines" && b.SpacingMm <= 0) issues.Add($"Quy tắc tô {b.From}…{b.To}: khoảng cách nét phải dương.");
            }
            foreach (var c in Colors)
            {
                // This uses the same TryRgb as AciFor, so any rule reported here is one AciFor can
                // never match.
                if (!TryRgb(c.Rgb, out _)) issues.Add($"Màu \"{c.Rgb}\" không đúng dạng #RRGGBB.");
                // AciFor also skips rules outside 1…255, so this flags rules that lookup would
                // silently pass over.
                if (c.Aci is < 1 or > 255) issues.Add($"Màu {c.Rgb}: ACI {c.Aci} ngoài 1 … 255.");
            }
            return issues;
        }
    }

    /// <summary>Khoảng mã nét MapInfo → kiểu đường AutoCAD.</summary>
    public sealed class PenRule
    {
        /// <summary>Mã nét mức thấp nhất khớp quy tắc (bao gồm biên).</summary>
        public int From { get; set; }
        /// <summary>Mã nét mức cao nhất khớp quy tắc (bao gồm biên).</summary>
        public int To { get; set; }
        /// <summary>Tên kiểu nét; chuỗi rỗng = vô hình (Nothing/Blank).</summary>
        public string Linetype { get; set; } = "Continuous";
    }

    /// <summary>Khoảng mã tô MapInfo → cách tô AutoCAD.</summary>
    public sealed class BrushRule
    {
        /// <summary>Mã tô mức thấp nhất khớp quy tắc (bao gồm biên).</summary>
        public int From { get; set; }
        /// <summary>Mã tô mức cao nhất khớp quy tắc (bao gồm biên).</summary>
        public int To { get; set; }
        /// <summary>none / solid / lines — cách tô chính.</summary>
        public string Fill { get; set; } = "none";
        /// <summary>Góc hướng nét so trục ngang (khi Fill = "lines").</summary>
        public double AngleDeg { get; set; }
        /// <summary>Khoảng cách giữa hai nét cùng họ, mm (khi Fill = "lines").</summary>
        public double SpacingMm { get; set; } = 2.0;
        /// <summary>Vẽ thêm nét giao thứ hai (Cross-hatch / Crossed diagonal).</summary>
        public bool Cross { get; set; }
    }

    /// <summary>Màu MapInfo RGB → ACI.</summary>
    public sealed class ColorRule
    {
        /// <summary>Màu MapInfo: "#RRGGBB" hoặc thập phân.</summary>
        public string Rgb { get; set; } = "#000000";
        /// <summary>Chỉ số màu AutoCAD 1…255.</summary>
        public short Aci { get; set; } = 7;
    }

    /// <summary>Shape ký hiệu điểm MapInfo → tên ký hiệu thay thế.</summary>
    public sealed class SymbolRule
    {
        /// <summary>Shape MapInfo cần đổi hình.</summary>
        public int Shape { get; set; }
        /// <summary>Tên ký hiệu thay thế.</summary>
        public string Symbol { get; set; } = "";
    }
}
