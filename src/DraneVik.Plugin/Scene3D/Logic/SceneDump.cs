/*
 * Packs a scene input (terrain mesh, region, lines, objects, labels, options) or a raw survey
 * surface into GZip-compressed JSON files and rebuilds them from those files. Save and Load are a
 * matching pair, as are SaveSurface and LoadSurface. Each writer copies live objects into a flat
 * DTO made of arrays and lists, and each reader copies the DTO back into fresh model objects.
 * Point tuples become two-element [x, y] arrays on write and are read back by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Xuất/nhập chuẩn hoá TOÀN BỘ dữ liệu đầu vào mô hình 3D (đã khử đúp & trèo ngữ cảnh từ
/// <see cref="Logic.Scene3DService.Extract"/>) ra một tệp DUY NHẤT (JSON nén GZip).
/// Tách khỏi WPF + đối tượng DWG ⇒ nạp được trên máy khác và chạy chức năng 3D không cần AutoCAD/Revit.
/// </summary>
public static class SceneDump
{
    /// <summary>
    /// Flat file shape of a whole scene; X, Y and Z are parallel arrays indexed by vertex number.
    /// </summary>
    public sealed class Dto
    {
        public string Source { get; set; } = "";
        public string Surface { get; set; } = "";
        public double[][] Region { get; set; } = Array.Empty<double[]>();
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double[] X { get; set; } = Array.Empty<double>();
        public double[] Y { get; set; } = Array.Empty<double>();
        public double[] Z { get; set; } = Array.Empty<double>();
        /// <summary>
        /// Three vertex indices per triangle, back to back, so triangle i occupies slots 3i to
        /// 3i+2.
        /// </summary>
        public int[] Tri { get; set; } = Array.Empty<int>();
        public List<RawLine> Lines { get; set; } = new();
        public List<RawInstance> Instances { get; set; } = new();
        public List<RawText> Texts { get; set; } = new();
        public Scene3DOptions Options { get; set; } = new();
    }

    public static void Save(string path, SceneInput input, Scene3DOptions o)
    {
        // Saving needs a terrain mesh, so a missing one throws before any file is created.
        var t = input.Terrain ?? throw new InvalidOperationException("Chưa có TIN.");
        int[] tri = new int[t.TriangleCount * 3];
        for (int i = 0; i < t.TriangleCount; i++)
        {
            // Triangle 2 with corners (7, 8, 9), for example, fills tri[6], tri[7] and tri[8].
            var (a, b, c) = t.Triangle(i); tri[3 * i] = a; tri[3 * i + 1] = b; tri[3 * i + 2] = c;
        }

        // Tuples are turned into arrays because System.Text.Json skips tuple fields by default.
        var dto = new Dto
        {
            Source = input.SourceName,
            Surface = input.SurfaceName,
            Region = input.Region.Select(p => new[] { p.X, p.Y }).ToArray(),
            OffsetX = t.OffsetX, OffsetY = t.OffsetY,
            X = t.X, Y = t.Y, Z = t.Z, Tri = tri,
            Lines = input.Lines, Instances = input.Instances, Texts = input.Texts,
            Options = o
        };

        using var fs = File.Create(path);
        // Using declarations dispose the GZip stream before the file stream, so the compressed
        // tail is flushed before the file closes.
        using var gz = new GZipStream(fs, CompressionLevel.Optimal);
        JsonSerializer.Serialize(gz, dto);
    }

    public sealed class SurfaceDto
    {
        public List<P3> Points { get; set; } = new();
        public List<Breakline> Breaklines { get; set; } = new();
        /// <summary>
        /// Null means the surface has no boundary, and it is kept distinct from an empty one.
        /// </summary>
        public double[][]? Boundary { get; set; }
        public List<double[][]> Holes { get; set; } = new();
        public double MaxEdge { get; set; }
    }

    /// <summary>Xuất trạng thái Bề mặt + Ranh-mỏ + MaxEdge (trước tam giác hoá) để dựng lại TIN sau này.</summary>
    public static void SaveSurface(string path, SurfaceData d, double maxEdge)
    {
        var dto = new SurfaceDto
        {
            Points = d.Points,
            Breaklines = d.Breaklines,
            Boundary = d.Boundary?.Select(p => new[] { p.X, p.Y }).ToArray(),
            Holes = d.Holes.Select(h => h.Select(p => new[] { p.X, p.Y }).ToArray()).ToList(),
            MaxEdge = maxEdge
        };
        using var fs = File.Create(path);
        using var gz = new GZipStream(fs, CompressionLevel.Optimal);
        JsonSerializer.Serialize(gz, dto);
    }

    public static (SurfaceData Data, double MaxEdge) LoadSurface(string path)
    {
        using var fs = File.OpenRead(path);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        // A JSON null literal deserializes to null and is reported as an empty file.
        var dto = JsonSerializer.Deserialize<SurfaceDto>(gz) ?? throw new InvalidDataException("Tệp đo rỗng.");
        var d = new SurfaceData();
        d.Points.AddRange(dto.Points);
        d.Breaklines.AddRange(dto.Breaklines);
        // Every stored point must have at least two entries, or the index read throws.
        if (dto.Boundary != null) d.Boundary = dto.Boundary.Select(p => (p[0], p[1])).ToList();
        foreach (var h in dto.Holes) d.Holes.Add(h.Select(p => (p[0], p[1])).ToList());
        return (d, dto.MaxEdge);
    }

    public static (SceneInput Input, Scene3DOptions Options) Load(string path)
    {
        using var fs = File.OpenRead(path);
        using var gz = new GZipStream(fs, CompressionMode.Decompress);
        var dto = JsonSerializer.Deserialize<Dto>(gz) ?? throw new InvalidDataException("Tệp đo rỗng.");
        var s = new SceneInput
        {
            SourceName = dto.Source,
            SurfaceName = dto.Surface,
            Region = dto.Region.Select(p => (p[0], p[1])).ToList(),
            Terrain = new TinModel(dto.OffsetX, dto.OffsetY, dto.X, dto.Y, dto.Z, dto.Tri)
        };
        s.Lines.AddRange(dto.Lines);
        s.Instances.AddRange(dto.Instances);
        s.Texts.AddRange(dto.Texts);
        // The deserialized map compares keys exactly, so it is rebuilt to ignore case, and a
        // missing map becomes an empty one.
        dto.Options.TreeMap = new Dictionary<string, string>(dto.Options.TreeMap ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        return (s, dto.Options);
    }
}
