/*
 * The JSON form of the shared preset files: indented, Vietnamese text left readable.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DraneVik.Plugin.Features.Survey.UI;

internal static class Json
{
    public static readonly JsonForm My = new();

    internal sealed class JsonForm
    {
        private readonly JsonSerializerOptions _o = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public string Serialize<T>(T value) => JsonSerializer.Serialize(value, _o);
        public T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, _o);
    }
}
