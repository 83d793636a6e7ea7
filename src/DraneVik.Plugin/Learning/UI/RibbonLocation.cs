/*
 * Immutable value naming where one ribbon button sits, from tab down to its parent button.
 */
namespace DraneVik.Plugin.Features.Learning.UI;

/// <summary>
/// As a record, two locations are equal only when all ten fields match.
/// </summary>
public sealed record RibbonLocation(
    string TabKey,
    string TabTitle,
    string DomainKey,
    string DomainTitle,
    int SectionIndex,
    string SectionTitle,
    string PanelTitle,
    string ButtonText,
    string? ParentText,
    bool InMore);
