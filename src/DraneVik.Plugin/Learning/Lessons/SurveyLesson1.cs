/*
 * Runs a surveying lesson. It writes the lesson's mark and detail files, grades the learner's
 * drawing against an answer key, reports progress and can do any step for the learner. Grading
 * reads the catalog from SurveyStore and walks model space once through ScanModel. ScanModel
 * counts detail points found within 2 cm of their targets, distinct numbered labels and rows of
 * the coordinate table. Help dispatches on the same step keys that Check returns, then refreshes
 * the survey view. Marks and Details are built from the demo terrain on first use and cached in
 * static fields that all instances share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.Learning.Lessons;

/// <summary>
/// Bài học khảo sát 1: nhập danh mục mốc từ tệp mốc, bổ sung cao độ M4, phun điểm chi tiết,
/// ghi toạ độ có đánh số, vẽ bảng toạ độ và xuất danh mục mốc ra tệp. Có chấm, hiện trạng,
/// kiểm chi tiết và làm giúp từng bước.
/// </summary>
public sealed partial class SurveyLesson1 : ILessonRuntime, ILessonDemo, ILessonVerify
{
    /// <summary>
    /// Plan tolerance for Check and Summary. Elevation there uses 0.005 m, and Verify tightens
    /// every coordinate to 0.001 m.
    /// </summary>
    private const double Tol = 0.01; // 1 cm
    /// <summary>
    /// Filled on first read of Marks or Details and never reset, so later reads return the same
    /// lists.
    /// </summary>
    static List<ControlPoint> _marks;
    static List<DemoPoint> _details;

    public LessonDef Lesson => SurveyLesson1Def.Lesson;
    /// <summary>
    /// Each read calls DemoTerrain.Generate again; only Marks and Details keep what they derive
    /// from it.
    /// </summary>
    static DemoData Data => DemoTerrain.Generate();
    static List<ControlPoint> Marks => _marks ?? (_marks = SurveyLesson1Def.Marks(Data));
    static List<DemoPoint> Details => _details ?? (_details = SurveyLesson1Def.DetailPoints(Data));

    /// <summary>
    /// Intentionally empty: this lesson draws nothing beyond the standard demo drawing.
    /// </summary>
    public void DrawExtras(Database db, DemoData data)
    {
    }

    /// <summary>Ghi tệp mốc và tệp điểm chi tiết của bài vào thư mục đã cho.</summary>
    public IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data)
    {
        string markPath = Path.Combine(folder, baseName + " Moc.txt");
        string detailPath = Path.Combine(folder, baseName + " Diem chi tiet.txt");
        // The mark file is written with a UTF-8 byte order mark and the detail file without one.
        File.WriteAllText(markPath, SurveyLesson1Def.MarkFileText(data), new UTF8Encoding(true)); // có BOM
        File.WriteAllText(detailPath, SurveyLesson1Def.DetailFileText(data), new UTF8Encoding(false));
        return new[] { markPath, detailPath };
    }

    /// <summary>
    /// No per-step setup is needed when a step is entered.
    /// </summary>
    public void Entered(Document doc, LessonStep step)
    {
    }

    /// <summary>
    /// Name match ignores case and returns the first hit, or null when the name is absent.
    /// </summary>
    static ControlPoint Find(List<ControlPoint> list, string name) =>
        list.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));


    /// <summary>Kết quả quét mô hình: tỉ lệ điểm chi tiết đã phun, số điểm ghi toạ độ có đánh số,
    /// số dòng bảng toạ độ.</summary>
    private sealed record Scan(double DetailShare, int Numbered, int TableRows);

    /// <summary>Quét không gian mô hình một lần (không đổi mô hình).</summary>
    static Scan ScanModel(Database db)
    {
        // Sets of names, so several entities at one detail point count once. Numbered labels are
        // compared without case.
        HashSet<string> details = new();
        HashSet<string> numbered = new(StringComparer.OrdinalIgnoreCase);
        int tableRows = 0;
        // Keys are 1 m grid cells (floored East, North). ToDictionary throws if two detail points
        // share a cell, so the data must keep them at least a cell apart.
        Dictionary<(long, long), DemoPoint> want = Details.ToDictionary(
            p => ((long)Math.Floor(p.East), (long)Math.Floor(p.North)), p => p);
        using (Transaction t = db.TransactionManager.StartOpenCloseTransaction())
        {
            BlockTableRecord ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Classes are compared on the ObjectId before opening, so entities of other types are
            // never opened.
            RXClass vertexClass = RXObject.GetClass(typeof(DBPoint));
            RXClass refClass = RXObject.GetClass(typeof(BlockReference));
            RXClass textClass = RXObject.GetClass(typeof(DBText));
            RXClass tableClass = RXObject.GetClass(typeof(Table));
            foreach (ObjectId id in ms)
            {
                if (id.IsErased) continue;
                RXClass cls = id.ObjectClass;
                if (cls == vertexClass || cls == refClass)
                {
                    // A DBPoint counts only when it is off layer "DEMO-KY1-DIEM", compared without
                    // case. A block reference counts only when its name is exactly
                    // "ZALDELIA_DIEMCOS".
                    Point3d? at = t.GetObject(id, OpenMode.ForRead) switch
                    {
                        DBPoint p when !p.Layer.Equals("DEMO-KY1-DIEM", StringComparison.OrdinalIgnoreCase) => p.Position,
                        BlockReference r when r.Name == "ZALDELIA_DIEMCOS" => r.Position,
                        _ => null,
                    };
                    if (at is not { } pos) continue;
                    DemoPoint match = Match(want, pos.X, pos.Y);
                    if (match != null) details.Add(match.Name);
                }
                else if (cls == textClass)
                {
                    if (t.GetObject(id, OpenMode.ForRead) is DBText x
                        && NumberedPoint.Decode(DrawHelper.TagOf(x)) is { } np) numbered.Add(np.Label);
                }
                else if (cls == tableClass)
                {
                    // Only tables whose tag starts with this prefix count. Two rows are
                    // subtracted, so a 6-row table gives 4; with several tables the largest wins.
                    if (t.GetObject(id, OpenMode.ForRead) is Table tb
                        && DrawHelper.TagOf(tb) is { } tag && tag.StartsWith("KL_BANG|BẢNG TOẠ ĐỘ", StringComparison.Ordinal))
                        tableRows = Math.Max(tableRows, tb.Rows.Count - 2); // trừ tiêu đề + dòng đầu
                }
            }
            // Nothing was modified; committing just ends the read transaction.
            t.Commit();
        }
        // With no detail points the share is 0 rather than a division by zero. For example, 19 of
        // 20 found gives 0.95, which passes Check.
        return new Scan(Details.Count == 0 ? 0 : (double)details.Count / Details.Count, numbered.Count, tableRows);
    }

    /// <summary>Tìm điểm chi tiết cách (x, y) không quá 2 cm, xét cả các ô 1 m lân cận.</summary>
    static DemoPoint Match(Dictionary<(long, long), DemoPoint> want, double x, double y)
    {
        long bx = (long)Math.Floor(x), by = (long)Math.Floor(y);
        for (long i = bx - 1; i <= bx + 1; i++)
        for (long j = by - 1; j <= by + 1; j++)
            if (want.TryGetValue((i, j), out DemoPoint p) && Math.Abs(p.East - x) <= 0.02
                && Math.Abs(p.North - y) <= 0.02) return p;
        return null;
    }

    /// <summary>Làm giúp một bước của bài.</summary>
    public void Help(Document doc, LessonStep step)
    {
        Database db = doc.Database;
        // Every case writes to the drawing, so the whole step runs under a document lock.
        using (doc.LockDocument())
        {
            Survey.SurveySettings st = Survey.SurveySettings.Load();
            switch (step.Key)
            {
                case "nhapmoc":
                {
                    // Parses the same text that WriteFiles puts in the mark file. Each point is
                    // saved with no old name, then drawn.
                    ControlPointFile.Result file = ControlPointFile.Parse(SurveyLesson1Def.MarkFileText(Data));
                    foreach (ControlPoint p in file.Points)
                        SurveyStore.SavePoint(db, p, null);
                    ControlPointDrawer.Draw(db, file.Points, st);
                    break;
                }
                case "danhmuc":
                {
                    ControlPoint old = SurveyStore.Find(db, "M4")
                        ?? throw new UserException("Danh mục chưa có mốc M4 — làm bước 1 (Nhập file mốc) trước.");
                    // Copies the catalog's M4 and replaces only its elevation with the answer
                    // key's; old.Name tells SavePoint which entry to replace.
                    ControlPoint updated = old with { H = Marks.First(m => m.Name == "M4").H };
                    SurveyStore.SavePoint(db, updated, old.Name);
                    ControlPointDrawer.Draw(db, new[] { updated }, st);
                    break;
                }
                case "phundiem":
                    InsertDetails(doc);
                    break;
                case "ghitoado":
                {
                    List<ControlPoint> catalog = SurveyStore.ListPoints(db);
                    List<NumberedPoint> existing = ReadNumbered(db);
                    // Numbering continues after the highest existing label, and next advances only
                    // when a new label is drawn.
                    int next = NumberedPoint.Next(existing, "");
                    foreach (string name in new[] { "M1", "M2", "M3", "M4" })
                    {
                        ControlPoint cp = Find(catalog, name)
                            ?? throw new UserException("Danh mục chưa có mốc " + name + " — làm bước 1 trước.");
                        // A mark already labelled within 1 mm in N and E is skipped, so running
                        // this step twice adds no duplicate labels.
                        if (existing.Any(h => Math.Abs(h.N - cp.N) < 0.001 && Math.Abs(h.E - cp.E) < 0.001)) continue;
                        NumberedPoint np = new NumberedPoint("", next++, cp.N, cp.E, cp.H, cp.Name);
                        // Converts 5 mm on paper to model units at the map scale and splits it
                        // along a 45° diagonal. At scale 500 that is 2.5 m, or about 1.768 m on
                        // each axis.
                        double offset = 5.0 * st.MapScale / 1000.0 / Math.Sqrt(2.0);
                        SurveyTools.DrawCoordinateLabel(doc, cp.Pos, cp.H, np.Label + " (" + cp.Name + ")",
                            new Point3d(cp.E + offset, cp.N + offset, 0), st);
                        DrawNumberMark(db, np, st);
                    }
                    break;
                }
                case "bangtoado":
                {
                    List<ControlPoint> catalog = SurveyStore.ListPoints(db);
                    if (catalog.Count == 0)
                        throw new UserException("Danh mục chưa có mốc nào — làm bước 1 trước.");
                    // Uses st.Decimals digits, with negatives clamped to zero; Decimals 3 gives
                    // format "0.000".
                    string Fmt(double v) => v.ToString("0." + new string('0', Math.Max(st.Decimals, 0)), CultureInfo.InvariantCulture);
                    string[] header = { "STT", "Tên điểm", "X (m)", "Y (m)", "H (m)" };
                    // The X column holds N and the Y column holds E. A mark without elevation gets
                    // an empty H cell, and STT counts from 1.
                    List<string[]> rows = catalog.Select((r, k) => new[]
                    {
                        (k + 1).ToString(CultureInfo.InvariantCulture), r.Name, Fmt(r.N), Fmt(r.E),
                        r.H is { } h ? Fmt(h) : "",
                    }).ToList();
                    DemoExtents ext = Data.Extents;
                    // The table is anchored 70 m east of and 280 m south of the top-right corner
                    // of the demo extents.
                    VolumeService.InsertTable(doc, new Point3d(ext.MaxE + 70, ext.MaxN - 280, 0), "BẢNG TOẠ ĐỘ ĐIỂM (VN-2000)",
                        header, rows, st.TextHeight, "GC-TOA_DO");
                    break;
                }
                case "xuatmoc":
                {
                    List<ControlPoint> catalog = SurveyStore.ListPoints(db);
                    if (catalog.Count == 0)
                        throw new UserException("Danh mục chưa có mốc nào — làm bước 1 trước.");
                    string folder = Path.GetDirectoryName(db.Filename);
                    // When the drawing path has no folder, such as an unsaved drawing, the demo
                    // default folder is used. The file name comes from the drawing's name.
                    string path = Path.Combine(string.IsNullOrEmpty(folder) ? DemoDrawingBuilder.DefaultFolder : folder,
                        Path.GetFileNameWithoutExtension(db.Filename) + " - Danh muc moc xuat.txt");
                    ControlPointFile.Write(path, catalog);
                    doc.Editor.WriteMessage($"\n[ZALDELIA] Làm giúp: đã xuất {catalog.Count} mốc ra {Path.GetFileName(path)}.\n");
                    break;
                }
                default:
                    throw new UserException("Bước \"" + step.Title + "\" chưa có làm giúp.");
            }
            // Runs only after a case succeeds; a UserException skips the refresh.
            SurveyController.Instance.Refresh(doc);
        }
    }

    /// <summary>Chèn các điểm chi tiết còn thiếu bằng khối điểm cao độ.</summary>
    static void InsertDetails(Document doc)
    {
        Database db = doc.Database;
        // Returns at once when every detail point is already found. Only a full share skips; 95%
        // still inserts the rest.
        if (ScanModel(db).DetailShare >= 1.0) return;
        Dictionary<(long, long), DemoPoint> want = Details.ToDictionary(
            p => ((long)Math.Floor(p.East), (long)Math.Floor(p.North)), p => p);
        HashSet<string> present = new();
        using (Transaction t = db.TransactionManager.StartOpenCloseTransaction())
        {
            BlockTableRecord ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Only cos blocks count as present here. A detail point marked by a DBPoint alone
                // still gets a block inserted.
                if (t.GetObject(id, OpenMode.ForRead) is BlockReference r && r.Name == "ZALDELIA_DIEMCOS"
                    && Match(want, r.Position.X, r.Position.Y) is { } match)
                    present.Add(match.Name);
            }
            t.Commit();
        }
        CosSettings cos = CosAutoUpdater.SettingsOf(doc);
        // The updater is suspended for the whole insertion. The block definition it receives is
        // reported to it through KnownDefinition before any insert.
        using (CosAutoUpdater.Suspend(db))
        using (Transaction t = db.TransactionManager.StartTransaction())
        {
            // Ensures the layer exists in this transaction, with colour 2, before blocks are
            // placed on it.
            ObjectId layer = LayerService.EnsureStandard(db, t, "TD-DIEM_COS", 2, LineWeight.ByLineWeightDefault);
            ObjectId block = CosPointBlock.Ensure(db, t, cos.Decimals);
            CosAutoUpdater.KnownDefinition(db, block);
            BlockTableRecord ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            foreach (DemoPoint d in Details.Where(p => !present.Contains(p.Name)))
                CosPointBlock.Insert(db, t, ms, block, layer, d.East, d.North, d.Z, d.Name, d.Code,
                    cos.TextHeight, cos.Decimals, cos.ShowStt, cos.ShowCode);
            t.Commit();
        }
    }

    /// <summary>Vẽ dấu số thứ tự: chấm nhỏ tại điểm và vòng tròn chứa số lệch chéo lên trên.</summary>
    static void DrawNumberMark(Database db, NumberedPoint np, Survey.SurveySettings st)
    {
        // The circle radius grows with label length but never falls below 0.8·height. At height 2,
        // "3" gives max(1.46, 1.6) = 1.6, while "12" gives 2.22. The centre is then pushed
        // diagonally by (radius + 0.25·height)/√2, so the circle clears the dot.
        double height = st.TextHeight;
        string label = np.Label;
        double radius = Math.Max(0.38 * height * label.Length + 0.35 * height, 0.8 * height);
        double offset = (radius + 0.25 * height) / Math.Sqrt(2.0);
        Point3d center = new Point3d(np.E + offset, np.N + offset, 0);
        using (DrawHelper dh = new DrawHelper(db, "TD:SO"))
        {
            // Small dot at the point itself, 0.15·height in radius.
            dh.Add(new Circle(new Point3d(np.E, np.N, 0), Vector3d.ZAxis, height * 0.15), "GC-TOA_DO");
            dh.Add(new Circle(center, Vector3d.ZAxis, radius), "GC-TOA_DO");
            // The tag is set before the text is added. The text is the entity that ReadNumbered
            // and ScanModel decode back into a NumberedPoint.
            dh.Tag = np.Encode();
            dh.Text(label, center.X, center.Y, height, "GC-TOA_DO", TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
            dh.Commit();
        }
    }

    /// <summary>Đọc các điểm ghi toạ độ có đánh số đã có trong mô hình.</summary>
    static List<NumberedPoint> ReadNumbered(Database db)
    {
        List<NumberedPoint> list = new();
        using (Transaction t = db.TransactionManager.StartOpenCloseTransaction())
        {
            BlockTableRecord ms = (BlockTableRecord)t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            RXClass textClass = RXObject.GetClass(typeof(DBText));
            foreach (ObjectId id in ms)
            {
                // Only DBText whose tag decodes as a NumberedPoint is kept; other text is ignored.
                if (id.ObjectClass == textClass && t.GetObject(id, OpenMode.ForRead) is DBText x
                    && NumberedPoint.Decode(DrawHelper.TagOf(x)) is { } np)
                    list.Add(np);
            }
            t.Commit();
            return list;
        }
    }

    public Dictionary<string, bool> Check(Document doc)
    {
        Database db = doc.Database;
        List<ControlPoint> catalog = SurveyStore.ListPoints(db);
        // A single model-space scan feeds every drawn-entity item below.
        Scan scan = ScanModel(db); // 1 lần quét cho các mục chấm
        ControlPoint m4 = Find(catalog, "M4");
        // Keys match the step keys that Help handles.
        return new Dictionary<string, bool>
        {
            ["nhapmoc"] = Marks.All(m =>
            {
                ControlPoint p = Find(catalog, m.Name);
                return p != null && Math.Abs(p.N - m.N) <= Tol && Math.Abs(p.E - m.E) <= Tol;
            }),
            ["danhmuc"] = m4 != null && m4.H != null && Math.Abs(m4.H.Value - Marks.First(m => m.Name == "M4").H.Value) <= 0.005,
            ["phundiem"] = scan.DetailShare >= 0.95,
            ["ghitoado"] = scan.Numbered >= 4,
            ["bangtoado"] = scan.TableRows >= 4,
            ["xuatmoc"] = ExportedFile(db) != null,
        };
    }

    /// <summary>Hiện trạng: số mốc khớp, điểm chi tiết đã phun, ghi toạ độ, bảng toạ độ và tệp
    /// đã xuất.</summary>
    public List<string> Summary(Document doc)
    {
        Database db = doc.Database;
        List<ControlPoint> catalog = SurveyStore.ListPoints(db);
        Scan scan = ScanModel(db);
        // A mark counts only when its plan position matches within 1 cm and both elevations exist
        // and agree within 5 mm.
        int matched = Marks.Count(m =>
        {
            ControlPoint p = Find(catalog, m.Name);
            return p != null && Math.Abs(p.N - m.N) <= Tol && Math.Abs(p.E - m.E) <= Tol
                && p.H != null && m.H != null && Math.Abs(p.H.Value - m.H.Value) <= 0.005;
        });
        string exported = ExportedFile(db);
        return new List<string>(4)
        {
            $"Danh mục mốc: {matched} / {Marks.Count} mốc đúng toạ độ và cao độ (đáp số:"
                + $" M4 H = {Marks.First(m => m.Name == "M4").H:0.00} m — tệp mốc ghi thiếu).",
            $"Điểm chi tiết đã phun: {Math.Round(scan.DetailShare * Details.Count)} / {Details.Count}.",
            $"Ghi toạ độ có đánh số: {scan.Numbered} điểm; bảng toạ độ: "
                + $"{(scan.TableRows > 0 ? scan.TableRows + " dòng" : "chưa có")}.",
            exported != null ? "Tệp xuất cho máy đo: " + Path.GetFileName(exported) + "." : "Chưa thấy tệp danh mục mốc xuất ra trong thư mục tệp demo.",
        };
    }

    /// <summary>Chi tiết từng mốc (X, Y, H, khớp/không) + điểm chi tiết + ghi toạ độ + bảng + tệp
    /// xuất.</summary>
    public List<(bool Ok, string Detail)> Verify(Document doc)
    {
        Database db = doc.Database;
        List<ControlPoint> catalog = SurveyStore.ListPoints(db);
        List<(bool, string)> rows = new();
        foreach (ControlPoint m in Marks)
        {
            ControlPoint p = Find(catalog, m.Name);
            // Stricter than Check: N, E and H must all agree within 1 mm, and a missing catalog H
            // fails.
            bool ok = p != null && Math.Abs(p.N - m.N) <= 0.001 && Math.Abs(p.E - m.E) <= 0.001
                && p.H is { } ph && Math.Abs(ph - m.H.Value) <= 0.001;
            rows.Add((ok, "mốc " + m.Name + ": " + (p == null ? "không có trong danh mục"
                : string.Format(
                    "X {0:0.000} Y {1:0.000} H {2:0.000} (đáp số {3:0.000} {4:0.000} {5:0.000})",
                    p.N, p.E, p.H, m.N, m.E, m.H))));
        }
        Scan scan = ScanModel(db);
        // A threshold of 0.999 effectively demands every detail point, unlike the 0.95 used in
        // Check.
        rows.Add((scan.DetailShare >= 0.999, $"điểm chi tiết {Math.Round(scan.DetailShare * Details.Count)} / {Details.Count}"));
        rows.Add((scan.Numbered >= 4, $"số thứ tự ghi toạ độ: {scan.Numbered} (≥ {4})"));
        // The table needs at least one row per answer-key mark, rather than the fixed 4 used in
        // Check.
        rows.Add((scan.TableRows >= Marks.Count, $"bảng toạ độ {scan.TableRows} dòng (≥ {Marks.Count})"));
        string exported = ExportedFile(db);
        // The export passes only if reading it back yields as many points as the current catalog
        // holds.
        rows.Add((exported != null && ControlPointFile.Read(exported).Points.Count == catalog.Count,
            "tệp xuất: " + (exported != null ? Path.GetFileName(exported) : "không có")));
        return rows;
    }
}
