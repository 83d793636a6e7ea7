/*
 * Runs the haul-road commands. Each command picks a stored design with RoadService.Pick,
 * recomputes it through Compute (which also saves the record), then draws, exports or edits one
 * product and reports to the command line. Drawn products remember their insertion point in the
 * design's Placed dictionary under the keys "plan", "profile", "cross", "curves", "stakes",
 * "volume" and "3d". Redraw repaints only keys that are present, so an edit is always followed by
 * Compute and then Redraw. Draw3d turns the computed road into 3D polylines, stores a composite
 * surface over a chosen base surface, and can build it to get surface-to-surface volumes. The red
 * line (the PVI list) can come from a polyline drawn inside the profile frame or from the Z values
 * of a 3D axis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.MineRoad.Logic;
using DraneVik.Plugin.Features.MineRoad.UI;
using DraneVik.Plugin.Features.Survey;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.MineRoad
{
    /// <summary>
    /// Stateless command host: every command works on the RoadDesign it picks and keeps nothing
    /// between calls.
    /// </summary>
    public class RoadCommands
    {
        /// <summary>
        /// Used both as the command name and inside the note written on the resulting surface
        /// definition.
        /// </summary>
        public const string Command3d = "ZALDELIA_DM_3D";
        /// <summary>
        /// Layer for the road's 3D edge lines. A design named "A/B" gives "DM-3D-A_B". Together
        /// with Layer3dData, this layer pair is how a composite surface is recognised as belonging
        /// to this road.
        /// </summary>
        public static string Layer3d(RoadDesign d) => "DM-3D-" + LayerSafe(d.Name);
        public static string Layer3dData(RoadDesign d) => "DM-3D_MC-" + LayerSafe(d.Name);
        /// <summary>
        /// Replaces every character found in the given set with '_', then trims the ends. For
        /// example "Tuyen 1:2" becomes "Tuyen 1_2". Length is not checked, and an empty name leaves
        /// only the prefix.
        /// </summary>
        static string LayerSafe(string s)
        {
            return new string(s.Select(c => "<>/\\\":;?*|,=`".Contains(c) ? '_' : c).ToArray()).Trim();
        }

        /// <summary>
        /// AutoCAD colour index for each kind of 3D line. Any kind not listed falls back to 8, the
        /// same as Shoulder.
        /// </summary>
        static short Color3d(Road3dKind k) => k switch
        {
            Road3dKind.Axis => 1, Road3dKind.Lane => 7, Road3dKind.Shoulder => 8,
            Road3dKind.Ditch => 5, Road3dKind.Berm => 30, Road3dKind.SlopeStart => 3,
            Road3dKind.Catch => 6, _ => 8,
        };

        [CommandMethod("ZALDELIA_DM_3D")]
        public void Road3dCommand() => CommandGuard.Run(Command3d, (doc, ed) =>
        {
            // Returns null when the user cancels, and the command then ends with no change.
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            string own = Layer3d(d);
            // Surfaces that already use this road's 3D line layer as a breakline layer are left
            // out. This keeps the road's own result surface from being offered as its base.
            var surfaces = SurfaceStore.List(doc.Database)
                .Where(x => !x.BreaklineLayers.Contains(own)).Select(x => x.Name).ToList();
            // At least one surface is required, because the 3D road is always merged onto a base
            // surface.
            if (surfaces.Count == 0) throw new UserException(
                "Bản vẽ chưa có bề mặt — tạo bề mặt địa hình trước (ZALDELIA_LT_TAO).");
            // On first use the base defaults to the road's own ground surface when the ground
            // comes from a surface that still exists. Otherwise it is the first surface in the
            // list.
            var s0 = d.Three ?? new Road3dSettings { Base = d.Ground == GroundKind.Surface && surfaces.Contains(d.Surface)
                    ? d.Surface : surfaces[0] };
            string current = s0.EffectiveName(d.Name);
            // The dialog is offered every base except the current result name. It returns null on
            // cancel, and stored settings stay untouched.
            var s = Road3dDialog.Show(d.Name, s0, surfaces.Where(n => n != current).ToList());
            if (s == null) return;
            // The road is computed before the new settings are assigned, so a failed computation
            // leaves d.Three as it was. Draw3d later saves the design together with the new
            // settings.
            var r = Compute(doc, d).Result;
            d.Three = s;
            // build = true also builds the composite surface and computes volumes; Redraw passes
            // false.
            var report = Draw3d(doc, r, true);
            ed.WriteMessage("\n[ZALDELIA] " + report.Message);
            foreach (var note in report.Notes) ed.WriteMessage("\n      ⚠ " + note);
            ed.WriteMessage("\n");
        });

        // The 3D pipeline — command and redraw share it. The resulting surface is a composite
        // of its base ("Mặt đường + Đường mỏ") with the road's layers as breaklines.
        internal static Road3dReport Draw3d(Document doc, RoadResult r, bool build)
        {
            var d = r.Design;
            // Redraw catches this UserException and prints it, so a road never sent to 3D does not
            // stop a redraw.
            var s = d.Three ?? throw new UserException(d.Name + " chưa đưa ra 3D — bấm \"Đường 3D\" (ZALDELIA_DM_3D).");
            var db = doc.Database;
            var defs = SurfaceStore.List(db);
            // The base surface named in the settings must still exist in the drawing's surface
            // store.
            var comp = defs.FirstOrDefault(x => x.Name == s.Base)
                ?? throw new UserException(d.Name + ": không có bề mặt nền \"" + s.Base +
                    "\" — bấm \"Đường 3D\" chọn lại nền.");
            string name = s.EffectiveName(d.Name);
            if (name == comp.Name)
                throw new UserException("Tên bề mặt kết quả trùng bề mặt nền — đặt tên khác.");
            string lines = Layer3d(d), data = Layer3dData(d);
            // The result name must be free or already this road's composite.
            var own = defs.FirstOrDefault(x => x.Name == name);
            // An existing surface under the result name is reused only if it is composite, has
            // exactly the breakline layers [lines, data] in that order, and has no point layers.
            // Anything else means the name belongs to another surface, and the command refuses to
            // overwrite it.
            if (own != null && (!own.IsComposite
                || !own.BreaklineLayers.SequenceEqual(new[] { lines, data }) || own.PointLayers.Count > 0))
                throw new UserException("Đã có bề mặt \"" + name + "\" không phải bề mặt đường 3D của " +
                    d.Name + " — đặt tên bề mặt kết quả khác.");
            // The base chain must not lead back to the result.
            if (BaseChainHas(defs, comp, name))
                throw new UserException("Bề mặt nền \"" + comp.Name + "\" lại dựng từ \"" + name +
                    "\" — chọn nền khác.");
            // The base TIN may come from the surface service's cache. An empty TIN is rejected,
            // because sampling needs triangles.
            var baseTin = SurfaceService.GetOrBuild(doc, comp).Tin;
            if (baseTin.TriangleCount == 0)
                throw new UserException("Bề mặt nền \"" + comp.Name + "\" chưa có tam giác.");
            // The builder gets a callback that samples the base TIN along a given line, plus the
            // rib spacing s.Step. It returns the edge lines, the cross-section ribs, the closed
            // outline and notes.
            var built = Road3d.Build(r, line => ProfileSampler.Sample(baseTin, line), s.Step);
            // Records the checksum of the base TIN this build used. BaseStamp recomputes the same
            // checksum later, so a changed base can be detected.
            s.BaseStamp = SectionPlan.TinChecksum(baseTin);
            // Every 3D entity of this road carries this tag. The old set is found by it and
            // replaced as a whole.
            string tag = RoadService.Tag(d, "3d");
            string boundaryHandle = "";
            using (doc.LockDocument())
            {
                // Old entities are collected before drawing and erased only after the new ones are
                // committed. If drawing throws, the previous 3D lines remain.
                var old = DrawHelper.Collect(db, t => t == tag);
                // A data layer that already exists keeps its on/off state; a new one starts off.
                bool pinned;
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // pinned records whether the data layer existed before this run. Only a newly
                    // created data layer is switched off below.
                    pinned = ((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead)).Has(data);
                    tr.Commit();
                }
                using (var dh = new DrawHelper(db, tag))
                {
                    dh.Layer(lines, 7, LineWeight.ByLineWeightDefault);
                    dh.Layer(data, 8, LineWeight.ByLineWeightDefault);
                    // Edge lines go on the lines layer, coloured by kind. Ribs go on the data
                    // layer, but only those at indices 1 to Count-2, so the end ribs are never
                    // drawn and fewer than three ribs draw none.
                    foreach (var ln in built.Lines)
                        dh.Add(Poly3d(ln.Points, false), lines, Color3d(ln.Kind));
                    // The interior cross-section ribs.
                    for (int i = 1; i < built.Ribs.Count - 1; i++)
                        dh.Add(Poly3d(built.Ribs[i].Points, false), data);
                    // The outline becomes a closed polyline whose handle is stored as the surface
                    // boundary. With fewer than 3 points no boundary is drawn and the handle stays
                    // empty.
                    if (built.Outline.Count >= 3)
                        boundaryHandle = dh.Add(Poly3d(built.Outline, true), data).Handle.ToString();
                    // A data layer that is the current layer is not turned off, even when it was
                    // just created.
                    if (!pinned)
                    {
                        var lt = (LayerTable)dh.Tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        if (lt.Has(data) && db.Clayer != lt[data])
                            ((LayerTableRecord)dh.Tr.GetObject(lt[data], OpenMode.ForWrite)).IsOff = true;
                    }
                    dh.Commit();
                }
                // Runs after the commit, so tags of the new entities never collide with the ones
                // being erased.
                DrawHelper.Erase(db, old);
            }
            // Save composite definition + command state.
            var def = own?.Clone() ?? new SurfaceDefinition
            {
                Name = name, ContourInterval = comp.ContourInterval, MajorEvery = comp.MajorEvery,
                TextHeight = comp.TextHeight, MapScale = comp.MapScale,
                ContourSmoothing = comp.ContourSmoothing,
            };
            // Cloning keeps display settings the user set on an existing result surface. A new one
            // copies contour interval, text height, scale and smoothing from the base. The fields
            // set from here on are overwritten on every run.
            def.PointLayers = new List<string>();
            def.BreaklineLayers = new List<string> { lines, data };
            def.BoundaryHandle = boundaryHandle;
            def.ComposeBase = comp.Name;
            // Both mode is also what the volume calculation below passes to ExactVolume.
            def.ComposeMode = ComposeMode.Both;
            def.CheckBreaklines = false;
            // Invariant formatting keeps the step's decimal separator independent of the machine's
            // culture.
            def.Note = FormattableString.Invariant($"{Command3d}: {d.Name} ghép lên \"{comp.Name}\", bước rải {s.Step:0.##} m");
            def.Updated = DateTime.Now;
            // Any other unused composite over this road's breaklines goes too.
            var stale = defs.Where(o => o.Name != name && o.IsComposite
                && o.BreaklineLayers.SequenceEqual(new[] { lines, data })
                && !defs.Any(u => u.ComposeBase == o.Name))
                .Select(o => o.Name).ToList();
            using (doc.LockDocument())
            {
                // Stale surfaces are other composites over this road's exact layer pair that no
                // surface uses as its ComposeBase. They are removed from the store and from the
                // cache before the current definition is saved.
                foreach (var st in stale)
                {
                    SurfaceStore.Delete(db, st);
                    SurfaceService.Forget(doc, st);
                }
                SurfaceStore.Save(db, def);
                // Only the presence of the "3d" key matters, as Redraw and BaseStamp show. The
                // zero pair keeps the stored value the same length as the other placement entries.
                d.Placed["3d"] = new double[2];
                RoadService.Save(db, d);
            }
            // Dropping the cached result forces the next GetOrBuild or Build to use the new
            // breaklines and boundary.
            SurfaceService.Forget(doc, name);
            var notes = new List<string>(built.Notes);
            if (stale.Count > 0) notes.Add("Đã bỏ bề mặt kết quả cũ của " + d.Name + ": " +
                string.Join(", ", stale.Select(n => "\"" + n + "\"")) + ".");
            // In redraw mode the surface is not built, so triangle count and volumes are reported
            // as 0. The message says the surface is rebuilt when it is used.
            if (!build) return new Road3dReport(name, comp.Name, built.Lines.Count, built.Ribs.Count, 0, 0, 0, notes,
                string.Format("{0}: vẽ lại {1} đường 3D ({2} mặt cắt) — bề mặt \"{3}\" dựng lại khi dùng.",
                    d.Name, built.Lines.Count, built.Ribs.Count, name));
            // Builds the composite. When the build exposes the road's own design TIN, cut and fill
            // come from ExactVolume of design against base. Otherwise the whole built TIN is
            // compared with the base TIN.
            var built_ = SurfaceService.Build(doc, def);
            notes.AddRange(built_.Result.Warnings);
            // The volume against the plain base.
            var vol = built_.DesignTin != null
                ? SurfaceComposite.ExactVolume(baseTin, built_.DesignTin, ComposeMode.Both)
                : TinTinVolume.Compute(baseTin, built_.Tin);
            using (doc.LockDocument())
            {
                // Pre-fills the last volume request so the volume command opens with Before set to
                // the base and After set to the result.
                var req = VolumeService.LoadLast(db);
                req.Before = comp.Name;
                req.After = name;
                VolumeService.SaveLast(db, req);
            }
            // Lets the open-pit panel pick up the new or changed surface.
            OpenPitController.Instance.Refresh(doc);
            // The per-stake cut/fill comparison is added only when the 3D base is the same surface
            // the road's sections were computed on. Otherwise the message warns that the two
            // figures use different ground.
            string cut = (d.Ground == GroundKind.Surface && d.Surface == comp.Name)
                ? string.Format(" Đối chiếu bảng đào đắp theo cọc (trung bình mặt cắt cách {0:0.#} m): đào nền + rãnh {1} m³, ",
                    d.StakeStep, VolumeService.N(r.Volume.Cut + r.Volume.Ditch)) +
                  "đắp nền + bờ an toàn " + VolumeService.N(r.Volume.Fill + r.Volume.Berm) +
                  " m³ (bề mặt tính tới mặt đường hoàn thiện, không trừ áo đường / bóc hữu cơ)."
                : " Nền khác địa hình của tuyến (\"" + d.Surface +
                  "\"): trắc dọc / bảng đào đắp theo cọc vẫn tính theo địa hình của tuyến.";
            // The data layer is described as already off, although a pre-existing data layer keeps
            // whatever state it had.
            string msg = string.Format("{0} ra 3D: {1} đường 3D (layer {2}), {3} mặt cắt rải bước {4:0.##} m (layer {5}, tắt sẵn). ",
                    d.Name, built.Lines.Count, lines, built.Ribs.Count, s.Step, data) +
                "Bề mặt \"" + name + "\" = \"" + comp.Name + "\" ghép mặt đường, " +
                VolumeService.N(built_.Tin.TriangleCount) + " tam giác.\n" +
                "[ZALDELIA] Khối lượng theo bề mặt (TIN chồng TIN): đào " +
                VolumeService.N(vol.Cut) + " m³, đắp " + VolumeService.N(vol.Fill) + " m³." + cut +
                "\n[ZALDELIA] Khối lượng (ZALDELIA_LT_KHOILUONG) đã chọn sẵn Trước = \"" + comp.Name +
                "\", Sau = \"" + name + "\".";
            // The full message is also written to the log for later checking.
            Log.Info("ZALDELIA_DM_3D " + msg);
            return new Road3dReport(name, comp.Name, built.Lines.Count, built.Ribs.Count,
                built_.Tin.TriangleCount, vol.Cut, vol.Fill, notes, msg);
        }

        /// <summary>
        /// Builds a simple (non-spline) 3D polyline from the builder's points. closed = true adds
        /// the closing segment.
        /// </summary>
        static Polyline3d Poly3d(IEnumerable<P3> pts, bool closed)
        {
            return new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(
                pts.Select(p => new Point3d(p.X, p.Y, p.Z)).ToArray()), closed);
        }

        /// <summary>
        /// Follows ComposeBase links from start. The walk stops at a non-composite surface, at a
        /// base name not in defs, or at a name already visited, so a loop cannot hang it. It
        /// returns true as soon as any link's base is name. Example: start A over B, B over R, with
        /// name R, gives true.
        /// </summary>
        static bool BaseChainHas(IReadOnlyList<SurfaceDefinition> defs, SurfaceDefinition start, string name)
        {
            var seen = new HashSet<string>();
            for (var c = start; c != null && c.IsComposite && seen.Add(c.Name);
                 c = defs.FirstOrDefault(x => x.Name == c.ComposeBase))
                if (c.ComposeBase == name) return true;
            return false;
        }

        // Dependency stamp: TIN checksum of the road's 3D base surface; empty when not built.
        internal static string BaseStamp(Document doc, RoadDesign d)
        {
            // Returns an empty stamp when the road has no 3D settings or was never sent to 3D,
            // when its base is gone, or when building the base fails. Any exception is turned into
            // an empty stamp.
            var s = d.Three;
            if (s == null || !d.Placed.ContainsKey("3d")) return "";
            var bd = SurfaceStore.List(doc.Database).FirstOrDefault(x => x.Name == s.Base);
            if (bd == null) return "";
            try { return SectionPlan.TinChecksum(SurfaceService.GetOrBuild(doc, bd).Tin); }
            catch (System.Exception) { return ""; }
        }

        // ---- helpers --------------------------------------------------------

        static RoadService.Computed Compute(Document doc, RoadDesign d)
        {
            // Saving right after computing keeps the stored record in step with the design passed
            // in, including anything the computation set on it.
            var c = RoadService.Compute(doc, d);
            using (doc.LockDocument()) RoadService.Save(doc.Database, d);
            return c;
        }

        /// <summary>
        /// Prints one summary line with length, curves, stakes and the four volumes, then the strip
        /// and pavement-layer volumes, the notes, and at most 12 failed checks.
        /// </summary>
        static void Report(Autodesk.AutoCAD.EditorInput.Editor ed, RoadResult r)
        {
            // fails counts every failed check, not only the 12 printed, so the "remaining" line
            // can report the rest.
            int fails = r.Checks.Count(c => !c.Ok);
            ed.WriteMessage($"\n[ZALDELIA] {r.Design.Name}: dài {r.Alignment.Length:0.00} m, {r.Alignment.Curves.Count} đường cong, {r.Stakes.Count} cọc; "
                + $"đào nền {VolumeService.N(r.Volume.Cut)} m³, đắp {VolumeService.N(r.Volume.Fill)} m³, rãnh {VolumeService.N(r.Volume.Ditch)} m³, bờ an toàn {VolumeService.N(r.Volume.Berm)} m³; "
                + $"kiểm tra: {(fails == 0 ? "đạt hết" : fails + " chỗ không đạt")}.");
            // The strip volume comes first, then each pavement layer total. The subgrade remark is
            // added only when cut and fill are measured to the bottom of the structure and layers
            // exist.
            if (r.Volume.HasStrip || r.Volume.LayerNames.Count > 0)
                ed.WriteMessage("\n      " + string.Join("; ", (r.Volume.HasStrip
                    ? new[] { r.Design.Template.StripName + " " + VolumeService.N(r.Volume.Strip) + " m³" } : Array.Empty<string>())
                    .Concat(r.Volume.LayerNames.Select((n, i) => n + " " + VolumeService.N(r.Volume.LayerTotal(i)) + " m³")))
                    + (r.Design.Template.PavementToSubgrade && r.Volume.LayerNames.Count > 0 ? " (đào / đắp nền tính tới đáy kết cấu)" : "") + ".");
            foreach (var note in r.Notes) ed.WriteMessage("\n      ⚠ " + note);
            foreach (var f in r.Checks.Where(c => !c.Ok).Take(12))
                ed.WriteMessage($"\n      ✗ {f.Where}: {f.Item} {f.Value} — giới hạn {f.Limit} ({f.Cite})");
            // Example: 15 failures print 12 lines, then a note that 3 more remain.
            if (fails > 12) ed.WriteMessage($"\n      … còn {fails - 12} chỗ — xem thẻ Kiểm tra (ZALDELIA_DM_KIEMTRA) hoặc Excel.");
            ed.WriteMessage("\n");
        }

        /// <summary>Asks for a point to stand a product on (remembered); returns null when cancelled.</summary>
        static Point3d? Place(Autodesk.AutoCAD.EditorInput.Editor ed, RoadDesign d, string key, string what)
        {
            // A stored point needs at least two values. Only then does Enter (PromptStatus.None)
            // mean "reuse the old point".
            bool has = d.Placed.TryGetValue(key, out var p) && p.Length >= 2;
            var opts = new PromptPointOptions("\nĐiểm đặt " + what + (has ? " <Enter = chỗ cũ>" : "") + ": ") { AllowNone = has };
            var res = ed.GetPoint(opts);
            // The reused point keeps its stored X and Y and gets Z = 0.
            if (res.Status == PromptStatus.None && has) return new Point3d(p![0], p[1], 0);
            if (res.Status != PromptStatus.OK) return null;
            // The picked point is in the user coordinate system. It is converted to world
            // coordinates, and only X and Y are stored.
            var pt = res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            d.Placed[key] = new[] { pt.X, pt.Y };
            return pt;
        }

        /// <summary>Stored placement of a product; null when never placed (a redraw must not create new items).</summary>
        static Point3d? Placed(RoadDesign d, string key)
            => d.Placed.TryGetValue(key, out var p) && p.Length >= 2 ? new Point3d(p[0], p[1], 0) : (Point3d?)null;

        /// <summary>
        /// Redraws what the user has placed, each at its stored position, after a design change.
        /// <paramref name="plan"/> forces the bình đồ even when it was never drawn.
        /// </summary>
        internal static int Redraw(Document doc, RoadResult r, bool plan = false)
        {
            // n adds up the objects reported by plan, profile and cross drawing, 1 for each table,
            // and the number of 3D lines.
            var d = r.Design;
            int n = 0;
            // plan = true forces the plan. The "plan" key is then recorded with a (0,0) value,
            // because the plan is drawn in world position and needs no insertion point.
            if (plan || d.Placed.ContainsKey("plan")) { n += RoadDrawer.Plan(doc, r); d.Placed["plan"] = new[] { 0.0, 0 }; }
            if (Placed(d, "profile") is Point3d pp) n += RoadDrawer.Profile(doc, r, pp);
            if (Placed(d, "cross") is Point3d pc) n += RoadDrawer.Cross(doc, r, pc);
            // When curves were placed but the road now has none, both curve tables are cleared by
            // tag. The "curves" placement stays, so the tables come back once curves reappear.
            if (Placed(d, "curves") is Point3d pcv)
                if (r.Alignment.Curves.Count > 0) { RoadDrawer.CurveTables(doc, r, pcv); n++; }
                else using (doc.LockDocument())
                { DrawHelper.Clear(doc.Database, RoadService.Tag(d, "tbl:curves"));
                  DrawHelper.Clear(doc.Database, RoadService.Tag(d, "tbl:stakeout")); }
            if (Placed(d, "stakes") is Point3d ps) { RoadDrawer.StakeTable(doc, r, ps); n++; }
            if (Placed(d, "volume") is Point3d pv) { RoadDrawer.VolumeTable(doc, r, pv); n++; }
            // A 3D failure is reported and the other products still count. Only UserException is
            // caught here.
            if (d.Placed.ContainsKey("3d") && d.Three != null)
                try { n += Draw3d(doc, r, false).Lines; }
                catch (DraneVik.Plugin.Core.UserException ex) { doc.Editor.WriteMessage("\n[ZALDELIA] Đường 3D " + d.Name + ": " + ex.Message); }
            // Saved at the end because drawing can change Placed.
            using (doc.LockDocument()) RoadService.Save(doc.Database, d);
            return n;
        }

        /// <summary>
        /// Returns null when the dialog is cancelled. It starts in the drawing's folder only when
        /// the drawing has been saved under a name.
        /// </summary>
        static string AskSave(Document doc, string title, string filter, string file)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog { Title = title, Filter = filter, FileName = file };
            if (doc.IsNamedDrawing) dlg.InitialDirectory = Path.GetDirectoryName(doc.Name);
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        /// <summary>
        /// Replaces characters that are invalid in file names so the road name can be used in a
        /// default file name.
        /// </summary>
        static string FileSafe(string s) => new string(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

        /// <summary>
        /// -1 opens the dialog without choosing a tab.
        /// </summary>
        [CommandMethod("ZALDELIA_DM_TUYEN")]
        public void Road() => CommandGuard.Run("ZALDELIA_DM_TUYEN", (doc, ed) => Open(doc, ed, -1));

        /// <summary>
        /// Prints the check report first, then opens the dialog on tab 6.
        /// </summary>
        [CommandMethod("ZALDELIA_DM_KIEMTRA")]
        public void Check() => CommandGuard.Run("ZALDELIA_DM_KIEMTRA", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            Report(ed, Compute(doc, d).Result);
            Loop(doc, ed, d, 6);
        });

        /// <summary>
        /// The picked entity is matched to a road first by its handle as the axis, then by the road
        /// name read from its drawing tag. When neither matches, the entity becomes the axis of a
        /// new road.
        /// </summary>
        static void Open(Document doc, Autodesk.AutoCAD.EditorInput.Editor ed, int tab)
        {
            var opts = new PromptEntityOptions("\nChọn polyline tim tuyến (tuyến mới) hoặc tim / hình của tuyến đã có: ");
            opts.SetRejectMessage("\nChọn polyline, line hoặc hình ZALDELIA của tuyến.");
            // false means subclasses are allowed too, so any entity can be picked and the type is
            // checked later.
            opts.AddAllowedClass(typeof(Entity), false);
            var res = ed.GetEntity(opts);
            if (res.Status != PromptStatus.OK) return;
            RoadDesign d;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var e = (Entity)tr.GetObject(res.ObjectId, OpenMode.ForRead);
                string handle = e.Handle.ToString();
                // name is null for an entity that carries no road tag.
                string name = RoadService.NameFromTag(DrawHelper.TagOf(e)); // any of its own drawings
                var list = RoadService.List(doc.Database);
                // Axis handle first, then the name from the clicked drawing's tag.
                d = list.FirstOrDefault(x => x.AxisHandle.Equals(handle, StringComparison.OrdinalIgnoreCase))
                    ?? (name == null ? null : list.FirstOrDefault(x => x.Name == name));
                // A new road needs a polyline or line axis. A tagged drawing with no matching
                // record means its design was deleted, and it is refused as an axis.
                if (d == null)
                {
                    if (!(e is Polyline || e is Polyline2d || e is Polyline3d || e is Line))
                        throw new UserException("Chọn polyline tim tuyến (Polyline / Polyline 3D / Line).");
                    if (name != null)
                        throw new UserException("Đây là hình ZALDELIA đã vẽ của tuyến đã bị xóa hồ sơ — chọn polyline tim.");
                    d = RoadService.New(doc.Database, handle);
                    ed.WriteMessage("\n[ZALDELIA] Tuyến mới \"" + d.Name + "\" — mẫu \"" + d.Preset + "\". Gán bán kính tại các đỉnh ở thẻ Đường cong.");
                    // A 3D polyline axis seeds the red line from its elevations.
                    string seeded = NewRedLineFrom3d(d, e, tr);
                    // seeded is null when the axis is not a 3D polyline or line, or when it gives
                    // fewer than two PVIs.
                    if (seeded != null) ed.WriteMessage(seeded);
                }
                // Committed after NewRedLineFrom3d has read the axis vertices through this
                // transaction.
                tr.Commit();
            }
            Loop(doc, ed, d, tab);
        }

        /// <summary>
        /// Dialog loop: each pass recomputes, shows the dialog, applies the edited design and
        /// performs the chosen action. The surface names are read once, before the loop.
        /// </summary>
        static void Loop(Document doc, Autodesk.AutoCAD.EditorInput.Editor ed, RoadDesign d, int tab)
        {
            var surfaces = SurfaceStore.List(doc.Database).Select(x => x.Name).ToList();
            while (true)
            {
                // Compute errors are shown inside the dialog instead of ending the command, so the
                // user can fix the input.
                RoadResult r = null; string err = "";
                try { r = Compute(doc, d).Result; }
                catch (DraneVik.Plugin.Core.UserException ex) { err = ex.Message; }
                catch (ArgumentException ex) { err = ex.Message; }
                // nd is the edited design, and null means the dialog was closed without change.
                var (action, nd) = RoadDialog.Show(d, r, err, surfaces, tab);
                // The requested tab applies only to the first time the dialog opens.
                tab = -1;
                if (nd == null) return;
                bool renamed = false;
                // Rename: re-key and drop the old drawings and record.
                if (nd.Name != d.Name)
                {
                    // Names are compared by their storage key, ignoring case. A clash with a
                    // different axis keeps the old name.
                    string key = DwgJsonStore.SafeKey(nd.Name);
                    if (RoadService.List(doc.Database).Any(x => DwgJsonStore.SafeKey(x.Name).Equals(key, StringComparison.OrdinalIgnoreCase)
                            && x.AxisHandle != nd.AxisHandle))
                    {
                        ed.WriteMessage("\n[ZALDELIA] Đã có tuyến tên \"" + nd.Name + "\" — giữ tên cũ \"" + d.Name + "\".");
                        nd.Name = d.Name;
                    }
                    else
                    {
                        using (doc.LockDocument())
                        {
                            // Old drawings and the record under the old name are removed before
                            // the design is saved under the new name.
                            RoadDrawer.ClearAll(doc.Database, d);
                            RoadService.Delete(doc.Database, d.Name);
                        }
                        renamed = true;
                    }
                }
                d = nd;
                using (doc.LockDocument()) RoadService.Save(doc.Database, d);
                // OK redraws placed products if any exist, prints the report, and leaves the loop.
                // Compute errors are printed instead.
                if (action == RoadAction.Ok)
                {
                    try
                    {
                        var res = Compute(doc, d).Result;
                        if (d.Placed.Count > 0) Redraw(doc, res);
                        Report(ed, res);
                    }
                    catch (DraneVik.Plugin.Core.UserException ex) { ed.WriteMessage("\n[ZALDELIA] " + ex.Message + "\n"); }
                    return;
                }
                // A rename redraws too — otherwise the drawing keeps the old name/texts.
                if (renamed)
                    try { Redraw(doc, Compute(doc, d).Result); }
                    catch (DraneVik.Plugin.Core.UserException ex) { ed.WriteMessage("\n[ZALDELIA] " + ex.Message); }
                // Recompute only reopens the dialog with fresh results.
                if (action == RoadAction.Recompute) continue;
                // Every drawing action below works on a result computed from the design just
                // saved.
                r = Compute(doc, d).Result;
                switch (action)
                {
                    // The plan needs no insertion point, so (0,0) only marks it as placed.
                    case RoadAction.DrawPlan: // bình đồ is drawn at the origin, no point asked
                        d.Placed["plan"] = new[] { 0.0, 0 };
                        ed.WriteMessage($"\n[ZALDELIA] Bình đồ tuyến: {RoadDrawer.Plan(doc, r)} đối tượng (layer VC-DM_*).");
                        break;
                    case RoadAction.DrawProfile:
                        // A cancelled point prompt skips drawing. Place has already stored any
                        // point it received.
                        if (Place(ed, d, "profile", "trắc dọc (góc trên trái bảng dưới trắc dọc)") is Point3d po)
                            ed.WriteMessage($"\n[ZALDELIA] Trắc dọc: {RoadDrawer.Profile(doc, r, po)} đối tượng.");
                        break;
                    case RoadAction.DrawCross:
                        if (Place(ed, d, "cross", "trắc ngang (góc trên trái)") is Point3d pt)
                            ed.WriteMessage($"\n[ZALDELIA] Trắc ngang: {r.Sections.Count} mặt cắt, {RoadDrawer.Cross(doc, r, pt)} đối tượng.");
                        break;
                    case RoadAction.Tables:
                        Tables(doc, ed, r);
                        break;
                    // Draws the plan, then asks for each insertion point in turn. A cancelled
                    // prompt skips only that product.
                    case RoadAction.DrawAll:
                        d.Placed["plan"] = new[] { 0.0, 0 };
                        RoadDrawer.Plan(doc, r);
                        if (Place(ed, d, "profile", "trắc dọc") is Point3d a1) RoadDrawer.Profile(doc, r, a1);
                        if (Place(ed, d, "cross", "trắc ngang") is Point3d a2) RoadDrawer.Cross(doc, r, a2);
                        Tables(doc, ed, r);
                        ed.WriteMessage($"\n[ZALDELIA] Đã vẽ bình đồ, trắc dọc, trắc ngang, bảng của {d.Name}.");
                        break;
                    case RoadAction.Excel:
                        string xls = AskSave(doc, "Xuất Excel tuyến đường mỏ", "Excel (*.xlsx)|*.xlsx", "Duong mo " + FileSafe(d.Name) + ".xlsx");
                        if (xls != null) { RoadExcel.Write(xls, r); ed.WriteMessage("\n[ZALDELIA] Đã xuất " + xls + "."); }
                        break;
                    case RoadAction.RedLine:
                        RedLineFromPolyline(doc, ed, d, r);
                        break;
                    case RoadAction.RedLine3d:
                        RedLineFromAxis3d(doc, ed, d, r);
                        break;
                }
                // Saves the Placed and Pvis changes made by the action before the dialog opens
                // again.
                using (doc.LockDocument()) RoadService.Save(doc.Database, d);
            }
        }

        /// <summary>
        /// Asks for an insertion point for each table. The curve tables are offered only when the
        /// alignment has curves.
        /// </summary>
        static void Tables(Document doc, Autodesk.AutoCAD.EditorInput.Editor ed, RoadResult r)
        {
            var d = r.Design;
            if (r.Alignment.Curves.Count > 0)
                if (Place(ed, d, "curves", "bảng yếu tố cong + cắm cong") is Point3d pc)
                    RoadDrawer.CurveTables(doc, r, pc);
            if (Place(ed, d, "stakes", "bảng toạ độ cọc") is Point3d ps) RoadDrawer.StakeTable(doc, r, ps);
            if (Place(ed, d, "volume", "bảng khối lượng đào đắp") is Point3d pv) RoadDrawer.VolumeTable(doc, r, pv);
        }

        /// <summary>Takes a polyline drawn inside the placed profile frame as the new red line.</summary>
        static void RedLineFromPolyline(Document doc, Autodesk.AutoCAD.EditorInput.Editor ed, RoadDesign d, RoadResult r)
        {
            // Without a stored "profileFrame" entry there is no way to turn drawing coordinates
            // into station and elevation, so the command stops.
            var frame = ProfileFrame.From(d.Placed.TryGetValue("profileFrame", out var stored) ? stored : null);
            if (frame == null)
                throw new UserException("Chưa vẽ trắc dọc của tuyến — bấm \"Trắc dọc…\" trước, rồi vẽ polyline đường đỏ trên trắc dọc.");
            var id = MapEditCommands.PickPoly(ed, "\nChọn polyline đường đỏ vẽ trên trắc dọc: ");
            if (id.IsNull) return;
            List<(double, double)> pts;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                // Reads the picked polyline's vertices as X,Y pairs. Null or fewer than 2 vertices
                // is rejected below.
                pts = DrawHelper.Xy((Entity)tr.GetObject(id, OpenMode.ForRead), tr);
                tr.Commit();
            }
            if (pts == null || pts.Count < 2)
                throw new UserException("Polyline cần ít nhất 2 đỉnh.");
            // If even one vertex falls outside the frame, the red line is left unchanged.
            int outside = frame.Outside(pts, r.Alignment.EndStation);
            if (outside > 0)
            {
                ed.WriteMessage(string.Format("\n[ZALDELIA] Polyline không nằm trên trắc dọc của tuyến \"{0}\" ({1} / {2} đỉnh ngoài khung trắc dọc) — đường đỏ giữ nguyên. ",
                    d.Name, outside, pts.Count) + "Chọn polyline vẽ trong khung trắc dọc đã chèn.");
                return;
            }
            var old = d.Pvis.ToList();
            // Drawing X maps to station and drawing Y to elevation, both rounded to 0.001. The
            // points are then sorted by station.
            var pvis = pts.Select(p => new RoadPvi
            {
                Station = Math.Round(frame.Station(p.Item1), 3), Elevation = Math.Round(frame.Elevation(p.Item2), 3),
            }).OrderBy(p => p.Station).ToList();
            // Vertical curve radius kept from the old vertex within 1 m.
            foreach (var p in pvis)
                p.Radius = old.Where(o => Math.Abs(o.Station - p.Station) <= 1.0).Select(o => o.Radius).FirstOrDefault();
            // A 0.5 m tolerance at each end. Beyond the picked polyline, the red line continues on
            // its end grades.
            if (pvis[0].Station > r.Alignment.StartStation + 0.5 || pvis[pvis.Count - 1].Station < r.Alignment.EndStation - 0.5)
                ed.WriteMessage("\n[ZALDELIA] Lưu ý: polyline không phủ hết tuyến — ngoài 2 đầu đường đỏ kéo dài theo dốc đầu / cuối.");
            d.Pvis = pvis;
            ed.WriteMessage($"\n[ZALDELIA] Đường đỏ mới: {pvis.Count} đỉnh (R cong đứng giữ theo đỉnh cũ gần nhất; đỉnh mới R = 0 — điền ở thẻ Đường đỏ).");
        }

        /// <summary>Vertices of a 3D polyline (closed: the first vertex repeated) or a line; null for other entities.</summary>
        internal static List<(double X, double Y, double Z)> Axis3dPoints(Entity e, Transaction tr)
        {
            // Vertices of type ControlVertex are skipped, so only real vertex positions are kept.
            // A closed polyline repeats its first vertex so the closing segment counts.
            if (e is Polyline3d pl)
            {
                var vs = pl.Cast<ObjectId>()
                    .Select(v => (PolylineVertex3d)tr.GetObject(v, OpenMode.ForRead))
                    .Where(v => v.VertexType != Vertex3dType.ControlVertex)
                    .Select(v => (v.Position.X, v.Position.Y, v.Position.Z)).ToList();
                if (pl.Closed && vs.Count > 1) vs.Add(vs[0]); // closed = the seam segment too
                return vs;
            }
            // A 2D Polyline or Polyline2d returns null like any other entity, so no Z values are
            // read from it.
            if (e is Line li) return new List<(double, double, double)> { (li.StartPoint.X, li.StartPoint.Y, li.StartPoint.Z), (li.EndPoint.X, li.EndPoint.Y, li.EndPoint.Z) };
            return null;
        }

        /// <summary>
        /// PVI list from a z-stamped 3D axis plus the count of vertices with a non-zero z,
        /// or null when there are fewer than 2 PVIs.
        /// </summary>
        internal static (List<RoadPvi> Pvis, int Valid)? Axis3dPvis(
            List<(double X, double Y, double Z)> pts, double startStation, Alignment al = null)
        {
            // The default map gives each vertex the station measured along the point chain from
            // startStation, paired with its Z.
            if (pts == null) return null;
            List<(double, double)> map = VerticalAlignment.Stations(pts, startStation);
            // With curves on the alignment, project the vertices onto it when the stations stay in order.
            if (al != null && al.Curves.Count > 0)
            {
                // On an alignment with curves, a vertex's chord station differs from its station
                // on the curve. Projected stations are used only when they never decrease by more
                // than 1e-6.
                var proj = pts.Select(p => (al.Project(p.X, p.Y).Item1, p.Z)).ToList();
                if (proj.Zip(proj.Skip(1), (a, b) => b.Item1 >= a.Item1 - 1e-6).All(x => x))
                    map = proj;
            }
            // valid counts entries whose Z is not zero, since Z = 0 means no elevation was given.
            int valid = map.Count(p => Math.Abs(p.Item2) > 1e-9);
            // Builds the PVIs from station/elevation pairs with a 0.001 tolerance. Fewer than two
            // PVIs give null.
            var pvis = VerticalAlignment.FromPoints(map, 0.001);
            if (pvis.Count < 2) return null;
            return (pvis, valid);
        }

        /// <summary>Seeds a new road's red line from a 3D axis; null when the axis gives none.</summary>
        internal static string NewRedLineFrom3d(RoadDesign d, Entity axis, Transaction tr)
        {
            // Runs with no alignment, because a new road has none yet, so stations are taken along
            // the 3D polyline itself.
            var found = Axis3dPvis(Axis3dPoints(axis, tr), d.StartStation, null);
            if (found == null) return null;
            var (pvis, valid) = found.Value;
            // Count - 2 in the message is the number of interior PVIs, the grade changes between
            // the two ends.
            d.Pvis = pvis;
            return "\n[ZALDELIA] Đường đỏ lấy từ cos " + valid + " đỉnh của tim 3D (" +
                (pvis.Count - 2) + " đỉnh đổi dốc).";
        }

        static void RedLineFromAxis3d(Document doc, Autodesk.AutoCAD.EditorInput.Editor ed, RoadDesign d, RoadResult r)
        {
            List<(double X, double Y, double Z)> axisPts = null;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // The stored axis handle is parsed as hex. A bad handle or a missing object is
                    // caught, leaves axisPts null, and leads to the "not a 3D polyline" message.
                    var id = doc.Database.GetObjectId(false, new Handle(Convert.ToInt64(d.AxisHandle, 16)), 0);
                    if (!id.IsNull && !id.IsErased && tr.GetObject(id, OpenMode.ForRead) is Entity e)
                        axisPts = Axis3dPoints(e, tr);
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { }
                catch (FormatException) { }
                tr.Commit();
            }
            if (axisPts == null)
            {
                ed.WriteMessage("\n[ZALDELIA] Tim của tuyến \"" + d.Name + "\" không phải polyline 3D (3DPOLY) — đường đỏ giữ nguyên. "
                    + "Muốn đường đỏ theo cos: vẽ tim bằng 3DPOLY qua các điểm có cos rồi chọn làm tim tuyến mới, hoặc nhập đỉnh ở bảng.");
                return;
            }
            // The computed alignment is passed in so stations can follow its curves when they stay
            // in order.
            var found = Axis3dPvis(axisPts, d.StartStation, r.Alignment);
            if (found == null)
            { ed.WriteMessage("\n[ZALDELIA] Tim 3D của tuyến \"" + d.Name + "\" có ít hơn 2 đỉnh có cos (Z = 0 coi là chưa có cos) — đường đỏ giữ nguyên."); return; }
            var (pvis, valid) = found.Value;
            var old = d.Pvis.ToList();
            // Radii are kept from old PVIs within 1 m, as in RedLineFromPolyline.
            foreach (var p in pvis)
                p.Radius = old.Where(o => Math.Abs(o.Station - p.Station) <= 1.0).Select(o => o.Radius).FirstOrDefault();
            d.Pvis = pvis;
            ed.WriteMessage("\n[ZALDELIA] Đường đỏ lấy từ cos " + valid + " đỉnh của tim 3D (" + (pvis.Count - 2)
                + " đỉnh đổi dốc; R cong đứng giữ theo đỉnh cũ gần nhất, đỉnh mới R = 0).");
            // The count of vertices left out equals the number of vertices with Z = 0.
            if (valid < axisPts.Count) ed.WriteMessage("\n[ZALDELIA] Lưu ý: " + (axisPts.Count - valid) + " đỉnh tim Z = 0 bị bỏ (coi là chưa có cos).");
        }

        [CommandMethod("ZALDELIA_DM_CONG")]
        public void Curve() => CommandGuard.Run("ZALDELIA_DM_CONG", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            // Computed once so the design is current before any vertex is picked.
            Compute(doc, d);
            while (true)
            {
                var get = new PromptPointOptions("\nBấm gần đỉnh tuyến cần gán bán kính (Enter = xong): ") { AllowNone = true };
                var r = ed.GetPoint(get);
                if (r.Status != PromptStatus.OK) break;
                var w = r.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                // Only interior PIs (indices 1 to Count-2) can take a curve. The nearest one to
                // the picked point is chosen. With two PIs the range is empty and idx is -1.
                int idx = Enumerable.Range(1, Math.Max(0, d.Pis.Count - 2)).OrderBy(j =>
                    Alignment.Dist((d.Pis[j].X, d.Pis[j].Y), (w.X, w.Y))).DefaultIfEmpty(-1).First();
                if (idx < 0) throw new UserException("Tim tuyến chỉ có 2 đỉnh (đường thẳng) — không có đỉnh để bố trí cong.");
                // The minimum radius for the design speed is the suggested default.
                double min = RoadStandard.MinRadius(d.Speed).Item2.Value; // Bảng 11: design speed → minimum R
                // For the Cr0Mine class, the larger of this value and the pit-curve minimum is
                // used.
                if (d.Class == RoadClass.Cr0Mine && RoadStandard.MinePitCurve(d.Speed) is { } pc) min = Math.Max(min, pc.Item1.Value);
                var ask = new PromptDoubleOptions(
                        string.Format("\nĐ{0}: bán kính cong R (m, 0 = không bố trí; TCVN Bảng 11 thông thường {1:0})", idx, min))
                    { DefaultValue = d.Pis[idx].Radius > 0 ? d.Pis[idx].Radius : min, AllowNone = false, AllowNegative = false };
                ask.UseDefaultValue = true; // Enter accepts the suggestion
                var rr = ed.GetDouble(ask);
                if (rr.Status != PromptStatus.OK) break;
                d.Pis[idx].Radius = rr.Value;
                if (rr.Value > 0)
                {
                    // The deflection at the vertex, from its neighbours idx-1 and idx+1, feeds the
                    // spiral-length suggestion.
                    double defl = Math.Abs(Alignment.Deflection((d.Pis[idx - 1].X, d.Pis[idx - 1].Y), (d.Pis[idx].X, d.Pis[idx].Y), (d.Pis[idx + 1].X, d.Pis[idx + 1].Y)));
                    double sug = Clothoid.Suggest(d.Speed, rr.Value, defl, RoadEngine.AutoCurve(d, rr.Value).Item2);
                    var askL = new PromptDoubleOptions($"\nĐ{idx}: chiều dài chuyển tiếp clôtôit L (m, 0 = cong tròn; gợi ý {sug:0}) [Goiy]")
                        { DefaultValue = d.Pis[idx].Spiral, AllowNone = false, AllowNegative = false, AppendKeywordsToMessage = false };
                    askL.UseDefaultValue = true; askL.Keywords.Add("Goiy");
                    var rl = ed.GetDouble(askL);
                    // The keyword Goiy takes the suggested length. Cancelling the length prompt
                    // ends the loop.
                    if (rl.Status == PromptStatus.Keyword) d.Pis[idx].Spiral = sug;
                    else if (rl.Status != PromptStatus.OK) break;
                    else d.Pis[idx].Spiral = rl.Value;
                }
                else d.Pis[idx].Spiral = 0;
                var res = Compute(doc, d).Result;
                // The plan is forced so the new curve shows at once, and placed profile and cross
                // sections follow.
                Redraw(doc, res, plan: true); // plan + placed profile/cross stay in sync
                // A vertex whose radius could not be laid out has no curve in the result, and the
                // message says so.
                var c = res.Alignment.Curves.FirstOrDefault(cv => cv.Vertex == idx);
                ed.WriteMessage(c == null
                    ? $"\n[ZALDELIA] Đ{idx}: không bố trí đường cong."
                    : $"\n[ZALDELIA] Đ{idx}: α = {Alignment.Dms(c.AlphaDeg)}, R = {c.Radius:0.##}, T = {c.T:0.00}, K = {c.K:0.00}, P = {c.P:0.00}, "
                      + (c.HasSpiral ? $"chuyển tiếp L = {c.Spiral:0.##} (A = {c.A:0.##}, p = {c.Shift:0.000}, k = {c.Xk:0.00}); NĐ {Stationing.Format(c.StationTd)}, TĐ {Stationing.Format(c.StationSc)}, "
                                       + $"TC {Stationing.Format(c.StationCs)}, NC {Stationing.Format(c.StationTc)}; "
                                     : "TĐ " + Stationing.Format(c.StationTd) + ", TC " + Stationing.Format(c.StationTc) + "; ")
                      + $"siêu cao {d.Pis[idx].Super:0.#} %, nối {d.Pis[idx].Runoff:0.#} m, mở rộng {d.Pis[idx].Widening:0.##} m."
                      + (c.Reduced ? $" ⚠ tiếp tuyến chồng — tạm dùng R = {c.Radius:0.##}." : ""));
            }
            ed.WriteMessage("\n");
        });

        [CommandMethod("ZALDELIA_DM_AODUONG")]
        public void PavementCommand() => CommandGuard.Run("ZALDELIA_DM_AODUONG", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            // The dialog edits a copy built from the template. Only on OK does ApplyTo write the
            // changes back.
            var e = PavementDialog.Show(PavementEdit.From(d.Template), null);
            if (e == null) return;
            e.ApplyTo(d.Template);
            var res = Compute(doc, d).Result;
            if (d.Placed.Count > 0) Redraw(doc, res);
            ed.WriteMessage("\n[ZALDELIA] " + d.Name + ": " + e.Summary() + ".");
            Report(ed, res);
        });

        /// <summary>Design chainages along the tuyến: auto, plus extra detail points.</summary>
        [CommandMethod("ZALDELIA_DM_COC")]
        public void Stakes() => CommandGuard.Run("ZALDELIA_DM_COC", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            var r = Compute(doc, d).Result;
            // Buoc sets the detail stake step, Them adds extra stakes, Xoa removes them.
            var step = new PromptKeywordOptions($"\nCọc của {d.Name} ({r.Stakes.Count} cọc, bước {d.StakeStep:0.##} m) [Buoc/Them/Xoa]: ", "Buoc Them Xoa") { AllowNone = false };
            var res = ed.GetKeywords(step);
            if (res.Status != PromptStatus.OK) return;
            switch (res.StringResult)
            {
                case "Buoc":
                    var da = ed.GetDouble(new PromptDoubleOptions("\nBước cọc chi tiết (m, 0 = không)") { DefaultValue = d.StakeStep, AllowNone = false, AllowNegative = false, UseDefaultValue = true });
                    if (da.Status != PromptStatus.OK) return;
                    d.StakeStep = da.Value;
                    break;
                case "Them":
                    while (true)
                    {
                        var p = ed.GetPoint(new PromptPointOptions("\nBấm điểm trên tim để thêm cọc bổ sung (Enter = xong): ") { AllowNone = true });
                        if (p.Status != PromptStatus.OK) break;
                        var w = p.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        // The pick is projected onto the alignment and its station rounded to
                        // 0.01. The offset from the axis is only reported, with no limit.
                        var (st, _, dev) = r.Alignment.Project(w.X, w.Y);
                        d.ExtraStakes.Add(Math.Round(st, 2));
                        ed.WriteMessage($"\n  Cọc bổ sung tại {Stationing.Format(st)} (cách tim {dev:0.0} m).");
                    }
                    break;
                case "Xoa":
                    while (true)
                    {
                        var p = ed.GetPoint(new PromptPointOptions("\nBấm gần cọc bổ sung cần bỏ (Enter = xong): ") { AllowNone = true });
                        // The loop ends on Enter, or at once when no extra stakes are left.
                        if (p.Status != PromptStatus.OK || d.ExtraStakes.Count == 0) break;
                        var w = p.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                        double st0 = r.Alignment.Project(w.X, w.Y).Item1;
                        var near = d.ExtraStakes.OrderBy(x => Math.Abs(x - st0)).First();
                        // Only an extra stake within 5 m of the projected station is removed, and
                        // the prompt repeats.
                        if (Math.Abs(near - st0) > 5.0) { ed.WriteMessage("\n  Không có cọc bổ sung trong 5 m."); continue; }
                        d.ExtraStakes.Remove(near);
                        ed.WriteMessage("\n  Đã bỏ cọc bổ sung tại " + Stationing.Format(near) + ".");
                    }
                    break;
            }
            // Duplicate stations from repeated picks are merged and the list is kept sorted.
            d.ExtraStakes = d.ExtraStakes.Distinct().OrderBy(x => x).ToList();
            r = Compute(doc, d).Result;
            // Forces the plan because stakes are shown there.
            Redraw(doc, r, true);
            ed.WriteMessage($"\n[ZALDELIA] {d.Name}: {r.Stakes.Count} cọc — đã vẽ lại bình đồ và các phần đã đặt.\n");
        });

        [CommandMethod("ZALDELIA_DM_TRACDOC")]
        public void Profile() => CommandGuard.Run("ZALDELIA_DM_TRACDOC", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            var r = Compute(doc, d).Result;
            // Enter (None) falls through to drawing, and only Cancel stops.
            var kw = ed.GetKeywords(new PromptKeywordOptions("\n[Ve/LayDuongDo] <Ve>: ", "Ve LayDuongDo") { AllowNone = true });
            if (kw.Status == PromptStatus.Cancel) return;
            if (kw.Status == PromptStatus.OK && kw.StringResult == "LayDuongDo")
            {
                // A new red line invalidates the profile, so the road is recomputed and redrawn
                // with the plan forced.
                RedLineFromPolyline(doc, ed, d, r);
                r = Compute(doc, d).Result;
                Redraw(doc, r, true);
                Report(ed, r);
                return;
            }
            // Enter at the point prompt reuses the stored insertion point.
            if (!(Place(ed, d, "profile", "trắc dọc (góc trên trái bảng dưới trắc dọc)") is Point3d pt)) return;
            int n = RoadDrawer.Profile(doc, r, pt);
            using (doc.LockDocument()) RoadService.Save(doc.Database, d);
            ed.WriteMessage($"\n[ZALDELIA] Trắc dọc {d.Name}: {n} đối tượng; {r.Vertical.Pvis.Count} đỉnh đường đỏ, {r.Vertical.Curves.Count} cong đứng.\n");
        });

        [CommandMethod("ZALDELIA_DM_TRACNGANG")]
        public void Cross() => CommandGuard.Run("ZALDELIA_DM_TRACNGANG", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            var r = Compute(doc, d).Result;
            // Sections are drawn from the insertion point the user gives or the stored one.
            if (!(Place(ed, d, "cross", "trắc ngang (góc trên trái)") is Point3d pt)) return;
            int n = RoadDrawer.Cross(doc, r, pt);
            using (doc.LockDocument()) RoadService.Save(doc.Database, d);
            ed.WriteMessage($"\n[ZALDELIA] Trắc ngang {d.Name}: {r.Sections.Count} mặt cắt, {n} đối tượng.\n");
        });

        [CommandMethod("ZALDELIA_DM_DAODAP")]
        public void Volume() => CommandGuard.Run("ZALDELIA_DM_DAODAP", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            var r = Compute(doc, d).Result;
            // Enter draws the volume table, and Excel writes the workbook instead.
            var kw = ed.GetKeywords(new PromptKeywordOptions("\n[Bang/Excel] <Bang>: ", "Bang Excel") { AllowNone = true });
            if (kw.Status == PromptStatus.Cancel) return;
            if (kw.Status == PromptStatus.OK && kw.StringResult == "Excel")
            {
                string xls = AskSave(doc, "Xuất Excel tuyến đường mỏ", "Excel (*.xlsx)|*.xlsx", "Duong mo " + FileSafe(d.Name) + ".xlsx");
                if (xls != null) { RoadExcel.Write(xls, r); ed.WriteMessage("\n[ZALDELIA] Đã xuất " + xls + ".\n"); }
                return;
            }
            if (!(Place(ed, d, "volume", "bảng khối lượng đào đắp (góc trên trái)") is Point3d pt)) return;
            RoadDrawer.VolumeTable(doc, r, pt);
            using (doc.LockDocument()) RoadService.Save(doc.Database, d);
            Report(ed, r);
        });

        [CommandMethod("ZALDELIA_DM_BANGCONG")]
        public void CurveTable() => CommandGuard.Run("ZALDELIA_DM_BANGCONG", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            var r = Compute(doc, d).Result;
            // Curve tables need at least one curve on the alignment.
            if (r.Alignment.Curves.Count == 0)
                throw new UserException("Tuyến chưa có đường cong — gán bán kính tại đỉnh (ZALDELIA_DM_CONG).");
            if (!(Place(ed, d, "curves", "bảng yếu tố cong + cắm cong (góc trên trái)") is Point3d pt)) return;
            RoadDrawer.CurveTables(doc, r, pt);
            using (doc.LockDocument()) RoadService.Save(doc.Database, d);
            ed.WriteMessage($"\n[ZALDELIA] Bảng yếu tố cong ({r.Alignment.Curves.Count} đường cong) + bảng cắm cong chi tiết (layer KL-DM_BANG).\n");
        });

        [CommandMethod("ZALDELIA_DM_TOADOCOC")]
        public void StakeTable() => CommandGuard.Run("ZALDELIA_DM_TOADOCOC", (doc, ed) =>
        {
            var d = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
            if (d == null) return;
            var r = Compute(doc, d).Result;
            // Tep writes a point file for a total station. Enter draws the table.
            var kw = ed.GetKeywords(new PromptKeywordOptions("\n[Bang/Tep] <Bang>: ", "Bang Tep") { AllowNone = true });
            if (kw.Status == PromptStatus.Cancel) return;
            if (kw.Status == PromptStatus.OK && kw.StringResult == "Tep")
            {
                string file = AskSave(doc, "Tệp toạ độ cọc cho máy toàn đạc", "Tệp điểm (*.csv;*.txt)|*.csv;*.txt", "Coc " + FileSafe(d.Name) + ".csv");
                if (file != null)
                {
                    RoadExcel.WriteStakeFile(file, r);
                    ed.WriteMessage($"\n[ZALDELIA] Đã ghi {r.Stakes.Count} cọc vào {file} (Tên, X Bắc, Y Đông, Z thiết kế, mã DM).\n");
                }
                return;
            }
            if (!(Place(ed, d, "stakes", "bảng toạ độ cọc (góc trên trái)") is Point3d pt)) return;
            RoadDrawer.StakeTable(doc, r, pt);
            using (doc.LockDocument()) RoadService.Save(doc.Database, d);
            ed.WriteMessage($"\n[ZALDELIA] Bảng toạ độ {r.Stakes.Count} cọc.\n");
        });

        [CommandMethod("ZALDELIA_DM_CAPNHAT")]
        public void Update() => CommandGuard.Run("ZALDELIA_DM_CAPNHAT", (doc, ed) =>
        {
            var all = RoadService.List(doc.Database);
            if (all.Count == 0) throw new UserException("Bản vẽ chưa có tuyến đường mỏ.");
            // Staleness is decided per road by RoadService.IsStale. The default keyword updates
            // only stale roads, TatCa updates all, and Chon picks one.
            var stale = all.Where(x => RoadService.IsStale(doc, x)).ToList();
            var kw = ed.GetKeywords(new PromptKeywordOptions(
                $"\n{all.Count} tuyến, {stale.Count} tuyến cần cập nhật [Doi/TatCa/Chon] <Doi>: ", "Doi TatCa Chon") { AllowNone = true });
            if (kw.Status == PromptStatus.Cancel) return;
            var todo = kw.Status == PromptStatus.OK && kw.StringResult == "TatCa" ? all : stale;
            if (kw.Status == PromptStatus.OK && kw.StringResult == "Chon")
            {
                var one = RoadService.Pick(doc, ed, "\nChọn tim tuyến đường mỏ (hoặc hình đã vẽ của tuyến)");
                if (one == null) return;
                todo = new List<RoadDesign> { one };
            }
            if (todo.Count == 0) { ed.WriteMessage("\n[ZALDELIA] Không có tuyến nào cần cập nhật.\n"); return; }
            // A failure on one road is printed and the next road is still processed.
            foreach (var d in todo)
            {
                try
                {
                    var r = Compute(doc, d).Result;
                    ed.WriteMessage($"\n[ZALDELIA] Cập nhật {d.Name}: {Redraw(doc, r)} đối tượng.");
                }
                catch (DraneVik.Plugin.Core.UserException ex) { ed.WriteMessage("\n[ZALDELIA] " + d.Name + ": " + ex.Message); }
            }
            ed.WriteMessage("\n");
        });

        /// <summary>
        /// Counts model-space entities whose tag starts with prefix, using ordinal (case-sensitive)
        /// comparison.
        /// </summary>
        static int CountTags(Database db, string prefix)
        {
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity e
                        && DrawHelper.TagOf(e) is string t && t.StartsWith(prefix, StringComparison.Ordinal)) n++;
                tr.Commit();
            }
            return n;
        }
    }
}
