/*
 * Converts line, area and house placement settings to and from short key-value text through
 * CartoTag, so each record can be stored on a drawing entity and rebuilt later. Each Format builds
 * a dictionary of invariant-culture strings, always including v=1, and passes it to
 * CartoTag.Format. The matching static Parse goes back through CartoTag.Parse and typed lookups
 * with fallback values. Parse returns null instead of a record when a required value is empty or
 * out of range, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Cartography.Logic;

// Per-kind records for placed cartography objects; each formats to / parses from a
// blob. We reuse CartoTag's tiny `k=v;` grammar so the parser stays shared.

/// <summary>A line-type instance: style/scale/size, with flip + keep toggles.</summary>
public sealed record LineInstance(string Style, int Scale, double Size, bool Flip, bool Keep = false)
{
    /// <summary>
    /// Booleans are written as 1 or 0, and Parse treats only the exact text 1 as true.
    /// </summary>
    public string Format() => CartoTag.Format(new Dictionary<string, string>
    {
        ["v"] = "1", ["style"] = Style, ["scale"] = Scale.ToString(CultureInfo.InvariantCulture),
        ["size"] = CartoTag.N(Size), ["flip"] = Flip ? "1" : "0", ["keep"] = Keep ? "1" : "0",
    });

    public static LineInstance Parse(string s)
    {
        var kv = CartoTag.Parse(s);
        var style = CartoTag.Str(kv, "style", "");
        var scale = CartoTag.Int(kv, "scale", 0);
        var size = CartoTag.Num(kv, "size", 1);
        // Size gets a fallback of 1 while scale gets 0, so of the two only the size fallback can
        // pass this check.
        if (style.Length == 0 || scale <= 0 || size <= 0) return null;
        return new LineInstance(style, scale, size, CartoTag.Str(kv, "flip", "") == "1", CartoTag.Str(kv, "keep", "") == "1");
    }
}

/// <summary>An area instance: style with scale and size, a symbol or hatch fill
/// (hatch spacing, angle, cross), hole references and a border.</summary>
public sealed record AreaInstance(
    string Style, int Scale, double Size,
    AreaFill Fill, double HatchMm, double HatchAngle, bool Cross,
    IReadOnlyList<string> Holes, string Border, bool Keep = false)
{
    public string Format() => CartoTag.Format(new Dictionary<string, string>
    {
        ["v"] = "1", ["style"] = Style, ["scale"] = Scale.ToString(CultureInfo.InvariantCulture),
        ["size"] = CartoTag.N(Size), ["fill"] = Fill switch { AreaFill.Symbols => "sym", AreaFill.Hatch => "hatch", _ => "none" },
        ["hmm"] = CartoTag.N(HatchMm), ["hang"] = CartoTag.N(HatchAngle), ["hx"] = Cross ? "1" : "0",
        ["holes"] = string.Join(",", Holes), ["border"] = Border, ["keep"] = Keep ? "1" : "0",
    });

    public static AreaInstance Parse(string s)
    {
        var kv = CartoTag.Parse(s);
        var style = CartoTag.Str(kv, "style", "");
        var scale = CartoTag.Int(kv, "scale", 0);
        var size = CartoTag.Num(kv, "size", 1);
        if (style.Length == 0 || scale <= 0 || size <= 0) return null;
        // Any fill text other than sym or hatch becomes None, mirroring the switch in Format.
        var fill = CartoTag.Str(kv, "fill", "") switch { "sym" => AreaFill.Symbols, "hatch" => AreaFill.Hatch, _ => AreaFill.None };
        // Empty pieces are dropped, so a,,b gives two holes and empty text gives an empty list.
        var holes = CartoTag.Str(kv, "holes", "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        // Hatch spacing is clamped to at least 0.1, so a stored 0.05 or a negative value comes
        // back as 0.1; the angle is not clamped.
        return new AreaInstance(style, scale, size, fill,
            Math.Max(0.1, CartoTag.Num(kv, "hmm", 2)), CartoTag.Num(kv, "hang", 45), CartoTag.Str(kv, "hx", "") == "1",
            holes, CartoTag.Str(kv, "border", ""), CartoTag.Str(kv, "keep", "") == "1");
    }
}

/// <summary>A house instance: type + floor count.</summary>
public sealed record HouseInstance(string Type, int Floors, int Scale, double TextMm)
{
    public string Format() => CartoTag.Format(new Dictionary<string, string>
    {
        ["v"] = "1", ["type"] = Type, ["floors"] = Floors.ToString(CultureInfo.InvariantCulture),
        ["scale"] = Scale.ToString(CultureInfo.InvariantCulture), ["text"] = CartoTag.N(TextMm),
    });

    public static HouseInstance Parse(string s)
    {
        var kv = CartoTag.Parse(s);
        var type = CartoTag.Str(kv, "type", "");
        var scale = CartoTag.Int(kv, "scale", 0);
        if (type.Length == 0 || scale <= 0) return null;
        // Negative floor counts become 0, so -2 parses to 0, and text height is clamped to at
        // least 0.1.
        return new HouseInstance(type, Math.Max(0, CartoTag.Int(kv, "floors", 1)), scale,
            Math.Max(0.1, CartoTag.Num(kv, "text", 2)));
    }
}
