/*
 * Holds total-station field data: a FieldBook has stations, each station has its shots, and
 * computed point coordinates are keyed by name without regard to case. Properties marked
 * JsonIgnore are derived or runtime-only and are not written by System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Một tia ngắm trong máy trạm (lưu đúng dữ liệu máy đo).</summary>
public sealed class Shot
{
	public string Target { get; set; } = "";
	public double? Hz { get; set; }
	public double? V { get; set; }
	public double? SD { get; set; }
	public double? HD { get; set; }
	public double? DH { get; set; }
	public double? TH { get; set; }
	public ShotKind Kind { get; set; } = ShotKind.Side;
	public string Code { get; set; } = "";
	public bool Off { get; set; }
	public int Line { get; set; }
	public double? FileN { get; set; }
	public double? FileE { get; set; }
	public double? FileH { get; set; }
	/// <summary>
	/// A shot counts as face two whenever V is present and greater than 180.
	/// </summary>
	[JsonIgnore] public bool FaceTwo => V.HasValue && V.Value > 180;
}

/// <summary>Một điểm máy trạm.</summary>
public sealed class Station
{
	public string Name { get; set; } = "";
	public double? HI { get; set; }
	public string Backsight { get; set; } = "";
	public double? BacksightAz { get; set; }
	public bool HzIsAzimuth { get; set; }
	public double? N { get; set; }
	public double? E { get; set; }
	public double? H { get; set; }
	public List<Shot> Shots { get; set; } = new();
	public int Line { get; set; }
	/// <summary>
	/// Set at runtime only; being ignored by serialization, it does not survive a save and reload.
	/// </summary>
	[JsonIgnore] public double? FixedOmega { get; set; }
}

/// <summary>Một bộ đo đã phân tích: máy trạm + điểm đã tính.</summary>
public sealed class FieldBook
{
	public string Name { get; set; } = "";
	public string Format { get; set; } = "";
	public List<Station> Stations { get; set; } = new();
	public double? Ppm { get; set; }
	public double? PrismMm { get; set; }
	/// <summary>Tên + điểm (N,E,H) đã tính.</summary>
	public Dictionary<string, (double? N, double? E, double? H)> Points { get; set; }
		= new(StringComparer.OrdinalIgnoreCase);
	[JsonIgnore] public int ShotCount => Stations.Sum(s => s.Shots.Count);
	public List<string> Warnings { get; set; } = new();
	public double RefractionK { get; set; } = 0.13;
	/// <summary>Gộp nhiều bộ đo thành một.</summary>
	public static FieldBook Merge(IReadOnlyList<FieldBook> books)
	{
		// A single book is returned as the same instance, not a copy.
		if (books.Count == 1) return books[0];
		var b = new FieldBook { Name = string.Join(" + ", books.Select(b => b.Name)),
			Format = string.Join(", ", books.Select(b => b.Format).Distinct()) };
		foreach (var x in books)
		{
			b.Stations.AddRange(x.Stations);
			// Stations are added by reference, and a point name already seen is overwritten by the
			// later book. Warnings are prefixed with their book's name, and RefractionK ends as
			// the last book's value.
			foreach (var (k, v) in x.Points) b.Points[k] = v;
			b.Warnings.AddRange(x.Warnings.Select(w => x.Name + ": " + w));
			b.RefractionK = x.RefractionK;
		}
		return b;
	}
}
