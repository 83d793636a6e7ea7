/*
 * Implements the survey commands run from the editor: picking a point by click or by catalogue
 * name, importing POINT entities with nearby name labels into the catalogue, writing coordinate
 * labels and sequence numbers, inserting coordinate tables, and computing inverse and forward
 * legs. Each command loads SurveySettings at start and reports its result through the shared
 * controller's Status. Every entity drawn goes through DrawHelper with a tag prefix such as TD:SO
 * or TD:TOADO, and later commands find their own entities by it: Collect skips TD:MOC markers and
 * ReadNumbered reads back TD:SO| texts. Drawing X/Y is E/N, while labels and tables show X = N and
 * Y = E.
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
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Nhóm lệnh trắc địa ZALDELIA: đọc mốc từ bản vẽ, ghi toạ độ, bảng toạ độ,
/// nghịch trắc và thuận trắc trên mặt phẳng toạ độ x–y.
/// Toạ độ hiển thị theo quy ước trắc địa: X = N (tung), Y = E (hoành).
/// </summary>
public static class SurveyTools
{
    /// <summary>Layer ghi chú toạ độ.</summary>
    public const string NoteLayer = "GC-TOA_DO";

    /// <summary>Khoảng cách giữa điểm đo và chữ toạ độ khi không chỉ vị trí (mm trên giấy).</summary>
    const double AutoLabelMm = 5;

    /// <summary>
    /// Last Co/Khong answer to "write on drawing" in Inverse; being static, it survives between
    /// runs and documents and becomes the next default.
    /// </summary>
    static bool _inverseDraw;

    /// <summary>
    /// Shared controller that holds the full catalogue (All), the filtered view (Points) and the
    /// Status text that every command writes.
    /// </summary>
    static SurveyController C => SurveyController.Instance;

    /// <summary>
    /// Invariant culture keeps the decimal separator a dot whatever the system locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Builds a fixed-point pattern with exactly dec decimals, e.g. F(12.3456, 3) uses "0.000" and
    /// gives "12.346"; a negative dec is clamped to 0.
    /// </summary>
    static string F(double v, int dec) => v.ToString("0." + new string('0', Math.Max(dec, 0)), Inv);

    /// <summary>
    /// Builds the WCS point (X = E, Y = N) and applies the inverse UCS matrix, because prompt base
    /// points are given in UCS.
    /// </summary>
    internal static Point3d ToUcs(Editor ed, NE p) => new Point3d(p.E, p.N, 0).TransformBy(ed.CurrentUserCoordinateSystem.Inverse());

    /// <summary>
    /// Chọn điểm: bấm trên bản vẽ hoặc gõ tên mốc trong danh mục.
    /// </summary>
    static Picked? PickPoint(Document doc, string message, Picked? from = null, string keyword = null)
    {
        var ed = doc.Editor;
        // AllowArbitraryInput makes typed text come back with Keyword status, so a point name can
        // be typed; AllowNone lets Enter end the pick.
        var opt = new PromptPointOptions("\n" + message + " (bấm điểm hoặc gõ tên mốc)" + (keyword != null ? " [" + keyword + "]" : "") + ": ")
        {
            AllowArbitraryInput = true, AllowNone = true, AppendKeywordsToMessage = false,
        };
        if (keyword != null) opt.Keywords.Add(keyword);
        // With a previous point, a rubber line follows the cursor from it; the using disposes it
        // on every return, which unhooks the point monitor.
        using var band = from == null ? null : new RubberBand(ed, new Point3d(from.P.E, from.P.N, 0));
        while (true)
        {
            var r = ed.GetPoint(opt);
            // The command keyword is checked before arbitrary text because both arrive as Keyword
            // status; the result carries a default position, so callers must test Keyword before
            // reading P.
            if (r.Status == PromptStatus.Keyword && keyword != null && r.StringResult == keyword)
                return new Picked(default, null, null, keyword);
            if (r.Status == PromptStatus.OK)
            {
                // Picked points arrive in UCS; catalogue comparison and storage are done in WCS.
                var w = r.Value.TransformBy(ed.CurrentUserCoordinateSystem); // UCS → WCS
                // Khớp mốc danh mục trong ±1 mm để lấy tên và cao độ.
                var cp = C.All.FirstOrDefault(p => Math.Abs(p.E - w.X) < 1e-3 && Math.Abs(p.N - w.Y) < 1e-3);
                // H: ưu tiên cao độ đã lưu của mốc; không có thì lấy Z trên bản vẽ (Z ≠ 0).
                var h = cp?.H ?? (Math.Abs(w.Z) > 1e-9 ? w.Z : (double?)null);
                // NE takes N from drawing Y and E from drawing X.
                return new Picked(new NE(w.Y, w.X), h, cp?.Name);
            }
            // Any other typed text is treated as a point name; an unknown name prints a message
            // and prompts again rather than ending.
            if (r.Status == PromptStatus.Keyword && !string.IsNullOrWhiteSpace(r.StringResult))
            {
                var hit = SurveyStore.Find(doc.Database, r.StringResult);
                if (hit != null) return new Picked(hit.Pos, hit.H, hit.Name);
                ed.WriteMessage("\n[ZALDELIA] Không có mốc \"" + r.StringResult.Trim() + "\" trong danh mục.");
                continue;
            }
            // Enter, Esc or any other status returns null, which ends the caller's loop.
            return null;
        }
    }

    /// <summary>
    /// Đọc điểm đo từ bản vẽ: POINT (cao độ ở Z) + nhãn TEXT/MTEXT gần đó
    /// kiểu A1 / AT2 / M6 / C23 → lưu danh mục ZALDELIA.
    /// </summary>
    public static void ReadFromDrawing(Document doc)
    {
        var ed = doc.Editor;
        var cfg = SurveySettings.Load();
        var sopt = new PromptSelectionOptions { MessageForAdding = "\nChọn vùng có điểm đo (POINT + tên + cao độ), Enter = cả bản vẽ: " };
        // The filter keeps only POINT, TEXT and MTEXT, so labels are selected together with
        // points.
        var sel = ed.GetSelection(sopt, new SelectionFilter(new[]
        {
            new TypedValue((int)DxfCode.Start, "POINT,TEXT,MTEXT"),
        }));
        // Only Esc aborts; pressing Enter falls through and passes null ids below, which means the
        // whole model space.
        if (sel.Status == PromptStatus.Cancel) return;

        var dopt = new PromptDistanceOptions("\nBán kính tìm nhãn quanh điểm (m) <" + cfg.MatchRadius.ToString("0.##") + ">: ")
        {
            AllowNone = true, AllowNegative = false, AllowZero = false,
        };
        var ds = ed.GetDistance(dopt);
        if (ds.Status == PromptStatus.Cancel) return;
        // A typed radius becomes the saved default; Enter keeps the stored one.
        if (ds.Status == PromptStatus.OK) { cfg.MatchRadius = ds.Value; cfg.Save(); }

        var (found, total) = Collect(doc, sel.Status == PromptStatus.OK ? sel.Value.GetObjectIds() : null, cfg.MatchRadius);
        // The dialog returns null when dismissed, otherwise the chosen points and an optional
        // kind.
        var added = ReadPointsDialog.Show(found, total);
        if (added == null) return;

        var (toAdd, renamed, kept) = ToCatalog(doc.Database, added.Points, added.Kind);
        // Fails with a user message when every chosen name is already in the catalogue.
        if (toAdd.Count == 0)
            throw new UserException("Mọi điểm đã chọn đều có trong danh mục.");
        foreach (var p in toAdd)
            SurveyStore.SavePoint(doc.Database, p, null); // không có bản cũ ⇒ chỉ chèn

        // Refreshes the controller so its catalogue view includes the new points before the status
        // is reported.
        C.Refresh(doc);
        C.Status = $"Đã thêm {toAdd.Count:N0} điểm đọc từ bản vẽ"
                 + (renamed > 0 ? $" ({renamed} tên trùng đã thêm hậu tố _2, _3...)" : "")
                 + (kept > 0 ? $", bỏ {kept} điểm đã có" : "") + ".";
        ed.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
    }

    /// <summary>Đọc POINT + nhãn chữ quanh nó.</summary>
    public static (List<Found>, int) Collect(Document doc, IEnumerable<ObjectId> ids, double radius)
    {
        // pts and layers are parallel lists appended together; Match reports a point index that is
        // used to read layers, so they must stay aligned.
        var pts = new List<(double X, double Y, double Z)>();
        var layers = new List<string>();
        var labels = new List<PlainText>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // Null ids means every entity in model space.
            foreach (var id in ids ?? PointCollector.ModelSpace(doc.Database, tr))
                switch (tr.GetObject(id, OpenMode.ForRead))
                {
                    case DBPoint dp:
                        var tag = DrawHelper.TagOf(dp);
                        // Points whose tag starts with TD:MOC: were drawn by this add-in, and
                        // skipping them keeps a re-read from importing its own markers.
                        if (tag != null && tag.StartsWith("TD:MOC:")) break; // bỏ marker của chính ZALDELIA
                        pts.Add((dp.Position.X, dp.Position.Y, dp.Position.Z));
                        layers.Add(dp.Layer);
                        break;
                    case DBText txt:
                        // Label text is reduced to plain text by DrawingLabels.Plain; the
                        // insertion point and height go with it for matching.
                        labels.Add(new PlainText(DrawingLabels.Plain(txt.TextString), txt.Position.X, txt.Position.Y, txt.Height));
                        break;
                    case MText mtx:
                        labels.Add(new PlainText(DrawingLabels.Plain(mtx.Contents), mtx.Location.X, mtx.Location.Y, mtx.TextHeight));
                        break;
                }
            tr.Commit();
        }
        // Fails early when there are no POINT entities, before any matching.
        if (pts.Count == 0) throw new UserException("Không có POINT nào trong vùng chọn.");

        // Match pairs points with labels within the radius; entries without a name are dropped
        // below.
        var raw = DrawingLabels.Match(pts, labels, radius);
        var found = raw.Where(m => m.Name != null)
            .Select(m => new Found(m.Name, m.Y, m.X, m.H, m.Underground, layers[m.Index])).ToList();
        if (found.Count == 0)
            throw new UserException($"Có {pts.Count:N0} POINT nhưng không tìm thấy nhãn tên kiểu A1, AT2, M6... trong bán kính {radius:0.##} m. Thử tăng bán kính.");
        // The total POINT count is returned too, so the dialog can show how many of all points
        // were matched.
        return (found, pts.Count);
    }

    /// <summary>
    /// Chuyển điểm đọc được → catalog ZALDELIA: bỏ điểm trùng tên đã có trong danh mục,
    /// tên lặp trong lần đọc được thêm hậu tố (A1 → A1_2, _3...).
    /// <paramref name="kind"/> null ⇒ suy từ điểm trong lò hay không.
    /// </summary>
    public static (List<ControlPoint> ToAdd, int Renamed, int Kept) ToCatalog(
        Database db, IEnumerable<Found> found, string kind)
    {
        // Names already in the catalogue, compared case-insensitively.
        var taken = SurveyStore.ListPoints(db).Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Counts the suffix last used per read name, case-insensitively, so "a1" and "A1" count as
        // repeats.
        var used = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Names already given in this read, so a suffixed name cannot repeat a later label.
        var assigned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var toAdd = new List<ControlPoint>();
        int renamed = 0, kept = 0;
        foreach (var f in found)
        {
            var name = f.Name;
            // A name already in the catalogue is skipped and counted as kept, never renamed.
            if (taken.Contains(name)) { kept++; continue; }
            // Example: reads A1, A1, A1 with A1_2 already catalogued: the first stays A1 (count
            // 1), the second tries A1_2, finds it taken and becomes A1_3, and the third continues
            // from 3 to A1_4.
            var n = used.TryGetValue(name, out var c) ? c : assigned.Contains(name) ? 1 : 0;
            if (n > 0)
            {
                do name = $"{f.Name}_{++n}"; while (taken.Contains(name) || assigned.Contains(name));
                used[f.Name] = n; renamed++;
            }
            else used[name] = 1;
            assigned.Add(name);
            toAdd.Add(new ControlPoint
            {
                Name = name, N = f.N, E = f.E, H = f.H,
                Kind = kind ?? (f.Underground ? "Trong lò" : "Đường chuyền"),
                Note = "Đọc từ bản vẽ · layer " + f.Layer,
            });
        }
        return (toAdd, renamed, kept);
    }

    /// <summary>
    /// Viết "X = … Y = … H = …" (+ tên điểm) lên cạnh điểm trong bản vẽ, có đường dóng.
    /// Vị trí chữ: bấm vào, hoặc để trống → tự đặt chéo lên phải một đoạn ngắn.
    /// </summary>
    public static void LabelCoordinates(Document doc)
    {
        var ed = doc.Editor;
        var cfg = SurveySettings.Load();
        // Counts points labelled in this run, numbered or not.
        var manual = 0;
        var batch = new List<NumberedPoint>();
        // The first number continues after those already drawn with the current prefix.
        var next = cfg.NumberOn ? NextNumber(doc.Database, cfg.NumberPrefix) : 1;

        while (true)
        {
            var tag = cfg.NumberOn ? $"đánh số {cfg.NumberPrefix}{next}" + (cfg.NumberOnly ? ", chỉ ghi số" : "") : "không đánh số";
            // Typing the Danhso keyword opens the numbering settings instead of picking.
            var p = PickPoint(doc, "Điểm cần ghi toạ độ — " + tag, null, "Danhso");
            if (p == null) break;
            // AskNumbering may change the on/off state, prefix, start number and mode; Esc there
            // ends the loop.
            if (p.Keyword != null) { if (!AskNumbering(doc, cfg, ref next)) break; continue; }

            if (cfg.NumberOn)
            {
                var nb = new NumberedPoint(cfg.NumberPrefix, next, p.P.N, p.P.E, p.H, p.Name);
                // In NumberOnly mode only the circled number is drawn, and the coordinates are
                // left for the table.
                if (!cfg.NumberOnly)
                {
                    var labelAt = AskLabelPoint(ed, p.P, cfg);
                    // Esc at the label position ends the loop; points already drawn remain, and
                    // the table is still offered for them.
                    if (labelAt == null) break;
                    // Label title is the number, followed by the catalogue name in brackets when
                    // the point has one, e.g. "M3 (A1)".
                    DrawCoordinateLabel(doc, p.P, p.H, p.Name != null ? nb.Label + " (" + p.Name + ")" : nb.Label,
                        labelAt.Value, cfg);
                }
                DrawNumberMark(doc, nb, cfg);
                batch.Add(nb);
                // The number advances only after the mark is drawn.
                next++;
            }
            else
            {
                var labelAt = AskLabelPoint(ed, p.P, cfg);
                if (labelAt == null) break;
                DrawCoordinateLabel(doc, p.P, p.H, p.Name, labelAt.Value, cfg);
            }
            manual++;
        }
        if (manual > 0)
            C.Status = $"Đã ghi toạ độ {manual} điểm (layer {NoteLayer}).";

        // A table is offered only for points numbered in this run.
        if (batch.Count == 0) return;
        var opt = new PromptKeywordOptions($"\nChèn bảng toạ độ {batch.Count} điểm vừa đánh số? [Co/Khong] <Co>: ")
        { AllowNone = true, AppendKeywordsToMessage = false };
        opt.Keywords.Add("Co"); opt.Keywords.Add("Khong");
        var ans = ed.GetKeywords(opt);
        // Enter counts as Co; only Esc or Khong skips the table.
        if (ans.Status == PromptStatus.Cancel
            || (ans.Status == PromptStatus.OK && ans.StringResult == "Khong")) return;
        // The status is updated only when the table was actually inserted.
        if (InsertCoordinateTable(doc, batch.Select(r => (r.TableName, new NE(r.N, r.E), (double?)r.H)).ToList(), cfg))
            C.Status = $"Đã ghi toạ độ {manual} điểm + bảng toạ độ {batch.Count} điểm (layer {NoteLayer}).";
    }

    static Point3d? AskLabelPoint(Editor ed, NE p, SurveySettings st)
    {
        // A base point in UCS draws a rubber line from the measured point to the cursor.
        var lopt = new PromptPointOptions("\nVị trí đặt chữ <Enter = tự đặt chéo lên phải>: ")
        { UseBasePoint = true, BasePoint = ToUcs(ed, p), AllowNone = true };
        var r = ed.GetPoint(lopt);
        if (r.Status == PromptStatus.None)
        {
            // tự đặt chéo lên phải, cách 5 mm trên giấy (theo tỉ lệ bản đồ)
            var off = AutoLabelMm * st.MapScale / 1000 / Math.Sqrt(2);
            return new Point3d(p.E + off, p.N + off, 0);
        }
        // Returns the picked point in WCS, or null on Esc.
        return r.Status == PromptStatus.OK ? r.Value.TransformBy(ed.CurrentUserCoordinateSystem) : null;
    }

    /// <summary>Số kế tiếp cho tiền tố, theo các số đã đánh trên bản vẽ.</summary>
    static int NextNumber(Database db, string prefix)
        => NumberedPoint.Next(ReadNumbered(db, null), prefix);

    /// <summary>
    /// Returns false on Esc at any question so the caller stops; otherwise it saves the settings
    /// and sets the next number through the ref argument.
    /// </summary>
    static bool AskNumbering(Document doc, SurveySettings st, ref int next)
    {
        var ed = doc.Editor;
        var nopt = new PromptKeywordOptions("\nĐánh số thứ tự cho điểm ghi toạ độ? [Co/Khong] <" + (st.NumberOn ? "Co" : "Khong") + ">: ")
        { AllowNone = true, AppendKeywordsToMessage = false };
        nopt.Keywords.Add("Co"); nopt.Keywords.Add("Khong");
        var nres = ed.GetKeywords(nopt);
        if (nres.Status == PromptStatus.Cancel) return false;
        if (nres.Status == PromptStatus.OK) st.NumberOn = nres.StringResult == "Co";
        // Turning numbering off saves at once and skips the remaining questions.
        if (!st.NumberOn) { st.Save(); return true; }

        var popt = new PromptStringOptions("\nTiền tố số (vd M → M1, M2…; gõ - để không có tiền tố) <" + (st.NumberPrefix.Length > 0 ? st.NumberPrefix : "-") + ">: ")
        { AllowSpaces = false };
        var pres = ed.GetString(popt);
        if (pres.Status == PromptStatus.Cancel) return false;
        if (pres.Status == PromptStatus.OK && pres.StringResult.Trim().Length > 0)
            st.NumberPrefix = pres.StringResult.Trim() == "-" ? "" : pres.StringResult.Trim().Replace("|", "/");
        // The suggestion is computed after any prefix change, so each prefix continues its own
        // sequence.
        var sugg = NextNumber(doc.Database, st.NumberPrefix);
        var sopt = new PromptIntegerOptions($"\nSố bắt đầu <{sugg}>: ") { AllowNone = true, AllowNegative = false, AllowZero = true };
        var sres = ed.GetInteger(sopt);
        if (sres.Status == PromptStatus.Cancel) return false;
        // Enter accepts the suggestion; zero is allowed as a start.
        next = sres.Status == PromptStatus.OK ? sres.Value : sugg;

        var mopt = new PromptKeywordOptions("\nGhi tại điểm [Nhan/Chiso] <" + (st.NumberOnly ? "Chiso" : "Nhan") + "> (Nhan = số + X/Y/H, Chiso = chỉ số, toạ độ trong bảng): ") 
        { AllowNone = true, AppendKeywordsToMessage = false };
        mopt.Keywords.Add("Nhan"); mopt.Keywords.Add("Chiso");
        var mres = ed.GetKeywords(mopt);
        if (mres.Status == PromptStatus.Cancel) return false;
        if (mres.Status == PromptStatus.OK) st.NumberOnly = mres.StringResult == "Chiso";
        st.Save();
        return true;
    }

    /// <summary>Vòng tròn nhỏ đánh dấu tâm điểm + vòng tròn bao chữ số.</summary>
    static void DrawNumberMark(Document doc, NumberedPoint np, SurveySettings st)
    {
        var h = st.TextHeight;
        var label = np.Label;
        // Ring radius grows with label length, with a floor of 0.8h; e.g. h = 2 and "M12":
        // 0.38·2·3 + 0.35·2 = 2.98, above the 1.6 floor.
        var r = Math.Max(0.38 * h * label.Length + 0.35 * h, 0.8 * h);
        // The ring centre is moved diagonally up-right by r + 0.25h so the ring clears the point;
        // with the numbers above, (2.98 + 0.5)/√2 ≈ 2.46 on both axes.
        var off = (r + 0.25 * h) / Math.Sqrt(2);
        var pos = new Point3d(np.E + off, np.N + off, 0);
        using var dh = new DrawHelper(doc.Database, "TD:SO");
        // Small circle of radius 0.15h marks the point itself.
        dh.Add(new Circle(new Point3d(np.E, np.N, 0), Vector3d.ZAxis, h * 0.15), NoteLayer);
        dh.Add(new Circle(pos, Vector3d.ZAxis, r), NoteLayer);
        // The encoded number is set as the tag before the text is added; ReadNumbered later
        // recovers numbers only from DBText entities whose tag decodes.
        dh.Tag = np.Encode();
        dh.Text(label, pos.X, pos.Y, h, NoteLayer,
                TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid);
        dh.Commit();
    }

    /// <summary>Đọc lại các số thứ tự đã đánh trên bản vẽ.</summary>
    static List<NumberedPoint> ReadNumbered(Database db, IEnumerable<ObjectId> ids)
    {
        var nps = new List<NumberedPoint>();
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        // Null ids scans the drawing for tags starting with "TD:SO|"; given ids are kept only when
        // they are DBText with a decodable tag.
        var src = ids ?? DrawHelper.Collect(db, t => t.StartsWith("TD:SO|", StringComparison.Ordinal));
        foreach (var id in src)
            if (tr.GetObject(id, OpenMode.ForRead, false) is DBText t
                && NumberedPoint.Decode(DrawHelper.TagOf(t)) is { } np)
                nps.Add(np);
        tr.Commit();
        return nps;
    }

    /// <summary>
    /// Builds an MText with \P paragraph breaks holding the optional name, X = N, Y = E and
    /// optional H, then draws a leader from the point to the label point and a horizontal underline
    /// under the text.
    /// </summary>
    public static void DrawCoordinateLabel(Document doc, NE p, double? height, string name, Point3d a, SurveySettings st)
    {
        var h = st.TextHeight;
        var txt = (name != null ? name + "\\P" : "")
                + "X = " + F(p.N, st.Decimals)
                + "\\PY = " + F(p.E, st.Decimals)
                + (height != null ? "\\PH = " + F(height.Value, st.Decimals) : "");
        // Text goes to the right when the label point is east of or level with the point,
        // otherwise it is right-aligned to the left.
        var right = a.X >= p.E;
        using var dh = new DrawHelper(doc.Database, "TD:TOADO");
        var mt = new MText
        {
            Contents = txt, TextHeight = h, TextStyleId = dh.TextStyle,
            Attachment = right ? AttachmentPoint.BottomLeft : AttachmentPoint.BottomRight,
            Location = new Point3d(a.X + (right ? h * 0.3 : -h * 0.3), a.Y + h * 0.3, 0),
        };
        dh.Add(mt, NoteLayer);
        // The underline spans the text width, at least 8h, plus 0.6h.
        var w = Math.Max(mt.ActualWidth, h * 8);
        dh.Add(new Line(new Point3d(p.E, p.N, 0), new Point3d(a.X, a.Y, 0)), NoteLayer);
        dh.Add(new Line(new Point3d(a.X, a.Y, 0), new Point3d(a.X + (right ? w + h * 0.6 : -w - h * 0.6), a.Y, 0)), NoteLayer);
        dh.Commit();
    }

    /// <summary>
    /// Bảng toạ độ — lấy điểm từ: Danh mục ZALDELIA (mặc định) / Chọn (POINT +
    /// block + TEXT/MTEXT trên bản vẽ) / Đánh số (các số thứ tự đã ghi ở lệnh Ghi toạ độ).
    /// Thêm H khi có điểm nào đó có cao độ.
    /// </summary>
    public static void CoordinateTable(Document doc)
    {
        var ed = doc.Editor;
        var cfg = SurveySettings.Load();

        // Đã chọn sẵn trước khi gõ lệnh thì lấy vùng đó và bỏ chọn.
        var pre = ed.SelectImplied();
        var ids = pre.Status == PromptStatus.OK ? pre.Value.GetObjectIds() : null;
        if (ids != null) ed.SetImpliedSelection(Array.Empty<ObjectId>());
        // Default source: a pre-selection gives Chon; an empty catalogue with numbers on the
        // drawing gives Danhso; otherwise Danhmuc.
        var dflt = ids != null ? "Chon"
                 : C.All.Count == 0 && ReadNumbered(doc.Database, null).Count > 0 ? "Danhso"
                 : "Danhmuc";
        var opt = new PromptKeywordOptions($"\nLấy điểm từ [Danhmuc/Chon/Danhso] <{dflt}> (Danhso = các số thứ tự đã đánh khi Ghi toạ độ): ")
        { AllowNone = true, AppendKeywordsToMessage = false };
        opt.Keywords.Add("Danhmuc"); opt.Keywords.Add("Chon"); opt.Keywords.Add("Danhso");
        var ans = ed.GetKeywords(opt);
        if (ans.Status == PromptStatus.Cancel) return;
        // Enter uses the default source.
        var mode = ans.Status == PromptStatus.OK && ans.StringResult.Length > 0 ? ans.StringResult : dflt;

        var rows = new List<(string Name, NE Pos, double? H)>();
        if (mode == "Danhso")
        {
            ObjectId[] nIds = ids;
            // A pre-selection is reused for Danhso as well; otherwise only TEXT entities can be
            // selected.
            if (nIds == null)
            {
                var nsel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn vùng có số thứ tự (Enter = cả bản vẽ): " },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "TEXT") }));
                if (nsel.Status == PromptStatus.Cancel) return;
                // Enter leaves nIds null, so ReadNumbered scans the whole drawing.
                nIds = nsel.Status == PromptStatus.OK ? nsel.Value.GetObjectIds() : null;
            }
            var nums = ReadNumbered(doc.Database, nIds);
            if (nums.Count == 0) throw new UserException("Không có số thứ tự nào do ZALDELIA đánh (Ghi toạ độ → Danhso) trong vùng chọn.");
            // Order sorts the numbers and reports duplicates; both rows are kept, and at most ten
            // duplicates are listed.
            var (ordered, dup) = NumberedPoint.Order(nums);
            if (dup.Count > 0) ed.WriteMessage("\n[ZALDELIA] Lưu ý: số trùng " + string.Join(", ", dup.Take(10)) + (dup.Count > 10 ? "…" : "") + " — bảng ghi cả hai.");
            rows = ordered.Select(r => (r.TableName, new NE(r.N, r.E), r.H)).ToList();
        }
        else if (mode == "Chon")
        {
            ObjectId[] pre2 = ids;
            if (pre2 == null)
            {
                var sel = ed.GetSelection(new SelectionFilter(new[]
                {
                    new TypedValue((int)DxfCode.Start, "POINT,INSERT,TEXT,MTEXT"),
                }));
                // Here Enter ends the command; there is no whole-drawing fallback.
                if (sel.Status != PromptStatus.OK) return;
                pre2 = sel.Value.GetObjectIds();
            }

            var pts = new List<(double X, double Y, double Z)>();
            var labels = new List<PlainText>();
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in pre2)
                    switch (tr.GetObject(id, OpenMode.ForRead))
                    {
                        case DBPoint dp: pts.Add((dp.Position.X, dp.Position.Y, dp.Position.Z)); break;
                        // Block insertion points count as points too.
                        case BlockReference br: pts.Add((br.Position.X, br.Position.Y, br.Position.Z)); break;
                        case DBText txt: labels.Add(new PlainText(DrawingLabels.Plain(txt.TextString), txt.Position.X, txt.Position.Y, txt.Height)); break;
                        case MText mtx: labels.Add(new PlainText(DrawingLabels.Plain(mtx.Contents), mtx.Location.X, mtx.Location.Y, mtx.TextHeight)); break;
                    }
                tr.Commit();
            }
            if (pts.Count == 0) throw new UserException("Vùng chọn không có POINT / block nào.");

            var u = 0;
            foreach (var m in DrawingLabels.Match(pts, labels, cfg.MatchRadius))
            {
                // A catalogue point within 1e-3 supplies the name and height before the label
                // does.
                var cp = C.All.FirstOrDefault(p => Math.Abs(p.E - m.X) < 1e-3 && Math.Abs(p.N - m.Y) < 1e-3);
                // Points with no catalogue match and no label get names Đ1, Đ2... in match order.
                rows.Add((cp?.Name ?? m.Name ?? $"Đ{++u}", new NE(m.Y, m.X), cp?.H ?? m.H));
            }
            // Rows are sorted by name with NaturalComparer.
            rows = rows.OrderBy(r => r.Name, NaturalComparer.Instance).ToList();
        }
        else
        {
            // Bảng ZALDELIA đang lọc thì hỏi lập bảng cho tất cả hay chỉ các mốc đang hiển thị.
            IEnumerable<ControlPoint> allPts = C.All;
            // The question appears only when the filter hides some points but not all of them.
            if (C.Points.Count > 0 && C.Points.Count < C.All.Count)
            {
                var fo = new PromptKeywordOptions(
                    $"\nBảng ZALDELIA đang lọc ({C.Points.Count} / {C.All.Count} mốc) — lập bảng [Tatca/Loc] <Tatca>: ")
                { AllowNone = true, AppendKeywordsToMessage = false };
                fo.Keywords.Add("Tatca"); fo.Keywords.Add("Loc");
                var fa = ed.GetKeywords(fo);
                if (fa.Status == PromptStatus.Cancel) return;
                if (fa.Status == PromptStatus.OK && fa.StringResult == "Loc")
                    allPts = C.Points.Select(r => r.Point).ToList();
            }
            rows = allPts.Select(p => (p.Name, p.Pos, p.H)).ToList();
            // Fails when the chosen set is empty and points the user to Chon.
            if (rows.Count == 0) throw new UserException("Danh mục chưa có mốc nào — chọn \"Chon\" để lấy điểm trên bản vẽ.");
        }
        InsertCoordinateTable(doc, rows, cfg);
    }

    /// <summary>
    /// Asks for the top-left corner and returns false if none is given, so callers report nothing;
    /// the H column is added only when some row has a height, rows are numbered from 1 in list
    /// order, and the table is built by VolumeService.InsertTable at the WCS point.
    /// </summary>
    internal static bool InsertCoordinateTable(Document doc, List<(string Name, NE Pos, double? H)> rows, SurveySettings st)
    {
        var ed = doc.Editor;
        var pr = ed.GetPoint("\nĐiểm chèn bảng (góc trên trái): ");
        if (pr.Status != PromptStatus.OK) return false;

        var hasH = rows.Any(r => r.H != null);
        var headers = hasH
            ? new[] { "STT", "Tên điểm", "X (m)", "Y (m)", "H (m)" }
            : new[] { "STT", "Tên điểm", "X (m)", "Y (m)" };
        var data = rows.Select((r, k) =>
        {
            var cells = new List<string> { (k + 1).ToString(Inv), r.Name, F(r.Pos.N, st.Decimals), F(r.Pos.E, st.Decimals) };
            if (hasH) cells.Add(r.H != null ? F(r.H.Value, st.Decimals) : "");
            return cells.ToArray();
        }).ToList();

        VolumeService.InsertTable(doc, pr.Value.TransformBy(ed.CurrentUserCoordinateSystem),
            "BẢNG TOẠ ĐỘ ĐIỂM (VN-2000)", headers, data, st.TextHeight, NoteLayer, null);
        C.Status = $"Đã chèn bảng toạ độ {rows.Count:N0} điểm (layer {NoteLayer}).";
        return true;
    }

    /// <summary>
    /// Nghịch trắc: 2 điểm → phương vị α, cạnh S, Δh và độ dốc.
    /// Có thể ghi kết quả ngay bên cạnh đoạn nối.
    /// </summary>
    public static void Inverse(Document doc)
    {
        var ed = doc.Editor;
        var st = SurveySettings.Load();
        // Repeats point pairs until Enter or Esc at a pick.
        while (true)
        {
            var a = PickPoint(doc, "Điểm đầu");
            if (a == null) return;
            // The first point is passed in so a rubber line follows from it.
            var b = PickPoint(doc, "Điểm cuối", a);
            if (b == null) return;
            var r = SurveyMath.Inverse(a.P, b.P, a.H, b.H);
            var na = a.Name ?? "A";
            var nb = b.Name ?? "B";
            var angle = Angle.ToDms(r.Azimuth, 1);
            var msg = $"{na} → {nb}: phương vị α = {angle}"
                      + $"   cạnh S = {F(r.Horizontal, st.Decimals)} m"
                      + (r.DeltaH != null ? $"   Δh = {F(r.DeltaH.Value, st.Decimals)} m   độ dốc i = {r.Slope * 100:0.00}%"
                                            + $"   cạnh nghiêng = {F(r.SlopeDistance!.Value, st.Decimals)} m" : "")
                      + $"   (ngược: {Angle.ToDms(Angle.Norm360(r.Azimuth + 180), 1)})";
            ed.WriteMessage("\n[ZALDELIA] " + msg);
            C.Status = msg;

            var opt = new PromptKeywordOptions("\nGhi lên bản vẽ? [Co/Khong] <" + (_inverseDraw ? "Co" : "Khong") + ">: ")
            { AllowNone = true, AppendKeywordsToMessage = false };
            opt.Keywords.Add("Co"); opt.Keywords.Add("Khong");
            var pr = ed.GetKeywords(opt);
            if (pr.Status == PromptStatus.Cancel) return;
            // An empty answer keeps the previous choice.
            if (pr.Status == PromptStatus.OK && pr.StringResult.Length > 0) _inverseDraw = pr.StringResult == "Co";
            if (_inverseDraw) DrawInverseLabel(doc, a.P, b.P, r, st);
        }
    }

    static void DrawInverseLabel(Document doc, NE a, NE b, InverseResult r, SurveySettings st)
    {
        // Text is 0.9 of the setting height.
        var h = st.TextHeight * 0.9;
        // Leg direction in the drawing plane, with E as x and N as y.
        var ang = Math.Atan2(b.N - a.N, b.E - a.E);
        // A leg pointing leftwards is turned by 180° so the text reads left to right, e.g. 150°
        // becomes 330°.
        if (ang > Math.PI / 2 || ang < -Math.PI / 2) ang += Math.PI;
        var mid = new Point3d((a.E + b.E) / 2, (a.N + b.N) / 2, 0);
        using var dh = new DrawHelper(doc.Database, "TD:NGHICH");
        dh.Add(new MText
        {
            Contents = Angle.ToDms(r.Azimuth, 0) + "  S = " + F(r.Horizontal, 2) + " m",
            TextHeight = h, TextStyleId = dh.TextStyle,
            Attachment = AttachmentPoint.BottomCenter,
            Location = mid + new Vector3d(-Math.Sin(ang), Math.Cos(ang), 0) * h * 0.4,
            Rotation = ang,
        }, NoteLayer);
        dh.Commit();
    }

    /// <summary>Thuận trắc: điểm gốc + phương vị + cạnh → toạ độ điểm mới (đi tiếp từ điểm mới).</summary>
    public static void Forward(Document doc)
    {
        var ed = doc.Editor;
        var st = SurveySettings.Load();
        // The base point can be clicked or typed as a catalogue name.
        var cur = PickPoint(doc, "Điểm gốc");
        if (cur == null) return;
        while (true)
        {
            var o = new PromptStringOptions("\nPhương vị từ " + (cur.Name ?? "điểm gốc") + " (vd 45.30.15 hoặc 45°30'15\"): ")
            { AllowSpaces = true };
            var rs = ed.GetString(o);
            if (rs.Status != PromptStatus.OK || string.IsNullOrWhiteSpace(rs.StringResult)) return;
            // An unreadable angle prints a message and asks again.
            if (!Angle.TryParse(rs.StringResult, out var az)) { ed.WriteMessage("\n[ZALDELIA] Không đọc được góc."); continue; }
            ed.WriteMessage("\n[ZALDELIA] α = " + Angle.ToDms(az, 0)
                + (PackedAngles.LooksPackedSingle(rs.StringResult)
                    ? " (hiểu là độ thập phân; nếu ý là " + Angle.ToDms(FieldBookReader.PackedDms(az), 0)
                      + " thì gõ " + PackedAngles.ToDotted(rs.StringResult.Trim()) + ")"
                    : ""));

            var ddo = new PromptDistanceOptions("\nCạnh bằng (m): ");
            ddo.AllowNegative = false; ddo.AllowZero = false;
            // A UCS base point lets the distance be typed or picked on screen from the current
            // point.
            ddo.UseBasePoint = true; ddo.BasePoint = ToUcs(ed, cur.P);
            var d = ed.GetDistance(ddo);
            if (d.Status != PromptStatus.OK) return;

            var p = SurveyMath.Forward(cur.P, az, d.Value);

            double? h = null;
            // Height is asked only when the base point has one; the new height is the base height
            // plus Δh.
            if (cur.H != null)
            {
                var dopt = new PromptDoubleOptions("\nChênh cao Δh (m), Enter = bỏ qua: ") { AllowNone = true };
                var dres = ed.GetDouble(dopt);
                if (dres.Status == PromptStatus.Cancel) return;
                if (dres.Status == PromptStatus.OK) h = cur.H + dres.Value;
            }
            ed.WriteMessage("\n[ZALDELIA] Điểm mới: X = " + F(p.N, st.Decimals) + "  Y = " + F(p.E, st.Decimals)
                + (h != null ? "  H = " + F(h.Value, st.Decimals) : ""));

            var nopt = new PromptStringOptions("\nTên điểm mới để thêm vào danh mục (Enter = chỉ vẽ POINT): ")
            { AllowSpaces = false };
            var nres = ed.GetString(nopt);
            if (nres.Status == PromptStatus.Cancel) return;
            // StringResult may be null, so it falls back to an empty name.
            var name = nres.StringResult?.Trim() ?? "";
            if (name.Length > 0)
            {
                var cp = new ControlPoint
                {
                    Name = name, N = p.N, E = p.E, H = h, Kind = "Đường chuyền",
                    Note = "Thuận từ " + (cur.Name ?? "điểm chọn") + ": α = " + Angle.ToDms(az, 0) + ", S = " + F(d.Value, 3),
                };
                var old = SurveyStore.Find(doc.Database, name);
                // Declining to overwrite an existing point ends the command.
                if (old != null && !Dialogs.Ask("Đã có mốc " + name + " — ghi đè toạ độ?"))
                {
                    ed.WriteMessage("\n[ZALDELIA] Không ghi đè mốc " + name + ".");
                    return;
                }
                // The old name is passed so the existing record is replaced instead of duplicated.
                C.Upsert(doc, cp, old?.Name, true);
                // The traverse continues from the new point.
                cur = new Picked(cp.Pos, cp.H, cp.Name);
            }
            else
            {
                using var dh = new DrawHelper(doc.Database, "TD:THUAN");
                // Without a name, only a POINT is drawn, with Z set to the height or 0, and the
                // traverse continues from it unnamed.
                dh.Add(new DBPoint(new Point3d(p.E, p.N, h ?? 0)), "TD-DIEM_KHONG_CHE");
                dh.Commit();
                cur = new Picked(p, h, null);
            }
            C.Status = "Điểm mới X = " + F(p.N, st.Decimals) + ", Y = " + F(p.E, st.Decimals) + " — tiếp tục từ điểm này, Enter để dừng.";
        }
    }

    /// <summary>
    /// Keyword is non-null only for a keyword result; Name is null unless the point matched the
    /// catalogue.
    /// </summary>
    sealed record Picked(NE P, double? H, string Name, string Keyword = null);

    /// <summary>Đường nối tạm từ điểm trước tới con trỏ khi chọn điểm.</summary>
    internal sealed class RubberBand : IDisposable
    {
        readonly Editor _ed;
        readonly Point3d _from;

        /// <summary>
        /// Subscribes to PointMonitor at construction; Dispose must run to unsubscribe.
        /// </summary>
        public RubberBand(Editor ed, Point3d fromWcs)
        {
            _ed = ed;
            _from = fromWcs;
            ed.PointMonitor += OnMonitor;
        }

        void OnMonitor(object sender, PointMonitorEventArgs e)
        {
            try
            {
                // Draws a transient line from the fixed point to the cursor on every cursor move;
                // exceptions here are swallowed so the prompt keeps running.
                e.Context.DrawContext.Geometry.WorldLine(_from, e.Context.ComputedPoint);
            }
            catch
            {
            }
        }

        public void Dispose() => _ed.PointMonitor -= OnMonitor;
    }

    /// <summary>
    /// N and E come from drawing Y and X; Layer is the layer of the source POINT.
    /// </summary>
    public sealed record Found(string Name, double N, double E, double? H, bool Underground, string Layer);
}
