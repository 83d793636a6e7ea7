/*
 * Turns ordered centreline vertices and polyline bulges into a stake table. The vertices become an
 * Alignment, Stationing supplies the stake chainages, and each chainage is evaluated for position
 * and heading. When the vertices have heights, each stake also gets an elevation from the nearest
 * vertex segment. Per-curve detail points and alignment issues are added alongside, and Header and
 * Rows render the stakes; both must get the same hasZ so their columns agree.
 */
using System.Globalization;
using DraneVik.Plugin.Features.MineRoad.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một cọc tim lò: lý trình, gốc–rìa, toạ độ (X=Bắc, Y=Đông), cao độ, phương vị.</summary>
public sealed record DriftStake(string Name, StakeKind Kind, double Station, double Step,
	double N, double E, double? Z, double Azimuth, string Note);

/// <summary>Kết quả cắm cọc tim lò: tim + cọc theo bước + cắm cong chi tiết.</summary>
public sealed class DriftStakeResult
{
	public List<DriftStake> Stakes { get; } = new();
	public List<CurveStakePoint> CurvePoints { get; } = new();
	public List<string> Issues { get; } = new();
	/// <summary>Tim dựng ra.</summary>
	public Alignment? Alignment { get; init; }
}

/// <summary>Cắm cọc tim lò: tim 2D → các điểm đặc biệt → cọc theo bước.</summary>
public static class DriftStakes
{
	static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

	/// <summary>Cơ sở tính cắm cọc tim lò.</summary>
	public static readonly string[] Basis =
	{
		"Tuyến tim: đỉnh polyline nối bằng đoạn thẳng; cung trên polyline (hoặc R gán cho đỉnh gãy) là đường cong tròn: "
			+ "T = R·tg(α/2), K = R·α, P = R·(1/cos(α/2) − 1), D = 2T − K.",
		"Cọc: cọc chi tiết C1, C2… cách đều theo bước, cọc tròn 100 m (H, Km), cọc chủ yếu TĐ / P / TC của từng đường cong; "
			+ "cọc trùng ≤ 1 cm gộp, cọc chi tiết sát cọc chính < 0,5 m bỏ (thông lệ khảo sát tuyến, như Đường mỏ).",
		"Toạ độ cọc: X = Bắc, Y = Đông (bản vẽ: trục X là Đông). Cao độ cọc: nội suy tuyến tính theo chiều dài dọc tim 3D "
			+ "(polyline 3D / polyline có cao độ).",
		"Cắm cong chi tiết: x = R·sin φ, y = R·(1 − cos φ), φ = l / R, nửa đầu từ TĐ, nửa sau từ TC.",
		"Bước cọc, bán kính cong, cách ghi lý trình: theo thiết kế / quy định của phòng (số mặc định là đề xuất ZALDELIA)."
	};

	/// <summary>pts: (N, E, Z) theo thứ tự — Z có thể NaN nếu không có cao độ; bulges: độ phồng theo pline.</summary>
	public static DriftStakeResult Build(IReadOnlyList<(double N, double E, double Z)> pts,
		IReadOnlyList<double> bulges, DriftStakeOptions o, bool hasZ)
	{
		if (pts.Count < 2) throw new ArgumentException("Tim lò cần ít nhất 2 đỉnh.");
		// After the alignment points and list b come back, every interior vertex whose b value is
		// not positive gets o.Radius; the first and last vertices never do.
		var (apts, b) = Alignment.FromPolyline(pts.Select(p => (p.N, p.E)).ToList(), bulges);
		// Bán kính đặt cho đỉnh gãy (tim chưa rẽ theo cung): chỉ áp cho đỉnh còn bulge = 0.
		if (o.Radius > 0) for (int i = 1; i + 1 < b.Count; i++) if (b[i] <= 0) b[i] = o.Radius;
		var align = Alignment.Build(apts, b, o.Start);
		var res = new DriftStakeResult { Alignment = align };
		res.Issues.AddRange(align.Issues);

		var stations = Stationing.Generate(align, o.Step, o.Hundred);
		// NaN marks that no stake has been seen yet, so the first stake gets Step 0; stakes at 0
		// and 20 give steps 0 and 20.
		double prev = double.NaN;
		foreach (var s in stations)
		{
			var sp = align.At(s.Station);
			// Elevation is looked up against the original vertices, not the alignment, and stays
			// null when hasZ is false.
			double? z = hasZ ? ZAt(pts, sp.X, sp.Y) : null;
			string note = s.Kind switch
			{
				StakeKind.CurveStart => "Tiếp đầu",
				StakeKind.CurveMid => "Điểm giữa cong",
				StakeKind.CurveEnd => "Tiếp cuối",
				StakeKind.Start => "Đầu tim",
				StakeKind.End => "Cuối tim",
				StakeKind.Km => "Cọc Km",
				StakeKind.Hundred => "Cọc 100 m",
				_ => "",
			};
			res.Stakes.Add(new DriftStake(s.Name, s.Kind, s.Station,
				double.IsNaN(prev) ? 0 : s.Station - prev, sp.Y, sp.X, z, Alignment.Azimuth(sp.Heading), note));
			prev = s.Station;
		}

		// Curve detail points are produced only when enabled with a positive step, one batch per
		// curve.
		if (o.CurveDetail && o.CurveStep > 0)
			foreach (var c in align.Curves)
				res.CurvePoints.AddRange(Stationing.Stakeout(align, c, o.CurveStep));

		// Warns only when no curves resulted, no radius was given and there are interior vertices;
		// 5 vertices report 3 corners.
		if (align.Curves.Count == 0 && o.Radius <= 0 && apts.Count > 2)
			res.Issues.Add($"Tim có {apts.Count - 2} đỉnh gãy không có đường cong — cọc đi theo đường gãy khúc; "
				+ $"nhập bán kính cong nếu lò rẽ theo cung.");
		return res;
	}

	/// <summary>Cao độ trên tuyến gần x,y nhất (nội suy theo đỉnh tim).</summary>
	public static double ZAt(IReadOnlyList<(double N, double E, double Z)> pts, double x, double y)
	{
		// Projects (x, y) onto every vertex segment, clamps u to 0..1, and returns Z interpolated
		// at u on the segment with the smallest squared distance. On a tie the earlier segment
		// wins. For example, a segment from (0,0) at Z 10 to (10,0) at Z 20 with point (4,3) gives
		// u 0.4 and Z 14. With a single vertex the loop never runs and pts[0].Z is returned.
		double best = double.MaxValue, z = pts[0].Z;
		for (int i = 1; i < pts.Count; i++)
		{
			double ax = pts[i - 1].N, ay = pts[i - 1].E, bx = pts[i].N - ax, by = pts[i].E - ay;
			double l2 = bx * bx + by * by;
			// Zero-length segments take u = 0 so there is no division by zero.
			double u = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((x - ax) * bx + (y - ay) * by) / l2));
			double d = Sq(x - (ax + bx * u)) + Sq(y - (ay + by * u));
			if (d < best) { best = d; z = pts[i - 1].Z + (pts[i].Z - pts[i - 1].Z) * u; }
		}
		return z;
	}

	static double Sq(double v) => v * v;

	public static string StationText(double s, bool km) =>
		km ? Stationing.Format(s, 2) : s.ToString("0.00", Inv);

	public static string[] Header(bool hasZ) => hasZ
		? new[] { "STT", "Tên cọc", "Lý trình", "KC lẻ (m)", "X (m)", "Y (m)", "Z (m)", "Ghi chú" }
		: new[] { "STT", "Tên cọc", "Lý trình", "KC lẻ (m)", "X (m)", "Y (m)", "Ghi chú" };

	/// <summary>
	/// Rows are numbered from 1 and coordinates use dec decimals, so 3 gives 0.000. The first row's
	/// step is blank, a missing Z becomes an empty cell, and column order matches Header.
	/// </summary>
	public static List<string[]> Rows(DriftStakeResult r, bool km, bool hasZ, int dec = 3)
	{
		string f = "0." + new string('0', dec);
		return r.Stakes.Select((s, i) =>
		{
			var row = new List<string>
			{
				(i + 1).ToString(Inv), s.Name, StationText(s.Station, km),
				i == 0 ? "" : s.Step.ToString("0.00", Inv),
				s.N.ToString(f, Inv), s.E.ToString(f, Inv),
			};
			if (hasZ) row.Add(s.Z?.ToString("0.00", Inv) ?? "");
			row.Add(s.Note);
			return row.ToArray();
		}).ToList();
	}
}
