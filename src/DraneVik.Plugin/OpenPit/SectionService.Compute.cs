/*
 * Links stored section sets to the section engine: it keeps each line's design in step with its
 * linked plan polyline, finds the line a picked marker or point belongs to, and samples surface
 * profiles for active lines. Cut/fill comes from one shared Before/After pair, which CoalAreas
 * reuses, and seam profiles are added for coal. Volume tables then pair results by station.
 * ComputeLine writes `Areas` back onto each line, so a compute pass must run before any volume or
 * note is built from those lines.
 */
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>CAD-facing section operations: (re)compute a set through the core
    /// section engine and build the review/volume output. No UI.</summary>
    public static partial class SectionService
    {
        /// <summary>Re-read every design line's polyline geometry through its handle
        /// and recompute its <see cref="SectionLine.Design"/>. Also wipes
        /// the stored <see cref="SectionLine.Design"/> when the linked polyline
        /// is gone, so a deleted plan cannot keep feeding its section.</summary>
        public static void SyncDesigns(Autodesk.AutoCAD.DatabaseServices.Database db, SectionSet set,
                                       Autodesk.AutoCAD.EditorInput.Editor report = null)
        {
            // Lines with no design link are skipped. So are lines never computed (null `Frame`),
            // because the polyline is projected into station/elevation through that frame.
            foreach (SectionLine line in set.Lines)
            {
                if (line.DesignHandle.Length == 0 || line.Frame == null) continue;

                var xy = DrawHelper.XyByHandle(db, line.DesignHandle);
                // A null lookup counts as a deleted polyline, so both the design and the link are
                // cleared. Later syncs then skip this line.
                if (xy == null) { line.Design = new List<double[]>(); line.DesignHandle = ""; continue; }

                List<SZ> design = SectionPlan.ToDesign(xy, line.Frame, out string reason);
                // Invalid edited geometry keeps the previous design and its link, and logs the
                // reason to the log and, when given, the editor.
                if (design == null)
                {
                    string msg = "Mặt cắt " + line.Name + ": đường kế hoạch kéo sửa không hợp lệ ("
                        + reason + ") — giữ kế hoạch cũ.";
                    Core.Log.Info(msg);
                    report?.WriteMessage("\n[ZALDELIA] " + msg);
                    continue;
                }
                // Designs are stored as two-element `[S, Z]` arrays, the same shape SetDesign
                // writes.
                line.Design = design.Select(p => new[] { p.S, p.Z }).ToList();
            }
        }

        /// <summary>Stores a web-drawn design as the line's truth and drops any
        /// DXF-linked design: an explicit apply/undo must win over a stale link handle.</summary>
        public static void SetDesign(SectionLine line, System.Collections.Generic.IReadOnlyList<SZ> design)
        {
            // Clearing the handle makes SyncDesigns skip this line from now on, so a later sync
            // cannot overwrite the applied design from the polyline.
            line.Design = design.Select(p => new[] { p.S, p.Z }).ToList();
            line.DesignHandle = "";
        }

        /// <summary>Fresh checksums for the source surfaces, keyed by logical name.</summary>
        public static Dictionary<string, string> Checksums(IReadOnlyDictionary<string, TinModel> tins)
            => tins.ToDictionary(kv => kv.Key, kv => SectionPlan.TinChecksum(kv.Value));

        /// <summary>True when a line must be recomputed: never done, or its
        /// signature over the set and the source surfaces changed.</summary>
        public static bool IsStale(SectionSet set, SectionLine line, IReadOnlyDictionary<string, string> sums)
            => line.Frame == null || line.Signature != SectionPlan.Signature(set, line, sums);

        /// <summary>Exact marker-tag match first, then handle and point as a fallback.
        /// The point is the marker insert: a renumbered or deleted line is looked up
        /// by the slot it lies in.</summary>
        public static (SectionSet Set, SectionLine Section)? Locate(List<SectionSet> sets, string tag,
                                                        string handle = null, (double X, double Y)? point = null)
        {
            // Tags are split on '|'. Part 0 must be one of four marker prefixes, part 1 names the
            // set and the optional part 2 names the line.
            if (!string.IsNullOrEmpty(tag))
            {
                string[] p = tag.Split('|');
                if (p.Length >= 2 && (p[0] == "MC_VE" || p[0] == "MC_KH" || p[0] == "MC_TUYEN" || p[0] == "MC_KHBD"))
                {
                    var set = sets.FirstOrDefault(s => s.Name == p[1]);
                    // Once the tag names a known set, that set is returned even if no line
                    // matches. The handle and global point searches below are then not tried.
                    if (set != null)
                    {
                        var line = p.Length >= 3 ? set.Lines.FirstOrDefault(l => l.Name == p[2]) : null;
                        // A missing or renamed line name falls back to the line whose slot holds
                        // the marker point, but only within the tagged set.
                        if (line == null && point is { } pt)
                            line = set.Lines.FirstOrDefault(l => l.Frame != null && l.Frame.InSlot(pt.X, pt.Y));
                        return (set, line);
                    }
                }
            }
            // With no usable tag, the line handle is searched across all sets, and the first match
            // wins.
            if (!string.IsNullOrEmpty(handle))
            {
                foreach (var set in sets)
                {
                    var line = set.Lines.FirstOrDefault(l => l.Handle == handle);
                    if (line != null) return (set, line);
                }
            }
            // The last resort is a plain point-in-slot search over every set. It returns null when
            // nothing contains the point.
            if (point is { } pt2)
                foreach (var set in sets)
                {
                    var line = set.Lines.FirstOrDefault(l => l.Frame != null && l.Frame.InSlot(pt2.X, pt2.Y));
                    if (line != null) return (set, line);
                }
            return null;
        }

        /// <summary>Build profiles + cut/fill for every line of a set.</summary>
        public static List<SectionResult> Compute(SectionSet set, IReadOnlyDictionary<string, TinModel> tins)
            => set.ActiveLines().Select(l => ComputeLine(set, l, tins)).ToList();

        /// <summary>One line of any set; <see cref="Compute"/> maps it over the active lines.</summary>
        public static SectionResult ComputeLine(SectionSet set, SectionLine line,
                                                IReadOnlyDictionary<string, TinModel> tins)
        {
            // Lists the surface names actually needed: the listed surfaces plus the role surfaces.
            // Empty names and names with no loaded TIN are dropped, and duplicates appear once, so
            // each TIN is sampled only once.
            var needed = set.Surfaces.Concat(new[] { set.Before, set.After, set.SeamRoof,
                                                     set.SeamFloor, set.PlanSurface, set.DesignSurface })
                .Where(n => !string.IsNullOrEmpty(n) && tins.ContainsKey(n)).Distinct().ToList();
            var xy = line.Xy();
            var profiles = needed.ToDictionary(n => n, n => ProfileSampler.Sample(tins[n], xy));
            // Edits only replace surfaces that were sampled. The sample length is passed so an
            // edited profile keeps the same number of points as the sample.
            foreach (var kv in line.Edited)   // the hand edit wins per surface
                if (profiles.TryGetValue(kv.Key, out var sample))
                    profiles[kv.Key] = SectionVertexEdit.ToProfile(kv.Value, sample.Length);

            CutFill cf = null;
            if (BeforeAfter(set, line, profiles) is { } pair)
                cf = SectionMath.Compute(pair.before, pair.after);
            // This writes into the line itself, so `Areas` is cleared whenever no Before/After
            // pair exists.
            line.Areas = cf == null ? null : new[] { cf.CutArea, cf.FillArea };
            return new SectionResult(line, profiles, cf);
        }

        /// <summary>The (Before, After) profile pair of one line: After is the after-surface
        /// (or Before) with the line's design merged in; when the set has a boundary that the
        /// line does not lie wholly inside, both profiles are clipped to it. Null when Before
        /// or After is missing. Shared by the cut/fill and coal-area computations so they
        /// can not disagree on the area.</summary>
        public static (Profile before, Profile after)? BeforeAfter(SectionSet set, SectionLine line,
                                                                   IReadOnlyDictionary<string, Profile> profiles)
        {
            if (set.Before.Length == 0 || !profiles.TryGetValue(set.Before, out var before)) return null;
            var design = line.DesignPoints();
            // The after-surface counts only when it is named, differs from Before and was sampled;
            // otherwise base_ is null.
            Profile base_ = set.After.Length > 0 && set.After != set.Before && profiles.TryGetValue(set.After, out var a)
                ? a : null;
            // A design with at least two points is merged over the after-surface, or over Before
            // when there is none. Without a design, After is only the distinct after-surface. So a
            // set with no design and After equal to Before yields null.
            var after = design.Count >= 2 ? Features.OpenPit.Logic.SectionPlan.Merge(base_ ?? before, design) : base_;   // design merged over the surface
            if (after == null) return null;
            var boundary = set.BoundaryXy();
            if (boundary != null)
            {
                // `inside` marks which samples of the line fall within the boundary. Clipping is
                // skipped when every sample is covered.
                var inside = Features.OpenPit.Logic.SectionBoundary.Inside(line.Xy(), boundary);
                if (!Features.OpenPit.Logic.SectionBoundary.Covers(inside, before.Length))
                {
                    // Both profiles are clipped with the same mask, so they keep matching extents
                    // for the area computation.
                    var clipped = Features.OpenPit.Logic.SectionBoundary.Clip(before, inside);
                    after = Features.OpenPit.Logic.SectionBoundary.Clip(after, inside);
                    before = clipped;
                }
            }
            return (before, after);
        }

        /// <summary>The seam pair of one line: the roof and the floor profiles read straight
        /// off the two seam surfaces — null when absent or empty. Not clipped to a pad
        /// boundary.</summary>
        public static (Profile roof, Profile floor)? Seam(SectionSet set,
                                                          IReadOnlyDictionary<string, Profile> profiles)
        {
            // Missing or empty roof or floor profiles give null, so no coal area is reported for
            // that line.
            if (!set.HasSeam || !profiles.TryGetValue(set.SeamRoof, out var roof)
                || !profiles.TryGetValue(set.SeamFloor, out var floor) || roof.IsEmpty || floor.IsEmpty)
                return null;
            return (roof, floor);
        }

        /// <summary>Volume table between consecutive line stations; every row is a
        /// regular (non-edge) row.</summary>
        public static List<SectionVolumeRow> Volumes(IReadOnlyList<SectionResult> results,
                                                     Features.OpenPit.Logic.SectionVolumeMethod method,
                                                     CustomVolumeFormula custom = null)
        {
            // The method is normalized against the custom formula before any row is computed.
            method = Features.OpenPit.Logic.SectionVolumeMethods.Normalize(method, custom);
            var rows = new List<SectionVolumeRow>();
            // Lines without cut/fill are left out, so their neighbours pair across the gap.
            // Example: stations 0, 20 and 50 with a missing result at 20 give a single row with d
            // = 50.
            var ordered = results.Where(r => r.CutFill != null).OrderBy(r => r.Line.Station).ToList();
            // Fewer than two usable results give an empty table. Rows always go from the lower
            // station to the next higher one.
            for (int i = 0; i + 1 < ordered.Count; i++)
            {
                var a = ordered[i]; var b = ordered[i + 1];
                double d = b.Line.Station - a.Line.Station;
                rows.Add(new SectionVolumeRow(a.Line.Name, b.Line.Name, d,
                    a.CutFill.CutArea, b.CutFill.CutArea, a.CutFill.FillArea, b.CutFill.FillArea,
                    Features.OpenPit.Logic.SectionVolume.Between(a.CutFill.CutArea, b.CutFill.CutArea, d, method, custom),
                    Features.OpenPit.Logic.SectionVolume.Between(a.CutFill.FillArea, b.CutFill.FillArea, d, method, custom),
                    false));
            }
            return rows;
        }

        /// <summary>Volume table for the DXF section-drawing mode with the set's calc method,
        /// plus the head and tail edge blocks when "tính khối vỉa bờ" is set.
        /// <paramref name="boundary"/> is the optional clip of the pad; the set's own
        /// boundary is used when it is not given.</summary>
        public static List<SectionVolumeRow> Volumes(SectionSet set, IReadOnlyList<SectionResult> results,
                                                     IReadOnlyDictionary<string, TinModel> tins,
                                                     IReadOnlyList<(double X, double Y)> boundary = null)
        {
            var method = Features.OpenPit.Logic.SectionVolumeMethods.CalcMethod(set);
            var rows = Volumes(results, method);
            if (!Features.OpenPit.Logic.SectionVolumeMethods.CalcEdgeBlocks(set)) return rows;

            // An explicit boundary argument overrides the set's own boundary.
            boundary ??= set.BoundaryXy();
            var cf = results.Where(r => r.CutFill != null).OrderBy(r => r.Line.Station).ToList();
            if (cf.Count < 2) return rows;
            // The after TIN is left null when After repeats Before, matching the rule in
            // BeforeAfter.
            var tb = set.Before.Length > 0 && tins.TryGetValue(set.Before, out var firstTin) ? firstTin : null;
            var ta = set.After.Length > 0 && set.After != set.Before && tins.TryGetValue(set.After, out var afterTin)
                ? afterTin : null;
            // The head block is built outward from the first two stations and goes in front. The
            // tail uses the last two in reverse order. Either is left out when EdgeRow returns
            // null.
            var head = EdgeRow(cf[0], cf[1], set.EdgeHead, true, tb, ta, boundary);
            if (head != null) rows.Insert(0, head);
            var tail = EdgeRow(cf[cf.Count - 1], cf[cf.Count - 2], set.EdgeTail, false, tb, ta, boundary);
            if (tail != null) rows.Add(tail);
            return rows;
        }

        /// <summary>Number of cross-sections behind a volume table: the non-edge rows
        /// plus one.</summary>
        public static int SectionCount(System.Collections.Generic.IReadOnlyCollection<SectionVolumeRow> rows)
            => rows.Count(r => !r.Edge) + 1;

        /// <summary>Appends the hand-edited section lines to the reviewed section note, so an
        /// area computed from an edited profile is never left unexplained.</summary>
        public static string WithEditNote(string note, SectionSet set)
        {
            // Only lines with at least one hand-edited surface are listed, in station order, each
            // with the names of its edited surfaces.
            var rolled = set.Lines.Where(l => l.Edited.Count > 0).OrderBy(l => l.Station).ToList();
            if (rolled.Count == 0) return note;
            string edit = "Hiệu chỉnh tay trên mặt cắt (không sửa bề mặt / điểm đo): "
                + string.Join("; ", rolled.Select(l => "MC " + l.Name + " — " + string.Join(", ", l.Edited.Keys)))
                + ". Diện tích các mặt cắt này tính theo đường đã hiệu chỉnh.";
            // `\P` is the MText paragraph break, so the edit note starts a new paragraph under an
            // existing note.
            return string.IsNullOrEmpty(note) ? edit : note + "\\P  " + edit;
        }

        /// <summary>Coal cut area per line name, taken between the seam roof and floor inside
        /// the cut/fill pair. Null when the set has no seam or no line yields an area.</summary>
        public static Dictionary<string, double> CoalAreas(SectionSet set, IReadOnlyList<SectionResult> results)
        {
            // Without a seam, this returns null rather than an empty dictionary, so callers can
            // tell "no coal" from "no areas".
            if (!set.HasSeam) return null;
            var areas = new Dictionary<string, double>();
            foreach (var r in results)
            {
                // The pair from BeforeAfter is reused so the coal area stays inside the same
                // design-merged, boundary-clipped region as cut/fill. Lines lacking either pair
                // are skipped.
                if (!(BeforeAfter(set, r.Line, r.Profiles) is { } pair) || !(Seam(set, r.Profiles) is { } seam))
                    continue;
                // Results sharing a line name overwrite each other, and the last one wins.
                areas[r.Line.Name] = SectionStrata.CutArea(pair.before, pair.after, null, null, seam.roof, seam.floor);
            }
            return areas.Count > 0 ? areas : null;
        }

        /// <summary>Layer for a surface on section artifacts — a period detected in the
        /// surface name selects its MC-DIA_HINH-… layer; a checkpoint name
        /// selects NT/TK; otherwise the generic ZALDELIA-MC-… token.</summary>
        public static string SurfaceLayer(string surface)
        {
            // Runs of non-alphanumeric characters become single spaces, and the name is padded at
            // both ends so word checks only match whole words. Example: a normalized
            // "MAT_THIET.KE" becomes " MAT THIET KE ".
            string n = " " + System.Text.RegularExpressions.Regex.Replace(
                Features.Layers.Logic.LayerStandard.Normalize(surface), "[^A-Z0-9]+", " ").Trim() + " ";
            string p = n.Contains(" NGUYEN THO ") ? "NT" : n.Contains(" THIET KE ") ? "TK"
                : Features.Layers.Logic.LayerSuggester.DetectPeriod(n);
            // A detected period that starts with 'Q' is dropped, so that surface falls back to the
            // generic layer.
            if (p != null && !char.IsDigit(p[0]) && p.StartsWith('Q')) p = null;
            // Only a result that passes the period check selects the dedicated layer. Otherwise
            // the layer is the generic prefix plus a token built from the raw surface name.
            return p != null && Features.Layers.Logic.LayerStandard.IsPeriod(p)
                ? "MC-DIA_HINH-" + p
                : "ZALDELIA-MC-" + Features.Layers.Logic.LayerStandard.ToToken(surface);
        }
    }
}
