/*
 * Builds the recalculation workbook from a SourcePlan with three sheets. The first sheet lists
 * each drawing point beside its recalculated position, then a note column and the basis text. The
 * second lists the station rows supplied by the caller. The third is a per-book edit journal.
 * Write is the single entry point. Journal, Describe and Note are public, so other code can reuse
 * the same wording. Head gives every sheet the same header style.
 */
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.Survey.Logic;
using ClosedXML.Excel;
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey {

    /// <summary>Xuất kết luận kiểm tra sang Excel — kèm lời văn và công thức, để trao cho người phát hoặc đối chiếu với máy.</summary>
    public static class SourceExcel {

        /// <summary>
        /// Written as plain lines under the point table, one line per cell in column 1.
        /// </summary>
        public static readonly string[] Basis = [
            "Căn cứ: TCVN 10673:2015 Trắc địa mỏ (Bộ Khoa học và Công nghệ công bố).",
            "  Điều 13.1, 13.2: số liệu đo ghi vào sổ / tệp gốc, nghiêm cấm sửa tệp số liệu gốc — ZALDELIA lưu sổ gốc nguyên vẹn trong bản vẽ, mọi sửa ghi riêng (trước → sau, ngày, người).",
            "  Bảng 7, điều 4.2.1.11 – 4.2.1.12: hạn sai đo góc; điều 4.2.1.14 – 4.2.1.15: đo cạnh; điều 5.1.3.8 – 5.1.3.9: độ cao lượng giác mỏ lộ thiên.",
            "  Điều 5.2.2.2, 5.2.2.4: độ chính xác và mật độ điểm đo vẽ địa hình mỏ lộ thiên.",
            "Công thức (toạ độ cực, như hộp Sổ đo):",
            "  ω = α(T → ĐH) − Hz(ĐH)   — phương vị vạch 0 của bàn độ; α(T → ĐH) tính từ toạ độ trạm T và điểm định hướng ĐH, hoặc phương vị đặt trên máy ghi trong tệp.",
            "  α = Hz + ω;   D = S·sin Z;   X = X_T + D·cos α;   Y = Y_T + D·sin α",
            "  H = H_T + S·cos Z + i − v + (1 − k)·D² / 2R",
            "  Ký hiệu: X = Bắc, Y = Đông; Hz số đọc bàn độ ngang (trung bình thuận – đảo); Z góc thiên đỉnh (đã trừ MO); S cạnh nghiêng; D cạnh bằng;",
            "  i cao máy; v cao gương; k hệ số khúc xạ (mặc định 0,13 hoặc theo tệp); R = 6 371 000 m.",
            "Toạ độ trạm lấy theo thứ tự: danh mục mốc của bản vẽ → toạ độ ghi trong tệp. Điểm chi tiết do chính sổ ghi vào danh mục không dùng để định hướng lại.",
            "Định hướng: tệp ghi phương vị định hướng → giữ phương vị (đổi toạ độ trạm chỉ tịnh tiến); tệp chỉ ghi điểm định hướng → tính lại phương vị từ toạ độ."
        ];

        public static void Write(string path, SourcePlan plan, SourceThresholds t, IEnumerable<(string Book, string Station, string X, string Y, string H, string I, string Bs, string Omega, string Rule)> stations) {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Tính lại");
            ws.Cell(1, 1).Value = "BẢNG TÍNH LẠI ĐIỂM COS THEO NGUỒN ĐO";
            ws.Cell(1, 1).Style.Font.Bold = true;
            // Thresholds use the current culture's decimal separator, so the caption matches the
            // user's locale.
            ws.Cell(2, 1).Value = $"Lập ngày {System.DateTime.Now:dd/MM/yyyy HH:mm}; ngưỡng cảnh báo ΔXY > {t.MaxXY.ToString("0.###", CultureInfo.CurrentCulture)} m, ΔZ > {t.MaxZ.ToString("0.###", CultureInfo.CurrentCulture)} m.";

            string[] cols = ["Điểm", "Trạm", "Sổ đo", "X cũ", "Y cũ", "Z cũ", "X mới", "Y mới", "Z mới", "ΔXY (m)", "ΔZ (m)", "Ghi chú"];
            int r = 4; Head(ws, r++, cols);

            // Rows are ordered by station, then by target, using natural order, so "P2" comes
            // before "P10".
            foreach (var it in plan.Items.OrderBy(i => i.S.Station, NaturalComparer.Instance).ThenBy(i => i.S.Target, NaturalComparer.Instance)) {
                ws.Cell(r, 1).Value = it.S.Target;
                ws.Cell(r, 2).Value = it.S.Station;
                ws.Cell(r, 3).Value = it.BookName;
                // The old columns put drawing Y under survey X (north) and drawing X under survey
                // Y (east), matching the new columns, which take N then E.
                ws.Cell(r, 4).Value = System.Math.Round(it.P.Y, 3);
                ws.Cell(r, 5).Value = System.Math.Round(it.P.X, 3);
                // A point flagged as missing height shows "?" instead of its drawing Z, which
                // would be meaningless.
                if (it.P.Link.State == SourceState.NoHeight) {
                    ws.Cell(r, 6).Value = "?";
                } else {
                    ws.Cell(r, 6).Value = System.Math.Round(it.P.Z, 3); 
                }
                // New coordinates and differences are filled only for solved points; for those, N
                // and E are assumed non-null.
                if (it.S.Ok) {
                    ws.Cell(r, 7).Value = System.Math.Round(it.S.N!.Value, 3);
                    ws.Cell(r, 8).Value = System.Math.Round(it.S.E!.Value, 3);
                    if (it.S.H != null) ws.Cell(r, 9).Value = System.Math.Round(it.S.H.Value, 3);
                    ws.Cell(r, 10).Value = System.Math.Round(it.C.DXY, 3);
                    // ΔZ is shown only when both the difference and the new height exist;
                    // otherwise the cell stays blank.
                    if (it.C.DZ != null && it.S.H != null) ws.Cell(r, 11).Value = System.Math.Round(it.C.DZ.Value, 3);
                }
                ws.Cell(r, 12).Value = Note(it, t);
                // The whole row turns dark orange when the change exceeds either threshold.
                if (it.C.Exceeds(t)) ws.Row(r).Style.Font.FontColor = XLColor.DarkOrange;
                r++;
            }
            // Leaves one empty row between the table and the basis text.
            r++;
            foreach (var b in Basis) ws.Cell(r++, 1).Value = b;
            ws.Columns(1, 11).AdjustToContents();

            var ts = wb.AddWorksheet("Trạm");
            Head(ts, 1, ["Sổ đo", "Trạm", "X", "Y", "H", "Cao máy", "Điểm định hướng", "ω (phương vị vạch 0)", "Cách định hướng"]);
            int tr = 2;
            foreach (var s in stations) {
                // Every station cell is written as text, and a null value becomes an empty cell.
                var v = new object[] { s.Book, s.Station, s.X, s.Y, s.H, s.I, s.Bs, s.Omega, s.Rule };
                for (int i = 0; i < v.Length; i++) ts.Cell(tr, i + 1).Value = v[i]?.ToString() ?? "";
                tr++;
            }
            ts.Columns().AdjustToContents();

            var js = wb.AddWorksheet("Nhật ký");
            Head(js, 1, ["Sổ đo", "Thời gian", "Người", "Nội dung"]);
            int jr = 2;
            // Journal rows are grouped by book, in the plan's book order, and sorted by time
            // within each book.
            foreach (var b in plan.Books.Values)
                foreach (var (x, by, text) in Journal(b)) {
                    js.Cell(jr, 1).Value = b.Name; js.Cell(jr, 2).Value = x.ToString("dd/MM/yyyy HH:mm"); js.Cell(jr, 3).Value = by; js.Cell(jr, 4).Value = text; jr++;
                }
            js.Columns(1, 3).AdjustToContents();

            XlKit.Save(wb, path);
        }

        /// <summary>
        /// Merges structured edits, rendered through Describe, with the free-text log into one
        /// time-ordered list. OrderBy is stable, so on equal timestamps an edit stays ahead of a
        /// log entry.
        /// </summary>
        public static IEnumerable<(System.DateTime At, string By, string Text)> Journal(SourceBook b) => b.Edits.Select(e => (e.At, e.By, Describe(e))).Concat(b.Log.Select(l => (l.At, l.By, l.Text))).OrderBy(x => x.At);

        /// <summary>
        /// Setup is zero-based and shown plus one, so Setup 0 reads "Lần đặt máy 1". The point part
        /// is left out when Target is empty.
        /// </summary>
        public static string Describe(SourceEdit e) => $"Lần đặt máy {e.Setup + 1}{(e.Target.Length > 0 ? $", điểm {e.Target}" : "")}: {SourceFields.Label(e.Field)} {Show(e.Field, e.Old)} → {Show(e.Field, e.New)}";
        /// <summary>
        /// The flag fields show "1" as "có" and anything else as "không". PhuongViDH is shown in
        /// degree-minute-second form when it parses as a number, otherwise as raw text. Any empty
        /// value shows as "(trống)".
        /// </summary>
        static string Show(string field, string v) => field == "Bo" || field == "DHTheoToaDo" ? v == "1" ? "có" : "không" : field == "PhuongViDH" && SourceRecalc.Num(v) is { } d ? Angle.ToDms(d, 1) : v.Length > 0 ? v : "(trống)";

        /// <summary>
        /// An unsolved point gets only its problem text. A solved point gets its non-empty flags
        /// joined by "; ", so the note can be empty.
        /// </summary>
        public static string Note(SourcePlanItem it, SourceThresholds t) {
            if (!it.S.Ok) return "Không tính được: " + it.S.Problem;
            return string.Join("; ", new[] {
                it.C.Exceeds(t) ? "VƯỢT NGƯỠNG — kiểm lại trạm / điểm định hướng" : "",
                it.HandMoved ? "điểm đã dời tay" : "",
                it.NoHeight ? "thiếu cao độ (cao máy / cao gương / H trạm)" : "",
                !string.Equals(it.S.Target, it.P.Stt, System.StringComparison.OrdinalIgnoreCase) ? $"đổi tên {it.P.Stt} → {it.S.Target}" : ""
            }.Where(s => s.Length > 0));
        }

        /// <summary>
        /// Fills the header cells from column 1, bolds the row, and greys only as many columns as
        /// there are headers.
        /// </summary>
        static void Head(IXLWorksheet ws, int row, string[] h) {
            for (int i = 0; i < h.Length; i++) ws.Cell(row, i + 1).Value = h[i];
            ws.Row(row).Style.Font.Bold = true;
            ws.Range(row, 1, row, h.Length).Style.Fill.BackgroundColor = XLColor.LightGray;
        }
    }
}
