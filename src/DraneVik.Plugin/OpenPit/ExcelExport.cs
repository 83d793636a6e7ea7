/*
 * Turns computed survey reports into Excel workbooks, with one public entry point per report kind:
 * Write for the volume summary, WriteStrata for the coal tables alone, WriteHaul for haul
 * distances and WritePlan for planned line coordinates. Every sheet opens with the same three-line
 * title block and puts its table header on row 5. Data rows follow, then a bold total row built
 * from SUM, SUMIFS or SUMPRODUCT formulas over those rows, then grid and number formats applied
 * through XlKit. Write reuses AddStrataSheets when strata data is supplied, so the coal sheets
 * come out the same in both workbooks. Each method builds a fresh workbook and saves it through
 * XlKit.Save before disposing of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit.Logic;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Bảng tổng khối lượng ra Excel — có công thức (V·K, ×tỷ trọng) để rà soát lại được trên giấy.</summary>
    public static class ExcelExport
    {
        /// <summary>
        /// Sheet names created by AddStrataSheets. "Theo mức (mặt cắt)" differs from the "Theo mức"
        /// sheet of Write, so both can sit in one workbook when Write also adds the strata sheets;
        /// sheet names must be unique within a workbook.
        /// </summary>
        public const string StrataSheet = "Theo mức (mặt cắt)";
        public const string StrataSectionSheet = "Diện tích than MC";

        /// <summary>
        /// Writes the summary sheet first. The classification, per-level and per-section sheets
        /// follow, each only when the report holds that data, and the strata sheets come last when
        /// strata is given. Volumes are written rounded to 0.1 m³, and the derived columns are live
        /// formulas over those rounded cells.
        /// </summary>
        public static void Write(string path, VolumeReport rep,
            VolumeSigners signers = null, (SectionSet Set, StrataReport Rep)? strata = null)
        {
            using (var wb = new XLWorkbook())
            {
                var r = rep.Grid;
                // Indices of materials with positive cut. Every per-material column in the later
                // sheets follows this list, so a material with no excavation disappears
                // everywhere. Position in the list also fixes the data row: material cut[k] sits
                // on row first + 1 + k.
                var cut = Enumerable.Range(0, r.Materials.Count).Where(m => r.CutByMaterial[m] > 0).ToList();

                var ws = wb.AddWorksheet("Tổng hợp");
                var row = Header(ws, "BẢNG TỔNG KHỐI LƯỢNG", rep);
                var headers = new[] { "Vật liệu", "V nguyên khối (m³)", "Hệ số nở rời", "V nở rời (m³)", "Tỷ trọng (t/m³)", "Khối lượng (tấn)" };
                // dirt records whether any row used formula (9); it decides whether the H–K header
                // cells and the formula note are written.
                int first = row; bool dirt = false;
                XlKit.HeaderRow(ws, row++, headers);
                foreach (var m in cut)
                {
                    var mat = r.Materials[m];
                    ws.Cell(row, 1).Value = mat.Name;
                    ws.Cell(row, 2).Value = Math.Round(r.CutByMaterial[m], 1);
                    ws.Cell(row, 3).Value = mat.Swell;
                    // Loose volume = solid volume × swell; for example, 1,000 m³ with K 1.30 gives
                    // 1,300 m³.
                    ws.Cell(row, 4).FormulaA1 = $"B{row}*C{row}";
                    ws.Cell(row, 5).Value = mat.Density;
                    if (mat.UsesFormula9)
                    {   // công thức (9): T = V·[(100−D₁)/100·γ + D₂/100·γ kẹp]·K
                        ws.Cell(row, 8).Value = mat.DirtActual; ws.Cell(row, 9).Value = mat.DirtAllowed;
                        ws.Cell(row, 10).Value = mat.DirtDensity; ws.Cell(row, 11).Value = mat.Recovery;
                        // Example: V 1,000 m³, D₁ 10, γ 1.5, D₂ 5, γ kẹp 2.2 and K 0.95 give
                        // 1000·(0.9·1.5 + 0.05·2.2)·0.95 = 1000·1.46·0.95 = 1,387 t.
                        ws.Cell(row, 6).FormulaA1 = $"B{row}*((100-H{row})/100*E{row}+I{row}/100*J{row})*K{row}";
                        dirt = true;
                    }
                    else ws.Cell(row, 6).FormulaA1 = $"B{row}*E{row}";
                    row++;
                }
                ws.Cell(row, 1).Value = "Tổng đào";
                // With no cut rows, the range first+1..row-1 would run backwards, so a literal 0
                // is written instead.
                foreach (int c in new[] { 2, 4, 6 })
                    ws.Cell(row, c).FormulaA1 = row == first + 1 ? "0"
                                              : $"SUM({XlKit.Col(c)}{first + 1}:{XlKit.Col(c)}{row - 1})";
                ws.Row(row).Style.Font.Bold = true;
                row++;
                // Fill is one unsplit figure, so only column B gets a value. It stays out of the
                // SUM ranges above, because those ranges close before this row.
                if (r.Fill > 0) { ws.Cell(row, 1).Value = "Đắp (đổ thải)"; ws.Cell(row, 2).Value = Math.Round(r.Fill, 1); row++; }
                // từng tháng sau tháng đầu: trừ phần đã nghiệm thu — dòng KỲ NÀY mới là thể tích tháng đó
                foreach (int m in cut.Where(m => r.PeriodCut(m).HasValue))
                {
                    var mat = r.Materials[m];
                    // lk is the row of this material's cumulative line in the table above, found
                    // from the material's position in cut.
                    int lk = first + 1 + cut.IndexOf(m);
                    ws.Cell(row, 1).Value = mat.Name + " — đã nghiệm thu các tháng trước";
                    ws.Cell(row, 2).Value = Math.Round(mat.AcceptedBefore, 1); row++;
                    ws.Cell(row, 1).Value = mat.Name + " — KỲ NÀY (lũy kế − đã nghiệm thu)";
                    // The period volume is a live formula, cumulative minus accepted; for example,
                    // 12,000 − 9,500 = 2,500 m³.
                    ws.Cell(row, 2).FormulaA1 = $"B{lk}-B{row - 1}";
                    ws.Cell(row, 3).Value = mat.Swell;
                    ws.Cell(row, 4).FormulaA1 = $"B{row}*C{row}";
                    ws.Cell(row, 5).Value = mat.Density;
                    // Tonnage on this row is a fixed value from TonnesOf applied to PeriodCut, not
                    // a formula over the cells in this row.
                    ws.Cell(row, 6).Value = Math.Round(mat.TonnesOf(r.PeriodCut(m)!.Value), 1);
                    ws.Row(row).Style.Font.Bold = true;
                    row++;
                }
                XlKit.Grid(ws, first, row - 1, headers.Length);
                ws.Range(first + 1, 2, row, 6).Style.NumberFormat.Format = "#,##0";
                // Columns C and E are reformatted to two decimals after the #,##0 pass over B–F,
                // so swell and density keep their fractions; reversing the order would round them
                // away.
                ws.Range(first + 1, 3, row, 3).Style.NumberFormat.Format = "0.00";
                ws.Range(first + 1, 5, row, 5).Style.NumberFormat.Format = "0.00";
                if (dirt)
                {
                    var d0 = new[] { "D₁ (%)", "D₂ (%)", "γ đá kẹp (t/m³)", "K thu hồi" };
                    // The extra headers share the main header row but lie outside the gridded
                    // columns A–F, so they are given their own bold font and fill.
                    for (int i = 0; i < 4; i++) ws.Cell(first, 8 + i).Value = d0[i];
                    var head = ws.Range(first, 8, first, 11);
                    head.Style.Font.Bold = true;
                    head.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDE6F0");
                    // The note goes on row+1 and row advances only once here. The blank spacer row
                    // before the note is kept, and the following info line lands one row lower.
                    ws.Cell(row + 1, 1).Value =
                        "Than nguyên khai: T = V·[(100 − D₁)/100·γ + D₂/100·γ đá kẹp]·K — " +
                        "TCVN 10673:2015 điều 5.2.4.4, công thức (9).";
                    row++;
                }

                row++;
                // Area is divided by 10,000 to show hectares; for example, 253,000 m² prints as
                // 25.3 ha.
                ws.Cell(row++, 1).Value = $"Diện tích tính: {r.Area / 10000:0.###} ha · ô lưới {r.CellSize} m · {VolumeService.N(r.Cells)} ô · thời gian {rep.Seconds:0.0} s";
                if (VolumeService.ExactText(r) is { Length: > 0 } exact)
                    ws.Cell(row++, 1).Value = exact;
                if (rep.Sections is { Count: > 0 } sects)   // đối chiếu theo mặt cắt
                {
                    // Edge blocks lie outside the span between sections, so they are dropped to
                    // compare like with like.
                    double vol = sects.Where(x => !x.Edge).Sum(x => x.Cut);   // không kể khối ven rìa
                    // The comparison uses the TIN cut inside the section band when one was
                    // computed, and otherwise the whole grid cut. The suffix text says which one
                    // was used.
                    double bandVol = rep.SectionBand?.Cut ?? r.Cut;
                    // The difference is shown in percent with a forced sign; for example, sections
                    // at 10,500 m³ against a TIN of 10,000 m³ give +5%. A zero TIN volume yields 0
                    // instead of a division by zero.
                    ws.Cell(row++, 1).Value =
                        $"Đối chiếu theo mặt cắt: đào giữa các mặt cắt {VolumeService.N(vol)} m³ (không kể khối ven rìa) — " +
                        $"chênh {(bandVol > 0 ? (vol - bandVol) / bandVol * 100 : 0):+0.##;-0.##}% so với TIN " +
                        (rep.SectionBand == null ? "toàn phạm vi (khác phạm vi, chỉ tham khảo)" : rep.SectionBandOtherScope
                            ? "trong dải tuyến (" + VolumeService.N(bandVol) + " m³) — khác phạm vi (mặt cắt đã cắt theo ranh giới), tham khảo"
                            : "trong cùng dải tuyến (" + VolumeService.N(bandVol) + " m³)");
                }
                row++;
                ws.Cell(row++, 1).Value =
                    "Căn cứ: TCVN 10673:2015 Trắc địa mỏ, điều 5.2.4 — khối lượng tính bằng 2 người (1 người tính, 1 người kiểm tra), trắc địa trưởng duyệt.";
                // Missing signers fall back to a default VolumeSigners, so the signature block is
                // always written.
                var sg = signers ?? new VolumeSigners();
                int[] cols = { 1, 3, 5 };
                for (int i = 0; i < 3; i++)
                {
                    // Titles go in columns A, C and E. Names go five rows lower, which leaves room
                    // to sign in between.
                    ws.Cell(row + 1, cols[i]).Value = VolumeSigners.Titles[i]; ws.Cell(row + 1, cols[i]).Style.Font.Bold = true;
                    ws.Cell(row + 6, cols[i]).Value = sg.Names[i];
                }
                ws.Columns().AdjustToContents();

                // ── sheet phân loại KH năm (khi báo cáo thuộc nhóm có KH) ──
                if (r.ClassCut != null)
                {
                    var cl = wb.AddWorksheet("Phân loại KH năm");
                    row = Header(cl, "PHÂN LOẠI ĐẤT ĐÁ BÓC THEO KẾ HOẠCH NĂM", rep);
                    // Cell A4 is the otherwise empty row between the title block and the header at
                    // row 5. It carries the plan basis and the tolerances.
                    cl.Cell(4, 1).Value = "Căn cứ TT 34/2018/TT-BCT Điều 4, 5 · KH năm: " + rep.Request.PlanSurface +
                        " · Thiết kế mỏ: " + (rep.Request.DesignSurface.Length > 0 ? rep.Request.DesignSurface : "(không xét)") +
                        " · " + string.Format("dung sai chân tầng KH ±{0:0.##} m, cao độ tầng ±{1:0.##} m, bờ cuối thiết kế ±{2:0.##} m",
                            rep.Request.PlanToe, rep.Request.PlanHeight, rep.Request.DesignToe);
                    var clHead = new System.Collections.Generic.List<string> { "Loại" };
                    clHead.AddRange(cut.Select(m => r.Materials[m].Name + " (m³)"));
                    clHead.Add("Tổng (m³)"); clHead.Add("Xử lý theo Thông tư");
                    var clH = clHead.ToArray();
                    first = row;
                    XlKit.HeaderRow(cl, row++, clH);
                    int firstData = row;
                    foreach (var cls in PlanClassification.All)
                    {
                        // Classes with less than 0.5 m³ in total are skipped, so empty categories
                        // don't appear. The total row below sums only the rows that remain.
                        if (r.ClassTotal(cls) < 0.5) continue;
                        cl.Cell(row, 1).Value = PlanClassification.Name(cls);
                        // ClassCut is indexed by class first and then by material index, so cut[i]
                        // keeps the columns in the same order as on the summary sheet.
                        for (int i = 0; i < cut.Count; i++) cl.Cell(row, 2 + i).Value = Math.Round(r.ClassCut[(int)cls][cut[i]], 1);
                        // The row total spans B through the last material column (index 1 +
                        // cut.Count) and leaves the total column itself out.
                        cl.Cell(row, 2 + cut.Count).FormulaA1 = cut.Count == 0 ? "0"
                                        : $"SUM(B{row}:{XlKit.Col(1 + cut.Count)}{row})";
                        cl.Cell(row, 3 + cut.Count).Value = PlanClassification.Rule(cls);
                        row++;
                    }
                    cl.Cell(row, 1).Value = "Tổng đào";
                    for (int c = 2; c <= 2 + cut.Count; c++)
                        cl.Cell(row, c).FormulaA1 = row == firstData ? "0" : $"SUM({XlKit.Col(c)}{firstData}:{XlKit.Col(c)}{row - 1})";
                    cl.Row(row).Style.Font.Bold = true;
                    row++;
                    // hàng được NGHIỆM THU — Điều 4.1
                    cl.Cell(row, 1).Value = "ĐƯỢC NGHIỆM THU (trong KH năm + trượt lở)";
                    // The accepted row sits below the total row and outside both SUM ranges, so it
                    // never enters the class totals.
                    for (int i = 0; i < cut.Count; i++) cl.Cell(row, 2 + i).Value = Math.Round(r.AcceptedCut(cut[i]), 1);
                    cl.Cell(row, 2 + cut.Count).FormulaA1 = cut.Count == 0 ? "0"
                        : $"SUM(B{row}:{XlKit.Col(1 + cut.Count)}{row})";
                    cl.Cell(row, 3 + cut.Count).Value = "Điều 4.1";
                    cl.Row(row).Style.Font.Bold = true;
                    XlKit.Grid(cl, first, row, clH.Length);
                    cl.Range(first + 1, 2, row, 2 + cut.Count).Style.NumberFormat.Format = "#,##0";
                    row += 2;
                    // StripRatio returns a nullable value, and the line is written only when that
                    // value exists.
                    if (VolumeService.StripRatio(r) is double strip)
                    {
                        cl.Cell(row++, 1).Value = $"Hệ số bóc (đất đá được nghiệm thu ÷ than được nghiệm thu): {strip:0.00} m³/t — không gồm phần ngoài thiết kế và đổ tạm.";
                    }
                    cl.Columns().AdjustToContents();
                }

                // ── sheet THEO MỨC ──
                if (r.Levels.Count > 0)
                {
                    var lv = wb.AddWorksheet("Theo mức");
                    row = Header(lv, "BẢNG TỔNG KHỐI THEO MỨC", rep);
                    var hh = new System.Collections.Generic.List<string> { "Mức" };
                    hh.AddRange(cut.Select(m => r.Materials[m].Name + " (m³)"));
                    hh.Add("Tổng đào (m³)"); hh.Add("Đắp (m³)");
                    var lh = hh.ToArray();
                    first = row;
                    XlKit.HeaderRow(lv, row++, lh);
                    foreach (var lev in r.Levels)
                    {
                        lv.Cell(row, 1).Value = lev.Label;
                        for (int i = 0; i < cut.Count; i++) lv.Cell(row, 2 + i).Value = Math.Round(lev.Cut[cut[i]], 1);
                        lv.Cell(row, 2 + cut.Count).FormulaA1 = cut.Count == 0 ? "0"
                            : $"SUM(B{row}:{XlKit.Col(1 + cut.Count)}{row})";
                        lv.Cell(row, 3 + cut.Count).Value = Math.Round(lev.Fill, 1);
                        row++;
                    }
                    lv.Cell(row, 1).Value = "Tổng";
                    // No empty guard is needed here. This sheet exists only when Levels has at
                    // least one entry, so the range never runs backwards, and every column, fill
                    // included, gets a total.
                    for (int c = 2; c <= lh.Length; c++)
                        lv.Cell(row, c).FormulaA1 = $"SUM({XlKit.Col(c)}{first + 1}:{XlKit.Col(c)}{row - 1})";
                    lv.Row(row).Style.Font.Bold = true;
                    XlKit.Grid(lv, first, row, lh.Length);
                    lv.Range(first + 1, 2, row, lh.Length).Style.NumberFormat.Format = "#,##0";
                    lv.Columns().AdjustToContents();
                }

                var secs = rep.Sections;
                if (secs != null && secs.Count > 0)
                {
                    var sh = wb.AddWorksheet("Theo mặt cắt");
                    row = Header(sh, "BẢNG KHỐI LƯỢNG THEO MẶT CẮT", rep);
                    headers = new[] { "Từ MC", "Đến MC", "Khoảng cách / h' (m)", "Diện tích đào MC đầu (m²)", "Diện tích đào MC cuối (m²)", "Khối lượng đào (m³)", "Diện tích đắp MC đầu (m²)", "Diện tích đắp MC cuối (m²)", "Khối lượng đắp (m³)" };
                    var hdr = row;
                    XlKit.HeaderRow(sh, row++, headers);
                    foreach (var s in secs)
                    {
                        sh.Cell(row, 1).Value = s.From;
                        sh.Cell(row, 2).Value = s.To;
                        var vals = new[] { s.Distance, s.CutA1, s.CutA2, s.Cut, s.FillA1, s.FillA2, s.Fill };
                        for (int i = 0; i < vals.Length; i++) sh.Cell(row, 3 + i).Value = Math.Round(vals[i], 2);
                        row++;
                    }
                    sh.Cell(row, 1).Value = "Tổng";
                    // The distance total counts only rows where neither end is labelled "Ven rìa".
                    // The cut and fill totals below include every row, edge blocks too.
                    sh.Cell(row, 3).FormulaA1 = $"SUMIFS(C{hdr + 1}:C{row - 1},A{hdr + 1}:A{row - 1},\"<>Ven rìa\",B{hdr + 1}:B{row - 1},\"<>Ven rìa\")";
                    foreach (var c in new[] { 6, 9 })
                        sh.Cell(row, c).FormulaA1 = $"SUM({XlKit.Col(c)}{hdr + 1}:{XlKit.Col(c)}{row - 1})";
                    sh.Row(row).Style.Font.Bold = true;
                    XlKit.Grid(sh, hdr, row, headers.Length);
                    sh.Range(hdr + 1, 3, row, 9).Style.NumberFormat.Format = "#,##0.00";

                    // basisRow is the total row. Column widths are fitted only up to it, so the
                    // long basis lines below don't stretch column A.
                    int basisRow = row; row += 2;
                    foreach (var line in SectionVolume.Basis(rep.SectionMethod, rep.SectionEdges, rep.Request.FillSwell, 0, false, rep.SectionFormula))
                        sh.Cell(row++, 1).Value = line;
                    sh.Columns().AdjustToContents(1, basisRow);
                }
                if (strata != null)
                    AddStrataSheets(wb, strata.Value.Set, strata.Value.Rep, rep.DrawingName);
                XlKit.Save(wb, path);
            }
        }

        /// <summary>Bảng than theo mức và theo mặt cắt so sánh hai mặt cắt ôm hai bề mặt.</summary>
        public static void WriteStrata(string path, SectionSet set, StrataReport rep, string drawingName)
        {
            using (var wb = new XLWorkbook())
            {
                AddStrataSheets(wb, set, rep, drawingName);
                // Save failures from a locked or read-only file become a UserException whose
                // message asks the user to close the file. Other exceptions pass through
                // unchanged.
                try { XlKit.Save(wb, path); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { throw new UserException("Không ghi được \"" + path + "\" — tệp đang mở trong Excel hoặc thư mục không cho ghi. Đóng tệp Excel rồi xuất lại."); }
            }
        }

        internal static void AddStrataSheets(XLWorkbook wb, SectionSet set, StrataReport rep, string drawingName)
        {
            // The swell from the section set's sheet feeds both the level header and the level
            // numbers, so the columns and the values stay consistent.
            double swell = set.Sheet.FillSwell;
            string info = "Bề mặt trước: " + set.Before + " · Bề mặt sau: " + set.After +
                (rep.HasSeam ? " · Vách vỉa: " + set.SeamRoof + " · Trụ vỉa: " + set.SeamFloor : "");
            var ws = wb.AddWorksheet(StrataSheet);
            int row = StrataHeader(ws, StrataService.Title(set), "Bản vẽ: " + drawingName + " · Hệ tuyến: " + set.Name + " · " + info + $" · Ngày {DateTime.Now:dd/MM/yyyy}");
            var heads = StrataService.LevelHeader(rep.HasSeam, swell);
            // rows is column-major: rows[i][t] is column i for level t and is written to column 2
            // + i.
            var rows = StrataService.LevelNumbers(rep, swell);
            int first = row;
            XlKit.HeaderRow(ws, row++, heads);
            for (int t = 0; t < rep.Levels.Count; t++)
            {
                ws.Cell(row, 1).Value = rep.Levels[t].Label;
                for (int i = 0; i < rows.Count; i++) ws.Cell(row, 2 + i).Value = (double)rows[i][t];
                row++;
            }
            ws.Cell(row, 1).Value = "Tổng";
            for (int n = 2; n <= heads.Length; n++)
                ws.Cell(row, n).FormulaA1 = rep.Levels.Count == 0 ? "0"
                    : $"SUM({XlKit.Col(n)}{first + 1}:{XlKit.Col(n)}{row - 1})";
            ws.Row(row).Style.Font.Bold = true;
            XlKit.Grid(ws, first, row, heads.Length);
            ws.Range(first + 1, 2, row, heads.Length).Style.NumberFormat.Format = "#,##0";
            ws.Range(first + 1, 2, row, heads.Length).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;
            int notes = row; row += 2;
            string note = StrataService.LevelNote(set);
            // The note uses "\P", the AutoCAD MText paragraph break, as a separator. Each
            // non-blank piece, trimmed, becomes its own row under the table.
            if (note != null) foreach (string a in note.Split(new[] { @"\P" }, StringSplitOptions.RemoveEmptyEntries))
                if (a.Trim().Length > 0) ws.Cell(row++, 1).Value = a.Trim();
            // Widths are fitted on the table rows only, so long note lines don't widen the
            // columns.
            ws.Columns().AdjustToContents(first, notes);
            // The section sheet needs seam surfaces. Without them, or without any sections, only
            // the level sheet is produced.
            if (!rep.HasSeam || rep.Sections.Count == 0) return;

            var sec = wb.AddWorksheet(StrataSectionSheet);
            row = StrataHeader(sec, StrataService.SectionTitle(set), "Bản vẽ: " + drawingName + " · Hệ tuyến: " + set.Name + " · " + info + $" · Ngày {DateTime.Now:dd/MM/yyyy}");
            var sh = StrataService.SectionHeader;
            first = row;
            XlKit.HeaderRow(sec, row++, sh);
            foreach (var s in rep.Sections)
            {
                // Each section is named by its two ends; for example, section 5 prints as "5 -
                // 5'".
                sec.Cell(row, 1).Value = s.Name + " - " + s.Name + "'";
                var vals = new[] { s.Station, s.Cut, s.Coal, s.Cut - s.Coal, s.Fill };
                // Values within ±0.005 are written as exactly 0. For example, a cut-minus-coal
                // residue of −0.003 becomes 0 rather than a rounded negative zero.
                for (int i = 0; i < vals.Length; i++) sec.Cell(row, 2 + i).Value = Math.Round(Math.Abs(vals[i]) < 0.005 ? 0 : vals[i], 2);
                row++;
            }
            // There is no total row on this sheet; the grid ends on the last section.
            XlKit.Grid(sec, first, row - 1, sh.Length);
            sec.Range(first + 1, 2, row - 1, sh.Length).Style.NumberFormat.Format = "#,##0.00";
            sec.Columns().AdjustToContents(first, row - 1);
        }

        /// <summary>
        /// Uses the same layout as Header and returns 5, the header row, leaving row 4 blank.
        /// </summary>
        static int StrataHeader(IXLWorksheet ws, string title, string info)
        {
            ws.Cell(1, 1).Value = "ZALDELIA CAD";
            ws.Cell(2, 1).Value = title;
            ws.Cell(2, 1).Style.Font.Bold = true; ws.Cell(2, 1).Style.Font.FontSize = 14;
            ws.Cell(3, 1).Value = info;
            return 5;
        }

        /// <summary>Bảng vận chuyển: bình quân + từng khối + bảng dốc đã dùng (§6.3.5).</summary>
        public static void WriteHaul(string path, HaulReport rep)
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("Tổng hợp");
                ws.Cell(1, 1).Value = "ZALDELIA CAD";
                ws.Cell(2, 1).Value = "BẢNG CUNG ĐỘ VẬN CHUYỂN BÌNH QUÂN (gia quyền theo khối lượng)";
                ws.Cell(2, 1).Style.Font.Bold = true; ws.Cell(2, 1).Style.Font.FontSize = 14;
                ws.Cell(3, 1).Value = $"Bản vẽ: {rep.DrawingName} · {rep.Request.Before} → {rep.Request.After} · " +
                                      $"khối {rep.Request.BlockSize} m · đường: layer {rep.Request.RoadLayer} · Ngày {DateTime.Now:dd/MM/yyyy}";
                int row = 5, first = row;
                var headers = new[] { "Điểm đổ", "Khối lượng (m³)", "Số khối", "Cung độ TB thực tế (m)", "Cung độ TB quy đổi (m)" };
                XlKit.HeaderRow(ws, row++, headers);
                foreach (var s in rep.Summary)
                {
                    ws.Cell(row, 1).Value = s.Dump;
                    ws.Cell(row, 2).Value = Math.Round(s.Volume, 1);
                    ws.Cell(row, 3).Value = s.Blocks;
                    ws.Cell(row, 4).Value = Math.Round(s.AvgActual, 1);
                    ws.Cell(row, 5).Value = Math.Round(s.AvgEquivalent, 1);
                    row++;
                }
                ws.Cell(row, 1).Value = "Bình quân chung";
                // With no dump rows, literal zeros replace formulas whose ranges would run
                // backwards.
                if (row == first + 1)
                    for (int c = 2; c <= 5; c++) ws.Cell(row, c).FormulaA1 = "0";   // không có khối nào
                else
                {
                    ws.Cell(row, 2).FormulaA1 = $"SUM(B{first + 1}:B{row - 1})";
                    ws.Cell(row, 3).FormulaA1 = $"SUM(C{first + 1}:C{row - 1})";
                    // gia quyền bằng chính các số hàng — mở sổ trừ ô số đã làm tròn thì bong vài mm
                    ws.Cell(row, 4).FormulaA1 = $"IF(B{row}=0,0,SUMPRODUCT(B{first + 1}:B{row - 1},D{first + 1}:D{row - 1})/B{row})";
                    ws.Cell(row, 5).FormulaA1 = $"IF(B{row}=0,0,SUMPRODUCT(B{first + 1}:B{row - 1},E{first + 1}:E{row - 1})/B{row})";
                }
                ws.Row(row).Style.Font.Bold = true;
                XlKit.Grid(ws, first, row, headers.Length);
                ws.Range(first + 1, 2, row, 5).Style.NumberFormat.Format = "#,##0";
                row += 2;
                ws.Cell(row++, 1).Value = "Hệ số quy đổi theo độ dốc đã dùng (chiều chở nặng):";
                first = row;
                XlKit.HeaderRow(ws, row++, new[] { "Độ dốc đến (%)", "Hệ số lên dốc", "Hệ số xuống dốc" });
                // Factors are listed by ascending maximum grade, whatever order the request holds
                // them in.
                foreach (var f in rep.Request.Factors.OrderBy(f => f.MaxGrade))
                {
                    ws.Cell(row, 1).Value = f.MaxGrade; ws.Cell(row, 2).Value = f.Up; ws.Cell(row, 3).Value = f.Down;
                    row++;
                }
                XlKit.Grid(ws, first, row - 1, 3);
                ws.Columns().AdjustToContents();

                // từng khối — để kiểm tra lại cả đo lẫn tra cứu
                var legs = wb.AddWorksheet("Khối");
                var lheaders = new[] { "Khối (cột, hàng)", "X tâm (Bắc)", "Y tâm (Đông)", "Z tâm", "Vật liệu",
                    "V (m³)", "Điểm đổ", "Tiếp cận (m)", "Thực tế (m)", "Quy đổi (m)" };
                XlKit.HeaderRow(legs, 1, lheaders);
                row = 2;
                // Legs are sorted by grid row index, then column index, then material. Blocks
                // therefore read grid row by grid row, and the materials of one block stay
                // together.
                foreach (var l in rep.Legs.OrderBy(l => l.Block.Iy).ThenBy(l => l.Block.Ix).ThenBy(l => l.Material))
                {
                    var b = l.Block;
                    legs.Cell(row, 1).Value = $"{b.Ix}, {b.Iy}";
                    // This follows the survey convention X = North, Y = East: drawing Y goes into
                    // the X (Bắc) column and drawing X into the Y (Đông) column.
                    legs.Cell(row, 2).Value = Math.Round(b.Y, 2);
                    legs.Cell(row, 3).Value = Math.Round(b.X, 2);
                    legs.Cell(row, 4).Value = Math.Round(b.Z, 2);
                    // A material index beyond the list falls back to a 1-based label; for example,
                    // index 3 prints "Vật liệu 4".
                    legs.Cell(row, 5).Value = l.Material < rep.Materials.Count ? rep.Materials[l.Material].Name : $"Vật liệu {l.Material + 1}";
                    legs.Cell(row, 6).Value = Math.Round(l.Volume, 1);
                    legs.Cell(row, 7).Value = rep.Request.Dumps[l.Dump].Name;
                    legs.Cell(row, 8).Value = Math.Round(l.Access, 1);
                    legs.Cell(row, 9).Value = Math.Round(l.Actual, 1);
                    legs.Cell(row, 10).Value = Math.Round(l.Equivalent, 1);
                    row++;
                }
                // row > 2 means at least one leg was written. With none, no total row is added and
                // the grid covers only the header.
                if (row > 2)
                {
                    legs.Cell(row, 1).Value = "Cộng";
                    legs.Cell(row, 6).FormulaA1 = $"SUM(F2:F{row - 1})";
                    legs.Row(row).Style.Font.Bold = true;
                    row++;
                }
                XlKit.Grid(legs, 1, row - 1, lheaders.Length);
                legs.Columns().AdjustToContents();
                XlKit.Save(wb, path);
            }
        }

        /// <summary>
        /// Title block shared by the volume sheets: tool name, bold title, then drawing and
        /// surfaces with the current date. It returns 5, the row where each caller places its table
        /// header.
        /// </summary>
        static int Header(IXLWorksheet ws, string title, VolumeReport rep)
        {
            ws.Cell(1, 1).Value = "ZALDELIA CAD";
            ws.Cell(2, 1).Value = title;
            ws.Cell(2, 1).Style.Font.Bold = true; ws.Cell(2, 1).Style.Font.FontSize = 14;
            ws.Cell(3, 1).Value = $"Bản vẽ: {rep.DrawingName} · Bề mặt trước: {rep.Request.Before} · Bề mặt sau: {rep.Request.After} · Ngày {DateTime.Now:dd/MM/yyyy}";
            return 5;
        }

        /// <summary>Toạ độ đường kế hoạch — một dòng một đỉnh, theo thứ tự điểm chèn (§6.3.4).</summary>
        public static void WritePlan(string path, string setName, System.Collections.Generic.List<PlanPoint> pts)
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("Kế hoạch");
                ws.Cell(1, 1).Value = "ZALDELIA CAD";
                ws.Cell(2, 1).Value = "TOẠ ĐỘ ĐƯỜNG KẾ HOẠCH TRÊN CÁC MẶT CẮT";
                ws.Cell(2, 1).Style.Font.Bold = true; ws.Cell(2, 1).Style.Font.FontSize = 14;
                ws.Cell(3, 1).Value = $"Hệ tuyến: {setName} · Ngày {DateTime.Now:dd/MM/yyyy} · X = Bắc, Y = Đông";
                int row = 5, first = row;
                var headers = new[] { "Mặt cắt", "Đỉnh", "Khoảng cách (m)", "X (Bắc)", "Y (Đông)", "Cao độ Z (m)" };
                XlKit.HeaderRow(ws, row++, headers);
                // Points are written in the order given, without sorting, so the caller's list
                // order is the sheet order.
                foreach (var p in pts)
                {
                    ws.Cell(row, 1).Value = p.Section; ws.Cell(row, 2).Value = p.Index;
                    ws.Cell(row, 3).Value = Math.Round(p.S, 3);
                    // The same north/east swap as the block sheet applies: p.Y fills the X (Bắc)
                    // column and p.X fills the Y (Đông) column.
                    ws.Cell(row, 4).Value = Math.Round(p.Y, 3);
                    ws.Cell(row, 5).Value = Math.Round(p.X, 3);
                    ws.Cell(row, 6).Value = Math.Round(p.Z, 3);
                    row++;
                }
                // Three decimals match the rounding applied to the distance and the coordinates
                // above.
                ws.Range(first + 1, 3, row - 1, 6).Style.NumberFormat.Format = "#,##0.000";
                XlKit.Grid(ws, first, row - 1, headers.Length);
                ws.Columns().AdjustToContents();
                XlKit.Save(wb, path);
            }
        }
    }
}
