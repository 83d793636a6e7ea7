/*
 * Creates drafting entities in the given block space inside the caller's open transaction, scaling
 * every paper-millimetre size by the sheet scale and tagging each entity with the app name and the
 * sheet tag. Every primitive passes through Add, which sets the layer and linetype scale, appends
 * the entity, tags it and records its id while a group is open. A group runs from BeginGroup to
 * EndGroup, and between those calls the caller may rotate or move it. Inside a group, Callout only
 * queues a note with its feature point. EndGroup then lays the queued notes into left and right
 * gutters clear of dimension text, small notes and earlier leaders, and returns every id drawn,
 * the callout leaders included.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core.Drafting;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Passport.Logic;

namespace DraneVik.Plugin.Features.Passport.Drawing;

/// <summary>
/// Low-level primitive creation. The model is drawn at real scale — every length is
/// paper mm × the requested scale, and every text height is the paper height × scale.
/// </summary>
public sealed class SheetWriter
{
    /// <summary>
    /// Registration name written as the first XDATA item on every entity; the constructor registers
    /// it so Add can tag.
    /// </summary>
    public const string App = "ZALDELIA";
    public const double CalloutRow = 6d;

    private readonly Database _db;
    private readonly Transaction _tr;
    private readonly BlockTableRecord _space;
    private readonly int _scale;
    private readonly string _tag;
    /// <summary>
    /// Text, dimension and leader style ids are resolved once here and reused by every primitive.
    /// </summary>
    private readonly ObjectId _times, _bold, _dim, _leader;
    /// <summary>
    /// Linetype scale that Add gives to every entity.
    /// </summary>
    private readonly double _lts;
    /// <summary>
    /// Cache, so each layer name is ensured at most once per writer.
    /// </summary>
    private readonly Dictionary<string, ObjectId> _layers = new();
    /// <summary>
    /// Non-null only between BeginGroup and EndGroup; Add appends each new id to it, and
    /// RotateGroup, GroupExtents and callout placement act on it.
    /// </summary>
    private List<ObjectId>? _group;

    /// <summary>Callouts collected inside a group, waiting to be laid out once the group sits where it finally belongs.</summary>
    private List<(string text, V2 arrow, int side, string layer)>? _callouts;

    public SheetWriter(Database db, Transaction tr, BlockTableRecord space, int scale, string tag)
    {
        _db = db; _tr = tr; _space = space; _scale = scale; _tag = tag;
        // Registered before anything else, because Add writes XDATA under this name.
        EnsureRegApp(db, tr);
        _times  = ZaldeliaDrafting.TextStyle(db, tr, bold: false);
        _bold   = ZaldeliaDrafting.TextStyle(db, tr, bold: true);
        _dim    = ZaldeliaDrafting.EnsureDimStyle(db, tr, scale);
        _leader = ZaldeliaDrafting.EnsureLeaderStyle(db, tr, scale);
        _lts    = ZaldeliaDrafting.LinetypeScale(db, scale);
    }

    public Database Db => _db;
    public Transaction Tr => _tr;
    public int Scale => _scale;
    public string Tag => _tag;

    /// <summary>
    /// At scale 100, P(2.5) is 250 drawing units, so a 2.5 mm paper text height becomes 250 in the
    /// model.
    /// </summary>
    public double P(double paperMm) => paperMm * _scale;

    public ObjectId Layer(string name)
    {
        // New layers are ensured with colour 7 and the default line weight; names already seen
        // come straight from the cache.
        if (!_layers.TryGetValue(name, out var id))
            _layers[name] = id = LayerService.EnsureStandard(_db, _tr, name, 7,
                LineWeight.ByLineWeightDefault);
        return id;
    }

    public void BeginGroup()
    {
        // Starting a group discards the ids and queued callouts of any earlier group that was not
        // ended.
        _group = new List<ObjectId>();
        _callouts = new List<(string, V2, int, string)>();
    }

    /// <summary>Where the group's drawn geometry sits right now.</summary>
    public Extents3d? GroupExtents() => _group is null ? null : Extents(_group);

    /// <summary>
    /// Swings the whole group, callouts included, about a point. Text turns with the
    /// group but is kept readable.
    /// </summary>
    public void RotateGroup(V2 center, double angle)
    {
        // Outside a group, or for a near-zero angle, nothing changes.
        if (_group is null || Math.Abs(angle) < 1e-12) return;

        var M = Matrix3d.Rotation(angle, Vector3d.ZAxis, P3(center));
        foreach (var id in _group)
        {
            // Every entity is turned by the same matrix, so the geometry keeps its relative
            // layout.
            var e = (Entity)_tr.GetObject(id, OpenMode.ForWrite);
            e.TransformBy(M);
            if (e is MText m)
            {
                // Text on the cut-mark layer stays horizontal; elsewhere text still
                // turns to match the run it describes.
                if (e.Layer.Equals("HC-GC_VET_CAT", StringComparison.OrdinalIgnoreCase))
                    m.Rotation = 0;
                else
                    m.Rotation = Readable(m.Rotation);
            }
            else if (e is DBText t) t.Rotation = Readable(t.Rotation);
        }
        if (_callouts is not null)
            for (var i = 0; i < _callouts.Count; i++)
            {
                var c = _callouts[i];
                // Queued callouts are not entities yet, so their arrow points are turned by hand
                // about the same centre to stay on their features.
                _callouts[i] = (c.text, center + (c.arrow - center).Rotate(angle), c.side, c.layer);
            }
    }

    /// <summary>
    /// Holds text within ±90° so it is never set upside-down.
    /// </summary>
    private static double Readable(double a)
    {
        // Normalises into (−π, π] and then flips by π any angle past vertical, so results lie in
        // (−π/2, π/2]. Example: 200° (3.49 rad) becomes −160° (−2.79), which is past −90°, so
        // adding π gives 20°.
        a %= Math.PI * 2;
        if (a <= -Math.PI) a += Math.PI * 2;
        if (a > Math.PI) a -= Math.PI * 2;
        if (a > Math.PI / 2 + 1e-9) a -= Math.PI;
        else if (a <= -Math.PI / 2 + 1e-9) a += Math.PI;
        return a;
    }

    public List<ObjectId> EndGroup()
    {
        // Without an open group an empty list comes back.
        var list = _group ?? new List<ObjectId>();
        var callouts = _callouts;
        // Placement runs while _group still holds this list, so the leaders it draws join the
        // returned ids.
        if (callouts is { Count: > 0 }) PlaceCallouts(list, callouts);
        _group = null;
        _callouts = null;
        return list;
    }

    /// <summary>
    /// Annotate a feature from inside a group. The callout is held until the group is
    /// ended, when its final position is known; its side follows <paramref name="side"/>
    /// or its place relative to the group's centre, and its height is kept clear of
    /// dimension text, notes and earlier leaders. Outside a group the leader is drawn at once.
    /// </summary>
    public void Callout(string text, V2 arrow,
        int side = 0, string layer = "HC-GC_GHI_CHU")
    {
        if (_callouts is null)                     // outside a group — draw it right away
        {
            // Outside a group, side 0 or a positive side puts the knee 8 paper mm right and up; a
            // negative side puts it left and up.
            var dir = side < 0 ? -1 : 1;
            Leader(text, arrow, arrow + new V2(dir * P(8), P(8)), layer, dir);
            return;
        }
        _callouts.Add((text, arrow, side, layer));
    }

    /// <summary>
    /// Lands the callouts in two gutters to the left and right of the group. Each one
    /// starts just above its feature and steps down and up by a row until its leader
    /// crosses neither dimension text, a note, nor an earlier leader. A callout that
    /// lands anyway is still right; one that lands twice is useless.
    /// </summary>
    private void PlaceCallouts(List<ObjectId> group, List<(string text, V2 arrow, int side, string layer)> items)
    {
        // The gutters are set from the group's extents; if nothing has geometry, the span of the
        // arrow points is used instead.
        var env = Extents(group);
        double x0 = env?.MinPoint.X ?? items.Min(i => i.arrow.X);
        double x1 = env?.MaxPoint.X ?? items.Max(i => i.arrow.X);
        double cx = (x0 + x1) / 2;
        // One gutter row is 6 paper mm, for example 600 units at scale 100.
        double row = P(6);

        // What is already down on the sheet. Reading the open transaction keeps this
        // independent of which layer a dimension happens to sit on.
        var boxes = new List<(V2 min, V2 max)>();
        foreach (var id in group)
        {
            var obj = _tr.GetObject(id, OpenMode.ForRead);
            if (obj is Dimension d)
            {
                // Empty text or "<>" means the measured value is shown, so its rounded number
                // sizes the box.
                var s = !string.IsNullOrEmpty(d.DimensionText) && d.DimensionText != "<>"
                    ? d.DimensionText : d.Measurement.ToString("0");
                // A dimension's extents name its whole line, which would stop every
                // callout beside it. What a callout competes with is the number itself,
                // so the clear zone is the dimension text's own box.
                var w = Math.Max(s.Length * 0.75, 1.4) * P(1.8) / 2 + P(0.4);
                boxes.Add((new V2(d.TextPosition.X - w, d.TextPosition.Y - w),
                           new V2(d.TextPosition.X + w, d.TextPosition.Y + w)));
                continue;
            }
            // A small note is kept clear so the next callout stacks past it.
            if (obj is MText m && m.TextHeight <= P(2.5) * 1.01)
                try
                {
                    var e = m.GeometricExtents;
                    boxes.Add((new V2(e.MinPoint.X, e.MinPoint.Y), new V2(e.MaxPoint.X, e.MaxPoint.Y)));
                }
                catch (Autodesk.AutoCAD.Runtime.Exception) { /* no extents */ }
        }

        var placed = new List<(V2 arrow, V2 landing)>();
        foreach (var side in new[] { -1, 1 })
        {
            // An explicit side wins by its sign. Side 0 goes left when the arrow lies left of the
            // group's centre, otherwise right. The highest features come first, so they claim the
            // rows nearest themselves.
            var pick = items.Where(i => (i.side != 0 ? Math.Sign(i.side) : (i.arrow.X < cx ? -1 : 1)) == side)
                .OrderByDescending(i => i.arrow.Y).ToList();
            if (pick.Count == 0) continue;
            // The landing x sits 6 paper mm beyond the group's edge on that side.
            double ex = side < 0 ? x0 - P(6) : x1 + P(6);
            // Callouts are drawn into the left and right gutters only, so a gutter
            // that fills up wraps down instead of crossing the drawing.
            var taken = new List<double>();
            foreach (var it in pick)
            {
                // The search starts 2 paper mm above the feature.
                double baseY = it.arrow.Y + P(2);
                double? y = null, firstFree = null;
                // Candidates move outward: baseY, then one row below, one above, two below and so
                // on up to 12 rows, so lower rows win ties. At scale 100 with baseY 1200 the order
                // is 1200, 600, 1800, 0, 2400.
                for (int rr = 0; rr <= 12 && y is null; rr++)
                {
                    var cands = rr == 0 ? new[] { baseY } : new[] { baseY - rr * row,
                                                                    baseY + rr * row };
                    foreach (var cand in cands)
                    {
                        // A height within 95% of a row of one already used on this side is
                        // skipped, so stacked notes do not share a row.
                        if (taken.Any(u => Math.Abs(u - cand) < row * 0.95)) continue;
                        // Records the first unused row even when its leader is blocked, as a
                        // fallback.
                        firstFree ??= cand;
                        if (Clear(it.arrow, new V2(ex, cand))) { y = cand; break; }
                    }
                }
                // Fallback order: first clear row, then first unused row, then baseY even if it is
                // already taken.
                double ry = y ?? firstFree ?? baseY;   // a fully-blocked run still beats a lost label
                taken.Add(ry);
                // Each placed leader becomes an obstacle for every later one, on both sides.
                placed.Add((it.arrow, new V2(ex, ry)));
                // Both forms receive the gutter point as the knee and the side as the direction.
                if (K01Notes) K01Leader(it.text, it.arrow, new V2(ex, ry), it.layer, side);
                else Leader(it.text, it.arrow, new V2(ex, ry), it.layer, side);
            }
        }

        // Only the straight run from the feature to the gutter point is tested; text beyond it is
        // not.
        bool Clear(V2 a, V2 b) =>
            !boxes.Any(bx => SegHitsBox(a, b, bx.min, bx.max)) &&
            !placed.Any(p => SegCross(a, b, p.arrow, p.landing));
    }

    /// <summary>
    /// When set, callouts are drawn as a polyline leader with an arrowhead and the
    /// note set over one or two lines on the landing, instead of a multileader.
    /// </summary>
    public bool K01Notes { get; set; }

    /// <summary>
    /// A long note is split onto two lines: at " mức " where the note carries a level
    /// index, otherwise at the space nearest its middle once it runs past 22 characters.
    /// The first line sits above the landing, the second below it.
    /// </summary>
    private void K01Leader(string text, V2 arrow, V2 knee, string layer, int side)
    {
        var t = text.Trim();
        string line1 = t, line2 = "";
        // mi > 0 requires text before the marker, so a note that starts with it is not split this
        // way; the second line keeps the marker word and drops only the leading space.
        int mi = t.IndexOf(" mức ", StringComparison.OrdinalIgnoreCase);
        if (mi > 0) { line1 = t.Substring(0, mi); line2 = t.Substring(mi + 1); }
        else if (t.Length > 22)
        {
            int mid = t.Length / 2;
            // LastIndexOf searches back from the middle, so the first line tends to be the shorter
            // one. If no space lies before the middle, the first space after it is used, and a
            // note with no space stays whole.
            int sp = t.LastIndexOf(' ', mid);
            if (sp < 0) sp = t.IndexOf(' ', mid);
            if (sp > 0) { line1 = t.Substring(0, sp); line2 = t.Substring(sp + 1); }
        }
        // Estimated text width plus 2 paper mm. Twenty characters at scale 100 give 20×200×0.52 +
        // 200 = 2280 units.
        double len = Math.Max(line1.Length, line2.Length) * P(2.0) * 0.52 + P(2);
        var landing = knee + new V2(side * len, 0);
        Poly(new List<V2> { arrow, knee, landing }, layer);
        // A direction from the knee to the arrow makes the wedge tip touch the feature.
        Arrow(arrow, arrow - knee, 2, layer);
        // Both lines are centred on the landing's midpoint, 0.4 paper mm off the line.
        var mid2 = (knee + landing) * 0.5;
        Text(line1, mid2 + new V2(0, P(0.4)), 2, layer, AttachmentPoint.BottomCenter);
        if (line2.Length > 0)
            Text(line2, mid2 - new V2(0, P(0.4)), 2, layer, AttachmentPoint.TopCenter);
    }

    /// <summary>Signed area of the triangle o–a–b (which side of o–a the point b lies on).</summary>
    private static double Cross(V2 o, V2 a, V2 b) =>
        (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    /// <summary>Segment intersection (proper crossing only).</summary>
    private static bool SegCross(V2 p1, V2 p2, V2 q1, V2 q2)
    {
        // The products must be strictly below zero, so each segment's ends lie on opposite sides
        // of the other. Touching, shared endpoints or collinear overlap are not crossings.
        double d1 = Cross(q1, q2, p1), d2 = Cross(q1, q2, p2);
        double d3 = Cross(p1, p2, q1), d4 = Cross(p1, p2, q2);
        return d1 * d2 < 0 && d3 * d4 < 0;
    }

    /// <summary>Does segment a–b come within (or stab) the box min–max?</summary>
    private static bool SegHitsBox(V2 a, V2 b, V2 min, V2 max)
    {
        bool Inside(V2 p, V2 mn, V2 mx) => p.X >= mn.X && p.X <= mx.X && p.Y >= mn.Y && p.Y <= mx.Y;
        // An endpoint inside counts, which also covers a segment lying wholly inside the box.
        if (Inside(a, min, max) || Inside(b, min, max)) return true;
        var bl = new V2(min.X, min.Y); var br = new V2(max.X, min.Y);
        var tr = new V2(max.X, max.Y); var tl = new V2(min.X, max.Y);
        // Otherwise the segment must properly cross one of the four edges.
        return SegCross(a, b, bl, br) || SegCross(a, b, br, tr) ||
               SegCross(a, b, tr, tl) || SegCross(a, b, tl, bl);
    }

    /// <summary>WCS extents of entities, tolerating ones with no geometry (empty Hatch).</summary>
    public Extents3d? Extents(IEnumerable<ObjectId> ids)
    {
        Extents3d? e = null;
        foreach (var id in ids)
        {
            // Erased ids are skipped, and the result stays null when no entity yields extents.
            if (id.IsErased) continue;
            if (_tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
            try
            {
                // Entities without geometry throw here and are left out of the union.
                var ex = ent.GeometricExtents;
                if (e is null) e = ex;
                else
                {
                    var a = e.Value;
                    a.AddExtents(ex);
                    e = a;
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception) { /* no extents */ }
        }
        return e;
    }

    /// <summary>
    /// Moves the given entities by one displacement, skipping erased ones.
    /// </summary>
    public void Move(IEnumerable<ObjectId> ids, Vector3d v)
    {
        var M = Matrix3d.Displacement(v);
        foreach (var id in ids)
        {
            if (id.IsErased) continue;
            // Opened with forceOpenOnLockedLayer, so entities on locked layers move too.
            if (_tr.GetObject(id, OpenMode.ForWrite, false, true) is Entity ent) ent.TransformBy(M);
        }
    }

    public T Add<T>(T e, string layer) where T : Entity
    {
        // Layer and linetype scale are set before appending, so the entity enters the space with
        // them.
        e.LayerId = Layer(layer);
        e.LinetypeScale = _lts;
        _space.AppendEntity(e);
        _tr.AddNewlyCreatedDBObject(e, true);
        // Tag each entity in XDATA with the application and this sheet's tag, so a
        // later redraw can find what it drew.
        Core.Xd.Set(e, new[]
        {
            new TypedValue((int)DxfCode.ExtendedDataRegAppName, App),
            new TypedValue((int)DxfCode.ExtendedDataAsciiString, _tag)
        });
        // The id is recorded only while a group is open.
        _group?.Add(e.ObjectId);
        return e;
    }

    // -------------------------------------------------------------- primitives

    public static Point3d P3(V2 v) => new Point3d(v.X, v.Y, 0);

    public Line Line(V2 a, V2 b, string layer) =>
        Add(new Line(P3(a), P3(b)), layer);

    public Polyline Path(IReadOnlyList<PathSeg> segs, string layer, bool closed = false)
    {
        // An empty list adds nothing and returns null, since ToPolyline reads the last segment.
        if (segs.Count == 0) return null!;
        return Add(ToPolyline(segs, closed), layer);
    }

    public Polyline Poly(IReadOnlyList<V2> pts, string layer, bool closed = false)
    {
        var pl = new Polyline();
        for (int i = 0; i < pts.Count; i++)
            pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        pl.Closed = closed;
        return Add(pl, layer);
    }

    /// <summary>Hatch of a closed polygon ring with the given predefined pattern.</summary>
    public Hatch Fill(IReadOnlyList<V2> ring, string layer, string pattern, double paperPatternScale)
    {
        // The boundary is a separate drawn polyline that the hatch loop refers to by id.
        var loop = Poly(ring, layer, closed: true);
        var h = new Hatch();
        Add(h, layer);                                  // append first, per the AutoCAD hatch rule
        // Pattern scale follows the sheet scale and is set before the pattern so that it applies.
        h.PatternScale = paperPatternScale * _scale;
        h.SetHatchPattern(HatchPatternType.PreDefined, pattern);
        try
        {
            h.AppendLoop(HatchLoopTypes.Outermost, new ObjectIdCollection { loop.ObjectId });
            h.EvaluateHatch(true);
            return h;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // On failure the hatch is dropped from the group and erased; the boundary polyline
            // stays.
            _group?.Remove(h.ObjectId);
            h.Erase();
            return null!;
        }
    }

    /// <summary>Build a polyline from path segments (sweep bulges preserved).</summary>
    public static Polyline ToPolyline(IReadOnlyList<PathSeg> segs, bool closed = false)
    {
        var pl = new Polyline();
        int i = 0;
        // Each segment gives its start point with its bulge. An open path then adds the last end
        // point, so three segments make four vertices, while a closed one relies on Closed to
        // return to the start.
        foreach (var s in segs) pl.AddVertexAt(i++, new Point2d(s.A.X, s.A.Y), s.Bulge, 0, 0);
        if (!closed) pl.AddVertexAt(i, new Point2d(segs[segs.Count - 1].B.X, segs[segs.Count - 1].B.Y), 0, 0, 0);
        pl.Closed = closed;
        return pl;
    }

    public MText Text(string contents, V2 at, double paperHeight, string layer,
        AttachmentPoint attach = AttachmentPoint.BottomCenter, bool bold = false, double rotation = 0,
        double paperWidth = 0)
    {
        var t = new MText
        {
            Contents = contents,
            TextHeight = P(paperHeight),
            TextStyleId = bold ? _bold : _times,
            Location = P3(at),
            Attachment = attach,
            Rotation = rotation
        };
        // A width of 0 leaves the text unwrapped.
        if (paperWidth > 0) t.Width = P(paperWidth);       // wraps long names without overlapping the adjacent room
        return Add(t, layer);
    }

    public AlignedDimension Aligned(V2 a, V2 b, V2 line, string layer = "HC-GC_KICH_THUOC")
    {
        // Empty text lets the dimension show its measured value in the shared dimension style.
        var d = new AlignedDimension(P3(a), P3(b), P3(line), "", _dim);
        Add(d, layer);
        // Rebuild the dimension block now that the entity sits in the drawing with its style.
        d.RecomputeDimensionBlock(true);
        return d;
    }

    public RotatedDimension Rotated(double angle, V2 a, V2 b, V2 line, string layer = "HC-GC_KICH_THUOC")
    {
        // Same steps as Aligned, but measured along the given angle.
        var d = new RotatedDimension(angle, P3(a), P3(b), P3(line), "", _dim);
        Add(d, layer);
        d.RecomputeDimensionBlock(true);
        return d;
    }

    public RadialDimension Radial(V2 center, V2 onArc, double paperLeader, string layer = "HC-GC_KICH_THUOC")
    {
        // Leader length is in paper mm, scaled like every other size.
        var d = new RadialDimension(P3(center), P3(onArc), P(paperLeader), "", _dim);
        Add(d, layer);
        d.RecomputeDimensionBlock(true);
        return d;
    }

    /// <summary>
    /// Feature callout: a multileader from the feature point to a landing, with the note
    /// set just above the landing on the side the leader runs toward.
    /// </summary>
    public MLeader Leader(string text, V2 arrow, V2 landing, string layer = "HC-GC_GHI_CHU",
        int dir = 0)
    {
        // Direction 0 follows the side on which the landing lies relative to the arrow.
        if (dir == 0) dir = landing.X >= arrow.X ? 1 : -1;
        // Database defaults first, so the leader and its text pick up the drawing's settings.
        var m = new MLeader();
        m.SetDatabaseDefaults(Db);
        m.MLeaderStyle = _leader;
        m.ContentType = ContentType.MTextContent;      // the MText is the note body
        // Height and style are stated again after the defaults are applied, so the
        // defaults do not override them.
        var mt = new MText { Contents = text, TextHeight = P(2.0), TextStyleId = _times };
        mt.SetDatabaseDefaults(Db);
        mt.TextHeight = P(2.0);
        mt.TextStyleId = _times;
        var gap = P(3.1);                              // well clear of the arrowhead
        double lw = mt.ActualWidth, lh = mt.ActualHeight;
        if (lh <= 0) lh = P(2.0);                      // not laid out yet — use the text height
        // To the right, the text starts one gap past the landing; to the left, its width is
        // subtracted so it ends one gap before it. It is raised one line height plus 0.6 paper mm,
        // and at scale 100 the gap is 310.
        mt.Location = P3(landing + new V2(dir > 0 ? gap : -gap - lw, lh + P(0.6)));
        m.MText = mt;
        // The leader line starts at the landing and gets the arrow point as its first vertex; the
        // dogleg points toward the text side.
        int li = m.AddLeaderLine(P3(landing));
        m.AddFirstVertex(li, P3(arrow));
        m.SetDogleg(li, new Vector3d(dir, 0, 0));
        return Add(m, layer);
    }

    public BlockReference Insert(ObjectId block, V2 at, double rotation, string layer, double scale = 1)
    {
        var r = new BlockReference(P3(at), block) { Rotation = rotation };
        // The block scale is used as given, not multiplied by the sheet scale.
        r.ScaleFactors = new Scale3d(scale);
        return Add(r, layer);
    }

    /// <summary>Wedge arrowhead at a feature line; dir = travel direction into tip.</summary>
    public Polyline Arrow(V2 tip, V2 dir, double paperLen, string layer)
    {
        var u = dir.Unit;
        var back = tip - u * P(paperLen);
        var pl = new Polyline();
        // Width tapers from 0.35 of the length at the back to zero at the tip, so paperLen 2 at
        // scale 100 gives a 200-unit wedge 70 wide at its base.
        pl.AddVertexAt(0, new Point2d(back.X, back.Y), 0, P(paperLen * 0.35), 0);
        pl.AddVertexAt(1, new Point2d(tip.X, tip.Y), 0, 0, 0);
        return Add(pl, layer);
    }

    private static void EnsureRegApp(Database db, Transaction tr) => Core.Xd.EnsureApp(db, tr, App);
}
