/*
 * Serialises a scene document into one glTF 2.0 binary stream in two passes. Write first filters
 * the meshes and validates each one. It then lays out the binary buffer by giving every mesh a
 * MeshPlan that records its offsets, bounds and index width. BuildJson reads those plans to emit
 * nodes, meshes, accessors, buffer views and materials, storing accessor and view indices back
 * into them. WriteMeshData then streams each mesh's bytes through BinSink in the same plan order,
 * so the JSON and the bytes agree only because both passes walk one order and apply the same (x,
 * y, z) to (x, z, −y) axis change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>
    /// Định dạng 3D xuất của ZALDELIA CAD: glTF 2.0 binary (.glb) — file nhị phân tự chứa (JSON + buffer), mở
    /// thẳng trong Blender, ParaView, three.js… Mỗi lớp nghiệp vụ là một nhánh riêng
    /// (scene→nodes→children) kèm toạ độ địa lí thô làm extras (gốc).
    /// </summary>
    public static class GltfWriter
    {
        // «glTF» little-endian: '0x46546C67'
        private const uint Magic = 0x46546C67;

        /// <summary>ARRAY_BUFFER — thuộc tính đỉnh; ELEMENT_ARRAY_BUFFER — chỉ số lưới.</summary>
        private const int ArrayBuffer = 34962;

        private const int ElementArrayBuffer = 34963;

        // Accessor componentType: float 32-bit, unsigned int 32-bit.
        private const int CompFloat = 5126;

        private const int CompUInt = 5125;

        /// <summary>
        /// Chunk type tag written after the JSON chunk's length in the container; ChunkBin plays
        /// the same role for the binary chunk.
        /// </summary>
        private const uint ChunkJson = 0x4E4F534A;

        private const uint ChunkBin = 0x004E4942;
        /// <summary>
        /// Index component type chosen when every index of a mesh fits in 16 bits; otherwise
        /// CompUInt is used.
        /// </summary>
        private const int CompUShort = 5123;

        /// <summary>Một vật liệu khi thiếu/ không rõ tên: xám trung tính, không bóng.</summary>
        public static readonly SceneMaterial Unknown = new SceneMaterial(
            "", 0.50f, 0.50f, 0.50f, 1.0f, 0.9f, 0.0f);

        /// <summary>Lưới ghi được: đủ toạ độ và ít nhất một hình học.</summary>
        public static bool IsWritten(SceneMesh m)
        {
            // A mesh with no vertices is left out of the file entirely rather than raising an
            // error.
            if (m.VertexCount <= 0)
                return false;
            // Only a mesh with at least one whole primitive is kept: 2 indices for lines, 3 for
            // triangles. A single stray index drops the mesh silently, while 4 triangle indices
            // keep it and later make Validate throw because 4 is not a multiple of 3.
            return m.Indices.Count >= (m.IsLines ? 2 : 3);
        }

        /// <summary>Các lưới sẽ ghi, theo thứ tự của tệp (đã bỏ lưới rỗng).</summary>
        public static List<SceneMesh> WrittenMeshes(SceneDoc doc)
        {
            // This filtered order becomes each mesh's Id and glTF mesh index, and the layout of
            // the binary buffer follows it.
            return doc.Meshes.Where(IsWritten).ToList();
        }

        /// <summary>Số hình sẽ ghi cho một lưới: mỗi 3 chỉ số là một tam giác, mỗi 2 là một đoạn thẳng.</summary>
        public static int PrimitiveCount(SceneMesh m)
        {
            // Integer division drops any leftover index: 7 triangle indices give 2 triangles, 5
            // line indices give 2 segments.
            return m.Indices.Count / (m.IsLines ? 2 : 3);
        }

        /// <summary>Tên vật liệu của một lưới: lấy ở trường, nếu không thì theo loại hình học.</summary>
        public static string MaterialName(SceneMesh m)
        {
            // A blank or whitespace-only name counts as missing, so such meshes fall back to a
            // default.
            if (!string.IsNullOrWhiteSpace(m.Material))
                return m.Material;
            // The fallback names differ by geometry, so unnamed lines and unnamed surfaces end up
            // in separate material slots.
            return m.IsLines ? "ZALDELIA_net" : "ZALDELIA_dat_co";
        }

        /// <summary>Vật liệu theo tên; tên không rõ thì dùng bản sao của vật liệu xám trung tính.</summary>
        public static SceneMaterial MaterialOf(string name)
        {
            // Lookup is exact and case-sensitive, matching the ordinal dictionary BuildJson uses
            // to deduplicate names.
            var known = SceneMaterials.All.FirstOrDefault(x => x.Name == name);
            if (known != null)
                return known;
            // The with expression copies the shared grey material, so renaming the copy never
            // alters Unknown for later calls.
            return Unknown with { Name = name };
        }

        /// <summary>Lưới có đủ toạ độ UV cho từng đỉnh (lưới đường thì không có).</summary>
        public static bool HasUv(SceneMesh m)
        {
            // UVs count only with exactly two values per vertex; for example 3 vertices need 6
            // values, and any other count drops TEXCOORD_0 for that mesh rather than failing.
            return !m.IsLines && m.Uvs.Count == m.VertexCount * 2;
        }

        /// <summary>Ghi cảnh ra tệp glTF 2.0 binary (.glb) — tệp nhị phân tự chứa.</summary>
        public static void Write(SceneDoc doc, string path)
        {
            // FileMode.Create truncates an existing file; the using declaration closes the stream
            // once the stream overload returns or throws.
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
            Write(doc, fs);
        }

        /// <summary>
        /// Ghi cảnh ra một luồng: <c>[mảng header 12 byte] [chunk JSON] [chunk BIN]</c>, toàn bộ little-endian,
        /// chunk đệm tới 4 byte (JSON bằng khoảng trắng, BIN bằng 0). Thứ tự toạ độ được đổi hệ:
        /// (x,y,z)<sub>glTF</sub> = (x, z, −y)<sub>ZALDELIA</sub>.
        /// </summary>
        public static void Write(SceneDoc doc, Stream output)
        {
            if (doc == null)
                throw new ArgumentNullException(nameof(doc));
            // Meshes without a complete primitive are dropped here, before any bytes are laid out.
            var meshes = WrittenMeshes(doc);
            var plans = new List<MeshPlan>(meshes.Count);

            // Bố cục BIN: theo từng lưới — toạ độ, pháp, UV rồi chỉ số (đệm tới 4 byte), để từng mảng
            // tuân đúng căn chỉnh kiểu glTF.
            long binLength = 0;
            foreach (var m in meshes)
            {
                // The plan's Id is its position in plans, which BuildJson also writes as the glTF
                // mesh index.
                var plan = new MeshPlan(m, plans.Count);
                // Validation runs before anything reaches the output, so a bad mesh throws before
                // a header is written. It also guarantees the finite coordinates and in-range
                // indices that ComputeBounds and the normal pass rely on.
                Validate(m);
                ComputeBounds(m, plan.Min, plan.Max);
                int vc = m.VertexCount;
                plan.PosOffset = binLength;
                // Positions take 12 bytes per vertex, so this block and the normal and UV blocks
                // are always multiples of 4 and keep the next offset aligned.
                binLength += 12L * vc;
                // Line meshes get no normal block; BuildJson and WriteMeshData skip normals on the
                // same condition.
                if (!m.IsLines)
                {
                    plan.NormOffset = binLength;
                    binLength += 12L * vc;
                }
                if (HasUv(m))
                {
                    plan.UvOffset = binLength;
                    binLength += 8L * vc;
                }

                // With at most 65535 vertices every valid index is at most 65534 and fits in two
                // bytes; a mesh of 70000 vertices switches all of its indices to 4 bytes.
                plan.IndexComp = vc <= 65535 ? CompUShort : CompUInt;
                plan.IdxOffset = binLength;
                plan.IdxBytes = (long) m.Indices.Count * (plan.IndexComp == CompUShort ? 2 : 4);
                // Only the index block can end off a 4-byte boundary: 3 triangle indices as ushort
                // take 6 bytes and are padded to 8, so the next mesh's positions still start
                // aligned.
                binLength += Pad4(plan.IdxBytes);
                plans.Add(plan);
            }

            // BuildJson also assigns each plan's material slot and accessor and view indices; the
            // binary pass itself needs only the offsets and index widths set above.
            byte[] json = BuildJson(doc, plans, binLength);
            long jsonLen = Pad4(json.Length);
            // Total length is the 12-byte header, the JSON chunk's 8-byte header plus padded JSON,
            // and the BIN chunk's 8-byte header plus data when there is any. For example, 1001
            // bytes of JSON padded to 1004 and 400 bytes of BIN give 12 + 8 + 1004 + 8 + 400 =
            // 1432.
            long total = 12 + 8 + jsonLen + (binLength > 0 ? 8 + binLength : 0);
            // The header stores the length as a 32-bit unsigned value, so larger scenes are
            // refused before any byte is written.
            if (total > uint.MaxValue)
                throw new InvalidDataException(
                    $"Cảnh quá lớn cho một tệp glb ({total / (1024 * 1024)} MB > 4 GB). Hãy chia vùng xuất nhỏ hơn.");

            // leaveOpen is true, so the caller's stream stays open when this writer is no longer
            // used.
            var bw = new BinaryWriter(output, System.Text.Encoding.UTF8, true);
            // --- 12 byte đầu: tiêu đề glb.
            bw.Write(Magic);
            bw.Write(2u); // version
            bw.Write((uint) total);
            // --- chunk JSON (type JSON), đệm bằng khoảng trắng.
            bw.Write((uint) jsonLen);
            bw.Write(ChunkJson);
            bw.Write(json);
            // JSON chunk padding must be spaces so the padded chunk still parses as JSON.
            for (long i = json.Length; i < jsonLen; i++)
                bw.Write((byte) 0x20);
            // --- chunk BIN (bỏ trọn khi không có dữ liệu hình).
            if (binLength > 0)
            {
                // binLength is already a multiple of 4 because every block was padded during
                // layout.
                bw.Write((uint) binLength);
                bw.Write(ChunkBin);
                // The writer is flushed before BinSink writes straight to the same stream, keeping
                // the header bytes ahead of the mesh data.
                bw.Flush();
                var sink = new BinSink(output);
                // Meshes are written in plan order, the same order in which their offsets were
                // assigned.
                foreach (var p in plans)
                    WriteMeshData(sink, p);
                sink.Flush();
                // Compares the bytes actually streamed with the planned layout, so any drift
                // between the two passes surfaces as an exception instead of a file whose buffer
                // views point at the wrong bytes.
                if (sink.Written != binLength)
                    throw new InvalidOperationException(
                        $"Lỗi nội bộ bộ ghi glb: BIN ghi {sink.Written} byte, bố cục {binLength} byte.");
            }

            bw.Flush();
        }

        /// <summary>Làm tròn lên bội 4 (căn chỉnh chunk và mảng buffer).</summary>
        private static long Pad4(long n)
        {
            // Adds 3 and clears the two low bits: 6 becomes 8, 8 stays 8, 0 stays 0.
            return (n + 3) & ~3L;
        }

        /// <summary>
        /// Throws InvalidDataException naming the mesh at the first problem found: a coordinate
        /// count not divisible by 3, an index count not divisible by the primitive size, an index
        /// out of range, or a NaN or infinite coordinate.
        /// </summary>
        private static void Validate(SceneMesh m)
        {
            if (m.Positions.Count % 3 != 0)
                throw new InvalidDataException($"Lưới \"{m.Name}\": số toạ độ ({m.Positions.Count}) không chia hết cho 3.");
            int per = m.IsLines ? 2 : 3;
            if (m.Indices.Count % per != 0)
                throw new InvalidDataException($"Lưới \"{m.Name}\": số chỉ số ({m.Indices.Count}) không chia hết cho {per}.");
            int vc = m.VertexCount;
            // The uint cast folds the negative check into one comparison: -1 becomes a huge
            // unsigned value and fails just like an index equal to or past the vertex count.
            foreach (int ix in m.Indices)
                if ((uint) ix >= (uint) vc)
                    throw new InvalidDataException($"Lưới \"{m.Name}\": chỉ số {ix} ngoài phạm vi 0…{vc - 1}.");
            var positions = m.Positions;
            // The message reports the vertex, not the float position: float 7 belongs to vertex 2.
            for (int i = 0; i < positions.Count; i++)
                if (float.IsNaN(positions[i]) || float.IsInfinity(positions[i]))
                    throw new InvalidDataException($"Lưới \"{m.Name}\": toạ độ không hợp lệ (NaN / vô cùng) ở đỉnh {i / 3}.");
        }

        /// <summary>Khung bao toạ độ đã đổi sang hệ glTF (accessor POSITION bắt buộc có min/max).</summary>
        private static void ComputeBounds(SceneMesh m, float[] min, float[] max)
        {
            // Starting from the extreme float values means the first vertex replaces them; empty
            // meshes never reach here because they are filtered out before layout.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float minZ = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            float maxZ = float.MinValue;
            var p = m.Positions;
            for (int i = 0; i + 2 < p.Count; i += 3)
            {
                // Same axis change as the written positions, so the bounds describe the stored
                // data: a source point (10, 20, 5) counts as (10, 5, −20).
                float x = p[i], y = p[i + 2], z = -p[i + 1];
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }

            min[0] = minX;
            min[1] = minY;
            min[2] = minZ;
            max[0] = maxX;
            max[1] = maxY;
            max[2] = maxZ;
        }

        /// <summary>
        /// Builds the JSON chunk in memory and returns its unpadded UTF-8 bytes. Node, mesh,
        /// accessor and buffer view references are all array positions, so each array must be
        /// written in the same order in which its indices were counted.
        /// </summary>
        private static byte[] BuildJson(SceneDoc doc, List<MeshPlan> plans, long binLength)
        {
            // --- vật liệu: mỗi tên một slot, theo thứ tự gặp đầu tiên.
            var matIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            var materials = new List<SceneMaterial>();
            foreach (var p in plans)
            {
                string name = MaterialName(p.Mesh);
                if (!matIndex.TryGetValue(name, out int slot))
                {
                    slot = materials.Count;
                    matIndex[name] = slot;
                    materials.Add(MaterialOf(name));
                }

                p.Material = slot;
            }

            // GroupBy keeps plan order inside each role and OrderBy is stable, so layers sort by
            // the numeric value of the role while child nodes follow plan order within a layer.
            var groups = plans.GroupBy(p => p.Mesh.Role).OrderBy(g => (int) g.Key).ToList();

            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();

                // asset
                w.WritePropertyName("asset");
                w.WriteStartObject();
                // An empty or null generator falls back to a fixed label.
                w.WriteString("generator", string.IsNullOrEmpty(doc.Generator) ? "ZALDELIA CAD" : doc.Generator);
                w.WriteString("version", "2.0");
                w.WriteEndObject();

                // The single scene is the default and lists only node 0, which holds every layer.
                w.WriteNumber("scene", 0);
                w.WritePropertyName("scenes");
                w.WriteStartArray();
                w.WriteStartObject();
                w.WriteString("name", "ZALDELIA");
                w.WritePropertyName("nodes");
                w.WriteStartArray();
                w.WriteNumberValue(0);
                w.WriteEndArray();
                // extras của cảnh — mang con số gốc, nguồn và bề mặt.
                w.WritePropertyName("extras");
                w.WriteStartObject();
                w.WriteString("format", "zaldelia3d");
                w.WriteNumber("version", 1);
                w.WritePropertyName("origin");
                w.WriteStartObject();
                // The origin is rounded to 3 decimals; a null CRS, source or surface becomes an
                // empty string so the keys are always present.
                Num(w, "x", doc.OriginX, 3);
                Num(w, "y", doc.OriginY, 3);
                w.WriteString("crs", doc.Crs ?? "");
                w.WriteEndObject();
                w.WriteString("source", doc.Source ?? "");
                w.WriteString("surface", doc.Surface ?? "");
                w.WriteEndObject();
                w.WriteEndObject();
                w.WriteEndArray();

                // nodes: nút gốc node[0], rồi mỗi lớp một node cha + node con/lưới — chỉ số node được tính trước.
                w.WritePropertyName("nodes");
                w.WriteStartArray();
                // Layer node indices are precomputed because the root, written first, must list
                // them: with two roles holding 2 and 3 meshes, the layers are nodes 1 and 4, and
                // their meshes are nodes 2–3 and 5–7.
                int next = 1;
                var layerNode = new List<int>();
                foreach (var g in groups)
                {
                    layerNode.Add(next);
                    next += 1 + g.Count();
                }

                w.WriteStartObject();
                w.WriteString("name", "ZALDELIA");
                // An empty scene gets a root node with no children key.
                if (layerNode.Count > 0)
                {
                    w.WritePropertyName("children");
                    w.WriteStartArray();
                    foreach (int n in layerNode)
                        w.WriteNumberValue(n);
                    w.WriteEndArray();
                }

                w.WriteEndObject();
                // Each layer node is immediately followed by its mesh nodes, which is exactly the
                // layout the precomputed indices assume.
                for (int gi = 0; gi < groups.Count; gi++)
                {
                    var g = groups[gi];
                    int first = layerNode[gi] + 1;
                    w.WriteStartObject();
                    w.WriteString("name", SceneRoles.Key(g.Key));
                    w.WritePropertyName("children");
                    w.WriteStartArray();
                    for (int i = 0; i < g.Count(); i++)
                        w.WriteNumberValue(first + i);
                    w.WriteEndArray();
                    w.WritePropertyName("extras");
                    w.WriteStartObject();
                    w.WriteString("role", SceneRoles.Key(g.Key));
                    w.WriteString("role_name", SceneRoles.Name(g.Key));
                    w.WriteEndObject();
                    w.WriteEndObject();
                    foreach (var p in g)
                    {
                        w.WriteStartObject();
                        w.WriteString("name", p.Mesh.Name ?? "");
                        // Id serves as the mesh index because the meshes array below is written in
                        // plan order.
                        w.WriteNumber("mesh", p.Id);
                        w.WritePropertyName("extras");
                        w.WriteStartObject();
                        w.WriteString("role", SceneRoles.Key(p.Mesh.Role));
                        w.WriteString("material", MaterialName(p.Mesh));
                        w.WriteNumber("id", p.Id);
                        // extras bổ sung của lưới (bỏ qua các khoá đã ghi ở trên).
                        foreach (var kv in p.Mesh.Extras)
                        {
                            // Reserved keys are skipped so the object never holds a second
                            // property with the same name.
                            if (kv.Key == "role" || kv.Key == "material" || kv.Key == "id")
                                continue;
                            w.WritePropertyName(kv.Key);
                            WriteValue(w, kv.Value);
                        }

                        w.WriteEndObject();
                        w.WriteEndObject();
                    }
                }

                w.WriteEndArray();

                // bufferViews / accessors: chỉ số được cấp ngay khi ghi meshes, nhờ một đếm con chạy và danh sách view.
                var views = new List<(long Offset, long Length, int Target)>();

                // Returns the new view's position in views, which is the number an accessor refers
                // to.
                int AddView(long off, long len, int target)
                {
                    views.Add((off, len, target));
                    return views.Count - 1;
                }

                if (plans.Count > 0)
                {
                    w.WritePropertyName("meshes");
                    w.WriteStartArray();
                }
                // Accessor indices are handed out per mesh in the order position, normal, UV,
                // index; the accessors array below must repeat exactly this order under the same
                // conditions.
                int accessors = 0;
                foreach (var p in plans)
                {
                    var m = p.Mesh;
                    int vc = m.VertexCount;
                    p.PosAcc = accessors++;
                    p.PosView = AddView(p.PosOffset, 12L * vc, ArrayBuffer);
                    if (!m.IsLines)
                    {
                        p.NormAcc = accessors++;
                        p.NormView = AddView(p.NormOffset, 12L * vc, ArrayBuffer);
                    }

                    bool hasUv = HasUv(m);
                    if (hasUv)
                    {
                        p.UvAcc = accessors++;
                        p.UvView = AddView(p.UvOffset, 8L * vc, ArrayBuffer);
                    }

                    p.IdxAcc = accessors++;
                    p.IdxView = AddView(p.IdxOffset, p.IdxBytes, ElementArrayBuffer);

                    w.WriteStartObject();
                    w.WriteString("name", m.Name ?? "");
                    w.WritePropertyName("primitives");
                    w.WriteStartArray();
                    w.WriteStartObject();
                    w.WritePropertyName("attributes");
                    w.WriteStartObject();
                    w.WriteNumber("POSITION", p.PosAcc);
                    // A value of -1 left by the MeshPlan constructor means the attribute is
                    // absent.
                    if (p.NormAcc >= 0)
                        w.WriteNumber("NORMAL", p.NormAcc);
                    if (p.UvAcc >= 0)
                        w.WriteNumber("TEXCOORD_0", p.UvAcc);
                    w.WriteEndObject();
                    w.WriteNumber("indices", p.IdxAcc);
                    w.WriteNumber("material", p.Material);
                    w.WriteNumber("mode", m.IsLines ? 1 : 4); // 1 = LINES, 4 = TRIANGLES (glTF)
                    w.WriteEndObject();
                    w.WriteEndArray();
                    w.WriteEndObject();
                }

                if (plans.Count > 0)
                {
                    w.WriteEndArray();

                    w.WritePropertyName("accessors");
                    w.WriteStartArray();
                }
                foreach (var p in plans)
                {
                    int vc = p.Mesh.VertexCount;
                    // Accessor POSITION: glTF bắt buộc có min/max.
                    w.WriteStartObject();
                    w.WriteNumber("bufferView", p.PosView);
                    w.WriteNumber("componentType", CompFloat);
                    w.WriteNumber("count", vc);
                    w.WriteString("type", "VEC3");
                    w.WritePropertyName("min");
                    FloatArray(w, p.Min);
                    w.WritePropertyName("max");
                    FloatArray(w, p.Max);
                    w.WriteEndObject();
                    // Same condition under which NormAcc was assigned, keeping accessor positions
                    // in step with the indices already written.
                    if (p.NormAcc >= 0)
                    {
                        w.WriteStartObject();
                        w.WriteNumber("bufferView", p.NormView);
                        w.WriteNumber("componentType", CompFloat);
                        w.WriteNumber("count", vc);
                        w.WriteString("type", "VEC3");
                        w.WriteEndObject();
                    }

                    if (p.UvAcc >= 0)
                    {
                        w.WriteStartObject();
                        w.WriteNumber("bufferView", p.UvView);
                        w.WriteNumber("componentType", CompFloat);
                        w.WriteNumber("count", vc);
                        w.WriteString("type", "VEC2");
                        w.WriteEndObject();
                    }

                    w.WriteStartObject();
                    w.WriteNumber("bufferView", p.IdxView);
                    w.WriteNumber("componentType", p.IndexComp);
                    // The count is the raw number of indices, not of primitives.
                    w.WriteNumber("count", p.Mesh.Indices.Count);
                    w.WriteString("type", "SCALAR");
                    w.WriteEndObject();
                }

                if (plans.Count > 0)
                    w.WriteEndArray();

                // Không có mảng nào (cảnh rỗng) thì bỏ nốt bufferViews/buffers — glTF không cho
                // mảng rỗng ở đó; thiếu hẳn là hợp lệ.
                if (views.Count > 0)
                {
                    w.WritePropertyName("bufferViews");
                    w.WriteStartArray();
                    foreach (var v in views)
                    {
                        w.WriteStartObject();
                        w.WriteNumber("buffer", 0);
                        // Offsets are the ones planned in Write, relative to the start of the BIN
                        // chunk's data.
                        w.WriteNumber("byteOffset", v.Offset);
                        w.WriteNumber("byteLength", v.Length);
                        w.WriteNumber("target", v.Target);
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();

                    w.WritePropertyName("buffers");
                    w.WriteStartArray();
                    // Không "uri": buffer nằm trong chunk BIN của glb.
                    w.WriteStartObject();
                    // The single buffer's length equals the BIN chunk's data length, padding
                    // included.
                    w.WriteNumber("byteLength", binLength);
                    w.WriteEndObject();
                    w.WriteEndArray();
                }

                if (materials.Count > 0)
                {
                    w.WritePropertyName("materials");
                    w.WriteStartArray();
                    foreach (var mat in materials)
                    {
                        w.WriteStartObject();
                        w.WriteString("name", mat.Name);
                        w.WritePropertyName("pbrMetallicRoughness");
                        w.WriteStartObject();
                        w.WritePropertyName("baseColorFactor");
                        // Colours are treated as sRGB and converted to linear for baseColorFactor;
                        // alpha stays linear and is only clamped to 0–1.
                        FloatArray(w, new[] { SrgbToLinear(mat.R), SrgbToLinear(mat.G), SrgbToLinear(mat.B), Clamp01(mat.A) });
                        w.WritePropertyName("metallicFactor");
                        FloatValue(w, Clamp01(mat.Metallic));
                        w.WritePropertyName("roughnessFactor");
                        FloatValue(w, Clamp01(mat.Roughness));
                        w.WriteEndObject();
                        // The test uses the raw alpha, so 0.5 turns on blending while 1 or more
                        // keeps the default opaque mode.
                        if (mat.A < 1)
                            w.WriteString("alphaMode", "BLEND");
                        // Double-sided turns off back-face culling, so surfaces show from either
                        // side whatever their triangle winding.
                        w.WriteBoolean("doubleSided", true);
                        w.WriteEndObject();
                    }

                    w.WriteEndArray();
                }
                w.WriteEndObject();
            }

            // The stream holds only the JSON text; padding to 4 bytes is added by the caller.
            return ms.ToArray();
        }

        /// <summary>sRGB → tuyến tính (cho giá trị gửi vào baseColorFactor).</summary>
        public static float SrgbToLinear(float c)
        {
            c = Clamp01(c);
            // sRGB decoding: inputs up to 0.04045 are scaled linearly (0.04 gives about 0.0031),
            // and larger ones use the power curve, so the neutral grey 0.5 becomes about 0.214.
            return c <= 0.04045f ? c / 12.92f : (float) Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        private static float Clamp01(float v)
        {
            // NaN maps to 0, because both comparisons below are false for NaN and would otherwise
            // pass it through.
            if (float.IsNaN(v))
                return 0;
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        // ---- số cho JSON: InvariantCulture.

        private static void FloatArray(Utf8JsonWriter w, float[] v)
        {
            w.WriteStartArray();
            foreach (float f in v)
                FloatValue(w, f);
            w.WriteEndArray();
        }

        private static void FloatValue(Utf8JsonWriter w, float f)
        {
            // "R": đọc lại đúng bằng số float đã ghi (RoundTrip).
            var invariant = CultureInfo.InvariantCulture;
            // Zero is written as "0", which also turns negative zero into plain 0. Other values
            // use round-trip text with the invariant culture, so the separator is always a dot.
            // The raw text is not validated, so only finite values give valid JSON.
            w.WriteRawValue(f == 0 ? "0" : f.ToString("R", invariant), true);
        }

        /// <summary>Thuộc tính số cho JSON: làm tròn tới <paramref name="digits"/> chữ số thập phân (âm thì giữ nguyên).</summary>
        internal static void Num(Utf8JsonWriter w, string name, double v, int digits)
        {
            w.WritePropertyName(name);
            NumValue(w, v, digits);
        }

        /// <summary>Số không tên, định dạng như <see cref="Num"/>.</summary>
        internal static void NumValue(Utf8JsonWriter w, double v, int digits)
        {
            w.WriteRawValue(Fmt(v, digits), true);
        }

        /// <summary>
        /// Returns "null" for NaN or infinity and round-trip text for negative digits. Otherwise it
        /// rounds half away from zero and drops trailing zeros: Fmt(2.5, 0) gives "3", Fmt(1.2, 3)
        /// gives "1.2", and Fmt(1234.56789, 3) gives "1234.568".
        /// </summary>
        internal static string Fmt(double v, int digits)
        {
            var invariant = CultureInfo.InvariantCulture;
            if (double.IsNaN(v) || double.IsInfinity(v))
                return "null";
            if (digits < 0)
                return v == 0 ? "0" : v.ToString("R", invariant);
            double r = Math.Round(v, digits, MidpointRounding.AwayFromZero);
            // A value that rounds to zero, including a small negative one such as -0.0004 at 3
            // digits, is written as "0" rather than "-0".
            if (r == 0)
                return "0";
            // Hash digits make the decimals optional; more than 3 digits build the same kind of
            // pattern at run time.
            string pattern = digits == 0 ? "0" : "0." + (digits == 1 ? "#" : digits == 2 ? "##" : digits == 3 ? "###" : new string('#', digits));
            return r.ToString(pattern, invariant);
        }

        /// <summary>
        /// Giá trị kiểu dữ liệu tự do (extras của lưới): ghi theo kiểu .NET đã biết, kiểu lạ thì là chuỗi.
        /// </summary>
        internal static void WriteValue(Utf8JsonWriter w, object v)
        {
            var invariant = CultureInfo.InvariantCulture;
            // Case order matters: strings and dictionaries are matched before the general
            // IEnumerable case, otherwise a string would become an array of characters and a
            // dictionary an array of entries.
            switch (v)
            {
                case null:
                    w.WriteNullValue();
                    break;
                case string s:
                    w.WriteStringValue(s);
                    break;
                case bool b:
                    w.WriteBooleanValue(b);
                    break;
                case int i:
                    w.WriteNumberValue(i);
                    break;
                case long l:
                    w.WriteNumberValue(l);
                    break;
                case short sh:
                    w.WriteNumberValue(sh);
                    break;
                case byte by:
                    w.WriteNumberValue(by);
                    break;
                case uint ui:
                    w.WriteNumberValue(ui);
                    break;
                case ulong ul:
                    w.WriteNumberValue(ul);
                    break;
                case float f:
                    // Floating values go through Fmt with 6 decimals, so 0.1234567 writes 0.123457
                    // and NaN writes null.
                    w.WriteRawValue(Fmt(f, 6), true);
                    break;
                case double d:
                    w.WriteRawValue(Fmt(d, 6), true);
                    break;
                case decimal m:
                    w.WriteNumberValue(m);
                    break;
                // Enums are written by name, not by number.
                case Enum _e:
                    w.WriteStringValue(_e.ToString());
                    break;
                case JsonElement je:
                    je.WriteTo(w);
                    break;
                case System.Collections.IDictionary dict:
                    w.WriteStartObject();
                    foreach (System.Collections.DictionaryEntry e in dict)
                    {
                        // Keys are converted with the invariant culture; a null result gives an
                        // empty property name.
                        w.WritePropertyName(Convert.ToString(e.Key, invariant) ?? "");
                        WriteValue(w, e.Value);
                    }

                    w.WriteEndObject();
                    break;
                case System.Collections.IEnumerable seq:
                    w.WriteStartArray();
                    foreach (var item in seq)
                        WriteValue(w, item);
                    w.WriteEndArray();
                    break;
                default:
                    // Any other type falls back to its invariant-culture string form.
                    w.WriteStringValue(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    break;
            }
        }

        /// <summary>Ghi đỉnh/pháp/UV/chỉ số của một lưới theo thứ tự các accessor đã khai ở JSON, toạ độ đổi sang
        /// hệ glTF; mảng chỉ số được đệm 0 tới biên 4 byte.</summary>
        private static void WriteMeshData(BinSink bin, MeshPlan p)
        {
            var m = p.Mesh;
            var pos = m.Positions;
            int vc = m.VertexCount;
            // Positions are written vertex by vertex with the axis change, in the order the
            // POSITION accessor expects.
            bin.BeginFloats();
            for (int i = 0; i < vc; i++)
                bin.Vec3(pos[3 * i], pos[3 * i + 2], -pos[3 * i + 1]);
            bin.EndFloats();

            if (!m.IsLines)
            {
                // Normals are summed per vertex from each triangle's unnormalised cross product,
                // so larger triangles weigh more.
                var normals = new float[3 * vc];
                var idx = m.Indices;
                for (int i = 0; i + 2 < idx.Count; i += 3)
                {
                    int a = idx[i + 0], b = idx[i + 1], c = idx[i + 2];

                    // pháp diện = tích chéo (b−a)×(c−a), tính trên toạ độ đã đổi hệ (x, z, −y).
                    double ax = pos[3 * a + 0], ay = pos[3 * a + 2], az = -pos[3 * a + 1];
                    double abx = pos[3 * b + 0] - ax, aby = pos[3 * b + 2] - ay, abz = -pos[3 * b + 1] - az;
                    double acx = pos[3 * c + 0] - ax, acy = pos[3 * c + 2] - ay, acz = -pos[3 * c + 1] - az;
                    // Worked case: source vertices (0,0,0), (1,0,0), (0,1,0) become (0,0,0),
                    // (1,0,0), (0,0,−1), and the cross product is (0, 1, 0), so a triangle
                    // counter-clockwise in plan view faces up along +Y.
                    var nx = (float) (aby * acz - abz * acy);
                    var ny = (float) (abz * acx - abx * acz);
                    var nz = (float) (abx * acy - aby * acx);
                    normals[3 * a + 0] += nx;
                    normals[3 * a + 1] += ny;
                    normals[3 * a + 2] += nz;
                    normals[3 * b + 0] += nx;
                    normals[3 * b + 1] += ny;
                    normals[3 * b + 2] += nz;
                    normals[3 * c + 0] += nx;
                    normals[3 * c + 1] += ny;
                    normals[3 * c + 2] += nz;
                }

                for (int i = 0; i < vc; i++)
                {
                    var nx = normals[3 * i + 0];
                    var ny = normals[3 * i + 1];
                    var nz = normals[3 * i + 2];
                    double len = Math.Sqrt((double) nx * nx + (double) ny * ny + (double) nz * nz);
                    // A vertex used by no triangle, or whose contributions cancel, gets the up
                    // vector (0, 1, 0); an infinite length from overflowing sums gets the same.
                    if (len > 0 && !double.IsInfinity(len))
                    {
                        normals[3 * i + 0] = (float) (nx / len);
                        normals[3 * i + 1] = (float) (ny / len);
                        normals[3 * i + 2] = (float) (nz / len);
                    }
                    else
                    {
                        normals[3 * i + 0] = 0;
                        normals[3 * i + 1] = 1;
                        normals[3 * i + 2] = 0;
                    }
                }

                // The whole normal array is built first because each vertex's sum depends on every
                // triangle; only then is it written out in chunks.
                bin.Floats(normals, normals.Length);
            }

            if (HasUv(m))
            {
                bin.BeginFloats();
                var uvs = m.Uvs;
                // UVs are copied in their stored order with no axis change.
                for (int i = 0; i < uvs.Count; i++)
                    bin.Float(uvs[i]);
                bin.EndFloats();
            }

            // The index width follows the choice made in Write, so exactly IdxBytes bytes are
            // written here.
            if (p.IndexComp == CompUShort)
                bin.UShorts(m.Indices);
            else
                bin.Ints(m.Indices);
            // Pads the index block with at most 2 zero bytes, matching the Pad4 used when offsets
            // were laid out.
            bin.Zeros((int) (Pad4(p.IdxBytes) - p.IdxBytes));
        }

        /// <summary>
        /// Per-mesh layout record shared by both passes. Write sets the byte offsets, index width
        /// and bounds, and BuildJson sets the material slot and the accessor and view indices.
        /// </summary>
        private sealed class MeshPlan
        {
            public MeshPlan(SceneMesh mesh, int id)
            {
                Mesh = mesh;
                Id = id;
                Min = new float[3];
                Max = new float[3];
                // -1 marks an accessor or view that does not exist; after BuildJson only the
                // normal and UV entries can still be -1.
                PosAcc = NormAcc = UvAcc = IdxAcc = PosView = NormView = UvView = IdxView = -1;
            }

            public SceneMesh Mesh {
                get;
            }

            /// <summary>
            /// Position in plans, used both as the glTF mesh index and as the id in node extras.
            /// </summary>
            public int Id {
                get;
            }
            public long PosOffset {
                get;
                set;
            }
            public long NormOffset {
                get;
                set;
            }
            public long UvOffset {
                get;
                set;
            }
            public long IdxOffset {
                get;
                set;
            }
            /// <summary>
            /// Unpadded byte length of the index array; its padded length decides where the next
            /// mesh starts.
            /// </summary>
            public long IdxBytes {
                get;
                set;
            }
            public int IndexComp {
                get;
                set;
            }
            public int Material {
                get;
                set;
            }
            public int PosAcc {
                get;
                set;
            }
            public int NormAcc {
                get;
                set;
            }
            public int UvAcc {
                get;
                set;
            }
            public int IdxAcc {
                get;
                set;
            }
            public int PosView {
                get;
                set;
            }
            public int NormView {
                get;
                set;
            }
            public int UvView {
                get;
                set;
            }
            public int IdxView {
                get;
                set;
            }
            /// <summary>
            /// Bounds in glTF axes, filled by ComputeBounds and written as the POSITION accessor's
            /// min and max.
            /// </summary>
            public float[] Min {
                get;
            }
            public float[] Max {
                get;
            }
        }

        /// <summary>Bộ ghi nhị phân đổ thẳng ra luồng đích qua vùng đệm cố định.</summary>
        private sealed class BinSink
        {
            /// <summary>
            /// 16384 floats fill the 65536-byte byte buffer exactly once converted.
            /// </summary>
            private const int FloatChunk = 16384;
            private readonly Stream _s;
            private readonly float[] _f;
            private readonly byte[] _b;
            /// <summary>
            /// Number of floats waiting in _f; all float-writing methods share it, so every
            /// sequence started with BeginFloats must end with EndFloats before other writes.
            /// </summary>
            private int _fn;

            public BinSink(Stream s)
            {
                _s = s;
                _f = new float[FloatChunk];
                _b = new byte[65536];
            }

            public long Written {
                get;
                private set;
            }

            public void BeginFloats()
            {
                // Resetting the count would drop any floats not yet flushed, which is why each
                // sequence ends with EndFloats.
                _fn = 0;
            }

            public void Float(float v)
            {
                _f[_fn++] = v;
                if (_fn == FloatChunk)
                    FlushFloats();
            }

            public void Vec3(float x, float y, float z)
            {
                // Flushes first when fewer than 3 slots remain, because 16384 is not a multiple of
                // 3; each vector stays in one batch, and such a flush leaves 1 slot unused.
                if (_fn + 3 > FloatChunk)
                    FlushFloats();
                _f[_fn++] = x;
                _f[_fn++] = y;
                _f[_fn++] = z;
            }

            public void EndFloats()
            {
                FlushFloats();
            }

            /// <summary>Ghi một mảng float dựng sẵn (ví dụ pháp diện).</summary>
            public void Floats(float[] data, int count)
            {
                // Overwrites _fn for each block, so this assumes no floats are pending from Vec3
                // or Float.
                for (int s = 0; s < count; s += FloatChunk)
                {
                    int n = Math.Min(FloatChunk, count - s);
                    Array.Copy(data, s, _f, 0, n);
                    _fn = n;
                    FlushFloats();
                }
            }

            private void FlushFloats()
            {
                if (_fn == 0)
                    return;
                int bytes = _fn * 4;
                // On little-endian machines the float memory is copied directly; otherwise each
                // float's bit pattern is written byte by byte as little-endian.
                if (BitConverter.IsLittleEndian)
                    Buffer.BlockCopy(_f, 0, _b, 0, bytes);
                else
                    for (int i = 0; i < _fn; i++)
                        WriteLe(BitConverter.ToInt32(BitConverter.GetBytes(_f[i]), 0), _b, 4 * i);
                Out(bytes);
                _fn = 0;
            }

            public void UShorts(List<int> idx)
            {
                // Batches of 32768 indices fill the 65536-byte buffer. Keeping only the low two
                // bytes loses nothing because Write picks this width only for meshes with at most
                // 65535 vertices.
                int batch = _b.Length / 2;
                for (int s = 0; s < idx.Count; s += batch)
                {
                    int n = Math.Min(batch, idx.Count - s);
                    for (int i = 0; i < n; i++)
                    {
                        int v = idx[s + i];
                        _b[2 * i] = (byte) v;
                        _b[2 * i + 1] = (byte) (v >> 8);
                    }

                    Out(2 * n);
                }
            }

            public void Ints(List<int> idx)
            {
                // Batches of 16384 four-byte indices fill the buffer exactly.
                int batch = _b.Length / 4;
                for (int s = 0; s < idx.Count; s += batch)
                {
                    int n = Math.Min(batch, idx.Count - s);
                    for (int i = 0; i < n; i++)
                        WriteLe(idx[s + i], _b, 4 * i);
                    Out(4 * n);
                }
            }

            public void Zeros(int count)
            {
                if (count <= 0)
                    return;
                // The count comes from index padding, so it is at most 2 and always fits in the
                // buffer.
                Array.Clear(_b, 0, count);
                Out(count);
            }

            private static void WriteLe(int v, byte[] b, int at)
            {
                b[at] = (byte) v;
                b[at + 1] = (byte) (v >> 8);
                b[at + 2] = (byte) (v >> 16);
                b[at + 3] = (byte) (v >> 24);
            }

            private void Out(int bytes)
            {
                _s.Write(_b, 0, bytes);
                // Written tracks every byte sent, so Write can compare it against the planned
                // buffer length.
                Written += bytes;
            }

            public void Flush()
            {
                // All data has already been written through Out; this only flushes the underlying
                // stream.
                _s.Flush();
            }
        }
    }
}
