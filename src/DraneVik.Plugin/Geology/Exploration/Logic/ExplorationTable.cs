/*
 * Converts between an ExplorationSet and plain sheet rows, in both directions. Read takes a
 * function that returns a sheet's string rows by name. It reads the sheets in a fixed order and
 * records a BoreProblem for every row it skips or patches. That order matters: axis, layer and
 * attitude rows attach to trenches and pits by name, so those must already be loaded. Sheets
 * builds header-first row lists for writing; it adds a seam summary and a basis sheet when a rock
 * table is given, and a guide sheet when the set is empty. The helpers Data, Cell, N and Same
 * handle row skipping, trimming, number parsing and name matching for both sides.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology.Exploration.Logic;

/// <summary>
/// Excel exchange for the exploration data. Trench axes are written as two endpoints PLUS the
/// polyline vertices when more than two (every vertex carries X/Y/Z, so the round trip is lossless).
/// </summary>
public static class ExplorationTable
{
    /// <summary>
    /// Read fetches rows by these names and Sheets writes sheets under the same names, so renaming
    /// one breaks reading of workbooks that were written earlier.
    /// </summary>
    public const string ShTrench = "Hào", ShAxis = "Trục hào", ShTrenchLayers = "Lớp hào";
    public const string ShPit = "Giếng", ShPitLayers = "Lớp giếng", ShAttitudes = "Thế nằm", ShOutcrops = "Điểm lộ vỉa";
    public const string ShBasis = "Căn cứ", ShGuide = "Hướng dẫn";
    public const string ShPortals = "Cửa lò", ShLines = "Tuyến thăm dò";

    /// <summary>
    /// Each header's column position is the cell index Read uses for that field; for example,
    /// TrenchHead index 7 is the depth read by N(c, 7), and 9 and 10 are width and slope.
    /// Reordering a header without changing those indexes breaks the round trip.
    /// </summary>
    public static readonly string[] TrenchHead =
    {
        "Tên", "X đầu (Bắc)", "Y đầu (Đông)", "Z đầu", "X cuối (Bắc)", "Y cuối (Đông)", "Z cuối",
        "Chiều sâu hào (m)", "Ghi chú", "Rộng đáy (m)", "Hệ số mái"
    };
    public static readonly string[] AxisHead = { "Tên hào", "Thứ tự", "X (Bắc)", "Y (Đông)", "Z" };
    public static readonly string[] TrenchLayerHead = { "Tên hào", "Từ (m)", "Đến (m)", "Mã nham thạch", "Vỉa" };
    public static readonly string[] PitHead = { "Tên", "X (Bắc)", "Y (Đông)", "Z miệng", "Ghi chú", "Rộng a (m)", "Dài b (m)" };
    public static readonly string[] PortalHead = { "Tên", "X (Bắc)", "Y (Đông)", "Z nền", "Phương vị lò (°)", "Vỉa", "Ghi chú" };
    public static readonly string[] LineHead = { "Tên tuyến", "Thứ tự", "X (Bắc)", "Y (Đông)", "Ghi chú" };
    public static readonly string[] PitLayerHead = { "Tên giếng", "Từ (m)", "Đến (m)", "Mã nham thạch", "Vỉa" };
    public static readonly string[] AttitudeHead = { "Công trình", "Vị trí (m)", "Phương vị hướng dốc (°)", "Góc dốc (°)", "Vỉa" };
    public static readonly string[] OutcropHead =
    {
        "Tên", "X (Bắc)", "Y (Đông)", "Z", "Vỉa", "Phương vị hướng dốc (°)", "Góc dốc (°)", "Chiều dày (m)", "Mô tả"
    };

    // ------------------------------------------------------------------ read

    public static (ExplorationSet Set, List<BoreProblem> Problems) Read(Func<string, IReadOnlyList<string[]>> sheet)
    {
        // Every problem is logged with the flag true. Rows missing a required field are skipped,
        // while missing optional numbers fall back to 0.
        var set = new ExplorationSet();
        var pr = new List<BoreProblem>();
        // The line argument is the 1-based spreadsheet row from Data, or 0 when the message
        // concerns a whole group of rows rather than one row.
        void Err(string sh, int line, string msg) => pr.Add(new BoreProblem(sh, line, msg, true));

        // ---- trenches: one row per trench, endpoints on the row ----
        foreach (var (c, line) in Data(sheet(ShTrench)))
        {
            var name = Cell(c, 0);
            // The name is the key that axis, layer and attitude rows use to find this trench, so a
            // row without a name cannot be used.
            if (name.Length == 0) { Err(ShTrench, line, "thiếu tên hào"); continue; }
            var t = new Trench { Name = name, Note = Cell(c, 8), Width = N(c, 9) ?? 0, Slope = N(c, 10) ?? 0 };
            // The two-point axis is set only when all four plan coordinates parse, and a missing Z
            // becomes 0. Otherwise Axis stays as the new Trench left it, and the trench is
            // reported after the axis sheet has been merged.
            if (N(c, 1) is { } x1 && N(c, 2) is { } y1 && N(c, 4) is { } x2 && N(c, 5) is { } y2)
                t.Axis = new List<TrenchVertex>
                {
                    new() { X = x1, Y = y1, Z = N(c, 3) ?? 0 },
                    new() { X = x2, Y = y2, Z = N(c, 6) ?? 0 },
                };
            // A missing depth is reported, but the trench is still kept.
            if (N(c, 7) is { } d) t.Depth = d; else Err(ShTrench, line, $"hào {name}: thiếu chiều sâu hào");
            // Names are compared trimmed and ignoring case, so "H1" and " h1 " collide; the first
            // row wins and the later one is dropped.
            if (set.Trenches.Any(x => Same(x.Name, name))) { Err(ShTrench, line, $"tên hào {name} trùng dòng trước — bỏ dòng này"); continue; }
            set.Trenches.Add(t);
        }

        // ---- axis polylines for trenches whose axis is not a plain segment ----
        var axisByName = new Dictionary<string, List<(double Order, TrenchVertex V)>>(StringComparer.OrdinalIgnoreCase);
        // Vertices are grouped per trench name, ignoring case. Rows for one trench need not be
        // next to each other.
        foreach (var (c, line) in Data(sheet(ShAxis)))
        {
            var name = Cell(c, 0);
            if (name.Length == 0 || N(c, 2) is not { } x || N(c, 3) is not { } y)
            { Err(ShAxis, line, "cần: tên hào · thứ tự · X · Y · Z"); continue; }
            if (!axisByName.TryGetValue(name, out var list)) axisByName[name] = list = new List<(double, TrenchVertex)>();
            // A blank order falls back to the vertex's position within its trench. For example,
            // rows with orders 2, blank and 1 store 2, 2 and 1; the stable OrderBy then gives 1,
            // 2, 2, and the two 2s keep their sheet order.
            list.Add((N(c, 1) ?? list.Count + 1, new TrenchVertex { X = x, Y = y, Z = N(c, 4) ?? 0 }));
        }
        foreach (var kv in axisByName)
        {
            var t = set.Trenches.FirstOrDefault(x => Same(x.Name, kv.Key));
            if (t is null) { Err(ShAxis, 0, $"trục của hào {kv.Key} nhưng sheet \"Hào\" không có hào này — bỏ"); continue; }
            // Axis-sheet vertices replace the endpoint segment from the trench row completely, so
            // the Z values from the trench row are no longer used.
            t.Axis = kv.Value.OrderBy(v => v.Order).Select(v => v.V).ToList();
        }
        // This check runs after the merge, so a trench whose row lacked endpoints but has axis
        // rows is not reported.
        foreach (var t in set.Trenches.Where(t => t.Axis.Count < 2))
            Err(ShTrench, 0, $"hào {t.Name}: thiếu toạ độ điểm đầu / cuối");

        // ---- pits ----
        foreach (var (c, line) in Data(sheet(ShPit)))
        {
            var name = Cell(c, 0);
            // Name, X and Y are required. A missing mouth elevation is reported, and the pit is
            // kept with Z = 0.
            if (name.Length == 0 || N(c, 1) is not { } x || N(c, 2) is not { } y)
            { Err(ShPit, line, "cần: tên · X · Y · Z miệng"); continue; }
            if (set.Pits.Any(p => Same(p.Name, name))) { Err(ShPit, line, $"tên giếng {name} trùng dòng trước — bỏ dòng này"); continue; }
            if (N(c, 3) is null) Err(ShPit, line, $"giếng {name}: thiếu cao độ miệng (lấy 0)");
            set.Pits.Add(new Pit
            {
                Name = name, X = x, Y = y, Z = N(c, 3) ?? 0, Note = Cell(c, 4), SizeA = N(c, 5) ?? 0, SizeB = N(c, 6) ?? 0
            });
        }

        // ---- portals ----
        foreach (var (c, line) in Data(sheet(ShPortals)))
        {
            var name = Cell(c, 0);
            // Only name, X and Y are required; a missing Z or azimuth silently becomes 0.
            if (name.Length == 0 || N(c, 1) is not { } x || N(c, 2) is not { } y)
            { Err(ShPortals, line, "cần: tên · X · Y · Z nền · phương vị lò · vỉa"); continue; }
            if (set.Portals.Any(p => Same(p.Name, name))) { Err(ShPortals, line, $"tên cửa lò {name} trùng dòng trước — bỏ dòng này"); continue; }
            set.Portals.Add(new Portal
            {
                Name = name, X = x, Y = y, Z = N(c, 3) ?? 0, Azimuth = N(c, 4) ?? 0, Seam = Cell(c, 5), Note = Cell(c, 6)
            });
        }

        // ---- exploration lines ----
        var lineByName = new Dictionary<string,
            (List<(double Order, TrenchVertex V)> Pts, string Note)>(StringComparer.OrdinalIgnoreCase);
        // Line vertices are grouped by name the same way as trench axes, with the same order
        // fallback. No Z is read for line points.
        foreach (var (c, line) in Data(sheet(ShLines)))
        {
            var name = Cell(c, 0);
            if (name.Length == 0 || N(c, 2) is not { } x || N(c, 3) is not { } y)
            { Err(ShLines, line, "cần: tên tuyến · thứ tự · X · Y"); continue; }
            // The stored tuple is a struct copy, but Pts refers to the same list, so adding to
            // lp.Pts updates the stored line. The note, however, only changes if the tuple is
            // stored again.
            if (!lineByName.TryGetValue(name, out var lp)) lineByName[name] = lp = (new(), "");
            lp.Pts.Add((N(c, 1) ?? lp.Pts.Count + 1, new TrenchVertex { X = x, Y = y }));
            // Any non-blank note replaces the previous one, so the last non-blank note in the
            // sheet wins.
            if (Cell(c, 4).Length > 0) lineByName[name] = (lp.Pts, Cell(c, 4));
        }
        foreach (var kv in lineByName)
        {
            if (kv.Value.Pts.Count < 2) { Err(ShLines, 0, $"tuyến {kv.Key}: cần ít nhất 2 điểm"); continue; }
            set.Lines.Add(new ExpLine
            {
                Name = kv.Key,
                Points = kv.Value.Pts.OrderBy(p => p.Order).Select(p => p.V).ToList(),
                Note = kv.Value.Note
            });
        }

        // ---- layers ----
        void ReadLayers(IReadOnlyList<string[]> rows, string sheetName, Func<string, List<ExpInterval>?> owner, string kind)
        {
            // Shared by trench and pit layers. The owner function returns the named work's Layers
            // list, or null when no such work exists. Name, from, to and rock code are all
            // required; the seam is optional.
            foreach (var (c, line) in Data(rows))
            {
                var name = Cell(c, 0);
                if (name.Length == 0 || N(c, 1) is not { } from || N(c, 2) is not { } to || N(c, 3) is not { } code)
                { Err(sheetName, line, $"cần: tên {kind} · từ (m) · đến (m) · mã nham thạch · vỉa"); continue; }
                var list = owner(name);
                if (list is null) { Err(sheetName, line, $"không có {kind} tên {name} — bỏ dòng"); continue; }
                // A fractional code is reported and truncated toward zero by the cast, so 12.7
                // becomes 12. The invariant culture keeps the decimal separator a dot in the
                // message.
                if (code != Math.Floor(code)) Err(sheetName, line, $"mã nham thạch {code.ToString(Inv)} không nguyên — lấy {(int)code}");
                list.Add(new ExpInterval { From = from, To = to, Code = (int)code, Seam = Cell(c, 4) });
            }
        }
        // These calls run after trenches and pits are loaded, so the owner lookups can find them;
        // a row whose name matches neither is dropped.
        ReadLayers(sheet(ShTrenchLayers), ShTrenchLayers, n => set.Trenches.FirstOrDefault(t => Same(t.Name, n))?.Layers, "hào");
        ReadLayers(sheet(ShPitLayers), ShPitLayers, n => set.Pits.FirstOrDefault(p => Same(p.Name, n))?.Layers, "giếng");

        // ---- attitudes ----
        foreach (var (c, line) in Data(sheet(ShAttitudes)))
        {
            var name = Cell(c, 0);
            // The dip azimuth and dip are required, and the position defaults to 0.
            if (name.Length == 0 || N(c, 2) is not { } dip || N(c, 3) is not { } angle)
            { Err(ShAttitudes, line, "cần: công trình · vị trí (m) · phương vị hướng dốc · góc dốc · vỉa"); continue; }
            var att = new Attitude { At = N(c, 1) ?? 0, DipAzimuth = dip, Dip = angle, Seam = Cell(c, 4) };
            // Trenches are searched before pits, so when a trench and a pit share a name, the
            // attitude goes to the trench.
            var list = set.Trenches.FirstOrDefault(t => Same(t.Name, name))?.Attitudes
                       ?? set.Pits.FirstOrDefault(p => Same(p.Name, name))?.Attitudes;
            if (list is null) { Err(ShAttitudes, line, $"không có hào / giếng tên {name} — bỏ dòng"); continue; }
            list.Add(att);
        }

        // ---- outcrops ----
        foreach (var (c, line) in Data(sheet(ShOutcrops)))
        {
            var name = Cell(c, 0);
            if (name.Length == 0 || N(c, 1) is not { } x || N(c, 2) is not { } y)
            { Err(ShOutcrops, line, "cần: tên · X · Y · Z · vỉa · phương vị hướng dốc · góc dốc"); continue; }
            // Outcrops follow the pit rules, but a missing Z, dip, azimuth or thickness becomes 0
            // without a report.
            if (set.Outcrops.Any(o => Same(o.Name, name))) { Err(ShOutcrops, line, $"tên điểm lộ {name} trùng dòng trước — bỏ dòng này"); continue; }
            set.Outcrops.Add(new Outcrop
            {
                Name = name, X = x, Y = y, Z = N(c, 3) ?? 0, Seam = Cell(c, 4),
                DipAzimuth = N(c, 5) ?? 0, Dip = N(c, 6) ?? 0, Thickness = N(c, 7) ?? 0, Note = Cell(c, 8)
            });
        }

        return (set, pr);
    }

    // ------------------------------------------------------------------ write

    public static List<ExpSheet> Sheets(ExplorationSet s, RockTable? rocks = null, Func<string, string>? canon = null)
    {
        // New puts the header as the first row and appends the sheet to res right away, so the
        // output order is the order of the New calls.
        List<ExpSheet> res = [];
        ExpSheet New(string name, string[] head)
        {
            var x = new ExpSheet(name, new List<object[]> { head.Cast<object>().ToArray() });
            res.Add(x);
            return x;
        }

        var th = New(ShTrench, TrenchHead);
        foreach (var t in s.Trenches)
        {
            // A trench with no axis writes a new TrenchVertex for both ends, and a single-vertex
            // axis writes that vertex twice. Only Axis[0] and the last vertex appear on this row.
            var a = t.Axis.Count > 0 ? t.Axis[0] : new TrenchVertex();
            var b = t.Axis.Count > 1 ? t.Axis[^1] : a;
            // A width or slope that is not positive is written blank, and Read turns a blank back
            // into 0.
            th.Rows.Add(new object[] { t.Name, a.X, a.Y, a.Z, b.X, b.Y, b.Z, t.Depth, t.Note,
                t.Width > 0 ? t.Width : "", t.Slope > 0 ? t.Slope : "" });
        }

        // Polyline vertices are written ONLY for trenches that are not straight-axis (three or more
        // vertices); for those two, the endpoint row above already carries the whole axis.
        var ax = New(ShAxis, AxisHead);
        // The order is written as i + 1, so Read sorts the vertices back into the same sequence.
        foreach (var t in s.Trenches.Where(t => t.Axis.Count > 2))
            for (int i = 0; i < t.Axis.Count; i++)
                ax.Rows.Add(new object[] { t.Name, i + 1, t.Axis[i].X, t.Axis[i].Y, t.Axis[i].Z });

        var tl = New(ShTrenchLayers, TrenchLayerHead);
        foreach (var t in s.Trenches)
            foreach (var v in t.Layers) tl.Rows.Add(new object[] { t.Name, v.From, v.To, v.Code, v.Seam });

        var pit = New(ShPit, PitHead);
        foreach (var p in s.Pits)
            pit.Rows.Add(new object[] { p.Name, p.X, p.Y, p.Z, p.Note, p.SizeA > 0 ? p.SizeA : "", p.SizeB > 0 ? p.SizeB : "" });

        var pl = New(ShPitLayers, PitLayerHead);
        foreach (var p in s.Pits)
            foreach (var v in p.Layers) pl.Rows.Add(new object[] { p.Name, v.From, v.To, v.Code, v.Seam });

        // Trench attitudes come first, then pit attitudes, all on one sheet. On reading, a name
        // resolves to a trench first, so each attitude returns to its owner as long as trench and
        // pit names differ.
        var at = New(ShAttitudes, AttitudeHead);
        foreach (var t in s.Trenches)
            foreach (var v in t.Attitudes) at.Rows.Add(new object[] { t.Name, v.At, v.DipAzimuth, v.Dip, v.Seam });
        foreach (var p in s.Pits)
            foreach (var v in p.Attitudes) at.Rows.Add(new object[] { p.Name, v.At, v.DipAzimuth, v.Dip, v.Seam });

        var oc = New(ShOutcrops, OutcropHead);
        foreach (var o in s.Outcrops)
            oc.Rows.Add(new object[] { o.Name, o.X, o.Y, o.Z, o.Seam, o.DipAzimuth, o.Dip, o.Thickness, o.Note });

        var po = New(ShPortals, PortalHead);
        foreach (var p in s.Portals)
            po.Rows.Add(new object[] { p.Name, p.X, p.Y, p.Z, p.Azimuth, p.Seam, p.Note });

        // Exploration lines on their own sheet, one row per vertex; the note goes on the first row.
        var ln = New(ShLines, LineHead);
        // Only the first vertex carries the note; Read keeps the last non-blank note, so the note
        // comes back unchanged.
        foreach (var l in s.Lines)
            for (int i = 0; i < l.Points.Count; i++)
                ln.Rows.Add(new object[] { l.Name, i + 1, l.Points[i].X, l.Points[i].Y,
                    i == 0 ? l.Note : "" });

        // The rock table supplies rocks.IsCoal for the seam summary. Read never asks for the
        // summary sheet, so it is output only, as is the basis sheet. Lengths are rounded to 3
        // decimals.
        if (rocks is not null)
        {
            var ct = New("Vỉa gặp", new[]
            {
                "Công trình", "Loại", "Vỉa", "Từ (m)", "Đến (m)", "Dày chung (m)", "Dày tính trữ lượng (m)", "Dày lớp kẹp (m)", "Số lớp kẹp"
            });
            foreach (var t in s.Trenches)
                foreach (var h in t.AsBorehole().Seams(rocks.IsCoal, canon))
                    ct.Rows.Add(new object[] { t.Name, "Hào (m dọc trục)", h.Seam, h.Roof, h.Floor,
                        Math.Round(h.Length, 3), Math.Round(h.CoalLength, 3), Math.Round(h.PartingLength, 3), h.PartingCount });
            foreach (var p in s.Pits)
                foreach (var h in p.ToBorehole().Seams(rocks.IsCoal, canon))
                    ct.Rows.Add(new object[] { p.Name, "Giếng (chiều sâu)", h.Seam, h.Roof, h.Floor,
                        Math.Round(h.Length, 3), Math.Round(h.CoalLength, 3), Math.Round(h.PartingLength, 3), h.PartingCount });

            var ba = New(ShBasis, new[] { "Mục", "Nội dung" });
            foreach (var (k, v) in BasisLines()) ba.Rows.Add(new object[] { k, v });
        }

        // For an empty set, the guide sheet turns the output into a blank template next to the
        // empty headed sheets.
        if (s.Count == 0)
        {
            var gu = New(ShGuide, new[] { "Sheet", "Cách ghi" });
            foreach (var (k, v) in GuideLines()) gu.Rows.Add(new object[] { k, v });
        }
        return res;
    }

    /// <summary>
    /// These rows fill the basis sheet. In the apparent-dip rule, a true dip α = 30° with a 60°
    /// difference between dip azimuth and line azimuth gives tan β = 0.577 × 0.5 ≈ 0.289, so β ≈
    /// 16.1°.
    /// </summary>
    public static IEnumerable<(string Key, string Val)> BasisLines()
    {
        yield return ("Toạ độ", "X = Bắc, Y = Đông, Z = cao độ (cùng hệ toạ độ / độ cao với bình đồ). "
            + "Trên bản vẽ AutoCAD: X bản vẽ = Đông, Y bản vẽ = Bắc.");
        yield return (ShAttitudes, "Phương vị hướng dốc (0–360°, từ hướng Bắc theo chiều kim đồng hồ) và "
            + "góc dốc (0–90°) — quy ước phòng chốt 22/10/2026.");
        yield return ("Góc dốc biểu kiến trên mặt cắt", "tan β = tan α · |cos(A_dốc − A_tuyến)|; α góc dốc thật, "
            + "A_dốc phương vị hướng dốc, A_tuyến phương vị tuyến tại chỗ chiếu; vạch góc dốc đổ về phía "
            + "hình chiếu hướng dốc lên tuyến (công thức hình học thế nằm).");
        yield return ("Chiếu lên mặt cắt", "Công trình cách tuyến ≤ D (khoảng cách lấy lỗ khoan của mặt cắt) "
            + "được chiếu vuông góc lên tuyến; ghi khoảng cách chiếu.");
        yield return ("Vỉa gặp", "Các lớp liền nhau cùng tên vỉa (tên chuẩn của dự án) gộp thành một lần gặp; "
            + "chiều dày chung = vách → trụ; chiều dày tính trữ lượng = tổng lớp mã than (= chiều dày chung "
            + "− lớp kẹp, theo bảng chỉ dẫn của phòng). Ở hào là chiều dài dọc trục hào, chưa quy về chiều "
            + "dày thật.");
        yield return ("Mã nham thạch", "Theo bảng mã nham thạch ZALDELIA (ZALDELIA_DC_BANGMA) của phòng.");
        yield return ("Ký hiệu", "Theo bảng chỉ dẫn của phòng (Ký hiệu.dwg): hào thăm dò trên mặt cắt là rãnh "
            + "khoét vào mặt đất, nhãn \"H.VI-35°∠21°\" = số hiệu hào – phương vị hướng dốc ∠ góc dốc.");
    }

    /// <summary>
    /// The guide rows are keyed by the same sheet-name constants, so each row names a sheet that
    /// Sheets actually writes.
    /// </summary>
    private static IEnumerable<(string Key, string Val)> GuideLines()
    {
        yield return (ShTrench, "Mỗi hào một dòng: tên, toạ độ điểm đầu, điểm cuối (X Bắc, Y Đông, Z mặt đất), "
            + "chiều sâu hào (m), ghi chú.");
        yield return (ShAxis, "Chỉ cho hào gấp khúc: mỗi đỉnh một dòng (tên hào, thứ tự 1, 2, 3…, X, Y, Z) "
            + "— thay điểm đầu / cuối ở sheet Hào. Có thể lấy trục từ polyline trong hộp thoại.");
        yield return (ShTrenchLayers, "Các đoạn ở đáy hào theo khoảng cách dọc trục từ đầu hào: từ (m), đến (m), "
            + "mã nham thạch, tên vỉa (chỉ ghi ở đoạn thuộc vỉa, kể cả lớp kẹp).");
        yield return (ShPit, "Mỗi giếng một dòng: tên, X (Bắc), Y (Đông), cao độ miệng, ghi chú.");
        yield return (ShPitLayers, "Các lớp theo chiều sâu từ miệng giếng: từ (m), đến (m), mã nham thạch, tên vỉa.");
        yield return (ShAttitudes, "Thế nằm đo trong hào (vị trí = m dọc trục) hoặc giếng (vị trí = chiều sâu): "
            + "phương vị hướng dốc (°), góc dốc (°), vỉa.");
        yield return (ShOutcrops, "Mỗi điểm lộ một dòng: tên, X, Y, Z, vỉa, phương vị hướng dốc, góc dốc, "
            + "chiều dày (m, không đo để 0), mô tả.");
        yield return (ShPortals, "Mỗi cửa lò một dòng: tên, X (Bắc), Y (Đông), cao độ nền, "
            + "phương vị hướng lò vào trong (°), vỉa, ghi chú.");
        yield return (ShLines, "Tuyến thăm dò: mỗi đỉnh một dòng (tên tuyến, thứ tự 1, 2…, X Bắc, Y Đông, "
            + "ghi chú ở dòng đầu).");
        yield return ("Kích thước", "Hào: rộng đáy (m), hệ số mái (để trống = mặc định của bảng khối lượng thăm dò); "
            + "giếng: tiết diện a × b (m).");
        yield return ("Số", "Số thập phân dấu chấm hoặc dấu phẩy. Xóa sheet Hướng dẫn hay để nguyên đều được.");
    }

    // ------------------------------------------------------------------ plumbing

    private static IEnumerable<(string[] Cells, int Line)> Data(IReadOnlyList<string[]> rows)
    {
        // A null sheet yields nothing, so a missing sheet reads as empty. Row 0 is the header and
        // is skipped, and so is any row whose cells are all blank. Line is i + 1, so rows[1] is
        // reported as row 2.
        if (rows is null) yield break;
        for (int i = 1; i < rows.Count; i++)
            if (rows[i].Any(c => c != null && c.Trim().Length > 0))
                yield return (rows[i], i + 1);
    }

    /// <summary>
    /// Missing or null cells become an empty string, so callers can test Length == 0 without null
    /// checks.
    /// </summary>
    private static string Cell(string[] r, int i) => i < r.Length ? (r[i] ?? "").Trim() : "";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Returns null for a blank cell, text that does not parse, NaN or infinity, so callers only
    /// ever receive finite numbers or null.
    /// </summary>
    public static double? N(string[] r, int i)
    {
        var t = Cell(r, i);
        return t.Length > 0 && Core.Numbers.TryParse(t, out var v) && !double.IsNaN(v) && !double.IsInfinity(v) ? v : null;
    }

    /// <summary>
    /// Trims both names and ignores case. The dictionaries above only ignore case, but Cell has
    /// already trimmed the names they use as keys.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
