/*
 * Turns a FieldBook into JSON, GZip-compresses it and Base64-encodes the bytes so the book fits in
 * a string property, and Unpack reverses that chain; Hash fingerprints the JSON text.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Đóng gói / mở sổ đo (JSON → GZip → Base64) và băm nội dung sổ.
/// </summary>
public static class SourceCodec
{
    /// <summary>
    /// IncludeFields makes System.Text.Json write public fields, including value-tuple elements
    /// such as the Points coordinates; changing these options changes the JSON and so the hash of
    /// newly created books.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Json(FieldBook fb) => JsonSerializer.Serialize(fb, Options);

    /// <summary>
    /// Takes the hex form of the SHA-256 of the UTF-8 bytes and keeps its first 16 characters,
    /// which is 64 bits.
    /// </summary>
    public static string Hash(string json) =>
        Polyfill.ToHexString(SHA256Polyfill.HashData(Encoding.UTF8.GetBytes(json)))[..16];

    public static string Compress(string text)
    {
        using var ms = new MemoryStream();
        // With leaveOpen set, the GZip stream can be disposed first, flushing its trailer into ms,
        // while ms stays usable for ToArray.
        using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            gz.Write(bytes, 0, bytes.Length);
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    public static string Decompress(string packed)
    {
        using var ms = new MemoryStream(Convert.FromBase64String(packed));
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var rd = new StreamReader(gz, Encoding.UTF8);
        return rd.ReadToEnd();
    }

    public static string Pack(FieldBook fb) => Compress(Json(fb));
    public static FieldBook Unpack(string packed)
    {
        var fb = JsonSerializer.Deserialize<FieldBook>(Decompress(packed), Options) ?? new FieldBook();
        // Points is rewrapped with a case-insensitive comparer because the deserializer builds the
        // dictionary with the default ordinal comparer.
        fb.Points = new Dictionary<string, (double? N, double? E, double? H)>(fb.Points, StringComparer.OrdinalIgnoreCase);
        return fb;
    }
}
