namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Role of a line in a batch of slope symbols, read from its layer.</summary>
public enum TaluyRole
{
    Unknown,
    Crest,
    Toe,
}
