/*
 * Predicts, tracks and checks where two drifts dug toward each other will meet. All geometry is
 * projected onto the drift axis at the meeting point: the along-axis direction y', the across
 * direction x' and the height z. Forecast builds per-branch error sources and combines them by
 * root-sum-square into expected errors checked against ShaftLimits. Track and TrackChecks use the
 * latest face positions to decide which distance marks have been reached and which notices are
 * due. Actual splits the mismatch at breakthrough the same way. The Sheet methods turn these
 * results into report tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Bài toán lò đào đối hướng: dự báo sai số gương (7.4.1–7.4.4), thông báo 2 gương,
/// kiểm tra khi thông. Toạ độ tách hướng: y' dọc trục lò, x' ngang, z độ cao.
/// </summary>
public static class HoleThrough
{
    /// <summary>Tiêu chuẩn dẫn trên phiếu và kiểm tra.</summary>
    public const string T = "TCVN 10673:2015";

    /// <summary>Dự báo sai số gương từ hai đường chuyền đo từ 2 đầu.</summary>
    public static HtForecast Forecast(IReadOnlyList<HtBranch> branches, NE k, double axisAz, HtOptions o, ShaftLimits lim)
    {
        // ax is the unit vector along the axis (y'), and ay is the across unit vector (x'). The
        // constant below converts arcseconds to radians.
        var ax = U(axisAz);
        var ay = U(axisAz + 90);
        var ma = o.MBeta / 206264.80624709636;
        var src = new List<HtSource>();
        var warnings = new List<string>();

        foreach (var br in branches)
        {
            // Rows with a blank name and no position are dropped as empty input. Any other row
            // without coordinates stops the whole forecast.
            var pts = br.Points.Where(p => p.Name.Trim().Length > 0 || p.Pos is not null).ToList();
            if (pts.Count == 0) continue;
            if (pts.Any(p => p.Pos is null))
                throw new ArgumentException($"{br.Name}: điểm {pts.First(p => p.Pos is null).Name} chưa có toạ độ (chọn từ danh mục mốc hoặc gõ X, Y).");
            var station = pts.Select(p => p.Pos!.Value).ToList();

            // Đo góc: tại mỗi điểm chung sai số góc quay ngắm quy về vị trí gương.
            double gx = 0, gy = 0;
            // A small turn of the sight line at a station moves k sideways by ma times the
            // along-axis part of the station-to-k vector. For example, a station 300 m behind k on
            // the axis with m_β = 10" gives about 14.5 mm across and nothing along.
            foreach (var s in station)
            {
                var r = k - s;
                gx += Dot(r, ax) * Dot(r, ax);
                gy += Dot(r, ay) * Dot(r, ay);
            }
            src.Add(new($"{br.Name}: đo góc ({station.Count} góc, m_β = {o.MBeta:0.#}\")", ma * Math.Sqrt(gx), ma * Math.Sqrt(gy), 0));

            // Đo cạnh: sai số mỗi cạnh chiếu lên hai hướng theo góc giữa cạnh và trục.
            double dx = 0, dyy = 0, len = 0;
            // Appending k makes the last edge run from the final station to the meeting point.
            var chain = station.Append(k).ToList();
            for (int i = 0; i + 1 < chain.Count; i++)
            {
                var v = chain[i + 1] - chain[i];
                double l = v.Length;
                // Zero-length edges, such as k lying on the last station, add no error and would
                // divide by zero.
                if (l < 1e-9) continue;
                len += l;
                // The distance error is in metres, from DistA mm plus DistPpm per km. With DistA =
                // 2, DistPpm = 2 and l = 500 m, this is 2 + 1 = 3 mm, or 0.003 m.
                double md = (o.DistA + o.DistPpm * l / 1000.0) / 1000.0;
                var cy = Dot(v, ay) / l; // cos góc giữa cạnh và trục y
                var cx = Dot(v, ax) / l; // cos góc giữa cạnh và trục x
                // A length error moves the point along the edge, so the across error (X) takes the
                // edge's ay component and the along error takes its ax component.
                dx += md * md * cy * cy;
                dyy += md * md * cx * cx;
            }
            src.Add(new($"{br.Name}: đo cạnh ({chain.Count - 1} cạnh, {len:0} m)", Math.Sqrt(dx), Math.Sqrt(dyy), 0));

            // Định hướng cạnh khởi đầu.
            if (br.MAlpha0Sec > 0)
            {
                // A wrong start bearing rotates the whole branch about its first station, so k
                // moves like it does under a single angle error over the full first-station-to-k
                // vector.
                var first = k - station[0];
                var ma0 = br.MAlpha0Sec / 206264.80624709636;
                src.Add(new($"{br.Name}: định hướng cạnh khởi đầu (m_α₀ = {br.MAlpha0Sec:0.#}\")",
                    ma0 * Math.Abs(Dot(first, ax)), ma0 * Math.Abs(Dot(first, ay)), 0));
            }

            // Độ cao: sai số trung phương đo cao trên km đường đo (m_h/√km · √L).
            src.Add(new($"{br.Name}: độ cao ({o.MhPerSqrtKm:0.#} mm/√km, L = {len / 1000:0.000} km)",
                0, 0, o.MhPerSqrtKm / 1000 * Math.Sqrt(len / 1000)));
        }
        // Reached only when every branch was empty and skipped.
        if (src.Count == 0) throw new ArgumentException("Chưa có nhánh đường chuyền nào (mỗi nhánh: các điểm từ cạnh định hướng tới gần gương).");
        if (branches.Count(b => b.Points.Any(p => p.Pos is not null)) < 2)
            warnings.Add("Mới có 1 nhánh — lò đối hướng cần đường chuyền dẫn tới cả 2 gương.");
        if (branches.All(b => b.MAlpha0Sec <= 0))
            warnings.Add("Sai số định hướng cạnh khởi đầu = 0 ở cả 2 nhánh: chỉ đúng khi 2 nhánh chung một cạnh định hướng (sai số định hướng triệt tiêu).");

        // Sources from both branches are treated as independent, so each axis is the square root
        // of the summed squares.
        double Rss(Func<HtSource, double> f) => Math.Sqrt(src.Sum(s => f(s) * f(s)));
        var fac = lim["dt.factor"];
        var f = new HtForecast
        {
            AxisAzimuth = axisAz,
            Mx = Rss(s => s.X), My = Rss(s => s.Y), Mz = Rss(s => s.Z),
            Factor = fac,
        };
        f.Sources.AddRange(src);
        f.Warnings.AddRange(warnings);
        // The 1e-9 tolerance keeps a value equal to the limit from failing on rounding.
        f.Checks.Add(new($"Sai số dự kiến theo hướng ngang x' = {fac:0.#}·M",
            $"{f.Ex * 1000:0} mm (M = {f.Mx * 1000:0.0} mm)", lim.Text("dt.across", "≤"),
            f.Ex <= lim["dt.across"] + 1e-9, lim.Clause("dt.across")));
        f.Checks.Add(new($"Sai số dự kiến theo độ cao z = {fac:0.#}·M",
            $"{f.Ez * 1000:0} mm (M = {f.Mz * 1000:0.0} mm)", lim.Text("dt.height", "≤"),
            f.Ez <= lim["dt.height"] + 1e-9, lim.Clause("dt.height")));
        // The along-axis row carries a null result, so it is shown but never judged pass or fail.
        f.Checks.Add(new($"Sai số dự kiến theo hướng dọc y' = {fac:0.#}·M (thường không xét)",
            $"{f.Ey * 1000:0} mm", "—", null, "TCVN 10673:2015 7.4.2"));
        return f;
    }

    /// <summary>Vị trí gương lấy từ lần đo gương cuối; chưa đo thì dùng điểm đầu lò.</summary>
    public static (NE P, DateTime? Date) Face(Drift d)
        => d.Faces.Count > 0
            ? (d.Faces[^1].Pos, d.Faces[^1].Date)
            : (d.Start, null);

    /// <summary>Khoảng cách hai gương khi thông lò và các mốc khoảng cách đã tới.</summary>
    public static HtTrack Track(Drift d1, Drift d2, NE? k, ShaftLimits lim)
    {
        // A drift with no face survey falls back to its start point and has a null date.
        var (f1, date1) = Face(d1);
        var (f2, date2) = Face(d2);
        // With a meeting point, the distance is the sum of each face's distance to it, not the
        // straight line between the faces.
        double dist = k is { } kk
            ? SurveyMath.Distance(f1, kk) + SurveyMath.Distance(f2, kk)
            : SurveyMath.Distance(f1, f2);
        // The marks keep this key order. TrackChecks reads Marks[0] as the dt.m50 mark, so
        // reordering this list changes which control-point checks are issued.
        var marks = new[] { "dt.m50", "dt.m20", "dt.m7", "dt.m3" }
            .Select(key => (lim[key], dist <= lim[key] + 1e-9)).ToList();
        return new HtTrack(f1, f2, date1, date2, dist, marks);
    }

    /// <summary>Kiểm tra theo điều 7.4.5: hai mốc cho 2 hướng và bộ ba báo cho quản đốc.</summary>
    public static List<DirectionCheck> TrackChecks(
        HtTrack t, (string Name, ControlPoint? CP) mark1, (string Name, ControlPoint? CP) mark2,
        IReadOnlyList<HtNotice> notices, ShaftLimits lim)
    {
        var list = new List<DirectionCheck>();
        // Both control points are checked only once the faces are within the dt.m50 distance. A
        // point passes only if it is in the catalogue and has a height H.
        if (t.Marks[0].Done)
        {
            foreach (var (name, cp) in new[] { mark1, mark2 })
            {
                bool has = cp?.H is not null;
                list.Add(new($"Mốc cho hướng {(name.Length > 0 ? name : "(chưa ghi sổ cho hướng)")} có X, Y, Z",
                    cp is null ? "không có trong danh mục" : has ? "có" : "thiếu độ cao Z",
                    $"bắt buộc khi 2 gương ≤ {lim["dt.m50"]:0} m", has, lim.Clause("dt.m50")));
            }
        }
        // The count goes up before the distance test, so each key keeps a fixed notice number (1,
        // 2, 3) even when earlier ones are skipped.
        int time = 0;
        foreach (var key in new[] { "dt.m20", "dt.m7", "dt.m3" })
        {
            time++;
            double mark = lim[key];
            if (t.Distance > mark + 1e-9) continue;
            // A notice is matched to a mark by its distance value, within 1e-6, not by its number.
            var notice = notices.FirstOrDefault(n => Math.Abs(n.Mark - mark) < 1e-6);
            list.Add(new($"Báo bằng văn bản lần {time} (2 gương ≤ {mark:0} m)",
                notice is not null ? $"đã báo {notice.Date:dd.MM.yyyy}" : "chưa báo",
                "báo quản đốc công trường + PGĐ kỹ thuật, kèm bản đồ", notice is not null, lim.Clause(key)));
        }
        return list;
    }

    /// <summary>Sai số thực tế khi thông: chênh điểm chung đo từ hai phía, phân ra ngang x',
    /// dọc y' và cao z (7.4.6).</summary>
    public static HtActual Actual(NE p1, double? h1, NE p2, double? h2, double axisAz, HtForecast? f, ShaftLimits lim)
    {
        // Positive Dx and Dy mean the point measured from drift 1 lies on the positive x' or y'
        // side of the one measured from drift 2.
        var d = p1 - p2;
        var a = new HtActual
        {
            Dx = Dot(d, U(axisAz + 90)),
            Dy = Dot(d, U(axisAz)),
            Dz = h1 is { } z1 && h2 is { } z2 ? z1 - z2 : null,
        };
        a.Checks.Add(new($"Sai số chập thực tế theo hướng ngang x'", $"{a.Dx * 1000:+0;-0} mm", lim.Text("dt.across", "≤"),
            Math.Abs(a.Dx) <= lim["dt.across"] + 1e-9, lim.Clause("dt.across")));
        if (a.Dz is { } dz2)
            a.Checks.Add(new($"Sai số chập thực tế theo độ cao", $"{dz2 * 1000:+0;-0} mm", lim.Text("dt.height", "≤"),
                Math.Abs(dz2) <= lim["dt.height"] + 1e-9, lim.Clause("dt.height")));
        a.Checks.Add(new($"Sai số chập thực tế theo hướng dọc y'", $"{a.Dy * 1000:+0;-0} mm",
            "—", null, "TCVN 10673:2015 7.4.6"));
        // Without a forecast, the actual mismatch is checked against the standard limits only.
        if (f is not null)
        {
            a.Checks.Add(new("Thực tế so với dự kiến — ngang", $"{Math.Abs(a.Dx) * 1000:0} / {f.Ex * 1000:0} mm",
                "thực tế ≤ dự kiến, vượt thì đo lại", Math.Abs(a.Dx) <= f.Ex + 1e-9, "TCVN 10673:2015 7.4.3"));
            if (a.Dz is { } dz)
                a.Checks.Add(new("Thực tế so với dự kiến — độ cao", $"{Math.Abs(dz) * 1000:0} / {f.Ez * 1000:0} mm",
                    "thực tế ≤ dự kiến, vượt thì đo lại", Math.Abs(dz) <= f.Ez + 1e-9, "TCVN 10673:2015 7.4.3"));
        }
        return a;
    }

    /// <summary>Phiếu phương án và dự báo sai số gặp nhau: thông số, ảnh hưởng từng nguồn sai số
    /// và kiểm tra theo tiêu chuẩn.</summary>
    public static List<SheetBlock> ForecastSheet(HoleThroughProject p, HtForecast f) => new()
    {
        new("PHƯƠNG ÁN VÀ DỰ BÁO SAI SỐ GẶP NHAU", ["Đại lượng", "Trị số", "Căn cứ"], new List<string[]>
        {
            new[] { "Lò đào đối hướng", $"{p.Drift1} ↔ {p.Drift2}", "7.4.1" },
            new[] { $"Điểm gặp nhau {p.KName}", p.K is { } k ? $"X {F(k.N)} · Y {F(k.E)}{(p.KH is { } kh ? $" · H {F(kh)}" : "")}" : "—", "" },
            new[] { "Phương vị trục lò tại điểm gặp (y')", Angle.ToDms(f.AxisAzimuth, 0), "" },
            new[] { "Sai số đo: góc · cạnh · độ cao", $"{p.Options.MBeta:0.#}\" · {p.Options.DistA:0.#} mm + {p.Options.DistPpm:0.#} ppm · {p.Options.MhPerSqrtKm:0.#} mm/√km", "6.2.1.1" },
            new[] { "Sai số tổng hợp M (x' · y' · z)", $"{f.Mx * 1000:0.0} · {f.My * 1000:0.0} · {f.Mz * 1000:0.0} mm", "7.4.2" },
            new[] { $"Sai số dự kiến {f.Factor:0.#}·M (x' · y' · z)", $"{f.Ex * 1000:0} · {f.Ey * 1000:0} · {f.Ez * 1000:0} mm", "7.4.2" },
        }.Concat(f.Warnings.Select(w => new[] { "Lưu ý", w, "" })).ToList()),
        new("ẢNH HƯỞNG TỪNG NGUỒN SAI SỐ (mm)", ["Nguồn", "x' ngang", "y' dọc", "z cao"], f.Sources
            .Select(s => new[] { s.Name, F(s.X * 1000, 1), F(s.Y * 1000, 1), F(s.Z * 1000, 1) })
            .Append(new[] { "Tổng hợp M", F(f.Mx * 1000, 1), F(f.My * 1000, 1), F(f.Mz * 1000, 1) }).ToList()),
        new("KIỂM TRA THEO TCVN 10673:2015", ShaftOrientation.CheckHeader, ShaftOrientation.CheckRows(f.Checks)),
    };

    /// <summary>Phiếu thông báo khoảng cách hai gương cho 3 mốc 20/7/3 m (7.4.5): kính gửi quản đốc,
    /// số liệu hai gương; kèm bản đồ.</summary>
    public static List<SheetBlock> NoticeSheet(HoleThroughProject p, HtTrack t, double mark, int no)
        => new()
        {
            new("THÔNG BÁO KHOẢNG CÁCH HAI GƯƠNG LÒ ĐÀO ĐỐI HƯỚNG", ["Nội dung", "Trị số"], new()
            {
                new[] { "Kính gửi", "Quản đốc công trường; Phó giám đốc kỹ thuật" },
                new[] { "Lần báo", $"Lần {no} — hai gương cách nhau ≤ {mark:0} m (TCVN 10673:2015 điều 7.4.5)" },
                new[] { "Lò đào đối hướng", $"{p.Drift1} ↔ {p.Drift2}" },
                new[] { $"Gương lò {p.Drift1}", $"X {F(t.F1.N)} · Y {F(t.F1.E)}{(t.Date1 is { } a ? $" · đo ngày {a:dd.MM.yyyy}" : "")}" },
                new[] { $"Gương lò {p.Drift2}", $"X {F(t.F2.N)} · Y {F(t.F2.E)}{(t.Date2 is { } b ? $" · đo ngày {b:dd.MM.yyyy}" : "")}" },
                new[] { "Khoảng cách hai gương", $"{t.Distance:0.0} m{(p.K is not null ? $" (qua điểm gặp nhau {p.KName})" : "")}" },
                new[] { "Kèm theo", "Bản đồ vị trí hai gương lò" },
            }),
        };

    /// <summary>Phiếu sai số thực tế khi thông lò và thống kê so sánh phương án/thực tế (mm).</summary>
    public static List<SheetBlock> ActualSheet(HoleThroughProject p, HtActual a, HtForecast? f) => new()
    {
        new("SAI SỐ THỰC TẾ KHI THÔNG LÒ", ["Đại lượng", "Trị số", "Căn cứ"], new()
        {
            new[] { "Lò đào đối hướng", $"{p.Drift1} ↔ {p.Drift2}", "" },
            new[] { "Ngày thông lò", p.ThroughDate?.ToString("dd.MM.yyyy", Inv) ?? "", "7.4.6" },
            new[] { "Điểm chung đo từ phía lò 1", $"X {F(p.P1N.GetValueOrDefault())} · Y {F(p.P1E.GetValueOrDefault())}{(p.P1H is { } h1 ? $" · H {F(h1)}" : "")}", "" },
            new[] { "Điểm chung đo từ phía lò 2", $"X {F(p.P2N.GetValueOrDefault())} · Y {F(p.P2E.GetValueOrDefault())}{(p.P2H is { } h2 ? $" · H {F(h2)}" : "")}", "" },
            new[] { "Chênh toàn phần mặt bằng", $"{a.Total * 1000:0} mm", "" },
            new[] { "Việc tiếp theo", "Đo khép đường chuyền toạ độ, độ cao qua chỗ thông, bình sai, lập hồ sơ", "7.4.6" },
        }),
        new("THỐNG KÊ SO SÁNH PHƯƠNG ÁN – THỰC TẾ (mm)", ["Hướng", "Dự kiến (phương án)", "Thực tế"], new()
        {
            new[] { "Ngang x'", f is null ? "—" : F(f.Ex * 1000, 0), F(Math.Abs(a.Dx) * 1000, 0) },
            new[] { "Dọc y'", f is null ? "—" : F(f.Ey * 1000, 0), F(Math.Abs(a.Dy) * 1000, 0) },
            new[] { "Độ cao z", f is null ? "—" : F(f.Ez * 1000, 0), a.Dz is { } dz ? F(Math.Abs(dz) * 1000, 0) : "—" },
        }),
        new("KIỂM TRA THEO TCVN 10673:2015", ShaftOrientation.CheckHeader, ShaftOrientation.CheckRows(a.Checks)),
    };

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Formats with invariant culture and d decimals, so F(12.34567) gives "12.346" whatever the
    /// machine locale.
    /// </summary>
    private static string F(double v, int d = 3) => v.ToString("0." + new string('0', d), Inv);

    /// <summary>
    /// The azimuth is in degrees, measured from north toward east. It returns (N, E) = (cos, sin),
    /// so 90 gives (0, 1), pointing east.
    /// </summary>
    private static NE U(double az) => new(Math.Cos(Angle.ToRad(az)), Math.Sin(Angle.ToRad(az)));
    /// <summary>
    /// This is a plain 2D dot product. With a unit vector from U, it gives the signed length of a
    /// along that direction.
    /// </summary>
    private static double Dot(NE a, NE b) => a.N * b.N + a.E * b.E;
}
