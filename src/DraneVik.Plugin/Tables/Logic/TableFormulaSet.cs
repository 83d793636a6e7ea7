/*
 * Holds a table's formula entries keyed by row and column, together with the decimal and grouping
 * marks, and stores the whole set as JSON split into fixed-size string chunks, which it can
 * rebuild. Set keeps at most one entry per cell, and At and Remove find entries by the same row
 * and column key. Encode and Decode share one options instance, so text is escaped the same way in
 * both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>
/// Conjunto de fórmulas de una tabla, con su segmento de configuración regional.
/// </summary>
public sealed class TableFormulaSet
{
    private static readonly JsonSerializerOptions Json = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Versión del esquema, por si cambia el formato en el futuro.</summary>
    public int Version { get; set; } = 1;

    /// <summary>Carácter decimal de la configuración regional ("." o ",").</summary>
    public string DecimalMark { get; set; } = ",";

    /// <summary>Carácter de agrupación de la configuración regional ("." o ",").</summary>
    public string GroupMark { get; set; } = ".";

    public List<TableFormulaEntry> Entries { get; set; } = new();

    /// <summary>
    /// If the mark is empty, the decimal character falls back to ',' and the group character to
    /// '\0'.
    /// </summary>
    public char Dec => DecimalMark.Length > 0 ? DecimalMark[0] : ',';
    public char Group => GroupMark.Length > 0 ? GroupMark[0] : '\0';

    public TableFormulaEntry? At(int r, int c)
        => Entries.FirstOrDefault(e => e.Row == r && e.Col == c);

    public void Set(TableFormulaEntry e)
    {
        // Removing first keeps one entry per cell, and the new entry is appended at the end of the
        // list.
        Entries.RemoveAll(x => x.Row == e.Row && x.Col == e.Col);
        Entries.Add(e);
    }

    /// <returns>true si había una fórmula en esa celda.</returns>
    public bool Remove(int r, int c)
        => Entries.RemoveAll(x => x.Row == r && x.Col == c) > 0;

    // ── Serialización a trozos para el XRecord ──────────────────

    /// <summary>
    /// Serializa a JSON y lo parte en trozos de como mucho <paramref name="chunk"/>
    /// caracteres, por debajo del límite de 255 de los datos XRecord.
    /// </summary>
    public List<string> Encode(int chunk = 240)
    {
        var json = JsonSerializer.Serialize(this, Json);
        var parts = new List<string>();
        // For example, 500 characters with chunk 240 give pieces of 240, 240 and 20.
        for (var i = 0; i < json.Length; i += chunk)
            parts.Add(json.Substring(i, Math.Min(chunk, json.Length - i)));
        return parts;
    }

    /// <summary>
    /// Deserializa la concatenación de trozos. Devuelve null si no es un conjunto
    /// válido, así que la ausencia se trata como "sin fórmulas" y no como un error.
    /// </summary>
    public static TableFormulaSet? Decode(IEnumerable<string> chunks)
    {
        var json = string.Concat(chunks);
        // No chunks, or only empty ones, return null without attempting to parse.
        if (json.Length == 0) return null;

        try
        {
            var set = JsonSerializer.Deserialize<TableFormulaSet>(json, Json);
            if (set is null) return null;
            // JSON that sets Entries to null is given an empty list, so callers can iterate it
            // without checking.
            set.Entries ??= new List<TableFormulaEntry>();
            return set;
        }
        catch (JsonException)
        {
            // Malformed or truncated JSON returns null, the same result as having no stored data.
            return null;
        }
    }
}
