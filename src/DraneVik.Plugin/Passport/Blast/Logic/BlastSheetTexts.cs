/*
 * Holds the fixed header and row labels for the blast sheet's hole table, indicator table, loading
 * diagram and wiring figure. HeaderCell and IndicatorRow only carry labels and have no setters.
 * BlastSheetTexts exposes ready-made header lists. It builds the indicator rows for each rock type
 * by copying the coal list and swapping only the hardness label at index 4. StemmingLine is the
 * only text built from user input, and it falls back to a default when the field is blank.
 */
namespace DraneVik.Plugin.Features.Passport.Blast.Logic;

/// <summary>Header cell for the hole table and indicator table. Cells may carry sub-labels;
/// single cells leave {@code Sub} empty.</summary>
public sealed class HeaderCell
{
    /// <summary>Header label.</summary>
    public string Text { get; }

    /// <summary>Optional sub-labels (empty when this cell is single).</summary>
    public System.Collections.Generic.IReadOnlyList<string> Sub { get; }

    public HeaderCell(string text, params string[] sub)
    {
        Text = text;
        // A call with no sub-labels still passes an empty params array, so only an explicit null
        // reaches the fallback. Sub is never null, and Sub.Count == 0 marks a single cell.
        Sub = sub ?? System.Array.Empty<string>();
    }
}

/// <summary>One row of the "BẢNG CHỈ TIÊU KINH TẾ KNM CHO 1 M LÒ" indicator table. Row names and units are
/// fixed; the quantities come in as numbers at render time.</summary>
public sealed class IndicatorRow
{
    public string Name { get; }
    public string Unit { get; }
    /// <summary>
    /// Both values are stored as given, with no null or blank checks.
    /// </summary>
    public IndicatorRow(string name, string unit) { Name = name; Unit = unit; }
}

/// <summary>
/// Static text catalog whose members are either compile-time constants or read-only lists built
/// once when the type is initialised.
/// </summary>
public static class BlastSheetTexts
{
    /// <summary>Hole table title.</summary>
    public const string HoleTableTitle = "BẢNG LÝ LỊCH KHOAN - NỔ MÌN";

    /// <summary>"Một đợt" — shift id column. Always Một đợt; left as a constant.</summary>
    public const string OneRound = "Một đợt";

    /// <summary>"Máy nổ mìn chuyên dùng" cell wraps vertically in the table — stored with
    /// embedded line breaks.</summary>
    public const string BlastingMachine = "Máy\nnổ\nmìn\nchuyên\ndùng";

    /// <summary>Indicator table title.</summary>
    public const string IndicatorTableTitle = "BẢNG CHỈ TIÊU KINH TẾ KNM CHO 1 M LÒ";

    /// <summary>Indicator row wording when rock is đá (than wording is "Độ cứng của than").
    /// Same row index (4).</summary>
    public const string HardnessRowDa = "Độ cứng của đá";

    /// <summary>Indicator rows in fixed order; the unit suffix is identical for than and đá,
    /// only the hardness row label changes.</summary>
    public static System.Collections.Generic.IReadOnlyList<IndicatorRow> IndicatorRows(FaceRock rock)
    {
        // Coal returns the shared array itself rather than a copy, so every coal caller receives
        // the same instance.
        if (rock == FaceRock.Than) return IndicatorRowsThan;
        // Clone is shallow: the rock array is new, but rows 0 to 3 and 5 are the same IndicatorRow
        // objects as in the coal list. Only index 4 gets a new object, and it keeps the coal unit
        // "f".
        var rows = (IndicatorRow[])IndicatorRowsThan.Clone();
        // Index 4 is positional: inserting or moving a row above the hardness entry in
        // IndicatorRowsThan would make this replace the wrong label.
        rows[4] = new IndicatorRow(HardnessRowDa, rows[4].Unit);
        return rows;
    }

    /// <summary>Header row 1 for the hole table. The drilling-angle, explosive-charge and detonator-count
    /// cells split into 2 sub-columns (Đứng+ngang; 1lỗ+Tổng nhóm; 1lỗ+Tổng nhóm). Other header cells are single.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<HeaderCell> HoleTableColumns =
        new[]
        {
            new HeaderCell("STT"),
            new HeaderCell("Tên\nlỗ khoan"),
            new HeaderCell("Chiều sâu\nlỗ khoan(m)"),
            new HeaderCell("Góc nghiêng lk (độ)", "Đứng", "ngang"),
            new HeaderCell("Lượng thuốc nạp (kg)", "1lỗ", "Tổng\nnhóm"),
            new HeaderCell("Loại\nthuốc nổ"),
            new HeaderCell("Số kíp nạp (cái)", "1lỗ", "Tổng\nnhóm"),
            new HeaderCell("Kíp điện vi sai  (số)"),
            new HeaderCell("Vật liệu\nbua"),
            new HeaderCell("Chiều dài\nbua ( m )"),
            new HeaderCell("Đợt nổ"),
            new HeaderCell("Phương\ntiện nổ"),
        };

    /// <summary>Header row 1 for the indicator table — four single cells.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<HeaderCell> IndicatorTableColumns =
        new[]
        {
            new HeaderCell("TT"),
            new HeaderCell("Tên chỉ tiêu"),
            new HeaderCell("Đơn vị"),
            new HeaderCell("Khối lượng"),
        };

    /// <summary>Indicator-table rows for than; the đá variant replaces the hardness row (index 4).</summary>
    private static readonly IndicatorRow[] IndicatorRowsThan =
        new[]
        {
            new IndicatorRow("Chi phí TN nhũ tương lò than", "kg/m"),
            new IndicatorRow("Kíp điện vi sai", "Cái/m"),
            new IndicatorRow("Chi phí mét khoan", "m/m"),
            new IndicatorRow("Tiết diện đào/chống", "M2"),
            new IndicatorRow("Độ cứng của than", "f"),
            new IndicatorRow("Chỉ tiêu thuốc nổ", "kg/m3"),
        };

    /// <summary>The loading diagram labels and the bua line.</summary>
    public const string LoadingTitle = "SƠ ĐỒ BỐ TRÍ THUỐC, KÍP TRONG LỖ KHOAN";
    /// <summary>
    /// Short labels for the explosive, detonator and stemming parts of the loading diagram. Unlike
    /// the wrapped table headers, they contain no line breaks.
    /// </summary>
    public const string LoadingExplosive = "Thuốc nổ";
    public const string LoadingDetonator = "Kíp nổ";
    public const string LoadingStemming = "Bua mìn";
    /// <summary>Bua line prefix + value, e.g. "Cấu tạo bua: Cát + sét".</summary>
    public const string StemmingPrefix = "Cấu tạo bua: ";
    /// <summary>Default bua content when the side-panel field is blank.</summary>
    public const string StemmingDefault = "Cát + sét";

    /// <summary>Compose the bua line from a project's stemming text. Empty/whitespace input falls
    /// back to <see cref="StemmingDefault"/>.</summary>
    public static string StemmingLine(string material)
        => StemmingPrefix + (string.IsNullOrWhiteSpace(material) ? StemmingDefault : material.Trim());

    /// <summary>
    /// Wiring figure title, uppercase like the other section titles, while the hole-layout caption
    /// below stays lowercase.
    /// </summary>
    public const string WiringTitle = "SƠ ĐỒ ĐẤU KÍP";
    /// <summary>"sơ đồ bố trí lỗ khoan" — small caption of the hole layout figure.</summary>
    public const string HoleLayoutTitle = "sơ đồ bố trí lỗ khoan";
}
