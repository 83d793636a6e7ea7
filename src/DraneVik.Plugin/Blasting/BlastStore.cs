/*
 * Keeps open-pit blasting sites as records in the drawing and edits them in memory. List, Find,
 * Save and Delete all go through DwgJsonStore under one key, and Pick wraps List in an interactive
 * choice. ImportDesign rebuilds a hole grid from a design project and hands it to ApplyDesign,
 * which merges that grid into the site. PickPoints and PickFreeFace change the site from editor
 * input. None of the editing methods write anything back, so a caller must pass the changed site
 * to Save afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Blasting.Logic;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Blasting
{
    /// <summary>Bãi nổ lộ thiên lưu trong bản vẽ (DwgJsonStore).</summary>
    public static class BlastStore
    {
        /// <summary>
        /// Key passed to every DwgJsonStore call here; List, Find and Delete do not see records
        /// saved under any other key.
        /// </summary>
        public const string Dict = "ZALDELIA_NOMIN_BAINO";

        static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Reads and sorts every stored site on each call, using NaturalComparer on the name.
        /// </summary>
        public static List<BlastSite> List(Database db) =>
            DwgJsonStore.List<BlastSite>(db, Dict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

        /// <summary>
        /// Case-insensitive match over the sorted list. Returns null when there is no match; if two
        /// names differ only in case, the first in sort order wins.
        /// </summary>
        public static BlastSite Find(Database db, string name) =>
            List(db).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        public static void Save(Database db, BlastSite s, string oldName = null)
        {
            // Stamped before writing because Pick orders sites by it. The old name reaches the
            // store only for a real rename, and the ordinal test counts a case-only change as one.
            s.Saved = DateTime.Now;
            DwgJsonStore.Save(db, Dict, s.Name, s,
                oldName != null && !string.Equals(oldName, s.Name, StringComparison.Ordinal) ? oldName : null);
        }

        public static void Delete(Database db, string name) => DwgJsonStore.Delete(db, Dict, name);

        /// <summary>Chọn bãi nổ đang làm việc (theo ngày lưu); allowNew = tạo mới khi chưa có.</summary>
        public static BlastSite Pick(Document doc, bool allowNew)
        {
            var items = List(doc.Database);
            // An empty drawing is an error only when creating a site is not allowed.
            if (items.Count == 0 && !allowNew)
                throw new UserException("Bản vẽ chưa có bãi nổ. Chạy ZALDELIA_NM_LOKHOAN (Danh sách lỗ khoan) để lập bãi nổ trước.");
            // A new site's Source defaults to the last design project from SurveyStore, or an
            // empty string when there is none.
            var chosen = ProjectPicker.Pick(doc, items, p => p.Name, p => p.Saved, n => new BlastSite
            {
                Name = n,
                Source = SurveyStore.ListBlast(doc.Database).LastOrDefault()?.Name ?? ""
            }, "Bãi nổ");
            if (chosen != null && !allowNew && chosen.Holes.Count == 0)
                throw new UserException($"Bãi nổ \"{chosen.Name}\" chưa có lỗ khoan. Chạy ZALDELIA_NM_LOKHOAN để nhập lỗ.");
            return chosen;
        }

        /// <summary>Nạp lưới lỗ từ bãi nổ thiết kế đã lập (ZALDELIA_TD_KHOANNO) — ghi đè toạ độ / thông số thiết kế,
        /// giữ lại thông số đã đo (sâu thể tích, kẹo mìn, nạp, f, cột nước...). Lỗ thiết kế mới thêm; lỗ cũ không
        /// còn trong lưới (sửa biên) bị bỏ đi nếu chưa đo, còn lại thành "lỗ thừa" để rà.</summary>
        public static string ImportDesign(Document doc, BlastSite s, string blastName)
        {
            var bp = SurveyStore.ListBlast(doc.Database).FirstOrDefault(x => x.Name == blastName)
                ?? throw new UserException($"Không còn bãi nổ thiết kế \"{blastName}\" (ZALDELIA_TD_KHOANNO).");
            // The pattern needs at least three boundary vertices and both bench-edge points, and
            // ApplyDesign reads these points directly.
            if (bp.Boundary.Count < 3 || bp.FrontA == null || bp.FrontB == null)
                throw new UserException($"Bãi nổ thiết kế \"{bp.Name}\" chưa có biên / mép tầng — mở ZALDELIA_TD_KHOANNO để hoàn thiện.");
            // Without a stored surface the function stays null, so pattern holes come back without
            // collar Z; ApplyDesign reports these holes in its summary.
            Func<NE, double?> surf = bp.Surface.Length > 0 ? OpenPitSurveyService.SurfaceZ(doc, bp.Surface) : null;
            var boundary = bp.Boundary.Select(x => new NE(x[0], x[1])).ToList();
            var a = new NE(bp.FrontA[0], bp.FrontA[1]);
            var b = new NE(bp.FrontB[0], bp.FrontB[1]);
            var pattern = OpenPitSurvey.Pattern(boundary, a, b, bp.Options, surf);
            if (pattern.Count == 0)
                throw new UserException($"Lưới lỗ của bãi nổ \"{bp.Name}\" không có lỗ nào (biên quá nhỏ so với a, b, W?).");
            return ApplyDesign(s, bp, pattern);
        }

        /// <summary>
        /// Design coordinates, depth and row overwrite the matching holes, and measured fields stay
        /// untouched. Holes the design no longer has are either removed or kept as extras. The site
        /// changes in memory only, and the return value is the summary line.
        /// </summary>
        public static string ApplyDesign(BlastSite s, BlastProject bp, IReadOnlyList<BlastHole> pattern)
        {
            var opt = bp.Options;
            s.Source = bp.Name;
            s.A = opt.Spacing;
            s.B = opt.RowSpacing;
            s.W = opt.Burden;
            // hướng mặt tự do: vuông góc (ra phía mép tầng) từ đường mép tầng AB
            double dx = bp.FrontB[1] - bp.FrontA[1], dy = bp.FrontB[0] - bp.FrontA[0];
            // (dx, dy) is the A→B edge direction in X, Y; a zero-length edge leaves FreeFaceAngle
            // as it was.
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len > 1e-9)
            {
                dx /= len; dy /= len;
                // (nx, ny) is the left normal. It is flipped so it points from A toward the mean
                // of the boundary vertices, into the block, and the stored angle is its reverse.
                double nx = -dy, ny = dx;
                double ox = bp.Boundary.Average(q => q[1]) - bp.FrontA[1], oy = bp.Boundary.Average(q => q[0]) - bp.FrontA[0];
                if (ox * nx + oy * ny < 0) { nx = -nx; ny = -ny; }
                // Degrees counter-clockwise from +X. Example: with A at (0,0), B at (10,0) and the
                // boundary mean at Y = -5, n = (0,1) is flipped to (0,-1), so the angle is
                // atan2(1,0) = 90°, facing away from the block.
                s.FreeFaceAngle = Math.Atan2(-ny, -nx) * 180.0 / Math.PI;
            }
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int added = 0, updated = 0;
            double hSum = 0; int hN = 0;
            foreach (var pt in pattern)
            {
                names.Add(pt.Name);
                var h = s.FindHole(pt.Name);
                if (h == null)
                {
                    h = new BlastHoleRec { Name = pt.Name };
                    s.Holes.Add(h);
                    added++;
                }
                else updated++;
                // Collar Z is overwritten even with null, so a pattern without a surface clears an
                // earlier Z.
                h.X = pt.Pos.E; h.Y = pt.Pos.N;
                h.Z = pt.CollarZ;
                // A computed length wins and is rounded to two decimals; otherwise the design
                // depth is copied unrounded.
                h.DepthDesign = pt.Length.HasValue ? Math.Round(pt.Length.Value, 2) : pt.Depth;
                h.Row = pt.Row;
                h.Extra = false;
                if (pt.CollarZ.HasValue && opt.FloorZ.HasValue)
                {
                    h.H = Math.Round(pt.CollarZ.Value - opt.FloorZ.Value, 2);
                    hSum += pt.CollarZ.Value - opt.FloorZ.Value; hN++;
                }
            }
            // Site H is the mean of the unrounded heights. Example: collars 105.2 and 104.8 over
            // floor 95 give 10.2 and 9.8, so H = 10.0. With no heights, both hole H and site H
            // keep their old values.
            if (hN > 0) s.H = Math.Round(hSum / hN, 2);
            // lỗ cũ không còn trong lưới thiết kế (sửa biên / thông số)
            int removed = 0, extras = 0;
            // Loops over a copy so holes can be removed. An unmeasured hole that is not yet an
            // extra is dropped, and a measured one is flagged as an extra. Holes that are already
            // extras are left alone and not counted.
            foreach (var h in s.Holes.Where(h => !names.Contains(h.Name)).ToList())
            {
                if (h.DepthActual == null && !h.Extra) { s.Holes.Remove(h); removed++; }
                else if (!h.Extra) { h.Extra = true; extras++; }
            }
            s.PruneLinks();
            int noZ = pattern.Count(p => !p.CollarZ.HasValue);
            return $"Lấy {pattern.Count} lỗ từ bãi nổ thiết kế \"{bp.Name}\": thêm {added}, cập nhật {updated}"
                + (removed > 0 ? $", bỏ {removed} lỗ cũ không còn trong lưới" : "")
                + (extras > 0 ? $", {extras} lỗ cũ đã đo giữ lại thành lỗ thừa" : "")
                + (noZ > 0 ? $"; {noZ} lỗ chưa có cos miệng (bãi nổ thiết kế chưa có bề mặt / cos nhập)" : "") + ".";
        }

        /// <summary>Chọn điểm lỗ khoan trên bản vẽ: POINT / CIRCLE / block (×n) chứa tên lỗ.
        /// Khớp lỗ gần nhất hoặc thêm lỗ mới (theo chữ gần tâm nếu có).</summary>
        public static string PickPoints(Document doc, BlastSite s)
        {
            var ed = doc.Editor;
            var opt = new Autodesk.AutoCAD.EditorInput.PromptSelectionOptions
            {
                MessageForAdding = "\nChọn điểm lỗ khoan (POINT / CIRCLE / block) và chữ tên lỗ (TEXT, tùy chọn): ",
            };
            var filt = new Autodesk.AutoCAD.EditorInput.SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "POINT,CIRCLE,INSERT,TEXT,MTEXT"),
            });
            var psr = ed.GetSelection(opt, filt);
            if (psr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
            var pts = new List<(double x, double y, double z, string hint)>();
            var texts = new List<(double x, double y, string s)>();
            using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                foreach (var id in psr.Value.GetObjectIds())
                {
                    var o = t.GetObject(id, OpenMode.ForRead);
                    switch (o)
                    {
                        case DBPoint p: pts.Add((p.Position.X, p.Position.Y, p.Position.Z, "")); break;
                        case Circle c: pts.Add((c.Center.X, c.Center.Y, c.Center.Z, "")); break;
                        case BlockReference br:
                            string hint = "";
                            foreach (ObjectId aid in br.AttributeCollection)
                                if (t.GetObject(aid, OpenMode.ForRead) is AttributeReference ar && ar.TextString.Trim().Length > 0)
                                { hint = ar.TextString.Trim(); break; }
                            pts.Add((br.Position.X, br.Position.Y, br.Position.Z, hint));
                            break;
                        case DBText dt: texts.Add((dt.Position.X, dt.Position.Y, dt.TextString.Trim())); break;
                        case MText mt: texts.Add((mt.Location.X, mt.Location.Y, mt.Text.Trim())); break;
                    }
                }
                t.Commit();
            }
            if (pts.Count == 0) throw new UserException("Không chọn được điểm lỗ khoan nào (POINT / CIRCLE / block).");
            // Radius in drawing units for attaching a text to a point, never below 2. Example:
            // Scale 1000 gives 3·1000/1000·2 = 6, while Scale 200 gives 1.2, which is raised to 2.
            double near = Math.Max(2, (3 * s.Scale) / 1000.0 * 2);
            // Names are non-empty texts that either fail to parse as numbers or contain no decimal
            // separator: "L5" and "12" stay, while "105.3" and "105,3" are dropped.
            var textIdx = texts.Where(t => t.s.Length > 0 && (!BlastPaste.Num(t.s, out _)
                || !t.s.Contains('.') && !t.s.Contains(','))).ToList();
            int added = 0, updated = 0;
            foreach (var p in pts)
            {
                // A point within 0.3 of an existing hole counts as that hole; only its Z may
                // change, and X, Y are kept.
                var hole = BlastLayout.Nearest(s.Holes, p.x, p.y, 0.3);
                if (hole != null)
                {
                    // A zero Z is treated as a flat 2D point, so it never overwrites an elevation,
                    // and new holes get null for the same reason.
                    if (Math.Abs(p.z) > 1e-9) hole.Z = p.z;
                    updated++;
                    continue;
                }
                string name = p.hint;
                if (name.Length == 0 && textIdx.Count > 0)
                {
                    var nt = textIdx.OrderBy(x => BlastLayout.Dist(x.x, x.y, p.x, p.y)).First();
                    if (BlastLayout.Dist(nt.x, nt.y, p.x, p.y) <= near) name = nt.s;
                }
                // A missing or already used name falls back to a generated name with prefix L
                // instead of adding a second hole under the same name.
                if (name.Length == 0 || s.FindHole(name) != null) name = BlastPaste.NextName(s, "L");
                s.Holes.Add(new BlastHoleRec
                {
                    Name = name, X = p.x, Y = p.y,
                    Z = Math.Abs(p.z) > 1e-9 ? p.z : (double?)null,
                    Extra = s.Holes.Any(h => h.DepthDesign != null)
                });
                added++;
            }
            BlastLayout.AssignRows(s, true, 0);
            return $"Lấy {pts.Count} điểm: thêm {added} lỗ, {updated} điểm trùng lỗ đã có (cập nhật cao độ).";
        }

        /// <summary>Chọn hướng mặt tự do bằng một điểm về phía mép tầng (vuông góc hàng lỗ).</summary>
        public static bool PickFreeFace(Document doc, BlastSite s)
        {
            if (s.Holes.Count < 2) throw new UserException("Cần ít nhất 2 lỗ để xác định hướng hàng lỗ.");
            var res = doc.Editor.GetPoint("\nBấm một điểm về phía MẶT TỰ DO (phía mép tầng, ngoài bãi nổ): ");
            if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return false;
            // The click comes in UCS while holes are in WCS, so it is transformed before the
            // comparison.
            var pick = res.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            double? old = s.FreeFaceAngle;
            s.FreeFaceAngle = null;                 // đưa về hướng gốc theo tầng để xác định phía không gian
            var fr = BlastLayout.Frame(s);
            // The side is judged against the mean hole position. Example: rows along +X give
            // (0,1), and a click below the mean flips it to (0,-1), which is stored as -90°.
            double cx = s.Holes.Average(h => h.X), cy = s.Holes.Average(h => h.Y);
            double tx = -fr.Ry, ty = fr.Rx;         // vuông góc hàng lỗ
            if ((pick.X - cx) * tx + (pick.Y - cy) * ty < 0) { tx = -tx; ty = -ty; }
            s.FreeFaceAngle = Math.Atan2(ty, tx) * 180.0 / Math.PI;
            if (double.IsNaN(s.FreeFaceAngle!.Value)) s.FreeFaceAngle = old;
            // The guessed flag survives only when the angle ends up null; a picked direction
            // always clears it.
            s.FaceGuessed = s.FreeFaceAngle == null && s.FaceGuessed;
            BlastLayout.AssignRows(s, false, 0);
            return true;
        }

        /// <summary>
        /// Returns an empty string for null. The default format keeps up to two decimals: 3.456
        /// gives "3.46" and 2.0 gives "2".
        /// </summary>
        public static string F(double? v, string fmt = "0.##") => v?.ToString(fmt, Inv) ?? "";
    }
}
