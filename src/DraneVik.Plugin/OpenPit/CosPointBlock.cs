/*
 * Creates, updates and inserts an elevation-point block whose height is the Z of its insertion
 * point, with attribute labels for the full elevation, its split whole and fractional parts, a
 * point number and a code. Ensure builds the definition, or brings an existing one up to date. To
 * do so it syncs the font through UpdateFont and the label placement through UpdateLabelLayout,
 * then pushes any change to every inserted block through RelayoutPoints and Reapply. Insert, SetZ
 * and WriteLabels fill in the precomputed label text. SetState records each point's import
 * position and status in XData under XApp and colours the block to match.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Khối điểm cos ZALDELIA_DIEMCOS.
///
/// • Z nằm ở POSITION (tọa độ điểm chèn) → COPY/MOVE tự mang Z theo.
///   Quy ước cao độ = Z điểm chèn.
/// • Nhãn cos TÍNH SẴN. Khi nhãn tách số nguyên-số lẻ: phần nguyên
///   canh PHẢI tại điểm−GAP; phần lẻ canh TRÁI tại điểm+GAP, cùng đáy
///   → số lẻ bám sau dấu phẩy.
/// </summary>
public static class CosPointBlock
{
    public const string Name = "ZALDELIA_DIEMCOS";
    public const string DefaultLayer = "TD-DIEM_COS";
    public const string TagStt = "STT";
    public const string TagCode = "MA";
    public const string TagZ = "CAODO";
    // Cao độ tách theo phần để chữ số lẻ bám sau dấu phẩy.
    public const string TagWhole = "COS_NGUYEN";
    public const string TagFraction = "COS_LE";
    /// <summary>
    /// Registered application name for the state XData; EnsureRegApp must have run in the database
    /// before SetState writes XData under it.
    /// </summary>
    public const string XApp = "ZALDELIA_COS";

    /// <summary>Màu khối thiếu nguồn (ACI 1).</summary>
    public const short NoSourceColor = 1;

    /// <summary>Màu khối xung đột (ACI 30).</summary>
    public const short ConflictColor = 30;

    /// <summary>Khe hở giữa điểm và nhãn (đơn vị bản vẽ).</summary>
    public const double Gap = 0.35;

    /// <summary>
    /// Tạo định nghĩa khối nếu chưa có; trả id định nghĩa. Định nghĩa có
    /// sẵn được cập nhật font/width theo cài đặt và bố cục nhãn.
    /// </summary>
    public static ObjectId Ensure(
        Database db, Transaction tr, int decimals = 2)
    {
        // The app name is registered on every call, so later SetState calls can attach XData to
        // blocks whether or not the definition already existed.
        EnsureRegApp(db, tr);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

        if (bt.Has(Name))
        {
            var existing = bt[Name];
            // The font is synced before the layout because UpdateLabelLayout measures the glyph
            // bearing with the attribute's current style. UpdateLabelLayout is evaluated first in
            // the condition, so short-circuiting never skips it even when the style already
            // changed.
            var styleChanged = UpdateFont(db, tr, existing);
            // Định nghĩa đổi font/bố cục → áp lại các khối đã chèn.
            if (UpdateLabelLayout(tr, existing) || styleChanged)
                RelayoutPoints(db, tr, existing);
            return existing;
        }

        var s = NumberFont.Load();
        var style = NumberFont.Style(db, tr, s.Font);
        // Widths outside the open range 0.1 to 5 fall back to 1.0, so a stored width of 0 yields
        // 1.0.
        var w = s.Width is > 0.1 and < 5 ? s.Width : 1.0;

        // The block table is opened for write only on this creation path; the update path above
        // reads it only.
        bt.UpgradeOpen();
        var rec = new BlockTableRecord { Name = Name, Origin = Point3d.Origin };
        rec.Comments =
            "Điểm cos ZALDELIA CAD — cao độ = Z điểm chèn, tự cập nhật khi copy / di chuyển";

        // The record must be added to the table and transaction before entities are appended to
        // it.
        var id = bt.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);

        // Hình học: dấu chấm + vòng tròn nhỏ.
        Entity(new DBPoint(Point3d.Origin));
        Entity(new Circle(Point3d.Origin, Vector3d.ZAxis, 0.1));

        Entity(AttDef(TagZ, "Cao độ (m)"));
        Entity(AttDef(TagWhole, "Cos — phần nguyên"));
        Entity(AttDef(TagFraction, "Cos — số lẻ"));
        Entity(AttDef(TagStt, "Số thứ tự / tên điểm"));
        Entity(AttDef(TagCode, "Mã điểm"));

        return id;

        // Children go on layer 0 with ByBlock colour and lineweight, so each inserted block shows
        // its own colour, which is what the status colours set in SetState rely on.
        void Entity(Entity e)
        {
            e.Layer = "0";
            e.Color = Color.FromColorIndex(ColorMethod.ByBlock, 0); // BYBLOCK
            e.LineWeight = LineWeight.ByBlock;
            rec.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        }

        AttributeDefinition AttDef(string tag, string prompt)
        {
            // Whole part is right-aligned at x = -0.35 and fraction left-aligned at x = +0.35,
            // both on baseline 0, so the two read as one number across the point. The full
            // elevation sits below (y = -1.4) and is created invisible. STT goes above, and MA
            // falls to the centred default at y = -1.2.
            var (halign, x, y, height) = LabelLayout(tag);
            var ad = new AttributeDefinition
            {
                Tag = tag,
                Prompt = prompt,
                TextString = "",
                Height = height,
                TextStyleId = style,
                WidthFactor = w,
                Invisible = tag == TagZ,
                HorizontalMode = halign,
                VerticalMode = TextVerticalMode.TextBase,
            };
            // Left-aligned text is shifted left by the "0" glyph's side bearing, so its ink starts
            // exactly at the gap. With a bearing of 0.08, the position becomes 0.35 - 0.08 = 0.27.
            var position = new Point3d(
                halign == TextHorizontalMode.TextLeft ? x - LeftBearing(ad) : x,
                y, 0);
            ad.Position = position;
            // Non-left justifications are placed by the alignment point, so it is set to the same
            // point as the position.
            if (halign != TextHorizontalMode.TextLeft) ad.AlignmentPoint = position;
            return ad;
        }
    }

    /// <summary>
    /// Bố cục nhãn theo tag: (căn ngang, x, y, chiều cao) trong hệ tọa độ khối.
    /// </summary>
    private static (TextHorizontalMode halign, double x, double y, double height)
        LabelLayout(string tag) =>
        tag switch
        {
            TagWhole => (TextHorizontalMode.TextRight, -Gap, 0.0, 1.0),
            TagFraction => (TextHorizontalMode.TextLeft, Gap, 0.0, 1.0),
            TagZ => (TextHorizontalMode.TextLeft, Gap, -1.4, 0.8),
            TagStt => (TextHorizontalMode.TextLeft, Gap, 1.3, 0.7),
            _ => (TextHorizontalMode.TextCenter, 0.0, -1.2, 0.7),
        };

    /// <summary>Khoảng lùi bên trái chữ "0" theo style/chiều cao/width của
    /// thuộc tính. Đọc từ GeometricExtents để đúng mọi style/kích cỡ.</summary>
    private static double LeftBearing(AttributeDefinition ad)
    {
        // Measuring the extents of a temporary unattached "0" can throw for some styles; any
        // failure means no bearing correction.
        try
        {
            using DBText t =
                new()
                {
                    TextString = "0",
                    Height = ad.Height,
                    WidthFactor = ad.WidthFactor,
                    TextStyleId = ad.TextStyleId,
                    Position = Point3d.Origin,
                };
            var x = t.GeometricExtents.MinPoint.X;
            // Only a bearing strictly between 0 and 0.5 is trusted, rounded to six places so later
            // distance comparisons are stable. Anything else counts as 0.
            return x is > 0 and < 0.5 ? Math.Round(x, 6) : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Đồng bộ kiểu chữ thuộc tính trong định nghĩa khối theo cài đặt.
    /// Bắt buộc sửa cả định nghĩa để block mới insert nhận ngay.
    /// </summary>
    public static bool UpdateFont(
        Database db,
        Transaction tr,
        ObjectId def)
    {
        var s = NumberFont.Load();
        // Same width clamp as in Ensure, so both paths agree on the expected width.
        var w = s.Width is > 0.1 and < 5 ? s.Width : 1.0;
        var style = ObjectId.Null;
        var changed = false;
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad)
                continue;
            if (ad.Tag is not (TagStt or TagCode or TagZ or TagWhole or TagFraction))
                continue;
            // The style is resolved lazily, only once an attribute with one of the five tags is
            // found, and then reused for the rest of the loop.
            if (style.IsNull) style = NumberFont.Style(db, tr, s.Font);
            // Attributes already on the target style and width are left closed for write, so a
            // second call returns false.
            if (ad.TextStyleId == style && Math.Abs(ad.WidthFactor - w) < 1e-9)
                continue;
            ad.UpgradeOpen();
            ad.TextStyleId = style;
            ad.WidthFactor = w;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Đồng bộ bố cục nhãn (căn, điểm chèn, chiều cao, ẩn tag cao độ) trong
    /// định nghĩa khối theo LabelLayout. Idempotent: so điểm chèn thật —
    /// đúng bố cục = không đổi. Trả true nếu có sửa.
    /// </summary>
    public static bool UpdateLabelLayout(Transaction tr, ObjectId def)
    {
        var changed = false;
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead)
                    is not AttributeDefinition ad
                || ad.Tag is not (TagStt or TagCode or TagZ
                    or TagWhole or TagFraction))
                continue;

            // The layout is derived from the tag alone, so any of the five tags can be repaired
            // regardless of its current justification.
            var (halign, x, y, height) = LabelLayout(ad.Tag);
            var z = ad.Tag == TagZ;
            // When the height is already right, the bearing can be measured now. Otherwise it must
            // wait until the new height is applied below.
            var heightOk = Math.Abs(ad.Height - height) < 1e-9;
            if (halign == TextHorizontalMode.TextLeft && heightOk)
                x -= LeftBearing(ad);
            var expected = new Point3d(x, y, 0);
            // The point compared depends on the current justification: Position for left-aligned
            // text, AlignmentPoint for the rest.
            var cur = ad.HorizontalMode == TextHorizontalMode.TextLeft
                ? ad.Position
                : ad.AlignmentPoint;
            // Nothing is written when justification, point (within 1e-6), height and the
            // visibility rule all match. That keeps the method idempotent.
            if (ad.HorizontalMode == halign
                && cur.DistanceTo(expected) < 1e-6
                && heightOk
                && ad.Invisible == z)
                continue;

            ad.UpgradeOpen();
            ad.Invisible = z;
            ad.Height = height;
            ad.HorizontalMode = halign;
            ad.VerticalMode = TextVerticalMode.TextBase;
            // Only after the height is updated is the bearing measured at the correct size.
            if (halign == TextHorizontalMode.TextLeft && !heightOk)
                expected = new Point3d(x - LeftBearing(ad), y, 0);
            // For left alignment, x is still the raw layout value here, so subtracting the bearing
            // once gives the intended point.
            ad.Position = expected;
            if (halign != TextHorizontalMode.TextLeft)
                ad.AlignmentPoint = expected;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Áp lại thuộc tính theo định nghĩa cho mọi khối cos chưa bị xoá
    /// trong bản vẽ; trả số khối đã áp.
    /// </summary>
    public static int RelayoutPoints(
        Database db, Transaction tr, ObjectId def)
    {
        var n = 0;
        var br =(BlockTableRecord) tr.GetObject(def, OpenMode.ForRead);
        // Only direct references are returned; each one is still checked below for erasure.
        foreach (ObjectId rid in br.GetBlockReferenceIds(true, false))
        {
            if (rid.IsErased) continue;
            if (tr.GetObject(rid, OpenMode.ForRead) is not BlockReference r)
                continue;
            // References owned by an erased block record are skipped.
            if (r.OwnerId.IsErased) continue;
            Reapply(r, tr, db, null);
            n++;
        }
        return n;
    }

    /// <summary>
    /// Ẩn/hiện nhãn stt/mã theo cờ, đồng thời áp lại thuộc tính theo định nghĩa.
    /// </summary>
    public static void ApplyLabels(
        BlockReference br,
        Transaction tr,
        Database db,
        bool showStt,
        bool showCode)
    {
        // Unlike RelayoutPoints, this passes explicit flags, so the STT and MA visibility is
        // overwritten rather than kept.
        Reapply(br, tr, db, (showStt, showCode));
    }

    /// <summary>
    /// Đồng bộ attribute theo định nghĩa khối hiện tại (font/layout/height),
    /// giữ text/layer/màu; show = null giữ nguyên trạng thái ẩn/hiện.
    /// </summary>
    private static void Reapply(
        BlockReference br,
        Transaction tr,
        Database db,
        (bool showStt, bool showCode)? show)
    {
        var defs = new Dictionary<string, AttributeDefinition>();
        // A reference to an erased definition has nothing to sync from, so it is left as it is.
        if (br.BlockTableRecord.IsErased) return;

        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad) continue;
            // Constant definitions have no attribute references to sync.
            if (ad.Constant) continue;
            defs[ad.Tag] = ad;
        }
        foreach (ObjectId rid in br.AttributeCollection)
        {
            if (rid.IsErased) continue;
            if (tr.GetObject(rid, OpenMode.ForRead) is not AttributeReference old) continue;
            if (!defs.TryGetValue(old.Tag, out var def)) continue;

            // With flags given, STT and MA take their visibility from them, for example showStt =
            // false hides STT. All other tags, and every tag when show is null, keep their current
            // visibility.
            var invisible = show is { } state && old.Tag is TagStt or TagCode
                ? old.Tag == TagStt ? !state.showStt : !state.showCode
                : old.Invisible;
            // Opened for write even when on a locked layer, so relayout is not blocked by layer
            // locks.
            var r = (AttributeReference)tr.GetObject(rid, OpenMode.ForWrite, false, true);
            var text = r.TextString;
            var layer = r.LayerId;
            // Text, layer and colour are captured first because SetAttributeFromBlock resets them
            // from the definition.
            var color = r.Color;

            r.SetAttributeFromBlock(def, br.BlockTransform);
            r.TextString = text;
            r.LayerId = layer;
            r.Color = color;
            r.Invisible = invisible;
            // Non-left or non-baseline text needs its alignment recomputed after the position
            // change, or it would display at the old spot.
            if ((r.HorizontalMode != TextHorizontalMode.TextLeft)
                || (r.VerticalMode != TextVerticalMode.TextBase))
                r.AdjustAlignment(db);
        }
    }

    /// <summary>
    /// Places a new point at (x, y, z), fills every non-constant attribute from the definition, and
    /// records the point as status Ok with its XY.
    /// </summary>
    public static BlockReference Insert(
        Database db,
        Transaction tr,
        BlockTableRecord space,
        ObjectId def,
        ObjectId layer,
        double x,
        double y,
        double z,
        string stt,
        string code,
        double scale,
        int decimals = 2,
        bool showStt = false,
        bool showCode = false)
    {
        // A scale of zero or less becomes 1.
        var br = new BlockReference(new Point3d(x, y, z), def)
        {
            ScaleFactors = new Scale3d(scale > 0 ? scale : 1),
            LayerId = layer,
        };
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);

        // Nhãn cos tính sẵn + giá trị theo tag.
        var (whole, frac) = CosLabel.Split(z, decimals);
        // Tags not in this map get an empty string; a null STT or MA becomes an empty string too.
        var vals = new Dictionary<string, string>
        {
            [TagZ] = CosLabel.Full(z),
            [TagWhole] = whole,
            [TagFraction] = frac,
            [TagStt] = stt ?? "",
            [TagCode] = code ?? "",
        };

        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad) continue;
            if (ad.Constant) continue;

            var r = new AttributeReference();
            r.SetAttributeFromBlock(ad, br.BlockTransform);
            // The values are written after SetAttributeFromBlock, so the definition's empty
            // default never survives.
            r.TextString = vals.TryGetValue(ad.Tag, out var v) ? v : "";
            r.LayerId = layer;
            // Only STT and MA follow the flags; CAODO keeps the invisibility inherited from its
            // definition.
            if (ad.Tag == TagStt)
                r.Invisible = !showStt;
            else if (ad.Tag == TagCode)
                r.Invisible = !showCode;
            if (r.HorizontalMode != TextHorizontalMode.TextLeft
                || r.VerticalMode != TextVerticalMode.TextBase)
                r.AdjustAlignment(db);

            br.AttributeCollection.AppendAttribute(r);
            tr.AddNewlyCreatedDBObject(r, true);
        }

        // The import position stored is the given XY. Since the status is Ok and the new block has
        // no status colour, SetState leaves its colour as it is.
        SetState(br, x, y, CosStatus.Ok);
        return br;
    }

    /// <summary>
    /// Đổi cao độ khối: dời theo Z rồi ghi lại nhãn cao độ tính sẵn.
    /// </summary>
    public static void SetZ(
        BlockReference br,
        Transaction tr,
        Database db,
        double z,
        int decimals = 2)
    {
        // Elevation is the insertion Z, so changing it is a vertical displacement; a change under
        // 1e-9 skips the move.
        var delta = z - br.Position.Z;
        if (Math.Abs(delta) > 1e-9)
            br.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, delta)));
        // The labels are rewritten even when no move happened, so they always match z.
        WriteLabels(br, tr, db, z, decimals);
    }

    /// <summary>
    /// Ghi lại nhãn cao độ tính sẵn cho Z cho trước.
    /// Chỉ đụng các attribute cao độ — stt/mã không đổi.
    /// </summary>
    public static void WriteLabels(
        BlockReference br,
        Transaction tr,
        Database db,
        double z,
        int decimals = 2)
    {
        // The split is computed once and shared by the whole and fraction tags.
        var (whole, frac) = CosLabel.Split(z, decimals);
        foreach (ObjectId rid in br.AttributeCollection)
        {
            if (rid.IsErased) continue;
            if (tr.GetObject(rid, OpenMode.ForRead) is not AttributeReference r)
                continue;
            var text = r.Tag switch
            {
                TagZ => CosLabel.Full(z),
                TagWhole => whole,
                TagFraction => frac,
                _ => null,
            };
            // Other tags map to null and are skipped, as is any label already showing the right
            // text; nothing is opened for write in either case.
            if (text is null || r.TextString == text) continue;

            // Reopened for write, including on locked layers, only when the text actually changes.
            r = (AttributeReference)tr.GetObject(rid, OpenMode.ForWrite, false, true);
            r.TextString = text;
            if ((r.HorizontalMode != TextHorizontalMode.TextLeft)
                || (r.VerticalMode != TextVerticalMode.TextBase))
                r.AdjustAlignment(db);
        }
    }

    /// <summary>Đổi chiều cao hiển thị: scale khối quanh điểm chèn.</summary>
    public static bool SetHeight(BlockReference br, double height)
    {
        // The X scale is taken as the current display height.
        var current = br.ScaleFactors.X;
        // Zero or negative inputs, or no change, return false without touching the block.
        if (height <= 0 || current <= 0 || Math.Abs(current - height) < 1e-9)
            return false;
        // Scaling is by the ratio about the insertion point, so the position and Z stay put:
        // current 0.5 and target 1 give a factor of 2.
        br.TransformBy(Matrix3d.Scaling(height / current, br.Position));
        return true;
    }

    /// <summary>
    /// Đặt layer của attribute theo layer hiện tại của khối.
    /// Idempotent: attribute đã đúng layer = no-op, không đổi TextString.
    /// Trả số attribute đã đổi.
    /// </summary>
    public static int SyncTextLayer(BlockReference br, Transaction tr)
    {
        var n = 0;
        var layer = br.LayerId;
        foreach (ObjectId rid in br.AttributeCollection)
        {
            if (rid.IsErased) continue;
            if (tr.GetObject(rid, OpenMode.ForRead) is not AttributeReference r)
                continue;
            // Only attributes on a different layer are opened for write and counted.
            if (r.LayerId == layer) continue;
            r = (AttributeReference)tr.GetObject(rid, OpenMode.ForWrite, false, true);
            r.LayerId = layer;
            n++;
        }
        return n;
    }

    // ─── Xoay phẳng + lưu trạng thái (XData) + màu ──

    /// <summary>
    /// true khi khối đang dựng đúng (theo góc xoay, scale X/Y và pháp tuyến Z).
    /// </summary>
    public static bool IsUpright(BlockReference br) =>
        CosUpright.IsUpright(
            br.Rotation, br.ScaleFactors.X, br.ScaleFactors.Y, br.Normal.Z);

    /// <summary>
    /// Đưa khối về pháp tuyến Z, góc xoay 0, scale đều theo |X|; nhãn dựng lại.
    /// </summary>
    public static void MakeUpright(
        BlockReference br,
        Transaction tr,
        Database db)
    {
        // A mirrored X scale becomes positive, and a zero scale becomes 1.
        var s = Math.Abs(br.ScaleFactors.X);
        br.Normal = Vector3d.ZAxis;
        br.Rotation = 0;
        br.ScaleFactors = new Scale3d(s > 0 ? s : 1);
        // The attributes are rebuilt for the new transform while their visibility is kept.
        Reapply(br, tr, db, null);
    }

    /// <summary>
    /// Returns the text of the first live attribute with the given tag, or an empty string if there
    /// is none.
    /// </summary>
    public static string Attr(
        BlockReference br,
        Transaction tr,
        string tag)
    {
        foreach (ObjectId rid in br.AttributeCollection)
        {
            if (rid.IsErased) continue;
            if (tr.GetObject(rid, OpenMode.ForRead)
                    is AttributeReference r
                && r.Tag == tag)
                return r.TextString;
        }
        return "";
    }

    /// <summary>Trạng thái lưu trong XData (null = không có hoặc thiếu dữ liệu).</summary>
    public static (double x, double y, CosStatus status)? GetState(BlockReference br)
    {
        // The result buffer is disposed when the method exits.
        using var rb = br.GetXDataForApplication(XApp);
        if (rb is null) return null;
        var v = rb.AsArray();
        // The entries read are 0 for the app name, 1 and 2 for x and y, and 3 for the status, in
        // the order SetState writes them.
        if (v.Length < 4) return null;
        return ((double)v[1].Value, (double)v[2].Value, (CosStatus)(short)v[3].Value);
    }

    /// <summary>
    /// Writes the position and status to XData, then sets a status colour: ACI 1 for NoSource, ACI
    /// 30 for Conflict, ByLayer otherwise.
    /// </summary>
    public static void SetState(
        BlockReference br,
        double x,
        double y,
        CosStatus status)
    {
        Core.Xd.Set(
            br, new[]
            {
                new TypedValue(1001, XApp),
                new TypedValue(1040, x),
                new TypedValue(1040, y),
                new TypedValue(1070, (short)status),
            });

        var color = status switch
        {
            CosStatus.NoSource => Color.FromColorIndex(
                ColorMethod.ByAci,
                NoSourceColor),
            CosStatus.Conflict => Color.FromColorIndex(
                ColorMethod.ByAci,
                ConflictColor),
            _ => Color.FromColorIndex(ColorMethod.ByLayer, 256),
        };
        // Any prior status colour is recognised by its exact ACI value.
        var prior = br.Color.ColorMethod == ColorMethod.ByAci && br.Color.ColorIndex == NoSourceColor
            ? CosStatus.NoSource
            : br.Color.ColorMethod == ColorMethod.ByAci && br.Color.ColorIndex == ConflictColor
                ? CosStatus.Conflict
                : (CosStatus?)null;
        // An Ok status resets the colour only if the block still shows a status colour. For
        // example, ACI 1 goes back to ByLayer, while a user's ACI 5 is left alone.
        if (status != CosStatus.Ok || prior.HasValue)
            br.Color = color;
    }

    public static void EnsureRegApp(Database db, Transaction tr) =>
        Core.Xd.EnsureApp(db, tr, XApp);

    /// <summary>
    /// A block counts as this point type when its live definition has exactly this name.
    /// </summary>
    public static bool IsCos(BlockReference br, Transaction tr) =>
        !br.BlockTableRecord.IsNull && !br.BlockTableRecord.IsErased
        && ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name == Name;
}
