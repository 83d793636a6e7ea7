/*
 * Builds vector previews of map symbols as WPF canvases from lists of CartoShape. Line and Area
 * each produce shapes for a fixed sample geometry, either through the symbol builders or through
 * the local hatch generator, and then frame them. Box measures the shapes and Draw fits them into
 * the canvas with one uniform scale. Line falls back to an empty preview when building throws
 * ArgumentException, and Area keeps whatever shapes were built before the throw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DraneVik.Plugin.Features.Cartography.Logic;

namespace DraneVik.Plugin.Features.Cartography.UI;

/// <summary>Bản xem trước ký hiệu dạng vector trên Canvas.
/// Hình được co đều theo hộp bao, không co dãn lệch.</summary>
internal static class CartoPreview
{
	private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(230, 230, 230));

	/// <summary>
	/// Shapes must be in the same units as box. If the box has zero width or height, it is widened
	/// to 1e-6 so the scale never divides by zero.
	/// </summary>
	public static Canvas Draw(IReadOnlyList<CartoShape> shapes, double w, double h,
		(double Minx, double Miny, double Maxx, double Maxy) box, double margin = 4)
	{
		var cv = new Canvas { Width = w, Height = h, Background = new SolidColorBrush(Color.FromRgb(0x25, 0x27, 0x2B)), ClipToBounds = true };
		var bw = Math.Max(box.Maxx - box.Minx, 1e-6);
		var bh = Math.Max(box.Maxy - box.Miny, 1e-6);
		// Worked example for the Line defaults: w 190, h 30, margin 4, box (-1,-4,71,10). Then bw
		// = 72 and bh = 14, so s = min(182/72, 22/14) ≈ 1.571, ox ≈ 38.4 and oy = 4.
		double s = Math.Min((w - 2 * margin) / bw, (h - 2 * margin) / bh);
		double ox = (w - bw * s) / 2, oy = (h - bh * s) / 2;
		// Maps a model point to canvas pixels and flips Y, because canvas Y grows downward while
		// map Y grows upward.
		System.Windows.Point P((double Minx, double Maxy) p)
			=> new(ox + (p.Minx - box.Minx) * s, h - oy - (p.Maxy - box.Miny) * s);

		foreach (var sh in shapes)
			switch (sh.Kind)
			{
				case ShapeKind.Polyline:
					if (sh.Points.Count >= 2)
					{
						var pc = new PointCollection(sh.Points.Select(P));
						// Closed outlines repeat their first point, because a WPF Polyline does
						// not close itself.
						if (sh.Closed) pc.Add(P(sh.Points[0]));
						cv.Children.Add(new Polyline { Points = pc, Stroke = Ink, StrokeThickness = Math.Max(0.8, sh.Width * s) });
					}
					break;
				case ShapeKind.Circle:
					double r = Math.Max(0.6, sh.Radius * s);
					// A Closed circle is drawn filled, and the radius is kept at least 0.6 px so
					// tiny dots stay visible.
					var el = new Ellipse { Width = 2 * r, Height = 2 * r, Stroke = Ink, StrokeThickness = 0.8, Fill = sh.Closed ? Ink : null };
					// The centre is taken from the first point.
					Canvas.SetLeft(el, P(sh.Points[0]).X - r);
					Canvas.SetTop(el, P(sh.Points[0]).Y - r);
					cv.Children.Add(el);
					break;
				case ShapeKind.Fill:
					if (sh.Points.Count >= 3)
						cv.Children.Add(new Polygon { Points = new PointCollection(sh.Points.Select(P)), Fill = Ink });
					break;
				case ShapeKind.Text:
					if (sh.Text.Length > 0)
					{
						// Font size is the model height times 1.3, in pixels. The top edge is
						// raised by the same amount so the text sits above its anchor point.
						var tb = new TextBlock { Text = sh.Text, Foreground = Ink, FontSize = Math.Max(6.0, sh.Height * s * 1.3) };
						Canvas.SetLeft(tb, P(sh.Points[0]).X);
						Canvas.SetTop(tb, P(sh.Points[0]).Y - sh.Height * s * 1.3);
						cv.Children.Add(tb);
					}
					break;
			}
		return cv;
	}

	public static (double Minx, double Miny, double Maxx, double Maxy) Box(IEnumerable<CartoShape> shapes)
	{
		// Circles are padded by their radius and text by its height, so neither is cut off at the
		// edge. If there are no points, the box falls back to (0,0,1,1).
		double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
		foreach (var s in shapes)
			foreach (var (x, y) in s.Points)
			{
				double pad = s.Kind == ShapeKind.Circle ? s.Radius : s.Kind == ShapeKind.Text ? s.Height : 0;
				x0 = Math.Min(x0, x - pad); y0 = Math.Min(y0, y - pad);
				x1 = Math.Max(x1, x + pad); y1 = Math.Max(y1, y + pad);
			}
		return x0 > x1 ? (0, 0, 1, 1) : (x0, y0, x1, y1);
	}

	/// <summary>Đường mẫu có một đoạn uốn.</summary>
	public static readonly (double X, double Z)[] SamplePath = [(0, 0), (34, 0), (46, 6), (70, 6)];

	public static Canvas Line(LineStyle st, double w = 190, double h = 30, double size = 1)
	{
		List<CartoShape> shapes;
		try { shapes = LineSymbolBuilder.Build(st, SamplePath, false, 1000, size); }
		catch (ArgumentException) { shapes = []; }
		var b = Box(shapes);
		// The box is widened to at least (-1,-4,71,10) around the sample path. This gives every
		// line style the same framing, so thin and wide styles appear at comparable scale.
		return Draw(shapes, w, h, (Math.Min(b.Minx, -1), Math.Min(b.Miny, -4), Math.Max(b.Maxx, 71), Math.Max(b.Maxy, 10)));
	}

	public static Canvas Area(AreaStyle st, double w = 120, double h = 72, AreaFill? fill = null)
	{
		// Every area preview uses a 30 × 18 rectangle and the fixed view box (-1,-1,31,19). The
		// border is either the named line style or a plain closed rectangle.
		var rect = new List<(double, double)> { (0, 0), (30, 0), (30, 18), (0, 18) };
		var shapes = new List<CartoShape>();
		var f = fill ?? st.DefaultFill;
		try
		{
			if (f == AreaFill.Pattern)
				shapes.AddRange(AreaSymbolBuilder.Build(st, rect, [], 1000).Shapes);
			if (f == AreaFill.Hatch)
				shapes.AddRange(HatchLines(st.Hatch ?? new AreaHatch(2.0, 45, false)));
			var border = st.Border.Length > 0 ? LineSymbols.Find(st.Border) : null;
			shapes.AddRange(border != null
				? LineSymbolBuilder.Build(border, rect, closed: true, 1000)
				: [new CartoShape(ShapeKind.Polyline, rect, true)]);
		}
		catch (ArgumentException) { }
		return Draw(shapes, w, h, (-1, -1, 31, 19));
	}

	/// <summary>
	/// Sweeps parallel lines across the rectangle at spacing offsets measured along the normal,
	/// from -40 to 40 around the centre (15,9). Each line is clipped to the rectangle. With spacing
	/// 2 there are 41 candidate offsets, but the half-diagonal is about 17.5, so only the 17
	/// offsets from -16 to 16 yield segments.
	/// </summary>
	private static IEnumerable<CartoShape> HatchLines(AreaHatch hh)
	{
		foreach (double ang in hh.Cross ? new[] { hh.AngleDeg, hh.AngleDeg + 90 } : new[] { hh.AngleDeg })
		{
			double a = ang * Math.PI / 180, dx = Math.Cos(a), dy = Math.Sin(a), nx = -dy, ny = dx;
			for (double s = -40; s <= 40; s += hh.SpacingMm)
			{
				double px = 15 + nx * s, py = 9 + ny * s, t0 = -100, t1 = 100;
				if (Clip(-dx, px - 0, ref t0, ref t1) && Clip(dx, 30 - px, ref t0, ref t1)
					&& Clip(-dy, py - 0, ref t0, ref t1) && Clip(dy, 18 - py, ref t0, ref t1))
					yield return new CartoShape(ShapeKind.Polyline,
						[(px + t0 * dx, py + t0 * dy), (px + t1 * dx, py + t1 * dy)]);
			}
		}
	}

	/// <summary>
	/// Liang–Barsky step for one rectangle edge. p &lt; 0 means the line enters through this edge
	/// and raises t0; p &gt; 0 means it leaves and lowers t1. A line parallel to the edge is kept
	/// only if it lies on the inner side (q ≥ 0). The segment is rejected once t0 &gt; t1.
	/// </summary>
	private static bool Clip(double p, double q, ref double t0, ref double t1)
	{
		if (Math.Abs(p) < 1e-12) return q >= 0;
		double r = q / p;
		if (p < 0) t0 = Math.Max(t0, r);
		else t1 = Math.Min(t1, r);
		return t0 <= t1;
	}
}
