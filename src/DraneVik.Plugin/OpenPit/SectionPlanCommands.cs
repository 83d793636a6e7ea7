/*
 * Lets engineers attach, draw and edit design profiles on drawn cross-sections, then push those
 * designs to the plan, to a surface, to files and to parameter tables. Each command runs inside
 * CommandGuard.Run, loads section sets through SectionService and resolves the user's pick to a
 * set and line with Locate or PickSection. A design is changed with SetDesign, and the work always
 * finishes in Apply. Apply redraws the line using the TINs from Tins, and VolumeNote then
 * recomputes volumes for the whole set. Most flows call SyncLines or SyncDesigns before computing
 * or redrawing. The parameter-table paths share ParamHeader and ParamRows, so drawn tables and
 * file tables have the same columns.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Kế hoạch trên mặt cắt: vẽ đường kế hoạch ngay trong khung mặt cắt (bấm điểm
/// hoặc nhập số) hoặc gán từ polyline đã vẽ; cập nhật mặt cắt, đưa kế hoạch lên
/// bình đồ, xuất toạ độ và bảng tham số mặt cắt.
/// </summary>
public class SectionPlanCommands
{
    /// <summary>
    /// Entity classes the pick prompt in AssignDesign accepts; passing true to AddAllowedClass
    /// makes each an exact-class match, so subclasses are rejected.
    /// </summary>
    static readonly Type[] PolyTypes =
        { typeof(Polyline), typeof(Polyline2d), typeof(Polyline3d), typeof(Autodesk.AutoCAD.DatabaseServices.Line) };

    /// <summary>
    /// Loops until the user stops, taking one of three paths per round. A keyword starts
    /// interactive drawing. A tagged object is either reported as an existing design (MC_KH|
    /// prefix) or starts drawing at the picked section. An untagged polyline becomes the design of
    /// the section whose frame holds at least half its vertices, and is then erased.
    /// </summary>
    [CommandMethod("ZALDELIA_LT_KHMC")]
    public void AssignDesign()
    {
        CommandGuard.Run("ZALDELIA_LT_KHMC", (doc, ed) =>
        {
            // DrawnSets throws when there are no sets or no framed lines, so the loop never starts
            // on a drawing with nothing to attach to; the surface list is read once and reused for
            // every round.
            var sets = DrawnSets(doc.Database);
            var defs = SurfaceStore.List(doc.Database);
            // done counts successful assignments and drives the prompt text, whether the Xong
            // keyword exists, and which keyword is the default.
            int done = 0;
            while (true)
            {
                var sel = new PromptEntityOptions(done == 0
                    ? "\nChọn polyline kế hoạch đã vẽ / bấm trúng đường địa hình của mặt cắt, hoặc Enter để vẽ mới"
                    : "\nChọn tiếp polyline kế hoạch / đường địa hình mặt cắt khác")
                { AllowNone = true, AppendKeywordsToMessage = true };
                sel.SetRejectMessage("\nChỉ chọn polyline hoặc line.");
                foreach (var t in PolyTypes)
                    sel.AddAllowedClass(t, true);
                sel.Keywords.Add("Ve", "Ve", "Vẽ mới");
                if (done > 0)
                    sel.Keywords.Add("Xong", "Xong", "Xong");
                sel.Keywords.Default = done == 0 ? "Ve" : "Xong";
                var pr = ed.GetEntity(sel);
                if (pr.Status == PromptStatus.Keyword)
                {
                    // Only two keywords exist, so anything other than Xong is Ve and goes to
                    // interactive drawing.
                    if (pr.StringResult == "Xong") break;
                    // Vẽ mới: bấm vào mặt cắt rồi vẽ các đỉnh trong khung.
                    if (DrawInteractive(doc, ed, sets, defs)) done++;
                    continue;
                }
                // Cancel, or any other non-OK status, ends the command; assignments made in
                // earlier rounds stay applied.
                if (pr.Status != PromptStatus.OK) break;
                List<(double X, double Y)> pts;
                string tag;
                // Geometry and tag are read in a short read-only transaction that is committed
                // before Apply and the erase open their own; a null vertex list becomes empty,
                // which LineOf rejects.
                using (var t = doc.Database.TransactionManager.StartTransaction())
                {
                    var ent = (Entity)t.GetObject(pr.ObjectId, OpenMode.ForRead);
                    pts = DrawHelper.Xy(ent, t) ?? new List<(double, double)>();
                    tag = DrawHelper.TagOf(ent);
                    t.Commit();
                }
                if (tag is not null)
                {
                    // Only the MC_KH| prefix marks an existing design; any other tag is treated as
                    // part of a section and the pick point is used to find it.
                    if (tag.StartsWith("MC_KH|", StringComparison.Ordinal))
                    {
                        Say(ed, "\n[ZALDELIA] Đây đã là đường kế hoạch. Kéo sửa đỉnh rồi bấm \"Cập nhật mặt cắt\", hoặc dùng \"Sửa đỉnh kế hoạch\" để nhập số.");
                    }
                    else
                    {
                        // Bấm trúng đường của mặt cắt: vẽ kế hoạch tại mặt cắt chứa điểm bấm.
                        var picked = pr.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
                        // The picked point comes back in UCS and is transformed by the UCS matrix
                        // before Locate, matching how DrawInteractive handles its own pick.
                        if (DrawInteractive(doc, ed, sets, defs, (picked.X, picked.Y))) done++;
                    }
                    continue;
                }
                // Polyline tự vẽ: gán làm kế hoạch cho mặt cắt chứa nó rồi xoá polyline.
                var hit = LineOf(sets, pts);
                // Null when the polyline has fewer than 2 vertices or no framed line holds at
                // least half of them; the polyline is kept and the loop continues.
                if (hit is null)
                {
                    Say(ed, "\n[ZALDELIA] Polyline không nằm trong khung mặt cắt nào (mặt cắt phải được vẽ bằng ZALDELIA CAD 1.8 trở lên).");
                    continue;
                }
                var (set, line) = hit.Value;
                // ToDesign maps the layout vertices through the line's Frame; when it returns null
                // its reason is shown and the user's polyline is left in place.
                var design = SectionPlan.ToDesign(pts, line.Frame!, out var reason);
                if (design is null)
                { Say(ed, "\n[ZALDELIA] " + reason); continue; }
                // Captured before SetDesign so the message can say whether an existing design was
                // replaced or a new one assigned.
                bool had = line.Design.Count > 0;
                SectionService.SetDesign(line, design);
                Apply(doc, ed, set, line, defs, had ? "thay kế hoạch" : "gán kế hoạch");
                // The user's polyline is erased only after Apply returned; if Apply throws, the
                // polyline survives.
                using (doc.LockDocument())
                using (var t = doc.Database.TransactionManager.StartTransaction())
                {
                    DrawHelper.Erase(t, pr.ObjectId);
                    t.Commit();
                }
                done++;
            }
        });
    }

    /// <summary>Vẽ kế hoạch bằng điểm bấm trong khung mặt cắt, các đỉnh từ TRÁI sang PHẢI. pickAt khác null: đã biết vị trí mặt cắt, bỏ qua bước bấm chọn mặt cắt.</summary>
    static bool DrawInteractive(Document doc, Editor ed, List<SectionSet> sets, List<SurfaceDefinition> defs, (double X, double Y)? pickAt = null)
    {
        // When the caller already knows the location (a section object was clicked), the point
        // prompt is skipped.
        if (pickAt is null)
        {
            var at = ed.GetPoint("\nBấm vào mặt cắt cần vẽ kế hoạch: ");
            if (at.Status != PromptStatus.OK) return false;
            var picked = at.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            pickAt = (picked.X, picked.Y);
        }
        // Locate is given only a position; the pattern below accepts only a hit whose line has a
        // Frame, so plan-only routes also fall into the error branch.
        var hit = SectionService.Locate(sets, null, null, pickAt.Value);
        if (hit is not (_, { Frame: not null } l))
        {
            // Counting framed lines separates "no section drawn yet" from "click was outside every
            // frame" for the message.
            int framed = sets.Sum(s => s.Lines.Count(x => x.Frame is not null));
            Say(ed, framed == 0
                ? "\n[ZALDELIA] Chưa có mặt cắt nào vẽ bằng lệnh \"Mặt cắt\" — vẽ mặt cắt trước rồi mới vẽ kế hoạch."
                : $"\n[ZALDELIA] Điểm bấm không nằm trong khung mặt cắt nào ({framed} mặt cắt đang có) — bấm vào bên trong khung lưới cao độ của mặt cắt.");
            return false;
        }
        var frame = l.Frame!;
        if (l.Design.Count > 0)
            Say(ed, $"\n[ZALDELIA] Mặt cắt {l.Name} đã có kế hoạch — đường vẽ mới sẽ thay thế.");
        Say(ed, "\n[ZALDELIA] Bấm các đỉnh từ TRÁI sang PHẢI (bắt điểm được), hoặc gõ N để nhập số \"khoảng cách, cao độ\". Enter để xong.");
        // pts keeps the raw GetPoint values used for BasePoint and DrawVector, while pickedPts
        // keeps the same vertices transformed by the UCS matrix, the space Frame.ToSz and ToDesign
        // work in; both lists always grow and shrink together.
        var pts = new List<Point3d>();
        var pickedPts = new List<(double X, double Y)>();
        var ucs = ed.CurrentUserCoordinateSystem;
        var wcs = ucs.Inverse();
        while (true)
        {
            var opt = new PromptPointOptions(pts.Count == 0 ? "\nĐỉnh đầu" : "\nĐỉnh tiếp theo")
            { AllowNone = true, AppendKeywordsToMessage = true };
            opt.Keywords.Add("Nhap", "Nhap", "Nhập số");
            // The undo keyword and rubber band exist only once a vertex exists, so the RemoveAt
            // calls below never run on empty lists.
            if (pts.Count > 0)
            {
                opt.Keywords.Add("Hoantac", "Hoantac", "Hoàn tác");
                opt.UseBasePoint = true;   // dây cao su từ đỉnh trước
                opt.BasePoint = pts[^1];
            }
            var pr = ed.GetPoint(opt);
            // Cancel discards every vertex drawn so far; Regen wipes the temporary vectors from
            // the screen.
            if (pr.Status == PromptStatus.Cancel)
            { ed.Regen(); return false; }
            if (pr.Status == PromptStatus.None) // Enter
                break;
            if (pr.Status == PromptStatus.Keyword && pr.StringResult == "Hoantac")
            {
                // Undo drops the last vertex from both lists, then Regen clears all temporary
                // vectors and the remaining segments are redrawn with the same colour index.
                pts.RemoveAt(pts.Count - 1);
                pickedPts.RemoveAt(pickedPts.Count - 1);
                ed.Regen();
                for (int i = 1; i < pts.Count; i++)
                    ed.DrawVector(pts[i - 1], pts[i], 30, false);
                continue;
            }
            Point3d hardWorld;
            Point3d layoutPt;
            if (pr.Status == PromptStatus.Keyword) // Nhập số
            {
                // A cancelled or unparsable entry returns to the vertex prompt without adding
                // anything.
                var num = ed.GetString(new PromptStringOptions("\nKhoảng cách, cao độ (vd 35.5,82.3): ") { AllowSpaces = true });
                if (num.Status != PromptStatus.OK) continue;
                if (!SectionPlan.TryParseSz(num.StringResult, out var sz)) { Say(ed, "\n[ZALDELIA] Nhập 2 số: khoảng cách, cao độ."); continue; }
                // For input "35.5,82.3", TryParseSz yields S = 35.5 and Z = 82.3, ToXy places that
                // station and level in the frame, and the inverse UCS matrix gives the matching
                // raw point so both lists stay aligned.
                var (x, y) = frame.ToXy(sz.S, sz.Z);
                layoutPt = new Point3d(x, y, 0);
                hardWorld = layoutPt.TransformBy(wcs);
            }
            else if (pr.Status == PromptStatus.OK)
            {
                hardWorld = pr.Value;
                layoutPt = pr.Value.TransformBy(ucs);
            }
            else continue;
            // Both input paths echo station and level by mapping the layout point back through
            // ToSz, with the level rounded to 2 decimals before formatting.
            var sz2 = frame.ToSz(layoutPt.X, layoutPt.Y);
            Say(ed, $"  [{sz2.S:0.##} m; {SectionService.FormatLevel(Math.Round(sz2.Z, 2))}]");
            if (pts.Count > 0)
                ed.DrawVector(pts[^1], hardWorld, 30, false);
            pts.Add(hardWorld);
            pickedPts.Add((layoutPt.X, layoutPt.Y));
        }
        ed.Regen();
        // Enter on the first prompt, or after one vertex, lands here, and nothing is changed on
        // the section.
        if (pickedPts.Count < 2)
        {
            Say(ed, "\n[ZALDELIA] Cần ít nhất 2 đỉnh — đã bỏ.");
            return false;
        }
        var design = SectionPlan.ToDesign(pickedPts.Select(p => (p.X, p.Y)), frame, out var reason);
        if (design is null)
        { Say(ed, "\n[ZALDELIA] " + reason); return false; }
        // had is read before SetDesign so the message says replace versus draw; Apply redraws only
        // this line and then reports whole-set volumes.
        bool had = l.Design.Count > 0;
        SectionService.SetDesign(l, design);
        Apply(doc, ed, hit.Value.Item1, l, defs, had ? "thay kế hoạch" : "vẽ kế hoạch");
        return true;
    }

    /// <summary>
    /// Edits one section's design as a station/level table. PickSection resolves the section, and
    /// the ground profile is computed from the set's TINs. The existing design, or a two-point seed
    /// following the ground, goes to DesignEditDialog. The result is checked against the section
    /// length and applied through SetDesign and Apply.
    /// </summary>
    [CommandMethod("ZALDELIA_LT_SUAKH")]
    public void EditDesign()
    {
        CommandGuard.Run("ZALDELIA_LT_SUAKH", (doc, ed) =>
        {
            var sets = DrawnSets(doc.Database);
            var pick = PickSection(doc, ed, sets, "\nChọn đường kế hoạch hoặc một đối tượng của mặt cắt cần sửa: ");
            if (pick is null) return;
            var (set, line) = pick.Value;
            // PickSection can return a route on the plan (null line) or a line drawn without a
            // frame; both are rejected because station-to-level mapping needs the Frame.
            if (line?.Frame is null)
                throw new UserException("Hãy chọn đúng một mặt cắt đã vẽ (không chọn tuyến trên bình đồ).");
            var defs = SurfaceStore.List(doc.Database);
            // Designs are synced before ComputeLine and before DesignPoints is read, so the dialog
            // is seeded from the synced design.
            SectionService.SyncDesigns(doc.Database, set, doc.Editor);
            var tins = Tins(doc, set, defs);
            var result = SectionService.ComputeLine(set, line, tins);
            // The ground is the Before surface's profile when that name is set and has a profile,
            // otherwise the first non-empty profile; it stays null when no surface yields one.
            var ground = set.Before.Length > 0
                     && result.Profiles.TryGetValue(set.Before, out var bp) ? bp
                     : result.Profiles.Values.FirstOrDefault(p => !p.IsEmpty);
            // Falls back to the frame's Bottom when there is no ground or the profile has no level
            // at s.
            double TerrainZ(double s)
                => ground is not null && ground.TryZ(s, out var z) ? Math.Round(z, 2) : line.Frame!.Bottom;
            var seed = line.DesignPoints();
            if (seed.Count < 2)
            {
                // Mặt cắt chưa có kế hoạch: mặc định bám theo địa hình hiện tại
                // (nền đất hiện trạng) để sửa từng điểm cao độ.
                double len = line.Frame.Length;
                // For a 120 m section with ground at 85.4 at s = 0 and 90.1 at s = 120, the seed
                // is (0, 85.4) and (120, 90.1).
                seed = new List<SZ>
                {
                    new(0, TerrainZ(0)),
                    new(len, TerrainZ(len))
                };
            }
            // The dialog gets an unrounded ground lookup that returns null where the profile has
            // no level; a null result means cancel, and an empty list removes the design.
            var updated = DesignEditDialog.Show(
                $"MẶT CẮT {set.Title(line)} · {set.Name} · dài {line.Frame.Length:0.#} m",
                seed, s => ground is not null && ground.TryZ(s, out var z) ? z : null);
            if (updated is null) return;
            // Only the last point is checked, with a tolerance of max(1 m, 2% of length): a 120 m
            // section accepts up to 122.4 m, a 30 m one up to 31 m.
            if (updated.Count > 0 && updated[^1].S > line.Frame.Length + Math.Max(1, line.Frame.Length * 0.02))
                throw new UserException($"Khoảng cách vượt chiều dài mặt cắt ({line.Frame.Length:0.#} m).");
            SectionService.SetDesign(line, updated);
            Apply(doc, ed, set, line, defs, updated.Count == 0 ? "bỏ kế hoạch" : "sửa kế hoạch");
        });
    }

    /// <summary>
    /// Redraws one line and reports its cut/fill areas plus whole-set volumes. Redraw is given only
    /// this line, so only the first returned pair is read. CutFill is null when no before surface
    /// is set, and the message then says so instead of showing areas.
    /// </summary>
    internal static void Apply(Document doc, Editor ed, SectionSet set, SectionLine line, List<SurfaceDefinition> defs, string what)
    {
        var tins = Tins(doc, set, defs);
        var redone = SectionService.Redraw(doc, set, tins, new[] { line });
        var pair = redone.FirstOrDefault();
        string cf = pair?.CutFill is { } r
            ? $"đào {r.CutArea.ToString("#,##0.0", VolumeService.Num)} m², đắp {r.FillArea.ToString("#,##0.0", VolumeService.Num)} m²"
            : "chưa chọn bề mặt trước để tính đào / đắp";
        string vol = VolumeNote(set, tins);
        string msg = $"Mặt cắt {line.Name} ({set.Name}): đã {what} — {cf}.{vol}";
        Say(ed, "\n[ZALDELIA] " + msg + "\n");
    }

    /// <summary>Vẽ lại nhiều mặt cắt của một hệ tuyến rồi báo khối lượng cả hệ.</summary>
    internal static void Apply(Document doc, Editor ed, SectionSet set, IReadOnlyList<SectionLine> lines,
                               List<SurfaceDefinition> defs, string what)
    {
        // A single line goes through the single-line overload so the message keeps its cut/fill
        // areas.
        if (lines.Count == 1) { Apply(doc, ed, set, lines[0], defs, what); return; }
        var tins = Tins(doc, set, defs);
        SectionService.Redraw(doc, set, tins, lines);
        // Names are listed in station order, at most 12; with 15 lines, 12 names appear followed
        // by an ellipsis.
        string names = string.Join(", ", lines.OrderBy(l => l.Station).Select(l => l.Name).Take(12))
                       + (lines.Count > 12 ? "…" : "");
        Say(ed, $"\n[ZALDELIA] {set.Name}: đã {what} — vẽ lại {lines.Count} mặt cắt ({names}).{VolumeNote(set, tins)}\n");
    }

    /// <summary>
    /// Recomputes the whole set from the TINs and returns an empty string when there are no volume
    /// rows. Otherwise it refreshes the drawn volume table of the active document and returns the
    /// cut and fill totals summed over all rows. The note mentions the table only when RefreshTable
    /// reports true.
    /// </summary>
    static string VolumeNote(SectionSet set, IReadOnlyDictionary<string, TinModel> tins)
    {
        // Khối lượng tính lại cho cả hệ tuyến, không chỉ mặt cắt vừa vẽ lại.
        var sres = SectionService.Compute(set, tins);
        var vrows = SectionService.Volumes(set, sres, tins);
        if (vrows.Count == 0) return "";
        var areas = SectionService.CoalAreas(set, sres);
        bool refreshed = SectionCommands.RefreshTable(Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument!, set, vrows, areas, tins);
        return $" Khối lượng theo mặt cắt cả hệ ({SectionVolumeMethods.Label(SectionVolumeMethods.CalcMethod(set))}): đào {SectionVolumeTable.D2(vrows.Sum(v => v.Cut))} m³, đắp {SectionVolumeTable.D2(vrows.Sum(v => v.Fill))} m³" + (refreshed ? " — bảng khối lượng trên bản vẽ đã cập nhật." : ".");
    }

    /// <summary>
    /// Brings drawn sections up to date. Sets whose routes were deleted are cleaned up first. The
    /// user either selects objects, which picks exactly their sections, or presses Enter, which
    /// redraws every framed section IsStale reports against the current TIN checksums. Parameter
    /// tables are refreshed for every set visited.
    /// </summary>
    [CommandMethod("ZALDELIA_LT_CAPNHATMC")]
    public void UpdateSections()
    {
        CommandGuard.Run("ZALDELIA_LT_CAPNHATMC", (doc, ed) =>
        {
            var defs = SurfaceStore.List(doc.Database);
            // Trước tiên: dọn những mặt cắt / hệ tuyến đã bị xoá trên bản vẽ.
            string removed = RemoveDeletedSections(doc, ed, defs);
            if (removed.Length > 0) Say(ed, "\n[ZALDELIA] " + removed + "\n");
            var sets = DrawnSets(doc.Database);

            // Chọn bất kỳ đối tượng nào của các mặt cắt cần cập nhật (đường địa
            // hình, đường kế hoạch, chữ cao độ…) — tự nhận ra mặt cắt và vẽ lại.
            var sel = new PromptSelectionOptions
            {
                MessageForAdding = "\nChọn các mặt cắt cần cập nhật (Enter = tự tìm mặt cắt đã cũ): "
            };
            var selRes = ed.GetSelection(sel);
            var picks = new Dictionary<SectionSet, HashSet<SectionLine>>();
            // Enter means automatic stale search; OK builds the picked map; any other status (such
            // as cancel) returns below.
            bool forced = selRes.Status == PromptStatus.None; // chưa chọn gì → tự tìm cũ
            if (selRes.Status == PromptStatus.OK)
            {
                using var t0 = doc.Database.TransactionManager.StartTransaction();
                foreach (var id in selRes.Value.GetObjectIds())
                {
                    if (t0.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                    (double X, double Y)? mid = null;
                    // GeometricExtents throws for some entities; the midpoint then stays null and
                    // Locate matches on tag and handle alone.
                    try
                    {
                        var bb = e.GeometricExtents;
                        mid = ((bb.MinPoint.X + bb.MaxPoint.X) / 2, (bb.MinPoint.Y + bb.MaxPoint.Y) / 2);
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { /* không lấy được extents */ }
                    var hit = SectionService.Locate(sets, DrawHelper.TagOf(e), e.Handle.ToString(), mid);
                    if (hit is (var set, { } l))
                    {
                        // The HashSet keeps a section once even when several of its objects
                        // (ground line, labels, design) are selected.
                        if (!picks.TryGetValue(set, out var hs)) picks[set] = hs = new();
                        hs.Add(l);
                    }
                }
                t0.Commit();
            }
            else if (selRes.Status != PromptStatus.None)
                return; // None = tự tìm cũ

            var done = new List<string>();
            int rebuilt = 0;
            int reframed = 0;
            // Forced mode visits every set; otherwise only sets that received a pick, copied to a
            // list before the loop.
            foreach (var set in forced ? sets : picks.Keys.ToList())
            {
                SectionService.SyncLines(doc.Database, set);           // đổi tuyến / độ dài
                SectionService.SyncDesigns(doc.Database, set, doc.Editor);
                var tins = Tins(doc, set, defs);
                var sums = SectionService.Checksums(tins);
                // Forced mode takes only framed lines that IsStale flags; picked mode takes the
                // picked lines as they are, including frameless ones.
                var affected = forced
                    ? set.Lines.Where(l => l.Frame is not null && SectionService.IsStale(set, l, sums)).ToList()
                    : picks[set].ToList();
                // Frameless lines can only come from picked mode because forced mode filters them
                // out; they are counted so the message can ask for a full redraw.
                reframed += affected.Count(l => l.Frame is null); // mặt cắt vẽ bản cũ, cần vẽ lại
                // Runs before the empty check, so a set with nothing to redraw still gets its
                // parameter table refreshed.
                RefreshParamTable(doc, set);
                if (affected.Count == 0) continue;
                var redone = SectionService.Redraw(doc, set, tins, affected);
                rebuilt += redone.Count;
                if (redone.Count > 0)
                    done.Add(set.Name + ": " + string.Join(", ", redone.Select(d => d.Line.Name)) + "." + VolumeNote(set, tins));
            }
            string msg = rebuilt == 0
                ? (forced ? "Không có mặt cắt nào cũ — tất cả đã đúng với số liệu hiện tại."
                          : "Không nhận ra mặt cắt nào trong các đối tượng đã chọn.")
                : $"Đã cập nhật {rebuilt} mặt cắt — " + string.Join(" ", done);
            if (reframed > 0)
                msg += $" {reframed} mặt cắt vẽ bằng bản cũ: vẽ lại cả hệ bằng nút \"Mặt cắt\".";
            Say(ed, "\n[ZALDELIA] " + msg + "\n");
        });
    }

    /// <summary>Xoá mặt cắt đã bị xoá trên bản vẽ: hệ tuyến mất hết tuyến → xoá
    /// các mặt cắt và cả hệ; mất một số tuyến → vẽ lại cả hệ tại gốc đã lưu.</summary>
    internal static string RemoveDeletedSections(Document doc, Editor ed, List<SurfaceDefinition> defs)
    {
        // Compares the current section sets, keyed by name, with the raw stored records. Sets that
        // vanished entirely are deleted together with their sheets and volume table. Sets that
        // lost only some framed lines are redrawn whole at their stored origin.
        var currSets = SectionService.List(doc.Database)
            .ToDictionary(s => s.Name);
        var removed = new List<string>();
        foreach (var raw in SectionService.ListRaw(doc.Database))
        {
            // Names of lines in the stored record that had a drawn frame; only those can have left
            // sections on the drawing.
            var keep = raw.Lines.Where(l => l.Frame is not null).Select(l => l.Name).ToList();
            // A raw set with no drawn sections needs only its parameter table cleared, and only
            // when the set itself is gone.
            if (keep.Count == 0) // hệ tuyến chưa vẽ mặt cắt nào
            {
                if (!currSets.ContainsKey(raw.Name))
                {
                    // hệ tuyến đã bị xoá → xoá bảng tham số của hệ
                    using (doc.LockDocument())
                        DrawHelper.Clear(doc.Database, "KL_BANG|" + SectionService.ParamTitle(raw));
                }
                continue;
            }
            if (!currSets.TryGetValue(raw.Name, out var set))
            {
                using (doc.LockDocument()) SectionService.ClearSheets(doc.Database, raw);
                // Xoá TOÀN BỘ tuyến → xoá cả hệ (kèm bảng khối lượng).
                using (doc.LockDocument()) SectionService.Delete(doc.Database, raw.Name);
                removed.Add($"\"{raw.Name}\": mọi tuyến đã bị xóa — đã xóa các mặt cắt và bảng khối lượng của hệ.");
                continue;
            }
            // Framed names in the stored record that the current set no longer contains.
            var gone = keep.Where(n => set.Lines.All(l => l.Name != n)).ToList();
            // Nothing to redraw when no framed line disappeared or the stored origin is not
            // exactly two coordinates.
            if (gone.Count == 0 || set.Origin is not { Length: 2 }) continue;
            // The volume table is redrawn with the set only when one already exists on the
            // drawing.
            bool hasTable = DrawHelper.TablePosition(doc.Database, "KL_BANG|" + SectionService.TableTitle(set)) is not null;
            SectionCommands.DrawAt(doc, ed, set, new Point3d(set.Origin[0], set.Origin[1], 0), hasTable, defs);
            removed.Add($"\"{set.Name}\": tuyến {string.Join(", ", gone)} đã bị xóa — vẽ lại cả hệ{(hasTable ? " và bảng khối lượng" : "")}.");
        }
        return string.Join(" ", removed);
    }

    /// <summary>
    /// Sends one set's designs to the plan as 3D polylines and then asks whether to build a surface
    /// from them. Co is the default keyword, and a bare Enter (status None) is also taken as yes.
    /// </summary>
    [CommandMethod("ZALDELIA_LT_KHBINHDO")]
    public void DesignToPlan()
    {
        CommandGuard.Run("ZALDELIA_LT_KHBINHDO", (doc, ed) =>
        {
            var sets = SectionService.List(doc.Database);
            var pick = PickSection(doc, ed, sets, "\nChọn một mặt cắt (hoặc tuyến) của hệ tuyến cần đưa kế hoạch lên bình đồ: ");
            if (pick is null) return;
            var set = pick.Value.Set;

            var (layer, secs, pts) = PlanTransfer(doc, set);
            string msg = $"Đã đưa kế hoạch {secs} mặt cắt ({pts} điểm) lên bình đồ: polyline 3D trên layer {layer}.";

            var kw = new PromptKeywordOptions("\nTạo bề mặt kế hoạch từ các đường này?") { AllowNone = true, AppendKeywordsToMessage = true };
            kw.Keywords.Add("Co", "Co", "Có");
            kw.Keywords.Add("Khong", "Khong", "Không");
            kw.Keywords.Default = "Co";
            var r = ed.GetKeywords(kw);
            if ((r.Status == PromptStatus.OK && r.StringResult == "Co") || r.Status == PromptStatus.None)
                msg += " " + CreatePlanSurface(doc, set, layer);
            Say(ed, "\n[ZALDELIA] " + msg + "\n");
        });
    }

    /// <summary>Đưa kế hoạch mặt cắt lên bình đồ (dùng chung cho nút & lệnh):
    /// mỗi mặt cắt có kế hoạch thành một polyline 3D; các nét cũ được xoá trước
    /// khi vẽ lại, rồi lưu hệ tuyến.</summary>
    internal static (string Layer, int Sections, int Points) PlanTransfer(Document doc, SectionSet set)
    {
        // Only lines with at least two design points are transferred, in station order, and the
        // command throws when there are none. Designs are synced first.
        SectionService.SyncDesigns(doc.Database, set, doc.Editor);
        var lines = set.Lines.Where(l => l.Design.Count >= 2).OrderBy(l => l.Station).ToList();
        if (lines.Count == 0)
            throw new UserException($"Hệ tuyến \"{set.Name}\" chưa có mặt cắt nào có đường kế hoạch (vẽ bằng nút \"Kế hoạch trên MC\").");
        string layer = PlanLayer(set);
        string tag = "MC_KHBD|" + set.Name;
        int pts = 0;
        using (doc.LockDocument())
        {
            DrawHelper.Clear(doc.Database, tag); // cập nhật = vẽ lại, KHÔNG tích tụ nét trùng
            // The helper is built with the same tag string passed to Clear just above.
            using var g = new DrawHelper(doc.Database, tag);
            foreach (var l in lines)
            {
                var world = SectionPlan.ToPlan(l);
                // Each line becomes one open SimplePoly 3D polyline on the set's plan layer; pts
                // sums the vertices of all of them.
                var pl = new Polyline3d(Poly3dType.SimplePoly,
                    new Point3dCollection(world.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), false);
                g.Add(pl, layer);
                pts += world.Count;
            }
            g.Commit();
        }
        // The set is saved after drawing, once the transfer is complete.
        SectionService.Save(doc.Database, set);
        return (layer, lines.Count, pts);
    }

    /// <summary>
    /// The layer name is a fixed prefix plus LayerStandard.ToToken of the set name, so
    /// CreatePlanSurface and PlanTransfer agree on it.
    /// </summary>
    static string PlanLayer(SectionSet set)
        => "KH-TU_MAT_CAT-" + LayerStandard.ToToken(set.Name);

    /// <summary>Dựng bề mặt kế hoạch với breakline là các polyline kế hoạch trên
    /// bình đồ (layer kế hoạch của hệ); cần ít nhất 2 mặt cắt có kế hoạch.</summary>
    static string CreatePlanSurface(Document doc, SectionSet set, string layer)
    {
        // Interpolation between sections needs at least two lines with designs; otherwise a
        // message is returned instead of throwing.
        var lines = set.Lines.Where(l => l.Design.Count >= 2).OrderBy(l => l.Station).ToList();
        if (lines.Count < 2)
            return "Chưa tạo bề mặt kế hoạch: cần ít nhất 2 mặt cắt có đường kế hoạch để nội suy giữa chúng.";
        // Largest station gap between consecutive design lines; with two or more lines the Spacing
        // default is never used.
        var dl = lines.Zip(lines.Skip(1), (a, b) => b.Station - a.Station).DefaultIfEmpty(set.Spacing).Max();
        // Largest gap in S between consecutive design vertices along any one section, or 0 when
        // there are none.
        double dz = lines.SelectMany(l => l.DesignPoints().Zip(l.DesignPoints().Skip(1), (a, b) => b.S - a.S)).DefaultIfEmpty(0).Max();
        // The max edge is 1.25 times the diagonal of those two gaps, floored at 50: gaps 40 and 30
        // give 1.25 × 50 = 62.5, and gaps 20 and 15 give 31.25, raised to 50.
        double maxEdge = Math.Max(50, 1.25 * Math.Sqrt(dl * dl + dz * dz));
        var def = new SurfaceDefinition
        {
            Name = "KH từ mặt cắt - " + set.Name,
            BreaklineLayers = new() { layer }, MaxEdge = maxEdge, ContourInterval = 5, MajorEvery = 5
        };
        // An existing definition with this name is reused with only its breakline layers and max
        // edge replaced, so its other settings are kept.
        var existing = SurfaceStore.List(doc.Database).FirstOrDefault(x => x.Name == def.Name);
        if (existing is not null)
        {
            existing.BreaklineLayers = def.BreaklineLayers;
            existing.MaxEdge = def.MaxEdge;
            def = existing;
        }
        // A UserException from saving or building becomes part of the message, so the already
        // finished plan transfer is still reported.
        try { SurfaceStore.Save(doc.Database, def); }
        catch (UserException e) { return $"Chưa tạo bề mặt \"{def.Name}\": {e.Message}"; }
        BuiltSurface built;
        try { built = SurfaceService.Build(doc, def); }
        catch (UserException e) { return $"Chưa dựng được bề mặt \"{def.Name}\": {e.Message}"; }
        OpenPitController.Instance.Refresh(doc);
        return $"Bề mặt \"{def.Name}\": {VolumeService.N(built.Tin.TriangleCount)} tam giác (nội suy giữa các mặt cắt) — dùng để tính khối lượng TIN, cung độ, xem 3D.";
    }

    [CommandMethod("ZALDELIA_LT_KHXUAT")]
    public void ExportDesign()
    {
        CommandGuard.Run("ZALDELIA_LT_KHXUAT", (doc, ed) =>
        {
            var sets = SectionService.List(doc.Database);
            var pick = PickSection(doc, ed, sets, "\nChọn một mặt cắt (hoặc tuyến) của hệ tuyến cần xuất toạ độ kế hoạch: ");
            if (pick is null) return;
            var set = pick.Value.Set;
            SectionService.SyncDesigns(doc.Database, set, doc.Editor);
            // All lines' plan points are concatenated in station order; lines without a design add
            // no points, and an empty result throws.
            var pts = set.Lines.OrderBy(l => l.Station).SelectMany(SectionPlan.ToPlan).ToList();
            if (pts.Count == 0)
                throw new UserException($"Hệ tuyến \"{set.Name}\" chưa có đường kế hoạch nào.");
            var dlg = new SaveFileDialog
            {
                Title = "Xuất toạ độ kế hoạch",
                Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv|Văn bản cho máy đo (*.txt)|*.txt",
                FileName = "Kế hoạch " + new string(set.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".xlsx"
            };
            if (dlg.ShowDialog() != true) return;
            WritePlanPoints(dlg.FileName, set.Name, pts);
            Say(ed, $"\n[ZALDELIA] Đã xuất {pts.Count} điểm kế hoạch ra {dlg.FileName}\n");
        });
    }

    internal static void WritePlanPoints(string path, string setName, List<PlanPoint> pts)
    {
        try
        {
            // The extension picks the format: .xlsx goes to ExcelExport; .csv gets a header row;
            // any other extension gets tab-separated rows with no header and a KH{section}-{index}
            // point name.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".xlsx") { ExcelExport.WritePlan(path, setName, pts); return; }
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            if (ext == ".csv")
            {
                sb.AppendLine("Mat cat,Dinh,Khoang cach,X (Bac),Y (Dong),Z");
                foreach (var p in pts)
                    sb.AppendLine(string.Join(",", p.Section, p.Index, p.S.ToString("0.###", inv),
                        p.Y.ToString("0.000", inv), p.X.ToString("0.000", inv), p.Z.ToString("0.000", inv)));
            }
            else
            {
                foreach (var p in pts)
                    sb.AppendLine(string.Join("\t", $"KH{p.Section}-{p.Index}", p.Y.ToString("0.000", inv),
                        p.X.ToString("0.000", inv), p.Z.ToString("0.000", inv)));
            }
            // Text is written as UTF-8 with a byte-order mark; only IOException is turned into a
            // UserException, and other exceptions propagate.
            File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch (IOException e) { throw new UserException("Không ghi được file (có thể đang mở trong Excel): " + e.Message); }
    }

    /// <summary>
    /// Nine columns; every row from ParamRows must have the same nine cells in the same order.
    /// </summary>
    public static readonly string[] ParamHeader =
        { "Mặt cắt", "Lý trình (m)", "X đầu (Bắc)", "Y đầu (Đông)", "X cuối (Bắc)", "Y cuối (Đông)",
          "Chiều dài (m)", "Phương vị", "Cách MC trước (m)" };

    /// <summary>Số liệu các mặt cắt của hệ (dùng chung bảng vẽ và bảng file).</summary>
    public static List<string[]> ParamRows(SectionSet set)
    {
        // Coordinates use 3 decimals in invariant culture, while station, length and distance use
        // VolumeService.F. A null FromPrev, as on the first section, leaves the last cell empty.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return SectionPlan.Parameters(set)
            .Select(p => new[]
            {
                p.Name,
                VolumeService.F(p.Station),
                p.X1.ToString("0.000", inv),
                p.Y1.ToString("0.000", inv),
                p.X2.ToString("0.000", inv),
                p.Y2.ToString("0.000", inv),
                VolumeService.F(p.Length),
                SectionPlan.Dms(p.Azimuth),
                p.FromPrev is { } d ? VolumeService.F(d) : ""
            }).ToList();
    }

    /// <summary>
    /// Inserts the parameter table at a picked point. Routes are synced before rows are built, and
    /// any existing table for the set is cleared so only one remains. The set is then saved.
    /// </summary>
    [CommandMethod("ZALDELIA_LT_THAMSOMC")]
    public void ParamTable()
    {
        CommandGuard.Run("ZALDELIA_LT_THAMSOMC", (doc, ed) =>
        {
            var sets = SectionService.List(doc.Database);
            var pick = PickSection(doc, ed, sets, "\nChọn một mặt cắt (hoặc tuyến trên bình đồ) của hệ tuyến: ");
            if (pick is null) return;
            var set = pick.Value.Set;
            SectionService.SyncLines(doc.Database, set);
            var rows = ParamRows(set);
            if (rows.Count == 0)
                throw new UserException("Hệ tuyến chưa có tuyến nào.");
            var r = ed.GetPoint("\nChọn điểm đặt bảng (góc trên trái): ");
            if (r.Status != PromptStatus.OK) return;
            using (doc.LockDocument())
                DrawHelper.Clear(doc.Database, "KL_BANG|" + SectionService.ParamTitle(set));
            VolumeService.InsertTable(doc, r.Value.TransformBy(ed.CurrentUserCoordinateSystem),
                                      SectionService.ParamTitle(set), ParamHeader, rows, set.TextHeight, "KL-BANG");
            SectionService.Save(doc.Database, set); // gắn chủ để tự cập nhật khi đổi tuyến
            Say(ed, $"\n[ZALDELIA] Đã chèn bảng tham số {rows.Count} mặt cắt (layer KL-BANG). Toạ độ theo quy ước trắc địa: X = Bắc, Y = Đông.\n");
            Log.Info($"ZALDELIA_LT_THAMSOMC {set.Name}: chèn bảng {rows.Count} mặt cắt tại {r.Value.X:0.#},{r.Value.Y:0.#}");
        });
    }

    /// <summary>Cập nhật cả hệ tuyến mặt cắt (dùng chung nút & lệnh): vẽ lại
    /// các mặt cắt đã cũ so với số liệu hiện tại và cập nhật bảng tham số.</summary>
    internal static string UpdateSet(Document doc, SectionSet set)
    {
        // Redraws one set's stale sections, mirroring the forced path of UpdateSections, and
        // returns the message for the caller as well as printing it. The parameter table is
        // refreshed before the no-frame and nothing-stale early returns.
        var defs = SurfaceStore.List(doc.Database);
        SectionService.SyncLines(doc.Database, set);
        SectionService.SyncDesigns(doc.Database, set, doc.Editor);
        var tins = Tins(doc, set, defs);
        var sums = SectionService.Checksums(tins);
        RefreshParamTable(doc, set);
        var stale = set.Lines.Where(l => l.Frame is not null && SectionService.IsStale(set, l, sums)).ToList();
        if (set.Lines.All(l => l.Frame is null))
            return $"\"{set.Name}\" chưa có mặt cắt — bấm \"Vẽ mặt cắt…\".";
        if (stale.Count == 0)
            return $"\"{set.Name}\": mặt cắt đều đúng với số liệu hiện tại.";
        var redone = SectionService.Redraw(doc, set, tins, stale);
        string msg = $"\"{set.Name}\": đã cập nhật {redone.Count} mặt cắt " +
                     $"({string.Join(", ", redone.Select(d => d.Line.Name))})." + VolumeNote(set, tins);
        Say(doc.Editor, "\n[ZALDELIA] " + msg + "\n");
        return msg;
    }

    /// <summary>Chèn bảng tham số mặt cắt (dùng chung nút & lệnh ZALDELIA_LT_THAMSOMC).</summary>
    internal static string? InsertParamTable(Document doc, Editor ed, SectionSet set)
    {
        // Same steps as the ParamTable command, but it returns the message, or null when the
        // placement prompt is not OK.
        SectionService.SyncLines(doc.Database, set);
        var rows = ParamRows(set);
        if (rows.Count == 0)
            throw new UserException("Hệ tuyến chưa có tuyến nào.");
        var r = ed.GetPoint("\nChọn điểm đặt bảng tham số mặt cắt (góc trên trái): ");
        if (r.Status != PromptStatus.OK) return null;
        using (doc.LockDocument())
            DrawHelper.Clear(doc.Database, "KL_BANG|" + SectionService.ParamTitle(set));
        VolumeService.InsertTable(doc, r.Value.TransformBy(ed.CurrentUserCoordinateSystem),
                                  SectionService.ParamTitle(set), ParamHeader, rows, set.TextHeight, "KL-BANG");
        SectionService.Save(doc.Database, set);
        string msg = $"Đã chèn bảng tham số {rows.Count} mặt cắt của \"{set.Name}\" (tự cập nhật khi đổi tuyến).";
        Say(ed, "\n[ZALDELIA] " + msg + "\n");
        return msg;
    }

    /// <summary>Vẽ lại bảng tham số tại vị trí đã chèn; false khi bảng chưa được chèn.</summary>
    internal static bool RefreshParamTable(Document doc, SectionSet set)
    {
        // The table's stored position is read before clearing, so the redraw lands where it was;
        // with zero rows the old table is removed and the method still returns true.
        string layer = "KL_BANG|" + SectionService.ParamTitle(set);
        var found = DrawHelper.TablePosition(doc.Database, layer);
        if (found is null) return false; // bảng chưa chèn
        using (doc.LockDocument())
            DrawHelper.Clear(doc.Database, layer);
        var rows = ParamRows(set);
        if (rows.Count > 0)
            VolumeService.InsertTable(doc, found.Value, SectionService.ParamTitle(set), ParamHeader,
                                      rows, set.TextHeight, "KL-BANG");
        return true;
    }

    static void Say(Editor ed, string message)
    {
        // The editor gets the text as written; the log gets a single-line copy with newlines
        // replaced and the prefix stripped.
        ed.WriteMessage(message);
        Log.Info(message.Replace("\n", " ").Replace("[ZALDELIA] ", "").Trim());
    }

    static List<SectionSet> DrawnSets(Database db)
    {
        // Throws when there are no sets, and also when no line in any set has a Frame, so callers
        // can rely on at least one drawn section existing.
        var sets = SectionService.List(db);
        if (sets.Count == 0)
            throw new UserException("Chưa có tuyến mặt cắt. Tạo hệ tuyến (ZALDELIA_LT_TUYEN) rồi vẽ mặt cắt (ZALDELIA_LT_MATCAT) trước.");
        if (!sets.Any(s => s.Lines.Any(l => l.Frame is not null)))
            throw new UserException("Chưa có mặt cắt nào vẽ bằng ZALDELIA CAD 1.8 trở lên — bấm \"Mặt cắt\" để vẽ (hoặc vẽ lại) trước.");
        return sets;
    }

    /// <summary>Chọn điểm / chọn đối tượng → (hệ tuyến, mặt cắt hoặc tuyến trên bình đồ).</summary>
    internal static (SectionSet Set, SectionLine? Line)? PickSection(Document doc, Editor ed, List<SectionSet> sets, string message)
    {
        // Resolves a click to a set and line in three stages. First a frame containing the point,
        // then the nearest route segment within a view-based tolerance, then a crossing window
        // matched by tag or handle. The line may be null or frameless when a plan route is hit,
        // and the method throws when nothing matches.
        if (sets.Count == 0)
            throw new UserException("Chưa có tuyến mặt cắt. Tạo hệ tuyến (ZALDELIA_LT_TUYEN) trước.");
        PromptPointResult pr;
        // Tắt tạm bắt điểm thường trú trong lúc bấm chọn rồi khôi phục.
        object osmodeEnd = Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("OSMODE");
        try
        {
            Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("OSMODE",
                Convert.ToInt32(osmodeEnd) | 16384);
            pr = ed.GetPoint(message);
        }
        finally
        {
            Autodesk.AutoCAD.ApplicationServices.Application.SetSystemVariable("OSMODE", osmodeEnd);
        }
        if (pr.Status != PromptStatus.OK) return null;
        var p = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        // A point inside a section frame wins before any distance test.
        var hit = SectionService.Locate(sets, null, null, (p.X, p.Y));
        if (hit is not null) return hit;
        // dung sai bấm theo cỡ khung nhìn hiện tại
        double tol = Math.Max(Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("VIEWSIZE")) / 80.0, 1e-3);
        (SectionSet, SectionLine, double)? best = null;
        // Scans every segment of every line's plan polyline and keeps the closest one within
        // tolerance; on equal distances the first found is kept.
        foreach (var set in sets)
            foreach (var l in set.Lines)
            {
                var pts = l.Xy();
                for (int i = 0; i + 1 < pts.Count; i++)
                {
                    double d = SegDist(p.X, p.Y, pts[i], pts[i + 1]);
                    if (d <= tol && (best is null || d < best.Value.Item3))
                        best = (set, l, d);
                }
            }
        if (best is not null) return (best.Value.Item1, best.Value.Item2);
        // The last fallback selects objects crossing a square of side 2 × tol around the point;
        // the first one Locate recognises by tag or handle is returned.
        var win = ed.SelectCrossingWindow(new Point3d(p.X - tol, p.Y - tol, 0), new Point3d(p.X + tol, p.Y + tol, 0));
        if (win.Status == PromptStatus.OK)
        {
            using var t = doc.Database.TransactionManager.StartTransaction();
            foreach (var id in win.Value.GetObjectIds())
            {
                if (t.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                var hit2 = SectionService.Locate(sets, DrawHelper.TagOf(e), e.Handle.ToString());
                if (hit2 is not null) { t.Commit(); return hit2; }
            }
            t.Commit();
        }
        throw new UserException("Điểm bấm không thuộc mặt cắt / tuyến nào của plugin — bấm vào trong khung mặt cắt hoặc trúng tuyến trên bình đồ.");
    }

    static double SegDist(double px, double py, (double X, double Y) a, (double X, double Y) b)
        => Polygon2D.DistanceToSegment(px, py, a.X, a.Y, b.X, b.Y);

    /// <summary>Mặt cắt có khung chứa ít nhất một nửa số đỉnh của polyline;
    /// không có mặt cắt nào như vậy → null.</summary>
    static (SectionSet Set, SectionLine Line)? LineOf(List<SectionSet> sets, List<(double X, double Y)> pts)
    {
        // Fewer than two vertices never match. Otherwise a line matches when hits × 2 ≥ vertex
        // count: 5 vertices need 3 inside the slot, 4 vertices need 2. The first matching line in
        // set order wins.
        if (pts.Count < 2) return null;
        foreach (var set in sets)
            foreach (var line in set.Lines)
            {
                var f = line.Frame;
                if (f is null) continue;
                int hits = pts.Count(p => f.InSlot(p.X, p.Y));
                if (hits * 2 >= pts.Count)
                    return (set, line);
            }
        return null;
    }

    /// <summary>TIN của đúng các bề mặt hệ tuyến này dùng.</summary>
    internal static Dictionary<string, TinModel> Tins(Document doc, SectionSet set, List<SurfaceDefinition> defs)
    {
        // Collects every surface name the set refers to, drops empty names and duplicates, and
        // builds or reuses a TIN only for definitions present in defs; names with no definition
        // are simply absent from the result.
        var names = new[] { set.Before, set.After, set.SeamRoof, set.SeamFloor, set.PlanSurface, set.DesignSurface }
            .Concat(set.Surfaces).Where(n => n.Length > 0).ToHashSet();
        return defs.Where(d => names.Contains(d.Name))
            .ToDictionary(d => d.Name, d => SurfaceService.GetOrBuild(doc, d).Tin);
    }
}
