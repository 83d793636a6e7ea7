/*
 * Keeps overburden acceptance records as JSON in a named dictionary of the drawing, measures cut
 * volumes between a start-of-year surface and an end-of-period surface, and turns a record plus
 * its AcceptanceResult into drawn tables and a two-sheet Excel workbook. Measure produces a
 * VolumeReport, and FillCumulative copies its per-material accepted cut into the record. The
 * result then supplies the split volumes, tonne-km, adjustment and warnings. SheetRows and
 * SummaryRows build the string rows for the drawing, while Sheet rebuilds the same figures with
 * live Excel formulas. Every output indexes res.Split.Volumes and res.TonneKm by the position of
 * each item in a.Equipment, so those lists must stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Nghiệm thu đất đá bóc (TT 34/2018/TT-BCT): CRUD bản ghi, tầng cao DWG, bảng in/Excel.
    /// </summary>
    public static class AcceptanceService
    {
        /// <summary>
        /// Dictionary key that DwgJsonStore uses for every List, Save and Delete here; changing it
        /// hides records already saved in existing drawings.
        /// </summary>
        public const string Dict = "ZALDELIA_LOTHIEN_NGHIEMTHU";

        /// <summary>
        /// InsertTables and Sheet both loop i = 0..2 over these titles and over a.Signers.Names, so
        /// Names must have at least three entries.
        /// </summary>
        public static readonly string[] SignTitles = { "NGƯỜI TÍNH", "NGƯỜI KIỂM TRA", "TRƯỞNG PHÒNG TRẮC ĐỊA" };

        // ================= CRUD =================

        public static List<AcceptanceRecord> List(Database db)
        {
            // Ordering by Site and then PeriodEnd groups each site's periods in date order.
            return DwgJsonStore.List<AcceptanceRecord>(db, Dict).OrderBy(r => r.Site).ThenBy(r => r.PeriodEnd).ToList();
        }

        public static void Save(Database db, AcceptanceRecord r, string oldName = null)
        {
            // The timestamp is set before the store call so that the stored copy carries it; it
            // uses local time.
            r.Saved = DateTime.Now;
            DwgJsonStore.Save(db, Dict, r.Name, r, oldName);
        }

        public static void Delete(Database db, string name)
        {
            DwgJsonStore.Delete(db, Dict, name);
        }

        public static string DefaultName(AcceptanceRecord r)
        {
            return AcceptanceCalc.DefaultName(r);
        }

        // ---------------- giá trị tính từ tầng cao ----------------

        /// <summary>Khối lượng theo tầng cao (dùng VolumeService.Compute) + phân loại khu phép.</summary>
        public static VolumeReport Measure(Document doc, string baseSurface, string endSurface, string zoneHandle = "")
        {
            // Round-tripping the last request through JSON gives a separate copy, so the fields
            // changed below do not alter the object returned by LoadLast.
            var req = System.Text.Json.JsonSerializer.Deserialize<VolumeRequest>(
                System.Text.Json.JsonSerializer.Serialize(VolumeService.LoadLast(doc.Database)))!;
            req.Before = baseSurface;
            req.After = endSurface;
            // Clears any section set carried over from the last request so only the two named
            // surfaces are compared.
            req.SectionSet = "";
            // An empty zoneHandle leaves the boundary from the last request in place rather than
            // clearing it.
            if (zoneHandle.Length > 0) req.BoundaryHandle = zoneHandle;     // phân loại trong chu vi khu phép
            return VolumeService.Compute(doc, req, remember: false);
        }

        /// <summary>Đổ lũy kế + phân loại theo khu phép vào nghiệm thu.</summary>
        public static void FillCumulative(AcceptanceRecord a, VolumeReport rep)
        {
            var g = rep.Grid;
            // A record counts as classified only when the grid produced a ClassCut.
            a.Classified = g.ClassCut != null;
            // Only non-coal materials with a positive accepted cut become rows, and each is
            // rounded to 0.1 m³.
            a.Rocks = Enumerable.Range(0, g.Materials.Count).Where(m => !g.Materials[m].IsCoal && g.AcceptedCut(m) > 0)
                .Select(m => new AcceptanceRock { Name = g.Materials[m].Name, Cumulative = Math.Round(g.AcceptedCut(m), 1), Density = g.Materials[m].Density })
                .ToList();
            // The rock total sums the already rounded rows so it matches them exactly; e.g. cuts
            // 100.04 and 200.04 give 100.0 + 200.0 = 300.0.
            a.RockCumulative = a.Rocks.Sum(x => x.Cumulative);
            // Coal is summed first and rounded once, so the same two cuts would give 300.08 →
            // 300.1 here.
            a.CoalCumulative = Math.Round(Enumerable.Range(0, g.Materials.Count).Where(m => g.Materials[m].IsCoal).Sum(g.AcceptedCut), 1);
        }

        /// <summary>
        /// Sums every non-coal material, including zero or negative accepted cut, and rounds once,
        /// so it can differ from RockCumulative, which keeps only positive, row-rounded values.
        /// </summary>
        public static double RockIn(VolumeReport rep)
        {
            return Math.Round(Enumerable.Range(0, rep.Grid.Materials.Count).Where(m => !rep.Grid.Materials[m].IsCoal)
                .Sum(rep.Grid.AcceptedCut), 1);
        }

        // ---------------- sinh (rows) dùng cả in và Excel ----------------

        /// <summary>Rows bảng chia khối lượng (số đã làm tròn).</summary>
        public static List<string[]> SheetRows(AcceptanceRecord a, AcceptanceResult res)
        {
            // Each row has ten cells in SheetHeader order, and row i reads Volumes[i] and
            // TonneKm[i] of the result.
            var rows = new List<string[]>();
            for (int i = 0; i < a.Equipment.Count; i++)
            {
                var e = a.Equipment[i];
                // Separate equipment shows its measured volume and shared equipment its statistic;
                // the haul cells stay blank when HaulKm is zero or less.
                rows.Add(new[]
                {
                    (i + 1).ToString(), e.Name, e.Bench, e.Separate ? "Khu riêng (Đ13.2)" : "Làm chung (Đ13.3)",
                    e.Separate ? VolumeService.N(e.Measured) : "",
                    e.Separate ? "" : VolumeService.N(e.Statistic),
                    VolumeService.N(res.Split.Volumes[i]), VolumeService.F(res.Density),
                    e.HaulKm > 0 ? VolumeService.F(e.HaulKm) : "",
                    e.HaulKm > 0 ? VolumeService.N(res.TonneKm[i]) : "",
                });
            }
            // In the total row, the separate and shared-statistic totals come from the split, not
            // from summing the cells above; the tonne-km total is left blank when it is zero.
            rows.Add(new[] { "", "Cộng", "", "", VolumeService.N(res.Split.Separate), VolumeService.N(res.Split.SharedStatistic),
                VolumeService.N(res.Split.Volumes.Sum()), "", "", res.TonneKm.Sum() > 0 ? VolumeService.N(res.TonneKm.Sum()) : "" });
            return rows;
        }

        public static List<string[]> SummaryRows(AcceptanceRecord a, AcceptanceResult res)
        {
            // A negative ShiftDays means an early measurement and a positive one a late
            // measurement; e.g. −3 prints "sớm (3 ngày)".
            int days = res.ShiftDays;
            return new List<string[]>
            {
                new[] { $"Lũy kế đất đá bóc từ đầu năm ({a.BaseSurface} → {a.EndSurface})" + (a.Classified ? ", trong KH năm" : ""),
                    VolumeService.N(a.RockCumulative), a.Classified ? "Điều 4, 11.3" : "Điều 11.3" },
                new[] { "Đã nghiệm thu các kỳ trước trong năm", VolumeService.N(a.RockBefore), "Điều 11.3" },
                new[] { days == 0 ? "Ngày đo đúng ngày cuối kỳ" : $"Các ngày đo {(days < 0 ? "sớm" : "muộn")} ({Math.Abs(days)} ngày): {VolumeService.N(a.ShiftStatistic)} m³ thống kê × {a.RatioPrev:0.###}",
                    (res.Adjustment >= 0 ? "+" : "") + VolumeService.N(res.Adjustment), "Điều 11.2" },
                new[] { "ĐẤT ĐÁ BÓC NGHIỆM THU KỲ NÀY", VolumeService.N(res.PeriodRock), "Điều 11" },
                new[] { "Than nguyên khai kỳ này (lũy kế − đã nghiệm thu)", VolumeService.N(res.PeriodCoal), "Tham khảo" }
            };
        }

        // ---------------- bảng vẽ ----------------

        public static void InsertTables(Document doc, AcceptanceRecord a, AcceptanceResult res, Point3d at, double h)
        {
            // The upper-cased record name in both titles makes the clear keys below specific to
            // this record.
            string tSum = $"NGHIỆM THU ĐẤT ĐÁ BÓC — {a.Name.ToUpperInvariant()} (TT 34/2018/TT-BCT)";
            string tSheet = $"CHIA KHỐI LƯỢNG CHO THIẾT BỊ — {a.Name.ToUpperInvariant()}";
            using (doc.LockDocument())
            {
                // Groups keyed by each table title and by the record's signature key are cleared
                // before drawing; the signature block below is drawn again under that same
                // "KL_KY|NT|" key.
                DrawHelper.Clear(doc.Database, "KL_BANG|" + tSum);
                DrawHelper.Clear(doc.Database, "KL_BANG|" + tSheet);
                DrawHelper.Clear(doc.Database, "KL_KY|NT|" + a.Name);
            }
            double y = at.Y;
            // Each insert moves y down by the height InsertTable returns plus a gap of four text
            // heights; the equipment table is drawn only when equipment exists.
            y -= VolumeService.InsertTable(doc, new Point3d(at.X, y, 0), tSum, SummaryHeader, SummaryRows(a, res), h) + h * 4;
            if (a.Equipment.Count > 0)
            {
                y -= VolumeService.InsertTable(doc, new Point3d(at.X, y, 0), tSheet, SheetHeader, SheetRows(a, res), h) + h * 4;
            }
            using (doc.LockDocument())
            using (var d = new DrawHelper(doc.Database, "KL_KY|NT|" + a.Name))
            {
                for (int i = 0; i < 3; i++)
                {
                    // The three signature columns are 28 text heights apart and centred at 0.5,
                    // 1.5 and 2.5 spacings; with h = 2.5 they sit 35, 105 and 175 units right of
                    // the insertion point.
                    double x = at.X + h * 28 * (i + 0.5);
                    d.Text(SignTitles[i], x, y, h, "KL-BANG", TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
                    // A name is placed nine text heights below its title, and blank names are
                    // skipped.
                    if (a.Signers.Names[i].Trim().Length > 0)
                        d.Text(a.Signers.Names[i].Trim(), x, y - h * 9, h, "KL-BANG", TextHorizontalMode.TextCenter, TextVerticalMode.TextBase);
                }
                d.Commit();
            }
        }

        // ---------------- Excel ----------------

        public static void WriteExcel(string path, AcceptanceRecord a, AcceptanceResult res, string drawing)
        {
            // The calculation sheet is added first and the minutes second, then the workbook is
            // written through XlKit.Save.
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                Sheet(wb.AddWorksheet("Bảng tính"), a, res, drawing);
                Minutes(wb.AddWorksheet("Biên bản"), a, res);
                XlKit.Save(wb, path);
            }
        }

        /// <summary>
        /// Sheet writes its equipment formulas to columns E–J by position, so reordering these ten
        /// headers would misalign the labels.
        /// </summary>
        public static readonly string[] SheetHeader =
            { "STT", "Thiết bị", "Tầng / khu", "Cách chia", "V đo khu riêng (m³)", "V thống kê (m³)", "V nghiệm thu (m³)", "DLgq (t/m³)", "Cung độ (km)", "Vận chuyển (tấn.km)" };

        public static readonly string[] SummaryHeader = { "Nội dung", "Khối lượng (m³)", "Căn cứ" };

        private static void Sheet(ClosedXML.Excel.IXLWorksheet ws, AcceptanceRecord a, AcceptanceResult res, string drawing)
        {
            // Column C is left empty when v is null so a formula can be placed there afterwards.
            void Row(int rowNo, string no, string text, double? v, string cite)
            {
                ws.Cell(rowNo, 1).Value = no;
                ws.Cell(rowNo, 2).Value = text;
                if (v != null) ws.Cell(rowNo, 3).Value = v.Value;
                ws.Cell(rowNo, 4).Value = cite;
            }

            ws.Cell(1, 1).Value = "CÔNG TY ............ · PHÒNG ............";
            ws.Cell(2, 1).Value = $"BẢNG TÍNH KHỐI LƯỢNG ĐẤT ĐÁ BÓC NGHIỆM THU — {a.PeriodName.ToUpperInvariant()}" +
                (a.Site.Trim().Length > 0 ? " — CÔNG TRƯỜNG " + a.Site.Trim().ToUpperInvariant() : "");
            ws.Cell(2, 1).Style.Font.Bold = true;
            ws.Cell(2, 1).Style.Font.FontSize = 14;
            ws.Cell(3, 1).Value = $"Căn cứ TT 34/2018/TT-BCT · Bản vẽ {drawing} · Bề mặt đầu năm: {a.BaseSurface} · cuối kỳ: {a.EndSurface}" +
                (a.Classified ? " · đã phân loại theo kế hoạch năm (Điều 4)" : "");
            ws.Cell(4, 1).Value = $"Ngày cuối kỳ {a.PeriodEnd:dd/MM/yyyy} · ngày đo {a.MeasureDate:dd/MM/yyyy} ({(res.ShiftDays == 0 ? "đúng ngày" : res.ShiftDays < 0 ? $"sớm {-res.ShiftDays} ngày" : $"muộn {res.ShiftDays} ngày")})";

            int r = 6;
            ws.Cell(r++, 1).Value = "I. KHỐI LƯỢNG ĐẤT ĐÁ BÓC KỲ NÀY (Điều 11)";
            ws.Cell(r - 1, 1).Style.Font.Bold = true;
            int tS = r;
            Head(ws, r++, new[] { "STT", "Nội dung", "m³", "Căn cứ" });
            // The six item rows have fixed addresses because the formulas below and the equipment
            // split formula (via i6) refer to them.
            int i1 = r, i2 = r + 1, i3 = r + 2, i4 = r + 3, i5 = r + 4, i6 = r + 5;
            Row(i1, "1", "Lũy kế đất đá bóc từ đầu năm (đo)" + (a.Classified ? " — phần trong KH năm" : ""), a.RockCumulative, "Điều 11.3");
            Row(i2, "2", "Đã nghiệm thu các kỳ trước trong năm", a.RockBefore, "Điều 11.3");
            Row(i3, "3", "Thống kê theo mô hình xe các ngày đo lệch", a.ShiftStatistic, "Điều 11.2");
            Row(i4, "4", "Tỷ lệ đo ÷ thống kê của tháng trước", a.RatioPrev, "Điều 11.2");
            ws.Cell(i4, 3).Style.NumberFormat.Format = "0.000";
            Row(i5, "5", $"Quy đổi ngày đo lệch ({(res.ShiftDays < 0 ? "đo sớm: cộng" : res.ShiftDays > 0 ? "đo muộn: trừ" : "không lệch")})", null, "Điều 11.2");
            // An early measurement adds C3×C4, a late one subtracts it, and an on-time one
            // multiplies by 0; e.g. 12,000 m³ × 1.050 early gives +12,600.
            ws.Cell(i5, 3).FormulaA1 = $"{(res.ShiftDays < 0 ? "" : res.ShiftDays > 0 ? "-" : "0*")}C{i3}*C{i4}";
            Row(i6, "6", "ĐẤT ĐÁ BÓC NGHIỆM THU KỲ NÀY = (1) − (2) + (5)", null, "Điều 11");
            // Period rock stays a live formula, so editing items 1, 2, 3 or 4 in Excel
            // recalculates it and the equipment split.
            ws.Cell(i6, 3).FormulaA1 = $"C{i1}-C{i2}+C{i5}";
            ws.Row(i6).Style.Font.Bold = true;
            // Coal is written as a fixed value from the result rather than as a formula.
            Row(i6 + 1, "7", $"Than nguyên khai kỳ này (lũy kế {VolumeService.N(a.CoalCumulative)} − đã NT {VolumeService.N(a.CoalBefore)})", res.PeriodCoal, "Tham khảo");
            r = i6 + 2;
            Box(ws, tS, r - 1, 4);
            // The integer format spans the whole value column and overwrites the ratio format set
            // earlier, which is why the ratio cell is set to 0.000 again.
            ws.Range(tS + 1, 3, r - 1, 3).Style.NumberFormat.Format = "#,##0";
            ws.Cell(i4, 3).Style.NumberFormat.Format = "0.000";

            r++;
            ws.Cell(r++, 1).Value = "II. THỂ TRỌNG NGUYÊN KHỐI BÌNH QUÂN GIA QUYỀN (Phụ lục 3)";
            ws.Cell(r - 1, 1).Style.Font.Bold = true;
            tS = r;
            Head(ws, r++, new[] { "STT", "Loại đất đá", "V lũy kế (m³)", "Thể trọng (t/m³)" });
            // d0 is the first rock row, and the rows d0..r−1 feed the weighted density formula.
            int d0 = r;
            for (int i = 0; i < a.Rocks.Count; i++)
            {
                ws.Cell(r, 1).Value = i + 1;
                ws.Cell(r, 2).Value = a.Rocks[i].Name;
                ws.Cell(r, 3).Value = a.Rocks[i].Cumulative;
                ws.Cell(r, 4).Value = a.Rocks[i].Density;
                r++;
            }
            int densityRow = r;
            ws.Cell(densityRow, 2).Value = "DLgq = Σ(V·DL) / ΣV";
            // Weighted density is Σ(V·DL)/ΣV; e.g. 1,000 m³ at 2.5 and 3,000 m³ at 2.7 give (2,500
            // + 8,100)/4,000 = 2.65. With no rocks, "0" is written in place of the empty range.
            ws.Cell(densityRow, 4).FormulaA1 = a.Rocks.Count == 0 ? "0" :
                $"SUMPRODUCT(C{d0}:C{r - 1},D{d0}:D{r - 1})/SUM(C{d0}:C{r - 1})";
            ws.Row(densityRow).Style.Font.Bold = true;
            r++;
            Box(ws, tS, r - 1, 4);
            ws.Range(tS + 1, 3, r - 1, 3).Style.NumberFormat.Format = "#,##0";
            ws.Range(tS + 1, 4, r - 1, 4).Style.NumberFormat.Format = "0.000";

            r++;
            ws.Cell(r++, 1).Value = "III. CHIA KHỐI LƯỢNG CHO THIẾT BỊ (Điều 13, Phụ lục 3: Vtb = Vđ / Vtk × Vtkt; Qđtb = Vtb × DLgq × L)";
            ws.Cell(r - 1, 1).Style.Font.Bold = true;
            tS = r;
            Head(ws, r++, SheetHeader);
            // eSum is the totals row just below the last equipment; with no equipment eLast is e0
            // − 1 and the totals fall back to "0".
            int e0 = r, eLast = r + a.Equipment.Count - 1, eSum = r + a.Equipment.Count;
            for (int i = 0; i < a.Equipment.Count; i++)
            {
                var e = a.Equipment[i];
                ws.Cell(r, 1).Value = i + 1;
                ws.Cell(r, 2).Value = e.Name;
                ws.Cell(r, 3).Value = e.Bench;
                ws.Cell(r, 4).Value = e.Separate ? "Khu riêng" : "Làm chung";
                if (e.Separate) ws.Cell(r, 5).Value = e.Measured; else ws.Cell(r, 6).Value = e.Statistic;
                // Separate equipment takes its own measured volume. Shared equipment gets max(0,
                // period rock − separate total) ÷ statistic total × its statistic, or 0 when the
                // statistic total is zero; e.g. 50,000 − 20,000 over statistics 10,000 and 20,000
                // gives 10,000 and 20,000.
                ws.Cell(r, 7).FormulaA1 = e.Separate ? $"E{r}" : $"IF(F{eSum}=0,0,MAX(0,C{i6}-E{eSum})/F{eSum}*F{r})";
                // Every row points at the single weighted density cell of section II.
                ws.Cell(r, 8).FormulaA1 = $"D{densityRow}";
                if (e.HaulKm > 0) ws.Cell(r, 9).Value = e.HaulKm;
                // A blank haul distance counts as zero in Excel, so the product is 0 for those
                // rows.
                ws.Cell(r, 10).FormulaA1 = $"G{r}*H{r}*I{r}";
                r++;
            }
            ws.Cell(eSum, 2).Value = "Cộng";
            // Totals in E, F, G and J; the shared split formula above reads E and F of this row,
            // so it must stay at eSum.
            foreach (int c in new[] { 5, 6, 7, 10 })
                ws.Cell(eSum, c).FormulaA1 = a.Equipment.Count == 0 ? "0" : $"SUM({Col(c)}{e0}:{Col(c)}{eLast})";
            ws.Row(eSum).Style.Font.Bold = true;
            r = eSum + 1;
            Box(ws, tS, eSum, SheetHeader.Length);
            ws.Range(tS + 1, 5, eSum, 7).Style.NumberFormat.Format = "#,##0";
            ws.Range(tS + 1, 8, eSum, 8).Style.NumberFormat.Format = "0.000";
            ws.Range(tS + 1, 9, eSum, 9).Style.NumberFormat.Format = "0.00";
            ws.Range(tS + 1, 10, eSum, 10).Style.NumberFormat.Format = "#,##0";

            // The split warning is written first, and any identical text in res.Warnings is
            // skipped so it does not appear twice.
            if (res.Split.Warning.Length > 0)
                ws.Cell(r++, 1).Value = "⚠ " + res.Split.Warning;
            foreach (var w in res.Warnings.Where(w => w != res.Split.Warning))
                ws.Cell(r++, 1).Value = "⚠ " + w;

            r += 2;
            // The signature titles go in columns B, E and H, with the names five rows below them.
            var cols = new[] { 2, 5, 8 };
            for (int i = 0; i < 3; i++)
            {
                ws.Cell(r, cols[i]).Value = SignTitles[i];
                ws.Cell(r, cols[i]).Style.Font.Bold = true;
                ws.Cell(r + 5, cols[i]).Value = a.Signers.Names[i];
            }
            ws.Columns().AdjustToContents();
            ws.Column(1).Width = 6;
            // Column B is auto-fitted but kept between 30 and 60 character widths.
            ws.Column(2).Width = Math.Min(Math.Max(ws.Column(2).Width, 30), 60);
        }

        /// <summary>
        /// Turns a 1-based column number into its letter, e.g. 5 → "E", for building the SUM
        /// ranges.
        /// </summary>
        private static string Col(int c) => ClosedXML.Excel.XLHelper.GetColumnLetterFromNumber(c);

        // ---------------- biên bản ----------------

        private static void Minutes(ClosedXML.Excel.IXLWorksheet ws, AcceptanceRecord a, AcceptanceResult res)
        {
            // The fixed widths lay out five columns, A to E, that the merged paragraphs and the
            // item table span.
            ws.Column(1).Width = 6; ws.Column(2).Width = 52; ws.Column(3).Width = 12; ws.Column(4).Width = 18; ws.Column(5).Width = 26;
            ws.Cell(1, 1).Value = "CÔNG TY ............"; ws.Range(1, 1, 1, 2).Merge().Style.Font.Bold = true;
            ws.Cell(1, 4).Value = "CỘNG HÒA XÃ HỘI CHỦ NGHĨA VIỆT NAM"; ws.Range(1, 4, 1, 5).Merge().Style.Font.Bold = true;
            ws.Cell(2, 4).Value = "Độc lập - Tự do - Hạnh phúc"; ws.Range(2, 4, 2, 5).Merge().Style.Font.Italic = true;
            ws.Cell(4, 1).Value = "BIÊN BẢN NGHIỆM THU KHỐI LƯỢNG XÚC BỐC, VẬN CHUYỂN ĐẤT ĐÁ BÓC";
            ws.Range(4, 1, 4, 5).Merge(); ws.Cell(4, 1).Style.Font.Bold = true; ws.Cell(4, 1).Style.Font.FontSize = 14;
            ws.Cell(5, 1).Value = a.PeriodName + (a.Site.Trim().Length > 0 ? " — Công trường: " + a.Site.Trim() : "");
            ws.Range(5, 1, 5, 5).Merge();
            // Centres both heading blocks as well as the title and period lines.
            foreach (int hr in new[] { 4, 5, 1, 2 })
                ws.Row(hr).Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            int row = 7;
            // Each paragraph fills merged A:E with wrapping and advances the shared row counter;
            // text longer than 110 characters gets a 30-point row instead of 16.
            void Para(string s) { ws.Cell(row, 1).Value = s; ws.Range(row, 1, row, 5).Merge().Style.Alignment.WrapText = true; ws.Row(row).Height = s.Length > 110 ? 30 : 16; row++; }
            Para("Căn cứ Thông tư số 34/2018/TT-BCT ngày 11/10/2018 của Bộ Công Thương quy định việc nghiệm thu, kiểm tra khối lượng đất đá bóc trong khai thác than bằng phương pháp lộ thiên;");
            Para($"Căn cứ thiết kế mỏ, kế hoạch năm {a.Year} đã được phê duyệt; tài liệu cơ lý đá của mỏ;");
            Para($"Căn cứ số liệu đo đạc cập nhật ngày {a.MeasureDate:dd/MM/yyyy} và bảng tính khối lượng kèm theo.");
            row++;
            Para("Hôm nay, ngày ..... tháng ..... năm ........, tại ......................................, chúng tôi gồm:");
            // Board members with blank names get a dotted line to fill in by hand.
            foreach (var s in a.Board)
                Para("   - " + s.Title + ": " + (s.Name.Trim().Length > 0 ? s.Name.Trim() : ".............................................."));
            Para($"Đã tiến hành nghiệm thu khối lượng xúc bốc, vận chuyển đất đá bóc {a.PeriodName.ToLowerInvariant()} (số liệu tính đến hết ngày {a.PeriodEnd:dd/MM/yyyy}) như sau:");
            row++;
            int tS = row;
            Head(ws, row++, new[] { "STT", "Nội dung", "Đơn vị", "Khối lượng", "Ghi chú" });
            // Rounds to whole m³; a null value leaves the cell blank but still formatted.
            void Item(string no, string text, string unit, double? v, string note)
            {
                ws.Cell(row, 1).Value = no; ws.Cell(row, 2).Value = text; ws.Cell(row, 3).Value = unit;
                if (v != null) ws.Cell(row, 4).Value = Math.Round(v.Value, 0);
                ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
                ws.Cell(row, 5).Value = note;
                row++;
            }
            Item("1", "Đất đá bóc nghiệm thu kỳ này" + (a.Classified ? " (trong kế hoạch năm)" : ""), "m³", res.PeriodRock, "Điều 4, 11");
            // Sub-items 1.1, 1.2 … take each equipment's volume from res.Split.Volumes at the same
            // index.
            for (int i = 0; i < a.Equipment.Count; i++)
            {
                var e = a.Equipment[i];
                Item($"1.{i + 1}", "   - " + e.Name + (e.Bench.Length > 0 ? " (" + e.Bench + ")" : ""), "m³", res.Split.Volumes[i], e.Separate ? "Khu riêng" : "Chia theo thống kê");
            }
            // The haulage line appears only when total tonne-km is positive, and the numbering of
            // the following item shifts between 2 and 3 to match.
            if (res.TonneKm.Sum() > 0)
                Item("2", "Khối lượng vận chuyển đất đá bóc", "tấn.km", res.TonneKm.Sum(), $"DLgq {res.Density:0.000} t/m³");
            Item(res.TonneKm.Sum() > 0 ? "3" : "2", "Bùn moong (nếu có)", "m³", null, "");
            Box(ws, tS, row - 1, 5);
            row++;
            Para("Kết luận: Các bên thống nhất khối lượng nghiệm thu nêu trên. Biên bản lập thành ..... bản có giá trị như nhau, mỗi bên giữ ..... bản.");
            row += 2;

            // Signature slots run three per band in column B, merged C:D and column E, and each
            // band is eight rows tall; e.g. the fifth member (i = 4) lands in the second band, in
            // C:D.
            var positions = new[] { (2, 2), (3, 4), (5, 5) };
            for (int i = 0; i < a.Board.Count; i++)
            {
                int rr = row + (i / 3) * 8;
                var (c0, c1) = positions[i % 3];
                void Slot(int slotRow, string text, bool bold)
                {
                    var rg = ws.Range(slotRow, c0, slotRow, c1);
                    if (c1 > c0) rg.Merge();
                    rg.FirstCell().Value = text; rg.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center; rg.Style.Alignment.WrapText = true; rg.Style.Font.Bold = bold;
                }
                Slot(rr, a.Board[i].Title, true);
                // Only the last board member gets the sign-and-seal note under the title; names
                // are placed six rows below their titles.
                if (i == a.Board.Count - 1) Slot(rr + 1, "(Ký tên, đóng dấu)", false);
                Slot(rr + 6, a.Board[i].Name, false);
            }
        }

        // ---------------- helpers ----------------

        private static void Head(ClosedXML.Excel.IXLWorksheet ws, int row, string[] h)
        {
            // The header row spans as many columns as the array has entries, starting at column A.
            for (int c = 0; c < h.Length; c++) ws.Cell(row, c + 1).Value = h[c];
            var rg = ws.Range(row, 1, row, h.Length);
            rg.Style.Font.Bold = true;
            rg.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#DDE6F0");
            rg.Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Center;
            rg.Style.Alignment.WrapText = true;
        }

        private static void Box(ClosedXML.Excel.IXLWorksheet ws, int r0, int r1, int cols)
        {
            // Applies thin inside and outside borders over rows r0..r1 and columns 1..cols.
            var rg = ws.Range(r0, 1, r1, cols);
            rg.Style.Border.InsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
            rg.Style.Border.OutsideBorder = ClosedXML.Excel.XLBorderStyleValues.Thin;
        }
    }
}
