/*
 * Adds a command that converts the chosen kind of curve and, in its through-points mode, builds
 * one polyline or spline through survey points. ConvertCurves loads the saved dialog settings,
 * shows the dialog and saves the answer. It then either hands off to ThroughPoints or gathers a
 * selection filtered by the DXF names for the chosen mode and passes it to
 * CurveToolService.Convert. ThroughPoints collects points one pick at a time, or by selection
 * sorted as a nearest chain or by point name, and passes their coordinates in that order to
 * CurveToolService.Through. Highlight marks picked points only while the picking loop runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Utilities.Logic;
using DraneVik.Plugin.Features.Utilities.UI;

namespace DraneVik.Plugin.Features.Utilities
{
    public partial class ToolCommands
    {
        /// <summary>
        /// Key under which the curve dialog settings are loaded and saved through SettingsStore.
        /// </summary>
        public const string CurveSettingsName = "cc-doiduong";

        // ---- Đổi dạng spline / polyline / cung ---------------------------------

        [CommandMethod("ZALDELIA_CC_DOIDUONG", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void ConvertCurves()
        {
            CommandGuard.Run("ZALDELIA_CC_DOIDUONG", (doc, ed) =>
            {
                var db = doc.Database;
                // The implied selection is read before the dialog opens. When present it is used
                // as-is, so the type filter below applies only to a fresh selection.
                var preselect = ed.SelectImplied();

                var settings = SettingsStore.Load<CurveConvertSettings>(CurveSettingsName);
                settings = CurveConvertDialog.Show(settings);
                // A null result means the dialog was dismissed, and nothing is saved or changed.
                // Settings are saved before any drawing work, so they persist even if the
                // selection is then cancelled.
                if (settings == null) return;
                SettingsStore.Save(CurveSettingsName, settings);

                // Through-points mode needs no source curves, so it leaves before a filter is
                // chosen.
                if (settings.Mode == CurveConvertMode.ThroughPoints)
                {
                    ThroughPoints(doc, ed, settings);
                    return;
                }

                string filter;
                string prompt;
                // Each mode pairs a comma-separated DXF name list for Filter with the noun used in
                // the prompt. Any mode not listed falls to the 2D-polyline-to-3D case.
                switch (settings.Mode)
                {
                    case CurveConvertMode.SplineToPolyline: filter = "SPLINE"; prompt = "các SPLINE cần đổi sang polyline"; break;
                    case CurveConvertMode.ArcToSegments: filter = "ARC,CIRCLE,LWPOLYLINE,POLYLINE"; prompt = "cung, đường tròn, polyline có đoạn cung"; break;
                    case CurveConvertMode.Poly3dTo2d: filter = "POLYLINE"; prompt = "các 3DPOLY cần đổi sang polyline 2D"; break;
                    default: filter = "LWPOLYLINE,POLYLINE"; prompt = "các polyline 2D cần đổi sang 3DPOLY"; break;
                }

                ObjectId[] ids;
                if (preselect.Status == PromptStatus.OK) ids = preselect.Value.GetObjectIds();
                else
                {
                    var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn " + prompt + ": " }, Filter(filter));
                    if (sel.Status != PromptStatus.OK) return;
                    ids = sel.Value.GetObjectIds();
                }

                CurveToolService.ConvertResult result = CurveToolService.Convert(db, ids, settings);
                ed.WriteMessage($"\n[ZALDELIA] Đã đổi {result.Converted} đường{(settings.DeleteSource ? " (xóa đường gốc)" : "")}." +
                                (result.Skipped > 0 ? $" Bỏ qua {result.Skipped} đối tượng không đúng loại / không cần đổi." : "") +
                                " Hoàn tác: U.");
                // Converted and Skipped arrive as counts and are printed in the line above. Only
                // the first ten notes are echoed.
                foreach (string n in result.Notes.Take(10)) ed.WriteMessage("\n[ZALDELIA]   " + n);
                ed.WriteMessage("\n");
            });
        }

        // ---- Tạo polyline / spline đi qua nhiều điểm ---------------------------

        private static void ThroughPoints(Document doc, Editor ed, CurveConvertSettings s)
        {
            var db = doc.Database;
            // Each entry keeps the point, its name and the source entity id. The id is used to
            // reject picking the same entity twice and to clear its highlight afterwards.
            var pts = new List<(P3 P, string Name, ObjectId Id)>();

            if (s.Order == PointOrder.Pick)
            {
                // The loop runs until Enter, Escape or any status other than OK or keyword. The
                // keyword step does nothing when the list is empty.
                while (true)
                {
                    var opt = new PromptEntityOptions(
                        $"\nChọn điểm thứ {pts.Count + 1} (POINT / điểm cos / block; Enter để dừng, L = lùi): ")
                    {
                        AllowNone = true
                    };
                    opt.SetRejectMessage("\nPhải chọn POINT hoặc block.");
                    opt.AddAllowedClass(typeof(DBPoint), true);
                    opt.AddAllowedClass(typeof(BlockReference), true);
                    opt.Keywords.Add("Lui");
                    PromptEntityResult er = ed.GetEntity(opt);
                    if (er.Status == PromptStatus.Keyword)
                    {
                        // Lùi điểm vừa chọn, bỏ dấu của điểm đó.
                        if (pts.Count > 0) { Highlight(pts[pts.Count - 1].Id, false); pts.RemoveAt(pts.Count - 1); }
                        continue;
                    }
                    if (er.Status != PromptStatus.OK) break;
                    if (pts.Any(p => p.Id == er.ObjectId)) { ed.WriteMessage("\n[ZALDELIA] Điểm này đã chọn."); continue; }

                    using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                    {
                        (P3 P, string Name)? info = CurveToolService.PointOf(
                            (Entity)tr.GetObject(er.ObjectId, OpenMode.ForRead), tr);
                        // PointOf may return no value for an entity it cannot read a point from.
                        // Such a pick is silently not counted, so the prompt keeps the same point
                        // number.
                        if (info.HasValue)
                        {
                            pts.Add((info.Value.P, info.Value.Name, er.ObjectId));
                            Highlight(er.ObjectId, true);
                        }
                        tr.Commit();
                    }
                }
                // Bỏ dấu các điểm vẫn đang highlight trước khi dựng.
                foreach ((P3 P, string Name, ObjectId Id) pt in pts) Highlight(pt.Id, false);
            }
            else
            {
                PromptSelectionResult sel = ed.GetSelection(
                    new PromptSelectionOptions { MessageForAdding = "\nChọn các điểm (POINT, điểm cos, block): " },
                    Filter("POINT,INSERT"));
                if (sel.Status != PromptStatus.OK) return;
                using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in sel.Value.GetObjectIds())
                    {
                        (P3 P, string Name)? info = CurveToolService.PointOf(
                            (Entity)tr.GetObject(id, OpenMode.ForRead), tr);
                        if (info.HasValue) pts.Add((info.Value.P, info.Value.Name, id));
                    }
                    tr.Commit();
                }

                // In nearest ordering, Escape on the anchor prompt abandons the command, Enter
                // passes null so NearestChain picks the start itself, and a clicked point is
                // converted from UCS to WCS first. The returned index list reorders whole tuples,
                // so names and ids stay with their points.
                if (s.Order == PointOrder.Nearest)
                {
                    var anchor = new PromptPointOptions("\nBấm gần điểm bắt đầu (Enter = tự chọn một đầu dãy): ")
                    {
                        AllowNone = true
                    };
                    PromptPointResult pr = ed.GetPoint(anchor);
                    if (pr.Status == PromptStatus.Cancel) return;
                    P3? near = pr.Status == PromptStatus.OK
                        ? (P3?)ToP3(UtilDraw.ToWcs(ed, pr.Value)) : null;
                    List<int> order = CurveMath.NearestChain(pts.Select(p => p.P).ToList(), near);
                    pts = order.Select(i => pts[i]).ToList();
                }
                else
                {
                    // In name ordering, named points get key 0 and unnamed ones key 1, so unnamed
                    // points go last. All unnamed names are empty and OrderBy is stable, so they
                    // keep selection order. E.g. named, unnamed X, named, unnamed Y ends as the
                    // two named points in comparer order, then X, then Y.
                    int noStt = pts.Count(p => p.Name.Length == 0);
                    pts = pts.OrderBy(p => p.Name.Length == 0 ? 1 : 0)
                             .ThenBy(p => p.Name, NaturalComparer.Instance).ToList();
                    if (noStt > 0) ed.WriteMessage($"\n[ZALDELIA] {noStt} điểm không có số thứ tự (STT) — xếp cuối theo thứ tự chọn.");
                }
            }

            // Fewer than two points, including an empty pick loop, ends without drawing.
            if (pts.Count < 2) { ed.WriteMessage("\n[ZALDELIA] Cần ít nhất 2 điểm.\n"); return; }

            ObjectId id2 = CurveToolService.Through(db,
                pts.Select(p => p.P).ToList(), s);
            string kind = s.Output == ThroughOutput.Spline ? "spline"
                        : s.Output == ThroughOutput.SmoothPolyline ? "polyline trơn" : "polyline";
            // Flat means every Z agrees within 1e-6. The message then quotes the first point's Z
            // and otherwise reports a 3D curve; the DXF name shows which entity type Through
            // actually created.
            bool flat = CurveMath.IsFlat(pts.Select(p => p.P.Z), 1e-6);
            ed.WriteMessage($"\n[ZALDELIA] Đã dựng {kind} qua {pts.Count} điểm ({(flat ? "cùng cao độ " + pts[0].P.Z.ToString("0.###") : "3D theo cao độ điểm")}, {id2.ObjectClass.DxfName}). Hoàn tác: U.\n");
        }

        /// <summary>
        /// Copies the three coordinates into the P3 type that the services take.
        /// </summary>
        private static P3 ToP3(Point3d p) { return new P3(p.X, p.Y, p.Z); }

        // Hiện dấu "đã chọn" trên điểm trong lúc pick-then-pick (đổi màu nhất thời, không sửa dữ liệu).
        private static void Highlight(ObjectId id, bool on)
        {
            // Drawing API errors while opening or highlighting are caught and ignored, so a point
            // that cannot be marked never stops the picking loop.
            try
            {
                using (Transaction tr = id.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    if (on) e.Highlight(); else e.Unhighlight();
                    tr.Commit();
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { }
        }
    }
}
