/*
 * The user's library of learned table layouts (a per-user setting): the templates by name and the
 * one chosen last. Upsert replaces a template of the same name; Import and Export read and write a
 * library file shared in the office (a JSON list of templates).
 */
using System.Text.Json;

namespace DraneVik.Plugin.Features.Tables.Logic;

public sealed class GridTemplateLibrary
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public List<GridTemplate> Templates { get; set; } = [];
    /// <summary>Name of the template chosen last.</summary>
    public string Current { get; set; } = "";

    /// <summary>Adds the template, or replaces the one with the same name (case ignored).</summary>
    public void Upsert(GridTemplate t)
    {
        Templates.RemoveAll(x => string.Equals(x.Name, t.Name, StringComparison.OrdinalIgnoreCase));
        Templates.Add(t);
    }

    public static string Export(IEnumerable<GridTemplate> templates) => JsonSerializer.Serialize(templates.ToList(), Json);

    /// <summary>Templates of a library file; unnamed ones are dropped.</summary>
    public static List<GridTemplate> Import(string json) =>
        (JsonSerializer.Deserialize<List<GridTemplate>>(json) ?? []).Where(t => t.Name.Trim().Length > 0).ToList();
}
