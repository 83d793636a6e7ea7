/*
 * Picks the elevation of a surveyed point from the nearest candidate with a height within a search
 * radius, and formats that height as a label.
 */
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một điểm tham chiếu có cao độ trên DXF/DWG: toạ độ XY + Z (≠ 0).</summary>
public readonly record struct ZCandidate(double X, double Y, double Z);

/// <summary>Lấy cao độ Z của điểm đo: chọn điểm tham chiếu có Z gần nhất
/// và ghi nhãn cao độ. Thang hiển thị: tối thiểu 3 chữ số thập phân.</summary>
public static class ElevationPick
{
	/// <summary>Số chữ số thập phân tối thiểu của nhãn Z.</summary>
	public const int MinDecimals = 3;

	/// <summary>Z trong bán kính lấy điểm gần (x,y) nhất; hoà → điểm đầu tiên trong IEnumerable.</summary>
	public static ZCandidate? Nearest(System.Collections.Generic.IEnumerable<ZCandidate> candidates,
		double x, double y, double radius)
	{
		ZCandidate? best = null;
		double r2 = radius * radius;
		foreach (var c in candidates)
		{
			double dx = c.X - x, dy = c.Y - y;
			double d2 = dx * dx + dy * dy;
			if (d2 > r2) continue;
			// The radius shrinks to each accepted distance, so a later candidate must be strictly
			// closer to replace the best, and one at equal distance keeps the earlier. A radius of
			// 0 matches only exact positions.
			if (best == null || d2 < r2) { r2 = d2; best = c; }
		}
		return best;
	}

	/// <summary>“Z = n.ddd” theo độ rộng thang: từ MinDecimals đến 6 chữ số.
	/// Z lệch < 0,5·10^(−n) thì nhãn thành “Z = 0.000”.</summary>
	public static string Format(double z, int decimals)
	{
		// Decimals are clamped to 3..6. For example, 2 becomes 3, which gives a tolerance of
		// 0.0005, so 0.0004 is shown as zero.
		int n = Math.Min(Math.Max(decimals, MinDecimals), 6);
		double tol = 0.5 * Math.Pow(10, -n);
		if (Math.Abs(z) < tol) z = 0;
		return "Z = " + z.ToString("0." + new string('0', n), CultureInfo.InvariantCulture);
	}

	/// <summary>Đã có cao độ (Z ≠ 0).</summary>
	public static bool HasZ(double z) => Math.Abs(z) > 1e-9;
}
