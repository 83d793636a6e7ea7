/*
 * Registers the AutoCAD commands that build sets of section lines, draw their cross-sections,
 * insert volume tables and run the volume and comparison dialogs. Each command hands its work to
 * CommandGuard.Run as a delegate that receives the active document and editor. A SectionSet is
 * loaded through SectionService, changed, given an Origin, drawn, and saved again. Its volume rows
 * become tables tagged "KL_BANG|" plus the table title, and later runs find, clear and move those
 * tables by that tag. DrawAt does the drawing for both DrawFlow and ApplyStyle, and it leaves its
 * summary in LastMessage for the dialog to show. The volume command loops its dialog until the
 * user leaves, then can pass the report on to the comparison dialog.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Lệnh mặt cắt ngang: tạo tuyến, vẽ mặt cắt, tờ in, khối lượng và đối chiếu.</summary>
    public class SectionCommands
    {
        // ============================================================================
        // Tuyến
        // ============================================================================

        [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_LT_TUYENDL")]
        public void CreateSet()
        {
            // All prompting and drawing happen in CreateSetPrompt, which receives the document and
            // editor from the guard.
            CommandGuard.Run("ZALDELIA_LT_TUYENDL", CreateSetPrompt);
        }

        private static void CreateSetPrompt(Document doc, Editor ed)
        {
            var opt = new PromptEntityOptions("\nChọn trục tuyến (polyline / line, theo chiều tăng lý trình): ");
            // AutoCAD requires SetRejectMessage to be called before AddAllowedClass, so these two
            // steps must stay in this order. Passing true means only these exact classes are
            // accepted.
            opt.SetRejectMessage("\nChỉ chọn polyline hoặc line.");
            foreach (Type t in new[] { typeof(Polyline), typeof(Polyline2d), typeof(Polyline3d), typeof(Line) })
                opt.AddAllowedClass(t, true);
            PromptEntityResult res = ed.GetEntity(opt);
            if (res.Status != PromptStatus.OK) return;

            List<(double X, double Y)> axis;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                // The vertex order of the picked entity sets the direction of increasing chainage,
                // which is what the prompt asks the user to follow. The transaction only reads,
                // and it is committed once the XY list is taken.
                axis = DrawHelper.Xy((Entity)tr.GetObject(res.ObjectId, OpenMode.ForRead), tr);
                tr.Commit();
            }
            // The check runs before any distance is asked for, so a degenerate axis stops the
            // command without further prompts.
            if (axis == null || axis.Count < 2) throw new UserException("Trục không hợp lệ.");

            // Dist returns null when the user cancels, and the command then ends quietly without
            // creating anything.
            double? step = Dist(ed, "\nKhoảng cách giữa các tuyến (m) — nghiệm thu theo TT 34/2018: ≤ 20 m (1:1000), ≤ 10 m (1:500)", 20);
            if (step == null || step <= 0) return;
            double? left = Dist(ed, "\nBề rộng bên TRÁI trục (m)", 150);
            if (left == null || left <= 0) return;
            // The right-hand width defaults to the left-hand value just entered, so pressing Enter
            // gives a symmetric corridor.
            double? right = Dist(ed, "\nBề rộng bên PHẢI trục (m)", left.Value);
            if (right == null || right <= 0) return;

            // Finds the first free numbered name. If "Hệ tuyến 1" and "Hệ tuyến 2" already exist,
            // n climbs to 3.
            var names = SectionService.ListRaw(doc.Database).Select(s => s.Name).ToHashSet();
            int n = 1;
            while (names.Contains($"Hệ tuyến {n}")) n++;
            string name = $"Hệ tuyến {n}";
            // The axis handle is stored as its hex string so the set keeps a link to the entity it
            // was built from.
            SectionSet set = SectionService.CreateFromAxis(doc, name, axis, res.ObjectId.Handle.ToString(),
                step.Value, left.Value, right.Value);
            ed.WriteMessage($"\n[ZALDELIA] Đã tạo \"{set.Name}\": {set.Lines.Count} tuyến cách {step:0.#} m trên layer MC-TUYEN. " +
                            "Vẽ mặt cắt: ZALDELIA_LT_MATCAT\n");
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_LT_TUYENLEDL")]
        public void AddLine()
        {
            CommandGuard.Run("ZALDELIA_LT_TUYENLEDL", AddLinePrompt);
        }

        private static void AddLinePrompt(Document doc, Editor ed)
        {
            // All single lines go into one shared set found by name. If none exists, a new set
            // with the default style is built through SwellMemory.ApplyNew and passed straight to
            // AddLine.
            SectionSet? set = SectionService.List(doc.Database).FirstOrDefault(s => s.Name == "Tuyến lẻ");
            if (set == null) set = SwellMemory.ApplyNew(new SectionSet { Name = "Tuyến lẻ", Style = SectionPresets.DefaultStyle() });

            var first = new PromptPointOptions("\nĐiểm đầu tuyến (bên trái) hoặc Enter để chọn polyline có sẵn: ") { AllowNone = true };
            // AllowNone makes Enter return PromptStatus.None, which selects the branch that picks
            // an existing polyline. Any other status ends the command.
            PromptPointResult g = ed.GetPoint(first);

            List<(double X, double Y)> axis;
            string bndHandle = "";
            if (g.Status == PromptStatus.OK)
            {
                // Kéo-thả trên màn hình: điểm thứ hai có rubber band như tuyến ZALDELIA_LT_TUYEN.
                var next = new PromptPointOptions("\nĐiểm cuối tuyến (bên phải): ") { UseBasePoint = true, BasePoint = g.Value };
                // Setting BasePoint with UseBasePoint draws a rubber band from the first point
                // while the second is picked.
                PromptPointResult s = ed.GetPoint(next);
                if (s.Status != PromptStatus.OK) return;
                // GetPoint returns UCS coordinates. Both points go through the current UCS matrix
                // into world coordinates before only X and Y are kept.
                Matrix3d w = ed.CurrentUserCoordinateSystem;
                Point3d a = g.Value.TransformBy(w), b = s.Value.TransformBy(w);
                axis = new() { (a.X, a.Y), (b.X, b.Y) };
            }
            else if (g.Status == PromptStatus.None)
            {
                var po = new PromptEntityOptions("\nChọn polyline tuyến: ");
                po.SetRejectMessage("\nChỉ chọn polyline hoặc line.");
                foreach (Type t in new[] { typeof(Polyline), typeof(Polyline2d), typeof(Polyline3d), typeof(Line) })
                    po.AddAllowedClass(t, true);
                PromptEntityResult res = ed.GetEntity(po);
                if (res.Status != PromptStatus.OK) return;
                using Transaction tr = doc.Database.TransactionManager.StartTransaction();
                // A null result from Xy becomes an empty list, so the two-point check below raises
                // the error instead of a null reference.
                axis = DrawHelper.Xy((Entity)tr.GetObject(res.ObjectId, OpenMode.ForRead), tr) ?? new();
                tr.Commit();
                // Only the polyline branch records a source handle. Lines made from two picked
                // points leave it empty.
                bndHandle = res.ObjectId.Handle.ToString();
            }
            else return;
            if (axis.Count < 2) throw new UserException("Tuyến cần ít nhất 2 điểm.");

            SectionLine line = SectionService.AddLine(doc, set, axis, bndHandle);
            // RefreshParamTable reports whether a parameter table was updated. The message adds
            // its note only in that case.
            bool done = SectionPlanCommands.RefreshParamTable(doc, set);
            ed.WriteMessage($"\n[ZALDELIA] Đã thêm tuyến {line.Name} vào \"{set.Name}\" ({set.Lines.Count} tuyến){(done ? " — bảng tham số đã cập nhật" : "")}.\n");
        }

        // ============================================================================
        // Vẽ mặt cắt
        // ============================================================================

        [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_LT_MATCAT")]
        public void DrawSections()
        {
            // TakeRequested supplies a set name requested from elsewhere, or null. With null,
            // DrawFlow preselects the first set.
            CommandGuard.Run("ZALDELIA_LT_MATCAT", (doc, ed) =>
                DrawFlow(doc, ed, SectionSetCommands.TakeRequested()));
        }

        /// <summary>Luồng vẽ: dialog chọn hệ tuyến → thử → đặt vị trí.</summary>
        internal static string? DrawFlow(Document doc, Editor ed, string? setName)
        {
            // Both section sets and surfaces must exist before the dialog opens, and each missing
            // one raises its own message.
            List<SectionSet> sets = SectionService.List(doc.Database);
            if (sets.Count == 0) throw new UserException("Chưa có tuyến mặt cắt. Tạo hệ tuyến theo trục (ZALDELIA_LT_TUYEN) hoặc tuyến lẻ (ZALDELIA_LT_TUYENLE) trước.");
            List<SurfaceDefinition> defs = SurfaceStore.List(doc.Database);
            if (defs.Count == 0) throw new UserException("Bản vẽ chưa có bề mặt. Tạo bề mặt trước (ZALDELIA_LT_TAO).");

            // The Trial callback lets the dialog preview per-line areas and volumes before
            // anything is drawn or placed.
            SectionDialogResult? res = SectionDialog.Show(sets, defs.Select(d => d.Name).ToList(),
                setName ?? sets[0].Name, GeologyService.LinkedPath(doc),
                set => Trial(doc, set, defs));
            // A null result means the dialog was cancelled, so nothing is drawn and no message is
            // returned.
            if (res == null) return null;

            // Kiểu trình bày vừa dùng mặc định cho lần sau
            if (res.Set.Style != null) SectionPresets.Remember(res.Set.Style);

            Point3d at;
            // "Previous" uses the stored Origin only when it holds exactly two values. Otherwise
            // the flow skips the Beside branch and asks for a point through PickPlace.
            if (res.Place == SectionPlace.Previous && res.Set.Origin is { Length: 2 } o && o[0] is var _x && o[1] is var _y)
                at = new Point3d(_x, _y, 0);
            else if (res.Place == SectionPlace.Beside)
                at = Beside(doc, res.Set, defs);
            else
            {
                Point3d? p = PickPlace(doc, ed, res.Set, defs);
                if (p == null) return null;
                at = p.Value;
            }
            DrawAt(doc, ed, res.Set, at, res.InsertTable, defs);
            // Returns the summary that DrawAt has just written, so the caller can show it.
            return LastMessage;
        }

        /// <summary>Điểm đặt tờ mặt cắt: click trong bản vẽ; Enter = vị trí cũ (hệ đã có) hoặc cạnh vùng bề mặt.</summary>
        internal static Point3d? PickPlace(Document doc, Editor ed, SectionSet set, List<SurfaceDefinition> defs)
        {
            // An old position counts only when an origin exists and at least one line already has
            // a drawn frame.
            bool hasOld = set.Origin is { Length: 2 } && set.Lines.Any(l => l.Frame != null);
            string where = hasOld ? "chỗ cũ" : "tự đặt cạnh vùng bề mặt";
            var opt = new PromptPointOptions(set.Sheet.Enabled
                ? $"\nBấm điểm đặt góc trên trái tờ mặt cắt \"{set.Name}\" <Enter = {where}>: "
                : $"\nBấm điểm đặt mặt cắt \"{set.Name}\" (góc trên trái) <Enter = {where}>: ") { AllowNone = true };
            PromptPointResult r = ed.GetPoint(opt);
            // Enter reuses the old origin when there is one, and otherwise computes a free spot
            // beside the surfaces.
            if (r.Status == PromptStatus.None)
                return (hasOld && set.Origin is { Length: 2 }) ? new Point3d(set.Origin[0], set.Origin[1], 0) : Beside(doc, set, defs);
            // Escape returns null. A picked point is converted from UCS to world coordinates.
            return r.Status != PromptStatus.OK ? null : r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        }

        /// <summary>Thử toàn dải: khối lượng mỗi tuyến + số tuyến nằm ngoài phạm vi bề mặt.</summary>
        private static SectionTrial Trial(Document doc, SectionSet set, List<SurfaceDefinition> defs)
        {
            // Computes results without drawing anything. SyncLines runs before Compute so the
            // computation uses the lines as they now stand in the drawing.
            Dictionary<string, TinModel> tins = SectionPlanCommands.Tins(doc, set, defs);
            SectionService.SyncLines(doc.Database, set);
            List<SectionResult> results = SectionService.Compute(set, tins);
            List<SectionVolumeRow> vols = SectionService.Volumes(set, results, tins);
            // All() is true for an empty profile dictionary, so a line with no profiles at all is
            // also counted as outside.
            int outside = results.Count(x => x.Profiles.Values.All(p => p.IsEmpty));
            // A result without CutFill yields null areas in its trial row rather than zero.
            return new SectionTrial(results.Select(x => new SectionTrialRow(x.Line.Name, x.Line.Station,
                x.CutFill?.CutArea, x.CutFill?.FillArea)).ToList(), vols, outside, Tt34.SectionWarnings(set));
        }

        /// <summary>Chỗ kề phía phải các bề mặt của hệ, tránh các mặt cắt của hệ khác.</summary>
        internal static Point3d Beside(Document doc, SectionSet set, List<SurfaceDefinition> defs)
        {
            List<TinModel> tins = SectionPlanCommands.Tins(doc, set, defs).Values.ToList();
            if (tins.Count == 0) throw new UserException("Hệ chưa chọn bề mặt.");
            // The gap grows with scale: 50 × Scale / 1000 gives 50 units at 1:1000 and 25 units at
            // 1:500. It is added to the largest MaxX among the set's surfaces.
            double minX = tins.Max(t => t.MaxX) + 50 * set.Scale / 1000.0;
            double maxY = tins.Max(t => t.MaxY);
            // Frames of every other set are gathered, and OfType drops lines that have no frame
            // yet, so undrawn sets take up no space.
            var others = SectionService.List(doc.Database).Where(s => s.Name != set.Name)
                .SelectMany(s => s.Lines.Select(l => l.Frame).OfType<SectionFrame>()).ToList();
            // The same scaled gap is passed to BelowOthers together with the surfaces' top Y, so
            // the new block starts below any other set's frames at this X.
            return new Point3d(minX, SectionLayout.BelowOthers(maxY, minX, others, 50 * set.Scale / 1000.0), 0);
        }

        /// <summary>
        /// Rebuilds an existing volume table in place and returns whether it did. A set that has
        /// never been placed has no origin, so false is returned at once.
        /// </summary>
        internal static bool RefreshTable(Document doc, SectionSet set, List<SectionVolumeRow> vols,
            IReadOnlyDictionary<string, double>? coal = null, IReadOnlyDictionary<string, TinModel>? tins = null)
        {
            if (set.Origin == null || set.Origin.Length != 2) return false;
            if (set.Sheet.Enabled)
            {
                // In sheet mode the tables are refreshed only if at least one of the two tagged
                // tables is still in the drawing, so tables the user deleted are not brought back.
                if (DrawHelper.TablePosition(doc.Database, $"KL_BANG|{SectionService.TableTitle(set)}") == null
                    && DrawHelper.TablePosition(doc.Database, $"KL_BANG|{SectionService.SheetLevelTitle(set)}") == null)
                    return false;
                SectionSheetService.InsertTables(doc, set, vols,
                    tins == null ? null : SectionSheetService.LevelTable(set, tins), coal);
                return true;
            }
            // The old position is read before clearing, because clearing removes the entities that
            // TablePosition looks up.
            Point3d? old = DrawHelper.TablePosition(doc.Database, $"KL_BANG|{SectionService.TableTitle(set)}");
            bool had;
            using (doc.LockDocument())
                had = DrawHelper.Clear(doc.Database, $"KL_BANG|{SectionService.TableTitle(set)}") > 0;
            // The table is recreated only if one was actually erased. With no rows the old table
            // is still removed, and false is returned.
            if (!had || vols.Count == 0) return false;
            InsertSectionTable(doc, set, set.Origin[0], set.Origin[1], vols, coal);
            KeepTablePlace(doc, set, old);
            return true;
        }

        /// <summary>Giữ nguyên vị trí bảng khi vẽ lại tại chỗ — thiết kế đã sắp bảng xong không bị nhảy.</summary>
        private static void KeepTablePlace(Document doc, SectionSet set, Point3d? old)
        {
            string tag = $"KL_BANG|{SectionService.TableTitle(set)}";
            // Nothing moves when there was no earlier table or the new one cannot be found.
            if (old is not { } o || DrawHelper.TablePosition(doc.Database, tag) is not { } cur) return;
            // The displacement points from the new position to the old one. A table inserted at
            // (100,180) whose old spot was (100,200) moves up 20. Shifts under 1e-6 are skipped.
            Vector3d d = o - cur;
            if (d.Length < 1e-6) return;
            using var locked = doc.LockDocument();
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            foreach (ObjectId id in DrawHelper.Collect(doc.Database, t => t == tag))
                ((Entity)tr.GetObject(id, OpenMode.ForWrite, false, true)).TransformBy(Matrix3d.Displacement(d));
            tr.Commit();
        }

        /// <summary>Bảng tổng hợp KHỐI LƯỢNG theo mặt cắt (đào/đắp/tổng) đặt theo gốc bố cục mặt cắt.</summary>
        internal static void InsertSectionTable(Document doc, SectionSet set, double x, double y0, List<SectionVolumeRow> vols,
            IReadOnlyDictionary<string, double>? coal = null)
        {
            double h = set.TextHeight;
            var (head, rows, wid, note) = SectionSheetService.DetailTable(set, vols, coal);
            // Estimates the block height before insertion: two text heights per row plus two extra
            // rows, plus 6h for signature and notes. With h = 2.5 and 4 rows, offset = 5·6 + 15 =
            // 45.
            double offset = h * 2 * (rows.Count + 2) + h * 6; // chữ ký + ghi chú ~6·dt phía dưới
            string title = SectionService.TableTitle(set);
            // The table is inserted at y0 + offset. The shift is the value InsertTable returns
            // plus 6h minus offset. A return of 50 with h = 2.5 and offset 45 gives 50 + 15 − 45 =
            // 20.
            double height = VolumeService.InsertTable(doc, new Point3d(x, y0 + offset, 0), title,
                head, rows, h, "KL-BANG", note, null, wid, true) + h * 6 - offset;
            // The block is moved only upward. When the estimate was equal or larger, the result is
            // not positive and the table stays where it was inserted.
            if (height <= 1e-6) return;
            using DocumentLock locked = doc.LockDocument();
            using Transaction tr = doc.Database.TransactionManager.StartTransaction();
            foreach (ObjectId id in DrawHelper.Collect(doc.Database, t => t == $"KL_BANG|{title}"))
                ((Entity)tr.GetObject(id, OpenMode.ForWrite, false, true)).TransformBy(Matrix3d.Displacement(new Vector3d(0, height, 0)));
            tr.Commit();
        }

        private static List<(double X, double Y)>? ClosedXy(Database db, ObjectId id)
        {
            using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
            Curve? c = tr.GetObject(id, OpenMode.ForRead) as Curve;
            List<(double X, double Y)>? xy = c == null ? null : DrawHelper.Xy(c, tr);
            // A curve counts as closed if its Closed flag is set, or if it has at least three
            // points and its first and last vertices coincide within 1e-6.
            bool closed = c != null && (c.Closed || (xy != null && xy.Count >= 3
                && Math.Abs(xy[0].X - xy[^1].X) < 1e-6 && Math.Abs(xy[0].Y - xy[^1].Y) < 1e-6));
            tr.Commit();
            // Returns null for non-curves, for open shapes and for lists under three points, so
            // callers need only test for null.
            return xy is { Count: >= 3 } && closed ? xy : null;
        }

        private static string BoundaryNote(Database db, string handle)
        {
            // An empty handle means no boundary has been chosen, and the note stays empty.
            if (handle.Length == 0) return "";
            ObjectId id;
            // The stored handle is hex text. If AutoCAD cannot resolve it, for example because the
            // entity is gone from this database, the note is empty.
            try { id = db.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return ""; }
            if (id.IsNull || id.IsErased) return "";
            List<(double X, double Y)>? xy = ClosedXy(db, id);
            // A boundary that exists but is open gives a note telling the user to pick again.
            if (xy == null) return "Ranh giới: polyline đã chọn KHÔNG kín — chọn lại.";
            using Transaction tr = db.TransactionManager.StartOpenCloseTransaction();
            string layer = ((Entity)tr.GetObject(id, OpenMode.ForRead)).Layer;
            tr.Commit();
            // The polygon area is divided by 10000 to show hectares, taking drawing units as
            // metres. An area of 25000 shows as 2.5 ha.
            return $"Ranh giới: polyline kín {xy.Count} đỉnh, {Polygon2D.Area(xy) / 10000:0.##} ha (lớp {layer}).";
        }

        /// <summary>Vẽ hệ tuyến hiện có theo vị trí <paramref name="at"/> và cập nhật hai bảng.</summary>
        internal static List<SectionVolumeRow> DrawAt(Document doc, Editor ed, SectionSet set, Point3d at, bool table,
            List<SurfaceDefinition> defs)
        {
            // The old table position is captured only when redrawing at the same origin. At a new
            // origin it stays null, and the table keeps its default place next to the sections.
            Point3d? old = set.Origin is { Length: 2 } o && Math.Abs(o[0] - at.X) < 1e-6 && Math.Abs(o[1] - at.Y) < 1e-6
                            ? DrawHelper.TablePosition(doc.Database, $"KL_BANG|{SectionService.TableTitle(set)}")
                            : null;
            set.Origin = new[] { at.X, at.Y };
            SectionService.DrawPlan(doc, set);
            // This first save happens before any computation, so a failure later still leaves the
            // new origin stored.
            SectionService.Save(doc.Database, set); // vị trí mới có thể lưu dù lần tính này lỗi
            Dictionary<string, TinModel> tins = SectionPlanCommands.Tins(doc, set, defs);
            SectionService.SyncLines(doc.Database, set);
            (string[] header, List<string[]> grid)? lvl = SectionSheetService.LevelTable(set, tins);
            List<SectionResult> results = SectionService.Draw(doc, set, tins,
                lvl == null ? null : SectionSheetTable.Size(lvl.Value.header, lvl.Value.grid, set.TextHeight));
            SectionService.Save(doc.Database, set); // kết quả + cọc bù bề rộng
            SectionPlanCommands.RefreshParamTable(doc, set);
            List<SectionVolumeRow> vols = SectionService.Volumes(set, results, tins);

            // Counts lines with at least one non-empty profile. This is the complement of Trial's
            // outside count.
            int drawn = results.Count(x => x.Profiles.Values.Any(p => !p.IsEmpty));
            string msg = $"Đã vẽ {drawn}/{results.Count} mặt cắt của \"{set.Name}\".";
            // Both tagged volume tables are cleared under a document lock before new ones are
            // inserted, so redraws never stack duplicate tables.
            using (doc.LockDocument())
                DrawHelper.Clear(doc.Database, t => t == $"KL_BANG|{SectionService.TableTitle(set)}"
                                                    || t == $"KL_BANG|{SectionService.SheetLevelTitle(set)}");
            if (vols.Count > 0)
            {
                var (tc, tf) = SectionVolumeTable.Totals(vols);
                msg += $" Khối lượng theo mặt cắt ({set.Before} → {set.After}, cách tính {SectionVolumeMethods.Label(SectionVolumeMethods.CalcMethod(set))}): " +
                       $"đào {SectionVolumeTable.D2(tc)} m³, đắp {SectionVolumeTable.D2(tf)} m³.";
            }
            if (set.Sheet.Enabled)
            {
                SectionSheetService.InsertTables(doc, set, vols, lvl, SectionService.CoalAreas(set, results));
                // MakeLayouts returns how many layouts it made. The set is saved afterwards so the
                // sheet state left by layout generation is stored.
                int layouts = SectionSheetService.MakeLayouts(doc, set);
                SectionService.Save(doc.Database, set);
                msg += $" Tờ in: {set.Sheet.SheetCount} tờ {set.Sheet.Paper} {(set.Sheet.Portrait ? "đứng" : "ngang")} 1:{set.Scale:0}" +
                       (layouts > 0 ? $", Layout \"{SectionSheetService.LayoutName(set.Name, 0)}\"" + (layouts > 1 ? $" … Tờ {layouts}" : "") + " (DWG To PDF) — dán khung tên vào Layout rồi in." : ".");
            }
            else
            {
                // Outside sheet mode the table is drawn only when the caller asks for it. It is
                // then moved back to its remembered spot, and any sheet layouts of this set are
                // deleted.
                if (vols.Count > 0 && table)
                {
                    InsertSectionTable(doc, set, at.X, at.Y, vols, SectionService.CoalAreas(set, results));
                    KeepTablePlace(doc, set, old);
                }
                SectionSheetService.DeleteLayouts(doc, set.Name);
            }
            if (drawn < results.Count) msg += $" {results.Count - drawn} tuyến nằm ngoài các bề mặt đã chọn.";
            var edges = vols.Where(v => v.Edge).ToList();
            if (edges.Count > 0)
                msg += $" Khối ven rìa V = h'/3·S: h' = {string.Join(" / ", edges.Select(v => v.Distance.ToString("0.#", CultureInfo.InvariantCulture)))} m.";
            ed.WriteMessage($"\n[ZALDELIA] {msg}\n");

            // Cảnh báo khi vẽ, không đợi đến xuất — người thao tác cần biết ngay vì sao số khối lượng đáng ngờ.
            var warnings = Tt34.SectionWarnings(set);
            // For each distinct non-empty surface name, the first surface warning containing the
            // marker text "KỲ ĐO KHÁC" is copied into the list.
            foreach (string b in new[] { set.Before, set.After }.Where(n => n.Length > 0).Distinct())
                if (SurfaceService.Get(doc, b)?.Result.Warnings.FirstOrDefault(w => w.Contains("KỲ ĐO KHÁC")) is { } mt)
                    warnings.Add($"Bề mặt \"{b}\": {mt}");
            // When the two different surfaces are built from the same data according to SameData,
            // cut and fill come out equal, so a warning names the shared point layers.
            if (set.Before.Length > 0 && set.After.Length > 0 && set.Before != set.After
                && defs.FirstOrDefault(d => d.Name == set.Before) is { } b2 && defs.FirstOrDefault(d => d.Name == set.After) is { } a2
                && SurfaceDefinition.SameData(b2, a2))
                warnings.Add($"Bề mặt \"{set.Before}\" và \"{set.After}\" lấy cùng layer số liệu ({string.Join(", ", a2.PointLayers)}) nên giống hệt nhau — khối lượng bằng 0. Sửa bề mặt \"{set.After}\" → chọn layer điểm đo của kỳ sau.");
            foreach (string warn in warnings) ed.WriteMessage($"[ZALDELIA] ⚠ {warn}\n");
            DraneVik.Plugin.Core.Log.Info(msg);
            // LastMessage keeps the warnings as well, joined with ⚠, while the log line gets only
            // the main summary.
            LastMessage = msg + (warnings.Count > 0 ? " ⚠ " + string.Join(" ⚠ ", warnings) : "");
            // After all drawing and saving, the controller refreshes its view of this document's
            // sections.
            OpenPitController.Instance.RefreshSections(doc);
            return vols;
        }

        /// <summary>Thông báo của lệnh vẽ vừa xong (có cảnh báo TT 34 nếu có) — để hiện trong hộp thoại, tránh người dùng bỏ sót vì dòng lịch sử lệnh.</summary>
        internal static string LastMessage { get; private set; } = "";

        // ============================================================================
        // Khối lượng — hộp thoại tính, chèn bảng, đối chiếu
        // ============================================================================

        [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_LT_KHOILUONG")]
        public void Volume()
        {
            CommandGuard.Run("ZALDELIA_LT_KHOILUONG", (doc, ed) =>
            {
                List<SurfaceDefinition> defs = SurfaceStore.List(doc.Database);
                // Volumes are computed between two surfaces, so fewer than two stops the command.
                if (defs.Count < 2) throw new UserException($"Cần ít nhất 2 bề mặt (vd hiện trạng và kế hoạch) để tính khối lượng.");
                VolumeRequest req = VolumeService.LoadLast(doc.Database);
                // The first run in a drawing has no saved request, so the fill swell factor comes
                // from the last value SwellMemory has stored.
                if (!VolumeService.HasLast(doc.Database))
                    req.FillSwell = SwellMemory.ForNew(req.FillSwell, SwellMemory.Load()); // lần đầu trong bản vẽ: HS đã dùng gần nhất
                (req.Before, req.After) = VolumeService.DefaultPair(doc.Database, req.Before, req.After);
                var names = defs.Select(d => d.Name).ToList();
                List<string> layers = LayerNames(doc.Database);
                List<SectionSet> sets = SectionService.List(doc.Database);
                var setNames = sets.Select(s => s.Name).ToList();
                if (req.PlanSurface.Length == 0)
                {
                    // When the request has no plan surface, it borrows the plan surface from the
                    // first section set that has one. The design surface is borrowed only if it is
                    // also empty.
                    SectionSet? withPlan = sets.FirstOrDefault(s => s.PlanSurface.Length > 0); // dùng lại bề mặt kế hoạch của hệ tuyến
                    if (withPlan != null)
                    {
                        req.PlanSurface = withPlan.PlanSurface;
                        if (req.DesignSurface.Length == 0) req.DesignSurface = withPlan.DesignSurface;
                    }
                }
                VolumeReport? rep = null;
                VolumeDialogAction action;
                while (true)
                {
                    // The boundary note is rebuilt on every pass, so a newly picked or erased
                    // boundary shows up the next time the dialog opens.
                    req.BoundaryNote = BoundaryNote(doc.Database, req.BoundaryHandle);
                    (action, VolumeReport? made) = VolumeDialog.Show(req, rep, names, layers, setNames,
                        r => VolumeService.Compute(doc, r, true));
                    // The report is kept across passes. When the dialog made nothing new, the
                    // previous report stays available for inserting or checking.
                    rep = made ?? rep;
                    if (action == VolumeDialogAction.PickBoundary)
                    {
                        var po = new PromptEntityOptions("\nChọn polyline kín làm ranh giới tính khối lượng: ");
                        po.SetRejectMessage("\nChỉ chọn polyline.");
                        po.AddAllowedClass(typeof(Polyline), true);
                        po.AddAllowedClass(typeof(Polyline2d), true);
                        po.AddAllowedClass(typeof(Polyline3d), true);
                        PromptEntityResult res = ed.GetEntity(po);
                        // An open polyline is refused with a message and the old handle stays.
                        // Cancelling the pick also leaves the handle unchanged.
                        if (res.Status == PromptStatus.OK && ClosedXy(doc.Database, res.ObjectId) == null)
                            ed.WriteMessage("\n[ZALDELIA] Đường vừa chọn không phải polyline KÍN — không dùng làm ranh giới. Chọn lại đường ranh giới kín (PEDIT → Close nếu cần).\n");
                        else if (res.Status == PromptStatus.OK)
                            req.BoundaryHandle = res.ObjectId.Handle.ToString();
                        // The report is cleared after any boundary pick, because a result computed
                        // with the earlier boundary no longer matches.
                        rep = null;
                    }
                    else
                    {
                        if (action == VolumeDialogAction.InsertTable && rep != null)
                        {
                            PromptPointResult p = ed.GetPoint("\nChọn điểm đặt bảng khối lượng (góc trên trái): ");
                            // Escape at the table point leaves the whole command, and the
                            // comparison step is skipped.
                            if (p.Status != PromptStatus.OK) return;
                            VolumeService.SaveLast(doc.Database, req);
                            InsertTables(doc, rep, p.Value.TransformBy(ed.CurrentUserCoordinateSystem), req.TableTextHeight);
                            ed.WriteMessage("\n[ZALDELIA] Đã chèn bảng khối lượng (layer KL-BANG).\n");
                        }
                        // Only DrawClasses with a report goes back to the dialog after drawing.
                        // Every other action leaves the loop, including InsertTable once its
                        // tables are placed.
                        if (action != VolumeDialogAction.DrawClasses || rep == null) break;
                        VolumeService.SaveLast(doc.Database, req);
                        int nClasses = PlanClassService.Draw(doc, rep, req.TableTextHeight);
                        ed.WriteMessage($"\n[ZALDELIA] Đã tô phân loại theo kế hoạch năm ({nClasses} dải, layer KL-PHAN_LOAI) — " +
                                        $"xanh: trong KH, vàng: ngoài KH trong thiết kế, đỏ: ngoài thiết kế, tím: trượt lở, cam: đổ tạm, xám: ngoài phạm vi KH.\n");
                    }
                }

                // The comparison opens only when the dialog ended with Check and a report exists.
                // Its rows are filled from that report first.
                if (action == VolumeDialogAction.Check && rep != null)
                {
                    VolumeCheckSet boq = VolumeCheckService.Load(doc.Database);
                    FillComputed(boq, rep);
                    CheckLoop(doc, ed, boq);
                }
            });
        }

        /// <summary>Đối chiếu khối lượng: mở mẫu đối chiếu đã lưu trong bản vẽ.</summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_LT_DOICHIEU")]
        public void Check()
        {
            CommandGuard.Run("ZALDELIA_LT_DOICHIEU", (doc, ed) =>
                CheckLoop(doc, ed, VolumeCheckService.Load(doc.Database)));
        }

        /// <summary>Điền cột Khối lượng (khối đào theo vật liệu) vào mẫu đối chiếu.</summary>
        internal static void FillComputed(VolumeCheckSet boq, VolumeReport rep)
        {
            VolumeResult res = rep.Grid;
            // A title is set only when the template has none, built from the before and after
            // surface names.
            if (boq.Title.Length == 0) boq.Title = $"{rep.Request.Before} → {rep.Request.After}";
            for (int m = 0; m < res.Materials.Count; m++)
                if (res.CutByMaterial[m] > 0)
                {
                    var name = res.Materials[m].Name;
                    // Math.Round uses banker's rounding by default, so 1234.6 becomes 1235 and 2.5
                    // becomes 2. Materials with zero or negative cut are skipped.
                    double computed = Math.Round(res.CutByMaterial[m]);
                    // Items match material names case-insensitively under the current culture. A
                    // matched row is copied with only Computed and Coal replaced, and unmatched
                    // materials are added as Statistics rows.
                    int i = boq.Rows.FindIndex(x => string.Equals(x.Item, name, StringComparison.CurrentCultureIgnoreCase));
                    if (i >= 0) boq.Rows[i] = boq.Rows[i] with { Computed = computed, Coal = res.Materials[m].IsCoal };
                    else boq.Rows.Add(new VolumeCheckRow { Item = name, Coal = res.Materials[m].IsCoal, Computed = computed, Kind = VolumeCheckKind.Statistics });
                }
        }

        /// <summary>Hộp thoại đối chiếu: lưu mẫu, cảnh báo người ký, chèn bảng đối chiếu.</summary>
        private static void CheckLoop(Document doc, Editor ed, VolumeCheckSet boq)
        {
            (VolumeCheckAction action, VolumeCheckSet? chosen) = VolumeCheckDialog.Show(boq);
            // A null choice means the dialog was cancelled, and nothing is saved.
            if (chosen == null) return;
            boq = chosen;
            // The template is saved before any table insertion, so edits persist even if the point
            // prompt is cancelled.
            VolumeCheckService.Save(doc.Database, boq);
            string warn = boq.Signers.Warning();
            if (warn is { Length: > 0 }) ed.WriteMessage($"\n[ZALDELIA] {warn}\n");
            if (action != VolumeCheckAction.InsertTable) return;
            PromptPointResult p = ed.GetPoint("\nChọn điểm đặt bảng đối chiếu (góc trên trái): ");
            if (p.Status != PromptStatus.OK) return;
            // The text height comes from the last saved volume request, so both kinds of table
            // share one size.
            VolumeCheckService.InsertTable(doc, boq, p.Value.TransformBy(ed.CurrentUserCoordinateSystem), VolumeService.LoadLast(doc.Database).TableTextHeight);
            ed.WriteMessage("\n[ZALDELIA] Đã chèn bảng đối chiếu khối lượng + dòng ký (layer KL-BANG).\n");
        }

        /// <summary>Chèn các bảng khối lượng từ trên xuống: xóa nhóm bảng cũ cùng tên, thêm dòng ký rồi lưu nhóm.</summary>
        internal static void InsertTables(Document doc, VolumeReport rep, Point3d at, double h)
        {
            // The group name is the upper-cased surface pair. Any earlier group with the same name
            // is erased first, so inserting again replaces the old tables.
            string nhom = (rep.Request.Before + " → " + rep.Request.After).ToUpperInvariant();
            var group = new VolumeTableGroup { Name = nhom, X = at.X, Y = at.Y, H = h, Request = rep.Request };
            VolumeTables.Clear(doc, VolumeTables.Find(doc.Database, nhom)); // xóa nhóm bảng cũ cùng tên
            // y starts at the picked top and drops by each table's returned height plus a 4h gap.
            // Tables therefore stack downward in the order added.
            double y = at.Y, swell = rep.Request.FillSwell;
            y -= AddTable("BẢNG TỔNG KHỐI LƯỢNG (" + nhom + ")",
                VolumeService.SummaryHeader, VolumeService.SummaryRows(rep.Grid, swell), null, null);
            var rows = VolumeService.CoalRows(rep.Grid);
            // The coal, plan-class, level and section tables are added only when they have rows,
            // so an empty one leaves no gap.
            if (rows is { Count: > 0 })
                y -= AddTable("BẢNG KHỐI LƯỢNG THAN (" + nhom + ")", VolumeService.CoalHeader, rows, null, null);
            var classRows = VolumeService.ClassRows(rep.Grid);
            if (classRows is { Count: > 0 })
                y -= AddTable("PHÂN LOẠI THEO KẾ HOẠCH NĂM — TT 34/2018 (" + nhom + ")", VolumeService.ClassHeader(rep.Grid), classRows, null, null);
            if (rep.Grid.Levels.Count > 0)
            {
                var (header, grid, wid) = VolumeService.LevelTable(VolumeService.LevelFields(rep.Grid, swell), h);
                y -= AddTable("BẢNG TỔNG KHỐI THEO MỨC (" + nhom + ")", header, grid, null, wid);
            }
            if (rep.Sections is { Count: > 0 })
            {
                var (header, grid, wid) = VolumeService.SectionTable(rep.Sections, h, swell, rep.SectionMethod, rep.SectionFormula, rep.SectionCoal);
                y -= AddTable("KHỐI LƯỢNG THEO MẶT CẮT (" + nhom + ")",
                    header, grid, VolumeService.SectionNote(rep.SectionMethod, rep.SectionEdges, swell, rep.SectionFormula), wid);
            }
            // Signer rows go below the last table, at the final y, and carry the group's sign tag.
            VolumeCheckService.InsertSigners(doc, VolumeCheckService.LoadSigners(),
                new Point3d(at.X, y, 0), h, VolumeTables.SignTag(nhom));
            // The group is saved last, after AddTable has collected every title, so the stored
            // group lists all tables it owns.
            using (doc.LockDocument()) VolumeTables.Save(doc.Database, group);

            // The local function captures y, at, h and group. Any table with the same title tag is
            // cleared first, which keeps repeated inserts from overlapping.
            double AddTable(string title, string[] head, List<string[]> body, string? note, double[]? widths)
            {
                group.Titles.Add(title);
                using (doc.LockDocument()) DrawHelper.Clear(doc.Database, $"KL_BANG|{title}");
                return VolumeService.InsertTable(doc, new Point3d(at.X, y, 0), title, head, body,
                    h, "KL-BANG", note, null, widths, false) + h * 4;
            }
        }

        /// <summary>Tên các layer trong bản vẽ.</summary>
        internal static List<string> LayerNames(Database db)
        {
            var names = new List<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
                {
                    var lr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Layers that depend on external references are left out. The list is sorted
                    // with the default culture-aware comparer.
                    if (!lr.IsDependent) names.Add(lr.Name);
                }
                tr.Commit();
                return names.OrderBy(n => n).ToList();
            }
        }

        private static double? Dist(Editor ed, string msg, double def)
        {
            // Zero and negative entries are rejected by the editor itself. Enter returns the
            // default value, and only Escape or another failure returns null.
            var o = new PromptDistanceOptions(msg) { AllowNegative = false, AllowZero = false, DefaultValue = def, UseDefaultValue = true };
            PromptDoubleResult r = ed.GetDistance(o);
            return r.Status == PromptStatus.OK ? r.Value : null;
        }

        private static int ParamTableRows(Database db, SectionSet set)
        {
            string tag = $"KL_BANG|{SectionService.ParamTitle(set)}";
            using Transaction tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            int rows = -1;
            foreach (ObjectId id in ms)
                if (tr.GetObject(id, OpenMode.ForRead) is Table t && DrawHelper.TagOf(t) == tag) rows = t.Rows.Count - 2;
            tr.Commit();
            return rows;
        }

        private static int CountTag(Database db, string tag)
        {
            int n = 0;
            using Transaction tr = db.TransactionManager.StartTransaction();
            // Counts every model-space entity whose tag equals the given string exactly.
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e && DrawHelper.TagOf(e) == tag) n++;
            tr.Commit();
            return n;
        }

        // ============================================================================
        // Kiểu trình bày
        // ============================================================================

        /// <summary>Đổi kiểu trình bày của hệ tuyến: chọn hệ tuyến → chọn kiểu → ghi vào hệ → vẽ lại bình đồ, và mặt cắt nếu đã vẽ.</summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod("ZALDELIA_LT_KIEUMC")]
        public void ApplyStyle()
        {
            CommandGuard.Run("ZALDELIA_LT_KIEUMC", (doc, ed) =>
            {
                List<SectionSet> sets = SectionService.List(doc.Database);
                if (sets.Count == 0) throw new UserException("Chưa có hệ tuyến. Tạo hệ tuyến (ZALDELIA_LT_TUYEN) trước.");
                // The user picks a set first. With only one set, Choose returns it without
                // prompting.
                int? pick = Choose(ed, "Hệ tuyến", sets.Select(s => s.Name).ToList(), 0);
                if (pick is not int p) return;
                SectionSet set = sets[p];
                List<SectionStyle> styles = SectionPresets.AllStyles();
                // FindIndex returns −1 when the set's current look is not among the presets.
                // Math.Max turns that into 0, so Enter then selects the first style.
                int current = Math.Max(0, styles.FindIndex(s => s.Name == set.Look().Name)); // kiểu hiện hành — Enter giữ nguyên
                pick = Choose(ed, "Kiểu trình bày", styles.Select(s => s.Name).ToList(), current);
                if (pick is not int q) return;
                // A clone of the preset is stored, so the set does not hold the same object as the
                // list entry.
                SectionStyle style = styles[q].Clone();
                set.Style = style;
                // A style with no column count gives the set four columns. AreaCell is on only
                // when the style shows areas in a table.
                set.Columns = style.Columns > 0 ? style.Columns : 4;
                set.Sheet.AreaCell = style.Area == SectionAreaDisplay.Table;
                SectionPresets.Remember(style);          // mặc định cho hệ tuyến mới sau này
                string msg = $"Đã áp kiểu \"{style.Name}\" cho \"{set.Name}\": bình đồ vẽ lại";
                // Sections are redrawn at the old origin only if they were drawn before. The
                // volume table is reinserted only if one was already present.
                if (set.Origin is { Length: 2 } o && set.Lines.Any(l => l.Frame != null))
                {
                    bool had = DrawHelper.TablePosition(doc.Database, $"KL_BANG|{SectionService.TableTitle(set)}") != null;
                    DrawAt(doc, ed, set, new Point3d(o[0], o[1], 0), had, SurfaceStore.List(doc.Database));
                    msg += ", mặt cắt vẽ lại tại chỗ cũ";
                }
                else
                {
                    // An undrawn set only has its plan redrawn and is saved, so the next section
                    // drawing will use the new style.
                    SectionService.DrawPlan(doc, set);
                    SectionService.Save(doc.Database, set);
                    msg += " (hệ chưa vẽ mặt cắt — vẽ bằng nút Mặt cắt sẽ theo kiểu này)";
                }
                ed.WriteMessage($"\n[ZALDELIA] {msg}.\n");
                DraneVik.Plugin.Core.Log.Info(msg);
            });
        }

        /// <summary>Chọn một mục khi gọi từ dòng lệnh (tự chọn nếu chỉ có một). null = không chọn.</summary>
        private static int? Choose(Editor ed, string what, IReadOnlyList<string> names, int current)
        {
            // A single entry is returned as index 0 without showing a list or prompt.
            if (names.Count == 1) return 0;
            ed.WriteMessage($"\n{what}:");
            for (int i = 0; i < names.Count; i++) ed.WriteMessage($"\n  {i + 1}. {names[i]}");
            var o = new PromptIntegerOptions($"\nChọn {what.ToLowerInvariant()} (1 – {names.Count}) <{current + 1}>: ")
            { AllowNone = true, LowerLimit = 1, UpperLimit = names.Count, DefaultValue = current + 1, UseDefaultValue = true };
            PromptIntegerResult r = ed.GetInteger(o);
            // Input is 1-based. With three names and current 0, typing 2 returns 1, Enter returns
            // 0 and Escape returns null.
            return r.Status == PromptStatus.OK ? r.Value - 1
                 : r.Status == PromptStatus.None ? current : null;
        }
    }
}
