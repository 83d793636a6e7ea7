/*
 * Keeps borehole geology records: a rock-code table in the plugin settings, a plan style and a
 * project link stored as JSON inside the drawing under keys built from one dictionary prefix, and
 * the project itself as JSON in a .thgdc file. Holes come in from text files, each parsed
 * separately into a hole plus a list of problems, or from an Excel workbook through a sheet-reader
 * delegate. DrawPlan tags every hole's graphics with HoleTag plus the hole name, so a redraw first
 * clears the old graphics and ClearPlan can find them again by tag. WriteExcel builds four sheets
 * through the shared Headers and Row helpers. Link stores a path that LinkedPath later resolves
 * against the drawing's folder.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.Geology.Exploration;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.Geology;

/// <summary>Hồ sơ địa chất lỗ khoan I-V.4.1.6: tệp dự án .thgdc, bản vẽ mặt bằng, Excel đa sheet.</summary>
public static class GeologyService
{
    /// <summary>
    /// Key for the project link record; with the "_KIEU" suffix it also keys the plan style record.
    /// </summary>
    public const string Dict = "ZALDELIA_DIACHAT";
    /// <summary>
    /// The hole name is appended after this prefix; ClearPlan cuts off exactly this many characters
    /// to get the name back.
    /// </summary>
    public const string HoleTag = "DCLK|";      // tag XRECORD: DCLK|<tên lỗ>
    public const string HoleLayer = "DC-LO_KHOAN";
    public const string LabelLayer = "DC-NHAN_LO_KHOAN";
    public const string InProgressLayer = "DC-LO_KHOAN_THI_CONG";
    public const string PlannedLayer = "DC-LO_KHOAN_PHUONG_AN";
    const string RockStore = "dia-chat-bang-ma";

    // ------------------------------------------------------------------ bảng mã đất đá

    public static RockTable LoadRocks()
    {
        // An empty code list falls back to the built-in defaults without saving. Otherwise, if
        // MigrateScales reports any change, the table is written back so the migration runs only
        // once.
        var t = SettingsStore.Load<RockTable>(RockStore);
        if (t.Codes.Count == 0) return RockTable.Default();
        if (t.MigrateScales() > 0) SettingsStore.Save(RockStore, t);
        return t;
    }

    public static void SaveRocks(RockTable t) => SettingsStore.Save(RockStore, t);

    /// <summary>
    /// Takes the first stored style or a new default; SaveStyle always writes under the key "last",
    /// so a single record is kept.
    /// </summary>
    public static GeoPlanStyle LoadStyle(Database db) =>
        DwgJsonStore.List<GeoPlanStyle>(db, Dict + "_KIEU").FirstOrDefault() ?? new GeoPlanStyle();

    public static void SaveStyle(Database db, GeoPlanStyle s) => DwgJsonStore.Save(db, Dict + "_KIEU", "last", s);

    // ------------------------------------------------------------------ dự án: link trong bản vẽ

    public static string LinkedPath(Document doc)
    {
        // With no link stored, the empty string is returned as is. A relative path is resolved
        // against the drawing's folder, but only for a named drawing; otherwise it stays relative.
        var p = DwgJsonStore.List<GeoLink>(doc.Database, Dict).FirstOrDefault()?.Path ?? "";
        if (p.Length == 0) return p;
        if (!Path.IsPathRooted(p) && doc.IsNamedDrawing)
            p = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(doc.Name)!, p));
        return p;
    }

    /// <summary>
    /// The path is stored relative only when the drawing is named and both paths share a root.
    /// Example: drawing D:\Mo\a.dwg with project D:\Mo\gd\a.thgdc stores gd\a.thgdc, while a
    /// project on E: is stored absolute. The document lock is needed to write to the database.
    /// </summary>
    public static void Link(Document doc, string path)
    {
        string stored = path;
        if (doc.IsNamedDrawing)
        {
            var dir = Path.GetDirectoryName(doc.Name);
            // cùng ổ thì lưu đường dẫn tương đối cho bản vẽ + dự án đi đâu cũng link được
            if (dir != null && string.Equals(Path.GetPathRoot(dir), Path.GetPathRoot(path), StringComparison.OrdinalIgnoreCase))
                stored = RelativePath(dir, path);
        }
        using (doc.LockDocument())
            DwgJsonStore.Save(doc.Database, Dict, "duan", new GeoLink { Path = stored });
    }

    static string RelativePath(string fromDir, string path)
    {
        // The trailing separator matters: without it Uri treats the last folder as a file name and
        // the relative path loses that level. For D:\Mo and D:\Mo\x.thgdc the result is "x.thgdc".
        // Unescaping turns %20 back into spaces, and the slashes are turned back into backslashes.
        var baseUri = new Uri(fromDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? fromDir : fromDir + Path.DirectorySeparatorChar);
        return Uri.UnescapeDataString(baseUri.MakeRelativeUri(new Uri(path)).ToString())
            .Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Proposes the drawing's own name with the .thgdc extension, or an empty string for an unsaved
    /// drawing.
    /// </summary>
    public static string SuggestPath(Document doc) =>
        doc.IsNamedDrawing ? Path.ChangeExtension(doc.Name, ".thgdc") : "";

    // ------------------------------------------------------------------ dự án: file .thgdc

    public static GeoProject Open(string path)
    {
        // Only JSON errors are wrapped into a message naming the file; read errors such as a
        // missing file propagate unchanged.
        try { return GeoProject.FromJson(File.ReadAllText(path)); }
        catch (JsonException je)
        {
            // tệp hỏng — thông báo rõ tệp, không bắn JsonException chưa bắt
            throw new UserException("Tệp dự án địa chất hỏng: " + path + " (" + je.Message + ")");
        }
    }

    public static void Save(string path, GeoProject p)
    {
        // The JSON is written to a uniquely named temp file next to the target and then moved over
        // it with overwrite, so a failed write leaves the previous project file in place.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // If writing or moving fails, the finally block deletes the leftover temp file. An
            // IOException from that delete is ignored, so the original error is the one reported.
            File.WriteAllText(tmp, p.ToJson());
            Polyfills.Polyfill.Move(tmp, path, true);
        }
        catch (IOException ie) { throw new UserException("Không ghi được tệp dự án " + path + ": " + ie.Message); }
        catch (UnauthorizedAccessException ue) { throw new UserException("Không ghi được tệp dự án " + path + ": " + ue.Message); }
        finally { if (File.Exists(tmp)) { try { File.Delete(tmp); } catch (IOException) { } } }
    }

    // ------------------------------------------------------------------ nạp nhiều tệp .txt/.csv

    public static (List<Borehole> Holes, List<BoreProblem> Problems) ReadFiles(IEnumerable<string> files, bool swapXY)
    {
        var holes = new List<Borehole>();
        var problems = new List<BoreProblem>();
        foreach (var f in files)
        {
            try
            {
                var (h, bp) = BoreholeFile.Parse(File.ReadAllBytes(f), Path.GetFileName(f), swapXY);
                problems.AddRange(bp);
                if (h != null) holes.Add(h);
            }
            catch (IOException ie) { problems.Add(new BoreProblem(Path.GetFileName(f), 0, "không mở được tệp: " + ie.Message, true)); }
            catch (UnauthorizedAccessException ue) { problems.Add(new BoreProblem(Path.GetFileName(f), 0, "không mở được tệp: " + ue.Message, true)); }
        }
        // Trùng tên lỗ trong một lần nạp: dự án dùng tên làm khoá, giữ cuối + cảnh báo ở dòng riêng mỗi tên.
        foreach (var dup in holes.GroupBy(h => h.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            problems.Add(new BoreProblem(
                string.Join(", ", dup.Select(h => h.Source)), 0,
                "cùng tên lỗ khoan \"" + dup.Key + "\" — dự án chỉ giữ tệp " + dup.Last().Source +
                "; sửa tên ở dòng đầu tệp nếu là lỗ khoan khác",
                true));
        // The returned list still holds every duplicate; only warnings are added. Example: A.txt
        // and B.txt both named "LK1" give one problem listing "A.txt, B.txt" and naming B.txt as
        // the one kept.
        return (holes, problems);
    }

    /// <summary>Ghi mỗi lỗ khoan một tệp .txt vào thư mục (I-V.4.1.6.11).</summary>
    public static int ExportTxt(GeoProject p, string folder)
    {
        // Characters that are invalid in file names become '_', e.g. "LK/12" is written as
        // "LK_12.txt". The count is the number of files written.
        int n = 0;
        foreach (var h in p.Holes)
        {
            string name = new string(h.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            File.WriteAllText(Path.Combine(folder, name + ".txt"), BoreholeFile.Write(h, p.SwapXY));
            n++;
        }
        return n;
    }

    // ------------------------------------------------------------------ bản vẽ mặt bằng (I-V.4.1.6.4-6)

    /// <summary>Vẽ lỗ khoan lên bản vẽ: vòng tròn + tên + cao độ + (vỉa, chiều dày que) + vết vỉa.
    /// Lưới mặt bằng: World X = Y lỗ khoan (Đông), World Y = X lỗ khoan (Bắc).</summary>
    public static int DrawPlan(Document doc, GeoProject p, IEnumerable<Borehole> holes, GeoPlanStyle s, RockTable rocks)
    {
        // One document lock covers the whole loop. Each hole's old graphics are cleared by tag
        // before the status filter, so holes whose status is now hidden disappear on redraw. Only
        // drawn holes are counted.
        int n = 0;
        using (doc.LockDocument())
            foreach (var h in holes)
            {
                DrawHelper.Clear(doc.Database, HoleTag + h.Name);
                if (!s.Shows(h.Status)) continue;   // lọc theo trạng thái không vẽ, lần gen sau xoá luôn
                using var d = new DrawHelper(doc.Database, HoleTag + h.Name);
                d.Layer(HoleLayer, 1, LineWeight.ByLineWeightDefault);
                d.Layer(LabelLayer, 7, LineWeight.ByLineWeightDefault);
                // Plan axes are swapped: hole Y (East) becomes world X and hole X (North) becomes
                // world Y. The circle radius and text height come from the style.
                double cx = h.Y, cy = h.X, r = s.Radius, ts = s.TextHeight;
                string symbolLayer = h.Status switch   // thi công: xanh lá + tam giác, phương án: xanh dương + chữ thập
                {
                    HoleStatus.InProgress => InProgressLayer,
                    HoleStatus.Planned => PlannedLayer,
                    _ => HoleLayer
                };
                // Extra layers are created only for the in-progress (color 3) and planned (color
                // 5) statuses; normal holes reuse HoleLayer.
                if (h.Status != HoleStatus.Normal)
                    d.Layer(symbolLayer, h.Status == HoleStatus.InProgress ? (short)3 : (short)5,
                        LineWeight.ByLineWeightDefault);
                d.Add(new Circle(new Point3d(cx, cy, 0), Vector3d.ZAxis, r), symbolLayer);
                // The triangle's vertices all lie about 0.85r from the centre (0.74² + 0.43² ≈
                // 0.85²), so it sits inside the circle. The planned-hole cross uses arms of 0.7r.
                if (h.Status == HoleStatus.InProgress)
                    d.Poly(new[] { (cx, cy + r * .85), (cx - r * .74, cy - r * .43), (cx + r * .74, cy - r * .43) },
                        symbolLayer, true);
                else if (h.Status == HoleStatus.Planned)
                {
                    d.Add(new Line(new Point3d(cx - r * .7, cy, 0), new Point3d(cx + r * .7, cy, 0)), symbolLayer);
                    d.Add(new Line(new Point3d(cx, cy - r * .7, 0), new Point3d(cx, cy + r * .7, 0)), symbolLayer);
                }
                // The status label is right-aligned left of the circle, 1.45 text heights above
                // centre, at 0.6 of the text height, so it clears the hole name below it.
                if (h.Status != HoleStatus.Normal)
                    d.Text(HoleStatuses.Short(h.Status, h.Year), cx - r - ts * .3, cy + ts * 1.45, ts * .6, symbolLayer,
                        TextHorizontalMode.TextRight);
                // điểm miệng lỗ khoan (có cao độ) để bắt điểm
                d.Add(new DBPoint(new Point3d(cx, cy, h.Z)), HoleLayer);
                // The same trajectory feeds the trace and every elevation. The trace is drawn only
                // when deviation is in use, the hole is deviated and there are at least two
                // points. Its points are swapped (Y, X) like the collar.
                var traj = h.Trajectory(p.UseDeviation);
                if (s.ShowTrace && p.UseDeviation && h.Deviated && traj.Count > 1)
                    d.Poly(traj.Select(t => (t.Y, t.X)), HoleLayer, false);
                // The name is right-aligned just left of the circle; the elevations start just
                // right of it.
                double xText = cx - r - ts * .3, xCote = cx + r + ts * .2;
                d.Text(h.Name, xText, cy + ts * .15, ts, LabelLayer, TextHorizontalMode.TextRight);
                d.AsNumber(d.Text(Z(h.Z, false), xCote, cy + ts * .25, ts, LabelLayer));
                // Cao độ cuối lỗ: trên quỹ đạo (lỗ cong), không phải Z − độ sâu
                var hit = s.Seam.Length > 0 ? p.SeamsOf(h, rocks).FirstOrDefault(x => string.Equals(x.Seam, s.Seam, StringComparison.OrdinalIgnoreCase)) : null;
                // With a seam selected and met, this is the seam floor elevation on the
                // trajectory. With a seam selected but not met, it is null and nothing is drawn.
                // With no seam selected, ShowBottom set and rows present, it is the last
                // trajectory point, or Z − Bottom if the trajectory is empty, e.g. 120.00 − 85 =
                // 35.00.
                double? bottom = hit != null ? Borehole.At(traj, hit.Floor).Z
                    : s.Seam.Length == 0 && s.ShowBottom && h.Rows.Count > 0
                        ? (traj.Count > 0 ? traj[^1].Z : h.Z - h.Bottom) : null;
                if (bottom is double bz)
                {
                    // A leader runs from the circle edge to 3.8 text heights past the elevation
                    // column; the collar elevation sits above it and the bottom elevation hangs
                    // below it.
                    d.Add(new Line(new Point3d(cx + r, cy, 0), new Point3d(xCote + ts * 3.8, cy, 0)), LabelLayer);
                    d.AsNumber(d.Text(Z(bz, false), xCote, cy - ts * .25, ts, LabelLayer, TextHorizontalMode.TextLeft, TextVerticalMode.TextTop));
                }
                if (hit != null)   // chiều dày que, canh dưới-phải tên
                    d.AsNumber(d.Text(hit.CoalLength.ToString("0.00", CultureInfo.InvariantCulture),
                        xText, cy - ts * .35, ts * .6, LabelLayer, TextHorizontalMode.TextRight,
                        TextVerticalMode.TextTop));
                // Ghi chú từng vỉa: cao độ vách / cao độ trụ · chiều dày.
                double dy = 2.2;
                // Seam notes start 2.2 text heights below centre and step down 1.1 each, so the
                // third seam sits at cy − 4.4·ts.
                if (s.ShowSeams)
                    foreach (var x in p.SeamsOf(h, rocks))
                    {
                        var roof = Borehole.At(traj, x.Roof);
                        var floor = Borehole.At(traj, x.Floor);
                        d.AsNumber(d.Text(
                            $"{x.Seam}: {Z(roof.Z)} / {Z(floor.Z)} · {x.Length:0.00} m",
                            xCote, cy - ts * dy, ts * .6, LabelLayer));
                        dy += 1.1;
                    }
                // Commit runs after all parts are added; the helper is disposed at the end of each
                // iteration by its using declaration.
                d.Commit();
                n++;
            }
        return n;
    }

    /// <summary>Cao độ kèm dấu, giữ InvariantCulture.</summary>
    public static string Z(double z, bool plus = true) => z.ToString(plus ? "+0.00;-0.00;0.00" : "0.00", CultureInfo.InvariantCulture);

    /// <summary>Xoá mọi hình vẽ lỗ khoan. names==null = xoá tất cả.</summary>
    public static int ClearPlan(Document doc, IReadOnlyCollection<string>? names = null)
    {
        // Matches tags that start with the hole prefix; the rest of the tag is compared with the
        // given names, ignoring case. Returns the count that DrawHelper.Clear reports.
        using (doc.LockDocument())
            return DrawHelper.Clear(doc.Database, t =>
                t.StartsWith(HoleTag, StringComparison.Ordinal)
                && (names == null || ((IReadOnlyCollection<string>)names).Contains(t.Substring(HoleTag.Length), StringComparer.OrdinalIgnoreCase)));
    }

    // ------------------------------------------------------------------ Excel đa sheet

    /// <summary>Mọi vỉa lỗ khoan chạm — cột lọc trên bảng dự án, sắp theo thứ tự tự nhiên.</summary>
    public static List<string> SeamNames(GeoProject p, RockTable rocks) =>
        p.Holes.SelectMany(h => p.SeamsOf(h, rocks).Select(s => s.Seam))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, NaturalComparer.Instance).ToList();

    /// <summary>Sheet Lỗ khoan / Lớp / Vỉa / Góc dốc (I-V.4.1.6.14-15).</summary>
    public static void WriteExcel(string path, GeoProject p, RockTable rocks)
    {
        // The sheets are written in a fixed order, each with headers in row 1 and data from row 2;
        // r is reset for every sheet. The bottom elevation is the last trajectory point rounded to
        // 3 places, or the collar Z when the trajectory is empty.
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Lỗ khoan");
        Headers(ws, "Tên", "X (Bắc)", "Y (Đông)", "Cao độ miệng", "Chiều sâu (m)", "Cao độ đáy", "Số lớp", "Vỉa gặp", "Lỗ cong", "Tệp nguồn", "Trạng thái", "Năm", "Ghi chú");
        int r = 2;
        foreach (var h in p.Holes)
        {
            var traj = h.Trajectory(p.UseDeviation);
            Row(ws, r++, h.Name, h.X, h.Y, h.Z, h.Bottom,
                traj.Count > 0 ? Math.Round(traj[^1].Z, 3) : h.Z,
                h.Intervals().Count,
                string.Join(", ", p.SeamsOf(h, rocks).Select(s => s.Seam)),
                h.Deviated ? "có" : "",
                h.Source, HoleStatuses.Name(h.Status), (object?)h.Year ?? "", h.Note);
        }
        // One row per interval. Top and bottom elevations are looked up at the interval's From and
        // To depths on the trajectory.
        var lv = wb.AddWorksheet("Lớp");
        Headers(lv, "Lỗ khoan", "Từ (m)", "Đến (m)", "Dày theo lỗ (m)", "Mã", "Nham thạch", "Vỉa", "Độ lệch (°)", "Phương vị (°)", "Cao độ nóc", "Cao độ đáy");
        r = 2;
        foreach (var h in p.Holes)
        {
            var traj = h.Trajectory(p.UseDeviation);
            foreach (var x in h.Intervals())
                Row(lv, r++, h.Name, x.From, x.To, Math.Round(x.Length, 3), x.Code, rocks.NameOf(x.Code), x.Seam, x.Deviation, x.Azimuth,
                    Math.Round(Borehole.At(traj, x.From).Z, 3), Math.Round(Borehole.At(traj, x.To).Z, 3));
        }
        // "Vỉa": danh sách vỉa gặp theo lỗ khoan — sâu vách, sâu trụ, chiều dày + cao độ.
        var via = wb.AddWorksheet("Vỉa");
        // One row per seam met. Roof and floor elevations are taken on the trajectory, and the
        // last column lists the seam's intervals as "code: length".
        Headers(via, "Lỗ khoan", "Vỉa", "Sâu vách (m)", "Sâu trụ (m)", "Dày chung (m)", "Dày tính trữ lượng (m)", "Dày lớp kẹp (m)", "Số lớp kẹp", "Cao độ vách", "Cao độ trụ", "Các lớp (mã: dày)");
        r = 2;
        foreach (var h in p.Holes)
        {
            var traj = h.Trajectory(p.UseDeviation);
            foreach (var x in p.SeamsOf(h, rocks))
                Row(via, r++, h.Name, x.Seam, x.Roof, x.Floor, Math.Round(x.Length, 3),
                    Math.Round(x.CoalLength, 3), Math.Round(x.PartingLength, 3), x.PartingCount,
                    Math.Round(Borehole.At(traj, x.Roof).Z, 3), Math.Round(Borehole.At(traj, x.Floor).Z, 3),
                    string.Join("; ", x.Intervals.Select(i => $"{i.Code}: {i.Length:0.##}")));
        }
        // One row per dip measurement of each hole.
        var gd = wb.AddWorksheet("Góc dốc");
        Headers(gd, "Lỗ khoan", "Góc dốc (°)", "Chiều sâu đo (m)");
        r = 2;
        foreach (var h in p.Holes) foreach (var d in h.Dips) Row(gd, r++, h.Name, d.Dip, d.Depth);
        // Column widths are fitted only after every sheet is filled.
        foreach (var w in wb.Worksheets) w.Columns().AdjustToContents();
        XlKit.Save(wb, path);
    }

    /// <summary>Đọc sheet theo tên (bỏ khoảng trắng, không phân biệt hoa thường) thành các dòng chuỗi; null nếu không có.</summary>
    public static Func<string, System.Collections.Generic.IReadOnlyList<string[]>?> SheetReader(XLWorkbook wb,
        int maxCols = 30) =>
        name =>
        {
            // Only the sheet's name is trimmed before the case-insensitive comparison; the
            // requested name is used as given. A missing or empty sheet yields null.
            var wst = wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
            var ru = wst?.RangeUsed();
            if (ru == null) return null;
            // Rows and columns are counted from 1 up to the last used cell, so leading blank rows
            // and columns come back as empty strings. Columns are capped at maxCols.
            int rows = ru.LastRow().RowNumber(), cols = Math.Min(ru.LastColumn().ColumnNumber(), maxCols);
            var list = new List<string[]>();
            for (int r = 1; r <= rows; r++)
            {
                var a = new string[cols];
                for (int c = 1; c <= cols; c++)
                {
                    var v = wst!.Cell(r, c).Value;
                    // Numbers use round-trip invariant formatting, so 1234.5 reads "1234.5" in any
                    // locale. Other values are turned into trimmed text.
                    a[c - 1] = v.IsNumber ? v.GetNumber().ToString("R", CultureInfo.InvariantCulture)
                                          : v.ToString(CultureInfo.InvariantCulture).Trim();
                }
                list.Add(a);
            }
            return list;
        };

    public static (List<Borehole> Holes, List<BoreProblem> Problems) ReadBoreholeExcel(string path)
    {
        try
        {
            // Opened read-only with ReadWrite sharing. Lock and I/O errors, or a non-xlsx file,
            // are rethrown as UserException messages.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var wb = new XLWorkbook(fs);
            return BoreholeTable.ReadFile(SheetReader(wb), Path.GetFileName(path));
        }
        // Excel mở sẵn khoá tệp; bắt trong giao diện, không để bắn chưa bắt
        catch (IOException ex) { throw new UserException("Không mở được tệp Excel (đang mở trong Excel?): " + ex.Message); }
        catch (InvalidDataException ex) { throw new UserException("Tệp không phải Excel .xlsx hợp lệ: " + ex.Message); }
    }

    /// <summary>
    /// The hole list is turned into sheets by BoreholeTable and written by ExplorationService.
    /// </summary>
    public static void WriteBoreholeExcel(string path, IReadOnlyList<Borehole> holes) =>
        ExplorationService.WriteExcel(path, BoreholeTable.Sheets(holes));

    // ------------------------------------------------------------------ trợ thủ Excel

    internal static void Headers(IXLWorksheet ws, params string[] h)
    {
        // Column i of the array goes to column i + 1, since Excel columns start at 1. The whole
        // first row is made bold.
        for (int i = 0; i < h.Length; i++) ws.Cell(1, i + 1).Value = h[i];
        ws.Row(1).Style.Font.Bold = true;
    }

    /// <summary>
    /// Doubles and ints are stored as numbers; anything else is stored as text, and null becomes an
    /// empty cell. For example, a nullable double with no value is boxed as null and leaves the
    /// cell blank.
    /// </summary>
    internal static void Row(IXLWorksheet ws, int row, params object[] v)
    {
        for (int i = 0; i < v.Length; i++)
        {
            var c = ws.Cell(row, i + 1);
            switch (v[i])
            {
                case double d: c.Value = d; break;
                case int n: c.Value = n; break;
                default: c.Value = v[i]?.ToString() ?? ""; break;
            }
        }
    }
}
