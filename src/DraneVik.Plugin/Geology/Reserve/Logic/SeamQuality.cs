/*
 * Turns borehole lab samples into per-seam quality rows for every real borehole in a project.
 * Compute groups samples by trimmed hole name and assigns each valid sample to the seam interval
 * it overlaps most. It accumulates length-weighted ash and extra indicators in arrays that run
 * parallel to that hole's seam hits. It then builds one row per hit, attaching the nearest dip and
 * any manually entered seam value, and records every data issue as a problem message instead of
 * throwing. SetManual edits the same SeamValues list that Compute reads.
 */
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>
/// Chất lượng vỉa — Ak và các chỉ số bổ sung theo mẫu phân tích trên từng lỗ khoan.
/// </summary>
public static class SeamQuality
{
    /// <summary>
    /// Tolerance in metres for depth comparisons, so lengths and overlaps below a micrometre count
    /// as zero.
    /// </summary>
    private const double Eps = 1e-6;

    /// <summary>
    /// Kết quả từng vỉa trên từng lỗ khoan + danh sách vấn đề mẫu phân tích. Giá trị vỉa
    /// nhập tay (<see cref="SeamValue"/>) được gắn theo tên lỗ khoan và vỉa.
    /// </summary>
    public static (List<SeamQualityRow> Rows, List<SampleProblem> Problems) Compute(GeoProject p, RockTable rocks)
    {
        var rows = new List<SeamQualityRow>();
        var problems = new List<SampleProblem>();
        // Grouping and the dictionary both ignore case and surrounding spaces, so "BH1 " and "bh1"
        // share one list; the per-hole lookup below trims the same way.
        var byHole = p.Samples.GroupBy(s => s.Hole.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Groups whose hole is not in the project are reported once here, with their sample count,
        // and are never processed because the loop below walks only project holes.
        foreach (var k in byHole.Keys.Where(k => p.Find(k) == null))
            problems.Add(new SampleProblem(0, $"Mẫu phân tích của lỗ khoan \"{k}\" ({byHole[k].Count} mẫu): lỗ khoan không có trong dự án — không tính.", true));

        // Records which manual entries matched a seam hit, so the unmatched ones can be reported
        // after all holes are done.
        var usedValues = new HashSet<SeamValue>();
        foreach (var h in p.Holes.Where(x => x.Real))
        {
            var hits = p.SeamsOf(h, rocks);
            var traj = h.Trajectory(p.UseDeviation);
            // Each tuple is (ash times overlap, total overlap length, sample count), indexed like
            // hits so index i always refers to the same seam interval.
            var sums = hits.Select(_ => (0.0, 0.0, 0)).ToArray();
            // Each extra indicator keeps its own weight and length, so a sample lacking a key does
            // not dilute that key's average.
            var extraSum = hits.Select(_ => new Dictionary<string, (double W, double L)>(StringComparer.OrdinalIgnoreCase)).ToArray();

            // Mỗi mẫu gán cho vỉa mà nó giao nhiều nhất, chỉ tính phần nằm trong vỉa.
            // Mẫu chồng nhau vẫn tính cả hai nhưng được báo.
            // Mẫu có sâu đầu sau đuôi, Ak vô lý, thể trọng âm, chồng lên mẫu trước, hoặc sai
            // vỉa so với độ sâu → báo.
            AshSample? prev = null;
            // Sorting by From lets the overlap check compare each sample with only the previous
            // one.
            var samps = byHole.TryGetValue(h.Name.Trim(), out var ss) ? ss.OrderBy(s => s.From).ToList() : [];
            foreach (var s in samps)
            {
                var w = h.Name + " mẫu " + (s.Id.Length > 0 ? s.Id + " " : "") + AshSampleFile.Fmt(s.From) + "–" + AshSampleFile.Fmt(s.To) + " m";

                // Zero-length or reversed intervals are skipped entirely, before any seam
                // matching.
                if (s.To <= s.From + Eps) { problems.Add(new SampleProblem(0, $"{w}: sâu đến phải lớn hơn sâu từ — không tính.", true)); continue; }
                if (s.Ash < 0 || s.Ash > 100) { problems.Add(new SampleProblem(0, $"{w}: Ak = {AshSampleFile.Fmt(s.Ash)} % ngoài 0–100 — không tính.", true)); continue; }
                if (s.Density < 0) problems.Add(new SampleProblem(0, $"{w}: thể trọng âm — bỏ qua thể trọng.", false));
                if (prev != null && s.From < prev.To - Eps)
                    problems.Add(new SampleProblem(0, $"{w}: chồng lên mẫu {AshSampleFile.Fmt(prev.From)}–{AshSampleFile.Fmt(prev.To)} m — kiểm lại số liệu (vẫn tính cả hai).", false));
                // prev is set only after the two rejecting checks, so a rejected sample never
                // serves as the overlap reference.
                prev = s;

                // Mẫu ghi rõ vỉa thì chỉ xét vỉa đó; không khớp với vỉa cắt qua tại độ sâu
                // đó thì báo.
                int best = -1;
                var bestLen = 0.0;
                // An empty want lets every hit compete for the sample.
                var want = s.Seam.Trim().Length > 0 ? p.Canon(s.Seam) : "";
                for (var i = 0; i < hits.Count; i++)
                {
                    if (want.Length > 0 && !string.Equals(hits[i].Seam, want, StringComparison.OrdinalIgnoreCase)) continue;
                    var ov = Math.Min(s.To, hits[i].Floor) - Math.Max(s.From, hits[i].Roof);
                    // bestLen starts at zero, so only positive overlaps win, and ties keep the
                    // earlier hit. Example: a sample at 10–12 m against a seam with roof 11 and
                    // floor 15 gives min(12,15) − max(10,11) = 1 m.
                    if (ov > bestLen + Eps) { bestLen = ov; best = i; }
                }
                if (best < 0)
                {
                    // This search ignores want, so the message can name the seam the depth
                    // actually falls in.
                    var any = hits.FirstOrDefault(x => Math.Min(s.To, x.Floor) - Math.Max(s.From, x.Roof) > Eps);
                    var where = any != null ? "nằm trong vỉa " + any.Seam : "nằm ngoài các vỉa";
                    problems.Add(new SampleProblem(0,
                        want.Length > 0
                            ? $"{w} ghi vỉa {want} nhưng chiều sâu {where} của lỗ khoan — không tính."
                            : $"{w} {where} của lỗ khoan — không tính.",
                        want.Length > 0));
                    continue;
                }
                // Continuing the example, the 2 m sample overlaps only 1 m, so it is reported and
                // just that 1 m is weighted: ash 20 adds 20 to the first sum and 1 to the second.
                if (bestLen < s.Length - Eps)
                    problems.Add(new SampleProblem(0, $"{w} vượt ra ngoài vỉa {hits[best].Seam} ({AshSampleFile.Fmt(hits[best].Roof)}–{AshSampleFile.Fmt(hits[best].Floor)} m) — chỉ tính phần trong vỉa {AshSampleFile.Fmt(bestLen)} m.", false));
                sums[best] = (sums[best].Item1 + s.Ash * bestLen, sums[best].Item2 + bestLen, sums[best].Item3 + 1);
                foreach (var kv in s.Extra)
                {
                    var cur = extraSum[best].TryGetValue(kv.Key, out var c) ? c : (0.0, 0.0);
                    extraSum[best][kv.Key] = (cur.Item1 + kv.Value * bestLen, cur.Item2 + bestLen);
                }
            }

            for (var i = 0; i < hits.Count; i++)
            {
                var x = hits[i];
                // The hit's mid-depth picks the closest dip record and the trajectory point for
                // the row.
                var mid = (x.Roof + x.Floor) / 2;
                var nearest = h.Dips.OrderBy(d => Math.Abs(d.Depth - mid)).FirstOrDefault();
                // Only the first matching manual value is used; if a seam is hit twice in one
                // hole, both rows receive the same value.
                var manual = p.SeamValues.FirstOrDefault(v =>
                    string.Equals(v.Hole.Trim(), h.Name.Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(p.Canon(v.Seam), x.Seam, StringComparison.OrdinalIgnoreCase));
                if (manual != null) usedValues.Add(manual);
                var (wAsh, dep, cnt) = sums[i];
                // Average ash is null when no sample length fell in the seam, and extras with no
                // length are dropped.
                rows.Add(new SeamQualityRow(h.Name, x.Seam, x.Roof, x.Floor,
                        Borehole.At(traj, x.Roof), Borehole.At(traj, x.Floor), Borehole.At(traj, mid),
                        x.Length, x.PartingLength, x.PartingCount, x.CoalLength,
                        dep > Eps ? wAsh / dep : null, cnt, dep,
                        nearest?.Dip, nearest?.Depth, manual?.Thickness, manual?.Ash, manual?.Note ?? "")
                { Extra = extraSum[i].Where(kv => kv.Value.L > Eps).ToDictionary(kv => kv.Key, kv => kv.Value.W / kv.Value.L, StringComparer.OrdinalIgnoreCase) });
            }

            // Repeated hits of the same seam still each produce their own row; here they are only
            // reported.
            foreach (var g in hits.GroupBy(x => x.Seam, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                problems.Add(new SampleProblem(0, $"{h.Name} gặp vỉa {g.Key} {g.Count()} lần (đứt gãy / lặp vỉa?) — bình đồ đẳng trị lấy lần gặp đầu.", false));
        }

        // Giá trị vỉa nhập tay không khớp lần gặp vỉa nào trên lỗ khoan → báo; số liệu
        // không bị xoá.
        foreach (var v in p.SeamValues.Where(v => !usedValues.Contains(v) && (v.Thickness.HasValue || v.Ash.HasValue)))
            problems.Add(new SampleProblem(0, $"Số nhập tay {v.Hole} vỉa {v.Seam}: lỗ khoan không gặp vỉa này — không dùng.", false));

        // Rows are ordered by hole and seam with natural string comparison, then by roof depth, so
        // repeated hits stay in depth order.
        rows.Sort((a, b) =>
        {
            var c = NaturalComparer.Instance.Compare(a.Hole, b.Hole);
            if (c == 0) c = NaturalComparer.Instance.Compare(a.Seam, b.Seam);
            return c != 0 ? c : a.Roof.CompareTo(b.Roof);
        });
        return (rows, problems);
    }

    /// <summary>
    /// Đăng ký giá trị vỉa nhập tay tại lỗ khoan, thay đăng ký cũ của cùng lỗ khoan và vỉa.
    /// Độ dày và Ak đều null + ghi chú trống = xoá đăng ký vỉa ở lỗ khoan. Không bắt buộc
    /// lỗ khoan có trong dự án.
    /// </summary>
    public static void SetManual(GeoProject p, string hole, string seam, double? thickness, double? ash, string note = "")
    {
        // Stored seam names and the seam argument are both canonicalised before comparing, so
        // replacement matches whichever alias or spacing the caller passes.
        p.SeamValues.RemoveAll(v =>
            string.Equals(v.Hole.Trim(), hole.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(p.Canon(v.Seam), p.Canon(seam), StringComparison.OrdinalIgnoreCase));
        // With no numbers and a blank note the call only removes, which is how an entry is
        // cleared.
        if (thickness.HasValue || ash.HasValue || note.Trim().Length > 0)
            p.SeamValues.Add(new SeamValue { Hole = hole.Trim(), Seam = seam, Thickness = thickness, Ash = ash, Note = note.Trim() });
    }
}
