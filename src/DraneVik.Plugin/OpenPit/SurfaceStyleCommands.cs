/*
 * Provides three surface commands: drawing a surface's concave outline, filling slope classes with
 * hatches and a legend, and limiting contours to a corridor around an axis polyline. Each command
 * picks a surface, prompts the user, computes geometry through the TIN helpers, draws tagged
 * entities through DrawHelper, and saves changes into the surface definition with SurfaceStore.
 * Drawn objects are found again by their tag, so a later run erases or replaces exactly its own
 * entities. The Redraw helpers let a surface rebuild refresh an existing outline or slope fill
 * from saved settings, and do nothing when none is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Surface styling commands: automatic outline, slope-class fill, contour corridor.</summary>
    public class SurfaceStyleCommands
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Drawing tag of a surface's outline rings.</summary>
        public static string OutlineTag(string surface) => $"LT_DUONGBAO|{surface}";
        /// <summary>
        /// Outline rings go on a per-surface layer. The tag, not the layer, is what Collect and
        /// Clear use to find them again.
        /// </summary>
        public static string OutlineLayer(SurfaceDefinition d) =>
            PluginLayers.Surface(d.Name, "DUONG_BAO");

        [CommandMethod("ZALDELIA_LT_DUONGBAO")]
        public void Outline() => CommandGuard.Run("ZALDELIA_LT_DUONGBAO", (doc, ed) =>
        {
            var bs = SurfaceToolCommands.ChooseSurface(doc, ed, "\nĐường bao tự động cho bề mặt");
            if (bs == null) return;
            // With AllowNone, pressing Enter returns None rather than OK. The check below turns
            // both None and any answer other than Alpha into Edge mode, so Enter gives the
            // default.
            var pm = new PromptKeywordOptions(
                "\nCách lấy biên lõm [Canh/Alpha] <Canh>: " ,
                "Canh Alpha") { AllowNone = true };
            pm.Keywords.Default = "Canh";
            var modeRes = ed.GetKeywords(pm);
            if (modeRes.Status == PromptStatus.Cancel) return;
            var mode = modeRes.Status == PromptStatus.OK && modeRes.StringResult == "Alpha"
                ? OutlineMode.Alpha : OutlineMode.Edge;

            // The suggestion becomes the prompt default rounded to two decimals. Zero and negative
            // values are refused, so ComputeOutline always receives a positive parameter.
            double suggested = SuggestOutline(bs, mode);
            var pv = new PromptDoubleOptions(mode == OutlineMode.Edge
                ? "\nCạnh tam giác dài nhất ở mép (m) — dài hơn thì bóc vào trong (nhỏ = biên ôm sát, lõm sâu)"
                : "\nBán kính alpha (m) — tam giác mép có đường tròn ngoại tiếp lớn hơn thì bóc")
            {
                DefaultValue = Math.Round(suggested, 2),
                UseDefaultValue = true,
                AllowNegative = false,
                AllowZero = false,
            };
            var pr = ed.GetDouble(pv);
            if (pr.Status != PromptStatus.OK) return;

            // ComputeOutline throws a UserException when no ring can be made. Reaching the drawing
            // step therefore means at least one ring exists, so ids[0] below is valid.
            var ring = ComputeOutline(bs, mode, pr.Value);

            // DrawOutline returns the new ring ids and the ids of the outline drawn before. Those
            // old entities are still in the drawing at this point and are erased a few lines down.
            var drawn = DrawOutline(doc, bs.Definition, ring);
            var ids = drawn.Ids;
            var oldIds = drawn.Old;

            ed.WriteMessage(
                $"\n[ZALDELIA] Đường bao \"{bs.Definition.Name}\" ({(mode == OutlineMode.Edge ? "cạnh mép ≤ " : "alpha ")}" +
                $"{pr.Value:0.##} m): {ring.Rings[0].Count} đỉnh, diện tích {VolumeService.N(ring.Area)} m², " +
                $"chu vi {VolumeService.N(ring.Perimeter)} m" +
                (ring.Rings.Count > 1 ? $"; thêm {ring.Rings.Count - 1} cụm điểm tách rời (vẽ riêng)" : "") +
                (ring.Holes > 0 ? $"; {ring.Holes} khoảng trống bên trong (không vẽ — dùng Lỗ / vùng bỏ qua nếu cần)" : "") +
                $" — layer {OutlineLayer(bs.Definition)}.");

            // The answer defaults to Yes. It decides both whether the old boundary outline may be
            // erased and whether the surface is rebuilt.
            bool set = TinEditCommands.Ask(ed, "\nĐặt đường bao lớn nhất làm RANH GIỚI bề mặt?", "Yes");
            // Read the new outline handle BEFORE the erase below.
            string newBoundary = "";
            using (var nt = doc.Database.TransactionManager.StartTransaction())
            {
                // Ring 0 is the ring offered as the boundary. Its handle string is what
                // BoundaryHandle stores.
                newBoundary = nt.GetObject(ids[0], OpenMode.ForRead).Handle.ToString();
                nt.Commit();
            }
            string oldBoundary = bs.Definition.BoundaryHandle;
            using (doc.LockDocument())
                DrawHelper.Erase(doc.Database, oldIds.Where(id => set ||
                    !id.Handle.ToString().Equals(oldBoundary, StringComparison.OrdinalIgnoreCase)));
            // The clone takes the mode and value, so RedrawOutline can later repeat the same
            // computation without asking again.
            var updated = bs.Definition.Clone();
            updated.OutlineAlpha = mode == OutlineMode.Alpha;
            updated.OutlineValue = pr.Value;

            // Without a new boundary, the triangulation is unchanged, so only the settings are
            // saved and the panel refreshed; no rebuild is needed.
            if (!set)
            {
                using (doc.LockDocument()) SurfaceStore.Save(doc.Database, updated);
                OpenPitController.Instance.Refresh(doc);
                ed.WriteMessage("\n");
                return;
            }

            updated.BoundaryHandle = newBoundary;
            using (doc.LockDocument()) SurfaceStore.Save(doc.Database, updated);
            // The surface is rebuilt from the saved definition with the new boundary handle. Any
            // warnings from the rebuild are appended to the triangle-count message.
            var (rebuilt, warns) = OpenPitController.Instance.Rebuild(doc, updated);
            ed.WriteMessage(
                $"\n[ZALDELIA] Đã đặt đường bao làm ranh giới. Bề mặt \"{updated.Name}\": " +
                $"{VolumeService.N(rebuilt.Tin.TriangleCount)} tam giác{warns}.\n");
        });

        /// <summary>
        /// Builds the default parameter from the median TIN edge. Alpha mode uses four times the
        /// median, at least 0.1, passed through NiceStep. Edge mode prefers the surface's own
        /// MaxEdge, then the MaxEdgeUsed of the last build when it is below 1e9, and otherwise
        /// eight times the median. For example, a median of 5 m with no limit set gives 40 m.
        /// </summary>
        internal static double SuggestOutline(BuiltSurface s, OutlineMode mode)
        {
            double median = TinRegions.MedianEdge(s.Tin);
            if (mode == OutlineMode.Alpha)
                return MapToolCommands.NiceStep(Math.Max(median * 4, 0.1));
            return s.Definition.MaxEdge > 0
                ? s.Definition.MaxEdge
                : (s.Result.MaxEdgeUsed < 1e9 ? s.Result.MaxEdgeUsed : median * 8);
        }

        /// <summary>
        /// Returns a fragment for the rebuild message, or an empty string when no outline is drawn
        /// for this surface.
        /// </summary>
        internal static string RedrawOutline(Document doc, BuiltSurface b)
        {
            var def = b.Definition;
            string tag = OutlineTag(def.Name);
            var old = DrawHelper.Collect(doc.Database, t => t == tag);
            if (old.Count == 0) return "";
            // A drawn outline that is also the surface boundary is kept as it is: redrawing it
            // would erase the boundary the surface is built from.
            if (def.BoundaryHandle.Length > 0 && old.Any(id =>
                id.Handle.ToString().Equals(def.BoundaryHandle, StringComparison.OrdinalIgnoreCase)))
                return " · giữ đường bao (đang làm ranh giới bề mặt)";
            // Reuses the saved mode and value. A value of zero or less, meaning none was saved,
            // falls back to the suggestion.
            var mode = def.OutlineAlpha ? OutlineMode.Alpha : OutlineMode.Edge;
            var o = ComputeOutline(b, mode, def.OutlineValue > 0 ? def.OutlineValue : SuggestOutline(b, mode));
            var drawn = DrawOutline(doc, def, o);
            // The old rings are erased only after the new ones are committed. DrawOutline
            // collected them before drawing, so the new rings are never in that list.
            using (doc.LockDocument()) DrawHelper.Erase(doc.Database, drawn.Old);
            return $" · đã vẽ lại đường bao ({drawn.Ids.Count} vòng)";
        }

        /// <summary>Re-runs the saved slope-class settings on a surface whose slope fill is drawn.</summary>
        internal static string RedrawSlope(Document doc, SurfaceDefinition def, TinModel tin)
        {
            string tag = SlopeTag(def.Name);
            var found = DrawHelper.Collect(doc.Database, t => t == tag);
            if (found.Count == 0) return "";
            var s = SettingsStore.Load<SlopeClassSettings>(SlopeSettingsName);
            // Settings that fail validation are replaced by defaults rather than aborting the
            // rebuild that called this.
            if (s.Validate() != null) s = new SlopeClassSettings();
            // DrawSlopeClasses clears the previous fill by tag first, so the redraw replaces it
            // rather than stacking a second copy.
            var result = DrawSlopeClasses(doc, def, tin, s).Result;
            return $" · đã tô lại cấp dốc ({VolumeService.N(result.Regions.Count)} vùng)";
        }

        /// <summary>
        /// Rebuilds a TIN from copies of the surface's points and breaklines rather than from its
        /// stored triangulation. In Edge mode, value is the maximum edge length, so long rim
        /// triangles are peeled. In Alpha mode, the limit 1e12 keeps every triangle and PeelAlpha
        /// then removes rim triangles by circumradius.
        /// </summary>
        internal static OutlineResult ComputeOutline(BuiltSurface s, OutlineMode mode, double value)
        {
            var data = new SurfaceData();
            data.Points.AddRange(s.Data.Points);
            data.Breaklines.AddRange(s.Data.Breaklines);

            TinModel full;
            try
            {
                var fullBuild = TinBuilder.Build(data, new TinBuildOptions(
                    mode == OutlineMode.Edge ? value : 1e12, 0.001, EdgeMode.KeepPoints));
                full = fullBuild.Tin;
                if (mode == OutlineMode.Alpha)
                    full = TinRegions.PeelAlpha(full, value);
            }
            catch (InvalidOperationException ex)
            {
                // Triangulation failures surface as a UserException, which the command guard shows
                // as a message.
                throw new UserException("Không dựng được đường bao: " + ex.Message);
            }
            // An empty TIN means the value peeled every triangle; the message asks for a larger
            // value.
            if (full.TriangleCount == 0)
                throw new UserException(
                    $"Giá trị {value:0.##} m quá nhỏ — bóc hết tam giác. Tăng giá trị.");
            var outer = TinRegions.Outline(full);
            if (outer.Count == 0)
                throw new UserException("Không lấy được biên bề mặt.");
            // Only the outer loop of each region is kept, with collinear vertices dropped. Holes
            // are counted, not returned as rings.
            var outline = outer.Select(r => TinRegions.DropCollinear(r.Outer, 0.0001)).ToList();

            // Area and perimeter describe ring 0 only, while Holes sums the holes over all
            // regions.
            return new OutlineResult(
                outline, outer[0].Area, TinRegions.Perimeter(outline[0]),
                outer.Sum(r => r.Holes.Count), value, mode);
        }

        /// <summary>Draws the outline rings on the surface's outline layer and returns the new ids
        /// together with the ids of the previously drawn outline (the caller erases those).</summary>
        internal static (List<ObjectId> Ids, List<ObjectId> Old) DrawOutline(Document doc, SurfaceDefinition def, OutlineResult o)
        {
            string tag = OutlineTag(def.Name);
            // The existing outline is collected before anything new is drawn, so the returned Old
            // list can never contain the rings drawn here.
            var old = DrawHelper.Collect(doc.Database, t => t == tag);
            var ids = new List<ObjectId>();
            using (doc.LockDocument())
            using (var d = new DrawHelper(doc.Database, tag))
            {
                // The layer gets colour 6 and a 0.35 mm lineweight.
                d.Layer(OutlineLayer(def), 6, LineWeight.LineWeight035);
                for (int ri = 0; ri < o.Rings.Count; ri++)
                    ids.Add(d.Poly(o.Rings[ri], OutlineLayer(def), true, ri == 0 ? (short?)null : (short)8).ObjectId);
                d.Commit();
            }
            return (ids, old);
        }
        public static string SlopeTag(string surface) => $"LT_TODOC|{surface}";
        public static string SlopeLayer(SurfaceDefinition d) =>
            PluginLayers.Surface(d.Name, "CAP_DOC");
        /// <summary>
        /// This key is the name under which the dialog's last slope settings are remembered, for
        /// both the dialog and RedrawSlope.
        /// </summary>
        public const string SlopeSettingsName = "to-doc";

        [CommandMethod("ZALDELIA_LT_TODOC")]
        public void SlopeClasses() => CommandGuard.Run("ZALDELIA_LT_TODOC", (doc, ed) =>
            SlopeClassesFlow(doc, ed));

        /// <summary>Panel/command entry: the dialog picks the surface, slope unit, class breaks and
        /// colors, or clears the fill; the chosen settings are remembered.</summary>
        internal static void SlopeClassesFlow(Document doc, Editor ed, string? surface = null)
        {
            var bs = SurfaceStore.List(doc.Database);
            if (bs.Count == 0) throw new UserException("Bản vẽ chưa có bề mặt. Tạo bề mặt trước (ZALDELIA_LT_TAO).");
            // An explicit surface argument wins. Otherwise the panel's selected surface is used if
            // it still exists in the drawing, and failing that the first stored surface.
            string preselect = surface;
            if (surface == null)
            {
                string sel = OpenPitController.Instance.SelectedSurface?.Name;
                preselect = sel != null && bs.Any(d => d.Name == sel) ? sel : bs[0].Name;
            }

            var saved = SettingsStore.Load<SlopeClassSettings>(SlopeSettingsName);
            if (saved.Validate() != null) saved = new SlopeClassSettings();
            var choice = SlopeClassDialog.Show(bs.Select(d => d.Name).ToList(), preselect, saved);
            if (choice == null) return;
            // The settings are remembered even when the user chose to clear the fill.
            SettingsStore.Save(SlopeSettingsName, choice.Settings);

            var def = bs.First(d => d.Name == choice.Surface);
            if (choice.Clear)
            {
                int n;
                // Clear erases every entity carrying this surface's slope tag, including hatches,
                // fallback solids and the legend, and returns how many it erased.
                using (doc.LockDocument()) n = DrawHelper.Clear(doc.Database, SlopeTag(def.Name));
                ed.WriteMessage($"\n[ZALDELIA] Đã xóa {n} đối tượng tô cấp dốc của bề mặt \"{def.Name}\".\n");
                return;
            }

            // GetOrBuild supplies the TIN; the slope classes are computed from its triangles.
            var built = SurfaceService.GetOrBuild(doc, def);
            var (result, drawn) = DrawSlopeClasses(doc, def, built.Tin, choice.Settings);
            string report = SlopeReport(def, result, drawn, choice.Settings);
            ed.WriteMessage("\n[ZALDELIA] " + report + "\n");
            Log.Info("ZALDELIA_LT_TODOC " + report);
        }

        internal static string SlopeReport(
            SurfaceDefinition def, SlopeClassResult r, (int Regions, int Dual, int Legend) drawn,
            SlopeClassSettings s)
        {
            var parts = new List<string>();
            // Classes with no triangles are left out. Each share is class area over total area,
            // and is 0 when the total is 0. For example, 250 m² of 1000 m² prints 25.0 %.
            for (int c = 0; c < r.ClassArea.Length; c++)
            {
                if (r.ClassTriangles[c] == 0) continue;
                parts.Add($"{TinRegions.ClassName(c, s.Breaks, s.Degrees)}: {VolumeService.N(r.ClassArea[c])} m² " +
                          $"({(r.TotalArea > 0 ? r.ClassArea[c] / r.TotalArea * 100 : 0):0.0} %)");
            }
            return
                $"Tô cấp dốc \"{def.Name}\": {r.Regions.Count} vùng gộp ({drawn.Regions} hatch" +
                (drawn.Dual > 0 ? $", {drawn.Dual} vùng tô từng tam giác" : "") + ") trên layer " +
                SlopeLayer(def) + (drawn.Legend > 0 ? " + chú giải" : "") + ". " +
                string.Join("; ", parts) + "." +
                (r.Degenerate > 0 ? $" Bỏ {r.Degenerate} tam giác suy biến." : "") +
                " Hatch đã đưa xuống dưới cùng (DRAWORDER).";
        }

        internal static (SlopeClassResult Result, (int Regions, int Dual, int Legend) Drawn)
            DrawSlopeClasses(Document doc, SurfaceDefinition def, TinModel tin, SlopeClassSettings s)
        {
            string err = s.Validate();
            if (err != null) throw new UserException(err);
            var r = TinRegions.SlopeClasses(tin, s);
            // Above 30000 regions the method stops before drawing anything and asks for fewer
            // classes or a smaller surface.
            if (r.Regions.Count > 30000)
                throw new UserException(
                    $"Bề mặt chia ra {r.Regions.Count:N0} vùng cấp dốc — quá vụn để tô. " +
                    "Giảm số cấp (ranh giới thưa hơn) hoặc khoanh bớt bề mặt.");

            string layer = SlopeLayer(def);
            string tag = SlopeTag(def.Name);
            int regions = 0, dual = 0, legend = 0;
            using (doc.LockDocument())
            {
                var db = doc.Database;
                // Erasing the previous fill by tag first makes every run replace rather than add.
                DrawHelper.Clear(db, tag);
                using var d = new DrawHelper(db, tag);
                d.Layer(layer, 8, LineWeight.ByLineWeightDefault);
                // The hatch pattern scale follows the extent: (width + height) / 400, at least
                // 0.5. For example, a 1200 × 800 m surface gives 2000 / 400 = 5.
                double hatchScale = Math.Max((tin.MaxX - tin.MinX + tin.MaxY - tin.MinY) / 400.0, 0.5);

                var hatchIds = new ObjectIdCollection();
                int[]? cls = null;
                foreach (var reg in r.Regions)
                {
                    // A class index beyond the colour list reuses the last colour.
                    short color = (short)s.Colors[Math.Min(reg.Class, s.Colors.Count - 1)];
                    var hid = HatchRegion(d, reg, layer, color, s.Solid, hatchScale);
                    if (hid != null)
                    {
                        hatchIds.Add((ObjectId)hid);
                        regions++;
                        continue;
                    }
                    // Hatch failed: fill the region triangle by triangle with Solids in the class color.
                    cls ??= Enumerable.Range(0, tin.TriangleCount).Select(t =>
                        TinRegions.TriangleSlope(tin, t, s.Degrees) is double slope
                            ? SlopeArrows.Classify(slope, s.Breaks) : -1).ToArray();
                    for (int tri = 0; tri < tin.TriangleCount; tri++)
                    {
                        if (cls[tri] != reg.Class) continue;
                        var (cx, cy) = SlopeArrows.Centroid(tin, tri);
                        // A triangle belongs to this region when its centroid lies inside the
                        // outer ring and outside every hole.
                        if (!TinBuilder.PointInPolygon(cx, cy, reg.Outer)) continue;
                        if (reg.Holes.Any(h => TinBuilder.PointInPolygon(cx, cy, h))) continue;
                        var (ta, tb, tc) = tin.Triangle(tri);
                        var pa = tin.World(ta); var pb = tin.World(tb); var pc = tin.World(tc);
                        var so = d.Add(new Solid(
                            new Point3d(pa.X, pa.Y, 0), new Point3d(pb.X, pb.Y, 0),
                            new Point3d(pc.X, pc.Y, 0)), layer, color);
                        hatchIds.Add(so.ObjectId);
                    }
                    // Dual counts regions that fell back to per-triangle solids; the report lists
                    // them separately from hatched regions.
                    dual++;
                }

                if (s.Legend)
                {
                    // The legend is sized from the surface height: step = height / 60, at least 1,
                    // and it starts four steps to the right of the surface. For example, a height
                    // of 600 m gives step 10 and x0 = MaxX + 40.
                    double step = Math.Max((tin.MaxY - tin.MinY) / 60.0, 1);
                    double x0 = tin.MaxX + step * 4, y = tin.MaxY;
                    d.Text($"CẤP DỐC \"{def.Name}\" ({(s.Degrees ? "góc dốc, độ" : "độ dốc, %")})",
                        x0, y + step * 0.8, step, layer);
                    legend++;
                    for (int c = 0; c < r.ClassArea.Length; c++)
                    {
                        y -= step * 1.6;
                        // A four-point Solid fills its vertices crosswise (1-2 along the bottom,
                        // 3-4 along the top), so this order gives a 3 × 1.2 step rectangle.
                        var swatch = new Solid(
                            new Point3d(x0, y, 0), new Point3d(x0 + step * 3, y, 0),
                            new Point3d(x0, y + step * 1.2, 0), new Point3d(x0 + step * 3, y + step * 1.2, 0));
                        d.Add(swatch, layer).Color = Color.FromColorIndex(ColorMethod.ByAci, (short)s.Colors[c]);
                        double pct = r.TotalArea > 0 ? r.ClassArea[c] / r.TotalArea * 100 : 0;
                        // The percentage is formatted invariantly and then the point is replaced
                        // with a comma, so the legend always shows a decimal comma whatever the
                        // machine's culture.
                        d.Text($"{TinRegions.ClassName(c, s.Breaks, s.Degrees)}   " +
                               $"{VolumeService.N(r.ClassArea[c])} m² ({pct.ToString("0.0", Inv).Replace('.', ',')} %)",
                            x0 + step * 3.6, y + step * 0.6, step, layer,
                            TextHorizontalMode.TextLeft, TextVerticalMode.TextVerticalMid);
                        // Each class row adds a swatch and a text. The title and the closing note
                        // add one each.
                        legend += 2;
                    }
                    y -= step * 1.6;
                    d.Text("Độ dốc từng tam giác TIN = độ lớn gradient mặt phẳng tam giác; ranh giới cấp " +
                           "theo thiết lập (đề xuất ZALDELIA — chỉnh theo quy định của phòng).",
                        x0, y, step * 0.7, layer);
                    legend++;
                }

                // Only the region fills go to the bottom of model-space draw order, so contours
                // and other linework stay visible above them; legend swatches keep their order.
                if (hatchIds.Count > 0)
                {
                    var bt = (BlockTableRecord)d.Tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    var dot = (DrawOrderTable)d.Tr.GetObject(bt.DrawOrderTableId, OpenMode.ForWrite);
                    dot.MoveToBottom(hatchIds);
                }
                d.Commit();
            }
            return (r, (regions, dual, legend));
        }

        /// <summary>
        /// Returns the hatch id, or null when the hatch cannot be evaluated so the caller can fill
        /// the region with triangles instead.
        /// </summary>
        private static ObjectId? HatchRegion(DrawHelper d, TinRegion reg, string layer,
            short color, bool solid, double scale)
        {
            // Temporary polylines serve as the boundary loops: the outer ring first, then one per
            // hole.
            var loops = new List<Polyline> { d.Poly(reg.Outer, layer) };
            loops.AddRange(reg.Holes.Select(h => d.Poly(h, layer)));
            var hatch = new Hatch();
            // The hatch is added to the drawing before its pattern and loops are set, since the
            // loops are given as ids of entities in the same transaction.
            d.Add(hatch, layer, color);
            hatch.SetHatchPattern(HatchPatternType.PreDefined, solid ? "SOLID" : "ANSI31");
            if (!solid) hatch.PatternScale = scale;
            ObjectId? id = hatch.ObjectId;
            try
            {
                // The first loop is the outer boundary and each hole is appended as an ordinary
                // loop.
                hatch.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { loops[0].ObjectId });
                for (int i = 1; i < loops.Count; i++)
                    hatch.AppendLoop(HatchLoopTypes.Default, new ObjectIdCollection { loops[i].ObjectId });
                hatch.EvaluateHatch(true);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                hatch.Erase();  // hatch failed — caller falls back to per-triangle fill
                id = null;
            }
            // The boundary polylines are erased whether the hatch succeeded or not.
            foreach (var l in loops) l.Erase();
            return id;
        }

        // ------------------------------ contour corridor ------------------------------

        /// <summary>Saves the surface's corridor setting, rebuilds the surface and redraws its
        /// contours; returns the number of contour lines drawn.</summary>
        internal static int ApplyCorridor(Document doc, SurfaceDefinition def)
        {
            // The definition is saved first, then the surface is rebuilt and its contours redrawn,
            // and the panel is refreshed last so it shows the new state.
            using (doc.LockDocument()) SurfaceStore.Save(doc.Database, def);
            var built = SurfaceService.Build(doc, def);
            int n;
            using (doc.LockDocument())
                n = SurfaceDrawer.DrawContours(doc.Database, def, built.Tin, built.Data.Breaklines);
            OpenPitController.Instance.Refresh(doc);
            return n;
        }

        /// <summary>Raw XY vertices of the corridor axis polyline, or null when unset/missing
        /// (callers warn and fall back to drawing the whole surface).</summary>
        internal static List<(double X, double Y)>? CorridorAxis(Database db, SurfaceDefinition def)
        {
            // Without an axis handle or with a width of zero or less, there is no corridor.
            if (def.ContourCorridorHandle.Length == 0 || def.ContourCorridorWidth <= 0)
                return null;
            var axis = DrawHelper.XyByHandle(db, def.ContourCorridorHandle);
            // A handle whose entity is gone, or that yields fewer than two vertices, also counts
            // as no corridor.
            return axis is { Count: >= 2 } ? axis : null;
        }

        /// <summary>'ZALDELIA_LT_DMTUYEN' — draw the surface's contour lines only in a corridor around
        /// a polyline tuyến. Saves into the surface, redraws it, reports in the command line.</summary>
        [CommandMethod("ZALDELIA_LT_DMTUYEN")]
        public void ContourCorridorCommand() => CommandGuard.Run("ZALDELIA_LT_DMTUYEN", (doc, ed) =>
        {
            var bs = SurfaceToolCommands.ChooseSurface(doc, ed, "\nĐồng mức theo dải tuyến cho bề mặt");
            if (bs == null) return;
            var def = bs.Definition.Clone();
            var sel = new PromptEntityOptions(
                $"\nChọn polyline TUYẾN — đồng mức \"{def.Name}\" chỉ vẽ trong dải ±B quanh tuyến " +
                "(Enter = bỏ dải, vẽ cả bề mặt): ")
            { AllowNone = true };
            sel.SetRejectMessage("\nChọn polyline / line.");
            sel.AddAllowedClass(typeof(Polyline), true);
            sel.AddAllowedClass(typeof(Polyline2d), true);
            sel.AddAllowedClass(typeof(Polyline3d), true);
            sel.AddAllowedClass(typeof(Line), true);
            var pr = ed.GetEntity(sel);
            // Enter clears an existing corridor. When none is set, the command only reports this
            // and returns without rebuilding.
            if (pr.Status == PromptStatus.None)
            {
                if (def.ContourCorridorHandle.Length == 0)
                {
                    ed.WriteMessage("\n[ZALDELIA] Bề mặt chưa đặt dải tuyến — đồng mức đang vẽ cả bề mặt.\n");
                    return;
                }
                // Only the handle is cleared. The width stays saved and becomes the default the
                // next time a corridor is set.
                def.ContourCorridorHandle = "";
            }
            else if (pr.Status == PromptStatus.OK)
            {
                var dist = new PromptDistanceOptions(
                    "\nBề rộng dải mỗi bên tuyến B (m)")
                {
                    DefaultValue = def.ContourCorridorWidth > 0 ? def.ContourCorridorWidth : 50,
                    UseDefaultValue = true,
                    AllowNegative = false,
                    AllowZero = false,
                };
                var dr = ed.GetDistance(dist);
                if (dr.Status != PromptStatus.OK) return;
                // The axis is stored by handle, so later rebuilds read its current vertices
                // through CorridorAxis.
                def.ContourCorridorHandle = pr.ObjectId.Handle.ToString();
                def.ContourCorridorWidth = dr.Value;
            }
            else return;

            // Cancelling either prompt returns earlier, so the surface is rebuilt only after a
            // complete answer.
            int n = ApplyCorridor(doc, def);
            ed.WriteMessage($"\n[ZALDELIA] Đồng mức \"{def.Name}\": {VolumeService.N(n)} đường" +
                $"{(def.ContourCorridorHandle.Length > 0 ? CorridorNote(doc.Database, def) : " (cả bề mặt)")}" +
                ". Cập nhật bề mặt / ZALDELIA_LT_DONGMUC / ZALDELIA_LT_DMIN giữ thiết lập này.\n");
        });

        /// <summary>
        /// Returns nothing when no corridor is set. It warns when the axis entity can no longer be
        /// read, since the contours then cover the whole surface, and otherwise states the band
        /// width.
        /// </summary>
        internal static string CorridorNote(Database db, SurfaceDefinition def)
        {
            if (def.ContourCorridorHandle.Length == 0) return "";
            if (CorridorAxis(db, def) == null)
                return " — polyline tuyến của dải đã bị xóa, vẽ cả bề mặt (đặt lại: ZALDELIA_LT_DMTUYEN)";
            return $" — chỉ trong dải ±{def.ContourCorridorWidth.ToString("0.##", Inv)} m quanh tuyến " +
                   "(đổi / bỏ: ZALDELIA_LT_DMTUYEN)";
        }

        /// <summary>
        /// Edge peels rim triangles by edge length; Alpha peels them by circumradius.
        /// </summary>
        public enum OutlineMode { Edge, Alpha }

        /// <summary>
        /// Rings are outer loops only. Area and Perimeter belong to ring 0, Holes counts interior
        /// gaps over all rings, and Parameter is the value used in the given Mode.
        /// </summary>
        public sealed record OutlineResult(
            List<List<(double X, double Y)>> Rings, double Area, double Perimeter, int Holes,
            double Parameter, OutlineMode Mode);
    }
}
