namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Layout of the volume table on a section sheet.</summary>
public enum SheetTableStyle
{
    /// <summary>The common table.</summary>
    Classic,
    /// <summary>The circular TT 34 table.</summary>
    Pairs,
    Interleaved = Classic,
}
