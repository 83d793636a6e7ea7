/*
 * Holds the stored form of user-made symbols: PrimDto carries one shape as plain fields and point
 * arrays, UserSymbolDef holds one point or line symbol, and UserSymbolBundle holds a list of them.
 * PrimDto.From and ToPrim convert to and from SymPrim, and ToPrim drops shapes that cannot be
 * rebuilt. UserSymbolDef turns its surviving shapes into a MapSymbol, or into a LineStyle with a
 * single repeated decoration. Validate lists the problems in a file without throwing.
 */
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic
{
    /// <summary>Một hình của ký hiệu người dùng, dạng lưu.</summary>
    public sealed class PrimDto
    {
        /// <summary>Line/Rect/Circle/Polyline/Fill/Text.</summary>
        public string Kind { get; set; } = "Line";
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public double R { get; set; }
        public bool Filled { get; set; }
        public bool Closed { get; set; }
        /// <summary>
        /// Each point is stored as an [X, Y] array; ToPrim ignores null entries and arrays shorter
        /// than two.
        /// </summary>
        public List<double[]>? Pts { get; set; }
        public string? Text { get; set; }

        /// <summary>
        /// Empty text is stored as null, and ToPrim turns it back into "" for every kind except
        /// Text.
        /// </summary>
        public static PrimDto From(SymPrim p) => new()
        {
            Kind = p.Kind.ToString(), X1 = p.X1, Y1 = p.Y1, X2 = p.X2, Y2 = p.Y2,
            R = p.R, Filled = p.Filled, Closed = p.Closed,
            Pts = p.Pts?.Select(q => new[] { q.X, q.Y }).ToList(),
            Text = p.Text.Length > 0 ? p.Text : null,
        };

        /// <summary>Chuyển về SymPrim; null khi loại lạ, thiếu điểm hoặc thiếu chữ.</summary>
        public SymPrim? ToPrim()
        {
            // Kind is matched case-insensitively, so "polyline" loads as Polyline, while an
            // unknown name drops the whole shape.
            if (!Enum.TryParse(Kind, ignoreCase: true, out SymPrimKind k)) return null;
            var pts = Pts?.Where(a => a is { Length: >= 2 }).Select(a => (a[0], a[1])).ToArray();
            // Polyline and Fill need two valid points after filtering: [[0,0],[1]] keeps only one
            // point and is rejected.
            if ((k is SymPrimKind.Polyline or SymPrimKind.Fill) && (pts is null || pts.Length < 2)) return null;
            if (k == SymPrimKind.Text && string.IsNullOrEmpty(Text)) return null;
            // Fill shapes are always built closed, whatever Closed says.
            return new SymPrim(k, X1, Y1, X2, Y2, R, Filled,
                pts, Closed || k == SymPrimKind.Fill, Text ?? "");
        }
    }

    /// <summary>Ký hiệu tự tạo (điểm hoặc đường), một tệp.</summary>
    public sealed class UserSymbolDef
    {
        public int Version { get; set; } = 1;
        /// <summary>diem | duong.</summary>
        public string Kind { get; set; } = "diem";
        /// <summary>Khóa cố định dạng u_chu_so.</summary>
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string Group { get; set; } = "Ký hiệu người dùng";
        public string Layer { get; set; } = "TD-KH_NGUOI_DUNG";
        /// <summary>Chỉ số màu ACI.</summary>
        public short Color { get; set; } = 7;
        public List<PrimDto> Prims { get; set; } = new();
        // --- đường ---
        public double StepMm { get; set; } = 5;
        public bool MainLine { get; set; } = true;
        public double MainWidthMm { get; set; } = 0.18;
        public bool Alternate { get; set; }
        public string Note { get; set; } = "";
        public string Created { get; set; } = "";

        /// <summary>Hình hợp lệ của biểu tượng.</summary>
        public List<SymPrim> ToPrims() =>
            Prims.Select(p => p.ToPrim()).Where(p => p != null).Select(p => p!).ToList();

        /// <summary>
        /// "DUONG" in any letter case counts as a line; any other Kind value, including an invalid
        /// one, makes IsLine false.
        /// </summary>
        public bool IsLine => string.Equals(Kind, "duong", StringComparison.OrdinalIgnoreCase);

        /// <summary>Chuyển thành ký hiệu điểm MapSymbol.</summary>
        public MapSymbol ToPointSymbol() =>
            new(Key, Name, "Người dùng: " + Group, Layer, Color, ToPrims());

        /// <summary>Chuyển thành kiểu đường LineStyle.</summary>
        public LineStyle ToLineStyle() =>
            new(Key, Name, "Người dùng: " + Group, Layer, Color,
                MainLine ? MainStroke.Solid : MainStroke.None,
                MainLine ? MainWidthMm : 0, null, Array.Empty<ParallelStroke>(),
                new[] { new LineDeco(StepMm, ToPrims(), -1, Alternate, 0) }, true);

        /// <summary>Kiểm tra tệp: khóa, tên, loại, hình và bước hợp lệ.</summary>
        public List<string> Validate()
        {
            // Shapes are counted after ToPrims drops the invalid ones, so a file is flagged only
            // when none survive; single bad shapes are dropped without a message.
            var issues = new List<string>();
            if (!UserSymbolLibrary.ValidKey(Key)) issues.Add($"Khóa \"{Key}\" không hợp lệ (cần dạng u_chu_so).");
            if (string.IsNullOrWhiteSpace(Name)) issues.Add("Thiếu tên ký hiệu.");
            if (!string.Equals(Kind, "diem", StringComparison.OrdinalIgnoreCase) && !IsLine)
                issues.Add($"Loại \"{Kind}\" không hợp lệ (diem / duong).");
            if (ToPrims().Count == 0) issues.Add("Ký hiệu không có phần tử hình nào.");
            if (IsLine)
            {
                // The step must be above 0 and at most 500 mm, and it is checked only for line
                // symbols.
                if (StepMm <= 0 || StepMm > 500) issues.Add("Bước lặp phải trong 0 … 500 mm.");
            }
            // The width is checked for both kinds, although only ToLineStyle uses it.
            if (MainWidthMm < 0) issues.Add("Bề rộng nét chính không âm.");
            return issues;
        }
    }

    /// <summary>Bó ký hiệu — định dạng ZALDELIA-KY-HIEU v1.</summary>
    public sealed class UserSymbolBundle
    {
        public string Format { get; set; } = "ZALDELIA-KY-HIEU";
        public int Version { get; set; } = 1;
        public List<UserSymbolDef> Symbols { get; set; } = new();
    }
}
