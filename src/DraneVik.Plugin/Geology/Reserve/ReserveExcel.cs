/*
 * Creates and reads the coal-sample and seam-quality workbooks with ClosedXML. WriteTemplate and
 * WriteQuality both lay out sample rows from AshSampleFile.Rows and store the numeric columns of
 * data rows as numbers through Put. Both end in Save, which turns file-lock failures into a
 * UserException. ReadSamples goes the other way: it flattens a sheet into rows of text and leaves
 * parsing and problem detection to AshSampleFile.Parse. The indicator list given to a writer and
 * to the reader decides the extra columns, so both must receive the same list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.Geology.Reserve;

/// <summary>
/// Excel của việc Chiều dày – Độ tro vỉa: mẫu nhập kết quả phân tích mẫu than (sheet
/// <see cref="SampleSheet"/>) và bảng Chiều dày – Độ tro kèm căn cứ tính.
/// </summary>
public static class ReserveExcel
{
    /// <summary>Tên sheet Mẫu phân tích.</summary>
    public const string SampleSheet = "Mẫu phân tích";

    /// <summary>
    /// Numbers read from cells are written with "R" in invariant culture, so they round-trip with a
    /// dot decimal separator whatever the Windows locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Ghi mẫu Excel Mẫu phân tích (kèm các mẫu có sẵn nếu có) để điền kết quả phân tích.</summary>
    public static void WriteTemplate(string path,
        IEnumerable<AshSample>? samples = null,
        IReadOnlyList<QualityIndicator>? indicators = null)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(SampleSheet);
        // A null sample list becomes an empty sequence. Row 0 of the result is treated as the
        // header and never converted to numbers.
        var rows = AshSampleFile.Rows(samples ?? [], indicators);
        // With no indicators nCol is 6, so 0-based columns 3 to 6 hold numbers. With two
        // indicators nCol is 8, so columns 3 to 8 do. The first three columns always stay text.
        int nCol = 6 + (indicators?.Count ?? 0); // cột số: sâu từ, sâu đến, Ak, thể trọng, chỉ tiêu khác
        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < rows[r].Length; c++)
                Put(ws.Cell(r + 1, c + 1), rows[r][c], r > 0 && c >= 3 && c <= nCol);
        ws.Row(1).Style.Font.Bold = true;
        ws.Columns().AdjustToContents();
        var guide = wb.AddWorksheet("Hướng dẫn");
        string[] notes =
        {
            "Mỗi dòng sheet \"Mẫu phân tích\" là một mẫu: Lỗ khoan (đúng tên trong dự án) · Vỉa (để trống thì ZALDELIA gán theo chiều sâu) · Số hiệu mẫu · Sâu từ, Sâu đến (theo thân lỗ khoan, m) · Ak (%) độ tro khô · Thể trọng d (t/m³, có thì ghi) · Ghi chú.",
            "Số thập phân dùng dấu chấm hoặc dấu phẩy. Thứ tự cột đổi được, giữ nguyên tên cột ở dòng 1.",
            "Chỉ tiêu khác (W độ ẩm, V chất bốc, Q nhiệt lượng, S lưu huỳnh… theo danh sách chỉ tiêu của dự án): ghi ở cột cùng tên, không đo để trống — ZALDELIA bình quân gia quyền theo chiều dày như Ak.",
            "Ví dụ: LK.1169 · V11 · M1 · 363.20 · 364.50 · 18.6 · 1.45 · lõi khoan lấy 90 %",
        };
        for (int i = 0; i < notes.Length; i++)
            guide.Cell(i + 1, 1).Value = notes[i];
        // The notes are long single-line strings. A fixed width keeps them readable, whereas
        // autosizing would stretch the column to the longest note.
        guide.Column(1).Width = 140;
        Save(wb, path);
    }

    /// <summary>Đọc sheet Mẫu phân tích: mẫu, chỉ tiêu, hàng lỗi.</summary>
    public static (List<AshSample> Samples, List<SampleProblem> Problems) ReadSamples(string path,
        IReadOnlyList<QualityIndicator>? indicators = null)
    {
        XLWorkbook wb;
        // The workbook is opened outside the using so that lock or format failures can be rethrown
        // as a UserException. Any other exception passes through unchanged.
        try { wb = new XLWorkbook(path); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { throw new UserException($"Không mở được tệp Excel (đang mở trong Excel?): {e.Message}"); }
        // Disposal is only registered once opening has succeeded.
        using var _ = wb;
        // If the named sheet is missing, for example after a rename, the first sheet is read
        // instead.
        var ws = wb.TryGetWorksheet(SampleSheet, out var s) ? s : wb.Worksheet(1);
        var last = ws.LastRowUsed();
        var lastCol = ws.LastColumnUsed();
        // An empty sheet returns no samples and a single problem at row 0 with the flag set to
        // true.
        if (last == null || lastCol == null)
            return ([], [new SampleProblem(0, "sheet trống.", true)]);
        var raw = new List<IReadOnlyList<string>>();
        // Every row up to the last used one, header and blank rows included, is read across the
        // full used column range. This gives every row the same width.
        for (int r = 1; r <= last.RowNumber(); r++)
            raw.Add(ws.Row(r).Cells(1, lastCol.ColumnNumber()).Select(c =>
                c.Value.IsNumber ? c.Value.GetNumber().ToString("R", Inv) : c.Value.ToString(Inv).Trim()).ToList());
        return AshSampleFile.Parse(raw, 1, indicators);
    }

    /// <summary>
    /// Ghi bảng chiều dày – độ tro vỉa tại lỗ khoan, sheet mẫu phân tích và sheet kiểm tra số liệu.
    /// Mỗi chỉ tiêu khác có một cột "&lt;tên&gt; tính": bình quân gia quyền theo chiều dày,
    /// để trống khi vỉa không có mẫu đo chỉ tiêu đó.
    /// </summary>
    public static void WriteQuality(string path, string project,
        IReadOnlyList<SeamQualityRow> rows, IEnumerable<AshSample> samples,
        IEnumerable<SampleProblem> problems,
        IReadOnlyList<QualityIndicator>? indicators = null)
    {
        // Null indicators count as none, which drops both the extra columns and the indicator
        // basis line.
        var ind = indicators ?? [];
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Chiều dày – độ tro");
            ws.Cell(1, 1).Value = $"CHIỀU DÀY, ĐỘ TRO VỈA TẠI LỖ KHOAN — dự án {project}";
            ws.Cell(1, 1).Style.Font.Bold = true;
            var head = new List<string>
            {
                "Lỗ khoan", "Vỉa", "Sâu vách H_vách (m)", "Sâu trụ H_trụ (m)",
                "Cao độ vách", "Cao độ trụ", "Dày chung m_c (m)", "Dày lớp kẹp m_k (m)",
                "Số lớp kẹp n_k", "Dày tính TL m (m)", "Ak_tb tính (%)", "Số mẫu",
                "Dày mẫu Σm_i (m)", "Góc dốc đo (°)", "Sâu đo góc (m)",
                "Dày nhập tay (m)", "Ak nhập tay (%)", "Dày dùng (m)", "Ak dùng (%)",
            };
            head.AddRange(ind.Select(q => $"{q.Header} tính"));
            head.Add("Ghi chú");
            var headers = head.ToArray();
            // Row 1 holds the title, row 2 is left blank, row 3 holds the headers and data starts
            // at row 4.
            for (int c = 0; c < headers.Length; c++) ws.Cell(3, c + 1).Value = headers[c];
            ws.Row(3).Style.Font.Bold = true;
            int r = 4;
            foreach (var q in rows)
            {
                // The order of vals must match headers exactly, so a new column has to be added in
                // both places. A missing ash value or a missing indicator in Extra stays null and
                // ends up as an empty cell.
                object?[] vals =
                [
                    q.Hole, q.Seam,
                    q.Roof, q.Floor, Round(q.RoofPt.Z), Round(q.FloorPt.Z),
                    Round(q.Total), Round(q.Parting), q.PartingCount, Round(q.ThicknessCalc),
                    q.AshCalc is { } a ? Math.Round(a, 2) : null, q.SampleCount, Round(q.SampledLength),
                    q.Dip, q.DipDepth, q.ThicknessManual, q.AshManual,
                    Round(q.Thickness), q.Ash is { } a2 ? Math.Round(a2, 2) : null,
                    ..ind.Select(x => q.Extra.TryGetValue(x.Code, out var v)
                            ? (object)Math.Round(v, 3) : null),
                    q.Note,
                ];
                // Null becomes an empty string, strings and numbers keep their type, and anything
                // else falls back to ToString.
                for (int i = 0; i < vals.Length; i++)
                    ws.Cell(r, i + 1).Value = vals[i] switch
                    {
                        null => "",
                        string s => s,
                        double d => d,
                        int n => n,
                        _ => vals[i]!.ToString(),
                    };
                r++;
            }
            // Leaves one blank row between the table and the basis notes.
            r += 1;
            foreach (var t in Basis) ws.Cell(r++, 1).Value = t;
            // The indicator formula line lists each indicator's code, name and unit, and it
            // appears only when there are indicators.
            if (ind.Count > 0)
                ws.Cell(r++, 1).Value = $"Chỉ tiêu khác ({string.Join(", ", ind.Select(x => $"{x.Code} — {x.Name}, {x.Unit}"))}): x_tb = Σ (x_i · m_i) / Σ m_i — bình quân gia quyền theo chiều dày phần mẫu trong vỉa của các mẫu có chỉ tiêu đó (như Ak).";
            // Column 1 is excluded from autosizing because it also holds the long title in A1,
            // which would widen it.
            ws.Columns(2, headers.Length).AdjustToContents();
            ws.Column(1).Width = 14;

            var raw = wb.AddWorksheet(SampleSheet);
            var sampleRows = AshSampleFile.Rows(samples, ind);
            for (int i = 0; i < sampleRows.Count; i++)
                for (int j = 0; j < sampleRows[i].Length; j++)
                    Put(raw.Cell(i + 1, j + 1), sampleRows[i][j], i > 0 && j >= 3 && j <= 6 + ind.Count);
            raw.Row(1).Style.Font.Bold = true;
            raw.Columns().AdjustToContents();

            var probSheet = wb.AddWorksheet("Kiểm tra số liệu");
            int pr = 1;
            // The prefix depends on p.Error, and the rest of the text comes from the problem's
            // ToString.
            foreach (var p in problems)
                probSheet.Cell(pr++, 1).Value = (p.Error ? "Lỗi: " : "Cảnh báo: ") + p;
            // If pr is still 1, no problem was written, so the sheet gets a single no-errors line
            // instead.
            if (pr == 1) probSheet.Cell(1, 1).Value = "Không có lỗi.";
            // Saving happens inside the using block so the workbook is written before it is
            // disposed.
            Save(wb, path);
        }
        // Rounds depths, elevations and thicknesses to 3 decimals.
        double Round(double x) => Math.Round(x, 3);
    }

    /// <summary>
    /// Writes a numeric value only when number is true and AshSampleFile.Num parses the text;
    /// otherwise the raw string is stored.
    /// </summary>
    private static void Put(IXLCell cell, string s, bool number)
    {
        if (number && AshSampleFile.Num(s, out var v)) cell.Value = v;
        else cell.Value = s;
    }

    private static void Save(XLWorkbook wb, string path)
    {
        // Only IO and access failures are converted, with a hint that the file may be open in
        // Excel. Other exceptions propagate.
        try { XlKit.Save(wb, path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { throw new UserException($"Không ghi được {path} (tệp đang mở trong Excel?): {e.Message}"); }
    }

    /// <summary>
    /// Each string becomes one row in column A below the quality table.
    /// </summary>
    public static readonly string[] Basis =
    {
        "Căn cứ: số liệu lỗ khoan của dự án địa chất (.thgdc) và kết quả phân tích mẫu than (Excel mẫu ZALDELIA). Cách tính theo anh chốt 22/10/2026 (kế hoạch 27); chưa áp quy định tách vỉa / bỏ lớp mỏng / điều kiện chỉ tiêu tính trữ lượng (chờ văn bản căn cứ của phòng).",
        "Chiều dày chung m_c = H_trụ − H_vách (theo thân lỗ khoan); H_vách, H_trụ: chiều sâu gặp vách, trụ vỉa (m) — các lớp liền nhau cùng tên vỉa, kể cả lớp kẹp.",
        "Chiều dày lớp kẹp m_k = Σ chiều dày các lớp không phải than trong vỉa (mã không tick THAN trong bảng mã); n_k: số lớp kẹp.",
        "Chiều dày tính trữ lượng m = m_c − m_k = Σ chiều dày các lớp than (theo thân lỗ khoan, chưa quy về chiều dày thật theo góc dốc).",
        "Độ tro vỉa Ak_tb = Σ (Ak_i · m_i) / Σ m_i — bình quân gia quyền theo chiều dày; Ak_i: độ tro khô của mẫu i (%); m_i: chiều dày phần mẫu i nằm trong vỉa (m).",
        "Mẫu gán vào vỉa theo cột Vỉa (nếu ghi) hoặc theo chiều sâu; mẫu ngoài vỉa không tính; mẫu vượt ra ngoài vỉa chỉ tính phần trong vỉa.",
        "Góc dốc: số đo trên lõi khoan ở chiều sâu gần giữa vỉa nhất. Ô \"nhập tay\" có số thì dùng số nhập tay thay số tính.",
    };
}
