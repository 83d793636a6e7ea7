/*
 * Runs the front-row burden check: it picks or creates a check project stored as JSON in the
 * drawing, then loops a dialog that edits and saves the project and dispatches the chosen action.
 * Read gathers the input for a project: holes from a design blast pattern or from stored actual
 * holes, crest and toe lines found by their handles, and an optional surface height lookup, plus a
 * note for each missing piece. BlastBurden.Evaluate turns that input into per-hole results. Draw,
 * Sheet/Rows and View3D consume those results. Pick actions store handles or holes in the project
 * and return to the dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using Microsoft.Win32;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// ZALDELIA_LT_DUONGCAN — kiểm đường cản W của lỗ hàng ngoài theo đường mép tầng và chân tầng.
/// Thuật toán ở BlastBurden.
/// Hồ sơ lưu trong bản vẽ, khoá ZALDELIA_LOTHIEN_DUONGCAN (DwgJsonStore.Save/List).
/// </summary>
public static class BurdenService
{
    /// <summary>
    /// Dictionary key that DwgJsonStore uses for the projects; changing it hides projects already
    /// saved in existing drawings.
    /// </summary>
    public const string Dict = "ZALDELIA_LOTHIEN_DUONGCAN";
    /// <summary>
    /// Layer for burden lines, labels and fail circles, and also for the inserted table.
    /// </summary>
    public const string Layer = "TK-NO_MIN_W";

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in table cells and labels, whatever
    /// the machine locale is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Column titles for the per-hole table; the order must match the thirteen cells that Rows
    /// builds.
    /// </summary>
    public static readonly string[] Header =
    [
        "Lỗ", "Hàng", "X (m)", "Y (m)", "Cos miệng", "Hàng ngoài",
        "c tới mép (m)", "W_ct (m)", "H (m)", "α (°)",
        "H·cotgα + c", "W dọc sườn (m) / cao độ", "Kết luận",
    ];

    // ---------------------------------------------------------------- lưu hồ sơ

    public static List<BurdenProject> List(Database db) =>
        DwgJsonStore.List<BurdenProject>(db, Dict).OrderBy(p => p.Name, Survey.Logic.NaturalComparer.Instance).ToList();

    /// <summary>
    /// Stamps the save time, then writes the project under its current name; Run passes oldName
    /// only when the dialog renamed the project.
    /// </summary>
    public static void Save(Database db, BurdenProject p, string? oldName = null)
    {
        p.Saved = DateTime.Now;
        DwgJsonStore.Save(db, Dict, p.Name, p, oldName);
    }

    // ------------------------------------------------- lệnh ZALDELIA_LT_DUONGCAN

    public static void Run(Document doc)
    {
        var db = doc.Database;
        var ed = doc.Editor;
        // A new project starts on the last stored blast, or on an empty blast name, which makes
        // Read use stored actual holes instead.
        var pick = ProjectPicker.Pick(doc, List(db), p => p.Name, p => p.Saved,
            n => new BurdenProject { Name = n, Blast = SurveyStore.ListBlast(db).LastOrDefault()?.Name ?? "" }, "Kiểm W");
        if (pick is null) return;
        var project = pick;
        // Tracks the name the project is stored under, so that a rename in the dialog is saved
        // against the previous entry.
        var oldName = project.Name;

        BurdenAction action;
        // Each pass reloads the blast and surface names so items created while picking appear,
        // shows the dialog and saves the edits. Pick actions continue the loop and every other
        // action ends the command.
        while (true)
        {
            var blasts = SurveyStore.ListBlast(db).Select(b => b.Name).ToList();
            var surfaces = SurfaceStore.List(db).Select(d => d.Name).ToList();
            // The dialog gets Read as a callback to preview the current input, and the existing
            // project names.
            var (next, edited) = BurdenDialog.Show(project, blasts, surfaces,
                p => Read(doc, p), List(db).Select(x => x.Name).ToList());
            action = next;
            // A null project means the dialog was cancelled, so nothing is saved.
            if (edited is null) return;
            project = edited;
            // Saving before acting means Draw, Insert and the picks always work on the stored
            // state.
            Save(db, project, oldName == project.Name ? null : oldName);
            oldName = project.Name;

            switch (action)
            {
                case BurdenAction.Draw:
                {
                    // Geometry is read again from the drawing on every run, so edits to crest or
                    // toe polylines since the last check are included.
                    var input = Read(doc, project);
                    var res = BlastBurden.Evaluate(input.Holes, input.Crest, input.Toe, project.Limits, input.Surface);
                    int drawn = Draw(db, project, res);
                    ed.WriteMessage($"\n[ZALDELIA] Đã vẽ đường cản {drawn} lỗ hàng ngoài (layer {Layer}).\n");
                    break;
                }
                case BurdenAction.Insert:
                {
                    var input = Read(doc, project);
                    var res = BlastBurden.Evaluate(input.Holes, input.Crest, input.Toe, project.Limits, input.Surface);
                    // The table title holds the upper-case project name and today's date as
                    // day.month.year.
                    SheetWriter.InsertAsk(doc,
                        $"KIỂM ĐƯỜNG CẢN W · {project.Name.ToUpperInvariant()} · NGÀY {DateTime.Today:dd.MM.yyyy}",
                        Sheet(project, input, res), VolumeCheckService.LoadSigners(), Layer);
                    return;
                }
                case BurdenAction.View3D:
                    View3D(doc, project);
                    return;
                case BurdenAction.PickCrest:
                // Crest and toe share one branch, and the flag chooses which handle list is
                // replaced; a cancelled selection returns null and leaves the list unchanged.
                case BurdenAction.PickToe:
                {
                    bool crest = action == BurdenAction.PickCrest;
                    var handles = PickLines(ed, crest ? "mép tầng" : "chân tầng");
                    if (handles is null) continue;
                    if (crest) project.Crest = handles; else project.Toe = handles;
                    Save(db, project);
                    continue;
                }
                case BurdenAction.PickHoles:
                {
                    // Taking actual holes clears Blast so that Read switches to the stored hole
                    // list; an empty or cancelled pick keeps the old holes and blast.
                    var holes = PickHoles(doc, project.Surface);
                    if (holes is { Count: > 0 })
                    {
                        project.Holes = holes;
                        project.Blast = "";
                        Save(db, project);
                    }
                    continue;
                }
                // Any other action only saves, reports and exits.
                default:
                    ed.WriteMessage($"\n[ZALDELIA] Đã lưu \"{project.Name}\".\n");
                    return;
            }
            // Reached only after the Draw branch breaks, which ends the command.
            return;
        }
    }

    /// <summary>
    /// Needs at least one stored project. A project newly named here has no blast and no holes, so
    /// View3D stops with the no-holes message.
    /// </summary>
    public static void Run3D(Document doc)
    {
        var projects = List(doc.Database);
        if (projects.Count == 0)
            throw new UserException("Bản vẽ chưa có hồ sơ kiểm đường cản. Chạy ZALDELIA_LT_DUONGCAN trước (chọn bãi nổ / lỗ, mép và chân tầng).");
        var pick = ProjectPicker.Pick(doc, projects, p => p.Name, p => p.Saved, n => new BurdenProject { Name = n }, "Kiểm W");
        if (pick is not null) View3D(doc, pick);
    }

    // ------------------------------------------------- đọc hồ sơ

    public static BurdenInput Read(Document doc, BurdenProject p)
    {
        var db = doc.Database;
        var notes = new List<string>();

        // Stays null when the project names no surface or that surface no longer exists; later
        // lookups then fall back to other heights or to 0.
        Func<double, double, double?>? surface = null;
        if (p.Surface.Length > 0)
        {
            var def = SurfaceStore.List(db).FirstOrDefault(d => d.Name == p.Surface);
            if (def is null)
                notes.Add("không còn bề mặt \"" + p.Surface + "\"");
            else
            {
                var tin = SurfaceService.GetOrBuild(doc, def).Tin;
                // Yields null outside the TIN, so callers can tell a missing height from a real
                // height of 0.
                surface = (x, y) => tin.TryGetZ(x, y, out var z) ? z : null;
            }
        }

        var holes = new List<BurdenHole>();
        // When a blast name is set it takes priority and its pattern is regenerated; the stored
        // actual holes are used only when the name is empty.
        if (p.Blast.Length > 0)
        {
            var b = SurveyStore.ListBlast(db).FirstOrDefault(x => x.Name == p.Blast);
            if (b is null)
                notes.Add("không còn bãi nổ \"" + p.Blast + "\"");
            else if (b.Boundary.Count < 3 || b.FrontA is null || b.FrontB is null)
                notes.Add("bãi nổ \"" + b.Name + "\" chưa có biên / mép tầng");
            else
            {
                // Collar heights come first from the blast's own surface and then from the project
                // surface; if neither exists, zf stays null and holes get no collar Z.
                var zf = b.Surface.Length > 0 ? OpenPitSurveyService.SurfaceZ(doc, b.Surface) : null;
                if (zf is null && surface is not null) zf = q => surface(q.E, q.N);
                var pattern = OpenPitSurvey.Pattern(
                    b.Boundary.Select(x => new Survey.Logic.NE(x[0], x[1])).ToList(),
                    new Survey.Logic.NE(b.FrontA[0], b.FrontA[1]),
                    new Survey.Logic.NE(b.FrontB[0], b.FrontB[1]),
                    b.Options, zf);
                int noPz = 0;
                foreach (var h in pattern)
                {
                    // A hole without a collar height is counted and skipped rather than given Z 0,
                    // which would distort its bench height.
                    if (h.CollarZ is not { } z) { noPz++; continue; }
                    // Design holes carry depth and row from the pattern and inclination from the
                    // blast options; actual holes below get no depth and the project-wide
                    // inclination.
                    holes.Add(new BurdenHole(h.Name, h.Pos.E, h.Pos.N, z, h.Depth, h.Row, b.Options.Inclination,
                        null, Manual(p, h.Name)));
                }
                if (noPz > 0)
                    notes.Add($"{noPz} lỗ chưa có cos miệng (ngoài bề mặt, chưa nhập cos) — bỏ qua");
            }
        }
        else
        {
            foreach (var h in p.Holes)
                holes.Add(new BurdenHole(h.Name, h.X, h.Y, h.Z, null, h.Row, p.Inclination, null, Manual(p, h.Name)));
        }
        if (holes.Count == 0) notes.Add("chưa có lỗ khoan");

        var crest = Lines(db, p.Crest, surface, notes, "mép tầng");
        var toe = Lines(db, p.Toe, surface, notes, "chân tầng");
        if (toe.Count == 0) notes.Add("chưa chọn đường chân tầng");
        if (crest.Count == 0) notes.Add("chưa chọn đường mép tầng");

        return new BurdenInput(holes, crest, toe, surface, notes);
    }

    /// <summary>
    /// A manual burden for a hole name is used only if positive: an entry of 0 gives null, and 4.5
    /// gives 4.5.
    /// </summary>
    private static double? Manual(BurdenProject p, string name) =>
        p.Manual.TryGetValue(name, out var w) && w > 0 ? w : null;

    /// <summary>handle → danh sách đỉnh. Đường toạ độ 0 (chưa gán cao độ trên bãi / không có bề mặt)
    /// thì lấy Z bề mặt nếu có. Line là trường hợp riêng 2 đỉnh.</summary>
    private static List<IReadOnlyList<P3>> Lines(Database db, List<string> handles,
        Func<double, double, double?>? surface, List<string> notes, string what)
    {
        var output = new List<IReadOnlyList<P3>>();
        int lost = 0, flat = 0;
        // The transaction only reads objects and is committed once after every handle has been
        // tried.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var text in handles)
        {
            List<P3>? pts = null;
            try
            {
                // Handles are stored as hex strings. A malformed string throws FormatException and
                // a missing handle throws an AutoCAD exception; both are caught and counted as
                // lost.
                var id = db.GetObjectId(false, new Handle(Convert.ToInt64(text, 16)), 0);
                if (!id.IsNull && !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Entity e)
                    pts = Points(e, tr);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
            catch (FormatException) { }
            // Erased, unsupported or single-point entities cannot form a line and are counted as
            // lost.
            if (pts is null || pts.Count < 2) { lost++; continue; }

            // toạ độ 0 trên CẢ đường = chưa gán cao độ (thường cùng nhau). Có bề mặt thì lấy
            // cao độ từ bề mặt (đúng như mép/chân), khỏi sửa nhiều polyline bằng tay trên bãi.
            if (pts.All(q => Math.Abs(q.Z) < 1e-9))
            {
                if (surface is not null)
                    pts = pts.Select(q => new P3(q.X, q.Y, surface(q.X, q.Y) ?? 0)).ToList();
                else flat++;
            }
            output.Add(pts);
        }
        tr.Commit();
        if (lost > 0) notes.Add($"{lost} đường {what} đã bị xóa / không đọc được");
        // Flat lines are still returned and evaluated at Z 0, so the note warns that the height
        // and angle results are wrong.
        if (flat > 0) notes.Add($"{flat} đường {what} cao độ 0 (chưa gán cao độ, không có bề mặt) — H, α không đúng");
        return output;
    }

    /// <summary>Định dạng: polyline / polyline 2D (cao độ lấy Elevation), polyline 3D (bỏ đỉnh điều khiển), LINE.</summary>
    private static List<P3>? Points(Entity e, Transaction tr)
    {
        // Lightweight and 2D polylines share one Elevation for all vertices; 3D polylines keep
        // each vertex Z and skip spline control vertices.
        switch (e)
        {
            case Polyline p:
                return (DrawHelper.Xy(p, tr) ?? new List<(double, double)>()).Select(q => new P3(q.Item1, q.Item2, p.Elevation)).ToList();
            case Polyline2d p2:
                return (DrawHelper.Xy(p2, tr) ?? new List<(double, double)>()).Select(q => new P3(q.Item1, q.Item2, p2.Elevation)).ToList();
            case Polyline3d p3:
                return p3.Cast<ObjectId>()
                    .Select(id => (PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead))
                    .Where(v => v.VertexType != Vertex3dType.ControlVertex)
                    .Select(v => new P3(v.Position.X, v.Position.Y, v.Position.Z)).ToList();
            case Line l:
                return new List<P3> { new(l.StartPoint.X, l.StartPoint.Y, l.StartPoint.Z),
                    new(l.EndPoint.X, l.EndPoint.Y, l.EndPoint.Z) };
            default:
                return null;
        }
    }

    private static List<string>? PickLines(Editor ed, string what)
    {
        var opts = new PromptSelectionOptions
        {
            MessageForAdding = "\nChọn các đường " + what + " (polyline / polyline 3D / line) gần bãi nổ: ",
        };
        // DXF group 0 filters by entity type; POLYLINE matches both old-style 2D and 3D polylines.
        var filter = new SelectionFilter(new[] { new TypedValue(0, "LWPOLYLINE,POLYLINE,LINE") });
        var res = ed.GetSelection(opts, filter);
        if (res.Status != PromptStatus.OK) return null;
        // Handles are saved instead of ObjectIds because ObjectIds do not persist between
        // sessions; Lines parses them back from hex.
        return res.Value.GetObjectIds().Select(id => id.Handle.ToString()).ToList();
    }

    /// <summary>Lấy lỗ thực tế: «Tep» (X Y Z — cao độ miệng) hoặc «Diem» (POINT có cao độ).
    /// Trả danh sách BurdenHoleData để xem lại + lưu vào hồ sơ.</summary>
    private static List<BurdenHoleData>? PickHoles(Document doc, string surfaceName)
    {
        var ed = doc.Editor;
        var o = new PromptKeywordOptions("\nLấy lỗ khoan thực tế từ [Tep/Diem] <Tep>: ") { AllowNone = true };
        o.Keywords.Add("Tep");
        o.Keywords.Add("Diem");
        var k = ed.GetKeywords(o);
        // Pressing Enter returns None and takes the default file source; only a cancel aborts.
        if (k.Status != PromptStatus.OK && k.Status != PromptStatus.None) return null;

        Func<double, double, double?>? surface = null;
        if (surfaceName.Length > 0)
        {
            var def = SurfaceStore.List(doc.Database).FirstOrDefault(d => d.Name == surfaceName);
            if (def is not null)
            {
                var tin = SurfaceService.GetOrBuild(doc, def).Tin;
                surface = (x, y) => tin.TryGetZ(x, y, out var z) ? z : null; // Z=0 → nội suy bề mặt
            }
        }

        var output = new List<BurdenHoleData>();
        if (k.Status == PromptStatus.OK && k.StringResult == "Diem")
        {
            var opt = new PromptSelectionOptions { MessageForAdding = "\nChọn các điểm lỗ khoan (POINT có cao độ miệng lỗ): " };
            var res = ed.GetSelection(opt, new SelectionFilter(new[] { new TypedValue(0, "POINT") }));
            if (res.Status != PromptStatus.OK) return null;
            using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
            int n = 0;
            foreach (var id in res.Value.GetObjectIds())
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not DBPoint p) continue;
                // A Z within 1e-9 of zero means the collar height was not given, so the surface is
                // sampled, with 0 when there is no surface or the point is outside it. Names L1,
                // L2 and so on follow selection order.
                double z = Math.Abs(p.Position.Z) > 1e-9 ? p.Position.Z : (surface?.Invoke(p.Position.X, p.Position.Y) ?? 0);
                output.Add(new BurdenHoleData { X = p.Position.X, Y = p.Position.Y, Z = z, Name = "L" + ++n });
            }
            tr.Commit();
        }
        else
        {
            var od = new OpenFileDialog
            {
                Title = "Tệp lỗ khoan thực tế (Tên X Y Z — cao độ miệng lỗ)",
                Filter = "Tệp toạ độ (*.txt;*.csv;*.dat)|*.txt;*.csv;*.dat|Tất cả (*.*)|*.*",
            };
            if (od.ShowDialog() != true) return null;
            // File holes keep the names from the file and use the same zero-Z surface fallback as
            // points.
            var parsed = PointFileParser.ParseFile(od.FileName);
            foreach (var pt in parsed.Points)
                output.Add(new BurdenHoleData
                {
                    X = pt.X, Y = pt.Y,
                    Z = Math.Abs(pt.Z) > 1e-9 ? pt.Z : (surface?.Invoke(pt.X, pt.Y) ?? 0),
                    Name = pt.Name,
                });
            // Unreadable lines are skipped, and only their count and the first error are shown.
            if (parsed.Errors.Count > 0)
                ed.WriteMessage($"\n[ZALDELIA] Bỏ {parsed.Errors.Count} dòng không đọc được (vd {parsed.Errors[0]}).");
        }
        ed.WriteMessage($"\n[ZALDELIA] Đã lấy {output.Count} lỗ khoan thực tế.\n");
        return output;
    }

    // ------------------------------------------------- bảng & vẽ

    private static string F(double? v, string fmt = "0.0") => v is { } x ? x.ToString(fmt, Inv) : "";

    /// <summary>
    /// Builds one row per result in Header order. Rows of 0 or less show blank, front holes show an
    /// x, and the wall burden is shown with its elevation, such as "5.2 / 112.0".
    /// </summary>
    public static List<string[]> Rows(BurdenProject p, IEnumerable<BurdenResult> res) =>
        res.Select(r => new[]
        {
            r.Hole.Name,
            r.Hole.Row > 0 ? r.Hole.Row.ToString(Inv) : "",
            F(r.Hole.X, "0.00"), F(r.Hole.Y, "0.00"),
            F(r.Hole.CollarZ, "0.00"),
            r.Front ? "x" : "",
            F(r.C, "0.0"),
            F(r.Wct) + (Manual(p, r.Hole.Name) is not null ? " (đo tay)" : ""),
            F(r.H), F(r.FaceAngle, "0"), F(r.WGeo),
            r.WFace is { } wf ? wf.ToString("0.0", Inv) + " / " + F(r.WFaceZ, "0.0") : "",
            r.Verdict,
        }).ToList();

    public static List<SheetBlock> Sheet(BurdenProject p, BurdenInput input, List<BurdenResult> res)
    {
        // The parameter block shows the hole source, the line counts, the surface and the allowed
        // range; a limit of 0 or less prints a dash to mean not set.
        var setting = new List<string[]>
        {
            new[] { "Lỗ khoan", p.Blast.Length > 0
                ? "bãi nổ thiết kế \"" + p.Blast + "\" (ZALDELIA_TD_KHOANNO)"
                : $"lỗ thực tế ({p.Holes.Count} lỗ), góc nghiêng {p.Inclination.ToString("0.#", Inv)}°" },
            new[] { "Mép tầng · chân tầng", $"{input.Crest.Count} · {input.Toe.Count} đường" },
            new[] { "Bề mặt dò W dọc sườn", p.Surface.Length > 0 ? p.Surface : "không dùng" },
            new[] { "Khoảng cho phép",
                "W ≥ " + (p.WMin > 0 ? F(p.WMin, "0.0#") : "—") + " m · W_ct ≤ " + (p.WMax > 0 ? F(p.WMax, "0.0#") : "—")
                + " m · c ≥ " + (p.CMin > 0 ? F(p.CMin, "0.0#") : "—") + " m · bua l_b = " + F(p.Stemming, "0.0#") + " m" },
        };
        if (input.Notes.Count > 0) setting.Add(new[] { "Lưu ý", string.Join("; ", input.Notes) });
        // Only Pass == false counts as failed, so holes with no verdict are not counted as bad.
        int front = res.Count(r => r.Front), bad = res.Count(r => r.Pass == false);
        setting.Add(new[] { "Tổng hợp", $"{res.Count} lỗ, {front} lỗ hàng ngoài, {bad} lỗ không đạt" });

        // Three blocks: parameters, the per-hole table and the basis text; Basis is told whether a
        // surface was available.
        return new(3)
        {
            new SheetBlock("THÔNG SỐ", new[] { "Mục", "Giá trị" }, setting),
            new SheetBlock("ĐƯỜNG CẢN TỪNG LỖ", Header, Rows(p, res)),
            new SheetBlock("CĂN CỨ, KÝ HIỆU", new[] { "Nội dung" },
                BlastBurden.Basis(p.Limits, p.Basis, input.Surface != null)
                    .Select(l => new[] { l }).ToList()),
        };
    }

    /// <summary>Vẽ đường cản lỗ hàng ngoài vào DWG, gom trong nhóm "LT:W:" + tên hồ sơ viết hoa.</summary>
    public static int Draw(Database db, BurdenProject p, List<BurdenResult> res)
    {
        // The slot key comes from the trimmed upper-case name, and clearing it first makes a
        // redraw replace the previous drawing instead of stacking on it. A renamed project draws
        // into a new slot.
        string slot = "LT:W:" + p.Name.Trim().ToUpperInvariant();
        DrawHelper.Clear(db, slot);
        // Text is 70% of the survey text height, and labels sit 0.6·h right of and 2.6·h below the
        // hole.
        double h = SurveySettings.Load().TextHeight * 0.7;

        using var ctx = new DrawHelper(db, slot);
        ctx.Layer(Layer, 6);
        int n = 0;
        foreach (var r in res.Where(r => r.Front))
        {
            // AutoCAD colour index 3 (green) means pass, 1 (red) means fail and 2 (yellow) means
            // no verdict.
            short ci = r.Pass switch { true => 3, false => 1, _ => 2 };
            // The burden line runs from the hole axis at the toe to the toe point, and only when a
            // toe point was found.
            if (r.ToePoint is { } toe)
                ctx.Poly(new[] { r.AxisAtToe, toe }, Layer, false, ci);
            string label = "W=" + F(r.Wct)
                + (r.C is { } cc ? " c=" + cc.ToString("0.0", Inv) : "")
                + (r.WFace is { } wf && p.Stemming > 0 ? " Wmin=" + wf.ToString("0.0", Inv) : "");
            ctx.AsNumber(ctx.Text(label, r.Hole.X + h * 0.6, r.Hole.Y - h * 2.6, h, Layer,
                TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, 0, ci));
            // The fail circle has radius 1.2·h and sits at Z 0, while its label uses the hole X
            // and Y.
            if (r.Pass == false) ctx.Add(new Circle(new Point3d(r.Hole.X, r.Hole.Y, 0), Vector3d.ZAxis, h * 1.2), Layer, ci);
            n++;
        }
        ctx.Commit();
        // Counts every front hole, including those drawn with a label but no burden line.
        return n;
    }

    // ------------------------------------------------- 3D

    public static void View3D(Document doc, BurdenProject p)
    {
        var input = Read(doc, p);
        if (input.Holes.Count == 0)
            throw new UserException($"Hồ sơ \"{p.Name}\" chưa có lỗ khoan: " + string.Join("; ", input.Notes));
        // Vẽ toàn bộ lỗ để thấy vùng đang kiểm.
        var evaluated = BlastBurden.Evaluate(input.Holes, input.Crest, input.Toe, p.Limits, input.Surface);
        var lines = new List<Viewer3DLine>();
        // Lowest Z over all toe vertices, or NaN when there are no toe lines; it serves as a
        // fallback for the depth.
        double toeZmin = input.Toe.SelectMany(l => l).Select(q => q.Z).DefaultIfEmpty(double.NaN).Min();
        foreach (var r in evaluated)
        {
            var h = r.Hole;
            // Depth order: the hole's own depth, then collar minus the hole's toe Z plus 1 m, then
            // collar minus the lowest toe Z plus 1 m, then 10. For example, collar 120 and toe Z
            // 108 give a depth of 13.
            double depth = h.Depth ?? (r.ToeZ is { } tz ? h.CollarZ - tz + 1 : double.IsNaN(toeZmin) ? 10 : h.CollarZ - toeZmin + 1);
            double dx = 0, dy = 0;
            // An inclined hole leans toward its toe point along a unit horizontal direction; a
            // hole of 89.999° or more stays vertical.
            if (r.ToePoint is { } tp && h.Inclination < 89.999)      // tới chân theo HƯỚNG lỗ
            {
                double dh = tp.Item1 - h.X, dk = tp.Item2 - h.Y, len = Math.Sqrt(dh * dh + dk * dk);
                if (len > 1e-9) { dx = dh / len; dy = dk / len; }
            }
            // The azimuth is measured clockwise from +Y, so 90° gives dx 1 and dy 0; it overrides
            // the toe direction.
            if (h.Azimuth is { } a) { dx = Math.Sin(a * Math.PI / 180); dy = Math.Cos(a * Math.PI / 180); }  // góc phương vị ưu tiên
            var e = BlastBurden.AxisAt(h, h.CollarZ - depth, dx, dy);
            (byte, byte, byte) col = r.Pass switch
            {
                true => (60, 200, 90),
                false => (230, 60, 50),
                _ => r.Front ? ((byte)240, (byte)200, (byte)40) : ((byte)170, (byte)170, (byte)180),
            };
            lines.Add(new Viewer3DLine("Lỗ khoan", h.Name + ": W_ct " + F(r.Wct) + " m, c " + F(r.C) + " m"
                + (r.WFace is { } wf ? ", W dọc sườn " + wf.ToString("0.0", Inv) + " m" : "") + " — " + r.Verdict,
                new[] { (h.X, h.Y, h.CollarZ), (e.Item1, e.Item2, h.CollarZ - depth) }, 0.35, col.Item1, col.Item2, col.Item3));
            // The burden segment is drawn at toe elevation, and only for front holes that have
            // both a toe point and a toe Z.
            if (r.Front && r.ToePoint is { } tp2 && r.ToeZ is { } toeZ)
                lines.Add(new Viewer3DLine("Đường cản W", h.Name + ": W_ct " + F(r.Wct) + " m",
                    new[] { (r.AxisAtToe.Item1, r.AxisAtToe.Item2, toeZ), (tp2.Item1, tp2.Item2, toeZ) }, 0.12, col.Item1, col.Item2, col.Item3));
        }
        foreach (var cl in input.Crest) lines.Add(new Viewer3DLine("Mép tầng", "Mép tầng", cl.Select(q => (q.X, q.Y, q.Z)).ToList(), 0.2, 80, 170, 255));
        foreach (var tl in input.Toe) lines.Add(new Viewer3DLine("Chân tầng", "Chân tầng", tl.Select(q => (q.X, q.Y, q.Z)).ToList(), 0.2, 200, 120, 255));

        var surfaces = new List<BuiltSurface>();
        // Only the project surface is shown, not a blast's own surface used for collar heights.
        if (p.Surface.Length > 0)
        {
            var def = SurfaceStore.List(doc.Database).FirstOrDefault(d => d.Name == p.Surface);
            if (def is not null) surfaces.Add(SurfaceService.GetOrBuild(doc, def));
        }
        // The legend colours must match the pass, fail, no-verdict and inner-hole colours chosen
        // above and the crest and toe line colours.
        Viewer3DWindow.Open(surfaces, new Viewer3DExtras("bãi nổ " + p.Name, lines,
            new List<(string, byte, byte, byte)>
            {
                ("Lỗ hàng ngoài đạt", 60, 200, 90),
                ("Lỗ hàng ngoài không đạt", 230, 60, 50),
                ("Hàng ngoài chưa nhập khoảng cho phép", 240, 200, 40),
                ("Lỗ hàng trong", 170, 170, 180),
                ("Mép tầng", 80, 170, 255),
                ("Chân tầng", 200, 120, 255),
            }));
    }
}
