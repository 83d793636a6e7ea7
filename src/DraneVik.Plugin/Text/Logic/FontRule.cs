namespace DraneVik.Plugin.Features.Text.Logic;

/// <summary>
///     One legacy-font → Unicode-font rule. <see cref="From" /> is a TrueType family name or a
///     stroke-font file (<c>.shx</c>); <see cref="To" /> is the Unicode family to replace it with.
/// </summary>
public sealed class FontRule
{
    /// <summary>What the rule replaces — a TrueType family name or a font file name (<c>vnsimple.shx</c>).</summary>
    public string From { get; set; } = "";

    /// <summary>The Unicode font written over <see cref="From" />.</summary>
    public string To { get; set; } = "";
}

/// <summary>
///     User settings for the Unicode text conversion.
/// </summary>
public sealed class UnicodeSettings
{
    /// <summary>Convert text inside blocks (attributes, text in block definitions).</summary>
    public bool IncludeBlocks { get; set; } = true;

    /// <summary>Also catch text whose style was already changed to another font but letters say TCVN3.</summary>
    public bool Guess { get; set; } = true;

    /// <summary>Repoint styles that use a font this machine does not have.</summary>
    public bool FixMissing { get; set; } = true;

    /// <summary>The font used for styles that reference a font this machine does not have.</summary>
    public string MissingFallback { get; set; } = "Arial";

    /// <summary>The font-to-font table, edited in the dialog.</summary>
    public List<FontRule> Rules { get; set; } = DefaultRules();

    /// <summary>The mapping table a fresh install starts from.</summary>
    public static List<FontRule> DefaultRules() =>
    [
        new() { From = ".VnTime", To = "Times New Roman" },
        new() { From = ".VnTimeH", To = "Times New Roman" },
        new() { From = ".VnArial", To = "Arial" },
        new() { From = ".VnArialH", To = "Arial" },
        new() { From = ".VnArial Narrow", To = "Arial Narrow" },
        new() { From = ".VnArial NarrowH", To = "Arial Narrow" },
        new() { From = ".VnCourier New", To = "Courier New" },
        new() { From = "VNI-Times", To = "Times New Roman" },
        new() { From = "VNI-Helve", To = "Arial" },
        new() { From = "VNI-Arial", To = "Arial" },
        new() { From = "vnsimple.shx", To = "Arial" },
        new() { From = "vnsimli.shx", To = "Arial" },
        new() { From = "vnromand.shx", To = "Times New Roman" },
        new() { From = "vntxt.shx", To = "Arial" }
    ];
}
