/*
 * Registers three drawing commands that create cross-section line sets, add single lines, and open
 * a manager window, each run through CommandGuard. Every window is modal and runs in a loop: the
 * window returns one action, the code carries it out on the drawing, writes a status or flash
 * message, and reopens the window until the user closes it. SectionSetDraft carries parameters and
 * status between one round and the next, and the static LooseLineRequest does the same for single
 * lines across window openings. A manager request travels through a static tag that is stamped
 * with the active database and the time. Edits to a set's lines always follow the same order: sync
 * the lines from the drawing, change them, erase the plan polylines that belong to this set,
 * redraw the plan, save, and redraw the sections.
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
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>
    /// Hệ tuyến: ZALDELIA_LT_TUYEN tạo hệ (trục / biên / bề mặt chọn trên cửa sổ hệ tuyến),
    /// ZALDELIA_LT_TUYENLE thêm đường tuyến lẻ (toạ độ, hai điểm, đường có sẵn, vuông góc, song song),
    /// ZALDELIA_LT_QLTUYEN mở cửa sổ quản lý hệ tuyến.
    /// </summary>
    public class SectionSetCommands
    {
        /// <summary>
        /// Curve classes accepted as an axis or base line, as an exact-class match when passed to
        /// AddAllowedClass. Both the preselection check and the two pick prompts read from this one
        /// list.
        /// </summary>
        static readonly System.Type[] CurveTypes =
            { typeof(Autodesk.AutoCAD.DatabaseServices.Polyline),
              typeof(Autodesk.AutoCAD.DatabaseServices.Polyline2d),
              typeof(Autodesk.AutoCAD.DatabaseServices.Polyline3d),
              typeof(Autodesk.AutoCAD.DatabaseServices.Line) };
        // Thông số tuyến lẻ (giữ lại giữa các lần mở cửa sổ).
        static readonly LooseLineRequest Loose = new LooseLineRequest();

        /// <summary>
        /// Flash text shown whenever a manager action needs a selected set or line and none is
        /// selected.
        /// </summary>
        const string PickFirstText = "Chọn hệ tuyến / tuyến trong danh sách trước.";

        /// <summary>Mô tả cạnh đầu / cuối của biên trong 1 câu.</summary>
        static string EdgeText(IReadOnlyList<(double X, double Y)> ring,
            SectionSet s)
        {
            // Joins the head and tail descriptions into one status sentence. A null chain at
            // either end is described as a pointed end.
            return EdgeEnd(s.SplitHead, "đầu", ring) + ", " + EdgeEnd(s.SplitTail, "cuối", ring);
        }

        /// <summary>Tuyến lẻ theo thông số (UI.LooseLine).</summary>
        [CommandMethod("ZALDELIA_LT_TUYENLE")]
        public void AddLines()
        {
            // The null target leaves Loose.Target as it was, so the window reopens on the set
            // chosen in the previous run.
            CommandGuard.Run("ZALDELIA_LT_TUYENLE", (doc, ed) =>
            {
                LooseLoop(doc, ed, null);
            });
        }

        /// <summary>
        /// Backing field for Requested. The property setter also records which database and time
        /// the request came from.
        /// </summary>
        static string _requested;

        /// <summary>Yêu cầu mở cửa sổ Hệ tuyến với hệ đã chọn — ghi kèm bản vẽ và thời điểm yêu cầu.</summary>
        public static string Requested
        {
            get { return _requested; }
            set
            {
                _requested = value;
                // Records the active document's database when the request is made. TakeRequested
                // later compares this to the database that is active when the command runs.
                _requestedDb = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
                _requestedAt = System.DateTime.Now;
            }
        }

        [CommandMethod("ZALDELIA_LT_QLTUYEN")]
        public void Manage()
        {
            // TakeRequested clears the request, so a stale tag cannot preselect a set in a later,
            // unrelated run.
            CommandGuard.Run("ZALDELIA_LT_QLTUYEN", (doc, ed) => { ManagerLoop(doc, ed, TakeRequested()); });
        }

        /// <summary>Lấy & bỏ yêu cầu — chỉ nhận trong 30 giây và ĐÚNG bản vẽ vừa yêu cầu.</summary>
        internal static string TakeRequested()
        {
            var tag = _requested;
            var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database;
            // A request is honoured only when both databases exist, they wrap the same unmanaged
            // object, and fewer than 30 seconds have passed. A request made 31 seconds earlier, or
            // from another open drawing, yields null.
            bool OpenedNow()
                => !ReferenceEquals(_requestedDb, null) && !ReferenceEquals(db, null)
                   && _requestedDb.UnmanagedObject == db.UnmanagedObject
                   && (System.DateTime.Now - _requestedAt).TotalSeconds < 30;
            var opened = OpenedNow();
            // The request is cleared whether it was honoured or not, so it can be used once at
            // most.
            _requested = null;
            _requestedDb = null;
            return opened ? tag : null;
        }

        static Autodesk.AutoCAD.DatabaseServices.Database _requestedDb;
        static System.DateTime _requestedAt;

        /// <summary>
        /// Writes the message to the command line and the log. It then asks the controller to
        /// refresh its section list, so an open manager view shows the change right away.
        /// </summary>
        static void Say(Editor ed, string msg)
        {
            ed.WriteMessage("\n[ZALDELIA] " + msg + "\n");
            Log.Info(msg);
            OpenPitController.Instance.RefreshSections(null); // cửa sổ quản lý còn mở → cập nhật
        }

        /// <summary>
        /// Settings key under which the last created set's parameters are stored. NewDraft loads it
        /// and Create saves it.
        /// </summary>
        const string LastSetFile = "hetuyen-lan-truoc";

        /// <summary>
        /// Cửa sổ tạo hệ tuyến MỚI với thông số cài trước; đã chọn sẵn 1 polyline / line
        /// thì dùng nó làm trục.
        /// </summary>
        [CommandMethod("ZALDELIA_LT_TUYEN", CommandFlags.UsePickSet)]
        public void CreateSet()
        {
            CommandGuard.Run("ZALDELIA_LT_TUYEN", (doc, ed) =>
            {
                // The draft starts from the last-used parameters. A valid preselection then only
                // adds the axis; it does not change any other parameter.
                var d = NewDraft(doc);
                // Đã chọn sẵn 1 polyline/line hợp lệ → dùng nó LÀM TRỤC luôn.
                var preselect = ed.SelectImplied();
                // The preselection is used only when exactly one object is selected. Selecting
                // several objects, or selecting nothing, opens the window with no axis.
                if (preselect != null
                    && preselect.Status == PromptStatus.OK && preselect.Value.Count == 1)
                    using (var t = doc.Database.TransactionManager.StartTransaction())
                    {
                        var obj = t.GetObject(preselect.Value[0].ObjectId, OpenMode.ForRead);
                        if (obj is Autodesk.AutoCAD.DatabaseServices.Entity ent
                            && CurveTypes.Any(ct => ct.IsInstanceOfType(ent)))
                        {
                            // Fewer than two XY points cannot define an axis, so such an object is
                            // silently ignored and the window opens without an axis.
                            var xy = DrawHelper.Xy(ent, t);
                            if (xy != null && xy.Count >= 2)
                            {
                                d.Axis = xy;
                                d.AxisHandle = ent.Handle.ToString();
                                d.Status = "Đã lấy đường đang chọn làm trục.";
                            }
                        }
                        // The transaction only reads objects, but committing ends it normally
                        // instead of aborting it.
                        t.Commit();
                    }
                SetLoop(doc, ed, d);
            });
        }

        /// <summary>
        /// Thông số mặc định cho hệ mới: thông số lần tạo trước, tên "Hệ tuyến n" chưa dùng,
        /// bề rộng tự động, biên trống, cặp bề mặt đoán từ các bề mặt có sẵn.
        /// </summary>
        static SectionSetDraft NewDraft(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var s = new SectionSet();
            // Parameters from the last created set are applied first, and SwellMemory then applies
            // its own values on top. The fields set below override both, so a new set never takes
            // over the old name, boundary or width mode.
            SettingsStore.Load<SectionSetPreset>(LastSetFile).ApplyTo(s); // thông số CÀI TRƯỚC (lần gần nhất)
            SwellMemory.ApplyNew(s);
            var used = SectionService.ListRaw(doc.Database).Select(x => x.Name).ToHashSet();
            int n = 1;
            while (used.Contains($"Hệ tuyến {n}")) n++;
            s.Name = $"Hệ tuyến {n}";
            s.AutoWidth = true; // MẶC ĐỊNH là bề rộng tự động
            s.BoundaryHandle = "";
            s.Boundary = new List<double[]>(); // hệ mới không mang biên cũ
            var surfaces = SurfaceStore.List(doc.Database).Select(x => x.Name).ToList();
            // The last stored set that has both a before-surface and an after-surface is passed as
            // a hint. When there is none, the hint is null and the guess relies only on the
            // surface names found in the drawing.
            var last = SectionService.ListRaw(doc.Database).LastOrDefault(x => x.Before.Length > 0 && x.After.Length > 0);
            (s.Before, s.After) = SurfacePairGuess.Guess(surfaces, last == null ? ((string, string)?)null : (last.Before, last.After));
            return new SectionSetDraft
            {
                Set = s,
                Mode = SectionWidthMode.Auto, // khớp AutoWidth=true ở trên
                DrawNow = surfaces.Count > 0
            };
        }

        /// <summary>
        /// Deep copy made by a JSON round trip: only properties that System.Text.Json serializes
        /// are carried over. Edits in the window change this copy, and the stored set changes only
        /// when Update copies fields back.
        /// </summary>
        static SectionSet Clone(SectionSet s)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(s);
            return System.Text.Json.JsonSerializer.Deserialize<SectionSet>(json);
        }

        /// <summary>
        /// Hội thoại hệ tuyến: mỗi lần cửa sổ trả về là 1 hành động (trục / biên / cạnh /
        /// xem trước / tạo hoặc cập nhật) hoặc đóng; làm xong thì mở lại cửa sổ.
        /// Trả hệ vừa tạo / cập nhật, null nếu đóng.
        /// </summary>
        internal static SectionSet SetLoop(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSetDraft d)
        {
            // Each pass shows the window once and carries out one action. The loop ends only on
            // Close or when a set has been created or updated.
            while (true)
            {
                // Chỉ TÊN hệ phải duy nhất.
                d.OtherNames = SectionService.ListRaw(doc.Database)
                    .Select(s => s.Name).Where(n => n != d.Editing).ToList();
                // The surface list is reread on every pass, since an action such as building
                // surfaces elsewhere may have changed it.
                d.Surfaces = SurfaceStore.List(doc.Database).Select(x => x.Name).ToList();
                var action = SectionSetDialog.Show(d);
                // The status is cleared once the window has shown it, so each message appears for
                // one round only.
                d.Status = "";

                // Không theo biên tính → bỏ biên và tách cạnh.
                if (!d.ByBoundary)
                {
                    d.Set.BoundaryHandle = "";
                    d.Set.Boundary = new List<double[]>();
                    d.Set.EdgeSplit = false;
                }
                try
                {
                    switch (action)
                    {
                        case SectionSetAction.Close:
                            return null;

                        case SectionSetAction.PickAxis:
                        case SectionSetAction.DrawAxis:
                            if (action == SectionSetAction.PickAxis) PickAxis(doc, ed, d);
                            else DrawAxis(doc, ed, d);
                            // Hệ mới đã sẵn sàng và vừa có trục → tạo hệ luôn.
                            if (d.Ready && d.Axis != null && d.Editing == null)
                            {
                                d.Ready = false;
                                return Create(doc, ed, d);
                            }
                            break;

                        case SectionSetAction.PickBoundary:
                            PickBoundary(doc, ed, d);
                            break;

                        case SectionSetAction.PickEdges:
                            // Chọn lại cạnh đầu / cuối của biên trên bản vẽ.
                            RepickEdges(doc, ed, d);
                            break;

                        case SectionSetAction.Preview:
                            Preview(doc, ed, d);
                            break;

                        case SectionSetAction.Apply:
                            // Create or Update may return null, for example when no set was
                            // produced; the window then reopens.
                            var made = d.Editing == null ? Create(doc, ed, d) : Update(doc, ed, d);
                            if (made != null) return made;
                            break;
                    }
                }
                catch (UserException ux)
                {
                    d.Status = ux.Message;
                }
            }
        }

        static void PickAxis(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed,
            SectionSetDraft d)
        {
            var opts = new PromptEntityOptions(
                "\nChọn trục tuyến (polyline / line, theo chiều tăng lý trình): ");
            opts.SetRejectMessage("\nChỉ chọn polyline hoặc line.");
            foreach (var t in CurveTypes) opts.AddAllowedClass(t, true);
            var res = ed.GetEntity(opts);
            if (res.Status != PromptStatus.OK) { d.Status = "Chưa chọn trục."; return; }
            List<(double X, double Y)> xyd;
            bool feat;
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                var c = (Autodesk.AutoCAD.DatabaseServices.Curve)t.GetObject(res.ObjectId, OpenMode.ForRead);
                xyd = DrawHelper.Xy(c, t);
                // A curve counts as closed when its Closed flag is set, or when it has at least
                // four points and the first and last match within 1e-6. A four-point open ring
                // that returns to its start is a triangle.
                feat = c.Closed || (xyd != null && xyd.Count >= 4
                    && System.Math.Abs(xyd[0].X - xyd[xyd.Count - 1].X) < 1e-6
                    && System.Math.Abs(xyd[0].Y - xyd[xyd.Count - 1].Y) < 1e-6);
                t.Commit();
            }
            if (xyd == null || xyd.Count < 2)
            { d.Status = "Đường chọn không dùng làm trục được."; return; }

            // Đường KÍN = biên: tách cạnh đầu / cuối, trục nối trung điểm hai cạnh.
            var feature = feat && xyd.Count >= 3;
            if (feature)
            {
                var ring = SectionEdgeSplit.Ring(xyd);
                d.Set.BoundaryHandle = res.ObjectId.Handle.ToString();
                d.Set.Boundary = ring.Select(p => new[] { p.X, p.Y }).ToList();
                d.Set.EdgeSplit = true;
                bool sure;
                (d.Set.SplitHead, d.Set.SplitTail, sure) = SectionEdgeSplit.DetectSure(ring);
                // The ring's vertex count is stored with the chains, which are tied to this ring.
                d.Set.EdgeRingCount = ring.Count;
                // Tách cạnh chưa chắc → hỏi người dùng xác nhận trên bản vẽ.
                if (!sure && !ConfirmEdges(ed, d, ring, false))
                {
                    d.Set.BoundaryHandle = "";
                    d.Set.Boundary = new List<double[]>();
                    d.Set.EdgeSplit = false;
                    d.Axis = null;
                    d.Ready = false;
                    d.Status = "Chưa chọn biên.";
                    return;
                }
                var axisXyd = SectionEdgeSplit.Axis(ring, d.Set.SplitHead, d.Set.SplitTail);
                d.Mode = SectionWidthMode.Boundary;
                d.Axis = axisXyd;
                // The axis through the two edge midpoints is added to the drawing as a real
                // polyline on MC-TRUC. AxisHandle then points at that new line, not at the
                // boundary.
                d.AxisHandle = DrawAxisLine(doc, axisXyd);
                // The regen makes the new axis polyline visible while the modal window is still
                // closed.
                ed.Regen();
                d.Status = $"Đã chọn biên kín ({ring.Count} đỉnh, " +
                    $"lớp {Layer(doc.Database, res.ObjectId)}): {EdgeText(ring, d.Set)}; " +
                    $"trục nối trung điểm hai cạnh ({Math.Sqrt(Math.Pow(axisXyd[1].X - axisXyd[0].X, 2) + Math.Pow(axisXyd[1].Y - axisXyd[0].Y, 2)):0} m, layer MC-TRUC), " +
                    $"tuyến giữa song song cách {d.Set.Spacing:0.#} m.";
                return;
            }

            // TRỤC THƯỜNG (đường hở): không tách biên.
            d.Set.EdgeSplit = false;
            d.Axis = xyd;
            d.AxisHandle = res.ObjectId.Handle.ToString();
            d.Status = $"Đã chọn trục: {xyd.Count} đỉnh, lớp {Layer(doc.Database, res.ObjectId)}.";
        }

        /// <summary>Mô tả một cạnh (đầu / cuối) của biên.</summary>
        static string EdgeEnd(EdgeChain c, string end, IReadOnlyList<(double X, double Y)> ring)
        {
            // A null chain means that end of the boundary comes to a point, so the first or last
            // line lies at its tip.
            if (c == null) return "đầu " + end + " nhọn (tuyến sát mũi)";
            var len = 0.0;
            var pts = SectionEdgeSplit.Points(ring, c);
            // Sums the segment lengths along the chain. For example, points (0,0), (3,4), (3,10)
            // give 5 + 6 = 11 m.
            for (int i = 0; i + 1 < pts.Count; i++)
                len += Math.Sqrt(Math.Pow(pts[i + 1].X - pts[i].X, 2) + Math.Pow(pts[i + 1].Y - pts[i].Y, 2));
            return $"tuyến {end} = cạnh biên {len:0.#} m" + (c.Count > 1 ? $" ({c.Count} đoạn)" : "");
        }

        /// <summary>Polyline tạm để xem trước.</summary>
        internal static Autodesk.AutoCAD.DatabaseServices.Polyline Dash(System.Collections.Generic.IReadOnlyList<(double X, double Y)> pts,
            short color, double width)
        {
            // An in-memory polyline that is never added to the database. Callers show it as a
            // transient, then erase and dispose it themselves.
            var p = new Autodesk.AutoCAD.DatabaseServices.Polyline { ColorIndex = color };
            for (int i = 0; i < pts.Count; i++)
                p.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(pts[i].X, pts[i].Y), 0, width, width);
            return p;
        }

        /// <summary>
        /// Xác nhận tách biên: vẽ tạm các tuyến (vàng) và 2 cạnh đầu / cuối (đỏ),
        /// Enter = đúng, Chonlai = bấm lại hai cạnh. Xóa nét tạm khi xong.
        /// </summary>
        static bool ConfirmEdges(Editor ed, SectionSetDraft d,
            System.Collections.Generic.List<(double X, double Y)> ring, bool repick)
        {
            var set = d.Set;
            // Span is the larger side of the ring's bounding box. For span 500 the red edges are
            // drawn 2 wide (0.4%) and the zoom margin is 40 (8%).
            var span = Math.Max(ring.Max(p => p.X) - ring.Min(p => p.X),
                ring.Max(p => p.Y) - ring.Min(p => p.Y));
            while (true)
            {
                if (repick)
                {
                    // Bấm GẦN hai cạnh ở hai đầu vùng (trúng cùng cạnh → bấm lại).
                    repick = false;
                    // Points come in UCS and are turned into world coordinates before PickAt
                    // compares them with the ring, which is stored in WCS.
                    var p1 = ed.GetPoint("\nBấm gần CẠNH THỨ NHẤT của biên (cạnh đầu hoặc cuối, làm tuyến cắt): ");
                    if (p1.Status != PromptStatus.OK) return false;
                    var p2 = ed.GetPoint("\nBấm gần CẠNH THỨ HAI (ở đầu kia của vùng): ");
                    if (p2.Status != PromptStatus.OK) return false;
                    var ucs = ed.CurrentUserCoordinateSystem;
                    var w1 = p1.Value.TransformBy(ucs);
                    var w2 = p2.Value.TransformBy(ucs);
                    var c1 = SectionEdgeSplit.PickAt(ring, w1.X, w1.Y);
                    var c2 = SectionEdgeSplit.PickAt(ring, w2.X, w2.Y);
                    // If either click misses an edge, or the two chains share ring segments, the
                    // user must click again. The loop continues without changing the set.
                    if (c1 == null || c2 == null || !SectionEdgeSplit.Disjoint(c1, c2, ring.Count))
                    {
                        ed.WriteMessage("\n[ZALDELIA] Hai lần bấm trúng cùng một cạnh — bấm lại hai cạnh ở hai đầu vùng.");
                        repick = true; continue;
                    }
                    // The chains are ordered by projecting their midpoints onto the ring's
                    // principal axis. The chain with the smaller projection becomes the head, so
                    // the head always lies at the lower end of that axis.
                    var main = Logic.SectionPrincipalAxis.Of(ring);
                    double ux = main[1].X - main[0].X, uy = main[1].Y - main[0].Y;
                    double Proj(EdgeChain c)
                    {
                        var m = SectionEdgeSplit.Mid(SectionEdgeSplit.Points(ring, c));
                        return m.X * ux + m.Y * uy;
                    }
                    // For example, with the axis (1,0), a chain whose midpoint is at x = 40
                    // becomes the head and one at x = 900 becomes the tail, whichever the user
                    // clicked first.
                    if (Proj(c1) <= Proj(c2))
                    { set.SplitHead = c1; set.SplitTail = c2; }
                    else
                    { set.SplitHead = c2; set.SplitTail = c1; }
                    set.EdgeRingCount = ring.Count;
                }

                // Lines are laid out with no surface TINs, so the preview shows only the split
                // geometry and no widths taken from surfaces.
                var lines = SectionService.AxisLines(set,
                    SectionEdgeSplit.Axis(ring, set.SplitHead, set.SplitTail), null);
                var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
                var shown = new System.Collections.Generic.List<Autodesk.AutoCAD.GraphicsInterface.Drawable>();
                void Show(Autodesk.AutoCAD.DatabaseServices.Entity e)
                {
                    // DirectShortTerm transients with subdrawing mode 128 appear on screen only;
                    // nothing is written to the database.
                    tm.AddTransient(e, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm,
                        128, new Autodesk.AutoCAD.Geometry.IntegerCollection());
                    shown.Add(e);
                }
                try
                {
                    // Colour index 2 draws the axis and every line; index 1 draws the head and
                    // tail chains thicker.
                    foreach (var l in lines) Show(Dash(l.Xy(), 2, 0.0)); // trục + mọi tuyến: vàng
                    foreach (var pc in new[] { set.SplitHead, set.SplitTail })
                        if (pc != null) Show(Dash(SectionEdgeSplit.Points(ring, pc), 1, span * 0.004));
                    // Zoom trọn biên.
                    const double m = 0.08;
                    Features.Printing.ViewHelper.ZoomTo(ed, new Features.Printing.Logic.Rect2(
                        ring.Min(p => p.X) - span * m, ring.Min(p => p.Y) - span * m,
                        ring.Max(p => p.X) + span * m, ring.Max(p => p.Y) + span * m));
                    ed.UpdateScreen();
                    var kw = new PromptKeywordOptions(
                        $"\n[ZALDELIA] {EdgeText(ring, set)}; {lines.Count} tuyến (vàng). " +
                        "Cạnh tô đỏ là tuyến đầu / cuối — đúng chưa? [Chonlai] <Enter = đúng>: ")
                    { AllowNone = true };
                    kw.Keywords.Add("Chonlai");
                    var kr = ed.GetKeywords(kw);
                    // Cancel abandons the confirmation. Plain Enter (PromptStatus.None) counts as
                    // accepting the current edges.
                    if (kr.Status == PromptStatus.Cancel) return false;
                    if (kr.Status == PromptStatus.OK && kr.StringResult == "Chonlai")
                    {
                        // The continue still runs the finally block, so the old transients are
                        // erased before the next round draws new ones.
                        repick = true; continue;
                    }
                    return true;
                }
                finally
                {
                    foreach (var e in shown) { tm.EraseTransient(e, new Autodesk.AutoCAD.Geometry.IntegerCollection()); e.Dispose(); }
                    ed.UpdateScreen();
                }
            }
        }

        /// <summary>
        /// "Chọn lại cạnh" — bấm gần hai cạnh đầu / cuối của biên, trục dựng lại theo hai
        /// cạnh mới; bỏ ngang thì giữ cạnh cũ.
        /// </summary>
        static void RepickEdges(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSetDraft d)
        {
            // SyncBoundary runs before BoundaryXy is read, so the ring is built from whatever
            // boundary SyncBoundary leaves on the set.
            SectionService.SyncBoundary(doc.Database, d.Set);
            var xy = d.Set.EdgeSplit ? d.Set.BoundaryXy() : null;
            if (xy == null)
            { d.Status = "Hệ này không chia theo biên — chọn biên kín ở bước 1 (Chọn trục trên bản vẽ)."; return; }
            var ring = SectionEdgeSplit.Ring(xy);
            // The old chains are saved first, because ConfirmEdges in repick mode writes new
            // chains into the set before the user may still cancel.
            var oldHead = d.Set.SplitHead;
            var oldTail = d.Set.SplitTail;
            var oldCount = d.Set.EdgeRingCount;
            if (!ConfirmEdges(ed, d, ring, true))
            {
                d.Set.SplitHead = oldHead; d.Set.SplitTail = oldTail; d.Set.EdgeRingCount = oldCount;
                d.Status = "Giữ cạnh đầu / cuối cũ.";
                return;
            }
            // Only the draft axis is recomputed here. No polyline is drawn and AxisHandle is left
            // unchanged until the user applies.
            d.Axis = SectionEdgeSplit.Axis(ring, d.Set.SplitHead, d.Set.SplitTail);
            d.Status = $"Đã chọn lại: {EdgeText(ring, d.Set)} — bấm \"" + (d.Editing != null ? "Dựng lại tuyến" : "Tạo hệ tuyến") + "\" để áp dụng.";
        }

        /// <summary>Vẽ polyline trục trên layer MC-TRUC; trả handle của nó.</summary>
        static string DrawAxisLine(Autodesk.AutoCAD.ApplicationServices.Document doc, IReadOnlyList<(double X, double Y)> w)
        {
            // The document is locked because this code writes to model space while a modal window
            // loop is running.
            using (doc.LockDocument())
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                var ms = (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)t.GetObject(
                    Autodesk.AutoCAD.DatabaseServices.SymbolUtilityServices.GetBlockModelSpaceId(doc.Database),
                    OpenMode.ForWrite);
                var p = new Autodesk.AutoCAD.DatabaseServices.Polyline();
                for (int i = 0; i < w.Count; i++) p.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(w[i].X, w[i].Y), 0, 0, 0);
                // EnsureStandard returns the MC-TRUC layer, with colour 6, for the new polyline,
                // creating it when needed.
                p.LayerId = Features.Layers.LayerService.EnsureStandard(doc.Database, t, "MC-TRUC", 6, Autodesk.AutoCAD.DatabaseServices.LineWeight.ByLineWeightDefault);
                ms.AppendEntity(p); t.AddNewlyCreatedDBObject(p, true); t.Commit();
                // The handle string is read after the commit; it is the hex form used to find the
                // object again later.
                return p.Handle.ToString();
            }
        }

        /// <summary>Chọn biên tính khối lượng — bắt buộc polyline kín.</summary>
        static void PickBoundary(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSetDraft d)
        {
            var opts = new PromptEntityOptions("\nChọn biên tính khối lượng (polyline kín): ");
            opts.SetRejectMessage("\nChỉ chọn polyline.");
            opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
            opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline2d), true);
            opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline3d), true);
            var res = ed.GetEntity(opts);
            if (res.Status != PromptStatus.OK) { d.Status = "Chưa chọn biên tính."; return; }
            List<(double X, double Y)> xyd;
            bool closed;
            string layer;
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                var c = (Autodesk.AutoCAD.DatabaseServices.Curve)t.GetObject(res.ObjectId, OpenMode.ForRead);
                xyd = DrawHelper.Xy(c, t);
                // A boundary counts as closed with its Closed flag set, or when at least three
                // points end where they start. Unlike PickAxis, this also accepts a closed ring of
                // only two distinct vertices.
                closed = c.Closed || (xyd != null && xyd.Count >= 3
                    && System.Math.Abs(xyd[0].X - xyd[xyd.Count - 1].X) < 1e-6
                    && System.Math.Abs(xyd[0].Y - xyd[xyd.Count - 1].Y) < 1e-6);
                layer = c.Layer;
                t.Commit();
            }
            if (xyd == null || xyd.Count < 3 || !closed)
            { d.Status = "Biên tính phải là polyline KÍN (≥ 3 đỉnh) — đóng polyline (PEDIT → Close) rồi chọn lại."; return; }

            d.Set.BoundaryHandle = res.ObjectId.Handle.ToString();
            d.Set.Boundary = xyd.Select(p => new[] { p.X, p.Y }).ToList();
            // Biên chọn lại bỏ tách cạnh cũ.
            d.Set.EdgeSplit = false;
            d.ByBoundary = true;
            d.Status = $"Đã chọn biên tính ({xyd.Count} đỉnh, diện tích " +
                $"{Core.Geometry.Polygon2D.Area(xyd) / 10000.0:0.##} ha, lớp {layer}).";
        }

        static string Layer(Autodesk.AutoCAD.DatabaseServices.Database db, Autodesk.AutoCAD.DatabaseServices.ObjectId id)
        {
            // An open-close transaction is enough here, since the object is only opened for
            // reading to get its layer name.
            using (var t = db.TransactionManager.StartOpenCloseTransaction())
            {
                string l = ((Autodesk.AutoCAD.DatabaseServices.Entity)t.GetObject(id, OpenMode.ForRead)).Layer;
                t.Commit();
                return l;
            }
        }

        /// <summary>Vẽ trục bằng chuột — điểm đầu rồi các điểm tiếp theo.</summary>
        static void DrawAxis(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSetDraft d)
        {
            var ucs = ed.CurrentUserCoordinateSystem;
            // The points are collected in UCS. They are turned into WCS only once, at the end, for
            // both the draft axis and the drawn polyline.
            var first = ed.GetPoint("\nĐiểm ĐẦU trục (lý trình 0): ");
            if (first.Status != PromptStatus.OK) { d.Status = "Chưa vẽ trục."; return; }
            var pts = new System.Collections.Generic.List<Autodesk.AutoCAD.Geometry.Point3d> { first.Value };
            while (true)
            {
                var nextOpts = new PromptPointOptions(
                    $"\nĐiểm tiếp theo của trục ({pts.Count} điểm) <Enter = xong>: ")
                { UseBasePoint = true, BasePoint = pts[pts.Count - 1], AllowNone = true };
                var nxt = ed.GetPoint(nextOpts);
                if (nxt.Status != PromptStatus.OK) break;
                // The vector with colour 6 is a screen-only trace of each segment; the Regen below
                // clears it.
                ed.DrawVector(pts[pts.Count - 1], nxt.Value, 6, false);
                pts.Add(nxt.Value);
            }
            if (pts.Count < 2) { d.Status = "Trục cần ít nhất 2 điểm."; return; }
            var xy = pts.Select(p => p.TransformBy(ucs)).Select(p => (p.X, p.Y)).ToList();
            d.Axis = xy; d.AxisHandle = DrawAxisLine(doc, xy);
            // A hand-drawn axis never uses a boundary edge split.
            d.Set.EdgeSplit = false;
            ed.Regen();
            d.Status = $"Đã vẽ trục {xy.Count} điểm (layer MC-TRUC — kéo sửa được, rồi \"Dựng lại tuyến\").";
        }

        /// <summary>
        /// Xem trước: nét tạm (vàng) của toàn bộ tuyến kèm tên + lý trình cuối, zoom toàn vùng;
        /// Enter để quay lại cửa sổ — không ghi gì vào bản vẽ.
        /// </summary>
        static void Preview(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSetDraft d)
        {
            if (d.Axis == null) { d.Status = "Chưa có trục để xem trước."; return; }
            // Unlike the edge confirmation, this preview passes the TINs from AutoTins, so
            // automatic widths appear as they would in a real build.
            var created = SectionService.AxisLines(d.Set, d.Axis, SectionService.AutoTins(doc, d.Set));
            if (created.Count == 0) { d.Status = "Không đặt được tuyến nào với thông số này."; return; }
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            var shown = new System.Collections.Generic.List<Autodesk.AutoCAD.GraphicsInterface.Drawable>();
            void Show(Autodesk.AutoCAD.DatabaseServices.Entity e)
            {
                tm.AddTransient(e, Autodesk.AutoCAD.GraphicsInterface.TransientDrawingMode.DirectShortTerm, 128,
                    new Autodesk.AutoCAD.Geometry.IntegerCollection());
                shown.Add(e);
            }
            // Labels are 1.4 times the set's text height, and the zoom pad is three times the
            // label height. For example, TextHeight 2.5 gives labels 3.5 high and a pad of 10.5.
            double txt = d.Set.TextHeight * 1.4;
            try
            {
                foreach (var l in created)
                {
                    var start = new Autodesk.AutoCAD.Geometry.Point3d(l.Points[0][0], l.Points[0][1], 0);
                    var end = new Autodesk.AutoCAD.Geometry.Point3d(l.Points[l.Points.Count - 1][0],
                        l.Points[l.Points.Count - 1][1], 0);
                    Show(Dash(l.Xy(), 2, 0.0));
                    // Each line gets its name at its first point and its end text from EndOf at
                    // its last point.
                    Show(new Autodesk.AutoCAD.DatabaseServices.DBText { TextString = l.Name, Position = start, Height = txt, ColorIndex = 2 });
                    Show(new Autodesk.AutoCAD.DatabaseServices.DBText { TextString = d.Set.EndOf(l), Position = end, Height = txt, ColorIndex = 2 });
                }
                var all = created.SelectMany(l => l.Points).ToList();
                var pad = txt * 3;
                Features.Printing.ViewHelper.ZoomTo(ed, new Features.Printing.Logic.Rect2(
                    all.Min(p => p[0]) - pad, all.Min(p => p[1]) - pad, all.Max(p => p[0]) + pad, all.Max(p => p[1]) + pad));
                ed.UpdateScreen();
                // The string prompt only waits for Enter; whatever the user types is ignored.
                ed.GetString(new PromptStringOptions($"\n[ZALDELIA] Xem trước {created.Count} tuyến ({created[0].Name} … {created[created.Count - 1].Name}) — nét vàng tạm, chưa lưu. Enter để quay lại cửa sổ: ")
                { AllowSpaces = true });
            }
            finally
            {
                // As in ConfirmEdges, every transient is erased and disposed, even when the prompt
                // is cancelled.
                foreach (var e in shown) { tm.EraseTransient(e, new Autodesk.AutoCAD.Geometry.IntegerCollection()); e.Dispose(); }
                ed.UpdateScreen();
            }
            d.Status = $"Đã xem trước {created.Count} tuyến.";
        }

        /// <summary>
        /// Tạo hệ mới từ trục, lưu thông số làm mặc định cho lần sau, cập nhật bảng tham số;
        /// có bề mặt thì hỏi chỗ đặt rồi vẽ mặt cắt luôn.
        /// </summary>
        static SectionSet Create(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSetDraft d)
        {
            // The UserException is caught by SetLoop and shown as status, and the window reopens.
            if (d.Axis == null) throw new UserException("Chưa có trục.");
            var s = SectionService.CreateFromAxis(doc, d.Set, d.Axis, d.AxisHandle);

            // LƯU làm THÔNG SỐ CÀI TRƯỚC cho lần tạo hệ tuyến sau.
            SettingsStore.Save(LastSetFile, SectionSetPreset.From("", s));

            SectionPlanCommands.RefreshParamTable(doc, s);
            if (d.DrawNow)
            {
                // Sections are drawn only when a before- or after-surface is set. Otherwise the
                // flow falls through to the plain created message.
                if (s.Before.Length > 0 || s.After.Length > 0)
                {
                    Say(ed, $"Đã tạo \"{s.Name}\": {s.Lines.Count} tuyến ({s.Lines[0].Name} … " +
                    $"{s.Lines[s.Lines.Count - 1].Name}) cách {s.Spacing:0.#} m" +
                    (s.EdgeSplit && s.HasBoundary ? ", chia theo biên (cạnh đầu / cuối của biên là tuyến)." :
                     s.AutoWidth && s.Before.Length > 0 && s.After.Length > 0 ? ", bề rộng tự động theo vùng đào / đắp." : "."));
                    var list = SurfaceStore.List(doc.Database);
                    Point3d place;
                    // PickPlace returns null when the user gives no location. The set still exists
                    // and the message tells them how to draw sections later.
                    if (SectionCommands.PickPlace(doc, ed, s, list) is Point3d op) place = op;
                    else { Say(ed, $"Đã tạo \"{s.Name}\", chưa vẽ mặt cắt — bấm nút \"Mặt cắt\" khi cần."); return s; }
                    SectionCommands.DrawAt(doc, ed, s, place, true, list);
                    return s;
                }
            }
            Say(ed, $"Đã tạo \"{s.Name}\": {s.Lines.Count} tuyến ({s.Lines[0].Name} … {s.Lines[s.Lines.Count - 1].Name}) " +
                $"cách {s.Spacing:0.#} m trên layer MC-TUYEN. " +
                "Tiếp theo: vẽ mặt cắt (nút \"Mặt cắt\" hoặc cửa sổ Hệ tuyến & mặt cắt).");
            return s;
        }

        /// <summary>
        /// Cập nhật tại chỗ: ghi thông số mới vào hệ, dựng lại tuyến từ trục (hệ không trục thì
        /// chỉ lưu), mặt cắt đã vẽ thì vẽ lại tại chỗ cũ.
        /// </summary>
        static SectionSet Update(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSetDraft d)
        {
            // The stored set is found by its old name (Editing), since the draft may hold a new
            // name.
            var s = SectionService.List(doc.Database).FirstOrDefault(x => x.Name == d.Editing)
                    ?? throw new UserException($"Không còn hệ \"{d.Editing}\" trong bản vẽ.");
            // trước dựng lại: mặt cắt đã vẽ tại vị trí lưu + bảng khối lượng có trên bản vẽ
            var hadFrames = s.Lines.Any(l => l.Frame != null)
                && (s.Origin != null && s.Origin.Length == 2);
            var origin = DrawHelper.TablePosition(doc.Database, "KL_BANG|" + SectionService.TableTitle(s));
            var hadTable = origin.HasValue;

            s.Scale = d.Set.Scale;
            s.Naming = d.Set.Naming.Clone();
            s.Before = d.Set.Before;
            s.After = d.Set.After;
            s.AutoWidth = d.Set.AutoWidth;
            // Layout fields are copied only when the set or the draft has an axis. A set of single
            // lines keeps its spacing, widths and stations.
            if (s.HasAxis || d.Axis != null)
            {
                s.Spacing = d.Set.Spacing;
                s.LeftWidth = d.Set.LeftWidth;
                s.RightWidth = d.Set.RightWidth;
                s.StationFrom = d.Set.StationFrom;
                s.StationTo = d.Set.StationTo;
                s.IncludeEnd = d.Set.IncludeEnd;
                s.AtVertices = d.Set.AtVertices;
                s.AxisReversed = d.Set.AxisReversed;
                s.BoundaryHandle = d.Set.BoundaryHandle;
                s.Boundary = d.Set.Boundary;
                s.EdgeSplit = d.Set.EdgeSplit;
                s.SplitHead = d.Set.SplitHead;
                s.SplitTail = d.Set.SplitTail;
                s.EdgeRingCount = d.Set.EdgeRingCount;
                // Trục mới trên cửa sổ → ghi handle và toạ độ trục mới vào hệ.
                if (d.Axis != null && d.AxisHandle != s.AxisHandle) { s.AxisHandle = d.AxisHandle; s.Axis = d.Axis.Select(p => new[] { p.X, p.Y }).ToList(); }
            }
            if (s.Name != d.Set.Name) SectionService.Rename(doc, s, d.Set.Name);

            string msg;
            if (s.HasAxis)
            {
                // Rebuild returns the names of lines that no longer exist after the rebuild, and
                // the message reports them.
                var missing = SectionService.Rebuild(doc, s);
                msg = $"\"{s.Name}\": dựng lại {s.Lines.Count} tuyến." +
                    (missing.Count > 0
                        ? $" Tuyến {string.Join(", ", missing)} không còn — kế hoạch vẽ trên mặt cắt của chúng đã bỏ."
                        : "");
            }
            else
            {
                // Hệ không trục: vẽ lại mặt bằng và lưu thông số.
                SectionService.DrawPlan(doc, s);
                SectionService.Save(doc.Database, s, null);
                msg = $"\"{s.Name}\": đã lưu thông số.";
            }

            SectionPlanCommands.RefreshParamTable(doc, s);

            // Vẽ lại mặt cắt TẠI CHỖ CŨ nếu trước đó đã vẽ.
            msg += Redraw(doc, ed, s, hadFrames, hadTable);

            Say(ed, msg);
            return s;
        }

        /// <summary>Vẽ lại mặt cắt TẠI CHỖ CŨ;
        /// trả chuỗi mô tả cho thanh trạng thái, "" nếu không vẽ lại.</summary>
        static string Redraw(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSet set,
            bool drawn, bool table)
        {
            // Returns an empty string when nothing was drawn or no origin is stored, so the
            // caller's message stays unchanged.
            if (!drawn || set.Origin == null || set.Origin.Length != 2) return "";
            var sources = SurfaceStore.List(doc.Database);
            if (sources.Count == 0) return " Bản vẽ không còn bề mặt — chưa vẽ lại mặt cắt.";
            // Sections are redrawn at the stored origin, and the volume table is redrawn only when
            // one existed before.
            SectionCommands.DrawAt(doc, ed, set, new Point3d(set.Origin[0], set.Origin[1], 0),
                table, sources);
            return " Mặt cắt đã vẽ lại tại chỗ cũ.";
        }

        /// <summary>
        /// Cửa sổ tuyến lẻ: mở lại sau mỗi lần thêm cho tới khi người dùng đóng.
        /// </summary>
        internal static void LooseLoop(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, string target)
        {
            // A given target overrides the set remembered from earlier. Passing null keeps the
            // last target, or an empty one.
            if (target != null) Loose.Target = target; // khởi động có chọn sẵn hệ
            Loose.Status = "";
            while (true)
            {
                var sets = SectionService.List(doc.Database);
                // Show returns false when the window is closed; that is the only way out of this
                // loop.
                if (!LooseLineDialog.Show(Loose, sets)) return; // Đóng cửa sổ
                try { Loose.Status = AddLoose(doc, ed, Loose); }
                catch (UserException ux) { Loose.Status = ux.Message; }
                Log.Info("Tuyến lẻ: " + Loose.Status);
            }
        }

        /// <summary>
        /// Turns a point from the current UCS into world coordinates. Every point picked for single
        /// lines goes through it before being stored.
        /// </summary>
        static Point3d W(Editor ed, Point3d p) => p.TransformBy(ed.CurrentUserCoordinateSystem);

        /// <summary>Thêm tuyến lẻ THEO THÔNG SỐ: vào hệ đã chọn, hoặc hệ MỚI tên đã nhập.</summary>
        static string AddLoose(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, LooseLineRequest r)
        {
            var sets = SectionService.List(doc.Database);
            // An empty Target means a new set with the name the user typed. Its scale is taken
            // from the first existing set, or 1000 when there is none.
            var set = r.Target.Length > 0
                ? sets.FirstOrDefault(s => s.Name == r.Target) ?? throw new UserException($"Không còn hệ \"{r.Target}\".")
                : SwellMemory.ApplyNew(new SectionSet { Name = r.NewGroup, Scale = sets.FirstOrDefault()?.Scale ?? 1000 });
            var added = new List<string>();
            string name = r.Name.Length > 0 ? r.Name : null;
            void Push(List<(double X, double Y)> pts, string handle = "")
            {
                // The two ends must differ by at least 0.001 in |dx| + |dy|. For example, (0,0) to
                // (0.0004, 0.0005) gives 0.0009 and is rejected.
                if (pts.Count < 2 || Math.Abs(pts[0].X - pts[pts.Count - 1].X) + Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 0.001)
                    throw new UserException("Tuyến cần 2 đầu khác nhau.");
                added.Add(SectionService.AddLine(doc, set, pts, handle, name).Name);
                // The typed name is used only for the first line. Later lines in the same run are
                // left for AddLine to name.
                name = null; // các đường sau tự đặt tên
                // Once a line is added, the target switches to this set, so the next run adds to
                // it instead of making another new set.
                r.Target = set.Name; // từ lần sau THÊM vào hệ vừa tạo
            }
            switch (r.Mode)
            {
                case LooseMode.TwoPoints:
                    do
                    {
                        // Enter is allowed only after at least one line has been added, so the
                        // first pick must be a point or a cancel.
                        var p1 = ed.GetPoint(new PromptPointOptions("\nĐiểm đầu TRÁI của tuyến" + (added.Count > 0 ? " tiếp theo <Enter = xong>" : "") + ": ")
                        { AllowNone = added.Count > 0 });
                        if (p1.Status != PromptStatus.OK) break;
                        var p2 = ed.GetPoint(new PromptPointOptions("\nĐiểm đầu PHẢI: ") { UseBasePoint = true, BasePoint = p1.Value });
                        if (p2.Status != PromptStatus.OK) break;
                        var a = W(ed, p1.Value); var b = W(ed, p2.Value);
                        Push(new List<(double X, double Y)> { (a.X, a.Y), (b.X, b.Y) });
                    } while (r.Repeat);
                    break;
                case LooseMode.Existing:
                    // Handles already used as lines in any set are collected, so the same polyline
                    // is never attached twice.
                    var known = sets.SelectMany(s => s.Lines).Select(l => l.Handle).Where(h => h.Length > 0).ToHashSet();
                    var filt = new SelectionFilter(new Autodesk.AutoCAD.DatabaseServices.TypedValue[]
                        { new Autodesk.AutoCAD.DatabaseServices.TypedValue((int)Autodesk.AutoCAD.DatabaseServices.DxfCode.Start, "LWPOLYLINE,POLYLINE,LINE") });
                    var psr = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn các polyline / line làm tuyến (vẽ từ đầu TRÁI sang PHẢI): " }, filt);
                    if (psr.Status == PromptStatus.OK)
                    {
                        var picks = new List<(List<(double X, double Y)> Pts, string Handle)>();
                        using (var t = doc.Database.TransactionManager.StartTransaction())
                        {
                            foreach (var id in psr.Value.GetObjectIds())
                            {
                                if (known.Contains(id.Handle.ToString())) continue; // đã là tuyến của một hệ
                                var pts = DrawHelper.Xy((Autodesk.AutoCAD.DatabaseServices.Entity)t.GetObject(id, OpenMode.ForRead), t);
                                if (pts != null && pts.Count >= 2) picks.Add((pts, id.Handle.ToString()));
                            }
                            t.Commit();
                        }
                        foreach (var (pts, handle) in picks) Push(pts, handle);
                        // The difference counts both objects that are already lines and objects
                        // whose points could not be read.
                        if (picks.Count < psr.Value.Count)
                            Log.Info($"Tuyến lẻ: bỏ {psr.Value.Count - picks.Count} đường đã là tuyến của hệ khác / không đọc được.");
                    }
                    break;
                case LooseMode.Coordinates:
                    // The line is built from the request's (Y1, X1) and (Y2, X2) pairs, in that
                    // order, as drawing X and Y.
                    Push(new List<(double X, double Y)> { (r.Y1, r.X1), (r.Y2, r.X2) });
                    break;
                case LooseMode.Perpendicular:
                    var perp = new PromptEntityOptions("\nChọn đường để dựng tuyến vuông góc (trục, mép tầng…): ");
                    perp.SetRejectMessage("\nChỉ chọn polyline, line, cung hoặc spline.");
                    // With exactMatch false, any class derived from Curve is accepted, including
                    // arcs and splines.
                    perp.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Curve), false);
                    var ent = ed.GetEntity(perp);
                    if (ent.Status == PromptStatus.OK)
                    {
                        Autodesk.AutoCAD.DatabaseServices.Curve master;
                        using (var t = doc.Database.TransactionManager.StartTransaction())
                        { master = (Autodesk.AutoCAD.DatabaseServices.Curve)((Autodesk.AutoCAD.Runtime.RXObject)t.GetObject(ent.ObjectId, OpenMode.ForRead)).Clone(); t.Commit(); }
                        using (master)
                            while (true)
                            {
                                var pp = ed.GetPoint(new PromptPointOptions("\nBấm điểm trên đường để đặt tuyến" + (added.Count > 0 ? " <Enter = xong>" : "") + ": ")
                                { AllowNone = added.Count > 0 });
                                if (pp.Status != PromptStatus.OK) break;
                                var on = master.GetClosestPointTo(W(ed, pp.Value), false);
                                var der = master.GetFirstDerivative(on);
                                double L = Math.Sqrt(der.X * der.X + der.Y * der.Y);
                                if (L < 1e-9) throw new UserException("Không xác định được hướng đường tại điểm bấm.");
                                // The left normal is (-dy, dx) divided by the length. For a
                                // tangent (1,0) at (100,50), with Left 20 and Right 30, the line
                                // runs from (100,70) to (100,20).
                                double nx = -der.Y / L, ny = der.X / L; // bên trái theo chiều đường
                                Push(new List<(double X, double Y)> { (on.X + nx * r.Left, on.Y + ny * r.Left), (on.X - nx * r.Right, on.Y - ny * r.Right) });
                                if (!r.Repeat) break;
                            }
                    }
                    break;
                case LooseMode.Parallel:
                    while (true)
                    {
                        var pick = new PromptEntityOptions("\nChọn tuyến gốc" + (added.Count > 0 ? " tiếp theo <Enter = xong>" : "") + ": ") { AllowNone = true };
                        pick.SetRejectMessage("\nChỉ chọn polyline hoặc line.");
                        foreach (var t in CurveTypes) pick.AddAllowedClass(t, true);
                        var sel = ed.GetEntity(pick);
                        if (sel.Status != PromptStatus.OK) break;
                        List<(double X, double Y)> pts;
                        using (var t = doc.Database.TransactionManager.StartTransaction())
                        { pts = DrawHelper.Xy((Autodesk.AutoCAD.DatabaseServices.Entity)t.GetObject(sel.ObjectId, OpenMode.ForRead), t); t.Commit(); }
                        if (pts == null || pts.Count < 2) throw new UserException("Đường chọn không đọc được.");
                        // hướng tuyến gốc theo đầu → cuối
                        double dx = pts[pts.Count - 1].X - pts[0].X, dy = pts[pts.Count - 1].Y - pts[0].Y;
                        double L = Math.Sqrt(dx * dx + dy * dy);
                        if (L <= 1e-6)
                        { Say(ed, "\n[ZALDELIA] Tuyến gốc phải có 2 đầu khác nhau (đường kín / đầu trùng cuối không làm tuyến gốc được) — chọn đường khác."); continue; }
                        var pk = ed.GetPoint("\nBấm một điểm về phía đặt tuyến mới: ");
                        if (pk.Status != PromptStatus.OK) break;
                        var w = W(ed, pk.Value);
                        // The side comes from the sign of the click's offset along the left
                        // normal. For a base line from (0,0) to (10,0), a click at y = -5 gives
                        // sign -1, and offset 15 moves every vertex to y = -15.
                        double nx = -dy / L, ny = dx / L; // pháp tuyến trái
                        double sign = (w.X - pts[0].X) * nx + (w.Y - pts[0].Y) * ny >= 0 ? 1 : -1;
                        // Every vertex moves by the same vector, so the new line copies the shape
                        // of the base line; it is not a true offset curve.
                        Push(pts.Select(p => (p.X + nx * sign * r.Offset, p.Y + ny * sign * r.Offset)).ToList());
                        if (!r.Repeat) break;
                    }
                    break;
            }
            if (added.Count == 0) return "Chưa thêm tuyến nào.";
            // Bảng tham số đã có trên bản vẽ ⇒ cập nhật tại chỗ.
            SectionPlanCommands.RefreshParamTable(doc, set);
            // Frames from earlier drawings remain; new lines have none until the sections are
            // drawn again.
            bool hadF = set.Lines.Any(l => l.Frame != null);
            var msg = $"Đã thêm tuyến {string.Join(", ", added)} vào \"{set.Name}\" ({set.Lines.Count} tuyến)." +
                (hadF ? " Hệ đã có mặt cắt — vẽ lại (\"Vẽ mặt cắt\") để có mặt cắt tuyến mới." : "");
            Say(ed, msg);
            return msg;
        }

        /// <summary>
        /// Cửa sổ "Quản lý hệ tuyến": mỗi lần cửa sổ trả về một hành động thì làm rồi mở lại;
        /// Đóng thì thoát.
        /// </summary>
        internal static void ManagerLoop(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, string select)
        {
            // Clearing the request through the property also stamps the database and time, but
            // with a null tag, so nothing is preselected later.
            Requested = null;
            string sel = select;
            string namesSel = null;
            // Flash holds a one-time message shown in the next window and cleared right after it
            // is displayed.
            string flash = "";
            int tab = 0;
            while (true)
            {
                var (rows, steps) = Rows(doc);
                var r = SectionManagerDialog.Show(rows, steps, sel, namesSel, tab, flash);
                flash = ""; // thông báo một lần
                // The selected set, tab and first selected line carry over to the next opening, so
                // the window reopens where the user left it.
                sel = r.SetName ?? sel;
                tab = r.Tab;
                var names = r.LineNames;
                namesSel = names.FirstOrDefault(); // lần sau mở lại trỏ tuyến vừa chọn
                if (r.Action == ManagerAction.Close) { OpenPitController.Instance.RefreshSections(doc); return; }
                try
                {
                    // The set is reread by name on every pass, so changes made by the previous
                    // action are always seen.
                    var set = sel == null ? null
                        : SectionService.List(doc.Database).FirstOrDefault(s => s.Name == sel);
                    switch (r.Action)
                    {
                        case ManagerAction.Surfaces:
                            OpenPitController.Instance.Create(doc);
                            break;
                        case ManagerAction.NewAxis:
                            var made = SetLoop(doc, ed, NewDraft(doc));
                            if (made == null) break;
                            sel = made.Name;
                            flash = $"Đã tạo \"{made.Name}\" ({made.Lines.Count} tuyến).";
                            break;
                        case ManagerAction.NewLoose:
                            // Clearing the target makes the single-line window start a new group.
                            // Any set it creates becomes the selection afterwards.
                            Loose.Target = "";
                            LooseLoop(doc, ed, null);
                            sel = Loose.Target.Length > 0 ? Loose.Target : sel;
                            break;
                        case ManagerAction.AddLine:
                            if (set != null) LooseLoop(doc, ed, set.Name);
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.EditSet:
                            if (set != null)
                            {
                                var draft = new SectionSetDraft
                                {
                                    Set = Clone(set), Editing = set.Name, DrawNow = false,
                                    Mode = set.HasBoundary ? SectionWidthMode.Boundary
                                        : set.AutoWidth ? SectionWidthMode.Auto : SectionWidthMode.Manual
                                };
                                // The axis is loaded only when AxisOf can supply one. Otherwise
                                // the draft has no axis, and Update keeps the axis-dependent
                                // fields as they are.
                                var ax = SectionService.AxisOf(doc.Database, set);
                                if (ax != null)
                                {
                                    draft.Axis = ax;
                                    draft.AxisHandle = set.AxisHandle;
                                }
                                var made2 = SetLoop(doc, ed, draft);
                                if (made2 == null) break;
                                sel = made2.Name;
                            }
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.RenameSet:
                            if (set != null)
                            {
                                var nm = DraneVik.Plugin.UI.InputDialog.Ask("ZALDELIA CAD - Đổi tên hệ tuyến", "Tên mới của hệ tuyến:", set.Name);
                                if (nm != null && nm.Trim() != set.Name)
                                {
                                    // Drawn state is captured before Rename, because the table is
                                    // found by a title computed from the set.
                                    var hadF = set.Lines.Any(l => l.Frame != null);
                                    var hadT = DrawHelper.TablePosition(doc.Database,
                                        "KL_BANG|" + SectionService.TableTitle(set)).HasValue;
                                    SectionService.Rename(doc, set, nm);
                                    sel = set.Name;
                                    flash = $"Đã đổi tên thành \"{set.Name}\"." + Redraw(doc, ed, set, hadF, hadT);
                                }
                            }
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.DeleteSet:
                            if (set != null)
                            {
                                bool yes = Dialogs.Ask($"Xóa hệ tuyến \"{set.Name}\" ({set.Lines.Count} tuyến) cùng mặt cắt, bảng, Layout tờ in của hệ?\n" +
                                                       "Polyline tuyến / trục do bạn vẽ giữ nguyên. Hoàn tác bằng lệnh U.", "ZALDELIA CAD - Xóa hệ tuyến", true, false);
                                if (yes)
                                {
                                    SectionService.DeleteSet(doc, set);
                                    flash = $"Đã xóa hệ \"{set.Name}\".";
                                    sel = null;
                                }
                            }
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.ZoomLine:
                            if (set != null)
                            {
                                Zoom(ed, (names.Count > 0 ? set.Lines.Where(l => names.Contains(l.Name)) : set.Lines).SelectMany(l => l.Points).ToList());
                                flash = "Đã phóng tới tuyến trên bản vẽ.";
                            }
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.ZoomSections:
                            if (set != null)
                            {
                                var frames = set.Lines.Where(l => l.Frame != null).Select(l => l.Frame).ToList();
                                if (frames.Count == 0) { flash = "Hệ chưa có mặt cắt vẽ bằng bản này."; break; }
                                // Each frame adds its corner at (X0, Y0) and its opposite corner
                                // at (X0 + W, Y0 - H), so the zoom covers every drawn section box.
                                Zoom(ed, frames.SelectMany(f => new[] { new[] { f.X0, f.Y0 }, new[] { f.X0 + f.W, f.Y0 - f.H } }).ToList());
                            }
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.DeleteLine:
                            if (set != null && names.Count > 0)
                            {
                                if (!Dialogs.Ask($"Bỏ {names.Count} tuyến ({string.Join(", ", names)}) khỏi \"{set.Name}\"?", "ZALDELIA CAD - Xóa tuyến", false, false))
                                    break;
                                flash = EditLines(doc, ed, set, s => s.Lines.RemoveAll(l => names.Contains(l.Name)),
                                    $"Đã bỏ tuyến {string.Join(", ", names)}.");
                            }
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.RenameLine:
                            if (set != null && names.Count == 1)
                            {
                                var nn = DraneVik.Plugin.UI.InputDialog.Ask("ZALDELIA CAD - Đổi tên tuyến", "Tên mới của tuyến " + names[0] + ":", names[0]);
                                // Cancel, a blank entry or the same name ends the action with no
                                // change. A name another line already uses raises a UserException.
                                if (nn == null || nn.Trim().Length == 0 || nn.Trim() == names[0]) break;
                                if (set.Lines.Any(l => l.Name == nn.Trim()))
                                    throw new UserException($"\"{set.Name}\" đã có tuyến \"{nn.Trim()}\".");
                                flash = EditLines(doc, ed, set,
                                    s => s.Lines.First(l => l.Name == names[0]).Name = nn.Trim(),
                                    $"Đã đổi tên tuyến {names[0]} thành {nn.Trim()}.");
                                namesSel = nn.Trim();
                            }
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.Renumber:
                            if (set != null)
                            {
                                if (!Dialogs.Ask($"Đánh số lại {set.Lines.Count} tuyến của \"{set.Name}\" theo thứ tự lý trình và cách đặt tên của hệ ({set.Naming.Sample(set.Spacing)})?", "ZALDELIA CAD - Đánh số lại", false, false))
                                    break;
                                flash = EditLines(doc, ed, set, s =>
                                {
                                    // Lines are ordered by station and named through NameAt.
                                    // Unique changes a name that is already in the used set, so no
                                    // two lines share a name after renumbering.
                                    var used = new System.Collections.Generic.HashSet<string>();
                                    var ordered = s.Lines.OrderBy(l => l.Station).ToList();
                                    for (int i = 0; i < ordered.Count; i++)
                                    {
                                        var nn = SectionNaming.Unique(s.Naming.NameAt(i, ordered[i].Station), used);
                                        used.Add(nn);
                                        ordered[i].Name = nn;
                                    }
                                }, "Đã đánh số lại các tuyến.");
                            }
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.Reverse:
                            if (set != null && names.Count > 0)
                                flash = Reverse(doc, ed, set, names);
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.DrawSections:
                            if (set != null) flash = SectionCommands.DrawFlow(doc, ed, set.Name) ?? "";
                            else flash = "Chưa có hệ tuyến — tạo hệ theo trục hoặc tuyến lẻ trước.";
                            break;
                        case ManagerAction.UpdateStale:
                            if (set != null) flash = SectionPlanCommands.UpdateSet(doc, set);
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.ParamTable:
                            if (set != null) flash = SectionPlanCommands.InsertParamTable(doc, ed, set) ?? "";
                            else flash = PickFirstText;
                            break;
                        case ManagerAction.PlanOnSection:
                            // chạy như lệnh riêng sau khi đóng cửa sổ
                            AcadCommand.Send("ZALDELIA_LT_KHMC");
                            return;
                        case ManagerAction.Volume:
                            AcadCommand.Send("ZALDELIA_LT_KHOILUONG");
                            return;
                        case ManagerAction.Guide:
                            DraneVik.Plugin.UI.GuideWindow.Open("Mặt cắt & khối lượng đào / đắp: từ đầu đến cuối");
                            break;
                        default:
                            flash = PickFirstText;
                            break;
                    }
                }
                catch (UserException ux) { flash = ux.Message; }
            }
        }

        /// <summary>
        /// Sửa danh sách tuyến: đồng bộ sửa tay trên bản vẽ, áp thay đổi, xóa polyline do ZALDELIA vẽ
        /// của các tuyến bị bỏ, rồi vẽ lại mặt bằng, lưu và vẽ lại mặt cắt tại chỗ cũ.
        /// </summary>
        static string EditLines(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSet set,
            System.Action<SectionSet> change, string done)
        {
            // 1) đồng bộ sửa tay trên bản vẽ
            SectionService.SyncLines(doc.Database, set);
            SectionService.SyncDesigns(doc.Database, set, null);
            // The drawn state is recorded before the change, because later steps may clear the
            // sheets and the redraw needs to know what existed.
            var hadFrames = set.Lines.Any(l => l.Frame != null);
            var origin = DrawHelper.TablePosition(doc.Database, "KL_BANG|" + SectionService.TableTitle(set));
            var hadTable = origin.HasValue;

            // 2) sửa, rồi xóa polyline tuyến bị bỏ (chỉ khi do ZALDELIA vẽ cho hệ này)
            var before = set.Lines.ToList();
            change(set);
            var plan = SectionService.PlanTag(set);
            var removed = before.Where(l => !set.Lines.Contains(l) && l.Handle.Length > 0)
                .Select(l => l.Handle).ToList();

            using (doc.LockDocument())
            using (var t = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var h in removed)
                    try
                    {
                        // Stored handles are hex strings, parsed as base 16 into a Handle.
                        var id = doc.Database.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(h, 16)), 0);
                        if (id.IsErased) continue;
                        // A polyline is erased only when its tag matches this set's plan tag, so
                        // lines drawn by the user are kept. Opening it ignores erased objects but
                        // still opens objects on locked layers.
                        if (t.GetObject(id, OpenMode.ForWrite, false, true) is Autodesk.AutoCAD.DatabaseServices.Entity e
                            && DrawHelper.TagOf(e) == plan) e.Erase();
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception) { }
                t.Commit();
            }

            // 3) hệ trắng ⇒ xoá hẳn, không để vỏ rỗng
            if (set.Lines.Count == 0)
            {
                SectionService.DeleteSet(doc, set);
                return done + " Hệ không còn tuyến nào — đã xóa hệ.";
            }

            // 4) xóa mặt cắt cũ trước khi vẽ lại
            if (hadFrames)
                using (doc.LockDocument()) SectionService.ClearSheets(doc.Database, set);

            // 5) vẽ lại mặt bằng, lưu, cập nhật bảng tham số, vẽ lại mặt cắt tại chỗ cũ
            SectionService.DrawPlan(doc, set);
            SectionService.Save(doc.Database, set, null);
            SectionPlanCommands.RefreshParamTable(doc, set);
            var msg = done + Redraw(doc, ed, set, hadFrames, hadTable);
            Say(ed, $"{set.Name}: {msg}");
            return msg;
        }

        /// <summary>Đảo chiều tuyến: điểm tuyến, kế hoạch và phần sửa tay đảo theo chiều dài tuyến.</summary>
        static string Reverse(Autodesk.AutoCAD.ApplicationServices.Document doc, Editor ed, SectionSet set, System.Collections.Generic.List<string> names)
        {
            // Polyline của người dùng không bị đụng tới — chỉ đảo tuyến do ZALDELIA vẽ.
            var plan = SectionService.PlanTag(set);
            // A line whose polyline still exists and was not drawn for this set is
            // skipped, and its points stay as they are.
            var skipped = set.Lines.Where(x => names.Contains(x.Name)
                    && DrawHelper.XyByHandle(doc.Database, x.Handle) != null && !IsPlan(doc.Database, x.Handle, plan))
                .Select(x => x.Name).ToList();
            return EditLines(doc, ed, set, s =>
            {
                foreach (var l in s.Lines.Where(x => names.Contains(x.Name)))
                {
                    if (skipped.Contains(l.Name)) continue;
                    double len = 0;
                    for (int i = 1; i < l.Points.Count; i++)
                        len += Math.Sqrt(Math.Pow(l.Points[i][0] - l.Points[i - 1][0], 2) + Math.Pow(l.Points[i][1] - l.Points[i - 1][1], 2));
                    l.Points.Reverse();
                    // Design offsets are mirrored along the line length and their order reversed.
                    // For a length of 100, points (0,5) and (30,7) become (70,7) and (100,5).
                    l.Design = l.Design.Select(p => new[] { len - p[0], p[1] }).Reverse().ToList();
                    // Edited segments are mirrored in the same way, with both each segment's
                    // points and the list of segments reversed.
                    l.Edited = l.Edited.ToDictionary(kv => kv.Key, kv => kv.Value.Select(seg => seg.Select(p => new[] { len - p[0], p[1] }).Reverse().ToList()).Reverse().ToList());
                    // The handle is cleared, so the line is no longer tied to its old polyline
                    // when the plan is redrawn.
                    l.Handle = "";
                }
            }, $"Đã đảo chiều tuyến {string.Join(", ", names.Except(skipped))}."
               + (skipped.Count > 0 ? $" Tuyến {string.Join(", ", skipped)} là polyline của bạn — đảo chiều polyline đó (lệnh REVERSE) rồi bấm Cập nhật MC." : ""));
        }

        /// <summary>Polyline còn tồn tại và là tuyến do ZALDELIA vẽ cho hệ (theo nhãn).</summary>
        static bool IsPlan(Autodesk.AutoCAD.DatabaseServices.Database db, string handle, string plan)
        {
            try
            {
                var id = db.GetObjectId(false, new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(handle, 16)), 0);
                using (var t = db.TransactionManager.StartOpenCloseTransaction())
                    return !id.IsErased && t.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity e && DrawHelper.TagOf(e) == plan;
            }
            catch (System.Exception) { return false; }
        }

        static void Zoom(Editor ed, List<double[]> pts)
        {
            if (pts.Count == 0) return;
            double minX = pts.Min(p => p[0]), minY = pts.Min(p => p[1]), maxX = pts.Max(p => p[0]), maxY = pts.Max(p => p[1]);
            // The pad is 10% of the larger extent, with a minimum of 10. For example, a 300 × 80
            // box gets a pad of 30.
            double pad = Math.Max(10, Math.Max(maxX - minX, maxY - minY) * 0.1);
            Features.Printing.ViewHelper.ZoomTo(ed, new Features.Printing.Logic.Rect2(minX - pad, minY - pad, maxX + pad, maxY + pad));
        }

        /// <summary>Trạng thái các hệ tuyến cho cửa sổ quản lý.</summary>
        static (List<ManagerSetRow> Rows, ManagerSteps Steps) Rows(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var db = doc.Database;
            var sets = SectionService.List(db);
            var sources = SurfaceStore.List(db);
            var ci = System.Globalization.CultureInfo.InvariantCulture;
            string Wf(double v) => v.ToString("0.#", ci);
            var rows = new List<ManagerSetRow>();
            int withTable = 0;
            foreach (var s in sets)
            {
                var plan = SectionService.PlanTag(s);
                var active = s.ActiveLines();
                var drawnCount = s.Lines.Count(l => l.Frame != null);
                string stale = "";
                {
                    var bs = s.Surfaces.Concat(new[] { s.Before, s.After, s.SeamRoof, s.SeamFloor,
                        s.PlanSurface, s.DesignSurface }
                        .Where(n => n.Length > 0)).Distinct().Where(n => n.Length > 0)
                        .Select(n => (n, SurfaceService.Get(doc, n))).ToList();
                    if (drawnCount > 0)
                    {
                        // Staleness is counted only when every surface can be resolved. If any is
                        // missing, the count is shown as a question mark.
                        if (bs.All(b => b.Item2 != null))
                        {
                            // The checksums are taken from the surfaces' TINs, and IsStale tests
                            // each drawn line against them.
                            var sums = SectionService.Checksums(bs.ToDictionary(b => b.n, b => b.Item2.Tin));
                            stale = s.Lines.Count(l => l.Frame != null && SectionService.IsStale(s, l, sums))
                                .ToString(ci);
                        }
                        else stale = "?";
                    }
                }
                bool table = DrawHelper.TablePosition(db, "KL_BANG|" + SectionService.TableTitle(s)).HasValue;
                if (table) withTable++;
                var axis = SectionService.AxisOf(db, s);
                double axLen = 0;
                if (axis != null)
                    for (int i = 1; i < axis.Count; i++)
                        axLen += Math.Sqrt(Math.Pow(axis[i].x - axis[i - 1].x, 2) + Math.Pow(axis[i].y - axis[i - 1].y, 2));
                // A colour of 0 or less falls back to ACI 7 for the row's colour swatch.
                short rc = s.Color > 0 ? s.Color : (short)7;
                var cv = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, rc).ColorValue;
                string brief = s.HasAxis
                    ? $"Hệ theo trục — trục {(axis == null ? "?" : $"{axis.Count} đỉnh, dài {axLen.ToString("#,##0.0", VolumeText.Num)} m")}"
                      + (s.AxisHandle.Length > 0 && DrawHelper.XyByHandle(db, s.AxisHandle) == null ? " (polyline trục đã xóa — dùng toạ độ lưu lúc tạo)" : "")
                      + (s.AxisReversed ? ", đảo chiều" : "") + "." + "\n"
                      + (s.EdgeSplit && s.HasBoundary
                         ? $"Chia theo biên ({s.Boundary.Count} đỉnh): cạnh đầu / cuối của biên là tuyến đầu / cuối, " +
                           $"tuyến giữa song song cách {Wf(s.Spacing)} m.\n"
                         : $"Khoảng cách {Wf(s.Spacing)} m · rộng trái {Wf(s.LeftWidth)} m / phải {Wf(s.RightWidth)} m · " +
                           $"lý trình {Wf(s.StationFrom)} … {(s.StationTo > 0 ? Wf(s.StationTo) : "cuối trục")}" +
                           (s.AtVertices ? " · có tuyến tại đỉnh gãy" : "") + ".\n")
                    : "Nhóm tuyến lẻ — lý trình suy từ vị trí các tuyến.\n";
                brief += $"Tên tuyến: {s.Naming.Sample(s.Spacing)} · tỷ lệ 1:{s.Scale:0} · {s.Lines.Count} tuyến.";
                var summary = drawnCount > 0
                    ? $"Đã vẽ {drawnCount} mặt cắt" + (s.Origin?.Length == 2 ? $" tại X = {s.Origin[0].ToString("0.#", ci)}, Y = {s.Origin[1].ToString("0.#", ci)}" : "")
                      + ".\nBề mặt: " + string.Join(", ", s.DrawnSurfaces())
                      + (s.Before.Length > 0 ? $" · đào / đắp: {s.Before} → {(s.After.Length > 0 ? s.After : "kế hoạch vẽ trên MC")}" : "")
                      + ".\n"
                      + (s.Sheet.Enabled
                         ? $"Tờ in: {s.Sheet.SheetCount} tờ {s.Sheet.Paper} {(s.Sheet.Portrait ? "đứng" : "ngang")}" + (s.Sheet.MakeLayout ? $", Layout \"{SectionSheetService.LayoutName(s.Name, 0)}\"…" : "") + ".\n"
                         : "Mặt cắt rời (chưa xếp tờ in).\n")
                      + $"Bảng khối lượng theo mặt cắt: {(table ? "có trên bản vẽ" : "chưa chèn")}."
                      + (stale == "?" ? " Mặt cắt cũ: chưa biết (bề mặt chưa dựng trong phiên này)."
                         : stale.Length > 0 && stale != "0"
                           ? $" {stale} mặt cắt đã cũ — bấm \"Cập nhật MC đã cũ\"." : "")
                      + (s.Only.Trim().Length > 0 ? $"\nChỉ vẽ tuyến: {s.Only} ({active.Count}/{s.Lines.Count})." : "")
                    : "Chưa vẽ mặt cắt. Bấm \"Vẽ mặt cắt…\".";
                var lines = s.Lines.OrderBy(l => l.Station).Select(l =>
                {
                    double len = 0;
                    for (int i = 1; i < l.Points.Count; i++)
                        len += Math.Sqrt(Math.Pow(l.Points[i][0] - l.Points[i - 1][0], 2) + Math.Pow(l.Points[i][1] - l.Points[i - 1][1], 2));
                    double bv = SectionPlan.Azimuth(l.Points[l.Points.Count - 1][0] - l.Points[0][0],
                        l.Points[l.Points.Count - 1][1] - l.Points[0][1]);
                    // The azimuth is split into degrees and rounded minutes. For example, 45.999°
                    // gives 45° and 60', which becomes 46°00'; 359.999° wraps to 0°00'.
                    int d = (int)Math.Floor(bv), m = (int)Math.Round((bv - d) * 60);
                    if (m == 60) { d = (d + 1) % 360; m = 0; }
                    return new ManagerLineRow
                    {
                        Name = l.Name,
                        Station = l.Station.ToString("0.##", ci),
                        Length = len.ToString("0.#", ci),
                        Azimuth = $"{d}°{m:00}'",
                        Drawn = l.Frame != null ? "✓" : active.Contains(l) ? "—" : "không vẽ",
                        Plan = (l.Design.Count >= 2 ? "✓" : "")
                             + (l.Edited.Count > 0 ? " sửa tay" : ""),
                        Source = l.Handle.Length == 0 ? ""
                                 : (IsPlan(db, l.Handle, plan) ? "ZALDELIA vẽ" : "polyline của bạn")
                    };
                }).ToList();
                rows.Add(new ManagerSetRow
                {
                    Name = s.Name,
                    Color = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(cv.R, cv.G, cv.B)),
                    Kind = s.HasAxis ? "theo trục" : "tuyến lẻ",
                    Count = s.Lines.Count,
                    Spacing = s.HasAxis ? Wf(s.Spacing) : "—",
                    Drawn = $"{drawnCount}/{active.Count}",
                    Stale = stale,
                    Params = brief,
                    Summary = summary,
                    HasAxis = s.HasAxis,
                    Lines = lines
                });
            }
            // The step counts are surfaces, sets, sets with any frame, lines with a design of at
            // least two points, and volume tables: tables found for these sets plus those
            // VolumeTables lists.
            var steps = new ManagerSteps(sources.Count, sets.Count, sets.Count(s => s.Lines.Any(l => l.Frame != null)),
                sets.Sum(s => s.Lines.Count(l => l.Design.Count >= 2)),
                withTable + VolumeTables.List(db).Count);
            return (rows, steps);
        }
    }
}
