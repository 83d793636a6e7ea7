/*
 * Draws a rotated axis grid, lists block definitions with how often they are used, imports a
 * drawing file as a block definition, and repoints block references to another block. Each public
 * method opens its own transaction on the given database and commits only at the end, so an
 * exception part-way leaves the drawing unchanged. DrawAxes takes the layout from AxisGrid.Build
 * and maps local grid coordinates into the world before adding entities through UtilDraw. Swap
 * first reads the old attribute values, then repoints the reference, then fills the new attributes
 * by position using BlockSwap.MapAttributes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Utilities.Logic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>Thao tác AutoCAD cho bộ công cụ CAD nhỏ.</summary>
internal static class DraftToolService
{
    /// <summary>
    /// Passed with every entity that DrawAxes adds, whether axis line, bubble or dimension.
    /// </summary>
    public const string AxisTag = "CC_TRUC";

    public sealed record AxisResult(int Lines, int Bubbles, int Dims,
        AxisGridLayout Layout);

    /// <summary>
    /// LostTags collects tags from every swapped reference, compared case-insensitively; Skipped
    /// counts references that sit inside the new block's own definition.
    /// </summary>
    public sealed record SwapResult(int Swapped, int AttributesCopied,
        HashSet<string> LostTags, int Skipped);

    /// <summary>Dựng lưới trục tại điểm gốc theo góc xoay, trên mặt phẳng
    /// XY.</summary>
    public static AxisResult DrawAxes(Database db, Point3d origin,
        double rotation, AxisGridSettings s)
    {
        // Build returns null with an error text for invalid settings, and that becomes a
        // UserException before any transaction is opened.
        var layout = AxisGrid.Build(s, out string error)
                     ?? throw new UserException(error);
        // Sizes in the settings are millimetres and are multiplied by UnitsPerMm. For example,
        // BubbleMm 8 with UnitsPerMm 1 gives a radius of 4.
        double upm = s.UnitsPerMm;
        double ext = s.OverhangMm * upm;
        double r = s.BubbleMm * upm / 2;
        double th = s.TextMm * upm;
        double off = s.DimOffsetMm * upm;
        double cs = Math.Cos(rotation), sn = Math.Sin(rotation);
        int lines = 0, bubbles = 0, dims = 0;

        // Rotates local (x, y) counterclockwise about origin and keeps origin.Z. With rotation
        // π/2, local (10, 0) maps to origin plus (0, 10).
        Point3d W(double x, double y) => new(
            origin.X + x * cs - y * sn, origin.Y + x * sn + y * cs, origin.Z);

        using var tr = db.TransactionManager.StartTransaction();
        var d = new UtilDraw(db, tr);
        var style = DrawHelper.EnsureTextStyle(db, tr);

        // The circle and the centred label share the centre point, and the label turns with the
        // grid. AdjustAlignment runs after the text is added so its position is recomputed from
        // AlignmentPoint.
        void Bubble(double cx, double cy, string label)
        {
            d.Add(new Circle(W(cx, cy), Vector3d.ZAxis, r), s.AxisLayer, AxisTag);
            var t = new DBText { TextString = label, Height = th,
                TextStyleId = style,
                Rotation = rotation,
                HorizontalMode = TextHorizontalMode.TextCenter,
                VerticalMode = TextVerticalMode.TextVerticalMid,
                AlignmentPoint = W(cx, cy) };
            d.Add(t, s.AxisLayer, AxisTag);
            t.AdjustAlignment(db);
            bubbles++;
        }

        // The low end is the bottom of vertical axes and the left of horizontal axes.
        bool lowBubble = s.Bubbles is AxisBubbleEnds.Both or AxisBubbleEnds.LowEnd;
        bool highBubble = s.Bubbles is AxisBubbleEnds.Both or AxisBubbleEnds.HighEnd;
        // Lines overrun the grid by ext, and bubble centres sit r beyond each line end so the
        // circle touches it. With Height 12000, ext 1000 and r 400, a vertical line runs from
        // -1000 to 13000 and its bubbles sit at -1400 and 13400.
        double loE = -ext, hiE = layout.Height + ext;
        double lfE = -ext, rtE = layout.Width + ext;
        foreach (var ln in layout.Vertical)
        {
            d.Add(new Line(W(ln.Offset, loE), W(ln.Offset, hiE)),
                s.AxisLayer, AxisTag);
            lines++;
            if (lowBubble) Bubble(ln.Offset, loE - r, ln.Label);
            if (highBubble) Bubble(ln.Offset, hiE + r, ln.Label);
        }
        foreach (var ln in layout.Horizontal)
        {
            d.Add(new Line(W(lfE, ln.Offset), W(rtE, ln.Offset)),
                s.AxisLayer, AxisTag);
            lines++;
            if (lowBubble) Bubble(lfE - r, ln.Offset, ln.Label);
            if (highBubble) Bubble(rtE + r, ln.Offset, ln.Label);
        }

        if (s.Dimensions)
        {
            // Millimetre drawings show whole numbers; other units show two decimals.
            int dec = s.Millimeter ? 0 : 2;
            // Dimension text is 70% of the bubble text height, floored so it stays positive when
            // TextMm is zero.
            double dimH = Math.Max(th * 0.7, 0.000001);
            void Dim(Point3d p1, Point3d p2, Point3d line, double ang)
            {
                // The empty text override lets the measured value show, and the current dimension
                // style is used.
                var dim = new RotatedDimension(ang, p1, p2, line, "", db.Dimstyle);
                d.Add(dim, s.DimLayer, AxisTag);
                CurveToolService.StyleDimension(dim, dimH, style, dec, comma: true);
                // Set after StyleDimension, so this tick size is the value kept.
                dim.Dimtsz = dimH * 0.6;
                dims++;
            }
            // Chain dimensions between neighbouring axes sit at -off, with the overall dimension
            // at -2·off. The overall one is drawn only with three or more axes, because with two
            // it would repeat the single chain dimension. Offsets 0, 6000 and 12000 give two 6000
            // dimensions and one 12000.
            if (layout.Vertical.Count > 1)
            {
                for (int i = 0; i + 1 < layout.Vertical.Count; i++)
                    Dim(W(layout.Vertical[i].Offset, 0),
                        W(layout.Vertical[i + 1].Offset, 0),
                        W(layout.Vertical[i].Offset, -off), rotation);
                if (layout.Vertical.Count > 2)
                    Dim(W(0, 0), W(layout.Width, 0), W(0, -2 * off), rotation);
            }
            // Same as the vertical case along local Y, with the dimension line at x = -off and the
            // angle turned by π/2.
            if (layout.Horizontal.Count > 1)
            {
                for (int i = 0; i + 1 < layout.Horizontal.Count; i++)
                    Dim(W(0, layout.Horizontal[i].Offset),
                        W(0, layout.Horizontal[i + 1].Offset),
                        W(-off, layout.Horizontal[i].Offset), rotation + Math.PI / 2);
                if (layout.Horizontal.Count > 2)
                    Dim(W(0, 0), W(0, layout.Height), W(-2 * off, 0),
                        rotation + Math.PI / 2);
            }
        }
        tr.Commit();
        return new AxisResult(lines, bubbles, dims, layout);
    }

    /// <summary>Block định nghĩa trong bản vẽ — [Tên (số dùng), ...]; chỉ đếm
    /// tham chiếu trực tiếp, block ẩn-danh gộp vào tên chính.</summary>
    public static List<(string Name, int Used)> BlockNames(Database db)
    {
        var list = new List<(string Name, int Used)>();
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt)
        {
            var rec = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
            // Skips layouts, xref and dependent definitions, and anonymous or starred names,
            // leaving only named user blocks.
            if (rec.IsLayout || rec.IsFromExternalReference || rec.IsDependent
                || rec.IsAnonymous || rec.Name.StartsWith("*", StringComparison.Ordinal))
                continue;
            // Direct references are counted, plus references to each anonymous variant of the
            // definition, so dynamic block instances count under their base name.
            int count = rec.GetBlockReferenceIds(true, false).Count;
            foreach (ObjectId anon in rec.GetAnonymousBlockIds())
                count += ((BlockTableRecord)tr.GetObject(anon, OpenMode.ForRead))
                    .GetBlockReferenceIds(true, false).Count;
            list.Add((rec.Name, count));
        }
        tr.Commit();
        // The list is sorted by name, ignoring case.
        return list.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Nhập bản vẽ bắt kỳ làm một block mới — tên trả về.</summary>
    public static string ImportBlock(Database db, string path)
    {
        if (!File.Exists(path))
            throw new UserException("Không thấy tệp " + path);
        // The block takes the file name without extension, so Door.dwg becomes "Door".
        string name = Path.GetFileNameWithoutExtension(path);
        // Creates a database without default content or a document, used only as the source for
        // Insert.
        using var templ = new Database(false, true);
        // AutoCAD read errors are turned into a UserException naming the file.
        try { templ.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, ""); }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        { throw new UserException("Không đọc được bản vẽ " + Path.GetFileName(path) + ": " + ex.Message); }
        db.Insert(name, templ, true);
        return name;
    }

    /// <summary>Đổi block đã chọn (hoặc trong phạm vi) sang block mới: block
    /// động tính theo tên gốc, tùy chọn chép/ánh xạ chữ thuộc tính; giữ vị
    /// trí, còn xoay, tỉ lệ và lớp theo cài đặt.</summary>
    public static SwapResult Swap(Database db, IEnumerable<ObjectId>? ids,
        BlockSwapSettings s)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        // The target block must already exist; nothing is created here.
        if (!bt.Has(s.NewBlock))
            throw new UserException("Bản vẽ chưa có block \"" + s.NewBlock + "\".");
        var newRec = (BlockTableRecord)tr.GetObject(bt[s.NewBlock], OpenMode.ForRead);
        // Only non-constant attribute definitions, in definition order, because constant ones get
        // no attribute references.
        var newAtts = newRec.Cast<ObjectId>()
            .Select(i => tr.GetObject(i, OpenMode.ForRead)).OfType<AttributeDefinition>()
            .Where(a => !a.Constant).ToList();

        // When layerId is null, each reference keeps its own layer. Otherwise a blank Layer means
        // the current layer, and any other name goes through EnsureStandard.
        ObjectId? layerId = null;
        if (!s.KeepLayer)
            layerId = s.Layer.Trim().Length > 0
                ? LayerService.EnsureStandard(db, tr, s.Layer.Trim())
                : db.Clayer;

        // Explicit ids take precedence. Otherwise the scope decides between entities of the
        // current space and entities of every layout block.
        IEnumerable<ObjectId> targets = ids ?? (s.Scope == BlockSwapScope.CurrentSpace
            ? ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead))
                .Cast<ObjectId>().ToList()
            : bt.Cast<ObjectId>()
                .Select(id => (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead))
                .Where(r => r.IsLayout).SelectMany(r => r.Cast<ObjectId>()).ToList());

        int swapped = 0, copied = 0, skipped = 0;
        var lost = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (ObjectId id in targets)
        {
            // Checks the class before opening, so other entities are never opened.
            if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(BlockReference)))) continue;
            var br = tr.GetObject(id, OpenMode.ForRead, false, true) as BlockReference;
            if (br == null) continue;
            // A dynamic block resolves to its base definition, so name matching sees the real name
            // rather than an anonymous variant.
            ObjectId cur = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
            var curRec = (BlockTableRecord)tr.GetObject(cur, OpenMode.ForRead);
            if (curRec.IsLayout || curRec.IsFromExternalReference
                || cur == bt[s.NewBlock]
                || !BlockSwap.NameMatches(curRec.Name, s.Targets)) continue;
            // Counted as skipped instead of swapped, because repointing it would make the new
            // block contain itself.
            if (br.OwnerId == bt[s.NewBlock]) { skipped++; continue; }
            // Values are keyed by tag ignoring case; for duplicate tags the first one wins, and
            // MText attributes are read from their contents.
            var old = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            br.UpgradeOpen();
            var attRefs = new List<AttributeReference>();
            // Copied to a list before the collection is changed below.
            foreach (ObjectId attId in br.AttributeCollection.Cast<ObjectId>().ToList())
            {
                if (attId.IsErased) continue;
                var ar = tr.GetObject(attId, OpenMode.ForWrite, false, true)
                    as AttributeReference;
                if (ar == null || ar.IsErased) continue;
                if (!old.ContainsKey(ar.Tag))
                    old[ar.Tag] = ar.IsMTextAttribute
                        ? ar.MTextAttribute.Contents : ar.TextString;
                attRefs.Add(ar);
            }

            // Only the definition changes, so the insertion point stays.
            br.BlockTableRecord = bt[s.NewBlock];
            if (!s.KeepRotation) br.Rotation = 0;
            if (!s.KeepScale) br.ScaleFactors = new Scale3d(1);
            if (layerId != null) br.LayerId = layerId.Value;

            var (values, attCopied, attLost) = BlockSwap.MapAttributes(
                newAtts.Select(a => (a.Tag, a.TextString)).ToList(), old, s.CopyAttributes);
            // Attribute references are matched by position. With three old and two new, two are
            // reused and the third is erased; with one old and three new, one is reused and two
            // are created.
            for (int k = 0; k < newAtts.Count; k++)
            {
                AttributeReference ar;
                if (k < attRefs.Count)
                {
                    ar = attRefs[k];
                    // Uses BlockTransform after rotation and scale were reset above, so the
                    // attributes follow the final transform.
                    ar.SetAttributeFromBlock(newAtts[k], br.BlockTransform);
                    ar.TextString = values[k];
                }
                else
                {
                    ar = new AttributeReference();
                    ar.SetAttributeFromBlock(newAtts[k], br.BlockTransform);
                    ar.TextString = values[k];
                    br.AttributeCollection.AppendAttribute(ar);
                    tr.AddNewlyCreatedDBObject(ar, true);
                }
                // Any justification other than BaseLeft needs its position recomputed from the
                // alignment point.
                if (newAtts[k].Justify != AttachmentPoint.BaseLeft)
                    ar.AdjustAlignment(db);
            }
            // Thuộc tính cũ thừa (block mới ít thuộc tính hơn) — xóa bớt.
            for (int k = newAtts.Count; k < attRefs.Count; k++)
                attRefs[k].Erase();

            copied += attCopied;
            foreach (string t in attLost) lost.Add(t);
            swapped++;
        }
        // All swaps commit together, so a failure on any reference discards every change.
        tr.Commit();
        return new SwapResult(swapped, copied, lost, skipped);
    }
}
