/*
 * Stores longwall face records as JSON entries in the drawing and runs the interactive profile
 * command. The command can start from a picked profile entity, insert a seam section, or open the
 * face dialog. After the dialog, the drawing is brought in line with the edited list before saving
 * and, if requested, drawing. Drawing first computes results with Longwall.Compute, then places
 * them at a stored or newly picked insertion point. Text, CSV and xlsx imports all end in Longwall
 * parsing, while the template and result workbooks share one data-sheet writer. Tag and the tag
 * parsing in Run must agree on the "prefix + faceId|surveyId" format that links drawn objects to
 * their data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Survey
{
    /// <summary>
    /// Trắc dọc lò chợ theo TCVN 10673:2015. Số liệu lưu trong DWG (ZALDELIA_TD_LOCHO).
    /// </summary>
    public static class LongwallService
    {
        /// <summary>
        /// Key under which DwgJsonStore keeps the faces; List, Save and Delete all pass it, so
        /// faces saved under another key would not be listed.
        /// </summary>
        public const string Dict = "ZALDELIA_TD_LOCHO";
        /// <summary>
        /// Run uses an ordinal StartsWith on this prefix to recognise entities that belong to a
        /// drawn profile.
        /// </summary>
        public const string TagPrefix = "LOCHO:";
        /// <summary>
        /// ReadExcel looks for this sheet name, trimmed and case-insensitive, and falls back to the
        /// first sheet.
        /// </summary>
        public const string SheetData = "Số liệu đo";
        public const string SheetResult = "Kết quả";
        public const string SheetBasis = "Căn cứ";

        /// <summary>
        /// Column order matches the cell indices WriteExcel uses: 2 and 4 are step lengths, 3 and 5
        /// are running totals, 9 is the decimal angle, 10 is the formatted angle and 11 is the
        /// note.
        /// </summary>
        public static readonly string[] ResultHeader =
        {
            "Tên điểm", "KC lẻ nghiêng (m)", "Cộng dồn nghiêng (m)", "KC lẻ bằng (m)", "Cộng dồn bằng (m)",
            "Cao độ nền (m)", "Chiều cao khấu (m)", "Cao độ nóc (m)", "Góc dốc đoạn (độ)", "Góc dốc đoạn (° ')",
            "Ghi chú",
        };

        public const string TextFilter = "Số liệu lò chợ (*.txt;*.csv)|*.txt;*.csv|Tất cả (*.*)|*.*";

        /// <summary>
        /// Numbers are formatted and parsed with the invariant culture, so the decimal separator is
        /// always '.' whatever the regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Used here only to publish status text.
        /// </summary>
        private static SurveyController C => SurveyController.Instance;

        // ---- Lớp dữ liệu trong DWG ----

        public static List<LongwallFace> List(Database db)
            => DwgJsonStore.List<LongwallFace>(db, Dict).OrderBy(f => f.Name, NaturalComparer.Instance).ToList();

        public static void Save(Database db, LongwallFace f) => DwgJsonStore.Save(db, Dict, f.Id, f);

        public static void Delete(Database db, string id) => DwgJsonStore.Delete(db, Dict, id);

        /// <summary>
        /// For face id "f1" and survey id "s2" this yields "LOCHO:f1|s2"; Run strips the prefix and
        /// splits on '|' to recover both ids.
        /// </summary>
        public static string Tag(LongwallFace f, LongwallSurvey s) => TagPrefix + f.Id + "|" + s.Id;

        // ---- Lệnh trắc dọc lò chợ ----

        public static void Run(Document doc)
        {
            var db = doc.Database;
            var faces = List(db);
            string selFace = null;
            string selSurvey = null;
            // With no stored faces there is nothing to pick, so the dialog opens without a
            // preselection.
            if (faces.Count > 0)
            {
                // AllowNone lets Enter return status None, which skips the tag lookup and opens
                // the dialog with nothing selected.
                var peo = new PromptEntityOptions("\nBấm vào trắc dọc lò chợ đã vẽ (Enter = mở bảng lò chợ; CTvia = chèn cấu tạo vỉa)") { AllowNone = true };
                peo.Keywords.Add("CTvia");
                var per = doc.Editor.GetEntity(peo);
                // Cancel leaves without opening the dialog or touching stored data.
                if (per.Status == PromptStatus.Cancel) return;
                if (per.Status == PromptStatus.Keyword)
                {
                    LongwallSeamDrawer.Insert(doc);
                    return;
                }
                if (per.Status == PromptStatus.OK)
                {
                    string tag;
                    // Only entities carry a tag here; any other picked object type gives a null
                    // tag and is rejected below.
                    using (var tr = db.TransactionManager.StartTransaction())
                    {
                        tag = tr.GetObject(per.ObjectId, OpenMode.ForRead) is Entity e ? DrawHelper.TagOf(e) : null;
                        tr.Commit();
                    }
                    if (!(tag?.StartsWith(TagPrefix, StringComparison.Ordinal) ?? false))
                        throw new UserException("Đối tượng này không thuộc trắc dọc lò chợ nào do ZALDELIA CAD vẽ.");
                    // "LOCHO:f1|s2" gives face "f1" and survey "s2"; a tag with no '|' selects
                    // only the face.
                    var parts = tag.Substring(TagPrefix.Length).Split('|');
                    selFace = parts[0];
                    selSurvey = parts.Length > 1 ? parts[1] : null;
                }
            }

            // A null result means the dialog was closed without a result, so nothing is saved or
            // cleared.
            var res = LongwallDialog.Show(faces, selFace, selSurvey);
            if (res == null) return;

            // So với dữ liệu DWG: dọn lớp vẽ của lần đo đã xoá, loại dữ liệu của lần đo đã xoá hết
            foreach (var old in faces)
            {
                // A survey's drawing is cleared when no returned face with the same id still holds
                // that survey id. If the face was removed entirely, the Where is empty and All
                // returns true, so every one of its surveys is cleared.
                foreach (var s in old.Surveys.Where(s => res.Faces.Where(f => f.Id == old.Id).All(x => x.Surveys.All(y => y.Id != s.Id))))
                    DrawHelper.Clear(db, Tag(old, s));
                var now = res.Faces.FirstOrDefault(f => f.Id == old.Id);
                // Faces that were dropped or left with no surveys lose their stored record; the
                // save loop below also skips empty faces, so such faces are never stored.
                if (now == null || now.Surveys.Count == 0) Delete(db, old.Id);
            }
            foreach (var f in res.Faces.Where(f => f.Surveys.Count > 0))
            {
                // Only surveys with no timestamp get one, so earlier save times are kept.
                f.Surveys.ForEach(s => s.Saved = s.Saved == default ? DateTime.Now : s.Saved);
                Save(db, f);
            }

            var face = res.Faces.FirstOrDefault(f => f.Id == res.FaceId);
            var survey = face?.Surveys.FirstOrDefault(s => s.Id == res.SurveyId);
            // Without a valid face and survey selection the command ends after saving, with only a
            // status message.
            if (face == null || survey == null)
            {
                C.Status = "Đã lưu số liệu lò chợ.";
                return;
            }
            // The selected survey is stamped and stored before drawing, so its data persists even
            // if the point prompt is cancelled or the computation throws.
            survey.Saved = DateTime.Now;
            Save(db, face);

            // Draw may set s.Insert, so the face is saved again to keep the insertion point. When
            // Draw returns false, neither branch runs and no status is set.
            if (res.Action == LongwallAction.Draw && Draw(doc, face, survey, res.NewInsert))
                Save(db, face);
            else if (res.Action != LongwallAction.Draw)
                C.Status = "Đã lưu lò chợ \"" + face.Name + "\" (ngày " + survey.Date + ").";
        }

        /// <summary>
        /// Returns false only when the insertion-point prompt is cancelled. When the computation
        /// fails, it throws with at most the first eight errors. A stored insertion point is reused
        /// unless ask is true.
        /// </summary>
        public static bool Draw(Document doc, LongwallFace f, LongwallSurvey s, bool ask)
        {
            var res = Longwall.Compute(s, f.DesignLength);
            if (!res.Ok)
                throw new UserException("Số liệu lò chợ chưa tính được:\n  " + string.Join("\n  ", res.Errors.Take(8)));
            if (s.Insert == null || ask)
            {
                var pr = doc.Editor.GetPoint("\nĐiểm chèn trắc dọc lò chợ (góc dưới trái của bảng): ");
                if (pr.Status != PromptStatus.OK) return false;
                // GetPoint returns UCS coordinates; transforming by the current UCS matrix gives
                // world coordinates. Only X and Y are kept.
                var pt = pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                s.Insert = new[] { pt.X, pt.Y };
            }
            // n is the drawer's returned count, reported as the number of objects drawn.
            var n = LongwallDrawer.Draw(doc.Database, f, s, res);
            C.Status = string.Format("Đã vẽ trắc dọc lò chợ \"{0}\" ngày {1}: {2} điểm, dài thực {3:0.00} m ({4} đối tượng)",
                f.Name, s.Date, res.Stations.Count, res.LengthSlope, n)
                + (res.Issues.Count > 0 ? string.Format(", {0} điều cần xem lại", res.Issues.Count) : "") + ".";
            doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
            // Only the first ten issues are echoed to the command line, although the status counts
            // all of them.
            foreach (var i in res.Issues.Take(10))
                doc.Editor.WriteMessage("\n  " + (i.Point.Length > 0 ? "Điểm " + i.Point + ": " : "") + i.Message
                    + (i.Clause.Length > 0 ? " (TCVN 10673:2015 điều " + i.Clause + ")" : ""));
            return true;
        }

        // ---- Trao đổi số liệu: .txt (chuẩn), .csv, .xlsx ----

        /// <summary>Đọc tệp văn bản số liệu lò chợ.</summary>
        public static LongwallImport ReadText(string path)
        {
            if (!File.Exists(path)) throw new UserException("Không thấy tệp " + path + ".");
            var bytes = File.ReadAllBytes(path);
            string text;
            // The decoder is built with throwOnInvalidBytes true, so invalid UTF-8 throws and the
            // bytes are re-read with Encoding.Default, the system ANSI code page on .NET
            // Framework.
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { text = Encoding.Default.GetString(bytes); } // không phải UTF-8 → bảng mã mặc định của Windows
            // The BOM character is trimmed because GetString keeps it. Splitting on '\n' leaves a
            // trailing '\r' on lines from CRLF files.
            return Longwall.ParseText(text.TrimStart('\uFEFF').Split('\n'));
        }

        public static void WriteText(string path, LongwallFace f, LongwallSurvey s)
        {
            // UTF8Encoding(true) makes WriteAllText emit a BOM, which ReadText trims again on
            // import. Only IOException is turned into a UserException.
            try { File.WriteAllText(path, Longwall.ToText(f, s), new UTF8Encoding(true)); }
            catch (IOException e) { throw new UserException("Không ghi được " + path + ": " + e.Message); }
        }

        public static LongwallImport ReadExcel(string path)
        {
            try
            {
                // FileShare.ReadWrite lets the workbook be read while another program still holds
                // it open for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var wb = new ClosedXML.Excel.XLWorkbook(stream))
                {
                    var ws = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name.Trim(), SheetData, StringComparison.OrdinalIgnoreCase))
                        ?? wb.Worksheet(1);
                    var rows = new List<string[]>();
                    // RangeUsed is null on an empty sheet, and FromRows then receives an empty
                    // list.
                    var used = ws.RangeUsed();
                    if (used != null)
                    {
                        int lastRow = used.LastRow().RowNumber();
                        // Reading starts at row 1 rather than the first used row, so leading blank
                        // rows arrive as arrays of empty strings. At most 12 columns are read.
                        int cols = Math.Min(used.LastColumn().ColumnNumber(), 12);
                        for (int r = 1; r <= lastRow; r++)
                        {
                            var cells = new string[cols];
                            for (int c = 1; c <= cols; c++)
                            {
                                var v = ws.Cell(r, c).Value;
                                // Numbers use the round-trip "R" format, so 12.5 becomes "12.5".
                                // Dates are rewritten as day.month.year, and any other value is
                                // taken as trimmed text.
                                cells[c - 1] = v.IsNumber ? v.GetNumber().ToString("R", Inv)
                                    : v.IsDateTime ? v.GetDateTime().ToString("d.M.yyyy", Inv)
                                    : v.ToString(Inv).Trim();
                            }
                            rows.Add(cells);
                        }
                    }
                    return Longwall.FromRows(rows);
                }
            }
            catch (IOException e) { throw new UserException("Không mở được tệp Excel (đang mở trong Excel?): " + e.Message); }
            catch (InvalidDataException e) { throw new UserException("Tệp không phải Excel .xlsx hợp lệ: " + e.Message); }
        }

        /// <summary>
        /// Writes a header block of labels and values, an italic format note, the column header and
        /// the non-empty survey rows. WriteTemplate calls it with an empty face and a null survey
        /// to produce a header-only sheet.
        /// </summary>
        private static void WriteDataSheet(ClosedXML.Excel.XLWorkbook wb, LongwallFace f, LongwallSurvey s)
        {
            var ws = wb.AddWorksheet(SheetData);
            // Values must be double or string, because the loop below either writes a double or
            // casts to string. The object cast lets a missing design length fall back to "".
            var head = new (string, object)[]
            {
                ("Lò chợ", f.Name), ("Vỉa", f.Seam), ("Ngày đo", s?.Date ?? ""),
                ("Lò đầu", f.HeadGate), ("Lò cuối", f.TailGate),
                ("Chiều dài thiết kế (m)", (object)f.DesignLength ?? ""),
                ("Khoảng cách", s != null ? Longwall.DistModeText(s) : "nghiêng, cộng dồn từ đầu chợ"),
                ("Chiều cao", s == null || s.HeightNormal ? "vuông góc vỉa" : "thẳng đứng"),
            };
            int r = 1;
            foreach (var (k, v) in head)
            {
                ws.Cell(r, 1).Value = k; ws.Cell(r, 1).Style.Font.Bold = true;
                if (v is double d) ws.Cell(r, 2).Value = d; else ws.Cell(r, 2).Value = (string)v;
                r++;
            }
            ws.Cell(r++, 1).Value = "# Khoảng cách: nghiêng / bằng, cộng dồn từ đầu chợ / lẻ từ điểm trước. Góc dốc: độ (25 hoặc 25.30.00), ‰, %; âm = đi xuống. Ô cao độ nền có số thì dùng số đó. Chiều cao: vuông góc vỉa / thẳng đứng. Dòng bắt đầu bằng # là ghi chú.";
            ws.Cell(r - 1, 1).Style.Font.Italic = true;
            // With the eight header pairs, the note sits on row 9, the column header on row 10 and
            // data starts on row 11.
            int h = r;
            for (int c = 0; c < Longwall.Header.Length; c++)
                ws.Cell(h, c + 1).Value = Longwall.Header[c];
            ws.Range(h, 1, h, Longwall.Header.Length).Style.Font.SetBold().Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.LightGray);
            r = h + 1;
            // A null survey writes no data rows, and rows marked empty are skipped.
            foreach (var x in s?.Rows.Where(x => !x.IsEmpty) ?? Enumerable.Empty<LongwallRow>())
            {
                var cells = new[] { x.Name, x.Distance, x.Floor, x.Slope, x.Height, x.Note };
                // Parsing uses the invariant culture after trimming, so " 3.2 " becomes the number
                // 3.2, while "3,2" fails and stays text.
                for (int c = 0; c < cells.Length; c++)
                {
                    // Khoảng cách (cột 2), cao độ nền (3), chiều cao (5) lưu dạng số khi đọc được
                    if (c is 1 or 2 or 4 && double.TryParse(cells[c].Trim(), NumberStyles.Float, Inv, out var num))
                        ws.Cell(r, c + 1).Value = num;
                    else ws.Cell(r, c + 1).Value = cells[c];
                }
                r++;
            }
            // Math.Max keeps the bordered range valid when there are no data rows and r - 1 equals
            // h.
            ws.Range(h, 1, Math.Max(h, r - 1), Longwall.Header.Length)
                .Style.Border.SetOutsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin)
                .Border.SetInsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin);
            ws.Column(1).Width = 24; ws.Columns(2, 5).Width = 16; ws.Column(6).Width = 40;
        }

        public static void WriteTemplate(string path)
        {
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                WriteDataSheet(wb, new LongwallFace(), null);
                try { XlKit.Save(wb, path); }
                catch (IOException e) { throw new UserException("Không ghi được " + path + " — tệp đang mở trong Excel? (" + e.Message + ")"); }
            }
        }

        /// <summary>Kết quả kèm số liệu gốc và trang căn cứ.</summary>
        public static void WriteExcel(string path, LongwallFace f, LongwallSurvey s, LongwallResult r)
        {
            // Both s and r must be non-null, because s.Date, s.HeightNormal and the result fields
            // are read directly.
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                WriteDataSheet(wb, f, s);

                var ws = wb.AddWorksheet(SheetResult);
                ws.Cell(1, 1).Value = "TRẮC DỌC LÒ CHỢ " + f.Name.ToUpperInvariant()
                    + (s.Date.Length > 0 ? " (Ngày " + s.Date + ")" : "");
                ws.Range(1, 1, 1, ResultHeader.Length).Merge()
                    .Style.Font.SetBold().Font.SetFontSize(13).Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Center);
                // Each triple holds a label for column 1, a value for column 3 and a formula or
                // comment for column 5. Lengths and heights are rounded to three decimals.
                var meta = new List<(string, object, string)>
                {
                    ("Vỉa", f.Seam, ""), ("Lò đầu chợ", f.HeadGate, ""), ("Lò cuối chợ", f.TailGate, ""),
                    ("Kiểu khoảng cách", Longwall.DistModeText(s), ""),
                    ("Chiều cao khấu đo", s.HeightNormal ? "vuông góc vỉa (H_nóc = H_nền + m / cos α̅)" : "thẳng đứng (H_nóc = H_nền + m)", ""),
                    ("Chiều dài chợ thực L_chợ (m)", Math.Round(r.LengthSlope, 3), "L_chợ = Σ L_i"),
                    ("Chiều dài bằng (m)", Math.Round(r.LengthH, 3), "Σ l_i"),
                    ("Chênh cao nền cuối − đầu (m)", Math.Round(r.Rise, 3), ""),
                    ("Chiều cao khấu trung bình m_tb (m)", r.MeanHeight.HasValue ? (object)Math.Round(r.MeanHeight.Value, 3) : "",
                        "m_tb = Σ[(m_i−1 + m_i)/2·L_i] / Σ L_i"),
                    ("Góc dốc trung bình α_tb", Longwall.AngleText(r.MeanAngleDeg, "°"), "α_tb = Σ α_i·L_i / Σ L_i"),
                    ("Góc dốc dây cung đầu – cuối", Longwall.AngleText(r.ChordAngleDeg, "°"), "arctg(Δh / Σ l_i)"),
                };
                // The design rows read DesignDiff and DesignDiffPercent with .Value, so those must
                // be set whenever DesignLength is. The percent carries an explicit sign: 1.234
                // gives "+1.2 %" and -0.5 gives "-0.5 %".
                if (r.DesignLength.HasValue)
                {
                    meta.Add(("Chiều dài thiết kế L_tk (m)", r.DesignLength.Value, ""));
                    meta.Add(("Chênh ΔL = L_chợ − L_tk (m)", Math.Round(r.DesignDiff.Value, 3),
                        r.DesignDiffPercent.Value.ToString("+0.0;-0.0", Inv) + " %"));
                }
                // Metadata starts at row 3 and one blank row follows it. With eleven metadata
                // rows, the table header lands on row 15.
                int mr = 3;
                foreach (var (k, v, note) in meta)
                {
                    ws.Cell(mr, 1).Value = k; ws.Cell(mr, 1).Style.Font.Bold = true;
                    if (v is double d) ws.Cell(mr, 3).Value = d; else ws.Cell(mr, 3).Value = v.ToString();
                    ws.Cell(mr, 5).Value = note;
                    mr++;
                }
                mr++;
                int h = mr;
                for (int c = 0; c < ResultHeader.Length; c++)
                    ws.Cell(h, c + 1).Value = ResultHeader[c];
                ws.Range(h, 1, h, ResultHeader.Length).Style.Font.SetBold()
                    .Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.LightGray).Alignment.SetWrapText(true);
                mr = h + 1;
                // Names, running totals and floor levels are written for every station. Step
                // lengths and angles are written only when the station has an angle, and height
                // and roof only when present.
                foreach (var st in r.Stations)
                {
                    ws.Cell(mr, 1).Value = st.Name;
                    ws.Cell(mr, 3).Value = Math.Round(st.ChainSlope, 3);
                    ws.Cell(mr, 5).Value = Math.Round(st.ChainH, 3);
                    ws.Cell(mr, 6).Value = Math.Round(st.Floor, 3);
                    if (st.Height.HasValue) ws.Cell(mr, 7).Value = Math.Round(st.Height.Value, 3);
                    if (st.Roof.HasValue) ws.Cell(mr, 8).Value = Math.Round(st.Roof.Value, 3);
                    if (st.AngleDeg.HasValue)
                    {
                        ws.Cell(mr, 2).Value = Math.Round(st.StepSlope, 3);
                        ws.Cell(mr, 4).Value = Math.Round(st.StepH, 3);
                        ws.Cell(mr, 9).Value = Math.Round(st.AngleDeg.Value, 4);
                        ws.Cell(mr, 10).Value = Longwall.AngleText(st.AngleDeg.Value, "°");
                    }
                    ws.Cell(mr, 11).Value = st.Note;
                    mr++;
                }
                ws.Range(h, 1, mr - 1, ResultHeader.Length)
                    .Style.Border.SetOutsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin)
                    .Border.SetInsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin);
                // Unlike the command line, the workbook lists every issue, below the table after
                // one blank row.
                if (r.Issues.Count > 0)
                {
                    mr++;
                    ws.Cell(mr++, 1).Value = "Cần xem lại:";
                    foreach (var i in r.Issues)
                        ws.Cell(mr++, 1).Value = (i.Point.Length > 0 ? "Điểm " + i.Point + ": " : "") + i.Message
                            + (i.Clause.Length > 0 ? " (TCVN 10673:2015 điều " + i.Clause + ")" : "");
                }
                ws.Column(1).Width = 34; ws.Columns(2, 10).Width = 14; ws.Column(11).Width = 36;

                var basis = wb.AddWorksheet(SheetBasis);
                var bh = new[] { "Viện dẫn", "Nội dung", "Diễn giải", "Công thức · ký hiệu", "Ghi chú" };
                for (int c = 0; c < bh.Length; c++) basis.Cell(1, c + 1).Value = bh[c];
                basis.Range(1, 1, 1, bh.Length).Style.Font.SetBold().Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.LightGray);
                int br = 2;
                // Only the two named clauses are copied. Each formula line joins its expression,
                // its number if present, and its symbol meanings in parentheses, with formulas
                // separated by newlines.
                foreach (var c in SurveyReferences.Clauses().Where(c => c.Id is "pr.locho" or "tcvn.8.4.2"))
                {
                    basis.Cell(br, 1).Value = c.Cite;
                    basis.Cell(br, 2).Value = c.Title;
                    basis.Cell(br, 3).Value = c.Text;
                    basis.Cell(br, 4).Value = string.Join("\n", c.Formulas.Select(fm =>
                        fm.Expr + (fm.Number.Length > 0 ? " " + fm.Number : "")
                        + (fm.Symbols is { Count: > 0 } ? "  (" + string.Join("; ", fm.Symbols.Select(x => x.Symbol + ": " + x.Meaning)) + ")" : "")));
                    basis.Cell(br, 5).Value = c.Note;
                    br++;
                }
                basis.Column(1).Width = 45; basis.Column(2).Width = 34; basis.Column(3).Width = 70; basis.Column(4).Width = 90; basis.Column(5).Width = 50;
                // Wrapping and top alignment keep the long clause texts readable within the fixed
                // column widths.
                basis.Columns(1, 5).Style.Alignment.WrapText = true;
                basis.Columns(1, 5).Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Top;

                // An IOException on save, usually because the file is open in Excel, becomes a
                // UserException naming the path.
                try { XlKit.Save(wb, path); }
                catch (IOException e) { throw new UserException("Không ghi được " + path + " — tệp đang mở trong Excel? (" + e.Message + ")"); }
            }
        }
    }
}
