/*
 * Turns a blast site and its computed depth, timing and charge results into titled tables of
 * formatted strings for export. Each public method returns two tables: a per-hole table and a
 * companion table with water holes, close-firing pairs, or explosive and detonator totals. Every
 * row, including the totals rows, has exactly as many cells as its header has columns. In Depth
 * and Timing the shared note sits on the companion table and is repeated on the main table only
 * when the companion table has no rows.
 */
namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>
/// Một bảng tính sẵn của bãi nổ: tiêu đề, hàng tiêu đề cột, các hàng và ghi chú
/// (null khi bảng không kèm ghi chú).
/// </summary>
public sealed record BlastTable(string Title, string[] Header,
                                List<string[]> Rows, string Note);

public static class BlastTables
{
    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// A missing value gives an empty cell rather than 0. With the default format 3.1 gives "3.10";
    /// with "0.0#", 12.5 gives "12.5" and 12.25 gives "12.25".
    /// </summary>
    private static string F(double? v, string fmt = "0.00")
        => v == null ? "" : v.Value.ToString(fmt, Inv);

    /// <summary>Bảng chiều sâu: lỗ TK ∪ TT theo tên, thiếu sâu/quá sâu/chưa khoan.
    /// Cuối bảng là hàng Tổng (Σ TK, Σ TT) + số lỗ đạt / thiếu sâu / quá sâu /
    /// lỗ thiếu / lỗ thừa.
    /// Hai bảng, mỗi bảng một chủ đề: chiều sâu TK–TT và lỗ có nước — không
    /// dồn chung, các cột không ẩn vào nhau.</summary>
    public static List<BlastTable> Depth(BlastSite s)
    {
        var rows = BlastCharge.Compare(s);
        // Rows are numbered from 1 in the order Compare returns them, and a Row of 0 or less
        // leaves the row cell blank. The difference format always shows a sign except at zero: 0.3
        // gives "+0.30", -0.25 gives "-0.25", 0 gives "0.00".
        var depth = rows.Select((c, i) => new[]
        {
            (i + 1).ToString(Inv), c.Hole.Name,
            c.Hole.Row > 0 ? c.Hole.Row.ToString(Inv) : "",
            F(c.Design), F(c.Actual),
            c.Diff is { } d ? d.ToString("+0.00;-0.00;0.00", Inv) : "",
            c.Verdict, F(c.Hole.Water, "0.0#")
        }).ToList();
        // In the totals row a null depth counts as 0, so undrilled holes add nothing to Σ TT.
        // Verdicts are counted by exact string match, except missing holes, which match any
        // verdict starting with "Chưa khoan". Extra holes are counted by the Hole.Extra flag, not
        // by verdict.
        depth.Add(new[] { "", "Tổng", "",
            F(rows.Sum(c => c.Design ?? 0), "0.0"), F(rows.Sum(c => c.Actual ?? 0), "0.0"),
            "", $"đạt {rows.Count(c => c.Verdict == "Đạt")}; "
              + $"thiếu sâu {rows.Count(c => c.Verdict == "Thiếu sâu")}; "
              + $"quá sâu {rows.Count(c => c.Verdict == "Quá sâu")}; "
              + $"lỗ thiếu {rows.Count(c => c.Verdict.StartsWith("Chưa khoan", StringComparison.Ordinal))}; "
              + $"lỗ thừa {rows.Count(c => c.Hole.Extra)}", "" });

        var water = BlastCharge.WaterHoles(s);
        // When a hole has no actual depth, the depth column shows its design depth instead.
        var waterRows = water.Select((w, i) => new[]
        {
            (i + 1).ToString(Inv), w.Hole.Name,
            w.Hole.Row > 0 ? w.Hole.Row.ToString(Inv) : "",
            F(w.Water, "0.0#"),
            F(w.Hole.DepthActual ?? w.Hole.DepthDesign), w.Remedy
        }).ToList();
        // The water table always carries this note. The depth table repeats it only when there are
        // no water holes, so the note is still visible when the water table is empty.
        var basis = string.Join(" ", BlastCharge.DepthBasis(s));
        return
        [
            new BlastTable("CHIỀU SÂU LỖ KHOAN THIẾT KẾ – THỰC HIỆN · BÃI NỔ "
                           + s.Name.ToUpperInvariant(),
                ["STT", "Lỗ", "Hàng", "Sâu TK (m)", "Sâu TT (m)", "Chênh (m)", "Kết luận",
                 "Nước (m)"],
                depth, water.Count == 0 ? basis : null),
            new BlastTable("LỖ CÓ NƯỚC — CẦN BƠM / DÙNG THUỐC CHỊU NƯỚC",
                ["STT", "Lỗ", "Hàng", "Cột nước (m)", "Chiều sâu (m)", "Xử lý"],
                waterRows, basis)
        ];
    }

    /// <summary>Bảng thời điểm nổ từng lỗ, nối từ lỗ nào qua kíp nào; cảnh báo lỗ
    /// gần nhau nổ sát ở một bảng riêng, thiếu đấu nối nêu trong cùng bảng. Có Q nạp
    /// kg thì điền cột Q nạp.</summary>
    public static List<BlastTable> Timing(BlastSite s, TimingResult t,
                                          ChargeResult? c = null)
    {
        // A null charge result leaves the Q column blank. The lookup ignores case, so hole names
        // must be unique ignoring case, or ToDictionary throws ArgumentException.
        var qLoad = c == null ? null : c.Holes
            .ToDictionary(h => h.Hole.Name, h => h.QLoad, StringComparer.OrdinalIgnoreCase);
        // A hole with no Fire time shows "chưa đấu nối" in the firing column instead of a time. A
        // hole with no From that is listed in s.Starts (case-insensitive) is marked as a start
        // hole.
        var rows = t.Sequence().Select((h, i) => new[]
        {
            (i + 1).ToString(Inv), h.Hole.Name,
            h.Hole.Row > 0 ? h.Hole.Row.ToString(Inv) : "",
            h.Surface is { } a ? BlastTiming.Ms(a) : "",
            h.InHoleName ?? "",
            h.Fire is { } f ? BlastTiming.Ms(f) : "chưa đấu nối",
            h.From ?? (s.Starts.Contains(h.Hole.Name, StringComparer.OrdinalIgnoreCase) ? "khởi nổ" : ""),
            h.Via ?? "",
            qLoad != null && qLoad.TryGetValue(h.Hole.Name, out var q)
                ? q.ToString("0.0", Inv) : ""
        }).ToList();

        // The thresholds quoted in the note come from the site's NearDistance and MinGapMs.
        var delayNote = "Thời điểm nổ = tín hiệu tới miệng lỗ (đường dẫn sớm nhất từ "
                      + "lỗ khởi nổ qua các kíp nối) + kíp trong lỗ. Độ trễ kíp theo "
                      + "thông số nhà sản xuất; cảnh báo hai lỗ cách ≤ "
                      + $"{BlastCharge.F(s.NearDistance)} m nổ cách < "
                      + $"{BlastTiming.Ms(s.MinGapMs)} ms "
                      + "(nhập theo hộ chiếu). Theo hộ chiếu nổ mìn được duyệt; QCVN "
                      + "01:2019/BCT.";
        var near = t.Near.Select((w, i) => new[]
        {
            (i + 1).ToString(Inv), w.A.Name, w.B.Name,
            w.Distance.ToString("0.00", Inv), BlastTiming.Ms(w.Gap)
        }).ToList();

        // The whole-site firing time t.MaxTime goes into the main table's title.
        return
        [
            new BlastTable("THỨ TỰ NỔ · BÃI NỔ " + s.Name.ToUpperInvariant()
                + " · NỔ CẢ BÃI " + BlastTiming.Ms(t.MaxTime) + " ms",
                ["STT", "Lỗ", "Hàng", "Tín hiệu tới (ms)", "Kíp trong lỗ",
                 "Thời điểm nổ (ms)", "Nối từ lỗ", "Qua kíp", "Q nạp (kg)"],
                rows, near.Count == 0 ? delayNote : null),
            new BlastTable("CẢNH BÁO LỖ GẦN NHAU NỔ SÁT",
                ["STT", "Lỗ 1", "Lỗ 2", "Khoảng cách (m)", "Cách nhau (ms)"],
                near, delayNote)
        ];
    }

    /// <summary>Bảng thuốc nổ: từng lỗ + bảng tổng kèm chỉ tiêu q và số kíp.</summary>
    public static List<BlastTable> Charge(BlastSite s, ChargeResult c)
    {
        var rows = c.Holes.Select((h, i) => new[]
        {
            (i + 1).ToString(Inv), h.Hole.Name,
            h.Hole.Row > 0 ? h.Hole.Row.ToString(Inv) : "",
            h.Front ? "ngoài" : "trong",
            F(h.A, "0.0#"), F(h.B, "0.0#"), F(h.W, "0.0#"), F(h.H, "0.0#"),
            F(h.D, "0"), F(h.L, "0.00"), h.Explosive, F(h.P, "0.00"),
            F(h.QReq, "0.0"), F(h.ChargeLen, "0.00"), F(h.Stem, "0.00"),
            F(h.QLoad, "0.0"), h.Verdict
        }).ToList();
        // The totals row sums L with null treated as 0 and reports how many holes lacked room for
        // their charge.
        rows.Add(["", "Tổng", "", "", "", "", "", "", "",
            F(c.Holes.Sum(h => h.L ?? 0), "0.0"), "", "",
            F(c.TotalReq, "0.0"), "", "", F(c.TotalLoad, "0.0"),
            c.NotFit > 0 ? $"{c.NotFit} lỗ không đủ chỗ" : "đủ chỗ"]);

        // The volume guard avoids dividing by zero; for example, 450 kg over 1500 m³ gives "0.300"
        // kg/m³.
        var ratio = c.TotalVolume > 0 ? c.TotalLoad / c.TotalVolume : 0;
        List<string[]> total =
        [
            ["Khối đá nổ ước tính V", F(c.TotalVolume, "0"), "m³"],
            ["Tổng thuốc nổ nạp được", F(c.TotalLoad, "0.0"), "kg"],
            ["Chỉ tiêu thuốc nổ thực tế Σ Q / V", F(ratio, "0.000"), "kg/m³"]
        ];
        // Adds one line per explosive type with its hole count and mass, then one line per
        // detonator type and connector, then the grand detonator count.
        foreach (var (name, n, kg) in c.ByExplosive())
            total.Add([$"Thuốc nổ {name} ({n} lỗ)", F(kg, "0.0"), "kg"]);
        foreach (var (name, connector, n) in c.Detonators)
            total.Add([$"Kíp {name} ({connector})", n.ToString(Inv), "cái"]);
        total.Add(["Tổng kíp", c.TotalDetonators.ToString(Inv), "cái"]);

        // The per-hole charge table never carries a note; the charge basis text goes on the
        // summary table.
        return
        [
            new BlastTable("LƯỢNG THUỐC NỔ TỪNG LỖ · BÃI NỔ " + s.Name.ToUpperInvariant()
                + " · q = " + BlastCharge.F(s.Q) + " kg/m³",
                ["STT", "Lỗ", "Hàng", "Loại", "a (m)", "b (m)", "W (m)", "H (m)",
                 "d (mm)", "L (m)", "Thuốc", "p (kg/m)", "Q yêu cầu (kg)",
                 "l nạp (m)", "l bua (m)", "Q nạp (kg)", "Kết luận"],
                rows, null),
            new BlastTable("TỔNG HỢP THUỐC NỔ, KÍP", ["Hạng mục", "Số lượng", "Đơn vị"],
                total, string.Join(" ", BlastCharge.ChargeBasis(s)))
        ];
    }
}
