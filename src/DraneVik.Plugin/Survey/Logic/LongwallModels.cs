/*
 * Defines the JSON-serialized and in-memory shapes for longwall face surveys. A face owns its
 * saved surveys and one drawing style. Each survey owns measurement rows that are stored as raw
 * strings, and every serialized property uses the lower-case JSON name given in its attribute. A
 * result gathers stations, errors and issues, and derives its deviation from the design length. An
 * import object holds CSV values that are all nullable, so any value that was not supplied stays
 * null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Jeden řádek měření.</summary>
public sealed class LongwallRow
{
    /// <summary>
    /// Every measurement field is kept as a string, so a row keeps exactly what was entered or
    /// imported, and no numeric parsing happens in this type.
    /// </summary>
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("distance")] public string Distance { get; set; } = "";
    [JsonPropertyName("floor")] public string Floor { get; set; } = "";
    [JsonPropertyName("slope")] public string Slope { get; set; } = "";
    [JsonPropertyName("height")] public string Height { get; set; } = "";
    [JsonPropertyName("note")] public string Note { get; set; } = "";

    /// <summary>
    /// The six fields are joined and trimmed, so a row that holds only whitespace counts as empty.
    /// Because of JsonIgnore, this flag is never written to the saved JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => (Name + Distance + Floor + Slope + Height + Note).Trim().Length == 0;
}

/// <summary>Uložená kontrola.</summary>
public sealed class LongwallSurvey
{
    /// <summary>
    /// The id is the first 12 hex digits of a new GUID's "N" form, which has 32 digits and no
    /// dashes. It is generated on construction, and a value read from JSON replaces it.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);
    /// <summary>
    /// The default date is today as a string in d.M.yyyy with the invariant culture, so day and
    /// month have no leading zeros. This is unlike Saved, which is a DateTime.
    /// </summary>
    [JsonPropertyName("date")] public string Date { get; set; } = DateTime.Today.ToString("d.M.yyyy", System.Globalization.CultureInfo.InvariantCulture);
    [JsonPropertyName("saved")] public DateTime Saved { get; set; }
    [JsonPropertyName("slopeDistance")] public bool SlopeDistance { get; set; } = true;
    [JsonPropertyName("cumulative")] public bool Cumulative { get; set; } = true;
    [JsonPropertyName("heightNormal")] public bool HeightNormal { get; set; } = true;
    /// <summary>
    /// This stays null until it is set, and it is then serialized as null.
    /// </summary>
    [JsonPropertyName("insert")] public double[]? Insert { get; set; }
    [JsonPropertyName("rows")] public List<LongwallRow> Rows { get; set; } = new();
    [JsonPropertyName("columns")] public List<LongwallSeamColumn> SeamColumns { get; set; } = new();
}

/// <summary>Nastavení zobrazení.</summary>
public sealed class LongwallStyle
{
    [JsonPropertyName("hScale")] public double HScale { get; set; } = 200;
    [JsonPropertyName("vScale")] public double VScale { get; set; } = 200;
    [JsonPropertyName("textMm")] public double TextMm { get; set; } = 2.0;
    [JsonPropertyName("valueMm")] public double ValueMm { get; set; } = 1.8;
    [JsonPropertyName("titleMm")] public double TitleMm { get; set; } = 4.0;
    [JsonPropertyName("rowMm")] public double RowMm { get; set; } = 10.0;
    [JsonPropertyName("labelMm")] public double LabelMm { get; set; } = 42.0;
    /// <summary>Písmo pro číselné hodnoty v tabulce. Výchozí je ISOCP.</summary>
    [JsonPropertyName("numberFont")] public string NumberFont { get; set; } = "isocp.shx";
    /// <summary>Poměr šířky a výšky číselného textu v tabulce.</summary>
    [JsonPropertyName("numberWidth")] public double NumberWidth { get; set; } = 1.0;
    [JsonPropertyName("gateWidth")] public double GateWidth { get; set; } = 4.0;
    [JsonPropertyName("gateHeight")] public double GateHeight { get; set; } = 3.0;
    [JsonPropertyName("gridStep")] public double GridStep { get; set; }
    [JsonPropertyName("rowRoof")] public bool RowRoof { get; set; }
    [JsonPropertyName("rowHorizontal")] public bool RowHorizontal { get; set; }
    [JsonPropertyName("coalPattern")] public string CoalPattern { get; set; } = "SOLID";
    [JsonPropertyName("coalScale")] public double CoalScale { get; set; } = 0.5;
    /// <summary>
    /// K turns HScale into a factor per thousand, so the default of 200 gives 0.2. Exaggeration is
    /// HScale divided by VScale, floored at 0.1. For example, 200/100 gives 2, while 10/1000 gives
    /// 0.01 and is raised to 0.1. When VScale is zero or negative, it falls back to 1.0, which
    /// avoids a division by zero.
    /// </summary>
    [JsonIgnore] public double K => HScale / 1000.0;
    [JsonIgnore]
    public double Exaggeration => VScale > 0 ? Math.Max(0.1, HScale / VScale) : 1.0;
}

public sealed class LongwallFace
{
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("seam")] public string Seam { get; set; } = "";
    [JsonPropertyName("headGate")] public string HeadGate { get; set; } = "";
    [JsonPropertyName("tailGate")] public string TailGate { get; set; } = "";
    [JsonPropertyName("designLength")] public double? DesignLength { get; set; }
    [JsonPropertyName("surveys")] public List<LongwallSurvey> Surveys { get; set; } = new();
    [JsonPropertyName("style")] public LongwallStyle Style { get; set; } = new();
}

public sealed class LongwallStation
{
    public string Name { get; set; } = "";
    public double StepSlope { get; set; }
    public double StepH { get; set; }
    public double ChainSlope { get; set; }
    public double ChainH { get; set; }
    /// <summary>Absolutní kóta podlahy v m.</summary>
    public double Floor { get; set; }
    public double? Height { get; set; }
    /// <summary>Kóta stropu = <see cref="Floor"/> + <see cref="Height"/>, m.</summary>
    public double? Roof { get; set; }
    /// <summary>Sklon ve stupních.</summary>
    public double? AngleDeg { get; set; }
    public bool Fault { get; set; }
    public string Note { get; set; } = "";
}

public sealed record LongwallIssue(string Point, string Message, string Clause = "");

public sealed class LongwallResult
{
    public double LengthSlope { get; set; }
    public double LengthH { get; set; }
    public double Rise { get; set; }
    public double? MeanHeight { get; set; }
    public double MeanAngleDeg { get; set; }
    public double ChordAngleDeg { get; set; }
    /// <summary>
    /// These lists are get-only and always non-null, so callers add items to them rather than
    /// replacing them.
    /// </summary>
    public List<LongwallStation> Stations { get; } = new();
    public List<string> Errors { get; } = new();
    public List<LongwallIssue> Issues { get; } = new();
    public double? DesignLength { get; set; }
    /// <summary>
    /// The difference exists only when DesignLength is positive; a null, zero or negative value
    /// gives null. It is measured on the slope length. For example, a slope length of 212.5 against
    /// a design length of 200 gives 12.5.
    /// </summary>
    public double? DesignDiff => DesignLength is > 0 ? LengthSlope - DesignLength : null;
    /// <summary>
    /// The null-forgiving dereference holds because a non-null DesignDiff means DesignLength is
    /// above zero, so the division is never by zero. The example above gives 12.5 / 200 * 100 =
    /// 6.25.
    /// </summary>
    public double? DesignDiffPercent => DesignDiff is { } d ? d / DesignLength!.Value * 100 : null;
    /// <summary>
    /// Issues do not affect Ok; only an empty error list and at least two stations count.
    /// </summary>
    public bool Ok => Errors.Count == 0 && Stations.Count >= 2;
}

public sealed class LongwallImport
{
    public string? Name { get; set; }
    public string? Seam { get; set; }
    public string? Date { get; set; }
    public string? HeadGate { get; set; }
    public string? TailGate { get; set; }
    public double? DesignLength { get; set; }
    public bool? SlopeDistance { get; set; }
    public bool? Cumulative { get; set; }
    public bool? HeightNormal { get; set; }
    public List<LongwallRow> Rows { get; } = new();
    public List<string> Errors { get; } = new();
}
