/*
 * Rebuilds a field book by replaying stored corrections onto the original book, supplies known
 * coordinates and runs the book calculation. Working changes the book it is given, so each caller
 * passes a fresh Original(). Run then maps computed points back to their source names through the
 * rename table and gives every unresolved shot target a reason. EditsFrom works the other way,
 * diffing a current book against the original and replayed books to produce corrections, while
 * Produced and Watched build case-insensitive name sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey.Logic;

public static class SourceRecalc
{
    /// <summary>
    /// Applies the edits in list order to original itself and returns that same object, so a later
    /// edit to the same field wins. renames receives, per setup and upper-cased source target, the
    /// latest new name; omegas, when given, fixes orientation only for stations with no other way
    /// to orient; notes receives refused renames.
    /// </summary>
    public static FieldBook Working(FieldBook original, IReadOnlyList<SourceEdit> edits,
        out Dictionary<(int Setup, string SourceName), string> renames,
        IReadOnlyList<double?>? omegas = null, List<string>? notes = null)
    {
        renames = new Dictionary<(int, string), string>();
        // Shots are indexed by setup and trimmed, upper-cased original target before any edit
        // runs, so every edit finds its shots by source name even after an earlier rename changed
        // Target.
        var index = new Dictionary<(int, string), List<Shot>>();
        // Each station's backsight azimuth and azimuth flag are captured before editing, so that
        // turning coordinate orientation off can restore them.
        var baseline = new List<(double? Ba, bool IsAzimuth)>();
        for (int i = 0; i < original.Stations.Count; i++)
        {
            baseline.Add((original.Stations[i].BacksightAz, original.Stations[i].HzIsAzimuth));
            foreach (var s in original.Stations[i].Shots)
            {
                var key = (i, s.Target.Trim().ToUpperInvariant());
                if (!index.TryGetValue(key, out var list)) index[key] = list = new List<Shot>();
                list.Add(s);
            }
        }

        foreach (var e in edits)
        {
            // Edits naming a setup outside the book are ignored.
            if (e.Setup < 0 || e.Setup >= original.Stations.Count) continue;
            var st = original.Stations[e.Setup];
            string value = e.New ?? "";

            // An empty target marks a station-level edit rather than a shot edit.
            if (e.Target.Trim().Length == 0)
            {
                switch (e.Field)
                {
                    case "TenTram":
                        // A blank station name is ignored instead of clearing the name.
                        if (value.Trim().Length == 0) continue;
                        st.Name = value.Trim();
                        break;
                    case "CaoMay":
                        st.HI = Num(value);
                        break;
                    case "DiemDH":
                        SetBacksight(st, value.Trim());
                        break;
                    case "PhuongViDH":
                        st.BacksightAz = Num(value);
                        // A readable azimuth clears the azimuth flag; a blank or unreadable value
                        // gives null, and the flag then falls back to the original book's flag.
                        st.HzIsAzimuth = !st.BacksightAz.HasValue && baseline[e.Setup].IsAzimuth;
                        break;
                    case "DHTheoToaDo":
                        // Exactly "1" turns on orientation from coordinates by dropping both
                        // azimuth and flag; any other value restores the captured state.
                        if (value == "1")
                        {
                            st.BacksightAz = null;
                            st.HzIsAzimuth = false;
                        }
                        else
                        {
                            // Tắt: về lại trạng thái sổ gốc.
                            st.BacksightAz = baseline[e.Setup].Ba;
                            st.HzIsAzimuth = baseline[e.Setup].IsAzimuth;
                        }
                        break;
                }
                continue;
            }

            string name = e.Target.Trim().ToUpperInvariant();
            // Edits for a target the setup never had are dropped.
            if (!index.TryGetValue((e.Setup, name), out var shots)) continue;

            // A rename is refused when another shot at this station, outside this group, already
            // carries the new name. The check runs against current targets, so an earlier rename
            // of another point counts. The refusal goes to notes and none of the group's shots
            // change.
            if (e.Field == "TenDiem" && value.Trim().Length > 0
                && st.Shots.Any(s => !shots.Contains(s) && SourceBook.Same(s.Target, value)))
            {
                notes?.Add($"Lần đặt máy {e.Setup + 1}: bỏ đổi tên {e.Target} → {value.Trim()} (trùng tên điểm khác cùng trạm).");
                continue;
            }

            // Every shot sharing the source name gets the same change, so repeated observations of
            // one point stay consistent.
            foreach (var s in shots)
                switch (e.Field)
                {
                    case "TenDiem":
                        if (value.Trim().Length > 0) s.Target = value.Trim();
                        break;
                    case "CaoGuong":
                        s.TH = Num(value);
                        break;
                    case "Ma":
                        s.Code = value.Trim();
                        break;
                    case "Bo":
                        // Only an exact "1" excludes; any other value includes the shot again.
                        s.Off = value == "1";
                        break;
                }

            // The rename table holds only the latest name per source name, because a later edit
            // overwrites the entry.
            if (e.Field == "TenDiem" && value.Trim().Length > 0)
            {
                // Đổi về đúng tên gốc: bỏ đổi tên
                if (SourceBook.Same(value, name)) renames.Remove((e.Setup, name));
                else renames[(e.Setup, name)] = value.Trim();
            }
        }

        if (omegas != null)
        {
            // Omegas pair with stations by index; surplus entries on either side are ignored.
            for (int i = 0; i < Math.Min(omegas.Count, original.Stations.Count); i++)
            {
                var st = original.Stations[i];
                // Only the last coordinate-orientation edit for this station decides whether that
                // mode is on.
                bool on = edits.LastOrDefault(
                    e => e.Setup == i && e.Target.Trim().Length == 0
                         && e.Field == "DHTheoToaDo")?.New == "1";
                var w = omegas[i];
                // A stored omega is fixed only when nothing else can orient the station: no
                // azimuth, no azimuth flag, coordinate orientation off, and no shot that is a
                // backsight or names the backsight point.
                if (w.HasValue && !on && !st.HzIsAzimuth && st.BacksightAz == null
                    && !st.Shots.Any(s => s.Kind == ShotKind.Backsight
                        || (st.Backsight.Trim().Length > 0 && SourceBook.Same(s.Target, st.Backsight))))
                    st.FixedOmega = w.Value;
            }
        }

        return original;
    }

    /// <summary>
    /// Đưa toạ độ đã biết vào các trạm của sổ. <paramref name="onlyMissing"/>:
    /// bỏ qua trạm đã có đủ N và E.
    /// </summary>
    public static void CatalogStations(FieldBook fb,
        IReadOnlyDictionary<string, (double? N, double? E, double? H)>? known,
        bool onlyMissing = false)
    {
        if (known == null) return;
        foreach (var st in fb.Stations)
        {
            // With onlyMissing, a station that already has both N and E keeps them; otherwise a
            // catalogue entry overwrites. Entries lacking N or E are skipped, and H is copied only
            // when present, so an existing height survives a 2D entry.
            if (onlyMissing && st.N.HasValue && st.E.HasValue) continue;
            if (known.TryGetValue(st.Name.Trim(), out var xyz)
                && xyz.N.HasValue && xyz.E.HasValue)
            {
                st.N = xyz.N;
                st.E = xyz.E;
                if (xyz.H.HasValue) st.H = xyz.H;
            }
        }
    }

    /// <summary>
    /// Demotes to foresight any backsight shot whose target differs from the new name and promotes
    /// every shot with that name; an empty name demotes all backsights and promotes none.
    /// </summary>
    private static void SetBacksight(Station st, string name)
    {
        foreach (var s in st.Shots)
        {
            if (s.Kind == ShotKind.Backsight && !SourceBook.Same(s.Target, name))
                s.Kind = ShotKind.Foresight;
            if (name.Length > 0 && SourceBook.Same(s.Target, name))
                s.Kind = ShotKind.Backsight;
        }
        st.Backsight = name;
    }

    /// <summary>Đọc số; không đọc được thì null.</summary>
    public static double? Num(string? s) =>
        Numbers.TryParse(s, out double v) ? v : null;

    /// <summary>
    /// Round-trip "R" format in invariant culture, so the text parses back to the same double; null
    /// becomes an empty string, and EditsFrom compares these strings.
    /// </summary>
    public static string Text(double? v) =>
        v.HasValue ? v.Value.ToString("R", Inv) : "";

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Toạ độ đã tính, khoá theo trạm và tên điểm nguồn (chữ in).</summary>
    public static SourceComputation Run(SourceBook book,
        IReadOnlyDictionary<string, (double? N, double? E, double? H)>? catalog = null,
        ISet<string>? producedByBook = null)
    {
        var notes = new List<string>();
        var fb = Working(book.Original(), book.Edits, out var renames,
            book.Omegas, notes);
        // Catalogue marks listed as produced by this book are left out, so the book's own earlier
        // output is not fed back as given coordinates.
        var known = new Dictionary<string, (double? N, double? E, double? H)>(StringComparer.OrdinalIgnoreCase);
        if (catalog != null)
            foreach (var (name, xyz) in catalog)
                if (producedByBook == null || !producedByBook.Contains(name))
                    known[name] = xyz;
        CatalogStations(fb, known);
        var result = FieldBookCalc.Run(fb, known);
        var comp = new SourceComputation { Working = fb, Result = result };
        // Calculation warnings come first, then the refused-rename notes from Working.
        comp.Warnings.AddRange(result.Warnings);
        comp.Warnings.AddRange(notes);

        // DetailPoint mang tên đã đổi, phải quy về tên nguồn để tra trở lại.
        var back = new Dictionary<(int, string), string>();
        // Inverts renames to (setup, upper-cased new name) → source name. Example: P1 renamed X1
        // at setup 0 gives back[(0, "X1")] = "P1".
        foreach (var kv in renames)
            back[(kv.Key.Setup, kv.Value.ToUpperInvariant())] = kv.Key.SourceName;

        foreach (var p in result.Details)
        {
            // A name missing from back was never renamed, so its upper-cased form is already the
            // source key. Height is kept only when the calculation reports heights as known.
            string src = back.TryGetValue((p.Setup, p.Name.Trim().ToUpperInvariant()), out var s)
                ? s : p.Name.Trim().ToUpperInvariant();
            comp.Points[(p.Setup, src)] = new SourceSolved(p.Setup, src, p.Name, p.Station,
                p.N, p.E, p.HeightsKnown ? p.H : null, p.Code, null);
        }
        for (int i = 0; i < fb.Stations.Count; i++)
        {
            var st = fb.Stations[i];
            // Station-level reason, checked in order: no orientation entry, no station position,
            // no orientation angle; null when the station itself is solved.
            var o = i < result.Orientations.Count ? result.Orientations[i] : null;
            string? why = o == null ? "trạm không tính được"
                : o.Pos == null ? $"trạm {st.Name} chưa có toạ độ"
                : o.Omega == null ? $"trạm {st.Name} chưa định hướng được"
                : null;
            foreach (var sh in st.Shots)
            {
                string t = sh.Target.Trim();
                if (t.Length == 0) continue;
                string src = back.TryGetValue((i, t.ToUpperInvariant()), out var s)
                    ? s : t.ToUpperInvariant();
                // Targets already solved or already given a reason are skipped, so each source
                // name gets one entry per setup, carrying the code of its first unsolved shot.
                if (comp.Points.ContainsKey((i, src))) continue;
                // Reasons in priority order: every shot to this target is excluded; then the
                // station reason; then the target being the backsight point; otherwise a missing
                // angle or distance.
                string? issue = st.Shots.Where(x => SourceBook.Same(x.Target, t)).All(x => x.Off)
                    ? "lần ngắm đã bỏ"
                    : why ?? (sh.Kind == ShotKind.Backsight || SourceBook.Same(t, st.Backsight)
                            ? "là điểm định hướng"
                            : "thiếu góc bằng hoặc cạnh");
                comp.Points[(i, src)] = new SourceSolved(i, src, t, st.Name,
                    null, null, null, sh.Code, issue);
            }
        }

        return comp;
    }

    /// <summary>
    /// Chuyển khác biệt giữa sổ hiện thời và sổ nguồn đã áp sửa thành các sửa.
    /// Số lượng trạm, lần ngắm hoặc số đo khác sổ gốc thì đặt
    /// <paramref name="numbersDiffer"/> và dừng.
    /// </summary>
    public static List<SourceEdit> EditsFrom(SourceBook stored, FieldBook now, DateTime at,
        string by, out bool numbersDiffer)
    {
        // Compares three books at the same shot positions: the original for counts, measurements
        // and keys, the replayed book for values already stored, and now for new values, so only
        // changes beyond the stored edits become edits.
        var edits = new List<SourceEdit>();
        numbersDiffer = false;
        FieldBook orig = stored.Original();
        // Working changes its argument, so a second Original() is needed to keep orig and work as
        // separate objects.
        FieldBook work = Working(stored.Original(), stored.Edits, out _);

        // Equal when both are null, or both have values within 1e-9 of each other.
        bool Eq(double? a, double? b) => a.HasValue == b.HasValue
            && (!a.HasValue || Math.Abs(a.Value - b!.Value) < 1e-9);

        // Fields are compared as text, and identical strings produce no edit.
        void Add(int setup, string target, string field, string old, string newv)
        { if (old != newv) edits.Add(new SourceEdit { Setup = setup, Target = target,
            Field = field, Old = old, New = newv, At = at, By = by }); }

        // Any difference in station count, shot count or measurements sets numbersDiffer and
        // returns at once with whatever edits were built so far.
        if (orig.Stations.Count != now.Stations.Count) { numbersDiffer = true; return edits; }
        for (int i = 0; i < now.Stations.Count; i++)
        {
            var so = orig.Stations[i];
            var sw = work.Stations[i];
            var sn = now.Stations[i];
            if (so.Shots.Count != sn.Shots.Count) { numbersDiffer = true; return edits; }
            Add(i, "", "TenTram", sw.Name, sn.Name.Trim());
            Add(i, "", "CaoMay", Text(sw.HI), Text(sn.HI));
            Add(i, "", "DiemDH", sw.Backsight, sn.Backsight.Trim());
            // The azimuth is compared as a number first, so a formatting difference alone never
            // yields an edit.
            if (!Eq(sw.BacksightAz, sn.BacksightAz))
                Add(i, "", "PhuongViDH", Text(sw.BacksightAz), Text(sn.BacksightAz));

            // Each source name yields edits once per station, from its first shot; later shots
            // with the same name are not compared, because Working applies each edit to every shot
            // of that name.
            var handled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int j = 0; j < sn.Shots.Count; j++)
            {
                var bo = so.Shots[j];
                var bw = sw.Shots[j]; // tên đang sửa trong nguồn
                var bn = sn.Shots[j];
                if (!Eq(bo.Hz, bn.Hz) || !Eq(bo.V, bn.V) || !Eq(bo.SD, bn.SD)
                    || !Eq(bo.HD, bn.HD) || !Eq(bo.DH, bn.DH))
                { numbersDiffer = true; return edits; }
                string key = bo.Target.Trim();
                if (!handled.Add(key)) continue;
                // Edits are keyed by the original trimmed target, which Working upper-cases to
                // find the shots again.
                Add(i, key, "TenDiem", bw.Target.Trim(), bn.Target.Trim());
                Add(i, key, "CaoGuong", Text(bw.TH), Text(bn.TH));
                Add(i, key, "Ma", bw.Code, bn.Code);
                Add(i, key, "Bo", bw.Off ? "1" : "0", bn.Off ? "1" : "0");
            }
        }
        return edits;
    }

    /// <summary>Tên các mốc có ghi chú bắt đầu bằng "Sổ đo" và tên sổ.</summary>
    public static HashSet<string> Produced(string bookName,
        IEnumerable<(string Name, string DocComment)> catalog)
    {
        // Matches a case-insensitive prefix of the trimmed comment that ends at a word boundary.
        string mark = "Sổ đo " + bookName.Trim();
        return new HashSet<string>(catalog
            .Where(c =>
            {
                string d = c.DocComment.Trim();
                return d.StartsWith(mark, StringComparison.OrdinalIgnoreCase)
                    && (d.Length == mark.Length || !char.IsLetterOrDigit(d[mark.Length]));
            })
            .Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Tên cần canh mốc: trạm, điểm định hướng và các lần ngắm lùi.</summary>
    public static HashSet<string> Watched(FieldBook fb)
    {
        // Collects trimmed station names, backsight names and backsight shot targets, skipping
        // blanks; lookups ignore case.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var st in fb.Stations)
        {
            if (st.Name.Trim().Length > 0) set.Add(st.Name.Trim());
            if (st.Backsight.Trim().Length > 0) set.Add(st.Backsight.Trim());
            foreach (var s in st.Shots.Where(s => s.Kind == ShotKind.Backsight && s.Target.Trim().Length > 0))
                set.Add(s.Target.Trim());
        }
        return set;
    }
}
