/*
 * Adds and edits spot heights on the vertices of LWPOLYLINE, 2D POLYLINE, 3DPOLY and LINE
 * entities, and sets one shared height on whole lines. Read turns an entity into a Shape, a list
 * of world points with bulges, and every other operation starts from it. Apply changes one vertex
 * and records a Step that Undo can reverse. When a flat line needs a vertex at a different height,
 * Apply replaces the line with a new entity and tries to give it the old handle. Divide chains
 * many Apply calls, passing each step's resulting id to the next call because a replacement can
 * change the id. SetCos and Suggest work on whole selections through Level, AlreadyAt and Shift.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using P3 = DraneVik.Plugin.Features.OpenPit.Logic.P3;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Đặt cos cho đỉnh của LWPOLYLINE, POLYLINE 2D, 3DPOLY và LINE: đọc hình dạng,
/// sửa hoặc thêm đỉnh, đổi kiểu đường khi cần và hoàn tác từng bước.
/// </summary>
internal static class PolylineCosService
{
    /// <summary>Dung sai khi so hai giá trị cos.</summary>
    public const double SameCos = 1e-6;

    /// <summary>
    /// Lw is the lightweight Polyline, Poly2d the old-style Polyline2d, Poly3d the Polyline3d and
    /// Line a plain Line; the kind decides how vertices are read and written.
    /// </summary>
    public enum CurveKind { Lw, Poly2d, Poly3d, Line }

    /// <summary>
    /// Tells Undo which change to reverse: a moved 3D vertex, a vertex inserted into one of the
    /// three polyline kinds, a moved line end, or a whole entity replaced by a new one; None marks
    /// a step that changed nothing.
    /// </summary>
    internal enum UndoKind { None, SetVertex3d, Insert3d, InsertLw, Insert2d, SetLineEnd, Replaced }

    /// <summary>Tên kiểu đường dùng trong thông báo.</summary>
    public static string KindName(CurveKind k) => k switch
    {
        CurveKind.Lw    => "LWPOLYLINE",
        CurveKind.Poly2d => "POLYLINE 2D",
        CurveKind.Poly3d => "3DPOLY",
        _               => "LINE",
    };

    /// <summary>Hình dạng một đường đã đọc.</summary>
    public sealed class Shape
    {
        public CurveKind Kind        { get; init; }
        /// <summary>
        /// Points are world coordinates, so a flat polyline's points all carry its world elevation
        /// as Z.
        /// </summary>
        public List<P3>  Points      { get; } = new();
        /// <summary>
        /// Holds one bulge per point, expressed as seen from +Z; 3DPOLY and LINE get zeros so the
        /// list always has the same length as Points.
        /// </summary>
        public List<double> Bulges   { get; } = new();
        /// <summary>
        /// Filled only for POLYLINE 2D and 3DPOLY, in the same order as Points, so an index into
        /// Points also finds the vertex object.
        /// </summary>
        public List<ObjectId> VertexIds { get; } = new();
        public bool Closed           { get; init; }

        /// <summary>Cao độ của đường phẳng; NaN với 3DPOLY và LINE.</summary>
        public double Elevation      { get; init; } = double.NaN;

        /// <summary>Dấu thành phần Z của pháp tuyến.</summary>
        public double NormalSign     { get; init; } = 1;

        /// <summary>Đường có đoạn cong.</summary>
        public bool HasArcs => Bulges.Any(b => Math.Abs(b) > 1e-12);
    }

    /// <summary>Một bước đặt cos đỉnh, đủ thông tin để hoàn tác.</summary>
    public sealed class Step
    {
        /// <summary>
        /// The id of the line after this step; it differs from Before when a replacement kept no
        /// handle.
        /// </summary>
        public ObjectId Id        { get; internal set; }
        public ObjectId Before    { get; internal set; }
        /// <summary>
        /// Pick means an existing vertex was edited, and Insert means a new vertex was added.
        /// </summary>
        public VertexHitKind Kind  { get; internal set; }
        /// <summary>
        /// Zero-based index of the edited or new vertex; Message adds 1 to show it.
        /// </summary>
        public int Index          { get; internal set; }
        public double Z           { get; internal set; }
        public bool Changed       { get; internal set; }
        public bool Converted     { get; internal set; }
        /// <summary>
        /// True when SwapIdWith moved the old id onto the replacing entity, so the handle seen by
        /// the user did not change.
        /// </summary>
        public bool HandleKept    { get; internal set; }
        public CurveKind From     { get; internal set; }
        public CurveKind To       { get; internal set; }
        /// <summary>
        /// Says why the handle could not be kept, shown in brackets in Message.
        /// </summary>
        public string? SwapNote   { get; internal set; }

        /// <summary>
        /// The fields from here down are used only by Undo and are filled by the branch of Apply
        /// that made the change.
        /// </summary>
        internal UndoKind Undo    { get; set; }
        internal ObjectId VertexId{ get; set; }
        /// <summary>
        /// The point before the change, for a 3DPOLY vertex or a LINE end.
        /// </summary>
        internal Point3d OldPoint { get; set; }
        /// <summary>
        /// For inserts, the index of the vertex that starts the split segment; for a LINE, 0 for
        /// the start and 1 for the end.
        /// </summary>
        internal int SegIndex     { get; set; }
        internal double OldBulge  { get; set; }
        internal double OldStartWidth { get; set; }
        internal double OldEndWidth   { get; set; }
        /// <summary>
        /// The other entity of a replacement, which is the erased one after Apply; it holds either
        /// the old id or the new id after a swap, see Replace.
        /// </summary>
        internal ObjectId OldEntityId { get; set; }

        /// <summary>Cos cũ của đỉnh; NaN khi đỉnh vừa thêm.</summary>
        public double OldZ { get; internal set; } = double.NaN;

        /// <summary>
        /// Builds the user text from the flags, for example Index 2, OldZ 10 and Z 12.5 on a
        /// converted LWPOLYLINE whose handle was kept give "Đỉnh 3: cos 10 → 12.5. Đã đổi
        /// LWPOLYLINE sang 3DPOLY ... (giữ handle)." in the format of VertexCos.Format.
        /// </summary>
        public string Message
            => !Changed
                ? $"Đỉnh {Index + 1} giữ nguyên cos {VertexCos.Format(Z)}."
                : (Kind == VertexHitKind.Insert
                    ? $"Đã thêm đỉnh {Index + 1}, cos {VertexCos.Format(Z)}."
                    : $"Đỉnh {Index + 1}: cos {VertexCos.Format(OldZ)} → {VertexCos.Format(Z)}.")
                  + (Converted
                      ? (To == CurveKind.Poly3d
                          ? $" Đã đổi {KindName(From)} sang 3DPOLY để mỗi đỉnh có cos riêng"
                          : $" Đã đổi {KindName(From)} sang {KindName(To)}")
                        + (HandleKept
                            ? " (giữ handle)."
                            : " — đường mới có handle khác" + (SwapNote != null ? $" ({SwapNote})" : "") + ".")
                      : "");
    }

    /// <summary>Kết quả của <see cref="SetCos"/>.</summary>
    public sealed class CosResult
    {
        /// <summary>
        /// Each id passed to SetCos adds to exactly one of Changed, Unchanged, Sloped, Locked or
        /// Skipped.
        /// </summary>
        public int Changed        { get; set; }
        public int Unchanged      { get; set; }
        /// <summary>
        /// Counts lines refused because LineCos.Accepts rejected their flatness for the chosen
        /// mode.
        /// </summary>
        public int Sloped         { get; set; }
        public int Locked         { get; set; }
        /// <summary>
        /// Counts erased or unreadable ids, lines in a tilted plane, and lines whose edit threw an
        /// AutoCAD exception.
        /// </summary>
        public int Skipped        { get; set; }
        /// <summary>
        /// Counts changed lines whose layer PluginLayers.IsRegenerated reports; it is part of
        /// Changed, not a separate outcome.
        /// </summary>
        public int Regenerated    { get; set; }
        public List<string> Notes { get; } = new();
    }

    /// <summary>
    /// Đỉnh + bulge + kiểu đường. Bulge quy về pháp tuyến +Z.
    /// Đường nghiêng, đã làm trơn hoặc có dưới 2 đỉnh gây UserException.
    /// </summary>
    public static Shape Read(Transaction tr, Entity e)
    {
        // Every branch either assigns sx or throws, so the checks at the end always see a filled
        // Shape.
        Shape sx;

        if (e is Polyline pl)
        {
            // Accepts a normal of +Z or -Z only; any tilt throws, because inserted vertices are
            // placed in plan.
            if (Math.Abs(Math.Abs(pl.Normal.Z) - 1) > 1e-9)
                throw new UserException($"LWPOLYLINE {pl.Handle} không nằm trong mặt song song XY (pháp tuyến nghiêng) — không thêm đỉnh theo mặt bằng được.");

            // With a -Z normal the stored elevation and bulges have the opposite sign as seen from
            // above, for example an elevation of 5 gives a Shape elevation of -5 and a bulge of
            // 0.4 becomes -0.4; Apply multiplies back by NormalSign when writing.
            double sgn = pl.Normal.Z > 0 ? 1 : -1;
            sx = new Shape { Kind = CurveKind.Lw, Closed = pl.Closed,
                             Elevation = pl.Elevation * sgn, NormalSign = sgn };
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                var p = pl.GetPoint3dAt(i);
                sx.Points.Add(new P3(p.X, p.Y, p.Z));
                sx.Bulges.Add(pl.GetBulgeAt(i) * sgn);
            }
        }
        else if (e is Polyline2d p2)
        {
            if (p2.PolyType != Poly2dType.SimplePoly)
                throw new UserException($"POLYLINE {p2.Handle} đã làm trơn (Fit / Spline) — gõ PEDIT → Decurve trước rồi chạy lại.");
            if (!p2.Normal.IsEqualTo(Vector3d.ZAxis))
                throw new UserException($"POLYLINE {p2.Handle} không nằm trong mặt song song XY (pháp tuyến khác +Z) — đổi sang LWPOLYLINE (CONVERTPOLY) rồi chạy lại.");

            sx = new Shape { Kind = CurveKind.Poly2d, Closed = p2.Closed, Elevation = p2.Elevation };
            // Enumerating the polyline gives vertex ids in drawing order, each opened read-only
            // inside the caller's transaction.
            foreach (ObjectId id in p2)
            {
                var v = (Vertex2d)tr.GetObject(id, OpenMode.ForRead);
                // VertexPosition returns the vertex in world coordinates, so Z already includes
                // the elevation.
                var p = p2.VertexPosition(v);
                sx.Points.Add(new P3(p.X, p.Y, p.Z));
                sx.Bulges.Add(v.Bulge);
                sx.VertexIds.Add(id);
            }
        }
        else if (e is Polyline3d p3)
        {
            if (p3.PolyType != Poly3dType.SimplePoly)
                throw new UserException($"3DPOLY {p3.Handle} đã làm trơn (Spline) — gõ PEDIT → Decurve trước rồi chạy lại.");

            // A 3DPOLY has no single elevation, so Elevation stays NaN and every comparison with
            // it in Apply fails.
            sx = new Shape { Kind = CurveKind.Poly3d, Closed = p3.Closed };
            foreach (ObjectId id in p3)
            {
                var v = (PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead);
                sx.Points.Add(new P3(v.Position.X, v.Position.Y, v.Position.Z));
                sx.Bulges.Add(0);
                sx.VertexIds.Add(id);
            }
        }
        else if (e is Line line)
        {
            sx = new Shape { Kind = CurveKind.Line };
            sx.Points.Add(new P3(line.StartPoint.X, line.StartPoint.Y, line.StartPoint.Z));
            sx.Points.Add(new P3(line.EndPoint.X, line.EndPoint.Y, line.EndPoint.Z));
            // A LINE is treated as a straight two-point open shape with two zero bulges.
            sx.Bulges.Add(0); sx.Bulges.Add(0);
        }
        else
        {
            throw new UserException("Chỉ làm với polyline, 3DPOLY hoặc line.");
        }

        // Guards against a polyline with fewer than two vertices, which has no segment to locate
        // or divide.
        if (sx.Points.Count < 2)
            throw new UserException("Đường chưa đủ 2 đỉnh.");
        return sx;
    }

    /// <summary>Kiểm tra đường dùng được (layer không khóa, kiểu hợp lệ) và trả về kiểu đường.</summary>
    public static CurveKind Check(Database db, ObjectId id)
    {
        // The transaction is only for reading; it is committed after Read succeeds, and a throw
        // leaves it to be disposed.
        using var tr = db.TransactionManager.StartTransaction();
        var e = (Entity)tr.GetObject(id, OpenMode.ForRead);

        // The layer lock is checked before Read, so a line that is both locked and unusable
        // reports the lock first.
        if (IsLocked(tr, e))
            throw new UserException($"Đường nằm trên layer khóa \"{e.Layer}\" — mở khóa layer rồi chạy lại.");

        var s = Read(tr, e);
        tr.Commit();
        return s.Kind;
    }

    // --- Locate / Divide -----------------------------------------

    /// <summary>
    /// Đỉnh gần điểm bấm nhất, trên đúng đường <paramref name="id"/>.
    /// </summary>
    public static VertexHit Locate(Database db, ObjectId id, (double X, double Y) pick, double snapTol)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var s = Read(tr, (Entity)tr.GetObject(id, OpenMode.ForRead));
        tr.Commit();
        // The shape is read in its own short transaction, so the hit refers to the line as it is
        // now; the index can be out of date if the line changes before Apply, which Apply checks.
        return VertexCos.Locate(s.Points, s.Bulges, s.Closed, pick, snapTol);
    }

    /// <summary>
    /// Thêm đỉnh dọc đường theo bước <paramref name="step"/>, cos nội suy;
    /// mỗi đỉnh thêm là một bước riêng.
    /// </summary>
    public static List<Step> Divide(Database db, ObjectId id, double step, VertexHit? from = null, VertexHit? to = null)
    {
        // Only the plan coordinates of the division points are kept; heights are interpolated
        // again from the line at each insert.
        List<(double, double)> pts;

        using (var tr = db.TransactionManager.StartTransaction())
        {
            var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (IsLocked(tr, e))
                throw new UserException($"Đường nằm trên layer khóa \"{e.Layer}\" — mở khóa layer rồi chạy lại.");

            var s = Read(tr, e);
            // The points are computed once from the original shape, before any vertex is added.
            pts = VertexCos.DivisionPoints(s.Points, s.Bulges, s.Closed, step, from, to);
            tr.Commit();
        }

        var steps = new List<Step>();
        // Holds the current id of the line, which can change after each step that replaces the
        // entity.
        var cur   = id;

        foreach (var (x, y) in pts)
        {
            // Each point is located again on the current shape with a tight tolerance, because
            // earlier inserts shift the vertex indices.
            var hit = Locate(db, cur, (x, y), 1e-4);
            // A point that lands on an existing vertex is skipped, so running Divide twice does
            // not add duplicate vertices.
            if (hit.Kind != VertexHitKind.Insert) continue;

            var ctx = Apply(db, cur, hit, hit.InterpolatedZ);
            // The next point must be located on the entity that this step left behind, which after
            // a replacement is a different id.
            cur = ctx.Id;
            if (ctx.Changed) steps.Add(ctx);
        }

        return steps;
    }

    /// <summary>
    /// Checks the entity's own layer record; if that object is not a LayerTableRecord the entity
    /// counts as unlocked.
    /// </summary>
    private static bool IsLocked(Transaction tr, Entity e)
        => tr.GetObject(e.LayerId, OpenMode.ForRead) is LayerTableRecord l && l.IsLocked;

    // --- Apply / Undo -----------------------------------------

    /// <summary>
    /// Đặt cos cho đỉnh <paramref name="hit"/> trên đường <paramref name="id"/>.
    /// Đường phẳng nhận cos khác cao độ của nó được đổi sang 3DPOLY.
    /// </summary>
    public static Step Apply(Database db, ObjectId id, VertexHit hit, double z)
    {
        // A miss is a programming error rather than a user error, so it throws ArgumentException
        // instead of UserException.
        if (hit.Kind == VertexHitKind.Miss)
            throw new ArgumentException("Điểm bấm không nằm trên đường.", nameof(hit));

        Entity e;
        Shape sx;
        Step st;

        using (var tr = db.TransactionManager.StartTransaction())
        {
            e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (IsLocked(tr, e))
                throw new UserException($"Đường nằm trên layer khóa \"{e.Layer}\" — mở khóa layer rồi chạy lại.");

            sx = Read(tr, e);
            // Guards against a hit computed on an older shape, for example after another insert or
            // an undo between Locate and Apply.
            if (hit.Index < 0 || hit.Index >= sx.Points.Count)
                throw new UserException("Đường vừa thay đổi — bấm lại.");

            // For an insert the new vertex follows the segment start, so a hit on segment 3
            // reports vertex index 4, and OldZ is NaN because there was no old height.
            st = new Step
            {
                Id = id, Before = id, Kind = hit.Kind,
                Index = hit.Kind == VertexHitKind.Insert ? hit.Index + 1 : hit.Index,
                Z = z, OldZ = hit.Kind == VertexHitKind.Insert ? double.NaN : sx.Points[hit.Index].Z,
                From = sx.Kind, To = sx.Kind, Changed = true,
            };

            // Cos không đổi — không sửa gì.
            if (hit.Kind == VertexHitKind.Pick && Math.Abs(sx.Points[hit.Index].Z - z) <= SameCos)
            {
                st.Changed = false;
                tr.Commit();
                return st;
            }

            // A 3DPOLY can hold any height per vertex and is edited in place; a flat polyline is
            // edited in place only when the new height equals its elevation, and otherwise the
            // default branch converts it.
            switch (sx.Kind)
            {
                case CurveKind.Poly3d:
                    Apply3d(tr, (Polyline3d)e, sx, hit, z, st);
                    break;

                // A picked vertex at the elevation already returned above, so in practice this
                // branch inserts a vertex; InsertLw marks a Pick as unchanged.
                case CurveKind.Lw when Math.Abs(z - sx.Elevation) <= SameCos:
                    InsertLw((Polyline)e, sx, hit, st);
                    break;

                case CurveKind.Poly2d when Math.Abs(z - sx.Elevation) <= SameCos:
                    Insert2d(tr, (Polyline2d)e, sx, hit, st);
                    break;

                // A LINE end can take any height directly, so a pick never converts the line.
                case CurveKind.Line:
                    if (hit.Kind == VertexHitKind.Pick)
                    {
                        var ln = (Line)e;
                        ln.UpgradeOpen();
                        st.Undo = UndoKind.SetLineEnd;
                        st.SegIndex = hit.Index;
                        // The old end is stored so Undo can restore it, then only its Z changes.
                        st.OldPoint = hit.Index == 0 ? ln.StartPoint : ln.EndPoint;
                        var np = st.OldPoint;
                        if (hit.Index == 0) ln.StartPoint = new Point3d(np.X, np.Y, z);
                        else ln.EndPoint   = new Point3d(np.X, np.Y, z);
                    }
                    else
                    {
                        // Thêm đỉnh vào LINE: thay bằng LWPOLYLINE nếu mọi đỉnh cùng cos, không thì 3DPOLY.
                        var pts = VertexCos.Apply(sx.Points, hit, z);
                        // After an insert the three points decide the new kind: for example ends
                        // at 10 and 10 with a new vertex at 10 stay flat as a LWPOLYLINE at
                        // elevation 10, but a new vertex at 11 forces a 3DPOLY.
                        var same = pts.All(p => Math.Abs(p.Z - pts[0].Z) <= SameCos);
                        Replace(db, tr, e, same ? CurveKind.Lw : CurveKind.Poly3d, pts, false,
                                pts[0].Z, st, allowSwap: true);
                    }
                    break;

                default:
                {
                    // LWPOLYLINE / POLYLINE 2D nhận cos khác cao độ: đổi sang 3DPOLY.
                    var (pts, insertedAt) = VertexCos.Flatten(sx.Points, sx.Bulges, sx.Closed, hit, z);
                    st.Index = insertedAt;
                    // An id swap is tried only for LWPOLYLINE; a POLYLINE 2D replacement always
                    // gets a new handle and a note saying so.
                    Replace(db, tr, e, CurveKind.Poly3d, pts, sx.Closed,
                            double.NaN, st, allowSwap: sx.Kind == CurveKind.Lw);
                    break;
                }
            }
            tr.Commit();
        }
        return st;
    }

    private static void Apply3d(Transaction tr, Polyline3d p3, Shape s, VertexHit hit, double z, Step st)
    {
        // A picked vertex keeps its plan position and only its Z changes; the old point is kept
        // for Undo.
        if (hit.Kind == VertexHitKind.Pick)
        {
            p3.UpgradeOpen();
            var v = (PolylineVertex3d)tr.GetObject(s.VertexIds[hit.Index], OpenMode.ForWrite);
            st.Undo = UndoKind.SetVertex3d;
            st.VertexId = v.ObjectId;
            st.OldPoint = v.Position;
            v.Position = new Point3d(v.Position.X, v.Position.Y, z);
        }
        else
        {
            p3.UpgradeOpen();
            var nv = new PolylineVertex3d(new Point3d(hit.X, hit.Y, z));
            nv.SetPropertiesFrom(p3);
            // The new vertex is inserted next to the vertex that starts the hit segment and is
            // then registered with the transaction.
            p3.InsertVertexAt(s.VertexIds[hit.Index], nv);
            tr.AddNewlyCreatedDBObject(nv, true);

            st.Undo = UndoKind.Insert3d;
            st.VertexId = nv.ObjectId;
        }
    }

    private static void InsertLw(Polyline pl, Shape s, VertexHit hit, Step st)
    {
        // A flat polyline keeps one elevation, so only inserting at that elevation is possible
        // here; a pick leaves the step unchanged.
        if (hit.Kind != VertexHitKind.Insert) { st.Changed = false; return; }

        int i = hit.Index;
        pl.UpgradeOpen();

        double sw = pl.GetStartWidthAt(i);
        double ew = pl.GetEndWidthAt (i);
        // Interpolates the width at the split, for example widths 1 and 3 with T = 0.25 give 1.5,
        // which ends the first part and starts the second.
        double width = sw + hit.T * (ew - sw);

        // The arc is split at T into two bulges in the +Z sense of the Shape; both are turned back
        // to the entity's sense below.
        var (b1, b2) = VertexCos.SplitBulge(s.Bulges[i], hit.T);

        st.Undo        = UndoKind.InsertLw;
        st.SegIndex    = i;
        st.OldBulge    = pl.GetBulgeAt(i);
        st.OldStartWidth = sw;
        st.OldEndWidth   = ew;

        // AddVertexAt takes coordinates in the polyline's own plane, so the world point at the
        // Shape elevation is transformed into that plane first.
        var nShape = new Point3d(hit.X, hit.Y, s.Elevation).TransformBy(Matrix3d.WorldToPlane(pl.Normal));

        // The start vertex keeps its start width and gets the first bulge and the split width as
        // its end width; the new vertex gets the second bulge and runs from the split width to the
        // old end width.
        pl.SetBulgeAt(i, b1 * s.NormalSign);
        pl.SetEndWidthAt(i, width);
        // Inserting at i + 1 places the new vertex right after the segment start, which is the
        // index Undo removes.
        pl.AddVertexAt(i + 1, new Point2d(nShape.X, nShape.Y), b2 * s.NormalSign, width, ew);
    }

    private static void Insert2d(Transaction tr, Polyline2d p2, Shape s, VertexHit hit, Step st)
    {
        // As with LWPOLYLINE, only inserting at the elevation is handled here; a pick leaves the
        // step unchanged.
        if (hit.Kind != VertexHitKind.Insert) { st.Changed = false; return; }

        int i = hit.Index;
        // The segment start vertex is opened for write because its bulge and end width change with
        // the split.
        var v1 = (Vertex2d)tr.GetObject(s.VertexIds[i], OpenMode.ForWrite);

        p2.UpgradeOpen();

        double aw = v1.StartWidth, bw = v1.EndWidth;
        // Same width interpolation as for LWPOLYLINE, from the start vertex's start and end
        // widths.
        double width = aw + hit.T * (bw - aw);

        var (b1, b2) = VertexCos.SplitBulge(v1.Bulge, hit.T);

        st.Undo        = UndoKind.Insert2d;
        st.SegIndex    = i;
        st.OldBulge    = v1.Bulge;
        st.OldStartWidth = aw;
        st.OldEndWidth   = bw;

        // The start vertex keeps the first part of the arc and ends at the split width.
        v1.Bulge    = b1;
        v1.EndWidth = width;

        // The new vertex takes the start vertex's Z, so it stays in the polyline's plane, and
        // carries the second bulge and widths from the split width to the old end width.
        var nv = new Vertex2d(new Point3d(hit.X, hit.Y, v1.Position.Z), b2, width, bw, 0);
        nv.SetPropertiesFrom(p2);

        // The vertex id given is the segment start, and the new vertex is added after it.
        p2.InsertVertexAt(v1.ObjectId, nv);
        tr.AddNewlyCreatedDBObject(nv, true);

        st.VertexId = nv.ObjectId;
    }

    private static void Replace(Database db, Transaction tr, Entity old, CurveKind to,
                                List<P3> pts, bool closed, double elevation,
                                Step st, bool allowSwap)
    {
        Entity ne;

        // Only a LINE insert asks for a LWPOLYLINE, so its vertices are straight with zero bulge
        // and zero width at the given elevation.
        if (to == CurveKind.Lw)
        {
            // A +Z normal is set so that the elevation is a world height.
            var pl = new Polyline { Normal = Vector3d.ZAxis, Elevation = elevation };
            for (int i = 0; i < pts.Count; i++)
                pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            pl.Closed = closed;
            ne = pl;
        }
        else
        {
            ne = new Polyline3d();
        }

        // Layer, color, linetype and the other common properties are copied from the old entity
        // before it is added to the drawing.
        ne.SetPropertiesFrom(old);

        // The new entity goes into the same block record as the old one, so a line inside a layout
        // or block stays there.
        var bt    = (BlockTableRecord)tr.GetObject(old.OwnerId, OpenMode.ForWrite);
        var newId = bt.AppendEntity(ne);
        tr.AddNewlyCreatedDBObject(ne, true);

        // Chép XData sang đường mới.
        var xd = old.XData;
        // The old XData buffer is assigned to the new entity and then disposed, because reading
        // XData returns a buffer the caller owns.
        if (xd != null)
        {
            ne.XData = xd;
            xd.Dispose();
        }

        // The old entity must be open for write both for SwapIdWith and for the Erase below.
        old.UpgradeOpen();
        var oldId = old.ObjectId;
        bool swapped = false;

        // A swap is tried before the 3DPOLY vertices are added and before the old entity is
        // erased; after a swap the new entity carries the old id and handle.
        if (allowSwap)
        {
            swapped = TrySwap(db, old, newId, st);
        }
        else
        {
            st.SwapNote = "POLYLINE 2D kiểu cũ không đổi id được";
        }

        // 3DPOLY vertices can only be appended after the polyline is in the database, which is why
        // this comes after AppendEntity.
        if (ne is Polyline3d p3)
        {
            foreach (var v in pts)
            {
                var nv = new PolylineVertex3d(new Point3d(v.X, v.Y, v.Z));
                nv.SetPropertiesFrom(p3);
                p3.AppendVertex(nv);
                tr.AddNewlyCreatedDBObject(nv, true);
            }
            if (closed) p3.Closed = true;
        }

        // The old entity is erased, not deleted, so Undo can restore it with Erase(false).
        old.Erase();

        st.Converted   = true;
        st.HandleKept  = swapped;
        st.To          = to;
        st.Undo        = UndoKind.Replaced;
        // After a swap the live line carries the old id and the erased one the new id; without a
        // swap it is the other way round, and Undo relies on this.
        st.Id          = swapped ? oldId : newId;
        st.OldEntityId = swapped ? newId : oldId;
    }

    private static bool TrySwap(Database db, DBObject a, ObjectId other, Step st)
    {
        try
        {
            // The swap runs in its own nested transaction and is committed there, so a failure
            // returns false without affecting the caller's transaction.
            using var tr = db.TransactionManager.StartTransaction();
            a.SwapIdWith(other, true, true);
            tr.Commit();
            return true;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        {
            // Both catches log and record the reason, and the caller then keeps the new entity
            // with its new handle.
            Log.Info($"ZALDELIA_TD_DINHCOS: SwapIdWith lỗi ({ex.ErrorStatus}) — tạo đường mới, đổi handle.");
            st.SwapNote = "SwapIdWith: " + ex.ErrorStatus;
            return false;
        }
        catch (Exception ex)
        {
            Log.Info("ZALDELIA_TD_DINHCOS: SwapIdWith lỗi (" + ex.GetType().Name + ": " + ex.Message + ") — tạo đường mới, đổi handle.");
            st.SwapNote = "SwapIdWith: " + ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>Hoàn tác một bước; trả về id hiện tại của đường.</summary>
    public static ObjectId Undo(Database db, Step step)
    {
        // A step that changed nothing has no undo data, so the current id is returned as is.
        if (!step.Changed) return step.Id;

        using var tr = db.TransactionManager.StartTransaction();
        var result = step.Id;

        switch (step.Undo)
        {
            case UndoKind.SetVertex3d:
                // The polyline is opened for write before its vertex is moved back to the stored
                // point.
                tr.GetObject(step.Id, OpenMode.ForWrite);
                ((PolylineVertex3d)tr.GetObject(step.VertexId, OpenMode.ForWrite)).Position = step.OldPoint;
                break;

            case UndoKind.Insert3d:
            case UndoKind.Insert2d:
                // Only a POLYLINE 2D needs its split vertex restored; for a 3DPOLY only the
                // inserted vertex is erased.
                if (tr.GetObject(step.Id, OpenMode.ForWrite) is Polyline2d pl2)
                {
                    // The vertex at SegIndex is the segment start, found by enumerating the vertex
                    // ids in order, and gets back its bulge and both widths.
                    var v = (Vertex2d)tr.GetObject(pl2.Cast<ObjectId>().ElementAt(step.SegIndex), OpenMode.ForWrite);
                    v.Bulge      = step.OldBulge;
                    v.StartWidth = step.OldStartWidth;
                    v.EndWidth   = step.OldEndWidth;
                }
                // Erasing the inserted vertex removes it from the polyline and joins the two parts
                // back into one segment.
                tr.GetObject(step.VertexId, OpenMode.ForWrite).Erase();
                break;

            case UndoKind.InsertLw:
                var pl = (Polyline)tr.GetObject(step.Id, OpenMode.ForWrite);
                // The vertex after SegIndex is the one InsertLw added; it is removed before the
                // start vertex gets back its bulge and widths.
                pl.RemoveVertexAt(step.SegIndex + 1);
                pl.SetBulgeAt(step.SegIndex, step.OldBulge);
                pl.SetStartWidthAt(step.SegIndex, step.OldStartWidth);
                pl.SetEndWidthAt(step.SegIndex, step.OldEndWidth);
                break;

            case UndoKind.SetLineEnd:
                var ln = (Line)tr.GetObject(step.Id, OpenMode.ForWrite);
                if (step.SegIndex == 0) ln.StartPoint = step.OldPoint;
                else                    ln.EndPoint   = step.OldPoint;
                break;

            case UndoKind.Replaced:
            {
                // Khôi phục đường cũ, xóa đường mới; trả lại handle cũ nếu đã đổi id.
                tr.GetObject(step.OldEntityId, OpenMode.ForWrite, true).Erase(false);

                // The step's current id is the replacing line; the old one was already restored
                // above, since opening erased objects is allowed.
                var cur = tr.GetObject(step.Id, OpenMode.ForWrite);
                if (step.HandleKept)
                {
                    // When the handle was kept, the ids are swapped back so the restored line gets
                    // its first handle again.
                    bool swapped = false;
                    try
                    {
                        using var tr2 = db.TransactionManager.StartTransaction();
                        cur.SwapIdWith(step.OldEntityId, true, true);
                        tr2.Commit();
                        swapped = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Info($"ZALDELIA_TD_DINHCOS Hoantac: SwapIdWith lỗi ({ex.Message}) — khôi phục đường cũ với handle khác.");
                    }
                    // Even if the swap back fails, the replacing line is erased and the restored
                    // old line remains, only with the other id.
                    cur.Erase();
                    // After a successful swap back, step.Id refers to the restored line; otherwise
                    // it is OldEntityId.
                    result = swapped ? step.Id : step.OldEntityId;
                }
                else
                {
                    // Without a swap the replacing line has its own id and the old line comes back
                    // with its own id.
                    cur.Erase();
                    result = step.OldEntityId;
                }
                break;
            }
        }

        tr.Commit();
        return result;
    }

    /// <summary>
    /// Cao độ của đường: (phẳng?, cos). Null với LWPOLYLINE / POLYLINE 2D không song song XY
    /// hoặc kiểu đường khác.
    /// </summary>
    private static (bool flat, double z)? Level(Transaction tr, Entity e)
    {
        switch (e)
        {
            case Polyline pl:
                if (Math.Abs(Math.Abs(pl.Normal.Z) - 1) > 1e-9) return null;
                // The height of a LWPOLYLINE is its elevation turned to world Z with the sign of
                // the normal, as in Read.
                return (true, pl.Elevation * (pl.Normal.Z > 0 ? 1 : -1));

            case Polyline2d p2:
                if (!p2.Normal.IsEqualTo(Vector3d.ZAxis)) return null;
                return (true, p2.Elevation);

            case Polyline3d:
            case Line:
                // A 3DPOLY or LINE is flat only when all vertices agree within 1e-3; the height
                // reported is the first vertex's Z.
                var pts = SurfaceToolCommands.Vertices(tr, e).Item1;
                if (pts.Count == 0) return null;
                // An empty vertex list gives null, so that entity is left out.
                return (VertexCos.IsFlat(pts, 1e-3), pts[0].Z);

            default:
                return null;
        }
    }

    /// <summary>
    /// Gợi ý cos cho các đường được chọn.
    /// Bỏ qua LWPOLYLINE / POLYLINE 2D không nằm trong mặt song song XY.
    /// </summary>
    public static double? Suggest(Database db, IEnumerable<ObjectId> ids)
    {
        var zs = new List<(bool flat, double z)>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                // Erased ids are dropped; the read below also opens entities on locked layers, so
                // locked lines still count for the suggestion.
                if (id.IsErased) continue;
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;
                if (Level(tr, e) is { } lv) zs.Add(lv);
            }
            tr.Commit();
        }
        // The height is chosen from the flat flags and heights by LineCos.Plan with a tolerance of
        // 1e-3, and can be null.
        return LineCos.Plan(zs, 1e-3);
    }

    /// <summary>
    /// Đặt cos <paramref name="value"/> cho các đường được chọn; <paramref name="add"/> = cộng thêm vào cos hiện có.
    /// Tất cả trong một giao dịch.
    /// </summary>
    public static CosResult SetCos(Database db, IEnumerable<ObjectId> ids, double value, bool add)
    {
        var result = new CosResult();

        // One transaction covers every line: AutoCAD errors from Shift are caught per line, but
        // any other exception ends the whole call without a commit.
        using var tr = db.TransactionManager.StartTransaction();
        foreach (var id in ids)
        {
            // Opening with the force flag reads entities on locked layers, so the lock check below
            // can count them as Locked instead of failing.
            if (id.IsErased || tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) { result.Skipped++; continue; }

            if (IsLocked(tr, e)) { result.Locked++; continue; }

            // Null from Level means a tilted LWPOLYLINE or POLYLINE 2D or some other kind; only
            // the two polyline kinds get a note.
            if (Level(tr, e) is not { } lv)
            {
                result.Skipped++;
                if (e is Polyline or Polyline2d)
                    result.Notes.Add($"{e.GetRXClass().DxfName} {e.Handle}: không nằm trong mặt song song XY — bỏ qua.");
                continue;
            }
            var flat = lv.flat;

            // LineCos.Accepts decides from the flatness and the mode whether the line may be
            // changed; rejected lines count as Sloped.
            if (!LineCos.Accepts(flat, add)) { result.Sloped++; continue; }

            // With add there is always a change to make, so the already-at-height test applies
            // only when setting an absolute height.
            if (!add && AlreadyAt(tr, e, value)) { result.Unchanged++; continue; }

            // An AutoCAD exception on one line counts it as Skipped with its message and the loop
            // goes on.
            try
            {
                Shift(tr, e, value, add);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                result.Skipped++;
                result.Notes.Add($"{e.GetRXClass().DxfName} {e.Handle}: {ex.Message}");
                continue;
            }

            result.Changed++;
            // The layer name is read after the change; the line stays counted in Changed either
            // way.
            if (PluginLayers.IsRegenerated(e.Layer)) result.Regenerated++;
        }

        // The commit applies all changes together, including the lines edited before any skipped
        // one.
        tr.Commit();
        return result;
    }

    /// <summary>Đường đã ở đúng cos <paramref name="z"/>.</summary>
    private static bool AlreadyAt(Transaction tr, Entity e, double z)
        => e switch
        {
            Polyline     pl  => Math.Abs(pl.Elevation * (pl.Normal.Z > 0 ? 1 : -1) - z) <= 1e-9,
            Polyline2d   p2  => Math.Abs(p2.Elevation - z) <= 1e-9,

            // 3DPOLY và LINE: mọi đỉnh cùng Z.
            _ => SurfaceToolCommands.Vertices(tr, e).Item1.All(p => Math.Abs(p.Z - z) <= 1e-9),
        };

    /// <summary>Đặt cos <paramref name="value"/> cho đường; add = cộng thêm.</summary>
    private static void Shift(Transaction tr, Entity e, double value, bool add)
    {
        // Opened for write once here, since every branch below changes the entity or its vertices.
        e.UpgradeOpen();

        switch (e)
        {
            case Polyline pl:
            {
                // Works in world Z and converts back: with a -Z normal and value 12, the stored
                // elevation becomes -12.
                double sgn = pl.Normal.Z > 0 ? 1 : -1;
                double cur = pl.Elevation * sgn;
                // With add, a world height of 5 and value 2 give 7, stored as -7 under a -Z
                // normal.
                pl.Elevation = (add ? cur + value : value) * sgn;
                break;
            }
            case Polyline2d p2:
                p2.Elevation = add ? p2.Elevation + value : value;
                break;

            case Polyline3d p3:
                // Each 3DPOLY vertex gets the same absolute height, or the same offset, so a
                // sloped 3DPOLY keeps its slope when adding.
                foreach (ObjectId id in p3)
                {
                    var v = (PolylineVertex3d)tr.GetObject(id, OpenMode.ForWrite);
                    v.Position = new Point3d(v.Position.X, v.Position.Y,
                                             add ? v.Position.Z + value : value);
                }
                break;

            // Both ends change the same way as 3DPOLY vertices, keeping their plan positions.
            case Line line:
                line.StartPoint = new Point3d(line.StartPoint.X, line.StartPoint.Y,
                                              add ? line.StartPoint.Z + value : value);
                line.EndPoint   = new Point3d(line.EndPoint.X, line.EndPoint.Y,
                                              add ? line.EndPoint.Z + value : value);
                break;
        }
    }
}
