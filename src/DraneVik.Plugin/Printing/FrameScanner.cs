/*
 * Finds printable sheet frames in a drawing and turns them into PlotFrame objects with a matched
 * paper size, or lists the entities inside a given frame. Scan opens one transaction and walks
 * model space and then each paper layout through ScanSpace, which measures block references with
 * TryBlockFrame and polylines with TryRectangle or TryRectangle2d. A per-call dictionary of block
 * definition extents is shared by every space in that pass, so each definition is measured once.
 * DetectFromSelection takes the same measurements from picked objects and hands them to
 * SelectionFrameDetector instead of the rules. Every public entry point opens its own transaction
 * except TryMeasure, which needs the caller's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Printing.Logic;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using ADG = Autodesk.AutoCAD.Geometry;

namespace DraneVik.Plugin.Features.Printing
{
    /// <summary>
    /// Finds plotting-frame candidates and turns them into <see cref="PlotFrame"/>s.
    /// Must run inside a document lock.
    /// </summary>
    public static class FrameScanner
    {
        public static List<PlotFrame> Scan(ADB.Database db, ScanOptions options)
        {
            // Disabled rules are dropped once here, so ScanSpace never checks Enabled.
            List<FrameRule> rules = options.Rules.Where(r => r.Enabled).ToList();
            List<PlotFrame> frames = new List<PlotFrame>();
            using (ADB.Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Keyed by block table record id, including a null result for definitions with no
                // bounds, so a title block inserted many times across model space and all layouts
                // is measured only once.
                var extentsCache = new Dictionary<ADB.ObjectId, ADB.Extents3d?>();

                if (options.IncludeModel)
                {
                    ADB.BlockTable bt = (ADB.BlockTable)tr.GetObject(db.BlockTableId, ADB.OpenMode.ForRead);
                    ADB.BlockTableRecord ms = (ADB.BlockTableRecord)tr.GetObject(bt[ADB.BlockTableRecord.ModelSpace], ADB.OpenMode.ForRead);
                    // Each space is ordered on its own and appended, so the result is grouped by
                    // space: model space first, then layouts in tab order.
                    frames.AddRange(Order(ScanSpace(ms, tr, rules, null, extentsCache), options.Order));
                }

                if (options.IncludeLayouts)
                {
                    foreach (ADB.Layout lay in PaperLayouts(db, tr))
                    {
                        ADB.BlockTableRecord ps = (ADB.BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, ADB.OpenMode.ForRead);
                        List<PlotFrame> found = ScanSpace(ps, tr, rules, lay.LayoutName, extentsCache);
                        if (found.Count > 0)
                        {
                            frames.AddRange(Order(found, options.Order));
                            // A layout that produced rule matches gets no whole-layout frame.
                            continue;
                        }

                        // Nothing matched: offer one whole-layout frame instead, so the user can
                        // still page out a Layout whose title block is missing or mismatched.
                        ADG.Point2d minPoint = lay.Limits.MinPoint;
                        ADG.Point2d maxPoint = lay.Limits.MaxPoint;
                        Rect2 limits = Rect2.FromPoints(minPoint.X, minPoint.Y, maxPoint.X, maxPoint.Y);
                        // Limits with zero or negative width or height yield no frame at all for
                        // that layout.
                        if (limits.Width <= 0 || limits.Height <= 0) continue;
                        // Layout limits are in the layout's paper units; inches are turned into
                        // millimetres before matching, e.g. 11 x 8.5 in becomes 279.4 x 215.9.
                        double scale = lay.PlotPaperUnits == ADB.PlotPaperUnit.Inches ? 25.4 : 1.0;
                        PaperMatch match = PaperSizeMatcher.Match(limits.Width * scale, limits.Height * scale, frameIsNative: true);
                        // Draw order and skew are both 0, and the layout name is used as both
                        // frame name and layout.
                        frames.Add(new PlotFrame(FrameSource.Layout, lay.LayoutName, limits, match,
                            lay.LayoutName, null, 0, 0));
                    }
                }

                // Committed before the selection pass below, which only touches the in-memory
                // PlotFrame objects.
                tr.Commit();

                // If any rule matched, a whole-layout fallback frame is just noise - deselect it.
                if (frames.Any(f => !f.IsWholeLayout))
                {
                    // Whole-layout frames stay in the list so the user can still pick them; only
                    // their selection is cleared.
                    foreach (PlotFrame f in frames.Where(f => f.IsWholeLayout)) f.IsSelected = false;
                }

                return frames;
            }
        }

        /// <summary>Paperspace layouts in tab order (the Model tab excluded).</summary>
        public static List<ADB.Layout> PaperLayouts(ADB.Database db, ADB.Transaction tr)
        {
            ADB.DBDictionary dict = (ADB.DBDictionary)tr.GetObject(db.LayoutDictionaryId, ADB.OpenMode.ForRead);
            var result = new List<ADB.Layout>();
            foreach (ADB.DBDictionaryEntry e in dict)
            {
                ADB.Layout lay = (ADB.Layout)tr.GetObject(e.Value, ADB.OpenMode.ForRead);
                // The cast reaches the ModelType flag on the plot settings, which marks the Model
                // layout.
                if (((ADB.PlotSettings)lay).ModelType) continue;
                // Skip Layouts holding no more than a single entity.
                ADB.BlockTableRecord ps = (ADB.BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, ADB.OpenMode.ForRead);
                // Skip(1).Any() is true only when the layout's block holds at least two entities,
                // so empty and single-entity layouts are left out.
                if (!ps.Cast<ADB.ObjectId>().Skip(1).Any()) continue;
                result.Add(lay);
            }
            // The dictionary is walked in its own order, so sorting by TabOrder is what gives the
            // tab sequence.
            return result.OrderBy(l => l.TabOrder).ToList();
        }

        /// <summary>
        /// Turn selected objects into frames: each rectangle polyline and each block
        /// reference becomes a candidate, and SelectionFrameDetector picks the frames.
        /// </summary>
        public static List<PlotFrame> DetectFromSelection(ADB.Database db, IEnumerable<ADB.ObjectId> ids, string layoutName)
            => DetectFromSelection(db, ids, layoutName, out _);

        /// <summary>droppedLong: count reported by SelectionFrameDetector for candidates it dropped.</summary>
        public static List<PlotFrame> DetectFromSelection(ADB.Database db, IEnumerable<ADB.ObjectId> ids, string layoutName, out int droppedLong)
        {
            // Filled while the transaction is open; detection and paper matching run after it is
            // committed, on plain values only.
            var candidates = new List<FrameCandidate>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var extentsCache = new Dictionary<ADB.ObjectId, ADB.Extents3d?>();
                foreach (ADB.ObjectId id in ids)
                {
                    // Dispatching on the DXF class name avoids opening objects of any other type;
                    // those ids are skipped silently.
                    switch (id.ObjectClass.DxfName)
                    {
                        case "LWPOLYLINE":
                        {
                            var pl = (ADB.Polyline)tr.GetObject(id, ADB.OpenMode.ForRead);
                            // continue here moves on to the next id, since it sits inside the
                            // foreach.
                            if (!TryRectangle(pl, out Rect2 rect)) continue;
                            // Polyline candidates are named by their layer and use the entity
                            // handle as draw order, with zero skew.
                            candidates.Add(new FrameCandidate(rect, FrameSource.Polyline, pl.Layer,
                                null, id.Handle.Value, 0));
                            break;
                        }
                        case "POLYLINE":
                        {
                            // POLYLINE also covers 3D polylines, so the type test lets anything
                            // that is not a Polyline2d pass by.
                            if (!(tr.GetObject(id, ADB.OpenMode.ForRead) is ADB.Polyline2d pl2)) continue;
                            if (!TryRectangle2d(pl2, tr, out Rect2 rect)) continue;
                            candidates.Add(new FrameCandidate(rect, FrameSource.Polyline, pl2.Layer,
                                null, id.Handle.Value, 0));
                            break;
                        }
                        case "INSERT":
                        {
                            var br = (ADB.BlockReference)tr.GetObject(id, ADB.OpenMode.ForRead);
                            if (!TryBlockFrame(br, tr, extentsCache, out Rect2 rect, out _, out _, out double skew)) continue;
                            // A block candidate is named by its effective name, so dynamic block
                            // variants keep their definition's name, and it carries the attribute
                            // values read now while the reference is open.
                            candidates.Add(new FrameCandidate(rect, FrameSource.Block, EffectiveName(br, tr),
                                ReadAttributes(br, tr), id.Handle.Value, skew));
                            break;
                        }
                    }
                }
                tr.Commit();
            }
            // Unlike ScanSpace, paper size is matched on the drawn rectangle in drawing units, not
            // on the block's native size.
            return SelectionFrameDetector.Detect(candidates, out droppedLong)
                .Select(c => new PlotFrame(c.Source, c.Name, c.Rect,
                    PaperSizeMatcher.Match(c.Rect.Width, c.Rect.Height), layoutName, c.Attributes, c.DrawOrder, c.SkewDegrees))
                .ToList();
        }

        /// <summary>Rectangle check for a 2D polyline (drawing frames drawn as Polyline2d).</summary>
        private static bool TryRectangle2d(ADB.Polyline2d pl, ADB.Transaction tr, out Rect2 rect)
        {
            rect = default;
            // Only plan polylines are accepted; a tilted normal would make the XY projection
            // misleading.
            if (!pl.Normal.IsParallelTo(ADG.Vector3d.ZAxis)) return false;
            if (pl.PolyType != ADB.Poly2dType.SimplePoly) return false;   // no fit/spline curves
            var pts = new List<ADG.Point2d>();
            foreach (ADB.ObjectId vid in pl)
            {
                var v = (ADB.Vertex2d)tr.GetObject(vid, ADB.OpenMode.ForRead);
                if (Math.Abs(v.Bulge) > 1e-9) return false;               // curved = not a plan rectangle
                // Vertex positions are stored in the polyline's OCS; VertexPosition converts them
                // to world coordinates before XY is taken.
                ADG.Point3d p = pl.VertexPosition(v);                     // OCS -> world
                pts.Add(new ADG.Point2d(p.X, p.Y));
            }
            // A closing copy of the first vertex is dropped when it lies within 1e-6 of the 0-to-2
            // diagonal (at least 1e-6 absolute), e.g. 0.0005 for a 500-unit diagonal; otherwise
            // the polyline must be flagged Closed. Vertex count is left to TryFromQuad.
            if (pts.Count == 5 && pts[0].GetDistanceTo(pts[4]) <= 1e-6 * Math.Max(1, pts[0].GetDistanceTo(pts[2]))) pts.RemoveAt(4);
            else if (!pl.Closed) return false;
            return Rect2.TryFromQuad(pts.Select(p => (p.X, p.Y)).ToList(), out rect);
        }

        /// <summary>
        /// Polylines and block references inside box (XY), the excluded entity left out.
        /// Polylines must lie fully inside; block references are judged by their insertion point.
        /// </summary>
        public static List<ADB.ObjectId> IdsInside(ADB.Database db, ADB.ObjectId spaceId, Rect2 box, ADB.ObjectId exclude)
        {
            // Edges count as inside, since all four comparisons are inclusive.
            static bool Inside(Rect2 r, double x, double y) => x >= r.MinX && x <= r.MaxX && y >= r.MinY && y <= r.MaxY;
            var ids = new List<ADB.ObjectId>();
            // Polyline extents may overshoot the box by 0.1% of its larger side, e.g. 0.42 for a
            // 420 x 297 box.
            double tol = 0.001 * Math.Max(box.Width, box.Height);
            // Insertion points are tested against the box grown by its own larger side on every edge.
            double slack = Math.Max(box.Width, box.Height);
            // For that 420 x 297 box the loose box reaches 420 units past every edge, so a block
            // reference is kept if its insertion point falls anywhere in it, whatever the block's
            // own size.
            var loose = new Rect2(box.MinX - slack, box.MinY - slack, box.MaxX + slack, box.MaxY + slack);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (ADB.ObjectId id in (ADB.BlockTableRecord)tr.GetObject(spaceId, ADB.OpenMode.ForRead))
                {
                    // The frame entity itself is left out of its own contents.
                    if (id == exclude) continue;
                    switch (id.ObjectClass.DxfName)
                    {
                        case "LWPOLYLINE":
                        case "POLYLINE":
                        case "INSERT":
                            // POLYLINE here also admits 3D polylines, which are judged by their
                            // extents like any other polyline.
                            if (!(tr.GetObject(id, ADB.OpenMode.ForRead) is ADB.Entity ent)) break;
                            if (ent is ADB.BlockReference nested)
                            {
                                if (Inside(loose, nested.Position.X, nested.Position.Y)) ids.Add(id);
                                break;
                            }
                            try
                            {
                                // GeometricExtents throws for entities without extents; the catch
                                // below just leaves such an entity out.
                                ADB.Extents3d e = ent.GeometricExtents;
                                if (box.Contains(new Rect2(e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y), tol)) ids.Add(id);
                            }
                            catch (Autodesk.AutoCAD.Runtime.Exception) { }
                            break;
                    }
                }
                tr.Commit();
                return ids;
            }
        }

        /// <summary>A hand-picked frame, placed last in draw order.</summary>
        public static PlotFrame CreateManual(Rect2 rect, string layoutName, double skewDegrees = 0) => new PlotFrame(
            FrameSource.Manual, "Chọn tay", rect, PaperSizeMatcher.Match(rect.Width, rect.Height), layoutName,
            null, long.MaxValue, skewDegrees);

        /// <summary>
        /// Frames are ordered by their bounds under the chosen SheetOrder, with draw order (entity
        /// handle, 0 for layouts, long.MaxValue for manual frames) passed as a second key.
        /// </summary>
        private static List<PlotFrame> Order(List<PlotFrame> frames, SheetOrder order)
            => FrameSorter.Sort(frames, order, f => f.Bounds, f => f.DrawOrder);

        // ------------------------------------------------------------------ scanning

        /// <summary>
        /// One pass over a space: block references matched by name or sample size,
        /// rectangle polylines by layer or sample size; frames lying inside another
        /// are dropped by FrameSorter.RemoveNested.
        /// </summary>
        private static List<PlotFrame> ScanSpace(ADB.BlockTableRecord space, ADB.Transaction tr,
            List<FrameRule> rules, string layoutName, Dictionary<ADB.ObjectId, ADB.Extents3d?> cache)
        {
            // Each rule pattern can hold several wildcards; Wildcard.Split spreads them into one
            // flat list per kind.
            var blockPatterns = rules.Where(r => r.Kind == FrameRuleKind.Block)
                                     .SelectMany(r => Wildcard.Split(r.Pattern)).ToList();
            var layerPatterns = rules.Where(r => r.Kind == FrameRuleKind.Layer)
                                     .SelectMany(r => Wildcard.Split(r.Pattern)).ToList();
            var sizeRules = rules.Where(r => r.Kind == FrameRuleKind.SampleSize).ToList();
            var found = new List<PlotFrame>();

            // With no usable rules nothing is opened at all, which lets Scan fall back to
            // whole-layout frames.
            if (blockPatterns.Count == 0 && layerPatterns.Count == 0 && sizeRules.Count == 0) return found;

            foreach (ADB.ObjectId id in space)
            {
                switch (id.ObjectClass.DxfName)
                {
                    case "INSERT":
                    {
                        var br = (ADB.BlockReference)tr.GetObject(id, ADB.OpenMode.ForRead);
                        string name = EffectiveName(br, tr);
                        bool named = blockPatterns.Count > 0 && Wildcard.MatchesAny(name, blockPatterns);
                        // When the name does not match and no size rule exists, the block is
                        // skipped before its definition is measured.
                        if ((!named && sizeRules.Count == 0) ||
                            !TryBlockFrame(br, tr, cache, out Rect2 rect, out double nativeW, out double nativeH, out double skewDegrees)) break;
                        // Size rules test the drawn rectangle in space units, while the paper
                        // match below uses the definition's native size flagged as native.
                        if (!named && !sizeRules.Any(s => s.MatchesSize(rect.Width, rect.Height))) break;
                        // Block frames use the entity handle as draw order and keep the rotation
                        // found by TryBlockFrame.
                        found.Add(new PlotFrame(FrameSource.Block, name, rect,
                            PaperSizeMatcher.Match(nativeW, nativeH, frameIsNative: true),
                            layoutName, ReadAttributes(br, tr), id.Handle.Value, skewDegrees));
                        break;
                    }
                    case "LWPOLYLINE":
                    case "POLYLINE":
                    {
                        var ent = (ADB.Entity)tr.GetObject(id, ADB.OpenMode.ForRead);
                        bool named = layerPatterns.Count > 0 && Wildcard.MatchesAny(ent.Layer, layerPatterns);
                        if (!named && sizeRules.Count == 0) break;
                        Rect2 rect;
                        // The empty bodies only let whichever rectangle test succeeds assign rect;
                        // a 3D polyline or a non-rectangle falls to the break.
                        if (ent is ADB.Polyline pl && TryRectangle(pl, out rect)) { }
                        else if (ent is ADB.Polyline2d pl2 && TryRectangle2d(pl2, tr, out rect)) { }
                        else break;
                        if (!named && !sizeRules.Any(s => s.MatchesSize(rect.Width, rect.Height))) break;
                        found.Add(new PlotFrame(FrameSource.Polyline, ent.Layer, rect,
                            PaperSizeMatcher.Match(rect.Width, rect.Height),
                            layoutName, null, id.Handle.Value, 0));
                        break;
                    }
                }
            }

            // Frames inside another frame are removed after the whole space has been read, so
            // insertion order does not matter.
            return FrameSorter.RemoveNested(found, f => f.Bounds);
        }

        /// <summary>
        /// Measures a frame entity and gives a human-readable note on what it was read from,
        /// e.g. "polyline layer TB-BORDER" or "block TITLEBLOCK-A3". Must run inside a transaction.
        /// </summary>
        public static bool TryMeasure(ADB.Entity ent, ADB.Transaction tr, out Rect2 rect, out string label)
            => TryMeasure(ent, tr, out rect, out label, out _);

        /// <summary>TryMeasure plus a block frame's rotation (0 for plain polylines).</summary>
        public static bool TryMeasure(ADB.Entity ent, ADB.Transaction tr, out Rect2 rect, out string label, out double skewDegrees)
        {
            rect = default;
            label = "";
            skewDegrees = 0;
            switch (ent)
            {
                case ADB.Polyline pl when TryRectangle(pl, out rect):
                    label = $"polyline layer {pl.Layer}";
                    return true;
                case ADB.Polyline2d pl2 when TryRectangle2d(pl2, tr, out rect):
                    label = $"polyline layer {pl2.Layer}";
                    return true;
                // Each call gets a fresh extents cache, so a block definition is measured again on
                // every call.
                case ADB.BlockReference br when TryBlockFrame(br, tr, new Dictionary<ADB.ObjectId, ADB.Extents3d?>(),
                                                               out rect, out _, out _, out skewDegrees):
                    label = $"block {EffectiveName(br, tr)}";
                    return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ blocks

        public static string EffectiveName(ADB.BlockReference br, ADB.Transaction tr)
        {
            // For a dynamic block the reference points at an anonymous definition; the dynamic
            // block record gives the name the user sees.
            ADB.ObjectId id = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var btr = (ADB.BlockTableRecord)tr.GetObject(id, ADB.OpenMode.ForRead);
            return btr.Name;
        }

        private static Dictionary<string, string> ReadAttributes(ADB.BlockReference br, ADB.Transaction tr)
        {
            // Tags are keyed case-insensitively; when a block has the same tag twice, the later
            // value wins, and attributes with an empty tag are skipped.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ADB.ObjectId id in br.AttributeCollection)
            {
                if (!(tr.GetObject(id, ADB.OpenMode.ForRead) is ADB.AttributeReference ar)) continue;
                if (!string.IsNullOrEmpty(ar.Tag)) result[ar.Tag] = ar.TextString;
            }
            return result;
        }

        /// <summary>
        /// Frame of a block reference: the definition's extents carried into the drawing by the
        /// block transform. A quarter-turn insert gets its native size from BlockFrameMath; any
        /// other rotation keeps the definition size and reports the angle in skewDegrees.
        /// </summary>
        private static bool TryBlockFrame(ADB.BlockReference br, ADB.Transaction tr, Dictionary<ADB.ObjectId, ADB.Extents3d?> cache,
            out Rect2 rect, out double nativeW, out double nativeH, out double skewDegrees)
        {
            rect = default;
            nativeW = nativeH = 0;
            skewDegrees = 0;
            // The cache key is the reference's own definition, the anonymous one for a dynamic
            // block, so each dynamic variant is measured separately.
            if (!cache.TryGetValue(br.BlockTableRecord, out ADB.Extents3d? ext))
            {
                ext = DefinitionExtents(br.BlockTableRecord, tr);
                cache[br.BlockTableRecord] = ext;
            }
            if (!ext.HasValue) return false;
            ADG.Point3d min = ext.Value.MinPoint;
            ADG.Point3d max = ext.Value.MaxPoint;
            // Z is flattened to 0 before the block transform, so the frame is judged in XY only.
            List<ADG.Point3d> corners = new[]
            {
                new ADG.Point3d(min.X, min.Y, 0),
                new ADG.Point3d(max.X, min.Y, 0),
                new ADG.Point3d(max.X, max.Y, 0),
                new ADG.Point3d(min.X, max.Y, 0),
            }.Select(p => p.TransformBy(br.BlockTransform)).ToList();
            // The result is the axis-aligned box around the transformed corners; for a rotation
            // that is not a quarter turn it is larger than the sheet itself.
            rect = new Rect2(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y));
            ADG.Scale3d scale = br.ScaleFactors;
            if (BlockFrameMath.IsQuarterTurn(br.Rotation))
                return BlockFrameMath.TryNativeSize(rect.Width, rect.Height, scale.X, scale.Y, br.Rotation, out nativeW, out nativeH);
            // A zero X or Y scale or a collapsed rectangle rejects the block, since no sheet can
            // be read from it.
            if (Math.Abs(scale.X) < 1e-12 || Math.Abs(scale.Y) < 1e-12 || rect.Width <= 0 || rect.Height <= 0) return false;
            // Native size is the definition's own extents, unscaled: a 420 x 297 definition
            // inserted at scale 2 draws an 840 x 594 rectangle but still reports 420 x 297.
            nativeW = max.X - min.X;
            nativeH = max.Y - min.Y;
            skewDegrees = BlockFrameMath.DisplayDegrees(br.Rotation);
            return nativeW > 0 && nativeH > 0;
        }

        /// <summary>
        /// Union of the bounds of a block definition's visible entities (attribute definitions
        /// left out); null when none of them has bounds.
        /// </summary>
        private static System.Nullable<ADB.Extents3d> DefinitionExtents(ADB.ObjectId btrId, ADB.Transaction tr)
        {
            var btr = (ADB.BlockTableRecord)tr.GetObject(btrId, ADB.OpenMode.ForRead);

            // The union is seeded from the first entity's bounds, so the empty default extents
            // never join it.
            var e = new ADB.Extents3d();
            bool any = false;
            foreach (ADB.ObjectId id in btr)
            {
                if (!(tr.GetObject(id, ADB.OpenMode.ForRead) is ADB.Entity ent)) continue;
                if (ent is ADB.AttributeDefinition) continue;     // ATTDEFs are prompts, not graphics
                if (!ent.Visible) continue;
                System.Nullable<ADB.Extents3d> b;
                // Bounds can throw for some entities; those are skipped rather than failing the
                // whole block.
                try { b = ent.Bounds; } catch { continue; }
                if (!b.HasValue) continue;
                if (any) e.AddExtents(b.Value); else { e = b.Value; any = true; }
            }
            return any ? new ADB.Extents3d?(e) : null;
        }

        /// <summary>A 4-vertex closed rectangle, or 5 vertices with the 5th a copy of vertex 0.</summary>
        internal static bool TryRectangle(ADB.Polyline pl, out Rect2 rect)
        {
            rect = default;
            if (!pl.Normal.IsParallelTo(ADG.Vector3d.ZAxis)) return false;
            int n = pl.NumberOfVertices;
            // Only four or five vertices can describe a rectangle here; any other count is
            // rejected before vertices are read.
            if (n != 4 && n != 5) return false;
            var pts = new List<ADG.Point2d>(n);
            for (int i = 0; i < n; i++)
            {
                // Any bulge makes that segment an arc, so the shape cannot be a rectangle.
                if (Math.Abs(pl.GetBulgeAt(i)) > 1e-9) return false;
                ADG.Point3d p = pl.GetPoint3dAt(i);
                pts.Add(new ADG.Point2d(p.X, p.Y));
            }
            if (n == 5)
            {
                // The fifth vertex must sit within 1e-6 of the 0-to-2 diagonal of the first (at
                // least 1e-6 absolute); it is then dropped, and the Closed flag is not checked.
                if (pts[0].GetDistanceTo(pts[4]) > 1e-6 * Math.Max(1, pts[0].GetDistanceTo(pts[2]))) return false;
                pts.RemoveAt(4);
            }
            else if (!pl.Closed)
            {
                // Four vertices without the Closed flag leave the last side undrawn, so they are
                // not a frame.
                return false;
            }
            return Rect2.TryFromQuad(pts.Select(p => (p.X, p.Y)).ToList(), out rect);
        }
    }
}
