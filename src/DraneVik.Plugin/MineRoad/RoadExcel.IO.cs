/*
 * Builds the whole workbook for one road result and saves it to path. A summary sheet comes first.
 * Three sheets are then filled through Sheet from RoadDrawer's headers and rows. A hand-built
 * volume sheet follows, with per-row areas, segment volumes and SUM totals, then the checks sheet
 * and a sheet of standard clauses. Nothing reaches disk until every sheet is built, so an
 * exception midway leaves no file at path.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.MineRoad.Logic;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraneVik.Plugin.Features.MineRoad {
    public static partial class RoadExcel {
        public static void Write(string path, RoadResult r) {
            var d = r.Design;
            // The workbook is disposed when Write returns, including when Save throws.
            using var wb = new XLWorkbook();
            var info = wb.AddWorksheet("Tổng hợp");
            info.Cell(1, 1).Value = "TUYẾN ĐƯỜNG MỎ — " + d.Name.ToUpperInvariant();
            info.Cell(1, 1).Style.Font.Bold = true;
            info.Cell(1, 1).Style.Font.FontSize = 14;
            var rows = new List<(string, string)> {
                ("Mẫu đường", d.Preset),
                ("Loại đường", RoadStandard.ClassName(d.Class) + ", địa hình " + RoadStandard.TerrainName(d.Terrain)),
                ("Tốc độ thiết kế (km/h)", d.Speed.ToString("0.##", Inv)),
                ("Số làn", d.Lanes.ToString(Inv)),
                ("Xe thiết kế", $"{d.Vehicle.Name}: rộng {d.Vehicle.Width:0.##} m, lốp {d.Vehicle.Tire:0.##} m, R quay {d.Vehicle.TurnRadius:0.##} m"),
                ("Chiều dài tuyến (m)", r.Alignment.Length.ToString("0.00", Inv)),
                ("Lý trình", Stationing.Format(r.Alignment.StartStation, 2) + " → " + Stationing.Format(r.Alignment.EndStation, 2)),
                ("Số đường cong / số cọc", $"{r.Alignment.Curves.Count} / {r.Stakes.Count}"),
                ("Đào nền (m³)", r.Volume.Cut.ToString("0.0", Inv)),
                ("Đắp nền (m³)", r.Volume.Fill.ToString("0.0", Inv)),
                ("Đào rãnh (m³)", r.Volume.Ditch.ToString("0.0", Inv)),
                ("Đắp bờ an toàn (m³)", r.Volume.Berm.ToString("0.0", Inv)),
                ("Công thức khối lượng", RoadVolumeTable.MethodName(r.Volume.Method)),
                ("Kiểm tra", $"{r.Checks.Count(c => !c.Ok)} chỗ không đạt / {r.Checks.Count} chỉ tiêu"),
            };
            // Key/value pairs start at row 3, leaving row 2 blank under the title. The notes
            // continue directly below the last pair.
            int rErr = 3;
            foreach (var (k, v) in rows) { info.Cell(rErr, 1).Value = k; Set(info.Cell(rErr, 2), v); rErr++; }
            foreach (var note in r.Notes) info.Cell(rErr++, 1).Value = "⚠ " + note;
            info.Column(1).Width = 28;
            info.Column(2).Width = 70;

            Sheet(wb, "Yếu tố cong", RoadDrawer.CurveHeaderOf(r), RoadDrawer.CurveRows(r));
            Sheet(wb, "Cắm cong", RoadDrawer.StakeoutHeader, RoadDrawer.StakeoutRows(r));
            Sheet(wb, "Toạ độ cọc", RoadDrawer.StakeHeader, RoadDrawer.StakeRows(r));

            var vol = wb.AddWorksheet("Khối lượng");
            var head = RoadDrawer.VolumeHeaderOf(r.Volume);
            vol.HeaderRow(1, head);
            int r0 = 2;
            for (int i = 0; i < r.Volume.Rows.Count; i++) {
                var row = r.Volume.Rows[i];
                int y = r0 + i;
                vol.Cell(y, 1).Value = row.Stake;
                vol.Cell(y, 2).Value = Stationing.Format(row.Station, 2);
                // The first row is the start of the run. It gets areas but no distance and no
                // volumes, because each volume covers the segment from the previous row to this
                // one.
                if (i > 0) vol.Cell(y, 3).Value = Math.Round(row.Distance, 3);
                vol.Cell(y, 4).Value = Math.Round(row.Cut, 3);
                vol.Cell(y, 5).Value = Math.Round(row.Fill, 3);
                vol.Cell(y, 6).Value = Math.Round(row.Ditch, 3);
                vol.Cell(y, 7).Value = Math.Round(row.Berm, 3);
                if (i == 0) continue;
                var vvals = new[] { row.VCut, row.VFill, row.VDitch, row.VBerm };
                for (int k = 0; k < 4; k++) {
                    // With the end-area method each volume in columns 8–11 is a live formula using
                    // the matching area in columns 4–7. It is the mean of the previous and current
                    // areas times the distance in column C. For example, areas 10 and 20 over 20 m
                    // give (10+20)/2*20 = 300. Other methods write the precomputed volume,
                    // rounded.
                    if (r.Volume.Method == OpenPit.Logic.SectionVolumeMethod.Average)
                        vol.Cell(y, 8 + k).FormulaA1 = $"({XlKit.Col(4 + k)}{y - 1}+{XlKit.Col(4 + k)}{y})/2*C{y}";
                    else vol.Cell(y, 8 + k).Value = Math.Round(vvals[k], 2);
                }
            }
            // Columns from 12 onward are optional. When HasStrip is set they hold a strip area and
            // strip volume pair, then one volume column per layer, so c0 moves past the pair.
            int c0 = 12;
            if (r.Volume.HasStrip) {
                for (int i = 0; i < r.Volume.Rows.Count; i++) {
                    var row = r.Volume.Rows[i]; int y = r0 + i;
                    vol.Cell(y, c0).Value = Math.Round(row.Strip, 3);
                    if (i == 0) continue;
                    if (r.Volume.Method == OpenPit.Logic.SectionVolumeMethod.Average)
                        vol.Cell(y, c0 + 1).FormulaA1 = $"({XlKit.Col(c0)}{y - 1}+{XlKit.Col(c0)}{y})/2*C{y}";
                    else vol.Cell(y, c0 + 1).Value = Math.Round(row.VStrip, 2);
                }
                c0 += 2;
            }
            for (int i = 0; i < r.Volume.LayerNames.Count; i++)
                for (int k = 1; k < r.Volume.Rows.Count; k++) {
                    var row = r.Volume.Rows[k];
                    // A row with fewer layer values than LayerNames gets 0 in the missing columns.
                    // Layers have no area column and no first-row entry.
                    vol.Cell(r0 + k, c0 + i).Value = i < row.VLayers.Length ? Math.Round(row.VLayers[i], 2) : 0.0;
                }
            int last = r0 + r.Volume.Rows.Count - 1;
            int tot = last + 1;
            vol.Cell(tot, 1).Value = "TỔNG";
            // The SUM ranges start at row r0, whose volume cells stay empty, so the totals add
            // segment volumes only.
            for (int c = 8; c <= 11; c++) vol.Cell(tot, c).FormulaA1 = $"SUM({XlKit.Col(c)}{r0}:{XlKit.Col(c)}{last})";
            // From column 12 on, every column is summed except column 12 itself when it holds
            // strip areas, since a sum of areas is not a volume.
            for (int c = 12; c <= head.Length; c++)
                if (c != 12 || !r.Volume.HasStrip)
                    vol.Cell(tot, c).FormulaA1 = $"SUM({XlKit.Col(c)}{r0}:{XlKit.Col(c)}{last})";
            vol.Row(tot).Style.Font.Bold = true;
            vol.Grid(1, tot, head.Length);
            // Areas and distances show two decimals, and volumes show a thousands separator and
            // one decimal. The stored values are unchanged.
            vol.Range(r0, 3, tot, 7).Style.NumberFormat.Format = "0.00";
            vol.Range(r0, 8, tot, 11).Style.NumberFormat.Format = "#,##0.0";
            int n = tot + 2;
            // The basis lines for the chosen method start one blank row below the totals.
            foreach (var line in RoadVolumeTable.Basis(r.Volume.Method, d.Vehicle.Tire, d.Template))
                vol.Cell(n++, 1).Value = line;
            vol.Columns(1, head.Length).AdjustToContents();
            vol.Column(1).Width = 14;

            // Ordering by Ok puts failing checks first, since false sorts before true.
            Sheet(wb, "Kiểm tra", new[] { "Vị trí", "Chỉ tiêu", "Thiết kế", "Giới hạn", "Căn cứ", "Kết luận", "Ghi chú" },
                r.Checks.OrderBy(c => c.Ok).Select(c => new[] {
                c.Where, c.Item, c.Value, c.Limit, c.Cite, c.Ok ? "Đạt" : "Không đạt", c.Note }).ToList());

            var rf = wb.AddWorksheet("Căn cứ");
            rf.HeaderRow(1, new[] { "Viện dẫn", "Nội dung", "Diễn giải", "Ghi chú" });
            int y2 = 2;
            foreach (var cl in MineRoadReferences.Clauses()) {
                rf.Cell(y2, 1).Value = cl.Cite;
                rf.Cell(y2, 2).Value = cl.Title;
                // Any formulas of a clause are appended to its text, joined by semicolons.
                rf.Cell(y2, 3).Value = cl.Text + (cl.Formulas.Count > 0 ? "  " + string.Join("; ", cl.Formulas.Select(f => f.Expr)) : "");
                rf.Cell(y2, 4).Value = cl.Note;
                y2++;
            }
            rf.Column(1).Width = 45;
            rf.Column(2).Width = 40;
            rf.Column(3).Width = 120;
            rf.Column(4).Width = 60;
            rf.Columns(1, 4).Style.Alignment.WrapText = true;
            // An IOException on save, such as a file held open in Excel, is rethrown as a
            // UserException naming the path.
            try { wb.Save(path); } catch (IOException ex) { throw new UserException($"Không ghi được {path} — " + "tệp đang mở trong Excel? (" + ex.Message + ")"); }
        }
    }
}
