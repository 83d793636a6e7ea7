/*
 * Converts a borehole's trajectory into drawing-space geometry, one piece per layer. Layers
 * computes the trajectory once, cuts it to each interval's depth range with Slice, and swaps axes
 * with ToDrawing. It also tags each layer with its normalised seam name and a coal flag. Tube
 * turns any point chain into 3D tube segments. Check reports problems in the row table. Trajectory
 * points use AutoCAD order (X = north, Y = east), while drawing points use E then N.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>Đỉnh Ống 3D hệ bản vẽ: E = NamE (trục X bản vẽ), N = NamN (trục Y), Z = cao độ.</summary>
public readonly record struct DrawPoint3(double E, double N, double Z);

/// <summary>Một lớp của lỗ khoan trong hệ bản vẽ (theo chiều sâu đo dọc lỗ khoan).</summary>
public sealed record Bore3DLayer(BoreInterval Interval, string Seam, bool Coal, List<DrawPoint3> Points)
{
	public int Code => Interval.Code;
}

/// <summary>Một đoạn ống 3D (điểm đầu, điểm cuối, chiều dài).</summary>
public readonly record struct TubePiece(DrawPoint3 From, DrawPoint3 To, double Length)
{
	public DrawPoint3 Mid => new((From.E + To.E) / 2, (From.N + To.N) / 2, (From.Z + To.Z) / 2);

	/// <summary>Hướng đoạn (đơn vị) — (0,0,-1) khi đoạn suy biến.</summary>
	public (double Dx, double Dy, double Dz) Direction => Length > 0
		? ((To.E - From.E) / Length, (To.N - From.N) / Length, (To.Z - From.Z) / Length)
		: (0, 0, -1);
}

/// <summary>
/// Quỹ đạo một lỗ khoan trong hệ tọa độ bản vẽ — cắt theo lớp, đổi sang vẽ, đoạn ống 3D, kiểm tra.
/// Hệ bản vẽ: trục X bản vẽ = Đông (NamE), trục Y = Bắc (NamN), Z = cao độ.
/// </summary>
public static class Bore3D
{
	/// <summary>Điểm quỹ đạo (hệ AutoCAD: X = Bắc/NamN, Y = Đông/NamE) sang DrawPoint3 của khoan 3D.</summary>
	public static DrawPoint3 ToDrawing(BorePoint p) => new(p.Y, p.X, p.Z);

	/// <summary>Một đoạn quỹ đạo [from, to] — thêm các mốc độ sâu nằm bên trong.</summary>
	public static List<BorePoint> Slice(IReadOnlyList<BorePoint> traj, double from, double to)
	{
		var list = new List<BorePoint>();
		// An empty trajectory or a reversed range gives an empty list. Equal bounds still pass and
		// give two identical points, which Tube later drops.
		if (traj.Count == 0 || to < from) return list;
		list.Add(Logic.Borehole.At(traj, from));
		// The 1e-9 tolerance keeps stations lying on the bounds out of the list, so they don't
		// repeat the interpolated end points.
		foreach (var p in traj) if (p.Depth > from + 1e-9 && p.Depth < to - 1e-9) list.Add(p);
		var last = Logic.Borehole.At(traj, to);
		// This guarantees at least two points. For station depths 0, 10, 20 and a slice from 5 to
		// 15, the result is At(5), 10, At(15).
		if (list.Count == 1 || Math.Abs(list[list.Count - 1].Depth - last.Depth) > 1e-9) list.Add(last);
		return list;
	}

	/// <summary>Các lớp của lỗ khoan theo hệ bản vẽ — quỹ đạo cắt theo từng lớp, tên vỉa chuẩn hóa qua canon.</summary>
	/// <param name="isCoal">Code thuộc bộ lớp "than".</param>
	public static List<Bore3DLayer> Layers(Borehole h, bool useDeviation, Func<int, bool> isCoal, Func<string, string>? canon = null)
	{
		// The trajectory is computed once per borehole and shared by every interval's slice.
		var traj = h.Trajectory(useDeviation);
		var list = new List<Bore3DLayer>();
		foreach (var iv in h.Intervals())
		{
			var pts = Slice(traj, iv.From, iv.To).Select(ToDrawing).ToList();
			// canon is applied only to non-empty seam names. Empty names, or a missing canon, keep
			// the raw value.
			var seam = iv.Seam.Length > 0 && canon != null ? canon(iv.Seam) : iv.Seam;
			list.Add(new Bore3DLayer(iv, seam, isCoal(iv.Code), pts));
		}
		return list;
	}

	/// <summary>Đỉnh liên tiếp (≥2) → đoạn ống 3D, đoạn trùng điểm bỏ.</summary>
	public static List<TubePiece> Tube(IReadOnlyList<DrawPoint3> pts)
	{
		var list = new List<TubePiece>();
		for (var i = 1; i < pts.Count; i++)
		{
			var (a, b) = (pts[i - 1], pts[i]);
			var len = Math.Sqrt((b.E - a.E) * (b.E - a.E) + (b.N - a.N) * (b.N - a.N) + (b.Z - a.Z) * (b.Z - a.Z));
			// Pieces of 0.001 drawing units or shorter are skipped, so repeated points from Slice
			// don't produce zero-length tubes.
			if (len > 0.001) list.Add(new TubePiece(a, b, len));
		}
		return list;
	}

	/// <summary>Danh sách cảnh báo (chưa có lớp / độ sâu không tăng).</summary>
	public static List<string> Check(Borehole h)
	{
		var list = new List<string>();
		// With fewer than two rows the loop below does not run, so this is the only warning.
		if (h.Rows.Count < 2) list.Add(h.Name + ": chưa có lớp nào (cần ít nhất 2 dòng) — không vẽ.");
		for (var i = 1; i < h.Rows.Count; i++)
			if (h.Rows[i].Depth <= h.Rows[i - 1].Depth)
			{
				list.Add($"{h.Name}: chiều sâu {h.Rows[i].Depth:0.##} không lớn hơn dòng trước — lớp đó bỏ qua.");
				// Only the first non-increasing depth is reported, even if later rows repeat the
				// problem.
				break;
			}
		return list;
	}
}
