namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Problem found when matching points to height texts.</summary>
public enum CosTextIssueKind
{
    NoLabel,
    Ambiguous,
    Mismatch,
}
