/*
 * Watches every open drawing for edits to polylines that carry a frame mark. It redraws their
 * model-space grid and paper-layout coordinates once the command or LISP expression that changed
 * them has ended. OnModified only queues the changed polyline's id in the per-database State.
 * OnCommandEnded and OnLispEnded hand that queue to Process, which calls Refresh for each id.
 * Refresh reads the mark with ReadFrame, rebuilds the drawing and stores the new area back with
 * WriteFrame, so an area that has not changed is skipped next time. The shared Busy flag, set by
 * Refresh and by Suspend, keeps the plugin's own edits from being queued while they run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Tự cập nhật khung theo vùng — móc vào mọi bản vẽ đang mở.
/// Khi một đường khung (gắn XData ZALDELIA "TD:KHUNGVUNG:…") bị dời hay kéo thẳng trục, lưới trên ModelSpace và toạ độ
/// khung trên Layout được vẽ lại theo vùng mới — xem <see cref="MapFrame.BuildArea"/>.
///
/// ObjectModified chỉ ghi lại đường khung bị sửa; việc vẽ lại làm sau khi lệnh (hoặc LISP) kết thúc.
/// Bỏ qua trong khi các lệnh ZALDELIA tự sửa khung (<see cref="Suspend"/>).
/// </summary>
public static class AreaFrameUpdater
{
    // Mỗi bản vẽ có danh sách đường khung chờ xử lý và cờ bận riêng. Thao tác trong khi plugin đang tự sửa
    // thì bỏ qua.
    private sealed class State
    {
        /// <summary>
        /// Ids are deduplicated, so a frame modified many times during one command is refreshed
        /// once.
        /// </summary>
        public HashSet<ObjectId> Pending { get; } = new();
        /// <summary>
        /// While true, OnModified, Process and a second Suspend all do nothing for this database.
        /// </summary>
        public bool Busy { get; set; }
    }

    /// <summary>
    /// One State per open database; Attach adds it, Detach removes it, and every handler ignores a
    /// database that is missing here.
    /// </summary>
    private static readonly Dictionary<Database, State> States = new();
    private static bool _started;

    /// <summary>
    /// Móc AutoCAD: vẽ lại lưới theo vùng mới sau mỗi lệnh kết thúc, với <b>mọi</b> đường khung gắn
    /// XData "TD:KHUNGVUNG:…".
    /// </summary>
    public static void Start()
    {
        // Only the first call hooks the document manager; later calls return at once.
        if (_started) return;
        _started = true;

        // Móc mọi bản vẽ đang mở và cả bản mở thêm về sau.
        var dm = AcadApp.DocumentManager;
        foreach (Document doc in dm) Attach(doc);
        // Attach runs for documents opened later and Detach for ones being closed, so States never
        // keeps a closed database.
        dm.DocumentCreated += (_, e) => Attach(e.Document);
        dm.DocumentToBeDestroyed += (_, e) => Detach(e.Document);
    }

    private static void Attach(Document doc)
    {
        try
        {
            // The ContainsKey guard keeps a database from being hooked twice.
            if (States.ContainsKey(doc.Database)) return;
            States[doc.Database] = new State();
            doc.Database.ObjectModified += OnModified;
            doc.CommandEnded += OnCommandEnded;
            // A cancelled command is handled like a finished one, so edits made before the cancel
            // are still redrawn.
            doc.CommandCancelled += OnCommandEnded;
            doc.LispEnded += OnLispEnded;
        }
        catch (Exception ex) { Log.Error("Không bật được tự cập nhật khung theo vùng", ex); }
    }

    private static void Detach(Document doc)
    {
        try
        {
            // Remove returning false means the document was never attached, so there is nothing to
            // unhook.
            if (!States.Remove(doc.Database)) return;
            doc.Database.ObjectModified -= OnModified;
            doc.CommandEnded -= OnCommandEnded;
            doc.CommandCancelled -= OnCommandEnded;
            doc.LispEnded -= OnLispEnded;
        }
        catch (Exception ex) { Log.Error("Lỗi gỡ theo dõi khung theo vùng", ex); }
    }

    /// <summary>
    /// Tạm ngắt theo dõi trong khi lệnh ZALDELIA tự sửa khung, kẻo sự kiện do chính plugin phát ra
    /// bị Process nhận nhầm.
    /// </summary>
    public static IDisposable Suspend(Database db)
    {
        // When the database is unknown or already suspended, the returned object restores nothing.
        // Only the outermost Suspend clears Busy when disposed, so nested suspensions keep
        // tracking off until the outer one ends.
        if (!States.TryGetValue(db, out var st) || st.Busy) return new Resume(null);
        st.Busy = true;
        return new Resume(st);
    }

    private sealed class Resume : IDisposable
    {
        private readonly State? _st;
        public Resume(State? st) { _st = st; }
        public void Dispose() { if (_st != null) _st.Busy = false; }
    }

    private static void OnModified(object? sender, ObjectEventArgs e)
    {
        // The database comes from the event sender; edits in an unknown or busy database are
        // dropped, not queued.
        if (sender is not Database db || !States.TryGetValue(db, out var st) || st.Busy) return;
        try
        {
            // Only polylines whose tag starts with the frame prefix are queued; other objects, and
            // polylines with no tag, are ignored.
            if (e.DBObject is Polyline pl && (DrawHelper.TagOf(pl)?.StartsWith("TD:KHUNGVUNG:", StringComparison.Ordinal) ?? false))
                st.Pending.Add(pl.ObjectId);
        }
        catch (Exception ex) { Log.Info($"Khung theo vùng: bỏ qua sự kiện — {ex.Message}"); }
    }

    /// <summary>
    /// Passes the global command name so that localized command names still match SkipCommands.
    /// </summary>
    private static void OnCommandEnded(object? sender, CommandEventArgs e)
        => UiGuard.Run("cập nhật khung theo vùng", () => Process(sender as Document, e.GlobalCommandName));

    /// <summary>
    /// LISP has no command name, so this placeholder never matches SkipCommands and the queue is
    /// always processed.
    /// </summary>
    private static void OnLispEnded(object? sender, EventArgs e)
        => UiGuard.Run("cập nhật khung theo vùng", () => Process(sender as Document, "(LISP)"));

    private static void Process(Document? doc, string command)
    {
        // A busy state leaves the queue untouched, so ids queued before a suspension are handled
        // after a later command.
        if (doc is null || !States.TryGetValue(doc.Database, out var st) || st.Busy || st.Pending.Count == 0) return;
        // The queue is copied and cleared before any refresh, so it is emptied even when the
        // command is skipped or a refresh throws.
        var ids = st.Pending.ToList();
        st.Pending.Clear();

        // Sau lệnh hoàn tác/làm lại, lưới đã trở về cùng với khung — không vẽ lại.
        if (SkipCommands.Contains(command.TrimStart('_', '.'))) return;

        // Each frame is refreshed in its own try block, so a failing frame is logged and reported
        // while the rest still update.
        foreach (var frameId in ids)
        {
            try
            {
                // Mỗi khung đã cập nhật được báo một câu riêng.
                var name = Refresh(doc, frameId);
                if (name != null)
                    doc.Editor.WriteMessage($"\n[ZALDELIA] Khung \"{name}\": đã cập nhật lưới và toạ độ khung trên Layout theo vị trí mới.\n");
            }
            catch (Exception ex)
            {
                Log.Error("Lỗi cập nhật khung theo vùng", ex);
                doc.Editor.WriteMessage("\n[ZALDELIA] Không cập nhật được khung theo vùng: " + ex.Message + "\n");
            }
        }
    }

    // Lệnh hoàn tác/làm lại — bỏ qua.
    private static readonly HashSet<string> SkipCommands = new(StringComparer.OrdinalIgnoreCase)
    { "UNDO", "U", "REDO", "MREDO", "OOPS" };

    #region Dấu khung trên bản vẽ (XData ZALDELIA của đường khung)
    /// <summary>
    /// Ghi dấu khung (tag TD:KHUNGVUNG:tên + tỉ lệ + vùng + thông số kiểu khung + phần mở rộng của kiểu khung).
    /// </summary>
    public static void WriteFrame(Polyline pl, string tag, int scale, (double sw, double ss, double we, double wn) a, FrameStyle st)
    {
        // R wraps a number as a real XData value (group code 1040); 1000 marks strings and 1071
        // marks 32-bit integers.
        TypedValue R(double v) => new(1040, v);
        // Item order is the layout ReadFrame expects: app name, tag, scale, four area values, five
        // style values at indices 7 to 11, then extension strings from index 12. Area slots are
        // filled in the order the caller passes, and Refresh passes south, west, north, east.
        var data = new List<TypedValue>
        {
            new(1001, "ZALDELIA"), new(1000, tag), new(1071, scale),
            R(a.sw), R(a.ss), R(a.we), R(a.wn),
            R(st.StepM), R(st.BandMm), R(st.TextMm), R(st.CrossMm), new(1071, (int)st.Labels)
        };
        var extra = st.ExtraFormat();      // phần mở rộng: cắt thành từng chuỗi 240 ký tự.
        // Example: a 500-character extension is stored as strings of 240, 240 and 20 characters;
        // an empty one adds nothing.
        for (int k = 0; k < extra.Length; k += 240)
            data.Add(new(1000, extra.Substring(k, Math.Min(240, extra.Length - k))));
        pl.XData = new ResultBuffer(data.ToArray());
    }

    /// <summary>
    /// Trên ModelSpace có đường khung khác mang cùng dấu khung (vd. bản sao của đường khung) không?
    /// </summary>
    private static bool HasTwin(Transaction tr, Database db, ObjectId frameId, string tag)
    {
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        foreach (ObjectId id in ms)
        {
            // Linear scan of model space; only lightweight polylines other than the frame itself
            // are opened and their marks compared.
            if (id == frameId || id.ObjectClass.DxfName != "LWPOLYLINE") continue;
            // Twins are matched by full tag, so frames with different names never count, whatever
            // their geometry.
            if (tr.GetObject(id, OpenMode.ForRead) is Polyline other && ReadFrame(other)?.Item1 == tag) return true;
        }
        return false;
    }

    /// <summary>Đọc dấu khung; null nếu không phải đường khung theo vùng.</summary>
    public static (string Tag, int Scale, (double sw, double ss, double we, double wn) Area, FrameStyle Style)? ReadFrame(Entity e)
    {
        var xd = Core.Xd.Get(e, "ZALDELIA");
        // Indices follow the order WriteFrame writes; a missing item or a wrong value type among
        // the first seven means the entity is not a frame.
        if (xd is null || xd.Length < 7 || xd[1].Value is not string tag || !tag.StartsWith("TD:KHUNGVUNG:", StringComparison.Ordinal)) return null;
        if (xd[2].Value is not int scale || xd[3].Value is not double sw || xd[4].Value is not double ss
            || xd[5].Value is not double we || xd[6].Value is not double wn) return null;
        FrameStyle st;
        // Style values are used only when all five are present with the types written; shorter
        // marks get the default style below.
        if (xd.Length >= 12 && xd[7].Value is double stp && xd[8].Value is double band && xd[9].Value is double txt
            && xd[10].Value is double cross && xd[11].Value is int lb)
        {
            // Phần mở rộng: ghép các chuỗi 240 ký tự còn lại.
            var ext = string.Concat(xd.Skip(12).Where(t => t.TypeCode == 1000).Select(t => (string)t.Value));
            // A label code that is not a defined FrameLabelStyle value becomes the enum default.
            st = new FrameStyle(stp, band, txt, cross, Enum.IsDefined(typeof(FrameLabelStyle), lb) ? (FrameLabelStyle)lb : default).WithExtra(ext);
        }
        else
            st = new FrameStyle(0, 10, 3, 10, FrameLabelStyle.TwoLines);      // dấu khung không có thông số kiểu: dùng kiểu mặc định
        return (tag, scale, (sw, ss, we, wn), st);
    }
    #endregion

    /// <summary>
    /// Ma trận đổi toạ độ mô hình sang giấy: dời tâm khung (cx, cy) về tâm viewport, phóng f.
    /// </summary>
    public static Matrix3d ToPaper(Point3d vpCenter, double cx, double cy, double f)
        => Matrix3d.Displacement(new Vector3d(vpCenter.X, vpCenter.Y, 0))
           * Matrix3d.Scaling(f, Point3d.Origin)
           * Matrix3d.Displacement(new Vector3d(-cx, -cy, 0));

    /// <summary>
    /// Vẽ lại lưới trên ModelSpace và toạ độ khung trên Layout bằng đường khung hiện tại.
    /// Trả về tên khung đã cập nhật hoặc null nếu bỏ qua (đường khung không còn hợp lệ, không đổi,
    /// không thẳng trục, là bản sao, ...).
    /// </summary>
    public static string? Refresh(Document doc, ObjectId frameId)
    {
        Database db = doc.Database;
        // An id that is null, erased or invalid is skipped without touching Busy.
        if (frameId.IsNull || frameId.IsErased || !frameId.IsValid) return null;
        States.TryGetValue(db, out var state);
        // Busy stays set for the whole refresh, so the erases, new entities and XData rewrite
        // below are not queued as fresh frame edits. The finally block clears it on every exit
        // path.
        if (state != null) state.Busy = true;
        try
        {
            string? updatedName = null;
            // Any return before Commit disposes the transaction uncommitted, which discards every
            // change made so far.
            using (doc.LockDocument())
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var pl = tr.GetObject(frameId, OpenMode.ForRead) as Polyline;
                if (pl is null || ReadFrame(pl) is not { } frame) return null;

                // The bounding box gives s0, w0, n0 and e0, the south, west, north and east edges
                // in world units.
                var g = pl.GeometricExtents;
                (double s0, double w0, double n0, double e0) = (g.MinPoint.Y, g.MinPoint.X, g.MaxPoint.Y, g.MaxPoint.X);

                // Bắt các cạnh về bước lưới gần nhất (nếu kiểu khung bật làm tròn); snapped = đỉnh lệch khỏi lưới,
                // cần đặt lại đường khung.
                bool snapped = false;
                // Snapping applies only to four-vertex frames whose style enables rounding; the
                // 1e-6 checks decide whether any edge moved.
                if (frame.Style.Round && pl.NumberOfVertices == 4)
                {
                    var sn = MapFrame.SnapNearest((s0, w0, n0, e0), frame.Style.GridStep(frame.Scale));
                    snapped = Math.Abs(sn.n0 - s0) > 1e-6 || Math.Abs(sn.e0 - w0) > 1e-6 || Math.Abs(sn.n1 - n0) > 1e-6 || Math.Abs(sn.e1 - e0) > 1e-6;
                    (s0, w0, n0, e0) = sn;
                }

                // Chỉ vẽ lại khi vùng khác với vùng đã ghi trong dấu khung.
                (double sw, double ss, double we, double wn) lastR = frame.Area;
                // The slots named sw, ss, we and wn hold south, west, north and east in that
                // order, as WriteFrame stored them. An edit that keeps the area, such as a layer
                // change, returns here; a snapped frame always continues so that its vertices get
                // corrected.
                if (!snapped && Math.Abs(s0 - lastR.sw) < 1e-6 && Math.Abs(w0 - lastR.ss) < 1e-6
                    && Math.Abs(n0 - lastR.we) < 1e-6 && Math.Abs(e0 - lastR.wn) < 1e-6) return null;

                // Example: a frame squeezed to 0.0005 wide stops here, keeping the previous grid,
                // layout and mark.
                if (e0 - w0 < 0.001 || n0 - s0 < 0.001) return null;         // vùng suy biến — giữ nguyên khung cũ

                var tag = frame.Tag;
                // hSN is the polyline's handle, which the viewport's XData must match; fSN is the
                // name after the prefix, used in messages.
                string hSN = pl.Handle.ToString(), fSN = tag.Substring("TD:KHUNGVUNG:".Length);
                int TL = frame.Scale;
                // Example: a scale of 500 gives f = 2, so an area 250 m wide becomes a viewport
                // 500 mm wide.
                double f = 1000.0 / TL;                                       // mm giấy trên mét thực
                double cxW = (e0 + w0) / 2, cyW = (n0 + s0) / 2;              // tâm khung

                FrameDrawing ans = MapFrame.BuildArea(s0, w0, n0, e0, TL, frame.Style);

                // Tìm viewport trên Layout gắn với khung này qua XData (tag + handle đường khung).
                Viewport? bestVp = null;
                DBDictionary laydict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry en in laydict)
                {
                    var lay = (Layout)tr.GetObject(en.Value, OpenMode.ForRead);
                    if (lay.ModelType) continue;
                    var ltr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                    foreach (ObjectId vid in ltr)
                    {
                        if (vid.ObjectClass.DxfName != "VIEWPORT" || tr.GetObject(vid, OpenMode.ForRead) is not Viewport vp) continue;
                        var vxd = Core.Xd.Get(vp, "ZALDELIA");
                        // A viewport matches only if both the tag and this polyline's handle
                        // match, so a copy with the same tag but a new handle finds none.
                        if (vxd is not null && vxd.Length >= 3 && vxd[1].Value as string == tag && vxd[2].Value as string == hSN)
                            bestVp = vp;
                    }
                    // The search stops at the first layout that has a match; within that layout
                    // the last matching viewport is kept.
                    if (bestVp is not null) break;
                }
                // Bản sao đường khung: không có viewport riêng và trùng dấu với khung khác — bỏ dấu khung.
                if (bestVp is null && HasTwin(tr, db, frameId, tag))
                {
                    // Rewriting XData with only the app name strips the mark, so ReadFrame returns
                    // null for the copy from now on, while the original's grid and layout stay
                    // untouched.
                    pl.UpgradeOpen();
                    pl.XData = new ResultBuffer(new TypedValue(1001, "ZALDELIA"));
                    tr.Commit();
                    doc.Editor.WriteMessage("\n[ZALDELIA] Bản sao đường khung \"" + fSN + "\" đã bỏ dấu khung (không kéo lưới / Layout của khung gốc). Muốn thêm tờ thì tạo khung mới bằng Lưới & khung (ZALDELIA_TD_LUOIKHUNG).\n");
                    return null;
                }

                // Khung theo vùng phải là hình chữ nhật thẳng trục; nếu không thì giữ nguyên và chỉ báo lỗi.
                var vertsR = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint3dAt(i)).Select(p => (p.X, p.Y)).ToList();
                var bulgesR = Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetBulgeAt(i)).ToList();
                double absBulge = 0.0001, relBulge = 1e-7;
                // The bulge tolerance scales with the frame as max(0.0001, 1e-7 × the longer
                // side), for example 0.0005 for a 5000 m side. A failed check returns before any
                // change, so the stored area stays old and the next edit tries again.
                if (!PlanPolyline.IsAxisRectangle(vertsR, bulgesR, Math.Max(absBulge, relBulge * Math.Max(g.MaxPoint.X - g.MinPoint.X, g.MaxPoint.Y - g.MinPoint.Y))))
                {
                    doc.Editor.WriteMessage($"\n[ZALDELIA] Khung \"{fSN}\": đường khung không còn là hình chữ nhật thẳng trục (đã xoay / kéo lệch đỉnh) — giữ lưới và Layout cũ. Khung theo vùng chỉ dời / kéo thẳng trục; khung xoay dùng Khung xiên (ZALDELIA_TD_KHUNGXIEN).\n");
                    return null;
                }

                // Lưới trên ModelSpace: xoá lưới cũ theo tag rồi vẽ lại.
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                // Only lines and block references with this exact tag are erased, so the grids of
                // other frames survive.
                foreach (ObjectId id in ms)
                {
                    if (id == frameId) continue;
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity en && DrawHelper.TagOf(en) == tag && (en is Line || en is BlockReference))
                    { en.UpgradeOpen(); en.Erase(); }
                }
                // The new grid block is inserted at the south-west corner of the area.
                var br = MapService.GridBlock(tr, db, ans, new Point3d(w0, s0, 0));
                if (br is not null)
                {
                    // The layer is ensured with colour index 8, and the block is tagged so that
                    // the next refresh can find and erase it.
                    br.LayerId = LayerService.EnsureStandard(db, tr, "TD-LUOI_KM", 8);       // màu 8
                    ms.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true);
                    Core.Xd.Set(br, new TypedValue(1001, "ZALDELIA"), new TypedValue(1000, tag));
                }

                // Toạ độ khung trên Layout: xoá nhóm cũ theo tag rồi vẽ lại; khung không có viewport thì bỏ qua.
                if (bestVp is not null)
                {
                    var pBtr = (BlockTableRecord)tr.GetObject(bestVp.OwnerId, OpenMode.ForWrite);
                    foreach (ObjectId id in pBtr)
                    {
                        // Every tagged entity on the viewport's layout except the viewport itself
                        // is erased before redrawing.
                        if (id != bestVp.ObjectId && tr.GetObject(id, OpenMode.ForRead) is Entity en && DrawHelper.TagOf(en) == tag)
                        { en.UpgradeOpen(); en.Erase(); }
                    }
                    bestVp.UpgradeOpen();
                    // The viewport takes the area size times f and is centred on the area centre,
                    // so the frame fills it at the frame's scale.
                    bestVp.Width = (e0 - w0) * f; bestVp.Height = (n0 - s0) * f;     // kích thước khung trên giấy
                    bestVp.ViewTarget = new Point3d(cxW, cyW, 0);
                    bestVp.ViewCenter = new Point2d(0, 0);
                    // ToPaper moves the area centre to the viewport centre and scales by f. For
                    // example, with f = 2 a point 10 m east of the centre lands 20 mm right of the
                    // viewport centre.
                    MapService.DrawFrameOnPaper(tr, pBtr, ans, ToPaper(bestVp.CenterPoint, cxW, cyW, f), tag);
                }

                // Đường khung: nếu đỉnh đã được bắt về lưới thì đặt lại 4 đỉnh; sau đó ghi lại dấu khung với vùng mới.
                pl.UpgradeOpen();
                if (snapped)
                {
                    var corners = new[] { (x: w0, y: s0), (x: e0, y: s0), (x: e0, y: n0), (x: w0, y: n0) };
                    // Vertices are reset only when DrawHelper.IsPlan accepts the normal, keeping
                    // each segment's widths and setting the elevation to 0; otherwise only the
                    // mark is rewritten.
                    if (DrawHelper.IsPlan(pl.Normal))
                    {
                        DrawHelper.SetPlanVertices(pl, corners.Select((c, i) => new PlanVertex(c.x, c.y, 0,
                            pl.GetStartWidthAt(i), pl.GetEndWidthAt(i))).ToList());
                        DrawHelper.SetElevationWcs(pl, 0);
                    }
                }
                // Storing the new area makes the next refresh of an unchanged frame stop at the
                // comparison above.
                WriteFrame(pl, tag, TL, (s0, w0, n0, e0), frame.Style);
                tr.Commit();
                updatedName = fSN;
            }
            // Null when the transaction ended early; the frame name only after Commit.
            return updatedName;
        }
        finally
        {
            if (state != null) state.Busy = false;
        }
    }
}
