/*
 * Keeps one volume check set per drawing as JSON in a named drawing dictionary. The three signer
 * names are kept in machine-wide settings, so every drawing shares them. Load falls back to a new
 * set carrying those saved signers. Save stamps the time, writes the set under one key and writes
 * the signers back. InsertTable and WriteExcel both evaluate every row with
 * VolumeAcceptance.Evaluate and lay out the same nine columns: one draws into the drawing with a
 * signature block below, the other builds a worksheet where difference and percent are live
 * formulas.
 */
namespace DraneVik.Plugin.Features.OpenPit
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.Geometry;
    using DraneVik.Plugin.Core;
    using DraneVik.Plugin.Core.Excel;
    using DraneVik.Plugin.Features.OpenPit.Logic;
    using ClosedXML.Excel;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Lưu bộ đối chiếu ZALDELIA_LOTHIEN_DOICHIEU trong DWG (lưu cùng bản vẽ); bảng cho Word + chân ký lưu máy.
    /// </summary>
    public static class VolumeCheckService
    {
        /// <summary>Từ điển DWG cũ của bảng đối chiếu lộ thiên — giữ tên như hợp đồng dữ liệu để mở được bản cũ.</summary>
        public const string Dict = "ZALDELIA_LOTHIEN_DOICHIEU";

        /// <summary>Đọc bảng đối chiếu từ từ điển của bản vẽ; thiếu thì tạo mặc định kèm người ký lưu máy.</summary>
        public static VolumeCheckSet Load(Autodesk.AutoCAD.DatabaseServices.Database db)
        {
            // Only the first listed entry is read, and Save always writes under the one key
            // "last". A drawing with no stored set gets a new set whose signers come from machine
            // settings rather than from any drawing.
            return DwgJsonStore.List<VolumeCheckSet>(db, Dict).FirstOrDefault()
                ?? new VolumeCheckSet { Signers = LoadSigners() };
        }

        /// <summary>Ghi bảng đối chiếu vào từ điển của bản vẽ và lưu người ký ra máy.</summary>
        public static void Save(Autodesk.AutoCAD.DatabaseServices.Database db, VolumeCheckSet s)
        {
            // The timestamp is set on the passed object before it is stored, so the caller's set
            // also carries the new save time.
            s.Saved = DateTime.Now;
            DwgJsonStore.Save(db, Dict, "last", s);
            // Signers are written to machine settings on every save, so the signers of the last
            // saved drawing become the default for any drawing that has no stored set yet.
            SaveSigners(s.Signers);
        }

        /// <summary>Người ký lưu máy (mọi bản vẽ dùng chung): SettingsStore "kyten".</summary>
        public static VolumeSigners LoadSigners() => SettingsStore.Load<VolumeSigners>("kyten");

        /// <summary>Ghi người ký lưu máy (áp luôn cho mọi bản vẽ sau này).</summary>
        public static void SaveSigners(VolumeSigners s) => SettingsStore.Save("kyten", s);

        /// <summary>Header bảng đối chiếu — Hạng mục … Căn cứ.</summary>
        public static string[] Header => new[] { "Hạng mục", "Cách đối chiếu", "Số đã tính (m³)",
            "Số kiểm tra / thống kê (m³)", "Chênh (m³)", "Chênh (%)", "Cho phép (%)", "Kết luận", "Căn cứ" };

        /// <summary>Dòng bảng cho Excel/Word (cùng nội dung với bảng trong bản vẽ).</summary>
        public static List<string[]> Rows(IEnumerable<VolumeCheckResult> results) => results.Select(r => new[]
        {
            r.Row.Item + (r.Row.Coal ? " (than)" : ""), VolumeAcceptance.KindName(r.Row.Kind)
                + (r.Row.Kind == VolumeCheckKind.MultiYear ? $", {r.Row.Years} năm" : ""),
            VolumeService.N(r.Row.Computed), VolumeService.N(r.Row.Reference), VolumeService.N(r.Diff),
            double.IsNaN(r.DiffPercent) ? "" : r.DiffPercent.ToString("+0.00;-0.00", VolumeService.Num),
            "±" + r.LimitPercent.ToString("0.##", VolumeService.Num), r.Verdict,
            r.Clause.Replace("TCVN 10673:2015 ", ""),
        }).ToList();

        /// <summary>Vẽ bảng đối chiếu + chân ký lên bản vẽ tại điểm chèn.</summary>
        public static void InsertTable(Document doc, VolumeCheckSet set, Point3d at, double h)
        {
            // Results are recomputed from the stored rows on every insert and are not read back
            // from the set.
            var results = set.Rows.Select(VolumeAcceptance.Evaluate).ToList();
            // A blank title leaves only the fixed heading and clause; otherwise the trimmed title
            // is added in upper case. Title must not be null, because Trim is called on it.
            var title = "BẢNG ĐỐI CHIẾU KHỐI LƯỢNG" + (set.Title.Trim().Length > 0 ? " — " + set.Title.Trim().ToUpperInvariant() : "")
                + " (TCVN 10673:2015 MỤC 5.2.4)";
            // The returned value is taken as the drawn table's height, so the signature block can
            // start below it.
            double height = VolumeService.InsertTable(doc, at, title, Header, Rows(results), h, "KL-BANG");
            // Signer titles sit three text heights below the table bottom, and Z is forced to 0.
            // For example, with at.Y = 1000, a table 120 high and h = 2.5, titles go at Y = 1000 −
            // 120 − 7.5 = 872.5.
            InsertSigners(doc, set.Signers, new Point3d(at.X, at.Y - height - h * 3, 0), h, "KL_KY");
        }

        /// <summary>3 ô ký: chức danh (trên) + tên (dưới, chừa chỗ ký) — 3 cột 28 cao chữ mỗi ô.</summary>
        public static void InsertSigners(Document doc, VolumeSigners s, Point3d at, double h, string tag = "KL_KY")
        {
            // The document stays locked until the helper for this tag has been disposed, because
            // the helper's using block is nested inside the lock's.
            using (doc.LockDocument())
            using (var dh = new DrawHelper(doc.Database, tag))
            {
                // Each signer column is 28 text heights wide; with h = 2.5 that is 70 units.
                double colWidth = h * 28;
                for (int col = 0; col < 3; col++)
                {
                    // Text is centred on its column's middle. For column 1 with h = 2.5, x = at.X
                    // + 70 × 1.5 = at.X + 105.
                    double x = at.X + colWidth * (col + 0.5);
                    dh.Text(VolumeSigners.Titles[col], x, at.Y, h, "KL-BANG", Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter,
                        Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextBase);
                    // A blank name leaves only the title. Names needs at least three non-null
                    // entries, or indexing or Trim fails.
                    if (s.Names[col].Trim().Length > 0)
                    {
                        // The name sits nine text heights under the title, leaving a gap for a
                        // handwritten signature.
                        dh.Text(s.Names[col].Trim(), x, at.Y - h * 9, h, "KL-BANG", Autodesk.AutoCAD.DatabaseServices.TextHorizontalMode.TextCenter,
                            Autodesk.AutoCAD.DatabaseServices.TextVerticalMode.TextBase);
                    }
                }
                dh.Commit();
            }
        }

        /// <summary>Sheet ZALDELIA: bảng đối chiếu + giải thích giới hạn + 3 ô ký (tên in sẵn).</summary>
        public static void WriteExcel(string path, VolumeCheckSet set)
        {
            using (var wb = new XLWorkbook())
            {
                var ws = wb.AddWorksheet("Đối chiếu");
                ws.Cell(1, 1).Value = "ZALDELIA CAD";
                ws.Cell(2, 1).Value = "BẢNG ĐỐI CHIẾU KHỐI LƯỢNG" + (set.Title.Trim().Length > 0 ? " — " + set.Title.Trim() : "");
                ws.Cell(2, 1).Style.Font.Bold = true;
                ws.Cell(2, 1).Style.Font.FontSize = 14;
                // The printed date is the export time, not the set's Saved value.
                ws.Cell(3, 1).Value = $"Căn cứ: TCVN 10673:2015 Trắc địa mỏ, điều 5.2.4.6 – 5.2.4.10 · Ngày {DateTime.Now:dd/MM/yyyy}";
                // headerRow remembers where the table starts, so borders and number formats can
                // later span from the header to the last data row.
                int row = 5, headerRow = row;
                var head = Header;
                for (int c = 0; c < head.Length; c++) ws.Cell(row, c + 1).Value = head[c];
                var headerR = ws.Range(row, 1, row, head.Length);
                headerR.Style.Font.Bold = true;
                headerR.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDE6F0");
                headerR.Style.Alignment.WrapText = true;
                row++;
                foreach (var r in set.Rows.Select(VolumeAcceptance.Evaluate))
                {
                    ws.Cell(row, 1).Value = r.Row.Item + (r.Row.Coal ? " (than)" : "");
                    ws.Cell(row, 2).Value = VolumeAcceptance.KindName(r.Row.Kind)
                        + (r.Row.Kind == VolumeCheckKind.MultiYear ? $", {r.Row.Years} năm" : "");
                    // The computed and reference volumes are rounded to one decimal here. Columns
                    // E and F work from these rounded cells, not from the evaluated difference.
                    ws.Cell(row, 3).Value = Math.Round(r.Row.Computed, 1);
                    ws.Cell(row, 4).Value = Math.Round(r.Row.Reference, 1);
                    // These formulas are relative to the row, so the difference stays live if the
                    // figures are edited. For row 6 this writes D6-C6.
                    ws.Cell(row, 5).FormulaA1 = $"D{row}-C{row}";
                    // A zero computed volume leaves the cell empty instead of raising a division
                    // error.
                    ws.Cell(row, 6).FormulaA1 = $"IF(C{row}=0,\"\",E{row}/C{row}*100)";
                    ws.Cell(row, 7).Value = Math.Round(r.LimitPercent, 2);
                    ws.Cell(row, 8).Value = r.Verdict;
                    // Unlike Rows, this keeps the full clause text and appends the note.
                    ws.Cell(row, 9).Value = r.Clause + " — " + r.Note;
                    // Only a failing verdict is set in bold red.
                    if (r.Pass == false) ws.Cell(row, 8).Style.Font.SetFontColor(XLColor.Red).Font.SetBold();
                    row++;
                }
                // row already points one past the last data row, hence row − 1. With no rows, the
                // range covers just the header.
                var tableRange = ws.Range(headerRow, 1, row - 1, head.Length);
                tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                // Columns C–E get thousands grouping, which hides the one-decimal rounding on
                // screen; F–G show two decimals.
                ws.Range(headerRow + 1, 3, row - 1, 5).Style.NumberFormat.Format = "#,##0";
                ws.Range(headerRow + 1, 6, row - 1, 7).Style.NumberFormat.Format = "0.00";
                row++;
                ws.Cell(row++, 1).Value = "Hạn sai kiểm tra trực tiếp theo khối lượng: < 20 000 m³ 12 %; 20 000 – 50 000 m³ 8 %; 50 000 – 200 000 m³ 4 %; 200 000 – 500 000 m³ 3 %; 500 000 – 2 triệu m³ 2 %; > 2 triệu m³ 1 %. Gián tiếp: chia √2; tổng nhiều năm: nhân √n. Số thống kê: đất đá ±3,0 %, than ±1,5 %.";
                // Signers start after a second blank row, and the next-row value that WriteSigners
                // returns is not used here.
                WriteSigners(ws, row + 1, set.Signers);
                ws.Columns().AdjustToContents();
                // Auto-fit can make the basis column very wide, so its width is capped at 60.
                ws.Column(9).Width = Math.Min(ws.Column(9).Width, 60);
                XlKit.Save(wb, path);
            }
        }

        /// <summary>Ghi 3 ô ký xuống sheet tại hàng chỉ định; trả hàng kế tiếp sau khối ký.</summary>
        public static int WriteSigners(IXLWorksheet ws, int row, VolumeSigners s)
        {
            // The three signer blocks go in columns A, D and G, spread across the nine table
            // columns.
            var cols = new[] { 1, 4, 7 };
            for (int i = 0; i < 3; i++)
            {
                ws.Cell(row, cols[i]).Value = VolumeSigners.Titles[i];
                ws.Cell(row, cols[i]).Style.Font.Bold = true;
                // Names go five rows under the titles, which leaves room to sign.
                ws.Cell(row + 5, cols[i]).Value = s.Names[i];
            }
            // For example, titles at row 20 put names at row 25, and the method returns 27.
            return row + 7;
        }
    }
}
