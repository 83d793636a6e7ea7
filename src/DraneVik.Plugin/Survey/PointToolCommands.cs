/*
 * Provides four surveyor drawing commands: join named points into 2D or 3D polylines, place
 * elevation point blocks at the vertices of picked lines, draw a 3D polyline through picked
 * elevation point blocks, and smooth and thin a contour polyline in place. Each command method
 * runs inside CommandGuard.Run, asks its questions on the editor, then hands plain values to an
 * internal static core method that does the database work. The core methods lock the document and
 * write in one transaction or DrawHelper, so each command's result is undone as a whole. Static
 * fields keep the last prefix, layer, smoothing level, tolerance and thinning settings between
 * runs in the same session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Survey;

public class PointToolCommands
{
    /// <summary>
    /// Invariant culture keeps numbers in prompts, messages and generated serial labels independent
    /// of the machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Tham số lọc đỉnh dùng chung: góc giữ đỉnh gãy và phạm vi lọc.
    internal static double ThinAngle = 15;
    /// <summary>
    /// These two static values outlive a single call, so a change made through AskThin is the
    /// default for every later prompt in the session.
    /// </summary>
    internal static ThinScope ThinRange = ThinScope.All;

    /// <summary>
    /// Builds the suffix shown in AskThin's prompt. For example, ThinAngle 15.5 with scope All
    /// gives the angle part "15.5°" followed by the scope name. When ThinAngle is 0 the angle part
    /// switches to the text saying no break vertices are kept.
    /// </summary>
    internal static string ThinSummary
        => (ThinAngle > 0 ? "giữ đỉnh gãy ≥ " + ThinAngle.ToString("0.#", Inv) + "°" : "không giữ đỉnh gãy")
           + ", " + ThinScopes.Name(ThinRange);

    // Hỏi một giá trị số; từ khóa Goc đặt góc giữ đỉnh gãy, Phamvi đặt phạm vi lọc, rồi hỏi lại.
    // Trả null khi Esc.
    internal static double? AskThin(Autodesk.AutoCAD.EditorInput.Editor ed, string message, double def)
    {
        // The loop only ends on a number or a cancel. Each keyword changes a setting and then
        // prompts again, so the refreshed ThinSummary is shown.
        while (true)
        {
            var o = new PromptDoubleOptions(message + " — " + ThinSummary) { DefaultValue = def };
            o.UseDefaultValue = true;
            o.AllowNegative = false;
            // Zero and negative values are refused for the main value, but zero is allowed for the
            // angle sub-prompt, where it turns off the keeping of break vertices.
            o.AllowZero = false;
            o.Keywords.Add("Goc");
            o.Keywords.Add("Phamvi");
            var r = ed.GetDouble(o);
            if (r.Status == PromptStatus.OK) return r.Value;
            // Any status other than OK or Keyword, such as Esc, returns null, so the caller must
            // treat null as a cancel.
            if (r.Status != PromptStatus.Keyword) return null;
            if (r.StringResult == "Goc")
            {
                var g = new PromptDoubleOptions("\nGóc đổi hướng tối thiểu để giữ đỉnh gãy của đường 3D (độ, 0 = không giữ)")
                {
                    DefaultValue = ThinAngle,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = true,
                };
                var rg = ed.GetDouble(g);
                // The angle is capped at 179 degrees, so a value of 180 or more is stored as 179.
                // A cancelled sub-prompt leaves ThinAngle unchanged and returns to the main
                // prompt.
                if (rg.Status == PromptStatus.OK) ThinAngle = Math.Min(rg.Value, 179);
            }
            else
            {
                var ks = new PromptKeywordOptions("\nPhạm vi lọc [Tatca/Tren3D/Ngoai3D]", "Tatca Tren3D Ngoai3D") { AllowNone = true };
                // The current scope is offered as the default, so pressing Enter keeps it.
                // AllowNone makes Enter return a non-OK status, which leaves ThinRange as it was.
                ks.Keywords.Default = ThinRange == ThinScope.OnLines ? "Tren3D"
                    : ThinRange == ThinScope.OffLines ? "Ngoai3D" : "Tatca";
                var rr = ed.GetKeywords(ks);
                if (rr.Status == PromptStatus.OK)
                    ThinRange = rr.StringResult == "Tren3D" ? ThinScope.OnLines
                        : rr.StringResult == "Ngoai3D" ? ThinScope.OffLines : ThinScope.All;
            }
        }
    }

    /// <summary>Layer mặc định của đường nối điểm.</summary>
    public const string JoinLayer = "TD-NOI_DIEM";

    [CommandMethod("ZALDELIA_TD_NOIDIEM")]
    public void JoinByNames()
        => CommandGuard.Run("ZALDELIA_TD_NOIDIEM", (doc, ed) =>
        {
            // A null dialog result means the user closed the dialog, and the command ends without
            // drawing anything.
            var dlg = PointJoinDialog.Show(doc.Database);
            if (dlg == null) return;
            var missingAll = new List<string>();
            // Lookup turns the named point list into a name-to-coordinate map and adds names to
            // missingAll. Those names are reported below under the duplicate-name message.
            var lookup = PointJoin.Lookup(NamedPoints(doc.Database, dlg.FromCos, dlg.FromCatalog,
                dlg.FromLabels, SurveySettings.Load().MatchRadius), missingAll);
            // An empty lookup stops the command before any line is parsed, because no name could
            // be resolved.
            if (lookup.Count == 0)
                throw new UserException("Bản vẽ không có điểm nào có tên (điểm cos có STT, mốc trong danh mục, POINT có tên ghi cạnh).");

            var lines = PointJoin.Parse(dlg.Text);
            // Each parsed text line becomes at most one polyline. Per-line problems come back in
            // result.Messages instead of stopping the command.
            var result = DrawJoins(doc, lines, lookup, dlg.ThreeD, dlg.CloseAll, dlg.Layer);
            ed.WriteMessage($"\n[ZALDELIA] Nối điểm: vẽ {result.Drawn} đường ({(dlg.ThreeD ? "polyline 3D" : "polyline 2D")}, layer {dlg.Layer}) từ {lines.Count} dòng; {lookup.Count} điểm có tên trong bản vẽ.");
            foreach (var m in result.Messages) ed.WriteMessage("\n  " + m);
            // Duplicate entries are collapsed with Distinct, and only the first 15 are printed, to
            // keep the command line short.
            if (missingAll.Count > 0)
                ed.WriteMessage("\n  Tên trùng ở 2 vị trí (lấy điểm đầu tiên): "
                    + string.Join(", ", missingAll.Distinct().Take(15)));
            ed.WriteMessage("\n");
        });

    /// <summary>
    /// Drawn always equals Ids.Count. Messages holds one text per problem line, in input order.
    /// </summary>
    internal sealed record JoinResult(int Drawn, List<ObjectId> Ids, List<string> Messages);

    /// <summary>Vẽ mỗi dòng thành một polyline (2D hoặc 3D) qua các điểm tìm được theo tên;
    /// dòng còn dưới 2 điểm thì bỏ; đóng kín khi dòng yêu cầu hoặc closeAll, nếu có ≥ 3 điểm.</summary>
    internal static JoinResult DrawJoins(Document doc, IReadOnlyList<JoinLine> lines,
        IReadOnlyDictionary<string, (double, double, double)> lookup, bool threeD, bool closeAll, string layer, string? tag = null)
    {
        // This missingAll is local to DrawJoins and is returned as JoinResult.Messages. It is
        // separate from the list of the same name in JoinByNames.
        var db = doc.Database;
        var missingAll = new List<string>();
        var ids = new List<ObjectId>();
        // The document lock allows writing from a command context. DrawHelper collects every
        // polyline under one tag, which defaults to "TDNOI", until Commit is called.
        using (doc.LockDocument())
        using (var draw = new DrawHelper(db, tag ?? "TDNOI"))
        {
            foreach (var line in lines)
            {
                var r = PointJoin.Resolve(line, lookup);
                // Only the first 20 missing names of a line are listed. An ellipsis marks lines
                // that have more.
                if (r.Missing.Count > 0)
                    missingAll.Add($"Dòng {line.Line}: không có điểm {string.Join(", ", r.Missing.Take(20))}" + (r.Missing.Count > 20 ? "…" : ""));
                // A line that resolves to fewer than 2 points cannot form a segment. It is
                // reported and skipped, and the remaining lines are still drawn.
                if (r.Points.Count < 2)
                {
                    missingAll.Add($"Dòng {line.Line}: còn {r.Points.Count} điểm — không vẽ.");
                    continue;
                }
                // Closing needs at least 3 points. A line marked closed that has exactly 2 points
                // is drawn open.
                bool closed = (line.Closed || closeAll) && r.Points.Count >= 3;
                Entity ent;
                if (threeD)
                {
                    // The 3D branch keeps each point's Z. The 2D branch passes only X and Y to
                    // draw.Poly, so elevations are dropped there.
                    var pts = new Point3dCollection(r.Points.Select(p => new Point3d(p.E, p.N, p.H)).ToArray());
                    ent = draw.Add(new Polyline3d(Poly3dType.SimplePoly, pts, closed), layer);
                }
                else
                    ent = draw.Poly(r.Points.Select(p => (p.E, p.N)), layer, closed);
                ids.Add(ent.ObjectId);
            }
            // A single Commit after the loop writes all polylines together.
            draw.Commit();
        }
        return new JoinResult(ids.Count, ids, missingAll);
    }

    /// <summary>Các điểm có tên trong bản vẽ: cos = điểm cos có tên; labels = POINT/block ghép
    /// với text gần nhất trong bán kính; catalog = mốc trong danh mục khảo sát.</summary>
    internal static List<(string Name, double X, double Y, double Z)> NamedPoints(Database db,
        bool cos, bool catalog, bool labels, double radius)
    {
        // Points are gathered in a fixed order: elevation points, then label-matched geometry,
        // then catalog marks. Nothing is deduplicated here, so one name can appear several times.
        var points = new List<(string, double, double, double)>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Elevation point names are trimmed, and points whose trimmed name is empty are left
            // out.
            if (cos)
                foreach (var pt in ThinService.Scan(tr, ms.Cast<ObjectId>(), false))
                    if (pt.Name.Trim().Length > 0)
                        points.Add((pt.Name.Trim(), pt.X, pt.Y, pt.Z));
            if (labels)
            {
                // Geometry candidates are DBPoints and block references that are not elevation
                // point blocks. Elevation point blocks reach the list only through the cos branch
                // above.
                var geom = new List<(double, double, double)>();
                var texts = new List<PlainText>();
                foreach (ObjectId id in ms)
                {
                    var o = tr.GetObject(id, OpenMode.ForRead);
                    switch (o)
                    {
                        case DBPoint pt:
                            geom.Add((pt.Position.X, pt.Position.Y, pt.Position.Z));
                            break;
                        // The IsCos check needs the transaction, so this case opens the block
                        // definition data through tr while scanning.
                        case BlockReference br when !CosPointBlock.IsCos(br, tr):
                            geom.Add((br.Position.X, br.Position.Y, br.Position.Z));
                            break;
                        case DBText t:
                            // Label text is reduced with DrawingLabels.Plain before matching. For
                            // MText this means the formatting codes in Contents do not reach the
                            // name.
                            texts.Add(new PlainText(DrawingLabels.Plain(t.TextString), t.Position.X, t.Position.Y, t.Height));
                            break;
                        case MText m:
                            texts.Add(new PlainText(DrawingLabels.Plain(m.Contents), m.Location.X, m.Location.Y, m.TextHeight));
                            break;
                    }
                }
                // Matching runs only when both lists are non-empty. Each match pairs a geometry
                // position with the nearest text within the given radius.
                if (geom.Count > 0 && texts.Count > 0)
                    foreach (var lp in DrawingLabels.Match(geom, texts, radius))
                        if (lp.Name is { Length: > 0 } nm)
                            // Z = 0 thì lấy cao độ H của nhãn.
                            points.Add((nm, lp.X, lp.Y, Math.Abs(lp.Z) > 1e-9 ? lp.Z : lp.H ?? 0));
            }
            // The model space transaction ends before the catalog is read, because
            // SurveyStore.ListPoints takes only the database.
            tr.Commit();
        }
        // Catalog marks use E as X and N as Y. A mark with no height H gets Z = 0.
        if (catalog)
            foreach (var p in SurveyStore.ListPoints(db))
                points.Add((p.Name, p.E, p.N, p.H ?? 0));
        return points;
    }

    [CommandMethod("ZALDELIA_TD_DIEMDINH", CommandFlags.UsePickSet)]
    public void CosAtVertices()
        => CommandGuard.Run("ZALDELIA_TD_DIEMDINH", (doc, ed) =>
        {
            // The filter uses DXF names. POLYLINE covers both old-style 2D and 3D polylines, and
            // LWPOLYLINE covers lightweight ones.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POLYLINE,LWPOLYLINE,LINE") });
            // CommandFlags.UsePickSet makes an existing selection usable here. The filter is
            // applied only when the user is prompted, and CosAtVertices ignores unsupported types.
            var pre = ed.SelectImplied();
            var sel = pre.Status == PromptStatus.OK && pre.Value.Count > 0
                ? pre
                : ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn polyline 3D / polyline có cao độ (mép, chân tầng, tuyến đo): " }, filter);
            if (sel.Status != PromptStatus.OK) return;
            var pr = ed.GetString(new PromptStringOptions($"\nTiền tố STT điểm mới (vd D → D1, D2…; Enter = {(_prefix.Length > 0 ? _prefix : "không đánh STT")}; - = bỏ): ") { AllowSpaces = false });
            if (pr.Status != PromptStatus.OK) return;
            var typed = pr.StringResult.Trim();
            // "-" clears the remembered prefix so no serials are written, Enter keeps the previous
            // prefix, and any other text replaces it for this and later runs.
            if (typed == "-") _prefix = "";
            else if (typed.Length > 0) _prefix = typed;
            var r = CosAtVertices(doc, sel.Value.GetObjectIds(), _prefix);
            ed.WriteMessage($"\n[ZALDELIA] Điểm cos tại đỉnh: tạo {r.Created} điểm (layer TD-DIEM_COS) từ {r.Lines} đường; bỏ {r.Duplicates} đỉnh trùng / đã có điểm cos"
                + (r.Flat > 0 ? $"; bỏ {r.Flat} đường không có cao độ (Z = 0 — gán cao độ trước: ZALDELIA_TD_GANDM / ZALDELIA_LT_GANCAO)" : "")
                + ". U để hoàn tác.\n");
        });

    /// <summary>
    /// Duplicates counts both vertices that repeat another new vertex and vertices that fall on an
    /// existing elevation point. Flat counts input lines whose vertices all have Z = 0.
    /// </summary>
    internal readonly record struct VertexResult(int Created, int Lines, int Duplicates, int Flat, List<ObjectId> Ids);

    /// <summary>Điểm cos 3D tại đỉnh đường (polyline 3D, polyline có cao độ, line): bỏ đường
    /// không có cao độ, bỏ đỉnh trùng nhau hoặc trùng điểm cos đã có (sai số tol);
    /// đánh STT theo tiền tố, nối tiếp số đã có, và ghi mã code nếu có.</summary>
    internal static VertexResult CosAtVertices(Document doc, IReadOnlyList<ObjectId> ids,
        string prefix, double tol = 0.001, string? code = null)
    {
        // The existing elevation points in pts and the new vertices in points3d are both passed to
        // UniqueVertices, so a new point is never placed on top of an old one within tol.
        var db = doc.Database;
        var lines = 0; var flat = 0;
        var points3d = new List<(double, double, double)>();
        var pts = new List<(double, double)>();
        var made = new List<ObjectId>();
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var block = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Điểm cos đã có: vị trí để bỏ đỉnh trùng, STT để đánh số tiếp.
            var serials = new List<string>();
            // Checking the DXF name "INSERT" on the ObjectId avoids opening every model space
            // entity. Only block references go on to the IsCos test.
            foreach (ObjectId id in block)
                if (id.ObjectClass.DxfName == "INSERT" && tr.GetObject(id, OpenMode.ForRead) is BlockReference br
                    && CosPointBlock.IsCos(br, tr))
                {
                    pts.Add((br.Position.X, br.Position.Y));
                    // Existing serials are gathered only when a prefix is in use, because without
                    // a prefix no numbering is done.
                    if (prefix.Length > 0) serials.Add(CosPointBlock.Attr(br, tr, "STT"));
                }
            foreach (var id in ids)
            {
                var verts = Vertices3d(tr.GetObject(id, OpenMode.ForRead), tr);
                // Unsupported objects return no vertices and are skipped without being counted in
                // either Lines or Flat.
                if (verts.Count == 0) continue;
                // A line whose vertices all have |Z| < 1e-9 is treated as having no elevation.
                // None of its vertices are used, because they would place points at height 0.
                if (verts.All(v => Math.Abs(v.Z) < 1e-9)) { ++flat; continue; }
                ++lines;
                points3d.AddRange(verts);
            }
            // UniqueVertices returns indexes into points3d of the vertices to create. Their count
            // sets both Created and, by subtraction, Duplicates.
            var keep = PointJoin.UniqueVertices(points3d, tol, pts);
            var z = CosAutoUpdater.SettingsOf(doc);
            var layer = LayerService.EnsureStandard(db, tr, "TD-DIEM_COS", 2, LineWeight.ByLineWeightDefault);
            // The block definition is ensured with the current decimal setting before any insert,
            // so every new point uses the same definition.
            var def = CosPointBlock.Ensure(db, tr, z.Decimals);
            CosAutoUpdater.KnownDefinition(db, def);
            block.UpgradeOpen();
            // Numbering continues after the existing serials. If Next returns 8, serial starts at
            // 7 and the pre-increment below gives the first new point prefix + "8".
            var serial = prefix.Length > 0 ? SerialNumbers.Next(serials, prefix) - 1 : 0;
            foreach (var i in keep)
            {
                var (x, y, zv) = points3d[i];
                var stt = prefix.Length > 0 ? prefix + (++serial).ToString(Inv) : "";
                // A null code becomes an empty string. The settings read from the document (z)
                // control text height, decimals and which attributes are shown.
                made.Add(CosPointBlock.Insert(db, tr, block, def, layer, x, y, zv, stt, code ?? "",
                    z.TextHeight, z.Decimals, z.ShowStt, z.ShowCode).ObjectId);
            }
            tr.Commit();
            return new VertexResult(made.Count, lines, points3d.Count - keep.Count, flat, made);
        }
    }

    /// <summary>Đỉnh (x, y, z): polyline 3D bỏ đỉnh điều khiển, polyline 2D lấy Z = Elevation,
    /// polyline theo từng đỉnh, line theo StartPoint/EndPoint.</summary>
    internal static List<(double X, double Y, double Z)> Vertices3d(DBObject o, Autodesk.AutoCAD.DatabaseServices.Transaction tr)
    {
        // Every branch returns a new list, and unsupported types return an empty one, so callers
        // can test Count instead of null.
        switch (o)
        {
            case Polyline3d p3:
                // Control vertices of spline-fit 3D polylines are frame points, not points on the
                // curve, so they are left out.
                return p3.Cast<ObjectId>().Select(v => (Autodesk.AutoCAD.DatabaseServices.PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead))
                    .Where(v => v.VertexType != Vertex3dType.ControlVertex)
                    .Select(v => (v.Position.X, v.Position.Y, v.Position.Z)).ToList();
            case Polyline2d p2:
                return p2.Cast<ObjectId>().Select(v => (Autodesk.AutoCAD.DatabaseServices.Vertex2d)tr.GetObject(v, OpenMode.ForRead))
                    .Where(v => v.VertexType != Vertex2dType.SplineControlVertex)
                    .Select(v => (v.Position.X, v.Position.Y, p2.Elevation)).ToList();
            case Polyline pl:
                // GetPoint3dAt returns each lightweight vertex in world coordinates, with its Z
                // taken from the polyline's elevation and plane.
                return Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint3dAt(i))
                    .Select(q => (q.X, q.Y, q.Z)).ToList();
            case Line l:
                return new() { (l.StartPoint.X, l.StartPoint.Y, l.StartPoint.Z),
                               (l.EndPoint.X, l.EndPoint.Y, l.EndPoint.Z) };
            default:
                return new();
        }
    }

    [CommandMethod("ZALDELIA_TD_POLYDIEM")]
    public void PolyFromCos()
        => CommandGuard.Run("ZALDELIA_TD_POLYDIEM", (doc, ed) =>
        {
            // Enter returns status None, which is not OK, so bySerial stays false and picking
            // order is used. Only Cancel ends the command.
            var kw = new PromptKeywordOptions("\nThứ tự nối [Lanluot/STT]", "Lanluot STT") { AllowNone = true };
            kw.Keywords.Default = "Lanluot";
            var how = ed.GetKeywords(kw);     // Enter = Lần lượt
            if (how.Status == PromptStatus.Cancel) return;
            bool bySerial = how.Status == PromptStatus.OK && how.StringResult == "STT";

            var made = new List<ObjectId>();
            var db = doc.Database;
            if (bySerial)
            {
                var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nKhoanh các điểm cos cần nối (nối theo STT tăng dần): " },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "INSERT") }));
                if (sel.Status != PromptStatus.OK) return;
                // The selection filter admits any block reference. Blocks that are not elevation
                // points are dropped later in the PolyFromCos core.
                made.AddRange(sel.Value.GetObjectIds());
            }
            else
            {
                while (true)
                {
                    // AllowNone lets Enter finish the picking. The prompt number is always one
                    // more than the points already picked.
                    var o = new PromptEntityOptions($"\nBấm điểm cos thứ {made.Count + 1} (Enter = xong)") { AllowNone = true };
                    o.SetRejectMessage("\nChỉ chọn điểm cos (block).");
                    o.AddAllowedClass(typeof(BlockReference), exactMatch: false);
                    // The undo keyword is offered only after the first pick, so there is always a
                    // point to remove.
                    if (made.Count > 0) o.Keywords.Add("Bolai");
                    var r = ed.GetEntity(o);
                    if (r.Status == PromptStatus.Keyword)
                    {
                        // Undo removes the most recent pick and clears its highlight, so the
                        // highlighted set matches the made list.
                        if (made.Count > 0) { Highlight(made[made.Count - 1], false); made.RemoveAt(made.Count - 1); }
                        continue;
                    }
                    if (r.Status == PromptStatus.None) break;
                    // On Esc or an error every highlight is cleared before returning, because
                    // highlights stay on the screen otherwise.
                    if (r.Status != PromptStatus.OK) { foreach (var done in made) Highlight(done, false); return; }
                    // Picking the same block twice is refused, so the polyline never repeats a
                    // vertex through a double click.
                    if (made.Contains(r.ObjectId)) { ed.WriteMessage("\n  Điểm này đã chọn."); continue; }
                    if (!IsCos(db, r.ObjectId)) { ed.WriteMessage("\n  Không phải điểm cos ZALDELIA."); continue; }
                    made.Add(r.ObjectId); Highlight(r.ObjectId, true);
                }
                // Highlights are only a visual cue during picking. They are removed before
                // drawing.
                foreach (var done in made) Highlight(done, false);
            }

            var kwm = new PromptKeywordOptions("\nĐường [Ho/Kin]", "Ho Kin") { AllowNone = true };
            kwm.Keywords.Default = "Ho";
            var mode = ed.GetKeywords(kwm);   // Enter = Hở
            if (mode.Status == PromptStatus.Cancel) return;
            // An empty answer keeps the remembered layer. A valid typed name becomes the new
            // remembered layer for later runs.
            var lo = new PromptStringOptions("\nLayer đường nối <" + _polyLayer + ">: ") { AllowSpaces = false };  // Enter = mặc định
            var lr = ed.GetString(lo);
            if (lr.Status != PromptStatus.OK) return;
            var layer = lr.StringResult.Trim().Length > 0 ? lr.StringResult.Trim() : _polyLayer;
            if (!ValidLayer(layer)) throw new UserException($"Tên layer \"{layer}\" không hợp lệ.");
            _polyLayer = layer;

            // The closed flag is true only when "Kin" was chosen. Enter or any other answer gives
            // an open polyline.
            var (n, _) = PolyFromCos(doc, made, bySerial, mode.Status == PromptStatus.OK && mode.StringResult == "Kin", layer);
            ed.WriteMessage($"\n[ZALDELIA] Đã vẽ polyline 3D qua {n} điểm cos ({(bySerial ? "theo STT" : "theo thứ tự bấm")}, layer {layer}). U để hoàn tác.\n");
        });

    /// <summary>
    /// Returns false for names that the platform symbol-name check rejects, with the vertical bar
    /// not allowed, and for the empty string.
    /// </summary>
    internal static bool ValidLayer(string name)
    {
        try { SymbolUtilityServices.ValidateSymbolName(name, false); return name.Length > 0; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return false; }
    }

    private static string _prefix = "";
    private static string _polyLayer = JoinLayer;

    /// <summary>Tô sáng (highlight) nhanh để báo đã chọn — bỏ khi xong/lùi.</summary>
    private static void Highlight(ObjectId id, bool on)
    {
        // An open-close transaction is enough here, because highlighting only changes the display
        // and does not modify the entity.
        using var tr = id.Database.TransactionManager.StartOpenCloseTransaction();
        if (tr.GetObject(id, OpenMode.ForRead) is Entity e) { if (on) e.Highlight(); else e.Unhighlight(); }
        tr.Commit();
    }

    /// <summary>
    /// Lets the picking loop reject a block at once, before it is added and highlighted.
    /// </summary>
    private static bool IsCos(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        bool ok = tr.GetObject(id, OpenMode.ForRead) is BlockReference br && CosPointBlock.IsCos(br, tr);
        tr.Commit();
        return ok;
    }

    /// <summary>Dựng polyline 3D nối các điểm cos đã chọn. Trả (số đỉnh, Id polyline).</summary>
    internal static (int Count, ObjectId Id) PolyFromCos(Document doc, IReadOnlyList<ObjectId> ids,
        bool bySerial, bool closed, string? layer = null, string? tag = null)
    {
        // Blocks that are not elevation points are skipped silently. The count check below runs
        // only on the blocks that remain.
        var db = doc.Database;
        var pts = new List<(string Stt, Point3d P)>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br || !CosPointBlock.IsCos(br, tr)) continue;
                // br.Position carries the insertion Z, so the 3D polyline takes each point's
                // elevation from its block position.
                pts.Add((CosPointBlock.Attr(br, tr, "STT"), br.Position));
            }
            tr.Commit();
        }
        // Fewer than 2 valid points cannot form a polyline, so this throws a user message instead
        // of drawing.
        if (pts.Count < 2) throw new UserException("Cần ít nhất 2 điểm cos ZALDELIA.");
        if (bySerial)   // nối theo STT tăng dần
            pts = PointJoin.OrderBySerial(pts.Select(p => p.Stt).ToList()).Select(i => pts[i]).ToList();

        using (doc.LockDocument())
        using (var group = new DrawHelper(db, tag ?? "TDNOI"))
        {
            // A closed request with only 2 points gives an open polyline, because closing needs 3
            // vertices.
            var pl = group.Add(new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(pts.Select(p => p.P).ToArray()), closed && pts.Count >= 3), layer);
            group.Commit();
            return (pts.Count, pl.ObjectId);
        }
    }

    /// <summary>
    /// Both values persist for the session. _tolerance stays null until the first run, so the first
    /// default comes from the map scale.
    /// </summary>
    private static int _smooth = 2;
    private static double? _tolerance;

    /// <summary>Sửa đường đồng mức tại chỗ: bấm 2 điểm giới hạn đoạn cần sửa (Enter = cả đường),
    /// làm trơn Chaikin rồi lược đỉnh theo sai lệch cho phép (mặc định 0,1 mm trên giấy theo tỷ lệ
    /// bản đồ). Giữ cao độ, layer, màu.</summary>
    [CommandMethod("ZALDELIA_TD_SUADM")]
    public void EditContour()
        => CommandGuard.Run("ZALDELIA_TD_SUADM", (doc, ed) =>
        {
            var entOpts = new PromptEntityOptions("\nChọn đường đồng mức cần sửa (polyline / polyline 3D): ");
            entOpts.SetRejectMessage("\nChỉ chọn polyline hoặc polyline 3D.");
            // exactMatch true accepts lightweight polylines and 3D polylines only. Old-style 2D
            // polylines and other curve subclasses are rejected at the prompt.
            entOpts.AddAllowedClass(typeof(Polyline), exactMatch: true);
            entOpts.AddAllowedClass(typeof(Polyline3d), exactMatch: true);
            var pick = ed.GetEntity(entOpts);
            if (pick.Status != PromptStatus.OK) return;
            // Picked points are in the current UCS, and TransformBy with the UCS matrix converts
            // them to world coordinates for EditContourCore.
            var wcs = ed.CurrentUserCoordinateSystem;   // điểm bấm theo UCS; đổi sang WCS
            var fromApt = ed.GetPoint(new PromptPointOptions("\nĐiểm đầu đoạn cần sửa trên đường (Enter = cả đường): ") { AllowNone = true });
            // Enter at the first point edits the whole line. Only Cancel ends the command.
            if (fromApt.Status == PromptStatus.Cancel) return;
            Point3d? a = null, b = null;
            if (fromApt.Status == PromptStatus.OK)
            {
                a = fromApt.Value.TransformBy(wcs);
                // The base point is the raw UCS pick, so the rubber band starts from the first
                // point. Only the stored points a and b are converted.
                var toApt = ed.GetPoint(new PromptPointOptions("\nĐiểm cuối đoạn cần sửa: ") { UseBasePoint = true, BasePoint = fromApt.Value });
                if (toApt.Status != PromptStatus.OK) return;
                b = toApt.Value.TransformBy(wcs);
            }
            // Limits of 0 to 5 are enforced by the prompt. The chosen value is remembered for the
            // next run.
            var smOpts = new PromptIntegerOptions("\nMức làm trơn (số vòng Chaikin 0–5, 0 = chỉ lược đỉnh)") { DefaultValue = _smooth, UseDefaultValue = true, LowerLimit = 0, UpperLimit = 5 };
            var smRes = ed.GetInteger(smOpts);
            if (smRes.Status != PromptStatus.OK) return;
            _smooth = smRes.Value;
            // The map scale is rounded to an integer before the default tolerance is computed,
            // which happens only while no tolerance has been entered in this session.
            var tol = _tolerance ?? MapTools.ContourTolerance((int)Math.Round(SurveySettings.Load().MapScale));
            var tolOpts = new PromptDoubleOptions("\nLược đỉnh dày: sai lệch cho phép (m, 0 = không lược; mặc định 0,1 mm trên giấy)")
            { DefaultValue = tol, UseDefaultValue = true, AllowNegative = false, AllowZero = true };
            var tolRes = ed.GetDouble(tolOpts);
            if (tolRes.Status != PromptStatus.OK) return;
            _tolerance = tolRes.Value;
            var r = EditContourCore(doc, pick.ObjectId, a, b, _smooth, tolRes.Value);
            ed.WriteMessage($"\n[ZALDELIA] Sửa đồng mức: {r.Before} → {r.After} đỉnh (đoạn sửa {r.Free} đỉnh{(a == null ? ", cả đường" : "")}), giữ cao độ {r.Z.ToString("0.###", Inv)}, layer, màu. U để hoàn tác.\n");
        });

    /// <summary>
    /// Before and After are vertex counts of the original line and of the edited list. Free is the
    /// number of vertices marked editable in the overlap flags, and Z is the reference elevation.
    /// </summary>
    internal readonly record struct ContourEditResult(int Before, int After, int Free, double Z);

    /// <summary>Sửa đồng mức tại chỗ: a/b (WCS, bỏ trống = cả đường) cắt về vị trí gần nhất
    /// trên đường; làm trơn Chaikin + lược đỉnh; giữ id/layer/màu và cao độ; polyline 3D
    /// ghi lại Z từng đỉnh.</summary>
    internal static ContourEditResult EditContourCore(Document doc, ObjectId id, Point3d? a, Point3d? b,
        int smooth, double tol)
    {
        var db = doc.Database;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var ent = (Entity)tr.GetObject(id, OpenMode.ForRead);
            List<(double X, double Y)> all;
            bool closed;
            double z;
            var verts3 = new List<(double X, double Y, double Z)>();
            switch (ent)
            {
                // Case order matters: a lightweight polyline whose normal is not plan is caught
                // here before the general Polyline case below.
                case Polyline pl when !DrawHelper.IsPlan(pl.Normal):
                    throw new UserException("Đường đồng mức không nằm ngang (pháp tuyến nghiêng so với trục Z — vẽ ở UCS nghiêng) — không sửa được; đưa về mặt bằng trước.");
                case Polyline pl:
                    all = DrawHelper.Xy(pl, tr);
                    closed = pl.Closed;
                    // ElevationWcs is used when it returns a value. Otherwise the entity's own
                    // Elevation is used.
                    z = DrawHelper.ElevationWcs(pl) ?? pl.Elevation;
                    break;
                case Polyline3d p3:
                    verts3 = Vertices3d(p3, tr);
                    all = verts3.Select(q => (q.X, q.Y)).ToList();
                    closed = p3.Closed;
                    // A 3D polyline's reference elevation is its first vertex's Z. An empty vertex
                    // list falls back to 0 and is then rejected by the count check.
                    z = verts3.Count > 0 ? verts3[0].Z : 0;
                    break;
                default:
                    throw new UserException("Chỉ sửa được polyline (LWPOLYLINE) hoặc polyline 3D — polyline 2D kiểu cũ đổi bằng CONVERTPOLY trước.");
            }
            // Fewer than 3 vertices are refused before any cutting or smoothing.
            if (all.Count < 3) throw new UserException("Đường quá ít đỉnh (< 3) — không cần làm trơn.");

            List<(double X, double Y)> sub;
            bool[] overlap;
            if (a != null && b != null)
            {
                // Each pick is projected to the nearest segment index and parameter on the line.
                // Cut then extracts the part between the two projections and flags which vertices
                // are held fixed.
                var (i0, t0, _) = ContourEdit.Nearest(all, closed, a.Value.X, a.Value.Y);
                var (i1, t1, _) = ContourEdit.Nearest(all, closed, b.Value.X, b.Value.Y);
                (sub, overlap) = ContourEdit.Cut(all, closed, (i0, t0), (i1, t1));
                // When both picks project so close together that no vertex is free, there is
                // nothing to smooth, and the command stops with a message.
                if (ContourEdit.Free(overlap) == 0) throw new UserException("Hai điểm bấm quá gần nhau — đoạn sửa không có đỉnh nào.");
            }
            else
            {
                sub = all;
                overlap = new bool[all.Count];
                // For the whole line, an open polyline keeps its two end vertices fixed. A closed
                // one has no fixed vertex, so every vertex may move.
                if (!closed) { overlap[0] = true; overlap[overlap.Length - 1] = true; }
            }
            List<(double X, double Y)> edited = ContourEdit.Edit(sub, closed, overlap, smooth, tol);
            // Heavy thinning can leave fewer than 2 vertices. This check refuses such a result
            // before anything is written.
            if (edited.Count < 2) throw new UserException("Kết quả còn dưới 2 đỉnh — giảm sai lệch lược đỉnh.");

            // The entity was opened for read to inspect it. Editing happens on the same object, so
            // its ObjectId, layer and colour stay the same.
            ent.UpgradeOpen();
            if (ent is Polyline lw)
            {
                int orig = lw.NumberOfVertices;
                var sw = lw.GetStartWidthAt(0); var ew = lw.GetEndWidthAt(0);
                // ToList runs the Select before SetPlanVertices, so widths are read from the
                // original vertices. Indexes below orig keep their own widths, and extra vertices
                // copy vertex 0's widths.
                DrawHelper.SetPlanVertices(lw, edited.Select((q, i) => i < orig
                    ? new PlanVertex(q.X, q.Y, 0, lw.GetStartWidthAt(i), lw.GetEndWidthAt(i))
                    : new PlanVertex(q.X, q.Y, 0, sw, ew)).ToList());   // cao độ giữ theo Elevation của polyline
            }
            else if (ent is Polyline3d p3)
            {
                // Polyline3d: cả đường phẳng → mọi đỉnh đúng Z đường; đường nghiêng → nội suy
                // theo đường gốc, không đưa cả đường về 1 cao độ.
                bool onePlane = verts3.All(q => Math.Abs(q.Z - z) < 1e-6);
                // The old vertex ids are captured before appending, so the erase loop removes only
                // the original vertices.
                var oldVerts = p3.Cast<ObjectId>().ToList();
                foreach (var (x, y) in edited)
                {
                    // An inclined 3D contour gets each new vertex's Z from DriftStakes.ZAt over
                    // the original verts3, instead of flattening the whole line to z.
                    var zv = onePlane ? z : DriftStakes.ZAt(verts3, x, y);
                    var pv = new PolylineVertex3d(new Point3d(x, y, zv));
                    p3.AppendVertex(pv);
                    // Each appended vertex is new to the database and must be registered with the
                    // transaction, or it would not be saved on commit.
                    tr.AddNewlyCreatedDBObject(pv, add: true);
                }
                // Old vertices are erased only after the new ones are appended, so the polyline
                // always has vertices while it is being rebuilt.
                foreach (var ov in oldVerts) tr.GetObject(ov, OpenMode.ForWrite).Erase();
            }
            tr.Commit();
            // Free is computed again from the same overlap flags that were passed to Edit, so it
            // matches the count checked above.
            return new ContourEditResult(all.Count, edited.Count, ContourEdit.Free(overlap), z);
        }
    }
}
