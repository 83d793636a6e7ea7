/*
 * Holds the data classes for exploration field records (attitudes, layer intervals, vertices,
 * survey lines, trenches, pits, outcrops and adit portals), which System.Text.Json stores.
 * Computed properties carry JsonIgnore so that only the raw inputs persist. Trench adds chainage
 * helpers: Length sums the horizontal segment lengths, PointAt interpolates a 3D point at a
 * distance along the axis, and AzimuthAt returns the bearing of the segment that contains that
 * distance. Trench and Pit both feed ExpGeometry.ToBorehole, so their layer intervals and
 * attitudes reuse the borehole section drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology.Exploration.Logic;

/// <summary>Thế nằm đo tại độ dài At.</summary>
public sealed class Attitude
{
    public double At { get; set; }
    public double DipAzimuth { get; set; }
    public double Dip { get; set; }
    public string Seam { get; set; } = "";
}

/// <summary>Khoảng lớp From–To với mã lớp.</summary>
public sealed class ExpInterval
{
    public double From { get; set; }
    public double To { get; set; }
    public int Code { get; set; }
    public string Seam { get; set; } = "";
}

/// <summary>Đỉnh tuyến (X, Y, Z).</summary>
public sealed class TrenchVertex
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

/// <summary>Đường đo địa chất thăm dò.</summary>
public sealed class ExpLine
{
    public string Name { get; set; } = "";
    public List<TrenchVertex> Points { get; set; } = new();
    public string Note { get; set; } = "";
    [JsonIgnore]
    public double Length
    {
        get
        {
            // Only X and Y count, so a segment from (0,0,0) to (3,4,10) adds 5 and not its slope
            // length. Fewer than two points gives 0.
            double len = 0;
            for (int i = 1; i < Points.Count; i++)
                len += Math.Sqrt(Math.Pow(Points[i].X - Points[i - 1].X, 2) + Math.Pow(Points[i].Y - Points[i - 1].Y, 2));
            return len;
        }
    }
}

/// <summary>Hào thăm dò. Đỉnh tuyến mang cao độ mặt hào (Z).</summary>
public sealed class Trench
{
    public string Name { get; set; } = "";
    public List<TrenchVertex> Axis { get; set; } = new();
    public double Depth { get; set; }
    /// <summary>Mặt cắt hào: rộng đáy và hệ số mái; 0 = dùng mặc định.</summary>
    public double Width { get; set; }
    public double Slope { get; set; }
    public List<ExpInterval> Layers { get; set; } = new();
    public List<Attitude> Attitudes { get; set; } = new();
    public string Note { get; set; } = "";
    [JsonIgnore]
    public double Length
    {
        get
        {
            double len = 0;
            for (int i = 1; i < Axis.Count; i++)
                len += Math.Sqrt(Sq(Axis[i].X - Axis[i - 1].X) + Sq(Axis[i].Y - Axis[i - 1].Y));
            return len;
        }
    }

    /// <summary>Điểm trên trục tại độ dài m tính từ mốc đầu (chiếu XY).</summary>
    public TrenchVertex PointAt(double m)
    {
        // An empty axis yields a new all-zero vertex.
        if (Axis.Count == 0) return new TrenchVertex();
        // This returns the stored first vertex object itself, not a new one, so a caller that
        // edits the result changes the axis.
        if (Axis.Count == 1 || m <= 0) return Axis[0];
        double acc = 0;
        for (int i = 1; i < Axis.Count; i++)
        {
            var a = Axis[i - 1]; var b = Axis[i];
            double seg = Math.Sqrt(Sq(b.X - a.X) + Sq(b.Y - a.Y));
            // The last segment also catches distances past the end. Example: axis (0,0,0),
            // (10,0,2), (10,10,2) with m = 15 skips the first segment (acc becomes 10), then t =
            // 0.5 on the second and gives (10,5,2). Z is interpolated by the horizontal fraction.
            if (m <= acc + seg || i == Axis.Count - 1)
            {
                // A zero-length segment takes t = 0 to avoid dividing by zero. Math.Min caps t at
                // 1, so any m beyond the total length returns the last vertex.
                double t = seg > 1e-12 ? Math.Min(1, (m - acc) / seg) : 0;
                return new TrenchVertex
                {
                    X = a.X + t * (b.X - a.X),
                    Y = a.Y + t * (b.Y - a.Y),
                    Z = a.Z + t * (b.Z - a.Z),
                };
            }
            acc += seg;
        }
        return Axis[Axis.Count - 1];
    }

    /// <summary>Azimut cục bộ tại độ dài m (XY) — của đoạn chứa m, kéo dài sau cùng.</summary>
    public double AzimuthAt(double m)
    {
        // Negative m falls into the first segment because m <= acc + seg already holds there. An
        // axis with fewer than two vertices gives 0.
        double acc = 0;
        for (int i = 1; i < Axis.Count; i++)
        {
            var a = Axis[i - 1]; var b = Axis[i];
            double seg = Math.Sqrt(Sq(b.X - a.X) + Sq(b.Y - a.Y));
            if (m <= acc + seg || i == Axis.Count - 1)
                return ExpGeometry.Azimuth(b.X - a.X, b.Y - a.Y);
            acc += seg;
        }
        return 0;
    }

    /// <summary>Hào dưới dạng cột khoan (toạ độ 0) — tái dùng dải mặt cắt địa chất.</summary>
    public Borehole AsBorehole() => ExpGeometry.ToBorehole(Name, 0, 0, 0, Layers, Attitudes, "");
    private static double Sq(double v) => v * v;
}

/// <summary>Giếng thăm dò (đào).</summary>
public sealed class Pit
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    /// <summary>Đáy giếng = đáy sâu nhất của các lớp.</summary>
    [JsonIgnore]
    public double Bottom => Layers.Count == 0 ? 0 : Layers.Max(l => l.To);
    /// <summary>Kích thước mặt a×b (m); 0 = dùng mặc định.</summary>
    public double SizeA { get; set; }
    public double SizeB { get; set; }
    public List<ExpInterval> Layers { get; set; } = new();
    public List<Attitude> Attitudes { get; set; } = new();
    public string Note { get; set; } = "";

    /// <summary>Giếng dưới dạng cột khoan — tái dùng dải mặt cắt địa chất.</summary>
    public Borehole ToBorehole() => ExpGeometry.ToBorehole(Name, X, Y, Z, Layers, Attitudes, "Giếng thăm dò");
}

/// <summary>Lộ vỉa.</summary>
public sealed class Outcrop
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    /// <summary>Hướng dốc (azimut) và góc dốc (độ).</summary>
    public double DipAzimuth { get; set; }
    public double Dip { get; set; }
    /// <summary>Bề dày vỉa tại lộ (m).</summary>
    public double Thickness { get; set; }
    public string Seam { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>Mốc cửa lò.</summary>
public sealed class Portal
{
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    /// <summary>Hướng cửa lò (azimut).</summary>
    public double Azimuth { get; set; }
    /// <summary>Vỉa của lò.</summary>
    public string Seam { get; set; } = "";
    public string Note { get; set; } = "";
}
