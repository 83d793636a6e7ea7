using System.Text;
using System.Text.Json;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Scene3D.Logic;
using Xunit;

namespace DraneVik.Plugin.Tests;

public class Scene3DTests
{
    static SceneMesh Mesh(bool lines, (double, double, double)[] pts, params int[] idx)
    {
        var m = new SceneMesh { Name = lines ? "net" : "ground", IsLines = lines };
        foreach (var (x, y, z) in pts) m.AddVertex(x, y, z);
        m.Indices.AddRange(idx);
        return m;
    }

    [Fact]
    public void GlbHoldsMeshesInGltfAxes()
    {
        var doc = new SceneDoc();
        doc.Meshes.Add(Mesh(false, [(0, 0, 0), (10, 0, 0), (0, 10, 5)], 0, 1, 2));
        doc.Meshes.Add(Mesh(true, [(0, 0, 0), (1, 1, 1)], 0, 1));
        doc.Meshes.Add(new SceneMesh { Name = "empty" });
        var ms = new MemoryStream();
        GltfWriter.Write(doc, ms);
        var b = ms.ToArray();

        // glTF 2.0 binary: "glTF", version 2, total length, then the JSON chunk and the BIN chunk.
        Assert.Equal("glTF", Encoding.ASCII.GetString(b, 0, 4));
        Assert.Equal(2, BitConverter.ToInt32(b, 4));
        Assert.Equal(b.Length, BitConverter.ToInt32(b, 8));
        int jsonLen = BitConverter.ToInt32(b, 12);
        Assert.Equal("JSON", Encoding.ASCII.GetString(b, 16, 4));
        var json = JsonDocument.Parse(Encoding.UTF8.GetString(b, 20, jsonLen)).RootElement;
        int bin = 20 + jsonLen + 8;
        Assert.Equal("BIN\0", Encoding.ASCII.GetString(b, bin - 4, 4));

        // The empty mesh is left out; the lines draw as mode 1.
        var meshes = json.GetProperty("meshes");
        Assert.Equal(2, meshes.GetArrayLength());
        Assert.Equal(1, meshes[1].GetProperty("primitives")[0].GetProperty("mode").GetInt32());

        // (x, y, z) is written as (x, z, −y): the third vertex (0, 10, 5) becomes (0, 5, −10).
        var prim = meshes[0].GetProperty("primitives")[0];
        var pos = json.GetProperty("accessors")[prim.GetProperty("attributes").GetProperty("POSITION").GetInt32()];
        Assert.Equal([0f, 0f, -10f], pos.GetProperty("min").EnumerateArray().Select(v => v.GetSingle()));
        Assert.Equal([10f, 5f, 0f], pos.GetProperty("max").EnumerateArray().Select(v => v.GetSingle()));
        var view = json.GetProperty("bufferViews")[pos.GetProperty("bufferView").GetInt32()];
        int at = bin + (view.TryGetProperty("byteOffset", out var o) ? o.GetInt32() : 0) + 2 * 12;
        Assert.Equal([0f, 5f, -10f], Enumerable.Range(0, 3).Select(k => BitConverter.ToSingle(b, at + 4 * k)));
    }

    [Fact]
    public void EmptySceneWritesNoEmptyArrays()
    {
        var ms = new MemoryStream();
        GltfWriter.Write(new SceneDoc(), ms);
        var b = ms.ToArray();
        var json = JsonDocument.Parse(Encoding.UTF8.GetString(b, 20, BitConverter.ToInt32(b, 12))).RootElement;
        // glTF forbids empty meshes and accessors arrays: they are left out.
        Assert.False(json.TryGetProperty("meshes", out _));
        Assert.False(json.TryGetProperty("accessors", out _));
    }

    [Fact]
    public void ClosedConveyorRingGetsEvenlySpacedPiersAllRound()
    {
        var d = new SurfaceData();
        d.Points.AddRange([new(0, 0, 0), new(100, 0, 0), new(100, 100, 0), new(0, 100, 0)]);
        var tin = TinBuilder.Build(d).Tin;
        // A 192 m ring on flat ground: 16 bays of 12 m, so 16 piers, one of them at the seam.
        var ring = new RawLine("bang", SceneRole.Conveyor, [new(20, 20, 0), new(68, 20, 0), new(68, 68, 0), new(20, 68, 0)], true, false, "1");
        var m = Assert.Single(StripMesher.Conveyor([ring], tin, new SceneOrigin(0, 0), 3, 1));
        var feet = Enumerable.Range(0, m.VertexCount).Where(i => Math.Abs(m.Positions[3 * i + 2] + StripMesher.FootDepth) < 1e-4)
            .Select(i => (Math.Round(m.Positions[3 * i], 3), Math.Round(m.Positions[3 * i + 1], 3))).Distinct().Count();
        Assert.Equal(16 * 4, feet);
    }

    [Fact]
    public void BadMeshesAreRefused()
    {
        var doc = new SceneDoc();
        doc.Meshes.Add(Mesh(false, [(0, 0, 0), (1, 0, 0), (0, 1, 0)], 0, 1, 3));
        Assert.Throws<InvalidDataException>(() => GltfWriter.Write(doc, new MemoryStream()));
        doc.Meshes[0] = Mesh(false, [(0, 0, 0), (1, 0, 0), (0, double.NaN, 0)], 0, 1, 2);
        Assert.Throws<InvalidDataException>(() => GltfWriter.Write(doc, new MemoryStream()));
    }
}
