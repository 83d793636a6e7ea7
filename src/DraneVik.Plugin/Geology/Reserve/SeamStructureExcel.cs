/*
 * Writes a two-sheet workbook for a seam's works and reads the edited formulas back. Write
 * summarizes each work once, then fills the summary sheet from row 4 (one row per work, in
 * set.Works order), adds an average row and the basis notes, and lists every layer on the second
 * sheet. Extra indicator columns are appended after the fixed ones, in the same order on every
 * row. ReadFormulas relies on that layout: it takes the first count cells of column S starting at
 * row 4, so its list index matches the work index used when writing.
 */
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.Geology.Reserve;

/// <summary>
/// Excel đổi tay cấu tạo: cột S của sheet "Cấu tạo vỉa" chứa công thức (Anh
/// sửa công thức → đồng bộ vào dự án); sheet "Các lớp" là tham chiếu
/// §11.2-§11.4 (Anh sửa chiều dày/Ak từng lớp → tick "từ Excel" để dùng).
/// </summary>
public static class SeamStructureExcel
{
    public const string SummarySheet = "Cấu tạo vỉa";
    public const string LayerSheet = "Các lớp";
    public const int FormulaColumn = 19; // cột S
    public const int FirstRow = 4;

    public static void Write(string path, StructSet set, RockTable rocks)
    {
        // Summaries are built once and reused for both the per-work rows and the average row, so
        // rows[i] always belongs to set.Works[i].
        var rows = set.Works.Select(w => SeamStructure.Summarize(w, rocks.IsCoal, set.FromFloor)).ToList();
        using var book = new XLWorkbook();
        var ws = book.AddWorksheet(SummarySheet);
        // The Replace collapses any double space left in the title after the seam name is trimmed.
        ws.Cell(1, 1).Value = $"CẤU TẠO VỈA {set.Seam.Trim().ToUpperInvariant()} TẠI CÁC CÔNG TRÌNH".Replace("  ", " ");
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(2, 1).Value = "Thứ tự lớp trong công thức: " + (set.FromFloor ? "từ trụ lên vách" : "từ vách xuống trụ")
            + " · than ghi số, lớp kẹp ghi trong ngoặc.";
        var headers = new[]
        {
            "Công trình", "Loại", "Nguồn số liệu", "Cao độ vách (m)", "Cao độ trụ (m)",
            "Dày chung m_c (m)", "Than m_t (m)", "Kẹp m_k (m)", "Số lớp kẹp n_k", "Số lớp than",
            "Dày tính TL tính (m)", "Dày tính TL nhập tay (m)", "Dày tính TL dùng m (m)",
            "Hệ số chứa than K",
            "Ak theo lớp (%)", "Σ m có Ak (m)", "Ak vỉa đã có (KH27 / nhập tay) (%)", "Ak dùng (%)",
            "Công thức cấu tạo", "Ghi chú" };
        // Extra keys are merged across all works case-insensitively, keeping the first spelling
        // seen, so each indicator gets one column even if works spell it differently.
        var extraKeys = rows.SelectMany(s => s.Extra.Keys).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        headers = headers.Concat(extraKeys.Select(c => c + " (bình quân gia quyền)")).ToArray();
        for (int c = 0; c < headers.Length; c++) ws.Cell(3, c + 1).Value = headers[c];
        ws.Row(3).Style.Font.Bold = true;

        int r = FirstRow;
        for (int i = 0; i < rows.Count; i++)
        {
            var w = set.Works[i];
            var s = rows[i];
            var cells = new List<object?>
            {
                (w.Name + (w.Tag.Trim().Length > 0 ? " " + w.Tag.Trim() : "")).Trim(),
                SeamStructure.KindName(w.Kind), w.Origin,
                s.RoofZ, s.FloorZ, R(s.Total), R(s.Coal), R(s.Parting), s.PartingCount, s.CoalCount,
                R(s.ReserveCalc), s.ReserveManual, R(s.Reserve),
                Math.Round(s.Ratio, 4),
                s.AshLayers is { } a ? Math.Round(a, 2) : (double?)null,
                R(s.AshLength),
                s.AshOverride is { } ao ? Math.Round(ao, 2) : (double?)null,
                s.Ash is { } ak ? Math.Round(ak, 2) : (double?)null,
                s.Formula, w.Note
            };
            // A work without a given indicator gets null, which Put writes as an empty cell,
            // keeping later columns aligned.
            cells.AddRange(extraKeys.Select(c => s.Extra.TryGetValue(c, out var v) ? Math.Round(v, 3) : (object?)null));
            var line = cells.ToArray();
            Put(ws, r++, line);
        }
        // The average row is written only when Average returns a value.
        if (SeamStructure.Average(rows) is var avg && avg is not null)
        {
            var (tot, coal, part, strat, ratio, ash) = avg.Value;
            var avgX = SeamStructure.AverageExtra(rows);
            // The 18 entries follow the first 18 headers, with null in columns that have no
            // meaningful average.
            List<object?> avgRow = new List<object?> { "Bình quân", "", $"{rows.Count} công trình", null, null,
                R(tot), R(coal), R(part), null, null, null, null, R(strat), Math.Round(ratio, 4),
                null, null, null, ash is null ? null : Math.Round(ash.Value, 2) };
                // These two blanks fill the formula and note columns (19 and 20), so the extra
                // averages land under their own headers.
                avgRow.Add("");
                avgRow.Add("");
            avgRow.AddRange(extraKeys.Select(c => (object?)(avgX.TryGetValue(c, out var v) ? Math.Round(v, 3) : (object?)null)));
            Put(ws, r++, avgRow.ToArray());
            ws.Row(r - 1).Style.Font.Bold = true;
        }
        // Leaves one blank row between the table and the basis notes.
        r++;
        foreach (var line in SeamStructure.Basis) ws.Cell(r++, 1).Value = line;
        if (extraKeys.Count > 0)
            ws.Cell(r++, 1).Value = "Chỉ tiêu khác (" + string.Join(", ", extraKeys) + "): công trình x = Σ (x_i · m_i) / Σ m_i theo chiều dày các lớp có chỉ tiêu (lớp lấy từ mẫu phân tích phủ lên lớp); bình quân vỉa theo chiều dày tính trữ lượng các công trình có chỉ tiêu — như Ak.";
        ws.Columns(2, headers.Length).AdjustToContents();
        ws.Column(1).Width = 16;

        var la = book.AddWorksheet(LayerSheet);
        string[] lh = { "Công trình", "STT từ vách", "Than / kẹp", "Mã", "Tên đá", "Dày (m)", "Ak (%)", "Ghi chú" };
        for (int c = 0; c < lh.Length; c++) la.Cell(1, c + 1).Value = lh[c];
        la.Row(1).Style.Font.Bold = true;
        // Layer rows start under the header; idx restarts at 1 for each work and follows the order
        // of w.Layers.
        int lr = 2;
        foreach (var w in set.Works)
        {
            int idx = 0;
            foreach (var lay in w.Layers)
                Put(la, lr++, new object?[] { w.Name, ++idx, rocks.IsCoal(lay.Code) ? "Than" : "Kẹp",
                    lay.Code, rocks.NameOf(lay.Code), R(lay.Thickness), lay.Ash, lay.Note });
        }
        la.Columns().AdjustToContents();
        // File-access failures, such as the file being open in Excel, are turned into a
        // user-facing error that carries the path.
        try { XlKit.Save(book, path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new Core.UserException($"Không ghi được {path} (tệp đang mở trong Excel?): {ex.Message}"); }

        // Rounds to 3 decimals, e.g. 2.34567 → 2.346.
        static double R(double v) => Math.Round(v, 3);
    }

    /// <summary>
    /// Writes v[c] into column c+1; doubles and ints stay numeric so Excel can calculate with them,
    /// null becomes an empty cell and any other value is written as its string.
    /// </summary>
    static void Put(IXLWorksheet ws, int row, object?[] v)
    {
        for (int c = 0; c < v.Length; c++)
            ws.Cell(row, c + 1).Value = v[c] switch
            {
                double d => d,
                int i => i,
                null => "",
                _ => v[c]!.ToString()
            }; // number stored NATIVELY (culture rule)
    }

    /// <summary>Đọc các công thức Anh sửa trong Excel (theo thứ tự công trình như vừa vẽ).</summary>
    public static List<string> ReadFormulas(string path, int count)
    {
        // The summary sheet is looked up by its name, so it must not be renamed in Excel.
        using var book = new XLWorkbook(path);
        var ws = book.Worksheet(SummarySheet);
        // With count 3 this reads S4, S5 and S6; each value is converted with the invariant
        // culture.
        return Enumerable.Range(FirstRow, count)
            .Select(r => ws.Cell(r, FormulaColumn).Value.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToList();
    }
}
