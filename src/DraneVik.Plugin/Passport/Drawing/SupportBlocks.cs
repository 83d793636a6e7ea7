/*
 * Creates or rebuilds the AutoCAD block definitions for one support profile: a cross section, a
 * side elevation and a plan footing. Every builder goes through Begin, which either empties the
 * existing definition of the same name or creates a new one. Begin returns an adder that puts each
 * entity on a standard layer with a linetype scale. Section and Side check the feature gate on
 * every call and choose between a silhouette drawing and the bar model. The bar model builds an
 * assembly for each state, draws each member as its own nested block with a wipeout, and places
 * sample blocks for gongs, ties and caps. All objects are created inside the caller's transaction,
 * so nothing persists unless that transaction is committed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Drafting;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Passport.Logic;
using V2 = DraneVik.Plugin.Features.Passport.Logic.V2;

namespace DraneVik.Plugin.Features.Passport.Drawing;

/// <summary>
/// The block definitions of one support's drawing: cross section, side elevation and plan footing,
/// each a single definition reused as references. An existing definition is emptied and redrawn in place.
/// </summary>
public static class SupportBlocks
{
    /// <summary>Feature that switches on the bar model: section and side become an assembly of
    /// per-member shapes. Off = the silhouette model.</summary>
    public const string BarFeature = "kh53-bothanh";
    /// <summary>
    /// FootPlateT sets the plate thickness below each column foot. In the silhouette section it
    /// also adds to the reach of the gong strokes beyond half the steel height.
    /// </summary>
    private const double FootPlateW = 210, FootPlateT = 25; // mm
    private const double TieDia = 92.77919999999999;

    /// <summary>
    /// Names are keyed only by BlockKey, so two profiles with the same key share one definition,
    /// and the later build replaces the earlier content.
    /// </summary>
    public static string SectionName(SupportProfile p) => $"HC_VC_CD_{p.BlockKey}";
    public static string SideName(SupportProfile p) => $"HC_VC_CN_{p.BlockKey}";
    public static string FootName(SupportProfile p, bool small = false) =>
        $"HC_VC_CHAN_{BlockNames.FootKey(p)}{(small ? "_NHO" : "")}";

    /// <summary>Builds the three shapes for one profile; returns (section, side, foot).</summary>
    public static (ObjectId Section, ObjectId Side, ObjectId Foot) Ensure(
        Database db, Transaction tr, SupportProfile p) =>
        (Section(db, tr, p), Side(db, tr, p), Foot(db, tr, p));

    /// <summary>Cross section: inner and outer steel contours, footing plates, excavation lines,
    /// ground line, centre axis and the gong marks.</summary>
    public static ObjectId Section(Database db, Transaction tr, SupportProfile p)
    {
        // StateSuffix(Du) is empty, so the bar-model section for Du uses this same name. Toggling
        // the gate therefore redraws one definition instead of adding a second.
        if (BarModel) return SectionBars(db, tr, p, AssemblyState.Du);

        var (rec, add) = Begin(db, tr, SectionName(p),
            $"Vì {p.Code} — mặt cắt ngang (ZALDELIA, sinh từ danh mục tiết diện)");
        // The inner contour at offset 0 and the outer one at st bound a steel band of thickness
        // st. Both contours run down to -embed, below the ground line at y = 0.
        double st = p.SteelHeight, dExc = ProfileGeometry.ExcavationOffset(p), embed = p.Embed;
        // This one scale is computed once and reused for the dashed excavation line and the centre
        // axis.
        double excScale = ZaldeliaDrafting.LinetypeScale(db, 50);

        // Steel silhouette: inner and outer contour.
        var shape = ProfileGeometry.Contour(p, y0: 0, yEmbed: -embed);
        var steel = ProfileGeometry.Contour(p, y0: st, yEmbed: -embed);
        add(SheetWriter.ToPolyline(shape, false), "HC-VC_VI", 1);
        add(SheetWriter.ToPolyline(steel, false), "HC-VC_VI", 1);
        foreach (int sign in new[] { -1, 1 })
        {
            // For sign -1 this takes the left ends (start of the first segment), and for +1 the
            // right ends (end of the last segment). The closing line seals the band at its buried
            // foot.
            var a = sign < 0 ? shape[0].A : shape[^1].B;
            var b = sign < 0 ? steel[0].A : steel[^1].B;
            add(new Line(SheetWriter.P3(a), SheetWriter.P3(b)), "HC-VC_VI", 1);

            // The plate's top edge sits on the foot midpoint, and the plate spans 160 by 20 below
            // it. For example, m = (1500, -300) gives corners (1420, -320) and (1580, -300).
            var m = (a + b) * 0.5;
            add(Rect(m.X - 80, m.Y - 20, m.X + 80, m.Y), "HC-VC_VI", 1);
        }

        // Excavation offsets + the surface line across the full width.
        add(SheetWriter.ToPolyline(ProfileGeometry.Contour(p, y0: st + Math.Max(20, (dExc - st) / 2), yEmbed: 0),
            false), "HC-VC_CHEN", excScale);
        add(SheetWriter.ToPolyline(ProfileGeometry.Contour(p, y0: dExc, yEmbed: 0), false),
            "HC-LO_BIEN_DAO", 1);
        // The ground line reaches 300 past the excavation on each side. For example, Width 4000
        // and dExc 300 give halfW = 2600. The axis runs from 150 below the embed depth to 250
        // above the excavated crown.
        double halfW = p.Width / 2d + dExc + 300;
        add(new Line(new Point3d(-halfW, 0, 0), new Point3d(halfW, 0, 0)), "HC-LO_NEN", 1);
        add(new Line(new Point3d(0, -embed - 150, 0), new Point3d(0, p.Height + dExc + 250, 0)),
            "HC-LO_TIM", excScale);

        // Gong marks: a wide stroke across the steel at each gong point, along the local normal.
        var joint = ProfileGeometry.JointRight(p);
        // The left joint is the right joint mirrored in X, so both sides get the same pair of
        // marks.
        foreach (int sign in new[] { -1, 1 })
            foreach (var pt in GongPoints(p, new V2(joint.X * sign, joint.Y)))
            {
                // Each stroke is centred on its point and reaches st/2 + FootPlateT along the
                // normal on both sides. With st = 110 it is 110 + 50 = 160 long, drawn 24 wide.
                var n = Normal(p, pt);
                var w = pt - n * (st / 2 + FootPlateT);
                var out2 = pt + n * (st / 2 + FootPlateT);
                var pline = new Polyline();
                pline.AddVertexAt(0, new Point2d(w.X, w.Y), 0, 24, 24);
                pline.AddVertexAt(1, new Point2d(out2.X, out2.Y), 0, 24, 24);
                add(pline, "HC-VC_GONG", 1);
            }

        return rec.Id;
    }

    /// <summary>
    /// Yields two points, each half the overlap from the joint measured along the steel. On arcs,
    /// the arc length is turned into an angle as half / r. For example, half = 250 on r = 2000
    /// gives ±0.125 rad.
    /// </summary>
    private static IEnumerable<V2> GongPoints(SupportProfile p, V2 joint)
    {
        double half = p.Overlap / 2; // half the overlap on each side of the joint
        if (p.Kind == ProfileKind.HinhThang)
        {
            // On a trapezoid, Math.Sign(joint.X) picks the leg. The first point moves inward along
            // the top; the second moves down the leg toward its foot at ground level.
            var foot = new V2(Math.Sign(joint.X) * (p.Width / 2 + p.SteelHeight / 2), 0);
            yield return new V2(joint.X - Math.Sign(joint.X) * half, joint.Y);
            yield return joint + (foot - joint).Unit * half;
            yield break;
        }
        var v = ProfileGeometry.Vault(p);
        var c = v.CrownCenter;
        // A joint whose |X| is at or beyond the tangent point's |X| counts as on the shoulder,
        // with a 1-unit tolerance. Left-side joints use the shoulder centre mirrored in X.
        if (Math.Abs(joint.X) >= Math.Abs(v.Tangent.X) - 1 && !v.SingleArc) // on the shoulder: concentric with the shoulder arc
        {
            var foot = joint.X >= 0 ? v.ShoulderCenter : new V2(-v.ShoulderCenter.X, v.ShoulderCenter.Y);
            var r2 = (joint - foot).Len; var a02 = (joint - foot).Angle;
            var da2 = half / r2;
            yield return V2.Polar(foot, r2, a02 - da2);
            yield return V2.Polar(foot, r2, a02 + da2);
            yield break;
        }
        // On the crown (or a single-arc vault): concentric with the crown arc.
        {
            var r1 = (joint - c).Len; var a0 = (joint - c).Angle;
            var da1 = half / r1;
            yield return V2.Polar(c, r1, a0 - da1);
            yield return V2.Polar(c, r1, a0 + da1);
        }
    }

    /// <summary>Outward unit normal of the steel at a point: vertical on top of a trapezoid,
    /// perpendicular to its straight legs, radial on a vault.</summary>
    private static V2 Normal(SupportProfile p, V2 g)
    {
        // A point counts as on the top when it is within 1 unit of mid-steel height over the
        // crown. Otherwise the normal is the leg direction, from top corner down to foot, turned
        // perpendicular. For the left leg it is negated, so both legs face outward.
        if (p.Kind == ProfileKind.HinhThang)
        {
            if (g.Y >= p.Height + p.SteelHeight / 2 - 1) return new V2(0, 1);
            double s = Math.Sign(g.X);
            var dir = new V2(s * (p.Width - p.TopWidth) / 2, -p.Height).Left;
            return (s > 0 ? dir : dir * -1).Unit;
        }
        var v = ProfileGeometry.Vault(p);
        // Single-arc vaults and crown points are radial from the crown centre; shoulder points are
        // radial from the shoulder centre on their own side.
        if (v.SingleArc || Math.Abs(g.X) < Math.Abs(v.Tangent.X)) return (g - v.CrownCenter).Unit;
        var c = g.X >= 0 ? v.ShoulderCenter : new V2(-v.ShoulderCenter.X, v.ShoulderCenter.Y);
        return (g - c).Unit;
    }

    /// <summary>Side elevation: the steel outline from the embed depth to the crown top, two inner
    /// lines and the footing plate. Unit width = steel width.</summary>
    public static ObjectId Side(Database db, Transaction tr, SupportProfile p)
    {
        // As in Section, the bar model replaces the silhouette under the same name for the Du
        // state.
        if (BarModel) return SideBars(db, tr, p, AssemblyState.Du);

        var (rec, add) = Begin(db, tr, SideName(p), $"Vì {p.Code} — nhìn cạnh (ZALDELIA)");
        // The outline spans the steel width and runs from -Embed up to Height + SteelHeight. The
        // two inner lines sit at 45% of the half width, and a 160 × 20 plate hangs under the
        // embedded end.
        double half = p.SteelWidth / 2d;
        double total = p.Height + p.SteelHeight;

        add(Rect(-half, -p.Embed, half, total), "HC-VC_VI", 1);
        add(new Line(new Point3d(-half * .45, -p.Embed, 0), new Point3d(-half * .45, total, 0)),
            "HC-VC_VI", 1);
        add(new Line(new Point3d(half * .45, -p.Embed, 0), new Point3d(half * .45, total, 0)),
            "HC-VC_VI", 1);
        add(Rect(-80, -p.Embed - 20, 80, -p.Embed), "HC-VC_VI", 1);
        return rec.Id;
    }

    /// <summary>Bar model: each member of the support (left column, right column, cross member)
    /// is its own shape, and every assembly state gets its own section and side definitions.</summary>
    public static bool BarModel => FeatureGate.FeatureOpen(BarFeature);

    /// <summary>
    /// Only the single-member states get a suffix. Each state therefore gets its own definition,
    /// and Du shares the silhouette name.
    /// </summary>
    private static string StateSuffix(AssemblyState s) => s switch
    {
        AssemblyState.ChiCot => "_COT", AssemblyState.ChiXa => "_XA", _ => "",
    };

    /// <summary>Bar-model section shape name for a state (the same profile's Du/COT/XA views are 3 shapes).</summary>
    public static string SectionName(SupportProfile p, AssemblyState s) => SectionName(p) + StateSuffix(s);

    /// <summary>Bar-model elevation shape name for a state.</summary>
    public static string SideName(SupportProfile p, AssemblyState s) => SideName(p) + StateSuffix(s);

    /// <summary>Ensures the section + elevation shapes of one profile for a state: the silhouettes
    /// when the bar model is off, the bar assembly otherwise.</summary>
    public static (ObjectId Section, ObjectId Side) EnsureState(Database db, Transaction tr,
        SupportProfile p, AssemblyState s) => !BarModel
        ? (Section(db, tr, p), Side(db, tr, p))     // bar model off: two silhouettes
        : (SectionBars(db, tr, p, s), SideBars(db, tr, p, s));

    private static ObjectId SectionBars(Database db, Transaction tr, SupportProfile p, AssemblyState state)
    {
        // For a k01 profile in the Du state, the whole sample section is nested as one reference,
        // and no bars are drawn.
        if (state == AssemblyState.Du && SampleBlocks.IsK01Profile(p))
        {
            // The k01 sample sheet's section is placed whole.
            var k01 = SampleBlocks.Get(db, tr, "ZALDELIA_MAU_MC_112");
            var (k01Rec, k01Add) = Begin(db, tr, SectionName(p, state),
                $"Vì {p.Code} — mặt cắt ngang, nguyên hình 1-1 tờ mẫu k01 (ZALDELIA)");
            k01Add(new BlockReference(Point3d.Origin, k01), "HC-VC_VI", 1);
            return k01Rec.Id;
        }

        // The 94 sample replaces the bars only in the Du state; the column-only and beam-only
        // states are still drawn from bars.
        bool zaldelia94k02 = state == AssemblyState.Du && SampleBlocks.IsSample94(p);
        var silhouette = zaldelia94k02 ? SampleBlocks.Get(db, tr, "ZALDELIA_MAU_VI_94") : ObjectId.Null;
        var gongDef = SampleBlocks.Get(db, tr, "ZALDELIA_MAU_GONG");
        var goDef = SampleBlocks.Get(db, tr, "ZALDELIA_MAU_GO");

        string stateNote = state switch
        {
            AssemblyState.ChiCot => " — chỉ cột (chưa lên xà)",
            AssemblyState.ChiXa => " — chỉ xà (chưa có / đã tháo cột)",
            _ => "",
        };

        var (rec, add) = Begin(db, tr, SectionName(p, state),
            $"Vì {p.Code} — mặt cắt ngang, 2 cột + 1 xà + gông{stateNote} (ZALDELIA)");
        // The assembly depends on the state, so its Bars, Gongs and Ties already hold only the
        // members present in that state.
        var a = SupportAssembly.Build(p, state);  // không kèm tĩnh tải: mặt cắt chỉ vẽ cột, xà, gông — bản vẽ thi công
        double st = p.SteelHeight;
        double dExc = ProfileGeometry.ExcavationOffset(p), embed = p.Embed;
        double excScale = ZaldeliaDrafting.LinetypeScale(db, 50);

        // The 94 sample: its silhouette block replaces the bars, gongs and ties.
        if (zaldelia94k02)
        {
            add(new BlockReference(Point3d.Origin, silhouette), "HC-VC_VI", 1);
            // Clearing the lists through a with-copy also skips the footing plates and the bar
            // blocks, because both loop over Bars. Only the ground details below are then drawn.
            a = a with { Bars = Array.Empty<SupportBar>(), Gongs = Array.Empty<SupportGong>(),
                Ties = Array.Empty<SupportTie>() };
        }

        // One shape per bar, placed at the assembly coordinates: the cross member first, the columns over it.
        foreach (var b in a.Bars.OrderBy(b => b.Kind == BarKind.Xa ? 0 : 1))
            add(new BlockReference(Point3d.Origin, BarBlock(db, tr, SectionName(p, state), p, b)), "HC-VC_VI", 1);

        // Footing plate under each column's foot.
        foreach (var b in a.Bars.Where(b => b.Kind != BarKind.Xa))
        {
            // The left column's foot is taken as its Start and any other column's as its End. The
            // 210-wide plate is centred there with its top edge on the foot.
            var pt = b.Kind == BarKind.ColumnLeft ? b.Start : b.End;
            add(Rect(pt.X - 105, pt.Y - FootPlateT, pt.X + 105, pt.Y), "HC-VC_VI", 1);
        }

        // Gongs from the sample block; with the Giang option on, all but Dinh gongs sit a
        // Giang thickness further in.
        bool stretchGiang = a.Options.Giang;
        // When Giang is on, every gong except the Dinh kind is pushed inward by GiangThick through
        // AddGong's under offset.
        foreach (var g in a.Gongs)
            AddGong(add, gongDef, g, st, stretchGiang && g.Kind != GongKind.Dinh ? a.Options.GiangThick : 0);

        // Ties: the sample block for Go, a box across the steel otherwise.
        foreach (var t in a.Ties)
            if (t.Kind == TieKind.Go)
                add(SampleBlocks.Place(goDef, SampleBlocks.GoCenter, t.Center, 0, 1.02, 1.02), "HC-VC_VANG", 1);
            else
            {
                // The box is centred th/2 beyond half the steel, on the inner side of the normal.
                // It is GiangWidth long along the tangent and th thick across it.
                double th = a.Options.GiangThick;
                add(Box(t.Center - t.Normal * (st / 2 + th / 2), t.Normal.Left, a.Options.GiangWidth, th),
                    "HC-VC_GONG", 1);
            }

        // Ground details: excavation lines, ground surface and centre axis.
        if (state == AssemblyState.Du)
            add(SheetWriter.ToPolyline(ProfileGeometry.Contour(p, y0: Math.Max(st + 10, dExc - 50), yEmbed: 0), false),
                "HC-VC_CHEN", excScale);
        // The excavation boundary, ground line and axis are drawn for every state. Only Du also
        // gets the dashed line, placed 50 inside the boundary but at least 10 beyond the steel; st
        // = 110 and dExc = 300 give 250.
        add(SheetWriter.ToPolyline(ProfileGeometry.Contour(p, y0: dExc, yEmbed: 0), false), "HC-LO_BIEN_DAO", 1);
        double halfW = p.Width / 2d + dExc + 300;
        add(new Line(new Point3d(-halfW, 0, 0), new Point3d(halfW, 0, 0)), "HC-LO_NEN", 1);
        add(new Line(new Point3d(0, -embed - 150, 0), new Point3d(0, p.Height + dExc + 250, 0)),
            "HC-LO_TIM", excScale);

        return rec.Id;
    }

    /// <summary>Per-member shape: a wipeout hiding what lies behind the bar, the bar's outline,
    /// and its lip when the member has one.</summary>
    private static ObjectId BarBlock(Database db, Transaction tr, string owner, SupportProfile p, SupportBar b)
    {
        // Member blocks are named after the owning state definition plus a member suffix, so each
        // state has its own set. Redrawing empties and refills each set.
        var (rec, add) = Begin(db, tr, owner + (b.Kind switch { BarKind.Xa => "_THANH_XA",
            BarKind.ColumnLeft => "_THANH_COT_TRAI", _ => "_THANH_COT_PHAI" }),
            $"Vì {p.Code} — {(b.Kind == BarKind.Xa ? "xà" : b.Kind == BarKind.ColumnLeft ? "cột trái" : "cột phải")}: " +
            "thép + wipeout che phần khuất (ZALDELIA)");
        // The wipeout is appended before the outline so the outline draws over it. Bars nested
        // later, the columns after the cross member, hide the parts of earlier bars they cover.
        add(Wipe(db, Boundary(b.Outline)), "HC-VC_VI", 1);  // wipeout che phần khuất của các thanh thép khác
        add(SheetWriter.ToPolyline(b.Outline, true), "HC-VC_VI", 1);
        if (b.Lip.Count > 0)
            add(SheetWriter.ToPolyline(b.Lip, false), "HC-VC_VI", 1);
        return rec.Id;
    }

    /// <summary>
    /// SetFrom takes the closed point list in the XY plane, with the Z axis as the normal.
    /// </summary>
    private static Wipeout Wipe(Database db, Point2dCollection closedPts)
    {
        var w = new Wipeout();
        w.SetDatabaseDefaults(db);
        w.SetFrom(closedPts, Vector3d.ZAxis);
        return w;
    }

    /// <summary>
    /// The first corner is repeated at the end so the wipeout boundary is closed.
    /// </summary>
    private static Point2dCollection Corners(double x0, double y0, double x1, double y1) => new(new[]
    {
        new Point2d(x0, y0), new Point2d(x1, y0), new Point2d(x1, y1), new Point2d(x0, y1),
        new Point2d(x0, y0),
    });

    /// <summary>Closed vertex boundary of a path: straight corners kept, arcs chorded ≤ 2° per segment.</summary>
    private static Point2dCollection Boundary(IReadOnlyList<PathSeg> path)
    {
        var pts = new Point2dCollection();
        foreach (var g in path)
        {
            // π/90 rad is 2°, so a quarter arc (π/2) gives 45 chords, and any arc gets at least 2.
            // Straight segments add only their start point.
            int n = g.IsArc ? Math.Max(2, (int)Math.Ceiling(Math.Abs(g.Sweep) * 90 / Math.PI)) : 1;
            for (int i = 0; i < n; i++)
            {
                // Only segment start points are added, because each segment's end is the next
                // one's start. The final copy of pts[0] closes the loop, so the path must not be
                // empty.
                var p = g.PointAt(i / (double)n);
                pts.Add(new Point2d(p.X, p.Y));
            }
        }
        pts.Add(pts[0]);
        return pts;
    }

    private static void AddGong(Action<Entity, string, double> add, ObjectId gongDef, SupportGong g,
        double h, double under = 0)
    {
        // The gong anchor is placed half the grip, plus the optional under offset, inward from the
        // gong centre along the normal.
        double grip = g.Grip > 0 ? g.Grip : h;  // grip defaults to the steel height
        var u = g.Normal.Unit;
        var mid = g.Center - u * (grip / 2) - u * under;
        // The rotation turns the block's own outward angle onto the normal's angle.
        double rot = Math.Atan2(u.Y, u.X) - SampleBlocks.GongOutAngle;
        add(SampleBlocks.Place(gongDef, SampleBlocks.GongAnchor, mid, rot), "HC-VC_GONG", 1);
    }

    /// <summary>
    /// Builds a closed rectangle centred on c, 'along' long in direction u and 'across' wide in the
    /// perpendicular direction.
    /// </summary>
    private static Polyline Box(V2 c, V2 u, double along, double across)
    {
        var e = u.Unit * (along / 2);
        var l = u.Unit.Left * (across / 2);
        var pl = new Polyline();
        V2[] pts = { c - e - l, c + e - l, c + e + l, c - e + l };
        for (int i = 0; i < 4; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
        pl.Closed = true;
        return pl;
    }

    private static ObjectId SideBars(Database db, Transaction tr, SupportProfile p, AssemblyState state)
    {
        // The 94 sample's side view is used only in the Du state. Its other states are drawn from
        // the assembly.
        if (state == AssemblyState.Du && SampleBlocks.IsSample94(p))
        {
            // The 94 sample's side view is placed whole.
            var sample = SampleBlocks.Get(db, tr, "ZALDELIA_MAU_COT_CANH_94");
            var (sampleRec, sampleAdd) = Begin(db, tr, SideName(p, state),
                $"Vì {p.Code} — nhìn cạnh, nguyên block tờ mẫu (ZALDELIA)");
            sampleAdd(new BlockReference(Point3d.Origin, sample), "HC-VC_VI", 1);
            return sampleRec.Id;
        }

        // k01 profiles use sample side views for the Du and beam-only states; the column-only
        // state falls through and is drawn.
        if (state != AssemblyState.ChiCot && SampleBlocks.IsK01Profile(p))
        {
            // The k01 sample's side view (full, or beam only) is placed whole.
            bool full = state == AssemblyState.Du;
            var k01 = SampleBlocks.Get(db, tr, full ? "ZALDELIA_MAU_COT_CANH_112" : "ZALDELIA_MAU_COT_THAO_112");
            var (k01Rec, k01Add) = Begin(db, tr, SideName(p, state),
                $"Vì {p.Code} — nhìn cạnh{(full ? "" : " — chỉ còn xà")}, nguyên block tờ mẫu k01 (ZALDELIA)");
            k01Add(SampleBlocks.Place(k01, full ? SampleBlocks.CotCanh112Anchor : SampleBlocks.CotThao112Anchor,
                new V2(0, 0), 0), "HC-VC_VI", 1);
            return k01Rec.Id;
        }

        var svpDef = SampleBlocks.Get(db, tr, "ZALDELIA_MAU_SVP22");
        var gongDef = SampleBlocks.Get(db, tr, "ZALDELIA_MAU_GONG_CANH");
        var gongUDef = SampleBlocks.Get(db, tr, "ZALDELIA_MAU_GONG_U");
        var capDef = SampleBlocks.Get(db, tr, "ZALDELIA_MAU_DAU_COT");

        string stateNote = state switch
        {
            AssemblyState.ChiCot => " — cột chưa lên xà",
            AssemblyState.ChiXa => " — xà chưa có cột / cột đã tháo",
            _ => "",
        };

        var (rec, add) = Begin(db, tr, SideName(p, state), $"Vì {p.Code} — nhìn cạnh{stateNote} (ZALDELIA)");
        var a = SupportAssembly.Build(p, state);  // không kèm tĩnh tải: nhìn cạnh chỉ vẽ cột, xà — bản vẽ thi công
        // Heights from the assembly: Du = columns + xà; COT = columns only; XA = beam only.
        var h = SupportAssembly.SideHeights(a);
        double half = p.SteelWidth / 2;
        double st = p.SteelHeight;
        bool wCols = state != AssemblyState.ChiXa;
        bool wXa = state != AssemblyState.ChiCot;
        double top = h.Top;
        // y0 is the column bottom when columns exist, otherwise the crown bottom. colTop stops
        // under the beam when there is one. For example, top 3500 and st 110 give colTop 3390.
        double y0 = wCols ? h.Bottom : h.CrownBottom;
        double colTop = wXa ? top - st : h.ColumnTop;

        // The column is drawn wipeout first, then its outline and inner lines on top.
        add(Wipe(db, Corners(-half, y0, half, colTop)), "HC-VC_VI", 1);
        add(Rect(-half, y0, half, colTop), "HC-VC_VI", 1);
        // The inner lines scale with the steel width, so a width of 286.06 puts them at ±66.
        double w3 = p.SteelWidth * 33.0 / 143.03; // inner lines scaled from the sample width
        foreach (double x in new[] { -w3, w3 })
            add(new Line(new Point3d(x, y0, 0), new Point3d(x, colTop, 0)), "HC-VC_VI", 1);

        if (wCols)
        {
            // Footing plate under the column.
            add(Wipe(db, Corners(-105, h.Bottom - FootPlateT, 105, h.Bottom)), "HC-VC_VI", 1);
            // The plate is drawn under h.Bottom rather than y0, because this branch runs only when
            // columns exist.
            add(Rect(-105, h.Bottom - FootPlateT, 105, h.Bottom), "HC-VC_VI", 1);
            // Column cap from the sample block, scaled to the steel section.
            add(SampleBlocks.Place(capDef, SampleBlocks.DauCotAnchor, new V2(0, h.ColumnTop), 0,
                p.SteelWidth / 143.07, st / 110.03), "HC-VC_VI", 1);
        }

        if (wXa)
        {
            // Beam and its U gong from the sample blocks, scaled to the steel section.
            double sx = p.SteelWidth / 143.07, sy = st / 110.03;
            // sx and sy scale the sample beam and U gong separately in width and height to this
            // steel section. Both are inserted at top - st, the underside of the beam.
            add(SampleBlocks.Place(svpDef, new V2(0, 0), new V2(0, top - st),
                0, sx, sy), "HC-VC_VI", 1);
            add(SampleBlocks.Place(gongUDef, SampleBlocks.GongUAnchor, new V2(0, top - st),
                0, sx, sy), "HC-VC_GONG", 1);
        }

        // Only gongs with a positive Side, and not of the Dinh kind, are shown, each at its own
        // height on the axis.
        foreach (var g in a.Gongs.Where(g => g.Side > 0 && g.Kind != GongKind.Dinh))
            add(SampleBlocks.Place(gongDef, new V2(0, 0), new V2(0, g.Center.Y), 0), "HC-VC_GONG", 1);

        return rec.Id;
    }

    /// <summary>Plan-view footing: the shoe outline and two side ticks at the steel height;
    /// the small (chập) variant is drawn with a thinner stroke.</summary>
    public static ObjectId Foot(Database db, Transaction tr, SupportProfile p, bool small = false)
    {
        // The shoe is an open four-vertex polyline drawn with constant width. Its depth is at
        // least 90 even for shallow steel, and the small variant uses a 12-wide stroke instead of
        // 22.
        var (rec, add) = Begin(db, tr, FootName(p, small),
            $"Chân vì thép {p.Steel} trên chiếu bằng (ZALDELIA){(small ? " — chân chập" : "")}");
        double half = p.SteelWidth / 2d;
        double depth = Math.Max(p.SteelHeight, 90);
        double width = small ? 12 : 22;

        var shoe = new Polyline();
        shoe.AddVertexAt(0, new Point2d(-half, depth), 0, width, width);
        shoe.AddVertexAt(1, new Point2d(-half * .4, 0), 0, width, width);
        shoe.AddVertexAt(2, new Point2d(half * .4, 0), 0, width, width);
        shoe.AddVertexAt(3, new Point2d(half, depth), 0, width, width);
        add(shoe, "HC-VC_VI_MB", 1);

        // The ticks run from 0.7 to 1.3 of the half width at the shoe's depth, one on each side.
        var left = new Polyline();
        left.AddVertexAt(0, new Point2d(-half * 1.3, depth), 0, width, width);
        left.AddVertexAt(1, new Point2d(-half * .7, depth), 0, width, width);
        var right = new Polyline();
        right.AddVertexAt(0, new Point2d(half * .7, depth), 0, width, width);
        right.AddVertexAt(1, new Point2d(half * 1.3, depth), 0, width, width);
        add(left, "HC-VC_VI_MB", 1);
        add(right, "HC-VC_VI_MB", 1);
        return rec.Id;
    }

    /// <summary>Opens (emptied) or creates the named block definition and returns it with an adder
    /// that puts an entity on a standard layer with the given linetype scale.</summary>
    private static (BlockTableRecord Rec, Action<Entity, string, double> Add) Begin(
        Database db, Transaction tr, string name, string comment)
    {
        BlockTableRecord rec;
        // An existing record is reused, so its ObjectId and every reference to it stay in place
        // while the content is replaced.
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        if (bt.Has(name))
        {
            // Each entity is opened with forceOpenOnLockedLayer set, so entities on locked layers
            // are erased too.
            rec = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForWrite);
            foreach (ObjectId id in rec)
                tr.GetObject(id, OpenMode.ForWrite, false, true).Erase();
        }
        else
        {
            bt.UpgradeOpen();
            rec = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
            bt.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
        // The comment is rewritten on every build, so it always describes the latest content.
        rec.Comments = comment;

        // The cache is per definition, so EnsureStandard runs once per layer name for this
        // definition, always with colour 7 and the default lineweight.
        var layers = new Dictionary<string, ObjectId>();
        return (rec, (e, layer, lts) =>
        {
            if (!layers.TryGetValue(layer, out var layerId))
                layers[layer] = layerId = LayerService.EnsureStandard(db, tr, layer, 7, LineWeight.ByLineWeightDefault);
            e.LayerId = layerId;
            e.LinetypeScale = lts;
            // Each entity is appended to the definition and then registered with the transaction,
            // which takes ownership of the new object.
            rec.AppendEntity(e);
            tr.AddNewlyCreatedDBObject(e, true);
        });
    }

    /// <summary>
    /// Builds a closed axis-aligned rectangle with zero width and no bulges.
    /// </summary>
    private static Polyline Rect(double x0, double y0, double x1, double y1)
    {
        var pl = new Polyline();
        pl.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
        pl.Closed = true;
        return pl;
    }
}
