/*
 * Takes terrain polylines the user has dragged on drawn ZALDELIA sections and turns their vertices
 * back into chainage/elevation pairs. Each one is checked against a freshly computed profile, can
 * be snapped onto other lines of the same section, and is then stored in the section line's Edited
 * map and redrawn through SectionPlanCommands.Apply. Run gathers the selection and the snap
 * option, then calls Take, which reads, matches, validates and writes. Sections whose surfaces or
 * alignment changed after drawing are never edited; Take returns them as stale, and Run offers to
 * redraw them first. The snap switch and its tolerance live in static fields, so they carry over
 * between runs in one session.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using System.Globalization;
using System.Text;
using Doc = Autodesk.AutoCAD.ApplicationServices.Document;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Nhận đường địa hình (đầu / cuối kỳ) đã kéo trực tiếp trên mặt cắt SAU KHI vẽ: mỗi đường kéo về → map
/// ngược ra mét thực → ghi vào Edited + vẽ lại.
/// </summary>
public static class DraggedSectionService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Largest offset in metres still treated as unmoved; LooksLikeDrag and ChangedCount use it to
    /// compare a polyline with its computed part.
    /// </summary>
    public const double Tol = 0.005;       // m — dung sai nhận diện đường đã kéo
    /// <summary>
    /// Static, so a toggle made with the Bam keyword stays in force for later runs until toggled
    /// again or switched off with Tat.
    /// </summary>
    private static bool _snap;             // bám vào đường cùng phía kia (mỗi lần chạy nhớ tùy chọn)
    /// <summary>
    /// Must stay positive, because Take treats a tolerance of 0 as snapping off.
    /// </summary>
    private static double _snapTol = 0.1;  // m — cách hơn cái này là tọa độ khác chứ không bám

    /// <summary>Một đường đã đọc: điểm ĐỌC RA từ nó + layer + có nằm trong vùng chọn hay không.</summary>
    private sealed record Picked(ObjectId Id, string Layer, List<SZ> Points, bool Selected);

    /// <summary>
    /// Dùng vùng chọn sẵn (nếu có) hoặc hỏi chọn đường; Enter = cả bản vẽ. "Bam" bật/tắt bám.
    /// Mặt cắt đã cũ thì hỏi cập nhật.
    /// </summary>
    public static void Run(Doc doc)
    {
        var db = doc.Database;
        var ed = doc.Editor;
        // The filter covers the prompt and SelectAll; a pre-selection is not filtered here, but
        // Take skips anything that is not a Polyline.
        var filter = new SelectionFilter([new TypedValue((int)DxfCode.Start, "LWPOLYLINE")]);
        var preset = ed.SelectImplied();
        if (preset.Status != PromptStatus.OK)
        {
            var opts = new PromptSelectionOptions();
            opts.Keywords.Add("Bam");
            opts.MessageForAdding = "\nChọn đường địa hình đã kéo trên mặt cắt (Enter = cả bản vẽ; bám đường kia: "
                + SnapText() + ") " + opts.Keywords.GetDisplayString(true) + ": ";
            // The handler flips the flag and echoes the new state while the selection prompt stays
            // open.
            opts.KeywordInput += (_, e) =>
            {
                if (e.Input == "Bam") _snap = !_snap;
                ed.WriteMessage("\n  Bám đường kia: " + SnapText());
            };
            preset = ed.GetSelection(opts, filter);
            // An Error status, as from pressing Enter with nothing picked, falls back to every
            // LWPOLYLINE in the drawing; cancel and other statuses end the command.
            if (preset.Status == PromptStatus.Error) preset = ed.SelectAll(filter);
            if (preset.Status != PromptStatus.OK) return;
        }

        // Hỏi dung sai bám trước khi nhận đường.
        if (_snap)
        {
            // Tat switches snapping off and carries on without it; cancelling ends the command
            // before any line is read.
            var pr = new PromptDoubleOptions("\nBám khi lệch đường kia không quá (m)")
            { DefaultValue = _snapTol, UseDefaultValue = true, AllowNegative = false, AllowZero = false };
            pr.Keywords.Add("Tat");
            var dist = ed.GetDouble(pr);
            if (dist.Status == PromptStatus.Keyword) _snap = false;
            else if (dist.Status != PromptStatus.OK) return;
            else _snapTol = dist.Value;
        }

        // Passing 0 when snapping is off is how Take learns not to snap.
        var res = Take(doc, preset.Value.GetObjectIds(), _snap ? _snapTol : 0);
        // Take has already written and redrawn whatever it accepted; only sections it skipped as
        // stale remain to handle.
        if (res.Stale.Count == 0) return;

        // Mặt cắt đã cũ = bề mặt hoặc tuyến đã đổi SAU lần vẽ — hỏi cập nhật.
        var ok = new PromptKeywordOptions(
            $"\nCập nhật ngay {res.Stale.Count} mặt cắt đã cũ theo bề mặt hiện tại (đường đã sửa tay giữ nguyên; chỗ vừa kéo thì kéo lại sau đó)? ")
        { AllowNone = true };
        ok.Keywords.Add("Co");
        ok.Keywords.Add("Khong");
        ok.Keywords.Default = "Co";
        var ans = ed.GetKeywords(ok);
        // && binds tighter than ||, so the command stops when the prompt was cancelled or the
        // answer was Khong; Enter (None) counts as the default Co.
        if (ans.Status != PromptStatus.OK && ans.Status != PromptStatus.None || ans.StringResult == "Khong") return;
        // The surface list is read once and shared by every stale set being redrawn.
        var sets = SurfaceStore.List(db);
        foreach (var (set, stale) in res.Stale)
            SectionPlanCommands.Apply(doc, ed, set, stale, sets, "cập nhật mặt cắt đã cũ");
        // Take skipped the lines on stale sections, so they must be dragged again on the refreshed
        // drawing.
        ed.WriteMessage("\n[ZALDELIA] Đã cập nhật — kéo lại đường trên mặt cắt rồi chạy lại lệnh này.\n");
    }

    /// <summary>Lõi của lệnh: đọc các đường đã chọn → map → ghi Edited → vẽ lại.</summary>
    public static TakeResult Take(Doc doc, IEnumerable<ObjectId> ids, double snapTol)
    {
        var db = doc.Database;
        var ed = doc.Editor;
        // A tolerance of 0 or less disables snapping.
        var snap = snapTol > 0;
        var sets = SectionService.List(db);

        // Gom từng đường đã chỉnh về set + dòng, đọc ĐIỂM TỪNG ĐƯỜNG RIÊNG với cờ chọn.
        var byLine = new Dictionary<SectionLine, (SectionSet Set, List<Picked> Lines)>();
        // Duplicate ids in the input collapse here, so each entity is read once.
        var filter = new HashSet<ObjectId>(ids);
        // Tags of every accepted line, used afterwards to find other polylines drawn for the same
        // sections.
        var tags = new HashSet<string>(StringComparer.Ordinal);   // tag của các đường đã nhận
        int skipped = 0;

        // Returns false, so the caller can count the polyline as skipped, when it has no MC_VE|
        // tag or the tag no longer locates a section with a frame.
        bool Read(Polyline pl, ObjectId id, bool isSelected)
        {
            var tag = DrawHelper.TagOf(pl);
            if (tag == null || !tag.StartsWith("MC_VE|", StringComparison.Ordinal)) return false;
            var hit = SectionService.Locate(sets, tag, null, null);
            if (hit == null || hit.Value.Item2?.Frame == null) return false;
            var owner = hit.Value.Item1;
            var section = hit.Value.Item2;
            var map = SectionMap.FromFrame(section.Frame);
            var pts = SectionVertexEdit.ToSz(Enumerable.Range(0, pl.NumberOfVertices)
                .Select(i => pl.GetPoint2dAt(i)).Select(v => (v.X, v.Y)), map);
            // Polylines drawn right to left are reversed so S always ascends; vertices at S = 40,
            // 25, 10 become 10, 25, 40.
            if (pts.Count >= 2 && pts[pts.Count - 1].S < pts[0].S) pts.Reverse();
            if (!byLine.TryGetValue(section, out var entry)) byLine[section] = entry = (owner, new List<Picked>());
            entry.Lines.Add(new Picked(id, pl.Layer, pts, isSelected));
            tags.Add(tag);
            return true;
        }

        using (var tr0 = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in filter)
                if (tr0.GetObject(id, OpenMode.ForRead) is Polyline p && !Read(p, id, true)) skipped++;
            tr0.Commit();
        }
        // Nothing in the selection belongs to a ZALDELIA section, so the command stops with a
        // user-facing message.
        if (byLine.Count == 0)
            throw new UserException("Không có đường nào của mặt cắt ZALDELIA trong vùng chọn — chọn đường địa hình đầu / cuối kỳ trên mặt cắt vẽ bằng ZALDELIA_LT_MATCAT (mặt cắt vẽ sẵn của phần mềm khác: kéo xong chạy lại \"Từ MC vẽ sẵn\" → Tính lại).");

        // Các đường cùng tag nhưng không nằm trong vùng chọn: vẫn đọc để bám / nối.
        var orphan = DrawHelper.Collect(db, tags.Contains);
        // Polylines carrying an accepted tag but lying outside the selection are read with
        // Selected false: they can still be matched and accepted if dragged, but never act as a
        // snap source.
        var orphans = orphan.Where(id => !filter.Contains(id)).ToList();
        using (var tr2 = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in orphans)
                if (tr2.GetObject(id, OpenMode.ForRead) is Polyline p) Read(p, id, false);
            tr2.Commit();
        }

        var surfaces = SurfaceStore.List(db);
        var tins = new Dictionary<SectionSet, Dictionary<string, TinModel>>();
        var changed = new Dictionary<SectionSet, List<SectionLine>>();   // mặt cắt có đường đã nhận, cần vẽ lại
        var notes = new List<string>();           // cảnh báo chỗ bỏ đường đã kéo
        var stale = new Dictionary<SectionSet, List<SectionLine>>();   // mặt cắt vẽ từ bề mặt/tuyến CŨ — chưa nhận đường kéo
        int moved = 0, snapped = 0, rejected = 0;

        foreach (var (line, (set, rawLines)) in byLine)
        {
            // Designs are synced and TINs built once per set, then cached for every line of that
            // set.
            if (!tins.TryGetValue(set, out var t)) { SectionService.SyncDesigns(db, set, ed); tins[set] = t = SectionPlanCommands.Tins(doc, set, surfaces); }
            // A checksum mismatch against the current TINs means the drawing is out of date, so
            // its dragged lines are left untouched.
            if (SectionService.IsStale(set, line, SectionService.Checksums(t)))
            {
                // Mặt cắt vẽ từ bề mặt/tuyến CŨ: gom lại để hỏi người dùng cập nhật trước rồi mới đụng tới đường.
                if (!stale.TryGetValue(set, out var ls)) stale[set] = ls = [];
                ls.Add(line);
                continue;
            }
            var res = SectionService.ComputeLine(set, line, t);
            double len = line.Frame.Length;
            // Profiles edited so far on this line, keyed by surface, so two dragged parts of one
            // surface both land in the same profile.
            var work = new Dictionary<string, Profile>();
            var selectedSurfaces = new HashSet<string>();      // bề mặt có ĐƯỜNG ĐƯỢC CHỌN trong bộ này
            foreach (var picked in rawLines)
            {
                var m = VertexEditService.MatchSurface(set, res, picked.Layer, picked.Points, true);
                if (m == null) continue;
                var surface = res.Profiles[m.Value.Item1];
                // Polylines that do not look like a drag of the matched part are ignored.
                if (!SectionVertexEdit.LooksLikeDrag(surface.Parts[m.Value.Item2], picked.Points, Tol)) continue;
                // Selection is recorded before the change check, so a selected but unmoved line
                // can still be a snap source.
                if (picked.Selected) selectedSurfaces.Add(m.Value.Item1);
                if (SectionVertexEdit.ChangedCount(surface.Parts[m.Value.Item2], picked.Points, Tol) == 0) continue;   // chỉ chọn lướt qua, chưa kéo

                // Đỉnh bị đỉnh vừa kéo vượt qua thì bỏ; còn lộn thứ tự thì bỏ cả đường.
                var flat = picked.Points;
                int droppedOut = 0;
                // A non-null Validate result means the vertex order is broken; DropOvertaken then
                // removes vertices passed by a dragged one, and a null result keeps the original
                // points for the second check.
                if (SectionVertexEdit.Validate(flat) != null)
                    flat = SectionVertexEdit.DropOvertaken(surface.Parts[m.Value.Item2], flat, Tol, out droppedOut) ?? flat;
                var loose = SectionVertexEdit.Validate(flat);
                if (loose != null)
                {
                    notes.Add($"MC {line.Name} đường {m.Value.Item1}: {loose} Kéo lại cho đỉnh đi từ trái sang phải.");
                    rejected++; continue;
                }
                // Kéo ra ngoài chiều dài mặt cắt → bỏ đường.
                double end = flat[flat.Count - 1].S, start = flat[0].S;
                // Start may lie up to 0.5 m before chainage 0, and the end may pass len by the
                // larger of 1 m and 2% of len: for len = 200 the end limit is 204, for len = 30 it
                // is 31.
                if (start < -0.5 || end > len + System.Math.Max(1.0, len * 0.02))
                {
                    notes.Add($"MC {line.Name} đường {m.Value.Item1}: kéo ra ngoài mặt cắt (lý trình 0 … {len.ToString("0.#", Inv)} m) — bỏ qua.");
                    rejected++; continue;
                }
                if (droppedOut > 0) notes.Add($"MC {line.Name} đường {m.Value.Item1}: đã bỏ {droppedOut} đỉnh bị đỉnh vừa kéo vượt qua.");

                // Later parts of the same surface build on the already-edited profile rather than
                // the computed one.
                var cur = work.TryGetValue(m.Value.Item1, out var w) ? w : surface;
                work[m.Value.Item1] = SectionVertexEdit.ToProfile(
                    SectionVertexEdit.ReplacePart(cur, m.Value.Item2, flat), len);
                moved++;
            }

            // Bám: đỉnh của đường được chọn đưa về các đường khác của mặt cắt nếu lệch trong dung sai.
            if (snap)
            {
                var picked = selectedSurfaces.ToList();
                // When Before and After are both selected they count as one line; Before is
                // dropped so only After is moved.
                if (picked.Contains(set.Before) && picked.Contains(set.After)) picked.Remove(set.Before);   // cả hai chiều của một tuyến = một đường; ưu tiên cuối
                var skip = VertexEditService.NotEditable(set);
                // Snap targets are every other non-empty, editable profile of the section, in its
                // edited form when it has one.
                var setPolys = res.Profiles.Where(kv => !picked.Contains(kv.Key) && !skip.Contains(kv.Key) && !kv.Value.IsEmpty)
                    .Select(kv => work.TryGetValue(kv.Key, out var w) ? w : kv.Value).ToList();
                foreach (var name in picked)
                {
                    var src = work.TryGetValue(name, out var w) ? w : res.Profiles[name];
                    var parts = new List<List<SZ>>();
                    int n = 0;
                    foreach (var part in src.Parts)
                    {
                        parts.Add(SectionVertexEdit.SnapTo(part, setPolys, snapTol, out int m));
                        n += m;
                    }
                    // A surface with no vertex within tolerance keeps its current work entry, or
                    // none.
                    if (n == 0) continue;
                    work[name] = SectionVertexEdit.ToProfile(parts.Select(
                        q => q.Select(z => new[] { z.S, z.Z }).ToList()).ToList(), len);
                    snapped += n;
                }
            }

            // Sections with nothing accepted or snapped are neither stored nor redrawn.
            if (work.Count == 0) continue;
            foreach (var (name, p) in work)
                line.Edited[name] = p.Parts.Select(q => q.Select(z => new[] { z.S, z.Z }).ToList()).ToList();
            if (!changed.TryGetValue(set, out var fresh)) changed[set] = fresh = [];
            fresh.Add(line);
        }

        var staleNames = stale.Values.SelectMany(l => l).Select(l => l.Name).ToList();
        var staleList = stale.Select(kv => (kv.Key, kv.Value)).ToList();
        // The stale warning goes first so it survives the five-note cap below; at most eight
        // section names are listed.
        if (staleNames.Count > 0)
            notes.Insert(0, $"{staleNames.Count} mặt cắt đã cũ — bề mặt hoặc tuyến đã đổi sau lần vẽ (thường do vừa dựng lại / sửa điểm bề mặt): "
                + "MC " + string.Join(", ", staleNames.Take(8)) + (staleNames.Count > 8 ? "…" : "")
                + " — chưa nhận đường kéo trên các mặt cắt này.");
        foreach (var n in notes.Take(5)) ed.WriteMessage($"\n[ZALDELIA] ⚠ {n}");

        if (changed.Count == 0)
        {
            // The all-stale message is used only when every grouped section was stale; otherwise
            // rejected lines or the absence of any drag explain why nothing changed.
            string msg = staleNames.Count > 0 && staleNames.Count == byLine.Count
                ? "Mặt cắt đã cũ nên chưa nhận đường kéo — cập nhật mặt cắt (ZALDELIA_LT_CAPNHATMC) rồi kéo lại."
                : (rejected > 0 ? $"Có {rejected} đường đã kéo nhưng chưa nhận (lý do ở cảnh báo ngay trên) — kéo lại rồi chạy lại lệnh, mặt cắt giữ nguyên."
                   : "Không có đường nào đã kéo" + (snap ? " hay lệch trong dung sai để bám" : "") + " — mặt cắt giữ nguyên.");
            ed.WriteMessage("\n[ZALDELIA] " + msg + (skipped > 0 ? $" ({skipped} đường không thuộc mặt cắt ZALDELIA.)" : "") + "\n");
            // Stale sets are still returned so Run can offer to refresh them.
            return new TakeResult(0, 0, 0, notes, staleList, rejected);
        }

        // The same summary text is passed to Apply for every set being redrawn.
        var summary = new StringBuilder($"nhận {moved} đường đã kéo");
        if (snapped > 0) summary.Append($", bám {snapped} đỉnh (lệch ≤ {snapTol.ToString("0.###", Inv)} m)");
        foreach (var (set, lines) in changed)
            SectionPlanCommands.Apply(doc, ed, set, lines, surfaces, summary.ToString());

        // Lines counts redrawn section lines, Moved counts accepted polylines and Snapped counts
        // moved vertices.
        return new TakeResult(moved, snapped, changed.Values.Sum(l => l.Count), notes, staleList, rejected);
    }

    /// <summary>
    /// Text shown in the prompt and echo, with the tolerance included only while snapping is on.
    /// </summary>
    private static string SnapText() => _snap ? "Bật, lệch ≤ " + _snapTol.ToString("0.###", Inv) + " m" : "Tắt";

    /// <summary>Kết quả một lần kéo: số đường/đỉnh đã nhận, cảnh báo chỗ bỏ qua, mặt cắt đã cũ.</summary>
    public sealed record TakeResult(int Moved, int Snapped, int Lines,
        IReadOnlyList<string> Notes, IReadOnlyList<(SectionSet Set, List<SectionLine> Lines)> Stale, int Rejected = 0);
}
