/*
 * Writes the description of an exported 3D scene as indented UTF-8 JSON, and parses such a
 * description back into a SceneJsonData. The writer takes the mesh list once from
 * GltfWriter.WrittenMeshes and uses that single list for the material table, the per-mesh entries
 * and the totals, so the three agree. Short numeric arrays are written as raw text so they stay on
 * one line. Row-per-line arrays are joined with the same line break the indented writer uses,
 * which is detected once at type initialisation. The reader is lenient about absent or wrongly
 * typed scalar keys, which fall back to "", 0 or false, but fixed-size coordinate arrays must be
 * present and well formed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
namespace DraneVik.Plugin.Features.Scene3D.Logic
{
public static class SceneJsonWriter
{
    /// <summary>
    /// Shared by every writer, including the one DetectNewLine uses to probe line breaks, so probed
    /// and real output indent alike. The relaxed encoder leaves non-ASCII text in names and labels
    /// unescaped.
    /// </summary>
    static readonly JsonWriterOptions WriterOptions = new JsonWriterOptions
    {
        Indented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Computed once when the class is first used; Rows depends on it so raw multi-line arrays
    /// match the writer's own line endings.
    /// </summary>
    static readonly string WriterNewLine = DetectNewLine();
    public const string Unit = "m";
    /// <summary>
    /// FileMode.Create truncates an existing file. The 64 KB buffer batches the many small writes
    /// the JSON writer makes.
    /// </summary>
    public static void Write(SceneDoc doc, string path, string glbName = "scene.glb", long glbBytes = 0)
    {
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write,
            FileShare.None, bufferSize: 64 * 1024))
            Write(doc, stream, glbName, glbBytes);
    }
    /// <summary>
    /// Returns the same JSON as a string without a byte order mark. glbBytes is left at 0, so the
    /// result has no glb_bytes key.
    /// </summary>
    public static string ToJson(SceneDoc doc, string glbName = "scene.glb")
    {
        using (var stream = new MemoryStream())
        {
            Write(doc, stream, glbName);
            // ToArray is taken after Write returns, when the disposed writer has already flushed
            // everything into the memory stream.
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetString(stream.ToArray());
        }
    }
    /// <summary>
    /// Emits keys in a fixed order. Material, mesh and total counts all come from the meshes list
    /// taken below. glb_bytes is written only for a positive size.
    /// </summary>
    public static void Write(SceneDoc doc, Stream output, string glbName = "scene.glb", long glbBytes = 0)
    {
        if (doc == null) throw new System.ArgumentNullException(nameof(doc));
        // Mesh ids written below are positions in this list, starting at 0.
        var meshes = GltfWriter.WrittenMeshes(doc);
        using (var w = new Utf8JsonWriter(output, WriterOptions))
        {
            w.WriteStartObject();
            w.WriteString("format", "zaldelia3d");
            w.WriteNumber("version", 1);
            w.WriteString("generator", doc.Generator ?? "");
            w.WriteString("source", doc.Source ?? "");
            w.WriteString("surface", doc.Surface ?? "");
            // A preset Exported string is written verbatim. Otherwise the current local time is
            // written to the second with its UTC offset, using invariant culture so the output
            // does not depend on the machine's regional settings.
            w.WriteString("exported", string.IsNullOrEmpty(doc.Exported)
                ? System.DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz",
                                                     CultureInfo.InvariantCulture) : doc.Exported);
            w.WriteString("unit", Unit);
            w.WritePropertyName("origin");
            w.WriteStartObject();
            N(w, "x", doc.OriginX, 3);
            N(w, "y", doc.OriginY, 3);
            w.WriteString("crs", doc.Crs ?? "");
            w.WriteEndObject();
            // Extent returns six values in the order xmin, ymin, zmin, xmax, ymax, zmax, and Parse
            // reads them back in the same order.
            var ext = doc.Extent();
            w.WritePropertyName("extent");
            w.WriteStartObject();
            N(w, "xmin", ext.Item1, 3); N(w, "ymin", ext.Item2, 3); N(w, "zmin", ext.Item3, 3);
            N(w, "xmax", ext.Item4, 3); N(w, "ymax", ext.Item5, 3); N(w, "zmax", ext.Item6, 3);
            w.WriteEndObject();
            w.WriteString("glb", glbName);
            if (glbBytes > 0) w.WriteNumber("glb_bytes", glbBytes);
            w.WritePropertyName("region");
            // Each region vertex becomes one line holding a two-number array, for example
            // "[12.500, 3.000]" if Fmt pads to three places.
            Rows(w, doc.Region.Select(p => "[" + F(p.Item1, 3) + ", " + F(p.Item2, 3) + "]"));
            w.WritePropertyName("materials");
            w.WriteStartArray();
            // Names are deduplicated ordinally and keep first-seen mesh order, so meshes sharing a
            // material produce a single entry.
            foreach (string name in meshes.Select(GltfWriter.MaterialName).Distinct(System.StringComparer.Ordinal))
            {
                SceneMaterial mat = GltfWriter.MaterialOf(name);
                w.WriteStartObject();
                w.WriteString("name", name);
                w.WritePropertyName("color");
                // The colour is written raw so its four components stay on one line instead of one
                // line each under indentation.
                Raw(w, "[" + F(mat.R, 3) + ", " + F(mat.G, 3) + ", " + F(mat.B, 3)
                       + ", " + F(mat.A, 3) + "]");
                N(w, "roughness", mat.Roughness, 3);
                N(w, "metallic", mat.Metallic, 3);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            // Running sums are long so that adding many int vertex or primitive counts cannot
            // overflow.
            long verts = 0, tris = 0, segs = 0;
            w.WritePropertyName("meshes");
            w.WriteStartArray();
            for (int m = 0; m < meshes.Count; m++)
            {
                SceneMesh mesh = meshes[m];
                w.WriteStartObject();
                w.WriteNumber("id", m);
                w.WriteString("name", mesh.Name ?? "");
                w.WriteString("role", SceneRoles.Key(mesh.Role));
                w.WriteString("material", GltfWriter.MaterialName(mesh));
                w.WriteNumber("vertices", mesh.VertexCount);
                verts += mesh.VertexCount;
                // A mesh contributes to exactly one of segments or triangles, so only one of the
                // two keys appears per mesh. Parse reads the missing one as 0.
                if (mesh.IsLines)
                { w.WriteNumber("segments", GltfWriter.PrimitiveCount(mesh)); segs += GltfWriter.PrimitiveCount(mesh); }
                else
                { w.WriteNumber("triangles", GltfWriter.PrimitiveCount(mesh)); tris += GltfWriter.PrimitiveCount(mesh); }
                w.WriteBoolean("uv", GltfWriter.HasUv(mesh));
                w.WritePropertyName("extras");
                w.WriteStartObject();
                // Extra values are written by GltfWriter.WriteValue. Parse keeps them as cloned
                // JsonElements rather than converting them to typed values.
                foreach (var kv in mesh.Extras)
                {
                    w.WritePropertyName(kv.Key);
                    GltfWriter.WriteValue(w, kv.Value);
                }
                w.WriteEndObject();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WritePropertyName("instances");
            w.WriteStartArray();
            foreach (SceneInstance inst in doc.Instances)
            {
                w.WriteStartObject();
                w.WriteString("role", SceneRoles.Key(inst.Role));
                w.WriteString("group", inst.Group ?? "");
                w.WriteString("key", inst.Key ?? "");
                w.WriteString("layer", inst.Layer ?? "");
                N(w, "x", inst.X, 3); N(w, "y", inst.Y, 3); N(w, "z", inst.Z, 3);
                // Rotation is written with 2 digits and the other fields with 3.
                N(w, "rot", inst.Rotation, 2); N(w, "scale", inst.Scale, 3);
                N(w, "canopy", inst.Canopy, 3); N(w, "height", inst.Height, 3);
                w.WriteString("source", inst.Source ?? "");
                w.WriteString("uid", inst.Uid ?? "");
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WritePropertyName("labels");
            w.WriteStartArray();
            foreach (SceneLabel l in doc.Labels)
            {
                w.WriteStartObject();
                w.WriteString("text", l.Text ?? "");
                N(w, "x", l.X, 3); N(w, "y", l.Y, 3); N(w, "z", l.Z, 3);
                N(w, "height", l.Height, 3);
                w.WriteString("layer", l.Layer ?? "");
                w.WriteString("role", SceneRoles.Key(l.Role));
                w.WriteString("uid", l.Uid ?? "");
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WritePropertyName("cameras");
            w.WriteStartArray();
            foreach (SceneCamera c in doc.Cameras)
            {
                w.WriteStartObject();
                w.WriteString("name", c.Name ?? "");
                w.WritePropertyName("position");
                Raw(w, "[" + F(c.X, 3) + ", " + F(c.Y, 3) + ", " + F(c.Z, 3) + "]");
                w.WritePropertyName("target");
                Raw(w, "[" + F(c.TargetX, 3) + ", " + F(c.TargetY, 3) + ", " + F(c.TargetZ, 3) + "]");
                N(w, "lens", c.Lens, 2);
                w.WriteString("uid", c.Uid ?? "");
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WritePropertyName("routes");
            w.WriteStartArray();
            foreach (SceneRoute rt in doc.Routes)
            {
                w.WriteStartObject();
                w.WriteString("role", SceneRoles.Key(rt.Role));
                w.WriteString("uid", rt.Uid ?? "");
                w.WriteString("layer", rt.Layer ?? "");
                w.WriteString("handle", rt.Handle ?? "");
                w.WriteBoolean("closed", rt.Closed);
                w.WriteBoolean("cut_start", rt.CutStart);
                w.WriteBoolean("cut_end", rt.CutEnd);
                // Route extras become numeric properties at the same level as role and uid, not
                // inside a nested object. Parse recovers only height, sag, thickness and width.
                if (rt.Extras != null)
                    foreach (var kv in rt.Extras) N(w, kv.Key, kv.Value, 3);
                w.WritePropertyName("points");
                // All points of a route go on one line. With points (0,0,1) and (2,0,1) the text
                // is "[[0…, 0…, 1…], [2…, 0…, 1…]]", with each number formatted by F.
                Raw(w, "[" + string.Join(", ", rt.Points.Select(
                       p => "[" + F(p.X, 3) + ", " + F(p.Y, 3) + ", " + F(p.Z, 3) + "]")) + "]");
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WritePropertyName("sun");
            var sun = doc.Sun;
            // A missing sun is written as an explicit JSON null. Parse ignores it because it
            // requires an object.
            if (sun != null)
            {
                w.WriteStartObject();
                N(w, "azimuth", sun.Azimuth, 2);
                N(w, "elevation", sun.Elevation, 2);
                w.WriteString("when", sun.When ?? "");
                w.WriteEndObject();
            }
            else w.WriteNullValue();
            // The points array appears only when there are points, but totals always reports the
            // count, which is 0 when the array is absent.
            if (doc.Points.Count > 0)
            {
                w.WritePropertyName("points");
                Rows(w, doc.Points.Select(p => "[" + F(p.X, 3) + ", " + F(p.Y, 3)
                                               + ", " + F(p.Z, 3) + "]"));
            }
            w.WritePropertyName("stats");
            w.WriteStartObject();
            // Stats keep their dictionary order. Parse reads them back as Int32.
            foreach (var kv in doc.Stats) w.WriteNumber(kv.Key, kv.Value);
            w.WriteEndObject();
            w.WritePropertyName("totals");
            w.WriteStartObject();
            w.WriteNumber("meshes", meshes.Count);
            w.WriteNumber("vertices", verts);
            w.WriteNumber("triangles", tris);
            w.WriteNumber("segments", segs);
            w.WriteNumber("instances", doc.Instances.Count);
            w.WriteNumber("labels", doc.Labels.Count);
            w.WriteNumber("cameras", doc.Cameras.Count);
            w.WriteNumber("routes", doc.Routes.Count);
            w.WriteNumber("points", doc.Points.Count);
            w.WriteEndObject();
            w.WritePropertyName("warnings");
            w.WriteStartArray();
            // Null warnings are written as empty strings so the array holds only strings.
            foreach (string sw in doc.Warnings) w.WriteStringValue(sw ?? "");
            w.WriteEndArray();
            w.WriteEndObject();
            // Pushes buffered output to the stream before the writer is disposed.
            w.Flush();
        }
    }
    /// <summary>
    /// Number text comes from GltfWriter.Fmt, and the digits argument is passed through unchanged.
    /// Raw embeds this text directly, so it must be valid JSON number text.
    /// </summary>
    static string F(double v, int digits = 3) { return GltfWriter.Fmt(v, digits); }
    static void N(Utf8JsonWriter w, string name, double v, int digits = 3)
    { GltfWriter.Num(w, name, v, digits); }
    /// <summary>
    /// Validation is skipped, so every caller must pass well-formed JSON. The writer still handles
    /// separators and indentation around the value.
    /// </summary>
    static void Raw(Utf8JsonWriter w, string json) { w.WriteRawValue(json, skipInputValidation: true); }
    /// <summary>
    /// Writes a tiny indented array with the shared options and checks whether the output contains
    /// CRLF. The result is CRLF if it does and LF otherwise.
    /// </summary>
    static string DetectNewLine()
    {
        using (var stream = new System.IO.MemoryStream())
        {
            using (var writer = new Utf8JsonWriter(stream, WriterOptions))
            {
                writer.WriteStartArray();
                writer.WriteNumberValue(0);
                writer.WriteEndArray();
            }
            string text = Encoding.UTF8.GetString(stream.ToArray());
            return text.Contains("\r\n") ? "\r\n" : "\n";
        }
    }
    /// <summary>
    /// Joins already formatted rows into one raw array. Rows are indented four spaces and the
    /// closing bracket two, which matches a property at the top level of the root object. For rows
    /// a and b the result is "[", newline, "    a,", newline, "    b", newline, "  ]". With no rows
    /// the result is "[]".
    /// </summary>
    static void Rows(Utf8JsonWriter w, System.Collections.Generic.IEnumerable<string> rows)
    {
        string newLine = WriterNewLine;
        var array = new StringBuilder("[");
        bool first = true;
        foreach (string row in rows)
        {
            // The comma goes before the line break of every row after the first, so no trailing
            // comma is produced.
            array.Append(first ? "" : ",").Append(newLine).Append("    ").Append(row);
            first = false;
        }
        array.Append(first ? "]" : newLine + "  ]");
        Raw(w, array.ToString());
    }
    public static SceneJsonData Read(string path)
    {
        // Reads the whole file as UTF-8 and delegates to Parse.
        return Parse(File.ReadAllText(path, Encoding.UTF8));
    }
    /// <summary>
    /// Builds a SceneJsonData from the JSON text. format and version are read but not checked here.
    /// Scalar keys that are missing or of the wrong kind fall back to "", 0 or false. Fixed-size
    /// arrays are indexed directly and throw if they are short or hold non-numbers. GetInt32 and
    /// GetInt64 throw on fractional or out-of-range numbers.
    /// </summary>
    public static SceneJsonData Parse(string json)
    {
        using (JsonDocument document = JsonDocument.Parse(json))
        {
            JsonElement root = document.RootElement;
            var doc = new SceneJsonData
            {
                Format = Str(root, "format"),
                Version = root.TryGetProperty("version", out JsonElement vEl) && vEl.ValueKind == JsonValueKind.Number
                    ? vEl.GetInt32() : 0,
                Generator = Str(root, "generator"),
                Source = Str(root, "source"),
                Surface = Str(root, "surface"),
                Exported = Str(root, "exported"),
                Unit = Str(root, "unit"),
                Glb = Str(root, "glb"),
                GlbBytes = root.TryGetProperty("glb_bytes", out JsonElement gEl) && gEl.ValueKind == JsonValueKind.Number
                    ? gEl.GetInt64() : 0,
            };
            // When origin or extent is absent, the object's own defaults remain.
            if (root.TryGetProperty("origin", out JsonElement origin))
            {
                doc.OriginX = Dbl(origin, "x");
                doc.OriginY = Dbl(origin, "y");
                doc.Crs = Str(origin, "crs");
            }
            if (root.TryGetProperty("extent", out JsonElement ext))
                doc.Extent = (Dbl(ext, "xmin"), Dbl(ext, "ymin"), Dbl(ext, "zmin"),
                              Dbl(ext, "xmax"), Dbl(ext, "ymax"), Dbl(ext, "zmax"));
            // Each region entry must be an array of at least two numbers.
            foreach (JsonElement p in Arr(root, "region"))
                doc.Region.Add((p[0].GetDouble(), p[1].GetDouble()));
            foreach (JsonElement m in Arr(root, "materials"))
            {
                // GetProperty throws if a material has no color, unlike the lenient helpers used
                // for other fields.
                JsonElement c = m.GetProperty("color");
                doc.Materials.Add(new SceneMaterial(
                    Str(m, "name"),
                    (float)c[0].GetDouble(), (float)c[1].GetDouble(),
                    (float)c[2].GetDouble(), (float)c[3].GetDouble(),
                    (float)Dbl(m, "roughness"), (float)Dbl(m, "metallic")));
            }
            foreach (JsonElement m in Arr(root, "meshes"))
            {
                var extras = new System.Collections.Generic.Dictionary<string, JsonElement>();
                if (m.TryGetProperty("extras", out JsonElement extEl) && extEl.ValueKind == JsonValueKind.Object)
                    foreach (JsonProperty pr in extEl.EnumerateObject()) extras[pr.Name] = pr.Value.Clone();
                doc.Meshes.Add(new SceneJsonMesh(
                    Int(m, "id"), Str(m, "name"), Role(Str(m, "role")), Str(m, "material"),
                    Int(m, "vertices"), Int(m, "triangles"), Int(m, "segments"),
                    m.TryGetProperty("uv", out JsonElement uvEl) && uvEl.ValueKind == JsonValueKind.True,
                    extras));
            }
            foreach (JsonElement i in Arr(root, "instances"))
                doc.Instances.Add(new SceneInstance(
                    Role(Str(i, "role")), Str(i, "group"), Str(i, "key"), Str(i, "layer"),
                    Dbl(i, "x"), Dbl(i, "y"), Dbl(i, "z"), Dbl(i, "rot"), Dbl(i, "scale"),
                    Dbl(i, "canopy"), Dbl(i, "height"),
                    Str(i, "source"), Str(i, "uid")));
            foreach (JsonElement l in Arr(root, "labels"))
                doc.Labels.Add(new SceneLabel(
                    Str(l, "text"), Dbl(l, "x"), Dbl(l, "y"), Dbl(l, "z"), Dbl(l, "height"),
                    Str(l, "layer"), Role(Str(l, "role")), Str(l, "uid")));
            foreach (JsonElement c in Arr(root, "cameras"))
            {
                // position and target are required on every camera, and each must hold three
                // numbers.
                JsonElement pos = c.GetProperty("position"), tgt = c.GetProperty("target");
                doc.Cameras.Add(new SceneCamera(
                    Str(c, "name"),
                    pos[0].GetDouble(), pos[1].GetDouble(), pos[2].GetDouble(),
                    tgt[0].GetDouble(), tgt[1].GetDouble(), tgt[2].GetDouble(),
                    Dbl(c, "lens"), Str(c, "uid")));
            }
            foreach (JsonElement r in Arr(root, "routes"))
            {
                // Only these four numeric keys are recovered, so any other extras the writer
                // emitted are dropped on reading.
                var extras = new System.Collections.Generic.Dictionary<string, double>(System.StringComparer.Ordinal);
                foreach (string key in new[] { "height", "sag", "thickness", "width" })
                    if (r.TryGetProperty(key, out JsonElement ev) && ev.ValueKind == JsonValueKind.Number)
                        extras[key] = ev.GetDouble();
                var pts = Arr(r, "points").Select(p =>
                    new DraneVik.Plugin.Features.OpenPit.Logic.P3(
                        p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble())).ToList();
                doc.Routes.Add(new SceneRoute(
                    Role(Str(r, "role")), Str(r, "uid"), Str(r, "layer"), Str(r, "handle"),
                    Bool(r, "closed"), Bool(r, "cut_start"), Bool(r, "cut_end"), pts, extras));
            }
            // A JSON null or a missing sun leaves doc.Sun as initialised.
            if (root.TryGetProperty("sun", out JsonElement sun) && sun.ValueKind == JsonValueKind.Object)
                doc.Sun = new SceneSun(Dbl(sun, "azimuth"), Dbl(sun, "elevation"), Str(sun, "when"));
            foreach (JsonElement p in Arr(root, "points"))
                doc.Points.Add(new DraneVik.Plugin.Features.OpenPit.Logic.P3(
                    p[0].GetDouble(), p[1].GetDouble(), p[2].GetDouble()));
            if (root.TryGetProperty("stats", out JsonElement stats) && stats.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty kv in stats.EnumerateObject())
                    if (kv.Value.ValueKind == JsonValueKind.Number) doc.Stats[kv.Name] = kv.Value.GetInt32();
            if (root.TryGetProperty("totals", out JsonElement totals) && totals.ValueKind == JsonValueKind.Object)
                foreach (JsonProperty kv in totals.EnumerateObject())
                    if (kv.Value.ValueKind == JsonValueKind.Number) doc.Totals[kv.Name] = kv.Value.GetInt64();
            foreach (JsonElement wEl in Arr(root, "warnings"))
                doc.Warnings.Add(wEl.GetString() ?? "");
            return doc;
        }
    }
    /// <summary>
    /// Falls back to SceneRole.Ignore when SceneRoles.TryParse rejects the key, including for the
    /// "" returned by Str when a role is missing.
    /// </summary>
    static SceneRole Role(string key)
    { return SceneRoles.TryParse(key, out SceneRole r) ? r : SceneRole.Ignore; }
    /// <summary>
    /// Returns an empty sequence when the key is missing or not an array, so loops over optional
    /// arrays simply run zero times.
    /// </summary>
    static System.Collections.Generic.IEnumerable<JsonElement> Arr(JsonElement r, string name)
    {
        return r.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.Array
            ? el.EnumerateArray() : System.Linq.Enumerable.Empty<JsonElement>();
    }
    /// <summary>
    /// Any non-string value, including null or a number, becomes "".
    /// </summary>
    static string Str(JsonElement r, string name)
    { return r.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : ""; }
    static double Dbl(JsonElement r, string name)
    { return r.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.Number ? el.GetDouble() : 0; }
    /// <summary>
    /// Only a JSON true gives true. A missing value, false, or the string "true" all give false.
    /// </summary>
    static bool Bool(JsonElement r, string name)
    { return r.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.True; }
    /// <summary>
    /// A missing or non-numeric value gives 0. GetInt32 throws for a number with a fraction or
    /// outside the Int32 range.
    /// </summary>
    static int Int(JsonElement r, string name)
    { return r.TryGetProperty(name, out JsonElement el) && el.ValueKind == JsonValueKind.Number ? el.GetInt32() : 0; }
}
}
