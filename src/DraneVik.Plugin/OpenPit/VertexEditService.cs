/*
 * Lets the user pick a polyline on a cross-section and hand-edit the elevations of its vertices.
 * Run copies the polyline's tag, layer, points and arc flag out of a read-only transaction, then
 * routes on the tag. Lines tagged "MC_KH|" are refused. Lines tagged "MC_VE|" go to EditZaldelia,
 * which matches the line to a computed surface profile and stores the edit in the section's Edited
 * map before re-applying the section. Every other line goes to EditDrawn, which builds a
 * station/elevation map and writes the edited points straight back onto the polyline. Both paths
 * loop on the dialog, so Preview can draw temporary graphics and then reopen the dialog with the
 * last points kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Sửa tay cao độ đỉnh của một đường trên mặt cắt (đường bề mặt mặt cắt ZALDELIA,
    /// hoặc đường đầu / cuối kỳ của mặt cắt vẽ sẵn).
    /// </summary>
    public static class VertexEditService
    {
        /// <summary>
        /// Entry point of the command. It does only the picking and routing; all editing happens in
        /// EditZaldelia or EditDrawn.
        /// </summary>
        public static void Run(Document doc)
        {
            var ed = doc.Editor;
            var pso = new PromptEntityOptions(
                "\nChọn đường trên mặt cắt cần sửa cao độ đỉnh (đường bề mặt của mặt cắt ZALDELIA, " +
                "hoặc đường đầu / cuối kỳ của mặt cắt vẽ sẵn): ");
            pso.SetRejectMessage("\nChỉ chọn polyline.");
            // The second argument requires an exact class match, so only lightweight Polyline
            // entities can be picked.
            pso.AddAllowedClass(typeof(Polyline), true);
            var per = ed.GetEntity(pso);
            if (per.Status != PromptStatus.OK) return;

            string? tag;
            string layer;
            List<(double X, double Y)> pts;
            bool arcs;
            // An open-close transaction is used only to read. Tag, layer, points and the arc flag
            // are copied into locals, so no database object is used after the commit.
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var pl = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForRead);
                tag = DrawHelper.TagOf(pl);
                layer = pl.Layer;
                pts = Enumerable.Range(0, pl.NumberOfVertices)
                    .Select(i => { var p = pl.GetPoint2dAt(i); return (p.X, p.Y); }).ToList();
                // A bulge whose absolute value is above 1e-9 counts as an arc. The flag is only
                // used to warn in the dialog text, because WritePoints saves every segment with
                // bulge 0.
                arcs = Enumerable.Range(0, pl.NumberOfVertices).Any(i => Math.Abs(pl.GetBulgeAt(i)) > 1e-9);
                tr.Commit();
            }

            // The "MC_KH|" test comes first. Untagged lines and lines with any other tag fall
            // through to EditDrawn.
            if (tag != null && tag.StartsWith("MC_KH|", StringComparison.Ordinal))
                throw new UserException(
                    "Đây là đường kế hoạch trên mặt cắt — sửa bằng lệnh ZALDELIA_LT_SUAKH (Sửa kế hoạch).");
            if (tag != null && tag.StartsWith("MC_VE|", StringComparison.Ordinal))
            {
                EditZaldelia(doc, tag, pts, layer);
                return;
            }
            EditDrawn(doc, per.ObjectId, pts, arcs);
        }

        /// <summary>Mặt cắt ZALDELIA: tìm đường bề mặt trong lưu trữ mặt cắt → dialog → lưu sửa tay.</summary>
        private static void EditZaldelia(Document doc, string tag, List<(double X, double Y)> pts, string layer)
        {
            var db = doc.Database;
            var ed = doc.Editor;
            // A null result, or a section without a Frame, means stations cannot be mapped, so the
            // edit stops here.
            var found = SectionService.Locate(SectionService.List(db), tag);
            if (found == null || found.Value.Section?.Frame == null)
                throw new UserException("Không tìm thấy mặt cắt của đường này trong hệ tuyến (mặt cắt vẽ bằng bản cũ?) — vẽ lại mặt cắt rồi thử lại.");

            var set = found.Value.Set;
            var sec = found.Value.Section;
            var surfaces = SurfaceStore.List(db);
            // The designs are synced before the TINs are gathered and the line is computed. The
            // profiles in res are what the picked polyline is matched against.
            SectionService.SyncDesigns(db, set, ed);
            var tins = SectionPlanCommands.Tins(doc, set, surfaces);
            SectionResult res = SectionService.ComputeLine(set, sec, tins);
            var map = SectionMap.FromFrame(sec.Frame!);
            // ToSz turns drawing XY into station/elevation through the frame map. A line drawn
            // right to left ends with a lower station than it starts with, so the list is reversed
            // to run in increasing station.
            var picked = SectionVertexEdit.ToSz(pts, map);
            if (picked.Count >= 2 && picked[picked.Count - 1].S < picked[0].S)             // polyline vẽ ngược → thuận theo lý trình
                picked.Reverse();
            var skip = NotEditable(set);                                     // đường kế hoạch, thiết kế, nóc / đáy vỉa
            var matched = MatchSurface(set, res, layer, picked);
            if (matched == null)
                throw new UserException("Đường này không phải đường bề mặt của mặt cắt (đường lưới, mức, giới hạn…). Chọn đúng đường địa hình đầu / cuối kỳ trên mặt cắt.");

            string surface = matched.Value.Surface;
            var current = res.Profiles[surface];
            // The drawn points seed the dialog only when they pass Validate and ChangedCount, with
            // tolerance 0.005, reports at least one differing vertex against the computed part.
            // Otherwise the computed part is copied.
            var initial = SectionVertexEdit.Validate(picked) == null
                          && SectionVertexEdit.ChangedCount(current.Parts[matched.Value.Part], picked, 0.005) > 0
                ? picked.ToList() : current.Parts[matched.Value.Part].ToList();

            // Đường "trước" gợi ý cho dialog: mặt cắt qua mô hình TIN của đường này nếu có,
            // không thì chính đường hiện tại.
            Logic.Profile ground;
            // The reference "before" line comes from sampling this surface's TIN along the
            // section's XY. When no TIN exists, the current profile is used.
            ground = tins.TryGetValue(surface, out var tref) ? ProfileSampler.Sample(tref, sec.Xy()) : current;
            // Every other non-empty, editable profile is flattened across its parts into one point
            // list, for display alongside the edited line.
            var others = res.Profiles.Where(kv => kv.Key != surface && !kv.Value.IsEmpty && !skip.Contains(kv.Key))
                .Select(kv => (kv.Key, kv.Value.Parts.SelectMany(p => p).ToList())).ToList();
            var plan = sec.DesignPoints();                                    // đường kế hoạch trên mặt cắt
            // The plan line is added only when it has at least two points.
            if (plan is { Count: >= 2 }) others.Add(($"Kế hoạch trên mặt cắt", plan));

            string doctext = $"MẶT CẮT {set.Title(sec)} · {set.Name} · đường {surface}";
            string text = $"Dài {sec.Frame!.Length.ToString("0.#", Inv)} m. Sửa xong bấm Ghi: đường sửa tay được LƯU TRONG HỆ TUYẾN (không sửa bề mặt / điểm đo), vẽ lại mặt cắt không mất; " +
                          $"diện tích / khối lượng theo mặt cắt tính theo đường đã sửa, bảng khối lượng ghi rõ \"hiệu chỉnh tay\". Khối lượng theo bề mặt (TIN) vẫn theo số đo — đối chiếu mặt cắt ↔ TIN sẽ thấy phần chênh.";
            // The labels flag starts from the section's stored value and is carried through every
            // dialog round.
            bool keepLabels = sec.EditLabels;
            VertexEditResult res2;
            while (true)
            {
                res2 = VertexEditDialog.Show(doctext, text, initial,
                    s => current.TryZ(s, out var z) ? z : null,
                    s => ground.TryZ(s, out var z) ? z : null,
                    others,
                    sec.Edited.ContainsKey(surface),
                    keepLabels);
                // A null result means the dialog was cancelled, and nothing is saved.
                if (res2 is null) return;
                // Keeping the returned points means a Preview round reopens the dialog exactly as
                // the user left it.
                initial = res2.Points;                     // nhớ trạng thái khi bấm Xem trước / Khôi phục
                keepLabels = res2.Labels;
                switch (res2.Action)
                {
                    case VertexEditAction.Save:
                        break;
                    case VertexEditAction.Preview:
                        // Preview blocks until its prompt is answered. The loop then reopens the
                        // dialog.
                        Preview(ed, SectionVertexEdit.ToXy(res2.Points, map), set.TextHeight);
                        continue;
                    case VertexEditAction.Reset:
                        // Bỏ hiệu chỉnh tay đường này ⇒ đường lại theo bề mặt.
                        sec.Edited.Remove(surface);
                        // Removing the Edited entry and re-applying makes the line follow the
                        // surface again. The station range check below is never reached on this
                        // path.
                        SectionPlanCommands.Apply(doc, ed, set, sec, surfaces, $"bỏ hiệu chỉnh tay đường {surface} (trở lại theo bề mặt)");
                        return;
                    default:
                        // Any other action ends without saving.
                        return;
                }
                break;
            }

            // Lý trình của đỉnh cho phép ra ngoài mặt cắt một chút (bắt bìa rồi chỉnh), nhưng không xa.
            double len = sec.Frame!.Length;
            var pickedNew = res2.Points;
            // Only the first and last stations are tested. The start may lie up to 0.5 before
            // zero. The end may pass the length by the larger of 1 m and 2 % of the length: a
            // length of 30 allows up to 31, and a length of 200 allows up to 204.
            if (pickedNew[0].S < -0.5 || pickedNew[pickedNew.Count - 1].S > len + Math.Max(1.0, len * 0.02))
                throw new UserException($"Lý trình phải nằm trong mặt cắt (0 … {len.ToString("0.#", Inv)} m).");

            // The count uses ChangedCount's default tolerance and is used only in the description
            // passed to Apply.
            int changed = SectionVertexEdit.ChangedCount(current.Parts[matched.Value.Part], pickedNew);
            // Only the matched part is replaced; the profile's other parts are kept. The result
            // overwrites any earlier edit for this surface.
            var surf2 = SectionVertexEdit.ReplacePart(current, matched.Value.Part, pickedNew);
            sec.Edited[surface] = surf2;
            sec.EditLabels = keepLabels;
            SectionPlanCommands.Apply(doc, ed, set, sec, surfaces, $"hiệu chỉnh tay {changed} đỉnh đường {surface}");
        }

        /// <summary>Đường không sửa tay: kế hoạch, thiết kế, nóc / đáy vỉa.</summary>
        internal static HashSet<string> NotEditable(SectionSet set) =>
            new() { set.PlanSurface, set.DesignSurface, set.SeamRoof, set.SeamFloor };

        /// <summary>
        /// Khớp dải bề mặt qua vị trí: ưu tiên layer khớp polyline; trong nhóm đó (hoặc
        /// toàn bộ nếu không có đường nào cùng layer) lấy đường có phần gần
        /// polyline vẽ nhất.
        /// </summary>
        internal static (string Surface, int Part)? MatchSurface(SectionSet set, SectionResult res, string layer, IReadOnlyList<SZ> picked, bool strictLayer = false)
        {
            // Plan, design and seam lines, as well as empty profiles, can never be matched.
            var skip = NotEditable(set);
            var candidates = res.Profiles.Keys.Where(n => !skip.Contains(n) && !res.Profiles[n].IsEmpty).ToList();
            // Layer names are compared case-insensitively against the layer SurfaceLayer gives for
            // each surface.
            var byLayer = candidates.Where(n => SectionService.SurfaceLayer(n).Equals(layer, StringComparison.OrdinalIgnoreCase)).ToList();
            if (strictLayer && byLayer.Count == 0) return null;     // theo layer: không có đường cùng layer thì thôi, không đoán
            // With no same-layer candidate and strictLayer off, every candidate is searched.
            var pool = byLayer.Count > 0 ? byLayer : candidates;
            (string name, int part, double d)? best = null;
            // MatchPart reports a part index and a distance, and a negative part means no match.
            // With the strict "<", the first of two equally close surfaces wins.
            foreach (var name in pool)
            {
                var (part, d) = SectionVertexEdit.MatchPart(res.Profiles[name], picked);
                if (part >= 0 && (best == null || d < best.Value.d))
                    best = (name, part, d);
            }
            // Null when no candidate produced a part.
            return best == null ? null : ((string)best.Value.name, best.Value.part);
        }

        /// <summary>Mặt cắt vẽ sẵn: sửa thẳng polyline trên bản vẽ.</summary>
        private static void EditDrawn(Document doc, ObjectId id, List<(double X, double Y)> pts, bool arcs)
        {
            var db = doc.Database;
            var ed = doc.Editor;
            // Fewer than two vertices cannot form an editable line.
            if (pts.Count < 2) throw new UserException("Polyline cần ít nhất 2 đỉnh.");
            // The lock is checked before the dialog opens, so a locked line is not edited in vain.
            // WritePoints checks again when saving.
            string? lockedLayer = LockedLayerOf(db, id);
            if (lockedLayer != null) throw new UserException(LockedMessage(lockedLayer));
            var settings = DrawnSectionService.Load(db);

            // Mốc: ưu tiên mặt cắt vẽ sẵn có chứa đường này (theo bảng khối lượng mặt cắt vẽ sẵn).
            Logic.SectionMap? map = null;
            string doctext = "", axisNote = "";
            Logic.Profile? counterpart = null;
            DrawnRow? matched = null;
            // Only a UserException from Compute is swallowed, and it leads to the manual prompts.
            // The first row whose before or after line is this polyline is taken.
            try { matched = DrawnSectionService.Compute(db, null, settings).Rows.FirstOrDefault(r => r.BeforeId == id || r.AfterId == id); }
            catch (UserException) { /* không cấu hình được mốc — hỏi tay bên dưới */ }
            if (matched != null)
            {
                doctext = matched.Name;
                // When this line is the row's before line, the after line is shown for comparison,
                // and the reverse.
                counterpart = matched.BeforeId == id ? matched.After : matched.Before;
                if (matched.Axis is { } ax)
                {
                    // The map is built from the row box's left X and the row's elevation axis.
                    // Rows without an axis fall through to the prompts.
                    map = Logic.SectionMap.FromAxis(matched.Box.Item1, ax);
                    axisNote = $"trục cao độ theo {matched.AxisSource}";
                }
            }

            // Không xác định được mặt cắt ⇒ hỏi tay: gốc lý trình + một điểm cao độ đã biết.
            if (map == null)
            {
                // The station origin defaults to the leftmost vertex, or to the row box's left
                // edge when a row matched. Without a row the user is asked: Enter keeps the
                // default, and any other non-OK answer cancels.
                double minX = pts.Min(p => p.X);
                if (matched != null) minX = matched.Box.Item1;
                else
                {
                    var po = new PromptPointOptions("\nGốc lý trình (đầu trái mặt cắt) <Enter = đỉnh trái nhất của đường>: ") { AllowNone = true };
                    var pr = ed.GetPoint(po);
                    // Picked points are in UCS and are transformed to world coordinates before
                    // use.
                    if (pr.Status == PromptStatus.OK) minX = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem).X;
                    else if (pr.Status != PromptStatus.None) return;
                }
                var p1 = ed.GetPoint("\nBấm một điểm đã biết cao độ trên mặt cắt (vd vạch thước cao độ): ");
                if (p1.Status != PromptStatus.OK) return;
                var elv = ed.GetDouble(new PromptDoubleOptions("\nCao độ của điểm đó (m): ") { AllowNone = false });
                if (elv.Status != PromptStatus.OK) return;
                // The vertical scale must be positive. Enter gives 1.
                var sc = ed.GetDouble(new PromptDoubleOptions("\nPhóng đại đứng của mặt cắt <1>: ") { AllowNone = true, AllowZero = false, AllowNegative = false, DefaultValue = 1, UseDefaultValue = true });
                if (sc.Status != PromptStatus.OK && sc.Status != PromptStatus.None) return;
                double scale = sc.Status == PromptStatus.OK ? sc.Value : 1;

                // The map comes from the origin X, the world Y of the known point, its elevation
                // and the vertical scale.
                map = Logic.SectionMap.FromReference(minX, p1.Value.TransformBy(ed.CurrentUserCoordinateSystem).Y, elv.Value, scale);
                axisNote = $"cao độ chuẩn {elv.Value.ToString("0.##", Inv)} m, phóng đứng ×{scale.ToString("0.##", Inv)}";
            }

            var picked = SectionVertexEdit.ToSz(pts, map.Value);
            if (picked.Count >= 2 && picked[picked.Count - 1].S < picked[0].S) picked.Reverse();   // vẽ ngược → thuận theo lý trình

            // Đường kia của mặt cắt, vẽ mờ để so sánh khi kéo đỉnh.
            var opened = new Logic.Profile();
            opened.Parts.Add(picked.ToList());
            var others = new List<(string Name, List<Logic.SZ> Points)>();
            if (counterpart != null && !counterpart.IsEmpty)
                others.Add(("Đường kia của mặt cắt", counterpart.Parts.SelectMany(p => p).ToList()));
            string text = $"Lý trình tính từ đầu trái mặt cắt; {axisNote}. Ghi = sửa thẳng polyline trên bản vẽ" +
                          (arcs ? " (đoạn cung đổi thành đoạn thẳng qua các đỉnh)" : "") +
                          ". Sửa xong chạy lại ZALDELIA_LT_KLMCVE (Tính lại) để cập nhật khối lượng.";
            string doctext2 = (doctext.Length > 0 ? doctext.ToUpperInvariant() + " · " : "") + "đường vẽ sẵn";

            // A non-positive text height in the settings falls back to 2.0.
            double th = settings.TextHeight > 0 ? settings.TextHeight : 2.0;
            VertexEditResult res;
            while (true)
            {
                // No ground line, no stored-edit flag and labels off are passed, because drawn
                // sections keep no per-section edit state.
                res = VertexEditDialog.Show(doctext2, text, picked,
                    q => opened.TryZ(q, out var z) ? z : null, _ => null, others, false, false);
                if (res is null) return;
                picked = res.Points;
                // Any action other than Preview leaves the loop. Only Save goes on; Reset and the
                // rest return.
                if (res.Action != VertexEditAction.Preview) break;
                Preview(ed, SectionVertexEdit.ToXy(res.Points, map.Value), th);
            }
            if (res.Action != VertexEditAction.Save) return;

            var xy = SectionVertexEdit.ToXy(res.Points, map.Value);
            int changed;
            // The write and the annotation changes happen while the document is locked.
            using (doc.LockDocument())
            {
                WritePoints(db, id, xy);
                // The annotation key contains the polyline's handle. It is cleared even when
                // labels are off, so unticking labels removes the old ones.
                string ann = "MCSUA|" + id.Handle;
                DrawHelper.Clear(db, ann);
                if (res.Labels)
                {
                    // Vẽ lại số cao độ của từng đỉnh (số cũ đã xóa ở trên)
                    double baseY = xy.Min(p => p.Y) - th * 1.5;     // dưới mặt cắt
                    using var h = new DrawHelper(db, ann);
                    // ToXy was built from res.Points, so Zip pairs each drawing point with its own
                    // elevation. Each vertex gets a grey leader down to baseY and a vertical text
                    // with the elevation to two decimals.
                    foreach (var (p, c) in xy.Zip(res.Points, (a, b) => (a, b)))
                    {
                        var (px, py) = p;
                        h.Poly(new[] { (px, py), (px, baseY) }, "MC-GHI_CHU", false, color: 8);
                        h.AsNumber(h.Text(c.Z.ToString("0.00", Inv), px - th * .15, baseY + th * .3, th * .6, "MC-GHI_CHU", TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, Math.PI / 2.0));
                    }
                    h.Commit();
                }
            }
            // The count compares the saved points with the original ones.
            changed = SectionVertexEdit.ChangedCount(opened.Parts[0], res.Points);
            ed.WriteMessage($"\n[ZALDELIA] Đã sửa {changed} đỉnh của {(doctext.Length > 0 ? doctext : "đường")}. Chạy lại ZALDELIA_LT_KLMCVE (Tính lại) để cập nhật diện tích / khối lượng.\n");
        }

        /// <summary>Ghi lại đỉnh của polyline vẽ sẵn (chỉ x,y — mặt cắt là 2D; cao độ do hộp thoại).</summary>
        internal static void WritePoints(Database db, ObjectId id, IReadOnlyList<(double X, double Y)> xy)
        {
            // A normal transaction, because the polyline is modified.
            using var tr = db.TransactionManager.StartTransaction();
            var pl = (Polyline)tr.GetObject(id, OpenMode.ForRead);
            // The lock is checked again because the layer may have been locked while the dialog
            // was open.
            if (IsLocked(tr, pl.LayerId)) throw new UserException(LockedMessage(pl.Layer));
            pl.UpgradeOpen();
            // Existing vertices are moved in place with bulge 0, which turns arcs into straight
            // segments. Extra points are appended with zero widths.
            for (int i = 0; i < xy.Count; i++)
            {
                if (i < pl.NumberOfVertices)
                {
                    pl.SetPointAt(i, new Point2d(xy[i].X, xy[i].Y));
                    pl.SetBulgeAt(i, 0);
                }
                else
                    pl.AddVertexAt(i, new Point2d(xy[i].X, xy[i].Y), 0, 0, 0);
            }
            // Surplus trailing vertices are removed. Five vertices saved with three points keep
            // the first three.
            while (pl.NumberOfVertices > xy.Count)
                pl.RemoveVertexAt(pl.NumberOfVertices - 1);
            tr.Commit();
        }

        /// <summary>
        /// Returns false when the id does not open as a layer record.
        /// </summary>
        private static bool IsLocked(Transaction tr, ObjectId layerId) =>
            tr.GetObject(layerId, OpenMode.ForRead) is LayerTableRecord l && l.IsLocked;

        /// <summary>
        /// Returns the entity's layer name when that layer is locked, and null otherwise.
        /// </summary>
        private static string? LockedLayerOf(Database db, ObjectId id)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            string? layer = tr.GetObject(id, OpenMode.ForRead) is Entity e && IsLocked(tr, e.LayerId) ? e.Layer : null;
            tr.Commit();
            return layer;
        }

        private static string LockedMessage(string layer) =>
            $"Đường nằm trên layer \"{layer}\" đang khóa — mở khóa layer (LAYER / thanh nổi layer) rồi sửa lại.";

        /// <summary>Vẽ tạm đường xem trước — giữ cho tới khi người dùng trả lời lời nhắc.</summary>
        private static void Preview(Editor ed, List<(double X, double Y)> xy, double h)
        {
            // With h = 2, the cyan line is 0.24 wide and each vertex circle has a radius of 0.7.
            var tm = TransientManager.CurrentTransientManager;
            var ents = new List<Entity>();
            var line = new Polyline { ColorIndex = 4 }; // xanh lơ (cyan)
            for (int i = 0; i < xy.Count; i++)
                line.AddVertexAt(i, new Point2d(xy[i].X, xy[i].Y), 0, h * 0.12, h * 0.12);
            ents.Add(line);
            foreach (var (x, y) in xy)
                ents.Add(new Circle(new Point3d(x, y, 0), Vector3d.ZAxis, h * 0.35) { ColorIndex = 4 });
            try
            {
                foreach (var e in ents)
                    tm.AddTransient(e, TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
                ed.UpdateScreen();
                var pk = new PromptKeywordOptions("\nĐường xanh lơ = đường sau khi sửa (chưa ghi). Enter để quay lại hộp thoại: ") { AllowNone = true };
                pk.Keywords.Add("Quaylai");
                // The answer is ignored. The prompt only holds the preview on screen.
                _ = ed.GetKeywords(pk);   // Enter / Esc đều chỉ để xóa tạm rồi quay lại
            }
            finally
            {
                // The finally block erases and disposes every transient even if the prompt throws,
                // so no preview is left on screen.
                foreach (var e in ents)
                {
                    tm.EraseTransient(e, new IntegerCollection());
                    e.Dispose();
                }
                ed.UpdateScreen();
            }
        }

        /// <summary>
        /// All numbers in messages and labels are formatted with the invariant culture, so the
        /// decimal separator is always a dot.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
