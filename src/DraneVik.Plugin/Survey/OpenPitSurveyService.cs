/*
 * Runs the three open-pit survey commands: stake-out, blast-hole planning and movement monitoring,
 * and draws their results into the drawing. Each command loads or picks a project kept in the
 * drawing database and shows its dialog in a loop. Every time the dialog closes, the edited state
 * is saved. Pick actions read points or a polyline from the editor and then reopen the dialog. The
 * Insert action leaves the loop and places the dialog's sheet. Plan coordinates are stored
 * north-first as [N, E] pairs and swapped back to (X = E, Y = N) when drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey
{
    public static class OpenPitSurveyService
    {
        public const string HoleLayer = "TD-LO_KHOAN";
        public const string HoleLabelLayer = "TD-LO_KHOAN_SO";
        public const string VectorLayer = "TD-QUAN_TRAC";
        public const string StakeLayer = "TD-CAM_MOC";

        /// <summary>
        /// Shared controller: its Status line reports saves, and All is handed to the stake dialog.
        /// </summary>
        private static SurveyController C => SurveyController.Instance;

        // ---------------- Stake ----------------

        public static void Stake(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var db = doc.Database;
            // Only the first stored state is used, and it is always saved under the "LAST" key. A
            // fresh StakeState is used when nothing is stored yet.
            UI.StakeState st = DwgJsonStore.List<UI.StakeState>(db, StakeDict).FirstOrDefault() ?? new UI.StakeState();
            UI.StakeDialog d;
            UI.StakeAction a;
            while (true)
            {
                (a, d) = UI.StakeDialog.Show(st, C.All);
                if (d == null) return;
                st = d.State;
                // Saved before acting on the chosen button, so edits survive even when the user
                // then cancels a pick.
                DwgJsonStore.Save(db, StakeDict, "LAST", st);
                if (a == UI.StakeAction.Pick)
                {
                    // Numbering continues from the existing target count: with three targets, the
                    // next picked point becomes C4.
                    int n = st.Targets.Count;
                    while (true)
                    {
                        var pr = new PromptPointOptions($"\nĐiểm cần cắm thứ {n + 1} (Enter để xong): ") { AllowNone = true };
                        var res = doc.Editor.GetPoint(pr);
                        if (res.Status != PromptStatus.OK) break;
                        // GetPoint returns UCS coordinates, so the point is converted to world
                        // coordinates before it is stored.
                        var p = res.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                        n++;
                        // Row layout is name, N (Y), E (X), Z, and a trailing empty column. Z is
                        // left blank when it is effectively zero, so 2D picks carry no height.
                        st.Targets.Add(new[] { $"C{n}", p.Y.ToString("0.000", Inv), p.X.ToString("0.000", Inv),
                            Math.Abs(p.Z) > 1e-9 ? p.Z.ToString("0.000", Inv) : "", "" });
                    }
                    DwgJsonStore.Save(db, StakeDict, "LAST", st);
                    continue;
                }
                // Any action other than Pick or Insert ends the command without placing a sheet.
                if (a != UI.StakeAction.Insert) return;
                break;
            }
            SheetWriter.InsertAsk(doc, $"YẾU TỐ CẮM MỐC · NGÀY {DateTime.Today:dd.MM.yyyy}", d.Sheet,
                DraneVik.Plugin.Features.OpenPit.VolumeCheckService.LoadSigners(), StakeLayer);
        }

        private const string StakeDict = "ZALDELIA_TD_CAMMOC";

        // ---------------- Blast ----------------

        public static Func<NE, double?> SurfaceZ(Autodesk.AutoCAD.ApplicationServices.Document doc, string name)
        {
            // Returns null when no stored surface has that name. Otherwise the returned function
            // yields null for points the TIN cannot interpolate, for example outside its extent.
            var def = SurfaceStore.List(doc.Database).FirstOrDefault(d => d.Name == name);
            if (def == null) return null;
            var tin = SurfaceService.GetOrBuild(doc, def).Tin;
            return p => tin.TryGetZ(p.E, p.N, out double z) ? (double?)z : null;
        }

        public static void Blast(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var db = doc.Database;
            BlastProject p = ProjectPicker.Pick(doc, SurveyStore.ListBlast(db), x => x.Name, x => x.Saved,
                n => new BlastProject { Name = n }, "Bãi nổ");
            if (p == null) return;
            var names = SurfaceStore.List(db).Select(d => d.Name).ToList();
            UI.BlastDialog d;
            UI.BlastAction a;
            while (true)
            {
                (a, d) = UI.BlastDialog.Show(doc, p, names, n => SurfaceZ(doc, n));
                if (d == null) return;
                p = d.Result;
                // The timestamp is refreshed on every dialog close. OldName lets the store replace
                // the entry when the project was renamed in the dialog.
                p.Saved = DateTime.Now;
                SurveyStore.SaveBlast(db, p, d.OldName);
                if (a == UI.BlastAction.Insert) break;
                if (a == UI.BlastAction.PickBoundary)
                {
                    var pe = new PromptEntityOptions("\nChọn polyline kín biên bãi nổ: ");
                    pe.SetRejectMessage("\nChỉ chọn polyline.");
                    pe.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), false);
                    var r = doc.Editor.GetEntity(pe);
                    if (r.Status == PromptStatus.OK)
                    {
                        using var tr = db.TransactionManager.StartOpenCloseTransaction();
                        var pl = (Autodesk.AutoCAD.DatabaseServices.Polyline)tr.GetObject(r.ObjectId, OpenMode.ForRead);
                        // Only vertex positions are read, so arc bulges are flattened to straight
                        // chords. Vertices are stored as [Y, X], matching the north-first layout.
                        p.Boundary = Enumerable.Range(0, pl.NumberOfVertices)
                            .Select(i => pl.GetPoint2dAt(i)).Select(q => new[] { q.Y, q.X }).ToList();
                        tr.Commit();
                        // A null old name is passed because the name cannot change during a pick.
                        SurveyStore.SaveBlast(db, p, null);
                    }
                    continue;
                }
                if (a == UI.BlastAction.PickFront)
                {
                    var p1 = doc.Editor.GetPoint("\nMép tầng — điểm đầu: ");
                    if (p1.Status != PromptStatus.OK) continue;
                    var pr2 = new PromptPointOptions("\nMép tầng — điểm cuối (hướng hàng lỗ): ")
                        { UseBasePoint = true, BasePoint = p1.Value };
                    var p2 = doc.Editor.GetPoint(pr2);
                    if (p2.Status != PromptStatus.OK) continue;
                    var u1 = p1.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    var u2 = p2.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
                    p.FrontA = new[] { u1.Y, u1.X }; p.FrontB = new[] { u2.Y, u2.X };
                    SurveyStore.SaveBlast(db, p, null);
                    continue;
                }
                // Reached by any action other than Insert or a pick; the project is already saved
                // above.
                C.Status = "Đã lưu bãi nổ \"" + p.Name + "\".";
                return;
            }
            SheetWriter.InsertAsk(doc, $"MẠNG LỖ KHOAN NỔ MÌN · NGÀY {DateTime.Today:dd.MM.yyyy}", d.Sheet,
                DraneVik.Plugin.Features.OpenPit.VolumeCheckService.LoadSigners(), HoleLayer);
        }

        public static int DrawHoles(Database db, BlastProject p, System.Collections.Generic.IReadOnlyList<BlastHole> holes)
        {
            // The group handle comes from the trimmed, upper-cased project name. Redrawing the
            // same project therefore clears its previous entities first, and names differing only
            // in case or padding share one drawing.
            string handle = "TD:NO:" + p.Name.Trim().ToUpperInvariant();
            DrawHelper.Clear(db, handle);
            var set = SurveySettings.Load();
            using var dh = new DrawHelper(db, handle);
            dh.Layer(HoleLayer, 30, LineWeight.ByLineWeightDefault);
            dh.Layer(HoleLabelLayer, 7, LineWeight.ByLineWeightDefault);
            // Labels are 70% of the configured text height. The name sits just above the hole and
            // the length below it, both offset right by 0.35 of the symbol size.
            double sym = set.SymbolSize, txt = set.TextHeight * 0.7;
            var sm = MapSymbols.Find("lo_no");
            foreach (var h in holes)
            {
                // The point carries the collar elevation, or 0 when the hole has none.
                dh.Add(new DBPoint(new Point3d(h.Pos.E, h.Pos.N, h.CollarZ ?? 0)), HoleLayer);
                SymbolDrawer.Draw(dh, sm, h.Pos, sym, HoleLayer);
                dh.Text(h.Name, h.Pos.E + sym * 0.35, h.Pos.N + txt * 0.2, txt, HoleLabelLayer);
                if (h.Length is double l)
                    dh.Text(l.ToString("0.0", Inv), h.Pos.E + sym * 0.35, h.Pos.N - txt * 1.2, txt, HoleLabelLayer);
            }
            if (p.Boundary.Count >= 3)
                dh.Poly(p.Boundary.Select(q => (q[1], q[0])), HoleLayer, true);
            dh.Commit();
            return holes.Count;
        }

        // ---------------- Monitor ----------------

        public static void Monitor(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            var db = doc.Database;
            MonitorProject p = ProjectPicker.Pick(doc, SurveyStore.ListMonitor(db), x => x.Name, x => x.Saved,
                n => new MonitorProject { Name = n }, "Tuyến quan trắc");
            if (p == null) return;
            // Unlike the stake and blast commands, this dialog is shown only once, with no pick
            // loop.
            var (a, d) = UI.MonitorDialog.Show(doc, p);
            if (d == null) return;
            p = d.Result; p.Saved = DateTime.Now;
            SurveyStore.SaveMonitor(db, p, d.OldName);
            if (a == UI.MonitorAction.Insert)
                SheetWriter.InsertAsk(doc, $"QUAN TRẮC DỊCH CHUYỂN · NGÀY {DateTime.Today:dd.MM.yyyy}", d.Sheet,
                    DraneVik.Plugin.Features.OpenPit.VolumeCheckService.LoadSigners(), VectorLayer);
            else C.Status = "Đã lưu quan trắc \"" + p.Name + "\".";
        }

        public static int DrawVectors(Database db, MonitorProject p, MonResult r, SurveySettings st)
        {
            string handle = "TD:QT:" + p.Name.Trim().ToUpperInvariant();
            DrawHelper.Clear(db, handle);
            using var dh = new DrawHelper(db, handle);
            dh.Layer(VectorLayer, 3, LineWeight.ByLineWeightDefault);
            double txt = st.TextHeight * 0.8, sym = st.SymbolSize;
            // Epochs are sorted by date so the polyline follows the observation order over time.
            var epochs = p.Epochs.OrderBy(e => e.Date).ToList();
            int n = 0;
            // Rows are grouped by point. The last row of each group supplies the fixed flag,
            // level, total displacement and velocity used for color and label.
            foreach (var g in r.Rows.GroupBy(x => x.Point))
            {
                // The origin is the point's earliest observation in any epoch. Points with no
                // observation at all are skipped and not counted.
                var first = epochs.Select(e => e.Obs.FirstOrDefault(o => string.Equals(o.Point, g.Key, StringComparison.OrdinalIgnoreCase)))
                    .FirstOrDefault(o => o != null);
                if (first == null) continue;
                var last = g.Last();
                // AutoCAD color index: fixed points use 7, level 1 uses 2, level 2 uses 1, and any
                // other level uses 3.
                short color = last.Fixed ? (short)7 : (last.Level == 1 ? (short)2 : last.Level == 2 ? (short)1 : (short)3);
                var origin = new NE(first.N, first.E);
                var pts = new System.Collections.Generic.List<(double, double)> { (origin.E, origin.N) };
                foreach (var e in epochs)
                {
                    var o2 = e.Obs.FirstOrDefault(o => string.Equals(o.Point, g.Key, StringComparison.OrdinalIgnoreCase));
                    if (o2 == null || ReferenceEquals(o2, first)) continue;
                    // Offsets from the origin are scaled by the exaggeration. With origin E =
                    // 1000, a later E = 1000.012 and exaggeration 500, the vertex lands at E =
                    // 1006.
                    pts.Add((origin.E + (o2.E - origin.E) * p.Exaggeration, origin.N + (o2.N - origin.N) * p.Exaggeration));
                }
                SymbolDrawer.Draw(dh, MapSymbols.Find("moc_qt"), origin, sym, VectorLayer, color);
                // Fixed points and points with only one position get just the symbol, with no
                // vector.
                if (pts.Count >= 2 && !last.Fixed)
                {
                    dh.Poly(pts, VectorLayer, color: color);
                    var (x1, y1) = pts[pts.Count - 2]; var (x2, y2) = pts[pts.Count - 1];
                    // Atan2(dx, dy) gives a bearing measured clockwise from north, matching the
                    // sine and cosine order used for the arrow barbs.
                    double ang = Math.Atan2(x2 - x1, y2 - y1);
                    double a = sym * 0.6;
                    // The arrowhead is skipped when the last segment has zero length, since its
                    // direction is undefined.
                    if (Math.Abs(x2 - x1) + Math.Abs(y2 - y1) > 1e-9)
                        dh.Poly(new[]
                        {
                            (x2 - a * Math.Sin(ang - 0.4), y2 - a * Math.Cos(ang - 0.4)),
                            (x2, y2),
                            (x2 - a * Math.Sin(ang + 0.4), y2 - a * Math.Cos(ang + 0.4))
                        }, VectorLayer, color: color);
                }
                // A NaN velocity is shown as a dash instead of the text NaN.
                string rateStr = double.IsNaN(last.Velocity) ? "—" : last.Velocity.ToString("0.0", CultureInfo.InvariantCulture);
                dh.Text($"{g.Key}  b = {last.TotalB:0} mm  V = {rateStr} mm/ngđ", origin.E + sym * 0.6, origin.N - txt * 1.5, txt, VectorLayer, color: color);
                n++;
            }
            dh.Commit();
            return n;
        }

        /// <summary>
        /// The invariant culture keeps a dot as the decimal separator in stored and drawn numbers,
        /// whatever the system locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
