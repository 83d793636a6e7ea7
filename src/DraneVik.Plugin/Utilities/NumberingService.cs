/*
 * Numbers drawing entities in one of three ways: placing new text, rewriting the number in
 * existing text, or setting a block attribute. Every public method opens and commits its own
 * transaction, so Batch reads all anchors in one pass and then runs one transaction per edit. Each
 * edit returns a Done record that Undo uses to reverse it. Batch can also collect NumberMarks,
 * which Resolve later turns into NumberedSpots, looking up the nearest point or block for edited
 * text. AttributeTags lists the tags that SetAttribute can target.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Utilities.Logic;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>
/// Numbers things — the AutoNUMBER tool itself. Three targets: add a fresh text
/// object, change the number already in existing text, or fill an existing block's
/// attribute. Each edit is its own transaction; the last edit can be undone.
/// </summary>
internal static class NumberingService
{
    /// <summary>The one place new numbers go.</summary>
    public const string TextLayer = "GC-CHU";

    /// <summary>What we did, so Undo can put it back. Created = we added this object.</summary>
    public sealed record Done(ObjectId Id, bool Created, string? OldText, string? Tag);

    /// <summary>
    /// Which number went where. <c>At</c> is null for edited text — <see cref="Resolve"/>
    /// then looks up the point nearest that text.
    /// </summary>
    public sealed record NumberMark(string Label, Point3d? At, ObjectId Text);

    // add --------------------------------------------------------------

    /// <summary>A text entity at <paramref name="at"/>, on GC-CHU with the shared CHU style.</summary>
    public static Done PlaceText(Database db, Point3d at, string text,
        NumberingSettings s, double rotation = 0)
    {
        using var tr = db.TransactionManager.StartTransaction();
        UtilDraw utils = new(db, tr);
        ObjectId style = DrawHelper.EnsureTextStyle(db, tr);
        // A zero or negative TextHeight falls back to 2.5, the same default Batch uses for its
        // cell size and gap.
        double height = s.TextHeight > 0 ? s.TextHeight : 2.5;

        // With BottomLeft attachment, the MText's Location is its lower-left corner, so both kinds
        // of text start at the given point.
        Entity e = s.UseMText
            ? utils.Add(new MText { Contents = text, TextHeight = height, Location = at,
                Rotation = rotation, TextStyleId = style,
                Attachment = AttachmentPoint.BottomLeft }, TextLayer)
            : utils.Add(new DBText { TextString = text, Height = height, Position = at,
                Rotation = rotation, TextStyleId = style }, TextLayer);

        tr.Commit();
        // Created is true, so Undo erases this object rather than restoring any text.
        return new Done(e.ObjectId, Created: true, OldText: null, Tag: null);
    }

    // edit -------------------------------------------------------------

    /// <summary>
    /// Changes an existing text. <paramref name="numberOnly"/> keeps the rest of the
    /// wording ("Sondajul 241" → "Sondajul 242"), otherwise <paramref name="number"/>
    /// is the whole text. <paramref name="locked"/> is set when the layer won't let
    /// us write (the user may want to unlock it).
    /// </summary>
    public static Done? EditText(Database db, ObjectId id, string number, bool numberOnly,
        out bool locked)
    {
        locked = false;
        using var tr = db.TransactionManager.StartTransaction();
        Done? done = null;

        DBObject o = tr.GetObject(id, OpenMode.ForRead);
        if (o is Entity e)
        {
            // A text on a locked layer is left untouched. It returns null with locked set, so
            // Batch counts it under Locked rather than Failed.
            if (tr.GetObject(e.LayerId, OpenMode.ForRead) is LayerTableRecord sheet && sheet.IsLocked)
            { locked = true; tr.Commit(); return null; }
        }

        // Only text is opened for write. Any other entity falls through with done still null, and
        // Batch counts it as failed.
        if (o is DBText or MText) o.UpgradeOpen();
        if (o is DBText t)
        {
            done = new Done(id, false, t.TextString, null);
            t.TextString = numberOnly
                ? AutoNumber.ReplaceLastNumber(t.TextString, number)
                : number;
        }
        else if (o is MText mt)
        {
            // OldText keeps the raw Contents, formatting codes included, so Undo restores them.
            // When numberOnly is set and Contents holds formatting, the replacement works on the
            // plain Text, so the new Contents carries no formatting.
            done = new Done(id, false, mt.Contents, null);
            mt.Contents = numberOnly
                ? AutoNumber.ReplaceLastNumber(mt.Contents == mt.Text ? mt.Contents : mt.Text, number)
                : number;
        }

        tr.Commit();
        return done;
    }

    // attribute --------------------------------------------------------

    /// <summary>Sets one attribute of a block reference (SONDAJ, DENUMIRE…) to a plain number.</summary>
    public static Done? SetAttribute(Database db, ObjectId blockRef, string tag, string value)
    {
        using var tr = db.TransactionManager.StartTransaction();
        Done? done = null;

        if (tr.GetObject(blockRef, OpenMode.ForRead) is BlockReference bref)
            foreach (ObjectId aid in bref.AttributeCollection)
                if (tr.GetObject(aid, OpenMode.ForRead, false, true) is AttributeReference ar
                    && string.Equals(ar.Tag, tag.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    ar.UpgradeOpen();
                    done = new Done(aid, false, ar.TextString, ar.Tag);
                    ar.TextString = value;
                    if (ar.IsMTextAttribute) ar.UpdateMTextAttribute(); // keep the shown MText in step
                    break;
                }

        tr.Commit();
        // Stays null when the object is not a block reference or no tag matches, and Batch then
        // counts the item as failed.
        return done;
    }

    /// <summary>Puts back what <see cref="Done"/> recorded.</summary>
    public static void Undo(Database db, Done d)
    {
        using var tr = db.TransactionManager.StartTransaction();
        // The object is opened for write even on a locked layer. An object that has since been
        // erased is skipped, so undoing twice does nothing.
        DBObject o = tr.GetObject(d.Id, OpenMode.ForWrite, true, true);
        if (o is not null && !o.IsErased)
        {
            if (d.Created) o.Erase();
            else if (o is AttributeReference ar)
            {
                ar.TextString = d.OldText ?? "";
                if (ar.IsMTextAttribute) ar.UpdateMTextAttribute();
            }
            else if (o is DBText t) t.TextString = d.OldText ?? "";
            else if (o is MText mt) mt.Contents = d.OldText ?? "";
        }

        tr.Commit();
    }

    // batch ------------------------------------------------------------

    /// <summary>
    /// Each entity's anchor: a block's or point's position, a circle's centre, else the
    /// centre of the entity itself; with its text height (or size) and elevation.
    /// Entities without a centre are left out.
    /// </summary>
    public static List<(ObjectId Id, double X, double Y, double Height, double Z)> Anchors(Database db,
        IEnumerable<ObjectId> ids)
    {
        List<(ObjectId, double, double, double, double)> r = [];
        using var tr = db.TransactionManager.StartTransaction();

        foreach (ObjectId id in ids)
        {
            // Non-entities are skipped without any record, so the returned list can be shorter
            // than ids.
            if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;

            (double X, double Y)? xy = e switch
            {
                BlockReference b => (b.Position.X, b.Position.Y),
                DBPoint p => (p.Position.X, p.Position.Y),
                Circle c => (c.Center.X, c.Center.Y),
                _ => UtilDraw.Center(e),
            };
            // UtilDraw.Center may give null, and such an entity is dropped, which leaves it out of
            // Batch entirely.
            if (xy is not { } at) continue;

            double height = e switch
            {
                DBText t => t.Height,
                MText mt => mt.TextHeight,
                _ => UtilDraw.Height(e),
            };
            // Only blocks, points and circles carry their own Z. Every other anchor gets elevation
            // 0.
            double z = e switch
            {
                BlockReference b => b.Position.Z,
                DBPoint p => p.Position.Z,
                Circle c => c.Center.Z,
                _ => 0,
            };
            r.Add((id, at.X, at.Y, height, z));
        }
        tr.Commit();
        return r;
    }

    /// <summary>
    /// Numbers a whole selection in the order the user asked. Each number goes on its
    /// own anchor — the entity's reference point (position, or circle centre).
    /// </summary>
    public static (int Numbered, int Failed, int Locked) Batch(Database db,
        IReadOnlyList<ObjectId> ids, NumberingSettings s,
        IReadOnlyList<(double X, double Y)> path, double rotation = 0,
        List<NumberMark>? marks = null)
    {
        List<(ObjectId Id, double X, double Y, double Height, double Z)> anchors = Anchors(db, ids);
        // Batch uses the median positive height as its cell size. For example, the heights [2, 3,
        // 5, 8] give heights[4 / 2] = 5.
        List<double> heights = anchors.Select(a => a.Height).Where(v => v > 0)
            .OrderBy(v => v).ToList();
        // When Target is its default value, or no anchor has a positive height, the cell falls
        // back to TextHeight or 2.5.
        double cell = s.Target == default || heights.Count == 0
            ? (s.TextHeight > 0 ? s.TextHeight : 2.5)
            : heights[heights.Count / 2];

        // The cell scaled by 0.6 is passed to the ordering, so a cell of 5 gives 3. The default
        // Order value becomes Rows.
        List<int> order = AutoNumber.Order(
            anchors.Select(a => (a.X, a.Y)).ToList(),
            s.Order == default ? NumberOrder.Rows : s.Order,
            cell * 0.6, path);

        int numbered = 0, failed = 0, locked = 0;
        // New text is offset by half the text height in both X and Y, so a height of 2.5 puts it
        // 1.25 up and right of the anchor, at Z 0.
        double gap = (s.TextHeight > 0 ? s.TextHeight : 2.5) * 0.5;

        foreach (int idx in order)
        {
            var a = anchors[idx];
            // The label index is the count of successes so far, so failed or locked items use no
            // number and the numbers stay consecutive.
            string label = AutoNumber.Format(s, numbered);
            bool wasLocked = false;

            // new text just off the anchor's top-right corner
            Done? done = s.Target switch
            {
                NumberTarget.NewText => PlaceText(db, new Point3d(a.X + gap, a.Y + gap, 0), label, s, rotation),
                NumberTarget.EditText => EditText(db, a.Id, label, s.ReplaceNumberOnly, out wasLocked),
                _ => SetAttribute(db, a.Id, s.AttributeTag, label),
            };

            // Only EditText ever sets wasLocked.
            if (wasLocked) locked++;
            else if (done is null) failed++;
            else
            {
                numbered++;
                // New text and attributes record the anchor with its Z. Edited text records no
                // point, so Resolve looks one up from the text itself.
                marks?.Add(new NumberMark(label,
                    s.Target != NumberTarget.EditText
                        ? new Point3d(a.X, a.Y, a.Z) : (Point3d?)null, a.Id));
            }
        }
        return (numbered, failed, locked);
    }

    /// <summary>Where an existing block sits (X/Y/Z). Null if it isn't a block reference.</summary>
    public static Point3d? BlockPosition(Database db, ObjectId id)
    {
        using var tr = db.TransactionManager.StartTransaction();
        Point3d? at = tr.GetObject(id, OpenMode.ForRead) is BlockReference b ? b.Position : null;
        tr.Commit();
        return at;
    }

    /// <summary>
    /// Gives each mark its point. A mark without one re-reads its text and takes the
    /// nearest point or block insertion in the text's own space, within
    /// <paramref name="radius"/>. A mark that finds none stays with its label and no point.
    /// </summary>
    public static (List<NumberedSpot> Spots, List<string> Unresolved) Resolve(Database db,
        IReadOnlyList<NumberMark> marks, double radius)
    {
        List<NumberedSpot> spots = [];
        List<string> missing = [];
        using var tr = db.TransactionManager.StartTransaction();

        // Points are cached per owning space, so each space is scanned only once however many
        // marks it holds.
        Dictionary<ObjectId, List<(double X, double Y, double Z)>> points = [];

        foreach (NumberMark m in marks)
        {
            Point3d? at = m.At;
            if (at is null && tr.GetObject(m.Text, OpenMode.ForRead, true, true) is Entity te
                && !te.IsErased)
            {
                // A DBText uses Position only for BaseLeft justification and AlignmentPoint for
                // all others. MText uses Location, and any other entity uses the origin.
                Point3d p = te is DBText t0 ? (t0.Justify == AttachmentPoint.BaseLeft ? t0.Position : t0.AlignmentPoint)
                    : te is MText m0 ? m0.Location
                    : Point3d.Origin;

                if (!points.TryGetValue(te.OwnerId, out List<(double X, double Y, double Z)> near))
                    points[te.OwnerId] = near = PointsIn(tr, te.OwnerId);

                // A negative index means no point lies within the radius, so the mark stays
                // without a point and its label goes to Unresolved.
                int i = NumberedCoordinates.Nearest(near, p.X, p.Y, radius);
                if (i >= 0) at = new Point3d(near[i].X, near[i].Y, near[i].Z);
            }

            // An erased or missing text also arrives here with no point and is reported as
            // unresolved.
            if (at is { } pos)
                spots.Add(new NumberedSpot(m.Label, pos.X, pos.Y,
                    NumberedCoordinates.Height(pos.Z)));
            else
                missing.Add(m.Label);
        }
        tr.Commit();
        return (spots, missing);
    }

    /// <summary>The positions of the points and block references in one space.</summary>
    private static List<(double X, double Y, double Z)> PointsIn(Transaction tr, ObjectId space)
    {
        List<(double, double, double)> r = [];
        RXClass pt = RXObject.GetClass(typeof(DBPoint)), br = RXObject.GetClass(typeof(BlockReference));
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(space, OpenMode.ForRead))
        {
            // Filtering on ObjectClass avoids opening every entity. The match is on the exact
            // class, so types derived from BlockReference, such as tables, are skipped.
            if (id.ObjectClass != pt && id.ObjectClass != br) continue;
            Point3d p = tr.GetObject(id, OpenMode.ForRead) is DBPoint d ? d.Position
                : ((BlockReference)tr.GetObject(id, OpenMode.ForRead)).Position;
            r.Add((p.X, p.Y, p.Z));
        }
        return r;
    }

    // block definitions -----------------------------------------------

    /// <summary>
    /// The block definitions' attribute tags for the target combo (deduped, ignoring case),
    /// read from at most 200 definitions.
    /// </summary>
    public static List<string> AttributeTags(Database db)
    {
        SortedSet<string> tags = new(StringComparer.OrdinalIgnoreCase);
        using var tr = db.TransactionManager.StartTransaction();
        BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);

        int scanned = 0;
        foreach (ObjectId bid in bt)
        {
            var rec = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
            // Layouts, external references and blocks without attribute definitions are skipped
            // before counting, so the limit of 200 counts only qualifying definitions.
            if (rec.IsLayout || rec.IsFromExternalReference || !rec.HasAttributeDefinitions)
                continue;
            if (++scanned > 200) break;
            foreach (ObjectId id in rec)
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is AttributeDefinition ad
                    && !ad.Constant)
                    tags.Add(ad.Tag.ToUpperInvariant());
        }
        tr.Commit();
        return tags.ToList();
    }
}
